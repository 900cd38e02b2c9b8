using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo;

// The world's rivers and lakes as a network, and the rivers whose mouths end in a pool of water
// below sea level that reaches no other body.
internal static class Tidy
{
  /// <summary>
  /// Near stays null until Index first builds it. Lakes are numbered after Bodies everywhere an
  /// index can mean either.
  /// </summary>
  internal sealed class Network
  {
    public List<Body> Bodies;
    public List<Vector2[]> Lakes;
    public HashSet<long> Lines;
    public Func<float, float, float> Ground;
    public Func<float, float, Heightmap.Biome> Biome;
    public float Ocean;
    public Func<float, float, float> Water;
    public Dictionary<long, List<int>> Near;
  }

  internal struct Body { public Guid Id; public Vector3[] Knots; }

  /// <summary>
  /// System holds body indices and lake indices, the lakes offset by the body count.
  /// </summary>
  internal struct DeadEnd
  {
    public Vector3 Mouth;
    public Vector2 Direction;
    public HashSet<long> Pool;
    public float Width;
    public float Length;
    public bool LakeUpstream;
    public Heightmap.Biome Biome;
    public HashSet<int> System;
  }

  // The pool grid's cell size, in metres.
  internal const float Cell = 8.0f;
  private const float Join = 12.0f;      // knots within this of a body's end count as the same point
  private const float Grid = 64.0f;      // the cell size of the spatial index
  private const int MaxPool = 1500;      // most cells one pool may spread; above are the sea's

  // The rivers and lakes read from the world's water, every river downstream-first, with the
  // cells near the given channels and the generator's ground and biome.
  internal static Network Snapshot(Channel[] rivers)
  {
    RiversAndLakes.Water water = RiversAndLakes.Read();
    if (water == null) return null;
    Network net = new Network
    {
      Bodies = new List<Body>(),
      Lakes = water.Lakes.Select(l => l.Outline).ToList(),
      Lines = new HashSet<long>(),
    };
    foreach (RiversAndLakes.River river in water.Rivers)
    {
      Vector3[] knots = river.Knots;
      // Reversed only when the first knot is lower, so the last knot is the lower end. Equal
      // heights keep the generator's order.
      if (knots[0].y < knots[knots.Length - 1].y) knots = knots.Reverse().ToArray();
      net.Bodies.Add(new Body { Id = river.Id, Knots = knots });
    }
    // Each channel point marks its 8 m cell and the eight around it. A pool flood reaching any of
    // them is rejected.
    foreach (Channel channel in rivers)
      foreach (Vector2 point in channel.At)
        for (int i = (int)Math.Floor(point.x / Cell), j = (int)Math.Floor(point.y / Cell), di = -1; di <= 1; di++)
          for (int dj = -1; dj <= 1; dj++) net.Lines.Add(CurrentField.Key(i + di, j + dj));
    WorldGenerator wg = WorldGenerator.instance;
    net.Ground = (x, z) => wg.GetHeight(x, z);
    net.Biome = (x, z) => wg.GetBiome(x, z, 0.02f, false);
    net.Ocean = ZoneSystem.instance.m_waterLevel;
    float sea = net.Ocean;
    net.Water = (x, z) => sea;
    return net;
  }

