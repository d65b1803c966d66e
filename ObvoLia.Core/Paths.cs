namespace ObvoLia.Core;

/// <summary>Where the engine keeps its files: one data root under ProgramData, shared by every user.</summary>
public static class Paths
{
    /// <summary>Tests redirect the data root so a run never touches the real journal.</summary>
    public static string? PathOverride { get; set; }
    public static string Root => PathOverride ?? @"C:\ProgramData\ObvoLia";
    public static string Journal => Path.Combine(Root, "journal.jsonl");
    /// <summary>Files backed up before a change (game configs, driver profiles).</summary>
    public static string Backups => Path.Combine(Root, "backups");
    /// <summary>Process id of the running timer-resolution script, written by the script itself.</summary>
    public static string TimerPid => Path.Combine(Root, "timer.pid");
    public static string TimerRunner => Path.Combine(Root, "timer-runner.ps1");

    public static void EnsureAll()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Backups);
    }
}
