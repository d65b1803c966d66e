namespace ObvoLia.App.Services;

/// <summary>What one engine action did, told to the page that asked for it.</summary>
public sealed class UiResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    /// <summary>The change takes effect only after Windows restarts.</summary>
    public bool RestartRequired { get; init; }
    /// <summary>Windows refused the write (access denied, UCPD); nothing was written.</summary>
    public bool Blocked { get; init; }
}
