using System;

namespace ObvoLia.App.ViewModels;

/// <summary>A command-palette result. It can be a tweak, an app view, a tweaks
/// filter or an in-view anchor.</summary>
public sealed record SearchHit(string Kind, string Title, string Subtitle, string Icon,
    string Keywords, TweakVm? Tweak = null, string? View = null, string? Filter = null,
    string? Anchor = null, Action? Run = null)
{
    /// <summary>
    /// A tweak result is told apart only by the Tweak payload being set. Kind does not take part in
    /// this check.
    /// </summary>
    public bool IsTweak => Tweak is not null;
}
