/*
 * Keeps a local copy of a remote JSON manifest in the base directory's data folder and uses it to
 * decide whether a newer app version is published and whether the tracker list needs refreshing.
 * CheckAsync fetches the remote manifest, loads the local one, compares app versions numerically
 * and tracker dates as strings, and when the remote tracker date is newer downloads trackers.json,
 * checks it is a JSON array, swaps it in, and records the new date in the local manifest. App
 * updates are only reported through ManifestCheckResult, never downloaded here. Load and fetch
 * errors are logged and become an empty manifest or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services.Updates;

// =============================================================================
// ReSeeder manifest service.
// manifest.json is remote source of truth for app version metadata.
// trackers.json is a separate artifact referenced via manifest.trackers.date.
// =============================================================================

public sealed class Manifest
{
    /// <summary>
    /// When a section is absent from the JSON, the new() default stays, so CheckAsync can read
    /// nested fields without null checks.
    /// </summary>
    [JsonPropertyName("app")]
    public ManifestAppInfo App { get; set; } = new();

    [JsonPropertyName("trackers")]
    public ManifestTrackersInfo Trackers { get; set; } = new();
}

public sealed class ManifestAppInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("release_date")]
    public string ReleaseDate { get; set; } = "";

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = "";

    /// <summary>
    /// If true, the app update requires replacing GeoLite2 data files.
    /// UI must show a blocking warning before downloading.
    /// </summary>
    [JsonPropertyName("db_breaking")]
    public bool DbBreaking { get; set; }

    [JsonPropertyName("db_warning")]
    public Dictionary<string, string> DbWarning { get; set; } = new();

    /// <summary>
    /// Per-version changelog lines from remote manifest. Key is displayed as section header.
    /// Expected remote order is newest -> oldest, but UI should still group by version order as received.
    /// </summary>
    [JsonPropertyName("changelog")]
    public Dictionary<string, List<string>> Changelog { get; set; } = new();
}

public sealed class ManifestTrackersInfo
{
    [JsonPropertyName("date")]
    public string Date { get; set; } = "";
}

public static class ManifestService
{
    /// <summary>
    /// Short timeout shared by the manifest fetch and the trackers download.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        Encoder       = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// An override must end with a slash, because the relative paths below are appended directly.
    /// </summary>
    private static string DownloadsUrl => Environment.GetEnvironmentVariable("RESEEDER_DOWNLOADS_URL") ?? "https://downloads.example/data/";
    private static string ManifestUrl  => DownloadsUrl + "reseeder/manifest.json";
    private static string TrackersUrl  => DownloadsUrl + "reseeder/trackers.json";
    private const string ManifestFile = "manifest.json";
    private const string TrackersFile = "trackers.json";

    private static string DataDir          => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
    private static string LocalManifestPath => System.IO.Path.Combine(DataDir, ManifestFile);
    private static string LocalTrackersPath => System.IO.Path.Combine(DataDir, TrackersFile);

    /// <summary>
    /// A missing or unreadable file gives an empty Manifest: its empty App.Version disables
    /// app-update detection in CheckAsync, and its empty Trackers.Date makes any remote date count
    /// as newer.
    /// </summary>
    public static Manifest LoadLocal()
    {
        try
        {
            if (!System.IO.File.Exists(LocalManifestPath))
                return new();
            var json = System.IO.File.ReadAllText(LocalManifestPath);
            return JsonSerializer.Deserialize<Manifest>(json) ?? new();
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[Manifest] Local load failed: {ex.Message}");
            return new();
        }
    }

    /// <summary>
    /// Has no catch, so a write error propagates; inside CheckAsync it escapes CheckAsync after the
    /// trackers file has already been replaced.
    /// </summary>
    public static async Task SaveLocalAsync(Manifest m, CancellationToken ct = default)
    {
        System.IO.Directory.CreateDirectory(DataDir);
        var json = JsonSerializer.Serialize(m, _jsonOpts);
        await System.IO.File.WriteAllTextAsync(LocalManifestPath, json, ct);
    }

    /// <summary>
    /// Returns null on network or parse failure, and also when the body is the JSON literal null.
    /// </summary>
    public static async Task<Manifest?> FetchRemoteAsync(CancellationToken ct = default)
    {
        try
        {
            var raw = await _http.GetStringAsync(ManifestUrl, ct);
            return JsonSerializer.Deserialize<Manifest>(raw);
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[Manifest] Remote fetch failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Compares remote manifest with local data and takes automatic actions:
    /// - trackers.json: download if remote date > local manifest trackers date.
    /// - app version differences do NOT trigger automatic download; UI must surface them.
    /// </summary>
    public static async Task<ManifestCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var remote = await FetchRemoteAsync(ct);
        if (remote is null)
            return new() { Status = ManifestCheckStatus.Failed, ErrorMessage = "remote unavailable" };

        var local = LoadLocal();
        // Both versions must be non-empty, so an empty local manifest never reports an app update.
        var appUpdate = !string.IsNullOrEmpty(remote.App.Version)
                     && !string.IsNullOrEmpty(local.App.Version)
                     && CompareVersions(remote.App.Version, local.App.Version) > 0;

        var oldDate = local.Trackers.Date;
        var newDate = remote.Trackers.Date;

        // Ordinal string comparison assumes both dates use the same fixed-width digit format; an
        // empty local date always triggers a download.
        if (!string.IsNullOrEmpty(newDate) && string.Compare(newDate, oldDate, StringComparison.Ordinal) > 0)
        {
            var ok = await DownloadTrackersAsync(ct);
            if (ok)
            {
                local.Trackers.Date = newDate;
                // Only Trackers.Date changes; the App section is saved exactly as it was loaded,
                // not copied from the remote manifest.
                await SaveLocalAsync(local, ct);
                return new()
                {
                    Status              = ManifestCheckStatus.TrackersUpdated,
                    IsAppUpdateAvailable = appUpdate,
                    RemoteAppVersion     = remote.App.Version,
                    LocalAppVersion      = local.App.Version,
                    RemoteApp            = remote.App,
                    OldTrackersDate      = oldDate,
                    NewTrackersDate      = newDate,
                };
            }
            // The failed result still carries the app-update flag and remote version, so a version
            // notice can be shown even when the trackers download failed.
            return new()
            {
                Status              = ManifestCheckStatus.Failed,
                IsAppUpdateAvailable = appUpdate,
                RemoteAppVersion     = remote.App.Version,
                ErrorMessage         = "trackers download failed",
            };
        }

        return new()
        {
            Status              = ManifestCheckStatus.UpToDate,
            IsAppUpdateAvailable = appUpdate,
            RemoteAppVersion     = remote.App.Version,
            LocalAppVersion      = local.App.Version,
            RemoteApp            = remote.App,
            OldTrackersDate      = oldDate,
            NewTrackersDate      = newDate,
        };
    }

    /// <summary>
    /// Parsing before writing means invalid JSON throws, is caught, and returns false, and a
    /// non-array root also returns false; in both cases the existing file and stored date stay
    /// untouched.
    /// </summary>
    private static async Task<bool> DownloadTrackersAsync(CancellationToken ct = default)
    {
        try
        {
            System.IO.Directory.CreateDirectory(DataDir);
            var tmp = LocalTrackersPath + ".tmp";
            var raw = await _http.GetStringAsync(TrackersUrl, ct);

            // Validate: root must be a JSON array.
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                DebugLog.Write("[Manifest] trackers.json: root is not an array");
                return false;
            }

            await System.IO.File.WriteAllTextAsync(tmp, raw, ct);
            // The old file is deleted first because File.Move without overwrite throws when the
            // target exists.
            if (System.IO.File.Exists(LocalTrackersPath)) System.IO.File.Delete(LocalTrackersPath);
            System.IO.File.Move(tmp, LocalTrackersPath);
            return true;
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[Manifest] trackers download failed: {ex.Message}");
            return false;
        }
    }

    public static string FormatDate(string yyyymmdd)
    {
        if (yyyymmdd.Length == 8 && yyyymmdd.All(char.IsDigit))
            return $"{yyyymmdd[6..8]}.{yyyymmdd[4..6]}.{yyyymmdd[0..4]}";
        return "—";
    }

    /// <summary>
    /// Splits on dots and treats a non-numeric segment as 0; missing trailing segments count as 0.
    /// Example: "1.10" against "1.9" returns 10 − 9 = 1, and "1.2" against "1.2.0" returns 0. Only
    /// the sign of the result is meaningful.
    /// </summary>
    private static int CompareVersions(string a, string b)
    {
        var ap = a.Split('.').Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();
        var bp = b.Split('.').Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();
        for (int i = 0; i < Math.Max(ap.Length, bp.Length); i++)
        {
            var ai = i < ap.Length ? ap[i] : 0;
            var bi = i < bp.Length ? bp[i] : 0;
            if (ai != bi) return ai - bi;
        }
        return 0;
    }
}

/// <summary>
/// Fields that a failure path in CheckAsync does not set stay null; a Failed result caused by an
/// unavailable remote sets only Status and ErrorMessage.
/// </summary>
public sealed class ManifestCheckResult
{
    public ManifestCheckStatus Status { get; init; }
    public bool IsAppUpdateAvailable { get; init; }
    public string? RemoteAppVersion { get; init; }
    public string? LocalAppVersion { get; init; }
    public ManifestAppInfo? RemoteApp { get; init; }
    public string? OldTrackersDate { get; init; }
    public string? NewTrackersDate { get; init; }
    public string? ErrorMessage { get; init; }
}
