using System;

namespace PortalHeimSG1.Art
{
    /// <summary>
    /// The two ring plates, each a square of speckled stone: the inner one with its
    /// runes round the band, the outer one with two grooves.
    /// </summary>
    public static class Textures
    {
        public const int Size = 1024;

        /// <summary>
        /// The inner ring's plate: <paramref name="runeCount"/> runes round the band
        /// between <paramref name="ringIn"/> and <paramref name="ringOut"/>, with the
        /// plate spanning the ring's outer diameter.
        /// </summary>
        public static Pixels InnerRing(float outerRadius, float ringIn, float ringOut, int runeCount)
        {
            var c = StoneBase(outerRadius, ringIn, ringOut, 18.0f, 112, 104, 92);
            // The plate spans the outer diameter, so with outerRadius 2 a unit is 256 pixels; the
            // ring radii below are turned into pixels with it.
            var pixelsPerUnit = Size / (2.0f * outerRadius);
            Runes.PaintRing(c, Size / 2.0f, Size / 2.0f, ringIn * pixelsPerUnit, ringOut * pixelsPerUnit, runeCount, 3);
            return c;
        }

        /// <summary>
        /// The outer ring's plate: two dark grooves either side of the band's centre.
        /// </summary>
        public static Pixels OuterRing(float outerRadius, float ringIn, float ringOut)
        {
            var c = StoneBase(outerRadius, ringIn, ringOut, 14.0f, 96, 90, 80);
            var pixelsPerUnit = Size / (2.0f * outerRadius);
            var mid = (ringIn + ringOut) * 0.5f * pixelsPerUnit;
            // Grooves sit 0.28 of the band's width either side of its middle: ringIn 1, ringOut 2
            // and outerRadius 2 put them at 384 ∓ 71.68, about 312 and 456 pixels.
            Circle(c, mid - (ringOut - ringIn) * 0.28f * pixelsPerUnit, 3.0f, 54, 50, 44);
            Circle(c, mid + (ringOut - ringIn) * 0.28f * pixelsPerUnit, 3.0f, 54, 50, 44);
            return c;
        }

        private static Pixels StoneBase(float outerRadius, float ringIn, float ringOut, float speckle, byte r, byte g, byte b)
        {
            var c = new Pixels(Size, Size);
            c.Fill(r, g, b, 255);
            c.Speckle(7, speckle);
            return c;
        }

        // A circle round the plate's centre, drawn as 720 short segments.
        private static void Circle(Pixels c, float radiusPx, float width, byte r, byte g, byte b)
        {
            var cx = c.Width / 2.0f;
            var cy = c.Height / 2.0f;
            // Each segment spans half a degree, about 4.5 pixels long at a radius of 512.
            for (var i = 0; i < 720; i++)
            {
                var from = 2.0 * Math.PI * i / 720.0;
                var to = 2.0 * Math.PI * (i + 1) / 720.0;
                c.Line(cx + (float)Math.Cos(from) * radiusPx, cy + (float)Math.Sin(from) * radiusPx,
                    cx + (float)Math.Cos(to) * radiusPx, cy + (float)Math.Sin(to) * radiusPx, width, r, g, b);
            }
        }
    }
}
