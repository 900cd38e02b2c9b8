using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using HarmonyLib;

namespace Dalvavo
{
    /// <summary>
    /// Where Dalvavo reads a world's rivers from: Riverheim when it is
    /// installed and can be read, Valheim's own otherwise. Riverheim is reached
    /// through a link found at run time; any read of it that goes wrong is said
    /// once, and from then on every read gives Valheim's answer for the session.
    /// </summary>
    internal static class RiverSources
    {
        internal const string RiverheimGuid = "dev.gurebu.riverheim.stable";
        internal const string RiversAndLakesGuid = "com.bogey.riversandlakes";

        internal const float Step = 8f;

        internal static bool HaveRiverheim
        {
            // Looked up on every access, by Riverheim's plugin id.
            get { return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(RiverheimGuid); }
        }

        // The source that most bodies of water in this world's rivers come from,
        // for what Dalvavo says about itself.
        internal static string Name
        {
            // After a failed read this says Valheim's, even with Riverheim installed.
            get { return HaveRiverheim && !riverheim.Failed ? "Riverheim's" : "Valheim's"; }
        }

        // What Dalvavo reads of a world's rivers: Riverheim's where Riverheim is
        // installed and can be read, Valheim's anywhere it can't. Everything
        // asks here.
        internal static Channel[] Current()
        {
            return For(WorldGenerator.instance);
        }

        internal static Channel[] For(WorldGenerator world)
        {
            // With no Riverheim there is no reader, so Valheim's channels are read.
            return For(world, HaveRiverheim ? riverheim : null, VanillaSource.Channels);
        }

        internal static bool MadeByRiverheim(WorldGenerator world)
        {
            return HaveRiverheim && riverheim.Made(world);
        }

        internal static void Plain(World world)
        {
            if (HaveRiverheim) riverheim.Plain(world);
        }

        internal static bool ByRiverheim(World world)
        {
            return HaveRiverheim && riverheim.Bind(world);
        }

        internal static bool Build(WorldGenerator world, CancellationToken cancel)
        {
            return HaveRiverheim && riverheim.Build(world, cancel);
        }

        internal static string Preset(World world)
        {
            return HaveRiverheim ? riverheim.Preset(world) : "";
        }

        internal static void Patch(Harmony harmony)
        {
            if (HaveRiverheim) riverheim.Patch(harmony);
        }

        private static Channel[] For(WorldGenerator world, Reader reader,
            Func<WorldGenerator, Channel[]> valheims)
        {
            // Any null from the reader falls to Valheim's: no world, a world Riverheim didn't
            // make, or a failed session. An empty array from Riverheim is kept as it is.
            return reader?.Channels(world) ?? valheims(world);
        }

        // Whether the way in works on this world, for the first lines of a run's
        // log: how it reads, with a state for the line.
        internal static string ReadCheck(WorldGenerator world, out string state)
        {
            if (!HaveRiverheim)
            {
                state = "SKIP";
                return "rivers: Valheim's own (no Riverheim)";
            }

            string version = BepInEx.Bootstrap.Chainloader.PluginInfos[RiverheimGuid].Metadata.Version.ToString();
            RiverheimLink link = riverheim.Link;
            // The world is read before Failed is checked, so a failure in these very reads shows
            // as FAIL on this line.
            bool made = link != null && MadeByRiverheim(world);
            Channel[] rivers = made ? For(world) : null;
            if (riverheim.Failed)
            {
                state = "FAIL";
                return "rivers: Riverheim " + version + " can't be read this session (Dalvavo-stream.txt says why): Valheim's own are read instead";
            }
            if (!made)
            {
                state = "PASS";
                return "rivers: Riverheim " + version + " read " + link.Way
                    + "; this world isn't Riverheim's, so Valheim's own";
            }
            // Rivers with Drained set carry Riverheim's flow. The rest take their flow from the
            // river's length.
            int driven = rivers.Count(c => c.Drained != null);
            // No rivers from a world Riverheim made is FAIL. Rivers read but none with Drained is
            // only NOTE.
            state = rivers.Length == 0 ? "FAIL" : driven == 0 ? "NOTE" : "PASS";
            return "rivers: Riverheim " + version + " read " + link.Way + "; this world is Riverheim's (preset "
                + Preset(world.m_world) + "), " + rivers.Length + " rivers read, "
                + driven + " carrying its flow"
                + (rivers.Length == 0 ? ": none read from a world Riverheim made"
                : driven == 0 ? " (its builders weren't read: flow from the rivers' length)" : "");
        }

