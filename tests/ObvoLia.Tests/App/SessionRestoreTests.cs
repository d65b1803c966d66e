/*
 * Checks that SessionRestore.Restore undoes a saved SessionState through ISessionOs. A fake OS
 * logs each call as text and reports start times for the live pids, so the test can assert the
 * exact order of restore steps after a save and reload.
 */
using ObvoLia.App.Services;
using Xunit;

namespace ObvoLia.Tests.App;

public class SessionRestoreTests
{
    // Records the calls, with live processes by pid → start time.
    private sealed class RecordingOs(Dictionary<int, long> live) : ISessionOs
    {
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Null for a pid missing from the map, which marks the process as gone.
        /// </summary>
        public long? StartTime(int pid) => live.TryGetValue(pid, out long t) ? t : null;
        public bool Resume(int pid) { Calls.Add($"resume {pid}"); return true; }
        public bool SetPriorityClass(int pid, int cls) { Calls.Add($"class {pid} {cls}"); return true; }
        public bool SetAffinity(int pid, ulong mask) { Calls.Add($"affinity {pid} {mask:X}"); return true; }
        public bool SetBoostDisabled(int pid, bool disabled) { Calls.Add($"boost {pid} {disabled}"); return true; }
        /// <summary>
        /// Reports explorer as not running, so the killed explorer must be restarted.
        /// </summary>
        public bool ExplorerRunning() => false;
        public void StartExplorer() => Calls.Add("explorer");
        public void ReleaseTimer() => Calls.Add("timer");
        public void RunAfterburner(string path, int profile) => Calls.Add($"afterburner {profile}");
        public int RevertJournal() { Calls.Add("journal"); return 2; }
    }

    [Fact]
    public void Restore_puts_each_touched_process_back_from_the_saved_state_file()
    {
        var state = new SessionState { GamePid = 100, ExplorerKilled = true, TimerHeld = true };
        state.Suspended.Add(new TouchedProc(30, "spotify.exe", 300));
        state.Track(new TouchedProc(10, "chrome.exe", 111, PriorClass: 0x20, PriorAffinity: 0xFFFF));
        // A second record for the same process keeps the first values and only fills the boost.
        state.Track(new TouchedProc(10, "chrome.exe", 111, PriorClass: 0x4000, PriorBoostDisabled: false));
        state.Track(new TouchedProc(20, "discord.exe", 222, PriorClass: 0x8000));
        // Pid 40 was reused by another process since: its start time no longer matches.
        state.Track(new TouchedProc(40, "slack.exe", 444, PriorClass: 0x20));
        string path = Path.Combine(Path.GetTempPath(), $"session-{Guid.NewGuid():N}.json");
        try
        {
            // The state is saved and read back, so restore works from the file rather than the
            // object.
            state.Save(path);
            var os = new RecordingOs(new() { [10] = 111, [20] = 222, [30] = 300, [40] = 999 });
            List<string> log = SessionRestore.Restore(SessionState.Load(path)!, os);

            // Traced order: resume spotify, the suspended one; then chrome's class 0x20 (32),
            // affinity FFFF, and boost from its second record; then discord's class 0x8000
            // (32768). After that explorer restarts, the timer is released and the journal is
            // reverted last. Slack, whose start time is now 999, gets nothing.
            Assert.Equal(new[] { "resume 30", "class 10 32", "affinity 10 FFFF", "boost 10 False", "class 20 32768",
                "explorer", "timer", "journal" }, os.Calls);
            Assert.Contains("restored chrome.exe (10)", log);
            Assert.DoesNotContain(log, l => l.Contains("slack.exe"));
        }
        finally { SessionState.Delete(path); }
    }
}
