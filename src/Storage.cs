/*
 * Builds a dammed lake's storage tables on a 4 m grid. Flood runs a lowest-first fill from the
 * footprint's seeds, giving each cell's flood level, the lowest outlet reached (the way round),
 * and the level at which the pool first touches the edge. Pass, then either Section or Shore,
 * measures where the water crosses to that outlet and how wide each level's crossing is. Beyond
 * runs a second fill inward from the edges and outlets to find the spill level, then cuts cells
 * that drain past the wall. Make turns a Flooded result into a Storage, whose byte steps and
 * volume curve LevelAt, VolumeAt and Steady read; SpillTest checks the cut on two small synthetic
 * valleys.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// A dammed lake: the flood elevation of every cell of a 4 m grid behind
    /// a wall, and its contents and area per level.
    /// </summary>
    internal sealed class Storage
    {
        /// <summary>
        /// Grid cell edge in metres; one cell's area, Cell * Cell = 16 m², is the unit Make sums
        /// areas and volumes in, and Shore adds widths in.
        /// </summary>
        internal const float Cell = 4f;
        /// <summary>
        /// Level spacing that SpillTest assumes when it walks the tables from 30 m up to the spill.
        /// </summary>
        internal const float Step = 0.05f;
        /// <summary>
        /// Upper bound on table rows in Make, whatever step TableStep returns.
        /// </summary>
        internal const int MaxSteps = 200;
        /// <summary>
        /// Byte marking a cell that no fill reaches; Make caps real steps at 254, so a flooded cell
        /// never reads as Never.
        /// </summary>
        internal const byte Never = 255;

        public WaterKey Key;
        public StorageKind Kind;
        /// <summary>
        /// Grid origin in world metres; cell (x, z) has index z * W + x and spans X0 + x * Cell to
        /// X0 + (x + 1) * Cell.
        /// </summary>
        public float X0, Z0;
        public int W, H;
        /// <summary>Per-cell flood elevation as a step of the Curve, or
        /// Never for a cell no pour reaches.</summary>
        public byte[] E;
        public StorageCurve Curve;
        public double T;
        public float V;
        public float Q;
        public float Fed;

        /// <summary>
        /// Tolerance in metres: a cell whose Route is this far below the pass still joins the
        /// saddle, and levels this close to a row's first level are merged into that row.
        /// </summary>
        internal const float PassSlack = 0.05f;
        /// <summary>
        /// Clamp in metres on how far the saddle may reach along the flow in Section, so first
        /// stays in [-64, 0] and last in [0, 64].
        /// </summary>
        private const double Wide = 64d;

        /// <summary>
        /// Shallow copy: E and the other reference-typed fields point to the same objects in both
        /// copies, so a change to their contents shows in both.
        /// </summary>
        internal Storage Copy() => (Storage)MemberwiseClone();

        /// <summary>
        /// Far edges of the grid in world metres.
        /// </summary>
        public float MaxX => X0 + W * Cell;
        public float MaxZ => Z0 + H * Cell;
        /// <summary>The level at the Curve's last step.</summary>
        public float Top => Curve.H0 + (Curve.V.Length - 1) * Curve.Dh;

        public bool Covers(float x, float z, float h)
            => DamBody.Covers(X0, Z0, W, H, E, Curve.H0, Curve.Dh, x, z, h);

        /// <summary>
        /// A cell floods once the water passes its step's level; unreached cells give +∞, so no
        /// water level reaches them. Example: H0 30, Dh 0.05 and E 3 give 30.15.
        /// </summary>
        public float LevelAt(int cell) => E[cell] == Never
            ? float.PositiveInfinity
            : Curve.H0 + E[cell] * Curve.Dh;

        /// <summary>Contents at a depth; interpolated, clamped to the Curve's
        /// ends.</summary>
        public float VolumeAt(float h)
        {
            var v = Curve.V;
            // u is the fractional row of the table for level h.
            float u = (h - Curve.H0) / Curve.Dh;
            if (u <= 0) return v[0];
            if (u >= v.Length - 1) return v[v.Length - 1];
            // Example: with H0 30 and Dh 0.05, h 30.125 gives u 2.5, so the result is halfway
            // between V[2] and V[3].
            int i = (int)u;
            return v[i] + (v[i + 1] - v[i]) * (u - i);
        }

        /// <summary>The contents whose outflow is q, by bisection, capped at
        /// the Curve's top.</summary>
        internal static float Steady(StorageCurve c, float q)
        {
            // The search keeps OutOf(lo) < q and OutOf(hi) >= q.
            float lo = 0f, hi = c.V[c.V.Length - 1];
            // Even a full lake lets out less than q, so the answer is the top of the Curve.
            if (c.OutOf(hi) < q) return hi;
            // Even an empty lake already lets out q.
            if (c.OutOf(0f) >= q) return 0f;
            // Forty halvings shrink the bracket by a factor of 2^40, far below float resolution
            // for any table volume.
            for (int i = 0; i < 40; i++)
            {
                float m = 0.5f * (lo + hi);
                if (c.OutOf(m) < q) lo = m; else hi = m;
            }
            return 0.5f * (lo + hi);
        }

        /// <summary>Floods the footprint from its seeds, lowest first, and
        /// finds the nearest way round, the pass to it and, when asked, what
        /// lies beyond the wall.</summary>
        internal static Flooded Flood(Footprint f, bool own = true)
        {
            // level holds each cell's flood level; +∞ means the fill has not reached the cell yet.
            int count = f.W * f.H;
            float[] level = new float[count];
            for (int i = 0; i < count; i++)
                level[i] = float.PositiveInfinity;

            // Lowest-level-first frontier. An entry is never removed when its cell's level drops,
            // so stale entries are skipped when popped.
            var heap = new MinHeap(1024);
            foreach (int seed in f.Seeds)
            {
                // Seeds that are out of range, impassable (Route NaN) or sitting on an outlet are
                // ignored.
                if (seed >= 0 && seed < count && !float.IsNaN(f.Route[seed]) && float.IsNaN(f.Other[seed]))
                {
                    // Water starts at no less than Start, even in a seed cell whose ground is
                    // lower.
                    float start = Math.Max(f.Start, f.Route[seed]);
                    // A duplicate seed is pushed only once.
                    if (start < level[seed])
                    {
                        level[seed] = start;
                        heap.Push(start, seed);
                    }
                }
            }

            // result.E is the same array as level, so the fill's writes appear in the result until
            // Beyond replaces E.
            var result = new Flooded { E = level };
            // Every contact between the pool and an outlet cell, as (level, outlet cell, pool
            // cell); the same outlet can appear many times from different neighbours.
            var ways = new List<(float Level, int Cell, int From)>();
            while (heap.Count > 0)
            {
                int cell = heap.Pop(out float at);
                // Stale entry: the cell was already settled at a lower level.
                if (at > level[cell]) continue;
                // Each cell is counted once, because a later push for a cell is always strictly
                // lower than an earlier one.
                result.Reached++;
                int x = cell % f.W;
                int z = cell / f.W;
                // Pops come in non-decreasing order, so the first border cell popped already sets
                // Edge; later pops can't lower it.
                if (x == 0 || z == 0 || x == f.W - 1 || z == f.H - 1)
                    result.Edge = Math.Min(result.Edge, at);
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = x + (dir == 0 ? -1 : dir == 1 ? 1 : 0);
                    int nz = z + (dir == 2 ? -1 : dir == 3 ? 1 : 0);
                    if (nx < 0 || nz < 0 || nx >= f.W || nz >= f.H) continue;
                    int next = nz * f.W + nx;
                    // Outlet cells are never flooded; each contact costs the higher of the pool's
                    // level here and the outlet's own level.
                    if (!float.IsNaN(f.Other[next]))
                    {
                        ways.Add((Math.Max(at, f.Other[next]), next, cell));
                    }
                    else if (!float.IsNaN(f.Route[next]))
                    {
                        // Water must rise to the higher of the pool level and the neighbour's
                        // Route. Example: at 31.2 with Route 30.5 gives 31.2, so the hollow fills
                        // under the pool; Route 31.8 gives 31.8.
                        float reach = Math.Max(at, f.Route[next]);
                        // Cells needing Stop or more stay dry, and only a strictly lower level
                        // replaces one already known.
                        if (!(reach >= f.Stop) && !(reach >= level[next]))
                        {
                            level[next] = reach;
                            heap.Push(reach, next);
                        }
                    }
                }
            }

            if (ways.Count > 0)
            {
                float low = float.PositiveInfinity;
                int wayCell = -1;
                int from = -1;
                foreach (var way in ways)
                {
                    // Ties go to the lowest outlet cell index and then the lowest pool cell index,
                    // so the choice doesn't depend on the order contacts were recorded.
                    if (way.Level < low || way.Level == low && (way.Cell < wayCell || way.Cell == wayCell && way.From < from))
                    {
                        low = way.Level;
                        wayCell = way.Cell;
                        from = way.From;
                    }
                }
                // Width counts the distinct outlet cells within 0.5 m of the lowest contact.
                // Example: outlets at 31.0, 31.3 and 31.7 give two cells, 8 m.
                var wide = new HashSet<int>();
                foreach (var way in ways)
                {
                    if (way.Level <= low + 0.5f)
                        wide.Add(way.Cell);
                }
                result.WayRound = low;
                result.WayRoundCell = wayCell;
                // World position of the outlet cell's centre.
                result.WayRoundX = f.X0 + (wayCell % f.W + 0.5f) * Cell;
                result.WayRoundZ = f.Z0 + (wayCell / f.W + 0.5f) * Cell;
                result.WayRoundWidth = wide.Count * Cell;
                // OtherKind and OtherKey are optional; without them the kind is 0 and the key 0.
                result.WayRoundKind = f.OtherKind != null ? f.OtherKind[wayCell] : (byte)0;
                result.WayRoundKey = f.OtherKey != null ? f.OtherKey[wayCell] : 0L;
                Pass(f, level, from, low, result);
                // Pops never fall, so level[from] is at most low. Section can only run when it
                // equals low and Shore only when it is below, so at most one of them fills
                // RoundLevel.
                if (level[from] < low)
                    Shore(f, level, low, ways, result);
            }

            // With own false, Beyond is skipped and Spill and Cut keep their defaults, +∞ and 0;
            // SpillTest uses this as the uncut flood.
            if (own)
                Beyond(f, result);
            return result;
        }

        /// <summary>The saddle the water crosses to leave by the way round:
        /// its cell, position and width across its own long axis.</summary>
        private static void Pass(Footprint f, float[] e, int from, float low, Flooded result)
        {
            // from stays -1 only if no contact was chosen.
            if (from < 0) return;
            // When the pool cell lies below low, the outlet's own level set the way round, and
            // that pool cell is taken as the pass.
            int pass = from;
            // The pool reached low at from itself, so the real crest may lie further off across
            // flat water. Search outward ring by ring through cells flooded exactly at low for one
            // whose Route is at least low.
            if (e[from] == low)
            {
                var seen = new HashSet<int> { from };
                var ring = new List<int> { from };
                pass = -1;
                while (ring.Count > 0 && pass < 0)
                {
                    foreach (int c in ring)
                    {
                        // Within a ring, the lowest index wins.
                        if (f.Route[c] >= low && (pass < 0 || c < pass))
                            pass = c;
                    }
                    if (pass >= 0) break;
                    var next = new List<int>();
                    foreach (int c in ring)
                    {
                        int x = c % f.W;
                        int z = c / f.W;
                        for (int dir = 0; dir < 4; dir++)
                        {
                            int nx = x + (dir == 0 ? -1 : dir == 1 ? 1 : 0);
                            int nz = z + (dir == 2 ? -1 : dir == 3 ? 1 : 0);
                            if (nx < 0 || nz < 0 || nx >= f.W || nz >= f.H) continue;
                            int n = nz * f.W + nx;
                            if (e[n] == low && seen.Add(n))
                                next.Add(n);
                        }
                    }
                    // Sorting fixes ring order, so the result doesn't depend on HashSet order.
                    next.Sort();
                    ring = next;
                }
                // If no such cell is found, from is the pass.
                if (pass < 0) pass = from;
            }

            // The saddle is the 8-connected region of cells at the pass's flood level whose Route
            // is no more than PassSlack below it; the pass is always in it.
            var saddle = new List<int>();
            var queue = new Queue<int>();
            var visited = new HashSet<int> { pass };
            queue.Enqueue(pass);
            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                saddle.Add(c);
                int cx = c % f.W;
                int cz = c / f.W;
                for (int z = Math.Max(0, cz - 1); z <= Math.Min(f.H - 1, cz + 1); z++)
                {
                    for (int x = Math.Max(0, cx - 1); x <= Math.Min(f.W - 1, cx + 1); x++)
                    {
                        int n = z * f.W + x;
                        if (e[n] == e[pass] && !float.IsNaN(f.Route[n]) && f.Route[n] >= e[pass] - PassSlack && visited.Add(n))
                            queue.Enqueue(n);
                    }
                }
            }

            // The centroid and second moments of the saddle's cells give its long axis.
            double meanX = 0d, meanZ = 0d, sxx = 0d, sxz = 0d, szz = 0d;
            foreach (int c in saddle)
            {
                meanX += c % f.W;
                meanZ += c / f.W;
            }
            meanX /= saddle.Count;
            meanZ /= saddle.Count;
            foreach (int c in saddle)
            {
                double dx = c % f.W - meanX;
                double dz = c / f.W - meanZ;
                sxx += dx * dx;
                sxz += dx * dz;
                szz += dz * dz;
            }
            // Major-axis angle of the cell cloud. Example: a row along x has sxz 0 and szz 0,
            // giving angle 0 and axis (1, 0); a single cell gives atan2(0, 0) = 0 too.
            double angle = 0.5 * Math.Atan2(2d * sxz, sxx - szz);
            double ux = Math.Cos(angle);
            double uz = Math.Sin(angle);
            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (int c in saddle)
            {
                // Each cell's position along the axis, measured from the pass.
                double along = (c % f.W - pass % f.W) * ux + (c / f.W - pass / f.W) * uz;
                min = Math.Min(min, along);
                max = Math.Max(max, along);
            }

            result.PassCell = pass;
            result.PassX = f.X0 + (pass % f.W + 0.5f) * Cell;
            result.PassZ = f.Z0 + (pass / f.W + 0.5f) * Cell;
            // The spread along the axis plus one cell's extent along it: 1 cell if axis-aligned,
            // about 1.41 on a diagonal. Example: five cells in a row span 4, plus 1 gives 5 cells,
            // 20 m; a single cell gives 4 m.
            result.PassWidth = (float)((max - min + 1d / Math.Max(Math.Abs(ux), Math.Abs(uz))) * Cell);
            // Section runs only when the pass is a true crest at low: flooded at low and with
            // ground reaching low.
            if (e[pass] == low && f.Route[pass] >= low)
                Section(f, e, low, saddle, ux, uz, result);
        }

        /// <summary>The levels at which the pool meets the ways round along
        /// its shore, each with its width.</summary>
        private static void Shore(Footprint f, float[] e, float low, List<(float Level, int Cell, int From)> ways, Flooded result)
        {
            // Bed, when present, replaces Floor as the shore's ground.
            float Ground(int p) => f.Bed == null ? f.Floor[p] : f.Bed[p];

            // For each outlet cell, the lowest level at which the pool meets it.
            var lowest = new Dictionary<int, float>();
            foreach (var way in ways)
            {
                // Only contacts within 0.5 m of the lowest count, the same band WayRoundWidth
                // counts.
                if (way.Level > low + 0.5f) continue;
                float other = f.Other[way.Cell];
                float level;
                // The pool here already stands at or above the outlet's level, so they meet at the
                // pool's own level.
                if (e[way.From] >= other)
                {
                    level = e[way.From];
                }
                else
                {
                    // Otherwise only outlets within PassSlack of low count. They meet at the
                    // higher of the two grounds, and the pool cell's Route replaces its ground
                    // when it lies above Floor.
                    if (!(other < low + PassSlack)) continue;
                    level = Math.Max(f.Route[way.From] > f.Floor[way.From] ? f.Route[way.From] : Ground(way.From), Ground(way.Cell));
                }
                if (!lowest.TryGetValue(way.Cell, out float known) || level < known)
                    lowest[way.Cell] = level;
            }
            if (lowest.Count == 0) return;

            var levels = new List<float>();
            var widths = new List<float>();
            var sorted = new List<float>(lowest.Values);
            sorted.Sort();
            foreach (float level in sorted)
            {
                // A sorted level joins the current row when it is within PassSlack of that row's
                // first level, adding one cell's width. Example: 31.00, 31.03 and 31.10 give rows
                // 31.00 (8 m) and 31.10 (4 m).
                if (levels.Count > 0 && level < levels[levels.Count - 1] + PassSlack)
                {
                    widths[widths.Count - 1] += Cell;
                }
                else
                {
                    levels.Add(level);
                    widths.Add(Cell);
                }
            }
            result.RoundLevel = levels.ToArray();
            result.RoundWidth = widths.ToArray();
        }

        /// <summary>The cross section through the pass: sweeps lines across
        /// the flow on both sides of it and tables the crest levels with
        /// their widths.</summary>
        private static void Section(Footprint f, float[] e, float low, List<int> saddle, double ux, double uz, Flooded result)
        {
            SectionLine line = default;
            line.f = f;
            int pass = result.PassCell;
            // Lines are laid out in grid units around the pass cell, pa and pb.
            line.pa = pass % f.W;
            line.pb = pass / f.W;

            // rim: the saddle's 8-neighbours outside it, each classified once.
            var inSaddle = new HashSet<int>(saddle);
            var rim = new HashSet<int>();
            double belowX = 0d, belowZ = 0d, beyondX = 0d, beyondZ = 0d;
            int below = 0, beyond = 0;
            foreach (int c in saddle)
            {
                int cx = c % f.W;
                int cz = c / f.W;
                for (int z = Math.Max(0, cz - 1); z <= Math.Min(f.H - 1, cz + 1); z++)
                {
                    for (int x = Math.Max(0, cx - 1); x <= Math.Min(f.W - 1, cx + 1); x++)
                    {
                        int n = z * f.W + x;
                        if (inSaddle.Contains(n) || !rim.Add(n)) continue;
                        // Beyond side: outlet cells, or cells flooded at low whose Route lies more
                        // than PassSlack below it, i.e. ground past the crest that fills at the
                        // pass level. Below side: pool cells flooded under low.
                        if (!float.IsNaN(f.Other[n]) || e[n] == low && f.Route[n] < low - PassSlack)
                        {
                            beyondX += x;
                            beyondZ += z;
                            beyond++;
                        }
                        else if (e[n] < low)
                        {
                            belowX += x;
                            belowZ += z;
                            below++;
                        }
                    }
                }
            }

            line.ax = ux;
            line.az = uz;
            // With cells on both sides, the flow runs from the below centroid to the beyond
            // centroid, and axis a is turned perpendicular to it. Otherwise a stays the saddle's
            // long axis.
            if (below > 0 && beyond > 0)
            {
                double dx = beyondX / beyond - belowX / below;
                double dz = beyondZ / beyond - belowZ / below;
                double length = Math.Sqrt(dx * dx + dz * dz);
                if (length > 1e-06)
                {
                    line.ax = -dz / length;
                    line.az = dx / length;
                }
            }
            // c is a turned 90°, so it points along the flow. LineLevel measures each line along c
            // and steps from line to line along a.
            line.cx = line.az;
            line.cz = -line.ax;

            line.first = 0d;
            line.last = 0d;
            // The saddle's extent along c in metres around the pass; it always includes 0 and is
            // clamped to ±Wide.
            foreach (int c in saddle)
            {
                double across = ((c % f.W - line.pa) * line.cx + (c / f.W - line.pb) * line.cz) * Cell;
                line.first = Math.Max(-Wide, Math.Min(line.first, across));
                line.last = Math.Min(Wide, Math.Max(line.last, across));
            }
            // Spacing of lines along a: one cell's extent in that direction, 4 m if axis-aligned
            // and about 2.83 m on a diagonal.
            line.stride = Cell * Math.Max(Math.Abs(line.ax), Math.Abs(line.az));
            line.margin = 8d;
            // Half-size of the box LineLevel scans; wide enough to hold the line's strip, margin
            // and the stride.
            line.span = Math.Max(-line.first, line.last) + line.margin + line.stride;
            line.x0 = f.X0 + (line.pa + 0.5) * Cell;
            line.z0 = f.Z0 + (line.pb + 0.5) * Cell;

            var crests = new List<float> { low };
            foreach (int step in new[] { -1, 1 })
            {
                float crest = low;
                double offset = 0d;
                // The running maximum keeps each line's crest at least as high as every line
                // nearer the pass. A side ends at Stop, at +∞ (off the grid or an impassable
                // cell), or after W + H lines.
                for (int j = step; Math.Abs(j) <= f.W + f.H; j += step)
                {
                    crest = Math.Max(crest, LineLevel(j, ref offset, ref line));
                    if (!(crest < f.Stop)) break;
                    crests.Add(crest);
                }
            }
            // Grouped as in Shore, but each line adds one stride of width.
            crests.Sort();

            var levels = new List<float>();
            var widths = new List<float>();
            foreach (float crest in crests)
            {
                if (levels.Count > 0 && crest < levels[levels.Count - 1] + PassSlack)
                {
                    widths[widths.Count - 1] += (float)line.stride;
                }
                else
                {
                    levels.Add(crest);
                    widths.Add((float)line.stride);
                }
            }
            result.RoundLevel = levels.ToArray();
            result.RoundWidth = widths.ToArray();
            // Row 0 holds low, the smallest crest. Example: low 31, right 31.02 and 31.2, left
            // 31.01 give rows 31 (three strides) and 31.2 (one stride).
            result.WayRoundWidth = widths[0];
        }

        /// <summary>What lies beyond the wall: a second fill from the edges
        /// and the ways out finds the spill level, then the cells on the far
        /// side of a wall above that level are cut from the flood.</summary>
        private static void Beyond(Footprint f, Flooded result)
        {
            BeyondState state = default;
            state.f = f;
            int count = f.W * f.H;
            // d: the lowest water level at which water in a cell can leave through open cells, by
            // the grid's edge or across an outlet or a wall's far side.
            state.d = new float[count];
            for (int i = 0; i < count; i++)
                state.d[i] = float.PositiveInfinity;

            var heap = new MinHeap(1024);
            for (int cell = 0; cell < count; cell++)
            {
                if (!Open(cell, ref state)) continue;
                int x = cell % f.W;
                int z = cell / f.W;
                // A border cell can leave at its own Route.
                float exit = x == 0 || z == 0 || x == f.W - 1 || z == f.H - 1 ? f.Route[cell] : float.PositiveInfinity;
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = x + (dir == 0 ? -1 : dir == 1 ? 1 : 0);
                    int nz = z + (dir == 2 ? -1 : dir == 3 ? 1 : 0);
                    if (nx >= 0 && nz >= 0 && nx < f.W && nz < f.H && Across(cell, nz * f.W + nx, out float over, ref state))
                        exit = Math.Min(exit, Math.Max(f.Route[cell], over));
                }
                if (exit < state.d[cell])
                {
                    state.d[cell] = exit;
                    heap.Push(exit, cell);
                }
            }

            // The same max-path fill as Flood, run inward from the exits over open cells only.
            while (heap.Count > 0)
            {
                int cell = heap.Pop(out float at);
                if (at > state.d[cell]) continue;
                int x = cell % f.W;
                int z = cell / f.W;
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = x + (dir == 0 ? -1 : dir == 1 ? 1 : 0);
                    int nz = z + (dir == 2 ? -1 : dir == 3 ? 1 : 0);
                    if (nx < 0 || nz < 0 || nx >= f.W || nz >= f.H) continue;
                    int next = nz * f.W + nx;
                    if (!Open(next, ref state)) continue;
                    float reach = Math.Max(at, f.Route[next]);
                    if (reach < state.d[next])
                    {
                        state.d[next] = reach;
                        heap.Push(reach, next);
                    }
                }
            }

            // Spill: the lowest d among usable seeds, raised to Start, i.e. the pool level at
            // which water first gets out.
            state.spill = float.PositiveInfinity;
            foreach (int seed in f.Seeds)
            {
                if (seed >= 0 && seed < count && Open(seed, ref state))
                    state.spill = Math.Min(state.spill, Math.Max(f.Start, state.d[seed]));
            }
            result.Spill = state.spill;
            // Nothing drains out of the footprint, so nothing is cut.
            if (float.IsInfinity(state.spill)) return;

            // e is the first fill's flood levels.
            state.e = result.E;
            state.side = new sbyte[count];
            state.chain = new List<int>();
            var cut = new bool[count];
            int cuts = 0;
            for (int cell = 0; cell < count; cell++)
            {
                // Cut cells are flooded at or above the spill, open, and drain beyond the wall
                // according to SideOf.
                if (!float.IsInfinity(state.e[cell]) && state.e[cell] >= state.spill && Open(cell, ref state) && SideOf(cell, ref state) == 2)
                {
                    cut[cell] = true;
                    cuts++;
                }
            }
            result.Cut = cuts;
            // With nothing cut, result.E stays the first fill.
            if (cuts == 0) return;

            // Refill from the seeds around the cut cells, so pool cells reachable only through cut
            // ground drop out as well. WayRound, Edge and the pass data from the first fill are
            // kept.
            float[] level = new float[count];
            for (int i = 0; i < count; i++)
                level[i] = float.PositiveInfinity;
            foreach (int seed in f.Seeds)
            {
                if (seed >= 0 && seed < count && Open(seed, ref state) && !cut[seed])
                {
                    float start = Math.Max(f.Start, f.Route[seed]);
                    if (start < level[seed])
                    {
                        level[seed] = start;
                        heap.Push(start, seed);
                    }
                }
            }
            while (heap.Count > 0)
            {
                int cell = heap.Pop(out float at);
                if (at > level[cell]) continue;
                int x = cell % f.W;
                int z = cell / f.W;
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = x + (dir == 0 ? -1 : dir == 1 ? 1 : 0);
                    int nz = z + (dir == 2 ? -1 : dir == 3 ? 1 : 0);
                    if (nx < 0 || nz < 0 || nx >= f.W || nz >= f.H) continue;
                    int next = nz * f.W + nx;
                    if (!Open(next, ref state) || cut[next]) continue;
                    float reach = Math.Max(at, f.Route[next]);
                    if (!(reach >= f.Stop) && !(reach >= level[next]))
                    {
                        level[next] = reach;
                        heap.Push(reach, next);
                    }
                }
            }
            for (int cell = 0; cell < count; cell++)
            {
                // Cells that were flooded before, are dry now and weren't cut themselves are added
                // to Cut.
                if (!float.IsInfinity(state.e[cell]) && float.IsInfinity(level[cell]) && !cut[cell])
                    result.Cut++;
            }
            result.E = level;
        }

        internal static bool SpillTest(out string said)
        {
            bool round = Spilled(false, out string roundSaid);
            bool wall = Spilled(true, out string wallSaid);
            said = "a dam's pool never claims ground on the downstream side of its own wall: spilling round its end (33.00): " + roundSaid + "; past a thin wall, the valley below no other way out: " + wallSaid;
            return round & wall;
        }

        private static bool Spilled(bool patch, out string said)
        {
            // Counts cells in columns 21 to 39, past the wall column, flooded below the given
            // level.
            int Past(Flooded flooded, float level)
            {
                int n = 0;
                for (int c = 0; c < 800; c++)
                {
                    if (c % 40 > 20 && flooded.E[c] < level)
                        n++;
                }
                return n;
            }

            // A 40 by 20 valley with the fill running from 30 m and capped below 40 m.
            var f = new Footprint
            {
                X0 = 0f, Z0 = 0f, W = 40, H = 20,
                Route = new float[800], Floor = new float[800], Other = new float[800],
                OtherKind = new byte[800], OtherKey = new long[800],
                Start = 30f, Stop = 40f
            };
            if (patch)
                f.Side = new byte[800];

            for (int z = 0; z < 20; z++)
            {
                for (int x = 0; x < 40; x++)
                {
                    int c = z * 40 + x;
                    // The valley floor is 30 m along x and flat in rows 8 to 11, each further row
                    // rising 0.75 m by integer division; columns below 4 rise 2 m per column
                    // toward x 0, and in the wall case column 39 rises 10 m. Example: row 15 gives
                    // 11 / 2 - 1 = 4 steps, 33.0.
                    float ground = 30f + 0.75f * Math.Max(0, Math.Abs(2 * z - 19) / 2 - 1) + (x < 4 ? 2f * (4 - x) : 0f) + (patch && x == 39 ? 10f : 0f);
                    f.Floor[c] = ground;
                    f.Route[c] = ground;
                    f.Other[c] = float.NaN;
                    // Round case: column 20 is impassable for rows 0 to 14, so water passes only
                    // round its end, where row 15 lies at 33 m.
                    if (!patch && x == 20 && z < 15)
                        f.Route[c] = float.NaN;
                    // An outlet at 31 m on the right edge, rows 8 to 11, reachable only past the
                    // wall.
                    if (!patch && x == 39 && z >= 8 && z <= 11)
                    {
                        f.Route[c] = float.NaN;
                        f.Other[c] = 31f;
                        f.OtherKind[c] = 3;
                    }
                    // Wall case: column 20 is the wall's near face (Side 1), and column 21 its far
                    // face (Side 2), impassable to the fill.
                    if (patch && z < 15 && (x == 20 || x == 21))
                    {
                        f.Side[c] = (byte)(x == 20 ? 1 : 2);
                        if (x == 21)
                            f.Route[c] = float.NaN;
                    }
                }
            }
            // Row 9, column 10: the valley floor on the near side of the wall.
            f.Seeds.Add(370);

            // own runs Beyond; alone is the uncut flood.
            Flooded own = Flood(f, true);
            Flooded alone = Flood(f, false);
            Storage held = Make(f, own, 30f, 36f);
            Storage free = Make(f, alone, 30f, 36f);

            bool same = true;
            // Below the spill the cut must leave the tables identical, since it only removes cells
            // flooded at or above it.
            for (int i = 0; i < held.Curve.V.Length && 30d + i * (double)Step < own.Spill; i++)
                same &= held.Curve.V[i] == free.Curve.V[i] && held.Curve.A[i] == free.Curve.A[i];

            int banks = 0;
            for (int c = 0; c < 800; c++)
            {
                // Near-side cells whose own level falls in the step straddling 33 m.
                if (c % 40 <= 20 && own.E[c] >= 32.95f && own.E[c] < 33.05f)
                    banks++;
            }

            // Areas just under and over 33 m must differ by exactly those bank cells, while the
            // uncut table must gain more than one extra cell.
            float below = held.Curve.AreaOf(held.VolumeAt(32.95f));
            float above = held.Curve.AreaOf(held.VolumeAt(33.05f));
            float freeAbove = free.Curve.AreaOf(free.VolumeAt(33.05f));
            float spill = own.Spill;
            int past1 = Past(own, spill + 0.01f);
            int past5 = Past(own, spill + 0.05f);
            int past100 = Past(own, spill + 1f);
            int alone1 = Past(alone, spill + 0.01f);
            int alone5 = Past(alone, spill + 0.05f);
            int alone100 = Past(alone, spill + 1f);

            said = FormattableString.Invariant($"{past1} cells past the wall 1 cm over its spill, {past5} 5 cm over it, {past100} 1 m over it (the flood alone {alone1}, {alone5} and {alone100}; {own.Cut} let go); it leaves at {spill:0.00}; ")
                + FormattableString.Invariant($"its area {below:0} m² at 32.95, {above:0} at 33.05 (its own banks: +{banks * Cell * Cell:0}; the flood alone {freeAbove:0}); its tables under the spill the flood alone's, bit for bit: {same}");

            // Both checks need no flooding past the wall, some in the uncut flood, a spill of 33
            // m, matching tables and a near-side area over 2000 m².
            return (past1 == 0 && past5 == 0 && past100 == 0 && alone1 > 0
                    && Math.Abs(spill - 33f) < 0.0001f
                    && Math.Abs(above - below - banks * Cell * Cell) < 1f
                    && freeAbove > above + 16f) & same && below > 2000f;
        }

        /// <summary>Tables a flooded footprint: each cell's flood step, and
        /// the contents and wet area at every level from h0 to top.</summary>
        internal static Storage Make(Footprint f, Flooded flood, float h0, float top)
        {
            float dh = WaterCeiling.TableStep(top - h0);
            // Example: a 6 m range at a 0.05 step gives 121 rows; the clamp keeps the count
            // between 2 and MaxSteps.
            int steps = Mathf.Clamp(Mathf.CeilToInt((top - h0) / dh) + 1, 2, MaxSteps);
            var curve = new StorageCurve { H0 = h0, Dh = dh, V = new float[steps], A = new float[steps], Out = new float[steps] };
            var storage = new Storage { X0 = f.X0, Z0 = f.Z0, W = f.W, H = f.H, E = new byte[f.W * f.H], Curve = curve };
            var volume = new double[steps];
            var wet = new int[steps];

            for (int cell = 0; cell < storage.E.Length; cell++)
            {
                float level = flood.E[cell];
                if (float.IsInfinity(level) || float.IsNaN(level))
                {
                    storage.E[cell] = Never;
                    continue;
                }
                // The step rounds up, and the 0.0001 keeps an exact step from moving up one on
                // float error. Example: H0 30, dh 0.05: level 30.12 gives 2.4, step 3 (30.15);
                // level 30.10 gives step 2.
                int step = Math.Max(0, (int)Math.Ceiling((level - h0) / dh - 0.0001));
                storage.E[cell] = (byte)Math.Min(step, Never - 1);
                // Ground is raised to h0, so only water above h0 is counted.
                double ground = Math.Max(h0, f.Floor[cell]);
                for (int i = 0; i < steps; i++)
                {
                    double h = h0 + i * (double)dh;
                    // A cell is wet at level h only when its flood level is strictly below h;
                    // unreached cells never are.
                    if (level >= h) continue;
                    wet[i]++;
                    if (h > ground)
                        volume[i] += (h - ground) * Cell * Cell;
                }
            }

            for (int i = 0; i < steps; i++)
            {
                curve.V[i] = (float)volume[i];
                curve.A[i] = wet[i] * Cell * Cell;
            }
            // Forces V to rise strictly with level, by at least 0.01 per row, even over rows where
            // no cell is wet; V[0] is always 0.
            for (int i = 1; i < steps; i++)
            {
                if (curve.V[i] <= curve.V[i - 1])
                    curve.V[i] = curve.V[i - 1] + 0.01f;
            }
            return storage;
        }

        /// <summary>The crest along sweep line j: the highest cell the line
        /// crosses, nearest its middle on a tie; the line's offset follows
        /// that cell. Off the footprint or over an impassable cell, +∞.</summary>
        private static float LineLevel(int j, ref double offset, ref SectionLine line)
        {
            // Line j's centre: the pass cell's centre moved j strides along a and offset along c.
            double along = j * line.stride;
            double x = line.x0 + along * line.ax + offset * line.cx;
            double z = line.z0 + along * line.az + offset * line.cz;
            // Bounding box of cells that may fall in the line's strip.
            int minX = (int)Math.Floor((x - line.span - line.f.X0) / Cell);
            int maxX = (int)Math.Floor((x + line.span - line.f.X0) / Cell);
            int minZ = (int)Math.Floor((z - line.span - line.f.Z0) / Cell);
            int maxZ = (int)Math.Floor((z + line.span - line.f.Z0) / Cell);
            float crest = float.NegativeInfinity;
            double best = offset;
            double nearest = double.MaxValue;
            for (int cz = minZ; cz <= maxZ; cz++)
            {
                for (int cx = minX; cx <= maxX; cx++)
                {
                    // Measured from the pass cell in metres, so u and v are in the line's own
                    // frame.
                    double dx = (cx - line.pa) * Cell;
                    double dz = (cz - line.pb) * Cell;
                    double u = dx * line.ax + dz * line.az - along;
                    double v = dx * line.cx + dz * line.cz - offset;
                    // The strip is half-open, one stride wide along a, and runs along c from first
                    // - margin to last + margin.
                    if (u < -0.5 * line.stride - 1e-06 || u >= 0.5 * line.stride - 1e-06
                        || v < line.first - line.margin - 1e-06 || v > line.last + line.margin + 1e-06)
                        continue;
                    // Any strip cell off the grid ends the line with +∞.
                    if (cx < 0 || cz < 0 || cx >= line.f.W || cz >= line.f.H)
                        return float.PositiveInfinity;
                    int c = cz * line.f.W + cx;
                    // An outlet's level takes precedence over Route; a cell with neither is
                    // impassable.
                    float level = !float.IsNaN(line.f.Other[c]) ? line.f.Other[c] : line.f.Route[c];
                    if (float.IsNaN(level))
                        return float.PositiveInfinity;
                    // Distance from the window's middle; a tie goes to the cell nearest it.
                    double off = v - 0.5 * (line.first + line.last);
                    if (level > crest || level == crest && Math.Abs(off) < nearest)
                    {
                        crest = level;
                        nearest = Math.Abs(off);
                        best = offset + off;
                    }
                }
            }
            // The next line's window centres on this crest cell, so lines follow a curving ridge;
            // with no cell in the strip, offset stays.
            offset = best;
            return float.IsNegativeInfinity(crest) ? float.PositiveInfinity : crest;
        }

        /// <summary>
        /// Open cells are passable and are not outlets.
        /// </summary>
        private static bool Open(int cell, ref BeyondState state)
            => !float.IsNaN(state.f.Route[cell]) && float.IsNaN(state.f.Other[cell]);

        /// <summary>The level at which water leaves from one cell into the
        /// next by another way down or over the wall's far side; false when
        /// there is none.</summary>
        private static bool Across(int from, int cell, out float level, ref BeyondState state)
        {
            // An outlet cell is crossed at its own level. A wall's far face (Side 2) is crossed at
            // its Floor, but not from the near face (Side 1): in SpillTest, column 22 crosses into
            // column 21, while column 20 can't.
            level = !float.IsNaN(state.f.Other[cell])
                ? state.f.Other[cell]
                : state.f.Side != null && state.f.Side[cell] == 2 && state.f.Side[from] != 1
                    ? state.f.Floor[cell]
                    : float.NaN;
            return !float.IsNaN(level);
        }

        /// <summary>Which side of the spill a cell drains to, following its
        /// steepest way down: 1 the pool's, 2 beyond the wall. Every cell on
        /// the way takes the same answer.</summary>
        private static sbyte SideOf(int cell, ref BeyondState state)
        {
            // chain collects the cells walked, so all of them get the answer.
            state.chain.Clear();
            sbyte side = 0;
            int at = cell;
            while (true)
            {
                if (state.side[at] != 0)
                {
                    side = state.side[at];
                    break;
                }
                state.chain.Add(at);
                // Water here gets out below the spill, so it lies beyond the wall.
                if (state.d[at] < state.spill)
                {
                    side = 2;
                    break;
                }
                // Flooded under the spill, so it belongs to the pool.
                if (state.e[at] < state.spill)
                {
                    side = 1;
                    break;
                }
                int x = at % state.f.W;
                int z = at / state.f.W;
                int down = -1;
                // A next cell must lie strictly below this cell's Route, so the walk always
                // descends and ends.
                float lowest = state.f.Route[at];
                bool crosses = false;
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = x + (dir == 0 ? -1 : dir == 1 ? 1 : 0);
                    int nz = z + (dir == 2 ? -1 : dir == 3 ? 1 : 0);
                    if (nx < 0 || nz < 0 || nx >= state.f.W || nz >= state.f.H) continue;
                    int n = nz * state.f.W + nx;
                    bool over = Across(at, n, out float level, ref state);
                    if (!over)
                        level = state.f.Route[n];
                    // Ties go to the lowest index.
                    if (level < lowest || down >= 0 && level == lowest && n < down)
                    {
                        lowest = level;
                        down = n;
                        crosses = over;
                    }
                }
                // A pit with no lower neighbour counts as the pool's.
                if (down < 0)
                {
                    side = 1;
                    break;
                }
                if (crosses)
                {
                    side = 2;
                    break;
                }
                at = down;
            }
            // Caches the answer so later walks stop at any cell already decided.
            foreach (int c in state.chain)
                state.side[c] = side;
            return side;
        }

        /// <summary>The footprint a fill runs over: its cell grid, each cell's
        /// route level, ground and other way down, and the wall's side of each
        /// cell where a wall holds it back.</summary>
        internal sealed class Footprint
        {
            /// <summary>
            /// Grid origin in world metres, as for Storage.
            /// </summary>
            public float X0, Z0;
            public int W, H;
            /// <summary>Flood elevation per cell; NaN = never enters the water.</summary>
            public float[] Route;
            /// <summary>Terrain height per cell.</summary>
            public float[] Floor;
            /// <summary>NaN unless the cell has another way down.</summary>
            public float[] Other;
            /// <summary>What the cell's other way down is, with its key.</summary>
            public byte[] OtherKind;
            public long[] OtherKey;
            /// <summary>
            /// Lowest level the fill starts at in a seed cell.
            /// </summary>
            public float Start;
            /// <summary>
            /// Cells the water would need Stop or more to enter stay dry.
            /// </summary>
            public float Stop;
            /// <summary>Each cell's side of a wall; null = no wall in this
            /// footprint.</summary>
            public byte[] Side;
            /// <summary>Each cell's ground for the shore where it differs from
            /// Floor; null = Floor.</summary>
            public float[] Bed;

            /// <summary>
            /// Cell indices the fill starts from; out-of-range, impassable and outlet seeds are
            /// skipped.
            /// </summary>
            public readonly List<int> Seeds = new List<int>();
        }

        /// <summary>A footprint run to the physics: the flood, the nearest way
        /// round and its pass, and what lies beyond the wall.</summary>
        internal sealed class Flooded
        {
            /// <summary>Per footprint cell: the flood elevation, +∞ where no
            /// pour reaches it.</summary>
            public float[] E;
            /// <summary>The lowest level at which the pool leaves by another
            /// way down.</summary>
            public float WayRound = float.NaN;
            /// <summary>
            /// -1 when the fill met no outlet.
            /// </summary>
            public int WayRoundCell = -1;
            /// <summary>Where that way around leaves, and how wide it is there.</summary>
            public float WayRoundX, WayRoundZ, WayRoundWidth;
            public byte WayRoundKind;
            public long WayRoundKey;
            /// <summary>The lowest level at which the pool reaches the
            /// footprint's edge.</summary>
            public float Edge = float.PositiveInfinity;
            /// <summary>The level at which the pool gives out beyond the wall.</summary>
            public float Spill = float.PositiveInfinity;
            /// <summary>The cells taken from the flood beyond the wall.</summary>
            public int Cut;
            /// <summary>The pass the water crosses to its way round.</summary>
            public int PassCell = -1;
            /// <summary>
            /// PassX stays NaN when Pass never runs.
            /// </summary>
            public float PassX = float.NaN, PassZ;
            public float PassWidth;
            /// <summary>The levels at which the water leaves, each with its
            /// width in metres.</summary>
            public float[] RoundLevel, RoundWidth;
            /// <summary>Footprint cells the fill reached.</summary>
            public int Reached;
        }

        /// <summary>A sweep line through the pass: its pivot cell, direction,
        /// stride and extent.</summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SectionLine
        {
            /// <summary>
            /// Lines step along a (ax, az) by stride; c (cx, cz) runs along the flow, and first,
            /// last and margin bound the strip along c.
            /// </summary>
            public double stride;
            public double x0, ax, cx, z0, az, cz, span;
            public Footprint f;
            public int pa, pb;
            public double first, margin, last;
        }

        /// <summary>
        /// State shared by Beyond, Open, Across and SideOf, passed by ref so the side cache and
        /// chain list carry from call to call.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct BeyondState
        {
            public Footprint f;
            public List<int> chain;
            public sbyte[] side;
            public float[] d, e;
            public float spill;
        }
    }
}
