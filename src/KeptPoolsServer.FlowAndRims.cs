/*
 * Works out, on a grid patch, how a water level entering at the patch border spreads inward
 * (Flow), the lowest crest height a cell must pass to reach a reference cell (Rims), and which
 * cells lie below the spread level (See), plus helpers that read pools and dams. Flow and Rims are
 * best-first searches over four neighbours that use a heap and skip stale entries on pop. Rims
 * seeds from the reach and origin arrays that Flow fills, so Flow runs first. Known builds the
 * slack and owner arrays that both searches read, and Holders uses the same owner array.
 */
namespace Dalvavo
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    internal static partial class KeptPoolsServer
    {
        /// <summary>
        /// Fills reach with the highest level that can arrive at each cell and origin with the cell
        /// that set it; cells never reached keep negative infinity and -1. Keys are negated so the
        /// min-heap pops the highest level first.
        /// </summary>
        private static void Flow(Patch g, float[] slack, bool[] natural, int[] own, sbyte[] dam, float[] reach, int[] origin)
        {
            int w = g.W;
            int h = g.H;
            int n = w * h;
            MinHeap open = new MinHeap(1024);
            for (int i = 0; i < n; i++)
            {
                reach[i] = float.NegativeInfinity;
                origin[i] = -1;
            }

            for (int c = 0; c < n; c++)
            {
                int x = c % w;
                int z = c / w;
                bool rim2 = x == 0
                         || z == 0
                         || x == w - 1
                         || z == h - 1;
                if (!rim2)
                {
                    continue;
                }

                // A border cell seeds only if its ground is below its outside level and no pool
                // owns it; dam cells never seed.
                bool outDeep = g.Ground[c] < g.Outside[c] && own[c] < 0;
                if (!outDeep)
                {
                    continue;
                }

                bool damRim = dam != null && dam[c] == 1;
                if (damRim)
                {
                    continue;
                }

                reach[c] = g.Outside[c];
                origin[c] = c;
                open.Push(-reach[c], c);
            }

            while (open.Count > 0)
            {
                int c = open.Pop(out float negative);
                float cap = -negative;
                // A popped entry lower than the cell's current reach is stale, because a higher
                // level was pushed after it.
                if (cap < reach[c])
                {
                    continue;
                }

                int cx = c % w;
                int cz = c / w;
                for (int k = 0; k < 4; k++)
                {
                    int nx = cx + (k == 0 ? -1 : k == 1 ? 1 : 0);
                    int nz = cz + (k == 2 ? -1 : k == 3 ? 1 : 0);
                    if (nx < 0 || nz < 0 || nx >= w || nz >= h)
                    {
                        continue;
                    }

                    int nn = nz * w + nx;
                    // A neighbour is entered only when its ground is below the carried level plus
                    // its tide and slack. For example, cap 2.0, tide 0 and slack 0.1 admit ground
                    // 2.05 but not 2.1.
                    if (g.Ground[nn] >= cap + g.Tide[nn] + slack[nn])
                    {
                        continue;
                    }

                    bool dRim = dam != null && dam[nn] == 1;
                    if (dRim)
                    {
                        continue;
                    }

                    bool lipNat = natural[nn] && own[nn] < 0;

                    // An unowned natural cell resets the level to its own outside value and
                    // becomes the origin for cells beyond it. Any other cell passes the carried
                    // level and origin on unchanged.
                    float via = lipNat ? g.Outside[nn] : cap;
                    if (via <= reach[nn])
                    {
                        continue;
                    }

                    reach[nn] = via;
                    origin[nn] = lipNat ? nn : origin[c];
                    open.Push(-via, nn);
                }
            }
        }

        /// <summary>
        /// A minimax search: m ends as the lowest possible maximum ground height along any path
        /// from a seed, crestAt as the cell holding that maximum, and mouth as the seed's mouth.
        /// Cells cut off by dam cells keep positive infinity and -1.
        /// </summary>
        private static void Rims(Patch g, float[] reach, bool[] natural, int[] own, sbyte[] dam, int[] origin, float[] m, int[] crestAt, int[] mouth)
        {
            int w = g.W;
            int h = g.H;
            int n = w * h;
            MinHeap open = new MinHeap(1024);
            for (int i = 0; i < n; i++)
            {
                m[i] = float.PositiveInfinity;
                crestAt[i] = mouth[i] = -1;
            }

            bool hasRef = false;
            for (int c = 0; c < n; c++)
            {
                if (reach[c] > float.NegativeInfinity && natural[c] && own[c] < 0)
                {
                    m[c] = g.Ground[c];
                    crestAt[c] = c;
                    mouth[c] = origin[c] >= 0 ? origin[c] : c;
                    open.Push(m[c], c);
                    hasRef = true;
                }
            }

            // With no reached natural cell to start from, every unowned border cell becomes its
            // own seed and mouth.
            if (!hasRef)
            {
                for (int c = 0; c < n; c++)
                {
                    int x = c % w;
                    int z = c / w;
                    bool rim2 = x == 0
                             || z == 0
                             || x == w - 1
                             || z == h - 1;
                    if (rim2 && own[c] < 0)
                    {
                        m[c] = g.Ground[c];
                        crestAt[c] = c;
                        mouth[c] = c;
                        open.Push(m[c], c);
                    }
                }
            }

            while (open.Count > 0)
            {
                int c = open.Pop(out float top);
                if (top > m[c])
                {
                    continue;
                }

                int cx = c % w;
                int cz = c / w;
                for (int k = 0; k < 4; k++)
                {
                    int nx = cx + (k == 0 ? -1 : k == 1 ? 1 : 0);
                    int nz = cz + (k == 2 ? -1 : k == 3 ? 1 : 0);
                    if (nx < 0 || nz < 0 || nx >= w || nz >= h)
                    {
                        continue;
                    }

                    int nn = nz * w + nx;
                    // The path height is the higher of the height so far and this cell's ground.
                    // For example, top 1.2 and ground 0.8 give 1.2 with the crest unchanged, while
                    // ground 1.5 gives 1.5 and makes this cell the crest.
                    float via = Math.Max(top, g.Ground[nn]);
                    if (via >= m[nn])
                    {
                        continue;
                    }

                    bool dRim = dam != null && dam[nn] == 1;
                    if (dRim)
                    {
                        continue;
                    }

                    m[nn] = via;
                    crestAt[nn] = g.Ground[nn] >= top ? nn : crestAt[c];
                    mouth[nn] = mouth[c];
                    open.Push(via, nn);
                }
            }
        }

        private static void See(Patch g, float[] reach, Seen into)
        {
            for (int c = 0; c < reach.Length; c++)
            {
                // The negated comparison also skips cells whose ground is NaN.
                if (reach[c] <= float.NegativeInfinity || !(g.Ground[c] < reach[c]))
                {
                    continue;
                }

                into.Mark(g.X(c), g.Z(c));
            }
        }

        private static float Raise(Patch g, int c)
        {
            // Gives the outside level's excess over the river level, clamped at zero; a negative
            // cell index gives zero.
            return c >= 0 ? Math.Max(0f, g.Outside[c] - g.River[c]) : 0f;
        }

        private static float LevelOf(KeptPools.Pool r, double clock)
        {
            // Phase 0 uses the stored level, Joined the last level, and any other phase the
            // time-dependent level. A NaN result becomes negative infinity, so it loses every
            // Math.Max in Known.
            float lw = r.State == 0
                ? r.Level
                : r.State == KeptPools.Phase.Joined ? r.LastW : KeptPools.LevelNow(r, clock);
            return !float.IsNaN(lw) ? lw : float.NegativeInfinity;
        }

        private static int CellsOf(KeptPools.Pool r)
        {
            // Divides by 0.25, the area of one 0.5 by 0.5 cell as stepped in InsideOf. An area of
            // 3.0 gives 12 cells.
            return Mathf.RoundToInt(r.Area / 0.25f);
        }

        private static List<int> InsideOf(KeptPools.Pool r, Patch g)
        {
            List<int> cells = new List<int>();
            Cofferdams.Enclosure e = r.Cells;
            for (int z = 0; z < e.H; z++)
            {
                for (int x = 0; x < e.W; x++)
                {
                    if (!e.Inside[(z * e.W) + x])
                    {
                        continue;
                    }

                    // Samples the centre of each enclosure cell: x = 2 lands at X0 + 1.25. Samples
                    // that fall outside the patch give a negative index and are dropped.
                    int c = g.CellAt(e.X0 + ((x + 0.5f) * 0.5f), e.Z0 + ((z + 0.5f) * 0.5f));
                    if (c >= 0)
                    {
                        cells.Add(c);
                    }
                }
            }

            return cells;
        }

        private static bool DamKnown(float x, float z)
        {
            foreach (Dams.Dam d in Dams.Live)
            {
                // An infinite level asks only whether the pool's footprint covers the point at any
                // height.
                if (d.Pool != null && d.Pool.Covers(x, z, float.PositiveInfinity))
                {
                    return true;
                }
            }

            return false;
        }

        private static Dams.Dam PondAt(float x, float z)
        {
            Dams.Dam best = null;
            foreach (Dams.Dam d in Dams.Live)
            {
                float lv = d.Level;
                // A dam is skipped if its level is NaN, it has no pool, its level is not above
                // min(Natural, Floor) plus Level, it does not beat the best level so far, or its
                // pool does not cover the point at that level. Because the comparison is strict,
                // the first of two equal levels is kept.
                if (float.IsNaN(lv) || d.Pool == null
                 || lv <= Math.Min(d.Natural, d.Floor) + Level
                 || (best != null && lv <= best.Level)
                 || !d.Pool.Covers(x, z, lv))
                {
                    continue;
                }

                if (d.Wall != null
                 && x >= d.BX0 && z >= d.BZ0 && x < d.BMaxX && z < d.BMaxZ)
                {
                    // Converts the point into a 0.5-spaced index in the dam's wall grid. Points on
                    // a wall or below-mask cell are not inside the pond.
                    int i = (int)((x - d.BX0) / 0.5f);
                    int j = (int)((z - d.BZ0) / 0.5f);
                    if (i < d.BW && j < d.BH && (d.Wall[(j * d.BW) + i] || d.Below[(j * d.BW) + i]))
                    {
                        continue;
                    }
                }

                best = d;
            }

            return best;
        }

        private static float Outlook(Dams.Dam d, double clock, out float settle)
        {
            // settle is NaN whenever the result is NaN.
            settle = float.NaN;
            if (d == null || !d.Holds || float.IsNaN(d.Level))
            {
                return float.NaN;
            }

            settle = d.Pool.Curve.LevelOf(Dams.Steady(d));
            long rain = (long)Math.Round(80.0);
            long now = Math.Max(0L, StorageClock.StepOf(d.Pool.T, clock));
            // A dam that is not done and is more than 80 steps past the clock's start gives no
            // forecast.
            if (d.Done < 0L && now > rain)
            {
                return float.NaN;
            }

            float later = d.Done >= 0L
                ? Dams.Advance(d, d.VDone, d.Done, rain)
                : Dams.Advance(d, d.Pool.V, 0L, now + rain);
            // Taking the minimum means the forecast is never above the current level.
            return Math.Min(d.Level, d.Pool.Curve.LevelOf(later));
        }

        internal static bool Falls(float top, float ahead)
        {
            // True only when the drop is more than 0.02. With top 1.00, ahead 0.97 falls but 0.99
            // does not.
            return ahead < top - 0.02f;
        }

        private static void Known(
            Patch g,
            List<KeptPools.Pool> among,
            double clock,
            out bool[] whole,
            out float[] slack,
            out float[] keep,
            out int[] own,
            out List<int>[] insides)
        {
            int w = g.W;
            int h = g.H;
            int n = w * h;
            whole = new bool[among.Count];
            slack = new float[n];
            keep = new float[n];
            own = new int[n];
            for (int c = 0; c < n; c++)
            {
                // Every cell starts with slack 0.1, no keep level and no owner.
                slack[c] = 0.1f;
                keep[c] = float.NegativeInfinity;
                own[c] = -1;
            }

            insides = new List<int>[among.Count];
            for (int p = 0; p < among.Count; p++)
            {
                KeptPools.Pool r = among[p];
                // whole is true when the pool's enclosure lies inside the patch bounds, allowing
                // 0.01 of tolerance.
                whole[p] = r.Cells.X0 >= g.X0 - 0.01f
                        && r.Cells.Z0 >= g.Z0 - 0.01f
                        && r.Cells.MaxX <= g.MaxX + 0.01f
                        && r.Cells.MaxZ <= g.MaxZ + 0.01f;
                // Around a phase-0 pool the slack drops to 0, and around other pools to 0.02, over
                // the core box widened by 1.5 on each side. Min keeps the tightest value where
                // boxes overlap.
                float cap = r.State == 0 ? 0f : 0.02f;
                float lw = LevelOf(r, clock);
                Core(r, out float x0, out float z0, out float x1, out float z1);
                int i0 = Math.Max(0, (int)Math.Floor((x0 - 1.5f - g.X0) / 0.5f));
                int i1 = Math.Min(w - 1, (int)Math.Floor((x1 + 1.5f - g.X0) / 0.5f));
                int k0 = Math.Max(0, (int)Math.Floor((z0 - 1.5f - g.Z0) / 0.5f));
                int k1 = Math.Min(h - 1, (int)Math.Floor((z1 + 1.5f - g.Z0) / 0.5f));
                for (int z = k0; z <= k1; z++)
                {
                    for (int x = i0; x <= i1; x++)
                    {
                        int c = (z * w) + x;
                        slack[c] = Math.Min(slack[c], cap);
                    }
                }

                insides[p] = InsideOf(r, g);
                foreach (int c in insides[p])
                {
                    // A cell shared by two pools ends up owned by the later one in among.
                    own[c] = p;
                }

                foreach (int c in Near(g, insides[p], 3))
                {
                    // keep holds the highest pool level among pools whose inside lies within 3 of
                    // the cell.
                    keep[c] = Math.Max(keep[c], lw);
                }
            }
        }

        /// <summary>
        /// For each piece, counts how many of its cells each pool owns. For each pool, best is the
        /// piece holding most of its cells and most is that count.
        /// </summary>
        private static void Holders(
            List<List<int>> pieces,
            int[] own,
            int pools,
            out Dictionary<int, int>[] counts,
            out int[] best,
            out int[] most)
        {
            counts = new Dictionary<int, int>[pieces.Count];
            best = new int[pools];
            most = new int[pools];
            for (int p = 0; p < pools; p++)
            {
                // A pool owning no cell in any piece keeps best -1 and most 0.
                best[p] = -1;
            }

            for (int s = 0; s < pieces.Count; s++)
            {
                counts[s] = new Dictionary<int, int>();
                foreach (int c in pieces[s])
                {
                    if (own[c] < 0)
                    {
                        continue;
                    }

                    _ = counts[s].TryGetValue(own[c], out int m);
                    counts[s][own[c]] = m + 1;
                }

                foreach (KeyValuePair<int, int> kv in counts[s])
                {
                    // The comparison is strict, so on a tie the earlier piece stays best.
                    if (kv.Value <= most[kv.Key])
                    {
                        continue;
                    }

                    most[kv.Key] = kv.Value;
                    best[kv.Key] = s;
                }
            }
        }

        internal static bool GoesWith(KeptPools.Pool r, int cut, int reached)
        {
            // False only for a dammed pool in the Joined phase whose cut is below reached; every
            // other pool goes with it.
            return r.State != KeptPools.Phase.Joined || !r.Dammed || !(cut < reached);
        }
    }
}
