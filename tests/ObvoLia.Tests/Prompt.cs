using ObvoLia.Core;

namespace ObvoLia.Tests;

/// <summary>A user prompt that gives one answer to every question and keeps what it was asked.</summary>
sealed class Prompt(bool answer) : IUserPrompt
{
    public List<(string Title, string Detail)> Asked { get; } = new();
    public bool Confirm(string title, string detail)
    {
        Asked.Add((title, detail));
        return answer;
    }
}
