/*
 * Declares the two exceptions that carry a reason (Rejection.cs lists the reasons) the PC gives for
 * refusing a catalog or a package. It also holds a ring of Ed25519 public keys looked up by id, plus key
 * creation, signing and checking through BouncyCastle's RFC 8032 code. KeyRing validates every key
 * when it is built, so Find only ever returns 32-byte keys whose shape Verify accepts.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;

namespace BelveTo.Core;

/// <summary>A catalog the PC refused, and why.</summary>
public sealed class CatalogRejected : Exception
{
    /// <summary>
    /// The reason as an enum value, so callers can branch on it rather than on message text.
    /// </summary>
    public Rejection Why { get; }

    public CatalogRejected(Rejection why, string message, Exception? inner = null) : base(message, inner) => Why = why;
}

/// <summary>A package or a name in it that the PC refused, and why.</summary>
public sealed class PackageRejected : Exception
{
    public Rejection Why { get; }

    public PackageRejected(Rejection why, string message, Exception? inner = null) : base(message, inner) => Why = why;
}

/// <summary>
/// This PC's copy of the hub's public keys. The catalog may name a key; this holds the
/// base64 of its 32 raw bytes, compiled into the executable — never placed where a folder
/// replacement could reach it. Several at once, so a key can be retired without stranding the PCs
/// that already have the next one.
/// </summary>
public sealed class KeyRing
{
    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.Ordinal);

    /// <summary>
    /// Each key must decode from base64 to exactly 32 bytes. Bad base64 throws FormatException, a
    /// wrong length throws ArgumentException, and a repeated id throws from Dictionary.Add, so a
    /// ring never holds two keys under one id.
    /// </summary>
    public KeyRing(params (string Id, string Base64)[] keys)
    {
        foreach (var (id, base64) in keys)
        {
            var raw = Convert.FromBase64String(base64);
            if (raw.Length != Ed25519Keys.KeySize) throw new ArgumentException($"Public key {id} has the wrong length.");
            _keys.Add(id, raw);
        }
    }
    /// <summary>
    /// Ids are compared ordinally, with case. A null or unknown id gives null, and a known id
    /// returns the ring's own array.
    /// </summary>
    public byte[]? Find(string? id) => id is null || !_keys.TryGetValue(id, out var k) ? null : k;
    public IEnumerable<string> Ids => _keys.Keys;
}

/// <summary>
/// Ed25519 through BouncyCastle: .NET 8 has no Ed25519 of its own.
/// </summary>
public static class Ed25519Keys
{
    /// <summary>
    /// Byte lengths of a raw Ed25519 public key and of its secret seed; SignatureSize below is the
    /// signature's length.
    /// </summary>
    public const int KeySize = 32;
    public const int SignatureSize = 64;

    public static (byte[] secret, byte[] publicKey) Create()
    {
        // The secret is 32 bytes from the cryptographic random generator, used as the Ed25519 seed
        // from which the public key is derived.
        var secret = RandomNumberGenerator.GetBytes(KeySize);
        return (secret, PublicOf(secret));
    }

    /// <summary>
    /// The same secret always yields the same 32-byte public key.
    /// </summary>
    public static byte[] PublicOf(byte[] secret)
    {
        var pub = new byte[KeySize];
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.GeneratePublicKey(secret, 0, pub, 0);
        return pub;
    }

    /// <summary>
    /// Signs the whole message, with no context and no prehash. Ed25519 signatures are
    /// deterministic, so the same secret and message always give the same 64 bytes.
    /// </summary>
    public static byte[] Sign(byte[] secret, byte[] message)
    {
        var sig = new byte[SignatureSize];
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Sign(secret, 0, message, 0, message.Length, sig, 0);
        return sig;
    }

    /// <summary>
    /// False on a forgery and on anything that is not even the right shape — the caller must
    /// never let either of those through unannounced.
    /// </summary>
    public static bool Verify(byte[] pub, byte[] message, byte[] signature) =>
        pub is { Length: KeySize } && signature is { Length: SignatureSize } &&
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, pub, 0, message, 0, message.Length);
}
