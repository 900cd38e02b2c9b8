using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static System.Reflection.Emit.OpCodes;

namespace Dalvavo {
    // Several of Valheim's creature checks compare heights against the fixed sea level of 30. Where one of them does,
    // the number is swapped for the tide's height at the point the check is about.
    internal static class CreatureWater {
        internal static ConfigEntry<bool> FollowTide;
        /// <summary>
        /// -1 means Patch hasn't run yet.
        /// </summary>
        internal static int Followed = -1;
        internal static int Sites;

        internal static void Bind(ConfigFile config) => FollowTide = config.Bind("Currents", "CreaturesFollowTide", true,
            "Creatures find the sea's edge where the tide has it now, not at the sea's usual level: at high tide land " +
            "animals keep out of the flooded beach, at low tide they wander the bared sand, and sea creatures, swimmers' " +
            "and fish's paths, birds' landing spots and where creatures spawn follow it too. Works where players' games " +
            "run the creatures (a dedicated server, which runs only those round the world's centre, keeps the usual " +
            "level). Off = Valheim's fixed sea level for these checks (swimming and floating follow the tide either way).");

        internal static float Level(Vector3 at) {
            using Perf.Timed _ = Perf.Creatures.Time();
            // Before Bind runs, or with the setting off, the fixed 30 is used.
            return (FollowTide != null && FollowTide.Value) ? TideLevels.SurfaceAt(at) : 30f;
        }

        private static readonly MethodInfo level = AccessTools.Method(typeof(CreatureWater), nameof(Level));
        private static readonly HashSet<string> patched = new HashSet<string>();
        private static readonly HashSet<string> told = new HashSet<string>();
        private static readonly OpCode[] locals = { Ldloc_0, Ldloc_1, Ldloc_2, Ldloc_3, Ldloc_S, Ldloc };
        private static readonly OpCode[] addresses = { Ldloca_S, Ldloca };

