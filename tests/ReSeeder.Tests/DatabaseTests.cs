/*
 * Tests DatabaseService against ReSeeder.db. InitializeAsync runs before each test: it clears
 * pooled connections, deletes the database and its side files, then creates and initialises a new
 * service, so every test starts on an empty database. Each test saves rows through the service,
 * reads them back through its getters, and compares ids, hashes, matches and settings. The Torrent
 * helper builds unsaved torrents with contents laid end to end.
 */
using ReSeeder.Models;
using System.Security.Cryptography;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;
using ReSeeder.Services.Scanning;

namespace ReSeeder.Tests;

/// <summary>
/// Every class in this collection reads or rewrites files beside the test assembly, such as the
/// database and data/trackers.json. Disabling parallel runs stops one class deleting or overwriting
/// files while another is using them.
/// </summary>
[CollectionDefinition("AppFiles", DisableParallelization = true)]
public class AppFilesCollection;

/// <summary>Runs against ReSeeder.db beside the test assembly, as the app keeps it beside its exe.</summary>
[Collection("AppFiles")]
public class DatabaseTests : IAsyncLifetime
{
    private DatabaseService _db = null!;

    public async Task InitializeAsync()
    {
        // Pooled connections can keep the file open from an earlier test; clearing them first
        // keeps the deletes below from being blocked.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // The empty suffix is the database itself; -wal and -shm are SQLite's write-ahead log and
        // shared-memory files, which could otherwise carry rows into the new database. File.Delete
        // does nothing for an absent file.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.Delete(Path.Combine(AppContext.BaseDirectory, "ReSeeder.db" + suffix));
        _db = new DatabaseService();
        await _db.InitializeAsync();
    }

