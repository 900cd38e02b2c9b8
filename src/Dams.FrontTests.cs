/*
 * Self-checks for the dam and flood-front model, each reporting one pass flag and a message of
 * measured numbers through the supplied check callback. Resent compares a dam decoded from one
 * record with copies that are given the same record, or a record changed in one field, every 2 s.
 * Rejoined, Shelved and Superposed run fronts through channel plans (an island, a lake shelf, a
 * straight bed) with WaterNet.ArmsAlong. They compare arrival times, levels and bore heights with
 * values worked from the front's speed, depth and height. Taken follows a 20 s pulse into a pond
 * and over its crest, then checks PoolBelow and how Fed reads back from a record. Wide, Island and
 * Ways are helpers that build a front, a terrain function and per-point way statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo
{
  internal static partial class Dams
  {
    // (aa) A dam's record taken again every 2 s, unchanged or changed elsewhere, leaves the
    // client's pool as one that took it once.
    static void Resent(System.Action<bool, string> check)
    {
      // The dam is filled in field by field, with 4 by 4 pool and wall grids over MaxDams-long
      // arrays and a single run, so Payload has a whole record to write.
      Dam sent = Pond(38100f, 29.2f, 33.27f);
      sent.Pool.X0 = 1300f; sent.Pool.Z0 = -260f; sent.Pool.W = sent.Pool.H = 4;
      sent.Pool.E = new byte[MaxDams];
      sent.Key = WaterKey.Of("DM", 9, 9, 9); sent.Id = 1;
      sent.X = 1322f; sent.Z = -226f; sent.DownX = 1f;
      sent.BX0 = 1316f; sent.BZ0 = -232f; sent.BW = sent.BH = 4;
      sent.Wall = new bool[MaxDams]; sent.Below = new bool[MaxDams];
      sent.RunLevel = new[] { 33f }; sent.RunWidth = new[] { 12.5f };
      sent.RunX = new[] { 1322f }; sent.RunZ = new[] { -226f };
      sent.Natural = sent.Floor = sent.Tail = 31.05f;
      sent.Q0 = 26.9f; sent.BrokenAt = 0; sent.Gap = 17.5f; sent.Sill = 30.13f;
      byte[] body = Payload(sent);
      sent.Tail = 31.1f;                                      // the one difference the record takes
      // Encoded after the Tail change, so alternating this with body gives a record that differs
      // away from the checkpoint and steps.
      byte[] differs = Payload(sent);

      // All three start from null, so each is a fresh decode. client is never given the record
      // again and is the reference game that took it once.
      Dam client = Received(null, sent.Key, sent.Id, body);
      Dam again = Received(null, sent.Key, sent.Id, body);       // the same record taken twice
      Dam last = Received(null, sent.Key, sent.Id, body);       // alternating with one apart from it
      // A 101-point front with 26.9 m³/s everywhere, used only to turn each dam's reported change
      // into levels and shares.
      Front f = Straight(101, i => 26.9f, 0);
      int sameObject = 0, taken = 0, historySame = 0, same = 0, points = 0, differ = 0;
      float worst = 0;
      // 301 steps of 0.1 s cover 0 to 30 s. k % 20 == 10 fires at 1, 3, …, 29 s, so taken ends at
      // 15.
      for (int k = 0; k <= 300; k++)
      {
        double now = k * 0.1;
        if (k % 20 == 10)                                      // every 2 s
        {
          taken++;
          Dam put = Received(again, sent.Key, sent.Id, body);
          // Counts the times Received hands back the very same object for an identical body.
          if (ReferenceEquals(put, again)) sameObject++;
          again = put;
          same++;
          // Odd takings get differs and even ones body, so last switches between the two records
          // at every taking.
          Dam apart = Received(last, sent.Key, sent.Id, taken % 2 == 1 ? differs : body);
          // A changed record must give a new Dam, yet still share the previous History object and
          // keep Done and the exact bits of VNext.
          if (!ReferenceEquals(apart, last) && ReferenceEquals(apart.History, last.History)
            && apart.Done == last.Done && Bits(apart.VNext) == Bits(last.VNext)) historySame++;
          last = apart;
        }
        // All three are reported at every step, so they advance through time alike and only the
        // re-receiving differs.
        FlowChange asB = Reported(client, now), asG = Reported(again, now), asL = Reported(last, now);
        // Fires at k = 100, 200 and 300, i.e. 10, 20 and 30 s.
        if (k % 100 == 0 && k != 0)                            // and every 10 s the levels and shares
        {
          float[] qB = WaterNet.LevelsAlong(new[] { (f, asB) }, now)[0];
          float[] qG = WaterNet.LevelsAlong(new[] { (f, asG) }, now)[0];
          float[] qL = WaterNet.LevelsAlong(new[] { (f, asL) }, now)[0];
          float[] sB = WaterNet.SharesAlong(new[] { (f, asB, true) }, now, true);
          float[] sG = WaterNet.SharesAlong(new[] { (f, asG, true) }, now, true);
          float[] sL = WaterNet.SharesAlong(new[] { (f, asL, true) }, now, true);
          // worst records the rise at the front's first point. The pass needs it above 0.1 m, so
          // matching levels cannot simply be zeros.
          worst = Math.Max(worst, qB[0]);
          // Every level and share is compared through Bits, so only exact bit equality counts and
          // no tolerance is allowed.
          for (int x = 0; x < qB.Length; x++, points++)
            if (Bits(qB[x]) != Bits(qG[x]) || Bits(qB[x]) != Bits(qL[x])) differ++;
          for (int x = 0; x < sB.Length; x++)
            if (Bits(sB[x]) != Bits(sG[x]) || Bits(sB[x]) != Bits(sL[x])) differ++;
        }
      }
      bool resends = sameObject == taken && historySame == same && differ == 0 && worst > 0.1f;
      check(resends, Invariant($"(aa) the same record taken again every 2 s through a breach's first 30 s: kept whole {sameObject} times of {taken}; ") +
        Invariant($"changed elsewhere on its checkpoint, its steps and history carried {historySame} times of {same}; ") +
        Invariant($"the surge at {points} points and the factors at 10, 20 and 30 s the same bits as a game's that took it once ({differ} differ; +{worst:0.000} m at the dam's foot)"));
    }

    // (aw) A river splitting round an island: the near arm's front reaches its lower end in order,
    // the far arm's water keeps the walk's own times, and a straight river with no island walks as before.
    static void Rejoined(System.Action<bool, string> check)
    {
      // far is a plain 101-point river. It serves both as the straight case and, through Channel,
      // as a plan with no island.
      Front up = Forked(), far = Straight(101, i => 26.9f, 0);
      RiverLevels.Plan split = Channel(up, Island);
      // push is the front's speed at its first point. at is its time at point 25, which the
      // messages treat as the fork.
      float push = up.Speed[0], at = up.Delay[25];
      // A 17.7 m³/s step from 100 s. The infinite last argument keeps it on, where Taken passes 20
      // for a 20 s pulse.
      FlowChange asR = Stepped(100, 0, 17.7f, double.PositiveInfinity);
      var xsS = new List<float>(); var zsS = new List<float>();
      // Nodes every 2 m from x = 202 to 318 along z = 0: 59 nodes, so nearJ is 58, and node 29
      // sits at x = 260.
      for (float x = 202; x <= 318; x += 2) { xsS.Add(x); zsS.Add(0); }
      int nearJ = xsS.Count - 1, far1At = 29;                             // the near arm's end; a point on the far arm
      // (256, 40) lies on the island's far loop, whose top runs along z = 40 between x = 240 and
      // 280.
      xsS.Add(256); zsS.Add(40);                                          // and one 40 m off the line
      // upS holds each node's arrival time, refS the time of the node's own place, and sHeadU the
      // head front the split produces.
      var upS = WaterNet.ArmsAlong(split, up, asR, new double[] { 0 }, xsS.ToArray(), zsS.ToArray(), out float[] refS, out _, out Front sHeadU);
      float far1 = upS[far1At];
      // Levels at (260, 0) probed 0.05 s either side of that node's own arrival, offset by the
      // step's 100 s start.
      WaterNet.ArmsAlong(split, up, asR, new double[] { 100d + far1 - .05, 100d + far1 + .05 },
        new[] { 260f }, new[] { 0f }, out float[] sGap, out float[][] gapPut, out Front _);
      float near = upS[nearJ];
      // Expected arrival at the near arm's end: the fork time plus 118 m at the walk's pace.
      float plusAt = at + 118 / push;                                     // the near arm's 118 m at the walk's pace
      // Tolerance in seconds: the half-width at the fork plus 2 m, both taken at push.
      float allow = (up.Half[25] + 2) / push;
      bool inOrder = true;
      float kinkiest = 0;
      // Times must rise strictly from node to node. The largest single rise must stay under 4 m at
      // push, which is two node spacings.
      for (int i = 1; i <= nearJ; i++) { inOrder &= upS[i] > upS[i - 1]; kinkiest = Math.Max(kinkiest, upS[i] - upS[i - 1]); }
      float toJoin = sHeadU.Soonest[54];                                  // the head's first water 80 m below the rejoin
      // Expected time for the first water 200 m past the fork.
      float pushMid = at + 200 / push;
      // Step height from the 17.7 m³/s change scaled by the front's Height at point 30, read as DQ
      // / (B w) in the message.
      float islandStep = 17.7f * up.Height[30];
      // A plain bed: the band |z| ≤ 12 takes the channel value -2.1 and everything else is 6, so
      // no second arm can form.
      RiverLevels.Plan straight = Channel(far, (x, z) => Math.Abs(z) <= 12 ? -2.1f : 6);
      // 13 offsets from -12 to 12 m in 2 m steps, all probed at x = 400.
      float[] across = Enumerable.Range(0, 13).Select(k => -12f + 2f * k).ToArray();
      float[] alone = WaterNet.ArmsAlong(straight, far, asR, new double[] { 0 }, Enumerable.Repeat(400f, across.Length).ToArray(), across,
        out float[] refA, out _, out Front headA);
      // With nothing to split, the head returned must be the same object as far, and every node
      // must be non-NaN and equal to its reference bits.
      bool sameWalk = ReferenceEquals(headA, far);
      for (int k = 0; k < alone.Length; k++) sameWalk &= !float.IsNaN(alone[k]) && Bits(alone[k]) == Bits(refA[k]);
      check(System.Math.Abs(near - plusAt) <= allow && inOrder && kinkiest < 4 / push
        && Bits(upS[nearJ + 1]) == Bits(refS[nearJ + 1]) && Bits(sHeadU.Soonest[34]) == Bits(up.Delay[34])
        && System.Math.Abs(toJoin - pushMid) <= allow
        && up.Delay[54] - toJoin > 1
        && gapPut[0][0] == 0 && System.Math.Abs(gapPut[1][0] - islandStep) < 1e-3f
        && sameWalk,
        Invariant($"(aw) a river splitting round an island, its line round the far arm (153 m), the near arm straight (120 m): the near arm's front reaches its lower end {near - at:0.00} s after the fork ") +
        Invariant($"({118 / push:0.00} by 118 m / w, {allow:0.00} allowed; its place across the island said {refS[nearJ] - at:0.00}, the walk's own front gets round at {up.Delay[44] - at:0.00}); ") +
        Invariant($"along it the front's time rises at every 2 m node, at most {kinkiest:0.000} s a node; ") +
        Invariant($"the far arm's water keeps the walk's own times; 80 m below the rejoin the first of the change's water comes {toJoin - at:0.00} s after the fork ({200 / push:0.00} by 200 m / w; the walk's own {up.Delay[54] - at:0.00}); ") +
        Invariant($"at (260, 0) +{gapPut[0][0]:0.000} m 0.05 s before its own front ({far1 - at:0.00} s after the fork; its place said {refS[far1At] - at:0.00}) and +{gapPut[1][0]:0.000} after ") +
        Invariant($"({islandStep:0.000} by DQ / (B w)); a straight river with no island: {(sameWalk ? "every node at its place's time, the same walk" : "MOVED")}"));
    }

    // (bo) A front beside a lake's line with a shallow shelf beyond: no node's front comes much later
    // than the one beside it, and the walk's own water keeps its places' times.
    static void Shelved(System.Action<bool, string> check)
    {
      // Points lie 8 m apart, so point 50 sits at 400 m, beside the probes at x = 404.
      Front wide = Wide();
      // Channel where |z| ≤ 4, a 0.8 shelf for 4 < z ≤ 40 (the first test wins for small z), and 6
      // elsewhere.
      RiverLevels.Plan lake = Channel(wide, (x, z) => Math.Abs(z) <= 4 ? -2.1f : z > 0 && z <= 40 ? .8f : 6);
      FlowChange asG = Stepped(100, 0, 17.7f, double.PositiveInfinity);
      // 21 nodes across the river at x = 404, from z = 0 to 40 in 2 m steps.
      var xsW = new float[21]; var zsW = new float[21];
      for (int j = 0; j <= 20; j++) { xsW[j] = 404; zsW[j] = 2 * j; }
      var laid = WaterNet.ArmsAlong(lake, wide, asG, new double[] { 0 }, xsW, zsW, out float[] refW, out float[][] bGap, out _);
      // Swaps the √(g·depth) part of point 50's speed for that of 0.3 m water and takes the time
      // to cross one 2 m node at that pace.
      float speedBeside = 2 / (wide.Speed[50] - Mathf.Sqrt(9.81f * wide.Depth[50]) + Mathf.Sqrt(9.81f * .3f));
      // Nodes 0 to 6 (z = 0 to 12) must keep their reference times. Node 7 at z = 14 is the first
      // the message treats as shelf.
      int arrives = 6;
      float worst = 0;
      bool inOrder = true;
      // No node may come earlier than the one before it. worst is the largest gap between
      // neighbours, which must stay within one shelf crossing plus 0.5 s.
      for (int i = 1; i <= 20; i++) { inOrder &= laid[i] >= laid[i - 1]; worst = Math.Max(worst, laid[i] - laid[i - 1]); }
      bool matches = true;
      for (int d = 0; d <= arrives; d++) matches &= Bits(laid[d]) == Bits(refW[d]);
      // Expected arrival at z = 14: node 6's time plus one shelf crossing, offset by the 100 s
      // start.
      double beyond = 100d + laid[arrives] + speedBeside;
      WaterNet.ArmsAlong(lake, wide, asG, new double[] { beyond - .05, beyond + .05 },
        new[] { 404f }, new[] { 14f }, out float[] offLine, out float[][] offPut, out Front _w);
      // Step height for the 17.7 m³/s change at point 50, which the level just after that arrival
      // must match to 1e-3.
      float seaPace = 17.7f * wide.Height[50];
      check(worst <= speedBeside + .5f && inOrder && matches
        && offPut[0][0] == 0 && System.Math.Abs(offPut[1][0] - seaPace) < 1e-3f,
        Invariant($"(bo) a front beside a lake's line (its own water 13.5 m out at its places' times, a shelf 0.3 m deep beyond): 404 m down no node's front comes more than {worst:0.00} s after the one beside it ") +
        Invariant($"({speedBeside:0.00} at the shelf's own pace, {.5f:0.00} more allowed); the shelf's first node {laid[arrives + 1] - laid[arrives]:0.00} s after the walk's own water's last, ") +
        Invariant($"its far edge 40 m out {laid[20] - laid[0]:0.00} s after the line; ") +
        Invariant($"the walk's own water {(matches ? "at its places' times" : "MOVED")}; 14 m out +{offPut[0][0]:0.000} m 0.05 s before a front from beside it gets there, +{offPut[1][0]:0.000} after ({seaPace:0.000} by DQ / (B w))"));
    }

    /// <summary>
    /// Builds a 101-point front: 1.2 wide, 3.2 high, 11.5 gap and 26.9 m³/s everywhere. The
    /// elevation falls 0.0004 per point, from 1.1 to 1.06.
    /// </summary>
    static Front Wide()
    {
      var xs = new int[101]; var x0 = new float[101]; var z0 = new float[101];
      var w = new float[101]; var h = new float[101];
      var elev = new float[101]; var gap = new float[101];
      var flow = new float[101];
      for (int i = 0; i < 101; i++) { xs[i] = i; x0[i] = 8 * i; w[i] = 1.2f; h[i] = 3.2f; elev[i] = 1.1f - .0004f * i; gap[i] = 11.5f; flow[i] = 26.9f; }
      return Front.Make(xs, x0, z0, w, h, elev, gap, flow, new float[101], new bool[101], 100);
    }

    // A channel along z = 0 and a second arm looping north between x = 200 and 320, the island between them.
    static float Island(float x, float z)
    {
      // Channel where the point is within 12 of z = 0, or within 12 of the loop by Off's distance
      // to its three segments (200,0)-(240,40)-(280,40)-(320,0).
      bool wall = Math.Abs(z) <= 12 || Off(x, z, 200, 0, 240, 40) <= 12 || Off(x, z, 240, 40, 280, 40) <= 12
        || Off(x, z, 280, 40, 320, 0) <= 12;
      // Strictly inside the trapezoid that the loop and the axis enclose. For example (260, 20)
      // passes, since 220 < 260 < 300 and it is more than 12 from both the line and the loop.
      bool water = z > 0 && z < 40 && x > 200 + z && x < 320 - z;
      // Returns -2.1 for the bed, 3 for the enclosed island and 6 for the rest.
      return wall ? -2.1f : water ? 3 : 6;
    }

    // (bf, bg, bh) A change's water coming by two arms round the island, and two dams' fronts on one
    // river: the levels and bores they add up to.
    static void Superposed(System.Action<bool, string> check)
    {
      Front up = Forked();
      FlowChange asR = Stepped(100, 0, 17.7f, double.PositiveInfinity);
      WaterNet.ArmsAlong(Channel(up, Island), up, asR, new double[] { 0 },
        new[] { 0f }, new[] { 0f }, out float[] refR, out float[][] refPut, out Front headU);
      float at = up.Delay[25], push = up.Speed[0];
      float allow = (up.Half[25] + 2) / push;
      float step = 17.7f * up.Height[54], speed = up.Speed[54], depth = up.Depth[54];
      // Point 54 lies 80 m below the rejoin per the message. Both arms should reach it, so count
      // is expected to be 2.
      Ways(headU, 54, out float hereFirst, out float hereLast, out float part, out float sum, out int count);
      // Probes just before and after each of the two arrival times, MinDrift either side.
      float[] offs = { hereFirst - MinDrift, hereFirst + MinDrift,
        hereLast - MinDrift, hereLast + MinDrift };
      var levels = new float[4]; var parts = new float[4];
      for (int u = 0; u < 4; u++)
      {
        levels[u] = WaterNet.LevelsAlong(new[] { (headU, asR) }, 100d + offs[u])[0][54];
        parts[u] = WaterNet.SharesAlong(new[] { (headU, asR, true) }, 100d + offs[u], true)[54];
      }
      // With part = 0.5 the level first rises by half the step and then by the other half.
      float firstPart = part * step, secondPart = (1 - part) * step;      // the near arm's share of the step, then the rest
      // The second bore's wavelength is taken on depth + firstPart, because it travels on water
      // the first has already raised.
      float firstWave = Bore.Wavelength(firstPart, depth), secondWave = Bore.Wavelength(secondPart, depth + firstPart);
      // Half a wavelength past each arrival (at the local speed) is where the checks expect each
      // bore's crest.
      double secondOff = 100d + hereFirst + .5f * firstWave / speed;
      double mainOff = 100d + hereLast + .5f * secondWave / speed;
      // Once the longer of the two trains has passed, plus 1 s, the level should have settled to
      // the whole step.
      double beyond = 100d + hereLast + Math.Max(Bore.Length(firstPart, depth, 0), Bore.Length(secondPart, depth + firstPart, 0)) / speed + 1;
      var crest = WaterNet.BoresAt(new[] { (headU, asR) }, secondOff, 54);
      var onSecond = WaterNet.BoresAt(new[] { (headU, asR) }, mainOff, 54);
      var past = WaterNet.BoresAt(new[] { (headU, asR) }, beyond, 54);
      // Expected level at the first crest: its share of the step times its bore shape at half a
      // wavelength.
      float crestTrain = firstPart * Bore.Shape(.5f * firstWave, firstPart, depth, 0, out _);
      // At the second crest the first train, measured at the distance travelled since its arrival,
      // is added to the second's own shape.
      float onSecondTrain = firstPart * Bore.Shape((float)(mainOff - 100 - hereFirst) * speed, firstPart, depth, 0, out _)
        + secondPart * Bore.Shape(.5f * secondWave, secondPart, depth + firstPart, 0, out _);
      // The level must be exactly 0 before the first arrival and equal firstPart both after it and
      // before the second. It must equal the full step after the second and once both trains have
      // passed.
      check(count == 2 && Math.Abs(sum - 1) < 1e-5f && part > .4f && part < .6f
        && Math.Abs(hereFirst - (at + 200 / push)) <= allow && Bits(hereLast) == Bits(up.Delay[54])
        && hereLast - hereFirst >= 1
        && levels[0] == 0 && Math.Abs(levels[1] - firstPart) < 1e-4f && Math.Abs(levels[2] - firstPart) < 1e-4f
        && Math.Abs(levels[3] - step) < 1e-4f
        && Math.Abs(parts[1] - (1 + part * 17.7f / 26.9f)) < 1e-4f
        && Math.Abs(parts[3] - 1.6579926f) < 1e-4f
        && Math.Abs(crest - crestTrain) < 1e-3f && Math.Abs(onSecond - onSecondTrain) < 1e-3f
        && Math.Abs(past - step) < 1e-3f,
        Invariant($"(bf) two arms round (aw)'s island: 80 m below the rejoin the change's water comes {count} ways, {part * 100:0.0}% of it the near arm's (50% by the arms' widths x their fronts' speeds, 40-60 allowed; the shares sum to {sum:0.00000}), ") +
        Invariant($"{hereFirst - at:0.00} s after the fork ({200 / push:0.00} by 200 m / w, {allow:0.00} allowed), the rest at the walk's own {hereLast - at:0.00}; the level there +{levels[0]:0.000} m just before the first, ") +
        Invariant($"+{levels[1]:0.000} just after ({firstPart:0.000}: its share of DQ / (B w)), ") +
        Invariant($"+{levels[2]:0.000} just before the second, +{levels[3]:0.000} after ({step:0.000}: the whole change); ") +
        Invariant($"the current's share {parts[1]:0.0000} then {parts[3]:0.0000} ({1 + part * 17.7f / 26.9f:0.0000}, {1.6579926f:0.0000}); ") +
        Invariant($"drawn as bores: +{crest:0.0000} at the first one's crest ({crestTrain:0.0000} by its shape), +{onSecond:0.0000} at the second's riding on it ({onSecondTrain:0.0000}: the two shapes added, the second on {depth + firstPart:0.000} m), +{past:0.0000} past both trains"));

      // the same island, the line through the near arm
      Front sideWall = Straight(130, i => 26.9f, 0);
      // Here the plan's line is the near arm, so the soonest arrival at point 50 should be the
      // walk's own time and the far arm's share should come later.
      WaterNet.ArmsAlong(Channel(sideWall, Island), sideWall, asR, new double[] { 0 },
        new[] { 0f }, new[] { 0f }, out _, out _, out Front sideHead);
      Ways(sideHead, 50, out float sideFirst, out float sideLast, out float sideFrac, out float sideSum, out int sideCount);
      // Level just before the later arrival, which should be the first share's fraction of the
      // step. The next line is just after, which should be the whole step.
      float sideParts = WaterNet.LevelsAlong(new[] { (sideHead, asR) }, 100d + sideLast - .05)[0][50];
      float sidePart = WaterNet.LevelsAlong(new[] { (sideHead, asR) }, 100d + sideLast + .05)[0][50];
      float sideStep = 17.7f * sideWall.Height[50];
      check(sideCount == 2 && Math.Abs(sideSum - 1) < 1e-5f && sideFrac > .4f && sideFrac < .6f
        && Bits(sideFirst) == Bits(sideWall.Delay[50]) && sideLast - sideFirst >= 1
        && Math.Abs(sideParts - sideFrac * sideStep) < 1e-4f && Math.Abs(sidePart - sideStep) < 1e-4f,
        Invariant($"(bg) the same island, the line through the near arm: 80 m below the rejoin {sideFrac * 100:0.0}% of the change comes at the walk's own time ({sideFirst - sideWall.Delay[25]:0.00} s after the fork), the far arm's share {sideLast - sideFirst:0.00} s later ") +
        Invariant($"(more than {1:0.0}); the level +{sideParts:0.000} m just before it ({sideFrac * sideStep:0.000}: the first share's), +{sidePart:0.000} after ({sideStep:0.000}: the whole change)"));

      // two dams' fronts on one river: their levels add, and the upper's bore rides on the lower's
      var upstr1 = Straight(101, i => 26.9f, 0);
      // A second 101-point river with 20 as its last argument. Its point 30 is read against the
      // first river's point 50 throughout.
      var upstr2 = Straight(101, i => 26.9f, 20);
      FlowChange asUp = Stepped(100, 0, 17.7f, double.PositiveInfinity);
      // Its 8 m³/s step starts at 120 s, 20 s after the first river's step.
      FlowChange asUp2 = Stepped(120, 0, 8f, double.PositiveInfinity);
      // Absolute arrival times. The check needs the lower one (outerStep) at least 1 s earlier.
      float innerStep = 100 + upstr1.Delay[50], outerStep = 120 + upstr2.Delay[30];
      float upperHeight = upstr1.Height[50], speedThere = upstr1.Speed[50], depthThere = upstr1.Depth[50];
      // Just after the lower front arrives, the pair together must equal the lower alone, so the
      // not-yet-arrived upper adds nothing.
      float beyond2 = WaterNet.LevelsAlong(new[] { (upstr1, asUp), (upstr2, asUp2) }, outerStep + .05)[0][50];
      float beyond1 = WaterNet.LevelsAlong(new[] { (upstr2, asUp2) }, outerStep + .05)[0][30];
      // Just after the upper arrives, the pair must equal the sum of each alone and the two DQ /
      // (B w) steps added.
      float inner1 = WaterNet.LevelsAlong(new[] { (upstr1, asUp), (upstr2, asUp2) }, innerStep + .05)[0][50];
      float inner2 = WaterNet.LevelsAlong(new[] { (upstr1, asUp) }, innerStep + .05)[0][50];
      float innerOuter = WaterNet.LevelsAlong(new[] { (upstr2, asUp2) }, innerStep + .05)[0][30];
      // Both step heights use the first river's Height at point 50. The 8 m³/s step is the one
      // already standing when the upper's bore arrives.
      float gapStep = 8 * upperHeight, outerStep2 = 17.7f * upperHeight;
      float wave = Bore.Wavelength(outerStep2, depthThere + gapStep);
      double onGap = innerStep + .5f * wave / speedThere;
      float atGap = WaterNet.BoresAt(new[] { (upstr1, asUp), (upstr2, asUp2) }, onGap, 50);
      // Expected crest: the lower's train at its distance since arrival plus the upper's shape at
      // half its wavelength on the raised depth.
      float oneBore = gapStep * Bore.Shape((float)(onGap - outerStep) * speedThere, gapStep, depthThere, 0, out _)
        + outerStep2 * Bore.Shape(.5f * wave, outerStep2, depthThere + gapStep, 0, out _);

      check(innerStep - outerStep > 1 && Math.Abs(beyond2 - beyond1) < 1e-6f && Math.Abs(beyond2 - gapStep) < 1e-4f
        && Math.Abs(inner1 - (inner2 + innerOuter)) < 1e-5f && Math.Abs(inner1 - (outerStep2 + gapStep)) < 1e-4f
        && Math.Abs(atGap - oneBore) < 1e-3f,
        Invariant($"(bh) two dams' fronts on one river, 400 m and 240 m down: the lower's there {innerStep - outerStep:0.00} s before the upper's, standing +{beyond2:0.0000} m alone ") +
        Invariant($"({beyond1:0.0000} without the upper at all: neither waits); ") +
        Invariant($"once both have come +{inner1:0.0000} ({inner2:0.0000} + {innerOuter:0.0000} each alone, ") +
        Invariant($"{outerStep2 + gapStep:0.0000} by DQ / (B w) summed); the upper's bore at its crest +{atGap:0.0000} ({oneBore:0.0000}: ") +
        Invariant($"the lower's train and the upper's shape on {depthThere + gapStep:0.000} m added)"));
    }

    // At one point of a divided front: the soonest and latest of its ways' times, the share of the
    // ways within 1 s of the soonest, the shares' sum and how many ways carry any.
    static void Ways(Front f, int k, out float soon, out float late, out float part, out float sum, out int count)
    {
      // When Parts is null, every way counts with weight 1. A way with weight 0 or less adds to
      // nothing. For example, weights .5 and .5 at 10 s and 12 s give part .5, sum 1 and count 2.
      soon = f.Soonest[k]; late = f.Latest(k); part = 0; sum = 0; count = 0;
      for (int b = 0; b < f.WayCount; b++)
      {
        float o = f.Parts != null ? f.Parts[b][k] : 1;
        if (o <= 0) continue;
        count++; sum += o;
        if (f.WayDelay(b)[k] - soon < 1) part += o;
      }
    }

    // (ax, ay) A pulse into a dam's pond 400 m below: the front's walk ends at the pond, the pond takes
    // the pulse in and passes it on over its crest; the pool below a dam, and a fed inflow in the record.
    static void Taken(System.Action<bool, string> check)
    {
      Front river = Straight(101, i => 26.9f, 0);
      // Maps a point to its place on the walk: points below 11 are off it (-1), so point 15 maps
      // to 4.
      int OnWalk(int point) => point < 11 ? -1 : point - 11;
      // The walk cut at 51 points, with its mouth at point 50 where the pond sits.
      Front toPond = river.Until(51);
      FlowChange pulse = Stepped(100, 0, 17.7f, 20);
      float arrives = river.Delay[50];
      // Levels 1 s after the front reaches the pond. Point 49, one point above, should carry the
      // full step.
      float[] atFront = WaterNet.LevelsAlong(new[] { (toPond, pulse) }, 100d + arrives + 1)[0];
      StorageCurve curve = Flat(38100f, 30.55f, 30f, 33f, 31.05f, 0f);
      Dam dam = new Dam
      {
        Key = WaterKey.Of("DM", 5, 5, 5),
        State = Verdict.Judged,
        RunLevel = new[] { 33f },
        RunWidth = new[] { 30f },
        RunX = new[] { 400f },
        RunZ = new float[1],
        Tail = 31.05f,
        Floor = 31.05f,
        Natural = 31.05f,
        Pool = new Storage { Curve = curve, T = 0, Q = 26.9f },
        Reach = (float[])curve.Out.Clone(),
      };
      // Starting at the steady volume for 26.9 m³/s, so any outflow above Pool.Q comes from the
      // pulse.
      dam.Pool.V = Storage.Steady(curve, 26.9f);
      dam.History.Start(0, new float[1], new float[1]);
      Rig(dam);
      float startV = dam.Pool.V;
      float takenIn = 0, passed = 0, lastMore = 0, mostMore = 0, highest = 0, storedThen = 0, netThen = 0;
      double pace = WaterNet.ModelSpeed, mostAt = 0, highestAt = 0;
      int refed = 0;
      // 6001 steps of 0.1 s span 600 s, long enough for the pond to take in the pulse and pass it
      // on.
      for (int k = 0; k <= 6000; k++)
      {
        double now = k * 0.1;
        // Every 2 s the pond is given the flow arriving from the front. refed counts the calls
        // that report a new inflow.
        if (k % 20 == 0 && DamsServer.Refeed(dam, now, DamsServer.Arriving(pulse.History, now, arrives), 0)) refed++;
        float stored = Stored(dam, now);
        // more is the outflow over the crest above the base 26.9 m³/s. Reporting it into History
        // each step is what carries the change on downstream.
        float more = OutNow(dam, stored, now, true) - dam.Pool.Q;
        dam.History.Report(now, more);
        // Trapezoid sum of more over each 0.1 s step, scaled by ModelSpeed. It starts at k = 1
        // because lastMore has no earlier value before that.
        if (k > 0) passed += (float)(0.5 * (more + lastMore) * 0.1 * pace);
        lastMore = more;
        if (more > mostMore) { mostMore = more; mostAt = now; }
        float rise = curve.LevelOf(stored) - curve.LevelOf(startV);
        // At the highest rise, the stored excess is captured together with the inflow less the
        // outflow so far, and the check needs the two to agree within 1% of cut.
        if (rise > highest) { highest = rise; highestAt = now; storedThen = stored - startV; netThen = takenIn - passed; }
        // Fed integrated as a rectangle over the step, on the same ModelSpeed scale as passed.
        takenIn += (float)(dam.Pool.Fed * 0.1 * pace);
      }
      // Expected intake: 17.7 m³/s for 19 s is 336.3, scaled by ModelSpeed.
      float cut = (float)(336.3 * pace);
      float frontAt = (float)(100d + arrives);
      float frontStep = 17.7f * river.Height[49];
      // The pond must take in about cut and pass nearly all of it on, peaking below the 17.7
      // inflow and only after the front arrives, with Fed back at 0 at the end.
      check(toPond.Points.Length == 51 && toPond.Mouth == 50 && atFront.Length == 51 && Math.Abs(atFront[49] - frontStep) < 1e-3f
        && Math.Abs(takenIn - cut) < .01f * cut && Math.Abs(storedThen - netThen) < .01f * cut
        && mostMore < 17.7f && mostAt > frontAt && Math.Abs(passed - takenIn) < .01f * takenIn && dam.Pool.Fed == 0,
        Invariant($"(ax) a 20 s pulse of 17.7 m³/s into a dam's 3.81 ha pond 400 m below: the front's walk ends at the pond ({toPond.Points.Length} points: none past it; +{atFront[49]:0.000} m 8 m above it as the front arrives, {frontStep:0.000} by DQ / (B w)); ") +
        Invariant($"the pond took in {takenIn:0} m³ over {refed} new inflows ({cut:0} passed its cut: 17.7 x 19 s x 48); ") +
        Invariant($"it stood +{highest:0.000} m at {highestAt - frontAt:0.0} s after the front reached it, {storedThen:0} m³ stored (what came in less what it let on: {netThen:0}); ") +
        Invariant($"its own change carried it on, up to {mostMore:0.00} m³/s more over its crest {mostAt - frontAt:0.0} s after (17.7 came in), {passed:0} m³ in all ({(passed - takenIn) / takenIn * 100:+0.0;-0.0}%)"));

      var seen = new List<(int, float)> { (10, IntoWall), (10, .7f), (MaxDams, .5f), (10, .1f) };
      // From the message: the expected result is entry 1, the lower place on the dam's own segment
      // 10, with Ends -1.
      int first = PoolBelow(10, IntoWall, OnWalk, seen, 0, out int firstEnds);
      // With that entry removed, entry 2 (MaxDams) is expected, found through the walk with Ends
      // 6.
      seen[1] = (-1, 0f);
      int onWalk = PoolBelow(10, IntoWall, OnWalk, seen, 0, out int walkEnds);
      // A place higher on segment 10 alone must give -1 and Ends 0.
      int higher = PoolBelow(10, IntoWall, OnWalk, new List<(int, float)> { (10, IntoWall), (10, .1f) }, 0, out int higherEnds);

      Dam fed = Pond(38100f, 29.2f, 33.27f);
      fed.Key = WaterKey.Of("DM", 6, 6, 6);
      fed.Wall = new bool[MaxDams]; fed.Below = new bool[MaxDams];
      fed.BW = fed.BH = 4;
      fed.RunLevel = new[] { 33f }; fed.RunWidth = new[] { 12.5f };
      fed.RunX = new float[1]; fed.RunZ = new float[1];
      fed.Pool.X0 = fed.Pool.Z0 = 0f;
      fed.Pool.W = fed.Pool.H = 4;
      fed.Pool.E = new byte[MaxDams];
      // Encoded before Fed is set, so the two bodies differ only in Fed. The fed one must be
      // longer and must read back 3.5.
      byte[] unfedBody = Payload(fed);
      fed.Pool.Fed = 3.5f;
      byte[] fedBody = Payload(fed);
      Dam readUnfed = Parse(fed.Key, 1, unfedBody, false, false);
      Dam readFed = Parse(fed.Key, 1, fedBody, false, false);
      check(first == 1 && firstEnds == -1 && onWalk == 2 && walkEnds == 6 && higher == -1 && higherEnds == 0
        && readUnfed != null && readUnfed.Pool.Fed == 0 && readFed != null && readFed.Pool.Fed == 3.5f && fedBody.Length > unfedBody.Length,
        Invariant($"(ay) the pool below a dam: on its own cut's segment lower down first (Ends {firstEnds}), else the first on its walk (its sixth point: Ends {walkEnds}), one higher on its segment never ({(higher < 0 ? "none" : "taken")}); ") +
        Invariant($"a fed inflow of 3.5 m³/s in the record reads back {(readFed != null ? readFed.Pool.Fed : float.NaN):0.0} ({fedBody.Length - unfedBody.Length} bytes more), none reads back {(readUnfed != null ? readUnfed.Pool.Fed : float.NaN):0.0}"));
    }
  }
}
