using System.Windows;
using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;
using ReSeeder.ViewModels;

namespace ReSeeder.Services;

public sealed class FolderWatcherService : IDisposable
{
    private const int DebounceMs = 2000;
    private const string TorrentPattern = "*.torrent";

    private readonly MainViewModel _main;
    private readonly object _lock = new();
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pendingTorrents = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pendingMedia = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Threading.Timer _timer;
    private bool _disposed;

    public FolderWatcherService(LogService log, DatabaseService db, SettingsService settings, MainViewModel main)
    {
        _main = main;
        _timer = new System.Threading.Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void StartWatching(SourceFolder folder)
    {
        lock (_lock)
        {
            var key = $"{folder.SourceType}|{folder.Path}";
            if (_disposed || _watchers.ContainsKey(key)) return;
            if (!Directory.Exists(folder.Path))
            {
                DebugLog.Write($"[Watcher] folder not found: {folder.Path}");
                return;
            }

            var isTorrent = folder.SourceType == SourceType.Torrent;
            try
            {
                var watcher = new FileSystemWatcher(folder.Path)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                };
                watcher.Created += (_, e) => Enqueue(e.FullPath, isTorrent);
                watcher.Renamed += (_, e) => Enqueue(e.FullPath, isTorrent);
                watcher.Error += (_, e) => DebugLog.Write($"[Watcher] {folder.Path}: {e.GetException().Message}");
                watcher.EnableRaisingEvents = true;
                _watchers[key] = watcher;
                DebugLog.Write($"[Watcher] watching {folder.SourceType} folder {folder.Path}");
            }
            catch (Exception ex)
            {
                DebugLog.Write($"[Watcher] cannot watch {folder.Path}: {ex.Message}");
            }
        }
    }

    private void Enqueue(string path, bool isTorrent)
    {
        lock (_lock)
        {
            if (_disposed) return;
            (isTorrent ? _pendingTorrents : _pendingMedia).Add(path);
            _timer.Change(DebounceMs, Timeout.Infinite);
        }
    }

    private void Flush()
    {
        List<string> torrentPaths, mediaPaths;
        lock (_lock)
        {
            if (_disposed) return;
            torrentPaths = [.. _pendingTorrents];
            mediaPaths = [.. _pendingMedia];
            _pendingTorrents.Clear();
            _pendingMedia.Clear();
        }

        var (torrents, torrentsBusy) = Expand(torrentPaths, TorrentPattern);
        var (media, mediaBusy) = Expand(mediaPaths, "*");

        if (torrentsBusy.Count > 0 || mediaBusy.Count > 0)
        {
            lock (_lock)
            {
                if (_disposed) return;
                _pendingTorrents.UnionWith(torrentsBusy);
                _pendingMedia.UnionWith(mediaBusy);
                _timer.Change(DebounceMs, Timeout.Infinite);
            }
        }

        if (torrents.Count == 0 && media.Count == 0) return;
        DebugLog.Write($"[Watcher] new files: {torrents.Count} torrents, {media.Count} media");
        Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                if (torrents.Count > 0) await _main.SourcesVm.AddTorrentFilesAsync(torrents);
                if (media.Count > 0) await _main.SourcesVm.AddMediaFilesAsync(media);
            }
            catch (Exception ex)
            {
                DebugLog.Write($"[Watcher] adding files failed: {ex}");
            }
        });
    }

    /// <summary>Files ready to add (directories expanded), and files still being written.</summary>
    private static (List<string> ready, List<string> busy) Expand(List<string> paths, string pattern)
    {
        var ready = new List<string>();
        var busy = new List<string>();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var path in paths)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    foreach (var file in Directory.EnumerateFiles(path, pattern, options))
                        (IsWritten(file) ? ready : busy).Add(file);
                }
                else if (File.Exists(path) && FileSystemNameMatches(pattern, path))
                {
                    (IsWritten(path) ? ready : busy).Add(path);
                }
            }
            catch (Exception ex)
            {
                DebugLog.Write($"[Watcher] {path}: {ex.Message}");
            }
        }
        return (ready, busy);
    }

    private static bool FileSystemNameMatches(string pattern, string path) =>
        System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, Path.GetFileName(path));

    private static bool IsWritten(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var watcher in _watchers.Values)
                watcher.Dispose();
            _watchers.Clear();
            _timer.Dispose();
        }
    }
}
