using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo;

internal static partial class BodyTests
{
  // ------------------------------------------------------------------ the wall-top cases' helpers

  /// <summary>
  /// What the wall-top cases' crest at 36.39 passes over `width` m of it with the pond at `level`
  /// and the river below at 30.39.
  /// </summary>
  private static float OverflowQ(float width, float level) => DamBody.Weir(level, 30.39f, 36.39f, width);

  /// <summary>
  /// A wall-top case's line: PASS or FAIL, what it is, how the top was drawn, anything more, and
  /// with `body` whether the body's own checks passed (and, when not, what they said).
  /// </summary>
  private static string Water(bool ok, string what, SpillResult s, TopDrawn t, string more, bool body = true)
  {
    string line = Invariant($"  {(ok ? "PASS" : "FAIL")}  (ai) {what}: the top drawn {t.Width:0.00} m wide, {t.Columns} columns on it, ") +
      Invariant($"across to {t.Across:0.00} m from the face, falling from {t.Falls:0.00} m, down to {t.Lowest:0.00}{more}");
    if (!body) return line;
    return line + Invariant($"; its checks {(s.Ok ? "pass" : "FAIL")}") + (s.Ok ? "" : "\n      " + s.Said.Trim());
  }

  // ------------------------------------------------------------------ the beds the spill cases change

  /// <summary>The ledge case's valley: raised to the valley's level on a strip behind the wall's east end.</summary>
  private static float LedgeBed(Func<float, float, float> valley, float x, float z) => new Ledges { valley = valley }.Valley(x, z);

  private static float LedgeGround(TestDam ledge, int x, int z) => new Ledges { ledge = ledge }.LedgeGround(x, z);

  /// <summary>The hump case's bed: past the wall's end a block over the pond, then a shelf falling away.</summary>
  private static float HumpBed(Func<float, float, float> plain, float x, float z) => new Ledges { plain = plain }.Plain(x, z);

  private static float HumpGround(TestDam hump, int x, int z) => new Ledges { ledge = hump }.LedgeGround(x, z);

  /// <summary>The shelf case's bed: a ledge 0.1 m over the crest behind 4 m of it.</summary>
  private static float ShelfBed(Func<float, float, float> flat, float x, float z) => new Ledges { flat = flat }.Flat(x, z);

  private static float ShelfGround(TestDam shelf, int x, int z) => new Ledges { ledged = shelf }.LedgedGround(x, z);

  // ------------------------------------------------------------------ what the cases' closures hold

  private sealed partial class PieceWalls
  {
    public List<TestDam> walls;
    public List<BodyMesh.Stone.Box> boxes;
    public Vector2 cut;
    public Vector2 axis;
    public Vector2 wallDown;
    public List<DamBody.Chunk> chunks;
    public BodyMesh.Record record;
  }

  // ------------------------------------------------------------------ a body's audit

