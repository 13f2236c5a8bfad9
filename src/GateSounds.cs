/*
 * Loads the gate's sound clips into one table keyed by name and plays them back as 3D sounds.
 * LoadAll is a coroutine that empties the table, reads the bundled folder when that setting is on,
 * then prepares the user folder and reads it too. Because a later clip with the same name replaces
 * an earlier one, a user file overrides a bundled one. Safely wraps each folder's load, so a
 * failure ends only that folder. Get returns null for any name not loaded, and PlayAt and
 * Configure give every source the same range, rolloff and volume.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace PortalHeimSG1
{
    /// <summary>
    /// Gate sounds. The bundled files load first; then everything in PortalHeim_SG1/sounds next to the config
    /// (which overrides a bundled sound of the same name) is read in, by filename:
    /// chevrune - a chevrune locking; spin - the gate turning; activate - the gate opening; idle - the open
    /// gate's hum; teleport - someone stepping through; close - the gate shutting down. A README appears there
    /// too; new files are picked up the next time the game starts.
    /// </summary>
    internal static class GateSounds
    {
        /// <summary>
        /// Each constant is both a table key and a file name without its extension; they are
        /// lowercase because loaded names are lowercased.
        /// </summary>
        public const string Chevrune = "chevrune";
        public const string Spin = "spin";
        public const string Activate = "activate";
        public const string Idle = "idle";
        public const string Teleport = "teleport";
        public const string Close = "close";
        // The portal tunnel's music, and an optional sound layered under it.
        public const string Travel = "travel";
        /// <summary>
        /// Left out of Expected, so Summary never reports it as missing.
        /// </summary>
        public const string TravelFx = "travelfx";

        /// <summary>
        /// Keys are lowercased file names; an assignment with an existing key overwrites it.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        // The sounds Summary reports as present or missing.
        private static readonly string[] Expected = { Chevrune, Spin, Activate, Idle, Teleport, Close, Travel };

        public static string Folder { get { return Path.Combine(BepInEx.Paths.ConfigPath, "PortalHeim_SG1", "sounds"); } }
        public static int Count { get { return Clips.Count; } }

        public static string Summary
        {
            get
            {
                // For example, with idle and close absent, this reads "5/7 sounds (missing: idle,
                // close)".
                var missing = Array.FindAll(Expected, n => !Clips.ContainsKey(n));
                return missing.Length == 0
                    ? string.Format("{0}/{0} sounds", Expected.Length)
                    : string.Format("{0}/{1} sounds (missing: {2})", Expected.Length - missing.Length, Expected.Length, string.Join(", ", missing));
            }
        }

        public static bool Has(string name) { return Clips.ContainsKey(name); }
        public static AudioClip Get(string name) { AudioClip clip; return Clips.TryGetValue(name, out clip) ? clip : null; }

        public static IEnumerator LoadAll(string bundledFolder)
        {
            // Emptied first so a repeat load starts fresh; until loading finishes, Get returns
            // null for clips not yet read.
            Clips.Clear();
            // Bundled clips load before the user folder so that user files of the same name
            // replace them.
            if (PortalHeimSG1Plugin.UseBundledSounds.Value && Directory.Exists(bundledFolder))
                yield return Safely(LoadFolder(bundledFolder), "bundled sounds");
            else if (PortalHeimSG1Plugin.UseBundledSounds.Value)
                PortalHeimSG1Plugin.Log.LogWarning("The bundled sounds folder isn't there: " + bundledFolder);

            string folder = Folder;
            // Stays false if creating the folder or writing the README throws; the user folder is
            // then skipped but bundled clips remain.
            bool ready = false;
            try
            {
                Directory.CreateDirectory(folder);
                string readme = Path.Combine(folder, "README.txt");
                // Written only when absent, so an existing README is left as it is.
                if (!File.Exists(readme))
                    File.WriteAllText(readme,
                        "PortalHeim_SG1 comes with its own gate sounds. To use your own instead, put clips here\n" +
                        "(.ogg, .wav or .mp3), named for the moment they play. A file here replaces the bundled\n" +
                        "sound with the same name.\n\n" +
                        "chevrune  - plays as each chevrune locks\n" +
                        "spin      - the inner ring turning\n" +
                        "activate  - the gate opens\n" +
                        "idle      - the open gate's hum (loops; replaces the game's own portal hum)\n" +
                        "teleport  - someone steps through\n" +
                        "close     - the gate shuts down\n" +
                        "travel    - the music while you're in the portal tunnel (loops)\n" +
                        "travelfx  - optional: a second sound layered under it (loops)\n\n" +
                        "Name each file exactly as above, e.g. activate.ogg. Changes are picked up the next time the game starts.\n");
                ready = true;
            }
            catch (Exception e) { PortalHeimSG1Plugin.Log.LogWarning("Couldn't prepare the sounds folder: " + e.Message); }
            if (ready) yield return Safely(LoadFolder(folder), "your sounds");

            PortalHeimSG1Plugin.Log.LogInfo(string.Format("{0} gate sound(s) ready ({1}).", Clips.Count, string.Join(", ", Clips.Keys)));
        }

        // Runs a routine step by step, so a failure while loading is recorded and logged instead of escaping.
        private static IEnumerator Safely(IEnumerator routine, string what)
        {
            // Steps the routine by hand because C# does not allow yield return inside a try block
            // that has a catch.
            while (true)
            {
                bool moved;
                object step;
                try { moved = routine.MoveNext(); step = moved ? routine.Current : null; }
                catch (Exception e) { Diagnostics.RecordFailure(what, e);
                    PortalHeimSG1Plugin.Log.LogError(string.Format("Couldn't load the {0}: {1}", what, e));
                    // Ends only this routine; clips it already added stay in the table.
                    yield break; }
                if (!moved) yield break;
                // Hands the inner step, such as a pending web request, to the caller so the outer
                // coroutine still waits on it.
                yield return step;
            }
        }

        private static IEnumerator LoadFolder(string folder)
        {
            // Files with other extensions, such as README.txt, hit the default case and are
            // skipped. If one folder holds idle.ogg and idle.wav, whichever is read last wins.
            foreach (string path in Directory.GetFiles(folder))
            {
                AudioType type;
                switch (Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".ogg": type = AudioType.OGGVORBIS; break;
                    case ".wav": type = AudioType.WAV; break;
                    case ".mp3": type = AudioType.MPEG; break;
                    default: continue;
                }

                // Lowercased so that a file named Idle.OGG still matches the Idle key.
                string name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                // The local path is turned into a file URI so that UnityWebRequest can read it.
                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
                {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        PortalHeimSG1Plugin.Log.LogWarning("Couldn't load " + Path.GetFileName(path) + ": " + request.error);
                        continue;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    if (clip == null)
                    {
                        PortalHeimSG1Plugin.Log.LogWarning(Path.GetFileName(path) + " isn't a readable sound file; skipping it.");
                        continue;
                    }
                    clip.name = name;
                    // Keeps Unity's unused-asset cleanup from unloading a clip while no source is
                    // playing it.
                    clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                    Clips[name] = clip;
                    PortalHeimSG1Plugin.Log.LogInfo(string.Format("Loaded sound '{0}' ({1:0.0}s) from {2}", name, clip.length, Path.GetFileName(folder)));
                }
            }
        }

        /// <summary>Play a clip from a temporary AudioSource at a position, destroyed once the clip is done.</summary>
        public static void PlayAt(string name, Vector3 position, AudioSource template)
        {
            AudioClip clip = Get(name);
            if (clip == null) return;

            var holder = new GameObject("SG1Sound_" + name) { transform = { position = position } };
            AudioSource source = Configure(holder.AddComponent<AudioSource>(), template, false);
            source.clip = clip;
            source.Play();
            // Destroyed half a second after the clip's length; the source is not looping, so the
            // clip has ended by then.
            UnityEngine.Object.Destroy(holder, clip.length + 0.5f);
        }

        /// <summary>The settings every sound uses (3D, like the rest of the world's audio), with the
        /// template's mixer group when there is one.</summary>
        public static AudioSource Configure(AudioSource source, AudioSource template, bool loop)
        {
            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 1f;                          // fully 3D
            source.rolloffMode = AudioRolloffMode.Linear;
            // With linear rolloff from 4 to 40, a listener 22 m away hears (40 − 22) / (40 − 4) =
            // half volume, and nothing beyond 40 m.
            source.minDistance = 4f;
            source.maxDistance = 40f;
            // The volume is read only when the source is configured, so the looping hum and spin
            // sources GateRing creates in Setup keep whatever value held then.
            source.volume = Mathf.Clamp01(PortalHeimSG1Plugin.Volume.Value);
            // Without a template the source keeps its default output.
            if (template != null) source.outputAudioMixerGroup = template.outputAudioMixerGroup;
            return source;
        }
    }
}
