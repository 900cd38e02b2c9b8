using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Dalvavo;

// The generator's rivers and streams as channels: the same curved centreline the generator uses,
// cut to the stretches below sea level and outside open water.
internal static class VanillaSource
{
  // Every river and stream, stepped along its curve; each run of at least six points that is
  // neither open water nor above sea level becomes a channel, widened by up to two points of
  // open water at either end.
  internal static Channel[] Channels(WorldGenerator world)
  {
    float ocean = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    List<Channel> channels = new List<Channel>();
    // Kept as a set to tell streams apart inside the joined list.
    HashSet<WorldGenerator.River> streams = new HashSet<WorldGenerator.River>(world.GetStreams());
    foreach (WorldGenerator.River river in world.GetRivers().Concat(streams))
    {
      bool stream = streams.Contains(river);
      float length = Vector2.Distance(river.p0, river.p1);
      // Anything under 16 m would give fewer than three points.
      if (length < 16f) continue;
      Vector2 dir = (river.p1 - river.p0).normalized;
      Vector2 side = new Vector2(-dir.y, dir.x);
      const float step = 8.0f;          // metres between path points
      List<Vector2> path = new List<Vector2>();
      // The last point can fall up to 8 m short of p1. The offset is zero at t = 0, so the path
      // starts at p0.
      for (float t = 0f; t <= length; t += step)
      {
        float wave = t / river.curveWavelength;
        float offset = (float)(Math.Sin(wave) * Math.Sin(wave * 0.6341199874877930) * Math.Sin(wave * 0.3341200053691864) * river.curveWidth);
        path.Add(river.p0 + dir * t + side * offset);
      }
      float width = 0.5f * (river.widthMin + river.widthMax);
      // Open water around the course, then the ground under each point.
      bool[] wide = OpenWater(world, path, width, ocean);
      float[] ground = new float[path.Count];
      // Each iteration writes only its own slot, so the parallel loop shares no writes.
      Parallel.For(0, path.Count, k => { ground[k] = world.GetHeight(path[k].x, path[k].y); });
      bool[] banked = new bool[path.Count];
      for (int k = 0; k < path.Count; k ++) banked[k] = ground[k] > ocean - 0.3f;
      for (int i = 0; i < path.Count; i ++)
      {
        if (wide[i] || banked[i]) continue;
        int from = i;
        while (i < path.Count && !wide[i] && !banked[i]) i ++;
        // Runs under six points (about 40 m) make no channel.
        if (i - from < 6) continue;
        int low = from, high = i;
        while (low > 0 && from - low < 2 && wide[low - 1] && !banked[low - 1]) low --;
        while (high < path.Count && high - i < 2 && wide[high] && !banked[high]) high ++;
        channels.Add(Stretch(world, path, low, high, width, ocean, stream));
      }
    }
    return channels.ToArray();
  }

  private const int WaterStep = 4;

  // Per group of four path points: open water when at least 12 of 16 points on a ring around the
  // group's first point lie a metre below sea level.
  private static bool[] OpenWater(WorldGenerator world, List<Vector2> path, float width, float ocean)
  {
    int n = path.Count;
    int groups = (n + WaterStep - 1) / WaterStep;
    bool[] openAt = new bool[groups];
    // Rings are never under 80 m, so narrow rivers look past their own banks.
    float reach = Math.Max(80f, width);
    Parallel.For(0, groups, k =>
    {
      Vector2 p = path[Math.Min(n - 1, k * WaterStep)];
      int wet = 0;
      for (int i = 0; i < 16; i ++)
      {
        float ang = i * Mathf.PI / 8f;
        if (world.GetHeight(p.x + reach * Mathf.Cos(ang), p.y + reach * Mathf.Sin(ang)) < ocean - 1f) wet ++;
      }
      openAt[k] = wet >= 12;
    });
    bool[] open = new bool[n];
    // Point i reads group (i+2)/4, so each group covers the points two either side of its sample.
    // Point 5 reads group 1, sampled at point 4.
    for (int i = 0; i < n; i ++) open[i] = openAt[Math.Min(groups - 1, (i + 2) / WaterStep)];
    return open;
  }

  private const int Spill = 2;

  // Streams run at this share of a river's speed.
  private const float StreamSpeed = 0.6f;

  private static Channel Stretch(WorldGenerator world, List<Vector2> path, int from, int to, float width, float ocean, bool stream)
  {
    List<Vector2> points = path.GetRange(from, to - from);
    // Rivers are turned so the first point is the wetter end; streams keep the generator's order.
    if (!stream && Wetness(world, points[points.Count - 1], ocean) > Wetness(world, points[0], ocean)) points.Reverse();
    int k = points.Count;
    Vector2[] up = new Vector2[k];
    float[] at = new float[k], depth = new float[k];
    for (int i = 0; i < k; i ++)
    {
      // Central difference inside, one-sided at either end.
      up[i] = (points[Math.Min(i + 1, k - 1)] - points[Math.Max(i - 1, 0)]).normalized;
      at[i] = width;
      // Depth below sea level, kept between 0.5 and 10 m.
      depth[i] = Mathf.Clamp(ocean - world.GetHeight(points[i].x, points[i].y), 0.5f, 10f);
    }
    return new Channel
    {
      At = points.ToArray(), Up = up, Width = at, Depth = depth,
      SpeedScale = CurrentField.VanillaSpeed.Value * (stream ? StreamSpeed : 1f),
    };
  }

  // The share of points on rings of 100 to 400 m around a point that lie a metre below sea level.
  private static float Wetness(WorldGenerator world, Vector2 p, float ocean)
  {
    int wet = 0, total = 0;
    // Four rings of 16 samples: 64 in all.
    for (float reach = 100f; reach <= 400f; reach += 100f)
      for (int i = 0; i < 16; i ++)
      {
        float angle = i * Mathf.PI / 8f;
        if (world.GetHeight(p.x + reach * Mathf.Cos(angle), p.y + reach * Mathf.Sin(angle)) < ocean - 1f) wet ++;
        total ++;
      }
    return (float)wet / total;
  }
}
