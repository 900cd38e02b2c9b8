using System;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;

namespace Dalvavo {
  // The tide the Deep North's ice lets through: full where there is none, less of it the
  // closer that ice comes.
  internal static class NorthIce {
    /// <summary>
    /// Reach is 136 m. It just exceeds 135.8 m, the distance from a zone's middle to the far
    /// corners of its diagonal neighbours (√(96² + 96²)). So every corner IcedFor checks gives a
    /// share of 0, while the next ring's nearest corners lie 163 m off. Most, 1160 m, is where the
    /// share reaches 1.
    /// </summary>
    internal const float Reach = 136f;
    internal const float Band = 1024f;
    internal const float Most = Reach + Band;

    // The share of the tide per zone, once decided.
    private static readonly ConcurrentDictionary<long, float> shares = new ConcurrentDictionary<long, float>();
    // The nine levels around each zone, blended bilinearly, so neighbouring zones agree
    // where they meet.
    private static readonly ConcurrentDictionary<long, float[]> blocks = new ConcurrentDictionary<long, float[]>();

    // The steepest the streams may change from one metre to the next.
    internal static readonly float StreamStep = (float)Math.Sqrt(2d) * 1.5f / Band + 1e-05f;

    // The fraction of the tide a zone lets through: 1 far from the Deep North's ice, 0 where
    // the ice can be met. Unknown zones are full.
    internal static float Share(float x, float z) {
      // Zones are 64 m squares centred on multiples of 64. For example, x from -32 up to just
      // under 32 is zone 0, and x = 32 is zone 1.
      return ShareOf((int)Math.Floor((x + 32f) / 64f), (int)Math.Floor((z + 32f) / 64f));
    }
    private static float ShareOf(int zx, int zz) {
      var key = CurrentField.Key(zx, zz);
      float share;
      if (shares.TryGetValue(key, out share)) return share;
      var world = WorldGenerator.instance;
      // Before the world is ready this answers the whole tide without caching it, so the zone is
      // judged again once the world is ready.
      if (!Ready(world)) return 1f;
      share = ShareFor(zx, zz, (x, z) => North(world, x, z));
      shares[key] = share;
      return share;
    }

    // The share of the tide's streams at a spot: bilinear over the levels of the zones around
    // it, none in a zone beside one without any tide.
    internal static float Stream(float x, float z) {
      int zx = (int)Math.Floor((x + 32f) / 64f), zz = (int)Math.Floor((z + 32f) / 64f);
      long key = CurrentField.Key(zx, zz);
      float[] block;
      if (!blocks.TryGetValue(key, out block)) {
        // As with shares, nothing is cached before the world is ready.
        if (!Ready(WorldGenerator.instance)) return 1f;
        blocks[key] = block = Block(zx, zz, (i, j) => Node(i, j, ShareOf));
      }
      return Blend(x, z, zx, zz, block);
    }

    // The shares for a given world: the real ones while it is the live one, the whole tide
    // everywhere otherwise.
    internal static Func<float, float, float> ShareIn(WorldGenerator world) {
      // Only the live world gets real shares, because the caches hold only the live world's zones.
      return Live(world) ? Share : (x, z) => 1f;
    }
    internal static Func<float, float, float> StreamIn(WorldGenerator world) {
      return Live(world) ? Stream : (x, z) => 1f;
    }

    internal static bool Live(WorldGenerator world) { return world != null && world == WorldGenerator.instance; }

    // Whether the live world's zones can be judged yet.
    internal static bool Known { get { return Ready(WorldGenerator.instance); } }

