using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// Swallow holes pull the water toward them. Each loaded hole marker becomes a sink; its pull falls off with distance,
    /// fades out at its reach, and stops where rays cast round the hole over the world's terrain meet dry land.
    /// </summary>
    internal static class Sinks
    {
        internal static readonly int Hole = "Dalvavo.hole".GetStableHashCode();
        internal static readonly int Reach = "Dalvavo.holeReach".GetStableHashCode();
        const int Rays = 64;
        const float RayStep = 2f;
        const float Open = 2f;
        const float MaxPull = 1.5f;

        static readonly Dictionary<ZNetView, Sink> loaded = new Dictionary<ZNetView, Sink>();
        static volatile Sink[] near = new Sink[0];
        // How far the water runs from each hole along each ray, kept per world and per hole position,
        // so a hole that loads again needs no new survey.
        static ConcurrentDictionary<long, float[]> rays = new ConcurrentDictionary<long, float[]>();
        static WorldGenerator raysFor;
        static void Survey(Sink sink)
        {
            WorldGenerator world = WorldGenerator.instance;
            if (world == null) return;
            // Rays surveyed for another world are dropped.
            if (raysFor != world) { rays = new ConcurrentDictionary<long, float[]>(); raysFor = world; }
            ConcurrentDictionary<long, float[]> surveyed = rays;
            // The key is the hole's position in quarter metres: x 100.13 gives 400. A hole that
            // loads again at the same place reuses its rays.
            long key = CurrentField.Key(Mathf.RoundToInt(sink.X * 4f), Mathf.RoundToInt(sink.Z * 4f));
            if (surveyed.TryGetValue(key, out float[] known)) { sink.Wet = known; return; }
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var wet = new float[Rays];
                    for (int a = 0; a < Rays; a++)
                    {
                        float angle = a * 2f * Mathf.PI / Rays;
                        float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                        // A ray that never meets dry land runs the full reach.
                        wet[a] = sink.Reach;
                        for (float at = Open; at <= sink.Reach; at += RayStep)
                        {
                            // Terrain at least 5 cm below the hole's height still counts as water.
                            if (world.GetHeight(sink.X + cos * at, sink.Z + sin * at) < sink.Y - 0.05f) continue;
                            // The dry distance is measured from the hole's rim, Open metres out
                            // from the centre.
                            wet[a] = at - Open;
                            break;
                        }
                    }
                    surveyed[key] = wet;
                    // Until this is set, Wet stays null and At ignores the sink.
                    sink.Wet = wet;
                }
                catch (Exception e) { Status.Write($"sinks: couldn't look over the water round a hole ({e.GetBaseException().Message})"); }
            });
        }

        internal sealed class Sink
        {
            public float X;
            public float Y;
            public float Z;
            public float Reach;
            public volatile float[] Wet;
        }

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        internal static class Loads
        {
            static void Postfix(ZNetView __instance)
            {
                ZDO z = __instance.GetZDO();
                if (z == null || z.GetInt(Rocks.Marker, 0) != 1) return;
                Vector3 place = z.GetVec3(Hole, Vector3.zero);
                if (place == Vector3.zero) return;
                float made = z.GetFloat(Reach, 30f);
                // The reach defaults to 30 when unset or NaN and is kept within 0–60.
                var sink = new Sink { X = place.x, Y = place.y, Z = place.z, Reach = float.IsNaN(made) ? 30f : Mathf.Clamp(made, 0f, 60f) };
                loaded[__instance] = sink;
                // A fresh array is published so At and Nearest read a snapshot instead of the
                // dictionary.
                near = loaded.Values.ToArray();
                Survey(sink);
            }
        }

        [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
        internal static class Unloads
        {
            static void Prefix(ZNetView __instance)
            {
                if (loaded.Remove(__instance)) near = loaded.Values.ToArray();
            }
        }

        /// <summary>
        /// The pull of every loaded hole at a point: toward the hole, weaker with distance, fading out at its reach and
        /// where the rays round the hole found dry land.
        /// </summary>
        internal static Vector2 At(float x, float z)
        {
            Sink[] set = near;
            if (set.Length == 0) return Vector2.zero;
            Vector2 summed = Vector2.zero;
            foreach (Sink sink in set)
            {
                float[] wet = sink.Wet;
                float dx = sink.X - x, dz = sink.Z - z;
                float away = Mathf.Sqrt(dx * dx + dz * dz);
                // Points right at the centre are skipped, because their direction is undefined.
                if (wet == null || away > sink.Reach || away < 0.05f) continue;
                float open = 1f;
                float bearing = 0f;
                // Inside the hole's own width the pull is not cut by dry land.
                if (away > Open)
                {
                    // dx and dz point from the point to the hole, so they are negated to get the
                    // bearing from the hole, matching how the rays were cast.
                    float angle = Mathf.Atan2(-dz, -dx);
                    if (angle < 0f) angle += 2f * Mathf.PI;
                    bearing = angle / (2f * Mathf.PI) * Rays;
                    int lower = (int)Math.Floor(bearing) % Rays;
                    float dry = Mathf.Lerp(wet[lower], wet[(lower + 1) % Rays], bearing - Mathf.Floor(bearing));
                    // The pull is full 4 m or more inside the dry line and fades to nothing at it.
                    // With dry 10 and away 10, the input is 0.5.
                    open = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dry + Open - away) / 4f));
                    if (open <= 0f) continue;
                }
                // sqrt(Open/away) is 1 at 2 m and 0.5 at 8 m, and at most 2 near the centre. The
                // pull fades from 60% of the reach to zero at the reach: with reach 30, full to 18
                // m and none at 30.
                float pull = CurrentField.Speed.Value * Mathf.Sqrt(Open / Math.Max(away, 0.5f)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f * sink.Reach, sink.Reach, away))) * open;
                summed += new Vector2(dx / away, dz / away) * pull;
            }
            // The total is capped at MaxPull over Stage.Factor, with the factor floored at 0.1, so
            // the cap is never above 15.
            return Vector2.ClampMagnitude(summed, MaxPull / Math.Max(Stage.Factor, 0.1f));
        }

        /// <summary>The nearest loaded hole within reach, and how strongly it pulls now.</summary>
        internal static bool Nearest(Vector3 p, float reach, out Vector3 hole, out float pull)
        {
            hole = Vector3.zero; pull = 0f;
            float nearest = reach * reach;
            foreach (Sink sink in near)
            {
                float dx = sink.X - p.x, dz = sink.Z - p.z;
                float d = dx * dx + dz * dz;
                if (d >= nearest) continue;
                nearest = d; hole = new Vector3(sink.X, sink.Y, sink.Z);
                // While frozen the hole is still reported, but with no pull, so the method returns
                // false.
                pull = Stage.Frozen ? 0f : Stage.Factor;
            }
            return pull > 0f;
        }

        /// <summary>Whether a point is within a metre and a half of a hole's centre.</summary>
        internal static bool Swallowed(Vector3 p)
        {
            foreach (Sink sink in near)
            {
                float dx = sink.X - p.x, dz = sink.Z - p.z;
                if (dx * dx + dz * dz < 1.5f * 1.5f) return true;
            }
            return false;
        }
    }
}
