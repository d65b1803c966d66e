namespace ObvoLia.Core;

/// <summary>What an executor gets besides its action: the journal it writes to, a line sink for
/// progress, and a per-item yes/no prompt (title, detail).</summary>
public sealed class ExecContext
{
    public required Journal Journal { get; init; }
    public required Action<string> Narrate { get; init; }
    public required Func<string, string, bool> Confirm { get; init; }
}
