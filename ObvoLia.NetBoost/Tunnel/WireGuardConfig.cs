using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace ObvoLia.NetBoost.Tunnel;

/// <summary>One WireGuard peer's settings. A client has one peer (the relay); a relay has many.</summary>
public sealed record PeerConfig(byte[] PublicKey, IPEndPoint Endpoint, IReadOnlyList<Prefix> AllowedIps, ushort KeepaliveSeconds = 25);

/// <summary>A tunnel's full settings. Client: Peers = {relay}. Relay: Peers = [wg clients].</summary>
public sealed record TunnelConfig(byte[] PrivateKey, IPAddress Address, IReadOnlyList<PeerConfig> Peers, int Mtu = 1420)
{
	/// <summary>A one-peer config (client↔relay), kept for the earlier API.</summary>
	public TunnelConfig(byte[] privateKey, IPAddress address, byte[] relayPublicKey, IPEndPoint relayEndpoint, IReadOnlyList<Prefix> allowedIps, ushort keepaliveSeconds = 25, int mtu = 1420)
		: this(privateKey, address, new[] { new PeerConfig(relayPublicKey, relayEndpoint, allowedIps, keepaliveSeconds) }, mtu) { }

	/// <summary>The union of every peer's AllowedIps (in winipcfg it belongs to the INTERFACE).</summary>
	public IReadOnlyList<Prefix> AllowedIps => Peers.SelectMany(p => p.AllowedIps).Distinct().ToList();
	/// <summary>The first peer's endpoint, the key of the selective route's provider (on a relay the peers are wg clients, and a route key means nothing).</summary>
	public IPEndPoint RelayEndpoint => Peers[0].Endpoint;
}

public static class WireGuardConfig
{
	/// <summary>
	/// These sizes and offsets must match the driver's structs byte for byte. A wrong value shifts
	/// every field that follows it.
	/// </summary>
	public const int InterfaceSize = 80;   // sizeof(WIREGUARD_INTERFACE)
	public const int PeerSize = 136;       // sizeof(WIREGUARD_PEER)
	public const int AllowedIpSize = 24;   // sizeof(WIREGUARD_ALLOWED_IP)
	public const uint HasPrivateKey = 1 << 1;
	public const uint ReplacePeers = 1 << 3;
	public const uint PeerHasPublicKey = 1 << 0;
	public const uint PeerHasKeepalive = 1 << 2;
	public const uint PeerHasEndpoint = 1 << 3;
	public const uint PeerReplaceAllowedIps = 1 << 5;
	public const uint PeerRemove = 1 << 6;
	public const uint PeerSet = PeerHasPublicKey | PeerHasEndpoint | PeerHasKeepalive | PeerReplaceAllowedIps;

	// offsets in WIREGUARD_INTERFACE
	public const int IfFlags = 0, IfListenPort = 4, IfPrivateKey = 6, IfPublicKey = 38, IfPeersCount = 72;
	// offsets in WIREGUARD_PEER
	public const int PFlags = 0, PPublicKey = 8, PPresharedKey = 40, PKeepalive = 72, PEndpoint = 76, PTxBytes = 104, PRxBytes = 112, PLastHandshake = 120, PAllowedCount = 128;

	/// <summary>The full setup: replace_peers + the private key + set/update each peer.</summary>
	public static byte[] Build(TunnelConfig c) => Write(ReplacePeers | HasPrivateKey, c.PrivateKey, c.Peers.Select(p => (p, PeerSet)).ToList());

	/// <summary>An update: sets the peers <paramref name="set"/> and removes <paramref name="remove"/> (by key).</summary>
	public static byte[] BuildUpdate(IReadOnlyList<PeerConfig> set, IEnumerable<byte[]> remove)
		=> Write(0, null, set.Select(p => (p, PeerSet)).Concat(remove.Select(k => (new PeerConfig(k, new IPEndPoint(IPAddress.Any, 0), Array.Empty<Prefix>()), PeerRemove | PeerHasPublicKey))).ToList());

