// Stand-in of Riverheim 1.2's plugin: its BepInEx entry and its own way of binding a world, and the ground cutting Riverheim 1.3 (stubs/Riverheim13) shares.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Riverheim.Configuration;
using Riverheim.Rendering;
using Riverheim.World;

namespace Riverheim.Plugin
{
    [BepInPlugin(Guid, "Riverheim", "1.2.4")]
    public sealed class RiverheimPlugin : BaseUnityPlugin
    {
        public const string Guid = "dev.gurebu.riverheim.stable";

        private static bool patched;
        private static bool cut;

        private void Awake()
        {
            lock (typeof(RiverheimPlugin))
            {
                CutRivers();
                if (patched) return;
                patched = true;
                var made = AccessTools.Constructor(typeof(WorldGenerator), new[] { typeof(global::World) });
                if (made != null) new Harmony(Guid).Patch(made, postfix: new HarmonyMethod(typeof(RiverheimPlugin), nameof(Made)));
            }
        }

        /// <summary>Patches the game's ground, once, so a world Riverheim made (either way) has its rivers cut into it.</summary>
        internal static void CutRivers()
        {
            lock (typeof(RiverheimPlugin))
            {
                if (cut) return;
                cut = true;
                new Harmony(Guid).Patch(AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.GetHeight), new[] { typeof(float), typeof(float) }),
                    postfix: new HarmonyMethod(typeof(RiverheimPlugin), nameof(Rendered)));
            }
        }

        /// <summary>The state and renderer of a world Riverheim's generator made under Worldhalla (1.3), set by that version's plugin.</summary>
        internal static Func<WorldGenerator, (WorldState state, WorldRenderer renderer)> Hosted = generator => default;

        /// <summary>A world of Riverheim's own (1.2) has its rivers worked out as soon as its generator is made.</summary>
        private static void Made(WorldGenerator __instance)
        {
            if (__instance.m_world?.GetSettings() != null) __instance.GetRenderer();
        }

        /// <summary>The ground of a world Riverheim made has its rivers cut into it.</summary>
        private static void Rendered(WorldGenerator __instance, float __0, float __1, ref float __result)
        {
            WorldRenderer renderer = RendererOf(__instance);
            if (renderer != null) __result = renderer.GetHeight(__0, __1, __result);
        }

        /// <summary>The renderer a generator has, made either way; null while it is being made, so the ground read for it is the game's.</summary>
        internal static WorldRenderer RendererOf(WorldGenerator generator)
        {
            if (generator == null || reading.TryGetValue(generator, out _)) return null;
            GeneratedWorld own = WorldGeneratorExtensions.Made(generator);
            if (own != null) return own.renderer;
            return Hosted(generator).renderer;
        }

        public static WorldState StateOf(WorldGenerator generator)
        {
            if (generator == null) return null;
            return WorldGeneratorExtensions.Made(generator)?.state
                ?? Hosted(generator).state;
        }

        internal static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        /// <summary>Generators whose ground is being read to work out their rivers: read as the game's, uncut.</summary>
        private static readonly ConditionalWeakTable<WorldGenerator, object> reading = new ConditionalWeakTable<WorldGenerator, object>();

        /// <summary>Works out a state on the game's own ground of a generator, without the rivers of any earlier state cut into it.</summary>
        internal static WorldState Generate(WorldGenerator generator, int seed, WorldSettings settings, IProgress<float> progress, CancellationToken cancel)
        {
            lock (reading) reading.AddOrUpdate(generator, null);
            try
            {
                return WorldState.Generate(seed, settings, generator.GetHeight, WaterLevel, progress, cancel);
            }
            finally
            {
                lock (reading) reading.Remove(generator);
            }
        }
    }

    /// <summary>A world Riverheim made for a generator of its own (1.2): the state and its renderer.</summary>
    public sealed class GeneratedWorld
    {
        public readonly WorldSettings settings;
        public readonly WorldState state;
        public readonly WorldRenderer renderer;

        internal GeneratedWorld(WorldSettings settings, WorldState state, WorldRenderer renderer)
        {
            this.settings = settings;
            this.state = state;
            this.renderer = renderer;
        }
    }

    /// <summary>Marks a world as Riverheim's own (1.2) and keeps its settings.</summary>
    public static class WorldExtensions
    {
        private static readonly ConditionalWeakTable<global::World, WorldSettings> custom =
            new ConditionalWeakTable<global::World, WorldSettings>();

        /// <summary>On binds the world to Riverheim's generator with the default preset (or keeps its settings); off leaves it to the game's.</summary>
        public static void SetCustomWorldgen(this global::World world, bool on)
        {
            if (on) SetSettings(world, world.GetSettings() ?? WorldSettings.Default);
            else lock (custom) custom.Remove(world);
        }

        public static void SetSettings(this global::World world, WorldSettings settings)
        {
            lock (custom)
            {
                custom.Remove(world);
                custom.Add(world, settings);
            }
        }

        /// <summary>The world's settings, or null when the world isn't Riverheim's.</summary>
        public static WorldSettings GetSettings(this global::World world) =>
            custom.TryGetValue(world, out var settings) ? settings : null;
    }

    public static class WorldGeneratorExtensions
    {
        private static readonly ConditionalWeakTable<WorldGenerator, GeneratedWorld> made =
            new ConditionalWeakTable<WorldGenerator, GeneratedWorld>();
        private static readonly object gate = new object();

        internal static GeneratedWorld Made(WorldGenerator generator) =>
            made.TryGetValue(generator, out var world) ? world : null;

        /// <summary>
        /// The world Riverheim made for this generator, worked out on first asking (and again when
        /// the world's settings change); null when the world isn't Riverheim's.
        /// </summary>
        public static GeneratedWorld GetRenderer(this WorldGenerator generator)
        {
            WorldSettings settings = generator?.m_world?.GetSettings();
            if (settings == null) return null;
            lock (gate)
            {
                if (made.TryGetValue(generator, out var world) && world.settings == settings) return world;
                made.Remove(generator);
                WorldState state = RiverheimPlugin.Generate(generator, generator.m_world.m_seed, settings, null, CancellationToken.None);
                world = new GeneratedWorld(settings, state, new WorldRenderer(state, RiverheimPlugin.WaterLevel));
                made.Add(generator, world);
                return world;
            }
        }
    }
}
