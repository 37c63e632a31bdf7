/*
 * Lists the refusal reasons: SignedCatalog uses the catalog ones, and UrlPolicy's Resolve uses
 * InsecureUrl.
 */
namespace BelveTo.Core;

/// <summary>
/// Every way a catalog or a package can be refused.
/// </summary>
public enum Rejection {
    BadSignature,
    UnknownKey,
    Malformed,
    WrongChannel,
    TooNew,
    Replayed,
    InsecureUrl,
    WrongSize,
    WrongHash,
    UnsafePath,
    TooLarge,
    BadArchive,
    MissingExe,
}
