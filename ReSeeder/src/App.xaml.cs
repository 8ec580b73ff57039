using System.IO;
using System.Windows;
using ReSeeder.Services;
using ReSeeder.Services.Auth;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;
using ReSeeder.Services.Scanning;
using ReSeeder.Services.Seeding;
using ReSeeder.Services.Updates;
using ReSeeder.ViewModels;
using ReSeeder.Views.Dialogs;
using Wpf.Ui.Appearance;

namespace ReSeeder;

public partial class App : Application
{
    private static System.Windows.Forms.NotifyIcon? _trayIcon;
    private static CancellationTokenSource? _trackersRefreshCts;
    private static bool _isExiting;
    private static Mutex? _singleInstanceMutex;
    private static EventWaitHandle? _showInstanceEvent;
    private static System.Windows.Window? _mainWindowRef;
    private const string SingleInstanceMutexName = @"Local\ReSeeder_SingleInstance_Mutex_v1";
    private const string SingleInstanceEventName = @"Local\ReSeeder_SingleInstance_Show_v1";
    private static string? _justUpdatedFrom;
    private static string? _justUpdatedTo;

    public static LogService LogService { get; private set; } = null!;
    public static DatabaseService DatabaseService { get; private set; } = null!;
    public static SettingsService SettingsService { get; private set; } = null!;
    public static MainViewModel MainViewModel { get; private set; } = null!;
    public static TrackerAuthService AuthService { get; private set; } = null!;
    public static FileHashService HashService { get; private set; } = null!;
    public static MatchService MatchService { get; private set; } = null!;
    public static HardlinkService HardlinkService { get; private set; } = null!;
    public static SeedingService SeedingService { get; private set; } = null!;
    public static GeoService GeoService { get; private set; } = null!;
    public static FolderWatcherService WatcherService { get; private set; } = null!;

    public static void RequestExit()
    {
        _isExiting = true;
        if (_trayIcon != null) _trayIcon.Visible = false;
        System.Windows.Application.Current.Shutdown();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Parse --update-from=X --update-to=Y args
        foreach (var arg in e.Args)
        {
            if (arg.StartsWith("--update-from=")) _justUpdatedFrom = arg["--update-from=".Length..];
            else if (arg.StartsWith("--update-to=")) _justUpdatedTo = arg["--update-to=".Length..];
        }

        _singleInstanceMutex = new Mutex(
            initiallyOwned: true,
            name: SingleInstanceMutexName,
            createdNew: out var createdNew);
        if (!createdNew)
        {
            // Wake the instance that's already running before we exit.
            try
            {
                if (EventWaitHandle.TryOpenExisting(SingleInstanceEventName, out var evt))
                {
                    evt.Set();
                    evt.Dispose();
                }
            }
            catch (Exception ex) { DebugLog.Write($"[SingleInstance] signal failed: {ex.Message}"); }

            DebugLog.Write("[SingleInstance] another instance is running — activating it and exiting");
            Shutdown();
            return;
        }

        // Create the named event used by second instances to wake us up.
        // AutoReset so each launch click corresponds to exactly one activation.
        _showInstanceEvent = new EventWaitHandle(
            initialState: false,
            mode: EventResetMode.AutoReset,
            name: SingleInstanceEventName);

        var eventThread = new Thread(() =>
        {
            try
            {
                while (_showInstanceEvent.WaitOne())
                {
                    if (_isExiting) break;
                    Current?.Dispatcher.BeginInvoke(ActivateRunningInstance);
                }
            }
            catch (ObjectDisposedException) { /* app exiting */ }
            catch (Exception ex) { DebugLog.Write($"[SingleInstance] listener crashed: {ex}"); }
        })
        {
            IsBackground = true,
            Name = "SingleInstanceActivationListener",
        };
        eventThread.Start();

        DispatcherUnhandledException += (_, args) =>
        {
            DebugLog.Write($"[CRASH] DispatcherUnhandledException: {args.Exception}");
            App.WriteCrashFile(args.Exception);
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            DebugLog.Write($"[CRASH] UnhandledException (terminating={args.IsTerminating}): {ex}");
            if (ex != null) App.WriteCrashFile(ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            DebugLog.Write($"[CRASH] UnobservedTaskException: {args.Exception}");
            args.SetObserved();
        };

        LogService = new LogService();
        DatabaseService = new DatabaseService();
        SettingsService = new SettingsService(DatabaseService);

        await DatabaseService.InitializeAsync();
        await SettingsService.LoadAsync();

        LocalizationService.Apply(SettingsService.Language);
        TrackerRegistry.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "trackers.json"));