        // Tries every call against a way in that is missing, and For and Preset
        // against a Riverheim whose world moved: each must give Valheim's answer
        // twice, throw nothing, say one line and look for the way in once. Also
        // gives the line said when the way in is missing.
        internal static bool SoftFailTest(out string said)
        {
            WorldGenerator world;
            try
            {
                // Built without running its constructor, so the test needs no real world. If that
                // can't be done, the test reports false.
                world = (WorldGenerator)FormatterServices.GetUninitializedObject(typeof(WorldGenerator));
            }
            catch (Exception e)
            {
                said = "Riverheim failing soft: couldn't be tried (" + e.GetBaseException().Message + ")";
                return false;
            }
            World plain = new World();
            Channel[] valheims = new Channel[0];
            // Each call returns true only when it gave Valheim's answer.
            var calls = new[]
            {
                ("Patch", (Func<Reader, bool>)(r => { r.Patch(null); return true; })),
                ("MadeByRiverheim", (Func<Reader, bool>)(r => !r.Made(world))),
                ("For", (Func<Reader, bool>)(r => For(world, r, w => valheims) == valheims)),
                ("Plain", (Func<Reader, bool>)(r => { r.Plain(plain); return true; })),
                ("ByRiverheim", (Func<Reader, bool>)(r => !r.Bind(plain))),
                ("Build", (Func<Reader, bool>)(r => !r.Build(world, CancellationToken.None))),
                ("Preset", (Func<Reader, bool>)(r => r.Preset(plain) == ""))
            };
            string sayWhenMissing;
            List<string> failsWhenMissing = Fail(calls,
                () => RiverheimLink.From(typeof(WorldGenerator).Assembly, null), out sayWhenMissing);
            string sayWhenMoved;
            // Moved answers Made and Bind without throwing. So only For and Preset, which read
            // what it hands over, are tried against it.
            List<string> failsWhenMoved = Fail(calls.Where(c => c.Item1 == "For" || c.Item1 == "Preset"),
                () => new Moved(), out sayWhenMoved);
            said = "Riverheim failing soft, each call the first to fail, made twice: (a) its way in missing: "
                + (failsWhenMissing.Count == 0
                    ? string.Join(", ", calls.Select(c => c.Item1)) + " threw nothing, gave Valheim's answer, said it once and looked for Riverheim once"
                    : "WRONG: " + string.Join("; ", failsWhenMissing))
                + "; the line: \"" + sayWhenMissing + "\"; (b) Riverheim reached, its world not what Dalvavo reads: "
                + (failsWhenMoved.Count == 0 ? "For and Preset the same" : "WRONG: " + string.Join("; ", failsWhenMoved));
            return failsWhenMissing.Count == 0 && failsWhenMoved.Count == 0;
        }

        // Every call on a reader of its own, twice: anything that isn't
        // Valheim's answer, anything it raises, or other than one line said and
        // one look for the way in is a failure. Gives the first line said.
        private static List<string> Fail(IEnumerable<(string, Func<Reader, bool>)> calls,
            Func<RiverheimLink> link, out string first)
        {
            var fails = new List<string>();
            first = null;
            foreach ((string name, Func<Reader, bool> call) in calls)
            {
                int looked = 0;
                var said = new List<string>();
                // Each call gets a reader of its own, so an earlier call's failure can't hide a
                // later one. looked counts searches for the way in, and said collects the lines.
                var reader = new Reader(() => { looked++; return link(); }, said.Add);
                try
                {
                    bool answer = call(reader);
                    // The second call must take the failed path: no new search and no new line.
                    bool again = call(reader);
                    if (!answer || !again) fails.Add(name + " not Valheim's answer (" + answer + ", " + again + ")");
                }
                catch (Exception e)
                {
                    fails.Add(name + " threw " + e.GetBaseException().GetType().Name);
                }
                if (said.Count != 1 || looked != 1)
                    fails.Add(name + " said " + said.Count + " lines, looked for Riverheim " + looked + " times");
                // Only the first line said is kept, for the report.
                first = first ?? said.FirstOrDefault();
            }
            return fails;
        }

