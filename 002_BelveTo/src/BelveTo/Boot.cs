/*
 * Reads Godot user arguments as "--name=value" options or bare "--name" flags, adds the App node
 * once ready, and assembles the release trust settings, whose storage root "--home" can override.
 */
using System;
using System.Linq;
using Godot;
using BelveTo.Core;

namespace BelveTo;

/// <summary>
/// Composition root.
/// </summary>
public partial class Boot : Node
{
    public static string Arg(string name)
    {
        var a = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith($"--{name}="));
        // Skips "--", the name and "=", so name "home" with "--home=/data" yields "/data"; null
        // when no argument matches.
        return a?[(name.Length + 3)..];
    }

    /// <summary>
    /// Exact match only, so "--name=1" is not a flag.
    /// </summary>
    public static bool Flag(string name) =>
        OS.GetCmdlineUserArgs().Contains($"--{name}");

    public override void _Ready() => AddChild(new App { Name = "App" });
}

public sealed class Trust
{
    /// <summary>Public keys only.</summary>
    static readonly (string Version, string Key)[] Release =
    [
        ("2026a", "VXQ82zw/2GQb/B2LfsViRp0xIaCul6MPVP5MOcRSQLE="),
    ];

    public KeyRing Keys { get; private init; }

    /// <summary>HTTPS only.</summary>
    public UrlPolicy Urls { get; private init; }

    public Uri Base { get; private init; }

    public HubPaths Paths { get; private init; }

    public bool Development { get; private init; }

    public static Trust Load() => new()
    {
        Keys = new KeyRing(Release),
        Urls = UrlPolicy.HttpsOnly,
        Base = new Uri(ProjectSettings.GetSetting("hub/catalog/base_url").AsString()),
        Paths = new HubPaths(Boot.Arg("home") ?? HubPaths.LocalRoot),
    };
}
