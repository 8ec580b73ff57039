/*
 * Describes one torrent being seeded: its torrent id, name and path, status, peer and upload
 * figures, size, and the media files backing its content. It also records whether it is a quick
 * seed and when it started.
 */
namespace ReSeeder.Models;

public class SeedingTask
{
    public long Id { get; set; }
    public long TorrentId { get; set; }
    public string TorrentName { get; set; } = "";
    public string TorrentPath { get; set; } = "";
    public string? TrackerName { get; set; }
    public SeedingStatus Status { get; set; }
    public int PeerCount { get; set; }
    public long UploadSpeed { get; set; }
    public long TotalUploaded { get; set; }
    public int FileCount { get; set; }
    public long TotalSize { get; set; }
    public List<MediaFile> MediaFiles { get; set; } = [];
    public bool IsQuickSeed { get; set; }
    public DateTime StartedAt { get; set; }
}
