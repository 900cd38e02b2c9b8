using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace Dalvavo;

// The world's radius, its edge, and how far the land is stretched: Valheim's own, or what Expand World
// Size has set, read per generator.
internal sealed class WorldExtent
{
   internal const float ValheimRadius = 10000f;
   internal const float ValheimEdge   = 10500f;

   /// <summary>
   /// Compared by reference elsewhere, so Live hands back this same instance when the numbers match
   /// Valheim's.
   /// </summary>
   internal static readonly WorldExtent Valheim = new(ValheimRadius, ValheimEdge, 1f, "Valheim's");

   private WorldExtent(float radius, float edge, float stretch, string from)
   {
      Radius  = radius;
      Edge    = edge;
      Stretch = stretch;
      From    = from;
   }

   internal readonly float Radius, Edge, Stretch;
   internal readonly string From;

   internal bool IsValheim => Radius == ValheimRadius && Edge == ValheimEdge && Stretch == 1f;

   public override string ToString() => FormattableString.Invariant(
      $"radius {Radius / 1000f:0.0##} km, edge of the world at {Edge / 1000f:0.0##} km{(Stretch != 1f ? FormattableString.Invariant($", the land stretched x{Stretch:0.##}") : "")} ({From})");

   // Remembered per generator, so asking never constructs one.
   private static readonly ConditionalWeakTable<WorldGenerator, WorldExtent> read = new();

   internal static WorldExtent Of(WorldGenerator world)
   {
      if (world is null) return Valheim;
      // Generators other than the live one are never read live: they answer only from the table,
      // or as Valheim's.
      if (!ReferenceEquals(world, WorldGenerator.instance)) return read.TryGetValue(world, out WorldExtent e) ? e : Valheim;

      // The table runs Live once per generator and lets the entry go with it.
      return read.GetValue(world, w =>
      {
         WorldExtent live = Live();

         // Valheim's own world needs no mention.
         if (live != Valheim) Status.Write($"world extent: {live}");
         return live;
      });
   }

   private static bool                  looked;
   private static PropertyInfo          radius, total, stretch;

   private static WorldExtent Live()
   {
      if (!looked)
      {
         looked = true;

         Type cfg = AccessTools.TypeByName("ExpandWorldSize.Configuration");
         if (cfg != null)
         {
            radius  = AccessTools.Property(cfg, "WorldRadius");
            total   = AccessTools.Property(cfg, "WorldTotalRadius");
            stretch = AccessTools.Property(cfg, "WorldStretch");

            // Look rather than trust: a rename across a version would otherwise only show up when read.
            if (radius?.PropertyType != typeof(float) || total?.PropertyType != typeof(float) ||
                stretch?.PropertyType != typeof(float))
            {
               // All three are cleared, so the one null check below covers every property.
               stretch = total = radius = null;
               Status.Write("world extent: Expand World Size is here, but not a version whose world size Dalvavo can read: Valheim's 10 km world is assumed");
            }
         }
      }

      if (radius is null) return Valheim;

      try
      {
         float     r = (float)radius.GetValue(null);
         float     e = (float)total.GetValue(null);
         float     s = (float)stretch.GetValue(null);

         // Numbers out of range fall back to the safe world.
         if (!(r >= 1000f && r <= 1e6f && e >= r && e <= 1e6f && s > 0f && s <= 100f))
         {
            Status.Write(FormattableString.Invariant($"world extent: Expand World Size's numbers don't make a world (radius {r}, with its edge {e}, stretch {s}): Valheim's 10 km world is assumed"));
            return Valheim;
         }

         return r == ValheimRadius && e == ValheimEdge && s == 1f ? Valheim : new WorldExtent(r, e, s, "Expand World Size");
      }
      catch (Exception x)
      {
         Status.Write("world extent: Expand World Size's world size couldn't be read (" + x.GetBaseException().Message + "): Valheim's 10 km world is assumed");
         return Valheim;
      }
   }

   // Makes a WorldGenerator beside the one being played. With Expand World Size present, its preparation
   // of a world is held off while this one is made and its saved generator is restored afterwards; where
   // that can't be done, nothing is made while a world is being played.
   internal static bool MakeBeside(Func<WorldGenerator> make, out WorldGenerator made)
   {
      made             = null;
      WorldGenerator current = WorldGenerator.instance;
      World world      = current?.m_world;
      bool playing     = world != null && !world.m_menu;
      int  keep        = Keeping();
      // Without holding off that preparation, no generator is made mid-game.
      if (keep == CantKeep && playing) return false;

      // Saved before making, since the value is put back after it.
      object a = keep == Kept ? patchedFor!.GetValue(null) : null;
      // Read by the prefix on this thread only: while set, WorldInfo.Patch is skipped.
      making   = keep == Kept;
      try { made = make(); }
      finally
      {
         making = false;
         // In finally, so the saved generator comes back even when make throws.
         if (keep == Kept) patchedFor!.SetValue(null, a);
      }

      Beside(made);

      // A generator of an enlarged world takes the marsh distance of the one being played.
      if (keep == Kept && playing && !ReferenceEquals(WorldExtent.Of(made), Valheim))
         marshes!.SetValue(made, marshes.GetValue(current));
      return true;
   }

   // The one made takes the extent of the world being played, or Valheim's when none is.
   private static void Beside(WorldGenerator made)
   {
      World world      = WorldGenerator.instance?.m_world;
      WorldExtent own  = world != null && !world.m_menu ? Of(WorldGenerator.instance) : Valheim;
      // ConditionalWeakTable.Add throws on a key already there, hence the removal first.
      read.Remove(made);
      read.Add(made, own);
   }

   private const int NothingToKeep = 1;
   private const int Kept          = 2;
   private const int CantKeep      = 3;

   private static int    keeping;
   private static FieldInfo patchedFor, marshes;

   private static int Keeping()
   {
      // Zero means not yet looked; the answer then holds for the rest of the session.
      if (keeping != 0) return keeping;

      Type cfg = AccessTools.TypeByName("ExpandWorldSize.Configuration");
      if (cfg == null) return keeping = NothingToKeep;
      try
      {
         MethodInfo patch = cfg.Assembly.GetType("ExpandWorldSize.WorldInfo")
            ?.GetMethod("Patch", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, Type.EmptyTypes, null);

         patchedFor = cfg.Assembly.GetType("ExpandWorldSize.Patcher")?.GetField("WG", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
         marshes    = AccessTools.Field(typeof(WorldGenerator), "maxMarshDistance");

         // Thrown so every way of failing ends on the CantKeep path.
         if (patch == null || patchedFor?.FieldType != typeof(WorldGenerator) || marshes?.FieldType != typeof(float))
            throw new MissingMemberException("ExpandWorldSize.WorldInfo.Patch(), ExpandWorldSize.Patcher.WG or WorldGenerator.maxMarshDistance isn't there");

         // A Harmony prefix returning false skips the original, so it only runs while nothing is
         // being made.
         new Harmony("solletec.dalvavo.extent").Patch(patch, prefix: new HarmonyMethod(typeof(WorldExtent), nameof(NotWhileMaking)));
         return keeping = Kept;
      }
      catch (Exception e)
      {
         Status.Write("world extent: Expand World Size's readying of a world can't be held off while the atlas makes one (" + e.GetBaseException().Message + "): the atlas makes no world for a seed while a world is being played (its \"@here\" still works)");
         return keeping = CantKeep;
      }
   }

   [ThreadStatic] private static bool making;

   private static bool NotWhileMaking() => !making;
}
