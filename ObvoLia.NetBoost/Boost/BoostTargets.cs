using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoLia.NetBoost.Boost;

/// <summary>The fixed targets a boost measures against, and the game beacons resolved to one
/// place through the cloud range catalog.</summary>
public static class BoostTargets
{
    /// <summary>The Cynovel server addresses.</summary>
    public static readonly string[] Cynovel = BoostRegions.CynovelHosts("40.160.30.237", "15.204.206.83");

    /// <summary>Shown wherever a Cynovel measurement is reported.</summary>
    public const string CynovelLabel = "Cynovel Virginia servers";

    /// <summary>Shown wherever a Fortnite measurement is reported.</summary>
    public const string FortniteLabel = "Epic's Virginia datacenter";

    /// <summary>
    /// The hostname the Fortnite beacon lookups resolve.
    /// </summary>
    public static readonly string FortniteBeacon = BoostRegions.BeaconHost("nae", "ping-nae.ds.on.epicgames.com");

    /// <summary>The relay's inner address.</summary>
    public const string RelayInner = "10.66.66.1";

    /// <summary>Fortnite's beacon, filtered to the addresses the catalog places in Virginia.</summary>
    public static Task<string[]> FortniteVirginiaAsync(CloudRanges? ranges = null) =>
        BeaconAsync(FortniteBeacon, "Virginia", ranges);

    /// <summary>
    /// Same beacon as the Virginia lookup, filtered to addresses the catalog places in Ohio.
    /// </summary>
    public static Task<string[]> FortniteOhioAsync(CloudRanges? ranges = null) =>
        BeaconAsync(FortniteBeacon, "Ohio", ranges);

    /// <summary>The region's beacon, filtered to the addresses the catalog places in the given place.</summary>
    public static Task<string[]> FortniteBeaconAsync(BoostRegion region, string place, CloudRanges? ranges = null) =>
        BeaconAsync(region.Beacon, place, ranges);

    private static async Task<string[]> BeaconAsync(string host, string place, CloudRanges? ranges)
    {
        // When no catalog is passed, the shared one is used, so every caller filters against the
        // same ranges.
        ranges ??= CloudRanges.Shared;
        // Any failure in resolving or filtering gives an empty array rather than an exception, so
        // callers treat an unreachable beacon as one with no matching servers.
        try
        {
            // Only IPv4 addresses are asked for, so a beacon that resolves to IPv6 alone yields an
            // empty result.
            var hosts = await Dns.GetHostAddressesAsync(host, System.Net.Sockets.AddressFamily.InterNetwork);
            // Keep only the beacon's addresses that the catalog places in the asked-for place,
            // at most two of them.
            return hosts.Where(a => ranges.Lookup(a)?.Place == place)
                        .Select(a => a.ToString()).Take(2).ToArray();
        }
        catch { return []; }
    }
}
