using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.ViewModels;

// SCAFFOLD: signatures only — every body must be written for real.
public class StatisticsViewModel : ViewModelBase
{
    public StatisticsViewModel(LogService log, DatabaseService db) => throw new NotImplementedException();
    public Statistics Statistics { get; private set; } = new();
    public Task RefreshAsync() => throw new NotImplementedException();
}
