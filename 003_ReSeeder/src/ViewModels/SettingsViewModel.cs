using ReSeeder.Helpers;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.ViewModels;

// SCAFFOLD: signatures only — every body must be written for real.
public class SettingsViewModel : ViewModelBase
{
    public SettingsViewModel(LogService log, DatabaseService db, SettingsService settings, MainViewModel main) => throw new NotImplementedException();
}
