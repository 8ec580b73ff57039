/*
 * Holds one log line with its creation time and level, and derives the clock-style time and level
 * tag that the log view shows.
 */
namespace ReSeeder.Models;

public class LogEntry
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public LogLevel Level { get; set; }
    public string Message { get; set; } = "";

    public string FormattedTime => Timestamp.ToString("HH:mm:ss");
    /// <summary>
    /// Success gets a fixed "OK" tag instead of a localized one, and any unlisted level shows "?".
    /// </summary>
    public string LevelTag => Level switch
    {
        LogLevel.Info => Services.LocalizationService.T("LogLevel.Info"),
        LogLevel.Match => Services.LocalizationService.T("LogLevel.Match"),
        LogLevel.Warning => Services.LocalizationService.T("LogLevel.Warning"),
        LogLevel.Error => Services.LocalizationService.T("LogLevel.Error"),
        LogLevel.Success => "OK",
        _ => "?"
    };
}
