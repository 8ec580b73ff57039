/*
 * Manages torrent and media source folders and feeds their files into TorrentsVm.AllTorrents and
 * MediaVm.AllMediaFiles. A chosen folder is remembered and saved, then scanned recursively on a
 * worker thread. New files are saved to the database, then merged into the UI collections on the
 * dispatcher while refresh is suppressed. Per-type scan counters drive the loading flags and the
 * shared progress text. One cancellation source serves every running scan and is replaced by the
 * next scan that starts when none are running.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;
using ReSeeder.Services.Scanning;

namespace ReSeeder.ViewModels;

public class SourcesViewModel : ViewModelBase
{
    /// <summary>
    /// Minimum gap between progress updates posted to the UI; the update for the last item always
    /// passes.
    /// </summary>
    private const int ProgressIntervalMs = 100;

    /// <summary>
    /// Lookups ignore case, so .MKV matches; the sets are consulted only when a video-only or
    /// audio-only filter is on.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mkv", ".avi", ".mp4", ".m4v", ".mov", ".wmv", ".ts", ".m2ts", ".mpg", ".mpeg", ".vob", ".webm", ".flv" };
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".flac", ".ape", ".wav", ".m4a", ".aac", ".ogg", ".opus", ".wv", ".dts", ".ac3", ".alac" };

    private readonly LogService _log;
    private readonly DatabaseService _db;
    private readonly SettingsService _settings;
    private readonly MainViewModel _main;
    /// <summary>
    /// Shared by all scans, so CancelScanning stops every running scan at once.
    /// </summary>
    private CancellationTokenSource _scanCts = new();
    private int _torrentScans;
    private int _mediaScans;
    /// <summary>
    /// Environment.TickCount64 of the last posted progress update, accessed with Interlocked
    /// because progress is reported from a worker thread.
    /// </summary>
    private long _lastProgressTick;

    public SourcesViewModel(LogService log, DatabaseService db, SettingsService settings, MainViewModel main)
    {
        _log = log;
        _db = db;
        _settings = settings;
        _main = main;

        AddTorrentFolderCommand = new RelayCommand(() => AddFolder(SourceType.Torrent, network: false));
        AddTorrentFileCommand = new RelayCommand(AddTorrentFiles);
        AddTorrentNetworkCommand = new RelayCommand(() => AddFolder(SourceType.Torrent, network: true));
        AddMediaFolderCommand = new RelayCommand(() => AddFolder(SourceType.Media, network: false));
        AddMediaFileCommand = new RelayCommand(AddMediaFiles);
        AddMediaNetworkCommand = new RelayCommand(() => AddFolder(SourceType.Media, network: true));
    }

    public ObservableCollection<SourceFolder> TorrentFolders { get; } = [];
    public ObservableCollection<SourceFolder> MediaFolders { get; } = [];
    public ICommand AddTorrentFolderCommand { get; }
    public ICommand AddTorrentFileCommand { get; }
    public ICommand AddTorrentNetworkCommand { get; }
    public ICommand AddMediaFolderCommand { get; }
    public ICommand AddMediaFileCommand { get; }
    public ICommand AddMediaNetworkCommand { get; }

    /// <summary>
    /// All three queries finish before any collection is cleared, so if one throws, the UI keeps
    /// its old data.
    /// </summary>
    public async Task LoadFromDatabaseAsync()
    {
        var folders = await _db.GetSourceFoldersAsync();
        var torrents = await _db.GetAllTorrentFilesAsync();
        var mediaFiles = await _db.GetAllMediaFilesAsync();

        TorrentFolders.Clear();
        MediaFolders.Clear();
        foreach (var folder in folders)
            (folder.SourceType == SourceType.Torrent ? TorrentFolders : MediaFolders).Add(folder);

        var torrentsVm = _main.TorrentsVm;
        var mediaVm = _main.MediaVm;
        // Refresh is suppressed while items are added one by one, and counters are recomputed once
        // afterwards; the finally lifts suppression even if an add throws.
        torrentsVm.SuppressRefresh = true;
        mediaVm.SuppressRefresh = true;
        try
        {
            torrentsVm.AllTorrents.Clear();
            foreach (var torrent in torrents) torrentsVm.AllTorrents.Add(torrent);
            mediaVm.AllMediaFiles.Clear();
            foreach (var media in mediaFiles) mediaVm.AllMediaFiles.Add(media);
        }
        finally
        {
            torrentsVm.SuppressRefresh = false;
            mediaVm.SuppressRefresh = false;
        }
        torrentsVm.RefreshCounters();
        mediaVm.RefreshCounters();
        DebugLog.Write($"Loaded {folders.Count} folders, {torrents.Count} torrents, {mediaFiles.Count} media files");
    }

    /// <summary>
    /// Cancels every scan holding the current token; a scan that starts later while none are
    /// running gets a new source.
    /// </summary>
    public void CancelScanning() => _scanCts.Cancel();

    /// <summary>Parses and saves .torrent files not yet known, adds them to TorrentsVm.AllTorrents (as a scan does).</summary>
    public async Task AddTorrentFilesAsync(IReadOnlyList<string> paths)
    {
        // With no token and no progress callback, this add cannot be cancelled and shows no
        // progress text.
        var added = await AddTorrentFilesAsync(paths, CancellationToken.None, null);
        if (added > 0) _log.Success(LocalizationService.T("Log.TorrentsAdded", added));
    }

    /// <summary>Filters (MinFileSizeBytes, video/audio only), saves media files not yet known with MatchStatus.New, adds them to MediaVm.AllMediaFiles, restores hashes from the cache (as a scan does).</summary>
    public async Task AddMediaFilesAsync(IReadOnlyList<string> paths)
    {
        var added = await AddMediaFilesAsync(paths, CancellationToken.None, null);
        if (added > 0) _log.Success(LocalizationService.T("Log.MediaFilesAdded", added));
    }

    private void AddFolder(SourceType type, bool network)
    {
        var isTorrent = type == SourceType.Torrent;
        string path;
        if (network)
        {
            // Network folders use the WinForms browser opened at the \\ root; local folders use
            // the WPF dialog below.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                InitialDirectory = @"\\",
                Description = LocalizationService.T("Dialog.SelectNetworkFolder"),
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false,
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            path = dialog.SelectedPath;
        }
        else
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = LocalizationService.T(isTorrent ? "Dialog.SelectTorrentFolder" : "Dialog.SelectMediaFolder"),
                InitialDirectory = (isTorrent ? _settings.LastTorrentPath : _settings.LastMediaPath) ?? "",
            };
            if (dialog.ShowDialog() != true) return;
            path = dialog.FolderName;
        }
        // The add runs without being awaited; AddFolderAsync catches and logs its own errors.
        if (string.IsNullOrEmpty(path)) return;
        _ = AddFolderAsync(path, type);
    }

    /// <summary>
    /// async void command handler, so the try/catch is what keeps an exception from escaping;
    /// failures are logged instead.
    /// </summary>
    private async void AddTorrentFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationService.T("Dialog.SelectTorrentFiles"),
            Filter = LocalizationService.T("Dialog.TorrentFiles") + " (*.torrent)|*.torrent",
            Multiselect = true,
            InitialDirectory = _settings.LastTorrentPath ?? "",
        };
        if (dialog.ShowDialog() != true) return;
        try { await AddTorrentFilesAsync(dialog.FileNames); }
        catch (Exception ex)
        {
            DebugLog.Write($"AddTorrentFiles EXCEPTION: {ex}");
            _log.Error(LocalizationService.T("Log.AddFilesError", ex.Message));
        }
    }

    private async void AddMediaFiles()
    {
        // No filter is set, so any file can be picked; size and video/audio rules are applied
        // later in AddMediaFilesAsync.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationService.T("Dialog.SelectMediaFiles"),
            Multiselect = true,
            InitialDirectory = _settings.LastMediaPath ?? "",
        };
        if (dialog.ShowDialog() != true) return;
        try { await AddMediaFilesAsync(dialog.FileNames); }
        catch (Exception ex)
        {
            DebugLog.Write($"AddMediaFiles EXCEPTION: {ex}");
            _log.Error(LocalizationService.T("Log.AddFilesError", ex.Message));
        }
    }

    private async Task AddFolderAsync(string path, SourceType type)
    {
        try
        {
            // The path is remembered and saved before the scan, even when the folder is already
            // known.
            if (type == SourceType.Torrent) _settings.LastTorrentPath = path;
            else _settings.LastMediaPath = path;
            await _settings.SaveAsync();

            var folders = type == SourceType.Torrent ? TorrentFolders : MediaFolders;
            // Paths compare ignoring case, so re-adding a known folder rescans it instead of
            // creating a duplicate.
            var folder = folders.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
            if (folder == null)
            {
                folder = new SourceFolder { Path = path, SourceType = type, AddedAt = DateTime.Now };
                await _db.SaveSourceFolderAsync(folder);
                folders.Add(folder);
                _main.UpdateToolbarState();
            }
            await ScanFolderAsync(folder, folders);
        }
        catch (Exception ex)
        {
            DebugLog.Write($"AddFolderAsync EXCEPTION path={path}: {ex}");
            _log.Error(LocalizationService.T("Log.ScanError", path, ex.Message));
        }
    }

    private async Task ScanFolderAsync(SourceFolder folder, ObservableCollection<SourceFolder> folders)
    {
        var isTorrent = folder.SourceType == SourceType.Torrent;
        // A cancelled source is replaced only when no scan of either type is running. A scan
        // started while others are still running takes the cancelled token and ends at once with
        // no files.
        if (_torrentScans + _mediaScans == 0 && _scanCts.IsCancellationRequested)
            _scanCts = new CancellationTokenSource();
        var token = _scanCts.Token;
        SetLoading(isTorrent, +1);
        _main.HashFileProgress = 0;
        _main.HashFileName = LocalizationService.T("Progress.ScanningFolder", folder.FolderName);
        _main.HashFileInfo = folder.Path;
        try
        {
            // Enumeration runs off the UI thread and checks the token per file, so a cancelled
            // scan returns the files found so far.
            var files = await Task.Run(() => EnumerateCandidates(folder.Path, isTorrent, token));
            var added = isTorrent
                ? await AddTorrentFilesAsync(files, token, ReportScanProgress)
                : await AddMediaFilesAsync(files, token, ReportScanProgress);

            // Counts come from the whole in-memory index, not just this scan's additions. Example:
            // 10 files found, 7 already indexed and 2 added gives FileCount 10 and
            // IndexedFileCount 9; TotalSize counts unindexed files as 0.
            var indexed = isTorrent
                ? _main.TorrentsVm.AllTorrents.Select(t => (t.FilePath, t.TotalSize))
                : _main.MediaVm.AllMediaFiles.Select(m => (m.FilePath, m.FileSize));
            var sizeByPath = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // The indexer keeps the last entry when two items share a path ignoring case, where
            // Add would throw.
            foreach (var (filePath, size) in indexed) sizeByPath[filePath] = size;
            folder.FileCount = files.Count;
            folder.IndexedFileCount = files.Count(sizeByPath.ContainsKey);
            folder.TotalSize = files.Sum(f => sizeByPath.GetValueOrDefault(f));
            await _db.SaveSourceFolderAsync(folder);
            // Removing and reinserting at the same index raises collection change events, so bound
            // lists show the new counts.
            var index = folders.IndexOf(folder);
            if (index >= 0)
            {
                folders.RemoveAt(index);
                folders.Insert(index, folder);
            }

            // A cancelled scan still saves partial counts and starts watching the folder; only the
            // log message differs.
            if (token.IsCancellationRequested)
                _log.Warn(LocalizationService.T("Log.ScanCancelled", folder.Path, added));
            else
                _log.Success(LocalizationService.T("Log.FolderScanned", folder.Path, files.Count, added));

            // When WatcherService is null, no watching starts.
            App.WatcherService?.StartWatching(folder);
        }
        finally
        {
            SetLoading(isTorrent, -1);
            // Progress text is cleared only after the last scan of either type ends, since all
            // scans share the same progress fields.
            if (_torrentScans + _mediaScans == 0)
            {
                _main.HashFileProgress = 0;
                _main.HashFileName = "";
                _main.HashFileInfo = "";
            }
        }
    }

    private void SetLoading(bool isTorrent, int delta)
    {
        if (isTorrent)
        {
            _torrentScans += delta;
            _main.IsTorrentLoading = _torrentScans > 0;
        }
        else
        {
            _mediaScans += delta;
            _main.IsMediaLoading = _mediaScans > 0;
        }
    }

    /// <summary>
    /// Recurses into subfolders and skips ones it cannot access. Torrents are picked by the
    /// *.torrent pattern alone, while media files must pass the size and type filters.
    /// </summary>
    private List<string> EnumerateCandidates(string folderPath, bool isTorrent, CancellationToken token)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        var result = new List<string>();
        foreach (var file in new DirectoryInfo(folderPath).EnumerateFiles(isTorrent ? "*.torrent" : "*", options))
        {
            if (token.IsCancellationRequested) break;
            if (isTorrent || IsWantedMedia(file.FullName, file.Length))
                result.Add(file.FullName);
        }
        return result;
    }

    /// <summary>
    /// Example: with the minimum at 100 MB, a 50 MB .mkv is rejected. A 200 MB .flac passes with no
    /// type filter, fails with video-only and passes with audio-only.
    /// </summary>
    private bool IsWantedMedia(string path, long size)
    {
        if (size < _settings.MinFileSizeBytes) return false;
        var videoOnly = _settings.FilterVideoOnly;
        var audioOnly = _settings.FilterAudioOnly;
        if (!videoOnly && !audioOnly) return true;
        var ext = Path.GetExtension(path);
        return (videoOnly && VideoExtensions.Contains(ext)) || (audioOnly && AudioExtensions.Contains(ext));
    }

    private void ReportScanProgress(int done, int total, string path)
    {
        var now = Environment.TickCount64;
        // An update within ProgressIntervalMs of the previous one is dropped unless it reports the
        // last item.
        if (done < total && now - Interlocked.Read(ref _lastProgressTick) < ProgressIntervalMs) return;
        Interlocked.Exchange(ref _lastProgressTick, now);
        var name = Path.GetFileName(path);
        // BeginInvoke posts without waiting, so the worker loop is not held up; with no
        // Application, nothing is shown.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            _main.HashFileProgress = total > 0 ? (double)done / total : 0;
            _main.HashFileName = LocalizationService.T("Progress.Scanning", done, total);
            _main.HashFileInfo = $"{done}/{total} — {name}";
        });
    }

    private async Task<int> AddTorrentFilesAsync(IReadOnlyList<string> paths, CancellationToken token, Action<int, int, string>? progress)
    {
        // known is filled before the worker starts, and Add also skips repeats within paths, so
        // each path is parsed at most once per call.
        var known = new HashSet<string>(_main.TorrentsVm.AllTorrents.Select(t => t.FilePath), StringComparer.OrdinalIgnoreCase);
        var parsed = new List<TorrentFile>();
        await Task.Run(async () =>
        {
            for (var i = 0; i < paths.Count && !token.IsCancellationRequested; i++)
            {
                var path = paths[i];
                progress?.Invoke(i + 1, paths.Count, path);
                if (!known.Add(path)) continue;
                // A null result is logged as corrupt and skipped without being saved.
                var torrent = TorrentParser.Parse(path);
                if (torrent == null)
                {
                    _log.Warn(LocalizationService.T("Log.TorrentCorrupt", path));
                    continue;
                }
                // Each torrent is saved as soon as it is parsed, so a cancelled scan keeps the
                // ones already saved.
                await _db.SaveTorrentFileAsync(torrent);
                parsed.Add(torrent);
            }
        });

        var added = 0;
        // Invoke blocks until the UI thread has merged the results. The path set is rebuilt here
        // because another scan may have added the same files meanwhile, and only torrents not
        // already present count toward added.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var all = _main.TorrentsVm.AllTorrents;
            var present = new HashSet<string>(all.Select(t => t.FilePath), StringComparer.OrdinalIgnoreCase);
            _main.TorrentsVm.SuppressRefresh = true;
            try
            {
                foreach (var torrent in parsed.Where(t => present.Add(t.FilePath)))
                {
                    all.Add(torrent);
                    added++;
                }
            }
            finally { _main.TorrentsVm.SuppressRefresh = false; }
            // RefreshAll runs once, after suppression is lifted, and only when something was
            // added.
            if (added > 0) _main.RefreshAll();
        });
        return added;
    }

    private async Task<int> AddMediaFilesAsync(IReadOnlyList<string> paths, CancellationToken token, Action<int, int, string>? progress)
    {
        var known = new HashSet<string>(_main.MediaVm.AllMediaFiles.Select(m => m.FilePath), StringComparer.OrdinalIgnoreCase);
        var found = new List<MediaFile>();
        await Task.Run(async () =>
        {
            for (var i = 0; i < paths.Count && !token.IsCancellationRequested; i++)
            {
                var path = paths[i];
                progress?.Invoke(i + 1, paths.Count, path);
                // Here Add comes later than in the torrent loop, so a path is claimed only if the
                // file exists and passes the filters.
                if (known.Contains(path)) continue;
                long size;
                // Files whose size can't be read are written to the debug log and skipped.
                try
                {
                    var info = new FileInfo(path);
                    if (!info.Exists) continue;
                    size = info.Length;
                }
                catch (Exception ex)
                {
                    DebugLog.Write($"AddMediaFilesAsync {path}: {ex.Message}");
                    continue;
                }
                // Filters are checked again because direct adds bypass EnumerateCandidates.
                if (!IsWantedMedia(path, size) || !known.Add(path)) continue;
                var media = new MediaFile { FilePath = path, FileSize = size, MatchStatus = MatchStatus.New, LastScanned = DateTime.Now };
                await _db.SaveMediaFileAsync(media);
                found.Add(media);
            }
        });

        var newMedia = new List<MediaFile>();
        Application.Current.Dispatcher.Invoke(() =>
        {
            var all = _main.MediaVm.AllMediaFiles;
            var present = new HashSet<string>(all.Select(m => m.FilePath), StringComparer.OrdinalIgnoreCase);
            _main.MediaVm.SuppressRefresh = true;
            try
            {
                foreach (var media in found.Where(m => present.Add(m.FilePath)))
                {
                    all.Add(media);
                    newMedia.Add(media);
                }
            }
            finally { _main.MediaVm.SuppressRefresh = false; }
        });
        // When nothing new was added, both the cache lookup and the refresh are skipped.
        if (newMedia.Count == 0) return 0;

        // The cache lookup runs on the thread pool; its count is only written to the debug log.
        var restored = await Task.Run(() => App.HashService.RestoreHashesFromCacheAsync(newMedia));
        DebugLog.Write($"AddMediaFilesAsync: {newMedia.Count} added, {restored} hashes restored from cache");
        Application.Current.Dispatcher.Invoke(_main.RefreshAll);
        return newMedia.Count;
    }
}
