// Stand-in of Riverheim 1.3's plugin: its BepInEx entry and its generator as Worldhalla registers it (it has no way in of its own).
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using Riverheim.Configuration;
using Riverheim.Rendering;
using Riverheim.World;
using Worldhalla.API;
using Worldhalla.API.Attributes;
using Worldhalla.API.Settings;
using Worldhalla.API.World;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;

// Riverheim 1.3 ships its settings and renderer in its own assembly: they are found through this one.
[assembly: TypeForwardedTo(typeof(WorldSettings))]
[assembly: TypeForwardedTo(typeof(WorldRenderer))]

namespace Riverheim.Plugin
{
    [BepInPlugin(RiverheimPlugin.Guid, "Riverheim", "1.3.1")]
    [BepInDependency(Worldhalla.Plugin.WorldhallaPlugin.Guid)]
    public sealed class RiverheimWorldhallaPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Registry.Register(new RiverheimGenerator());
            RiverheimPlugin.Hosted = generator =>
                generator.GetState()?.State is RiverheimWorldState made ? (made.state, made.renderer) : default;
            RiverheimPlugin.CutRivers();
        }
    }

    public sealed class RiverheimSettings : ISettings
    {
        public readonly WorldSettings settings;

        public RiverheimSettings(WorldSettings settings) { this.settings = settings; }
    }

    public sealed class RiverheimWorldState : IWorldState
    {
        public readonly WorldState state;
        public readonly WorldRenderer renderer;

        public RiverheimWorldState(WorldState state, WorldRenderer renderer)
        {
            this.state = state;
            this.renderer = renderer;
        }
    }

    /// <summary>Riverheim's generator as Worldhalla knows it.</summary>
    [WorldhallaWorldGenerator(Guid)]
    public sealed class RiverheimGenerator : IWorldGenerator
    {
        public const string Guid = "dev.gurebu.riverheim";

        public ISettings DefaultSettings => new RiverheimSettings(WorldSettings.Default);

        public IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancel)
        {
            WorldSettings chosen = (settings as RiverheimSettings)?.settings ?? WorldSettings.Default;
            WorldState state = RiverheimPlugin.Generate(Terrain(seed), seed, chosen, progress, cancel);
            return new RiverheimWorldState(state, new WorldRenderer(state, RiverheimPlugin.WaterLevel));
        }

        /// <summary>The game's terrain for a seed: the live generator's when it is that seed's, else one made for it.</summary>
        private static WorldGenerator Terrain(int seed)
        {
            WorldGenerator live = WorldGenerator.instance;
            if (live?.m_world != null && live.m_world.m_seed == seed) return live;
            return new WorldGenerator(new global::World { m_seed = seed });
        }
    }
}
