using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
  // ---------------------------------------------------------------------
  // The dam's own body, checked without a game.
  // ---------------------------------------------------------------------

  internal static partial class BodyTests
  {
    /// <summary>
    /// A straight dam face refitted as three in-line stretches with gaps between them. Across the
    /// gaps, half a metre past the face, the body must be drawn at every point at one height. The
    /// falls' top metre must also leave no more than 0.1 m of face uncovered.
    /// </summary>
    internal static string SplitCase(out bool ok)
    {
      TestDam t =
        MakeTestDam(1340f, -224.13f, 22.5f, ValleyLevel, 1f, 38.34f, 39.2f,
                    30.2f, DamBody.Weir(39.2f, 30.2f, 38.34f, ValleyLevel),
                    0f, 0f, null, null, 29.9f, 2f, 29.6f, float.NaN, 0f, false,
                    null, false);
      DamBody.Dam d = t.D;
      SheetMesh.Face f0 = DamBody.Fit(d, 39.2f, new SheetMesh.Ray(t.Ray),
                                      new SheetMesh.Height(
                                        (x, z) => DamBody.Bowl(BowlZ0, Math.Min(d.Seg.X0 - x,
                                                   Math.Max(x - d.Seg.X1, z - (d.Seg.Z0 + d.Seg.Z1) / 2f)))));
      SheetMesh.Stretch st = f0.Stretches.OrderByDescending(s => s.Length).FirstOrDefault();
      if (st == null) { ok = false; return "  FAIL  (ao) no face found"; }
      // a0 is where the longest stretch starts, measured along the dam from t.C. The three
      // stretches below are laid out in these same along-dam units.
      float a0 = Vector2.Dot(st.A - t.C, t.Along);
      // The longest stretch cut into slices, the chunks built at the pond's level and read back.
      var slices = new WallSlices { t = t, a0 = a0, st = st, s = d.Record, natural = (x, z) => float.NaN };
      SheetMesh.Stretch Stretch(float from, float to) => slices.Slice(from, to);
      // A zone's chunk off the record; `mid`, the dam's middle, is where the zones were gathered round.
      DamBody.Chunk GetChunk(BodyMesh.Record r, int zx, int zz, float mid)
      {
        slices.s = r;
        return slices.Chunk(DamBody.Key(zx, zz));
      }
      bool New(float x, float z, out float y) => slices.Water(x, z, out y);
      // One straight face run as three stretches laid in line, 0.4 m
      // and 1.0 m apart -- the body must cover the band and every
      // stretch's own lip.
      List<SheetMesh.Stretch> st3 = new List<SheetMesh.Stretch>
      {
        Stretch(a0, -4f),
        Stretch(-3.6f, 5f),
        Stretch(6f, a0 + st.Length),
      };
      SheetMesh.Close(st3);
      SheetMesh.Face face = new SheetMesh.Face
      {
        Stretches = st3.ToArray(), Cells = f0.Cells, Rays = f0.Rays,
        Hits = f0.Hits
      };
      List<SheetMesh.Pour> pours =
        DamBody.Pours(d, face, 39.2f,
          at => t.Solid(at.x, at.y),
          (at, dn, w) => 30.2f, out _, null);
      BodyMesh.WallLine line = BodyMesh.WallLine.Make(face, 39.2f, pours, null, null);
      slices.line = line;
      BodyMesh.Record rec = d.Record;
      // The chunks of every zone within reach of the record's cells.
      SortedSet<long> zones = new SortedSet<long>();
      // Record cells lie on a 4 m grid. Cells holding 255 carry no height and are skipped.
      for (int i = 0; i < rec.E.Length; i++)
      {
        if (rec.E[i] == 255) continue;
        float x = rec.X0 + 4f * (i % rec.W);
        float z = rec.Z0 + 4f * (i / rec.W);
        // A cell spans x to x + 4, so this reaches 8 m beyond it on either side.
        for (int Q = DamBody.ZoneOf(x - 8f); Q <= DamBody.ZoneOf(x + 12f); Q++)
          for (int R = DamBody.ZoneOf(z - 8f); R <= DamBody.ZoneOf(z + 12f); R++)
            zones.Add(DamBody.Key(Q, R));
      }
      List<DamBody.Chunk> chunks =
        zones.Select(k => GetChunk(rec, DamBody.Kx(k), DamBody.Kz(k), 1340f))
             .ToList();
      slices.chunks = chunks;
      List<BodyMesh.Piece> pieces =
        chunks.Select(c => c.Piece).Where(p => p != null).ToList();
      // Half a metre past the face along the gaps' stretch of wall the
      // body must be drawn at every point, and flat.
      float cmin = float.MaxValue, cmax = float.MinValue;
      int hole = 0;
      // The -6 to 8 m sweep takes in both gaps (-4 to -3.6 and 5 to 6) with some face on each
      // side.
      for (float s = -6f; s <= 8f; s += 0.1f)
      {
        // s - a0 turns the along-dam position into an offset from the stretch's start. Down * 0.5
        // moves the point half a metre past the face.
        Vector2 at = st.A + st.Along * (s - a0) + st.Down * 0.5f;
        float topAt;
        if (!New(at.x, at.y, out topAt)) hole++;
        else { cmin = Math.Min(cmin, topAt); cmax = Math.Max(cmax, topAt); }
      }
      // If no point was drawn, cmax stays below cmin and the bump reads 0. The hole count still
      // fails the check in that case.
      float bump = cmax > cmin ? cmax - cmin : 0f;
      List<BodyMesh.Lip> lips =
        BodyMesh.Lips(pieces, line, 39.2f, new SheetMesh.Height(t.Solid));
      BodyMesh.Drawn drawn;
      // Drape needs at least two lips. With fewer, skirt is null, cells stays empty and the sweep
      // below reports all 14 m as uncovered.
      SheetMesh.Arrays skirt =
        lips.Count >= 2
          ? BodyMesh.Drape(lips, new SheetMesh.Height(t.Solid), lips[0].Top,
                           out drawn, null)
          : null;
      // The triangles lying wholly in the falls' top metre, by their
      // span along the face, and the widest part of -6 to 8 m that
      // none of them covers.
      List<(float a0, float a1)> cells = new List<(float a0, float a1)>();
      if (skirt != null)
        for (int i = 0; i + 2 < skirt.Triangles.Length; i += 3)
        {
          float c0 = float.MaxValue, c1 = float.MinValue;
          bool allUp = true;
          for (int k = 0; k < 3; k++)
          {
            // Skirt points are relative to the origin handed to Drape, lips[0].Top.
            Vector3 w = lips[0].Top + skirt.Points[skirt.Triangles[i + k]];
            // 37.34 is the 38.34 crest less one metre.
            allUp &= w.y >= 37.34f;
            float s = Vector2.Dot(new Vector2(w.x, w.z) - t.C, t.Along);
            c0 = Math.Min(c0, s); c1 = Math.Max(c1, s);
          }
          if (allUp) cells.Add((c0, c1));
        }
      // Sweeps the spans in order of their start, keeping the widest stretch none covers. runEnd
      // starts at -6, so a gap before the first span counts too. For example, spans (-6, -1) and
      // (0, 9) leave 1 m uncovered.
      float over = 0f, runEnd = -6f;
      foreach ((float a0, float a1) c in cells.OrderBy(c => c.a0))
      {
        if (c.a0 > runEnd)
          over = Math.Max(over, Math.Min(c.a0, 8f) - runEnd);
        runEnd = Math.Max(runEnd, c.a1);
        if (runEnd >= 8f) break;
      }
      // This counts the uncovered tail between the last covered point and 8 m.
      if (runEnd < 8f) over = Math.Max(over, 8f - runEnd);
      ok = hole == 0 && bump < 0.05f && over < 0.1f;
      return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (ao) a straight face fitted in three stretches in line, 0.4 and 1.0 m apart, the pond {39.2f - 38.34f:0.00} m over the crest (the user's dam 9, r4a): ") +
             FormattableString.Invariant($"over the gaps' stretch of wall the body half a metre past the face from {cmin:0.00} to {cmax:0.00} (a bump of {bump:0.00} m), not drawn at {hole} of its points; ") +
             FormattableString.Invariant($"the falls' top metre leaving {over:0.00} m of face uncovered at the most");
    }

    // Ten columns off a crest, by turns 1.0 and 1.6 m²/s, going into
    // water below it: every column's last row, where it goes in, must
    // be reached by a triangle.
    internal static string FootCase(out bool ok)
    {
      List<BodyMesh.Lip> lips = new List<BodyMesh.Lip>();
      for (int i = 0; i < 10; i++)
      {
        float q = i % 2 == 0 ? 1.0f : 1.6f;
        float at = 0.5f * i;
        float d0 = BodyMesh.BrinkDepth(q);
        lips.Add(new BodyMesh.Lip
        {
          Top = new Vector3(at, 38.34f + d0, 1f), Face = new Vector2(at, 0),
          Down = new Vector2(0, 1), Along = new Vector2(1, 0), Width = 1f,
          Floor = 38.34f, Q = q, Tail = 33f, At = at, Run = 0,
        });
      }
      // z < 1 is the crest. Beyond it the ground lies at 30, under the pool at 33 given to Drape.
      SheetMesh.Height water = (x, z) => z < 1f ? 38.34f : 30f;
      SheetMesh.Arrays skirt =
        BodyMesh.Drape(lips, water, Vector3.zero, out BodyMesh.Drawn _,
                       (x, z) => z < 1f ? float.NaN : 33f);
      int[] tris = skirt?.Triangles ?? new int[0];
      HashSet<int> used = new HashSet<int>(tris);
      int uncovered = 0, checkedCount = 0, pos = 0;
      float worst = 0f;
      if (skirt != null)
        for (int k = 0; k < lips.Count; k++)
        {
          // The column's last row: the points onward while their x
          // stays within 0.25 of the lip's own.
          int last = pos;
          // This assumes Drape lays out points column by column in lip order. Columns are 0.5 m
          // apart, so 0.25 is half the spacing.
          while (last + 1 < skirt.Points.Length &&
                 Math.Abs(skirt.Points[last + 1].x - lips[k].At) <= 0.25f)
            last++;
          checkedCount++;
          if (!used.Contains(last))
          {
            uncovered++;
            int top = last;
            while (top > pos && !used.Contains(top)) top--;
            worst = Math.Max(worst,
              skirt.Points[top].y - skirt.Points[last].y);
          }
          pos = last + 1;
        }
      ok = skirt != null && checkedCount == lips.Count && uncovered == 0;
      return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (ap) ten columns off a crest at {38.34f:0.00}, 1.0 and 1.6 m²/s by turns, going into water at {33f:0.00}: ") +
             FormattableString.Invariant($"{uncovered} of {checkedCount} columns' last rows (where each goes in) reached by no triangle, the most {worst:0.00} m of fall hanging alone under the join");
    }

    // A column off a crest runs across a 4 m top at its critical depth
    // before it falls: its points on the top as white as a run, and a
    // thin film at 0.8 m/s not white at all.
    internal static string RunCase(out bool ok)
    {
      SheetMesh.Height wet =
        (x, z) => x < 4f ? 38.34f : 34.34f; // falls 4 m at x = 4
      float c = BodyMesh.CriticalDepth(1.3f);
      // The speed is q over the depth, so the run keeps the column's 1.3 m²/s.
      float speed = 1.3f / c;
      List<SheetMesh.Point> pts =
        SheetMesh.Fall(Vector2.zero, Vector2.right, 0f, 38.34f, c, speed,
                       1.3f, float.NaN, wet, out _, false, 4f, null)
          .Where(pt => pt.Drape >= 1f && pt.S < 3.8f &&
                       Math.Abs(pt.Y - 38.34f) < 0.05f)
          .ToList();
      float lo = pts.Count > 0
        ? pts.Min(pt => pt.White) : float.NaN;
      float hi = pts.Count > 0
        ? pts.Max(pt => pt.White) : float.NaN;
      float run = 0.15f;
      float thin = SheetMesh.RunWhite(0.8f);
      // Run points may sit up to 10% under the runs' 0.15 white, with 0.005 of slack above it.
      ok = pts.Count >= 5 && lo >= 0.9f * run && hi <= run + 0.005f &&
           thin == 0f;
      return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (ar) a column off a crest at {38.34f:0.00}, {1.3f:0.0} m²/s, across a {4f:0} m top at {speed:0.00} m/s and {c:0.00} m deep, then down 4 m: ") +
             FormattableString.Invariant($"{pts.Count} of its points lying on the top, white {lo:0.00} to {hi:0.00} (the runs' {run:0.00}); a thin film at 0.8 m/s white {thin:0.00}");
    }

    // Falls off a crest onto a bank falling along the wall down to the
    // river, with or without a block standing at the bank's foot: they
    // run on from where they land down to the river, none of their
    // points over the bank by 0.3 m or more and none over the crest.
    internal static string LandCase(bool block, out bool ok)
    {
      List<BodyMesh.Lip> lips = new List<BodyMesh.Lip>();
      for (int i = 0; i <= 20; i++)
      {
        float at = 0.5f * i;
        lips.Add(new BodyMesh.Lip
        {
          Top = new Vector3(at, 38.34f + BodyMesh.BrinkDepth(1.3f), 1f),
          Face = new Vector2(at, 0), Down = new Vector2(0, 1),
          Along = new Vector2(1, 0), Width = 1f, Floor = 38.34f, Q = 1.3f,
          Tail = 30.2f, At = at, Run = 0,
        });
      }
      // The bank falls along the wall from 36.00 past the crest's far end to the river at its foot.
      static float Bank(float x) => Mathf.Lerp(30.2f, 36f, Mathf.InverseLerp(-2f, 10f, x));
      SheetMesh.Height bed = (x, z) =>
        z < 1f && x >= -0.25f && x <= 10.25f ? 38.34f
        : block && x <= 0f && x >= -3f && z >= 1.2f ? 34.34f
        : Bank(x);
      SheetMesh.Arrays skirt =
        BodyMesh.Drape(lips, bed, Vector3.zero, out BodyMesh.Drawn drawn,
                       (x, z) => 30.2f);
      int n = 0, over = 0, joints = 0;
      float floor = float.PositiveInfinity;
      Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
      if (skirt != null)
        for (int i = drawn.Falls; i < skirt.Points.Length; i++)
        {
          Vector3 w = skirt.Points[i];
          n++;
          floor = Math.Min(floor, w.y);
          lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w);
          // Only points past the crest (z ≥ 1) are held to the bank.
          if (w.y > Bank(w.x) + 0.3f && w.z >= 1f)
            over++;
          if (w.y > 38.34f) joints++;
        }
      ok = drawn.Runs >= 1 && n > 0 && Math.Abs(floor - 30.2f) < 0.3f &&
           over == 0 && joints == 0;
      return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  ({(block ? "at" : "as")}) falls off a crest at {38.34f:0.00}, {1.3f:0.0} m²/s, onto a bank falling along the wall from 36.00 to the river at {30.2f:0.00}{(block ? ", a block at 34.34 standing in it at the bank's foot" : "")}: ") +
             FormattableString.Invariant($"{drawn.Runs} run{(drawn.Runs == 1 ? "" : "s")} on from where they landed, {n} points{(n > 0 ? FormattableString.Invariant($" down to {floor:0.00}, x {lo.x:0.0} to {hi.x:0.0}, z {lo.z:0.0} to {hi.z:0.0}") : "")}, {over} over the bank by 0.3 m or more, {joints} over the crest");
    }

    // A wall going on 5 m past its record's box: every place along its
    // top past the box that the pond stands over must have a pour.
    internal static string StubCase(out bool ok)
    {
      TestDam t =
        MakeTestDam(1340f, -224.13f, 40f, BowlZ0, 1f, 35.33f, 36.19f, 30.77f,
                    DamBody.Weir(36.19f, 30.77f, 35.33f, BowlZ0),
                    0f, 0f, null, null, 29.9f, 2f, 29.6f, float.NaN, 5f, false,
                    null, true);
      DamBody.Dam d = t.D;
      SheetMesh.Face f0 = DamBody.Fit(d, 36.19f, new SheetMesh.Ray(t.Ray),
        new SheetMesh.Height((x, z) => t.BedAt(x, z)));
      List<SheetMesh.Pour> pours =
        DamBody.Pours(d, f0, 36.19f, at => t.Solid(at.x, at.y),
                      (at, dn, w) => 30.77f, out _, null);
      BodyMesh.WallLine line = BodyMesh.WallLine.Make(f0, 36.19f, pours, null, null);
      int n = 0, holes = 0;
      float firstHole = float.NaN;
      // Samples the 5 m past the box at 0.25 m steps, plus 0.75 m more.
      for (float s = 5f; s <= 10.75f; s += 0.25f)
      {
        Vector2 at = t.C + t.Along * s + t.Down * 0.5f;
        // Only places where the pond stands at least 0.05 m over the ground are checked. A NaN
        // height fails the comparison and is skipped as well.
        if (!(t.Solid(at.x, at.y) < 36.14f)) continue;
        n++;
        if (line == null ||
            !BodyMesh.Nearest(line, at.x, at.y, out int s0, out float l0, out _) ||
            !BodyMesh.PourAt(line, s0, l0, out _, out _))
        { holes++; if (float.IsNaN(firstHole)) firstHole = s; }
      }
      ok = line != null && n > 0 && holes == 0;
      return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (aq) a wall going on 5 m past its record's box, the pond {36.19f - 35.33f:0.00} m over its crest: its face {f0.Stretches.Length} stretch{(f0.Stretches.Length == 1 ? "" : "es")} ") +
             FormattableString.Invariant($"({string.Join(", ", f0.Stretches.Select(s => FormattableString.Invariant($"{s.Length:0.0} m, its pieces on {s.Ext0:0.00}/{s.Ext1:0.00}")))}); ") +
             FormattableString.Invariant($"of {n} places along the top past where the box ends the pond stands over, {holes} with no pour{(holes > 0 ? FormattableString.Invariant($" (from {firstHole:0.00} m along)") : "")}");
    }

    // A pond over a river bed under the sea's level, its chunk worked
    // out in the tick its zone loads, once with the zone's own water
    // kept and once with it taken: every sample drawn with it taken
    // must be drawn with it kept.
    internal static string ZoneWaterCase(out bool ok)
    {
      // The river's bed at 28, under the sea's level, 16 m wide along z; the valley rising 1 in 2
      // from it on both sides and past 24 m either way along it, so the pond is held.
      static float Bank(float x, float z) => 28f + 0.5f * Math.Max(0f, Math.Abs(x) - 8f) + 0.5f * Math.Max(0f, Math.Abs(z) - 24f);
      bool[] Mask(bool taken)
      {
        // When OtherWater reports false, no mask is passed at all.
        if (!DamBody.OtherWater(taken, false, true)) return null;
        bool[] m = new bool[73 * 73];
        for (int z = 0; z < 73; z++)
          for (int x = 0; x < 73; x++)
          {
            float b = Bank(-36f + x, -36f + z);
            // The mask is a 73 × 73 grid at 1 m steps, centred on the origin. It marks where the
            // sea's level of 30 stands over the bank by more than 0.05 m.
            m[z * 73 + x] = 30f > b + 0.05f && Math.Abs(30f - 39.19f) >= 0.03f;
          }
        return m;
      }
      // A 24 x 24 record of the bank's lowest heights, cell by cell.
      byte[] E = new byte[24 * 24];
      for (int i = 0; i < E.Length; i++)
      {
        // 24 cells of 4 m cover -48 to 48 on each axis.
        float x = -48f + 4 * (i % 24), z = -48f + 4 * (i / 24);
        float h = float.MaxValue;
        for (int dz = 0; dz <= 4; dz++)
          for (int dx = 0; dx <= 4; dx++) h = Math.Min(h, Bank(x + dx, z + dz));
        // Heights are stored in 0.07 m steps above 24, rounded up. The -0.0001 keeps exact
        // multiples from rising a step. For example, h = 30 gives 85.71, stored as 86, which reads
        // back as 30.02.
        float Bk = Mathf.Ceil((h - 24f) / 0.07f - 0.0001f);
        // Anything over 254 steps is stored as 255. Heights under 24 clamp to step 0.
        E[i] = Bk > 254 ? (byte)255 : (byte)Math.Max(0, Bk);
      }
      BodyMesh.Record R = new BodyMesh.Record
      {
        X0 = -48, Z0 = -48, W = 24, H = 24, E = E, H0 = 24f, Dh = 0.07f
      };
      BodyMesh.Field Chunk(bool taken) =>
        DamBody.DamChunk(R, 0, 0, 39.19f, 39.19f + 0.1f, (x, z) => Bank(x, z),
                         (x, z) => float.NaN, Mask(taken), null, null, null).Field;
      BodyMesh.Field kept = Chunk(false), empty = Chunk(true);
      int n = 0, holes = 0;
      float deep = 0f;
      // This is a 128 × 128 grid of 0.5 m samples inside the record, each at a cell's centre.
      for (float z = -31.75f; z < 32f; z += 0.5f)
        for (float x = -31.75f; x < 32f; x += 0.5f)
        {
          if (!empty.At(x, z, out _)) continue;
          n++;
          if (!kept.At(x, z, out _))
          { holes++; deep = Math.Max(deep, 39.19f - Bank(x, z)); }
        }
      ok = n > 0 && holes == 0;
      return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (an) a pond at {39.19f:0.00} over a river bed under the sea's level ({30f:0.00}), its chunk worked out in the tick its zone loads, the zone's own water not yet the sheets': ") +
             FormattableString.Invariant($"{holes} of {n} samples drawn once they've taken it not drawn then{(holes > 0 ? FormattableString.Invariant($" (a hole, the pond {deep:0.0} m over its bed there)") : "")}");
    }
  }
}
