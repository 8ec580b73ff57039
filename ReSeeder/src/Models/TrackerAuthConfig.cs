/*
 * Maps a tracker's authentication settings from JSON: base URL, allowed method names, one endpoint
 * per method, and a delay between requests.
 */
using System.Text.Json.Serialization;

namespace ReSeeder.Models;

public class TrackerAuthConfig
{
    [JsonPropertyName("base_url")]
    public string? BaseUrl { get; set; }

    [JsonPropertyName("methods")]
    public List<string> Methods { get; set; } = [];

    [JsonPropertyName("endpoints")]
    public TrackerAuthEndpoints? Endpoints { get; set; }

    /// <summary>
    /// Stays at 1000 ms when the JSON has no rate_limit_ms key.
    /// </summary>
    [JsonPropertyName("rate_limit_ms")]
    public int RateLimitMs { get; set; } = 1000;
}

public class TrackerAuthEndpoints
{
    [JsonPropertyName("passkey_verify")]
    public string? PasskeyVerify { get; set; }

    [JsonPropertyName("login")]
    public string? Login { get; set; }

    [JsonPropertyName("api_key")]
    public string? ApiKey { get; set; }
}