    // A zone's level, or none where any of the nine zones around it has no tide.
    internal static float Node(int zx, int zz, Func<int, int, float> share) {
      // The zone itself is in its block. So a zone with no tide zeroes its own node and its eight
      // neighbours' nodes, and the blend is then 0 anywhere inside it.
      bool freeFlow = NorthIce.Block(zx, zz, share).Any(s => s <= 0f);
      return freeFlow ? 0f : share(zx, zz);
    }
    // The values of the nine zones around one, in reading order.
    internal static float[] Block(int zx, int zz, Func<int, int, float> share) {
      float[] block = new float[9];
      // The index is (j+1)*3 + (i+1), with i along x and j along z; block[4] is the zone itself.
      for (int j = -1; j <= 1; j++) for (int i = -1; i <= 1; i++)
          block[(j + 1) * 3 + i + 1] = share(zx + i, zz + j);
      return block;
    }
    internal static float Blend(float x, float z, int zx, int zz, float[] block) {
      // dx and dz lie in [-0.5, 0.5). Below 0 the spot pairs with the west or south neighbour,
      // otherwise with the east or north one, and u and v are the fractions between zone middles.
      // At a middle the result is block[4]. At x = zx*64 + 16, u is 0.25, giving 75% of the zone's
      // own value and 25% of its east neighbour's. Two zones meeting at an edge lerp the same pair
      // of values there, so the field has no seams.
      float dx = x / 64f - zx, dz = z / 64f - zz;
      int i = dx < 0f ? 0 : 1;
      bool up = !(dz < 0f);
      float u = dx < 0f ? dx + 1f : dx, v = dz < 0f ? dz + 1f : dz;
      int o = (up ? 1 : 0) * 3 + i;
      return Mathf.Lerp(Mathf.Lerp(block[o], block[o + 1], u), Mathf.Lerp(block[o + 3], block[o + 4], u), v);
    }

    // Whether the Deep North's ice can lie in a zone or beside it.
    internal static bool Iced(WorldGenerator world, int zx, int zz) {
      if (world == null) return false;
      // The live world goes through the cached share, which is 0 exactly where the corner test
      // would hold (see Reach).
      if (world == WorldGenerator.instance) return Share(zx * 64f, zz * 64f) <= 0f;
      return Ready(world) && IcedFor(zx, zz, (x, z) => North(world, x, z));
    }
    internal static bool IcedFor(int zx, int zz, Func<float, float, bool> north) {
      // This walks the 4×4 corners of the zone and its eight neighbours, from 96 m short of the
      // middle to 96 m past it on each axis.
      for (int j = -1; j <= 2; j++) for (int i = -1; i <= 2; i++)
          if (north(zx * 64f - 32f + 64f * i, zz * 64f - 32f + 64f * j)) return true;
      return false;
    }

    // A new map: the answers were for the old one's zones.
    internal static void Reset() { shares.Clear(); blocks.Clear(); }

    private static bool North(WorldGenerator world, float x, float z) {
      return (world.GetBiomeSector(x, z, false).Biome & Heightmap.Biome.DeepNorth) != 0;
    }
    private static bool Ready(WorldGenerator world) {
      if (world == null) return false;
      // Until the origin's sector is something other than the two empty ones, nothing is judged or
      // cached.
      var me = world.GetBiomeSector(0f, 0f, false);
      return me != null && me != BiomeSector.EmptyMeadows && me != BiomeSector.EmptyBlackForest;
    }

    internal static float ShareFor(int zx, int zz, Func<float, float, bool> north) {
      float cx = zx * 64f, cz = zz * 64f;
      var nearest = float.MaxValue;
      // 1160 / 64 is 18.1, so 19 rounded up, plus one, gives 20 rings of corners, which cover
      // Most. Rows beyond Most are skipped.
      int span = (int)Math.Ceiling(Most / 64f) + 1;
      for (int j = -span; j <= span; j++) {
        float ez = cz - 32f + 64f * j, dz = ez - cz;
        if (Math.Abs(dz) > Most) continue;
        for (int i = -span; i <= span; i++) {
          float ex = cx - 32f + 64f * i;
          float d = (ex - cx) * (ex - cx) + dz * dz;
          // The distance checks come first, so the biome lookup runs only for a corner that would
          // be nearer.
          if (d < nearest && d <= Most * Most && north(ex, ez)) nearest = d;
        }
      }
      // With no Deep North corner within Most, Fade clamps float.MaxValue to 1.
      return Fade(nearest == float.MaxValue ? float.MaxValue : (float)Math.Sqrt(nearest));
    }
    // 0 inside the reach, 1 from the band's far end on.
    internal static float Fade(float distance) {
      // This is a smoothstep, flat at both ends. For example, at 648 m p is 0.5 and the share is
      // 0.5.
      float p = Mathf.Clamp01((distance - Reach) / Band);
      return p * p * (3 - 2 * p);
    }

    // The Deep North's ice's grip on a spot: why it says nothing there, or null
    // where it says all of it.
    internal static string Why(Vector3 at) {
      float share = Share(at.x, at.z);
      return share >= 1f ? null : share <= 0f
        ? "none of it here: the Deep North's ice can lie in this zone or the next (laid at the sea's usual level, so the tide would drown it)"
        : FormattableString.Invariant($"{share * 100f:0}% of it here, fading out toward the Deep North's ice");
    }

