/*
 * Creates and decodes Ed25519 key pairs, exchanging both keys as base64 of their raw encoded
 * bytes, so the strings Generate returns can be passed straight back into ParsePrivate and
 * ParsePublic.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace MeldaRo.Infrastructure.Crypto;

/// <summary>
/// Ed25519 key helpers backed by BouncyCastle.
/// Public key is exposed as 32-byte raw base64 for client embedding.
/// </summary>
public static class Ed25519KeyHelper
{
    public static (string PrivateKeyBase64, string PublicKeyBase64) Generate()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var priv = (Ed25519PrivateKeyParameters)pair.Private;
        var pub = (Ed25519PublicKeyParameters)pair.Public;
        // GetEncoded returns the raw 32-byte key, so each base64 string is 44 characters long.
        var privBytes = priv.GetEncoded();
        var pubBytes = pub.GetEncoded();
        return (Convert.ToBase64String(privBytes), Convert.ToBase64String(pubBytes));
    }

    public static Ed25519PrivateKeyParameters ParsePrivate(string base64)
    {
        // Input that is not valid base64 throws a FormatException here, before any key is built.
        var bytes = Convert.FromBase64String(base64);
        return new Ed25519PrivateKeyParameters(bytes, 0);
    }

    public static Ed25519PublicKeyParameters ParsePublic(string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        return new Ed25519PublicKeyParameters(bytes, 0);
    }
}
