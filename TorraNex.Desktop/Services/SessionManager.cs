/*
 * Holds the signed-in session in memory and checks it against an absolute expiry and an idle
 * limit. SetSession stamps the activity time, TouchActivity refreshes it, and Clear drops the
 * session so IsSessionValid returns false.
 */
using TorraNex.Core.Enums;
using TorraNex.Core.Session;

namespace TorraNex.Desktop.Services;

public interface ISessionManager
{
    SessionState? Current { get; }
    void SetSession(SessionState state);
    void Clear();
    void TouchActivity();
    bool IsSessionValid();
}

public sealed class SessionManager : ISessionManager
{
    public SessionState? Current { get; private set; }

    public void SetSession(SessionState state)
    {
        Current = state;
        TouchActivity();
    }

    public void Clear() => Current = null;

    public void TouchActivity()
    {
        // Does nothing when no session is set.
        if (Current is not null)
            Current.LastActivityUtc = DateTimeOffset.UtcNow;
    }

    public bool IsSessionValid()
    {
        if (Current is null)
            return false;
        var now = DateTimeOffset.UtcNow;
        if (now > Current.ExpiresAtUtc)
            return false;
        // Fails once the time since LastActivityUtc exceeds SessionPolicy.IdleLogout, separately
        // from ExpiresAtUtc, so whichever limit is reached first ends the session.
        if (now - Current.LastActivityUtc > SessionPolicy.IdleLogout)
            return false;
        return true;
    }
}

public sealed class SessionState
{
    public required Guid UserId { get; init; }
    public required string Username { get; init; }
    public required DateTimeOffset LoginAtUtc { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public Guid? ActiveCompanyId { get; set; }
    public DateTimeOffset LastActivityUtc { get; set; }
    public IReadOnlyList<CompanyChoice> Companies { get; set; } = Array.Empty<CompanyChoice>();

    /// <summary>
    /// True only when ActiveCompanyId is set and also appears in Companies. ActiveCompany throws
    /// otherwise, and Single also throws if Companies holds that id twice.
    /// </summary>
    public bool HasCompany =>
        ActiveCompanyId is { } id && Companies.Any(c => c.Id == id);

    public CompanyChoice ActiveCompany =>
        !HasCompany
            ? throw new InvalidOperationException("No active company.")
            : Companies.Single(c => c.Id == ActiveCompanyId!.Value);

    public UserRole ActiveRole => ActiveCompany.Role;

    /// <summary>
    /// Checks only that an id is set, not that it appears in Companies.
    /// </summary>
    public Guid GetRequiredCompanyId() =>
        ActiveCompanyId ?? throw new InvalidOperationException("No active company.");
}
