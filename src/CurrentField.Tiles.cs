/*
 * Answers point queries about moving water (fast water nearby, whirlpool strength, tidal races as
 * text, depth) from the live field, and builds the 16 by 16 tiles of 4 m cells that the depth
 * queries read. A tile is built from a solved window that spans 64 cells per side plus Margin.
 * Solve takes depth from the ground and gives each wet cell its nearest line, then splits the wet
 * cells into connected areas. It holds cells near fed lines at their line's head, spreads those
 * heads and over-relaxes the rest. Build then blends flow across window edges and adds riffles,
 * bends, jets, sea exposure, bank direction and cliffs. WindowFor keeps up to 16 solved windows
 * and evicts the least recently used one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class CurrentField
    {
        // Whether water faster than `speed` runs in the 64 m square around
        // `centre`: a river line inside it, the tide nearby or a whirlpool.
        // `sure` stays false while the field or the sea is not known yet.
        internal static bool FastWater(Vector3 centre, float speed, out bool sure)
        {
            // Live is read once, so every step below works on the same field.
            Field live = Live;
            sure = false;
            if (live == null || !live.Ready) return false;
            // The square runs 32 m each side of centre, so it always overlaps exactly two 64 m
            // buckets per axis; for example centre.x 100 gives x0 68 and buckets 1 and 2.
            float x0 = centre.x - 32f, z0 = centre.z - 32f;
            for (int cx = (int)Math.Floor(x0 / 64f);
                 cx <= (int)Math.Floor((x0 + 64f) / 64f); cx++)
                for (int cz = (int)Math.Floor(z0 / 64f);
                     cz <= (int)Math.Floor((z0 + 64f) / 64f); cz++)
                {
                    List<int> lined;
                    // Grid maps a bucket key to indices into Points; a bucket with no entry holds
                    // no points.
                    if (!live.Grid.TryGetValue(Key(cx, cz), out lined)) continue;
                    foreach (int i in lined)
                    {
                        Point p = live.Points[i];
                        // A point counts only if it is neither shadowed nor dry and lies in the
                        // half-open square. Its speed, scaled by the Speed setting, must also
                        // reach the threshold, and the first such point settles the answer for
                        // certain.
                        if (!p.Shadowed && !p.Dry && p.X >= x0 && p.X < x0 + 64f
                            && p.Z >= z0 && p.Z < z0 + 64f
                            && p.Speed * Speed.Value >= speed)
                        {
                            sure = true;
                            return true;
                        }
                    }
                }
            // With no fast line point the sea decides; while it is unsolved the answer is false,
            // and it is only sure once SeaDone is set.
            OceanCurrents sea = live.Sea;
            if (sea == null) { sure = live.SeaDone; return false; }
            sure = true;
            // The tide is probed at nine spots 21 m apart around centre, and only while Tides is
            // positive; each probe is scaled by NorthIce.Stream and compared with a fixed 0.6, not
            // with speed.
            if (Tides.Value > 0f)
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (sea.TideAt(centre.x + 21f * dx,
                                       centre.z + 21f * dz).magnitude
                                * NorthIce.Stream(centre.x + 21f * dx,
                                                  centre.z + 21f * dz) >= 0.6f)
                            return true;
            // Last, any whirlpool within 45 m of centre counts; without pools the answer is a sure
            // false.
            Whirlpools pools = live.Pools;
            return pools != null && pools.Within(centre.x, centre.z, 45f);
        }


        // The whirlpools' strength at a point, or the dams' eye there where
        // that is stronger.
        internal static float EyeAt(Vector3 point)
        {
            // The dams' eye is returned as it is when there is no field or no pools.
            float intensity = Dams.EyeAt(point.x, point.z);
            Field live = Live;
            if (live == null || live.Pools == null) return intensity;
            float strength;
            // Apply runs only for its strength output; the flow it returns is dropped.
            live.Pools.Apply(point.x, point.z, Vector2.zero, out strength);
            // The dams' intensity competes only when positive, so an intensity of 0 returns the
            // whirlpool strength alone.
            return intensity > 0f ? Math.Max(strength, intensity) : strength;
        }

        /// <summary>
        /// Same as EyeAt above, but also reports the pools' strait and draw using the Grip setting;
        /// strait stands in for the whirlpool strength.
        /// </summary>
        internal static float EyeAt(Vector3 point, out float strait, out Vector2 draw)
        {
            float intensity = Dams.EyeAt(point.x, point.z);
            // Both outputs are zeroed first so the early return leaves them defined.
            strait = 0f; draw = Vector2.zero;
            Field live = Live;
            if (live == null || live.Pools == null) return intensity;
            live.Pools.Apply(point.x, point.z, Vector2.zero, Whirlpools.Grip.Value, out strait, out draw);
            if (intensity <= 0f) return strait;
            return Math.Max(strait, intensity);
        }

        // True if a whirlpool within reach of the point turns the water at its
        // centre or on the rings around it.
        internal static bool WhirlpoolNear(Vector3 point, float reach)
        {
            Field live = Live;
            Whirlpools pools = live != null ? live.Pools : null;
            // A spot counts as turning when the pools' flow there exceeds 0.5 in magnitude
            // (squared 0.25) or any pull remains; it is only called after pools is known to be
            // non-null.
            bool Turning(float x, float z)
            {
                float pull;
                return pools.Apply(x, z, Vector2.zero, out pull).sqrMagnitude > 0.25f || pull > 0f;
            }
            if (pools == null || pools.Count == 0
                || !pools.Within(point.x, point.z, reach)) return false;
            // The spots are cached until the pools are replaced.
            if (!ReferenceEquals(spotsOf, pools))
            {
                spots = pools.Spots();
                spotsOf = pools;
            }
            foreach (Vector3 spot in spots)
            {
                // Each spot holds its x in .x, its z in .y and a size in .z; spots further than
                // reach plus that size are skipped.
                float ddx = spot.x - point.x, ddz = spot.y - point.z;
                if (ddx * ddx + ddz * ddz > (reach + spot.z) * (reach + spot.z)) continue;
                // Slot 0 probes the centre; slots 1 to 4 probe at half the size towards 90, 180,
                // 270 and 0 degrees, and slots 5 to 8 probe at the full size towards the diagonals
                // (an extra π/4).
                for (int slot = 0; slot < 9; slot++)
                {
                    float off = slot == 0 ? 0f
                        : (slot <= 4 ? 0.5f : 1f) * spot.z;
                    float angle = slot * Mathf.PI / 2f + (slot > 4 ? 0.7853982f : 0f);
                    if (Turning(spot.x + off * Mathf.Cos(angle),
                                spot.y + off * Mathf.Sin(angle))) return true;
                }
            }
            return false;
        }

        // The strongest tidal races within reach of a point, and the
        // whirlpools nearby, as text.
        internal static string Races(Vector3 around, float reach = 1000f)
        {
            Field live = Live;
            // No races can be listed before the sea is solved, so a message is returned.
            if (live == null || live.Sea == null) return "the sea isn't solved yet (it takes a few seconds after loading)";
            List<ValueTuple<float, float, float>> found = new List<ValueTuple<float, float, float>>();
            // Samples a 48 m lattice over the square around the point and keeps only samples
            // inside the reach circle; the default 1000 m reach gives 42 samples per axis.
            for (float x = around.x - reach; x <= around.x + reach; x += 48f)
                for (float z = around.z - reach; z <= around.z + reach; z += 48f)
                {
                    if ((x - around.x) * (x - around.x) + (z - around.z) * (z - around.z) > reach * reach) continue;
                    float magnitude = live.Sea.TideAt(x, z).magnitude * Tides.Value;
                    // The first cut is applied before the NorthIce factor and the second after it,
                    // so a sample needs more than 0.1 both with and without that factor.
                    if (magnitude <= 0.1f) continue;
                    magnitude *= NorthIce.Stream(x, z);
                    if (magnitude > 0.1f) found.Add(new ValueTuple<float, float, float>(magnitude, x, z));
                }
            List<ValueTuple<float, float, float>> named = new List<ValueTuple<float, float, float>>();
            // Greedy choice: races are taken strongest first, and one is kept only if it lies more
            // than 400 m (160000 m squared) from every race already kept, up to five.
            foreach (ValueTuple<float, float, float> race in found.OrderByDescending(r => r.Item1))
            {
                if (named.Count >= 5) break;
                if (named.All(k => (k.Item2 - race.Item2) * (k.Item2 - race.Item2)
                    + (k.Item3 - race.Item3) * (k.Item3 - race.Item3) > 160000f)) named.Add(race);
            }
            // The whirlpool listing goes on its own line whenever pools exist, even when no race
            // is found.
            string whirls = live.Pools != null ? "\n" + live.Pools.Near(around, reach) : "";
            if (named.Count == 0)
                return string.Format("no tidal races within {0:0} km (no strait here feeds an inner sea){1}",
                    reach / 1000f, whirls);
            // The reach is printed in whole km, so 1500 m rounds to 2 km; each race gives its
            // speed, position, distance and compass bearing from the query point.
            return string.Format("tidal races within {0:0} km (m/s at full flood): ", reach / 1000f) + string.Join("; ",
                named.Select(r =>
                {
                    Vector2 bearing = new Vector2(r.Item2 - around.x, r.Item3 - around.z);
                    return string.Format("{0:0.00} at ({1:0}, {2:0}), {3:0} m {4}",
                        r.Item1, r.Item2, r.Item3, bearing.magnitude, Commands.Compass(bearing));
                })) + whirls;
        }

        // The water depth at a point, blended between the four nearest cells;
        // where no tile is solved it falls back to Spread.
        internal static bool TryGetDepth(Vector3 point, out float depth)
        {
            // The whole lookup sits inside one Perf sample that is disposed on every return path.
            using (Perf.Outer sample = Perf.Lookup())
            {
            Vector2 channel;
            // Still water behind a cofferdam takes precedence; it counts as water only above 0.02
            // m, though depth is reported either way.
            if (Cofferdams.Any && Cofferdams.Still(point, out channel, out depth))
                return depth > 0.02f;
            depth = 0f;
            Field f = Live;
            Cell own;
            // Falls back to Spread when there is no ready field, when the cell's tile is not built
            // or when its flow is NaN; cells are 4 m, hence the division.
            if (f == null || !f.Ready || !CellAt(f, (int)Math.Floor(point.x / 4f),
                (int)Math.Floor(point.z / 4f), out own) || float.IsNaN(own.River.x))
                return Spread(point, out channel, out depth);
            // Shifting by half a cell puts cell centres at whole u and v, so the four cells around
            // the point are blended bilinearly; for example x 12 gives u 2.5, ix 2 and fx 0.5.
            float u = point.x / 4f - 0.5f, v = point.z / 4f - 0.5f;
            int ix = (int)Math.Floor(u), iz = (int)Math.Floor(v);
            float fx = u - ix, fz = v - iz;
            float total = 0f, sum = 0f;
            for (int dz = 0; dz <= 1; dz++)
                for (int dx = 0; dx <= 1; dx++)
                {
                    Cell cell;
                    // Cells with no tile or NaN flow drop out, and the remaining weights are
                    // renormalised through total.
                    if (!CellAt(f, ix + dx, iz + dz, out cell) || float.IsNaN(cell.River.x)) continue;
                    float weight = (dx == 0 ? 1f - fx : fx) * (dz == 0 ? 1f - fz : fz);
                    sum += cell.Depth * weight;
                    total += weight;
                }
            depth = total > 0f ? sum / total : own.Depth;
            return true;
            }
        }

        // The depth at a point plus the river level, the net's rise and the
        // funnels' dip there.
        internal static bool WaterDepth(Vector3 point, out float depth)
        {
            Vector2 channel;
            if (Cofferdams.Any && Cofferdams.Still(point, out channel, out depth))
                return depth > 0.02f;
            depth = 0f;
            Field f = Live;
            Cell counted;
            if (f == null || !f.Ready || !CellAt(f, (int)Math.Floor(point.x / 4f),
                (int)Math.Floor(point.z / 4f), out counted) || float.IsNaN(counted.River.x))
                return Spread(point, out channel, out depth);
            // TryGetDepth repeats the checks above and then succeeds, and only then are the river
            // level, the net's rise and the funnels' dip added; on the Spread fallback none of
            // them is added.
            if (!TryGetDepth(point, out depth)) return false;
            depth += RiverLevels.Here(point.x, point.z) + WaterNet.Up(point.x, point.z) - Funnels.Dip(point.x, point.z);
            return true;
        }


        // The cell at grid position (gx, gz), if its tile has been built.
        static bool CellAt(Field f, int gx, int gz, out Cell cell)
        {
            cell = default(Cell);
            // Floor division keeps negative indices in the right tile: gx -1 gives wx -1 and local
            // column 15.
            int wx = (int)Math.Floor(gx / 16.0), wz = (int)Math.Floor(gz / 16.0);
            Cell[] tile;
            // A null tile entry counts as a miss, and a diagnostics hook, when on, records hits
            // and misses alike.
            bool hit = f.Tiles.TryGetValue(Key(wx, wz), out tile) && tile != null;
            if (Diagnostics.On) Diagnostics.TileLookup(hit);
            if (!hit) return false;
            // Cells are stored row by row: local z times 16 plus local x.
            cell = tile[(gz - wz * 16) * 16 + gx - wx * 16];
            return true;
        }

        // Builds a tile of 16 by 16 cells: flow and depth, with riffles, bends,
        // jets, the sea's share and the shore added.
        static Cell[] Build(Field f, long key)
        {
            // Builds are counted only when f is the same object as field.
            if (ReferenceEquals(f, field)) Diagnostics.TileBuilt();
            // The high 32 bits of the key are the tile x and the low 32 bits the tile z.
            int wx = (int)(key >> 32), wz = (int)unchecked((uint)key);
            // A window covers 4 by 4 tiles, so tile wx lies in window floor(wx / 4); tile -1 falls
            // in window -1.
            Window window = WindowFor(f, (int)Math.Floor(wx / 4.0), (int)Math.Floor(wz / 4.0));
            Cell[] tile = new Cell[16 * 16];
            OceanCurrents sea = f.Sea;
            Point[] points = f.Points;
            for (int y = 0; y < 16; y++)
                for (int col = 0; col < 16; col++)
                {
                    // c and r index the window's arrays, so the window's origin, margin included,
                    // is subtracted.
                    int c = (wx * 16 + col) - window.X0, r = (wz * 16 + y) - window.Z0;
                    int o = r * WindowCells + c;
                    float bx = (wx * 16 + col + 0.5f) * 4f, bz = (wz * 16 + y + 0.5f) * 4f;
                    Cell cell = new Cell
                    {
                        River = Blended(f, window, wx * 16 + col, wz * 16 + y),
                        Depth = Math.Max(0f, window.Depth[o]), Line = -1
                    };
                    // Cells with NaN flow keep only their depth and Line -1.
                    if (float.IsNaN(cell.River.x)) { tile[y * 16 + col] = cell; continue; }
                    int line = window.Near[o];
                    if (line >= 0)
                    {
                        Point p = points[line];
                        // Line values are interpolated by T between the point and the next live
                        // one; with none after it, q is p itself.
                        int after = NextLive(points, p);
                        Point q = after >= 0 ? points[after] : p;
                        float t = window.T[o];
                        cell.Line = line;
                        cell.Size = Mathf.Lerp(p.Scale, q.Scale, t);
                        // Melt is indexed by the point's river; a river outside the array gets 0.
                        cell.Melt = p.River < f.Melt.Length ? f.Melt[p.River] : 0f;
                        // The estuary share is the sea's range, kept in full out to one
                        // interpolated half-width from the line and fading smoothly to zero at
                        // two.
                        if (sea != null)
                            cell.Estuary = sea.Range(bx, bz) *
                                (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                                    1f, 2f, window.Dist[o] / Math.Max(1f, Mathf.Lerp(p.HalfWidth, q.HalfWidth, t)))));
                        // A riffle: flow and depth swing along the line, fading off
                        // the centreline and where the mean depth is large.
                        float depth_fraction = window.Dist[o] / Math.Max(1f, cell.Size);
                        // 1 where the interpolated mean depth is at most 2.5, falling smoothly to
                        // 0 at 4 and beyond.
                        float wading_band = 1f - Mathf.SmoothStep(
                            0f, 1f, Mathf.InverseLerp(2.5f, 4f,
                            Mathf.Lerp(p.MeanDepth, q.MeanDepth, t)));
                        if (Riffles.Value && depth_fraction < 1f && p.Speed > 0.5f && p.Scale >= 3f
                            && !p.Lake && wading_band > 0f)
                        {
                            // At a ripple of 1 on the line the flow grows by 30% while depth
                            // shrinks by 30%; it fades with the square of the distance fraction.
                            float ripple = Mathf.Sin(2f * (float)Math.PI * Mathf.Lerp(p.Phase, q.Phase, t))
                                * (1f - depth_fraction * depth_fraction) * wading_band;
                            cell.River *= 1f + 0.3f * ripple;
                            cell.Depth *= 1f - 0.3f * ripple;
                        }
                        // Bends: a curving line pushes the flow towards its outer bank.
                        if (Bends.Value && depth_fraction < 1f && Math.Abs(p.Curve) > 0.0001f && !p.Lake)
                        {
                            // The push is capped at 0.33; for example depth 1 and curve 0.02 give
                            // 0.12 on the line.
                            float rho = Math.Min(0.33f, 6f * Math.Max(cell.Depth, 0.3f)
                                                * Math.Abs(p.Curve)) * (1f - depth_fraction * depth_fraction);
                            // (DZ, -DX) is perpendicular to the line direction, and the curve's
                            // sign chooses which bank.
                            Vector2 outer = new Vector2(p.DZ, -p.DX) * Math.Sign(p.Curve);
                            cell.River += outer * (cell.River.magnitude * rho);
                        }
                    }
                    // Jets act on every wet cell, also those with no nearby line.
                    cell.River = Jets(f, window, bx, bz, cell.River);
                    // Cells with no line are fully remote; for cells near a line, remoteness grows
                    // from 0 at 60 m to 1 at 180 m.
                    float remote = line < 0 ? 1f : Mathf.InverseLerp(60f, 180f, window.Dist[o]);
                    cell.Open = sea != null ? remote * sea.Fetch(bx, bz) : 0f;
                    // inside rises from 0 at 8 m from shore to 1 at 60 m, calm falls from 1 at
                    // flow 0.3 to 0 at 0.7, and Wind takes the larger of open-sea exposure and
                    // sheltered calm.
                    float inside = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                        8f, 60f, window.Shore[o]));
                    float calm = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                        0.3f, 0.7f, cell.River.magnitude));
                    cell.Wind = Math.Max(cell.Open, inside * calm);
                    // Open is positive only when sea exists, so sea is not null here.
                    if (cell.Open > 0f)
                        cell.Sea = sea.At(bx, bz) * (OceanSpeed.Value * cell.Open);
                    cell.Bank = BankAt(window, c, r);
                    // A cell is marked as cliff where HeadSlope exceeds 3.
                    cell.Cliff = HeadSlope(window, c, r) > 3f;
                    tile[y * 16 + col] = cell;
                }
            LeesFor(f, key);
            return tile;
        }

        // Lays the channel jets over a flow.  Each jet widens and fades downstream,
        // and lifts the flow along its bearing up to its own strength wherever the
        // line back to its source is wet all the way.
        static Vector2 Jets(Field f, Window window, float x, float z, Vector2 uv)
        {
            List<int> near;
            // Jets are looked up by the 64 m bucket holding the sample point.
            long key = Key((int)Math.Floor(x / 64f), (int)Math.Floor(z / 64f));
            if (f.JetGrid.Count == 0 || !f.JetGrid.TryGetValue(key, out near)) return uv;
            foreach (int i in near)
            {
                Jet jet = f.Jets[i];
                float ax = x - jet.X, az = z - jet.Z;
                float s = ax * jet.DX + az * jet.DZ;                 // downstream, metres
                if (s < -jet.Half || s > jet.Reach) continue;
                float bound = Math.Max(0f, s);                       // the core widens downstream
                float half = jet.Half + 0.2f * bound;
                float t = (az * jet.DX - ax * jet.DZ) / half;        // across the core, in half-widths
                if (t * t > 9f) continue;                            // three half-widths out
                // The spreading factor is 1 up to the source and halves at 30 half-widths
                // downstream (bound three times along); for example Half 5 gives 0.5 at 150 m. The
                // last factor fades the jet from 75% of its reach to zero at its reach.
                float along = 10f * jet.Half;
                float strength = jet.Speed * Mathf.Sqrt(along / (along + bound))
                    * Mathf.Exp(-t * t)                              // Gaussian across the stripe
                    * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.75f * jet.Reach, jet.Reach, bound)));
                if (strength < 0.01f) continue;
                // The core's bearing, veering across the fan so the stripe fans out downstream.
                Vector2 bearing = new Vector2(jet.DX - t * 0.2f * jet.DZ, jet.DZ + t * 0.2f * jet.DX).normalized;
                float along2 = Vector2.Dot(uv, bearing);
                if (along2 >= strength) continue;                    // the flow is already faster
                // The wet-line check runs only after the cheaper tests pass.
                if (!Clear(f, window, jet.X, jet.Z, x, z)) continue;
                // Only the component along the bearing is raised, exactly to strength; later jets
                // in the list see the flow already lifted by earlier ones.
                uv += bearing * (strength - along2);
            }
            return uv;
        }

        // True if every sample on the line between the two points is wet.
        static bool Clear(Field f, Window w, float x0, float z0, float x1, float z1)
        {
            float dx = x1 - x0, dz = z1 - z0;
            // Samples fall about every 6 m, excluding both ends, so lines shorter than 12 m have
            // no samples and count as clear.
            int steps = (int)(Mathf.Sqrt(dx * dx + dz * dz) / 6f);
            for (int i = 1; i < steps; i++)
            {
                float u = (float)i / steps, x = x0 + dx * u, z = z0 + dz * u;
                int col = (int)Math.Floor(x / 4.0) - w.X0, row = (int)Math.Floor(z / 4.0) - w.Z0;
                // Inside the window the solved depth decides; outside it the raw ground is
                // compared with the ocean level.
                bool wet = col >= 0 && row >= 0 && col < WindowCells && row < WindowCells
                    ? w.Depth[row * WindowCells + col] > 0.05f
                    : f.Ground(x, z) < f.Ocean - 0.05f;
                if (!wet) return false;
            }
            return true;
        }

        // The direction of the nearest dry ground within two cells, halved when
        // it is further than a diagonal step; zero where it lies on no clear side.
        static Vector2 BankAt(Window w, int col, int row)
        {
            // The two-cell border is skipped so the 5 by 5 neighbourhood stays inside the arrays.
            if (col < 2 || row < 2 || col >= WindowCells - 2 || row >= WindowCells - 2) return Vector2.zero;
            // Holds the squared distance, in cells, to the nearest dry cell: 1, 2, 4, 5 or 8.
            int nearest = int.MaxValue;
            for (int dr = -2; dr <= 2; dr++)
                for (int dc = -2; dc <= 2; dc++)
                    if ((dc != 0 || dr != 0) && w.Depth[(row + dr) * WindowCells + col + dc] <= 0.05f)
                        nearest = Math.Min(nearest, dc * dc + dr * dr);
            if (nearest == int.MaxValue) return Vector2.zero;
            float reach = Mathf.Sqrt(nearest);
            Vector2 sum = Vector2.zero;
            int count = 0;
            for (int dr = -2; dr <= 2; dr++)
                for (int dc = -2; dc <= 2; dc++)
                    if (dc * dc + dr * dr == nearest && w.Depth[(row + dr) * WindowCells + col + dc] <= 0.05f)
                    {
                        // Unit vectors towards every dry cell at that nearest distance are summed.
                        sum += new Vector2(dc, dr) / reach;
                        count++;
                    }
            // Dry cells on opposite sides cancel out; left and right together sum to zero, so no
            // side is clear.
            if (sum.magnitude < 0.5f * count) return Vector2.zero;
            Vector2 bearing = sum.normalized;
            int bc = Mathf.RoundToInt(bearing.x * reach), br = Mathf.RoundToInt(bearing.y * reach);
            // The rounded step along the mean bearing must land on a dry cell too.
            if (w.Depth[(row + br) * WindowCells + col + bc] > 0.05f) return Vector2.zero;
            // Full length for dry ground next door or on a diagonal; distances of two cells and
            // more are halved.
            return bearing * (nearest <= 2 ? 1f : 0.5f);
        }

        // A cell's flow, blended near a core's edge with what the neighbouring
        // solutions give there, so that tiles join smoothly.
        static Vector2 Blended(Field f, Window own, int gx, int gz)
        {
            int cx = (int)Math.Floor(gx / 64.0), cz = (int)Math.Floor(gz / 64.0);
            // The cell's own window gives the base flow; NaN flow is returned unblended.
            Vector2 flow = Current(f, own, gx - own.X0, gz - own.Z0);
            if (float.IsNaN(flow.x)) return flow;
            // EdgeBlend gives, per axis, a neighbouring core index and its share from the cell's
            // offset within its core.
            ValueTuple<int, float> acrossX = EdgeBlend(gx - cx * CoreCells, cx);
            ValueTuple<int, float> acrossZ = EdgeBlend(gz - cz * CoreCells, cz);
            float shareX = acrossX.Item2, shareZ = acrossZ.Item2;
            if (shareX <= 0f && shareZ <= 0f) return flow;
            // The weights follow a bilinear pattern: own (1 - sx)(1 - sz), x neighbour sx(1 - sz),
            // z neighbour (1 - sx)sz and diagonal sx sz; neighbours with NaN flow drop out.
            Vector2 sum = flow * ((1f - shareX) * (1f - shareZ));
            float total = (1f - shareX) * (1f - shareZ);
            void Add(int nx, int nz, float weight)
            {
                if (weight <= 0f) return;
                // Blending can solve a neighbouring window through the cache.
                Window other = WindowFor(f, nx, nz);
                Vector2 theirs = Current(f, other, gx - other.X0, gz - other.Z0);
                if (float.IsNaN(theirs.x)) return;
                sum += theirs * weight;
                total += weight;
            }
            Add(acrossX.Item1, cz, shareX * (1f - shareZ));
            Add(cx, acrossZ.Item1, (1f - shareX) * shareZ);
            Add(acrossX.Item1, acrossZ.Item1, shareX * shareZ);
            return sum / total;
        }

        /// <summary>
        /// Returns the solved window for a window index, solving and caching it on a miss; its
        /// origin is 64 cells per index step, less Margin.
        /// </summary>
        static Window WindowFor(Field f, int wx, int wz)
        {
            long key = Key(wx, wz);
            bool timed = ReferenceEquals(f, field);
            Window window;
            if (!f.Windows.TryGetValue(key, out window))
            {
                // Solve time is measured only for the current field.
                long start = timed ? Diagnostics.Timing() : 0;
                window = Solve(f, wx * 4 * 16 - Margin, wz * 4 * 16 - Margin);
                if (timed) Diagnostics.WindowSolved(start);
                // At most 16 windows are kept; before a new one is stored, the entry with the
                // oldest Used tick is removed.
                if (f.Windows.Count >= 16)
                    f.Windows.Remove(f.Windows.OrderBy(p => p.Value.Used).First().Key);
                f.Windows[key] = window;
            }
            else if (timed && Diagnostics.On) Diagnostics.WindowReused();
            // Used is refreshed on every call, hit or miss, which is what the eviction orders by.
            window.Used = DateTime.UtcNow.Ticks;
            return window;
        }

        // Solves the head over a square of cells: each wet cell takes the head of
        // the nearest line, held cells spread theirs over the wet cells they reach,
        // and over-relaxation smooths the rest between them.
        static Window Solve(Field f, int x0, int z0)
        {
            // Every per-cell array is WindowCells squared, stored row by row.
            Window w = new Window
            {
                X0 = x0, Z0 = z0,
                Depth = new float[WindowCells * WindowCells],
                Phi = new float[WindowCells * WindowCells],
                Dist = new float[WindowCells * WindowCells],
                T = new float[WindowCells * WindowCells],
                Near = new int[WindowCells * WindowCells],
                Held = new bool[WindowCells * WindowCells]
            };
            Point[] points = f.Points;
            // Rows run in parallel; each row writes only its own cells.
            Parallel.For(0, WindowCells, row =>
            {
                for (int col = 0; col < WindowCells; col++)
                {
                    int o = row * WindowCells + col;
                    float bx = (x0 + col + 0.5f) * 4f, bz = (z0 + row + 0.5f) * 4f;
                    // Depth is the ocean level less the Lowest ground around the cell centre; 0.05
                    // m or less counts as dry everywhere below.
                    w.Depth[o] = f.Ocean - f.Lowest(bx, bz, 2f);
                    w.Near[o] = -1;
                    if (w.Depth[o] <= 0.05f) continue;
                    // Nearest returns the distance, the line index and the position t along it.
                    ValueTuple<float, int, float> nearest = Nearest(f, bx, bz, NearReach, null, false);
                    w.Near[o] = nearest.Item2; w.Dist[o] = nearest.Item1; w.T[o] = nearest.Item3;
                }
            });
            // area labels each connected wet region; dry cells get -1.
            int areas; int[] area = Areas(w.Depth, WindowCells, out areas);
            // A line counts only in the wet areas it runs through; cells it claims
            // in any other area look again among the lines that do.
            HashSet<long> through = new HashSet<long>();
            // A line runs through an area when some cell of that area lies within 3 m of it.
            for (int o = 0; o < w.Depth.Length; o++)
                if (w.Near[o] >= 0 && w.Dist[o] <= 3f)
                    through.Add(Key(w.Near[o], area[o]));
            HashSet<int> lined = new HashSet<int>(through.Select(k => (int)(k >> 32)));
            Parallel.For(0, WindowCells, row =>
            {
                for (int col = 0; col < WindowCells; col++)
                {
                    int o = row * WindowCells + col, line = w.Near[o];
                    // Only cells claimed by a line that runs through some area, but not their own,
                    // search again; the filter allows lines that are not dry and either run
                    // through no area or run through this one.
                    if (line < 0 || !lined.Contains(line) || through.Contains(Key(line, area[o]))) continue;
                    int here = area[o];
                    ValueTuple<float, int, float> nearest = Nearest(f, (x0 + col + 0.5f) * 4f, (z0 + row + 0.5f) * 4f, NearReach,
                        k => !points[k].Dry && (!lined.Contains(k) || through.Contains(Key(k, here))),
                        false);
                    w.Near[o] = nearest.Item2; w.Dist[o] = nearest.Item1; w.T[o] = nearest.Item3;
                }
            });
            // Dammed lines are looked up only when there are edits.
            HashSet<int> dammed = f.Edited.IsEmpty ? null : Dammed(f, w, area);
            double[] total = new double[areas];
            int[] count = new int[areas];
            for (int o = 0; o < w.Depth.Length; o++)
            {
                int line = w.Near[o];
                if (line < 0) continue;
                int after = NextLive(points, points[line]);
                Point p = points[line], q = after >= 0 ? points[after] : p;
                // Each lined cell starts at its line's head, interpolated along the line.
                w.Phi[o] = Mathf.Lerp(p.Head, q.Head, w.T[o]);
                // A cell is held within 3 m of its line, unless both ends are lake and it is no
                // lagoon, and only if both ends are fed and the line is not dammed.
                w.Held[o] = w.Dist[o] <= 3f && (!p.Lake || !q.Lake || p.Lagoon)
                    && p.Fed && q.Fed && (dammed == null || !dammed.Contains(line));
                total[area[o]] += w.Phi[o]; count[area[o]]++;
            }
            // Wet cells with no line start at their area's mean head, or 0 if that area has no
            // lined cell.
            for (int o = 0; o < w.Depth.Length; o++)
                if (area[o] >= 0 && w.Near[o] < 0)
                    w.Phi[o] = count[area[o]] > 0 ? (float)(total[area[o]] / count[area[o]]) : 0f;
            // Breadth-first spread from held wet cells through wet side neighbours; every cell
            // reached takes the head of the wave that gets there first, overwriting its start
            // value.
            bool[] reached = new bool[w.Depth.Length];
            Queue<int> queue = new Queue<int>();
            for (int o = 0; o < w.Depth.Length; o++)
                if (w.Held[o] && w.Depth[o] > 0.05f) { reached[o] = true; queue.Enqueue(o); }
            while (queue.Count > 0)
            {
                int o = queue.Dequeue(), col = o % WindowCells, row = o / WindowCells;
                for (int side = 0; side < 4; side++)
                {
                    int nc = col + (side == 0 ? -1 : side == 1 ? 1 : 0);
                    int nr = row + (side == 2 ? -1 : side == 3 ? 1 : 0);
                    if (nc < 0 || nr < 0 || nc >= WindowCells || nr >= WindowCells) continue;
                    int m = nr * WindowCells + nc;
                    if (reached[m] || w.Depth[m] <= 0.05f) continue;
                    reached[m] = true;
                    w.Phi[m] = w.Phi[o];
                    queue.Enqueue(m);
                }
            }
            // Over-relaxation with factor 1.95, updated in place row by row; held and dry cells
            // stay fixed and dry neighbours are left out. It stops after 900 passes or once no
            // cell moves by 0.005.
            for (int pass = 0; pass < 900; pass++)
            {
                float change = 0f;
                for (int row = 0; row < WindowCells; row++)
                    for (int col = 0; col < WindowCells; col++)
                    {
                        int o = row * WindowCells + col;
                        if (w.Depth[o] <= 0.05f || w.Held[o]) continue;
                        float sum = 0f;
                        int wet = 0;
                        if (col > 0 && w.Depth[o - 1] > 0.05f) { sum += w.Phi[o - 1]; wet++; }
                        if (col < WindowCells - 1 && w.Depth[o + 1] > 0.05f) { sum += w.Phi[o + 1]; wet++; }
                        if (row > 0 && w.Depth[o - WindowCells] > 0.05f) { sum += w.Phi[o - WindowCells]; wet++; }
                        if (row < WindowCells - 1 && w.Depth[o + WindowCells] > 0.05f) { sum += w.Phi[o + WindowCells]; wet++; }
                        if (wet == 0) continue;
                        float step = 1.95f * (sum / wet - w.Phi[o]);
                        w.Phi[o] += step;
                        change = Math.Max(change, Math.Abs(step));
                    }
                if (change < 0.005f) break;
            }
            w.Shore = ShoreDistance(w.Depth, WindowCells);
            return w;
        }

        /// <summary>
        /// Two-pass chamfer distance to the nearest dry cell: 4 m for a side step and 5.6568 (4√2)
        /// for a diagonal; a window with no dry cell stays at float.MaxValue.
        /// </summary>
        static float[] ShoreDistance(float[] depth, int n)
        {
            int cells = n * n;
            float[] dist = new float[cells];
            for (int o = 0; o < cells; o++) dist[o] = depth[o] > 0.05f ? float.MaxValue : 0f;
            void Take(int index, int from, float step) { if (dist[from] + step < dist[index]) dist[index] = dist[from] + step; }
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                {
                    int o = r * n + c;
                    if (c > 0) Take(o, o - 1, 4f);
                    if (r > 0) Take(o, o - n, 4f);
                    if (r > 0 && c > 0) Take(o, o - n - 1, 5.6568f);
                    if (r > 0 && c < n - 1) Take(o, o - n + 1, 5.6568f);
                }
            for (int r = n - 1; r >= 0; r--)
                for (int c = n - 1; c >= 0; c--)
                {
                    int o = r * n + c;
                    if (c < n - 1) Take(o, o + 1, 4f);
                    if (r < n - 1) Take(o, o + n, 4f);
                    if (r < n - 1 && c < n - 1) Take(o, o + n + 1, 5.6568f);
                    if (r < n - 1 && c > 0) Take(o, o + n - 1, 5.6568f);
                }
            return dist;
        }

        /// <summary>
        /// Depth-first flood fill with an explicit stack that labels 4-connected wet regions 0 to
        /// count - 1; row holds t % n, the offset within a row, so its ±1 steps stay in the same
        /// row.
        /// </summary>
        static int[] Areas(float[] depth, int n, out int count)
        {
            int[] area = new int[n * n];
            for (int o = 0; o < area.Length; o++) area[o] = -1;
            Stack<int> stack = new Stack<int>();
            int found = 0;
            void Visit(int m) { if (depth[m] > 0.05f && area[m] < 0) { area[m] = found; stack.Push(m); } }
            for (int o = 0; o < area.Length; o++)
            {
                if (depth[o] <= 0.05f || area[o] >= 0) continue;
                area[o] = found; stack.Push(o);
                while (stack.Count > 0)
                {
                    int t = stack.Pop(), row = t % n, col = t / n;
                    if (row > 0) Visit(t - 1);
                    if (row < n - 1) Visit(t + 1);
                    if (col > 0) Visit(t - n);
                    if (col < n - 1) Visit(t + n);
                }
                found++;
            }
            count = found;
            return area;
        }
    }
}
