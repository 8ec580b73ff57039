/*
 * Gathers figures for a statistics view: upload totals and speeds, seed and peer counts, torrent
 * and media totals, uptimes, top torrent and tracker names, seeding port, library version and
 * disks in use.
 */
namespace ReSeeder.Models;

public class Statistics
{
    public long TotalUploadedAllTime { get; set; }
    public long TotalUploadedSession { get; set; }
    public long CurrentSpeed { get; set; }
    public long MaxSpeed { get; set; }
    public long AverageSpeed { get; set; }
    public int ActiveSeedCount { get; set; }
    public int PausedSeedCount { get; set; }
    public int TotalTorrentCount { get; set; }
    public int TotalMediaCount { get; set; }
    public int SuccessMatchCount { get; set; }
    /// <summary>
    /// With no media the result is 0 instead of a division by zero; 30 matched of 120 gives 25.
    /// </summary>
    public double MatchPercent => TotalMediaCount > 0 ? (double)SuccessMatchCount / TotalMediaCount * 100 : 0;
    public int ConnectedPeers { get; set; }
    public int MaxPeers { get; set; }
    public TimeSpan TotalUptime { get; set; }
    public TimeSpan SessionTime { get; set; }
    public string? TopTorrentName { get; set; }
    public string? TopTrackerName { get; set; }
    public long TotalMediaSize { get; set; }
    public int SeedingPort { get; set; }
    public string LibtorrentVersion { get; set; } = "";
    public List<string> DisksUsed { get; set; } = [];
}
