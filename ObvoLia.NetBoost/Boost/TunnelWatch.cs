namespace ObvoLia.NetBoost.Boost;

/// <summary>
/// Per-tick bookkeeping of whether the tunnel is actually alive. Only byte
/// counters and replies are compared.
/// </summary>
public sealed class TunnelWatch
{
    /// <summary>
    /// Starts below any real counter, so the first tick always counts as traffic.
    /// </summary>
    private long _lastRx = -1;
    private bool _inStall;

    /// <summary>Consecutive ticks with nothing arriving.</summary>
    public int Silent { get; private set; }
    /// <summary>How many separate stalls this session has had.</summary>
    public int Stalls { get; private set; }

    /// <summary>True once nothing has arrived for BoostEngine.WatchdogSeconds consecutive ticks.</summary>
    public bool Tick(long rxBytes, bool anyReply)
    {
        // A counter that falls or stays the same, for example after a reset, counts as silence
        // unless a reply arrived.
        var traffic = rxBytes > _lastRx || anyReply;
        _lastRx = rxBytes;
        if (traffic) { Silent = 0; _inStall = false; }
        else if (++Silent >= BoostEngine.StallSeconds && !_inStall) { _inStall = true; Stalls++; }
        return Silent >= BoostEngine.WatchdogSeconds;
    }
}
