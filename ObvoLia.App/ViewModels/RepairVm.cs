using ObvoLia.App.Services;
using ObvoLia.Core.Models;

namespace ObvoLia.App.ViewModels;

/// <summary>Per-row VM for the Repairs view. It holds the name and
/// explanation, a chip (FOUND, or YOUR CALL for keys marked optional), a
/// details list, the fix and revert labels and the busy state. Per-device
/// priority fixes show "Fix… (asks per device)".</summary>
public sealed class RepairVm : VmBase
{
    public RepairDef Def { get; }
    public bool Found { get; }
    public IReadOnlyList<string> Details { get; }
    public bool HasDetails => Details.Count > 0;

    public RepairVm(UiRepair r)
    {
        Def = r.Def; Found = r.Found; Details = r.Details;
        // These are copied once at construction, so a change in restorable writes needs a new
        // RepairVm, not a property change.
        RestorableWrites = r.RestorableWrites;
    }

    /// <summary>Writes this row's live fix owns.</summary>
    public int RestorableWrites { get; }
    public bool CanRevert => RestorableWrites > 0;
    public string RevertLabel => $"Revert fix ({RestorableWrites})";

    public string Name => Def.Name;
    public string Explanation => Def.Explanation;
    public bool PerDevice => Def.Fix.Any(a => a.Type == "fixpriorities");
    /// <summary>Keys flagged advice:"optional" are the user's call, not a defect.</summary>
    public bool Optional => Def.Extra is not null && Def.Extra.TryGetValue("advice", out var a)
        && a.ValueKind == System.Text.Json.JsonValueKind.String && a.GetString() == "optional";
    /// <summary>"YOUR CALL" for optional keys. Their fix is labelled as
    /// restoring the default.</summary>
    public string ChipText => Optional ? "YOUR CALL" : "FOUND";
    /// <summary>
    /// A per-device fix takes priority over Optional, so an optional row that clears priorities
    /// still shows the per-device label.
    /// </summary>
    public string FixLabel => PerDevice ? "Fix… (asks per device)" : Optional ? "Restore default…" : "Fix…";
    public string UndoNote => RealEngineAdapter.RepairUndoNote(Def);
    /// <summary>Label from the row's clearLabel extra. Empty unless the row
    /// supplies it.</summary>
    public string ClearLabel =>
        Def.Extra is not null && Def.Extra.TryGetValue("clearLabel", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString()! : "";

    private bool _busy;
    public bool Busy { get => _busy; set { if (Set(ref _busy, value)) Raise(nameof(CanFix)); } }
    public bool CanFix => !Busy;
}
