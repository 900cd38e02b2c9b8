/*
 * Works out what happens when one dam's wall is breached and its pond meets the water of another
 * dam. Joins tells whether a breached pond now stands in the pool below, and Join then holds the
 * two as one water each tick, or hands the pond back once JoinWait runs out. Sides and Parted
 * split a body of water into its upper and lower side by comparing minimax route levels from each
 * side's cells, and CrestEdges reads the crest off that split. Rounds and Relay handle a pool
 * whose river goes round its wall: a new stamp is laid from the old cut and the pool is judged
 * again. All the methods read and change the shared sites list and the dirty flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        // Every other dam with a broken wall whose water stands in the same body:
        // its wall cells go into stood at the height of its own stamp.
        private static List<Site> BrokenAbove(Cofferdams.Raster g, int[] body, int up, Site same, List<ValueTuple<int, float>> stood)
        {
            // A site is left out if it is the given one, has no stamp, is already joined into
            // another pool, or its wall doesn't match its stamp cell for cell. The wall index i
            // maps onto the dam's half-unit grid: with BW 5, i = 7 is column 2, row 1, so its
            // centre is BX0 + 1.25, BZ0 + 0.75. Wall cells that fall off the raster (CellAt below
            // 0) are dropped, but the site is still counted as broken.
            List<Site> broken = new List<Site>();
            foreach (Site o in sites)
            {
                if (ReferenceEquals(o, same) || o.Stamp == null || o.Into != null) { continue; }
                Dams.Dam d = Walled(o);
                if (d.Whole || d.Wall == null || d.Wall.Length != o.Stamp.Length || !o.Dam.Holds || !HoldsWater(d, g, body, up)) { continue; }
                for (int i = 0; i < d.Wall.Length; i++)
                {
                    if (!d.Wall[i]) { continue; }
                    int c = g.CellAt(d.BX0 + (i % d.BW + 0.5f) * 0.5f,
                                     d.BZ0 + (i / d.BW + 0.5f) * 0.5f);
                    if (c >= 0) { stood.Add(new ValueTuple<int, float>(c, o.Stamp[i])); }
                }
                broken.Add(o);
            }
            return broken;
        }

        // Splits the water into the side above and the side below. When the stood
        // wall cells fence off part of the body above, only the part reached from
        // the starting cell stays on the upper side.
        internal static sbyte[] Parted(int w, int h, float[] shut, float[] datum, int[] body, int up, int from, List<ValueTuple<int, float>> stood, ref List<int> upCells, List<int> downCells, ref bool fenced, out float[] mU, out float[] mD, out bool held)
        {
            held = false;
            float[] b = shut;
            if (stood.Count > 0 && from >= 0)
            {
                // The stood wall cells are stamped onto a copy, never lowering a cell, so the
                // caller's shut array stays as it was.
                float[] raised = (float[])shut.Clone();
                foreach (ValueTuple<int, float> c in stood) { raised[c.Item1] = Math.Max(raised[c.Item1], c.Item2); }
                bool[] flood = new bool[w * h];
                Queue<int> q = new Queue<int>();
                // A cell is open only in the upper body and while its raised level is below the
                // datum plus Margin, so stood wall cells block the fill.
                bool Open(int c) { return body[c] == up && raised[c] < datum[c] + Margin; }
                if (Open(from)) { flood[from] = true; q.Enqueue(from); }
                while (q.Count > 0)
                {
                    int v = q.Dequeue();
                    int px = v % w, pz = v / w;
                    for (int i = 0; i < 4; i++)
                    {
                        int nx = px + (i == 0 ? -1 : i == 1 ? 1 : 0);
                        int nz = pz + (i == 2 ? -1 : i == 3 ? 1 : 0);
                        if (nx < 0 || nz < 0 || nx >= w || nz >= h) { continue; }
                        int c = nz * w + nx;
                        if (!flood[c] && Open(c)) { flood[c] = true; q.Enqueue(c); }
                    }
                }
                // The split only happens when some open upper cell is cut off from the start and
                // the start itself is open. In every other case the unraised grid is used, and
                // fenced keeps the value the caller passed in.
                bool away = false;
                foreach (int c in upCells) { if (!flood[c] && Open(c)) { away = true; break; } }
                if (away && flood[from])
                {
                    List<int> a = new List<int>();
                    foreach (int c in upCells) { if (flood[c]) { a.Add(c); } }
                    upCells = a;
                    b = raised;
                    fenced = true;
                    held = true;
                }
            }
            // Only the reached upper cells are kept, so Sides routes the upper side from the
            // fenced part alone.
            return Sides(w, h, b, upCells, downCells, fenced, out mU, out mD);
        }

        // Marks every other whole dam whose patch the given dam's wall overlaps
        // for reshaping.
        private static void Refence(Site from, Dams.Dam d, bool any)
        {
            foreach (Site b in sites)
            {
                // Only other dams with a patch, not already marked, and whole by Walled are looked
                // at. Unless any is set, only those already fenced are looked at.
                if (ReferenceEquals(b, from) || b.Patch == null || b.Reshape || !Walled(b).Whole) { continue; }
                if (!any && !b.Fenced) { continue; }
                // A plain bounding-box overlap test between the wall's box and the patch (minX,
                // minZ, maxX, maxZ).
                if (d.BMaxX < b.Patch[0] || d.BX0 > b.Patch[2] || d.BMaxZ < b.Patch[1] || d.BZ0 > b.Patch[3]) { continue; }
                if (any && !InPool(b.Spec?.Fine, d)) { continue; }
                b.Reshape = true;
                b.Neighbour = d.Id;
            }
        }

        // Whether any of the dam's wall lies on the pool's side of the fine table.
        private static bool InPool(Fine fine, Dams.Dam d)
        {
            // With no fine table or no wall there is nothing to test against, so the dam is
            // treated as in the pool.
            if (fine == null || d.Wall == null) { return true; }
            for (int i = 0; i < d.Wall.Length; i++)
            {
                if (!d.Wall[i]) { continue; }
                int c = fine.CellAt(d.BX0 + (i % d.BW + 0.5f) * 0.5f,
                                    d.BZ0 + (i / d.BW + 0.5f) * 0.5f);
                // Side value 1 is the upper side in the sbyte code that Sides produces.
                if (c >= 0 && fine.Side[c] == 1) { return true; }
            }
            return false;
        }

        // 1 for the side above, 2 for the side below, 0 where both routes tie.
        internal static sbyte[] Sides(int w, int h, float[] shut, List<int> upCells, List<int> downCells, bool fenced, out float[] mU, out float[] mD)
        {
            int n = w * h;
            float[] b = shut;
            // When fenced, the upper cells are walled off at infinity for the lower pass only, so
            // no lower route can run through them. The upper pass still uses shut.
            if (fenced)
            {
                b = (float[])shut.Clone();
                foreach (int c in upCells) { b[c] = float.PositiveInfinity; }
            }
            mU = Barrier.Minimax(w, h, shut, upCells, null);
            mD = Barrier.Minimax(w, h, b, downCells, null);
            sbyte[] side = new sbyte[n];
            bool tied = false;
            for (int i = 0; i < n; i++)
            {
                // A cell goes to whichever side reaches it at the lower route level; equal levels,
                // both infinite included, leave it at 0.
                side[i] = (sbyte)(mU[i] < mD[i] ? 1 : mD[i] < mU[i] ? 2 : 0);
                // Only a tie the lower side can actually reach triggers the second pass.
                tied |= side[i] == 0 && !float.IsInfinity(mD[i]);
            }
            if (!tied) { return side; }
            // A second lower pass is run with mU passed in. A tied cell whose level from that pass
            // is higher than its first one gets an infinite lower level, so CrestEdges treats it
            // as out of reach from below, while its side stays 0.
            float[] past = Barrier.Minimax(w, h, b, downCells, mU);
            for (int i = 0; i < n; i++)
            {
                if (side[i] == 0 && past[i] > mD[i]) { mD[i] = float.PositiveInfinity; }
            }
            return side;
        }

        // Every edge between a cell above and a reachable cell not above, with
        // the higher of the two route levels across it.
        internal static IEnumerable<(int, int, int, int, float Z)> CrestEdges(int w, int h, sbyte[] side, float[] mU, float[] mD)
        {
            for (int c = 0; c < w * h; c++)
            {
                // Edges start only from upper cells, so an upper-upper pair never yields and each
                // crossing is found once, from its upper end.
                if (side[c] != 1) { continue; }
                int px = c % w, pz = c / w;
                for (int i = 0; i < 4; i++)
                {
                    int nx = px + (i == 0 ? -1 : i == 1 ? 1 : 0);
                    int nz = pz + (i == 2 ? -1 : i == 3 ? 1 : 0);
                    if (nx < 0 || nz < 0 || nx >= w || nz >= h) { continue; }
                    int f = nz * w + nx;
                    if (side[f] != 1 && !float.IsInfinity(mD[f]))
                    {
                        // The crest on an edge is the higher of the two route levels: with mU 10.2
                        // on the upper cell and mD 10.5 across it, the edge gives 10.5.
                        yield return new ValueTuple<int, int, int, int, float>(px, pz, nx, nz, Math.Max(mU[c], mD[f]));
                    }
                }
            }
        }

        // The doors in a dam's wall, lowest first, at most eight of them; a door
        // already known keeps its control.
        private static Dams.Gate[] GatesOf(Cofferdams.Raster g, CurrentField.Lines net, bool[] wall, WaterKey dam, Dams.Dam same, double clock)
        {
            List<Dams.Gate> gates = new List<Dams.Gate>();
            if (g.Doors == null) { return gates.ToArray(); }
            // Sorting by sill and then by both id parts gives a fixed order, so the same doors get
            // the same Element index from call to call.
            foreach (Cofferdams.Doorway door in g.Doors.OrderBy(o => o.Sill).ThenBy(o => o.Id.UserID).ThenBy(o => o.Id.ID))
            {
                int n = 0;
                float x = 0f, z = 0f;
                foreach (int k in door.Cells)
                {
                    // Only door cells that lie on this wall count. A door with none of them is not
                    // in this wall and is skipped before the cap of eight is checked.
                    if (!wall[k]) { continue; }
                    n++;
                    x += g.X0 + (k % g.W + 0.5f) * 0.5f;
                    z += g.Z0 + (k / g.W + 0.5f) * 0.5f;
                }
                if (n == 0) { continue; }
                if (gates.Count >= 8)
                {
                    Say(door.X, door.Z, "a door in a dam's wall past the first 8 (lowest first): taken as wall, never opened");
                    continue;
                }
                // The gate sits at the mean centre of its wall cells on the raster's half-unit
                // grid.
                x /= n;
                z /= n;
                Dams.Gate gate = new Dams.Gate
                {
                    Key = Dams.GateKey(net.Seed, door.Id.UserID, door.Id.ID),
                    Owner = door.Id.UserID,
                    Piece = door.Id.ID,
                    X = x,
                    Z = z,
                    Sill = door.Sill,
                    Top = door.Top,
                    Soffit = door.Soffit,
                    Width = Math.Max(door.Width, 0.5f)
                };
                // A door matched by owner and piece in the previous dam keeps its Control object
                // itself. The fields set below then overwrite its key, connection, index, sill and
                // width on that same object.
                Dams.Gate known = same != null ? same.Gates.FirstOrDefault(o => o.Owner == gate.Owner && o.Piece == gate.Piece) : null;
                gate.Control = known != null ? known.Control : new Control { At = clock, From = door.Opening, Opening = door.Opening };
                gate.Control.Key = gate.Key;
                gate.Control.Connection = dam;
                gate.Control.Element = gates.Count;
                gate.Control.Sill = gate.Sill;
                gate.Control.Width = gate.Width;
                gates.Add(gate);
            }
            return gates.ToArray();
        }

        /// <summary>
        /// Returns the cell whose centre is nearest to (x, z) by squared distance, keeping the
        /// earlier cell on a tie; cells must hold at least one entry, since cells[0] is read first.
        /// </summary>
        private static int Nearest(Cofferdams.Raster g, List<int> cells, float x, float z)
        {
            int best = cells[0];
            float bestD = float.MaxValue;
            foreach (int c in cells)
            {
                float dx = g.X0 + (c % g.W + 0.5f) * 0.5f - x;
                float dz = g.Z0 + (c / g.W + 0.5f) * 0.5f - z;
                if (dx * dx + dz * dz < bestD)
                {
                    bestD = dx * dx + dz * dz;
                    best = c;
                }
            }
            return best;
        }

        // The dam below whose pool a breached dam's pond now stands in, or null.
        private static Site Joins(Site s, Dams.Dam d, List<int> stands, double clock)
        {
            if (d.Whole || !ReferenceEquals(d, s.Dam) || !d.Holds) { return null; }
            // A gap's sill is used first. A hole's sill counts only when none of the wall stands,
            // and NaN means neither applies.
            float sill = d.Gap > 0f ? d.Sill : stands.Count == 0 && d.HoleWidth > 0f ? d.HoleSill : float.NaN;
            if (float.IsNaN(sill)) { return null; }
            Site below = Below(s, out _, out _);
            // The negated comparison also turns away a NaN level below. The pool must stand above
            // the sill by more than Margin, and the dam below must not itself be joined elsewhere.
            if (below == null || below.Into != null || !(LevelNow(below.Dam, clock) > sill + Margin)) { return null; }
            Dams.Dam lower = Walled(below);
            if (!Parts(lower)) { return null; }
            foreach (int c in stands)
            {
                // Every standing cell of the breached wall, given on its own grid, must lie on the
                // lower dam's wall, or the pond is not taken as inside that pool.
                if (!Dams.WallAt(lower, d.BX0 + (c % d.BW + 0.5f) * 0.5f, d.BZ0 + (c / d.BW + 0.5f) * 0.5f)) { return null; }
            }
            return below;
        }

        internal static bool Parts(Dams.Dam d)
        {
            // A whole dam always parts. A breached one parts only if no gap and no hole reaches
            // below its natural level plus Margin; the negated comparisons count a NaN sill as not
            // low.
            return d.Whole
                || (!(d.Gap > 0f) || !(d.Sill < d.Natural + Margin))
                && (!(d.HoleWidth > 0f) || !(d.HoleSill < d.Natural + Margin));
        }

        private static void Rounds(Waters water, Cofferdams.Raster g, CurrentField.Lines net, HashSet<Site> here, double clock)
        {
            foreach (Site b in here)
            {
                // Only the first site joined into b whose pond and b's far side are one body is
                // taken.
                Site d = sites.FirstOrDefault(o => ReferenceEquals(o.Into, b) && Round(water, g, o.Dam, Walled(b)));
                bool joined = d != null;
                // The notice is written once, when b first becomes round, and only after the join
                // has actually started (IntoAt set).
                if (joined && !b.Round && !double.IsNaN(d.IntoAt) && !testing)
                {
                    Status.Write(FormattableString.Invariant($"dams: dam {b.Dam.Id}'s pool can't be worked out again through dam {d.Dam.Id}'s breach: the river goes round dam {b.Dam.Id}'s wall at its own level here (dam {d.Dam.Id}'s pond and the river below dam {b.Dam.Id} are one water in the look), so no cut is found through it; the two stand as one while that holds"));
                }
                // Without a join, a pool being reshaped can still be round on its own, when its
                // own upper and lower waters meet.
                b.Round = joined || b.Reshape && Round(water, g, Walled(b), Walled(b));
                // Relay runs at most once per pool and only after the join has waited JoinWait. A
                // NaN IntoAt makes the time test false.
                if (joined && !b.Relaid && b.Reshape && !b.Busy && b.Pending == null && clock - d.IntoAt > JoinWait)
                {
                    Relay(b, d, water, g, net, clock);
                }
            }
        }

        // Lays a new stamp for a pool the river goes round, from the water along
        // its old cut, and starts judging it again.
        private static void Relay(Site b, Site from, Waters water, Cofferdams.Raster g, CurrentField.Lines net, double clock)
        {
            Dams.Dam a = b.Dam;
            // Above must index a line in net, and RunLevel must have both a first and a last entry
            // for the crest and top below.
            if (!a.Holds || b.Above < 0 || b.Above >= net.Count || a.RunLevel == null || a.RunLevel.Length == 0) { return; }
            // The upper body is looked for upstream, against the dam's downstream direction.
            int up = BodyAlong(water, g, a.X, a.Z, -a.DownX, -a.DownZ, false);
            if (up < 0) { return; }
            int w = g.W;
            int h = g.H;
            int n = w * h;
            List<int> upCells = new List<int>();
            List<int> downCells = new List<int>();
            bool[] wall = new bool[n];
            for (int q = 0; q < n; q++)
            {
                float x = g.X0 + (q % w + 0.5f) * 0.5f;
                float z = g.Z0 + (q / w + 0.5f) * 0.5f;
                // Wall cells are barrier cells of the look that also lie on the dam's wall,
                // wherever the water is.
                wall[q] = water.Barrier[q] && Dams.WallAt(a, x, z);
                if (water.Body[q] != up) { continue; }
                // Each cell of the upper body goes below if the dam's Below mask marks it, and
                // above otherwise, including cells outside the mask's box.
                int bx = (int)Math.Floor((x - a.BX0) / 0.5f);
                int bz = (int)Math.Floor((z - a.BZ0) / 0.5f);
                (bx >= 0 && bz >= 0 && bx < a.BW && bz < a.BH && a.Below[bz * a.BW + bx] ? downCells : upCells).Add(q);
            }
            if (upCells.Count == 0) { return; }
            float[] mU, mD;
            // No fencing here: the split rests only on the look's shut levels.
            sbyte[] side = Sides(w, h, g.Shut, upCells, downCells, false, out mU, out mD);
            Fine fine = new Fine { X0 = g.X0, Z0 = g.Z0, W = w, H = h, Route = mU, Side = side, Wall = wall };
            fine.Seeds.AddRange(upCells);
            float last = a.RunLevel[a.RunLevel.Length - 1];
            float top = TopFor(ZoneSystem.instance.m_waterLevel, last, LevelNow(from.Dam, clock), LevelNow(a, clock));
            Spec spec = SpecFor(net, a.X, a.Z, b.Above, b.Along, Math.Min(a.Natural, a.Floor) - 0.5f, top, fine);
            spec.Crest = a.RunLevel[0];
            b.Relaid = true;
            b.Rejudging = true;
            // The patch covers the whole raster, so Refence tests overlap against the raster's
            // bounds.
            b.Patch = new float[] { g.X0, g.Z0, g.MaxX, g.MaxZ };
            if (!testing)
            {
                Status.Write(FormattableString.Invariant($"dams: dam {a.Id}'s pool not worked out again through dam {from.Dam.Id}'s breach in {JoinWait:0} s (the river goes round its wall at its own level): judged again from a stamp re-laid on the look at its old cut ({upCells.Count} cells of the water there its pool's side, {downCells.Count} below its wall), dam {from.Dam.Id}'s pond held as one with it meanwhile"));
            }
            Begin(b, spec, 512f);
        }

        // Whether the water above the upper dam and the water past the lower
        // dam's wall are one body.
        internal static bool Round(Waters water, Cofferdams.Raster g, Dams.Dam upper, Dams.Dam lower)
        {
            // The upper dam is looked at upstream with no barrier needed. The lower one is looked
            // at downstream, and only water past a barrier counts.
            int a = BodyAlong(water, g, upper.X, upper.Z, -upper.DownX, -upper.DownZ, false);
            int b = BodyAlong(water, g, lower.X, lower.Z, lower.DownX, lower.DownZ, true);
            return a >= 0 && a == b;
        }

        // The first body of water along a direction, within RoundLook; with past
        // set, only a body beyond a barrier counts.
        private static int BodyAlong(Waters water, Cofferdams.Raster g, float x, float z, float dx, float dz, bool past)
        {
            // A zero or NaN direction is turned away by the negated test, as no unit step can be
            // made from it.
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            if (!(len > 1e-06f)) { return -1; }
            dx /= len;
            dz /= len;
            bool crossed = false;
            // Steps of 0.25 along the unit direction out to RoundLook. Leaving the raster ends the
            // search, and any barrier cell passed sets crossed for the rest of the walk.
            for (float t = 0f; t <= RoundLook; t += 0.25f)
            {
                int c = g.CellAt(x + dx * t, z + dz * t);
                if (c < 0) { return -1; }
                if (water.Barrier[c]) { crossed = true; }
                else if (water.Body[c] >= 0 && (crossed || !past)) { return water.Body[c]; }
            }
            return -1;
        }

        // One tick of a breached dam's pond standing as one with the pool below.
        private static bool Join(Site s, double clock)
        {
            Site into = s.Into;
            Dams.Dam d = s.Dam;
            Dams.Dam lower = into.Dam;
            // If the pool is gone or either dam no longer holds, the join is dropped. Intake and
            // tail are given back only if the join had started, and that is also what the return
            // value says.
            if (!sites.Contains(into) || !lower.Holds || !d.Holds)
            {
                bool was = !double.IsNaN(s.IntoAt);
                s.Into = null;
                s.IntoAt = double.NaN;
                if (was) { Unhold(s, clock); }
                return was;
            }
            bool first = double.IsNaN(s.IntoAt);
            // Giving up waits until the pool below is done reshaping, isn't busy and has nothing
            // pending.
            if (!first && clock - s.IntoAt > JoinWait && !into.Reshape && !into.Busy && into.Pending == null)
            {
                if (!testing)
                {
                    Status.Write(FormattableString.Invariant($"dams: dam {into.Dam.Id}'s pool wasn't worked out again through dam {d.Id}'s breach in {JoinWait:0} s: dam {d.Id}'s pond goes on as its own"));
                }
                s.Into = null;
                s.IntoAt = double.NaN;
                Unhold(s, clock);
                // The lower pool is fed back what it had from above plus what it held back, and
                // the pond is given its own intake again through Unhold.
                Refeed(lower, clock, into.FedAbove + into.HeldBack, 0f);
                Checked(s, After.HandBack, clock);
                Checked(into, After.HandBack, clock);
                return true;
            }
            float level = LevelNow(d, clock);
            float levelBelow = LevelNow(lower, clock);
            // A NaN RiverTail means no river tail is known, so the dam's own tail is used.
            float tail = float.IsNaN(s.RiverTail) ? d.Tail : s.RiverTail;
            bool changed = false;
            if (first)
            {
                s.IntoAt = clock;
                // Any movement of the pool below is ended first, since the pond is now part of it.
                if (into.Moving != null)
                {
                    changed |= Ended(into, clock, FormattableString.Invariant($"dam {d.Id}'s pond is the pool's own now"));
                }
                into.Reshape = true;
                into.Neighbour = d.Id;
                if (!testing)
                {
                    Status.Write(FormattableString.Invariant($"dams: {d.Id}'s breach opens into dam {lower.Id}'s pool under its water ({levelBelow:0.00}) and none of its own wall stands: its pond ({level:0.00}) is dam {lower.Id}'s water; ")
                        + (into.Round
                            ? FormattableString.Invariant($"dam {lower.Id}'s pool can't be worked out again through the breach while the river goes round its wall at its own level here (Rounds): the two stand as one while that holds")
                            : FormattableString.Invariant($"dam {lower.Id}'s pool is worked out again through the breach (the two stand as one meanwhile)")));
                }
            }
            Storage pool = lower.Pool;
            // Re-holding happens on the first tick, when the level below strays more than JoinStep
            // from the pond's level clamped to the pool's range, or when the pool's inflow strays
            // from what was last paid by more than FedStep times the larger of Q and TailMoved.
            if (first
                || Math.Abs(levelBelow - Mathf.Clamp(level, pool.Curve.H0, HeldTop(pool))) > JoinStep
                || Math.Abs(pool.Q + pool.Fed - s.Paid) > FedStep * Math.Max(pool.Q, TailMoved))
            {
                HeldAsOne(s, into, tail, clock);
                changed = true;
            }
            else if (level > d.Tail + TailMoved)
            {
                d.Tail = Math.Max(tail, level);
                s.Drowned = d.Tail > tail ? d.Tail : float.NegativeInfinity;
                Checkpoint(d, clock, d.Pool.Q, null, float.NaN);
                changed = true;
            }
            dirty |= changed;
            return changed;
        }

        // Gives a pond back its own intake and tail.
        private static void Unhold(Site s, double clock, float water = float.NaN)
        {
            // Paid is cleared even when the dam no longer holds; the rest needs a holding dam with
            // a pool and a reach.
            s.Paid = 0f;
            Dams.Dam d = s.Dam;
            if (!d.Holds || d.Pool == null || d.Reach == null) { return; }
            float to = Intake(s, s.FedAbove);
            s.Drowned = float.NegativeInfinity;
            // Fed and tail are reset inside the checkpoint callback, with the tail going back to
            // the river tail or else the natural level.
            Checkpoint(d, clock, d.Pool.Q, at =>
            {
                d.Pool.Fed = to;
                d.Tail = float.IsNaN(s.RiverTail) ? d.Natural : s.RiverTail;
            }, water);
            dirty = true;
        }

        private static bool Joining(Site b)
        {
            // A site counts as joining only once its join has started, that is, once IntoAt is
            // set.
            return sites.Any(o => ReferenceEquals(o.Into, b) && !double.IsNaN(o.IntoAt));
        }

        // The one level at which two pools together hold the given water.
        internal static float Together(Storage a, Storage b, float water)
        {
            // Bisects between the lower of the two floors and the higher of the two tops, treating
            // the summed volume as rising with level. After 40 halvings the bracket is narrower
            // than the span divided by 2^40. Water above both tops gives the higher top, and water
            // at or below zero gives the lower floor.
            float f0 = Math.Min(a.Curve.H0, b.Curve.H0);
            float f1 = Math.Max(a.Top, b.Top);
            for (int i = 0; i < 40; i++)
            {
                float m = 0.5f * (f0 + f1);
                if (a.VolumeAt(m) + b.VolumeAt(m) < water) { f0 = m; } else { f1 = m; }
            }
            return 0.5f * (f0 + f1);
        }

        // Whether the pool can hold both ponds' water where the upper one stands:
        // within its curve, over the upper dam's outlet, and between the two
        // levels.
        internal static bool TookOver(Storage pool, Dams.Dam below, Dams.Dam above, double clock, out float both, out float level)
        {
            both = BothWaters(pool, below, above, clock);
            level = pool.Curve.LevelOf(both);
            float levelBelow = LevelNow(below, clock);
            float levelAbove = LevelNow(above, clock);
            // Slack is how far the higher of the two pond floors stands above the pool's floor,
            // and it widens the lower bound by that much. With floors 8, 8.5 and 9 and levels 10.0
            // and 10.6, slack is 1 and the level must fall between 8.95 and 10.65.
            float slack = Math.Max(0f, Math.Max(below.Pool.Curve.H0, above.Pool.Curve.H0) - pool.Curve.H0);
            // The water must fit the curve's last volume, and the pool must cover a point 4 units
            // upstream of the upper dam at that level.
            return both <= pool.Curve.V[pool.Curve.V.Length - 1]
                && pool.Covers(above.X - 4f * above.DownX, above.Z - 4f * above.DownZ, level)
                && level <= Math.Max(levelBelow, levelAbove) + 0.05f
                && level >= Math.Min(levelBelow, levelAbove) - 0.05f
                       - slack;
        }

        // The dam whose pond stands as one with this pool and can be handed to
        // it, or null.
        private static Site Handed(Site s, Storage pool, Dams.Dam old, double clock, out float both)
        {
            both = 0f;
            // Only the first site whose join into s has started is considered.
            Site o = sites.FirstOrDefault(y => ReferenceEquals(y.Into, s) && !double.IsNaN(y.IntoAt));
            if (o == null || !old.Holds || !o.Dam.Holds) { return null; }
            float level;
            if (TookOver(pool, old, o.Dam, clock, out both, out level)) { return o; }
            // Say why the pond is not handed over.
            if (!testing) { Status.Write(FormattableString.Invariant($"dams: {old.Id}'s pool worked out again doesn't hold dam {o.Dam.Id}'s pond where it stands: both waters would stand at {level:0.00} in it ") + FormattableString.Invariant($"({(both > pool.Curve.V[pool.Curve.V.Length - 1] ? "over its tables' top, " : "")}the two at {LevelNow(old, clock):0.00} and {LevelNow(o.Dam, clock):0.00}); the pond waits on, the two as one meanwhile")); }
            // Both is reset so a caller never reads a level from a pond that wasn't handed over.
            both = 0f;
            return null;
        }
    }
}
