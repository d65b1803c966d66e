using ObvoLia.Core.Models;

namespace ObvoLia.Core.Executors;

/// <summary>
/// Applies catalog tweaks and repair fixes: asks the prompt where the tweak says to, runs each
/// action through the executor of its type (which journals it) and records whether the tweak's
/// detect probes pass afterwards.
/// </summary>
public sealed class Engine
{
    private readonly Catalog _catalog;
    private readonly Journal _journal;
    private readonly Action<string> _log;
    private readonly Dictionary<string, IActionExecutor> _executors = new();

    public Engine(Catalog catalog, Journal journal, Action<string> log)
    {
        _catalog = catalog;
        _journal = journal;
        _log = log;
        foreach (IActionExecutor e in new IActionExecutor[]
        {
            new RegistryExecutor(), new CmdExecutor(), new PowerPlanExecutor(), new NagleExecutor(),
            new PnpPowerExecutor(), new TimerServiceExecutor(), new IniExecutor(), new FixPrioritiesExecutor(),
        })
            foreach (string t in e.Types) _executors[t] = e;
    }

    private ExecContext Context(IUserPrompt prompt) =>
        new() { Journal = _journal, Narrate = _log, Confirm = prompt.Confirm };

    /// <summary>Applies the tweaks named in <paramref name="ids"/>, or every tweak when it is empty.
    /// <paramref name="source"/> says what started it and is kept on the apply result.</summary>
    public void Apply(string source, IReadOnlyCollection<string> ids, IUserPrompt prompt)
    {
        foreach (Tweak t in _catalog.Tweaks.Where(t => ids.Count == 0 || ids.Contains(t.Id)))
        {
            if (t.Confirm is not null && !prompt.Confirm(t.Name, t.Confirm))
            {
                _log($"skipped {t.Id}: not confirmed");
                continue;
            }
            if (t.LaptopConfirm is not null && SystemInfo.IsLaptop() && !prompt.Confirm(t.Name, t.LaptopConfirm))
            {
                _log($"skipped {t.Id}: not confirmed on this laptop");
                continue;
            }
            _log($"applying {t.Id}");
            ExecContext ctx = Context(prompt);
            foreach (ActionSpec a in t.Apply) _executors[a.Type].Apply(t.Id, a, ctx);
            bool verified = t.Detect.All(Passes);
            _journal.Append(new JournalEntry { Kind = "applyResult", TweakId = t.Id, Action = source, Verified = verified });
            _log(verified ? $"verified {t.Id}" : $"VERIFY FAILED {t.Id}: detect does not read as applied");
        }
    }

    /// <summary>Runs every repair's fix, journaled under "repair:" + its id.</summary>
    public void Fix(IUserPrompt prompt)
    {
        foreach (RepairDef r in _catalog.Repairs)
        {
            _log($"fixing {r.Id}");
            ExecContext ctx = Context(prompt);
            foreach (ActionSpec a in r.Fix) _executors[a.Type].Apply("repair:" + r.Id, a, ctx);
        }
    }

    /// <summary>A probe that cannot be read counts as not passing.</summary>
    private bool Passes(ActionSpec d)
    {
        try { return Detector.Test(d); }
        catch (Exception ex)
        {
            _log($"detect {d.Type}: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
