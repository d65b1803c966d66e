namespace ObvoLia.NetBoost.Boost;

/// <summary>
/// One matchmaking region's picking rules.
/// </summary>
/// <param name="MainPlace">how the region's location is shown to the player</param>
/// <param name="SecondPlace">the second location of the region's data centres, where there is one; null otherwise</param>
/// <param name="SecondGroup">the group key the second location is known by; empty where there is none</param>
public sealed record BoostRegion(
    string Pool,
    string Name,
    string Beacon,
    string MainPlace,
    string? SecondPlace,
    string SecondGroup,
    string[] CynovelTargets,
    string CynovelLabel,
    string CynovelWhere,
    string FortniteLabel);

/// <summary>
/// The regions Boost can pick between: NA-East, NA-Central and NA-West.
/// </summary>
public static class BoostRegions
{
    /// <summary>
    /// Order matters: Get falls back to the first entry, so NA-East must stay first.
    /// </summary>
    public static readonly IReadOnlyList<BoostRegion> All =
    [
        new(
            Pool: "nae",
            Name: "NA-East",
            Beacon: BeaconHost("nae", "ping-nae.ds.on.epicgames.com"),
            MainPlace: "Virginia",
            SecondPlace: "Ohio",
            SecondGroup: "aws-ohio",
            CynovelTargets: CynovelHosts("40.160.30.237", "15.204.206.83"),
            CynovelLabel: "Cynovel Virginia servers",
            CynovelWhere: "Vint Hill, Virginia · OVH",
            FortniteLabel: "Epic's Virginia datacenter"),
        new(
            Pool: "nac",
            Name: "NA-Central",
            Beacon: BeaconHost("nac", "ping-nac.ds.on.epicgames.com"),
            MainPlace: "Dallas",
            SecondPlace: null,
            SecondGroup: "",
            CynovelTargets: CynovelHosts("67.213.118.136"),
            CynovelLabel: "Cynovel Dallas servers",
            CynovelWhere: "Dallas, Texas · Latitude.sh",
            FortniteLabel: "Epic's Dallas datacenter"),
        new(
            Pool: "naw",
            Name: "NA-West",
            Beacon: BeaconHost("naw", "ping-naw.ds.on.epicgames.com"),
            MainPlace: "N. California",
            SecondPlace: "Oregon",
            SecondGroup: "aws-or",
            CynovelTargets: CynovelHosts("15.204.101.169"),
            CynovelLabel: "Cynovel West servers",
            CynovelWhere: "Hillsboro, Oregon · OVH",
            FortniteLabel: "Epic's N. California datacenter"),
    ];

    /// <summary>
    /// A region's Epic beacon host. NETBENCH_BEACON, as the net bench reads it ({code} is the pool), points the
    /// lookups elsewhere, such as this machine; without it the host given.
    /// </summary>
    public static string BeaconHost(string pool, string host) =>
        Environment.GetEnvironmentVariable("NETBENCH_BEACON")?.Replace("{code}", pool) ?? host;

    /// <summary>A region's Cynovel server addresses. BOOST_CYNOVEL_TARGETS (comma-separated) points them elsewhere,
    /// such as this machine; without it the addresses given.</summary>
    public static string[] CynovelHosts(params string[] ips) =>
        Environment.GetEnvironmentVariable("BOOST_CYNOVEL_TARGETS")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? ips;

    /// <summary>
    /// An unknown or misspelled short name never throws; it yields the first entry, NA-East.
    /// </summary>
    public static BoostRegion Get(string pool) =>
        All.FirstOrDefault(r => r.Pool == pool) ?? All[0];

    /// <summary>Whether a short name is one of Boost's regions.</summary>
    public static bool Known(string pool) => All.Any(r => r.Pool == pool);

    /// <summary>
    /// The region a matchmaking hit put us in, by the cloud provider and its region name.
    /// Null where there was no hit, or the provider's region belongs to none of Boost's regions.
    /// </summary>
    public static string? PoolOf(CloudHit? hit) => hit is null
        ? null
        : (hit.Provider, hit.Region) switch
        {
            ("aws", "us-east-1" or "us-east-2") => "nae",
            // AWS's Dallas local zones are named under us-east-1 but sit in Central.
            ("aws", var region) when region.StartsWith("us-east-1-dfw-") => "nac",
            ("gcp", "us-east4" or "us-east5") => "nae",
            ("azure", "eastus" or "eastus2") => "nae",

            ("azure", "southcentralus") => "nac",
            ("gcp", "us-south1") => "nac",

            ("aws", "us-west-1" or "us-west-2") => "naw",
            ("azure", "westus" or "westus2" or "westus3") => "naw",
            ("gcp", "us-west1" or "us-west2") => "naw",
            _ => null,
        };

    /// <summary>
    /// The picker, in rule order: the chosen region stands; otherwise the last match's;
    /// otherwise the lowest measured milliseconds, 0 excluded; and where nothing was
    /// measured either, NA-East.
    /// </summary>
    public static Pick Choose(string? chosen, string? lastMatchPool, IReadOnlyDictionary<string, double?> ping)
    {
        // A null name matches no region's Pool, so a null choice falls through to the next rule
        // instead of throwing.
        if (Known(chosen!))
        {
            return new(chosen!, Reason.Chosen);
        }

        if (Known(lastMatchPool!))
        {
            return new(lastMatchPool!, Reason.LastMatch);
        }

        // Only known regions with a positive reading compete, so null and 0 readings never win.
        // OrderBy is stable, so a tie keeps dictionary order. Example: nae 42, nac 0, naw 31 picks
        // naw at 31.
        var fastest = ping.Where(p => Known(p.Key) && p.Value is > 0)
            .OrderBy(p => p.Value)
            .Select(p => (KeyValuePair<string, double?>?)p)
            .FirstOrDefault();

        // The cast to a nullable pair makes an empty result null rather than a default pair with a
        // null key, which is how having no usable measure is told apart.
        return fastest is { } f
            ? new(f.Key, Reason.LowestPing, f.Value)
            : new("nae", Reason.Fallback);
    }

    /// <summary>Why this region was chosen.</summary>
    public enum Reason
    {
        /// <summary>Chosen by the player.</summary>
        Chosen,

        /// <summary>No choice yet; the last match names the region.</summary>
        LastMatch,

        /// <summary>Nothing known; the lowest measured ping.</summary>
        LowestPing,

        /// <summary>Nothing known and no measures yet: NA-East.</summary>
        Fallback,
    }

    /// <param name="Why">why this region was picked</param>
    public sealed record Pick(string Pool, Reason Why, double? Ms = null);
}
