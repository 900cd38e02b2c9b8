/*
 * Manages kept water pools on the server as they move between held, moving and joined states. Hold
 * rebuilds a pool over its cells: it finds its mouth and rim, takes its water as a volume or a
 * level, fits that to a fresh storage table, and builds the crest and gate ways water can leave
 * by. Update runs once per pass: it moves pools whose motion is due, wakes held pools whose
 * outside water moved, then hands the remaining pools to the cheap or the unwatched check. Record
 * changes mostly go through Replace, which checks the volume balance, snapshots the old records
 * through Mark, and writes a status line. Update then reports the changes through
 * KeptPools.Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class KeptPoolsServer
    {
        /// <summary>
        /// Rebuilds pool r over its seed cells and returns the new record. It returns null with
        /// gone set when too little water stands to keep it, and null with gone still false when
        /// nothing that matters changed. came and went count volume added to or removed from the
        /// balance; why is the status text or null.
        /// </summary>
        internal static KeptPools.Pool Hold(KeptPools.Pool r, KeptPoolsServer.Laid at, List<int> piece,
            List<int> seeds, int self, double clock, float sea, float split, out bool gone, out float came,
            out float went, out string why, KeptPoolsServer.Side side = null)
        {
            var g = at.G;
            gone = false;
            came = went = 0f;
            why = null;
            // An empty seed list falls back to the whole piece, so seeds[0] below always exists.
            if (seeds.Count == 0) seeds = piece;
            var mouth = -1;
            var rim = seeds[0];
            // mouth is the seed with the lowest finite exit level in at.M, and rim is the seed on
            // the lowest ground. With no finite entry, mouth stays -1 and the rim level stays
            // infinite.
            foreach (var c in seeds)
            {
                if (!float.IsInfinity(at.M[c]) && (mouth < 0 || at.M[c] < at.M[mouth])) mouth = c;
                if (g.Ground[c] < g.Ground[rim]) rim = c;
            }
            var mouthCell = mouth >= 0 ? at.Mouth[mouth] : -1;
            var rimLevel = mouth >= 0 ? at.M[mouth] : float.PositiveInfinity;
            float carried = float.NaN, drawn = float.NaN;
            bool joined = false, clear = false;
            KeptPools.Pool p;
            // Each branch fills just one of carried (a volume) or drawn (a level); the other stays
            // NaN until the basin can turn it into the missing one. Storing pools keep their
            // volume; held level-only pools keep their level.
            if (r.Stores)
            {
                p = r.Copy();
                carried = KeptPools.StoredOnGrid(r, clock);
            }
            else if (r.State == KeptPools.Phase.Held)
            {
                p = r.Copy();
                drawn = r.Level;
            }
            else
            {
                // Pools that are moving or joined are first cut off at the rim level, drawn from
                // the river at the rim cell. If CutOff has nothing to change, a plain copy is used
                // instead.
                p = KeptPoolsServer.CutOff(r, rimLevel, g.River[rim] + KeptPoolsServer.Raise(g, mouthCell),
                    clock, sea, KeptPoolsServer.Lowered(g, r), out why) ?? r.Copy();
                // A pool exchanging water over sills keeps the volume its course reaches now. Its
                // reason text is cleared so the joined messages further down can set it.
                if (r.Exchanges)
                {
                    carried = KeptPools.CourseAt(r, clock);
                    clear = clock >= KeptPools.CourseEnd(r);
                    joined = true;
                    why = null;
                }
                else
                    drawn = p.Level;
            }
            // The level handed to Basin comes from drawn when known, or else from the old table's
            // level for the carried volume.
            var leveled = !float.IsNaN(drawn) ? drawn : r.Curve.LevelOf(carried);
            StorageCurve basin;
            float[] agrees;
            uint vision;
            // A given side supplies a ready table, the agrees array and the ground hash, so Basin
            // is not run.
            if (side != null)
            {
                basin = side.Curve;
                agrees = side.E;
                vision = side.Hash;
            }
            else
                basin = KeptPoolsServer.Basin(g, seeds, rimLevel, leveled, at.Reach, at.Own, self, at.Dam,
                    out agrees, out vision, r.Stores ? r.Curve : null, r.Ground, at.M);
            // A level-only pool gets its volume from the new table. Only water that was not
            // already held counts as arriving, so for moving or joined pools it is added to came.
            if (float.IsNaN(carried))
            {
                carried = basin.VolumeOf(drawn);
                if (!r.Stores && r.State != KeptPools.Phase.Held) came = carried;
            }
            // was is the level the old table gives for the same volume; it is NaN unless r had a
            // table.
            var was = r.Stores || r.Exchanges ? r.Curve.LevelOf(carried) : float.NaN;
            // split is clamped to 0..carried and moves from the pool into went. For example, split
            // 3 with 10 m³ leaves 7 and adds 3 to went; split 15 removes all 10; a negative split
            // removes nothing.
            var gone2 = Math.Min(Math.Max(split, 0f), carried);
            carried -= gone2;
            went += gone2;
            var level = basin.LevelOf(carried);
            // When the water overflows the top of the table and that top stands lower than Deep -
            // TailMoved over the rim ground, the basin is rebuilt from 2 m above its old top. The
            // old table and ground hash are not passed this time.
            if (carried > basin.V[basin.V.Length - 1]
                && basin.LevelAt(basin.V.Length - 1) < g.Ground[rim] + KeptPoolsServer.Deep - KeptPoolsServer.TailMoved)
            {
                basin = KeptPoolsServer.Basin(g, seeds, rimLevel, basin.LevelAt(basin.V.Length - 1) + 2f, at.Reach,
                    at.Own, self, at.Dam, out agrees, out vision, null, 0, at.M);
                level = basin.LevelOf(carried);
            }
            // Rose only logs when the new table puts the same water higher than the old level,
            // though it would fit under that level on these cells.
            KeptPoolsServer.Rose(r, g, seeds, carried, was, level);
            // Volume past the table's top entry leaves as spill and is counted in went.
            if (carried > basin.V[basin.V.Length - 1])
            {
                went += carried - basin.V[basin.V.Length - 1];
                carried = basin.V[basin.V.Length - 1];
            }
            // A level over the sea cap is lowered to the cap, and whatever volume lies above the
            // capped level counts as gone.
            var free = KeptPoolsServer.Cap(level, sea, out var capped);
            if (capped)
            {
                var room = basin.VolumeOf(free);
                went += Math.Max(0f, carried - room);
                carried = Math.Min(carried, room);
                level = free;
            }
            var cells = new List<int>();
            // Cells whose agrees entry lies below the level are the pool's cells. The pool is kept
            // only with at least MinCells of them and at least one cell whose ground is 5 cm or
            // more under the level.
            for (var c = 0; c < agrees.Length; c++) if (agrees[c] < level) cells.Add(c);
            if (cells.Count < KeptPoolsServer.MinCells
                || !cells.Any(c => g.Ground[c] < level - 0.05f))
            {
                gone = true;
                went += carried;
                why = FormattableString.Invariant($"no water 5 cm deep stands in it now ({carried:0.0} m³ at {level:0.00} over its basin as the ground stands): let go");
                return null;
            }
            // From here the copy is reset to a freshly held pool on the new table: no course, no
            // target, no path, and empty history arrays.
            p.State = KeptPools.Phase.Held;
            p.Course = null;
            p.Every = 0f;
            p.Curve = basin;
            p.Ground = vision;
            p.V = carried;
            p.T = clock;
            p.Speed = (float)WaterNet.ModelSpeed;
            p.Level = level;
            p.Capped = capped;
            p.Rim = rimLevel;
            p.Target = float.NaN;
            p.Dammed = p.Over = false;
            p.Path = null;
            p.Usual = level;
            p.Ago = new float[0];
            p.Was = new float[0];
            var ways = new List<KeptPools.Way>();
            // A crest way is built only when the water stands over the rim and a mouth exists. It
            // sits at the mouth's crest cell when CrestAt has one, otherwise at the mouth cell
            // itself.
            if (level > rimLevel && mouth >= 0)
            {
                var crest = at.CrestAt[mouth] >= 0 ? at.CrestAt[mouth] : mouth;
                // The tail is the outside water level at a natural mouth cell; any other mouth
                // gets negative infinity, and its Into is then 0.
                var tail = mouthCell >= 0 && at.Natural[mouthCell] ? g.Outside[mouthCell] : float.NegativeInfinity;
                var c = new Element
                {
                    Kind = ElementKind.Crest,
                    Sill = rimLevel,
                    Width = CrestWidth(g, agrees, rimLevel),
                    X = g.X(crest),
                    Z = g.Z(crest),
                };
                // The inward facing runs from the crest toward the rim cell. When the two are
                // under about 1 cm apart, it falls back to +X so normalizing never divides by
                // zero.
                var face = new Vector2(g.X(rim) - c.X, g.Z(rim) - c.Z);
                face = face.sqrMagnitude > 1e-4f ? face.normalized : Vector2.right;
                ways.Add(new KeptPools.Way
                {
                    E = c,
                    Tail = tail,
                    ToX = mouthCell >= 0 ? g.X(mouthCell) : c.X,
                    ToZ = mouthCell >= 0 ? g.Z(mouthCell) : c.Z,
                    Into = float.IsNegativeInfinity(tail) ? (byte)0 : Into(g, mouthCell),
                    InX = face.x,
                    InZ = face.y,
                    Flow = Table(basin, c, tail),
                });
            }
            // Gates adds the remaining ways after the crest, so a crest, when one exists, is
            // always Ways[0].
            ways.AddRange(Gates(at, p, r, agrees, rimLevel, basin, clock));
            p.Ways = ways.ToArray();
            KeptPools.Rig(p);
            // A calm pool stays held and keeps only its doors; crest and gate ways are dropped and
            // it is rigged again.
            if (Calm(p, carried, clock))
            {
                p.Ways = p.Ways.Where(w => w.E.Kind == ElementKind.Door).ToArray();
                KeptPools.Rig(p);
            }
            else
            {
                p.State = KeptPools.Phase.Moving;
                // A moving pool continues r's outflow history when r flowed. Otherwise it starts
                // with one-entry arrays.
                if (r.Flows) r.History.Knots(clock, KeptPools.OutNow(r, KeptPools.StoredOnGrid(r, clock), clock, true),
                    out p.Ago, out p.Was);
                else
                {
                    p.Ago = new float[1];
                    p.Was = new float[1];
                }
                var way = p.Ways[0];
                // From is the head over the higher of the tail and the sill: level 12, sill 11,
                // tail 10.5 gives 1. A tail of negative infinity leaves just the sill.
                p.From = level - Math.Max(way.Tail, way.E.Sill);
                p.Sill = way.E.Sill;
                p.Gap = way.E.Width;
                p.GapX = way.E.X;
                p.GapZ = way.E.Z;
                p.InX = way.InX;
                p.InZ = way.InZ;
                // The flow area is floored at 0.25 m² so a nearly empty table still passes water.
                p.Through = Math.Max(basin.AreaOf(carried), 0.25f);
            }
            // At marks when the state began, so it is kept only when a storing pool keeps its
            // state.
            if (r.State != p.State || !r.Stores) p.At = clock;
            KeptPoolsServer.Place(p, g, mouth, mouthCell, at.CrestAt);
            // When the ground hash, rim, state, ways and cap all match the stored pool and nothing
            // was split away, the rebuild is dropped and null is returned with gone still false.
            if (r.Stores && r.Curve != null && vision == r.Ground
                && Math.Abs(rimLevel - r.Rim) <= KeptPoolsServer.TailMoved
                && r.State == p.State && split <= 0f && KeptPoolsServer.SameWays(r.Ways, p.Ways)
                && r.Brim != null && r.Path == null && !capped)
                return null;
            KeptPoolsServer.Shape(p, g, cells);
            KeptPoolsServer.Brim(p, g);
            // A joined pool's reason replaces any other; the wording depends on whether its course
            // had ended.
            if (joined)
                why = clear
                    ? FormattableString.Invariant($"the water passing over the sills between it and the pools it was joined to has settled: held at {level:0.00} ({carried:0.0} m³)")
                    : FormattableString.Invariant($"cut apart on the way from the pools it was passing water with over sills: its {carried:0.0} m³ held at {level:0.00}");
            // Without an earlier reason, the text covers a spill or gate, or a level change
            // greater than Together. Notes on split-off and capped water are added only on this
            // path.
            if (why == null)
            {
                var was3 = !float.IsNaN(was) ? was : r.Level;
                why = p.State == KeptPools.Phase.Moving
                    ? level > rimLevel
                        ? FormattableString.Invariant($"its water ({carried:0.0} m³) stands at {level:0.00} over its rim ({rimLevel:0.00}) now{(KeptPoolsServer.Lowered(g, r) ? ", its rim dug down" : "")}: it spills over it ({p.Ways[0].E.Width:0.0} m of it)")
                        : FormattableString.Invariant($"a gate in its rim passes water at {level:0.00} ({carried:0.0} m³)")
                    : Math.Abs(level - was3) > KeptPoolsServer.Together
                        ? FormattableString.Invariant($"the ground under its water changed: its {carried:0.0} m³ stand at {level:0.00} now ({level - was3:+0.00;-0.00} m)")
                        : null;
                if (gone2 > 0) why = (why != null ? why + "; " : "")
                    + FormattableString.Invariant($"{gone2:0.0} m³ cut away from it with the ground cut across it");
                if (capped) why = (why != null ? why + "; " : "")
                    + FormattableString.Invariant($"stopped at the cap ({free:0.00}): the water over it is gone");
            }
            return p;
        }

        /// <summary>
        /// Steps a moving, flowing pool: it is let go or joined when level with the outside of its
        /// joined way, held when calm, or rewritten when a way's tail moved.
        /// </summary>
        private static void Run(KeptPools.Pool r, double clock, float sea)
        {
            var app = KeptPools.StoredOnGrid(r, clock);
            var level = r.Curve.LevelOf(app);
            var joined = KeptPools.Joins(r);
            // Within 5 cm of the joined way's tail, an overtopped or dammed pool becomes joined at
            // the level DrawnAt gives; any other pool is dropped.
            if (joined >= 0 && Math.Abs(level - r.Ways[joined].Tail) <= 0.05f)
            {
                if (r.Over || r.Dammed)
                    KeptPoolsServer.Replace(r, KeptPoolsServer.Settled(r, clock,
                        KeptPoolsServer.DrawnAt(r, clock, sea, out var _)), null, 0f, 0f);
                else
                    KeptPoolsServer.Replace(r, null,
                        "level with the water outside through the gap: let go", 0f, 0f);
                return;
            }
            // A calm pool is held at its current volume with only its door ways. Its level comes
            // from its own table.
            if (KeptPoolsServer.Calm(r, app, clock))
            {
                var h = r.Copy();
                h.State = KeptPools.Phase.Held;
                h.V = app;
                h.T = clock;
                h.Level = h.Curve.LevelOf(app);
                h.At = clock;
                h.Usual = h.Level;
                h.Ways = r.Ways.Where(w => w.E.Kind == ElementKind.Door).ToArray();
                h.Ago = new float[0];
                h.Was = new float[0];
                KeptPools.Rig(h);
                KeptPoolsServer.Replace(r, h, FormattableString.Invariant(
                    $"its water settled at {h.Level:0.00} ({app:0.0} m³): nothing passes its ways now"), 0f, 0f);
                return;
            }
            bool moved;
            // When no tail moved, the record stays as it is and nothing is written.
            var ways = KeptPoolsServer.Retailed(r, clock, sea, out moved);
            if (!moved) return;
            var c = r.Copy();
            c.Ways = ways;
            c.V = app;
            c.T = clock;
            c.Level = level;
            r.History.Knots(clock, KeptPools.OutNow(r, app, clock, true), out c.Ago, out c.Was);
            KeptPools.Rig(c);
            // Nothing is logged here; Replace still checks the volume balance, with nothing coming
            // or going.
            KeptPoolsServer.Replace(r, c, null);
        }

        /// <summary>
        /// Starts a held, storing pool moving again when the water beyond one of its ways moved
        /// enough to make it flow. If it is still calm, the new tails are not written back.
        /// </summary>
        private static void Wake(KeptPools.Pool r, double clock, float sea)
        {
            var ways = KeptPoolsServer.Retailed(r, clock, sea, out var moved);
            if (!moved) return;
            var p = r.Copy();
            p.Ways = ways;
            p.T = clock;
            KeptPools.Rig(p);
            if (KeptPoolsServer.Calm(p, p.V, clock)) return;
            p.State = KeptPools.Phase.Moving;
            p.At = clock;
            p.Ago = new float[1];
            p.Was = new float[1];
            KeptPoolsServer.Replace(r, p, FormattableString.Invariant(
                $"the water beyond its gate moved: it passes water at {p.Level:0.00}"));
        }

        /// <summary>
        /// Returns a copy of r's ways with fresh tails. moved reports whether any way changed. Ways
        /// with Into 0 have no outside water and are skipped.
        /// </summary>
        private static KeptPools.Way[] Retailed(KeptPools.Pool r, double clock, float sea, out bool moved)
        {
            moved = false;
            var ways = (KeptPools.Way[])r.Ways.Clone();
            for (var i = 0; i < ways.Length; i++)
            {
                if (ways[i].Into == 0) continue;
                var w = KeptPoolsServer.TailAt(ways[i].ToX, ways[i].ToZ, clock, sea);
                var was = ways[i].Tail;
                // A tail changes only when TailAt gives a number, the old or new tail reaches
                // within 5 cm of the sill, and it moved by at least TailMoved. With sill 10, tails
                // 8 and then 9 stay below 9.95, so nothing changes.
                if (!float.IsNaN(w) && Math.Max(w, was) > ways[i].E.Sill - 0.05f && Math.Abs(w - was) >= KeptPoolsServer.TailMoved)
                {
                    ways[i].Tail = w;
                    // The flow table is recomputed against the new tail on the pool's own curve.
                    ways[i].Flow = KeptPoolsServer.Table(r.Curve, ways[i].E, w);
                    moved = true;
                }
            }
            return ways;
        }

        /// <summary>
        /// Compares now's volume with what was held at now's time, plus came and minus went.
        /// </summary>
        internal static bool Balance(KeptPools.Pool was, KeptPools.Pool now, float came, float went,
            out float miss)
        {
            return KeptPoolsServer.Tally(was, now.V, KeptPools.WaterAt(was, now.T), came, went, out miss);
        }

        /// <summary>
        /// Checks a rise in level on a new table. It fails when the water would still fit under the
        /// old level stood over these cells. Failures are counted and written at most once a minute
        /// of real time.
        /// </summary>
        private static bool Rose(KeptPools.Pool r, KeptPoolsServer.Patch g, List<int> seeds, float water,
            float stood, float level)
        {
            // Nothing to check when there was no old level or the rise is no more than TailMoved.
            if (float.IsNaN(stood) || level <= stood + KeptPoolsServer.TailMoved) return true;
            var room = KeptPoolsServer.Room(g, seeds, stood);
            KeptPoolsServer.balanced++;
            if (!KeptPoolsServer.Lost(water, room, stood, level)) return true;
            KeptPoolsServer.unbalanced++;
            KeptPoolsServer.worstBalance = Math.Max(KeptPoolsServer.worstBalance, level - stood);
            var now = Time.realtimeSinceStartup;
            if (now - KeptPoolsServer.balanceSaid > 60f)
            {
                KeptPoolsServer.balanceSaid = now;
                Status.Write(FormattableString.Invariant($"pools: {r.Id} at ({r.MidX:0}, {r.MidZ:0}): the volume balance failed: its {water:0.000} m³ stand at {level:0.00} on its table, but fit under {stood:0.00}, where they stood, over the cells it covered ({room:0.000} m³ of room there, the ground as it stands): ")
                    + FormattableString.Invariant($"its table lost room the ground didn't ({KeptPoolsServer.unbalanced} of {KeptPoolsServer.balanced} checks so far; said at most once a minute)"));
            }
            return false;
        }

        /// <summary>
        /// Volume below level over the cells, with each cell taken as 0.5 by 0.5 m. Grounds 1.0,
        /// 1.5 and 2.5 under level 2 give depths 1, 0.5 and 0, so 1.5 × 0.25 = 0.375 m³.
        /// </summary>
        internal static float Room(KeptPoolsServer.Patch g, List<int> cells, float level)
        {
            double sum = 0;
            foreach (var c in cells) sum += Math.Max(0d, (double)level - g.Ground[c]);
            return (float)(sum * 0.5 * 0.5);
        }

        internal static bool Lost(float water, float room, float stood, float level)
        {
            return level > stood + KeptPoolsServer.TailMoved && KeptPoolsServer.Fits(water, room);
        }

        /// <summary>
        /// Allows a relative slack of 1e-4 of the room, with at least 1 m³ counted, plus Level.
        /// Room 1000 allows 0.1 plus Level.
        /// </summary>
        internal static bool Fits(float water, float room)
        {
            return water <= room + 1e-4f * Math.Max(room, 1f) + KeptPoolsServer.Level;
        }

        /// <summary>
        /// Same slack as Fits, but on both sides of the expected value.
        /// </summary>
        internal static bool Within(float now, float expected)
        {
            return Math.Abs(now - expected) <= 1e-4f * Math.Max(Math.Abs(expected), 1f) + KeptPoolsServer.Level;
        }

        /// <summary>
        /// Expected volume is before + came - went. before 10, came 2 and went 3 expect 9, so
        /// holding 9.5 gives miss +0.5. The counters and the once-a-minute limit are shared with
        /// Rose.
        /// </summary>
        private static bool Tally(KeptPools.Pool was, float now, float before, float came, float went,
            out float miss)
        {
            var expected = before + came - went;
            miss = now - expected;
            KeptPoolsServer.balanced++;
            if (KeptPoolsServer.Within(now, expected)) return true;
            KeptPoolsServer.unbalanced++;
            KeptPoolsServer.worstBalance = Math.Max(KeptPoolsServer.worstBalance, Math.Abs(miss));
            var t = Time.realtimeSinceStartup;
            if (t - KeptPoolsServer.balanceSaid > 60f)
            {
                KeptPoolsServer.balanceSaid = t;
                Status.Write(FormattableString.Invariant($"pools: {was.Id} at ({was.MidX:0}, {was.MidZ:0}): the volume balance failed: it holds {now:0.000} m³, where its water before ({before:0.000}) and what came ({came:0.000}) and went ({went:0.000}) say {expected:0.000} ({miss:+0.000;-0.000} m³; {KeptPoolsServer.unbalanced} of {KeptPoolsServer.balanced} checks so far; said at most once a minute)"));
            }
            return false;
        }

        /// <summary>
        /// Returns a held copy of r: a flowing pool keeps its table and gets its volume from the
        /// grid, while a level-only pool gets a new basin at its rim and the volume under its
        /// level. Only door ways are kept.
        /// </summary>
        private static KeptPools.Pool HeldNow(KeptPools.Pool r, KeptPoolsServer.Laid at, List<int> cells,
            int self, double clock)
        {
            var p = r.Copy();
            if (r.Flows)
            {
                p.V = KeptPools.StoredOnGrid(r, clock);
                p.Level = r.Curve.LevelOf(p.V);
            }
            else
            {
                // A pool with no rim recorded is built with an unbounded rim.
                p.Curve = KeptPoolsServer.Basin(at.G, cells, float.IsNaN(r.Rim) ? float.PositiveInfinity : r.Rim,
                    r.Level, at.Reach, at.Own, self, at.Dam, out _, out p.Ground);
                p.V = p.Curve.VolumeOf(r.Level);
            }
            p.State = KeptPools.Phase.Held;
            p.T = clock;
            p.Speed = (float)WaterNet.ModelSpeed;
            p.Ways = p.Ways.Where(w => w.E.Kind == ElementKind.Door).ToArray();
            p.Ago = new float[0];
            p.Was = new float[0];
            KeptPools.Rig(p);
            return p;
        }

        /// <summary>
        /// Points every way that is not a door at the mouth cell and resets its Into; it does
        /// nothing when there is no mouth cell.
        /// </summary>
        private static void Aim(KeptPools.Pool p, KeptPoolsServer.Patch g, int mouthCell)
        {
            if (mouthCell < 0) return;
            for (var i = 0; i < p.Ways.Length; i++)
            {
                if (p.Ways[i].E.Kind == ElementKind.Door) continue;
                p.Ways[i].ToX = g.X(mouthCell);
                p.Ways[i].ToZ = g.Z(mouthCell);
                p.Ways[i].Into = KeptPoolsServer.Into(g, mouthCell);
            }
        }

        /// <summary>
        /// Moves a level-only moving pool forward to now. Pools that are not moving, are merging,
        /// or have a table come back unchanged.
        /// </summary>
        private static KeptPools.Pool Upgrade(KeptPools.Pool p, double clock)
        {
            if (p.State != KeptPools.Phase.Moving || p.Merging || p.Curve != null) return p;
            var reached = KeptPools.Moved(p, clock, out var ended, out var moved);
            // A finished move gives a joined pool at its usual level when overtopped or dammed,
            // and null otherwise.
            if (ended)
                return p.Over || p.Dammed ? KeptPoolsServer.Settled(p, clock, p.Usual) : null;
            var b = p.Copy();
            b.State = KeptPools.Phase.Held;
            // The sea level comes from ZoneSystem, or is 30 when there is none.
            b.Level = KeptPoolsServer.Cap(p.Usual + reached, ZoneSystem.instance != null
                ? ZoneSystem.instance.m_waterLevel : 30f, out b.Capped);
            b.At = clock;
            b.Path = null;
            b.Target = float.NaN;
            b.Over = b.Dammed = false;
            return b;
        }

        /// <summary>
        /// With sea 30, any level over 30 + Dams.Cap returns 30 + Dams.Cap with capped set; lower
        /// levels pass through.
        /// </summary>
        internal static float Cap(float level, float sea, out bool capped)
        {
            capped = level > sea + Dams.Cap;
            return capped ? sea + Dams.Cap : level;
        }

        /// <summary>
        /// Holds a pool at its new rim. It returns null for a held pool whose level and rim need no
        /// change; every other case returns a held copy.
        /// </summary>
        internal static KeptPools.Pool CutOff(KeptPools.Pool r, float rim, float drawn, double clock,
            float sea, bool dug, out string said)
        {
            said = null;
            var b = r.Copy();
            b.Rim = rim;
            switch (r.State)
            {
                case KeptPools.Phase.Held:
                    // A held pool spills down to a rim lower than its water by more than Together;
                    // dug only picks the wording.
                    if (rim < r.Level - KeptPoolsServer.Together)
                    {
                        b.Level = KeptPoolsServer.Cap(rim, sea, out b.Capped);
                        b.At = clock;
                        said = dug
                            ? FormattableString.Invariant($"its rim was dug down to {rim:0.00}, under its water ({r.Level:0.00}): spilled to it")
                            : FormattableString.Invariant($"the ground at its old rim is as it was, but its lowest way out now stands at {rim:0.00}, under its water ({r.Level:0.00}): spilled to it");
                        return b;
                    }
                    // Otherwise only a rim moved by more than TailMoved gives a copy, still held
                    // at its level.
                    return Math.Abs(rim - r.Rim) > KeptPoolsServer.TailMoved ? b : null;
                case KeptPools.Phase.Joined:
                    // A joined pool keeps the last outside level it saw, or drawn when it has
                    // none, but never above the rim.
                    var w = float.IsNaN(r.LastW) ? drawn : r.LastW;
                    b.Level = KeptPoolsServer.Cap(Math.Min(rim, w), sea, out b.Capped);
                    said = rim <= w
                        ? FormattableString.Invariant($"the water outside fell back under its rim ({rim:0.00}): left at the rim")
                        : FormattableString.Invariant($"cut off from the water outside, which stood at {w:0.00} at it: kept at that");
                    break;
                default:
                    // A moving pool aims for how far it has moved: past its target by its share
                    // when merging, otherwise past drawn. It is held at that level or at the rim,
                    // whichever is lower.
                    var target = r.Merging ? r.Target + r.Share * KeptPools.Moved(r, clock, out _, out _)
                        : drawn + KeptPools.Moved(r, clock, out _, out _);
                    b.Level = KeptPoolsServer.Cap(Math.Min(rim, target), sea, out b.Capped);
                    said = FormattableString.Invariant($"cut off again while its water moved: held at {b.Level:0.00}");
                    break;
            }
            b.State = KeptPools.Phase.Held;
            b.Over = b.Dammed = false;
            b.Target = float.NaN;
            b.At = clock;
            b.Path = null;
            return b;
        }

        /// <summary>
        /// Handles a gap joining pool r to water outside. It returns the updated pool, r itself
        /// when nothing changes, or null to let it go, with said telling why.
        /// </summary>
        internal static KeptPools.Pool Reached(KeptPools.Pool r, float rim, float w, float drawn, float carried,
            float gap, float gx, float gz, double clock, float sea, bool known, out string said)
        {
            said = null;
            switch (r.State)
            {
                case KeptPools.Phase.Held:
                    {
                        // The gap counts as overtopping when the new rim is no more than 5 cm
                        // under the old one. It is dammed when the rim dropped further and carried
                        // exceeds TailMoved.
                        var over = rim >= r.Rim - 0.05f;
                        var dammed = !over && carried > KeptPoolsServer.TailMoved;
                        var drew = r.Level - drawn;
                        var d = r.Copy();
                        d.At = clock;
                        d.Dammed = dammed;
                        d.Over = over;
                        if (dammed) d.Rim = rim;
                        // Already within 5 cm of the outside level, the pool is let go or joined
                        // at once. Moving is only set up when there is a head to drain.
                        if (Math.Abs(drew) <= 0.05f)
                        {
                            if (!over && !dammed)
                            {
                                said = "a gap dug in its rim joins it to the water outside, level with it already: let go";
                                return null;
                            }
                            d.State = KeptPools.Phase.Joined;
                            d.LastW = d.Peak = drawn;
                            KeptPoolsServer.Unstore(d);
                            return d;
                        }
                        // The pool moves from its head drew toward the outside level w through a
                        // gap at least 0.5 m wide.
                        d.State = KeptPools.Phase.Moving;
                        d.Target = float.NaN;
                        d.From = drew;
                        d.Usual = w;
                        d.Sill = rim;
                        d.Gap = Math.Max(gap, 0.5f);
                        d.GapX = gx;
                        d.GapZ = gz;
                        d.Through = r.Area;
                        d.Speed = (float)WaterNet.ModelSpeed;
                        var face = new Vector2(r.MidX - gx, r.MidZ - gz);
                        face = face.sqrMagnitude > 1e-4f ? face.normalized : Vector2.right;
                        d.InX = face.x;
                        d.InZ = face.y;
                        // A storing pool gets one way through the gap, plus its doors. Into is 3
                        // whenever carried exceeds TailMoved, since dammed implies that already,
                        // and 1 otherwise.
                        if (r.Stores)
                        {
                            var e = new Element
                            {
                                Kind = over ? ElementKind.Crest : ElementKind.Gap,
                                Sill = rim,
                                Width = d.Gap,
                                X = gx,
                                Z = gz,
                            };
                            var ways = new List<KeptPools.Way>
                            {
                                new KeptPools.Way
                                {
                                    E = e,
                                    Tail = w,
                                    ToX = gx,
                                    ToZ = gz,
                                    Into = dammed || carried > KeptPoolsServer.TailMoved ? (byte)3 : (byte)1,
                                    InX = face.x,
                                    InZ = face.y,
                                    Flow = KeptPoolsServer.Table(r.Curve, e, w),
                                }
                            };
                            ways.AddRange(r.Ways.Where(o => o.E.Kind == ElementKind.Door));
                            d.Ways = ways.ToArray();
                            d.V = r.State == KeptPools.Phase.Held ? r.V : KeptPools.StoredOnGrid(r, clock);
                            d.T = clock;
                            d.Level = r.Curve.LevelOf(d.V);
                            // The usual level is the higher of the pool's own level and the
                            // outside water.
                            d.Usual = Math.Max(d.Level, w);
                            d.Ago = new float[1];
                            d.Was = new float[1];
                            KeptPools.Rig(d);
                        }
                        return d;
                    }
                case KeptPools.Phase.Joined:
                    // A joined pool whose rim dropped more than 5 cm, without a dam, now belongs
                    // to the outside water.
                    if (!r.Dammed && rim < r.Rim - 0.05f)
                    {
                        said = FormattableString.Invariant($"a gap dug through its rim ({r.Rim:0.00}, now {rim:0.00}) while the water outside stood over it: that water's own now, let go");
                        return null;
                    }
                    if (r.Dammed && carried <= KeptPoolsServer.Together)
                    {
                        // When the pool is dammed but nothing comes in, it is dropped only when
                        // known is set; otherwise it is kept unchanged.
                        if (!known) return r;
                        said = "no dam's pool comes into it any more: the river's water again, let go";
                        return null;
                    }
                    // LastW and Peak are updated on r itself, not on a copy.
                    r.LastW = drawn;
                    r.Peak = float.IsNaN(r.Peak) ? drawn : Math.Max(r.Peak, drawn);
                    if (r.Dammed && Math.Abs(rim - r.Rim) > KeptPoolsServer.TailMoved)
                    {
                        var s = r.Copy();
                        s.Rim = rim;
                        return s;
                    }
                    return r;
                default:
                    return r;
            }
        }

        /// <summary>
        /// Returns a copy of r joined to the outside water at level drawn, with its storage
        /// cleared.
        /// </summary>
        internal static KeptPools.Pool Settled(KeptPools.Pool r, double clock, float drawn)
        {
            var p = r.Copy();
            p.State = KeptPools.Phase.Joined;
            p.At = clock;
            p.LastW = p.Peak = drawn;
            KeptPoolsServer.Unstore(p);
            return p;
        }

        /// <summary>
        /// Drops the table, ground hash, volume, history and every way, then rigs again, so the
        /// pool is tracked by level alone.
        /// </summary>
        private static void Unstore(KeptPools.Pool p)
        {
            p.Curve = null;
            p.Ground = 0;
            p.V = 0f;
            p.Ways = KeptPools.NoWays;
            p.Ago = new float[0];
            p.Was = new float[0];
            KeptPools.Rig(p);
        }

        private static void Mark()
        {
            // The records are snapshotted only on the first change since the last report. That way
            // Changed compares against the records as they stood before this pass.
            if (KeptPoolsServer.before == null) KeptPoolsServer.before = KeptPools.ByKey(KeptPools.Records);
            KeptPoolsServer.dirty = true;
        }

        /// <summary>
        /// Looks up was by reference; if it is no longer in the records, nothing happens. Otherwise
        /// it replaces it, or removes it when now is null.
        /// </summary>
        private static void Replace(KeptPools.Pool was, KeptPools.Pool now, string why = null,
            float came = 0f, float went = 0f)
        {
            var records = KeptPools.Records;
            var at = records.IndexOf(was);
            if (at < 0) return;
            // The balance is checked only when both the old and the new record hold a volume.
            if (now != null && (was.Stores || was.Exchanges) && now.Stores)
                KeptPoolsServer.Balance(was, now, came, went, out _);
            // Mark must run before the list changes, so the snapshot still holds the old record.
            KeptPoolsServer.Mark();
            if (now == null)
            {
                records.RemoveAt(at);
                KeptPoolsServer.orphans.Remove(was.Key);
            }
            else records[at] = now;
            KeptPoolsServer.laid.Clear();
            if (why != null) Status.Write(FormattableString.Invariant($"pools: {was.Id} at ({was.MidX:0}, {was.MidZ:0}): ") + why);
        }

        /// <summary>
        /// One server pass. It returns true when any record changed, after handing the earlier
        /// snapshot to KeptPools.Changed.
        /// </summary>
        internal static bool Update(double clock)
        {
            var records = KeptPools.Records;
            // When pools are turned off, every record is dropped and no pool is processed.
            if (!KeptPoolsServer.Wanted)
            {
                KeptPoolsServer.loaded = false;
                if (records.Count > 0)
                {
                    KeptPoolsServer.Mark();
                    records.Clear();
                    Status.Write("pools: [Pools] Enabled is off: the kept pools go (the world's file of them is left as it was)");
                }
            }
            else if (ZoneSystem.instance != null)
            {
                KeptPoolsServer.Load();
                var sea = ZoneSystem.instance.m_waterLevel;
                var agreed = new List<KeptPools.Pool>();
                // Copies of the list are looped over because Replace changes the records while the
                // loop runs.
                foreach (var r in records.ToList())
                {
                    if (r.State != KeptPools.Phase.Moving) continue;
                    if (r.Flows) KeptPoolsServer.Run(r, clock, sea);
                    else
                    {
                        KeptPools.Moved(r, clock, out var done, out _);
                        if (!done) continue;
                        // A pool exchanging over sills is let go when its settled volume is no
                        // more than Level; otherwise it is held.
                        if (r.Exchanges)
                        {
                            var stood = KeptPoolsServer.Finished(r, clock);
                            if (stood.V <= KeptPoolsServer.Level)
                                KeptPoolsServer.Replace(r, null, FormattableString.Invariant(
                                    $"all its water passed over the sills into the pools it was joined to: none stands in it now, let go"));
                            else
                                KeptPoolsServer.Replace(r, stood, FormattableString.Invariant(
                                    $"the water passing over the sills between it and the pools it was joined to has settled: held at {stood.Level:0.00} ({stood.V:0.0} m³, {stood.V - r.V:+0.0;-0.0} since it was joined)"));
                        }
                        else if (r.Merging) agreed.Add(r);
                        else if (r.Over || r.Dammed)
                            KeptPoolsServer.Replace(r, KeptPoolsServer.Settled(r, clock,
                                KeptPoolsServer.DrawnAt(r, clock, sea, out var _)), null, 0f, 0f);
                        else
                            KeptPoolsServer.Replace(r, null,
                                "level with the water outside through the gap: let go", 0f, 0f);
                    }
                }
                // Merging pools are handled after the loop: each is held, without storage, at its
                // target level.
                foreach (var p in agreed)
                {
                    var b = p.Copy();
                    KeptPoolsServer.Unstore(b);
                    b.State = KeptPools.Phase.Held;
                    b.Level = p.Target;
                    b.Target = float.NaN;
                    b.Over = false;
                    b.Peak = float.NaN;
                    b.At = clock;
                    b.Usual = b.Level;
                    KeptPoolsServer.Replace(p, b, FormattableString.Invariant(
                        $"its move toward the pool it was joined to (an older build's) is done: held at {b.Level:0.00}"));
                }
                // Only held, storing pools with at least one way can be woken.
                foreach (var r in records.ToList())
                    if (r.State == KeptPools.Phase.Held && r.Stores && r.Ways.Length != 0)
                        KeptPoolsServer.Wake(r, clock, sea);
                // A pool that Wake set moving in this pass is skipped here. Pools already judged
                // this pass are skipped too.
                foreach (var r in records.ToList())
                {
                    if (r.State != KeptPools.Phase.Moving
                        && !KeptPoolsServer.judged.Contains(r.Key))
                    {
                        // The cheap check runs only after a full run, for pools not marked far
                        // whose zone was in the last zones; every other pool gets the unwatched
                        // check.
                        if (KeptPoolsServer.ran && !KeptPoolsServer.far.Contains(r.Key)
                            && KeptPoolsServer.lastZones != null
                            && KeptPoolsServer.lastZones.Contains(CurrentField.Key(
                                ZoneOf(r.MidX), ZoneOf(r.MidZ))))
                            KeptPoolsServer.Cheap(r, clock, sea);
                        else
                            KeptPoolsServer.Unwatched(r, clock, sea);
                    }
                }
            }
            // The per-pass sets are cleared whether or not anything changed.
            KeptPoolsServer.judged.Clear();
            KeptPoolsServer.far.Clear();
            KeptPoolsServer.ran = false;
            if (!KeptPoolsServer.dirty) return false;
            var was = KeptPoolsServer.before;
            KeptPoolsServer.before = null;
            KeptPoolsServer.dirty = false;
            // With no snapshot taken, Changed gets an empty dictionary to compare against.
            if (was == null) was = new Dictionary<WaterKey, KeptPools.Pool>();
            KeptPools.Changed(was);
            return true;
        }

        /// <summary>
        /// Returns sea plus the drawn rise at the bed and any dam rise. outside gets the mouth's
        /// level with the dam rise and the tide allowance.
        /// </summary>
        private static float DrawnAt(KeptPools.Pool r, double clock, float sea, out float outside)
        {
            var ground = Cofferdams.DrawnRise(r.MouthX, r.MouthZ, clock);
            var bed = Cofferdams.DrawnRise(r.BedX, r.BedZ, clock);
            var here = sea + ground;
            // The dam rise is added only when dams are on and the mouth's drawn rise is a number;
            // otherwise it is 0.
            var up = DamsServer.Wanted && !float.IsNaN(ground)
                ? DamsServer.UpAt(r.MouthX, r.MouthZ, here) : 0f;
            outside = here + up + Cofferdams.TideAllowance(r.MouthX, r.MouthZ);
            return sea + bed + up;
        }
    }
}
