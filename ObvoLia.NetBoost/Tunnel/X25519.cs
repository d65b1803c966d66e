using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace ObvoLia.NetBoost.Tunnel;

/// <summary>
/// WireGuard's Curve25519 keys: 32 raw bytes, carried as base64. The curve itself is BouncyCastle's.
/// </summary>
public static class X25519
{
    public static byte[] NewPrivateKey() => new X25519PrivateKeyParameters(new SecureRandom()).GetEncoded();

    public static byte[] PublicKey(byte[] privateKey) => new X25519PrivateKeyParameters(privateKey).GeneratePublicKey().GetEncoded();

    public static byte[] FromBase64(string key) => Convert.FromBase64String(key);

    public static string ToBase64(byte[] key) => Convert.ToBase64String(key);
}
