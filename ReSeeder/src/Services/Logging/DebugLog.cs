/*
 * Appends diagnostic lines to debug.log in the application base directory. The static constructor
 * trims the file and writes a session banner once, and Write then appends one line per call under
 * a lock. File errors are swallowed.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ReSeeder.Services.Logging;

public static class DebugLog
{
    private static readonly string _path;
    private static readonly object _lock = new();
    private static readonly int _startTick;

    static DebugLog()
    {
        _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug.log");
        _startTick = Environment.TickCount;
        try
        {
            // Ограничить размер лога (раз в запуск — максимум 5MB)
            if (File.Exists(_path) && new FileInfo(_path).Length > 5 * 1024 * 1024)
            {
                // Оставить последние 2MB
                var all = File.ReadAllBytes(_path);
                // Keeps only the final 2 MB of bytes. For example, a 6 MB file is cut to its last
                // 2,097,152 bytes, so the first kept line may be partial.
                File.WriteAllBytes(_path, all[^(2 * 1024 * 1024)..]);
            }
            File.AppendAllText(_path, $"\n{"".PadRight(60, '=')}\n=== SESSION START {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n{"".PadRight(60, '=')}\n");
        }
        catch { }
    }

    public static void Write(
        string message,
        [CallerMemberName] string caller = "",
        [CallerFilePath] string file = "",
        [CallerLineNumber] int line = 0)
    {
        var ms = Environment.TickCount - _startTick;
        var threadId = Environment.CurrentManagedThreadId;
        var fileName = Path.GetFileNameWithoutExtension(file);
        // Produces lines like "[     250ms] T  1 | LogService.Log:n | [Info] text". Calls routed
        // through LogService always show that caller rather than the original one.
        var entry = $"[{ms,8}ms] T{threadId,3} | {fileName}.{caller}:{line} | {message}";
        lock (_lock)
        {
            try { File.AppendAllText(_path, entry + Environment.NewLine); }
            catch { }
        }
    }
}
