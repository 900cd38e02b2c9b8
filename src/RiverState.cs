/*
 * Works out what the river near a spot is doing and what the next four hours hold for it, caching
 * the result per 4 m cell for one second of game time. At clears the cache when the whole second
 * changes or the cache passes 4096 entries, and first calls Ahead. Ahead samples the rain swells,
 * seasonal stage and river levels at instants up to the horizon into static arrays. Work reads
 * those arrays for each new cell, so it must run only after Ahead has filled them in the same
 * second. Describe turns a finished state into one line of text, with In and Banks as its helpers.
 */
using System;
using System.Collections.Generic;
using Riverheim;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// What a river is doing at a spot: its stage from season, rain and
    /// snowmelt, what it carries, the tide at its mouth, where its water goes,
    /// and what the hours ahead hold for its stage and its level. States are
    /// kept per 4 m cell for a second.
    /// </summary>
    internal struct RiverState
    {
        /// <summary>
        /// True when a river line lies within Reach or the spot has a usual level above zero; Work
        /// leaves the forecast fields at their defaults when no line is near.
        /// </summary>
        public bool River;
        /// <summary>
        /// The river line found near the spot, -1 when none; Describe returns null for -1.
        /// </summary>
        public int Line;
        public float Usual, Spring;     // metres
        public float Now;
        public float Tide;
        /// <summary>
        /// Stage is Season*(1+Rain)*(1+Snowmelt) and FloodStage drops the Season factor; both are 0
        /// while frozen.
        /// </summary>
        public float Stage, Season, Rain, Snowmelt, FloodStage;
        public float Discharge, DischargeUsual;  // m³/s
        public float FlowShare;         // of its water arriving past a dam
        public float Slope;             // metres a metre
        public bool FloodPlain;
        public string Cause;
        public float RiverPush, TidePush;   // m/s, seaward
        /// <summary>
        /// Null unless the tide's push along the current is at least 0.02 m/s either way.
        /// </summary>
        public string Estuary;
        public int Trunk;
        public Vector2 Mouth;
        public bool Sea;
        public long Anchor, TrunkAnchor;
        public Vector2 Source;
        /// <summary>
        /// Minutes from the sampling time; BackMinutes stays -1 when the stage never falls back to
        /// its season's own.
        /// </summary>
        public float CrestStage, CrestMinutes, CrestLevel, LevelMinutes, BackMinutes;
        public float LowStage, LowMinutes, LowLevel, LowLevelMinutes;
        /// <summary>
        /// Metres the shown water stands under the computed level; above HeldBy, bank crossings are
        /// not forecast.
        /// </summary>
        public float Held;
        /// <summary>
        /// -1 until Banks finds a crossing; an OverMinutes of 0 means over the banks now.
        /// </summary>
        public float OverMinutes, InBanksMinutes;
        public RiverTypes.Facts Kind;
        public string Type;

        // seconds ahead: four hours
        internal const float Horizon = 14400f;

        /// <summary>
        /// With the 14400 s horizon this gives 48 regular instants, at 300, 600 and so on up to
        /// 14400 s.
        /// </summary>
        const float Step = 300f;     // seconds between sampled instants
        const double LevelEvery = 300d;
        /// <summary>
        /// Search radius in metres for the river line near a spot; In also scales minutes by
        /// Reach/75, that is 0.8.
        /// </summary>
        const float Reach = 60f;
        /// <summary>
        /// Clock time Ahead sampled at; every minute count in Work is measured from it, so all
        /// states cached in one second agree.
        /// </summary>
        static double cacheNow;
        /// <summary>
        /// Shared threshold: the least rain or snowmelt share named as a cause, the margin between
        /// tide and river push, and the least held depth that counts.
        /// </summary>
        const float HeldBy = .05f;            // a height to hold a crest to, to account for

        static readonly Dictionary<long, RiverState> cache = new Dictionary<long, RiverState>();
        /// <summary>
        /// -1 so the first call always clears the cache and runs Ahead.
        /// </summary>
        static int cacheSecond = -1;

        internal static RiverState At(Vector3 at)
        {
            int now = (int)Time.time;
            if (now != cacheSecond || cache.Count > 4096)
            {
                cache.Clear();
                cacheSecond = now;
                Ahead(); // the instants the states below are taken at
            }
            // Math.Floor keeps negative coordinates in their own cell: x = -1 gives cell -1, where
            // an integer cast would give 0.
            long key = CurrentField.Key((int)Math.Floor(at.x / 4f), (int)Math.Floor(at.z / 4f));
            if (cache.TryGetValue(key, out RiverState found)) return found;
            RiverState fact = Work(at);
            cache[key] = fact;
            return fact;
        }

        /// <summary>
        /// Parallel arrays: times[i] pairs with swells[i] and seasonals[i], and levelTimes[i] with
        /// levelStates[i]; all stay empty when Ahead returns early.
        /// </summary>
        static double[] times = new double[0];
        static float[][] swells = new float[0][];
        static float[] seasonals = new float[0];
        static double[] levelTimes = new double[0];
        static RiverLevels.State[] levelStates = new RiverLevels.State[0];

        static void Ahead()
        {
            // Emptied first, so a frozen or unloaded world leaves them empty, which Work reads as
            // no forecast.
            times = levelTimes = new double[0];
            swells = new float[0][];
            seasonals = new float[0];
            levelStates = new RiverLevels.State[0];
            if (ZNet.instance == null || Dalvavo.Stage.Frozen) return;
            double now = cacheNow = HydrologyClock.Now;
            long spell = HydrologyClock.Spell;
            // the instants ahead: every step, and every delay of the rain's
            // swells from each spell that reaches into the horizon
            var instants = new SortedSet<double>();
            for (float t = Step; t <= Horizon; t += Step) instants.Add(now + t);
            // Spells start from the one holding now; a delay is added only when it lands after now
            // and within the horizon, and the SortedSet drops instants that coincide with a step.
            for (double start = Math.Floor(now / spell) * spell; start <= now + Horizon; start += spell)
                foreach (float delay in Dalvavo.Rain.Delays)
                    if (start + delay > now && start + delay <= now + Horizon) instants.Add(start + delay);
            times = new double[instants.Count];
            instants.CopyTo(times);
            swells = new float[times.Length][];
            seasonals = new float[times.Length];
            for (int i = 0; i < times.Length; i++)
            {
                swells[i] = new float[4];
                Dalvavo.Rain.SwellsAt(swells[i], times[i]);
                seasonals[i] = Dalvavo.Stage.SeasonalAt(times[i]);
            }
            // the level's own instants: now, then every step while it floods,
            // else every spell
            var list = new List<double> { now };
            // While the river floods, its level is sampled every 300 s, otherwise once per spell,
            // starting from the next level instant after now.
            double every = RiverLevels.FloodsNow ? LevelEvery : spell;
            for (double t = HydrologyClock.LevelInstant(now) + every; t <= now + Horizon; t += every) list.Add(t);
            levelTimes = list.ToArray();
            levelStates = new RiverLevels.State[levelTimes.Length];
            for (int i = 0; i < levelTimes.Length; i++) levelStates[i] = RiverLevels.StateAt(levelTimes[i]);
        }

        static RiverState Work(Vector3 at)
        {
            // -1 marks a line, trunk or minute count not found.
            var s = new RiverState { Line = -1, Trunk = -1, BackMinutes = -1f, OverMinutes = -1f, InBanksMinutes = -1f };
            s.Tide = TideLevels.Here(at);
            RiverLevels.Range(at.x, at.z, out s.Usual, out s.Spring, out s.FloodPlain);
            s.Now = RiverLevels.RiseAt(at.x, at.z) + WaterNet.Up(at.x, at.z);
            s.Slope = RiverLevels.SlopeAt(at.x, at.z);

            bool near = CurrentField.RiverAt(at.x, at.z, Reach, out s.Line, out float climate, out float pulse, out float flow);
            // A spot with a usual level but no line within Reach still counts as river water, but
            // it gets no cause of its own and no forecast.
            s.River = near || s.Usual > 0f;
            if (!near)
            {
                s.Cause = s.River ? "a river's spread water" : "no river here";
                return s;
            }
            CurrentField.Watershed(s.Line, out s.Trunk, out s.Mouth, out s.Sea);
            s.Anchor = CurrentField.Anchor(s.Line);
            s.TrunkAnchor = CurrentField.TrunkAnchor(s.Trunk, s.Mouth);
            CurrentField.Source(s.Line, out s.Source);

            if (CurrentField.RiverTypeAt(at.x, at.z, Reach, out s.Kind)) s.Type = RiverTypes.Words(s.Kind);

            Dalvavo.Stage.Parts(climate, pulse, out s.Season, out s.Rain, out s.Snowmelt);
            // Example: season 1.1, rain 0.2 and no snowmelt give a stage of 1.1 * 1.2 * 1 = 1.32.
            s.Stage = Dalvavo.Stage.Frozen ? 0f : s.Season * (1f + s.Rain) * (1f + s.Snowmelt);
            s.FloodStage = Dalvavo.Stage.Frozen ? 0f : (1f + s.Rain) * (1f + s.Snowmelt);
            s.FlowShare = WaterNet.Any ? WaterNet.FlowFactor(CurrentField.PointNear(at.x, at.z, Reach)) : 1f;
            // DischargeUsual is the raw flow, without the stage or the dam share.
            s.Discharge = flow * s.Stage * s.FlowShare;
            s.DischargeUsual = flow;

            // A share below 0.05 is not named as a cause, so rain of 0.04 falls through to the
            // season test.
            bool soaked = s.Rain >= HeldBy, melting = s.Snowmelt >= HeldBy;
            s.Cause = Dalvavo.Stage.Frozen ? "frozen"
                : soaked && melting ? "rain and snowmelt" : soaked ? "rain" : melting ? "snowmelt"
                : s.Season >= 1.1f ? "a high season" : s.Season <= 0.9f ? "a low season" : "as usual";

            // the river's own push and the tide's, along the current
            var explanation = new Breakdown();
            // Parts 0 to 2 are summed as the river's push and part 5 is taken as the tide's, each
            // projected on the downstream direction.
            if (CurrentField.Explain(at, explanation)
                && CurrentField.RiverNear(at.x, at.z, Reach, out Vector2 downstream, out _))
            {
                s.RiverPush = Vector2.Dot(explanation.Parts[0] + explanation.Parts[1]
                    + explanation.Parts[2], downstream);
                s.TidePush = Vector2.Dot(explanation.Parts[5], downstream);
                // Example with a river push of 0.3: a tide of -0.4 holds it back (0.4 > 0.35),
                // -0.3 balances it (0.3 > 0.25), and -0.2 is pushed out.
                if (Math.Abs(s.TidePush) >= 0.02f)
                    s.Estuary = s.TidePush > 0f ? "the ebb draws the river out"
                        : -s.TidePush > s.RiverPush + HeldBy ? "the flood tide holds the river back"
                        : -s.TidePush > s.RiverPush - HeldBy ? "the river and the flood tide in balance"
                        : "the river pushes out against the flood tide";
            }
            // Ahead leaves levelTimes empty when frozen or without a network instance, so no
            // crest, low or bank fields are filled.
            if (Dalvavo.Stage.Frozen || levelTimes.Length == 0) return s; // the level holds through the frost

            double now = cacheNow;
            float previous = s.LowStage = s.Stage;
            s.CrestStage = s.Stage;
            for (int i = 0; i < times.Length; i++)
            {
                float seasonal = seasonals[i];
                float here = seasonal * (1f + Dalvavo.Stage.Between(swells[i], climate))
                    * (1f + pulse * Dalvavo.Stage.PulseAt(times[i]));
                float minutes = (float)((times[i] - now) / 60.0);
                // A new crest resets BackMinutes, so the return is timed after the highest crest;
                // the return is the first later instant within 2% of that instant's seasonal
                // stage, once the crest has passed it by 2%.
                if (here > s.CrestStage + .001f) { s.CrestStage = here; s.CrestMinutes = minutes; s.BackMinutes = -1f; }
                else if (s.BackMinutes < 0f && here <= seasonal * 1.02f
                    && s.CrestStage > seasonal * 1.02f) s.BackMinutes = minutes;
                if (here < s.LowStage - .001f) { s.LowStage = here; s.LowMinutes = minutes; }
            }

            RiverLevels.Plan level = CurrentField.LevelPlan;
            // The banks are the ground height on a flood plain when a level plan exists, else the
            // usual level.
            float banks = s.FloodPlain && level != null ? level.Ground(at.x, at.z) : s.Usual;
            // levelStates[0] is now, so crest and low both start from the present level.
            s.LowLevel = previous = RiverLevels.RiseIn(at.x, at.z, levelStates[0]);
            s.CrestLevel = previous;
            // what the water shown here stands under the level, held by the
            // water it runs out of or into
            s.Held = RiverLevels.Presence > .5f
                && RiverLevels.ShownFor(out RiverLevels.State shown) && RiverLevels.ShownRiseAt(at.x, at.z, out float queued)
                ? Math.Max(0f, RiverLevels.RiseIn(at.x, at.z, shown) - queued) : 0f;
            // When the water here is held below the level it may not follow it, so Banks is
            // skipped.
            bool held = s.Held > HeldBy;
            if (!held) Banks(ref s, s.CrestLevel, banks, 0f);
            for (int i = 1; i < levelTimes.Length; i++)
            {
                float here = RiverLevels.RiseIn(at.x, at.z, levelStates[i]);
                // FadeMinutes is added to every future level instant, so each level is reported
                // later than its sampled time.
                float minutes = (float)((levelTimes[i] - now) / 60.0) + RiverLevels.FadeMinutes;
                if (here > s.CrestLevel + .005f) { s.CrestLevel = here; s.LevelMinutes = minutes; }
                if (here < s.LowLevel - .005f) { s.LowLevel = here; s.LowLevelMinutes = minutes; }
                if (!held) Banks(ref s, here, banks, minutes);
            }
            return s;
        }

        internal static string In(float minutes)
        {
            // Example: 30 minutes prints "in 24 in-game h (30 min)".
            return FormattableString.Invariant($"in {minutes * Reach / 75f:0} in-game h ({minutes:0} min)");
        }

        static void Banks(ref RiverState s, float level, float banks, float minutes)
        {
            // A spot with no usual level never counts as over; the 0.005 m margin keeps a level at
            // the bank from counting.
            bool over = s.Usual > 0f && level > banks + .005f;
            // Only the first crossing over the banks, and the first return within them after it,
            // are kept.
            if (over && s.OverMinutes < 0f) s.OverMinutes = minutes;
            else if (!over && s.OverMinutes >= 0f && s.InBanksMinutes < 0f) s.InBanksMinutes = minutes;
        }

        internal string Describe()
        {
            // Null for spots off any river line, which leaves the caller with nothing to show.
            if (!River || Line < 0) return null;
            string now = FormattableString.Invariant($"running x{Stage:0.00} ({Cause}: season x{Season:0.00}, rain +{Rain:0.00}, snowmelt +{Snowmelt:0.00}), carrying {Discharge:0} m³/s ({DischargeUsual:0} as usual{(Math.Abs(FlowShare - 1f) > .005f ? FormattableString.Invariant($"; {FlowShare * 100f:0}% of its water arriving past a dam") : "")}); surface falling {Slope * 100f:0.0} cm a metre");
            // The horizon prints as 4 h and 192 in-game h; a rise counts only when the crest beats
            // the stage by 0.01.
            string ahead = (CrestStage > Stage + .01f ? FormattableString.Invariant($"; ahead: fullest x{CrestStage:0.00} {In(CrestMinutes)}") : FormattableString.Invariant($"; no rise in the next {Horizon / 3600f:0} h ({Horizon / 60d * Reach / 75d:0} in-game h)"))
                + (BackMinutes >= 0f ? FormattableString.Invariant($", back to the season's own {In(BackMinutes)}") : "")
                + (LowMinutes > 0f && LowStage < Stage - .01f ? FormattableString.Invariant($", lowest x{LowStage:0.00} {In(LowMinutes)}") : "");
            // The level clause appears only when the crest level is above zero.
            string level = CrestLevel > 0f
                ? FormattableString.Invariant($"; its level (as the banks allow) up to +{CrestLevel:0.00} m{(LevelMinutes > 0f ? " " + In(LevelMinutes) : " now")}")
                    + (LowLevelMinutes > 0f ? FormattableString.Invariant($", down to +{LowLevel:0.00} m {In(LowLevelMinutes)}") : "")
                    + (Held > HeldBy ? FormattableString.Invariant($", but the water here stands {Held:0.00} m under that now, held by the water it runs out of or into, and may not rise with it (`dalvavo flood` names what holds it)") : "")
                    + (OverMinutes < 0f ? "" : (FloodPlain ? ", over this flood plain" : ", over its banks") + (OverMinutes > 0f ? " " + In(OverMinutes) : " now")
                        + (InBanksMinutes >= 0f ? FormattableString.Invariant($", {(FloodPlain ? "off it" : "back within them")} {In(InBanksMinutes)}") : FormattableString.Invariant($", still over {(FloodPlain ? "it" : "them")} in {Horizon / 3600f:0} h")))
                : "";
            string note = Estuary != null
                ? FormattableString.Invariant($"; at its mouth {Estuary} (river {RiverPush:+0.00;-0.00} m/s, tide {TidePush:+0.00;-0.00} m/s seaward)")
                : "";
            // The joining clause appears only when the trunk differs from this line.
            string down = Trunk >= 0
                ? FormattableString.Invariant($"; river {Line}'s water {(Trunk != Line ? FormattableString.Invariant($"joins river {Trunk}, which ") : "")}reaches {(Sea ? "the sea" : "a closed lake")} at ({Mouth.x:0}, {Mouth.y:0})")
                : "";
            return "river state: " + now + ahead + level + note + down;
        }
    }
}
