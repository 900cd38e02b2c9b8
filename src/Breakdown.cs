/*
 * Collects a labelled breakdown of vector contributions, one slot per Part, together with the cell
 * values passed to Cell and fields describing the nearest river.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo
{
    internal sealed class Breakdown
    {
        /// <summary>
        /// Sized from Names, so Names needs one label per Part member in enum order; Add indexes
        /// this array by the enum value.
        /// </summary>
        internal readonly Vector2[] Parts = new Vector2[Names.Length];
        /// <summary>
        /// Both start at -1; Cell sets Line, and nothing here sets Owner.
        /// </summary>
        internal int Line = -1, Owner = -1;
        internal Vector2 Current;
        internal float Depth, Open, Size, Melt, Estuary, Phase, StageFactor, Lag, Reach;
        internal bool Ready, Carried, Frozen, SeaSolved, SeaDone;

        internal int NearestRiver = -1;
        internal float NearestDistance;
        internal bool NearestDry;
        internal bool NearestLake;
        internal bool NearestShadowed;
        internal bool NearestSeaward;

        internal string NearestUnfed;
        internal float NearestHead, NearestByWater;

        internal enum Part
        {
            River, Chute, DamOut, Inflows, Seams, Estuary, Boils, Cap,
            Sea, Tide, Windrows, Slip, Sinks, Pools, Surf, Wind, Lees, Obstacles, DamPool
        }

        /// <summary>
        /// Index i labels Parts[i]; for example, Part.Cap (7) pairs with "MaxSpeed cap".
        /// </summary>
        internal static readonly string[] Names = { "river field", "chute", "dam outflow", "inflow jets", "seams", "estuary tide", "boils",
            "MaxSpeed cap", "sea gyres", "tidal stream", "windrows", "bank slip", "swallow hole", "whirlpools", "surf", "wind drift", "lee eddies",
            "obstacles", "dam pool drift" };

        /// <summary>
        /// Adds to the slot instead of replacing it, so repeated calls for one part sum.
        /// </summary>
        internal void Add(Part part, Vector2 v) => Parts[(int)part] += v;

        /// <summary>
        /// Overwrites only these fields; Parts and the Nearest fields keep their values.
        /// </summary>
        internal void Cell(float depth, float open, float size, float melt, float estuary, float phase, float stage, int line)
        {
            Depth = depth; Open = open; Size = size;
            Melt = melt; Estuary = estuary; Phase = phase; StageFactor = stage;
            Line = line;
        }
    }
}
