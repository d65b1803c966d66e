/*
 * Turns an embedded, gzipped list of IPv4 CIDR ranges into a lookup from an address to a cloud
 * provider, region and readable place name. Parse reads one range per line, clears its host bits
 * and files it in a dictionary for its prefix length. Each distinct provider and region pair is
 * stored once in a shared list, and the dictionaries point into it by index. Lookup turns an
 * address into a 32-bit number and tries prefix lengths from 32 down to 0, returning the first
 * match. Place names come from PlaceOf, which checks AWS Local Zone names before the general
 * region table.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ObvoLia.NetBoost;

/// <summary>
/// Place is fixed once, when Add first sees this provider and region, and falls back to the raw
/// region name.
/// </summary>
public sealed record CloudHit(string Provider, string Region, string Place)
{
    // the provider's display name, for the log line beside it
    public string ProviderName => CloudRanges.ProviderName(Provider);
}

// Map an address to the cloud that owns it, so a connection shows where the host is rather than
// only its number. The table covers Azure, AWS, Google Cloud and OVH ranges.
public sealed partial class CloudRanges
{
    /// <summary>
    /// Counts distinct stored pairs of network and length, so a repeated range is not counted
    /// twice.
    /// </summary>
    public int Count { get; private set; }
    /// <summary>
    /// Text of the first "#" line with its leading "#" and spaces removed; it stays empty if the
    /// data has no such line.
    /// </summary>
    public string Header { get; private set; } = "";

    /// <summary>
    /// Indexed by prefix length 0 to 32. A dictionary is created only when a range of that length
    /// appears, and it maps a masked network to a position in _meta.
    /// </summary>
    private readonly Dictionary<uint, int>[] _byLength = new Dictionary<uint, int>[33];
    private readonly List<CloudHit> _meta = [];
    /// <summary>
    /// Keyed by "provider region", so every range of the same region shares one CloudHit record.
    /// </summary>
    private readonly Dictionary<string, int> _metaIndex = [];

    // Compiled into the binary, gzipped, and loaded on first use.
    private static readonly Lazy<CloudRanges> _shared = new(LoadEmbedded);
    /// <summary>
    /// The first access runs LoadEmbedded once, so a missing resource only shows up as an exception
    /// here.
    /// </summary>
    public static CloudRanges Shared => _shared.Value;

    private static CloudRanges LoadEmbedded()
    {
        // The table ships packed and is read through a stream that expands it as it parses.
        using var raw = typeof(CloudRanges).Assembly
            .GetManifestResourceStream("ObvoLia.NetBoost.cloud-ranges.txt.gz")
            ?? throw new InvalidOperationException("cloud-ranges data is missing from this build");
        using var gz = new GZipStream(raw, CompressionMode.Decompress);
        using var reader = new StreamReader(gz);
        return Parse(reader);
    }

    // A "#" header line, then one range per line:  "20.172.0.0/14 azure eastus"

    public static CloudRanges Parse(TextReader r)
    {
        var ranges = new CloudRanges();
        string? line;
        while ((line = r.ReadLine()) != null)
        {
            if (line.Length == 0) continue;
            if (line[0] == '#')
            {
                // Only the first header line is kept, and later "#" lines are skipped like
                // comments.
                if (ranges.Header.Length == 0) ranges.Header = line.TrimStart('#', ' ');
                continue;
            }
            // With a limit of three, the last field takes the rest of the line, so a region can
            // contain spaces. Lines with fewer than three fields are dropped.
            var p = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 3) continue;

            int slash = p[0].IndexOf('/');
            // A range with no slash, a non-numeric length, or a length outside 0 to 32 is dropped
            // without error.
            if (slash < 0 || !int.TryParse(p[0].AsSpan(slash + 1), out int len) ||
                len is < 0 or > 32) continue;
            // IPv6 or malformed network addresses are dropped as well.
            if (!TryV4(p[0][..slash], out uint net)) continue;

            ranges.Add(net & Mask(len), len, p[1], p[2]);
        }
        return ranges;
    }


    private void Add(uint net, int len, string provider, string region)
    {
        string key = provider + " " + region;
        if (!_metaIndex.TryGetValue(key, out int m))
        {
            m = _meta.Count;
            _meta.Add(new CloudHit(provider, region, PlaceOf(provider, region)));
            _metaIndex[key] = m;
        }
        // TryAdd keeps the first region seen for a repeated range, and Count rises only when a new
        // entry goes in.
        if ((_byLength[len] ??= []).TryAdd(net, m)) Count++;
    }

    /// <summary>
    /// A null or unparsable string gives null rather than throwing.
    /// </summary>
    public CloudHit? Lookup(string? ip) => IPAddress.TryParse(ip, out var a) ? Lookup(a) : null;

    public CloudHit? Lookup(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily != AddressFamily.InterNetwork) return null;
        uint v = ToUInt(ip);
        // most specific prefix first, so a narrower range wins over the one covering it
        for (int len = 32; len >= 0; len--)
        {
            var d = _byLength[len];
            if (d != null && d.TryGetValue(v & Mask(len), out int m)) return _meta[m];
        }
        return null;
    }

    /// <summary>
    /// Length 0 is handled separately because C# masks a uint shift count to five bits, so a shift
    /// by 32 would leave all ones. Length 14 gives 0xFFFC0000.
    /// </summary>
    private static uint Mask(int len) => len == 0 ? 0 : uint.MaxValue << (32 - len);

    private static uint ToUInt(IPAddress ip)
    {
        // The bytes come out in network order, so the first octet becomes the most significant
        // byte. Callers pass only IPv4 addresses, so four bytes are enough.
        Span<byte> b = stackalloc byte[4];
        ip.TryWriteBytes(b, out _);
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    private static bool TryV4(string s, out uint value)
    {
        value = 0;
        if (!IPAddress.TryParse(s, out var a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
        value = ToUInt(a);
        return true;
    }

    /// <summary>
    /// An unknown provider code is returned unchanged.
    /// </summary>
    public static string ProviderName(string provider) => provider switch
    {
        "aws" => "AWS",
        "azure" => "Microsoft Azure",
        "gcp" => "Google Cloud",
        "ovh" => "OVH",
        _ => provider,
    };

    // AWS Local Zones carry a metro code in their name (us-east-1-dfw-2a is Dallas);
    // every other region is looked up as a whole.
    public static string PlaceOf(string provider, string region)
    {
        // A Local Zone whose metro code is not in Metros falls back to the raw region name, and
        // the Places table is never consulted for it.
        if (provider == "aws" && LocalZone().Match(region) is { Success: true } m)
            return Metros.TryGetValue(m.Groups[1].Value, out var place) ? place : region;
        // Keys join provider and region with a colon, so azure with eastus looks up "azure:eastus"
        // and gives Virginia.
        return Places.TryGetValue(provider + ":" + region, out var p) ? p : region;
    }

    /// <summary>
    /// The name must be two letters, a word, a digit, a three-letter metro code and a digit. Names
    /// without that shape go to the Places table.
    /// </summary>
    [GeneratedRegex(@"^[a-z]{2}-[a-z]+-\d-([a-z]{3})-\d")]
    private static partial Regex LocalZone();

    // Local Zone metro codes.
    private static readonly Dictionary<string, string> Metros = new()
    {
        ["dfw"] = "Dallas", ["iah"] = "Houston", ["chi"] = "Chicago", ["atl"] = "Atlanta",
        ["mia"] = "Miami", ["bos"] = "Boston", ["nyc"] = "New York", ["phl"] = "Philadelphia",
        ["msp"] = "Minneapolis", ["mci"] = "Kansas City", ["den"] = "Denver", ["lax"] = "Los Angeles",
        ["las"] = "Las Vegas", ["phx"] = "Phoenix", ["sea"] = "Seattle", ["pdx"] = "Portland",
        ["qro"] = "Queretaro", ["bue"] = "Buenos Aires", ["lim"] = "Lima", ["scl"] = "Santiago",
        ["bog"] = "Bogota",
    };

    // Regions with a name people recognise. Anything not here is shown as-is.
    private static readonly Dictionary<string, string> Places = new()
    {
        ["aws:us-east-1"] = "Virginia", ["aws:us-east-2"] = "Ohio",
        ["aws:us-west-1"] = "N. California", ["aws:us-west-2"] = "Oregon",
        ["aws:ca-central-1"] = "Montreal", ["aws:ca-west-1"] = "Calgary",
        ["aws:mx-central-1"] = "Mexico",
        ["aws:sa-east-1"] = "Sao Paulo",
        ["aws:eu-west-1"] = "Ireland", ["aws:eu-west-2"] = "London", ["aws:eu-west-3"] = "Paris",
        ["aws:eu-central-1"] = "Frankfurt", ["aws:eu-central-2"] = "Zurich",
        ["aws:eu-north-1"] = "Stockholm", ["aws:eu-south-1"] = "Milan", ["aws:eu-south-2"] = "Spain",
        ["aws:me-south-1"] = "Bahrain", ["aws:me-central-1"] = "UAE",
        ["aws:ap-northeast-1"] = "Tokyo", ["aws:ap-northeast-2"] = "Seoul", ["aws:ap-northeast-3"] = "Osaka",
        ["aws:ap-southeast-1"] = "Singapore", ["aws:ap-southeast-2"] = "Sydney",
        ["aws:ap-south-1"] = "Mumbai", ["aws:ap-east-1"] = "Hong Kong",
        ["azure:eastus"] = "Virginia", ["azure:eastus2"] = "Virginia", ["azure:eastus2euap"] = "Virginia",
        ["azure:centralus"] = "Iowa", ["azure:centraluseuap"] = "Iowa",
        ["azure:northcentralus"] = "Illinois", ["azure:southcentralus"] = "Texas",
        ["azure:westcentralus"] = "Wyoming", ["azure:westus"] = "California",
        ["azure:westus2"] = "Washington", ["azure:westus3"] = "Arizona",
        ["azure:canadacentral"] = "Toronto", ["azure:canadaeast"] = "Quebec",
        ["azure:mexicocentral"] = "Mexico", ["azure:brazilsouth"] = "Sao Paulo",
        ["azure:northeurope"] = "Ireland", ["azure:westeurope"] = "Netherlands", ["azure:uksouth"] = "London",
        ["azure:francecentral"] = "Paris", ["azure:germanywestcentral"] = "Frankfurt",
        ["azure:uaenorth"] = "Dubai", ["azure:qatarcentral"] = "Doha",
        ["azure:japaneast"] = "Tokyo", ["azure:australiaeast"] = "Sydney",
        ["azure:southeastasia"] = "Singapore", ["azure:eastasia"] = "Hong Kong", ["azure:koreacentral"] = "Seoul",
        ["gcp:us-east4"] = "Virginia", ["gcp:us-east1"] = "South Carolina", ["gcp:us-east5"] = "Ohio",
        ["gcp:us-central1"] = "Iowa", ["gcp:us-south1"] = "Dallas",
        ["gcp:us-west1"] = "Oregon", ["gcp:us-west2"] = "Los Angeles", ["gcp:us-west3"] = "Salt Lake City", ["gcp:us-west4"] = "Las Vegas",
        ["gcp:northamerica-northeast1"] = "Montreal", ["gcp:northamerica-northeast2"] = "Toronto",
        ["gcp:northamerica-south1"] = "Mexico",
        ["gcp:southamerica-east1"] = "Sao Paulo",
        ["gcp:europe-west1"] = "Belgium", ["gcp:europe-west2"] = "London", ["gcp:europe-west3"] = "Frankfurt",
        ["gcp:europe-west4"] = "Netherlands", ["gcp:europe-west9"] = "Paris",
        ["gcp:me-central1"] = "Doha", ["gcp:me-central2"] = "Dammam",
        ["gcp:asia-northeast1"] = "Tokyo", ["gcp:australia-southeast1"] = "Sydney",
        ["gcp:asia-southeast1"] = "Singapore",
        ["ovh:us-east-va"] = "Vint Hill", ["ovh:us-west-or"] = "Hillsboro",
    };
}
