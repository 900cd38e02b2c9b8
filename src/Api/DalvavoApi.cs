/*
 * A static facade that answers other mods' questions about water at world positions: flow, surface
 * and tide levels, river state, dams, cofferdams and test rain. Each public query checks that the
 * game singletons exist and hands the work to the field, level and dam classes. Any exception goes
 * to Failed, which writes one status line, and the query returns a neutral "no water" value. Tide
 * angle and strength come from CurrentField while a local player exists, and otherwise from a
 * clock recomputed at most once a second. Tick runs Watch at most once a second; Watch compares
 * live state with cached fields and raises events, staying silent for Quiet seconds after the
 * world changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dalvavo.Api
{
    public static class DalvavoApi
    {
        /// <summary>
        /// A const is compiled into each caller, so a caller holds the value it was built against,
        /// while InstalledApiVersion reads the value actually loaded at run time.
        /// </summary>
        public const int ApiVersion = 1;

        /// <summary>
        /// Water density in kg/m³, used by both KineticPowerDensity and HydraulicPower.
        /// </summary>
        private const float Rho = 1000f;
        /// <summary>
        /// Search radius for river lines in OnRiver and Look, and for the first leg of Walk.
        /// </summary>
        private const float LineReach = 200f;
        /// <summary>
        /// Search radius for every Walk leg after the first, once the path is already on a line.
        /// </summary>
        private const float JoinReach = 24f;
        /// <summary>
        /// Fixed first argument to Stage.For when Swell measures the total.
        /// </summary>
        private const float MidRiver = 15f;
        /// <summary>
        /// Serves three roles: seconds of event silence after a world change, the radius for stage
        /// and flow lookups in Look, and the divisor that turns seconds into minutes in ToTurn.
        /// </summary>
        private const float Quiet = 60f;
        /// <summary>
        /// Number of consecutive ticks a new flood stage must persist before FloodChanged fires.
        /// </summary>
        private const int Settle = 20;
        /// <summary>
        /// Threshold for a rising swell rate in the flood logic, and the minimum speed before Look
        /// checks local inflows.
        /// </summary>
        private const float Level = 0.01f;
        private const float G = 9.81f;
        /// <summary>
        /// Radius for Dams.WorkAt and WhirlpoolNear, and the depth handed to FlowFlecks.Whiteness
        /// when the point has no field depth.
        /// </summary>
        private const float WorkReach = 10f;
        /// <summary>
        /// Reused by every RiverMouth call, which clears it first.
        /// </summary>
        private static readonly List<Vector3> scratch = new List<Vector3>();

        /// <summary>
        /// Latch that keeps Failed to a single status line for the whole session.
        /// </summary>
        private static bool failed;
        /// <summary>
        /// Fallback tide angle and strength, used only while no local player exists; Clock
        /// refreshes them.
        /// </summary>
        private static float clockAngle;
        private static float clockStrength = 1f;
        /// <summary>
        /// Angular rate of the tide, set by Clock from the moon interval count and day length.
        /// </summary>
        private static float omega;
        private static float nextClock;
        /// <summary>
        /// The world the clock was last computed for; when it differs, the once-a-second wait is
        /// skipped.
        /// </summary>
        private static object clockWorld;

        /// <summary>
        /// Watch state: the world last seen and the end of its quiet window, plus the last tide
        /// half, spring/neap and freeze flags used to detect changes.
        /// </summary>
        private static object world;
        private static float quietUntil;
        private static float nextTick;
        private static bool flooding;
        private static bool spring;
        private static bool neap;
        private static bool frozen;
        /// <summary>
        /// flood is the announced stage; pending and pendingFor track a candidate stage and how
        /// many consecutive ticks it has held.
        /// </summary>
        private static FloodStage flood;
        private static FloodStage pending;
        private static int pendingFor;
        /// <summary>
        /// Ring-buffer bookkeeping for swells: the number of slots filled so far and the next slot
        /// to write.
        /// </summary>
        private static int swellFilled;
        private static int swellAt;
        /// <summary>
        /// Last RiverLevels.Generation seen, so LevelsChanged fires once per new generation.
        /// </summary>
        private static int levelsSeen;
        private static bool rainOn;
        private static float rainPulse;

        /// <summary>
        /// Returns the ApiVersion of the assembly actually installed.
        /// </summary>
        public static int InstalledApiVersion
        {
            get { return ApiVersion; }
        }

        // The release this API came out of. ApiVersion is what tells versions apart.
        public static string Version
        {
            get { return "0.1.6"; }
        }

        /// <summary>
        /// True only when the network and world generator exist and CurrentField is prepared for
        /// this generator; For is evaluated first, so Ready is not read for a stale generator.
        /// </summary>
        public static bool Ready
        {
            get
            {
                try
                {
                    // Short-circuit order matters: CurrentField.For is never called with a null
                    // generator.
                    return ZNet.instance != null && WorldGenerator.instance != null
                        && CurrentField.For(WorldGenerator.instance) && CurrentField.Ready;
                }
                catch (Exception ex) { Failed(ex); return false; }
            }
        }

        /// <summary>
        /// Full sample of one point, built by Look. A failure returns a sample with only Position
        /// set.
        /// </summary>
        public static FlowSample Sample(Vector3 position)
        {
            // A timestamp is taken only while diagnostics are on; zero marks "off", so finally
            // reports timing only when there is a real start.
            long t0 = Diagnostics.On ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            try
            {
                return Look(position);
            }
            catch (Exception ex)
            {
                Failed(ex);
                return new FlowSample {Position = position};
            }
            finally
            {
                if (t0 != 0) Diagnostics.Sampled(t0);
            }
        }

        /// <summary>
        /// Outside a world, or on failure, the game's sea level stands in for the surface.
        /// </summary>
        public static float WaterLevel(Vector3 position)
        {
            try
            {
                return InWorld ? TideLevels.SurfaceAt(position) : SeaLevel;
            }
            catch (Exception ex) { Failed(ex); return SeaLevel; }
        }

        /// <summary>
        /// Horizontal velocity from Flow, which prefers the baked field and falls back to LakeWind;
        /// zero off water.
        /// </summary>
        public static Vector3 Velocity(Vector3 position)
        {
            try
            {
                Vector2 v;
                bool other;
                return InWorld && Flow(position, out v, out other) ? new Vector3(v.x, 0f, v.y) : Vector3.zero;
            }
            catch (Exception ex) { Failed(ex); return Vector3.zero; }
        }

        // density of a water column moving uniformly: P = ½ρAv³ with A = 1 m², in W/m²
        public static float KineticPowerDensity(Vector3 position)
        {
            float speed = Velocity(position).magnitude;
            // Cubic in speed: at 2 m/s this is 0.5 × 1000 × 8 = 4000 W/m², and doubling the speed
            // multiplies the result by eight.
            return 0.5f * Rho * speed * speed * speed;
        }

        /// <summary>
        /// Tide-driven height offset from TideLevels, zero while the network or environment is
        /// missing.
        /// </summary>
        public static float TideHeight(Vector3 position)
        {
            try
            {
                return Known ? TideLevels.Here(position) : 0f;
            }
            catch (Exception ex) { Failed(ex); return 0f; }
        }

        // the horizontal velocity the tide adds here
        public static Vector3 FloodStream(Vector3 position)
        {
            try
            {
                // Needs only the network and environment, not ZoneSystem, unlike the InWorld
                // queries.
                if (!Known) return Vector3.zero;
                Vector2 t = CurrentField.TideAt(position);
                return new Vector3(t.x, 0f, t.y);
            }
            catch (Exception ex) { Failed(ex); return Vector3.zero; }
        }

        // the ocean's own current, scaled by Dalvavo's OceanSpeed setting; zero where there is no sea
        public static Vector3 SeaCurrent(Vector3 position)
        {
            try
            {
                // Null when the field has no sea; the direction is scaled by the local fetch and
                // the OceanSpeed setting.
                OceanCurrents sea = Known ? CurrentField.SeaNow : null;
                if (sea == null) return Vector3.zero;
                Vector2 dir = sea.At(position.x, position.z) * (sea.Fetch(position.x, position.z)
                              * CurrentField.OceanSpeed.Value);
                return new Vector3(dir.x, 0f, dir.y);
            }
            catch (Exception ex) { Failed(ex); return Vector3.zero; }
        }

        // where the tide is in its cycle: +1 a high tide, 0 a quarter, −1 a dead low.
        // it lags per shore, so spots on one sea differ by where they stand
        public static float TidePhase(Vector3 position)
        {
            try
            {
                // Same sine as Look and Watch use, shifted by this shore's lag: with AngleNow at
                // π/2 and zero lag the result is 1.
                return Known ? Mathf.Sin(AngleNow - Lag(position)) : 0f;
            }
            catch (Exception ex) { Failed(ex); return 0f; }
        }

        public static float MinutesToTideTurn(Vector3 position)
        {
            try
            {
                // Shore lag is subtracted before ToTurn, so two points on one sea can report
                // different times to the turn.
                return Known ? ToTurn(AngleNow - Lag(position)) : 0f;
            }
            catch (Exception ex) { Failed(ex); return 0f; }
        }

        public static float TideStrength
        {
            get
            {
                // 1 is the neutral strength when there is no tide to read.
                try { return Known ? StrengthNow : 1f; }
                catch (Exception ex) { Failed(ex); return 1f; }
            }
        }

        // judged off the strength it's showing now, not where it's heading
        public static bool SpringTides
        {
            // If TideTime.Kind throws, Kind returns null, so both SpringTides and NeapTides read
            // false.
            get { return Kind(TideStrength) == "spring"; }
        }

        public static bool NeapTides
        {
            get { return Kind(TideStrength) == "neap"; }
        }

        /// <summary>
        /// The season must be frozen and the point not kept open by OpenWater.
        /// </summary>
        public static bool IsFrozen(Vector3 position)
        {
            try
            {
                return InWorld && Stage.Frozen && !OpenWater.Open(position);
            }
            catch (Exception ex) { Failed(ex); return false; }
        }

        public static float WaveShelter(Vector3 position)
        {
            try
            {
                // Both wave queries return 0 outside a world; Breakwaters defines the values.
                return InWorld ? Breakwaters.ShelterAt(position) : 0f;
            }
            catch (Exception ex) { Failed(ex); return 0f; }
        }

        public static float WaveFactor(Vector3 position)
        {
            try
            {
                return InWorld ? Breakwaters.FactorAt(position) : 0f;
            }
            catch (Exception ex) { Failed(ex); return 0f; }
        }

        public static Vector3 DownstreamDirection(Vector3 position)
        {
            try
            {
                Vector2 d;
                // Zero unless the point has depth, lies on non-open ground and has a river line
                // within LineReach.
                return InWorld && OnRiver(position, out d)
                    ? new Vector3(d.x, 0f, d.y) : Vector3.zero;
            }
            catch (Exception ex) { Failed(ex); return Vector3.zero; }
        }

        public static Vector3 UpstreamDirection(Vector3 position)
        {
            // Off a river the zero vector negates to zero, so "no direction" stays zero here too.
            return -DownstreamDirection(position);
        }

        /// <summary>
        /// Appends evenly spaced samples along the line; y is interpolated too. Returns the count
        /// appended, which is parts + 1.
        /// </summary>
        public static int SampleAlong(Vector3 from, Vector3 to, float step, List<FlowSample> into)
        {
            if (into == null) return 0;
            // The negated test also catches NaN: NaN becomes 50 m, and anything below 1 m,
            // including negatives, becomes 1 m.
            if (!(step >= 1f)) step = float.IsNaN(step) ? 50f : 1f;
            float length = new Vector2(to.x - from.x, to.z - from.z).magnitude;
            // Parts come from horizontal length only, capped at 1024. Example: 120 m at step 50
            // gives ceil(2.4) = 3 parts, so samples at 0, 40, 80 and 120 m. Zero length gives one
            // sample at from.
            int parts = length > 0f ? Mathf.Clamp(Mathf.CeilToInt(length / step), 1, 1024) : 0;
            for (int index = 0; index <= parts; index++)
                into.Add(Sample(parts == 0 ? from : Vector3.Lerp(from, to, (float)index / parts)));
            return parts + 1;
        }

        public static bool DownstreamPath(Vector3 from, int maxPoints, List<Vector3> into)
        {
            // Appends to the caller's list; start marks where this call's points begin, so a
            // failure removes only those.
            if (into == null || maxPoints <= 0) return false;
            int start = into.Count;
            try
            {
                if (!InWorld) return false;
                // Walk stops on the list's total count, so the limit is offset by the points
                // already there.
                Walk(from, start + maxPoints, into);
                // each point at the water's surface, not at the ground
                for (int i = start; i < into.Count; i++)
                    into[i] = new Vector3(into[i].x, TideLevels.SurfaceAt(into[i]), into[i].z);
            }
            catch (Exception ex) { Failed(ex); into.RemoveRange(start, into.Count - start); }
            // True only when at least one point was appended.
            return into.Count > start;
        }

        // the last point of that same walk, where the water ends
        public static Vector3? RiverMouth(Vector3 from)
        {
            // A very large cap lets the walk run until Walk's own stops end it; the last point
            // appended is the mouth.
            scratch.Clear();
            return DownstreamPath(from, 100000, scratch) ? scratch[scratch.Count - 1] : null;
        }

        /// <summary>
        /// Traces a floating object for up to seconds one-second steps, moving carry × velocity
        /// each step. Returns the number of points appended, including the start.
        /// </summary>
        public static int DriftPath(Vector3 from, float seconds, List<Vector3> into,
                                    float carry = 1f)
        {
            // The negated comparisons reject NaN as well as zero and negative values.
            if (into == null || !(seconds > 0f) || !(carry > 0f) || float.IsInfinity(carry))
                return 0;
            int start = into.Count;
            try
            {
                Vector2 v;
                bool other;
                if (!InWorld || !Flow(from, out v, out other)) return 0;
                // One step per started second, capped at 600: 2.5 seconds gives 3 steps.
                int steps = (int)Math.Min(600.0, Math.Ceiling(seconds));
                Vector3 at = from;
                into.Add(new Vector3(at.x, TideLevels.SurfaceAt(at), at.z));
                for (int index = 0; index < steps; index++)
                {
                    // a half-step midpoint
                    Vector2 mid;
                    // Midpoint (second-order) step: velocity is sampled half a step ahead along
                    // the current v, then the full step uses that midpoint velocity. Leaving water
                    // at either probe ends the path.
                    if (!Flow(new Vector3(at.x + 0.5f * carry * v.x, at.y, at.z + 0.5f * carry * v.y),
                              out mid, out other)) break;
                    Vector3 next = new Vector3(at.x + carry * mid.x, at.y, at.z + carry * mid.y);
                    // v is refreshed at the new end point, so the next step starts from there.
                    if (!Flow(next, out v, out other)) break;
                    at = next;
                    into.Add(new Vector3(at.x, TideLevels.SurfaceAt(at), at.z));
                    // Stops once a step moves under 1 cm.
                    if (carry * mid.magnitude < 0.01f) break; // brought to a standstill
                }
            }
            catch (Exception ex) { Failed(ex); into.RemoveRange(start, into.Count - start); }
            return into.Count - start;
        }

        public static RiverOutlook Outlook(Vector3 position)
        {
            try
            {
                // -1 marks ids and minute counts as unknown; the failure path returns the same
                // shape.
                if (!InWorld) return new RiverOutlook {RiverId = -1, TrunkRiverId = -1,
                    MinutesBackToUsual = -1f, MinutesToOverBanks = -1f, MinutesBackInBanks = -1f};
                RiverState row = RiverState.At(position);
                // Copies RiverState.At field by field; Width is the doubled half-width of the
                // river's kind.
                return new RiverOutlook
                {
                    River = row.River, RiverId = row.Line, Stage = row.Stage, Season = row.Season,
                    Rain = row.Rain, Snowmelt = row.Snowmelt,
                    LevelUsual = row.Usual, LevelSpring = row.Spring, LevelNow = row.Now,
                    Tide = row.Tide, Discharge = row.Discharge,
                    DischargeUsual = row.DischargeUsual, FlowShare = row.FlowShare,
                    Slope = row.Slope, FloodPlain = row.FloodPlain,
                    Cause = row.Cause, CrestStage = row.CrestStage,
                    MinutesToCrest = row.CrestMinutes, CrestLevel = row.CrestLevel,
                    MinutesToCrestLevel = row.LevelMinutes, MinutesBackToUsual = row.BackMinutes,
                    RiverPush = row.RiverPush, TidePush = row.TidePush,
                    Estuary = row.Estuary, TrunkRiverId = row.Trunk, Mouth = row.Mouth,
                    ReachesSea = row.Sea,
                    RiverAnchor = row.Anchor, TrunkAnchor = row.TrunkAnchor, Source = row.Source,
                    LowStage = row.LowStage, MinutesToLow = row.LowMinutes,
                    LowLevel = row.LowLevel, MinutesToLowLevel = row.LowLevelMinutes,
                    MinutesToOverBanks = row.OverMinutes, MinutesBackInBanks = row.InBanksMinutes,
                    Width = 2f * row.Kind.HalfWidth, Catchment = row.Kind.Catchment,
                    SnowShare = row.Kind.SnowShare, LakeShare = row.Kind.LakeShare,
                    TidalReach = row.Kind.TidalReach, FromMouth = row.Kind.FromMouth,
                    RiverType = row.Type, FloodStage = row.FloodStage
                };
            }
            catch (Exception ex)
            {
                Failed(ex);
                return new RiverOutlook {RiverId = -1, TrunkRiverId = -1, MinutesBackToUsual = -1f,
                    MinutesToOverBanks = -1f, MinutesBackInBanks = -1f};
            }
        }

        /// <summary>
        /// The last announced flood stage; only WatchFlood changes it, and it lags the raw swell by
        /// the settle period.
        /// </summary>
        public static FloodStage Flood
        {
            get { return flood; }
        }

        /// <summary>
        /// Raised from Watch through Raise, so one failing handler does not keep the others from
        /// running.
        /// </summary>
        public static event Action<TideTurnedArgs> TideTurned;
        public static event Action<SpringNeapArgs> SpringNeapChanged;
        public static event Action<FloodArgs> FloodChanged;
        public static event Action<bool> FreezeChanged;
        public static event Action<LevelsChangedArgs> LevelsChanged;

        public static TestRainArgs TestRain
        {
            get
            {
                try { float pulse; float left;
                      // Raining reports pulse and minutes left; when it is off, both fields read
                      // zero.
                      return !Dalvavo.TestRain.Raining(out pulse, out left)
                          ? new TestRainArgs {On = false, Pulse = 0f, MinutesLeft = 0f}
                          : new TestRainArgs {On = true, Pulse = pulse, MinutesLeft = left}; }
                catch (Exception ex) { Failed(ex); return new TestRainArgs {On = false, Pulse = 0f, MinutesLeft = 0f}; }
            }
        }

        /// <summary>
        /// NoInlining keeps this method a real frame, so GetCallingAssembly names the mod that
        /// called in, and that name goes into the start reason.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool StartTestRain(float pulse)
        {
            try { return Dalvavo.TestRain.Start(pulse,
                "a mod (" + System.Reflection.Assembly.GetCallingAssembly().GetName().Name
                + ", through the API)"); }
            catch (Exception ex) { Failed(ex); return false; }
        }

        /// <summary>
        /// Same no-inlining reason as StartTestRain: the stop reason must name the calling mod.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool StopTestRain()
        {
            try { return Dalvavo.TestRain.Stop("a mod (" + System.Reflection.Assembly.GetCallingAssembly()
                .GetName().Name + ", through the API)"); }
            catch (Exception ex) { Failed(ex); return false; }
        }

        public static event Action<TestRainArgs> TestRainChanged;

        public static bool Cofferdam(Vector3 position, out CofferdamArgs state)
        {
            // On failure the out value is reset to default so the caller never reads a half-filled
            // struct.
            try { return Cofferdams.At(position, out state); }
            catch (Exception ex) { Failed(ex); state = default(CofferdamArgs); return false; }
        }

        public static event Action<CofferdamArgs> CofferdamChanged;

        public static bool Dam(Vector3 position, out DamArgs dam)
        {
            try { return Dalvavo.Dams.At(position, out dam); }
            catch (Exception ex) { Failed(ex); dam = default(DamArgs); return false; }
        }

        public static int Dams(List<DamArgs> into)
        {
            // A null list returns 0 without calling Dams.All.
            try { return into != null ? Dalvavo.Dams.All(into) : 0; }
            catch (Exception ex) { Failed(ex); return 0; }
        }

        public static event Action<DamArgs> DamChanged;

        /// <summary>
        /// Surface height difference between two points; NaN unless both are in water. Example:
        /// surfaces of 34.2 and 31.0 give a head of 3.2 m.
        /// </summary>
        public static float Head(Vector3 upper, Vector3 lower)
        {
            try
            {
                if (!InWorld) return float.NaN;
                FlowSample a = Look(upper);
                FlowSample b = Look(lower);
                return a.InWater && b.InWater ? a.SurfaceHeight - b.SurfaceHeight : float.NaN;
            }
            catch (Exception ex) { Failed(ex); return float.NaN; }
        }

        // P = ρgQh, in W; a caller applies its own efficiency on top
        public static float HydraulicPower(float flow, float head)
        {
            // Example: 2 m³/s over a 3 m head gives 1000 × 9.81 × 2 × 3 = 58 860 W.
            return Rho * G * flow * head;
        }

        public static bool Work(Vector3 position, out WorkArgs work)
        {
            // Looks for work within the fixed WorkReach, regardless of the caller.
            try { return Dalvavo.Dams.WorkAt(position, WorkReach, out work); }
            catch (Exception ex) { Failed(ex); work = default(WorkArgs); return false; }
        }

        // The best drop near position: the most power between two reaches.
        public static bool BestDrop(Vector3 position, float reach, out DropArgs drop)
        {
            // drop is cleared first so every early return leaves a default value.
            drop = default(DropArgs);
            try
            {
                if (!InWorld || !(reach > 0f)) return false;
                // Starts from the best dam drop, if any; the river scan below replaces it only
                // with a higher power.
                bool any = Dalvavo.Dams.BestDrop(position, reach, ref drop);

                // Each entry is (point index, position, parent index). info maps an index to its
                // position, parent, flow and pool key.
                List<(int, Vector2, int)> seen = new List<(int, Vector2, int)>();
                CurrentField.PointsNear(position.x, position.z, reach, seen);
                Dictionary<int, (Vector2, int, float, long)> info =
                    new Dictionary<int, (Vector2, int, float, long)>();
                foreach ((int index, Vector2 at, int parent) in seen)
                {
                    float flow = 0f;
                    float rise;
                    float fall;
                    float depth;
                    int line;
                    // Flow is zero when the season is frozen or there is no river within 8 m;
                    // otherwise it is depth × stage × network factor.
                    if (!Stage.Frozen && CurrentField.RiverAt(at.x, at.y, 8f, out line, out rise,
                        out fall, out depth))
                        flow = depth * Stage.For(rise, fall) * (WaterNet.Any ? WaterNet.FlowFactor(index) : 1f);
                    info[index] = (at, parent, flow, Dalvavo.Dams.PoolKey(at.x, at.y));
                }
                foreach ((int index, Vector2 intake, int above) in seen)
                {
                    // Only points with flow can serve as an intake; the negated test also skips
                    // NaN.
                    if (!(info[index].Item3 > 0f)) continue;
                    Vector3 hi = new Vector3(intake.x, 0f, intake.y);
                    hi.y = TideLevels.SurfaceAt(hi);
                    // Follows the parent chain from the intake's parent. It stops at a negative
                    // index, at a point outside the scanned reach, or after 64 links.
                    for (int spilled = above, step = 0; spilled >= 0 && info.ContainsKey(spilled)
                        && step < 64; spilled = info[spilled].Item2, step++)
                    {
                        // only reaches sharing the intake's pool key count here
                        if (info[spilled].Item4 != info[index].Item4) continue;
                        Vector3 lo = new Vector3(info[spilled].Item1.x, 0f, info[spilled].Item1.y);
                        lo.y = TideLevels.SurfaceAt(lo);
                        // Usable flow is the smaller of the two ends. Example: an intake at 40 m
                        // carrying 3 and an outlet at 37 m carrying 2 give q = 2, h = 3 and power
                        // 58 860 W.
                        float q = Math.Min(info[index].Item3, info[spilled].Item3);
                        float h = hi.y - lo.y;
                        float power = HydraulicPower(q, h);
                        // Keeps a pair only if it beats the best so far; the negation drops NaN
                        // and non-positive flow or head.
                        if (!(q > 0f && h > 0f) || !(power > (any ? drop.Power : 0f))) continue;
                        // Kind None marks a drop found in the river scan rather than at a dam.
                        drop = new DropArgs {Kind = WorkKind.None, Intake = hi, Outlet = lo, Head = h,
                            Flow = q, Power = power};
                        any = true;
                    }
                }
                return any;
            }
            catch (Exception ex) { Failed(ex); drop = default(DropArgs); return false; }
        }

        public static bool SetGateOpening(ZNetView door, float opening)
        {
            try
            {
                // Requires a valid networked object with a Door in its children, and ward access
                // at its position.
                if (door == null || !door.IsValid() || door.GetComponentInChildren<Door>(true) == null
                    || !PrivateArea.CheckAccess(door.transform.position, 0f, false, false)) return false;
                // The ZDO write is made after ownership is claimed, when not already held.
                if (!door.IsOwner()) door.ClaimOwnership();
                // NaN and negative openings are stored as -1; all other values are clamped to 0–1.
                door.GetZDO().Set(Cofferdams.GateSetting,
                    float.IsNaN(opening) || opening < 0f ? -1f : Mathf.Clamp01(opening));
                return true;
            }
            catch (Exception ex) { Failed(ex); return false; }
        }

        /// <summary>
        /// The baked field wins unless LakeWind reports the point over its water; then LakeWind's
        /// velocity is used and other reports that.
        /// </summary>
        private static bool Flow(Vector3 p, out Vector2 v, out bool other)
        {
            other = false;
            float gap;
            if (CurrentField.TryGet(p, out v) && !LakeWind.OverSea(p, out gap)) return true;
            return other = LakeWind.TryGet(p.x, p.z, p.y, out v, out gap);
        }

        private static bool OnRiver(Vector3 p, out Vector2 down)
        {
            down = Vector2.zero;
            float depth;
            // Needs field depth, openness below 0.5 and a river line within LineReach; down is
            // filled by RiverNear.
            return CurrentField.TryGetDepth(p, out depth) && CurrentField.OpenAt(p) < 0.5f
                   && CurrentField.RiverNear(p.x, p.z, LineReach, out down, out depth);
        }

        private static bool InWorld
        {
            // InWorld needs the zone system and generator; Known needs only the network and
            // environment. Queries use whichever their sources need.
            get { return ZNet.instance != null && ZoneSystem.instance != null && WorldGenerator.instance != null; }
        }

        private static float SeaLevel
        {
            // 30 is used when the zone system is missing.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        /// <summary>
        /// Builds one FlowSample step by step; each early return leaves the remaining fields at
        /// their defaults.
        /// </summary>
        private static FlowSample Look(Vector3 p)
        {
            var s = new FlowSample {Position = p};
            if (!InWorld) return s;

            // The river ranges and discharge are filled before any early return, so even land or
            // cofferdam samples carry them.
            RiverLevels.Range(p.x, p.z, out s.RiverRiseUsual, out s.RiverRiseHigh, out s.FloodPlain);
            s.RiverStage = Math.Max(0f, CurrentField.RiverStageNear(p.x, p.z, Quiet));
            s.Discharge = CurrentField.FlowNear(p.x, p.z, Quiet) * s.RiverStage
                          * (WaterNet.Any ? WaterNet.FlowFactor(CurrentField.PointNear(p.x, p.z, Quiet)) : 1f);

            // A cofferdam that claims the point supplies the rest of the sample.
            if (Cofferdams.Sample(p, ref s)) return s;

            float depth;
            bool underWater = CurrentField.TryGetDepth(p, out depth);
            Vector2 v;
            bool baked = CurrentField.TryGet(p, out v);

            bool over = false;
            float gap = 0f;
            float seaHeight;
            // If the field has velocity but LakeWind reports a surface over the point, LakeWind
            // takes over; when it has no velocity there, speed is zero and its height becomes the
            // surface.
            if (baked && LakeWind.OverSea(p, out seaHeight))
            {
                over = true;
                baked = LakeWind.TryGet(p.x, p.z, p.y, out v, out gap);
                if (!baked) { v = Vector2.zero; gap = seaHeight; }
            }
            else if (!baked && LakeWind.TryGet(p.x, p.z, p.y, out v, out gap)) baked = over = true;

            if (!underWater && !over) return s; // land

            s.InWater = true;
            s.Velocity = new Vector3(v.x, 0f, v.y);
            s.Speed = v.magnitude;
            // The field's whirlpool eye counts only for field water.
            float eye = baked && !over ? CurrentField.EyeAt(p) : 0f;
            // Whiteness uses the point's own depth for field water and WorkReach otherwise, then
            // takes the larger of that and the eye.
            s.Whiteness = baked ? Math.Max(FlowFlecks.Whiteness(s.Speed,
                underWater && !over ? depth : WorkReach), eye) : 0f;
            if (over)
            {
                s.Depth = Math.Max(0f, gap - ZoneSystem.instance.GetGroundHeight(
                    new Vector3(p.x, gap, p.z)));
                // Depth is floored at 0.5 m for the Froude number: speed 2 at depth 0.2 gives 2 /
                // sqrt(9.81 × 0.5) ≈ 0.90.
                s.Froude = s.Speed / Mathf.Sqrt(G * Math.Max(s.Depth, 0.5f));
                s.SurfaceHeight = gap;
                s.Kind = WaterKind.Lake;
                s.Source = WaterSource.OtherWater;
                s.Confidence = 0.5f;
                return s;
            }
            float water;
            // The field's water depth is preferred; the depth from TryGetDepth is used when it has
            // none.
            s.Depth = CurrentField.WaterDepth(p, out water) ? water : depth;
            s.Froude = s.Speed / Mathf.Sqrt(G * Math.Max(s.Depth, 0.5f));
            s.Openness = CurrentField.OpenAt(p);

            // ice over fresh water only
            s.Frozen = !baked && Stage.Frozen && !OpenWater.Open(p);

            // The surface is set even when frozen; only the rise, fall, tide and flood fields are
            // skipped below.
            s.SurfaceHeight = TideLevels.SurfaceAt(p);

            if (!s.Frozen)
            {
                s.RiverRise = RiverLevels.RiseAt(p.x, p.z) + WaterNet.Up(p.x, p.z);
                Vector2 fall = RiverLevels.Wanted ? RiverLevels.FallAt(p.x, p.z) : Vector2.zero;
                s.SurfaceFall = new Vector3(fall.x, 0f, fall.y);
            }

            OceanCurrents sea = CurrentField.SeaNow;
            float lag = sea != null ? sea.Lag(p.x, p.z) : 0f;
            float phase = Mathf.Sin(AngleNow - lag);
            float range = sea != null ? sea.Range(p.x, p.z) : 0f;

            if (!s.Frozen)
            {
                s.TideHeight = TideLevels.Here(p);
                // TideRate is the time derivative of the tide height, scaled by the range setting,
                // strength, local range and northern-ice share. It stays zero while the season is
                // frozen or a tide hold is set; NaN means no hold.
                if (TideLevels.Range.Value > 0f && sea != null && !Stage.Frozen
                    && float.IsNaN(Commands.TideHold))
                    s.TideRate = TideLevels.Range.Value * StrengthNow * range*NorthIce.Share(p.x, p.z)
                                 * phase * Omega();
                if (baked)
                {
                    Vector2 ride = CurrentField.TideAt(p);
                    // Signed by phase, so its sign changes as the tide turns.
                    s.TidalStream = ride.magnitude * StrengthNow * phase;
                }
                // The height handed in is the surface above sea level, less any pool raise from
                // WaterNet at this point.
                s.FloodDepth = RiverLevels.FloodDepthAt(p.x, p.z, s.RiverRiseUsual,
                    s.SurfaceHeight - SeaLevel - WaterNet.Pool(p.x, p.z));
                s.Flooded = s.FloodDepth > 0f;
            }

            // which water it is, which decides what depth and speed mean here
            Vector2 down;
            // Reuses depth, which is not read again after this.
            bool onLine = CurrentField.RiverNear(p.x, p.z, LineReach, out down, out depth);
            bool openGround = s.Openness < 0.5f;
            bool openWater = sea == null || range >= 0.25f;
            float tidal = Math.Abs(s.TidalStream);

            // First match wins. Example: a tidal stream of 0.3 at speed 0.5 meets both 0.3 ≥ 0.2
            // and 0.3 ≥ 0.25, so the source is Tidal.
            if (!baked && !s.Frozen) { s.Source = WaterSource.None; s.Confidence = 0f; }
            else if (tidal >= 0.2f && tidal >= 0.5f * s.Speed)
            { s.Source = WaterSource.Tidal; s.Confidence = 1f; }
            else if (openGround) { s.Source = onLine ? WaterSource.RiverChannel : WaterSource.Fallback;
                s.Confidence = onLine ? 1f : 0.3f; }
            else if (sea == null) { s.Source = WaterSource.Fallback; s.Confidence = 0.3f; }
            else { s.Source = !openWater ? WaterSource.Lake : WaterSource.OpenSea;
                s.Confidence = openWater ? 1f : 0.7f; }
            // Local inflows and sinks take over when they supply at least half the speed.
            if (baked && s.Speed > Level)
            {
                Vector2 add = (Inflows.At(p.x, p.z) + Sinks.At(p.x, p.z)) * Stage.Factor;
                if (add.magnitude >= 0.5f * s.Speed) { s.Source = WaterSource.Local; s.Confidence = 0.8f; }
            }

            // Base kind: a dam pool is a lake, a river line on non-open ground is a river,
            // otherwise open sea or lake by tidal range.
            WaterKind kind = Dalvavo.Dams.InPool(p) ? WaterKind.Lake : onLine && openGround ? WaterKind.River
                : openWater ? WaterKind.OpenSea : WaterKind.Lake;
            // The first match wins, from whirlpool down to the base kind.
            if (!baked) s.Kind = kind;
            else if (eye > 0f || CurrentField.WhirlpoolNear(p, WorkReach)) s.Kind = WaterKind.Whirlpool;
            else if (s.Whiteness >= 0.25f) s.Kind = WaterKind.Rapids;
            else if (Rip(sea, p) >= 0.3f) s.Kind = WaterKind.Rip;
            else if (tidal >= 0.5f) s.Kind = WaterKind.TidalRace;
            else if (kind == WaterKind.River && Vector2.Dot(v, down) <= -0.1f
                     && (!(phase > 0f) || !(range >= 0.05f))) s.Kind = WaterKind.Eddy;
            else s.Kind = kind;
            return s;
        }

        private static float Rip(OceanCurrents sea, Vector3 p)
        {
            // Zero without a sea, with rips turned off, or without an environment manager.
            if (sea == null || CurrentField.Rips.Value <= 0f
                                     || EnvMan.instance == null) return 0f;
            Vector3 wind = EnvMan.instance.GetWindDir();
            return sea.SurfAt(p.x, p.z, new Vector2(wind.x, wind.z).normalized,
                EnvMan.instance.GetWindIntensity(), CurrentField.Clock, CurrentField.Rips.Value, 0f)
                   .magnitude;
        }

        /// <summary>
        /// Chains CurrentField.Downstream legs, each appending points and bounded by below. The
        /// walk ends when a leg fails, when its last point is not strictly lower than the previous
        /// leg's end, after 256 legs, or once the list reaches limit.
        /// </summary>
        private static void Walk(Vector3 from, int limit, List<Vector3> into)
        {
            float below = float.PositiveInfinity;
            Vector2 xy = new Vector2(from.x, from.z);
            float meaning = LineReach;
            for (int step = 0; step < 256 && into.Count < limit; step++)
            {
                if (!CurrentField.Downstream(xy.x, xy.y, meaning, below, limit, into)) return;
                Vector3 at = into[into.Count - 1];
                // The negation also ends the walk on NaN heights, so the loop cannot circle at one
                // level.
                if (!(at.y < below)) return;
                below = at.y;
                xy = new Vector2(at.x, at.z);
                meaning = JoinReach;
            }
        }

        /// <summary>
        /// Only the first failure is written; later failures stay silent while each query still
        /// returns its fallback.
        /// </summary>
        private static void Failed(Exception e)
        {
            if (failed) return;
            failed = true;
            // GetBaseException reports the innermost cause rather than a wrapper.
            Status.Write("api: a call failed (" + e.GetBaseException().Message
                         + "); answering \"no water\" instead (said once)");
        }

        private static bool Known
        {
            get { return ZNet.instance != null && EnvMan.instance != null; }
        }

        private static bool Driven
        {
            get { return Player.m_localPlayer != null; }
        }

        /// <summary>
        /// Clock runs first so omega and the fallback values are current, whichever source is
        /// chosen.
        /// </summary>
        private static float AngleNow
        {
            get
            {
                Clock();
                return Driven ? CurrentField.TideAngle : clockAngle;
            }
        }

        private static float StrengthNow
        {
            get
            {
                Clock();
                return Driven ? CurrentField.TideStrength : clockStrength;
            }
        }

        private static float Omega()
        {
            Clock();
            return omega;
        }

        /// <summary>
        /// Refreshes at most once a second per world, though a world change forces an immediate
        /// recompute.
        /// </summary>
        private static void Clock()
        {
            float now = Time.realtimeSinceStartup;
            // && binds tighter than ||, so this returns when the environment is missing, or when
            // the second has not passed and the world is unchanged.
            if (!Known || now < nextClock && clockWorld == WorldGenerator.instance) return;
            nextClock = now + 1f;
            clockWorld = WorldGenerator.instance;
            TideTime.MoonNow(out var intervals);
            // Example: 2 intervals give 4π × 0.5 / DayLength = 2π / DayLength; more intervals
            // approach 4π / DayLength.
            omega = (float)(4.0 * Math.PI * (1d - 1d / Math.Max(2d, intervals)) / TideTime.DayLength);
            // With a local player, only omega is needed here; the angle and strength come from
            // CurrentField.
            if (Driven) return;
            double days = TideTime.Days;
            // Held values from Commands override the computed ones; NaN means no hold.
            clockAngle = !float.IsNaN(Commands.TideHold) ? Commands.TideHold : TideTime.Angle(days);
            clockStrength = !float.IsNaN(Commands.StrengthHold) ? Commands.StrengthHold : TideTime.Strength(days);
        }

        private static float Lag(Vector3 p)
        {
            OceanCurrents sea = CurrentField.SeaNow;
            return sea != null ? sea.Lag(p.x, p.z) : 0f;
        }

        private static float ToTurn(float angle)
        {
            float omega = Omega();
            // Wraps the angle into [0, 2π) so Floor also handles negative angles after the lag is
            // subtracted.
            angle -= (float)(2.0 * Math.PI) * Mathf.Floor(angle / (float)(2.0 * Math.PI));
            // Turns fall where the sine crosses zero, at multiples of π. Example: 2.5π wraps to
            // 0.5π, leaving 0.5π; at omega 0.001 that is 1570.8 / 60 ≈ 26.2. A zero omega yields
            // 0.
            return omega > 0f ? ((float)Math.PI - angle % (float)Math.PI) / omega / Quiet : 0f;
        }

        private static string Kind(float strength)
        {
            try { return TideTime.Kind(strength); }
            catch (Exception ex) { Failed(ex); return null; }
        }

        /// <summary>
        /// Throttles Watch to once a second of the given clock; exceptions go to Failed so the
        /// caller's loop keeps running.
        /// </summary>
        internal static void Tick(float now)
        {
            if (now < nextTick) return;
            nextTick = now + 1f;
            try { Watch(now); }
            catch (Exception ex) { Failed(ex); }
        }

        internal static string Describe()
        {
            return "Dalvavo API " + ApiVersion + ", Dalvavo " + Version + ", field " + CurrentField.Baked;
        }

        /// <summary>
        /// Ring buffer of per-tick swell values; at one tick a second, the rate compares against
        /// about a minute ago.
        /// </summary>
        private static readonly float[] swells = new float[60];

        /// <summary>
        /// -1 until a test rain window has been seen.
        /// </summary>
        private static long rainFrom = -1L;
        private static long rainTo = -1L;

        /// <summary>
        /// Compares live state with the cached fields and raises one event per change. During the
        /// quiet window the caches still update, so loading a world does not trigger a burst of
        /// events.
        /// </summary>
        private static void Watch(float now)
        {
            WorldGenerator world = Known ? WorldGenerator.instance : null;
            // A new or vanished world restarts the quiet window and the flood history, starting
            // again from Normal.
            if (world != DalvavoApi.world)
            {
                DalvavoApi.world = world;
                quietUntil = now + Quiet;
                pendingFor = swellAt = swellFilled = 0;
                flood = pending = FloodStage.Normal;
            }
            if (world == null) return;
            bool quiet = now < quietUntil;

            float angle = AngleNow;
            float strength = StrengthNow;
            bool high = Mathf.Sin(angle) > 0f;
            string kind = TideTime.Kind(strength);
            bool springTides = kind == "spring";
            bool neapTides = kind == "neap";

            // Fires once at each zero crossing of sin(angle). MinutesToNextTurn uses ToTurn with
            // no shore lag.
            if (high != flooding)
            {
                flooding = high;
                if (!quiet) Raise(TideTurned, new TideTurnedArgs
                {
                    HighWater = !high, Strength = strength,
                    Spring = springTides, Neap = neapTides, MinutesToNextTurn = ToTurn(angle)
                }, "TideTurned");
            }
            if (springTides != spring || neapTides != neap)
            {
                spring = springTides;
                neap = neapTides;
                if (!quiet) Raise(SpringNeapChanged,
                    new SpringNeapArgs {Strength = strength, Spring = springTides, Neap = neapTides},
                    "SpringNeapChanged");
            }
            if (Stage.Frozen != frozen)
            {
                frozen = Stage.Frozen;
                if (!quiet) Raise(FreezeChanged, frozen, "FreezeChanged");
            }
            if (RiverLevels.Generation != levelsSeen)
            {
                levelsSeen = RiverLevels.Generation;
                if (!quiet) Raise(LevelsChanged, new LevelsChangedArgs {Raised = RiverLevels.Presence > 0f},
                    "LevelsChanged");
            }
            TestRainArgs appTestRain = TestRain;
            // While rain is on, a new window or pulse also counts as a change.
            if (appTestRain.On != rainOn || (appTestRain.On && (
                Dalvavo.TestRain.From != rainFrom || Dalvavo.TestRain.To != rainTo || appTestRain.Pulse != rainPulse)))
            {
                rainOn = appTestRain.On;
                rainFrom = Dalvavo.TestRain.From;
                rainTo = Dalvavo.TestRain.To;
                rainPulse = appTestRain.Pulse;
                if (!quiet) Raise(TestRainChanged, appTestRain, "TestRainChanged");
            }
            // Queues are drained even when quiet, so changes made during the quiet window are
            // dropped rather than delivered later.
            while (Cofferdams.Changes.Count > 0)
            {
                CofferdamArgs args = Cofferdams.Changes.Dequeue();
                if (!quiet) Raise(CofferdamChanged, args, "CofferdamChanged");
            }
            while (Dalvavo.Dams.Changes.Count > 0)
            {
                DamArgs args = Dalvavo.Dams.Changes.Dequeue();
                if (!quiet) Raise(DamChanged, args, "DamChanged");
            }
            WatchFlood(quiet);
        }

        private static void WatchFlood(bool quiet)
        {
            float swell, creeks, great, melt;
            swell = Swell(out creeks, out great, out melt);
            // A rate exists only once all 60 slots are full; before that the slot at swellAt holds
            // the oldest value. Example: oldest 0.30, now 0.45 gives a rate of 0.15.
            float rate = swellFilled >= swells.Length ? swell - swells[swellAt] : 0f;
            swells[swellAt] = swell;
            swellAt = (swellAt + 1) % swells.Length;
            swellFilled = Math.Min(swellFilled + 1, swells.Length);

            if (quiet)
            {
                // While quiet, the stage is set directly with no settle period and no event, so
                // the first event after the quiet window compares against a sensible stage.
                flood = Stage.Frozen || swell < 0.05f ? FloodStage.Normal
                    : rate > Level ? FloodStage.Rising : rate < -0.01f ? FloodStage.Falling
                    : swell >= 0.1f ? FloodStage.Peak : FloodStage.Normal;
                return;
            }
            FloodStage next = Next(flood, swell, rate);
            // The candidate count resets when the computed stage matches the announced one.
            if (next == flood) {pendingFor = 0;
                return;
            }

            // A different candidate restarts the count, so only Settle consecutive identical
            // results (about 20 s) change the stage.
            if (next != pending) { pending = next; pendingFor = 0; }
            if (++pendingFor < Settle) return;
            FloodArgs changed = new FloodArgs {Stage = next, Previous = flood, Swell = swell,
                Creeks = creeks, GreatRivers = great, Snowmelt = melt};
            flood = next;
            pendingFor = 0;
            Raise(FloodChanged, changed, "FloodChanged");
        }

        private static FloodStage Next(FloodStage from, float swell, float rate)
        {
            // Normal is reached only through this early return: no branch below yields it except
            // from Normal itself.
            if (Stage.Frozen || swell < 0.05f) return FloodStage.Normal;

            switch (from)
            {
                case FloodStage.Normal:
                    // Leaving Normal needs a swell of at least 0.1 and a rising rate; from Peak or
                    // Falling, a rate above 0.02 returns to Rising, which keeps small wobbles from
                    // toggling the stage.
                    return swell >= 0.1f && rate > Level ? FloodStage.Rising : FloodStage.Normal;
                case FloodStage.Rising:
                    return rate > Level ? FloodStage.Rising
                        : rate < -0.01f ? FloodStage.Falling : FloodStage.Peak;
                case FloodStage.Peak:
                    return rate > 0.02f ? FloodStage.Rising : rate < -0.01f ? FloodStage.Falling : FloodStage.Peak;
                default: // falling
                        return rate > 0.02f ? FloodStage.Rising : FloodStage.Falling;
            }
        }

        private static float Swell(out float creeks, out float greatRivers, out float melt)
        {
            creeks = greatRivers = melt = 0f;

            // Divides out the current stage factor. Frozen, zero or NaN closeness returns 0 with
            // every output still zero.
            float closeness = Stage.Factor / (1f + Stage.Swell);
            if (Stage.Frozen || !(closeness > 0.0001f)) return 0f;
            float total = Stage.For(MidRiver, 0f);
            creeks = Stage.Swell;
            greatRivers = Stage.For(90f, 0f) / closeness - 1f;
            melt = total > 1e-6f ? Stage.For(MidRiver, 1f) / total - 1f : 0f;
            // Since total × (1 + melt) equals Stage.For(MidRiver, 1), this is that value over
            // closeness, minus 1. Example: closeness 1 and a value of 1.3 give 0.3.
            return total / closeness * (1f + melt) - 1f;
        }

        /// <summary>
        /// Calls each handler on its own so one throwing handler does not block the rest; unlike
        /// Failed, every handler failure is written.
        /// </summary>
        private static void Raise<T>(Action<T> handlers, T args, string name)
        {
            if (handlers == null) return;
            foreach (Action<T> handler in handlers.GetInvocationList())
            {
                try { handler(args); }
                catch (Exception ex)
                {
                    Status.Write("api: a " + name + " handler failed (" + ex.GetBaseException().Message + ")");
                }
            }
        }
    }
}
