/*
 * Splash window whose only behaviour is loading its markup-defined content.
 */
using System.Windows;
using System.Windows.Threading;

namespace ReSeeder.Views.Dialogs;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
