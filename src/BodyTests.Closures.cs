/*
 * Small holder classes that bundle captured state (walls, records, zone caches, line data) with
 * methods shaped to be handed as delegates to DamBody, BodyMesh and SheetMesh calls, plus a few
 * plain frame structs. Most methods forward to a TestDam or Series and turn integer or Vector2
 * arguments into the float pairs those expect. The fields are public and the methods read them
 * without checks, so each instance has to be filled in before its first method is called. Zone
 * keys throughout pack the zone x into the high 32 bits and the zone z into the low 32 bits of a
 * long.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Dalvavo;

internal static partial class BodyTests
{
  private sealed partial class PieceWalls
  {
    /// <summary>
    /// Returns the nearest hit over all walls, measured by squared distance from `from`. Because
    /// the comparison is strict, the earliest wall in `walls` wins a tie. With no hits, it returns
    /// false and leaves both outputs at zero.
    /// </summary>
    internal bool Ray(Vector3 from, Vector3 way, float reach, out Vector3 point, out Vector3 normal)
    {
      point = normal = Vector3.zero;
      bool found = false;
      foreach (TestDam wall in walls)
      {
        if (!wall.Ray(from, way, reach, out Vector3 hit, out Vector3 hitNormal)) continue;
        // A hit whose distance compares as NaN fails the `<` test, so it never replaces a hit
        // already found.
        if (found && !((hit - from).sqrMagnitude < (point - from).sqrMagnitude)) continue;
        found = true;
        point = hit;
        normal = hitNormal;
      }
      return found;
    }

    /// <summary>
    /// Oriented box test: the offset is projected onto the box axis (AX, AZ) and onto its
    /// perpendicular (AZ, -AX), then compared with the half extents grown by `margin`. An empty
    /// `boxes` gives false.
    /// </summary>
    internal bool InBox(float x, float z, float margin) =>
      boxes.Any(b =>
      {
        float dx = x - b.X, dz = z - b.Z;
        return Math.Abs(dx * b.AX + dz * b.AZ) <= b.HalfLength + margin && Math.Abs(dz * b.AX - dx * b.AZ) <= b.HalfWidth + margin;
      });

    /// <summary>
    /// Height profile in the frame of `cut`: `along` runs on `axis` and `across` on `wallDown`.
    /// Example: along = 10 gives 23.6 + 0.35 * 8 = 26.4. Past along = -24 it becomes a bowl that
    /// blends from 31.8 to `floor` as across goes from -12 to -8.
    /// </summary>
    internal float Bed(float x, float z)
    {
      Vector2 rel = new Vector2(x, z) - cut;
      float along = Vector2.Dot(rel, axis), across = Vector2.Dot(rel, wallDown);
      if (along >= -24f) return 23.6f + 0.35f * Math.Max(0f, Math.Abs(along) - 2f);
      // `floor` rises 0.5 per unit beyond along = -24 and is capped at 34.5.
      float floor = Math.Min(34.5f, BowlLevel + 0.5f * (-24f - along));
      float level = Mathf.Lerp(31.8f, floor, Mathf.Clamp01((across + 12f) / 4f));
      // Beyond along = -46 the level climbs 2 per unit, so along = -50 adds 8.
      return along < -46f ? level + 2f * (-46f - along) : level;
    }

    /// <summary>
    /// Inside any box, with no margin, the height is fixed at 32.152; elsewhere it is the unclipped
    /// bed.
    /// </summary>
    internal float Clipped(float x, float z) => InBox(x, z, 0f) ? 32.152f : Bed(x, z);

    internal float Natural(float x, float z) => Bed(x, z);

    internal float SolidAt(Vector2 at) => Clipped(at.x, at.y);

    /// <summary>
    /// True when the stretch's Down points against `wallDown` (negative dot product).
    /// </summary>
    internal bool FacesIn(SheetMesh.Stretch st) => Vector2.Dot(st.Down, wallDown) < 0f;

    internal float GroundAt(int x, int z) => Bed(x, z);

    /// <summary>
    /// Only the first chunk whose field spans the point's 64 by 64 square is asked, and its answer
    /// is final. Chunks with no field are skipped.
    /// </summary>
    internal bool InField(float x, float z)
    {
      foreach (DamBody.Chunk c in chunks)
      {
        if (c.Field != null && x >= c.Field.X0 && x < c.Field.X0 + 64f && z >= c.Field.Z0 && z < c.Field.Z0 + 64f)
          return c.Field.At(x, z, out _);
      }
      return false;
    }

    /// <summary>
    /// Needs the point and its four neighbours one unit away to be covered at level 33.03, so
    /// points within a unit of the cover's edge fail.
    /// </summary>
    internal bool Covered(Vector2 p) =>
      DamBody.Covers(record, p.x, p.y, 33.03f) && DamBody.Covers(record, p.x - 1f, p.y, 33.03f) && DamBody.Covers(record, p.x + 1f, p.y, 33.03f) &&
      DamBody.Covers(record, p.x, p.y - 1f, 33.03f) && DamBody.Covers(record, p.x, p.y + 1f, 33.03f);

    internal float Top(float x, float z) => Clipped(x, z);

    internal float Floor(float x, float z) => Clipped(x, z);
  }

  private sealed class WestGate
  {
    public bool westLoaded;
    public HashSet<long> unread;
    public TestDam t;

    /// <summary>
    /// West of x = -480, the point counts as loaded only when `westLoaded` is set. Otherwise the
    /// point's zone key is recorded in `unread`, so repeated queries in one zone add it once.
    /// </summary>
    internal bool Loaded(float x, float z)
    {
      if (westLoaded || x >= -480f) return true;
      unread.Add(DamBody.Key(DamBody.ZoneOf(x), DamBody.ZoneOf(z)));
      return false;
    }

    internal float Tail(Vector2 at, Vector2 down, float width)
    {
      Vector2 p = DamBody.TailPoint(at, down, width);
      // Unloaded tail points give NaN rather than a height.
      return Loaded(p.x, p.y) ? DamBody.TailOver(30.11f, t.BedAt(p.x, p.y)) : float.NaN;
    }

    internal float Solid(float x, float z) => Loaded(x, z) ? t.Solid(x, z) : float.NaN;

    /// <summary>
    /// The zone argument is ignored; every zone reports the single `westLoaded` flag.
    /// </summary>
    internal bool ZoneLoaded(long zone) => westLoaded;
  }

  private sealed class RoundField
  {
    public bool hollow;

    internal float Ground(int x, int z) => RoundGround(x, z, hollow);

    /// <summary>
    /// Bilinear interpolation of the integer grid from Ground. Example: x = 2.25 and z = 3.5 weight
    /// columns 2 and 3 by 0.75 and 0.25, then rows 3 and 4 equally.
    /// </summary>
    internal float Smooth(float x, float z)
    {
      int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
      float fx = x - ix;
      return Mathf.Lerp(Mathf.Lerp(Ground(ix, iz), Ground(ix + 1, iz), fx), Mathf.Lerp(Ground(ix, iz + 1), Ground(ix + 1, iz + 1), fx), z - iz);
    }
  }

  private sealed class RoundWater
  {
    public BodyMesh.Record r;
    public Vector3 origin;
    public RoundField round;

    internal float Top(float x, float z)
    {
      // On a solid field, ground below 29 takes a fixed surface at 29 before the cover test.
      // Otherwise the surface is 33.4 where the record covers the point and NaN where it does not.
      if (!round.hollow && RoundGround(x, z, false) < 29f) return 29f;
      return DamBody.Covers(r, x, z, 33.4f) ? 33.4f : float.NaN;
    }

    internal bool Covers(Vector2 at) => DamBody.Covers(r, at.x, at.y, 33.4f);

    internal Vector3 Shift(Vector3 p) => p + origin;
  }

  private sealed class RoundChunks
  {
    public BodyMesh.Record r;
    public Func<int, int, float> ground;

    /// <summary>
    /// `(int)(uint)zone` keeps the low 32 bits as the z zone, and `zone &gt;&gt; 32` gives x. The
    /// natural height passed in is always NaN.
    /// </summary>
    internal BodyMesh.Piece Piece(long zone, BodyMesh.Stone stone) =>
      DamBody.DamChunk(r, (int)(zone >> 32), (int)(uint)zone, 33.4f, 33.5f, ground, (x, z) => float.NaN, null, null, null, stone).Piece;

    internal BodyMesh.Piece Piece(long zone) => Piece(zone, null);
  }

  private sealed class WallCut
  {
    public TestDam t;
    public float a0;
    public SheetMesh.Stretch st;
    public BodyMesh.Record s;
    public BodyMesh.WallLine line;
    public Func<float, float, float> natural;

    internal float Bed(float x, float z) => t.BedAt(x, z);

    /// <summary>
    /// Cuts a sub-stretch between along-distances `from` and `to`, measured in the same frame as
    /// `a0`, the position of `st.A`. Kept cells have CellAt rebased to the new start. Hits never
    /// drops below 1, even when no cell is kept.
    /// </summary>
    internal SheetMesh.Stretch Slice(float from, float to, float width)
    {
      // End extensions survive only at an end that lies within 0.1 of the source's own end.
      // Example: a0 = 10, Length = 20, from = 12, to = 30 gives s0 = 2 and s1 = 20; Ext0 becomes 0
      // and Ext1 is kept.
      float s0 = from - a0, s1 = to - a0;
      // Cells are kept by position, so the inclusive bounds let a cell sitting exactly on a cut
      // fall into both neighbouring slices.
      int[] kept = Enumerable.Range(0, st.CellAt.Length).Where(i => st.CellAt[i] >= s0 && st.CellAt[i] <= s1).ToArray();
      return new SheetMesh.Stretch
      {
        A = st.A + st.Along * s0, Along = st.Along, Down = st.Down, Length = s1 - s0, Width = width, Hits = Math.Max(1, kept.Length), Raster = st.Raster,
        Ext0 = from <= a0 + 0.1f ? st.Ext0 : 0f, Ext1 = to >= a0 + st.Length - 0.1f ? st.Ext1 : 0f,
        CellIndex = kept.Select(i => st.CellIndex[i]).ToArray(),
        CellAt = kept.Select(i => st.CellAt[i] - s0).ToArray(),
        CellPass = kept.Select(i => st.CellPass[i]).ToArray(),
        CellHit = kept.Select(i => st.CellHit[i]).ToArray(),
        CellWall = kept.Select(i => st.CellWall[i]).ToArray(),
        CellEdge = kept.Select(i => width > 1.5f ? float.NaN : st.CellEdge?[i] ?? float.NaN).ToArray(),
      };
    }

    internal float Solid(Vector2 at) => t.Solid(at.x, at.y);

    internal BodyMesh.Piece Piece(long zone) =>
      DamBody.DamChunk(s, (int)(zone >> 32), (int)(uint)zone, 37f, 37.1f, Ground, natural, null, line, null, null).Piece;

    internal float Ground(int x, int z) => t.Ground(x, z);

    /// <summary>
    /// Along and Across give coordinates relative to `t.C` in the dam's own axes.
    /// </summary>
    internal float Along(float x, float z) => Vector2.Dot(new Vector2(x, z) - t.C, t.Along);

    internal float Across(float x, float z) => Vector2.Dot(new Vector2(x, z) - t.C, t.Down);

    /// <summary>
    /// True when the lip's Down and the dam's Down have a dot product of magnitude below 0.5. For
    /// unit vectors that means they are more than 60 degrees from parallel.
    /// </summary>
    internal bool Crosses(BodyMesh.Lip l) => Math.Abs(Vector2.Dot(l.Down, t.Down)) < 0.5f;
  }

  private sealed class WallSlices
  {
    public TestDam t;
    public float a0;
    public SheetMesh.Stretch st;
    public BodyMesh.Record s;
    public BodyMesh.WallLine line;
    public List<DamBody.Chunk> chunks;
    public Func<float, float, float> natural;

    internal float Bed(float x, float z) => t.BedAt(x, z);

    /// <summary>
    /// Same slicing as WallCut.Slice, except the source width is kept and edge values are copied
    /// whatever the width. A missing CellEdge array still yields NaN entries.
    /// </summary>
    internal SheetMesh.Stretch Slice(float from, float to)
    {
      float s0 = from - a0, s1 = to - a0;
      int[] kept = Enumerable.Range(0, st.CellAt.Length).Where(i => st.CellAt[i] >= s0 && st.CellAt[i] <= s1).ToArray();
      return new SheetMesh.Stretch
      {
        A = st.A + st.Along * s0, Along = st.Along, Down = st.Down, Length = s1 - s0, Width = st.Width, Hits = Math.Max(1, kept.Length), Raster = st.Raster,
        Ext0 = from <= a0 + 0.1f ? st.Ext0 : 0f, Ext1 = to >= a0 + st.Length - 0.1f ? st.Ext1 : 0f,
        CellIndex = kept.Select(i => st.CellIndex[i]).ToArray(),
        CellAt = kept.Select(i => st.CellAt[i] - s0).ToArray(),
        CellPass = kept.Select(i => st.CellPass[i]).ToArray(),
        CellHit = kept.Select(i => st.CellHit[i]).ToArray(),
        CellWall = kept.Select(i => st.CellWall[i]).ToArray(),
        CellEdge = kept.Select(i => st.CellEdge?[i] ?? float.NaN).ToArray(),
      };
    }

    internal float Solid(Vector2 at) => t.Solid(at.x, at.y);

    /// <summary>
    /// Returns the whole chunk (levels 39.2 to 39.3), not just its piece, so its Field can be read
    /// back later.
    /// </summary>
    internal DamBody.Chunk Chunk(long zone) =>
      DamBody.DamChunk(s, (int)(zone >> 32), (int)(uint)zone, 39.2f, 39.3f, Ground, natural, null, line, null, null);

    internal float Ground(int x, int z) => t.Ground(x, z);

    /// <summary>
    /// Asks the first chunk whose field zone matches the point's zone; with no match it returns
    /// false with y as NaN.
    /// </summary>
    internal bool Water(float x, float z, out float y)
    {
      y = float.NaN;
      foreach (DamBody.Chunk c in chunks)
      {
        if (c.Field.ZX == DamBody.ZoneOf(x) && c.Field.ZZ == DamBody.ZoneOf(z))
          return c.Field.At(x, z, out y);
      }
      return false;
    }
  }

  private sealed class TimedBuild
  {
    public float tail;
    public TestDam t;
    public SortedSet<long> zones;
    public BodyMesh.Record s;
    public float h;
    public Dictionary<long, float[]> ground;
    public Dictionary<long, float[]> natural;
    public BodyMesh.WallLine line;
    public BodyMesh.Drawn drawn;
    public SheetMesh.Arrays drape;

    internal float TailAt(Vector2 at, Vector2 down, float width)
    {
      Vector2 p = DamBody.TailPoint(at, down, width);
      return DamBody.TailOver(tail, t.BedAt(p.x, p.y));
    }

    internal float FlatTail(Vector2 at, Vector2 down, float width) => tail;

    internal float Bed(float x, float z) => t.BedAt(x, z);

    internal float Solid(Vector2 at) => t.Solid(at.x, at.y);

    /// <summary>
    /// Builds one chunk per zone in ascending key order, from level `h` to `h + 0.1`, and reports
    /// the elapsed wall-clock milliseconds of the whole loop.
    /// </summary>
    internal List<DamBody.Chunk> Build(out double ms)
    {
      Stopwatch watch = Stopwatch.StartNew();
      List<DamBody.Chunk> built = new();
      foreach (long zone in zones)
        built.Add(DamBody.DamChunk(s, (int)(zone >> 32), (int)(uint)zone, h, h + 0.1f, Ground, Natural, null, line, null, null));
      ms = watch.Elapsed.TotalMilliseconds;
      return built;
    }

    /// <summary>
    /// Ground and Natural read per-zone cached arrays instead of the dam, so Build does not call
    /// back into `t`.
    /// </summary>
    internal float Ground(int x, int z) => DamBody.ZoneGround(ground, x, z);

    internal float Natural(float x, float z) => DamBody.ZoneNode(natural, x, z);

    internal bool Drawn((int, float) l) => drawn.FlatAt.Contains(l);

    /// <summary>
    /// Offsets each drape point along its normal by the x component of its shape value.
    /// </summary>
    internal Vector3 Draped(int q) => drape.Points[q] + drape.Normals[q] * drape.Shape[q].x;
  }

  private sealed class SeriesRun
  {
    public float hl;
    public Series t;
    public SortedSet<long> zones;
    public BodyMesh.WallLine upper;
    public BodyMesh.WallLine[] uppers;
    public BodyMesh.Record rl;

    internal float Tail(Vector2 at, Vector2 down, float width)
    {
      Vector2 p = DamBody.TailPoint(at, down, width);
      return DamBody.TailOver(hl, SeriesGround(p.x, p.y));
    }

    internal float Top(Vector2 at) => t.Top(at.x, at.y);

    /// <summary>
    /// Breadth-first, 4-neighbour flood over a 321 by 505 grid at 0.25 spacing, covering x from -40
    /// to 40 and z from -60 to 66. Example: (0, 0) starts at column 160, row 240, index 77200.
    /// </summary>
    internal bool[] Flood(float sx, float sz, float limit)
    {
      bool[] wet = new bool[321 * 505];
      Queue<int> queue = new();
      int start = Mathf.RoundToInt((sz + 60f) / 0.25f) * 321 + Mathf.RoundToInt((sx + 40f) / 0.25f);
      // The start node is marked wet without the wall or ground test that every other node must
      // pass.
      wet[start] = true;
      queue.Enqueue(start);
      while (queue.Count > 0)
      {
        int n = queue.Dequeue();
        int col = n % 321, row = n / 321;
        foreach ((int dc, int dr) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
          int c = col + dc, r = row + dr;
          if (c < 0 || r < 0 || c >= 321 || r >= 505 || wet[r * 321 + c]) continue;
          float x = -40f + c * 0.25f, z = -60f + r * 0.25f;
          // A node is entered only when it lies outside the wall and its ground is strictly below
          // `limit`; NaN ground also blocks.
          if (t.InWall(x, z, true) || !(SeriesGround(x, z) < limit)) continue;
          wet[r * 321 + c] = true;
          queue.Enqueue(r * 321 + c);
        }
      }
      return wet;
    }

    /// <summary>
    /// The natural height is a constant 29 for every zone, and the ground always comes from
    /// SeriesGround.
    /// </summary>
    internal List<DamBody.Chunk> Chunks(BodyMesh.Record r, float level, BodyMesh.WallLine line, BodyMesh.WallLine[] ups) =>
      zones.Select(zone => DamBody.DamChunk(r, (int)(zone >> 32), (int)(uint)zone, level, level + 0.1f,
        (int x, int z) => SeriesGround(x, z), (float x, float z) => 29f, null, line, ups, null)).ToList();

    /// <summary>
    /// `by` names which of the two checks to credit, depending on whether the point is past the
    /// upper wall's face. The result is false whenever `uppers` is null.
    /// </summary>
    internal bool Upper(float x, float z, out string by)
    {
      by = !float.IsNaN(BodyMesh.PastFace(upper, x, z, float.MaxValue)) ? "by the wall's reach" : "by the flood";
      return uppers != null && BodyMesh.UpperAt(uppers, rl, x, z);
    }
  }

  private sealed class Seam
  {
    public int side;

    /// <summary>
    /// Side 0 compares x faces and other sides compare z faces: 64 is the far face and 0 the near
    /// one. The comparison is exact float equality.
    /// </summary>
    internal bool OnFar(Vector3 v) => side == 0 ? v.x == 64f : v.z == 64f;

    /// <summary>
    /// Keys pair the bit patterns of the coordinate along the seam with y, so vertices match only
    /// when their values are bit-identical. Near and far keys share this form, so the far edge of
    /// one chunk can be compared with the near edge of the next.
    /// </summary>
    internal (uint, uint) FarKey(Vector3 v) => (BodyMesh.Bits(side == 0 ? v.z : v.x), BodyMesh.Bits(v.y));

    internal bool OnNear(Vector3 v) => side == 0 ? v.x == 0f : v.z == 0f;

    internal (uint, uint) NearKey(Vector3 v) => (BodyMesh.Bits(side == 0 ? v.z : v.x), BodyMesh.Bits(v.y));
  }

  private sealed class SeamSets
  {
    public HashSet<(uint, uint)> theirs;
    public HashSet<(uint, uint)> mine;

    /// <summary>
    /// Negated membership tests, shaped for use as filters over seam keys.
    /// </summary>
    internal bool NotTheirs((uint, uint) v) => !theirs.Contains(v);

    internal bool NotMine((uint, uint) v) => !mine.Contains(v);
  }

  private sealed class Ledges
  {
    public Func<float, float, float> valley;
    public TestDam ledge;
    public Func<float, float, float> plain;
    public Func<float, float, float> flat;
    public TestDam ledged;

    /// <summary>
    /// In the strip east &gt;= 4.5 with south between 1 and 3.5, the valley is raised to at least
    /// ValleyLevel.
    /// </summary>
    internal float Valley(float x, float z)
    {
      float east = x - 700f, south = -(z + 1055f);
      float v = valley(x, z);
      return east >= 4.5f && south >= 1f && south <= 3.5f ? Math.Max(v, ValleyLevel) : v;
    }

    internal float LedgeGround(int x, int z) => ledge.BedAt(x, z);

    /// <summary>
    /// Outside the patch a in [11, 21], b in [-8, 14] the wrapped function is used unchanged.
    /// Inside it, a raised block at 35.9 sits on a shelf at 35.3, which drops one unit per unit of
    /// b past 6; for example, b = 10 gives 31.3.
    /// </summary>
    internal float Plain(float x, float z)
    {
      float a = x - 1340f, b = -(z + 224.13f);
      if (a < 11f || a > 21f || b < -8f || b > 14f) return plain(x, z);
      if (a <= 13.5f && b >= -1f && b <= 5f) return 35.9f;
      return b <= 6f ? 35.3f : 35.3f - (b - 6f);
    }

    internal float PlainGround(int x, int z) => Plain(x, z);

    internal float Flat(float x, float z)
    {
      float a = x - 1340f, b = -(z + 224.13f);
      // A flat patch at 35.43 overrides the wrapped function.
      return a >= 3f && a <= 7f && b >= 1f && b <= 6f ? 35.43f : flat(x, z);
    }

    internal float LedgedGround(int x, int z) => ledged.BedAt(x, z);
  }

  private sealed class Rebuild
  {
    public List<long> zones;
    public Dictionary<long, bool[]> foreign;
    public BodyMesh.Record record;
    public Dictionary<long, float[]> ground;
    public Dictionary<long, float[]> natural;
    public BodyMesh.WallLine line;
    public Dictionary<long, DamBody.Chunk> again;
    public Dictionary<long, DamBody.Chunk> built;

    /// <summary>
    /// Zones with no entry in `foreign` pass a null cut, because TryGetValue leaves the array at
    /// its default.
    /// </summary>
    internal Dictionary<long, DamBody.Chunk> Build()
    {
      Dictionary<long, DamBody.Chunk> chunks = new();
      foreach (long zone in zones)
      {
        foreign.TryGetValue(zone, out bool[] cut);
        chunks[zone] = DamBody.DamChunk(record, (int)(zone >> 32), (int)(uint)zone, ValleyLevel, 34.1f, Ground, Natural, cut, line, null, null);
      }
      return chunks;
    }

    internal float Ground(int x, int z) => DamBody.ZoneGround(ground, x, z);

    internal float Natural(float x, float z) => DamBody.ZoneNode(natural, x, z);

    /// <summary>
    /// Compares both hashes against the chunk in `again` under the same key. The dictionary indexer
    /// throws if that key is missing.
    /// </summary>
    internal bool Same(KeyValuePair<long, DamBody.Chunk> z) =>
      again[z.Key].Hash == z.Value.Hash && again[z.Key].CellsHash == z.Value.CellsHash;

    /// <summary>
    /// Water and Cap find the built chunk by the point's zone key. With no chunk, Water returns
    /// false with y as NaN and Cap returns NaN.
    /// </summary>
    internal bool Water(float x, float z, out float y)
    {
      y = float.NaN;
      return built.TryGetValue(DamBody.Key(DamBody.ZoneOf(x), DamBody.ZoneOf(z)), out DamBody.Chunk c) && c.Field.At(x, z, out y);
    }

    internal float Cap(float x, float z) =>
      built.TryGetValue(DamBody.Key(DamBody.ZoneOf(x), DamBody.ZoneOf(z)), out DamBody.Chunk c) ? c.Field.Cap(x, z) : float.NaN;
  }

  /// <summary>
  /// Auto layout lets the runtime order these fields as it chooses, so the frame structs carry no
  /// fixed memory layout.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
  private struct HeadFrame
  {
    public TestDam t;
    public float head;
  }

  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
  private struct ChunkFrame
  {
    public List<DamBody.Chunk> chunks;
  }

  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
  private struct FlowFrame
  {
    public Vector2 at;
    public float depth;
    public float speed;
    public float q;
    public SheetMesh.Height solid;
  }

  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
  private struct StretchFrame
  {
    public SheetMesh.Stretch st;
    public BodyMesh.WallLine w;
  }

  internal struct TopDrawn
  {
    public float Width, Across, Falls, Lowest;
    public int Landed, Columns;
    public bool Ok;
  }
}
