/*
 * Links a media record id to a torrent file id, tagged with a source that defaults to "local".
 */
namespace ReSeeder.Models;

public class MatchResult
{
    public long Id { get; set; }
    public long MediaId { get; set; }
    public long TorrentFileId { get; set; }
    public string Source { get; set; } = "local";
}
