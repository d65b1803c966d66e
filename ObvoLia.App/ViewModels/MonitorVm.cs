using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObvoLia.App.Services;

namespace ObvoLia.App.ViewModels;

/// <summary>
/// Monitor view: a few graphs of system numbers you can look at to see what's happening, sampled
/// once a second and paused while the game is running.
/// </summary>
public sealed class MonitorVm : VmBase
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private MonitorService? _svc;
    private bool _running;
    private bool _ticking;
    private bool _priming;
    private DpcProbe? _dpc;
    /// <summary>
    /// Presence of this process name is the only game detection; any other game leaves sampling
    /// live.
    /// </summary>
    private const string GameProcess = RealEngineAdapter.FortniteProcess;
    private const string DefaultDpcNote = "off by default: the probe itself costs cycles, so it never runs behind your game.";
    private string? _cpuTempSource;

    // Rolling 60-second histories, redrawn as polylines.
    private readonly List<double> _gpuTemps = [];
    private readonly List<double> _zoneTemps = [];
    public MonitorVm()
    {
        // Handler for an async void event; TickAsync catches everything itself, so nothing escapes
        // onto the dispatcher.
        _timer.Tick += async (_, _) => await TickAsync();
        TempSrcCmd = new RelayCommand(p =>
        {
            // A null command parameter falls back to the GPU tab.
            TempSrc = p?.ToString() ?? "gpu";
            RedrawTemp();
        });
    }

    /// <summary>Begin sampling. Safe to call repeatedly: restarts without re-priming the counters.</summary>
    public async void Start()
    {
        // Set before the await so a Stop during priming can be seen afterwards.
        _running = true;
        if (_svc is null)
        {
            // A call that is already priming builds the one service and starts the timer itself.
            if (_priming) return;
            _priming = true;
            // Priming the counters is the slow part.
            try { _svc = await Task.Run(() => new MonitorService()); }
            catch { return; } // counter subsystem unavailable, leave the figures blank
            finally { _priming = false; }
            // Stop ran while the service was being built; _svc was still null then, so this path
            // is the only one that can dispose it.
            if (!_running) { _svc.Dispose(); _svc = null; return; } // left the view while priming
        }
        _timer.Start();
    }

    public void Stop()
    {
        _running = false;
        // The timer is stopped before the service is released so no later tick picks up a disposed
        // sampler; TickAsync also returns on a null _svc. A tick still sampling releases it itself
        // when it ends.
        _timer.Stop();
        if (!_ticking) { _svc?.Dispose(); _svc = null; }
        // Stop and release the probe; the next time the view is shown starts a fresh trace.
        DpcOn = false;
    }

    // ---- DPC latency ---------------------------------------------------------------------
    // Off is the load-bearing default: the probe is itself the noise it measures, so it must
    // never run unless someone asks, and never while a game does (Tick stops it below).

    public bool DpcAvailable => DpcProbe.CanRun;

    private bool _dpcOn;

    public bool DpcOn
    {
        get => _dpcOn;
        set
        {
            // Set returns false when the value is unchanged, so repeated writes of false skip the
            // teardown below.
            if (!Set(ref _dpcOn, value)) return;
            if (value)
            {
                try
                {
                    _dpc = new DpcProbe();
                    _dpc.Start();
                    DpcNote = "kernel trace running · DPC execution time per routine · stops when you leave this view or a game starts";
                }
                catch (Exception ex)
                {
                    // No elevation or no kernel-logger rights: say so and fall back, never crash the view.
                    _dpc?.Dispose();
                    _dpc = null;
                    // The field is written directly because going through the setter would run the
                    // off branch, replacing the error note with the default.
                    _dpcOn = false;
                    Raise(nameof(DpcOn));          // snap the toggle back off
                    DpcNote = "could not start the kernel trace: " + ex.Message;
                }
            }
            else
            {
                _dpc?.Dispose();
                _dpc = null;
                _dpcHistory.Clear();
                DpcLine = new PointCollection();
                DpcNow = DpcMax = "···";
                DpcNote = DefaultDpcNote;
            }
        }
    }

    private string _dpcNow = "···";
    public string DpcNow { get => _dpcNow; set => Set(ref _dpcNow, value); }

    private string _dpcMax = "···";
    public string DpcMax { get => _dpcMax; set => Set(ref _dpcMax, value); }

    private string _dpcNote = DefaultDpcNote;
    public string DpcNote { get => _dpcNote; set => Set(ref _dpcNote, value); }

    private PointCollection _dpcLine = new();
    public PointCollection DpcLine { get => _dpcLine; set => Set(ref _dpcLine, value); }

    private readonly List<double> _dpcHistory = [];

    /// <summary>
    /// Drain the probe once per one-second tick. Only ever called from Tick, which already returns
    /// when a game is running or the priming is still in flight.
    /// </summary>
    private void SampleDpc()
    {
        if (_dpc is null) return;
        // Take drains what the probe gathered since the last call; avg feeds the graph, the window
        // figure only the Max label.
        var (avg, window, _) = _dpc.Take();
        DpcNow = $"{avg:0} µs";
        DpcMax = $"{window:0} µs";
        _dpcHistory.Add(avg);
        // Keeps at most 60 points, one per second while live.
        if (_dpcHistory.Count > 60) _dpcHistory.RemoveAt(0);
        var pc = new PointCollection(_dpcHistory.Select((v, i) =>
            new Point(i * 400.0 / 59, 70 - Math.Clamp(v / 1000.0, 0, 1) * 64 - 3)));
        // Frozen so the binding can read it as immutable; a fresh collection is assigned each tick
        // so the property change fires.
        pc.Freeze();
        DpcLine = pc;
    }

    /// <summary>Pull one sample and, on a UI timer, draw a point. Sampling itself never happens on this thread.</summary>
    private async Task TickAsync()
    {
        // Guards against overlap: a Sample that outlasts one tick would otherwise start a second
        // concurrent one.
        if (_ticking || _svc is null) return;
        _ticking = true;
        try
        {
            // Freeze the graphs while a game is running.
            bool gameUp;
            {
                var ps = System.Diagnostics.Process.GetProcessesByName(GameProcess);
                gameUp = ps.Length > 0;
                // Process handles are released each tick since this runs every one to five
                // seconds.
                foreach (var p in ps) p.Dispose();
            }
            // While a game runs the check slows to every five seconds to cost it less.
            _timer.Interval = TimeSpan.FromSeconds(gameUp ? 5 : 1);
            State = gameUp ? "paused · game running" : "live";
            if (gameUp)
            {
                // Never leave the kernel trace running behind a game.
                DpcOn = false;
                return;
            }

            SampleDpc();

            // Sampling runs off the UI thread; the awaited continuation returns to the dispatcher
            // before the properties are set.
            var s = await Task.Run(_svc.Sample);
            Cpu = s.Cpu;
            // A missing GPU reading keeps the last value rather than blanking the gauge.
            Gpu = s.Gpu ?? Gpu;
            Ram = s.RamPct;
            RamDetail = $"RAM · {s.RamUsedGb:0.0} / {s.RamTotalGb:0} GB";

            Processes = $"{s.Processes:N0}";
            Threads = $"{s.Threads:N0} threads";
            Handles = $"{s.Handles:N0}";
            PageFaults = $"{s.PageFaultsPerSec:N0}";
            // Below 15 ms is taken to mean something is holding a raised timer resolution.
            TimerRes = $"{s.TimerResolutionMs:0.###} ms {(s.TimerResolutionMs < 15 ? "held" : "default")}";
            Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64).ToString(@"d\d\ hh\h\ mm\m");

            // Push before redraw so flipping GPU/zone/CPU shows the latest point, not one a tick stale.
            Push(_gpuTemps, s.GpuTempC);
            // Set before the push: a source change clears the zone history first, so the new
            // reading starts a fresh series.
            CpuTempSourceName = s.CpuTemp?.Source;
            // Sensor reading wins, with the ACPI zone as fallback; a null from both adds no point.
            Push(_zoneTemps, s.CpuTemp?.Celsius ?? s.ZoneTempC);
            GpuTempAvailable = s.GpuTempC is not null;
            RedrawTemp();
        }
        catch
        {
            // A swapped-out perf counter or NVML that stops answering must not tear down the UI thread.
        }
        finally
        {
            _ticking = false;
            // Stop ran while this tick sampled and left the service to it.
            if (!_running) { _svc?.Dispose(); _svc = null; }
        }
    }

    private static void Push(List<double> list, double? v)
    {
        // Null readings are skipped rather than stored, so a gap shortens the history instead of
        // drawing zero.
        if (v is null) return;
        list.Add(v.Value);
        if (list.Count > 60) list.RemoveAt(0);
    }

    public ICommand TempSrcCmd { get; }

    private string _tempSrc = "gpu";
    public string TempSrc
    {
        get => _tempSrc;
        set
        {
            if (Set(ref _tempSrc, value))
            {
                Raise(nameof(GpuTabOn));
                Raise(nameof(ZoneTabOn));
            }
        }
    }

    public bool GpuTabOn => TempSrc == "gpu";
    public bool ZoneTabOn => TempSrc == "zone";

    /// <summary>
    /// Which shared-memory reader is feeding the CPU card right now, or null when we are on ACPI.
    /// A real switch, not just a relabel: a reading that merely looks plausible (HWiNFO's "CPU
    /// Package" sits in the same 0-100 °C range an ACPI zone does) would otherwise graft an
    /// ACPI history onto a sensor history, and the card redraws over whatever accumulated last.
    /// </summary>
    public string? CpuTempSourceName
    {
        get => _cpuTempSource;
        set
        {
            // Clears the history on any change of source, including back to null (ACPI).
            if (_cpuTempSource != value) _zoneTemps.Clear();
            if (Set(ref _cpuTempSource, value)) Raise(nameof(CpuTabLabel));
        }
    }

    /// <summary>"CPU (zone)" while the numbers are the chassis zone, plain "CPU" once a sensor read.</summary>
    public string CpuTabLabel => CpuTempSourceName is null ? "CPU (zone)" : "CPU";

    private bool _gpuTempAvailable;
    /// <summary>False on GPUs NVML has no thermal sensor for.</summary>
    public bool GpuTempAvailable { get => _gpuTempAvailable; set => Set(ref _gpuTempAvailable, value); }

    private string _tempNow = "···";
    public string TempNow { get => _tempNow; set => Set(ref _tempNow, value); }

    private string _tempNote = "";
    public string TempNote { get => _tempNote; set => Set(ref _tempNote, value); }

    private PointCollection _tempLine = new();
    public PointCollection TempLine { get => _tempLine; set => Set(ref _tempLine, value); }

    private void RedrawTemp()
    {
        var src = TempSrc == "gpu" ? _gpuTemps : _zoneTemps;
        TempNote = TempSrc == "gpu"
            ? (GpuTempAvailable ? "GPU core · read from the NVIDIA driver (NVML)" : "GPU temperature: no vendor sensor API on this GPU")
            : CpuTempSourceName is not null
                ? $"CPU package · read from {CpuTempSourceName}, which you already run (we ship no sensor driver)"
                : "Showing the ACPI thermal zone (chassis), NOT the CPU package. For the real CPU temp, run HWiNFO with Shared Memory Support on, or LibreHardwareMonitor: we read it from them and ship no driver of our own.";
        TempNow = src.Count > 0 ? $"{src[^1]:0}°C" : "n/a";
        // A polyline needs two points; with one the line is emptied while TempNow still shows the
        // reading.
        if (src.Count < 2) { TempLine = new PointCollection(); return; }
        // 25 °C (bottom) .. 95 °C (top), newest sample at the right edge.
        var pc = new PointCollection(src.Select((v, i) =>
            new Point(i * 400.0 / 59, 90 - Math.Clamp((v - 25) / 70, 0, 1) * 84 - 3)));
        pc.Freeze();
        TempLine = pc;
    }

    private string _state = "live";
    public string State { get => _state; set => Set(ref _state, value); }

    private double _cpu;
    public double Cpu { get => _cpu; set { if (Set(ref _cpu, value)) { Raise(nameof(CpuFraction)); } } }

    private double? _gpu;
    public double? Gpu { get => _gpu; set { if (Set(ref _gpu, value)) { Raise(nameof(GpuFraction)); Raise(nameof(GpuText)); } } }

    private double _ram;
    public double Ram { get => _ram; set { if (Set(ref _ram, value)) Raise(nameof(RamFraction)); } }

    /// <summary>
    /// Counters report 0..100, bars want 0..1; a missing GPU reads as an empty bar.
    /// </summary>
    public double CpuFraction => Cpu / 100;
    public double GpuFraction => (Gpu ?? 0) / 100;
    public double RamFraction => Ram / 100;
    public string GpuText => Gpu is { } g ? $"{g:0}%" : "···";

    private string _ramDetail = "RAM";
    public string RamDetail { get => _ramDetail; set => Set(ref _ramDetail, value); }

    private string _procs = "···";
    public string Processes { get => _procs; set => Set(ref _procs, value); }

    private string _threads = "";
    public string Threads { get => _threads; set => Set(ref _threads, value); }

    private string _handles = "···";
    public string Handles { get => _handles; set => Set(ref _handles, value); }

    private string _faults = "···";
    public string PageFaults { get => _faults; set => Set(ref _faults, value); }

    private string _timerRes = "···";
    public string TimerRes { get => _timerRes; set => Set(ref _timerRes, value); }

    private string _uptime = "···";
    public string Uptime { get => _uptime; set => Set(ref _uptime, value); }
}
