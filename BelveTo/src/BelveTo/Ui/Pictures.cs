/*
 * Caches chat picture textures by hash and target width. Get records each request and when it was
 * last seen; Tick starts background decodes for files requested in the last three seconds, turns
 * finished decodes into textures, and evicts stale textures once the total passes the budget. Load
 * runs on a worker and hands its result back through the concurrent queue, and Tick is where entry
 * state is updated from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using BelveTo.Core;

namespace BelveTo.Ui;

/// <summary>
/// Every picture in Chat comes back through here, and no two messages ever
/// load the same one twice at the same width. A picture is a hash — and
/// hashes do not care where they were sent.
///
/// Pictures are decoded on a thread, because one large photo is enough to
/// stop a 60 fps game. And the pixels do not linger: past a memory budget, a
/// photo you scrolled past a few seconds ago is unloaded again.
/// </summary>
public sealed class Pictures
{
    /// <summary>
    /// The decoded pictures we keep. Past 160 MB the pictures unseen the longest
    /// go first, until the total is back under three quarters of that.
    /// </summary>
    private const long Most = 160L << 20;

    private sealed class Entry
    {
        public MediaRef Media;
        public int Width;

        /// <summary>
        /// Texture stays null while the picture is waiting, loading or broken; Bytes stays zero
        /// until a decode lands.
        /// </summary>
        public Texture2D Texture;
        public long Bytes;
        /// <summary>
        /// Time of the last Get for this entry, in milliseconds; it decides both whether a load
        /// starts and which texture is evicted first.
        /// </summary>
        public ulong Used;
        public bool Loading, Broken;
    }

    private readonly HubService _hub;
    private readonly Dictionary<(string sha, int width), Entry> _all = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<(Entry, Image)> _done = new();
    /// <summary>
    /// Earliest time the next bookkeeping pass in Tick may run.
    /// </summary>
    private ulong _next;

    public Pictures(HubService hub) => _hub = hub;

    /// <summary>
    /// Counts every entry with no texture that is not broken, including entries whose load has not
    /// started yet.
    /// </summary>
    public int Waiting => _all.Values.Count(e => e.Texture == null && !e.Broken);

    public Godot.Texture2D Get(MediaRef m, int width)
    {
        if (m == null || m.Kind != "image") return null;
        if (!_all.TryGetValue((m.Sha256, width), out Entry e))
        {
            _all[(m.Sha256, width)] = e = new Entry { Media = m, Width = width };
            // Resetting the timer makes the next Tick start this new picture's load instead of
            // waiting up to 250 ms.
            _next = 0;
        }
        e.Used = Godot.Time.GetTicksMsec();
        return e.Texture;
    }

    public bool Broken(MediaRef m, int width) =>
        m != null && _all.TryGetValue((m.Sha256, width), out Entry e) && e.Broken;

    public void Tick()
    {
        int taken = 0;
        // At most two finished decodes become textures per Tick; the rest wait in the queue for
        // later calls.
        while (taken < 2 && _done.TryDequeue(out (Entry e, Godot.Image img) r))
        {
            r.e.Loading = false;
            // A null image marks the entry broken, and broken entries are never loaded again while
            // they stay in the cache.
            if (r.img == null) r.e.Broken = true;
            else { r.e.Texture = Godot.ImageTexture.CreateFromImage(r.img); r.e.Bytes = r.img.GetDataSize(); r.img.Dispose(); }
            taken++;
        }

        // The bookkeeping below walks every picture - a quarter of a second is
        // how often it needs the sum and the eviction at all.
        ulong now = Godot.Time.GetTicksMsec();
        if (now < _next) return;
        _next = now + 250;

        // Only pictures asked for in the last 3000 ms start loading, and only if the hub's media
        // store returns a file path for them.
        foreach (Entry e in _all.Values)
            if (e.Texture == null && !e.Loading && !e.Broken && now - e.Used < 3000)
                if (_hub.Media.Get(e.Media) is string file)
                {
                    e.Loading = true;
                    Task.Run(() => Load(e, file));
                }

        // Below the budget nothing is evicted.
        long used = _all.Values.Sum(e => e.Bytes);
        if (used < Most) return;

        // Candidates have a texture and have not been asked for in over 5000 ms, oldest first;
        // with a 160 MB budget, removal stops as soon as the total falls below 120 MB, or when no
        // candidates remain.
        foreach ((var key, Entry e) in _all
            .Where(x => x.Value.Texture != null && now - x.Value.Used > 5000).OrderBy(x => x.Value.Used).ToList())
        {
            // Removing the entry drops it from the cache, so a later Get makes a fresh entry that
            // loads the file again.
            _all.Remove(key);
            if ((used -= e.Bytes) < Most * 3 / 4) break;
        }
    }

    private void Load(Entry e, string file)
    {
        Godot.Image img = null;
        try
        {
            byte[] b = System.IO.File.ReadAllBytes(file);
            img = new Godot.Image();
            // Files under 12 bytes fail at once; otherwise the first byte picks which decoder
            // runs, and any other first byte fails.
            Godot.Error err = b.Length < 12 ? Godot.Error.Failed
                : b[0] == 0x89 ? img.LoadPngFromBuffer(b)
                : b[0] == 0xFF ? img.LoadJpgFromBuffer(b)
                : b[0] == 0x52 ? img.LoadWebpFromBuffer(b)
                : Godot.Error.Failed;
            // Failed decodes, empty images and images wider or taller than 8192 all come back as
            // null, which Tick records as broken.
            if (err != Godot.Error.Ok || img.IsEmpty() || img.GetWidth() > 8192 || img.GetHeight() > 8192)
                img = null;
            else
            {
                // Only wider images are scaled down, keeping the aspect ratio: 3000 by 2000 at
                // width 600 becomes 600 by 400, and 8000 by 5 becomes 600 by 1 because the height
                // is held at a minimum of 1.
                if (img.GetWidth() > e.Width)
                    img.Resize(e.Width, Math.Max(1, img.GetHeight() * e.Width / img.GetWidth()), Godot.Image.Interpolation.Lanczos);
                img.GenerateMipmaps();
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { img = null; }
        // The result goes back through the concurrent queue, since this runs on a worker thread
        // and Tick applies it.
        _done.Enqueue((e, img));
    }
}
