// Stand-in for the WPF-UI library (Wpf.Ui.Appearance), which NuGet does not serve here:
// switches the application's theme brushes between a light and a dark set.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark,
}

public static class ApplicationThemeManager
{
    private const string Marker = "Wpf.Ui.ThemeDictionary";

    /// <summary>Replaces the theme dictionary merged into the application's resources, so that
    /// brushes set directly on the application's resources still override it.</summary>
    public static void Apply(ApplicationTheme theme)
    {
        var app = Application.Current;
        if (app == null) return;

        var dark = theme == ApplicationTheme.Dark;
        var dict = new ResourceDictionary
        {
            [Marker] = theme,
            ["ApplicationBackgroundBrush"] = Brush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3)),
            ["TextFillColorPrimaryBrush"] = Brush(dark ? Colors.White : Color.FromArgb(0xE4, 0, 0, 0)),
            ["ControlStrokeColorDefaultBrush"] = Brush(dark ? Color.FromArgb(0x12, 255, 255, 255) : Color.FromArgb(0x0F, 0, 0, 0)),
            ["ControlFillColorSecondaryBrush"] = Brush(dark ? Color.FromArgb(0x15, 255, 255, 255) : Color.FromArgb(0x80, 0xF9, 0xF9, 0xF9)),
            ["ControlFillColorTertiaryBrush"] = Brush(dark ? Color.FromArgb(0x08, 255, 255, 255) : Color.FromArgb(0x4D, 0xF9, 0xF9, 0xF9)),
        };

        var merged = app.Resources.MergedDictionaries;
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            if (merged[i].Contains(Marker)) merged.RemoveAt(i);
        }
        merged.Add(dict);
    }

    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
