using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PortalHeimSG1.Art;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PortalHeimSG1
{
    /// <summary>
    /// The loading screen shown when travelling through a gate.
    ///
    /// Valheim has a teleport screen already, and <see cref="Build"/> works with it rather than
    /// instead of it: the game's own panel is logged once, then the chosen design is added to it
    /// and the panel's own graphics are hidden while the design shows. See
    /// <see cref="TravelAnimator"/> and <see cref="TunnelAnimator"/>.
    /// </summary>
    internal static class TravelScreen
    {
        private const float Size = 420f;

        private static Sprite _runes;
        private static Sprite _frame;

        private static bool _loggedVanilla;

        public static void Build(Hud hud)
        {
            TravelMode mode = PortalHeimSG1Plugin.Travel.Value;
            // Vanilla returns before anything is logged or added; the mode is only read when Build
            // runs.
            if (mode == TravelMode.Vanilla) return;

            // The game already has a teleport screen, shown and hidden by the game itself, so
            // working with it keeps the rest of the loading screen as it is.
            GameObject panel = hud != null ? hud.m_teleportingProgress : null;
            if (panel == null)
            {
                PortalHeimSG1Plugin.Log.LogWarning("Couldn't find the teleport loading panel; leaving the loading screen as it is.");
                return;
            }

            LogVanillaOnce(panel.transform);

            if (mode == TravelMode.Tunnel) { BuildTunnel(hud, panel); return; }

            BuildGate(panel);
        }

        /// <summary>
        /// The Stargate tunnel, playing on the game's own loading screen.
        ///
        /// The tunnel is placed in the loading screen next to the branch holding the teleport
        /// panel (see <see cref="TunnelAnimator"/>). The panel's own graphics, bar its texts, are
        /// gathered so they can be switched off while the tunnel plays.
        /// </summary>
        private static void BuildTunnel(Hud hud, GameObject panel)
        {
            Transform parent = hud.m_loadingScreen != null ? hud.m_loadingScreen.transform : panel.transform.parent;
            // Find looks only at direct children; the name check stops a second Build from adding
            // another tunnel.
            if (parent == null || parent.Find("SG1Tunnel") != null) return;

            // A plain RawImage: the wormhole's frames are precomputed (see Art.Tunnel), so one
            // texture per frame is shown in turn.
            GameObject tunnel = new GameObject("SG1Tunnel", typeof(RectTransform), typeof(CanvasRenderer),
                                               typeof(RawImage), typeof(AspectRatioFitter));
            tunnel.transform.SetParent(parent, false);

            // Covers the screen while keeping 16:9, so the 16:9 frames are not stretched.
            AspectRatioFitter fit = tunnel.GetComponent<AspectRatioFitter>();
            // EnvelopeParent covers the parent and crops the overflow, e.g. on a 1024×768 parent
            // the frame is 1365×768 with the sides cut off.
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fit.aspectRatio = 16f / 9f;

            RawImage image = tunnel.GetComponent<RawImage>();
            image.raycastTarget = false;
            image.enabled = false;

            // Placed at the sibling index of the branch that holds the panel.
            Transform anchor = panel.transform;
            while (anchor.parent != null && anchor.parent != parent) anchor = anchor.parent;
            if (anchor.parent == parent) tunnel.transform.SetSiblingIndex(anchor.GetSiblingIndex());

            List<Graphic> vanilla = panel.GetComponentsInChildren<Graphic>(true)
                                         .Where(g => !(g is TMP_Text) && !g.transform.IsChildOf(tunnel.transform))
                                         .ToList();

            TunnelAnimator animator = tunnel.AddComponent<TunnelAnimator>();
            animator.Setup(image, panel, vanilla);

            PortalHeimSG1Plugin.Log.LogInfo(string.Format(
                "Tunnel travel screen built under '{0}'; will hide {1} of the game's own graphics on the teleport panel while it plays.",
                parent.name, vanilla.Count));
        }

        /// <summary>
        /// The Gate screen: the water, the rune ring and the frame are added to vanilla's teleport
        /// panel, bottom up, and the panel's own graphics, bar its texts, are hidden.
        /// </summary>
        private static void BuildGate(GameObject panel)
        {
            if (panel.transform.Find("SG1Travel") != null) return;
            EnsureSprites();

            GameObject root = new GameObject("SG1Travel", typeof(RectTransform));
            root.transform.SetParent(panel.transform, false);
            RectTransform rt = (RectTransform)root.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Size, Size);
            rt.anchoredPosition = Vector2.zero;

            Image water = NewImage(root.transform, "Water", null, Size * Travel.WaterRadius);
            // Siblings draw bottom up: water first, runes over it, frame on top.
            Image runes = NewImage(root.transform, "Runes", _runes, Size);
            NewImage(root.transform, "Frame", _frame, Size);

            // The game's own graphics on the panel are hidden. Its texts are TextMeshPro, which is
            // a Graphic too, so texts are set apart by type rather than by name.
            List<Graphic> vanilla = panel.GetComponentsInChildren<Graphic>(true)
                                         .Where(g => !g.transform.IsChildOf(root.transform) && !(g is TMP_Text))
                                         .ToList();

            root.AddComponent<TravelAnimator>().Setup(water, (RectTransform)runes.transform, vanilla);

            PortalHeimSG1Plugin.Log.LogInfo(string.Format(
                "Travel screen built; hid {0} of the game's own graphics on the teleport panel.",
                vanilla.Count));
        }

        private static Image NewImage(Transform parent, string name, Sprite sprite, float size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = Vector2.zero;

            Image img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            // The rune and frame images show at once; the water is enabled by TravelAnimator once
            // WaterSurface is ready.
            img.enabled = sprite != null;   // the water waits until its frames are ready
            return img;
        }

        private static void EnsureSprites()
        {
            // Sprites are static and shared by every HUD, so they are built only once.
            if (_runes != null && _frame != null) return;
            _runes = ToSprite(Travel.RuneRing(), "SG1TravelRunes");
            _frame = ToSprite(Travel.Frame(255, 115, 26), "SG1TravelFrame");
        }

        private static Sprite ToSprite(Pixels canvas, string name)
        {
            Texture2D tex = new Texture2D(canvas.Width, canvas.Height, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // For RGBA32 the byte count must be Width × Height × 4.
            tex.SetPixelData(canvas.Rgba, 0);
            tex.Apply(false, true);
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            // Covers the whole texture with a centred pivot, so rotating the rune image turns it
            // about its middle.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, canvas.Width, canvas.Height), new Vector2(0.5f, 0.5f));
            sprite.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        // --------------------------------------------------------------------------
        // Working out what Valheim's own screen is made of
        // --------------------------------------------------------------------------

        /// <summary>
        /// Logs the teleport panel's hierarchy once, with the components each node carries.
        /// </summary>
        private static void LogVanillaOnce(Transform panel)
        {
            if (_loggedVanilla) return;
            _loggedVanilla = true;

            StringBuilder sb = new StringBuilder("The game's teleport panel contains:");
            int lines = 0;
            void Walk(Transform t, int depth)
            {
                // Stops after 41 nodes; the children of a cut node are skipped as well.
                if (lines++ > 40) return;
                IEnumerable<string> kinds = t.GetComponents<Component>()
                    .Where(c => c != null && !(c is Transform))
                    .Select(c => c.GetType().Name);
                sb.Append("\n  ").Append(new string(' ', depth * 2)).Append(t.name)
                  .Append(" [").Append(string.Join(", ", kinds)).Append(']');
                foreach (Transform child in t) Walk(child, depth + 1);
            }
            Walk(panel, 0);
            PortalHeimSG1Plugin.Log.LogInfo(sb.ToString());
        }
    }

    /// <summary>
    /// Plays the Gate travel screen: turns the rune ring, steps through the water frames and
    /// keeps the panel's own graphics switched off. It lives under the teleport panel, so it is
    /// shown and hidden with it.
    /// </summary>
    internal class TravelAnimator : MonoBehaviour
    {
        private Image _water;
        private RectTransform _runes;
        private List<Graphic> _vanilla;

        private Sprite[] _waterSprites;
        private float _clock;
        private const float WaterFramesPerSecond = 16f;
        private const float RuneDegreesPerSecond = -22f;

        public void Setup(Image water, RectTransform runes, List<Graphic> vanilla)
        {
            _water = water;
            _runes = runes;
            _vanilla = vanilla;
        }

        private void Update()
        {
            // Unscaled, because time stops while the game is being loaded and that is when the
            // screen is showing.
            float dt = Time.unscaledDeltaTime;
            // Negative z turns clockwise on screen; at 22° per second a full turn takes about 16.4
            // seconds.
            _runes.Rotate(0, 0, RuneDegreesPerSecond * dt);

            if (_waterSprites == null && WaterSurface.Ready) BuildWaterSprites();
            if (_waterSprites == null) return;

            // This component lives under the panel, so it only updates while the panel is active
            // and the clock stands still in between.
            _clock += dt;
            // Example: 2.5 s of clock at 16 fps is frame 40, wrapped by the frame count.
            _water.sprite = _waterSprites[(int)(_clock * WaterFramesPerSecond) % _waterSprites.Length];
            _water.enabled = true;
        }

        private void LateUpdate()
        {
            // Anything that switched the game's own graphics back on this frame is undone here.
            foreach (Graphic g in _vanilla)
            {
                if (g != null && g.enabled) g.enabled = false;
            }
        }

        private void BuildWaterSprites()
        {
            Sprite[] sprites = new Sprite[WaterSurface.FrameCount];
            for (int i = 0; i < sprites.Length; i++)
            {
                Texture2D tex = WaterSurface.FrameAt(i);
                sprites[i] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                sprites[i].hideFlags |= HideFlags.DontUnloadUnusedAsset;
            }
            _waterSprites = sprites;
        }
    }

    /// <summary>
    /// Plays the tunnel frames while the teleport panel is up and the frames are ready, and keeps
    /// the panel's own graphics switched off meanwhile.
    /// </summary>
    internal class TunnelAnimator : MonoBehaviour
    {
        private const float FramesPerSecond = 24f;

        private RawImage _image;
        private GameObject _panel;
        private List<Graphic> _vanilla;
        private float _clock;

        public void Setup(RawImage image, GameObject panel, List<Graphic> vanilla)
        {
            _image = image;
            _panel = panel;
            _vanilla = vanilla;
        }

        private bool Showing => _panel != null && _panel.activeInHierarchy && TunnelSurface.Ready;

        private void Update()
        {
            bool showing = Showing;
            if (_image.enabled != showing) _image.enabled = showing;
            if (!showing) return;

            // Unscaled, as the game's time stands still while loading.
            _clock += Time.unscaledDeltaTime;
            // Example: 1.0 s at 24 fps is frame 24, wrapped by the frame count; FrameAt is only
            // reached once all frames are uploaded.
            _image.texture = TunnelSurface.FrameAt((int)(_clock * FramesPerSecond) % TunnelSurface.FrameCount);
        }

        private void LateUpdate()
        {
            // Nothing is hidden while the tunnel can't show, so the game's own screen stays whole
            // until every frame is uploaded.
            if (!Showing) return;

            foreach (Graphic g in _vanilla)
            {
                if (g != null && g.enabled) g.enabled = false;
            }
        }
    }

    /// <summary>
    /// Plays the travel screen's two sounds, the music and an effects layer, while the teleport
    /// panel is up, fading them in and out with it.
    /// </summary>
    internal class TravelSound : MonoBehaviour
    {
        private const float FadeInSeconds = 0.4f;
        private const float FadeOutSeconds = 0.6f;

        private GameObject _panel;
        private AudioSource _music;
        private AudioSource _layer;
        private float _fade;

        // Scales the volume sliders down rather than changing what the player set.
        private const float OverallLevel = 0.5f;

        /// <summary>Gives Vanilla's teleport loading panel this screen's two sounds.</summary>
        public static void Attach(Hud hud)
        {
            GameObject panel = hud != null ? hud.m_teleportingProgress : null;
            if (panel == null || hud.transform.Find("SG1TravelSound") != null) return;

            GameObject go = new GameObject("SG1TravelSound");
            // Kept on the HUD, not under the panel, so Update keeps running after the panel hides
            // and the fade-out can finish.
            go.transform.SetParent(hud.transform, false);
            go.AddComponent<TravelSound>().Setup(panel);
        }

        private void Setup(GameObject panel)
        {
            _panel = panel;
            _music = NewSource();
            _layer = NewSource();
        }

        private AudioSource NewSource()
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;                 // plain 2D sound; nothing to place
            // Plays even while the AudioListener is paused.
            source.ignoreListenerPause = true;
            // The game's GUI mixer group, so the game's own volume settings apply here as they do
            // to the game's other interface sounds.
            if (AudioMan.instance != null) source.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
            return source;
        }

        private void Update()
        {
            bool loading = PortalHeimSG1Plugin.TravelSounds.Value && _panel != null && _panel.activeInHierarchy;

            // Eased rather than cut.
            float step = Time.unscaledDeltaTime / (loading ? FadeInSeconds : FadeOutSeconds);
            _fade = Mathf.MoveTowards(_fade, loading ? 1f : 0f, step);

            Drive(_music, GateSounds.Get(GateSounds.Travel), PortalHeimSG1Plugin.TravelMusicVolume.Value);
            Drive(_layer, GateSounds.Get(GateSounds.TravelFx), PortalHeimSG1Plugin.TravelEffectVolume.Value);
        }

        private void Drive(AudioSource source, AudioClip clip, float volume)
        {
            if (clip != null && _fade > 0f)
            {
                if (!source.isPlaying)                // looping: once audible, never restarted per screen
                {
                    source.clip = clip;
                    source.Play();
                }
                // Example: fade 1 and a slider at 0.8 give 1 × 0.8 × 0.5 = 0.4.
                source.volume = _fade * Mathf.Clamp01(volume) * OverallLevel;
            }
            else if (source.isPlaying)
            {
                source.Stop();
            }
        }
    }

    /// <summary>
    /// The frames of the Stargate tunnel, computed once in the background (see
    /// <see cref="Art.Tunnel"/>) and handed to the render thread one at a time as individual
    /// textures.
    /// </summary>
    internal static class TunnelSurface
    {
        private const int Frames = Tunnel.Frames;

        private static readonly Pixels[] Computed = new Pixels[Frames];
        private static readonly Texture2D[] Textures = new Texture2D[Frames];
        private static int _finished;
        private static int _uploaded;
        private static bool _started;
        /// <summary>
        /// Written by the worker and read on the main thread, hence volatile.
        /// </summary>
        private static volatile string _error;

        public static bool Failed => _error != null;
        public static bool Ready => !Failed && _uploaded == Frames;
        public static int FrameCount => Frames;
        public static Texture2D FrameAt(int index) => Textures[index];

        public static void Start()
        {
            if (_started) return;
            _started = true;

            // Only the pure pixel work runs on the pool thread; textures are made later in Pump,
            // on the main thread.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    for (int i = 0; i < Frames; i++)
                    {
                        Computed[i] = Tunnel.Frame(i);
                        System.Threading.Interlocked.Increment(ref _finished);
                    }
                }
                catch (Exception ex) { _error = ex.Message; }
            });
        }

        /// <summary>Hands one finished frame to the render thread each call; called each frame until done.</summary>
        public static void Pump()
        {
            // If the worker threw, frames after the failing one stay null and Ready never becomes
            // true, so the tunnel never shows and the game's own screen stays as it is.
            if (!_started || Failed) return;
            // _finished is raised with Interlocked by the worker only after frame i is stored, so
            // reading it with Volatile.Read means every slot below it is filled and safe to read
            // here.
            if (_uploaded >= Frames || _uploaded >= System.Threading.Volatile.Read(ref _finished)) return;

            Pixels frame = Computed[_uploaded];
            Texture2D tex = new Texture2D(frame.Width, frame.Height, TextureFormat.RGBA32, false)
                { name = string.Format("SG1Tunnel{0}", _uploaded) };
            tex.SetPixelData(frame.Rgba, 0);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // No mipmaps, and the CPU copy is released, so the texture can no longer be read back
            // or written again.
            tex.Apply(false, true);
            // The loading screen unloads unused assets; this keeps the frames alive across scene
            // changes.
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            Textures[_uploaded] = tex;
            // The pixel buffer is dropped once its texture exists, so each frame is held in CPU
            // memory only until its upload.
            Computed[_uploaded] = null;
            _uploaded++;

            if (_uploaded == Frames)
                PortalHeimSG1Plugin.Log.LogInfo(string.Format("Tunnel ready ({0} frames).", _uploaded));
        }

        public static string Status => Failed ? "FAILED" : Ready ? "ready" : "loading";
        public static string Error => _error;
    }
}
