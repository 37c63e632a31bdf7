/*
 * Draws a fixed set of interface icons onto a Godot CanvasItem with its immediate drawing calls,
 * and offers helpers for rounded boxes, rounded outlines, pointed-arch outlines and textures
 * clipped to rounded corners. Draw selects a glyph by enum value and places every point as a
 * fraction of half the box size around the centre, so each icon scales with one size argument and
 * uses one colour. Arrowheads, filled triangles and four-point stars come from private helpers
 * that several glyphs share. The rounded-box helpers reuse two static StyleBoxFlat objects, and
 * every call reconfigures them before drawing. Like all CanvasItem drawing, these calls belong
 * inside the item's draw pass.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace NorreDex.Chrome;

/// <summary>Clean reusable vector icons drawn with Godot primitives so theme colors
/// and sizes apply. Each glyph is drawn inside a square box centered on c.</summary>
public static class Glyphs
{
    /// <summary>
    /// Identifiers for every glyph Draw handles. Draw's switch has no default, so an integer cast
    /// to G that matches no case draws nothing. Paired values such as Heart/HeartFilled, Eye/EyeOff
    /// and ZoomIn/ZoomOut share one case and differ by a single branch.
    /// </summary>
    public enum G
    {
        // content types
        Photo, Library, Memories, Person, People, Pin,
        // navigation
        Grid, Heart, HeartFilled, Clock, Album, Sparkle,
        // visibility / actions
        EyeOff, Eye, Trash, Search, Plus, More, Back, Forward, Close,
        Minimise, Maximise, Restore, Check, Pause, Play, Folder, Gear,
        Info, Rotate, Star, StarFilled, Broom, Copy, Blur, Sun,
        Phone, Junk, Weight, Layers, Undo, Planet, Video, Text, Calendar,
        Filter, ZoomIn, ZoomOut, Shield, Sliders,
        // relax
        Moon, Waves, Note, Breath, Bell, Stop, Shuffle, Repeat,
        SkipBack, SkipNext, Speaker, Door, Home, Download, Lock, Outside, Refresh
    }

    /// <summary>
    /// Draws glyph g centred on c inside a square whose edge is size, in colour col. weight is the
    /// base stroke width and grows for large sizes. Nothing is stored, so the same call can be
    /// repeated on every draw pass.
    /// </summary>
    public static void Draw(CanvasItem ci, G g, Vector2 c, float size, Color col, float weight = 1.6f)
    {
        // s is half the box edge, and every offset below is a multiple of s. For size 24, s is 12,
        // so a point at s * 0.85 sits 10.2 pixels from the centre.
        float s = size / 2f;
        // Stroke width scales only above 20 pixels. With the default weight, size 16 gives max(1,
        // 0.8) = 1 and w = 1.6, while size 40 gives 2 and w = 3.2.
        float w = weight * Math.Max(1f, size / 20f);
        switch (g)
        {
            case G.Moon:
                // a crescent that fills the box height (converges above/below the right tip)
                var cres = new List<Vector2>();
                // The outer edge is 25 points on a circle of radius 0.78s sweeping 1.44π. This
                // leaves a 0.56π gap centred at -0.5 rad, which is to the right and tilted upward
                // because Godot's y axis points down.
                for (int i = 0; i <= 24; i++)
                    cres.Add(c + Vector2.Right.Rotated(Mathf.Pi * (0.28f + 1.44f * i / 24f) - 0.5f) * s * 0.78f);
                // a1 is the outer arc's last point and a2 its first. The inner arc is built to
                // join them, so the polyline closes back at cres[0].
                Vector2 a1 = cres[^1], a2 = cres[0];
                Vector2 chordMid = (a1 + a2) / 2f;
                float halfChord = a1.DistanceTo(a2) / 2f;
                // out0 points from c toward the middle of the gap. innerCentre sits beyond the
                // chord midpoint by 0.35 of the half-chord. Traced: the half-chord is
                // 0.78s·sin(0.28π) ≈ 0.60s and the chord lies ≈ 0.50s from c, so innerCentre is
                // ≈ 0.71s from c and innerRadius ≈ 0.64s.
                Vector2 out0 = (chordMid - c).Normalized();
                Vector2 innerCentre = chordMid + out0 * halfChord * 0.35f;
                // innerCentre lies on the chord's perpendicular bisector, so this one radius passes
                // through both a1 and a2.
                float innerRadius = innerCentre.DistanceTo(a1);
                float start = (a1 - innerCentre).Angle();
                // This is the sweep from a1 to a2, wrapped into [-τ, 0).
                float sweep = Mathf.Wrap((a2 - innerCentre).Angle() - start, -Mathf.Tau, 0);
                // If the middle of that sweep faces out0, the arc would bulge outward across the
                // gap. A full turn is then added so the arc goes the other way round and curves
                // back toward c, which cuts the crescent's hollow.
                if (Mathf.Cos(start + sweep / 2f - out0.Angle()) > 0) sweep += Mathf.Tau;
                // The loop starts at 1 because a1 is already the list's last point. i = 16 lands
                // on a2 and closes the shape.
                for (int i = 1; i <= 16; i++)
                    cres.Add(innerCentre + Vector2.Right.Rotated(start + sweep * i / 16f) * innerRadius);
                ci.DrawPolyline(cres.ToArray(), col, w, true);
                break;

            case G.Waves:
                // There are three rows, at y = -0.45s, 0 and 0.45s. Each has 17 points from x =
                // -0.85s to 0.85s, following a sine of amplitude 0.15s over 1.5 periods, so every
                // row starts and ends on its own baseline.
                for (int row = -1; row <= 1; row++)
                {
                    var pts = new Vector2[17];
                    for (int i = 0; i <= 16; i++)
                        pts[i] = c + new Vector2(-s * 0.85f + s * 1.7f * i / 16f,
                            row * s * 0.45f + Mathf.Sin(i / 16f * Mathf.Tau * 1.5f) * s * 0.15f);
                    ci.DrawPolyline(pts, col, w, true);
                }
                break;

            case G.Note:
                // These are two filled note heads. The polyline then runs up the left stem, along
                // the slanted beam and down the right stem.
                ci.DrawCircle(c + new Vector2(-s * 0.42f, s * 0.52f), s * 0.24f, col);
                ci.DrawCircle(c + new Vector2(s * 0.46f, s * 0.36f), s * 0.24f, col);
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.2f, s * 0.5f), c + new Vector2(-s * 0.2f, -s * 0.56f),
                    c + new Vector2(s * 0.68f, -s * 0.74f), c + new Vector2(s * 0.68f, s * 0.34f)
                }, col, w, true);
                break;

            case G.Breath:
                ci.DrawCircle(c, s * 0.2f, col);
                // new Color(col, alpha) keeps col's RGB and sets the alpha to 0.7 and then 0.4 of
                // col's own alpha, so the rings fade outward even when col is translucent.
                ci.DrawArc(c, s * 0.5f, 0, Mathf.Tau, 28, new Color(col, col.A * 0.7f), w, true);
                ci.DrawArc(c, s * 0.82f, 0, Mathf.Tau, 36, new Color(col, col.A * 0.4f), w, true);
                break;

            case G.Bell:
                // The last point repeats the first, which closes the outline along the rim at y =
                // 0.42s.
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.72f, s * 0.42f), c + new Vector2(-s * 0.5f, s * 0.14f),
                    c + new Vector2(-s * 0.46f, -s * 0.28f), c + new Vector2(-s * 0.24f, -s * 0.62f),
                    c + new Vector2(0, -s * 0.72f), c + new Vector2(s * 0.24f, -s * 0.62f),
                    c + new Vector2(s * 0.46f, -s * 0.28f), c + new Vector2(s * 0.5f, s * 0.14f),
                    c + new Vector2(s * 0.72f, s * 0.42f), c + new Vector2(-s * 0.72f, s * 0.42f)
                }, col, w, true);
                // Angles from 0.1 to π + 0.1 cover the lower half of the circle in y-down space,
                // so the clapper hangs below the rim.
                ci.DrawArc(c + new Vector2(0, s * 0.5f), s * 0.22f, 0.1f, Mathf.Pi + 0.1f, 10, col, w, true);
                break;

            case G.Stop:
                // This is a 1.1s square outline; RoundedOutline rounds its corner radius to whole
                // pixels.
                RoundedOutline(ci, new Rect2(c - new Vector2(s * 0.55f, s * 0.55f), new Vector2(s * 1.1f, s * 1.1f)), col, w, s * 0.20f);
                break;

            case G.Shuffle:
                // The two polylines cross in the middle. The arrowheads then sit at x = 0.85s,
                // just past the line ends at 0.82s, and point right with angle 0.
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.85f, -s * 0.42f), c + new Vector2(-s * 0.35f, -s * 0.42f),
                    c + new Vector2(s * 0.3f, s * 0.42f), c + new Vector2(s * 0.82f, s * 0.42f)
                }, col, w, true);
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.85f, s * 0.42f), c + new Vector2(-s * 0.35f, s * 0.42f),
                    c + new Vector2(s * 0.3f, -s * 0.42f), c + new Vector2(s * 0.82f, -s * 0.42f)
                }, col, w, true);
                Head(ci, c + new Vector2(s * 0.85f, s * 0.42f), 0, s * 0.3f, col, w);
                Head(ci, c + new Vector2(s * 0.85f, -s * 0.42f), 0, s * 0.3f, col, w);
                break;

            case G.Repeat:
                // The second pass mirrors the first through c. sign = -1 negates every offset,
                // which turns the upper rightward path into the lower leftward one.
                foreach (float sign in new[] { 1f, -1f })
                {
                    // This local helper captures sign for the current pass: P(x, y) = c + (x,
                    // y)·s·sign.
                    Vector2 P(float x, float y) => c + new Vector2(x, y) * s * sign;
                    ci.DrawPolyline(new[] {
                        P(-0.8f, 0.05f), P(-0.8f, -0.2f), P(-0.6f, -0.45f), P(0.75f, -0.45f)
                    }, col, w, true);
                    // When sign is -1 the tip is mirrored, so the head also turns by π to point
                    // left.
                    Head(ci, P(0.8f, -0.45f), sign > 0 ? 0f : Mathf.Pi, s * 0.38f, col, w);
                }
                break;

            case G.SkipBack:
            case G.SkipNext:
            {
                // d is +1 for SkipNext and -1 for SkipBack, and it flips every x offset. The
                // triangle's tip is at d·0.4s and the bar at d·0.6s, so the bar always stands
                // beyond the tip.
                float d = (g == G.SkipNext) ? 1f : -1f;
                ci.DrawColoredPolygon(new[] {
                    c + new Vector2(-d * s * 0.55f, -s * 0.6f), c + new Vector2(d * s * 0.4f, 0),
                    c + new Vector2(-d * s * 0.55f, s * 0.6f) }, col);
                ci.DrawLine(c + new Vector2(d * s * 0.6f, -s * 0.6f), c + new Vector2(d * s * 0.6f, s * 0.6f), col, w * 1.3f, true);
                break;
            }

            case G.Speaker:
            {
                ci.DrawColoredPolygon(new[] {
                    c + new Vector2(-s * 0.75f, -s * 0.24f), c + new Vector2(-s * 0.42f, -s * 0.24f),
                    c + new Vector2(-s * 0.05f, -s * 0.58f), c + new Vector2(-s * 0.05f, s * 0.58f),
                    c + new Vector2(-s * 0.42f, s * 0.24f), c + new Vector2(-s * 0.75f, s * 0.24f) }, col);
                // The waves lie right of c and span ±0.8 rad, about ±46°. Their radii of 0.34s and
                // 0.68s keep them clear of the cone, which ends at x = -0.05s.
                ci.DrawArc(c, s * 0.34f, -0.8f, 0.8f, 10, col, w, true);
                ci.DrawArc(c, s * 0.68f, -0.8f, 0.8f, 14, col, w, true);
                break;
            }

            case G.Photo:
                // The frame is 1.7s by 1.36s. The mountain polyline and the filled sun circle sit
                // inside it.
                RoundedOutline(ci, new Rect2(c - new Vector2(s * 0.85f, s * 0.68f), new Vector2(s * 1.7f, s * 1.36f)), col, w, s * 0.22f);
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.62f, s * 0.42f), c + new Vector2(-s * 0.18f, -s * 0.05f),
                    c + new Vector2(s * 0.12f, s * 0.22f), c + new Vector2(s * 0.32f, s * 0.05f),
                    c + new Vector2(s * 0.62f, s * 0.42f) }, col, w, true);
                ci.DrawCircle(c + new Vector2(s * 0.38f, -s * 0.3f), s * 0.12f, col);
                break;

            case G.Library:
                // This is a 2×2 grid of outlined cells, each 0.74s at a 0.9s pitch. That leaves
                // 0.16s gaps and spans -0.82s to 0.82s on both axes.
                for (int r = 0; r < 2; r++)
                    for (int column = 0; column < 2; column++)
                        RoundedOutline(ci, new Rect2(c + new Vector2(-s * 0.82f + column * s * 0.9f,
                            -s * 0.82f + r * s * 0.9f), new Vector2(s * 0.74f, s * 0.74f)), col, w, s * 0.14f);
                break;

            case G.Memories:
                // The arc sweeps 1.95π from -0.35π, which leaves a 0.05π gap at the upper right.
                // The filled triangle inside is shifted 0.1s right.
                ci.DrawArc(c, s * 0.8f, -Mathf.Pi * 0.35f, Mathf.Pi * 1.6f, 28, col, w, true);
                Tri(ci, c + new Vector2(s * 0.1f, 0), s * 0.38f, col);
                break;

            case G.Person:
                // The head ring sits above c. The shoulders are the top of a circle centred 0.85s
                // below c, because angles between π and 2π point upward in y-down space, so the
                // arch peaks 0.17s below c.
                ci.DrawArc(c + new Vector2(0, -s * 0.35f), s * 0.33f, 0, Mathf.Tau, 20, col, w, true);
                ci.DrawArc(c + new Vector2(0, s * 0.85f), s * 0.68f, Mathf.Pi * 1.12f, Mathf.Pi * 1.88f, 16, col, w, true);
                break;

            case G.People:
                // This uses the same head-and-shoulders build as Person for two figures: a larger
                // one on the left and a smaller, higher one on the right.
                ci.DrawArc(c + new Vector2(-s * 0.3f, -s * 0.3f), s * 0.28f, 0, Mathf.Tau, 18, col, w, true);
                ci.DrawArc(c + new Vector2(-s * 0.3f, s * 0.8f), s * 0.55f, Mathf.Pi * 1.12f, Mathf.Pi * 1.88f, 14, col, w, true);
                ci.DrawArc(c + new Vector2(s * 0.42f, -s * 0.38f), s * 0.24f, 0, Mathf.Tau, 18, col, w, true);
                ci.DrawArc(c + new Vector2(s * 0.42f, s * 0.6f), s * 0.46f, Mathf.Pi * 1.25f, Mathf.Pi * 1.9f, 12, col, w, true);
                break;

            case G.Pin:
            {
                var pts = new List<Vector2>();
                Vector2 ctr = c + new Vector2(0, -s * 0.3f);
                // There are 21 points from 0.8π to 2.2π on a circle of radius 0.55s, centred 0.3s
                // above c. The skipped lower range, 0.2π to 0.8π, is replaced by straight lines to
                // the tip 0.85s below c and back to pts[0].
                for (int i = 0; i <= 20; i++)
                {
                    float ang = Mathf.Pi * 0.8f + i / 20f * Mathf.Pi * 1.4f;
                    pts.Add(ctr + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * s * 0.55f);
                }
                pts.Add(c + new Vector2(0, s * 0.85f));
                pts.Add(pts[0]);
                ci.DrawPolyline(pts.ToArray(), col, w, true);
                ci.DrawArc(ctr, s * 0.18f, 0, Mathf.Tau, 12, col, w, true);
                break;
            }

            case G.Grid:
                // This is a 3×3 grid of filled cells, each 0.42s at a 0.58s pitch, spanning -0.8s
                // to 0.78s on each axis.
                for (int r = 0; r < 3; r++)
                    for (int column = 0; column < 3; column++)
                        Rounded(ci, new Rect2(c + new Vector2(-s * 0.8f + column * s * 0.58f,
                            -s * 0.8f + r * s * 0.58f), new Vector2(s * 0.42f, s * 0.42f)), col, s * 0.08f);
                break;

            case G.Heart:
            case G.HeartFilled:
            {
                // There are 32 samples of the curve, plus a copy of the first one to close the
                // outline.
                var pts = new Vector2[33];
                for (int i = 0; i < 32; i++)
                {
                    float t = i / 32f * Mathf.Tau;
                    // This is the common parametric heart. y is negated for the downward axis,
                    // shifted by 1.5 and divided by 17, so at t = π/2 the point lands 16/17 ≈
                    // 0.94s right of c.
                    float x = 16 * Mathf.Pow(Mathf.Sin(t), 3);
                    float y = 13 * Mathf.Cos(t) - 5 * Mathf.Cos(2 * t) - 2 * Mathf.Cos(3 * t) - Mathf.Cos(4 * t);
                    pts[i] = c + new Vector2(x, -y + 1.5f) * s / 17f;
                }
                pts[32] = pts[0];
                // The filled form passes only the 32 distinct points, since a polygon closes
                // itself.
                if (g == G.HeartFilled) ci.DrawColoredPolygon(pts[..32], col);
                else ci.DrawPolyline(pts, col, w * 0.9f, true);
                break;
            }

            case G.Clock:
                ci.DrawArc(c, s * 0.8f, 0, Mathf.Tau, 28, col, w, true);
                ci.DrawLine(c, c + new Vector2(0, -s * 0.45f), col, w, true);
                ci.DrawLine(c, c + new Vector2(s * 0.32f, s * 0.18f), col, w, true);
                break;

            case G.Album:
                // The front box runs from (-0.62s, -0.5s) to (0.78s, 0.8s). The L-shaped polyline
                // traces the left and top edges of a second card behind it.
                RoundedOutline(ci, new Rect2(c - new Vector2(s * 0.62f, s * 0.5f), new Vector2(s * 1.4f, s * 1.3f)), col, w, s * 0.18f);
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.85f, s * 0.5f), c + new Vector2(-s * 0.85f, -s * 0.78f),
                    c + new Vector2(s * 0.5f, -s * 0.78f) }, col, w, true);
                break;

            case G.Sparkle:
                Star4(ci, c + new Vector2(-s * 0.15f, s * 0.1f), s * 0.7f, col);
                Star4(ci, c + new Vector2(s * 0.58f, -s * 0.55f), s * 0.3f, col);
                break;

            case G.Eye:
            case G.EyeOff:
            {
                var top = new List<Vector2>(); var bot = new List<Vector2>();
                // Each curve has 17 samples across 1.8s. bump is a half sine that is 0 at both
                // ends and 0.55s in the middle, so the top and bottom curves meet at the eye's
                // corners.
                for (int i = 0; i <= 16; i++)
                {
                    float t = i / 16f, x = (t - 0.5f) * s * 1.8f, bump = Mathf.Sin(t * Mathf.Pi) * s * 0.55f;
                    top.Add(c + new Vector2(x, -bump)); bot.Add(c + new Vector2(x, bump));
                }
                ci.DrawPolyline(top.ToArray(), col, w, true);
                ci.DrawPolyline(bot.ToArray(), col, w, true);
                ci.DrawArc(c, s * 0.24f, 0, Mathf.Tau, 14, col, w, true);
                // EyeOff reuses the whole eye and adds a corner-to-corner slash.
                if (g == G.EyeOff)
                    ci.DrawLine(c + new Vector2(-s * 0.75f, -s * 0.75f), c + new Vector2(s * 0.75f, s * 0.75f), col, w, true);
                break;
            }

            case G.Trash:
                // The drawing order is lid line, handle, a body tapering from 0.6s to 0.5s
                // half-width, then two thinner ribs.
                ci.DrawLine(c + new Vector2(-s * 0.8f, -s * 0.55f), c + new Vector2(s * 0.8f, -s * 0.55f), col, w, true);
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.25f, -s * 0.55f), c + new Vector2(-s * 0.2f, -s * 0.82f),
                    c + new Vector2(s * 0.2f, -s * 0.82f), c + new Vector2(s * 0.25f, -s * 0.55f) }, col, w, true);
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.6f, -s * 0.55f), c + new Vector2(-s * 0.5f, s * 0.82f),
                    c + new Vector2(s * 0.5f, s * 0.82f), c + new Vector2(s * 0.6f, -s * 0.55f) }, col, w, true);
                ci.DrawLine(c + new Vector2(-s * 0.17f, -s * 0.25f), c + new Vector2(-s * 0.15f, s * 0.5f), col, w * 0.85f, true);
                ci.DrawLine(c + new Vector2(s * 0.17f, -s * 0.25f), c + new Vector2(s * 0.15f, s * 0.5f), col, w * 0.85f, true);
                break;

            case G.Search:
                // The lens is centred at (-0.15s, -0.15s) with radius 0.55s. The handle starts at
                // (0.27s, 0.27s), about 0.59s from that centre, so it begins just outside the
                // ring.
                ci.DrawArc(c + new Vector2(-s * 0.15f, -s * 0.15f), s * 0.55f, 0, Mathf.Tau, 24, col, w, true);
                ci.DrawLine(c + new Vector2(s * 0.27f, s * 0.27f), c + new Vector2(s * 0.8f, s * 0.8f), col, w * 1.1f, true);
                break;

            case G.Plus:
                ci.DrawLine(c + new Vector2(-s * 0.7f, 0), c + new Vector2(s * 0.7f, 0), col, w, true);
                ci.DrawLine(c + new Vector2(0, -s * 0.7f), c + new Vector2(0, s * 0.7f), col, w, true);
                break;

            case G.More:
                // The dot radius follows the stroke width w rather than s, so the dots match the
                // line thickness. They sit 0.6s apart.
                for (int i = -1; i <= 1; i++)
                    ci.DrawCircle(c + new Vector2(i * s * 0.6f, 0), w * 0.9f, col);
                break;

            case G.Back:
                // This is a chevron whose point is at -0.35s; Forward is its mirror image.
                ci.DrawPolyline(new[] {
                    c + new Vector2(s * 0.25f, -s * 0.7f), c + new Vector2(-s * 0.35f, 0),
                    c + new Vector2(s * 0.25f, s * 0.7f) }, col, w * 1.1f, true);
                break;

            case G.Forward:
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.25f, -s * 0.7f), c + new Vector2(s * 0.35f, 0),
                    c + new Vector2(-s * 0.25f, s * 0.7f) }, col, w * 1.1f, true);
                break;

            case G.Close:
                // All the window controls (Close, Minimise, Maximise and Restore) draw at 0.75 of
                // the stroke width.
                ci.DrawLine(c + new Vector2(-s * 0.5f, -s * 0.5f), c + new Vector2(s * 0.5f, s * 0.5f), col, w * 0.75f, true);
                ci.DrawLine(c + new Vector2(s * 0.5f, -s * 0.5f), c + new Vector2(-s * 0.5f, s * 0.5f), col, w * 0.75f, true);
                break;

            case G.Minimise:
                ci.DrawLine(c + new Vector2(-s * 0.5f, 0), c + new Vector2(s * 0.5f, 0), col, w * 0.75f, true);
                break;

            case G.Maximise:
                ci.DrawRect(new Rect2(c - new Vector2(s * 0.48f, s * 0.48f), new Vector2(s * 0.96f, s * 0.96f)), col, false, w * 0.75f);
                break;

            case G.Restore:
                // The front square is shifted down and left. The polyline draws only the rear
                // square's top and right edges, starting on the front square's top edge and ending
                // on its right edge, so the two never cross.
                ci.DrawRect(new Rect2(c - new Vector2(s * 0.48f, s * 0.3f), new Vector2(s * 0.78f, s * 0.78f)), col, false, w * 0.75f);
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.3f, -s * 0.3f), c + new Vector2(-s * 0.3f, -s * 0.48f),
                    c + new Vector2(s * 0.48f, -s * 0.48f), c + new Vector2(s * 0.48f, s * 0.3f),
                    c + new Vector2(s * 0.3f, s * 0.3f) }, col, w * 0.75f, true);
                break;

            case G.Check:
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.6f, 0), c + new Vector2(-s * 0.15f, s * 0.45f),
                    c + new Vector2(s * 0.65f, -s * 0.5f) }, col, w * 1.1f, true);
                break;

            case G.Pause:
                // These are two filled rounded bars, each 0.3s wide and 1.4s tall, with a 0.4s gap
                // between them.
                Rounded(ci, new Rect2(c + new Vector2(-s * 0.5f, -s * 0.7f), new Vector2(s * 0.3f, s * 1.4f)), col, s * 0.1f);
                Rounded(ci, new Rect2(c + new Vector2(s * 0.2f, -s * 0.7f), new Vector2(s * 0.3f, s * 1.4f)), col, s * 0.1f);
                break;

            case G.Play:
                // Tri at 0.75s spans -0.6s to about 0.71s around its own centre, so with the 0.12s
                // shift it covers -0.48s to 0.83s.
                Tri(ci, c + new Vector2(s * 0.12f, 0), s * 0.75f, col);
                break;

            case G.Folder:
                // A single closed polyline draws the left side, the tab top, the tab's slope down
                // to -0.4s, the body top, the right side and the bottom.
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.85f, s * 0.65f), c + new Vector2(-s * 0.85f, -s * 0.65f),
                    c + new Vector2(-s * 0.25f, -s * 0.65f), c + new Vector2(-s * 0.05f, -s * 0.4f),
                    c + new Vector2(s * 0.85f, -s * 0.4f), c + new Vector2(s * 0.85f, s * 0.65f),
                    c + new Vector2(-s * 0.85f, s * 0.65f) }, col, w, true);
                break;

            case G.Gear:
            {
                // Each of the 8 teeth adds four points: two on radius 0.62s at ±0.32·pitch (±14.4°)
                // and two on radius 0.85s at ±0.18·pitch (±8.1°), where pitch is τ/8. Joining
                // consecutive points tapers each tooth, and the extra slot repeats pts[0] to close
                // the ring.
                int n = 8;
                var pts = new Vector2[n * 4 + 1];
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.Tau / n, pitch = Mathf.Tau / n;
                    pts[i * 4] = c + Vector2.Right.Rotated(a - pitch * 0.32f) * s * 0.62f;
                    pts[i * 4 + 1] = c + Vector2.Right.Rotated(a - pitch * 0.18f) * s * 0.85f;
                    pts[i * 4 + 2] = c + Vector2.Right.Rotated(a + pitch * 0.18f) * s * 0.85f;
                    pts[i * 4 + 3] = c + Vector2.Right.Rotated(a + pitch * 0.32f) * s * 0.62f;
                }
                pts[^1] = pts[0];
                ci.DrawPolyline(pts, col, w, true);
                ci.DrawArc(c, s * 0.25f, 0, Mathf.Tau, 16, col, w, true);
                break;
            }

            case G.Info:
                ci.DrawArc(c, s * 0.82f, 0, Mathf.Tau, 28, col, w, true);
                // The dot's radius follows the stroke width, so it matches the stem below it.
                ci.DrawCircle(c + new Vector2(0, -s * 0.38f), w * 0.8f, col);
                ci.DrawLine(c + new Vector2(0, -s * 0.1f), c + new Vector2(0, s * 0.45f), col, w, true);
                break;

            case G.Rotate:
                // The arc sweeps 1.65π from -0.3π. The head sits on the arc's start point, at the
                // same radius, and points along -0.8π.
                ci.DrawArc(c, s * 0.65f, -Mathf.Pi * 0.3f, Mathf.Pi * 1.35f, 24, col, w, true);
                Head(ci, c + Vector2.Right.Rotated(-Mathf.Pi * 0.3f) * s * 0.65f, -Mathf.Pi * 0.8f, s * 0.3f, col, w);
                break;

            case G.Star:
            case G.StarFilled:
            {
                // Ten points alternate between radius 0.88s and 0.38s, starting straight up and
                // stepping 36°, all shifted 0.08s down. Slot 10 repeats the first point for the
                // outline; the filled form uses only the ten distinct points.
                var pts = new Vector2[11];
                for (int i = 0; i < 10; i++)
                {
                    float a = i * Mathf.Tau / 10 - Mathf.Pi / 2;
                    float r = i % 2 == 0 ? s * 0.88f : s * 0.38f;
                    pts[i] = c + new Vector2(0, s * 0.08f) + Vector2.Right.Rotated(a) * r;
                }
                pts[10] = pts[0];
                if (g == G.StarFilled) ci.DrawColoredPolygon(pts[..10], col);
                else ci.DrawPolyline(pts, col, w * 0.9f, true);
                break;
            }

            case G.Broom:
                // The handle runs to the head's top corner. The head is a closed quadrilateral
                // with one bristle line, and a small star sits to its right.
                ci.DrawLine(c + new Vector2(s * 0.75f, -s * 0.85f), c + new Vector2(-s * 0.05f, s * 0.05f), col, w, true);
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.05f, -s * 0.15f), c + new Vector2(s * 0.25f, s * 0.15f),
                    c + new Vector2(-s * 0.35f, s * 0.85f), c + new Vector2(-s * 0.85f, s * 0.35f),
                    c + new Vector2(-s * 0.05f, -s * 0.15f) }, col, w, true);
                ci.DrawLine(c + new Vector2(-s * 0.15f, s * 0.35f), c + new Vector2(-s * 0.55f, s * 0.72f), col, w * 0.8f, true);
                Star4(ci, c + new Vector2(s * 0.55f, s * 0.5f), s * 0.25f, col);
                break;

            case G.Copy:
                // These are two equal 1.05s boxes offset by 0.45s on both axes.
                RoundedOutline(ci, new Rect2(c + new Vector2(-s * 0.75f, -s * 0.75f), new Vector2(s * 1.05f, s * 1.05f)), col, w, s * 0.16f);
                RoundedOutline(ci, new Rect2(c + new Vector2(-s * 0.3f, -s * 0.3f), new Vector2(s * 1.05f, s * 1.05f)), col, w, s * 0.16f);
                break;

            case G.Blur:
                // The radii are 0.25s, 0.53s and 0.81s with alpha 1, 0.7 and 0.4. Here the alpha
                // replaces col's alpha outright instead of scaling it as Breath does.
                for (int i = 0; i < 3; i++)
                    ci.DrawArc(c, s * (0.25f + i * 0.28f), 0, Mathf.Tau, 24, new Color(col, 1f - i * 0.3f), w, true);
                break;

            case G.Sun:
                ci.DrawArc(c, s * 0.35f, 0, Mathf.Tau, 20, col, w, true);
                // Eight rays, one every 45°, run from 0.58s to 0.85s and leave a gap outside the
                // 0.35s ring.
                for (int i = 0; i < 8; i++)
                {
                    Vector2 dir = Vector2.Right.Rotated(i * Mathf.Tau / 8);
                    ci.DrawLine(c + dir * s * 0.58f, c + dir * s * 0.85f, col, w, true);
                }
                break;

            case G.Phone:
                RoundedOutline(ci, new Rect2(c - new Vector2(s * 0.5f, s * 0.85f), new Vector2(s * 1.0f, s * 1.7f)), col, w, s * 0.2f);
                ci.DrawLine(c + new Vector2(-s * 0.15f, s * 0.6f), c + new Vector2(s * 0.15f, s * 0.6f), col, w, true);
                break;

            case G.Junk:
                RoundedOutline(ci, new Rect2(c - new Vector2(s * 0.7f, s * 0.8f), new Vector2(s * 1.4f, s * 1.6f)), col, w, s * 0.15f);
                ci.DrawLine(c + new Vector2(-s * 0.35f, -s * 0.35f), c + new Vector2(s * 0.35f, s * 0.35f), col, w, true);
                ci.DrawLine(c + new Vector2(s * 0.35f, -s * 0.35f), c + new Vector2(-s * 0.35f, s * 0.35f), col, w, true);
                break;

            case G.Weight:
                // The closed trapezoid widens from 0.55s to 0.8s half-width. The ring handle's
                // bottom is at -0.36s, just above the trapezoid's top edge at -0.35s.
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.55f, -s * 0.35f), c + new Vector2(s * 0.55f, -s * 0.35f),
                    c + new Vector2(s * 0.8f, s * 0.75f), c + new Vector2(-s * 0.8f, s * 0.75f),
                    c + new Vector2(-s * 0.55f, -s * 0.35f) }, col, w, true);
                ci.DrawArc(c + new Vector2(0, -s * 0.58f), s * 0.22f, 0, Mathf.Tau, 14, col, w, true);
                break;

            case G.Layers:
                // The three diamonds are centred at y = -0.45s, -0.05s and 0.35s. Each reaches
                // 0.35s above and below its centre, so neighbours overlap. Their alpha of 1, 0.75
                // and 0.5 replaces col's alpha.
                for (int i = 0; i < 3; i++)
                {
                    float y = -s * 0.45f + i * s * 0.4f;
                    ci.DrawPolyline(new[] {
                        c + new Vector2(-s * 0.8f, y), c + new Vector2(0, y - s * 0.35f),
                        c + new Vector2(s * 0.8f, y), c + new Vector2(0, y + s * 0.35f),
                        c + new Vector2(-s * 0.8f, y) }, new Color(col, 1f - i * 0.25f), w, true);
                }
                break;

            case G.Undo:
                // The arc is centred at (0.05s, 0.1s) with radius 0.6s. Its start at -0.95π works
                // out to about (-0.54s, 0.01s), near where the head is placed.
                ci.DrawArc(c + new Vector2(s * 0.05f, s * 0.1f), s * 0.6f, -Mathf.Pi * 0.95f, Mathf.Pi * 0.5f, 20, col, w, true);
                Head(ci, c + new Vector2(-s * 0.55f, s * 0.05f), -Mathf.Pi * 0.45f, s * 0.32f, col, w);
                break;

            case G.Planet:
            {
                ci.DrawArc(c, s * 0.5f, 0, Mathf.Tau, 24, col, w, true);
                // an orbit ring
                var ring = new Vector2[29];
                // The last point has a = τ, so the ellipse, with semi-axes 0.92s and 0.28s, closes
                // on itself. Every point is rotated -0.35 rad about c to tilt the ring.
                for (int i = 0; i <= 28; i++)
                {
                    float a = i / 28f * Mathf.Tau;
                    ring[i] = c + new Vector2(Mathf.Cos(a) * s * 0.92f, Mathf.Sin(a) * s * 0.28f).Rotated(-0.35f);
                }
                ci.DrawPolyline(ring, col, w * 0.85f, true);
                break;
            }

            case G.Video:
                // The body spans x from -0.85s to 0.3s. The filled quadrilateral to its right
                // widens from 0.1s to 0.45s half-height.
                RoundedOutline(ci, new Rect2(c - new Vector2(s * 0.85f, s * 0.55f), new Vector2(s * 1.15f, s * 1.1f)), col, w, s * 0.18f);
                ci.DrawColoredPolygon(new[] {
                    c + new Vector2(s * 0.4f, -s * 0.1f), c + new Vector2(s * 0.85f, -s * 0.45f),
                    c + new Vector2(s * 0.85f, s * 0.45f), c + new Vector2(s * 0.4f, s * 0.1f) }, col);
                break;

            case G.Text:
                ci.DrawLine(c + new Vector2(-s * 0.7f, -s * 0.7f), c + new Vector2(s * 0.7f, -s * 0.7f), col, w, true);
                ci.DrawLine(c + new Vector2(0, -s * 0.7f), c + new Vector2(0, s * 0.75f), col, w, true);
                break;

            case G.Calendar:
                // The box has a header line at -0.25s and two short uprights that rise from -0.5s
                // past the box top (-0.65s) to -0.85s.
                RoundedOutline(ci, new Rect2(c - new Vector2(s * 0.8f, s * 0.65f), new Vector2(s * 1.6f, s * 1.45f)), col, w, s * 0.18f);
                ci.DrawLine(c + new Vector2(-s * 0.8f, -s * 0.25f), c + new Vector2(s * 0.8f, -s * 0.25f), col, w, true);
                ci.DrawLine(c + new Vector2(-s * 0.4f, -s * 0.85f), c + new Vector2(-s * 0.4f, -s * 0.5f), col, w, true);
                ci.DrawLine(c + new Vector2(s * 0.4f, -s * 0.85f), c + new Vector2(s * 0.4f, -s * 0.5f), col, w, true);
                break;

            case G.Filter:
                // Three centred lines shrink from 1.6s to 1s to 0.4s wide, stepping down by 0.5s.
                ci.DrawLine(c + new Vector2(-s * 0.8f, -s * 0.5f), c + new Vector2(s * 0.8f, -s * 0.5f), col, w, true);
                ci.DrawLine(c + new Vector2(-s * 0.5f, 0), c + new Vector2(s * 0.5f, 0), col, w, true);
                ci.DrawLine(c + new Vector2(-s * 0.2f, s * 0.5f), c + new Vector2(s * 0.2f, s * 0.5f), col, w, true);
                break;

            case G.ZoomIn:
            case G.ZoomOut:
                // These use the same lens and handle as Search. The minus bar is centred on the
                // lens centre (-0.15s, -0.15s), and ZoomIn crosses it with a vertical bar through
                // the same point.
                ci.DrawArc(c + new Vector2(-s * 0.15f, -s * 0.15f), s * 0.55f, 0, Mathf.Tau, 24, col, w, true);
                ci.DrawLine(c + new Vector2(s * 0.27f, s * 0.27f), c + new Vector2(s * 0.8f, s * 0.8f), col, w * 1.1f, true);
                ci.DrawLine(c + new Vector2(-s * 0.4f, -s * 0.15f), c + new Vector2(s * 0.1f, -s * 0.15f), col, w * 0.9f, true);
                if (g == G.ZoomIn) ci.DrawLine(c + new Vector2(-s * 0.15f, -s * 0.4f), c + new Vector2(-s * 0.15f, s * 0.1f), col, w * 0.9f, true);
                break;

            case G.Shield:
                // A closed polyline draws the top point, shoulders at ±0.7s, sides narrowing to
                // ±0.6s and a point 0.85s below c.
                ci.DrawPolyline(new[] {
                    c + new Vector2(0, -s * 0.85f), c + new Vector2(s * 0.7f, -s * 0.55f),
                    c + new Vector2(s * 0.6f, s * 0.2f), c + new Vector2(0, s * 0.85f),
                    c + new Vector2(-s * 0.6f, s * 0.2f), c + new Vector2(-s * 0.7f, -s * 0.55f),
                    c + new Vector2(0, -s * 0.85f) }, col, w, true);
                break;

            case G.Sliders:
                // The tracks sit at y = -0.6s, 0 and 0.6s. Each filled knob has radius 0.2s and
                // takes its x position from the row index: 0.3, -0.35 or 0.15 of s.
                for (int i = 0; i < 3; i++)
                {
                    float y = -s * 0.6f + i * s * 0.6f;
                    float knob = new[] { 0.3f, -0.35f, 0.15f }[i] * s;
                    ci.DrawLine(c + new Vector2(-s * 0.8f, y), c + new Vector2(s * 0.8f, y), col, w, true);
                    ci.DrawCircle(c + new Vector2(knob, y), s * 0.2f, col);
                }
                break;

            case G.Door:
                // The arch is centred 0.1s above c and is 1.16s wide by 1.5s tall, so it ends at
                // 0.65s. The floor line at 0.88s is wider than the arch.
                ci.DrawPolyline(Arch(c + new Vector2(0, -s * 0.1f), s * 1.16f, s * 1.5f), col, w, true);
                ci.DrawLine(c + new Vector2(-s * 0.85f, s * 0.88f), c + new Vector2(s * 0.85f, s * 0.88f), col, w, true);
                ci.DrawCircle(c + new Vector2(0, s * 0.02f), s * 0.17f, col);
                break;

            case G.Home:
                // The roof's apex is 0.8s above c. The walls then run from -0.2s down to 0.75s and
                // stay open at the top.
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.85f, -s * 0.05f), c + new Vector2(0, -s * 0.8f),
                    c + new Vector2(s * 0.85f, -s * 0.05f) }, col, w, true);
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.6f, -s * 0.2f), c + new Vector2(-s * 0.6f, s * 0.75f),
                    c + new Vector2(s * 0.6f, s * 0.75f), c + new Vector2(s * 0.6f, -s * 0.2f) }, col, w, true);
                break;

            case G.Download:
                ci.DrawLine(c + new Vector2(0, -s * 0.8f), c + new Vector2(0, s * 0.3f), col, w, true);
                // Angle π/2 points the head down, with its tip at 0.34s just below the shaft end.
                // The tray underneath rises at both ends.
                Head(ci, c + new Vector2(0, s * 0.34f), Mathf.Pi / 2, s * 0.5f, col, w);
                ci.DrawPolyline(new[] {
                    c + new Vector2(-s * 0.75f, s * 0.4f), c + new Vector2(-s * 0.75f, s * 0.8f),
                    c + new Vector2(s * 0.75f, s * 0.8f), c + new Vector2(s * 0.75f, s * 0.4f) }, col, w, true);
                break;

            case G.Lock:
                RoundedOutline(ci, new Rect2(c + new Vector2(-s * 0.6f, -s * 0.1f), new Vector2(s * 1.2f, s * 0.9f)), col, w, s * 0.18f);
                // Angles π to τ give the upper half circle in y-down space, which forms the
                // shackle above the body box.
                ci.DrawArc(c + new Vector2(0, -s * 0.2f), s * 0.38f, Mathf.Pi, Mathf.Tau, 16, col, w, true);
                ci.DrawCircle(c + new Vector2(0, s * 0.34f), s * 0.12f, col);
                break;

            case G.Outside:
                // a door frame with an arrow leaving through it
                ci.DrawPolyline(new[] {
                    c + new Vector2(0, -s * 0.6f), c + new Vector2(-s * 0.7f, -s * 0.6f),
                    c + new Vector2(-s * 0.7f, s * 0.7f), c + new Vector2(s * 0.6f, s * 0.7f),
                    c + new Vector2(s * 0.6f, 0) }, col, w, true);
                // The shaft runs from just below-right of c to the top-right corner, passing the
                // frame's open side. The next polyline draws the right-angled head at (0.78s,
                // -0.78s).
                ci.DrawLine(c + new Vector2(-s * 0.1f, s * 0.1f), c + new Vector2(s * 0.75f, -s * 0.75f), col, w, true);
                ci.DrawPolyline(new[] {
                    c + new Vector2(s * 0.25f, -s * 0.78f), c + new Vector2(s * 0.78f, -s * 0.78f),
                    c + new Vector2(s * 0.78f, -s * 0.25f) }, col, w, true);
                break;

            case G.Refresh:
                // This is built like Rotate, with a slightly larger radius, a longer 0.42s head
                // and angle -0.72π.
                ci.DrawArc(c, s * 0.68f, -Mathf.Pi * 0.3f, Mathf.Pi * 1.35f, 26, col, w, true);
                Head(ci, c + Vector2.Right.Rotated(-Mathf.Pi * 0.3f) * s * 0.68f, -Mathf.Pi * 0.72f, s * 0.42f, col, w);
                break;
        }
    }

    /// <summary>Points of a pointed-arch doorway: vertical sides, two arcs meeting at the top.</summary>
    public static Vector2[] Arch(Vector2 c, float width, float height, int seg = 10)
    {
        // Each side arc has radius r and is centred at height rise, at x = r for the left arc and
        // x = width - r for the right. Because r exceeds width/2, the two arcs meet at the top
        // centre.
        float r = width * 0.72f;
        // rise is the height from the wall tops to the apex. For width 1, r = 0.72 and r - 0.5 =
        // 0.22, so rise = √(0.5184 - 0.0484) ≈ 0.686.
        float rise = Mathf.Sqrt(r * r - (r - width / 2) * (r - width / 2));
        // o is the top-left corner of the box centred on c. The walls run from y = rise down to
        // height, so they are straight only while height exceeds rise. For Door, rise ≈ 0.80s of
        // the 1.5s height.
        Vector2 o = c - new Vector2(width, height) / 2;
        // a0 is the arc angle from a wall top to the apex; for width 1 it is asin(0.686/0.72) ≈
        // 1.26 rad.
        float a0 = Mathf.Asin(rise / r);
        var pts = new List<Vector2> { o + new Vector2(0, height) };
        // For the left arc, i = 0 gives the wall top (0, rise). i = seg gives the apex, since r -
        // r·cos a0 = width/2 and y = 0.
        for (int i = 0; i <= seg; i++)
            pts.Add(o + new Vector2(r - Mathf.Cos(a0 * i / seg) * r, rise - Mathf.Sin(a0 * i / seg) * r));
        // The right arc is mirrored and starts at seg - 1 so the apex is not added twice. It ends
        // at the right wall top (width, rise).
        for (int i = seg - 1; i >= 0; i--)
            pts.Add(o + new Vector2(width - r + Mathf.Cos(a0 * i / seg) * r, rise - Mathf.Sin(a0 * i / seg) * r));
        // The bottom-right corner comes next, then the first point to close the outline. seg = 10
        // yields 24 points, and seg must be at least 1 because the angles divide by it.
        pts.Add(o + new Vector2(width, height));
        pts.Add(pts[0]);
        return pts.ToArray();
    }

    /// <summary>
    /// This is a filled four-point star. Eight points alternate between radius r and 0.26r every
    /// 45°, starting straight up, so the long points face up, right, down and left.
    /// </summary>
    static void Star4(CanvasItem ci, Vector2 c, float r, Color col)
    {
        var pts = new Vector2[8];
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.Tau / 8 - Mathf.Pi / 2;
            pts[i] = c + Vector2.Right.Rotated(a) * (i % 2 == 0 ? r : r * 0.26f);
        }
        ci.DrawColoredPolygon(pts, col);
    }

    /// <summary>
    /// This is a filled triangle pointing right, spanning x from -0.8s to 0.95s and y from -s to s
    /// around c. The same-colour outline widens its edges by max(1, 0.14s).
    /// </summary>
    static void Tri(CanvasItem ci, Vector2 c, float s, Color col)
    {
        Vector2 a = c + new Vector2(-s * 0.8f, -s), b = c + new Vector2(s * 0.95f, 0), d = c + new Vector2(-s * 0.8f, s);
        ci.DrawColoredPolygon(new[] { a, b, d }, col);
        // tiny rounding for a friendlier glyph
        ci.DrawPolyline(new[] { a, b, d, a }, col, Math.Max(1f, s * 0.14f), true);
    }

    /// <summary>
    /// This draws a two-stroke arrowhead pointing along angle. leg is the reverse direction scaled
    /// to len, and each stroke turns it 0.7 rad either way. Angle 0 points right, π/2 points down
    /// and π points left.
    /// </summary>
    static void Head(CanvasItem ci, Vector2 tip, float angle, float len, Color col, float w)
    {
        Vector2 leg = Vector2.Left.Rotated(angle) * len;
        ci.DrawLine(tip, tip + leg.Rotated(0.7f), col, w, true);
        ci.DrawLine(tip, tip + leg.Rotated(-0.7f), col, w, true);
    }

    /// <summary>
    /// Every Rounded and RoundedOutline call shares these two objects. Each call writes the colour,
    /// border and radius it needs before drawing, so one glyph's settings do not carry into the
    /// next.
    /// </summary>
    static readonly StyleBoxFlat FillBox = new() { AntiAliasing = true };
    /// <summary>
    /// DrawCenter is false from the start and never changes, so only the border is drawn.
    /// </summary>
    static readonly StyleBoxFlat LineBox = new() { AntiAliasing = true, DrawCenter = false };

    public static void Rounded(CanvasItem ci, Rect2 r, Color col, float radius)
    {
        FillBox.BgColor = col;
        FillBox.DrawCenter = true;
        // A border width of 0 leaves only the centre fill.
        FillBox.SetBorderWidthAll(0);
        // Corner radii are whole pixels. In Grid at size 24, s·0.08 = 0.96, which rounds to 1.
        FillBox.SetCornerRadiusAll((int)Math.Round(radius));
        ci.DrawStyleBox(FillBox, r);
    }

    public static void RoundedOutline(CanvasItem ci, Rect2 r, Color col, float width, float radius)
    {
        LineBox.BorderColor = col;
        // The border width is rounded and kept at least 1, so w = 1.6 gives 2 and w = 0.4 gives 1.
        // Math.Round sends halves to the even number, so 2.5 becomes 2.
        LineBox.SetBorderWidthAll((int)Math.Max(1, Math.Round(width)));
        LineBox.SetCornerRadiusAll((int)Math.Round(radius));
        ci.DrawStyleBox(LineBox, r);
    }

    /// <summary>Texture inside a rounded rectangle - so panels take the theme's corners.</summary>
    public static void RoundedTexture(
        CanvasItem ci, Texture2D tex, Rect2 r, float radius, Rect2? uv = null, Color? modulate = null)
    {
        // The radius is capped at half the shorter side so opposite corner arcs cannot overlap: a
        // 100 × 40 rectangle with radius 30 uses 20. Four segments per corner give 20 outline
        // points.
        Vector2[] outline = RoundedPoly(r, Math.Min(radius, Math.Min(r.Size.X, r.Size.Y) / 2), 4);
        // uv is the texture region in normalised coordinates, and the default covers the whole
        // texture.
        Rect2 region = uv ?? new Rect2(0, 0, 1, 1);
        var uvs = new Vector2[outline.Length];
        for (int i = 0; i < outline.Length; i++)
            uvs[i] = region.Position + (outline[i] - r.Position) / r.Size * region.Size;
        // A single colour tints the whole polygon; white leaves the texture as is.
        ci.DrawPolygon(outline, new[] { modulate ?? Colors.White }, uvs, tex);
    }

    /// <summary>
    /// Returns a rounded rectangle's outline, clockwise on screen, starting where the top edge
    /// meets the top-right corner. rad must be at most half the shorter side, and seg at least 1.
    /// </summary>
    public static Vector2[] RoundedPoly(Rect2 r, float rad, int seg)
    {
        // Each corner adds seg + 1 points. The straight edges come from joining the last point of
        // one corner to the first point of the next.
        var pts = new List<Vector2>(4 * (seg + 1));
        // The corner centres are inset by rad. Their start angles of -π/2, 0, π/2 and π make each
        // corner sweep the outward quarter turn, in the order top-right, bottom-right,
        // bottom-left, top-left.
        foreach (var (center, a0) in new[] {
            (r.Position + new Vector2(r.Size.X - rad, rad), -Mathf.Pi / 2),
            (r.End - new Vector2(rad, rad), 0f),
            (r.Position + new Vector2(rad, r.Size.Y - rad), Mathf.Pi / 2),
            (r.Position + new Vector2(rad, rad), Mathf.Pi)
        })
            for (int i = 0; i <= seg; i++)
            {
                // With seg = 4 the steps are π/8, or 22.5°. A rad of 0 collapses each corner's
                // points onto the rectangle corner, which gives a plain rectangle with repeated
                // points.
                float a = a0 + i / (float)seg * Mathf.Pi / 2;
                pts.Add(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad);
            }
        return pts.ToArray();
    }
}
