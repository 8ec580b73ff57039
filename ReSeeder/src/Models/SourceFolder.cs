/*
 * Describes a registered media source folder, with its file counts, size and type.
 */
using System.IO;

namespace ReSeeder.Models;

public class SourceFolder
{
    public long Id { get; set; }
    public string Path { get; set; } = "";
    public SourceType SourceType { get; set; }
    /// <summary>
    /// Trailing slashes are trimmed first, so "D:\Movies\" gives "Movies". A drive root like "D:\"
    /// yields an empty name, so the full path is shown instead.
    /// </summary>
    public string FolderName => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : Path;
    public int FileCount { get; set; }
    public int IndexedFileCount { get; set; }
    /// <summary>
    /// Shows "indexed/total" only while indexing lags, so 40 of 120 gives "40/120".
    /// </summary>
    public string FileCountDisplay => IndexedFileCount < FileCount
        ? $"{IndexedFileCount}/{FileCount}"
        : FileCount.ToString();
    public long TotalSize { get; set; }
    /// <summary>
    /// A leading double backslash marks a UNC network path.
    /// </summary>
    public bool IsNetworkPath => Path.StartsWith(@"\\");
    public DateTime? AddedAt { get; set; }
}
