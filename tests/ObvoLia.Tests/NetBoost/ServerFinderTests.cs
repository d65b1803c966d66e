/*
 * Writes a game log into a folder, hands it to ServerFinder.ScanFortnite and checks what it
 * extracts. Each Browse line starts a match at an ip:port, and a Welcomed line supplies map and
 * mode. A Close for the same address ends the match and gives it a length. Matches come back
 * newest first, an open match has no End, and the latest QoS block is kept for QosLines. Report
 * renders both, or ends with a placeholder when the folder does not exist.
 */
using ObvoLia.NetBoost;
using Xunit;

namespace ObvoLia.Tests.NetBoost;

public class ServerFinderTests
{
    // A log tail whose first line was cut partway, a QoS burst, a finished match and one still running.
    private const string Log = """
        ork: Display: cut off by the tail read
        [2025.03.01-18.00.05:000][ 10]LogQos: Verbose: ping average detail per datacenter:
        [2025.03.01-18.00.05:001][ 10]LogQos: Verbose: 	VA (NAE): 5/5 queries succeeded, average ping: 23ms (adj: 23ms)
        [2025.03.01-18.00.05:002][ 10]LogQos: Verbose: 	OH (NAE): 0/5 queries succeeded, average ping: 9999ms (adj: 9999ms)
        [2025.03.01-18.01.00:000][100]LogNet: Browse: 3.80.1.2:7777/Game/Maps/Frontend?SpectatorOnly=0
        [2025.03.01-18.01.02:000][110]LogNet: Welcomed by server (Level: /Game/Athena/Maps/Athena_Terrain, Game: /Script/FortniteGame.FortGameModeAthena)
        [2025.03.01-18.21.00:000][900]LogNet: UNetConnection::Close: [UNetConnection] RemoteAddr: 3.80.1.2:7777, Name: IpConnection_1, Driver: GameNetDriver IpNetDriver_1, IsServer: NO
        [2025.03.01-18.25.00:000][950]LogNet: Browse: 192.0.2.7:7778/Game/Maps/Frontend
        """;

    [Fact]
    public void A_log_folder_gives_its_matches_newest_first_and_the_latest_qos()
    {
        using var tmp = new TempDir();
        // FilesRead below counts this single file.
        File.WriteAllText(tmp.File("FortniteGame.log"), Log);
        var r = ServerFinder.ScanFortnite(tmp.Dir);

        Assert.Equal((1, true, 2), (r.FilesRead, r.LogDirExists, r.Matches.Count));
        var (running, done) = (r.Matches[0], r.Matches[1]);
        Assert.Equal(("192.0.2.7", 7778, null, null), (running.Match.Ip, running.Match.Port, running.Match.End, running.Where));
        Assert.Equal(("3.80.1.2", "Athena_Terrain", "Battle Royale"), (done.Match.Ip, done.Match.Map, done.Match.Mode));
        // The length runs from the Browse at 18:01:00 to the Close at 18:21:00, exactly 20
        // minutes. Measuring from the Welcomed line at 18:01:02 would give less.
        Assert.Equal(TimeSpan.FromMinutes(20), done.Match.Length);
        Assert.Equal("us-east-1", done.Where?.Region);
        // The 0/5 datacenter prints as "no reply" rather than its 9999 ms average. VA and OH print
        // as Virginia and Ohio under the NAE region name.
        Assert.Equal(["NA-East: Virginia 23 ms · Ohio no reply"], ServerFinder.QosLines(r.LatestQos!));
        Assert.Contains("Virginia · AWS us-east-1 · 3.80.1.2 · 20 min", ServerFinder.Report(r));
    }

    [Fact]
    public void A_missing_log_folder_reports_no_logs()
    {
        // A fresh Guid in the name ensures the folder does not exist.
        var r = ServerFinder.ScanFortnite(Path.Combine(Path.GetTempPath(), $"no-fn-{Guid.NewGuid():N}"));
        Assert.Equal((0, false, 0, null), (r.FilesRead, r.LogDirExists, r.Matches.Count, r.LatestQos));
        Assert.EndsWith("No matches in the logs yet." + Environment.NewLine, ServerFinder.Report(r));
    }
}
