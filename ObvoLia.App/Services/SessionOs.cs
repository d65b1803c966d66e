namespace ObvoLia.App.Services;

/// <summary>
/// The real OS behind a session restore: each call goes to SessionNative, and the journal revert
/// to whatever the caller hands in (the engine's session writes, or nothing without an engine).
/// </summary>
public sealed class SessionOs(Func<int> revertJournal) : ISessionOs
{
    public long? StartTime(int pid) => SessionNative.StartTime(pid);
    public bool Resume(int pid) => SessionNative.Resume(pid);
    public bool SetPriorityClass(int pid, int cls) => SessionNative.SetClass(pid, cls);
    public bool SetAffinity(int pid, ulong mask) => SessionNative.SetAffinity(pid, mask);
    public bool SetBoostDisabled(int pid, bool disabled) => SessionNative.SetBoostDisabled(pid, disabled);
    public bool ExplorerRunning() => SessionNative.ExplorerRunning();
    public void StartExplorer() => SessionNative.StartExplorer();
    public void ReleaseTimer() => SessionNative.HoldTimer(false);
    public void RunAfterburner(string path, int profile) => SessionNative.RunAfterburner(path, profile);
    public int RevertJournal() => revertJournal();
}
