// Stand-in of Worldhalla, the world-generator host Riverheim 1.3 registers with: its API, its registry, and the bindings it keeps per world and per generator.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Worldhalla.API;
using Worldhalla.API.Attributes;
using Worldhalla.API.Settings;
using Worldhalla.API.World;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;

namespace Worldhalla.API.Attributes
{
    /// <summary>Labels a world generator with the GUID it is registered under.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class WorldhallaWorldGeneratorAttribute : Attribute
    {
        public string Guid { get; }

        public WorldhallaWorldGeneratorAttribute(string guid) { Guid = guid; }
    }
}

namespace Worldhalla.API.Settings
{
    /// <summary>A generator's own settings for one world.</summary>
    public interface ISettings { }
}

namespace Worldhalla.API.World
{
    /// <summary>What a generator made for one world.</summary>
    public interface IWorldState { }
}

namespace Worldhalla.API
{
    public interface IWorldGenerator
    {
        ISettings DefaultSettings { get; }
        IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancel);
    }
}

namespace Worldhalla.Plugin.Core
{
    /// <summary>Worldhalla's own settings for a world.</summary>
    public sealed class WorldhallaSettings
    {
        public static readonly WorldhallaSettings Default = new WorldhallaSettings();
    }

    public sealed class RegisteredGenerator
    {
        public string Guid { get; }
        public IWorldGenerator Generator { get; }

        internal RegisteredGenerator(string guid, IWorldGenerator generator)
        {
            Guid = guid;
            Generator = generator;
        }

        public ISettings DefaultSettings => Generator.DefaultSettings;

        public IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancel) =>
            Generator.Generate(seed, settings, progress, cancel);
    }

    public static class Registry
    {
        private static readonly Dictionary<string, RegisteredGenerator> generators = new Dictionary<string, RegisteredGenerator>();

        /// <summary>Registers a generator under the GUID its class is labelled with; again replaces it.</summary>
        public static RegisteredGenerator Register(IWorldGenerator generator)
        {
            var label = generator.GetType().GetCustomAttribute<WorldhallaWorldGeneratorAttribute>()
                ?? throw new ArgumentException(generator.GetType().FullName + " isn't labelled [WorldhallaWorldGenerator]");
            var registered = new RegisteredGenerator(label.Guid, generator);
            lock (generators) generators[label.Guid] = registered;
            return registered;
        }

        public static bool FindByGuid(string guid, out RegisteredGenerator generator)
        {
            lock (generators) return generators.TryGetValue(guid, out generator);
        }
    }

    /// <summary>Which generator a world is made by.</summary>
    public abstract class GeneratorBinding
    {
        public abstract string Guid { get; }
    }

    /// <summary>A world made by a registered generator, with the settings it is made with.</summary>
    public sealed class CompatibleGeneratorBinding : GeneratorBinding
    {
        public RegisteredGenerator Generator { get; }
        public WorldhallaSettings WorldhallaSettings { get; }
        public ISettings GeneratorSettings { get; }

        public CompatibleGeneratorBinding(RegisteredGenerator generator, WorldhallaSettings worldhallaSettings, ISettings generatorSettings)
        {
            Generator = generator;
            WorldhallaSettings = worldhallaSettings;
            GeneratorSettings = generatorSettings;
        }

        public override string Guid => Generator.Guid;
    }

    /// <summary>A generated world state with the generator that made it.</summary>
    public sealed class WorldStateWrapper
    {
        public RegisteredGenerator Generator { get; }
        public IWorldState State { get; }

        private WorldStateWrapper(RegisteredGenerator generator, IWorldState state)
        {
            Generator = generator;
            State = state;
        }

        public static WorldStateWrapper Of(RegisteredGenerator generator, IWorldState state) => new WorldStateWrapper(generator, state);
    }
}

namespace Worldhalla.Plugin.Core.Extensions
{
    public static class WorldExtension
    {
        private static readonly ConditionalWeakTable<global::World, GeneratorBinding> bindings =
            new ConditionalWeakTable<global::World, GeneratorBinding>();

        public static GeneratorBinding GetGenerator(this global::World world) =>
            bindings.TryGetValue(world, out var binding) ? binding : null;

        /// <summary>Binds the world to a generator; null leaves it to the game's own.</summary>
        public static void SetGenerator(this global::World world, GeneratorBinding binding)
        {
            lock (bindings)
            {
                bindings.Remove(world);
                if (binding != null) bindings.Add(world, binding);
            }
        }
    }

    public static class WorldGeneratorExtension
    {
        private static readonly ConditionalWeakTable<WorldGenerator, WorldStateWrapper> states =
            new ConditionalWeakTable<WorldGenerator, WorldStateWrapper>();

        public static WorldStateWrapper GetState(this WorldGenerator generator) =>
            states.TryGetValue(generator, out var state) ? state : null;

        public static void SetState(this WorldGenerator generator, WorldStateWrapper state)
        {
            lock (states)
            {
                states.Remove(generator);
                if (state != null) states.Add(generator, state);
            }
        }
    }
}

namespace Worldhalla.Plugin
{
    /// <summary>
    /// Worldhalla's plugin: when the game makes the generator of a world bound to a registered
    /// generator, that generator's state is made for it from the world's seed.
    /// </summary>
    [BepInPlugin(Guid, "Worldhalla", "0.4.2")]
    public sealed class WorldhallaPlugin : BaseUnityPlugin
    {
        public const string Guid = "dev.gurebu.worldhalla";

        private static bool patched;

        private void Awake()
        {
            lock (typeof(WorldhallaPlugin))
            {
                if (patched) return;
                patched = true;
                var made = AccessTools.Constructor(typeof(WorldGenerator), new[] { typeof(global::World) });
                if (made != null)
                    new Harmony(Guid).Patch(made, postfix: new HarmonyMethod(typeof(WorldhallaPlugin), nameof(Made)));
                else Logger.LogWarning("the game's WorldGenerator(World) isn't there: bound worlds are generated only when asked");
            }
        }

        private static void Made(WorldGenerator __instance)
        {
            if (!(__instance.m_world?.GetGenerator() is CompatibleGeneratorBinding binding)) return;
            IWorldState state = binding.Generator.Generate(__instance.m_world.m_seed, binding.GeneratorSettings, null, CancellationToken.None);
            __instance.SetState(WorldStateWrapper.Of(binding.Generator, state));
        }
    }
}
