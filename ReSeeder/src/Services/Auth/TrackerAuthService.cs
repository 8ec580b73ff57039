/*
 * Answers tracker authorization questions for the app. The three verify methods log a localized
 * warning that names the tracker and complete at once with false. GetAuthorizedTrackerNamesAsync
 * reads the stored authorized trackers from the database and returns their names.
 */
using System.Net.Http;
using System.Net.Http.Json;

using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services.Auth;

public class TrackerAuthService
{
    private readonly DatabaseService _db;
    private readonly LogService _log;

    public TrackerAuthService(DatabaseService db, LogService log)
    {
        _db = db;
        _log = log;
    }

    /// <summary>
    /// Completes synchronously with false, so callers always get an unverified result.
    /// </summary>
    public Task<bool> VerifyPasskeyAsync(string trackerName, string passkey)
    {
        _log.Warn(LocalizationService.T("Log.ApiAuthNotImplemented", trackerName));
        return Task.FromResult(false);
    }

    public Task<bool> VerifyLoginAsync(string trackerName, string login, string password)
    {
        _log.Warn(LocalizationService.T("Log.ApiAuthNotImplemented", trackerName));
        return Task.FromResult(false);
    }

    public Task<bool> VerifyApiKeyAsync(string trackerName, string apiKey)
    {
        _log.Warn(LocalizationService.T("Log.ApiAuthNotImplemented", trackerName));
        return Task.FromResult(false);
    }

    public async Task<HashSet<string>> GetAuthorizedTrackerNamesAsync()
    {
        var records = await _db.GetAllAuthorizedTrackersAsync();
        // Names are compared ignoring case, so "Tracker" and "tracker" collapse to one entry and
        // lookups match either spelling.
        return records.Select(r => r.TrackerName).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
