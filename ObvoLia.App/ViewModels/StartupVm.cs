using System.Collections.ObjectModel;
using System.Windows.Input;
using ObvoLia.App.Services;

namespace ObvoLia.App.ViewModels;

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
