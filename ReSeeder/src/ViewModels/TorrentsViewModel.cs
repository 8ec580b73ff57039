/*
 * Backs the torrents list with status and per-tracker counters, a cached filtered view, selection
 * handling and deletion. Any change to AllTorrents runs RefreshCounters unless SuppressRefresh is
 * set. That rebuilds the counts, drops the filter cache and asks the view to refresh.
 * FilteredTorrents is rebuilt lazily on the first read after the cache is cleared. The Add
 * commands forward to the main view model's sources commands. Deletion stops seeding, resets media
 * matches and saves upload stats before it removes list entries and database rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.ViewModels;

public class TorrentsViewModel : ViewModelBase
{
    private readonly LogService      _log;
    private readonly DatabaseService _db;
    private readonly MainViewModel   _main;

    // ── Счётчики (кэшируем чтобы не пересчитывать при каждой вкладке) ─────
    private int _matchedCount;
    private int _unidentifiedCount;
    private int _unmatchedCount;

    public int MatchedCount
    {
        get => _matchedCount;
        private set => SetField(ref _matchedCount, value);
    }
    public int UnidentifiedCount
    {
        get => _unidentifiedCount;
        private set => SetField(ref _unidentifiedCount, value);
    }
    public int UnmatchedCount
    {
        get => _unmatchedCount;
        private set => SetField(ref _unmatchedCount, value);
    }

    // ── Фильтрация: кэшируем результат, сбрасываем при изменении ─────────
    private string? _activeFilter;
    private string  _searchText = "";

    // Временное отключение RefreshCounters во время массовой загрузки —
    // пересчитывать счётчики на каждое изменение AllTorrents дорого.
    public bool SuppressRefresh { get; set; }

    /// <summary>
    /// Setting the same filter again does nothing, so no needless rebuild or notification happens.
    /// </summary>
    public void SetFilter(string? filter)
    {
        if (_activeFilter == filter) return;
        _activeFilter = filter;
        InvalidateFilter();
    }

    public string SearchText
    {
        get => _searchText;
        set { if (SetField(ref _searchText, value)) InvalidateFilter(); }
    }

    /// <summary>
    /// Null means stale; the next read of FilteredTorrents rebuilds it.
    /// </summary>
    private System.Collections.Generic.List<TorrentFile>? _filteredTorrentsCache;

    public System.Collections.Generic.IReadOnlyList<TorrentFile> FilteredTorrents
        => _filteredTorrentsCache ??= BuildFilteredTorrents();

    private System.Collections.Generic.List<TorrentFile> BuildFilteredTorrents()
    {
        // Matched, Unmatched and Unidentified are reserved words, and null shows everything. Any
        // other string is treated as a tracker name and compared case-insensitively. Unmatched
        // means anything not Matched, and Unidentified (an empty tracker) can overlap either one.
        IEnumerable<TorrentFile> q = _activeFilter switch
        {
            "Matched"       => AllTorrents.Where(t => t.MatchStatus == MatchStatus.Matched),
            "Unmatched"     => AllTorrents.Where(t => t.MatchStatus != MatchStatus.Matched),
            "Unidentified"  => AllTorrents.Where(t => string.IsNullOrEmpty(t.TrackerName)),
            null            => AllTorrents,
            var track       => AllTorrents.Where(t =>
                               (t.TrackerName ?? "").Equals(track, StringComparison.OrdinalIgnoreCase)),
        };

        // The trimmed term is matched case-insensitively as a substring against file name, matched
        // media path, tracker and info hash. For example, "ab" matches a hash containing "AB".
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            string term = _searchText.Trim();
            q = q.Where(t =>
                t.FileName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (t.MatchedMediaPath ?? "").Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (t.TrackerName ?? "").Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (t.InfoHash ?? "").Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // The list is materialized, so the cache is a snapshot and does not follow AllTorrents
        // until it is invalidated.
        return q.ToList();
    }

    // Вызывать когда AllTorrents или _activeFilter изменились
    public void InvalidateFilter()
    {
        // Clearing the cache and then notifying makes the bindings read FilteredTorrents again,
        // which triggers the rebuild.
        _filteredTorrentsCache = null;
        OnPropertyChanged(nameof(FilteredTorrents));
    }

    /// <summary>
    /// This is computed on every read; SelectAll and DeselectAll raise its change notice by hand.
    /// </summary>
    public bool HasSelectedMatched => SelectedTorrents.Any(t => t.MatchStatus == MatchStatus.Matched);

    // ── Коллекции ─────────────────────────────────────────────────────────
    public ObservableCollection<TorrentFile>   AllTorrents      { get; } = new();
    public ObservableCollection<TorrentFile>   SelectedTorrents { get; } = new();
    public ObservableCollection<TrackerCount>  TrackerCounts    { get; } = new();

    // ── Команды ───────────────────────────────────────────────────────────
    public ICommand SelectAllCommand    { get; }
    public ICommand DeselectAllCommand  { get; }
    public ICommand DeleteCommand       { get; }
    public ICommand AddFolderCommand    { get; }
    public ICommand AddFileCommand      { get; }
    public ICommand AddNetworkCommand   { get; }

    public TorrentsViewModel(LogService log, DatabaseService db, MainViewModel main)
    {
        _log    = log;
        _db     = db;
        _main   = main;

        // While SuppressRefresh is true, the counters and filter cache go stale. The caller must
        // then call RefreshCounters itself after a bulk load.
        AllTorrents.CollectionChanged += (_, _) =>
        {
            if (!SuppressRefresh) RefreshCounters();
        };

        SelectAllCommand   = new RelayCommand(SelectAll);
        DeselectAllCommand = new RelayCommand(DeselectAll);
        DeleteCommand      = new RelayCommand(DeleteSelected);

        AddFolderCommand  = new RelayCommand(() => _main.SourcesVm.AddTorrentFolderCommand.Execute(null));
        AddFileCommand    = new RelayCommand(() => _main.SourcesVm.AddTorrentFileCommand.Execute(null));
        AddNetworkCommand = new RelayCommand(() => _main.SourcesVm.AddTorrentNetworkCommand.Execute(null));
    }

    // ── Счётчики ──────────────────────────────────────────────────────────
    public void RefreshCounters()
    {
        // Matched plus Unmatched always equals the total; Unidentified is counted separately.
        MatchedCount      = AllTorrents.Count(t => t.MatchStatus == MatchStatus.Matched);
        UnmatchedCount    = AllTorrents.Count(t => t.MatchStatus != MatchStatus.Matched);
        UnidentifiedCount = AllTorrents.Count(t => string.IsNullOrEmpty(t.TrackerName));

        // Grouping uses the default case-sensitive string equality, so "abc" and "ABC" become two
        // rows. The tracker filter, by contrast, treats them as one.
        var counts = AllTorrents
            .Where(t => !string.IsNullOrEmpty(t.TrackerName))
            .GroupBy(t => t.TrackerName)
            .Select(g => new TrackerCount { TrackerName = g.Key, Count = g.Count() })
            .OrderBy(t => t.TrackerName)
            .ToList();

        // Clear followed by one Add per item updates the bound collection in place.
        TrackerCounts.Clear();
        foreach (var tc in counts) TrackerCounts.Add(tc);

        // AllTorrents изменился — сбрасываем кэш фильтра и просим View обновить ItemsSource
        _filteredTorrentsCache = null;
        // Unlike InvalidateFilter, this raises no FilteredTorrents notice, so the view depends on
        // this callback to refresh.
        RequestViewRefresh?.Invoke();
    }

    // View подписывается на это событие и вызывает filteredView.Refresh()
    public Action? RequestViewRefresh { get; set; }
    // View подписывается и обновляет IsChecked по SelectedTorrents
    public Action<TorrentFile?>? OnSelectedTorrentChanged { get; set; }

    // ── Выделение ─────────────────────────────────────────────────────────
    public void SelectAll()
    {
        // The Contains check prevents duplicate entries when some items are already selected.
        foreach (var t in AllTorrents)
            if (!SelectedTorrents.Contains(t)) SelectedTorrents.Add(t);
        OnPropertyChanged(nameof(HasSelectedMatched));
        _main.UpdateToolbarState();
    }

    public void DeselectAll()
    {
        SelectedTorrents.Clear();
        OnPropertyChanged(nameof(HasSelectedMatched));
        _main.UpdateToolbarState();
    }

    // ── Удаление ─────────────────────────────────────────────────────────
    private async void DeleteSelected()
    {
        // A snapshot is needed because the loops below change AllTorrents, and the selection is
        // cleared afterwards.
        var toRemove = SelectedTorrents.ToList();

        // Останавливаем раздачу
        foreach (var t in toRemove)
        {
            if (!string.IsNullOrEmpty(t.InfoHash) && App.SeedingService.IsSeeding(t.InfoHash))
                App.SeedingService.StopSeeding(t.InfoHash);
        }

        // The media reset and upload-stat save run while the torrents are still present, before
        // any removal.
        await _main.ResetMediaMatchForTorrentsAsync(toRemove);

        await _db.SaveUploadStatsForTorrentsAsync(toRemove);

        foreach (var t in toRemove)
        {
            // Each Remove fires CollectionChanged, so the counters are recomputed once per item
            // unless suppressed.
            AllTorrents.Remove(t);
            // Only torrents with a positive Id get a database delete; the others leave the list
            // only.
            if (t.Id > 0) await _db.DeleteTorrentFileAsync(t.Id);
        }

        SelectedTorrents.Clear();
        _main.RefreshAll();
        _log.Info(LocalizationService.T("Log.TorrentsDeleted", toRemove.Count));
    }

    // ── Удалить один торрент (вызывается из MediaViewModel) ──────────────
    public async void DeleteTorrentFromDb(TorrentFile torrent)
    {
        // This method is async void, so callers cannot await it; failures only reach the debug
        // log. It does not touch AllTorrents or SelectedTorrents.
        try
        {
            if (!string.IsNullOrEmpty(torrent.InfoHash))
            {
                if (App.SeedingService.IsSeeding(torrent.InfoHash))
                    App.SeedingService.StopSeeding(torrent.InfoHash);

                // Upload totals of zero are not stored.
                if (torrent.TotalUploaded > 0)
                    await _db.SaveUploadStatAsync(torrent.InfoHash, torrent.TotalUploaded);
            }
            if (torrent.Id > 0)
                _db.DeleteTorrentFileAsync(torrent.Id);
        }
        catch (Exception ex)
        {
            DebugLog.Write($"DeleteTorrentFromDb EXCEPTION: {ex}");
        }
    }
}

/// <summary>
/// One row per non-empty tracker name with its torrent count, rebuilt by RefreshCounters and sorted
/// by name.
/// </summary>
public class TrackerCount
{
    public string TrackerName { get; set; } = "";
    public int    Count       { get; set; }
}
