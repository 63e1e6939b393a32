/*
 * A DispatcherTimer, started in the constructor, checks the current session every 30 seconds on
 * the UI thread. When a session exists but is no longer valid, the check records its end, clears
 * the session manager and calls the caller's callback. Dispose stops the timer.
 */
using Avalonia.Threading;

namespace TorraNex.Desktop.Services;

/// <summary>Periodic idle / max-session check; signs out and closes the open workspace.</summary>
public sealed class IdleSessionMonitor : IDisposable
{
    private readonly ISessionManager _sessions;
    private readonly AuthAppService _auth;
    private readonly Action _onInvalidate;
    private readonly DispatcherTimer _timer;

    public IdleSessionMonitor(ISessionManager sessions, AuthAppService auth, Action onInvalidate)
    {
        _sessions = sessions;
        _auth = auth;
        _onInvalidate = onInvalidate;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public void Dispose() => _timer.Stop();

    private void Tick()
    {
        if (_sessions.Current is null) return;
        if (_sessions.IsSessionValid()) return;
        var state = _sessions.Current;
        // Current is read again here, so a null at this point skips the record but still clears
        // the session and notifies the caller.
        if (state is not null)
            _auth.RecordSessionEnded(state, "Idle timeout or maximum session duration");
        _sessions.Clear();
        _onInvalidate();
    }
}
