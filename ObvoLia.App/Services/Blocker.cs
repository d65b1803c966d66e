using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>A blocker explaining why a setting can't be changed: a title and a plain-sentence body.</summary>
public sealed record Blocker(string Title, string Body);
