/*
 * These records hold a captured snapshot of the machine: its hardware and OS details, counts and
 * ids of applied tweaks, and optional latency and network results. Line turns the snapshot into a
 * one-line summary.
 */
namespace ObvoLia.App.Services;

public sealed record BaselineLatency(int Seconds, double MedianWindowMaxUs, double MaxUs, long Dpcs, int? TopCore, double? TopCoreShare);
public sealed record BaselineNet(string Grade, double IdleMs, double DownMbps, double UpMbps, double AddedDownMs, double AddedUpMs,
    Dictionary<string, double?> Regions);
public sealed record BaselineSnapshot(DateTimeOffset At, string Host, string Cpu, string Gpu, string Os, string Panel, string Nic,
    string PowerPlan, int LiveWritesAtCapture, int AppliedAtCapture, int TweaksTotal,
    List<string> AppliedIds, List<string> Flags, List<string> RepairsFound,
    BaselineLatency? Latency, string LatencyNote, BaselineNet? Net, string NetNote,
    Measurements? Measured = null)
{
    /// <summary>
    /// Each optional part is added only when it is present. For example, a latency floor of 42.3
    /// and a max of 180.6 give " · DPC floor 42 µs, max 181 µs". A zero LiveWritesAtCapture ends
    /// the line with " · pristine".
    /// </summary>
    public string Line =>
        $"baseline {At:MMM d}" +
        (Latency is { } lat ? $" · DPC floor {lat.MedianWindowMaxUs:0} µs, max {lat.MaxUs:0} µs" : "") +
        (Net is { } n ? $" · network {n.Grade}, {n.IdleMs:0} ms idle" : "") +
        (LiveWritesAtCapture > 0 ? $" · captured with {LiveWritesAtCapture} earlier change(s) in place" : " · pristine");
}
