using System;
using System.Collections.Generic;

namespace ObvoLia.App.Services;

/// <summary>
/// One before/after measurement in the proof, carrying enough context for a
/// person to read it straight: what it shows, the two numbers, and whether the
/// change they made moved it the right way.
/// </summary>
public sealed record ProofRow(
    string Metric,
    string Why,
    double? Before,
    double? After,
    string Unit,
    bool LowerBetter,
    double SameWithin,
    int Decimals,
    string Key = "")
{
    /// <summary>
    /// A plain reading of why the before and after figures could stand unequal —
    /// or why one could not be taken at all.
    /// </summary>
    public string Reason { get; init; } = "";

    /// <summary>The audit's cause keys this row's stands-unequal explanation names.</summary>
    public IReadOnlyList<string> CauseKeys { get; init; } = Array.Empty<string>();

    /// <summary>True when this row carries a reason to show.</summary>
    public bool HasReason => Reason.Length > 0;

    /// <summary>
    /// True for a network measurement. It gets no better/worse verdict — a change
    /// in a number that also moves between two idle reads is not a result anyone made.
    /// </summary>
    public bool Network { get; init; }

    /// <summary>
    /// True when the number itself changes run to run — a tick a counter read, a ticket
    /// the queue handed out, a distribution that gets wider the longer it runs.
    /// </summary>
    public bool Varied { get; init; }

    /// <summary>The offline rehearsal's own reading of this measurement, where it takes one. Absent means the claim is not one rehearsal was run against.</summary>
    public double? Baseline { get; init; }

    /// <summary>True when, for an adapter-dependent row, there is no real baseline to weigh the after against — the adapter is not connected this session — so the proof shows no verdict rather than stating one that would read as a win.</summary>
    public bool NoBaseline { get; init; }

    /// <summary>A baseline reading read as plainly as <see cref="BeforeText"/> is.</summary>
    public string BaselineText => NoBaseline ? "" : Baseline is { } v ? $"{v.ToString("N" + Decimals)}{Unit}" : "not measured";

    /// <summary>Whether the applied state landed above, at, or below the baseline — the honest second read, where the baseline is a real one from this session rather than a stand-in.</summary>
    public string BaselineVerdict
    {
        get
        {
            if (Network || Varied) return "";
            if (Baseline is not { } b || After is not { } a) return "";
            // Same comparison as Verdict, but against the baseline; a missing baseline or after,
            // or a network or varied row, gives an empty string so BaselineLine shows nothing.
            return Math.Abs(a - b) <= SameWithin ? "same" : (a - b < 0) != LowerBetter ? "worse" : "better";
        }
    }

    /// <summary>The baseline, read passively, without overclaiming — empty where there's no real baseline to speak of.</summary>
    public string BaselineLine => BaselineVerdict.Length == 0 ? "" : "vs baseline: " + BaselineVerdict;

    /// <summary>
    /// Which way the change went, in words a reader can act on. A lower number is
    /// only called an improvement where lower is actually better — for the rest a
    /// fall is just the number moving on the next run, said so rather than named.
    /// </summary>
    public string Verdict
    {
        get
        {
            // Order matters: a missing after outranks the network and varied marks, and those
            // outrank a missing before, so "new" only appears for a judged row that gained a
            // reading.
            if (After is not { } a) return "n/a";
            if (Network) return "network";
            if (Varied) return "varied";
            if (Before is not { } b) return "new";
            var diff = a - b;
            // A difference within SameWithin, inclusive, reads as same. Otherwise a fall is better
            // only when LowerBetter: with LowerBetter, 50 to 40 is better and 40 to 50 is worse.
            return Math.Abs(diff) <= SameWithin ? "same" : (diff < 0) != LowerBetter ? "worse" : "better";
        }
    }

    /// <summary>
    /// Both figures share Decimals and Unit, so a missing one reads "not measured" rather than
    /// zero.
    /// </summary>
    private string F(double? v) => v is { } x ? $"{x.ToString("N" + Decimals)}{Unit}" : "not measured";
    public string BeforeText => F(Before);
    public string AfterText => F(After);

    /// <summary>
    /// The movement with a <c>(-12%)</c> note, for a reading that is a number.
    /// Empty where either figure is missing; the percentage is left off where
    /// the before is so small any percentage measures that, not the change.
    /// </summary>
    public string ChangeText
    {
        get
        {
            if (Before is not { } b || After is not { } a) return "";
            var diff = a - b;
            // The percentage is taken against |before|, so its sign follows the difference even
            // when before is negative: 10 to 8.8 gives -1.2 and (-12%). A before within 1e-9 of
            // zero is skipped to avoid dividing by it.
            var pct = Math.Abs(b) > 1e-9 ? $" ({diff / Math.Abs(b):+0%;-0%})" : "";
            // A zero difference also gets "+", and negatives carry their own sign from ToString.
            return (diff >= 0 ? "+" : "") + diff.ToString("N" + Decimals) + Unit + pct;
        }
    }

}

/// <summary>Where a proof run is now, told to whoever is watching it.</summary>
public sealed record ProofProgress(string Stage, string Detail, double Fraction);
