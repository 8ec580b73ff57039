using System.Collections.ObjectModel;
using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.ViewModels;

// SCAFFOLD: signatures only — every body must be written for real.
public class SeedingViewModel : ViewModelBase
{
    public SeedingViewModel(LogService log, DatabaseService db, MainViewModel main) => throw new NotImplementedException();
    public ObservableCollection<TorrentFile> AllSeeding { get; } = [];
    public ObservableCollection<TorrentFile> SelectedTorrents { get; } = [];
    public bool HasActiveSeeds => throw new NotImplementedException();
    public void Rebuild(IEnumerable<TorrentFile> torrents) => throw new NotImplementedException();
    public void NotifyStateChanged() => throw new NotImplementedException();
}
