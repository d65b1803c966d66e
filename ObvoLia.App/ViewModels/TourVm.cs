/*
 * Drives the first-launch tour as a fixed list of steps with an index, an open flag and a Finished
 * event. The host calls Start to open the tour at step one. NextCmd, BackCmd and SkipCmd move
 * through the steps or close the tour, and Finished fires only when an open tour closes. Changing
 * the index raises every property derived from it so the bound view redraws. On the last step,
 * Current can swap in wording that names this machine's baseline, through a callback the host
 * supplies.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ObvoLia.App.Services;

namespace ObvoLia.App.ViewModels;

/// <summary>First-launch walkthrough: one concept per step, explained once,
/// spotlighted on the live UI. Steps can navigate so each idea is shown on its
/// real screen instead of described in the abstract.</summary>
public sealed record TourStep(string Title, string Body, string? Target,
                              string? View, string? Filter,
                              string? Icon);

public sealed class TourVm : VmBase
{
    /// <summary>
    /// Written only through IsOpen's private setter, so the tour opens only in Start and closes
    /// only in Finish.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Kept in 0..Steps.Count-1 by the Index setter's clamp; Start sets it directly to 0.
    /// </summary>
    private int _index;
    /// <summary>
    /// Target, View and Filter are null where a step does not use them: the first and last steps
    /// have no Target, and "Apply Competitive" has no View.
    /// </summary>
    public static readonly IReadOnlyList<TourStep> Steps = new TourStep[]
    {
        new("Welcome to ObvoLia",
            "A one-minute tour of where everything lives. Skip it any time; you can replay it from Settings (click your name, top right).",
            null, View: "home", Filter: null, Icon: "logo"),
        new("Home",
            "This machine at a glance: the foot-gun scan, how many tweaks are on, leftovers from other tools, and your latest changes.",
            "NavHome", View: "home", Filter: null, Icon: "home"),
        new("Apply Competitive",
            "One click applies the safe competitive set. Anything that needs your consent is never included: those cards ask you one at a time.",
            "TopApply", View: null, Filter: null, Icon: "all"),
        new("Tweaks",
            "Every tweak is a card: a switch, a one-line summary, and Details for exactly what it changes. Hover any card for a quick explanation.",
            "NavAll", View: "tweaks", Filter: "all", Icon: "all"),
        new("High Risk",
            "Bigger claims with real costs, shown side by side. These always ask for explicit consent and are never part of a bulk apply.",
            "NavHighRisk", View: "tweaks", Filter: "highrisk", Icon: "highrisk"),
        new("Fortnite",
            "Patches only the settings that matter in Fortnite's config, with a backup first, and never while the game is running.",
            "NavFortnite", View: "fortnite", Filter: null, Icon: "fortnite"),
        new("Affinity Lab",
            "Moves your GPU, mouse and network interrupts onto the right CPU cores for this exact processor, then lets you verify it.",
            "NavAffinity", View: "affinity", Filter: null, Icon: "affinity"),
        new("Monitor",
            "Live CPU, GPU, memory and temperature, plus opt-in DPC latency. It only runs while you are looking at it.",
            "NavMonitor", View: "monitor", Filter: null, Icon: "monitor"),
        new("Net Bench",
            "Under Network: bufferbloat, real speed and your ping to every Fortnite region, measured from this machine.",
            "NavNetBench", View: "netbench", Filter: null, Icon: "netbench"),
        new("Repairs and Journal",
            "Repairs fixes damage other tweak packs left behind. The Journal records every change, so Revert is always exact, and always free.",
            "NavRepairs", View: "repairs", Filter: null, Icon: "repairs"),
        new("Toolbox",
            "Support tools: network reset, Windows health repair, and a walkthrough of everything that starts with Windows.",
            "NavToolbox", View: "toolbox", Filter: null, Icon: "toolbox"),
        new("You're set",
            "Next: a one-minute baseline so every result is measured against this machine, not a claim. Then it's all yours.",
            null, View: "home", Filter: null, Icon: "logo"),
    };
    /// <summary>Set by the host: resolves the final step's copy to this machine's
    /// baseline date. Null = the generic wording stays.</summary>
    public Func<string?>? BaselineOnFile { get; set; }

    /// <summary>
    /// BaselineOnFile is called on each read of Current on the last step; a non-null result yields
    /// a copy of the step with a new Body, and Steps itself never changes.
    /// </summary>
    public TourStep Current => IsLast
        && BaselineOnFile?.Invoke() is { } date
        ? Steps[_index] with
        {
            Body = "Your baseline from " + date + " is already on file, so every result "
                 + "compares against this machine. Explore at your own pace; "
                 + "search (Ctrl+K) finds any setting.",
        }
        : Steps[_index];
    public string Counter => $"{_index + 1} / {Steps.Count}";
    public bool IsFirst => _index == 0;
    public bool NotFirst => _index > 0;
    public bool IsLast => _index == Steps.Count - 1;
    public string NextLabel => IsFirst ? "Start the tour" : IsLast ? "Finish" : "Next";
    /// <summary>
    /// One bool per step, true only at the current index: with 12 steps and index 2, only the third
    /// is true.
    /// </summary>
    public IReadOnlyList<bool> Dots => Enumerable.Range(0, Steps.Count).Select(i => i == _index).ToList();
    public ICommand NextCmd { get; }
    public ICommand BackCmd { get; }
    public ICommand SkipCmd { get; }
    /// <summary>
    /// Raised by Finish, whether the tour was skipped or run to its end.
    /// </summary>
    public event Action? Finished;

    public TourVm()
    {
        NextCmd = new RelayCommand(_ => Next());
        BackCmd = new RelayCommand(_ => { if (Index > 0) Index--; });
        SkipCmd = new RelayCommand(_ => Finish());
    }

    public bool IsOpen { get => _open; private set => Set(ref _open, value); }
    public int Index
    {
        get => _index;
        // The clamp keeps out-of-range values in bounds: setting 20 stores 11. If the clamped
        // value equals the current one, Set reports no change and nothing is raised.
        set { if (Set(ref _index, Math.Clamp(value, 0, Steps.Count - 1))) foreach (var p in new[] { nameof(Current), nameof(Counter), nameof(IsFirst), nameof(IsLast), nameof(NextLabel), nameof(Dots), nameof(NotFirst) }) Raise(p); }
    }

    /// <summary>
    /// _index is written directly rather than through Index, so every dependent is raised by hand,
    /// Index included; this refreshes the view even when _index is already 0.
    /// </summary>
    public void Start() { _index = 0; foreach (var p in new[] { nameof(Index), nameof(Current), nameof(Counter), nameof(IsFirst), nameof(IsLast), nameof(NextLabel), nameof(Dots), nameof(NotFirst) }) Raise(p); IsOpen = true; }
    /// <summary>
    /// On the last step the Next button closes the tour, matching the "Finish" label.
    /// </summary>
    public void Next() { if (IsLast) Finish(); else Index++; }
    /// <summary>
    /// The IsOpen check means a second Skip or Next after closing, or a Finish before Start, does
    /// not raise Finished.
    /// </summary>
    public void Finish() { if (!IsOpen) return; IsOpen = false; Finished?.Invoke(); }
}
