using System;
using System.Collections.Generic;

namespace ObvoLia.App.Services;

/// <summary>
/// One captured snapshot of system measurements, all taken at the same
/// instant. Every reading is optional; a missing value stays null.
/// </summary>
public sealed record Measurements(
    DateTimeOffset At,
    double? SleepMs = null,        // millisecond-sleep floor
    double? TimerResMs = null,     // kernel timer resolution
    int?    Processes = null,      // running process count
    int?    Threads = null,        // thread count
    int?    Services = null,       // running services
    int?    StartupApps = null,    // startup registrations
    double? IdleCpuPct = null,     // CPU % while idle
    double? RamUsedGb = null,      // GB in use
    double? DpcFloorUs = null,     // DPC service time floor
    double? DpcMaxUs = null,       // worst DPC service time in the sample
    double? DpcsPerSec = null,     // DPC arrivals/sec
    int?    TopCore = null,        // which core holds the most DPC execution time
    double? TopCoreShare = null,   // its share, 0–1
    double? Core0Share = null,     // core 0's share, 0–1
    double? PingMs = null,         // ping to the measured server
    string? PingRegion = null,     // which server it measured to
    double? AddedUnderLoadMs = null, // latency added under load
    string? NetGrade = null,       // network grade
    double? DpcSpikeUs = null,     // worst DPC spike this session
    bool    Busy = false,          // measurement was refused
    string? BusyWhy = null);       // why it was refused

/// <summary>
/// A labelled, timestamped proof entry wrapping a Measurements snapshot.
/// </summary>
public sealed record ProofRecord(
    DateTimeOffset At,
    string Reason,
    string Label,
    Measurements M,
    IReadOnlyList<string>? Varied = null,
    bool SessionLive = false);
