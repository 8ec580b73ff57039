using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services;

// SCAFFOLD: signatures only — every body must be written for real.
public class MatchService
{
    public MatchService(LogService log, DatabaseService db) => throw new NotImplementedException();
    public int FilesTotal { get; private set; }
    public int FilesProcessed { get; private set; }
    public int MatchesFound { get; private set; }
    public event Action? ProgressChanged;
    public Task RunLocalMatchAsync(IReadOnlyList<MediaFile> mediaFiles) => throw new NotImplementedException();
    public void Cancel() => throw new NotImplementedException();
}
