using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>A detected repair the UI may show: the reference def plus this run's detection
/// result and the detail rows for the panel.</summary>
public sealed class UiRepair
{
    /// <summary>
    /// Set once per detection run; Found and RestorableWrites describe this run only.
    /// </summary>
    public required RepairDef Def { get; init; }          // reference definition of the repair
    public bool Found { get; init; }                      // this run's condition met
    /// <summary>
    /// Zero when nothing written by this repair can be reverted.
    /// </summary>
    public int RestorableWrites { get; init; }            // number of writes that can be reverted
    public IReadOnlyList<string> Details { get; init; } = []; // file paths / setting names for the panel rows
}
