/*
 * Checks the argument rules of the LibtorrentDotNet request types and TorrentId without starting a
 * session. Each constructor gets empty, blank, missing or wrong-kind values and is expected to
 * throw; valid values are read back.
 */
using LibtorrentDotNet;

namespace ReSeeder.Tests;

public class LibtorrentRulesTests
{
    [Fact]
    public void Request_constructors_check_their_arguments()
    {
        var dir = Directory.CreateTempSubdirectory("reseeder-lt-").FullName;
        var torrent = Path.Combine(dir, "a.torrent");
        var notTorrent = Path.Combine(dir, "a.txt");
        // A tiny bencoded dictionary holding an info dictionary with a one-letter name, enough to
        // count as a torrent file.
        File.WriteAllText(torrent, "d4:infod4:name1:aee");
        File.WriteAllText(notTorrent, "x");

        Assert.Throws<ArgumentException>(() => new AddTorrentFromTorrentFileRequest("", dir));
        Assert.Throws<ArgumentException>(() => new AddTorrentFromTorrentFileRequest(torrent, " "));
        Assert.Throws<FileNotFoundException>(() => new AddTorrentFromTorrentFileRequest(Path.Combine(dir, "missing.torrent"), dir));
        Assert.Throws<ArgumentException>(() => new AddTorrentFromTorrentFileRequest(torrent, Path.Combine(dir, "missing")));
        Assert.Throws<ArgumentException>(() => new AddTorrentFromTorrentFileRequest(notTorrent, dir));
        // With no limit given, MaxConnections is -1.
        Assert.Equal(-1, new AddTorrentFromTorrentFileRequest(torrent, dir).MaxConnections);

        Assert.Throws<ArgumentException>(() => new AddTorrentFromMagnetLinkRequest("http://x", Path.Combine(dir, "out")));
        Assert.Equal("magnet:?xt=1", new AddTorrentFromMagnetLinkRequest("magnet:?xt=1", Path.Combine(dir, "out")).MagnetLink);
        // An empty byte array is rejected.
        Assert.Throws<ArgumentException>(() => new AddTorrentFromByteArrayRequest([], dir));
    }

    [Fact]
    public void TorrentId_takes_sha1_or_sha256_length_and_compares_by_value()
    {
        // 40 characters is the hex length of a SHA-1 hash and 64 that of SHA-256. A length of 41
        // is rejected, and an empty string throws ArgumentNullException rather than
        // ArgumentException.
        var sha1 = new string('a', 40);
        Assert.Throws<ArgumentNullException>(() => new TorrentId(""));
        Assert.Throws<ArgumentException>(() => new TorrentId(new string('a', 41)));
        Assert.Equal(new string('b', 64), new TorrentId(new string('b', 64)).ToString());

        Assert.True(new TorrentId(sha1) == new TorrentId(sha1));
        Assert.Equal(new TorrentId(sha1).GetHashCode(), new TorrentId(sha1).GetHashCode());
        Assert.True(new TorrentId(sha1) != new TorrentId(new string('c', 40)));
        // Comparing with null gives false instead of throwing.
        Assert.False(new TorrentId(sha1) == null);
    }
}
