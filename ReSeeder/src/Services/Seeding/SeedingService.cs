/*
 * Runs a libtorrent session that seeds torrents from hard-link folders built over matched media
 * files, and reports their state and peers. StartSeeding finds or creates the hard-link folder and
 * adds the torrent with per-file priorities, keeping its engine id under the info hash.
 * StopSeeding and StopAll remove torrents and fold their upload counters into _stoppedUploaded, so
 * totals survive re-adding. The snapshot, peer and diagnostics methods read the session, and the
 * setters push rate and connection limits into it. All access to the session and both maps goes
 * through _lock.
 */
using LibtorrentDotNet;
using ReSeeder.Models;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services.Seeding;

public sealed class SeedingService : IDisposable
{
    private const string RootFolder = ".ReSeeder";

    private readonly LogService _log;
    private readonly TorrentSessionConfig _config;
    private readonly TorrentSession _session;
    /// <summary>
    /// Maps an info hash to its engine id and stored torrent; the case-insensitive comparer lets a
    /// hash match in either case. The snapshot and peer methods only report torrents present here.
    /// </summary>
    private readonly Dictionary<string, (TorrentId Id, TorrentFile Torrent)> _torrents = new(StringComparer.OrdinalIgnoreCase);
    // per info-hash: what the torrent uploaded before it was last stopped (the engine's counter restarts when it is added again)
    private readonly Dictionary<string, long> _stoppedUploaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    /// <summary>
    /// A value of 0 or less means no per-torrent cap; see PerTorrentConnections.
    /// </summary>
    private int _maxConnectionsPerTorrent;
    private System.Threading.Timer? _diagnosticsTimer;

    public SeedingService(LogService log, int port)
    {
        _log = log;
        // This config object is kept and changed in place by the limit setters, then applied to
        // the session again as a whole.
        _config = new TorrentSessionConfig
        {
            ListenInterfaces = Optional<string>.Some($"0.0.0.0:{port}")
        };
        _session = new TorrentSession(_config);
        DebugLog.Write($"[SEED] Session created, listen 0.0.0.0:{port}");
    }

    public int ActiveCount
    {
        get { lock (_lock) return _torrents.Count; }
    }

    /// <summary>
    /// Maps an unset or non-positive setting to -1, libtorrent's value for no per-torrent
    /// connection limit.
    /// </summary>
    private int PerTorrentConnections => _maxConnectionsPerTorrent > 0 ? _maxConnectionsPerTorrent : -1;

    public void StartSeeding(TorrentFile torrent, bool checkFiles)
    {
        var name = torrent.TorrentName ?? torrent.FileName;
        if (string.IsNullOrEmpty(torrent.InfoHash))
            throw new InvalidOperationException(LocalizationService.T("Log.SeedingNoInfoHash"));

        // The first matched file on a local drive decides the drive. Matches on UNC paths
        // (starting with \\) are passed over, and a torrent with only such matches is rejected.
        var firstMatched = torrent.Contents.FirstOrDefault(c => c.IsMatched && !c.MatchedMediaPath!.StartsWith(@"\\", StringComparison.Ordinal))
            ?? throw new InvalidOperationException(LocalizationService.T("Log.SeedingNoMatchedFiles"));

        // Example: a match at D:\Media\film.mkv gives D:\.ReSeeder\<info hash>. Hard links cannot
        // cross volumes, so the folder sits on the drive of the match.
        var savePath = Path.Combine(Path.GetPathRoot(firstMatched.MatchedMediaPath) ?? "", RootFolder, torrent.InfoHash);
        if (!Directory.Exists(savePath))
            App.HardlinkService.CreateForTorrent(torrent);
        if (!Directory.Exists(savePath))
            throw new InvalidOperationException(LocalizationService.T("Log.SeedingNoHardlinkFolder", savePath));

        var renamed = new Dictionary<int, string>();
        var priorities = new int[torrent.Contents.Count];
        // Each file is renamed to its stored relative path so the engine looks for it in the save
        // folder under that layout. Files without a link get priority 0 so they are not
        // downloaded; linked ones get 4.
        for (int i = 0; i < torrent.Contents.Count; i++)
        {
            renamed[i] = torrent.Contents[i].RelativePath;
            priorities[i] = File.Exists(Path.Combine(savePath, torrent.Contents[i].RelativePath)) ? 4 : 0;
        }

        lock (_lock)
        {
            // SeedMode skips the hash check and takes the data as complete; with checkFiles the
            // engine verifies the pieces first, which snapshots show as Checking.
            var request = new AddTorrentFromTorrentFileRequest(torrent.FilePath, savePath)
            {
                SeedMode = !checkFiles,
                RenamedFiles = renamed,
                FilePriorities = priorities,
                MaxConnections = PerTorrentConnections
            };
            var info = _session.AddTorrent(request);
            // Starting a hash that is already tracked overwrites its entry with the new id. If
            // AddTorrent throws, nothing is recorded.
            _torrents[torrent.InfoHash] = (info.Id, torrent);
            DebugLog.Write($"[SEED] Added {torrent.InfoHash} '{info.Name}' files={info.TorrentFileEntries.Count} matched={torrent.MatchedFileCount} save={savePath} seedMode={request.SeedMode}");
        }

        _log.Info(LocalizationService.T("Log.SeedingStarted", name, torrent.MatchedFileCount, torrent.Contents.Count));
    }

