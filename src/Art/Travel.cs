using System;

namespace PortalHeimSG1.Art
{
    /// <summary>
    /// The travel gate's own art: a rune ring spanning .58-.80 of the plate's
    /// radius, and a frame spanning .81-.98 with nine glowing chevrunes on it.
    /// </summary>
    public static class Travel
    {
        public const int Size = 512;

        public const float WaterRadius = 0.56f;
        public const float RuneIn = 0.58f, RuneOut = 0.80f;
        public const float FrameIn = 0.81f, FrameOut = 0.98f;
        public const int ChevruneCount = 9;

        // A chevrune's shape: two slim quadrilaterals, in units of the chevrune's
        // scale, x outward along the spoke and y across it.
        private static readonly float[][] Quads =
        {
            new[] { 0.12f, 0.18f, 0.12f, 0.10f, -0.02f, 0f, -0.20f, 0f },
            new[] { -0.20f, 0f, -0.02f, 0f, 0.12f, -0.10f, 0.12f, -0.18f },
        };

        /// <summary>The rune ring: a stone band with the runes painted round it.</summary>
        public static Pixels RuneRing()
        {
            var c = new Pixels(Size, Size);
            const float scale = Size * 0.5f;
            Annulus(c, RuneIn * scale, RuneOut * scale, 112, 104, 92, 16.0f, 11);
            Runes.PaintRing(c, scale, scale, RuneIn * scale, RuneOut * scale, 36, 3);
            return c;
        }

        /// <summary>
        /// The frame: a stone band with nine chevrunes round it, glowing in the
        /// given colour, the first at the bottom.
        /// </summary>
        public static Pixels Frame(byte glowR = 255, byte glowG = 115, byte glowB = 26)
        {
            var c = new Pixels(Size, Size);
            const float scale = Size * 0.5f;
            Annulus(c, FrameIn * scale, FrameOut * scale, 96, 90, 80, 12.0f, 5);
            const float cx = Size * 0.5f, cy = Size * 0.5f;
            const float radius = 0.895f * scale;          // between the frame's two radii
            // Once shifted, a chevrune's x spans -0.16 to 0.16, so dividing the band's width by
            // 0.32 would fill it; 0.78 leaves a margin: 43.52 / 0.32 * 0.78 ≈ 106, about 34 pixels
            // deep.
            var chevruneScale = (FrameOut - FrameIn) * scale / 0.32f * 0.78f;
            for (var k = 0; k < ChevruneCount; k++)
            {
                // Starting at π/2 puts the first chevrune at larger y, below the centre; each next
                // one is 40° further on.
                var angle = Math.PI / 2.0 + 2.0 * Math.PI * k / ChevruneCount;
                Chevrune(c, cx, cy, radius, angle, chevruneScale, glowR, glowG, glowB);
            }
            return c;
        }

        private static void Chevrune(Pixels c, float cx, float cy, float radius, double angle, float scale, byte r, byte g, byte b)
        {
            var ux = (float)Math.Cos(angle); var uy = (float)Math.Sin(angle);
            foreach (var q in Quads)
            {
                var xs = new float[4]; var ys = new float[4];
                for (var i = 0; i < 4; i++)
                {
                    // The 0.04 centres the x span of -0.20 to 0.12 on the radius.
                    var ax = (q[i * 2] + 0.04f) * scale;
                    var ay = q[i * 2 + 1] * scale;
                    // Rotate into the plate: x runs along (ux, uy) and y along (-uy, ux).
                    xs[i] = cx + ux * (radius + ax) - uy * ay;
                    ys[i] = cy + uy * (radius + ax) + ux * ay;
                }
                c.FillConvex(xs, ys, r, g, b);
            }
        }

        // A speckled stone band, a little lighter towards its outer edge.
        private static void Annulus(Pixels c, float rIn, float rOut, byte r, byte g, byte b, float speckle, int seed)
        {
            var centre = c.Width / 2.0f;
            var centreY = c.Height / 2.0f;
            var random = new System.Random(seed);
            for (var y = 0; y < c.Height; y++)
            for (var x = 0; x < c.Width; x++)
            {
                var distance = (float)Math.Sqrt((x + 0.5f - centre) * (x + 0.5f - centre) + (y + 0.5f - centreY) * (y + 0.5f - centreY));
                // Coverage ramps over 1.5 pixels and is 0.5 exactly on each edge, which softens
                // the band's rims.
                var coverage = Math.Min(Clamp01((distance - rIn) / 1.5f + 0.5f), Clamp01((rOut - distance) / 1.5f + 0.5f));
                // Pixels outside draw no random number, so the speckle pattern depends on the
                // radii as well as the seed.
                if (coverage <= 0.0f) continue;
                var d = (float)(((random.NextDouble() - 0.5) * 2.0) * speckle);
                var across = ((distance - rIn) / (rOut - rIn) * 14.0f) - 7.0f;
                c.Blend(x, y, Clamp(r + d + across), Clamp(g + d + across), Clamp(b + d + across), coverage);
            }
        }

        private static float Clamp01(float v) => v < 0.0f ? 0.0f : (v > 1.0f ? 1.0f : v);
        private static byte Clamp(float v) => (byte)Math.Max(0.0f, Math.Min(255.0f, v));
    }
}
