/*
 * Explains why a measured metric moved. Between reads journal entries in a time window and
 * collapses multi-step changes into one ProofChange per key. It keeps only changes that were net
 * applied or only reverted. Affects maps each metric key to the tweak ids, prefixes, sections or
 * repair that can influence it. Attribute combines the two to write a reason and cause keys onto
 * rows whose verdict is better or worse, using names from NameOf.
 */
using ObvoLia.Core;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>A change event that happened between two measurements: either
/// a tweak/repair applied (write) or one turned off again (revert) since the
/// last baseline. Aborted actions do not count.</summary>
public sealed record ProofChange(string Key, string Name, string? Section, bool TurnedOff, DateTimeOffset At);

public static class ProofCauses
{
    /// <summary>Which change set plausibly moved each specific metric.</summary>
    static readonly string[] TimerIds = new[] { "useplatformtick", "dyntick_off", "tscsync_enhanced",
        "timer_service", "global_timer_requests", "serialize_timer", "coalescing_timer_off",
        "power_plan", "power_throttling_off" };
    static readonly string[] LatencyIds = new[] { "usb_pnp_power_off", "power_plan", "gpu_p0_state",
        "hags_toggle", "dyntick_off", "useplatformtick", "coalescing_timer_off", "wifi_power_off",
        "bluetooth_off", "nv_preemption_off", "dma_remap_off", "cpu_mitigations_off", "vbs_hvci_off",
        "power_throttling_off", "usb_idle_pack", "nvidia:base" };
    static readonly string[] LoadIds = new[] { "services_trim", "svchost_group", "intel_extras_off",
        "appx_debloat", "xbox_remove", "copilot_off", "nvidia_app_remove", "onedrive_remove",
        "background_apps_off", "edge_leash", "widgets_off", "gamedvr_off", "telemetry_min",
        "tasks_safe_sweep", "tasks_aggressive", "energy_estimation_off", "vbs_hvci_off" };
    static readonly string[] StartupIds = new[] { "onedrive_remove", "edge_leash", "nvidia_app_remove",
        "xbox_remove", "copilot_off" };
    static readonly string[] NetIds = new[] { "wifi_power_off", "tcp_interactivity", "nti_off",
        "dscp_games", "net_harden", "tunnels_off" };

    /// <summary>
    /// Exact id match against one list; Pre checks an ordinal prefix such as the grouped
    /// "affinity:" key.
    /// </summary>
    static bool Has(string[] ids, ProofChange c) => ids.Contains(c.Key);
    static bool Pre(string p, ProofChange c) => c.Key.StartsWith(p, StringComparison.Ordinal);

    /// <summary>
    /// Unknown metric keys match nothing. For example, an affinity change affects dpcFloor,
    /// dpcSpike, dpcMax and core0 but not sleep.
    /// </summary>
    public static bool Affects(string metric, ProofChange c) => metric switch
    {
        "sleep" => Has(TimerIds, c),
        "dpcFloor" or "dpcSpike" or "dpcMax" => Has(LatencyIds, c) || Pre("affinity:", c) || Pre("nic:", c)
            || c.Key == "repair:r_interrupt_priority",
        "core0" => Pre("affinity:", c) || c.Key == "repair:r_interrupt_priority",
        "procs" or "services" or "ram" or "idleCpu" => Has(LoadIds, c) || c.Section == "debloat" || Pre("startup:", c),
        "startup" => Pre("startup:", c) || Has(StartupIds, c),
        "lag" or "ping" => Has(NetIds, c) || c.Section == "network" || Pre("nic:", c),
        _ => false,
    };

