/*
 * Picks one of two reflection-only routes into the Riverheim world generator, chosen by which
 * plugins BepInEx's chainloader has loaded. Find fetches both plugin assemblies and From chooses:
 * Own when Riverheim carries its own extensions type, otherwise ThroughWorldhalla, which goes
 * through Worldhalla's binding, registry and state wrapper. Both constructors look up every type
 * and member at once, so a missing one throws there with a message naming it, not later when it is
 * called. Callers then read Riverheim's renderer and settings through Renderer and Settings, and
 * unbind, bind and generate through Plain, Bind and Build; only the Worldhalla route does real
 * work in Bind and Build.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace Dalvavo
{
    /// <summary>
    ///     The way into Riverheim: Riverheim's own extensions where it carries them (Riverheim 1.2), else Worldhalla's
    ///     generator binding (Riverheim 1.3), both reached by reflection so the same build works under either.
    /// </summary>
    internal abstract class RiverheimLink
    {
        /// <summary>Worldhalla's plugin GUID.</summary>
        internal const string WorldhallaGuid = "dev.gurebu.worldhalla";

        /// <summary>The one sentence that tells the two apart in the log.</summary>
        internal abstract string Way { get; }

        /// <summary>Riverheim's world renderer for this generator, or null when the world isn't Riverheim's.</summary>
        internal abstract object Renderer(WorldGenerator world);

        /// <summary>Riverheim's settings on this world, or null.</summary>
        internal abstract object Settings(World world);

        /// <summary>Unbinds the world from Riverheim's generator.</summary>
        internal abstract void Plain(World world);

        /// <summary>Binds the world to Riverheim's generator ahead of the terrain.</summary>
        internal abstract bool Bind(World world);

        /// <summary>Generates Riverheim's state for the world where the way in needs it; false where nothing was needed.</summary>
        internal abstract bool Build(WorldGenerator world, CancellationToken cancel);

        /// <summary>The one both ways are resolved through.</summary>
        internal static RiverheimLink Find()
        {
            // Each plugin is looked up by its GUID; one that isn't loaded comes back as null, and
            // From decides whether that is fatal.
            return From(Loaded("dev.gurebu.riverheim.stable"), Loaded(WorldhallaGuid));
        }

        /// <summary>
        ///     The way Dalvavo binds to Riverheim, from the two mods it looks at: Riverheim's own way in (Riverheim
        ///     1.2) when it carries one, Worldhalla's otherwise (Riverheim 1.3, which has none).
        /// </summary>
        internal static RiverheimLink From(Assembly riverheim, Assembly worldhalla)
        {
            // Riverheim itself is required; Worldhalla matters only when Riverheim lacks the
            // extensions type, so the own route wins even when both plugins are loaded.
            if (riverheim == null) throw new InvalidOperationException("Riverheim's plugin isn't loaded");
            if (riverheim.GetType("Riverheim.Plugin.WorldGeneratorExtensions") != null) return new Own(riverheim);
            if (worldhalla != null) return new ThroughWorldhalla(riverheim, worldhalla);
            throw new MissingMethodException("Riverheim has neither its own way in (Riverheim.Plugin.WorldGeneratorExtensions.GetRenderer, Riverheim 1.2) nor Worldhalla loaded (Riverheim 1.3)");
        }

        /// <summary>
        /// A GUID that is listed but whose Instance is null counts as not loaded; the assembly is
        /// taken from the plugin object's runtime type.
        /// </summary>
        private static Assembly Loaded(string guid)
        {
            return BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance != null
                ? info.Instance.GetType().Assembly : null;
        }

        /// <summary>
        /// This overload, the method overload and NeedProperty turn a failed lookup into an
        /// exception naming what was sought; for a type the message also carries the assembly's
        /// name and version.
        /// </summary>
        protected static Type Need(Assembly assembly, string name)
        {
            return assembly.GetType(name) ?? throw new TypeLoadException($"{name} isn't in {assembly.GetName().Name} {assembly.GetName().Version}");
        }

        /// <summary>
        /// Matches the exact parameter types among public static and instance methods, so a method
        /// whose parameter list has changed counts as missing.
        /// </summary>
        protected static MethodInfo Need(Type type, string name, params Type[] parameters)
        {
            return type.GetMethod(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance, null, parameters, null)
                ?? throw new MissingMethodException($"{type.FullName}.{name}({string.Join(", ", parameters.Select(p => p.Name))}) isn't there");
        }

        protected static PropertyInfo NeedProperty(Type type, string name)
        {
            return type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new MissingMemberException($"{type.FullName}.{name} isn't there");
        }

        /// <summary>
        /// The cache is keyed by the holder's type alone, so each holder type resolves to the field
        /// found on its first lookup.
        /// </summary>
        private readonly ConcurrentDictionary<Type, FieldInfo> held = new ConcurrentDictionary<Type, FieldInfo>();

        /// <summary>
        /// Reads the field, public or not, whose declared type is exactly the wanted type; the
        /// first match in GetFields order wins and no match throws. Both routes use it to dig the
        /// renderer, or the settings, out of an object that holds them.
        /// </summary>
        protected object Held(object holder, Type type)
        {
            var field = held.GetOrAdd(holder.GetType(), t => t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(f => f.FieldType == type));
            if (field == null) throw new MissingFieldException($"{holder.GetType().FullName} holds no {type.FullName}");
            return field.GetValue(holder);
        }

        /// <summary>
        ///     Riverheim's own way in (Riverheim.Plugin.WorldGeneratorExtensions, Riverheim 1.2).
        /// </summary>
        private sealed class Own : RiverheimLink
        {
            internal const string Extensions = "Riverheim.Plugin.WorldGeneratorExtensions";

            private readonly Type renderer;
            private readonly MethodInfo getRenderer;
            private readonly MethodInfo setCustomWorldgen;
            private readonly MethodInfo getSettings;

            /// <summary>
            /// All four members are resolved here: the renderer type, GetRenderer on the extensions
            /// type, and SetCustomWorldgen and GetSettings on the world extensions type.
            /// </summary>
            internal Own(Assembly riverheim)
            {
                renderer = Need(riverheim, "Riverheim.Rendering.WorldRenderer");
                getRenderer = Need(Need(riverheim, Extensions), "GetRenderer", typeof(WorldGenerator));
                var required = Need(riverheim, "Riverheim.Plugin.WorldExtensions");
                setCustomWorldgen = Need(required, "SetCustomWorldgen", typeof(World), typeof(bool));
                getSettings = Need(required, "GetSettings", typeof(World));
            }

            internal override string Way => "through its own extensions (Riverheim 1.2)";

            internal override object Renderer(WorldGenerator world)
            {
                // GetRenderer hands back an object that holds the renderer, not the renderer
                // itself; a null from it passes through as null.
                var held = getRenderer.Invoke(null, new object[] { world });
                return held == null ? null : Held(held, renderer);
            }

            internal override object Settings(World world)
            {
                return getSettings.Invoke(null, new object[] { world });
            }

            /// <summary>
            /// Passing false turns Riverheim's custom generation off for the world.
            /// </summary>
            internal override void Plain(World world) { setCustomWorldgen.Invoke(null, new object[] { world, false }); }
            /// <summary>
            /// This route needs no binding or build step: Bind always reports success and Build
            /// always reports that nothing was needed.
            /// </summary>
            internal override bool Bind(World world) { return true; }
            internal override bool Build(WorldGenerator world, CancellationToken cancel) { return false; }
        }

        /// <summary>
        ///     Worldhalla's generator binding (Riverheim 1.3), reached wholly by reflection: every member is looked up
        ///     once, by name, in the constructor.
        /// </summary>
        private sealed class ThroughWorldhalla : RiverheimLink
        {
            /// <summary>Worldhalla.API.Attributes.WorldhallaWorldGeneratorAttribute, the way Riverheim LABELS its generator for one.</summary>
            private const string Label = "Worldhalla.API.Attributes.WorldhallaWorldGeneratorAttribute";

            // The GUID Riverheim's generator is labelled with for Worldhalla, read once off Riverheim's own types.
            private readonly string generator;
            private readonly string way;
            private readonly Type renderer;
            private readonly Type settings;
            private readonly Type compatible;
            private readonly MethodInfo getGenerator;
            private readonly MethodInfo setGenerator;
            private readonly MethodInfo getState;
            private readonly MethodInfo setState;
            private readonly MethodInfo findByGuid;
            private readonly MethodInfo generate;
            private readonly MethodInfo wrap;
            private readonly PropertyInfo guid;
            private readonly PropertyInfo registered;
            private readonly PropertyInfo generatorSettings;
            private readonly PropertyInfo defaultSettings;
            private readonly Func<object, object> state;
            private readonly System.Reflection.ConstructorInfo bind;
            private readonly object worldhallaDefaults;

            /// <summary>
            /// Labelled scans Riverheim's types for its Worldhalla GUID before any Worldhalla type
            /// is touched, so a Riverheim without the label fails first.
            /// </summary>
            internal ThroughWorldhalla(Assembly riverheim, Assembly worldhalla)
            {
                renderer = Need(riverheim, "Riverheim.Rendering.WorldRenderer");
                settings = Need(riverheim, "Riverheim.Configuration.WorldSettings");
                generator = Labelled(riverheim);
                var extension = Need(worldhalla, "Worldhalla.Plugin.Core.Extensions.WorldExtension");
                var generatorExtension = Need(worldhalla, "Worldhalla.Plugin.Core.Extensions.WorldGeneratorExtension");
                var binding = Need(worldhalla, "Worldhalla.Plugin.Core.GeneratorBinding");
                compatible = Need(worldhalla, "Worldhalla.Plugin.Core.CompatibleGeneratorBinding");
                var registration = Need(worldhalla, "Worldhalla.Plugin.Core.RegisteredGenerator");
                var wrapper = Need(worldhalla, "Worldhalla.Plugin.Core.WorldStateWrapper");
                var worldhallaSettings = Need(worldhalla, "Worldhalla.Plugin.Core.WorldhallaSettings");
                var standard = Need(worldhalla, "Worldhalla.API.Settings.ISettings");
                getGenerator = Need(extension, "GetGenerator", typeof(World));
                setGenerator = Need(extension, "SetGenerator", typeof(World), binding);
                getState = Need(generatorExtension, "GetState", typeof(WorldGenerator));
                setState = Need(generatorExtension, "SetState", typeof(WorldGenerator), wrapper);
                guid = NeedProperty(binding, "Guid");
                registered = NeedProperty(compatible, "Generator");
                generatorSettings = NeedProperty(compatible, "GeneratorSettings");
                var worldState = Need(worldhalla, "Worldhalla.API.World.IWorldState");
                state = StateOf(wrapper, worldState); // a property or a field, whichever the wrapper has
                // The wrapper's Of pairs a registration with a world state; Build uses it to hand
                // generated state back to the world generator.
                wrap = Need(wrapper, "Of", registration, worldState);
                // FindByGuid's second parameter is by reference, so the lookup asks for that exact
                // signature; Bind reads the found registration back out of the argument array.
                findByGuid = Need(Need(worldhalla, "Worldhalla.Plugin.Core.Registry"), "FindByGuid", typeof(string), registration.MakeByRefType());
                defaultSettings = NeedProperty(registration, "DefaultSettings");
                // Generate takes the seed as an int, the generator's settings, a progress sink and
                // a cancellation token, in that order.
                generate = Need(registration, "Generate", typeof(int), standard, typeof(IProgress<float>), typeof(CancellationToken));
                // A compatible binding is built from the registration, Worldhalla's settings and
                // the generator's settings; the static Default field supplies the middle one.
                bind = compatible.GetConstructor(new[] { registration, worldhallaSettings, standard })
                    ?? throw new MissingMethodException(compatible.FullName + "'s constructor isn't there");
                worldhallaDefaults = (worldhallaSettings.GetField("Default", BindingFlags.Static | BindingFlags.Public)
                     ?? throw new MissingFieldException(worldhallaSettings.FullName + ".Default isn't there")).GetValue(null);
                way = "through Worldhalla " + worldhalla.GetName().Version.ToString(3) + " (its generator " + generator + ")";
            }

            internal override string Way => way;

            /// <summary>
            /// Prefers a public State property; otherwise exactly one instance field of the
            /// world-state type must exist, and any other count throws with that count in the
            /// message.
            /// </summary>
            private static Func<object, object> StateOf(Type wrapper, Type worldState)
            {
                var property = wrapper.GetProperty("State", BindingFlags.Public | BindingFlags.Instance);
                if (property != null) return property.GetValue;
                var fields = wrapper.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(f => f.FieldType == worldState).ToArray();
                if (fields.Length != 1)
                    throw new MissingMemberException($"{wrapper.FullName} has no State and {fields.Length} fields of {worldState.Name}'s type (one wanted)");
                return fields[0].GetValue;
            }

            internal override object Renderer(WorldGenerator world)
            {
                // Anything not bound to Riverheim's GUID, including a null generator or world,
                // yields null before the state is read.
                if (!Riverheims(world == null ? null : world.m_world, out _)) return null;
                // The chain is generator, then its state wrapper, then the world state inside it,
                // then the renderer field held by that state; a null at any step returns null.
                var wrapper = getState.Invoke(null, new object[] { world });
                var state = wrapper == null ? null : this.state(wrapper);
                return state == null ? null : Held(state, renderer);
            }

            internal override object Settings(World world)
            {
                // Settings come only from a compatible binding with non-null generator settings,
                // and are then the Riverheim settings object held inside those.
                return Riverheims(world, out var binding) && compatible.IsInstanceOfType(binding)
                    && generatorSettings.GetValue(binding) is object settings
                    ? Held(settings, this.settings) : null;
            }

            internal override void Plain(World world) { setGenerator.Invoke(null, new object[] { world, null }); }

            internal override bool Bind(World world)
            {
                // The null slot receives the registration when Invoke returns, since FindByGuid
                // fills it by reference.
                object[] found = { generator, null };
                // A false return or a null registration throws, so Bind either binds or throws and
                // never returns false.
                if (!(bool)findByGuid.Invoke(null, found) || found[1] == null)
                    throw new InvalidOperationException("Worldhalla has no generator " + generator);
                // The world is bound with Worldhalla's defaults and the registration's own default
                // settings, not any settings already on the world.
                setGenerator.Invoke(null, new[] { world, bind.Invoke(new[] { found[1], worldhallaDefaults, defaultSettings.GetValue(found[1]) }) });
                return true;
            }

            internal override bool Build(WorldGenerator world, CancellationToken cancel)
            {
                // Build needs a prior Bind: it throws unless the world's binding is a compatible
                // one carrying Riverheim's GUID.
                if (!Riverheims(world.m_world, out var binding) || !compatible.IsInstanceOfType(binding))
                    throw new InvalidOperationException("the world isn't bound to Riverheim's generator");
                var registration = registered.GetValue(binding);
                // State is generated from the world's seed and the binding's settings; progress
                // reports are discarded and cancellation is passed straight through.
                var state = generate.Invoke(registration, new[] { world.m_world.m_seed, generatorSettings.GetValue(binding), NoProgress.Instance, cancel });
                // The new state is wrapped together with its registration and stored on the world
                // generator, where Renderer later finds it.
                setState.Invoke(null, new[] { world, wrap.Invoke(null, new[] { registration, state }) });
                return true;
            }

            private bool Riverheims(World world, out object binding)
            {
                // The binding is handed back to callers so they need not fetch it a second time.
                binding = world == null ? null : getGenerator.Invoke(null, new object[] { world });
                // The GUID must be a string equal to Riverheim's label; any other value, or no
                // binding, counts as not Riverheim's.
                return binding != null && guid.GetValue(binding) as string == generator;
            }

            private static string Labelled(Assembly riverheim)
            {
                Type[] types;
                // GetTypes can fail part-way; the exception's Types array keeps the types that did
                // load, with nulls in place of the rest, which are dropped.
                try { types = riverheim.GetTypes(); }
                catch (ReflectionTypeLoadException error) { types = error.Types.Where(t => t != null).ToArray(); }
                // The first type carrying the label attribute with exactly one string constructor
                // argument supplies the GUID; attributes are compared by full name because
                // Worldhalla's attribute type is never referenced directly.
                foreach (var type in types)
                    foreach (var attribute in type.GetCustomAttributesData())
                        if (attribute.AttributeType.FullName == Label && attribute.ConstructorArguments.Count == 1
                            && attribute.ConstructorArguments[0].Value is string guid) return guid;
                throw new MissingMemberException("Riverheim has no generator labelled for Worldhalla ([Worldhalla.API.Attributes.WorldhallaWorldGeneratorAttribute])");
            }

            /// <summary>
            /// Generate requires a progress sink; this one ignores every report and is shared by
            /// all calls through its single instance.
            /// </summary>
            private sealed class NoProgress : IProgress<float>
            {
                internal static readonly NoProgress Instance = new NoProgress();
                public void Report(float value) { }
            }
        }
    }
}