        /// <summary>
        /// One reader for the whole session, saying its line through Status.Write.
        /// </summary>
        private static readonly Reader riverheim = new Reader(RiverheimLink.Find, Status.Write);

        // Reading Riverheim never throws: the first exception is said once and
        // stops every read for the session, which then gives Valheim's answer.
        // The way in, once found, is kept for the session.
        private sealed class Reader
        {
            private readonly Func<RiverheimLink> find;
            private readonly Action<string> say;
            private RiverheimLink link;
            /// <summary>
            /// An int so that Interlocked and Volatile can work on it. Nonzero means the session
            /// has failed.
            /// </summary>
            private int failed;
            private readonly object gate = new object();

            internal Reader(Func<RiverheimLink> find, Action<string> say)
            {
                this.find = find;
                this.say = say;
            }

            internal bool Failed { get { return Volatile.Read(ref failed) != 0; } }
            /// <summary>
            /// Going through Read, a search that throws also fails the session.
            /// </summary>
            internal RiverheimLink Link { get { return Read(found => found, null, "its way in"); } }

            internal Channel[] Channels(WorldGenerator world)
            {
                // A null world is answered without searching for Riverheim.
                if (world == null) return null;
                float stretch = WorldExtent.Of(world).Stretch;
                return Read(found =>
                {
                    object renderer = found.Renderer(world);
                    return renderer == null ? null : RiverheimSource.Channels(renderer, stretch);
                }, null, "its rivers");
            }

            internal bool Made(WorldGenerator world)
            {
                return world != null && Read(found => found.Renderer(world) != null, false, "whether it made the world");
            }

            internal void Plain(World world)
            {
                if (world != null) Read(found => { found.Plain(world); return true; }, false, "leaving a world to Valheim's generator");
            }

            internal bool Bind(World world)
            {
                return world != null && Read(found => found.Bind(world), false, "a world of its own for the atlas");
            }

            internal bool Build(WorldGenerator world, CancellationToken cancel)
            {
                if (world == null) return false;
                RiverheimLink found = Link;
                return found != null && found.Build(world, cancel);
            }

            internal string Preset(World world)
            {
                return world == null ? "" : Read(found =>
                {
                    object settings = found.Settings(world);
                    return settings == null ? "" : RiverheimSource.Preset(settings);
                }, "", "its preset");
            }

            internal void Patch(Harmony harmony)
            {
                Read(found => { RiverheimSource.Patch(harmony); return true; }, false, "its river builders");
            }

            private T Read<T>(Func<RiverheimLink, T> read, T otherwise, string what)
            {
                // After the first failure nothing is searched for or said again.
                if (Failed) return otherwise;
                try
                {
                    RiverheimLink found;
                    // The lock lets only one thread search. Once found, the way in is reused.
                    lock (gate) found = link ?? (link = find());
                    return read(found);
                }
                catch (Exception e)
                {
                    // Only the thread that flips failed from 0 to 1 says the line, so it is said
                    // once.
                    if (Interlocked.Exchange(ref failed, 1) == 0)
                    {
                        Exception under = e.GetBaseException();
                        // A say that throws is swallowed, so Read still never throws.
                        try
                        {
                            say("couldn't read Riverheim (" + what + ": " + under.GetType().Name + ": " + under.Message
                                + "): Dalvavo reads Valheim's own rivers for the rest of this session, so Riverheim's won't flow (a Riverheim update moved what Dalvavo reads?); the sea, tides and everything else still work");
                        }
                        catch (Exception) { }
                    }
                    return otherwise;
                }
            }
        }

        // A Riverheim that updated past what Dalvavo reads: the way in is found
        // and says it made the world, but what it hands over is none of the
        // types Dalvavo reads.
        private sealed class Moved : RiverheimLink
        {
            internal override string Way { get { return "a Riverheim whose world moved"; } }
            /// <summary>
            /// Non-null, so Made answers true. A plain object is none of the types Dalvavo reads,
            /// so reading it fails.
            /// </summary>
            internal override object Renderer(WorldGenerator world) { return new object(); }
            internal override object Settings(World world) { return new object(); }
            internal override void Plain(World world) { }
            internal override bool Bind(World world) { return true; }
            internal override bool Build(WorldGenerator world, CancellationToken cancel) { return false; }
        }
    }
}
