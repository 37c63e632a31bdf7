/*
 * Reads Godot user arguments as "--name=value" options or bare "--name" flags, adds the App node
 * once ready, and assembles the release trust settings, whose storage root "--home" can override.
 * "--dev" adds the development key and lets plain http reach this machine, for the stand-in server.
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
        var arg = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith($"--{name}="));
        // Skips "--", the name and "=", so name "home" with "--home=/data" yields "/data"; null
        // when no argument matches.
        return arg?[(name.Length + 3)..];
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

    /// <summary>Trusted beside Release under "--dev" only; its secret belongs to the stand-in catalog server.</summary>
    static readonly (string Version, string Key) Dev = ("dev", "WuOhIadkkAp8aSTLZbA4nCXASowDQP7kvZWJmBfomok=");

    public KeyRing Keys { get; private init; }

    /// <summary>HTTPS only; under "--dev" also http to this machine.</summary>
    public UrlPolicy Urls { get; private init; }

    public Uri Base { get; private init; }

    public HubPaths Paths { get; private init; }

    public bool Development { get; private init; }

    public static Trust Load() => Load(Boot.Flag("dev"));

    static Trust Load(bool dev) => new()
    {
        Keys = new KeyRing(dev ? [.. Release, Dev] : Release),
        Urls = dev ? UrlPolicy.HttpsOrLoopback : UrlPolicy.HttpsOnly,
        Base = new Uri(ProjectSettings.GetSetting("hub/catalog/base_url").AsString()),
        Paths = new HubPaths(Boot.Arg("home") ?? HubPaths.LocalRoot),
        Development = dev,
    };
}
