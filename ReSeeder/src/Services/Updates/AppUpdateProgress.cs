namespace ReSeeder.Services.Updates;

/// <summary>
/// Immutable snapshot, since every property is init-only.
/// </summary>
public sealed class AppUpdateProgress
{
    public AppUpdateStage Stage { get; init; }

    /// <summary>0–100 внутри текущей стадии; для неопределённого прогресса — обычно 0.</summary>
    public double Percent { get; init; }

    /// <summary>
    /// Optional text, may be null.
    /// </summary>
    public string? Detail { get; init; }
}
