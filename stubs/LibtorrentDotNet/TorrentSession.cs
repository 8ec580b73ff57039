// Stand-in for the native libtorrent session behind LibtorrentDotNet, which is not served here.
// It keeps the torrents added to it (reading each .torrent file for its info-hash, name and files),
// reports every torrent as Seeding with no transfer and no peers (it opens no sockets), and stores
// the rate and connection limits set on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LibtorrentDotNet
{
    public sealed class TorrentSession : IDisposable
    {
        private sealed class Entry
        {
            public TorrentInfo Info;
            public AddTorrentFromTorrentFileRequest Request;
            public int UploadLimit;
            public int MaxConnections;
        }

        private readonly object sync = new object();
        private readonly Dictionary<TorrentId, Entry> torrents = new Dictionary<TorrentId, Entry>();
        private TorrentSessionConfig settings;

        public TorrentSession(TorrentSessionConfig config)
        {
            settings = config ?? throw new ArgumentNullException("config");
        }

        public TorrentSessionConfig Settings
        {
            get { lock (sync) { return settings; } }
        }

        public void ApplySettings(TorrentSessionConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            lock (sync)
            {
                settings = config;
            }
        }

        public TorrentInfo AddTorrent(AddTorrentFromTorrentFileRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            byte[] data = File.ReadAllBytes(request.TorrentFilePath);
            Dictionary<string, object> info;
            byte[] infoHash;
            try
            {
                info = ReadInfo(data, out infoHash);
            }
            catch (FormatException ex)
            {
                throw new TorrentException("Invalid torrent file: " + ex.Message);
            }

            if (info == null)
            {
                throw new TorrentException("Torrent file has no info dictionary: " + request.TorrentFilePath);
            }

            var id = new TorrentId(Convert.ToHexString(infoHash).ToLowerInvariant());
            string name = GetString(info, "name") ?? Path.GetFileNameWithoutExtension(request.TorrentFilePath);
            var files = ReadFiles(info, name);
            long totalSize = files.Sum(f => (long)f.Size);

            lock (sync)
            {
                if (torrents.ContainsKey(id))
                {
                    throw new TorrentException("Torrent already exists in session: " + id);
                }

                // This stub never reads the save path or checks any data there, so a torrent
                // counts as fully seeding even when its files are missing or incomplete;
                // libtorrent instead checks the pieces already on disk against the torrent's
                // hashes before it will seed them.
                var torrentInfo = new TorrentInfo(id, name, StatusOf(id), files, totalSize, request.SavePath);
                torrents[id] = new Entry
                {
                    Info = torrentInfo,
                    Request = request,
                    UploadLimit = 0,
                    MaxConnections = request.MaxConnections
                };
                return torrentInfo;
            }
        }

        public void RemoveTorrent(TorrentId id)
        {
            lock (sync)
            {
                if (!torrents.Remove(id))
                {
                    throw new TorrentException("Torrent not found: " + id);
                }
            }
        }

        public TorrentStatus GetTorrentStatus(TorrentId id)
        {
            lock (sync)
            {
                Find(id);
                return StatusOf(id);
            }
        }

        public IReadOnlyList<TorrentStatus> GetAllTorrentStatus()
        {
            lock (sync)
            {
                return torrents.Keys.Select(StatusOf).ToList();
            }
        }

        public IReadOnlyList<PeerInfo> GetPeers(TorrentId id)
        {
            lock (sync)
            {
                Find(id);
                return new List<PeerInfo>();
            }
        }

        public void SetTorrentUploadLimit(TorrentId id, int bytesPerSecond)
        {
            lock (sync)
            {
                Find(id).UploadLimit = bytesPerSecond;
            }
        }

        public int GetTorrentUploadLimit(TorrentId id)
        {
            lock (sync)
            {
                return Find(id).UploadLimit;
            }
        }

        public void SetTorrentMaxConnections(TorrentId id, int maxConnections)
        {
            lock (sync)
            {
                Find(id).MaxConnections = maxConnections;
            }
        }

        public int GetTorrentMaxConnections(TorrentId id)
        {
            lock (sync)
            {
                return Find(id).MaxConnections;
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                torrents.Clear();
            }
        }

        private Entry Find(TorrentId id)
        {
            Entry entry;
            if (!torrents.TryGetValue(id, out entry))
            {
                throw new TorrentException("Torrent not found: " + id);
            }

            return entry;
        }

        private static TorrentStatus StatusOf(TorrentId id)
        {
            return new TorrentStatus(id, TorrentState.Seeding, 1.0, 0, 0, 0, 0, 0, 0);
        }

        private static List<TorrentFileEntry> ReadFiles(Dictionary<string, object> info, string name)
        {
            var entries = new List<TorrentFileEntry>();
            var files = info.TryGetValue("files", out object value) ? value as List<object> : null;
            if (files == null)
            {
                entries.Add(new TorrentFileEntry(0, name, name, (ulong)GetLong(info, "length")));
                return entries;
            }

            foreach (var item in files)
            {
                var file = item as Dictionary<string, object>;
                if (file == null)
                {
                    continue;
                }

                var parts = new List<string> { name };
                if (file.TryGetValue("path", out object path) && path is List<object> pathParts)
                {
                    parts.AddRange(pathParts.OfType<byte[]>().Select(p => Encoding.UTF8.GetString(p)));
                }

                string relativePath = string.Join(Path.DirectorySeparatorChar.ToString(), parts);
                entries.Add(new TorrentFileEntry(entries.Count, relativePath, parts[parts.Count - 1], (ulong)GetLong(file, "length")));
            }

            return entries;
        }

        private static string GetString(Dictionary<string, object> dict, string key)
        {
            return dict.TryGetValue(key, out object value) && value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : null;
        }

        private static long GetLong(Dictionary<string, object> dict, string key)
        {
            return dict.TryGetValue(key, out object value) && value is long number ? number : 0;
        }

        // Bencode walker: returns the top-level "info" dictionary and the SHA-1 of its raw bytes.
        private static Dictionary<string, object> ReadInfo(byte[] data, out byte[] infoHash)
        {
            infoHash = null;
            int pos = 0;
            if (data.Length == 0 || data[0] != (byte)'d')
            {
                throw new FormatException("not a bencoded dictionary");
            }

            pos++;
            while (Peek(data, pos) != (byte)'e')
            {
                string key = Encoding.UTF8.GetString(ReadBytes(data, ref pos));
                int start = pos;
                object value = ReadValue(data, ref pos);
                if (key == "info" && value is Dictionary<string, object> info)
                {
                    infoHash = SHA1.HashData(new ReadOnlySpan<byte>(data, start, pos - start));
                    return info;
                }
            }

            return null;
        }

        private static object ReadValue(byte[] data, ref int pos)
        {
            byte token = Peek(data, pos);
            if (token == (byte)'d')
            {
                pos++;
                var dict = new Dictionary<string, object>();
                while (Peek(data, pos) != (byte)'e')
                {
                    string key = Encoding.UTF8.GetString(ReadBytes(data, ref pos));
                    dict[key] = ReadValue(data, ref pos);
                }

                pos++;
                return dict;
            }

            if (token == (byte)'l')
            {
                pos++;
                var list = new List<object>();
                while (Peek(data, pos) != (byte)'e')
                {
                    list.Add(ReadValue(data, ref pos));
                }

                pos++;
                return list;
            }

            if (token == (byte)'i')
            {
                int end = Array.IndexOf(data, (byte)'e', pos);
                if (end < 0)
                {
                    throw new FormatException("unterminated integer at " + pos);
                }

                long number;
                if (!long.TryParse(Encoding.ASCII.GetString(data, pos + 1, end - pos - 1), out number))
                {
                    throw new FormatException("bad integer at " + pos);
                }

                pos = end + 1;
                return number;
            }

            return ReadBytes(data, ref pos);
        }

        private static byte[] ReadBytes(byte[] data, ref int pos)
        {
            int colon = Array.IndexOf(data, (byte)':', pos);
            if (colon < 0)
            {
                throw new FormatException("bad string at " + pos);
            }

            int length;
            if (!int.TryParse(Encoding.ASCII.GetString(data, pos, colon - pos), out length) || length < 0 || colon + 1 + length > data.Length)
            {
                throw new FormatException("bad string length at " + pos);
            }

            var bytes = new byte[length];
            Array.Copy(data, colon + 1, bytes, 0, length);
            pos = colon + 1 + length;
            return bytes;
        }

        private static byte Peek(byte[] data, int pos)
        {
            if (pos >= data.Length)
            {
                throw new FormatException("unexpected end of data");
            }

            return data[pos];
        }
    }
}
