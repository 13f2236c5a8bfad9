using UnityEngine;
using UnityEngine.Rendering;
using PortalHeimSG1.Art;

namespace PortalHeimSG1
{
    /// <summary>
    /// The surface the gate closes with: a looping sheet of water drawn with a
    /// see-through shader, its frames painted once and cycled while it is shown.
    /// </summary>
    internal static class WaterSurface
    {
        /// <summary>
        /// At 16 frames a second, the twenty-four frames the Build summary names loop every 1.5 s.
        /// </summary>
        private const float FramesPerSecond = 16f;

        private static Material _material;
        private static readonly System.Collections.Generic.List<Texture2D> Frames = new System.Collections.Generic.List<Texture2D>();
        private static int _index;
        private static float _nextFrame;

        // How many things currently want the water drawn; the frames only cycle while it is above zero.
        public static int Showing;

        /// <summary>Nothing to draw: the shader would not build, or the painting did not finish.</summary>
        public static bool Failed { get; private set; }

        /// <summary>How many frames there are.</summary>
        public static int FrameCount => Frames.Count;

        /// <summary>The <c>index</c>'th painted frame.</summary>
        public static Texture2D FrameAt(int index) => Frames[index];

        /// <summary>
        /// This needs every frame of Water.Frames, so a Build that stopped partway is never Ready.
        /// Tick's modulo therefore never runs on an empty list.
        /// </summary>
        public static bool Ready => !Failed && Frames.Count == Water.Frames && _material != null;

        /// <summary>The shader exists and nothing has failed.</summary>
        public static bool Usable => !Failed && Material != null;

        /// <summary>
        /// The shader, made on the spot: the usual interface ones first, then a
        /// particle shader standing in.  All of them see through.
        /// </summary>
        public static Material Material
        {
            get
            {
                // Failed is checked first so that a missing shader is looked for, and warned
                // about, only once.
                if (_material != null || Failed) return _material;
                var shader = Shader.Find("Sprites/Default")
                    ?? Shader.Find("UI/Default")
                    ?? Shader.Find("Particles/Standard Unlit");
                if (shader == null)
                {
                    PortalHeimSG1Plugin.Log.LogWarning("No see-through shader available; keeping the portal's own swirl.");
                    Failed = true;
                    return null;
                }
                _material = new Material(shader) { name = "SG1Water", renderQueue = (int)RenderQueue.Transparent };
                // This keeps Resources.UnloadUnusedAssets from freeing the material while no
                // renderer happens to use it.
                _material.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                PortalHeimSG1Plugin.Log.LogInfo($"Water shader: {shader.name}");
                return _material;
            }
        }

        /// <summary>
        /// Every frame of the surface, made once: twenty-four painted frames,
        /// turned into textures.
        /// </summary>
        public static System.Collections.IEnumerator Build()
        {
            // The Material getter builds the material on first use; if no shader is found it sets
            // Failed and nothing is painted.
            if (Material == null) yield break;              // the water quietly is not there
            // Running Build again starts from frame 0 instead of appending past Water.Frames,
            // which would keep Ready false.
            Frames.Clear();
            for (int index = 0; index < Water.Frames; index++)
            {
                // One frame of work a yield, so the pixel buffers do not land in one slow frame.
                yield return null;
                try
                {
                    var paint = Water.Frame(index);
                    var texture = new Texture2D(paint.Width, paint.Height, TextureFormat.RGBA32, false)
                    {
                        name = $"SG1Water{index}",
                    };
                    texture.SetPixelData(paint.Rgba, 0);
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    // This drops the CPU copy of the pixels, so a frame cannot be read back after
                    // this point.
                    texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                    texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                    Frames.Add(texture);
                }
                catch (System.Exception exception)
                {
                    // Frames painted before the failure stay in the list, but Failed keeps both
                    // Ready and Usable false.
                    Failed = true;
                    PortalHeimSG1Plugin.Log.LogError($"Couldn't paint the water (frame {index}); keeping the portal's own swirl. {exception}");
                    yield break;
                }
            }
            _material.mainTexture = Frames[0];
            PortalHeimSG1Plugin.Log.LogInfo($"Water ready ({Frames.Count} frames).");
        }

        /// <summary>Cycle the frames while the water is being shown.</summary>
        public static void Tick()
        {
            if (!Ready || Showing <= 0 || Time.time < _nextFrame) return;
            // The next change is timed from now, not from the last deadline, so a slow frame
            // delays the cycle instead of skipping frames.
            _nextFrame = Time.time + 1f / FramesPerSecond;
            // The index wraps back to 0 after the last frame.
            _index = (_index + 1) % Frames.Count;
            _material.mainTexture = Frames[_index];
        }
    }
}
