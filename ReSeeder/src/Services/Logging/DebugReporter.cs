/*
 * Writes an exception report to debug_report.txt in the base directory, covering context, stack
 * traces and environment details, then records a localized error in the LogService.
 */
using System;
using System.IO;
using System.Text;

namespace ReSeeder.Services.Logging;

public class DebugReporter
{
    private readonly string _reportPath;
    private readonly LogService _log;

    public DebugReporter(LogService log)
    {
        _log = log;
        _reportPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug_report.txt");
    }

    /// <summary>
    /// Appends rather than overwrites, so reports accumulate. The file is written before logging,
    /// so a failing log call cannot lose the report. Any failure, including a null ex, is
    /// swallowed.
    /// </summary>
    public void Report(Exception ex, string context = "")
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine($"=== ReSeeder Debug Report === {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Context: {context}");
            sb.AppendLine($"Exception: {ex.GetType().FullName}");
            sb.AppendLine($"Message: {ex.Message}");
            sb.AppendLine("StackTrace:");
            sb.AppendLine(ex.StackTrace);
            // Only the first inner exception is included; deeper ones are dropped.
            if (ex.InnerException != null)
            {
                sb.AppendLine($"InnerException: {ex.InnerException.Message}");
                sb.AppendLine(ex.InnerException.StackTrace);
            }
            sb.AppendLine($"OS: {Environment.OSVersion}");
            sb.AppendLine($"CLR: {Environment.Version}");
            sb.AppendLine($"Machine: {Environment.MachineName}");
            File.AppendAllText(_reportPath, sb.ToString());

            _log.Error(LocalizationService.T("Log.DebugReportError", ex.Message));
        }
        catch { }
    }
}
