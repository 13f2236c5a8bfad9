using System;

namespace PortalHeimSG1.Art
{
    /// <summary>
    /// The gate's script.  A glyph is its strokes, each a polyline in glyph units:
    /// x in 0..1 across the slot, y in 0..2 along it; a glyph point (gx, gy) is drawn
    /// at ((gx-0.5)*s*1.2, (gy-1)*s) from the slot's centre.
    /// </summary>
    public static class Runes
    {
        /// <summary>
        /// These let each table entry below be written as a flat list of coordinates.
        /// </summary>
        private static float[] L(params float[] xy) => xy;
        private static float[][] P(params float[][] lines) => lines;

        /// <summary>How many glyphs there are.</summary>
        public static int GlyphCount => Glyphs.Length;

        /// <summary>The strokes of the <c>index</c>'th glyph, each a flattened polyline (x0,y0,x1,y1,...) in glyph units (x 0..1, y 0..2).</summary>
        public static float[][] Lines(int glyph) => Glyphs[glyph];

        /// <summary>Every glyph in a row across the canvas, each centred in its own cell.</summary>
        public static void PaintSheet(Pixels canvas)
        {
            // Each glyph gets an equal cell. For example, width 960 gives 40 px cells and a scale
            // of 12.
            var cell = (float)canvas.Width / Glyphs.Length;
            // A glyph is then 1.2 × scale wide (0.36 of its cell) and 2 × scale tall.
            var scale = cell * 0.3f;
            for (var glyph = 0; glyph < Glyphs.Length; glyph++)
            {
                var centreX = cell * (glyph + 0.5f);
                var centreY = canvas.Height / 2.0f;
                foreach (var stroke in Glyphs[glyph])
                {
                    // Consecutive points form segments, so a stroke with fewer than two points
                    // draws nothing.
                    for (var k = 0; k + 3 < stroke.Length; k += 2)
                    {
                        canvas.Line(centreX + (stroke[k] - 0.5f) * scale * 1.2f, centreY + (stroke[k + 1] - 1.0f) * scale,
                            centreX + (stroke[k + 2] - 0.5f) * scale * 1.2f, centreY + (stroke[k + 3] - 1.0f) * scale,
                            scale * 0.28f, 42, 38, 34);
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: PaintRing picks glyphs by (slot + seed) modulo the count, and Lines picks
        /// by index.
        /// </summary>
        private static readonly float[][][] Glyphs =
        {
            /* Fehu     */ P(L(0.3f,0, 0.3f,2), L(0.3f,1.4f, 0.8f,1.9f), L(0.3f,0.8f, 0.8f,1.3f)),
            /* Uruz     */ P(L(0.15f,0, 0.15f,2, 0.8f,1.3f, 0.8f,0)),
            /* Thurisaz */ P(L(0.2f,0, 0.2f,2), L(0.2f,1.5f, 0.8f,1, 0.2f,0.5f)),
            /* Ansuz    */ P(L(0.2f,0, 0.2f,2), L(0.2f,1.8f, 0.8f,1.3f), L(0.2f,1.2f, 0.8f,0.7f)),
            /* Raidho   */ P(L(0.2f,0, 0.2f,2, 0.8f,1.5f, 0.2f,1), L(0.2f,1, 0.8f,0)),
            /* Kaunan   */ P(L(0.8f,1.7f, 0.2f,1, 0.8f,0.3f)),
            /* Gebo     */ P(L(0.15f,0.1f, 0.85f,1.9f), L(0.15f,1.9f, 0.85f,0.1f)),
            /* Wunjo    */ P(L(0.2f,0, 0.2f,2, 0.8f,1.5f, 0.2f,1)),
            /* Hagalaz  */ P(L(0.15f,0, 0.15f,2), L(0.85f,0, 0.85f,2), L(0.15f,1.3f, 0.85f,0.7f)),
            /* Naudiz   */ P(L(0.5f,0, 0.5f,2), L(0.15f,1.3f, 0.85f,0.7f)),
            /* Isaz     */ P(L(0.5f,0, 0.5f,2)),
            /* Jera     */ P(L(0.55f,1.95f, 0.2f,1.55f, 0.55f,1.15f), L(0.45f,0.85f, 0.8f,0.45f, 0.45f,0.05f)),
            /* Eihwaz   */ P(L(0.5f,0, 0.5f,2), L(0.5f,2, 0.85f,1.7f), L(0.5f,0, 0.15f,0.3f)),
            /* Perthro  */ P(L(0.2f,0, 0.2f,2, 0.8f,1.6f, 0.8f,0.6f, 0.2f,0)),
            /* Algiz    */ P(L(0.5f,0, 0.5f,2), L(0.5f,1, 0.15f,2), L(0.5f,1, 0.85f,2)),
            /* Sowilo   */ P(L(0.7f,2, 0.3f,1.35f, 0.7f,0.65f, 0.3f,0)),
            /* Tiwaz    */ P(L(0.5f,0, 0.5f,2), L(0.5f,2, 0.15f,1.5f), L(0.5f,2, 0.85f,1.5f)),
            /* Berkanan */ P(L(0.2f,0, 0.2f,2), L(0.2f,2, 0.8f,1.5f, 0.2f,1), L(0.2f,1, 0.8f,0.5f, 0.2f,0)),
            /* Ehwaz    */ P(L(0.15f,0, 0.15f,2), L(0.85f,0, 0.85f,2), L(0.15f,2, 0.5f,1.4f, 0.85f,2)),
            /* Mannaz   */ P(L(0.15f,0, 0.15f,2), L(0.85f,0, 0.85f,2), L(0.15f,2, 0.85f,1), L(0.85f,2, 0.15f,1)),
            /* Laguz    */ P(L(0.3f,0, 0.3f,2), L(0.3f,2, 0.75f,1.4f)),
            /* Ingwaz   */ P(L(0.5f,2, 0.9f,1, 0.5f,0, 0.1f,1, 0.5f,2)),
            /* Dagaz    */ P(L(0.15f,0, 0.15f,2, 0.85f,0, 0.85f,2, 0.15f,0)),
            /* Othala   */ P(L(0.2f,0, 0.5f,0.8f, 0.8f,0), L(0.5f,2, 0.15f,1.4f, 0.5f,0.8f, 0.85f,1.4f, 0.5f,2)),
        };

        /// <summary>
        /// <paramref name="count"/> glyphs round a ring, starting at glyph
        /// <paramref name="seed"/>: each along its spoke, with a light shadow
        /// stroke under the dark one.
        /// </summary>
        public static void PaintRing(Pixels canvas, float cx, float cy, float radiusIn, float radiusOut, int count, int seed)
        {
            var mid = (radiusIn + radiusOut) * 0.5f;
            // The smaller of two limits applies: 2 × scale fills 72% of the band, and 1.2 × scale
            // stays within half the arc per slot. For example, mid 200 with 39 slots gives an arc
            // of 32.2, so the arc limit is 13.5.
            var scale = Math.Min((radiusOut - radiusIn) * 0.72f / 2.0f, 2.0f * (float)Math.PI * mid / count * 0.42f);
            // Strokes are never thinner than 2.5 px, however small the ring.
            var strokeWidth = Math.Max(2.5f, scale * 0.30f);
            for (var slot = 0; slot < count; slot++)
            {
                var glyph = Glyphs[(slot + seed) % Glyphs.Length];
                // Slot 0 lies along +x, and the slots are spaced evenly around the full circle.
                var angle = 2.0 * Math.PI * slot / count;
                float ux = (float)Math.Cos(angle), uy = (float)Math.Sin(angle);
                // The tangent is the spoke direction turned 90°.
                float tx = -uy, ty = ux;
                foreach (var stroke in glyph)
                {
                    for (var k = 0; k + 3 < stroke.Length; k += 2)
                    {
                        GlyphPosition(stroke[k], stroke[k + 1], out var ax, out var ay, scale, cx, cy, ux, uy, tx, ty, mid);
                        GlyphPosition(stroke[k + 2], stroke[k + 3], out var bx, out var by, scale, cx, cy, ux, uy, tx, ty, mid);
                        // The pale shadow goes down first, offset by 1.5 px at 55% strength, so
                        // the dark stroke covers most of it.
                        canvas.Line(ax + 1.5f, ay - 1.5f, bx + 1.5f, by - 1.5f, strokeWidth, 190, 184, 170, 0.55f);
                        canvas.Line(ax, ay, bx, by, strokeWidth, 42, 38, 34);
                    }
                }
            }
        }

        /// <summary>Glyph point (gx, gy), gx 0..1 across the slot (centre 0.5), gy 0..2 along the spoke: tangential ±0.6*scale, radial from the slot's middle radius.</summary>
        private static void GlyphPosition(float gx, float gy, out float x, out float y, float scale, float cx, float cy, float ux, float uy, float tx, float ty, float mid)
        {
            var tangential = (gx - 0.5f) * scale * 1.2f;
            // gy 0..2 runs from mid − scale to mid + scale, so a higher gy lies farther out.
            var radial = (gy - 1.0f) * scale;
            x = cx + ux * (mid + radial) + tx * tangential;
            y = cy + uy * (mid + radial) + ty * tangential;
        }
    }
}
