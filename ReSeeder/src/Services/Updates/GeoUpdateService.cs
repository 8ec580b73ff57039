/*
 * Checks and refreshes two GeoLite2 database files kept in a "data" folder under the application
 * base directory, using a remote eight-digit date file as the version marker. GetLocalDate reads
 * the stored date, CheckAsync fetches the remote date and compares the two as strings, and
 * DownloadAsync fetches each database into a .tmp file, swaps it in, and only then writes the date
 * locally. The stored date is whatever string DownloadAsync receives, so passing CheckAsync's
 * RemoteDate keeps the marker in step with the files. Errors, including cancellation, are logged
 * and turned into a Failed status or false instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services.Updates;

// =============================================================================
// Обновление GeoLite2 баз.
// Хранение: <папка приложения>\data\geolite2_data.txt + .mmdb файлы.
// Загрузка: через <file>.tmp → удаление старого файла → переименование.
// !! data/ живёт РЯДОМ с exe, НЕ в %APPDATA%\ReSeeder\data !!
// =============================================================================

public sealed class GeoCheckResult
{
    /// <summary>
    /// Both dates stay empty when Status is Failed, because neither failure path in CheckAsync sets
    /// them; an empty LocalDate next to a valid RemoteDate means the local date file was missing or
    /// unreadable.
    /// </summary>
    public string LocalDate  { get; init; } = "";
    public string RemoteDate { get; init; } = "";
    public GeoCheckStatus Status { get; init; }
    public string? ErrorMessage { get; init; }
}

public static class GeoUpdateService
{
    /// <summary>
    /// One static client serves both the date check and the database downloads, so it is never
    /// disposed.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMinutes(5),
    };

    /// <summary>
    /// Read from the environment on every access; an override must end with a slash, because
    /// "maxmind/" and the file names are appended directly.
    /// </summary>
    private static string BaseUrl   => (Environment.GetEnvironmentVariable("RESEEDER_DOWNLOADS_URL") ?? "https://downloads.example/data/") + "maxmind/";
    private const string DateFile   = "geolite2_data.txt";
    /// <summary>
    /// Downloaded one after another in this order; if the second fails, the first is already
    /// replaced but the date file is not, so the next check still reports an update.
    /// </summary>
    private static readonly string[] DbFiles = ["GeoLite2-ASN.mmdb", "GeoLite2-City.mmdb"];

    /// <summary>
    /// Resolved against the base directory itself, with no step up out of a Data folder as
    /// AppUpdateService.InstallRoot does.
    /// </summary>
    private static string DataDir     => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
    private static string LocalDatePath => Path.Combine(DataDir, DateFile);

    // ── Публичный API ────────────────────────────────────────────────────────

    /// <summary>Чтение локальной даты из data/geolite2_data.txt. Возвращает "" если файла нет.</summary>
    public static string GetLocalDate()
    {
        try
        {
            // Trim drops a trailing newline so CheckAsync compares only the digits; any read error
            // gives "" exactly like a missing file.
            return File.Exists(LocalDatePath)
                ? File.ReadAllText(LocalDatePath).Trim()
                : "";
        }
        catch { return ""; }
    }

    /// <summary>Форматирует YYYYMMDD в ДД.ММ.ГГГГ.</summary>
    public static string FormatDate(string yyyymmdd)
    {
        // Example: "12345678" becomes "78.56.1234"; any other length or a non-digit character
        // gives a dash.
        if (yyyymmdd.Length == 8 && yyyymmdd.All(char.IsDigit))
            return $"{yyyymmdd[6..8]}.{yyyymmdd[4..6]}.{yyyymmdd[0..4]}";
        return "—";
    }

    /// <summary>Проверяет актуальность баз по удалённому файлу с датой.</summary>
    public static async Task<GeoCheckResult> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var raw = await _http.GetStringAsync(BaseUrl + DateFile, ct);
            var remoteDate = raw.Trim();

            // Only the remote value is validated; a malformed local date is still compared as is.
            if (!(remoteDate.Length == 8 && remoteDate.All(char.IsDigit)))
                return new GeoCheckResult { Status = GeoCheckStatus.Failed, ErrorMessage = $"Bad remote date: '{remoteDate}'" };

            var localDate = GetLocalDate();
            // Ordinal comparison orders equal-length digit strings by date; an empty local date
            // sorts before any remote date, so a missing file yields UpdateAvailable, and a local
            // date equal to or later than the remote one yields UpToDate.
            var status = string.Compare(remoteDate, localDate, StringComparison.Ordinal) > 0
                ? GeoCheckStatus.UpdateAvailable
                : GeoCheckStatus.UpToDate;

            return new GeoCheckResult { Status = status, LocalDate = localDate, RemoteDate = remoteDate };
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[GeoUpdate] Check failed: {ex.Message}");
            return new GeoCheckResult { Status = GeoCheckStatus.Failed, ErrorMessage = ex.Message };
        }
    }

    /// <summary>Скачивает оба .mmdb через .tmp с последующей заменой.</summary>
    public static async Task<bool> DownloadAsync(string remoteDate, IProgress<(string file, double percent)>? progress = null, CancellationToken ct = default)
    {
        try
        {
            Directory.CreateDirectory(DataDir);

            foreach (var file in DbFiles)
            {
                var tmp  = Path.Combine(DataDir, file + ".tmp");
                var final = Path.Combine(DataDir, file);

                using (var resp = await _http.GetAsync(BaseUrl + file, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    resp.EnsureSuccessStatusCode();

                    var total = resp.Content.Headers.ContentLength ?? -1L;
                    await using var input = await resp.Content.ReadAsStreamAsync(ct);
                    await using var output = File.Create(tmp);

                    var buf = new byte[81920];
                    long read = 0;
                    int n;
                    while ((n = await input.ReadAsync(buf, ct)) > 0)
                    {
                        await output.WriteAsync(buf.AsMemory(0, n), ct);
                        read += n;
                        // Progress is reported only when Content-Length is known, as a fraction
                        // from 0 to 1 per file rather than a percentage.
                        if (total > 0)
                            progress?.Report((file, (double)read / total));
                    }
                }

                // Замена: удаляем старый и переименовываем новый.
                if (File.Exists(final)) File.Delete(final);
                // The old file is deleted first because File.Move without overwrite throws when
                // the target exists; a failed download leaves the .tmp behind, and File.Create
                // truncates it on the next attempt.
                File.Move(tmp, final);
            }

            // Written only after both files are in place, so the date never claims a download that
            // did not finish.
            await File.WriteAllTextAsync(LocalDatePath, remoteDate, ct);
            DebugLog.Write($"[GeoUpdate] Downloaded: {remoteDate}");
            return true;
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[GeoUpdate] Download failed: {ex}");
            return false;
        }
    }
}
