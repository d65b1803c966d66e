using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

// The UI-facing slice of the engine: the pages depend on this, not on the
// concrete classes, so they stay testable.
public interface ICatalogEngine
{
    /// <summary>
    /// Progress receives plain text lines while the scan runs.
    /// </summary>
    Task<UiScan> ScanAsync(Catalog catalog, IProgress<string>? progress = null);
    /// <summary>
    /// Consent is optional, for tweaks whose risk requires it.
    /// </summary>
    Task<UiResult> ApplyAsync(Catalog catalog, Tweak tweak, RiskConsent? consent = null);
    Task<UiResult> RevertAsync(Catalog catalog, Tweak tweak);

    Task<IReadOnlyList<UiRepair>> ScanRepairsAsync(Catalog catalog);
    Task<UiResult> FixRepairAsync(Catalog catalog, RepairDef repair);
    Task<UiResult> RevertRepairAsync(Catalog catalog, RepairDef repair);

    // Maintenance tools.
    Task<UiResult> RunToolAsync(ToolDef tool, IProgress<string>? progress = null);
    Task<UiResult> RevertToolAsync(ToolDef tool);
    /// <summary>
    /// Count of a tool's recorded writes that RevertToolAsync can undo.
    /// </summary>
    int RestorableToolWrites(ToolDef tool);
}
