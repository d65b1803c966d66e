/*
 * Builds a binary WireGuard config from a BoostStart through BoostEngine.TunnelConfigFrom and
 * WireGuardConfig.Build, then parses its peers back with ReadPeers. The opening check compares
 * X25519.PublicKey against a known key pair before the later steps depend on it. An update buffer
 * that both sets and removes peers is read back the same way.
 */
using System.Net;
using ObvoLia.NetBoost.Boost;
using ObvoLia.NetBoost.Tunnel;
using Xunit;

namespace ObvoLia.Tests.NetBoost;

public class WireGuardConfigTests
{
    [Fact]
    public void A_built_config_reads_its_peers_back()
    {
        // RFC 7748 §6.1: Alice's key pair.
        var priv = Convert.FromHexString("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
        Assert.Equal("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a", Convert.ToHexStringLower(X25519.PublicKey(priv)));

        // Only the relay's public key matters here, so a random private key is used.
        var relay = X25519.PublicKey(X25519.NewPrivateKey());
        var start = new BoostStart
        {
            PrivateKey = X25519.ToBase64(priv), Address = "10.66.66.7/32", RelayPublicKey = X25519.ToBase64(relay),
            Endpoint = "203.0.113.1:51820", Allowed = ["3.80.0.0/12", "18.204.0.0/14"],
        };
        var cfg = BoostEngine.TunnelConfigFrom(start);
        var buf = WireGuardConfig.Build(cfg);
        // The header, one peer, and its two prefixes plus the relay's inner /32.
        Assert.Equal(80 + 136 + 3 * 24, buf.Length);
        // The private key occupies 32 bytes starting at offset 6 of the header.
        Assert.Equal(priv, buf[6..38]);
        var peer = Assert.Single(WireGuardConfig.ReadPeers(buf));
        Assert.Equal(relay, peer.PublicKey);
        // A freshly built config reports zero for both counters and null for the third stat.
        Assert.Equal(new WireGuardConfig.PeerStats(0, 0, null), peer.Stats);

        // An update sets a second relay and removes the first, one peer record each.
        var second = new PeerConfig(X25519.PublicKey(X25519.NewPrivateKey()), new IPEndPoint(IPAddress.Parse("203.0.113.2"), 51820), [Prefix.Parse("3.80.0.0/12")]);
        // BuildUpdate takes the peers to set and the keys to remove. ReadPeers returns them in
        // that order, set peer first.
        var keys = WireGuardConfig.ReadPeers(WireGuardConfig.BuildUpdate([second], [relay])).Select(p => p.PublicKey);
        Assert.Equal([second.PublicKey, relay], keys);
    }
}
