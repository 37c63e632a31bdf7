/*
 * What the core tests share: a data root outside the temp folder (Runner refuses programs under it),
 * zip packages whose app.exe is a tiny shell script, a catalog signed with the development key and
 * served by the stand-in catalog server on a free port, and HubServices over that root, with
 * Start-menu shortcuts off (they need COM, which Linux lacks) and shortcut folders of its own.
 */
global using Xunit;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BelveTo.Stubs;

namespace BelveTo.Core.Tests;

sealed class Fix : IDisposable
{
    public static KeyRing Keys => new(("dev", "WuOhIadkkAp8aSTLZbA4nCXASowDQP7kvZWJmBfomok="));
    public readonly string Root = Path.Combine(AppContext.BaseDirectory, "runs", Guid.NewGuid().ToString("N"));
    public string Site => Path.Combine(Root, "site");
    public readonly ConcurrentQueue<string> Log = new();
    private readonly List<HubService> _hubs = [];
    private HttpListener? _server;

    public Fix()
    {
        Directory.CreateDirectory(Site);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Json.Write(new HubPaths(Root).Settings, new HubSettings { BaseUrl = $"http://127.0.0.1:{port}/", MenuShortcut = false });
        _server = CatalogServer.Serve(Site, port);
    }

    public void StopServer() { _server?.Close(); _server = null; }

    public HubService Open()
    {
        var hub = new HubService(new HubPaths(Root), Keys, UrlPolicy.HttpsOrLoopback, new Uri("https://catalog.example/"),
            Log.Enqueue, new Shortcuts(Path.Combine(Root, "menu"), Path.Combine(Root, "desktop")), "1.0");
        _hubs.Add(hub);
        return hub;
    }

    public static byte[] Zip(params (string Name, byte[] Data)[] files)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, data) in files)
                using (var s = zip.CreateEntry(name, CompressionLevel.NoCompression).Open()) s.Write(data);
        return ms.ToArray();
    }

    /// <summary>A served package: app.exe exits with <paramref name="exit"/>; data.bin holds noise.</summary>
    public PackageRef Pack(string id, string version, int exit = 0, int data = 100)
    {
        var noise = new byte[data];
        new Random(data).NextBytes(noise);
        var files = new[] { ("app.exe", Encoding.ASCII.GetBytes($"#!/bin/sh\nexit {exit}\n")), ("data.bin", noise) };
        var zip = Zip(files);
        var name = $"{id}-{version}.zip";
        File.WriteAllBytes(Path.Combine(Site, name), zip);
        return new() { Url = name, Sha256 = Package.HashBytes(zip), Size = zip.Length, InstalledSize = files.Sum(f => f.Item2.Length), Exe = "app.exe" };
    }

    public static CatalogApp App(string id, string version, PackageRef? p) =>
        new() { Id = id, Name = "App " + id, Tagline = "A test app.", Category = "games", Version = version, Package = p };

    public void Publish(long serial, params CatalogApp[] apps) => Publish(serial, "stable", apps);

    public void Publish(long serial, string channel, params CatalogApp[] apps)
    {
        File.WriteAllBytes(Path.Combine(Site, "catalog.json"),
            new Catalog { Channel = channel, Serial = serial, Issued = DateTime.UtcNow, Apps = [.. apps] }.ToBytes());
        CatalogServer.Sign(Site);
    }

    /// <summary>Publishes each app at its version, opens a hub, checks the catalog and installs them all.</summary>
    public async Task<HubService> Installed(params (string Id, int Exit)[] apps)
    {
        Publish(1, [.. apps.Select(a => App(a.Id, "1.0.0", Pack(a.Id, "1.0.0", a.Exit)))]);
        var hub = Open();
        await hub.Refresh();
        foreach (var (id, _) in apps)
        {
            hub.Install(hub.Catalog.Find(id)!);
            Assert.Equal(JobState.Done, await Wait(hub, id));
        }
        return hub;
    }

    public async Task<JobState> Wait(HubService hub, string id)
    {
        await Until(() => hub.Queue.Find(id)?.State is JobState.Done or JobState.Failed);
        return hub.Queue.Find(id)!.State;
    }

    public Task Until(Func<bool> ok) => Poll(ok, 30, Log);

    public static async Task Poll(Func<bool> ok, int seconds, IEnumerable<string>? log = null)
    {
        for (var t = System.Diagnostics.Stopwatch.StartNew(); !ok(); await Task.Delay(5))
            if (t.Elapsed.TotalSeconds > seconds) Assert.Fail("Timed out. Log:\n" + string.Join("\n", log ?? []));
    }

    /// <summary>Linux starts a file only with its execute bit, which a zip doesn't carry.</summary>
    public static void Executable(string exe)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static Task<(string Id, int Code)> Closed(HubService hub)
    {
        var done = new TaskCompletionSource<(string, int)>();
        hub.Runner.Closed += (id, code, _) => done.TrySetResult((id, code));
        return done.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>The bytes with one piece of text replaced, so the JSON stays well formed.</summary>
    public static byte[] Edit(byte[] bytes, string from, string to) =>
        Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace(from, to));

    public void Dispose()
    {
        foreach (var hub in _hubs) hub.Dispose();
        StopServer();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
