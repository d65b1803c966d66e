namespace ObvoLia.NetBoost.Boost;

/// <summary>
/// Whatever decides the host is running a match.
/// </summary>
public interface IMatchSource : IDisposable
{
    /// <summary>The address of the current match's server and its port, or null
    /// between matches.</summary>
    (string Ip, int Port)? Current { get; }
}
