using System.Threading;

namespace ObvoLia.App.Services;

/// <summary>
/// Game-only lane for the rate cap: the policies are applied while Fortnite or Cynovel runs
/// and removed when it closes. The engine is only called on an on->off or off->on edge.
/// </summary>
public sealed class TrafficShaperWatch : IDisposable
{
    /// <summary>Master switch: while false, timer ticks do nothing.</summary>
    public static bool Live { get; set; }

    /// <summary>
    /// Read on every tick, so toggling the setting takes effect on the next tick without restarting
    /// the timer.
    /// </summary>
    public Func<bool> Enabled { get; init; } = () => false;

    /// <summary>Changes to the running-state line. Fires on the timer thread.</summary>
    public event Action<string>? Changed;

    public string Status { get; private set; } = "";

    private readonly Timer _timer;
    private int _busy;

    public TrafficShaperWatch()
    {
        // First tick after 4 s, then every 5 s; ticks run on thread-pool threads and can overlap.
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(5));
    }

    /// <summary>Runs a tick now instead of waiting for the next one.</summary>
    public void Poke() => _timer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(5));

    /// <summary>
    /// Acts only on a change of state: apply when wanted and not on, revert when on and not wanted,
    /// otherwise just refresh the status line.
    /// </summary>
    private void Tick()
    {
        // _busy keeps a slow tick from overlapping the next one; an overlapping tick is skipped,
        // not queued.
        if (!Live || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            if (App.Engine is not RealEngineAdapter real) return;
            // The journal is the source of truth for "on", so a cap applied before a restart is
            // still seen and removed.
            bool on = real.LiveWritesWithPrefix(TrafficShaper.JournalKey) > 0;

            var game = BoostService.FindGame();
            bool want = Enabled() && Entitlement.IsPro && game is not null;

            string line;
            if (want && !on)
            {
                // ShaperStart answers false when the journal cannot take the write: nothing was capped.
                bool started = real.ShaperStart();
                line = started ? On(game!) : "Not on: the change journal can't be written. Run ObvoLia as administrator.";
                BoostService.Log((started ? "shaper on: " : "shaper not started (journal not writable): ") + game!.Game);
            }
            else if (!want && on)
            {
                // Reverts every journaled write under the shaper key, which removes the policies
                // even after the game has gone.
                real.RevertSession(TrafficShaper.JournalKey);
                line = Idle();
                BoostService.Log("shaper off");
            }
            else
            {
                line = on && game is not null ? On(game) : Idle();
            }

            // Changed fires only when the text differs, so listeners are not woken every five
            // seconds.
            if (line != Status)
            {
                Status = line;
                Changed?.Invoke(line);
            }
        }
        catch (Exception e) { BoostService.Log("shaper: " + e.Message); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private static string On(BoostService.GameInfo g) =>
        $"On while {(g.Game == "cynovel" ? "Cynovel" : "Fortnite")} runs: uploads from {TrafficShaper.CappedList} are capped.";

    private string Idle() => Enabled()
        ? "Waiting for your game: it turns on when Fortnite or Cynovel starts, and off when it closes."
        : "";

    public void Dispose() => _timer.Dispose();
}
