// Stand-in for the WPF-UI library (Wpf.Ui.Controls), which NuGet does not serve here:
// only the controls and members ReSeeder's XAML and code use, as plain WPF controls.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>A window whose background and foreground follow the applied theme.</summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }
}

/// <summary>A title line showing <see cref="Title"/>.</summary>
public class TitleBar : System.Windows.Controls.ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar),
        new PropertyMetadata("", (d, e) => ((TitleBar)d).Content = e.NewValue));

    public TitleBar() => Padding = new Thickness(12, 6, 12, 6);

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}

/// <summary>A text box with a hint shown as its tooltip.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox),
        new PropertyMetadata("", (d, e) => ((TextBox)d).ToolTip = e.NewValue));

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }
}

/// <summary>A masked password box (the WPF one is sealed, so it is hosted) with a hint.</summary>
public class PasswordBox : System.Windows.Controls.ContentControl
{
    private readonly System.Windows.Controls.PasswordBox _inner = new();

    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(PasswordBox),
        new PropertyMetadata("", (d, e) => ((PasswordBox)d)._inner.ToolTip = e.NewValue));

    public PasswordBox() => Content = _inner;

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public string Password
    {
        get => _inner.Password;
        set => _inner.Password = value;
    }
}
