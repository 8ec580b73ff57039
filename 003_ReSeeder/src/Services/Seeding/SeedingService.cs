using ReSeeder.Models;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services.Seeding;

// SCAFFOLD: signatures only — every body must be written for real.
public sealed class SeedingService : IDisposable
{
    public SeedingService(LogService log, int port) => throw new NotImplementedException();
    public int ActiveCount => throw new NotImplementedException();
    public void StartSeeding(TorrentFile torrent, bool checkFiles) => throw new NotImplementedException();
    /// <summary>Removes the torrent from the session; returns its uploaded bytes this session.</summary>
    public long StopSeeding(string infoHash) => throw new NotImplementedException();
    public void StopAll() => throw new NotImplementedException();
    public bool IsSeeding(string? infoHash) => throw new NotImplementedException();
    public List<SeedingSnapshot> GetAllSnapshots() => throw new NotImplementedException();
    public List<PeerEntry> GetPeers(string infoHash) => throw new NotImplementedException();
    public List<PeerEntry> GetAllPeers() => throw new NotImplementedException();
    public void SetGlobalUploadRateLimit(int kbPerSecond) => throw new NotImplementedException();
    public void SetGlobalConnectionsLimit(int limit) => throw new NotImplementedException();
    public void SetMaxConnectionsPerTorrent(int limit) => throw new NotImplementedException();
    public void SetUnchokeSlotsLimit(int limit) => throw new NotImplementedException();
    public void SetTorrentUploadRateLimit(string infoHash, int kibPerSecond) => throw new NotImplementedException();
    public void LogSessionDiagnostics() => throw new NotImplementedException();
    public void StartPeriodicDiagnostics(int firstDelaySeconds, int intervalSeconds) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
