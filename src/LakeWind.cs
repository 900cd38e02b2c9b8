/*
 * Keeps a cached list of lake outlines with their levels, bounding boxes and an openness score.
 * Refresh rebuilds that list at most every thirty seconds, or at once when the world generator
 * instance changes. TryGet reads the cache: it takes the first lake whose box, level and outline
 * hold the point, and returns that lake's inflow, plus the wind scaled by openness. TryGet answers
 * false until Refresh has run for the current generator. OverSea does not use the cache; it
 * compares the liquid level with the tide surfaces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dalvavo;

/// <summary>
/// Drift over the generated world's lakes: the current plus, over lakes open enough for
/// the wind to reach, the wind itself. Lake outlines are re-read every thirty seconds.
/// </summary>
internal static class LakeWind
{
    /// <summary>
    /// MinX to MaxZ are the outline's bounding box, where the outline's y component holds world z.
    /// </summary>
    private struct Lake
    {
        public UnityEngine.Vector2[] Outline;
        public float Level;
        public float MinX;
        public float MaxX;
        public float MinZ;
        public float MaxZ;
        public float Openness;
    }

    /// <summary>
    /// Replaced as a whole by Refresh and never edited in place; it stays empty until the first
    /// read.
    /// </summary>
    private static Lake[] lakes = System.Array.Empty<Lake>();
    /// <summary>
    /// The generator the cache was built for; a reference mismatch marks the cache as belonging to
    /// another world.
    /// </summary>
    private static WorldGenerator? lakesFor;
    private static float nextRead;

    internal static void Refresh(float now)
    {
        // Zeroing the timer makes a new world's lakes load on this call instead of up to thirty
        // seconds later.
        if (!ReferenceEquals(lakesFor, WorldGenerator.instance)) nextRead = 0f;
        if (now < nextRead) return;
        nextRead = now + 30f;
        var water = RiversAndLakes.Recent(now, 30f);
        var found = new List<Lake>();
        if (water != null)
        {
            foreach (var lake in water.Lakes)
            {
                var outline = lake.Outline;
                // `twice` gathers the shoelace sum, which is twice the signed polygon area; its
                // sign depends on winding, so only its absolute value is used.
                float twice = 0f, minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                for (int i = 0; i < outline.Length; i++)
                {
                    var a = outline[i];
                    var b = outline[(i + 1) % outline.Length];
                    twice += a.x * b.y - b.x * a.y;
                    minX = Mathf.Min(minX, a.x); maxX = Mathf.Max(maxX, a.x);
                    minZ = Mathf.Min(minZ, a.y); maxZ = Mathf.Max(maxZ, a.y);
                }
                // The square root of the area is the side of a square of equal area: 60 m or less
                // gives 0 and 300 m or more gives 1. For example, an area of 22,500 m² gives a
                // side of 150, and (150 - 60) / 240 = 0.375.
                float openness = Mathf.Clamp01((Mathf.Sqrt(Mathf.Abs(twice) * 0.5f) - 60f) / 240f);
                found.Add(new Lake { Outline = outline, Level = lake.Level, Openness = openness, MinX = minX, MaxX = maxX, MinZ = minZ, MaxZ = maxZ });
            }
        }
        lakes = found.ToArray();
        lakesFor = WorldGenerator.instance;
    }

    /// <summary>Whether `at` stands over sea water that rises above both the tide surface and
    /// the sea sheet there, and the liquid level found.</summary>
    internal static bool OverSea(Vector3 at, out float level)
    {
        // The probe sits half a metre under the sea level; with no zone system, -10000 keeps every
        // later comparison false.
        level = ZoneSystem.instance != null
            ? Floating.GetLiquidLevel(new Vector3(at.x, ZoneSystem.instance.m_waterLevel - 0.5f, at.z), 1f, LiquidType.Water)
            : -10000f;
        var surface = TideLevels.SurfaceAt(at);
        if (level <= surface + 0.3f) return false;
        if (RlSeam.Yielded(at.x, at.z)) return false;
        var layer = TideLevels.SeaSheet(at);
        // The higher of the tide surface and the sea sheet is used, so the water must clear both
        // by 0.3 m.
        if (layer != null) surface = Math.Max(surface, layer.GetWaterSurface(at));
        return level > surface + 0.3f;
    }

    /// <summary>The drift and level of the lake `x, z` lies in: the current, plus the wind
    /// over open lakes.</summary>
    internal static bool TryGet(float x, float z, float? height, out Vector2 drift, out float level)
    {
        drift = Vector2.zero;
        level = 0f;
        // A cache built for another generator is not trusted; the call waits for Refresh to catch
        // up.
        if (!ReferenceEquals(lakesFor, WorldGenerator.instance)) return false;
        if (Stage.Frozen && !OpenWater.Open(new Vector3(x, 0, z))) return false;
        foreach (var lake in lakes)
        {
            // The bounding-box test rejects most lakes before the costlier point-in-polygon test.
            if (x < lake.MinX || x > lake.MaxX || z < lake.MinZ || z > lake.MaxZ) continue;
            // When a height is given, only lakes whose level is within 3 m of it count.
            if (height.HasValue && Mathf.Abs(height.Value - lake.Level) > 3f) continue;
            if (!Geometry.Inside(lake.Outline, x, z)) continue;
            var inflow = Inflows.At(x, z) * Stage.Factor;
            bool offshoreSea = lake.Openness > 0f
                && EnvMan.instance != null
                && CurrentField.Drift(EnvMan.instance.GetWindIntensity()) > 0f;
            // 0.0025 is 0.05 squared, so an inflow under 0.05 with no wind counts as no drift.
            // Because this returns, the first lake that contains the point ends the search even
            // when it yields nothing.
            if (!offshoreSea && inflow.sqrMagnitude < 0.0025f) return false;
            drift = inflow;
            if (offshoreSea)
            {
                // Wind strength is scaled by openness, so enclosed lakes (openness 0) never reach
                // this line.
                var w = EnvMan.instance.GetWindDir() * (CurrentField.Drift(EnvMan.instance.GetWindIntensity()) * lake.Openness);
                drift += new Vector2(w.x, w.z);
            }
            level = lake.Level;
            return true;
        }
        return false;
    }
}
