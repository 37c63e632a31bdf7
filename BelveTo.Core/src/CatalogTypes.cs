/*
 * The catalog as it travels: the whole list (Catalog) and the small records its apps carry —
 * pictures, store links, the package, changelog entries, where to look for a copy installed
 * elsewhere, and categories. ToBytes gives the exact bytes that are signed; FromBytes reads them
 * back and fills every list a catalog may leave out or set to null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveTo.Core;

/// <summary>Everything one channel offers, as signed.</summary>
public sealed class Catalog
{
    /// <summary>Open refuses anything above 1.</summary>
    public int Format { get; set; } = 1;
    public string? KeyId { get; set; }
    public string? Channel { get; set; }
    public long Serial { get; set; }
    /// <summary>When it was written, in UTC.</summary>
    public DateTime Issued { get; set; }
    public List<CatalogCategory> Categories { get; set; } = [];
    public List<string> Featured { get; set; } = [];
    public List<CatalogApp> Apps { get; set; } = [];

    public CatalogApp? Find(string id) => Apps.Find(a => a.Id == id);

    /// <summary>camelCase UTF-8 JSON, the same bytes for the same catalog.</summary>
    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Json.Options);

    /// <summary>
    /// Throws JsonException for anything that isn't a catalog, a literal null included. Null apps
    /// are dropped and every list is filled, so no reader has to check.
    /// </summary>
    public static Catalog FromBytes(byte[] bytes)
    {
        var c = JsonSerializer.Deserialize<Catalog>(bytes, Json.Options) ?? throw new JsonException("The catalog is null.");
        c.Apps = [.. (c.Apps ?? []).Where(a => a is not null)];
        c.Categories ??= [];
        c.Featured ??= [];
        foreach (var a in c.Apps) a.FillGaps();
        return c;
    }
}

/// <summary>A picture or clip, named by its hash and exact size.</summary>
public sealed class MediaRef
{
    public string? Url { get; set; }
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    /// <summary>"image" or "video".</summary>
    public string Kind { get; set; } = "image";
    /// <summary>A file on this PC; only LocalBuilds sets it, and a catalog can never name one.</summary>
    [JsonIgnore]
    public string? Local { get; set; }
}

/// <summary>Where an app sold elsewhere can be had. Each is an https address or null.</summary>
public sealed class StoreLinks
{
    public string? Steam { get; set; }
    public string? Itch { get; set; }
    public string? Website { get; set; }
}

/// <summary>The zip to download: its address, exact size and hash, what it unpacks to, and its program.</summary>
public sealed class PackageRef
{
    public string? Url { get; set; }
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public long InstalledSize { get; set; }
    /// <summary>The program's path inside the zip.</summary>
    public string Exe { get; set; } = "";
}

public sealed class ChangelogEntry
{
    public string? Version { get; set; }
    public DateTime Date { get; set; }
    public List<string> Notes { get; set; } = [];
}

/// <summary>Where a copy installed without BelveTo may be found: %ROOT%/ paths and uninstall key names.</summary>
public sealed class DetectHints
{
    public List<string> Paths { get; set; } = [];
    public List<string> UninstallKeys { get; set; } = [];
}

public sealed class CatalogCategory
{
    public string? Id { get; set; }
    public string? Name { get; set; }
}
