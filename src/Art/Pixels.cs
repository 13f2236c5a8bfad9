/*
 * An RGBA byte canvas and the drawing primitives the art is built from. Line and FillConvex work
 * out a per-pixel coverage and hand it to Blend, which mixes with what is already there. Fill and
 * Speckle write the bytes directly. Speckle skips fully transparent pixels, so on a fresh canvas
 * it does nothing unless Fill or a drawing call has given pixels some alpha first.
 */
using System;

namespace PortalHeimSG1.Art
{
    /// <summary>
    /// An RGBA canvas (8-bit channels, tightly packed), with the handful of primitives
    /// the art is built from - a fill, a blended spot, a thick line, a convex fill -
    /// and a deterministic speckle.  Everything anti-aliases.
    /// </summary>
    public sealed class Pixels
    {
        public readonly int Width;
        public readonly int Height;
        public readonly byte[] Rgba;

        public Pixels(int width, int height)
        {
            Width = width; Height = height;
            // Row-major, four bytes per pixel in R, G, B, A order, so (x, y) starts at
            // (y*Width+x)*4; a new canvas is all zero, fully transparent.
            Rgba = new byte[width * height * 4];
        }

        public void Fill(byte r, byte g, byte b, byte a)
        {
            for (var i = 0; i < Rgba.Length; i += 4)
            {
                Rgba[i] = r; Rgba[i + 1] = g; Rgba[i + 2] = b; Rgba[i + 3] = a;
            }
        }

        /// <summary>
        /// Source-over onto pixel (x, y) with a coverage in 0..1.  The destination's
        /// own alpha is the other factor, so whatever is behind keeps showing through.
        /// </summary>
        public void Blend(int x, int y, byte r, byte g, byte b, float coverage)
        {
            // Off-canvas pixels are dropped, so callers may pass bounding boxes that reach past
            // the edges.
            if (x < 0 || y < 0 || x >= Width || y >= Height || coverage <= 0.0f) return;
            if (coverage > 1.0f) coverage = 1.0f;
            var index = (y * Width + x) * 4;
            var destination = Rgba[index + 3] / 255.0f;
            // E.g. coverage 0.5 over an opaque pixel gives alpha 1; over a transparent one it
            // gives 0.5, and the colour becomes the source colour exactly (r*0.5/0.5).
            var outAlpha = coverage + destination * (1.0f - coverage);
            if (outAlpha <= 0.0f) return;
            // Channels are stored unpremultiplied: a weighted average divided by the new alpha;
            // the cast truncates while alpha below is rounded.
            Rgba[index] = (byte)((r * coverage + Rgba[index] * destination * (1.0f - coverage)) / outAlpha);
            Rgba[index + 1] = (byte)((g * coverage + Rgba[index + 1] * destination * (1.0f - coverage)) / outAlpha);
            Rgba[index + 2] = (byte)((b * coverage + Rgba[index + 2] * destination * (1.0f - coverage)) / outAlpha);
            Rgba[index + 3] = (byte)Math.Round(outAlpha * 255.0f);
        }

        /// <summary>A segment of constant width with round caps, anti-aliased (signed distance to the segment).</summary>
        public void Line(float x0, float y0, float x1, float y1, float width, byte r, byte g, byte b, float strength = 1.0f)
        {
            var half = width * 0.5f;
            // The box is padded by half the width plus one pixel so the anti-aliased fringe is
            // included.
            var left = (int)Math.Floor(Math.Min(x0, x1) - half - 1.0f);
            var right = (int)Math.Ceiling(Math.Max(x0, x1) + half + 1.0f);
            var top = (int)Math.Floor(Math.Min(y0, y1) - half - 1.0f);
            var bottom = (int)Math.Ceiling(Math.Max(y0, y1) + half + 1.0f);
            var ax = x1 - x0; var ay = y1 - y0;
            var lengthSquared = ax * ax + ay * ay;
            for (var y = top; y <= bottom; y++)
            for (var x = left; x <= right; x++)
            {
                var px = x + 0.5f - x0; var py = y + 0.5f - y0;
                // Projecting the pixel centre onto the segment and clamping t to 0..1 makes the
                // ends round; a zero-length segment draws a dot.
                var t = lengthSquared <= 0.0f ? 0.0f : Math.Max(0.0f, Math.Min(1.0f, (px * ax + py * ay) / lengthSquared));
                var dx = px - ax * t; var dy = py - ay * t;
                var distance = (float)Math.Sqrt(dx * dx + dy * dy);
                // Width 4 gives half 2: distance 1 gives full coverage, 2 gives 0.5, 2.5 or more
                // gives nothing, which Blend ignores.
                Blend(x, y, r, g, b, Math.Min(1.0f, half + 0.5f - distance) * strength);
            }
        }

