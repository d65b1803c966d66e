using System.Management;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>
/// Windows' UCPD driver refuses user-mode writes to the Dsh policy key while
/// reporting success, so tweaks touching that key are reported as blocked
/// while the driver is running.
/// </summary>
public static class UcpdGuard
{
    private static readonly string[] ProtectedPaths =
    [
        @"SOFTWARE\Policies\Microsoft\Dsh",
    ];

    /// <summary>Live state, queried once on first use and cached for the app's life.</summary>
    private static readonly Lazy<bool> _running = new(() =>
    {
        // Looked up as a driver first, then as a service.
        foreach (var cls in new[] { "Win32_SystemDriver", "Win32_Service" })
        {
            try
            {
                // Name is matched exactly; a class that throws or has no UCPD row falls through to
                // the next class, and false results if neither reports it.
                using var q = new ManagementObjectSearcher(
                    $"select State from {cls} where Name='UCPD'");
                // The first matching row decides; only State "Running" counts as running.
                foreach (ManagementObject o in q.Get())
                    return string.Equals(o["State"]?.ToString(), "Running", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
        }
        return false;
    });

    /// <summary>True while the UCPD driver is running.</summary>
    public static bool UcpdRunning => _running.Value;

    /// <summary>
    /// Matches the protected key itself (trailing backslashes ignored) or any subkey, for HKLM
    /// writes and deletes only; other hives never count.
    /// </summary>
    public static bool TouchesProtectedKey(Tweak t) => t.Apply.Any(a =>
        (a.Type == "reg" || a.Type == "regdelete")
        && string.Equals(a.Hive, "HKLM", StringComparison.OrdinalIgnoreCase)
        && a.Path is { } p
        && ProtectedPaths.Any(pp => p.TrimEnd('\\').Equals(pp, StringComparison.OrdinalIgnoreCase)
                                  || p.StartsWith(pp + @"\", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The protected-key test runs first, so the WMI query only happens for tweaks that touch the
    /// key.
    /// </summary>
    public static bool IsBlocked(Tweak t) => TouchesProtectedKey(t) && UcpdRunning;

    public const string Reason = "Windows UCPD protection blocks writes to this key";
}
