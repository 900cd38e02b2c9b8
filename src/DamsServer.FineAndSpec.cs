using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        /// <summary>What a site should be built with: found now, or remembered.</summary>
        internal partial struct Openings
        {
            internal void Into(Dams.Dam d)
            {
                d.Gap = Gap > 0 ? GapWidth : 0f;
                d.Sill = Gap > 0 ? Sill : HoleSill;
                // Without a gap, the sill and gap position take the hole's values instead.
                d.GapX = Gap > 0 ? X : HoleX;
                d.GapZ = Gap > 0 ? Z : HoleZ;
                // With no hole, every hole field is set to zero so none keep values d already
                // held.
                d.HoleWidth = Hole > 0 ? HoleWidth : 0f; d.HoleSill = Hole > 0 ? HoleSill : 0f; d.HoleSoffit = Hole > 0 ? Soffit : 0f; d.HoleX = Hole > 0 ? HoleX : 0f; d.HoleZ = Hole > 0 ? HoleZ : 0f;
            }
        }

        /// <summary>
        /// What the search was standing on when it found the route.  Kept with
        /// the answer because every number here — the route, the walls, the
        /// side a column was seen from — belongs to that 0.5m estimate and to
        /// nothing the 4m placement grid knows how to say.
        /// </summary>
        private sealed class Fine
        {
            public float X0, Z0;
            public int W, H;
            public float[] Route;
            public sbyte[] Side;
            public bool[] Wall;
            public readonly List<int> Seeds = new List<int>();
            /// <summary>
            /// The 4 m cells the seeds were laid on, the water's way up to the wall: filled by Seed,
            /// so a footprint laid before the first Seed has none.
            /// </summary>
            public readonly HashSet<int> Approach = new HashSet<int>();
            /// <summary>Whether a footprint cell is not one the water comes up to the wall by.</summary>
            public bool NotApproach(int c) { return !Approach.Contains(c); }
            public int CellAt(float x, float z)
            {
                // Cells are 0.5m wide, and -1 means outside the grid. With X0=10, x=11.2 falls in
                // column 2.
                int i = (int)Math.Floor((x - X0) / 0.5f), j = (int)Math.Floor((z - Z0) / 0.5f);
                return i >= 0 && j >= 0 && i < W && j < H ? j * W + i : -1;
            }
            /// <summary>
            /// Walls and side-2 cells give NaN, which callers must test for. Every other route is
            /// at least floor.
            /// </summary>
            public float RouteAt(int k, float floor) { return Wall[k] || Side[k] == 2 ? float.NaN : Math.Max(floor, Route[k]); }
            /// <summary>
            /// A wall reads as side 0 whatever Side holds, and so does any value other than 1 or 2.
            /// </summary>
            public byte SideAt(int k) { return (byte)(Wall[k] ? 0 : Side[k] == 1 ? 1 : Side[k] == 2 ? 2 : 0); }
            public void Seed(Storage.Footprint f)
            {
                foreach (int c in Seeds)
                {
                    // Centre of fine cell c is at column c % W and row c / W. With X0=10, W=40 and
                    // c=85, the column is 5 and x = 10 + 5.5*0.5 = 12.75.
                    float x = X0 + (c % W + 0.5f) * 0.5f, z = Z0 + (c / W + 0.5f) * 0.5f;
                    int i = (int)Math.Floor((x - f.X0) / 4f), j = (int)Math.Floor((z - f.Z0) / 4f);
                    if (i < 0 || j < 0 || i >= f.W || j >= f.H) continue;
                    // A seed counts only if the fine cell under its 4m cell's centre lies on side
                    // 1, so a seed near the edge of its coarse cell can be dropped.
                    int k = CellAt(f.X0 + (i + 0.5f) * 4f, f.Z0 + (j + 0.5f) * 4f); if (k >= 0 && Side[k] == 1) { f.Seeds.Add(j * f.W + i); Approach.Add(j * f.W + i); }
                }
            }
        }

        /// <summary>
        /// One question, asked by every doorway of the site.
        /// </summary>
        private sealed class Spec
        {
            public float Reach = 512f, X, Z;
            public CurrentField.Lines Net;
            public RiverLevels.Plan Plan;
            public OceanCurrents Sea;
            public List<RiversAndLakes.Lake> Lakes;
            public WorldGenerator World;
            public float Ocean, H0, Top, Crest;
            public int Above, River;
            public float Along;
            public Fine Fine;
            public (float, float, float, float)? Line;
            public DamsSearch.Topology Topology;
            public Cofferdams.DatumSource Datum;
            public Dictionary<long, ulong> Seen;
            /// <summary>
            /// This is a shallow copy, so Fine, Lakes, Seen and the other references are shared
            /// with the original.
            /// </summary>
            internal Spec Copy() { return (Spec)MemberwiseClone(); }
            /// <summary>
            /// Bounds are x0, z0, x1, z1, so W=200 spans 100m. This is null without Fine.
            /// </summary>
            internal float[] Own { get { return Fine != null ? new[] { Fine.X0, Fine.Z0, Fine.X0 + Fine.W * 0.5f, Fine.Z0 + Fine.H * 0.5f } : null; } }
        }

        [HarmonyPatch]
        internal static class Made
        {
            [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new Type[] { typeof(ZDOID), typeof(Vector3), typeof(int) })]
            [HarmonyPostfix]
            private static void Postfix(ZDO __result)
            {
                // Only what the server creates on the main thread is recorded.
                // The cap only bounds memory.
                if (__result == null || !Wanted || made.Count >= 16384
                    || System.Threading.Thread.CurrentThread.ManagedThreadId != Status.MainThread
                    || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // Real time since startup, so the stamp ignores Time.timeScale.
                made.Enqueue((__result, __result.m_uid, (float)Time.realtimeSinceStartup));
            }
        }

        private sealed class Joined
        {
            public int[] Via;
            public bool[] Below, Above;
            public int Up = -1;
        }

        private sealed class Transfer
        {
            public WaterKey Source;
            public int Ring;
            public float Speed, Physical;
            public double Full = double.NaN;
        }
    }
}
