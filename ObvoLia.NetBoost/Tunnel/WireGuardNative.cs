using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace ObvoLia.NetBoost.Tunnel;

/// <summary>
/// WireGuard-NT's exports, loaded from the app folder at <see cref="EnsureLoaded"/> and called through unmanaged function pointers.
/// </summary>
internal static unsafe partial class WireGuardNative
{
    private static nint _lib;
    private static delegate* unmanaged[Stdcall]<char*, char*, Guid*, nint> _create;
    private static delegate* unmanaged[Stdcall]<nint, void> _close;
    private static delegate* unmanaged[Stdcall]<char*, nint> _open;
    private static delegate* unmanaged[Stdcall]<nint, ulong*, void> _getLuid;
    private static delegate* unmanaged[Stdcall]<nint, int, int> _setState;
    private static delegate* unmanaged[Stdcall]<nint, byte*, uint, int> _setConfig;
    private static delegate* unmanaged[Stdcall]<nint, byte*, uint*, int> _getConfig;
    private static delegate* unmanaged[Stdcall]<uint> _driverVersion;

    /// <summary>The wireguard.dll that ships beside the app.</summary>
    public static string DllPath => Path.Combine(AppContext.BaseDirectory, "wireguard.dll");

    /// <summary>Load the driver and wire the exports; no-op after the first success.</summary>
    /// <exception cref="FileNotFoundException"><c>wireguard.dll</c> is missing from the app folder</exception>
    public static void EnsureLoaded()
    {
        // Once the library handle is set, later calls skip loading.
        if (_lib != 0) return;
        if (!File.Exists(DllPath)) throw new FileNotFoundException("wireguard.dll is missing from the app folder", DllPath);
        _lib = NativeLibrary.Load(DllPath);
        _create = (delegate* unmanaged[Stdcall]<char*, char*, Guid*, nint>)NativeLibrary.GetExport(_lib, "WireGuardCreateAdapter");
        _close = (delegate* unmanaged[Stdcall]<nint, void>)NativeLibrary.GetExport(_lib, "WireGuardCloseAdapter");
        _open = (delegate* unmanaged[Stdcall]<char*, nint>)NativeLibrary.GetExport(_lib, "WireGuardOpenAdapter");
        _getLuid = (delegate* unmanaged[Stdcall]<nint, ulong*, void>)NativeLibrary.GetExport(_lib, "WireGuardGetAdapterLUID");
        _setState = (delegate* unmanaged[Stdcall]<nint, int, int>)NativeLibrary.GetExport(_lib, "WireGuardSetAdapterState");
        _setConfig = (delegate* unmanaged[Stdcall]<nint, byte*, uint, int>)NativeLibrary.GetExport(_lib, "WireGuardSetConfiguration");
        _getConfig = (delegate* unmanaged[Stdcall]<nint, byte*, uint*, int>)NativeLibrary.GetExport(_lib, "WireGuardGetConfiguration");
        _driverVersion = (delegate* unmanaged[Stdcall]<uint>)NativeLibrary.GetExport(_lib, "WireGuardGetRunningDriverVersion");
    }

    /// <summary><c>WIREGUARD_INTERFACE</c> header plus 136 per peer and 24 per allowed prefix, with headroom for a half-written update</summary>
    public static int ConfigSize(int prefixes) => ConfigSize(1, prefixes);

    /// <summary>
    /// Zero peers still reserve room for one, and 16 extra prefix slots are added. For example, 2
    /// peers with 3 prefixes give 80 + 272 + 24·19 = 808 bytes.
    /// </summary>
    public static int ConfigSize(int peers, int prefixes) => WireGuardConfig.InterfaceSize + WireGuardConfig.PeerSize * Math.Max(1, peers) + WireGuardConfig.AllowedIpSize * (prefixes + 16);

    /// <exception cref="Win32Exception">The driver refused the adapter (the name may be taken)</exception>
    public static nint Create(string name, string tunnelType, Guid guid)
    {
        nint h;
        fixed (char* n = name) fixed (char* t = tunnelType) h = _create(n, t, &guid);
        return h != 0 ? h : throw new Win32Exception(Marshal.GetLastSystemError(), $"could not create the adapter \"{name}\"");
    }

    /// <returns>The existing adapter of that name, or 0</returns>
    public static nint Open(string name)
    {
        fixed (char* n = name) return _open(n);
    }

    public static void Close(nint adapter) => _close(adapter);

    public static ulong Luid(nint adapter)
    {
        ulong luid;
        _getLuid(adapter, &luid);
        return luid;
    }

    /// <param name="config">A <c>WIREGUARD_INTERFACE</c> buffer from <see cref="WireGuardConfig"/></param>
    public static void SetConfig(nint adapter, byte[] config)
    {
        int ok;
        fixed (byte* c = config) ok = _setConfig(adapter, c, (uint)config.Length);
        if (ok == 0) throw new Win32Exception(Marshal.GetLastSystemError(), "the driver refused the tunnel config");
    }

