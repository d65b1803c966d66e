using System.Text.Json;
using ObvoLia.App.Services;
using ObvoLia.Core.Models;

namespace ObvoLia.App.ViewModels;

public sealed class TweakVm : VmBase
{
    public Tweak Model { get; }

    public TweakVm(Tweak t)
    {
        Model = t;
        // Gate is stored upper-cased, so a pack value "amd" shows as "AMD". HasGate is false only
        // when the extension is missing or isn't a JSON string.
        Gate = Extra("gate")?.ToUpperInvariant();
        var desc = Extra("desc");
        if (desc == null)
        {
            var claimed = Extra("claimed");
            // Fallback order is desc, then claimed plus cost, then Notes, then "". If claimed is
            // set but cost is absent, the text ends with "The cost: .".
            desc = claimed == null ? t.Notes ?? "" : "Claimed: " + claimed + ". The cost: " + Extra("cost");
        }
        Description = desc;
        var notes = t.Notes;
        // MoreDetail holds Notes only when it adds something. When Description already fell back
        // to Notes, the two are equal and this stays empty, so the same text never shows twice.
        MoreDetail = !string.IsNullOrEmpty(notes) && notes != Description ? notes : "";
    }

    /// <summary>Shown under the current filters (false = filtered out).</summary>
    private bool _shown = true;

    // Lazy and cached: 1,396 rows at ~8 strings each would be the screen's whole
    // allocation budget — most never expand.
    private bool _detailsOpen, _detailsLoaded, _spot;
    private IReadOnlyList<string>? _writes;
    public bool DetailsOpen { get => _detailsOpen;
        // Opening sets DetailsLoaded and closing never clears it. Once details have been built,
        // they stay built for the life of the row.
        set { if (Set(ref _detailsOpen, value) && value) DetailsLoaded = true; } }
    public bool DetailsLoaded { get => _detailsLoaded; private set => Set(ref _detailsLoaded, value); }

    /// <summary>What this card actually writes — the recipe's destinations.</summary>
    public IReadOnlyList<string> Writes => _writes ??= (PathTokens.ResolveTweak(Model) ?? Model).Apply
        .Select(OverlayVm.Describe).Select(s => s.TrimStart('→', ' ')).ToList();
    public bool Shown { get => _shown; set => Set(ref _shown, value); }
    public bool Spot { get => _spot; private set => Set(ref _spot, value); }
    /// <summary>
    /// Setting false and then true raises two changes. A second call still re-triggers the visual
    /// even though Spot was already true.
    /// </summary>
    public void Spotlight() { Spot = false; Spot = true; } // re-fire the visual
    public string RevertText => RealEngineAdapter.IsRemoval(Model) ? "Removes software. Turning it off opens the reinstall-to-recover guide; a settings revert cannot reinstall an app."
        // Engine truth, not inference: Revert restores every recorded prior value.
        : Model.Apply.Any(a => a.Type == "powerplan") ? "Revert re-activates the power plan you had before and removes the generated one."
        : Model.Apply.Any(a => a.Type is "ini")
            ? "Revert puts each managed key back to its prior value (a backup is written first); your other game settings are never touched."
        : Model.Apply.Any(a => a.Type is "timersvc") ? "Revert stops the timer service and removes its scheduled task."
        : Model.Apply.Any(a => a.Type is "pnppower") ? "Revert turns power management back on for exactly the devices it turned off."
        : Model.Apply.Any(a => a.Type is "cmd") ? "Revert runs this card's explicit undo commands, then consumes its journal lines."
        : "Revert restores each value's recorded prior state exactly (absent values are deleted again).";
    public string RestartText => Model.Reboot ? "Takes effect after a restart (the top bar counts pending restarts)."
        : "Takes effect right away, no restart.";
    public string? ConsentText => Model.Confirm != null ? "Asks first: " + Model.Confirm
        : IsHighRisk ? "High Risk: asks for explicit consent with the claimed benefit and the cost side by side."
        : Model.LaptopConfirm != null ? "Asks first on laptops: " + Model.LaptopConfirm : null;
    public bool HasConsent => ConsentText != null;
    /// <summary>Evidence badges as plain words (tooltip legend).</summary>
    public IReadOnlyList<string> EvidenceLegend => Model.Evidence.Select(e => e switch
    {
        "Mown" => "M-OWN · measured on our own bench hardware; the receipt is in Bench Lab",
        "Mext" => "M-EXT · measured by someone else, cited",
        "D" => "DOC · documented behavior (Microsoft or the vendor)",
        "C" => "CONS · practitioner consensus; not measured by us yet",
        "A" => "ANEC · anecdotal: plausible, unproven, treat as a preference",
        "RV" => "RV · review pending: a bench run is queued before any win is claimed",
        _ => e,
    }).ToList();

