using ReSeeder.Services.Logging;

namespace ReSeeder.Services;

/// <summary>Hands services to code that is created outside App's start-up.</summary>
public static class ServiceLocator
{
    /// <summary>
    /// Read on every access. Null whenever App.LogService is unset.
    /// </summary>
    public static LogService? Log => App.LogService;
}