    public static void SetUp(nint adapter, bool up)
    {
        // WIREGUARD_ADAPTER_STATE_DOWN = 0, _UP = 1
        if (_setState(adapter, up ? 1 : 0) == 0)
            throw new Win32Exception(Marshal.GetLastSystemError(), up ? "could not bring the adapter up" : "could not bring the adapter down");
    }

    /// <param name="size">From <see cref="ConfigSize(int, int)"/>, which leaves room for the driver's whole answer</param>
    public static byte[] GetConfig(nint adapter, int size)
    {
        var buf = new byte[size];
        var bytes = (uint)size;
        int ok;
        fixed (byte* c = buf) ok = _getConfig(adapter, c, &bytes);
        if (ok == 0) throw new Win32Exception(Marshal.GetLastSystemError(), "could not read the tunnel config");
        return buf;
    }
}

/// <summary>IP Helper's unicast and forward rows, written by offset</summary>
public static unsafe partial class IpHelper
{
    /// <summary>
    /// The offsets follow the native row layout. Changing one without the struct layout corrupts
    /// the row passed to IP Helper.
    /// </summary>
    public const int UnicastRowSize = 80; // address=0 LUID=32 lifetimes=52/56 prefix=60 DAD=64
    public const int UAddress = 0;
    public const int ULuid = 32;
    public const int UValidLifetime = 52;
    public const int UPreferredLifetime = 56;
    public const int UPrefixLen = 60;
    public const int UDadState = 64;

    public const int RouteRowSize = 104;      // LUID=0:8 prefix addr=12 +len=40 nexthop=44 ([proto:4]=88)
    public const int RLuid = 0;
    public const int RPrefix = 12;
    public const int RPrefixLen = 40;
    public const int RNextHop = 44;
    public const int RValidLifetime = 76;
    public const int RPreferredLifetime = 80;
    public const int RMetric = 84;
    public const int RProtocol = 88;

    /// <param name="row">A unicast row (<see cref="UnicastRowSize"/>): address, LUID, prefix length</param>
    [LibraryImport("iphlpapi.dll")] private static partial void InitializeUnicastIpAddressEntry(byte* row);
    [LibraryImport("iphlpapi.dll")] private static partial int CreateUnicastIpAddressEntry(byte* row);
    [LibraryImport("iphlpapi.dll")] private static partial void InitializeIpForwardEntry(byte* row);
    /// <param name="row">A forward row (<see cref="RouteRowSize"/>): LUID, prefix,
    ///  onlink nexthop</param>
    [LibraryImport("iphlpapi.dll")] private static partial int CreateIpForwardEntry2(byte* row);
    [LibraryImport("iphlpapi.dll")] private static partial int DeleteIpForwardEntry2(byte* row);

    /// <summary>Give the adapter its tunnel address as a /32, preferred at once and for good. An address it already has is not an error.</summary>
    public static void AddAddress(ulong luid, IPAddress address)
    {
        var row = new byte[UnicastRowSize];
        fixed (byte* r = row) InitializeUnicastIpAddressEntry(r);
        WireGuardConfig.WriteSockaddrIn(row.AsSpan(UAddress), new(address, 0));
        BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(ULuid), luid);
        BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(UValidLifetime), uint.MaxValue);
        BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(UPreferredLifetime), uint.MaxValue);
        row[UPrefixLen] = 32;
        BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(UDadState), 4); // IpDadStatePreferred
        fixed (byte* r = row) Check(CreateUnicastIpAddressEntry(r), $"could not give the adapter the address {address}", allowExists: true);
    }

    /// <summary>A forward row with IP Helper's defaults filled in</summary>
    private static byte[] NewRouteRow()
    {
        var row = new byte[RouteRowSize];
        fixed (byte* r = row) InitializeIpForwardEntry(r);
        return row;
    }

    /// <summary>
    /// Add on-link routes over the adapter at the given metric, one IP Helper row per prefix. Routes that already exist are not an error.
    /// </summary>
    /// <returns>The number of prefixes handled, already-present ones included.</returns>
    public static unsafe int AddRoutes(ulong luid, IEnumerable<Prefix> prefixes, uint metric = 0)
    {
        var n = 0;
        foreach (var pre in prefixes)
        {
            var row = RouteRow(luid, pre);
            BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(RMetric), metric);
            // The pinned row is valid only inside this fixed statement, which covers the native
            // call.
            fixed (byte* r = row) Check(CreateIpForwardEntry2(r), $"could not add the route {pre}", allowExists: true);
            n++;
        }
        return n;
    }

    /// <summary>Remove exactly these routes; errors are ignored, since a route that's already gone is gone either way</summary>
    public static unsafe void DeleteRoutes(ulong luid, IEnumerable<Prefix> prefixes)
    {
        foreach (var pre in prefixes)
        {
            var row = RouteRow(luid, pre);
            // The return code is dropped on purpose: a missing route is fine here.
            fixed (byte* r = row) DeleteIpForwardEntry2(r);
        }
    }

    /// <summary>An initialized forward row for this adapter and prefix, with an on-link next hop</summary>
    private static byte[] RouteRow(ulong luid, Prefix pre)
    {
        var row = NewRouteRow();
        BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(RLuid), luid);
        // Port 0, because only the address part of the sockaddr matters for a prefix.
        WireGuardConfig.WriteSockaddrIn(row.AsSpan(RPrefix), new(pre.Address, 0));
        row[RPrefixLen] = pre.Cidr;
        WireGuardConfig.WriteSockaddrIn(row.AsSpan(RNextHop), new(IPAddress.Any, 0));
        BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(RProtocol), 3); // MIB_IPPROTO_NETMGMT
        return row;
    }

    private static void Check(int err, string what, bool allowExists)
    {
        // 5010 is accepted only when allowExists is set, so an existing route counts as success in
        // AddRoutes.
        if (err == 0 || (allowExists && err == 5010 /*ERROR_OBJECT_ALREADY_EXISTS*/)) return;
        throw new Win32Exception(err, what);
    }
}

