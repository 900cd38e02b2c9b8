using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// Where Dalvavo's own time goes, counted while the game is running, so the server's status shows what the mod costs the
    /// game. Each part of the game's update is timed, with the longest frames recorded over
    /// the last minute along with the collector's work in them, so a stutter shows what it spent its time on and how the
    /// game's memory stands.
    /// </summary>
    internal static class Perf
    {
        /// <summary>
        /// Each thread nests its own lookups, so the count is per thread and starts at 0 on every
        /// new thread.
        /// </summary>
        [ThreadStatic] private static int depth;
        // Where each part of the game's update is timed: from the start of Dalvavo's own update to each part's end, with the
        // part's own title, in the order the game runs them.
        internal enum Part : int
        {
            /// <summary>
            /// Each value indexes laps and partNames, so the values must run 0 to 14 in the same
            /// order as partNames. Rest also takes whatever Close finds after the last Lap.
            /// </summary>
            Start = 0, // the config, the API and the console, before the world is ready or once there
            Sheets = 1, // the sea's sheets: the levels', cofferdams', dams' and surge's ticks and the bends
            Breakwaters = 2,
            Field = 3, // the field's upkeep: the wind and the inflows from the piped rivers
            Clock = 4, // the tide clock, boats and foam
            Bodies = 5, // the water bodies' clocks and foam
            Seams = 6, // Rivers and Lakes' seams
            Marks = 7, // the dam marks' depths and heights
            Want = 8, // the field's tiles and the dug ground round you
            Kit = 9, // the test kit
            Places = 10, // rocks, rain, driftwood and fish, and waiting for the next broadcast
            Look = 11, // the server's look
            Survey = 12, // the dams' survey
            Drive = 13, // the log drive
            Rest = 14 // the rest, here since the first measurement: a WorldGenCommand, or all of it before the world is ready
        }

        /// <summary>
        /// These two must stay above the meter fields below. Static fields initialize in text
        /// order, and each Frame, Run or Calls call locks and fills them, so moving them lower
        /// would leave them null when the first meter is made.
        /// </summary>
        private static readonly List<Meter> meters = new List<Meter>();
        private static readonly Dictionary<string, Meter> byName = new Dictionary<string, Meter>();

        /// <summary>Each frame's start, a ring over the last minute, with the collector's count at each.</summary>
        private static readonly long[] frames = new long[16384];
        private static readonly int[] frameCollections = new int[16384];
        private static int frameHead, frameFilled;
        /// <summary>
        /// The game's memory, one record a second over the last minute: when it was taken, the collector's count, the managed
        /// heap and the whole game's bytes allocated so far (-1 when the runtime can't count them).
        /// </summary>
        private static readonly (long at, int collections, long allocated, long total)[] seconds = new (long, int, long, long)[64];
        private static long nextSecond;
        private static int secondHead, secondFilled;

        /// <summary>Each part's title in a slow frame's line, one per <see cref="Part"/>, in the same order.</summary>
        private static readonly string[] partNames =
        {
            "the config, the API and the console",
            "the sea's sheets (TideLevels.Update: the levels', cofferdams', dams' and surge's ticks and the bends)",
            "breakwaters (Breakwaters.Update)", "the field's upkeep (LakeWind, Inflows, Obstacles, Stage)",
            "the tide clock, boats' speed and open water (TideClock, BoatSpeed, OpenWater)",
            "bodies' and drapes' clocks (BuiltSurfaces.Frame)",
            "Rivers and Lakes seams (RlSeam.Update)", "dams' marks (DamMarks.Update)",
            "the field's tiles and dug ground round you (CurrentField.Want, WatchTerrain)",
            "the test kit (TestKit.Update)",
            "rocks, rain, driftwood and fish (and a config broadcast)",
            "the server's look (Cofferdams.ServerUpdate)", "the dams' survey (DamsServer.Tick)",
            "the log drive (LogDrive.ServerUpdate)",
            "the rest (a WorldGenCommand; all of it before the world is ready)"
        };
        /// <summary>
        /// Sized from partNames, so it has to stay below that array's initializer. It holds one
        /// stopwatch-tick total per Part, indexed by the Part's value.
        /// </summary>
        private static readonly long[] laps = new long[partNames.Length];
        private static long lapStart, lapLast;
        private static long heapStart; // the managed heap when the frame began, to say how it moved while the time was spent
        /// <summary>The longest frames recorded: when Dalvavo's own time took at least SlowMs — a full frame and the way
        /// of it with the time each part took — newest last, keeping as many as <see cref="slows"/>.</summary>
        private static readonly (long at, string what)[] slows = new (long, string)[16];
        private static int slowHead, slowFilled;
        private static long slowCount; // every long frame there has been, though only the last jots are kept
        /// <summary>How long a frame must take to be worth keeping: a jot, not each one, so the log isn't the thing making the frames long.</summary>
        internal const double SlowMs = 20;
        private static long statusStart; // the status' ticks at the frame's start
        private static int statusLinesStart, collectionsStart; // the status' lines and the collector's count at the frame's start

        private static readonly Dictionary<object, Meter> providers = new Dictionary<object, Meter>();
        internal static readonly Meter Update = Frame("Dalvavo's own update (DalvavoPlugin.Update, all of it)");
        internal static readonly Meter Currents = Frame("the currents' upkeep round you (DalvavoPlugin.UpdateCurrents)");
        internal static readonly Meter Sheets = Frame("the sea's sheets (TideLevels.Update: the levels' and works' ticks and the bends)");
        internal static readonly Meter Bends = Frame("bending sheets (TideLevels.Bend)", "sheets");
        internal static readonly Meter Uploads = Frame("... of that, the bent meshes' upload (Mesh.vertices; the rest is the lookups at each point)", "sheets");
        internal static readonly Meter Flecks = Frame("foam (FlowFlecks.Update)");
        internal static readonly Meter Overlay = Frame("the moving surface (FlowOverlay.Update)");
        internal static readonly Meter OwnWater = Frame("kept pools and dams' ponds as bodies (BuiltSurfaces: the water's clock each frame, each one on or off at each tick, its chunks taken in, moved and swapped)");
        internal static readonly Meter SpillSheets = Frame("dams' drapes (BuiltSurfaces: their clocks each frame)");
        internal static readonly Meter OwnVolumes = Frame("own water volumes laid out, moved and given back (BuiltSurfaces.Volumes, each tick)");
        internal static readonly Meter Obstacles = Frame("what stands in the water (Obstacles.Refresh, once a second)");
        internal static readonly Meter Lookups = Calls("current lookups (CurrentField.TryGet, TryGetOpen, TryGetRiver, TryGetDepth)");
        internal static readonly Meter Swimmers = Calls("carrying swimmers (CurrentPush, with their lookups)");
        internal static readonly Meter Items = Calls("carrying floating things (CurrentPush, with their lookups)");
        internal static readonly Meter Boats = Calls("carrying boats (CurrentPush, with their lookups)");
        internal static readonly Meter Surfaces = Calls("water surface lookups (WaterVolume.GetWaterSurface's postfix: swimming, floating, boats)");
        internal static readonly Meter OwnFelt = Calls("own water volumes' answers (their GetWaterSurface postfix: swimming, floating, boats over own surfaces)");
        internal static readonly Meter Creatures = Calls("creatures' sea level (CreatureWater.Level)");
        internal static readonly Meter StateMain = Run("a level state taken in or made, main thread (RiverLevels.Tick)");
        internal static readonly Meter StateWorker = Run("a level state's march and ceilings, worker (RiverLevels.Begin)");
        internal static readonly Meter ZoneSurface = Run("a zone's surface, worker (RiverLevels)");
        internal static readonly Meter Datum = Run("the dams' datum for a flood's box: its zones' surfaces worked out, the datum's own threads (RiverLevels.Datum)", "zones");
        internal static readonly Meter Swap = Run("the new surface swapped in, main thread (RiverLevels.Tick)");
        internal static readonly Meter LevelsTick = Run("the levels' tick (RiverLevels.Tick, all of it)");
        internal static readonly Meter CofferdamsTick = Run("the cofferdams' tick (Cofferdams.Tick)");
        internal static readonly Meter Surge = Run("the surge's tick: factors, levels and nodes (WaterNet.Tick)");
        internal static readonly Meter SurgeFactors = Run("... of that, the factors (WaterNet.Delayed, Rebuild: each river point's share of its water)");
        internal static readonly Meter SurgeLevels = Run("... of that, the levels and the bores' trains (WaterNet.Levels, Bores)");
        internal static readonly Meter SurgeNodes = Run("... of that, the zones' nodes made again (WaterNet.Nodes: where a point's level moved, a bore's train, every zone once a second while the rivers' levels move)", "zones");
        internal static readonly Meter BendPass = Run("a bend pass: the sheets bent in one frame (TideLevels.Drain: those a tick asked for, within 4 ms a frame)", "sheets");
        internal static readonly Meter BodyForeign = Run("other mods' water looked for round a body's chunk, main thread (BuiltSurfaces.ForeignIn: their volumes asked at its 1 m points)");
        internal static readonly Meter PondWork = Run("a body's chunks worked out, worker (BuiltSurfaces.Work: each chunk's field and mesh)", "chunks");
        internal static readonly Meter PondPut = Run("a body's chunk put on the card, main thread (BuiltSurfaces.Put: the upload)");
        internal static readonly Meter SpillLay = Run("a dam's pours laid (their columns from its outlets, rays down its crest) or its drape made (each column's fall, the mesh put on the card), main thread (BuiltSurfaces.Relay, MakeDrape)", "pours");
        internal static readonly Meter PondGround = Run("the ground read for bodies in a tick, main thread (BuiltSurfaces.Grounds)");
        internal static readonly Meter Look = Run("the whole look (Cofferdams.ServerUpdate)");
        internal static readonly Meter Broadcast = Run("the broadcast after a look that changed something (ConfigSync.Broadcast)");

        /// <summary>How much one tick of the stopwatch is, in milliseconds: the unit everything here is counted and printed in.</summary>
        internal static readonly double MsPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        /// <summary>Bytes allocated by the current thread so far. Null when the runtime can't count them.</summary>
        private static Func<long> allocated;
        /// <summary>The whole game's allocations so far. Null when the runtime can't count them.</summary>
        private static Func<long> total;
        /// <summary>Whether the hot paths read the counter: only with it working and the diagnostics' switch on, so it costs
        /// nothing until someone asks.</summary>
        private static volatile bool counting;
        /// <summary>The word for the status on the per-thread counter, for saying why there is no figure for a part's bytes.</summary>
        private static string bytesSaid = "not looked at yet";

        /// <summary>
        /// Opens a current lookup's scope: only the outermost one is timed, with its bytes, so lookups that nest are counted
        /// once; nothing at all while diagnostics is off.
        /// </summary>
        internal static Outer Lookup()
        {
            // The default Outer is not counted, so its Dispose leaves depth untouched, and depth
            // only moves while diagnostics is on.
            if (!Diagnostics.On) return default;
            // The post-increment tests the depth before this scope counts itself, so only a
            // thread's outermost lookup reads the clock and the counter. A nested one gets start
            // 0, which makes its Stop record nothing, yet it is still marked counted, so its
            // Dispose takes back the increment.
            if (depth++ <= 0) return new Outer(System.Diagnostics.Stopwatch.GetTimestamp(), Bytes());
            return new Outer(0, -1);
        }

        /// <summary>A named total of the game's time, recorded run by run rather than per frame.</summary>
        internal static Meter Run(string name, string unit = null)
        {
            return Make(name, unit, false, false);
        }

        /// <summary>
        /// A part of the game's update, to be timed once a frame together with the others: its share of each frame (zero in a
        /// frame it didn't run, so a sometimes-part isn't flattered by averaging only over the frames it ran in), each frame's
        /// own cost and the worst frame's.
        /// </summary>
        internal static Meter Frame(string name, string unit = null)
        {
            return Make(name, unit, true, false);
        }

        /// <summary>A call that can't be timed around where it's called: swimming, floating, a boat's push, a creature's level.</summary>
        internal static Meter Calls(string name)
        {
            // Calls meters are per frame and gated, so they are timed only while diagnostics is
            // on.
            return Make(name, "calls", true, true);
        }

        private static Meter Make(string name, string unit, bool perFrame, bool gated)
        {
            lock (meters)
            {
                // A second Make with the same title returns the first meter. Two sites giving one
                // title share a total, and the first caller's unit and kind win.
                if (byName.TryGetValue(name, out Meter m)) return m;
                m = new Meter(name, unit, perFrame, gated);
                meters.Add(m);
                byName[name] = m;
                return m;
            }
        }

        /// <summary>The meter of that name, or null when there is none.</summary>
        internal static Meter Named(string name)
        {
            lock (meters) return byName.TryGetValue(name, out Meter m) ? m : null;
        }

        /// <summary>
        /// A provider's tick, made once per provider: the meter is named after its type (the declaring type when it's nested)
        /// with "' tick (WaterNet.Tick)".
        /// </summary>
        internal static Meter Tick(object provider)
        {
            // One entry per provider object. Providers whose types give the same name reach Make
            // with one title and so share one meter.
            if (!providers.TryGetValue(provider, out Meter m))
            {
                Type t = provider.GetType();
                providers[provider] = m = Perf.Run((t.DeclaringType ?? t).Name + "' tick (WaterNet.Tick)");
            }
            return m;
        }

        /// <summary>
        /// Marks a frame in the ring with the collector's count, closes each per-frame meter's runs into that frame, and once
        /// a second records the game's memory.
        /// </summary>
        internal static void Frame()
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            frames[frameHead] = now;
            // Generation 0's count rises with every collection, since collecting an older
            // generation collects generation 0 too. It therefore stands for all of them.
            frameCollections[frameHead] = GC.CollectionCount(0);
            frameHead = (frameHead + 1) % frames.Length;
            frameFilled = Math.Min(frameFilled + 1, frames.Length);
            // Under the lock because Make can add a meter from another thread while this walks the
            // list.
            lock (meters) foreach (Meter m in meters) m.Close(now);
            // nextSecond starts at 0, so the first frame records at once. After that, records are
            // at least a second apart, counted from the last record rather than on a fixed grid.
            if (now >= nextSecond)
            {
                nextSecond = now + System.Diagnostics.Stopwatch.Frequency;
                seconds[secondHead] = (now, GC.CollectionCount(0), GC.GetTotalMemory(false),
                    total == null ? -1 : total());
                secondHead = (secondHead + 1) % seconds.Length;
                secondFilled = Math.Min(secondFilled + 1, seconds.Length);
            }
        }

        /// <summary>Starts the tables' counts over: what a restart or a test's arrival does, so what's counted is what's being watched.</summary>
        internal static void Reset()
        {
            lock (meters) foreach (Meter m in meters) m.Reset();
            // Old stamps stay in the array, but frameFilled at 0 hides them. The memory ring is
            // left running.
            frameHead = frameFilled = 0;
            slowHead = slowFilled = 0;
            slowCount = 0;
        }

        /// <summary>
        /// Begins timing a frame of Dalvavo's own update: every lap between this and the frame's end is a slow frame's,
        /// though only one that takes SlowMs is kept. Call <see cref="Lap"/> at each part's end and dispose the <see cref="SlowWatch"/> at the
        /// frame's end, in a using statement, so the frame's end is timed however the update returns.
        /// </summary>
        internal static SlowWatch Watch()
        {
            // These are plain statics, so only one frame is watched at a time.
            lapStart = lapLast = System.Diagnostics.Stopwatch.GetTimestamp();
            Array.Clear(laps, 0, laps.Length);
            collectionsStart = GC.CollectionCount(0);
            heapStart = GC.GetTotalMemory(false);
            statusStart = Status.MainTicks;
            statusLinesStart = Status.MainLines;
            // Only this returns an armed watch; a default SlowWatch disposes to nothing.
            return new SlowWatch(true);
        }

        /// <summary>How a slow frame's timing ends: a struct so taking it costs nothing; disposing it closes the frame.</summary>
        internal readonly struct SlowWatch : IDisposable
        {
            private readonly bool on;
            internal SlowWatch(bool on) { this.on = on; }
            public void Dispose() { if (on) Close(); }
        }

        internal static void Lap(Part part)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Charges the time since the previous Lap, or since Watch, to the part named. Laps of
            // the same part in one frame add up.
            laps[(int)part] += now - lapLast;
            lapLast = now;
        }

        private static void Close()
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            double took = (now - lapStart) * MsPerTick;
            // A frame under SlowMs leaves here, and the laps it filled are cleared by the next
            // Watch.
            if (took < SlowMs) return;
            // Time since the last Lap is charged to Rest: the update's way out, or all of it when
            // no Lap ran.
            laps[(int)Part.Rest] += now - lapLast;
            int collected = GC.CollectionCount(0) - collectionsStart;
            long heap = GC.GetTotalMemory(false);
            StringBuilder what = new StringBuilder(FormattableString.Invariant($"{DateTime.Now:HH:mm:ss} {took:0.0} ms:"));
            string separator = " ";
            for (int i = 0; i < laps.Length; i++)
            {
                // Below 0.05 ms a part would print as 0.0.
                if (laps[i] * MsPerTick < 0.05) continue; // the zeros aren't worth their lines
                what.Append(separator).Append(partNames[i]).Append(FormattableString.Invariant($" {laps[i] * MsPerTick:0.0}"));
                separator = ", ";
            }
            // Bytes become MB by dividing by 1048576; for example, 52428800 bytes prints as 50.
            what.Append(FormattableString.Invariant($"; {collected} garbage collection{(collected == 1 ? "" : "s")} in it, the managed heap {heapStart / 1048576.0:0} -> {heap / 1048576.0:0} MB"));
            what.Append(FormattableString.Invariant($"; {Status.MainLines - statusLinesStart} status lines written ({(Status.MainTicks - statusStart) * MsPerTick:0.0} ms)"));
            // Only the last 16 entries are kept, while slowCount goes on counting past that.
            slows[slowHead] = (now, what.ToString());
            slowHead = (slowHead + 1) % slows.Length;
            slowFilled = Math.Min(slowFilled + 1, slows.Length);
            slowCount++;
        }

        /// <summary>The frames that took at least SlowMs in the last minute, oldest first, with the frame and its parts.</summary>
        private static string Slow(long now)
        {
            List<string> kept = new List<string>();
            // Starts slowFilled entries behind the head, the oldest kept, and moves toward the
            // newest, so the section reads oldest first.
            for (int back = slowFilled; back >= 1; back--)
            {
                var (at, what) = slows[(slowHead - back + slows.Length) % slows.Length];
                // Entries older than 60 s are skipped, so a slow frame stays in the report for at
                // most a minute even while the ring still holds it.
                if (now - at > 60 * System.Diagnostics.Stopwatch.Frequency) continue;
                kept.Add(what);
            }
            if (kept.Count == 0) return null;
            // The "last 16 kept" note shows only when every kept entry falls inside the minute,
            // since older slow frames may then have been overwritten.
            StringBuilder section = new StringBuilder(FormattableString.Invariant($"Dalvavo's slow frames in the last minute ({SlowMs:0} ms or more of its own update; {slowCount} since the world loaded{(kept.Count == slows.Length ? FormattableString.Invariant($", the last {slows.Length} kept") : "")}), part by part (ms):"));
            foreach (string part in kept) section.Append("\n   ").Append(part);
            return section.ToString();
        }

        /// <summary>
        /// Looks for the two GC counters once a world is coming in: the current thread's allocations and the whole process's.
        /// </summary>
        internal static void Probe()
        {
            allocated = Probed("GetAllocatedBytesForCurrentThread", new Type[0], null, out string said);
            // This counter takes a bool, so it goes through Invoke with false rather than a bound
            // delegate. Its reason is dropped, because only the per-thread counter's word reaches
            // the status.
            total = Probed("GetTotalAllocatedBytes", new[] { typeof(bool) }, new object[] { false }, out _);
            // said is null when the probe passed, hence the fixed wording for that case.
            bytesSaid = allocated != null ? "counted per thread by the runtime" : said;
            // The diagnostics switch is read here rather than per paint: this has to stay a trivial check in the paint loops.
            counting = allocated != null && Diagnostics.On;
        }

        /// <summary>
        /// One BCL counter, found once: read before and after an array of known size is allocated, to see that it moves by
        /// about that much. Counts that don't stay off, with a word for the status saying why.
        /// </summary>
        private static Func<long> Probed(string name, Type[] args, object[] values, out string said)
        {
            try
            {
                System.Reflection.MethodInfo method = typeof(System.GC).GetMethod(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, args, null);
                if (method == null) { said = "not counted (this runtime has no GC." + name + ")"; return null; }
                // GetAllocatedBytesForCurrentThread's whole point is being cheap to call: bound as a delegate so it's not a box.
                Func<long> read = values == null
                    ? (Func<long>)Delegate.CreateDelegate(typeof(Func<long>), method)
                    : () => (long)method.Invoke(null, values);
                long before = read();
                byte[] watch = new byte[256 * 1024];
                long after = read();
                // Keeps the array referenced until after the second reading, so its allocation
                // falls between the two reads.
                GC.KeepAlive(watch);
                // Accepts a rise of at least the array's 262144 bytes and under twice that,
                // leaving room for the array's header. A counter that stays still or jumps much
                // further is not used.
                if (after - before >= watch.Length && after - before < 2 * watch.Length) { said = null; return read; }
                said = FormattableString.Invariant($"not counted (this runtime's GC.{name} moved {after - before} bytes for a {watch.Length} byte array)");
            }
            catch (Exception e) { said = "not counted (GC." + name + " failed: " + e.GetBaseException().Message + ")"; }
            return null;
        }

        /// <summary>Switches the byte counting back on once the switch comes on, or off when it goes back off.</summary>
        internal static void Counting()
        {
            counting = allocated != null && Diagnostics.On;
        }

        /// <summary>The counted thread's allocations at this moment, or -1 while the counting is off.</summary>
        internal static long Bytes()
        {
            // -1 tells Stop that no reading was taken, so the run records no bytes rather than a
            // false difference.
            return counting ? allocated() : -1;
        }

        /// <summary>What the counter answers at this moment, whether the counting is on or not (the status' own single lines).</summary>
        internal static long BytesNow()
        {
            return allocated != null ? allocated() : -1;
        }

        /// <summary>Bytes allocated so far (a bare leaf measurement; nothing while the counter isn't there).</summary>
        private static long Allocated()
        {
            // Reached only from Stop with a reading of 0 or more, which needs counting on and so
            // the counter present.
            return allocated != null ? allocated() : 0;
        }

        /// <summary>
        /// The last minute, part by part: each frame's meters, the game's longest frame and the slow frames, each run's
        /// meters, the server's look, then the counts, the bends and the memory.
        /// </summary>
        internal static string Report()
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            StringBuilder text = new StringBuilder("what Dalvavo costs in this game, over the last minute: mean, 95th percentile and worst (ms)");
            text.Append(Diagnostics.On ? "; [Diagnostics] PerfCounters is on: the lookups and bytes are timed too (they cost a little on every lookup)" : "; [Diagnostics] PerfCounters is off: the lookups (each call) and bytes allocated aren't timed");
            long frameSince;
            int frameCount = FramesSince(now - (60 * System.Diagnostics.Stopwatch.Frequency), out frameSince);
            // Under 60 s when the ring is full of newer frames.
            double wallSeconds = (now - frameSince) / (double)System.Diagnostics.Stopwatch.Frequency;
            Section(text, now, FormattableString.Invariant($"each frame ({frameCount} frames in {wallSeconds:0} s; a frame it didn't run in counts as 0):"), m => m.PerFrame);
            string worst = Longest(now);
            if (worst != null) text.Append("\n ").Append(worst);
            string slow = Slow(now);
            if (slow != null) text.Append("\n ").Append(slow);
            // Look meters are kept out here and listed in their own section, so none appears
            // twice.
            Section(text, now, "each run (a level step, a tick, a worker's piece of work):", m => !m.PerFrame && !IsLook(m));
            // That section appears only once the whole look has run at least once.
            if (Look.Lifetime().count > 0)
            {
                Section(text, now, "the server's look (every 2 s round the players, main thread), part by part (each part's own time; the ground read inside it is the ground's):",
                    IsLook);
                string seen = Cofferdams.LookCounts();
                if (seen != null) text.Append("\n   ").Append(seen);
                string kept = Cofferdams.Keeping();
                if (kept != null) text.Append("\n   ").Append(kept);
            }
            text.Append("\n now: ").Append(Counts());
            text.Append("\n bends: ").Append(TideLevels.Asked());
            text.Append("\n memory: ").Append(Memory(now));
            return text.ToString();
        }

        /// <summary>The server's look and its parts: its own meters, so the report groups them as one thing.</summary>
        private static bool IsLook(Meter m) { return m == Look || m == Broadcast || m.Name.StartsWith("look: ", StringComparison.Ordinal); }

        /// <summary>
        /// One named section of the report: the title, then a line for each meter it takes that has timed something.
        /// </summary>
        private static void Section(StringBuilder text, long now, string title, Func<Meter, bool> which)
        {
            List<string> lines = new List<string>();
            List<Meter> names;
            // Copied under the lock and formatted outside it, so a long report doesn't hold up
            // Make.
            lock (meters) names = new List<Meter>(meters);
            foreach (Meter m in names)
            {
                if (!which(m)) continue;
                // Checks the lifetime, not the window, so a meter that ran earlier still gets a
                // line saying it wasn't in the last minute.
                if (m.Lifetime().count <= 0) continue; // a meter that timed nothing doesn't get a line yet
                lines.Add(Line(m, now));
            }
            if (lines.Count == 0) return;
            text.Append("\n ").Append(title);
            foreach (string line in lines) text.Append("\n   ").Append(line);
        }

        /// <summary>One meter's line: mean, 95th percentile, worst and how often in the last minute, with its lifetime when it matters.</summary>
        internal static string Line(Meter m, long now)
        {
            Window w = m.Recent(now);
            var (ever, calls, everMs, worstMs) = m.Lifetime();
            // Cuts the 6-character "look: " prefix, since the section's title already names the
            // look.
            string name = m.Name.StartsWith("look: ", StringComparison.Ordinal) ? m.Name.Substring(6) : m.Name;
            if (m.PerFrame)
            {
                // The frame count is never below the number of runs. That keeps the percentile's
                // zeros (frames minus runs) from going negative.
                int framed = Math.Max(FramesSince(w.From, out long framedSince), w.Ms.Count);
                // The floor keeps the KB-a-second division finite when the window starts this
                // instant.
                double wall = Math.Max(0.001, (now - framedSince) / (double)System.Diagnostics.Stopwatch.Frequency);
                string head = FormattableString.Invariant($"{name}: ");
                if (w.Ms.Count == 0) return head + FormattableString.Invariant($"not in the last minute (ran in {ever} frames since the world loaded, {everMs:0.000} ms each, worst {worstMs:0.00})");
                double total = 0;
                foreach (float ms in w.Ms) total += ms;
                // Example: 12 calls over 6 frames totalling 0.6 ms prints 2.0 calls a frame and
                // 0.6 × 1000 / 12 = 50.00 µs each. The Max(1, …) covers a window with no calls.
                string per = m.Unit != null ? FormattableString.Invariant($"; {w.Calls / (double)framed:0.0} {m.Unit} a frame, {total * 1000 / Math.Max(1, w.Calls):0.00} µs each") : "";
                // The span note appears only below 59.5 s, the point under which it would not
                // print as 60.
                return head + FormattableString.Invariant($"{total / framed:0.000} ms a frame, p95 {Percentile(w.Ms, framed, 0.95):0.000}, worst {Max(w.Ms):0.00}; ran in {w.Ms.Count} of {framed} frames{(wall < 59.5 ? FormattableString.Invariant($" (the last {wall:0} s)") : "")}") + per + Bytes(w, wall);
            }
            // A run meter: each run on its own, not a share of the frames.
            double seconds = Math.Max(0.001, (now - w.From) / (double)System.Diagnostics.Stopwatch.Frequency);
            string lifetime = FormattableString.Invariant($"; since the world loaded {ever}, {everMs:0.00} ms each, worst {worstMs:0.0}");
            if (w.Ms.Count == 0) return FormattableString.Invariant($"{name}: none in the last minute") + lifetime;
            double ran = 0;
            foreach (float ms in w.Ms) ran += ms;
            return FormattableString.Invariant($"{name}: {ran / w.Ms.Count:0.00} ms, p95 {Percentile(w.Ms, w.Ms.Count, 0.95):0.00}, worst {Max(w.Ms):0.00} ({w.Ms.Count} in the last {Math.Min(60, seconds):0} s)")
                + (m.Unit != null ? FormattableString.Invariant($"; {w.Calls / (double)w.Ms.Count:0.#} {m.Unit} each time") : "") + Bytes(w, seconds) + lifetime;
        }

        /// <summary>What a meter's window says about its bytes, in KB a second, or nothing when no run in it had a reading.</summary>
        private static string Bytes(Window w, double seconds)
        {
            return w.Counted ? FormattableString.Invariant($"; {w.Bytes / seconds / 1024.0:0.0} KB a second allocated") : "";
        }

        /// <summary>
        /// A percentile of <paramref name="n"/> values of which <paramref name="values"/> are the ones recorded: rank p·n - 1 in
        /// sorted order, with the rest counting as zeros.
        /// </summary>
        internal static float Percentile(List<float> values, int n, double p)
        {
            if (n <= 0 || values.Count == 0) return 0;
            // Example: n = 10 with 4 values recorded leaves 6 zeros. For p = 0.95 the rank is
            // ceil(9.5) - 1 = 9, giving sorted[3], the largest. For p = 0.5 the rank is 4, inside
            // the zeros, so the answer is 0.
            int rank = (int)Math.Ceiling(p * n) - 1;
            int zeros = n - values.Count;
            if (rank < zeros) return 0;
            var sorted = new List<float>(values);
            sorted.Sort();
            // The Min keeps the index inside the list when more values than n are passed and zeros
            // comes out negative.
            return sorted[Math.Min(sorted.Count - 1, rank - zeros)];
        }

        internal static float Max(List<float> values)
        {
            // Starts at 0, so an empty list gives 0.
            float max = 0;
            foreach (float v in values) max = Math.Max(max, v);
            return max;
        }

        /// <summary>
        /// The longest frame the game has had in the last minute (an interval between updates: a frame with no update in it —
        /// say a long block — lengthens the interval it's in rather than appearing on its own), with the collections in it
        /// (only the ring's last 16384 frames are kept). A frame of 50 ms or more and one of 100 ms or more are counted
        /// too, since the server's frame time while players are on it is what "Dalvavo's effect" means on a server.
        /// </summary>
        internal static string Longest(long now)
        {
            int count = frames.Length;
            long since = now - (60 * System.Diagnostics.Stopwatch.Frequency);
            long longest = 0, longestAt = 0;
            int longestCollections = 0;
            int over50 = 0, over100 = 0, all = 0;
            // n stamps in the ring make n - 1 intervals, hence the stop before frameFilled. Each
            // interval is charged to the frame that ends it.
            for (int back = 1; back < frameFilled; back++) // from the newest interval backwards
            {
                int index = (frameHead - back + count) % count;
                int before = (index - 1 + count) % count;
                // Going back, stamps run newest to oldest, so the first one older than a minute
                // ends the walk. The interval ending at the oldest kept stamp may still begin
                // before the minute.
                if (frames[index] < since) break;
                long interval = frames[index] - frames[before];
                all++;
                double ms = interval * MsPerTick;
                if (ms >= 50) over50++;
                if (ms >= 100) over100++;
                if (interval > longest)
                {
                    longest = interval;
                    longestAt = frames[index];
                    // Collection counts are cumulative, so the difference across the interval is
                    // the number of collections in it.
                    longestCollections = frameCollections[index] - frameCollections[before];
                }
            }
            if (all == 0) return null;
            // A stopwatch stamp becomes a wall-clock moment by stepping back from DateTime.Now by
            // the stamp's age.
            DateTime when = DateTime.Now.AddSeconds(-(now - longestAt) / (double)System.Diagnostics.Stopwatch.Frequency);
            return FormattableString.Invariant($"the game's longest frame in the last minute (any cause: the collector, rendering, other mods; between two of Dalvavo's updates): {longest * MsPerTick:0.0} ms, ending {when:HH:mm:ss}, ")
                + FormattableString.Invariant($"{longestCollections} garbage collection{(longestCollections == 1 ? "" : "s")} in it; {over50} frames of 50 ms or more, {over100} of 100 ms or more, of {all}");
        }

        /// <summary>
        /// The selftest's check of a per-frame meter: each frame's runs land in that frame, a frame without any records
        /// nothing, and a reset leaves nothing to close.
        /// </summary>
        internal static bool MeterTest(out string said)
        {
            // This meter is not added to meters, so the test leaves the report's meters and byName
            // alone.
            Meter meter = new Meter("selftest", "sheets", true, false);
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // 5 ms and 1 ms expressed in stopwatch ticks.
            long five = (long)(5 / MsPerTick), one = (long)(1 / MsPerTick);
            long frame = System.Diagnostics.Stopwatch.Frequency / 60;
            // This run counts 0 calls, so the window's single call comes from the second run.
            meter.Add(five, -1, 0);
            meter.Close(now + frame);
            // No run since the last Close, so this frame records nothing and the window must hold
            // exactly two entries.
            meter.Close(now + 2 * frame);
            meter.Add(one, -1, 1);
            meter.Close(now + 3 * frame);
            Window window = meter.Recent(now + 3 * frame);
            var (runs, calls, _, worstMs) = meter.Lifetime();
            bool kept = window.Ms.Count == 2 && Math.Abs(window.Ms[0] - 5.0) < 0.01 && Math.Abs(window.Ms[1] - 1.0) < 0.01
                && window.Calls == 1 && runs == 2 && calls == 1 && Math.Abs(worstMs - 5) < 0.01;
            meter.Add(five, -1, 0);
            // Reset drops the run just added, so the Close below finds none and the lifetime count
            // stays 0.
            meter.Reset();
            meter.Close(now + 4 * frame);
            bool cleared = meter.Lifetime().count == 0;
            string read = string.Join(" and ", window.Ms.ConvertAll(v => v.ToString("0.00", CultureInfo.InvariantCulture)));
            said = FormattableString.Invariant($"a part timed per frame keeps each frame's time in that frame: 5 ms with nothing counted, then 1 ms with 1 counted, read back as {read} ms over {runs} frames ({calls} counted), worst {worstMs:0.00}")
                + (cleared ? "; a reset leaves nothing to close" : "; a reset left a run to close");
            return kept & cleared;
        }

        /// <summary>How many frames in the ring started at or after a moment (or after the ring's oldest, once it's full), and from when that counts.</summary>
        private static int FramesSince(long from, out long since)
        {
            since = from;
            int count = 0, total = frames.Length;
            // frameHead is the next slot to overwrite, so once the ring is full it holds the
            // oldest stamp and nothing before it can be counted.
            if (frameFilled == total) since = Math.Max(from, frames[frameHead]);
            for (int back = 1; back <= frameFilled; back++)
                if (frames[(frameHead - back + total) % total] < since) break; else count++;
            return count;
        }

        private static string Counts()
        {
            var (loaded, wrapped) = TideLevels.Counted();
            var (shaped, covering, pieces) = BuiltSurfaces.Counted();
            return FormattableString.Invariant($"{Dams.Live.Length} dams ({covering} ponds on their own surfaces), {KeptPools.Count} kept pools ({shaped} on their own surfaces; ")
                + FormattableString.Invariant($"{pieces} own pieces shown in all, {BuiltSurfaces.VolumeCount} own water volumes), {WaterNet.Fronts} surge fronts running, {Cofferdams.Count} cofferdams")
                + (loaded > 0 ? FormattableString.Invariant($"; {loaded} zones' sea water loaded here, {wrapped} of them drawn bent (a river's rise, a dam's pool, a cofferdam)") : "");
        }

        /// <summary>
        /// The game's own memory: the managed heap, whether the collector is incremental (then the pauses are its time slices;
        /// not, each collection stops the game for all of its work), the collections and the whole game's allocations over
        /// the last minute, and why each part's bytes are or aren't counted.
        /// </summary>
        private static string Memory(long now)
        {
            StringBuilder text = new StringBuilder(FormattableString.Invariant($"{GC.GetTotalMemory(false) / 1048576.0:0} MB in the managed heap"));
            text.Append(UnityEngine.Scripting.GarbageCollector.isIncremental
                ? FormattableString.Invariant($" (the collector incremental, {UnityEngine.Scripting.GarbageCollector.incrementalTimeSliceNanoseconds / 1e6:0.0} ms a frame)")
                : " (the collector not incremental: each collection stops the game for all of it)");
            int count = seconds.Length;
            // A rate needs at least two records and a span over half a second.
            if (secondFilled > 1)
            {
                var (at, collections, allocated, total) = seconds[(secondHead - 1 + count) % count];
                var (first, collectionsThen, allocatedThen, totalThen) = (at, collections, allocated, total);
                // Walking back from the newest, the last record still inside the minute becomes
                // the starting point.
                for (int back = 1; back <= secondFilled; back++)
                {
                    var (a, c, al, t) = seconds[(secondHead - back + count) % count];
                    if (now - a > 60 * System.Diagnostics.Stopwatch.Frequency) break;
                    (first, collectionsThen, allocatedThen, totalThen) = (a, c, al, t);
                }
                double span = (at - first) / (double)System.Diagnostics.Stopwatch.Frequency;
                if (span > 0.5)
                {
                    text.Append(FormattableString.Invariant($", {collections - collectionsThen} collections in the last {span:0} s"));
                    // -1 in either record means there is no whole-game counter, so no rate is
                    // printed.
                    if (total >= 0 && totalThen >= 0)
                        text.Append(FormattableString.Invariant($"; the whole game allocates {(total - totalThen) / span / 1048576.0:0.0} MB a second"));
                }
            }
            text.Append("; each part's bytes: ").Append(bytesSaid);
            // The counter works but the switch is off, so the note says what would turn it on.
            if (allocated != null && !Diagnostics.On) text.Append(" (with PerfCounters on)");
            return text.ToString();
        }

        /// <summary>A named total of the game's time: each run's (or frame's) time, calls and bytes in a ring, and a lifetime count.</summary>
        internal sealed class Meter
        {
            internal readonly string Name, Unit;
            internal readonly bool PerFrame; // measured once per game frame, so a sometimes-call doesn't look fast for not running
            internal readonly bool Gated; // timed only while diagnostics is on
            // A per-frame meter's runs add up here until the frame is closed.
            private long frameTicks, frameCalls, frameBytes;
            private long frameRuns; // runs this frame's totals are, for a frame that timed none of them
            private long count, total, worst, calls;
            // The recent ring: when each run ended, how long it took, its calls and the bytes allocated through it (-1 for
            // one counted elsewhere). Parallel arrays, one store at each index, so it's cheap on the hot paths it's timed on.
            private long[] at;
            private float[] ms; // float precision is enough for ms, and it halves the arrays read back sorting a minute
            private int[] runs;
            private long[] bytes;
            private int head, filled;

            internal Meter(string name, string unit, bool perFrame, bool gated)
            {
                Name = name; Unit = unit; PerFrame = perFrame; Gated = gated;
            }

            /// <summary>Just its start time: 0 when gated and diagnostics is off, so the paths it's timed on don't read the clock.</summary>
            internal long Start()
            {
                // 0 stands for "not timed", and Stop ignores a start of 0.
                return Gated && !Diagnostics.On ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
            }

            /// <summary>A scope that times its users, for the ones reached from several places that can neither bracket them all nor hand a stopwatch around.</summary>
            internal Timed Time()
            {
                // The default Timed has no meter, so its Dispose does nothing.
                return Gated && !Diagnostics.On ? default : new Timed(this, System.Diagnostics.Stopwatch.GetTimestamp(), Perf.Bytes());
            }

            /// <summary>Ends a run a <see cref="Start"/> began (or none: when the run was gated away).</summary>
            internal void Stop(long start)
            {
                if (start != 0) Add(System.Diagnostics.Stopwatch.GetTimestamp() - start, -1);
            }

            /// <summary>Ends a run of 1 call, with the bytes the thread allocated through it (see <see cref="Bytes"/>; -1 when neither was taken).</summary>
            internal void Stop(long start, long before)
            {
                if (start != 0) Add(System.Diagnostics.Stopwatch.GetTimestamp() - start, before >= 0 ? Allocated() - before : -1);
            }

            /// <summary>Adds an ended run of how many calls, with the bytes the thread allocated through it (when both were taken).</summary>
            internal void Add(long ticks, long allocated, int calls = 1)
            {
                if (PerFrame) // folded into the frame it ended in, amounted and read once each frame
                {
                    Interlocked.Add(ref frameTicks, ticks);
                    Interlocked.Add(ref frameCalls, calls);
                    Interlocked.Increment(ref frameRuns);
                    // Only a positive rise is added, so a run carrying -1 adds nothing. While
                    // counting is off, Close records -1 for the whole frame.
                    if (allocated > 0) Interlocked.Add(ref frameBytes, allocated);
                    return;
                }
                Record(System.Diagnostics.Stopwatch.GetTimestamp(), ticks, calls, allocated);
            }

            /// <summary>
            /// Closes one frame's runs at the frame's end: their total, calls and bytes, recorded as one run. A frame no run
            /// landed in records nothing.
            /// </summary>
            internal void Close(long now)
            {
                // A frame with no Add leaves the ring alone. Line then counts that frame as a
                // zero, from the frames minus the runs, rather than as a run.
                if (!PerFrame || Interlocked.Read(ref frameRuns) == 0) return;
                Interlocked.Exchange(ref frameRuns, 0);
                long ticks = Interlocked.Exchange(ref frameTicks, 0), calls = Interlocked.Exchange(ref frameCalls, 0);
                long bytes = Interlocked.Exchange(ref frameBytes, 0);
                // Calls are clamped to int's range to fit the ring's int slot.
                Record(now, ticks, (int)Math.Min(calls, int.MaxValue), counting ? bytes : -1);
            }

            /// <summary>Records one run that ended at <paramref name="now"/>: everything Add pushes into the ring, from either kind of caller.</summary>
            private void Record(long now, long ticks, int n, long allocated)
            {
                lock (this)
                {
                    if (at == null)
                    {
                        // The rings are made on the first record, so a meter that never runs holds
                        // no arrays. 4096 per-frame entries cover about 68 s at 60 frames a
                        // second, more than the minute read back.
                        int capacity = PerFrame ? 4096 : 1024;
                        at = new long[capacity];
                        ms = new float[capacity];
                        runs = new int[capacity];
                        bytes = new long[capacity];
                    }
                    at[head] = now;
                    // Converted to ms as it is stored in the ring, while the lifetime totals stay
                    // in ticks.
                    ms[head] = (float)(ticks * MsPerTick);
                    runs[head] = n;
                    bytes[head] = allocated;
                    head = (head + 1) % at.Length;
                    filled = Math.Min(filled + 1, at.Length);
                    count++;
                    calls += n;
                    total += ticks;
                    worst = Math.Max(worst, ticks);
                }
            }

            /// <summary>Starts counting over: what a restart's tables do, so what's counted is what's being watched.</summary>
            internal void Reset()
            {
                lock (this)
                {
                    // The arrays are kept; filled at 0 stops Recent from reading their old
                    // entries.
                    head = filled = 0;
                    count = total = worst = calls = 0;
                    // A frame's pending runs are dropped too, so a Close after a reset records
                    // nothing; MeterTest checks this.
                    Interlocked.Exchange(ref frameRuns, 0);
                    Interlocked.Exchange(ref frameTicks, 0);
                    Interlocked.Exchange(ref frameCalls, 0);
                    Interlocked.Exchange(ref frameBytes, 0);
                }
            }

            /// <summary>Every run since the world (or the last restart) was loaded, in milliseconds: count, calls, and the total's mean and worst.</summary>
            internal (long count, long calls, double meanMs, double worstMs) Lifetime()
            {
                // The mean is total ticks times MsPerTick divided by count, and 0 when nothing
                // ran.
                lock (this) return (count, calls, count > 0 ? total * MsPerTick / count : 0, worst * MsPerTick);
            }

            /// <summary>The last 60 s' runs: which came at or after this time, with their bytes where they carried some.</summary>
            internal Window Recent(long now)
            {
                Window window = new Window();
                long since = now - (60 * System.Diagnostics.Stopwatch.Frequency);
                lock (this)
                {
                    // It covers a minute, or less when the ring (4096 runs for a per-frame meter, 1024 for others) is full
                    // of newer runs.
                    window.From = since;
                    if (filled == 0) return window;
                    int capacity = at.Length;
                    // head is the next slot to write, so stepping back filled places from it
                    // reaches the oldest entry.
                    int oldest = (head - filled + capacity) % capacity;
                    if (filled == capacity && at[oldest] > since) window.From = at[oldest]; // the ring's covers no more than that
                    for (int back = 0; back < filled; back++)
                    {
                        int index = (oldest + back) % capacity;
                        // Older entries are skipped rather than ending the walk, since it runs
                        // from oldest to newest.
                        if (at[index] < window.From) continue;
                        window.Ms.Add(ms[index]);
                        window.Calls += runs[index];
                        // -1 marks a run whose bytes weren't taken; such runs add nothing and
                        // don't set Counted.
                        if (bytes[index] >= 0) { window.Bytes += bytes[index]; window.Counted = true; }
                    }
                }
                return window;
            }
        }

        /// <summary>What one meter's last 60 s say: the run times in ms and the calls and bytes they carried.</summary>
        internal sealed class Window
        {
            /// <summary>The oldest moment Ms covers from: the last minute, or less when the meter's ring holds less.</summary>
            public long From;
            public readonly List<float> Ms = new List<float>();
            public long Calls, Bytes;
            public bool Counted; // whether any run carried its bytes
        }

        /// <summary>
        /// A timed scope: disposing it stops its meter with the time and bytes since it began; the default one does nothing.
        /// <see cref="Meter.Time"/> builds one.
        /// </summary>
        internal readonly struct Timed : IDisposable
        {
            private readonly Meter meter;
            private readonly long start, before;
            internal Timed(Meter meter, long start, long before) { this.meter = meter; this.start = start; this.before = before; }
            public void Dispose() { meter?.Stop(start, before); }
        }

        /// <summary>
        /// A current lookup's scope, counted by nesting: only the outermost lookup is timed on <see cref="Lookups"/>, with the
        /// bytes <see cref="Bytes"/> counted for the thread since it started. A Dispose rather than a start/stop call, so a
        /// call that throws still leaves the depth as it found it. <see cref="Lookup"/> builds one.
        /// </summary>
        internal readonly struct Outer : IDisposable
        {
            private readonly long start, before;
            // false in the default one (diagnostics off): Dispose then leaves the depth alone, since none was taken.
            private readonly bool counted;
            internal Outer(long start, long before) { this.start = start; this.before = before; counted = true; }
            public void Dispose()
            {
                if (!counted) return;
                depth--;
                Perf.Lookups.Stop(start, before);
            }
        }
    }
}
