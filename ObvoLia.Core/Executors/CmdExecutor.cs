using System.Diagnostics;
using ObvoLia.Core.Models;

namespace ObvoLia.Core.Executors;

/// <summary>
/// Runs one command and journals it with its exit code. A command has no prior state: the
/// tweak's own revert list undoes it.
/// </summary>
public sealed class CmdExecutor : IActionExecutor
{
    public IEnumerable<string> Types => ["cmd"];

    /// <summary>Runs exe with args, hidden, and returns its exit code with stdout and stderr.</summary>
    public static (int ExitCode, string Output) Run(string exe, string? args)
    {
        var psi = new ProcessStartInfo(exe, args ?? "")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("could not start " + exe);
        // Both pipes are drained together so a full stderr cannot stall the child.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }

    public void Apply(string tweakId, ActionSpec a, ExecContext ctx)
    {
        var (code, _) = Run(a.Exe!, a.Args);
        ctx.Journal.Append(new JournalEntry
        {
            Kind = "write", TweakId = tweakId, Action = "cmd", Exe = a.Exe, Args = a.Args, Code = code,
        });
        ctx.Narrate($"  {Path.GetFileName(a.Exe)} {a.Args} · exit {code}");
    }

    public void Revert(JournalEntry w, ExecContext ctx) =>
        ctx.Narrate($"consumed: {Path.GetFileName(w.Exe)} {w.Args} (undone by its tweak's revert list)");
}
