namespace ObvoLia.NetBoost.Boost;

/// <summary>
/// Whatever decides the host is running a match.
/// </summary>
public interface IMatchSource : IDisposable
{
    /// <summary>The game and the local port of the current match, or null
    /// between matches.</summary>
    (string Game, int Port)? Current { get; }
}