        AuthService = new TrackerAuthService(DatabaseService, LogService);
        HashService = new FileHashService(LogService, DatabaseService);
        MatchService = new MatchService(LogService, DatabaseService);
        HardlinkService = new HardlinkService(LogService);
        SeedingService = new SeedingService(LogService, SettingsService.SeedingPort);
        GeoService = new GeoService();
        GeoService.Initialize(LogService);

        ApplyTheme(SettingsService.IsDarkTheme);

        var splash = new SplashWindow();
        splash.Show();

        MainViewModel = new MainViewModel(LogService, DatabaseService, SettingsService);
        await MainViewModel.LoadDataAsync();
        MainViewModel.StartSeedingTimer();

        WatcherService = new FolderWatcherService(LogService, DatabaseService, SettingsService, MainViewModel);
        foreach (var folder in MainViewModel.SourcesVm.TorrentFolders)
            WatcherService.StartWatching(folder);
        foreach (var folder in MainViewModel.SourcesVm.MediaFolders)
            WatcherService.StartWatching(folder);

        // Post-update manifest sync: after a successful self-update our local app.version
        // still points at the pre-update value. Reconcile by fetching the remote once and,
        // if it matches what we just installed, adopting it; otherwise just record the
        // installed version so the next 24h tick won't flag us as stale.
        if (!string.IsNullOrEmpty(_justUpdatedTo))
        {
            await SyncManifestAfterUpdate(_justUpdatedTo);
        }

        var mainWindow = new MainWindow(MainViewModel);
        _mainWindowRef = mainWindow;
        mainWindow.Show();
        splash.Close();

        // Log post-update success
        if (!string.IsNullOrEmpty(_justUpdatedTo) && !string.IsNullOrEmpty(_justUpdatedFrom))
        {
            LogService.Success(LocalizationService.T("Log.AppUpdated", _justUpdatedFrom, _justUpdatedTo));
        }

        SetupTrayIcon(mainWindow);

        mainWindow.Closing += (_, e) =>
        {
            if (_isExiting) return; // Let it close normally during shutdown
            e.Cancel = true;
            mainWindow.Hide();
            if (_trayIcon != null) _trayIcon.Visible = true;
        };

        // Best-effort cleanup of any leftover updates/ folder from a previous update attempt.
        _ = CleanupUpdatesFolderAsync();

        // Background update checks: a tick every hour; the actual check only fires
        // when the local 24h cooldown has elapsed.
        _trackersRefreshCts = new CancellationTokenSource();
        _ = StartManifestAutoCheck(_trackersRefreshCts.Token);

