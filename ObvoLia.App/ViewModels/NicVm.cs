using ObvoLia.App.Services;

namespace ObvoLia.App.ViewModels;

/// <summary>
/// Per-adapter card for the network optimizer. It counts the advanced settings
/// that still need to change and the ones this driver doesn't expose.
/// ChangeCount and the live write count enable or disable Apply and Revert.
/// </summary>
public sealed class NicVm : VmBase
{
    public NicAdapter Adapter { get; private set; }
    public IReadOnlyList<NicRow> Rows { get; private set; } = [];
    private int _live;
    private bool _busy;

    public NicVm(NicAdapter a) => Adapter = a;

    public void Update(NicAdapter a, IReadOnlyList<NicRow> rows, int liveWrites)
    {
        Adapter = a; Rows = rows; _live = liveWrites;
        // Update replaces every input at once, so each derived property is raised here. Without
        // these raises Title, Summary, CanApply and the labels would keep showing the previous
        // adapter's counts.
        foreach (var p in new[] { nameof(Adapter), nameof(Rows), nameof(Title), nameof(Summary),
            nameof(CanApply), nameof(CanRevert), nameof(ApplyLabel), nameof(RevertLabel) }) Raise(p);
    }

    public int ChangeCount => Rows.Count(r => r.State == "change");
    public string Title => (Adapter.Wifi ? "Wi-Fi" : "Ethernet") + " · " + Adapter.Description;
    /// <summary>
    /// A missing class key takes priority over the counts, so the card reads read-only even when
    /// rows still need to change.
    /// </summary>
    public string Summary => Adapter.ClassKey is null
        ? "driver settings key not found: read-only"
        : ChangeCount > 0
            ? $"{(Adapter.Up ? "connected" : "not connected")} · {ChangeCount} setting(s) to change · {Rows.Count(r => r.State == "absent")} not exposed by this driver"
            : (Adapter.Up ? "connected" : "not connected") + " · every exposed setting is at target";

    public bool Busy
    {
        get => _busy;
        // CanApply and CanRevert both depend on Busy, so a real change re-raises both, while
        // setting the same value raises nothing.
        set { if (Set(ref _busy, value)) { Raise(nameof(CanApply)); Raise(nameof(CanRevert)); } }
    }
    public bool CanApply => !Busy && ChangeCount > 0 && Adapter.ClassKey is not null;
    /// <summary>
    /// Revert depends only on the live write count, so it stays enabled when nothing is left to
    /// change.
    /// </summary>
    public bool CanRevert => !Busy && _live > 0;
    public string ApplyLabel => $"Apply ({ChangeCount})";
    public string RevertLabel => $"Revert ({_live})";
}
