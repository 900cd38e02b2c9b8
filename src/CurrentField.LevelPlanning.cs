/*
 * Works out how high river water may stand in each 64 m zone of the live current field, and
 * answers where the current runs and how fast. WantLevels reads the level settings on the caller's
 * thread and runs PlanLevels on a worker, storing the result in the field's Levels; LevelsFor
 * waits for that result, or builds a separate field under a lock and caches it per world and
 * settings key. WatchTerrain records edited zone heights and queues them as dirty, and Rebuild
 * turns those dirty zones into rebuilt 256 m windows. The TryGet family checks cofferdams first,
 * then Look, then falls back to Spread and Yielded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class CurrentField
    {
        internal static bool LevelsPending
        {
            get
            {
                CurrentField.Field f = CurrentField.Live;
                if (f == null || !RiverLevels.Enabled.Value) return false;
                // Pending while the live field isn't ready, or while its levels don't match the
                // current settings, unless the last plan failed with exactly these settings; a
                // failed combination stops counting as pending so waiters don't hang on it.
                return !f.Ready || (!RiverLevels.MadeFor(f.Levels) && f.LevelsFailed != CurrentField.LevelsKey);
            }
        }

        internal static void WantLevels()
        {
            CurrentField.Field f = CurrentField.Live;
            if (f == null || !f.Ready || f.Points == null || CurrentField.planning || !RiverLevels.Wanted) return;
            // The five settings are read here, before the worker starts, so the plan is built from
            // one set of values even if a setting changes while it runs.
            float scale = RiverLevels.ScaleNow, flooding = RiverLevels.FloodingNow, spring = RiverLevels.SpringFloodingNow, floodRoom = RiverLevels.FloodRoomNow, floodPonds = RiverLevels.FloodPondsNow;
            string key = CurrentField.LevelsKey;
            // Nothing to do when the stored plan already fits these settings, or when planning
            // with this exact key already threw; a changed setting gives a new key and allows a
            // retry.
            if (RiverLevels.MadeFor(f.Levels) || (f.LevelsFailed == key)) return;

            // The flag is raised before the task is queued so a second call can't start a parallel
            // plan; the finally clause clears it whether planning succeeds or throws.
            CurrentField.planning = true;
            Task.Run(() =>
            {
                try { f.Levels = CurrentField.PlanLevels(f, scale, flooding, spring, floodRoom, floodPonds); }
                catch (Exception e)
                {
                    // Recording the key stops WantLevels and LevelsPending from retrying the same
                    // settings. The levels are left as they were, so they stay null and the water
                    // keeps to the sea's level.
                    f.LevelsFailed = key;
                    Status.Write("river levels: couldn't be worked out (" + e.GetBaseException().Message + "); the water stays at the sea's level");
                }
                finally { CurrentField.planning = false; }
            });
        }

        private static string LevelsKey
        {
            // Joins the five settings with "|", e.g. scale 1, flooding 0.5, spring 0.2, room 0,
            // ponds 0 gives "1|0.5|0.2|0|0"; two plans are interchangeable only when their keys
            // match.
            get { return RiverLevels.ScaleNow + "|" + RiverLevels.FloodingNow + "|" + RiverLevels.SpringFloodingNow + "|" + RiverLevels.FloodRoomNow + "|" + RiverLevels.FloodPondsNow; }
        }

        /// <summary>
        /// Returns a level plan for a given world: the live field's own plan if that field belongs
        /// to this world, otherwise one built here and cached. Returns null when river levels are
        /// disabled.
        /// </summary>
        internal static RiverLevels.Plan LevelsFor(WorldGenerator wg, Channel[] rivers, float oceanLevel)
        {
            if (!RiverLevels.Enabled.Value) return null;

            CurrentField.Field field = CurrentField.Live;
            if ((field != null) && (field.World == wg))
            {
                // The running field for this world: wait for its levels, for as long as it stays the live one.
                int waited = 0;
                // Polls once a second for at most 600 tries, and only while this field stays the
                // live one; replacing the live field ends the wait and falls through to the server
                // path below.
                while (CurrentField.Live == field && waited < 600)
                {
                    if (field.Ready && field.Levels != null) return field.Levels;
                    if (field.Ready && !CurrentField.planning)
                    {
                        // Nothing is being planned: start it, or stop waiting if it can't start.
                        CurrentField.WantLevels();
                        // When WantLevels started nothing (its failure key matches, or points are
                        // missing) and no levels exist, waiting longer can't help, so the loop
                        // stops.
                        if (!CurrentField.planning && field.Levels == null) break;
                    }
                    Thread.Sleep(1000);
                    waited++;
                }
            }

            string key = CurrentField.LevelsKey;
            // The lock makes concurrent callers build at most one server field at a time; the
            // second caller finds the first one's result in the cache.
            lock (CurrentField.serverLevelsLock)
            {
                // A cache hit needs the very same world object and an unchanged settings key.
                if (object.ReferenceEquals(CurrentField.serverLevelsFor, wg) && CurrentField.serverLevelsKey == key
                    && CurrentField.serverLevels != null) return CurrentField.serverLevels;
                CurrentField.Field built = new CurrentField.Field { Ocean = oceanLevel, Generated = wg.GetHeight, World = wg, Extent = WorldExtent.Of(wg), Settings = CurrentField.Settings(), Seed = wg.GetSeed() };
                Status.Write("river levels for the server: " + BuildPoints(built, rivers));
                // Ready is set only after BuildPoints has filled the field's points, and before
                // PlanLevels reads them.
                built.Ready = true;
                CurrentField.serverLevels = CurrentField.PlanLevels(built, RiverLevels.ScaleNow, RiverLevels.FloodingNow, RiverLevels.SpringFloodingNow, RiverLevels.FloodRoomNow, RiverLevels.FloodPondsNow);
                // World, key, plan and field are stored together, so the check above only hits
                // when all of them come from the same build.
                CurrentField.serverLevelsFor = wg;
                CurrentField.serverLevelsKey = key;
                CurrentField.serverField = built;
                return CurrentField.serverLevels;
            }
        }

        /// <summary>
        /// Builds the plan in three passes. First it gathers the 64 m zones touched by wet river
        /// points and gives each a cap per season in parallel. Then it copies out the zones the
        /// plan keeps, along with per-point arrays. Last it lists the crossings between points. The
        /// token, when given, cancels the parallel pass.
        /// </summary>
        private static RiverLevels.Plan PlanLevels(CurrentField.Field f, float scale, float flooding, float springFlooding, float floodRoom, float floodPonds, CancellationToken cancel = default(CancellationToken))
        {
            ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = CurrentField.Half.MaxDegreeOfParallelism, CancellationToken = cancel };
            Stopwatch timer = Stopwatch.StartNew();
            CurrentField.Point[] points = f.Points;
            Dictionary<long, List<int>> grid = f.Grid;
            int n = points.Length;

            // The zones covering the river itself, out to its half width.
            HashSet<long> within = new HashSet<long>();
            for (int i = 0; i < n; i++)
            {
                if (points[i].Dry) continue;
                // Each wet point marks every zone its half width reaches, and never less than 4 m.
                // Zone zx covers x from zx·64−32 to zx·64+32. For X = 100 and reach 10,
                // floor(122/64) = 1 and floor(142/64) = 2, so zones 1 and 2 both count.
                float reach = Mathf.Max(points[i].HalfWidth, 4f);
                for (int zx = (int)Math.Floor((points[i].X - reach + 32f) / 64f); zx <= (int)Math.Floor((points[i].X + reach + 32f) / 64f); zx++)
                    for (int zz = (int)Math.Floor((points[i].Z - reach + 32f) / 64f); zz <= (int)Math.Floor((points[i].Z + reach + 32f) / 64f); zz++)
                        within.Add(Key(zx, zz));
            }

            // Sorting the keys makes zone order, and so every plan array, the same from run to
            // run.
            long[] zones = within.OrderBy(k => k).ToArray();
            float[] cap = new float[zones.Length], capSpring = new float[zones.Length];
            float[] capFlood = floodRoom > 0 ? new float[zones.Length] : null;
            float[] meltZone = new float[zones.Length];
            float[] top = new float[zones.Length], zoneSize = new float[zones.Length];
            bool[] keep = new bool[zones.Length];
            bool[] lakeZone = new bool[zones.Length];
            // Shared by all zones' Cap calls; becomes Obstacles.PondFlow once any zone sees a lake
            // point at least 32 m half wide.
            float most = 2.25f;
            int underIce = 0;

            Parallel.For(0, zones.Length, options, i =>
            {
                long k = zones[i];
                // Splits the key back into its upper 32 bits (x) and lower 32 bits (z), the same
                // packing used for the grid keys.
                int zx = (int)(k >> 32), zz = (int)(uint)k;
                float x0 = zx * 64f - 32f, z0 = zz * 64f - 32f;
                float seaFlow = 0f, peak = 0f, span = 0f, size = 0f, z = 0f;
                bool wet = false, stillWater = false, meltFound = false;
                float melt = 0f;
                bool full = false, wide = false;
                for (int zs = zz - 1; zs <= zz + 1; zs++)
                    for (int zt = zx - 1; zt <= zx + 1; zt++)
                    {
                        List<int> cell;
                        if (!grid.TryGetValue(Key(zt, zs), out cell)) continue;
                        foreach (int p in cell)
                        {
                            // Of the points within 32 m of (x0, z0) on both axes, the one with the
                            // most flow sets seaFlow. Its peak data is taken only when its Peak
                            // beats the one held so far. Melt comes from the first point that
                            // raises seaFlow.
                            if (Mathf.Abs(points[p].X - x0) <= 32f && Mathf.Abs(points[p].Z - z0) <= 32f && points[p].Flow > seaFlow)
                            {
                                seaFlow = points[p].Flow;
                                if (!meltFound) { melt = points[p].SillStep; meltFound = true; }
                                if (points[p].Peak > peak)
                                {
                                    peak = points[p].Peak;
                                    span = points[p].PeakSpan;
                                    size = points[p].HalfWidth / 2f * RiverLevels.Depth;
                                }
                            }

                            // Only wet points lying within 8 m of neighbour cell (zt, zs) count,
                            // measured with the same 32 m shift as the zone index. The first sets
                            // stillWater from Fed, and z becomes the highest Rise × scale among
                            // them.
                            if (!points[p].Dry && (Math.Abs(points[p].X + 32f - (zt + 0.5) * 64f) <= 32f + 8f && Math.Abs(points[p].Z + 32f - (zs + 0.5) * 64f) <= 32f + 8f))
                            {
                                if (!full)
                                {
                                    full = true;
                                    stillWater = points[p].Fed;
                                    z = points[p].Rise * scale;
                                }
                                else z = Mathf.Max(z, points[p].Rise * scale);
                                wet = true;
                                if (points[p].Lake && points[p].HalfWidth >= 32f) wide = true;
                            }
                        }
                    }
                if (wide) most = Obstacles.PondFlow;
                if (wet) { top[i] = z; zoneSize[i] = size; meltZone[i] = melt; }
                // The flood cap is worked out before the early returns, so skipped zones still
                // carry it; a still-water zone overwrites it with 1 just after.
                if (capFlood != null) capFlood[i] = RiverLevels.CapUnder(f.Ground(x0 + 2, z0 + 2), z, scale, floodRoom);
                // Fed (still) water takes cap 1 in every season, is marked a lake zone, and stays
                // in the plan.
                if (stillWater) { cap[i] = 1f; capSpring[i] = 1f; if (capFlood != null) capFlood[i] = 1f; lakeZone[i] = true; return; }
                // A zone with no wet point, or one where the higher of z and seaFlow and also the
                // peak are both under twice Depth, gets caps of 0. It drops out of the plan unless
                // flood room is on, and then it stays with only its flood cap.
                if (!wet || (Math.Max(z, seaFlow) < RiverLevels.Depth * 2f && peak < RiverLevels.Depth * 2f)) { keep[i] = capFlood == null; cap[i] = 0f; capSpring[i] = 0f; return; }
                float give = Mathf.Max(RiverLevels.Give(z, cap[i]), RiverLevels.Give(z, capSpring[i]), capFlood != null ? RiverLevels.Give(z, capFlood[i]) : 0f);
                // The sill is how far the level z stands above the spring rise for this peak,
                // clamped at 0; peaks under twice Depth give no sill.
                float sill = peak < RiverLevels.Depth * 2f ? 0f : Mathf.Max(0f, z - RiverLevels.SpringRise(peak, span, Mathf.Abs(f.Ocean - RiverLevels.OceanRise), scale, flooding));
                bool under = Elevated(f.Ground(x0 + 2, z0 + 2), f.Ocean + RiverLevels.OceanRise);
                if (under) underIce++;
                // Under the Riverheim definition, a zone is capped when its drift share beats
                // CurrentField.DriftShare. Otherwise it is capped when the largest Give over the
                // three seasons' caps exceeds Depth.
                if (WaterNet.DefinitionNow == WaterNet.Lengths.Riverheim ? WaterNet.DriftShare(0f, RiverLevels.SillAt(peak, span, scale, flooding), peak + seaFlow, 64f) > CurrentField.DriftShare : give > RiverLevels.Depth)
                {
                    // Zones flagged by Elevated at the raised sea level take cap 1 in every season
                    // and skip the bank calculation.
                    if (under) { cap[i] = 1f; capSpring[i] = 1f; if (capFlood != null) capFlood[i] = 1f; }
                    else
                    {
                        cap[i] = RiverLevels.Cap(f.Ground(x0 + 2, z0 + 2), z, scale, sill, peak, span, most);
                        capSpring[i] = RiverLevels.Cap(f.Ground(x0 + 2, z0 + 2), z, scale, sill, peak, span, most, springFlooding);
                        if (capFlood != null) capFlood[i] = RiverLevels.Cap(f.Ground(x0 + 2, z0 + 2), z, scale, sill, peak, span, most, floodRoom, springFlooding, true);
                    }
                    keep[i] = false;
                }
                else { keep[i] = capFlood == null; cap[i] = 0f; capSpring[i] = 0f; if (capFlood != null && capFlood[i] > 1f) keep[i] = false; }
            });

            RiverLevels.Plan plan = new RiverLevels.Plan
            {
                Scale = scale, Flooding = flooding, SpringFlooding = springFlooding, FloodRoom = floodRoom, FloodPonds = floodRoom > 0 ? floodPonds : 0f,
                Rise = (x, z) =>
                {
                    // The nearest resolved point's surface.
                    float v = RiverLevels.SurfaceAt(f, x, z, CurrentField.NearReach);
                    return v > 0 ? v : 0f;
                },
                Ground = f.Ground
            };
            // The highest scaled rise over all wet points; DefaultIfEmpty makes it 0 when there
            // are none.
            plan.MostRise = points.Where(p => !p.Dry).Select(p => p.Rise * scale).DefaultIfEmpty(0).Max();
            // keep marks zones to leave out, so the plan is made of the indices where keep is
            // false, in sorted-key order.
            int[] keeping = Enumerable.Range(0, zones.Length).Where(i => !keep[i]).ToArray();
            plan.Zones = keeping.Select(i => zones[i]).ToArray();
            plan.Cap = keeping.Select(i => cap[i]).ToArray();
            plan.CapSpring = keeping.Select(i => capSpring[i]).ToArray();
            plan.CapFlood = capFlood != null ? keeping.Select(i => capFlood[i]).ToArray() : null;
            plan.Melt = keeping.Select(i => meltZone[i]).ToArray();
            plan.Top = keeping.Select(i => top[i]).ToArray();
            plan.ZoneSize = keeping.Select(i => zoneSize[i]).ToArray();
            plan.ZoneBand = new byte[plan.ZoneSize.Length];
            plan.ZoneBlend = new float[plan.ZoneSize.Length];
            for (int i = 0; i < plan.ZoneSize.Length; i++)
            {
                int band; float blend;
                // Stage.Band turns each kept zone's size into a band and a blend weight, stored in
                // parallel arrays indexed like Zones.
                Stage.Band(plan.ZoneSize[i], out band, out blend);
                plan.ZoneBand[i] = (byte)band; plan.ZoneBlend[i] = blend;
            }
            // Index maps a zone key to its slot in the plan arrays, so a lookup goes from position
            // to key to slot.
            for (int i = 0; i < plan.Zones.Length; i++) plan.Index[plan.Zones[i]] = i;
            // Owner lookup is the nearest wet point within NearReach; Item2 of Nearest's result is
            // the point index.
            plan.OwnerAt = (x, z) => CurrentField.Nearest(f, x, z, CurrentField.NearReach, k => !points[k].Dry, false).Item2;
            plan.Below = f.Below ?? new int[0];
            plan.Order = f.Order ?? new int[0];
            plan.Delta = new double[n];
            plan.PointRise = new float[n];
            plan.PointBand = new byte[n];
            plan.PointBlend = new float[n];
            plan.PointMelt = new float[n];
            plan.PointWet = new bool[n];
            plan.PointRiver = new int[n];
            for (int i = 0; i < n; i++)
            {
                // The below chain is used only when it has one entry per point; otherwise every
                // point acts as if it had nothing below.
                int below = plan.Below.Length == n ? plan.Below[i] : -1;
                // Delta is the drop in Rise to the point below, or the point's whole Rise when
                // there is none. For example, 1.2 over 0.9 gives 0.3.
                plan.Delta[i] = points[i].Rise - (below >= 0 ? points[below].Rise : 0d);
                plan.PointRise[i] = Mathf.Max(0f, points[i].Rise) * scale;
                int band; float blend;
                Stage.Band(points[i].Scale, out band, out blend);
                plan.PointBand[i] = (byte)band; plan.PointBlend[i] = blend;
                plan.PointMelt[i] = f.Melt != null && points[i].River < f.Melt.Length ? f.Melt[points[i].River] : 0f;
                plan.PointWet[i] = !points[i].Dry;
                plan.PointRiver[i] = points[i].River;
            }
            // The crossings: every step to the next point, and every tributary's join.
            SortedDictionary<(int, int), float> crossings = new SortedDictionary<(int, int), float>();
            Dictionary<(int, int), int> crossAt = new Dictionary<(int, int), int>();
            Dictionary<(int, int), bool> crossJoin = new Dictionary<(int, int), bool>();
            void add(int i, int below)
            {
                if (below < 0) return;
                // The crossing width is half the wider end's half width times Depth, e.g. half
                // widths 10 and 6 give 5 × Depth. A repeated pair keeps whichever width is larger.
                float across = Mathf.Max(points[i].HalfWidth, points[below].HalfWidth) / 2f * RiverLevels.Depth;
                (int, int) k = (i, below);
                if (crossings.TryGetValue(k, out float had) && had >= across) return;
                // A crossing counts as a join when its lower point isn't the upper point's own
                // Next, which is the case only for the tributary pass below.
                crossings[k] = across; crossAt[k] = i; crossJoin[k] = below != points[i].Next;
            }
            for (int i = 0; i < n; i++) add(i, points[i].Next);
            // Each tributary with at least one point and a join target adds a crossing from its
            // first point to the point it joins.
            if (f.Joins != null) for (int t = 0; t < f.Joins.Length; t++) if (f.Joins[t] >= 0 && f.Count[t] > 0) add(f.First[t], f.Joins[t]);
            plan.Up = crossings.Keys.Select(c => c.Item1).ToArray();
            plan.Down = crossings.Keys.Select(c => c.Item2).ToArray();
            plan.Across = crossings.Values.ToArray();
            plan.AcrossPoint = crossings.Keys.Select(c => crossAt[c]).ToArray();
            plan.AcrossJoin = crossings.Keys.Select(c => crossJoin[c]).ToArray();
            int rivers = f.First != null ? f.First.Length : 0;
            plan.RiverInto = new int[rivers];
            // Gives each river the point below its first point, or -1 when the river is empty or
            // the below chain isn't sized to the points.
            for (int r = 0; r < rivers; r++) plan.RiverInto[r] = f.Count[r] > 0 && plan.Below.Length == n ? plan.Below[f.First[r]] : -1;
            // Sorted ascending so the last entry is the highest level reported in the summary.
            float[] levels = plan.Top.OrderBy(v => v).ToArray();
            // A cap under 1 means the banks hold the zone lower than its river wants.
            int lowered = plan.Cap.Count(c => c < 1);
            plan.Summary = "river levels: " + plan.Zones.Length + " zones of river water (" + keeping.Count(i => lakeZone[i]) + " of a lake's) where the river wants 5 cm or more in spring; "
                + "in an ordinary season their banks let it stand 5 cm or more in " + levels.Count(v => v >= 0.05f) + ", 25 cm or more in " + levels.Count(v => v >= LeePointShare) + ", the highest " + (levels.Length > 0 ? levels[levels.Length - 1] : 0f).ToString("0.00") + " m (before the slopes between them and below held-down zones); "
                + lowered + " held lower by their banks; "
                + Enumerable.Range(0, plan.Zones.Length).Count(i => plan.CapSpring[i] < plan.Cap[i] - 0.005f) + " let stand higher in spring (SpringFlooding); "
                + (plan.CapFlood != null ? Enumerable.Range(0, plan.Zones.Length).Count(i => plan.CapFlood[i] > plan.CapSpring[i] + 0.005f) + " higher again in a flood and " + plan.CapFlood.Count(c => c < 1) + " still held under 1 then (FloodRoom " + floodRoom + ", FloodPonds " + floodPonds + " m²); " : "")
                + (underIce > 0 ? underIce + " left at the sea's level under the Deep North's ice; " : "")
                + plan.Up.Length + " crossings "
                + "(RiverLevelScale " + scale + ", RiverFlooding " + flooding + ", SpringFlooding " + springFlooding + "; " + timer.ElapsedMilliseconds + " ms)";
            Status.Write(plan.Summary);
            return plan;
        }

        // Fill the dry strips between two wet points at their endpoints' values, proportional to
        // distance; a strip with only one wet end takes that end's values.
        private static void FillDry(CurrentField.Point[] points, float[] area, int from, int count)
        {
            // Walks the range from..from+count-1, with prev holding the last wet point seen. Each
            // dry run is handled once, and then i jumps past it.
            int to = from + count;
            int prev = -1;
            for (int i = from; i < to; i++)
            {
                if (!points[i].Dry) { prev = i; continue; }
                int j = i + 1; while (j < to && points[j].Dry) j++; // the strip i..j-1
                int next = j >= to ? -1 : j;
                for (int k = i; k < j; k++)
                {
                    if (prev >= 0 && next >= 0)
                    {
                        // Interpolation follows distance along the river. With wet ends at Along 0
                        // and 30, a dry point at Along 10 gets t = 1/3 of the way between their
                        // values.
                        float t = Mathf.InverseLerp(points[prev].Along, points[next].Along, points[k].Along);
                        points[k].HalfWidth = Mathf.Lerp(points[prev].HalfWidth, points[next].HalfWidth, t);
                        points[k].MeanDepth = Mathf.Lerp(points[prev].MeanDepth, points[next].MeanDepth, t);
                        area[k] = Mathf.Lerp(area[prev], area[next], t);
                    }
                    else if (prev >= 0 || next >= 0)
                    {
                        // A run open at one end copies that end's values. When the whole range is
                        // dry, no point is changed.
                        int w = prev >= 0 ? prev : next;
                        points[k].HalfWidth = points[w].HalfWidth;
                        points[k].MeanDepth = points[w].MeanDepth;
                        area[k] = area[w];
                    }
                }
                i = j - 1;
            }
        }

        // The junction, walked: the way over water from this river's mouth, and for every other
        // river the point of it nearest by that way plus its own distance along.
        private static Dictionary<int, (float, int)> HandOffs(CurrentField.Field f, CurrentField.Point[] points, Dictionary<long, List<int>> grid, int r, int mouthIndex)
        {
            // A 101 × 101 lattice of 12 m steps centred on the mouth, so it reaches 600 m each
            // way; margin is the centre index, 50.
            const int radius = 50;
            int size = radius * 2 + 1;
            int margin = size / 2;
            CurrentField.Point mouth = points[mouthIndex];
            float ox = mouth.X - margin * 12f;
            float oz = mouth.Z - margin * 12f;
            // Water is looked up lazily: 0 means not yet sampled, 1 means ground lies more than 30
            // cm below the sea, and -1 means it doesn't.
            sbyte[] state = new sbyte[size * size];
            bool Water(int col, int row)
            {
                int j = row * size + col;
                if (state[j] == 0) state[j] = (sbyte)(f.Ground(ox + col * 12f, oz + row * 12f) < f.Ocean - 0.30f ? 1 : -1);
                return state[j] == 1;
            }
            float[] distance = new float[size * size];
            for (int i = 0; i < distance.Length; i++) distance[i] = float.PositiveInfinity;
            var open = new CurrentField.Heap();
            // The search starts from every water node in the 5 × 5 block around the mouth, each at
            // its straight-line distance; this still works when the mouth node itself is dry.
            for (int dz = -2; dz <= 2; dz++)
                for (int dx = -2; dx <= 2; dx++)
                    if (Water(margin + dx, margin + dz))
                    {
                        int j = (margin + dz) * size + margin + dx;
                        float d = 12f * Mathf.Sqrt(dx * dx + dz * dz);
                        if (d < distance[j]) { distance[j] = d; open.Push(d, j); }
                    }
            while (open.Count > 0)
            {
                int j = open.Pop(out float d);
                if (d > distance[j]) continue;
                int col = j % size, row = j / size;
                for (int tz = -1; tz <= 1; tz++)
                    for (int tx = -1; tx <= 1; tx++)
                    {
                        if (tx == 0 && tz == 0) continue;
                        int nc = col + tx, nr = row + tz;
                        // Neighbours must lie on the lattice, inside the circle of radius margin,
                        // and be water. Diagonal steps cost 12·√2 ≈ 16.97 m and straight ones cost
                        // 12 m.
                        if (nc < 0 || nr < 0 || nc >= size || nr >= size || (nc - margin) * (nc - margin) + (nr - margin) * (nr - margin) > margin * margin || !Water(nc, nr)) continue;
                        float step = d + (tx != 0 && tz != 0 ? 1.4142f : 1f) * 12f;
                        int m = nr * size + nc;
                        if (step < distance[m]) { distance[m] = step; open.Push(step, m); }   // stale entries pop with a distance above the cell's — no separate finalised bit needed
                    }
            }
            var seen = new Dictionary<int, (float, int)>();
            // Collects points in the 64 m grid cells within HandOffReach of the mouth and keeps
            // only those of other rivers.
            int mcx = (int)Math.Floor((mouth.X - HandOffReach) / 64f);
            int mcx2 = (int)Math.Floor((mouth.X + HandOffReach) / 64f);
            int mcz = (int)Math.Floor((mouth.Z - HandOffReach) / 64f);
            int mcz2 = (int)Math.Floor((mouth.Z + HandOffReach) / 64f);
            for (int zx = mcx; zx <= mcx2; zx++)
                for (int zz = mcz; zz <= mcz2; zz++)
                    if (grid.TryGetValue(Key(zx, zz), out List<int> cell))
                        foreach (int h in cell)
                        {
                            int other = points[h].River;
                            if (other == r) continue;
                            int col = Mathf.RoundToInt((points[h].X - ox) / 12f);
                            int row = Mathf.RoundToInt((points[h].Z - oz) / 12f);
                            // Points that snap onto the lattice's outer ring are skipped, so the
                            // neighbour scan below stays inside the array.
                            if (col < 1 || row < 1 || col >= size - 1 || row >= size - 1) continue;
                            float d = distance[row * size + col];
                            // An unreached node can borrow the best neighbour's distance plus 12
                            // m, which lets a point just on a dry bank still count.
                            if (float.IsInfinity(d))
                                for (int tz = -1; tz <= 1; tz++)
                                    for (int tx = -1; tx <= 1; tx++)
                                        d = Math.Min(d, distance[(row + tz) * size + col + tx] + 12f);
                            if (float.IsInfinity(d)) continue;
                            // The score adds the distance over water to the point's own distance
                            // along its river; each other river keeps its lowest-scoring point.
                            float full = d + points[h].Along;
                            if (!seen.TryGetValue(other, out (float, int) at) || full < at.Item1) seen[other] = (full, h);
                        }
            return seen;
        }

        // A straight between two centres, over water more than 5 cm deep all the way.
        private static bool WetBetween(CurrentField.Field f, float x0, float z0, float x1, float z1)
        {
            // The line is sampled every 2 m through 4 m cells; both ends are left out, and a cell
            // that repeats is checked only once.
            const float pitch = 4f, tide = 0.05f;
            float dx = x1 - x0, dz = z1 - z0;
            // A 20 m line gives 10 steps and samples at 2, 4 … 18 m. A line under 4 m gives at
            // most one step, checks nothing, and counts as wet.
            int steps = (int)(Mathf.Sqrt(dx * dx + dz * dz) / (pitch / 2));
            long last = long.MinValue;
            for (int s = 1; s < steps; s++)
            {
                float a = (float)s / steps;
                int cx = (int)Math.Floor((x0 + dx * a) / pitch);
                int cz = (int)Math.Floor((z0 + dz * a) / pitch);
                long key = CurrentField.Key(cx, cz);
                if (key == last) continue;
                last = key;
                // Fails as soon as any cell's lowest ground within 2 m leaves 5 cm of sea or less
                // above it.
                if (f.Ocean - f.Lowest((cx + 0.5f) * pitch, (cz + 0.5f) * pitch, 2f) <= tide) return false;
            }
            return true;
        }

        // ---------- when the ground changes — and when it settles -------------------

        internal static float SinceGroundChanged(Vector3 at)
        {
            // Gives the seconds since WatchTerrain last read this zone, or infinity if it never
            // has.
            Vector2s zone = ZoneSystem.GetZone(at);
            return CurrentField.groundReadAt.TryGetValue(CurrentField.Key(zone.x, zone.y), out float when) ? Time.time - when : float.PositiveInfinity;
        }

        internal static void WatchTerrain(Vector3 around, float radius)
        {
            CurrentField.Field f = CurrentField.Live;
            // Runs only on a ready live field; it goes over every zone the square of half size
            // radius around the point touches.
            if (f == null || !f.Ready) return;
            Vector2s lo = ZoneSystem.GetZone(around - new Vector3(radius, 0, radius));
            Vector2s hi = ZoneSystem.GetZone(around + new Vector3(radius, 0, radius));
            bool dirty = false;
            for (int zx = lo.x; zx <= hi.x; zx++)
                for (int zz = lo.y; zz <= hi.y; zz++)
                {
                    Vector3 centre = ZoneSystem.GetZonePos(new Vector2s((short)zx, (short)zz));
                    TerrainComp terrain = TerrainComp.FindTerrainCompiler(centre);
                    if (terrain == null) continue;
                    long key = CurrentField.Key(zx, zz);
                    int count = CurrentField.editCount(terrain);
                    // A zone is read again only when its terrain edit count differs from the one
                    // last seen, so unchanged zones cost one lookup.
                    if (f.EditsSeen.TryGetValue(key, out int seen) && seen == count) continue;
                    Heightmap hmap = Heightmap.FindHeightmap(centre);
                    if (hmap == null) continue;
                    float[] heights = new float[(CurrentField.CoreCells + 1) * (CurrentField.CoreCells + 1)];
                    for (int j = 0; j <= CurrentField.CoreCells; j++)
                        for (int i = 0; i <= CurrentField.CoreCells; i++)
                        {
                            Vector3 point = new Vector3(centre.x - 32 + i, 0, centre.z - 32 + j);
                            // Samples a (CoreCells + 1)² grid at 1 m spacing, starting 32 m below
                            // and left of the zone centre; where the heightmap gives no height,
                            // the generated height is used.
                            heights[j * (CurrentField.CoreCells + 1) + i] = hmap.GetWorldHeight(point, out float y) ? y : f.Generated(point.x, point.z);
                        }
                    f.Edited[key] = heights;
                    f.EditsSeen[key] = count;
                    CurrentField.groundReadAt[key] = Time.time;
                    f.Dirty.Enqueue(key);
                    dirty = true;
                }
            // However many zones changed, Invalidate is queued only once.
            if (dirty) f.Queue.Add(CurrentField.Invalidate);
        }

        // Every 256 m window within reach of a changed zone is dropped, and the built tiles it
        // covers are built again.
        private static void Rebuild(CurrentField.Field f)
        {
            // Drains every dirty zone, drops each 256 m window whose area grown by 160 m overlaps
            // that zone, and gathers the 4 × 4 tiles of 64 m under those windows.
            HashSet<long> wanted = new HashSet<long>();
            while (f.Dirty.TryDequeue(out long zone))
            {
                int zx = (int)(zone >> 32), zz = (int)(uint)zone;
                float x0 = zx * 64f - 32f, z0 = zz * 64f - 32f;
                const float halo = 160f;
                for (int zx2 = (int)Math.Floor((x0 - halo) / 256f) - 1; zx2 <= (int)Math.Floor((x0 + 64f + halo) / 256f); zx2++)
                    for (int zz2 = (int)Math.Floor((z0 - halo) / 256f) - 1; zz2 <= (int)Math.Floor((z0 + 64f + halo) / 256f); zz2++)
                    {
                        // For zone 0 (x from −32 to 32) the candidates are windows −2 to 0. Window
                        // −2 stops at −96 once grown, so it's skipped, while −1 and 0 overlap and
                        // are dropped.
                        if (x0 + 64f <= zx2 * 256f - halo || x0 >= (zx2 + 1) * 256f + halo || z0 + 64f <= zz2 * 256f - halo || z0 >= (zz2 + 1) * 256f + halo) continue;
                        f.Windows.Remove(CurrentField.Key(zx2, zz2));
                        for (int ix = zx2 * 4; ix < (zx2 + 1) * 4; ix++)
                            for (int iz = zz2 * 4; iz < (zz2 + 1) * 4; iz++)
                                wanted.Add(CurrentField.Key(ix, iz));
                    }
            }
            // Lees for the wanted tiles are forgotten before the tiles are rebuilt.
            CurrentField.ForgetLees(f, wanted);
            foreach (long key in wanted)
                if (f.Tiles.TryGetValue(key, out CurrentField.Cell[] old) && old != null) f.Tiles[key] = CurrentField.Build(f, key);
        }

        // ---------- offshore --------------------------------------------------------

        // Samples on two rings around a point: open sea where at least 85 % of them lie below the sea's level.
        private static bool OpenSea(CurrentField.Field f, float x, float z)
        {
            // Takes 24 samples per ring, 15° apart, on rings of 120 m and 240 m. That makes 48 in
            // all, so at least 41 must lie below the sea.
            int below = 0, total = 0;
            foreach (float radius in new[] { 120f, 240f })
                for (int i = 0; i < 24; i++)
                {
                    float a = i * Mathf.PI / 12f;
                    total++;
                    if (f.Generated(x + radius * Mathf.Cos(a), z + radius * Mathf.Sin(a)) < f.Ocean) below++;
                }
            return below >= 0.85f * total;
        }

        // ---------- the near field: tiles for the visor, promoting for the current ---

        // Tiles around a point, queued to be built; past 900 tiles, built ones farther than three
        // radii away are dropped.
        internal static void Want(Vector3 around, float radius)
        {
            // Queues every 64 m tile the square around the point touches. Tile x covers x·64 to
            // (x+1)·64.
            CurrentField.Field f = CurrentField.Live;
            if (f == null || !f.Ready) return;
            ConcurrentDictionary<long, CurrentField.Cell[]> tiles = f.Tiles;
            int x0 = (int)Math.Floor((around.x - radius) / 64f);
            int x1 = (int)Math.Floor((around.x + radius) / 64f);
            int z0 = (int)Math.Floor((around.z - radius) / 64f);
            int z1 = (int)Math.Floor((around.z + radius) / 64f);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long key = CurrentField.Key(x, z);
                    // A null entry marks a tile as queued but not yet built; TryAdd makes sure
                    // each tile is queued only once.
                    if (tiles.TryAdd(key, null)) f.Queue.Add(key);
                }
            // Pruning removes only built tiles whose centre is more than three radii away, so
            // queued placeholders are never lost. With radius 100, tiles past 300 m go.
            if (tiles.Count > 900)
                foreach (long key in tiles.Keys)
                {
                    float dx = ((int)(key >> 32) + 0.5f) * 64f - around.x, dz = ((int)(uint)key + 0.5f) * 64f - around.z;
                    if (dx * dx + dz * dz > 9 * radius * radius && tiles.TryGetValue(key, out CurrentField.Cell[] cell) && cell != null) tiles.TryRemove(key, out CurrentField.Cell[] _);
                }
        }

        internal static bool TryGet(Vector3 point, out Vector2 current)
        {
            using (Perf.Outer perf = Perf.Lookup())
            {
                // Water held by a cofferdam takes precedence; it counts as water only when more
                // than 2 cm is held.
                if (Cofferdams.Any && Cofferdams.Still(point, out current, out float helds))
                    return helds > 0.02f;
                // Where Look has nothing, Spread's result is returned as is. Lees and obstacles
                // are added only to currents that Look finds.
                if (!Look(point, out current, null))
                    return Spread(point, out current, out _);
                current = Obstacles.Around(point.x, point.z, LeesAround(point.x, point.z, current));
                return true;
            }
        }

        internal static bool TryGetOpen(Vector3 point, out Vector2 current)
        {
            using (Perf.Outer perf = Perf.Lookup())
            {
                // The same order as TryGet, without the lee and obstacle adjustments.
                if (Cofferdams.Any && Cofferdams.Still(point, out current, out float helds)) return helds > 0.02f;
                return Look(point, out current, null) || Spread(point, out current, out _);
            }
        }

        internal static bool TryGetRiver(Vector3 point, out Vector2 current)
        {
            // Ignores cofferdams and adjustments entirely; only Look and Spread decide.
            using (Perf.Outer perf = Perf.Lookup())
                return Look(point, out current, null) || Spread(point, out current, out _);
        }

        private static bool Spread(Vector3 point, out Vector2 current, out float depth)
        {
            current = Vector2.zero;
            depth = 0f;
            CurrentField.Field field = CurrentField.Live;
            if (field == null || !field.Ready) return false;
            // The level is the planned river rise plus the water net's rise, both above the sea.
            // Under 2 cm, or with no field cell at this 4 m square, the answer is left to Yielded.
            float level = RiverLevels.Here(point.x, point.z) + WaterNet.Up(point.x, point.z);
            if (level < 0.02f || !CurrentField.CellAt(field, (int)Math.Floor(point.x / 4f), (int)Math.Floor(point.z / 4f), out _)) return Yielded(point, out current, out depth);
            // Depth is sea plus level minus ground: sea 30, level 0.5 and ground 30.2 give 0.3 m.
            depth = field.Ocean + level - field.Ground(point.x, point.z);
            if (depth <= 0.02f) return Yielded(point, out current, out depth);
            // When currents are disabled or the stage is frozen, the point still counts as water
            // but the current stays zero.
            if (Enabled.Value && !Stage.Frozen) current = Inflows.At(point.x, point.z) * Stage.Factor;
            return true;
        }

        private static bool Yielded(Vector3 point, out Vector2 current, out float depth)
        {
            current = Vector2.zero;
            // Depth comes from RlSeam.Water; when it reports no water, the point counts as dry.
            if (!RlSeam.Water(point, out depth)) return false;
            if (Enabled.Value && !Stage.Frozen) current = Inflows.At(point.x, point.z) * Stage.Factor;
            return true;
        }

        // ---------- for the meter's breakdown panes, and nothing else --------------

        internal static bool Explain(Vector3 point, Breakdown parts)
        {
            // Fills the breakdown panes for one point and returns false when there's no ready
            // field, or when neither Look nor Spread finds water.
            CurrentField.Field field = CurrentField.Live;
            parts.Ready = field != null && field.Ready;
            if (!parts.Ready) return false;
            // The frozen flag is shown only where the point isn't open water.
            parts.Frozen = Stage.Frozen && !OpenWater.Open(point);
            parts.SeaSolved = field.Sea != null;
            parts.SeaDone = field.SeaDone;
            if (field.Sea != null)
            {
                parts.Lag = field.Sea.Lag(point.x, point.z);
                parts.Reach = field.Sea.Range(point.x, point.z);
            }
            (float reach, int line, float depth) = CurrentField.Nearest(field, point.x, point.z, CurrentField.NearReach, null, true);
            if (line >= 0)
            {
                CurrentField.Point p = field.Points[line];
                parts.NearestRiver = p.River;
                parts.NearestDistance = reach;
                parts.NearestDry = p.Dry;
                parts.NearestLake = p.Lake;
                parts.NearestShadowed = p.Shadowed;
                parts.NearestHead = p.Head;
                parts.NearestByWater = p.ByWater;
                parts.NearestSeaward = p.Seaward;
                // Gives null for dry points and for fed or lake points. Otherwise a single split
                // with drift share above 0.301 reads as Riverheim's kind of divide, then Divides
                // decides between a divide and draining one way.
                parts.NearestUnfed = p.Dry ? null : !(p.Fed || p.Lake) ? p.Split == 1 && p.DriftShare > 0.301f ? "a divide: the water parts along it, drifting at more of the river's speed (Riverheim's water)" : CurrentField.Divides(field.Points, line) ? "a divide: the water parts along it" : "draining one way" : null;
            }
            if (!Look(point, out Vector2 river, parts))
            {
                // With no river current here, the whole answer is the inflow from Spread, shown as
                // a single part.
                if (!Spread(point, out Vector2 inflow, out _)) return false;
                parts.Add(Breakdown.Part.Inflows, inflow);
                parts.Current = inflow;
                return true;
            }
            Vector2 lees = CurrentField.LeesAround(point.x, point.z, river);
            // Each part is stored as a difference, so the river, lees, obstacles and dam pool
            // parts add up to exactly the final current.
            parts.Add(Breakdown.Part.Lees, lees - river);
            Vector2 off = Obstacles.Around(point.x, point.z, lees, out Vector2 damPool);
            parts.Add(Breakdown.Part.Obstacles, off - damPool - lees);
            parts.Add(Breakdown.Part.DamPool, damPool);
            parts.Current = off;
            parts.Carried = true;
            // The owning river comes from parts.Line, which Look has had the chance to fill; a
            // negative line gives -1.
            parts.Owner = parts.Line >= 0 ? field.Points[parts.Line].River : -1;
            return true;
        }
    }
}
