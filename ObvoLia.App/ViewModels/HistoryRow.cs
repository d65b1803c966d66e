/*
 * Turns one stored network-test record into five ready-to-show strings once, in the constructor,
 * so the view binds to fixed labels and never reformats them.
 */
using ObvoLia.App.Services;
using System.Windows;

namespace ObvoLia.App.ViewModels;

/// <summary>
/// One row of the network-test history, formatted once into finished labels for display.
/// </summary>
public sealed class HistoryRow
{
    public HistoryRow(NetBenchRecord r)
    {
        When = r.At.LocalDateTime.ToString("MMM d · HH:mm");
        Grade = r.Grade;
        Speed = $"{r.DownMbps:0} / {r.UpMbps:0} Mbps";
        Latency = $"{NetBenchService.Ms(r.IdleMs)} ms · +{NetBenchService.Ms(r.AddedDownMs)} / +{NetBenchService.Ms(r.AddedUpMs)}";
        // Picks the fastest region that answered; when none did, FirstOrDefault gives a default
        // pair whose Key is null, which selects "no region replied".
        var best = r.Regions.Where(kv => kv.Value is not null).OrderBy(kv => kv.Value).FirstOrDefault();
        Nearest = best.Key is null ? "no region replied"
            : $"{NetBenchService.Regions.FirstOrDefault(x => x.Code == best.Key).Name ?? best.Key} {best.Value:0} ms";
    }

    public string When { get; }
    public string Grade { get; }
    public string Speed { get; }
    public string Latency { get; }
    public string Nearest { get; }
}
