/*
 * Runs the lab kit's in-game checks: a fixed corner-layout check that reports PASS or FAIL, and
 * the `kit base` command, which builds (or only looks at) a test base round a point and then
 * levels terrain on a timer while taking performance readings. StartBase parses and bounds the
 * command's numbers, sets the shared `tortured` flag and hands the Base coroutine to Start. Base
 * waits for zones and river data, lays pieces, filler objects and logs, then loops strokes,
 * samples and status readings until time runs out. Its finally block clears `measure` and
 * `tortured` and calls Leave. Small helpers read ground, water and distances on the flat x–z
 * plane.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Riverheim;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class TestKit
    {
        /// <summary>
        /// Builds a fixed wall of 20 pieces in six columns and runs CornerPieces three ways and
        /// PutBack twice against it; the result is a PASS or FAIL line with the figures that were
        /// measured.
        /// </summary>
        internal static string CornerLayoutTest()
        {
            // Each entry is a column's x position and the courses it holds, so the column at -6.5
            // has courses 1 to 3 and the one at 13.5 has only courses 2 and 3.
            var blocks = new (float x, int[] heights)[] { (-6.50F, new[] { 1, 2, 3 }), (-2.50F, new[] { 0, 1, 2, 3 }), (1.50F, new[] { 0, 1, 2, 3 }),
                (5.50F, new[] { 0, 1, 2, 3 }), (9.50F, new[] { 1, 2, 3 }), (13.50F, new[] { 2, 3 }) };
            // Flattens the columns to one (x, course) entry per piece; CornerPieces returns
            // indices into this list.
            var parts = blocks.SelectMany(c => c.heights.Select(k => (x: c.x, k))).ToList();
            // Only the pieces of courses 0 to 2 count as the corner that PutBack may restore.
            var corners = parts.Where(q => q.k <= 2).Select(q => (q.k, at: SlotIndex(q.x))).ToList();

            // The expected result for a first-level corner with the bank at 11.5 is the two
            // course-3 pieces at 9.5 and 13.5, an inward reach of at least 3 m, and a span from
            // 7.5 to 15.5.
            var run = CornerPieces(parts, 11.5F, 4F, true, 1, out var inMost, out var first, out var last);
            var other = CornerPieces(parts, 7.5F, 4F, false, 1, out var otherMost, out _, out _);
            var second = CornerPieces(parts, 11.5F, 4F, true, 2, out var secondMost, out _, out _);
            // With the last column at 13.5, reach is min(11.5, 10.5) = 10.5.
            var reach = Math.Min(11.5F, parts.Max(q => q.x) - 3F);
            // Only the column at 13.5 lies at or past 10.5; its top course is 3, which one piece
            // holds, so lifted is 1.
            var lifted = parts.Where(q => q.x >= reach - 0.01F).GroupBy(q => q.x).Sum(g => g.Count(q => q.k == g.Max(o => o.k)));

            // a second build of the same corner, and one `rebuild` after the first: at
            // the leaving pin the corner must be put back, and at a distant one it must
            // be left alone
            var put = run.Select(i => (piece: parts[i].k, at: SlotIndex(parts[i].x))).ToList();
            // Every slot of the wall except the ones just taken off, which is what stands after
            // the first removal.
            var all = new HashSet<(int, int)>(parts.Select(q => (q.k, at: SlotIndex(q.x))).Except(put));
            // After a rebuild, both removed pieces are expected back and nothing else.
            var back = PutBack(corners, put, all);
            // With nothing removed, no piece of the corner is missing, so nothing may come back.
            var leftBack = PutBack(corners, Array.Empty<(int, int)>(), all);

            // Checks each expectation exactly; the float positions can be compared with == because
            // they are copied unchanged from the literals above.
            var holds = run.Count == 2 && run.All(i => parts[i].k == 3 && (parts[i].x == 9.5F || parts[i].x == 13.5F))
                && inMost >= 3F && Math.Abs(first - 7.5F) < 1e-3F && Math.Abs(last - 15.5F) < 1e-3F
                && otherMost >= 3F && other.Count == 1
                && secondMost >= 3F && second.Count == 4
                && back.Count == 2 && back.All(put.Contains) && leftBack.Count == 0 && lifted == 1;
            // The verdict is padded to a fixed width, and all numbers use the invariant culture so
            // the line reads the same on every locale.
            return (holds ? "  PASS  " : "  FAIL  ")
                + FormattableString.Invariant($"(c) a scenario's `corner A right 1` on x50m's lab wall (raised a course): {run.Count} pieces off, from {first:0.0} to {last:0.0} m along it, {inMost:0.0} m in from the bank at {11.5F:0.0} (x50m: {lifted}, the one on the bank, 0 m in); ")
                + FormattableString.Invariant($"`corner A left 1`: {other.Count}, {otherMost:0.0} m in from {7.5F:0.0}; ")
                + FormattableString.Invariant($"`corner A right 2`: {second.Count}, {secondMost:0.0} m in; ")
                + FormattableString.Invariant($"`rebuild A` after the first: {back.Count} put back, the corner's {back.Count(put.Contains)} (x50m: {leftBack.Count}, nothing of A missing)");
        }

        /// <summary>
        /// Uses the loaded heightmap's height where one covers the point, and falls back to the
        /// world generator's height elsewhere, such as in unloaded zones.
        /// </summary>
        private static float Ground(Vector2 p)
        {
            return Heightmap.GetHeight(new Vector3(p.x, 0, p.y), out var ground)
                ? ground : WorldGenerator.instance.GetHeight(p.x, p.y);
        }

        // the usual water level at p under the drawn level plan, else the cofferdams'
        // plan; NaN with neither
        private static float Ordinary(Vector2 p)
        {
            var shape = CurrentField.LevelPlan ?? Cofferdams.Plan;
            return shape == null ? float.NaN
                : ZoneSystem.instance.m_waterLevel + RiverLevels.Usual(shape, p.x, p.y);
        }

        // The surface at p: what a player standing there feels (TideLevels.SurfaceAt),
        // else the drawn level plus the dams' pool there (NaN with nothing drawn).
        private static float WaterNow(Vector2 p)
        {
            if (Player.m_localPlayer != null)
                return TideLevels.SurfaceAt(new Vector3(p.x, 0, p.y));
            return Drawn(p);
        }

        // The drawn level at p plus the dams' pool there; NaN with nothing drawn.
        private static float Drawn(Vector2 p)
        {
            var level = Cofferdams.DrawnLevelAt(p.x, p.y);
            // NaN from the drawn level is passed through unchanged, so the pool is never asked
            // about a point that has no level.
            return !float.IsNaN(level) ? level + DamsServer.PoolAt(p.x, p.y, level) : level;
        }

        // The highest water the server's look lets over a bank at p: the drawn level with the dams'
        // pool and the tide's allowance (KeptPoolsServer.Lay); NaN with nothing drawn.
        private static float HighWater(Vector2 p) => Drawn(p) + Cofferdams.TideAllowance(p.x, p.y);

        /// <summary>
        /// Length of a flat vector, used as a distance on the x–z plane.
        /// </summary>
        private static float Flat(Vector2 v) => v.magnitude;
        /// <summary>
        /// Drops the height: world x and z become the vector's x and y.
        /// </summary>
        private static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.z);

        /// <summary>
        /// Distance from p to the segment from a to b; for example, p = (1, 1), a = (0, 0) and b =
        /// (2, 0) project to t = 0.5, the nearest point is (1, 0), and the distance is 1.
        /// </summary>
        private static float Distance(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // The projection is clamped to the segment's ends; a segment shorter than about 0.001
            // m is treated as the point a, which avoids dividing by zero.
            var on = ab.sqrMagnitude > 1e-6F ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0;
            return (a + ab * on - p).magnitude;
        }
        /// <summary>
        /// Reads the optional numbers in `rest` in their order (pieces, objects, minutes, stroke
        /// interval, dry margin), fills defaults for any that are missing, rejects values out of
        /// range, and starts Base; it returns the text shown to the player.
        /// </summary>
        private static string StartBase(Vector3 at, string[] rest)
        {
            // Only one torture or base run may be going at a time, because both share `tortured`
            // and `measure`.
            if (tortured) return "kit base: the torture or a base is running (`kit stop` ends it)";
            var look = Has(rest, "look");
            var nums = new List<float>();
            // Words that are not numbers, such as `look`, are skipped, and NaN and infinities are
            // never accepted.
            foreach (var s in rest) if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                    && !float.IsNaN(v) && !float.IsInfinity(v)) nums.Add(v);
            // Fractional counts are truncated, so 1.9 pieces becomes 1.
            var n = nums.Count > 0 ? (int)nums[0] : 40000;
            var o = nums.Count > 1 ? (int)nums[1] : 20000;
            var minutes = nums.Count > 2 ? nums[2] : 4F;
            var every = nums.Count > 3 ? nums[3] : 1F;
            var above = nums.Count > 4 ? nums[4] : 0.5F;
            // Comparisons are written as !(a >= b) so that any value that fails to compare also
            // fails the check; the interval may not be shorter than the loop's own step.
            if (n < 0 || n > 200000 || o < 0 || o > 200000
                || !(minutes >= 1) || !(minutes <= 60) || !(every >= RingStep) || !(every <= 60)
                || !(above >= 0) || !(above <= CheckMost))
                return "kit base x z [pieces] [objects] [minutes] [every] [dry]: up to 200000 pieces and objects, 1"
                    + " to 60 minutes, a stroke every 0.1 to 60 s,"
                    + " pieces on ground 0 to 20 m over the water";
            // The flag is set before Start so that a second command issued meanwhile is refused;
            // Base's finally clears it.
            tortured = true;
            Start("kit base", Base(at, !look, n, o, minutes, every, above), true);
            return look
                ? FormattableString.Invariant($"kit base: looking round ({at.x:0}, {at.z:0}) at what's there (nothing built),")
                  + FormattableString.Invariant($" a stroke of levelling on the bank every {every:0.##} s;")
                  + FormattableString.Invariant($" `dalvavo perf` to the status file every 30 s for {minutes:0.#} min, then a summary")
                : FormattableString.Invariant($"kit base: setting up round ({at.x:0}, {at.z:0}): {n} pieces and {o} other things on the dry ground of the 5 x 5 zones round it, logs in the river,")
                  + FormattableString.Invariant($" a stroke of levelling on the bank every {every:0.##} s;")
                  + FormattableString.Invariant($" `dalvavo perf` to the status file every 30 s for {minutes:0.#} min, then a summary; what's built stays");
        }

        // The 5 x 5 zones round the point: unless only looking, pieces on the dry ground
        // (at least `above` over the water), some of the world's other things, and logs
        // in the nearest river; then strokes of levelling at a few low spots on the bank
        // for `minutes`, with readings to the status file and a summary at the end
        private static IEnumerator<float> Base(Vector3 at, bool build, int pieces, int objects,
            float minutes, float every, float above)
        {
            // The finally block runs whether the coroutine finishes, stops early with yield break,
            // or is disposed, so the shared state is always released.
            try
            {
                // The previous reference position is kept and the reference is moved here, so the
                // zones round `at` are loaded even with no player nearby.
                labWas = ZNet.instance.GetReferencePosition();
                ZNet.instance.SetReferencePosition(at);
                labAt = at;
                var waited = 0;
                // Waits one step at a time, up to 180 tries, until the zone is loaded and both the
                // river lines and the dam plan exist.
                while (waited < 180 && (!ZoneSystem.instance.IsZoneLoaded(at)
                       || CurrentField.Lines.For(WorldGenerator.instance) == null || Cofferdams.Plan == null)) { yield return 1F; waited++; }
                if (waited >= 180)
                {
                    Say("kit base: after 3 min the zones or the rivers' points still aren't ready round there; stopped", true);
                    yield break;
                }
                var mid = ZoneSystem.GetZone(at);
                // Zones are 64 m wide; this is the low edge of the zone two to the west of the
                // middle one, so mid.x = 3 gives x0 = 32.
                var x0 = (mid.x - 2) * 64F - 32F;
                var z0 = (mid.y - 2) * 64F - 32F;
                const float DropSpan = 320F;
                // 320 m is five zones, split into 160 squares of 2 m on each side; square i has
                // column i % n and row i / n, and its centre lies 1 m inside its corner.
                const int n = (int)(DropSpan / 2F);

                // where the river keeps there: the drawn level over each square, no
                // lower than the sea
                var water = new float[n * n];
                var tries = 0;
                while (true)
                {
                    var whole = true;
                    for (var i = 0; i < n * n; i++)
                    {
                        // If any square still has no drawn level, the whole grid is worked out
                        // again after a pause, up to RestoreMost tries.
                        var the = Cofferdams.DrawnLevelAt(x0 + i % n * (DropSpan / n) + DropSpan / n / 2F,
                            z0 + i / n * (DropSpan / n) + DropSpan / n / 2F);
                        if (float.IsNaN(the)) whole = false;
                        // The sea level is a floor, so a drawn level below it never makes sea-side
                        // ground count as dry.
                        water[i] = Math.Max(ZoneSystem.instance.m_waterLevel, the);
                    }
                    if (whole) break;
                    if (tries >= RestoreMost)
                    {
                        Say("kit base: the rivers' surface round there still isn't worked out after 2 min; stopped", true);
                        yield break;
                    }
                    yield return 1F; tries++;
                }

                var walls = new List<Shape>();
                var singles = new List<Shape>();
                var screens = new List<Shape>();
                var doors = new List<Shape>();
                // Sorting by ordinal name makes the choice of prefabs the same on every run.
                foreach (var g in ZNetScene.instance.m_prefabs.Where(g => g != null)
                             .OrderBy(g => g.name, StringComparer.Ordinal))
                {
                    // Only buildable, breakable pieces are kept; anything that changes terrain,
                    // floats, rolls or has its own physics body is left out.
                    if (g.GetComponent<Piece>() == null || g.GetComponent<WearNTear>() == null
                        || g.GetComponent<TerrainOp>() != null || g.GetComponent<Ship>() != null
                        || g.GetComponent<Vagon>() != null || g.GetComponent<Rigidbody>() != null) continue;
                    var s = ShapeOf(g.name, false);
                    if (s == null || !s.IsPiece || s.Width < 0.9F || s.Width > 4.5F
                        || s.Height < 0.4F || s.Height > 4.5F) continue;
                    // Doors are tested first, so a door is never taken as a wall or screen; each
                    // group is capped at the counts in these checks.
                    if (s.IsDoor) { if (doors.Count < 2) doors.Add(s); continue; }
                    if (Screens.Maybe(s.Hash)) { if (screens.Count < 4) screens.Add(s); continue; }
                    if (s.Snapped && s.Thick <= 0.6F && s.Height >= 0.9F
                        && s.Width >= 1.5F) { if (walls.Count < 12) walls.Add(s); continue; }
                    if (singles.Count < 12) singles.Add(s);
                }
                // The first of these three names whose shape exists and is not a piece is used;
                // the filler stays null if none of them qualifies.
                var filler = new[] { "Pickable_Stone", "Pickable_Flint", "Pickable_Branch" }
                    .Select(name => ShapeOf(name, true)).FirstOrDefault(s => s != null && !s.IsPiece);
                if (walls.Count < 1)
                {
                    Say("kit base: no wall piece in this game; stopped", true);
                    yield break;
                }

                // where the pieces stand: the squares whose ground is at least `above`
                // over the water, taken in a scrambled order
                var dry = new List<int>();
                var heights = new float[n * n];
                for (var i = 0; i < n * n; i++)
                {
                    heights[i] = Ground(new Vector2(x0 + i % n * (DropSpan / n) + DropSpan / n / 2F,
                        z0 + i / n * (DropSpan / n) + DropSpan / n / 2F));
                    // A square counts as dry when its ground is at least `above` over the water
                    // level there.
                    if (heights[i] >= water[i] + above) dry.Add(i);
                }
                if (dry.Count == 0) { Say("kit base: no dry ground round there; stopped", true); yield break; }
                // Multiplying by this odd constant and keeping the low 32 bits gives distinct
                // keys, so the order looks random but is the same on every run.
                dry = dry.OrderBy(c => (uint)(c * 2654435761L)).ToList();
                var id = NextId(at);
                var made = 0;
                var stacks = 0;
                var others = 0;

                // This is the number of courses needed to spread the pieces over the dry squares,
                // rounded up and clamped from 1 to 6: 40000 pieces on 10000 squares gives 4, and
                // on 5000 squares it would be 8, cut to 6.
                var Courses = Math.Min(6, Math.Max(1, (pieces + dry.Count - 1) / dry.Count));
                foreach (var c in dry)
                {
                    if (made >= pieces || !build) break;
                    var px = x0 + c % n * (DropSpan / n) + DropSpan / n / 2F;
                    var pz = z0 + c / n * (DropSpan / n) + DropSpan / n / 2F;
                    // Neighbouring squares alternate between 0° and 90°, in a checkerboard
                    // pattern.
                    var at2 = Quaternion.Euler(0, ((c % n + c / n) % 2 == 0) ? 0 : 90, 0);
                    var mix = stacks % 20;
                    // Out of every 20 stacks, the first is a door, the next two are screens, the
                    // next three are other pieces and the rest are walls; any kind with an empty
                    // list falls through to the next one.
                    var pick = mix == 0 && doors.Count > 0 ? doors[stacks / 20 % doors.Count]
                        : mix <= 2 && screens.Count > 0 ? screens[stacks % screens.Count]
                        : mix <= 5 && singles.Count > 0 ? singles[stacks % singles.Count]
                        : walls[stacks % walls.Count];
                    // Only walls are stacked, and never past the piece budget; every other kind
                    // stands as a single piece.
                    var courses = walls.Contains(pick) ? Math.Min(Courses, pieces - made) : 1;
                    for (var k = 0; k < courses; k++)
                    {
                        // Each course is one rise higher; after subtracting the rotated anchor,
                        // the anchor ends up half a course above Top, with the first course sunk
                        // by Embed into the ground.
                        var Top = heights[c] - Embed + k * pick.Rise;
                        var pose = new Vector3(px, Top, pz)
                                   - at2 * new Vector3(pick.Anchor.x, pick.Anchor.y - 0.5F * pick.Rise, pick.Anchor.z);
                        Make(pick, pose, at2, id, 1, k * 1000 + stacks % 1000, 0);
                        made++;
                    }
                    stacks++;
                    // Yielding with 0 hands control back every MaxLogs stacks, so a large base is
                    // spread over several frames.
                    if (stacks % MaxLogs == 0) yield return 0;
                }
                if (filler != null && build)
                {
                    tries = 0;
                    while (tries < objects)
                    {
                        // Multiplying by a prime cycles through the dry squares in a spread-out
                        // order; when an object revisits a square, a 3 × 3 grid of 0.7 m steps
                        // moves it within the square.
                        var c = dry[(int)((tries * 7919L + 13L) % dry.Count)];
                        var px = x0 + c % n * (DropSpan / n) + Embed + tries % 3 * 0.7F;
                        var pz = z0 + c / n * (DropSpan / n) + Embed + tries / 3 % 3 * 0.7F;
                        Make(filler, new Vector3(px, Ground(new Vector2(px, pz)), pz), Quaternion.identity, id, 3, 0, 0);
                        others++;
                        if (others % 500 == 0) yield return 0;
                        tries++;
                    }
                }

                // logs in the nearest river point within 96 m that is neither skipped
                // nor a lake
                var net = CurrentField.Lines.For(WorldGenerator.instance);
                var near = new List<int>();
                // The search is a 192 m box round the point, and the nearest usable point is then
                // picked by flat distance; -1 means there is none.
                net.In(at.x - 96, at.z - 96, at.x + 96, at.z + 96, near);
                var plot = near.Where(i => !net.Skip(i) && !net.Lake(i))
                    .OrderBy(i => Flat(new Vector2(net.X(i) - at.x, net.Z(i) - at.z))).DefaultIfEmpty(-1).First();
                var Logs = !build ? "none made (looking only)"
                    : plot >= 0 ? LabLogs(new Vector2(net.X(plot), net.Z(plot)), 20, id + 1)
                    : "no river within 96 m";

                // the strokes' spots: ground 0.5 to 1 m over the water within 96 m of the
                // middle zone, one a zone, lowest first, up to 6
                var spots = new List<Vector3>();
                var seen = new HashSet<long>();
                // Candidates are squares whose ground is 0.5 to 1 m over the water and whose low
                // corner is within 96 m of the middle zone's centre on each axis, taken from the
                // lowest margin upward.
                foreach (var c in Enumerable.Range(0, n * n).Where(c => heights[c] >= water[c] + 0.5F
                             && Math.Abs(c % n * (DropSpan / n) + x0 - (mid.x * 64F - 32F) - 32F) <= 96F
                             && Math.Abs(c / n * (DropSpan / n) + z0 - (mid.y * 64F - 32F) - 32F) <= 96F
                             && heights[c] < water[c] + 1F).OrderBy(c => heights[c] - water[c]))
                {
                    var px = x0 + c % n * (DropSpan / n) + DropSpan / n / 2F;
                    var pz = z0 + c / n * (DropSpan / n) + DropSpan / n / 2F;
                    // Keys on the square's zone, so each zone gives at most one spot.
                    if (!seen.Add(CurrentField.Key(ZoneSystem.GetZone(new Vector3(px, 0, pz)).x, ZoneSystem.GetZone(new Vector3(px, 0, pz)).y)))
                        continue;
                    spots.Add(new Vector3(px, heights[c], pz));
                    if (spots.Count >= 6) break;
                }
                // When no level operation is found, op is null and LabFound holds the reason,
                // which is then added to the report.
                var op = LevelOp(out var LabFound);
                var LabSave = "";
                if (build)
                {
                    var LabSaved = Time.realtimeSinceStartup;
                    // The save is timed, so the report shows how long saving the built base took.
                    ZNet.instance.Save(true, false, false);
                    LabSave = FormattableString.Invariant($"; the world saved in {Time.realtimeSinceStartup - LabSaved:0.0} s");
                }
                Say(FormattableString.Invariant($"kit base {id}: {made} pieces in {stacks} stacks of up to {Courses} on {dry.Count} dry 2")
                    + FormattableString.Invariant($" m squares of the 5 x 5 zones round ({at.x:0}, {at.z:0}) ")
                    + FormattableString.Invariant($"({walls.Count} walls: {string.Join(", ", walls.Select(s => s.Name))}; ")
                    + FormattableString.Invariant($"{singles.Count} others: {string.Join(", ", singles.Select(s => s.Name))}; ")
                    + FormattableString.Invariant($"{screens.Count} screens: {string.Join(", ", screens.Select(s => s.Name))}; ")
                    + FormattableString.Invariant($"{doors.Count} doors: {string.Join(", ", doors.Select(s => s.Name))}), ")
                    + FormattableString.Invariant($"{others} {(filler?.Name ?? "(no filler prefab)")}; logs {id + 1}: {Logs}; the totem's strokes at {spots.Count} places: ")
                    + string.Join(", ", spots.Select(p => FormattableString.Invariant($"({p.x:0}, {p.z:0})")))
                    + (op == null ? " (no stroke: " + LabFound + ")" : "") + LabSave, true);
                if (!build)
                    // nothing was built: only look in on the zones of the far ring, as the
                    // drive's own catch-only look would
                    for (var X = -2; X <= 2; X++) for (var Z = -2; Z <= 2; Z++)
                        if (Math.Max(Math.Abs(Z), Math.Abs(X)) == 2)
                            LogDrive.LabAsk(CurrentField.Key(mid.x + Z, mid.y + X));

                // Base registers the catch-only look as an extra followed part and stores the
                // measure in `measure` while it runs, then takes a first sample now.
                var m = Follow();
                m.Parts.Add(new Followed
                {
                    Label = "the log drive's catch-only looks (Cofferdams.CatchLook)",
                    Find = () => Perf.Named("the log drive's catch-only look round a zone nobody stands in (Cofferdams.CatchLook)")
                });
                measure = m;
                Take(m, Stopwatch.GetTimestamp());
                var start = Time.realtimeSinceStartup;
                var end = start + minutes * 60;
                var nextTake = start + 10F;
                var nextReading = start + AuditMost;
                var nextStroke = start;
                var readings = 0;
                var strokes = 0;
                // One loop drives three timers: strokes every `every` s, samples every 10 s and
                // status readings every AuditMost s.
                while (Time.realtimeSinceStartup < end)
                {
                    var now = Time.realtimeSinceStartup;
                    // a stroke every `every` s on the next spot, 0.1 m above it on one
                    // pass over the spots and 0.1 m below it on the next
                    if (op != null && spots.Count > 0 && now >= nextStroke)
                    {
                        nextStroke = now + every;
                        var p = spots[strokes % spots.Count];
                        // Spots are visited in turn; one whole pass levels RingStep above the
                        // ground and the next pass levels 0.1 m below it, so with 3 spots, strokes
                        // 0–2 go up and 3–5 go down; the operation's own level offset is
                        // subtracted first.
                        Stroke(op, new Vector3(p.x, p.y + (strokes / spots.Count % 2 == 0 ? RingStep : -0.1F) - op.m_settings.m_levelOffset, p.z));
                        strokes++;
                    }
                    if (now >= nextTake) { nextTake = now + 10F; Take(m, Stopwatch.GetTimestamp()); }
                    if (now >= nextReading)
                    {
                        nextReading = now + AuditMost; readings++;
                        Status.Write(FormattableString.Invariant($"kit base: reading {readings} at {now - start:0} s ({strokes} strokes):\n") + Diagnostics.Perf());
                    }
                    // Each pass waits RingStep, which is why StartBase refuses shorter intervals.
                    yield return RingStep;
                }
                Take(m, Stopwatch.GetTimestamp());
                measure = null;
                // Reuses the torture summary, replacing its heading so the report names the base
                // run.
                Status.Write(Summary(m, Time.realtimeSinceStartup - start, readings,
                    FormattableString.Invariant($"kit base {id}: {made} pieces, {others} other things, {strokes} strokes"))
                    .Replace("kit torture: the summary", "kit base: the summary"));
            }
            finally { measure = null; tortured = false; Leave(); }
        }
    }
}
