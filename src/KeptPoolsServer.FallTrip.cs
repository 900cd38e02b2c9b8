/*
 * Builds small test patches, grids indexed n = z·W + x with River, Made, Ground and Outside
 * heights, and runs them through the pool pipeline: Known, Analyse, Pieces and Holders, then a
 * decision for each piece. FallTrip repeats that pipeline over 20 steps while a river drops, and
 * returns one or more letters for each step. BrimSample, BayTrip, DigTrip and FillTrip each build
 * one patch and one pool. The last three check the results against worked numbers and return pass
 * or fail with a text. TestBasin, InBasin, TestPool and Judged are the helpers that DigTrip and
 * FillTrip share, and Flat and Weired give a flat-bedded pool and a closed-form weir depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class KeptPoolsServer
    {
        // A dammed river beside a dug channel whose floor falls by fall per step from step stand on;
        // returns what became of the kept pool at each of 20 steps, one or more letters a step
        internal static string FallTrip(float fall, int stand, bool old, out float heldAt)
        {
            // The 56 by 30 patch has the river in columns 0–7 and a two-row ford (z 14 and 15)
            // across columns 8–13 at 31.95. Next comes a channel 24 columns by 12 rows, whose
            // first 14 columns lie at 31.05 and whose last 10 climb 0.1 a column from 32.05 to
            // 32.95; all other ground is 35.
            Patch t = Patch.Of(0f, 0f, 56, 30);
            for (int n = 0; n < 56 * 30; n++)
            {
                int x = n % 56;
                int z = n / 56;
                int g = x - 14;                                  // the channel's column in it
                bool river = x < 8;
                bool ford = x >= 8 && x < 14 && (z == 14 || z == 15);
                bool channel = g >= 0 && g < 24 && z >= 9 && z < 21;

                // River stays 30.5 everywhere, so the falling level reaches the pipeline only
                // through Outside, which is rewritten each step.
                t.River[n] = 30.5f;
                t.Made[n] = river ? 28f : 35f;                   // the world
                t.Ground[n] = river ? 28f : ford ? 31.95f : channel
                    ? (g < 14 ? 31.05f : 32.05f + 0.1f * (g - 14)) : 35f;
            }
            var seen = new Seen();
            var sb = new StringBuilder();
            KeptPools.Pool kept = null;

            for (int s = 0; s < 20; s++)
            {
                // The river's level from step stand on: falling by fall a step
                bool falling = fall > 0f && s >= stand;
                // The level holds at 33 until step stand and then drops by fall each step. With
                // fall 0.25 and stand 5, step 9 gives 33 − 0.25·4 = 32, still above the 31.95
                // ford.
                float now = 33f - fall * Math.Max(0, s - stand);
                // In old mode dryK is NaN, and the Falls and Fed tests below are bypassed by their
                // old checks. While falling it is now − 10·fall, for example 32 − 2.5 = 29.5.
                float dryK = old ? float.NaN : (falling ? now - fall / 2f * 20f : now);
                // now0, handed to Fed, stays at the fixed 30.5 once the river is falling.
                float now0 = falling ? 30.5f : now;
                for (int n = 0; n < 56 * 30; n++)
                    t.Outside[n] = n % 56 < 8 ? now : t.River[n];

                // At most one pool is declared, the one kept from the previous step, so index 0 of
                // best, tied, stands and claimed means that pool. Each use below is guarded by a
                // kept or claim test.
                var declared = new List<KeptPools.Pool>();
                if (kept != null) declared.Add(kept);
                // Each step advances the clock by two units.
                Known(t, declared, 2.0 * s, out var stands, out float[] amt, out float[] keep, out int[] own,
                    out var claimed);
                Analyse(t, amt, own, null, out var natural, out var reach, out var origin, out var rise,
                    out var crest, out var mouth);
                See(t, reach, seen);
                // The pieces are cells the flow does not reach yet whose ground lies below the
                // higher of the outside level and the kept level.
                var pieces = Pieces(t, n => reach[n] == float.NegativeInfinity
                                            && t.Ground[n] < Math.Max(t.Outside[n], keep[n]));
                Holders(pieces, own, declared.Count, out var owners, out var best, out var tied);

                // Outside old mode a matched piece must also pass GoesWith, using the tied count
                // and the number of claimed cells still reached. On failure best[0] becomes −1,
                // removed stays false, and the tail branch below can take the pool.
                if (!old && kept != null && best[0] >= 0 &&
                    !GoesWith(kept, tied[0],
                        claimed[0].Count(n => reach[n] > float.NegativeInfinity)))
                    best[0] = -1;

                // L means the kept pool is dropped, C that it is replaced or reshaped, P an
                // unclaimed piece below its cut level, M a new pool, and + another dug pool seen
                // while one is kept. A step with no letter records a dot.
                var fate = new StringBuilder();
                // Set when the kept pool matched a piece, so the tail branch skips this step.
                bool removed = false;
                bool[] cut = null;
                for (var i = 0; i < pieces.Count; i++)
                {
                    List<int> piece = pieces[i];

                    if (kept != null && best[0] == i)
                    {
                        removed = true;
                        // A gOr of −1 means the piece has no origin, which leaves the rim
                        // unbounded and gK at −1.
                        Ends(t, piece, rise, out int gOr, out int gMo);
                        int gK = gOr >= 0 ? mouth[gOr] : -1;
                        float rim = gOr >= 0 ? rise[gOr] : float.PositiveInfinity;
                        float mLevel = t.River[gMo] + Raise(t, gK);

                        var hold = CutOff(kept, rim, mLevel, 2.0 * s, 30f,
                            Lowered(t, kept), out string why);

                        // the piece moved or gave up most of its cells: the record is carried over
                        bool moved = Math.Abs(piece.Count - CellsOf(kept)) > Margin * CellsOf(kept) ||
                                     tied[0] < 0.9f * piece.Count;
                        // If CutOff returns null, the old record is still copied when it moved,
                        // has a Path or has no Brim. Otherwise hold stays null, no letter is
                        // written and kept is unchanged.
                        if (hold == null && (moved || kept.Path != null || kept.Brim == null))
                            hold = kept.Copy();
                        // When no cell lies more than 5 cm below the hold's level, the piece keeps
                        // no water and the pool is dropped.
                        if (hold != null && !piece.Any(n => t.Ground[n] < hold.Level - 0.05f))
                        {
                            kept = null;
                            fate.Append("L");
                        }
                        else if (hold != null)
                        {
                            // Place, Shape and Brim run in that order on the new record before it
                            // replaces kept.
                            Place(hold, t, gOr, gK, crest);
                            Shape(hold, t, piece, null);
                            Brim(hold, t);
                            kept = hold;
                            fate.Append("C");
                        }
                    }
                    else if (owners[i].Keys.All(q => best[q] != i))
                    {
                        // No declared pool best-matches this piece. If the declared pool owns any
                        // of its cells, that pool seeds the test.
                        var seedK = owners[i].Count > 0 ? declared[0] : null;

                        // The piece is measured only when Qualifies returns null, and cut is
                        // carried from piece to piece by ref.
                        if (Qualifies(t, piece, seedK, seen, ref cut) == null)
                        {
                            Ends(t, piece, rise, out int gOr, out int gMo);
                            // cutAt is the lower of the seed's level at this clock (or the outside
                            // level at the mouth) and the origin's rise. With a seed at 32.4 and a
                            // rise of 32.1 it is 32.1, and P is written only if some cell lies
                            // more than 5 cm below it.
                            float cutAt = Math.Min(seedK != null ? LevelOf(seedK, 2.0 * s)
                                                                 : t.Outside[gMo],
                                gOr >= 0 ? rise[gOr] : float.PositiveInfinity);
                            if (piece.Any(n => t.Ground[n] < cutAt - 0.05f))
                                fate.Append("P");
                        }
                    }
                }

                // The kept pool held no piece of its own: follow it down its tail
                if (kept != null && !removed && stands[0] && claimed[0].Count > 0)
                {
                    // One pass finds the reached tail cell with the highest reach, the cell with
                    // the lowest rise and the cell with the lowest ground. Ties keep the earliest
                    // cell.
                    var tail = claimed[0];
                    int best0 = -1, gateO = -1, next0 = tail[0];
                    foreach (int n in tail)
                    {
                        if (reach[n] > float.NegativeInfinity &&
                            (best0 < 0 || reach[n] > reach[best0])) best0 = n;
                        if (gateO < 0 || rise[n] < rise[gateO]) gateO = n;
                        if (t.Ground[n] < t.Ground[next0]) next0 = n;
                    }

                    // No tail cell is reached any longer, so the pool is dropped.
                    if (best0 < 0)
                    {
                        kept = null;
                        fate.Append("L");
                    }
                    else
                    {
                        // The new mouth is the origin of the best reached cell. The gate is the
                        // crest of the lowest-rise cell if it has one, otherwise that cell itself.
                        int from = origin[best0];
                        int gGate = crest[gateO] >= 0 ? crest[gateO] : gateO;
                        float raise = Raise(t, from);

                        // the width of the ring the water still reaches
                        Cofferdams.Enclosure cells = kept.Cells;
                        int wet = 0;
                        // Ring cell centres are X0 + (col + 0.5)·0.5, so the ring has a 0.5
                        // spacing. The wet·0.5 passed below turns the count into a length at that
                        // spacing, so 6 wet ring cells give 3.
                        for (int c = 0; c < cells.W * cells.H; c++)
                        {
                            if (!cells.Ring[c]) continue;
                            int at = t.CellAt(cells.X0 + (c % cells.W + 0.5f) * 0.5f,
                                cells.Z0 + (c / cells.W + 0.5f) * 0.5f);
                            if (at >= 0 && reach[at] > float.NegativeInfinity) wet++;
                        }

                        var fitted = Reached(kept, rise[gateO], reach[best0],
                            t.River[next0] + raise, raise,
                            wet * 0.5f,
                            t.X(gGate), t.Z(gGate), 2.0 * s,
                            30f, true, out string why);
                        // Taken from the kept pool's stored mouth before any replacement; −1 means
                        // the mouth is off the patch.
                        int tailCell = t.CellAt(kept.MouthX, kept.MouthZ);
                        if (fitted == null)
                        {
                            kept = null;
                            fate.Append("L");
                        }
                        else if (!ReferenceEquals(fitted, kept))
                        {
                            Place(fitted, t, gateO, from, crest);
                            Shape(fitted, t, tail, Joining(t, tail, reach, natural, own));
                            Brim(fitted, t);
                            kept = fitted;
                            fate.Append("C");
                        }
                        else if (kept.State != KeptPools.Phase.Held)
                        {
                            // In old mode the mouth counts as moved if it is off the patch,
                            // unreached, not natural or owned, if its Raise differs by TailMoved
                            // or more, or if the pool has no brim.
                            bool moves = old
                                ? tailCell < 0 || reach[tailCell] == float.NegativeInfinity
                                  || !natural[tailCell] || own[tailCell] >= 0
                                  || Math.Abs(Raise(t, tailCell) - raise) >= TailMoved
                                  || kept.Brim == null
                                : Moves(kept, t, tailCell, reach, natural, own, raise);
                            if (moves)
                            {
                                // After this copy, kept no longer equals claim, so the
                                // raised-piece reshape below is skipped for this step.
                                kept = kept.Copy();
                                kept.MouthX = t.X(from);
                                kept.MouthZ = t.Z(from);
                                fate.Append("C");
                            }
                        }
                    }
                }

                // claim is the record declared at the start of the step. The ReferenceEquals test
                // below passes only if kept has not been replaced since.
                var claim = declared.Count > 0 ? declared[0] : null;
                foreach (List<int> piece in Raised(t, null, reach, natural, origin))
                {
                    string way = WayRound(t, piece, null, reach, natural, own);
                    Top(piece, reach, rise, out int top, out int topCrest);
                    int housed = piece.Count(n => own[n] >= 0);
                    // The piece belongs to the pool if any of its cells is owned, or if it
                    // overlaps the kept pool.
                    if (housed > 0 || (kept != null && Overlaps(kept, t, piece)))
                    {
                        // At least half of the smaller of piece and pool must be owned. With a
                        // 40-cell piece and a 60-cell pool, housed must reach 20.
                        if (claim != null && ReferenceEquals(kept, claim) && stands[0]
                            && kept.State == KeptPools.Phase.Joined && kept.Dammed
                            && 2 * housed >= Math.Min(piece.Count, CellsOf(kept)))
                        {
                            // A way round out of the piece ends the pool.
                            if (way != null)
                            {
                                kept = null;
                                fate.Append("L");
                            }
                            else if (Math.Abs(piece.Count - CellsOf(kept)) > Margin * CellsOf(kept)
                                     && (old || !Falls(reach[top], dryK)))
                            {
                                // Reshaping needs a size difference above Margin of the pool's
                                // cells, and outside old mode Falls must reject the top reach
                                // against dryK.
                                kept = kept.Copy();
                                Shape(kept, t, piece, null);
                                Brim(kept, t);
                                fate.Append("C");
                            }
                        }
                    }
                    else if (way == null && piece.Count >= MinCells)
                    {
                        // dug ground outside any enclosure, not fed from elsewhere: a new pool
                        if (piece.Any(n => t.Ground[n] < t.Made[n] - 0.05f)
                            && !piece.Any(n => Cofferdams.InEnclosure(t.X(n), t.Z(n)))
                            && (old || Fed(t, piece, rise[topCrest], reach[top], dryK, now0) == null))
                        {
                            // Only one pool is tracked, so a second dug pool is just noted.
                            if (kept != null) fate.Append("+");
                            else
                            {
                                // The new pool is built from the piece's top cell and crest at
                                // this clock and gets a fixed key and id 9.
                                kept = DugFrom(t, piece, top, topCrest, origin, rise, crest, 2.0 * s);
                                kept.Key = WaterKey.Of("KP", new long[] { 1L, 2L, 9L });
                                kept.Id = 9;
                                fate.Append("M");
                            }
                        }
                    }
                }

                sb.Append(fate.Length > 0 ? fate.ToString() : ".");
            }

            // NaN unless the pool left after the last step is Held.
            heldAt = kept != null && kept.State == KeptPools.Phase.Held ? kept.Level : float.NaN;
            return sb.ToString();
        }

        // A pool held over a 10 x 10 bay, and three sample points beside it
        internal static KeptPools.Pool BrimSample(out Vector2 bank, out Vector2 low, out Vector2 far)
        {
            // The 40 by 20 patch has a bay of 10 by 10 at 33 in columns 15–24 and rows 5–14,
            // ground at 34 west of it and 35 elsewhere.
            Patch t = Patch.Of(0f, 0f, 40, 20);
            var inside = new List<int>();
            for (int n = 0; n < 40 * 20; n++)
            {
                int x = n % 40;
                int z = n / 40;
                bool bay = x >= 15 && x < 25 && z >= 5 && z < 15;

                // River and Outside are both 31, below every cell.
                t.River[n] = t.Outside[n] = 31f;
                t.Made[n] = 35f;
                t.Ground[n] = bay ? 33f : x < 15 ? 34f : 35f;
                if (bay) inside.Add(n);
            }

            // The level 34.29 stands 0.29 over the western ground at 34 and below the 35 bank to
            // the east.
            var pool = new KeptPools.Pool
            {
                State = KeptPools.Phase.Held,
                Level = 34.29f,
                Key = WaterKey.Of("KP", new long[] { 1L, 2L, 7L }),
                Id = 7
            };
            // Brim follows Shape, as everywhere in this file.
            Shape(pool, t, inside, null);
            Brim(pool, t);

            bank = new Vector2(t.X(425), t.Z(425));   // (25,10) - the bank east of the bay
            low = new Vector2(t.X(413), t.Z(413));    // (13,10) - the lower ground west of the bay
            far = new Vector2(t.X(431), t.Z(431));    // (31,10) - further east
            return pool;
        }

        // A bay held at 30.00 drains through a gap dug to 29.00 into a river at 29.60
        internal static bool BayTrip(out string said)
        {
            // The 30 by 20 patch has columns 0–2 made at 28 and the rest at 29. Columns 3–4 form a
            // wall at 30.5, cut to 29 in rows 9 and 10.
            Patch t = Patch.Of(0f, 0f, 30, 20);
            var pool = new List<int>();

            for (int n = 0; n < 30 * 20; n++)
            {
                int x = n % 30;
                int z = n / 30;
                bool notch = x >= 3 && x < 5;

                t.River[n] = t.Outside[n] = 29.6f;
                t.Made[n] = x < 3 ? 28f : 29f;
                t.Ground[n] = notch ? (z == 9 || z == 10 ? 29f : 30.5f) : t.Made[n];

                // The bay is columns 5–29, 25·20 = 500 cells, all at 29.
                if (x >= 5) pool.Add(n);
            }

            var base_ = new KeptPools.Pool
            {
                State = KeptPools.Phase.Held,
                Level = 30f,
                Rim = 30.5f,
                Key = WaterKey.Of("KP", new long[] { 1L, 2L, 6L }),
                Id = 6
            };
            Shape(base_, t, pool, null);

            // 600 = 30·20 cells. Bay cells are owned by pool 0, all others by none (−1), and every
            // amount is left at zero.
            int n0 = 600;
            var amount = new float[n0];
            var own = new int[n0];
            for (int m = 0; m < n0; m++) own[m] = -1;
            foreach (int p in pool) own[p] = 0;
            Analyse(t, amount, own, null, out var natural, out var reach, out var origin, out var rise,
                out var crest, out _);

            // Every bay cell lies at 29, so the strict comparison leaves the gate at pool[0].
            int lowest = -1, midAt = -1, gate = pool[0];
            foreach (int p in pool)
            {
                if (reach[p] > float.NegativeInfinity && (lowest < 0 || reach[p] > reach[lowest]))
                    lowest = p;
                if (midAt < 0 || rise[p] < rise[midAt]) midAt = p;
                if (t.Ground[p] < t.Ground[gate]) gate = p;
            }

            if (lowest < 0)
            {
                said = "the bay wasn't reached through its gap";
                return false;
            }

            // The drain must go out through the gap, to a cell outside the bay
            int entry = origin[lowest];
            // True only when the best-reached cell's origin lies outside the bay.
            bool throughGap = entry >= 0 && own[entry] < 0;

            int through = crest[midAt] >= 0 ? crest[midAt] : midAt;
            // Basin builds the storage curve. The volume is then read from it at 30 and Rig runs
            // once Speed is set.
            base_.Curve = Basin(t, pool, base_.Rim, base_.Level,
                reach, own, 0,
                null, out _, out base_.Ground, null, 0,
                null);
            base_.V = base_.Curve.VolumeOf(base_.Level);
            base_.Speed = 48f;
            KeptPools.Rig(base_);

            // The drain is judged at clock 0 with a width of 1 and a limit of 20; the result must
            // be Moving and flowing.
            var r = Reached(base_, rise[midAt], reach[lowest], t.River[gate] + Raise(t, entry),
                Raise(t, entry),
                1f,
                t.X(through), t.Z(through), 0.0, 20f, false, out _);

            if (r == null || r.State != KeptPools.Phase.Moving || !r.Flows)
            {
                said = "the bay didn't start draining as a reservoir";
                return false;
            }

            r.Speed = 48f;
            // The record is placed, aimed at its entry, shaped with its joining cells and given
            // nodes at the river's level, in that order, before any level is drawn.
            Place(r, t, midAt, entry, crest);
            Aim(r, t, entry);
            Shape(r, t, pool, Joining(t, pool, reach, natural, own));
            KeptPools.FillNodesFor(r, t.River[gate]);

            var all = new[] { r };
            float last = float.NegativeInfinity;
            float levelAt = float.NaN;
            // Cell 320 = 10·30 + 20 is column 20, row 10, inside the bay.
            float px = t.X(320), pz = t.Z(320);
            float stop = float.NaN;
            // Up to 2401 samples 0.05 apart. stop records the first clock at which the record is
            // spent.
            for (double s0 = 0; s0 <= 120; s0 += 0.05)
            {
                levelAt = KeptPools.DrawnFor(all, px, pz, t.River[gate], 0f, s0);
                last = Math.Max(last, levelAt);
                if (KeptPools.Spent(r, s0)) { stop = (float)s0; break; }
            }

            // From must lie within Level of 0.4 (30.00 − 29.60), and the drawn level must never
            // exceed 30 + Level. It must end within 0.051 of the river and stop before 120.
            bool pass = throughGap
                && !r.Over && !r.Dammed && Math.Abs(r.From - 0.4f) < Level
                && last <= 30f + Level
                && Math.Abs(levelAt - 29.6f) < 0.051f
                && !float.IsNaN(stop);

            said = FormattableString.Invariant(
                $"a bay held at 30.00 drained through a gap dug to 29.00, the river at 29.60, on the storage clock: its mouth outside it ({throughGap}), drawn at most {last:0.000}, {levelAt:0.000} at the end, let go after {stop:0.00} s");
            return pass;
        }

        // A square test patch: a basin of the given floor, a notch in its east wall, a shelf and the sea beyond
        internal static Patch TestBasin(float floor, float notch, int wide = 2)
        {
            Patch t = Patch.Of(0f, 0f, TestSide, TestSide);
            // The notch rows are centred: with wide 2 they are TestSide/2 − 1 and TestSide/2.
            int from = TestSide / 2 - wide / 2;
            for (int n = 0; n < TestSide * TestSide; n++)
            {
                int x = n % TestSide;
                int z = n / TestSide;
                bool cut = x >= 30 && x < 34 && z >= from && z < from + wide;
                bool shelf = x >= 34 && x < 41;
                bool sea = x >= 41;

                t.River[n] = t.Outside[n] = 28f;
                t.Made[n] = sea ? 27f : shelf ? 30f : 35f;
                // Basin cells take the floor height, notch cells the notch height, and the rest
                // their made height: 35 wall, a shelf at 30, then sea at 27. River and Outside are
                // 28.
                t.Ground[n] = InBasin(n) ? floor : cut ? notch : t.Made[n];
            }
            return t;
        }

        internal static bool InBasin(int c)
        {
            // Columns 10–29 and rows 12–31 make 400 cells. The notch starts at column 30, just
            // past the basin's east edge.
            return c % TestSide >= 10 && c % TestSide < 30 && c / TestSide >= 12 && c / TestSide < 32;
        }

        internal static KeptPools.Pool TestPool(Patch g, float level)
        {
            List<int> cells = Enumerable.Range(0, g.W * g.H).Where(InBasin).ToList();
            var pool = new KeptPools.Pool
            {
                State = KeptPools.Phase.Held,
                Level = level,
                Rim = 35f,
                Key = WaterKey.Of("KP", new long[] { 1L, 2L, 11L }),
                Id = 11
            };
            // Only shaped, with no Brim; Judged does the rest.
            Shape(pool, g, cells, null);
            return pool;
        }

        // Judges a single declared pool against the patch as it now is; null when it is gone
        internal static KeptPools.Pool Judged(Patch g, KeptPools.Pool r, List<DoorPiece> doors, double clock,
            float sea, out string why, out float came, out float went)
        {
            var declared = new List<KeptPools.Pool> { r };
            List<Doorway> doorways = Doors(g, declared, doors);
            // The pool is the only one declared, so index 0 of best and claimed is always it.
            Known(g, declared, clock, out _, out float[] amount, out float[] keep, out int[] own, out var claimed);
            Analyse(g, amount, own, null, out var natural, out var reach, out var origin, out var rise,
                out var crest, out var mouth);
            var laid = new Laid
            {
                G = g, Reach = reach, M = rise, Origin = origin, CrestAt = crest, Mouth = mouth,
                Own = own, Natural = natural, Doors = doorways
            };
            // The same test as FallTrip's: unreached cells below the higher of outside and kept
            // level.
            var pieces = Pieces(g, c => reach[c] == float.NegativeInfinity
                                        && g.Ground[c] < Math.Max(g.Outside[c], keep[c]));
            Holders(pieces, own, 1, out _, out var best, out _);

            // Zeroed so that the early return below has its out values assigned.
            came = went = 0f;
            if (best[0] < 0)
            {
                why = "no piece holds it";
                return r;
            }

            var held = new HashSet<int>(pieces[best[0]]);
            // Hold gets only those claimed cells that lie in the matched piece.
            var hold = Hold(r, laid, pieces[best[0]], claimed[0].Where(held.Contains).ToList(), 0, clock, sea, 0f,
                out bool gone, out came, out went, out why, null);
            if (hold != null && hold.Flows)
            {
                hold.Speed = 48f;
                // Any door way with a positive ramp gets a ramp of 6.25 before Rig.
                for (int x = 0; x < hold.Ways.Length; x++)
                    if (hold.Ways[x].E.Kind == ElementKind.Door && hold.Ways[x].Gate.Ramp > 0.0)
                        hold.Ways[x].Gate.Ramp = 6.25;
                KeptPools.Rig(hold);
            }

            // A gone result gives null. Otherwise the new record is returned, or the input
            // unchanged when Hold returned null.
            if (gone) return null;
            return hold ?? r;
        }

        // A flat-bottomed pool of the given area spilling over one crest
        internal static KeptPools.Pool Flat(float area, float bed, float level, float sill, float width, float tail)
        {
            // 200 rows of 5 cm cover 10 m above the bed. Volume grows linearly: with area 100, row
            // 20 holds 100 m³ at 1 m, and Out stays zero.
            var curve = new StorageCurve
            {
                H0 = bed, Dh = 0.05f, V = new float[200], A = new float[200], Out = new float[200]
            };
            for (int c = 0; c < curve.V.Length; c++)
            {
                curve.V[c] = area * (c * 0.05f);
                curve.A[c] = area;
            }
            var crest = new Element { Kind = ElementKind.Crest, Sill = sill, Width = width };

            var pool = new KeptPools.Pool
            {
                State = KeptPools.Phase.Moving,
                Curve = curve,
                Key = WaterKey.Of("KP", new long[] { 1L, 2L, 12L }),
                Id = 12,
                Speed = 48f,
                T = 0.0,
                Target = float.NaN,
                Ago = new float[1],
                Was = new float[1],
                Ways = new[]
                {
                    new KeptPools.Way { E = crest, Tail = tail, Into = 1, Flow = Table(curve, crest, tail) }
                },
                V = curve.VolumeOf(level),
                Level = level
            };
            KeptPools.Rig(pool);
            return pool;
        }

        // The depth over a weir's sill after t seconds, from d0, in closed form
        internal static float Weired(float d0, float k, float t)
        {
            // Solves dd/dt = −k·d^(3/2). For d0 0.04, k 0.016 and t 60, a = 5 + 0.48 = 5.48,
            // giving about 0.0333.
            float a = 1f / Mathf.Sqrt(d0) + 0.5f * k * t;
            return 1f / (a * a);
        }

        // Digging half a held pool's floor deeper keeps its water and lowers its level
        internal static bool DigTrip(out string said)
        {
            // The notch is cut to 35, the height of the wall, so the basin has no outlet.
            Patch t = TestBasin(30f, 35f, 2);
            // 400 cells 1 m deep are expected to hold 100 m³, that is 0.25 m² a cell.
            var first = Judged(t, TestPool(t, 31f), null, 0.0, 30f, out _, out _, out _);
            var again = Judged(t, first, null, 1.0, 30f, out _, out _, out _);
            for (int n = 0; n < t.W * t.H; n++)
                if (InBasin(n) && n % TestSide < 20)
                    t.Ground[n] = 29.5f;
            var deeper = Judged(t, first, null, 2.0, 30f, out _, out float came, out float went);
            float drop = first.Level - deeper.Level;
            float expected = 0.25f;

            // The water volume must be unchanged, nothing must come or go, and the ground array
            // must be replaced.
            bool pass = first.Stores && first.State == KeptPools.Phase.Held
                && Math.Abs(first.V - 100f) < 0.01f && Math.Abs(first.Level - 31f) < 0.0001f
                && ReferenceEquals(again, first)
                && deeper != null && deeper.Stores && deeper.State == KeptPools.Phase.Held
                && deeper.V == first.V && came == 0f && went == 0f && deeper.Ground != first.Ground
                && Math.Abs(drop - expected) < 0.0001f;

            said = FormattableString.Invariant(
                       $"a flat 100 m² pool held at 31.00 (an older record: its level becomes {first.V:0.00} m³ on its first table, at {first.Level:0.0000}); judged again unchanged, the same record (its table kept: {ReferenceEquals(again, first)}); ")
                   + FormattableString.Invariant(
                       $"half its floor dug 0.5 m deeper: {(deeper != null ? deeper.V : float.NaN):0.00} m³ (the same water: {deeper != null && deeper.V == first.V}), standing at {(deeper != null ? deeper.Level : float.NaN):0.0000}, {drop:0.0000} m lower ({expected:0.0000} by V_dug / A)");
            return pass;
        }

        // Earth put into a held pool raises it, and past its rim it spills over the notch
        internal static bool FillTrip(out string said)
        {
            Patch t = TestBasin(30f, 31f, 2);
            // At 0.9 m deep the pool holds 90 m³.
            var first = Judged(t, TestPool(t, 30.9f), null, 0.0, 30f, out _, out _, out _);
            // Eight cells of row 12 raised 0.5 m: 8·0.25·0.5 = 1 m³, or 1 cm over 100 m².
            for (int x = 10; x < 18; x++)
                t.Ground[12 * TestSide + x] = 30.5f;
            var again = Judged(t, first, null, 1.0, 30f, out _, out _, out _);

            int filled = 0;
            // 56 cells from row 13 on: two full rows of 20, then 16 of row 15, each raised 0.95 m,
            // for 56·0.25·0.95 = 13.3 m³.
            for (int z = 13; z < 32 && filled < 56; z++)
                for (int x = 10; x < 30 && filled < 56; x++, filled++)
                    t.Ground[z * TestSide + x] = 30.95f;
            var spilt = Judged(t, again, null, 2.0, 30f, out _, out _, out _);

            bool spills = spilt != null && spilt.Flows && spilt.Ways.Length == 1
                          && spilt.Ways[0].E.Kind == ElementKind.Crest;
            float over = float.NaN;
            float outNow = float.NaN;
            float onRows = float.NaN;
            float atLevel = float.NaN;
            float later = float.NaN;
            float stepped = float.NaN;
            float closed = float.NaN;
            float k = 0.016f;
            if (spills)
            {
                over = spilt.Level - 31f;
                // The weir rate at 5 cm over a 31 sill with a 28 tail gives the per-step factor
                // rate, applied five times to get stepped.
                float weir = Element.Weir(31.05f, 28f, 31f, 1f);
                float rate = 12f * weir / 5f;
                outNow = KeptPools.OutNow(spilt, spilt.V, spilt.T, false);
                // The table's outflow is expected to be the 5 cm row value scaled by over / 0.05.
                onRows = weir * over / 0.05f;
                atLevel = Element.Weir(spilt.Level, 28f, 31f, 1f);
                // The grid level is read 1.25 clock units on, and the closed form is taken at 60
                // s; with Speed 48, 1.25·48 = 60.
                later = spilt.Curve.LevelOf(KeptPools.StoredOnGrid(spilt, spilt.T + 1.25)) - 31f;
                stepped = over / Mathf.Pow(1f + rate, 5f);
                closed = Weired(over, k, 60f);
            }

            // The spill must keep the same water and a 1 m crest at 31 over a tail at 28. Outflow
            // must match the row value, and the stepped and closed forms must agree with the later
            // level.
            bool pass = first.Stores && Math.Abs(first.V - 90f) < 0.01f
                && again != null && again.State == KeptPools.Phase.Held
                && Math.Abs(again.Level - first.Level - 0.01f) < 0.0001f && again.V == first.V
                && spills
                && Math.Abs(spilt.Ways[0].E.Sill - 31f) < 0.0001f
                && Math.Abs(spilt.Ways[0].E.Width - 1f) < 0.0001f
                && Math.Abs(spilt.Ways[0].Tail - 28f) < 0.0001f
                && spilt.V == first.V
                && Math.Abs(outNow - onRows) < 1e-05f
                && Math.Abs(later - stepped) < 1e-05f
                && Math.Abs(later - closed) < Level;

            float againLevel = again != null ? again.Level : float.NaN;
            said = FormattableString.Invariant(
                       $"earth into a 100 m² pool at 30.90 under a 31.00 rim: 1 m³ in, {againLevel:0.0000} ({(againLevel - first.Level) * 100f:0.00} cm up; 1 / A = 1.00 cm), held; 13.3 m³ more, {(spills ? spilt.Level : float.NaN):0.0000}: ")
                   + FormattableString.Invariant(
                       $"over its rim, it spills over it ({(spills ? spilt.Ways[0].E.Width : float.NaN):0.00} m wide into the water beyond at {(spills ? spilt.Ways[0].Tail : float.NaN):0.00}), the same water ({spills && spilt.V == first.V}), at {outNow:0.00000} m³/s ")
                   + FormattableString.Invariant(
                       $"(the dams' weir on the table's 5 cm rows {onRows:0.00000}; exactly at its level {atLevel:0.00000}); {later * 100f:0.0000} cm over its rim 60 model s on ({stepped * 100f:0.0000} by the rows' law, stepped; the weir's own closed form {closed * 100f:0.0000})");
            return pass;
        }
    }
}
