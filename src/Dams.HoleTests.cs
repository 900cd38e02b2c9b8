/*
 * Builds synthetic dams and checks the flows, drifts, draws and records computed for them against
 * closed-form values. Each check is reported through the check callback as a pass flag and an
 * invariant-culture message that shows measured and expected numbers side by side. Outflow covers
 * a crest spilling into its pool and tail, and a surge held by bank caps. Holes covers walled
 * holes against open gaps, the draining of a pool, swimmer draws, whirlpools, cofferdam stacking,
 * opening classification and record round trips. Spilling and Breached are the shared fixtures:
 * each sets the pool volume first, then calls Rig and Outlets, and Breached also calls Pour in
 * between.
 */
using System;
using System.Linq;
using System.Collections;
using System.IO.Compression;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TMPro;
using Riverheim;
using SoftReferenceableAssets;
using Dalvavo;

namespace Dalvavo
{
  internal static partial class Dams
  {
    /// <summary>
    /// Runs three checks, (ab), (ac) and (ad), in order; the later locals toe, jump and reach are
    /// filled in between them.
    /// </summary>
    private static void Outflow(Action<bool, string> check)
    {
      // Cubic smoothstep 3f² − 2f³, clamped to 0 at and below f = 0 and to 1 at and above f = 1; f
      // = 0.5 gives 0.5.
      double Smooth(double f) => f <= 0d ? 0d : (f >= 1d ? 1d : f * f * (3d - 2d * f));
      // The 33.30 pool stands 0.30 m over the 33.00 crest and spills; the 32.90 pool stays under
      // the crest and must pass nothing.
      Dam spilling = Spilling(33.30f);
      Dam brim = Spilling(32.90f);
      // 16 × 0.3^1.5 = 16 × 0.1643 ≈ 2.63 m³/s over the 10 m crest.
      double flow = 16d * Math.Pow(0.3, 1.5);
      // Push captures toe, jump and reach, so they must be assigned at the second check before
      // Push is first called.
      double toe;
      double jump;
      double reach;
      // Mean approach speed over the 10 m width and 3.25 m depth (33.3 − 30.05), clamped to
      // 0.05–0.25: 2.629 / 32.5 ≈ 0.0809.
      double v0 = Math.Min(Math.Max(flow / (10d * (33.3 - 30.05)), (double)0.05f), 0.25);
      // Expected drift: a unit vector toward the crest point (nx, nz), scaled by v0 × min(1, 10 /
      // (π r)). At r = 5 the factor is 0.637, giving ≈ 0.0515 m/s; at r = 20 it is 0.159, giving ≈
      // 0.0129.
      Vector2 Want(float x, float z, float nx, float nz)
      {
        // None of the listed cases sits on its target point, so length is never zero here.
        float dx = nx - x, dz = nz - z;
        float length = Mathf.Sqrt((dx * dx + dz * dz));
        return (new Vector2(dx, dz) / length) * (float)(v0 * Math.Min(1d, 10d / (Math.PI * length)));
      }
      // Expected push below the crest: the toe jet fading out over the jump, plus a half-toe bump
      // that rises over DragReach and fades out by reach.
      double Push(double fx) => toe * (1d - Smooth(fx / jump)) + 0.5 * toe * Smooth(fx / DragReach) * (1d - Smooth(fx / reach));
      (float x, float z, float nx, float nz)[] cases =
      {
        (0f, -5f, 0f, 0f),
        (0f, -20f, 0f, 0f),
        (0f, -60f, 0f, 0f),
        (20f, -20f, 5f, 0f)
      };
      // The fourth case, (20, −20) toward (5, 0), is 25 m away along (−0.6, 0.8), which gives ≈
      // 0.0103 m/s.
      Vector2[] drift = new Vector2[cases.Length];
      bool ordered = true;
      float reverse = 0f;
      for (int i = 0; i < cases.Length; i++)
      {
        drift[i] = Drift(spilling, cases[i].x, cases[i].z);
        Vector2 want = Want(cases[i].x, cases[i].z, cases[i].nx, cases[i].nz);
        // The tolerance scales with v0, so it stays relative whatever the clamp picks.
        ordered &= (drift[i] - want).magnitude < 1e-3f * (float)v0;
        // Keeps the largest drift seen anywhere under the 32.90 pool; it must stay exactly zero.
        reverse = Math.Max(reverse, Drift(brim, cases[i].x, cases[i].z).magnitude);
      }
      // The brim dam must also have an Outlets array that exists but is empty, not null.
      check(ordered && reverse == 0f && brim.Outlets != null && brim.Outlets.Length == 0,
        FormattableString.Invariant($"(ab) a pool at 33.30 spilling 2.63 m³/s over a 10 m crest drifts toward it at {drift[0].magnitude:0.0000} m/s 5 m upstream, {drift[1].magnitude:0.0000} at 20 m, {drift[2].magnitude:0.0000} at 60 m, ")
        + FormattableString.Invariant($"{drift[3].magnitude:0.0000} ({drift[3].x:+0.000;-0.000}, {drift[3].y:+0.000;-0.000}) 20 m to its side (v0 {v0:0.0000} x min(1, 10 / (pi r)), toward its nearest point); under its crest {reverse:0.0000} anywhere"));

      // g is taken from the float literal, so it carries float rounding into the double formulas.
      double g = 9.81f;
      // Discharge per metre of crest: 2.629 / 10 ≈ 0.263.
      double q = flow / 10d;
      // Critical depth (q² / g)^(1/3) ≈ 0.192 m.
      double yc = Math.Pow(q * q / g, 1d / 3d);
      // The fall is 1.95 m (crest 33.00 over floor 31.05) plus 1.5 yc, ≈ 2.24 m, so v1 ≈ 6.63 m/s.
      double v1 = Math.Sqrt(2d * g * (1.95 + 1.5 * yc));
      double y1 = q / v1;
      // Conjugate depth of the hydraulic jump: with y1 ≈ 0.040 m, Froude² ≈ 113, so y2 ≈ 0.58 m.
      double y2 = 0.5 * y1 * (Math.Sqrt(1d + 8d * v1 * v1 / (g * y1)) - 1d);
      // Jump length 6 y2 ≈ 3.46 m, held between 1 and 20.
      jump = Math.Min(Math.Max(6d * y2, 1d), 20d);
      // Jet speed at the toe: min(v1, √(q v1)) ≈ √1.74 ≈ 1.32 m/s.
      toe = Math.Min(v1, Math.Sqrt(q * v1 / 1d));
      // Plunge reach ≈ 4.05 m, held between 3 and 15.
      reach = Math.Min(Math.Max(jump + 0.585, 3d), 15d);
      // At 8 m both terms of Push are exactly zero, since 8 lies past jump and reach, so the check
      // asks for an exact 0 there.
      float[] yards = { 1f, 3f, 8f };
      float[] pushed = new float[yards.Length];
      bool behind = true;
      for (int i = 0; i < yards.Length; i++)
      {
        // With DownZ = 1 the push must lie wholly along z; any x part fails the check.
        Vector2 pull = Spilled(spilling, 0f, yards[i]);
        pushed[i] = pull.y;
        behind &= Math.Abs(pull.x) < 1e-6f && Math.Abs(pull.y - Push(yards[i])) < 1e-3 * toe;
      }
      // One metre below the brim dam, which passes nothing, the push must be exactly zero.
      float under = Spilled(brim, 0f, 1f).magnitude;
      check(behind && under == 0f && pushed[2] == 0f,
        FormattableString.Invariant($"(ac) its foot: a jet of {toe:0.000} m/s at the crest (v1 {v1:0.00} m/s, y1 {y1:0.000} m, a {y2:0.00} m jump over {jump:0.00} m), down the river {pushed[0]:0.000} m/s 1 m below it ({Push(1d):0.000}), ")
        + FormattableString.Invariant($"{pushed[1]:0.000} at 3 m ({Push(3d):0.000}), {pushed[2]:0.000} at 8 m ({Push(8d):0.000}: the river's own past the jump and the plunge's {reach:0.0} m); under its crest {under:0.000}"));

      Front front = Straight(101, k => 26.9f, 0);
      // Flooding and SpringFlooding differ, and only the caps below set the surge room per square.
      RiverLevels.Plan plan = new RiverLevels.Plan { Flooding = 0.5f, SpringFlooding = 4f, PointRise = front.Rise };
      float[] caps = new float[13];
      for (int i = 0; i < 13; i++)
      {
        // Maps square key (i, 0) to cap slot i for 13 squares along x.
        plan.Index[CurrentField.Key(i, 0)] = i;
        // Square 5 holds its river to 0.35 of the rise; every other square allows 2.25.
        caps[i] = i == 5 ? 0.35f : 2.25f;
      }
      plan.Cap = plan.CapSpring = caps;
      // Points within 40 m of z = 0 belong to the front node at round(x / 8), clamped to 0–100;
      // others to none (−1).
      plan.OwnerAt = (x, z) => Math.Abs(z) <= 40f ? Mathf.Clamp(Mathf.RoundToInt(x / 8f), 0, 100) : -1;
      int nodes = 97;
      float[] along = new float[nodes];
      for (int i = 0; i < nodes; i++)
      {
        // Nodes run from 224 to 416 every 2 m and cross squares 4, 5 and 6.
        along[i] = 224f + 2f * i;
      }
      // BanksAlong returns a bank value per node and the share used for excess surge.
      float[] banks = WaterNet.BanksAlong(plan, front, along, 0f, out float share);
      float surge = 1.2f;
      float least = float.MaxValue;
      float leastSpring = float.MaxValue;
      float step = 0f;
      float stepSpring = 0f;
      float middle = 0f;
      float middleWant = 0f;
      float last = 0f;
      float lastSpring = 0f;
      bool whole = true;
      bool finite = true;
      for (int i = 0; i < nodes; i++)
      {
        float spot = along[i];
        // The rise is read at the nearest front node, 8 m apart.
        float rise = front.Rise[Mathf.Clamp(Mathf.RoundToInt(spot / 8f), 0, 100)];
        // Distance outside 288–352, the span of square 5, since floor((spot + 32) / 64) is 5 only
        // for 288 ≤ spot < 352.
        float past = Math.Max(0f, Math.Max(288f - spot, spot - 352f));
        // Inside square 5 past is 0, so low = 0.35 × rise.
        float low = Math.Min(rise, 0.35f * rise + 0.03f * past);
        float bound = WaterNet.Bound(surge, -low, Math.Max(0f, banks[i] - low), share);
        // The spring model clamps the surge straight to each square's cap, so it jumps at square
        // edges; it serves as the comparison case.
        float spring = Mathf.Clamp(surge, -low, Math.Max(0f, caps[(int)Math.Floor((spot + 32f) / 64f)] * rise - low));
        finite &= !float.IsNaN(banks[i]);
        if (i > 0)
        {
          // The largest change between neighbouring nodes; the bound must stay under 0.1 m, and
          // the spring value is only reported.
          step = Math.Max(step, Math.Abs(bound - last));
          stepSpring = Math.Max(stepSpring, Math.Abs(spring - lastSpring));
        }
        last = bound;
        lastSpring = spring;
        if (spot >= 288f && spot <= 352f)
        {
          // Inside square 5 the spring room is 0.35 × rise − low = 0, so leastSpring must be
          // exactly 0 while the bound keeps more than 0.5 m.
          least = Math.Min(least, bound);
          leastSpring = Math.Min(leastSpring, spring);
        }
        // 256 and 384 lie in squares 4 and 6, which must pass the whole 1.2 m surge exactly.
        if (spot == 256f || spot == 384f)
        {
          whole &= bound == surge;
        }
        if (spot == 320f)
        {
          // At the square's middle the expected bound is its room plus a third of the surge beyond
          // it, matching the 1/3 share checked below.
          float room = WaterNet.SurgeRoom(plan, 5) * rise - low;
          middle = bound;
          middleWant = room + (surge - room) / 3f;
        }
      }
      check(finite && whole && least > 0.5f && leastSpring == 0f && step < 0.1f && Math.Abs(middle - middleWant) < 1e-4f && Math.Abs(share - 1f / 3f) < 1e-6f,
        FormattableString.Invariant($"(ad) a 1.20 m surge through a square holding its river at 0.35 of its rise (spring's 2.25 either side): +{least:0.000} m at the least in it (spring's rooms: +{leastSpring:0.000}), +{middle:0.000} in its middle ")
        + FormattableString.Invariant($"({middleWant:0.000}: the room there, 0.5 x 1.78 of the rise, and a third past it); whole in the squares either side; at most {step:0.000} m between 2 m nodes ({stepSpring:0.000} by spring's rooms)"));
    }

