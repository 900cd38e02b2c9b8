using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Dalvavo;

// The troughs over whirlpools. Each mark sits where its whirlpool was found, and only its depth changes:
// it eases towards what the water there currently asks for, and the zones under it are marked for bending.
internal static class Funnels
{
   // How far a mark must move before anything is redone.
   internal const float Step = 0.01f;

   private const float Settle = 20f;

   // One entry per mark in the loaded world.
   internal sealed class Pit
   {
      public float  X, Z, Core, Reach;
      public float  Eased, Shown;
      public long[] Zones;
      public int    Index = -1;

      // Until the sea has been read once, a new mark starts at its first value rather than easing from zero.
      public bool Fresh = true;
   }

   private static readonly Dictionary<(int x, int z), Pit>   pits   = new();
   private static readonly Dictionary<long, List<Pit>> byZone = new();
   private static readonly HashSet<long>               dirty  = new();
   private static readonly Dictionary<long, int>       zoneVersions = new();
   private static int                                  zoneVersionsMade;
   private static readonly List<(int, int)>            gone   = new();

   // The sea the marks are held for, and whether it has been read at least once.
   private static Whirlpools of;
   private static bool       seeded;

   internal static bool Any
   {
      get;
      private set;
   }

   internal static int Stamp
   {
      get;
      private set;
   }

   // Times marks have been set to something different.
   internal static long Moves
   {
      get;
      private set;
   }

   // Looked up once rather than per mark per tick.
   private static bool crestLooked, crest;

   private static bool Crest
   {
      get
      {
         if (!crestLooked)
         {
            crestLooked = true;
            crest = Chainloader.PluginInfos.ContainsKey("com.norger.valheim.water");
         }
         return crest;
      }
   }

   // How fast Eased moves, in eye dip per second.
   private static float Rate()
   {
      float a = Whirlpools.EyeDip(Whirlpools.Funnel.Value,
         Whirlpools.Strength.Value * CurrentField.Tides.Value * (1f + Math.Abs(TideTime.SpringNeap.Value)));

      // The floor of Step per second keeps easing from stalling when the tide term comes out near
      // zero.
      return Math.Max(Step, 24.504423f / (float)TideTime.DayLength * a);
   }

   internal static void Tick(float dt)
   {
      Whirlpools     w   = CurrentField.PoolsNow;
      // With no sea but one on its way, the tick is skipped so marks don't start flattening
      // meanwhile; with no sea and none pending, every mark eases to flat.
      if (w == null && CurrentField.SeaPending) return;

      // While frozen, with the water plugin present, or with the water off, every trough eases to flat.
      float funnel = Whirlpools.Funnel.Value;
      float step   = Rate();
      bool  steady = Stage.Frozen;
      bool  paint  = !steady && !Crest && CurrentField.Enabled.Value && funnel > 0f;

      if (!ReferenceEquals(w, of))
      {
         // Every mark starts unmatched, and any the new sea doesn't claim keeps -1, eases to flat
         // and is then dropped.
         foreach (Pit p in pits.Values) p.Index = -1;

         for (int i = 0; w is not null && i < w.Count; i++)
         {
            Vector3 p   = w.Spot(i);
            // Spot gives the ground position in x and y and the core radius in z; the key rounds
            // to whole units, so (12.4, -3.6) is (12, -4).
            var     key = ((int)Mathf.Round(p.x), (int)Mathf.Round(p.y));

            // One already there with the same core is the same mark. Otherwise the zones of the one it
            // replaces are marked and a new mark takes its place.
            if (!pits.TryGetValue(key, out Pit pit) || pit.Core != p.z)
            {
               if (pit != null)
                  foreach (long z in pit.Zones) Mark(z);

               pits[key] = pit = new Pit
               {
                  X = p.x, Z = p.y, Core = p.z,

                  // Four core radii.
                  Reach = 4f * p.z,

                  Zones = ZonesOf(p.x, p.y, 4f * p.z)
               };
            }

            pit.Index = i;
         }

         of = w;
         // New marks bring new zones, so the per-zone lists are rebuilt.
         Index();
      }

      bool any = false;

      foreach (KeyValuePair<(int, int), Pit> kv in pits)
      {
         Pit p = kv.Value;
         float target = 0f;

         if (paint && p.Index >= 0)
            target = Whirlpools.EyeDip(funnel, of.SpinNow(p.Index));

         if (p.Fresh)
         {
            p.Fresh = false;

            // Before the loaded sea has been read, a new mark takes its value at once.
            if (!seeded) p.Eased = target;
         }

         // While frozen, flattening runs at no less than 0.2 per second.
         p.Eased = Mathf.MoveTowards(p.Eased, target, (steady ? Math.Max(step, 0.2f) : step) * dt);

         // Landing exactly on zero always redraws, so a leftover under Step never stays shown.
         if (Math.Abs(p.Eased - p.Shown) >= Step || (p.Eased == 0f && p.Shown != 0f))
         {
            p.Shown = p.Eased;
            foreach (long z in p.Zones) Mark(z);
            Stamp++;
            Moves++;
         }

         // Removed after the loop, since the dictionary can't change while it is enumerated.
         if (p.Index < 0 && p.Eased == 0f && p.Shown == 0f) gone.Add(kv.Key);
         any |= p.Shown > 0f;
      }

      if (gone.Count > 0)
      {
         foreach ((int, int) k in gone) pits.Remove(k);
         gone.Clear();
         // Dropped marks must leave the per-zone lists too.
         Index();
      }

      // Only once a real sea has been seen do later new marks ease in from zero.
      seeded |= w is not null;
      // Gates PitsOf, so with every mark flat no dip is looked up at all.
      Any = any;
   }

