namespace ObvoLia.Core;

/// <summary>
/// Lets the core ask for consent before elevated or riskier steps.
/// </summary>
public interface IUserPrompt
{
    /// <summary>Returns true if the user accepts the elevated/riskier step.</summary>
    bool Confirm(string title, string detail);
}
