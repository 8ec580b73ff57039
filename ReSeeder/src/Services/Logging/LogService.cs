/*
 * Collects log entries for display, mirrors each one to DebugLog and raises EntryAdded. The
 * observable collection is changed only through the WPF dispatcher, with the newest entry first.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ReSeeder.Models;

namespace ReSeeder.Services.Logging;

public class LogService
{
    public ObservableCollection<LogEntry> Entries { get; } = new();

    public event EventHandler<LogEntry>? EntryAdded;

    public void Log(string message, LogLevel level = LogLevel.Info)
    {
        ReSeeder.Services.Logging.DebugLog.Write($"[{level}] {message}");
        var entry = new LogEntry
        {
            Timestamp = DateTime.Now,
            Level = level,
            Message = message
        };
        // The insert is queued to the UI thread and runs later. Without an Application nothing is
        // added, though DebugLog and EntryAdded still receive the entry.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Entries.Insert(0, entry);
        });
        // Fires on the caller's thread, usually before the queued insert has run.
        EntryAdded?.Invoke(this, entry);
    }

    public void Info(string message) => Log(message, LogLevel.Info);
    public void Match(string message) => Log(message, LogLevel.Match);
    public void Warn(string message) => Log(message, LogLevel.Warning);
    public void Error(string message) => Log(message, LogLevel.Error);
    public void Success(string message) => Log(message, LogLevel.Success);

    public void Clear()
    {
        Application.Current?.Dispatcher.BeginInvoke(Entries.Clear);
    }

    /// <summary>Экспорт всех записей журнала в текстовом формате.</summary>
    public string ExportText()
    {
        // Lines come out newest first, matching the order of Entries.
        return string.Join(Environment.NewLine,
            Entries.Select(e => $"{e.FormattedTime} [{e.LevelTag}] {e.Message}"));
    }
}
