/*
 * Self-checks for dam reconciliation, held series pairs, knocked-out rings and the outlet dump.
 * Each test returns pass or fail and writes one line of findings through an out string. Most
 * scenarios run inside Isolated. They build dams with helpers such as Body, CornerLaid, Pair or
 * SeriesPair, add them to sites and Dams.Records, drive them through given times, and compare
 * volumes, levels, flows and the shared ReconcileFailed counter against tolerances. That counter
 * is shared by every test, so each test reads it before and after and judges only the difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo;

internal static partial class DamsServer
{
    /// <summary>
    /// Runs parts (a) to (e) in turn and adds each verdict into all, so a failing part does not
    /// stop later ones. Each part adds one phrase to words, and said joins the phrases with "; ".
    /// </summary>
    internal static bool ReconcileTest(out string said)
    {
        var words = new List<string>();
        bool all = true;

        // Used only in the report text, to compare against the two TopFor results.
        float top = FloodTop(30, 32f, float.NegativeInfinity);
        float baseAt = TopFor(30, 36.00f, float.NegativeInfinity, 36.05f);
        float wedged = TopFor(30, 32f, float.NegativeInfinity, 36.05f);
        // Passes when two things hold. With its water 36.05 just over its highest run 36.00,
        // TopFor must equal FloodTop at 36.00. A crest of 32 under that same water must give a top
        // of at least 39.049.
        bool topsOk = baseAt == FloodTop(30, 36.00f, float.NegativeInfinity)
            && wedged >= 39.049f;
        all &= topsOk;
        words.Add(Invariant(
            $"(a) the tables' top: user10's corner (its highest run 36.00, its water 36.05) {baseAt:0.00}, as x50l; a crest down to 32.00 whole under 36.05: {wedged:0.00} (x50l {top:0.00}, under the water)"));

        // The lambda cannot set the out parameter, so it writes its text into this captured local
        // instead.
        string carry = "";
        bool moveOk = Isolated(() =>
        {
            // fixes is both the expected ReconcileFailed increase and the flag passed to
            // Reconcile. When laps is negative infinity, both volume arguments to Flat are scaled
            // by 1+fedStep, so -0.6 gives 38100×0.4 = 15240 for each. Otherwise only the second is
            // scaled and laps is passed through.
            var cases = new (string fell, float fedStep, float laps, float into, int fixes)[]
            {
                ("its wall raised", 0.00f, float.PositiveInfinity, 39, 0),
                ("a hollow behind a corner lowered", FedStep, 33.10f, 39, 0),
                ("stone set in the pond", -0.01f, float.NegativeInfinity, 39, 0),
                ("a re-judge, the land raised", -0.6f, float.NegativeInfinity, 39, 1),
            };
            bool ok = true;
            var told = new List<string>();
            foreach (var (fell, fedStep, laps, into, fixes) in cases)
            {
                // Cleared for each case so that only this case's dam is in sites.
                sites.Clear();
                var dam = Body(-241, 34.00f, false, 33.42f);
                sites.Add(dam);
                Dams.Records.Add(dam.Dam);
                var was = dam.Dam;
                var moved = Clone(was);
                var after = float.IsNegativeInfinity(laps)
                    ? Flat(30.55f, into, 38100 * (1 + fedStep), 38100 * (1 + fedStep), float.NegativeInfinity)
                    : Flat(30.55f, into, 38100, 38100 * (1 + fedStep), laps);
                var cell = was.Pool;
                // Copies the old pool's grid and clones its E array, so the refit does not share
                // bytes with was.Pool; only Curve differs.
                var refit = new Storage
                {
                    X0 = cell.X0, Z0 = cell.Z0, W = cell.W, H = cell.H,
                    E = (byte[])cell.E.Clone(), Curve = after,
                };
                // keep is the volume stored at time 30. mirror is the level that volume gives on
                // the old curve. levelCarried is the volume at that level on the new curve, which
                // is what carrying the level instead of the volume would give; it appears only in
                // the report. overTop caps keep at the new curve's last volume entry.
                float keep = Dams.StoredOnGrid(was, 30.00);
                float mirror = was.Pool.Curve.LevelOf(keep);
                float levelCarried = refit.VolumeAt(mirror);
                float overTop = Math.Min(keep, after.V[^1]);
                // Snapshot, so broke counts only failures raised by this case's Reconcile.
                int was0 = ReconcileFailed;
                // Pending points at the moved record only while Reconcile runs.
                dam.Pending = moved;
                Reconcile(dam, was, moved, new Built { Pool = refit, Flood = new Storage.Flooded { E = [] }, Reach = 512 }, was.Pool.Q, fixes > 0, 30.00);
                dam.Pending = null;
                float after_ = moved.Pool.V;
                float lands = moved.Pool.Curve.LevelOf(after_);
                int broke = ReconcileFailed - was0;
                // The carried volume must be within 1 m³ of keep, and exactly fixes invariants
                // must break: none in the first three cases and one in the re-judge.
                bool good = Math.Abs(after_ - keep) <= 1f && broke == fixes;
                ok &= good;
                told.Add(Invariant($"{fell}: {keep:0} m³ kept, {after_:0} carried, at {lands:0.000} (was {mirror:0.000}); x50l's ")
                    + (fixes > 0
                        ? Invariant($"re-judge {overTop:0} ({overTop - keep:+0;-0} m³ cut at its top)")
                        : Invariant($"level carried {levelCarried:0} ({levelCarried - keep:+0;-0} m³ made or lost)"))
                    + Invariant($"; {broke} invariant{(broke == 1 ? "" : "s")} broken{(fixes > 0 ? " (2: over its new top, let out over the cap)" : "")}"));
                // Both records leave Dams.Records so that the next case starts from the same set.
                Dams.Records.Remove(moved);
                Dams.Records.Remove(was);
            }
            carry = "(b) " + string.Join("; ", told);
            return ok;
        });
        all &= moveOk;
        words.Add(carry);

        string caught = "";
        bool noticed = Isolated(() =>
        {
            var dam = Body(-241, 34.00f, false, 33.42f);
            sites.Add(dam);
            Dams.Records.Add(dam.Dam);
            var was = dam.Dam;
            // Tables is run on a flat curve, and then RunLevel is changed to 32.50 without
            // reckoning the tables again. The first Verify must therefore see tables that no
            // longer match.
            was.Pool.Curve = Flat(30.55f, 37.00f, 38100, 38100, float.NegativeInfinity);
            Tables(was);
            was.RunLevel = [32.50f];
            // neglected is taken before the tables are rebuilt and must be at least 1. judged is
            // taken after Tables and must be zero.
            int neglected = Verify(dam, was, "a test", Snapshot(was, 30.00), 30.00);
            Tables(was);
            int judged = Verify(dam, was, "a test", Snapshot(was, 30.00), 30.00);
            // A snapshot whose level sits one metre over Pool.Top must break at least one
            // invariant.
            var lifted = Snapshot(was, 30.00); lifted.Level = was.Pool.Top + 1;
            int ceiling = Verify(dam, was, "a test", lifted, 30.00);
            Dams.Records.Remove(was);
            caught = Invariant($"(c) its crest lowered to 32.50 under its water, its tables not reckoned again: {neglected} broken (3); reckoned again: {judged}; water kept a metre over its tables' top: {ceiling} broken (1)");
            // Also requires that the last reconciled log line starts with the invariant-1 message
            // for dam 3, compared ordinally.
            return neglected >= 1 && judged == 0 && ceiling >= 1
                && reconciled.Count > 0 && reconciled[^1].StartsWith("reconcile: invariant 1 failed after a test on dam 3", StringComparison.Ordinal);
        });
        all &= noticed;
        words.Add(caught);

        string paced = "";
        bool paces = Isolated(() =>
        {
            var upper = CornerLaid(3, -241, [34f, 36f], [3.76f, 20.49f], 30.51f, 39f, 47800f, 31.08f, 31.09f, 27.4f, 1230f, -441f, 50, 50, (_, _) => 0);
            var lower = CornerLaid(4, -222, [32f], [15.91f], 30.55f, 35f, 256f, 31.1f, 31.09f, 27.4f, 1322f, -240f, 4, 4, (_, _) => 0);
            foreach (var s in new[] { upper, lower })
            {
                // Each site starts its pool clock and history at 598 with one-element arrays.
                // Tables and Derive run before the site joins sites.
                s.Dam.Pool.T = 598; s.Dam.History.Start(598, new float[1], new float[1]);
                Tables(s.Dam); Dams.Derive(s.Dam);
                sites.Add(s);
            }
            // The upper pond holds the volume for level 34.002, just over its 34.00 crest. The
            // lower pond starts empty and draining.
            upper.Dam.Pool.V = upper.Dam.Pool.VolumeAt(34.002f); lower.Dam.Pool.V = 0;
            lower.Dam.Pool.Fed = -27.4f;
            var ring = CornerRing(600, 34.002f);
            // The lower site is tied to the ring, with the ring's water taken at 598, one step
            // before Coffered(600) runs.
            lower.Coffer = ring.Id; lower.CofferOver = Cofferdams.WaterOver(ring, 598);
            lower.Coming = Margin;
            float first = float.NaN, then = float.NaN;
            // Coffered runs at 600, then the upper pond is checkpointed at 601 to the volume for
            // 35.94, then Coffered runs again. The lower site's transfer speed is read after each
            // call, and is NaN when no transfer exists.
            Cofferdams.Aside([ring], () =>
            {
                Coffered(600);
                first = lower.Moving != null ? lower.Moving.Speed : float.NaN;
                Checkpoint(upper.Dam, 601, 27.4f, null, upper.Dam.Pool.VolumeAt(35.94f));
                Coffered(601);
                then = lower.Moving != null ? lower.Moving.Speed : float.NaN;
                return true;
            });
            paced = Invariant($"(d) a transfer begun on a trickle over the pond's crest (34.002 over 34.00): paced at {first:0.0}×; the pond then at 35.94, pouring in: {then:0.00}× (x50l: {first:0.0}× on)");
            // Passes when the first transfer is paced at 40× or more and the second, with the pond
            // well over its crest, at under 2×.
            return first >= 40f && then < 2f;
        });
        all &= paces;
        words.Add(paced);
        int before = ReconcileFailed;
        // The lambdas drop each sub-test's text; only the flag and the counter deltas are used.
        var checks = new (string fell, Func<bool> run)[]
        {
            ("(bb)", () => RebuiltTest(out var said_)),
            ("(cg)", () => JoinTest(out var said_)),
            ("(co)", () => TookOverTest(out var said_)),
            ("(cp)", () => BothWatersTest(out var said_)),
            ("(cd)", () => SeriesBreachTest(out var said_)),
            ("(ce)", () => HoleBreachTest(out var said_)),
        };
        var _wordsE = new List<string>();
        foreach (var (fell, run) in checks)
        {
            // Per-test snapshots, so each report shows the checks and failures of that sub-test
            // alone.
            int was0 = ReconcileFailed, was1 = ReconcileChecks;
            bool ok_ = run();
            _wordsE.Add(Invariant($"{fell} {(ok_ ? "passes" : "FAILS")}, {ReconcileChecks - was1} checks, {ReconcileFailed - was0} broken"));
        }
        // Only new broken invariants decide this part; the sub-tests' own pass flags appear in the
        // text but are not added to all.
        bool stops = ReconcileFailed == before;
        all &= stops;
        // On failure, up to ten distinct log lines are appended with every number replaced by '#',
        // so "level 33.45 on dam 2" and "level 33.50 on dam 2" both become "level # on dam #" and
        // show once.
        words.Add("(e) " + string.Join("; ", _wordsE) + (stops ? "" : ": " + string.Join(" | ",
            reconciled.Select(l => Regex.Replace(l, @"[-+]?[0-9]+([.][0-9]+)?", "#")).Distinct().Take(10))));
        said = string.Join("; ", words);
        return all;
    }

    /// <summary>
    /// Steps a held series pair through about three seconds. It tracks the level gap between the
    /// two dams, the pond's outflow, its tail offset and their water balance, then rebuilds dam 2,
    /// reads a saved line back, and checks that a second pair is handed back cleanly.
    /// </summary>
    internal static bool HeldTest(out string said)
    {
        string words = "";
        int before = ReconcileFailed;
        bool ok = Isolated(() =>
        {
            // Records and GoneAs are copied here so that the finally block can restore them after
            // the scenario.
            float speed = (float)WaterNet.ModelSpeed;
            var records = Dams.Records.ToList();
            var gone = new Dictionary<WaterKey, string>(Dams.GoneAs);
            try
            {
                var (found, dam, d2, g) = SeriesPair();
                if (!found) { words = "the series' patch gave no two dams"; return false; }
                var s0 = dam.Dam; var s1 = d2.Dam;
                // Looks drive SeriesLook, or the rebuild at the last one. Frames record a level
                // line. Every 0.05 s step between them only updates the measurements.
                double[] looksAt = [1000, 1000.515, 1002.497];
                double[] framesAt = [1000.034, 1001.035, 1002.036, 1003.022];
                var frames = new List<string>();
                float apart = 0, apartAtLooks = 0, poured = 0, tailOff = float.NaN;
                float shortfall = 0, net = 0, total = float.NaN, through = float.NaN;
                double last = double.NaN;
                string line = null;
                float lastRate = 0;
                int look = 0, frame = 0;
                Dams.Dam rebuilt = null;
                // The loop advances in 0.001 s steps. Its bound sits just over 1003.05 so that
                // accumulated rounding still reaches the last 0.05 step and the final frame at
                // 1003.022.
                for (double t = 1000; t <= 1003.050000001; t += 0.001)
                {
                    bool isLook = look < looksAt.Length && t >= looksAt[look] - 1e-9;
                    bool isFrame = frame < framesAt.Length && t >= framesAt[frame] - 1e-9;
                    // A time counts as a step when it lies within 0.0005 of a multiple of 0.05
                    // past 1000. For example, t = 1000.1003 gives 2.006, which rounds to 2, an
                    // offset of 0.0003.
                    bool isStep = Math.Abs(t - 1000 - 0.05 * Math.Round((t - 1000) / 0.05)) < 0.0005;
                    if (!isLook && !isFrame && !isStep) continue;

                    if (isLook)
                    {
                        // At the final look, if dam 1 is still present, dam 2 is rebuilt with
                        // Finished. through is then that record's level, or NaN when nothing was
                        // kept.
                        if (look == looksAt.Length - 1 && sites.Contains(dam))
                        {
                            var worked = Worked(30.273f, FloodTop(30, 33.09f, LevelNow(s0, t)), 38800, 544, 30.273f);
                            rebuilt = Finished(d2, worked, 26.9f, t, false, out var kept);
                            through = kept != null ? LevelNow(rebuilt, t) : float.NaN;
                        }
                        else
                        {
                            SeriesLook(dam, d2, g, t);
                        }
                        look++;
                    }
                    // All measurements are taken only while dam 1 is present and still holds an
                    // Into.
                    bool held = sites.Contains(dam) && dam.Into != null;
                    if (held)
                    {
                        float v0 = Dams.Stored(s0, t), v1 = Dams.Stored(s1, t);
                        float l0 = s0.Pool.Curve.LevelOf(v0), l1 = s1.Pool.Curve.LevelOf(v1);
                        apart = Math.Max(apart, Math.Abs(l0 - l1));
                        if (isLook) apartAtLooks = Math.Max(apartAtLooks, Math.Abs(l0 - l1));
                        poured = Math.Max(poured, Dams.OutNow(s0, v0, t, true));
                        // look was already incremented, so 1 means the first look has just run.
                        // That point sets the baseline: total volume, tail offset, starting time,
                        // starting rate and the saved line.
                        if (isLook && look == 1)
                        {
                            tailOff = s0.Tail - l0;
                            total = v0 + v1;
                            last = t;
                            // The net inflow rate is 26.9 less dam 2's outflow, less the part of
                            // dam 1's outflow that does not go into dam 2.
                            lastRate = 26.9f - Dams.OutNow(s1, v1, t, false) - (Dams.OutNow(s0, v0, t, false) - Dams.OutNow(s0, v0, t, true));
                            line = DamLine(dam);
                        }
                        else if (!double.IsNaN(last))
                        {
                            float rate = 26.9f - Dams.OutNow(s1, v1, t, false) - (Dams.OutNow(s0, v0, t, false) - Dams.OutNow(s0, v0, t, true));
                            // Trapezoid integration of the net rate. With rates of 12 then 10 over
                            // 0.05 s at speed 1, net grows by 0.55. shortfall is the gap between
                            // the baseline total plus that net and the water held now.
                            net += 0.5f * (rate + lastRate) * speed * (float)(t - last);
                            shortfall = total + net - (v0 + v1);
                            last = t;
                            lastRate = rate;
                        }
                    }
                    if (isFrame)
                    {
                        string state = held
                            ? Invariant($"dam 1 {LevelText(LevelNow(s0, t))}, dam 2 {LevelText(LevelNow(s1, t))}")
                            : rebuilt != null ? Invariant($"dam 2 {LevelText(LevelNow(rebuilt, t))} (dam 1 gone)") : "?";
                        frames.Add(Invariant($"{t - 1000:0.000} s: {state}"));
                        frame++;
                    }
                }
                // At least 1, so the allowed shortfall never drops below TailMoved + 1.
                float scale = Math.Max(Math.Abs(net), 1f);
                // The mid-hold line is parsed back through SitesOf. Its Reach table is then
                // compared, level step by level step (H0 + i·Dh, last entry skipped), against
                // Leaves for an unheld record.
                var saved = line != null ? SitesOf(new[] { line }, 1001, 1001, out _).FirstOrDefault()?.Dam : null;
                float tablesOff = float.NaN;
                if (saved?.Reach != null)
                {
                    var link = ConnectionOf(saved);
                    tablesOff = 0;
                    for (int i = 0; i < saved.Reach.Length - 1; i++)
                    {
                        tablesOff = Math.Max(tablesOff, Math.Abs(saved.Reach[i] - Leaves(saved, link, saved.Pool.Curve.H0 + i * saved.Pool.Curve.Dh, false).Item2));
                    }
                }
                bool heldOk = apart <= 0.06f && apartAtLooks <= JoinStep && poured <= TailMoved && Math.Abs(tailOff) <= TailMoved
                    && Math.Abs(shortfall) <= TailMoved * scale + 1f && rebuilt != null && !float.IsNaN(through) && tablesOff <= 0.001f;

                // A fresh pair is looked at every 2 s up to 1064 s, stopping at the first look
                // after the start that finds up no longer held. handed records that time.
                var (again, up, down, ring) = SeriesPair();
                bool backOk = false;
                string back = "";
                if (again)
                {
                    double handed = 1000;
                    for (double t = 1000; t <= 1064; t += 2)
                    {
                        SeriesLook(up, down, ring, t);
                        down.Reshape = false;
                        handed = t;
                        if (t > 1000 && up.Into == null) break;
                    }
                    var pond = up.Dam;
                    var link = ConnectionOf(pond);
                    bool free = up.Into == null && !HeldOne(pond);
                    float worst = 0;
                    for (int i = 0; i < pond.Reach.Length - 1; i++)
                    {
                        worst = Math.Max(worst, Math.Abs(pond.Reach[i] - Leaves(pond, link, pond.Pool.Curve.H0 + i * pond.Pool.Curve.Dh, false).Item2));
                    }
                    // Handing back passes when the pond is free, its tables match an unheld
                    // record's within 0.001, and it pays nothing.
                    backOk = free && worst <= 0.001f && up.Paid == 0f;
                    back = Invariant($"(b) dam 2 never stamped again: handed back {handed - 1000:0} s on ({up.Into == null}), the pond's tables as an unheld record's (worst {worst:0.000} m³/s off), paying {up.Paid:0.00}");
                }
                words = Invariant($"(a) the series' pair at {LevelText(33.663f)} as one: over the hold the two at most {apart * 100:0.0} cm apart, {apartAtLooks * 100:0.0} at the looks (x50m: 22-32 cm, dam 2 falling 36 cm in a second); ")
                    + Invariant($"the pond letting {poured:0.00} m³/s into dam 2's pool at most (x50m: 611.6 at the first look, then 25.7), its tail {tailOff * 100:+0.0;-0.0} cm off the two's level (x50m: at 30.85); ")
                    + Invariant($"the two's water {shortfall:0} m³ short of what came in less what went on ({net:0} m³ net); dam 2's pool through the breach in with both waters at {LevelText(through)} (x50m 33.47); the frames: {string.Join(", ", frames)}; ")
                    + Invariant($"the pond saved mid-hold and read back: its tables {tablesOff:0.000} m³/s off an unheld record's; ")
                    + back;
                return heldOk & backOk;
            }
            finally
            {
                // Runs even on early returns, so later tests see the original records and GoneAs.
                Dams.Records.Clear();
                Dams.Records.AddRange(records);
                Dams.GoneAs.Clear();
                foreach (var go in gone)
                {
                    Dams.GoneAs[go.Key] = go.Value;
                }
            }
        });
        said = words + Invariant($"; {ReconcileFailed - before} invariants broken");
        // Passes only if both parts pass and no invariant broke anywhere in the run.
        return ok && ReconcileFailed == before;
    }

    internal static bool RoundTest(out string said)
    {
        string words = "";
        bool ok = Isolated(() =>
        {
            var knocked = RoundCase(false);
            var end = RoundCase(true);
            words = Invariant($"(a) the ring's upstream side knocked out between its sides: the pond handed to dam 2 ({knocked.Item2}, dam 2 whole: {knocked.Item3}); ")
                + Invariant($"a line's cuts {knocked.Item4}, through dam 2's wall and known as its own, not passed ({knocked.Item5}): its re-stamp's; gone round: {knocked.Item6}; settled: {knocked.Item7} (its stamp to come); ")
                + Invariant($"(b) its end over the shelf with it: the pond handed to dam 2 ({end.Item2}, dam 2 whole: {end.Item3}); a line's cuts {end.Item4} (the pond and the river below one water round the ring's side); ")
                + Invariant($"dam 2 gone round: {end.Item6}; settled: {end.Item7} (x50o: False, waiting for a stamp that never comes)");
            // The knocked case expects one cut, passed through as its own re-stamp, neither gone
            // round nor settled. The end case expects no cut and both gone round and settled; its
            // Item5 is not checked.
            return knocked.Item1 && knocked.Item2 && knocked.Item3 && knocked.Item4 == 1 && knocked.Item5 && !knocked.Item6 && !knocked.Item7
                && end.Item1 && end.Item2 && end.Item3 && end.Item4 == 0 && end.Item6 && end.Item7;
        });
        said = words;
        return ok;
    }

    private static void RingKnocked(Cofferdams.Raster g, bool end)
    {
        // the ring's upstream side knocked out between its sides
        for (int i = 0; i < g.W * g.H; i++)
        {
            // Cell centre on the 0.5 m grid. With W = 40, i = 85 is column 5, row 2, so x = X0 +
            // 2.75 and z = Z0 + 1.25.
            float x = g.X0 + (i % g.W + .5f) * 0.5f, z = g.Z0 + (i / g.W + .5f) * 0.5f;
            // Hits the band 10 ≤ x < 11 with |z| < 5; when end is set, it also hits 6 ≤ z < 10.
            if (x >= 10 && x < 11
                && (Math.Abs(z) < 5 || (end && z >= 6 && z < 10)))
            {
                // Setting the shut height to ground height is what knocks the cell out.
                g.Shut[i] = g.Ground[i];
            }
        }
    }

    internal static bool DumpTest(out string said)
    {
        var words = "";
        bool ok = Isolated(() =>
        {
            var (g, dam, d2) = Pair(true, 31.09f, 27.50f, 33.090f, 33.090f, 30.59f, 100000, 200, 26.9f, 28.3f, 1000);
            if (dam == null) { words = "the ring's patch gave no two dams"; return false; }
            var s0 = dam.Dam; var s1 = d2.Dam;
            RingKnocked(g, false);
            // Both sites are checked at 1000 before the checkpoints. The check at 1001 must then
            // hand the pond to dam 2, or the test stops.
            Check(dam, g, 1000); Check(d2, g, 1000);
            Checkpoint(s0, 1000, 26.90f, null, s0.Pool.VolumeAt(33.30f));
            // Dam 2 is checkpointed to 33.45 with its Fed zeroed through the callback.
            Checkpoint(s1, 1000, 28.30f, _ => { s1.Pool.Fed = 0; }, s1.Pool.VolumeAt(33.45f));
            Check(dam, g, 1001); Check(d2, g, 1001);
            if (!ReferenceEquals(dam.Into, d2)) { words = "the pond wasn't handed to dam 2"; return false; }
            Join(dam, 1001);
            double at = 1002;
            // Outlets is called for both dams at 1002, so their Outlets arrays reflect that time
            // before the dumps are read.
            Dams.Outlets(s0, Dams.StoredOnGrid(s0, at), at);
            Dams.Outlets(s1, Dams.StoredOnGrid(s1, at), at);
            float pondLevel = LevelNow(s0, at);
            var dump = SceneDump.OutletRows(s0);
            var d2dump = SceneDump.OutletRows(s1);
            // Outlets are projected into the dump's five-column row shape (x, z, sill, soffit, q),
            // so ApronGate can read both in the same way.
            var outlets = (s0.Outlets ?? []).Select(o => new[] { o.X, o.Z, o.Sill, o.Soffit, o.Q }).ToList();
            var rows2 = (s1.Outlets ?? []).Select(o => new[] { o.X, o.Z, o.Sill, o.Soffit, o.Q }).ToList();
            float lets = Dams.OutNow(s0, Dams.StoredOnGrid(s0, at), at, true);
            float fromDump = ApronGate(dump, s0, pondLevel);
            float underX50o = ApronGate(outlets, s0, pondLevel);
            // Column 4 is q; every dump row of the held pond must have q zero.
            int shut = dump.Count(r => r[4] == 0);
            // Dam 2's dump must match its outlets row for row and value for value, with equal
            // counts.
            bool same = d2dump.Count == rows2.Count && d2dump.Zip(rows2, (a, b) => a.SequenceEqual(b)).All(x => x);
            words = Invariant($"(ct)'s ring, its pond handed to dam 2 and held as one at {pondLevel:0.00}: it lets {lets:0.00} m³/s into the reach below, Dams.Outlets lists {s0.Outlets?.Length ?? -1}; ")
                + Invariant($"the dump's rows {dump.Count} ({shut} at q 0: its crest's runs and its gap under its level), what the replay's mesher aims from them {fromDump:0.00} m³/s ")
                + Invariant($"(x50o's rows {outlets.Count}, read as an older dump's: {underX50o:0.00} m³/s); dam 2 spilling at {LevelNow(s1, at):0.00}: its rows its outlets ({rows2.Count}, as before: {same})");
            // The held pond must let out at most 0.001 m³/s, list no outlets, and dump only shut
            // rows aiming zero. Read as older rows, its outlets must still aim more than 1.
            return lets <= 1e-3f && (s0.Outlets?.Length ?? -1) == 0 && dump.Count > 0 && shut == dump.Count && fromDump == 0 && underX50o > 1 && d2dump.Count > 0 && same;
        });
        said = words;
        return ok;
    }
}
