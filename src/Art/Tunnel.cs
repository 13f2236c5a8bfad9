/*
 * Paints each frame of a looping tunnel pixel by pixel. A pixel's angle and inverse radius become
 * tunnel coordinates, two noise fields warp them, two fractal sums give a band density, and the
 * Stops ramp turns that into a colour before the glow, bloom and edge dimming are added. All noise
 * tiles with period 1 in both coordinates, and the frame's phase is only added to v, so frame 36
 * would repeat frame 0.
 */
using System;

namespace PortalHeimSG1.Art
{
    /// <summary>
    /// The travel tunnel: swirling bands running away into the distance, deep
    /// indigo at the edge to near-white where they are densest, with a white glow
    /// and a faint bloom at the centre.  The frames loop seamlessly.
    /// </summary>
    public static class Tunnel
    {
        public const int Frames = 36;
        public const int Width = 384;
        public const int Height = 216;

        /// <summary>
        /// Rows are {t, r, g, b} with t rising from 0 to 1; Ramp interpolates between neighbouring
        /// rows.
        /// </summary>
        private static readonly double[][] Stops =
        {
            new[] { 0.00, 6.0, 8.0, 44.0 },
            new[] { 0.30, 26.0, 36.0, 140.0 },
            new[] { 0.55, 70.0, 120.0, 225.0 },
            new[] { 0.78, 165.0, 210.0, 255.0 },
            new[] { 1.00, 255.0, 250.0, 242.0 },
        };

        /// <summary>Frame <paramref name="frame"/> of the <see cref="Frames"/>-frame loop.</summary>
        public static Pixels Frame(int frame)
        {
            var canvas = new Pixels(Width, Height);
            var phase = frame / (double)Frames;
            for (var py = 0; py < Height; py++)
            for (var px = 0; px < Width; px++)
            {
                // Both axes are divided by half the height so circles stay round: y spans -1..1, x
                // about -1.78..1.78.
                double x = (px + 0.5 - Width / 2.0) / (Height / 2.0);
                double y = (py + 0.5 - Height / 2.0) / (Height / 2.0);
                var radius = Math.Sqrt(x * x + y * y);
                var swirl = Math.Atan2(y, x);
                // Depth grows toward the centre (radius 1 gives about 0.38, radius 0 gives 4.2);
                // the 0.1 keeps the centre finite.
                var depth = 0.42 / (radius + 0.1);
                // the noise is tiled, so the phase running 0..1 loops the frames
                var tunnelU = swirl / (2.0 * Math.PI) + 0.07 * depth;
                // The atan2 jump from pi to -pi shifts u by exactly 1, which the tiled noise
                // hides.
                var tunnelV = depth + phase;
                // The warp moves u by up to ±0.11 and v by up to ±0.15.
                var flowX = (Noise(tunnelU, tunnelV, 4, 3, 91) - 0.5) * 0.22;
                var flowY = (Noise(tunnelU, tunnelV, 4, 3, 17) - 0.5) * 0.30;
                var u = tunnelU + flowX;
                var v = tunnelV + flowY;
                var density = Fbm(u, v, 6, 3, 5);
                var fine = 1.0 - Math.Abs(2.0 * Fbm(u, v, 7, 4, 41) - 1.0);
                // The ridge peaks where the noise is 0.5; the sixth power keeps only thin lines,
                // e.g. 0.9 becomes about 0.53 and 0.5 about 0.016.
                fine = Math.Pow(fine, 6.0);
                // Density 0.28 maps to 0 and 0.83 to 0.9 before the ridge is added, so the sum can
                // pass 1; it is clamped below.
                density = Clamp01((density - 0.28) / 0.55) * 0.90 + fine * 0.55;
                var falloff = Clamp01(1.0 - radius / 1.55);
                double r, g, b;
                Ramp(Clamp01(density * (0.5 + 0.55 * falloff)), out r, out g, out b);
                // centre: white glow into the axis plus a wide faint central bloom
                var glow = Math.Exp(-(radius * radius) / (0.05 * 0.05 + 1e-6));
                var bloom = Math.Exp(-(radius * radius) / 0.09);
                r += glow * 255.0 + bloom * 70.0;
                g += glow * 250.0 + bloom * 55.0;
                b += glow * 235.0 + bloom * 35.0;
                // No dimming inside radius 0.9, down to 0.55 at radius 2, about where the corners
                // lie.
                var dim = 1.0 - 0.45 * SmoothStep(0.9, 2.0, radius);
                var index = (py * Width + px) * 4;
                canvas.Rgba[index] = ToByte(r * dim);
                canvas.Rgba[index + 1] = ToByte(g * dim);
                canvas.Rgba[index + 2] = ToByte(b * dim);
                canvas.Rgba[index + 3] = 255;
            }
            return canvas;
        }

