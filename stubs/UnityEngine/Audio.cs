// Stand-in for the Unity engine: only the members this plug-in uses.
using System;
using System.IO;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    /// <summary>A loaded sound: its name and length (read from a WAV header; other formats are not decoded, length 0).</summary>
    public sealed class AudioClip : Object
    {
        public float length { get; }
        public bool LoadAudioData() => true;   // data is already in memory
        internal AudioClip(string name, float length) { this.name = name; this.length = length; }
        /// <summary>For the host and game stand-ins (e.g. a clip registered under a Resources path).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new(name, frequency > 0 ? (float)lengthSamples / frequency : 0f);

        internal static AudioClip FromFile(string path, byte[] data) => new(Path.GetFileNameWithoutExtension(path), WavLength(data));
        static float WavLength(byte[] d)
        {
            if (d.Length < 12 || d[0] != 'R' || d[1] != 'I' || d[2] != 'F' || d[3] != 'F') return 0f;
            int byteRate = 0;
            for (int i = 12; i + 8 <= d.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(d, i, 4);
                int size = BitConverter.ToInt32(d, i + 4);
                if (id == "fmt " && i + 16 <= d.Length) byteRate = BitConverter.ToInt32(d, i + 16);
                if (id == "data") return byteRate > 0 ? Math.Min(size, d.Length - i - 8) / (float)byteRate : 0f;
                i += 8 + size + (size & 1);
                if (size < 0) break;
            }
            return 0f;
        }
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioListener : AudioBehaviour
    {
        static float s_Volume = 1f;
        public static float volume { get => s_Volume; set => s_Volume = Math.Clamp(value, 0f, 1f); }
    }

    /// <summary>Records what it plays; no sound. A clip counts as playing until its length (scaled by pitch, in real time) has passed, or until Stop, or for ever when looping.</summary>
    public sealed class AudioSource : AudioBehaviour
    {
        bool m_Playing;
        float m_Start;
        float m_Volume = 1f;
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get => m_Volume; set => m_Volume = Math.Clamp(value, 0f, 1f); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public int priority { get; set; } = 128;

        public bool isPlaying => m_Playing && clip != null && (loop || (Time.realtimeSinceStartup - m_Start) * Math.Abs(pitch) < clip.length);
        public void Play() { if (clip == null) return; m_Playing = true; m_Start = Time.realtimeSinceStartup; }
        public void Stop() => m_Playing = false;

        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() => Stop();
    }
}
