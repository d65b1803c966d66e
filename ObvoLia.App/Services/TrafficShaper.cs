/*
 * Builds PowerShell command lines that cap the upload rate of the listed sync and torrent clients
 * through per-executable QoS throttle policies in the active store, and recognizes journal entries
 * that ran such a command. ApplyScript first removes every policy whose name starts with the
 * prefix and then adds one per Cap, so a repeated apply replaces the earlier policies instead of
 * adding to them.
 */
using System.IO;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>
/// Cloud-sync throttling (Pro): per-application QoS throttle policies created with
/// New-NetQosPolicy in the active policy store, and removed again by name prefix.
/// TrafficShaperWatch applies the caps while the game runs and strips them when it closes.
/// </summary>
public static class TrafficShaper
{
    /// <summary>
    /// BitsPerSecond goes straight to ThrottleRateActionBitsPerSecond, so 2_000_000 is a 2 Mbit/s
    /// cap.
    /// </summary>
    public sealed record Cap(string Exe, string What, long BitsPerSecond);

    public static readonly Cap[] Caps =
    [
        new("OneDrive.exe", "OneDrive", 2_000_000),
        new("Dropbox.exe", "Dropbox", 2_000_000),
        new("GoogleDriveFS.exe", "Google Drive", 2_000_000),
        new("MEGAsync.exe", "MEGA", 2_000_000),
        new("iCloudDrive.exe", "iCloud Drive", 2_000_000),
        new("iCloudPhotos.exe", "iCloud Photos", 2_000_000),
        new("bztransmit64.exe", "Backblaze", 2_000_000),
        new("pCloud.exe", "pCloud", 2_000_000),
        new("qbittorrent.exe", "qBittorrent", 1_000_000),
        new("uTorrent.exe", "uTorrent", 1_000_000),
        new("BitTorrent.exe", "BitTorrent", 1_000_000),
        new("transmission-qt.exe", "Transmission", 1_000_000),
        new("deluge.exe", "Deluge", 1_000_000),
    ];

    /// <summary>Processes the shaper never caps.</summary>
    public static readonly string[] NeverCapped =
    [
        "FortniteClient-Win64-Shipping.exe", "Discord.exe", "obs64.exe",
        "steam.exe", "EpicGamesLauncher.exe", "ObvoLia.App.exe",
    ];

    public static string CappedList => string.Join(", ", Caps.Select(c => c.What).Distinct());

    public const string PolicyPrefix = "ObvoLia Shaper";

    /// <summary>
    /// Each policy is named prefix, space, exe, for example 'ObvoLia Shaper OneDrive.exe', which
    /// RemoveScript's prefix wildcard matches.
    /// </summary>
    public static string ApplyScript()
        => RemoveScript() + "; " + string.Join("; ", Caps.Select(c =>
            $"New-NetQosPolicy -Name '{PolicyPrefix} {c.Exe}' -AppPathNameMatchCondition '{c.Exe}' " +
            $"-ThrottleRateActionBitsPerSecond {c.BitsPerSecond} -PolicyStore ActiveStore -Confirm:$false | Out-Null"));

    /// <summary>
    /// The doubled braces produce the single closing brace of the Where-Object script block.
    /// </summary>
    private static string RemoveScript()
        => "Get-NetQosPolicy -PolicyStore ActiveStore | Where-Object { $_.Name -like " +
            $"'{PolicyPrefix}*' }} | Remove-NetQosPolicy -PolicyStore ActiveStore -Confirm:$false";

    /// <summary>
    /// The script uses only single quotes, so it fits inside this double-quoted -Command argument.
    /// </summary>
    public static string ApplyArgs() => $"-NoProfile -NonInteractive -Command \"{ApplyScript()}\"";
    public static string RemoveArgs() => $"-NoProfile -NonInteractive -Command \"{RemoveScript()}\"";

    public const string JournalKey = "shaper:uploads";

    /// <summary>
    /// A null Args counts as empty, and only the executable name is compared case-insensitively.
    /// </summary>
    public static bool IsShaperCmd(JournalEntry w) =>
        w.Action == "cmd"
        && string.Equals(Path.GetFileName(w.Exe), "powershell.exe", StringComparison.OrdinalIgnoreCase)
        && (w.Args ?? "").Contains("New-NetQosPolicy", StringComparison.Ordinal)
        && (w.Args ?? "").Contains(PolicyPrefix, StringComparison.Ordinal);
}
