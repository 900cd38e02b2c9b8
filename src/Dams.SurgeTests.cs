/*
 * Self-checks for the dam and river model. Each one builds a small synthetic case, runs the real
 * routines on it and compares the results with values worked out by hand. PassWidthTest floods a
 * rotated ridge and measures its pass. Surge and Edges pass each verdict to the caller's check
 * callback as a boolean plus a readable line, so a failed case does not stop the ones after it.
 * Several Surge cases reuse the same straight river, step front and travel delay, so later
 * expectations depend on those earlier values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
  internal static partial class Dams
  {
    /// <summary>
    /// Builds six 60 by 60 grids of 4 m cells, one for each ridge thickness (4 or 8 m) and each
    /// angle (0, 22.5 or 45 degrees), and floods each one. Returns true only when every measured
    /// pass width is within one cell step of the ridge's 40 m length. said gets a summary of all
    /// six rows whatever the result.
    /// </summary>
    internal static bool PassWidthTest(out string said)
    {
      // Read holds NaN when no pass was found or its level is not 35. A NaN fails the final
      // comparison for that row.
      var rows = new List<(float Dx, float Deg, float Read, float Spill)>();
      foreach (var dx in new[] { 4f, 8f })
      foreach (var deg in new[] { 0f, 22.5f, 45f })
      {
        var rad = deg * Mathf.Deg2Rad;
        var c = Mathf.Cos(rad);
        var s = Mathf.Sin(rad);
        // The grid spans -120 to 120 m on both axes. Route, Floor and Other hold one value per
        // cell in row-major order, with k = row * 60 + column.
        var f = new Storage.Footprint { X0 = -120f, Z0 = -120f, W = 60, H = 60, Route = new float[3600], Floor = new float[3600], Other = new float[3600], Start = 30f, Stop = 60f };
        for (var k = 0; k < 3600; k++)
        {
          // Cell centres: for k = 61, column 1 and row 1 give x = z = -120 + 1.5 * 4 = -114.
          var x = f.X0 + (k % 60 + 0.5f) * 4f;
          var z = f.Z0 + (k / 60 + 0.5f) * 4f;
          var a = x * c + z * s; // along the ridges' length
          var b = z * c - x * s; // across them
          // The ridge is 40 m along and 80 m across, turned by deg. Every cell outside it stands
          // at 40, above any ridge cell, so water cannot get round its ends.
          var ridge = Math.Abs(a) < 20f && b > -40f && b < 40f;
          // Only the band 0 <= b < dx keeps its top at 35. The rest of the ridge sits at 30, so
          // both the pond side (b < 0) and the valley side (b >= dx) lie below the crest.
          f.Route[k] = !ridge ? 40 : b >= 0 && b < dx ? 35 : 30;
          // Valley cells with b >= 36 carry other water at 30.5, which gives the flood somewhere
          // lower to spill toward. NaN marks a cell with no other water.
          f.Other[k] = ridge && b >= 36f ? 30.5f : float.NaN;
          f.Floor[k] = f.Route[k];
          // Seeds lie on the pond side, at least 8 m from the crest and 4 m inside the ridge's
          // edge at b = -40.
          if (ridge && b < -8f && b > -36f) f.Seeds.Add(k);
        }
        var y = Storage.Flood(f, false);
        var covered = 0;
        // Walks breadth-first over four neighbours from the pass cell. A cell joins when it has
        // the same E value and its Route is no lower than the pass level less MinDrift. covered
        // counts those cells and is reported as x50i at 4 m per cell, for information only.
        if (y.PassCell >= 0)
        {
          var level = y.E[y.PassCell];
          var seen = new HashSet<int> { y.PassCell };
          var queue = new Queue<int>(seen);
          while (queue.Count > 0)
          {
            var cell = queue.Dequeue();
            var px = cell % 60;
            var pz = cell / 60;
            covered += 1;
            // An index of -1 marks a step off the grid and fails n >= 0. seen.Add returns false
            // for a cell already queued, so no cell is counted twice.
            foreach (var n in new[] { px > 0 ? cell - 1 : -1, px < 59 ? cell + 1 : -1, pz > 0 ? cell - 60 : -1, pz < 59 ? cell + 60 : -1 })
              if (n >= 0 && y.E[n] == level && f.Route[n] >= level - MinDrift && seen.Add(n)) queue.Enqueue(n);
          }
        }
        rows.Add((dx, deg, y.PassCell >= 0 && Math.Abs(y.WayRound - 35f) < 1e-4f ? y.PassWidth : float.NaN, covered * 4f));
      }
      said = FormattableString.Invariant($"a level ridge {40f:0} m long, its top 35.00, between a pond and a valley down to other water, its pass: ") +
        string.Join("; ", rows.Select(o => FormattableString.Invariant($"{o.Dx:0} m thick at {o.Deg:0.#} degrees {o.Read:0.0} m wide (x50i: {o.Spill:0} m)")));
      // A turned edge is stepped in 4 m cells, so the allowed error grows with the angle. At 0
      // degrees it is 4 / 1 + 0.01 = 4.01 m; at 45 degrees it is 4 / 0.7071 + 0.01 ≈ 5.67 m.
      return rows.All(o => Math.Abs(o.Read - 40f) <= 4f / Math.Max(Mathf.Cos(o.Deg * Mathf.Deg2Rad), Mathf.Sin(o.Deg * Mathf.Deg2Rad)) + 0.01f);
    }

    /// <summary>
    /// Runs the river and storage cases in a fixed order and reports each one through check. Adds
    /// one NOTE line about the breach to lines. The straight river, the step front and its travel
    /// delay are built once and reused by later cases.
    /// </summary>
    private static void Surge(Action<bool, string> check, List<string> lines)
    {
      // The pool's clock, stepped 301 times at 0.1 s and then called again at 30 s, must end on
      // exactly the float bits that StorageClock.Advance gives in one 120-step call from the same
      // starting volume. Sixteen history samples must have been taken.
      var pondwave = Pond(38100f, 29.2f, 33.27f);
      var cached = pondwave.Pool.V;
      for (int h = 0; h <= 300; h++) Stored(pondwave, h * 0.1);
      var every = Stored(pondwave, 30);
      var over = StorageClock.Advance(pondwave.Pool.Curve, cached, 29.2f, 120);
      check(Bits(every) == Bits(over) && pondwave.History.Taken == 16,
        FormattableString.Invariant($"(d') the pool's clock through Stored, 301 calls over 30 s with {pondwave.History.Taken} of the surge's samples taken, ends on the same bits as 120 steps in one call ({over:0.000} m³)"));
      // A straight river of 101 points, each carrying 26.9 m³/s. The report lines treat point 50
      // as 400 m down.
      var thirty = Straight(101, k => 26.9f);
      // Despite its name this is a time. It is 400 m over the flow speed 1.2 plus the celerity
      // sqrt(9.81 * 3.2) ≈ 5.603, giving 400 / 6.803 ≈ 58.80 s.
      var speed = 400 / (1.2 + Math.Sqrt(9.81 * 3.2));
      // Expected rise for the 17.7 m³/s step: 17.7 / (14 * 6.803) ≈ 0.186 m.
      var bed = 17.7 / (14 * (1.2 + Math.Sqrt(9.81 * 3.2)));
      var cut = Stepped(100, 0, 17.7f, double.PositiveInfinity);
      var delay = thirty.Delay[50];
      // Reading the step's own history at the arrival time less the delay lands 0.05 s on either
      // side of its start at t = 100. before must read 0 and after the full 17.7.
      var before = cut.History.At(100 + speed - 0.05 - delay);
      var after = cut.History.At(100 + speed + 0.05 - delay);
      // The level at point 50 is sampled 0.05 s after the arrival time and again 0.05 s before it.
      // It must be close to bed after and exactly 0 before.
      var rose = WaterNet.LevelsAlong(new[] { (thirty, cut) }, 100 + speed + 0.05)[0][50];
      var slow = WaterNet.LevelsAlong(new[] { (thirty, cut) }, 100 + speed - 0.05)[0][50];
      check(Math.Abs(delay - speed) < 0.01 && before == 0 && after == 17.7f && Math.Abs(rose - bed) < 0.001 && slow == 0,
        FormattableString.Invariant($"(p) a front reaches 400 m down in {delay:0.000} real s ({speed:0.000} by V + sqrt(g d)); 0.05 s before it the river there has {before:0.0} m³/s more, after {after:0.0}, standing {rose:0.000} m higher ({bed:0.000} by DQ / (B w); {slow:0.000} before)"));
      // One round trip to the mouth, less the one-way delay to point 50, plus 1 s. By then the
      // front that came back off the mouth has passed point 50.
      var p2 = 100 + 2 * thirty.Delay[thirty.Mouth] - delay + 1;
      var at = 0.02 * (Math.Pow(1.657992565055762, 2) - 1);
      var there = WaterNet.LevelsAlong(new[] { (thirty, cut) }, p2)[0];
      // The same step cut off after 20 s must leave point 50 at exactly 0 ten seconds later.
      var when = WaterNet.LevelsAlong(new[] { (thirty, Stepped(100, 0, 17.7f, 20)) }, p2 + 10)[0][50];
      check(Math.Abs(there[50] - at) < 5E-4 && there[thirty.Mouth] == 0 && when == 0,
        FormattableString.Invariant($"(s) {p2 - 100d:0.0} s after, back off the river's end {thirty.Along[thirty.Mouth]:0} m down: the river 400 m down stands {there[50]:0.0000} m higher ({at:0.0000} by dams 4.5's share squared), at its end {there[thirty.Mouth]:0.0000}; after a 20 s pulse {when:0.0000}"));
      var pond = Pond(38100f, 29.2f, 33.27f);
      var kept = pond.Pool.V;
      var from = 0f;
      var sent = 0f;
      var peak = 0f;
      var held = 0f;
      var riseTop = 0f;
      var speed0 = WaterNet.ModelSpeed;
      // 6001 steps of 0.1 s cover 600 s of the breach. Each step's outflow above the pond's base Q
      // is reported to its history before that history is read later in the same step.
      for (int h = 0; h <= 6000; h++)
      {
        var t = h * 0.1;
        var water = Stored(pond, t);
        var out1 = OutNow(pond, water, t, true) - pond.Pool.Q;
        pond.History.Report(t, out1);
        peak = Math.Max(peak, out1 + pond.Pool.Q);
        // 53.8 is 2 * 26.9, so out1 passes it exactly when 1 + out1 / 26.9 passes 3, the ratio the
        // NOTE line prints. held adds 0.1 s for each such step.
        if (out1 > 53.8f) held += 0.1f;
        // Only the first 20 s are scanned for the level at point 0, the dam's foot.
        if (t <= 20) riseTop = Math.Max(riseTop, WaterNet.LevelsAlong(new[] { (thirty, new FlowChange { DQ = out1, Stage = 1, History = pond.History }) }, t)[0][0]);
        // Point 50 receives the pond's reported excess one travel delay late. The trapezoid rule
        // over 0.1 s steps, scaled by ModelSpeed, adds these samples up to a volume. The first
        // step is skipped because sent starts at 0.
        var near = pond.History.At(t - delay);
        if (h > 0) from += (float)(0.5 * (near + sent) * 0.1 * speed0);
        sent = near;
      }
      // The volume the pond actually lost over 600 s. The volume that arrives 400 m down must
      // match it to within 1%.
      var at0 = kept - StoredOnGrid(pond, 600);
      check(Math.Abs(from - at0) < 0.01f * at0,
        FormattableString.Invariant($"(q) the 17.5 m breach from a full pond: {at0:0} m³ let out over {600d:0} real s (peak {peak:0.0} m³/s), {from:0} m³ over the usual past 400 m down ({(from - at0) / at0 * 100:+0.0;-0.0}%)"));
      var bound = Flat(38100f, 30.55f, 30, 33, 31.05f, 0);
      // This pool starts at the steady volume for 29.2 m³/s with an empty history. Its outflow
      // over 60 s must stay quiet by WaterNet.Quiet against 26.9.
      var ground = new Dam { State = Verdict.Judged, Pool = new Storage { Curve = bound, T = 0, Q = 29.2f }, Reach = (float[])bound.Out.Clone() };
      ground.Pool.V = Storage.Steady(bound, 29.2f);
      ground.History.Start(0, new float[1], new float[1]);
      Rig(ground);
      var drop = 0f;
      for (int h = 0; h <= 600; h++) drop = Math.Max(drop, Math.Abs(OutNow(ground, Stored(ground, h * 0.1), h * 0.1, true) - 29.2f));
      var shut = Stepped(100, 0, -26.9f, double.PositiveInfinity);
      var take = Stepped(100, -3.25f, -3.25f, double.PositiveInfinity);
      var offer = WaterNet.LevelsAlong(new[] { (thirty, shut) }, p2)[0][50];
      // The same -3.25 m³/s take is run once with the flag set and once with it cleared. The two
      // share arrays must agree bit for bit at every point.
      var five = WaterNet.SharesAlong(new[] { (thirty, take, true) }, 200, true);
      var plain = WaterNet.SharesAlong(new[] { (thirty, take, false) }, 200, false);
      var alike = true;
      for (int h = 0; h < five.Length; h++) alike &= Bits(five[h]) == Bits(plain[h]);
      // A zero step must leave every level on the river at exactly 0.
      var calm = WaterNet.LevelsAlong(new[] { (thirty, Stepped(100, 0, 0, double.PositiveInfinity)) }, 200)[0];
      check(WaterNet.Quiet(drop, 26.9f) && calm.All(l => l == 0) && Math.Abs(offer + 0.02f) < 5E-4f && alike,
        FormattableString.Invariant($"(r) a dam spilling what comes in moves its river by {drop:0.0000} m³/s at most (at rest: within {1f:0}% of 26.9), no surge; a bypassed one settles 400 m down at {offer:0.0000} m (-0.0200 by dams 4.5); a dam taking 3.25 m³/s gives the same factor bits at all {five.Length} points with its front running and run"));
      // Flow steps up from 26.9 to 30.3 at point 14 and to 47 at point 38, so the river gains 3.4
      // m³/s just below point 13.
      var thirty2 = Straight(101, k => k < 14 ? 26.9f : k < 38 ? 30.3f : 47);
      {
        var small = new FlowChange { Point = 0, DQ = -26.9f, Stage = 1 };
        // A 6 m³/s stream joining at point 13 must count only the 2.6 m³/s it carries beyond that
        // 3.4 gain, and nothing at point 40. A 3 m³/s stream, below the gain, counts 0 and must
        // leave the share bit-identical to the case with no stream.
        var poured = Poured(thirty2, 13, 6);
        var fed = Poured(thirty2, 13, 3);
        var thin = WaterNet.SharesAlong(new[] { (thirty2, small, false) }, 0, false, poured)[14];
        var loss = WaterNet.SharesAlong(new[] { (thirty2, small, false) }, 0, false)[14];
        var more = WaterNet.SharesAlong(new[] { (thirty2, small, false) }, 0, false, fed)[14];
        check(Math.Abs(poured[14] - 2.6f) < 1E-4 && poured[40] == 0 && fed[14] == 0 && Math.Abs(thin - 0.18237081f) < 1E-4 && Bits(more) == Bits(loss),
          FormattableString.Invariant($"(t) a 6 m³/s stream below a dam holding everything: {thin * 100:0.0}% of the river's water just below it ({loss * 100:0.0}% without it), the stream counted {poured[14]:0.0} m³/s over the river's gain; a 3 m³/s one {fed[14]:0.0} ({more * 100:0.0}%); 300 m down {poured[40]:0.0}"));
      }
      {
        // A second river with the same flow joins at 20. 8 m³/s leaves the first river at the dam
        // and comes back through the second. Below the junction the share must be exactly 1 and
        // the surge 0, while point 10 must show the drop held in ms.
        var long2 = Straight(101, k => 26.9f, from: 20);
        var Along = Stepped(100, -8, -8, double.PositiveInfinity);
        var Side = Stepped(100, 8, 8, double.PositiveInfinity);
        var was = WaterNet.SharesAlong(new[] { (thirty, Along, false), (long2, Side, false) }, 400, false);
        var lvl = WaterNet.LevelsAlong(new[] { (thirty, Along), (long2, Side) }, 400);
        var ms = 0.004 * (Math.Pow(0.7026022304832713, 2) - 1);
        check(was[30] == 1 && was[100] == 1 && lvl[0][30] == 0 && lvl[0][100] == 0 && Math.Abs(lvl[0][10] - ms) < 5E-4,
          FormattableString.Invariant($"(v) 8 m³/s round the river and back 160 m down: below it the share {was[30]:0.000000} and the surge {lvl[0][30]:0.0000} m; 80 m below the dam the river {was[10] * 100:0.0}% and {lvl[0][10]:0.0000} m ({ms:0.0000} by dams 4.5)"));
      }
      {
        Dam back = new Dam
        {
          Key = WaterKey.Of("DM", 7, 8, 9), Id = 4, X = 1322, Z = -226, BX0 = 1316, BZ0 = -232, BW = 4, BH = 4,
          Wall = new bool[16], Below = new bool[16],
          RunLevel = new[] { 33f }, RunWidth = new[] { 30f }, RunX = new[] { 1322f }, RunZ = new[] { -226f },
          Natural = 31.05f, Q0 = 29.2f,
        };
        // A history starting at t = 50 with three knots. A round trip through Payload and Parse
        // must return identical Ago and Was arrays.
        back.History.Start(50, new[] { 0f, 2f, 4.5f }, new[] { 120f, 90, 0 });
        var payload = Payload(back);
        var read = Parse(back.Key, back.Id, payload, false, false);
        // Cuts the compressed knot block, plus the 10 bytes counted with it, off the end. The
        // shorter record must still parse and keep Q0. It must accept new samples and read 0
        // before its start.
        var cut2 = payload.Length - (Utils.Compress(KnotBlock(back.History)).Length + 4 + 1 + 5);
        var none = new byte[cut2];
        Array.Copy(payload, none, cut2);
        var read2 = Parse(back.Key, back.Id, none, false, false);
        read2.History.Add(119.4f);
        read2.History.Report(51, 119.4f);
        check(read != null && read.History.Ago.SequenceEqual(back.History.Ago) && read.History.Was.SequenceEqual(back.History.Was) &&
          read2 != null && read2.History.Ago.Length == 0 && read2.Q0 == 29.2f && read2.History.At(-10) == 0,
          FormattableString.Invariant($"(u) a record's {back.History.Ago.Length} knots read back the same; the same record without them (an older server's) reads with none, and before its checkpoint {read2.History.At(-10):0.0} m³/s"));
        // The ratio is 1 + (peak - 29.2) / 26.9, so a peak of 83 m³/s would read 3.0.
        lines.Add(FormattableString.Invariant($"  NOTE  that breach lets out {peak:0.0} m³/s at first, {1f + (peak - 29.2f) / 26.9f:0.0} times what the river carries just below the dam (26.9 m³/s): the current takes it at 3 times (the factors' clamp; MaxSpeed after) for its first {held:0.0} real s; the level takes it whole: +{riseTop:0.000} m at the dam's foot on the straight river (its first DQ / (B w)), before the banks' bound"));
      }
    }

    /// <summary>
    /// Checks Bore.Froude, Wavelength and Shape against closed forms, then a bore drawn along the
    /// river, then Lift beside a bank and past a crest.
    /// </summary>
    private static void Edges(Action<bool, string> check)
    {
      var ratio = 1.4;
      // A 1.2 m front on 3 m of water gives a depth ratio of (3 + 1.2) / 3 = 1.4. sqrt(1.4 * 2.4 /
      // 2) ≈ 1.296 is the value Froude must return.
      var order = Math.Sqrt(ratio * (ratio + 1) / 2);
      var half = 26.389378290154262 / Math.Sqrt(3 * (2 * ratio * ratio / (ratio + 1) - 1));
      var PHI = (float)half;
      // Points along one wavelength PHI at which Shape must match want. One wavelength behind the
      // toe it must give 1 - 0.3 * sqrt(0.6) ≈ 0.768, and no point may be white.
      var xs = new[] { 0, MostDrift * PHI, 0.5f * PHI, PHI, DragReach * PHI, 7 * PHI };
      var want = new[] { 0.0, 0.65, 1.3, 1 - 0.3 * Math.Sqrt(0.6), 1.18, 1.0 };
      var got = new float[xs.Length];
      var fit = Math.Abs(Bore.Froude(1.2f, 3f) - order) < 1e-4 && Math.Abs(Bore.Wavelength(1.2f, 3) - half) < 1e-3;
      for (int h = 0; h < xs.Length; h++) { got[h] = Bore.Shape(xs[h], 1.2f, 3, 30, out var white); fit &= Math.Abs(got[h] - want[h]) < 1e-3 && white == 0; }
      // Thirty seconds times three times the celerity gap between 3 m and 2.68 m of water: 90 *
      // (5.425 - 5.127) ≈ 26.8 m. A 0.32 m drawdown must be half down halfway along that distance.
      var dq = 3 * (Math.Sqrt(9.81 * 3) - Math.Sqrt(9.81 * (3 - 0.32))) * 30;
      // On 1 m of water the front breaks. Shape must give 0.55 at 1.2 m, 1.1 at 2.4 m, 1.05 at 6
      // m, and 1 with no white at 9.6 m. The toe must be nearly fully white.
      var toe = Bore.Shape(1.2f, 1.2f, 1, 30, out var b1);
      var top = Bore.Shape(2.4f, 1.2f, 1, 30, out _);
      var roller = Bore.Shape(6, 1.2f, 1, 30, out _);
      var beyond = Bore.Shape(9.6f, 1.2f, 1, 30, out var b6);
      var down = Bore.Shape((float)(0.5 * dq), -0.32f, 3, 30, out _);
      fit &= Math.Abs(toe - 0.55f) < 1e-3 && Math.Abs(top - 1.1f) < 1e-3 && Math.Abs(roller - 1.05f) < 1e-3 && Math.Abs(beyond - 1) < 1e-4 && b1 > 0.999f && b6 == 0 && Math.Abs(down - 0.5f) < 1e-3;
      check(fit,
        FormattableString.Invariant($"(w) a bore's shape: a 1.20 m front on 3.00 m of water is undular (Froude {Bore.Froude(1.2f, 3f):0.000}, whelps {Bore.Wavelength(1.2f, 3f):0.00} m long): {got[0]:0.000} at its toe, {got[1]:0.000} a quarter-wave behind, {got[2]:0.000} at its crest, {got[3]:0.000} at the trough, {got[4]:0.000} at the next crest, {got[5]:0.000} past its whelps ") +
        FormattableString.Invariant($"({want[3]:0.000} and {want[4]:0.000} by the closed form); on 1.00 m it breaks (Froude {Bore.Froude(1.2f, 1f):0.000}): {toe:0.000} half up its 2.40 m face, {top:0.000} at its top, {roller:0.000} on its roller, white {b1:0.00}; a 0.32 m drawdown 30 s out is half down {0.5 * dq:0.0} m behind its toe ({down:0.000})"));
      var thirty = Straight(101, k => 26.9f, from: 0);
      var step = Stepped(100, 0, 17.7f, double.PositiveInfinity);
      // The moment the step front reaches point 50. z0 is the front's height there, which is the
      // step scaled by that point's Height.
      var hit = 100d + thirty.Delay[50];
      var z0 = 17.7f * thirty.Height[50];
      var half0 = 0.5f * Bore.Wavelength(z0, 3.2f);
      var w0 = Bore.Wavelength(z0, 3.2f);
      // At that moment the toe lies at 400 m, so 402 m must read 0. Half a wave behind is the
      // crest and a further half wave the trough. At 200 m the plain 17.7 * h0 must show, with the
      // crest above it and the trough below it.
      var past = WaterNet.BoreAlong(thirty, step, hit, 402f, out var toeAt, out var h0);
      var live = WaterNet.BoreAlong(thirty, step, hit, 400 - half0, out _, out _);
      var trough = WaterNet.BoreAlong(thirty, step, hit, 400 - half0 - 0.5f * w0, out _, out _);
      var old = WaterNet.BoreAlong(thirty, step, hit, 200, out _, out _);
      var exp = 17.7f * h0 * Bore.Shape(half0, z0, 3.2f, 0, out _);
      var dry = 17.7f * h0 * Bore.Shape(half0 + 0.5f * w0, z0, 3.2f, 0, out _);
      var was = 17.7f * h0;
      check(toeAt == 100d && past == 0 && Math.Abs(live - exp) < 1e-3f && Math.Abs(trough - dry) < 1e-3f && Math.Abs(old - was) < 1e-3f && live > old && trough < old,
        FormattableString.Invariant($"(x) drawn on the river: the 17.7 m³/s step's toe 400 m down, a {z0:0.000} m front (Froude {Bore.Froude(z0, 3.2f):0.000}, whelps {w0:0.0} m): +{past:0.000} 2 m ahead of it, +{live:0.000} at its crest {half0:0.0} m behind ({exp:0.000} by the shape), +{trough:0.000} at its trough ({dry:0.000}), +{old:0.000} 200 m behind ({was:0.000}: DQ / (B w))"));
    // An 8 by 8 box with no wall cells, where every cell counts as below.
    var dam = new Dam
    {
      Key = WaterKey.Of("DM", 3, 4, 5),
      BX0 = 0,
      BZ0 = 16f,
      BW = 8,
      BH = 8,
      Wall = new bool[64],
      Below = Enumerable.Repeat(true, 64).ToArray(),
      Natural = 30,
      Floor = 30,
      State = Verdict.Judged,
    };
    dam.Pool = new Storage { X0 = -32f, Z0 = -32f, W = 16, H = 16, E = new byte[256], Curve = Flat(1000f, 30f, 0, 0, float.NegativeInfinity, 0) };
    // The first eight columns of each 16-cell row get E 0 and the rest get 255.
    for (var i = 0; i < 256; i += 1) dam.Pool.E[i] = i % 16 < 8 ? (byte)0 : (byte)255;
    Derive(dam);
    // 33 by 33 grids at 2 m spacing from -32 to 32 m, both stored under CurrentField.Key(0, 0).
    var natural = new float[33 * 33];
    var ground = new float[33 * 33];
    for (var i = 0; i < natural.Length; i += 1)
    {
      var px = -32f + 2f * (i % 33);
      var pz = -32f + 2f * (i / 33);
      natural[i] = 31f;
      // Ground stands at 33 where x < 0, at 35 where x and z are both at least 0, and at 34
      // elsewhere.
      ground[i] = px < 0 ? 33 : pz >= 0 ? 35 : 34;
    }
    var key = CurrentField.Key(0, 0);
    dam.Natural33 = new Dictionary<long, float[]> { [key] = natural };
    dam.Ground33 = new Dictionary<long, float[]> { [key] = ground };
    dam.Level = 34.29f;
    // The first and last lifts must equal 3.29, which is 34.29 over the natural 31. The other four
    // must be exactly 0.
    var a = Lift(dam, DragReach, FastFor);
    var b = Lift(dam, DragReach, -10);
    var c = Lift(dam, 3.5f, FastFor);
    var d = Lift(dam, DragReach, 18);
    var e = Lift(dam, DragReach, 14);
    var fhigh = Lift(dam, -1.5f, FastFor);
    check(Math.Abs(a - 3.29f) < 1e-4f && b == 0 && c == 0 && d == 0 && e == 0 && Math.Abs(fhigh - 3.29f) < 1e-4f,
      FormattableString.Invariant($"(y) a pond at 34.29 beside a bank at 35.00, the river's water at 31.00: drawn at {31f + a:0.00} over the bank 1.5 m from its water (+{a:0.000}), +{b:0.000} over lower ground (34.00) beside it, +{c:0.000} 3.5 m out, +{d:0.000} below the wall, +{e:0.000} round its box; +{fhigh:0.000} on its own water"));
    var cells = new bool[16 * 16];
    var built = new bool[16 * 16];
    var holds = new List<int>();
    for (var h = 0; h < cells.Length; h += 1)
    {
      var row = h / 16;
      // Rows 6 and 7 are wall and rows 8 to 15 lie below it. Row 6 holds the crest cells, each
      // passing at 33.
      cells[h] = row == 6 || row == 7;
      built[h] = row >= 8;
      if (row == 6) holds.Add(h);
    }
    dam = new Dam
    {
      Key = WaterKey.Of("DM", 6, 7, 8),
      BW = 16,
      BH = 16,
      Wall = cells,
      Below = built,
      Natural = 30,
      Floor = 30,
      Tail = 31.05f,
      State = Verdict.Judged,
      CrestCell = holds.ToArray(),
      CrestPass = Enumerable.Repeat(33f, holds.Count).ToArray(),
    };
    dam.Pool = new Storage { X0 = -32f, Z0 = -32f, W = 16, H = 16, E = Enumerable.Repeat((byte)255, 256).ToArray(), Curve = Flat(1000f, 30f, 0, 0, float.NegativeInfinity, 0) };
    Derive(dam);
    dam.Natural33 = new Dictionary<long, float[]> { [key] = Enumerable.Repeat(31.05f, 33 * 33).ToArray() };
    dam.Level = 33.27f;
    // With the ramp on, the lift must equal the head on the wall and fall away by SmoothStep past
    // it. Per the report line, the ramp is the larger of 4 * 0.27 = 1.08 m and 2 m. So 1.5 m past
    // the wall is 0.75 of the way down.
    var ramp0 = Lift(dam, 4f, 3.6f, true);
    var ramp1 = Lift(dam, 4f, 4.1f, true);
    var ramp2 = Lift(dam, 4f, 5.1f, true);
    var ramp3 = Lift(dam, 4f, 6.1f, true);
    var flat0 = Math.Max(Lift(dam, 4f, 3.6f, false), Lift(dam, 4f, 4.1f, false));
    // At 33.01 the pool is only 0.01 m above the 33 crest, and no lift is expected.
    dam.Level = 33.01f;
    var ramp4 = Lift(dam, 4f, 4.1f, true);
    // 33.27 - 31.05 as the difference rounds in single precision.
    var want0 = 2.2200012f;
    var want1 = want0 * (1f - Mathf.SmoothStep(0f, 1f, MostDrift));
    var want2 = want0 * (1f - Mathf.SmoothStep(0f, 1f, 0.75f));
    check(Math.Abs(ramp0 - want0) < 1e-4f && Math.Abs(ramp1 - want1) < 1e-4f && Math.Abs(ramp2 - want2) < 1e-4f && ramp3 == 0 && ramp4 == 0 && flat0 == 0,
      FormattableString.Invariant($"(z) a pool at 33.27 over a crest at 33.00, the river below at 31.05: +{ramp0:0.000} on the wall (its level), +{ramp1:0.000} 0.5 m past it ({want1:0.000}), +{ramp2:0.000} 1.5 m past ({want2:0.000}: a 2 m ramp, 4 x the 0.27 m head, 2 m at least), +{ramp3:0.000} 2.5 m past; at 33.01, +{ramp4:0.000}; ") +
        FormattableString.Invariant($"without the ramp ([Dams] SpillRamp off, the default) +{flat0:0.000} on the wall and past it"));
    }
  }
}
