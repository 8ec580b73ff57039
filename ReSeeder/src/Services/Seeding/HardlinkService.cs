/*
 * Mirrors a torrent's matched media files as hardlinks under a hidden .ReSeeder folder at the root
 * of the media's drive, in a subfolder named by the info hash and laid out by each content's
 * relative path. CreateForTorrent keeps only drive-letter paths, ensures the root folder, then
 * links each file that sits on the same volume as the first local match and stays inside the hash
 * folder, logging the counts. Removal either deletes one hash folder on a known drive, sweeps
 * every ready fixed drive when no media path is known, or deletes a single link and drops the hash
 * folder once it is empty. Links are made through the Win32 CreateHardLink call, so the code
 * depends on Windows.
 */
using System.IO;
using System.Runtime.InteropServices;
using ReSeeder.Models;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services.Seeding;

public class HardlinkService
{
    private readonly LogService _log;
    /// <summary>
    /// Shared by creation and every removal path; renaming it leaves links already on disk where
    /// none of the removal methods look.
    /// </summary>
    private const string RootFolder = ".ReSeeder";

    public HardlinkService(LogService log) => _log = log;

    /// <summary>
    /// SetLastError = true is what lets Marshal.GetLastWin32Error read the failure code after a
    /// false return; the first argument is the new link, the second the existing file.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, nint lpSecurityAttributes);

    // Cria hardlinks dos arquivos matched do torrent em %drive%:\.ReSeeder\{hash}\
    // Retorna quantidade de sucessos
    public int CreateForTorrent(TorrentFile torrent)
    {
        // The hash names the target folder, so without it nothing is linked and the skip only
        // reaches the debug log.
        if (string.IsNullOrEmpty(torrent.InfoHash))
        {
            DebugLog.Write($"[HARDLINK] Skip: no InfoHash for {torrent.FileName}");
            return 0;
        }

        var matched = torrent.Contents.Where(c => c.IsMatched).ToList();
        DebugLog.Write($"[HARDLINK] CreateForTorrent {torrent.TorrentName ?? torrent.FileName}: {matched.Count} matched of {torrent.Contents.Count} total");
        if (matched.Count == 0) return 0;

        // UNC paths and paths without a drive letter are not linked; their count is reported in
        // the summary as skipped.
        var localFiles = matched.Where(c => IsLocalPath(c.MatchedMediaPath)).ToList();
        var networkSkipped = matched.Count - localFiles.Count;

        if (localFiles.Count == 0)
        {
            if (networkSkipped > 0)
                _log.Info(LocalizationService.T("Log.HardlinksNetworkSkipped", torrent.TorrentName ?? torrent.FileName, networkSkipped));
            return 0;
        }

        // The first local file picks the volume: with it on D:\ the target is D:\.ReSeeder\{hash},
        // and matches on E:\ are later counted as skipped.
        var drive = Path.GetPathRoot(localFiles.First().MatchedMediaPath)!;
        var baseDir = Path.Combine(drive, RootFolder, torrent.InfoHash!);

        int succeeded;
        int existing = 0;
        int errors = 0;
        int skipped = 0;

        // If the root folder cannot be created, the whole torrent is abandoned with a warning
        // before any link is attempted.
        try
        {
            EnsureRootFolder(drive);
        }
        catch (UnauthorizedAccessException)
        {
            _log.Warn(LocalizationService.T("Log.HardlinksNoPermission", torrent.TorrentName ?? torrent.FileName, drive));
            return 0;
        }
        catch (IOException ex)
        {
            _log.Warn(LocalizationService.T("Log.HardlinksDirError", torrent.TorrentName ?? torrent.FileName, ex.Message));
            return 0;
        }

        succeeded = 0;
        foreach (var content in localFiles)
        {
            var mediaPath = content.MatchedMediaPath;

            // Hardlinks só funcionam dentro do mesmo volume
            var mediaDrive = Path.GetPathRoot(mediaPath);
            if (!string.Equals(mediaDrive, drive, StringComparison.OrdinalIgnoreCase))
            {
                skipped++;
                continue;
            }

            // A RelativePath with ".." segments or a rooted path would point outside baseDir; such
            // entries are counted as skipped instead of linked.
            var linkPath = Path.Combine(baseDir, content.RelativePath);
            if (!IsInsideFolder(baseDir, linkPath))
            {
                skipped++;
                continue;
            }

            // Existing files are left untouched and not counted as successes, so a repeat run can
            // return 0.
            if (File.Exists(linkPath))
            {
                existing++;
                continue;  // mantém o hardlink existente
            }

            var linkDir = Path.GetDirectoryName(linkPath)!;

            try
            {
                if (!Directory.Exists(linkDir)) Directory.CreateDirectory(linkDir);

                // CreateHardLink reports failure by returning false rather than throwing; the
                // Win32 code is logged and the loop continues.
                if (CreateHardLink(linkPath, mediaPath, nint.Zero))
                {
                    succeeded++;
                }
                else
                {
                    var error = Marshal.GetLastWin32Error();
                    _log.Warn(LocalizationService.T("Log.HardlinkCreationFailed", content.FileName, error));
                    errors++;
                }
            }
            catch (UnauthorizedAccessException)
            {
                _log.Warn(LocalizationService.T("Log.HardlinkNoAccess", content.FileName));
                errors++;
            }
            catch (IOException ex)
            {
                _log.Warn(LocalizationService.T("Log.HardlinkError", content.FileName, ex.Message));
                errors++;
            }
        }

        var totalSkipped = networkSkipped + skipped;
        // A run where every file already existed logs nothing.
        if (succeeded > 0 || errors > 0)
            _log.Info(LocalizationService.T("Log.HardlinksCreated", torrent.TorrentName ?? torrent.FileName, succeeded)
                + (errors > 0 ? LocalizationService.T("Log.HardlinksErrors", errors) : "")
                + (totalSkipped > 0 ? LocalizationService.T("Log.HardlinksSkipped", totalSkipped) : ""));

        // Counts only links created in this call.
        return succeeded;
    }