    /// <summary>
    /// Flat pool with a 10 m crest at 33.00 and tail, floor and natural level all at 31.05; the
    /// level argument only sets the starting volume.
    /// </summary>
    private static Dam Spilling(float level)
    {
      StorageCurve invent = Flat(
        length: 38100f,
        level: 30.55f,
        width: 10f,
        sill: 33f,
        tail: 31.05f,
        soffit: 0f);
      // Reach gets its own copy of the curve's Out table, so writes to one do not show in the
      // other.
      Dam dam = new Dam
      {
        State = Verdict.Judged,
        DownX = 0f,
        DownZ = 1f,
        RunLevel = new[] { 33f },
        RunWidth = new[] { 10f },
        RunX = new float[1],
        RunZ = new float[1],
        Natural = 31.05f,
        Floor = 31.05f,
        Tail = 31.05f,
        Pool = new Storage
        {
          Curve = invent,
          T = 0d,
          Q = 2f
        },
        Reach = (float[])invent.Out.Clone()
      };
      // The volume must be set before Rig and Outlets, which read Pool.V.
      dam.Pool.V = dam.Pool.VolumeAt(level);
      Rig(dam);
      Outlets(dam, dam.Pool.V, 0d);
      return dam;
    }

    /// <summary>
    /// Runs checks (ae) through (ak), then (ai), each on fresh fixtures except the values reused
    /// from earlier steps.
    /// </summary>
    private static void Holes(Action<bool, string> check)
    {
      // True only when both reads exist and agree on break time, gap, sill, pool volume, tables,
      // wall and history, and both have or both lack a crest cell.
      bool Alike(Dam a, Dam b)
      {
        return a != null && b != null
          && a.BrokenAt == b.BrokenAt && a.Gap == b.Gap && a.Sill == b.Sill && a.GapX == b.GapX && a.GapZ == b.GapZ && a.Pool.V == b.Pool.V
          && a.Pool.Curve.Out.SequenceEqual(b.Pool.Curve.Out)
          && a.Reach.SequenceEqual(b.Reach) && a.Wall.SequenceEqual(b.Wall)
          && a.History.Ago.SequenceEqual(b.History.Ago)
          && ((a.CrestCell == null) == (b.CrestCell == null));
      }

      const double graph = 9.81;
      // The hole has a 30.90 soffit and becomes an orifice once the water is over it; the gap has
      // no soffit.
      Element hole = new Element { Kind = ElementKind.Gap, Sill = 28.9f, Soffit = 30.9f, Width = 2f, Opening = 1f };
      Element gap = new Element { Kind = ElementKind.Gap, Sill = 28.9f, Width = 2f, Opening = 1f };
      // With the pool at 30.50, under the soffit, the hole acts as a weir: 3.2 × 1.6^1.5 ≈ 6.48
      // m³/s.
      float core = hole.Flow(30.5f, 28.0f);
      float through = hole.Flow(33.47f, 30.77f);
      float over = hole.Flow(33.47f, 28.0f);
      float reverse = hole.Flow(30.77f, 33.47f);
      float shut = gap.Flow(33.47f, 30.77f);
      double depth = 3.2 * Math.Pow(30.5 - 28.9, 1.5);
      // Drowned orifice: 2.4 × √(2 g × 2.70) ≈ 17.47 m³/s.
      double rough = 2.4 * Math.Sqrt(2d * graph * (33.47 - 30.77));
      // Free outflow measures head to the opening's middle, 29.90: 2.4 × √(2 g × 3.57) ≈ 20.09
      // m³/s.
      double deep = 2.4 * Math.Sqrt(2d * graph * (33.47 - 29.9));
      // Swapping the levels must flip the sign, and the soffitless gap must match Weir bit for
      // bit.
      check(Math.Abs(core - depth) < 1e-2d && Math.Abs(through - rough) < 1e-2 && Math.Abs(over - deep) < 1e-2
          && Math.Abs(reverse + through) < 1e-4f && Bits(shut) == Bits(Element.Weir(33.47f, 30.77f, 28.9f, 2f)),
        FormattableString.Invariant($"(ae) a hole 2 m wide from 28.90 up to the wall over it at 30.90: the pool at 30.50 (under it) passes {core:0.000} m³/s (a weir, C b H^1.5 = {depth:0.000}); at 33.47 over the water below at 30.77 {through:0.000} ")
        + FormattableString.Invariant($"(an orifice, drowned: Cd b a sqrt(2 g dh) = {rough:0.000}), over 28.00 {over:0.000} (free, dh to its middle: {deep:0.000}); the other way {reverse:0.000}; a gap with nothing over it the weir's own bits ({shut:0.000})"));

      // A 2000 m² pool from 28.00, so volume 11000 stands at 33.50; both tails lie under the 28.90
      // sill.
      StorageCurve lake = Flat(length: 2000f, level: 28f, width: 2f, sill: 28.9f, tail: 28f, soffit: 30.9f);
      StorageCurve shutc = Flat(length: 2000f, level: 28f, width: 2f, sill: 28.9f, tail: 28f, soffit: 0f);
      float start = 11000f;
      float fromfull = lake.OutOf(start);
      float fromfree = shutc.OutOf(start);
      // 2.4 × √(2 g × 3.60) ≈ 20.17 m³/s, against the gap's 3.2 × 4.6^1.5 ≈ 31.57.
      double detail = 2.4 * Math.Sqrt(2d * graph * (33.5 - 29.9));
      double charge = 3.2 * Math.Pow(33.5 - 28.9, 1.5);
      int toDrop = HalfwaySteps(lake, start);
      int walked = HalfwaySteps(shutc, start);
      float stepped = start;
      float lowest = float.MaxValue;
      // 48 advances of 100 each, the 4,800 steps in the message; the level must settle at the sill
      // and never fall more than 1 mm below it.
      for (int i = 0; i < 48; i++)
      {
        lowest = Math.Min(lowest, lake.LevelOf(stepped = StorageClock.Advance(lake, stepped, 0f, 100L)));
      }
      float full = lake.LevelOf(stepped);
      check(Math.Abs(fromfull - detail) < 2e-2 && Math.Abs(fromfree - charge) < 2e-2
          && walked > 0 && toDrop > walked
          && Math.Abs(full - 28.9f) < 1e-2f && lowest >= 28.899f,
        FormattableString.Invariant($"(af) a 2000 m² pool held by it alone, the water below under its sill: from 33.50 {fromfull:0.00} m³/s at first ({detail:0.00} by Cd b a sqrt(2 g dh)), {fromfull / fromfree:0.00} of what a gap as wide to the same sill lets out ({fromfree:0.00}; {charge:0.00} by C b H^1.5); ")
        + FormattableString.Invariant($"half way down in {toDrop * 0.25:0.00} clock s, the gap in {walked * 0.25:0.00}; 4,800 steps on at {full:0.0000}, never under {lowest:0.0000} (its sill 28.90)"));

      // A 3 m gap with sill 30.13 and soffit 0 takes the gap branch of Breached, drowned by the
      // 31.05 tail.
      Dam hunt = Breached(34.9f, 3f, 30.13f, 0f, 31.05f, 30.55f);
      Outlet drawn = hunt.Outlets == null || hunt.Outlets.Length != 1 ? default(Outlet) : hunt.Outlets[0];
      double draining = Element.Weir(34.9f, 31.05f, 30.13f, 3f);
      double pooldepth = 34.9 - 30.05;
      // Mean speed through the whole gap section, 3 m × 4.77 m.
      double wholeover = draining / (3d * (34.9 - 30.13));
      float[] sampled = { 1f, 5f, 20f };
      float[] outward = new float[sampled.Length];
      bool agree = Math.Abs(drawn.Q - draining) < 5e-3 * draining;
      for (int i = 0; i < sampled.Length; i++)
      {
        // Samples upstream of the gap at GapZ = MostDrift; the drift must lie along z and be
        // within 0.5 % of GapDraw.
        Vector2 drift = Drift(hunt, 0f, MostDrift - sampled[i]);
        outward[i] = drift.y;
        agree &= Math.Abs(drift.x) < 1e-4f && Math.Abs(drift.y - GapDraw(sampled[i], draining, pooldepth)) < 5e-3 * GapDraw(sampled[i], draining, pooldepth);
      }
      // Speed at the mouth from the outlet's own width, depth and speed, compared with GapDraw at
      // r = 0.
      float atgap = Sink(drawn.Q, 2f * drawn.Half, drawn.Depth, 0f, drawn.Speed);
      check(agree && Math.Abs(atgap - GapDraw(0d, draining, pooldepth)) < 5e-3 * GapDraw(0d, draining, pooldepth),
        FormattableString.Invariant($"(ag) a 3 m gap passing {drawn.Q:0.00} m³/s ({draining:0.00} by the drowned weir), the pool {pooldepth:0.00} m deep at it: toward it {outward[0]:0.000} m/s 1 m upstream ({GapDraw(1d, draining, pooldepth):0.000} by Q / ((3 + pi r) D)), {outward[1]:0.000} at 5 m ({GapDraw(5d, draining, pooldepth):0.000}), ")
        + FormattableString.Invariant($"{outward[2]:0.000} at 20 m ({GapDraw(20d, draining, pooldepth):0.000}); {atgap:0.000} at its mouth ({GapDraw(0d, draining, pooldepth):0.000}: Q / (3 D), under the {wholeover:0.000} it leaves at); the drift alone is held to {MostDrift:0.00}"));

      // shove is the drowned 2 m hole; top has a 0.5 m high hole (soffit 29.40); wide keeps its
      // pool at 30.50, under the soffit.
      Dam shove = Breached(33.47f, 2f, 28.9f, 30.9f, 30.77f, 30.57f);
      Dam top = Breached(33.47f, 2f, 28.9f, 29.4f, 30.77f, 30.57f);
      Dam wide = Breached(30.5f, 2f, 28.9f, 30.9f, 28f, 28f);
      Outlet drawn2 = shove.Outlets == null || shove.Outlets.Length != 1 ? default(Outlet) : shove.Outlets[0];
      double inflow = drawn2.Q;
      double most = CurrentField.MaxSpeed.Value;
      // Probes along z count from the hole face at z = MostDrift, where Breached places the hole.
      bool held = Draws(shove, new Vector3(0f, 30f, -2.65f), out Draw hold);
      bool beyond = Draws(shove, new Vector3(0f, 30f, -2.85f), out Draw missed);
      bool pulled = Draws(shove, new Vector3(0f, 30f, -0.25f), out Draw pull);
      bool sunk = Draws(shove, new Vector3(0f, 32.97f, -0.05f), out Draw surface);
      bool small = Draws(top, new Vector3(0f, 29.1f, -0.25f), out Draw against);
      bool off = Draws(top, new Vector3(0f, 29.1f, -0.55f), out missed);
      bool dry = false;
      // Sweeps z from −3 in steps of MostDrift; with the pool under the soffit, no probe may be
      // drawn.
      for (float z = -3f; z <= MostDrift; z += MostDrift)
      {
        dry |= Draws(wide, new Vector3(0f, 29.5f, z), out missed);
      }
      // 2.07 is the surface probe's 32.97 less the 30.90 soffit, and 0.3 m its offset along z from
      // the face.
      double slant = Math.Sqrt(2.07 * 2.07 + 0.3 * 0.3);
      // Only the downward share of the draw, faded out over the first 2 m of distance.
      double sink = -2.07 / slant * HoleDraw(slant, inflow, most) * (1d - Smoothstep(slant - 2d));
      check(Math.Abs(inflow - rough) < 0.01 * rough && held && Math.Abs(hold.Hold - (1d - Smoothstep(0.9))) < 1e-3 && !hold.Through && !beyond
          && pulled && pull.Through && Math.Abs(pull.Pull.z - HoleDraw(0.5, inflow, most)) < 1e-3 && (pull.Out - new Vector3(0f, 29.9f, 1.75f)).magnitude < 1e-3f
          && sunk && !surface.Through && Math.Abs(surface.Pull.y - sink) < 1e-3
          && small && against.Small && !against.Through && !off && !dry,
        FormattableString.Invariant($"(ah) a 2 m hole drowned 2.57 m deep, passing {inflow:0.00} m³/s: 2.9 m off it holds a swimmer {hold.Hold:0.000} ({1d - Smoothstep(0.9):0.000}), 3.1 m off not at all ({!beyond}); 0.5 m off it draws them {pull.Pull.z:0.00} m/s ({HoleDraw(0.5, inflow, most):0.00}: Q / (A + pi R²) at most MaxSpeed) ")
        + FormattableString.Invariant($"and takes them through ({pull.Through}) to ({pull.Out.x:0.00}, {pull.Out.y:0.00}, {pull.Out.z:0.00}); at the surface over it they sink {-surface.Pull.y:0.000} m/s ({-sink:0.000}); a hole 0.5 m high holds them against it ({against.Small}), never through ({!against.Through}), ")
        + FormattableString.Invariant($"and 0.8 m off hasn't them ({!off}); with the pool under its soffit nothing drags ({!dry})"));

      // Mean speed through the 2 × 2 m hole.
      double speed = inflow / 4d;
      double critical = 0.724 * speed * Math.Sqrt(2d);
      // The eye fades with the 2.57 m of water over the hole, measured in half critical depths.
      double eye = 1d - Smoothstep((2.57 - 0.5 * critical) / (0.5 * critical));
      // 1.6425 already lies inside 0.5–2.5, so the clamp leaves it as it is.
      double radius = Math.Min(Math.Max(1.6425, 0.5), 2.5);
      double spin = eye * Math.Min(most, 2d * Math.Min(speed, inflow / ((2d + Math.PI * radius) * (33.47 - 30.05))));
      double jet = Math.Sqrt(2d * graph * (33.47 - 30.77));
      // Boil speed: half of min(jet, √(q × jet)), with q being the inflow per metre of the 2 m
      // width.
      double boil = 0.5 * Math.Min(jet, Math.Sqrt(inflow / 2d * jet));
      double reach = 3.8099999999999996;
      Vector2 near = Vector2.zero;
      Vector2 far = Vector2.zero;
      Boiled(shove, 0f, drawn2.BoilZ + DragReach, ref near);
      Boiled(shove, 0f, drawn2.BoilZ + 3f, ref far);
      // Raising the tail to 32.00 must move the boil to 7 m beyond the outlet.
      Dam raised = Breached(33.47f, 2f, 28.9f, 30.9f, 32f, 30.57f);
      float rises = raised.Outlets != null && raised.Outlets.Length == 1 ? raised.Outlets[0].BoilZ - raised.Outlets[0].Z : 0f;
      check(Math.Abs(drawn2.Eye - eye) < 1e-3 && Math.Abs(drawn2.Core - radius) < 1e-4 && Math.Abs(Math.Abs(drawn2.Spin) - spin) < 1e-3
          && Math.Abs(drawn2.BoilZ - drawn2.Z - DragReach) < 1e-4f && Math.Abs(drawn2.Boil - boil) < 1e-3 && Math.Abs(drawn2.BoilRadius - reach) < 1e-3
          && Math.Abs(near.y - BoilPush(1.5, boil, reach)) < 1e-3 && Math.Abs(far.y - BoilPush(3d, boil, reach)) < 1e-3 && Math.Abs(rises - 7f) < 1e-4f,
        FormattableString.Invariant($"(aj) over it a whirlpool's eye {drawn2.Eye:0.000} ({eye:0.000}: 2.57 m of water over it against a critical {critical:0.00} m), its core {drawn2.Core:0.00} m, turning at {Math.Abs(drawn2.Spin):0.000} m/s ({spin:0.000}); its jet ({jet:0.00} m/s) comes up {drawn2.BoilZ - drawn2.Z:0.0} m below it, ")
        + FormattableString.Invariant($"pushing out at {drawn2.Boil:0.000} m/s ({boil:0.000}) over {drawn2.BoilRadius:0.00} m: {near.y:0.000} 1.5 m from its middle ({BoilPush(1.5, boil, reach):0.000}), {far.y:0.000} at 3 m ({BoilPush(3d, boil, reach):0.000}); under 1.1 m of the water below it comes up {rises:0.0} m out (7.0)"));

      // Pieces as (brim, top, level): plate leaves 28.90 to 30.90 open under it, while couch
      // starts at 29.10.
      List<(float brim, float top, int level)> plate = new List<(float, float, int)>
      {
        (30.9f, 32.9f, 0),
        (32.9f, 34.9f, 0)
      };
      List<(float brim, float top, int level)> couch = new List<(float, float, int)>
      {
        (29.1f, 30.9f, 0),
        (30.9f, 32.9f, 0)
      };
      // Plate stacks no higher than the 28.90 floor, with wall from 30.90; couch stacks to 32.90
      // with nothing over it (infinity).
      float piled = Cofferdams.Stack(plate, 28.9f, -1);
      float ridge = Cofferdams.Over(plate, piled);
      float closed = Cofferdams.Stack(couch, 28.9f, -1);
      float over0 = Cofferdams.Over(couch, closed);
      // A face of four cells in one row, with cell widths of 0.5 m expected below.
      Dam where = new Dam
      {
        BX0 = 0f,
        BZ0 = 0f,
        BW = 4,
        BH = 1,
        RunLevel = new[] { 34.9f },
        BrokenAt = 0d
      };
      float[] gives = { 34.9f, 34.9f, 34.9f, 34.9f };
      // Cell 0 is a hole (sill 28.90, soffit 30.90), cell 1 a gap, cell 2 has its soffit 2 cm over
      // its sill, and cell 3's 34.95 sill is above the 34.90 crest; one hole and one gap must
      // result.
      DamsServer.Openings which = DamsServer.Openings.Of(where, new List<int> { 0, 1, 2, 3 },
        new[] { 28.9f, 28.95f, 28.9f, 34.95f },
        new[] { 30.9f, float.PositiveInfinity, 28.92f, float.PositiveInfinity },
        gives, -1, null);
      // Writing the openings into the dam must leave Moved false for the same openings.
      which.Into(where);
      bool shape = which.Hole == 1 && which.Gap == 1
        && which.HoleSill == 28.9f && which.Soffit == 30.9f && which.Sill == 28.95f
        && where.HoleWidth == 0.5f && where.Gap == 0.5f
        && Math.Abs(where.HoleX - MostDrift) < 1e-6f && Math.Abs(where.GapX - 0.75f) < 1e-6f
        && !which.Moved(where);
      // With only the hole cell, the gap drops to zero width, takes the hole's sill and sits at
      // the hole's x.
      DamsServer.Openings nowhole = DamsServer.Openings.Of(where, new List<int> { 0 }, new[] { 28.9f }, new[] { 30.9f }, gives, -1, null);
      nowhole.Into(where);
      bool degraded = where.Gap == 0f && where.Sill == 28.9f
        && where.GapX == where.HoleX
        && where.HoleSoffit == 30.9f && !nowhole.Moved(where);
      // Shifting the soffit by 6 cm must count as moved.
      nowhole.Soffit += 0.06f;
      check((piled == 28.9f && ridge == 30.9f && closed == 32.9f && float.IsPositiveInfinity(over0))
            && shape && degraded && nowhole.Moved(where),
        FormattableString.Invariant($"(ak) a column with its bottom piece broken out stacks to {piled:0.00}, the wall over it from {ridge:0.00}; with a crack under the pieces it stacks to {closed:0.00}, nothing over it ({over0}); ")
        + FormattableString.Invariant($"four broken face cells: {which.Hole} hole's (sill {which.HoleSill:0.00}, soffit {which.Soffit:0.00}), {which.Gap} gap's (sill {which.Sill:0.00}), one shut over and one at the crest left out; all hole: gap {where.Gap:0.0} m, its sill {where.Sill:0.00} ({degraded}); its soffit 6 cm off moves it ({nowhole.Moved(where)})"));

      Dam pooled = Breached(33.47f, 2f, 28.9f, 30.9f, 30.77f, 30.57f);
      // Key, id and pool grid give Payload and Parse a complete record.
      pooled.Key = WaterKey.Of("DM", new long[] { 5, 6, 7 });
      pooled.Id = 2;
      pooled.Pool.X0 = -8f;
      pooled.Pool.Z0 = -16f;
      pooled.Pool.W = pooled.Pool.H = 4;
      pooled.Pool.E = new byte[MaxDams];
      pooled.History.Start(0d, new float[1], new float[1]);
      int versions = 0;
      // Runs once without and once with a crest block.
      foreach (bool carried in new[] { false, true })
      {
        pooled.CrestCell = carried ? new[] { 5 } : null;
        pooled.CrestPass = carried ? new[] { 34f } : null;
        byte[] record = Payload(pooled);
        // The false read must restore the hole; the true read must give the same dam with
        // HoleWidth 0.
        Dam before = Parse(pooled.Key, pooled.Id, record, false, false);
        Dam now = Parse(pooled.Key, pooled.Id, record, true, false);
        if (Alike(before, now) && before.HoleWidth == 2f && before.HoleSill == 28.9f && before.HoleSoffit == 30.9f && before.HoleX == 0f && before.HoleZ == MostDrift && now.HoleWidth == 0f && (before.CrestCell != null) == carried) versions++;
      }
      // BrokenAt −1 makes the dam whole: no hole is read back, yet the crest block from the last
      // pass is kept.
      pooled.BrokenAt = -1d;
      Dam back = Parse(pooled.Key, pooled.Id, Payload(pooled), false, false);
      check(versions == 2 && back != null && back.HoleWidth == 0f && back.CrestCell != null,
        FormattableString.Invariant($"(ai) a record with a 2 m hole read back whole, and by a game from before holes as the same dam with no hole, its pool and tables the same: {versions} of 2 (with the crest's block and without); whole again, no hole block ({(back != null ? back.HoleWidth : -1f):0.0} m)"));
    }

