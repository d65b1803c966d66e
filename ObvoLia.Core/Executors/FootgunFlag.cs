namespace ObvoLia.Core.Executors;

/// <summary>
/// One finding of the Flags tab: a setting that quietly costs performance, with an optional
/// one-click fix or a page to go to.
/// </summary>
public sealed class FootgunFlag
{
    public string Id { get; set; } = "";
    /// <summary>"CRITICAL" or "ADVISORY".</summary>
    public string Severity { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string? FixLabel { get; set; }
    /// <summary>The one-click fix; returns whether it took.</summary>
    public Func<bool>? Fix { get; set; }
    /// <summary>Page the fix lives on, when it is not one click.</summary>
    public string? NavigateTo { get; set; }
    /// <summary>The fix reverts changes ObvoLia itself made.</summary>
    public bool RevertsOwnChanges { get; set; }
}
