/*
 * Lets the user prove access to one tracker in one of three modes: a passkey read from a chosen
 * .torrent file, a login and password, or an API key. The mode buttons switch the visible panel
 * and record the active mode. The submit handler switches on that mode to pick the matching
 * TrackerAuthService check. A pass logs success, sets AuthSuccess and closes the window, so the
 * opener can read AuthSuccess after it closes. A failure logs an error and leaves the window open
 * for another try.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ReSeeder.Models;
using ReSeeder.Services;
using ReSeeder.Services.Auth;
using ReSeeder.Services.Scanning;

namespace ReSeeder.Views.Dialogs;

public partial class AuthWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly TrackerAuthService _authService;
    private readonly TrackerEntry _tracker;

    public string TrackerTitle => LocalizationService.T("AuthWindow.TrackerTitleFormat", _tracker.DisplayName);

    /// <summary>
    /// Null until a torrent with a passkey is loaded; passkey mode allows submit only while this is
    /// set.
    /// </summary>
    private string _extractedPasskey;
    /// <summary>
    /// Holds one of "passkey", "login" or "apikey"; SetMode, SetBusy and BtnSubmit_Click compare
    /// against these exact strings.
    /// </summary>
    private string _activeMode = "passkey";

    public bool AuthSuccess { get; private set; }

    public AuthWindow(TrackerEntry tracker, TrackerAuthService authService)
    {
        _tracker = tracker;
        _authService = authService;
        // The window is its own DataContext, so bindings such as TrackerTitle resolve against this
        // instance.
        DataContext = this;

        InitializeComponent();

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        };

        TxtPasskeyHint.Text = LocalizationService.T("AuthWindow.PasskeyHint", _tracker.DisplayName);
        SetMode("passkey");
    }

    private void BtnMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender == BtnModePasskey) SetMode("passkey");
        else if (sender == BtnModeLogin) SetMode("login");
        else if (sender == BtnModeApiKey) SetMode("apikey");
    }

    private void SetMode(string mode)
    {
        _activeMode = mode;
        PanelPasskey.Visibility = mode == "passkey" ? Visibility.Visible : Visibility.Collapsed;
        PanelLogin.Visibility = mode == "login" ? Visibility.Visible : Visibility.Collapsed;
        PanelApiKey.Visibility = mode == "apikey" ? Visibility.Visible : Visibility.Collapsed;
        // Login and API key modes always enable submit here; their empty fields are caught in
        // BtnSubmit_Click instead.
        BtnSubmit.IsEnabled = mode != "passkey" || _extractedPasskey != null;
    }

    private void BtnLoadTorrent_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Torrent files (*.torrent)|*.torrent",
            Title = LocalizationService.T("AuthWindow.SelectTorrentFile"),
        };
        if (dialog.ShowDialog() == true)
        {
            try
            {
                var tf = TorrentParser.Parse(dialog.FileName);
                // The null-conditional covers a null parse result as well as a missing passkey.
                if (!string.IsNullOrEmpty(tf?.Passkey))
                {
                    _extractedPasskey = tf.Passkey;
                    TxtPasskeyValue.Text = LocalizationService.T("AuthWindow.PasskeyValue", _extractedPasskey);
                    BtnSubmit.IsEnabled = true;
                }
                else
                {
                    TxtPasskeyValue.Text = LocalizationService.T("AuthWindow.PasskeyNotFound");
                    BtnSubmit.IsEnabled = false;
                }
            }
            catch { TxtPasskeyValue.Text = LocalizationService.T("AuthWindow.ReadError"); }
        }
    }

    private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetBusy(true);
            bool result;
            switch (_activeMode)
            {
                case "passkey":
                    // There is no finally block, so every early return must clear the busy state
                    // itself or the buttons stay disabled.
                    if (_extractedPasskey == null) { SetBusy(false); return; }
                    result = await _authService.VerifyPasskeyAsync(_tracker.DisplayName, _extractedPasskey);
                    break;
                case "login":
                    var login = TxtLogin.Text.Trim();
                    var password = TxtPassword.Password;
                    if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password)) { SetBusy(false); return; }
                    result = await _authService.VerifyLoginAsync(_tracker.DisplayName, login, password);
                    break;
                case "apikey":
                    var key = TxtApiKey.Text.Trim();
                    if (string.IsNullOrEmpty(key)) { SetBusy(false); return; }
                    result = await _authService.VerifyApiKeyAsync(_tracker.DisplayName, key);
                    break;
                default:
                    SetBusy(false);
                    return;
            }
            SetResult(result);
            SetBusy(false);
        }
        catch (Exception ex)
        {
            // Verification errors go only to the debug log, and the buttons are re-enabled so the
            // user can retry.
            Services.Logging.DebugLog.Write($"BtnSubmit_Click EXCEPTION: {ex}");
            SetBusy(false);
        }
    }

    private void SetResult(bool success)
    {
        if (success)
        {
            App.LogService.Success(LocalizationService.T("Log.AuthPassed", _tracker.DisplayName));
            AuthSuccess = true;
            Close();
        }
        else
            App.LogService.Error(LocalizationService.T("Log.AuthFailed", _tracker.DisplayName));
    }

    private void SetBusy(bool busy)
    {
        // Repeats the enable rule from SetMode, so leaving the busy state cannot enable submit in
        // passkey mode before a passkey exists.
        BtnSubmit.IsEnabled = !busy && (_activeMode != "passkey" || _extractedPasskey != null);
        BtnLoadTorrent.IsEnabled = !busy;
    }
}
