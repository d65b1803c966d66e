/*
 * Keeps a raised system timer resolution in force by installing a logon scheduled task that runs a
 * generated PowerShell script. The script calls NtSetTimerResolution and then sleeps forever.
 * Apply writes the script, creates and starts the task, and then journals the task name and
 * resolution. Revert kills the process whose id the script saved, ends and deletes the task, and
 * removes the script. The fixed task name and the file paths are the state that links the two.
 */
using ObvoLia.Core.Models;
using System.Text.Json;

namespace ObvoLia.Core.Executors;

public sealed class TimerServiceExecutor : IActionExecutor
{
    public const string TaskName = "ObvoLiaTimer";
    public IEnumerable<string> Types => ["timersvc"];

    /// <summary>
    /// schtasks /query exits with 0 only when a task with this name exists.
    /// </summary>
    public static bool IsInstalled() => CmdExecutor.Run("schtasks.exe", $"/query /tn {TaskName}").ExitCode == 0;

    /// <summary>
    /// The script saves its own process id to Paths.TimerPid so Revert can kill it, and the endless
    /// sleep keeps the process, and with it the requested resolution, alive.
    /// </summary>
    private static string RunnerScript(int resolution) =>
        string.Join("\r\n",
            "$sig = '[DllImport(\"ntdll.dll\", SetLastError=true)] public static extern int NtSetTimerResolution(uint DesiredResolution, bool SetResolution, ref uint CurrentResolution);'",
            "Add-Type -MemberDefinition $sig -Name NtTimer -Namespace Quarenor | Out-Null",
            "$cur = [uint32]0",
            $"[Quarenor.NtTimer]::NtSetTimerResolution({resolution}, $true, [ref]$cur) | Out-Null",
            $"$pid | Set-Content -Path \"{Paths.TimerPid}\"",
            "while($true){ Start-Sleep -Seconds 3600 }") + "\r\n";

    public void Apply(string tweakId, ActionSpec a, ExecContext ctx)
    {
        // With the default of 5000, the narration shows 5000 / 10000.0 = 0.5 ms.
        var res = a.Resolution ?? 5000;
        Paths.EnsureAll();
        File.WriteAllText(Paths.TimerRunner, RunnerScript(res));
        var runner = "powershell.exe -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File " + Paths.TimerRunner;
        // /f replaces an existing task of the same name, /sc onlogon runs it at each logon, and
        // /rl highest runs it elevated.
        var (code, msg) = CmdExecutor.Run("schtasks.exe", $"/create /tn {TaskName} /tr \"{runner}\" /sc onlogon /rl highest /f");
        // Throwing here skips the journal entry, so no entry is recorded for a task that was never
        // created.
        if (code != 0) throw new InvalidOperationException($"schtasks /create failed (exit {code}): {msg.Trim()}");
        CmdExecutor.Run("schtasks.exe", $"/run /tn {TaskName}");
        // The entry is appended only after the changes are made, and it has no Pre, because Revert
        // does not read the entry.
        ctx.Journal.Append(new JournalEntry
        {
            Kind = "write", TweakId = tweakId, Action = "timersvc",
            Post = JsonSerializer.SerializeToElement(new { task = TaskName, resolution = res }),
        });
        ctx.Narrate($"  timer task registered and started ({res/10000.0:0.0} ms)");
    }

    public void Revert(JournalEntry w, ExecContext ctx)
    {
        if (File.Exists(Paths.TimerPid))
        {
            if (int.TryParse(File.ReadAllText(Paths.TimerPid).Trim(), out var pid))
            {
                // Any error is swallowed, for example when the process has already exited.
                try { System.Diagnostics.Process.GetProcessById(pid).Kill(); } catch { }
            }
            try { File.Delete(Paths.TimerPid); } catch { }
        }
        // The exit codes are ignored, so Revert still finishes when the task is absent.
        CmdExecutor.Run("schtasks.exe", $"/end /tn {TaskName}");
        CmdExecutor.Run("schtasks.exe", $"/delete /tn {TaskName} /f");
        try { if (File.Exists(Paths.TimerRunner)) File.Delete(Paths.TimerRunner); } catch { }
        ctx.Narrate("restored: task timer resolution task removed");
    }
}
