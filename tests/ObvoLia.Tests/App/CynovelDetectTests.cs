/*
 * Tests the Cynovel checks on hand-made process lists. CynovelDetect.Check takes the processes, a
 * pid-to-path lookup and Epic's install folders and returns a verdict with a state, game pid and
 * path. CynovelLauncher.Targets picks the launcher processes that belong to a given Cynovel
 * folder.
 */
using ObvoLia.App.Services;
using Xunit;

namespace ObvoLia.Tests.App;

public class CynovelDetectTests
{
    private const string Game = "FortniteClient-Win64-Shipping.exe";
    /// <summary>
    /// The entry ends in a backslash; the Fortnite2 case checks that a sibling folder sharing the
    /// name prefix does not count.
    /// </summary>
    private static readonly string[] Epic = [@"C:\Program Files\Epic Games\Fortnite\"];

    /// <summary>
    /// Pids are 100 plus list position, so a game listed second gets pid 101. Every pid resolves to
    /// the same path, and null stands for an unreadable one.
    /// </summary>
    private static CynovelVerdict Check(string? path, params string[] names) =>
        CynovelDetect.Check(names.Select((n, i) => new ProcInfo(100 + i, n)).ToList(), _ => path, Epic);

    [Fact]
    public void Check_tells_Cynovel_from_retail_and_unknown_games()
    {
        const string cynovel = @"D:\Cynovel\Fortnite\FortniteGame\Binaries\Win64\" + Game;
        var ok = Check(cynovel, "explorer.exe", Game, "AleaClient.exe");
        Assert.True(ok.Ok);
        Assert.Equal((CynovelState.Cynovel, 101, cynovel), (ok.State, ok.GamePid, ok.GamePath));

        // The game with its retail anti-cheat, from Epic's folder, with an unreadable path, or
        // without ALEA: never Ok.
        Assert.Equal(CynovelState.AntiCheat, Check(cynovel, Game, "AleaClient.exe", "EasyAntiCheat_EOS.exe").State);
        Assert.Equal(CynovelState.RetailPath, Check(@"C:\Program Files\Epic Games\Fortnite\FortniteGame\Binaries\Win64\" + Game, Game, "AleaService.exe").State);
        Assert.Equal(CynovelState.UnknownPath, Check(null, Game, "AleaClient.exe").State);
        Assert.Equal(CynovelState.NoAlea, Check(cynovel, Game).State);
        // ALEA alone, with no game process, reads as not running.
        Assert.Equal(CynovelState.NotRunning, Check(cynovel, "AleaClient.exe").State);
        // A sibling folder that only starts with Epic's folder name is not Epic's install.
        Assert.True(Check(@"C:\Program Files\Epic Games\Fortnite2\" + Game, Game, "AleaClient.exe").Ok);
    }

    [Fact]
    public void Launcher_targets_are_Cynovel_and_its_own_webviews_only()
    {
        var procs = new List<ProcInfo>
        {
            new(1, "Cynovel.exe"),
            new(2, "msedgewebview2.exe", "msedgewebview2.exe --webview-exe-name=Cynovel.exe --type=renderer"),
            new(3, "msedgewebview2.exe", @"msedgewebview2.exe --user-data-dir=""D:\Cynovel\EBWebView"""),
            new(4, "msedgewebview2.exe", "msedgewebview2.exe --webview-exe-name=Teams.exe"),
            new(5, Game),
        };
        // Pid 2 is kept because its webview names Cynovel.exe, and pid 3 because its user data
        // folder lies under D:\Cynovel. The Teams webview and the game are left out.
        Assert.Equal(new[] { 1, 2, 3 }, CynovelLauncher.Targets(procs, [@"D:\Cynovel"]).Select(p => p.Pid));
    }
}
