using System.Text.Json.Serialization;

namespace ReSeeder.Models;

/// <summary>One tracker of data/trackers.json.</summary>
public class TrackerEntry
{
    /// <summary>
    /// These JSON names are the keys read from trackers.json. C# property names may change, but
    /// changing these strings stops existing keys from binding. Missing lists stay empty.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("domains")]
    public List<string> Domains { get; set; } = [];

    [JsonPropertyName("comment_patterns")]
    public List<string> CommentPatterns { get; set; } = [];

    [JsonPropertyName("source_patterns")]
    public List<string> SourcePatterns { get; set; } = [];

    [JsonPropertyName("filename_patterns")]
    public List<string> FilenamePatterns { get; set; } = [];

    [JsonPropertyName("web_address")]
    public string? WebAddress { get; set; }

    [JsonPropertyName("auth")]
    public TrackerAuthConfig? Auth { get; set; }
}
