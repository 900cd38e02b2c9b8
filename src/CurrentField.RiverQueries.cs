/*
 * Answers point and river queries against the live current field. Look samples the 4-unit cell
 * grid, blends the four surrounding wet cells, and builds the current in a fixed order: river,
 * chute, inflows, seams and dam jets, then estuary push and boils, a speed cap, then sea, tide,
 * windrows, bank slip, sinks, whirlpools, surf and wind. The other methods walk the traced river
 * points: Nearest finds a point, and Next plus the Joins table (through Down) lead downstream. Fnv
 * hashes the seed and source or mouth positions into river anchors. Most queries read Live once
 * into a local and return false, zero, -1 or null when there is no ready field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo;

internal static partial class CurrentField
{
  /// <summary>
  /// Returns false with a zero current when there is no ready field, the feature is off, the stage
  /// is frozen away from open water, or the cell under the point is dry (NaN river). When parts is
  /// given, every contribution is recorded, including the negative amount the cap removes, so the
  /// recorded parts add up to the final current.
  /// </summary>
  static bool Look(Vector3 point, out Vector2 current, Breakdown? parts)
  {
    current = Vector2.zero;
    Field? f = Live;
    if (f == null || !f.Ready || !Enabled.Value)
      return false;
    if (Stage.Frozen && !OpenWater.Open(point)) return false;

    // Cells are 4 units wide, and Floor keeps negative coordinates in the right cell: x = -1 gives
    // cell -1, not 0.
    if (!CellAt(f, (int)Math.Floor(point.x / 4f), (int)Math.Floor(point.z / 4f), out Cell here) ||
        float.IsNaN(here.River.x))
      return false;

    // Four corners, bilinear across them, normalised over the ones that were
    // there - so the calm at the end of a reach takes over smoothly instead of
    // ending at a square edge.
    float gx = point.x / 4f - .5f, gz = point.z / 4f - .5f;
    // The half-cell shift puts cell centres on whole grid numbers, so cx,cz is the lower corner of
    // the four surrounding centres and fx,fz is the position between them. For x = 10, gx = 2.0,
    // so cx = 2 and fx = 0, and all the x weight falls on cell 2, whose centre is at 10.
    var cx = (int)Math.Floor(gx);
    var cz = (int)Math.Floor(gz);
    float fx = gx - cx, fz = gz - cz;

    float open = 0, wind = 0, size = 0, melt = 0, depth = 0, estuary = 0, w = 0;
    // Every channel blends with the same weights, so each kind of water keeps
    // its own share.
    Vector2 sum = Vector2.zero, sea = Vector2.zero, bank = Vector2.zero;
    for (var dx = 0; dx <= 1; dx++)
      for (var dz = 0; dz <= 1; dz++)
        if (CellAt(f, cx + dz, cz + dx, out Cell c) && !float.IsNaN(c.River.x))
        {
          // dz pairs with fx and dx with fz, matching CellAt(cx + dz, cz + dx). For fx = .25 and
          // fz = .5 the four weights are .375, .375, .125 and .125, which sum to 1.
          float ww = (dz == 0 ? 1 - fx : fx) * (dx == 0 ? 1 - fz : fz);
          sum += c.River * ww;
          sea += c.Sea * ww;
          bank += c.Bank * ww;
          open += c.Open * ww;
          wind += c.Wind * ww;
          size += c.Size * ww;
          melt += c.Melt * ww;
          depth += c.Depth * ww;
          estuary += c.Estuary * ww;
          w += ww;
        }
    // Dividing by w renormalises over the wet corners only. If a dry corner held .25 of the
    // weight, the other three are scaled up by 1/.75.
    if (w > 0)
    {
      sum /= w;
      sea /= w;
      bank /= w;
      open /= w;
      wind /= w;
      size /= w;
      melt /= w;
      depth /= w;
      estuary /= w;
    }
    else
    {
      // Reached when no wet corner carries any weight. The cell under the point was already
      // checked as wet, so its values are used unblended.
      sum = here.River;
      sea = here.Sea;
      bank = here.Bank;
      open = here.Open;
      wind = here.Wind;
      size = here.Size;
      melt = here.Melt;
      depth = here.Depth;
      estuary = here.Estuary;
    }

    OceanCurrents? sea0 = f.Sea;
    // The tide phase at the point. With a solved sea it is the sine of the tide angle less the
    // sea's local lag; without one it is TidePhase as it stands.
    float hump = sea0 != null ? Mathf.Sin(TideAngle - sea0.Lag(point.x, point.z)) : TidePhase;
    float stage = Stage.For(size, melt);
    Vector2 v = sum * (Speed.Value * stage);

    Vector2 input = Inflows.At(point.x, point.z) * Stage.Factor;

    Vector2 seam = SeamAt(f, here.Line, point.x, point.z);
    var system = Vector2.zero;
    if (WaterNet.Any)
    {
      // The network first scales the flow by its line factor. Then, when Up reports demand, the
      // flow shrinks by mine / (mine + asked), with mine floored at .3. For example, mine = 1 and
      // asked = 1 halves the flow.
      v *= WaterNet.FlowFactor(here.Line);
      float asked = WaterNet.Up(point.x, point.z);
      float mine = depth + RiverLevels.Here(point.x, point.z);
      if (asked > 0) v *= Math.Max(mine, .3f) / (Math.Max(mine, .3f) + asked);
      system = WaterNet.Jet(point.x, point.z);
    }

    // The chute is computed from v after the network scaling, so a throttled channel gets a
    // smaller chute.
    Vector2 chute = ChuteAt(point, v);

    // Everything summed here is what the MaxSpeed cap applies to. Sea, tide and later terms are
    // added after the cap.
    Vector2 through = v + chute + input + seam + system;

    if (parts != null)
    {
      parts.Cell(depth, open, size, melt, estuary, hump, stage, here.Line);
      parts.Add(Breakdown.Part.River, v);
      parts.Add(Breakdown.Part.Chute, chute);
      parts.Add(Breakdown.Part.DamOut, system);
      parts.Add(Breakdown.Part.Inflows, input);
      parts.Add(Breakdown.Part.Seams, seam);
    }

    // In an estuary the rising tide pushes back up the river's own line; in the
    // open it runs the sea's way, fading out where the estuary takes over.
    Vector2 along = here.Line >= 0 && here.Line < f.Points.Length
      ? new Vector2(f.Points[here.Line].DX, f.Points[here.Line].DZ)
      : sum;
    Vector2 tide = sea0 != null && Tides.Value > 0 ? sea0.TideAt(point.x, point.z) : Vector2.zero;
    // NorthIce is only queried when an estuary or a tide can use it; otherwise the ice factor is
    // 1.
    float ice = estuary > 0 || tide.sqrMagnitude > 0 ? NorthIce.Stream(point.x, point.z) : 1f;
    // along is the river line's direction at the point, or the blended river flow when the cell's
    // line index is out of range. The estuary push reaches full strength at a depth of 1.5 (a
    // depth of .75 gives half). Because hump changes sign, the push works against the flow on one
    // half of the tide cycle and with it on the other.
    if (estuary > 0 && along.sqrMagnitude > 1e-6f)
    {
      var estuaryT = along.normalized * (Tides.Value * TideStrength * .6f * estuary * ice * hump * Mathf.Clamp01(depth / 1.5f));
      through -= estuaryT;
      parts?.Add(Breakdown.Part.Estuary, -estuaryT);
    }
    // The open tide needs a depth of 3 for full strength and fades out as estuary rises to 1. This
    // way the estuary push and the sea tide share the water instead of doubling up.
    Vector2 tideT = tide * (Tides.Value * TideStrength * ice * hump * Mathf.Clamp01(depth / 3f) * (1 - Mathf.Clamp01(estuary)));

    if (Boils.Value)
    {
      // Boils see the river speed before the cap and are added before it, so the cap also limits
      // them.
      Vector2 boil = Surface.Boils(point.x, point.z, depth, through.magnitude, Clock);
      through += boil;
      parts?.Add(Breakdown.Part.Boils, boil);
    }

    // The river is capped; the sea and the tide come on top of it.
    Vector2 capped = Vector2.ClampMagnitude(through, MaxSpeed.Value);
    current = capped + sea + tideT;
    if (parts != null)
    {
      // capped - through is zero or points against the flow; it records how much speed the cap
      // removed.
      parts.Add(Breakdown.Part.Cap, capped - through);
      parts.Add(Breakdown.Part.Sea, sea);
      parts.Add(Breakdown.Part.Tide, tideT);
    }

    if (Windrows.Value)
    {
      // The turn value from Windrows is not used here.
      Vector2 winds = Surface.Windrows(point.x, point.z, depth, open, out float turn);
      current += winds;
      parts?.Add(Breakdown.Part.Windrows, winds);
    }

    Vector2 before = current;
    // Slip runs after sea, tide and windrows are added, so a bank deflects all of them, not just
    // the river.
    current = Slip(current, bank);
    parts?.Add(Breakdown.Part.Slip, current - before);

    Vector2 dip = Sinks.At(point.x, point.z) * Stage.Factor;
    if (dip.sqrMagnitude > 0)
    {
      before = current;
      // The limit is the larger of MaxSpeed and the current speed. A sink can lift a slow current
      // only up to MaxSpeed, and can turn a current already above MaxSpeed without raising its
      // speed. With MaxSpeed 3, a speed of 1 plus a dip of 4 in the same direction ends at 3.
      current = Vector2.ClampMagnitude(current + dip, Math.Max(MaxSpeed.Value, current.magnitude));
      parts?.Add(Breakdown.Part.Sinks, current - before);
    }

    Whirlpools? pools = f.Pools;
    if (pools != null)
    {
      before = current;
      // Apply receives the whole current so far and returns its replacement.
      current = pools.Apply(point.x, point.z, current, out _);
      parts?.Add(Breakdown.Part.Pools, current - before);
    }

    // Surf needs a solved sea, at least one of the rip or longshore settings above zero, and an
    // environment instance to supply wind direction and intensity.
    if (sea0 != null && (Rips.Value > 0 || Longshore.Value > 0))
    {
      if (EnvMan.instance != null)
      {
        Vector3 dir = EnvMan.instance.GetWindDir();
        Vector2 surf = sea0.SurfAt(point.x, point.z
          , new Vector2(dir.x, dir.z).normalized, EnvMan.instance.GetWindIntensity(), Clock
          , Rips.Value, Longshore.Value);
        current += surf;
        parts?.Add(Breakdown.Part.Surf, surf);
      }
    }

    // Wind drift only acts in cells with a positive wind share and only while Drift of the current
    // intensity is positive.
    if (wind > 0 && EnvMan.instance != null && Drift(EnvMan.instance.GetWindIntensity()) > 0)
    {
      Vector3 push = EnvMan.instance.GetWindDir() * (Drift(EnvMan.instance.GetWindIntensity()) * wind);
      var drift = new Vector2(push.x, push.z);
      current += drift;
      parts?.Add(Breakdown.Part.Wind, drift);
    }

    return true;
  }

  // Falling with the water makes it leave faster: blended in once the channel
  // is both moving and dropping, and never slower than it already is.
  static Vector2 ChuteAt(Vector3 point, Vector2 channel)
  {
    float speed = channel.magnitude;
    // calm is floored at .01 so that InverseLerp(calm, 2 * calm) always has a non-empty range.
    float calm = Math.Max(FlowFlecks.CalmSpeed.Value, .01f);
    float onset = .01f;
    if (Chutes.Value <= 0 || speed <= calm || !RiverLevels.Wanted)
      return Vector2.zero;
    Vector2 dir = channel / speed;
    float fall = RiverLevels.FallAlong(point.x, point.z, dir);
    if (fall <= onset) return Vector2.zero;
    // Both ramps are smoothstepped. The fall ramp runs from .01 to .03, and the speed ramp from
    // calm to twice calm.
    float blend = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(onset, .03f, fall)) *
      Mathf.SmoothStep(0, 1, Mathf.InverseLerp(calm, 2 * calm, speed));
    // The target is never below the current speed, and it reaches Speed.Value once the fall is
    // .03. A fall of .0225 gives a target of about .87 × Speed.Value.
    float target = Math.Max(speed, Speed.Value * Mathf.Sqrt(Math.Min(fall, .03f) / .03f));
    // Returns only the extra speed along the flow, times Chutes. With speed 1, Speed 2, fall .03
    // and a full blend, the target is 2 and the result is the flow direction times Chutes.
    return dir * ((Mathf.Lerp(speed, target, blend) - speed) * Chutes.Value);
  }

  // A bank is a ROCK, not a rail: it slides unless the current pushes INTO it.
  // The banks can only slow the water down, never add speed.
  static Vector2 Slip(Vector2 v, Vector2 bank)
  {
    // The bank vector points outward, and its length is the bank's strength. Below .001 there is
    // no bank.
    float m = bank.magnitude;
    if (m < .001f) return v;
    Vector2 outward = bank / m;
    // A current moving away from or along the bank (into ≤ 0) passes unchanged.
    float into = Vector2.Dot(v, outward);
    if (into <= 0) return v;
    m = Math.Min(m, 1);      // the same rock never denies more than all of it
    // Removes the share m of the component that pushes into the bank.
    Vector2 slipped = v - outward * (into * m);
    float before = v.magnitude, after = slipped.magnitude;
    if (after < 1e-6f) return slipped;
    // Rescales the slid current back toward its old speed, by at most 1 + m and never beyond
    // before. For v = (1,1), outward (1,0) and m = 1, slipped is (0,1), and it is returned as
    // (0,1.414), the same speed turned along the bank.
    return slipped * Math.Min(before / after, 1 + m); // a rock deflects, it does not speed up
  }

  // The swirling along the river's seams at a point, measured across the line
  // from the nearest point towards the next one downstream.
  static Vector2 SeamAt(Field f, int line, float x, float z)
  {
    if (!Seams.Value || line < 0) return Vector2.zero;
    Point[] points = f.Points;
    Point p = points[line];
    // Seams are kept per river. A river index past the table, or a null entry, means no seams.
    Seam[]? seams = p.River < f.Seams.Length ? f.Seams[p.River] : null;
    if (seams == null) return Vector2.zero;

    int next = NextLive(points, p);
    float ox = p.X, oz = p.Z, head = p.Head, ax = p.DX, az = p.DZ;
    if (next >= 0)
    {
      Point n = points[next];
      float sx = n.X - p.X, sz = n.Z - p.Z;
      float len2 = sx * sx + sz * sz;
      // t projects the point onto the segment from p to the next live point, clamped to 0..1. The
      // nearest spot ox,oz, the head and the direction are then interpolated at t.
      float t = len2 > 1e-6f ? Mathf.Clamp01(((x - p.X) * sx + (z - p.Z) * sz) / len2) : 0;
      ox += sx * t;
      oz += sz * t;
      head = Mathf.Lerp(p.Head, n.Head, t);
      Vector2 dir = new Vector2(Mathf.Lerp(p.DX, n.DX, t), Mathf.Lerp(p.DZ, n.DZ, t)).normalized;
      // When the two directions nearly cancel, the blend is too short to trust, and p's own
      // direction is kept.
      if (dir.sqrMagnitude > .5f)
      {
        ax = dir.x;
        az = dir.y;
      }
    }

    // The signed distance of the point from the line along (-az, ax), the flow direction turned a
    // quarter turn.
    float across = (x - ox) * -az + (z - oz) * ax;
    Vector2 total = Vector2.zero;
    float clock = Clock;
    foreach (Seam s in seams)
    {
      float down = s.Head - head;
      // A seam acts only where the local head is between 0 and Length below the seam's Head.
      if (down < 0 || down > s.Length) continue;
      // The seam widens by .1 for each unit down. Beyond |u| = 3 the bell e^-u² is below e^-9, so
      // the seam is skipped.
      float width = 1.5f + .1f * down;
      float u = (across - s.Offset) / width;
      if (u * u > 9) continue;
      float fade = 1 - down / s.Length;
      float bell = Mathf.Exp(-u * u);
      float shear = s.Shear * Speed.Value * fade;
      // The wavelength is six widths. As the clock advances, the phase pattern moves downstream at
      // .85 of the seam's speed times Speed.
      float k = 2 * Mathf.PI / (6 * width);
      float phase = k * (down - .85f * s.Speed * Speed.Value * clock);
      float alongPush = -.6f * shear * 2 * u * Mathf.Sin(phase) * bell;
      float acrossPush = -.6f * shear * width * k * Mathf.Cos(phase) * bell - .15f * shear * u * bell;
      // Turns the local (along, across) push into world x and z, using the line direction (ax,
      // az).
      total += new Vector2(ax * alongPush - az * acrossPush, az * alongPush + ax * acrossPush);
    }
    return total;
  }

  /// <summary>
  /// A single-cell lookup with no blending; 0 for a dry cell or a missing or unready field.
  /// </summary>
  internal static float OpenAt(Vector3 point) {
    Field? f = Live;
    return f != null && f.Ready && CellAt(f, (int)Math.Floor(point.x / 4f)
      , (int)Math.Floor(point.z / 4f), out Cell c) && !float.IsNaN(c.River.x)
      ? c.Open : 0;
  }

  // What the open sea is doing right now.
  internal static OceanCurrents? SeaNow => Live?.Sea;

  // The whirlpools the sea is on right now.
  internal static Whirlpools? PoolsNow => Live?.Pools;

  /// <summary>
  /// Unlike the tide in Look, this has no hump, depth or estuary scaling, and needs no Ready flag.
  /// </summary>
  internal static Vector2 TideAt(Vector3 point)
  {
    Field? f = Live;
    if (f == null || f.Sea == null) return Vector2.zero;
    return f.Sea.TideAt(point.x, point.z) * (Tides.Value * NorthIce.Stream(point.x, point.z));
  }

  internal static object? Token => Live;

  internal static bool Ready => Live?.Ready ?? false;

  /// <summary>
  /// When there is no field, the current Settings() string is returned instead of the field's
  /// stored one.
  /// </summary>
  internal static string Baked => Live?.Settings ?? Settings();

  // How the field is doing: not a prediction; the state.
  internal static string FieldState()
  {
    Field? f = Live;
    if (f == null) return "no field (not in a world, or its rivers aren't read yet)";
    // Tiles may hold null entries. f.Tiles.Count counts them, while own counts only the built
    // ones.
    int own = f.Tiles.Values.Count(t => t != null);
    string sea = f.Sea != null ? $"solved, {f.Pools?.Count ?? 0} whirlpools"
      : f.SeaDone ? "not solved (not wanted, or it failed)"
      : "being solved";
    return FormattableString.Invariant($"{(f.Ready ? "ready" : "tracing the rivers")}, {f.Points?.Length ?? 0} river points; {f.Tiles.Count} tiles kept ({own} built), {f.Queue.Count} waiting to be built, {f.Windows.Count} solved windows kept; the sea {sea}");
  }

  // Wind drift on the surface, rising quadratically with the storm's intensity.
  internal static float Drift(float intensity) =>
    Math.Max(0, WindDrift.Value) * intensity +
    Math.Max(0, StormDrift.Value) * intensity * intensity;

  // The slope of the solved head at a window cell, from whichever wet
  // neighbours it has on each axis.
  static float HeadSlope(Window w, int col, int row)
  {
    // Window cells are stored row by row, WindowCells per row.
    int c = row * WindowCells + col;
    float Along(int back, int ahead, bool okBack, bool okAhead)
    {
      bool wetBack = okBack && w.Depth[back] > .05f;
      bool wetAhead = okAhead && w.Depth[ahead] > .05f;
      // A cell counts as wet above a depth of .05. With both neighbours wet, the difference spans
      // two 4-unit cells (8 units); with one, it is one-sided over 4. With neither, the slope is
      // 0.
      if (wetBack && wetAhead) return (w.Phi[ahead] - w.Phi[back]) / 8f;
      if (wetAhead) return (w.Phi[ahead] - w.Phi[c]) / 4f;
      if (wetBack) return (w.Phi[c] - w.Phi[back]) / 4f;
      return 0;
    }
    float sx = Along(c - 1, c + 1, col > 0, col < WindowCells - 1);
    float sz = Along(c - WindowCells, c + WindowCells, row > 0, row < WindowCells - 1);
    return Mathf.Sqrt(sx * sx + sz * sz);
  }

  // Wet cells within a radius, and how many of them are cliffs.
  internal static (int, int) HeadCliffs(Vector3 at, float radius)
  {
    Field? f = Live;
    if (f == null || !f.Ready) return (0, 0);
    int cells = 0, cliffs = 0;
    // The radius is rounded up to whole cells and tested as a disc in cell units. A radius of 10
    // gives r = 3 and keeps the cells with dx² + dz² ≤ 9.
    int r = (int)Math.Ceiling(radius / 4f);
    int cx = (int)Math.Floor(at.x / 4f);
    int cz = (int)Math.Floor(at.z / 4f);
    for (int dz = -r; dz <= r; dz++)
      for (int dx = -r; dx <= r; dx++)
        if (dx * dx + dz * dz <= r * r && CellAt(f, cx + dx, cz + dz, out Cell c) && !float.IsNaN(c.River.x))
        {
          cells++;
          if (c.Cliff) cliffs++;
        }
    return (cells, cliffs);
  }

  // The way down from the nearest point below a height, always to the lower
  // of the next point and a branch joining here. The line's own next point is taken even in water
  // another river holds, so the way goes on past a join.
  internal static bool Downstream(float x, float z, float reach, float below, int max, List<Vector3> into)
  {
    Field? f = Live;
    if (f == null || !f.Ready || f.Points == null) return false;
    Point[] points = f.Points;
    // The start is the nearest point whose head is below the given height.
    int i = Nearest(f, x, z, reach, k => points[k].Head < below, true).Item2;
    if (i < 0) return false;
    while (i >= 0 && into.Count < max)
    {
      into.Add(new Vector3(points[i].X, points[i].Head, points[i].Z));
      int next = points[i].Next;
      // A branch is the unshadowed point stored just after i whose Next is i, that is, a line
      // joining here.
      int branch = i + 1 < points.Length && points[i + 1].Next == i && !points[i + 1].Shadowed ? i + 1 : -1;
      int lowest = -1;
      float head = points[i].Head;
      // Only a strictly lower point is taken. The walk ends when neither candidate is lower, or
      // when into holds max entries. into is appended to, not cleared.
      if (next >= 0 && points[next].Head < head)
      {
        lowest = next;
        head = points[next].Head;
      }
      if (branch >= 0 && points[branch].Head < head)
        lowest = branch;
      i = lowest;
    }
    return true;
  }

  internal static bool RiverAt(float x, float z, float reach, out int river, out float size, out float melt, out float flow)
  {
    river = -1;
    size = melt = flow = 0;
    Field? f = Live;
    if (f == null || !f.Ready || f.Points == null) return false;
    int i = Nearest(f, x, z, reach, null, false).Item2;
    if (i < 0) return false;
    Point p = f.Points[i];
    river = p.River;
    size = p.Scale;
    // Rivers with no melt entry get a melt of 0.
    melt = p.River < f.Melt.Length ? f.Melt[p.River] : 0;
    flow = p.Flow;
    return true;
  }

  internal static long Anchor(int river) => AnchorOf(Live, river);

  // A river's identity from the world's seed and where its source lies.
  static long AnchorOf(Field? f, int river)
  {
    if (f == null || !f.Ready || f.First == null || river < 0 || river >= f.Count.Length || f.Count[river] == 0)
      return 0;
    // A river's points run from its mouth at First to its source at First + Count - 1. Watershed
    // reads the mouth from First.
    Point source = f.Points[f.First[river] + f.Count[river] - 1];
    // Hashes the seed, then the source's 8-unit cell, then a fixed salt. Sources within the same
    // 8-unit cell give the same anchor. A missing river gives 0.
    return (long)Fnv(Fnv(Fnv(Fnv(OffsetBasis, (uint)f.Seed),
      (uint)(int)Math.Floor(source.X / 8f)), (uint)(int)Math.Floor(source.Z / 8f)), 21059u);
  }

  static int Down(Field f, int i)
  {
    int next = f.Points[i].Next;
    // At the end of its own line, a point continues into the river it joins, through Joins. Walks
    // stop when the index is negative.
    return next >= 0 ? next : f.Joins[f.Points[i].River];
  }

  internal static int PointCount
  {
    get
    {
      Field? f = Live;
      return f == null || !f.Ready || f.Points == null ? 0 : f.Points.Length;
    }
  }

  internal static float FlowOf(int point)
  {
    Field? f = Live;
    if (f == null || f.Points == null || point < 0 || point >= f.Points.Length) return 0;
    return f.Points[point].Flow;
  }

  internal static void Below(int point, List<int> into)
  {
    Field? f = Live;
    if (f == null || f.Points == null || f.Joins == null || point < 0 || point >= f.Points.Length) return;
    // The step count n is bounded by the number of points, so a cycle in Next or Joins cannot loop
    // forever. The start point is included, and into is not cleared.
    for (int i = point, n = 0; i >= 0 && n < f.Points.Length; i = Down(f, i), n++)
      into.Add(i);
  }

  internal static Front? FrontOf(int point) => MakeFront(Live, point);

  static Front? MakeFront(Field? f, int point)
  {
    if (f == null || f.Points == null || f.Joins == null || point < 0 || point >= f.Points.Length) return null;
    var walk = new List<int>();
    for (int i = point, n = 0; i >= 0 && n < f.Points.Length; i = Down(f, i), n++)
      walk.Add(i);
    int count = walk.Count;
    int river = f.Points[point].River;
    int own = 0;
    float scale = RiverLevels.ScaleNow, speed = Speed.Value, max = MaxSpeed.Value;
    var xs = new float[count];
    var zs = new float[count];
    var speeds = new float[count];
    var depths = new float[count];
    var rises = new float[count];
    var scales = new float[count];
    var flows = new float[count];
    var melts = new float[count];
    var lakes = new bool[count];
    for (int t = 0; t < count; t++)
    {
      Point p = f.Points[walk[t]];
      xs[t] = p.X;
      zs[t] = p.Z;
      speeds[t] = Math.Min(p.Speed * speed, max);
      rises[t] = Math.Max(0, p.Rise) * scale;
      // Depth is floored at .3 before the scaled rise is added.
      depths[t] = Math.Max(p.MeanDepth, .3f) + rises[t];
      scales[t] = p.Scale;
      flows[t] = p.Flow;
      melts[t] = f.Melt != null && p.River < f.Melt.Length ? f.Melt[p.River] : 0;
      lakes[t] = p.Lake;
      // own ends at the last walk index still in the starting river, counted only while every
      // earlier entry was in that river too.
      if (p.River == river && own == t - 1) own = t;
    }
    return Front.Make(walk.ToArray(), xs, zs, speeds, depths, rises, scales, flows, melts, lakes, own);
  }

  // From the nearest wet point downstream, for as long as the flow has grown
  // by less than q over what comes in from a little way upstream.
  internal static bool StreamWalk(float x, float z, float q, List<int> walk, List<float> flow, out float from)
  {
    walk.Clear();
    flow.Clear();
    from = 0;
    Field? f = Live;
    if (f == null || !f.Ready || f.Points == null || f.Joins == null) return false;
    Point[] points = f.Points;
    // The start is the nearest wet point within 64 units.
    int start = Nearest(f, x, z, 64f, k => !points[k].Dry, false).Item2;
    if (start < 0) return false;
    int up = start;
    // Climbs through the points that flow into the current one, about 64 units of path upstream,
    // to find the inflow flow from.
    for (float climbed = 0; climbed < 64 && up + 1 < points.Length && points[up + 1].Next == up; up++)
      climbed += new Vector2(points[up + 1].X - points[up].X, points[up + 1].Z - points[up].Z).magnitude;
    from = points[up].Flow;
    // Stops at the first point whose flow exceeds from by q or more. With from = 10 and q = 5, the
    // walk ends before a point with flow 15.
    for (int i = start, n = 0; i >= 0 && n < points.Length && points[i].Flow - from < q; n++)
    {
      walk.Add(i);
      flow.Add(points[i].Flow);
      i = Down(f, i);
    }
    return true;
  }

  internal static int PointNear(float x, float z, float reach)
  {
    Field? f = Live;
    return f != null && f.Ready && f.Points != null ? Nearest(f, x, z, reach, null, false).Item2 : -1;
  }

  internal static void PointsNear(float x, float z, float reach, List<(int, Vector2, int)> into)
  {
    Field? f = Live;
    if (f == null || !f.Ready || f.Points == null || f.Grid == null) return;
    Point[] points = f.Points;
    // Points are bucketed in 64-unit grid squares. The loops cover every square the reach square
    // touches, then filter by true distance.
    int x0 = (int)Math.Floor((x - reach) / 64f);
    int x1 = (int)Math.Floor((x + reach) / 64f);
    int z0 = (int)Math.Floor((z - reach) / 64f);
    int z1 = (int)Math.Floor((z + reach) / 64f);
    for (int gx = x0; gx <= x1; gx++)
      for (int gz = z0; gz <= z1; gz++)
      {
        if (!f.Grid.TryGetValue(Key(gx, gz), out List<int> bucket)) continue;
        foreach (int i in bucket)
        {
          Point p = points[i];
          if (!p.Shadowed && !p.Dry && (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z) <= reach * reach)
            into.Add((i, new Vector2(p.X, p.Z), NextLive(points, p)));
        }
      }
  }

  internal static int RiverOf(int point)
  {
    Field? f = Live;
    if (f == null || f.Points == null || point < 0 || point >= f.Points.Length) return -1;
    return f.Points[point].River;
  }

  internal static bool Downstream(int from, int point)
  {
    Field? f = Live;
    if (f == null || f.Points == null || f.Joins == null || from < 0 || point < 0 ||
        from >= f.Points.Length || point >= f.Points.Length)
      return false;
    // A point counts as downstream of itself.
    for (int i = from, n = 0; i >= 0 && n < f.Points.Length; i = Down(f, i), n++)
      if (i == point) return true;
    return false;
  }

  internal static void CutPoints(long anchor, float x, float z, out int above, out int below) =>
    CutPoints(anchor, x, z, out above, out below, out _);

  internal static void CutPoints(long anchor, float x, float z, out int above, out int below, out float along)
  {
    CutPointsOf(anchor, x, z, out above, out below);
    along = 0;
    Field? f = Live;
    if (above < 0 || below < 0 || f == null || f.Points == null) return;
    Point a = f.Points[above];
    Point b = f.Points[below];
    float dx = b.X - a.X, dz = b.Z - a.Z;
    float len2 = dx * dx + dz * dz;
    // along is the fraction of the way from above to below, found by projection and not clamped,
    // so it can fall below 0 or above 1.
    along = len2 > 1e-6f ? ((x - a.X) * dx + (z - a.Z) * dz) / len2 : 0;
  }

  internal static long TrunkAnchor(int trunk, Vector2 mouth)
  {
    long anchor = Anchor(trunk);
    if (anchor == 0) return 0;
    // Chains the trunk's anchor with the mouth's 8-unit cell and a second salt. A trunk with no
    // anchor gives 0.
    return (long)Fnv(Fnv(Fnv((ulong)anchor, (uint)(int)Math.Floor(mouth.x / 8f)),
      (uint)(int)Math.Floor(mouth.y / 8f)), 22356u);
  }

  static ulong Fnv(ulong hash, uint value)
  {
    // Folds value in one byte at a time, lowest first. Each byte is XORed in and then multiplied
    // by the 64-bit FNV prime, as in FNV-1a.
    for (int i = 0; i < 4; i++)
    {
      hash ^= value >> 8 * i & 255u;
      hash *= 1099511628211ul;
    }
    return hash;
  }

  internal static bool Source(int river, out Vector2 source)
  {
    source = default;
    Field? f = Live;
    if (f == null || !f.Ready || f.First == null || river < 0 || river >= f.Count.Length || f.Count[river] == 0)
      return false;
    Point p = f.Points[f.First[river] + f.Count[river] - 1];
    source = new Vector2(p.X, p.Z);
    return true;
  }

  internal static bool Watershed(int river, out int trunk, out Vector2 mouth, out bool sea)
  {
    trunk = river;
    mouth = default;
    sea = false;
    Field? f = Live;
    if (f == null || !f.Ready || f.Parent == null || river < 0 || river >= f.Parent.Length) return false;
    // Follows Parent to the top river, bounded by the table length. trunk is left set even when
    // the method then returns false.
    for (int n = 0; n < f.Parent.Length && f.Parent[trunk] >= 0; n++)
      trunk = f.Parent[trunk];
    if (f.Count[trunk] == 0) return false;
    Point p = f.Points[f.First[trunk]];
    mouth = new Vector2(p.X, p.Z);
    sea = p.Seaward;
    return true;
  }

  internal static float FlowNear(float x, float z, float reach)
  {
    Field? f = Live;
    if (f == null || !f.Ready || f.Points == null) return 0;
    int i = Nearest(f, x, z, reach, null, false).Item2;
    return i < 0 ? 0 : f.Points[i].Flow;
  }

  internal static float RiverStageNear(float x, float z, float reach)
  {
    Field? f = Live;
    if (f == null || !f.Ready || f.Points == null) return -1;
    int i = Nearest(f, x, z, reach, null, false).Item2;
    if (i < 0) return -1;
    // Returns -1 with no river near, and 0 while the stage is frozen.
    if (Stage.Frozen) return 0;
    Point p = f.Points[i];
    return Stage.For(p.Scale, p.River < f.Melt.Length ? f.Melt[p.River] : 0);
  }

  // How big the nearest river is right now, from a creek (0) to a great river (1).
  internal static float RiverSize(float x, float z, float reach)
  {
    Field? f = Live;
    if (f == null || !f.Ready || f.Points == null) return -1;
    int i = Nearest(f, x, z, reach, null, false).Item2;
    if (i < 0 || f.Points[i].Flow <= 0) return -1;
    Point p = f.Points[i];
    float stage = Stage.For(p.Scale, p.River < f.Melt.Length ? f.Melt[p.River] : 0);
    // A log scale between FlowCreek and FlowGreat, with the stage floored at .1. With FlowCreek 1,
    // FlowGreat 100, flow 10 and stage 1, the result is .5.
    return Mathf.Clamp01(Mathf.Log(p.Flow * Math.Max(stage, .1f) / f.FlowCreek) / Mathf.Log(f.FlowGreat / f.FlowCreek));
  }

  internal static bool RiverNear(float x, float z, float reach, out Vector2 downstream, out float speed)
  {
    downstream = Vector2.zero;
    speed = 0;
    Field? f = Live;
    if (f == null || !f.Ready || !Enabled.Value || f.Points == null) return false;
    var (_, i, t) = Nearest(f, x, z, reach, null, false);
    if (i < 0) return false;
    Point p = f.Points[i];
    int next = NextLive(f.Points, p);
    Point n = next >= 0 ? f.Points[next] : p;
    // The direction is blended toward the next live point by t. If the blend cancels out, p's own
    // direction is used.
    downstream = new Vector2(Mathf.Lerp(p.DX, n.DX, t), Mathf.Lerp(p.DZ, n.DZ, t)).normalized;
    if (downstream.sqrMagnitude < .5f)
      downstream = new Vector2(p.DX, p.DZ);
    float melt = p.River < f.Melt.Length ? f.Melt[p.River] : 0;
    // The speed is 0 while frozen. Otherwise it is the blended point speed × Speed × stage, capped
    // at MaxSpeed.
    speed = Stage.Frozen ? 0 : Math.Min(Mathf.Lerp(p.Speed, n.Speed, t) * Speed.Value *
      Stage.For(Mathf.Lerp(p.Scale, n.Scale, t), melt), MaxSpeed.Value);
    return true;
  }

  // Like RiverNear, but only over the river itself: within its width and a margin.
  internal static bool RiverOver(float x, float z, float reach, out Vector2 downstream, out float speed)
  {
    downstream = Vector2.zero;
    speed = 0;
    Field? f = Live;
    if (f == null || !f.Ready || !Enabled.Value || f.Points == null) return false;
    var (distance, i, t) = Nearest(f, x, z, reach, null, false);
    if (i < 0) return false;
    Point p = f.Points[i];
    int next = NextLive(f.Points, p);
    Point n = next >= 0 ? f.Points[next] : p;
    // The point's Scale, blended by t, serves as the width here, with 15 units of margin.
    // RiverNear then repeats the nearest-point search to fill the outputs.
    return distance <= Mathf.Lerp(p.Scale, n.Scale, t) + 15f && RiverNear(x, z, reach, out downstream, out speed);
  }
}
