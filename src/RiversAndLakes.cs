using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo;

/* Reads the Rivers and Lakes API (RiversAndLakes.Api.RiversAndLakesApi.GetBodies): rivers as spline knots,
   lakes as a knot outline with a water level, each beside the identity the mod gave it (PlanId, Revision).
   Found reflectively so no reference to the mod is needed; null while the API is absent. */
internal static class RiversAndLakes {
    internal sealed class Water {
        public WorldGenerator World;
        public int Stamp;
        public readonly List<River> Rivers = new List<River>();
        public readonly List<Lake> Lakes = new List<Lake>();
    }
    internal struct River { public Guid Id; public Vector3[] Knots; }
    internal struct Lake { public Guid Id; public Vector2[] Outline; public float Level; }

    /* when the mod is installed but its build lacks GetBodies, say so once */
    static bool looked;
    static MethodInfo getBodies;
    /// <summary>
    /// The API is resolved once; the result is null when it is missing or when no world exists yet.
    /// </summary>
    internal static Water Read() {
        if (!looked) {
            looked = true;
            Type t = AccessTools.TypeByName("RiversAndLakes.Api.RiversAndLakesApi");
            getBodies = !ReferenceEquals(t, null) ? AccessTools.Method(t, "GetBodies") : null;
            // The message is written only when the plugin is installed but the method is not
            // found.
            if (ReferenceEquals(getBodies, null) && Chainloader.PluginInfos.ContainsKey(RiverSources.RiversAndLakesGuid))
                Status.Write("Rivers and Lakes is here, but not yet the version that shares its water with other mods (coming in its next update): its streams and lakes run as it draws them, without Dalvavo's currents in them for now. Everything else is unaffected.");
        }
        if (ReferenceEquals(getBodies, null) || ReferenceEquals(WorldGenerator.instance, null)) return null;
        // Stamp folds every body's identity and revision, in order, into one number. One body with
        // id hash 5 and revision 2 gives 17*31+5+2 = 534. Overflow wraps silently.
        Water water = new Water {World = WorldGenerator.instance, Stamp = 17};
        foreach (object body in (System.Collections.IEnumerable)getBodies.Invoke(null, null)) {
            if (ReferenceEquals(body, null)) continue;
            Traverse bt = Traverse.Create(body);
            Guid id = bt.Property("PlanId").GetValue<Guid>();
            // Every body counts toward the stamp, including those dropped below for too few knots.
            water.Stamp = water.Stamp * 31 + id.GetHashCode() + bt.Property("Revision").GetValue<int>();
            string type = body.GetType().Name;
            if (type == "RiverInfo") {
                Vector3[] knots = bt.Property("Knots").GetValue<IEnumerable<Vector3>>().ToArray();
                // A river needs two knots for a segment and a lake three points for an area;
                // shorter ones are ignored.
                if (knots.Length >= 2) water.Rivers.Add(new River {Id = id, Knots = knots});
            } else if (type == "LakeInfo") {
                Vector2[] outline = bt.Property("Knots").GetValue<IEnumerable<Vector2>>().ToArray();
                if (outline.Length >= 3) water.Lakes.Add(new Lake {Id = id, Outline = outline, Level = bt.Property("Level").GetValue<float>()});
            }
        }
        return water;
    }

    /* one shared read: read again when the world changes or the last read is at least age old */
    static Water recent;
    static float recentAt;
    internal static Water Recent(float now, float age) {
        // A null read is never kept, so while the API is absent every call reads again.
        if (recent == null || !ReferenceEquals(recent.World, WorldGenerator.instance) || now - recentAt >= age) {
            recent = Read();
            recentAt = now;
        }
        return recent;
    }
}
