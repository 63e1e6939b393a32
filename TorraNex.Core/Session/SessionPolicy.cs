namespace TorraNex.Core.Session;

/// <summary>
/// Both limits apply together: whichever comes first, 1 hour idle or 24 hours total, ends the
/// session.
/// </summary>
public static class SessionPolicy
{
    /// <summary>Hard cap on how long a login session may remain valid.</summary>
    public static readonly TimeSpan MaxSessionDuration = TimeSpan.FromHours(24);

    /// <summary>Inactivity timeout: when this long passes without activity, logout happens even before <see cref="MaxSessionDuration"/> is reached.</summary>
    public static readonly TimeSpan IdleLogout = TimeSpan.FromHours(1);
}
