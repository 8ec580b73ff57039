/*
 * Keeps the loaded media files, their per-status and per-tracker counts, and a filtered list for
 * the grid. Any add or remove on AllMediaFiles recounts through RefreshCounters unless
 * SuppressRefresh is set. A recount also clears the filter cache and calls RequestViewRefresh.
 * FilteredFiles is built lazily from the active filter, the search text and the grouping flag, and
 * stays cached until InvalidateFilter or RefreshCounters clears it. Deleting first resets the
 * linked torrent matches through the main view model, then removes the files from the collection
 * and the database.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;
using ReSeeder.Services.Scanning;

namespace ReSeeder.ViewModels;

public class MediaViewModel : ViewModelBase
{
    private readonly LogService _log;
    private readonly DatabaseService _db;
    private readonly MainViewModel _main;
    private int _matchedCount;
    private int _unidentifiedCount;
    private int _newCount;
    private string? _activeFilter;
    private string? _searchText;
    private bool _isGroupByTorrent;
    /// <summary>
    /// Null means stale; the next read of FilteredFiles rebuilds it from AllMediaFiles.
    /// </summary>
    private List<MediaFile>? _filteredFilesCache;

    /// <summary>When true, collection change notifications are suppressed (used during bulk ops).</summary>
    public bool SuppressRefresh { get; set; }

    public ObservableCollection<MediaFile> AllMediaFiles { get; } = [];
    public ObservableCollection<MediaFile> SelectedMediaFiles { get; } = [];
    public ObservableCollection<TrackerCount> TrackerCounts { get; } = [];

    public int MatchedCount { get => _matchedCount; private set => SetField(ref _matchedCount, value); }
    public int UnidentifiedCount { get => _unidentifiedCount; private set => SetField(ref _unidentifiedCount, value); }
    public int NewCount { get => _newCount; private set => SetField(ref _newCount, value); }

    /// <summary>Sets the DataGrid filter and invalidates the cache.</summary>
    public void SetFilter(string? filter)
    {
        // An unchanged filter returns early, so no rebuild or change notification happens.
        if (_activeFilter == filter) return;
        _activeFilter = filter;
        InvalidateFilter();
    }

    /// <summary>Search text for filtering media files by name.</summary>
    public string? SearchText
    {
        get => _searchText;
        set { if (SetField(ref _searchText, value)) InvalidateFilter(); }
    }

    /// <summary>When true, display only one media file per group (by torrent file name).</summary>
    public bool IsGroupByTorrent
    {
        get => _isGroupByTorrent;
        set { if (SetField(ref _isGroupByTorrent, value)) InvalidateFilter(); }
    }

    /// <summary>Filtered media files based on current filter, search, and grouping options. Cached until invalidated.</summary>
    public IReadOnlyList<MediaFile> FilteredFiles => _filteredFilesCache ?? (_filteredFilesCache = BuildFilteredFiles());

    private List<MediaFile> BuildFilteredFiles()
    {
        // The three status keys are checked first, and any other non-null value is compared
        // case-insensitively with the tracker name. A null filter passes every file. A tracker
        // named like one of the status keys is caught by the status case first.
        IEnumerable<MediaFile> result = _activeFilter switch
        {
            "Matched" => AllMediaFiles.Where(f => f.MatchStatus == MatchStatus.Matched),
            "New" => AllMediaFiles.Where(f => f.MatchStatus == MatchStatus.New),
            "Unidentified" => AllMediaFiles.Where(f => f.MatchStatus == MatchStatus.None),
            _ when _activeFilter != null => AllMediaFiles.Where(f =>
                (f.TrackerName ?? "").Equals(_activeFilter, StringComparison.OrdinalIgnoreCase)),
            _ => AllMediaFiles
        };

        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // Search text is trimmed and matched against five fields, with null fields treated as
            // empty. Whitespace-only text skips the search step entirely.
            var q = _searchText.Trim();
            result = result.Where(f =>
                f.FileName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                f.FilePath.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (f.TorrentFileName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (f.TrackerName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (f.OriginalName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        if (_isGroupByTorrent)
        {
            // Files without a torrent name are dropped, and one file is kept per torrent name: the
            // first by file name, ignoring case. For example, "b.mkv" and "A.mkv" in the same
            // torrent leave "A.mkv". Grouping by torrent name itself uses the default
            // case-sensitive comparer.
            result = result
                .Where(f => !string.IsNullOrEmpty(f.TorrentFileName))
                .GroupBy(f => f.TorrentFileName!)
                .Select(g => g.OrderBy(f => f.FileName, StringComparer.OrdinalIgnoreCase).First());
        }

        // The list is a snapshot, so later changes to AllMediaFiles show only after the cache is
        // cleared.
        return result.ToList();
    }

    /// <summary>Invalidates the cached filtered list so it is recomputed on next access.</summary>
    public void InvalidateFilter()
    {
        _filteredFilesCache = null;
        // The change notification makes bound views read FilteredFiles again, which rebuilds the
        // list.
        OnPropertyChanged(nameof(FilteredFiles));
    }

    public ICommand SelectAllCommand { get; }
    public ICommand DeselectAllCommand { get; }
    public ICommand DeleteCommand { get; }

    public ICommand AddFolderCommand { get; }
    public ICommand AddFileCommand { get; }
    public ICommand AddNetworkCommand { get; }

    public MediaViewModel(LogService log, DatabaseService db, MainViewModel main)
    {
        _log = log;
        _db = db;
        _main = main;

        // Every single add or remove triggers a full recount. Bulk work sets SuppressRefresh, and
        // the counters then stay stale until RefreshCounters is called.
        AllMediaFiles.CollectionChanged += (_, _) => { if (!SuppressRefresh) RefreshCounters(); };

        SelectAllCommand = new RelayCommand(SelectAll);
        DeselectAllCommand = new RelayCommand(DeselectAll);
        DeleteCommand = new RelayCommand(DeleteSelected);
        // The forwarded commands are looked up on _main.SourcesVm each time they run, not when
        // they are created.
        AddFolderCommand = new RelayCommand(() => _main.SourcesVm.AddMediaFolderCommand.Execute(null));
        AddFileCommand = new RelayCommand(() => _main.SourcesVm.AddMediaFileCommand.Execute(null));
        AddNetworkCommand = new RelayCommand(() => _main.SourcesVm.AddMediaNetworkCommand.Execute(null));
    }

    public void RefreshCounters()
    {
        // Three passes over the collection; a status other than these three is counted in none of
        // them.
        MatchedCount = AllMediaFiles.Count(f => f.MatchStatus == MatchStatus.Matched);
        NewCount = AllMediaFiles.Count(f => f.MatchStatus == MatchStatus.New);
        UnidentifiedCount = AllMediaFiles.Count(f => f.MatchStatus == MatchStatus.None);
        DebugLog.Write($"RefreshCounters: Matched={MatchedCount}, New={NewCount}, Unidentified={UnidentifiedCount}, Total={AllMediaFiles.Count}");
        // Empty tracker names are skipped; names are grouped case-sensitively and sorted by name.
        var trackerStats = AllMediaFiles
            .Where(f => !string.IsNullOrEmpty(f.TrackerName))
            .GroupBy(f => f.TrackerName!)
            .Select(g => new TrackerCount { TrackerName = g.Key, Count = g.Count() })
            .OrderBy(t => t.TrackerName)
            .ToList();

        // The collection is cleared and refilled rather than replaced, so bound views keep the
        // same instance.
        TrackerCounts.Clear();
        foreach (var t in trackerStats)
            TrackerCounts.Add(t);

        // Clears the cache without raising a FilteredFiles notification; the view is prompted only
        // through RequestViewRefresh, if it is set.
        _filteredFilesCache = null; // invalidate cache after data changes
        RequestViewRefresh?.Invoke();
    }

    public Action? RequestViewRefresh { get; set; }
    public Action<MediaFile>? OnSelectedMediaChanged { get; set; }

    public void SelectAll()
    {
        // The Contains check keeps duplicates out of the selection, but it is a linear search for
        // each file.
        foreach (var f in AllMediaFiles)
            if (!SelectedMediaFiles.Contains(f))
                SelectedMediaFiles.Add(f);
        _main.UpdateToolbarState();
    }

    public void DeselectAll()
    {
        SelectedMediaFiles.Clear();
        _main.UpdateToolbarState();
    }

    /// <summary>
    /// The torrent reset is awaited before any file is removed, so linked torrents are unmatched
    /// while the media still exists.
    /// </summary>
    private async void DeleteSelected()
    {
        // Copied because SelectedMediaFiles is cleared later and may change during the await.
        var toRemove = SelectedMediaFiles.ToList();

        // Reset linked torrents so they appear unmatched again.
        await _main.ResetTorrentMatchForMediaAsync(toRemove);

        // Only files with a positive Id get a database delete. Each delete task is discarded, not
        // awaited. Each Remove also fires CollectionChanged and recounts, unless SuppressRefresh
        // is set.
        foreach (var f in toRemove)
        {
            AllMediaFiles.Remove(f);
            if (f.Id > 0)
                _ = _db.DeleteMediaFileAsync(f.Id);
        }
        SelectedMediaFiles.Clear();
        _main.RefreshAll();
        _log.Info(LocalizationService.T("Log.MediaDeleted", toRemove.Count));
    }

    public void DeleteMediaFromDb(long id)
    {
        // The delete task is discarded, so this returns before the database work finishes.
        _ = _db.DeleteMediaFileAsync(id);
    }
}
