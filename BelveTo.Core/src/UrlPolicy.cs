/*
 * Decides which download addresses are acceptable: they must be absolute, carry no user info and
 * use HTTPS, with plain HTTP allowed only to loopback on a policy built with that switch.
 * TryResolve resolves a possibly relative address against a base and reports any refusal as text.
 * Resolve turns that refusal into a PackageRejected.
 */
namespace BelveTo.Core;

/// <summary>
/// Where a package may come from.
/// </summary>
public sealed class UrlPolicy {
    private readonly bool _loopbackHttp;

    private UrlPolicy(bool loopbackHttp) {
        _loopbackHttp = loopbackHttp;
    }

    /// <summary>
    /// What the shell is wired to: HTTPS and nothing else.
    /// </summary>
    public static readonly UrlPolicy HttpsOnly = new(loopbackHttp: false);

    /// <summary>
    /// For development and for runs against a server on this machine: HTTPS, or plain HTTP to
    /// loopback.
    /// </summary>
    public static readonly UrlPolicy HttpsOrLoopback = new(loopbackHttp: true);

    /// <summary>
    /// HttpsOnly is built with the loopback switch off, so through it even an http address to the
    /// local machine is refused.
    /// </summary>
    public bool Allows(Uri u) =>
        u.IsAbsoluteUri
        && u.UserInfo.Length == 0 // https://local@host
        && (u.Scheme == Uri.UriSchemeHttps
            || (_loopbackHttp && u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));

    /// <summary>
    /// Resolves <paramref name="url"/> against <paramref name="baseUrl"/> and
    /// refuses anything that isn't HTTPS. Returns false, and a reason a person
    /// can read, rather than throwing — which of these URLs is refused is
    /// something the suite checks in bulk, and an exception per case is noise.
    /// </summary>
    public bool TryResolve(Uri baseUrl, string? url, out Uri full, out string why) {
        full = null!;
        why = null!;
        if (string.IsNullOrWhiteSpace(url)) {
            why = "the address is missing";
            return false;
        }
        // A relative address lands under the base and an absolute one replaces it, so an http
        // address is refused even when the base is HTTPS.
        if (!Uri.TryCreate(baseUrl, url, out var resolved)) {
            why = $"\"{url}\" isn't an address";
            return false;
        }
        if (Allows(resolved)) {
            full = resolved;
            return true;
        }
        why = $"\"{resolved}\" isn't HTTPS";
        return false;
    }

    /// <summary>The refusing form, for the places where there's no better answer.</summary>
    public Uri Resolve(Uri baseUrl, string? url) =>
        TryResolve(baseUrl, url, out var full, out var why)
            ? full
            : throw new PackageRejected(Rejection.InsecureUrl, $"Refused: {why}.");
}
