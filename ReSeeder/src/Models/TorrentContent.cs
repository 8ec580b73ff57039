/*
 * Describes one file inside a torrent: its relative path, size, offset in the torrent's data
 * stream, the piece where it begins, and the media file matched to it, if any.
 */
using System.IO;

namespace ReSeeder.Models;

public class TorrentContent
{
    public long Id { get; set; }
    public long TorrentId { get; set; }
    public string RelativePath { get; set; } = "";
    public string FileName => System.IO.Path.GetFileName(RelativePath);
    public long FileSize { get; set; }
    public long OffsetInStream { get; set; }
    public int FirstPieceIndex { get; set; }
    public long FirstPieceOffset { get; set; }
    public string? MatchedMediaPath { get; set; }
    public string? MatchedMediaFileName => MatchedMediaPath != null ? System.IO.Path.GetFileName(MatchedMediaPath) : null;
    /// <summary>
    /// A file counts as matched exactly when a media path is set, and TorrentFile's match counts
    /// rely on this.
    /// </summary>
    public bool IsMatched => MatchedMediaPath != null;
    public bool DoNotDownload { get; set; }
}
