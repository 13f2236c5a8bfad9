using System;

namespace PortalHeimSG1.Art
{
    /// <summary>
    /// The pool that fills an open gate: a round sheet of blue-white water, rings
    /// rippling out from the centre over a drifting tiled shimmer, brighter towards
    /// the rim.  The square canvas holds the disc (the water mesh maps its UVs
    /// 0.5 + 0.5cos, 0.5 + 0.5sin), see-through outside the circle.  The frames loop
    /// seamlessly.
    /// </summary>
    public static class Water
    {
        public const int Frames = 24;
        public const int Size = 256;

        private static readonly double[][] Stops =
        {
            new[] { 0.00, 8.0, 34.0, 92.0 },
            new[] { 0.30, 22.0, 84.0, 168.0 },
            new[] { 0.55, 60.0, 150.0, 228.0 },
            new[] { 0.80, 160.0, 214.0, 250.0 },
            new[] { 1.00, 246.0, 252.0, 255.0 },
        };

        /// <summary>Frame <paramref name="index"/> of the <see cref="Frames"/>-frame loop.</summary>
        public static Pixels Frame(int index)
        {
            var canvas = new Pixels(Size, Size);
            var phase = index / (double)Frames;
            const double Tau = 2.0 * Math.PI;
            for (var py = 0; py < Size; py++)
            for (var px = 0; px < Size; px++)
            {
                double x = (px + 0.5 - Size / 2.0) / (Size / 2.0);
                double y = (py + 0.5 - Size / 2.0) / (Size / 2.0);
                var radius = Math.Sqrt(x * x + y * y);
                double u = (px + 0.5) / Size;
                double v = (py + 0.5) / Size;
                // the noise is tiled, so moving it a whole number of tiles as the phase
                // runs 0..1 loops the frames
                var warp = (Fbm(u + phase, v - phase, 3, 3, 23) - 0.5) * 1.6;
                var shimmer = Fbm(u - phase, v + 2.0 * phase, 5, 5, 61);
                var sparkle = 1.0 - Math.Abs(2.0 * Fbm(u + 0.06 * warp + 2.0 * phase, v - 0.06 * warp + phase, 6, 6, 7) - 1.0);
                sparkle = Math.Pow(sparkle, 10.0);
                // concentric rings running outwards, whole turns of phase per loop
                var a1 = Tau * (6.0 * radius - 2.0 * phase) + warp;
                var a2 = Tau * (11.0 * radius - 3.0 * phase) + 0.7 * warp;
                var swell = 0.55 + 0.45 * SmoothStep(0.0, 0.35, radius);
                var height = swell * (Math.Sin(a1) + 0.45 * Math.Sin(a2));
                var slope = swell * Tau * (6.0 * Math.Cos(a1) + 0.45 * 11.0 * Math.Cos(a2)) / 60.0;
                // light from the upper left: the slope facing it brightens, the far side darkens
                var facing = radius > 1e-6 ? (-x - y) / (Math.Sqrt(2.0) * radius) : 0.0;
                var light = slope * facing;
                var t = 0.40 + 0.12 * height + 0.22 * light + 0.30 * (shimmer - 0.5) + 0.28 * sparkle;
                t += 0.22 * SmoothStep(0.72, 1.0, radius);            // the rim glows
                t += 0.18 * Math.Exp(-(radius * radius) / 0.02);       // and so does the heart
                double r, g, b;
                Ramp(Clamp01(t), out r, out g, out b);
                var coverage = Clamp01((1.0 - radius) * (Size / 2.0) + 0.5);
                var alpha = (205.0 + 50.0 * Clamp01(t)) * coverage;
                var i = (py * Size + px) * 4;
                canvas.Rgba[i] = ToByte(r);
                canvas.Rgba[i + 1] = ToByte(g);
                canvas.Rgba[i + 2] = ToByte(b);
                canvas.Rgba[i + 3] = ToByte(alpha);
            }
            return canvas;
        }

        private static void Ramp(double t, out double r, out double g, out double b)
        {
            for (var i = 1; i < Stops.Length; i++)
            {
                if (t > Stops[i][0]) continue;
                var f = (t - Stops[i - 1][0]) / (Stops[i][0] - Stops[i - 1][0]);
                r = Stops[i - 1][1] + (Stops[i][1] - Stops[i - 1][1]) * f;
                g = Stops[i - 1][2] + (Stops[i][2] - Stops[i - 1][2]) * f;
                b = Stops[i - 1][3] + (Stops[i][3] - Stops[i - 1][3]) * f;
                return;
            }
            r = Stops[Stops.Length - 1][1]; g = Stops[Stops.Length - 1][2]; b = Stops[Stops.Length - 1][3];
        }

        // Three octaves of tiled lattice noise, summed.
        private static double Fbm(double u, double v, int lu, int lv, int seed)
        {
            double sum = 0.0, amplitude = 0.5, norm = 0.0;
            for (var o = 0; o < 3; o++)
            {
                sum += amplitude * Noise(u, v, lu << o, lv << o, seed + o * 13);
                norm += amplitude;
                amplitude *= 0.5;
            }
            return sum / norm;
        }

        // One tiled lattice noise: smoothstep-interpolated hashes, the image tiles on both axes.
        private static double Noise(double u, double v, int lu, int lv, int seed)
        {
            u -= Math.Floor(u); v -= Math.Floor(v);
            var q = u * lu; var a = v * lv;
            var qi = (int)Math.Floor(q); var qj = (int)Math.Floor(a);
            var tx = q - qi; var ty = a - qj;
            tx = tx * tx * (3.0 - 2.0 * tx);
            ty = ty * ty * (3.0 - 2.0 * ty);
            var qi2 = (qi + 1) % lu; var qj2 = (qj + 1) % lv;
            qi %= lu; qj %= lv;
            var h00 = Hash(qi, qj, seed); var h10 = Hash(qi2, qj, seed);
            var h01 = Hash(qi, qj2, seed); var h11 = Hash(qi2, qj2, seed);
            return h00 + (h10 - h00) * tx + (h01 - h00) * ty + (h00 - h10 - h01 + h11) * tx * ty;
        }

        // Integer avalanche hash -> 0..1, from its low 24 bits.
        private static double Hash(int x, int y, int seed)
        {
            var h = unchecked(x * 374761393 + y * 668265263 + seed * 2147483647);
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1274126177);
            h = unchecked(h ^ (int)((uint)h >> 16));
            return (uint)(h & 0x00FFFFFF) / (double)0x01000000;
        }

        private static double Clamp01(double v) => v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
        private static double SmoothStep(double e0, double e1, double x) { var t = Clamp01((x - e0) / (e1 - e0)); return t * t * (3.0 - 2.0 * t); }
        private static byte ToByte(double v) => (byte)Math.Max(0.0, Math.Min(255.0, Math.Round(v)));
    }
}
