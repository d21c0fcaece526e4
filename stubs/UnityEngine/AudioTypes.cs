// Stand-in for UnityEngine's audio types (AudioClip, AudioSource, AudioSettings, Microphone): no sound
// is output. A clip keeps its samples; a playing source advances through its clip as frames run and
// hands each frame's samples to OnAudioFilterRead on its GameObject; the one microphone records
// silence into its looping clip (a test can SetData into the clip to speak).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public sealed class AudioClip : Object
    {
        internal float[] m_Data;
        internal int m_Samples;
        internal int m_Channels;
        internal int m_Frequency;

        private AudioClip()
        {
        }

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip
            {
                m_Name = name ?? "",
                m_Data = new float[lengthSamples * channels],
                m_Samples = lengthSamples,
                m_Channels = channels,
                m_Frequency = frequency
            };
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = Wrap(offsetSamples) * m_Channels;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = Wrap(offsetSamples) * m_Channels;
            for (int i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }

        private int Wrap(int offset) => ((offset % m_Samples) + m_Samples) % m_Samples;
    }

    public sealed class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> s_Playing = new List<AudioSource>();
        private static readonly Dictionary<Type, MethodInfo> s_Filters = new Dictionary<Type, MethodInfo>();
        private static double s_Carry;

        [NonSerialized] private bool m_Playing;
        [NonSerialized] private double m_Position;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        public bool isPlaying => m_Playing;

        public float time
        {
            get => clip != null ? (float)(m_Position / clip.frequency) : 0f;
            set => m_Position = clip != null ? Math.Max(0.0, value * (double)clip.frequency) : 0.0;
        }

        public void Play()
        {
            if (clip == null) return;
            // A stopped source starts where time put it; a playing one restarts.
            if (m_Playing) m_Position = 0.0;
            if (!m_Playing)
            {
                m_Playing = true;
                s_Playing.Add(this);
            }
        }

        public void Stop()
        {
            m_Playing = false;
            m_Position = 0.0;
            s_Playing.Remove(this);
        }

        internal static void Reset()
        {
            s_Playing.Clear();
            s_Carry = 0.0;
        }

        internal static void RunFrame(float dt)
        {
            double frames = dt * (double)AudioSettings.outputSampleRate + s_Carry;
            int n = (int)frames;
            s_Carry = frames - n;
            if (n <= 0 || s_Playing.Count == 0) return;
            foreach (AudioSource source in s_Playing.ToArray())
            {
                if (source.m_Destroyed || source.clip == null)
                {
                    source.Stop();
                    continue;
                }
                if (!source.isActiveAndEnabled) continue;
                source.Advance(n);
            }
        }

        private void Advance(int n)
        {
            AudioClip c = clip;
            double step = c.frequency * (double)pitch / AudioSettings.outputSampleRate;
            List<KeyValuePair<Component, MethodInfo>> filters = null;
            foreach (Component comp in m_GameObject.m_Components)
            {
                MethodInfo mi = FilterOf(comp);
                if (mi == null) continue;
                if (filters == null) filters = new List<KeyValuePair<Component, MethodInfo>>();
                filters.Add(new KeyValuePair<Component, MethodInfo>(comp, mi));
            }
            // Filters always receive two interleaved channels in this stub, with a mono clip
            // copied to both, while Unity passes the output speaker channel count.
            float[] data = filters != null ? new float[n * 2] : null;
            double pos = m_Position;
            bool ended = false;
            for (int i = 0; i < n; i++)
            {
                if (pos >= c.samples)
                {
                    if (!loop)
                    {
                        ended = true;
                        break;
                    }
                    pos -= c.samples;
                }
                if (data != null)
                {
                    int idx = (int)pos * c.channels;
                    data[i * 2] = c.m_Data[idx];
                    data[i * 2 + 1] = c.m_Data[idx + Math.Min(1, c.channels - 1)];
                }
                pos += step;
            }
            m_Position = pos;
            if (filters != null)
            {
                // Filters run here on the frame loop's thread, once per RunFrame call with that
                // frame's sample count; in Unity OnAudioFilterRead runs on the audio thread in
                // fixed-size buffers.
                foreach (KeyValuePair<Component, MethodInfo> f in filters) World.Invoke(f.Key, f.Value, new object[] { data, 2 });
            }
            if (ended || (!loop && m_Position >= c.samples)) Stop();
        }

        private static MethodInfo FilterOf(Component comp)
        {
            if (!(comp is MonoBehaviour mb) || !mb.isActiveAndEnabled) return null;
            Type type = comp.GetType();
            if (!s_Filters.TryGetValue(type, out MethodInfo mi))
            {
                for (Type t = type; t != null && mi == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    mi = t.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { typeof(float[]), typeof(int) }, null);
                }
                s_Filters[type] = mi;
            }
            return mi;
        }
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 here; Unity reports the output device's rate.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public static class Microphone
    {
        private const string Device = "Microphone";
        private static AudioClip s_Clip;
        private static bool s_Loop;
        private static float s_Start;

        /// <summary>
        /// One fixed device name here, while Unity lists the system's microphones.
        /// </summary>
        public static string[] devices => new[] { Device };

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!IsDevice(deviceName)) return null;
            s_Clip = AudioClip.Create(Device, Math.Max(1, lengthSec) * frequency, 1, frequency, false);
            s_Loop = loop;
            s_Start = Time.realtimeSinceStartup;
            return s_Clip;
        }

        public static void End(string deviceName)
        {
            if (IsDevice(deviceName)) s_Clip = null;
        }

        public static bool IsRecording(string deviceName)
        {
            return IsDevice(deviceName) && s_Clip != null && (s_Loop || Elapsed() < s_Clip.samples);
        }

        public static int GetPosition(string deviceName)
        {
            if (!IsDevice(deviceName) || s_Clip == null) return 0;
            long elapsed = Elapsed();
            // Position follows Time.realtimeSinceStartup, which in this stub advances only when
            // frames are stepped, not with the wall clock as in Unity.
            return s_Loop ? (int)(elapsed % s_Clip.samples) : (int)Math.Min(elapsed, s_Clip.samples);
        }

        internal static void Reset()
        {
            s_Clip = null;
        }

        private static long Elapsed() => (long)((Time.realtimeSinceStartup - s_Start) * (double)s_Clip.frequency);

        private static bool IsDevice(string deviceName) => string.IsNullOrEmpty(deviceName) || deviceName == Device;
    }
}
