using ReSeeder.Models;

namespace ReSeeder.Services.Seeding;

/// <summary>
/// 1건의 시딩에 대한 순간 스냅샷.
/// </summary>
public record SeedingSnapshot(
    string InfoHash,
    SeedingStatus Status,
    long UploadSpeed,           // bytes/sec
    long TotalUploaded,
    int PeerCount,
    double Progress = 1.0);
