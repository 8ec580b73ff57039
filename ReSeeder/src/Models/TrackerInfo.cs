namespace ReSeeder.Models;

public enum TrackerAuthLevel
{
    Authorized,
    Available,
    Unavailable
}

/// <summary>A tracker row of the trackers page.</summary>
public class TrackerInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string WebAddress { get; set; } = "";
    /// <summary>
    /// Unless assigned, this is Authorized, the enum's zero member.
    /// </summary>
    public TrackerAuthLevel AuthLevel { get; set; }
}
