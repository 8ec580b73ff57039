using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services.Updates;

// =============================================================================
// Обновление ReSeeder.exe через внешний Updater.exe.
// Полный цикл: скачать ZIP → распаковать в updates/extracted → запустить Updater → выйти.
// Updater запускается из updates/ (не из InstallRoot), чтобы разблокировать удаление updates/.
// Application.Current.Shutdown() делегируется вызывающему (MainWindow).
//
// InstallRoot: при портабельном запуске DLL живёт в InstallRoot\Data\, корень = Data\..
//              при установленном режиме DLL уже в корне установки.
//
// CheckWriteAccess() выполняет пробный тест записи в updates\; при отказе
// можно перезапустить приложение от имени администратора (AppUpdateService.TryElevate()).
// =============================================================================

public static class AppUpdateService
{
    /// <summary>
    /// Because downloads read headers first, this timeout bounds only the wait for the response
    /// headers. The body is read under the cancellation token alone.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Корень установки. Если мы в Data\ — идём вверх на один уровень.
    /// </summary>
    public static string InstallRoot
    {
        get
        {
            // The trim lets GetFileName return the last folder. "C:\App\Data\" gives "Data", so
            // the root is "C:\App".
            var baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            return Path.GetFileName(baseDir).Equals("Data", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(baseDir)!
                : baseDir;
        }
    }

    /// <summary>Папка для временных данных обновления.</summary>
    public static string UpdatesDir => Path.Combine(InstallRoot, "updates");

    // ── Проверка прав записи ─────────────────────────────────────────────────

    /// <summary>
    /// Пробует создать и удалить тестовый файл в updates\. Возвращает true при успехе.
    /// Если вернул false — перезапуск без прав невозможен; нужно запросить повышение через TryElevate().
    /// </summary>
    public static bool CheckWriteAccess()
    {
        // Any failure returns false. Access denied is not logged; other errors are.
        try
        {
            Directory.CreateDirectory(UpdatesDir);
            var test = Path.Combine(UpdatesDir, ".write_test");
            File.WriteAllText(test, "ok");
            File.Delete(test);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[AppUpdate] write test failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Запускает элевированный процесс ReSeeder (UAC-prompt) и возвращает true,
    /// если пользователь подтвердил. Вызывающий должен закрыть текущий экземпляр.
    /// </summary>
    [SuppressMessage("Security", "CA1416", Justification = "UseShellExecute + Verb=runas is Windows-only by design")]
    public static bool TryElevate()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // With no process path there is nothing to relaunch.
            if (string.IsNullOrEmpty(exe)) return false;

            var psi = new ProcessStartInfo
            {
                FileName         = exe,
                UseShellExecute  = true,
                Verb             = "runas",
                WorkingDirectory = InstallRoot,
            };
            // If the UAC prompt is declined, Process.Start throws and the catch returns false.
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[AppUpdate] elevate failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Полный цикл обновления. Возвращает true после успешного запуска Updater —
    /// вызывающий должен сразу вызвать Application.Current.Shutdown().
    /// </summary>
    public static async Task<bool> RunUpdateAsync(
        string downloadUrl,
        string fromVersion,
        string toVersion,
        IProgress<AppUpdateProgress> progress,
        CancellationToken ct = default)
    {
        // Every failure reports the Failed stage and returns false. True means only that the
        // Updater process was started.
        try
        {
            progress.Report(new AppUpdateProgress
            {
                Stage = AppUpdateStage.PreparingFolder, Percent = 0,
            });

            // 1. Очищаем updates/ перед загрузкой — но Updater мы НЕ храним там
            // постоянно, а копируем внутрь перед запуском (см. ниже).
            if (Directory.Exists(UpdatesDir))
            {
                // A failed delete is logged and ignored, and later writes overwrite the leftovers.
                try { Directory.Delete(UpdatesDir, recursive: true); }
                catch (Exception ex) { DebugLog.Write($"[AppUpdate] cleanup updates/ failed: {ex.Message}"); }
            }
            Directory.CreateDirectory(UpdatesDir);

            var zipPath      = Path.Combine(UpdatesDir, "ReSeeder.zip");
            var extractedDir = Path.Combine(UpdatesDir, "extracted");

            // 2. Скачиваем
            progress.Report(new AppUpdateProgress { Stage = AppUpdateStage.Downloading, Percent = 0 });
            // False also when fewer bytes arrive than Content-Length states.
            if (!await DownloadAsync(downloadUrl, zipPath, progress, ct))
            {
                progress.Report(new AppUpdateProgress { Stage = AppUpdateStage.Failed, Detail = "download" });
                return false;
            }

            // 3. Распаковываем
            progress.Report(new AppUpdateProgress { Stage = AppUpdateStage.Extracting, Percent = 0 });
            // Cancellation and zip-slip exceptions from here reach the outer catch.
            ExtractZip(zipPath, extractedDir, progress, ct);

            // 4. Проверяем куда распаковалось — билд упаковывается папкой ReSeeder\
            var extractedRoot = Path.Combine(extractedDir, "ReSeeder");
            var newExe        = Path.Combine(extractedRoot, "ReSeeder.exe");
            var newUpdater    = Path.Combine(extractedRoot, "Data", "Updater.exe");

            if (!File.Exists(newExe))
            {
                DebugLog.Write($"[AppUpdate] validation failed: new exe not found at {newExe}");
                progress.Report(new AppUpdateProgress { Stage = AppUpdateStage.Failed, Detail = "no_exe_in_zip" });
                return false;
            }
            if (!File.Exists(newUpdater))
            {
                DebugLog.Write($"[AppUpdate] validation failed: Updater.exe not found at {newUpdater}");
                progress.Report(new AppUpdateProgress { Stage = AppUpdateStage.Failed, Detail = "no_updater_in_zip" });
                return false;
            }

            // Updater кладём в updates/ (не в Data/), чтобы разлочить Data/ для
            // удаления DLL. Запускать будем именно эту копию.
            progress.Report(new AppUpdateProgress { Stage = AppUpdateStage.PreparingUpdater, Percent = 0 });
            var updaterCopy = Path.Combine(UpdatesDir, "Updater.exe");
            File.Copy(newUpdater, updaterCopy, overwrite: true);

            // These files are optional. Any that are absent are skipped without error.
            var depNames = new[] { "Updater.dll", "Updater.runtimeconfig.json" };
            foreach (var name in depNames)
            {
                var src = Path.Combine(extractedRoot, "Data", name);
                if (File.Exists(src)) File.Copy(src, Path.Combine(UpdatesDir, name), overwrite: true);
            }
            progress.Report(new AppUpdateProgress { Stage = AppUpdateStage.PreparingUpdater, Percent = 1 });

            // 5. Запускаем Updater (теперь из updates/, не из Data/)
            progress.Report(new AppUpdateProgress { Stage = AppUpdateStage.LaunchingUpdater, Percent = 0 });

            // ArgumentList passes each item as a separate argument, so paths containing spaces
            // need no quoting.
            var psi = new ProcessStartInfo
            {
                FileName         = updaterCopy,
                UseShellExecute  = false,
                WorkingDirectory = UpdatesDir,
                CreateNoWindow   = true,
                ArgumentList =
                {
                    $"--pid={Environment.ProcessId}",
                    $"--src={extractedRoot}",
                    $"--dst={InstallRoot}",
                    $"--from={fromVersion}",
                    $"--to={toVersion}",
                },
            };

            Process.Start(psi);
            progress.Report(new AppUpdateProgress { Stage = AppUpdateStage.LaunchingUpdater, Percent = 1 });
            return true;
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[AppUpdate] RunUpdateAsync failed: {ex}");
            progress.Report(new AppUpdateProgress { Stage = AppUpdateStage.Failed, Detail = ex.Message });
            return false;
        }
    }

    // ── Приватные методы ─────────────────────────────────────────────────────

    private static async Task<bool> DownloadAsync(
        string url, string dest,
        IProgress<AppUpdateProgress> progress, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            // With an unknown length (-1) no progress is reported and the size is not checked.
            var total  = resp.Content.Headers.ContentLength ?? -1L;
            await using var input  = await resp.Content.ReadAsStreamAsync(ct);
            await using var output = File.Create(dest);

            var buf  = new byte[81920];
            long read = 0;
            int  n;
            while ((n = await input.ReadAsync(buf, ct)) > 0)
            {
                await output.WriteAsync(buf.AsMemory(0, n), ct);
                read += n;
                // Example: 52428800 of 104857600 bytes gives Percent 0.5 and Detail "50 / 100 МБ".
                // Integer division rounds the MB figures down.
                if (total > 0)
                    progress.Report(new AppUpdateProgress
                    {
                        Stage   = AppUpdateStage.Downloading,
                        Percent = (double)read / total,
                        Detail  = $"{read / 1024 / 1024} / {total / 1024 / 1024} МБ",
                    });
            }
            return total < 0 || read == total;
        }
        catch (Exception ex)
        {
            // Cancellation also ends here and returns false instead of throwing.
            DebugLog.Write($"[AppUpdate] download failed: {ex.Message}");
            return false;
        }
    }

    private static void ExtractZip(
        string zipPath, string destDir,
        IProgress<AppUpdateProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(destDir);
        using var archive = ZipFile.OpenRead(zipPath);
        // Directory entries count as steps too. An empty archive skips the loop, so there is no
        // division by zero.
        var total   = archive.Entries.Count;
        var current = 0;

        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();

            var destPath = Path.Combine(destDir, entry.FullName);

            // Защита от zip-slip: запрещаем записи с '..' выходящие за пределы destDir
            var fullDest = Path.GetFullPath(destPath);
            var fullBase = Path.GetFullPath(destDir);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar))
                fullBase += Path.DirectorySeparatorChar;
            if (!fullDest.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Zip slip attempt: {entry.FullName}");

            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            // Directory entries have an empty Name and only get their folder created.
            if (!string.IsNullOrEmpty(entry.Name)) // пропускаем директории
                entry.ExtractToFile(destPath, overwrite: true);

            current++;
            progress.Report(new AppUpdateProgress
            {
                Stage   = AppUpdateStage.Extracting,
                Percent = (double)current / total,
                Detail  = entry.FullName,
            });
        }
    }
}
