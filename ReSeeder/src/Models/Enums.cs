namespace ReSeeder.Models;

/// <summary>None = unidentified, New = scanned but not hashed/matched yet, Matched = content found.</summary>
public enum MatchStatus
{
    /// <summary>
    /// Stored in the database by numeric value, so reordering or inserting members changes saved
    /// rows.
    /// </summary>
    None,
    New,
    Matched
}

public enum SeedingStatus
{
    None,
    Checking,
    Seeding,
    Paused
}

public enum PasskeyStatus
{
    None,
    HasPasskey,
    Anonymous
}

public enum PasskeyAuthStatus
{
    None,
    Verified,
    Failed
}

public enum SourceType
{
    Torrent,
    Media
}

public enum LogLevel
{
    Info,
    Match,
    Warning,
    Error,
    Success
}
