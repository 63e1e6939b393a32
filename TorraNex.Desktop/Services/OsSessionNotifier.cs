/*
 * On Windows, listens for OS session end, lock and logoff, then on the UI thread records the end
 * of the current session, clears it and runs the supplied callback. On other platforms nothing is
 * subscribed. Dispose detaches the static SystemEvents handlers.
 */
using Avalonia.Threading;
using Microsoft.Win32;

namespace TorraNex.Desktop.Services;

public sealed class OsSessionNotifier : IDisposable
{
    private readonly ISessionManager _sessions;
    private readonly AuthAppService _auth;
    private readonly Action _onInvalidate;

    public OsSessionNotifier(ISessionManager sessions, AuthAppService auth, Action onInvalidate)
    {
        _sessions = sessions;
        _auth = auth;
        _onInvalidate = onInvalidate;
        if (OperatingSystem.IsWindows())
        {
            SystemEvents.SessionEnding += OnSessionEnding;
            SystemEvents.SessionSwitch += OnSessionSwitch;
        }
    }

    public void Dispose()
    {
        if (!OperatingSystem.IsWindows()) return;
        SystemEvents.SessionEnding -= OnSessionEnding;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }

    private void OnSessionEnding(object sender, SessionEndingEventArgs e)
    {
        // SystemEvents can raise on a thread other than the UI thread, so the work is posted to
        // the Avalonia dispatcher.
        Dispatcher.UIThread.Post(Invalidate);
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Every other switch reason, such as unlock, is ignored.
        if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.SessionLogoff)
            Dispatcher.UIThread.Post(Invalidate);
    }

    private void Invalidate()
    {
        if (_sessions.Current is not null)
            _auth.RecordSessionEnded(_sessions.Current, "OS lock, logoff, or shutdown");
        _sessions.Clear();
        _onInvalidate();
    }
}
