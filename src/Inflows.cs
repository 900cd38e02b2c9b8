/*
 * Works out where each Rivers and Lakes stream ends in other water and lays a jet of current from
 * that mouth, then answers velocity and description queries from the result. Refresh checks at
 * most every 30 s whether the stream data, the river-level generation or the speed of a crossing
 * river has changed. If so, it runs Build on a worker task with a height sampler and publishes the
 * outcome as one Laid snapshot. Near, At and Streams each read that snapshot once into a local and
 * ignore it when it belongs to a different WorldGenerator. Build links streams that end beside
 * another stream, sums drained length up each chain, sizes every free mouth, looks for a fall,
 * walks the jet until it reaches a far shore, and files each jet under every 64 m grid cell it can
 * touch. At sums a plunge-pool push, a pair of eddies and a jet profile for the jets filed under
 * the queried cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// Where a Rivers and Lakes stream pours into another body of water - the sea, a river, or one of its own
    /// lakes - it carries on as a jet, running until it fades or reaches the far shore.
    /// </summary>
    static class Inflows
    {
        /// <summary>
        /// Bind must run before Refresh, At or Streams, since each of them reads Enabled.Value.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// A mouth within this many metres of another stream's line counts as running into it. The
        /// same distance sets the stretch measured for the mouth's heading and divides the flow
        /// estimate.
        /// </summary>
        const float Join = 12f;
        /// <summary>
        /// Cell size for both the stream index and the jet index: a point falls in cell
        /// (floor(x/64), floor(z/64)), so x = -10 lies in column -1.
        /// </summary>
        const float Grid = 64f;
        const float Step = 2f;
        /// <summary>
        /// The path is sampled every max(Step, Reach/MaxPath) metres, so a 300 m jet keeps a point
        /// about every 18.75 m.
        /// </summary>
        const int MaxPath = 16;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Currents", "Inflows", true, "Rivers and Lakes streams carry on as a jet where they pour into other water (the sea, a river, or one of its own lakes).");
        }

        /// <summary>
        /// Counts finished builds, and only the build task increments it; busy keeps two builds
        /// from overlapping.
        /// </summary>
        static volatile int built;
        static WorldGenerator readFor;
        static float nextRead;
        /// <summary>
        /// Stamp of the water data the last build started from; 0 forces the next check to rebuild.
        /// </summary>
        static volatile int seen;
        /// <summary>
        /// True from the moment a build is started until its task finishes, so at most one build
        /// runs at a time.
        /// </summary>
        static volatile bool busy;

        /// <summary>
        /// Expects a steadily rising clock in seconds; the build itself runs on the thread pool,
        /// and this call returns at once.
        /// </summary>
        internal static void Refresh(float now)
        {
            WorldGenerator world = WorldGenerator.instance;

            // A new world clears the throttle and the stamp, so it is checked on this very call
            // and always rebuilt.
            if (world != readFor) { readFor = world; nextRead = 0f; seen = 0; }

            if (now < nextRead || busy)
            {
                return;
            }

            // The 30 s wait is set before the enabled and world checks, so a disabled or
            // not-yet-loaded world is also only looked at twice a minute.
            nextRead = now + 30f;

            if (!Enabled.Value || world == null || ZoneSystem.instance == null)
            {
                return;
            }

            RiversAndLakes.Water water = RiversAndLakes.Recent(now, 30f);

            if (water == null)
            {
                return;
            }

            // The rebuild is skipped only when the stamp, the jet generation of the river levels
            // and every crossing river's speed all match the last build.
            if (water.Stamp == seen && levelsSeen == RiverLevels.JetGeneration && !RiversChanged())
            {
                return;
            }

            // These are recorded before the task runs, so a build that succeeds is not started
            // again for the same data.
            seen = water.Stamp;
            levelsSeen = RiverLevels.JetGeneration;
            busy = true;

            // These values are read here and captured by the task. The knot arrays go into a fresh
            // list, so Build's replacing of entries with reversed copies never touches
            // water.Rivers.
            float ocean = ZoneSystem.instance.m_waterLevel;
            float stage = Stage.Factor;
            List<Vector3[]> rivers = water.Rivers.Select(r => r.Knots).ToList();

            Task.Run(() =>
            {
                try
                {
                    // The ground sampler calls world.GetHeight from the worker thread.
                    Jet[] made = Build(rivers, water.Lakes, (x, z) => world.GetHeight(x, z), ocean, stage, out Dictionary<long, Jet[]> cells, out Mouth[] mouths);

                    // The whole snapshot is replaced by one reference write, so a reader sees
                    // either the old build or the new one, never a mixture.
                    laid = new Laid
                    {
                        World = world,
                        AtStage = stage,
                        All = made,
                        Cells = cells,
                        Mouths = mouths,
                    };
                    built++;
                }
                catch (Exception e)
                {
                    // Clearing the stamp makes the next check, 30 s on, try again with the same
                    // data.
                    seen = 0;
                    Status.Write($"inflows failed: {e}");
                }
                finally { busy = false; }
            });
        }

        /// <summary>
        /// Reports whether a river that some non-lake jet was laid against now runs at a clearly
        /// different speed. A snapshot from another world reports false, since the world switch in
        /// Refresh already forces a rebuild.
        /// </summary>
        static bool RiversChanged()
        {
            Laid now = laid;

            if (now.World != WorldGenerator.instance)
            {
                return false;
            }

            // The stage counts as shifted once it moves by more than a third of the built value,
            // floored at 0.3. At 1.0 the limit is 0.33; at 0.1 it is 0.099.
            bool shifted = Math.Abs(Stage.Factor - now.AtStage) > 0.33f * Math.Max(now.AtStage, 0.3f);

            foreach (Jet j in now.All)
            {
                if (j.Lake)
                {
                    continue;
                }

                // On a stage shift only jets that a river crosses are stale, since only their
                // reach and decay depend on the ratio of jet to river.
                if (shifted && j.Cross > 0f)
                {
                    return true;
                }

                // The nearest river within 60 m of the probe point is compared with the stored
                // crossing speed. A jet built with Cross 0 is stale once a river there runs faster
                // than 0.099.
                if (Math.Abs((CurrentField.RiverNear(j.ProbeX, j.ProbeZ, 60f, out _, out float speed) ? speed : 0f) - j.Cross) > 0.33f * Math.Max(j.Cross, 0.3f))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Describes the mouth nearest to the point if it lies strictly closer than reach; returns
        /// null otherwise, or when the snapshot is stale or has no mouths.
        /// </summary>
        internal static string Near(Vector3 at, float reach)
        {
            Laid now = laid;

            if (now.World != WorldGenerator.instance || now.Mouths.Length == 0)
            {
                return null;
            }

            int at_ = -1;
            // Squared distances are compared, so there is no square root per mouth; the root is
            // taken once for the text.
            float best = reach * reach;

            for (int i = 0; i < now.Mouths.Length; i++)
            {
                float d = (now.Mouths[i].X - at.x) * (now.Mouths[i].X - at.x) + (now.Mouths[i].Z - at.z) * (now.Mouths[i].Z - at.z);

                if (d < best) { best = d; at_ = i; }
            }

            if (at_ < 0)
            {
                return null;
            }

            Mouth m = now.Mouths[at_];

            // The flow and fall parts appear only when they are positive. Invariant formatting
            // keeps a dot as the decimal separator under any culture.
            return FormattableString.Invariant($"Rivers and Lakes stream mouth at ({m.X:0}, {m.Z:0}), {Mathf.Sqrt(best):0} m off, about {m.Width:0} m wide{(m.Flow > 0f ? FormattableString.Invariant($" (about {m.Flow:0.0} m³/s as usual)") : "")}") + (m.Fall > 0f ? FormattableString.Invariant($", falling {m.Fall:0.0} m") : "") + ": " + m.What;
        }

        /// <summary>Where the streams pour in, as jets: bold and wide out of the mouth, falling away along their
        /// own line into whatever they drain into.</summary>
        static Jet[] Build(
            List<Vector3[]> rivers, List<RiversAndLakes.Lake> lakes, Func<float, float, float> ground,
            float ocean, float stage,
            out Dictionary<long, Jet[]> result, out Mouth[] mouthsOut)
        {
            // Every stream adds exactly one Mouth here, whether it ends in a jet or in the reason
            // it has none.
            List<Mouth> told = new List<Mouth>();
            // Maps a grid cell to the streams with a knot in it. Since streams are visited in
            // order and each stream's knots are added one after another, checking the last entry
            // keeps each stream at most once per cell.
            Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();

            for (int r = 0; r < rivers.Count; r++)
            {
                foreach (Vector3 k in rivers[r])
                {
                    long key = CurrentField.Key((int)Math.Floor(k.x / Grid), (int)Math.Floor(k.z / Grid));

                    if (!cells.TryGetValue(key, out List<int> touched))
                    {
                        cells[key] = touched = new List<int>();
                    }

                    if (touched.Count == 0 || touched[touched.Count - 1] != r)
                    {
                        touched.Add(r);
                    }
                }
            }

            // into holds the stream each mouth runs into, or -1; feeders is its reverse; tip is
            // each stream's mouth point.
            int[] into = new int[rivers.Count];
            List<int>[] feeders = new List<int>[rivers.Count];
            Vector3[] tip = new Vector3[rivers.Count];

            for (int r = 0; r < rivers.Count; r++)
            {
                Vector3[] k = rivers[r];

                // Knots are ordered to run downhill, so the last knot, the mouth, is the lower
                // end; ends of equal height keep their order.
                if (k[0].y < k[k.Length - 1].y)
                {
                    rivers[r] = k = Enumerable.Reverse(k).ToArray();
                }

                Vector3 mouth = tip[r] = k[k.Length - 1];

                into[r] = -1;

                int kx = (int)Math.Floor(mouth.x / Grid), kz = (int)Math.Floor(mouth.z / Grid);

                // The 3×3 block of cells around the mouth is searched. The first other stream
                // whose line passes within Join ends both loops.
                for (int x = kx - 1; x <= kx + 1 && into[r] < 0; x++)
                for (int z = kz - 1; z <= kz + 1 && into[r] < 0; z++)
                {
                    if (cells.TryGetValue(CurrentField.Key(x, z), out List<int> near))
                    {
                        foreach (int o in near)
                        {
                            if (o != r && Geometry.DistanceToLine(rivers[o], mouth.x, mouth.z) < Join)
                            {
                                into[r] = o;
                                break;
                            }
                        }
                    }
                }

                if (into[r] >= 0)
                {
                    (feeders[into[r]] ??= new List<int>()).Add(r);
                }
            }

            float[] drained = new float[rivers.Count];
            byte[] dstate = new byte[rivers.Count];

            // Total flat length of a stream plus everything that feeds it, memoised in drained.
            // dstate is 0 unvisited, 1 in progress and 2 done. A loop, such as two streams each
            // ending on the other, meets state 1 and counts 0 there, so the recursion ends.
            float Drained(int r)
            {
                if (dstate[r] != 0)
                {
                    return dstate[r] == 2 ? drained[r] : 0f;
                }

                dstate[r] = 1;
                float total = Geometry.FlatLength(rivers[r]);

                if (feeders[r] != null)
                {
                    foreach (int f in feeders[r])
                    {
                        total += Drained(f);
                    }
                }

                dstate[r] = 2;
                return drained[r] = total;
            }

            Dictionary<long, List<Jet>> laid = new Dictionary<long, List<Jet>>();
            List<Jet> scattered = new List<Jet>();
            int told2 = 0, met = 0;
            int falling = 0;

            for (int r = 0; r < rivers.Count; r++)
            {
                // A joining stream gives no jet, but its length still counts towards the stream it
                // joins through Drained.
                if (into[r] >= 0)
                {
                    // Into another of its own streams: that stream carries the jet.
                    told.Add(new Mouth { X = tip[r].x, Z = tip[r].z, What = "runs into another of its streams (no jet of its own)" });
                    continue;
                }

                Mouth mouthTold = new Mouth { X = tip[r].x, Z = tip[r].z };
                Vector3[] knots = rivers[r];
                Vector3 mouth = tip[r];
                // The heading is taken from the furthest knot still within Join of the mouth, so a
                // very short last segment cannot set it. This needs at least two knots.
                Vector3 Outbound = knots[knots.Length - 2];

                for (int k = knots.Length - 2; k >= 0 && Geometry.Flat(mouth - knots[k]) < Join; k--)
                {
                    Outbound = knots[k];
                }

                Vector2 steer = new Vector2(mouth.x - Outbound.x, mouth.z - Outbound.z);

                if (steer.sqrMagnitude < 0.0001f)
                {
                    mouthTold.What = "no way out of its mouth to go by (its last stretch has no length)";
                    told.Add(mouthTold);
                    continue;
                }

                steer.Normalize();

                // Drained length is taken in kilometres, with a floor of 0.05. For 1000 m, drain
                // is 1, width is 4, share is 0.55 and flow is 0.667·4·(4/12)·0.55 ≈ 0.49 × Speed.
                // For 32 km, the width is 16 and the share is about 0.83.
                float drain = Math.Max(Drained(r) / 1000f, 0.05f);
                float width = Mathf.Clamp(4f * Mathf.Pow(drain, 0.4f), 1.5f, 20f);
                float share = Mathf.Clamp(0.55f * Mathf.Pow(drain, 0.12f), 0.3f, 1f);
                float flow = 0.6666667f * width * (width / Join) * share * CurrentField.Speed.Value;

                Jet j = new Jet
                {
                    X = mouth.x, Z = mouth.z, DX = steer.x, DZ = steer.y,
                    Width = width, Share = share, Flow = flow,
                    Reach = Mathf.Clamp(20f * width, 30f, 300f),
                };

                mouthTold.Width = width;
                mouthTold.Flow = flow;

                // The mouth speed in world units, scaled by the current stage.
                float base_ = share * CurrentField.Speed.Value * stage;

                float lip, level, fall;

                // Accepts a point when the ground there lies more than 0.05 below the water
                // surface (a lake's level if inside one) and the lip still stands over 1.5 above
                // that surface. On success it moves mouth to that point and sets level, Lake and
                // the fall, all of them captured variables of this loop pass.
                bool HoldsWater(float fx, float fz)
                {
                    float surface = ocean + RiverLevels.Estimate(fx, fz) + WaterNet.Up(fx, fz);
                    bool inLake = false;

                    foreach (RiversAndLakes.Lake lake in lakes)
                    {
                        if (Geometry.Inside(lake.Outline, fx, fz))
                        {
                            surface = lake.Level;
                            inLake = true;
                            break;
                        }
                    }

                    if (ground(fx, fz) >= surface - 0.05f || lip - surface <= 1.5f)
                    {
                        return false;
                    }

                    level = surface;
                    j.Lake = inLake;
                    mouthTold.Fall = j.Fall = fall = lip - surface;
                    mouth = new Vector3(fx, level, fz);
                    return true;
                }

                // The receiving water's level at the mouth: a lake's level when the mouth or the
                // point 3 m ahead lies inside that lake's outline, with the first matching lake
                // winning.
                level = ocean + RiverLevels.Estimate(mouth.x, mouth.z) + WaterNet.Up(mouth.x, mouth.z);

                foreach (RiversAndLakes.Lake lake in lakes)
                {
                    if (Geometry.Inside(lake.Outline, mouth.x + steer.x * 3f, mouth.z + steer.y * 3f)
                     || Geometry.Inside(lake.Outline, mouth.x, mouth.z))
                    {
                        level = lake.Level;
                        j.Lake = true;
                        break;
                    }
                }

                lip = mouth.y;
                int wasteway = knots.Length - 1;

                // The lip is the highest knot within 40 m upstream of the mouth, and wasteway is
                // its index. A mouth at 30 with a knot at 35 twenty metres back gives a lip of 35.
                for (int k = knots.Length - 2; k >= 0 && Geometry.Flat(mouth - knots[k]) < 40f; k--)
                {
                    if (knots[k].y > lip)
                    {
                        lip = knots[k].y;
                        wasteway = k;
                    }
                }

                fall = lip - level;

                // Drops of 1.5 or less are treated as ordinary mouths; only taller ones search for
                // a plunge pool and change the share.
                if (fall > 1.5f)
                {
                    mouthTold.Fall = j.Fall = fall;

                    // It reaches along the fall's own line to where the water takes over (the plunge pool),
                    // or nowhere if there is no water ahead of the lip at all.
                    float Overshoot = Math.Max(12f, 1.5f * fall + 2f * width);
                    bool Wet = false;

                    // The stream itself is scanned first, from the lip down to the mouth, in 0.5 m
                    // steps. The first wet point becomes the jet's new origin.
                    for (int k = wasteway; k + 1 < knots.Length && !Wet; k++)
                    {
                        Vector3 p = knots[k];
                        Vector3 q = knots[k + 1];
                        float seg = Geometry.Flat(q - p);

                        for (float u = 0f; u < seg && !Wet; u += 0.5f)
                        {
                            Wet = HoldsWater(p.x + (q.x - p.x) * u / seg, p.z + (q.z - p.z) * u / seg);
                        }
                    }

                    for (float u = 0f; u <= Overshoot && !Wet; u += 0.5f)
                    {
                        Wet = HoldsWater(mouth.x + steer.x * u, mouth.z + steer.y * u);
                    }

                    if (!Wet)
                    {
                        mouthTold.What = FormattableString.Invariant($"no water within {Overshoot:0} m ahead of the fall's lip, so no jet");
                        told.Add(mouthTold);
                        continue;
                    }

                    j.X = mouth.x;
                    j.Z = mouth.z;

                    // A fall runs full and throws its width out, and what it falls lands as a plunge pool
                    // the water spreads out of in every direction.
                    j.Share = Math.Min(1.5f, j.Share * (1f + 0.5f * Mathf.Clamp01(fall / 10f)));
                    share = j.Share;
                    // A 4 m fall from a 3 m mouth gives Plunge 0.25·2·1 = 0.5 and a radius of
                    // clamp(4.5 + 1.2, 4, 15) = 5.7 m.
                    j.Plunge = Math.Min(1.5f, 0.25f * Mathf.Sqrt(fall) * Mathf.Clamp(Mathf.Sqrt(width / 3f), 0.6f, 1.5f));
                    j.PlungeRadius = Mathf.Clamp(1.5f * width + 0.3f * fall, 4f, 15f);
                    // Recomputed because the share has just changed.
                    base_ = share * CurrentField.Speed.Value * stage;
                    falling++;
                }

                // Where a river runs across the mouth and takes the jet over, the jet fades faster and
                // reaches less far the stronger that river runs.
                Vector2 still = Vector2.zero;
                float downstream = 0f;

                // The probe sits up to 6 m out along the heading and is kept so that RiversChanged
                // can sample the same spot later.
                j.ProbeX = mouth.x + steer.x * Math.Min(width, 6f);
                j.ProbeZ = mouth.z + steer.y * Math.Min(width, 6f);

                // Lake jets are never taken over; a river counts only if it runs faster than 0.05
                // at the probe.
                bool takenOver = !j.Lake && CurrentField.RiverOver(j.ProbeX, j.ProbeZ, 200f, out still, out downstream) && downstream > 0.05f;

                if (takenOver)
                {
                    j.Cross = downstream;

                    // The stronger the river relative to the jet, the narrower this scale. With
                    // base_ 0.5 and river 0.5, widthOf is 1.5 widths. The jet then loses a factor
                    // e every widthOf metres, and a 4 m jet is cut to 4 + 18 = 22 m.
                    float widthOf = width * Mathf.Clamp(1.5f * base_ / downstream, 0.5f, 4f);

                    j.Decay = 1f / widthOf;
                    j.Reach = Math.Min(j.Reach, width + 3f * widthOf);
                }

                // Eddies are full in still water and shrink as the crossing river nears the jet's
                // own speed, down to none once it matches.
                j.Eddies = takenOver ? Mathf.Clamp01(1f - j.Cross / Math.Max(base_, 0.1f)) : 1f;

                List<Vector2> path = new List<Vector2> { new Vector2(mouth.x, mouth.z) };
                List<float> along = new List<float> { 0f };
                float spacing = Math.Max(Step, j.Reach / MaxPath);
                float queued = 0f;
                float reached = 0f;
                Vector2 land = new Vector2(mouth.x, mouth.z);
                bool grounded = false;
                bool decided = false;
                // Sets how fast the jet's speed falls with its spreading: at five widths out it is
                // down to about 0.71 of the start.
                float mouthHalf = 5f * width;

                while (reached < j.Reach)
                {
                    // Speed along the jet after reached metres. This is mixed with the crossing
                    // river so that the path bends downstream; if the two cancel to nothing, the
                    // heading is used.
                    float along_ = base_ * Mathf.Sqrt(mouthHalf / (mouthHalf + reached)) * Mathf.Exp(-j.Decay * reached);

                    Vector2 aim = (steer * along_ + still * j.Cross).normalized;

                    if (aim.sqrMagnitude < 0.5f)
                    {
                        aim = steer;
                    }

                    Vector2 ahead = land + aim * Step;

                    // A lake jet keeps the lake's level; otherwise the surface is estimated afresh
                    // at each step.
                    float to = j.Lake ? level : ocean + RiverLevels.Estimate(ahead.x, ahead.y) + WaterNet.Up(ahead.x, ahead.y);

                    // grounded marks that the walk has been over water. A later dry step ends the
                    // jet at the far shore, while dry steps before any water are allowed only up
                    // to max(6, width) metres.
                    if (ground(ahead.x, ahead.y) < to - 0.05f)
                    {
                        grounded = true;
                    }
                    else
                    {
                        if (grounded)
                        {
                            // it reached the far shore: end there
                            j.Reach = reached;
                            met++;
                            decided = true;
                            break;
                        }

                        if (reached > Math.Max(6f, width))
                        {
                            break;
                        }
                    }

                    land = ahead;
                    reached += Step;
                    queued += Step;

                    // A point is kept every spacing metres, with a small tolerance for float drift
                    // in the running sum.
                    if (queued >= spacing - 0.001f)
                    {
                        path.Add(land);
                        along.Add(reached);
                        queued = 0f;
                    }
                }

                // No jet is laid when water was never found, or when the far shore stops it closer
                // than max(4, width).
                if (!grounded || j.Reach < Math.Max(4f, width))
                {
                    mouthTold.What = !grounded ? FormattableString.Invariant($"no water within {Math.Max(6f, width):0} m of its mouth, so no jet") : FormattableString.Invariant($"the far shore is only {j.Reach:0} m off, too close for a jet");
                    told.Add(mouthTold);
                    continue;
                }

                if (!decided)
                {
                    j.Reach = Math.Min(j.Reach, reached);
                }

                // The point where the walk stopped is added, so the path ends exactly at the
                // walked distance.
                if (queued > 0f)
                {
                    path.Add(land);
                    along.Add(reached);
                }

                if (path.Count < 2)
                {
                    mouthTold.What = "its jet's line is too short to lay";
                    told.Add(mouthTold);
                    continue;
                }

                if (takenOver)
                {
                    told2++;
                }

                // A jet shorter than three widths is given no eddies.
                if (j.Reach < 3f * width)
                {
                    j.Eddies = 0f;
                }

                j.Path = path.ToArray();
                j.Along = along.ToArray();

                scattered.Add(j);
                mouthTold.What = FormattableString.Invariant($"a jet {(j.Fall > 0f ? $"from the foot of the fall at ({j.X:0}, {j.Z:0}), " : "")}at {j.Share:0.00} x the typical river's speed, reaching {j.Reach:0} m") + (j.Lake ? " into a lake" : takenOver ? FormattableString.Invariant($" into a river running {j.Cross:0.00} m/s, which takes it over") : " into still water") + (j.Plunge > 0f ? FormattableString.Invariant($"; its plunge pool pushes out every way, up to {j.Plunge:0.00} x the typical river's speed, over {j.PlungeRadius:0} m round the foot") : "");
                told.Add(mouthTold);

                // Every grid cell the jet, its spread, its eddies or its plunge pool can reach.
                float lap = 0.5f * width + 0.2f * j.Reach + (j.Eddies > 0f ? 6f * width : 0f);
                float reachX = Math.Min(path.Min(p => p.x) - lap, j.X - j.PlungeRadius);
                float topX = Math.Max(path.Max(p => p.x) + lap, j.X + j.PlungeRadius);
                float reachZ = Math.Min(path.Min(p => p.y) - lap, j.Z - j.PlungeRadius);
                float topZ = Math.Max(path.Max(p => p.y) + lap, j.Z + j.PlungeRadius);

                // The jet is filed under every cell the box overlaps, so At only has to look in
                // the point's own cell.
                for (int x = (int)Math.Floor(reachX / Grid); x <= (int)Math.Floor(topX / Grid); x++)
                for (int z = (int)Math.Floor(reachZ / Grid); z <= (int)Math.Floor(topZ / Grid); z++)
                {
                    long key = CurrentField.Key(x, z);

                    if (!laid.TryGetValue(key, out List<Jet> near))
                    {
                        laid[key] = near = new List<Jet>();
                    }

                    near.Add(j);
                }
            }

            Status.Write($"inflows: {scattered.Count} Rivers and Lakes streams pour into still water or a river ({told2} into a running river, {met} stopped by the far shore, {falling} coming down a fall)");
            // The per-cell lists are frozen into arrays for the readers.
            result = laid.ToDictionary(c => c.Key, c => c.Value.ToArray());
            mouthsOut = told.ToArray();
            return scattered.ToArray();
        }

        /// <summary>
        /// Starts as an empty snapshot, so readers find no cells and no mouths until the first
        /// build lands.
        /// </summary>
        static volatile Laid laid = new Laid();
        /// <summary>
        /// The river levels' jet generation that the last build started from; -1 makes the first
        /// check always build.
        /// </summary>
        static int levelsSeen = -1;

        /// <summary>
        /// One build's complete result; it is never changed after being published.
        /// </summary>
        sealed class Laid
        {
            public WorldGenerator World;
            public float AtStage = 1f;
            public Jet[] All = new Jet[0];
            public Dictionary<long, Jet[]> Cells = new Dictionary<long, Jet[]>();
            public Mouth[] Mouths = new Mouth[0];
        }

        /// <summary>
        /// Origin (mouth or fall foot), unit heading, width, share of Speed, reach and decay per
        /// metre, eddy strength 0–1, the path with its distances from the origin, the probe point,
        /// crossing river speed and plunge strength and radius.
        /// </summary>
        sealed class Jet
        {
            public float X;
            public float Z;
            public float DX;
            public float DZ;
            public float Width;
            public float Share;
            public float Flow;
            public float Reach;
            public float Decay;
            public float Eddies;
            public Vector2[] Path;
            public float[] Along;
            public float ProbeX;
            public float ProbeZ;
            public bool Lake;
            public float Cross;
            public float Fall;
            public float Plunge;
            public float PlungeRadius;
        }

        /// <summary>
        /// Sums the flow from every jet filed under the point's cell. Returns zero when disabled,
        /// when the snapshot is for another world, or when no jet touches the cell.
        /// </summary>
        internal static Vector2 At(float x, float z)
        {
            Laid now = laid;

            if (!Enabled.Value || now.World != WorldGenerator.instance || !now.Cells.TryGetValue(CurrentField.Key((int)Math.Floor(x / Grid), (int)Math.Floor(z / Grid)), out Jet[] touching))
            {
                return Vector2.zero;
            }

            Vector2 sum = Vector2.zero;
            float head = CurrentField.Speed.Value;

            foreach (Jet j in touching)
            {
                float rx = x - j.X;
                float rz = z - j.Z;
                float top = head * j.Share;

                if (j.Plunge > 0f)
                {
                    float dist = Mathf.Sqrt(rx * rx + rz * rz);

                    if (dist > 0.01f && dist < j.PlungeRadius)
                    {
                        // Pushes straight outward from the foot. It rises from nothing at the
                        // centre over the first 1.5 m and fades to nothing at PlungeRadius; at
                        // 0.75 m the first factor is 0.5.
                        float away = head * j.Plunge * Mathf.SmoothStep(0f, 1f, dist / 1.5f) * (1f - Mathf.SmoothStep(0f, 1f, dist / j.PlungeRadius));

                        sum += new Vector2(rx, rz) * (away / dist);
                    }
                }

                if (j.Eddies > 0f)
                {
                    // For a 4 m jet the core is 4.8 m, and the two centres lie 10 m downstream and
                    // 6.8 m to either side.
                    float core = Mathf.Clamp(1.2f * j.Width, 3f, 40f);
                    float centre = 2.5f * j.Width;
                    float offset = 0.5f * j.Width + core;
                    float turn = 0.2f * top * j.Eddies;

                    for (int side = -1; side <= 1; side += 2)
                    {
                        float ex = rx - (j.DX * centre - j.DZ * offset * side);
                        float ez = rz - (j.DZ * centre + j.DX * offset * side);
                        float e = Mathf.Sqrt(ex * ex + ez * ez);

                        if (e < 0.01f || e > 3f * core)
                        {
                            continue;
                        }

                        // Speed grows linearly inside the core and falls as core/e outside it,
                        // fading out between two and three cores. The side sign makes the two
                        // eddies turn opposite ways.
                        float strength = (e < core ? turn * e / core : turn * core / e) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2f * core, 3f * core, e)));

                        sum += new Vector2(-ez, ex) * (side * strength / e);
                    }
                }

                // The nearest stretch of the jet and how far along it that is.
                float distance = float.MaxValue;
                float along = 0f;
                float transverse = 0f;
                float nx = j.DX, nz = j.DZ;
                Vector2[] path = j.Path;

                for (int s = 0; s + 1 < path.Length; s++)
                {
                    float px = path[s].x;
                    float pz = path[s].y;
                    float vx = path[s + 1].x - px;
                    float vz = path[s + 1].y - pz;
                    float length = Mathf.Sqrt(vx * vx + vz * vz);

                    if (length < 0.0001f)
                    {
                        continue;
                    }

                    vx /= length;
                    vz /= length;

                    float ux = x - px;
                    float uz = z - pz;
                    float reach = ux * vx + uz * vz;
                    // Only the first segment is left unclamped below, so a point behind the mouth
                    // gets a negative distance along the jet.
                    float walk = s == 0 ? Math.Min(reach, length) : Mathf.Clamp(reach, 0f, length);
                    float hx = ux - vx * walk;
                    float hz = uz - vz * walk;
                    float squared = hx * hx + hz * hz;

                    if (squared < distance)
                    {
                        distance = squared;
                        along = j.Along[s] + walk;
                        // Signed distance off the segment, positive on its counterclockwise side.
                        transverse = uz * vx - ux * vz;
                        nx = vx;
                        nz = vz;
                    }
                }

                // Points more than half a width behind the origin or beyond the reach get nothing
                // from this jet.
                if (along < -0.5f * j.Width || along > j.Reach)
                {
                    continue;
                }

                float reach_ = Math.Max(0f, along);
                // The jet widens with distance: a 4 m jet is 2 + 10 = 12 m broad at 50 m. Beyond
                // three breadths the Gaussian is below e⁻⁹ and the jet is skipped.
                float breadth = 0.5f * j.Width + 0.2f * reach_;
                float side_ = transverse / breadth;

                if (side_ * side_ > 9f)
                {
                    continue;
                }

                // Fades the jet out over the last quarter of its reach.
                float pinch = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.75f * j.Reach, j.Reach, reach_));
                // The same falloff as the path walk in Build, times a Gaussian across the jet.
                float along_ = top * Mathf.Sqrt(5f * j.Width / (5f * j.Width + reach_)) * Mathf.Exp(-side_ * side_ - j.Decay * reach_) * pinch;

                // The push is tilted outward by a fifth of the sideways position, so the water
                // spreads away from the centre line.
                Vector2 pushed = new Vector2(j.DX - 0.2f * side_ * nz, j.DZ + 0.2f * side_ * nx);

                sum += pushed.normalized * along_;
            }

            return sum;
        }

        /// <summary>
        /// Rises by one with each finished build, so callers can tell when a new snapshot has
        /// landed.
        /// </summary>
        internal static int Built
        {
            get { return built; }
        }

        /// <summary>
        /// Appends the origin and flow of each non-lake jet to the caller's list without clearing
        /// it. Nothing is added when disabled or when the snapshot is stale.
        /// </summary>
        internal static void Streams(List<(float, float, float)> into)
        {
            Laid now = laid;

            if (!Enabled.Value || now.World != WorldGenerator.instance)
            {
                return;
            }

            foreach (Jet j in now.All)
            {
                if (!j.Lake)
                {
                    into.Add((j.X, j.Z, j.Flow));
                }
            }
        }

        // What is known about a mouth: where it pours in, how wide, whether it comes down a fall and what it
        // then runs into.
        struct Mouth
        {
            public float X;
            public float Z;
            /// <summary>
            /// Width and Flow stay 0 for mouths that got no jet, and Fall stays 0 where there is no
            /// fall, so Near leaves those parts out.
            /// </summary>
            public float Width;
            public float Fall;
            public float Flow;
            public string What;
        }
    }
}
