namespace ObvoLia.Core.Models;

/// <summary>A tweak's detect result: State is "applied", "stock" or "n/a".</summary>
public sealed class TweakState
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Tier { get; set; } = "";
    public bool Reboot { get; set; }
    public string State { get; set; } = "";
}

/// <summary>A repair's detect result: Status is "FOUND" or "clear".</summary>
public sealed class RepairState
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>The protected groups a user approved for one High Risk tweak.</summary>
public sealed class RiskConsent
{
    public RiskConsent(IEnumerable<string> groups) => Groups = groups.ToHashSet();
    public HashSet<string> Groups { get; }
}

/// <summary>A group of scheduled tasks a High Risk tweak leaves alone unless the user opts in.</summary>
public sealed record ProtectedGroup(string Key, string Label, string Why, IReadOnlyList<string> Tasks);
