using ObvoLia.App.Services;
using ObvoLia.Core;
using ObvoLia.Core.Models;
using Xunit;

namespace ObvoLia.Tests.App;

// Proof, AppSettings and Paths keep their file settings process-wide: these tests share the collection.
[Collection("Paths")]
public class ProofTests
{
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly Measurements Before = new(T0, SleepMs: 15.6, Processes: 210, Services: 110, PingMs: 20, Core0Share: 0.9);
    private static readonly Measurements After = new(T0.AddHours(1), SleepMs: 1.1, Processes: 240, Services: 111, PingMs: 12, Core0Share: 0.5);

    private static string Verdict(IReadOnlyList<ProofRow> rows, string key) => rows.Single(r => r.Key == key).Verdict;

    [Fact]
    public void Compare_judges_each_metric_within_its_noise_and_gives_network_rows_no_verdict()
    {
        var rows = Proof.Compare(Before, After);
        // Only metrics one of the two measurements holds get a row, keyed as ProofCauses reads them.
        Assert.Equal(["sleep", "core0", "procs", "services", "ping"], rows.Select(r => r.Key));
        Assert.Equal(["better", "better", "worse", "same", "network"], rows.Select(r => r.Verdict));
        Assert.Equal("50%", rows.Single(r => r.Key == "core0").AfterText);
        Assert.Equal("2 better · 1 worse · 1 unchanged", Proof.Headline(rows));
        // With nothing before, every row is new and nothing is counted yet.
        Assert.Equal("Nothing to compare yet", Proof.Headline(Proof.Compare(null, After)));
    }

    [Fact]
    public void Confirm_keeps_only_what_the_second_pass_repeats_and_busy_results_count_for_nothing()
    {
        var rows = Proof.Compare(Before, After);
        var suspect = Proof.NeedsConfirm(rows);
        Assert.Equal(["sleep", "core0", "procs"], suspect);

        // Second pass: sleep still better (by less), core0 better by more, processes back where they were.
        var second = After with { SleepMs = 1.4, Core0Share = 0.3, Processes = 211 };
        var (now, confirmed, varied) = Proof.Confirm(Before, After, second, suspect);
        Assert.Equal(["procs"], varied);
        Assert.Equal(["better", "better", "varied"], suspect.Select(k => Verdict(confirmed, k)));
        // The reading that moved less is the one kept.
        Assert.Equal(((double?)1.4, (double?)0.5), (now.SleepMs, now.Core0Share));
        Assert.Equal(Proof.VariedWhy, confirmed.Single(r => r.Key == "procs").Reason);

        var busy = Proof.MarkBusy(rows, "CPU at 40%");
        Assert.DoesNotContain(busy, r => r.Verdict is "better" or "worse");
        Assert.All(busy, r => Assert.Contains("CPU at 40%", r.Reason));
        Assert.Equal("Not counted: measured while the PC was busy", Proof.Headline(busy));
    }

    [Fact]
    public void Session_compare_counts_a_row_only_when_both_rounds_agree_and_is_read_back_from_the_history()
    {
        using var tmp = new TempDir();
        Proof.PathOverride = tmp.File("proof.jsonl");
        // Sleep is better with the session in both rounds; processes only in the first.
        Measurements Pass(int i, double sleep, int procs) => new(T0.AddMinutes(i), SleepMs: sleep, Processes: procs);
        var passes = new[] { Pass(0, 1.0, 200), Pass(1, 2.0, 220), Pass(2, 2.1, 200), Pass(3, 1.1, 210) };
        Proof.Add(new ProofRecord(T0, "check", "Check you ran", Before));
        for (int k = 0; k < 4; k++)
            Proof.Add(new ProofRecord(passes[k].At, "session:" + Proof.SessionPasses[k], "pass", passes[k], SessionLive: k is 0 or 3));

        var history = Proof.Load();
        Assert.Equal([true, false, false, false, false], history.Select(Proof.InCheckChain));
        var last = Proof.LastSessionCompare(history)!.Value;
        Assert.Equal(passes[3].At, last.At);
        Assert.Equal(["better", "varied"], last.Rows.Select(r => r.Verdict));
        Assert.Equal("Game Session vs normal: 1 better · 1 varied", Proof.SessionHeadline(last.Rows));
        // The session receipt has no baseline column, so no row shows one.
        Assert.All(last.Rows, r => Assert.Equal("", r.BaselineText));
    }

