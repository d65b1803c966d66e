namespace ObvoLia.NetBoost.Boost;

/// <summary>One point, ~60 buckets across however long we've been running — recent data is finer, old data coarsens instead of scrolling off.
/// Each point is the value over its bucket (the median / the jitter / the loss), so a single ping spike doesn't own a bucket.</summary>
public sealed class LiveBuckets
{
    /// <summary>
    /// Bucket count that triggers a merge; StartMinute and BucketMinutes divide seconds by this, so
    /// it must stay 60.
    /// </summary>
    public const int Max = 60;
    private readonly List<Bucket> _done = [];
    private readonly List<double?> _current = [];
    private int _bucketSeconds = 60, _currentStartSecond, _second;
    public IReadOnlyList<Bucket> Buckets => _done;
    public int BucketMinutes => _bucketSeconds / Max;
    /// <summary>
    /// Takes one reading per second; null counts as a lost sample. A bucket closes once it holds
    /// _bucketSeconds readings.
    /// </summary>
    public void Add(double? ms)
    {
        if (_current.Count == 0) _currentStartSecond = _second;
        _current.Add(ms);
        _second++;
        if (_current.Count >= _bucketSeconds) Close();
    }
    /// <summary>End the current bucket if it has anything in it.</summary>
    public IReadOnlyList<Bucket> Finish()
    {
        if (_current.Count > 0) Close();
        return _done;
    }
    private void Close()
    {
        var s = LatencyStats.Summarize(_current);
        // Minutes is at least 1, so a partial bucket closed by Finish still spans a minute, e.g.
        // 30 readings give 1.
        _done.Add(new Bucket(_currentStartSecond / Max, Math.Max(1, (int)Math.Ceiling(_current.Count / 60.0)), s.Median, s.Jitter, s.LossPct, s.Sent));
        _current.Clear();
        // At 60 closed buckets, adjacent pairs merge into 30, an odd one stays as it is, and later
        // buckets double in length: 60 s, then 120 s, then 240 s.
        if (_done.Count < Max) return;
        var merged = new List<Bucket>();
        for (var i = 0; i < _done.Count; i += 2)
            merged.Add(i + 1 >= _done.Count ? _done[i] : Merge(_done[i], _done[i + 1]));
        _done.Clear();
        _done.AddRange(merged);
        _bucketSeconds *= 2;
    }
    private static Bucket Merge(Bucket a, Bucket b) => new(
        a.StartMinute,
        a.Minutes + b.Minutes,
        Weighted(a.Ms, a.Samples, b.Ms, b.Samples),
        Weighted(a.Jitter, a.Samples, b.Jitter, b.Samples),
        Math.Round((a.Loss * a.Samples + b.Loss * b.Samples) / Math.Max(1, a.Samples + b.Samples), 1),
        a.Samples + b.Samples);
    /// <summary>
    /// Weighted by sample count, e.g. 20 ms over 60 and 40 ms over 120 gives 33.3; when only one
    /// side has a value, that value is kept.
    /// </summary>
    private static double? Weighted(double? a, int wa, double? b, int wb) => a is { } x && b is { } y ? Math.Round((x * wa + y * wb) / (wa + wb), 1) : a ?? b;
    public sealed record Bucket(int StartMinute, int Minutes, double? Ms, double? Jitter, double Loss, int Samples);
}