  // Bodies whose downstream end reaches no other body or lake but stands by water below sea
  // level: each with its pool, its direction and its whole upstream system.
  internal static List<DeadEnd> DeadEnds(Network net)
  {
    List<Body> bodies = net.Bodies;
    int n = bodies.Count;
    Index(net);
    int[] downstream = new int[n];                       // where each body leaves for: a body or a lake
    // Sized for lakes too, since a body's downstream target may be a lake index.
    List<int>[] feeders = new List<int>[n + net.Lakes.Count];
    for (int i = 0; i < n; i ++)
    {
      Vector3[] knots = bodies[i].Knots;
      Vector3 downEnd = knots[knots.Length - 1];
      downstream[i] = WaterAt(net, downEnd.x, downEnd.z, Join, i);
      if (downstream[i] >= 0) (feeders[downstream[i]] ?? (feeders[downstream[i]] = new List<int>())).Add(i);
      // An upstream end touching a lake makes the lake a feeder. That is how lakes enter a system
      // and set LakeUpstream.
      int upA = WaterAt(net, knots[0].x, knots[0].z, Join, i);
      if (upA >= n) (feeders[i] ?? (feeders[i] = new List<int>())).Add(upA);
    }
    List<DeadEnd> offers = new List<DeadEnd>();
    for (int i = 0; i < n; i ++)
    {
      if (downstream[i] >= 0) continue;
      Vector3[] knots = bodies[i].Knots;
      Vector3 end = knots[knots.Length - 1];
      Vector3 upstream = knots[knots.Length - 2];
      // Walks back over knots still within Join of the mouth. Direction is taken from the farthest
      // of them, or from the second-last knot if even that is beyond Join.
      for (int k = knots.Length - 2; k >= 0 && Geometry.Flat(end - knots[k]) < Join; k--) upstream = knots[k];
      HashSet<long> pool = Pool(end.x, end.z, net.Lines, net.Ground, net.Ocean);
      if (pool == null) continue;
      HashSet<int> system = new HashSet<int>();   // this body's whole upstream tree
      {
        Stack<int> todo = new Stack<int>();
        todo.Push(i);
        // HashSet.Add failing skips bodies already reached, so shared or looping feeders are
        // walked once.
        while (todo.Count > 0) { int b = todo.Pop(); if (!system.Add(b)) continue; if (feeders[b] != null) foreach (int f in feeders[b]) todo.Push(f); }
      }
      // Width is the side of a square of the pool's area: 100 cells give 80 m. Length counts
      // bodies only, never lakes.
      offers.Add(new DeadEnd
      {
        Mouth = end,
        Direction = new Vector2(end.x - upstream.x, end.z - upstream.z).normalized,
        Pool = pool,
        Width = (float)Math.Sqrt(pool.Count) * Cell,
        Length = system.Where(c => c < n).Sum(c => Geometry.Length3D(bodies[c].Knots)),
        LakeUpstream = system.Any(c => c >= n),
        Biome = net.Biome(end.x, end.z),
        System = system,
      });
    }
    return offers;
  }

  // The first body or lake within reach of a map point; lakes are numbered after the bodies.
  internal static int WaterAt(Network net, float x, float z, float reach, int self = -1)
  {
    Index(net);
    int bodies = net.Bodies.Count;
    // With reach 12 the span is one cell, so a 3x3 block of 64 m cells is searched. The first hit
    // in scan order is returned, not the nearest.
    int span = (int)Math.Ceiling(reach / Grid);
    int i0 = (int)Math.Floor(x / Grid), j0 = (int)Math.Floor(z / Grid);
    for (int i = i0 - span; i <= i0 + span; i ++)
      for (int j = j0 - span; j <= j0 + span; j ++)
        if (net.Near.TryGetValue(CurrentField.Key(i, j), out List<int> list))
          foreach (int b in list)
          {
            if (b == self) continue;
            if (b < bodies ? Geometry.DistanceToLine(net.Bodies[b].Knots, x, z) < reach
                           : InLake(net.Lakes[b - bodies], x, z, reach)) return b;
          }
    return -1;
  }

