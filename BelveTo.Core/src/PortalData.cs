/*
 * Holds what the catalogue's source says about one app (AppFile) and about the catalogue as a
 * whole (HubFile), as settable properties. Lists start empty rather than null, and several fields
 * have defaults, so an entry that leaves a field out still has a value for it.
 */
namespace BelveTo.Core;

/// <summary>
/// What is written down about one app in the catalogue's source.
/// </summary>
public sealed class AppFile
{
    public string? Name { get; set; }
    public string? Tagline { get; set; }
    public string? Description { get; set; }
    public List<string> Features { get; set; } = [];
    public string? Category { get; set; }
    public List<string> Tags { get; set; } = [];
    /// <summary>
    /// Defaults to "free" when the entry does not say.
    /// </summary>
    public string Distribution { get; set; } = "free";
    public string Visibility { get; set; } = "stable";
    public string? Version { get; set; }
    public string? Released { get; set; }
    public bool ComingSoon { get; set; }
    public StoreLinks Links { get; set; } = new();
    /// <summary>
    /// Defaults to 100 when the entry gives no order.
    /// </summary>
    public int SortOrder { get; set; } = 100;
    public string? Requirements { get; set; }
    public string? UserData { get; set; }
    public DetectHints? Detect { get; set; }
    public string? Exe { get; set; }
    /// <summary>
    /// Has a default build number when the entry gives none.
    /// </summary>
    public int MinWindowsBuild { get; set; } = 17763;
    /// <summary>
    /// Include and Exclude start empty, never null.
    /// </summary>
    public List<string> Include { get; set; } = [];
    public List<string> Exclude { get; set; } = [];
    public string? BuildFolder { get; set; }
    public string? Icon { get; set; }
    public string? Cover { get; set; }
    public List<string> Colors { get; set; } = [];
    public List<string> Preview { get; set; } = [];
    public List<ChangelogEntry> Changelog { get; set; } = [];
}

public sealed class HubFile
{
    public string BaseUrl { get; set; } = "https://apps.example/hub/";
    public List<CatalogCategory> Categories { get; set; } = [];
    public List<string> Featured { get; set; } = [];
    public string? KeyId { get; set; }
    public string? Exports { get; set; }
}
