using System.Globalization;
using Microsoft.Data.Sqlite;
using ReSeeder.Models;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services.Data;

public sealed class DatabaseService : IDisposable
{
    /// <summary>
    /// All hash SQL fragments follow the order of MediaFile.Sha1FieldNames. ReadHashes and
    /// AddHashParameters map column i to hash index i, so the array order is the column order.
    /// </summary>
    private static readonly string HashColumns = string.Join(", ", MediaFile.Sha1FieldNames);
    private static readonly string HashParams = string.Join(", ", MediaFile.Sha1FieldNames.Select(n => "@" + n));
    private static readonly string HashUpdates = string.Join(", ", MediaFile.Sha1FieldNames.Select(n => $"{n} = @{n}"));
    private static readonly string HashExcluded = string.Join(", ", MediaFile.Sha1FieldNames.Select(n => $"{n} = excluded.{n}"));

    private readonly string _connectionString;

    /// <summary>
    /// The database file sits next to the executable, so that directory must be writable. Pooling
    /// keeps connections open until Dispose clears the pools.
    /// </summary>
    public DatabaseService()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReSeeder.db");
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
        }.ToString();
    }

    public async Task InitializeAsync()
    {
        await using var conn = await OpenAsync();
        // WAL mode is stored in the database file itself. It lets readers continue while another
        // connection writes.
        await using (var wal = Command(conn, "PRAGMA journal_mode=WAL;"))
            await wal.ExecuteNonQueryAsync();

        // Every table uses IF NOT EXISTS, so an existing database keeps its old columns. A column
        // added here, or a renamed hash field, never reaches a database created earlier.
        var hashDefs = string.Join(", ", MediaFile.Sha1FieldNames.Select(n => n + " TEXT"));
        var sql = $"""
            CREATE TABLE IF NOT EXISTS settings (
                key TEXT PRIMARY KEY,
                value TEXT);
            CREATE TABLE IF NOT EXISTS source_folders (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                path TEXT NOT NULL,
                source_type INTEGER NOT NULL,
                file_count INTEGER NOT NULL DEFAULT 0,
                indexed_file_count INTEGER NOT NULL DEFAULT 0,
                total_size INTEGER NOT NULL DEFAULT 0,
                added_at TEXT,
                UNIQUE (path, source_type));
            CREATE TABLE IF NOT EXISTS torrent_files (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                file_path TEXT NOT NULL UNIQUE,
                torrent_name TEXT,
                tracker_url TEXT,
                tracker_name TEXT,
                passkey TEXT,
                passkey_status INTEGER NOT NULL DEFAULT 0,
                file_count INTEGER NOT NULL DEFAULT 0,
                total_size INTEGER NOT NULL DEFAULT 0,
                piece_length INTEGER NOT NULL DEFAULT 0,
                pieces BLOB,
                info_hash TEXT,
                match_status INTEGER NOT NULL DEFAULT 0,
                parsed_at TEXT);
            CREATE TABLE IF NOT EXISTS torrent_contents (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                torrent_id INTEGER NOT NULL,
                relative_path TEXT NOT NULL,
                file_size INTEGER NOT NULL,
                offset_in_stream INTEGER NOT NULL,
                first_piece_index INTEGER NOT NULL,
                first_piece_offset INTEGER NOT NULL,
                matched_media_path TEXT,
                do_not_download INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS ix_torrent_contents_torrent ON torrent_contents(torrent_id);
            CREATE TABLE IF NOT EXISTS media_files (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                file_path TEXT NOT NULL UNIQUE,
                file_size INTEGER NOT NULL,
                date_modified TEXT,
                {hashDefs},
                match_status INTEGER NOT NULL DEFAULT 0,
                matched_torrent_id INTEGER,
                original_name TEXT,
                tracker_name TEXT,
                torrent_file_name TEXT,
                last_scanned TEXT);
            CREATE TABLE IF NOT EXISTS hash_cache (
                file_name TEXT NOT NULL,
                file_size INTEGER NOT NULL,
                {hashDefs},
                PRIMARY KEY (file_name, file_size));
            CREATE TABLE IF NOT EXISTS matches (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                media_id INTEGER NOT NULL,
                content_id INTEGER NOT NULL,
                torrent_file_id INTEGER NOT NULL,
                source TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_matches_source ON matches(source);
            CREATE INDEX IF NOT EXISTS ix_matches_media ON matches(media_id);
            CREATE INDEX IF NOT EXISTS ix_matches_torrent ON matches(torrent_file_id);
            CREATE TABLE IF NOT EXISTS upload_stats (
                info_hash TEXT PRIMARY KEY,
                total_uploaded INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS tracker_auth (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                tracker_id TEXT NOT NULL,
                tracker_name TEXT NOT NULL,
                auth_method TEXT NOT NULL,
                credentials TEXT,
                auth_status INTEGER NOT NULL DEFAULT 0,
                auth_date TEXT,
                user_info TEXT);
            """;
        // One command carries every statement; Microsoft.Data.Sqlite runs them in sequence.
        await using var cmd = Command(conn, sql);
        await cmd.ExecuteNonQueryAsync();
        DebugLog.Write($"Database ready: {conn.DataSource}");
    }

    // settings
    public async Task<string?> GetSettingAsync(string key)
    {
        await using var conn = await OpenAsync();
        await using var cmd = Command(conn, "SELECT value FROM settings WHERE key = @key", ("@key", key));
        // A missing row and a NULL value both come back as null.
        return await cmd.ExecuteScalarAsync() is string value ? value : null;
    }

    public Task SetSettingAsync(string key, string value) =>
        ExecuteAsync("INSERT INTO settings (key, value) VALUES (@key, @value) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@key", key), ("@value", value));

    // source folders
    public Task<List<SourceFolder>> GetSourceFoldersAsync() =>
        QueryAsync("SELECT id, path, source_type, file_count, indexed_file_count, total_size, added_at FROM source_folders ORDER BY id",
            r => new SourceFolder
            {
                Id = r.GetInt64(0),
                Path = r.GetString(1),
                SourceType = (SourceType)r.GetInt32(2),
                FileCount = r.GetInt32(3),
                IndexedFileCount = r.GetInt32(4),
                TotalSize = r.GetInt64(5),
                AddedAt = GetDate(r, 6),
            });

    /// <summary>Inserts the folder (unique by Path and SourceType) or updates its counts; sets folder.Id.</summary>
    public async Task SaveSourceFolderAsync(SourceFolder folder)
    {
        await using var conn = await OpenAsync();
        // On conflict only the counts change; path, type and added_at keep their first values.
        // RETURNING hands back the existing id and original added_at, so @added takes effect only
        // on first insert.
        await using var cmd = Command(conn, """
            INSERT INTO source_folders (path, source_type, file_count, indexed_file_count, total_size, added_at)
            VALUES (@path, @type, @count, @indexed, @size, @added)
            ON CONFLICT(path, source_type) DO UPDATE SET
                file_count = excluded.file_count,
                indexed_file_count = excluded.indexed_file_count, total_size = excluded.total_size
            RETURNING id, added_at
            """,
            ("@path", folder.Path), ("@type", (int)folder.SourceType), ("@count", folder.FileCount),
            ("@indexed", folder.IndexedFileCount), ("@size", folder.TotalSize), ("@added", DateText(folder.AddedAt ?? DateTime.Now)));
        await using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            folder.Id = r.GetInt64(0);
            folder.AddedAt = GetDate(r, 1);
        }
    }

    // torrents
    /// <summary>Inserts or replaces (unique by FilePath) the torrent with its contents; sets torrent.Id, content.Id and content.TorrentId.</summary>
    public async Task SaveTorrentFileAsync(TorrentFile torrent)
    {
        await using var conn = await OpenAsync();
        // The upsert, the clearing of old rows and the reinsert commit together. If any step
        // throws, disposing the uncommitted transaction rolls back and the previous contents stay.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        await using (var cmd = Command(conn, """
            INSERT INTO torrent_files (file_path, torrent_name, tracker_url, tracker_name, passkey, passkey_status,
                file_count, total_size, piece_length, pieces, info_hash, match_status, parsed_at)
            VALUES (@path, @name, @url, @tracker, @passkey, @passkeyStatus,
                @count, @size, @pieceLength, @pieces, @infoHash, @status, @parsed)
            ON CONFLICT(file_path) DO UPDATE SET
                torrent_name = excluded.torrent_name, tracker_url = excluded.tracker_url, tracker_name = excluded.tracker_name,
                passkey = excluded.passkey, passkey_status = excluded.passkey_status, file_count = excluded.file_count,
                total_size = excluded.total_size, piece_length = excluded.piece_length, pieces = excluded.pieces,
                info_hash = excluded.info_hash, match_status = excluded.match_status, parsed_at = excluded.parsed_at
            RETURNING id
            """,
            ("@path", torrent.FilePath), ("@name", torrent.TorrentName), ("@url", torrent.TrackerUrl),
            ("@tracker", torrent.TrackerName), ("@passkey", torrent.Passkey), ("@passkeyStatus", (int)torrent.PasskeyStatus),
            ("@count", torrent.FileCount), ("@size", torrent.TotalSize), ("@pieceLength", torrent.PieceLength),
            ("@pieces", torrent.PiecesHash), ("@infoHash", torrent.InfoHash), ("@status", (int)torrent.MatchStatus),
            ("@parsed", DateText(torrent.ParsedAt))))
        {
            // On conflict the row is updated in place, so RETURNING gives the same id as before.
            // SQLite integers arrive as Int64, hence the cast to long.
            torrent.Id = (long)(await cmd.ExecuteScalarAsync())!;
        }

        // Contents are rebuilt with new ids, so matches pointing at the old content ids are
        // removed first. Otherwise they would reference rows that no longer exist.
        await using (var cmd = Command(conn, """
            DELETE FROM matches WHERE torrent_file_id = @id;
            DELETE FROM torrent_contents WHERE torrent_id = @id;
            """, ("@id", torrent.Id)))
        {
            await cmd.ExecuteNonQueryAsync();
        }

        // One command is reused for every content; SetParameters overwrites the parameter values
        // on each pass.
        await using (var cmd = Command(conn, """
            INSERT INTO torrent_contents (torrent_id, relative_path, file_size, offset_in_stream, first_piece_index,
                first_piece_offset, matched_media_path, do_not_download)
            VALUES (@torrentId, @path, @size, @offset, @pieceIndex, @pieceOffset, @matched, @skip)
            RETURNING id
            """))
        {
            foreach (var content in torrent.Contents)
            {
                SetParameters(cmd, ("@torrentId", torrent.Id), ("@path", content.RelativePath), ("@size", content.FileSize),
                    ("@offset", content.OffsetInStream), ("@pieceIndex", content.FirstPieceIndex),
                    ("@pieceOffset", content.FirstPieceOffset), ("@matched", content.MatchedMediaPath), ("@skip", content.DoNotDownload));
                // Ids are written back so the caller's objects line up with the stored rows, for
                // example when building matches.
                content.Id = (long)(await cmd.ExecuteScalarAsync())!;
                content.TorrentId = torrent.Id;
            }
        }

        await tx.CommitAsync();
    }

    /// <summary>All torrents with contents (ordered by offset), pieces, match status, and BaseUploaded/TotalUploaded from the upload totals.</summary>
    public async Task<List<TorrentFile>> GetAllTorrentFilesAsync()
    {
        // The LEFT JOIN keeps torrents without an upload row, with their total read as 0. Torrents
        // sharing an info hash read the same total.
        var torrents = await QueryAsync("""
            SELECT t.id, t.file_path, t.torrent_name, t.tracker_url, t.tracker_name, t.passkey, t.passkey_status,
                t.file_count, t.total_size, t.piece_length, t.pieces, t.info_hash, t.match_status, t.parsed_at,
                COALESCE(u.total_uploaded, 0)
            FROM torrent_files t LEFT JOIN upload_stats u ON u.info_hash = t.info_hash
            ORDER BY t.id
            """,
            r => new TorrentFile
            {
                Id = r.GetInt64(0),
                FilePath = r.GetString(1),
                TorrentName = GetText(r, 2),
                TrackerUrl = GetText(r, 3),
                TrackerName = GetText(r, 4),
                Passkey = GetText(r, 5),
                PasskeyStatus = (PasskeyStatus)r.GetInt32(6),
                FileCount = r.GetInt32(7),
                TotalSize = r.GetInt64(8),
                PieceLength = r.GetInt32(9),
                PiecesHash = r.IsDBNull(10) ? null : (byte[])r.GetValue(10),
                InfoHash = GetText(r, 11),
                MatchStatus = (MatchStatus)r.GetInt32(12),
                ParsedAt = GetDate(r, 13),
                BaseUploaded = r.GetInt64(14),
                TotalUploaded = r.GetInt64(14),
            });

        // Ids are primary keys, so ToDictionary cannot meet duplicates. Contents whose torrent row
        // is gone are skipped.
        var byId = torrents.ToDictionary(t => t.Id);
        // Sorting by torrent, then offset, then id leaves each Contents list in stream order, with
        // ties kept in insertion order.
        var contents = await QueryAsync("""
            SELECT id, torrent_id, relative_path, file_size, offset_in_stream, first_piece_index, first_piece_offset,
                matched_media_path, do_not_download
            FROM torrent_contents ORDER BY torrent_id, offset_in_stream, id
            """,
            r => new TorrentContent
            {
                Id = r.GetInt64(0),
                TorrentId = r.GetInt64(1),
                RelativePath = r.GetString(2),
                FileSize = r.GetInt64(3),
                OffsetInStream = r.GetInt64(4),
                FirstPieceIndex = r.GetInt32(5),
                FirstPieceOffset = r.GetInt64(6),
                MatchedMediaPath = GetText(r, 7),
                DoNotDownload = r.GetBoolean(8),
            });
        foreach (var content in contents)
        {
            if (byId.TryGetValue(content.TorrentId, out var torrent))
                torrent.Contents.Add(content);
        }
        return torrents;
    }

    public Task UpdateTorrentFileMatchStatusAsync(long torrentId, MatchStatus status) =>
        ExecuteAsync("UPDATE torrent_files SET match_status = @status WHERE id = @id", ("@status", (int)status), ("@id", torrentId));

    public Task UpdateContentMatchedPathAsync(long contentId, string? matchedMediaPath) =>
        ExecuteAsync("UPDATE torrent_contents SET matched_media_path = @path WHERE id = @id", ("@path", matchedMediaPath), ("@id", contentId));

    public Task UpdateTorrentTrackerNameAsync(long torrentId, string trackerName) =>
        ExecuteAsync("UPDATE torrent_files SET tracker_name = @name WHERE id = @id", ("@name", trackerName), ("@id", torrentId));

    /// <summary>Deletes the torrent, its contents and its matches.</summary>
    public Task DeleteTorrentFileAsync(long torrentId) =>
        InTransactionAsync("""
            DELETE FROM matches WHERE torrent_file_id = @id;
            DELETE FROM torrent_contents WHERE torrent_id = @id;
            DELETE FROM torrent_files WHERE id = @id;
            """, ("@id", torrentId));

    // media files
    /// <summary>Inserts the media file (unique by FilePath; an existing row keeps its hashes and match info); sets media.Id.</summary>
    public async Task SaveMediaFileAsync(MediaFile media)
    {
        await using var conn = await OpenAsync();
        // On conflict only file_size is updated. Hashes, match info, dates and last_scanned of an
        // existing row are kept, and RETURNING still yields its id.
        await using var cmd = Command(conn, $"""
            INSERT INTO media_files (file_path, file_size, date_modified, {HashColumns}, match_status, matched_torrent_id,
                original_name, tracker_name, torrent_file_name, last_scanned)
            VALUES (@path, @size, @modified, {HashParams}, @status, @torrentId, @original, @tracker, @torrentFile, @scanned)
            ON CONFLICT(file_path) DO UPDATE SET file_size = excluded.file_size
            RETURNING id
            """,
            ("@path", media.FilePath), ("@size", media.FileSize), ("@modified", DateText(media.DateModified)),
            ("@status", (int)media.MatchStatus), ("@torrentId", media.MatchedTorrentId), ("@original", media.OriginalName),
            ("@tracker", media.TrackerName), ("@torrentFile", media.TorrentFileName), ("@scanned", DateText(media.LastScanned)));
        // Hash parameters are added after Command because their names come from Sha1FieldNames
        // rather than the fixed list.
        AddHashParameters(cmd, media);
        media.Id = (long)(await cmd.ExecuteScalarAsync())!;
    }

    /// <summary>All media files with their 12 hashes, DateModified, match info.</summary>
    public Task<List<MediaFile>> GetAllMediaFilesAsync() =>
        QueryAsync($"""
            SELECT id, file_path, file_size, date_modified, match_status, matched_torrent_id, original_name,
                tracker_name, torrent_file_name, last_scanned, {HashColumns}
            FROM media_files ORDER BY id
            """,
            r =>
            {
                // Hash columns come last in the SELECT, so ReadHashes starts at index 10.
                var media = new MediaFile
                {
                    Id = r.GetInt64(0),
                    FilePath = r.GetString(1),
                    FileSize = r.GetInt64(2),
                    DateModified = GetDate(r, 3),
                    MatchStatus = (MatchStatus)r.GetInt32(4),
                    MatchedTorrentId = r.IsDBNull(5) ? null : r.GetInt64(5),
                    OriginalName = GetText(r, 6),
                    TrackerName = GetText(r, 7),
                    TorrentFileName = GetText(r, 8),
                    LastScanned = GetDate(r, 9),
                };
                ReadHashes(r, 10, media);
                return media;
            });

    public async Task UpdateMediaFileHashesAsync(long mediaId, MediaFile media)
    {
        await using var conn = await OpenAsync();
        // date_modified is written in the same statement as the hashes, so both change together.
        await using var cmd = Command(conn, $"UPDATE media_files SET {HashUpdates}, date_modified = @modified WHERE id = @id",
            ("@modified", DateText(media.DateModified)), ("@id", mediaId));
        AddHashParameters(cmd, media);
        await cmd.ExecuteNonQueryAsync();
    }

    public Task UpdateMediaFileMatchInfoAsync(long mediaId, MatchStatus status, long? matchedTorrentId, string? originalName, string? trackerName, string? torrentFileName) =>
        ExecuteAsync("""
            UPDATE media_files SET match_status = @status, matched_torrent_id = @torrentId, original_name = @original,
                tracker_name = @tracker, torrent_file_name = @torrentFile
            WHERE id = @id
            """,
            ("@status", (int)status), ("@torrentId", matchedTorrentId), ("@original", originalName),
            ("@tracker", trackerName), ("@torrentFile", torrentFileName), ("@id", mediaId));

    public Task UpdateMediaTrackerNameAsync(long mediaId, string trackerName) =>
        ExecuteAsync("UPDATE media_files SET tracker_name = @name WHERE id = @id", ("@name", trackerName), ("@id", mediaId));

    /// <summary>Deletes the media file and its matches.</summary>
    public Task DeleteMediaFileAsync(long mediaId) =>
        InTransactionAsync("""
            DELETE FROM matches WHERE media_id = @id;
            DELETE FROM media_files WHERE id = @id;
            """, ("@id", mediaId));

    // hash cache (by file name + size)
    public async Task<MediaFile?> FindHashCacheAsync(string fileName, long fileSize)
    {
        // The cache key is file name plus size, not full path, so same-named files of equal size
        // in different folders share one entry. The returned object's FilePath is only the bare
        // name. When no row exists the result is null.
        var found = await QueryAsync($"SELECT {HashColumns} FROM hash_cache WHERE file_name = @name AND file_size = @size",
            r =>
            {
                var media = new MediaFile { FilePath = fileName, FileSize = fileSize };
                ReadHashes(r, 0, media);
                return media;
            },
            ("@name", fileName), ("@size", fileSize));
        return found.FirstOrDefault();
    }

    public async Task SaveHashCacheAsync(MediaFile media)
    {
        await using var conn = await OpenAsync();
        // The stored key is Path.GetFileName(media.FilePath), so lookups must pass a bare file
        // name. An existing entry has all its hashes overwritten.
        await using var cmd = Command(conn, $"""
            INSERT INTO hash_cache (file_name, file_size, {HashColumns}) VALUES (@name, @size, {HashParams})
            ON CONFLICT(file_name, file_size) DO UPDATE SET {HashExcluded}
            """,
            ("@name", Path.GetFileName(media.FilePath)), ("@size", media.FileSize));
        AddHashParameters(cmd, media);
        await cmd.ExecuteNonQueryAsync();
    }

    // matches
    /// <summary>Replaces all stored matches of the given source ("local") with these.</summary>
    public async Task ReplaceMatchesAsync(IReadOnlyCollection<(long mediaFileId, long contentId, long torrentFileId)> matches, string source = "local")
    {
        // Only rows of this source are deleted; other sources are left alone. An empty collection
        // clears the source entirely. Delete and inserts commit together.
        await using var conn = await OpenAsync();
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();
        await using (var cmd = Command(conn, "DELETE FROM matches WHERE source = @source", ("@source", source)))
            await cmd.ExecuteNonQueryAsync();

        await using (var cmd = Command(conn, """
            INSERT INTO matches (media_id, content_id, torrent_file_id, source) VALUES (@media, @content, @torrent, @source)
            """))
        {
            foreach (var (mediaFileId, contentId, torrentFileId) in matches)
            {
                SetParameters(cmd, ("@media", mediaFileId), ("@content", contentId), ("@torrent", torrentFileId), ("@source", source));
                await cmd.ExecuteNonQueryAsync();
            }
        }
        await tx.CommitAsync();
    }

    /// <summary>
    /// Inner joins drop matches whose media, content or torrent row is missing. They also drop
    /// matches whose content belongs to a different torrent than torrent_file_id. The last two
    /// values are reduced to file names.
    /// </summary>
    public Task<List<(long mediaFileId, long contentId, long torrentFileId, string? trackerName, string? torrentFileName, string? originalName)>> GetMatchesWithTorrentInfoAsync() =>
        QueryAsync("""
            SELECT m.media_id, m.content_id, m.torrent_file_id, t.tracker_name, t.file_path, c.relative_path
            FROM matches m
            JOIN media_files mf ON mf.id = m.media_id
            JOIN torrent_contents c ON c.id = m.content_id
            JOIN torrent_files t ON t.id = m.torrent_file_id AND t.id = c.torrent_id
            ORDER BY m.id
            """,
            r => (r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), GetText(r, 3),
                (string?)Path.GetFileName(r.GetString(4)), (string?)Path.GetFileName(r.GetString(5))));

    // upload totals (by info hash)
    public Task SaveUploadStatAsync(string? infoHash, long totalUploaded)
    {
        // A null or empty hash has no row to key on, so nothing is written.
        if (string.IsNullOrEmpty(infoHash)) return Task.CompletedTask;
        return ExecuteAsync("""
            INSERT INTO upload_stats (info_hash, total_uploaded) VALUES (@hash, @total)
            ON CONFLICT(info_hash) DO UPDATE SET total_uploaded = excluded.total_uploaded
            """, ("@hash", infoHash), ("@total", totalUploaded));
    }

    public async Task SaveUploadStatsForTorrentsAsync(IEnumerable<TorrentFile> torrents)
    {
        // Torrents with zero upload are skipped, so a zero never overwrites a stored total. If two
        // torrents share a hash, the one written last wins.
        var stats = torrents
            .Where(t => !string.IsNullOrEmpty(t.InfoHash) && t.TotalUploaded > 0)
            .Select(t => (hash: t.InfoHash!, total: t.TotalUploaded))
            .ToList();
        if (stats.Count == 0) return;

        await using var conn = await OpenAsync();
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();
        await using (var cmd = Command(conn, """
            INSERT INTO upload_stats (info_hash, total_uploaded) VALUES (@hash, @total)
            ON CONFLICT(info_hash) DO UPDATE SET total_uploaded = excluded.total_uploaded
            """))
        {
            foreach (var (hash, total) in stats)
            {
                SetParameters(cmd, ("@hash", hash), ("@total", total));
                await cmd.ExecuteNonQueryAsync();
            }
        }
        await tx.CommitAsync();
    }

    // tracker authorizations
    public Task<List<TrackerAuthRecord>> GetAllAuthorizedTrackersAsync() =>
        QueryAsync("""
            SELECT id, tracker_id, tracker_name, auth_method, credentials, auth_status, auth_date, user_info
            FROM tracker_auth WHERE auth_status = 1 ORDER BY id
            """, ReadTrackerAuth);

    public async Task<List<TrackerAuthRecord>> GetTrackerAuthByNameAsync(string trackerName)
    {
        // Names are compared in memory, ignoring case. SQLite's default "=" would compare
        // case-sensitively.
        var all = await QueryAsync("""
            SELECT id, tracker_id, tracker_name, auth_method, credentials, auth_status, auth_date, user_info
            FROM tracker_auth ORDER BY id
            """, ReadTrackerAuth);
        return all.Where(a => string.Equals(a.TrackerName, trackerName, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public Task DeleteTrackerAuthAsync(long id) =>
        ExecuteAsync("DELETE FROM tracker_auth WHERE id = @id", ("@id", id));

    /// <summary>
    /// ClearAllPools closes pooled connections of every SqliteConnection in the process, not only
    /// this instance's, and releases the database files.
    /// </summary>
    public void Dispose() => SqliteConnection.ClearAllPools();

    private async Task<SqliteConnection> OpenAsync()
    {
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        // synchronous is a per-connection setting, so it is applied on every open. With WAL,
        // NORMAL keeps the file consistent but can lose the latest commits on power loss.
        await using var cmd = Command(conn, "PRAGMA synchronous=NORMAL;");
        await cmd.ExecuteNonQueryAsync();
        return conn;
    }

    private static SqliteCommand Command(SqliteConnection conn, string sql, params (string name, object? value)[] parameters)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        SetParameters(cmd, parameters);
        return cmd;
    }

    /// <summary>
    /// Parameters are matched by name, so a reused command gets its values replaced instead of
    /// duplicated. A null becomes DBNull, which binds SQL NULL.
    /// </summary>
    private static void SetParameters(SqliteCommand cmd, params (string name, object? value)[] parameters)
    {
        foreach (var (name, value) in parameters)
        {
            if (cmd.Parameters.Contains(name))
                cmd.Parameters[name].Value = value ?? DBNull.Value;
            else
                cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
    }

    private async Task ExecuteAsync(string sql, params (string name, object? value)[] parameters)
    {
        await using var conn = await OpenAsync();
        await using var cmd = Command(conn, sql, parameters);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task InTransactionAsync(string sql, params (string name, object? value)[] parameters)
    {
        await using var conn = await OpenAsync();
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();
        await using (var cmd = Command(conn, sql, parameters))
            await cmd.ExecuteNonQueryAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// The connection stays open until every row has been mapped; map must not keep the reader.
    /// </summary>
    private async Task<List<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> map, params (string name, object? value)[] parameters)
    {
        await using var conn = await OpenAsync();
        await using var cmd = Command(conn, sql, parameters);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<T>();
        while (await r.ReadAsync())
            list.Add(map(r));
        return list;
    }

    private static void AddHashParameters(SqliteCommand cmd, MediaFile media)
    {
        for (int i = 0; i < MediaFile.Sha1FieldNames.Length; i++)
            SetParameters(cmd, ("@" + MediaFile.Sha1FieldNames[i], media.GetHashByIndex(i)));
    }

    private static void ReadHashes(SqliteDataReader r, int first, MediaFile media)
    {
        for (int i = 0; i < MediaFile.Sha1FieldNames.Length; i++)
            media.SetHashByIndex(i, GetText(r, first + i));
    }

    private static TrackerAuthRecord ReadTrackerAuth(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        TrackerId = r.GetString(1),
        TrackerName = r.GetString(2),
        AuthMethod = r.GetString(3),
        Credentials = GetText(r, 4),
        AuthStatus = r.GetInt32(5),
        AuthDate = GetText(r, 6),
        UserInfo = GetText(r, 7),
    };

    private static string? GetText(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    private static DateTime? GetDate(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : DateTime.Parse(r.GetString(i), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Round-trip format keeps full precision and the offset or Z suffix. Null stays null and is
    /// stored as SQL NULL.
    /// </summary>
    private static string? DateText(DateTime? value) => value?.ToString("o", CultureInfo.InvariantCulture);
}
