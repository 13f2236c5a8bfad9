using System.Collections.Generic;
using UnityEngine;
using PortalHeimSG1.Art;

namespace PortalHeimSG1
{
    /// <summary>
    /// Every bit of solid geometry the gate needs, built in code.
    ///
    /// All radial solids are built here with explicit UVs and normals so the
    /// material's colour bands map cleanly.
    /// </summary>
    internal static class GateMeshes
    {
        // Proportions, in metres.
        public const float OuterRadius = 1.7f;      // outside of the outer (metal) ring
        /// <summary>
        /// This equals InnerRingOut, so the metal ring and the black core ring meet with no gap.
        /// </summary>
        public const float OuterRingIn = 1.42f;     // inner face of the metal ring
        public const float InnerRingIn = 1.14f;     // inner face of the black (stone) core ring
        public const float InnerRingOut = 1.42f;    // outer face of the black ring
        public const float OuterHalfDepth = 0.16f; // metal lip-to-lip thickness (0.32 m)
        /// <summary>
        /// The metal is 0.05 m thicker than the core on each side, so it stands proud of the core
        /// on both faces.
        /// </summary>
        public const float InnerHalfDepth = 0.11f;  // black core thickness (0.22 m)
        public const float ChevruneProtrusion = 0.05f;
        public const int ChevruneCount = 9;         // SG-1 portals have nine

        /// <summary>
        /// 96 segments is 3.75 degrees each. An Annulus builds 96 × 4 quads × 4 = 1536 vertices,
        /// well within a 16-bit index buffer.
        /// </summary>
        private const int Segments = 96;

        /// <summary>
        /// Flat annulus in the XY plane (normal +Z), with both faces and both rims.
        /// UVs are a planar projection against a fixed reference size rather than the
        /// mesh's true radius, so every ring shares the same UV space.
        /// </summary>
        public static Mesh Annulus(string name, float radiusIn, float radiusOut, float halfDepth)
        {
            // A reference of 3.4 m maps the outer radius to the UV edge. At angle 0, radius 1.7
            // gives u = 1.7 / 3.4 + 0.5 = 1.0 and radius 1.14 gives about 0.835.
            const float reference = OuterRadius * 2f;
            var builder = new Builder();
            for (int i = 0; i < Segments; i++)
            {
                float a0 = 2f * Mathf.PI * i / Segments;
                float a1 = 2f * Mathf.PI * (i + 1) / Segments;
                var d0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
                var d1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));

                // Only the +Z face has u mirrored, so the two faces are mirror images in UV space
                // and the bands read the same way round from either side.
                foreach (float z in new[] { halfDepth, -halfDepth })
                {
                    var normal = new Vector3(0f, 0f, Mathf.Sign(z));
                    bool forward = z > 0f;

                    // Front or back face. Winding is handled in Builder.Quad, so write the corners
                    // in the same radial order for both faces and let the builder fix handedness.
                    builder.Quad(
                        new Vector3(d0.x * radiusIn, d0.y * radiusIn, z),
                        new Vector3(d0.x * radiusOut, d0.y * radiusOut, z),
                        new Vector3(d1.x * radiusOut, d1.y * radiusOut, z),
                        new Vector3(d1.x * radiusIn, d1.y * radiusIn, z),
                        normal,
                        Planar(d0 * radiusIn, reference, forward),
                        Planar(d0 * radiusOut, reference, forward),
                        Planar(d1 * radiusOut, reference, forward),
                        Planar(d1 * radiusIn, reference, forward));
                }

