using System;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// Rivers heard where they are: they murmur as they flow, roar where they
    /// run white, and a swallow hole pours. Each voice is synthesized once
    /// from the physics of bubbles into a looping AudioClip.
    ///
    /// Bubbles ring at Minnaert's frequency (Minnaert 1933, "On musical air
    /// bubbles and the sounds of running water") and are damped as in
    /// Leighton, "The Acoustic Bubble" (1994).
    ///
    /// Three voices, each taken only where it is heard:
    ///   murmur: a current without white water;
    ///   rapids: white water, many bubbles above a rumble;
    ///   pour:   a swallow hole.
    /// </summary>
    internal static class RiverSounds
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Volume;

        const int SampleRate = 44100;
        const float Seconds = 8f;       // one loop; the noise is nonperiodic anyway
        /// <summary>
        /// Eleven seconds against eight keeps the drone and the bubbles from repeating together:
        /// the pair lines up again only every 88 s.
        /// </summary>
        const float RumbleSeconds = 11f; // the drone's loop, against the others' 8

        sealed class Voice
        {
            public string Name;
            public int Seed;
            public float Rate;             // bubbles per second in the mix
            public float RMin, RMax;       // their radii, drawn uniformly in r^-3/2
            public float Roar;             // how loud its rumble is
            /// <summary>
            /// Synthesize writes these on a worker task and Make reads them on the main thread. Low
            /// is written before Samples, so once Samples is seen, Low is already in place.
            /// </summary>
            public volatile float[] Samples;    // an AudioClip may be read by Unity
            public volatile float[] Low;        // only once it is complete
            /// <summary>
            /// Only the main thread touches this. It keeps a second task from starting while the
            /// first is still running.
            /// </summary>
            public bool Making;

            public float Range, Loudness;       // metres, unitless
            public AudioSource Source, LowSource;
            public Vector3 Best, At;
            public float BestScore, BestStrength, Strength;
            public float BestDepth, Depth;  // the depth of the water it heard
            public float BestBody, Body;    // how big that water is, 0..1
            public bool HaveBest, Jump;
        }

        static readonly Voice flow = new Voice { Name = "murmur", Seed = 11,
            Rate = 70f, RMin = 0.0008f, RMax = 0.004f, Roar = 0.12f, Range = 35f, Loudness = .5f };
        static readonly Voice rapids = new Voice { Name = "rapids", Seed = 23,
            Rate = 650f, RMin = 0.001f, RMax = 0.012f, Roar = 0.55f, Range = 55f, Loudness = .9f };
        // a swallow hole
        static readonly Voice sink = new Voice { Name = "pour", Seed = 37,
            Rate = 260f, RMin = .002f, RMax = .008f, Roar = .3f, Range = 30f, Loudness = .6f };
        static readonly Voice[] voices = { flow, rapids, sink };

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Sound", "Enabled", true,
                "Client: rivers murmur where they flow, roar where they run white, and a swallow hole pours (made from the physics of bubbles: no recordings).");
            Volume = config.Bind("Sound", "Volume", 1f,
                "Loudness of those sounds (through the game's ambient volume; 0 = silent).");
        }

        internal static bool Listening { get { return Enabled.Value && Volume.Value > 0f; } }

        // Offered once per surveyed spot: speed in m/s, white in 0..1, depth
        // in metres, and size in 0..1 where it is known, else taken from the
        // depth. Each voice keeps the best-scored spot, weighted by nearness.
        internal static void Offer(Vector3 p, Vector3 eye, float speed, float white, float depth,
            float size = -1f)
        {
            // Nearness is 1 at the eye, 0.5 at 15 m and 0.25 at 45 m.
            float near = 1f / (1f + (p - eye).magnitude / 15f);
            if (white <= 0f && speed > 0.25f)  // a creek has a current but no surface to be broken
            {
                // Body grows as log(1+depth)/log 7: 0 at 0 m, about 0.56 at 2 m, and 1 from 6 m
                // on.
                float b = size >= 0f ? size : Mathf.Clamp01(Mathf.Log(1f + Math.Max(depth, 0f))
                    / Mathf.Log(7f));
                // The strength starts at 0.25 m/s. It reaches 1 at about 0.98 m/s when body is 1,
                // and at about 1.61 m/s when body is 0. An OpenAt of 1 silences it.
                float strength = Mathf.Clamp01((speed - .25f) / .95f * (.7f + .6f * b))
                    * (1f - CurrentField.OpenAt(p));
                Keep(flow, p, strength * near, strength, depth, b);
            }
            // Whiteness serves as both the strength and, weighted by nearness, the score.
            if (white > 0f) Keep(rapids, p, white * near, white, depth);
        }

        /// <summary>
        /// The comparison is strict, so a tie keeps the earlier spot. Since BestScore is reset to 0
        /// each round, a score of 0 or less never claims a voice.
        /// </summary>
        static void Keep(Voice v, Vector3 p, float score, float strength, float depth = 1f, float body = 0f)
        {
            // the best-scored spot of this round claims the voice
            if (score <= v.BestScore) return;
            v.BestScore = score; v.BestStrength = strength;
            v.Best = p; v.BestDepth = depth; v.BestBody = body; v.HaveBest = true;
        }

        // deeper water pitches lower
        static float Pitch(Voice v, float depth)
        {
            // Rapids fall from 1.12 at 0 m to the 0.78 floor at about 7.4 m deep. The others fall
            // from 1.15 to the 0.85 floor at about 11.2 m.
            if (v == rapids) return Mathf.Clamp(1.12f - .16f * Mathf.Log(1f + depth), .78f, 1.15f);
            return Mathf.Clamp(1.15f - .12f * Mathf.Log(1f + depth), .85f, 1.2f);
        }

        internal static void Update(Vector3 eye, float dt, bool live)
        {
            if (!Listening || AudioMan.instance == null)
            {
                // The sources are kept but silenced, and nothing is synthesized while no one is
                // listening.
                foreach (Voice v in voices)
                {
                    if (v.Source != null) v.Source.volume = 0f;
                    if (v.LowSource != null) v.LowSource.volume = 0f;
                }
                return;
            }
            float now = Time.time;
            // Make is retried once a second until every voice has a source. Synthesis runs on
            // worker tasks in between.
            if (!made && now >= nextLook) { nextLook = now + 1f; made = Make(); }
            // Once a second each voice takes the best spot offered since: it
            // moves halfway there, or jumps there when it is far.
            if (now >= nextPick)
            {
                nextPick = now + 1f;
                // The pour is offered only while live, and it is scored by its width clamped to
                // 0..1.
                if (live && Sinks.Nearest(eye, sink.Range, out Vector3 sp, out float width))
                    Keep(sink, sp, Mathf.Clamp01(width), Mathf.Clamp01(width));
                foreach (Voice v in voices)
                {
                    // A voice with no offer this round drops to strength 0, so below it fades out
                    // at 0.5 a second instead of cutting off.
                    v.Strength = live && v.HaveBest ? v.BestStrength : 0f;
                    if (v.HaveBest)
                    {
                        v.Depth = v.BestDepth;
                        v.Body = v.BestBody;
                        // An At of zero means the voice was never placed, so its first placement
                        // jumps. Jump holds for a single frame, since the loop below clears it.
                        v.Jump = v.At == Vector3.zero || (v.At - v.Best).magnitude > 25f;
                        v.At = v.Jump ? v.Best : Vector3.Lerp(v.At, v.Best, 0.5f);
                    }
                    // Each round competes afresh: any positive score claims the voice.
                    v.HaveBest = false; v.BestScore = 0f;
                }
            }
            foreach (Voice v in voices)
            {
                if (v.Source == null) continue;
                // The source glides toward At by dt*2 of the gap each frame, about 3.3% a frame at
                // 60 fps.
                Vector3 at = v.Jump ? v.At : Vector3.Lerp(v.Source.transform.position, v.At, Math.Min(1f, dt * 2f));
                v.Jump = false;
                // the pour keeps its pitch
                float pitch = v == sink ? v.Source.pitch
                    : Mathf.MoveTowards(v.Source.pitch, Pitch(v, v.Depth), dt * 0.2f);
                // The volume moves at most 0.5 a second, so a fade from full to silent takes at
                // least 2 s.
                float volume = Mathf.MoveTowards(v.Source.volume,
                    live ? v.Strength * v.Loudness * Volume.Value : 0f, dt * 0.5f);
                Play(v.Source, at, pitch, volume);
                // A murmur's rumble runs at 0.6 times its volume when body is 0 and at 2 times
                // when body is 1, capped at 1.
                if (v.LowSource != null)
                    Play(v.LowSource, at, pitch, v == flow
                        ? Math.Min(1f, volume * (0.6f + 1.4f * v.Body))  // a murmur's rumble grows with its water
                        : volume);
            }
        }

        static void Play(AudioSource source, Vector3 at, float pitch, float volume)
        {
            source.transform.position = at;
            source.pitch = pitch;
            source.volume = volume;
            if (volume > 0f && !source.isPlaying) source.Play();
            else if (volume <= 0f && source.isPlaying) source.Stop();
        }

        static float nextLook, nextPick;
        static bool made;
        static GameObject root;

        static bool Make()
        {
            bool all = true;
            foreach (Voice v in voices)
            {
                // A voice that has a source is finished. The result stays true only when every
                // voice has one.
                if (v.Source != null) continue;
                all = false;
                float[] samples = v.Samples;
                if (samples == null)
                {
                    if (v.Making) continue;
                    v.Making = true;
                    Voice target = v;
                    // Synthesis runs off the main thread. Its result arrives through the volatile
                    // fields and is picked up on a later Make.
                    Task.Run(() => Synthesize(target));
                    continue;
                }
                if (root == null)
                {
                    root = new GameObject("Dalvavo_Sounds");
                    // The root outlives scene loads, and the sources live under it.
                    UnityEngine.Object.DontDestroyOnLoad(root);
                }
                v.Source = Source(v, v.Name, samples, Seconds);
                // Low is read only after Samples was seen, and Synthesize sets it before Samples,
                // so the rumble is never missed.
                if (v.Low != null) v.LowSource = Source(v, v.Name + "_rumble", v.Low, RumbleSeconds);
                v.Jump = true; // where it last was is far away now, not on the way
            }
            return all;
        }

        static AudioSource Source(Voice v, string name, float[] samples, float seconds)
        {
            int filled = 0;
            // The reader hands Unity the samples chunk by chunk. Filled carries the position
            // between calls, and a chunk past the end gets only what remains.
            AudioClip clip = AudioClip.Create("Dalvavo_" + name, samples.Length, 1, SampleRate, false,
                chunk =>
                {
                    int n = Math.Min(chunk.Length, samples.Length - filled);
                    Array.Copy(samples, filled, chunk, 0, n);
                    filled += n;
                });
            GameObject o = new GameObject("Dalvavo_" + name);
            o.transform.SetParent(root.transform);
            o.transform.position = v.At;
            AudioSource audio = o.AddComponent<AudioSource>();
            audio.clip = clip;
            audio.loop = true;
            audio.volume = 0f;
            audio.spatialBlend = 1f;
            // The sound is full within 4 m and silent at Range: 35 m for the murmur, 55 m for the
            // rapids, 30 m for the pour.
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 4f;
            audio.maxDistance = v.Range;
            // The sources glide every frame, so Doppler would bend their pitch as they move.
            audio.dopplerLevel = 0f;
            // through the game's ambient volume
            audio.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
            // This uses Unity's unseeded Random, so the voices start out of step and differently
            // each run. The start stays 0.1 s short of the clip's end.
            audio.time = UnityEngine.Random.Range(0f, seconds - .1f);
            return audio;
        }

        // Each bubble rings at Minnaert's frequency, 3.26/R in water, damped at
        // its own rate and rising a little as it dies; its radius is drawn so
        // that small bubbles are many. The bubbles are laid at random over the
        // loop, and a voice with a roar gets a rumble beneath them.
        static void Synthesize(Voice v)
        {
            int n = (int)(SampleRate * Seconds);
            float[] mix = new float[n];
            System.Random random = new System.Random(v.Seed);

            // The exponent is negative, so cMin exceeds cMax. The draw works either way round.
            double e = -3.0 / 2.0;
            double cMin = Math.Pow(v.RMin, e), cMax = Math.Pow(v.RMax, e);
            // That comes to 560 bubbles for the murmur, 5200 for the rapids and 2080 for the pour.
            int bubbles = (int)(v.Rate * Seconds);
            for (int i = 0; i < bubbles; i++)
            {
                // Uniform in r^-3/2 and mapped back, this makes small bubbles many. At 3.26/R, the
                // murmur's 0.8 to 4 mm ring from about 4075 Hz down to 815 Hz, and the rapids' 1
                // to 12 mm from 3260 Hz down to 272 Hz.
                double r = Math.Pow(cMin + random.NextDouble() * (cMax - cMin), 1.0 / e);
                double f = 3.26 / r;                                    // Minnaert, in water
                double b = Math.PI * f * (.043 + Math.Sqrt(f) / 721.0); // damping, s^-1
                // Bigger bubbles are louder, as the 0.7 power of their radius, spread by a random
                // factor of 0.6 to 1.0.
                double amp = Math.Pow(r / v.RMax, .7) * (0.6 + 0.4 * random.NextDouble());
                // Writes wrap with % n, so a bubble started near the end carries on at the start
                // and the loop has no seam.
                int start = random.Next(n);
                // Six time constants leave e^-6, about 0.25% of the amplitude, but no bubble lasts
                // past a quarter second.
                int length = Math.Min((int)(6 * SampleRate / b), SampleRate / 4);
                double phase = 0;
                for (int s = 0; s < length; s++)
                {
                    double t = (double)s / SampleRate;
                    // After one time constant, 1/b, the frequency is 10% above f.
                    phase += 2 * Math.PI * f * (1 + .1 * b * t) / SampleRate; // with a slight chirp
                    mix[(start + s) % n] += (float)(amp * Math.Sin(phase) * Math.Exp(-b * t));
                }
            }
            // room for the rumble
            float settle = 1f / (1f + Math.Max(v.Roar, 0f));
            // The bubbles peak at 0.7/(1+Roar) and the rumble at 0.7*Roar/(1+Roar), so together
            // they stay within 0.7. For the rapids, with a Roar of 0.55, that is 0.45 and 0.25.
            Normalize(mix, 0.7f * settle); // loudness is decided where the voices mix

            if (v.Roar > 0f)
            {
                float[] roar = Rumble(random);
                Normalize(roar, 0.7f * v.Roar * settle);
                v.Low = roar;
            }
            // Samples goes last because Make takes it as the sign that the voice is complete.
            v.Samples = mix;
        }

        // the rumble: pinkish noise from three one-pole sections, high-passed
        // at 20 Hz and twice low-passed at 400 Hz
        static float[] Rumble(System.Random random)
        {
            int n = (int)(SampleRate * RumbleSeconds);
            float[] white = new float[n];
            for (int i = 0; i < n; i++) white[i] = (float)(random.NextDouble() * 2.0 - 1.0);
            float[] mix = new float[n];
            double s1 = 0, s2 = 0, s3 = 0, d1 = 0, d2 = 0, d3 = 0, deDep = 0, decay = Math.Exp(-2 * Math.PI * 20 / SampleRate);
            double k = 1 - Math.Exp(-2 * Math.PI * 400 / SampleRate);
            // The second pass begins from the state the noise leaves at its end, so the loop has
            // no start-up transient and its ends meet more closely.
            for (int pass = 0; pass < 2; pass++) // the first pass only settles the filters
                for (int i = 0; i < n; i++)
                {
                    double x = white[i];
                    s1 = .99765 * s1 + x * .099046;
                    s2 = .963 * s2 + x * .2965164;
                    s3 = .57 * s3 + x * 1.0526913;
                    double y = s1 + s2 + s3 + x * .1848;
                    // This is a one-pole high-pass with decay of about 0.99715; deDep holds the
                    // previous input.
                    d1 = decay * (d1 + y - deDep); deDep = y;
                    // Each low-pass step takes k, about 0.055, of the gap.
                    d2 += k * (d1 - d2);
                    d3 += k * (d2 - d3);
                    if (pass == 1) mix[i] = (float)d3;
                }
            return mix;
        }

        static void Normalize(float[] data, float peak)
        {
            float max = 0;
            foreach (float x in data) max = Math.Max(max, Math.Abs(x));
            // All-zero data is left as it is.
            if (max > 0f) for (int i = 0; i < data.Length; i++) data[i] *= peak / max;
        }
    }
}
