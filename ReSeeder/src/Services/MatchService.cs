/*
 * Pairs indexed media files with stored torrent contents by comparing each media file's hash for a
 * torrent's piece length with that torrent's first-piece hash for a file of the same size.
 * RunLocalMatchAsync builds a size index from the database and walks the media list, reporting
 * progress through ProgressChanged. At the end it hands the full match list to
 * ReplaceMatchesAsync. Cancel stops the walk between files, and a cancelled run writes no matches.
 */
using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services;

public class MatchService
{
    private const int ProgressIntervalMs = 100;

    private readonly LogService _log;
    private readonly DatabaseService _db;
    private CancellationTokenSource? _cts;

    public MatchService(LogService log, DatabaseService db)
    {
        _log = log;
        _db = db;
    }

    public int FilesTotal { get; private set; }
    public int FilesProcessed { get; private set; }
    public int MatchesFound { get; private set; }
    public event Action? ProgressChanged;

    public async Task RunLocalMatchAsync(IReadOnlyList<MediaFile> mediaFiles)
    {
        // A new source is created for each run, so Cancel acts on the run in progress; a Cancel
        // made before a run starts does not affect it.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        FilesTotal = mediaFiles.Count;
        FilesProcessed = 0;
        MatchesFound = 0;
        ProgressChanged?.Invoke();

        var torrents = await _db.GetAllTorrentFilesAsync();
        // Only files of identical byte size can match, so the index turns each media lookup into
        // one dictionary probe.
        var contentsBySize = new Dictionary<long, List<(TorrentFile torrent, TorrentContent content)>>();
        foreach (var torrent in torrents)
        {
            if (torrent.PiecesHash == null || torrent.PieceLength <= 0) continue;
            foreach (var content in torrent.Contents)
            {
                // Only files that start on a piece boundary and fill at least one whole piece are
                // indexed. Their first piece then holds bytes of that file alone, so its hash can
                // stand for the file.
                if (content.FirstPieceOffset != 0 || content.FileSize < torrent.PieceLength) continue;
                // PiecesHash holds 20 bytes per piece, and piece i occupies bytes i*20 to i*20+19.
                // For example, FirstPieceIndex 3 needs at least 80 bytes. The 1L keeps the product
                // in long.
                if ((content.FirstPieceIndex + 1L) * 20 > torrent.PiecesHash.Length) continue;
                if (!contentsBySize.TryGetValue(content.FileSize, out var list))
                    contentsBySize[content.FileSize] = list = [];
                list.Add((torrent, content));
            }
        }
        DebugLog.Write($"[MATCH] {mediaFiles.Count} media, {torrents.Count} torrents, {contentsBySize.Count} content sizes");

        var matches = new List<(long mediaFileId, long contentId, long torrentFileId)>();
        var lastReport = Environment.TickCount64;
        foreach (var media in mediaFiles)
        {
            if (token.IsCancellationRequested)
            {
                DebugLog.Write($"[MATCH] cancelled at {FilesProcessed}/{FilesTotal}");
                _log.Warn(LocalizationService.T("Log.MatchInterrupted", FilesProcessed, FilesTotal));
                return;
            }

            // One media file may match contents in several torrents, and each hit is recorded.
            if (media.HasHashes && contentsBySize.TryGetValue(media.FileSize, out var candidates))
            {
                foreach (var (torrent, content) in candidates)
                {
                    var mediaHash = media.GetHashForPieceLength(torrent.PieceLength);
                    if (mediaHash == null) continue;
                    // PiecesHash is non-null here because the index only holds torrents that
                    // passed the null check.
                    var pieceHash = Convert.ToHexStringLower(torrent.PiecesHash!, content.FirstPieceIndex * 20, 20);
                    if (!string.Equals(mediaHash, pieceHash, StringComparison.OrdinalIgnoreCase)) continue;
                    matches.Add((media.Id, content.Id, torrent.Id));
                    MatchesFound++;
                }
            }

            FilesProcessed++;
            var now = Environment.TickCount64;
            // Progress is raised at most every 100 ms, and always after the last file so the final
            // count is shown.
            if (now - lastReport >= ProgressIntervalMs || FilesProcessed == FilesTotal)
            {
                lastReport = now;
                ProgressChanged?.Invoke();
            }
        }

        // Reached only when the walk finishes uncancelled; an empty media list still calls this
        // with an empty list.
        await _db.ReplaceMatchesAsync(matches);
        var summary = LocalizationService.T("Log.MatchCompleted", FilesTotal, MatchesFound);
        if (MatchesFound > 0) _log.Match(summary);
        else _log.Info(summary);
    }

    public void Cancel() => _cts?.Cancel();
}
