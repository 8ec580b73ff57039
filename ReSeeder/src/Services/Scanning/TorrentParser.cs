/*
 * Reads a .torrent file, decodes it with BencodeParser and builds a TorrentFile holding piece
 * data, the info hash, tracker details and the contained files with their byte positions in the
 * concatenated piece stream. Parse drives the work. It hashes the raw info dictionary bytes with
 * SHA-1 through a separate byte scan. It resolves the tracker from "announce", then from each
 * "announce-list" entry until one maps to a registered tracker, and pulls a passkey from query
 * parameters or a hex path segment. Any exception inside Parse yields null rather than a partial
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ReSeeder.Models;

namespace ReSeeder.Services.Scanning
{
    /// <summary>
    /// Parses .torrent files using the bencode parser.
    /// Extracts piece hashes, file listing, and tracker info.
    /// </summary>
    public static class TorrentParser
    {
        /// <summary>
        /// Returns null when the root is not a dictionary, when "info" is absent, or when reading
        /// or decoding throws. A missing info hash alone does not fail the parse.
        /// </summary>
        public static TorrentFile? Parse(string filePath)
        {
            try
            {
                var data = File.ReadAllBytes(filePath);
                var decoded = BencodeParser.Parse(data);

                if (decoded is not Dictionary<string, object?> root)
                    return null;

                var info = BencodeParser.GetDict(root, "info");
                if (info == null)
                    return null;

                // A missing "piece length" gives 0, which the multi-file branch treats as "no
                // piece positions" and reports piece index and offset 0 for every file.
                var torrent = new TorrentFile
                {
                    FilePath = filePath,
                    PieceLength = (int)(BencodeParser.GetLong(info, "piece length") ?? 0),
                    PiecesHash = BencodeParser.GetBytes(info, "pieces"),
                    InfoHash = ComputeInfoHash(data),
                    ParsedAt = DateTime.Now,
                };

                // Name: from info dict, fallback to filename
                torrent.TorrentName = BencodeParser.GetString(info, "name") ?? Path.GetFileNameWithoutExtension(filePath);

                // Announce URL
                var announce = BencodeParser.GetString(root, "announce") ?? "";
                // ParseAnnounce fills TrackerUrl only when the host resolves to a non-empty
                // tracker name. An unknown or blank announce therefore leaves TrackerUrl empty,
                // which triggers the announce-list fallback below.
                ParseAnnounce(announce, torrent);

                // Some torrents use "announce-list" instead
                if (string.IsNullOrEmpty(torrent.TrackerUrl))
                {
                    // announce-list is a list of tiers, each a list of byte strings. Tiers that
                    // are not lists and entries that are not byte strings are skipped.
                    var announceList = BencodeParser.GetList(root, "announce-list");
                    if (announceList != null)
                    {
                        foreach (var tierObj in announceList)
                        {
                            if (tierObj is List<object?> tier)
                            {
                                foreach (var urlObj in tier)
                                {
                                    if (urlObj is byte[] urlBytes)
                                    {
                                        var url = System.Text.Encoding.UTF8.GetString(urlBytes);
                                        ParseAnnounce(url, torrent);
                                        // The first URL that resolves wins; this break leaves the
                                        // tier and the check below leaves the outer loop.
                                        if (!string.IsNullOrEmpty(torrent.TrackerUrl))
                                            break;
                                    }
                                }
                            }
                            if (!string.IsNullOrEmpty(torrent.TrackerUrl))
                                break;
                        }
                    }
                }

                // Files
                int pieceLength = torrent.PieceLength;
                var filesList = BencodeParser.GetList(info, "files");
                if (filesList != null)
                {
                    // Pieces span the files concatenated in listed order, so each file's stream
                    // offset is the running sum of the lengths before it.
                    long currentOffset = 0;
                    foreach (var fileObj in filesList)
                    {
                        // Entries that are not dictionaries are skipped and add nothing to the
                        // running offset.
                        if (fileObj is not Dictionary<string, object?> fileDict) continue;
                        var pathParts = BencodeParser.GetList(fileDict, "path");
                        long fileLength = BencodeParser.GetLong(fileDict, "length") ?? 0;

                        // Build relative path from list
                        string relPath = "";
                        if (pathParts != null)
                        {
                            var parts = new List<string>();
                            foreach (var p in pathParts)
                            {
                                if (p is byte[] b)
                                    parts.Add(System.Text.Encoding.UTF8.GetString(b));
                            }
                            // Path components are joined with the platform separator. A missing
                            // "path" or one with no byte strings leaves an empty relative path.
                            relPath = string.Join(Path.DirectorySeparatorChar.ToString(), parts);
                        }

                        // Example: with piece length 262144 and 600000 bytes before this file,
                        // FirstPieceIndex is 600000/262144 = 2 and FirstPieceOffset is 600000 -
                        // 524288 = 75712.
                        var content = new TorrentContent
                        {
                            RelativePath = relPath,
                            FileSize = fileLength,
                            OffsetInStream = currentOffset,
                            FirstPieceIndex = pieceLength > 0 ? (int)(currentOffset / pieceLength) : 0,
                            FirstPieceOffset = pieceLength > 0 ? currentOffset % pieceLength : 0,
                        };

                        torrent.Contents.Add(content);
                        currentOffset += fileLength;
                    }

                    torrent.FileCount = torrent.Contents.Count;
                    // The sum equals the final running offset, since both add the same lengths.
                    torrent.TotalSize = torrent.Contents.Sum(c => c.FileSize);
                }
                else
                {
                    // Single-file torrent
                    var length = BencodeParser.GetLong(info, "length") ?? 0;
                    var name = torrent.TorrentName ?? "";
                    // A single-file torrent is the whole stream, named after TorrentName, which
                    // may be the file-name fallback.
                    torrent.Contents.Add(new TorrentContent
                    {
                        RelativePath = name,
                        FileSize = length,
                        OffsetInStream = 0,
                        FirstPieceIndex = 0,
                        FirstPieceOffset = 0,
                    });
                    torrent.FileCount = 1;
                    torrent.TotalSize = length;
                }

                torrent.MatchStatus = MatchStatus.None;
                return torrent;
            }
            catch
            {
                return null; // corrupt/invalid file
            }
        }

        // ====================================================================
        // Info hash computation
        // ====================================================================

        /// <summary>
        /// Extract the raw "info" dictionary bytes from the .torrent data
        /// and compute its SHA-1 hash. This produces the canonical info hash.
        /// </summary>
        private static string? ComputeInfoHash(byte[] data)
        {
            try
            {
                // Find "4:infod" marker — the info dict starts at the "d" following "4:info"
                var marker = System.Text.Encoding.ASCII.GetBytes("4:infod");
                // Takes the first occurrence of the 7-byte marker anywhere in the data. The info
                // dictionary's 'd' sits at marker offset 6.
                int markerPos = FindBytes(data, marker);
                if (markerPos < 0) return null;

                // The info dict starts at the "d" (i.e., marker + 6 bytes)
                int infoStart = markerPos + 6;
                int infoEnd = infoStart;
                // Walks from the 'd' to just past its matching 'e', making infoEnd an exclusive
                // end.
                SkipBencodeElement(data, ref infoEnd);

                int infoLength = infoEnd - infoStart;
                using var sha1 = System.Security.Cryptography.SHA1.Create();
                // Hashes the exact raw bytes rather than re-encoding the decoded dictionary. The
                // 20-byte digest becomes 40 lower-case hex characters.
                var hash = sha1.ComputeHash(data, infoStart, infoLength);
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
            catch
            {
                // Errors such as an index running past the end of truncated data give a null hash
                // instead of failing the parse.
                return null;
            }
        }

        /// <summary>
        /// Naive byte search returning the first match index or -1. If the needle is longer than
        /// the haystack, the loop never runs.
        /// </summary>
        private static int FindBytes(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (haystack[i + j] != needle[j]) { match = false; break; }
                }
                if (match) return i;
            }
            return -1;
        }

        /// <summary>
        /// Advance the index past one complete bencode element (integer, string, list, or dict).
        /// </summary>
        private static void SkipBencodeElement(byte[] data, ref int index)
        {
            // Recursion handles nesting: dictionaries consume key/value pairs, lists consume
            // elements, and each stops at its closing 'e'.
            byte b = data[index];
            if (b == 'd')
            {
                index++; // skip 'd'
                // The bounds check stops at the end of truncated data. The following increment
                // then leaves index past the array end.
                while (index < data.Length && data[index] != 'e')
                {
                    SkipBencodeElement(data, ref index); // key
                    SkipBencodeElement(data, ref index); // value
                }
                index++; // skip 'e'
            }
            else if (b == 'l')
            {
                index++; // skip 'l'
                while (index < data.Length && data[index] != 'e')
                    SkipBencodeElement(data, ref index);
                index++; // skip 'e'
            }
            else if (b == 'i')
            {
                index++; // skip 'i'
                while (index < data.Length && data[index] != 'e') index++;
                index++; // skip 'e'
            }
            else if (b >= '0' && b <= '9')
            {
                // Length-prefixed string: <length>:<bytes>
                int colon = index;
                while (colon < data.Length && data[colon] != ':') colon++;
                // Example: at "5:hello" starting at index 0, the colon is at 1, len is 5, and
                // index becomes 1 + 1 + 5 = 7.
                int len = int.Parse(System.Text.Encoding.ASCII.GetString(data, index, colon - index));
                index = colon + 1 + len;
            }
        }

        // ====================================================================
        // Announce URL → tracker resolution
        // ====================================================================

        private static void ParseAnnounce(string announce, TorrentFile torrent)
        {
            // Blank input leaves the torrent untouched, so earlier tracker fields are kept.
            if (string.IsNullOrWhiteSpace(announce)) return;

            try
            {
                // Relative or malformed URLs throw here and are swallowed, leaving the torrent
                // unchanged.
                var uri = new Uri(announce);
                var trackerName = TrackerRegistry.Resolve(uri.Host);
                // An empty name from the registry means the host is not accepted as a tracker, so
                // no fields are set.
                if (trackerName == "") return; // DHT-only, skip

                torrent.TrackerUrl = announce;
                torrent.TrackerName = trackerName;

                // Extract passkey
                var passkey = ExtractPasskey(announce);
                // A tracker without a detectable passkey is recorded as Anonymous rather than left
                // at its previous status.
                if (!string.IsNullOrEmpty(passkey))
                {
                    torrent.Passkey = passkey;
                    torrent.PasskeyStatus = PasskeyStatus.HasPasskey;
                }
                else
                {
                    torrent.PasskeyStatus = PasskeyStatus.Anonymous;
                }
            }
            catch
            {
                // Invalid URL, skip
            }
        }

        /// <summary>
        /// Extract passkey from tracker announce URL.
        /// Common patterns:
        ///   ?passkey=abc123
        ///   ?pk=abc123
        ///   ?key=abc123
        ///   ?secure=abc123
        ///   ?uk=abc123
        ///   /0123456789abcdef (path-based, 16+ hex chars)
        /// </summary>
        private static string? ExtractPasskey(string announce)
        {
            try
            {
                var uri = new Uri(announce);
                // ParseQueryString URL-decodes values, so the passkey is returned decoded.
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);

                // Check known query params
                foreach (var key in new[] { "passkey", "pk", "key", "secure", "uk" })
                {
                    // Keys are tried in array order, so "passkey" takes precedence over "pk",
                    // "key", "secure" and "uk".
                    var val = query[key];
                    if (!string.IsNullOrEmpty(val))
                        return val;
                }

                // Path-based passkey: last path segment that is 16+ hex chars
                var path = uri.AbsolutePath;
                var lastSlash = path.LastIndexOf('/');
                // Requires a character after the last slash, so a path ending in '/' yields no
                // candidate. For "/abc/0123456789abcdef0123" the 20-character segment is returned;
                // "/announce" fails the hex test.
                if (lastSlash >= 0 && lastSlash < path.Length - 1)
                {
                    var candidate = path[(lastSlash + 1)..];
                    if (candidate.Length >= 16 && IsHexString(candidate))
                        return candidate;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Accepts both letter cases. An empty string returns true, but the caller already requires
        /// 16 or more characters.
        /// </summary>
        private static bool IsHexString(string s)
        {
            foreach (var c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return false;
            }
            return true;
        }
    }
}
