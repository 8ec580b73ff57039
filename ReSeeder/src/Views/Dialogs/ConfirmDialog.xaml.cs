/*
 * Asks a yes/no question with the given title and message. Confirmed is true only when Yes closed
 * the window, and false for No or any other close.
 */
using System.Windows;

namespace ReSeeder.Views.Dialogs;

public partial class ConfirmDialog : Wpf.Ui.Controls.FluentWindow
{
    public bool Confirmed { get; private set; }

    public ConfirmDialog(string title, string message)
    {
        InitializeComponent();
        Title = title;
        TxtMessage.Text = message;
    }

    private void BtnYes_Click(object sender, RoutedEventArgs e) { Confirmed = true; Close(); }
    private void BtnNo_Click(object sender, RoutedEventArgs e) { Confirmed = false; Close(); }
}
