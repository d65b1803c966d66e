using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoLia.Core.Models;

/// <summary>The tweak catalog: tweaks and repairs, plus pack-owned keys (public, tools, bench) kept in Extra.</summary>
public sealed class Catalog
{
    public int SchemaVersion { get; set; } = 1;
    public string Product { get; set; } = "";
    public string CatalogVersion { get; set; } = "";
    public List<Tweak> Tweaks { get; set; } = new();
    public List<RepairDef> Repairs { get; set; } = new();
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>One catalog tweak: its badges, its detect probes and the actions that apply and revert it.</summary>
public sealed class Tweak
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Section { get; set; } = "";
    public string Tier { get; set; } = "";
    public List<string> Evidence { get; set; } = new();
    public string? Risk { get; set; }
    public bool Reboot { get; set; }
    /// <summary>Text of the confirm prompt; null when the tweak applies without asking.</summary>
    public string? Confirm { get; set; }
    /// <summary>Confirm prompt shown on laptops only.</summary>
    public string? LaptopConfirm { get; set; }
    public bool RequiresFortnite { get; set; }
    public string? Notes { get; set; }
    public List<ActionSpec> Detect { get; set; } = new();
    public List<ActionSpec> Apply { get; set; } = new();
    /// <summary>"explicit": the tweak's own Revert list undoes its commands.</summary>
    public string? RevertMode { get; set; }
    public List<ActionSpec>? Revert { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>One action or detect probe; Type picks the executor (or the probe kind) and which fields apply.</summary>
public sealed class ActionSpec
{
    public string Type { get; set; } = "";
    public string? Hive { get; set; }
    public string? Path { get; set; }
    public string? Name { get; set; }
    public string? ValueType { get; set; }
    public JsonElement? Value { get; set; }
    public string? Exe { get; set; }
    public string? Args { get; set; }
    /// <summary>PowerShell expression of a "ps" probe.</summary>
    public string? Expr { get; set; }
    /// <summary>What a probe must read; NotExpect: what it must not read.</summary>
    public JsonElement? Expect { get; set; }
    public string? NotExpect { get; set; }
    public string? PlanName { get; set; }
    /// <summary>Timer resolution in 100 ns units (timersvc).</summary>
    public int? Resolution { get; set; }
}

/// <summary>A repair: a bad state left by other tools (DetectBad) and the Fix that clears it.</summary>
public sealed class RepairDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Explanation { get; set; } = "";
    public List<ActionSpec> DetectBad { get; set; } = new();
    public List<ActionSpec> Fix { get; set; } = new();
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}
