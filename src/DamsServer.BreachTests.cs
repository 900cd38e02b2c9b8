/*
 * Builds small synthetic rasters of ground, water and wall tops, runs them through the dam-finding
 * and breach code, and returns true only when the results land within set tolerances. Each test
 * returns a readable summary through its out string. Each test body runs inside Isolated. WallAt
 * builds the shared straight-channel scene for the angle and widening tests. The breach tests
 * register their sites in the shared sites list so Check can judge them. AngleBreachTest clears
 * that list before each scene it builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace Dalvavo
{
  internal static partial class DamsServer
  {
    internal static bool FirstLookTest(out string said)
    {
      // Out parameters cannot be captured by a C# lambda, so the summary is built in this local
      // and copied to said after Isolated returns.
      string words = "";
      bool ok = Isolated(() =>
      {
        // The grid is 100 by 56 cells from (-10, -14); Datum sits 0.32 above the river level, and
        // Shut takes the higher of ground and FirstTop, so cells without a top keep their ground.
        var grid = new Cofferdams.Raster { X0 = -10f, Z0 = -14f, W = 100, H = 56 };
        int w = grid.W;
        int h = grid.H;
        int n = w * h;
        grid.Datum = new float[n];
        grid.Ground = new float[n];
        grid.Made = new float[n];
        grid.River = new float[n];
        grid.Shut = new float[n];
        for (int i = 0; i < n; i++)
        {
          grid.Datum[i] = 31.09f;
          grid.River[i] = 30.77f;
          grid.Ground[i] = grid.Made[i] = FirstGround(CellX(grid, i), CellZ(grid, i));
          grid.Shut[i] = Math.Max(grid.Ground[i], FirstTop(CellX(grid, i), CellZ(grid, i)));
        }
        var lines = new List<List<Step>> { LineAcross(grid, 0.25f) };
        var water = WatersOf(grid);
        // A single line across the grid is cut wherever it crosses water; the scene needs exactly
        // two cuts, neither a natural bar nor an already known one (Item8).
        var cuts = Cuts(lines, i => CutAt(grid, i), water.Body, water.Barrier, water.Natural, Claimed(grid), Edges(water.Body, water.Bodies, w, h));
        int natural = cuts.Count(c => NaturalBar(water, c));
        int known = cuts.Count(c => c.Item8);
        if (cuts.Count != 2 || natural > 0 || known > 0)
        {
          words = FormattableString.Invariant($"the walk: {cuts.Count} cuts, {natural} a natural bar, {known} known (2, 0, 0 wanted)");
          return false;
        }
        // The out flag tells whether a fence was found above each new wall; the final check wants
        // dam A open above and dam B fenced.
        Dams.Dam damA = DamAcross(grid, water, 1, cuts[0], out bool fencedA);
        Dams.Dam damB = DamAcross(grid, water, 2, cuts[1], out bool fencedB);
        if (damA == null || damB == null)
        {
          words = "a cut with no wall across it";
          return false;
        }
        // Each pool must reach exactly one of the probes at 0, 20 and 36: dam A only the first and
        // dam B only the second.
        bool poolA = PoolReaches(damA, 0f) && !PoolReaches(damA, 20f) && !PoolReaches(damA, 36f);
        bool poolB = PoolReaches(damB, 20f) && !PoolReaches(damB, 0f) && !PoolReaches(damB, 36f);
        // This second raster shares the Ground, Made and River arrays with the grid and uses its
        // Shut as Top, so it sees the same terrain with its own need levels.
        var home = new Cofferdams.Raster
        {
          X0 = grid.X0, Z0 = grid.Z0, W = w, H = h, Ground = grid.Ground, Made = grid.Made, River = grid.River, Top = grid.Shut,
          Need = new float[n], Usual = new float[n], Low = new float[n], Blocked = new bool[n], Covered = new bool[n], Open = new bool[n]
        };
        for (int i = 0; i < n; i++)
        {
          home.Usual[i] = 30.77f;
          home.Need[i] = 30.87f;
          // A cell counts as covered where FirstTop is finite; Blocked marks tops at or above the
          // 30.87 need, and Open marks ground below it.
          home.Covered[i] = !float.IsNegativeInfinity(FirstTop(CellX(grid, i), CellZ(grid, i)));
          home.Low[i] = home.Covered[i] ? home.Ground[i] : float.PositiveInfinity;
          home.Blocked[i] = home.Top[i] >= home.Need[i];
          home.Open[i] = home.Ground[i] < home.Need[i];
        }
        var rings = new List<(Cofferdams.Enclosure, Cofferdams.Raster)>();
        Cofferdams.Enclose(home, rings);
        // Anything other than a single ring leaves ring null, so both pool checks fail and the
        // summary reports how many were found.
        Cofferdams.Enclosure ring = rings.Count == 1 ? rings[0].Item1 : null;
        bool holdsB = ring != null && Cofferdams.HoldsPool(ring, damB);
        bool holdsA = ring != null && Cofferdams.HoldsPool(ring, damA);
        // Dam B's pool must come out Taken by the ring and dam A's must stay Own.
        Owned ownerB = Owner(-1, holdsB ? ring : null, damB.Pool);
        Owned ownerA = Owner(-1, holdsA ? ring : null, damA.Pool);
        words = FormattableString.Invariant($"the walk: 2 cuts, neither a natural bar, both new walls; dam A: its crest {CrestText(damA.CrestLow)}, {(fencedA ? "FENCED" : "open above")}, its pool above its wall: {poolA}; ")
          + FormattableString.Invariant($"dam B: its crest {CrestText(damB.CrestLow)}, {(fencedB ? "fenced" : "NOT FENCED")}, its pool between the walls: {poolB}; ")
          + (ring == null
            ? FormattableString.Invariant($"the ring: NONE ({rings.Count} found)")
            : FormattableString.Invariant($"the ring between them: {ring.Area:0} m², dam B's pool ({ownerB}), dam A's its own ({ownerA})"));
        // Crests are compared within 0.005 m: 34.1 for dam A and 33.09 for dam B.
        return !fencedA && fencedB && poolA && poolB && Math.Abs(damA.CrestLow - 34.1f) < 0.005f && Math.Abs(damB.CrestLow - 33.09f) < 0.005f
          && ring != null && ownerB == Owned.Taken && ownerA == Owned.Own;
      });
      said = words;
      return ok;
    }

    internal static bool RingBreachTest(out string said)
    {
      string words = "";
      bool ok = Isolated(() =>
      {
        // The height comes from ReconciledKept; cells on the ring get a top of at least 33.09, and
        // all other cells keep their ground.
        var grid = new Cofferdams.Raster { X0 = -10f, Z0 = -16f, W = 100, H = ReconciledKept };
        int w = grid.W;
        int h = grid.H;
        int n = w * h;
        grid.Datum = new float[n];
        grid.Ground = new float[n];
        grid.Made = new float[n];
        grid.Shut = new float[n];
        for (int i = 0; i < n; i++)
        {
          grid.Datum[i] = 31.09f;
          grid.Ground[i] = grid.Made[i] = RingGround(CellX(grid, i), CellZ(grid, i));
          grid.Shut[i] = OnRing(CellX(grid, i), CellZ(grid, i)) ? Math.Max(33.09f, grid.Ground[i]) : grid.Ground[i];
        }
        var lines = new List<List<Step>> { LineAcross(grid, 0.25f) };
        var water = WatersOf(grid);
        var cuts = Cuts(lines, i => CutAt(grid, i), water.Body, water.Barrier, water.Natural, Claimed(grid), Edges(water.Body, water.Bodies, w, h));
        if (cuts.Count != 2 || cuts.Any(c => NaturalBar(water, c)))
        {
          words = FormattableString.Invariant($"the walk: {cuts.Count} cuts (2 wanted, neither a natural bar)");
          return false;
        }
        // Judged returns a tuple whose first item is the site, or null when no wall stands across
        // the cut.
        Site first = Judged(grid, water, 1, cuts[0], null).Item1;
        Site second = Judged(grid, water, 2, cuts[1], null).Item1;
        if (first == null || second == null)
        {
          words = "a cut with no wall across it";
          return false;
        }
        foreach (Site s in new[] { first, second })
        {
          // Both dams are given a downstream direction of +x before joining the shared sites list
          // that Check works on.
          s.Dam.DownX = 1f;
          s.Dam.DownZ = 0f;
          sites.Add(s);
        }
        // Only the wall cell counts are compared, so both dams must cover the same number of wall
        // cells.
        bool sameWalls = WallCells(first.Dam.Wall) == WallCells(second.Dam.Wall);
        for (int i = 0; i < n; i++)
        {
          if (RingUpstream(CellX(grid, i), CellZ(grid, i)))
          {
            float z = CellZ(grid, i);
            // && binds tighter than ||, so two bands of the ring's upstream side are cut to
            // ground: |z| < 3 and 6 <= z < 9.
            if (Math.Abs(z) < 3f || z >= 6f && z < 9f)
              grid.Shut[i] = grid.Ground[i];
          }
        }
        Dams.Dam dam2 = second.Dam;
        var faces = new List<int>();
        var tops = new float[dam2.BW * dam2.BH];
        for (int u = 0; u < tops.Length; u++)
        {
          // Each box cell u sits in column u % BW and row u / BW; its centre is sampled at (col +
          // 0.5) and (row + 0.5) times 0.5 m from the box origin.
          int cell = grid.CellAt(dam2.BX0 + (u % dam2.BW + 0.5f) * 0.5f, dam2.BZ0 + (u / dam2.BW + 0.5f) * 0.5f);
          tops[u] = grid.Shut[cell];
          // A wall face cell counts as opened only when its sampled top sits more than 0.05 m
          // below the stamped top.
          if (dam2.Wall[u] && dam2.Face[u] && tops[u] < second.Stamp[u] - 0.05f)
            faces.Add(u);
        }
        // Minimax runs over the sampled tops from the cells RingSeed picks; RingLevel then reads
        // off a level for each opened face cell, and those levels become the openings' sills.
        var round = Barrier.Minimax(dam2.BW, dam2.BH, tops, Enumerable.Range(0, tops.Length).Where(u => RingSeed(dam2, u)), null);
        Openings openings = Openings.Of(dam2, faces, faces.Select(u => RingLevel(round, u)).ToArray(), faces.Select(u => float.PositiveInfinity).ToArray(), second.Stamp, -1, null);
        // Both sites are judged at time 0 against the knocked-out grid; Whole, Gap and Sill are
        // read afterwards.
        Check(first, grid, 0d);
        Check(second, grid, 0d);
        Dams.Dam one = first.Dam;
        Dams.Dam two = second.Dam;
        words = FormattableString.Invariant($"a ring across the river, both dams' wall ({WallCells(one.Wall)} and {WallCells(two.Wall)} cells), its upstream side knocked out: ")
          + (one.Whole ? "dam 1 WHOLE" : FormattableString.Invariant($"dam 1 breached, a {one.Gap:0.0} m gap at ({one.GapX:0.0}, {one.GapZ:0.0}), its sill {SillText(one.Sill)}"))
          + "; "
          + (two.Whole ? "dam 2 whole" : FormattableString.Invariant($"dam 2 BREACHED, a {two.Gap:0.0} m gap at ({two.GapX:0.0}, {two.GapZ:0.0}), its sill {SillText(two.Sill)}"))
          + FormattableString.Invariant($" (x50b: dam 2 breached too, a {openings.Gap * 0.5f:0.0} m gap at ({openings.X:0.0}, {openings.Z:0.0}) in dam 1's side, its sill {SillText(openings.Sill)}: its water below come round beside the corner into dam 1's pond)");
        // Dam 1 must be breached to the 27.5 bed, with its gap centre between x = 10 and 11. Dam 2
        // must stay whole, while its own openings show a gap with a sill near 30.
        return sameWalls && !one.Whole && Math.Abs(one.Sill - 27.5f) < TailMoved && one.GapX > 10f && one.GapX < 11f
          && two.Whole && openings.Gap > 0 && Math.Abs(openings.Sill - 30f) < TailMoved;
      });
      said = words;
      return ok;
    }

    /// <summary>
    /// Builds a channel crossed by a 1 m wall turned by angle degrees, with its top at top, and
    /// registers the wall's site when exactly one cut crosses it.
    /// </summary>
    private static (Cofferdams.Raster, Site, Func<int, (float, float)>) WallAt(float angle, float top)
    {
      var grid = new Cofferdams.Raster { X0 = -10f, Z0 = -16f, W = 100, H = ReconciledKept };
      int w = grid.W;
      int h = grid.H;
      int n = w * h;
      // 0.017453292 is pi/180, so the angle becomes radians; (sin, cos) gives the turned direction
      // used by AcrossChannel and WallFrame.
      float rad = angle * 0.017453292f;
      float ax = Mathf.Sin(rad);
      float az = Mathf.Cos(rad);
      grid.Datum = new float[n];
      grid.Ground = new float[n];
      grid.Made = new float[n];
      grid.Shut = new float[n];
      grid.Roof = new float[n];
      grid.RoofTop = new float[n];
      Func<int, (float, float)> on = i => WallFrame(grid, ax, az, i);
      for (int i = 0; i < n; i++)
      {
        float across = Math.Abs(AcrossChannel(grid, ax, az, i));
        grid.Datum[i] = 31.05f;
        // The bed is 27.5 within 5 m of the channel line; past that the bank starts at 31.5 and
        // climbs 1 m per metre, so 7 m out it stands at 33.5.
        grid.Ground[i] = grid.Made[i] = across < 5f ? 27.5f : 31.5f + (across - 5f);
        // The wall covers cells within 0.5 m of the wall line in the frame's second item, out to
        // 12 m across; it never lowers ground that stands higher than top.
        grid.Shut[i] = Math.Abs(on(i).Item2) < 0.5f && across < 12f ? Math.Max(top, grid.Ground[i]) : grid.Ground[i];
        // Roof and RoofTop start at infinity, so no cell is roofed until a test sets one.
        grid.Roof[i] = grid.RoofTop[i] = float.PositiveInfinity;
      }
      var water = WatersOf(grid);
      var cuts = Cuts(new List<List<Step>> { LineAcross(grid, 0.25f) }, i => CutAt(grid, i), water.Body, water.Barrier, water.Natural, Claimed(grid), Edges(water.Body, water.Bodies, w, h));
      Site site = cuts.Count == 1 ? Judged(grid, water, 1, cuts[0], null).Item1 : null;
      if (site != null)
      {
        site.Dam.DownX = 1f;
        site.Dam.DownZ = 0f;
        sites.Add(site);
      }
      // The site is null when the line finds other than one cut; callers check for that before
      // using it.
      return (grid, site, on);
    }

    internal static bool AngleBreachTest(out string said)
    {
      string words = "";
      bool ok = Isolated(() =>
      {
        var records = new List<(float, float, float, float)>();
        foreach (float angle in new float[] { 0f, 30f, 45f })
        {
          // sites is shared, so each angle starts it empty and only the wall just built is judged.
          sites.Clear();
          var (grid, site, on) = WallAt(angle, 34f);
          if (site == null)
          {
            words = FormattableString.Invariant($"the wall at {angle:0} degrees: no cut through it");
            return false;
          }
          for (int i = 0; i < grid.Shut.Length; i++)
          {
            // A 6 m stretch of wall, |along| < 3, is cut back to ground, giving a breach down to
            // the 27.5 bed.
            if (grid.Shut[i] > grid.Ground[i] && Math.Abs(on(i).Item1) < 3f && Math.Abs(on(i).Item2) < 0.5f)
              grid.Shut[i] = grid.Ground[i];
          }
          Check(site, grid, 0d);
          Dams.Dam dam = site.Dam;
          float flow;
          if (!dam.Whole)
          {
            var gap = new Element { Kind = ElementKind.Gap, Sill = dam.Sill, Width = dam.Gap, Opening = 1f };
            // The gap's flow is taken with water 2 m above the sill upstream and 1 m below it
            // downstream; a whole dam records zero flow.
            flow = gap.Flow(dam.Sill + 2f, dam.Sill - 1f);
          }
          else
          {
            flow = 0f;
          }
          records.Add((angle, dam.Whole ? 0f : dam.Gap, dam.Sill, flow));
        }
        var ringBreaches = new List<(float, float)>();
        foreach (float angle in new float[] { 0f, 45f })
        {
          // The ring is a 100 by 100 mask holding a 24-unit square turned by the angle; the breach
          // is summed over outside cells that touch it on their four sides, on the side past -11
          // across and within 3 of its middle.
          var ring = new Cofferdams.Enclosure { W = 100, H = 100, Inside = new bool[10000] };
          float rad = angle * 0.017453292f;
          for (int t = 0; t < ring.Inside.Length; t++)
            ring.Inside[t] = Math.Abs(Turned(t % ring.W, t / ring.W, rad).Item1) < 12f && Math.Abs(Turned(t % ring.W, t / ring.W, rad).Item2) < 12f;
          float along = 0f;
          for (int z = 1; z < ring.H - 1; z++)
          {
            for (int x = 1; x < ring.W - 1; x++)
            {
              int i = z * ring.W + x;
              bool edge = !ring.Inside[i] && (ring.Inside[i - 1] || ring.Inside[i + 1] || ring.Inside[i - ring.W] || ring.Inside[i + ring.W]);
              var (across, side) = Turned(x, z, rad);
              if (edge && across < -11f && Math.Abs(side) < 3f)
                along += Cofferdams.AlongRing(ring, x, z);
            }
          }
          ringBreaches.Add((angle, along));
        }
        // The loop runs 0 degrees first, so records[0] is the square wall that the other angles
        // are measured against.
        float squareGap = records[0].Item2;
        float squareQ = records[0].Item4;
        words = FormattableString.Invariant($"{6f:0} m of a wall 1 m thick cut to the bed (27.50), the record's gap and its flow {2f:0} m over its sill: ")
          + string.Join("; ", records.Select(o => FormattableString.Invariant($"at {o.Item1:0} degrees {o.Item2:0.00} m, sill {o.Item3:0.00}, {o.Item4:0.0} m³/s ({o.Item4 / squareQ:0.00} of square's)")))
          + FormattableString.Invariant($"; a ring's breach along {6f:0} m of a side: ")
          + string.Join(", ", ringBreaches.Select(o => FormattableString.Invariant($"at {o.Item1:0} degrees {o.Item2:0.00} m")))
          + " (x50h: half a metre a broken face cell, a reached cell; at 45 degrees a cell a row, each 0.71 m of the wall)";
        // A turned wall may miss by half a cell over cos(angle): at 45 degrees about 0.71 m. Sills
        // must match 27.5, and flows must stay within 15% of the square's.
        return Math.Abs(squareGap - 6f) < TailMoved
          && records.All(o => Math.Abs(o.Item2 - 6f) <= 0.5f / Mathf.Cos(o.Item1 * 0.017453292f) + TailMoved && Math.Abs(o.Item3 - 27.5f) < TailMoved && Math.Abs(o.Item4 / squareQ - 1f) <= 0.15f)
          && Math.Abs(ringBreaches[0].Item2 - 6f) < TailMoved
          && Math.Abs(ringBreaches[1].Item2 - 6f) <= 0.5f * Mathf.Sqrt(2f) + TailMoved;
      });
      said = words;
      return ok;
    }

    internal static bool WidenedBreachTest(out string said)
    {
      string words = "";
      bool ok = Isolated(() =>
      {
        var (grid, site, on) = WallAt(45f, 37.1f);
        if (site == null)
        {
          words = "the wall: no cut through it";
          return false;
        }
        Dams.Dam dam = site.Dam;
        var looks = new List<string>();
        var gaps = new List<float>();
        // The cells near the wall are listed once and reused for all three stages below.
        var cells = Enumerable.Range(0, grid.Shut.Length).Where(i => NearWall(grid, on, i)).ToList();
        foreach (int i in cells)
        {
          if (InChannel(grid, i))
          {
            // In the channel the wall is given a hole: its solid top at 28, a roof from 30 up to
            // 37.1, so water passes beneath.
            grid.Shut[i] = 28f;
            grid.Roof[i] = 30f;
            grid.RoofTop[i] = 37.1f;
          }
        }
        // The first look must find no gap; the hole is read from HoleWidth instead, and it must
        // stay the same after the later stages.
        Look(grid, site, looks, gaps, "1, the hole");
        float hole = dam.HoleWidth;
        foreach (int i in cells)
        {
          // Only the part within 5 m along the wall is lowered: the roof over the channel to 35.1,
          // and the banks' wall to 35.1 or their ground.
          if (AlongWall(on, i) < 5f)
          {
            if (InChannel(grid, i))
              grid.RoofTop[i] = 35.1f;
            else
              grid.Shut[i] = Math.Max(35.1f, grid.Ground[i]);
          }
        }
        Look(grid, site, looks, gaps, "2, its courses off to 35.10 over the channel");
        foreach (int i in cells)
        {
          // Now every bank cell near the wall is lowered, so the 35.1 stretch spans the full width
          // between the banks.
          if (!InChannel(grid, i))
            grid.Shut[i] = Math.Max(35.1f, grid.Ground[i]);
        }
        Look(grid, site, looks, gaps, "3, and over its banks");
        // A channel 10 m across crossed at 45 degrees runs 10 root 2, about 14.1 m, along the
        // wall; the banks' stretch is about 24.3 m on the same scale.
        float channel = 10f * Mathf.Sqrt(2f);
        float banks = 17.199997f * Mathf.Sqrt(2f);
        float cell = 0.5f * Mathf.Sqrt(2f);
        words = string.Join("; ", looks) + FormattableString.Invariant($" (the stretch at 35.10 along the wall: the channel's {channel:0.0} m, with the banks' {banks:0.0} m; the hole 3.0 m)");
        // Gaps may be off by two cell diagonals, and the hole by one, of about 0.71 m each; the
        // final sill must sit at 35.1.
        return gaps.Count == 3 && gaps[0] == 0f && Math.Abs(hole - 3f) <= cell + TailMoved
          && Math.Abs(gaps[1] - channel) <= 2f * cell + TailMoved && Math.Abs(gaps[2] - banks) <= 2f * cell + TailMoved
          && Math.Abs(dam.HoleWidth - hole) < TailMoved && Math.Abs(dam.Sill - 35.1f) < TailMoved;
      });
      said = words;
      return ok;
    }

    internal static bool AngleCrestTest(out string said)
    {
      string words = "";
      bool ok = Isolated(() =>
      {
        var rows = new List<(float, float, float, float, float, float, float, bool)>();
        foreach (float angle in new float[] { 0f, 22.5f, 45f, 67.5f, 90f })
        {
          sites.Clear();
          var (dam, runs) = ChannelAt(angle, 34f);
          // The && short-circuits, so an empty RunLevel never reaches the index; the first run
          // must sit at exactly 34.
          if (dam == null || dam.RunLevel.Length == 0 || dam.RunLevel[0] != 34f)
          {
            words = FormattableString.Invariant($"the channel at {angle:0.#} degrees: {(dam == null ? "no dam across it" : FormattableString.Invariant($"its crest at {dam.CrestLow:0.00}"))}");
            return false;
          }
          float[] levels = runs.Select(r => r.Item1).ToArray();
          float[] widths = runs.Select(r => r.Item2).ToArray();
          // SequenceEqual compares exactly, so the dam's runs must match ChannelAt's runs bit for
          // bit, level, width, x and z.
          bool same = dam.RunLevel.SequenceEqual(levels) && dam.RunWidth.SequenceEqual(widths)
            && dam.RunX.SequenceEqual(runs.Select(r => r.Item3)) && dam.RunZ.SequenceEqual(runs.Select(r => r.Item4));
          // Each row holds the dam's first width, pond level and flow passed at 34.5 (0.5 m over
          // the crest), beside the same figures from ChannelAt's runs.
          rows.Add((angle, dam.RunWidth[0], PondLevel(dam.RunLevel, dam.RunWidth), PassedAt(dam.RunLevel, dam.RunWidth, 34.5f),
            widths[0], PondLevel(levels, widths), PassedAt(levels, widths, 34.5f), same));
        }
        var square = rows[0];
        words = FormattableString.Invariant($"a wall 1 m thick across a channel 15 m wide, its top {34f:0.00}, the channel turned on the map; its crest run at {34f:0.00}, where its pond stands with {26.9f:0.0} m³/s coming in and what passes {0.5f:0.0} m over its crest: ")
          + string.Join("; ", rows.Select(r => CrestLine(square, r)))
          + FormattableString.Invariant($"; square to the map the half-metre count bit for bit: {(rows[0].Item8 && rows[4].Item8 ? "yes" : "NO")} (x50i, half a metre a side: ")
          + string.Join("; ", rows.Skip(1).Take(3).Select(r => HalfMetreLine(square, r)))
          + ")";
        // The 0 and 90 degree rows must match exactly; every row must hold up against the square
        // one under HoldsAgainst.
        return rows[0].Item8 && rows[4].Item8 && rows.All(r => HoldsAgainst(square, r));
      });
      said = words;
      return ok;
    }
  }
}
