using UnityEngine;
using BepInEx.Configuration;

namespace Dalvavo
{
    /// <summary>
    /// Mist on the water around sunrise, lighter around sunset, and more after
    /// rain. Puffs rise just above the water, drift with the current and the
    /// wind, take the colour of the fog, and fade out close to the camera so
    /// they never hide the view.
    /// </summary>
    internal sealed class RiverMist : MonoBehaviour
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Amount;
        private const float Radius = 60f;

        private ParticleSystem mist;
        private ParticleSystem.Particle[] buffer;
        private float budget;
        private int frame;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Mist", "Enabled", true, "Client: mist on the water at dawn, lighter at dusk and after rain.");
            Amount = config.Bind("Mist", "Amount", 1f, "How much mist (0 = none, 2 = twice as thick).");
        }

        private void Start()
        {
            mist = FlowFlecks.MakeSystem("Dalvavo_Mist", 400, 0f, ParticleSystemRenderMode.Billboard, Puff());
            ParticleSystem.SizeOverLifetimeModule grow = mist.sizeOverLifetime;
            grow.enabled = true;
            grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.8f, 1f, 1.4f));
            // Kept small on screen, so a puff close to the camera doesn't fill
            // the view and hide the river behind it.
            mist.GetComponent<ParticleSystemRenderer>().maxParticleSize = 4f;
            // Sized to the system's maximum so GetParticles in Thin can read every live puff at
            // once.
            buffer = new ParticleSystem.Particle[mist.main.maxParticles];
        }

        // A soft round puff: full white in the middle, nothing at the edge, so
        // overlapping ones pile up into a bank rather than showing their
        // rectangles.
        private static Texture2D Puff()
        {
            Texture2D puff = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // Clamp keeps the transparent rim from sampling the opposite edge of the texture.
            puff.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres mapped to -1..1: x = 0 gives -0.984 and x = 63 gives 0.984.
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    // soft reaches zero at radius 1, so the disc's rim is fully clear. Together
                    // with core, radius 0.5 gives alpha 0.5 × 0.47 ≈ 0.24.
                    float soft = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    float core = Mathf.Exp(-3f * (dx * dx + dy * dy));
                    puff.SetPixel(x, y, new Color(1f, 1f, 1f, core * soft));
                }
            }
            puff.Apply();
            return puff;
        }

        /// <summary>
        /// A Gaussian bump: 1 at centre, about 0.37 one width away on either side.
        /// </summary>
        private static float Bump(float x, float centre, float width)
        {
            return Mathf.Exp(-(x - centre) * (x - centre) / (width * width));
        }

        // What a puff draws: the tint at a strength set by the mist's amount,
        // weaker over moving water than over still, and fading out close to
        // the camera.
        private const float ColouredWithin = 2f;
        private const float FullWithin = 10f;

        private static Color Shade(Color tint, float amount, bool still, float distance)
        {
            // 0 within ColouredWithin, 1 beyond FullWithin, eased between: a puff 6 away gets half
            // strength.
            float toward = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(ColouredWithin, FullWithin, distance));
            // Amount 1 gives alpha 0.12 over still water and 0.066 over moving water. The clamp
            // means an amount past about 8.3 stops thickening still mist.
            return new Color(tint.r, tint.g, tint.b,
                Mathf.Clamp01(0.12f * amount * (still ? 1f : 0.55f)) * toward);
        }

        private void Thin(Vector3 eye, float amount, Color tint)
        {
            int n = mist.GetParticles(buffer);
            if (n == 0) return;
            // The low bit of randomSeed carries the still flag set at emission, so nothing else
            // may use that bit.
            for (int i = 0; i < n; i++)
                buffer[i].startColor = Shade(tint, amount,
                    (buffer[i].randomSeed & 1u) != 0,
                    (buffer[i].position - eye).magnitude);
            mist.SetParticles(buffer, n);
        }

        private void Update()
        {
            if (mist == null) return;
            Camera cam = Utils.GetMainCamera();
            if (!Enabled.Value || cam == null || Player.m_localPlayer == null
                || EnvMan.instance == null || Stage.Frozen)
            {
                // Only a disabled mist or a missing player clears it. While frozen, or without a
                // camera, the puffs stay as they are.
                if (mist.particleCount > 0 && (!Enabled.Value || Player.m_localPlayer == null)) mist.Clear();
                return;
            }

            float day = EnvMan.instance.GetDayFraction();
            // Dawn peaks at day fraction 0.27 and dusk at 0.79 at half strength. Stage.Swell adds
            // up to 0.4, reached at 0.3. At 0.27 with Swell 0.3 or more, amount is 1.4 before the
            // setting scales it.
            float amount = Mathf.Max(Bump(day, 0.27f, 0.07f), 0.5f * Bump(day, 0.79f, 0.05f))
                + 0.4f * Mathf.Clamp01(Stage.Swell / 0.3f);
            amount *= Amount.Value;

            Vector3 eye = cam.transform.position;
            Color pink = Color.Lerp(RenderSettings.fogColor, Color.white, 0.35f);

            // Particle colours are fixed at emission, so what is already up is
            // recoloured every eighth frame as the light and the amount change.
            bool recolour = ++frame % 8 == 0;
            // This runs before the low-amount return, so puffs already up still fade when the
            // amount drops to nearly nothing.
            if (recolour) Thin(eye, amount, pink);

            if (amount < 0.02f) return;

            // About amount × 6 puffs a second. The cap of 6 stops one long frame from releasing a
            // burst.
            budget = Mathf.Min(budget + amount * 6f * Time.deltaTime, 6f);
            Vector3 drift = EnvMan.instance.GetWindDir() * (EnvMan.instance.GetWindIntensity() * 0.6f);
            // Points off water cost no budget, so tries alone bounds this loop each frame.
            int tries = 6;
            while (budget >= 1f && tries-- > 0 && mist.particleCount < mist.main.maxParticles - 1)
            {
                // Points are picked within Radius of the camera across the ground. Height comes
                // from the water found there.
                Vector2 disc = Random.insideUnitCircle * Radius;
                Vector3 point = new Vector3(eye.x + disc.x, eye.y, eye.z + disc.y);
                Vector2 flow; float height;
                if (!FlowFlecks.CurrentAt(point, out flow, out height)) continue;
                budget -= 1f;
                // Current below 0.3 counts as still and gets the stronger shade.
                bool still = flow.magnitude < 0.3f;
                Vector3 at = new Vector3(point.x, height + Random.Range(0.3f, 1.4f), point.z);
                // Puffs carry 40% of the current plus the wind drift and never rise. The still
                // flag goes into the seed's low bit for Thin.
                mist.Emit(new ParticleSystem.EmitParams
                {
                    position = at,
                    velocity = new Vector3(flow.x * 0.4f + drift.x, 0f, flow.y * 0.4f + drift.z),
                    startLifetime = Random.Range(14f, 22f),
                    startSize = Random.Range(7f, 13f),
                    startColor = Shade(pink, amount, still, (at - eye).magnitude),
                    randomSeed = (uint)(Random.Range(0, int.MaxValue) & ~1 | (still ? 1 : 0)),
                    applyShapeToPosition = false
                }, 1);
            }
        }
    }
}
