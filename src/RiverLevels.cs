using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// The rivers' own levels over the sea's: each river point's rise (its plan, worked out once a
    /// world by CurrentField), run by the season, the rain and the snowmelt at each level instant
    /// (a state), held by each zone's banks, and drawn on the sea's sheets as 33 by 33 node
    /// surfaces a zone, fading from one instant's to the next.
    /// </summary>
    internal static class RiverLevels
    {
        internal static ConfigEntry<bool> Enabled, Floods;
        internal static ConfigEntry<float> LevelScale, Flooding, SpringFlooding, FloodRoom, FloodPonds;

        /// <summary>How much of a river's width counts as its depth when it is told apart from dry ground (metres a metre).</summary>
        internal const float Depth = 0.025f;
        /// <summary>Minutes a new level instant takes to fade in over the last.</summary>
        internal const float FadeMinutes = 10f;
        /// <summary>The multiples of a river's rise that a flood's room is chosen from.</summary>
        internal static readonly float[] FloodCaps = { 0.5f, 1f, 2f, 4f };

        private const int Side = 33;            // nodes a zone's side: every 2 m over 64 m
        private const float PresenceRate = 1f / 30f;     // of the rise a second, easing in or out
        private const float BuiltRate = 1f / 20f;        // of a pond's rise a second, easing in a freeze

        private static volatile float seaLevel = 30f;
        private static bool? crest;

        private static Plan planSeen;
        // The state drawn now and the one it fades in over, each with its zones' surfaces as
        // they are asked for (from the field's workers as well as the main thread).
        private sealed class Drawing
        {
            internal readonly Plan Plan;
            internal readonly State State;
            internal readonly double Instant;
            internal readonly ConcurrentDictionary<long, float[]> Zones = new ConcurrentDictionary<long, float[]>();

            internal Drawing(Plan plan, State state, double instant)
            {
                Plan = plan;
                State = state;
                Instant = instant;
            }
        }
        private static volatile Drawing shown, fading;
        private static readonly Dictionary<double, State> states = new Dictionary<double, State>();
        private static float presence;
        private static float builtShare = float.NaN;
        private static float lastTick = -1f, nextStamp;
        private static int stamp, version, generation, jetGeneration;
        private static long tickTicks, tickMost;
        private static int ticks, zonesMade;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Currents", "RiverLevels", true,
                "Rivers stand at their own levels over the sea's, higher up their courses and higher still when they run full; the zone's water is drawn bent up to them. Off, every river lies at the sea's level.");
            LevelScale = config.Bind("Currents", "RiverLevelScale", 1f,
                "How high the rivers stand over the sea's level, times the height their flow asks for (0.5 half, 2 twice).");
            Flooding = config.Bind("Currents", "RiverFlooding", 0.5f,
                "How far a river's level follows its flow's rise in a high season or after rain (0 not at all, 1 all the way).");
            SpringFlooding = config.Bind("Currents", "SpringFlooding", 2f,
                "How much higher than its banks would hold in an ordinary season a river may stand in spring, times its ordinary rise.");
            Floods = config.Bind("Floods", "Enabled", false,
                "Floods: the river levels step every in-game hour (75 real s) with the rain and the snowmelt, instead of once a weather spell, and a flood may leave its banks by FloodRoom.");
            FloodRoom = config.Bind("Floods", "FloodRoom", 4f,
                "With floods on, how far a flood may rise over the ground beside a river, times the river's ordinary rise.");
            FloodPonds = config.Bind("Floods", "FloodPonds", 400f,
                "With floods on, the smallest hollow (m²) a flood fills as a pond of its own beside the river.");
        }

        // ---- settings as the levels are worked out with them ----

        internal static bool Wanted
        {
            // Another mod that draws the sea at one level (NorgerWater) leaves no room for bent sheets.
            get
            {
                if (crest == null) crest = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.norger.valheim.water");
                return Enabled != null && Enabled.Value && crest == false;
            }
        }

        internal static bool FloodsNow { get { return Floods != null && Floods.Value && Enabled.Value; } }
        internal static float ScaleNow { get { return LevelScale != null ? Math.Max(0f, LevelScale.Value) : 1f; } }
        internal static float FloodingNow { get { return Flooding != null ? Mathf.Clamp01(Flooding.Value) : 0.5f; } }
        internal static float SpringFloodingNow { get { return SpringFlooding != null ? Math.Max(1f, SpringFlooding.Value) : 2f; } }
        internal static float FloodRoomNow { get { return FloodsNow ? Math.Max(0f, FloodRoom.Value) : 0f; } }
        internal static float FloodPondsNow { get { return FloodPonds != null ? Math.Max(0f, FloodPonds.Value) : 0f; } }
        /// <summary>How much of a flood's rise the levels let over the banks: all of it with floods on, none without.</summary>
        internal static float FloodScaleNow { get { return FloodsNow ? 1f : 0f; } }

        /// <summary>The most the tide (at springs) raises the sea, which the rivers' mouths stand on.</summary>
        internal static float OceanRise
        {
            get
            {
                float range = TideLevels.Range != null ? Math.Max(0f, TideLevels.Range.Value) : 0f;
                float springs = TideTime.SpringNeap != null ? Math.Max(0f, TideTime.SpringNeap.Value) : 0f;
                return range * (1f + springs);
            }
        }

        internal static bool MadeFor(Plan plan)
        {
            return plan != null && plan.Scale == ScaleNow && plan.Flooding == FloodingNow
                   && plan.SpringFlooding == SpringFloodingNow && plan.FloodRoom == FloodRoomNow
                   && plan.FloodPonds == (FloodRoomNow > 0f ? FloodPondsNow : 0f);
        }

        /// <summary>The levels for these rivers, on a game with no field of its own (a dedicated server).</summary>
        internal static Plan PlanOf(Channel[] rivers, float ocean)
        {
            seaLevel = ocean;
            return CurrentField.LevelsFor(WorldGenerator.instance, rivers, ocean);
        }

        internal static void Unloadable(Exception e)
        {
            Status.Write("river levels: couldn't be worked out (" + e.GetBaseException().Message + "); the water stays at the sea's level");
        }

        internal static bool Ready { get { return MadeFor(CurrentField.LevelPlan); } }

        internal static float Presence { get { return presence; } }
        internal static int Stamp { get { return stamp; } }
        internal static int Version { get { return version; } }
        internal static int Generation { get { return generation; } }
        internal static int JetGeneration { get { return jetGeneration; } }

        // ---- the plan's pieces, as CurrentField works them out ----

        /// <summary>What a zone's banks give up under a cap: the rise over it.</summary>
        internal static float Give(float rise, float cap)
        {
            return Math.Max(0f, rise * (1f - cap));
        }

        /// <summary>How far a flood's peak raises the river over its usual rise, in spring, no higher than the sea leaves room.</summary>
        internal static float SpringRise(float peak, float span, float room, float scale, float flooding)
        {
            return Math.Min(SillAt(peak, span, scale, flooding), Math.Max(0f, room));
        }

        /// <summary>
        /// The rise of a flood's peak over the river's usual level: its depth over a wide channel
        /// grows as the flow per metre of width to the 0.6th power.
        /// </summary>
        internal static float SillAt(float peak, float span, float scale, float flooding)
        {
            if (!(peak > 0f)) return 0f;
            return scale * flooding * 0.3f * Mathf.Pow(peak / Math.Max(span, 1f), 0.6f);
        }

        /// <summary>
        /// The most of a river's rise a zone's banks hold, as a multiple of it (no more than most):
        /// the bank's height over the sea, less the sill the river stands on, over its rise.
        /// </summary>
        internal static float Cap(float ground, float rise, float scale, float sill, float peak, float span, float most)
        {
            return Cap(ground, rise, scale, sill, peak, span, most, 1f, 0f, false);
        }

        /// <summary>... in spring, when the river may stand springFlooding times higher.</summary>
        internal static float Cap(float ground, float rise, float scale, float sill, float peak, float span, float most, float springFlooding)
        {
            return Cap(ground, rise, scale, sill, peak, span, most, springFlooding, 0f, false);
        }

        /// <summary>... in a flood, which may leave its banks by floodRoom times its rise.</summary>
        internal static float Cap(float ground, float rise, float scale, float sill, float peak, float span, float most,
            float over, float springFlooding, bool flood)
        {
            if (!(rise > Depth)) return most * Math.Max(1f, over);
            float bank = Math.Max(0f, ground - seaLevel - sill);
            float room = bank / rise;
            float top = most * Math.Max(1f, over);
            if (flood) room = room * Math.Max(1f, springFlooding) + over;
            else room *= Math.Max(1f, over);
            return Mathf.Clamp(room, 0f, top);
        }

        /// <summary>A flood's room over ground the river doesn't usually reach: none above floodRoom times its rise.</summary>
        internal static float CapUnder(float ground, float rise, float scale, float floodRoom)
        {
            if (!(floodRoom > 0f) || !(rise > 0f)) return 0f;
            float bank = ground - seaLevel;
            if (bank <= 0f) return floodRoom;
            return Mathf.Clamp(floodRoom * rise / Math.Max(bank, rise), 0f, floodRoom);
        }

        /// <summary>The unscaled rise of the field's resolved river point nearest (x, z), within reach.</summary>
        internal static float SurfaceAt(object field, float x, float z, float reach)
        {
            return CurrentField.RiseNear(field, x, z, reach);
        }

        // ---- states: how the levels run the rivers at an instant ----

        /// <summary>
        /// The season's factor, the snowmelt's pulse and the rain's four swells (creeks to great
        /// rivers) at one level instant, and how much of a flood the banks let out.
        /// </summary>
        internal sealed class State
        {
            internal readonly float Seasonal, Pulse, FloodScale;
            internal readonly float[] Swells;

            internal State(float seasonal, float pulse, float[] swells, float floodScale)
            {
                Seasonal = seasonal;
                Pulse = pulse;
                Swells = swells != null && swells.Length >= 4 ? (float[])swells.Clone() : new float[4];
                FloodScale = floodScale;
            }

            /// <summary>The factor a river of this size (metres across) and snowmelt share runs at.</summary>
            internal float Flow(float size, float melt)
            {
                return Seasonal * (1f + Dalvavo.Stage.Between(Swells, size)) * (1f + melt * Pulse);
            }

            /// <summary>The stage the levels run such a river at.</summary>
            internal float Stage(float size, float melt) { return Flow(size, melt); }

            internal float Banded(int band, float blend, float melt)
            {
                int k = Mathf.Clamp(band, 0, 2);
                return Seasonal * (1f + Mathf.Lerp(Swells[k], Swells[k + 1], blend)) * (1f + melt * Pulse);
            }

            public override bool Equals(object obj)
            {
                State o = obj as State;
                if (o == null) return false;
                if (o.Seasonal != Seasonal || o.Pulse != Pulse || o.FloodScale != FloodScale) return false;
                for (int i = 0; i < 4; i++) if (o.Swells[i] != Swells[i]) return false;
                return true;
            }

            public override int GetHashCode()
            {
                int h = Seasonal.GetHashCode() * 31 + Pulse.GetHashCode();
                foreach (float s in Swells) h = h * 31 + s.GetHashCode();
                return h * 31 + FloodScale.GetHashCode();
            }

            public override string ToString()
            {
                return FormattableString.Invariant($"season x{Seasonal:0.00}, snowmelt +{Pulse:0.00}, rain +{Swells[0]:0.00}..+{Swells[3]:0.00}{(FloodScale > 0f ? ", floods" : "")}");
            }
        }

        /// <summary>The ordinary season: the levels the banks are judged against.</summary>
        internal static State Ordinary { get; } = new State(1f, 0f, new float[4], 0f);

        private static readonly State frozenState = new State(0f, 0f, new float[4], 0f);
        // A thunderstorm's swells on an ordinary season with floods on: the highest a flood runs.
        private static readonly State thunder = new State(1f, 0f, new[] { 0.68f, 0.59f, 0.46f, 0.31f }, 1f);

        /// <summary>The state the levels take at the level instant holding this time.</summary>
        internal static State StateAt(double time)
        {
            double instant = HydrologyClock.LevelInstant(time);
            if (RiverClock.Frozen(instant)) return frozenState;
            lock (states)
            {
                if (states.TryGetValue(instant, out State known) && known.FloodScale == FloodScaleNow) return known;
                float[] swells = new float[4];
                Rain.SwellsAt(swells, instant);
                State made = new State(Dalvavo.Stage.SeasonalAt(instant), Dalvavo.Stage.PulseAt(instant), swells, FloodScaleNow);
                if (states.Count > 256) states.Clear();
                states[instant] = made;
                return made;
            }
        }

        // ---- the plan ----

        /// <summary>
        /// The rivers' levels as worked out once a world: each point's rise and what the march
        /// down the rivers needs, each zone's caps, and the crossings between points.
        /// </summary>
        internal sealed class Plan
        {
            public float Scale, Flooding, SpringFlooding, FloodRoom, FloodPonds;
            public float MostRise;
            public string Summary;
            /// <summary>The unscaled rise of the nearest resolved point.</summary>
            public Func<float, float, float> Rise;
            /// <summary>The ground's height at a spot.</summary>
            public Func<float, float, float> Ground;
            /// <summary>The river point that holds the water at a spot, −1 for none.</summary>
            public Func<float, float, int> OwnerAt;
            public readonly Dictionary<long, int> Index = new Dictionary<long, int>();
            public long[] Zones = new long[0];
            public float[] Cap, CapSpring, CapFlood, Melt, Top, ZoneSize, ZoneBlend;
            public byte[] ZoneBand;
            public int[] Below = new int[0], Order = new int[0];
            public double[] Delta;
            public float[] PointRise, PointBlend, PointMelt;
            public byte[] PointBand;
            public bool[] PointWet;
            public int[] PointRiver;
            public int[] Up, Down, AcrossPoint, RiverInto;
            public float[] Across;
            public bool[] AcrossJoin;
        }

        private static int ZoneIndex(Plan plan, float x, float z)
        {
            long key = CurrentField.Key((int)Math.Floor((x + 32f) / 64f), (int)Math.Floor((z + 32f) / 64f));
            return plan.Index.TryGetValue(key, out int k) ? k : -1;
        }

        private static float CapIn(float[] caps, int k) { return caps != null && k >= 0 && k < caps.Length ? caps[k] : float.NaN; }

        // The multiple of a point's rise its zone's banks hold in this state: the ordinary cap,
        // the spring's in a high season, a flood's room when floods run over them.
        private static float CapFor(Plan plan, int k, State state, float stage)
        {
            float cap = CapIn(plan.Cap, k);
            if (float.IsNaN(cap)) return 0f;
            float spring = CapIn(plan.CapSpring, k);
            if (!float.IsNaN(spring) && state.Seasonal > 1.0001f)
            {
                float high = Math.Max(1f, Dalvavo.Stage.Spring != null ? Dalvavo.Stage.Spring.Value : 1.4f);
                cap = Mathf.Lerp(cap, Math.Max(cap, spring), Mathf.Clamp01((state.Seasonal - 1f) / Math.Max(high - 1f, 0.01f)));
            }
            float flood = CapIn(plan.CapFlood, k);
            if (!float.IsNaN(flood) && state.FloodScale > 0f && stage > 1f) cap = Math.Max(cap, flood * state.FloodScale);
            return cap;
        }

        // The march's factor at a point: the stage squared, and over an ordinary stage only
        // Flooding of the way to it.
        private static float March(Plan plan, int i, State state)
        {
            float stage = PointStage(plan, i, state);
            float squared = stage * stage;
            return squared > 1f ? 1f + (squared - 1f) * plan.Flooding : squared;
        }

        private static float PointStage(Plan plan, int i, State state)
        {
            if (plan.PointBand == null || i >= plan.PointBand.Length) return state.Flow(10f, 0f);
            return state.Banded(plan.PointBand[i], plan.PointBlend[i], plan.PointMelt != null && i < plan.PointMelt.Length ? plan.PointMelt[i] : 0f);
        }

        /// <summary>The rise the plan gives at a spot in a state: its point's, marched and held by its zone's banks.</summary>
        private static float Level(Plan plan, float x, float z, State state)
        {
            if (plan == null || state == null) return 0f;
            int w = plan.OwnerAt != null ? plan.OwnerAt(x, z) : -1;
            float rise;
            int k = ZoneIndex(plan, x, z);
            if (w >= 0 && plan.PointRise != null && w < plan.PointRise.Length)
            {
                if (plan.PointWet != null && w < plan.PointWet.Length && !plan.PointWet[w] && plan.CapFlood == null) return 0f;
                rise = plan.PointRise[w];
                float stage = PointStage(plan, w, state);
                float m = March(plan, w, state);
                return rise * Math.Min(m, k >= 0 ? CapFor(plan, k, state, stage) : 0f);
            }
            if (plan.Rise == null || k < 0) return 0f;
            rise = plan.Rise(x, z) * plan.Scale;
            float s = state.Flow(10f, 0f);
            return rise * Math.Min(s * s, CapFor(plan, k, state, s));
        }

        /// <summary>The rise at a spot in an ordinary season.</summary>
        internal static float Usual(Plan plan, float x, float z)
        {
            return Level(plan, x, z, Ordinary);
        }

        /// <summary>The rise at a spot at spring's height: the Spring season with all its melt.</summary>
        internal static float SpringHigh(Plan plan, float x, float z)
        {
            float spring = Dalvavo.Stage.Spring != null ? Dalvavo.Stage.Spring.Value : 1.4f;
            float melt = Dalvavo.Stage.Snowmelt != null ? Dalvavo.Stage.Snowmelt.Value : 0.35f;
            return Level(plan, x, z, new State(spring, melt, new float[4], 0f));
        }

        /// <summary>
        /// Each point's level in a state, marched down the rivers: a point stands on the one below
        /// it by its own step (Delta) times its march factor.
        /// </summary>
        internal static float[] LevelsIn(Plan plan, State state)
        {
            int n = plan.PointRise != null ? plan.PointRise.Length : 0;
            float[] level = new float[n];
            bool[] done = new bool[n];
            var chain = new List<int>();
            for (int start = 0; start < n; start++)
            {
                chain.Clear();
                int i = start;
                // Walks down to a point already done or a mouth, then back up.
                while (i >= 0 && i < n && !done[i] && chain.Count <= n)
                {
                    chain.Add(i);
                    i = plan.Below != null && plan.Below.Length == n ? plan.Below[i] : -1;
                }
                float baseLevel = i >= 0 && i < n && done[i] ? level[i] : 0f;
                for (int c = chain.Count - 1; c >= 0; c--)
                {
                    int p = chain[c];
                    double delta = plan.Delta != null && p < plan.Delta.Length ? plan.Delta[p] : 0d;
                    float m = March(plan, p, state);
                    baseLevel = Math.Max(0f, baseLevel + (float)delta * plan.Scale * m);
                    level[p] = baseLevel;
                    done[p] = true;
                }
            }
            return level;
        }

        /// <summary>
        /// The march's worst error at up to 1,000 points: with one stage everywhere, each point's
        /// level must be that stage squared times its rise. NaN when there is no plan.
        /// </summary>
        internal static float MarchError(Plan plan)
        {
            if (plan == null || plan.PointRise == null || plan.PointRise.Length == 0 || plan.Delta == null) return float.NaN;
            const float stage = 0.8f;
            float[] levels = LevelsIn(plan, new State(stage, 0f, new float[4], 0f));
            int n = levels.Length, every = Math.Max(1, n / 1000);
            float worst = 0f;
            for (int i = 0; i < n; i += every)
            {
                if (plan.PointWet != null && !plan.PointWet[i]) continue;
                worst = Math.Max(worst, Math.Abs(levels[i] - stage * stage * plan.PointRise[i]));
            }
            return worst;
        }

        /// <summary>Each zone's 33 by 33 node surface in a state.</summary>
        internal static float[][] SurfacesFor(Plan plan, long[] zones, State state)
        {
            float[][] into = new float[zones.Length][];
            for (int i = 0; i < zones.Length; i++) into[i] = ZoneSurface(plan, zones[i], state);
            return into;
        }

        /// <summary>... with one stage and snowmelt everywhere.</summary>
        internal static float[][] SurfacesFor(Plan plan, long[] zones, float stage, float melt)
        {
            return SurfacesFor(plan, zones, new State(stage, melt, new float[4], 0f));
        }

        private static float[] ZoneSurface(Plan plan, long zone, State state)
        {
            long from = Stopwatch.GetTimestamp();
            float[] nodes = new float[Side * Side];
            int zx = (int)(zone >> 32), zz = (int)(uint)zone;
            float x0 = zx * 64f - 32f, z0 = zz * 64f - 32f;
            if (plan != null && plan.Index.ContainsKey(zone))
                for (int j = 0; j < Side; j++)
                    for (int i = 0; i < Side; i++)
                        nodes[j * Side + i] = Level(plan, x0 + 2f * i, z0 + 2f * j, state);
            Perf.ZoneSurface.Add(Stopwatch.GetTimestamp() - from, -1L, 1);
            return nodes;
        }

        private static float Bilinear(float[] nodes, long zone, float x, float z)
        {
            int zx = (int)(zone >> 32), zz = (int)(uint)zone;
            float gx = Mathf.Clamp((x - (zx * 64f - 32f)) / 2f, 0f, Side - 1);
            float gz = Mathf.Clamp((z - (zz * 64f - 32f)) / 2f, 0f, Side - 1);
            int ix = Math.Min((int)gx, Side - 2), iz = Math.Min((int)gz, Side - 2);
            float tx = gx - ix, tz = gz - iz;
            int i = iz * Side + ix;
            return Mathf.Lerp(Mathf.Lerp(nodes[i], nodes[i + 1], tx), Mathf.Lerp(nodes[i + Side], nodes[i + Side + 1], tx), tz);
        }

        /// <summary>
        /// The dams' datum: a plan's zone surfaces in one state, worked out as they are asked
        /// for and kept.
        /// </summary>
        internal sealed class Datum
        {
            private readonly Plan plan;
            private readonly State state;
            private readonly System.Collections.Concurrent.ConcurrentDictionary<long, float[]> zones =
                new System.Collections.Concurrent.ConcurrentDictionary<long, float[]>();

            internal Datum(Plan plan, State state)
            {
                this.plan = plan;
                this.state = state;
            }

            internal float[] Zone(long zone)
            {
                return zones.GetOrAdd(zone, z =>
                {
                    long from = Stopwatch.GetTimestamp();
                    float[] made = ZoneSurface(plan, z, state);
                    Perf.Datum.Add(Stopwatch.GetTimestamp() - from, -1L, 1);
                    return made;
                });
            }

            internal float At(float x, float z)
            {
                long zone = CurrentField.Key((int)Math.Floor((x + 32f) / 64f), (int)Math.Floor((z + 32f) / 64f));
                return Bilinear(Zone(zone), zone, x, z);
            }
        }

        // ---- what is drawn now ----

        private static float[] ShownZone(Drawing drawing, long zone)
        {
            if (drawing.Zones.TryGetValue(zone, out float[] nodes)) return nodes;
            nodes = ZoneSurface(drawing.Plan, zone, drawing.State);
            Interlocked.Increment(ref zonesMade);
            return drawing.Zones.GetOrAdd(zone, nodes);
        }

        private static float Blend()
        {
            Drawing now = shown;
            if (fading == null || now == null) return 1f;
            return Mathf.Clamp01((float)((HydrologyClock.Now - now.Instant) / (FadeMinutes * 60.0)));
        }

        // The rise drawn at a spot, before Presence: the shown state's surface, faded in over the
        // last one's.
        private static float Drawn(float x, float z)
        {
            Drawing drawing = shown, under = fading;
            if (drawing == null || !Wanted) return 0f;
            long zone = CurrentField.Key((int)Math.Floor((x + 32f) / 64f), (int)Math.Floor((z + 32f) / 64f));
            if (!drawing.Plan.Index.ContainsKey(zone)) return 0f;
            float now = Bilinear(ShownZone(drawing, zone), zone, x, z);
            float blend = Blend();
            if (blend >= 1f || under == null || under.Plan != drawing.Plan) return now;
            return Mathf.Lerp(Bilinear(ShownZone(under, zone), zone, x, z), now, blend);
        }

        /// <summary>The river's rise drawn here now, as much of it as is present.</summary>
        internal static float Here(float x, float z)
        {
            if (presence <= 0f) return 0f;
            return Drawn(x, z) * presence;
        }

        /// <summary>A zone's 33 by 33 nodes of the rise drawn now.</summary>
        internal static void HereAll(int zx, int zz, float[] into)
        {
            float x0 = zx * 64f - 32f, z0 = zz * 64f - 32f;
            for (int j = 0; j < Side; j++)
                for (int i = 0; i < Side; i++)
                {
                    int k = j * Side + i;
                    if (k < into.Length) into[k] = Here(x0 + 2f * i, z0 + 2f * j);
                }
        }

        /// <summary>The state whose surface is drawn now.</summary>
        internal static bool ShownFor(out State state)
        {
            Drawing drawing = shown;
            state = drawing != null ? drawing.State : null;
            return state != null;
        }

        /// <summary>The rise the drawn surface holds here (as it stands, before Presence).</summary>
        internal static bool ShownRiseAt(float x, float z, out float rise)
        {
            rise = Drawn(x, z);
            return shown != null;
        }

        /// <summary>A quick estimate of the river's rise here, for the jets: the rise drawn once it is whole.</summary>
        internal static float Estimate(float x, float z)
        {
            return Wanted ? Drawn(x, z) : 0f;
        }

        /// <summary>The rise the levels want here now, whether or not it is drawn yet.</summary>
        internal static float RiseAt(float x, float z)
        {
            return RiseIn(x, z, StateAt(HydrologyClock.Now));
        }

        internal static float RiseIn(float x, float z, State state)
        {
            return Wanted ? Level(CurrentField.LevelPlan, x, z, state) : 0f;
        }

        /// <summary>The rise here in an ordinary season and at its highest, and whether the ground here is a flood plain.</summary>
        internal static void Range(float x, float z, out float usual, out float high, out bool floodPlain)
        {
            usual = high = 0f;
            floodPlain = false;
            Plan plan = Wanted ? CurrentField.LevelPlan : null;
            if (plan == null) return;
            usual = Usual(plan, x, z);
            high = Math.Max(usual, SpringHigh(plan, x, z));
            if (plan.CapFlood != null) high = Math.Max(high, Level(plan, x, z, thunder));
            if (plan.Ground != null && high > 0f)
            {
                float ground = plan.Ground(x, z) - seaLevel;
                floodPlain = ground > usual + 0.005f && ground < high;
            }
        }

        /// <summary>How deep flood water stands here over ground the river doesn't usually cover.</summary>
        internal static float FloodDepthAt(float x, float z, float usual, float above)
        {
            Plan plan = CurrentField.LevelPlan;
            if (plan == null || plan.Ground == null || !(above > 0f)) return 0f;
            float ground = plan.Ground(x, z) - seaLevel;
            if (ground <= usual + 0.005f) return 0f;
            return Math.Max(0f, above - ground);
        }

        /// <summary>The drawn surface's fall here, metres a metre, pointing downhill.</summary>
        internal static Vector2 FallAt(float x, float z)
        {
            const float d = 1f;
            float ex = Here(x + d, z) - Here(x - d, z);
            float ez = Here(x, z + d) - Here(x, z - d);
            return new Vector2(-ex, -ez) / (2f * d);
        }

        internal static float FallAlong(float x, float z, Vector2 dir)
        {
            return Vector2.Dot(FallAt(x, z), dir);
        }

        internal static float SlopeAt(float x, float z)
        {
            return FallAt(x, z).magnitude;
        }

        // ---- the tick ----

        /// <summary>
        /// A dam's pond drawn over the river, as a share of its rise: always all of it, except in a
        /// freeze, where it eases out with the levels (and starts out gone when a game loads in one).
        /// </summary>
        internal static float BuiltShare(bool levels, bool frozen, float share)
        {
            if (!frozen) return 1f;
            if (!levels) return 0f;
            return float.IsNaN(share) ? 0f : Mathf.Clamp01(share);
        }

        /// <summary>The share eased by dt seconds toward all (none in a freeze); NaN, a game just loaded, takes its end at once.</summary>
        internal static float BuiltEase(float share, bool frozen, float dt)
        {
            float target = frozen ? 0f : 1f;
            if (float.IsNaN(share)) return target;
            return Mathf.MoveTowards(share, target, BuiltRate * dt);
        }

        internal static float BuiltShown { get { return BuiltShare(Wanted, Dalvavo.Stage.Frozen, builtShare); } }

        /// <summary>
        /// Each frame (from TideLevels.Update): asks for the plan, takes in a new level instant's
        /// state and fades it in, and eases the rise's presence.
        /// </summary>
        internal static void Tick(float now)
        {
            long from = Stopwatch.GetTimestamp();
            float dt = lastTick < 0f ? 0f : Math.Max(0f, now - lastTick);
            lastTick = now;
            if (ZoneSystem.instance != null) seaLevel = ZoneSystem.instance.m_waterLevel;
            bool frozen = Dalvavo.Stage.Frozen;
            builtShare = BuiltEase(builtShare, frozen, dt);

            Plan plan = CurrentField.LevelPlan;
            if (Wanted && !MadeFor(plan)) CurrentField.WantLevels();
            if (!ReferenceEquals(plan, planSeen))
            {
                planSeen = plan;
                version++;
                generation++;
                jetGeneration++;
                shown = fading = null;
                stamp++;
            }

            bool live = Wanted && plan != null && MadeFor(plan) && !frozen;
            float before = presence;
            presence = dt <= 0f && live && before <= 0f ? presence : Mathf.MoveTowards(presence, live ? 1f : 0f, PresenceRate * dt);

            if (plan != null && Wanted && ZNet.instance != null)
            {
                using (Perf.StateMain.Time())
                {
                    double clock = HydrologyClock.Now;
                    State state = StateAt(clock);
                    if (shown == null || !state.Equals(shown.State))
                    {
                        using (Perf.Swap.Time())
                        {
                            fading = shown;
                            shown = new Drawing(plan, state, HydrologyClock.LevelInstant(clock));
                            jetGeneration++;
                            generation++;
                            stamp++;
                        }
                    }
                }
            }
            // While a fade or the presence moves, the drawn surface changes: the stamp moves on
            // once a second so the sheets and the surge's nodes follow it.
            bool moving = presence != before || (fading != null && Blend() < 1f);
            if (fading != null && Blend() >= 1f) { fading = null; stamp++; }
            if (moving && now >= nextStamp) { nextStamp = now + 1f; stamp++; }

            long spent = Stopwatch.GetTimestamp() - from;
            tickTicks += spent;
            tickMost = Math.Max(tickMost, spent);
            ticks++;
            Perf.LevelsTick.Add(spent, -1L, 1);
        }

        // ---- words ----

        /// <summary>The river's level here, in words, or null where no river stands over the sea.</summary>
        internal static string Describe(Vector3 at)
        {
            if (!Wanted || CurrentField.LevelPlan == null) return null;
            Range(at.x, at.z, out float usual, out float high, out bool plain);
            float here = Here(at.x, at.z);
            if (usual <= 0.005f && high <= 0.005f && here <= 0.005f) return null;
            return FormattableString.Invariant($"river level: +{here:0.00} m over the sea drawn here ({presence * 100f:0}% present), +{usual:0.00} in an ordinary season, up to +{high:0.00} at its highest") +
                   (plain ? "; a flood plain" : "");
        }

        /// <summary>The levels' state here: the rise now, wanted and drawn, and the state they run at.</summary>
        internal static string FloodAt(float x, float z)
        {
            State state = StateAt(HydrologyClock.Now);
            float want = RiseIn(x, z, state), drawn = Here(x, z);
            Range(x, z, out float usual, out float high, out bool plain);
            return FormattableString.Invariant($"levels ({state}): the river here wants +{want:0.00} m, drawn +{drawn:0.00} ({presence * 100f:0}% present); +{usual:0.00} in an ordinary season, +{high:0.00} at its highest") +
                   (plain ? "; this is a flood plain" : "") + (FloodsNow ? "" : "; [Floods] Enabled is off: floods stay within the spring's banks");
        }

        /// <summary>What holds the level here: the zone's banks, or nothing.</summary>
        internal static string HolderAt(float x, float z)
        {
            Plan plan = CurrentField.LevelPlan;
            if (plan == null) return "held by: no river levels worked out yet";
            int k = ZoneIndex(plan, x, z);
            if (k < 0) return "held by: nothing (no river water in this zone wants to stand over the sea)";
            State state = StateAt(HydrologyClock.Now);
            int w = plan.OwnerAt != null ? plan.OwnerAt(x, z) : -1;
            float stage = w >= 0 ? PointStage(plan, w, state) : state.Flow(10f, 0f);
            float cap = CapFor(plan, k, state, stage);
            float march = w >= 0 && w < (plan.PointRise?.Length ?? 0) ? March(plan, w, state) : stage * stage;
            return march > cap
                ? FormattableString.Invariant($"held by: this zone's banks, which hold {cap:0.00} of the river's rise (it would stand at {march:0.00})")
                : FormattableString.Invariant($"held by: nothing; the river stands at {march:0.00} of its rise, its banks would hold {cap:0.00}");
        }

        /// <summary>What the levels cost on this game.</summary>
        internal static string Cost()
        {
            double ms = Perf.MsPerTick;
            return FormattableString.Invariant($"levels' cost: {ticks} ticks, mean {(ticks > 0 ? tickTicks * ms / ticks : 0.0):0.000} ms, longest {tickMost * ms:0.00} ms; {zonesMade} zone surfaces worked out, {(shown != null ? shown.Zones.Count : 0)} drawn now");
        }

        /// <summary>
        /// What floats, swims and sails on a drawn sheet meets the water where it is drawn: the
        /// river's rise, a dam's pool or surge, less a whirlpool's funnel, a cofferdam's drawdown and what a kept pool holds down.
        /// </summary>
        [HarmonyPatch(typeof(WaterVolume), "GetWaterSurface")]
        internal static class Surface
        {
            [HarmonyPostfix]
            private static void Postfix(WaterVolume __instance, Vector3 __0, ref float __result)
            {
                long from = Stopwatch.GetTimestamp();
                try
                {
                    if (TideLevels.Drawable(__instance))
                        __result += Here(__0.x, __0.z) + WaterNet.Up(__0.x, __0.z) - Funnels.Dip(__0.x, __0.z) - Cofferdams.Down(__0.x, __0.z) - KeptPools.Down(__0.x, __0.z);
                }
                catch (Exception) { }
                Perf.Surfaces.Add(Stopwatch.GetTimestamp() - from, -1L, 1);
            }
        }
    }
}