    public Task DisposeAsync()
    {
        _db.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Contents are laid back to back in one stream. Each offset is the sum of the earlier sizes,
    /// and the first piece is offset / 16384, the fixed piece length. Example: sizes 40 000 and 50
    /// 000 give the second file offset 40 000 and first piece 2, since 40 000 / 16384 = 2.44
    /// truncates to 2.
    /// </summary>
    private static TorrentFile Torrent(string path, string infoHash, params (string rel, long size)[] files)
    {
        var t = new TorrentFile
        {
            FilePath = path, TorrentName = Path.GetFileNameWithoutExtension(path), TrackerName = "RuTracker",
            InfoHash = infoHash, PieceLength = 16384, PiecesHash = [1, 2, 3], FileCount = files.Length,
        };
        long offset = 0;
        foreach (var (rel, size) in files)
        {
            t.Contents.Add(new TorrentContent { RelativePath = rel, FileSize = size, OffsetInStream = offset, FirstPieceIndex = (int)(offset / 16384) });
            offset += size;
        }
        return t;
    }

    /// <summary>
    /// Loading an empty database yields the defaults in the first assert. After changed values are
    /// saved and reloaded, they come back, except MinFileSizeBytes, for which the test expects the
    /// default rather than 1000.
    /// </summary>
    [Fact]
    public async Task Settings_default_on_empty_database_and_round_trip()
    {
        var settings = new SettingsService(_db);
        await settings.LoadAsync();
        Assert.Equal((55123, 200, 50, 8, 4194304L, true), (settings.SeedingPort, settings.MaxGlobalConnections,
            settings.MaxConnectionsPerTorrent, settings.UnchokeSlotsLimit, settings.MinFileSizeBytes, settings.IsDarkTheme));
        // Loading also writes a default list of hidden peer columns under the newer key name.
        Assert.Equal("Port,↓ Speed,Downloaded,Dir.,Source,Type,Encr.", await _db.GetSettingAsync("Hidden_Peers"));

        settings.SeedingPort = 6881;
        settings.IsDarkTheme = false;
        settings.FilterVideoOnly = true;
        settings.LastMediaPath = "/media";
        settings.MinFileSizeBytes = 1000;
        await settings.SaveAsync();
        // Both an old-style key and its newer key are present here. The assert below expects
        // loading to leave the newer key's value in place rather than copy the old one over it.
        await _db.SetSettingAsync("HiddenAllPeerColumns", "Port");
        await _db.SetSettingAsync("Hidden_AllPeers", "Client");

        var loaded = new SettingsService(_db);
        await loaded.LoadAsync();
        Assert.Equal((6881, false, true, "/media"), (loaded.SeedingPort, loaded.IsDarkTheme, loaded.FilterVideoOnly, loaded.LastMediaPath));
        Assert.Equal(4194304L, loaded.MinFileSizeBytes);
        Assert.Equal("Client", await _db.GetSettingAsync("Hidden_AllPeers"));
    }

    [Fact]
    public async Task Old_hidden_columns_key_is_migrated()
    {
        // Only the old key exists. LoadAsync is expected to copy its value under Hidden_Peers.
        await _db.SetSettingAsync("HiddenPeerColumns", "Client,Rtt");
        await new SettingsService(_db).LoadAsync();
        Assert.Equal("Client,Rtt", await _db.GetSettingAsync("Hidden_Peers"));
    }

    [Fact]
    public async Task Torrents_media_and_matches_are_saved_and_read_back()
    {
        var torrent = Torrent("/t/Show.torrent", "aa", ("Show/e01.mkv", 40_000), ("Show/e02.mkv", 50_000));
        await _db.SaveTorrentFileAsync(torrent);
        var media = new MediaFile { FilePath = "/m/e02.mkv", FileSize = 50_000, MatchStatus = MatchStatus.New };
        await _db.SaveMediaFileAsync(media);
        media.Sha1_16k = "h16";
        media.Sha1_32m = "h32m";
        media.DateModified = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // Hashes are written by id, so SaveMediaFileAsync must have set media.Id on the object
        // passed to it.
        await _db.UpdateMediaFileHashesAsync(media.Id, media);

        var t = Assert.Single(await _db.GetAllTorrentFilesAsync());
        Assert.Equal((torrent.Id, "aa", "RuTracker", 16384), (t.Id, t.InfoHash, t.TrackerName, t.PieceLength));
        Assert.Equal(new byte[] { 1, 2, 3 }, t.PiecesHash);
        Assert.Equal(["Show/e01.mkv", "Show/e02.mkv"], t.Contents.Select(c => c.RelativePath));
        Assert.Equal((40_000L, 2), (t.Contents[1].OffsetInStream, t.Contents[1].FirstPieceIndex));

        var m = Assert.Single(await _db.GetAllMediaFilesAsync());
        Assert.Equal((media.Id, MatchStatus.New, "h16", "h32m"), (m.Id, m.MatchStatus, m.Sha1_16k, m.Sha1_32m));
        Assert.Equal(media.DateModified, m.DateModified);
        // DateTime equality compares ticks only and ignores Kind, so the previous assert cannot
        // show the value came back marked as UTC; this one does.
        Assert.Equal(DateTimeKind.Utc, m.DateModified!.Value.Kind);

        var content = torrent.Contents[1];
        await _db.ReplaceMatchesAsync([(media.Id, content.Id, torrent.Id)]);
        var match = Assert.Single(await _db.GetMatchesWithTorrentInfoAsync());
        // The match row carries the ids, the torrent's tracker name, the torrent file name with
        // its extension, and the content's file name without its folder.
        Assert.Equal((media.Id, content.Id, torrent.Id, "RuTracker", "Show.torrent", "e02.mkv"), match);

        // Replacing with an empty list leaves no matches at all.
        await _db.ReplaceMatchesAsync([]);
        Assert.Empty(await _db.GetMatchesWithTorrentInfoAsync());
    }

    [Fact]
    public async Task Saving_again_keeps_one_row_and_media_hashes()
    {
        var torrent = Torrent("/t/a.torrent", "aa", ("a.mkv", 10));
        await _db.SaveTorrentFileAsync(torrent);
        // Same path and info hash as the first save, with one file added. The test expects the row
        // to be reused and its contents replaced by the two new ones.
        var again = Torrent("/t/a.torrent", "aa", ("a.mkv", 10), ("b.mkv", 20));
        await _db.SaveTorrentFileAsync(again);
        Assert.Equal(2, Assert.Single(await _db.GetAllTorrentFilesAsync()).Contents.Count);

        var media = new MediaFile { FilePath = "/m/a.mkv", FileSize = 10 };
        await _db.SaveMediaFileAsync(media);
        media.Sha1_16k = "h";
        await _db.UpdateMediaFileHashesAsync(media.Id, media);
        // A rescan creates a new object with no hashes. Saving it is expected to reuse the
        // existing row's id and keep the hash stored earlier.
        var rescanned = new MediaFile { FilePath = "/m/a.mkv", FileSize = 10, MatchStatus = MatchStatus.New };
        await _db.SaveMediaFileAsync(rescanned);
        Assert.Equal(media.Id, rescanned.Id);
        Assert.Equal("h", Assert.Single(await _db.GetAllMediaFilesAsync()).Sha1_16k);
    }

    [Fact]
    public async Task Hash_cache_is_found_by_file_name_and_size()
    {
        var media = new MediaFile { FilePath = "/disk1/film.mkv", FileSize = 123 };
        // Fills all twelve hash slots, indices 0 to 11, so the read-back checks every slot.
        for (var i = 0; i < 12; i++) media.SetHashByIndex(i, $"h{i}");
        await _db.SaveHashCacheAsync(media);

        // The lookup uses the file name only, not the folder, together with the size. A size one
        // byte off or a different name finds nothing.
        var cached = await _db.FindHashCacheAsync("film.mkv", 123);
        Assert.Equal(Enumerable.Range(0, 12).Select(i => $"h{i}"), Enumerable.Range(0, 12).Select(i => cached!.GetHashByIndex(i)));
        Assert.Null(await _db.FindHashCacheAsync("film.mkv", 124));
        Assert.Null(await _db.FindHashCacheAsync("other.mkv", 123));
    }

    [Fact]
    public async Task Match_info_tracker_names_and_upload_totals_are_stored()
    {
        var torrent = Torrent("/t/a.torrent", "abc", ("a.mkv", 10));
        await _db.SaveTorrentFileAsync(torrent);
        var media = new MediaFile { FilePath = "/m/a.mkv", FileSize = 10 };
        await _db.SaveMediaFileAsync(media);

        await _db.UpdateMediaFileMatchInfoAsync(media.Id, MatchStatus.Matched, torrent.Id, "a.mkv", "RuTracker", "a.torrent");
        await _db.UpdateTorrentFileMatchStatusAsync(torrent.Id, MatchStatus.Matched);
        await _db.UpdateContentMatchedPathAsync(torrent.Contents[0].Id, "/m/a.mkv");
        await _db.UpdateTorrentTrackerNameAsync(torrent.Id, "Kinozal");
        // An upload total is stored first by info hash (500), then through the torrent object
        // (700). The read-back expects both BaseUploaded and TotalUploaded to be 700, so the later
        // save wins.
        await _db.SaveUploadStatAsync("abc", 500);
        torrent.TotalUploaded = 700;
        await _db.SaveUploadStatsForTorrentsAsync([torrent]);

        var m = Assert.Single(await _db.GetAllMediaFilesAsync());
        Assert.Equal((MatchStatus.Matched, torrent.Id, "a.mkv", "RuTracker", "a.torrent"),
            (m.MatchStatus, m.MatchedTorrentId, m.OriginalName, m.TrackerName, m.TorrentFileName));
        var t = Assert.Single(await _db.GetAllTorrentFilesAsync());
        Assert.Equal((MatchStatus.Matched, "/m/a.mkv", "Kinozal", 700L, 700L),
            (t.MatchStatus, t.Contents[0].MatchedMediaPath, t.TrackerName, t.BaseUploaded, t.TotalUploaded));
    }

    [Fact]
    public async Task Deletes_remove_rows_and_their_matches()
    {
        var torrent = Torrent("/t/a.torrent", "aa", ("a.mkv", 10));
        await _db.SaveTorrentFileAsync(torrent);
        var m1 = new MediaFile { FilePath = "/m/1.mkv", FileSize = 10 };
        var m2 = new MediaFile { FilePath = "/m/2.mkv", FileSize = 10 };
        await _db.SaveMediaFileAsync(m1);
        await _db.SaveMediaFileAsync(m2);
        await _db.ReplaceMatchesAsync([(m1.Id, torrent.Contents[0].Id, torrent.Id), (m2.Id, torrent.Contents[0].Id, torrent.Id)]);

        // Deleting one media file removes only its own match, leaving the other media file's match
        // to the same content.
        await _db.DeleteMediaFileAsync(m1.Id);
        Assert.Equal(m2.Id, Assert.Single(await _db.GetMatchesWithTorrentInfoAsync()).mediaFileId);
        Assert.Equal(m2.Id, Assert.Single(await _db.GetAllMediaFilesAsync()).Id);

        // Deleting the torrent also removes the remaining match that pointed at its content.
        await _db.DeleteTorrentFileAsync(torrent.Id);
        Assert.Empty(await _db.GetAllTorrentFilesAsync());
        Assert.Empty(await _db.GetMatchesWithTorrentInfoAsync());
    }

    [Fact]
    public async Task Source_folders_are_kept_once_per_path_and_type()
    {
        var media = new SourceFolder { Path = "/downloads", SourceType = SourceType.Media, FileCount = 3 };
        var torrents = new SourceFolder { Path = "/downloads", SourceType = SourceType.Torrent, FileCount = 2 };
        await _db.SaveSourceFolderAsync(torrents);
        await _db.SaveSourceFolderAsync(media);
        // Same path and type as the media folder, with no id set. The expected result has still
        // only two rows: the media row keeps media.Id and takes the new count 5. The list is
        // expected in the order the rows were first saved.
        await _db.SaveSourceFolderAsync(new SourceFolder { Path = "/downloads", SourceType = SourceType.Media, FileCount = 5 });
        var folders = await _db.GetSourceFoldersAsync();
        Assert.Equal([(torrents.Id, SourceType.Torrent, 2), (media.Id, SourceType.Media, 5)],
            folders.Select(f => (f.Id, f.SourceType, f.FileCount)));
    }

    [Fact]
    public async Task Scanned_media_get_their_hashes_back_from_the_cache_only_when_the_first_16k_agree()
    {
        // Two files share the name film.mkv and the size 40 000 but sit in different folders, so
        // both match the cache entry by name and size.
        var dir = Directory.CreateTempSubdirectory("reseeder-hc-").FullName;
        var content = RandomNumberGenerator.GetBytes(40_000);
        var same = Path.Combine(dir, "film.mkv");
        var changed = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "other")).FullName, "film.mkv");
        File.WriteAllBytes(same, content);
        // Flipping byte 10 falls within the first 16384 bytes. The changed file's 16 KiB hash
        // therefore differs from the cached one, while its name and size still match.
        content[10] ^= 0xFF;
        File.WriteAllBytes(changed, content);

        var cached = new MediaFile { FilePath = "/old/film.mkv", FileSize = 40_000 };
        // The cached hash is the lowercase hex SHA-1 of the first 16384 bytes of the unchanged
        // file. The restored hash is expected to equal it.
        cached.Sha1_16k = Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(same).AsSpan(0, 16384))).ToLowerInvariant();
        cached.Sha1_32k = "h32k";
        await _db.SaveHashCacheAsync(cached);
        var scanned = new List<MediaFile>
        {
            new() { FilePath = same, FileSize = 40_000, MatchStatus = MatchStatus.New },
            new() { FilePath = changed, FileSize = 40_000, MatchStatus = MatchStatus.New },
        };
        foreach (var m in scanned) await _db.SaveMediaFileAsync(m);

        // Only the file whose first 16 KiB agree with the cache should get hashes back. It gets
        // every cached hash, including the 32k one that was never computed from the file. The
        // database row is updated with the file's own last write time, and the changed file stays
        // without hashes.
        var restored = await new FileHashService(new LogService(), _db).RestoreHashesFromCacheAsync(scanned);

        Assert.Equal(1, restored);
        Assert.Equal((cached.Sha1_16k, "h32k"), (scanned[0].Sha1_16k, scanned[0].Sha1_32k));
        Assert.False(scanned[1].HasHashes);
        var stored = (await _db.GetAllMediaFilesAsync()).ToDictionary(m => m.FilePath);
        Assert.Equal("h32k", stored[same].Sha1_32k);
        Assert.Equal(File.GetLastWriteTimeUtc(same), stored[same].DateModified);
        Assert.Null(stored[changed].Sha1_16k);
    }
}
