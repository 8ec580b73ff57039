/*
 * Carries a snapshot of one peer for display: its address and location, client and connection
 * traits, the tracker and torrent it belongs to, speeds and transfer totals, progress, round-trip
 * time and hash failures. Text fields start as empty strings, so readers see empty text rather
 * than null.
 */
namespace ReSeeder.Models;

public class PeerEntry
{
    public string IpAddress { get; set; } = "";
    public int Port { get; set; }
    public string Country { get; set; } = "";
    public string City { get; set; } = "";
    public string Isp { get; set; } = "";
    public string Client { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string Direction { get; set; } = "";
    public string Source { get; set; } = "";
    public string ConnectionType { get; set; } = "";
    public string TrackerName { get; set; } = "";
    public string TorrentName { get; set; } = "";
    public long UpSpeed { get; set; }
    public long DownSpeed { get; set; }
    public long TotalUpload { get; set; }
    public long TotalDownload { get; set; }
    public float Progress { get; set; }
    public int NumPieces { get; set; }
    public int Rtt { get; set; }
    public bool IsEncrypted { get; set; }
    public bool IsSeed { get; set; }
    public int HashFails { get; set; }
}