        private static void Ramp(double t, out double r, out double g, out double b)
        {
            for (var i = 1; i < Stops.Length; i++)
            {
                // E.g. t 0.4 stops at the 0.55 row: f is 0.4, so red is 26+44*0.4, about 43.6.
                if (t > Stops[i][0]) continue;
                var f = (t - Stops[i - 1][0]) / (Stops[i][0] - Stops[i - 1][0]);
                r = Stops[i - 1][1] + (Stops[i][1] - Stops[i - 1][1]) * f;
                g = Stops[i - 1][2] + (Stops[i][2] - Stops[i - 1][2]) * f;
                b = Stops[i - 1][3] + (Stops[i][3] - Stops[i - 1][3]) * f;
                return;
            }
            // Reached only when t is above 1.
            r = Stops[Stops.Length - 1][1]; g = Stops[Stops.Length - 1][2]; b = Stops[Stops.Length - 1][3];
        }

        // Four octaves of tiled lattice noise, summed.
        private static double Fbm(double u, double v, int lu, int lv, int seed)
        {
            double sum = 0.0, amplitude = 0.5, norm = 0.0;
            for (var o = 0; o < 4; o++)
            {
                // Shifting keeps the lattice counts whole numbers, so every octave still tiles.
                sum += amplitude * Noise(u, v, lu << o, lv << o, seed + o * 13);
                norm += amplitude;
                amplitude *= 0.5;
            }
            // Dividing by 0.9375 keeps the result in 0..1.
            return sum / norm;
        }

        // One tiled lattice noise: smoothstep-interpolated hashes, the image tiles on both axes.
        private static double Noise(double u, double v, int lu, int lv, int seed)
        {
            u -= Math.Floor(u); v -= Math.Floor(v);
            var x = u * lu; var y = v * lv;
            var xi = (int)Math.Floor(x); var yi = (int)Math.Floor(y);
            var tx = x - xi; var ty = y - yi;
            // The smoothstep weights have zero slope at lattice points, so cells join without
            // creases.
            tx = tx * tx * (3.0 - 2.0 * tx);
            ty = ty * ty * (3.0 - 2.0 * ty);
            // The far neighbour wraps to cell 0, joining the last cell to the first.
            var xi2 = (xi + 1) % lu; var yi2 = (yi + 1) % lv;
            xi %= lu; yi %= lv;
            var h00 = Hash(xi, yi, seed); var h10 = Hash(xi2, yi, seed);
            var h01 = Hash(xi, yi2, seed); var h11 = Hash(xi2, yi2, seed);
            return h00 + (h10 - h00) * tx + (h01 - h00) * ty + (h00 - h10 - h01 + h11) * tx * ty;
        }

        // Integer avalanche hash -> 0..1, from its low 24 bits.
        private static double Hash(int x, int y, int seed)
        {
            var h = unchecked(x * 374761393 + y * 668265263 + seed * 2147483647);
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1274126177);
            h = unchecked(h ^ (int)((uint)h >> 16));
            // The low 24 bits over 2^24 give a value in [0, 1).
            return (h & 0x00FFFFFF) / (double)0x01000000;
        }

        private static double Clamp01(double v) => v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
        private static double SmoothStep(double e0, double e1, double x) { var t = Clamp01((x - e0) / (e1 - e0)); return t * t * (3.0 - 2.0 * t); }
        private static byte ToByte(double v) => (byte)Math.Max(0.0, Math.Min(255.0, Math.Round(v)));
    }
}
