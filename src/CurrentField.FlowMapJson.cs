/*
 * Builds one JSON snapshot of the flow map. It holds a header with the world, time and tuning
 * values, then a coarse ground and biome grid, sea and tide grids, one record per river point,
 * fords, river-level zones and the level surfaces near a chosen spot, and optionally the water
 * players have built. Large numeric arrays are scaled to fixed-point integers and written as
 * Base64 strings, which keeps the text compact. WaterNow gathers dams, kept pools, cofferdams and
 * flow changes into a WaterView first, and FlowMapJson appends it at the end. DamHead, PoolHead
 * and CofferdamHead return object members without the surrounding braces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Dalvavo {
    static partial class CurrentField {
        /// <summary>
        /// Appends every section to one builder in a fixed order and returns the text. A non-null
        /// seed adds the seed and preset fields and skips the local level surfaces. When now is
        /// true, point speeds are scaled by the river stage. around, or else the player position,
        /// picks where the local surfaces are centred.
        /// </summary>
        static string FlowMapJson(Field f, string world, string from, float day, Vector3? you, string seed, string preset, bool now, double days, double moon, double monthDays, Vector2? around = null, WaterView water = null) {
            WorldGenerator wg = f.World;
            OceanCurrents sea = f.Sea;
            // Reserves 4 MiB up front because the Base64 arrays of a full world are large, so the
            // builder does not keep regrowing.
            StringBuilder b = new StringBuilder(4 * 1024 * 1024);
            // The player position is written as [x,z] with the height dropped, or as null. The
            // made time is local time formatted with the invariant culture.
            b.Append("{\"format\":\"dalvavo-flowmap-1\",\"world\":").Append(Quote(world))
             .Append(",\"rivers_from\":").Append(Quote(from))
             .Append(",\"made\":").Append(Quote(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
             .Append(",\"day\":").Append(Num(day))
             .Append(",\"ocean\":").Append(Num(f.Ocean))
             .Append(",\"edge\":").Append(Num(f.Extent.Edge))
             .Append(",\"you\":").Append(you.HasValue ? "[" + Num(you.Value.x) + "," + Num(you.Value.z) + "]" : "null");
            // Seed and preset are written together or not at all.
            if (seed != null) b.Append(",\"seed\":").Append(Quote(seed)).Append(",\"preset\":").Append(Quote(preset));
            // These settings echo the current tuning values so that a reader of the file can
            // interpret speeds, whiteness and tides. estuary is a fixed 0.6 rather than a setting.
            b.Append(",\"settings\":{\"maxSpeed\":").Append(Num(MaxSpeed.Value))
             .Append(",\"tides\":").Append(Num(Tides.Value))
             .Append(",\"whiteFroude\":").Append(Num(FlowFlecks.WhiteFrom.Value))
             .Append(",\"whiteFroudeFull\":").Append(Num(FlowFlecks.WhiteFull.Value))
             .Append(",\"whiteMinSpeed\":").Append(Num(FlowFlecks.WhiteMinSpeed.Value))
             .Append(",\"whirlpools\":").Append(Num(Whirlpools.Strength.Value))
             .Append(",\"estuary\":").Append(Num(0.6f))
             .Append(",\"springNeap\":").Append(Num(TideTime.SpringNeap.Value))
             .Append(",\"tideRange\":").Append(Num(TideLevels.Range.Value))
             .Append(",\"wading\":").Append(Wading.Json())
             .Append(",\"floatCarry\":").Append(Num(1.18f * CurrentPush.Factor(CurrentPush.Items.Value)))
             .Append("}")
             .Append(",\"days\":").Append(days.ToString("0.####", CultureInfo.InvariantCulture))
             .Append(",\"moon\":").Append(moon.ToString("0.####", CultureInfo.InvariantCulture))
             .Append(",\"monthDays\":").Append(monthDays.ToString("0.###", CultureInfo.InvariantCulture))
             .Append(",\"whirlpools\":").Append(f.Pools != null ? f.Pools.Json() : "[]")
             .Append(",\"biomes\":[").Append(string.Join(",", Array.ConvertAll(BiomeNames, Quote))).Append("]");
            // Every grid in the file starts at -Edge. Cell i has its centre at origin + (i + 0.5)
            // * cell. With Edge 10240 and 32-unit cells, the first centre is -10224.
            float origin = -f.Extent.Edge;
            int gn = MapCells(f, 32f);
            short[] ground = new short[gn * gn];
            byte[] cover = new byte[gn * gn];
            // Each row writes only its own slice of the arrays, so the rows can run in parallel
            // without locks.
            Parallel.For(0, gn, row => {
                for (int i = 0; i < gn; i++) {
                    float x = origin + (i + 0.5f) * 32f, z = origin + (row + 0.5f) * 32f;
                    // Height is stored relative to ocean level in tenths and clamped to the short
                    // range. For example, 3.27 above the ocean becomes 33 and 1.5 below becomes
                    // -15.
                    ground[row * gn + i] = (short)Mathf.Clamp(Mathf.Round((f.Generated(x, z) - f.Ocean) * 10f), -32767, 32767);
                    cover[row * gn + i] = BiomeIndex(wg.GetBiome(x, z, 0.02f, false));
                }
            });
            b.Append(",\"ground\":{\"origin\":").Append(Num(origin)).Append(",\"cell\":32,\"n\":").Append(gn)
             .Append(",\"height\":\"").Append(Base64(ground))
             .Append("\",\"biome\":\"").Append(Base64(cover)).Append("\"}");
            // level scales the tide amplitude grid below, and spring scales the tide vectors and
            // each point's tidal share.
            System.Func<float, float, float> level = NorthIce.ShareIn(wg);
            System.Func<float, float, float> spring = NorthIce.StreamIn(wg);
            // Sea vectors are the current direction times fetch times OceanSpeed. Without
            // OceanCurrents every cell is zero.
            Grid(b, "sea", origin, LeeMaxWidth, MapCells(f, LeeMaxWidth), (x, z) => {
                return sea == null ? Vector2.zero : sea.At(x, z) * (sea.Fetch(x, z) * OceanSpeed.Value);
            });
            // The tide grid uses the coarser LeeMaxLength spacing, unlike the 32-unit ground grid.
            Grid(b, "tide", origin, LeeMaxLength, MapCells(f, LeeMaxLength), (x, z) => {
                return sea == null ? Vector2.zero : sea.TideAt(x, z) * ((Tides.Value) * spring(x, z));
            });
            {
                // Tide amplitude (range times level) and phase lag are packed as bytes in 0..255.
                // Lag is divided by π and clamped, so lags outside 0..π saturate. A lag of π/2
                // becomes 0.5 and is stored as 128.
                int gnT = MapCells(f, LeeMaxLength);
                byte[] amp = new byte[gnT * gnT], lag = new byte[gnT * gnT];
                Parallel.For(0, gnT, row => {
                    for (int i = 0; i < gnT; i++) {
                        float x = origin + (i + .5f) * LeeMaxLength, z = origin + (row + .5f) * LeeMaxLength;
                        amp[row * gnT + i] = (byte)Mathf.RoundToInt(Mathf.Clamp01(sea != null ? sea.Range(x, z) * level(x, z) : 0f) * 255f);
                        lag[row * gnT + i] = (byte)Mathf.RoundToInt(Mathf.Clamp01(sea != null ? sea.Lag(x, z) / (float)Math.PI : 0f) * 255f);
                    }
                });
                // This block shares the ground grid's origin, but its cell size is LeeMaxLength.
                b.Append(",\"tideLevel\":{\"origin\":").Append(Num(origin)).Append(",\"cell\":").Append(LeeMaxLength)
                 .Append(",\"n\":").Append(gnT).Append(",\"amp\":\"").Append(Base64(amp))
                 .Append("\",\"lag\":\"").Append(Base64(lag)).Append("\"}");
            }
            // River points are written as parallel column arrays indexed by point, one array per
            // field. next holds the index of the downstream point.
            Point[] pts = f.Points;
            int n = pts.Length;
            float[] x = new float[n];
            float[] z = new float[n];
            sbyte[] dx = new sbyte[n];
            sbyte[] dz = new sbyte[n];
            ushort[] speed = new ushort[n];
            ushort[] half = new ushort[n];
            ushort[] depth = new ushort[n];
            byte[] white = new byte[n];
            int[] next = new int[n];
            ushort[] river = new ushort[n];
            byte[] tidal = new byte[n];
            float[] head = new float[n];
            ushort[] scale = new ushort[n];
            byte[] flags = new byte[n];
            ushort[] dWidth = new ushort[n];
            ushort[] dDepth = new ushort[n];
            float[] dCatch = new float[n];
            ushort[] dFlow = new ushort[n];
            byte[] dOrder = new byte[n];
            byte[] dSplit = new byte[n];
            ushort[] dRise = new ushort[n];
            float[] q = new float[n];
            for (int i = 0; i < n; i++) {
                Point p = pts[i];
                // A river index past the end of the melt table gets zero melt instead of an
                // out-of-range read.
                float melt = p.River < f.Melt.Length ? f.Melt[p.River] : 0f;
                // g is raw speed times the Speed setting, times the stage factor only when now is
                // set, capped at MaxSpeed. The same g feeds both the stored speed and the
                // whiteness.
                float g = Mathf.Min(p.Speed * Speed.Value * (now ? Stage.For(p.Scale, melt) : 1f), MaxSpeed.Value);
                x[i] = p.X;
                z[i] = p.Z;
                // Direction components are clamped to -1..1 and scaled to a signed byte. For
                // example, 0.5 becomes 64 and -1 becomes -127.
                dx[i] = (sbyte)Mathf.RoundToInt(Mathf.Clamp(p.DX, -1f, 1f) * 127f);
                dz[i] = (sbyte)Mathf.RoundToInt(Mathf.Clamp(p.DZ, -1f, 1f) * 127f);
                // Speed and depth are scaled by LeeLineReach. Half width, scale, designed width
                // and flow width are stored in tenths. All of them are clamped to 0..65535.
                speed[i] = (ushort)Mathf.Clamp(Mathf.Round(g * LeeLineReach), 0f, 65535f);
                half[i] = (ushort)Mathf.Clamp(Mathf.Round(p.HalfWidth * 10f), 0f, 65535f);
                depth[i] = (ushort)Mathf.Clamp(Mathf.Round(p.MeanDepth * LeeLineReach), 0f, 65535f);
                white[i] = (byte)Mathf.RoundToInt(FlowFlecks.Whiteness(g, p.MeanDepth) * 255f);
                next[i] = p.Next;
                // River ids above 65535 saturate instead of wrapping.
                river[i] = (ushort)System.Math.Min(p.River, 65535);
                // The tidal share is range times spring, weighted by depth up to full weight at
                // 1.5, then clamped and stored as a byte. For example, 0.8 at depth 0.75 gives 0.8
                // * 0.5 = 0.4, which is stored as 102.
                tidal[i] = (byte)Mathf.RoundToInt(Mathf.Clamp01(((sea != null ? sea.Range(p.X, p.Z) * spring(p.X, p.Z) : 0f)) * Mathf.Clamp01(p.MeanDepth / 1.5f)) * 255f);
                head[i] = p.Head;
                scale[i] = (ushort)Mathf.Clamp(Mathf.Round(p.Scale * 10f), 0f, 65535f);
                dWidth[i] = (ushort)Mathf.Clamp(Mathf.Round(p.Designed * 10f), 0f, 65535f);
                dDepth[i] = (ushort)Mathf.Clamp(Mathf.Round(p.DesignedDepth * LeeLineReach), 0f, 65535f);
                dCatch[i] = p.Drained;
                dFlow[i] = (ushort)Mathf.Clamp(Mathf.Round(p.FlowWidth * 10f), 0f, 65535f);
                dOrder[i] = p.Order;
                dSplit[i] = p.Split;
                q[i] = p.Flow;
                // Rise is stored in thousandths, so any rise above 65.535 saturates.
                dRise[i] = (ushort)Mathf.Clamp(Mathf.Round(p.Rise * 1000f), 0f, 65535f);
                // The flag bits are 1 dry, 2 lake, 4 shadowed, 8 seaward, 16 turned and 32 linked.
                // Bit 64 is set when the point is not Fed.
                flags[i] = (byte)((p.Dry ? 1 : 0) | (p.Lake ? 2 : 0) | (p.Shadowed ? 4 : 0) | (p.Seaward ? 8 : 0)
                    | (p.Turned ? 16 : 0) | (p.Linked ? 32 : 0) | (p.Fed ? 0 : 64));
            }
            // x, z, head, dcatch and q are written as float arrays and next as int arrays. The
            // other columns use the narrow types packed above.
            b.Append(",\"rivers\":{\"count\":").Append(n)
             .Append(",\"x\":\"").Append(Base64(x))
             .Append("\",\"z\":\"").Append(Base64(z))
             .Append("\",\"dx\":\"").Append(Base64(dx))
             .Append("\",\"dz\":\"").Append(Base64(dz))
             .Append("\",\"speed\":\"").Append(Base64(speed))
             .Append("\",\"half\":\"").Append(Base64(half))
             .Append("\",\"depth\":\"").Append(Base64(depth))
             .Append("\",\"white\":\"").Append(Base64(white))
             .Append("\",\"next\":\"").Append(Base64(next))
             .Append("\",\"river\":\"").Append(Base64(river))
             .Append("\",\"tidal\":\"").Append(Base64(tidal))
             .Append("\",\"head\":\"").Append(Base64(head))
             .Append("\",\"scale\":\"").Append(Base64(scale))
             .Append("\",\"flags\":\"").Append(Base64(flags))
             .Append("\",\"dwidth\":\"").Append(Base64(dWidth))
             .Append("\",\"ddepth\":\"").Append(Base64(dDepth))
             .Append("\",\"dcatch\":\"").Append(Base64(dCatch))
             .Append("\",\"dflow\":\"").Append(Base64(dFlow))
             .Append("\",\"dorder\":\"").Append(Base64(dOrder))
             .Append("\",\"dsplit\":\"").Append(Base64(dSplit))
             .Append("\",\"drise\":\"").Append(Base64(dRise))
             .Append("\",\"q\":\"").Append(Base64(q))
             .Append("\"}");
            Fords(b, f);
            RiverLevels.Plan plan = f.Levels;
            // The levels section appears only when a plan exists and has at least one zone.
            if (plan != null && plan.Zones.Length > 0) {
                int zc = plan.Zones.Length;
                int[] zzx = new int[zc], zzz = new int[zc];
                ushort[] zcap = new ushort[zc], zspring = new ushort[zc];
                // Flood caps are optional. When CapFlood is missing, the flood and size arrays
                // stay null and their fields are left out of the JSON.
                ushort[] zflood = plan.CapFlood != null ? new ushort[zc] : null;
                ushort[] zflSize = plan.CapFlood != null ? new ushort[zc] : null;
                ushort[] ztop = new ushort[zc];
                for (int k = 0; k < zc; k++) {
                    // Each zone key packs the zone x in the high 32 bits and z in the low 32 bits.
                    // Casting through uint brings back negative indices. For example, a high half
                    // of 0xFFFFFFFF decodes to -1.
                    zzx[k] = (int)(uint)(plan.Zones[k] >> 32);
                    zzz[k] = (int)(uint)plan.Zones[k];
                    // Caps, spring caps, flood caps and tops are in thousandths, which saturate at
                    // 65.535. Zone size is in tenths.
                    zcap[k] = (ushort)Mathf.Clamp(Mathf.Round(plan.Cap[k] * 1000f), 0f, 65535f);
                    zspring[k] = (ushort)Mathf.Clamp(Mathf.Round(plan.CapSpring[k] * 1000f), 0f, 65535f);
                    if (zflood != null) {
                        zflood[k] = (ushort)Mathf.Clamp(Mathf.Round(plan.CapFlood[k] * 1000f), 0f, 65535f);
                        zflSize[k] = (ushort)Mathf.Clamp(Mathf.Round(plan.ZoneSize[k] * 10f), 0f, 65535f);
                    }
                    ztop[k] = (ushort)Mathf.Clamp(Mathf.Round(plan.Top[k] * 1000f), 0f, 65535f);
                }
                // Each zone gets four samples, the 2×2 ground-grid cells whose centres fall inside
                // that 64-unit zone.
                ushort[] zu = new ushort[zc * 4], szh = new ushort[zc * 4];
                Parallel.For(0, zc, k => {
                    // Zone k covers [64k-32, 64k+32). Ceiling finds the first 32-unit cell whose
                    // centre lies at or past the zone's low edge. With origin -10240 and zone 0,
                    // (−32+10240)/32−0.5 = 318.5, which rounds up to 319, a cell centred at -16.
                    // The next cell is centred at 16.
                    int gx = (int)Math.Ceiling(((zzx[k] * 64f - 32f - origin) / 32f - 0.5f));
                    int gz = (int)Math.Ceiling(((zzz[k] * 64f - 32f - origin) / 32f - 0.5f));
                    for (int oi = 0; oi < 4; oi++) {
                        int ix = gx + (oi & 1), iz = gz + (oi >> 1);
                        // Samples that fall off the ground grid are skipped and stay zero.
                        if (ix < 0 || iz < 0 || ix >= gn || iz >= gn) continue;
                        float nx = origin + (ix + 0.5f) * 32f, nz = origin + (iz + 0.5f) * 32f;
                        zu[k * 4 + oi] = (ushort)Mathf.Clamp(Mathf.Round(RiverLevels.Usual(plan, nx, nz) * 1000f), 0f, 65535f);
                        szh[k * 4 + oi] = (ushort)Mathf.Clamp(Mathf.Round(RiverLevels.SpringHigh(plan, nx, nz) * 1000f), 0f, 65535f);
                    }
                });
                // When flood data exists, the inserted string closes capSpring's quote and opens
                // size's quote, and the following text closes it. Without flood data nothing is
                // inserted, so the quotes still pair.
                b.Append(",\"levels\":{\"count\":").Append(zc)
                 .Append(",\"zx\":\"").Append(Base64(zzx))
                 .Append("\",\"zz\":\"").Append(Base64(zzz))
                 .Append("\",\"cap\":\"").Append(Base64(zcap))
                 .Append("\",\"capSpring\":\"").Append(Base64(zspring)).Append(zflood != null ? "\",\"capFlood\":\"" + Base64(zflood) + "\",\"size\":\"" + Base64(zflSize) : "").Append("\",\"top\":\"").Append(Base64(ztop))
                 .Append("\",\"usual\":\"").Append(Base64(zu))
                 .Append("\",\"springHigh\":\"").Append(Base64(szh))
                 .Append("\"}");
                // Local surfaces are written only for a seedless export.
                if (seed == null) {
                    // The centre zone comes from around, else the player position, else the world
                    // origin, using floor((x+32)/64). For example, x=100 gives zone 2 and x=-40
                    // gives zone -1.
                    int cx = (int)Math.Floor(((around ?? (you.HasValue ? new Vector2(you.Value.x, you.Value.z) : Vector2.zero)).x + 32f) / 64f);
                    int cz = (int)Math.Floor(((around ?? (you.HasValue ? new Vector2(you.Value.x, you.Value.z) : Vector2.zero)).y + 32f) / 64f);
                    List<long> keys = new List<long>();
                    // This collects a 13×13 block of zone keys around the centre, with z in the
                    // outer loop and x in the inner loop, giving 169 keys in row order.
                    for (int dzc = -6; dzc <= 6; dzc++) for (int dxc = -6; dxc <= 6; dxc++) keys.Add(Key(cx + dxc, cz + dzc));
                    // The surface and spring tables use factors of 1 and 1.4. The flood table,
                    // added only when CapFlood exists, uses the ThunderPeaks state instead.
                    List<(string id, RiverLevels.State tone)> tables = new() { ("surface", null), ("spring", null) };
                    if (plan.CapFlood != null) tables.Add(("flood", ThunderPeaks));
                    foreach ((string id, RiverLevels.State tone) in tables) {
                        float[][] sur = tone != null
                            ? RiverLevels.SurfacesFor(plan, keys.ToArray(), tone)
                            : RiverLevels.SurfacesFor(plan, keys.ToArray(), id == "surface" ? 1f : 1.4f, 0f);
                        // Each zone's surface is read as 33×33 = 1089 nodes and stored in
                        // thousandths, zone after zone in key order.
                        ushort[] su = new ushort[keys.Count * 33 * 33];
                        for (int ci = 0; ci < keys.Count; ci++)
                            for (int nn = 0; nn < 1089; nn++)
                                su[ci * 33 * 33 + nn] = (ushort)Mathf.Clamp(Mathf.Round(sur[ci][nn] * 1000f), 0f, 65535f);
                        // x0 and z0 are the zone indices of the block's lower corner, and side is
                        // its width in zones.
                        b.Append(",\"").Append(id).Append("\":{\"x0\":").Append(cx - 6)
                         .Append(",\"z0\":").Append(cz - 6)
                         .Append(",\"side\":13").Append(",\"nodes\":\"").Append(Base64(su)).Append("\"}");
                    }
                    // Per-point flood heights are written only when the plan's order covers
                    // exactly the current river points.
                    if (plan.CapFlood != null && plan.Order.Length == f.Points.Length) {
                        float[] pf = RiverLevels.LevelsIn(plan, ThunderPeaks);
                        ushort[] h = new ushort[pf.Length];
                        for (int k = 0; k < pf.Length; k++) h[k] = (ushort)Mathf.Clamp(Mathf.Round(pf[k] * 1000f), 0f, 65535f);
                        b.Append(",\"pointFlood\":{\"count\":").Append(pf.Length)
                         .Append(",\"h\":\"").Append(Base64(h))
                         .Append("\",\"below\":\"").Append(Base64(plan.Below)).Append("\"}");
                    }
                }
            }
            // The water section is present only when a WaterView was supplied.
            if (water != null) b.Append(",\"water\":").Append(WaterJson(water));
            b.Append("}");
            return b.ToString();
        }

        /// <summary>
        /// Returns null when there is no network instance. Any exception while reading the built
        /// water is reported through Status and also gives null, so the map can still be made
        /// without that section.
        /// </summary>
        internal static WaterView WaterNow() {
            if (ZNet.instance == null) return null;
            WaterView view;
            double now;
            try {
                now = HydrologyClock.Now;
                LabPool lab = Lab;
                view = new WaterView();
                // Head is a ready-made JSON fragment of the hydrology clock and model speed,
                // formatted with the invariant culture.
                view.Head = FormattableString.Invariant($"\"clock\":{now:0.###},\"speed\":{WaterNet.ModelSpeed:0.###}");
                // The lab pool is kept only when it belongs to the current world generator.
                view.Lab = lab != null && lab.World == WorldGenerator.instance ? lab : null;
                foreach (Dams.Dam d in Dams.Live) view.DamsNow.Add((DamHead(d, now), d.Pool));
                foreach (KeptPools.Pool p in KeptPools.Live) view.PoolsNow.Add((PoolHead(p, now), p.Cells, p.Path, p.Brim));
                foreach (Cofferdams.Enclosure e in Cofferdams.Live) view.CofferdamsNow.Add((CofferdamHead(e, now), e));
                // Fills the changesNow and boresNow collections. The next line turns each entry of
                // changesNow into a JSON fragment.
                WaterNet.Changes(changesNow, boresNow);
                foreach ((FlowChange c, Front side, bool upstreamSide, float[] run) in changesNow) view.Below.Add(BelowJson(c, side, upstreamSide, run, now));
            } catch (Exception x) {
                Status.Write("the map couldn't read the water players build (" + x.GetBaseException().Message + "): it's left out");
                return null;
            }
            return view;
        }

        /// <summary>
        /// Writes one dam's members: its identity and position, state, crest runs, bypass, breach,
        /// gates, outlets, current storage figures and wall mask. All storage figures are read at
        /// time now.
        /// </summary>
        static string DamHead(Dams.Dam d, double now) {
            StringBuilder b = new StringBuilder(1024);
            b.Append("\"key\":").Append(Quote(d.Key.ToString()))
             .Append(",\"id\":").Append(d.Id)
             .Append(",\"x\":").Append(Val(d.X)).Append(",\"z\":").Append(Val(d.Z))
             .Append(",\"river\":").Append(d.River)
             .Append(",\"down\":[").Append(Val(d.DownX)).Append(',').Append(Val(d.DownZ)).Append(']')
             .Append(",\"state\":").Append(Quote(d.State.ToString()))
             .Append(",\"found\":").Append(d.Found ? "true" : "false")
             .Append(",\"sealedAt\":").Append(Val(d.SealedAt))
             .Append(",\"whole\":").Append(d.Whole ? "true" : "false")
             .Append(",\"brokenAt\":").Append(Val(d.BrokenAt))
             .Append(",\"natural\":").Append(Val(d.Natural))
             .Append(",\"floor\":").Append(Val(d.Floor))
             .Append(",\"tail\":").Append(Val(d.Tail))
             .Append(",\"q0\":").Append(Val(d.Q0))
             .Append(",\"half\":").Append(Val(d.Size))
             .Append(",\"reachKey\":").Append(Quote(d.ReachKey.ToString()));
            // The crest runs are written as four parallel arrays of level, width, x and z.
            b.Append(",\"crest\":{\"level\":").Append(Floats(d.RunLevel))
             .Append(",\"width\":").Append(Floats(d.RunWidth))
             .Append(",\"x\":").Append(Floats(d.RunX))
             .Append(",\"z\":").Append(Floats(d.RunZ)).Append('}');
            b.Append(",\"wayRound\":");
            // A NaN WayRound means there is no way round the dam, so the field is null.
            if (float.IsNaN(d.WayRound)) b.Append("null");
            else b.Append("{\"level\":").Append(Val(d.WayRound))
                  .Append(",\"x\":").Append(Val(d.WayRoundX)).Append(",\"z\":").Append(Val(d.WayRoundZ))
                  .Append(",\"width\":").Append(Val(d.WayRoundWidth))
                  .Append(",\"kind\":").Append(d.WayRoundKind)
                  .Append(",\"key\":").Append(Quote(d.WayRoundKey.ToString())).Append('}');
            b.Append(",\"breach\":");
            // A whole dam has no breach. A breach includes a hole only when HoleWidth is positive.
            if (d.Whole) b.Append("null");
            else b.Append("{\"gap\":").Append(Val(d.Gap))
                  .Append(",\"sill\":").Append(Val(d.Sill))
                  .Append(",\"x\":").Append(Val(d.GapX)).Append(",\"z\":").Append(Val(d.GapZ))
                  .Append(",\"hole\":").Append(d.HoleWidth > 0f ? "{\"width\":" + Val(d.HoleWidth) + ",\"sill\":" + Val(d.HoleSill) + ",\"soffit\":" + Val(d.HoleSoffit) + ",\"x\":" + Val(d.HoleX) + ",\"z\":" + Val(d.HoleZ) + "}" : "null").Append('}');
            // Stored volume and the storage-curve row are worked out only for a dam that holds
            // water. The gate loop below reuses them.
            float stored = d.Holds ? Dams.Stored(d, now) : float.NaN;
            float row = d.Holds ? d.Pool.Curve.RowOf(stored) : 0f;
            b.Append(",\"gates\":[");
            for (int k = 0; k < d.Gates.Length; k++) {
                Dams.Gate gate = d.Gates[k];
                // Gate flow and full-gate flow are given only when the dam holds and the gate has
                // a matching control. Otherwise they are null, while the opening values are still
                // written.
                bool live = d.Holds && k < d.GateControls.Length;
                b.Append(k > 0 ? "," : "").Append("{\"key\":").Append(Quote(gate.Key.ToString()))
                 .Append(",\"x\":").Append(Val(gate.X)).Append(",\"z\":").Append(Val(gate.Z))
                 .Append(",\"sill\":").Append(Val(gate.Sill)).Append(",\"soffit\":").Append(Val(gate.Soffit))
                 .Append(",\"width\":").Append(Val(gate.Width))
                 .Append(",\"open\":").Append(Val(gate.Control.OpeningAt(now)))
                 .Append(",\"to\":").Append(Val(gate.Control.Opening))
                 .Append(",\"flow\":").Append(live ? Val(Dams.GateNow(d, k, stored, now)) : "null")
                 .Append(",\"full\":").Append(live ? Val(StorageCurve.At(d.GateFlows[k], row)) : "null").Append('}');
            }
            b.Append(']');
            b.Append(",\"outlets\":[");
            Dams.Outlet[] outlets = d.Outlets;
            // A null outlet array is written as an empty list.
            for (int k = 0; outlets != null && k < outlets.Length; k++) {
                Dams.Outlet o = outlets[k];
                b.Append(k > 0 ? "," : "").Append("{\"x\":").Append(Val(o.X)).Append(",\"z\":").Append(Val(o.Z))
                 .Append(",\"ax\":").Append(Val(o.AX)).Append(",\"az\":").Append(Val(o.AZ))
                 .Append(",\"half\":").Append(Val(o.Half))
                 .Append(",\"q\":").Append(Val(o.Q))
                 .Append(",\"sill\":").Append(Val(o.Sill)).Append(",\"soffit\":").Append(Val(o.Soffit)).Append('}');
            }
            b.Append(']');
            b.Append(",\"now\":");
            // now is null unless the dam holds water.
            if (!d.Holds) b.Append("null");
            else {
                StorageCurve curve = d.Pool.Curve;
                float level = curve.LevelOf(stored);
                float area = curve.AreaOf(stored);
                float outflow = Dams.OutNow(d, stored, now, false);
                float toRiver = Dams.OutNow(d, stored, now, true);
                // stored is the volume above the natural level, floored at zero. rising is the net
                // inflow per hour over the pool area. For example, inflow 12, outflow 10 and area
                // 7200 give (2 * 3600) / 7200 = 1 per hour. A zero area gives 0.
                b.Append("{\"level\":").Append(Val(level))
                 .Append(",\"volume\":").Append(Val(stored))
                 .Append(",\"stored\":").Append(Val(Math.Max(0f, stored - d.Pool.VolumeAt(d.Natural))))
                 .Append(",\"area\":").Append(Val(area))
                 .Append(",\"inflow\":").Append(Val(d.Pool.Q))
                 .Append(",\"outflow\":").Append(Val(outflow))
                 .Append(",\"toRiver\":").Append(Val(toRiver))
                 .Append(",\"steady\":").Append(Val(curve.LevelOf(Dams.Steady(d))))
                 .Append(",\"rising\":").Append(Val(area > 0f ? (d.Pool.Q - outflow) * 3600f / area : 0f))
                 .Append(",\"spilling\":").Append(d.Spilling ? "true" : "false")
                 .Append(",\"checkpoint\":").Append(Val(d.Pool.T)).Append('}');
                b.Append(",\"out\":").Append(Quote(Base64(curve.Out)))
                 .Append(",\"reach\":").Append(Quote(Base64(d.Reach)));
            }
            // The mask is written only when the wall array matches the box size. Below and Face
            // are bounds-checked per cell.
            if (d.Wall != null && d.Below != null && d.Wall.Length == d.BW * d.BH) {
                byte[] mask = new byte[d.BW * d.BH];
                // The cell bits are 1 for wall, 2 for below, 4 for face and 8 for crest.
                for (int k = 0; k < mask.Length; k++)
                    mask[k] = (byte)((d.Wall[k] ? 1 : 0) | (k < d.Below.Length && d.Below[k] ? 2 : 0) | (d.Face != null && k < d.Face.Length && d.Face[k] ? 4 : 0));
                // Crest cells outside the box are ignored.
                if (d.CrestCell != null)
                    foreach (int cell in d.CrestCell)
                        if (cell >= 0 && cell < mask.Length) mask[cell] |= 8;
                b.Append(",\"box\":{\"x0\":").Append(Val(d.BX0)).Append(",\"z0\":").Append(Val(d.BZ0))
                 .Append(",\"w\":").Append(d.BW).Append(",\"h\":").Append(d.BH)
                 .Append(",\"cell\":").Append(Val(0.5f))
                 .Append(",\"mask\":\"").Append(Base64(mask)).Append("\"}");
            }
            return b.ToString();
        }

        /// <summary>
        /// Writes one kept pool. apart and left are read only while the pool is Moving and are
        /// otherwise zero.
        /// </summary>
        static string PoolHead(KeptPools.Pool p, double now) {
            float apart = 0f, left = 0f;
            if (p.State == KeptPools.Phase.Moving) apart = KeptPools.Moved(p, now, out _, out left);
            // A resting pool uses its stored level. A merging pool moves from Target by Share
            // times apart. Any other pool takes the natural water level at its bed, minus the
            // cofferdam drawdown, plus the raise there.
            float level = p.State == KeptPools.Phase.Resting ? p.Level
                : p.Merging ? p.Target + p.Share * apart
                : WaterNet.Natural(new Vector3(p.BedX, 0f, p.BedZ)) - Cofferdams.Down(p.BedX, p.BedZ) + WaterNet.Up(p.BedX, p.BedZ);
            StringBuilder b = new StringBuilder(512);
            b.Append("\"key\":").Append(Quote(p.Key.ToString()))
             .Append(",\"id\":").Append(p.Id)
             .Append(",\"state\":").Append(Quote(p.State.ToString()))
             .Append(",\"merging\":").Append(p.Merging ? "true" : "false")
             .Append(",\"over\":").Append(p.Over ? "true" : "false")
             .Append(",\"dammed\":").Append(p.Dammed ? "true" : "false")
             .Append(",\"capped\":").Append(p.Capped ? "true" : "false")
             .Append(",\"at\":").Append(Val(p.At))
             .Append(",\"level\":").Append(Val(level))
             .Append(",\"apart\":").Append(Val(apart)).Append(",\"left\":").Append(Val(left))
             .Append(",\"carry\":").Append(Val(p.Carry))
             .Append(",\"bed\":[").Append(Val(p.Bed)).Append(',').Append(Val(p.BedX)).Append(',').Append(Val(p.BedZ)).Append(']')
             .Append(",\"rim\":[").Append(Val(p.Rim)).Append(',').Append(Val(p.RimX)).Append(',').Append(Val(p.RimZ)).Append(']')
             .Append(",\"mouth\":[").Append(Val(p.MouthX)).Append(',').Append(Val(p.MouthZ)).Append(']')
             .Append(",\"area\":").Append(Val(p.Area)).Append(",\"target\":").Append(Val(p.Target)).Append(",\"lastW\":").Append(Val(p.LastW))
             .Append(",\"peak\":").Append(Val(p.Peak));
            // The gap is written only for a pool that is moving, not over, and has a positive gap
            // width.
            b.Append(",\"gap\":").Append(p.State == KeptPools.Phase.Moving && !p.Over && p.Gap > 0f ? "{\"width\":" + Val(p.Gap) + ",\"sill\":" + Val(p.Sill) + ",\"x\":" + Val(p.GapX) + ",\"z\":" + Val(p.GapZ) + ",\"in\":[" + Val(p.InX) + "," + Val(p.InZ) + "]}" : "null");
            return b.ToString();
        }

        /// <summary>
        /// Writes one cofferdam with its current deficit as down. The gap is null once the
        /// cofferdam is sealed.
        /// </summary>
        static string CofferdamHead(Cofferdams.Enclosure e, double now) {
            float down = Cofferdams.Deficit(e, now, out _);
            return new StringBuilder(384)
                .Append("\"id\":").Append(e.Id)
                .Append(",\"sealed\":").Append(e.Sealed ? "true" : "false")
                .Append(",\"found\":").Append(e.Found ? "true" : "false")
                .Append(",\"sealedAt\":").Append(Val(e.SealedAt)).Append(",\"brokenAt\":").Append(Val(e.BrokenAt))
                .Append(",\"bed\":").Append(Val(e.Bed))
                .Append(",\"crest\":").Append(Val(e.Crest))
                .Append(",\"usual\":").Append(Val(e.Usual))
                .Append(",\"high\":").Append(Val(e.High))
                .Append(",\"area\":").Append(Val(e.Area))
                .Append(",\"down\":").Append(Val(down))
                .Append(",\"dry\":").Append(Val(Cofferdams.DryAt(e)))
                .Append(",\"drained\":").Append(Cofferdams.Drained(e) ? "true" : "false")
                .Append(",\"mid\":[").Append(Val(e.MidX)).Append(',').Append(Val(e.MidZ)).Append(']')
                .Append(",\"gap\":").Append(e.Sealed ? "null" : "{\"width\":" + Val(e.Gap) + ",\"sill\":" + Val(e.Sill) + ",\"x\":" + Val(e.GapX) + ",\"z\":" + Val(e.GapZ) + "}")
                .ToString();
        }
    }
}
