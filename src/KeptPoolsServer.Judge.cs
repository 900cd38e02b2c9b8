/*
 * Judges one patch of half-metre ground cells where digging happened near water, and returns a
 * one-line summary of what it found. Judge takes the kept pools that overlap the patch and sorts
 * out which water the outside no longer reaches. It then either keeps each pool, merges pools
 * joined by digging, lets a pool go, or takes on newly cut-off water and ground dug from a dam's
 * pool as new kept pools. New pools are added to KeptPools.Records and their keys to judged.
 * Qualifies gates new cut-off pieces, and MergeHere hands pools sharing one piece to Exchange,
 * then HoldHere or Replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.FormattableString;

namespace Dalvavo;

internal static partial class KeptPoolsServer
{
    private static string Judge(Patch g, double clock, float sea, List<DoorPiece> doors)
    {
        // kept is the live record list, so pools added further down count against the cap of 64
        // within this same call. The overlap test below uses strict inequalities, so a pool whose
        // patch only touches this one's edge is left out.
        var kept = KeptPools.Records;
        int w = g.W, h = g.H;
        // All ours whose patch is any part of this one
        var among = kept.Where(r => r.Cells.MaxX > g.X0 && r.Cells.X0 < g.MaxX && r.Cells.MaxZ > g.Z0 && r.Cells.Z0 < g.MaxZ).ToList();
        var gates = Doors(g, among, doors);
        Known(g, among, clock, out var whole, out var ground, out var keep, out var own, out var insides);
        var dam = DamMask(g);
        // Analyse fills the per-cell arrays used from here on. A reach of negative infinity marks
        // a cell the outside water doesn't reach, and origin, crestAt and mouth map cells to other
        // cell indices, or to -1 where crestAt and mouth have none.
        Analyse(g, ground, own, dam, out var natural, out var reach, out var origin, out var m, out var crestAt, out var mouth);
        var laid = new Laid
        {
            G = g,
            Reach = reach,
            M = m,
            Origin = origin,
            CrestAt = crestAt,
            Mouth = mouth,
            Own = own,
            Natural = natural,
            Dam = dam,
            Doors = gates
        };
        // seen builds up across calls; once past 200,000 entries it is emptied outright rather
        // than trimmed, and the status line is written only the first time.
        See(g, reach, seen);
        if(seen.Count > 200000)
        {
            seen.Clear();
            if(!saidSeen)
            {
                saidSeen = true;
                Status.Write("pools: the water seen joined grew past 200,000 tiles of 8 m and was forgotten (said once)");
            }
        }

        // Picks the candidate cells for pools: not dam ground, out of the outside water's reach,
        // and lying below the higher of the outside level and the kept level there.
        var pools = Pieces(g, c => dam[c] == 0 && reach[c] == float.NegativeInfinity
            && g.Ground[c] < Math.Max(g.Outside[c], keep[c]));
        // counts[i] maps each kept pool (by its index in among) to how many of piece i's cells it
        // owns. best[area] is the piece chosen for that pool, or -1.
        Holders(pools, own, among.Count, out var counts, out var best, out var seeds);

        for(int area = 0; area < among.Count; area++)
        {
            // A pool's best piece is dropped when GoesWith rejects it, given its seeds and how
            // many of its inside cells the water still reaches. The pool then has no piece and is
            // judged in the unmet loop further down.
            if(best[area] >= 0 && !GoesWith(among[area], seeds[area], insides[area].Count(c => reach[c] > float.NegativeInfinity))) best[area] = -1;
        }

        var met = new bool[among.Count];
        var courses = new List<(List<int> Cells, KeptPools.Pool From, float Room)>();
        int joinedThis = 0;
        var dbed = new float[among.Count];
        var droom = new float[pools.Count];
        // First pass over the pieces: a piece that whole pools own, but that none of them claims
        // as best, gives its room to the pool owning most of it. This must run before the second
        // pass, because HoldHere and MergeHere read dbed there.
        for(int i = 0; i < pools.Count; i++)
        {
            if(counts[i].Count != 0 && !counts[i].Keys.Any(j => !whole[j] || best[j] == i))
            {
                // The largest count wins, and ties go to the lowest index, so the choice stays the
                // same between calls.
                var into = counts[i].OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
                if(among[into].Stores || among[into].Exchanges)
                {
                    Ends(g, pools[i], m, out var there, out _);
                    // The room is filled up to the lower of the pool's level and the piece's rim
                    // height; with no rim cell (there < 0) only the pool's level limits it.
                    float save = Math.Min(LevelOf(among[into], clock), there >= 0 ? m[there] : float.PositiveInfinity);
                    droom[i] = Room(g, pools[i], save);
                    dbed[into] += droom[i];
                }
            }
        }
        for(int i = 0; i < pools.Count; i++)
        {
            var cells = pools[i];
            // A piece touching any pool not wholly inside the patch isn't judged here; its pools
            // are marked met only so the unmet loop skips them.
            if(counts[i].Keys.Any(j => !whole[j]))
            {
                foreach(int area in counts[i].Keys)
                    met[area] = true;
                continue;
            }
            var areas = counts[i].Keys.Where(area => best[area] == i).OrderBy(area => area).ToList();
            if(areas.Count == 0)
            {
                // An unclaimed piece becomes a course, a possible new pool. Its source is the pool
                // owning most of it, and its room is NaN unless that source stores or exchanges.
                var pool = counts[i].Count <= 0 ? null : among[counts[i].OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key];
                courses.Add((cells, pool, pool != null && (pool.Stores || pool.Exchanges) ? droom[i] : float.NaN));
                continue;
            }
            foreach(var area in areas)
            {
                met[area] = true;
                judged.Add(among[area].Key);
            }
            if(cells.Any(c => Cofferdams.InEnclosure(g.X(c), g.Z(c))))
            {
                foreach(var area in areas)
                {
                    Replace(among[area], null, "walled in by built pieces: a cofferdam's now");
                }

                continue;
            }
            // Two or more pools whose best piece is the same one have been joined by digging;
            // joinedThis counts only the calls where MergeHere reports a merge.
            if(areas.Count >= 2)
            {
                if(MergeHere(laid, cells, areas.Select(i => among[i]).ToList(), areas.Select(i => insides[i]).ToList(), areas, dbed, clock, sea)) joinedThis++;
            }
            else HoldHere(laid, cells, among[areas[0]], insides[areas[0]], areas[0], dbed[areas[0]], clock, sea);
        }

        // Whole pools left unmet have no piece of their own, so their inside cells are judged
        // against the reach directly.
        for(int k = 0; k < among.Count; k++)
        {
            if(whole[k] && !met[k])
            {
                var pool = among[k];
                judged.Add(pool.Key);
                var cells = insides[k];
                if(cells.Count == 0) continue;
                if(cells.Any(c => Cofferdams.InEnclosure(g.X(c), g.Z(c))))
                {
                    Replace(pool, null, "walled in where its rim was dug through: a cofferdam's now");
                    continue;
                }
                int t = -1;
                int d = -1;
                int shallowIn = cells[0];
                // t is the inside cell with the highest reach (the first on ties), d the cell with
                // the lowest m, and shallowIn the cell with the lowest ground.
                foreach(int c in cells)
                {
                    if(reach[c] > float.NegativeInfinity && (t < 0 || reach[c] > reach[t])) t = c;
                    if(d < 0 || m[c] < m[d]) d = c;
                    if(g.Ground[c] < g.Ground[shallowIn]) shallowIn = c;
                }
                if(t < 0)
                {
                    // With no reach inside, the reason is chosen in order: ground at the bed more
                    // than 0.05 above the recorded bed means filled in; otherwise all-dam cells
                    // mean the dam took it; otherwise the water fell away.
                    int at = g.CellAt(pool.BedX, pool.BedZ);
                    Replace(pool, null, at >= 0 && g.Ground[at] > pool.Bed + 0.05f
                        ? "filled in: no water stands in it now"
                        : cells.All(c => dam[c] != 0)
                            ? "a dam stands within 4 m of it now: the dam's ground, never a kept pool's; let go"
                            : "no water stands in it any more: the water round it fell away from it");
                    continue;
                }
                int mouthCell = origin[t];
                float floor = Raise(g, mouthCell);
                bool held = DamKnown(g.X(mouthCell), g.Z(mouthCell));
                int d2 = 0; // How much of its ring the water reaches, in half metres
                var ring = pool.Cells;
                // Counts the pool's ring cells that the water reaches. Each ring cell is sampled
                // at its centre, e.g. col 0, row 0 at (X0 + 0.25, Z0 + 0.25), and the count is
                // halved into metres when passed on: 12 cells become 6.
                for(int row = 0; row < ring.H; row++)
                {
                    for(int col = 0; col < ring.W; col++)
                    {
                        if(!ring.Ring[row * ring.W + col]) continue;
                        int on = g.CellAt(ring.X0 + (col + 0.5f) * 0.5f, ring.Z0 + (row + 0.5f) * 0.5f);
                        if(on >= 0 && reach[on] > float.NegativeInfinity) d2++;
                    }
                }
                int stand = crestAt[d] >= 0 ? crestAt[d] : d;
                // A pool still leaving with no curve, or one that flows but is not part of a join,
                // is first brought to its held state with HeldNow; Reached then works from that.
                var asHeld = pool.State == KeptPools.Phase.Leaves && pool.Curve == null || pool.Flows && KeptPools.Joins(pool) < 0
                    ? HeldNow(pool, laid, cells, k, clock) : pool;
                var now = Reached(asHeld, m[d], reach[t], g.River[shallowIn] + floor, floor, d2 * 0.5f,
                    g.X(stand), g.Z(stand), clock, sea, held, out var coasted);
                if(now != null && now.Flows && now != asHeld) Aim(now, g, mouthCell);
                // A joined, dammed pool whose mouth floor is at most Together with no dam known
                // there gains one look here. The count is removed in any other case, so only
                // Orphaned looks in a row let it go.
                if(pool.State == KeptPools.Phase.Joined && pool.Dammed && floor <= Together && !held)
                {
                    int seen2; orphans[pool.Key] = orphans.TryGetValue(pool.Key, out seen2) ? seen2 + 1 : 1;
                    if(orphans[pool.Key] >= Orphaned)
                    {
                        now = null; coasted = Invariant($"no dam's pool found at its mouth for {Orphaned} looks: the river's water again, let go");
                    }
                }
                else orphans.Remove(pool.Key);
                if(now == null) Replace(pool, null, coasted);
                else if(now != pool)
                {
                    Place(now, g, d, mouthCell, crestAt);
                    Shape(now, g, cells, Joining(g, cells, reach, natural, own));
                    Brim(now, g);
                    Replace(pool, now, coasted);
                }
                else if(pool.State != KeptPools.Phase.Leaves && Moves(pool, g, g.CellAt(pool.MouthX, pool.MouthZ), reach, natural, own, floor))
                {
                    var moved = pool.Copy();
                    moved.MouthX = g.X(mouthCell);
                    moved.MouthZ = g.Z(mouthCell);
                    if(pool.Brim == null) { Shape(moved, g, cells, Joining(g, cells, reach, natural, own)); Brim(moved, g); }
                    Replace(pool, moved);
                }
            }
        }

        bool[]? lie = null;
        int cutOff = 0;
        // lie is built at most once for all courses, by the first Qualifies call that needs it.
        foreach(var (cells, source, room) in courses)
        {
            if(Qualifies(g, cells, source, seen, ref lie) != null) continue;
            // Reaching the cap stops all remaining courses (break), unlike the dug-ground loop
            // below, which only skips.
            if(kept.Count >= 64)
            {
                if(!saidFull)
                {
                    saidFull = true;
                    Status.Write("pools: 64 kept pools already; more aren't taken (said once)");
                }
                break;
            }
            Ends(g, cells, m, out var low, out var outlet);
            float rim = low >= 0 ? m[low] : float.PositiveInfinity;
            float level = source != null ? LevelOf(source, clock) : float.NegativeInfinity;
            // With no source, the level comes from the outside level at the outlet; it is then
            // held no higher than the rim. E.g. outside 3.2 and rim 3.0 give 3.0, and the piece is
            // kept only if some cell lies below 2.95.
            if(float.IsNegativeInfinity(level)) level = g.Outside[outlet];
            level = Math.Min(level, rim);
            if(!cells.Any(c => g.Ground[c] < level - 0.05f)) continue;
            var pool = new KeptPools.Pool { State = KeptPools.Phase.Held, At = clock, Rim = rim };
            Place(pool, g, low, low >= 0 ? mouth[low] : -1, crestAt);
            Shape(pool, g, cells, null);
            pool.Level = Cap(level, sea, out pool.Capped);
            pool.Curve = Basin(g, cells, rim, pool.Level, reach, own, -1, dam, out _, out pool.Ground, null, 0u, m);
            pool.V = pool.Curve.VolumeOf(pool.Level);
            // A course with room from a storing pool is filled by volume rather than to the level:
            // the curve turns the room into a level, capped at sea, and V never exceeds that room.
            if(!float.IsNaN(room))
            {
                pool.Level = Cap(pool.Curve.LevelOf(room), sea, out pool.Capped);
                pool.V = Math.Min(room, pool.Curve.VolumeOf(pool.Level));
            }
            pool.T = clock;
            pool.Speed = (float)WaterNet.ModelSpeed;
            pool.Usual = pool.Level;
            // The new pool is rigged and brimmed before KeyFor runs, then given the next id and
            // added, so later courses see it in kept.Count.
            KeptPools.Rig(pool);
            Brim(pool, g);
            pool.Key = KeyFor(pool);
            pool.Id = nextId++;
            Mark();
            kept.Add(pool);
            judged.Add(pool.Key);
            cutOff++;
            Status.Write(Invariant($"pools: cut off at ({pool.MidX:0}, {pool.MidZ:0}){(source != null ? Invariant($" from kept pool {source.Id}") : "")}: {pool.Area:0} m², its bed {pool.Bed:0.00}, its rim {pool.Rim:0.00}; ")
                + Invariant($"held at {pool.Level:0.00}{(pool.Capped ? " (the cap)" : "")}; key {pool.Key}"));
        }

        int wayRaised = 0, wayDropped = 0;
        // Each piece of raised ground from the dam analysis either updates the dammed pools it
        // mostly covers, or is taken as a new pool dug from a dam's pool.
        foreach(var cells in Raised(g, dam, reach, natural, origin))
        {
            string way = WayRound(g, cells, dam, reach, natural, own);
            Top(cells, reach, m, out var bottom, out var other);
            float pond = Outlook(PondAt(g.X(origin[bottom]), g.Z(origin[bottom])), clock, out var when);
            var held = new int[among.Count];
            bool anyHeld = false;
            foreach(var c in cells)
            {
                if(own[c] >= 0) { held[own[c]]++; anyHeld = true; }
            }

            if(anyHeld || kept.Any(r => Overlaps(r, g, cells)))
            {
                for(int area = 0; area < among.Count; area++)
                {
                    var pool = among[area];
                    // A pool takes the piece only when held covers at least half of the smaller of
                    // the two sizes: e.g. 40 piece cells and a 30-cell pool need 15 held cells.
                    if(!whole[area] || pool.State != KeptPools.Phase.Joined || !pool.Dammed || 2 * held[area] < Math.Min(cells.Count, CellsOf(pool))) continue;
                    if(way != null)
                    {
                        Replace(pool, null, $"its dug ground now joins the dam's pool to {way}: a way round the dam, not a pool, let go");
                        continue;
                    }

                    // The pool is reshaped only when its size has moved by more than Margin of its
                    // cell count and Falls does not report the pond falling away.
                    if(!(Math.Abs(cells.Count - CellsOf(pool)) <= Margin * CellsOf(pool)) && !Falls(reach[bottom], pond))
                    {
                        var moved = pool.Copy();
                        Shape(moved, g, cells, null);
                        Brim(moved, g);
                        Replace(pool, moved);
                    }
                }

                continue;
            }

            // A new dug pool needs no way round, at least MinCells cells, and some ground dug more
            // than 0.05 below where it was made.
            if(way != null || cells.Count < MinCells || !cells.Any(c => g.Ground[c] < g.Made[c] - 0.05f)) continue;

            if(cells.Any(c => Cofferdams.InEnclosure(g.X(c), g.Z(c))) || kept.Count >= 64) continue;

            // When Fed returns a reason, the dam's pool is falling away from this ground; it is
            // counted so the summary can say so, and no pool is made.
            if(Fed(g, cells, m[other], reach[bottom], pond, when) != null)
            {
                wayDropped++;

                continue;
            }

            var pool2 = DugFrom(g, cells, bottom, other, origin, m, crestAt, clock);
            pool2.Key = KeyFor(pool2);
            pool2.Id = nextId++;
            Mark();
            kept.Add(pool2);
            judged.Add(pool2.Key);
            wayRaised++;
            Status.Write(Invariant($"pools: dug from a dam's pool at ({pool2.MouthX:0}, {pool2.MouthZ:0}): {pool2.Area:0} m² at ({pool2.MidX:0}, {pool2.MidZ:0}) stands at the pool's level, {pool2.LastW:0.00} (its channel's floor {pool2.Rim:0.00}); key {pool2.Key}"));
        }

        // The sentence per block, said once when it first differs from what was said for it last
        int joined = whole.Count(x => x), fresh = cutOff, wayRaisedN = wayRaised, wayLow = wayDropped;
        // The patch's size is given in metres from its half-metre cells, e.g. w = 64 gives 32 m.
        // The zero case needs all four counts to be zero; joinedThis is printed only alongside
        // them.
        string now2 = Invariant($"digging near the water over {w * 0.5f:0} x {h * 0.5f:0} m: ") + (joined + fresh + wayRaisedN + wayLow == 0
            ? "nothing cut off by the ground that was seen joined (the water outside reaches it, or it was never joined to it, or no water stands in it)"
            : Invariant($"{joined} kept pool{(joined == 1 ? "" : "s")} judged")
                + (fresh > 0 ? Invariant($", {fresh} newly cut off") : "")
                + (wayRaisedN > 0 ? Invariant($", {wayRaisedN} dug from a dam's pool") : "")
                + (joinedThis > 0 ? Invariant($", {joinedThis} joined by digging") : "")
                + (wayLow > 0 ? Invariant($", {wayLow} dug from a dam's pool not taken: that pool falls away from {(wayLow == 1 ? "it" : "them")}") : ""));
        float cx = 0.5f * (g.X0 + g.MaxX), cz = 0.5f * (g.Z0 + g.MaxZ);
        // The summary is remembered per 8 m block, keyed on the block holding the patch's corner.
        // The status line is written only when that block's sentence changes, and the whole map is
        // dropped once it passes MaxSide entries.
        long key = CurrentField.Key((int)Math.Floor(g.X0 / 8f), (int)Math.Floor(g.Z0 / 8f));
        if(!said.TryGetValue(key, out var before) || before != now2)
        {
            said[key] = now2;
            if(said.Count > MaxSide) said.Clear();
            Status.Write(Invariant($"pools: at ({cx:0}, {cz:0}): ") + now2);
        }

        return now2;
    }

    /// <summary>
    /// Returns why a cut-off piece is not taken as a new pool, or null when it is. The checks run
    /// in order: size, standing water, having been seen joined, having been dug, and cofferdam. The
    /// first three apply only when there is no source pool.
    /// </summary>
    internal static string? Qualifies(Patch g, List<int> cells, KeptPools.Pool? from, Seen joined, ref bool[]? lie)
    {
        if(cells.Count < MinCells) return "smaller than 4 m²";
        if(from == null && !cells.Any(c => g.Ground[c] < g.Outside[c] - 0.05f)) return "no water stands in it";
        // At least half the piece's cells must have been seen joined; e.g. 10 cells need 5.
        if(from == null && 2 * cells.Count(c => joined.At(g.X(c), g.Z(c))) < cells.Count)
            return "never seen joined to the water outside: as it is (a pool is made by cutting, not by finding)";
        if(from == null && !cells.Any(c => g.Ground[c] < g.Made[c] - 0.05f))
        {
            // Lie is computed only the first time a piece needs it, and is kept through the ref
            // for later calls.
            lie = lie ?? Lie(g);
            var open = lie;
            if(!cells.Any(c => open[c])) return "nobody dug into it, nor did the land join it to the water outside: a natural pond";
        }
        if(cells.Any(c => Cofferdams.InEnclosure(g.X(c), g.Z(c)))) return "a cofferdam's";
        return null;
    }

    /// <summary>
    /// Returns true when the pools end up passing water between them, or when at least one group
    /// became one pool. It returns false when each pool was only held by itself.
    /// </summary>
    private static bool MergeHere(Laid at, List<int> cells, List<KeptPools.Pool> pools, List<List<int>> insides,
        List<int> selves, float[] split, double clock, float sea)
    {
        var j = Exchange(at, cells, pools, insides, selves, split, clock, sea, (float)WaterNet.ModelSpeed);
        switch(j.What)
        {
        // Passes.Left needs nothing done here and still counts as joined.
        case Passes.Left: return true;
        case Passes.Course:
            for(int i = 0; i < j.Sides.Count; i++)
            {
                var side = j.Sides[i];
                // A side with no record of its own is held alone. The others are replaced with the
                // record that carries their flow, described by its target, the time left and the
                // volume change.
                if(j.Records[i] == null)
                {
                    HoldHere(at, cells, side.P, side.Seeds, side.Self, split[side.Self], clock, sea, side);
                    continue;
                }
                Replace(side.P, j.Records[i], Invariant($"joined by digging to {Others(j, i)}: water passes over the sills between them from the higher ")
                    + Invariant($"to the lower over the next {j.Ends - clock:0.0} s: it {(j.Records[i].Target < j.Records[i].Level ? "falls" : "rises")} from {j.Records[i].Level:0.00} to {j.Records[i].Target:0.00} ")
                    + Invariant($"({j.Records[i].Course[j.Records[i].Course.Length - 1] - j.Records[i].V:+0.0;-0.0} m³)") + Counted(side));
            }

            return true;
        }

        bool joinedThis = false;
        // Each group of sides joined level over their sills becomes one pool kept under the key
        // Exchange chose. A group of one is simply held.
        for(int n = 0; n < j.Groups.Count; n++)
        {
            var group = j.Groups[n];
            if(group.Count == 1)
            {
                var side = j.Sides[group[0]];
                HoldHere(at, cells, side.P, side.Seeds, side.Self, split[side.Self], clock, sea, side);
                continue;
            }

            joinedThis = true;
            var one = j.Ones[n];
            var keep = j.Sides.First(s => s.P.Key.Equals(one.Key)).P;
            // came counts the kept pool's own level water and the whole volume of every pool
            // merged into it. went adds what digging cut away, plus any gap between the parts'
            // volumes and the merged pool's. E.g. keep V 10, Came 2, Went 1 and other V 5 make
            // one.V 14: came 7, went 1 + 15 - 14 = 2.
            float came = 0, went = 0;
            var gone = string.Join(", ", group.Select(i => j.Sides[i].P).Where(p => p != keep).Select(p => p.Id));
            foreach(var i in group)
            {
                var s = j.Sides[i];
                came += s.P == keep ? s.Came : s.V + s.Went;
                went += s.Went;
            }

            went += j.Sides.Where((s, i) => group.Contains(i)).Sum(s => s.V) - one.V;
            Replace(keep, one, Invariant($"joined by digging to kept pool{(group.Count > 2 ? "s" : "")} {gone}, level with {(group.Count > 2 ? "them" : "it")} over the sill between them: ")
                + Invariant($"one pool at {one.Level:0.00} ({one.V:0.0} m³)"), came, went);
            foreach(var i in group)
            {
                if(j.Sides[i].P != keep) Replace(j.Sides[i].P, null, Invariant($"merged into kept pool {keep.Id}"));
            }
        }

        return joinedThis;
    }

    /// <summary>
    /// Lists, for side i, every link it shares: the other side's pool id, the sill height and the
    /// width.
    /// </summary>
    private static string Others(Joint j, int i) => string.Join(", ", j.Links.Where(l => l.A == i || l.B == i)
        .Select(l => Invariant($"kept pool {j.Sides[l.A == i ? l.B : l.A].P.Id} (its sill at {l.Sill:0.00}, {l.Width:0.0} m wide)")));

    /// <summary>
    /// Adds the kept and cut-away volumes to a reason, leaving out whichever is zero.
    /// </summary>
    private static string Counted(Side s) => (s.Came > 0 ? Invariant($"; its level's water ({s.Came:0.0} m³) kept now") : "")
        + (s.Went > 0 ? Invariant($"; {s.Went:0.0} m³ cut away from it with the ground cut across it") : "");
}
