/*
 * Acts as the root view model for the main window. It builds the page view models, owns the
 * toolbar commands and turns seeding-session state into the status-bar speed and volume figures. A
 * Match run hashes the media files, then matches them against the torrents, then applies the
 * stored matches and creates hardlinks for matched torrents. Seeding starts and stops through
 * App.SeedingService, and a two-second dispatcher timer copies per-torrent snapshots back into the
 * models. HashFileProgress, HashFileName and HashFileInfo form one progress display that geo
 * updates, matching, seeding start-up and result application all write to, so only one of these
 * should report at a time.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LibtorrentDotNet;
using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;
using ReSeeder.Services.Scanning;
using ReSeeder.Services.Seeding;
using ReSeeder.Services.Updates;

namespace ReSeeder.ViewModels;

/// <summary>
/// Must be constructed before LoadDataAsync and StartSeedingTimer are called. Its settings-backed
/// properties persist every change through SettingsService and push it to the live seeding session
/// where a session setter exists.
/// </summary>
public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Overwritten in the constructor from the saved settings, so the true default applies only
    /// until construction finishes.
    /// </summary>
    private bool _isDarkTheme = true;
    private string _hashFileName = "";
    private string _hashFileInfo = "";
    private string _activePageTag = "";
    /// <summary>
    /// Resolved once when the field is set, so it does not follow a later language change unless
    /// LoginButtonText is assigned again.
    /// </summary>
    private string _loginButtonText = LocalizationService.T("Btn.Login");

    private readonly LogService _log;
    private readonly DatabaseService _db;
    private readonly SettingsService _settings;
    /// <summary>
    /// Null until StartSeedingTimer runs; until then no snapshots are read and the speed and volume
    /// figures stay at their last values.
    /// </summary>
    private DispatcherTimer? _seedingTimer;
    /// <summary>
    /// Counts seeding ticks that did real work; when it reaches StatsFlushInterval the upload
    /// totals of all torrents are written to the database and the counter returns to zero.
    /// </summary>
    private int _statsFlushCounter;
    /// <summary>
    /// With the timer's two-second interval, 150 ticks give 300 seconds between flushes. Ticks that
    /// return early because nothing is seeding do not advance the counter.
    /// </summary>
    private const int StatsFlushInterval = 150; // ~2s tick × 150 = 5 min

    public SourcesViewModel SourcesVm { get; }
    public PasskeyViewModel PasskeyVm { get; }
    public TorrentsViewModel TorrentsVm { get; }
    public MediaViewModel MediaVm { get; }
    public SeedingViewModel SeedingVm { get; }
    public StatisticsViewModel StatisticsVm { get; }
    public SettingsViewModel SettingsVm { get; }
    public AboutViewModel AboutVm { get; }
    public LogViewModel LogVm { get; }

    /// <summary>
    /// Cycled through 0, 1 and 2 by ToggleSpeedCommand and chooses which figure SpeedButtonText
    /// shows.
    /// </summary>
    private int _speedMode;
    /// <summary>
    /// Cycled between 0 and 1 by ToggleVolumeCommand: 0 shows the all-time total and 1 shows the
    /// session volume.
    /// </summary>
    private int _volumeMode;

    /// <summary>
    /// The setter also raises a change for SpeedButtonText, because that text is computed from this
    /// mode and has no backing field of its own.
    /// </summary>
    public int SpeedMode
    {
        get => _speedMode;
        set { SetField(ref _speedMode, value); OnPropertyChanged(nameof(SpeedButtonText)); }
    }

    public int VolumeMode
    {
        get => _volumeMode;
        set { SetField(ref _volumeMode, value); OnPropertyChanged(nameof(VolumeButtonText)); }
    }

    /// <summary>
    /// 0 shows the latest summed speed, 1 the peak and any other value the running average. For
    /// example, after ticks of 100, 300 and 200 B/s, mode 1 shows 300 B/s and mode 2 shows 200 B/s.
    /// </summary>
    public string SpeedButtonText => SpeedMode switch
    {
        0 => $"↑ {FormatSpeed(CurrentUploadSpeed)}",
        1 => $"↑ max {FormatSpeed(MaxUploadSpeed)}",
        _ => $"↑ avg {FormatSpeed(AverageUploadSpeed)}"
    };

    /// <summary>
    /// The localized label is looked up on every read, so the text follows the current language
    /// whenever a change notification causes the binding to read it again.
    /// </summary>
    public string VolumeButtonText => VolumeMode == 0
        ? $"{LocalizationService.T("UI.VolumeTotal")} {FormatSize(TotalUploaded)}"
        : $"{LocalizationService.T("UI.VolumeSession")} {FormatSize(SessionUploaded)}";

    /// <summary>
    /// These five values are written by the seeding timer. Each setter raises a change for the
    /// button text that shows it.
    /// </summary>
    private long _currentUploadSpeed;
    private long _maxUploadSpeed;
    private long _averageUploadSpeed;
    private long _sessionUploaded;
    private long _totalUploaded;
    /// <summary>
    /// Sum and count of every per-tick total speed since the view model was created. They are never
    /// reset, so the average covers the whole run of the application, including idle ticks that saw
    /// active seeds but no upload.
    /// </summary>
    private long _speedSampleSum;
    private int _speedSampleCount;

    public long CurrentUploadSpeed
    {
        get => _currentUploadSpeed;
        set { SetField(ref _currentUploadSpeed, value); OnPropertyChanged(nameof(SpeedButtonText)); }
    }

    public long MaxUploadSpeed
    {
        get => _maxUploadSpeed;
        set { SetField(ref _maxUploadSpeed, value); OnPropertyChanged(nameof(SpeedButtonText)); }
    }

    public long AverageUploadSpeed
    {
        get => _averageUploadSpeed;
        set { SetField(ref _averageUploadSpeed, value); OnPropertyChanged(nameof(SpeedButtonText)); }
    }

    public long SessionUploaded
    {
        get => _sessionUploaded;
        set { SetField(ref _sessionUploaded, value); OnPropertyChanged(nameof(VolumeButtonText)); }
    }

    public long TotalUploaded
    {
        get => _totalUploaded;
        set { SetField(ref _totalUploaded, value); OnPropertyChanged(nameof(VolumeButtonText)); }
    }

    /// <summary>
    /// Kept in SettingsService as its only store. A change is applied to the libtorrent session at
    /// once and saved without waiting for the save to finish.
    /// </summary>
    public int GlobalUploadLimitKb
    {
        get => _settings.UploadSpeedLimitKb;
        set
        {
            // The early return stops a binding that writes back an unchanged value from pushing it
            // to the session and saving the settings again.
            if (_settings.UploadSpeedLimitKb == value) return;
            _settings.UploadSpeedLimitKb = value;
            OnPropertyChanged(nameof(GlobalUploadLimitKb));
            App.SeedingService.SetGlobalUploadRateLimit(value);
            _settings.SaveAsync();
        }
    }

    /// <summary>
    /// Unlike the other limits, this one is only stored. It takes effect when ExecuteSeed counts
    /// free slots or when EnforceMaxConcurrentSeeds is called; a value of 0 or less means no limit.
    /// </summary>
    public int MaxConcurrentSeeds
    {
        get => _settings.MaxConcurrentSeeds;
        set
        {
            if (_settings.MaxConcurrentSeeds == value) return;
            _settings.MaxConcurrentSeeds = value;
            OnPropertyChanged(nameof(MaxConcurrentSeeds));
            _settings.SaveAsync();
        }
    }

    public int MaxGlobalConnections
    {
        get => _settings.MaxGlobalConnections;
        set
        {
            if (_settings.MaxGlobalConnections == value) return;
            _settings.MaxGlobalConnections = value;
            OnPropertyChanged(nameof(MaxGlobalConnections));
            App.SeedingService.SetGlobalConnectionsLimit(value);
            _settings.SaveAsync();
        }
    }

    public int MaxConnectionsPerTorrent
    {
        get => _settings.MaxConnectionsPerTorrent;
        set
        {
            if (_settings.MaxConnectionsPerTorrent == value) return;
            _settings.MaxConnectionsPerTorrent = value;
            OnPropertyChanged(nameof(MaxConnectionsPerTorrent));
            App.SeedingService.SetMaxConnectionsPerTorrent(value);
            _settings.SaveAsync();
        }
    }

    public int UnchokeSlotsLimit
    {
        get => _settings.UnchokeSlotsLimit;
        set
        {
            if (_settings.UnchokeSlotsLimit == value) return;
            _settings.UnchokeSlotsLimit = value;
            OnPropertyChanged(nameof(UnchokeSlotsLimit));
            App.SeedingService.SetUnchokeSlotsLimit(value);
            _settings.SaveAsync();
        }
    }

    /// <summary>
    /// SetField returns true only when the value really changed, so the theme is applied and saved
    /// only on a real toggle.
    /// </summary>
    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        set
        {
            if (SetField(ref _isDarkTheme, value))
            {
                App.ApplyTheme(value);
                _settings.IsDarkTheme = value;
                _settings.SaveAsync();
            }
        }
    }

    private bool _canMatch;
    public bool CanMatch { get => _canMatch; set => SetField(ref _canMatch, value); }

    private bool _isMatchRunning;
    /// <summary>
    /// MatchButtonText, IsMatchButtonChecked and IsProgressVisible are all computed from this flag
    /// and the loading flags, so each setter of these flags raises changes for the ones computed
    /// from it.
    /// </summary>
    public bool IsMatchRunning
    {
        get => _isMatchRunning;
        set
        {
            SetField(ref _isMatchRunning, value);
            OnPropertyChanged(nameof(MatchButtonText));
            OnPropertyChanged(nameof(IsMatchButtonChecked));
            OnPropertyChanged(nameof(IsProgressVisible));
        }
    }

    private bool _isTorrentLoading;
    public bool IsTorrentLoading
    {
        get => _isTorrentLoading;
        set { SetField(ref _isTorrentLoading, value); OnPropertyChanged(nameof(IsProgressVisible)); OnPropertyChanged(nameof(MatchButtonText)); OnPropertyChanged(nameof(IsMatchButtonChecked)); }
    }

    private bool _isMediaLoading;
    public bool IsMediaLoading
    {
        get => _isMediaLoading;
        set { SetField(ref _isMediaLoading, value); OnPropertyChanged(nameof(IsProgressVisible)); OnPropertyChanged(nameof(MatchButtonText)); OnPropertyChanged(nameof(IsMatchButtonChecked)); }
    }

    private bool _isSeedingChecking;
    public bool IsSeedingChecking
    {
        get => _isSeedingChecking;
        set { SetField(ref _isSeedingChecking, value); OnPropertyChanged(nameof(IsProgressVisible)); }
    }

    private bool _isSeedingRunning;
    /// <summary>
    /// Read-only for bindings. ExecuteSeed and StopSeedingProcess change the backing field directly
    /// and then call NotifySeedingButtons, because there is no setter to raise the change.
    /// </summary>
    public bool IsSeedingRunning => _isSeedingRunning;

    public string SeedButtonText => _isSeedingRunning
        ? LocalizationService.T("Btn.Stop")
        : LocalizationService.T("Btn.Start");

    private void NotifySeedingButtons()
    {
        OnPropertyChanged(nameof(IsSeedingRunning));
        OnPropertyChanged(nameof(SeedButtonText));
    }

    /// <summary>
    /// True while any long operation runs: matching, torrent or media loading, seeding start-up, a
    /// geo download or an app update.
    /// </summary>
    public bool IsProgressVisible => IsMatchRunning || IsTorrentLoading || IsMediaLoading || IsSeedingChecking || IsGeoUpdating || IsAppUpdating;

    /// <summary>
    /// One toolbar button both starts a match and cancels it; while a match or any source loading
    /// runs, it reads Stop and ExecuteMatch cancels instead of starting.
    /// </summary>
    public string MatchButtonText => IsMatchRunning || IsTorrentLoading || IsMediaLoading ? LocalizationService.T("Btn.Stop") : LocalizationService.T("Btn.Match");
    public bool IsMatchButtonChecked => IsMatchRunning || IsTorrentLoading || IsMediaLoading;

    private double _hashFileProgress;
    public double HashFileProgress { get => _hashFileProgress; set => SetField(ref _hashFileProgress, value); }

    public string HashFileName { get => _hashFileName; set => SetField(ref _hashFileName, value); }
    public string HashFileInfo { get => _hashFileInfo; set => SetField(ref _hashFileInfo, value); }

    private bool _canSeed;
    public bool CanSeed { get => _canSeed; set => SetField(ref _canSeed, value); }

    private bool _canPause;
    public bool CanPause { get => _canPause; set => SetField(ref _canPause, value); }

    public string ActivePageTag { get => _activePageTag; set => SetField(ref _activePageTag, value); }

    // Toolbar state (state-based)
    private bool _matchCancelRequested;
    /// <summary>
    /// Created for each seeding start-up batch and cancelled by a second Seed press; ExecuteSeed
    /// disposes it and sets it back to null in its finally block.
    /// </summary>
    private CancellationTokenSource? _seedingCts;
    private bool _seedingTickRunning; // guards against overlapping timer ticks
    /// <summary>
    /// Returns the torrents the current page's selection refers to. The Seeding and Torrents pages
    /// filter their selected torrents to Matched status. The Media page maps each selected media
    /// file's MatchedTorrentId to a torrent without checking that torrent's status. Any other page
    /// tag falls through to the Torrents page's selection.
    /// </summary>
    private List<TorrentFile> GetSelectedMatchedTorrents()
    {
        // ActivePageTag is compared by prefix, so tags that only begin with Seeding or Media are
        // treated as those pages.
        if (ActivePageTag.StartsWith("Seeding"))
            return SeedingVm.SelectedTorrents.Where(t => t.MatchStatus == MatchStatus.Matched).ToList();
        if (ActivePageTag.StartsWith("Media"))
        {
            // A set of ids removes duplicates, so two selected media files matched to one torrent
            // yield that torrent only once.
            var torrentIds = MediaVm.SelectedMediaFiles
                .Where(m => m.MatchedTorrentId.HasValue)
                .Select(m => m.MatchedTorrentId!.Value)
                .ToHashSet();
            return TorrentsVm.AllTorrents
                .Where(t => torrentIds.Contains(t.Id))
                .ToList();
        }
        // Torrents page (or any other): use checkbox selection
        return TorrentsVm.SelectedTorrents.Where(t => t.MatchStatus == MatchStatus.Matched).ToList();
    }

    /// <summary>
    /// Copies seeding status, upload speed, and uploaded volume from torrent files
    /// to their linked media files. Called on every seeding tick and refresh to keep
    /// Media/Seeding tabs in sync.
    /// </summary>
    private void SyncSeedingToMedia()
    {
        // ToDictionary needs unique torrent Ids and throws on a duplicate. The dictionary turns
        // the pass into one lookup per media file instead of a scan of all torrents for each one.
        var torrentById = TorrentsVm.AllTorrents.ToDictionary(t => t.Id);
        foreach (var media in MediaVm.AllMediaFiles)
        {
            if (media.MatchedTorrentId.HasValue && torrentById.TryGetValue(media.MatchedTorrentId.Value, out var torrent))
            {
                media.SeedingStatus = torrent.SeedingStatus;
                media.UploadSpeed = torrent.UploadSpeed;
                media.TotalUploaded = torrent.TotalUploaded;
            }
        }
    }

    /// <summary>
    /// Reads the local manifest on every get. It is not cached, so the shown version follows the
    /// manifest on disk.
    /// </summary>
    public string AppVersion => "v." + ManifestService.LoadLocal().App.Version;

    // Login button text
    public string LoginButtonText { get => _loginButtonText; set => SetField(ref _loginButtonText, value); }

    // Commands
    public ICommand MatchCommand { get; }
    public ICommand SeedCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand ToggleSpeedCommand { get; }
    public ICommand ToggleVolumeCommand { get; }
    public ICommand ToggleThemeCommand { get; }
    public ICommand LoginCommand { get; }
    public ICommand GeoUpdateCommand { get; }

    /// <summary>
    /// The page view models get the shared log, database and settings services. Several also get
    /// this instance so they can call back into RefreshAll, UpdateToolbarState and the reset
    /// methods.
    /// </summary>
    public MainViewModel(LogService log, DatabaseService db, SettingsService settings)
    {
        _log = log;
        _db = db;
        _settings = settings;
        _isDarkTheme = settings.IsDarkTheme;
        LogVm = new LogViewModel(log);
        SourcesVm = new SourcesViewModel(log, db, settings, this);
        PasskeyVm = new PasskeyViewModel(log, db);
        TorrentsVm = new TorrentsViewModel(log, db, this);
        // PasskeyVm is given TorrentsVm's collection after both are built, so TorrentsVm must be
        // constructed before this assignment.
        PasskeyVm.AllTorrents = TorrentsVm.AllTorrents;
        MediaVm = new MediaViewModel(log, db, this);
        SeedingVm = new SeedingViewModel(log, db, this);
        StatisticsVm = new StatisticsViewModel(log, db);
        SettingsVm = new SettingsViewModel(log, db, settings, this);
        AboutVm = new AboutViewModel();

        // Initialize commands
        MatchCommand = new RelayCommand(ExecuteMatch);
        SeedCommand = new RelayCommand(ExecuteSeed);
        PauseCommand = new RelayCommand(ExecutePause);
        // The modulo keeps the mode in 0..2: from 2, pressing again gives (2 + 1) % 3 = 0, back to
        // the current speed.
        ToggleSpeedCommand = new RelayCommand(() => SpeedMode = (SpeedMode + 1) % 3);
        ToggleVolumeCommand = new RelayCommand(() => VolumeMode = (VolumeMode + 1) % 2);
        ToggleThemeCommand = new RelayCommand(() => IsDarkTheme = !IsDarkTheme);
        LoginCommand = new RelayCommand(ExecuteLogin);
        GeoUpdateCommand = new RelayCommand(ExecuteGeoUpdate);
    }

    private bool _isGeoUpdateAvailable;
    public bool IsGeoUpdateAvailable { get => _isGeoUpdateAvailable; set { SetField(ref _isGeoUpdateAvailable, value); OnPropertyChanged(nameof(IsAnyUpdateAvailable)); } }

    private string _geoUpdateTooltip = "";
    public string GeoUpdateTooltip { get => _geoUpdateTooltip; set => SetField(ref _geoUpdateTooltip, value); }

    private bool _isGeoUpdating;
    public bool IsGeoUpdating { get => _isGeoUpdating; set { SetField(ref _isGeoUpdating, value); OnPropertyChanged(nameof(IsProgressVisible)); } }

    /// <summary>
    /// Holds the remote database date from the last check that found an update. ExecuteGeoUpdate
    /// does nothing while it is empty and clears it after a successful download.
    /// </summary>
    private string _pendingRemoteGeoDate = "";
    public string PendingRemoteGeoDate => _pendingRemoteGeoDate;

    private bool _isAppUpdateAvailable;
    public bool IsAppUpdateAvailable { get => _isAppUpdateAvailable; set { SetField(ref _isAppUpdateAvailable, value); OnPropertyChanged(nameof(IsAnyUpdateAvailable)); } }

    private string _availableAppVersion = "";
    public string AvailableAppVersion { get => _availableAppVersion; set => SetField(ref _availableAppVersion, value); }

    public ManifestAppInfo? AvailableAppInfo { get; set; }

    public bool IsAnyUpdateAvailable => IsGeoUpdateAvailable || IsAppUpdateAvailable;

    private bool _isAppUpdating;
    public bool IsAppUpdating { get => _isAppUpdating; set { SetField(ref _isAppUpdating, value); OnPropertyChanged(nameof(IsProgressVisible)); } }

    /// <summary>
    /// Only the UpdateAvailable result changes state; a failure is written to the debug log and any
    /// other status is ignored. A check never sets IsGeoUpdateAvailable back to false.
    /// </summary>
    public async Task CheckGeoUpdateAsync(CancellationToken ct = default)
    {
        var result = await GeoUpdateService.CheckAsync(ct);
        if (result.Status == GeoCheckStatus.UpdateAvailable)
        {
            _pendingRemoteGeoDate = result.RemoteDate;
            var localStr = GeoUpdateService.FormatDate(result.LocalDate);
            var remoteStr = GeoUpdateService.FormatDate(result.RemoteDate);
            GeoUpdateTooltip = LocalizationService.T("Tooltip.GeoUpdateAvailable", localStr, remoteStr);
            IsGeoUpdateAvailable = true;
            DebugLog.Write($"[GeoUpdate] Available: {localStr} → {remoteStr}");
        }
        else if (result.Status == GeoCheckStatus.Failed)
        {
            DebugLog.Write($"[GeoUpdate] Check failed: {result.ErrorMessage}");
        }
    }

    private async void ExecuteGeoUpdate()
    {
        // Ignores a press while a download is running or when no check has found an update yet.
        if (IsGeoUpdating || string.IsNullOrEmpty(_pendingRemoteGeoDate)) return;

        IsGeoUpdating = true;
        try
        {
            _log.Info(LocalizationService.T("Log.GeoUpdateStarted", _pendingRemoteGeoDate));

            // Release the file handle BEFORE DownloadAsync replaces it in place
            // — otherwise verification fails when reading the DB we're about to overwrite.
            App.GeoService.Dispose();

            // Progress<T> posts its callback to the synchronization context captured when it is
            // created, here the UI thread that ran the command, so the bound progress fields can
            // be set directly.
            var progress = new Progress<(string fileName, double fileProgress)>(p =>
            {
                HashFileName = LocalizationService.T("Progress.GeoDownloading", p.fileName);
                HashFileInfo = $"{p.fileName} — {p.fileProgress:P0}";
                HashFileProgress = p.fileProgress;
            });
            // Shows a placeholder name until the download reports its first file.
            HashFileProgress = 0;
            HashFileName = LocalizationService.T("Progress.GeoDownloading", "...");

            // Completes with false rather than success when the download or its check fails; in
            // that case the pending date is kept, so the button can be pressed again.
            var success = await GeoUpdateService.DownloadAsync(_pendingRemoteGeoDate, progress);

            // Re-acquire a handle regardless of outcome
            App.GeoService.Reload();

            if (success)
            {
                _log.Success(LocalizationService.T("Log.GeoUpdated", _pendingRemoteGeoDate));
                IsGeoUpdateAvailable = false;
                _pendingRemoteGeoDate = "";
            }
            else
            {
                _log.Warn(LocalizationService.T("Log.GeoUpdateFailed"));
            }
        }
        finally
        {
            IsGeoUpdating = false;
            HashFileProgress = 0;
            HashFileName = "";
            HashFileInfo = "";
        }
    }

    /// <summary>
    /// Runs at start-up in a fixed order: authorized trackers, then folders and their files from
    /// the database, then the saved matches, and only then are the saved limits pushed to the
    /// seeding session and the counters refreshed. resetUnmatched is false here, so statuses
    /// restored from the database are not cleared before any new hashing.
    /// </summary>
    public async Task LoadDataAsync()
    {
        DebugLog.Write("LoadDataAsync START");

        // Restore authorized trackers first so torrents can be linked
        await PasskeyVm.LoadAuthorizedTrackersAsync();
        DebugLog.Write("LoadAuthorizedTrackersAsync done");

        await SourcesVm.LoadFromDatabaseAsync();
        DebugLog.Write("LoadFromDatabaseAsync done");

        // Apply saved match results (without resetting unmatched — source data already has HashStatus restored from DB)
        await ApplyMatchResultsAsync(resetUnmatched: false);
        DebugLog.Write("ApplyMatchResultsAsync done");

        // Apply saved seeding limits to the session
        App.SeedingService.SetGlobalUploadRateLimit(_settings.UploadSpeedLimitKb);
        // Sent here as well as from the property setters, because the setters only push a value to
        // the session when the user changes it.
        App.SeedingService.SetGlobalConnectionsLimit(_settings.MaxGlobalConnections);
        App.SeedingService.SetMaxConnectionsPerTorrent(_settings.MaxConnectionsPerTorrent);
        App.SeedingService.SetUnchokeSlotsLimit(_settings.UnchokeSlotsLimit);

        RefreshAll();
        _log.Success(LocalizationService.T("Log.AppStarted"));
        DebugLog.Write("LoadDataAsync END");
    }

    // Button handlers (state-based)
    private void ExecuteLogin()
    {
        _log.Info(LocalizationService.T("Log.LoginNotImplemented"));
    }

    /// <summary>
    /// Works as a three-way toggle. If a source scan is loading, the press cancels the scan. If a
    /// match is running, it sets the cancel flag and cancels both services. Otherwise it starts a
    /// new run. async void is used because the command has no caller to await; all exceptions are
    /// caught below so none escapes to the dispatcher.
    /// </summary>
    private async void ExecuteMatch()
    {
        DebugLog.Write("ExecuteMatch ENTERED");
        var hashService = App.HashService;
        var matchService = App.MatchService;

        // If loading torrents or media, cancel the operation
        if (IsTorrentLoading || IsMediaLoading)
        {
            SourcesVm.CancelScanning();
            return;
        }

        // Cancelling only sets the flag and signals the services; the running call's own finally
        // block resets the progress display and IsMatchRunning.
        if (IsMatchRunning)
        {
            _matchCancelRequested = true;
            hashService.Cancel();
            matchService.Cancel();
            return;
        }

        // The flag is cleared before the run starts, so a cancel left over from an earlier run
        // cannot skip this one.
        _matchCancelRequested = false;
        IsMatchRunning = true;
        hashService.ProgressChanged += OnHashProgress;

        try
        {

            // Snapshot of the media collection taken on the UI thread. The lambda is reused from
            // the background task through the dispatcher, so the collection is never enumerated
            // off the UI thread.
            var refreshMediaFiles = () => MediaVm.AllMediaFiles.ToList();
            var mediaFiles = MediaVm.AllMediaFiles.ToList();
            // An empty media list ends the run at once; the outer finally still unsubscribes the
            // hash handler and resets the flags.
            if (mediaFiles.Count == 0)
            {
                _log.Warn(LocalizationService.T("Log.NoMediaForMatch"));
                return;
            }

            // Subscribed only once there is work to do, and removed in the inner finally even when
            // hashing or matching throws.
            matchService.ProgressChanged += OnMatchProgress;
            try
            {
                // Hashing and matching run on the thread pool so the UI stays responsive; the
                // cancel flag is checked between stages.
                await Task.Run(async () =>
                {
                    // Hash all media files
                    await hashService.HashAllMediaFilesAsync(mediaFiles);

                    // Stop requested during hashing — skip matching
                    if (_matchCancelRequested)
                        return;

                    // If new media were added during hashing, re-hash those too
                    var currentMedia = await Application.Current.Dispatcher.InvokeAsync(refreshMediaFiles);
                    // Only the count is compared, so the second hashing pass runs when the number
                    // of media files differs from the first snapshot. Matching then uses the newer
                    // list.
                    if (currentMedia.Count != mediaFiles.Count)
                    {
                        DebugLog.Write($"[MATCH] media collection changed during hashing: {mediaFiles.Count} -> {currentMedia.Count}, re-hashing");
                        await hashService.HashAllMediaFilesAsync(currentMedia);
                        if (_matchCancelRequested)
                            return;
                    }

                    // Run matching
                    await matchService.RunLocalMatchAsync(currentMedia);
                });
            }
            finally
            {
                matchService.ProgressChanged -= OnMatchProgress;
            }

            // Apply matching results (show in applying phase for a moment)
            if (!_matchCancelRequested)
            {
                // Results are applied only when the run was not stopped. ApplyMatchResultsAsync
                // with resetUnmatched true also clears matches the new run no longer finds and
                // creates hardlinks.
                HashFileProgress = 0;
                HashFileName = LocalizationService.T("Progress.ApplyingResults");
                HashFileInfo = LocalizationService.T("Progress.ApplyingMatchingResults");
                await ApplyMatchResultsAsync(resetUnmatched: true);
            }
        }
        catch (Exception ex)
        {
            DebugLog.Write($"ExecuteMatch EXCEPTION: {ex}");
            _log.Error(LocalizationService.T("Log.MatchError", ex.Message));
        }
        finally
        {
            hashService.ProgressChanged -= OnHashProgress;
            IsMatchRunning = false;
            HashFileProgress = 0;
            HashFileName = "";
            HashFileInfo = "";
        }
    }

    /// <summary>
    /// Raised from the hashing thread; the values are read and shown inside a dispatcher call, so
    /// the UI-bound properties are only set on the UI thread.
    /// </summary>
    private void OnHashProgress()
    {
        var hs = App.HashService;
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Overall progress counts the finished files plus the fraction of the current one. For
            // example, with 4 files, FilesCompleted at 2 and the current file half done, this
            // gives (2 - 1 + 0.5) / 4 = 0.375. With FilesTotal at 0 it shows 0 instead of dividing
            // by zero.
            HashFileProgress = hs.FilesTotal > 0
                ? ((hs.FilesCompleted - 1 + hs.CurrentFileProgress) / (double)hs.FilesTotal)
                : 0;
            HashFileName = hs.CurrentFileName;
            HashFileInfo = $"{hs.FilesCompleted}/{hs.FilesTotal} — {hs.CurrentFileName} ({SizeFormatter.Format(hs.CurrentFileSize)})";
        }));
    }

    private void OnMatchProgress()
    {
        var ms = App.MatchService;
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // A plain ratio of processed to total files; 30 of 120 gives 0.25, and no files gives
            // 0.
            HashFileProgress = ms.FilesTotal > 0 ? (ms.FilesProcessed / (double)ms.FilesTotal) : 0;
            HashFileName = LocalizationService.T("Progress.Matching", ms.FilesProcessed, ms.FilesTotal);
            HashFileInfo = LocalizationService.T("Progress.MatchingDetail", ms.FilesProcessed, ms.FilesTotal, ms.MatchesFound);
        }));
    }

    /// <summary>
    /// Computes the most specific common directory path for a list of directory paths.
    /// E.g. ["/media/Movies/Matrix/CD1", "/media/Movies/Matrix/CD2"] → "/media/Movies/Matrix"
    /// </summary>
    private static string? GetCommonParentPath(List<string> paths)
    {
        // An empty list has no common parent, so null is returned and the caller stores null as
        // the torrent's path.
        if (paths.Count == 0) return null;

        // The first path is the reference; commonLen only shrinks as each later path is compared,
        // so only the already common prefix is checked again.
        var parts = paths[0].Split(System.IO.Path.DirectorySeparatorChar);
        var commonLen = parts.Length;

        for (var i = 1; i < paths.Count; i++)
        {
            var parts2 = paths[i].Split(System.IO.Path.DirectorySeparatorChar);
            // A shorter path caps the prefix at its own length, so when one path is a prefix of
            // another the shorter one is the result.
            commonLen = Math.Min(commonLen, parts2.Length);
            // Segments are compared without regard to case. With C:\Media\Movies\A and
            // C:\Media\Shows\B the split gives C:, Media, Movies, A against C:, Media, Shows, B,
            // so the first mismatch is at index 2 and commonLen becomes 2.
            for (var j = 0; j < commonLen; j++)
            {
                if (!parts[j].Equals(parts2[j], StringComparison.OrdinalIgnoreCase))
                {
                    commonLen = j;
                    break;
                }
            }
        }

        // Need at least 1 common directory segment (e.g. "/media")
        if (commonLen <= 0) return null;

        // Joins the kept segments of the first path; the example above gives C:\Media. Paths on
        // different drives differ at index 0 and return null through the check above.
        return string.Join(System.IO.Path.DirectorySeparatorChar, parts.Take(commonLen));
    }

    /// <summary>
    /// Finds the first open MainWindow and awaits its confirm dialog. With no such window it
    /// returns false, so callers act as if the user declined.
    /// </summary>
    private static async Task<bool> ShowConfirmAsync(string message)
    {
        foreach (Window w in Application.Current.Windows)
        {
            if (w is MainWindow mw)
                return await mw.ShowConfirmAsync(message);
        }
        return false;
    }

    private async void ExecuteSeed()
    {
        DebugLog.Write("ExecuteSeed ENTERED");
        // A second press during start-up cancels the loop below and stops every torrent that is
        // seeding or checking in the session, not only the ones this batch started.
        if (_isSeedingRunning)
        {
            _seedingCts?.Cancel();
            StopSeedingProcess();
            return;
        }

        // Collect matched torrents to start seeding
        var selectedMatched = GetSelectedMatchedTorrents();
        // With no selection the user is asked to start every matched torrent that has an info hash
        // and is not already in the session. With a selection, only the selected torrents that
        // meet the same two conditions are started.
        List<TorrentFile> torrents;
        if (selectedMatched.Count == 0)
        {
            // Nothing selected — offer to start all matched-but-not-seeding
            var allMatched = TorrentsVm.AllTorrents
                .Where(t => t.MatchStatus == MatchStatus.Matched
                       && !string.IsNullOrEmpty(t.InfoHash)
                       && !App.SeedingService.IsSeeding(t.InfoHash))
                .ToList();
            if (allMatched.Count == 0)
            {
                _log.Warn(LocalizationService.T("Log.NoMatchedTorrentsForSeeding"));
                return;
            }

            if (!await ShowConfirmAsync(LocalizationService.T("Confirm.NoTorrentSelectedStartAll", allMatched.Count)))
                return;

            torrents = allMatched;
        }
        else
        {
            // Only already-matched torrents we aren't seeding yet
            torrents = selectedMatched
                .Where(t => !string.IsNullOrEmpty(t.InfoHash) && !App.SeedingService.IsSeeding(t.InfoHash))
                .ToList();

            if (torrents.Count == 0)
            {
                _log.Warn(LocalizationService.T("Log.NoSelectedMatchedTorrents"));
                return;
            }
        }

        // Enforce global concurrent-seed limit
        var maxConcurrent = MaxConcurrentSeeds;
        // A MaxConcurrentSeeds of 0 or less skips the limit. For example, with a limit of 5, 3
        // active seeds and 4 candidates, slotsAvailable is 2, so a warning is logged and only the
        // first two candidates are started.
        if (maxConcurrent > 0)
        {
            var activeCount = App.SeedingService.ActiveCount;
            var slotsAvailable = Math.Max(0, maxConcurrent - activeCount);
            if (slotsAvailable == 0)
            {
                _log.Warn(LocalizationService.T("Log.SeedLimitExceeded", maxConcurrent));
                return;
            }
            if (torrents.Count > slotsAvailable)
            {
                _log.Warn(LocalizationService.T("Log.SeedSlotLimit", maxConcurrent, torrents.Count, slotsAvailable));
                torrents = torrents.Take(slotsAvailable).ToList();
            }
        }

        // The running flag and the token are set before the background loop starts, so a press
        // that arrives during start-up takes the stop branch above.
        _isSeedingRunning = true;
        _seedingCts = new CancellationTokenSource();
        NotifySeedingButtons();
        var ct = _seedingCts.Token;
        var total = torrents.Count;
        var started = 0;
        HashFileProgress = 0;
        HashFileName = LocalizationService.T("Progress.Seeding", 0, total);
        HashFileInfo = "";
        IsSeedingChecking = true;

        try
        {
            // Torrents are started one by one on the thread pool, with checkFiles true. Each step
            // posts a progress update to the dispatcher first. A failure on one torrent is logged
            // and the loop goes on with the next.
            await Task.Run(() =>
            {
                foreach (var torrent in torrents)
                {
                    if (ct.IsCancellationRequested) break;
                    var name = torrent.TorrentName ?? torrent.FileName;
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        HashFileProgress = total > 0 ? (double)started / total : 0;
                        HashFileName = LocalizationService.T("Progress.Seeding", started, total);
                        HashFileInfo = LocalizationService.T("Progress.SeedingDetail", started, total, name);
                    }));
                    try
                    {
                        // The status is set to Seeding as soon as the start call returns; the
                        // seeding timer later replaces it with the status read from the session
                        // snapshot.
                        App.SeedingService.StartSeeding(torrent, checkFiles: true);
                        torrent.SeedingStatus = SeedingStatus.Seeding;
                        if (ct.IsCancellationRequested)
                        {
                            // Stop was pressed while this torrent was starting: its stop pass may have missed it
                            App.SeedingService.StopSeeding(torrent.InfoHash!);
                            torrent.SeedingStatus = SeedingStatus.Paused;
                            break;
                        }
                        started++;
                    }
                    catch (Exception ex)
                    {
                        _log.Error(LocalizationService.T("Log.SeedingError", torrent.FileName, ex.Message));
                    }
                }
            });
        }
        catch (Exception ex)
        {
            DebugLog.Write($"ExecuteSeed EXCEPTION: {ex}");
        }
        finally
        {
            // After a cancel, StopSeedingProcess has already cleared the progress display and the
            // checking flag, so only a batch that finished on its own logs its count and clears
            // them here.
            if (!ct.IsCancellationRequested)
            {
                if (started > 0)
                    _log.Success(LocalizationService.T("Log.SeedingSuccessful", started));
                IsSeedingChecking = false;
                HashFileProgress = 0;
                HashFileName = "";
                HashFileInfo = "";
            }
            // Runs after both a finished and a cancelled batch: the button returns to Start, the
            // token source is released and the tabs are rebuilt.
            _isSeedingRunning = false;
            _seedingCts?.Dispose();
            _seedingCts = null;
            NotifySeedingButtons();
            RefreshAll();

            // Log diagnostics after seeding starts
            App.SeedingService.LogSessionDiagnostics();
            // Started after every batch, including a cancelled one.
            App.SeedingService.StartPeriodicDiagnostics(30, 60);
        }
    }

    /// <summary>
    /// Stops excess seeding torrents if current Seeding count exceeds MaxConcurrentSeeds.
    /// Called after settings change to enforce the limit on already-running seeds.
    /// </summary>
    public void EnforceMaxConcurrentSeeds()
    {
        // A limit of 0 or less means no limit, so nothing is stopped.
        var max = MaxConcurrentSeeds;
        if (max <= 0) return;

        // Counts only torrents that are seeding or checking according to both their own status and
        // the session, so stale statuses do not use up the limit.
        var currentlySeeding = SeedingVm.AllSeeding
            .Where(t => (t.SeedingStatus == SeedingStatus.Seeding || t.SeedingStatus == SeedingStatus.Checking)
                     && !string.IsNullOrEmpty(t.InfoHash)
                     && App.SeedingService.IsSeeding(t.InfoHash))
            .ToList();

        if (currentlySeeding.Count <= max) return;

        // Stop the overflow (keep the first ones running)
        var toStop = currentlySeeding.Skip(max).ToList();
        // Keeps the first max entries in SeedingVm's order and stops the rest. With a limit of 3
        // and 5 running, the last 2 are stopped and paused.
        foreach (var t in toStop)
        {
            // StopSeeding returns the bytes uploaded in this session; adding them to BaseUploaded
            // gives the stored total, which is saved without waiting before the torrent is marked
            // Paused.
            var uploaded = App.SeedingService.StopSeeding(t.InfoHash!);
            if (uploaded > 0) t.TotalUploaded = t.BaseUploaded + uploaded;
            if (t.TotalUploaded > 0) _ = _db.SaveUploadStatAsync(t.InfoHash, t.TotalUploaded);
            t.SeedingStatus = SeedingStatus.Paused;
            t.UploadSpeed = 0;
        }

        _log.Warn(LocalizationService.T("Log.SeedingLimitEnforced", max, toStop.Count));
        RefreshAll();
    }

    private void StopSeedingProcess()
    {
        // Stop only the torrents that are actually seeding or checking in the session
        var stopped = 0;
        // Used by the Seed button's stop branch. Unlike ExecutePause it ignores the page selection
        // and stops every torrent that both its status and the session report as active.
        foreach (var t in TorrentsVm.AllTorrents.Where(
                     t => (t.SeedingStatus == SeedingStatus.Checking || t.SeedingStatus == SeedingStatus.Seeding)
                          && !string.IsNullOrEmpty(t.InfoHash)
                          && App.SeedingService.IsSeeding(t.InfoHash)))
        {
            var uploaded = App.SeedingService.StopSeeding(t.InfoHash!);
            if (uploaded > 0) t.TotalUploaded = t.BaseUploaded + uploaded;
            if (t.TotalUploaded > 0) _ = _db.SaveUploadStatAsync(t.InfoHash, t.TotalUploaded);
            t.SeedingStatus = SeedingStatus.Paused;
            t.UploadSpeed = 0;
            stopped++;
        }
        // The progress display is cleared here because ExecuteSeed's finally block skips that step
        // when the batch was cancelled.
        _isSeedingRunning = false;
        IsSeedingChecking = false;
        HashFileProgress = 0;
        HashFileName = "";
        HashFileInfo = "";
        NotifySeedingButtons();
        if (stopped > 0)
            _log.Info(LocalizationService.T("Log.SeedingStoppedBatch", stopped));
        RefreshAll();
    }

    /// <summary>
    /// Stops the active torrents in the page selection. When none are selected but SeedingVm
    /// reports active seeds, it asks once and stops everything. Exceptions only go to the debug
    /// log, because async void has no caller to pass them to.
    /// </summary>
    private async void ExecutePause()
    {
        DebugLog.Write("ExecutePause ENTERED");
        try
        {
            // Determine torrents to stop: selected ones, or all seeding/checking
            var selected = GetSelectedMatchedTorrents()
                .Where(t => (t.SeedingStatus == SeedingStatus.Seeding || t.SeedingStatus == SeedingStatus.Checking)
                            && !string.IsNullOrEmpty(t.InfoHash))
                .ToList();

            // When nothing is selected and nothing is active, the else branch runs over an empty
            // list, so nothing is stopped or logged, but the tabs are still refreshed.
            if (selected.Count == 0 && SeedingVm.HasActiveSeeds)
            {
                // Nothing selected but some are active — ask to stop all
                var activeCount = TorrentsVm.AllTorrents.Count(t => t.SeedingStatus == SeedingStatus.Seeding || t.SeedingStatus == SeedingStatus.Checking);
                if (!await ShowConfirmAsync(LocalizationService.T("Confirm.NoTorrentSelectedStopAll", activeCount)))
                    return;

                // StopAll clears the whole session in one call. The loop then only updates model
                // statuses and saves the TotalUploaded each torrent already holds from the last
                // timer tick.
                App.SeedingService.StopAll();
                foreach (var t in TorrentsVm.AllTorrents.Where(t => t.SeedingStatus == SeedingStatus.Seeding || t.SeedingStatus == SeedingStatus.Checking))
                {
                    if (t.TotalUploaded > 0 && !string.IsNullOrEmpty(t.InfoHash))
                        _ = _db.SaveUploadStatAsync(t.InfoHash, t.TotalUploaded);
                    t.SeedingStatus = SeedingStatus.Paused;
                    t.UploadSpeed = 0;
                }
                _log.Info(LocalizationService.T("Log.AllSeedingStopped", activeCount));
            }
            else
            {
                // Each selected torrent is stopped on its own; its total is rebuilt from
                // BaseUploaded plus the returned session bytes before it is saved.
                foreach (var torrent in selected)
                {
                    var uploaded = App.SeedingService.StopSeeding(torrent.InfoHash!);
                    if (uploaded > 0) torrent.TotalUploaded = torrent.BaseUploaded + uploaded;
                    if (torrent.TotalUploaded > 0) _ = _db.SaveUploadStatAsync(torrent.InfoHash!, torrent.TotalUploaded);
                    torrent.SeedingStatus = SeedingStatus.Paused;
                    torrent.UploadSpeed = 0;
                }
                if (selected.Count > 0)
                    _log.Info(LocalizationService.T("Log.SeedingStoppedBatch", selected.Count));
            }

            RefreshAll();
        }
        catch (Exception ex)
        {
            DebugLog.Write($"ExecutePause EXCEPTION: {ex}");
        }
    }

    /// <summary>
    /// Loads every stored match and writes it onto the in-memory media files and torrents, saving
    /// each change to the database. It then works out each matched torrent's common media
    /// directory. With resetUnmatched it also clears media files and torrents that have no stored
    /// match. After a real match run it creates hardlinks, and a refresh is always posted to the UI
    /// thread at the end.
    /// </summary>
    public async Task ApplyMatchResultsAsync(bool resetUnmatched = false)
    {
        DebugLog.Write($"START resetUnmatched={resetUnmatched}");
        // Both lookups are built on the calling thread before the background work starts, so the
        // background loop never enumerates the observable collections.
        var mediaById = MediaVm.AllMediaFiles.ToDictionary(m => m.Id);
        var torrentById = TorrentsVm.AllTorrents.ToDictionary(t => t.Id);

        // Can be called from the background task; the dispatcher call moves the property writes to
        // the UI thread. Both text fields get the same message and the bar is reset to 0.
        void ShowProgress(string text)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                HashFileProgress = 0;
                HashFileName = text;
                HashFileInfo = text;
            }));
        }

        // Offload the heavy DB query + matching logic to a background thread.
        // Only DB writes use await — all in-memory updates are direct.
        var (matchedMediaIds, matchedTorrentIds) = await Task.Run(async () =>
        {
            // Each tuple from the database names a media file, a content entry, the torrent, the
            // tracker name, the torrent file name and the original name. Matches whose media file
            // or torrent is not loaded in memory are skipped.
            ShowProgress(LocalizationService.T("Progress.LoadingMatches"));
            var matches = await _db.GetMatchesWithTorrentInfoAsync();
            DebugLog.Write($"GetMatchesWithTorrentInfoAsync done: {matches.Count} matches");

            var matchedMediaIds = new HashSet<long>();
            var matchedTorrentIds = new HashSet<long>();

            ShowProgress(LocalizationService.T("Progress.ApplyingMatches", 0, matches.Count));
            var processed = 0;
            foreach (var (mediaFileId, contentId, torrentFileId, trackerName, torrentFileName, originalName) in matches)
            {
                // The media file takes all of the match details and is saved on every run, even
                // when the values are unchanged.
                if (mediaById.TryGetValue(mediaFileId, out var media))
                {
                    media.MatchStatus = MatchStatus.Matched;
                    media.MatchedTorrentId = torrentFileId;
                    media.TrackerName = trackerName;
                    media.TorrentFileName = torrentFileName;
                    media.OriginalName = originalName;
                    matchedMediaIds.Add(mediaFileId);
                    await _db.UpdateMediaFileMatchInfoAsync(media.Id, MatchStatus.Matched, torrentFileId, originalName, trackerName, torrentFileName);
                }
                // The torrent's status is written to the database only when it actually changes. A
                // torrent that has never been seeded moves from None to Paused, so it shows up as
                // ready to seed.
                if (torrentById.TryGetValue(torrentFileId, out var torrent))
                {
                    if (torrent.MatchStatus != MatchStatus.Matched)
                    {
                        torrent.MatchStatus = MatchStatus.Matched;
                        await _db.UpdateTorrentFileMatchStatusAsync(torrent.Id, MatchStatus.Matched);
                    }
                    if (torrent.SeedingStatus == SeedingStatus.None)
                        torrent.SeedingStatus = SeedingStatus.Paused;
                    matchedTorrentIds.Add(torrentFileId);

                    // The content entry gets the media path only when the media file was found and
                    // the stored path differs, which avoids redundant writes on start-up.
                    var content = torrent.Contents.FirstOrDefault(c => c.Id == contentId);
                    if (content != null && media != null && content.MatchedMediaPath != media.FilePath)
                    {
                        content.MatchedMediaPath = media.FilePath;
                        await _db.UpdateContentMatchedPathAsync(content.Id, media.FilePath);
                    }
                }

                // Progress is posted once every 50 matches to limit dispatcher traffic; with 120
                // matches the display shows 50 and 100.
                if (++processed % 50 == 0)
                {
                    ShowProgress(LocalizationService.T("Progress.ApplyingMatches", processed, matches.Count));
                }
            }

            // Resolve matched torrents so columns show real paths
            ShowProgress(LocalizationService.T("Progress.ResolvingPaths"));
            foreach (var tId in matchedTorrentIds)
            {
                if (torrentById.TryGetValue(tId, out var t))
                {
                    // Gathers the directories of the torrent's matched contents, treating paths
                    // that differ only in case as one directory.
                    var mediaDirs = t.Contents.Where(c => c.IsMatched).Select(c => Path.GetDirectoryName(c.MatchedMediaPath!)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (mediaDirs.Count == 1)
                    {
                        t.MatchedMediaPath = mediaDirs[0];
                    }
                    else if (mediaDirs.Count > 1)
                    {
                        // Several directories are reduced to their common parent, for example two
                        // disc folders under one movie folder give the movie folder. It can be
                        // null when they share no segment.
                        t.MatchedMediaPath = GetCommonParentPath(mediaDirs);
                    }
                    else
                    {
                        t.MatchedMediaPath = null; // matched status but actual files were NotFound
                    }
                }
            }

            // Only a real match run clears old results. On start-up the statuses restored from the
            // database stay as they are.
            if (resetUnmatched)
            {
                int skippedNoHash = 0, skippedAlreadyNone = 0, skippedMatched = 0, resetToNone = 0;
                // A media file is reset only if it has no stored match, currently has a status
                // other than None and already has hashes. Unhashed files keep their status,
                // because the run could not have judged them.
                foreach (var media in mediaById.Values)
                {
                    if (matchedMediaIds.Contains(media.Id))
                    {
                        skippedMatched++;
                        continue;
                    }
                    if (media.MatchStatus == MatchStatus.None)
                    {
                        skippedAlreadyNone++;
                        continue;
                    }
                    if (!media.HasHashes)
                    {
                        skippedNoHash++;
                        continue;
                    }
                    resetToNone++;
                    media.MatchStatus = MatchStatus.None;
                    media.SeedingStatus = SeedingStatus.None;
                    media.MatchedTorrentId = null;
                    media.TrackerName = null;
                    media.TorrentFileName = null;
                    media.OriginalName = null;
                    await _db.UpdateMediaFileMatchInfoAsync(media.Id, MatchStatus.None, null, null, null, null);
                }
                DebugLog.Write($"resetUnmatched: matched={skippedMatched}, alreadyNone={skippedAlreadyNone}, noHash={skippedNoHash}, resetToNone={resetToNone}, total={mediaById.Count}");

                // Match removed for torrents without any linked MediaFile — clean up orphan hardlinks
                var unmatchedTorrents = new List<TorrentFile>();
                // A torrent that had a status but has no stored match is set back to None and has
                // its hardlinks removed after the loop.
                foreach (var torrent in torrentById.Values)
                {
                    if (!matchedTorrentIds.Contains(torrent.Id) && torrent.MatchStatus != MatchStatus.None)
                    {
                        torrent.MatchStatus = MatchStatus.None;
                        torrent.SeedingStatus = SeedingStatus.None;
                        torrent.MatchedMediaPath = null;
                        await _db.UpdateTorrentFileMatchStatusAsync(torrent.Id, MatchStatus.None);
                        unmatchedTorrents.Add(torrent);
                    }
                }
                foreach (var t in unmatchedTorrents)
                    App.HardlinkService.RemoveForTorrent(t);
            }
            return (matchedMediaIds, matchedTorrentIds);
        });

        // Hardlinks are created only after a real match run that matched at least one torrent, and
        // never on start-up.
        if (resetUnmatched && matchedTorrentIds.Count > 0)
        {
            ShowProgress(LocalizationService.T("Progress.Hardlinks", 0, matchedTorrentIds.Count));
            await Task.Run(() =>
            {
                int done = 0, created = 0, skipped = 0;
                var total = matchedTorrentIds.Count;

                foreach (var tId in matchedTorrentIds)
                {
                    // Checks the match cancel flag, so a Stop pressed during this phase ends link
                    // creation early.
                    if (_matchCancelRequested) break;
                    if (torrentById.TryGetValue(tId, out var torrent))
                    {
                        var n = App.HardlinkService.CreateForTorrent(torrent);
                        created += n;
                        if (n == 0) skipped++;
                    }

                    done++;
                    // The display is updated every 10 torrents and on the last one. doneSoFar
                    // copies the counter so the posted action shows the value from this step, not
                    // a later one.
                    if (done % 10 == 0 || done == total)
                    {
                        var doneSoFar = done;
                        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            HashFileProgress = (double)doneSoFar / total;
                            HashFileName = LocalizationService.T("Progress.Hardlinks", doneSoFar, total);
                            HashFileInfo = LocalizationService.T("Progress.CreatingHardlinks", doneSoFar, total);
                        }));
                    }
                }

                // When every torrent returned 0 new links, the log says the links already exist
                // instead of reporting nothing.
                if (skipped > 0 && created == 0)
                    App.LogService.Info(LocalizationService.T("Log.HardlinksAlreadyExist", skipped));
            });
        }
        DebugLog.Write("ApplyMatchResultsAsync DB done, refreshing UI");
        // Posted rather than awaited, so the refresh runs on the UI thread after this method has
        // returned.
        Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshAll));
    }

    /// <summary>
    /// Removes hardlinks created for the given torrents and clears MatchStatus for media
    /// files whose MatchedTorrentId references one of these torrents.
    /// </summary>
    public async Task ResetMediaMatchForTorrentsAsync(IEnumerable<TorrentFile> deletedTorrents)
    {
        // The input is materialized once, because it is enumerated twice. Only saved torrents with
        // a positive Id can be referenced by media files, so with none of those the method does
        // nothing.
        var deleted = deletedTorrents.ToList();
        var deletedIds = new HashSet<long>(deleted.Where(t => t.Id > 0).Select(t => t.Id));
        if (deletedIds.Count == 0) return;

        // Hardlinks are removed on the thread pool for every torrent passed in; the media files
        // are then reset on the calling thread.
        await Task.Run(() =>
        {
            foreach (var torrent in deleted)
                App.HardlinkService.RemoveForTorrent(torrent);
        });

        foreach (var media in MediaVm.AllMediaFiles)
        {
            if (media.MatchedTorrentId is { } tid && deletedIds.Contains(tid))
            {
                media.MatchStatus = MatchStatus.None;
                media.MatchedTorrentId = null;
                media.TrackerName = null;
                media.TorrentFileName = null;
                media.OriginalName = null;
                // Media files without a positive Id are only reset in memory. For the others the
                // database write is started without waiting for it.
                if (media.Id > 0)
                    _ = _db.UpdateMediaFileMatchInfoAsync(media.Id, MatchStatus.None, null, null, null, null);
            }
        }
    }

    /// <summary>
    /// When media files are removed, clears MatchedMediaPath on torrent contents that
    /// point to a deleted media file and removes the corresponding hardlinks.
    /// </summary>
    public async Task ResetTorrentMatchForMediaAsync(IEnumerable<MediaFile> deletedMedia)
    {
        // Paths are compared without regard to case, and entries with no path are dropped; if none
        // remain there is nothing to reset.
        var deletedPaths = new HashSet<string>(
            deletedMedia.Where(m => !string.IsNullOrEmpty(m.FilePath)).Select(m => m.FilePath),
            StringComparer.OrdinalIgnoreCase);
        if (deletedPaths.Count == 0) return;

        // Links are collected first while the models are updated, then removed together on the
        // thread pool after the loop.
        var linksToRemove = new List<(string infoHash, string contentRelPath, string mediaPath)>();

        // Torrents without an info hash are skipped.
        foreach (var torrent in TorrentsVm.AllTorrents)
        {
            if (string.IsNullOrEmpty(torrent.InfoHash)) continue;
            var changed = false;
            foreach (var content in torrent.Contents)
            {
                if (content.MatchedMediaPath is { } p && deletedPaths.Contains(p))
                {
                    linksToRemove.Add((torrent.InfoHash, content.RelativePath, p));
                    content.MatchedMediaPath = null;
                    if (content.Id > 0)
                        _ = _db.UpdateContentMatchedPathAsync(content.Id, null);
                    changed = true;
                }
            }
            if (changed)
            {
                // Downgrade torrent only if nothing is still matched
                if (!torrent.Contents.Any(c => c.IsMatched))
                {
                    // The torrent's seeding status and its own MatchedMediaPath are left as they
                    // are; only the match status drops to None.
                    torrent.MatchStatus = MatchStatus.None;
                    if (torrent.Id > 0)
                        _ = _db.UpdateTorrentFileMatchStatusAsync(torrent.Id, MatchStatus.None);
                }
            }
        }

        if (linksToRemove.Count > 0)
        {
            await Task.Run(() =>
            {
                foreach (var (infoHash, relPath, mediaPath) in linksToRemove)
                    App.HardlinkService.RemoveMediaLink(infoHash, relPath, mediaPath);
            });
        }
    }

    /// <summary>
    /// Ticks on the dispatcher thread every two seconds, so the tick handler can set UI-bound
    /// properties directly.
    /// </summary>
    public void StartSeedingTimer()
    {
        _seedingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _seedingTimer.Tick += SeedingTimer_Tick;
        _seedingTimer.Start();
    }

    /// <summary>
    /// async void, because it is an event handler. The early returns inside the try block still
    /// pass through the finally block that clears the guard.
    /// </summary>
    private async void SeedingTimer_Tick(object? sender, EventArgs e)
    {
        // Skip if no seeds active — avoids unnecessary work when idle
        if (App.SeedingService.ActiveCount == 0)
            return;

        // Skip if previous tick is still running — prevents overlapping async work
        if (_seedingTickRunning) return;
        // Set before the first await, so a tick that fires while snapshots are still being read
        // returns at once.
        _seedingTickRunning = true;
        try
        {
        // Offload libtorrent snapshot read to thread pool
        List<SeedingSnapshot> snapshots;
        Dictionary<string, SeedingSnapshot> snapByHash;
        try
        {
            // The snapshot read runs on the thread pool; a failure skips this tick only.
            snapshots = await Task.Run(() => App.SeedingService.GetAllSnapshots());
        }
        catch (Exception ex)
        {
            DebugLog.Write($"SeedingTimer_Tick EXCEPTION: {ex}");
            return;
        }

        // With no snapshots the figures keep their last values instead of dropping to zero.
        if (snapshots.Count == 0)
            return;

        // Hashes are matched without regard to case, because torrent hashes may differ in letter
        // case from the session's.
        snapByHash = snapshots.ToDictionary(s => s.InfoHash, StringComparer.OrdinalIgnoreCase);

        // Update UI-bound properties on UI thread (guaranteed by timer)
        foreach (var torrent in TorrentsVm.AllTorrents)
        {
            // Torrents without a snapshot keep their previous status, speed and total.
            if (torrent.InfoHash != null && snapByHash.TryGetValue(torrent.InfoHash, out var snap))
            {
                torrent.SeedingStatus = snap.Status;
                torrent.UploadSpeed = snap.UploadSpeed;
                // The snapshot total counts only the current session, so adding BaseUploaded gives
                // the lifetime figure shown for the torrent.
                torrent.TotalUploaded = torrent.BaseUploaded + snap.TotalUploaded;
            }
        }

        // The speed is summed over all torrents, including ones not in the session that still hold
        // an older speed. The session volume counts only torrents that are seeding and have a
        // snapshot.
        long totalSpeed = 0, sessionUploaded = 0, totalAllUploaded = 0;
        foreach (var t in TorrentsVm.AllTorrents)
        {
            totalSpeed += t.UploadSpeed;
            // SessionUploaded: sum of the snapshot upload volumes of seeding torrents
            if (t.SeedingStatus == SeedingStatus.Seeding && t.InfoHash != null && snapByHash.ContainsKey(t.InfoHash))
                sessionUploaded += snapByHash[t.InfoHash].TotalUploaded;
            totalAllUploaded += t.TotalUploaded;
        }
        CurrentUploadSpeed = totalSpeed;
        // The peak only rises; it is never reset.
        if (totalSpeed > MaxUploadSpeed) MaxUploadSpeed = totalSpeed;
        _speedSampleSum += totalSpeed;
        _speedSampleCount++;
        // Integer division: sums of 300 over 3 samples give 100 B/s, and 5 over 2 gives 2.
        AverageUploadSpeed = _speedSampleCount > 0 ? _speedSampleSum / _speedSampleCount : 0;
        SessionUploaded = sessionUploaded;
        TotalUploaded = totalAllUploaded;

        SyncSeedingToMedia();
        SeedingVm.NotifyStateChanged();
        UpdateToolbarState();

        // Periodic upload stats flush (every ~5 min = 150 ticks)
        if (++_statsFlushCounter >= StatsFlushInterval)
        {
            // The save is started without waiting, so the tick does not hold the UI thread while
            // writing.
            _statsFlushCounter = 0;
            _ = _db.SaveUploadStatsForTorrentsAsync(TorrentsVm.AllTorrents);
        }
        }
        finally
        {
            _seedingTickRunning = false;
        }
    }

    /// <summary>
    /// Brings all tabs in line after a change: media files copy their torrent's seeding state
    /// first, then both lists update their counters, the Seeding tab is rebuilt from all torrents
    /// and the toolbar is worked out again.
    /// </summary>
    public void RefreshAll()
    {
        SyncSeedingToMedia();
        TorrentsVm.RefreshCounters();
        MediaVm.RefreshCounters();
        SeedingVm.Rebuild(TorrentsVm.AllTorrents);
        UpdateToolbarState();
    }

    public void UpdateToolbarState()
    {
        // Matching is allowed as soon as any folder or any loaded item exists.
        CanMatch = SourcesVm.TorrentFolders.Count > 0 || SourcesVm.MediaFolders.Count > 0 || TorrentsVm.AllTorrents.Count > 0 || MediaVm.AllMediaFiles.Count > 0;

        // Compute button states from current data (state-based)
        // Check whether torrents matching page selection can be seeded
        var selected = GetSelectedMatchedTorrents();
        // Seeding is allowed with a matching selection, or when some matched torrent with a hash
        // is not yet in the session, since ExecuteSeed then offers to start all of them.
        CanSeed = selected.Count > 0
            || TorrentsVm.AllTorrents.Any(t => t.MatchStatus == MatchStatus.Matched && !string.IsNullOrEmpty(t.InfoHash) && !App.SeedingService.IsSeeding(t.InfoHash!));

        // Can pause if any selected (or all) are currently seeding
        CanPause = selected.Any(t => t.SeedingStatus == SeedingStatus.Seeding || t.SeedingStatus == SeedingStatus.Checking)
                   || SeedingVm.HasActiveSeeds;

        // Compute total uploaded across all torrents
        long total = 0;
        // Recomputed from the per-torrent totals, so the volume button stays right even when the
        // seeding timer is idle.
        foreach (var torrent in TorrentsVm.AllTorrents)
            total += torrent.TotalUploaded;
        TotalUploaded = total;
    }

    private static string FormatSpeed(long bps) => SizeFormatter.FormatSpeed(bps);

    private static string FormatSize(long bytes) => SizeFormatter.Format(bytes);

    /// <summary>
    /// Re-resolves missing tracker names for torrents from their tracker URLs and
    /// copies them to the linked media files.
    /// </summary>
    public async Task<(int torrents, int media)> ReresolveTrackersAsync()
    {
        // Maps each torrent Id whose tracker name was found in this call to that name, so media
        // files can be updated without a second lookup.
        var updatedTorrents = new Dictionary<long, string>();

        foreach (var torrent in TorrentsVm.AllTorrents)
        {
            if (string.IsNullOrEmpty(torrent.TrackerName) && !string.IsNullOrEmpty(torrent.TrackerUrl))
            {
                string? resolved = null;
                try
                {
                    // Only the host of the tracker URL is used for the lookup. A URL that Uri
                    // cannot parse throws and leaves the name unresolved.
                    var host = new Uri(torrent.TrackerUrl).Host;
                    resolved = TrackerRegistry.Resolve(host);
                }
                catch { /* ignore invalid URL */ }

                // A torrent is updated and counted only when a non-empty name is found. The
                // database write is awaited, so names are saved one by one.
                if (!string.IsNullOrEmpty(resolved))
                {
                    torrent.TrackerName = resolved;
                    await _db.UpdateTorrentTrackerNameAsync(torrent.Id, resolved);
                    updatedTorrents[torrent.Id] = resolved;
                }
            }
        }

        int mediaCount = 0;
        if (updatedTorrents.Count > 0)
        {
            foreach (var media in MediaVm.AllMediaFiles)
            {
                // Only media files with no tracker name whose torrent got a name in this call are
                // filled in; existing names are kept.
                if (string.IsNullOrEmpty(media.TrackerName) && media.MatchedTorrentId is long mtId
                    && updatedTorrents.TryGetValue(mtId, out var trackerName))
                {
                    media.TrackerName = trackerName;
                    await _db.UpdateMediaTrackerNameAsync(media.Id, trackerName);
                    mediaCount++;
                }
            }
        }

        // Refresh UI collections to show updated tracker names
        if (updatedTorrents.Count > 0 || mediaCount > 0)
        {
            TorrentsVm.RefreshCounters();
            MediaVm.RefreshCounters();
        }

        // Returns how many torrents and how many media files got a tracker name; both are 0 when
        // nothing could be resolved.
        return (updatedTorrents.Count, mediaCount);
    }
}
