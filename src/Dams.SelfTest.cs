/*
 * Self-checks for the dam water model. SelfTest first compares the model with closed-form
 * hydraulics: pool fill rate, weir head, flow through a gap, and orifice and gate flow. It then
 * checks that splitting the clock into steps gives the same result, and finally calls a long chain
 * of scenario tests that each return a bool and a sentence. Every result passes through the local
 * Check, which prefixes "ok" or "FAIL". NOTE lines carry no verdict; they print values meant to be
 * compared across machines. SheetStepTest, LeakTest and PassTest build small dams by hand and
 * compare outputs, including exact report strings, with expected values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvavo;

static partial class Dams
{
    /// <summary>
    /// Clamps the gap at zero and converts seconds to minutes with one decimal in invariant
    /// culture, so now 250, then 100 gives "2.5 real min ago" and a future time gives "0.0 real min
    /// ago".
    /// </summary>
    static string Ago(double now, double then) => FormattableString.Invariant($"{Math.Max(0d, now - then) / 60d:0.0} real min ago");

    /// <summary>
    /// Builds one dam whose wall runs east–west across a 100-column box. It samples the zone sheet
    /// for three ring cases and passes only when the detailed sampling (flag true) reports zero for
    /// both counters and the fast sampling (flag false) reports a positive first counter.
    /// </summary>
    internal static bool SheetStepTest(out string said)
    {
        // The dam's key and its wall's key are the same value, so this dam is its own wall.
        WaterKey key = WaterKey.Of("DM", 7, 369, WaterKey.Cell(1330f, 8f), WaterKey.Cell(0f, 8f));
        var dam = new Dam
        {
            Key = key, WallKey = key, Id = 1, X = 1330f, Z = 0f, DownX = 0f, DownZ = 1f,
            BX0 = 1305f, BZ0 = -4f, BW = 100, BH = MaxDams,
            Wall = new bool[1600], Below = new bool[1600],
            RunLevel = [33.1f], RunWidth = [40f], RunX = [1330f], RunZ = new float[1],
            Natural = 31.16f, Floor = 31.16f, Tail = 31.16f, State = Verdict.Judged, Level = 37.35f,
        };
        // Rows are half a metre apart from BZ0 = -4. Row 7 sits at z = -0.25 and row 8 at z =
        // 0.25, so both are wall; rows from 9 (z = 0.75) on are below. The 1600-cell masks hold BH
        // rows of 100 only while MaxDams is at most 16.
        for (int row = 0; row < MaxDams; row++)
        {
            for (int col = 0; col < 100; col++)
            {
                float z = dam.BZ0 + (row + 0.5f) * 0.5f;
                dam.Wall[row * 100 + col] = Math.Abs(z) < 0.5f;
                dam.Below[row * 100 + col] = z > 0.5f;
            }
        }
        // The curve starts at 30.66 with 0.05 m bands; its 200 volume, area and outflow entries
        // are left at zero for Derive to work from.
        var curve = new StorageCurve { H0 = 30.66f, Dh = 0.05f, V = new float[200], A = new float[200], Out = new float[200] };
        dam.Pool = new Storage { Key = key, Kind = StorageKind.Reservoir, X0 = 1290f, Z0 = -80f, W = 20, H = 20, E = new byte[400], Curve = curve };
        // Pool cells are 4 m squares on a 20 × 20 grid from (1290, -80). A cell gets 0 only when
        // it lies upstream of the wall (z < 0) and its test ground is below 39.35, which is 2 m
        // over the Level of 37.35. Every other cell gets 255.
        for (int j = 0; j < dam.Pool.E.Length; j++)
        {
            float x = dam.Pool.X0 + (j % 20 + 0.5f) * 4f;
            float z = dam.Pool.Z0 + (j / 20 + 0.5f) * 4f;
            dam.Pool.E[j] = z < 0f && TestGround(x, z) < 39.35f ? (byte)0 : (byte)255;
        }
        dam.Reach = new float[200];
        Derive(dam);
        // 26 is the step count passed to both samplings; the same value is used for every ring, so
        // the detailed and fast results stay comparable.
        int steps = 26;
        var told = new List<string>();
        bool ok = true;
        foreach (var (ring, name) in new[] { (0, "the river below"), (1, "a ring drained below"), (2, "the ring full") })
        {
            // The detailed pass must report nothing on either counter, while the fast pass for the
            // same ring must still report at least one point in its first counter.
            string sheet = SheetPoints(dam, steps, ring, true, out int first, out int second);
            string fast = SheetPoints(dam, steps, ring, false, out int fastFirst, out _);
            ok &= first == 0 && second == 0 && fastFirst > 0;
            told.Add(name + ": " + sheet + " (x50f: " + fast + ")");
        }
        said = "the zone sheet's points by a body's wall, the pond at 37.35 over a bed at 26.40, the river 31.16: " + string.Join("; ", told);
        return ok;
    }

    internal static string SelfTest()
    {
        // Lines accumulate in order; the labels run out of order because some checks, such as (m),
        // are built early and reported later.
        var lines = new List<string> { "damtest: the pool's clock, the weir, the gates, the water block, the surge below, the pool's drift, the spill's foot and a hole under a standing wall against closed forms" };
        // The "FAIL" prefix is what the tally at the end counts, so any line whose text happens to
        // contain "FAIL" is also counted.
        void Check(bool passed, string what) => lines.Add((passed ? "  ok    " : "  FAIL  ") + what);

        double speed = WaterNet.ModelSpeed;
        StorageCurve pool = Flat(33000f, 30.77f, 0f, 0f, float.NegativeInfinity, 0f);
        // Rounding 3600 / speed / 0.25 gives the number of 0.25-scaled steps that make one in-game
        // hour at the current model speed.
        long hour = (long)Math.Round(3600d / speed / 0.25);
        // With a zero crest width nothing leaves the pool, so the rise is inflow × time / area:
        // 28.3 × 3600 / 33000 = 3.0873 m.
        float rise = pool.LevelOf(StorageClock.Advance(pool, 0f, 28.3f, hour)) - pool.H0;
        float expected = 3.0872726f;
        Check(Math.Abs(rise - expected) < 0.001f, FormattableString.Invariant($"(a) a flat 3.3 ha pool at 28.3 m³/s rises {rise:0.0000} m in an in-game hour ({hour} steps; {expected:0.0000} expected, 1 mm allowed)"));

        StorageCurve weir = Flat(33000f, 30.77f, 30f, 30.77f, float.NegativeInfinity, 0f);
        float over = weir.LevelOf(Storage.Steady(weir, 28.3f)) - 30.77f;
        // 0.5896 is 28.3 / 48, that is, Q divided by 1.6 × 30 m of crest. The head is (Q / (C
        // b))^(2/3), about 0.703 m.
        float formula = (float)Math.Pow(0.5895833174387614, 0.6666666666666666);
        Check(Math.Abs(over - formula) < 0.001f, FormattableString.Invariant($"(b) a 30 m crest passes 28.3 m³/s {over:0.0000} m over it ({formula:0.0000} by the formula, 1 mm allowed)"));

        StorageCurve gap = Flat(33000f, 30.77f, 4f, 28.9f, 30.77f, 0f);
        float level = gap.LevelOf(Storage.Steady(gap, 28.3f));
        Check(Math.Abs(level - 32.05f) < 0.02f, FormattableString.Invariant($"(c) a 4 m gap to a 28.90 sill, the water below at 30.77, passes 28.3 m³/s at {level:0.000} (32.05 expected, 2 cm allowed)"));

        // One call of 1600 steps and 1600 calls of one step must give identical float bits. Any
        // per-call rounding or batching in Advance would break this.
        float once = StorageClock.Advance(weir, 0f, 28.3f, 1600L);
        float stepped = 0f;
        for (int step = 0; step < 1600; step++)
            stepped = StorageClock.Advance(weir, stepped, 28.3f, 1L);
        Check(BitConverter.ToInt32(BitConverter.GetBytes(once), 0) == BitConverter.ToInt32(BitConverter.GetBytes(stepped), 0), FormattableString.Invariant($"(d) 1,600 steps in one call and one at a time end on the same bits ({once:0.000} m³)"));

        // StepOf counts 0.25 s steps between the two times: (775 − 100) / 0.25 = 2700.
        long jump = StorageClock.StepOf(100d, 775d);
        float jumped = StorageClock.Advance(weir, 0f, 28.3f, jump);
        float walked = 0f;
        for (int step = 0; step < 2700; step++)
            walked = StorageClock.Advance(weir, walked, 28.3f, 1L);
        Check(jump == 2700L && BitConverter.ToInt32(BitConverter.GetBytes(jumped), 0) == BitConverter.ToInt32(BitConverter.GetBytes(walked), 0), FormattableString.Invariant($"(e) a 675 s jump is {jump} steps, in one call the same bits as 2,700 ({jumped:0.000} m³)"));

        // A 100 m² pool reacts fast. Stepping it 240 times checks that the explicit clock never
        // overshoots the steady volume by more than 0.01 % plus 0.01 m³.
        StorageCurve small = Flat(100f, 30.77f, 30f, 30.77f, float.NegativeInfinity, 0f);
        float steady = Storage.Steady(small, 28.3f);
        float highest = 0f, volume = 0f;
        for (int step = 0; step < 240; step++)
            highest = Math.Max(highest, volume = StorageClock.Advance(small, volume, 28.3f, 1L));
        Check(highest <= steady * 1.0001f + 0.01f, FormattableString.Invariant($"(f) a 100 m² pool behind a 30 m crest rises to {small.LevelOf(highest):0.0000} and never past its steady {small.LevelOf(steady):0.0000}"));

        WaterKey key = WaterKey.Of("DM", 1, 2, 3);
        // No pass or fail: the printed key is compared by eye between machines to show that key
        // hashing is platform-independent.
        lines.Add(string.Format("  NOTE  WaterKey.Of(\"DM\", 1, 2, 3) = {0}: every machine must print the same", key));

        // A 10 m weir at 1 m head gives 1.6 × 10 × 1^1.5 = 16 m³/s. With the water below level
        // with the pool, the drowned case must give exactly zero.
        float free = Element.Weir(31f, 20f, 30f, 10f);
        float drowned = Element.Weir(31f, 31f, 30f, 10f);
        Check(Math.Abs(free - 16f) < 0.0001f && drowned == 0f, FormattableString.Invariant($"(g) the weir: 10 m at 1 m head with the water below under its sill passes {free:0.0000} m³/s (16 free), with it level {drowned:0.0000}"));

        Check(RoundTrip(out string trip), "(h) the water block round-trips a dam's record (a gate in it) and skips an entry of an unknown kind (99): " + trip);

        var door = new Element { Kind = ElementKind.Door, Sill = 28.9f, Soffit = 30.9f, Width = 2f, Opening = 1f };
        float open = door.Flow(33.47f, 30.77f);
        // The door is 2 m wide and 2 m high (sill 28.9, soffit 30.9), so 2.4 is Cd 0.6 × 2 × 2.
        // Also, 52.974 = 2 × 9.81 × 2.70 m of head, giving about 17.47 m³/s.
        float orifice = (float)(2.4 * Math.Sqrt(52.97399999999999));
        Check(Math.Abs(open - orifice) < 0.01f, FormattableString.Invariant($"(i) the pool 2.70 m over the water below passes {open:0.000} m³/s through it fully open (Cd b a sqrt(2 g dh) = {orifice:0.000})"));

        // With the pool at 30.5 below the 30.9 soffit, the door runs as a weir: H = 30.5 − 28.9 =
        // 1.6 m, and C b = 1.6 × 2 = 3.2.
        float under = door.Flow(30.5f, 28f);
        float weirFlow = (float)(3.2 * Math.Pow(1.6000000000000014, 1.5));
        door.Opening = 0.5f;
        float half = door.Flow(33.47f, 30.77f);
        // Swapping the two levels must give the same magnitude with a negative sign, so flow
        // direction is carried by the sign.
        float back = door.Flow(30.77f, 33.47f);
        Check(Math.Abs(under - weirFlow) < 0.01f && Math.Abs(half - 0.5f * open) < 0.0001f && Math.Abs(back + half) < 0.0001f, FormattableString.Invariant($"(j) under its lintel a weir ({under:0.000}, C b H^1.5 = {weirFlow:0.000}); half open {half:0.000}; the other way {back:0.000}"));

        var control = new Control { At = 100d, From = 0f, Opening = 1f, Ramp = 6.25 };
        // The opening ramps linearly from From to Opening over Ramp seconds from At. At 103.125,
        // half of 6.25 s has passed, so it reads 0.5; past the end it holds at 1.
        Check(control.OpeningAt(100d) == 0f && control.OpeningAt(103.125) == 0.5f && control.OpeningAt(106.25) == 1f && control.OpeningAt(1e6) == 1f, FormattableString.Invariant($"(k) a gate opening over 6.25 s: {control.OpeningAt(100d):0.00}, {control.OpeningAt(103.125):0.00}, {control.OpeningAt(106.25):0.00} at its start, half way and end"));

        Dam doorDam = Gated(33000f, 30.77f, orifice, 1f, 1f, 0d, null);
        float settled = doorDam.Pool.Curve.LevelOf(Steady(doorDam));
        // The orifice equation solved for the pool level: 30.77 + (17.47 / 2.4)² / 19.62 = 30.77 +
        // 2.70 = 33.47.
        float settles = 30.77f + (float)Math.Pow(orifice / 2.4, 2d) / 19.62f;
        Check(Math.Abs(settled - settles) < 0.02f, FormattableString.Invariant($"(l) a pool behind one open 2 x 2 m door, 17.47 m³/s in, settles at {settled:0.000} ({settles:0.000} by the formula, 2 cm allowed)"));

        // No inflow and a gate ramping open, so the volume must fall. The result is only checked
        // at (m), after (n) and (o).
        Dam ramped = Gated(33000f, 30.77f, 0f, 0f, 1f, 6.25, null);
        long rampSteps = 400L;
        float rampOnce = Advance(ramped, ramped.Pool.V, 0L, rampSteps);
        float rampStepped = ramped.Pool.V;
        for (long step = 0L; step < rampSteps; step++)
            rampStepped = Advance(ramped, rampStepped, step, 1L);
        float plain = StorageClock.Advance(weir, 0f, 28.3f, 400L);
        // Passing empty control and opening arrays must reduce the gated overload to the plain
        // clock, bit for bit.
        float ungated = StorageClock.Advance(weir, 0f, 28.3f, 400L, 0d, 0L, new Control[0], new float[0][]);

        Dam smashed = Gated(33000f, 30.77f, 28.3f, 1f, 1f, 0d, Flat(33000f, 30.77f, 4f, 28.9f, 30.77f, 0f));
        float both = smashed.Pool.Curve.LevelOf(Steady(smashed));
        // Shutting the gate at time 0 and then calling Rig is the order the check depends on.
        // Afterwards the only outlet is the 4 m breach, so the level must return to (c)'s 32.05
        // and sit more than MinDrift above the level with both outlets.
        Shut(smashed.Gates[0], 0d);
        Rig(smashed);
        float breach = smashed.Pool.Curve.LevelOf(Steady(smashed));
        Check(Math.Abs(breach - 32.05f) < 0.02f && both < breach - MinDrift && !Passing(smashed, 1d), FormattableString.Invariant($"(n) an open door smashed: its gate shut at once, the pool settles at {breach:0.000} through the 4 m breach alone (32.05 expected; gate and breach together {both:0.000})"));

        var first = new Gate { Key = GateKey(9L, 1L, 10u), Owner = 1L, Piece = 10u, X = 1356.2f, Z = -239f, Sill = 28.9f, Control = new Control { Opening = 1f } };
        var second = new Gate { Key = GateKey(9L, 1L, 11u), Owner = 1L, Piece = 11u, X = 1357.4f, Z = -239f, Sill = 28.9f, Control = new Control { Opening = 0f } };
        // Copies are taken before the second door opens. Without them the before and after dams
        // would share one Gate, and GateNews would see no change.
        var before = new Dam { Gates = [first.Copy(), second.Copy()] };
        second.Control.Opening = 1f;
        string news = GateNews(before, new Dam { Gates = [first, second] }, 0d);
        // The doors are 1.2 m apart, inside one 2 m cell, so keys built from the piece numbers 10
        // and 11 must still differ.
        Check(!first.Key.Equals(second.Key) && GateKey(9L, 1L, 10u).Equals(first.Key) && news != null && news.StartsWith("gate 2 opening"), FormattableString.Invariant($"(o) two doors side by side, one 2 m cell: keys {first.Key} and {second.Key}; opening the second tells \"{news}\""));

        Check(Bits(rampOnce) == Bits(rampStepped) && Bits(plain) == Bits(ungated) && rampOnce < ramped.Pool.V, FormattableString.Invariant($"(m) a gate opening over its ramp: 400 steps in one call and one at a time end on the same bits ({ramped.Pool.Curve.LevelOf(rampOnce):0.000} from {ramped.Pool.Curve.LevelOf(ramped.Pool.V):0.000}); with no gate the clock is the plain one's, bit for bit"));

        float fingerprint = 0f;
        // Sums the volumes after 400, 800 … 2000 steps. The float's raw bits are printed in hex so
        // that machines can be compared exactly.
        for (int run = 1; run <= 5; run++)
            fingerprint += StorageClock.Advance(weir, 0f, 28.3f, 400 * run);
        lines.Add(FormattableString.Invariant($"  NOTE  the clock's fingerprint {BitConverter.ToInt32(BitConverter.GetBytes(fingerprint), 0):x8} ({fingerprint:0.000}): every machine must print the same"));

        Surge(Check, lines);
        Edges(Check);
        Outflow(Check);
        Holes(Check);
        Check(Storage.SpillTest(out string spill), "(al) " + spill);
        Check(BuiltSurfaces.HighPondTest(out string highPond), "(am) " + highPond);
        Check(DamsServer.DetourTest(out string detour), "(an) " + detour);
        Check(DamsServer.LocalTest(out string local), "(ao) " + local);
        Check(DamsServer.LoopTest(false, out string loop), "(ap) " + loop);
        Check(DamsServer.LoopTest(true, out string loopBack), "(aq) " + loopBack);
        Check(DamsServer.CanalTest(out string canal), "(ar) " + canal);
        Check(DamsServer.GrowTest(out string grow), "(as) " + grow);
        Check(DamsServer.CapTest(out string cap), "(at) " + cap);
        Check(DamsServer.SearchedTest(out string searched), "(au) " + searched);
        Check(DamsSearch.SliceTest(out string slice), "(az) " + slice);
        Check(DamsServer.SeriesTest(out string series), "(ba) " + series);
        Check(DamsServer.RebuiltTest(out string rebuilt), "(bb) " + rebuilt);
        Check(DamsServer.KeptTest(out string kept), "(bc) " + kept);
        Check(DamsServer.LatencyTest(out string latency), "(bd) " + latency);
        Check(DamsServer.DependsTest(out string depends), "(be) " + depends);
        Check(DamsServer.HandoverTest(out string handover), "(bi) " + handover);
        Check(DamsServer.RaisedTest(out string raised), "(bj) " + raised);
        Check(LeakTest(out string leak), "(bk) " + leak);
        Check(Cofferdams.SeriesRingTest(out string seriesRing), "(bl) " + seriesRing);
        Check(DamsServer.MemoTest(out string memo), "(bm) " + memo);
        Check(PassTest(out string passTold), "(bn) " + passTold);
        Check(DamsServer.ShoreTest(out string shore), "(bp) " + shore);
        Check(DamsServer.FirstLookTest(out string firstLook), "(bq) " + firstLook);
        Check(Cofferdams.BayTest(out string bay), "(br) " + bay);
        Check(Cofferdams.WireTest(out string wire), "(bs) " + wire);
        Check(Cofferdams.InflowTest(out string inflow), "(bt) " + inflow);
        Check(DamsServer.KeptFileTest(out string keptFile), "(bu) " + keptFile);
        Check(DamsServer.KeptFillTest(out string keptFill), "(bv) " + keptFill);
        Check(DamsServer.KeptDrainTest(out string keptDrain), "(bw) " + keptDrain);
        Check(DamsServer.KeptBreachTest(out string keptBreach), "(bx) " + keptBreach);
        Check(DamsServer.KeptDropTest(out string keptDrop), "(by) " + keptDrop);
        Check(DamsServer.KeptOldTest(out string keptOld), "(bz) " + keptOld);
        Check(DamsServer.KeptWorldTest(out string keptWorld), "(ca) " + keptWorld);
        Check(DamsServer.RingBreachTest(out string ringBreach), "(cb) " + ringBreach);
        Check(Cofferdams.ShoreRingTest(out string shoreRing), "(cc) " + shoreRing);
        Check(DamsServer.SeriesBreachTest(out string seriesBreach), "(cd) " + seriesBreach);
        Check(DamsServer.HoleBreachTest(out string holeBreach), "(ce) " + holeBreach);
        Check(DamsServer.PlaybackTest(out string playback), "(cf) " + playback);
        Check(DamsServer.JoinTest(out string join), "(cg) " + join);
        Check(DamsServer.TidalTest(out string tidal), "(ch) " + tidal);
        Check(SheetStepTest(out string sheetStep), "(ci) " + sheetStep);
        Check(DamsServer.AngleBreachTest(out string angleBreach), "(cj) " + angleBreach);
        Check(DamsServer.WidenedBreachTest(out string widenedBreach), "(ck) " + widenedBreach);
        Check(DamsServer.AngleCrestTest(out string angleCrest), "(cl) " + angleCrest);
        Check(PassWidthTest(out string passWidth), "(cm) " + passWidth);
        Check(DamsServer.RoundWidthTest(out string roundWidth), "(cn) " + roundWidth);
        Check(DamsServer.TookOverTest(out string tookOver), "(co) " + tookOver);
        Check(DamsServer.BothWatersTest(out string bothWaters), "(cp) " + bothWaters);
        Check(DamsServer.CornerTest(out string corner), "(cq) " + corner);
        Check(DamsServer.ReconcileTest(out string reconcile), "(cr) " + reconcile);
        Check(DamsServer.HeldTest(out string held), "(cs) " + held);
        Check(DamsServer.RoundTest(out string round), "(ct) " + round);
        Check(DamsServer.DumpTest(out string dump), "(cu) " + dump);
        Check(DamsServer.OpenTest(out string opened), "(cv) " + opened);
        Check(DamsServer.RoundPastTest(out string roundPast), "(cw) " + roundPast);
        Check(DamsServer.RefillPaceTest(out string refillPace), "(cx) " + refillPace);
        Check(LoadedTest(out string loaded), "(cy) " + loaded);
        Resent(Check);
        Cofferdams.SelfTest(Check);
        Rejoined(Check);
        Taken(Check);
        Superposed(Check);
        Shelved(Check);
        // Counts every collected line containing "FAIL", including the lines added by the helpers
        // that received Check.
        int failed = lines.Count(l => l.Contains("FAIL"));
        lines.Add(failed == 0 ? "  nothing failed" : string.Format("  {0} failed", failed));
        return string.Join("\n", lines);
    }

    internal static bool LeakTest(out string said)
    {
        // Leak returns null when the dam only overtops its own wall; the local helper turns that
        // into readable text.
        string Say(Dam r) => Leak(r, "spills") ?? "none: over its wall";
        Dam r00_0 = TestDam([34.36f, 36.36f], [(4.25f, 6.25f), (4.25f, 7f)], Open(10));
        var bank0 = Open(-1);
        // Of the two bank heights added, 34.371 is the lower, and it is the level the single bank
        // spot must report.
        bank0.Add((8, 3, 34.371f));
        bank0.Add((7, 3, 34.4f));
        Dam r00_1 = TestDam([34.37f, 34.4f, 36.36f], [(4.25f, 1.75f), (3.75f, 1.75f), (4.25f, 7f)], bank0);
        var bank1 = Open(-1);
        bank1.Add((8, 3, 34.372f));
        bank1.Add((8, 1, 34.371f));
        bank1.Add((7, 30, 34.374f));
        Dam r01 = TestDam([34.37f, 36.36f], [(4.1f, 5.9f), (4.25f, 7f)], bank1),
            r02 = TestDam([34.37f, 36.36f], [(4.5f, -12f), (4.25f, 7f)], Open(-1)),
            r03 = TestDam([34.37f, 36.36f], [(4.5f, 7f), (4.25f, 7f)], Open(-1)),
            r04 = TestDam([36.36f], [(4.25f, 7f)], Open(-1), 35.35f);
        List<Spot> s0 = Spots(r00_0), s1 = Spots(r00_1), s2 = Spots(r01), s3 = Spots(r02), s4 = Spots(r03), s5 = Spots(r04);
        // The observer stands at (20, 10). The spot lies 15.75 m toward −x and 8.25 m toward −z,
        // about 17.8 m away, which is reported as "18 m SW".
        string mark = DamMarks.Line(r00_1, s1[0], new(20, 0, 10));
        // Report strings are compared exactly, so any change of wording in Leak or DamMarks.Line
        // fails this test. For example, 36.36 − 34.37 gives the "1.99 m" and 36.36 − 35.35 gives
        // the "1.01 m".
        bool ok =
            s0.Count==1 && s0[0].Kind==default(Over) && Leak(r00_0,"spills")==null
            && s1.Count==1 && s1[0].Kind==Over.Bank && Math.Abs(s1[0].Level - 34.371f)<1e-4f
            && Math.Abs(s1[0].X - 4.25f)<1e-4f && Math.Abs(s1[0].Z - 1.75f)<1e-4f && Math.Abs(s1[0].Off-0.5f)<1e-3f
            && s2.Count==2 && s2.All(o=>o.Kind==Over.Bank) && Math.Abs(s2[0].Z - 0.75f)<1e-4f && Math.Abs(s2[1].Z - 15.25f)<1e-4f
            && s3.Count==1 && s3[0].Kind==Over.Ground && Math.Abs(s3[0].Off - 14.25f)<0.01f
            && s4.Count==1 && s4[0].Kind==Over.Banks
            && s5.Count==1 && s5[0].Kind==Over.Round
            && Leak(r04, "spills") == "1.01 m under its wall's lowest top (36.36)"
            && Leak(r00_1, "spills") == "spills at 34.37 over the bank at (4, 2), 0.5 m from its wall, 1.99 m under its wall's lowest top (36.36): build the wall out into the bank there"
            && mark == "dam 1 leaks at 34.37 over the bank at (4, 2), 0.5 m from its wall, 1.99 m under its wall's lowest top (36.36): 18 m SW of you";
        said = FormattableString.Invariant($"over its wall: {s0[0].Kind}, {Say(r00_0)}; by its south end: \"{Say(r00_1)}\"; by both ends: {s2.Count} places, ({s2[0].X:0.00}, {s2[0].Z:0.00}) and ({s2[1].X:0.00}, {s2[1].Z:0.00}), ")
             + FormattableString.Invariant($"\"{Leak(r01, "will spill")}\"; past its box on one side: \"{Say(r02)}\"; on both: \"{Say(r03)}\"; its way round lower: \"{Say(r04)}\"; marked: \"{mark}\"");
        return ok;
    }

    internal static bool PassTest(out string said)
    {
        // The footprint is 40 × 12 cells of 4 m from the origin.
        var f = new Storage.Footprint { X0 = 0, Z0 = 0, W = 40, H = 12, Route = new float[480], Floor = new float[480], Other = new float[480],
                                Start = 30f, Stop = 60f };
        for (int i=0;i<480;i++)
        {
            int cx=i%40, cz=i/40; bool marsh=cz==5||cz==6;
            f.Other[i]=float.NaN;
            // Seed cells (columns below 10, rows 3–8) lie at 30. Other rows outside the marsh
            // stand at 40. Marsh rows 5 and 6 climb to 35.35 at column 13, then fall 0.6 m per
            // column to a floor of 29.52, and are NaN past column 31.
            f.Route[i] = cx<10 && cz>=3 && cz<=8 ? 30f
                       : !marsh ? 40f
                       : cx<=13 ? 30f+5.3499985f*(cx-9)/4f
                       : cx<31 ? Math.Max(29.52f, 35.35f-0.6f*(cx-13))
                       : float.NaN;
            // Column 31 of the marsh is the only cell that touches other water (30.85), so the
            // flood ends there.
            if (marsh&&cx==31) { f.Other[i]=30.85f; f.Route[i]=29.52f; }
            if (cx<10&&cz>=3&&cz<=8) f.Seeds.Add(i);
            f.Floor[i]=f.Route[i];
        }
        var way = Storage.Flood(f, false);
        // The pass cell's ground must equal the way-round level within MinDrift. Here that is the
        // ridge at column 13: 35.35.
        float passGround = way.PassCell >= 0 ? f.Route[way.PassCell] : float.NaN;
        var d = new Dam { Key = WaterKey.Of("DM", 1, 2, 3), Id = 1, BX0 = 30, BZ0 = 16, BW = 8, BH = MaxDams,
                                    WayRound = way.WayRound, WayRoundX = way.WayRoundX, WayRoundZ = way.WayRoundZ, WayRoundWidth = way.WayRoundWidth,
                                    WayRoundPassX = way.PassX, WayRoundPassZ = way.PassZ, WayRoundPassWidth = way.PassWidth, WayRoundKind = default };
        d.Wall=new bool[d.BW*d.BH]; d.Below=new bool[d.BW*d.BH];
        // The wall is column 3 of an 8-wide box. The crest cells sit one column upstream, in
        // column 2, all at 36.36.
        for (int i=0;i<d.Wall.Length;i++) d.Wall[i]=i%d.BW==3;
        d.RunLevel=new float[]{36.36f}; d.RunWidth=new float[]{8}; d.RunX=new float[]{31.75f}; d.RunZ=new float[]{20};
        d.CrestCell=Enumerable.Range(0,d.BH).Select(b=>b*d.BW+2).ToArray();
        d.CrestPass=d.CrestCell.Select(_=>36.36f).ToArray();
        // Serializes and parses back; the spots are then read from the parsed dam, falling back to
        // the original so that the strings can still be built if parsing fails.
        var payload=Payload(d);
        var back=Parse(d.Key,d.Id,payload,false,false);
        var s=Spots(back??d);
        string said_way = Way(back??d), mark;
        if (s.Count>0) mark=DamMarks.Line(back??d,s[0],new(54,0,60));
        else mark="";
        // Expected values come from the grid. The pass at column 13 gives x = 13.5 × 4 = 54, the
        // landing at column 31 gives 31.5 × 4 = 126, marsh row 5 gives z = 22, and two marsh rows
        // give 8 m of width.
        bool ok = Math.Abs(way.WayRound-35.35f)<1e-4f && way.WayRoundX==126f && way.WayRoundZ==22f
            && Math.Abs(way.PassX-54f)<1e-4f && Math.Abs(passGround-way.WayRound)<=MinDrift
            && Math.Abs(way.PassWidth-8f)<1e-4f && back!=null
            && back.WayRoundPassX==way.PassX && back.WayRoundPassZ==way.PassZ && back.WayRoundPassWidth==8f
            && s.Count==1 && s[0].Kind==Over.Round && s[0].X==way.PassX && s[0].Z==way.PassZ
            && said_way==FormattableString.Invariant($"over the ground at (54, {way.PassZ:0}), 8 m wide, into other water at (126, 22)")
            && Parse(d.Key,d.Id,payload,false,true)?.WayRoundPassX is float older && float.IsNaN(older);
        // The 72 m in the text is the distance from the pass at 54 to the landing at 126.
        said = FormattableString.Invariant($"the way round {way.WayRound:0.00} into other water at ({way.WayRoundX:0}, {way.WayRoundZ:0}); its pass at ({way.PassX:0}, {way.PassZ:0}), its ground {passGround:0.00}, {way.PassWidth:0} m wide, ")
             + FormattableString.Invariant($"{Math.Abs(way.WayRoundX-way.PassX):0} m from where it lands; read back: ({(back!=null ? back.WayRoundPassX : float.NaN):0}, {(back!=null ? back.WayRoundPassZ : float.NaN):0}); a reader stopping before the newer blocks: none; \"the lowest way round it is at {d.WayRound:0.00} ({said_way})\"; marked: \"{mark}\"");
        return ok;
    }
}