  /// <summary>
  /// A body's chunks audited: what they hold, how much of what their fields draw wet their
  /// triangles cover, and what is wrong with them (triangles over dry cells, dropped cells, slivers,
  /// points no triangle uses, points on a chunk's border its neighbour lacks, points off the lattice).
  /// </summary>
  internal static Audit Inspect(List<(BodyMesh.Field, BodyMesh.Piece)> chunks)
  {
    var a = new Audit();
    var pieces = new List<BodyMesh.Piece>();
    const int side = BodyMesh.Side, margin = BodyMesh.Margin;
    foreach (var (field, piece) in chunks)
    {
      if (field != null)
      {
        a.Drawn += field.Drawn;
        a.Down += field.Dropped;
      }
      if (piece == null || piece.Points == null || piece.Triangles == null) continue;
      pieces.Add(piece);
      a.Pieces++;
      a.Points += piece.Points.Length;
      a.Triangles += piece.Triangles.Length / 3;
      a.Blocks += piece.Blocks;
      a.Cells += piece.Cells;
      // The field's lattice nodes (half a metre apart, node 4 on the chunk's corner), each marked
      // where a triangle's footprint holds it, edges included.
      var covered = new bool[side * side];
      var used = new bool[piece.Points.Length];
      for (int i = 0; i + 2 < piece.Triangles.Length; i += 3)
      {
        Vector3 p0 = piece.Points[piece.Triangles[i]], p1 = piece.Points[piece.Triangles[i + 1]], p2 = piece.Points[piece.Triangles[i + 2]];
        used[piece.Triangles[i]] = used[piece.Triangles[i + 1]] = used[piece.Triangles[i + 2]] = true;
        float cross = (p1.x - p0.x) * (p2.z - p0.z) - (p2.x - p0.x) * (p1.z - p0.z);
        float area = 0.5f * Mathf.Abs(cross);
        a.Area += area;
        // A triangle under a square centimetre of footprint is a sliver.
        if (area < 1e-4f) { a.Thin++; continue; }
        Vector3 m = (p0 + p1 + p2) / 3f;
        if (field != null && !field.At(piece.X0 + m.x, piece.Z0 + m.z, out _)) a.Strays++;
        int i0 = Math.Max(0, Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x)) / 0.5f) + 4);
        int i1 = Math.Min(side - 1, Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x)) / 0.5f) + 4);
        int j0 = Math.Max(0, Mathf.FloorToInt(Mathf.Min(p0.z, Mathf.Min(p1.z, p2.z)) / 0.5f) + 4);
        int j1 = Math.Min(side - 1, Mathf.CeilToInt(Mathf.Max(p0.z, Mathf.Max(p1.z, p2.z)) / 0.5f) + 4);
        const float eps = 1e-4f;
        for (int j = j0; j <= j1; j++)
          for (int k = i0; k <= i1; k++)
          {
            float x = (k - 4) * 0.5f, z = (j - 4) * 0.5f;
            float e0 = (p1.x - p0.x) * (z - p0.z) - (x - p0.x) * (p1.z - p0.z);
            float e1 = (p2.x - p1.x) * (z - p1.z) - (x - p1.x) * (p2.z - p1.z);
            float e2 = (p0.x - p2.x) * (z - p2.z) - (x - p2.x) * (p0.z - p2.z);
            if (cross > 0 ? e0 >= -eps && e1 >= -eps && e2 >= -eps : e0 <= eps && e1 <= eps && e2 <= eps) covered[j * side + k] = true;
          }
      }
      // The wet nodes the field counts as drawn, those a triangle holds.
      if (field != null)
        for (int j = margin; j < side - margin; j++)
          for (int k = margin; k < side - margin; k++)
            if (field.D[j * side + k] > 0f && covered[j * side + k]) a.Covered++;
      for (int i = 0; i < used.Length; i++)
      {
        Vector3 v = piece.Points[i];
        if (!used[i]) a.Joints++;
        // The points lie in the chunk's own 64 m square, its borders included.
        if (!(v.x >= -1e-3f && v.z >= -1e-3f && v.x <= 64f + 1e-3f && v.z <= 64f + 1e-3f)) a.Outside++;
      }
    }
    var (edge, unshared) = Borders(pieces);
    a.Border = edge;
    // A border point with no partner on the other side, counted from each side.
    a.Unshared = unshared;
    return a;
  }

  internal static string Words(Audit a) =>
    Invariant($"{a.Pieces} pieces, {a.Points} points, {a.Triangles} triangles ({a.Blocks} blocks, {a.Cells} cells, {a.Area:0.0} m²); ") +
    Invariant($"{a.Covered} of {a.Drawn} drawn cells covered, {a.Strays} triangles over dry ground, {a.Down} dropped, {a.Thin} slivers, ") +
    Invariant($"{a.Joints} loose points, {a.Border} points on chunks' borders ({a.Unshared} not shared), {a.Outside} off the lattice: ") +
    (a.Whole ? "whole" : "NOT whole");
}

internal static partial class BodyTests
{
  // ------------------------------------------------------------------ pools on their own

