using System.IO;
using System.Text.Json;

namespace ObvoLia.App.Services;

/// <summary>Everything a session changed, written to disk before the first change. If the app dies before the restore pass,
/// the next launch reads this file and puts the machine back. The file lives at
/// C:\ProgramData\ObvoLia\session.json and its schema is internal.</summary>
public sealed class SessionState
{
    /// <summary>
    /// Indented output keeps the session file readable when a machine has to be put back by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Local time at construction; Load overwrites it with the stored value when the file exists.
    /// </summary>
    public DateTimeOffset Started { get; set; } = DateTimeOffset.Now;
    public int GamePid { get; set; }
    public string? GamePath { get; set; }
    /// <summary>Processes suspended during the session; restore resumes them before anything else.</summary>
    public List<TouchedProc> Suspended { get; set; } = new();
    /// <summary>
    /// Priority, affinity and boost values changed during the session, one entry per pid and start
    /// time; see Track.
    /// </summary>
    public List<TouchedProc> Changed { get; set; } = new();
    public bool ExplorerKilled { get; set; }
    public bool TimerHeld { get; set; }
    public int? PowerIdlePrior { get; set; }
    public string? FsoPrior { get; set; }
    /// <summary>Path of the Afterburner install we drove, so a relaunch can restore the profile even if the running process is gone.</summary>
    public string? AfterburnerPath { get; set; }
    /// <summary>Profile to send on restore; null when we never loaded one.</summary>
    public int? AfterburnerRestoreProfile { get; set; }

    public static string DefaultPath =>
        Path.Combine(@"C:\ProgramData\ObvoLia", "session.json");

    /// <summary>
    /// Writes to a sibling .tmp file and moves it over the real one, so a crash mid-write leaves
    /// the previous complete file rather than a truncated one that Load would read as null.
    /// </summary>
    public void Save(string? path = null)
    {
        var p = path ?? DefaultPath;
        // The folder may not exist on a first run; creating it again when it exists is harmless.
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        var tmp = p + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        // The overwrite flag is required: without it the move throws once a session file already
        // exists.
        File.Move(tmp, p, overwrite: true);
    }

    /// <summary>Null when absent or unreadable, so the caller does nothing rather than guessing.</summary>
    public static SessionState? Load(string? path = null)
    {
        try
        {
            var p = path ?? DefaultPath;
            return File.Exists(p) ? JsonSerializer.Deserialize<SessionState>(File.ReadAllText(p), Json) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Missing file and locked file both end silently, so calling this after a restore never
    /// throws.
    /// </summary>
    public static void Delete(string? path = null)
    {
        try { File.Delete(path ?? DefaultPath); } catch { }
    }

    /// <summary>Records a touched process once, keeping its oldest prior values, so a second entry cannot make a restore
    /// overwrite the real originals.</summary>
    public void Track(TouchedProc t)
    {
        // Pid plus start time identifies a process; a pid alone can be reused by an unrelated
        // process.
        var i = Changed.FindIndex(c => c.Pid == t.Pid && c.StartTime == t.StartTime);
        if (i < 0) { Changed.Add(t); return; }
        var keep = Changed[i];
        // The first recorded value wins for each field, and a later entry only fills fields the
        // first left null.
        Changed[i] = keep with
        {
            PriorClass = keep.PriorClass ?? t.PriorClass,
            PriorAffinity = keep.PriorAffinity ?? t.PriorAffinity,
            PriorBoostDisabled = keep.PriorBoostDisabled ?? t.PriorBoostDisabled,
        };
    }
}

/// <summary>Puts a session's changes back. Every step is an independent try/catch with its failure logged: a process that
/// exited or was reused while we were suspended must not stop the rest.</summary>
public static class SessionRestore
{
    /// <returns>Log lines for what was restored and for each step that failed.</returns>
    public static List<string> Restore(SessionState s, ISessionOs os)
    {
        var log = new List<string>();
        void Step(string what, Action a)
        {
            try { a(); }
            catch (Exception ex) { log.Add($"{what}: failed ({ex.GetType().Name}: {ex.Message})"); }
        }
        // Each step checks this separately, so a process gone before any step is skipped without a
        // log line.
        bool Still(TouchedProc t) => os.StartTime(t.Pid) == t.StartTime; // pid reuse would harm an unrelated process

        // Resume every process we froze first, before anything else: a game suspended when we crashed is otherwise
        // left frozen at the desktop.
        foreach (var t in s.Suspended) Step($"resume {t.Name}", () => { if (Still(t)) log.Add(os.Resume(t.Pid) ? $"resumed {t.Name} ({t.Pid})" : $"resume {t.Name} ({t.Pid}) refused"); });

        // Runs after every resume, so a process still suspended is not reprioritised first.
        foreach (var t in s.Changed)
            Step($"restore {t.Name}", () =>
            {
                // Null prior values mean the field was never changed, so it is left as it is.
                if (!Still(t)) return;
                if (t.PriorClass is { } c) os.SetPriorityClass(t.Pid, c);
                if (t.PriorAffinity is { } a) os.SetAffinity(t.Pid, a);
                if (t.PriorBoostDisabled is { } b) os.SetBoostDisabled(t.Pid, b);
                log.Add($"restored {t.Name} ({t.Pid})");
            });

        // Explorer is started only when none is running, so a user restart before the restore does
        // not produce a second shell.
        if (s.ExplorerKilled)
            Step("explorer", () => { if (!os.ExplorerRunning()) { os.StartExplorer(); log.Add("explorer restarted"); } });
        if (s.TimerHeld) Step("timer", () => { os.ReleaseTimer(); log.Add("timer resolution released"); });
        // Runs whatever the flags say; a count of zero adds no log line.
        Step("journal", () => { var n = os.RevertJournal(); if (n > 0) log.Add($"power and FSO restored from the journal ({n} write(s))"); });

        // Both values must be present, and an empty path counts as absent.
        if (s.AfterburnerPath is { Length: > 0 } ab && s.AfterburnerRestoreProfile is { } prof)
            Step("afterburner", () => { os.RunAfterburner(ab, prof); log.Add($"MSI Afterburner profile {prof}"); });

        return log;
    }
}
