using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ReSeeder.Helpers;
using ReSeeder.Models;
using ReSeeder.Services;
using ReSeeder.Services.Scanning;
using ReSeeder.Services.Updates;
using ReSeeder.ViewModels;
using ReSeeder.Views;
using ReSeeder.Views.Dialogs;

namespace ReSeeder;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private const int FixedFilterItems = 3;

    private readonly MainViewModel _vm;
    private readonly Dictionary<string, UIElement> _pages;
    private LogWindow? _logWindow;
    private PeersWindow? _peersWindow;
    private bool _navSyncing;
    private bool _selectionSyncing;
    private bool _torrentSelectionPending;
    private bool _mediaSelectionPending;
    private readonly HashSet<string> _pendingTrackerRebuilds = [];

    public MainWindow(MainViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();

        _pages = new Dictionary<string, UIElement>
        {
            ["Torrents"] = PageTorrents,
            ["Media"] = PageMedia,
            ["Seeding"] = PageSeeding,
            ["Trackers"] = PageTrackers,
            ["Statistics"] = PageStatistics,
            ["Settings"] = PageSettings,
            ["About"] = AboutFrame,
        };
        AboutFrame.Content = new AboutPage(vm.AboutVm);
        UploadLimitBox.Text = FormatMbps(vm.GlobalUploadLimitKb / 1024.0);

        vm.TorrentsVm.RequestViewRefresh = () => Dispatcher.BeginInvoke(() =>
            TorrentsGrid.GetBindingExpression(ItemsControl.ItemsSourceProperty)?.UpdateTarget());
        vm.MediaVm.RequestViewRefresh = () => Dispatcher.BeginInvoke(() =>
            MediaGrid.GetBindingExpression(ItemsControl.ItemsSourceProperty)?.UpdateTarget());

        vm.TorrentsVm.SelectedTorrents.CollectionChanged += (_, _) =>
        {
            if (_selectionSyncing || _torrentSelectionPending) return;
            _torrentSelectionPending = true;
            Dispatcher.BeginInvoke(() =>
            {
                _torrentSelectionPending = false;
                ReflectSelection(TorrentsGrid, vm.TorrentsVm.SelectedTorrents);
            });
        };
        vm.MediaVm.SelectedMediaFiles.CollectionChanged += (_, _) =>
        {
            if (_selectionSyncing || _mediaSelectionPending) return;
            _mediaSelectionPending = true;
            Dispatcher.BeginInvoke(() =>
            {
                _mediaSelectionPending = false;
                ReflectSelection(MediaGrid, vm.MediaVm.SelectedMediaFiles);
            });
        };

        vm.TorrentsVm.TrackerCounts.CollectionChanged += (_, _) =>
            ScheduleTrackerItems(NavTorrents, "Torrents", vm.TorrentsVm.TrackerCounts, vm.PasskeyVm.RefreshTrackerSubItems);
        vm.MediaVm.TrackerCounts.CollectionChanged += (_, _) => ScheduleTrackerItems(NavMedia, "Media", vm.MediaVm.TrackerCounts);
        RebuildTrackerItems(NavTorrents, "Torrents", vm.TorrentsVm.TrackerCounts);
        RebuildTrackerItems(NavMedia, "Media", vm.MediaVm.TrackerCounts);
        vm.PasskeyVm.RefreshTrackerSubItems();

        // Minimized with "Minimize to tray" on: Close() goes through App's Closing handler, which hides to the tray.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && App.SettingsService.MinimizeToTray) Close();
        };

        NavTorrents.IsSelected = true;
    }

    public Task<bool> ShowConfirmAsync(string message)
    {
        var dialog = new ConfirmDialog(LocalizationService.T("Dialog.ConfirmTitle"), message) { Owner = this };
        dialog.ShowDialog();
        return Task.FromResult(dialog.Confirmed);
    }

    public static double ParseMbps(string text)
    {
        var s = (text ?? "").Trim().Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 0;
    }

    public static string FormatMbps(double mbps) => mbps.ToString("0.##", CultureInfo.InvariantCulture);

    // ── Navigation ────────────────────────────────────────────────────────

    private async void NavTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (_navSyncing || NavTree.SelectedItem is not TreeViewItem { Tag: string tag }) return;
        await ShowPageAsync(tag);
    }

    private async Task ShowPageAsync(string tag)
    {
        var parts = tag.Split(':', 2);
        var page = parts[0];
        var filter = parts.Length > 1 ? parts[1] : null;

        _vm.ActivePageTag = tag;
        foreach (var (name, element) in _pages)
            element.Visibility = name == page ? Visibility.Visible : Visibility.Collapsed;

        switch (page)
        {
            case "Torrents":
                _vm.TorrentsVm.SetFilter(filter);
                break;
            case "Media":
                _vm.MediaVm.SetFilter(filter);
                break;
            case "Trackers":
                _vm.PasskeyVm.RefreshTrackerSubItems();
                _vm.PasskeyVm.SetPasskeyFilter(filter);
                break;
        }
        _vm.UpdateToolbarState();

        if (page == "Statistics")
            await _vm.StatisticsVm.RefreshAsync();
    }

    private void ScheduleTrackerItems(TreeViewItem parent, string page, IEnumerable<TrackerCount> counts, Action? afterRebuild = null)
    {
        if (!_pendingTrackerRebuilds.Add(page)) return;
        Dispatcher.BeginInvoke(() =>
        {
            _pendingTrackerRebuilds.Remove(page);
            RebuildTrackerItems(parent, page, counts);
            afterRebuild?.Invoke();
        });
    }

    private void RebuildTrackerItems(TreeViewItem parent, string page, IEnumerable<TrackerCount> counts)
    {
        var active = _vm.ActivePageTag;
        var found = false;
        _navSyncing = true;
        try
        {
            while (parent.Items.Count > FixedFilterItems)
                parent.Items.RemoveAt(FixedFilterItems);
            foreach (var tc in counts)
            {
                var tag = page + ":" + tc.TrackerName;
                found |= tag == active;
                parent.Items.Add(new TreeViewItem
                {
                    Tag = tag,
                    Header = $"{tc.TrackerName} ({tc.Count})",
                    IsSelected = tag == active,
                });
            }
            found |= parent.Items.OfType<TreeViewItem>().Take(FixedFilterItems).Any(i => Equals(i.Tag, active));
            if (!found && active.StartsWith(page + ":"))
                parent.IsSelected = true;
        }
        finally
        {
            _navSyncing = false;
        }
        if (!found && active.StartsWith(page + ":"))
            _ = ShowPageAsync(page);
    }

    // ── Toolbar ───────────────────────────────────────────────────────────

    private void Log_Click(object sender, RoutedEventArgs e)
    {
        if (_logWindow != null)
        {
            if (_logWindow.WindowState == WindowState.Minimized) _logWindow.WindowState = WindowState.Normal;
            _logWindow.Activate();
            return;
        }
        _logWindow = new LogWindow { DataContext = _vm.LogVm, Owner = this };
        _logWindow.Closed += (_, _) => _logWindow = null;
        _logWindow.Show();
    }

    private async void AppUpdate_Click(object sender, RoutedEventArgs e)
    {
        var info = _vm.AvailableAppInfo;
        if (info == null || _vm.IsAppUpdating) return;

        var message = LocalizationService.T("Confirm.AppUpdate", _vm.AvailableAppVersion);
        if (info.DbBreaking && info.DbWarning.TryGetValue(App.SettingsService.Language, out var warning) && !string.IsNullOrEmpty(warning))
            message += "\n\n" + warning;
        if (!await ShowConfirmAsync(message)) return;

        if (!AppUpdateService.CheckWriteAccess())
        {
            if (await ShowConfirmAsync(LocalizationService.T("Confirm.AppUpdateElevate")) && AppUpdateService.TryElevate())
                App.RequestExit();
            return;
        }

        _vm.IsAppUpdating = true;
        var progress = new Progress<AppUpdateProgress>(p =>
        {
            _vm.HashFileProgress = p.Percent;
            _vm.HashFileName = LocalizationService.T("Progress.AppUpdate." + p.Stage);
            _vm.HashFileInfo = p.Detail ?? "";
        });
        var ok = await AppUpdateService.RunUpdateAsync(info.DownloadUrl, ManifestService.LoadLocal().App.Version, info.Version, progress);
        if (ok)
        {
            App.RequestExit();
            return;
        }
        _vm.IsAppUpdating = false;
        _vm.HashFileProgress = 0;
        _vm.HashFileName = "";
        _vm.HashFileInfo = "";
        App.LogService.Warn(LocalizationService.T("Log.AppUpdateFailed"));
    }

    // ── Torrents / Media ──────────────────────────────────────────────────

    private void TorrentsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_selectionSyncing) return;
        CopySelection(TorrentsGrid, _vm.TorrentsVm.SelectedTorrents);
        _vm.UpdateToolbarState();
    }

    private void MediaGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_selectionSyncing) return;
        CopySelection(MediaGrid, _vm.MediaVm.SelectedMediaFiles);
        _vm.UpdateToolbarState();
    }

    private void CopySelection<T>(DataGrid grid, ICollection<T> target)
    {
        _selectionSyncing = true;
        try
        {
            target.Clear();
            foreach (var item in grid.SelectedItems.OfType<T>())
                target.Add(item);
        }
        finally
        {
            _selectionSyncing = false;
        }
    }

    private void ReflectSelection(DataGrid grid, IEnumerable selected)
    {
        _selectionSyncing = true;
        try
        {
            var set = selected.Cast<object>().ToHashSet();
            if (set.Count == 0)
            {
                grid.UnselectAll();
            }
            else if (grid.Items.Cast<object>().All(set.Contains))
            {
                grid.SelectAll();
            }
            else
            {
                grid.SelectedItems.Clear();
                foreach (var item in grid.Items)
                    if (set.Contains(item)) grid.SelectedItems.Add(item);
            }
        }
        finally
        {
            _selectionSyncing = false;
        }
    }

    private async void DeleteTorrents_Click(object sender, RoutedEventArgs e)
    {
        var count = _vm.TorrentsVm.SelectedTorrents.Count;
        if (count == 0) return;
        if (await ShowConfirmAsync(LocalizationService.T("Confirm.DeleteTorrents", count)))
            _vm.TorrentsVm.DeleteCommand.Execute(null);
    }

    private async void DeleteMedia_Click(object sender, RoutedEventArgs e)
    {
        var count = _vm.MediaVm.SelectedMediaFiles.Count;
        if (count == 0) return;
        if (await ShowConfirmAsync(LocalizationService.T("Confirm.DeleteMedia", count)))
            _vm.MediaVm.DeleteCommand.Execute(null);
    }

    private void TorrentRow_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (((DataGridRow)sender).Item is TorrentFile torrent)
            new TorrentDetailsWindow(torrent) { Owner = this }.Show();
    }

    // ── Seeding ───────────────────────────────────────────────────────────

    private void SeedingGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CopySelection(SeedingGrid, _vm.SeedingVm.SelectedTorrents);
        _vm.UpdateToolbarState();
    }

    private void Peers_Click(object sender, RoutedEventArgs e) =>
        OpenPeers(SeedingGrid.SelectedItem as TorrentFile);

    private void SeedingRow_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (((DataGridRow)sender).Item is TorrentFile torrent)
            OpenPeers(torrent);
    }

    private void OpenPeers(TorrentFile? torrent)
    {
        var infoHash = torrent?.InfoHash;
        var name = torrent == null ? null : torrent.TorrentName ?? torrent.FileName;
        if (_peersWindow != null)
        {
            if (infoHash != null) _peersWindow.SwitchTorrent(infoHash, name!);
            _peersWindow.Activate();
            return;
        }
        _peersWindow = new PeersWindow(infoHash!, name!) { Owner = this };
        _peersWindow.Closed += (_, _) => _peersWindow = null;
        _peersWindow.Show();
    }

    // ── Trackers ──────────────────────────────────────────────────────────

    private void TrackerLogin_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not TrackerInfo row) return;
        var window = new AuthWindow(TrackerRegistry.FindById(row.Id)!, App.AuthService) { Owner = this };
        window.ShowDialog();
        if (window.AuthSuccess)
            _vm.PasskeyVm.MarkTrackerAuthorized(row.Name);
    }

    private async void TrackerRevoke_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not TrackerInfo row) return;
        if (await ShowConfirmAsync(LocalizationService.T("Confirm.RevokeAuth", row.Name)))
            await _vm.PasskeyVm.RevokeTrackerAuthorizationAsync(row.Name);
    }

    // ── Settings ──────────────────────────────────────────────────────────

    private void UploadLimitBox_LostFocus(object sender, RoutedEventArgs e) => ApplyUploadLimit();

    private void UploadLimitBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ApplyUploadLimit();
        e.Handled = true;
    }

    private void ApplyUploadLimit()
    {
        _vm.GlobalUploadLimitKb = (int)(ParseMbps(UploadLimitBox.Text) * 1024);
        UploadLimitBox.Text = FormatMbps(_vm.GlobalUploadLimitKb / 1024.0);
    }

    private void MaxConcurrentSeedsBox_LostFocus(object sender, RoutedEventArgs e)
    {
        ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        _vm.EnforceMaxConcurrentSeeds();
    }
}

/// <summary>Shows sizes (speeds with parameter "speed"), durations, string lists and enum values as text.</summary>
internal sealed class DisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        long bytes when parameter as string == "speed" => SizeFormatter.FormatSpeed(bytes),
        long bytes => SizeFormatter.Format(bytes),
        TimeSpan ts => $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}",
        IEnumerable<string> items => string.Join(", ", items),
        Enum e => LocalizationService.T(e.GetType().Name + "." + e),
        _ => value?.ToString() ?? "",
    };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>Visible when the value's text equals the parameter, collapsed otherwise.</summary>
internal sealed class EqualsToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value?.ToString() == parameter as string ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
