// Stands in for the Unity engine: audio (sources and clips keep what is set; nothing is heard).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        // A clip that is not streamed is read whole at once, chunk by chunk, through the reader.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            var clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
            // A streamed clip never calls the reader in this stub, so its samples stay all zero;
            // Unity calls the reader as playback goes on.
            if (pcmreadercallback != null && !stream)
            {
                var chunk = new float[4096];
                for (int at = 0; at < clip.data.Length; at += chunk.Length)
                {
                    Array.Clear(chunk, 0, chunk.Length);
                    pcmreadercallback(chunk);
                    Array.Copy(chunk, 0, clip.data, at, Math.Min(chunk.Length, clip.data.Length - at));
                }
            }
            return clip;
        }
        public bool GetData(float[] into, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, into, 0, Math.Min(into.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float m_Time;
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float time { get => m_Time; set => m_Time = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length); }
        /// <summary>
        /// Play only sets isPlaying in this stub. Time never advances, and isPlaying stays true
        /// past the clip's end, whereas Unity moves playback time on and stops a source that
        /// doesn't loop.
        /// </summary>
        public void Play() { if (clip != null) isPlaying = true; }
        public void Stop() { isPlaying = false; m_Time = 0f; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
