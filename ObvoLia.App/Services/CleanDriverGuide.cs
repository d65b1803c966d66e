using System.Management;

namespace ObvoLia.App.Services;

/// <summary>
/// The clean NVIDIA driver install, checklist form.
///
/// NVCleanstall is TechPowerUp's own tool and it stays manual on purpose:
/// its Installation Tweaks / Expert Tweaks cannot be read or written from PowerShell, and a driver
/// download is a binary installer running elevated with a URL that changes per release. So this does
/// not bundle it and does not claim it is bundled. It tells the user exactly what to tick, because a
/// driver clean install is exactly the kind of step people skip a field in.
/// </summary>
public static class CleanDriverGuide
{
    public const string OfficialUrl = "https://www.techpowerup.com/nvcleanstall/";

    /// <summary>The first NVIDIA card found, with its driver version in NVIDIA's form.</summary>
    public static string DriverLine()
    {
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Name, DriverVersion, PNPDeviceID FROM Win32_VideoController");
            foreach (ManagementObject gpu in s.Get())
            {
                string? pnp = gpu["PNPDeviceID"]?.ToString();
                // Only the PCI vendor ID 10DE is matched, so an integrated GPU listed before the
                // NVIDIA card is skipped rather than returned.
                if (pnp is not null && pnp.StartsWith(@"PCI\VEN_10DE", StringComparison.OrdinalIgnoreCase))
                    return $"{gpu["Name"]} · driver {NvidiaVersion(gpu["DriverVersion"]?.ToString())}";
            }
        }
        catch { /* WMI hiccup: the guide still shows, just without the device line */ }
        return "no NVIDIA GPU found: this guide is for NVIDIA cards";
    }

    /// <summary>
    /// Windows stores 32.0.15.6709 for driver 567.09. NVCleanstall wants the second form. This turns one into
    /// the other so the user does not have to know the conversion exists.
    /// </summary>
    public static string NvidiaVersion(string? windows)
    {
        if (string.IsNullOrEmpty(windows)) return "unknown";
        // Dots are dropped and the last five digits are kept: 32.0.15.6709 gives 32015 6709, last
        // five 56709, read as 567.09.
        string digits = windows.Replace(".", "");
        // Fewer than five digits cannot be split into three plus two, so the Windows form is shown
        // unchanged.
        if (digits.Length < 5) return windows;
        // The first three of the last five digits are the major part and the final two are the
        // minor part.
        return digits[^5..^2] + "." + digits[^2..];
    }

    /// <summary>True when the Device Install service is disabled (Start = 4).</summary>
    public static bool DeviceInstallBlocked()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\DeviceInstall");
            // Only an int Start value of exactly 4 counts as blocked; a missing key, a missing
            // value or another type reads as not blocked.
            return k?.GetValue("Start") is int start && start == 4;
        }
        catch { return false; }
    }

    /// <summary>The checklist, in order.</summary>
    public static readonly IReadOnlyList<Step> Steps = new[]
    {
        new Step("Download and run NVCleanstall",
            "From TechPowerUp's official page (button below). Pick the latest driver for your card."),

        new Step("Components",
            "Keep only: Display Driver, PhysX, HD Audio (if you use HDMI/DP audio). Leave NVIDIA App / GeForce Experience unticked."),

        new Step("Installation Tweaks",
            "Disable Installer Telemetry & Advertising · Perform a Clean Installation · Disable Multiplane Overlay (MPO) · Disable Ansel · Show Expert Tweaks."),

        new Step("Expert tweaks",
            "Disable Driver Telemetry · Disable NVIDIA HD Audio device sleep timer · Enable Message Signaled Interrupts, Interrupt Policy: Specified Processors (the GPU core Affinity Lab recommends). Leave Interrupt Priority at default: High is unproven. Disable HDCP."),

        new Step("Leave off",
            "Unattended Express · Add Hardware Support · DLSS Indicator · Disable NVIDIA Container (it breaks the Control Panel) · NVENC session patch · Start external application."),

        new Step("Signature",
            "Rebuild digital signature with the Easy-Anti-Cheat compatible method, and auto-accept the \"driver unsigned\" warning."),

        new Step("After the install",
            "Restart, then open Affinity Lab: a clean install recreates the GPU device and drops any earlier pin. Rescan: HDCP off will read applied."),
    };

    public sealed record Step(string Title, string Detail);
}
