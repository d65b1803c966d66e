using System.Collections.ObjectModel;
using System.Windows.Input;
using ObvoLia.App.Services;

namespace ObvoLia.App.ViewModels;

/// <summary>Ctrl+K search: ranked palette of tweaks + navigation actions.</summary>
public sealed class SearchVm : VmBase
{
    /// <summary>
    /// Cap on how many ranked hits Refresh copies into Results, so the palette never lists more
    /// than nine rows.
    /// </summary>
    public const int MaxResults = 9;
    private bool _open;
    private int _selected;
    private IReadOnlyList<SearchHit> _index = Array.Empty<SearchHit>();
    private string _query = "";
    public ObservableCollection<SearchHit> Results { get; } = new();

    public SearchVm() { CloseCmd = new RelayCommand(_ => Close()); }
    public ICommand CloseCmd { get; }
    public event Action<SearchHit>? Activated;

    public void SetIndex(IReadOnlyList<SearchHit> index) { _index = index; Refresh(); }

    public bool IsOpen { get => _open; private set => Set(ref _open, value); }
    /// <summary>
    /// Null is stored as an empty query; Refresh runs only when the text actually changed, which
    /// resets Selected to the top row.
    /// </summary>
    public string Query { get => _query; set { if (Set(ref _query, value ?? "")) Refresh(); } }
    /// <summary>
    /// An empty result set with a blank query is not reported as "no results", since a blank query
    /// shows sections and actions instead.
    /// </summary>
    public bool NoResults => Results.Count == 0 && Query.Trim().Length > 0;
    public string Hint => Query.Trim().Length == 0
        ? "Try: nagle, hdcp, power plan, startup, revert, ping"
        : "";

    /// <summary>
    /// Clamped into the current result range; with no results it pins to 0 rather than going
    /// negative.
    /// </summary>
    public int Selected { get => _selected; set => Set(ref _selected, Math.Clamp(value, 0, Math.Max(0, Results.Count - 1))); }

    /// <summary>
    /// Clearing the query first makes a reopened palette start from the blank-query list, not the
    /// last search.
    /// </summary>
    public void Open() { Query = ""; IsOpen = true; }
    public void Close() => IsOpen = false;

    public void Move(int delta)
    {
        if (Results.Count == 0) return;
        // Wraps both ways: with 5 results, Move(-1) from 0 gives (0 - 1 + 5) % 5 = 4, and Move(1)
        // from 4 gives 0. A delta larger than the count in the negative direction would go below
        // zero before the modulo.
        Selected = (Selected + delta + Results.Count) % Results.Count;
    }

    public void Activate(SearchHit? hit = null)
    {
        // With no explicit hit, the highlighted row is used; an out-of-range selection yields null
        // and nothing happens.
        hit ??= Results.ElementAtOrDefault(Selected);
        if (hit == null) return;
        // The palette closes before subscribers run, so a handler that navigates or reopens it
        // sees it already shut.
        Close();
        Activated?.Invoke(hit);
    }

    private void Refresh()
    {
        Results.Clear();
        foreach (var h in Rank(_index, Query).Take(MaxResults)) Results.Add(h);
        // Written to the field directly, bypassing the clamp, because the count has just changed;
        // the raise below still updates bindings.
        _selected = 0;
        Raise(nameof(Selected));
        Raise(nameof(NoResults));
        Raise(nameof(Hint));
    }

    /// <summary>Rank by title prefix, then word hits. Empty query: sections and actions only.</summary>
    public static IEnumerable<SearchHit> Rank(IEnumerable<SearchHit> index, string query)
    {
        // The whole trimmed query is kept for the title prefix test, while the split words drive
        // filtering and per-word scores.
        var q = query.Trim().ToLowerInvariant();
        if (q.Length == 0)
            return index.Where(h => h.Kind is "Section" or "Action")
                        .OrderBy(h => h.Kind == "Action" ? 0 : 1);
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return index.Select(h =>
        {
            var t = h.Title.ToLowerInvariant();
            var blob = $"{t} {h.Subtitle.ToLowerInvariant()} {h.Keywords.ToLowerInvariant()}";
            // Every word must occur somewhere in title, subtitle or keywords, or the entry is
            // dropped (score -1 is filtered out below).
            if (!words.All(blob.Contains)) return (Hit: h, Score: -1);
            int score = 0;
            // Whole-query bonus: 100 for a title prefix, else 70 for anywhere in the title. Title
            // "Nagle algorithm" with query "nagle" gets 100 + 25 = 125.
            if (t.StartsWith(q)) score += 100; else if (t.Contains(q)) score += 70;
            foreach (var w in words)
                score += t.Split(' ', '·', '(', ')', '/', '-').Any(part => part.StartsWith(w)) ? 25
                       : t.Contains(w) ? 12 : 3;
            return (Hit: h, Score: score);
        }).Where(x => x.Score >= 0)
          .OrderByDescending(x => x.Score)
          .ThenBy(x => KindOrder.GetValueOrDefault(x.Hit.Kind, 9))
          .ThenBy(x => x.Hit.Title)
          .Select(x => x.Hit);
    }