	/// <summary>
	/// The order of entries in the peers list is the order of the peer records in the buffer. The
	/// peer count written at offset 72 must match the number of records that follow.
	/// </summary>
	private static byte[] Write(uint interfaceFlags, byte[]? privateKey, IReadOnlyList<(PeerConfig peer, uint flags)> peers)
	{
		// The buffer is sized exactly for the interface header, every peer header and all of their
		// allowed-IP entries. For example, one peer with 3 prefixes takes 80 + 136 + 72 = 288
		// bytes. The buffer starts zeroed, so any field not written stays 0.
		byte[] buf = new byte[InterfaceSize + peers.Sum(p => PeerSize + AllowedIpSize * p.peer.AllowedIps.Count)];
		Span<byte> s = buf.AsSpan();
		BinaryPrimitives.WriteUInt32LittleEndian(s[IfFlags..], interfaceFlags);
		if (privateKey is not null)
		{
			privateKey.CopyTo(s[IfPrivateKey..]);
		}

		BinaryPrimitives.WriteUInt32LittleEndian(s[IfPeersCount..], (uint)peers.Count);
		int off = InterfaceSize;
		foreach (var (p, flags) in peers)
		{
			Span<byte> peerSpan = s[off..];
			BinaryPrimitives.WriteUInt32LittleEndian(peerSpan[PFlags..], flags);
			p.PublicKey.CopyTo(peerSpan[PPublicKey..]);
			// Peers being removed carry only the key flag, so their keepalive and endpoint fields
			// stay zero.
			if ((flags & PeerHasKeepalive) != 0)
			{
				BinaryPrimitives.WriteUInt16LittleEndian(peerSpan[PKeepalive..], p.KeepaliveSeconds);
			}

			if ((flags & PeerHasEndpoint) != 0)
			{
				WriteSockaddrIn(peerSpan[PEndpoint..], p.Endpoint);
			}

			BinaryPrimitives.WriteUInt32LittleEndian(peerSpan[PAllowedCount..], (uint)p.AllowedIps.Count);
			// The allowed-IP entries start right after their peer's header, so the offset has to
			// move past the header first.
			off += PeerSize;
			foreach (var prefix in p.AllowedIps)
			{
				Span<byte> a = s[off..];
				// Each prefix is written as IPv4 with family 2. An IPv6 address needs 16 bytes and
				// would fill the family slot at offset 16 with its own bytes.
				prefix.Address.TryWriteBytes(a, out _);
				BinaryPrimitives.WriteUInt16LittleEndian(a[16..], 2); // AF_INET
				a[18] = prefix.Cidr;
				off += AllowedIpSize;
			}
		}

		return buf;
	}

	/// <summary><c>sockaddr_in</c>: AF_INET, the port big-endian, the address as it is.</summary>
	public static void WriteSockaddrIn(Span<byte> dst, IPEndPoint ep)
	{
		// Only IPv4 endpoints are accepted, because the layout written here is a sockaddr_in.
		if (ep.AddressFamily != AddressFamily.InterNetwork)
		{
			throw new ArgumentException("IPv4 endpoints only");
		}

		BinaryPrimitives.WriteUInt16LittleEndian(dst, 2); // AF_INET
		// The port is written big-endian, in network order, while the family field is
		// little-endian like the rest of the struct.
		BinaryPrimitives.WriteUInt16BigEndian(dst[2..], (ushort)ep.Port);
		ep.Address.TryWriteBytes(dst[4..], out _);
	}

	public readonly record struct PeerStats(ulong TxBytes, ulong RxBytes, DateTime? LastHandshakeUtc);

	public sealed record PeerState(byte[] PublicKey, PeerStats Stats);

	/// <summary>Stats of ALL peers (key + tx/rx + handshake), for separate per-client counters on a relay.</summary>
	public static List<PeerState> ReadPeers(ReadOnlySpan<byte> config)
	{
		var result = new List<PeerState>();
		if (config.Length < InterfaceSize)
		{
			return result;
		}

		uint count = BinaryPrimitives.ReadUInt32LittleEndian(config[IfPeersCount..]);
		int off = InterfaceSize;
		// Stops once the next fixed peer header no longer fits, so a truncated buffer yields the
		// peers read so far. The allowed-IP entries after a header are skipped by count, not
		// bounds-checked.
		for (uint i = 0; i < count && off + PeerSize <= config.Length; i++)
		{
			ReadOnlySpan<byte> p = config[off..];
			ulong handshake = BinaryPrimitives.ReadUInt64LittleEndian(p[PLastHandshake..]);
			result.Add(new PeerState(p.Slice(PPublicKey, 32).ToArray(), new PeerStats(
				BinaryPrimitives.ReadUInt64LittleEndian(p[PTxBytes..]),
				BinaryPrimitives.ReadUInt64LittleEndian(p[PRxBytes..]),
				handshake == 0 ? null : DateTime.FromFileTimeUtc((long)handshake))));
			// Each peer header is followed by its allowed-IP entries. For example, a peer with 2
			// entries advances the offset by 136 + 2*24 = 184 bytes.
			off += PeerSize + AllowedIpSize * (int)BinaryPrimitives.ReadUInt32LittleEndian(p[PAllowedCount..]);
		}

		return result;
	}

	/// <summary>Stats of the first peer (a client's tunnel has only one).</summary>
	public static PeerStats? ReadFirstPeer(ReadOnlySpan<byte> config) => ReadPeers(config) is [{ } p, ..] ? p.Stats : null;

	/// <summary>Stats summed over all clients (for the status window).</summary>
	public static PeerStats? Total(IReadOnlyList<PeerState> peers) => peers.Count == 0
		? null
		: new PeerStats((ulong)peers.Sum(p => (decimal)p.Stats.TxBytes), (ulong)peers.Sum(p => (decimal)p.Stats.RxBytes), peers.Max(p => p.Stats.LastHandshakeUtc));
}
