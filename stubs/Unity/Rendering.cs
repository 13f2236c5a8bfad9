// Stand-in for UnityEngine's rendering classes: data holders only, nothing is drawn. A Mesh keeps what is
// set on it, a Material its shader, colour, textures and properties (HasProperty answers from its shader's
// property names), Shader.Find knows the built-in names the plugin asks for, a Texture2D keeps its pixels,
// renderers and colliders are fields. Written from the plugin's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap", "_MetallicGlossMap",
                "_EmissionColor", "_EmissionMap", "_OcclusionMap", "_ParallaxMap", "_DetailAlbedoMap", "_DetailNormalMap" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["UI/Default"] = new[] { "_Color", "_MainTex" },
            ["Particles/Standard Unlit"] = new[] { "_Color", "_MainTex", "_EmissionColor" },
            ["Custom/Piece"] = new[] { "_Color", "_MainTex", "_BumpMap", "_EmissionColor", "_EmissiveTex", "_MetallicGlossMap", "_Glossiness", "_Metallic" },
        };
        private static readonly Dictionary<string, Shader> Made = new Dictionary<string, Shader>();

        internal string[] Properties = new string[0];

        public static Shader Find(string name)
        {
            if (!BuiltIn.TryGetValue(name, out string[] properties)) return null;
            if (!Made.TryGetValue(name, out Shader shader) || shader == null)
                Made[name] = shader = new Shader { name = name, Properties = properties };
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
        }

        public bool HasProperty(string property) => shader != null && shader.Properties.Contains(property);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string property, Color value) => _values[property] = value;
        public Color GetColor(string property) => _values.TryGetValue(property, out object v) ? (Color)v : Color.white;
        public void SetFloat(string property, float value) => _values[property] = value;
        public void SetTexture(string property, Texture value) => _values[property] = value;
        public Texture GetTexture(string property) => _values.TryGetValue(property, out object v) ? v as Texture : null;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private byte[] _rgba;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// format and mipChain are ignored; Unity allocates the requested format and mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _rgba = new byte[width * height * 4];
        }

        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < _white._rgba.Length; i++) _white._rgba[i] = 255;
                return _white;
            }
        }

        /// <summary>
        /// Accepts only byte arrays and ignores mipLevel; Unity takes any struct element type and
        /// writes the named mip level.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            if (!isReadable) throw new InvalidOperationException("Texture is not readable.");
            if (!(data is byte[] bytes)) throw new ArgumentException("The stand-in takes byte pixel data only.");
            if (bytes.Length - sourceDataStartIndex < _rgba.Length) throw new ArgumentException("Not enough pixel data for the texture.");
            Array.Copy(bytes, sourceDataStartIndex, _rgba, 0, _rgba.Length);
        }

        /// <summary>
        /// Writes straight into the array with no readability or bounds check; Unity refuses a
        /// non-readable texture and clamps or repeats outside coordinates by wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            int i = (y * width + x) * 4;
            _rgba[i] = (byte)Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f);
            _rgba[i + 1] = (byte)Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f);
            _rgba[i + 2] = (byte)Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f);
            _rgba[i + 3] = (byte)Mathf.RoundToInt(Mathf.Clamp01(color.a) * 255f);
        }

        /// <summary>
        /// Only the readability flag changes; Unity uploads the pixels to the GPU and optionally
        /// rebuilds mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Rect rect => textureRect;
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// pivot is kept as passed (normalised) and pixelsPerUnit is dropped; Unity's Sprite.pivot
        /// reports the pivot in pixels.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, textureRect = rect, pivot = pivot, name = texture != null ? texture.name : "" };
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];

        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        public void SetNormals(List<Vector3> list) => normals = list.ToArray();
        /// <summary>
        /// Channels other than 0 are dropped, and SetTriangles ignores submesh; Unity stores each
        /// channel and submesh separately.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) { if (channel == 0) uv = list.ToArray(); }
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                sums[triangles[i]] += n; sums[triangles[i + 1]] += n; sums[triangles[i + 2]] += n;
            }
            normals = sums.Select(n => n.magnitude > 0f ? n / n.magnitude : Vector3.up).ToArray();
        }
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class BoxCollider : Collider { }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum RenderQueue { Transparent = 3000 }
}
