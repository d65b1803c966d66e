namespace ObvoLia.App.Services;

/// <summary>One live-monitor refresh.</summary>
public sealed record MonitorSample(
    double Cpu,
    double? Gpu,
    double RamPct,
    double RamUsedGb,
    double RamTotalGb,
    int Processes,
    int Threads,
    long Handles,
    double PageFaultsPerSec,
    double TimerResolutionMs,
    double? GpuTempC,
    double? ZoneTempC,
    CpuTempSource.Reading? CpuTemp);   // CPU temperature reading with its source
