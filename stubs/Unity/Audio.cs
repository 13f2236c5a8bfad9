// Stand-in for UnityEngine's audio and the web request that loads a clip: an AudioSource keeps its clip and
// isPlaying and records what it played (nothing is heard); GetAudioClip reads a WAV file from its file URI
// and gives a clip of the file's real length, and a file it can't read is an error. Written from the
// plugin's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public int frequency { get; internal set; }
        public int channels { get; internal set; }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Every clip any source started, in order: its name, where and when.</summary>
        public static readonly List<(string clip, Vector3 position, float time)> History = new List<(string, Vector3, float)>();

        private float _startedAt;

        public AudioClip clip { get; set; }
        public bool isPlaying => _playing && clip != null && (loop || Time.time - _startedAt < clip.length);
        private bool _playing;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool ignoreListenerPause { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>
        /// Nothing is heard: the clip's name, place and start time go into History, and volume,
        /// mute and the 3D settings have no effect.
        /// </summary>
        public void Play()
        {
            if (clip == null) return;
            _playing = true;
            _startedAt = Time.time;
            History.Add((clip.name, transform.position, Time.time));
        }

        public void Stop() => _playing = false;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler { internal AudioClip Clip; }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public static AudioClip GetContent(UnityWebRequest request) => request.downloadHandler.Clip;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        private readonly string _uri;
        internal AudioType Type;

        public UnityWebRequest(string uri) { _uri = uri; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandlerAudioClip();

        /// <summary>
        /// The request finishes inside this call and the operation is done on return, unlike Unity,
        /// where it completes over later frames; only WAV is decoded, where Unity also decodes MP3
        /// and Ogg Vorbis.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = new Uri(_uri).LocalPath;
                if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
                else if (Type != AudioType.WAV) { result = Result.DataProcessingError; error = "The stand-in decodes WAV only"; }
                else { downloadHandler.Clip = Wav.Read(path); result = Result.Success; }
            }
            catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri) { Type = audioType };
    }

    /// <summary>Reads a RIFF/WAVE file's format and data chunks: enough for a clip's length.</summary>
    internal static class Wav
    {
        public static AudioClip Read(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF file");
                reader.ReadInt32();
                if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file");
                int channels = 0, rate = 0, bits = 0;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string id = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    if (id == "fmt ")
                    {
                        reader.ReadInt16();
                        channels = reader.ReadInt16();
                        rate = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt16();
                        bits = reader.ReadInt16();
                        reader.BaseStream.Seek(size - 16, SeekOrigin.Current);
                    }
                    else if (id == "data")
                    {
                        if (channels <= 0 || rate <= 0 || bits <= 0) throw new InvalidDataException("No format before the data");
                        return new AudioClip { frequency = rate, channels = channels, length = (float)size / (channels * bits / 8) / rate };
                    }
                    else reader.BaseStream.Seek(size, SeekOrigin.Current);
                }
                throw new InvalidDataException("No data chunk");
            }
        }
    }
}
