/*
 * Shows live peers either for one torrent or, in all-torrents mode, for every torrent with a text
 * filter, refreshing every three seconds from App.SeedingService. The constructor starts in
 * all-torrents mode when infoHash is null. The two tab handlers flip _isAllMode, swap which grid
 * is visible and refresh at once. Fetches run on a worker thread, and their results are copied
 * into the bound ObservableCollections back on the UI thread, guarded by _refreshing and _closed.
 * In single-torrent mode, a speed box sets that torrent's upload limit when it loses focus.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ReSeeder.Models;
using ReSeeder.Services;
using Wpf.Ui.Controls;

namespace ReSeeder.Views.Dialogs;

public partial class PeersWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private string _infoHash;
    private string _torrentName;
    private bool _isAllMode;
    /// <summary>
    /// Set when Closing fires; any refresh that finishes afterwards discards its result.
    /// </summary>
    private bool _closed;
    private string? _searchText;
    /// <summary>
    /// RefreshPeers is async void and is called by both the timer and the tabs, so this flag drops
    /// a call that arrives while a fetch is still running.
    /// </summary>
    private bool _refreshing;

    public System.Collections.ObjectModel.ObservableCollection<PeerEntry> Peers { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<PeerEntry> AllPeers { get; } = new();

    /// <summary>
    /// Holds the last full result of GetAllPeers; the search filter rebuilds AllPeers from this
    /// list without fetching again.
    /// </summary>
    private List<PeerEntry> _allPeersUnfiltered = new();

    public PeersWindow(string infoHash, string torrentName)
    {
        _infoHash = infoHash;
        _torrentName = torrentName;
        _isAllMode = infoHash == null;

        InitializeComponent();

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        };

        TxtTorrentName.Text = torrentName ?? "All torrents";
        PeersGrid.ItemsSource = Peers;
        AllPeersGrid.ItemsSource = AllPeers;

        if (_isAllMode)
        {
            PeersGrid.Visibility = Visibility.Collapsed;
            AllPeersGrid.Visibility = Visibility.Visible;
        }

        UpdateTabState();
        RefreshPeers();

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += (_, _) => RefreshPeers();
        _timer.Start();

        // Stopping the timer on Closing stops ticks from starting new fetches once the window is
        // going away.
        Closing += (_, _) =>
        {
            _closed = true;
            _timer.Stop();
        };
    }

    /// <summary>
    /// In all-torrents mode the new hash and name are only stored; they take effect when the
    /// single-torrent tab is chosen.
    /// </summary>
    public void SwitchTorrent(string infoHash, string torrentName)
    {
        _infoHash = infoHash;
        _torrentName = torrentName;
        if (!_isAllMode)
        {
            TxtTorrentName.Text = torrentName;
            RefreshPeers();
        }
    }

    private void TabSingle_Click(object sender, RoutedEventArgs e)
    {
        _isAllMode = false;
        PeersGrid.Visibility = Visibility.Visible;
        AllPeersGrid.Visibility = Visibility.Collapsed;
        TxtTorrentName.Text = _torrentName ?? "";
        UpdateTabState();
        RefreshPeers();
    }

    private void TabAll_Click(object sender, RoutedEventArgs e)
    {
        _isAllMode = true;
        PeersGrid.Visibility = Visibility.Collapsed;
        AllPeersGrid.Visibility = Visibility.Visible;
        UpdateTabState();
        RefreshPeers();
    }

    private void UpdateTabState()
    {
        TabSingle.Opacity = _isAllMode ? 0.5 : 1.0;
        TabAll.Opacity = _isAllMode ? 1.0 : 0.5;
        SpeedLimitPanel.Visibility = _isAllMode ? Visibility.Collapsed : Visibility.Visible;
        SearchBox.Visibility = _isAllMode ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Clicking anywhere outside a TextBox moves focus to the window, which makes a focused speed
    /// box lose focus and apply its value.
    /// </summary>
    private void RootGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not System.Windows.Controls.TextBox)
            System.Windows.Input.FocusManager.SetFocusedElement(this, this);
    }

    private void LimitBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // SelectAll is queued at Input priority instead of run inline, so it happens after the
        // current focus handling has finished.
        if (sender is System.Windows.Controls.TextBox tb)
            tb.Dispatcher.BeginInvoke(() => tb.SelectAll(), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void LimitBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter commits the same way as clicking away: focus leaves the box, and its LostFocus
        // handler applies the limit.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            System.Windows.Input.FocusManager.SetFocusedElement(this, this);
            e.Handled = true;
        }
    }

    private void TbTorrentSpeedLimit_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_infoHash == null || _isAllMode) return;

        var mbps = MainWindow.ParseMbps(TbTorrentSpeedLimit.Text);
        // Multiplies Mbps by 1024 to get the KiBps value passed on, so 2.5 becomes 2560; the int
        // cast drops any fraction.
        var perTorrentKiBps = (int)(mbps * 1024);
        App.SeedingService.SetTorrentUploadRateLimit(_infoHash, perTorrentKiBps);
        // Rewrites the box with the formatted parsed value, so it shows what was actually applied.
        TbTorrentSpeedLimit.Text = MainWindow.FormatMbps(mbps);
        App.LogService.Info(LocalizationService.T("Log.TorrentUploadLimit", _torrentName, mbps == 0 ? LocalizationService.T("Log.Unlimited") : LocalizationService.T("Log.UploadLimitMbps", MainWindow.FormatMbps(mbps))));
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _searchText = string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim();
        ApplyAllPeersFilter();
    }

    private void ApplyAllPeersFilter()
    {
        AllPeers.Clear();
        // Matches a case-insensitive substring across seven fields; a blank search shows every
        // cached peer.
        var peers = _searchText == null
            ? _allPeersUnfiltered
            : _allPeersUnfiltered.Where(p =>
                p.IpAddress.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                p.Country.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                p.City.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                p.Isp.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                p.Client.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                p.TrackerName.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                p.TorrentName.Contains(_searchText, StringComparison.OrdinalIgnoreCase));

        foreach (var p in peers)
            AllPeers.Add(p);

        // Counts the filtered list, not the unfiltered one.
        TxtPeerCount.Text = $"Peers: {AllPeers.Count}";
    }

    private async void RefreshPeers()
    {
        if (_refreshing || _closed) return;
        _refreshing = true;
        try
        {
            if (_isAllMode)
            {
                var unfiltered = await System.Threading.Tasks.Task.Run(() => App.SeedingService.GetAllPeers());
                // The window may have closed during the await; in that case its collections are
                // not touched.
                if (_closed) return;
                _allPeersUnfiltered = unfiltered;
                TxtTorrentName.Text = "All torrents";
                ApplyAllPeersFilter();
            }
            else
            {
                // Single mode with no torrent chosen yet leaves the grid as it is.
                if (_infoHash == null) { _refreshing = false; return; }

                var peers = await System.Threading.Tasks.Task.Run(() => App.SeedingService.GetPeers(_infoHash));
                if (_closed) return;
                Peers.Clear();
                foreach (var p in peers)
                    Peers.Add(p);
                TxtPeerCount.Text = $"Peers: {peers.Count}";
            }
        }
        finally { _refreshing = false; }
    }
}
