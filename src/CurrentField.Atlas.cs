using System;
using UnityEngine;

namespace Dalvavo;

internal static partial class CurrentField
{
  /// <summary>
  /// The flow map of a world the atlas was asked for, in the flow-map viewer's format: the
  /// live field when it is this world's and ready, else a field built for these rivers, kept
  /// in atlas until a map of another world is asked for. One is built at a time; seed is what
  /// the map shows as its seed (null for none). Runs on a worker.
  /// </summary>
  internal static string AtlasMap(WorldGenerator wg, Channel[] rivers, string world, string from, string seed, string preset)
  {
    lock (atlasBuild)
    {
      Field f = field is { Ready: true, Points: not null } live && live.World == wg ? live : null;
      if (f == null && atlas is { } kept && kept.World == wg && kept.Settings == Settings()) f = kept;
      if (f == null)
      {
        f = new Field { Ocean = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f, Generated = wg.GetHeight, World = wg, Extent = WorldExtent.Of(wg), Settings = Settings(), Seed = wg.GetSeed() };
        Status.Write("atlas: " + world + ": " + BuildPoints(f, rivers));
        f.Ready = true;
        if (SeaWanted())
        {
          OceanCurrents sea = OceanCurrents.Solve(f.Generated, f.Ocean, f.Extent.Edge, f.Seed);
          f.Pools = Whirlpools.Find(sea, f.Generated, f.Ocean, f.World);
          f.Sea = sea;
        }
        f.SeaDone = true;
        atlas = f;
      }
      // A world of the atlas is shown at noon of its first day, with the tide of that day.
      double moon = TideTime.MoonAt(0d, out double monthDays);
      return FlowMapJson(f, world, from, 0.5f, null, seed, preset, false, 0d, moon, monthDays);
    }
  }
}
