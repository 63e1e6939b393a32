namespace TorraNex.Desktop.Services;

/// <summary>
/// Process-wide signal that profile display data has changed. Subscribers refresh whatever
/// they show; the raiser does not rate-limit itself.
/// </summary>
public static class ProfileDisplayNotifications
{
    /// <summary>
    /// Raised on every <see cref="RaiseChanged"/> call, on the caller's thread. Marshal to the
    /// UI thread before touching UI objects.
    /// </summary>
    public static event Action? Changed;

    public static void RaiseChanged()
    {
        // No subscribers means no-op; a throwing handler skips later handlers and propagates to
        // the caller.
        Changed?.Invoke();
    }
}
