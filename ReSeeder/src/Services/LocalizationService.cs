/*
 * Chooses between Russian and English UI strings and swaps the matching WPF resource dictionary
 * into the application's merged dictionaries. T then reads strings from whichever dictionary is
 * loaded. Apply and T need Application.Current to exist.
 */
using System.Windows;

namespace ReSeeder.Services;

public static class LocalizationService
{
    public const string RussianCulture = "ru-RU";
    public const string EnglishCulture = "en-US";

    public static string DetectDefaultCulture()
    {
        var installed = System.Globalization.CultureInfo.InstalledUICulture;
        var current   = System.Globalization.CultureInfo.CurrentUICulture;
        var formats   = System.Globalization.CultureInfo.CurrentCulture;
        ReSeeder.Services.Logging.DebugLog.Write(
            $"[Localization] Detect: Installed={installed.Name} CurrentUI={current.Name} Current={formats.Name}");

        // Only the current UI language decides the result; the installed and format cultures are
        // just logged. For example, ru-KZ gives ru-RU, and uk-UA gives en-US.
        return current.TwoLetterISOLanguageName.Equals("ru", StringComparison.OrdinalIgnoreCase)
            ? RussianCulture
            : EnglishCulture;
    }

    public static void Apply(string culture)
    {
        if (culture != RussianCulture && culture != EnglishCulture)
            culture = EnglishCulture;

        var uri = new Uri($"/Localization/Strings.{culture}.xaml", UriKind.Relative);
        var dict = new ResourceDictionary { Source = uri };
        var merged = Application.Current.Resources.MergedDictionaries;
        // Walking backwards keeps RemoveAt from shifting entries not yet checked. Every earlier
        // strings dictionary is dropped, so only one language stays merged.
        for (int i = merged.Count - 1; i >= 0; i--)
        {
            var src = merged[i].Source?.OriginalString ?? string.Empty;
            if (src.Contains("/Localization/Strings.", StringComparison.OrdinalIgnoreCase))
                merged.RemoveAt(i);
        }
        merged.Insert(0, dict);
    }

    /// <summary>
    /// Returns the key itself when the resource is missing, is not a string, or no Application
    /// exists.
    /// </summary>
    public static string T(string key) =>
        Application.Current?.TryFindResource(key) as string ?? key;

    /// <summary>
    /// With no arguments, string.Format is skipped, so braces in the text are left as they are.
    /// </summary>
    public static string T(string key, params object[] args) =>
        args.Length == 0 ? T(key) : string.Format(T(key), args);
}
