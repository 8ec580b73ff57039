using ReSeeder.Models;

namespace ReSeeder.Services.Data;

// SCAFFOLD: signatures only — every body must be written for real.
public sealed class DatabaseService : IDisposable
{
    public Task InitializeAsync() => throw new NotImplementedException();

    // settings
    public Task<string?> GetSettingAsync(string key) => throw new NotImplementedException();
    public Task SetSettingAsync(string key, string value) => throw new NotImplementedException();

    // source folders
    public Task<List<SourceFolder>> GetSourceFoldersAsync() => throw new NotImplementedException();
    /// <summary>Inserts the folder (unique by Path) or updates its counts; sets folder.Id.</summary>
    public Task SaveSourceFolderAsync(SourceFolder folder) => throw new NotImplementedException();

    // torrents
    /// <summary>Inserts or replaces (unique by FilePath) the torrent with its contents; sets torrent.Id, content.Id and content.TorrentId.</summary>
    public Task SaveTorrentFileAsync(TorrentFile torrent) => throw new NotImplementedException();
    /// <summary>All torrents with contents (ordered by offset), pieces, match status, and BaseUploaded/TotalUploaded from the upload totals.</summary>
    public Task<List<TorrentFile>> GetAllTorrentFilesAsync() => throw new NotImplementedException();
    public Task UpdateTorrentFileMatchStatusAsync(long torrentId, MatchStatus status) => throw new NotImplementedException();
    public Task UpdateContentMatchedPathAsync(long contentId, string? matchedMediaPath) => throw new NotImplementedException();
    public Task UpdateTorrentTrackerNameAsync(long torrentId, string trackerName) => throw new NotImplementedException();
    /// <summary>Deletes the torrent, its contents and its matches.</summary>
    public Task DeleteTorrentFileAsync(long torrentId) => throw new NotImplementedException();

    // media files
    /// <summary>Inserts the media file (unique by FilePath; an existing row keeps its hashes and match info); sets media.Id.</summary>
    public Task SaveMediaFileAsync(MediaFile media) => throw new NotImplementedException();
    /// <summary>All media files with their 12 hashes, DateModified, match info.</summary>
    public Task<List<MediaFile>> GetAllMediaFilesAsync() => throw new NotImplementedException();
    public Task UpdateMediaFileHashesAsync(long mediaId, MediaFile media) => throw new NotImplementedException();
    public Task UpdateMediaFileMatchInfoAsync(long mediaId, MatchStatus status, long? matchedTorrentId, string? originalName, string? trackerName, string? torrentFileName) => throw new NotImplementedException();
    public Task UpdateMediaTrackerNameAsync(long mediaId, string trackerName) => throw new NotImplementedException();
    /// <summary>Deletes the media file and its matches.</summary>
    public Task DeleteMediaFileAsync(long mediaId) => throw new NotImplementedException();

    // hash cache (by file name + size)
    public Task<MediaFile?> FindHashCacheAsync(string fileName, long fileSize) => throw new NotImplementedException();
    public Task SaveHashCacheAsync(MediaFile media) => throw new NotImplementedException();

    // matches
    /// <summary>Replaces all stored matches of the given source ("local") with these.</summary>
    public Task ReplaceMatchesAsync(IReadOnlyCollection<(long mediaFileId, long contentId, long torrentFileId)> matches, string source = "local") => throw new NotImplementedException();
    public Task<List<(long mediaFileId, long contentId, long torrentFileId, string? trackerName, string? torrentFileName, string? originalName)>> GetMatchesWithTorrentInfoAsync() => throw new NotImplementedException();

    // upload totals (by info hash)
    public Task SaveUploadStatAsync(string? infoHash, long totalUploaded) => throw new NotImplementedException();
    public Task SaveUploadStatsForTorrentsAsync(IEnumerable<TorrentFile> torrents) => throw new NotImplementedException();

    // tracker authorizations
    public Task<List<TrackerAuthRecord>> GetAllAuthorizedTrackersAsync() => throw new NotImplementedException();
    public Task<List<TrackerAuthRecord>> GetTrackerAuthByNameAsync(string trackerName) => throw new NotImplementedException();
    public Task DeleteTrackerAuthAsync(long id) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
