/*
 * Maps a tracker's archive settings from the JSON keys base_url and endpoint; missing keys stay
 * null.
 */
using System.Text.Json.Serialization;

namespace ReSeeder.Models;

public class TrackerArchiveConfig
{
    [JsonPropertyName("base_url")]
    public string? BaseUrl { get; set; }

    [JsonPropertyName("endpoint")]
    public string? Endpoint { get; set; }
}
