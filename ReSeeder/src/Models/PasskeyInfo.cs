/*
 * Holds one tracker passkey with counts of related torrent and content files, an authorization
 * status starting at None, and a primary flag.
 */
namespace ReSeeder.Models;

public class PasskeyInfo
{
    public long Id { get; set; }
    public string TrackerName { get; set; } = "";
    public string TrackerUrl { get; set; } = "";
    public string Passkey { get; set; } = "";
    public int TorrentFileCount { get; set; }
    public int ContentFileCount { get; set; }
    public PasskeyAuthStatus AuthStatus { get; set; } = PasskeyAuthStatus.None;
    public bool IsPrimary { get; set; }
}