    /// <summary>At equal relevance a tweak outranks a same-named panel or action.</summary>
    private static readonly Dictionary<string, int> KindOrder = new()
    {
        ["Tweak"] = 0, ["Panel"] = 1, ["Action"] = 2, ["Section"] = 3, ["Tool"] = 4, ["Repair"] = 5,
    };
}

/// <summary>Startup walkthrough: one page per entry, with the per-entry app icon.
/// Reading enumerates autoruns + tasks + services: done on a worker, per page.</summary>
public sealed class StartupVm : VmBase
{
    /// <summary>
    /// Null when the engine is not the real adapter; the toggle then does nothing.
    /// </summary>
    private readonly RealEngineAdapter? _real = App.Engine as RealEngineAdapter;
    private IReadOnlyList<StartupItem> _items = Array.Empty<StartupItem>();
    private HashSet<string> _owned = new();   // journal keys we own
    private int _index;
    private bool _busy = true;
    private string _status = "reading what starts with Windows on this machine…";

    public StartupVm()
    {
        // Next and Back stop at the ends instead of wrapping.
        NextCmd = new RelayCommand(_ => { if (Index < _items.Count - 1) Index++; });
        BackCmd = new RelayCommand(_ => { if (Index > 0) Index--; });
        ToggleCmd = new RelayCommand(async _ => await ToggleAsync());
        // Fire-and-forget load from the constructor; Busy starts true so the toggle stays refused
        // until the first load finishes.
        _ = LoadAsync();
    }

    public ICommand NextCmd { get; }
    public ICommand BackCmd { get; }
    public ICommand ToggleCmd { get; }

    public int Index
    {
        get => _index;
        set { if (Set(ref _index, value)) RaiseItem(); }
    }

    public StartupItem? Current => _index >= 0 && _index < _items.Count ? _items[_index] : null;
    public bool HasItems => _items.Count > 0;
    public string Position => _items.Count == 0 ? "" : $"{_index + 1} of {_items.Count}";
    public double Fraction => _items.Count == 0 ? 0 : (_index + 1.0) / _items.Count;
    public bool CanBack => _index > 0;
    public bool CanNext => _index < _items.Count - 1;

    /// <summary>True when our journal contains a live write for this entry: the
    /// only entries the toggle is allowed to revert.</summary>
    public bool Owned => Current != null && _owned.Contains(Current.JournalKey);

    public string KindLabel => Current?.Kind switch
    {
        "run" => "RUN KEY",
        "folder" => "STARTUP FOLDER",
        "task" => "SCHEDULED TASK",
        "service" => "SERVICE",
        _ => "",
    };
    public string Summary => _items.Count == 0 ? "" :
        $"{_items.Count} items start with Windows here · {_items.Count(i => i.Enabled)} on · {_items.Count(i => _owned.Contains(i.JournalKey))} changed by you (journaled)";

    public bool Busy { get => _busy; set { if (Set(ref _busy, value)) Raise(nameof(NotBusy)); } }
    public bool NotBusy => !_busy;
    public string Status { get => _status; set => Set(ref _status, value); }

    private void RaiseItem()
    {
        foreach (var p in new[] { nameof(Current), nameof(Position), nameof(Fraction), nameof(CanBack), nameof(CanNext),
                                  nameof(Owned), nameof(KindLabel), nameof(Summary), nameof(HasItems) })
            Raise(p);
    }

    private async Task LoadAsync(string? keepKey = null)
    {
        Busy = true;
        // Enumeration and the journal scan both touch disk and registries: worker thread.
        var (items, owned) = await Task.Run(() =>
        {
            var ownedKeys = new HashSet<string>();
            try
            {
                var j = new ObvoLia.Core.Journal(ObvoLia.Core.Paths.Journal, null);
                foreach (var e in j.GetLiveWrites())
                    if (e.TweakId?.StartsWith("startup:") == true)
                        ownedKeys.Add(e.TweakId);
            }
            catch { /* no journal yet */ }
            return (StartupApps.Read(ownedKeys), ownedKeys);
        });
        _items = items;
        _owned = owned;
        // After a toggle, the page follows the same entry by key even if the list reorders;
        // otherwise the old index is kept, clamped into the new list.
        int keep = keepKey == null ? -1 : _items.ToList().FindIndex(i => i.JournalKey == keepKey);
        _index = keep >= 0 ? keep : Math.Min(_index, Math.Max(0, _items.Count - 1));
        RaiseItem();
        // Only the initial load sets Status; a reload after a toggle leaves it for ToggleAsync to
        // write.
        if (keepKey == null) Status = _items.Count == 0
            ? "nothing third-party starts with Windows here" : "";
        Busy = false;
    }