    /// <summary>Removes the torrent from the session; returns its uploaded bytes this session.</summary>
    public long StopSeeding(string infoHash)
    {
        lock (_lock)
        {
            // An unknown hash returns 0 without touching the session.
            if (!_torrents.TryGetValue(infoHash, out var entry))
                return 0;

            // The counter has to be read while the torrent is still in the session. The value
            // returned is the running total in _stoppedUploaded, so earlier stops are included.
            var uploaded = KeepUploaded(infoHash, entry.Id);
            _session.RemoveTorrent(entry.Id);
            _torrents.Remove(infoHash);
            DebugLog.Write($"[SEED] Removed {infoHash} uploaded={uploaded}");
            return uploaded;
        }
    }

    public void StopAll()
    {
        lock (_lock)
        {
            foreach (var (hash, entry) in _torrents)
            {
                KeepUploaded(hash, entry.Id);
                _session.RemoveTorrent(entry.Id);
            }
            // The count is logged before the map is cleared; upload totals stay in
            // _stoppedUploaded.
            DebugLog.Write($"[SEED] Removed all ({_torrents.Count})");
            _torrents.Clear();
        }
    }

    private long KeepUploaded(string infoHash, TorrentId id) =>
        _stoppedUploaded[infoHash] = _stoppedUploaded.GetValueOrDefault(infoHash) + _session.GetTorrentStatus(id).TotalUpload;

    public bool IsSeeding(string? infoHash)
    {
        if (string.IsNullOrEmpty(infoHash)) return false;
        lock (_lock) return _torrents.ContainsKey(infoHash);
    }

    public List<SeedingSnapshot> GetAllSnapshots()
    {
        lock (_lock)
        {
            // Reverse map from engine id to info hash, used to filter session-wide status down to
            // tracked torrents.
            var hashById = _torrents.ToDictionary(kv => kv.Value.Id, kv => kv.Key);
            // Uploaded bytes are the kept total plus the live counter, so a re-added torrent
            // continues from its earlier value.
            return _session.GetAllTorrentStatus()
                .Where(s => hashById.ContainsKey(s.Id))
                .Select(s => new SeedingSnapshot(
                    hashById[s.Id],
                    ToSeedingStatus(s.State),
                    s.UploadRate,
                    _stoppedUploaded.GetValueOrDefault(hashById[s.Id]) + s.TotalUpload,
                    s.NumPeers,
                    s.Progress))
                .ToList();
        }
    }

