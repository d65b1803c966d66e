/*
 * Checks how helper reports read in the app, and what the app does when the helper goes away. One
 * test maps session verdicts to SessionRow text and helper phases to tray tips. The other stands
 * in for a running helper with its named mutex and pipe, sends one status line, closes the pipe,
 * and expects BoostService to report Boost off.
 */
using System.IO.Pipes;
using System.Text.Json;
using ObvoLia.App.Services;
using ObvoLia.App.ViewModels;
using ObvoLia.NetBoost.Boost;
using Xunit;

namespace ObvoLia.Tests.App;

/// <summary>
/// The second test redirects the Paths root through TempDir, so it shares the Paths collection with
/// the other tests that do.
/// </summary>
[Collection("Paths")]
public class BoostStatusTests
{
    [Fact]
    public void Each_verdict_and_phase_the_helper_reports_reads_as_the_sessions_list_and_the_tray_say_it()
    {
        // Each record spans 150 seconds, which reads as "2 min".
        SessionRecord R(string verdict, bool forced = false) => new() { Verdict = verdict, Forced = forced, StartedAt = 0, EndedAt = 150 };
        Assert.Equal(
            ["Boost on · 2 min", "Boost on by choice · 2 min", "Turned off · 2 min", "By choice · turned off · 2 min",
             "Relay dropped · back to direct", "Direct was faster", "Not measured", "Not measured"],
            new[] { R("kept"), R("kept", true), R("off"), R("off", true), R("fell_back"), R("direct_faster"), R("no_data"), R("test") }
                .Select(r => SessionRow.From(r).Result));
        var row = SessionRow.From(new SessionRecord { Verdict = "kept", StartedAt = 0, EndedAt = 600, DirectMs = 40, BoostedMs = 31.46 });
        // 31.46 ms is shown to one decimal as 31.5 ms; it is under the 40 ms direct time, so
        // Better is true.
        Assert.Equal(("40 ms", "31.5 ms", "waiting", true), (row.Without, row.With, row.Answer, row.Better));

        // Three equal samples give a direct figure of 40 ms, which the on tip shows in brackets.
        var direct = LatencyStats.Summarize([40.0, 40.0, 40.0]);
        Assert.Equal(
            ["Boost · measuring your direct route", "Boost · connecting to the relay", "Boost · measuring through the relay",
             "Boost on · Cynovel · 31 ms (direct 40 ms)", "Boost on · Fortnite · no reply", "ObvoLia Boost"],
            new BoostStatus[] { new() { Phase = "direct" }, new() { Phase = "connecting" }, new() { Phase = "boosted" },
                new() { Phase = "on", Game = "cynovel", LiveMs = 31, Direct = direct }, new() { Phase = "on", Game = "fortnite" },
                new() { Phase = "done", Verdict = "kept" } }.Select(Tray.TipFor));
    }

    [Fact]
    public async Task A_helper_that_goes_away_mid_session_leaves_Boost_off()
    {
        // BoostService logs the disconnect under the Paths root.
        using var tmp = new TempDir(root: true);
        // A stand-in for the running helper: its mutex and its pipe, which closes after one status line.
        using var running = new Mutex(false, BoostHost.MutexName);
        // One server instance only, so the only client that can connect is the one AttachAsync
        // opens.
        using var pipe = new NamedPipeServerStream(BoostHost.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var off = new TaskCompletionSource<BoostStatus>();
        Action<BoostStatus> seen = s => { if (s.Phase == "done") off.TrySetResult(s); };
        // StatusChanged is static; the handler is removed in finally so it cannot outlive this
        // test.
        BoostService.StatusChanged += seen;
        try
        {
            var attach = BoostService.AttachAsync();
            await pipe.WaitForConnectionAsync();
            await attach;
            // Disposing the writer also disposes the pipe, so the helper appears to go away right
            // after this one line.
            using (var w = new StreamWriter(pipe) { AutoFlush = true })
                await w.WriteLineAsync(JsonSerializer.Serialize(new PipeMessage { Cmd = "status", Status = new BoostStatus { Phase = "on", Game = "fortnite" } },
                    BoostJson.Default.PipeMessage));

            // The ten-second limit makes the test fail instead of hanging if no done status
            // arrives.
            var s = await off.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(("done", "off"), (s.Phase, s.Verdict));
            Assert.False(BoostService.Active);
        }
        finally { BoostService.StatusChanged -= seen; }
    }
}
