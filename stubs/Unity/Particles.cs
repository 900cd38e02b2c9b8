// Stands in for the Unity engine: the particle system (particles live, fall, move and age with the player loop; nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each system's particles in an array that Emit and SetParticles fill and that StepAll
    /// ages, moves under gravity and drops when spent, once per frame for active objects; nothing
    /// is drawn, and several settings are only stored.
    /// </summary>
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public sealed class ParticleSystem : Component
    {
        internal static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        public ParticleSystem() { all.Add(this); }

        Particle[] parts = new Particle[0];
        int count;
        internal int m_MaxParticles = 1000;
        internal MinMaxCurve m_Gravity = 0f;
        internal ParticleSystemSimulationSpace m_Space;
        internal bool m_Emission = true;
        internal bool m_SizeOverLifetime;
        internal MinMaxCurve m_SizeCurve = 1f;

        // The engine adds the renderer with the system.
        internal override void Attached() { if (go.GetComponent<ParticleSystemRenderer>() == null) go.AddComponent<ParticleSystemRenderer>(); }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public int particleCount => count;
        /// <summary>
        /// Clears only this system, while Unity's Clear also clears child systems by default.
        /// </summary>
        public void Clear() => count = 0;

        // Emitted at the system's place, living 5 s, sized 1 and white, unless the parameters say otherwise.
        public void Emit(EmitParams e, int n)
        {
            for (int i = 0; i < n && count < m_MaxParticles; i++)
            {
                // Velocity is zero unless set, and applyShapeToPosition is ignored; Unity starts
                // unset particles with the main module's start speed along the shape.
                var p = new Particle
                {
                    position = e.positionSet ? e.position : transform.position,
                    velocity = e.velocity,
                    startLifetime = e.startLifetimeSet ? e.startLifetime : 5f,
                    startSize = e.startSizeSet ? e.startSize : 1f,
                    startColor = e.startColorSet ? e.startColor : new Color32(255, 255, 255, 255),
                    randomSeed = e.randomSeedSet ? e.randomSeed : (uint)Random.Range(0, int.MaxValue)
                };
                p.remainingLifetime = p.startLifetime;
                if (parts.Length <= count) Array.Resize(ref parts, Math.Max(16, Math.Min(m_MaxParticles, parts.Length * 2 + 1)));
                parts[count++] = p;
            }
        }
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(count, particles.Length);
            Array.Copy(parts, particles, n);
            return n;
        }
        // Particles whose remaining lifetime is spent are dropped, as the engine does.
        public void SetParticles(Particle[] particles, int size)
        {
            size = Math.Min(size, Math.Min(particles.Length, m_MaxParticles));
            if (parts.Length < size) parts = new Particle[size];
            count = 0;
            for (int i = 0; i < size; i++) if (particles[i].remainingLifetime > 0f) parts[count++] = particles[i];
        }

        // One frame: the particles age, fall by the gravity modifier, and move.
        internal void Step(float dt)
        {
            if (!gameObject.activeInHierarchy) return;
            // The gravity modifier is read at time 0 only, and simulation space and size over
            // lifetime are never read; Unity keeps Local-space particles moving with the
            // transform.
            float g = m_Gravity.Evaluate(0f);
            int k = 0;
            for (int i = 0; i < count; i++)
            {
                var p = parts[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) continue;
                p.velocity += Physics.gravity * (g * dt);
                p.position += p.velocity * dt;
                parts[k++] = p;
            }
            count = k;
        }
        internal static void StepAll(float dt) { foreach (var s in all.ToArray()) if (s) s.Step(dt); }
        internal override void Gone() { all.Remove(this); base.Gone(); }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
        }

        public struct EmitParams
        {
            Vector3 m_Position;
            float m_StartLifetime, m_StartSize;
            Color32 m_StartColor;
            uint m_RandomSeed;
            internal bool positionSet, startLifetimeSet, startSizeSet, startColorSet, randomSeedSet;
            public Vector3 position { get => m_Position; set { m_Position = value; positionSet = true; } }
            public Vector3 velocity { get; set; }
            public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; startLifetimeSet = true; } }
            public float startSize { get => m_StartSize; set { m_StartSize = value; startSizeSet = true; } }
            public Color32 startColor { get => m_StartColor; set { m_StartColor = value; startColorSet = true; } }
            public uint randomSeed { get => m_RandomSeed; set { m_RandomSeed = value; randomSeedSet = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        public struct MinMaxCurve
        {
            readonly float constant, multiplier;
            readonly AnimationCurve curve;
            public MinMaxCurve(float constant) { this.constant = constant; multiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = 0f; this.multiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Evaluate(float t) => curve == null ? constant : curve.Evaluate(t) * multiplier;
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = Math.Max(0, value); }
            public MinMaxCurve gravityModifier { get => s.m_Gravity; set => s.m_Gravity = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_Space; set => s.m_Space = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Emission; set => s.m_Emission = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_SizeOverLifetime; set => s.m_SizeOverLifetime = value; }
            public MinMaxCurve size { get => s.m_SizeCurve; set => s.m_SizeCurve = value; }
        }
    }
}
