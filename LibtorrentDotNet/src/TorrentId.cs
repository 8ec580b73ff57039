/*
 * Defines the torrent exception plus read-only data objects that describe torrents, their files,
 * status and peers, and the argument types carried by torrent events. TorrentId is the key they
 * share: TorrentStatus, TorrentInfo and most event arguments name their torrent by it, and its
 * value equality lets two separately built ids for the same hash match in comparisons and
 * dictionaries. The other classes copy their constructor arguments into private fields and expose
 * them through getters only, with no validation, so null or negative values pass through
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LibtorrentDotNet
{
    /// <summary>
    /// Exception thrown when torrent operations fail
    /// </summary>
    public sealed class TorrentException : System.Exception
    {
        public TorrentException(string message) : base(message) { }
    }

    /// <summary>
    /// Represents information about a connected peer
    /// </summary>
    public sealed class PeerInfo
    {
        private string ipAddress;
        private int port;
        private string client;
        private bool isUtpSocket;
        private bool isSeed;
        private bool isOutgoing;
        private bool isEncrypted;
        private int upSpeed;
        private int downSpeed;
        private long totalUpload;
        private long totalDownload;
        private float progress;
        private int numPieces;
        private int rtt;
        private int numHashfails;
        private string source;
        private string connectionType;

        public string IpAddress => ipAddress;
        public int Port => port;
        public string Client => client;
        public bool IsUtpSocket => isUtpSocket;
        public bool IsSeed => isSeed;
        public bool IsOutgoing => isOutgoing;
        public bool IsEncrypted => isEncrypted;
        public int UpSpeed => upSpeed;
        public int DownSpeed => downSpeed;
        public long TotalUpload => totalUpload;
        public long TotalDownload => totalDownload;
        public float Progress => progress;
        public int NumPieces => numPieces;
        public int Rtt => rtt;
        public int NumHashfails => numHashfails;
        public string Source => source;
        public string ConnectionType => connectionType;

        /// <summary>
        /// Every field is taken positionally in declaration order; four bools sit side by side,
        /// then two ints and two longs, so swapped arguments of the same type compile without
        /// complaint.
        /// </summary>
        public PeerInfo(string ipAddress, int port, string client, bool isUtpSocket, bool isSeed, bool isOutgoing, bool isEncrypted, int upSpeed, int downSpeed, long totalUpload, long totalDownload, float progress, int numPieces, int rtt, int numHashfails, string source, string connectionType)
        {
            this.ipAddress = ipAddress;
            this.port = port;
            this.client = client;
            this.isUtpSocket = isUtpSocket;
            this.isSeed = isSeed;
            this.isOutgoing = isOutgoing;
            this.isEncrypted = isEncrypted;
            this.upSpeed = upSpeed;
            this.downSpeed = downSpeed;
            this.totalUpload = totalUpload;
            this.totalDownload = totalDownload;
            this.progress = progress;
            this.numPieces = numPieces;
            this.rtt = rtt;
            this.numHashfails = numHashfails;
            this.source = source;
            this.connectionType = connectionType;
        }
    }

    /// <summary>
    /// Represents a unique torrent identifier based on its info hash
    /// </summary>
    public sealed class TorrentId
    {
        private readonly string infoHash;
        private readonly int cachedHashCode;

        /// <summary>
        /// Only the length is checked: any 40 or 64 characters are accepted with no test that they
        /// are hex digits. An empty string throws ArgumentNullException just as null does.
        /// </summary>
        public TorrentId(string infoHash)
        {
            if (string.IsNullOrEmpty(infoHash))
            {
                throw new ArgumentNullException("infoHash");
            }

            if (infoHash.Length != 40 && infoHash.Length != 64)
            {
                throw new ArgumentException("Info hash must be either 40 (SHA1) or 64 (SHA256) characters long.");
            }

            this.infoHash = infoHash;
            // Caching is sound because infoHash is readonly; string hash codes in .NET can differ
            // between processes, so this value should not be stored or sent elsewhere.
            cachedHashCode = infoHash.GetHashCode();
        }

        public override string ToString()
        {
            return infoHash;
        }

        /// <summary>
        /// Both null is equal and exactly one null is not; these cases are settled before Equals so
        /// no method is ever called on a null left operand.
        /// </summary>
        public static bool operator ==(TorrentId left, TorrentId right)
        {
            if (ReferenceEquals(left, null))
                return ReferenceEquals(right, null);
            if (ReferenceEquals(right, null))
                return false;
            return left.Equals(right);
        }

        public static bool operator !=(TorrentId left, TorrentId right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            // After the exact-type check, the comparison is ordinal, so case matters: an uppercase
            // hash and its lowercase form are different ids.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var other = (TorrentId)obj;
            return infoHash == other.infoHash;
        }

        public override int GetHashCode()
        {
            return cachedHashCode;
        }
    }

    /// <summary>
    /// Represents a file within a torrent
    /// </summary>
    public sealed class TorrentFileEntry
    {
        private int fileIndex;
        private string path;
        private string name;
        /// <summary>
        /// Size is unsigned here while TorrentInfo.TotalSize is a signed long, so summing entry
        /// sizes into a total needs a conversion.
        /// </summary>
        private ulong size;
        public TorrentFileEntry(int fileIndex, string path, string name, ulong size)
        {
            this.fileIndex = fileIndex;
            this.path = path;
            this.name = name;
            this.size = size;
        }

        public int FileIndex => fileIndex;
        public string Path => path;
        public string Name => name;
        public ulong Size => size;
    }

    /// <summary>
    /// Represents the current status of a torrent
    /// </summary>
    public sealed class TorrentStatus
    {
        private TorrentId torrentId;
        private TorrentState state;
        private double progress;
        private long totalDownload;
        private long totalUpload;
        private int downloadRate;
        private int uploadRate;
        private int numPeers;
        private int numSeeds;
        /// <summary>
        /// Progress is a double here but a float in PeerInfo, and nothing in this class limits its
        /// range.
        /// </summary>
        public TorrentStatus(TorrentId torrentId, TorrentState state, double progress, long totalDownload, long totalUpload, int downloadRate, int uploadRate, int numPeers, int numSeeds)
        {
            this.torrentId = torrentId;
            this.state = state;
            this.progress = progress;
            this.totalDownload = totalDownload;
            this.totalUpload = totalUpload;
            this.downloadRate = downloadRate;
            this.uploadRate = uploadRate;
            this.numPeers = numPeers;
            this.numSeeds = numSeeds;
        }

        public TorrentId Id => torrentId;
        public TorrentState State => state;
        public double Progress => progress;
        public long TotalDownload => totalDownload;
        public long TotalUpload => totalUpload;
        public int DownloadRate => downloadRate;
        public int UploadRate => uploadRate;
        public int NumPeers => numPeers;
        public int NumSeeds => numSeeds;
    }

    /// <summary>
    /// Represents detailed information about a torrent
    /// </summary>
    public sealed class TorrentInfo
    {
        private TorrentId torrentId;
        private string name;
        private string savePath;
        private TorrentStatus status;
        private IReadOnlyList<TorrentFileEntry> torrentFileEntries;
        private long totalSize;
        /// <summary>
        /// savePath comes last in the parameter list although it is the third field, so positional
        /// callers must pass it after totalSize.
        /// </summary>
        public TorrentInfo(TorrentId torrentId, string name, TorrentStatus status, IReadOnlyList<TorrentFileEntry> torrentFileEntries, long totalSize, string savePath)
        {
            this.torrentId = torrentId;
            this.name = name;
            this.savePath = savePath;
            this.status = status;
            // The file list is stored by reference; if the caller's object behind the
            // IReadOnlyList is mutable, later changes to it show through TorrentFileEntries.
            this.torrentFileEntries = torrentFileEntries;
            this.totalSize = totalSize;
        }

        public TorrentId Id => torrentId;
        public string Name => name;
        public long TotalSize => totalSize;
        public TorrentStatus Status => status;
        public IReadOnlyList<TorrentFileEntry> TorrentFileEntries => torrentFileEntries;
        public string SavePath => savePath;
    }

    /// <summary>
    /// Event args for torrent operations
    /// </summary>
    public sealed class TorrentOperationEventArgs : EventArgs
    {
        private TorrentId torrentId;
        private TorrentOperationEvent operationEvent;
        public TorrentOperationEventArgs(TorrentId torrentId, TorrentOperationEvent operationEvent)
        {
            this.torrentId = torrentId;
            this.operationEvent = operationEvent;
        }

        public TorrentId Id => torrentId;
        public TorrentOperationEvent OperationEvent => operationEvent;
    }

    /// <summary>
    /// Event args for torrent errors
    /// </summary>
    public sealed class TorrentErrorEventArgs : EventArgs
    {
        private TorrentId torrentId;
        private string error;
        /// <summary>
        /// The error text is stored unchecked, so it may be null or empty.
        /// </summary>
        public TorrentErrorEventArgs(TorrentId torrentId, string error)
        {
            this.torrentId = torrentId;
            this.error = error;
        }

        public TorrentId Id => torrentId;
        public string Error => error;
    }

    /// <summary>
    /// Event args for torrent state updates
    /// </summary>
    public sealed class TorrentStateUpdateEventArgs : EventArgs
    {
        private IReadOnlyList<TorrentStatus> updatedTorrents;
        /// <summary>
        /// The list is kept by reference like TorrentInfo's file list, so it reflects whatever the
        /// sender does to it afterwards.
        /// </summary>
        public TorrentStateUpdateEventArgs(IReadOnlyList<TorrentStatus> updatedTorrents)
        {
            this.updatedTorrents = updatedTorrents;
        }

        public IReadOnlyList<TorrentStatus> UpdatedTorrents => updatedTorrents;
    }

    /// <summary>
    /// Event args for torrent metadata received
    /// </summary>
    public sealed class TorrentMetadataEventArgs : EventArgs
    {
        private TorrentInfo torrentInfo;
        /// <summary>
        /// These args carry no Id of their own; the torrent is identified through Torrent.Id.
        /// </summary>
        public TorrentMetadataEventArgs(TorrentInfo torrentInfo)
        {
            this.torrentInfo = torrentInfo;
        }

        public TorrentInfo Torrent => torrentInfo;
    }
}
