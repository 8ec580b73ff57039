/*
 * Builds a Statistics snapshot on demand from the seeding service's live snapshots, the torrent
 * and media lists, MainViewModel's session figures and the settings. RefreshAsync replaces the
 * whole object, so bindings get a single Statistics change per refresh.
 */
using System.Diagnostics;
using System.Windows.Input;
using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.ViewModels;

public class StatisticsViewModel : ViewModelBase
{
    private Statistics _statistics = new();

    public StatisticsViewModel(LogService log, DatabaseService db)
    {
        RefreshCommand = new RelayCommand(() => _ = RefreshAsync());
    }

    public Statistics Statistics
    {
        get => _statistics;
        private set => SetField(ref _statistics, value);
    }

    public ICommand RefreshCommand { get; }

    public async Task RefreshAsync()
    {
        // Only GetAllSnapshots runs on the thread pool; the reads below run after the await.
        var snapshots = await Task.Run(() => App.SeedingService.GetAllSnapshots());

        var main = App.MainViewModel;
        // The lists are copied, so every figure below comes from the same items.
        var torrents = main.TorrentsVm.AllTorrents.ToList();
        var media = main.MediaVm.AllMediaFiles.ToList();

        // Torrents that uploaded nothing are excluded, so with no uploads both tops stay null.
        // Tracker names are grouped ignoring case, and the top tracker has the largest total: A
        // with 5 GB + 3 GB beats B with 7 GB.
        var topTorrent = torrents.Where(t => t.TotalUploaded > 0).MaxBy(t => t.TotalUploaded);
        var topTracker = torrents
            .Where(t => t.TotalUploaded > 0 && !string.IsNullOrEmpty(t.TrackerName))
            .GroupBy(t => t.TrackerName!, StringComparer.OrdinalIgnoreCase)
            .MaxBy(g => g.Sum(t => t.TotalUploaded));

        // The Process object is disposed after use; SessionTime is measured from process start.
        using var process = Process.GetCurrentProcess();

        // TopTorrentName prefers TorrentName and falls back to FileName; DisksUsed lists the
        // distinct drive or share roots of media files, sorted ignoring case, skipping paths
        // without a root.
        Statistics = new Statistics
        {
            TotalUploadedAllTime = torrents.Sum(t => t.TotalUploaded),
            TotalUploadedSession = main.SessionUploaded,
            CurrentSpeed = snapshots.Sum(s => s.UploadSpeed),
            MaxSpeed = main.MaxUploadSpeed,
            AverageSpeed = main.AverageUploadSpeed,
            ActiveSeedCount = main.SeedingVm.ActiveCount,
            PausedSeedCount = main.SeedingVm.PausedCount,
            TotalTorrentCount = torrents.Count,
            TotalMediaCount = media.Count,
            SuccessMatchCount = media.Count(m => m.MatchStatus == MatchStatus.Matched),
            ConnectedPeers = snapshots.Sum(s => s.PeerCount),
            MaxPeers = App.SettingsService.MaxGlobalConnections,
            SessionTime = DateTime.Now - process.StartTime,
            TopTorrentName = topTorrent == null ? null : topTorrent.TorrentName ?? topTorrent.FileName,
            TopTrackerName = topTracker?.Key,
            TotalMediaSize = media.Sum(m => m.FileSize),
            SeedingPort = App.SettingsService.SeedingPort,
            DisksUsed = media
                .Select(m => Path.GetPathRoot(m.FilePath))
                .Where(r => !string.IsNullOrEmpty(r))
                .Select(r => r!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList(),
        };
    }
}
