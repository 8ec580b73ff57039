using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ReSeeder.Services;
using ReSeeder.ViewModels;

namespace ReSeeder.Views;

/// <summary>
/// About page. Clicking the Site card opens the project website in the
/// default browser and the Email card copies the email address to the
/// clipboard (writing a Success log entry).
/// </summary>
public partial class AboutPage : Page
{
    private readonly AboutViewModel _vm;

    public AboutPage(AboutViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
    }

    private void Site_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute must be true so the shell opens the URL in the default browser; with it
        // false, .NET tries to run the URL as an executable.
        Process.Start(new ProcessStartInfo(_vm.Website) { UseShellExecute = true });
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        CopyEmailToClipboard();
    }

    private void EmailCopy_Click(object sender, RoutedEventArgs e)
    {
        CopyEmailToClipboard();
    }

    private void CopyEmailToClipboard()
    {
        Clipboard.SetText(_vm.Email);
        App.LogService.Success(LocalizationService.T("Log.EmailCopied", _vm.Email));
    }

    private void MaxMind_Click(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking it handled stops the hyperlink from also navigating the page's frame to the same
        // address.
        e.Handled = true;
    }
}
