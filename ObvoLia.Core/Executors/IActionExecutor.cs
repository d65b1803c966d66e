using ObvoLia.Core.Models;

namespace ObvoLia.Core.Executors;

/// <summary>Applies and reverts one action type. The executor owns its journaling.</summary>
public interface IActionExecutor
{
    /// <summary>
    /// Action type strings this executor handles, such as "reg".
    /// </summary>
    IEnumerable<string> Types { get; }
    /// <summary>
    /// Implementations record the change in the journal themselves.
    /// </summary>
    void Apply(string tweakId, ActionSpec a, ExecContext ctx);          // journals the write
    void Revert(JournalEntry write, ExecContext ctx);                   // undoes it
}
