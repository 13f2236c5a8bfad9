using System;

namespace PortalHeimSG1.Art
{
    /// <summary>
    /// The pool that fills an open gate: a round sheet of blue-white water with rings
    /// rippling out from the centre and from a few drops around it, lit from the upper
    /// left and brighter towards the rim.  The square canvas holds the disc (the water
    /// mesh maps its UVs 0.5 + 0.5cos, 0.5 + 0.5sin), see-through outside the circle.
    /// The frames loop seamlessly.
    /// </summary>
    public static class Water
    {
        public const int Frames = 24;
        public const int Size = 256;

        // The ripples: where each starts (x, y in -1..1), its rings per unit, how many rings pass in one
        // loop (whole numbers, so the loop closes) and how strong it is.
        private static readonly double[][] Sources =
        {
            new[] { 0.0, 0.0, 6.0, 2.0, 1.0 },
            new[] { 0.0, 0.0, 11.0, 3.0, 0.45 },
            new[] { 0.45, -0.3, 9.0, 2.0, 0.35 },
            new[] { -0.5, 0.25, 8.0, 3.0, 0.3 },
            new[] { 0.1, 0.6, 13.0, 4.0, 0.25 },
        };

        private static readonly double[] Deep = { 10.0, 40.0, 110.0 };
        private static readonly double[] Light = { 235.0, 248.0, 255.0 };

        /// <summary>Frame <paramref name="index"/> of the <see cref="Frames"/>-frame loop.</summary>
        public static Pixels Frame(int index)
        {
            var canvas = new Pixels(Size, Size);
            var phase = index / (double)Frames;
            const double Tau = 2.0 * Math.PI;
            for (var py = 0; py < Size; py++)
            for (var px = 0; px < Size; px++)
            {
                // Pixel centres are mapped so the disc is the unit circle.
                double x = (px + 0.5 - Size / 2.0) / (Size / 2.0);
                double y = (py + 0.5 - Size / 2.0) / (Size / 2.0);
                var radius = Math.Sqrt(x * x + y * y);
                // The height of the surface and its slope towards the light (the upper left).
                double height = 0.0, slope = 0.0;
                foreach (var s in Sources)
                {
                    double dx = x - s[0], dy = y - s[1];
                    // The 1e-6 keeps the slope's divide finite at a source's own centre.
                    var distance = Math.Sqrt(dx * dx + dy * dy) + 1e-6;
                    // Because s[3] is a whole number, phase 1 shifts every angle by whole turns,
                    // and frame 24 matches frame 0.
                    var angle = Tau * (s[2] * distance - s[3] * phase);
                    // A ripple weakens with distance; at distance 1 it has a third of its
                    // strength.
                    var fade = s[4] / (1.0 + 2.0 * distance);
                    height += fade * Math.Sin(angle);
                    // Up to a constant factor, this is the slope along (−1, −1)/√2, which points
                    // toward the upper left because y grows downward.
                    slope += fade * Math.Cos(angle) * (-dx - dy) / (Math.Sqrt(2.0) * distance);
                }
                var t = 0.45 + 0.18 * height + 0.35 * slope;
                t += 0.25 * SmoothStep(0.75, 1.0, radius);              // the rim glows
                t += 0.2 * Math.Exp(-(radius * radius) / 0.02);         // and so does the heart
                t = Clamp01(t);
                // A one-pixel anti-aliased edge: full coverage inside 1 − 0.5/128 and none beyond
                // 1 + 0.5/128.
                var coverage = Clamp01((1.0 - radius) * (Size / 2.0) + 0.5);
                var i = (py * Size + px) * 4;
                for (var c = 0; c < 3; c++) canvas.Rgba[i + c] = ToByte(Deep[c] + (Light[c] - Deep[c]) * t);
                // Inside the disc, alpha runs from 205 to 255, so darker water is slightly
                // see-through.
                canvas.Rgba[i + 3] = ToByte((205.0 + 50.0 * t) * coverage);
            }
            return canvas;
        }

        private static double Clamp01(double v) => v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
        private static double SmoothStep(double e0, double e1, double x) { var t = Clamp01((x - e0) / (e1 - e0)); return t * t * (3.0 - 2.0 * t); }
        private static byte ToByte(double v) => (byte)Math.Max(0.0, Math.Min(255.0, Math.Round(v)));
    }
}
