/*
 * Describes one torrent file with its tracker and passkey data, piece layout, list of contained
 * files, and match and seeding state. Match progress is derived from the Contents list, so counts
 * and sizes follow whichever entries have a matched media path. Tracker name, seeding status and
 * upload figures raise PropertyChanged only when they change, so bound views refresh.
 */
using System.ComponentModel;
using System.IO;

namespace ReSeeder.Models;

public class TorrentFile : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public long Id { get; set; }
    public string FilePath { get; set; } = "";
    public string FileName => System.IO.Path.GetFileName(FilePath);
    public string? TorrentName { get; set; }
    public string? TrackerUrl { get; set; }
    private string? _trackerName;
    public string? TrackerName
    {
        get => _trackerName;
        set { if (_trackerName != value) { _trackerName = value; PropertyChanged?.Invoke(this, new(nameof(TrackerName))); } }
    }
    public string? Passkey { get; set; }
    public PasskeyStatus PasskeyStatus { get; set; } = PasskeyStatus.None;
    public List<TorrentContent> Contents { get; set; } = [];
    public int FileCount { get; set; }
    public long TotalSize { get; set; }
    public int PieceLength { get; set; }
    public byte[]? PiecesHash { get; set; }
    public MatchStatus MatchStatus { get; set; }
    public int MatchSortOrder =>
        MatchStatus switch { MatchStatus.Matched => 1, MatchStatus.New => 0, _ => 2 };
    private SeedingStatus _seedingStatus = SeedingStatus.None;
    public SeedingStatus SeedingStatus
    {
        get => _seedingStatus;
        set { if (_seedingStatus != value) { _seedingStatus = value; PropertyChanged?.Invoke(this, new(nameof(SeedingStatus))); } }
    }
    private long _uploadSpeed;
    public long UploadSpeed
    {
        get => _uploadSpeed;
        set { if (_uploadSpeed != value) { _uploadSpeed = value; PropertyChanged?.Invoke(this, new(nameof(UploadSpeed))); } }
    }
    public long BaseUploaded { get; set; }

    private long _totalUploaded;
    public long TotalUploaded
    {
        get => _totalUploaded;
        set { if (_totalUploaded != value) { _totalUploaded = value; PropertyChanged?.Invoke(this, new(nameof(TotalUploaded))); } }
    }

    public long UploadedSortValue => MatchStatus == MatchStatus.Matched ? TotalUploaded : -1;
    /// <summary>
    /// Same ordering as MediaFile: Checking, then Seeding, then Paused, then all other statuses.
    /// </summary>
    public int SeedingSortOrder => SeedingStatus switch
    {
        SeedingStatus.Checking => 0,
        SeedingStatus.Seeding => 1,
        SeedingStatus.Paused => 2,
        _ => 3
    };
    public string? InfoHash { get; set; }
    public string? MatchedMediaPath { get; set; }
    /// <summary>
    /// Sums the sizes of matched contents only. An empty Contents list gives 0 even when FileCount
    /// is not zero.
    /// </summary>
    public long MatchedSize => Contents.Where(c => c.IsMatched).Sum(c => c.FileSize);
    public int MatchedFileCount => Contents.Count(c => c.IsMatched);
    /// <summary>
    /// A fraction is shown only for partial matches: 3 of 10 matched gives "3/10", while 0 or all
    /// 10 matched both give "10".
    /// </summary>
    public string FileCountDisplay => MatchedFileCount > 0 && MatchedFileCount < FileCount
        ? $"{MatchedFileCount}/{FileCount}"
        : FileCount.ToString();
    public DateTime? ParsedAt { get; set; }
}
