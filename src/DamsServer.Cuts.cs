/*
 * Self-tests for the dam search, then the search itself, which finds dams in a raster of river
 * surface and keeps track of known sites. Each test builds a scene, runs it through Isolated and
 * passes its measurements out as text. Find is the entry point for a raster. It checks every known
 * site that lies wholly inside the raster and claims the raster cells under its wall. It then
 * labels the raster's bodies of water and walks the river lines across them to find barriers
 * between two bodies. Cut filters those barriers and stamps the new or changed dams into the
 * shared sites list, using the pending table and the looks counter to require a second sighting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        /// <summary>
        /// Judges one synthetic dam twice on the same flooded footprint, once with JudgeOpen(false)
        /// and once with JudgeOpen(true). It passes only if the first treats the channel above as a
        /// shore settling near 31.2 and keeps invariant 7, while the second settles more than 1 m
        /// higher and breaks that invariant exactly once.
        /// </summary>
        internal static bool OpenTest(out string said)
        {
            string words = "";
            bool passed = Isolated<bool>(() =>
            {
                OpenScene scene = default;
                int cells = 2400;
                // 40 columns by 60 rows of 4 m cells, 2400 in all, so x spans -80 to 80 and z
                // spans -40 to 200.
                scene.footprint = new Storage.Footprint { X0 = -80f, Z0 = -40f, W = 40, H = 60, Route = new float[cells], Floor = new float[cells], Bed = new float[cells], Other = new float[cells], OtherKind = new byte[cells], OtherKey = new long[cells], Start = 30.4f, Stop = 36.5f };
                long aboveKey = WaterKey.Of("RV", new long[] { 7L, 16L, 1L, 13L }).Value;
                scene.belowKey = WaterKey.Of("RV", new long[] { 7L, 16L, 1L, -1L }).Value;
                for (int cell = 0; cell < cells; cell++)
                {
                    // Cell centres: cell 0 is at (-78, -38), and cell 41 is at (-74, -34).
                    float x = scene.footprint.X0 + (cell % 40 + 0.5f) * 4f;
                    float z = scene.footprint.Z0 + (cell / 40 + 0.5f) * 4f;
                    // The channel is the four columns centred on x = -6, -2, 2 and 6; its bed is
                    // 28 up to z = 108 and 34 beyond, with every floor raised to at least 30.
                    bool channel = Math.Abs(x) < 8f;
                    float bed = channel && z < 108f ? 28f : 34f;
                    scene.footprint.Bed[cell] = bed;
                    scene.footprint.Floor[cell] = Math.Max(bed, 30f);
                    scene.footprint.Route[cell] = scene.footprint.Floor[cell];
                    scene.footprint.Other[cell] = float.NaN;
                    // The row centred on z = 2, across the 20 columns with |x| < 40, is left out
                    // of the route; it stands for the wall.
                    if (z >= 0f && z < 4f && Math.Abs(x) < 40f)
                    {
                        scene.footprint.Route[cell] = float.NaN;
                        continue;
                    }
                    // The ten channel rows below the wall carry other water at 30.9 under
                    // belowKey, and the two rows at z = 102 and 106 carry water at 31.2 under
                    // aboveKey; none of them is routed.
                    if (channel && (z < 0f || z >= 100f && z < 108f))
                    {
                        scene.footprint.Route[cell] = float.NaN;
                        scene.footprint.Other[cell] = z < 0f ? 30.9f : 31.2f;
                        scene.footprint.OtherKind[cell] = 3;
                        scene.footprint.OtherKey[cell] = z < 0f ? scene.belowKey : aboveKey;
                        continue;
                    }
                    // The four channel cells of the row at z = 6, just above the wall, seed the
                    // flood.
                    if (channel && z >= 4f && z < 8f)
                    {
                        scene.footprint.Seeds.Add(cell);
                    }
                }
                scene.flood = Storage.Flood(scene.footprint, true);
                scene.key = WaterKey.Of("DM", new long[] { 7L, 16L, 0L, 0L });
                // Both calls take the scene by ref, so whatever the first JudgeOpen leaves in it
                // is what the second one sees.
                Dams.Dam built = JudgeOpen(false, ref scene);
                Dams.Dam freeWeir = JudgeOpen(true, ref scene);
                float low = 31.2f;
                float high = 33.5f;
                // Bisection for the level at which Element.Weir, with 31.2, 28 and RoundLook,
                // gives 50. While the result is below 50 the lower bound moves up. Sixty halvings
                // of the 2.3 m span leave the interval far narrower than float precision.
                for (int step = 0; step < 60; step++)
                {
                    float middle = 0.5f * (low + high);
                    if (Element.Weir(middle, 31.2f, 28f, RoundLook) < 50f)
                    {
                        low = middle;
                    }
                    else
                    {
                        high = middle;
                    }
                }
                float drowned = 0.5f * (low + high);
                float level = SettlesAt(built);
                float freeLevel = SettlesAt(freeWeir);
                string broken = OpenOver(built);
                string freeBroken = OpenOver(freeWeir);
                // Each record is checked against a snapshot of itself taken at time 0; the return
                // value counts the failed checks.
                int failed = Verify(null, built, "damtest", Snapshot(built, 0d), 0d, float.NaN, float.NaN, null, null, false);
                int freeFailed = Verify(null, freeWeir, "damtest", Snapshot(freeWeir, 0d), 0d, float.NaN, float.NaN, null, null, false);
                // The flood must report a kind-3 way round at 31.2 that is RoundLook wide. The
                // built dam must record one opening from 28 of that width, be a shore, and keep
                // the default verdict, while the free weir must not be a shore.
                bool round = scene.flood.WayRoundKind == 3
                    && Math.Abs(scene.flood.WayRound - 31.2f) < 0.0001f
                    && Math.Abs(scene.flood.WayRoundWidth - RoundLook) < 0.001f
                    && Shore(built)
                    && built.RoundLevel.Length == 1
                    && Math.Abs(built.RoundLevel[0] - 28f) < 0.0001f
                    && Math.Abs(built.RoundWidth[0] - RoundLook) < 0.001f
                    && built.State == default(Dams.Verdict)
                    && !Shore(freeWeir);
                words = FormattableString.Invariant($"its way round {scene.flood.WayRound:0.00} into the river above it joined round, {scene.flood.WayRoundWidth:0} m of it, its opening from {(built.RoundLevel != null ? built.RoundLevel[0] : float.NaN):0.00} ({(Shore(built) ? "a shore" : "NOT A SHORE")}); ")
                    + FormattableString.Invariant($"it settles at {level:0.000} with {50f:0} m³/s coming in, {level - 31.2f:0.000} over that water (the opening drowned by it, worked out here: {drowned:0.000}); x50s's one free weir: {freeLevel:0.000}, {freeLevel - 31.2f:0.00} over it; ")
                    + FormattableString.Invariant($"invariant 7 of this build's record: {broken ?? "holds"} ({failed} failed); of x50s's: {freeBroken ?? "HOLDS"} ({freeFailed} failed)");
                // The built dam may differ from the bisected level by one curve step plus
                // TailMoved, and must stay under 0.25 above 31.2. The free weir must sit over 1 m
                // above it, and only the free weir's record may fail, exactly once.
                return round
                    && Math.Abs(level - drowned) <= built.Pool.Curve.Dh + TailMoved
                    && level - 31.2f < 0.25f
                    && freeLevel - 31.2f > 1f
                    && broken == null
                    && failed == 0
                    && freeBroken != null
                    && freeFailed == 1;
            });
            said = words;
            return passed;
        }

        /// <summary>
        /// Registers a bypassed dam 6 carrying 129 m³/s and a judged dam 4 with its cut at the
        /// middle of segment 12. It then asks scene.Past at five points whether dam 6's water comes
        /// back past dam 4's cut.
        /// </summary>
        internal static bool RoundPastTest(out string said)
        {
            string words = "";
            bool passed = Isolated<bool>(() =>
            {
                PastScene scene = new PastScene();
                // The Reach array and the flat curves are only sized for this test; the bypass
                // sends dam 6's water from its detour start to its end point.
                Dams.Dam bypassed = new Dams.Dam { Id = 6, State = Dams.Verdict.Bypassed, WayRoundKind = 3, Q0 = 129f, Detour = new Dams.Detour { X = -486f, Z = 2274f, ToX = -638f, ToZ = 2474f }, Pool = new Storage { Q = 129f, Curve = Flat(30f, 33f, 100f, 100f, float.PositiveInfinity) }, Reach = new float[1] };
                Dams.Dam cutDam = new Dams.Dam { Id = 4, State = Dams.Verdict.Judged, Q0 = 227.9f, Pool = new Storage { Q = 227.9f, Curve = Flat(30f, 33f, 2800f, 2800f, float.PositiveInfinity) }, Reach = new float[1] };
                // WalkAt places segments 11 to 15 at positions 0 to 4 along the bypassed dam's
                // walk.
                Site bypassedSite = new Site { Dam = bypassed, Above = 10, Below = 11, Along = 0.5f, WalkAt = new Dictionary<int, int> { [11] = 0, [12] = 1, [13] = 2, [14] = 3, [15] = 4 } };
                Site cutSite = new Site { Dam = cutDam, Above = 12, Along = 0.5f, Below = 13 };
                sites.Add(bypassedSite);
                sites.Add(cutSite);
                scene.feeders = new List<Site> { cutSite };
                scene.pools = new List<(int, float)> { (12, 0.5f) };
                // The walks of segments 14 and 12 run down through 14 and 15, as does segment 99's
                // on another river; segment 77's walk never meets them.
                scene.walks = new Dictionary<int, int[]>
                {
                    [14] = new[] { 14, 15 },
                    [12] = new[] { 12, 13, 14, 15 },
                    [99] = new[] { 99, 98, 14, 15 },
                    [77] = new[] { 77, 76 }
                };
                // Expected results: -129 wherever the walk passes the cut (segment 14, segment 12
                // beyond 0.5, and segment 99), and 0 on segment 12 above the cut at 0.5. The call
                // for segment 77 at Margin is also expected to give -129.
                float intoCut = scene.Past((14, 0.2f));
                float aboveCut = scene.Past((12, 0.3f));
                float pastCut = scene.Past((12, 0.7f));
                float otherRiver = scene.Past((99, 0.4f));
                float neverBack = scene.Past((77, Margin));
                // The intake must come out at -129, so dam 4 keeps 227.9 - 129 = 98.9 m³/s.
                float intake = Intake(cutSite, intoCut);
                words = FormattableString.Invariant($"dam 6's way back past dam 4's cut: dam 4 takes in {intoCut:0.0} m³/s on its river's {227.9f:0.0} (its intake {227.9f + intake:0.0}); on dam 4's segment above its cut: {aboveCut:0.0}, past it: {pastCut:0.0}; ")
                    + FormattableString.Invariant($"by another river into the walk past dam 4: {otherRiver:0.0}; never back: {neverBack:0.0} (x50s: 0.0 in every case, dam 4 taking {227.9f:0.0})");
                return intoCut == -129f
                    && aboveCut == 0f
                    && pastCut == -129f
                    && otherRiver == -129f
                    && neverBack == -129f
                    && Math.Abs(227.9f + intake - (227.9f - 129f)) < 0.001f;
            });
            said = words;
            return passed;
        }

        /// <summary>
        /// Fills a cofferdam ring of 256 m² to a depth of 4.284 m from 26.9 m³/s after it breaks at
        /// clock 600. It checks that the fill rate and pace match the hydrology clock's playback
        /// speed, and that the pool is released within a tolerance of the shown duration.
        /// </summary>
        internal static bool RefillPaceTest(out string said)
        {
            string words = "";
            bool passed = Isolated<bool>(() =>
            {
                float inflow = 26.9f;
                float depth = 4.2840004f;
                WaterKey key = WaterKey.Of("DM", new long[] { 7L, 369L, WaterKey.Cell(1330f, 8f), WaterKey.Cell(-222f, 8f) });
                Dams.Dam dam = new Dams.Dam
                {
                    Key = key,
                    WallKey = key,
                    Walls = 1,
                    Id = 2,
                    X = 1330f,
                    Z = -222f,
                    River = 369,
                    Anchor = 369L,
                    DownX = 0f,
                    DownZ = 1f,
                    ReachKey = WaterKey.Of("RV", new long[] { 7L, 369L, 166L, 2L }),
                    BX0 = 1320f,
                    BZ0 = -226f,
                    BW = 40,
                    BH = 16,
                    Wall = new bool[40 * 16],
                    Below = new bool[40 * 16],
                    RunLevel = new[] { 33.1f },
                    RunWidth = new[] { 25.5f },
                    RunX = new[] { 1330f },
                    RunZ = new[] { -222f },
                    Natural = 31.05f,
                    Floor = 31.26f,
                    Tail = 31.25f,
                    State = Dams.Verdict.Judged,
                    Q0 = inflow,
                    Size = 7f
                };
                // Box cells are 0.5 m. Rows 7 and 8 (z = -222.25 and -221.75) are within 0.5 of
                // -222 and form a wall 1 m thick; rows 9 to 15 (z > -221.5) lie below it.
                for (int row = 0; row < 16; row++)
                {
                    for (int column = 0; column < 40; column++)
                    {
                        float z = dam.BZ0 + (row + 0.5f) * 0.5f;
                        dam.Wall[row * 40 + column] = Math.Abs(z + 222f) < 0.5f;
                        dam.Below[row * 40 + column] = z > -221.5f;
                    }
                }
                int steps = 200;
                // 200 steps of 0.05 m from 30.55 with a constant area of 256, so the volume at
                // step s is 256 · 0.05 · s; step 20 holds 256.
                StorageCurve curve = new StorageCurve { H0 = 30.55f, Dh = 0.05f, V = new float[steps], A = new float[steps], Out = new float[steps] };
                for (int step = 0; step < steps; step++)
                {
                    curve.V[step] = 256f * (step * 0.05f);
                    curve.A[step] = 256f;
                }
                // Fed is set to minus the inflow and the pool starts empty at T = 598, two seconds
                // before the ring breaks.
                dam.Pool = new Storage { Key = key, Kind = StorageKind.Reservoir, X0 = 1322f, Z0 = -240f, W = 4, H = 4, E = new byte[16], Curve = curve, Q = inflow, T = 598d, V = 0f, Fed = -inflow };
                dam.History.Start(598d, new float[1], new float[1]);
                // Tables and then Derive are run on the finished dam before the ring is built, so
                // the ring sees the derived record.
                Tables(dam);
                Dams.Derive(dam);
                // A 34 × 34 grid whose outer ring of cells is left out, leaving 32 × 32 inside.
                bool[] inside = new bool[34 * 34];
                for (int row = 1; row < 33; row++)
                {
                    for (int column = 1; column < 33; column++)
                    {
                        inside[row * 34 + column] = true;
                    }
                }
                Cofferdams.Enclosure ring = Cofferdams.Grid(1321.5f, -240.5f, 34, 34, inside);
                ring.Id = 1;
                ring.Usual = 31.26f;
                ring.High = 31.105f;
                ring.Bed = 26.976f;
                ring.Crest = 31.207f;
                ring.Area = 256f;
                ring.SealedAt = 41d;
                ring.Start = 0f;
                ring.Rate = 0.008333334f;
                // The ring breaks at clock 600 holding From = 4.284 m of depth, which is what has
                // to be refilled.
                ring.BrokenAt = 600d;
                ring.From = depth;
                ring.Gap = 12.5f;
                ring.Sill = 27.104f;
                ring.GapX = 1330f;
                ring.GapZ = -240.25f;
                ring.InX = 0f;
                ring.InZ = 1f;
                Site site = new Site { Dam = dam, Stamp = new float[40 * 16], Instant = 0d, Coffer = ring.Id, Coming = inflow };
                sites.Add(site);
                float speed = (float)WaterNet.ModelSpeed;
                // 256 · 4.2840004 / 26.9 is about 40.77 s of physics to fill the ring.
                float physics = ring.Area * depth / inflow;
                float shown = HydrologyClock.PlaybackShown(physics, speed);
                float fill = float.NaN;
                float pace = float.NaN;
                double full = double.NaN;
                Cofferdams.Aside(new[] { ring }, () =>
                {
                    // The water over the ring is taken a quarter second before the first loop
                    // step, so the loop starts from the state just before the break.
                    site.CofferOver = Cofferdams.WaterOver(ring, 599.75);
                    // Steps the clock in quarter seconds from 600 until 720, stopping early once
                    // the site has let go of its cofferdam. The first step with a positive fill
                    // records the fill rate and its pace.
                    for (double clock = 600d; clock <= 720.000001 && double.IsNaN(full); clock += 0.25)
                    {
                        Coffered(clock);
                        Cofferdams.Enclosure holding = Cofferdams.Holding(dam, clock);
                        if (holding != null && float.IsNaN(fill) && holding.Fill > 0f)
                        {
                            fill = holding.Fill;
                            pace = holding.FillSpeed;
                        }
                        // A negative Coffer means the site no longer holds the ring; full is the
                        // time since the break.
                        if (site.Coffer < 0)
                        {
                            full = clock - 600d;
                        }
                    }
                    return 0;
                });
                words = FormattableString.Invariant($"{ring.Area * depth:0} m³ to fill at {inflow:0.0} m³/s ({physics:0.0} s of physics): filled at {fill:0.0} m³ a clock second ({pace:0.00}x, its record's pace), the pool its own again {full:0.00} s on ")
                    + FormattableString.Invariant($"(the hydrology clock's {shown:0.0} s for an event that long; x50s at the game's {speed:0}x: {inflow * speed:0} m³ a clock second, within a second)");
                // The pace must equal PlaybackSpeed for the physics time, within TailMoved, and
                // the fill must be the inflow times that pace. Release must come within a quarter
                // second plus 5% of the shown duration; for 40 s shown that allows 2.25 s.
                return Math.Abs(pace - HydrologyClock.PlaybackSpeed(physics, speed)) < TailMoved
                    && Math.Abs(fill - inflow * pace) < 0.05f
                    && !double.IsNaN(full)
                    && Math.Abs(full - shown) <= 0.25 + 0.05 * shown;
            });
            said = words;
            return passed;
        }

        /// <summary>whether dams are looked for at all</summary>
        internal static bool Wanted
        {
            // Both the setting must be on and crest must be false for any search to run.
            get
            {
                return Dams.Enabled.Value && !crest;
            }
        }

        /// <summary>
        /// One status line: the count of known sites, how many are busy, the piece-event count,
        /// stale looks if any, whether the river points are still missing, the search's own state
        /// when there are sites, and then the file state.
        /// </summary>
        internal static string State()
        {
            int busy = sites.Count(s => s.Busy);
            return FormattableString.Invariant($"dams: the server (this game) knows {sites.Count} dam{(sites.Count == 1 ? "" : "s")}")
                + (busy > 0 ? FormattableString.Invariant($", {busy} still being worked out") : "")
                + FormattableString.Invariant($"; {PieceEvents} pieces placed or taken away in or beside the water looked at half a second after they settled")
                + (Cofferdams.StaleLooks > 0 ? FormattableString.Invariant($"; {Cofferdams.StaleLooks} patches judged for dams on the last level step's river surface while this step's was worked out") : "")
                + (CurrentField.Lines.For(WorldGenerator.instance) == null ? "; it waits for the rivers' points (worked out once, with the rivers' levels)" : "")
                + (sites.Count > 0 ? "; " + DamsSearch.State() : "")
                + FileState();
        }

        internal static string Looked(Vector3 at)
        {
            StringBuilder text = new StringBuilder();
            // Only entries within 200 m of the point on both x and z are listed, a square rather
            // than a circle.
            foreach (var entry in looked.Where(l => Math.Abs(l.Item1 - at.x) < 200f && Math.Abs(l.Item2 - at.z) < 200f))
            {
                text.Append(FormattableString.Invariant($"\n  looked at ({entry.Item1:0}, {entry.Item2:0}): {entry.Item3}"));
            }
            return text.ToString();
        }

        /// <summary>
        /// Yields the box of each site's dam whose 64 m zone is in the set. When the site also has
        /// a pending dam that Walled would return, that dam's box is yielded separately if its own
        /// zone is in the set, so one site can give two boxes.
        /// </summary>
        internal static IEnumerable<(float, float, float, float)> Boxes(HashSet<long> zones)
        {
            foreach (Site site in sites)
            {
                if (zones.Contains(CurrentField.Key(ZoneOf(site.Dam.X), ZoneOf(site.Dam.Z))))
                {
                    yield return (site.Dam.BX0, site.Dam.BMaxX, site.Dam.BZ0, site.Dam.BMaxZ);
                }
                Dams.Dam walled = Walled(site);
                if (!ReferenceEquals(walled, site.Dam) && zones.Contains(CurrentField.Key(ZoneOf(walled.X), ZoneOf(walled.Z))))
                {
                    yield return (walled.BX0, walled.BMaxX, walled.BZ0, walled.BMaxZ);
                }
            }
        }

        /// <summary>
        /// True when the point lies inside the box, edges included, of any site's walled dam that
        /// has a wall.
        /// </summary>
        internal static bool Holds(float x, float z)
        {
            return sites.Any(s =>
            {
                Dams.Dam walled = Walled(s);
                return walled.Wall != null && x >= walled.BX0 && x <= walled.BMaxX && z >= walled.BZ0 && z <= walled.BMaxZ;
            });
        }

        /// <summary>
        /// Warns once per call for each site whose dam has a wall and whose box overlaps the given
        /// rectangle.
        /// </summary>
        internal static void Unjudged(float minX, float maxX, float minZ, float maxZ, float wide, float deep)
        {
            foreach (Site site in sites)
            {
                if (site.Dam.Wall != null && site.Dam.BMaxX >= minX && site.Dam.BX0 <= maxX && site.Dam.BMaxZ >= minZ && site.Dam.BZ0 <= maxZ)
                {
                    Say(site.Dam.X, site.Dam.Z, FormattableString.Invariant($"dam {site.Dam.Id}'s wall stands among pieces in the water standing within half a metre of one another over {wide:0} x {deep:0} m, more than the 128 m looked at in one go: it isn't checked while they stand (it stands as it was, a breach in it unseen); take down what joins it to the rest"));
                }
            }
        }

        /// <summary>
        /// Zones are 64 m wide and centred on multiples of 64: 31.9 falls in zone 0, 32 in zone 1,
        /// -32 in zone 0 and -32.1 in zone -1.
        /// </summary>
        private static int ZoneOf(float v)
        {
            return (int)Math.Floor((v + 32f) / 64f);
        }

        /// <summary>
        /// Water sealed inside a cofferdam gets no rise from any dam pool; elsewhere the pool's
        /// rise is used.
        /// </summary>
        internal static float UpAt(float x, float z, float river)
        {
            if (!Cofferdams.SealedAt(x, z))
            {
                return PoolAt(x, z, river);
            }
            return 0f;
        }

        /// <summary>
        /// The rise of a dam pool above the river level at a point, never negative. It is 0 when no
        /// sites are known or when Dams.LevelAt gives NaN there; for example, a pool at 31.5 over a
        /// river at 31.2 gives 0.3.
        /// </summary>
        internal static float PoolAt(float x, float z, float river)
        {
            if (sites.Count == 0)
            {
                return 0f;
            }
            float level = Dams.LevelAt(x, z);
            if (!float.IsNaN(level))
            {
                return Math.Max(0f, level - river);
            }
            return 0f;
        }

        /// <summary>
        /// Needs the river lines; without them or without a datum nothing happens. The optional own
        /// list, holding boxes as (minX, maxX, minZ, maxZ), limits new cuts to those areas.
        /// </summary>
        internal static void Find(Cofferdams.Raster g, double clock, List<(float, float, float, float)> own = null)
        {
            if (!Wanted || g.Datum == null)
            {
                return;
            }
            CurrentField.Lines net = CurrentField.Lines.For(WorldGenerator.instance);
            if (net == null)
            {
                return;
            }
            Waters water = WatersOf(g);
            HashSet<int> claimed = new HashSet<int>();
            HashSet<Site> checkedHere = new HashSet<Site>();
            foreach (Site site in sites)
            {
                Dams.Dam walled = Walled(site);
                // A site is checked only when its walled box fits inside the raster. The max sides
                // get TailMoved of slack and the min sides none.
                if (walled.BX0 < g.X0 || walled.BZ0 < g.Z0 || walled.BMaxX > g.MaxX + TailMoved || walled.BMaxZ > g.MaxZ + TailMoved)
                {
                    continue;
                }
                checkedHere.Add(site);
                Check(site, g, clock);
                // Raster cells under wall cells (0.5 m, sampled at their centres) are claimed, so
                // a cut through them is marked as already held by a known wall.
                for (int row = 0; row < walled.BH; row++)
                {
                    for (int column = 0; column < walled.BW; column++)
                    {
                        if (walled.Wall[row * walled.BW + column])
                        {
                            int cell = g.CellAt(walled.BX0 + (column + 0.5f) * 0.5f, walled.BZ0 + (row + 0.5f) * 0.5f);
                            if (cell >= 0)
                            {
                                claimed.Add(cell);
                            }
                        }
                    }
                }
            }
            // Rounds runs even when no cut is possible; a cut needs at least two separate bodies
            // of water.
            Rounds(water, g, net, checkedHere, clock);
            if (water.Bodies < 2)
            {
                return;
            }
            Cut(LinesThrough(net, g), segment => (net.X(segment), net.Z(segment), net.X(net.Next(segment)), net.Z(net.Next(segment))), g, net, clock, own, water, claimed, checkedHere);
        }

        /// <summary>
        /// Water lies where the lower of the made and ground surfaces is below the datum, and a
        /// barrier is where the shut surface reaches Margin above the datum. Bodies are the
        /// connected natural cells that are not barrier cells.
        /// </summary>
        internal static Waters WatersOf(Cofferdams.Raster g)
        {
            int width = g.W;
            int height = g.H;
            int cells = width * height;
            Waters water = new Waters { Natural = new bool[cells], Barrier = new bool[cells], Body = new int[cells], W = width, H = height };
            for (int cell = 0; cell < cells; cell++)
            {
                water.Natural[cell] = Math.Min(g.Made[cell], g.Ground[cell]) < g.Datum[cell];
                water.Barrier[cell] = g.Shut[cell] >= g.Datum[cell] + Margin;
            }
            water.Bodies = Label(width, height, cell => water.Natural[cell] && !water.Barrier[cell], water.Body);
            water.First = new int[water.Bodies];
            // Scanning from the last cell down leaves each body's First at its lowest cell index.
            for (int cell = cells - 1; cell >= 0; cell--)
            {
                if (water.Body[cell] >= 0)
                {
                    water.First[water.Body[cell]] = cell;
                }
            }
            return water;
        }

        /// <summary>
        /// Gathers the river segments in the raster grown by RoundLook, sorted by river and then by
        /// descending index. It chains them into lines: a new line starts whenever a segment isn't
        /// the previous one's next, and segments without a next, or skipped at either end, are
        /// dropped and end the line.
        /// </summary>
        private static List<List<Step>> LinesThrough(CurrentField.Lines net, Cofferdams.Raster g)
        {
            List<int> segments = new List<int>();
            net.In(g.X0 - RoundLook, g.Z0 - RoundLook, g.MaxX + RoundLook, g.MaxZ + RoundLook, segments);
            segments.Sort((p, q) => net.River(p) == net.River(q) ? q.CompareTo(p) : net.River(p).CompareTo(net.River(q)));
            List<List<Step>> lines = new List<List<Step>>();
            List<Step> line = null;
            int expected = -1;
            foreach (int segment in segments)
            {
                int next = net.Next(segment);
                bool broken = next < 0 || net.Skip(segment) || net.Skip(next);
                if (broken || segment != expected)
                {
                    line = null;
                    if (broken)
                    {
                        expected = -1;
                        continue;
                    }
                }
                expected = next;
                if (line == null)
                {
                    lines.Add(line = new List<Step>());
                }
                float x = net.X(segment);
                float z = net.Z(segment);
                float dx = net.X(next) - x;
                float dz = net.Z(next) - z;
                // Points are sampled every 0.5 m, both ends included, with at least two per
                // segment. For example, a 3.2 m segment gives 6 intervals and 7 points. Points
                // outside the raster are dropped. The cells between two points are walked too.
                int count = Math.Max(1, (int)(Mathf.Sqrt(dx * dx + dz * dz) / 0.5f));
                for (int i = 0; i <= count; i++)
                {
                    float t = (float)i / count;
                    float px = x + dx * t;
                    float pz = z + dz * t;
                    // The cells crossed between the previous point and this one are added before
                    // this point's own cell, so the steps stay in order along the line.
                    if (i > 0) Between(g, x + dx * ((float)(i - 1) / count), z + dz * ((float)(i - 1) / count), px, pz, segment, line);
                    int cell = g.CellAt(px, pz);
                    if (cell >= 0)
                    {
                        line.Add(new Step { Cell = cell, Segment = segment, X = px, Z = pz });
                    }
                }
            }
            return lines;
        }

        /// <summary>
        /// The cells a step from (ax, az) to (bx, bz) passes through between its ends' own cells, each beside the one
        /// before it, so that a barrier one cell thick is met wherever the line crosses it; each at the point where the
        /// step enters it.
        /// </summary>
        private static void Between(Cofferdams.Raster g, float ax, float az, float bx, float bz, int segment, List<Step> line)
        {
            // Grid coordinates of the two ends on the raster's 0.5 m cells; the start cell is
            // already on the line and the end cell is added by the caller.
            int cx = (int)Math.Floor((ax - g.X0) / 0.5f), cz = (int)Math.Floor((az - g.Z0) / 0.5f);
            int ex = (int)Math.Floor((bx - g.X0) / 0.5f), ez = (int)Math.Floor((bz - g.Z0) / 0.5f);
            int sx = Math.Sign(ex - cx), sz = Math.Sign(ez - cz);
            // Moves one cell at a time, along x or along z but never diagonally, until the end
            // cell is a direct neighbour. Going from cell (0,0) to (2,1) adds two cells; cells
            // outside the raster are passed over but the walk goes on.
            while (Math.Abs(ex - cx) + Math.Abs(ez - cz) > 1)
            {
                // The boundaries the step meets next, across x and across z, as fractions of it.
                float tx = sx == 0 ? float.MaxValue : (g.X0 + (cx + (sx > 0 ? 1 : 0)) * 0.5f - ax) / (bx - ax);
                float tz = sz == 0 ? float.MaxValue : (g.Z0 + (cz + (sz > 0 ? 1 : 0)) * 0.5f - az) / (bz - az);
                // When both axes are still open, the axis whose boundary comes first is taken, x
                // on a tie; once the z column matches, only x can move.
                bool alongX = cz == ez || cx != ex && tx <= tz;
                if (alongX) cx += sx; else cz += sz;
                float t = Mathf.Clamp01(alongX ? tx : tz);
                if (cx >= 0 && cz >= 0 && cx < g.W && cz < g.H)
                    line.Add(new Step { Cell = cz * g.W + cx, Segment = segment, X = ax + (bx - ax) * t, Z = az + (bz - az) * t, Between = true });
            }
        }

        /// <summary>
        /// For each line, it records each change to a different body of water. A gap is stored when
        /// a natural barrier was crossed since the last body, with the barrier's first segment, its
        /// mean crossing point and whether any of its cells is claimed. Walked turns the bodies,
        /// runs and gaps into cuts.
        /// </summary>
        internal static List<(int Ditch, int Barrier, HashSet<int> Cross, int Segment, float Along, float X, float Z, bool Held, bool Fenced)> Cuts(List<List<Step>> lines, Func<int, (float, float, float, float)> segment, int[] body, bool[] barrier, bool[] natural, HashSet<int> claimed, bool[] edge)
        {
            List<(int, int, HashSet<int>, int, float, float, float, bool, bool)> cuts = new List<(int, int, HashSet<int>, int, float, float, float, bool, bool)>();
            List<int> bodies = new List<int>();
            List<int> runs = new List<int>();
            List<(int, float, float, bool)?> gaps = new List<(int, float, float, bool)?>();
            foreach (List<Step> line in lines)
            {
                int last = -1;
                bool across = false;
                bool held = false;
                float sumX = 0f;
                float sumZ = 0f;
                int count = 0;
                int first = -1;
                foreach (Step step in line)
                {
                    int cell = step.Cell;
                    // A cell passed between two points counts only as a barrier crossed.
                    if (step.Between && body[cell] >= 0) continue;
                    // Returning to the same body resets the barrier tally, so a barrier between
                    // two stretches of one body never makes a gap.
                    if (body[cell] >= 0)
                    {
                        if (body[cell] != last)
                        {
                            bodies.Add(body[cell]);
                            if (last >= 0 && across && count > 0)
                            {
                                gaps.Add((first, sumX / count, sumZ / count, held));
                            }
                            else
                            {
                                gaps.Add(null);
                            }
                            runs.Add(0);
                        }
                        // Runs count the cells of each stretch in one body.
                        runs[runs.Count - 1]++;
                        last = body[cell];
                        across = held = false;
                        sumX = sumZ = 0f;
                        count = 0;
                    }
                    else if (barrier[cell] && natural[cell])
                    {
                        if (!across)
                        {
                            first = step.Segment;
                        }
                        across = true;
                        held |= claimed.Contains(cell);
                        sumX += step.X;
                        sumZ += step.Z;
                        count++;
                    }
                }
                Walked(segment, bodies, gaps, runs, edge, cuts);
            }
            return cuts;
        }

        /// <summary>
        /// Flags each body that touches the raster's border. The array has at least one entry, so
        /// it is valid even when there are no bodies.
        /// </summary>
        private static bool[] Edges(int[] body, int bodies, int w, int h)
        {
            bool[] edge = new bool[Math.Max(bodies, 1)];
            for (int cell = 0; cell < w * h; cell++)
            {
                if (body[cell] >= 0 && (cell % w == 0 || cell / w == 0 || cell % w == w - 1 || cell / w == h - 1))
                {
                    edge[body[cell]] = true;
                }
            }
            return edge;
        }

        /// <summary>
        /// A site passes when its walled dam is whole and it isn't being reshaped; such a cut needs
        /// no new look.
        /// </summary>
        private static bool Passed(Site same)
        {
            return Walled(same).Whole && !same.Reshape;
        }

        /// <summary>
        /// Of the sites whose walled dam has a wall and contains the point within 1 m, returns the
        /// one whose dam centre is nearest, by squared distance; null if none.
        /// </summary>
        private static Site KnownAt(float x, float z)
        {
            Site nearest = null;
            float best = float.MaxValue;
            foreach (Site site in sites)
            {
                Dams.Dam walled = Walled(site);
                if (walled.Wall != null && Within(walled, x, z, 1f))
                {
                    float distance = (walled.X - x) * (walled.X - x) + (walled.Z - z) * (walled.Z - z);
                    if (nearest == null || distance < best)
                    {
                        nearest = site;
                        best = distance;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Turns each cut into a stamped dam or skips it. Skip reasons are: outside the own boxes,
        /// held by a passing site, or a natural bar. A key is then built from the river and the 8 m
        /// cell of the cut. New and rejudged dams must be seen twice before stamping.
        /// </summary>
        private static void Cut(List<List<Step>> lines, Func<int, (float, float, float, float)> segment, Cofferdams.Raster g, CurrentField.Lines net, double clock, List<(float, float, float, float)> own, Waters water, HashSet<int> claimed, HashSet<Site> checkedHere)
        {
            int[] body = water.Body;
            foreach (var cut in Cuts(lines, segment, body, water.Barrier, water.Natural, claimed, Edges(body, water.Bodies, g.W, g.H)))
            {
                if (own != null && !own.Any(o => cut.Item6 >= o.Item1 - 1f && cut.Item6 <= o.Item2 + 1f && cut.Item7 >= o.Item3 - 1f && cut.Item7 <= o.Item4 + 1f))
                {
                    continue;
                }
                // Only a cut across claimed cells is matched to a known site by position.
                Site site = cut.Item8 ? KnownAt(cut.Item6, cut.Item7) : null;
                if (site != null && Passed(site))
                {
                    continue;
                }
                if (water.Bar(cut.Item1, cut.Item2))
                {
                    Say(cut.Item6, cut.Item7, "a river's water cut in two here by ground that was always there (a natural bar), not a dam");
                    continue;
                }
                int river = net.River(cut.Item4);
                WaterKey key = WaterKey.Of("DM", new long[] { net.Seed, net.Anchor(river), WaterKey.Cell(cut.Item6, 8f), WaterKey.Cell(cut.Item7, 8f) });
                // A known site whose walled dam isn't whole is judged again.
                bool rejudge = site != null && !Walled(site).Whole;
                if (site == null)
                {
                    // A site found through the body of water takes priority and is always
                    // rejudged. A site matched only by key is skipped when it isn't reshaping and
                    // wasn't checked in this raster; one reshaping is taken as it is.
                    Site bodySite = BodyOf(g, body, cut.Item1, cut.Item6, cut.Item7, clock);
                    Site keyed = sites.FirstOrDefault(s => s.Dam.WallOrKey.Equals(key) || s.Pending != null && s.Pending.WallOrKey.Equals(key));
                    if (bodySite != null)
                    {
                        site = bodySite;
                        rejudge = true;
                    }
                    else if (keyed != null && (keyed.Reshape || !checkedHere.Contains(keyed)))
                    {
                        if (!keyed.Reshape)
                        {
                            continue;
                        }
                        site = keyed;
                    }
                }
                if (site == null || rejudge)
                {
                    key = Unclaimed(key, net.Seed, net.Anchor(river), cut.Item6, cut.Item7);
                    // Debounce. An entry counts as recent if it was seen on this look or the one
                    // before; the serial stays the same within a look and grows by one on the
                    // next. Seen at looks 5 and 6 it reaches 2 and goes on, but seen at 5 and then
                    // 7 it starts again at 1. The watched flag is kept from the first sighting.
                    bool recent = pending.TryGetValue(key, out var seen) && (seen.Item2 == looks || seen.Item2 == looks - 1);
                    int serial = !recent ? 1 : seen.Item2 == looks ? seen.Item1 : seen.Item1 + 1;
                    bool watched = recent ? seen.Item3 : Cofferdams.Watched(cut.Item6 - RoundLook, cut.Item7 - RoundLook, cut.Item6 + RoundLook, cut.Item7 + RoundLook);
                    pending[key] = (serial, looks, watched);
                    // Until the serial reaches 2 the cut waits, unless the cofferdams have
                    // settled.
                    if (serial < 2 && !Cofferdams.Settled)
                    {
                        continue;
                    }
                    // New sites stop at 16; the status message is written only the first time.
                    if (site == null && sites.Count >= 16)
                    {
                        if (saidFull)
                        {
                            continue;
                        }
                        saidFull = true;
                        Status.Write(string.Format("dams: {0} dams already; more aren't taken (said once)", 16));
                        continue;
                    }
                }
                // True for a known site or a key with no pending entry; otherwise it is the
                // watched flag cached for the key.
                bool watchedHere = site != null || !pending.TryGetValue(key, out var known) || known.Item3;
                Dams.Dam before = site?.Dam;
                // Reclose gets the dam the site held before Stamp, and runs only when stamping
                // succeeded on a rejudged site.
                if (Stamp(g, net, body, water.Natural, water.Barrier, cut.Item1, cut.Item2, cut.Item3, cut.Item4, cut.Item5, cut.Item6, cut.Item7, key, site, rejudge, cut.Item9, clock, watchedHere) && rejudge)
                {
                    Reclose(site, before, key, cut.Item6, cut.Item7, clock);
                }
            }
        }

        /// <summary>
        /// A site's pending dam stands in for its dam unless there is none or the site is
        /// rejudging.
        /// </summary>
        private static Dams.Dam Walled(Site s)
        {
            if (s.Pending == null || s.Rejudging)
            {
                return s.Dam;
            }
            return s.Pending;
        }
    }
}