    /// <summary>
    /// "C:\x" has root "C:\" and passes; "\\srv\share\x" and a relative "media\x" (empty root)
    /// fail.
    /// </summary>
    private static bool IsLocalPath(string path)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return false; // UNC / network
        var root = Path.GetPathRoot(path);
        return root != null && root.Length >= 2 && root[1] == ':';
    }

    private static bool IsInsideFolder(string baseDir, string path)
    {
        // The trailing separator stops "D:\.ReSeeder\abc" from matching "D:\.ReSeeder\abcd\f";
        // both sides are made absolute first, which resolves ".." segments.
        var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    // Remove hardlinks de um torrent seguindo o path da mídia matched
    public void RemoveForTorrent(TorrentFile torrent)
    {
        if (string.IsNullOrEmpty(torrent.InfoHash)) return;
        // Prefers the torrent-level media path, then the first matched content; with neither,
        // every fixed drive is searched.
        var mediaPath = torrent.MatchedMediaPath ?? torrent.Contents.FirstOrDefault(c => c.IsMatched)?.MatchedMediaPath;
        if (mediaPath != null)
            RemoveByInfoHash(torrent.InfoHash, Path.GetPathRoot(mediaPath));
        else
            RemoveFromAllDrives(torrent.InfoHash);
    }

    // Remove um hardlink de mídia específico
    public void RemoveMediaLink(string infoHash, string relativePath, string? mediaPath)
    {
        // A null or rootless media path falls back to searching all drives.
        var drive = mediaPath != null ? Path.GetPathRoot(mediaPath) : null;
        if (string.IsNullOrEmpty(drive))
        {
            RemoveMediaLinkFromAllDrives(infoHash, relativePath);
            return;
        }
        var torrentDir = Path.Combine(drive, RootFolder, infoHash);
        var linkPath = Path.Combine(torrentDir, relativePath);
        if (IsInsideFolder(torrentDir, linkPath))
            DeleteFileIfExists(linkPath);
        // Removes only the hash folder and only when empty; empty subfolders and .ReSeeder itself
        // remain.
        CleanupEmptyDir(torrentDir);
    }

    private void RemoveFromAllDrives(string infoHash)
    {
        // Removable and network drives, and drives that are not ready, are never searched.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
            RemoveByInfoHash(infoHash, d.RootDirectory.FullName);
    }

    private void RemoveByInfoHash(string infoHash, string? drive)
    {
        if (string.IsNullOrEmpty(drive)) return;
        var dir = Path.Combine(drive, RootFolder, infoHash);
        if (!Directory.Exists(dir)) return;

        try
        {
            // Deleting the links leaves the media data reachable through its original names.
            Directory.Delete(dir, recursive: true);
            // The log shows only the first eight characters of the hash.
            _log.Info(LocalizationService.T("Log.HardlinksRemoved", infoHash[..8]));
        }
        catch (Exception ex)
        {
            _log.Warn(LocalizationService.T("Log.HardlinksRemoveFailed", infoHash[..8], ex.Message));
        }
    }

    // Remove a pasta .ReSeeder de todas as unidades (destrutivo)
    public void RemoveAllHardlinks()
    {
        // Deletes the entire .ReSeeder tree on every ready fixed drive; a failure on one drive is
        // logged and the rest still proceed.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
        {
            var dir = Path.Combine(d.RootDirectory.FullName, RootFolder);
            if (!Directory.Exists(dir)) continue;

            try
            {
                Directory.Delete(dir, recursive: true);
                _log.Info(LocalizationService.T("Log.HardlinksFolderRemoved", dir));
            }
            catch (Exception ex)
            {
                _log.Warn(LocalizationService.T("Log.HardlinksFolderRemoveFailed", dir, ex.Message));
            }
        }
    }

    private void RemoveMediaLinkFromAllDrives(string infoHash, string relativePath)
    {
        foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
        {
            var torrentDir = Path.Combine(d.RootDirectory.FullName, RootFolder, infoHash);
            var linkPath = Path.Combine(torrentDir, relativePath);
            if (IsInsideFolder(torrentDir, linkPath))
                DeleteFileIfExists(linkPath);
        }
        // A second pass runs after all deletions, so each drive's hash folder is checked for
        // emptiness only once its link is gone.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
            CleanupEmptyDir(Path.Combine(d.RootDirectory.FullName, RootFolder, infoHash));
    }

    private static void DeleteFileIfExists(string path)
    {
        if (!File.Exists(path)) return;
        // Clears read-only so File.Delete does not throw; because a hardlink shares attributes
        // with its media file, this also resets the original's attributes.
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    private static void CleanupEmptyDir(string dir)
    {
        if (!Directory.Exists(dir)) return;
        // Non-recursive delete, reached only when the folder has no files or subfolders.
        if (!Directory.EnumerateFileSystemEntries(dir).Any())
            Directory.Delete(dir);
    }

    // Cria a pasta .ReSeeder na raiz do drive com atributo hidden
    // Lança exceções para o caller tratar
    private static void EnsureRootFolder(string drive)
    {
        var rootFolderPath = Path.Combine(drive, RootFolder);
        if (!Directory.Exists(rootFolderPath))
        {
            var info = Directory.CreateDirectory(rootFolderPath);
            // Hidden is set only on creation; an existing folder keeps whatever attributes it has.
            info.Attributes |= FileAttributes.Hidden;
        }
    }
}
