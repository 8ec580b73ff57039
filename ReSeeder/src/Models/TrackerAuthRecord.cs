/*
 * Holds one stored authorization for a tracker: the method used, its credentials, a numeric
 * status, the date as text and user details.
 */
namespace ReSeeder.Models;

public class TrackerAuthRecord
{
    public long Id { get; set; }
    public string TrackerId { get; set; } = "";
    public string TrackerName { get; set; } = "";
    public string AuthMethod { get; set; } = "";
    public string? Credentials { get; set; }
    public int AuthStatus { get; set; }
    public string? AuthDate { get; set; }
    public string? UserInfo { get; set; }
}
