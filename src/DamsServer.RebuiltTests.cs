/*
 * Self-checks for the dam server. Each one returns whether all its expectations held and gives a
 * readable account through its out string. RebuiltTest and KeptTest run inside Isolated, which
 * empties the server's shared sites, pending and made collections, sets the testing flag, and
 * restores the saved contents afterwards. They build a breached or whole dam with Body and a
 * footprint with Patch, then drive BodyOf, Unclaimed, Reclose, Carry and the Payload/Parse round
 * trip against it. SeriesTest, LatencyTest and DependsTest build their own grids, clocks or
 * records and check Split, Sides with CrestEdges, LookClock, Dependencies and SpillingAfter
 * without going through Isolated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Riverheim;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        // Everything the server's own set holds is set aside for a test and put back after,
        // whatever the test did to it.
        static T Isolated<T>(Func<T> run)
        {
            // The snapshots are taken with ToList before the live collections are cleared.
            // Clearing the live ones therefore cannot lose what the finally block puts back.
            var sites = DamsServer.sites.ToList();
            var pending = DamsServer.pending.ToList();
            // dirty is kept as it stands and reassigned afterwards, not cleared, so a test sees
            // the flag it had before.
            var dirty = DamsServer.dirty;
            var made = DamsServer.made.ToList();
            DamsServer.sites.Clear();
            DamsServer.pending.Clear();
            DamsServer.made.Clear();
            // The flag is set for the whole run and set to false on the way out, not reset to
            // whatever it held before.
            DamsServer.testing = true;
            // The finally block restores the snapshots even when run throws, so a failing test
            // cannot leave the server holding test sites.
            try { return run(); }
            finally
            {
                DamsServer.sites.Clear();
                DamsServer.sites.AddRange(sites);
                DamsServer.pending.Clear();
                // pending is rebuilt entry by entry through the indexer, and made is re-enqueued
                // from its snapshot in the order ToList returned it.
                foreach (var p in pending) DamsServer.pending[p.Key] = p.Value;
                DamsServer.made.Clear();
                foreach (var m in made) DamsServer.made.Enqueue(m);
                DamsServer.dirty = dirty;
                DamsServer.testing = false;
            }
        }

        // A judged dam 40 by 16 cells with its pool filled to the given level, breached or whole.
        static Site Body(float z0, float crest, bool breached, float level)
        {
            // The dam's key and its first wall's key are the same "DM" key built from the 8 m
            // cells of the dam's x and z. A rebuilt wall is later compared against this key.
            var key = WaterKey.Of("DM", 7L, 369L,
                WaterKey.Cell(1330f, 8f), WaterKey.Cell(z0, 8f));
            // The box has 40 columns by 16 rows, giving the 640 cells that the Wall, Below and
            // Stamp arrays are sized for. Its rows start 4 m before z0.
            var dam = new Dams.Dam
            {
                Key = key, WallKey = key, Walls = 1, Id = 3,
                X = 1330f, Z = z0, River = 369, Anchor = 369L, DownX = 0, DownZ = 1f,
                ReachKey = WaterKey.Of("RV", 7L, 369L, 166L, -29L),
                BX0 = 1320f, BZ0 = z0 - 4f, BW = 40, BH = 16,
                Wall = new bool[640], Below = new bool[640],
                RunLevel = new[] { crest }, RunWidth = new[] { 20f },
                RunX = new[] { 1330f }, RunZ = new[] { z0 },
                Natural = 31.05f, Floor = 32.43f, Tail = 32.42f,
                State = Dams.Verdict.Judged, Q0 = 26.9f, Size = 7f,
            };
            // Row centres sit .5 m apart from BZ0. For z0 = -238, row 7 is at -238.25 and row 8 at
            // -237.75, so both are wall. Row 9 is at -237.25, more than .5 past z0, so it is
            // below. Rows 0 to 6 are neither.
            for (var iy = 0; iy < dam.BH; iy++) for (var ix = 0; ix < dam.BW; ix++)
            {
                var cz = dam.BZ0 + (iy + .5f) * .5f;
                dam.Wall[iy * dam.BW + ix] = Math.Abs(cz - z0) < .5f;
                dam.Below[iy * dam.BW + ix] = cz > z0 + .5f;
            }
            const int n = 200;
            // The table starts at 30.55 in 5 cm steps, with a constant area of 762 × 50 = 38100
            // m². Volume is therefore linear in height: entry 20 (31.55) holds 38100 m³. The 200
            // entries reach 40.50.
            var curve = new StorageCurve { H0 = 30.55f, Dh = .05f, V = new float[n], A = new float[n], Out = new float[n] };
            for (var i = 0; i < n; i++) { curve.V[i] = 762 * 50 * (i * .05f); curve.A[i] = 762 * 50; }
            var pool = new Storage { Key = key, Kind = StorageKind.Reservoir,
                X0 = 1230f, Z0 = z0 - 200f, W = 50, H = 50, E = new byte[2500],
                Curve = curve, T = 0, Q = 26.9f };
            // The pool grid is 50 by 50 with 4 m spacing in x. Each byte grows by 10 for every 4 m
            // a column lies beyond 8 m from x = 1330, capped at 254. Column 0 (x 1232, 90 m past
            // the band) gets ceil(22.5) × 10 = 230, and column 25 (x 1332) gets 0.
            for (var i = 0; i < pool.E.Length; i++)
            {
                var x = pool.X0 + (i % 50 + .5f) * 4;
                var d = Math.Max(0f, Math.Abs(x - 1330f) - 8f);
                pool.E[i] = (byte)Math.Min(254, Mathf.CeilToInt(d / 4f) * 10);
            }
            dam.Pool = pool;
            // A breached dam gets its break time, gap width, sill and gap position on the wall
            // line before its tables are built.
            if (breached)
            {
                dam.BrokenAt = 0;
                dam.Gap = 11f;
                dam.Sill = 27.36f;
                dam.GapX = 1331f;
                dam.GapZ = z0;
            }
            // The stored volume is set from the requested level before the history is started and
            // before Tables and Derive run, so those see a filled pool.
            pool.V = pool.VolumeAt(level);
            dam.History.Start(0, new float[1], new float[1]);
            Tables(dam);
            Dams.Derive(dam);
            // Down mirrors the breached flag, and the stamp matches the 640-cell dam box.
            return new Site { Dam = dam, Stamp = new float[640], Down = breached, Instant = 0 };
        }

        // A footprint 120 cells square around the dam: 0 before the line at z1, 1 past it,
        // -1 on it.
        static (Cofferdams.Raster, int[]) Patch(float z0, float z1)
        {
            // The raster covers x from 1300 and z from 30 m before z0. Rows are .5 m apart,
            // judging by the row-centre step.
            var look = new Cofferdams.Raster { X0 = 1300f, Z0 = z0 - 30, W = 120, H = 120 };
            var sand = new int[look.W * look.H];
            for (var i = 0; i < sand.Length; i++)
            {
                // The band around z1 is 1 m wide. With z0 = -238 and z1 = -234, rows 67 and 68
                // (centres -234.25 and -233.75) get -1, row 66 (-234.75) gets 0 and row 69
                // (-233.25) gets 1.
                var zc = look.Z0 + (i / look.W + .5f) * .5f;
                sand[i] = zc < z1 - .5f ? 0 :
                    zc > z1 + .5f ? 1 : -1;
            }
            return (look, sand);
        }

        static float LevelNow(Dams.Dam d, double t)
        {
            // The level is read by passing the volume StoredOnGrid gives for time t through the
            // pool's storage curve.
            return d.Pool.Curve.LevelOf(Dams.StoredOnGrid(d, t));
        }

        // A breached dam closed again by a wall 4 m below or above its breach: the same record,
        // the wall keyed its own, the pool held from then on and read back either way.
        internal static bool RebuiltTest(out string said)
        {
            var words = "";
            var yes = Isolated(() =>
            {
                var ok = true;
                var notes = new List<string>();
                // A dz of 4 puts the new wall at -234, past the old line on the DownZ side
                // ("below"). A dz of -4 puts it at -242 ("above").
                foreach (var dz in new[] { 4f, -4f })
                {
                    var z0 = -238f + dz;
                    // The breached dam always stands at -238; only the new wall's line moves with
                    // dz.
                    var site = Body(-238, 34.42f, true, 33.58f);
                    var dam = site.Dam;
                    sites.Add(site);
                    var keyA = dam.Key;
                    // The checks require the level at 0.5 s to exceed the level at 1 s by more
                    // than 1 mm, meaning the pool is draining through the gap before the reclose.
                    var standing = LevelNow(dam, 0.5);
                    var after = LevelNow(dam, 1.0);
            var (look, sand) = Patch(-238, z0);
                    Site found = BodyOf(look, sand, 0, 1330f, z0, 1);
                    // The checks require key8 to equal the dam's key when the wall moves 4 m
                    // downstream. Upstream the comparison is with key8 itself and always holds.
                    var key8 = WaterKey.Of("DM", 7, dam.River,
                        WaterKey.Cell(1330f, 8f), WaterKey.Cell(z0, 8f));
                    // The wall key returned here must differ from the dam's key, so the rebuilt
                    // wall is keyed on its own while the dam keeps its key.
                    var wall = Unclaimed(key8, 7, dam.River, 1330f, z0);
                    // If BodyOf found nothing, the reclose is still run on the test's own site,
                    // but the found == site check then fails the test.
                    Reclose(found ?? site, dam, wall, 1330f, z0, 1);
                    // The level at 1 s must match the pre-close reading within 1 mm, and the level
                    // at 2 s must be higher: once closed, the pool stops falling and fills.
                    var closed = LevelNow(dam, 1);
                    var later = LevelNow(dam, 2);

                    const int n = 200;
            // A second table with 40000 m² from 30.00 stands in for the new wall's footprint.
            // Carried must move the same volume above 30.55 into it, to within 1 m³.
            var curve = new StorageCurve {
                H0 = 30f, Dh = .05f, V = new float[n], A = new float[n], Out = new float[n] };
            for (var i = 0; i < n; i++) { curve.V[i] = 40000f * (i * .05f); curve.A[i] = 40000f; }
                    var pools = new Storage { Curve = curve };
                    var changeWant = Dams.StoredOnGrid(dam, 1) - dam.Pool.VolumeAt(30.55f);
                    var carrying = Carried(dam, pools, 1);
                    var level = curve.LevelOf(carrying);
                    var change = carrying - pools.VolumeAt(30.55f) - changeWant;
                    // The payload is parsed twice. With the last flag false, the record gives the
                    // new wall, two walls and WallSince 1.0. With it true, the checks expect the
                    // first wall's key and a count of one.
                    var back = Dams.Parse(dam.Key, dam.Id, Dams.Payload(dam), false, false);
                    var mid = Dams.Parse(dam.Key, dam.Id, Dams.Payload(dam), false, true);

                    ok &= found == site && dam.Key.Equals(keyA) && dam.Id == 3 && dam.Whole
                        && dam.Walls == 2 && !wall.Equals(keyA)
                        && key8.Equals(dz > 0 ? keyA : key8)
                        && Math.Abs(after - closed) < 1e-3f && standing > after + 1e-3f
                        && later > closed + 1e-3f && Math.Abs(change) < 1
                        && sites.Count == 1 && !site.Down
                        && back != null && back.Key.Equals(keyA) && back.WallKey.Equals(wall)
                        && back.Walls == 2 && back.WallSince == 1.0
                        && mid != null && mid.WallKey.Equals(keyA) && mid.Walls == 1;
                    notes.Add(FormattableString.Invariant(
                        $"{(dz > 0 ? "4 m below" : "4 m above")} the breach: {(found == site ? "dam 3's body" : "NO BODY")} ({(dz > 0 ? "its water through the gap" : "in its pool, under its level")}), key {dam.Key} kept, ") +
                        FormattableString.Invariant(
                        $"wall {dam.WallOrKey} (its {Dams.Nth(dam.Walls)}{(key8.Equals(keyA) ? ", dam 3's own 8 m cell, counted on" : "")}); its pool {standing:0.000} at 0.5 s, {after:0.000} at 1 s falling, {closed:0.000} once closed ({(closed - after) * 1000:+0.0;-0.0} mm), ") +
                        FormattableString.Invariant(
                        $"{later:0.000} a second on; the new wall's tables (another footprint, 4 ha from 30.00) carry its water on, {changeWant:0} m³ over 30.55 ({change:+0.0;-0.0} m³), at {level:0.000}; read back: wall {back?.WallOrKey}, its {Dams.Nth(back != null ? back.Walls : 0)}; as an older game reads it, its first ({mid?.WallOrKey})"));
                    // Clearing after each pass is what lets the sites.Count == 1 check hold on the
                    // second pass.
                    sites.Clear();
                }

                // A wall across a whole dam's pool is not taken as that dam's body.
                var whole = Body(-238, 34.42f, false, 33.58f);
                // An unbreached dam at -238 with a wall line at -242, asked at time 120: BodyOf
                // must return null.
                sites.Add(whole);
                var (look8, sand8) = Patch(-238, -242);
                Site edge = BodyOf(look8, sand8, 0, 1330f, -242, 120);
                ok &= edge == null;
                notes.Add(edge == null ? "a wall across a whole dam's pool: a body of its own" :
                    "a wall across a whole dam's pool TAKEN as its body");

                words = string.Join("; ", notes);
                return ok;
            });
            said = words;
            return yes;
        }

        // One body taken down twice, its pool not drained 2 s later, and closed again each
        // time: first by a wall 4 m above, then where the first stood. One record throughout,
        // the key kept, each wall keyed its own.
        internal static bool KeptTest(out string said)
        {
            var words = "";
            var yes = Isolated(() =>
            {
                var site = Body(-238, 34.42f, false, 33.58f);
                var dam = site.Dam;
                sites.Add(site);
                var keyA = dam.Key;
                // The list starts with the dam's current wall key, so each new wall is checked
                // against every earlier one, the original included.
                var carried = new List<WaterKey> { dam.WallOrKey };
                var levels = new List<float>();
                var ok = true;
                double t = 1;
                // The first break is at t = 1 and is looked at and closed at t = 3 on a line at
                // -242. The second break is at t = 5 and is closed at t = 7 back on the original
                // line at -238.
                foreach (var dz in new[] { -242f, -238f })
                {
                    // The breach fields are set inside the callback given to Carry, not before it.
                    Carry(site, t, () =>
                    {
                        dam.BrokenAt = t;
                        dam.Gap = 20;
                        dam.Sill = 27;
                    });
                    site.Down = true;
                    t += 2;
                    var drained = Drained(dam, t);
                    var (look, sand) = Patch(-238, dz);
                    Site found = BodyOf(look, sand, 0, 1330f, dz, t);
                    var wall = Unclaimed(WaterKey.Of("DM", 7, dam.River,
                        WaterKey.Cell(1330f, 8f), WaterKey.Cell(dz, 8f)), 7, dam.River,
                        1330f, dz);
                    // The level is read before Reclose and again after it in the check; the two
                    // readings must match within 1 mm.
                    var level = LevelNow(dam, t);
                    if (found != null) Reclose(found, dam, wall, 1330f, dz, t);
                    levels.Add(level);
                    ok &= !drained && found == site && dam.Key.Equals(keyA)
                        && Math.Abs(LevelNow(dam, t) - level) < 1e-3
                        && !site.Down && dam.Whole && !carried.Contains(wall);
                    carried.Add(wall);
                    t += 2;
                }
                var back = Dams.Parse(dam.Key, dam.Id, Dams.Payload(dam), false, false);
                // Three walls means the original plus one for each pass, and the parsed record's
                // wall must be the last one added.
                ok &= sites.Count == 1 && dam.Walls == 3
                    && back != null && back.Key.Equals(keyA) && back.Walls == 3
                    && back.WallKey.Equals(carried[2]);
                words = FormattableString.Invariant(
                    $"the body {keyA}: its wall taken down, its pool at {levels[0]:0.000} 2 s later (not drained: it stays) when a second wall closes it 4 m above ({carried[1]}); taken down again, at {levels[1]:0.000} 2 s later when a third closes it where the first stood ({carried[2]}, its 8 m cell the body's own, counted on); ") +
                    FormattableString.Invariant(
                    $"one record throughout ({sites.Count}), its key {dam.Key}, {dam.Walls} walls, each wall's key its own ({carried.Distinct().Count()} of {carried.Count}); read back: {back?.Walls} walls, the last {back?.WallOrKey}");
                return ok;
            });
            said = words;
            return yes;
        }

        // Cuts between the runs of dams in a series, and the crest each pair's cut runs along.
        internal static bool SeriesTest(out string said)
        {
            var notes = new bool[3];
            // 21 m of water between them: a cut over each pair.
            var one = Split(new List<int> { 0, 1, 2 }, Outfalls(), new List<int> { 20, 42, 28 }, notes);
            // 3 m: one cut over the barrier between them.
            var close = Split(new List<int> { 0, 1, 2 }, Outfalls(), new List<int> { 20, 6, 28 }, notes);
            // Back to the water it left: no cut.
            var parts = Split(new List<int> { 0, 1, 0 }, Outfalls(), new List<int> { 20, 42, 20 }, notes);
            // 21 m of water gives cuts 0→1 and 1→2, the first crossing nothing and the second with
            // a dry level of 32.5. 3 m gives one cut 0→2 crossing run 1. A run that returns to 0
            // gives no cut.
            var ok = one.Count == 2 && one[0].Up == 0 && one[0].Down == 1 &&
                one[1].Up == 1 && one[1].Down == 2 && one[0].Cross.Count == 0 &&
                one[1].Dry.Level == 32.5f && close.Count == 1 && close[0].Up == 0 &&
                close[0].Down == 2 && close[0].Cross.Contains(1) && parts.Count == 0;

            // On a grid of their own: three basins at 28 m between walls at 34 m and 33.5 m,
            // banks of 36 m on either side.
            const int nx = 80, nz = 20;
            // Rows below 4 or from 16 up are bank. Columns 20 and 21 are the 34 m wall, and
            // columns ReconciledKept and 65 are at 33.5. Only cells at 28 are sorted into the
            // three basins, split at column 20 and at ReconciledKept.
            const float A = 36, B = 34, C = 33.5f, D = 28;
            var big = new float[nx * nz];
            var cells = new[] { new List<int>(), new List<int>(), new List<int>() };
            for (var i = 0; i < nx * nz; i++)
            {
                var gx = i % nx;
                var iz = i / nx;
                var dwelling = iz < 4 || iz >= 16;
                big[i] = dwelling ? A : gx == 20 || gx == 21 ? B :
                    gx == ReconciledKept || gx == 65 ? C : D;
                if (!dwelling && big[i] == D) cells[gx < 20 ? 0 : gx < ReconciledKept ? 1 : 2].Add(i);
            }
            List<float> Crest(int up, int down, bool fenced)
            {
                // Sides takes the two basins' cells and returns the span between them with its
                // thin and thick sides. CrestEdges turns those into cut edges whose Z is rounded
                // to the centimetre, deduplicated and sorted.
                var span = Sides(nx, nz, big, cells[up], cells[down], fenced, out var thin, out var thick);
                var cuts = CrestEdges(nx, nz, span, thin, thick);
                return cuts.Select(c => Mathf.Round(c.Z * 100) / 100).Distinct()
                    .OrderBy(v => v).ToList();
            }
            var over = Crest(0, 1, false);
            var cubby = Crest(1, 2, true);
            var alone = Crest(1, 2, false);
            // The 0→1 crest must start at 34 and never touch 33.5. The fenced 1→2 crest must start
            // at 33.5 without reaching 34, and the unfenced one must not reach 34 either.
            var races = over.Count > 0 && over[0] == 34 && !over.Contains(33.5f) &&
                cubby.Count > 0 && cubby[0] == 33.5f && !cubby.Contains(34) && !alone.Contains(34);
            said = FormattableString.Invariant($"21 m of water between two walls: {one.Count} cuts ({string.Join(", ", one.Select(c => $"{c.Up} over {c.Down}{(c.Up != 0 ? ", fenced" : "")}"))}); 3 m: {close.Count} (its middle water in the barrier); back to the water it left: {parts.Count}; ") +
                FormattableString.Invariant($"the upper dam's crest runs {string.Join(", ", over.Select(v => v.ToString("0.00", CultureInfo.InvariantCulture)))}; the lower's {string.Join(", ", cubby.Select(v => v.ToString("0.00", CultureInfo.InvariantCulture)))} ") +
                FormattableString.Invariant($"(unfenced: {string.Join(", ", alone.Select(v => v.ToString("0.00", CultureInfo.InvariantCulture)))})");
            return ok && races;
        }

        // How soon a wall's record follows its last piece: with the pieces waking the sweep,
        // within a settle and a frame; without, after two sweeps past it. With no events at
        // all the clock sweeps ten times in 20 s.
        internal static bool LatencyTest(out string said)
        {
            // Sweeps 1/30 s apart; the latency is the time from the last piece to the sweep
            // that caught it.
            float Stamped(float[] pieces, bool events)
            {
                // Each run uses a fresh clock. The loop steps one frame at a time until 10 s past
                // the last piece.
                var clock = new Cofferdams.LookClock();
                var next = 0;
                var quiet = 0;
                var last = pieces[pieces.Length - 1];
                for (var w = 0f; w < last + 10f; w += 1 / 30f)
                {
                    while (events && next < pieces.Length && pieces[next] <= w) clock.Event(pieces[next++]);
                    if (clock.Due(w, out var changed))
                    {
                        // Sweeps before the last piece reset the count. After it, the run ends at
                        // the second sweep, or at the first one that reports a change when events
                        // are on.
                        if (w < last) quiet = 0;
                        else if (++quiet >= 2 || (events && changed)) return w - last;
                    }
                }
                // Infinity means no sweep caught the last piece within the 10 s window.
                return float.PositiveInfinity;
            }
            var latency = new List<float>();
            var fleetLatency = new List<float>();
            float kitLatency, kitFleet;
            // There are 40 bursts starting 50 ms apart from 5 s. Each burst has 10 pieces about 33
            // ms apart, so the last piece falls about 0.3 s after the start.
            for (var k = 0; k < 40; k++)
            {
                var start = 5 + k * .05f;
                var pieces = Enumerable.Range(0, 10).Select(i => start + i * .0333f).ToArray();
                latency.Add(Stamped(pieces, true));
                fleetLatency.Add(Stamped(pieces, false));
            }
            // A slower sequence of six pieces 1.2 s apart, from 5.3 s to 11.3 s.
            var kit = Enumerable.Range(0, 6).Select(i => 5.3f + i * 1.2f).ToArray();
            kitLatency = Stamped(kit, true);
            kitFleet = Stamped(kit, false);
            // No events at all: the sweeps the clock makes by itself in 20 s.
            var floor = new Cofferdams.LookClock();
            var scans = 0;
            for (var w = 0f; w < 20; w += 1 / 30f)
                if (floor.Due(w, out _)) scans++;

            // The 0.5336667 s bound is a 500 ms settle plus one 1/30 s frame with a little slack.
            // The event-free runs must take at least 1.9666667 s, one frame short of 2 s.
            var ok = latency.Max() <= .5336667f &&
                kitLatency <= .5336667f &&
                scans == 10 && fleetLatency.Min() >= 1.9666667f;
            said = FormattableString.Invariant($"a kit's wall: its record {latency.Average() * 1000:0} ms after its last piece on average, {latency.Max() * 1000:0} at worst ({500f:0} settle + a frame; x49f's two sweeps {fleetLatency.Average() * 1000:0}, {fleetLatency.Min() * 1000:0} to {fleetLatency.Max() * 1000:0}); ") +
                FormattableString.Invariant($"a wall by hand: {kitLatency * 1000:0} ms (x49f {kitFleet * 1000:0}); no events: {scans} sweeps in 20 s");
            return ok;
        }

        // The zones a pool depends on: its own and those its way round walks through, not one
        // 300 m off; and a dam's spilling carried over only from a record it replaces.
        internal static bool DependsTest(out string said)
        {
            var look = new Storage.Footprint { X0 = -512, Z0 = -512, W = 256, H = 256 };
            // Only the 8 by 8 cells in the footprint's first rows and columns are flooded, at 31.
            // Every other cell is unflooded at infinity.
            var flood = new Storage.Flooded { E = new float[256 * 256] };
            for (var i = 0; i < flood.E.Length; i++)
                flood.E[i] = i % 256 < 8 && i / 256 < 8 ? 31 : float.PositiveInfinity; // 8x8 cells
            var drain = new int[256 * 256];
            for (var i = 0; i < drain.Length; i++) drain[i] = -1;
            // Cell 5128 is row 20, column 8. The four links carry it through 5129, 5130, 5131 and
            // 5132, and every other cell drains nowhere (-1).
            var withWay = 5128;
            flood.WayRoundCell = withWay;
            for (var k = 0; k < 4; k++) drain[withWay + k] = withWay + k + 1;
            var deps = Dependencies(look, flood, drain);
            var here = CurrentField.Key(ZoneOf(-500f), ZoneOf(-500f));      // the pool's own
            var nearby = CurrentField.Key(ZoneOf(-200f), ZoneOf(-200f)); // zone 300 m off: no
            // The set must hold the pool's own zone, leave out the one 300 m away, and have at
            // most four zones.
            var ok = deps.Contains(here) && !deps.Contains(nearby) && deps.Count <= 4;

            var nothing = new Dams.Dam { Spilling = false };
            var falling = new Dams.Dam { Spilling = true };
            var a = Dams.SpillingAfter(falling, falling, nothing); // the server's own record: still spilling
            var b = Dams.SpillingAfter(new Dams.Dam(), falling, nothing); // a record replacing it: spilling
            var c = Dams.SpillingAfter(new Dams.Dam(), null, null); // a new one
            // Spilling must carry over when the previous record was spilling, whether the record
            // passed in is the same object or a new one. With no earlier records it must not carry
            // over.
            ok &= a && b && !c;
            said = FormattableString.Invariant($"a pool of 64 cells in a 1 km box's corner and its way round's walk: {deps.Count} zones it depends on (its own {(deps.Contains(here) ? "in" : "OUT")}, one 300 m off {(deps.Contains(nearby) ? "IN" : "out")}); ") +
                FormattableString.Invariant($"spilling: the server's own record {(a ? "still spilling" : "RESET")}, a record replacing it {(b ? "spilling" : "RESET")}, a new one {(c ? "SPILLING" : "not news")}");
            return ok;
        }
    }
}
