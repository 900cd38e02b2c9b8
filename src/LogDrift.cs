using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    [HarmonyPatch]
    internal static class LogDrift
    {
        internal static ConfigEntry<bool> Enabled;

        // Density sets how hard a wet support point is pushed up against gravity, Drag how quickly it takes the water's
        // horizontal speed, and Heave damps its vertical speed so the log settles instead of bobbing.
        private const float Density = 0.7f;
        private const float Drag = 1f;
        private const float Heave = 4f;

        // Two-point Gauss-Legendre node: the support points sit at ±1/√3 of the half-length from the log's centre.
        private const float Gauss = 0.57735f;

        // A log that already carries the game's own Floating is left to the game.
        private sealed class Afloat : MonoBehaviour
        {
            private Rigidbody body;
            private ZNetView view;
            private bool aside, measured;
            private Vector3 fore, aft;    // the two support points, in the log's own frame
            private float radius;
            private float nextLook, nextFlow;
            private Vector2 flowFore, flowAft;

            private void Awake()
            {
                body = GetComponent<Rigidbody>();
                view = GetComponent<ZNetView>();
                aside = GetComponent<Floating>() != null;
                if (aside && !toldAside) { toldAside = true; Status.Write("log drift: " + name + " has the game's own Floating; it's left to the game and CurrentPush"); }
            }

            private void FixedUpdate()
            {
                float now = Time.fixedTime;
                // Non-owners and kinematic bodies get no force.
                if (now < nextLook || !Enabled.Value || aside || body == null || body.isKinematic || view == null || !view.IsValid() ||
                    !view.IsOwner())
                    return;
                if (!measured) Measure();

                Vector3 a = transform.TransformPoint(fore);
                Vector3 b = transform.TransformPoint(aft);
                float wetA = Wet(a), wetB = Wet(b);
                if (wetA <= 0f && wetB <= 0f)
                {
                    // Out of the water: look again later, less often while the body sleeps.
                    nextLook = now + (body.IsSleeping() ? 2f : 0.2f);
                    return;
                }

                // The wave drift is one sample at the centre of mass; the flow at both ends is refreshed every tenth of a second.
                if (now >= nextFlow)
                {
                    nextFlow = now + 0.1f;
                    Vector2 given = WaveDrift.Cached(this, body.worldCenterOfMass, out _);
                    flowFore = Carried(a) + given;
                    flowAft = Carried(b) + given;
                }
                Hold(a, wetA, flowFore);
                Hold(b, wetB, flowAft);
            }

            // Where the log's ends are: the axis along which the colliders reach furthest from the centre of mass is taken as
            // its length, and the support points are placed at the Gauss nodes along it. The other two axes give the radius.
            private void Measure()
            {
                // Set first so measuring happens once. With no usable colliders every extreme
                // stays zero, both points sit on the centre of mass and the radius is 0.1.
                measured = true;
                Transform t = transform;
                Vector3 com = body.worldCenterOfMass;
                Vector3[] axes = { t.right, t.up, t.forward };
                float[] pos = new float[6];  // distance from the centre of mass to each collider extreme, +x, -x, +y ...

                foreach (Collider col in GetComponentsInChildren<Collider>())
                {
                    if (col.isTrigger || !col.enabled) continue;
                    MeshCollider mesh = col as MeshCollider;
                    if (mesh != null && !mesh.convex) continue;  // ClosestPoint does not work on concave mesh colliders
                    for (int p = 0; p < 6; p++)
                    {
                        Vector3 of = axes[p / 2] * (p % 2 == 0 ? 1f : -1f);
                        // Probing 1000 m out makes ClosestPoint return the collider's extreme in
                        // that direction. pos starts at zero, so an extreme is never negative.
                        Vector3 nearest = col.ClosestPoint(com + of * 1000f);
                        pos[p] = Mathf.Max(pos[p], Vector3.Dot(nearest - com, of));
                    }
                }

                // The axis whose two extremes are furthest apart: the length.
                int long_ = 0;
                for (int i = 1; i < 3; i++)
                    if (pos[2 * i] + pos[2 * i + 1] > pos[2 * long_] + pos[2 * long_ + 1]) long_ = i;
                Vector3 axis = axes[long_];
                float halfLength = 0.5f * (pos[2 * long_] + pos[2 * long_ + 1]);
                // The centre of mass need not sit midway along the log. Example: extremes +3 and
                // −1 give halfLength 2 and a centre 1 along the axis from it.
                Vector3 centre = com + axis * (0.5f * (pos[2 * long_] - pos[2 * long_ + 1]));
                fore = t.InverseTransformPoint(centre + axis * (halfLength * Gauss));
                aft = t.InverseTransformPoint(centre - axis * (halfLength * Gauss));

                float thick = 0f;
                for (int p = 0; p < 6; p++)
                    if (p / 2 != long_) thick += pos[p];
                // This is the sum of four cross-axis extremes, i.e. two diameters, so dividing by
                // 4 gives a mean radius. The lower clamp keeps the divisor in Wet above zero.
                radius = Mathf.Clamp(thick / 4f, 0.1f, 1.5f);

                if (!toldMeasured)
                {
                    toldMeasured = true;
                    Status.Write(FormattableString.Invariant($"log drift: the first log ({name}) measured {2f * halfLength:0.0} m long and {2f * radius:0.00} m thick; held at two points {2f * halfLength * Gauss:0.0} m apart"));
                }
            }

            /// <summary>
            /// This is the fraction of the band from at.y − radius to at.y + radius that lies under
            /// the water. Example: radius 0.5 with water 0.2 above the point gives (0.2 + 0.5) / 1
            /// = 0.7.
            /// </summary>
            private float Wet(Vector3 at) { return Mathf.Clamp01((Floating.GetLiquidLevel(at, 1f, LiquidType.Water) - (at.y - radius)) / (2f * radius)); }

            private static Vector2 Carried(Vector3 at) { return CurrentPush.Flow(at, out Vector2 flow) ? flow * 1.1f : Vector2.zero; }

            // Pushes one support point toward the water's flow and up against gravity, scaled by how wet it is. Only the
            // owner of the log runs this.
            private void Hold(Vector3 at, float wet, Vector2 flow)
            {
                if (wet <= 0f) return;
                Vector3 v = body.GetPointVelocity(at);
                // With both points fully wet the lift totals mass·g/0.7, about 1.43 times the
                // log's weight. Lift balances gravity at wet = 0.7, so the log rests about
                // two-thirds under. Flow is a 2-D vector whose y feeds world z.
                Vector3 dv = new Vector3(Drag * (flow.x - v.x), -Physics.gravity.y / Density - Heave * v.y, Drag * (flow.y - v.z));
                body.AddForceAtPosition(dv * (0.5f * body.mass * wet), at);
            }
        }

        [HarmonyPatch(typeof(TreeLog), "Awake"), HarmonyPostfix]
        private static void Fit(TreeLog __instance)
        {
            // This guard keeps a log from getting a second Afloat.
            if (__instance.GetComponent<Afloat>() == null) __instance.gameObject.AddComponent<Afloat>();
        }

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Currents", "LogDrift", true, "Felled tree logs float, about two-thirds under, and drift with the current and the waves, so timber can be floated down a river. Off = logs as Valheim has them.");
        }

        /// <summary>
        /// These are shared by all logs, so each message is written once.
        /// </summary>
        private static bool toldAside, toldMeasured;
    }
}
