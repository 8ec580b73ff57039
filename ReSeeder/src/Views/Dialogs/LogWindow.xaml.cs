/*
 * Keeps the log list scrolled to the top whenever the bound LogViewModel's entries change. It
 * subscribes once the window is loaded and unsubscribes when it closes.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using ReSeeder.ViewModels;

namespace ReSeeder.Views.Dialogs;

public partial class LogWindow : Wpf.Ui.Controls.FluentWindow
{
    public LogWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (DataContext is LogViewModel vm)
                vm.Entries.CollectionChanged += OnEntriesChanged;
        };
        Closed += (_, _) =>
        {
            if (DataContext is LogViewModel vm)
                vm.Entries.CollectionChanged -= OnEntriesChanged;
        };
    }

    /// <summary>
    /// Only the title bar starts a window drag.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void OnEntriesChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        LogScrollViewer.ScrollToHome();
    }
}
