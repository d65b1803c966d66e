/*
 * Wraps one ToolDef as a toolbox row and turns its fields into display text: the footer, the run
 * label and the revert label. Busy and RestorableWrites are the only settable state here, and each
 * setter raises its dependent read-only properties so bound buttons update.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ObvoLia.App.Services;

namespace ObvoLia.App.ViewModels;

/// <summary>Toolbox tool row: one-shot commands and opening files, honestly labeled.</summary>
public sealed class ToolVm : VmBase
{
    public ToolVm(ToolDef d) { Def = d; }
    public bool IsPending => Def.Pending != null;
    /// <summary>
    /// Meant to be read only when IsPending is true, since Pending is null otherwise.
    /// </summary>
    public string PendingReason => Def.Pending!;
    public ToolDef Def { get; }
    public string Name => Def.Name;
    public string Desc => Def.Desc;
    /// <summary>
    /// For example, Eta null with Restorable true and Reboot false gives "seconds · journaled ·
    /// revertable"; a pending tool gets no footer.
    /// </summary>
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

    /// <summary>
    /// CanRun and RunLabel have no setters of their own, so this setter raises them.
    /// </summary>
    public bool Busy { get => _busy; set { if (Set(ref _busy, value)) { Raise(nameof(CanRun)); Raise(nameof(RunLabel)); } } }
    public bool CanRun => !Busy && !IsPending;
    public string RunLabel => Busy ? "Running…" : "Run";
    public string LastResult { get => _last; set => Set(ref _last, value); }
}
