/*
 * Describes one media file on disk, with precomputed SHA-1 hashes for each standard piece length
 * from 16 KiB to 32 MiB and its match and seeding state. The twelve hash slots are reached in
 * three ways that share one order: by piece length, by index 0–11, and through the parallel
 * StandardPieceLengths and Sha1FieldNames arrays. So index i pairs StandardPieceLengths[i] with
 * Sha1FieldNames[i]. A piece length outside the list, such as 3 MiB, yields null. Tracker name,
 * seeding status and upload figures raise PropertyChanged when they change, so bound views
 * refresh; the other properties do not.
 */
using System.ComponentModel;
using System.IO;

namespace ReSeeder.Models;

public class MediaFile : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public long Id { get; set; }
    public string FilePath { get; set; } = "";
    public string FileName => Path.GetFileName(FilePath);
    public long FileSize { get; set; }
    public DateTime? DateModified { get; set; }

    // 12 hash-полей для разных piece_length
    public string? Sha1_16k { get; set; }
    public string? Sha1_32k { get; set; }
    public string? Sha1_64k { get; set; }
    public string? Sha1_128k { get; set; }
    public string? Sha1_256k { get; set; }
    public string? Sha1_512k { get; set; }
    public string? Sha1_1m { get; set; }
    public string? Sha1_2m { get; set; }
    public string? Sha1_4m { get; set; }
    public string? Sha1_8m { get; set; }
    public string? Sha1_16m { get; set; }
    public string? Sha1_32m { get; set; }

    /// <summary>
    /// Only the 16 KiB slot is checked, so a file counts as hashed once that slot is filled,
    /// whatever the other eleven hold.
    /// </summary>
    public bool HasHashes => Sha1_16k != null;

    public MatchStatus MatchStatus { get; set; }
    /// <summary>
    /// Sort key that puts New (0) before Matched (1), with every other status after (2).
    /// </summary>
    public int MatchSortOrder =>
        MatchStatus switch { MatchStatus.Matched => 1, MatchStatus.New => 0, _ => 2 };
    public long? MatchedTorrentId { get; set; }
    public string? OriginalName { get; set; }

    private string? _trackerName;
    public string? TrackerName
    {
        get => _trackerName;
        // The event fires only when the value really changes, so assigning an equal value causes
        // no refresh.
        set { if (_trackerName != value) { _trackerName = value; PropertyChanged?.Invoke(this, new(nameof(TrackerName))); } }
    }

    public string? TorrentFileName { get; set; }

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

    private long _totalUploaded;
    public long TotalUploaded
    {
        get => _totalUploaded;
        set { if (_totalUploaded != value) { _totalUploaded = value; PropertyChanged?.Invoke(this, new(nameof(TotalUploaded))); } }
    }

    /// <summary>
    /// Unmatched files report -1, so they sort below any matched file, even one with zero uploaded.
    /// </summary>
    public long UploadedSortValue => MatchStatus == MatchStatus.Matched ? TotalUploaded : -1;

    /// <summary>
    /// Checking sorts first, then Seeding, then Paused, and None or any other status last.
    /// </summary>
    public int SeedingSortOrder => SeedingStatus switch
    {
        SeedingStatus.Checking => 0,
        SeedingStatus.Seeding => 1,
        SeedingStatus.Paused => 2,
        _ => 3
    };

    public DateTime? LastScanned { get; set; }

    // Вспомогательный метод: получить хеш по piece_length
    public string? GetHashForPieceLength(int pieceLength) => pieceLength switch
    {
        16384 => Sha1_16k,
        32768 => Sha1_32k,
        65536 => Sha1_64k,
        131072 => Sha1_128k,
        262144 => Sha1_256k,
        524288 => Sha1_512k,
        1048576 => Sha1_1m,
        2097152 => Sha1_2m,
        4194304 => Sha1_4m,
        8388608 => Sha1_8m,
        16777216 => Sha1_16m,
        33554432 => Sha1_32m,
        _ => null
    };

    // Установить хеш по индексу
    public void SetHashByIndex(int index, string? value)
    {
        // An index outside 0–11 matches no case, so nothing is stored and no error is raised.
        switch (index)
        {
            case 0: Sha1_16k = value; break;
            case 1: Sha1_32k = value; break;
            case 2: Sha1_64k = value; break;
            case 3: Sha1_128k = value; break;
            case 4: Sha1_256k = value; break;
            case 5: Sha1_512k = value; break;
            case 6: Sha1_1m = value; break;
            case 7: Sha1_2m = value; break;
            case 8: Sha1_4m = value; break;
            case 9: Sha1_8m = value; break;
            case 10: Sha1_16m = value; break;
            case 11: Sha1_32m = value; break;
        }
    }

    public string? GetHashByIndex(int index)
    {
        // Mirrors SetHashByIndex. Index 4, for example, reads Sha1_256k, the slot for
        // StandardPieceLengths[4] = 262144. An out-of-range index gives null.
        return index switch
        {
            0 => Sha1_16k,
            1 => Sha1_32k,
            2 => Sha1_64k,
            3 => Sha1_128k,
            4 => Sha1_256k,
            5 => Sha1_512k,
            6 => Sha1_1m,
            7 => Sha1_2m,
            8 => Sha1_4m,
            9 => Sha1_8m,
            10 => Sha1_16m,
            11 => Sha1_32m,
            _ => null
        };
    }

    // Все piece_length значения
    public static readonly int[] StandardPieceLengths =
        [16384, 32768, 65536, 131072, 262144, 524288,
         1048576, 2097152, 4194304, 8388608, 16777216, 33554432];

    /// <summary>
    /// Same order as StandardPieceLengths and the index accessors, so all of them must be changed
    /// together when a slot is added or moved.
    /// </summary>
    public static readonly string[] Sha1FieldNames =
        ["sha1_16k", "sha1_32k", "sha1_64k", "sha1_128k", "sha1_256k", "sha1_512k",
         "sha1_1m", "sha1_2m", "sha1_4m", "sha1_8m", "sha1_16m", "sha1_32m"];
}
