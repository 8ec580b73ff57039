/*
 * Builds the tracker list from TrackerRegistry and tags each tracker as Unavailable, Available or
 * Authorized. The tag depends on whether its entry has auth methods and whether its name is in an
 * in-memory authorized set. That set is loaded from the database and updated by
 * MarkTrackerAuthorized and RevokeTrackerAuthorizationAsync. A tracker is suggested when it is
 * named by a torrent in AllTorrents, has auth methods and is not yet authorized. One filter string
 * feeds both the tracker list and the passkey list, and registry change events rebuild the list on
 * the UI dispatcher.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;
using ReSeeder.Services.Scanning;

namespace ReSeeder.ViewModels;

public class PasskeyViewModel : ViewModelBase
{
    private readonly LogService _log;
    private readonly DatabaseService _db;
    private string _searchText = "";
    private int _suggestedCount;
    /// <summary>
    /// Holds registry entry Ids, not names; it is cleared and refilled on each
    /// RefreshTrackerSubItems.
    /// </summary>
    private HashSet<string> _suggestedTrackerIds = [];
    private int _authorizedCount;
    private string? _passkeyFilter;
    /// <summary>
    /// Keyed by tracker name, ignoring case. LoadAuthorizedTrackersAsync replaces it with a new set
    /// that uses the same comparer.
    /// </summary>
    private HashSet<string> _authorizedTrackers = new(StringComparer.OrdinalIgnoreCase);

    public string SearchText
    {
        get => _searchText;
        // FilteredTrackers is computed on every read, so a notification is enough to refresh it.
        set { if (SetField(ref _searchText, value)) OnPropertyChanged(nameof(FilteredTrackers)); }
    }

    public IEnumerable<TrackerInfo> FilteredTrackers
    {
        get
        {
            // A deferred query, evaluated on each enumeration against the current Trackers. Filter
            // values other than the two keys leave the tracker list unfiltered apart from search.
            var query = Trackers.AsEnumerable();
            if (_passkeyFilter == "Authorized")
                query = query.Where(t => t.AuthLevel == TrackerAuthLevel.Authorized);
            else if (_passkeyFilter == "Suggested")
                query = query.Where(t => _suggestedTrackerIds.Contains(t.Id));
            // Unlike the media search, this text is not trimmed. It matches the tracker name or
            // its web address.
            if (!string.IsNullOrEmpty(_searchText))
                query = query.Where(t => t.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase) || t.WebAddress.Contains(_searchText, StringComparison.OrdinalIgnoreCase));
            return query;
        }
    }

    public int SuggestedCount
    {
        get => _suggestedCount;
        set => SetField(ref _suggestedCount, value);
    }

    public ObservableCollection<TorrentFile>? AllTorrents { get; set; }

    public ObservableCollection<TrackerInfo> Trackers { get; } = [];
    public ObservableCollection<PasskeyInfo> Passkeys { get; } = [];

    public int AuthorizedCount
    {
        get => _authorizedCount;
        set => SetField(ref _authorizedCount, value);
    }

    /// <summary>Passkeys filtered by the selected passkey tree filter.</summary>
    public IEnumerable<PasskeyInfo> FilteredPasskeys
    {
        get
        {
            // Any non-null filter, including "Authorized" and "Suggested", is taken as a tracker
            // name here. Those two values therefore match only passkeys whose tracker name equals
            // them.
            return _passkeyFilter switch
            {
                _ when _passkeyFilter != null => Passkeys.Where(p =>
                    p.TrackerName.Equals(_passkeyFilter, StringComparison.OrdinalIgnoreCase)),
                _ => Passkeys
            };
        }
    }

    /// <summary>Sets the passkey DataGrid filter.</summary>
    public void SetPasskeyFilter(string? filter)
    {
        if (_passkeyFilter == filter) return;
        _passkeyFilter = filter;
        // One filter feeds both lists, so both are announced.
        OnPropertyChanged(nameof(FilteredPasskeys));
        OnPropertyChanged(nameof(FilteredTrackers));
    }

    public ICommand RefreshCommand { get; }
    public ICommand AuthorizeCommand { get; }
    public ICommand SetPrimaryCommand { get; }

    public PasskeyViewModel(LogService log, DatabaseService db)
    {
        _log = log;
        _db = db;
        RefreshCommand = new RelayCommand(RefreshTrackers);
        AuthorizeCommand = new RelayCommand(AuthorizeSelected);
        SetPrimaryCommand = new RelayCommand(SetPrimary);
        TrackerRegistry.Changed += OnRegistryChanged;
    }

    private void OnRegistryChanged()
    {
        // Invoke runs the rebuild synchronously on the UI thread. Without a current Application
        // nothing runs.
        System.Windows.Application.Current?.Dispatcher.Invoke(RefreshTrackerSubItems);
    }

    /// <summary>Rebuilds the Trackers sub-panel list from the current TrackerRegistry.</summary>
    public void RefreshTrackerSubItems()
    {
        _suggestedTrackerIds.Clear();
        // With AllTorrents null, no tracker is suggested and SuggestedCount becomes 0.
        if (AllTorrents != null)
        {
            foreach (var tName in AllTorrents
                .Where(t => !string.IsNullOrEmpty(t.TrackerName))
                .Select(t => t.TrackerName!)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var entry = TrackerRegistry.FindByName(tName);
                // The authorized check uses the torrent's tracker name, while the tier below
                // checks entry.DisplayName.
                if (entry != null && (entry.Auth?.Methods.Count ?? 0) > 0 && !_authorizedTrackers.Contains(tName))
                    _suggestedTrackerIds.Add(entry.Id);
            }
        }
        SuggestedCount = _suggestedTrackerIds.Count;

        Trackers.Clear();
        var all = new List<TrackerInfo>();
        foreach (var entry in TrackerRegistry.Entries)
        {
            // An entry whose Auth is null or has no methods is Unavailable even if its name is in
            // the authorized set.
            var authLevel = (entry.Auth?.Methods.Count ?? 0) == 0
                ? TrackerAuthLevel.Unavailable
                : _authorizedTrackers.Contains(entry.DisplayName)
                    ? TrackerAuthLevel.Authorized
                    : TrackerAuthLevel.Available;

            all.Add(new TrackerInfo
            {
                Name = entry.DisplayName,
                WebAddress = (entry.WebAddress is not null && entry.WebAddress.Length > 0
                    ? "https://" + entry.WebAddress : "https://" + entry.DisplayName),
                AuthLevel = authLevel,
                Id = entry.Id
            });
        }
        // Authorized sorts first (0), then Available (1), then everything else (2), with ties
        // broken by name.
        foreach (var t in all.OrderBy(t => t.AuthLevel switch
        {
            TrackerAuthLevel.Available => 1,
            TrackerAuthLevel.Authorized => 0,
            _ => 2
        }).ThenBy(t => t.Name))
            Trackers.Add(t);

        // Counted from registry entries only, so an authorized name missing from the registry adds
        // nothing.
        AuthorizedCount = all.Count(t => t.AuthLevel == TrackerAuthLevel.Authorized);

        OnPropertyChanged(nameof(FilteredPasskeys));
        OnPropertyChanged(nameof(FilteredTrackers));
    }

    /// <summary>Load authorized tracker list from the database at startup.</summary>
    public async Task LoadAuthorizedTrackersAsync()
    {
        var auths = await _db.GetAllAuthorizedTrackersAsync();
        // Replaces the set without rebuilding Trackers; the tiers update on the next
        // RefreshTrackerSubItems.
        _authorizedTrackers = auths.Select(r => r.TrackerName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Mark a tracker as authorized in the in-memory cache (called after auth completes).</summary>
    public void MarkTrackerAuthorized(string trackerName)
    {
        _authorizedTrackers.Add(trackerName);
        RefreshTrackerSubItems();
    }

    /// <summary>Revoke authorization for a tracker — delete its stored auth records and mark it as unauthorized.</summary>
    public async Task RevokeTrackerAuthorizationAsync(string trackerName)
    {
        // Deletes each stored record in turn before clearing the in-memory entry and rebuilding
        // the list.
        var auths = await _db.GetTrackerAuthByNameAsync(trackerName);
        foreach (var auth in auths)
            await _db.DeleteTrackerAuthAsync(auth.Id);

        _authorizedTrackers.Remove(trackerName);
        RefreshTrackerSubItems();
        _log.Info(LocalizationService.T("Log.AuthRevoked", trackerName));
    }

    private async void RefreshTrackers()
    {
        // Errors from the manifest check or the rebuild are written to DebugLog and shown as a
        // warning. Because the method is async void, the command returns before the check
        // finishes.
        try
        {
            _log.Info(LocalizationService.T("Log.CheckingTrackerRegistry"));
            await App.PerformManifestCheckAsync(true);
            RefreshTrackerSubItems();
        }
        catch (Exception ex)
        {
            DebugLog.Write($"[PasskeyVm.Refresh] {ex}");
            _log.Warn(LocalizationService.T("Log.TrackerRegistryUpdateError"));
        }
    }

    private void AuthorizeSelected()
    {
        _log.Info(LocalizationService.T("Log.CheckingPasskeys"));
    }

    private void SetPrimary()
    {
    }
}
