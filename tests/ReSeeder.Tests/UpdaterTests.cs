/*
 * Runs the built Updater.dll through dotnet as a child process with source and destination folders
 * and version arguments. Each test checks the exit code, the files left in the destination, and
 * the updater.log that the updater writes beside the test assembly.
 */
using System.Diagnostics;

namespace ReSeeder.Tests;

public class UpdaterTests
{
    private static readonly string UpdaterDll = Path.Combine(AppContext.BaseDirectory, "Updater.dll");
    private static readonly string UpdaterLog = Path.Combine(AppContext.BaseDirectory, "updater.log");

    private static int RunUpdater(string src, string dst)
    {
        // Standard output is redirected and read to the end before WaitForExit, so a full pipe
        // cannot stall the child.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { UpdaterDll, "--pid=0", $"--src={src}", $"--dst={dst}", "--from=0.1.0", "--to=0.2.0" })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    private static string Write(string root, string rel, string text)
    {
        var path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Update_replaces_files_seeds_data_once_and_never_touches_db_or_logs()
    {
        var root = Directory.CreateTempSubdirectory("reseeder-upd-").FullName;
        var src = Path.Combine(root, "src");
        var dst = Path.Combine(root, "dst");
        // Every source file holds "new"; the destination files created below hold "old".
        foreach (var rel in new[] { "Data/app.dll", "Data/data/trackers.json", "Data/data/manifest.json", "Data/ReSeeder.db", "Data/debug.log" })
            Write(src, rel, "new");
        var app = Write(dst, "Data/app.dll", "old");
        var trackers = Write(dst, "Data/data/trackers.json", "old");
        var db = Write(dst, "Data/ReSeeder.db", "old");
        var log = Write(dst, "Data/debug.log", "old");

        // Exit code 0 is expected for a successful run.
        Assert.Equal(0, RunUpdater(src, dst));

        Assert.Equal("new", File.ReadAllText(app));
        // trackers.json already exists in the destination, so it is kept.
        Assert.Equal("old", File.ReadAllText(trackers));
        // manifest.json is missing from the destination, so it is copied in.
        Assert.Equal("new", File.ReadAllText(Path.Combine(dst, "Data/data/manifest.json")));
        // The database and the log are left untouched even though the source has newer copies.
        Assert.Equal("old", File.ReadAllText(db));
        Assert.Equal("old", File.ReadAllText(log));
        var report = File.ReadAllText(UpdaterLog);
        Assert.Contains("[replaced] Data", report);
        Assert.Contains("[seeded] Data", report);
        Assert.Contains("[seed_if_missing, exists] Data", report);
        Assert.Contains("[never_touch] Data", report);
        // One file replaced (app.dll), one seeded (manifest.json), and three skipped:
        // trackers.json, the database and the log.
        Assert.Contains("replaced=1 seeded=1 skipped=3", report);
    }

    [Fact]
    public void Missing_source_folder_exits_with_code_2()
    {
        var dst = Directory.CreateTempSubdirectory("reseeder-upd-").FullName;
        // A source folder that does not exist is expected to give exit code 2 and a FATAL line in
        // the log.
        Assert.Equal(2, RunUpdater(Path.Combine(dst, "missing"), dst));
        Assert.Contains("FATAL: src not found", File.ReadAllText(UpdaterLog));
    }
}
