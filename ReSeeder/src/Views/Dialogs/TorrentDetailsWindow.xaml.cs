/*
 * Shows one torrent's details by binding the window to it. Pressing the left button on an
 * unhandled area drags the window. Double-clicking the file or media path text opens that path in
 * Explorer.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ReSeeder.Models;

namespace ReSeeder.Views.Dialogs;

public partial class TorrentDetailsWindow : Wpf.Ui.Controls.FluentWindow
{
    public TorrentDetailsWindow(TorrentFile torrent)
    {
        DataContext = torrent;
        InitializeComponent();

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        };
    }

    private void TxtFilePath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A ClickCount of 2 or more means triple clicks also open the path.
        if (e.ClickCount >= 2 && DataContext is TorrentFile tf)
        {
            OpenInExplorer(tf.FilePath);
            // Marking the event handled keeps it from bubbling to the window's drag handler.
            e.Handled = true;
        }
    }

    private void TxtMediaPath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The matched media path may be null or empty, and that case is skipped.
        if (e.ClickCount >= 2 && DataContext is TorrentFile tf
            && !string.IsNullOrEmpty(tf.MatchedMediaPath))
        {
            OpenInExplorer(tf.MatchedMediaPath);
            e.Handled = true;
        }
    }

    private static void OpenInExplorer(string path)
    {
        try
        {
            // An existing file is selected in its folder and an existing directory is opened. A
            // path that is neither does nothing, and launch errors are swallowed.
            if (File.Exists(path))
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            else if (Directory.Exists(path))
                Process.Start("explorer.exe", $"\"{path}\"");
        }
        catch { /* ignore errors */ }
    }
}