                Wall(builder, d0, d1, radiusOut, halfDepth, true, reference);
                Wall(builder, d0, d1, radiusIn, halfDepth, false, reference);
            }
            return builder.ToMesh(name);
        }

        /// <summary>Filled disc in XY with a full +Z normal, for the water.</summary>
        public static Mesh Disc(float radius, int segments)
        {
            var vertices = new List<Vector3> { Vector3.zero };
            var uvs = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            var normals = new List<Vector3> { new Vector3(0f, 0f, 1f) };
            var triangles = new List<int>();

            for (int i = 0; i < segments; i++)
            {
                float a = 2f * Mathf.PI * i / segments;
                float x = Mathf.Cos(a);
                float y = Mathf.Sin(a);
                vertices.Add(new Vector3(x * radius, y * radius, 0f));
                // The unit circle maps onto the 0..1 square, with the centre vertex at (0.5, 0.5).
                uvs.Add(new Vector2(0.5f + x * 0.5f, 0.5f + y * 0.5f));
                normals.Add(new Vector3(0f, 0f, 1f));

                // The last triangle wraps back to vertex 1, closing the fan. With segments = 4 the
                // triangles are (0,1,2), (0,2,3), (0,3,4) and (0,4,1).
                int next = 1 + (i + 1) % segments;
                // The winding here is fixed by index order and is not checked as it is in Builder.
                triangles.Add(0);
                triangles.Add(1 + i);
                triangles.Add(next);
            }

            var mesh = new Mesh { name = "SG1Water" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A prism whose cross-section is a wedge: horizontal across its width, and inclined in Z.
        /// Width runs along X, the slope along Z, falling from yTop at zStart to yBottom at zEnd.
        /// </summary>
        public static Mesh Ramp(float halfWidth, float zStart, float zEnd, float yTop, float yBottom)
        {
            // 0.25 per metre maps -2..2 m on X and Z onto 0..1.
            Vector2 Uv(Vector3 p) => new Vector2(0.5f + p.x * 0.25f, 0.5f + p.z * 0.25f);

            var builder = new Builder();
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n) =>
                builder.Quad(a, b, c, d, n, Uv(a), Uv(b), Uv(c), Uv(d));

            float half = halfWidth;
            var topBack = new Vector3(-half, yTop, zStart);
            var topFront = new Vector3(half, yTop, zStart);
            var lipBack = new Vector3(-half, yBottom, zEnd);
            var lipFront = new Vector3(half, yBottom, zEnd);
            var floorBack = new Vector3(-half, yBottom, zStart);
            var floorFront = new Vector3(half, yBottom, zStart);

            float rise = yTop - yBottom;
            float run = zEnd - zStart;
            float length = Mathf.Sqrt(rise * rise + run * run);
            // This is perpendicular to the slope's direction (0, -rise, run). For rise 0.3 and run
            // 0.4, length is 0.5 and the normal is (0, 0.8, 0.6).
            var slope = new Vector3(0f, run / length, rise / length);

            Face(topBack, topFront, lipFront, lipBack, slope);
            Face(topBack, topFront, floorFront, floorBack, new Vector3(0f, 0f, -1f));
            Face(floorBack, floorFront, lipFront, lipBack, new Vector3(0f, -1f, 0f));
            // floorBack is repeated, so this quad is really a triangle. Its second triangle has
            // zero area and is left unswapped.
            Face(topBack, lipBack, floorBack, floorBack, new Vector3(-1f, 0f, 0f));
            Face(topFront, lipFront, floorFront, floorFront, new Vector3(1f, 0f, 0f));

            return builder.ToMesh("SG1Ramp");
        }

        /// <summary>
        /// Extruded rune glyph built from its stroke outline, raised on both faces of the ring.
        /// </summary>
        public static Mesh Rune(int glyph)
        {
            var builder = new Builder();
            const float depth = 0.21f;
            foreach (float[] chain in Runes.Lines(glyph))
            {
                // Consecutive pairs are joined as a polyline, so n pairs give n - 1 strokes. A
                // chain with fewer than two pairs draws nothing, and an odd trailing value is
                // ignored.
                for (int i = 0; i + 3 < chain.Length; i += 2)
                {
                    // The first value of each pair goes to Y and the second to X. The pair (0.5,
                    // 1) lands on the origin, and Y is stretched 1.2 times.
                    var p = new Vector2((chain[i + 1] - 1f) * RuneScale, (chain[i + 0] - 0.5f) * RuneScale * 1.2f);
                    var q = new Vector2((chain[i + 3] - 1f) * RuneScale, (chain[i + 2] - 0.5f) * RuneScale * 1.2f);
                    Stroke(builder, p, q, depth, depth - RunePlate, false);
                    // The back copy sits at -depth with Y mirrored.
                    Stroke(builder, p, q, -depth, -depth + RunePlate, true);
                }
            }
            return builder.ToMesh($"SG1Rune{glyph}");
        }

        private const float RuneScale = 0.125f;
        private const float RuneStroke = 0.034f; // stroke width
        private const float RunePlate = 0.035f;  // relief thickness

        /// <summary>
        /// One segment as a little box: a flat slab, then four side walls whose out-facing side
        /// is checked against the slab's own centre.
        /// </summary>
        private static void Stroke(Builder b, Vector2 p, Vector2 q, float zOuter, float zInner, bool mirror)
        {
            if (mirror) { p = new Vector2(p.x, -p.y); q = new Vector2(q.x, -q.y); }
            float dx = q.x - p.x, dy = q.y - p.y;
            float length = Mathf.Sqrt(dx * dx + dy * dy);
            // Zero-length segments are skipped. This also keeps the division below finite.
            if (length < 1e-5f) return;
            float tx = dx / length, ty = dy / length;   // along
            float nx = -ty, ny = tx;                    // across
            float half = RuneStroke * 0.5f;

            // The box reaches half a stroke width past each end, so strokes that meet in a chain
            // overlap at the joint.
            var corners = new[]
            {
                new Vector2(p.x - tx * half + nx * half, p.y - ty * half + ny * half),
                new Vector2(q.x + tx * half + nx * half, q.y + ty * half + ny * half),
                new Vector2(q.x + tx * half - nx * half, q.y + ty * half - ny * half),
                new Vector2(p.x - tx * half - nx * half, p.y - ty * half - ny * half),
            };

            // The slab faces the camera.
            var front = new Vector3(0f, 0f, Mathf.Sign(zOuter));
            b.Quad(
                new Vector3(corners[0].x, corners[0].y, zOuter), new Vector3(corners[1].x, corners[1].y, zOuter),
                new Vector3(corners[2].x, corners[2].y, zOuter), new Vector3(corners[3].x, corners[3].y, zOuter), front,
                Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);

            // Sides: each is its own pair of edges, and its facing is decided from the slab's centre.
            for (int k = 0; k < 4; k++)
            {
                Vector2 p0 = corners[k], p1 = corners[(k + 1) % 4];
                float ex = p1.x - p0.x, ey = p1.y - p0.y;
                float ew = Mathf.Sqrt(ex * ex + ey * ey);
                // The midpoint of diagonal corners 0 and 2 is the rectangle's centre. Flipping any
                // side normal that points towards it makes every wall face outward.
                Vector2 centre = new Vector2((corners[0].x + corners[2].x) * 0.5f, (corners[0].y + corners[2].y) * 0.5f);
                var facing = new Vector3(ey / ew, -ex / ew, 0f);
                Vector2 mid = (p0 + p1) * 0.5f;
                if (facing.x * (mid.x - centre.x) + facing.y * (mid.y - centre.y) < 0f) facing *= -1f;
                b.Quad(
                    new Vector3(p0.x, p0.y, zInner), new Vector3(p0.x, p0.y, zOuter),
                    new Vector3(p1.x, p1.y, zOuter), new Vector3(p1.x, p1.y, zInner), facing,
                    Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            }
        }

        /// <summary>One lathe segment of a cylindrical wall, facing outward or inward.</summary>
        private static void Wall(Builder b, Vector2 d0, Vector2 d1, float radius, float halfDepth, bool outward,
            float reference)
        {
            var n0 = new Vector3(d0.x, d0.y, 0f) * (outward ? 1f : -1f);
            var n1 = new Vector3(d1.x, d1.y, 0f) * (outward ? 1f : -1f);
            var p0 = d0 * radius;
            var p1 = d1 * radius;
            // The same UV is used at both depths, so the rim samples the colour band at its own
            // radius, unmirrored like the -Z face.
            var uv0 = Planar(p0, reference);
            var uv1 = Planar(p1, reference);

            // The p0 edge gets n0 and the p1 edge gets n1, matching the start/end split in
            // Builder.Quad. Vertices stay separate, yet shading runs smoothly round the rim.
            b.Quad(
                new Vector3(p0.x, p0.y, -halfDepth), new Vector3(p0.x, p0.y, halfDepth),
                new Vector3(p1.x, p1.y, halfDepth), new Vector3(p1.x, p1.y, -halfDepth),
                n0, n1, uv0, uv0, uv1, uv1);
        }

        /// <summary>
        /// Maps -reference/2..reference/2 onto 0..1, with x negated first when mirrored.
        /// </summary>
        private static Vector2 Planar(Vector2 p, float reference, bool mirror = false)
            => new Vector2((mirror ? -p.x : p.x) / reference + 0.5f, p.y / reference + 0.5f);

        /// <summary>The 3D chevrune: an extruded arrow outline.</summary>
        public static Mesh Chevrune()
        {
            var outline = new[]
            {
                new Vector2(0.1200f,  0.1800f),
                new Vector2(0.1200f,  0.1000f),
                new Vector2(-0.0200f,  0.0000f),
                new Vector2(0.1200f, -0.1000f),
                new Vector2(0.1200f, -0.1800f),
                new Vector2(-0.2000f,  0.0000f),
            };

            // The shift and scale move the tip from x = -0.2 to -0.12 and the back corners from
            // (0.12, ±0.18) to (0.12, ±0.135).
            const float fill = 0.75f;
            var o = new Vector2[outline.Length];
            for (int i = 0; i < outline.Length; i++)
            {
                o[i] = new Vector2((outline[i].x + 0.04f) * fill, outline[i].y * fill);
            }

            const float length = 0.21f;
            var b = new Builder();
            foreach (float z in new[] { length, -length })
            {
                // The outline is capped as two quads, upper and lower, split along o5-o2 from the
                // tip to the notch.
                Cap(b, new Vector3(0f, 0f, Mathf.Sign(z)), z, o[0], o[1], o[2], o[5]);
                Cap(b, new Vector3(0f, 0f, Mathf.Sign(z)), z, o[5], o[2], o[3], o[4]);
            }

            // Shoelace signed area, positive = counterclockwise; decides which perpendicular
            // of each edge points outward.
            float area = 0f;
            for (int i = 0; i < o.Length; i++)
            {
                var p = o[i];
                var q = o[(i + 1) % o.Length];
                // The factor of one half is left out because only the sign is used.
                area += p.x * q.y - q.x * p.y;
            }
            bool positive = area > 0f;
            for (int i = 0; i < o.Length; i++)
            {
                var p = o[i];
                var q = o[(i + 1) % o.Length];
                var e = q - p;
                // As listed the outline runs clockwise, so the area is negative and n = (-e.y,
                // e.x). The first scaled edge e = (0, -0.06) gives n = (0.06, 0), pointing +X,
                // outward.
                var n = positive ? new Vector2(e.y, -e.x) : new Vector2(-e.y, e.x);
                var normal = new Vector3(n.x, n.y, 0f).normalized;
                b.Quad(
                    new Vector3(p.x, p.y, -length), new Vector3(p.x, p.y, length),
                    new Vector3(q.x, q.y, length), new Vector3(q.x, q.y, -length), normal,
                    Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            }

            return b.ToMesh("SG1Chevrune");
        }

        /// <summary>
        /// One flat cap piece of the outline at depth z, given as four corners in order.
        /// </summary>
        private static void Cap(Builder builder, Vector3 normal, float z, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            // Builder.Quad needs four corners in order. (a,b,c) and (a,c,d) share the diagonal a-c.
            builder.Quad(
                new Vector3(a.x, a.y, z), new Vector3(b.x, b.y, z),
                new Vector3(c.x, c.y, z), new Vector3(d.x, d.y, z), normal,
                Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
        }

        /// <summary>Growable mesh data; every quad gets its own vertices for hard edges.</summary>
        private sealed class Builder
        {
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<int> _triangles = new List<int>();

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal,
                Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD)
                => Quad(a, b, c, d, normal, normal, uvA, uvB, uvC, uvD);

            /// <summary>Corners in ring order (a-b-c-d). Triangles are (a,b,c) and (a,c,d), with winding checked against the normal.</summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normalStart, Vector3 normalEnd,
                Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD)
            {
                // Indices are taken before the append, so i..i+3 are this quad's own corners.
                // Nothing is shared with neighbouring quads.
                int i = _vertices.Count;
                _vertices.AddRange(new[] { a, b, c, d });
                _normals.AddRange(new[] { normalStart, normalStart, normalEnd, normalEnd });
                _uvs.AddRange(new[] { uvA, uvB, uvC, uvD });

                // The sum of the two normals gives the facing at the quad's middle. For a Wall
                // segment that is the radial direction halfway between d0 and d1, negated for the
                // inner wall.
                var intended = (normalStart + normalEnd).normalized;
                Tri(i + 0, i + 1, i + 2, intended);
                Tri(i + 0, i + 2, i + 3, intended);
            }

            /// <summary>
            /// Swaps the last two indices when the triangle's geometric normal points away from the
            /// intended facing, so callers may list corners in either direction. A dot of exactly
            /// zero, as with a zero-area triangle, keeps the given order.
            /// </summary>
            private void Tri(int i0, int i1, int i2, Vector3 facing)
            {
                // Winding and lighting must agree or the faces show as holes.
                var cross = Vector3.Cross(_vertices[i1] - _vertices[i0], _vertices[i2] - _vertices[i0]);
                if (Vector3.Dot(cross, facing) < 0f)
                {
                    int t = i1;
                    i1 = i2;
                    i2 = t;
                }
                _triangles.Add(i0);
                _triangles.Add(i1);
                _triangles.Add(i2);
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(_vertices);
                mesh.SetNormals(_normals);
                mesh.SetUVs(0, _uvs);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateBounds();
                // Tangents come from the UVs. Meshes whose UVs are all zero give no useful tangent
                // direction.
                mesh.RecalculateTangents();
                return mesh;
            }
        }
    }

    internal class ChevruneParts
    {
        public MeshRenderer Arrow;
        public MeshRenderer Rune;
    }
}
