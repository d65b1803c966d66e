using System.Diagnostics;
using System.Runtime.InteropServices;
using ObvoLia.Core.Executors;
using Microsoft.Win32;

namespace ObvoLia.App.Services;

/// <summary>Timer-health check. A 1 ms sleep should not take 15 ms: games cap frames by
/// sleeping, so late sleeps turn a 120 cap into about 105. When sleeps measure late, the flag
/// offers to revert our own boot timer settings, or otherwise advises about settings made
/// outside the app.</summary>
public static class TimerHealth
{
    /// <summary>A mean 1 ms sleep above this many milliseconds counts as late.</summary>
    public const double LateMs = 2.0;

    /// <summary>NtSetTimerResolution: raises the resolution process-wide while measuring and
    /// always restores it afterwards.</summary>
    [DllImport("ntdll.dll")] static extern int NtSetTimerResolution(uint desired, bool set, out uint current);

    public static double MeasureSleepMs()
    {
        // The units are 100 ns, so 0x1388 (5000) is 0.5 ms. The finally block releases the same
        // value, undoing only this process's request.
        NtSetTimerResolution(0x1388, true, out _);   // 0.5 ms requested
        try
        {
            // Best of three means over 100 one-millisecond sleeps, to damp system noise.
            var best = double.MaxValue;
            // Taking the minimum of three runs means one noisy run cannot raise the result. A late
            // reading therefore reflects the system timer rather than a single hiccup.
            for (var i = 0; i < 3; i++)
            {
                var sw = Stopwatch.StartNew();
                for (var n = 0; n < 100; n++) Thread.Sleep(1);
                // This is a per-sleep mean. For example, 100 sleeps taking 1500 ms in total give
                // 15.0 ms.
                best = Math.Min(best, sw.Elapsed.TotalMilliseconds / 100);
            }
            return best;
        }
        finally { NtSetTimerResolution(0x1388, false, out _); }
    }

    /// <summary>Which timer boot settings are set to Yes in the current boot entry
    /// (bcdedit /enum {current}, which needs admin).</summary>
    public static List<string> BootSettings()
    {
        // The exit code is ignored. When bcdedit fails without admin rights, the output has no
        // "Yes" lines and the list comes back empty.
        var (_, output) = CmdExecutor.Run("bcdedit.exe", "/enum {current}");
        return new[] { "useplatformtick", "disabledynamictick", "useplatformclock" }
            .Where(s => output.Split('\n').Any(l => l.TrimStart().StartsWith(s, StringComparison.OrdinalIgnoreCase)
                                                    && l.Contains("Yes", StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>Our card names whose boot writes affect the timer.</summary>
    public static readonly string[] Cards = ["useplatformtick", "dyntick_off"];

    /// <summary>null when sleeps are healthy. Revert-capable when our own cards are in place;
    /// otherwise an advisory about boot settings made outside the app.</summary>
    public static FootgunFlag? Flag(double sleepMs, IReadOnlyCollection<string> bootOn,
        IReadOnlyCollection<string> ownedCards, Func<bool> undoOwned)
    {
        // The boundary is inclusive: exactly 2.0 ms counts as healthy.
        if (sleepMs <= LateMs) return null;
        var why = $"A 1 ms sleep takes {sleepMs:0.00} ms on this PC (healthy is about 1 to 1.6). " +
                  "Games use these sleeps to hold a frame cap, so a cap of 120 can run near 105. ";
        // Our own cards take priority. When any are in place, the revert flag is shown even if
        // other boot settings are also on.
        if (ownedCards.Count > 0)
            return new FootgunFlag { Id = "timerlate", Severity = "CRITICAL", RevertsOwnChanges = true,
                Title = "Frame caps will run low: timer sleeps are late",
                Detail = why + "Caused by boot timer settings ObvoLia applied. One click reverts them (free, journaled); takes effect after a restart.",
                FixLabel = "Revert timer settings", Fix = undoOwned };
        return new FootgunFlag { Id = "timerlate", Severity = "ADVISORY",
            Title = "Frame caps will run low: timer sleeps are late",
            Detail = why + (bootOn.Count > 0
                ? "Boot settings set outside ObvoLia are on (" + string.Join(", ", bootOn) +
                  "). Removing them fixed this on our test laptop: run bcdedit /deletevalue for each in an admin terminal, then restart."
                : "No ObvoLia setting causes it here; a background app or driver may be holding the timer.") };
    }
}
