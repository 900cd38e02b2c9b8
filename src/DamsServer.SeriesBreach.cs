/*
 * Runs a staged scenario of two dams in series and reports in `words` whether the modelled water
 * behaves as expected, returning true only when every check holds. `Run` first breaks dam 1 at 600
 * s (a gap, or a hole when `hole` is set) above dam 2, which sits inside a cofferdam ring. It then
 * steps the clock to 1200 s, breaching dam 2 at 900 s, and records the hand-over, the water
 * balance, the levels, the ring's fill rates and a serialization round trip. Further scenarios
 * follow, each rebuilding both sites through `Pair` after clearing `sites`: the hole branch runs a
 * still-water balance and a ring-record swap, and the gap branch runs a lower break with dam 1
 * whole and a tail-tracking run. `ReachTail` and `LabTask` are small holders used elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        private sealed partial class SeriesBreachRun
        {
            /// <summary>
            /// Every scenario runs inside `Cofferdams.Aside` with its own enclosures, and the
            /// results are folded with `&amp;` so that every check is evaluated. In hole mode the
            /// method returns from inside the `if (hole)` block, so the later scenarios never run
            /// there.
            /// </summary>
            internal bool Run()
            {
                // A 34×34 grid whose border cells stay false. The loop marks only the inner 32×32
                // cells: index row*34+col spans 35..1122 inside the 1156 slots.
                bool[] cells = new bool[1156];
                for (int row = 1; row < 33; row++)
                    for (int col = 1; col < 33; col++)
                        cells[row * 34 + col] = true;

                Cofferdams.Enclosure ring = Cofferdams.Grid(1321.5f, -240.5f, 34, 34, cells);
                ring.Id = 1;
                ring.Usual = 38.251f;
                ring.High = 31.105f;
                ring.Bed = 26.976f;
                ring.Crest = 31.207f;
                // Area is set directly to 256 and is used below to turn level changes into volumes
                // (`gained`, the transfer size, `whole`).
                ring.Area = 256f;
                ring.SealedAt = 41d;
                ring.Start = 0f;
                ring.Rate = 0.008333334f;
                ring.BrokenAt = 600d;
                ring.From = 12.628f;
                ring.Gap = 12.5f;
                ring.Sill = 27.104f;
                // The ring's gap point and its inward direction (0, 1). The `low` copy later moves
                // the gap and flips InZ to -1.
                ring.GapX = 1330f;
                ring.GapZ = -240.25f;
                ring.InX = 0f;
                ring.InZ = 1f;

                (Site, Site) pair = Pair(600d, 38.35f, float.NaN, true);
                Site upper = pair.Item1;
                Site lower = pair.Item2;
                Dams.Dam dam1 = upper.Dam;
                Dams.Dam dam2 = lower.Dam;
                // Binds dam 2's site to ring 1. CofferOver is taken at 598 s, which matches the
                // `at - 2d` start that `Pair` gives dam 2's pool.
                lower.Coffer = ring.Id;
                lower.CofferOver = Cofferdams.WaterOver(ring, 598d);
                lower.Coming = Margin;

                // NaN and ±infinity are sentinels for "not yet seen". Several checks below test
                // `IsNaN` to tell whether an event happened at all.
                double handed = double.NaN;
                float handedAt = float.NaN;
                float ringPeak = float.NegativeInfinity;
                float worstUnder = 0f;
                float atBreak1 = float.NaN;
                float atBreak2 = float.NaN;
                float end1 = float.NaN;
                float end2 = float.NaN;
                float ringAt60 = float.NaN;
                // Counts how often dam 1's tail turned from falling to rising, with a ±0.05 m dead
                // band. `level` requires zero.
                int turns = 0;
                int lastWay = 0;
                float lastTail = dam1.Tail;
                bool readBack = false;
                bool sameBytes = false;
                bool filled = false;
                string sent = "";
                Transfer transfer = null;
                float round = 0f;
                float roundRate = 0f;
                float letOn = 0f;
                float freeRate = 0f;
                float ringFrom = float.NaN;
                float ringTo = float.NaN;
                float pond0 = float.NaN;
                float pond1 = float.NaN;
                // Largest ratio of one look's fall of dam 1 to the previous look's fall during the
                // hand-over. It starts at 1, and `smooth` needs it to stay at or below 2.
                float jump = 1f;
                float fastest = 0f;
                float fillBefore = float.NaN;
                float fillAfter = float.NaN;
                float freshPace = float.NaN;
                double from0 = double.NaN;
                double to0 = double.NaN;
                bool filePace = false;
                bool resumed = false;
                // The model-speed factor that turns clock seconds times a flow rate into volume in
                // the balance sums, and the base pace when a fill has no speed of its own.
                float speed = (float)WaterNet.ModelSpeed;
                float lastFill = 0f;
                float firstFill = float.NaN;
                float firstPond = float.NaN;
                float drownedFill = float.NaN;
                float drownedPond = float.NaN;
                float drownedRing = float.NaN;

                Cofferdams.Aside<bool>(new Cofferdams.Enclosure[] { ring }, () =>
                {
                    float prevLevel = float.NaN;
                    float prevFall = float.NaN;
                    double prevTime = double.NaN;
                    // The loop runs from 600 s to 1200 s. The epsilon lets the final 1200 s look
                    // run despite floating-point drift.
                    double t = 600d;
                    while (t <= 1200.000001)
                    {
                        // At 900 Breach is applied to dam 2, so the readings at 898 are the last ones
                        // before that.
                        if (Math.Abs(t - 900d) < 1e-06)
                            Breach(dam2, t);
                        // Coffered is called before Holding at each look, so the ring state read
                        // below reflects time t.
                        Coffered(t);
                        Cofferdams.Enclosure held = Cofferdams.Holding(dam2, t);
                        // Latches the first transfer from dam 1 and records the ring deficit, dam
                        // 1's stored volume and the time at which it appeared. These are the
                        // starting points of the balance.
                        if (lower.Moving != null && transfer == null)
                        {
                            transfer = lower.Moving;
                            ringFrom = Cofferdams.Deficit(held, t, out _);
                            pond0 = Dams.StoredOnGrid(dam1, t);
                            from0 = t;
                        }
                        if (held != null && transfer != null)
                        {
                            ringTo = Cofferdams.Deficit(held, t, out _);
                            pond1 = Dams.StoredOnGrid(dam1, t);
                            // The sums integrate by rectangles: each step uses the rates computed
                            // at the previous look (to0), so the first look only sets the rates.
                            // For example, a 0.25 s step at roundRate 2 adds 0.5·speed to `round`.
                            if (!double.IsNaN(to0))
                            {
                                round += (float)(t - to0) * speed * roundRate;
                                letOn += (float)(t - to0) * speed * freeRate;
                            }
                            float stored = Dams.StoredOnGrid(dam1, t);
                            // The rate counted as going round is the difference between dam 1's
                            // outflow with the flag false and with it true, at the same stored
                            // volume.
                            roundRate = Dams.OutNow(dam1, stored, t, false) - Dams.OutNow(dam1, stored, t, true);
                            // The free outflow is computed with the volume the ring still needs
                            // taken out of dam 1's store, floored at zero so a large remainder
                            // cannot give a negative volume.
                            freeRate = Dams.OutNow(dam1, Math.Max(0f, stored - Remaining(held, 31.26f, t)), t, true);
                            to0 = t;
                        }
                        // Hole mode only, once at 605 s while a transfer is running. It checks
                        // that a record written through `CofferLine` and read back keeps the
                        // ring's FillSpeed and FillSource, then clears the live transfer and
                        // HeldBack and recomputes 0.001 s later. This shows whether the fill
                        // resumes at the same speed and near the same Fill.
                        if (hole && held != null && transfer != null && Math.Abs(t - 605d) < 1e-06)
                        {
                            List<Cofferdams.Enclosure> fromFile = EnclosuresOf(new string[] { CofferLine(held, null) }, t, t, out _, out _);
                            filePace = fromFile.Count == 1 && fromFile[0].FillSpeed == held.FillSpeed
                                && fromFile[0].FillSource == held.FillSource && held.FillSpeed > 0f;
                            fillBefore = held.Fill;
                            // `freshPace` appears only in the report. It is not part of
                            // `restarted`.
                            freshPace = HydrologyClock.PlaybackSpeed(Remaining(held, 31.26f, t) / Math.Max(held.Fill / held.FillSpeed, 0.001f), speed);
                            lower.Moving = null;
                            upper.HeldBack = 0f;
                            Coffered(t + 0.001);
                            resumed = lower.Moving != null && lower.Moving.Speed == transfer.Speed;
                            Cofferdams.Enclosure after = Cofferdams.Holding(dam2, t + 0.001);
                            fillAfter = after != null ? after.Fill : float.NaN;
                        }
                        if (held != null)
                        {
                            // Ring levels are read as 31.26 plus the water over the ring. The same
                            // base appears in Remaining, `handedAt` and `ringPeak <= 31.27`.
                            float ringLevel = 31.26f + Cofferdams.WaterOver(held, t);
                            ringPeak = Math.Max(ringPeak, ringLevel);
                            // Fill rates are sampled only when Fill changes, so a value held over
                            // several looks is counted once. Fill is divided by FillSpeed when
                            // that is positive, otherwise by the model speed.
                            if (held.Fill > 0f && held.Fill != lastFill)
                            {
                                lastFill = held.Fill;
                                float pace = held.FillSpeed > 0f ? held.FillSpeed : speed;
                                if (float.IsNaN(firstFill))
                                {
                                    firstFill = held.Fill / pace;
                                    firstPond = LevelNow(dam1, t);
                                }
                                else if (float.IsNaN(drownedFill) && ringLevel > 29.1f)
                                {
                                    drownedFill = held.Fill / pace;
                                    drownedPond = LevelNow(dam1, t);
                                    drownedRing = ringLevel;
                                }
                            }
                            if (Math.Abs(t - 660d) < 1e-06)
                                ringAt60 = ringLevel;
                            // Runs once, at the first look where the ring is not sealed. It writes
                            // the ring to a package, parses it back, and also reads the ring
                            // through `EnclosuresOf` at the same time and 5 s later.
                            if (!filled && !held.Sealed)
                            {
                                filled = true;
                                ZPackage package = new ZPackage();
                                Cofferdams.WriteBody(package, new List<Cofferdams.Enclosure> { held });
                                byte[] bytes = package.GetArray();
                                List<Cofferdams.Enclosure> parsed = Cofferdams.ParseBody(new ZPackage(bytes));
                                List<Cofferdams.Enclosure> now = EnclosuresOf(new string[] { CofferLine(held, null) }, t, t, out _, out _);
                                List<Cofferdams.Enclosure> later = EnclosuresOf(new string[] { CofferLine(held, null) }, t, t + 5d, out _, out _);
                                // The package and same-time copies must give bit-identical
                                // deficits through `Bits`. The copy read 5 s later is compared 5 s
                                // earlier within 1e-4, as its clock runs 5 s behind.
                                float expected = DeficitOf(held, t + 0.01);
                                readBack = parsed != null && parsed.Count == 1 && now.Count == 1 && later.Count == 1
                                    && Bits(DeficitOf(parsed[0], t + 0.01)) == Bits(expected)
                                    && Bits(DeficitOf(now[0], t + 0.01)) == Bits(expected)
                                    && Math.Abs(DeficitOf(later[0], t + 0.01 - 5d) - expected) < 0.0001f;
                                // the length-prefixed "fill" block, as an older game's record lacks it
                                byte[] marker = { 4, 102, 105, 108, 108 };
                                // The search scans backwards, so it finds the last occurrence of
                                // the marker. If the marker is absent, `cut` stays at the full
                                // length and `trimmed` is the whole package.
                                int cut = bytes.Length;
                                for (int at = bytes.Length - marker.Length; at >= 0 && cut == bytes.Length; at--)
                                    if (bytes.Skip(at).Take(marker.Length).SequenceEqual(marker))
                                        cut = at;
                                byte[] trimmed = bytes.Take(cut).ToArray();
                                List<Cofferdams.Enclosure> old = Cofferdams.ParseBody(new ZPackage(trimmed));
                                ZPackage rewritten = new ZPackage();
                                if (old != null && old.Count == 1)
                                    Cofferdams.WriteBody(rewritten, old);
                                // The trimmed bytes must parse to one enclosure that writes back
                                // to exactly the same bytes.
                                sameBytes = old != null && old.Count == 1 && rewritten.GetArray().SequenceEqual(trimmed);
                                sent = FormattableString.Invariant($"{bytes.Length} bytes, {bytes.Length - cut} of them its \"fill\" block");
                            }
                        }
                        else if (double.IsNaN(handed) && lower.Coffer < 0)
                        {
                            handed = t;
                            handedAt = LevelNow(dam2, t);
                        }
                        // `PassOn` runs after the ring bookkeeping and before the level reads, so
                        // `level1` and `level2` see this look's transfer.
                        PassOn(upper, lower, t);
                        float level1 = LevelNow(dam1, t);
                        // Dam 2's level stays NaN while the ring still holds it, which keeps
                        // `worstUnder` and the ends unset before the hand-over.
                        float level2 = lower.Coffer < 0 ? LevelNow(dam2, t) : float.NaN;
                        if (!double.IsNaN(prevTime) && t - prevTime > 1e-06)
                        {
                            // `fall` is in metres per second, positive while dam 1 drops. The
                            // ratio is taken only when both this and the previous fall exceed
                            // 0.002, which keeps near-zero divisors out of `jump`.
                            float fall = (prevLevel - level1) / (float)(t - prevTime);
                            if (!double.IsNaN(handed) && t <= handed + HandOver + 2d && fall > 0.002f && prevFall > 0.002f)
                                jump = Math.Max(jump, fall / prevFall);
                            if (!double.IsNaN(handed) && t <= handed + HandOver + 2d)
                                fastest = Math.Max(fastest, fall);
                            prevFall = fall;
                        }
                        prevLevel = level1;
                        prevTime = t;
                        // Measured only after the hand-over has had `HandOver` seconds to settle
                        // and before dam 2 breaks. It holds the most dam 2 stood above dam 1.
                        if (!double.IsNaN(handed) && t < 900d && t >= handed + HandOver)
                            worstUnder = Math.Max(worstUnder, level2 - level1);
                        // 898 s is the last look before 900 s in 2 s steps from 640 s, so these
                        // are the levels just before the breach.
                        if (Math.Abs(t - 898d) < 1e-06)
                        {
                            atBreak1 = level1;
                            atBreak2 = level2;
                        }
                        float moved = dam1.Tail - lastTail;
                        // A tail move under 0.05 m leaves `lastWay` unchanged, so small wobbles
                        // neither count as a turn nor reset the direction.
                        int way = moved > 0.05f ? 1 : moved < -0.05f ? -1 : 0;
                        if (way != 0)
                        {
                            if (lastWay < 0 && way > 0)
                                turns++;
                            lastWay = way;
                        }
                        lastTail = dam1.Tail;
                        end1 = level1;
                        end2 = level2;
                        // The step is a quarter second until 640 s, then 2 s. Rounding to quarters
                        // from 600 s keeps times exact for equality tests: 604.75 → 600 +
                        // round(19·4)/4 = 605, and 639.75 → 640, then 642 onward.
                        t = t < 639.999999 ? 600d + Math.Round((t - 600d + 0.25) * 4d) / 4d : t + 2d;
                    }
                    return true;
                });

                // Converts the transfer's physical duration to clock seconds at `speed`. `paced`
                // compares the hand-over time against this.
                float shown = transfer != null ? HydrologyClock.PlaybackShown(transfer.Physical, speed) : float.NaN;
                // Dam 1's loss over the fill is its drop in store, plus the river inflow Q over
                // the same span (to0 − from0, scaled by speed), minus the integrated flow going
                // round.
                float lost = pond0 - pond1 + dam1.Pool.Q * speed * (float)(to0 - from0) - round;
                float gained = ring.Area * (ringFrom - ringTo);
                // The hand-over must come between 0.8× and 2× the shown duration (±0.5 s), and at
                // least 1 s after the breach.
                bool paced = transfer != null && !double.IsNaN(handed)
                    && handed - 600d >= 0.8f * shown - 0.5f && handed - 600d <= 2f * shown + 0.5f && handed - 600d >= 1d;
                // The loss must equal the ring's gain plus the free outflow within a JoinStep
                // fraction of the loss. A missing transfer or a non-positive gain fails.
                bool balanced = transfer != null && !float.IsNaN(lost) && gained > 0f && Math.Abs(lost - gained - letOn) <= JoinStep * lost;
                bool smooth = jump <= 2f;
                // Outside hole mode this is true. `&` binds tighter than `&&`, so in hole mode it
                // needs both file pace and resume, and a Fill change within a FedStep fraction.
                bool restarted = !hole || filePace & resumed && Math.Abs(fillAfter - fillBefore) <= FedStep * fillBefore;
                // Dam 2 must hand over at or above 31.25 with the ring never above 31.27, in
                // addition to the component checks.
                bool handedOver = !double.IsNaN(handed) & paced & balanced & smooth & restarted && handedAt >= 31.25f && ringPeak <= 31.27f;
                float holeHead = 4.097915f;
                // The head between the dams before the breach must match holeHead within 0.25 m
                // (hole) or stay within Margin (gap). Dam 2 must sit above 33.15, 5 cm over the
                // 33.1 given as its crest, with dam 1 never more than FedStep under it and its
                // tail never turning.
                bool level = !float.IsNaN(atBreak2) && worstUnder <= FedStep
                    && (hole ? Math.Abs(atBreak1 - atBreak2 - holeHead) <= 0.25f : atBreak1 - atBreak2 <= Margin)
                    && atBreak2 > 33.149998f
                    && turns == 0;
                // After the breach dam 2 must drop to 31.6 or below. With a hole, dam 1 must stay
                // no more than FedStep below dam 2 yet fall over a metre from its pre-breach
                // level; with a gap, the two must end within Margin.
                bool fell = !float.IsNaN(end2) && end2 <= 31.6f
                    && (hole ? end1 >= end2 - FedStep && end1 < atBreak1 - 1f : end1 - end2 <= Margin);
                // Measured fill rates must match the formula within a FedStep fraction. A hole
                // checks both the free orifice (ring level 0) and the drowned case; a gap checks
                // the weir at the first sample.
                bool reckoned = hole
                    ? !float.IsNaN(firstFill) && Math.Abs(firstFill - Outrush(firstPond, 0f)) <= FedStep * Outrush(firstPond, 0f)
                      && !float.IsNaN(drownedFill) && Math.Abs(drownedFill - Outrush(drownedPond, drownedRing)) <= FedStep * Outrush(drownedPond, drownedRing)
                    : !float.IsNaN(firstFill) && Math.Abs(firstFill - Overflow(firstPond)) <= FedStep * Overflow(firstPond);

                words = float.IsNaN(firstFill)
                    ? FormattableString.Invariant($"nothing reckoned into the ring from dam 1 (what came the look before: {AsLevel(lower.Coming)} m³/s); ")
                    : hole
                        ? FormattableString.Invariant($"into the ring at the first look {firstFill:0.0} m³/s (the orifice to the hole's middle from the pond at {AsLevel(firstPond)}: {Outrush(firstPond, 0f):0.0}), ")
                          + (float.IsNaN(drownedFill)
                              ? "never reckoned again with the ring's water over the hole; "
                              : FormattableString.Invariant($"with the ring's water over the hole's top at {AsLevel(drownedRing)} {drownedFill:0.0} (drowned, to the ring's water: {Outrush(drownedPond, drownedRing):0.0}); "))
                        : FormattableString.Invariant($"into the ring at the first look {firstFill:0.0} m³/s (the weir over the gap from the pond at {AsLevel(firstPond)}: {Overflow(firstPond):0.0}); ");

                // Transfer volume is Area × min(From, 31.26 − Bed): 31.26 − 26.976 = 4.284 is
                // below From 12.628, so 256 × 4.284 ≈ 1097 m³.
                words += transfer == null
                    ? "no transfer from dam 1's wall; "
                    : FormattableString.Invariant($"its transfer {ring.Area * Math.Min(ring.From, 31.26f - ring.Bed):0} m³, {transfer.Physical:0.0} s of physics at the first look's flow, played at {transfer.Speed:0.00}× over {shown:0.0} s of the clock; ")
                      + FormattableString.Invariant($"over its fill dam 1 lost {lost:0} m³ (its river's own coming in and {round:0} going round it counted): the ring gained {gained:0} and {letOn:0} went on below at its free outflow ({lost - gained - letOn:+0;-0} m³ else); through the hand-over ({HandOver:0} s) dam 1 fell at most {fastest * 100f:0.0} cm a second, a look's fall at most {jump:0.00} times the one before; ")
                      + (hole
                          ? FormattableString.Invariant($"a restart 5 s on: the record through the world's file kept its pace ({filePace}), taken up again at {(resumed ? transfer.Speed : float.NaN):0.00}× ({resumed}; worked out anew from what was left: {freshPace:0.00}×), the ring filling {fillAfter:0} m³ a second of the clock against {fillBefore:0} before; ")
                          : "");

                words = words
                    + (double.IsNaN(handed)
                        ? FormattableString.Invariant($"the ring never full (its water as drawn {AsLevel(ringAt60)} a minute on, {AsLevel(ringPeak)} at most: under its bed at {AsLevel(ring.Bed)}, dry), dam 2's pool never its own: dam 1 down to {AsLevel(end1)} (its river's tail {AsLevel(31.27f)})")
                        : FormattableString.Invariant($"the ring full and dam 2's pool its own {handed - 600d:0} s after the breach, from {AsLevel(handedAt)} (the river at its face {AsLevel(31.26f)}); ")
                          + (hole
                              ? FormattableString.Invariant($"dam 1 settled {atBreak1 - atBreak2:0.00} m over it before dam 2 broke (where its hole passes its river's {26.9f:0.0} m³/s: {holeHead:0.00}): {AsLevel(atBreak1)} and {AsLevel(atBreak2)} (dam 2's crest {AsLevel(33.1f)}), never more than {worstUnder * 100f:0} cm under it, its tail turned back up {turns} times as it fell; ")
                              : FormattableString.Invariant($"dam 1 come level with it before dam 2 broke: {AsLevel(atBreak1)} and {AsLevel(atBreak2)} (dam 2's crest {AsLevel(33.1f)}), never more than {worstUnder * 100f:0} cm under it, its tail turned back up {turns} times as it fell; "))
                          + (hole
                              ? FormattableString.Invariant($"dam 2 broken: dam 2 down to {AsLevel(end2)} (the river below dam 2 {AsLevel(31.25f)}), dam 1 down with it to {AsLevel(end1)}")
                              : FormattableString.Invariant($"dam 2 broken: both down to {AsLevel(end1)} and {AsLevel(end2)} (the river below dam 2 {AsLevel(31.25f)})")))
                    + (filled
                        ? FormattableString.Invariant($"; the ring mid-fill through the package and the world's file (one written 5 s after the world saved too): the same water ({readBack}), {sent}, the records before it an older game's ({sameBytes})")
                        : "");

                // The hole branch adds two scenarios and returns here, so `filledFromBelow` and
                // the tail run are not part of its result.
                if (hole)
                {
                    sites.Clear();
                    pair = Pair(600d, 38.35f, float.NaN, true);
                    Site still1 = pair.Item1;
                    Site still2 = pair.Item2;
                    // Removes dam 1's way round and its river inflow, and rebuilds its tables, so
                    // the balance needs no `round` or Q terms.
                    still1.Dam.WayRound = float.NaN;
                    still1.Dam.Pool.Q = still2.Dam.Pool.Q = 0f;
                    Tables(still1.Dam);
                    Dams.Derive(still1.Dam);
                    still2.Coffer = ring.Id;
                    still2.CofferOver = Cofferdams.WaterOver(ring, 598d);
                    still2.Coming = 0f;
                    float stillLost = 0f;
                    float stillGained = 0f;
                    float stillWorst = 0f;
                    float stillOn = 0f;
                    float stillRate = 0f;
                    Cofferdams.Aside<bool>(new Cofferdams.Enclosure[] { ring }, () =>
                    {
                        float startStored = float.NaN;
                        float startDeficit = float.NaN;
                        // Stops at the first look without a holding ring. The start values latch
                        // at the first look that has a transfer, and later looks add the free
                        // outflow by rectangles using the rate from the previous look.
                        for (double t = 600d; t <= 660d; t += 0.25)
                        {
                            Coffered(t);
                            Cofferdams.Enclosure held = Cofferdams.Holding(still2.Dam, t);
                            if (held == null)
                                break;
                            if (still2.Moving != null)
                            {
                                float stored = Dams.StoredOnGrid(still1.Dam, t);
                                if (float.IsNaN(startStored))
                                {
                                    startStored = stored;
                                    startDeficit = Cofferdams.Deficit(held, t, out _);
                                    stillRate = Dams.OutNow(still1.Dam, Math.Max(0f, stored - Remaining(held, 31.26f, t)), t, true);
                                }
                                else
                                {
                                    stillOn += 0.25f * speed * stillRate;
                                    stillRate = Dams.OutNow(still1.Dam, Math.Max(0f, stored - Remaining(held, 31.26f, t)), t, true);
                                    stillLost = startStored - stored;
                                    stillGained = ring.Area * (startDeficit - Cofferdams.Deficit(held, t, out _));
                                    // Records the largest mismatch seen at any look, not only the
                                    // final one.
                                    stillWorst = Math.Max(stillWorst, Math.Abs(stillLost - stillGained - stillOn));
                                }
                            }
                        }
                        return true;
                    });
                    // The gain must exceed 90% of the transfer volume (0.9 × 1096.7 ≈ 987 m³), and
                    // the worst mismatch must stay within a TailMoved fraction of the loss.
                    bool whole = stillGained > 0.9f * ring.Area * Math.Min(ring.From, 31.26f - ring.Bed) && stillWorst <= TailMoved * stillLost;
                    words += FormattableString.Invariant($"; with no river coming in and no way round: dam 1 lost {stillLost:0.0} m³ while the ring gained {stillGained:0.0} and {stillOn:0.0} went on below at its free outflow, the most they differed at any look {stillWorst:0.0}");

                    sites.Clear();
                    pair = Pair(600d, 38.35f, float.NaN, true);
                    Site again1 = pair.Item1;
                    Site again2 = pair.Item2;
                    again2.Coffer = ring.Id;
                    again2.CofferOver = Cofferdams.WaterOver(ring, 598d);
                    again2.Coming = Margin;
                    // A second enclosure with Id 2, identical to the ring, that replaces it
                    // partway through the fill.
                    Cofferdams.Enclosure other = ring.Copy();
                    other.Id = 2;
                    bool rebound = false;
                    bool gone = false;
                    string rebind = "";
                    Cofferdams.Aside<bool>(new Cofferdams.Enclosure[] { ring }, () =>
                    {
                        // Steps 600–602.75 in quarter seconds so that a transfer to ring 1 is
                        // under way before the swap.
                        for (double t = 600d; t < 602.999999; t += 0.25)
                        {
                            Coffered(t);
                            PassOn(again1, again2, t);
                        }
                        Transfer first = again2.Moving;
                        // The nested Aside runs with `other` alone, and the site is rebound to Id
                        // 2 before the recompute at 603 s.
                        Cofferdams.Aside<bool>(new Cofferdams.Enclosure[] { other }, () =>
                        {
                            again2.Coffer = other.Id;
                            Coffered(603d);
                            Transfer second = again2.Moving;
                            float free = Dams.OutNow(again1.Dam, Dams.StoredOnGrid(again1.Dam, 603d), 603d, true);
                            // The swap must produce a new transfer object tied to ring 2 after one
                            // tied to ring 1, with dam 1 holding back less than its free outflow.
                            rebound = first != null && second != null && !ReferenceEquals(first, second)
                                && second.Ring == 2 && first.Ring == 1 && again1.HeldBack < free;
                            // Removing dam 1's site at 603.25 s must end the transfer. The
                            // leftover fill must have no source and run at zero speed or at the
                            // refill pace from dam 2's own inflow, never at the old transfer's
                            // speed.
                            sites.Remove(again1);
                            Coffered(603.25);
                            Cofferdams.Enclosure held = Cofferdams.Holding(again2.Dam, 603.25);
                            float refill = held != null && again2.Coming > 0f
                                ? HydrologyClock.PlaybackSpeed(Remaining(held, 31.26f, 603.25) / again2.Coming, speed)
                                : 0f;
                            gone = again2.Moving == null && held != null && held.FillSource == 0L
                                && (held.FillSpeed == 0f || Math.Abs(held.FillSpeed - refill) < 0.001f)
                                && !(held.FillSpeed == second.Speed);
                            string reboundText = rebound
                                ? string.Format("rebound (the transfer on record 2 at {0:0.00}×, dam 1 holding back {1:0.0} of {2:0.0} m³/s)", second.Speed, again1.HeldBack, free)
                                : "NOT rebound";
                            string goneText = gone
                                ? FormattableString.Invariant($"ended, nothing of it left (the rest at its own refill's pace, {held.FillSpeed:0.00}×)")
                                : "NOT ended";
                            rebind = FormattableString.Invariant($"the ring's record replaced 3 s into the fill: {reboundText}; the wall over it gone: {goneText}");
                            return true;
                        });
                        return true;
                    });
                    words = words + "; " + rebind;
                    return (handedOver & level & fell & reckoned && (!filled || readBack & sameBytes)) & whole & rebound & gone;
                }

                // Gap-mode result before the lower-break scenario. A serialization check counts
                // only if the ring was seen unsealed (`filled`).
                bool kept = handedOver & level & fell & reckoned && (!filled || readBack & sameBytes);

                sites.Clear();
                pair = Pair(600d, 38.35f, float.NaN, false);
                Site whole1 = pair.Item1;
                Site whole2 = pair.Item2;
                // The lower ring copy, with its own water level, gap, sill and location, and its
                // inward direction flipped to −Z.
                Cofferdams.Enclosure low = ring.Copy();
                low.Id = 2;
                low.Usual = 31.105f;
                low.Gap = 9.5f;
                low.Sill = 27.55f;
                low.GapX = 1336f;
                low.GapZ = -224.25f;
                low.InZ = -1f;
                // Dam 1 is left whole (`broken` false) and dam 2 is breached at the start, so the
                // ring can only fill from below.
                Breach(whole2.Dam, 600d);
                whole2.Coffer = low.Id;
                whole2.CofferOver = Cofferdams.WaterOver(low, 598d);
                whole2.Coming = Margin;
                double fromBelow = double.NaN;
                float lowAt60 = float.NaN;
                Cofferdams.Aside<bool>(new Cofferdams.Enclosure[] { low }, () =>
                {
                    // The loop stops at the first look where dam 2 is free of its ring and its
                    // site's Coffer is cleared.
                    for (double t = 600d; t <= 1200.000001 && double.IsNaN(fromBelow); t += 2d)
                    {
                        Coffered(t);
                        Cofferdams.Enclosure held = Cofferdams.Holding(whole2.Dam, t);
                        if (held != null && Math.Abs(t - 660d) < 1e-06)
                            lowAt60 = 31.26f + Cofferdams.WaterOver(held, t);
                        if (held == null && whole2.Coffer < 0)
                            fromBelow = t;
                        PassOn(whole1, whole2, t);
                    }
                    return true;
                });
                // Filling from below counts only if it is done by 900 s.
                bool filledFromBelow = !double.IsNaN(fromBelow) && fromBelow <= 900d;
                words += double.IsNaN(fromBelow)
                    ? FormattableString.Invariant($"; dam 2 broken first instead, dam 1 whole: the ring never full from the river below (its water as drawn {AsLevel(lowAt60)} a minute on)")
                    : FormattableString.Invariant($"; dam 2 broken first instead, dam 1 whole: the ring full from the river below over dam 2's gap and its pool its own {fromBelow - 600d:0} s on");

                // Dam 2 starts at 31.26 here. Each look sets dam 1's tail to the higher of 31.27
                // and dam 2's level, checkpointing only when it moves by more than TailMoved.
                // Turns and their sizes are only reported and do not change the result.
                sites.Clear();
                (Site, Site) tailPair = Pair(600d, 38.35f, 31.26f, true);
                Site above = tailPair.Item1;
                Site below = tailPair.Item2;
                below.Coming = Margin;
                int tailTurns = 0;
                int tailWay = 0;
                float tailMost = 0f;
                float tailBefore = above.Dam.Tail;
                for (double t = 600d; t <= 720.000001; t += 2d)
                {
                    float belowLevel = LevelNow(below.Dam, t);
                    float tail = Math.Max(31.27f, belowLevel);
                    if (Math.Abs(tail - above.Dam.Tail) > TailMoved)
                    {
                        above.Dam.Tail = tail;
                        Checkpoint(above.Dam, t, above.Dam.Pool.Q, null, float.NaN);
                    }
                    PassOn(above, below, t);
                    float change = above.Dam.Tail - tailBefore;
                    int way = change > 0.05f ? 1 : change < -0.05f ? -1 : 0;
                    if (way != 0)
                    {
                        if (tailWay < 0 && way > 0)
                        {
                            tailTurns++;
                            // `tailMost` records only the size of moves that reverse from falling
                            // to rising.
                            tailMost = Math.Max(tailMost, Math.Abs(change));
                        }
                        tailWay = way;
                    }
                    tailBefore = above.Dam.Tail;
                }
                words += FormattableString.Invariant($"; dam 1's tail taken at dam 2's level now instead: turned back up {tailTurns} times in 120 s, by up to {tailMost:0.00} m");
                return kept & filledFromBelow;
            }

            /// <summary>
            /// Builds the two sites and adds both to `sites`. Callers clear `sites` before each
            /// later scenario. `broken` with `hole` gives dam 1 a hole, `broken` alone gives it a
            /// gap, and false leaves it whole. Dam 1 starts at `at`, dam 2 two seconds earlier.
            /// </summary>
            internal (Site, Site) Pair(double at, float level, float level2, bool broken = true)
            {
                // The per-cell byte grows by 10 for every 4 m beyond 8 m from x = 1330, capped at
                // 254. For example, x = 1342 gives ceil(4/4)·10 = 10, and 1350 gives 30. z is
                // ignored.
                Site upper = MakeSite(1, -241f, 39.1f, 49f, 47000f, 31.27f, 31.27f, 1230f, -441f, 50, 50,
                    (x, z) => (byte)Math.Min(254, Mathf.CeilToInt(Math.Max(0f, Math.Abs(x - 1330f) - 8f) / 4f) * 10));
                Site lower = MakeSite(2, -222f, 33.1f, 25.5f, 256f, 31.26f, 31.25f, 1322f, -240f, 4, 4,
                    (x, z) => 0);
                Dams.Dam dam1 = upper.Dam;
                Dams.Dam dam2 = lower.Dam;
                if (broken & hole)
                {
                    dam1.BrokenAt = at;
                    dam1.HoleWidth = 2.5f;
                    dam1.HoleSill = 27.1f;
                    // The hole's soffit at 29.1 is the ring level that `Run` uses to switch to the
                    // drowned sample.
                    dam1.HoleSoffit = 29.1f;
                    dam1.HoleX = 1325f;
                    dam1.HoleZ = -241f;
                }
                else if (broken)
                {
                    dam1.BrokenAt = at;
                    dam1.Gap = 8.5f;
                    dam1.Sill = 27.1f;
                    dam1.GapX = 1325f;
                    dam1.GapZ = -241f;
                }
                dam1.WayRound = 38.38f;
                dam1.WayRoundWidth = 100f;
                dam1.WayRoundKey = WaterKey.Of("RV", new long[] { 7L, 368L, 157L, -87L });
                dam1.Pool.T = at;
                dam1.Pool.V = dam1.Pool.VolumeAt(level);
                dam1.History.Start(at, new float[1], new float[] { -26.8f });
                Tables(dam1);
                Dams.Derive(dam1);
                dam2.Pool.T = at - 2d;
                // A NaN level2 leaves dam 2's pool empty and sets Fed to −26.9; a real level fills
                // it to that level with Fed 0.
                dam2.Pool.V = float.IsNaN(level2) ? 0f : dam2.Pool.VolumeAt(level2);
                dam2.Pool.Fed = float.IsNaN(level2) ? -26.9f : 0f;
                dam2.History.Start(at - 2d, new float[1], new float[1]);
                Tables(dam2);
                Dams.Derive(dam2);
                sites.Add(upper);
                sites.Add(lower);
                return (upper, lower);
            }
        }

        /// <summary>
        /// Holds one reach's key and tail level. `TailFor` gives that tail only for the same key
        /// and negative infinity for any other, which every real level exceeds.
        /// </summary>
        private sealed class ReachTail
        {
            public WaterKey reach;
            public float tail;

            internal float TailFor(WaterKey to)
            {
                if (!to.Equals(reach))
                    return float.NegativeInfinity;
                return tail;
            }
        }

        private sealed partial class LabTask
        {
            public Dictionary<long, DamsSearch.Area> read;
            public WorldGenerator wg;
            public Channel[] rivers;
            public float ocean;
            public OceanCurrents known;
            public float edge;
            public int seed;
            public float x;
            public float z;
            public float height;
            public List<RiversAndLakes.Lake> lakes;
            public DamsSearch.Topology topology;
            public string land;
            public double speed;
            public bool breach;
            public float gapWidth;
            public float gapSill;
            public float from;
            public float soffit;

            /// <summary>
            /// A zone is in reach only while it is not already a key in `read`.
            /// </summary>
            internal bool InReach(long zone)
            {
                return !read.ContainsKey(zone);
            }
        }
    }
}
