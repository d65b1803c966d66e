namespace ObvoLia.App.Services;

public enum CynovelState
{
    NotRunning,
    Cynovel,
    AntiCheat,
    RetailPath,
    UnknownPath,
    /// <summary>
    /// Every state other than Cynovel names a different reason the session does not proceed.
    /// </summary>
    NoAlea,
}

public enum SessionPhase
{
    Off,
    Watching,
    Running,
}

// The service worker's OS surface, gathered behind one seam, so the
// session logic is unit-testable with a fake that records the calls.
public interface ISessionOs
{
    // Null when the pid has already exited.
    long? StartTime(int pid);

    bool Resume(int pid);

    /// <summary>
    /// Calls return false when the OS call fails, so the session can log and go on.
    /// </summary>
    bool SetPriorityClass(int pid, int cls);

    bool SetAffinity(int pid, ulong mask);

    bool SetBoostDisabled(int pid, bool disabled);

    bool ExplorerRunning();
    void StartExplorer();

    void ReleaseTimer();

    void RunAfterburner(string path, int profile);

    /// <summary>
    /// Returns a count from the journal revert.
    /// </summary>
    int RevertJournal();
}
