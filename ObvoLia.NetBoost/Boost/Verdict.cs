namespace ObvoLia.NetBoost.Boost;

/// <summary>
/// The Boost or direct decision, kept on its own so the rules can be exercised without a
/// network running. Boost's loss may exceed direct's by up to <see cref="LossSlackPct"/>
/// points before direct wins on loss alone.
/// </summary>
public static class Verdict
{
    public const double LossSlackPct = 5;

    public static (BoostVerdict, string) Decide(LatencySummary direct, LatencySummary boosted)
    {
        if (boosted.Replies == 0)
        {
            return (BoostVerdict.NoData, "the server did not answer through Boost");
        }

        // This is checked after Boost's replies, so when both routes are silent the verdict is
        // NoData, not Kept.
        if (direct.Replies == 0)
        {
            return (BoostVerdict.Kept, "the server only answered through Boost");
        }

        // Example: with direct at 2% loss, Boost loses on loss alone only above 7%.
        if (boosted.LossPct > direct.LossPct + LossSlackPct)
        {
            return (BoostVerdict.DirectFaster, "more packet loss through Boost");
        }

        // A tie goes to direct, and Boost is kept only when its median is strictly lower.
        if (boosted.Median >= direct.Median)
        {
            return (BoostVerdict.DirectFaster, "your direct route is as fast or faster");
        }

        return (BoostVerdict.Kept, FasterBy(direct.Median!.Value, boosted.Median!.Value) + " faster with Boost");
    }

    /// <summary>How much faster Boost is, with a decimal only below one millisecond.</summary>
    public static string FasterBy(double direct, double boosted)
    {
        var gain = direct - boosted;
        // Example: a gain of 0.4 prints "0.4 ms", and a gain of 12.6 rounds to "13 ms".
        return gain < 1 ? $"{gain:0.#} ms" : $"{gain:0} ms";
    }
}