        // Run an immediate manifest check at startup (regardless of 24h cooldown) so the
        // toolbar button reflects the current state without waiting for the first tick.
        _ = PerformManifestCheckAsync(verbose: false);
        _ = MainViewModel.CheckGeoUpdateAsync();
    }

    /// <summary>
    /// After self-update, reconcile local manifest.json so the next 24h tick doesn't
    /// immediately flag us as stale: if remote's app.version matches what we just
    /// installed, reuse remote; otherwise just record what we installed.
    /// </summary>
    private static async Task SyncManifestAfterUpdate(string installedVersion)
    {
        try
        {
            var local = ManifestService.LoadLocal();
            try
            {
                var remote = await ManifestService.FetchRemoteAsync();
                if (remote != null && remote.App.Version == installedVersion)
                    local.App = remote.App;
                else
                    local.App.Version = installedVersion;
            }
            catch
            {
                local.App.Version = installedVersion;
            }
            await ManifestService.SaveLocalAsync(local);
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[AppUpdate] post-update manifest sync failed: {ex.Message}");
        }
    }

    /// <summary>Delete leftover updates/ folder if a prior self-update got stuck (file lock, crash).</summary>
    private static async Task CleanupUpdatesFolderAsync()
    {
        var dir = AppUpdateService.UpdatesDir;
        if (!Directory.Exists(dir)) return;

        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Directory.Delete(dir, recursive: true);
                DebugLog.Write($"[AppUpdate] updates/ cleaned (attempt {attempt + 1})");
                return;
            }
            catch (Exception ex)
            {
                if (attempt == 4)
                {
                    DebugLog.Write($"[AppUpdate] updates/ cleanup gave up: {ex.Message}");
                    return;
                }
                await Task.Delay(1000);
            }
        }
    }

    /// <summary>Background manifest check: ticks every hour and checks once the 24h cooldown has elapsed.</summary>
    private static async Task StartManifestAutoCheck(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (DateTime.UtcNow - SettingsService.TrackersLastCheckUtc < TimeSpan.FromHours(24))
                    continue;
                await PerformManifestCheckAsync(verbose: false, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { DebugLog.Write($"[ManifestAutoCheck] Loop crashed: {ex}"); }
    }

    /// <summary>Perform manifest check. If trackers updated, reload + auto-resolve local torrents and log.
    /// <paramref name="verbose"/>: true for manual triggers (log "up to date"), false for silent background checks.</summary>
    public static async Task PerformManifestCheckAsync(bool verbose, CancellationToken ct = default)
    {
        var result = await ManifestService.CheckAsync(ct);
        SettingsService.TrackersLastCheckUtc = DateTime.UtcNow;
        await SettingsService.SaveTrackersStateAsync();

        // Update app banner regardless of tracker update result
        MainViewModel.IsAppUpdateAvailable = result.IsAppUpdateAvailable;
        if (result.IsAppUpdateAvailable && !string.IsNullOrEmpty(result.RemoteAppVersion))
        {
            MainViewModel.AvailableAppVersion = result.RemoteAppVersion;
        }
        if (result.IsAppUpdateAvailable)
        {
            MainViewModel.AvailableAppInfo = result.RemoteApp;
        }

        // Failed check detail: silent in background, shown in log window on manual trigger
        if (result.Status == ManifestCheckStatus.Failed)
        {
            if (verbose) LogService.Warn(LocalizationService.T("Log.ManifestCheckFailed", result.ErrorMessage ?? ""));
            else DebugLog.Write($"[ManifestCheck] failed: {result.ErrorMessage}");
            return;
        }

        if (result.Status == ManifestCheckStatus.TrackersUpdated)
        {
            // Reload the registry from disk so subsequent operations pick up the new trackers.
            TrackerRegistry.ReloadFromDisk();
            // Marshal to the UI thread: the re-resolve work touches UI-bound
            // ObservableCollections, and this code can also be invoked from the
            // background timer's threadpool thread.
            var tcs = new TaskCompletionSource<(int, int)>();
            _ = Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    var resolved = await MainViewModel.ReresolveTrackersAsync();
                    // Repopulate sub-menu item lists so they reflect the refreshed aliases.
                    MainViewModel.PasskeyVm.RefreshTrackerSubItems();
                    tcs.SetResult(resolved);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            var (reResolved, trackersMapped) = await tcs.Task;

            var newDate = ManifestService.FormatDate(result.NewTrackersDate ?? "");
            var msg = LocalizationService.T("Log.TrackersUpdated", newDate);
            if (reResolved > 0 || trackersMapped > 0)
                msg += LocalizationService.T("Log.TrackerRegistryResolved", reResolved, trackersMapped);
            LogService.Info(msg);
        }
        else if (verbose)
        {
            // Silent by default — only surface "up to date" on manual triggers.
            var oldDate = ManifestService.FormatDate(result.OldTrackersDate ?? "");
            LogService.Info(LocalizationService.T("Log.TrackersUpToDate", oldDate));
        }
    }

    private static void SetupTrayIcon(System.Windows.Window mainWindow)
    {
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "ReSeeder",
        };

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(LocalizationService.T("Tray.Open"), null, (_, _) => ShowMainWindow(mainWindow));
        menu.Items.Add("-");
        menu.Items.Add(LocalizationService.T("Tray.Exit"), null, (_, _) => RequestExit());
        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow(mainWindow);
    }

    private static void ShowMainWindow(System.Windows.Window window)
    {
        window.Show();
        window.WindowState = System.Windows.WindowState.Normal;
        window.Activate();
        if (_trayIcon != null) _trayIcon.Visible = false;
    }

    /// <summary>Bring the already-running instance to the front when a second launch
    /// is detected. Called from the background thread listening on
    /// <see cref="SingleInstanceEventName"/>; must run on the UI thread.</summary>
    private static void ActivateRunningInstance()
    {
        var window = _mainWindowRef ?? Current?.MainWindow;
        if (window is null) return;

        if (!window.IsVisible) window.Show();
        if (window.WindowState == System.Windows.WindowState.Minimized)
            window.WindowState = System.Windows.WindowState.Normal;

        // WPF's Activate() is gated by SetForegroundWindow rules — the app is
        // often not the current foreground (the second launch typically came
        // from explorer / the url-handler), so we toggle Topmost briefly which
        // works reliably for our "bring to front" case without leaving it stuck.
        window.Topmost = true;
        window.Activate();
        window.Topmost = false;

        if (_trayIcon != null) _trayIcon.Visible = false;
    }

    public static void ApplyTheme(bool isDark)
    {
        ApplicationThemeManager.Apply(isDark ? ApplicationTheme.Dark : ApplicationTheme.Light);

        // Wpf.UI's light theme sets SurfaceStrokeColorDefault = #0F000000 (6% black),
        // Card/Border/CheckBox/TextBox all reference it, so default outlines
        // vanish on white. High-contrast override: ~38% black, applied after
        // ApplyTheme so Wpf.UI's own assignments don't overwrite it.
        if (isDark)
        {
            System.Windows.Application.Current.Resources["ControlStrokeColorDefaultBrush"] =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 255, 255, 255));
            System.Windows.Application.Current.Resources.Remove("ApplicationBackgroundBrush");
            System.Windows.Application.Current.Resources.Remove("ControlFillColorSecondaryBrush");
            System.Windows.Application.Current.Resources.Remove("ControlFillColorTertiaryBrush");
        }
        else
        {
            System.Windows.Application.Current.Resources["ControlStrokeColorDefaultBrush"] =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(96, 0, 0, 0));
            // Softer light-gray window background + lighter subtle fills.
            System.Windows.Application.Current.Resources["ApplicationBackgroundBrush"] =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0xE0, 0xE0));
            System.Windows.Application.Current.Resources["ControlFillColorSecondaryBrush"] =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 0, 0, 0));
            System.Windows.Application.Current.Resources["ControlFillColorTertiaryBrush"] =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(36, 0, 0, 0));
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        DebugLog.Write("OnExit START");
        try
        {
            // Wake any blocked listener thread so it stops spinning before we dispose the wait handle.
            try { _showInstanceEvent?.Set(); } catch { }
            _showInstanceEvent?.Dispose();
            _showInstanceEvent = null;
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;

            _trackersRefreshCts?.Cancel();
            _trackersRefreshCts?.Dispose();
            _trackersRefreshCts = null;

            var torrents = MainViewModel?.TorrentsVm?.AllTorrents;
            if (torrents != null && DatabaseService != null)
                Task.Run(() => DatabaseService.SaveUploadStatsForTorrentsAsync(torrents)).GetAwaiter().GetResult();

            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            SeedingService?.Dispose();
            GeoService?.Dispose();
            WatcherService?.Dispose();
            DatabaseService?.Dispose();
            DebugLog.Write("OnExit DONE");
        }
        catch (Exception ex)
        {
            DebugLog.Write($"OnExit EXCEPTION: {ex}");
        }

        base.OnExit(e);
    }

    private static void WriteCrashFile(Exception ex)
    {
        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");
            // Append (not overwrite) so a sequence of crashes preserves history.
            var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]\n{ex}\n\n";
            File.AppendAllText(path, entry);
        }
        catch { /* Ignore file write errors on crash */ }
    }
}
