using System.Runtime.InteropServices;
using System.Threading;

namespace ObvoLia.App.Services;

/// <summary>First instance wins. A second launch is a shortcut press, not a request for a duplicate process.</summary>
public static class SingleInstance
{
    public const string DefaultName = @"Local\ObvoLia.Show";

    private static EventWaitHandle? _event;

    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>True when this process now owns the instance.</summary>
    public static bool TryClaim(string name = DefaultName)
    {
        try
        {
            // Auto-reset lets each Set wake the listener exactly once, giving one show per second
            // launch.
            var h = new EventWaitHandle(false, EventResetMode.AutoReset, name, out var created);
            // The event already existed, so another instance owns it and this handle is released.
            if (!created) { h.Dispose(); return false; }
            // The handle is held in a static field for the life of the process, because disposing
            // it would let a later launch claim the name.
            _event = h;
            return true;
        }
        catch
        {
            // the event could not be created at all, so run anyway rather than exit
            return true;
        }
    }

    public static void SignalFirst(string name = DefaultName)
    {
        try
        {
            // Without this the first instance cannot surface its window: Windows refuses a second SetForegroundWindow
            // from a process that was not handed activation, so the taskbar button would flash instead of popping up.
            AllowSetForegroundWindow(-1);
            // The name is session-local, so launches from another user session do not reach this
            // instance.
            using var e = EventWaitHandle.OpenExisting(name);
            e.Set();
        }
        catch { /* the first instance may be shutting down between the two calls */ }
    }

    public static void Listen(Action onShow)
    {
        var h = _event;
        // Only the claiming instance has a handle; in any other process this does nothing.
        if (h is null) return;
        var t = new Thread(() =>
        {
            // onShow runs on this background thread, so a WPF caller has to marshal to the
            // dispatcher. A failed show is dropped and the loop waits for the next launch; only a
            // closed handle ends it.
            try { while (h.WaitOne()) try { onShow(); } catch { } } catch { }
        }) { IsBackground = true, Name = "SingleInstance" };
        t.Start();
    }

    public static void ReleaseForTests() { _event?.Dispose(); _event = null; }
}
