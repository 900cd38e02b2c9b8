/*
 * Self-checks for the kept-pools server. Each Trip method builds a small patch, runs pools through
 * Judged looks, storage stepping, history records, payload or file round trips and exchanges, then
 * compares the results with a closed form or with a second path to the same value. It returns
 * whether every condition held and writes a readable line of figures to said. The private helpers
 * build walled patches, held basins, a straight river front and two-basin joins; BalanceTrip saves
 * the shared balance counters and restores them in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalvavo
{
    internal static partial class KeptPoolsServer
    {
        // An outlet dug in the rim down to the river's water: a 100 m² pool held at
        // 33.00, then a 2 m notch to 31.50 that drains it towards a tail at 28.00.
        internal static bool OutletTrip(out string said)
        {
            // The basin the outlet is cut into; the pool is first looked at holding 33.00 with no
            // door pieces.
            Patch g = TestBasin(30f, 35f, 4);
            // head, foot and width are the pool level, the notch sill and the notch width that the
            // weir law and the shape checks below are held to.
            float head = 33f, foot = 31.5f, width = 2f;

            // The look at clock 0 gives the held pool p; its volume is what the outlet look must
            // keep unchanged.
            KeptPools.Pool p = Judged(g, TestPool(g, 33f), null, 0d, 30f, out string why, out float us, out float them);
            // Lowers the 4 by 4 block of cells in columns Orphaned to Orphaned + 3 and rows 20 to
            // 23 to the sill height; i splits into column i % TestSide and row i / TestSide.
            for (int i = 0; i < g.W * g.H; i++)
            {
                if (i % TestSide >= Orphaned && i % TestSide < Orphaned + 4 && i / TestSide >= 20 && i / TestSide < 24)
                {
                    g.Ground[i] = foot;
                }
            }
            // The second look, one second on, is passed p itself, so the check sees how a held
            // record is re-judged once the notch exists.
            KeptPools.Pool r = Judged(g, p, null, 1d, 30f, out why, out us, out them);

            // pr needs exactly one way into 1 whose element has the notch's width and sill, a tail
            // of 28.00, and the volume p had, so the look itself moves no water.
            bool pr = r != null && r.Flows && r.Ways.Length == 1 && r.Ways[0].Into == 1
                 && Math.Abs(r.Ways[0].E.Width - width) < 0.0001f && Math.Abs(r.Ways[0].E.Sill - foot) < 0.0001f
                 && Math.Abs(r.Ways[0].Tail - 28f) < 0.0001f && r.V == p.V;
            // The out-rate at the record's own volume and clock; NaN when the shape check fails,
            // so every later comparison with it fails too.
            float now = pr ? KeptPools.OutNow(r, r.V, r.T, true) : float.NaN;
            // The weir law at head 33, tail 28, sill 31.5 and width 2; the first out-rate must lie
            // within Level of it.
            float fixed1 = Element.Weir(head, 28f, foot, width);

            // from starts at HoldReach, so the first depth over the sill must be below it; each
            // later depth must be below the one before and still above zero.
            float from = HoldReach;
            bool decays = pr;
            var outs = new List<string>();
            if (pr)
            {
                foreach (float ahead in new[] { 1f, 2f, 4f })
                {
                    // Depth over the sill: the volume stepped on the storage grid to T + ahead,
                    // turned into a level by the pool's curve, less the sill.
                    float over = r.Curve.LevelOf(KeptPools.StoredOnGrid(r, r.T + ahead)) - foot;
                    decays &= over < from && over > 0f;
                    from = over;
                    // The closed form at ahead × 48 is only reported beside the stepped depth; it
                    // plays no part in pass here.
                    outs.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0:0.000} m over its sill at {1:0} s (the closed form {2:0.000})",
                        over, ahead, Weired(HoldReach, 0.032f, ahead * 48f)));
                }
            }

            // The record a game reads back: written, parsed, and stepped at a game's
            // ticks - the same samples as the server's, and the same front.
            bool same = false, frontSame = false;
            // The front values stay NaN unless the server's record shows exactly one jump.
            float frontWas = float.NaN, frontNow = float.NaN;
            // q is r rebuilt from its own payload, as a game would read it.
            KeptPools.Pool q = pr ? KeptPools.Parse(r.Key, r.Id, KeptPools.Payload(r)) : null;
            if (q != null && q.Flows)
            {
                // The game side is stepped to 40 s past the checkpoint.
                double end = r.T + 40.0;
                for (int i = 0; ; i++)
                {
                    // Uneven game ticks: 0.0167 s apart plus 0, 0.004 or 0.008 s by i % 3,
                    // starting 0.13 s before T; i = 1 lands at T − 0.1093. The time is clamped to
                    // end, so the last report falls exactly on end and the loop stops there.
                    double at = Math.Min(end, r.T - 0.13 + i * 0.0167 + 0.004 * (i % 3));
                    // Each tick reports the out-rate at the volume q stores at that time into q's
                    // history.
                    q.History.Report(at, KeptPools.OutNow(q, KeptPools.Stored(q, at), at, true));
                    if (at >= end)
                    {
                        break;
                    }
                }
                // The server's samples over the same 40 s
                for (int i = 5; i <= 40; i++)
                {
                    // The values are dropped; these calls stand for the server's own samples at
                    // whole seconds 5 to 40.
                    KeptPools.StoredOnGrid(r, r.T + i);
                }
                r.History.Knots(end, 0f, out float[] rs, out float[] ra);
                q.History.Knots(end, 0f, out float[] qs, out float[] qa);
                // same needs equal sample counts and knot arrays equal bit for bit; comparing raw
                // bits means 0 and −0 count as different.
                same = q.History.Taken == r.History.Taken && rs.Select(Bits).SequenceEqual(qs.Select(Bits))
                    && ra.Select(Bits).SequenceEqual(qa.Select(Bits));
                var jr = new List<(double At, float Before, float From, float To)>();
                var jq = new List<(double At, float Before, float From, float To)>();
                // Both records list their jumps from their own checkpoint on, with 1f as the
                // second argument.
                r.History.Jumps(r.T, 1f, jr);
                q.History.Jumps(q.T, 1f, jq);
                if (jr.Count == 1)
                {
                    frontWas = jr[0].From;
                    frontNow = jr[0].To;
                }
                // frontSame needs a single jump, identical in both records, at the checkpoint,
                // rising from exactly 0 to more than 1 m³/s with nothing before it.
                frontSame = jr.Count == 1 && jr.SequenceEqual(jq) && jr[0].At == r.T && jr[0].Before == 0f
                    && frontWas == 0f && frontNow > 1.0f;
            }

            // A 3,000 m² pool over the same notch, against the closed form at each
            // decade, then let out into a straight river: its front 400 m down
            // arrives at V + sqrt(g d).
            var aid = Straight(101, 26.90f);
            // Built with the first case's level, sill, width and tail, over a 3,000 m² area.
            KeptPools.Pool h = Flat(3000f, 30f, 33f, 31.5f, 2f, 28f);
            // The first case's 0.032 scaled by the area ratio: 0.032 × 100 / 3000 = 0.0010666667.
            float fk = 0.0010666667f;
            float worst = 0f;
            // The decade samples run on a copy, so h is still at its start when it is driven from
            // clock 0 below.
            KeptPools.Pool j = h.Copy();
            var decade = new List<string>();
            foreach (float look in new[] { 10f, 30f, 60f, 120f })
            {
                // As in the first case, the level from the grid-stepped volume less the sill, set
                // against the closed form at look × 48.
                float over = j.Curve.LevelOf(KeptPools.StoredOnGrid(j, look)) - foot;
                float theirs = Weired(HoldReach, fk, look * 48f);
                // worst keeps the largest gap over the four looks; pass needs it under TailMoved.
                worst = Math.Max(worst, Math.Abs(over - theirs));
                decade.Add(string.Format(CultureInfo.InvariantCulture, "{0:0.0000} ({1:0.0000})", over, theirs));
            }

            // The volume before release; let is this less what is still stored at 900 s.
            float volNow = h.V;
            float passed = 0f, prev = 0f, peak = 0f;
            // Cell 50 of the straight river lies 8 × 50 = 400 m down.
            float delay = aid.Delay[50];
            // 31.392 is 9.81 × 3.2, the river's depth; sqrt gives about 5.603, so near ≈ 400 /
            // 6.803 ≈ 58.80 s, which the river's delay must match within 0.01 s.
            double near = 400.0 / (1.2 + Math.Sqrt(31.392000000000003));
            // gap scales each trapezoid step of arriving flow, the same 48 used in the closed
            // forms.
            double gap = 48.0;
            float beforeFront = float.NaN, afterFront = float.NaN, share = float.NaN, spill = float.NaN;
            // 9,001 steps of 0.1 s, clock 0 to 900 s.
            for (int s = 0; s <= 9000; s++)
            {
                double clock = s * 0.1;
                // Each step reports the out-rate at the volume stored at that clock, building h's
                // history as a server would.
                float o = KeptPools.OutNow(h, KeptPools.Stored(h, clock), clock, true);
                h.History.Report(clock, o);
                peak = Math.Max(peak, o);
                // What reaches 400 m down now is what left delay seconds earlier.
                float arrived = h.History.At(clock - delay);
                // Trapezoid sum from the second step on: arrivals of 2 and 4 m³/s give 0.5 × 6 ×
                // 0.1 × 48 = 14.4 added.
                if (s > 0) passed += (float)(0.5 * (arrived + prev) * 0.1 * gap);
                prev = arrived;
                // the arrival's gap, a step either side of it
                if (float.IsNaN(afterFront) && clock >= near + 0.05)
                {
                    beforeFront = h.History.At(near - 0.05 - delay);
                    afterFront = h.History.At(near + 0.05 - delay);
                }

                // The step 30 s after arrival: round((58.80 + 30) / 0.1) = 888, clock 88.8.
                if (s == (int)Math.Round((near + 30.0) / 0.1))
                {
                    // The change carries the current out-rate as DQ with stage 1 and the pool's
                    // whole history.
                    var c = new FlowChange { DQ = o, Stage = 1f, History = h.History };
                    share = WaterNet.SharesAlong(new[] { (aid, c, true) }, clock, true, null, null)[50];
                    // spill is 1 plus the arrival over the river's steady 26.9 m³/s; the share at
                    // cell 50 must match it within 0.0001.
                    spill = 1f + arrived / 26.9f;
                }
            }
            // Water let out over the 900 s, from the grid-stepped store.
            float let = volNow - KeptPools.StoredOnGrid(h, 900.0);

            // pass needs every check above; passed may differ from let by at most TailMoved times
            // let.
            bool pass = pr && Math.Abs(now - fixed1) < Level && decays && same && frontSame
                && worst < TailMoved && Math.Abs(delay - near) < 0.01 && beforeFront == 0f && afterFront > 1f
                && Math.Abs(share - spill) < 0.0001f && Math.Abs(passed - let) < TailMoved * let;
            // All figures go into the one line written to said, in the invariant culture.
            said = string.Format(CultureInfo.InvariantCulture,
                "an outlet dug to the river from a 100 m² pool at 33.00 (a 2 m notch to 31.50): it drains into the river's water on the storage clock ({0}), {1:0.000} m³/s at first (the dams' weir {2:0.000}), {3}; ",
                pr, now, fixed1, string.Join(", ", outs))
                + string.Format(CultureInfo.InvariantCulture,
                "its record as a game gets it (written and read, stepped at a game's ticks): the same samples over 40 s as the server's, bit for bit ({0}), its front a jump at its checkpoint from {1:0.00} to {2:0.00} m³/s in both ({3}); ",
                same, frontWas, frontNow, frontSame)
                + string.Format(CultureInfo.InvariantCulture,
                "a 3,000 m² one so, over its sill at 10, 30, 60, 120 s: {0} (the closed form; worst {1:0.0} mm); into a straight river: its front 400 m down in {2:0.000} real s ({3:0.000} by V + sqrt(g d)), {4:0.0} m³/s more there 0.05 s before, {5:0.0} after; ",
                string.Join(", ", decade), worst * 1000f, delay, near, beforeFront, afterFront)
                + string.Format(CultureInfo.InvariantCulture,
                "30 s after it the river carries {0:0.0000} of its water ({1:0.0000} by the out-rate); {2:0} m³ let out over {3:0} real s (peak {4:0.00} m³/s), {5:0} m³ over the usual past 400 m down ({6:+0.0;-0.0}%)",
                share, spill, let, 900.0, peak, passed, (passed - let) / let * 100f);
            return pass;
        }

        /// <summary>
        /// A door bolted in a pool's rim: held shut, then opened over its window,
        /// its flow checked against the works' gate law.
        /// </summary>
        internal static bool GateTrip(out string said)
        {
            // The door: sill 31, top 33.5, 2 m wide, shut.
            var piece = new DoorPiece { Owner = 7L, Piece = 9u, X = 15.75f, Z = 11.0f, AX = 0f, AZ = 1f, Long = 1f, Short = 0.1f, Foot = 31f, Top = 33.5f, Width = 2f, Opening = 0f };
            var door = new List<DoorPiece> { piece };
            KeptPools.Pool closed = Judged(TestBasin(30f, 31f, 4), TestPool(TestBasin(30f, 31f, 4), 33f), door, 0d, 30f, out string why, out float us, out float them);
            // holds needs a held pool with one way, a door element with sill 31 and soffit 33.5,
            // tail 28, a shut gate, and the rim raised to the door's top.
            bool holds = closed.State == KeptPools.Phase.Held && closed.Ways.Length == 1
                         && closed.Ways[0].E.Kind == ElementKind.Door
                         && Math.Abs(closed.Ways[0].E.Sill - 31f) < 0.0001f
                         && Math.Abs(closed.Ways[0].E.Soffit - 33.5f) < 0.0001f
                         && Math.Abs(closed.Ways[0].Tail - 28f) < 0.0001f
                         && closed.Ways[0].Gate.Opening == 0f
                         && Math.Abs(closed.Rim - 33.5f) < 0.0001f;

            // Opened: the gate rises from 0 to 1 over its window, and the pool moves.
            piece.Opening = 1f;
            // Judged again at SettleFor with the door open; the previous record is passed in.
            KeptPools.Pool opened = Judged(TestBasin(30f, 31f, 4), closed, door, SettleFor, 30f, out why, out us, out them);
            // moves needs a flowing pool whose gate runs from 0 to 1, starting at SettleFor.
            bool moves = opened != null && opened.Flows && opened.Ways.Length == 1
                         && opened.Ways[0].Gate.From == 0f && opened.Ways[0].Gate.Opening == 1f
                         && opened.Ways[0].Gate.At == SettleFor;

            float full = float.NaN, overHalf = float.NaN, overEnd = float.NaN,
                  openOut = float.NaN, eventual = Element.Gate(33f, 28f, 31f, 33.5f, 2f),
                  window = 6.25f;
            bool identical = false;
            if (moves)
            {
                // The full-open flow read from the way's flow table at the row of the volume
                // standing at 33.
                full = StorageCurve.At(opened.Ways[0].Flow, opened.Curve.RowOf(opened.Curve.VolumeOf(33f)));
                // At SettleFor itself the gate has not begun to open, so this must be exactly 0.
                openOut = KeptPools.OutNow(opened, opened.V, SettleFor, false);
                // Flows at half the 6.25 s window and one second past it, as fractions of full;
                // the Max keeps the divisor positive when full is zero or below.
                overHalf = KeptPools.OutNow(opened, opened.V, SettleFor + 0.5 * window, false)
                           / Math.Max(full, 1e-6f);
                overEnd = KeptPools.OutNow(opened, opened.V, SettleFor + window + 1.0, false)
                          / Math.Max(full, 1e-6f);

                // The record stepped a quarter second at a time against one call.
                KeptPools.Pool stepped = opened.Copy();
                // 401 calls, a quarter second apart, up to SettleFor + 100.
                for (int i = 0; i <= 400; i++)
                {
                    KeptPools.Stored(stepped, SettleFor + i * 0.25);
                }
                // One AdvanceBoth call of 400 steps from the record's clock must give the same
                // bits as the copy stepped a quarter second at a time, since 400 × 0.25 = 100 s.
                identical = Bits(StorageClock.AdvanceBoth(opened.Curve, opened.V, 0f,
                        400L, opened.T, 0L, opened.Controls,
                        opened.Tables, 48.0))
                    == Bits(KeptPools.StoredOnGrid(stepped, SettleFor + 100.0));
            }

            bool pass = holds && moves
                && Math.Abs(full - eventual) < 0.001f && Math.Abs(eventual - 9.051f) < 0.001f
                && openOut == 0f && Math.Abs(overHalf - 0.5f) < 0.001f && Math.Abs(overEnd - 1f) < 0.001f
                && identical;
            said = string.Format(CultureInfo.InvariantCulture,
                "a door shut in a pool's rim (its sill 31.00, its top 33.50): held at 33.00, the door its gate passing nothing ({0}); opened, it moves ({1}), the gate from 0% to 100% over {2:0.00} s: ",
                holds, moves, window)
                + string.Format(CultureInfo.InvariantCulture,
                "{0:0.000} m³/s at once, {1:0}% of its full flow half way, {2:0}% after; fully open {3:0.000} m³/s at 33.00 (the works' law {4:0.000}); 400 steps a quarter second at a time the same bits as in one call: {5}",
                openOut, overHalf * 100f, overEnd * 100f, full, eventual, identical);
            return pass;
        }

        /// <summary>
        /// The float's raw bit pattern, so comparisons through it are exact.
        /// </summary>
        private static int Bits(float x) => BitConverter.ToInt32(BitConverter.GetBytes(x), 0);

        /// <summary>
        /// A straight river of <paramref name="n"/> cells, 8 m apart, at a steady
        /// <paramref name="flow"/>.
        /// </summary>
        private static Front Straight(int n, float flow)
        {
            // Cell i sits at x = 8i with z left at 0; every cell moves at 1.2 m/s, 3.2 m deep,
            // with the same steady flow, and the surface falls 0.0004 per cell.
            var top = new int[n];
            var x = new float[n];
            var z = new float[n];
            var speed = new float[n];
            var depth = new float[n];
            var surface = new float[n];
            var rough = new float[n];
            var flows = new float[n];
            for (int i = 0; i < n; i++)
            {
                top[i] = i;
                x[i] = 8f * i;
                speed[i] = 1.2f;
                depth[i] = 3.2f;
                surface[i] = 1.1f - 0.0004f * i;
                rough[i] = 7f;
                flows[i] = flow;
            }
            // The last argument is the final cell, n − 1.
            return Front.Make(top, x, z, speed, depth, surface, rough, flows, new float[n], new bool[n], n - 1);
        }

        /// <summary>
        /// An older record read from a file of shape 1, taken onto its table at the
        /// first look; and a reservoir moving through a gate written back whole,
        /// through the payload and through a file.
        /// </summary>
        internal static bool OlderTrip(out string said)
        {
            Patch g = TestBasin(30f, 35f, 2);
            KeptPools.Pool p = TestPool(g, 31.2f);
            // The record's key, built from ids 1, 2 and 15.
            p.Key = WaterKey.Of("KP", new[] { 1L, 2L, 15L });
            // A record line: 10, the key, then the ShapeThree bytes in base64, followed by a
            // trailing # part.
            string ten = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} # x48r's", 10, p.Key,
                Convert.ToBase64String(KeptPools.ShapeThree(p)));
            // A file of shape 1 for world 77, saved at 1.0, holding that single line; moved
            // reports whether reading changed anything.
            List<KeptPools.Pool> back = Read($"dalvavo-water 1\nworld 77\nsaved 1.0\n{ten}\n"
                .Split('\n'), 77L, out _, out _, out bool moved);
            // Taken only when exactly one record comes back.
            KeptPools.Pool q = back.Count == 1 ? back[0] : null;
            // The first look on g at clock 0; pass needs it to store at 31.20 holding 120 m³
            // within TailMoved, while q before it has no curve.
            KeptPools.Pool r = q != null ? Judged(g, q, null, 0d, 30f, out string why, out float us, out float them) : null;

            // a reservoir against a door: held shut, then opened and settled
            var piece = new DoorPiece { Owner = 7L, Piece = 9u, X = 15.75f, Z = 11.0f,
                AX = 0f, AZ = 1f, Long = 1f, Short = 0.1f, Foot = 31f, Top = 33.5f, Width = 2f, Opening = 0f };
            // The same door as in GateTrip, shut, then opened at SettleFor.
            KeptPools.Pool shut = Judged(TestBasin(30f, 31f, 4), TestPool(TestBasin(30f, 31f, 4), 33f),
                new List<DoorPiece> { piece }, 0d, 30f, out why, out us, out them);
            piece.Opening = 1f;
            KeptPools.Pool r2 = Judged(TestBasin(30f, 31f, 4), shut, new List<DoorPiece> { piece }, SettleFor, 30f, out why, out us, out them);
            // Stepped to 12 s so the history has something to write.
            KeptPools.Stored(r2, 12.0);
            // Knots up to 12 s are written into the record's own Ago and Was, so they travel with
            // the payload and the file.
            r2.History.Knots(12.0, 1f, out r2.Ago, out r2.Was);
            // Round trip through the payload; r3 must be Same as r2.
            KeptPools.Pool r3 = r2 != null ? KeptPools.Parse(r2.Key, r2.Id, KeptPools.Payload(r2)) : null;
            // Round trip through a written file for world 77 at clock 12, with no extra lines.
            List<KeptPools.Pool> back2 = r2 != null ? Read(Format(new[] { r2 }, "pooltest", 77L, 12.0,
                new string[0]).Split('\n'), 77L, out _, out _, out _) : new List<KeptPools.Pool>();

            // pass needs no move on reading, the bare shape 1 record made whole by its look, and
            // both round trips giving back a Same record.
            bool pass = !moved && q != null && q.Curve == null
                        && r != null && r.Stores && Math.Abs(r.Level - 31.2f) < 0.0001f && Math.Abs(r.V - 120f) < TailMoved
                        && r2 != null && r2.Flows && r2.Ago.Length > 1
                        && r3 != null && KeptPools.Same(r2, r3)
                        && back2.Count == 1 && KeptPools.Same(r2, back2[0]);

            said = string.Format(CultureInfo.InvariantCulture, "x48r's record held at 31.20 read from a file of shape 1: no table ({0}); at the first look its level becomes {1:0.00} m³ on its table, standing at {2:0.0000}; ",
                q != null && q.Curve == null, r != null ? r.V : float.NaN, r != null ? r.Level : float.NaN)
                + string.Format(CultureInfo.InvariantCulture,
                "a reservoir moving through a gate ({0} way, {1} rows, {2} knots) back whole through the payload ({3}) and a file of shape {4} ({5})",
                r2 != null ? r2.Ways.Length : 0, r2 != null ? r2.Curve?.V.Length ?? 0 : 0, r2 != null ? r2.Ago.Length : 0,
                r3 != null && KeptPools.Same(r2, r3), 2,
                back2.Count == 1 && KeptPools.Same(r2, back2[0]));
            return pass;
        }

        /// <summary>
        /// The balance check: a pool re-measured from a dug patch keeps its volume
        /// and passes; one whose volume grew without its patch moving is caught and
        /// counted.
        /// </summary>
        internal static bool BalanceTrip(out string said)
        {
            // The shared counters and marks are saved here and put back in finally, even if a
            // check throws, so the trip leaves them as it found them.
            int was = balanced, wasn = unbalanced;
            float worstWas = worstBalance, saidWas = balanceSaid;
            try
            {
                Patch g = TestBasin(30f, 35f, 2);
                // A pool at 31.00 in the basin, looked at clock 0.
                KeptPools.Pool old = Judged(g, TestPool(g, 31f), null, 0d, 30f, out string why, out float us, out float them);

                for (int i = 0; i < g.W * g.H; i++)
                {
                    // Every basin cell lowered to 29, 1 m deeper; pass needs the level to fall
                    // from 31 to 30 with the volume kept.
                    if (InBasin(i)) { g.Ground[i] = 29f; }
                }
                // The look after the dig, one second on; its us and them feed the first balance
                // check.
                KeptPools.Pool dug = Judged(g, old, null, 1d, 30f, out why, out us, out them);
                bool ok = Balance(old, dug, us, them, out float off);

                // The silent move: the patch untouched, the volume 500 m³ bigger
                KeptPools.Pool hid = dug.Copy();
                // The silent change: 500 m³ more with the ground untouched.
                hid.V += 500f;
                // Set before the failing check; restored with the others in finally.
                balanceSaid = UnityEngine.Time.realtimeSinceStartup;
                // drift holds when Balance rejects the change; seen must come within TailMoved of
                // 500.
                bool drift = !Balance(old, hid, 0f, 0f, out float seen);

                // Across the second look and the two Balance calls, the counters must show two
                // more balanced and one more unbalanced.
                bool counted = unbalanced == wasn + 1 && balanced == was + 2;
                said = string.Format(CultureInfo.InvariantCulture,
                    "a pool dug 1 m deeper all over keeps its {0:0.00} m³ (its level {1:0.00} to {2:0.00}; off by {3:0.000}: passes {4}); one gaining 500 m³ with the digging is caught ({5}, {6:+0.000} m³) and counted ({7})",
                    dug.V, old.Level, dug.Level, off, ok, drift, seen, counted);
                return ok && drift && counted && Math.Abs(seen - 500f) < TailMoved && Math.Abs(dug.Level - 30f) < 0.0001f;
            }
            finally
            {
                balanced = was;
                unbalanced = wasn;
                worstBalance = worstWas;
                balanceSaid = saidWas;
            }
        }

        /// <summary>A patch walled all over at 35.00, the river and the outside at 28.00.</summary>
        private static Patch Walled(int w, int h)
        {
            // River and outside at 28, made and natural ground at 35 on every cell.
            Patch g = Patch.Of(0f, 0f, w, h);
            for (int i = 0; i < w * h; i++)
            {
                g.River[i] = g.Outside[i] = 28f;
                g.Made[i] = 35f;
                g.Ground[i] = 35f;
            }
            return g;
        }

        /// <summary>A held pool laid in a patch: its cells floored at <paramref name="floor"/>, holding <paramref name="level"/>.</summary>
        private static KeptPools.Pool Basined(Patch g, Func<int, bool> inside, float floor, float level, int id)
        {
            // Each chosen cell is floored and collected; Shape then measures the pool over these
            // cells.
            var cells = new List<int>();
            for (int i = 0; i < g.W * g.H; i++)
            {
                if (inside(i))
                {
                    g.Ground[i] = floor;
                    cells.Add(i);
                }
            }
            // Held at the given level with a rim of 35, keyed by ids 1, 2 and 40 + id.
            var pool = new KeptPools.Pool
            {
                State = KeptPools.Phase.Held,
                Level = level,
                Rim = 35f,
                Key = WaterKey.Of("KP", new long[] { 1L, 2L, 40 + id }),
                Id = id
            };
            Shape(pool, g, cells, null);
            return pool;
        }

        /// <summary>The ground set to <paramref name="to"/> at every cell <paramref name="where"/> picks.</summary>
        private static void Dig(Patch g, Func<int, bool> where, float to)
        {
            for (int i = 0; i < g.W * g.H; i++)
            {
                if (where(i))
                {
                    g.Ground[i] = to;
                }
            }
        }

        /// <summary>The patch laid out around the known pools, with its pieces of unreached low ground and the pool that holds each.</summary>
        private static Laid SillLook(Patch g, List<KeptPools.Pool> among, double clock, out List<List<int>> pieces, out int[] best, out List<int>[] insides)
        {
            // Marks the known pools' cells, levels and keeps, then analyses reach over the patch.
            Known(g, among, clock, out bool[] known, out float[] levels, out float[] keep, out int[] own, out insides);
            Analyse(g, levels, own, null, out bool[] natural, out float[] reach, out int[] origin, out float[] m, out int[] crestAt, out int[] mouth);
            // A piece is a run of cells no outlet reaches (reach −∞) lying below both the outside
            // and the kept level.
            pieces = Pieces(g, c => reach[c] == float.NegativeInfinity && g.Ground[c] < Math.Max(g.Outside[c], keep[c]));
            // best gives the piece that holds each pool; holders and counts are not used here.
            Holders(pieces, own, among.Count, out Dictionary<int, int>[] holders, out best, out int[] counts);
            return new Laid { G = g, Reach = reach, M = m, Origin = origin, CrestAt = crestAt, Mouth = mouth, Own = own, Natural = natural };
        }

        /// <summary>The pools joined when one piece holds them all; null otherwise.</summary>
        private static Joint Joined(Patch g, List<KeptPools.Pool> pools, double clock, out Laid at, out List<int> piece)
        {
            at = SillLook(g, pools, clock, out List<List<int>> pieces, out int[] best, out List<int>[] insides);
            // A piece only when best[0] is not negative and every pool's best equals it.
            piece = best[0] >= 0 && best.All(b => b == best[0]) ? pieces[best[0]] : null;
            if (piece != null)
            {
                // Exchange gets each pool's inside, their indices 0 to n − 1 and a zero per pool.
                return Exchange(at, piece, pools, insides.ToList(), Enumerable.Range(0, pools.Count).ToList(),
                    new float[pools.Count], clock, 30f, 48f);
            }
            return null;
        }

        /// <summary>The records after a joint's end and the next look, two seconds on; null unless that look joins nothing.</summary>
        private static List<KeptPools.Pool> After(Patch g, Joint j, out Joint next)
        {
            var ends = new List<KeptPools.Pool>();
            for (int s = 0; s < j.Sides.Count; s++)
            {
                // Each side's record is finished at the joint's end; a side with no record keeps
                // its pool.
                ends.Add(j.Records[s] != null ? Finished(j.Records[s], j.Ends) : j.Sides[s].P);
            }
            // The next look, 2 s after the joint ends.
            next = Joined(g, ends, j.Ends + 2d, out Laid at, out List<int> piece);
            // Only a look that passes nothing counts; anything else gives null.
            if (next == null || next.What != Passes.Nothing)
            {
                return null;
            }
            var held = new List<KeptPools.Pool>();
            for (int k = 0; k < next.Groups.Count; k++)
            {
                if (next.Ones[k] != null)
                {
                    // A group with a single record keeps it; otherwise the group's first side is
                    // held on the next look's piece.
                    held.Add(next.Ones[k]);
                }
                else
                {
                    Side side = next.Sides[next.Groups[k][0]];
                    KeptPools.Pool kept = Hold(side.P, at, piece, side.Seeds, side.Self, j.Ends + 2d, 30f, 0f,
                        out bool gone, out float us, out float them, out string why, side);
                    // A side whose hold says gone is dropped; a null hold keeps the side's own
                    // pool.
                    if (!gone)
                    {
                        held.Add(kept ?? side.P);
                    }
                }
            }
            return held;
        }

        private static float Drawn(KeptPools.Pool p, double t) => KeptPools.LevelNow(p, t);

        /// <summary>Two walled basins, each held at its own level, then a channel dug between them to <paramref name="channel"/> and the pair looked at a second on.</summary>
        private static Joint SillCase(float floorA, float levelA, float floorB, float levelB, float channel, float dugB, out Patch g)
        {
            // A spans columns 4 to 19 and rows 4 to 23; B columns 22 to 25 and rows 8 to 20; the
            // way fills columns 20 and 21, rows 12 to 14, between them.
            bool InA(int i) => i % CourseSub >= 4 && i % CourseSub < 20 && i / CourseSub >= 4 && i / CourseSub < 24;
            bool InB(int i) => i % CourseSub >= 22 && i % CourseSub < 26 && i / CourseSub >= 8 && i / CourseSub < 21;
            bool Way(int i) => i % CourseSub >= 20 && i % CourseSub < 22 && i / CourseSub >= 12 && i / CourseSub < 15;

            // CourseSub cells wide, 28 high.
            g = Walled(CourseSub, 28);
            KeptPools.Pool a = Basined(g, InA, floorA, levelA, 1);
            KeptPools.Pool b = Basined(g, InB, floorB, levelB, 6);
            // Each basin is judged alone at clock 0 before the channel exists.
            a = Judged(g, a, null, 0d, 30f, out string why, out float us, out float them);
            b = Judged(g, b, null, 0d, 30f, out why, out us, out them);
            Dig(g, Way, channel);
            // dugB redigs B's floor only when it is not NaN.
            if (!float.IsNaN(dugB))
            {
                Dig(g, InB, dugB);
            }
            // The pair looked at together one second on.
            return Joined(g, new List<KeptPools.Pool> { a, b }, 1d, out Laid at, out List<int> piece);
        }

        internal static bool SillSpillTrip(out string said)
        {
            // Floors for A and B; A holds 33.96 and B 34.42, the channel cut to 34.25.
            const float floorA = 32.958748f, floorB = 33.981537f;
            Joint got = SillCase(floorA, 33.96f, floorB, 34.42f, 34.25f, float.NaN, out Patch g);
            // Without a single-link course the trip fails at once and says why.
            if (got == null || got.What != Passes.Course || got.Links.Length != 1)
            {
                said = string.Format(CultureInfo.InvariantCulture, "Lab6's two pools joined over a sill at 34.25: no course ({0})",
                    got == null ? "no piece holds both" : got.What.ToString());
                return false;
            }
            KeptPools.Pool A = got.Records[0], B = got.Records[1];
            Link link = got.Links[0];
            // Both sides' volumes at the join; the courses must keep this total.
            float kept = got.Sides[0].V + got.Sides[1].V;
            float was = Drawn(B, 1.0);
            float min = float.PositiveInfinity, pressAt = float.NegativeInfinity, swing = 0f;
            float at15 = float.NaN;
            // Every 0.05 s to half a second past the end: B's lowest level, A's highest, and the
            // worst drift of the summed course volumes.
            for (double t = 1.0; t <= got.Ends + 0.5; t += 0.05)
            {
                min = Math.Min(min, Drawn(B, t));
                pressAt = Math.Max(pressAt, Drawn(A, t));
                swing = Math.Max(swing, Math.Abs(KeptPools.CourseAt(A, t) + KeptPools.CourseAt(B, t) - kept));
                // t gathers rounding from repeated 0.05 steps, so 1.5 is matched within 0.025.
                if (Math.Abs(t - 1.5) < 0.025)
                {
                    at15 = Drawn(B, t);
                }
            }

            // What the next look and the courses after it say: A holds, B over its
            // sill, their water conserved, A's level at its target.
            List<KeptPools.Pool> after = After(g, got, out Joint next);
            KeptPools.Pool holds = after?.FirstOrDefault(p => p.Id == 1);
            KeptPools.Pool over = after?.FirstOrDefault(p => p.Id == 6);
            // Worked through: 34.25 − 33.981537 = 0.268463, × 13 = 3.490, so 5.7 − 3.490 = 2.210;
            // (80.1 + 2.210) / 80 = 1.0289, giving target ≈ 33.9876.
            float target = floorA + (80.1f + (5.7f - 13f * (34.25f - floorB))) / 80f;
            // B must settle between 34.25 and 34.251, A within Level of the target, with the total
            // kept.
            bool conserved = holds != null && over != null && Within(holds.V + over.V, kept)
                && Math.Abs(holds.Level - target) < Level && over.Level > 34.25f && over.Level < 34.251f;

            // And cut apart a quarter second in: the channel filled in, both pools
            // conserved on their own clocks.
            Dig(g, c => c % CourseSub >= 20 && c % CourseSub < 22 && c / CourseSub >= 12 && c / CourseSub < 15, 35f);
            // Each pool judged alone at 1.25 must store its own course volume then, with zero us
            // and them.
            KeptPools.Pool x = Judged(g, A, null, 1.25, 30f, out string why, out float xUs, out float xThem);
            KeptPools.Pool y = Judged(g, B, null, 1.25, 30f, out why, out float yUs, out float yThem);
            bool apart = x != null && y != null && x.Stores && y.Stores
                && Within(x.V + y.V, kept) && Within(x.V, KeptPools.CourseAt(A, 1.25)) && Within(y.V, KeptPools.CourseAt(B, 1.25))
                && xUs == 0f && xThem == 0f && yUs == 0f && yThem == 0f;

            // The link must sit at 34.25 and be HoldReach wide; B never below the sill, A never
            // over its target, and the drift within Level.
            bool pass = Math.Abs(link.Sill - 34.25f) < 0.0001f && Math.Abs(link.Width - HoldReach) < 0.0001f
                && A.Exchanges && B.Exchanges && min >= 34.2499f && pressAt <= A.Target + 0.0001f
                && swing <= Level && after != null && after.Count == 2 && conserved
                && apart;
            said = string.Format(CultureInfo.InvariantCulture,
                "Lab6's two pools, A holding {0:0.00} m³ at {1:0.0000} and B {2:0.00} m³ at {3:0.0000} (34.42 before: its half of the channel takes some), joined by a channel ({4:0.0} m through, its sill at {5:0.00}): ",
                got.Sides[0].V, Drawn(A, 1.0), got.Sides[1].V, was, link.Width, link.Sill)
                + string.Format(CultureInfo.InvariantCulture,
                "B spills over the sill into A over {0:0.00} s, at {1:0.0000} half a second in, never under the sill (lowest {2:0.0000}), A never over {3:0.0000} ({4:0.0000}), their water {5:0.000} m³ all the way (worst {6:0.0} L off); ",
                got.Ends - 1.0, at15, min, A.Target, pressAt, kept, swing * 1000f)
                + string.Format(CultureInfo.InvariantCulture,
                "then held apart, B at {0:0.0000} holding {1:0.000} m³, A at {2:0.0000} holding {3:0.000} m³ ({4:0.0000} by hand), {5} records after the next look; ",
                over != null ? over.Level : float.NaN, over != null ? over.V : float.NaN,
                holds != null ? holds.Level : float.NaN, holds != null ? holds.V : float.NaN, target, after?.Count ?? 0)
                + string.Format(CultureInfo.InvariantCulture,
                "cut apart a quarter second in (the channel filled in), A keeps {0:0.000} m³ and B {1:0.000}, its water on the course then ({2})",
                x != null ? x.V : float.NaN, y != null ? y.V : float.NaN, apart);
            return pass;
        }
    }
}
