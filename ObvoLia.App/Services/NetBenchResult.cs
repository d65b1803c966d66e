using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace ObvoLia.App.Services;

// One regional endpoint's median RTT as the player experiences it.
public sealed record BeaconPing(string Place, double? MedianMs, string Method);

// A grouped server with several sites probes them all; Best is the first
// site that answered.
public sealed record RegionPing(string Name, string Code, double? MedianMs, string Method,
                                IReadOnlyList<BeaconPing>? Datacenters = null)
{
    /// <summary>
    /// Best picks the first responding site in list order, not the lowest RTT.
    /// </summary>
    public BeaconPing? Best => Datacenters?.FirstOrDefault(d => d.MedianMs != null);
    // Multi-site rows append the winning site in parentheses; single-site
    // rows stay bare so flat lists read cleanly.
    public string Label => Datacenters is { Count: > 1 } && Best is { } b ? $"{Name} ({b.Place})" : Name;
}

// Result of a speed-test pass. Grade is a bufferbloat grade, not a
// performance score: Added* = how far the connection's own traffic pushes
// idle RTT up, with upload measured separately (one-directional floods
// bloat the uplink buffer, so averaged "loaded latency" numbers hide it).
public sealed record NetBenchResult(double IdleMs, double DownMbps,
                                    double DownLoadedMs, double UpMbps,
                                    double UpLoadedMs)
{
    /// <summary>
    /// Each value is clamped at 0, so loaded RTT below idle never counts as negative bloat. For
    /// example, idle 20 and loaded 85 gives 65.
    /// </summary>
    public double AddedDown => Math.Max(0, DownLoadedMs - IdleMs);
    public double AddedUp => Math.Max(0, UpLoadedMs - IdleMs);
    /// <summary>
    /// Only the worse direction sets the grade. Added down 10 and added up 120 grade on 120.
    /// </summary>
    public string Grade => NetBenchService.Grade(Math.Max(AddedDown, AddedUp));
}