        internal static void Patch(Harmony harmony) {
            Type settings = AccessTools.Inner(typeof(Pathfinding), "AgentSettings");
            Type byRef = typeof(Vector3).MakeByRefType();
            var sites = new[] {
                (typeof(BaseAI), "MoveToWater", new[] { typeof(float), typeof(float) }, nameof(MoveToWater)),
                (typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) }, nameof(Flee)),
                (typeof(BaseAI), "IsValidRandomMovePoint", new[] { typeof(Vector3) }, nameof(RandomMove)),
                (typeof(Pathfinding), "SnapToNavMesh", new[] { byRef, typeof(bool), settings }, nameof(SwimDepth)),
                (typeof(SpawnSystem), "IsSpawnPointGood", new[] { typeof(SpawnSystem.SpawnData), byRef }, nameof(SpawnAltitude)),
                (typeof(Fish), "GetWaterLevel", new[] { typeof(Vector3) }, nameof(FishWater)),
                (typeof(RandomFlyingBird), "FindLandingPoint", new[] { byRef }, nameof(BirdLanding)),
                (typeof(Raven), "FindSpawnPoint", new[] { byRef, typeof(GameObject).MakeByRefType() }, nameof(RavenLanding)),
            };
            var standing = new List<string>();
            foreach (var (type, name, parameters, patch) in sites) {
                string site = type.Name + "." + name;
                try {
                    // The inner AgentSettings type can come back null, and looking up a method
                    // with a null parameter type is avoided.
                    var original = parameters.Contains(null) ? null : AccessTools.Method(type, name, parameters);
                    if (original == null) Tell(site, "not found");
                    else harmony.Patch(original, transpiler: new HarmonyMethod(typeof(CreatureWater), patch));
                } catch (Exception e) {
                    Tell(site, e.Message);
                }
                // The transpiler runs inside harmony.Patch, so patched is already filled here. A
                // site counts as following the tide only if Rewrite actually swapped its constant.
                if (!patched.Contains(site)) standing.Add(site);
            }
            Followed = sites.Length - standing.Count;
            Sites = sites.Length;
            Status.Write($"creatures and the tide: {sites.Length - standing.Count} of {sites.Length} checks follow it" +
                         (standing.Count > 0 ? " (not " + string.Join(", ", standing) + ")" : ""));
        }

        // Vector3.Distance(zoneCenter with y at the water level, the point): the level's y becomes the tide's.
        private static IEnumerable<CodeInstruction> MoveToWater(IEnumerable<CodeInstruction> code) =>
            Rewrite(code, "BaseAI.MoveToWater", (c, i) => {
                if (i < 2 || !ReadsY(c[i - 1])) return null;
                // If this isn't a local or its address, Value gives null and the site is reported.
                return Value(c[i - 2]);                                     // the zone point being measured to
            });

        // The solid height at the flee target is compared with the level: the level is asked at that target.
        private static IEnumerable<CodeInstruction> Flee(IEnumerable<CodeInstruction> code) =>
            Rewrite(code, "BaseAI.Flee", (c, i) => {
                if (i < 2 || !Calls(c[i - 1], "GetSolidHeight") || ((MethodInfo)c[i - 1].operand).ReturnType != typeof(float)
                    || !Reads(c[i - 2], "m_fleeTarget")) return null;
                // Ldfld needs the object on the stack, so this is reloaded before reading
                // m_fleeTarget again.
                return new[] { new CodeInstruction(Ldarg_0), new CodeInstruction(Ldfld, c[i - 2].operand) }; // this creature's own flee target
            });

        // The point chosen to wander towards is compared with the level: the level is asked at that point.
        private static IEnumerable<CodeInstruction> RandomMove(IEnumerable<CodeInstruction> code) =>
            Rewrite(code, "BaseAI.IsValidRandomMovePoint", (c, i) =>
                i >= 1 && locals.Contains(c[i - 1].opcode) ? new[] { new CodeInstruction(Ldarg_1) } : null);

        // SnapToNavMesh keeps a swimming creature its swim depth below the level: the level at the position being snapped.
        private static IEnumerable<CodeInstruction> SwimDepth(IEnumerable<CodeInstruction> code) =>
            Rewrite(code, "Pathfinding.SnapToNavMesh", (c, i) =>
                i >= 1 && i + 2 < c.Count && c[i - 1].IsLdarg(1) && Reads(c[i + 2], "m_swimDepth") ? new[] { new CodeInstruction(Ldarg_1), new CodeInstruction(Ldobj, typeof(Vector3)) } : null);

        // A spawn point's altitude is measured from the level at that point.
        private static IEnumerable<CodeInstruction> SpawnAltitude(IEnumerable<CodeInstruction> code) =>
            Rewrite(code, "SpawnSystem.IsSpawnPointGood", (c, i) =>
                i >= 2 && i + 1 < c.Count && ReadsY(c[i - 1]) && c[i - 2].IsLdarg(2) && c[i + 1].opcode == Sub ? new[] { new CodeInstruction(Ldarg_2), new CodeInstruction(Ldobj, typeof(Vector3)) } : null);

        // A fish's water level is the level where it is.
        private static IEnumerable<CodeInstruction> FishWater(IEnumerable<CodeInstruction> code) =>
            Rewrite(code, "Fish.GetWaterLevel", (c, i) =>
                i + 1 < c.Count && c[i + 1].opcode == Ret ? new[] { new CodeInstruction(Ldarg_1) } : null);

        // A bird lands, and a raven appears, by the level at the point it probed.
        private static IEnumerable<CodeInstruction> BirdLanding(IEnumerable<CodeInstruction> code) =>
            Rewrite(code, "RandomFlyingBird.FindLandingPoint", LocalY);
        private static IEnumerable<CodeInstruction> RavenLanding(IEnumerable<CodeInstruction> code) =>
            Rewrite(code, "Raven.FindSpawnPoint", LocalY);

        // The probed point is the local handed to ZoneSystem.instance's solid-height lookup just before the level.
        private static CodeInstruction[] LocalY(List<CodeInstruction> c, int i) {
            // The level must directly follow a local's load. Up to 4 instructions back there must
            // be GetSolidHeight, and up to 6 before that there must be get_instance. The local
            // loaded right after get_instance is taken as the probed point.
            if (i < 1 || !locals.Contains(c[i - 1].opcode)) return null;
            for (int h = i - 1; h >= Math.Max(0, i - 4); h--) {
                if (!Calls(c[h], "GetSolidHeight")) continue;
                for (int m = h - 1; m >= Math.Max(0, h - 6); m--)
                    if (Calls(c[m], "get_instance")) {
                        if (!locals.Contains(c[m + 1].opcode)) return null;
                        return new[] { new CodeInstruction(c[m + 1].opcode, c[m + 1].operand) };
                    }
                // Only the nearest GetSolidHeight is considered. If it has no get_instance within
                // range, the site is left alone.
                return null;
            }
            return null;
        }

        // Swaps the sea level a method uses, where it uses it exactly once, for a call to Level with the point that
        // `position` loads.
        private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, string site,
            Func<List<CodeInstruction>, int, CodeInstruction[]> position) {
            var code = instructions.ToList();
            try {
                int[] found = Enumerable.Range(0, code.Count).Where(i => Sea(code[i])).ToArray();
                var extra = found.Length == 1 ? position(code, found[0]) : null;
                // Only a method with exactly one 30f load is rewritten. With none, several, or a
                // pattern the site doesn't recognise, the method is returned untouched and the
                // site is reported.
                if (extra == null) { Tell(site, found.Length == 1 ? "its sea-level check isn't the code expected" : $"{found.Length} uses of the sea's level where one was expected"); return code; }
                int at = found[0]; // where the method loads the bare sea level
                // Branches that jumped to the constant must now land on the first pushed
                // instruction, or they would skip the point load and leave the stack unbalanced.
                // Exception-block markers move with them for the same reason.
                extra[0].labels.AddRange(code[at].labels);
                extra[0].blocks.AddRange(code[at].blocks);
                var rewritten = code.Take(at).Concat(extra)  // what comes before, and the point to ask about
                    .Append(new CodeInstruction(Call, level)) // the level there, in place of the constant
                    .Concat(code.Skip(at + 1)).ToList();      // and the rest
                patched.Add(site);
                return rewritten;
            } catch (Exception e) {
                // On any error the unmodified list is returned, so the method keeps Valheim's
                // level.
                Tell(site, e.Message);
                return code;
            }
        }

        /// <summary>
        /// Any exact 30f load matches, related to the sea or not. This is why Rewrite insists on a
        /// single match.
        /// </summary>
        private static bool Sea(CodeInstruction c) =>
            c.opcode == Ldc_R4 && c.operand is float f && f == 30f;

        private static bool ReadsY(CodeInstruction c) =>
            c.opcode == Ldfld && c.operand is FieldInfo f && f.DeclaringType == typeof(Vector3) && f.Name == "y";

        private static bool Reads(CodeInstruction c, string field) =>
            c.opcode == Ldfld && c.operand is FieldInfo f && f.Name == field;

        private static bool Calls(CodeInstruction c, string method) =>
            (c.opcode == Call || c.opcode == Callvirt) && c.operand is MethodInfo m && m.DeclaringType == typeof(ZoneSystem) && m.Name == method;

        // Loads the value of a local, whether the code read the local itself or its address.
        private static CodeInstruction[] Value(CodeInstruction local) {
            if (locals.Contains(local.opcode)) return new[] { new CodeInstruction(local.opcode, local.operand) };
            // An address load needs Ldobj to hand Level the Vector3 by value. Any other
            // instruction gives null, so the site is reported instead.
            return addresses.Contains(local.opcode) ? new[] { new CodeInstruction(local.opcode, local.operand), new CodeInstruction(Ldobj, typeof(Vector3)) } : null;
        }

        private static void Tell(string site, string why) {
            // Each site is reported at most once, however many times it fails.
            if (told.Add(site)) Status.Write("creatures and the tide: " + site + " left as Valheim has it (" + why + "); it keeps the sea's usual level");
        }
    }
}