/// <summary>
/// An IPv4 address and its prefix length, with the range math on top.
/// </summary>
/// <param name="Address">IPv4 only</param>
/// <param name="Cidr">0-32</param>
public readonly record struct Prefix(IPAddress Address, byte Cidr)
{
    public static Prefix Parse(string s)
    {
        var i = s.IndexOf('/');
        var a = IPAddress.Parse(i < 0 ? s.Trim() : s[..i].Trim());
        if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) throw new FormatException("IPv4 only: " + s);
        // With no slash the prefix is a single host (/32). A length that isn't a byte throws from
        // byte.Parse, and one above 32 throws below.
        var c = i < 0 ? (byte)32 : byte.Parse(s[(i + 1)..].Trim());
        if (c > 32) throw new FormatException("bad prefix length: " + s);
        return new(a, c);
    }

    public override string ToString() => $"{Address}/{Cidr}";

    public uint Start => PrefixMath.ToUInt(Address) & PrefixMath.Mask(Cidr);
    public uint End => Start | ~PrefixMath.Mask(Cidr);

    /// <summary>
    /// Comparing the masked address with Start ignores any host bits that Address carries.
    /// </summary>
    public bool Contains(uint ip) => (ip & PrefixMath.Mask(Cidr)) == Start;
    public bool Contains(IPAddress ip) => Contains(PrefixMath.ToUInt(ip));
}

public static class PrefixMath
{
    /// <param name="ip">The four IPv4 octets, in order</param>
    public static uint ToUInt(IPAddress ip)
    {
        Span<byte> b = stackalloc byte[4];
        ip.TryWriteBytes(b, out _);
        // Big-endian: the first octet is the high byte, so numeric order matches address order.
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    public static IPAddress FromUInt(uint n) => new([(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n]);

    /// <returns>Prefix/address mask for <c>cidr</c>: <c>1</c> over the leading <c>cidr</c> bits</returns>
    /// <remarks>cidr=0 is handled apart: shift counts wrap at 32, so uint.MaxValue &lt;&lt; 32 would be all ones, not 0.</remarks>
    public static uint Mask(int cidr) => cidr == 0 ? 0 : uint.MaxValue << (32 - cidr);
    /// <summary>Carve the given addresses, as <c>/32</c>s, out of the prefixes; non-IPv4 addresses are ignored</summary>
    /// <remarks>
    /// Each address is carved out of whichever prefix contains it: the covering prefix is replaced by the sibling blocks that together
    /// equal it minus that /32. An address outside every prefix leaves the prefix set alone.
    /// </remarks>
    /// <returns>Disjoint prefixes that together cover exactly <paramref name="prefixes"/> minus the <paramref name="addresses"/>, ordered by carve</returns>
    public static List<Prefix> Exclude(IEnumerable<Prefix> prefixes, IEnumerable<IPAddress> addresses)
    {
        var set = prefixes.ToList();
        // Duplicate addresses are carved only once. IPv6 endpoints are skipped, since the prefixes
        // are IPv4 only.
        foreach (var addr in addresses.Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Distinct())
        {
            var ip = ToUInt(addr);
            // An address outside every prefix leaves the set untouched and allocates nothing.
            if (!set.Any(p => p.Contains(ip))) continue;
            var next = new List<Prefix>(set.Count + 32);
            foreach (var p in set)
            {
                if (!p.Contains(ip)) { next.Add(p); continue; }
                for (var c = p.Cidr + 1; c <= 32; c++)
                    next.Add(new(FromUInt((ip & Mask(c)) ^ (1u << (32 - c))), (byte)c));
            }
            set = next;
        }
        return set;
    }
}