    /// <summary>
    /// Every state except the two checking states shows as Seeding.
    /// </summary>
    private static SeedingStatus ToSeedingStatus(TorrentState state) => state switch
    {
        TorrentState.CheckingFiles or TorrentState.CheckingResumeData => SeedingStatus.Checking,
        _ => SeedingStatus.Seeding
    };

    public List<PeerEntry> GetPeers(string infoHash)
    {
        (TorrentId Id, TorrentFile Torrent) entry;
        IReadOnlyList<PeerInfo> peers;
        lock (_lock)
        {
            if (!_torrents.TryGetValue(infoHash, out entry))
                return [];
            // Peers are read under the lock; the text lookups and the geo lookups run after the
            // lock is released.
            peers = _session.GetPeers(entry.Id);
        }

        var outgoing = LocalizationService.T("UI.PeerOutgoing");
        var incoming = LocalizationService.T("UI.PeerIncoming");
        return peers.Select(p => ToPeerEntry(p, entry.Torrent, outgoing, incoming)).ToList();
    }

    public List<PeerEntry> GetAllPeers()
    {
        var all = new List<(PeerInfo Peer, TorrentFile Torrent)>();
        lock (_lock)
        {
            // Peers from every tracked torrent, each paired with its torrent so the entry can
            // carry the tracker and torrent names.
            foreach (var entry in _torrents.Values)
                all.AddRange(_session.GetPeers(entry.Id).Select(p => (p, entry.Torrent)));
        }

        var outgoing = LocalizationService.T("UI.PeerOutgoing");
        var incoming = LocalizationService.T("UI.PeerIncoming");
        return all.Select(x => ToPeerEntry(x.Peer, x.Torrent, outgoing, incoming)).ToList();
    }

    private static PeerEntry ToPeerEntry(PeerInfo p, TorrentFile torrent, string outgoing, string incoming)
    {
        // Country, city and ISP come from App.GeoService for each peer's address.
        var (country, city, isp) = App.GeoService.Lookup(p.IpAddress);
        return new PeerEntry
        {
            IpAddress = p.IpAddress,
            Port = p.Port,
            Country = country,
            City = city,
            Isp = isp,
            Client = p.Client ?? "",
            Protocol = p.IsUtpSocket ? "uTP" : "TCP",
            Direction = p.IsOutgoing ? outgoing : incoming,
            Source = p.Source ?? "",
            ConnectionType = p.ConnectionType ?? "",
            TrackerName = torrent.TrackerName ?? "",
            TorrentName = torrent.TorrentName ?? torrent.FileName,
            UpSpeed = p.UpSpeed,
            DownSpeed = p.DownSpeed,
            TotalUpload = p.TotalUpload,
            TotalDownload = p.TotalDownload,
            Progress = p.Progress,
            NumPieces = p.NumPieces,
            Rtt = p.Rtt,
            IsEncrypted = p.IsEncrypted,
            IsSeed = p.IsSeed,
            HashFails = p.NumHashfails
        };
    }

    public void SetGlobalUploadRateLimit(int kbPerSecond)
    {
        lock (_lock)
        {
            // KB/s becomes bytes per second (100 becomes 102400). A value of 0 or below gives 0,
            // which libtorrent treats as unlimited.
            _config.BandwidthSettings.UploadRateLimit = Optional<int>.Some(kbPerSecond > 0 ? kbPerSecond * 1024 : 0);
            _session.ApplySettings(_config);
        }
        DebugLog.Write($"[SEED] Global upload limit {kbPerSecond} KB/s");
    }

    public void SetGlobalConnectionsLimit(int limit)
    {
        lock (_lock)
        {
            // Passed unchanged, unlike the per-torrent connection value.
            _config.BandwidthSettings.MaxConnections = Optional<int>.Some(limit);
            _session.ApplySettings(_config);
        }
        DebugLog.Write($"[SEED] Global connections limit {limit}");
    }

