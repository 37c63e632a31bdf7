/*
 * Signs a catalog's serialized bytes with an Ed25519 key behind a fixed purpose prefix. On the
 * other side it checks a detached JSON signature over exactly those bytes before parsing them.
 * Sign and Open must prepend the same prefix, and Open keeps a strict order: size, signature file,
 * algorithm, key lookup and verification, and only then parsing, followed by checks on key id,
 * format, channel and serial. Every refusal comes out as a CatalogRejected that carries a
 * Rejection value and a message meant for the user.
 */
using System.Text;
using System.Text.Json;

namespace BelveTo.Core;

/// <summary>
/// What stands between the user and a catalog someone else wrote.
///
/// The catalog travels as raw bytes and the signature next to it, and
/// <see cref="Open"/> takes the bytes — never a parsed object. Re-serializing
/// would change them and invalidate the signature, and a caller with a parsed
/// object has thrown away the question "is this mine".
///
/// A marketplace that can be rewritten by anyone who changes the web server is
/// not a marketplace.
/// </summary>
public static class SignedCatalog {
    /// <summary>
    /// Both sides put this in front of the catalog bytes, so any change here makes every existing
    /// signature fail to verify.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.ASCII.GetBytes("belveto catalog v1\n");

    public const int MaxBytes = 8 * 1024 * 1024;

    private sealed class SignatureFile {
        public string? Algorithm { get; set; }
        public string? KeyId { get; set; }
        public string? Signature { get; set; }
    }

    private static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>For the person running the registry. Sets the key id, then signs.</summary>
    public static (byte[] Catalog, byte[] Signature) Sign(Catalog catalog, string keyId, byte[] secret) {
        // This changes the caller's catalog object, which puts the key id inside the signed bytes
        // so Open can compare it with the signature file's.
        catalog.KeyId = keyId;
        var bytes = catalog.ToBytes();
        var signature = new SignatureFile {
            Algorithm = "ed25519",
            KeyId = keyId,
            Signature = Convert.ToBase64String(Ed25519Keys.Sign(secret, Purpose.Concat(bytes).ToArray()))
        };
        return (bytes, JsonSerializer.SerializeToUtf8Bytes(signature, Json));
    }

    /// <summary>
    /// Verifies the bytes, then parses them. Every way that goes wrong is a
    /// <see cref="CatalogRejected"/> with a message already written —
    /// "signature mismatch" is never what anyone reads.
    /// </summary>
    public static Catalog Open(byte[] catalog, byte[] signature, KeyRing keys,
                               string channel, long minSerial = 0) {
        // Cheap, and untrusted bytes aren't an invitation for unbounded work.
        if (catalog is null || catalog.Length == 0 || catalog.Length > MaxBytes)
            throw new CatalogRejected(Rejection.Malformed, "The catalog has an impossible size.");

        SignatureFile? file;
        byte[] sig;
        try {
            // A null signature becomes an empty array, which fails to deserialize and lands in the
            // catch below as BadSignature. A literal JSON null gives a null file and an empty
            // signature, which the algorithm check then refuses.
            file = JsonSerializer.Deserialize<SignatureFile>(signature ?? [], Json);
            sig = Convert.FromBase64String(file?.Signature ?? "");
        } catch (Exception ex) when (ex is JsonException or FormatException) {
            throw new CatalogRejected(Rejection.BadSignature, "The catalog's signature can't be read.", ex);
        }
        if (file?.Algorithm != "ed25519")
            throw new CatalogRejected(Rejection.BadSignature,
                "The catalog isn't signed in a way BelveTo knows.");

        var key = keys.Find(file.KeyId)
                  ?? throw new CatalogRejected(Rejection.UnknownKey,
                      "The catalog is signed with a key BelveTo doesn't know. A newer build may be needed.");

        // Verification runs on the raw bytes before any parsing, so catalog JSON is only read once
        // the signature has matched.
        if (!Ed25519Keys.Verify(key, Purpose.Concat(catalog).ToArray(), sig))
            throw new CatalogRejected(Rejection.BadSignature,
                "The catalog's signature doesn't match. It wasn't made by BelveTo, or it was changed on the way.");

        Catalog parsed;
        try {
            parsed = Catalog.FromBytes(catalog);
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException) {
            throw new CatalogRejected(Rejection.Malformed, "The catalog can't be read.", ex);
        }

        // The key id in the signature file isn't covered by the signature, so it only counts once
        // the signed catalog names the same one.
        if (parsed.KeyId != file.KeyId)
            throw new CatalogRejected(Rejection.BadSignature,
                "The catalog and its signature name different keys.");
        if (parsed.Format > 1)
            throw new CatalogRejected(Rejection.TooNew,
                "The catalog needs a newer BelveTo.");
        if (parsed.Channel != channel)
            throw new CatalogRejected(Rejection.WrongChannel,
                $"This is the {parsed.Channel} catalog, not the {channel} one.");
        // Equal serials pass: with minSerial 42, a catalog at 42 opens and one at 41 is refused as
        // Replayed.
        if (parsed.Serial < minSerial)
            throw new CatalogRejected(Rejection.Replayed,
                "The catalog is older than the one BelveTo already has.");

        return parsed;
    }
}
