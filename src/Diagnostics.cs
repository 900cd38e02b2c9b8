/*
 * Counts tile builds, window solves, tile lookups and Sample() calls, and builds the text for the
 * diagnostic console commands and for the written bug report. Code on hot paths calls the small
 * counter methods, which update the static counters with Interlocked so increments are not lost
 * when several threads call at once. Timing hands out a Stopwatch timestamp only while On is set,
 * and WindowSolved treats a zero start as a solve to count but not to time. Perf reads the
 * counters back; Here, Flood, SelfTest and WaterLevel query the other subsystems at one position
 * and format the results in invariant culture. Report writes named sections to one file, and each
 * section's failure is caught and written in its place. WaterStep is the one command here that
 * changes state, by filling TideLevels.Steps.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Dalvavo.Api;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo
{
    // Diagnostics for the console and `dalvavo report`.
    internal static class Diagnostics
    {
        /// <summary>
        /// The setting that switches per-call timing on or off; Bind creates it, and its value is
        /// mirrored into On.
        /// </summary>
        internal static ConfigEntry<bool> PerfCounters;

        // Off, each counter below is one untaken branch.
        internal static volatile bool On;

        /// <summary>
        /// Counted since the world loaded or since the last Reset. TileBuilt and WindowSolved bump
        /// these two whatever On says, which is why Perf prints them even when timing is off.
        /// </summary>
        static long tilesBuilt, windowsSolved;
        /// <summary>
        /// Tick totals are raw Stopwatch ticks and are turned into milliseconds only in Perf.
        /// solvesTimed counts only the solves that arrived with a nonzero start, so the mean is
        /// solveTicks divided by it and not by windowsSolved.
        /// </summary>
        static long solvesTimed, solveTicks, solveMax, windowsReused, tileHits, tileMisses,
                    samples, sampleTicks;

        /// <summary>
        /// Must run before the counters mean anything: it sets On from the saved value and keeps it
        /// in step after that.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            PerfCounters = config.Bind("Diagnostics", nameof(PerfCounters), false,
                "For `dalvavo perf` and `dalvavo report`: also time what runs per call on every " +
                "lookup (the current and water surface lookups, carrying swimmers, floating " +
                "things and boats, the creatures' sea level, Sample() calls from other mods, " +
                "the field's window solves) and count the bytes each part allocates (where the " +
                "game's runtime counts them). The rest (each frame's and each step's parts, " +
                "the server's look) is always timed. Costs a little on every lookup; " +
                "leave off for play.");
            // Hot paths read this volatile copy instead of going through the config entry on every
            // lookup.
            On = PerfCounters.Value;
            // When the setting is changed at runtime, On follows it, and Dalvavo.Perf.Counting is
            // called so that type can react to the change.
            PerfCounters.SettingChanged += (_, __) => { On = PerfCounters.Value; Dalvavo.Perf.Counting(); };
            Dalvavo.Perf.Probe();
        }

        /// <summary>
        /// Called once per built tile; the count is printed by Perf as tiles built since the world
        /// loaded.
        /// </summary>
        internal static void TileBuilt() => Interlocked.Increment(ref tilesBuilt);

        /// <summary>0 when not timing.</summary>
        internal static long Timing() => On ? Stopwatch.GetTimestamp() : 0;

        /// <summary>
        /// start comes from Timing: zero means timing was off when the solve began, so the solve is
        /// counted but its duration is not. With start 1,000 and a current timestamp of 1,500, 500
        /// ticks go into solveTicks and solvesTimed grows by one.
        /// </summary>
        internal static void WindowSolved(long start)
        {
            Interlocked.Increment(ref windowsSolved);
            if (start == 0) return;
            long t = Stopwatch.GetTimestamp() - start;
            Interlocked.Increment(ref solvesTimed);
            Interlocked.Add(ref solveTicks, t);
            // Keeps the longest single solve seen; Perf prints it as "longest".
            if (t > Interlocked.Read(ref solveMax)) Interlocked.Exchange(ref solveMax, t);
        }

        /// <summary>
        /// Counts each time an already solved window is used again instead of being solved.
        /// </summary>
        internal static void WindowReused() => Interlocked.Increment(ref windowsReused);
        /// <summary>
        /// Splits tile lookups into those that found a built tile and those that didn't. Perf
        /// describes the second group as outside the field or not built yet.
        /// </summary>
        internal static void TileLookup(bool built)
        { if (built) Interlocked.Increment(ref tileHits); else Interlocked.Increment(ref tileMisses); }

        /// <summary>
        /// Adds the ticks since start to the Sample() total. The mean that Perf prints divides this
        /// total by the number of calls.
        /// </summary>
        internal static void Sampled(long start)
        {
            Interlocked.Increment(ref samples);
            Interlocked.Add(ref sampleTicks, Stopwatch.GetTimestamp() - start);
        }

        /// <summary>
        /// Zeros every counter in this class and then the counters kept by Dalvavo.Perf, so both
        /// parts of the perf report start again from the same moment.
        /// </summary>
        internal static void Reset()
        {
            Interlocked.Exchange(ref tilesBuilt, 0);
            Interlocked.Exchange(ref windowsSolved, 0);
            Interlocked.Exchange(ref solvesTimed, 0);
            Interlocked.Exchange(ref solveTicks, 0);
            Interlocked.Exchange(ref solveMax, 0);
            Interlocked.Exchange(ref windowsReused, 0);
            Interlocked.Exchange(ref tileHits, 0);
            Interlocked.Exchange(ref tileMisses, 0);
            Interlocked.Exchange(ref samples, 0);
            Interlocked.Exchange(ref sampleTicks, 0);
            Dalvavo.Perf.Reset();
        }

        /// <summary>
        /// Builds the `dalvavo perf` text. The summary from Dalvavo.Perf and the field's state come
        /// first, then the untimed counts. The timed figures follow only while On is set.
        /// </summary>
        internal static string Perf()
        {
            // Milliseconds per Stopwatch tick. At a frequency of 10,000,000 ticks per second this
            // is 0.0001, so 25,000 ticks print as 2.5 ms.
            double msPer = 1000.0 / Stopwatch.Frequency;
            var s = new StringBuilder("perf: ").Append(Dalvavo.Perf.Report())
                .Append("\n the field ").Append(CurrentField.FieldState());
            s.Append(Invariant($"\n  since the world loaded: {Interlocked.Read(ref tilesBuilt)} tiles built, ") +
                     Invariant($"{Interlocked.Read(ref windowsSolved)} windows solved"));
            // With timing off, the timed totals below would be zero or stale, so the text stops
            // here and says why.
            if (!On) return s.Append("\n  nothing timed: [Diagnostics] PerfCounters is off").ToString();

            long timed = Interlocked.Read(ref solvesTimed);
            // The mean is guarded against a divide by zero: with no solves timed it prints 0.0.
            s.Append(Invariant($"\n  window solves: mean {(timed > 0 ? Interlocked.Read(ref solveTicks) * msPer / timed : 0.0):0.0} ms, ") +
                     Invariant($"longest {Interlocked.Read(ref solveMax) * msPer:0.0} ms ({timed} timed); ") +
                     Invariant($"solved windows reused {Interlocked.Read(ref windowsReused)} times"));
            // Tile lookup counts are shown however On is set, since TileLookup never checks it.
            s.Append(Invariant($"\n  tile lookups: {Interlocked.Read(ref tileHits)} found built, ") +
                     Invariant($"{Interlocked.Read(ref tileMisses)} not (outside the field, or not built yet)"));
            long n = Interlocked.Read(ref samples);
            // The mean is converted to microseconds: ticks × msPer × 1000 / calls. With 4 calls
            // totalling 200 ticks at 10 MHz this gives 200 × 0.0001 × 1000 / 4 = 5.0.
            s.Append(Invariant($"\n  Sample(): {n} calls, mean ") +
                     Invariant($"{(n > 0 ? Interlocked.Read(ref sampleTicks) * msPer * 1000.0 / n : 0.0):0.0} microseconds"));
            return s.ToString();
        }

        /// <summary>
        /// Builds the `dalvavo here` text for one point. Cofferdams and kept pools replace the
        /// whole answer, while dams and seams come first and the rest follows. The text then gives
        /// the sampled flow, what adds to its whiteness, a per-part breakdown of the current when
        /// it has been worked out (or the reason it hasn't), and ends with the tide line.
        /// </summary>
        internal static string Here(Vector3 at)
        {
            // One sample is taken up front; every line below reads this same sample, so the
            // figures all describe one moment.
            var f = DalvavoApi.Sample(at);
            var parts = new Breakdown();
            // The current's parts, when this world's rivers are worked out.
            bool computed = CurrentField.Explain(at, parts);
            // Only x and z go in the header, rounded to whole metres.
            var s = new StringBuilder(Invariant($"here ({at.x:0}, {at.z:0}): "));

            // A cofferdam is checked first, then a kept pool. If either has a description, it is
            // the whole answer and nothing about the flow is added.
            string cofferdam = Cofferdams.Describe(at);
            if (cofferdam != null) return s.Append(cofferdam).ToString();
            string kept = KeptPools.Describe(at);
            if (kept != null) return s.Append(kept).ToString();
            string dam = Dams.Describe(at);
            // A dam's text is kept, with the pond it holds when there is one, and the flow is
            // described after it.
            if (dam != null)
            {
                string pond = BuiltSurfaces.PondHere(at);
                s.Append(dam).Append(pond != null ? ". " + pond : "").Append("\n  ");
            }
            // A seam's description is also put ahead of the flow text, not instead of it.
            string seam = RlSeam.Describe(at);
            if (seam != null) s.Append(seam).Append("\n  ");

            // Out of the water, parts.Ready decides the message: ready means no known water here,
            // not ready means the currents aren't worked out yet.
            if (!f.InWater)
                return s.Append(parts.Ready
                    ? "no water Dalvavo knows (land, outside the field round you, or its tile isn't built yet)"
                    : "the currents aren't worked out for this world yet").ToString();

            // Arrow is given the horizontal x and z of the velocity, and it reads z as north.
            s.Append(Invariant($"{Arrow(new Vector2(f.Velocity.x, f.Velocity.z))}; {f.Kind}, from {f.Source} ") +
                     Invariant($"(confidence {f.Confidence:0.0}); {f.Depth:0.0} m deep, Froude {f.Froude:0.00}, ") +
                     Invariant($"{f.Whiteness * 100:0}% white"));
            // The chute whiteness is asked for only in water whose source is not OtherWater;
            // elsewhere it counts as zero.
            float chute = f.InWater && f.Source != WaterSource.OtherWater
                ? FlowFlecks.Chute(at, new Vector2(f.Velocity.x, f.Velocity.z)) : 0f;
            // The 0.005 threshold leaves out shares that would print as about 0%.
            if (chute > 0.005f) s.Append(Invariant($", looking {chute * 100:0}% white down a chute"));
            float eye = CurrentField.EyeAt(at);
            if (eye > 0f) s.Append(Invariant($", {eye * 100:0}% into a whirlpool's eye"));
            // Whiteness from a dam is handled like the chute: skipped for OtherWater, and printed
            // only above 0.005.
            float fall = f.InWater && f.Source != WaterSource.OtherWater ? Dams.White(at.x, at.z) : 0f;
            if (fall > 0.005f) s.Append(Invariant($", looking {fall * 100:0}% white at the foot of a dam's spill or where a jet through it comes up"));
            if (f.Frozen) s.Append("; iced over");

            if (computed)
            {
                // Each breakdown part whose speed is at least 0.01 m/s (squared magnitude 0.0001)
                // gets a line. Breakdown.Names is indexed in step with Parts.
                for (int k = 0; k < parts.Parts.Length; k++)
                    if (parts.Parts[k].sqrMagnitude >= 0.0001f)
                    {
                        s.Append("\n  ").Append(Breakdown.Names[k]).Append(' ').Append(Arrow(parts.Parts[k]));
                        // The part at index 17 also gets the obstacles' description in brackets
                        // after its arrow.
                        if (k == 17) s.Append(" [").Append(Obstacles.Describe(at)).Append(']');
                    }
                // The line after the parts shows parts.Current, the current they make up.
                s.Append("\n  = ").Append(Arrow(parts.Current));
                s.Append("\n  ").Append(Where(parts));
                // Each extra description is added only when the describing call returns text; a
                // null return adds nothing.
                string kind = RiverTypes.Describe(RiverState.At(at));
                if (kind != null) s.Append("\n  ").Append(kind);
                string rim = RiverLevels.Describe(at);
                if (rim != null) s.Append("\n  ").Append(rim);
                string raised = RiverState.At(at).Describe();
                if (raised != null) s.Append("\n  ").Append(raised);
                // Inflows are looked for within 120 m of the point.
                string inflow = Inflows.Near(at, 120f);
                if (inflow != null) s.Append("\n  ").Append(inflow);
                string lees = CurrentField.LeesHere(at);
                if (lees != null) s.Append("\n  ").Append(lees);
            }
            else if (f.Source == WaterSource.OtherWater)
                s.Append("\n  a Rivers and Lakes lake: only the streams pouring in and the wind's " +
                         "drift move it");
            else if (parts.Frozen)
                s.Append("\n  under the ice nothing moves");
            else if (!CurrentField.Enabled.Value)
                s.Append("\n  [Currents] Enabled is off: the water lies still");
            // The breakwater line is added in every in-water case, whichever branch ran above.
            string wash = Breakwaters.Describe(at);
            if (wash != null) s.Append("\n  ").Append(wash);

            // The tide line always ends the text.
            return s.Append("\n  ").Append(TideHere(at, f, parts)).ToString();
        }

        /// <summary>
        /// Builds the `dalvavo flood` text: the timing of the level steps, then the run of the
        /// nearest river over the next 48 hours, then the level at this spot against an ordinary
        /// season and when it leaves its banks.
        /// </summary>
        internal static string Flood(Vector3 at)
        {
            if (ZoneSystem.instance == null || ZNet.instance == null) return "flood: not in a world";

            // inst is when the current level step began. The next one is 75 s later while floods
            // are running, or one HydrologyClock.Spell later otherwise. With now 1,000 and inst
            // 950 during floods, the step began 50 s ago and the next comes in 25 s.
            double now = HydrologyClock.Now;
            double inst = HydrologyClock.LevelInstant(now);
            double nextAt = inst + (RiverLevels.FloodsNow
                ? 75.0 : HydrologyClock.Spell);
            var s = new StringBuilder(Invariant($"flood at ({at.x:0}, {at.z:0}): the levels step ") +
                (RiverLevels.FloodsNow
                    ? "every in-game hour (75 real s)"
                    : "once a weather spell, five minutes into it") +
                Invariant($"; this step began {now - inst:0} s ago, the next in {nextAt - now:0} s"));
            // With river levels off, or not wanted, nothing more is worked out, and the text says
            // why.
            if (!RiverLevels.Enabled.Value)
                return s.Append("\n  [Currents] RiverLevels is off: the rivers lie at the sea's level").ToString();
            if (!RiverLevels.Wanted)
                return s.Append("\n  NorgerWater draws the sea at one level: the rivers stay at the " +
                                "sea's level (their currents still run faster in a flood)").ToString();
            s.Append("\n  ").Append(RiverLevels.FloodAt(at.x, at.z));
            // When the water is frozen, the per-river and per-spot lines are left out.
            if (Stage.Frozen) return s.Append("\n  the water is frozen: the levels have settled to the sea's").ToString();
            RiverState now2 = RiverState.At(at);
            // Looks for a river line within 60 m; it yields the line number, the half width and
            // the snowmelt share that the forecasts below use.
            if (CurrentField.RiverAt(at.x, at.z, 60f, out int line, out float halfWidth, out float snowmelt, out _))
            {
                // How the levels run this river over the next hours, from the steps it has
                // had: now, then 1, 2, 4, 8, 16, 24 and 48 hours on.
                var runsAt = new System.Collections.Generic.List<string>();
                // Each step is an in-game hour of 75 real seconds, so +8 h is 600 s and prints as
                // 10 min, and +48 h prints as 60 min.
                foreach (int hoursOn in new[] { 0, 1, 2, 4, 8, 16, 24, 48 })
                {
                    // The forecast times are counted from the start of the current step (inst),
                    // not from now, so they fall on step boundaries.
                    float run = RiverLevels.StateAt(inst + hoursOn * 75.0)
                        .Stage(halfWidth, snowmelt);
                    runsAt.Add(hoursOn == 0 ? Invariant($"now x{run:0.00}")
                        : Invariant($"+{hoursOn} h ({hoursOn * 75.0 / 60.0:0.#} min) x{run:0.00}"));
                }
                // The width printed is twice the half width; the snowmelt share is shown only when
                // it is above zero.
                s.Append(Invariant($"\n  river {line} ({2f * halfWidth:0} m wide{(snowmelt > 0f ? Invariant($", snowmelt share {snowmelt:0.0}") : "")}), as the levels run it: ") +
                         string.Join(", ", runsAt));
            }
            // The level here now, against an ordinary season, and when it leaves its banks.
            if (now2.Usual > 0f || now2.Now > 0f)
            {
                // raised is the surface above the dam's pool, which is what the text calls the
                // surge below a dam.
                float pool = WaterNet.Pool(at.x, at.z), water = WaterNet.Up(at.x, at.z), raised = water - pool;
                // How far the level here exceeds an ordinary season once the pool is taken out.
                // With Now 1.2, pool 0.2 and Usual 0.5, the flood is 0.5 m.
                float flood = now2.Now - pool - now2.Usual;
                s.Append(Invariant($"\n  here: +{now2.Now:0.00} m now as drawn") +
                         (pool > 0.005f ? Invariant($" (a dam's pool +{pool:0.00} of it)")
                          : Math.Abs(raised) > 0.005f ? Invariant($" (the surge below a dam {raised:+0.00;-0.00} of it)") : "") +
                         Invariant($", +{now2.Usual:0.00} in an ordinary season ({(flood > 0.005f ? Invariant($"flood +{flood:0.00} m over it") : "not over it")})"));
                // CrestLevel is the highest level ahead; a nonzero LevelMinutes says when it
                // comes, otherwise it is now.
                if (now2.CrestLevel > 0f) s.Append(Invariant($"; highest ahead +{now2.CrestLevel:0.00} m (as the banks allow) ") +
                                                   (now2.LevelMinutes > 0f ? RiverState.In(now2.LevelMinutes) : "now"));
                // Water held more than 5 cm below its target gets no time over the banks.
                // Otherwise a nonnegative OverMinutes gives when the water goes over, and a
                // negative InBanksMinutes means it is still over at the end of the 4 hours looked
                // at.
                if (now2.Held > 0.05f)
                    s.Append(Invariant($"; the water here stands {now2.Held:0.00} m under its target now (held: ") +
                             "see the holder), so no time over the banks is promised");
                else if (now2.OverMinutes >= 0f)
                    s.Append(now2.FloodPlain ? "; this flood plain goes under " : "; over its banks ")
                     .Append(now2.OverMinutes > 0f ? RiverState.In(now2.OverMinutes) : "now")
                     .Append(now2.InBanksMinutes >= 0f
                         ? (now2.FloodPlain ? ", comes out " : ", back within them ") + RiverState.In(now2.InBanksMinutes)
                         : ", still over in 4 h");
                else s.Append($"; {(now2.FloodPlain ? "this flood plain stays dry" : "it stays within its banks")} over the next 4 h");
            }
            // The holder's line and the cost line are always added, as the text's last two lines.
            s.Append("\n  ").Append(RiverLevels.HolderAt(at.x, at.z));
            s.Append("\n  ").Append(RiverLevels.Cost());
            return s.ToString();
        }

        /// <summary>
        /// Speeds under 0.001 m/s (squared magnitude 1e-6) print as "still". For v = (3, -4) this
        /// gives 5.00 m/s toward the Compass direction, +3.00 E, -4.00 N.
        /// </summary>
        static string Arrow(Vector2 v) => v.sqrMagnitude < 1e-6f ? "still"
            : Invariant($"{v.magnitude:0.00} m/s toward {Commands.Compass(v)} ({v.x:+0.00;-0.00} E, {v.y:+0.00;-0.00} N)");

        /// <summary>
        /// Says which river owns the water and how fast it runs for its size, then the nearest
        /// river line and how it stands (none within 200 m when NearestRiver is negative), then
        /// openness and how far the tide reaches up the river. A NearestByWater of infinity leaves
        /// out the distance through water.
        /// </summary>
        static string Where(Breakdown b) => (b.Owner >= 0 ? Invariant($"river {b.Owner}'s water ") +
                Invariant($"(running x{b.StageFactor:0.00} for its size, the season and the weather)") : "water no river line holds") + "; " +
            (b.NearestRiver < 0 ? "no river line within 200 m" : Invariant($"nearest line river {b.NearestRiver}, {b.NearestDistance:0} m off") +
               (b.NearestDry ? ", on dry ground" : "") + (b.NearestLake ? ", out across a lake" : "") +
               (b.NearestShadowed ? ", left out (another river holds that water)" : "") +
               (b.NearestUnfed != null ? $", carrying no source's water here ({b.NearestUnfed})" : "") +
               (b.NearestRiver < 0 ? "" : Invariant($"; to the sea {b.NearestHead:0} m down the rivers") +
                (b.NearestSeaward ? "" : " (to a closed lake)") +
                (float.IsInfinity(b.NearestByWater) ? "" : Invariant($", {b.NearestByWater:0} m through any water")))) + "; " +
            Invariant($"openness {b.Open:0.00}, tide up the river {b.Estuary:0.00}");

        /// <summary>
        /// Builds the tide line for Here from the tide phase at the point, the sampled tide height,
        /// rate, surface and stream, and the breakdown's sea solution when there is one.
        /// </summary>
        static string TideHere(Vector3 at, FlowSample s, Breakdown b)
        {
            float phase = DalvavoApi.TidePhase(at);
            // Lag is turned into minutes as a fraction of a full turn: Lag / 2π × DayLength / 120.
            // With Lag π/2 and DayLength 1,800 s this gives 0.25 × 1,800 / 120 = 3.75, printed as
            // 4 min. SeaDone without SeaSolved means the solve finished without a result.
            string undertow = b.SeaSolved ? Invariant($" (about {b.Lag / (2 * Mathf.PI) * (float)TideTime.DayLength / 120f:0} min behind the open sea; {b.Reach * 100:0}% of its range reaches here)")
                                          : b.SeaDone ? " (the sea isn't solved: not wanted, or it failed; the open sea's tide)"
                                                       : " (the sea isn't solved yet: the open sea's tide)";
            float strength = DalvavoApi.TideStrength;
            // TideTime.Kind may give null; then no kind of tide is named.
            string tideName = Invariant($"{Commands.TideName(phase)} ({phase:+0.00;-0.00}){undertow}, x{strength:0.00}") +
                              (TideTime.Kind(strength) is string kind ? $", {kind} tides" : "");
            // NorthIce's reasons are added only when they return text, and the pattern match keeps
            // a null from printing.
            string why = NorthIce.Why(at) is string w ? $" (the level: {w})" : "";
            string streamWhy = NorthIce.StreamWhy(at) is string sw ? $" (the tide's streams: {sw})" : "";
            return Invariant($"tide: {tideName}; level {s.TideHeight:+0.00;-0.00} m ({s.TideRate * 1000:+0.0;-0.0} mm/s){why}, ") +
                   Invariant($"the water standing at {s.SurfaceHeight:0.00}; stream {s.TidalStream:+0.00;-0.00} m/s over deep water{streamWhy}");
        }

        /// <summary>
        /// Runs the `dalvavo selftest` checks at one point. Each check adds a line led by a status
        /// padded to four characters: PASS, FAIL, WAIT, SKIP or NOTE. WAIT and SKIP mark checks
        /// that can't be judged yet or here, and NOTE marks known limits. The final line counts the
        /// lines containing FAIL.
        /// </summary>
        internal static string SelfTest(Vector3 at)
        {
            if (ZoneSystem.instance == null || WorldGenerator.instance == null)
                return "selftest: not in a world";

            var lines = new System.Collections.Generic.List<string> { Invariant($"selftest at ({at.x:0}, {at.z:0}):") };
            // "{state,-4}" left-aligns the status in four characters, so the descriptions line up
            // in a column.
            void Check(string state, string what) => lines.Add($"  {state,-4}  {what}");

            Check(CurrentField.Ready ? "PASS" : "WAIT", "this world's rivers are worked out");
            Check(CurrentField.SeaPending ? "WAIT" : "PASS", "the sea is solved (or not wanted)");
            // The sources check supplies its own status word through sourcesState.
            string sourcesCheck = RiverSources.ReadCheck(WorldGenerator.instance, out string sourcesState);
            Check(sourcesState, sourcesCheck);

            // The water's head from cell to cell within 64 m: where it breaks (rivers meeting
            // across wide water) the flow can look odd.
            var (water, cliff) = CurrentField.HeadCliffs(at, 64f);
            // Up to one water cell in 50 may sit on a cliff: with 100 water cells, 2 pass and 3
            // make a NOTE. With no water cells nearby the check is skipped.
            Check(water == 0 ? "SKIP" : cliff <= water / 50 ? "PASS" : "NOTE",
                water == 0 ? "the water's head holds together (no water worked out within 64 m)"
                    : cliff <= water / 50
                    ? Invariant($"the water's head holds together within 64 m ({cliff} of {water} water cells on a cliff, 2% allowed)")
                    : Invariant($"the water's head breaks within 64 m ({cliff} of {water} water cells on a cliff): rivers meeting across wide water, a known limit; flow can look odd here"));

            // This sample is compared below with CurrentPush, with the power density and with the
            // forecast.
            var f = DalvavoApi.Sample(at);

            // The two views of the same currents must agree.
            if (!CurrentPush.Flow(at, out Vector2 fromPush))
                Check(f.InWater && f.Speed > 0.01f ? "FAIL" : "SKIP", "API vs what carries swimmers (no current here)");
            else
            {
                // The API's horizontal velocity must be within 0.01 m/s of the velocity that
                // carries swimmers. When CurrentPush gives no flow but the sample says the water
                // moves faster than 0.01 m/s, the check above fails instead.
                float off = (new Vector2(f.Velocity.x, f.Velocity.z) - fromPush).magnitude;
                Check(off < 0.01f ? "PASS" : "FAIL",
                    Invariant($"API velocity matches what carries swimmers ({fromPush.magnitude:0.00} m/s, off by {off:0.000})"));

                float power = DalvavoApi.KineticPowerDensity(at);
                // Kinetic power density is ½ρv³ with ρ = 1000 kg/m³; at 2 m/s that is 4,000 W/m².
                // The check allows 1% plus 0.01, so 40.01 here.
                float formula = 0.5f * 1000f * f.Speed * f.Speed * f.Speed;
                Check(Mathf.Abs(power - formula) <= 0.01f * formula + 0.01f ? "PASS" : "FAIL",
                    Invariant($"power density is 0.5 x 1000 x v^3 ({power:0.0} W/m2)"));
            }

            // Where a river runs here: the forecast against the river as it runs now, the
            // drawn level state, and the floods' march.
            if (CurrentField.RiverAt(at.x, at.z, 60f, out int foundLine, out float fHalfWidth, out float fSnowmelt, out _)
                && ZNet.instance != null && !Stage.Frozen)
            {
                // The check runs only near a river, in a world, and with the water unfrozen.
                double now = HydrologyClock.Now;
                float held = Stage.For(fHalfWidth, fSnowmelt);
                // The stage forecast at the moment the stage was last updated must match the stage
                // held for the river, to within 0.005.
                float asShown = Stage.At(fHalfWidth, fSnowmelt, Stage.UpdatedAt);
                Check(Mathf.Abs(held - asShown) < 0.005f ? "PASS" : "FAIL",
                    Invariant($"the forecast at now runs the river as it runs now (x{asShown:0.000} against x{held:0.000})"));
                // While a new step's surface is still on its way, the forecast's state and the
                // drawn one may differ for a moment.
                if (RiverLevels.ShownFor(out var drawnState) && RiverLevels.Ready)
                {
                    // Differing states only make a SKIP, because a new step's surface can be
                    // arriving while the check runs.
                    var state2 = RiverLevels.StateAt(now);
                    bool same = state2.Equals(drawnState);
                    Check(same ? "PASS" : "SKIP",
                        Invariant($"the forecast's level state is the drawn one ({state2}{(same ? "" : $"; drawn: {drawnState}")}){(same ? "" : ": a new step's surface may still be on its way")}"));
                }
                // A NaN result means the march could not be measured, and no line is added.
                float march = RiverLevels.MarchError(CurrentField.LevelPlan);
                if (!float.IsNaN(march))
                    Check(march < 0.001f ? "PASS" : "FAIL",
                        Invariant($"the floods' march with one stage everywhere is that stage squared times the rise (worst {march * 1000:0.000} mm at 1,000 points)"));
            }

            // The water level's two routes must agree.
            float levelViaDalvavo = DalvavoApi.WaterLevel(at);
            // Both routes to the water level must agree within 1 mm.
            Check(Mathf.Abs(levelViaDalvavo - TideLevels.SurfaceAt(at)) < 0.001f ? "PASS" : "FAIL",
                Invariant($"API water level is the level Dalvavo sets ({levelViaDalvavo:0.00})"));
            Check(NorthIce.Test(out var why) ? "PASS" : "FAIL", why);
            Check(NorthIce.StreamTest(out var streamWhy) ? "PASS" : "FAIL", streamWhy);

            Vector3 down = DalvavoApi.DownstreamDirection(at);
            // Zero is allowed; any nonzero direction must have length 1 within 0.01.
            Check(down == Vector3.zero || Mathf.Abs(down.magnitude - 1f) < 0.01f ? "PASS" : "FAIL",
                "downstream direction is a unit vector or zero");

            // The zone's water, its drawn sheet and Dalvavo's level, as `dalvavo waterlevel` reads them.
            string agreement = WaterLevel(at);
            // This check reads WaterLevel's own text: "DISAGREE" fails, "all agree" passes, and
            // anything else skips. That covers the early returns, where the zone's water isn't
            // loaded or isn't one of the sea's sheets.
            if (LakeWind.OverSea(at, out _)) Check("SKIP", "zone water agreement (you're in another mod's water above the sea)");
            else Check(agreement.Contains("DISAGREE") ? "FAIL" : agreement.Contains("all agree") ? "PASS" : "SKIP",
                agreement.Contains("all agree") || agreement.Contains("DISAGREE")
                    ? "the zone's water, its drawn sheet and Dalvavo's level agree" : "zone water agreement (no sea sheet here)");

            // Foam: once any is made, some should be alive.
            if (!FlowFlecks.Enabled.Value || Utils.GetMainCamera() == null) Check("SKIP", "foam (off, or no camera)");
            else if (FlowFlecks.MadeEver == 0) Check("SKIP", "foam (none made yet: no flowing water seen round you)");
            else
                Check(FlowFlecks.Alive > 0 ? "PASS" : "FAIL",
                    Invariant($"foam lives once made ({FlowFlecks.Alive} alive now, {FlowFlecks.MadeEver} made this session)"));

            // The creatures' water checks, where patched, follow the tide.
            if (CreatureWater.Followed < 0)
                Check(CreatureWater.FollowTide.Value ? "FAIL" : "SKIP", "creatures' water checks (not patched)");
            else Check(CreatureWater.Followed == CreatureWater.Sites ? "PASS" : "FAIL",
                $"creatures' water checks follow the tide ({CreatureWater.Followed} of {CreatureWater.Sites})");

            // Each of these tests supplies its own message and returns whether it passed.
            Check(Strid.CarryTest(out var carry) ? "PASS" : "FAIL", carry);
            Check(RiverSources.SoftFailTest(out var soft) ? "PASS" : "FAIL", soft);

            var whirlpoolNotes = new System.Collections.Generic.List<string>();
            // The whirlpool tests can add notes, which are printed as NOTE lines ahead of the
            // test's own PASS or FAIL line.
            bool gripOk = Whirlpools.GripTest(whirlpoolNotes, out string grip);
            foreach (string note in whirlpoolNotes) Check("NOTE", note);
            Check(gripOk ? "PASS" : "FAIL", grip);
            var funnelNotes = new System.Collections.Generic.List<string>();
            bool funnelOk = Whirlpools.FunnelTest(funnelNotes, out string funnel);
            foreach (string note in funnelNotes) Check("NOTE", note);
            Check(funnelOk ? "PASS" : "FAIL", funnel);

            Check(Dalvavo.Perf.MeterTest(out var metered) ? "PASS" : "FAIL", metered);
            Check(RlSeam.KeptTest(out var kept) ? "PASS" : "FAIL", kept);
            Check(FlowOverlay.RiseTest(out var rise) ? "PASS" : "FAIL", rise);

            // The sheets' bends, the moving surface's grid, the Rivers and Lakes seams' kept
            // ground and the foam's steering.
            var bent = TideLevels.BendCheck(at, out bool bentOk);
            // These checks return null when there is nothing to check, which becomes a SKIP with
            // the default description.
            Check(bent == null ? "SKIP" : bentOk ? "PASS" : "FAIL",
                bent ?? "the sheets' bends from each zone's nodes (no sheet bent here yet)");
            var grid = FlowOverlay.GridCheck(out bool gridOk);
            Check(grid == null ? "SKIP" : gridOk ? "PASS" : "FAIL",
                grid ?? "the moving surface's grid (not showing, or bending again this frame)");
            var seamGround = RlSeam.GroundCheck(out bool seamOk);
            Check(seamGround == null ? "SKIP" : seamOk ? "PASS" : "FAIL",
                seamGround ?? "the Rivers and Lakes seams' kept ground (none kept here)");
            var ducking = FlowFlecks.CurrentsCheck(out bool duckOk);
            // A mismatch in the foam steering is a NOTE, not a FAIL, so it doesn't count towards
            // the failures.
            Check(ducking == null ? "SKIP" : duckOk ? "PASS" : "NOTE",
                ducking ?? "foam steered by its cell's current (no flecks now)");

            // Counts lines containing "FAIL", whether it appears in the status column or in the
            // text.
            int failures = lines.Count(l => l.Contains("FAIL"));
            lines.Add(failures == 0 ? "  nothing failed" : $"  {failures} failed: `dalvavo report` and send the file");
            return string.Join("\n", lines);
        }

        /// <summary>"waterlevel [x z]": the level Dalvavo wants here, the zone's water volume
        /// and its drawn sheet, and what else is in the water here.</summary>
        internal static string WaterLevel(Vector3 at)
        {
            // Builds the `dalvavo waterlevel` text. It compares the level Dalvavo wants with the
            // zone's water volume, its drawn sheet, what floating things and the player were told,
            // and any other water volume at the spot. Lines that disagree are gathered in notes
            // and put after "DISAGREE:", and with no notes the text says "all agree"; SelfTest
            // looks for both of these words.
            if (ZoneSystem.instance == null) return "waterlevel: not in a world";
            float existing = ZoneSystem.instance.m_waterLevel;
            // The wanted level is the game's fixed level plus the tide, the river's rise and
            // WaterNet's raise, less a whirlpool's dip. With 30 + 0.4 + 0.6 - 0.2 it is 30.8.
            float tide = TideLevels.Here(at), river = RiverLevels.RiseAt(at.x, at.z) + WaterNet.Up(at.x, at.z);
            float dip = Funnels.Dip(at.x, at.z), want = existing + tide + river - dip;
            var z = ZoneSystem.GetZone(at);
            var s = new StringBuilder(Invariant($"water level at ({at.x:0}, {at.z:0}), zone ({z.x}, {z.y}): ") +
                Invariant($"the game's fixed level {existing:0.00}; Dalvavo wants {want:0.00} here (tide {tide:+0.00;-0.00} m, river {river:+0.00;-0.00} m") +
                (dip > 0f ? Invariant($", a whirlpool's funnel -{dip:0.00} m") : "") + ")");
            string x = NorthIce.Why(at);
            if (x != null) s.Append("\n  the tide: ").Append(x);

            // Without a sheet for this zone nothing below can be compared.
            if (!TideLevels.SheetAt(at, out var sheet))
                return s.Append("\n  this zone's water isn't loaded").ToString();
            var v = sheet.Volume;
            // The volume's flat surface is its height plus its surface offset, before any waves or
            // the river's rise.
            float volume = v.transform.position.y + v.m_surfaceOffset;
            float surface = v.GetWaterSurface(at, 1f);
            var bottom = v.GetComponent<Collider>();
            // Above its collider's top the volume holds no water.
            float ceiling = bottom != null ? bottom.bounds.max.y : float.PositiveInfinity;
            // Queried half a metre below the fixed level. A result of -1000 or less is read as no
            // water, and the same check is used below for the player's value.
            float asFloats = Floating.GetLiquidLevel(new Vector3(at.x, existing - 0.5f, at.z), 1f, LiquidType.Water);
            s.Append(Invariant($"\n  the zone's water: surface {volume:0.00} still ") +
                     Invariant($"(its sheet, flat), {surface:0.00} with the river's rise and its waves here now"));
            if (bottom != null) s.Append(Invariant($"; its volume reaches up to {ceiling:0.00}"));
            if (asFloats > -1000f) s.Append(Invariant($"; what floats here meets water at {asFloats:0.00}"));
            // Only the sea's sheets are moved by the tide, so the comparisons below apply only to
            // them.
            if (!sheet.Sea)
                return s.Append("\n  not one of the sea's sheets (it wasn't at sea level when it loaded): " +
                                "the tide leaves it be").ToString();
            // Where the sheet should stand: the level it was made at, plus the tide's raise, plus
            // any step set by WaterStep.
            float drawable = sheet.Made + sheet.Raised + sheet.Step;
            s.Append(Invariant($"\n  its sheet: made at {sheet.Made:0.00}, raised {sheet.Raised:+0.00;-0.00} m by the tide (heading for {sheet.Target:+0.00;-0.00} at the zone's middle)"));
            if (sheet.Step != 0f) s.Append(Invariant($", stepped {sheet.Step:+0.00;-0.00} m (dalvavo waterstep)"));
            s.Append(Invariant($": its sheet should be at {drawable:0.00}; drawn raised {sheet.Drawn:+0.00;-0.00} m"));
            if (sheet.River > 0f || sheet.Bent)
                s.Append(Invariant($"\n  the river: its rise here {sheet.River:0.00} m ({RiverLevels.Presence * 100:0}% of it drawn while it eases in or out), so the surface stands at {drawable + sheet.River:0.00}; ") +
                         (sheet.Bent ? Invariant($"the sheet is drawn bent up {sheet.DrawnRiver:0.00} m at its point nearest you") : "the sheet is drawn flat"));
            if (sheet.Dip > 0f || sheet.DipNear > 0f)
                s.Append(Invariant($"\n  a whirlpool's funnel: the surface dips {sheet.Dip:0.00} m here, {sheet.DipNear:0.00} m at the sheet's point nearest you; ") +
                         (sheet.Bent ? Invariant($"drawn {sheet.DrawnRiver:+0.00;-0.00} m there") : "the sheet is drawn flat"));
            var notes = new System.Collections.Generic.List<string>();
            if (sheet.Iced)
            {
                // The ice is drawn with the sheet; where it lies near flat, what you walk on
                // should stand where it is drawn.
                float iceDrawn = TideLevels.DrawnNear(at, out float iceTilt);
                s.Append(Invariant($"\n  Seasonality's ice is on it, drawn at {iceDrawn:0.00} at its point ") +
                         "nearest you; " + (float.IsNaN(sheet.IceAt)
                    ? "nothing to walk on under this point (no collider of Seasonality's found on this water)"
                    : Invariant($"you walk on it at {sheet.IceAt:0.00}") + (sheet.IceFollows
                        ? ", in the shape it's drawn with" : ", in an earlier shape (it takes the drawn one once the water has held still a second)")));
                if (sheet.IceFollows && !float.IsNaN(sheet.IceAt) && iceTilt < 0.5f && Math.Abs(sheet.IceAt - iceDrawn) > 0.1f)
                    notes.Add(Invariant($"the ice you walk on stands {sheet.IceAt - iceDrawn:+0.00;-0.00} m off the ice drawn"));
            }
            // The volume may differ from that target by up to 1 cm before a note is added.
            if (Math.Abs(volume - drawable) > 0.01f)
                notes.Add(Invariant($"the volume's surface is {volume - drawable:+0.00;-0.00} m off what Dalvavo set ") +
                          "(something else moves the zone's water?)");
            // The drawn raise must equal the tide's raise plus the step, also within 1 cm.
            if (Math.Abs(sheet.Drawn - (sheet.Raised + sheet.Step)) > 0.01f)
                notes.Add(Invariant($"the drawn sheet stands {sheet.Drawn - sheet.Raised - sheet.Step:+0.00;-0.00} m off the volume's"));

            // These two notes are about how the sheet is drawn, so they are left out in batch
            // mode.
            if (!Application.isBatchMode && sheet.River > 0.01f && !sheet.Bent)
                notes.Add(Invariant($"the river stands {sheet.River:0.00} m up here but the sheet is drawn flat"));
            if (!Application.isBatchMode && sheet.Dip > 0.01f && !sheet.Bent)
                notes.Add(Invariant($"a whirlpool's funnel dips the water {sheet.Dip:0.00} m here but the sheet is drawn flat"));
            // Where a kept pool or a dam's pond draws its own surface, the sheet under it is
            // hidden. That is why the bend check below is skipped there.
            bool ownSurface = BuiltSurfaces.TryLevel(at.x, at.z, out float pool);
            if (ownSurface)
                s.Append(Invariant($"\n  an own surface (a kept pool's or a dam's pond's) draws the water here at {pool:0.00}; ") +
                         "the sheet under it is dropped out of sight (dalvavo ownwater show)");
            // A bent sheet should be drawn at the river's rise less the funnel's dip near you,
            // within 5 cm.
            if (sheet.Bent && Math.Abs(sheet.DrawnRiver - (sheet.River - sheet.DipNear)) > 0.05f && !ownSurface)
                notes.Add(Invariant($"the sheet is drawn bent {sheet.DrawnRiver:+0.00;-0.00} m nearby, the ") +
                          Invariant($"river's rise is {sheet.River:0.00}") + (sheet.DipNear > 0f
                          ? Invariant($" and a whirlpool's funnel dips it {sheet.DipNear:0.00} there") : ""));

            // Where the volume stops, whether Dalvavo's own water volumes carry the water above
            // it, and what other water volumes are at this spot.
            float built = BuiltSurfaces.VolumeTop(at);
            // A 5 cm margin is used: a collider top under the surface is only a fault when
            // Dalvavo's own volumes don't carry the water above it.
            if (bottom != null && ceiling < surface + 0.05f && built >= surface + 0.05f)
                s.Append(Invariant($"\n  the zone's volume stops at {ceiling:0.00}, under the surface; Dalvavo's own water volumes carry it up to {built:0.00}"));
            else if (bottom != null && ceiling < surface + 0.05f)
                notes.Add(Invariant($"the volume stops at {ceiling:0.00}, under its own surface: nothing above that is in the water"));
            var others = new System.Collections.Generic.List<string>();
            float lowest = float.PositiveInfinity;
            // Looks for colliders half a metre below the wanted level, on every layer and
            // including triggers, and keeps those that carry a WaterVolume on themselves or a
            // parent.
            foreach (var c in Physics.OverlapSphere(new Vector3(at.x, want - 0.5f, at.z), 0.1f, ~0, QueryTriggerInteraction.Collide))
            {
                var other = c.GetComponent<WaterVolume>() ?? c.GetComponentInParent<WaterVolume>();
                if (other == null) continue;
                float level = other.GetWaterSurface(at, 1f);
                lowest = Math.Min(lowest, level);
                var os = ZoneSystem.GetZone(other.transform.position);
                others.Add(Invariant($"{other.gameObject.name} (zone {os.x}, {os.y}{(TideLevels.Drawable(other) ? "" : ", not bent by Dalvavo")}) {level:0.00}"));
            }
            if (others.Count > 0) s.Append("\n  water volumes here: ").Append(string.Join("; ", others));
            // The note needs more than one volume, with the lowest more than 10 cm below this
            // zone's surface.
            if (others.Count > 1 && lowest < surface - 0.1f)
                notes.Add(Invariant($"another water volume here tells what floats that the surface is at {lowest:0.00}, ") +
                          Invariant($"{surface - lowest:0.00} m under this zone's: swimmers and fish here take whichever told them last"));

            // What the game last told the player, if this is where the player stands.
            if (Player.m_localPlayer != null &&
                Vector2.Distance(new Vector2(at.x, at.z), new Vector2(Player.m_localPlayer.transform.position.x, Player.m_localPlayer.transform.position.z)) < 1f)
            {
                // Reads the player's private water level by reflection. If the field can't be
                // found, the call yields null, the pattern match fails, and nothing is added.
                var told = AccessTools.Field(typeof(Character), "m_waterLevel")?.GetValue(Player.m_localPlayer);
                if (told is float f)
                {
                    s.Append(f > -1000f
                        ? Invariant($"\n  you were last told the water is at {f:0.00}")
                        : "\n  you were last told you're out of the water");
                    if (f > -1000f && Math.Abs(f - surface) > 0.1f)
                        notes.Add(Invariant($"you were told the water is at {f:0.00}, not this zone's {surface:0.00}"));
                }
            }

            // These words are what SelfTest's zone water check looks for, so changing them changes
            // that check.
            s.Append(notes.Count == 0 ? "\n  all agree" : "\n  DISAGREE: " + string.Join("; ", notes));
            // A sheet still easing towards its target gets a line, but that is not counted as a
            // disagreement.
            if (Math.Abs(sheet.Target - sheet.Raised) > 0.01f)
                s.Append(Invariant($"\n  (the sheet is still easing toward its level: {sheet.Target - sheet.Raised:+0.00;-0.00} m to go)"));
            return s.ToString();
        }

        /// <summary>
        /// Handles `dalvavo waterstep`. It clears TideLevels.Steps and fills it with per-zone
        /// offsets, stepping up eastward from the player's zone and northward by 10 cm a zone, then
        /// refreshes the sheets. "off" empties the steps again.
        /// </summary>
        internal static string WaterStep(Vector3 at, string[] words)
        {
            // "off" in any case clears every step. The reply says whether there were any to clear.
            if (words.Length > 0 && words[0].Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                bool cleared = TideLevels.Steps.Count > 0;
                TideLevels.Steps.Clear();
                TideLevels.Refresh();
                return cleared ? "water steps off: the sheets follow the tide alone again" : "no water steps were set";
            }

            var heights = new System.Collections.Generic.List<float>();
            foreach (string word in words)
            {
                // Each word is parsed in invariant culture, so the decimal separator is a dot. Any
                // bad, NaN or infinite word returns the usage text and leaves the steps as they
                // were.
                if (!float.TryParse(word, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float cm) || float.IsNaN(cm) || float.IsInfinity(cm))
                    return "dalvavo waterstep [cm ...] | off: steps in centimetres going east from your zone " +
                           "(5 10 20 50 if none are given), and four 10 cm steps going north";
                // Clamped to ±200 cm, then turned into metres: "300" becomes 2.0.
                heights.Add(Mathf.Clamp(cm, -200f, 200f) / 100f);
            }
            if (heights.Count == 0) heights.AddRange(new[] { 0.05f, 0.10f, 0.20f, 0.50f });
            // No more than eight heights are used; any beyond the eighth are dropped.
            if (heights.Count > 8) heights.RemoveRange(8, heights.Count - 8);

            Vector2s zone = ZoneSystem.GetZone(at);
            TideLevels.Steps.Clear();
            var eastward = new System.Collections.Generic.List<string>();
            float step = 0f;
            // The steps add up: the default 5, 10, 20, 50 cm puts the four zones east at +5, +15,
            // +35 and +85 cm. The player's own zone gets no entry.
            for (int i = 0; i < heights.Count; i++)
            {
                step += heights[i];
                TideLevels.Steps[CurrentField.Key(zone.x + 1 + i, zone.y)] = step;
                eastward.Add(Invariant($"{step * 100:+0;-0}"));
            }
            // The four zones north get 10, 20, 30 and 40 cm, whatever heights were given.
            for (int i = 1; i <= 4; i++) TideLevels.Steps[CurrentField.Key(zone.x, zone.y + i)] = 0.10f * i;
            TideLevels.Refresh();
            // Sheets not loaded yet pick up their step when they load, as the reply says.
            int loaded = TideLevels.SheetsIn(TideLevels.Steps.Keys);
            return Invariant($"water steps, in your game only, on top of the tide: your zone ({zone.x}, {zone.y}) stays put; ") +
                   Invariant($"the {heights.Count} zones east of it stand at {string.Join(", ", eastward)} cm, ") +
                   "the 4 north of it at +10, +20, +30, +40 cm. " +
                   Invariant($"{loaded} of those {TideLevels.Steps.Count} sheets are loaded (the rest step as they load). ") +
                   "`dalvavo waterstep off` puts them back.";
        }

        // `dalvavo report`: this game, this instant, for a bug report. Written to the
        // BepInEx config folder; nothing server-side is touched.
        internal static string Report(Vector3 at, bool seedAllowed)
        {
            // Builds the report section by section and writes it to a new file in the config
            // folder. It returns the file's path and also writes that path to the status line.
            var r = new StringBuilder();
            // One timestamp serves both the report's heading and its file name, so the two match.
            var now = DateTime.Now;
            r.Append(Invariant($"Dalvavo report, {now:yyyy-MM-dd HH:mm:ss}\n"));
            // Sections are written in this order. Each is its own closure so that Section can
            // catch a failure in one without losing the others.
            Section(r, "versions", Versions);
            Section(r, "world", () => WorldHere(at, seedAllowed));
            Section(r, "weather and season", () =>
            {
                var env = EnvMan.instance;
                return (env != null
                    ? Invariant($"{env.GetCurrentEnvironment()?.m_name ?? "-"}; wind {env.GetWindIntensity():0.00}, ") +
                      $"blowing toward {Commands.Compass(new Vector2(env.GetWindDir().x, env.GetWindDir().z))}"
                    : "no weather yet") + "\n" + Stage.Describe();
            });
            Section(r, "tide", () => TideNow(at));
            Section(r, "the water here", () =>
            {
                var f = DalvavoApi.Sample(at);
                return Invariant($"Sample: InWater {f.InWater}, Frozen {f.Frozen}, Velocity ({f.Velocity.x:0.000}, {f.Velocity.z:0.000}), ") +
                       Invariant($"Speed {f.Speed:0.000}, Depth {f.Depth:0.00}, Froude {f.Froude:0.000}, ") +
                       Invariant($"Whiteness {f.Whiteness:0.000}, TideHeight {f.TideHeight:0.000}, TideRate {f.TideRate:0.000000}, ") +
                       Invariant($"SurfaceHeight {f.SurfaceHeight:0.000}, TidalStream {f.TidalStream:0.000}, ") +
                       Invariant($"Openness {f.Openness:0.00}, Kind {f.Kind}, Source {f.Source}, Confidence {f.Confidence:0.0}\n") + Here(at) +
                       (Obstacles.Enabled.Value ? $"\nstanding in the water nearby: {Obstacles.Describe(at)}" : "");
            });
            Section(r, "water level", () => WaterLevel(at));
            Section(r, "performance", Perf);
            Section(r, "shared settings", () => (ConfigSync.Following ? "following the server's\n" : "this game's own\n") +
                ConfigSync.Traffic() + "\n" + string.Join("\n", ConfigSync.SharedValues()));
            // Named by the second, so a second report within the same second overwrites the first.
            string path = System.IO.Path.Combine(Paths.ConfigPath, Invariant($"Dalvavo-report-{now:yyyyMMdd-HHmmss}.txt"));
            System.IO.File.WriteAllText(path, r.ToString());
            Status.Write("report written: " + path);
            return path;
        }

        /// <summary>
        /// Writes a bracketed heading and the body. If the body throws, the innermost exception's
        /// message is written in its place and the report goes on.
        /// </summary>
        static void Section(StringBuilder r, string name, Func<string> body)
        {
            r.Append("\n[").Append(name).Append("]\n");
            try { r.Append(body()).Append('\n'); }
            catch (Exception e) { r.Append("(couldn't be read: ").Append(e.GetBaseException().Message).Append(")\n"); }
        }

        static string Versions()
        {
            // Gives the version of the first loaded plugin that matches, or "not installed". Two
            // plugins are matched by their GUID and one by a case-insensitive name search.
            static string Plugin(Func<BepInEx.PluginInfo, bool> which) =>
                Chainloader.PluginInfos.Values.FirstOrDefault(which)?.Metadata.Version.ToString() ?? "not installed";
            return DalvavoApi.Describe() + "; settings now " + CurrentField.Tag + "\n" +
                   $"Valheim {Version.GetVersionString(false)}, Unity {Application.unityVersion}, BepInEx {typeof(Chainloader).Assembly.GetName().Version}\n" +
                   "Riverheim " + Plugin(p => p.Metadata.GUID == "dev.gurebu.riverheim.stable") +
                   ", Rivers and Lakes " + Plugin(p => p.Metadata.GUID == "com.bogey.riversandlakes") +
                   ", Seasonality " + Plugin(p => p.Metadata.Name.IndexOf("Seasonality", StringComparison.OrdinalIgnoreCase) >= 0) +
                   "\nall plugins: " + string.Join(", ", Chainloader.PluginInfos.Values
                       .Select(p => $"{p.Metadata.Name} {p.Metadata.Version}")
                       .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Names the world, the host's role, the position, zone and biome, and the game time. The
        /// seed name is shown only when seedAllowed is set, and a fingerprint of it otherwise.
        /// </summary>
        static string WorldHere(Vector3 at, bool seedAllowed)
        {
            var wg = WorldGenerator.instance;
            var world = wg?.m_world;
            if (ZNet.instance == null || world == null) return "not in a world";
            string seed = seedAllowed ? Invariant($"{world.m_seedName} ({wg.GetSeed()})")
                : $"not shown (fingerprint #{Atlas.Fingerprint(world.m_seedName)}; devcommands, or a server's admins, get the seed itself)";
            bool riverheim = RiverSources.MadeByRiverheim(wg);
            string preset = riverheim ? RiverSources.Preset(world) : "";
            // A dedicated server is told apart first, then a host, and otherwise this is a client.
            string host = ZNet.instance.IsDedicated() ? "a dedicated server"
                        : ZNet.instance.IsServer() ? "hosting the world (single player, or open to others)"
                        : "a player on a server";
            var zone = ZoneSystem.GetZone(at);
            var env = EnvMan.instance;
            // The world's size is shown only when it differs from the game's usual size.
            var extent = WorldExtent.Of(wg);
            return $"{ZNet.instance.GetWorldName()}, seed {seed}; rivers: {(riverheim ? "Riverheim's" : "Valheim's")}" +
                   (preset.Length > 0 ? $" (preset {preset})" : "") + $"; this game: {host}" +
                   (extent.IsValheim ? "" : $"; its size: {extent}") + "\n" +
                   Invariant($"position ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}), zone ({zone.x}, {zone.y}), {wg.GetBiome(at.x, at.z, 0.02f, false)}\n") +
                   Invariant($"game time {ZNet.instance.GetTimeSeconds():0} s: {TideTime.Days:0.000} game days since the world began ") +
                   Invariant($"({TideTime.DayLength:0} s each), {(env != null ? env.GetDayFraction() : 0f):0.000} of the way through this one");
        }

        /// <summary>
        /// Gives the tide's state for the report. The angle is in radians: the open sea's level is
        /// its sine, so 90° prints +1.00 and 270° prints -1.00. A NaN hold means the tide or its
        /// strength is not held from the console.
        /// </summary>
        static string TideNow(Vector3 at)
        {
            float angle = CurrentField.TideAngle;
            float strength = DalvavoApi.TideStrength;
            string scale = (float.IsNaN(Commands.TideHold) ? "" : "; the tide is held from the console") +
                           (float.IsNaN(Commands.StrengthHold) ? "" : "; its strength is held from the console");
            return Invariant($"angle {angle * Mathf.Rad2Deg:0} deg (0 low water, 90 full flood, 180 high water, 270 full ebb); ") +
                   Invariant($"open sea {Mathf.Sin(angle):+0.00;-0.00}, here {DalvavoApi.TidePhase(at):+0.00;-0.00}; ") +
                   Invariant($"strength x{strength:0.00} ({TideTime.Kind(strength) ?? "between springs and neaps"}); ") +
                   Invariant($"it turns here in {DalvavoApi.MinutesToTideTurn(at):0.0} min; ") +
                   Invariant($"next spring tides in {TideTime.DaysToSpring(TideTime.Days):0.0} game days") +
                   Invariant($"{scale}; TideRange {TideLevels.Range.Value:0.00} m, Tides {CurrentField.Tides.Value:0.00} m/s, ") +
                   Invariant($"SpringNeap {TideTime.SpringNeap.Value:0.00}");
        }
    }
}
