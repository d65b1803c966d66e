/*
 * Turns one recorded boost session into display strings for a list row: timings, a verdict label,
 * the rating answer and a flag for when the boosted latency beat direct.
 */
using System.Windows;

namespace ObvoLia.App.ViewModels;

/// <summary>One row in the recent sessions list.</summary>
public sealed record SessionRow(string When, string Game, string Without, string With, string Result, string Answer, bool Better)
{
    /// <summary>Builds the row shown for one recorded session.</summary>
    public static SessionRow From(ObvoLia.NetBoost.Boost.SessionRecord r)
    {
        // A missing timing shows as a middle dot; a present one keeps at most one decimal, so
        // 23.46 becomes "23.5 ms".
        static string Ms(double? ms) => ms is { } v ? $"{v:0.#} ms" : "·";

        // Timestamps are Unix seconds, and minutes are truncated, so 150 seconds gives 2 min; a
        // reversed range clamps to 0.
        var minutes = System.Math.Max(0L, (r.EndedAt - r.StartedAt) / 60L);

        var result = r.Verdict switch
        {
            "kept" when r.Forced => $"Boost on by choice · {minutes} min",
            "kept" => $"Boost on · {minutes} min",
            "off" when r.Forced => $"By choice · turned off · {minutes} min",
            "off" => $"Turned off · {minutes} min",
            "fell_back" => "Relay dropped · back to direct",
            "direct_faster" => "Direct was faster",
            _ => "Not measured",
        };

        // Without a recognized rating, "waiting" shows only while a survey is still needed,
        // otherwise the answer is blank.
        var answer = r.Rating switch
        {
            "better" => "Better",
            "same" => "About the same",
            "worse" => "Worse",
            _ => r.NeedsSurvey ? "waiting" : "",
        };

        var when = System.DateTimeOffset.FromUnixTimeSeconds(r.StartedAt).ToLocalTime().ToString("MMM d · h:mm tt");
        // Any game id other than "cynovel" is shown as Fortnite.
        var game = r.Game == "cynovel" ? "Cynovel" : "Fortnite";
        // Needs both timings; equal values do not count as better.
        var better = r.DirectMs is { } direct && r.BoostedMs is { } boosted && boosted < direct;

        return new SessionRow(when, game, Ms(r.DirectMs), Ms(r.BoostedMs), result, answer, better);
    }
}
