using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ReSeeder.Models;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services.Scanning;

/// <summary>
/// Разрешает hostname трекера / source / comment / имя файла в каноническое имя
/// (display_name) через trackers.json.
/// </summary>
public static class TrackerRegistry
{
    /// <summary>
    /// Null until Load runs. While it is null, Save does nothing and ReloadFromDisk returns false.
    /// </summary>
    private static string? _jsonPath;
    private static List<TrackerEntry> _entries = [];
    /// <summary>
    /// These are checked before any entry, so no tracker domain can claim them. A match returns an
    /// empty string rather than null, which lets callers tell "ignored" from "unknown".
    /// </summary>
    private static readonly string[] IgnorePatterns =
    [
        "retracker.local",
        "localhost",
        "*.local",
    ];

    /// <summary>Событие вызывается после успешного ReloadFromDisk.</summary>
    public static event Action? Changed;

    public static IReadOnlyList<TrackerEntry> Entries => _entries;

    /// <summary>
    /// The path is kept even when the read fails, so later Save and ReloadFromDisk still target
    /// this file. A read error, a parse error or a JSON null all leave an empty list.
    /// </summary>
    public static void Load(string jsonPath)
    {
        _jsonPath = jsonPath;
        try
        {
            var json = File.ReadAllText(jsonPath);
            _entries = JsonSerializer.Deserialize<List<TrackerEntry>>(json) ?? [];
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[TrackerRegistry] Load failed: {ex.Message}");
            _entries = [];
        }
    }

    public static TrackerEntry? FindById(string id)
        => _entries.FirstOrDefault(e => e.Id == id);

    public static TrackerEntry? FindByName(string displayName)
        => _entries.FirstOrDefault(e => e.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An unknown name or a missing Auth gives null, and null &gt; 0 is false.
    /// </summary>
    public static bool HasAuthMethods(string displayName)
        => FindByName(displayName)?.Auth?.Methods.Count > 0;

    /// <summary>
    /// An unknown id does nothing. The check is case-insensitive and runs after each Add, so
    /// duplicates in newDomains or case variants are added only once. The file is written only if
    /// something was added.
    /// </summary>
    public static void EnrichDomains(string id, List<string> newDomains)
    {
        var entry = FindById(id);
        if (entry == null) return;
        bool changed = false;
        foreach (var d in newDomains)
        {
            if (!entry.Domains.Contains(d, StringComparer.OrdinalIgnoreCase))
            {
                entry.Domains.Add(d);
                changed = true;
            }
        }
        if (changed) Save();
    }

    /// <summary>
    /// Errors are only logged, so the caller cannot tell that the write failed.
    /// </summary>
    public static void Save()
    {
        if (_jsonPath == null) return;
        try
        {
            var opts = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(_entries, opts);
            File.WriteAllText(_jsonPath, json);
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[TrackerRegistry] Save failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Перечитать trackers.json с диска и обновить в памяти.
    /// Возвращает true, если загружен непустой список.
    /// </summary>
    public static bool ReloadFromDisk()
    {
        if (_jsonPath == null) return false;
        try
        {
            var json = File.ReadAllText(_jsonPath);
            var list = JsonSerializer.Deserialize<List<TrackerEntry>>(json);
            // A null or empty parse keeps the current entries and does not raise Changed, so an
            // empty file cannot wipe the registry.
            if (list == null || list.Count == 0)
            {
                DebugLog.Write("[TrackerRegistry] Reload: parsed empty/null, keeping current");
                return false;
            }
            _entries = list;
            DebugLog.Write($"[TrackerRegistry] Reloaded: entries={list.Count}");
            // A throwing handler is logged and does not turn the reload into a failure. Handlers
            // after the one that threw are not called.
            try { Changed?.Invoke(); } catch (Exception ex) { DebugLog.Write($"[TrackerRegistry] Changed handler failed: {ex.Message}"); }
            return true;
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[TrackerRegistry] Reload failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Matching is case-insensitive. The ignore list is checked first, then entries in file order,
    /// and the first matching domain wins. Returns "" for an ignored host and null for no match.
    /// </summary>
    public static string? Resolve(string hostname)
    {
        hostname = hostname.ToLowerInvariant();
        foreach (var p in IgnorePatterns)
        {
            if (MatchesPattern(hostname, p)) return "";
        }
        foreach (var entry in _entries)
        {
            foreach (var dp in entry.Domains)
            {
                if (MatchesPattern(hostname, dp.ToLowerInvariant()))
                    return entry.DisplayName;
            }
        }
        return null;
    }

    public static string? ResolveByComment(string? comment)
    {
        if (string.IsNullOrWhiteSpace(comment)) return null;
        // Substring match, case-insensitive. The first entry in list order wins.
        var lower = comment.ToLowerInvariant();
        foreach (var entry in _entries)
        {
            foreach (var p in entry.CommentPatterns)
            {
                if (lower.Contains(p.ToLowerInvariant()))
                    return entry.DisplayName;
            }
        }
        return null;
    }

    public static string? ResolveBySource(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        var lower = source.ToLowerInvariant();
        foreach (var entry in _entries)
        {
            foreach (var p in entry.SourcePatterns)
            {
                if (lower.Contains(p.ToLowerInvariant()))
                    return entry.DisplayName;
            }
        }
        return null;
    }

    public static string? ResolveByFilename(string? filename)
    {
        if (string.IsNullOrWhiteSpace(filename)) return null;
        foreach (var entry in _entries)
        {
            foreach (var p in entry.FilenamePatterns)
            {
                // FilenamePatterns are regular expressions. An invalid pattern makes Regex.IsMatch
                // throw.
                if (Regex.IsMatch(filename, p, RegexOptions.IgnoreCase))
                    return entry.DisplayName;
            }
        }
        return null;
    }

    /// <summary>
    /// "*.example.com" matches "example.com" and any subdomain depth. It does not match
    /// "badexample.com", because the suffix keeps its leading dot. Other patterns need exact
    /// equality.
    /// </summary>
    private static bool MatchesPattern(string hostname, string pattern)
    {
        if (pattern.StartsWith("*."))
        {
            var suffix = pattern[1..]; // ".example.com"
            var bare = pattern[2..];
            return hostname == bare || hostname.EndsWith(suffix);
        }
        return hostname == pattern;
    }
}
