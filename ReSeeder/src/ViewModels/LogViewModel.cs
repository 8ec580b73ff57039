/*
 * Exposes the log service's entries to a view and wraps clearing and exporting as commands. Export
 * writes the log text to a timestamped UTF-8 file in the temp folder, then opens that file with
 * the shell. Any failure is reported into the same log.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Input;
using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services;
using ReSeeder.Services.Logging;

namespace ReSeeder.ViewModels;

public class LogViewModel : ViewModelBase
{
    private readonly LogService _log;

    public ObservableCollection<LogEntry> Entries => _log.Entries;

    public ICommand ClearCommand { get; }
    public ICommand ExportCommand { get; }

    public LogViewModel(LogService log)
    {
        _log = log;
        ClearCommand = new RelayCommand(_log.Clear);
        ExportCommand = new RelayCommand(ExportLogs);
    }

    private void ExportLogs()
    {
        try
        {
            var content = _log.ExportText();
            // The timestamp has one-second resolution, so two exports within the same second write
            // the same path and the later one overwrites the earlier.
            var path = Path.Combine(Path.GetTempPath(), $"ReSeeder_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllText(path, content, Encoding.UTF8);
            // UseShellExecute makes the shell open the text file with its associated app instead
            // of trying to run it.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Error(LocalizationService.T("Log.LogExportError", ex.Message));
        }
    }
}
