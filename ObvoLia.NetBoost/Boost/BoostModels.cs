/*
 * Holds the data that crosses the named pipe and goes to disk. BoostHost reads one PipeMessage per
 * line: a "start" message carries a BoostStart that becomes a BoostEngine, and the engine's
 * BoostStatus goes back in "status" messages and in a final "bye". The SessionRecord returned by
 * the run is appended to SessionStore. When its NeedsSurvey is true and the app's mutex cannot be
 * opened, the app at BoostStart.AppPath is launched. Defaults such as "" and [] keep properties
 * non-null when the JSON leaves them out.
 */
using System.Text.Json.Serialization;

namespace ObvoLia.NetBoost.Boost;

/// <summary>
/// The host acts only on the first "start" that carries one; while a run exists, any later start
/// order is ignored.
/// </summary>
public sealed class BoostStart
{
    public string SessionId { get; set; } = "";
    public string? Session { get; set; }
    public int GamePid { get; set; }
    public string Game { get; set; } = "";
    public string List { get; set; } = "";
    /// <summary>The private key. It travels only inside this machine, over the named pipe.</summary>
    public string PrivateKey { get; set; } = "";
    public string Address { get; set; } = "";
    public string? Api { get; set; }
    public string? Device { get; set; }
    /// <summary>How often the lease is renewed (seconds).</summary>
    public int RenewSeconds { get; set; } = 120;
    public string RelayPublicKey { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string[] Allowed { get; set; } = [];
    public string[] Targets { get; set; } = [];
    public string TargetLabel { get; set; } = "";
    /// <summary>
    /// "nae" is also the default of BoostStatus.Region and SessionRecord.Pool, so a missing region
    /// reads the same everywhere.
    /// </summary>
    public string Region { get; set; } = "nae";
    public bool Wifi { get; set; }
    public List<RelayInfo>? Relays { get; set; }
    public string? ForceTarget { get; set; }
    public bool TestOnly { get; set; }
    public string? ForceRelay { get; set; }
    public bool Force { get; set; }
    public List<RouteGroup>? Groups { get; set; }
    public List<double?>? PriorDirect { get; set; }
    public List<double?>? PriorBoosted { get; set; }
    public string AppVersion { get; set; } = "";
    /// <summary>
    /// OpenApp does nothing when this is empty, is not an existing file, or the app's running mutex
    /// can be opened, so the default "" turns reopening off.
    /// </summary>
    public string AppPath { get; set; } = ""; // what the tray reopens
}

/// <summary>One relay.</summary>
public sealed class RelayInfo
{
    public string Name { get; set; } = "";
    public string Cloud { get; set; } = "";
    public string Where { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string Inner { get; set; } = BoostTargets.RelayInner;
    public string Label { get; set; } = "";
    public string Ip => Endpoint.Split(':')[0];
}

/// <summary>A group of routes.</summary>
public sealed class RouteGroup
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string[] Prefixes { get; set; } = [];
    public string[] Targets { get; set; } = [];
    public string? Follows { get; set; }
}

/// <summary>
/// One measured route; the Ms, Jitter and Loss values may be null.
/// </summary>
public sealed class RouteResult
{
    public string Group { get; set; } = "";
    public string Relay { get; set; } = "";
    public string Label { get; set; } = "";
    public double? Ms { get; set; }
    public double? Jitter { get; set; }
    public double? Loss { get; set; }
    public bool Chosen { get; set; }
}

/// <summary>The current state that NetBoost sends to the UI.</summary>
public sealed class BoostStatus
{
    public string Phase { get; set; } = "idle";
    public string? SessionId { get; set; }
    public string Game { get; set; } = "";
    public string Region { get; set; } = "nae";
    public string TargetLabel { get; set; } = "";
    public double? LiveMs { get; set; }
    public List<double?> DirectSamples { get; set; } = [];
    public List<double?> BoostedSamples { get; set; } = [];
    public List<double?> LiveSamples { get; set; } = []; // the trend while measuring goes on
    public LatencySummary? Direct { get; set; }
    public LatencySummary? Boosted { get; set; }
    public string? Verdict { get; set; }
    /// <summary>
    /// The host shows this as a tray balloon when the record's verdict is direct_faster, fell_back,
    /// no_data or off and the text is not null.
    /// </summary>
    public string? Message { get; set; } // the reason shown in the UI (never left silent)
    public long StartedAt { get; set; }
    public int MinutesOn { get; set; }
    public int SecondsOn { get; set; }
    public bool Forced { get; set; }
    public string? Target { get; set; }
    public string? TargetWhere { get; set; }
    public string? RelayIp { get; set; }
    public string? RelayWhere { get; set; }
    public int Prefixes { get; set; }
    public long TxBytes { get; set; }
    public long RxBytes { get; set; }
    public double TxRate { get; set; }
    public double RxRate { get; set; }
    public int PingsSent { get; set; }
    public int PingsAnswered { get; set; }
    public LatencySummary? Live { get; set; }
    public MatchSeen? Match { get; set; }
    public double? MatchMs { get; set; }
    public bool? MatchPingable { get; set; }
    public double? RelayMs { get; set; }
    public int Stalls { get; set; }
    public bool Wifi { get; set; }
    public int TestSeconds { get; set; }
    public List<RouteResult>? Routes { get; set; }
    public string? Testing { get; set; }
    public int Relays { get; set; }
    public string? Relay { get; set; }
    public List<RelayInfo>? RelayList { get; set; }
}

/// <summary>The record of one session, saved one per line in sessions.jsonl.</summary>
public sealed class SessionRecord
{
    /// <summary>
    /// Acts as the store's key: SessionStore.Append drops an earlier record with the same Id before
    /// appending, and Update replaces the record whose Id matches.
    /// </summary>
    public string Id { get; set; } = "";
    public long StartedAt { get; set; }
    public long EndedAt { get; set; }
    public string Pool { get; set; } = "nae";
    public string Game { get; set; } = "";
    public string List { get; set; } = "";
    public double? DirectMs { get; set; }
    public double? BoostedMs { get; set; }
    public double? DirectJitter { get; set; }
    public double? BoostedJitter { get; set; }
    public double? DirectLoss { get; set; }
    public double? BoostedLoss { get; set; }
    public List<LiveBuckets.Bucket>? Live { get; set; }
    /// <summary>
    /// The host waits 500 ms after "kept" and 6000 ms after any other verdict. NeedsSurvey accepts
    /// only kept, fell_back or off. For example, "kept" with Rating null, StartedAt 1000 and
    /// EndedAt 1150 gives 150 ≥ 120, so it is true, while "direct_faster" is never surveyed.
    /// </summary>
    public string Verdict { get; set; } = "";
    /// <summary>
    /// Null means not yet rated, which is one of NeedsSurvey's conditions.
    /// </summary>
    public string? Rating { get; set; }
    public string? Note { get; set; }
    public string? Target { get; set; }
    public bool Forced { get; set; }
    public string? Error { get; set; }
    public List<MatchSeen>? Matches { get; set; }
    public bool Wifi { get; set; }
    public long TxBytes { get; set; }
    public long RxBytes { get; set; }
    public int Stalls { get; set; }
    public int TestSeconds { get; set; }
    public double? RelayMs { get; set; }
    public double? MatchMs { get; set; }
    public List<RouteResult>? Routes { get; set; }
    public string? Relay { get; set; }
    public string AppVersion { get; set; } = "";
    /// <summary>
    /// A session not yet rated that is worth asking about (kept / fell_back / off, lasting 120 s or more).
    /// </summary>
    [JsonIgnore]
    public bool NeedsSurvey => Verdict is "kept" or "fell_back" or "off"
        && Rating == null
        && EndedAt - StartedAt >= 120;
    public bool Uploaded { get; set; }
}

/// <summary>
/// Cmd values used are "start", "stop", "status" and "bye". "disconnected" is raised only locally
/// by BoostPipeClient. The host skips any other command, as well as lines it cannot parse.
/// </summary>
public sealed class PipeMessage
{
    public string Cmd { get; set; } = "";
    public BoostStart? Start { get; set; }
    public BoostStatus? Status { get; set; }
}
