using System.Collections.ObjectModel;
using System.Windows.Input;
using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.ViewModels;

// SCAFFOLD: signatures only — every body must be written for real.
public class SourcesViewModel : ViewModelBase
{
    public SourcesViewModel(LogService log, DatabaseService db, SettingsService settings, MainViewModel main) => throw new NotImplementedException();
    public ObservableCollection<SourceFolder> TorrentFolders { get; } = [];
    public ObservableCollection<SourceFolder> MediaFolders { get; } = [];
    public ICommand AddTorrentFolderCommand { get; } = null!;
    public ICommand AddTorrentFileCommand { get; } = null!;
    public ICommand AddTorrentNetworkCommand { get; } = null!;
    public ICommand AddMediaFolderCommand { get; } = null!;
    public ICommand AddMediaFileCommand { get; } = null!;
    public ICommand AddMediaNetworkCommand { get; } = null!;
    public Task LoadFromDatabaseAsync() => throw new NotImplementedException();
    public void CancelScanning() => throw new NotImplementedException();
    /// <summary>Parses and saves .torrent files not yet known, adds them to TorrentsVm.AllTorrents (as a scan does).</summary>
    public Task AddTorrentFilesAsync(IReadOnlyList<string> paths) => throw new NotImplementedException();
    /// <summary>Filters (MinFileSizeBytes, video/audio only), saves media files not yet known with MatchStatus.New, adds them to MediaVm.AllMediaFiles, restores hashes from the cache (as a scan does).</summary>
    public Task AddMediaFilesAsync(IReadOnlyList<string> paths) => throw new NotImplementedException();
}