        /// <summary>Fill a convex polygon, anti-aliased by 4x4 supersampling.</summary>
        public void FillConvex(float[] xs, float[] ys, byte r, byte g, byte b)
        {
            var vertexCount = xs.Length;
            var left = (int)Math.Floor(Min(xs)); var right = (int)Math.Ceiling(Max(xs));
            var top = (int)Math.Floor(Min(ys)); var bottom = (int)Math.Ceiling(Max(ys));
            // The shoelace sum's sign gives the winding, so the edge test below works for either
            // vertex order.
            var area = 0.0f;
            for (var i = 0; i < vertexCount; i++)
            {
                var j = (i + 1) % vertexCount;
                area += xs[i] * ys[j] - xs[j] * ys[i];
            }
            var sign = area >= 0.0f ? 1.0f : -1.0f;
            for (var y = top; y <= bottom; y++)
            for (var x = left; x <= right; x++)
            {
                var hits = 0;
                for (var sy = 0; sy < 4; sy++)
                for (var sx = 0; sx < 4; sx++)
                {
                    // Sixteen samples at the centres of a 4x4 grid inside the pixel square.
                    var px = x + (sx + 0.5f) / 4.0f;
                    var py = y + (sy + 0.5f) / 4.0f;
                    var inside = true;
                    for (var i = 0; i < vertexCount && inside; i++)
                    {
                        var j = (i + 1) % vertexCount;
                        var cross = (xs[j] - xs[i]) * (py - ys[i]) - (ys[j] - ys[i]) * (px - xs[i]);
                        // A sample is inside when it is on the inner side of every edge (points on
                        // an edge count), which holds only for convex polygons.
                        if (cross * sign < 0.0f) inside = false;
                    }
                    if (inside) hits++;
                }
                // E.g. 8 hits of 16 blends at coverage 0.5.
                if (hits > 0) Blend(x, y, r, g, b, hits / 16.0f);
            }
        }

        /// <summary>
        /// Both read v[0], so an empty array throws.
        /// </summary>
        private static float Min(float[] v) { var m = v[0]; foreach (var x in v) { if (x < m) m = x; } return m; }
        private static float Max(float[] v) { var m = v[0]; foreach (var x in v) { if (x > m) m = x; } return m; }

        /// <summary>Deterministic +/- amount blotch on every non-transparent pixel.</summary>
        public void Speckle(int seed, float amount)
        {
            var random = new System.Random(seed);
            for (var i = 0; i < Rgba.Length; i += 4)
            {
                if (Rgba[i + 3] == 0) continue;
                // The offset lies between -amount and +amount, truncated toward zero, and is added
                // equally to all three channels.
                var d = (int)(((random.NextDouble() - 0.5) * 2.0) * amount);
                Rgba[i] = Clamp(Rgba[i] + d); Rgba[i + 1] = Clamp(Rgba[i + 1] + d); Rgba[i + 2] = Clamp(Rgba[i + 2] + d);
            }
        }

        private static byte Clamp(int v) => (byte)Math.Max(0, Math.Min(255, v));
    }
}
