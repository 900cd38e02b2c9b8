using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// Flecks of foam on flowing water round the camera, drifting with the current: a few where
    /// the water runs, more and whiter where it breaks (fast over shallows, down chutes, into a
    /// whirlpool's eye). The same look round the camera tells the river sounds where the water
    /// murmurs and roars, and drives them every frame.
    /// </summary>
    internal sealed class FlowFlecks : MonoBehaviour
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> WhiteFrom;
        internal static ConfigEntry<float> WhiteFull;
        internal static ConfigEntry<float> WhiteMinSpeed;
        internal static ConfigEntry<float> CalmSpeed;

        private const float Radius = 40f;   // m round the camera where flecks are made
        private const int Looks = 24;       // spots looked at each frame
        private const int MaxFlecks = 1500;

        /// <summary>
        /// Flecks made since the game started, and alive at the last look.
        /// </summary>
        internal static int MadeEver { get; private set; }
        internal static int Alive { get; private set; }

        private static FlowFlecks live;

        private ParticleSystem flecks;
        private ParticleSystem.Particle[] buffer;
        private int frame;
        private int steered, withCurrent;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Flecks", "Enabled", true, "Client: flecks of foam drift on flowing water, whiter where it breaks.");
            WhiteFrom = config.Bind("Flecks", "WhiteFrom", 0.5f, "The water starts to turn white at this Froude number (its speed over the speed of a wave in water that deep).");
            WhiteFull = config.Bind("Flecks", "WhiteFull", 1f, "The water is fully white from this Froude number on (a standing wave breaks).");
            WhiteMinSpeed = config.Bind("Flecks", "WhiteMinSpeed", 1f, "Water slower than this (m/s) never turns white however shallow; it is fully able to from twice this.");
            CalmSpeed = config.Bind("Flecks", "CalmSpeed", 0.3f, "Water slower than this (m/s) counts as calm: no foam, and a chute only speeds water running faster (from twice this in full).");
        }

        /// <summary>
        /// How white water of this speed (m/s) and depth (m) runs, 0 to 1: from its Froude
        /// number (depth floored at 0.1 m), once it runs fast enough to break.
        /// </summary>
        internal static float Whiteness(float speed, float depth)
        {
            if (!(speed > 0f)) return 0f;
            float froude = speed / Mathf.Sqrt(9.81f * Math.Max(depth, 0.1f));
            float from = WhiteFrom.Value, full = Math.Max(WhiteFull.Value, from + 0.01f);
            float fast = Mathf.InverseLerp(WhiteMinSpeed.Value, 2f * WhiteMinSpeed.Value, speed);
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, full, froude)) * fast;
        }

        /// <summary>
        /// How white the water looks running down a chute here: where the river's level falls
        /// steeply along the current (from 1 cm a metre, in full at 3) and the water is moving.
        /// </summary>
        internal static float Chute(Vector3 at, Vector2 velocity)
        {
            float speed = velocity.magnitude;
            float calm = Math.Max(CalmSpeed.Value, 0.01f);
            if (speed <= calm || !RiverLevels.Wanted) return 0f;
            float fall = RiverLevels.FallAlong(at.x, at.z, velocity / speed);
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.01f, 0.03f, fall))
                * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(calm, 2f * calm, speed));
        }

        /// <summary>
        /// The current at a spot on the water and the water's surface there; false off the
        /// water. Still water answers too, with no current.
        /// </summary>
        internal static bool CurrentAt(Vector3 point, out Vector2 flow, out float height)
        {
            height = 0f;
            bool moving = CurrentPush.Flow(point, out flow, out bool other);
            if (!moving) flow = Vector2.zero;
            if (other && LakeWind.TryGet(point.x, point.z, point.y, out _, out float level))
            {
                height = level;
                return true;
            }
            if (!CurrentField.TryGetDepth(point, out float depth) || depth <= 0.05f) return false;
            height = TideLevels.SurfaceAt(point);
            return true;
        }

        /// <summary>
        /// A particle system of the plugin's own, emitted by hand (nothing plays by itself): up
        /// to max particles, this gravity, drawn this way with this texture in world space.
        /// </summary>
        internal static ParticleSystem MakeSystem(string name, int max, float gravity, ParticleSystemRenderMode mode, Texture2D texture)
        {
            GameObject o = new GameObject(name);
            DontDestroyOnLoad(o);
            ParticleSystem system = o.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Nothing is emitted by the system itself: every particle comes from Emit.
            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = false;
            // Unity adds the renderer with the system; it is added here only where it didn't.
            ParticleSystemRenderer renderer = o.GetComponent<ParticleSystemRenderer>();
            if (renderer == null) renderer = o.AddComponent<ParticleSystemRenderer>();
            renderer.renderMode = mode;
            Shader shader = Shaders.Foam != null ? Shaders.Foam : Shader.Find("Sprites/Default");
            renderer.material = new Material(shader) { mainTexture = texture };
            return system;
        }

        /// <summary>
        /// Whether flecks go the way the water under them goes: of those steered at the last look,
        /// how many move within 30° of their spot's current. Null while there are none.
        /// </summary>
        internal static string CurrentsCheck(out bool ok)
        {
            ok = false;
            FlowFlecks f = live;
            if (f == null || f.steered == 0) return null;
            ok = f.withCurrent >= 0.9f * f.steered;
            return FormattableString.Invariant($"foam steered by its cell's current ({f.withCurrent} of {f.steered} flecks going its way, 90% wanted)");
        }

        private void Start()
        {
            live = this;
            flecks = MakeSystem("Dalvavo_Foam", MaxFlecks, 0f, ParticleSystemRenderMode.HorizontalBillboard, Fleck());
            buffer = new ParticleSystem.Particle[flecks.main.maxParticles];
        }

        private void OnDestroy()
        {
            if (live == this) live = null;
        }

        // A soft round fleck, white in the middle and clear at the rim.
        private static Texture2D Fleck()
        {
            Texture2D fleck = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            fleck.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x + 0.5f) / 16f - 1f, dy = (y + 0.5f) / 16f - 1f;
                    float alpha = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    fleck.SetPixel(x, y, new Color(1f, 1f, 1f, alpha * alpha));
                }
            fleck.Apply();
            return fleck;
        }

        private void Update()
        {
            Camera cam = Utils.GetMainCamera();
            bool world = cam != null && Player.m_localPlayer != null && CurrentField.Ready && !Stage.Frozen;
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
            bool foam = flecks != null && Enabled.Value && world;
            if (flecks != null && !foam && flecks.particleCount > 0 && (!Enabled.Value || Player.m_localPlayer == null)) flecks.Clear();
            if (world && (foam || RiverSounds.Listening)) Look(eye, foam);
            if (foam && ++frame % 4 == 0) Steer();
            else if (flecks != null && !foam) Alive = flecks.particleCount;
            RiverSounds.Update(eye, Time.deltaTime, world);
        }

        // Spots round the camera: their water offered to the sounds, and flecks made where it runs.
        private void Look(Vector3 eye, bool foam)
        {
            for (int i = 0; i < Looks; i++)
            {
                Vector2 disc = UnityEngine.Random.insideUnitCircle * Radius;
                Vector3 point = new Vector3(eye.x + disc.x, eye.y, eye.z + disc.y);
                if (!CurrentAt(point, out Vector2 flow, out float height)) continue;
                float speed = flow.magnitude;
                Vector3 at = new Vector3(point.x, height, point.z);
                float depth = CurrentField.TryGetDepth(at, out float d) ? d : 10f;
                float white = Math.Max(Whiteness(speed, depth), Math.Max(Chute(at, flow), CurrentField.EyeAt(at)));
                RiverSounds.Offer(at, eye, speed, white, depth, CurrentField.RiverSize(at.x, at.z, 60f));
                float calm = Math.Max(CalmSpeed.Value, 0.01f);
                // Calm water makes no foam; running water a fleck now and then, white water many.
                if (!foam || speed <= calm || flecks.particleCount >= MaxFlecks - 1) continue;
                if (UnityEngine.Random.value > 0.15f + 0.85f * white) continue;
                flecks.Emit(new ParticleSystem.EmitParams
                {
                    position = at + Vector3.up * 0.03f,
                    velocity = new Vector3(flow.x, 0f, flow.y),
                    startLifetime = UnityEngine.Random.Range(6f, 12f),
                    startSize = UnityEngine.Random.Range(0.2f, 0.5f) * (1f + white),
                    startColor = new Color(1f, 1f, 1f, 0.35f + 0.5f * white),
                    applyShapeToPosition = false
                }, 1);
                MadeEver++;
            }
        }

        // Each fleck takes the current of the spot it has drifted to, and rides the surface there;
        // one that has drifted off the water goes.
        private void Steer()
        {
            int n = flecks.GetParticles(buffer);
            int steeredNow = 0, withNow = 0;
            for (int i = 0; i < n; i++)
            {
                Vector3 p = buffer[i].position;
                if (!CurrentAt(p, out Vector2 flow, out float height) || flow.sqrMagnitude < 1e-4f)
                {
                    buffer[i].remainingLifetime = 0f;
                    continue;
                }
                // Measured before it is steered: how well the last steering kept it with the water.
                Vector3 was = buffer[i].velocity;
                steeredNow++;
                if (Vector2.Angle(new Vector2(was.x, was.z), flow) < 30f) withNow++;
                buffer[i].velocity = new Vector3(flow.x, 0f, flow.y);
                buffer[i].position = new Vector3(p.x, height + 0.03f, p.z);
            }
            flecks.SetParticles(buffer, n);
            Alive = flecks.particleCount;
            steered = steeredNow;
            withCurrent = withNow;
        }
    }
}
