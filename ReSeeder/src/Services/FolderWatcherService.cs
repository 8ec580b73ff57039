/*
 * Watches source folders for new or renamed files and, after a quiet period, hands the finished
 * ones to the sources view model on the UI thread. Created and Renamed events call Enqueue, which
 * files each path with its watched root in a torrent or media queue and restarts a one-shot timer.
 * When the timer fires, Flush takes both queues under _lock and expands and tests the files
 * outside it. It puts files still being written back with a fresh delay and posts the rest to
 * AddTorrentFilesAsync and AddMediaFilesAsync. After Dispose sets _disposed under the same lock,
 * later events and flushes do nothing.
 */
using System.Windows;
using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;
using ReSeeder.ViewModels;

namespace ReSeeder.Services;

public sealed class FolderWatcherService : IDisposable
{
    /// <summary>
    /// Quiet time after the last event before Flush runs; each Enqueue pushes the timer back by
    /// this much, so a burst of copies ends in one flush.
    /// </summary>
    private const int DebounceMs = 2000;
    private const string TorrentPattern = "*.torrent";
    /// <summary>
    /// These are the same attributes that EnumerationOptions skips by default; IsSkippedByScan
    /// applies them to the event path and its ancestors.
    /// </summary>
    private const FileAttributes ScanSkips = FileAttributes.Hidden | FileAttributes.System;

    private readonly MainViewModel _main;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by "SourceType|path", so one folder can be watched once as a torrent source and once
    /// as a media source.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    // path -> watched root it was seen under
    private readonly Dictionary<string, string> _pendingTorrents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Same shape as _pendingTorrents; repeated events for one path collapse into a single entry,
    /// and the last root seen wins.
    /// </summary>
    private readonly Dictionary<string, string> _pendingMedia = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Threading.Timer _timer;
    private bool _disposed;

    public FolderWatcherService(LogService log, DatabaseService db, SettingsService settings, MainViewModel main)
    {
        _main = main;
        // Created disarmed; only Enqueue and Flush arm it, always as one-shot with period
        // Infinite.
        _timer = new System.Threading.Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void StartWatching(SourceFolder folder)
    {
        lock (_lock)
        {
            var key = $"{folder.SourceType}|{folder.Path}";
            // A repeat call for a key already watched, or any call after Dispose, returns without
            // creating a second watcher.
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
                // The root is captured so Flush can later tell which part of the path lies below
                // the watched folder.
                watcher.Created += (_, e) => Enqueue(folder.Path, e.FullPath, isTorrent);
                watcher.Renamed += (_, e) => Enqueue(folder.Path, e.FullPath, isTorrent);
                watcher.Error += (_, e) => DebugLog.Write($"[Watcher] {folder.Path}: {e.GetException().Message}");
                watcher.EnableRaisingEvents = true;
                // Stored only after EnableRaisingEvents succeeds; if construction or enabling
                // throws, the folder is logged and left unwatched.
                _watchers[key] = watcher;
                DebugLog.Write($"[Watcher] watching {folder.SourceType} folder {folder.Path}");
            }
            catch (Exception ex)
            {
                DebugLog.Write($"[Watcher] cannot watch {folder.Path}: {ex.Message}");
            }
        }
    }

    private void Enqueue(string root, string path, bool isTorrent)
    {
        lock (_lock)
        {
            if (_disposed) return;
            (isTorrent ? _pendingTorrents : _pendingMedia)[path] = root;
            // Restarts the countdown on every event, so Flush runs 2 s after the last one.
            _timer.Change(DebounceMs, Timeout.Infinite);
        }
    }

