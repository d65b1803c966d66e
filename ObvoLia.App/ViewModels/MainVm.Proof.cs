/*
 * Runs a measurement check behind a progress overlay: it waits for the PC to go idle, measures,
 * and compares the result with the last check in the chain or with the baseline. When the PC was
 * idle, suspect results get a second pass. Causes are then attributed from catalog changes in the
 * window between the two measurements, and the record is saved. Finally it refreshes the receipts
 * and card state and can open a results window. ProofBusy blocks a second concurrent run and is
 * always cleared in the finally block.
 */
using ObvoLia.App.Services;
using ObvoLia.Core.Models;

namespace ObvoLia.App.ViewModels;

public sealed partial class MainVm : VmBase
{
    /// <summary>Measured result of what changed on this PC.</summary>
    async Task RunProofAsync(string reason, string label, bool showWindow)
    {
        // A call made while a check is running or the overlay is open is dropped, not queued.
        if (ProofBusy || Ov.IsOpen) return;
        ProofBusy = true;
        // A check wants a quiet PC, so the live DPC measurement is switched off first.
        if (Mon.DpcOn) Mon.DpcOn = false;
        Ov.Begin("MEASURING THE RESULTS", null,
            ["01 · SETTLE", "02 · MEASURE", "03 · CONFIRM"],
            "Measuring this PC the same way as your baseline. Nothing is changed. " +
            "Please leave the mouse and keyboard alone.", "Measured", 7);
        Ov.Summary = "Measuring";
        try
        {
            // Maps progress stage names to overlay step indexes; a stage not in this map only
            // updates its own row.
            var stages = new Dictionary<string, int> { ["settle"] = 0, ["load"] = 1, ["latency"] = 1, ["network"] = 1, ["confirm"] = 2 };
            var progress = new Progress<ProofProgress>(p =>
            {
                if (stages.TryGetValue(p.Stage, out var i)) Ov.Advance(i);
                Ov.Upsert("proof:" + p.Stage, p.Detail);
            });
            Ov.Upsert("proof:settle", "checking the PC is idle", "act");
            // A null result means the PC became idle; otherwise the string says what kept it busy.
            var busyWhy = await Proof.SettleAsync(progress);
            Ov.Upsert("proof:settle", busyWhy == null ? "PC is idle"
                : $"still busy after 3 min: {busyWhy} · measuring anyway, results will not count",
                busyWhy == null ? "ok" : "");
            var now = await Proof.MeasureAsync(progress, true);
            if (busyWhy != null) now = now with { Busy = true, BusyWhy = busyWhy };
            var history = Proof.Load();
            // When no earlier record is in the check chain, the comparison falls back to the
            // baseline, and its time falls back to the baseline's or to DateTimeOffset.MinValue.
            var prev = history.LastOrDefault(Proof.InCheckChain);
            var baseline = Baseline.Load();
            var bm = prev?.M ?? Proof.BaselineMeasurements(baseline);
            var prevAt = prev?.At ?? baseline?.At ?? DateTimeOffset.MinValue;
            var rows = Proof.Compare(bm, now);
            IReadOnlyList<string> varied = [];
            if (busyWhy != null)
                rows = Proof.MarkBusy(rows, busyWhy);
            else
            {
                // Rechecks happen only on an idle PC, because busy results are marked as not
                // counting anyway.
                var suspect = Proof.NeedsConfirm(rows);
                if (suspect is { Count: > 0 })
                {
                    var second = await Proof.RecheckAsync(suspect, progress);
                    (now, rows, varied) = Proof.Confirm(bm, now, second, suspect);
                    Ov.Upsert("proof:confirm", varied.Count == 0
                        ? $"{suspect.Count} result(s) confirmed by a second pass"
                        : $"{suspect.Count - varied.Count} confirmed · {varied.Count} varied between passes (not counted)", "ok");
                }
            }
            rows = Proof.WithBaseline(ProofCauses.Attribute(rows,
                ProofCauses.Between(prevAt, now.At, Catalog)),
                Proof.BaselineMeasurements(baseline));
            Proof.Add(new ProofRecord(now.At, reason, label, now,
                varied.Count > 0 ? varied : null, Gs.Running));
            Ov.Push(Proof.Headline(rows), "ok");
            await Ov.EndAsync();
            LoadReceipts();
            ApplyCardReceipts(rows);
            // Measuring resets the check-prompt latch, so the next tweak change re-arms it.
            CheckPromptShown = false;
            // This second comparison always uses the baseline, so the window title can show
            // progress since the baseline even when the main rows compare against an earlier
            // check.
            var vsBaseline = Proof.Compare(Proof.BaselineMeasurements(baseline), now);
            vsBaseline = busyWhy != null ? Proof.MarkBusy(vsBaseline, busyWhy) : Proof.MarkVaried(vsBaseline, varied);
            var window = prev == null || prev.Reason == "baseline"
                ? $"{label} · compared with your baseline from {prevAt:MMM d}"
                : $"{label} · compared with your last measurement ({prev.Label}, {prev.At:MMM d h:mm tt})" +
                  $" · since your baseline: {Proof.Headline(vsBaseline)}";
            // When ReceiptsWindow.Show returns true, the view switches to the monitor tab.
            if (showWindow) if (ReceiptsWindow.Show(rows, window, prev == null || prev.Reason == "baseline" ? null : prev.At.ToString("MMM d h:mm tt"))) View = "monitor";
        }
        catch (Exception ex)
        {
            // Failures are reported in the overlay rather than rethrown, and the overlay is closed
            // with the failure flag set.
            Ov.Push($"measuring failed: {ex.GetType().Name}: {ex.Message}", "fail");
            await Ov.EndAsync(true);
        }
        finally { ProofBusy = false; }
    }
}
