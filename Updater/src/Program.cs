/*
 * Waits for a given process to exit, copies every file from a staging directory into an install
 * directory under a per-file policy, then starts the installed ReSeeder.exe with the old and new
 * version strings. Main runs these steps in a fixed order: parse arguments, check both
 * directories, wait, copy, launch. Any exception that escapes them is logged with its stack trace
 * and ends the run with exit code 1. Every step reports through Log, which writes each line both
 * to updater.log and to the console.
 */
using System.Diagnostics;

namespace ReSeeder.Updater;

/// <summary>
/// Отдельный процесс-апдейтер. Ждёт завершения основного процесса, заменяет файлы,
/// запускает новую версию в режиме обновления.
///
/// Запуск из основного приложения:
///   Updater.exe --pid=&lt;pid&gt; --src=&lt;staging&gt; --dst=&lt;install&gt; --from=0.1.0 --to=0.2.0
///
/// Лог: updater.log в базовом каталоге updater.exe.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Main points this at the executable's directory before the first Log call, so the relative
    /// default is only used if Log runs earlier.
    /// </summary>
    private static string _logPath = "updater.log";
    private sealed record Options(int Pid, string Src, string Dst, string From, string To);

    /// <summary>
    /// These are matched by file name alone and case-insensitively, so a match in any subfolder is
    /// skipped too, e.g. sub/ReSeeder.db.
    /// </summary>
    private static readonly HashSet<string> _neverTouch = new(StringComparer.OrdinalIgnoreCase)
    {
        "ReSeeder.db", "ReSeeder.db-shm", "ReSeeder.db-wal"
    };

    public static int Main(string[] args)
    {
        _logPath = Path.Combine(AppContext.BaseDirectory, "updater.log");
        // Removes the previous run's log, so the file holds only this run; a failed delete is
        // ignored.
        try { File.Delete(_logPath); } catch { }
        try
        {
            var options = ParseArgs(args);
            Log($"=== Updater start ===  from={options.From} to={options.To} pid={options.Pid}");
            Log($"src={options.Src}");
            Log($"dst={options.Dst}");

            // Exit codes are 2 for a missing src, 3 for a missing dst, 1 for any exception and 0
            // otherwise, even when the launch step fails.
            if (!Directory.Exists(options.Src)) { Log("FATAL: src not found"); return 2; }
            if (!Directory.Exists(options.Dst)) { Log("FATAL: dst not found"); return 3; }

            WaitForParentExit(options.Pid);

            int replaced = 0, seeded = 0, skipped = 0;
            CopyFiles(options.Src, options.Dst, ref replaced, ref seeded, ref skipped);
            Log($"Copy done: replaced={replaced} seeded={seeded} skipped={skipped}");

            LaunchNewVersion(options.Dst, options.From, options.To);
            Log("=== Updater finished ===");
            return 0;
        }
        catch (Exception ex)
        {
            Log($"FATAL: {ex}");
            return 1;
        }
    }

    private static Options ParseArgs(string[] args)
    {
        // Only arguments of the form --key=value count, split at the first '=' so a value may
        // contain '='. A repeated key makes ToDictionary throw, which Main reports as code 1. A
        // missing or non-numeric pid becomes 0, meaning nothing to wait for.
        var map = args
            .Where(a => a.StartsWith("--"))
            .Select(a => a[2..].Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);
        return new Options(
            int.TryParse(map.GetValueOrDefault("pid"), out var pid) ? pid : 0,
            map.GetValueOrDefault("src") ?? "",
            map.GetValueOrDefault("dst") ?? "",
            map.GetValueOrDefault("from") ?? "?",
            map.GetValueOrDefault("to") ?? "?");
    }

    private static void WaitForParentExit(int pid)
    {
        if (pid <= 0) { Log("WaitForParentExit: no pid, skip"); return; }
        try
        {
            var p = Process.GetProcessById(pid);
            Log($"Waiting for parent pid={pid} to exit (max 30s)");
            // After 30 s the whole process tree is killed, with 5 s more to exit. An
            // ArgumentException from GetProcessById means no process has that id.
            if (!p.WaitForExit(30_000))
            {
                Log("Parent did not exit in 30s; killing");
                try { p.Kill(true); p.WaitForExit(5_000); } catch (Exception ex) { Log($"Kill failed: {ex.Message}"); }
            }
        }
        catch (ArgumentException) { Log("Parent already exited"); }
        catch (Exception ex) { Log($"WaitForParentExit: {ex.Message}"); }
        // This pause runs on every path, including no pid and an already exited parent.
        Thread.Sleep(800);
    }

    private static void CopyFiles(string src, string dst, ref int replaced, ref int seeded, ref int skipped)
    {
        foreach (var srcFile in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(src, srcFile);
            var policy = ResolvePolicy(rel);
            var dstFile = Path.Combine(dst, rel);

            if (policy == Policy.NeverTouch)
            { Log($"  [never_touch] {rel}"); skipped++; continue; }

            if (policy == Policy.SeedIfMissing && File.Exists(dstFile))
            { Log($"  [seed_if_missing, exists] {rel}"); skipped++; continue; }

            Directory.CreateDirectory(Path.GetDirectoryName(dstFile)!);
            // The copy goes to a sibling .new file first, so the old file is deleted only once a
            // complete copy exists.
            var tmp = dstFile + ".new";
            try { File.Copy(srcFile, tmp, overwrite: true); }
            catch (Exception ex) { Log($"  [ERROR copy→tmp] {rel}: {ex.Message}"); throw; }

            bool moved = false;
            // An IOException such as a locked file gets up to 10 attempts 500 ms apart, and the
            // last attempt rethrows. Access denied rethrows at once. Either rethrow aborts the
            // run, leaving the files already copied in place.
            for (int attempt = 0; attempt < 10 && !moved; attempt++)
            {
                try
                {
                    if (File.Exists(dstFile)) File.Delete(dstFile);
                    File.Move(tmp, dstFile);
                    moved = true;
                }
                catch (IOException ex)
                {
                    if (attempt == 9) { Log($"  [ERROR move, locked] {rel}: {ex.Message}"); throw; }
                    Thread.Sleep(500);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log($"  [ERROR move, no access] {rel}: {ex.Message}"); throw;
                }
            }
            // A SeedIfMissing file that reaches here did not exist at the destination.
            if (policy == Policy.SeedIfMissing) seeded++; else replaced++;
            Log($"  [{(policy == Policy.SeedIfMissing ? "seeded" : "replaced")}] {rel}");
        }
    }

    private enum Policy { Replace, SeedIfMissing, NeverTouch }

    private static Policy ResolvePolicy(string relativePath)
    {
        // Separators are normalised so the Data/data/ prefix test also matches Windows paths. The
        // never-touch checks come first, so Data/data/x.log is skipped rather than seeded.
        var unix = relativePath.Replace('\\', '/');
        var name = Path.GetFileName(unix);
        if (_neverTouch.Contains(name)) return Policy.NeverTouch;
        if (unix.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return Policy.NeverTouch;
        if (unix.StartsWith("Data/data/", StringComparison.OrdinalIgnoreCase)) return Policy.SeedIfMissing;
        return Policy.Replace;
    }

    private static void LaunchNewVersion(string installRoot, string from, string to)
    {
        var exe = Path.Combine(installRoot, "ReSeeder.exe");
        // A missing exe is only logged, and Main still returns 0.
        if (!File.Exists(exe)) { Log($"ERROR: new exe not found: {exe}"); return; }
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            WorkingDirectory = installRoot,
        };
        // ArgumentList passes each entry as one argument, with quoting handled for the caller.
        psi.ArgumentList.Add($"--update-from={from}");
        psi.ArgumentList.Add($"--update-to={to}");
        try { Process.Start(psi); Log($"Launched: {exe} --update-from={from} --update-to={to}"); }
        catch (Exception ex) { Log($"Launch failed: {ex}"); }
    }

    private static void Log(string msg)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
        // Write failures are swallowed so that logging cannot abort an update.
        try { File.AppendAllText(_logPath, line + Environment.NewLine); } catch { }
        Console.WriteLine(line);
    }
}
