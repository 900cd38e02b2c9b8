/*
 * Runs one server-side water exchange between the kept pools that share a piece of ground, and
 * decides whether that water moves, stays put, or is left alone. Exchange hashes the pools' ground
 * and returns early when nothing has changed. Otherwise Sides floods outward from each pool's seed
 * cells to split the ground between the pools and find the seams that join them. Plan then steps a
 * weir-flow model across those seams, producing a sampled volume course for each side. When no
 * course is needed, Still merges the pools whose water already joins over a seam into single held
 * bodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo;

internal static partial class KeptPoolsServer
{
    /// One exchange on the server. `split[self]` is what each reserved pool paid into the
    /// recorded surface this turn.
    internal static Joint Exchange(Laid at, List<int> cells, List<KeptPools.Pool> pools,
        List<List<int>> insides, List<int> selves, float[] split, double clock, float sea, float speed)
    {
        Patch g = at.G;
        var inPiece = new HashSet<int>(cells);
        // Each pool's inside cells are cut down to those in this piece, so a pool that reaches
        // beyond the piece is only solved over its share here.
        var inside = insides.Select(x => x.Where(inPiece.Contains).ToList()).ToList();
        var joint = new Joint();
        uint across = Across(g, pools);

        // The exchange is skipped only when the ground hash matches the one every pool already
        // carries and every pool holds the same volume; with no pools, Distinct yields zero
        // values, so this branch is not taken.
        if (pools.All(p => p.Across == across) && pools.Select(p => (double)p.V).Distinct().Count() == 1)
        {
            joint.What = Passes.Left;
            return joint;
        }

        // A pool that is not lifted gets an infinite level, which Blocked in Sides then treats as
        // covering all of its ground outside the piece.
        float[] levels = pools.Select(p => p.Lifted ? LevelOf(p, clock) : float.PositiveInfinity).ToArray();
        float top = float.NegativeInfinity;
        for (int i = 0; i < pools.Count; i++)
            top = Math.Max(top, float.IsInfinity(levels[i]) ? (inside[i].Select(c => g.Ground[c]).DefaultIfEmpty(float.NegativeInfinity).Max()) : levels[i]);

        joint.Sides = Sides(at, cells, pools, inside, selves, levels, top,
            out joint.Links, out joint.Rim, out joint.Label, out joint.M, out joint.Cut);

        foreach (var s in joint.Sides)
        {
            var o = s.P;
            float after;
            // Storing and exchanging pools take their volume from KeptPools.WaterAt and record it
            // in Before; other pools read it from their new curve at their current level, so their
            // Before is left unset.
            if (o.Stores || o.Exchanges)
                after = s.Before = KeptPools.WaterAt(o, clock);
            else
            {
                after = s.Curve.VolumeOf(LevelOf(o, clock));
                if (o.State != KeptPools.Phase.Placing) s.Came = after;
            }
            // The amount paid away is clamped into [0, after], so a negative or oversized split
            // entry can never drive V below zero. For example, after 3 and split 5 gives Went 3
            // and V 0.
            s.Went = Math.Min(Math.Max(split[s.Self], 0f), after);
            s.V = after - s.Went;
        }

        int n = joint.Sides.Count;
        var course = Plan(joint.Sides.Select(x => x.Curve).ToArray(), joint.Sides.Select(x => x.V).ToArray(),
            joint.Links, speed, out float every);
        // A null course means Plan found the sides already settled, so no record is moving this
        // turn.
        if (course == null)
        {
            joint.What = Passes.Nothing;
            Still(at, joint, clock, sea);
            return joint;
        }

        joint.What = Passes.Course;
        joint.Records = new KeptPools.Pool[n];
        // Each course entry after the first is one sample of `every` time units, so a 9-sample
        // course sampled every 0.25 ends 2 units after clock.
        joint.Ends = clock + (course[0].Length - 1) * (double)every;
        for (int i = 0; i < n; i++)
        {
            var s = joint.Sides[i];
            // A side's gap is taken from its lowest-sill link; a side with no link keeps a null
            // slot in Records.
            var each = joint.Links.Where(e => e.A == i || e.B == i).OrderBy(e => e.Sill).ToArray();
            if (each.Length == 0) continue;

            var k = s.P.Copy();
            k.State = KeptPools.Phase.Moving;
            k.Curve = s.Curve;
            k.Ground = s.Hash;
            // Only ways with positive width are kept, and each one gets a fresh flow table built
            // from the side's new curve.
            k.Ways = s.P.Ways.Where(o => o.E.Width > 0).ToArray();
            for (int x = 0; x < k.Ways.Length; x++) k.Ways[x].Flow = Table(s.Curve, k.Ways[x].E, k.Ways[x].Tail);
            k.Ago = new float[0];
            k.Was = new float[0];
            KeptPools.Rig(k);
            k.Course = course[i];
            k.Every = every;
            k.Across = across;
            k.V = course[i][0];
            k.T = clock;
            k.Speed = speed;
            k.Level = s.Curve.LevelOf(k.V);
            k.Target = s.Curve.LevelOf(course[i][course[i].Length - 1]);
            k.Share = 1f;
            k.From = Math.Abs(k.Level - k.Target);
            // Usual is the highest level the course ever reaches, so the shaped region below
            // covers the pool's widest extent during the move.
            k.Usual = course[i].Max(v => s.Curve.LevelOf(v));
            k.Sill = each[0].Sill;
            k.Gap = each[0].Width;
            k.GapX = each[0].X;
            k.GapZ = each[0].Z;
            // The throughput area is floored at 0.25, so an empty or very small pool still has a
            // nonzero area.
            k.Through = Math.Max(s.Curve.AreaOf(k.V), 0.25f);
            k.Rim = s.Rim;
            k.Capped = k.Over = k.Dammed = false;
            k.Path = null;
            k.At = clock;
            // The reach starts from the seeds and adds every solved cell whose flood level lies
            // below Usual, skipping seeds so none is listed twice.
            var reach = new List<int>(s.Seeds);
            var had = new HashSet<int>(s.Seeds);
            for (int c = 0; c < s.E.Length; c++)
                if (s.E[c] < k.Usual && !had.Contains(c)) reach.Add(c);
            Place(k, g, s.RimCell, s.RimCell >= 0 ? at.Mouth[s.RimCell] : -1, at.CrestAt);
            Shape(k, g, reach, null);
            Brim(k, g);
            joint.Records[i] = k;
            // Only sides whose Before was recorded, that is storing or exchanging pools, are
            // tallied against their own pool.
            if (!float.IsNaN(s.Before)) Tally(s.P, k.V, s.Before, s.Came, s.Went, out _);
        }
        // One extra tally charges the largest-area side's pool with the totals at the start and
        // end of the whole course.
        Tally(joint.Sides.OrderByDescending(s => s.Curve.AreaOf(s.P.V)).First().P,
            (float)course.Sum(v => (double)v[0]), (float)course.Sum(v => (double)v[v.Length - 1]), 0f, 0f, out _);
        return joint;
    }

    /// Nothing to move this turn: every one keeps what it had, and joined ones are
    /// merged into one held body.
    private static void Still(Laid at, Joint j, double clock, float sea)
    {
        Patch g = at.G;
        int n = j.Sides.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        // Two sides are joined when even the lower of their two levels stands more than Together
        // above the seam's sill.
        foreach (var e in j.Links)
            if (Math.Min(j.Sides[e.A].Curve.LevelOf(j.Sides[e.A].V), j.Sides[e.B].Curve.LevelOf(j.Sides[e.B].V)) > e.Sill + Together)
                parent[R(e.A)] = R(e.B);

        // Grouping by root puts every side in exactly one group, and each group becomes at most
        // one merged body in Ones.
        j.Groups = Enumerable.Range(0, n).GroupBy(R).Select(grp => grp.ToList()).ToList();
        j.Ones = new KeptPools.Pool[j.Groups.Count];
        for (int gr = 0; gr < j.Groups.Count; gr++)
        {
            var members = j.Groups[gr];
            if (members.Count < 2) continue; // a lone one is the turn it came from

            // One foundation over the whole joined area, and one level on it.
            var joined = new HashSet<int>(members);
            var part = new float[j.Label.Length];
            float low = float.PositiveInfinity;
            for (int c = 0; c < part.Length; c++)
            {
                // A cell belongs to the merged foundation when its flood label is one of the
                // group's sides and its flood level lies below the solving depth cut.
                part[c] = j.Label[c] >= 0 && joined.Contains(j.Label[c]) && j.M[c] < j.Cut ? j.M[c] : float.PositiveInfinity;
                if (!float.IsInfinity(part[c])) low = Math.Min(low, g.Ground[c]);
            }

            // The merged body starts as a copy of the member with the largest area, so it carries
            // that pool's other settings.
            var first = members.Select(i => j.Sides[i]).OrderByDescending(s => s.P.Area).First().P;
            var o = first.Copy();
            o.Curve = StorageCurve.Of(part, g.Ground, 0.25f, low, 0.05f, Rows(low, j.Cut));
            o.Ground = Identity(g, part, j.Rim);

            float mass = members.Sum(i => j.Sides[i].V);
            // The summed volume sets the level; if Cap holds it at the sea, the volume is trimmed
            // to what the curve holds at that capped level.
            o.Level = Cap(o.Curve.LevelOf(mass), sea, out o.Capped);
            o.V = o.Capped ? Math.Min(mass, o.Curve.VolumeOf(o.Level)) : mass;
            o.T = clock;
            o.Speed = (float)WaterNet.ModelSpeed;
            o.State = KeptPools.Phase.Held;
            o.Course = null;
            o.Every = 0f;
            o.Target = float.NaN;
            o.Over = o.Dammed = false;
            o.Path = null;
            o.Usual = o.Level;
            o.At = clock;
            o.Rim = j.Rim;
            o.Ways = KeptPools.NoWays;
            o.Ago = new float[0];
            o.Was = new float[0];
            KeptPools.Rig(o);

            var held = new List<int>();
            // Held cells are those whose flood level lies below the merged level; if none do, the
            // members' seeds stand in, so Ends always gets a non-empty list.
            for (int c = 0; c < part.Length; c++) if (part[c] < o.Level) held.Add(c);
            if (held.Count == 0) held.AddRange(members.SelectMany(i => j.Sides[i].Seeds));
            Ends(g, held, at.M, out int rim, out _);
            Place(o, g, rim, rim >= 0 ? at.Mouth[rim] : -1, at.CrestAt);
            Shape(o, g, held, null);
            Brim(o, g);
            j.Ones[gr] = o;
        }
        // The root lookup halves the path as it climbs, pointing each visited node at its
        // grandparent to keep later lookups short.
        int R(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
    }

    /// A hash over the cells inside the pools, by position and ground height.
    private static uint Across(Patch g, List<KeptPools.Pool> pools)
    {
        uint drift = 0;
        foreach (var o in pools)
            foreach (int c in InsideOf(o, g))
            {
                // Each cell is hashed separately with a byte-wise xor-then-multiply mix over the
                // little-endian bytes of its half-unit grid position and its ground height in
                // hundredths.
                uint x = 2166136261u;
                foreach (int v in new[] {
                    (int)Math.Floor(g.X(c) / 0.5f), (int)Math.Floor(g.Z(c) / 0.5f),
                    Mathf.RoundToInt(g.Ground[c] * 100f) })
                    for (int k = 0; k < 4; k++) x = (x ^ (uint)((v >> 8 * k) & 0xff)) * 16777619u;
                // Per-cell hashes are added with wrapping uint arithmetic, so the result does not
                // depend on the order of pools or cells, but a cell listed by two pools counts
                // twice.
                drift += x;
            }
        return drift;
    }

    /// How many rows the curve keeps for a foundation at `bed` cut at `cut`.
    private static int Rows(float bed, float cut) => Mathf.Clamp(
        Mathf.CeilToInt((Math.Min(cut, bed + Deep) - bed) / 0.05f) + 1, 2, 200);

    internal static List<Side> Sides(Laid at, List<int> piece, List<KeptPools.Pool> pools,
        List<List<int>> seeds, List<int> selves, float[] levels, float top,
        out Link[] links, out float rim, out int[] label, out float[] m, out float cut)
    {
        // Sides labels every reachable cell with the pool whose seed reaches it at the lowest
        // spill level. It then builds each pool's storage curve over its labelled cells and
        // records the seams between labels as links.
        Patch g = at.G;
        var inPiece = new HashSet<int>(piece);
        int n = g.W * g.H, w = g.W;
        Ends(g, piece, at.M, out int rimCell, out _);
        float rimAt = rimCell >= 0 ? at.M[rimCell] : float.PositiveInfinity;
        // A cell is shut if it is already reached, dammed, or beyond the piece's rim; an unowned
        // cell is open otherwise.
        bool Blocked(int cz)
        {
            if (at.Reach[cz] > float.NegativeInfinity || (at.Dam != null && at.Dam[cz] != 0) || Beyond(g, at.M, rimAt, cz))
                return true;
            if (at.Own[cz] < 0) return false;
            int db = selves.IndexOf(at.Own[cz]);
            // A cell owned by a pool outside this exchange is always shut; one owned by a
            // participant is shut only outside the piece and below that pool's level.
            return db < 0 || !inPiece.Contains(cz) && g.Ground[cz] < levels[db];
        }
        rim = rimAt;

        // The seam: one flood over ground, everything shut and everything taken held back.
        label = new int[n]; m = new float[n];
        for (int v = 0; v < n; v++) { label[v] = -1; m[v] = float.PositiveInfinity; }
        // The heap holds lazy entries: a cell may be pushed several times, and only the entry
        // matching its current best level is expanded.
        var h = new MinHeap(1024);
        float rim2 = float.PositiveInfinity;
        // If two pools seed the same cell, the later pool's label wins.
        for (int k = 0; k < pools.Count; k++)
            foreach (int cz in seeds[k])
            {
                label[cz] = k; m[cz] = g.Ground[cz]; rim2 = Math.Min(rim2, g.Ground[cz]);
                h.Push(m[cz], cz);
            }
        while (h.Count > 0)
        {
            int v = h.Pop(out float k0);
            if (k0 > m[v]) continue;
            int ix = v % w, iz = v / w;
            for (int e = 0; e < 4; e++)
            {
                int jx = ix + (e == 0 ? -1 : e == 1 ? 1 : 0), jz = iz + (e == 2 ? -1 : e == 3 ? 1 : 0);
                if (jx < 0 || jz < 0 || jx >= w || jz >= g.H) continue;
                int u = jz * w + jx;
                if (Blocked(u)) continue;
                // A cell's flood level is the highest ground on the best path to it, so m is the
                // water level at which the winning seed would spill into that cell.
                float lvl = Math.Max(k0, g.Ground[u]);
                if (lvl >= m[u]) continue;
                m[u] = lvl; label[u] = label[v]; h.Push(lvl, u);
            }
        }

        // The depth each one is solved over.
        cut = Math.Min(top + 2f, rim2 + Deep);
        // cut, the solving depth, is the lower of two bounds: 2 above the highest pool level or
        // ground, and Deep above the lowest seed ground.
        var sides = new List<Side>();
        for (int k = 0; k < pools.Count; k++)
        {
            var part = new float[n]; float lowest = float.PositiveInfinity;
            for (int c = 0; c < n; c++)
            {
                part[c] = label[c] == k && m[c] < cut ? m[c] : float.PositiveInfinity;
                if (!float.IsInfinity(part[c])) lowest = Math.Min(lowest, g.Ground[c]);
            }
            var s = new Side { P = pools[k], Self = selves[k], Seeds = seeds[k], E = part, Hash = Identity(g, part, rim) };
            // Rows sizes the curve at 0.05 steps, clamped to 2..200. For example, a foundation at
            // 1.00 with cut 1.12 gives ceil(2.4)+1 = 4 rows, if Deep is not smaller.
            s.Curve = StorageCurve.Of(part, g.Ground, 0.25f, lowest, 0.05f, Rows(lowest, cut));
            // A side with no seeds has no rim cell, so its Rim is infinite.
            if (seeds[k].Count > 0) Ends(g, seeds[k], at.M, out s.RimCell, out _);
            else s.RimCell = -1;
            s.Rim = s.RimCell >= 0 ? at.M[s.RimCell] : float.PositiveInfinity;
            sides.Add(s);
        }

        // Every seam between two of them.
        var found = new Dictionary<int, (Link e, List<float>)>();
        // Only right and down neighbours are checked, so each pair of adjacent cells is seen once.
        for (int c = 0; c < n; c++)
        {
            if (label[c] < 0 || m[c] >= cut) continue; // only land a pool is solved over can take its water away
            int ix = c % w, iz = c / w;
            foreach (int o in new[] { ix + 1 < w ? c + 1 : -1, iz + 1 < g.H ? c + w : -1 })
            {
                if (o < 0 || label[o] < 0 || label[o] == label[c] || m[o] >= cut) continue;
                // The key orders the pair low-then-high, so both directions of a seam fold into
                // one link.
                int lo = Math.Min(label[c], label[o]), hi = Math.Max(label[c], label[o]), key = lo * pools.Count + hi;
                float sill = Math.Max(m[c], m[o]);
                // The tuple is a value copy, which is why it is stored back into the dictionary
                // after each change.
                if (!found.TryGetValue(key, out var a)) a = (new Link { A = lo, B = hi, Sill = float.PositiveInfinity }, new List<float>());
                a.Item2.Add(sill);
                if (sill < a.e.Sill) { a.e.Sill = sill; a.e.X = 0.5f * (g.X(c) + g.X(o)); a.e.Z = 0.5f * (g.Z(c) + g.Z(o)); }
                found[key] = a;
            }
        }
        links = found.OrderBy(kv => kv.Key).Select(kv =>
        {
            var link = kv.Value.e;
            // Width counts the seam edges whose sill lies within 0.05 of the lowest one, at half a
            // unit per edge. For example, sills 1.00, 1.03 and 1.20 give two edges and width 1.0.
            link.Width = Math.Max(1, kv.Value.Item2.Count(s => s <= link.Sill + 0.05f)) * 0.5f;
            return link;
        }).ToArray();
        return sides;
    }

    /// Advance the level solution by the flow model until it settles or grows too long.
    internal static float[][] Plan(StorageCurve[] t, float[] v0, Link[] links, float speed, out float every)
    {
        int n = t.Length;
        every = 0.25f;
        var v = new double[n];
        for (int i = 0; i < n; i++) v[i] = v0[i];
        var shut = new int[n];
        // count is the largest number of links on any one side; each link's transfer is divided by
        // it so several links draining one side cannot overdraw it in a single substep.
        foreach (var e in links) { shut[e.A]++; shut[e.B]++; }
        int count = Math.Max(1, shut.Length != 0 ? shut.Max() : 1);
        // Each recorded step spans 0.25 time units, split into CourseSub substeps scaled by speed.
        double tick = 0.25 * speed / CourseSub;

        // Already settled volumes produce no course, so Exchange falls back to Still.
        if (Calmly(t, v, links, speed)) return null;

        var clock = new List<double[]> { (double[])v.Clone() };
        var delta = new double[n];
        int stride = 1;
        bool spread = false;
        while (true)
        {
            for (int sub = 0; sub < CourseSub; sub++)
            {
                Array.Clear(delta, 0, n);
                foreach (var e in links)
                {
                    float la = t[e.A].LevelOf((float)v[e.A]), lb = t[e.B].LevelOf((float)v[e.B]);
                    // The side with the higher level gives water; on a tie, side A is treated as
                    // upstream.
                    int up = la >= lb ? e.A : e.B, down = up == e.A ? e.B : e.A;
                    float up_level = Math.Max(la, lb), low_level = Math.Min(la, lb);
                    float q = Element.Weir(up_level, low_level, e.Sill, e.Width);
                    if (q <= 0f) continue;
                    // The giver can only lose the water above the higher of the receiver's level
                    // and the sill.
                    double aboveIt = v[up] - t[up].VolumeOf(Math.Max(low_level, e.Sill));
                    // If the receiver is still below the sill, it can take any amount; otherwise
                    // it can take only up to the giver's level.
                    double room = low_level > e.Sill ? t[down].VolumeOf(up_level) - v[down] : double.PositiveInfinity;
                    // The weir flow for the substep is capped at half the equalising amount,
                    // divided by count, which damps overshoot between the two sides.
                    double m = Math.Min(q * tick, 0.5 * Math.Max(0d, Math.Min(aboveIt, room)) / count);
                    delta[up] -= m; delta[down] += m;
                }
                // Deltas from all links are applied together, so the order of the links does not
                // change the result, and volumes are floored at zero.
                for (int i = 0; i < n; i++) v[i] = Math.Max(0d, v[i] + delta[i]);
            }
            clock.Add((double[])v.Clone());
            // Once the course settles or grows past CourseSteps, sampling is fixed, but stepping
            // goes on until the step count divides evenly by stride, so the last state is kept.
            spread |= clock.Count > CourseSteps || Calmly(t, v, links, speed);
            if (spread)
            {
                // stride keeps at most 512 samples. For example, 1201 snapshots give stride
                // ceil(1200/511) = 3 and 401 kept samples, with every = 0.75.
                stride = (int)Math.Ceiling((clock.Count - 1) / 511d);
                if ((clock.Count - 1) % stride == 0) break;
            }
        }

        every = (float)(0.25 * stride);
        int kept = (clock.Count - 1) / stride + 1;
        var result = new float[n][];
        for (int i = 0; i < n; i++)
        {
            result[i] = new float[kept];
            for (int r = 0; r < kept; r++) result[i][r] = (float)clock[r * stride][i];
        }
        return result;
    }

    /// The level solution has stopped: no joined seam would move any surplus worth counting.
    private static bool Calmly(StorageCurve[] t, double[] v, Link[] links, float speed)
    {
        var net = new double[t.Length];
        foreach (var e in links)
        {
            float la = t[e.A].LevelOf((float)v[e.A]), lb = t[e.B].LevelOf((float)v[e.B]);
            // A seam whose water stands above the sill on both sides, with levels within Level of
            // each other, counts as joined and still.
            if (Math.Min(la, lb) > e.Sill && Math.Abs(la - lb) <= Level) continue;
            // q is signed: it is positive when water runs from A to B.
            float q = la >= lb ? Element.Weir(la, lb, e.Sill, e.Width) : -Element.Weir(lb, la, e.Sill, e.Width);
            net[e.A] -= q; net[e.B] += q;
        }
        // Settling holds only if every side's net flow, scaled by speed and SettleFor, is within
        // Settle times its area, floored at 0.25.
        for (int i = 0; i < t.Length; i++)
            if (Math.Abs(net[i]) * Math.Max(speed, 1f) * SettleFor
                > Settle * Math.Max(t[i].AreaOf((float)v[i]), 0.25f)) return false;
        return true;
    }

    /// The course, as a record can mark the pool's own term done.
    internal static KeptPools.Pool Finished(KeptPools.Pool r, double clock)
    {
        var o = r.Copy();
        o.State = KeptPools.Phase.Held;
        // The final course entry becomes the held volume, and the level is read back from the
        // curve.
        o.V = r.Course[r.Course.Length - 1];
        o.T = clock;
        o.Level = o.Curve.LevelOf(o.V);
        o.Course = null;
        o.Every = 0f;
        o.Target = float.NaN;
        o.Over = false;
        o.Path = null;
        o.At = clock;
        o.Usual = o.Level;
        KeptPools.Rig(o);
        return o;
    }

    /// The hold on one pool: replaced, sealed, or placed again where it stands.
    private static void HoldHere(Laid at, List<int> cells, KeptPools.Pool r, List<int> inside, int self, float split, double clock, float sea, Side side = null)
    {
        var mine = new HashSet<int>(cells);
        // Only the pool's inside cells that fall in this piece are passed to Hold.
        var piece = inside.Where(mine.Contains).ToList();
        var o = Hold(r, at, cells, piece, self, clock, sea, split, out bool seal, out float first, out float level, out string why, side);

        // A sealed hold removes the pool; a returned body replaces it; otherwise the pool is
        // placed again at its own rim cell.
        if (seal)
        {
            Replace(r, null, why, 0f, 0f);
            return;
        }
        if (o != null)
        {
            Replace(r, o, why, first, level);
            return;
        }

        int rimCell, low;
        // When the pool has no inside cells in the piece, the whole piece is used to find the rim
        // cell.
        Ends(at.G, piece.Count > 0 ? piece : cells, at.M, out rimCell, out low);
        Place(r, at.G, rimCell, rimCell >= 0 ? at.Mouth[rimCell] : -1, at.CrestAt);
    }

    /// Edge-connected regions of the cells the predicate accepts, largest first.
    private static List<List<int>> Pieces(Patch g, Func<int, bool> passes)
    {
        int w = g.W, h = g.H, n = w * h;
        var seen = new bool[n];
        var q = new Queue<int>();
        var found = new List<List<int>>();
        // Each start cell that passes and is not yet seen opens a new region, which a
        // breadth-first search grows over the four edge neighbours.
        for (int s = 0; s < n; s++)
        {
            if (seen[s] || !passes(s)) continue;
            var got = new List<int>();
            seen[s] = true; q.Enqueue(s);
            while (q.Count > 0)
            {
                int c = q.Dequeue(); int cx = c % w, cy = c / w; got.Add(c);
                for (int d = 0; d < 4; d++)
                {
                    int nx = cx + (d == 0 ? -1 : d == 1 ? 1 : 0), ny = cy + (d == 2 ? -1 : d == 3 ? 1 : 0);
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                    int nc = ny * w + nx;
                    if (seen[nc] || !passes(nc)) continue;
                    seen[nc] = true; q.Enqueue(nc);
                }
            }
            found.Add(got);
        }
        // List.Sort is not stable, so regions of equal size may come out in any order.
        found.Sort((a, b) => b.Count.CompareTo(a.Count));
        return found;
    }

    /// Cells reachable from the patch's border through open cells.
    private static bool[] Lie(Patch g)
    {
        int w = g.W, h = g.H, n = w * h;
        var connected = new bool[n];
        var queue = new Queue<int>();
        // A cell is open when its ground is finite, its sea value is within 0.005 of
        // WaterNet.OpenSea, and it carries no hazard.
        bool Open(int c) => !float.IsInfinity(g.Ground[c])
            && Math.Abs(g.Sea[c] - WaterNet.OpenSea) <= 0.005f
            && (g.Hazard == null || g.Hazard[c] == 0);

        // Every open border cell seeds the search, so open cells connected to any edge of the
        // patch are marked.
        for (int s = 0; s < n; s++)
        {
            int sx = s % w, sz = s / w;
            if (!((sx == 0 || sz == 0 || sx == w - 1 || sz == h - 1) && Open(s))) continue;
            connected[s] = true; queue.Enqueue(s);
        }
        while (queue.Count > 0)
        {
            int c = queue.Dequeue(); int cx = c % w, cz = c / w;
            for (int d = 0; d < 4; d++)
            {
                int x = cx + (d == 0 ? -1 : d == 1 ? 1 : 0), z = cz + (d == 2 ? -1 : d == 3 ? 1 : 0);
                if (x < 0 || z < 0 || x >= w || z >= h) continue;
                int o = z * w + x;
                if (connected[o] || !Open(o)) continue;
                connected[o] = true; queue.Enqueue(o);
            }
        }
        return connected;
    }

    /// The lowest-ground cell of the piece, and the cell with the lowest finite rim value.
    private static void Ends(Patch g, List<int> cells, float[] m, out int rimCell, out int low)
    {
        // cells must be non-empty, since cells[0] is read; rimCell stays -1 when every rim value
        // is infinite.
        rimCell = -1; low = cells[0];
        foreach (int c in cells)
        {
            // Strict comparisons keep the first cell on ties for both the rim cell and the lowest
            // cell.
            if (!float.IsInfinity(m[c]) && (rimCell < 0 || m[c] < m[rimCell])) rimCell = c;
            if (g.Ground[c] < g.Ground[low]) low = c;
        }
    }
}