    /// <summary>Reads one string fact from the catalog's pack-owned extension.</summary>
    private string? Extra(string key)
        => Model.Extra != null && Model.Extra.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    public string Name => Model.Name;
    private string _receipt = "";
    /// <summary>Last attempt's outcome ("applied" / "already applied" / why it didn't). The apply receipt.</summary>
    public string Receipt { get => _receipt; set { if (Set(ref _receipt, value)) Raise(nameof(HasReceipt)); } }
    /// <summary>
    /// The receipt counts as present as soon as it is non-empty. Setting it to "" hides it, and the
    /// HasReceipt notification fires through the Receipt setter.
    /// </summary>
    public bool HasReceipt => _receipt.Length > 0;

    /// <summary>The catalog section under the name the shell shows.</summary>
    public string Section => UiSection(Model.Section);

    /// <summary>Raters type catalog sections: "mouse / keyboard" in a hand-built seed, "mouse_keyboard" after the machine rebuild. One surface, one name.</summary>
    public static string UiSection(string catalogSection) => catalogSection == "mouse_keyboard" ? "input" : catalogSection;
    /// <summary>
    /// Tier is upper-cased for display only. Model.Tier itself is left unchanged.
    /// </summary>
    public string Tier => Model.Tier.ToUpperInvariant();

    public string MoreDetail { get; }
    public bool HasMoreDetail => MoreDetail.Length > 0;
    /// <summary>Everyday rows only: High Risk has its own two-sided ack, so a second summary line would just repeat the warning.</summary>

    public bool ShowSummary => !IsHighRisk && Description.Length > 0;
    public string HoverText => (Description.Length > 0 ? Description : Name) + "\n\nDetails shows exactly what it changes and how it reverts.";
    /// <summary>Plain-language summary (the catalog's <c>desc</c> extension): what it does + what you give up.</summary>
    public string Description { get; }
    /// <summary>Pack evidence badges (["Mown","RV"]): measured-on-own-bench claims.</summary>
    public IEnumerable<string> Evidence => Model.Evidence;
    /// <summary>Capability gate badge, e.g. "AMD" — the pack's <c>gate</c> extension, upper-cased.</summary>
    public string? Gate { get; }
    public bool HasGate => Gate != null;
    private bool _applied;
    public bool Applied
    {
        get => _applied;
        // Locked, OffHere and Togglable all read Applied, so they are re-raised here.
        set { if (Set(ref _applied, value)) { Raise(nameof(Locked)); Raise(nameof(OffHere)); Raise(nameof(Togglable)); } }
    }
    /// <summary>Not applied here though it could be (applicable, not blocked): the "off here" chip.</summary>
    public bool OffHere => !Applied && !NotApplicable && !Blocked;
    /// <summary>
    /// Only pro users can apply tweaks, but a card that is already applied is never locked, so it
    /// can always be turned off.
    /// </summary>
    public bool Locked => !Entitlement.IsPro && !Applied;
    /// <summary>The recipe changed under the card (plan swap / high-risk ack): drop the cache so the recipe shows the live writes.</summary>

    public void RecipeChanged() { _writes = null; Raise(nameof(Writes)); Raise(nameof(RevertText)); }

    /// <summary>
    /// This re-raises Applied without changing its value, so bound views re-read it after outside
    /// state moved.
    /// </summary>
    public void Resync() => Raise(nameof(Applied));
    // ---- the card's real controls ----
    /// <summary>The card's switch: set when MainVm wires the card, it runs the apply or revert.</summary>
    public System.Windows.Input.ICommand? ToggleCmd { get; set; }
    public void RaiseLocked() => Raise(nameof(Locked));

    public bool IsHighRisk => RealEngineAdapter.RequiresRiskAck(Model);

    /// <summary>Catalog facts kept as readable text so the shell draws a disciplined card: what it changes, what it asks first, how it recovers.</summary>
    public string? Claimed => Extra("claimed");
    public string? Cost => Extra("cost");

    // Not every PC has the hardware a tweak changes — a desktop has no battery, so
    // per-battery power tweaks and laptop gestures can't apply there. The card stays
    // in the plan, shown and marked, and can't be toggled.
    private bool _na;
    public bool NotApplicable
    {
        get => _na;
        set { if (Set(ref _na, value)) { Raise(nameof(Togglable)); Raise(nameof(OffHere)); } }
    }
    private bool _busy;
    public bool Busy
    {
        get => _busy;
        set { if (Set(ref _busy, value)) Raise(nameof(Togglable)); }
    }
    // A higher-Default-ON fire (laptop gesture under a chassis rule) also lands here.
    // A TIER CONFLICT (Recommended vs Silent, one writer owns the claim) is NOT a
    // block: the loser stays visible and switchable so the user can see and choose.
    private bool _blocked;
    public bool Blocked
    {
        get => _blocked;
        set { if (Set(ref _blocked, value)) { Raise(nameof(Togglable)); Raise(nameof(OffHere)); } }
    }

    /// <summary>
    /// A blocked card stays togglable while applied, so the user can still turn it off. It just
    /// can't be turned on. Busy and not-applicable cards are never togglable.
    /// </summary>
    public bool Togglable => !Busy && !NotApplicable && (!Blocked || Applied);
}
