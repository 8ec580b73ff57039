using ReSeeder.Helpers;
using ReSeeder.Services.Updates;

namespace ReSeeder.ViewModels;

public class AboutViewModel : ViewModelBase
{
    /// <summary>Version aus dem installierten Manifest.</summary>
    public string Version => ManifestService.LoadLocal().App.Version;
    public string Copyright => "© 2025 ReSeeder · Windows";
    /// <summary>
    /// Website is the link target, and WebsiteDisplay is the shorter text shown for it.
    /// </summary>
    public string Website => "https://product.example";
    public string WebsiteDisplay => "product.example";
    public string Email => "dev@maker.example";
    public string MaxMindAttribution => "GeoLite2 data © MaxMind";
    public string MaxMindUrl => "https://www.maxmind.com";
    public string MaxMindUrlDisplay => "maxmind.com";
}
