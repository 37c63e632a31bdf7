/*
 * Parses and orders semantic version strings. TryParse accepts only major.minor.patch, with an
 * optional pre-release and build metadata that is ignored. CompareTo orders by the three numbers
 * and then by the pre-release, and IsNewer combines both to compare two strings.
 */
using System.Text.RegularExpressions;

namespace BelveTo.Core;

/// <summary>
/// SemVer 2.0.0 to spec: pre-release ordering, numeric vs text identifiers.
/// </summary>
public sealed partial class SemVer : IComparable<SemVer>
{
    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string Pre { get; }

    private SemVer(int major, int minor, int patch, string pre) => (Major, Minor, Patch, Pre) = (major, minor, patch, pre);

    /// <summary>
    /// Each number is 0 or up to nine digits with no leading zero, so int.Parse never overflows.
    /// Group 4 captures the pre-release, and \z forbids even a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^(0|[1-9]\d{0,8})\.(0|[1-9]\d{0,8})\.(0|[1-9]\d{0,8})(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z.-]+)?\z")]
    private static partial Regex Shape();

    /// <summary>Accepts "1.4.2" and "1.4.2-beta.3"; build metadata is tolerated.</summary>
    public static bool TryParse(string? text, out SemVer? version)
    {
        version = null;
        var m = Shape().Match(text ?? "");
        if (!m.Success) return false;
        // An absent pre-release group yields an empty string, so Pre is never null. Build metadata
        // is not kept, so 1.0.0+a and 1.0.0+b compare equal.
        version = new SemVer(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), m.Groups[4].Value);
        return true;
    }

    /// <summary>
    /// False when a does not parse. When a parses but b does not, a counts as newer.
    /// </summary>
    public static bool IsNewer(string a, string b) => TryParse(a, out var x) && (!TryParse(b, out var y) || x!.CompareTo(y) > 0);

    public int CompareTo(SemVer? other)
    {
        if (other is null) return 1;
        var c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;
        if (Pre == other.Pre) return 0;
        if (Pre.Length == 0) return 1; // a release outranks its own pre-releases
        if (other.Pre.Length == 0) return -1;
        var a = Pre.Split('.');
        var b = other.Pre.Split('.');
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var an = ulong.TryParse(a[i], out var av);
            var bn = ulong.TryParse(b[i], out var bv);
            // Identifiers that both parse as ulong compare as numbers, so beta.2 comes before
            // beta.11. A numeric identifier sorts before a text one, and two text identifiers
            // compare ordinally.
            c = an && bn ? av.CompareTo(bv) : an ? -1 : bn ? 1 : string.CompareOrdinal(a[i], b[i]); // spec §11.4
            if (c != 0) return c;
        }
        // For example, 1.0.0-alpha is lower than 1.0.0-alpha.1.
        return a.Length.CompareTo(b.Length); // the shorter, equal run is the lower of the two
    }

    /// <summary>
    /// Build metadata is not written back, since it was never kept.
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}{(Pre.Length > 0 ? "-" + Pre : "")}";
}