    internal static string Here(Vector3 at) {
      string tide = Why(at), streams = StreamWhy(at);
      // This is empty when both are whole; otherwise it opens with ". " so it can follow a
      // sentence.
      return tide == null && streams == null ? ""
        : ". Where you are, the tide's rise and fall: " + (tide ?? "all of it here") + "; its streams: " + (streams ?? "all of them here");
    }

    // The tide's streams' grip on a spot: why they say nothing there, or null where
    // they say all of it.
    internal static string StreamWhy(Vector3 at) {
      float share = Stream(at.x, at.z);
      return share >= 1f ? null : share <= 0f
        ? "none of them here: the tide doesn't rise or fall over the Deep North's ice, so nothing drives them"
        : FormattableString.Invariant($"{share * 100f:0}% of them here, fading out toward the Deep North's ice");
    }

    // The cases: a straight edge, a lone corner and the game's own Deep North line, the first
    // two also checked against the distance to their nearest corner.
    internal static bool Test(out string what) {
      // On the straight edge the nearest corner is always 32 m aside, and 8032 is the first corner
      // row at or past z = 8000. The lone corner's 1056 and 2016 lie on the corner grid.
      var cases = new (string name, Func<float, float, bool> north, Func<int, int, float> corner, int x0, int x1, int z0, int z1)[] {
        ("a straight edge", (x, z) => z >= 8000f, (zx, zz) => Mathf.Sqrt(32f * 32f + Mathf.Pow(Math.Max(32f, 8032f - zz * 64f), 2f)), -2, 2, 100, 140),
        ("a lone corner", (x, z) => Math.Abs(x - 1056f) < 1f && Math.Abs(z - 2016f) < 1f, (zx, zz) => Mathf.Sqrt((1056f - zx * 64f) * (1056f - zx * 64f) + (2016f - zz * 64f) * (2016f - zz * 64f)), -6, 40, 8, 56),
        ("the game's Deep North line", (x, z) => WorldGenerator.IsDeepnorth(x, z), null, -20, 20, 100, 140),
      };
      // The most neighbouring zones may differ by.
      const float Limit = 0.09385f;

      float maxStep = 0f;
      int cold = 0, warm = 0, fading = 0;
      var left = new System.Collections.Generic.List<string>();
      foreach (var c in cases) {
        int w = c.x1 - c.x0 + 1;
        float[] field = new float[w * (c.z1 - c.z0 + 1)];
        for (int zz = c.z0; zz <= c.z1; zz++) for (int zx = c.x0; zx <= c.x1; zx++) {
          float tide = field[(zz - c.z0) * w + zx - c.x0] = ShareFor(zx, zz, c.north);
          // A zone whose surrounding corners can be Deep North must keep no tide, and any other
          // zone must keep some.
          if (IcedFor(zx, zz, c.north)) { cold++; if (tide != 0f) left.Add(FormattableString.Invariant($"{c.name}: zone ({zx}, {zz}) can have ice but keeps {tide:0.000} of the tide")); }
          else if (tide == 0f) left.Add(FormattableString.Invariant($"{c.name}: zone ({zx}, {zz}) can't have ice but has no tide"));
          if (tide < 0f || tide > 1f) left.Add(FormattableString.Invariant($"{c.name}: zone ({zx}, {zz}) keeps {tide:0.000} of the tide"));
          if (tide == 1f) warm++;
          else if (tide > 0f && tide < 1f) fading++;
          if (c.corner != null && Math.Abs(tide - Fade(c.corner(zx, zz))) > 1e-5f)
            left.Add(FormattableString.Invariant($"{c.name}: zone ({zx}, {zz}) keeps {tide:0.0000}, {Fade(c.corner(zx, zz)):0.0000} by its nearest corner"));
        }
        for (int zz = c.z0; zz <= c.z1; zz++) for (int zx = c.x0; zx <= c.x1; zx++) {
          int i = (zz - c.z0) * w + zx - c.x0;
          if (zx < c.x1) maxStep = Math.Max(maxStep, Math.Abs(field[i + 1] - field[i]));
          if (zz < c.z1) {
            maxStep = Math.Max(maxStep, Math.Abs(field[i + w] - field[i]));
            if (c.name == "a straight edge" && field[i + w] > field[i]) left.Add(FormattableString.Invariant($"a straight edge: more tide nearer the ice at zone ({zx}, {zz + 1})"));
          }
        }
      }
      var fadeSlope = 0f;
      // This walks the fade a metre at a time past Most. It must never fall, and no step may
      // exceed 1.5 / Band.
      for (float r = 0f; r < NorthIce.Most + 64f; r++) {
        float reach = Fade(r + 1f) - Fade(r);
        fadeSlope = Math.Max(fadeSlope, Math.Abs(reach));
        if (reach < 0f) left.Add(FormattableString.Invariant($"the fade falls back at {r:0} m"));
      }
      if (Fade(Reach) != 0f || Fade(Most) != 1f || Fade(float.MaxValue) != 1f || fadeSlope > 1.5f / Band + 1e-5f)
        left.Add(FormattableString.Invariant($"the fade: {Fade(Reach):0.000} at {Reach:0} m, {Fade(Most):0.000} at {Most:0} m, steepest {fadeSlope * 1000f:0.000} a km"));
      if (ShareFor(0, 0, (x, z) => false) != 1f)
        left.Add("no Deep North anywhere, yet less than the whole tide");
      // 64 m × 1.5 / 1024 gives 0.09375, the steepest change between zone middles; Limit adds
      // 0.0001.
      if (maxStep > Limit)
        left.Add(FormattableString.Invariant($"neighbouring zones differ by {maxStep * 100f:0.0}% of the tide (at most {Limit * 100f:0.0}%)"));
      if (cold == 0 || warm == 0 || fading == 0)
        left.Add("the cases miss the ice, the band or the open sea");
      // At most four faults are named, and the rest are counted.
      what = left.Count == 0
        ? FormattableString.Invariant($"the tide over the Deep North's ice: none on all {cold} zones its ice can reach (their own or their neighbours' corners Deep North), all of it on {warm} zones 1160 m or more off, fading over {fading} between, at most {maxStep * 100f:0.0}% of it between neighbouring zones (a straight edge, a lone corner, the game's own Deep North line)")
        : "the tide over the Deep North's ice: " + string.Join("; ", left.GetRange(0, Math.Min(4, left.Count))) + (left.Count > 4 ? FormattableString.Invariant($" (and {left.Count - 4} more)") : "");
      return left.Count == 0;
    }