    /// <summary>Flip the current entry: disable, or (owned entries only) revert.
    /// Every flip goes through Apply/RevertPackAsync, so it is journaled.</summary>
    private async Task ToggleAsync()
    {
        // Ignored while a load or another toggle is running, so two flips never overlap.
        if (_real == null || Current is not { } it || Busy) return;
        // Consent first, if the engine has a recommendation for the entry.
        if (it.Enabled && it.Advice.Keep &&
            System.Windows.MessageBox.Show(
                it.Advice.What + "\n\nWe recommend keeping this on. Turn it off anyway?\n\n" +
                "Turn it back on if " + it.Advice.BackOnIf + ".",
                "Startup · recommended on", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        { RaiseItem(); return; }
        // Disabling is Pro. Re-enabling something our own journal says we disabled
        // is never gated.
        if (!_owned.Contains(it.JournalKey) && !Entitlement.RequirePro()) { RaiseItem(); return; }
        Busy = true;
        UiResult r;
        try
        {
            r = _owned.Contains(it.JournalKey)
                ? await _real.RevertPackAsync(it.JournalKey, "Startup · " + it.Name, reboot: false)
                : await _real.ApplyPackAsync(it.JournalKey, "Startup · " + it.Name, "",
                    StartupApps.Actions(it, !it.Enabled),
                    reboot: false, ask: false);
        }
        catch (Exception e) { r = new UiResult { Message = $"{it.Name}: {e.GetType().Name}: {e.Message}" }; }
        await LoadAsync(it.JournalKey);   // the flipped entry stays on the page it was on
        var now = Current;
        // Success is judged by re-reading the machine, not by the result: the same entry must now
        // show the opposite state.
        bool flipped = now != null && now.JournalKey == it.JournalKey && now.Enabled != it.Enabled;
        Status = r.Blocked ? it.Name + ": Windows refused the change (access denied) · nothing written"
               : !flipped ? it.Name + ": state did not change · " + r.Message
               : $"{it.Name}: {(now!.Enabled ? "on again" : "off")} at next sign-in · {r.Message}";
    }
}

/// <summary>Toolbox tool row: one-shot commands and opening files, honestly labeled.</summary>
public sealed class ToolVm : VmBase
{
    public ToolVm(ToolDef d) { Def = d; }
    public bool IsPending => Def.Pending != null;
    /// <summary>
    /// Valid only when IsPending is true; otherwise it dereferences a null reason.
    /// </summary>
    public string PendingReason => Def.Pending!;
    public ToolDef Def { get; }
    public string Name => Def.Name;
    public string Desc => Def.Desc;
    public string Footer => !IsPending ? (Def.Eta ?? "seconds") + " · "
        + (Def.Restorable ? "journaled · revertable" : "journaled · one-way")
        + (Def.Reboot ? " · restart to finish" : "") : "";

    private string _last = "";
    private int _restorable;
    private bool _busy;

    /// <summary>How many live writes this tool owns: zero keeps Revert disabled.</summary>
    public int RestorableWrites
    {
        get => _restorable;
        set { if (Set(ref _restorable, value)) { Raise(nameof(CanRevert)); Raise(nameof(RevertLabel)); } }
    }
    public bool CanRevert => RestorableWrites > 0;
    public string RevertLabel => $"Revert ({RestorableWrites})";

    public bool Busy { get => _busy; set { if (Set(ref _busy, value)) { Raise(nameof(CanRun)); Raise(nameof(RunLabel)); } } }
    public bool CanRun => !Busy && !IsPending;
    public string RunLabel => Busy ? "Running…" : "Run";
    public string LastResult { get => _last; set => Set(ref _last, value); }
}

/// <summary>First-launch walkthrough: one concept per step, explained once,
/// spotlighted on the live UI. Steps can navigate so each idea is shown on its
/// real screen instead of described in the abstract.</summary>
public sealed record TourStep(string Title, string Body, string? Target,
                              string? View, string? Filter,
                              string? Icon);

public sealed class TourVm : VmBase
{
    private bool _open;
    private int _index;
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
    /// The final step's body is replaced with the dated wording only when the host callback returns
    /// a date; the static step list is never modified.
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
    /// One flag per step, true only at the current index, for the progress dots.
    /// </summary>
    public IReadOnlyList<bool> Dots => Enumerable.Range(0, Steps.Count).Select(i => i == _index).ToList();
    public ICommand NextCmd { get; }
    public ICommand BackCmd { get; }
    public ICommand SkipCmd { get; }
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
        // Clamped to the step range, so Back at the first step and an overshoot at the last do
        // nothing.
        set { if (Set(ref _index, Math.Clamp(value, 0, Steps.Count - 1))) foreach (var p in new[] { nameof(Current), nameof(Counter), nameof(IsFirst), nameof(IsLast), nameof(NextLabel), nameof(Dots), nameof(NotFirst) }) Raise(p); }
    }

    /// <summary>
    /// Resets the field directly and raises everything, so a replay starts at step one even when
    /// the index has not changed.
    /// </summary>
    public void Start() { _index = 0; foreach (var p in new[] { nameof(Index), nameof(Current), nameof(Counter), nameof(IsFirst), nameof(IsLast), nameof(NextLabel), nameof(Dots), nameof(NotFirst) }) Raise(p); IsOpen = true; }
    public void Next() { if (IsLast) Finish(); else Index++; }
    /// <summary>
    /// Guarded by IsOpen, so Skip followed by Finish raises Finished only once.
    /// </summary>
    public void Finish() { if (!IsOpen) return; IsOpen = false; Finished?.Invoke(); }
}
