/*
 * The PC's one HTTP client. Bytes reads a small answer whole, up to a limit, for the catalog, its
 * signature and pictures. Fetch downloads a package into its part file: a `.json` sidecar records
 * which package the part belongs to, so a later call carries on with an HTTP Range from the bytes
 * already there, and only for that same package. Every chunk draws from the shared BandwidthLimit,
 * progress is the bytes on disk, and the size and SHA-256 are checked before Fetch returns. A
 * server that stops answering ends in an IOException, never in a cancellation, which only the
 * caller's token may cause.
 */
using System.Net;
using System.Net.Http.Headers;

namespace BelveTo.Core;

public sealed class Web : IDisposable
{
    private readonly HttpClient _http;

    /// <summary>How long the server may stay silent before the request is given up.</summary>
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(30);

    public UrlPolicy Policy { get; }
    public BandwidthLimit Limit { get; } = new();
    public TimeSpan RetryDelay { get; } = TimeSpan.FromSeconds(1);

    /// <param name="version">The launcher's version, sent in the User-Agent.</param>
    public Web(UrlPolicy policy, string version)
    {
        Policy = policy;
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"BelveTo/{version}");
    }

    /// <summary>
    /// The whole body, refused with an IOException past <paramref name="max"/> bytes. With
    /// <paramref name="reject404"/> a 404 is an IOException naming the address; any other failed
    /// answer is an HttpRequestException.
    /// </summary>
    public async Task<byte[]> Bytes(Uri url, long max, bool reject404, CancellationToken stop)
    {
        using var time = CancellationTokenSource.CreateLinkedTokenSource(stop);
        time.CancelAfter(Silence);
        try
        {
            using var res = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, time.Token).ConfigureAwait(false);
            if (reject404 && res.StatusCode == HttpStatusCode.NotFound)
                throw new IOException($"{url} isn't there.");
            res.EnsureSuccessStatusCode();
            await using var body = await res.Content.ReadAsStreamAsync(time.Token).ConfigureAwait(false);
            var all = new MemoryStream();
            var buf = new byte[64 * 1024];
            int n;
            while ((n = await body.ReadAsync(buf, time.Token).ConfigureAwait(false)) > 0)
            {
                time.CancelAfter(Silence);
                if (all.Length + n > max) throw new IOException($"{url} is larger than {Words.Bytes(max)}.");
                all.Write(buf, 0, n);
            }
            return all.ToArray();
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        { throw new IOException($"{url.Host} didn't answer in time."); }
    }

    /// <summary>What a part file belongs to, kept beside it.</summary>
    private sealed class PartOf
    {
        public long Size { get; set; }
        public string? Sha256 { get; set; }
    }

    /// <summary>
    /// Downloads into <paramref name="part"/>, carrying on from what is there when it belongs to
    /// this package. A failed or cancelled download keeps its bytes. True when bytes came from the
    /// server in this call; false when the part already held the whole package.
    /// </summary>
    public async Task<bool> Fetch(Uri url, string part, long size, string sha256, Action<long> progress, CancellationToken stop)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(part))!);
        var sidecar = part + ".json";
        var have = File.Exists(part) && Json.Read<PartOf>(sidecar) is { } mine && mine.Size == size && mine.Sha256 == sha256
            ? new FileInfo(part).Length : 0;
        // More than the package can hold is not the package.
        if (have > size) have = 0;
        var fetched = false;
        progress(have);
        if (have < size)
        {
            Json.Write(sidecar, new PartOf { Size = size, Sha256 = sha256 });
            using var time = new CancellationTokenSource();
            using var either = CancellationTokenSource.CreateLinkedTokenSource(stop, time.Token);
            try
            {
                time.CancelAfter(Silence);
                using var ask = new HttpRequestMessage(HttpMethod.Get, url);
                if (have > 0) ask.Headers.Range = new RangeHeaderValue(have, null);
                using var res = await _http.SendAsync(ask, HttpCompletionOption.ResponseHeadersRead, either.Token).ConfigureAwait(false);
                res.EnsureSuccessStatusCode();
                // A server that ignores the range sends the whole file: it is written from the start.
                if (res.StatusCode != HttpStatusCode.PartialContent) have = 0;
                await using var body = await res.Content.ReadAsStreamAsync(either.Token).ConfigureAwait(false);
                await using var file = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
                var buf = new byte[64 * 1024];
                while (have < size)
                {
                    time.CancelAfter(Silence);
                    var n = await body.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, size - have)), either.Token).ConfigureAwait(false);
                    if (n == 0) break;
                    await Limit.Take(n, either.Token).ConfigureAwait(false);
                    await file.WriteAsync(buf.AsMemory(0, n), either.Token).ConfigureAwait(false);
                    await file.FlushAsync(either.Token).ConfigureAwait(false);
                    have += n;
                    fetched = true;
                    progress(have);
                }
            }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested)
            { throw new IOException($"{url.Host} stopped answering. Retry carries on from here."); }
            if (have < size) throw new IOException("The download was cut short. Retry carries on from here.");
        }
        try
        {
            using (Package.OpenVerified(part, new PackageRef { Size = size, Sha256 = sha256 }, null, stop)) { }
        }
        catch (PackageRejected)
        {
            File.Delete(part);
            File.Delete(sidecar);
            throw;
        }
        return fetched;
    }

    public void Dispose() => _http.Dispose();
}