    // Whether the ice removes the tide's streams: none where it can lie, all of them where the
    // zone and its neighbours keep the whole tide, the level's own share at each zone's middle,
    // and no more than StreamStep from one metre to the next along each case's walk.
    internal static bool StreamTest(out string what) {
      var cases = new (string name, Func<float, float, bool> north, int x0, int x1, int z0, int z1, Vector2 from, Vector2 to)[] {
        ("a straight edge", (x, z) => z >= 8000f, -2, 2, 100, 140, new Vector2(10.3f, 6400f), new Vector2(10.3f, 8100f)),
        ("a lone corner", (x, z) => Math.Abs(x - 1056f) < 1f && Math.Abs(z - 2016f) < 1f, -6, 40, 8, 56, new Vector2(-300f, 700f), new Vector2(1056f, 2016f)),
        ("the game's Deep North line", (x, z) => WorldGenerator.IsDeepnorth(x, z), -20, 20, 100, 140, new Vector2(-900f, 6300f), new Vector2(600f, 8900f)),
      };
      int cold = 0, warm = 0, fading = 0;
      float steepest = 0f, slack = 0f;
      var left = new System.Collections.Generic.List<string>();
      foreach (var c in cases) {
        var zones = new System.Collections.Generic.Dictionary<long, float>();
        var fields = new System.Collections.Generic.Dictionary<long, float[]>();
        float ShareBesideIt(int a, int b) {
          long key = CurrentField.Key(a, b);
          float level;
          if (!zones.TryGetValue(key, out level)) zones[key] = level = ShareFor(a, b, c.north);
          return level;
        }
        float NodeBesideIt(int a, int b) { return Node(a, b, ShareBesideIt); }
        float RunStreams(float x, float z) {
          int ax = (int)Math.Floor((x + 32f) / 64f), az = (int)Math.Floor((z + 32f) / 64f);
          long key = CurrentField.Key(ax, az);
          float[] block;
          if (!fields.TryGetValue(key, out block)) fields[key] = block = Block(ax, az, NodeBesideIt);
          return Blend(x, z, ax, az, block);
        }

        for (int zz = c.z0; zz <= c.z1; zz++) for (int zx = c.x0; zx <= c.x1; zx++) {
          float zone = ShareBesideIt(zx, zz), midway = RunStreams(zx * 64f, zz * 64f);
          bool iced = IcedFor(zx, zz, c.north);
          // Beside the ice the zone keeps its level, but its node is 0, so its middle must read 0.
          // Slack records the most level lost this way.
          bool besideIce = !iced && Block(zx, zz, ShareBesideIt).Any(s => s <= 0f);
          bool whole = Block(zx, zz, NodeBesideIt).All(s => s == 1f);
          if (Math.Abs(midway - (besideIce ? 0f : zone)) > 1e-6f)
            left.Add(FormattableString.Invariant($"{c.name}: zone ({zx}, {zz}) streams {midway:0.0000} at its middle, its level {zone:0.0000}{(besideIce ? ", beside the ice" : "")}"));
          if (besideIce) slack = Math.Max(slack, zone);
          for (int k = 0; k < 81; k++) {
            // A 9×9 grid spanning 63.9 m keeps every point inside this zone, short of the next
            // zone's edge.
            float ox = zx * 64f - 32f + 63.9f * (k % 9) / 8f, oz = zz * 64f - 32f + 63.9f * (k / 9) / 8f;
            float share = RunStreams(ox, oz);
            if (share < 0f || share > 1f || (iced && share != 0f) || (whole && share != 1f)) {
              left.Add(FormattableString.Invariant($"{c.name}: {share:0.0000} of the streams at ({ox:0}, {oz:0}){(iced ? ", where the ice can lie" : whole ? ", where the whole tide is" : "")}"));
              // Only the first bad point per zone is reported, and points after it go uncounted.
              break;
            }
            cold += iced ? 1 : 0; warm += whole ? 1 : 0; fading += share > 0f && share < 1f ? 1 : 0;
          }
        }
        var unit = (c.to - c.from).normalized; float along = (c.to - c.from).magnitude;
        float prev = RunStreams(c.from.x, c.from.y);
        // Each walk runs from open sea to the ice, so it must start at 1 and end at 0.
        if (prev != 1f || RunStreams(c.to.x, c.to.y) != 0f) left.Add(FormattableString.Invariant($"{c.name}: the walk starts at {prev:0.000} of the streams and ends at {RunStreams(c.to.x, c.to.y):0.000}"));
        for (float m = 1f; m <= along; m++) { var at = c.from + unit * m; float share = RunStreams(at.x, at.y); steepest = Math.Max(steepest, Math.Abs(share - prev)); if (c.name == "a straight edge" && share > prev) left.Add(FormattableString.Invariant($"a straight edge: more of the streams nearer the ice at ({at.x:0}, {at.y:0})")); prev = share; }
      }
      if (steepest > StreamStep)
        left.Add(FormattableString.Invariant($"the streams change by {steepest * 100f:0.00}% of the tide's in a metre (at most {StreamStep * 100f:0.00}%)"));
      if (cold == 0 || warm == 0 || fading == 0)
        left.Add("the cases miss the ice, the band or the open sea");
      var level = new System.Collections.Generic.Dictionary<long, float>();
      // The whirlpool check gets its own cached share function over the straight edge, not the
      // live world.
      bool north = Whirlpools.IceTest(
        (x, z) => { int lx = (int)Math.Floor((x + 32f) / 64f), lz = (int)Math.Floor((z + 32f) / 64f); long key = CurrentField.Key(lx, lz); float share; if (!level.TryGetValue(key, out share)) level[key] = share = ShareFor(lx, lz, cases[0].north); return share; },
        out string nor);
      what = left.Count == 0 & north ? FormattableString.Invariant($"the tide's streams by the Deep North's ice: none at all {cold} points in zones its ice can reach, all of them at {warm} points of zones whose own and neighbours' tide is whole, fading over {fading} between, the level's share at each zone's middle (none beside the ice, where the level keeps up to {slack * 100f:0.0}%), at most {steepest * 100f:0.00}% of the tide's stream from one metre to the next (a straight edge, a lone corner, the game's own Deep North line); {nor}")
        : "the tide's streams by the Deep North's ice: " + string.Join("; ", left.GetRange(0, Math.Min(4, left.Count))) + (left.Count > 4 ? FormattableString.Invariant($" (and {left.Count - 4} more)") : "") + (north ? "" : "; " + nor);
      return left.Count == 0 & north;
    }
  }
}
