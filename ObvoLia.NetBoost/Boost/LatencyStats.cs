namespace ObvoLia.NetBoost.Boost;

/// <summary>
/// What a run of pings said: the median of its answers, how much they jumped from one to
/// the next on average, the share lost, and how many were sent and answered.
/// </summary>
public readonly record struct LatencySummary(double? Median, double? Jitter, double LossPct, int Sent, int Replies);

/// <summary>
/// Sums over a run of ping samples.
/// </summary>
public static class LatencyStats
{
    /// <summary>
    /// Sent counts every sample; only replies count toward the median and jitter, and a
    /// missing reply counts as loss.
    /// </summary>
    public static LatencySummary Summarize(IReadOnlyList<double?> samples)
    {
        var replies = samples.Where(s => s.HasValue).Select(s => s!.Value).ToList();
        // An empty run reports no loss and no counts, and the division below never sees a zero
        // count.
        if (samples.Count == 0)
        {
            return new(null, null, 0, 0, 0);
        }

        // Loss is a percentage of all samples sent, to one decimal. Example: 3 missing of 8 gives
        // 37.5.
        var loss = Math.Round(100.0 * (samples.Count - replies.Count) / samples.Count, 1);
        if (replies.Count == 0)
        {
            return new(null, null, loss, samples.Count, 0);
        }

        // The median uses sorted replies, but jitter uses arrival order, so it tracks swings
        // between consecutive answers.
        var sorted = replies.Order().ToList();
        var count = sorted.Count;
        // An even count averages the two middle values. Example: 20, 30, 40, 50 gives 35.
        var median = count % 2 == 1
            ? sorted[count / 2]
            : (sorted[(count / 2) - 1] + sorted[count / 2]) / 2.0;

        // Mean absolute difference between consecutive replies; a single reply has no
        // pairs, so its jitter reads 0.
        var jitter = replies.Count < 2 ? 0.0 : replies.Zip(replies.Skip(1), (a, b) => Math.Abs(b - a)).Average();
        // Example for jitter: replies 20, 30, 25 give differences 10 and 5, so jitter is 7.5.
        return new(Math.Round(median, 1), Math.Round(jitter, 1), loss, samples.Count, replies.Count);
    }
}