  /// <summary>
  /// Half-metre cells of a pool: inside the cells the water reaches from the middle of the grid,
  /// their ground under the level; the brim the cells outside it with an inside cell within three
  /// metres (six cells).
  /// </summary>
  private static (bool[] Inside, bool[] Brim) PoolCells(float x0, float z0, int w, int h, Func<float, float, float> ground, float level)
  {
    var inside = new bool[w * h];
    bool Under(int c, int r) => ground(x0 + (c + 0.5f) * 0.5f, z0 + (r + 0.5f) * 0.5f) < level;
    var open = new Queue<(int, int)>();
    if (Under(w / 2, h / 2)) { inside[h / 2 * w + w / 2] = true; open.Enqueue((w / 2, h / 2)); }
    while (open.Count > 0)
    {
      var (c, r) = open.Dequeue();
      foreach (var (nc, nr) in new[] { (c + 1, r), (c - 1, r), (c, r + 1), (c, r - 1) })
        if (nc >= 0 && nr >= 0 && nc < w && nr < h && !inside[nr * w + nc] && Under(nc, nr))
        {
          inside[nr * w + nc] = true;
          open.Enqueue((nc, nr));
        }
    }
    var brim = new bool[w * h];
    const int reach = 6;
    for (int r = 0; r < h; r++)
      for (int c = 0; c < w; c++)
      {
        if (inside[r * w + c]) continue;
        for (int nr = Math.Max(0, r - reach); nr <= Math.Min(h - 1, r + reach) && !brim[r * w + c]; nr++)
          for (int nc = Math.Max(0, c - reach); nc <= Math.Min(w - 1, c + reach); nc++)
            if (inside[nr * w + nc]) { brim[r * w + c] = true; break; }
      }
    return (inside, brim);
  }

  /// <summary>The zones whose chunks a rectangle of ground touches.</summary>
  private static IEnumerable<long> ZonesOver(float x0, float z0, float x1, float z1)
  {
    for (int zx = DamBody.ZoneOf(x0); zx <= DamBody.ZoneOf(x1); zx++)
      for (int zz = DamBody.ZoneOf(z0); zz <= DamBody.ZoneOf(z1); zz++)
        yield return DamBody.Key(zx, zz);
  }

  /// <summary>Whether the chunk of the point's zone draws water there.</summary>
  private static bool DrawnAt(Dictionary<long, DamBody.Chunk> chunks, float x, float z) =>
    chunks.TryGetValue(DamBody.Key(DamBody.ZoneOf(x), DamBody.ZoneOf(z)), out var c) && c.Field != null && c.Field.At(x, z, out _);

