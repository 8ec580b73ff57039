using ReSeeder.ViewModels;

namespace ReSeeder;

// SCAFFOLD: signatures only — every body must be written for real.
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    public MainWindow(MainViewModel vm) => throw new NotImplementedException();
    public Task<bool> ShowConfirmAsync(string message) => throw new NotImplementedException();
    public static double ParseMbps(string text) => throw new NotImplementedException();
    public static string FormatMbps(double mbps) => throw new NotImplementedException();
}
