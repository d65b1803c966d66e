using ObvoLia.App.ViewModels;
using ObvoLia.Core.Cloud;

namespace ObvoLia.App.Services;

/// <summary>Who has Pro, and how to find out. Backed by Account when it is configured; by a local sign-in-preview
/// switch otherwise.
/// <para/>Every paid part of the app reads this single value, so running without an account is the QA mode for the
/// gating and nothing else changes.</summary>
public static class Entitlement
{
    /// <summary>
    /// Re-raises account changes so listeners subscribe in one place.
    /// </summary>
    static Entitlement() => Account.Changed += () => Changed?.Invoke();

    /// <summary>Overrides the account, for tests only. Never set by the running app.</summary>
    private static bool? _override;
    /// <summary>Developer-pool trial of What's Retracting, gated on developer status.</summary>
    private static bool? _cynovelOverride;
    /// <summary>Test-only hook to pin the trial state deterministically rather than mirroring developer status.</summary>
    public static void SetCynovelOpenForTests(bool? open) { _cynovelOverride = open; Changed?.Invoke(); }

    /// <summary>What's Retracting trial gate. Usable by signed-in developers.</summary>
    public static bool CynovelOpen => _cynovelOverride ?? Account.IsDeveloper;

    /// <summary>What's Boosting gate. Open unless a test pins it.</summary>
    private static bool? _boostOverride;
    public static bool BoostOpen => _boostOverride ?? true;

    /// <summary>Test-only hook to pin the Boosting trial state deterministically.</summary>
    public static void SetBoostOpenForTests(bool? open) { _boostOverride = open; Changed?.Invoke(); }

    public static bool IsPro
    {
        // An override wins; otherwise the account decides, and without an account Pro is on unless
        // the preview switch says signed out.
        get => _override ?? (Account.Configured ? Account.IsPro : !AppSettings.Load(null).PreviewSignedOut);
        set
        {
            // Returns only when the value already matches and is already pinned, so setting the
            // current value once still pins it.
            if (IsPro == value && _override == value) return;
            _override = value;
            // Without an account the preview switch is persisted, so the choice survives a
            // restart; a failed save is ignored and the in-memory override still applies.
            if (!Account.Configured)
            {
                var s = AppSettings.Load(null);
                s.PreviewSignedOut = !value;
                try { s.Save(null); } catch { }
            }
            Changed?.Invoke();
        }
    }

    /// <summary>True when a real account is driving Pro (and nothing is overriding it). For the UI's "account" row.</summary>
    public static bool Real => Account.Configured && _override is null;

    public static event Action? Changed;

    /// <summary>What the single existing sign-in flow is, so anything that needs Pro can reuse it instead of inventing one.</summary>
    public static Func<bool>? AskSignIn { get; set; }

    /// <summary>True if the user is Pro, bringing the existing sign-in flow up first if not (returns false if they back out).</summary>
    public static bool RequirePro()
    {
        // The sign-in flow is only shown when not already Pro; with no flow registered the answer
        // is false.
        if (IsPro) return true;
        return AskSignIn?.Invoke() == true;
    }

    /// <summary>Test-only: pins the value regardless of what the sign-in preview switch says, so the free and Pro paths
    /// can both be exercised in one run.</summary>
    public static void SetForTests(bool? pro) => _override = pro;
}