  /// <summary>
  /// The bowl: a kept pool at BowlLevel in a round bowl BowlSide half-metre cells across from
  /// (BowlX0, BowlZ0), its floor 6 m across, rising 1 in 2 for 8 m past it. Its record goes
  /// through `through` (a kept pool's payload written and read back) before its chunks are worked
  /// out: the record must come back as it went, and the body must draw every cell inside and
  /// nothing off the pool and its brim.
  /// </summary>
  internal static bool BowlTest(Func<BodyMesh.Record, float, (BodyMesh.Record, float)> through, out string said,
    out Dictionary<long, DamBody.Chunk> planned)
  {
    float span = BowlSide * 0.5f;
    var middle = new Vector2(BowlX0 + 0.5f * span, BowlZ0 + 0.5f * span);
    float Ground(float x, float z) => DamBody.Bowl(8f, Vector2.Distance(new Vector2(x, z), middle) - 3f);
    var (inside, brim) = PoolCells(BowlX0, BowlZ0, BowlSide, BowlSide, Ground, BowlLevel);
    var record = new BodyMesh.Record { CX0 = BowlX0, CZ0 = BowlZ0, CW = BowlSide, CH = BowlSide, Inside = inside, Brim = brim };
    planned = new Dictionary<long, DamBody.Chunk>();
    var (read, level) = through(record, BowlLevel);
    if (read == null || read.Inside == null)
    {
      said = "a bowl's kept pool: its record didn't read back";
      return false;
    }
    bool same = read.CX0 == record.CX0 && read.CZ0 == record.CZ0 && read.CW == record.CW && read.CH == record.CH
      && read.Inside.SequenceEqual(inside) && read.Brim != null && read.Brim.SequenceEqual(brim) && level == BowlLevel;
    foreach (long zone in ZonesOver(BowlX0, BowlZ0, BowlX0 + span, BowlZ0 + span))
      planned[zone] = DamBody.PoolChunk(read.CX0, read.CZ0, read.CW, read.CH, read.Inside, read.Brim ?? new bool[read.CW * read.CH],
        DamBody.X(zone), DamBody.Z(zone), level, level + 0.1f, (x, z) => Ground(x, z), (x, z) => float.NaN);
    int cells = 0, missed = 0, off = 0;
    for (int r = 0; r < BowlSide; r++)
      for (int c = 0; c < BowlSide; c++)
      {
        int i = r * BowlSide + c;
        float x = BowlX0 + (c + 0.5f) * 0.5f, z = BowlZ0 + (r + 0.5f) * 0.5f;
        bool drawn = DrawnAt(planned, x, z);
        if (inside[i]) { cells++; if (!drawn) missed++; }
        else if (!brim[i] && drawn) off++;
      }
    var audit = Inspect(planned.Values.Select(k => (k.Field, k.Piece)).ToList());
    bool ok = same && cells > 0 && missed == 0 && off == 0;
    said = Invariant($"a kept pool at {BowlLevel:0.00} in a bowl, its record read back as a kept pool's{(same ? "" : " CHANGED")}: ") +
      Invariant($"{cells - missed} of its {cells} cells drawn, {off} drawn off it and its brim; ") + Words(audit);
    return ok;
  }

  /// <summary>
  /// The valley the valley test's dam stands across: a flat floor at 29.9 m 36 m wide along x,
  /// its sides rising 2 m a metre past it, the river running to -z.
  /// </summary>
  internal static float ValleyGround(int x, int z) => 29.9f + 2f * Math.Max(0f, Math.Abs(x) - 18f);

  /// <summary>
  /// A dam 40 m long across the valley holding its pond at ValleyLevel, half a metre under its
  /// crest: the body worked out over the pond must draw every cell the record floods upstream of
  /// the wall and nothing past the wall's back, and pass the body checks every spill case has.
  /// </summary>
  internal static bool ValleyTest(out string said, out Dictionary<long, DamBody.Chunk> planned)
  {
    var t = MakeTestDam(0f, 0f, 0f, 40f, 1f, ValleyLevel + 0.5f, ValleyLevel, 30.4f, 0f, 0f, 0f);
    var result = SpillCase("(p) the valley", t, ValleyLevel, 30.4f);
    planned = new Dictionary<long, DamBody.Chunk>();
    foreach (var c in result.Chunks ?? new List<DamBody.Chunk>())
      if (c.Field != null) planned[DamBody.Key(c.Field.ZX, c.Field.ZZ)] = c;
    var rec = t.D.Record;
    int cells = 0, missed = 0, past = 0;
    for (float z = -30f; z <= 30f; z += 1f)
      for (float x = -19.5f; x <= 19.5f; x += 1f)
      {
        float across = t.Across(new Vector2(x, z));
        bool drawn = DrawnAt(planned, x, z);
        if (across < -0.5f && DamBody.Covers(rec, x, z, ValleyLevel)) { cells++; if (!drawn) missed++; }
        else if (across > t.Thick + 0.5f && drawn) past++;
      }
    bool ok = result.Ok && cells > 0 && missed == 0 && past == 0;
    said = Invariant($"a pond at {ValleyLevel:0.00} behind a dam across a valley: {cells - missed} of the {cells} points its record floods drawn, ") +
      Invariant($"{past} drawn past the wall; the body's checks {(result.Ok ? "pass" : "FAIL")}") + (result.Ok ? "" : ": " + result.Said.Trim());
    return ok;
  }

