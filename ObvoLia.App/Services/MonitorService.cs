using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;

namespace ObvoLia.App.Services;

/// <summary>Live vitals. Every source is one the OS/drivers already expose:
/// CPU/paging/process counters are the built-in performance counters, GPU
/// utilisation is the driver-published 3D engine counter, and GPU
/// temperature comes straight from NVML (nvml.dll ships with the NVIDIA
/// driver). Thermal-zone is the single mainboard number; CPU temperature
/// comes from CpuTempSource.</summary>
public sealed class MonitorService : IDisposable
{
    private readonly PerformanceCounter? _cpu, _threads, _procs, _handles,
                                         _faults, _zone;
    private readonly bool _nvml;
    private nint _nvDev;

    public MonitorService()
    {
        _cpu = Try(() => new PerformanceCounter("Processor", "% Processor Time", "_Total"));
        _threads = Try(() => new PerformanceCounter("System", "Threads"));
        _procs = Try(() => new PerformanceCounter("System", "Processes"));
        _handles = Try(() => new PerformanceCounter("Process", "Handle Count", "_Total"));
        _faults = Try(() => new PerformanceCounter("Memory", "Page Faults/sec"));
        // Thermal-zone instance names identify firmware slots, not dies; take
        // the lowest instance so the readout is stable run to run.
        _zone = Try(() =>
        {
            var inst = new PerformanceCounterCategory("Thermal Zone Information")
                .GetInstanceNames().OrderBy(n => n).FirstOrDefault();
            // A machine with no thermal zones leaves _zone null, and zone temperature is never
            // reported.
            return inst == null ? null
                : new PerformanceCounter("Thermal Zone Information", "Temperature", inst);
        });
        // NextValue's first call initialises the counter (0 reads).
        foreach (var c in new[] { _cpu, _faults })
            if (c != null) Try(() => c.NextValue());
        try
        {
            // Both NVML calls must return 0 (success). A missing nvml.dll throws
            // DllNotFoundException, which the catch turns into no GPU temperature. Only device
            // index 0 is read.
            _nvml = nvmlInit_v2() == 0
                    && nvmlDeviceGetHandleByIndex_v2(0, out _nvDev) == 0;
        }
        catch { _nvml = false; }
    }

    private static T? Try<T>(Func<T> f) where T : class
    {
        try { return f(); } catch { return null; }
    }

    /// <summary>
    /// This overload reports a failed read as NaN. The class-returning overload above reports
    /// failure as null instead.
    /// </summary>
    private static float Try(Func<float> f)
    {
        try { return f(); } catch { return float.NaN; }
    }

    // DXGK GPU-utilisation counters are per ENGINE, not whole-GPU: sum every
    // 3D engine instance, clamped since nothing stops several engines from
    // summing past 100%. The instance set is re-enumerated occasionally
    // (parsing names per second is waste; TDR/driver recovery re-creates
    // engines with new LUIDs) and dead counters fall out of the set the next
    // time it's rebuilt.
    private List<PerformanceCounter> _gpu3d = new();
    private DateTime _gpuRefreshed = DateTime.MinValue;

    private double? GpuUtil()
    {
        try
        {
            // Rebuild the engine set at most every 5 seconds. The first pass sees
            // DateTime.MinValue, so the first call always rebuilds.
            if (DateTime.UtcNow - _gpuRefreshed > TimeSpan.FromSeconds(5))
            {
                foreach (var g in _gpu3d) g.Dispose();
                var cat = new PerformanceCounterCategory("GPU Engine");
                // "pid_N_luid_0x..._engtype_3D". The first read after a
                // re-create warms up at 0.
                _gpu3d = cat.GetInstanceNames()
                    .Where(n => n.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase))
                    .Select(n => new PerformanceCounter("GPU Engine",
                                                        "Utilization Percentage", n))
                    .ToList();
                foreach (var c in _gpu3d) Try(() => c.NextValue());
                _gpuRefreshed = DateTime.UtcNow;
                // A rebuild pass only warms up the new counters and reports null, so GPU load is
                // missing about once every 5 seconds.
                return null;
            }
            // Several 3D engines can each report high load at once, so the sum is capped at 100. A
            // counter that throws reads as NaN and adds 0, so a dead engine lowers the total until
            // the next rebuild.
            return Math.Min(100.0, _gpu3d.Sum(c =>
            {
                float v = Try(() => c.NextValue());
                return float.IsNaN(v) ? 0 : v;
            }));
        }
        catch { return null; }
    }

    public MonitorSample Sample()
    {
        var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref ms);
        // Dividing by 1073741824 (2^30) gives GiB. For example, 17179869184 bytes is 16.0.
        double totalGb = ms.ullTotalPhys / 1073741824.0;
        double usedGb = (ms.ullTotalPhys - ms.ullAvailPhys) / 1073741824.0;

        // Current global timer resolution, in 100 ns units.
        NtQueryTimerResolution(out _, out _, out uint cur);

        double? gpuTemp = null;
        if (_nvml && nvmlDeviceGetTemperature(_nvDev, 0, out uint t) == 0)
            gpuTemp = t;

        double? zoneC = null;
        if (_zone != null)
        {
            float k = Try(() => _zone.NextValue()); // Kelvin
            // The counter reports Kelvin. A NaN or non-positive reading leaves the zone
            // temperature null instead of about -273 °C.
            if (!float.IsNaN(k) && k > 0) zoneC = k - 273.15;
        }

        return new MonitorSample(
            Cpu: Math.Round(Try(() => _cpu?.NextValue() ?? float.NaN), 1),
            Gpu: GpuUtil(),
            RamPct: totalGb > 0 ? 100.0 * usedGb / totalGb : 0,
            RamUsedGb: usedGb,
            RamTotalGb: totalGb,
            Processes: (int)Try(() => _procs?.NextValue() ?? 0),
            Threads: (int)Try(() => _threads?.NextValue() ?? 0),
            Handles: (long)Try(() => _handles?.NextValue() ?? 0),
            PageFaultsPerSec: Try(() => _faults?.NextValue() ?? 0),
            TimerResolutionMs: cur / 10000.0,
            GpuTempC: gpuTemp,
            ZoneTempC: zoneC,
            CpuTemp: CpuTempSource.TryRead());
    }

    public void Dispose()
    {
        foreach (var c in new[] { _cpu, _threads, _procs, _handles, _faults, _zone })
            c?.Dispose();
        foreach (var c in _gpu3d) c.Dispose();
        // nvmlShutdown runs only if init succeeded, so it pairs with nvmlInit_v2.
        if (_nvml) { try { nvmlShutdown(); } catch { } }
    }

    /// <summary>
    /// Sequential layout matches the native struct. dwLength must be set to its size before the
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")] private static extern bool
        GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("ntdll.dll")] private static extern int NtQueryTimerResolution(
        out uint min, out uint max, out uint cur);
    [DllImport("nvml.dll")] private static extern int nvmlInit_v2();
    [DllImport("nvml.dll")] private static extern int nvmlShutdown();
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetHandleByIndex_v2(
        uint index, out nint device);
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetTemperature(
        nint device, int sensor, out uint temp);
}
