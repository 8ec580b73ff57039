/*
 * Validates and holds the inputs for adding a torrent from one of three sources: a magnet link, a
 * .torrent file path, or raw torrent bytes. Each request checks its arguments in its constructor
 * and throws before any field is assigned, so an instance that exists has passed every check for
 * its source. The source and save path are read-only afterwards, while the extra settings (seed
 * mode, and for file requests priorities, renames, pieces and connections) are plain settable
 * properties with no checks of their own. The file system is consulted only at construction, so a
 * folder removed later is not noticed here.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LibtorrentDotNet
{
    public sealed class AddTorrentFromMagnetLinkRequest
    {
        private string magnetLink;

        private string savePath;

        public string MagnetLink { get => magnetLink; }

        public string SavePath { get => savePath; }

        public AddTorrentFromMagnetLinkRequest(string magnetLink, string savePath)
        {
            if (string.IsNullOrWhiteSpace(magnetLink))
            {
                throw new ArgumentException("Magnet link cannot be null or empty.", "magnetLink");
            }

            if (string.IsNullOrWhiteSpace(savePath))
            {
                throw new ArgumentException("Save path cannot be null or empty.", "savePath");
            }

            // Only the parent of savePath has to exist, not savePath itself: with D:\Downloads
            // present, D:\Downloads\new passes. A root such as C:\ has no parent, so
            // GetDirectoryName returns null, Directory.Exists(null) is false, and a root path is
            // rejected.
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(savePath)))
            {
                throw new ArgumentException("Save path directory does not exist.", "savePath");
            }

            // The prefix test runs after the file system check and is case-sensitive, so a link
            // starting with MAGNET: is refused.
            if (!magnetLink.StartsWith("magnet:"))
            {
                throw new ArgumentException("Invalid magnet link format.", "magnetLink");
            }

            this.magnetLink = magnetLink;
            this.savePath = savePath;
        }
    }

    public sealed class AddTorrentFromTorrentFileRequest
    {
        private string torrentFilePath;

        private string savePath;

        private bool seedMode;
        private int[] filePriorities;
        private Dictionary<int, string> renamedFiles;
        private bool[] havePieces;
        private int maxConnections;

        public string TorrentFilePath { get => torrentFilePath; }

        public string SavePath { get => savePath; }

        public bool SeedMode { get => seedMode; set => seedMode = value; }

        public int[] FilePriorities { get => filePriorities; set => filePriorities = value; }
        public Dictionary<int, string> RenamedFiles { get => renamedFiles; set => renamedFiles = value; }
        public bool[] HavePieces { get => havePieces; set => havePieces = value; }
        public int MaxConnections { get => maxConnections; set => maxConnections = value; }

        public AddTorrentFromTorrentFileRequest(string torrentFilePath, string savePath)
        {
            if (string.IsNullOrWhiteSpace(torrentFilePath))
            {
                throw new ArgumentException("Torrent file path cannot be null or empty.", "torrentFilePath");
            }

            if (string.IsNullOrWhiteSpace(savePath))
            {
                throw new ArgumentException("Save path cannot be null or empty.", "savePath");
            }

            // Existence is tested before the extension, so a missing file named notes.txt throws
            // FileNotFoundException rather than the extension error.
            if (!File.Exists(torrentFilePath))
            {
                throw new FileNotFoundException("Torrent file does not exist.", torrentFilePath);
            }

            // Unlike the magnet request, the save path itself must already be an existing
            // directory.
            if (!Directory.Exists(savePath))
            {
                throw new ArgumentException("Save path directory does not exist.", "savePath");
            }

            // The suffix match is case-sensitive, so an existing movie.TORRENT is still refused.
            if (!torrentFilePath.EndsWith(".torrent"))
            {
                throw new ArgumentException("File is not a torrent file.", "torrentFilePath");
            }
            this.torrentFilePath = torrentFilePath;
            this.savePath = savePath;
            // Extra settings start unset: the arrays and map are null until a caller assigns them,
            // so readers must test for null before indexing, and maxConnections starts at -1.
            this.seedMode = false;
            this.filePriorities = null;
            this.renamedFiles = null;
            this.havePieces = null;
            this.maxConnections = -1;
        }
    }

    public sealed class AddTorrentFromByteArrayRequest
    {
        private byte[] torrentData;

        private string savePath;

        private bool seedMode;

        public byte[] TorrentData { get => torrentData; }

        public string SavePath { get => savePath; }

        public bool SeedMode { get => seedMode; set => seedMode = value; }

        public AddTorrentFromByteArrayRequest(byte[] torrentData, string savePath)
        {
            // Only emptiness is checked and the bytes are not parsed here; the caller's array is
            // kept by reference, so later edits to it show through TorrentData.
            if (torrentData == null || torrentData.Length == 0)
            {
                throw new ArgumentException("Torrent data cannot be null or empty.", "torrentData");
            }

            if (string.IsNullOrWhiteSpace(savePath))
            {
                throw new ArgumentException("Save path cannot be null or empty.", "savePath");
            }

            if (!Directory.Exists(savePath))
            {
                throw new ArgumentException("Save path directory does not exist.", "savePath");
            }

            this.torrentData = torrentData;
            this.savePath = savePath;
            this.seedMode = false;
        }
    }

}
