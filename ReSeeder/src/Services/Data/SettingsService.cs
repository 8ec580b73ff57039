/*
 * Keeps the user settings in memory and moves them as strings to and from the database's key-value
 * settings store. Until LoadAsync runs, the properties hold their initializer defaults, and
 * missing or unparsable entries fall back to those same defaults. Booleans are stored as lowercase
 * "true"/"false". Autostart is the exception: its live state comes from the current user's Windows
 * Run registry key, which SaveAsync updates through ApplyAutostart. Tracker list version and
 * last-check time are saved by SaveTrackersStateAsync, not by SaveAsync.
 */
using System.Globalization;

using Microsoft.Win32;

namespace ReSeeder.Services.Data;

public class SettingsService
{
    private readonly DatabaseService _db;

    /// <summary>
    /// Per-user autostart key; a value named AppName there makes Windows launch the program at
    /// sign-in.
    /// </summary>
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "ReSeeder";

    public bool IsDarkTheme { get; set; } = true;
    public string Language { get; set; } = "ru-RU";
    public int SeedingPort { get; set; } = 55123;
    public int UploadSpeedLimitKb { get; set; }
    public int MaxConcurrentSeeds { get; set; }
    public int MaxGlobalConnections { get; set; } = 200;
    public int MaxConnectionsPerTorrent { get; set; } = 50;
    public int UnchokeSlotsLimit { get; set; } = 8;
    public long MinFileSizeBytes { get; set; } = 4194304L;
    public bool FilterVideoOnly { get; set; }
    public bool FilterAudioOnly { get; set; }
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; }
    public string? LastTorrentPath { get; set; }
    public string? LastMediaPath { get; set; }
    public int TrackersVersion { get; set; }
    public DateTime TrackersLastCheckUtc { get; set; } = DateTime.MinValue;

    public SettingsService(DatabaseService db)
    {
        _db = db;
    }

    public async Task LoadAsync()
    {
        var darkVal = await _db.GetSettingAsync("IsDarkTheme");
        // Dark theme stays on unless a value other than "true" is stored, so a fresh database
        // starts dark.
        IsDarkTheme = darkVal == null || darkVal == "true";

        var langVal = await _db.GetSettingAsync("Language");
        // On first load the language comes from DetectDefaultCulture and is written back at once,
        // so later loads keep it even if the system culture changes.
        if (langVal == null)
        {
            Language = LocalizationService.DetectDefaultCulture();
            await _db.SetSettingAsync("Language", Language);
        }
        else
        {
            Language = langVal;
        }

        var portVal = await _db.GetSettingAsync("SeedingPort");
        // A missing or non-numeric port falls back to 55123.
        SeedingPort = int.TryParse(portVal, out var port) ? port : 55123;

        var uploadVal = await _db.GetSettingAsync("UploadSpeedLimitKb");
        UploadSpeedLimitKb = int.TryParse(uploadVal, out var ul) ? ul : 0;

        var maxSeedsVal = await _db.GetSettingAsync("MaxConcurrentSeeds");
        MaxConcurrentSeeds = int.TryParse(maxSeedsVal, out var ms) ? ms : 0;

        var maxGlobalConn = await _db.GetSettingAsync("MaxGlobalConnections");
        MaxGlobalConnections = int.TryParse(maxGlobalConn, out var mgc) ? mgc : 200;

        var maxPerTorConn = await _db.GetSettingAsync("MaxConnectionsPerTorrent");
        MaxConnectionsPerTorrent = int.TryParse(maxPerTorConn, out var mptc) ? mptc : 50;

        var unchokeVal = await _db.GetSettingAsync("UnchokeSlotsLimit");
        UnchokeSlotsLimit = int.TryParse(unchokeVal, out var uns) ? uns : 8;

        var minSizeVal = await _db.GetSettingAsync("MinFileSizeBytes");
        // Values below 16384, the smallest standard piece length, are rejected as well: a stored
        // "1000" becomes 4194304, the 4 MiB default.
        MinFileSizeBytes = long.TryParse(minSizeVal, out var mfs) && mfs >= 16384L
            ? mfs : 4194304L;

        var videoOnlyVal = await _db.GetSettingAsync("FilterVideoOnly");
        FilterVideoOnly = videoOnlyVal == "true";

        var audioOnlyVal = await _db.GetSettingAsync("FilterAudioOnly");
        FilterAudioOnly = audioOnlyVal == "true";

        // Read from the registry rather than from the saved setting, so a change made directly to
        // the Run key shows up here.
        StartWithWindows = IsInStartupRegistry();

        var trayVal = await _db.GetSettingAsync("MinimizeToTray");
        MinimizeToTray = trayVal == "true";

        // Both path settings stay null when they were never saved.
        LastTorrentPath = await _db.GetSettingAsync("LastTorrentPath");

        LastMediaPath = await _db.GetSettingAsync("LastMediaPath");

        var trackersVersion = await _db.GetSettingAsync("TrackersVersion");
        TrackersVersion = int.TryParse(trackersVersion, out var tv) ? tv : 0;

        var lastCheck = await _db.GetSettingAsync("TrackersLastCheckUtc");
        // RoundtripKind keeps the kind that the "o" format in SaveTrackersStateAsync writes; a
        // missing or malformed value gives DateTime.MinValue.
        TrackersLastCheckUtc = DateTime.TryParse(lastCheck, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var dt) ? dt : DateTime.MinValue;

        // Hidden columns: migrate from old key to new key
        await MigrateHiddenColumns("HiddenPeerColumns", "Hidden_Peers",
            "Port,↓ Speed,Downloaded,Dir.,Source,Type,Encr.");
        await MigrateHiddenColumns("HiddenAllPeerColumns", "Hidden_AllPeers",
            "Port,↓ Speed,Downloaded,Dir.,Source,Type,Encr.");
    }

    /// <summary>
    /// Copies a setting to a new key once. If the new key exists nothing changes; otherwise it
    /// takes the old key's value or the given default. The old key is left in place.
    /// </summary>
    private async Task MigrateHiddenColumns(string oldKey, string newKey, string defaultValue)
    {
        // If new key already exists, nothing to migrate
        var newVal = await _db.GetSettingAsync(newKey);
        if (newVal != null)
            return;

        // Try to read from old key
        var oldVal = await _db.GetSettingAsync(oldKey);
        // Only null triggers the default, so an old value that exists but is empty is copied as
        // is.
        await _db.SetSettingAsync(newKey, oldVal ?? defaultValue);
    }

    public async Task SaveAsync()
    {
        // ToLower turns "True"/"False" into the "true"/"false" form that LoadAsync compares
        // against.
        await _db.SetSettingAsync("IsDarkTheme", IsDarkTheme.ToString().ToLower());
        await _db.SetSettingAsync("Language", Language);
        await _db.SetSettingAsync("SeedingPort", SeedingPort.ToString());
        await _db.SetSettingAsync("UploadSpeedLimitKb", UploadSpeedLimitKb.ToString());
        await _db.SetSettingAsync("MaxConcurrentSeeds", MaxConcurrentSeeds.ToString());
        await _db.SetSettingAsync("MaxGlobalConnections", MaxGlobalConnections.ToString());
        await _db.SetSettingAsync("MaxConnectionsPerTorrent", MaxConnectionsPerTorrent.ToString());
        await _db.SetSettingAsync("UnchokeSlotsLimit", UnchokeSlotsLimit.ToString());
        await _db.SetSettingAsync("MinFileSizeBytes", MinFileSizeBytes.ToString());
        await _db.SetSettingAsync("FilterVideoOnly", FilterVideoOnly.ToString().ToLower());
        await _db.SetSettingAsync("FilterAudioOnly", FilterAudioOnly.ToString().ToLower());
        // Written to the database, though LoadAsync takes autostart from the registry instead.
        await _db.SetSettingAsync("StartWithWindows", StartWithWindows.ToString().ToLower());
        await _db.SetSettingAsync("MinimizeToTray", MinimizeToTray.ToString().ToLower());

        // A null path skips the write, so the last stored path is kept.
        if (LastTorrentPath != null)
            await _db.SetSettingAsync("LastTorrentPath", LastTorrentPath);
        if (LastMediaPath != null)
            await _db.SetSettingAsync("LastMediaPath", LastMediaPath);

        // The registry is updated after the database writes. ApplyAutostart swallows its own
        // errors, so SaveAsync does not fail on them.
        ApplyAutostart();
    }

    /// <summary>
    /// Runs separately from SaveAsync, so call it after changing TrackersVersion or
    /// TrackersLastCheckUtc.
    /// </summary>
    public async Task SaveTrackersStateAsync()
    {
        await _db.SetSettingAsync("TrackersVersion", TrackersVersion.ToString());
        // The round-trip "o" format keeps full precision and the DateTime kind, and the
        // RoundtripKind parse in LoadAsync relies on this.
        await _db.SetSettingAsync("TrackersLastCheckUtc",
            TrackersLastCheckUtc.ToString("o", CultureInfo.InvariantCulture));
    }

    private bool IsInStartupRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            // Only the presence of the value counts, not whether it points to this executable; any
            // registry error reads as off.
            return key?.GetValue(AppName) != null;
        }
        catch { return false; }
    }

    public void ApplyAutostart()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            // If the Run key cannot be opened for writing, nothing changes.
            if (key == null) return;

            if (StartWithWindows)
            {
                var path = Environment.ProcessPath;
                // The path is quoted so a location containing spaces still launches; with no
                // process path the existing entry is left as it is.
                if (path != null)
                    key.SetValue(AppName, $"\"{path}\"");
            }
            else
            {
                // Passing false makes deleting an absent value a no-op instead of an exception.
                key.DeleteValue(AppName, false);
            }
        }
        catch { }
    }
}
