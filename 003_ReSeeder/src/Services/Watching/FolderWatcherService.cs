using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;
using ReSeeder.ViewModels;

namespace ReSeeder.Services;

// SCAFFOLD: signatures only — every body must be written for real.
public sealed class FolderWatcherService : IDisposable
{
    public FolderWatcherService(LogService log, DatabaseService db, SettingsService settings, MainViewModel main) => throw new NotImplementedException();
    public void StartWatching(SourceFolder folder) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
