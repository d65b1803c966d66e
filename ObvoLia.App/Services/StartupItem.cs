namespace ObvoLia.App.Services;

/// <summary>A program allowed to run when Windows starts.</summary>
public sealed record StartupItem(
    string Kind,
    string Scope,
    string Name,
    string Command,
    string Location,  // where it lives, shown so it can be found again
    string Publisher,
    bool Enabled,
    StartupAdvice Advice)
{
    /// <summary>The journal key this item is recorded under.</summary>
    public string JournalKey => StartupApps.JournalKey(Kind, Scope, Name);
}

/// <summary>What turning this item off would mean.</summary>
public sealed record StartupAdvice(
    string What,        // what stops
    string BackOnIf,    // what turns it back on by itself
    bool Keep);         // recommend leaving it alone
