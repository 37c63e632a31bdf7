/*
 * What the user chose, kept in settings.json and read back at every start. A missing file gives
 * these defaults: shortcuts in the Start menu, automatic checks on, the desktop question not yet
 * asked, and everything else empty, off or 0.
 */
namespace BelveTo.Core;

public sealed class HubSettings
{
    /// <summary>"stable" or "beta"; HubService turns anything else into "stable".</summary>
    public string? Channel { get; set; }
    public string? InstallRoot { get; set; }
    public string? BuildsFolder { get; set; }
    /// <summary>Kilobytes a second; 0 is no limit.</summary>
    public int BandwidthKB { get; set; }
    /// <summary>Where the catalog is fetched from, when not the built-in address.</summary>
    public string? BaseUrl { get; set; }
    public bool ThisPC { get; set; }
    public bool MenuShortcut { get; set; } = true;
    /// <summary>Null until the user has been asked.</summary>
    public bool? DesktopShortcut { get; set; }
    public bool AutoCheck { get; set; } = true;
    public bool ReduceMotion { get; set; }
    public string? CardShape { get; set; }
    /// <summary>x, y, width and height.</summary>
    public int[]? Window { get; set; }
    public bool Maximised { get; set; }
}
