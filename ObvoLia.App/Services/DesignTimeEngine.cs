/*
 * Stands in for a catalog engine without touching the machine: each call waits a short delay and
 * reports success, and tweak state lives only in an in-memory set of ids, so applying then
 * scanning shows that tweak as applied and reverting clears it.
 */
using System.Threading.Tasks;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

public sealed class DesignTimeEngine : ICatalogEngine
{
    /// <summary>
    /// Tweak ids applied through this instance; they last only as long as the instance, and
    /// applying one twice still leaves a single entry.
    /// </summary>
    private readonly HashSet<string> _applied = new();

    public async Task<UiScan> ScanAsync(Catalog catalog, IProgress<string>? progress = null)
    {
        var r = new UiScan { MachineName = Environment.MachineName };
        foreach (var t in catalog.Tweaks)
        {
            progress?.Report($"detect: {t.Id}");
            await Task.Delay(5);
            // State comes only from the set, so a tweak can only read as Applied or NotApplied
            // here.
            r.States[t.Id] = _applied.Contains(t.Id) ? UiTweakState.Applied : UiTweakState.NotApplied;
        }
        r.Summary = $"{catalog.Tweaks.Count} tweaks scanned (SIMULATED) · {_applied.Count} applied";
        return r;
    }

    public async Task<UiResult> ApplyAsync(Catalog c, Tweak t, RiskConsent? consent = null)
    {
        await Task.Delay(200);
        _applied.Add(t.Id);
        return new UiResult { Success = true, Message = $"applied (sim): {t.Id}", RestartRequired = t.Reboot };
    }

    public Task<IReadOnlyList<UiRepair>> ScanRepairsAsync(Catalog c)
        => Task.FromResult<IReadOnlyList<UiRepair>>(c.Repairs.Select(r => new UiRepair { Def = r, Found = false }).ToList());
    public async Task<UiResult> FixRepairAsync(Catalog c, RepairDef r)
    { await Task.Delay(200); return new UiResult { Success = true, Message = $"fixed (sim): {r.Id}" }; }
    public async Task<UiResult> RunToolAsync(ToolDef t, IProgress<string>? progress = null)
    { await Task.Delay(300); return new UiResult { Success = true, Message = $"ran (sim): {t.Id}" }; }
    public async Task<UiResult> RevertToolAsync(ToolDef t)
    { await Task.Delay(200); return new UiResult { Success = true, Message = $"restored (sim): {t.Id}" }; }
    /// <summary>
    /// Reports zero restorable writes for any tool.
    /// </summary>
    public int RestorableToolWrites(ToolDef t) => 0;
    public async Task<UiResult> RevertRepairAsync(Catalog c, RepairDef r)
    { await Task.Delay(200); return new UiResult { Success = true, Message = $"restored (sim): {r.Id}" }; }
    public async Task<UiResult> RevertAsync(Catalog c, Tweak t)
    {
        await Task.Delay(200);
        // Removing an id that was never applied changes nothing.
        _applied.Remove(t.Id);
        return new UiResult { Success = true, Message = $"restored (sim): {t.Id}", RestartRequired = t.Reboot };
    }
}