   // Every zone whose square comes within reach of the point.
   private static long[] ZonesOf(float x, float z, float reach)
   {
      var list = new List<long>();

      // Zones are 64 units wide and centred on multiples of 64: at x 100 with reach 40 the columns
      // run from 1 to 2.
      int x0 = (int)Math.Floor((x - reach + 32f) / 64f),
          x1 = (int)Math.Floor((x + reach + 32f) / 64f),
          z0 = (int)Math.Floor((z - reach + 32f) / 64f),
          z1 = (int)Math.Floor((z + reach + 32f) / 64f);

      for (int zx = x0; zx <= x1; zx++)
      for (int zz = z0; zz <= z1; zz++)
      {
         // Distance from the point to the zone's square, zero inside it; corners of the box that
         // stay out of reach are skipped.
         float dx = Math.Max(0f, Math.Abs(x - zx * 64f) - 32f);
         float dz = Math.Max(0f, Math.Abs(z - zz * 64f) - 32f);

         if (dx * dx + dz * dz <= reach * reach) list.Add(CurrentField.Key(zx, zz));
      }

      return list.ToArray();
   }

   private static void Index()
   {
      byZone.Clear();
      foreach (Pit p in pits.Values)
         foreach (long key in p.Zones)
         {
            if (!byZone.TryGetValue(key, out List<Pit> ps)) byZone[key] = ps = new List<Pit>();
            ps.Add(p);
         }
   }

   // Every mark's dip at the one point, summed.
   internal static float Dip(float x, float z) => DipIn(PitsOf((int)Math.Floor((x + 32f) / 64f),
      (int)Math.Floor((z + 32f) / 64f)), x, z);

   // The marks over one zone, or null where there are none.
   internal static List<Pit> PitsOf(int zx, int zz)
   {
      return Any && byZone.TryGetValue(CurrentField.Key(zx, zz), out List<Pit> ps) ? ps : null;
   }

   internal static float DipIn(List<Pit> list, float x, float z)
   {
      if (list is null) return 0f;

      float sum = 0f;

      foreach (Pit p in list)
         if (p.Shown > 0f)
         {
            float dx = x - p.X, dz = z - p.Z;
            float d2 = dx * dx + dz * dz;
            // Distance is measured in core radii, reaching 4 at the rim; overlapping marks add up.
            if (d2 < p.Reach * p.Reach) sum += p.Shown * Whirlpools.Dip(Mathf.Sqrt(d2) / p.Core);
         }

      return sum;
   }

   internal static bool NeedsBend(long zone) => dirty.Contains(zone);
   internal static void BentAll() => dirty.Clear();

   private static void Mark(long zone)
   {
      dirty.Add(zone);
      // One counter for all zones, so a zone's version only grows; zones never marked report 0,
      // and after Reset new numbers still exceed any given out before.
      zoneVersions[zone] = ++zoneVersionsMade;
   }

   internal static int ZoneVersion(long zone) =>
      zoneVersions.TryGetValue(zone, out int v) ? v : 0;

   // What the mark at this spot shows right now, or null where there is none.
   internal static float? EyeNow(float x, float z)
   {
      // Rounded like the keys, so only the exact spot of a mark finds it.
      return pits.TryGetValue((Mathf.RoundToInt(x), Mathf.RoundToInt(z)), out Pit p) ? p.Shown : null;
   }

   internal static void Reset()
   {
      pits.Clear();
      byZone.Clear();
      dirty.Clear();
      zoneVersions.Clear();
      gone.Clear();
      of     = null;
      seeded = false;
      Any    = false;
      Moves  = 0;
   }
}
