namespace ObvoLia.App.Services;

/// <summary>One detection pass over the catalog: each tweak's state on this machine.</summary>
public sealed class UiScan
{
    public Dictionary<string, UiTweakState> States { get; } = new();
    public string Summary { get; set; } = "";
    /// <summary>The machine the scan read, shown ahead of the summary.</summary>
    public string MachineName { get; init; } = "";
}
