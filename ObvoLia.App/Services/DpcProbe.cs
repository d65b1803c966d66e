using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace ObvoLia.App.Services;

/// <summary>
/// Per-DPC duration reader ("does anything worse than microseconds exist?"). InterruptLatencyProbe answers HOW MUCH
/// dispatch latency you have; this answers WHETHER a driver still holds the dispatcher for milliseconds. Reports the
/// slowest DPC, timer DPC or threaded DPC per window together with the slowest overall. Start() does nothing while a
/// session is already running (the caller checks CanRun first).
/// </summary>
public sealed class DpcProbe : IDisposable
{
    private const string SessionName = "ObvoLia-DPC";
    private readonly object _gate = new();
    private TraceEventSession? _session;
    private Thread? _pump;
    private double _windowMaxUs, _allMaxUs;
    private long _count;

    public static bool CanRun => TraceEventSession.IsElevated() == true;

    public void Start()
    {
        // A second Start while a session is live is a no-op, so handlers are never attached twice.
        if (_session is not null) return;
        // Kernel sessions outlive the process by name; a leftover one from a crashed run would
        // make Create fail or share the buffer, so it is closed first.
        try { TraceEventSession.GetActiveSession(SessionName)?.Dispose(); } catch { }
        // StopOnDispose stops the kernel session when this object is disposed rather than leaving
        // it running system-wide.
        _session = new TraceEventSession(SessionName, TraceEventSessionOptions.Create) { StopOnDispose = true };
        _session.EnableKernelProvider(KernelTraceEventParser.Keywords.DeferedProcedureCalls);
        void On(DPCTraceData d)
        {
            // ElapsedTimeMSec is in milliseconds; 0.25 ms becomes 250 µs.
            var us = d.ElapsedTimeMSec * 1000.0;
            // The pump thread writes here while Take reads and resets, so both sides go through
            // the same lock.
            lock (_gate) { if (us > _windowMaxUs) _windowMaxUs = us; if (us > _allMaxUs) _allMaxUs = us; _count++; }
        }
        _session.Source.Kernel.PerfInfoDPC += On;
        _session.Source.Kernel.PerfInfoTimerDPC += On;
        _session.Source.Kernel.PerfInfoThreadedDPC += On;
        var src = _session.Source;
        // Process blocks until the session is disposed, then throws or returns; the background
        // thread just ends either way.
        _pump = new Thread(() => { try { src.Process(); } catch { } }) { IsBackground = true, Name = "dpc-probe" };
        _pump.Start();
    }

    /// <summary>Worst DPC since the last call (µs), overall worst, and the count in between; resets the window.</summary>
    public (double maxUs, double allMaxUs, long count) Take()
    {
        // Only the window maximum and count reset; the overall maximum keeps growing until
        // Dispose.
        lock (_gate) { var r = (_windowMaxUs, _allMaxUs, _count); _windowMaxUs = 0; _count = 0; return r; }
    }

    public void Dispose()
    {
        try { _session?.Dispose(); } catch { }
        // Clearing the session lets a later Start open a fresh one.
        _session = null; _pump = null;
        lock (_gate) { _windowMaxUs = _allMaxUs = 0; _count = 0; }
    }
}
