// Stands in for the Unity engine: the particle system (particles live, move and age with the player loop; nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float minParticleSize { get; set; }
        public Mesh mesh { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        internal static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        public ParticleSystem() { all.Add(this); }

        Particle[] live = new Particle[0];
        int count;
        bool playing = true;
        float emitDue;

        internal int m_MaxParticles = 1000;
        internal MinMaxCurve m_Gravity = 0f, m_StartLifetime = 5f, m_StartSize = 1f, m_StartSpeed = 5f;
        internal MinMaxGradient m_StartColor = Color.white;
        internal ParticleSystemSimulationSpace m_Space;
        internal bool m_Loop = true, m_PlayOnAwake = true;
        internal float m_Duration = 5f, m_SimulationSpeed = 1f;
        internal bool m_Emission = true;
        internal MinMaxCurve m_Rate = 10f;
        internal bool m_Shape = true;
        internal float m_ShapeRadius = 1f;
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal bool m_SizeOverLifetime;
        internal MinMaxCurve m_SizeCurve = 1f;

        internal override void Attached() { if (go.GetComponent<ParticleSystemRenderer>() == null) go.AddComponent<ParticleSystemRenderer>(); }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public int particleCount => count;
        public bool isPlaying => playing;
        public bool isStopped => !playing && count == 0;
        public bool isEmitting => playing && m_Emission;
        public bool IsAlive() => playing || count > 0;
        public void Play() => playing = true;
        public void Play(bool withChildren) => playing = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior how) { playing = false; if (how == ParticleSystemStopBehavior.StopEmittingAndClear) count = 0; }
        public void Clear() => count = 0;
        public void Clear(bool withChildren) => count = 0;

        public void Emit(int n)
        {
            for (int i = 0; i < n; i++)
            {
                var p = transform.position;
                if (m_Shape) p += Random.insideUnitSphere * m_ShapeRadius;
                Add(new Particle
                {
                    position = p,
                    velocity = transform.up * m_StartSpeed.Evaluate(Random.value),
                    startLifetime = m_StartLifetime.Evaluate(Random.value),
                    startSize = m_StartSize.Evaluate(Random.value),
                    startColor = m_StartColor.color,
                    randomSeed = (uint)Random.Range(0, int.MaxValue)
                });
            }
        }
        public void Emit(EmitParams e, int n)
        {
            for (int i = 0; i < n; i++)
            {
                var p = e.positionSet ? e.position : transform.position;
                if (e.applyShapeToPosition && m_Shape) p += Random.insideUnitSphere * m_ShapeRadius;
                Add(new Particle
                {
                    position = p,
                    velocity = e.velocitySet ? e.velocity : transform.up * m_StartSpeed.Evaluate(Random.value),
                    startLifetime = e.startLifetimeSet ? e.startLifetime : m_StartLifetime.Evaluate(Random.value),
                    startSize = e.startSizeSet ? e.startSize : m_StartSize.Evaluate(Random.value),
                    startColor = e.startColorSet ? e.startColor : (Color32)m_StartColor.color,
                    randomSeed = e.randomSeedSet ? e.randomSeed : (uint)Random.Range(0, int.MaxValue),
                    rotation = e.rotation,
                    angularVelocity = e.angularVelocity
                });
            }
        }
        void Add(Particle p)
        {
            if (count >= m_MaxParticles) return;
            p.remainingLifetime = p.startLifetime;
            if (live.Length <= count) Array.Resize(ref live, Math.Max(16, Math.Min(m_MaxParticles, live.Length * 2 + 1)));
            live[count++] = p;
        }
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(count, particles.Length);
            Array.Copy(live, particles, n);
            return n;
        }
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), count - offset));
            Array.Copy(live, offset, particles, 0, n);
            return n;
        }
        // Particles whose remaining lifetime is spent are dropped, as the engine does.
        public void SetParticles(Particle[] particles, int size)
        {
            size = Math.Min(size, Math.Min(particles.Length, m_MaxParticles));
            if (live.Length < size) live = new Particle[size];
            count = 0;
            for (int i = 0; i < size; i++) if (particles[i].remainingLifetime > 0f) live[count++] = particles[i];
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

        // One frame of the simulation: the system's own emission, then age, gravity and the move.
        internal void Step(float dt)
        {
            if (!gameObject.activeInHierarchy) return;
            dt *= m_SimulationSpeed;
            if (playing && m_Emission)
            {
                emitDue += m_Rate.Evaluate(0f) * dt;
                int n = (int)emitDue; emitDue -= n;
                if (n > 0) Emit(n);
            }
            float g = m_Gravity.Evaluate(0f);
            int k = 0;
            for (int i = 0; i < count; i++)
            {
                var p = live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) continue;
                p.velocity += Physics.gravity * (g * dt);
                p.position += p.velocity * dt;
                p.rotation += p.angularVelocity * dt;
                live[k++] = p;
            }
            count = k;
        }
        internal static void StepAll(float dt) { foreach (var s in all.ToArray()) if (s) s.Step(dt); }
        internal override void Gone() { all.Remove(this); base.Gone(); }
        internal override Component CloneFor(GameObject owner)
        {
            var c = (ParticleSystem)base.CloneFor(owner);
            c.live = new Particle[0]; c.count = 0;
            all.Add(c);
            return c;
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public float angularVelocity { get; set; }
            public float rotation { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
            public float GetCurrentSize(ParticleSystem system)
            {
                float age = startLifetime > 0f ? 1f - remainingLifetime / startLifetime : 0f;
                return system.m_SizeOverLifetime ? startSize * system.m_SizeCurve.Evaluate(age) : startSize;
            }
        }

        public struct EmitParams
        {
            Vector3 m_Position, m_Velocity;
            float m_StartLifetime, m_StartSize;
            Color32 m_StartColor;
            uint m_RandomSeed;
            internal bool positionSet, velocitySet, startLifetimeSet, startSizeSet, startColorSet, randomSeedSet;
            public Vector3 position { get => m_Position; set { m_Position = value; positionSet = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; velocitySet = true; } }
            public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; startLifetimeSet = true; } }
            public float startSize { get => m_StartSize; set { m_StartSize = value; startSizeSet = true; } }
            public Color32 startColor { get => m_StartColor; set { m_StartColor = value; startColorSet = true; } }
            public uint randomSeed { get => m_RandomSeed; set { m_RandomSeed = value; randomSeedSet = true; } }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }
            public bool applyShapeToPosition { get; set; }
            public void ResetPosition() => positionSet = false;
            public void ResetVelocity() => velocitySet = false;
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            // t: the place on the curve, or between the two constants.
            public float Evaluate(float t)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Curve: return curve == null ? 0f : curve.Evaluate(t) * curveMultiplier;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, t);
                    default: return constant;
                }
            }
        }

        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = Math.Max(0, value); }
            public MinMaxCurve gravityModifier { get => s.m_Gravity; set => s.m_Gravity = value; }
            public float gravityModifierMultiplier { get => s.m_Gravity.constant; set { var c = s.m_Gravity; c.constant = value; s.m_Gravity = c; } }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_Space; set => s.m_Space = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public float simulationSpeed { get => s.m_SimulationSpeed; set => s.m_SimulationSpeed = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Emission; set => s.m_Emission = value; }
            public MinMaxCurve rateOverTime { get => s.m_Rate; set => s.m_Rate = value; }
            public float rateOverTimeMultiplier { get => s.m_Rate.constant; set => s.m_Rate = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Shape; set => s.m_Shape = value; }
            public float radius { get => s.m_ShapeRadius; set => s.m_ShapeRadius = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_SizeOverLifetime; set => s.m_SizeOverLifetime = value; }
            public MinMaxCurve size { get => s.m_SizeCurve; set => s.m_SizeCurve = value; }
            public float sizeMultiplier { get => s.m_SizeCurve.curveMultiplier; set { var c = s.m_SizeCurve; c.curveMultiplier = value; s.m_SizeCurve = c; } }
        }
    }
}