    /// <summary>Every write/revert of a real tweak between the two measurements.
    /// Multi-step tweaks (affinity moves its processes one by one, NIC sets
    /// many properties) journal once per step: those group to one change.</summary>
    public static IReadOnlyList<ProofChange> Between(DateTimeOffset from, DateTimeOffset to,
        Catalog catalog, IEnumerable<JournalEntry>? journal = null)
    {
        IEnumerable<JournalEntry> all;
        // A journal that cannot be read yields no changes rather than an error; passing journal
        // skips the file.
        try { all = journal ?? new Journal(Paths.Journal).ReadAll(); }
        catch { return Array.Empty<ProofChange>(); }

        // The window excludes from and includes to; entries with no tweak id, an aborted action or
        // an unparsable timestamp are dropped.
        var window = all.Where(e => e.Kind is "write" or "revert"
            && e.TweakId != null && e.Action != "aborted"
            && DateTimeOffset.TryParse(e.Ts, out var t) && t > from && t <= to).ToList();

        // affinity:/nic:/startup: entries group to one change each
        var changes = new List<ProofChange>();
        foreach (var g in window.GroupBy(e => GroupKey(e.TweakId!)))
        {
            var writes = g.Count(e => e.Kind == "write");
            var reverts = g.Count(e => e.Kind == "revert");
            // The latest entry's time stands for the group and drives the final ordering.
            var at = g.Max(e => DateTimeOffset.Parse(e.Ts));
            // Grouped prefix keys match no tweak, so their Section stays null.
            var tw = catalog.Tweaks.FirstOrDefault(t => t.Id == g.Key);
            // 2 writes and 1 revert count as applied; 1 write and 1 revert cancel and are dropped;
            // 0 writes and 2 reverts are kept with TurnedOff set.
            if (writes > reverts || writes == 0)  // net applied, or only turned off
                changes.Add(new ProofChange(g.Key, NameOf(g.Key, catalog), tw?.Section, writes == 0, at));
        }
        return changes.OrderBy(c => c.At).ToList();
    }

    /// <summary>
    /// Every id with one of these prefixes collapses to the bare prefix, so all steps of a
    /// multi-step change count once.
    /// </summary>
    static string GroupKey(string id) => id switch
    {
        _ when id.StartsWith("affinity:") => "affinity:",
        _ when id.StartsWith("nic:") => "nic:",
        _ when id.StartsWith("startup:") => "startup:",
        _ => id,
    };

    /// <summary>
    /// Prefix arms come first, so any affinity key gets the fixed name. Repairs resolve by
    /// prefixing each repair id, and anything unmatched falls back to the tweak name or the key
    /// itself.
    /// </summary>
    public static string NameOf(string key, Catalog catalog) => key switch
    {
        _ when key.StartsWith("affinity:") => "Affinity Lab",
        _ when key.StartsWith("nic:") => "Adapter settings",
        _ when key.StartsWith("startup:") => "Startup apps",
        "usb_idle_pack" => "USB idle pack",
        "nvidia:base" => "NVIDIA driver profile",
        "fortnite:cynovel" => "Cynovel settings",
        _ when key.StartsWith("repair:") => catalog.Repairs.FirstOrDefault(r => "repair:" + r.Id == key)?.Name ?? "a repair",
        _ when key.StartsWith("tool:") => "a Toolbox tool",
        _ => catalog.Tweaks.FirstOrDefault(t => t.Id == key)?.Name ?? key,
    };

    /// <summary>Fills Reason/CauseKeys on result rows the honest way: only
    /// verdicts that moved get a guess, and a guess that matched nothing
    /// says so plainly.</summary>
    public static IReadOnlyList<ProofRow> Attribute(IReadOnlyList<ProofRow> rows, IReadOnlyList<ProofChange> changes)
    {
        return rows.Select(r =>
        {
            // Rows with any other verdict come back unchanged, keeping their existing Reason and
            // CauseKeys.
            if (r.Verdict is not ("better" or "worse")) return r;
            var m = changes.Where(c => Affects(r.Key, c)).Select(c => c.TurnedOff ? c.Name + " (turned off)" : c.Name).Distinct().ToList();
            // At most four names are shown: six matches end with "and 2 more".
            var reason = m.Count == 0
                ? "No related change since the last measurement: most likely normal variation or other software."
                : "Likely from: " + string.Join(", ", m.Take(4)) + (m.Count > 4 ? $" and {m.Count - 4} more" : "");
            // CauseKeys lists every matching key, including those beyond the four names shown.
            return r with { Reason = reason, CauseKeys = changes.Where(c => Affects(r.Key, c)).Select(c => c.Key).ToList() };
        }).ToList();
    }
}