    public void SetMaxConnectionsPerTorrent(int limit)
    {
        lock (_lock)
        {
            _maxConnectionsPerTorrent = limit;
            // Applies to torrents already in the session; torrents added later pick the value up
            // through PerTorrentConnections.
            foreach (var entry in _torrents.Values)
                _session.SetTorrentMaxConnections(entry.Id, PerTorrentConnections);
        }
        DebugLog.Write($"[SEED] Max connections per torrent {limit}");
    }

    public void SetUnchokeSlotsLimit(int limit)
    {
        lock (_lock)
        {
            _config.BandwidthSettings.UnchokeSlotsLimit = Optional<int>.Some(limit);
            _session.ApplySettings(_config);
        }
        DebugLog.Write($"[SEED] Unchoke slots limit {limit}");
    }

    public void SetTorrentUploadRateLimit(string infoHash, int kibPerSecond)
    {
        lock (_lock)
        {
            if (!_torrents.TryGetValue(infoHash, out var entry))
            {
                DebugLog.Write($"[SEED] Upload limit for {infoHash}: not seeding");
                return;
            }
            // Same conversion as the global limit: bytes per second, with 0 meaning no limit.
            _session.SetTorrentUploadLimit(entry.Id, kibPerSecond > 0 ? kibPerSecond * 1024 : 0);
        }
        DebugLog.Write($"[SEED] Upload limit for {infoHash}: {kibPerSecond} KiB/s");
    }

    public void LogSessionDiagnostics()
    {
        lock (_lock)
        {
            var settings = _session.Settings;
            var bandwidth = settings.BandwidthSettings;
            // Prints the values held in the session's settings; "-" marks a limit that was never
            // set.
            DebugLog.Write($"[SEED-DIAG] listen={settings.ListenInterfaces.GetValueOrDefault("-")} torrents={_torrents.Count} "
                + $"upload={Show(bandwidth.UploadRateLimit)} B/s connections={Show(bandwidth.MaxConnections)} "
                + $"unchoke={Show(bandwidth.UnchokeSlotsLimit)} perTorrentConnections={_maxConnectionsPerTorrent}");

            var statusById = _session.GetAllTorrentStatus().ToDictionary(s => s.Id);
            foreach (var (hash, entry) in _torrents)
            {
                // Tracked torrents that have no status in the session are skipped.
                if (!statusById.TryGetValue(entry.Id, out var s)) continue;
                DebugLog.Write($"[SEED-DIAG]   {hash} '{entry.Torrent.TorrentName ?? entry.Torrent.FileName}' state={s.State} "
                    + $"progress={s.Progress:0.###} up={s.UploadRate} B/s total={s.TotalUpload} peers={s.NumPeers} seeds={s.NumSeeds} "
                    + $"uploadLimit={_session.GetTorrentUploadLimit(entry.Id)} maxConnections={_session.GetTorrentMaxConnections(entry.Id)}");
            }
        }
    }

    private static string Show(Optional<int> value) => value.HasValue ? value.Value.ToString() : "-";

    public void StartPeriodicDiagnostics(int firstDelaySeconds, int intervalSeconds)
    {
        lock (_lock)
        {
            // Only the first call starts a timer; later calls leave the schedule unchanged.
            if (_diagnosticsTimer != null) return;
            // The callback takes _lock and checks the timer field, so a tick that fires after
            // Dispose cleared the field logs nothing. The nested lock in LogSessionDiagnostics is
            // fine because the lock is re-entrant.
            _diagnosticsTimer = new System.Threading.Timer(_ => { lock (_lock) if (_diagnosticsTimer != null) LogSessionDiagnostics(); }, null,
                TimeSpan.FromSeconds(firstDelaySeconds), TimeSpan.FromSeconds(intervalSeconds));
        }
        DebugLog.Write($"[SEED] Periodic diagnostics: first {firstDelaySeconds}s, every {intervalSeconds}s");
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // The timer is cleared before the session is disposed, so a pending diagnostics tick
            // finds the field null and stops.
            _diagnosticsTimer?.Dispose();
            _diagnosticsTimer = null;
            _session.Dispose();
            _torrents.Clear();
        }
        DebugLog.Write("[SEED] Session disposed");
    }
}
