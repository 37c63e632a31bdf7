/*
 * Stand-in for the catalog's web server, which can't be had here. It signs catalog.json and
 * catalog-beta.json in a folder through SignedCatalog.Sign with the development key (the one
 * BelveTo trusts when started with --dev), writing the signed bytes back and the .sig beside them,
 * then serves the folder over plain http on 127.0.0.1, with Range requests, until stopped.
 *
 *   dotnet run --project stubs/CatalogServer -- DIR PORT     sign, then serve DIR on PORT
 *   dotnet run --project stubs/CatalogServer -- DIR sign     sign only
 */
using System.Net;
using BelveTo.Core;

namespace BelveTo.Stubs;

public static class CatalogServer
{
    /// <summary>The development key's secret. Its public half is compiled into Boot as "dev".</summary>
    public const string KeyId = "dev";
    public static readonly byte[] Secret = Convert.FromBase64String("3L/3Q/im7IlN5yPjNKX5CbymSDcxXBywcDpo4lVpkbc=");

    public static int Main(string[] args)
    {
        if (args.Length != 2 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: CatalogServer DIR PORT | CatalogServer DIR sign");
            return 2;
        }
        foreach (var signed in Sign(args[0])) Console.WriteLine("signed " + signed);
        if (args[1] == "sign") return 0;
        using var server = Serve(args[0], int.Parse(args[1]));
        Console.WriteLine($"serving {Path.GetFullPath(args[0])} on http://127.0.0.1:{args[1]}/");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Signs each catalog file in the folder in place. Returns the files it signed.</summary>
    public static List<string> Sign(string folder)
    {
        var done = new List<string>();
        foreach (var name in new[] { "catalog.json", "catalog-beta.json" })
        {
            var file = Path.Combine(folder, name);
            if (!File.Exists(file)) continue;
            var (bytes, signature) = SignedCatalog.Sign(Catalog.FromBytes(File.ReadAllBytes(file)), KeyId, Secret);
            File.WriteAllBytes(file, bytes);
            File.WriteAllBytes(file + ".sig", signature);
            done.Add(file);
        }
        return done;
    }

    /// <summary>Serves the folder on 127.0.0.1 until the listener is disposed.</summary>
    public static HttpListener Serve(string folder, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var root = Path.GetFullPath(folder);
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                _ = Task.Run(() => Answer(context, root));
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string root)
    {
        var res = context.Response;
        try
        {
            var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
            if (!path.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                res.StatusCode = 404;
                return;
            }
            using var file = File.OpenRead(path);
            long from = 0, to = file.Length - 1;
            // "bytes=N-" or "bytes=N-M": one range, which is all BelveTo asks for.
            if (context.Request.Headers["Range"] is { } range && range.StartsWith("bytes="))
            {
                var parts = range[6..].Split('-');
                from = long.Parse(parts[0]);
                if (parts[1].Length > 0) to = Math.Min(to, long.Parse(parts[1]));
                if (from > to)
                {
                    res.StatusCode = 416;
                    res.AddHeader("Content-Range", $"bytes */{file.Length}");
                    return;
                }
                res.StatusCode = 206;
                res.AddHeader("Content-Range", $"bytes {from}-{to}/{file.Length}");
            }
            res.AddHeader("Accept-Ranges", "bytes");
            res.ContentLength64 = to - from + 1;
            file.Position = from;
            var buf = new byte[64 * 1024];
            for (long left = to - from + 1; left > 0;)
            {
                var n = file.Read(buf, 0, (int)Math.Min(buf.Length, left));
                res.OutputStream.Write(buf, 0, n);
                left -= n;
            }
        }
        catch (Exception e) when (e is IOException or HttpListenerException or FormatException) { }
        finally
        {
            try { res.Close(); } catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
        }
    }
}