  /// <summary>
  /// A kept pool in a round pit, its floor at PitFloor, its rim a ring at RimTop, the pool held at
  /// PitLevel, two millimetres under the rim: every cell of the pool must be drawn, and nothing off
  /// it and its brim, though the ground past the rim falls under its level.
  /// </summary>
  internal static bool PitTest(out string said, out DamBody.Chunk chunk)
  {
    const float x0 = -14f, z0 = -14f;
    const int side = 56;
    float Ground(float x, float z)
    {
      float r = Mathf.Sqrt(x * x + z * z);
      // The floor 4 m round, the sides to the rim 4 m further, the rim 4 m wide (wider than the
      // pool's brim reaches), the ground falling away past it.
      if (r <= 4f) return PitFloor;
      if (r <= 8f) return Mathf.Lerp(PitFloor, RimTop, (r - 4f) / 4f);
      if (r <= 12f) return RimTop;
      return RimTop - 0.5f * (r - 12f);
    }
    var (inside, brim) = PoolCells(x0, z0, side, side, Ground, PitLevel);
    chunk = DamBody.PoolChunk(x0, z0, side, side, inside, brim, 0, 0, PitLevel, PitLevel + 0.1f, (x, z) => Ground(x, z), (x, z) => float.NaN);
    int cells = 0, missed = 0, over = 0;
    for (int r = 0; r < side; r++)
      for (int c = 0; c < side; c++)
      {
        float x = x0 + (c + 0.5f) * 0.5f, z = z0 + (r + 0.5f) * 0.5f;
        bool drawn = chunk.Field != null && chunk.Field.At(x, z, out _);
        if (inside[r * side + c]) { cells++; if (!drawn) missed++; }
        else if (!brim[r * side + c] && drawn) over++;
      }
    bool ok = cells > 0 && missed == 0 && over == 0;
    said = Invariant($"a kept pool at {PitLevel:0.000} in a pit from {PitFloor:0.00} to its rim at {RimTop:0.00}: ") +
      Invariant($"{cells - missed} of its {cells} cells drawn, {over} drawn off it and its brim");
    return ok;
  }

  /// <summary>
  /// The waves on a body: a pool whose west half lies over natural water at its own level and its
  /// east half a metre over the natural water under it. Where the natural water stands at the body
  /// the waves are full, and where the body stands over it they are stilled.
  /// </summary>
  internal static bool WaveTest(out string said)
  {
    const float x0 = -16f, z0 = -16f, level = 31f;
    const int side = 64;
    float Ground(float x, float z) => Mathf.Sqrt(x * x + z * z) <= 12f ? 29f : 33f;
    float Natural(float x, float z) => x < 0f ? level : level - 1f;
    var (inside, brim) = PoolCells(x0, z0, side, side, Ground, level);
    var chunk = DamBody.PoolChunk(x0, z0, side, side, inside, brim, 0, 0, level, level + 0.1f, (x, z) => Ground(x, z), Natural);
    int west = 0, westFull = 0, east = 0, eastStill = 0;
    if (chunk.Field != null)
      for (float z = -10f; z <= 10f; z += 0.5f)
        for (float x = -10f; x <= 10f; x += 0.5f)
        {
          // A metre either side of the natural water's step is left out: the waves blend there.
          if (Math.Abs(x) < 1f || !chunk.Field.At(x, z, out _)) continue;
          float wave = chunk.Field.WaveAt(x, z);
          if (x < 0f) { west++; if (wave >= 0.99f) westFull++; }
          else { east++; if (wave <= 0.01f) eastStill++; }
        }
    bool ok = west > 0 && east > 0 && westFull == west && eastStill == east;
    said = Invariant($"a pool at {level:0.00}, half over natural water at its level, half a metre over it: ") +
      Invariant($"full waves at {westFull} of {west} points over the water at its level, stilled at {eastStill} of {east} over the water under it");
    return ok;
  }
}
