/*
 * Keeps a live list of torrents that are matched or have any seeding status, plus a selection
 * trimmed to that list. Rebuild syncs both lists in place. The counts are recomputed on every read
 * but are only announced through NotifyStateChanged.
 */
using System.Collections.ObjectModel;
using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.ViewModels;

public class SeedingViewModel : ViewModelBase
{
    public SeedingViewModel(LogService log, DatabaseService db, MainViewModel main)
    {
    }

    public ObservableCollection<TorrentFile> AllSeeding { get; } = [];
    public ObservableCollection<TorrentFile> SelectedTorrents { get; } = [];

    public bool HasActiveSeeds => AllSeeding.Any(IsActive);
    public int ActiveCount => AllSeeding.Count(IsActive);
    public int PausedCount => AllSeeding.Count(t => t.SeedingStatus == SeedingStatus.Paused);

    /// <summary>
    /// Checking counts as active alongside Seeding, so a torrent being verified keeps
    /// HasActiveSeeds true.
    /// </summary>
    private static bool IsActive(TorrentFile t) =>
        t.SeedingStatus == SeedingStatus.Seeding || t.SeedingStatus == SeedingStatus.Checking;

    public void Rebuild(IEnumerable<TorrentFile> torrents)
    {
        // A paused torrent that is not matched still stays listed, because any SeedingStatus other
        // than None keeps it.
        var seeding = torrents
            .Where(t => t.MatchStatus == MatchStatus.Matched || t.SeedingStatus != SeedingStatus.None)
            .ToList();
        var keep = seeding.ToHashSet();

        // The loop walks backwards so RemoveAt does not shift indexes still to visit; updating in
        // place keeps the existing items instead of clearing the list.
        for (var i = AllSeeding.Count - 1; i >= 0; i--)
            if (!keep.Contains(AllSeeding[i]))
                AllSeeding.RemoveAt(i);

        var present = AllSeeding.ToHashSet();
        // New torrents are appended; existing ones keep their positions.
        foreach (var t in seeding)
            if (!present.Contains(t))
                AllSeeding.Add(t);

        for (var i = SelectedTorrents.Count - 1; i >= 0; i--)
            if (!keep.Contains(SelectedTorrents[i]))
                SelectedTorrents.RemoveAt(i);

        NotifyStateChanged();
    }

    public void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(HasActiveSeeds));
        OnPropertyChanged(nameof(ActiveCount));
        OnPropertyChanged(nameof(PausedCount));
    }
}
