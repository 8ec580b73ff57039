/*
 * Writes .torrent files with Bencode into a temp folder, parses them with TorrentParser, and
 * checks the parsed fields. The info hash is compared with the SHA-1 of the info bytes that
 * WriteTorrent returns. Tracker names come from data/trackers.json, loaded in the constructor,
 * which is why the class joins the AppFiles collection: UpdateTests rewrite that file.
 */
using System.Security.Cryptography;
using ReSeeder.Models;
using ReSeeder.Services.Scanning;

namespace ReSeeder.Tests;

[Collection("AppFiles")]
public class TorrentParserTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("reseeder-tp-").FullName;

    /// <summary>
    /// xUnit creates a new instance for each test, so the registry is reloaded from the file before
    /// every test.
    /// </summary>
    public TorrentParserTests() =>
        TrackerRegistry.Load(Path.Combine(AppContext.BaseDirectory, "data", "trackers.json"));

    /// <summary>
    /// Lowercase hex, the form the parsed InfoHash is compared in.
    /// </summary>
    private static string Sha1Hex(byte[] data) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();

    [Fact]
    public void Single_file_torrent_gives_name_content_info_hash_tracker_and_query_passkey()
    {
        var path = Path.Combine(_dir, "movie.torrent");
        // 100 000 bytes at 16384 per piece needs 7 pieces, since 6.1 rounds up. Each piece has a
        // 20-byte SHA-1, so pieces is 140 bytes.
        var info = Bencode.WriteTorrent(path, new()
        {
            ["name"] = "Movie.mkv", ["length"] = 100_000L, ["piece length"] = 16384L, ["pieces"] = new byte[7 * 20],
        }, "http://bt2.t-ru.org/ann?pk=abc123");

        var t = TorrentParser.Parse(path)!;

        Assert.Equal("Movie.mkv", t.TorrentName);
        Assert.Equal(16384, t.PieceLength);
        Assert.Equal(140, t.PiecesHash!.Length);
        Assert.Equal(Sha1Hex(info), t.InfoHash);
        var c = Assert.Single(t.Contents);
        Assert.Equal(("Movie.mkv", 100_000L, 0L, 0, 0L), (c.RelativePath, c.FileSize, c.OffsetInStream, c.FirstPieceIndex, c.FirstPieceOffset));
        Assert.Equal((1, 100_000L), (t.FileCount, t.TotalSize));
        Assert.Equal("RuTracker", t.TrackerName);
        // Here the passkey is read from the announce query string.
        Assert.Equal("abc123", t.Passkey);
        Assert.Equal(PasskeyStatus.HasPasskey, t.PasskeyStatus);
    }

    [Fact]
    public void Multi_file_torrent_gives_offsets_first_pieces_and_path_passkey()
    {
        var path = Path.Combine(_dir, "show.torrent");
        var files = new List<object>
        {
            new Dictionary<string, object> { ["length"] = 40_000L, ["path"] = new List<object> { "e01.mkv" } },
            new Dictionary<string, object> { ["length"] = 32_768L, ["path"] = new List<object> { "Extras", "e02.mkv" } },
        };
        // The total is 72 768 bytes, which is 4.44 pieces, so 5 pieces of 20 bytes each.
        var info = Bencode.WriteTorrent(path, new()
        {
            ["name"] = "Show", ["files"] = files, ["piece length"] = 16384L, ["pieces"] = new byte[5 * 20],
        }, "http://bt.nnm-club.me/0123456789abcdef01234567");

        var t = TorrentParser.Parse(path)!;

        Assert.Equal(Sha1Hex(info), t.InfoHash);
        Assert.Equal((2, 72_768L), (t.FileCount, t.TotalSize));
        var second = t.Contents[1];
        // Path segments are joined with the platform separator, and the torrent's top folder name
        // is not put in front.
        Assert.Equal(Path.Combine("Extras", "e02.mkv"), second.RelativePath);
        // The second file starts at byte 40 000. Piece 2 starts at 32 768, so the file begins 7
        // 232 bytes into that piece.
        Assert.Equal((40_000L, 2, 40_000L - 32_768L), (second.OffsetInStream, second.FirstPieceIndex, second.FirstPieceOffset));
        Assert.Equal("NNM-Club", t.TrackerName);
        // Here the passkey is the last segment of the announce path.
        Assert.Equal("0123456789abcdef01234567", t.Passkey);
    }

    [Fact]
    public void Corrupt_or_infoless_file_gives_null_and_unknown_announce_is_anonymous_without_tracker()
    {
        var corrupt = Path.Combine(_dir, "bad.torrent");
        // The bytes declare a 9-byte string but only one byte follows. The parser is expected to
        // return null rather than throw.
        File.WriteAllBytes(corrupt, [(byte)'d', (byte)'9', (byte)':', (byte)'x']);
        Assert.Null(TorrentParser.Parse(corrupt));

        var noInfo = Path.Combine(_dir, "noinfo.torrent");
        File.WriteAllBytes(noInfo, Bencode.Encode(new Dictionary<string, object> { ["announce"] = "http://a.b/" }));
        Assert.Null(TorrentParser.Parse(noInfo));

        var unknown = Path.Combine(_dir, "unknown.torrent");
        Bencode.WriteTorrent(unknown, new() { ["name"] = "x", ["length"] = 1L, ["piece length"] = 16384L, ["pieces"] = new byte[20] },
            "http://tracker.unknown.example/announce");
        // The announce host is in no registry entry, so no tracker name is set and the torrent
        // counts as anonymous.
        var t = TorrentParser.Parse(unknown)!;
        Assert.Null(t.TrackerName);
        Assert.Equal(PasskeyStatus.Anonymous, t.PasskeyStatus);
    }

    [Fact]
    public void Shipped_registry_resolves_wildcard_hosts_and_ignores_local_ones()
    {
        Assert.NotEmpty(TrackerRegistry.Entries);
        Assert.Contains(TrackerRegistry.Entries, e => e.Auth?.Methods.Count > 0);
        // Host lookup ignores case and matches wildcard domains.
        Assert.Equal("RuTracker", TrackerRegistry.Resolve("BT4.T-RU.ORG"));
        Assert.Equal("RuTracker", TrackerRegistry.Resolve("rutracker.org"));
        // Local hosts give an empty string, which is kept apart from null, the result for unknown
        // hosts.
        Assert.Equal("", TrackerRegistry.Resolve("retracker.local"));
        Assert.Equal("", TrackerRegistry.Resolve("my.box.local"));
        // A host that merely contains a known domain does not match.
        Assert.Null(TrackerRegistry.Resolve("evil-rutracker.org.example"));
        Assert.Equal("RuTracker", TrackerRegistry.ResolveByFilename("[rutracker.org].t6543210.torrent"));
        Assert.Equal("Kinozal", TrackerRegistry.ResolveByComment("https://kinozal.tv/details.php?id=1"));
    }
}