    /// <summary>
    /// Fixture: a 20 × 4 grid of 0.5 m cells from (−5, −1), with a hole when soffit &gt; sill and
    /// otherwise a plain gap of the given width.
    /// </summary>
    private static Dam Breached(float level, float width, float sill, float soffit, float tail, float h0)
    {
      StorageCurve invent = Flat(length: 38100f, level: h0, width: width, sill: sill, tail: tail, soffit: soffit);
      Dam dam = new Dam
      {
        State = Verdict.Judged,
        DownX = 0f,
        DownZ = 1f,
        RunLevel = new[] { 37f },
        RunWidth = new[] { 10f },
        RunX = new float[1],
        RunZ = new[] { MostDrift },
        Natural = 31.05f,
        Floor = 31.05f,
        Tail = tail,
        BrokenAt = 0,
        BX0 = -5f,
        BZ0 = -1f,
        BW = 20,
        BH = 4,
        Wall = new bool[20 * 4],
        Below = new bool[20 * 4],
        Pool = new Storage
        {
          Curve = invent,
          T = 0d,
          Q = 1f
        },
        Reach = (float[])invent.Out.Clone(),
        Sill = sill,
        GapX = 0f,
        GapZ = MostDrift
      };
      for (int i = 0; i < 20; i++)
      {
        // Rows 2 and 3 are fully walled, indexed as row × 20 + column.
        dam.Wall[2 * 20 + i] = dam.Wall[3 * 20 + i] = true;
      }
      if (soffit > sill)
      {
        dam.HoleWidth = width;
        dam.HoleSill = sill;
        dam.HoleSoffit = soffit;
        dam.HoleX = 0f;
        dam.HoleZ = MostDrift;
      }
      else
      {
        dam.Gap = width;
      }
      // 20 × 0.5 and 4 × 0.5 give a far corner at (5, 1).
      dam.BMaxX = dam.BX0 + dam.BW * 0.5f;
      dam.BMaxZ = dam.BZ0 + dam.BH * 0.5f;
      // Volume, then level, then Rig, Pour and Outlets in this order, since each later step reads
      // what the earlier one set.
      dam.Pool.V = dam.Pool.VolumeAt(level);
      dam.Level = invent.LevelOf(dam.Pool.V);
      Rig(dam);
      Pour(dam, dam.Level);
      Outlets(dam, dam.Pool.V, 0d);
      return dam;
    }
  }
}
