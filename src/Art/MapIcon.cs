using System;

namespace PortalHeimSG1.Art
{
    /// <summary>
    /// The map pin: a cream ring with nine dark notches and a bar across its top,
    /// drawn at a size the map scales down.
    /// </summary>
    public static class MapIcon
    {
        /// <summary>
        /// The map scales this 128 px drawing down, so every measure below is in pixels of the 128
        /// × 128 canvas.
        /// </summary>
        public const int Size = 128;

        private const byte R = 244, G = 236, B = 214;     // cream

        public static Pixels Draw()
        {
            var canvas = new Pixels(Size, Size);
            // The centre is (63.5, 71), so the ring's outer edge at radius 56 just reaches the
            // bottom row (71 + 56 = 127).
            const float centreX = (Size - 1) / 2.0f, centreY = (Size - 1) / 2.0f + 7.5f;

            // Nine dark triangles cut into the ring, one every forty degrees from the
            // top: each points inward to 38.5 px and is 13.2 px wide at 52 px.
            var gaps = new float[9][];
            for (var k = 0; k < 9; k++)
            {
                // The angle is 90° − 40k. Because rows grow downward, k = 0 lies on +y, and nine
                // steps of 40° close the full circle.
                var angle = (90.0f - k * 40.0f) * (float)Math.PI / 180.0f;
                float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
                const float apexDistance = 38.5f, baseDistance = 52f, halfWidth = 6.6f;
                // The apex comes first. The two base corners sit ±6.6 px along the perpendicular
                // (−sin, cos).
                gaps[k] = new[]
                {
                    centreX + cos * apexDistance, centreY + sin * apexDistance,
                    centreX + cos * baseDistance - sin * halfWidth, centreY + sin * baseDistance + cos * halfWidth,
                    centreX + cos * baseDistance + sin * halfWidth, centreY + sin * baseDistance - cos * halfWidth,
                };
            }
            for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                var dx = x - centreX; var dy = y - centreY;
                var dist = (float)Math.Sqrt(dx * dx + dy * dy);
                // The product of three edge coverages gives an anti-aliased ring between radius 35
                // and 56, cut flat where the bar takes over (the bar reaches y = 36.5).
                var disc = Cover(56.0f - dist) * Cover(dist - 35.0f) * Cover(y - 35.5f);   // below the flat-top
                var black = 0.0f;
                // Max rather than sum, so where two notches overlap they never darken past full
                // black.
                foreach (var gap in gaps) black = Math.Max(black, InsideTriangle(x, y, gap));
                canvas.Blend(x, y, R, G, B, disc * (1.0f - black));
            }

            // The bar across the top.
            canvas.FillConvex(new[] { 20f, 108f, 122f, 6f }, new[] { 36.5f, 36.5f, 22.0f, 22.0f }, R, G, B);
            return canvas;
        }

        /// <summary>
        /// Maps a signed distance to coverage: 0 at −0.5 px, 1 at +0.5 px, linear in between. For
        /// example, 0.2 px inside gives 0.7.
        /// </summary>
        private static float Cover(float signedDistance) => Math.Max(0.0f, Math.Min(1.0f, signedDistance + 0.5f));

        /// <summary>How much of the pixel at (px, py) the triangle covers, 0..1.</summary>
        private static float InsideTriangle(float px, float py, float[] t)
        {
            // The triangle's winding sets the sign, so edge distances come out positive outside
            // whichever way the vertices run.
            float sign = (t[2] - t[0]) * (t[5] - t[1]) - (t[4] - t[0]) * (t[3] - t[1]) >= 0.0f ? 1.0f : -1.0f;
            var distance = float.MinValue;
            for (var i = 0; i < 3; i++)
            {
                var j = (i + 1) % 3;
                var ex = t[j * 2] - t[i * 2]; var ey = t[j * 2 + 1] - t[i * 2 + 1];
                var length = (float)Math.Sqrt(ex * ex + ey * ey);
                var cross = ex * (py - t[i * 2 + 1]) - ey * (px - t[i * 2]);
                // The largest signed edge distance is negative inside and about the distance to
                // the nearest edge outside.
                distance = Math.Max(distance, -sign * cross / length);
            }
            return Cover(-distance);
        }
    }
}