    private void Flush()
    {
        List<KeyValuePair<string, string>> torrentPaths, mediaPaths;
        lock (_lock)
        {
            if (_disposed) return;
            // Snapshot and clear under the lock, so events arriving during the slow file checks go
            // into fresh queues and re-arm the timer themselves.
            torrentPaths = [.. _pendingTorrents];
            mediaPaths = [.. _pendingMedia];
            _pendingTorrents.Clear();
            _pendingMedia.Clear();
        }

        var (torrents, torrentsBusy) = Expand(torrentPaths, TorrentPattern);
        var (media, mediaBusy) = Expand(mediaPaths, "*");

        // Busy files go back to the queues with their original root and the timer is re-armed, so
        // they are retried every 2 s until they can be opened.
        if (torrentsBusy.Count > 0 || mediaBusy.Count > 0)
        {
            lock (_lock)
            {
                // Dispose may have run during Expand; in that case the busy files are dropped.
                if (_disposed) return;
                foreach (var (path, root) in torrentsBusy) _pendingTorrents[path] = root;
                foreach (var (path, root) in mediaBusy) _pendingMedia[path] = root;
                _timer.Change(DebounceMs, Timeout.Infinite);
            }
        }

        if (torrents.Count == 0 && media.Count == 0) return;
        DebugLog.Write($"[Watcher] new files: {torrents.Count} torrents, {media.Count} media");
        // The adds run on the WPF dispatcher; with no current Application nothing is added.
        // Exceptions from the async adds are caught and logged here because nothing in this class
        // awaits the posted work.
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

    /// <summary>Files ready to add (directories expanded), and files still being written (with their root).
    /// Like the scan, skips hidden and system entries below the watched root.</summary>
    private static (List<string> ready, List<KeyValuePair<string, string>> busy) Expand(List<KeyValuePair<string, string>> paths, string pattern)
    {
        var ready = new List<string>();
        var busy = new List<KeyValuePair<string, string>>();
        // IgnoreInaccessible skips unreadable folders instead of throwing, and the default
        // AttributesToSkip leaves out hidden and system entries inside an expanded folder.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var (path, root) in paths)
        {
            try
            {
                // An event path that is hidden or system itself, or lies under such a folder, is
                // ignored even though the watcher reported it.
                if (IsSkippedByScan(root, path)) continue;
                if (Directory.Exists(path))
                {
                    // A created or renamed folder is searched recursively for files that match the
                    // pattern: "*.torrent" for torrent sources, "*" for media.
                    foreach (var file in Directory.EnumerateFiles(path, pattern, options))
                        if (IsWritten(file)) ready.Add(file); else busy.Add(new(file, root));
                }
                else if (File.Exists(path) && FileSystemNameMatches(pattern, path))
                {
                    if (IsWritten(path)) ready.Add(path); else busy.Add(new(path, root));
                }
            }
            catch (Exception ex)
            {
                // An error on one path is logged, that path is dropped and the rest of the batch
                // continues.
                DebugLog.Write($"[Watcher] {path}: {ex.Message}");
            }
        }
        return (ready, busy);
    }

    /// <summary>True when the path or a folder between it and the watched root is hidden or system.</summary>
    private static bool IsSkippedByScan(string root, string path)
    {
        // Walks from the path up through its parents and stops before reaching the root. Example:
        // root C:\W with path C:\W\a\b.torrent checks C:\W\a\b.torrent, then C:\W\a; C:\W has the
        // root's length and ends the loop. Entries that no longer exist are passed over.
        for (string? p = path; p != null && p.Length > root.Length; p = Path.GetDirectoryName(p))
        {
            if (Path.Exists(p) && (File.GetAttributes(p) & ScanSkips) != 0) return true;
        }
        return false;
    }

    private static bool FileSystemNameMatches(string pattern, string path) =>
        System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, Path.GetFileName(path));

    private static bool IsWritten(string path)
    {
        try
        {
            // Opening with FileShare.Read fails with an IOException while another process holds
            // the file open for writing, which marks the file busy.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }
        catch (IOException)
        {
            // Other IOExceptions land here as well, including a file deleted after it was listed;
            // such a file is re-queued and then dropped on the next flush because it no longer
            // exists.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // An access-denied file counts as finished, so it is handed on once instead of being
            // retried on every flush.
            return true;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // A second Dispose returns here; the flag also keeps Enqueue and Flush away from the
            // disposed timer.
            if (_disposed) return;
            _disposed = true;
            foreach (var watcher in _watchers.Values)
                watcher.Dispose();
            _watchers.Clear();
            _timer.Dispose();
        }
    }
}
