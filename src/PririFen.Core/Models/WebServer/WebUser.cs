/*
 * Models web users, their per-library category permissions, their per-item favorite, watched and
 * playback state, and the outcome of a login attempt.
 */
namespace PririFen.Models.WebServer;

public enum WebUserRole
{
    /// <summary>
    /// User is set to 0 explicitly, so a default or unset Role is User; Administrator is 1.
    /// </summary>
    User = 0,
    Administrator
}

public class WebUser
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, unlike the hyphenated Ids of media items
    /// and libraries.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Username { get; set; } = "";
    public string NormalizedUsername { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public WebUserRole Role { get; set; }
    /// <summary>
    /// Defaults to false, so a new user is disabled until enabled.
    /// </summary>
    public bool IsEnabled { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public DateTime? LastLoginUtc { get; set; }
}

public sealed record WebUserPermission(string UserId, string LibraryId, string Category);

public class WebUserMediaState
{
    public string UserId { get; set; } = "";
    public string LibraryId { get; set; } = "";
    public string MediaItemId { get; set; } = "";
    public bool IsFavorite { get; set; }
    public bool IsWatched { get; set; }
    public int LastPlaybackPositionSeconds { get; set; }
    public DateTime? LastPlayedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

public sealed record WebAuthenticationResult(bool Succeeded, WebUser? User)
{
    /// <summary>
    /// One shared instance for every failure; as a record it also equals any new(false, null).
    /// </summary>
    public static WebAuthenticationResult Failed { get; } = new(false, null);
}
