namespace ObvoLia.NetBoost;

// One hosted session, from the first line that names its server to the
// "UNetConnection::Close" line that says it ended.
public sealed record MatchServer(
    DateTimeOffset Start, DateTimeOffset? End, string Ip, int Port, string Map)
{
    /// <summary>
    /// The mode is derived from the map name on each read and is not stored.
    /// </summary>
    public string Mode => FortniteLog.ModeOf(Map);
    /// <summary>
    /// An unfinished session has no End, so its Length is null rather than the time up to now.
    /// </summary>
    public TimeSpan? Length => End is { } e ? e - Start : null;
}

// One backend datacenter, and its average ping across the burst. AvgMs is null
// when every probe of it failed.
public sealed record DatacenterPing(string Code, string Region, int Ok, int Sent, double? AvgMs)
{
    public string Place => FortniteLog.DatacenterPlace(Code);
}

// One burst of Fortnite's datacenter pings, as logged at At.
public sealed record QosSnapshot(DateTimeOffset At, IEnumerable<DatacenterPing> Datacenters);