    [Fact]
    public void Attribute_names_the_tweak_whose_journal_write_falls_between_two_checks()
    {
        using var tmp = new TempDir(root: true);
        var journal = new Journal(Paths.Journal);
        var catalog = new Catalog { Tweaks = [new Tweak { Id = "useplatformtick", Name = "Platform tick", Section = "timer" },
                                              new Tweak { Id = "services_trim", Name = "Trim services", Section = "debloat" }] };
        journal.Append(new JournalEntry { Kind = "write", TweakId = "services_trim", Action = "reg" });
        Thread.Sleep(20);
        var from = DateTimeOffset.Now;
        Thread.Sleep(20);
        journal.Append(new JournalEntry { Kind = "write", TweakId = "useplatformtick", Action = "bcd" });
        Thread.Sleep(20);
        var to = DateTimeOffset.Now;

        var rows = ProofCauses.Attribute(Proof.Compare(Before, After), ProofCauses.Between(from, to, catalog));
        var sleep = rows.Single(r => r.Key == "sleep");
        Assert.Equal("Likely from: Platform tick", sleep.Reason);
        Assert.Equal(["useplatformtick"], sleep.CauseKeys);
        // The services trim was written before the first check: the moved process count is not put on it.
        Assert.StartsWith("No related change", rows.Single(r => r.Key == "procs").Reason);
    }

    [Fact]
    public void A_pending_check_is_due_only_after_the_boot_that_follows_the_mark()
    {
        using var tmp = new TempDir();
        AppSettings.PathOverride = tmp.File("settings.json");
        Proof.MarkPending("competitive");
        Proof.MarkPending("usb_idle_pack");
        var s = AppSettings.Load();
        Assert.Equal("competitive", s.ProofReason);
        // Marked during this boot: not due until Windows starts again.
        Assert.False(Proof.DueNow(s.ProofPendingSince, Proof.BootTime));
        Assert.True(Proof.DueNow(s.ProofPendingSince, s.ProofPendingSince!.Value.AddMinutes(5)));

        Proof.ClearPending();
        Assert.False(Proof.DueNow(AppSettings.Load().ProofPendingSince, DateTimeOffset.Now.AddDays(1)));
    }

    [Fact]
    public void Baseline_is_saved_and_loaded_through_its_own_file_and_stands_in_as_the_first_measurement()
    {
        using var tmp = new TempDir();
        var file = tmp.File("baseline.json");
        // No reply anywhere leaves NaN in the network figures, which the file must carry.
        var net = new BaselineNet("n/a", double.NaN, 0, 0, double.NaN, double.NaN, new() { ["nae"] = 19, ["eu"] = null });
        var lat = new BaselineLatency(30, 400, 900, 12000, 2, 0.6);
        var snap = new BaselineSnapshot(T0, "PC", "cpu", "gpu", "os", "panel", "nic", "plan", 0, 12, 40,
            ["a"], [], [], lat, "", net, "");
        Assert.False(Baseline.Exists(file));
        Baseline.Save(snap, file);

        var back = Baseline.Load(file)!;
        Assert.True(Baseline.Exists(file));
        Assert.Equal((snap.At, 12, 40), (back.At, back.AppliedAtCapture, back.TweaksTotal));
        Assert.True(double.IsNaN(back.Net!.IdleMs));
        // Saved without a measurement, the baseline is read from its latency and network results.
        var m = Proof.BaselineMeasurements(back)!;
        Assert.Equal(((double?)400, (double?)900, (double?)19, (double?)null), (m.DpcFloorUs, m.DpcMaxUs, m.PingMs, m.AddedUnderLoadMs));
        Assert.Null(Proof.BaselineMeasurements(Baseline.Load(tmp.File("missing.json"))));
    }
}