  // Each grid cell -> the bodies with a knot or a 32 m step between knots in it, and the lakes
  // with an outline point in it.
  private static void Index(Network net)
  {
    // Locked and checked so the index is built only once, even when callers race.
    lock (net)
    {
      if (net.Near != null) return;
      Dictionary<long, List<int>> near = new Dictionary<long, List<int>>();
      void Note(float x, float z, int node)
      {
        long key = CurrentField.Key((int)Math.Floor(x / Grid), (int)Math.Floor(z / Grid));
        if (!near.TryGetValue(key, out List<int> list)) near[key] = list = new List<int>();
        // Skips only a repeat of the same node in a row; a body re-entering a cell is listed
        // again.
        if (list.Count == 0 || list[list.Count - 1] != node) list.Add(node);
      }
      for (int b = 0; b < net.Bodies.Count; b ++)
      {
        Vector3[] knots = net.Bodies[b].Knots;
        for (int k = 0; k < knots.Length; k ++)
        {
          Note(knots[k].x, knots[k].z, b);
          if (k == 0) continue;
          // The 32 m steps register long segments in the cells they cross, not just at their
          // knots.
          for (float t = 32.0f; t < Geometry.Flat(knots[k] - knots[k - 1]); t += 32.0f)
          {
            Vector3 between = Vector3.MoveTowards(knots[k - 1], knots[k], t);
            Note(between.x, between.z, b);
          }
        }
      }
      for (int lk = 0; lk < net.Lakes.Count; lk ++)
        foreach (Vector2 point in net.Lakes[lk]) Note(point.x, point.y, net.Bodies.Count + lk);
      net.Near = near;
    }
  }

  private static bool InLake(Vector2[] outline, float x, float z, float reach)
  {
    if (Geometry.Inside(outline, x, z)) return true;
    Vector2 p = new Vector2(x, z);
    for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
    {
      Vector2 a = outline[j], b = outline[i] - a;
      // The floor on the divisor keeps a repeated outline point from dividing by zero.
      float t = Mathf.Clamp01(Vector2.Dot(p - a, b) / Math.Max(1e-6f, b.sqrMagnitude));
      if (Vector2.Distance(p, a + t * b) < reach) return true;
    }
    return false;
  }

  // Floods the below-sea cells from one near the point; none when the flood touches a river's
  // cells or grows past the cap.
  private static HashSet<long> Pool(float x, float z, HashSet<long> lines, Func<float, float, float> ground, float ocean)
  {
    long seed = long.MinValue;
    int cell = (int)Math.Floor(x / Cell), row = (int)Math.Floor(z / Cell);
    // Searches squares of up to 3 cells around the point for a cell 5 cm below sea level to flood
    // from.
    for (int radius = 0; radius <= 3 && seed == long.MinValue; radius++)
      for (int di = -radius; di <= radius && seed == long.MinValue; di++)
        for (int dj = -radius; dj <= radius && seed == long.MinValue; dj++)
        {
          int i = cell + di, j = row + dj;
          if (ground((i + 0.5f) * Cell, (j + 0.5f) * Cell) < ocean - 0.05f) seed = CurrentField.Key(i, j);
        }
    if (seed == long.MinValue) return null;
    HashSet<long> pool = new HashSet<long> { seed };
    Queue<long> todo = new Queue<long>();
    todo.Enqueue(seed);
    while (todo.Count > 0)
    {
      long key = todo.Dequeue();
      // Checked on dequeue, so every flooded cell is tested against the channels. The cap of 1500
      // cells (about 96,000 m²) can be overrun by one ring before it trips.
      if (lines.Contains(key) || pool.Count > MaxPool) return null;
      // Decodes i from the high 32 bits and j from the low 32.
      int i = (int)(key >> 32), j = (int)(key & 0xFFFFFFFF);
      foreach (long next in new[] { CurrentField.Key(i + 1, j), CurrentField.Key(i - 1, j), CurrentField.Key(i, j + 1), CurrentField.Key(i, j - 1) })
      {
        if (pool.Contains(next)) continue;
        if (ground((((int)(next >> 32)) + 0.5f) * Cell, (((int)(next & 0xFFFFFFFF)) + 0.5f) * Cell) >= ocean - 0.05f) continue;
        pool.Add(next);
        todo.Enqueue(next);
      }
    }
    return pool;
  }
}
