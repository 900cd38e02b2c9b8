/*
 * Treats each dam's wall as a grid of 0.5-unit cells with its origin at BX0/BZ0, BW columns and BH
 * rows, read from the Wall and Below masks, and works out geometry from it. From that grid it
 * finds wall faces on the pool side, fits an oriented footprint rectangle, builds spill fields and
 * records the lowest water level in each zone. Derive must run whenever a dam's grid changes,
 * because Foot, Spills and Near read what it caches. Changed rebuilds the shared live list from
 * records, brings levels and spill fields up to date, and reports what changed through Tell.
 * FlowChanges reuses the static holding, pools and walkList buffers, clearing them on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo;

internal static partial class Dams
{
    /// <summary>
    /// Finds the wall face cell whose centre is closest to (x, z) and strictly within reach, then
    /// moves that point IntoWall away from the pool side; it returns false, leaving fx and fz at 0,
    /// when no face is found.
    /// </summary>
    private static bool NearestBack(Dam d, float x, float z, float reach, out float fx, out float fz)
    {
        // A cell of the box on the pool's side: neither wall nor below it.
        bool Wet(int col, int row) => col >= 0 && row >= 0 && col < d.BW && row < d.BH && !d.Wall[row * d.BW + col] && !d.Below[row * d.BW + col];
        fx = fz = 0f;
        // The search starts at reach squared, so a cell counts only when its centre is strictly
        // closer than reach.
        var best = reach * reach;
        int bc = -1, br = -1;
        // Turns z ± reach into row indices using the 0.5-unit cell size and clamps them to the
        // box; the column loop does the same for x.
        for (var row = Math.Max(0, (int)Math.Floor((z - reach - d.BZ0) / 0.5f)); row <= Math.Min(d.BH - 1, (int)Math.Floor((z + reach - d.BZ0) / 0.5f)); row++)
            for (var col = Math.Max(0, (int)Math.Floor((x - reach - d.BX0) / 0.5f)); col <= Math.Min(d.BW - 1, (int)Math.Floor((x + reach - d.BX0) / 0.5f)); col++)
                // One of its faces, which is what it looks like.
                if (d.Wall[row * d.BW + col] && (Wet(col - 1, row) || Wet(col + 1, row) || Wet(col, row - 1) || Wet(col, row + 1)))
                {
                    var px = d.BX0 + (col + 0.5f) * 0.5f;
                    var pz = d.BZ0 + (row + 0.5f) * 0.5f;
                    var q = (px - x) * (px - x) + (pz - z) * (pz - z);
                    if (q < best) { best = q; fx = px; fz = pz; bc = col; br = row; }
                }
        if (bc < 0) return false;
        // The offsets to the wet 8-neighbours add up to a vector pointing at the pool. For
        // example, with wet cells at (+1,-1), (+1,0) and (+1,+1), tx = 3 and tz = 0, so fx moves
        // back by IntoWall. If the wet cells cancel out, such as wet only at -1 and +1, g is 0 and
        // the point stays at the cell centre.
        float tx = 0, tz = 0;
        for (var dr = -1; dr <= 1; dr++)
            for (var dc = -1; dc <= 1; dc++)
                if ((dr != 0 || dc != 0) && Wet(bc + dc, br + dr)) { tx += dc; tz += dr; }
        var g = Mathf.Sqrt(tx * tx + tz * tz);
        if (g > 0) { fx -= tx / g * IntoWall; fz -= tz / g * IntoWall; }
        return true;
    }

    /// <summary>
    /// Writes one FlowChange for each sending dam that has a BelowPoint. holding and pools are
    /// filled in the same order, so an index into one refers to the same dam in the other.
    /// </summary>
    private static void FlowChanges(List<FlowChange> into)
    {
        var now = HydrologyClock.Now;
        var token = CurrentField.Token;
        holding.Clear();
        pools.Clear();
        foreach (var h in live)
            if (h is { Holds: true, Above: >= 0 }) { holding.Add(h); pools.Add((h.Above, h.Along)); }
        foreach (var d in live)
            if (d.BelowPoint >= 0 && Sends(d))
            {
                // DQ is the outflow the dam would release now minus the flow it currently carries;
                // a dam that does not hold sends 0.
                var q0 = d.Pool.Q; var now0 = d.Holds ? OutNow(d, Stored(d, now), now, true) : 0f;
                d.History.Report(now, now0 - q0);  // what we would send, before asking
                var ends = 0;
                if (holding.Count > 0 && token != null)
                {
                    // The walk downstream from BelowPoint is cached until the field token changes.
                    // WalkAt keeps the first index of each point, which is its nearest step.
                    if (d.WalkFor != token || d.WalkAt == null)
                    {
                        walkList.Clear(); CurrentField.Below(d.BelowPoint, walkList);
                        d.WalkAt = new Dictionary<int, int>();
                        for (var i = 0; i < walkList.Count; i++) if (!d.WalkAt.ContainsKey(walkList[i])) d.WalkAt[walkList[i]] = i;
                        d.WalkFor = token;
                    }
                    var at = d.WalkAt;
                    // A dam not found in holding gets a skip index of -1, so no entry is skipped.
                    // Only ends is used here.
                    PoolBelow(d.Above, d.Along, p => at.TryGetValue(p, out var e) ? e : -1, pools, holding.IndexOf(d), out ends);
                }
                // Dividing by Q0 is defined here because Sends requires Q0 > 0.
                into.Add(new FlowChange { Point = d.BelowPoint, DQ = now0 - q0, Stage = q0 / d.Q0, History = d.History, X = d.X, Z = d.Z, DownX = d.DownX, DownZ = d.DownZ, Key = d.Key.Value, Ends = ends });
            }
    }

    /// <summary>
    /// A dam sends only if it has a positive design flow, a pool and a reach, is unjudged or
    /// bypassed but not NotADam, and carries more than 0.001.
    /// </summary>
    internal static bool Sends(Dam d) =>
        d.Q0 > 0f && d.Pool != null && d.Reach != null
        && (d.State == default || d.State == Verdict.Bypassed)
        && !NotADam(d)
        && d.Pool.Q > 0.001f;

    /// <summary>
    /// Returns the index in others of the nearest pool downstream, or -1 with ends = 0 if there is
    /// none. A pool at the same point ranks -1, ahead of any pool on the walk, but only when it
    /// lies further along. A pool at walk index w ranks w + 1. On a tie the earlier entry wins. For
    /// example, with above = 7 and along = 1.5, others [(7, 2.0), (9, 0)] and pool 9 at walk index
    /// 3, the ranks are -1 and 4, so the result is 0 with ends = -1.
    /// </summary>
    internal static int PoolBelow(int above, float along, Func<int, int> onWalk, IList<(int, float)> others, int skip, out int ends)
    {
        ends = 0;
        var best = -1;
        for (var i = 0; i < others.Count; i++)
        {
            var (pool, at) = others[i];
            if (i == skip || pool < 0) continue;
            int e;
            if (pool == above)
            {
                // Written as a negated comparison so that a NaN position is skipped as well.
                if (!(at > along)) continue;
                e = -1;
            }
            else
            {
                var w = onWalk(pool);
                if (w < 0) continue;
                e = w + 1;
            }
            if (best < 0 || e < ends) { best = i; ends = e; }
        }
        return best;
    }

    internal static bool NotADam(Dam d) => d.State == Verdict.Bypassed && d.WayRoundKind == 3;

    /// <summary>
    /// Maps volume v to a level through the curve, then to a fractional table index using H0 and
    /// step Dh, clamped at both ends. For example, with H0 = 10 and Dh = 0.5, a level of 11.25
    /// gives x = 2.5, halfway between table[2] and table[3].
    /// </summary>
    internal static float Lerp(float[] table, StorageCurve c, float v)
    {
        var x = (c.LevelOf(v) - c.H0) / c.Dh;
        if (x <= 0f) return table[0];
        if (x >= table.Length - 1) return table[table.Length - 1];
        var i = (int)x;
        return table[i] + (table[i + 1] - table[i]) * (x - i);
    }

    private static bool NeedsBend(long zone) => bend.Count > 0 && bend.Contains(zone);

    /// <summary>
    /// The zone key holds the column in its upper 32 bits and the row in its lower 32. A zone is
    /// near if it overlaps a holding dam's box widened by 4 units, or if that dam's recorded lowest
    /// pool level there is below the dam's current level.
    /// </summary>
    private static bool Near(long zone)
    {
        int col = (int)(zone >> 32), row = (int)zone;
        foreach (var h in live)
            if (h.Holds)
            {
                if (ZoneOf(h.BX0 - 4) <= col && col <= ZoneOf(h.BMaxX + 4) && ZoneOf(h.BZ0 - 4) <= row && row <= ZoneOf(h.BMaxZ + 4)) return true;
                if (h.ZoneLow != null && h.ZoneLow.TryGetValue(zone, out var lo) && lo < h.Level) return true;
            }
        return false;
    }

    /// <summary>
    /// Yields footprints lazily for walls whose box overlaps the square of half-size range around
    /// near. Foot runs on demand and is skipped when it still finds no wall cells. holds is false
    /// while the dam is spilling, broken, not a dam or passing, and dam is given only when it
    /// holds.
    /// </summary>
    internal static IEnumerable<(Vector3 anchor, Vector2 axis, float length, float width, int key, bool holds, Dam dam)> Footprints(Vector3 near, float range)
    {
        if (!Any) yield break;
        foreach (var d in live)
            if (d.Wall != null && !(d.BMaxX < near.x - range || d.BX0 > near.x + range || d.BMaxZ < near.z - range || d.BZ0 > near.z + range))
            {
                if (d.FootLength <= 0f) Foot(d);
                if (d.FootLength <= 0f) continue;
                yield return (new Vector3(d.FootX, 0f, d.FootZ), new Vector2(d.FootAX, d.FootAZ), d.FootLength, d.FootWidth, d.Id,
                    !d.Spilling && d.Whole && !NotADam(d) && !Passing(d, HydrologyClock.Now), d.Holds ? d : null);
            }
    }

    /// <summary>
    /// Fits the footprint rectangle. The centroid of the wall cell centres and their second moments
    /// give the major axis, using angle = ½·atan2(2xz, xx − zz). The axis-aligned box replaces it
    /// when its area is no larger, so ties go to the x axis. For example, ten cells in a row along
    /// x give angle 0 and u from -2.25 to 2.25, so the length is 4.5 + 0.5 = 5.
    /// </summary>
    internal static void Foot(Dam d)
    {
        double sx = 0, sz = 0;
        var n = 0;
        for (var i = 0; i < d.Wall.Length; i++)
            if (d.Wall[i])
            {
                sx += d.BX0 + (i % d.BW + 0.5f) * 0.5f;
                sz += d.BZ0 + (i / d.BW + 0.5f) * 0.5f;
                n++;
            }
        // With no wall cells FootLength stays at 0, which is what Footprints checks for.
        if (n == 0) return;
        var cx = (float)(sx / n);
        var cz = (float)(sz / n);
        float xx = 0f, xz = 0f, zz = 0f;
        for (var i = 0; i < d.Wall.Length; i++)
            if (d.Wall[i])
            {
                var dx = d.BX0 + (i % d.BW + 0.5f) * 0.5f - cx;
                var dz = d.BZ0 + (i / d.BW + 0.5f) * 0.5f - cz;
                xx += dx * dx;
                xz += dx * dz;
                zz += dz * dz;
            }
        var angle = 0.5f * Mathf.Atan2(2f * xz, xx - zz);
        var axis = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        Extent(d, cx, cz, axis, out var u0, out var u1, out var v0, out var v1);
        Extent(d, cx, cz, Vector2.right, out var a0, out var a1, out var b0, out var b1);
        // Compares the areas of the two candidate rectangles, measured between cell centres.
        if ((a1 - a0) * (b1 - b0) <= (u1 - u0) * (v1 - v0))
        {
            axis = Vector2.right;
            u0 = a0; u1 = a1; v0 = b0; v1 = b1;
        }
        var side = new Vector2(-axis.y, axis.x);
        // Moves the centre from the centroid to the middle of the extent, since the cells may lie
        // unevenly around it.
        d.FootX = cx + axis.x * 0.5f * (u0 + u1) + side.x * 0.5f * (v0 + v1);
        d.FootZ = cz + axis.y * 0.5f * (u0 + u1) + side.y * 0.5f * (v0 + v1);
        d.FootAX = axis.x;
        d.FootAZ = axis.y;
        // Adding 0.5 restores the half cell on each end that the centre-to-centre extent leaves
        // out.
        d.FootLength = u1 - u0 + 0.5f;
        d.FootWidth = v1 - v0 + 0.5f;
    }

    /// <summary>
    /// Projects each wall cell centre, relative to (cx, cz), onto a and onto its left
    /// perpendicular, and keeps the minimum and maximum of each.
    /// </summary>
    private static void Extent(Dam d, float cx, float cz, Vector2 a, out float u0, out float u1, out float v0, out float v1)
    {
        var across = new Vector2(-a.y, a.x);
        u0 = v0 = float.MaxValue;
        u1 = v1 = float.MinValue;
        for (var i = 0; i < d.Wall.Length; i++)
            if (d.Wall[i])
            {
                var p = new Vector2(d.BX0 + (i % d.BW + 0.5f) * 0.5f - cx, d.BZ0 + (i / d.BW + 0.5f) * 0.5f - cz);
                var u = Vector2.Dot(p, a);
                var v = Vector2.Dot(p, across);
                u0 = Math.Min(u0, u);
                u1 = Math.Max(u1, u);
                v0 = Math.Min(v0, v);
                v1 = Math.Max(v1, v);
            }
    }

    /// <summary>
    /// Reports whether any wall cell lies within ceil(margin / 0.5) cells of the cell under at. The
    /// window is a square of cells, not a true distance, and it is clamped to the box for points
    /// just outside it.
    /// </summary>
    internal static bool OnWall(Vector3 at, float margin)
    {
        foreach (var d in live)
            if (d.Wall != null && at.x >= d.BX0 - margin && at.x <= d.BMaxX + margin && at.z >= d.BZ0 - margin && at.z <= d.BMaxZ + margin)
            {
                var cells = (int)Math.Ceiling(margin / 0.5f);
                var col = (int)Math.Floor((at.x - d.BX0) / 0.5f);
                var row = (int)Math.Floor((at.z - d.BZ0) / 0.5f);
                for (var r = Math.Max(0, row - cells); r <= Math.Min(d.BH - 1, row + cells); r++)
                    for (var c = Math.Max(0, col - cells); c <= Math.Min(d.BW - 1, col + cells); c++)
                        if (d.Wall[r * d.BW + c]) return true;
            }
        return false;
    }

    internal static void Restart(Dam d) => d.Done = -1L;

    /// <summary>
    /// Rebuilds the cached data after a dam's grid changes. A face is a wall cell with a neighbour
    /// inside the box that is neither wall nor Below, so the box edge never makes a face. Spills
    /// reads Face, so Face has to be built before it runs.
    /// </summary>
    internal static void Derive(Dam d)
    {
        d.BMaxX = d.BX0 + d.BW * 0.5f;
        d.BMaxZ = d.BZ0 + d.BH * 0.5f;
        d.Face = new bool[d.BW * d.BH];
        for (var row = 0; row < d.BH; row++)
            for (var col = 0; col < d.BW; col++)
            {
                var i = row * d.BW + col;
                if (!d.Wall[i]) continue;
                for (var side = 0; side < 4 && !d.Face[i]; side++)
                {
                    var nc = col + (side == 0 ? -1 : side == 1 ? 1 : 0);
                    var nr = row + (side == 2 ? -1 : side == 3 ? 1 : 0);
                    if (nc >= 0 && nr >= 0 && nc < d.BW && nr < d.BH && !d.Wall[nr * d.BW + nc] && !d.Below[nr * d.BW + nc])
                        d.Face[i] = true;
                }
            }
        // A FootLength of 0 makes Footprints call Foot again. The other cleared caches are rebuilt
        // below or by other code.
        d.FootLength = 0f;
        d.Done = -1L;
        d.Natural33 = null;
        d.ZoneLow = null;
        d.NearE = null;
        Rig(d);
        Spills(d);
        // A dam without a pool keeps ZoneLow and NearE null, and Near then relies on its box
        // alone.
        if (d.Pool == null) return;
        var low = new Dictionary<long, float>();
        var reach = 5f;
        // Each pool cell is 4 units across. Its level is spread to every zone touching a 5-unit
        // square around its centre, and the lowest level is kept. Cells marked 255 are skipped.
        for (var j = 0; j < d.Pool.E.Length; j++)
        {
            if (d.Pool.E[j] == 255) continue;
            var x = d.Pool.X0 + (j % d.Pool.W + 0.5f) * 4f;
            var z = d.Pool.Z0 + (j / d.Pool.W + 0.5f) * 4f;
            var level = d.Pool.LevelAt(j);
            for (var col = ZoneOf(x - reach); col <= ZoneOf(x + reach); col++)
                for (var row = ZoneOf(z - reach); row <= ZoneOf(z + reach); row++)
                {
                    var key = CurrentField.Key(col, row);
                    low[key] = low.TryGetValue(key, out var was) ? Math.Min(was, level) : level;
                }
        }
        d.ZoneLow = low;
        d.NearE = Shore(d.Pool);
    }

    /// <summary>
    /// For each cell, gives the smallest E among its up to 8 neighbours, leaving the cell itself
    /// out. If no neighbour is below 255, such as on a 1×1 grid, the value is 255.
    /// </summary>
    internal static byte[] Shore(Storage s)
    {
        var shore = new byte[s.E.Length];
        for (var row = 0; row < s.H; row++)
            for (var col = 0; col < s.W; col++)
            {
                byte least = 255;
                for (var r = Math.Max(0, row - 1); r <= Math.Min(s.H - 1, row + 1); r++)
                    for (var c = Math.Max(0, col - 1); c <= Math.Min(s.W - 1, col + 1); c++)
                        if ((c != col || r != row) && s.E[r * s.W + c] < least)
                            least = s.E[r * s.W + c];
                shore[row * s.W + col] = least;
            }
        return shore;
    }

    /// <summary>
    /// Builds two fields over the grid. SpillFrom is the distance to the nearest wall cell, and
    /// SpillPass is the lowest crest pass or gap sill level; both cover 4 units and are infinite
    /// beyond that. SpillFor, SpillGap and SpillSill record the breach inputs used, so Changed can
    /// tell when a rebuild is needed.
    /// </summary>
    internal static void Spills(Dam d)
    {
        d.SpillFor = d.Whole ? -1d : d.BrokenAt;
        d.SpillGap = d.Whole ? 0f : d.Gap;
        d.SpillSill = d.Whole ? 0f : d.Sill;
        if (d.Wall == null || d.Below == null)
        {
            d.SpillPass = d.SpillFrom = null;
            return;
        }
        int w = d.BW, h = d.BH;
        // A 4-unit radius is 8 cells. Round covers the circle inside that square, writing the
        // distance when level is NaN and the level otherwise, and keeping the minimum.
        var r = Mathf.CeilToInt(4f / 0.5f);
        void Round(int cell, float[] into, float level)
        {
            int col = cell % w, row = cell / w;
            for (var rr = Math.Max(0, row - r); rr <= Math.Min(h - 1, row + r); rr++)
                for (var cc = Math.Max(0, col - r); cc <= Math.Min(w - 1, col + r); cc++)
                {
                    var dist = 0.5f * Mathf.Sqrt((cc - col) * (cc - col) + (rr - row) * (rr - row));
                    if (dist <= 4f)
                        into[rr * w + cc] = Math.Min(into[rr * w + cc], float.IsNaN(level) ? dist : level);
                }
        }
        var pass = new float[w * h];
        var from = new float[w * h];
        for (var i = 0; i < pass.Length; i++) pass[i] = from[i] = float.PositiveInfinity;
        for (var i = 0; i < d.Wall.Length; i++)
            if (d.Wall[i]) Round(i, from, float.NaN);
        if (d.CrestCell != null && d.CrestPass != null)
            for (var i = 0; i < d.CrestCell.Length && i < d.CrestPass.Length; i++)
                if (d.CrestCell[i] >= 0 && d.CrestCell[i] < pass.Length)
                    Round(d.CrestCell[i], pass, d.CrestPass[i]);
        // A breach adds the face cells within half the gap plus 0.5 of the gap centre, at the
        // higher of sill and tail.
        if (!d.Whole && d.Gap > 0f && d.Face != null)
        {
            var gapReach = 0.5f * d.Gap + 0.5f;
            for (var j = 0; j < d.Face.Length; j++)
            {
                var dx = d.BX0 + (j % w + 0.5f) * 0.5f - d.GapX;
                var dz = d.BZ0 + (j / w + 0.5f) * 0.5f - d.GapZ;
                if (d.Face[j] && dx * dx + dz * dz <= gapReach * gapReach)
                    Round(j, pass, Math.Max(d.Sill, d.Tail));
            }
        }
        d.SpillPass = pass;
        d.SpillFrom = from;
    }

    /// <summary>
    /// For each cell, fits the local direction of the line cells within 4 cells in both axes and
    /// returns 0.5 / max(|cos|, |sin|). That is the length along the line covered by one cell step
    /// on the dominant axis: 0.5 when aligned with an axis and about 0.707 at 45°. With one or no
    /// neighbours the moments are 0, atan2 gives 0, and the step is 0.5.
    /// </summary>
    internal static float[] AlongWall(int w, IList<int> cells, ICollection<int> line)
    {
        var step = new float[cells.Count];
        for (var i = 0; i < cells.Count; i++)
        {
            int col = cells[i] % w, row = cells[i] / w;
            var n = 0;
            double sx = 0, sz = 0;
            foreach (var c in line)
                if (Math.Abs(c % w - col) <= 4 && Math.Abs(c / w - row) <= 4)
                {
                    sx += c % w;
                    sz += c / w;
                    n++;
                }
            double xx = 0, xz = 0, zz = 0;
            if (n > 1)
            {
                var mx = sx / n;
                var mz = sz / n;
                foreach (var c in line)
                    if (Math.Abs(c % w - col) <= 4 && Math.Abs(c / w - row) <= 4)
                    {
                        var dx = c % w - mx;
                        var dz = c / w - mz;
                        xx += dx * dx;
                        xz += dx * dz;
                        zz += dz * dz;
                    }
            }
            var angle = 0.5 * Math.Atan2(2.0 * xz, xx - zz);
            step[i] = 0.5f / (float)Math.Max(Math.Abs(Math.Cos(angle)), Math.Abs(Math.Sin(angle)));
        }
        return step;
    }

    /// <summary>
    /// For each cell, finds the straight run of line cells through it, within 4 cells, and returns
    /// 1 / (|cos| + |sin|) of that run's direction: 1 along an axis and about 0.707 at 45°. across
    /// and down count the cell itself plus the line cells in its row and in its column.
    /// </summary>
    internal static float[] AlongSides(int w, int h, bool[] line, IList<int> cells)
    {
        var result = new float[cells.Count];
        var near = new List<(int, int)>();
        var dirs = new List<(int, int)>();
        var on = new List<(int, int)>();
        for (var e = 0; e < cells.Count; e++)
        {
            int col = cells[e] % w, row = cells[e] / w;
            int across = 1, down = 1;
            near.Clear();
            for (var r = Math.Max(0, row - 4); r <= Math.Min(h - 1, row + 4); r++)
                for (var c = Math.Max(0, col - 4); c <= Math.Min(w - 1, col + 4); c++)
                    if ((c != col || r != row) && line[r * w + c])
                    {
                        near.Add((c - col, r - row));
                        if (r == row) across++;
                        if (c == col) down++;
                    }
            var bestCount = 0;
            double bestSpread = 0, nx = 0, nz = 0;
            dirs.Clear();
            foreach (var (dx, dz) in near)
            {
                // Reduces each offset to a primitive direction with a fixed sign, so that (-2, 4)
                // becomes (-1, 2) and then (1, -2). Every offset is non-zero, so g is never 0.
                var g = Gcd(Math.Abs(dx), Math.Abs(dz));
                int ux = dx / g, uz = dz / g;
                if (ux < 0 || ux == 0 && uz < 0) { ux = -ux; uz = -uz; }
                if (dirs.Contains((ux, uz))) continue;
                dirs.Add((ux, uz));
                var len = Math.Sqrt(ux * ux + uz * uz);
                double px = -uz / len, pz = ux / len;
                double spread = 0;
                var count = 1;
                foreach (var (ox, oz) in near)
                {
                    var off = ox * px + oz * pz;
                    // Cells within 0.5 of the line through the origin in that direction count
                    // toward it, and count starts at 1 for the cell itself. The direction with the
                    // most cells wins, and a tie goes to the smaller squared spread.
                    if (Math.Abs(off) <= 0.5) { count++; spread += off * off; }
                }
                if (count > bestCount || count == bestCount && spread < bestSpread)
                {
                    bestCount = count;
                    bestSpread = spread;
                    nx = px;
                    nz = pz;
                }
            }
            // If a plain row or column holds nearly as many cells, the result is taken as
            // axis-aligned. With no neighbours, bestCount is 0, so this case also applies.
            if (Math.Max(across, down) >= bestCount - 1) { result[e] = 1f; continue; }
            on.Clear();
            foreach (var (ox, oz) in near)
                if (Math.Abs(ox * nx + oz * nz) <= 0.5) on.Add((ox, oz));
            if (on.All(q => q.Item1 == on[0].Item1) || on.All(q => q.Item2 == on[0].Item2)) { result[e] = 1f; continue; }
            // The fit includes the cell itself at (0, 0). That is why the mean divides by Count +
            // 1 and the moments start at mx², mx·mz and mz².
            var mx = (double)on.Sum(q => q.Item1) / (on.Count + 1);
            var mz = (double)on.Sum(q => q.Item2) / (on.Count + 1);
            double xx = mx * mx, xz = mx * mz, zz = mz * mz;
            foreach (var (ox, oz) in on)
            {
                var dx = ox - mx;
                var dz = oz - mz;
                xx += dx * dx;
                xz += dx * dz;
                zz += dz * dz;
            }
            var angle = 0.5 * Math.Atan2(2.0 * xz, xx - zz);
            result[e] = (float)(1.0 / (Math.Abs(Math.Cos(angle)) + Math.Abs(Math.Sin(angle))));
        }
        return result;
    }

    /// <summary>
    /// Euclid's algorithm on non-negative inputs; Gcd(a, 0) = a.
    /// </summary>
    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            var t = b;
            b = a % b;
            a = t;
        }
        return a;
    }

    /// <summary>
    /// before maps keys to the dams of the previous pass. ran indexes the old live list and must be
    /// built before live is replaced. Any live dam that is new, replaced or dropped from records is
    /// marked dirty, at its drawn level or at Natural + Cap if it was never drawn.
    /// </summary>
    internal static void Changed(Dictionary<WaterKey, Dam> before)
    {
        var ran = ByKey(live, null);
        foreach (var d in live)
            if (!before.TryGetValue(d.Key, out var was) || !ReferenceEquals(was, d) || !records.Contains(d))
                Dirty(d, float.IsNaN(d.Drawn) ? d.Natural + Cap : d.Drawn);
        var now = HydrologyClock.Now;
        var real = Time.realtimeSinceStartup;
        // Works on a snapshot of records, which also becomes the new live list.
        var next = records.ToArray();
        foreach (var d in next)
        {
            before.TryGetValue(d.Key, out var was);
            if (ReferenceEquals(was, d)) continue;
            d.Drawn = float.NaN;
            // A replaced dam keeps its predecessor's Ticked value; a new one starts at NaN.
            d.Ticked = was != null ? was.Ticked : float.NaN;
            d.PointsFor = null;
            d.FastUntil = real + FastFor;
            // Spills is rebuilt only when the breach inputs differ from the ones it last used.
            if (d.SpillFor != (d.Whole ? -1d : d.BrokenAt) || d.SpillGap != (d.Whole ? 0f : d.Gap) || d.SpillSill != (d.Whole ? 0f : d.Sill))
                Spills(d);
            if (d.Holds)
            {
                var stored = Stored(d, now);
                d.Level = d.Pool.Curve.LevelOf(stored);
                // Naturals and Grounds run only when a local player exists, while the level is
                // always passed on to Pour, GateJets and Outlets.
                if (Player.m_localPlayer != null)
                {
                    Naturals(d, d.Level, real);
                    Grounds(d, real);
                }
                Pour(d, d.Level);
                GateJets(d, d.Level, now);
                Outlets(d, stored, now);
                Dirty(d, d.Level);
            }
            else d.Level = float.NaN;
            ran.TryGetValue(d.Key, out var same);
            d.Spilling = SpillingAfter(d, same, was);
        }
        live = next;
        // Announcements are chosen in this order: new, new wall key, breached, closed again, and
        // finally gate news or a change of State.
        foreach (var d in live)
        {
            before.TryGetValue(d.Key, out var was);
            if (ReferenceEquals(was, d)) continue;
            if (was == null)
                Tell(d, false, (d.Found ? "found standing, taken as long closed: " : "closed: ") + Words(d, now));
            else if (!was.WallOrKey.Equals(d.WallOrKey))
                Tell(d, false, Invariant($"closed again by a new wall (its {Nth(d.Walls)}, key {d.WallOrKey}): its pool (key {d.Key}) holds from where it stood")
                    + (d.Holds ? Invariant($" ({d.Level:0.00})") : "") + "; the server is working out its new wall's crest");
            else if (was.Whole && !d.Whole)
                Tell(d, false, "breached: " + Breach(d) + "; the pool falls through it");
            else if (!was.Whole && d.Whole)
                Tell(d, false, "closed again: the pool fills from where it stood");
            else
            {
                var news = GateNews(was, d, now);
                if (news != null) Tell(d, false, news);
                else if (was.State != d.State) Tell(d, false, Words(d, now));
            }
        }
        // Any earlier key with no record left is announced as gone, using its GoneAs text if there
        // is one. GoneAs is then emptied.
        foreach (var was in before.Values)
            if (!records.Any(d => d.Key.Equals(was.Key)))
                Tell(was, true, GoneAs.TryGetValue(was.Key, out var said) ? said : "gone: no wall of it stands, and its pool has drained");
        GoneAs.Clear();
        TideLevels.Refresh();
    }

    /// <summary>
    /// With no dam under that key in the old live list, a new dam spills if it holds more than
    /// 0.005 above CrestLow, and an existing one keeps its flag. Otherwise it copies the flag of a
    /// different old dam, or keeps its own.
    /// </summary>
    internal static bool SpillingAfter(Dam d, Dam ran, Dam was)
    {
        if (ran == null)
            return was == null ? d.Holds && d.Level > d.CrestLow + 0.005f : was.Spilling;
        return !ReferenceEquals(ran, d) ? ran.Spilling : d.Spilling;
    }

    /// <summary>
    /// Values other than 1 to 3 get a "th" suffix, so 4 gives "4th".
    /// </summary>
    internal static string Nth(int n) => n switch
    {
        1 => "first",
        2 => "second",
        3 => "third",
        _ => Invariant($"{n}th"),
    };

    /// <summary>
    /// Copies the breach, hole, gate and wall identity fields only; Whole, State and Pool are left
    /// unchanged.
    /// </summary>
    internal static void SameWall(Dam from, Dam to)
    {
        to.BrokenAt = from.BrokenAt;
        to.Gap = from.Gap;
        to.Sill = from.Sill;
        to.GapX = from.GapX;
        to.GapZ = from.GapZ;
        to.HoleWidth = from.HoleWidth;
        to.HoleSill = from.HoleSill;
        to.HoleSoffit = from.HoleSoffit;
        to.HoleX = from.HoleX;
        to.HoleZ = from.HoleZ;
        to.Gates = from.Gates;
        to.WallKey = from.WallKey;
        to.Walls = from.Walls;
        to.WallSince = from.WallSince;
    }

    /// <summary>
    /// Describes the gap, the hole or both. When neither has a positive width, it falls back to gap
    /// text without a position.
    /// </summary>
    internal static string Breach(Dam d)
    {
        var gap = d.Gap > 0f ? Invariant($"a {d.Gap:0.0} m gap at ({d.GapX:0}, {d.GapZ:0}), its sill at {d.Sill:0.00}") : null;
        var hole = d.HoleWidth > 0f ? Invariant($"a hole {d.HoleWidth:0.0} m wide at ({d.HoleX:0}, {d.HoleZ:0}) from {d.HoleSill:0.00} up to the wall still standing over it at {d.HoleSoffit:0.00}") : null;
        if (gap != null && hole != null) return gap + " and " + hole;
        return gap ?? hole ?? Invariant($"a {d.Gap:0.0} m gap, its sill at {d.Sill:0.00}");
    }
}
