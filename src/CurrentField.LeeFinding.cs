/*
 * Serialises the river model's state to JSON for the flow map, and finds and caches lee eddies
 * behind bars, islands and points. The JSON writers append to one StringBuilder, and each writes
 * `null` when its input is missing. Numeric arrays go out as base64 of their raw bytes. Lees are
 * found per 64 m square of 4 m cells: each cell is classified, shoal cells are flood-filled into
 * patches, and each patch is measured into a `Lee`. Squares are cached in `f.Lees.Squares`, and
 * each tile gets the lees whose reach touches it, stored in `f.Lees.Tiles`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class CurrentField
    {
        /// <summary>
        /// Writes one flow change as JSON: its key, position and stage, and, when a front is given,
        /// the front's walk arrays and every bore in `boresNow` with the same key. Each bore is
        /// placed along the walk by its elapsed time.
        /// </summary>
        static string BelowJson(FlowChange c, Front f, bool runs, float[] level, double now)
        {
            StringBuilder s = new StringBuilder(4096);
            s.Append("{\"key\":").Append(Quote(new WaterKey(c.Key).ToString())).Append(",\"x\":").Append(Val(c.X)).Append(",\"z\":").Append(Val(c.Z))
                .Append(",\"dq\":").Append(Val(c.DQ)).Append(",\"stage\":").Append(Val(c.Stage)).Append(",\"runs\":").Append(runs ? "true" : "false");
            // Without a front there is no walk, and the object closes here with no `bores` member.
            if (f == null) return s.Append(",\"walk\":null}").ToString();
            int n = f.Points.Length;
            float[] share = new float[n], drawn = new float[n];
            // `share` and `drawn` are sampled per walk point, so they line up index for index with
            // the front's own arrays.
            for (int i = 0; i < n; i++) { share[i] = WaterNet.FlowFactor(f.Points[i]); drawn[i] = WaterNet.Surge(f.X[i], f.Z[i]); }
            s.Append(",\"walk\":{\"count\":").Append(n).Append(",\"mouth\":").Append(f.Mouth)
                .Append(",\"x\":\"").Append(Base64(f.X)).Append("\",\"z\":\"").Append(Base64(f.Z))
                .Append("\",\"along\":\"").Append(Base64(f.Along)).Append("\",\"delay\":\"").Append(Base64(f.Delay))
                .Append("\",\"height\":\"").Append(Base64(f.Height)).Append("\",\"flow\":\"").Append(Base64(f.Flow))
                .Append("\",\"share\":\"").Append(Base64(share)).Append("\",\"rise\":\"").Append(Base64(level))
                .Append("\",\"drawn\":\"").Append(Base64(drawn)).Append("\"}");
            s.Append(",\"bores\":[");
            bool first = true;
            // Bores of other flood keys are skipped, and so is every bore when the walk is empty,
            // because the lerp below would index an empty array.
            foreach ((long flood, double at, float before, float by) b in boresNow)
            {
                if (b.flood != c.Key || n == 0) continue;
                // `t` is seconds since the bore started; `dt` is the arrival delay at the mouth,
                // which decides `past`.
                float t = (float)(now - b.at), dt = f.Delay[f.Mouth];
                // Advances `j` to the last point whose delay has been reached. For example, with
                // delays [0, 2, 5] and t = 3, the loop stops at j = 1.
                int j = 0; while (j + 1 < n && f.Delay[j + 1] <= t) j++;
                // Fraction between points j and j+1: (3 − 2) / (5 − 2) ≈ 0.33 in that example. It
                // is 0 past the last point or where two delays are equal, which avoids dividing by
                // zero.
                float u = j + 1 < n && f.Delay[j + 1] > f.Delay[j] ? Mathf.Clamp01((t - f.Delay[j]) / (f.Delay[j + 1] - f.Delay[j])) : 0f;
                // `k` is clamped so a bore beyond the end stays on the last point instead of
                // reading past the arrays.
                int k = Math.Min(j + 1, n - 1);
                // The bore's height is its own `by` times the walk height interpolated at its
                // place.
                s.Append(first ? "" : ",").Append("{\"at\":").Append(Val(b.at)).Append(",\"before\":").Append(Val(b.before))
                    .Append(",\"by\":").Append(Val(b.by)).Append(",\"since\":").Append(Val(t))
                    .Append(",\"along\":").Append(Val(Mathf.Lerp(f.Along[j], f.Along[k], u)))
                    .Append(",\"x\":").Append(Val(Mathf.Lerp(f.X[j], f.X[k], u))).Append(",\"z\":").Append(Val(Mathf.Lerp(f.Z[j], f.Z[k], u)))
                    .Append(",\"height\":").Append(Val(b.by * Mathf.Lerp(f.Height[j], f.Height[k], u)))
                    .Append(",\"past\":").Append(t > dt ? "true" : "false").Append('}');
                first = false;
            }
            return s.Append("]}").ToString();
        }

        /// <summary>
        /// Builds the whole water view document: dams with their pools, pools and cofferdams with
        /// cell masks, the prebuilt below strings, and the lab.
        /// </summary>
        internal static string WaterJson(WaterView w)
        {
            StringBuilder s = new StringBuilder(65536);
            // `Head` and each item's `head` are appended raw, so they must already be JSON members
            // without braces.
            s.Append('{').Append(w.Head).Append(",\"dams\":[");
            for (int i = 0; i < w.DamsNow.Count; i++)
            {
                (string head, Storage s) d = w.DamsNow[i];
                s.Append(i > 0 ? "," : "").Append('{').Append(d.head).Append(",\"pool\":");
                WritePool(s, d.s);
                s.Append('}');
            }
            s.Append("],\"pools\":[");
            for (int i = 0; i < w.PoolsNow.Count; i++)
            {
                (string head, Cofferdams.Enclosure e, bool[] path, bool[] brim) p = w.PoolsNow[i];
                s.Append(i > 0 ? "," : "").Append('{').Append(p.head);
                WriteCells(s, p.e, p.path, p.brim);
                s.Append('}');
            }
            s.Append("],\"cofferdams\":[");
            for (int i = 0; i < w.CofferdamsNow.Count; i++)
            {
                (string head, Cofferdams.Enclosure e) c = w.CofferdamsNow[i];
                s.Append(i > 0 ? "," : "").Append('{').Append(c.head);
                WriteCells(s, c.e, null, null);
                s.Append('}');
            }
            // `Below` entries are joined as they are, so each must already be a complete JSON
            // value, such as a `BelowJson` result.
            s.Append("],\"below\":[").Append(string.Join(",", w.Below)).Append("],\"lab\":");
            WriteLab(s, w.Lab);
            return s.Append('}').ToString();
        }

        /// <summary>
        /// Writes a storage grid and its curve; the grid cell is written as a fixed 4. A missing
        /// storage, elevation array or curve gives `null`.
        /// </summary>
        static void WritePool(StringBuilder s, Storage p)
        {
            if (p == null || p.E == null || p.Curve == null) { s.Append("null"); return; }
            StorageCurve c = p.Curve;
            s.Append("{\"kind\":").Append((int)p.Kind).Append(",\"x0\":").Append(Val(p.X0)).Append(",\"z0\":").Append(Val(p.Z0))
                .Append(",\"w\":").Append(p.W).Append(",\"h\":").Append(p.H).Append(",\"cell\":").Append(Val(4f))
                .Append(",\"h0\":").Append(Val(c.H0)).Append(",\"dh\":").Append(Val(c.Dh))
                .Append(",\"e\":\"").Append(Base64(p.E)).Append("\",\"v\":\"").Append(Base64(c.V)).Append("\",\"a\":\"").Append(Base64(c.A)).Append("\"}");
        }

        /// <summary>
        /// Packs an enclosure's 0.5 m cells into one byte per cell, with optional path and brim
        /// layers, as a base64 mask.
        /// </summary>
        static void WriteCells(StringBuilder s, Cofferdams.Enclosure g, bool[] path, bool[] brim)
        {
            if (g == null || g.Inside == null) { s.Append(",\"cells\":null"); return; }
            // Bits: 1 inside, 2 path, 4 brim, 8 ring. A cell that is inside and on the ring is 9.
            // Cells past the end of `Inside` stay 0.
            byte[] m = new byte[g.W * g.H];
            for (int i = 0; i < m.Length && i < g.Inside.Length; i++)
                m[i] = (byte)((g.Inside[i] ? 1 : 0) | (path != null && i < path.Length && path[i] ? 2 : 0) | (brim != null && i < brim.Length && brim[i] ? 4 : 0) | (g.Ring != null && i < g.Ring.Length && g.Ring[i] ? 8 : 0));
            s.Append(",\"cells\":{\"x0\":").Append(Val(g.X0)).Append(",\"z0\":").Append(Val(g.Z0)).Append(",\"w\":").Append(g.W)
                .Append(",\"h\":").Append(g.H).Append(",\"cell\":").Append(Val(0.5f))
                .Append(",\"mask\":\"").Append(Base64(m)).Append("\"}");
        }

        /// <summary>
        /// JSON has no NaN or infinity literals, so these become `null`. Other values get at most
        /// three decimals with an invariant decimal point.
        /// </summary>
        static string Val(float v) { return float.IsNaN(v) || float.IsInfinity(v) ? "null" : Num(v); }
        static string Val(double v) { return double.IsNaN(v) || double.IsInfinity(v) ? "null" : v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// A null array becomes an empty JSON array rather than `null`.
        /// </summary>
        static string Floats(float[] a) { return a == null ? "[]" : "[" + string.Join(",", Array.ConvertAll(a, v => Val(v))) + "]"; }

        /// <summary>
        /// Writes the lab pool: its site, river and crest figures, flood result, pool grid and
        /// outflow curve, and, when a breach has been run, its front and recorded frames.
        /// </summary>
        static void WriteLab(StringBuilder s, LabPool lab)
        {
            if (lab == null || lab.Pool == null) { s.Append("null"); return; }
            Storage.Flooded f = lab.Flood;
            // `wayRound` is `null` when its level is NaN; otherwise its five figures are written
            // as one object.
            s.Append("{\"x\":").Append(Val(lab.X)).Append(",\"z\":").Append(Val(lab.Z)).Append(",\"river\":").Append(lab.River)
                .Append(",\"q\":").Append(Val(lab.Q)).Append(",\"natural\":").Append(Val(lab.Natural))
                .Append(",\"crest\":").Append(Val(lab.Crest)).Append(",\"line\":[").Append(Val(lab.Line.Item1)).Append(',').Append(Val(lab.Line.Item2)).Append(',').Append(Val(lab.Line.Item3)).Append(',').Append(Val(lab.Line.Item4)).Append(']')
                .Append(",\"bypassed\":").Append(lab.Bypassed ? "true" : "false")
                .Append(",\"tooBig\":").Append(lab.TooBig ? "true" : "false")
                .Append(",\"spill\":").Append(Val(f.Spill)).Append(",\"edge\":").Append(Val(f.Edge)).Append(",\"reached\":").Append(f.Reached).Append(",\"cut\":").Append(f.Cut)
                .Append(",\"wayRound\":").Append(float.IsNaN(f.WayRound) ? "null" : "{\"level\":" + Val(f.WayRound) + ",\"x\":" + Val(f.WayRoundX) + ",\"z\":" + Val(f.WayRoundZ) + ",\"width\":" + Val(f.WayRoundWidth) + ",\"kind\":" + f.WayRoundKind + "}");
            s.Append(",\"pool\":"); WritePool(s, lab.Pool);
            // Reads `lab.Pool.Curve` directly, so this line needs a curve on the pool.
            s.Append(",\"out\":\"").Append(Base64(lab.Pool.Curve.Out)).Append('"');
            Front w = lab.Front;
            // Breach data is only written when there is a positive gap, a front and at least one
            // frame.
            if (lab.Gap > 0f && w != null && lab.Frames.Count > 0)
            {
                // Each frame keeps the walk only up to the mouth. With Mouth = 3, n = 4, and frame
                // 2 fills `surge[8..11]`.
                int n = w.Mouth + 1, m = lab.Frames.Count;
                float[] t = new float[m], level = new float[m], outH = new float[m];
                float[] surge = new float[m * n];
                for (int i = 0; i < m; i++)
                {
                    (double t, float level, float outH, float[] shape) frame = lab.Frames[i];
                    t[i] = (float)frame.t; level[i] = frame.level; outH[i] = frame.outH;
                    // A shorter shape leaves zeros at the end of its row; a longer one is cut to n
                    // values.
                    Array.Copy(frame.shape, 0, surge, i * n, Math.Min(n, frame.shape.Length));
                }
                s.Append(",\"breach\":{\"gap\":").Append(Val(lab.Gap)).Append(",\"sill\":").Append(Val(lab.Sill)).Append(",\"soffit\":").Append(Val(lab.Soffit)).Append(",\"from\":").Append(Val(lab.From))
                    .Append(",\"walk\":{\"count\":").Append(w.Points.Length).Append(",\"mouth\":").Append(w.Mouth)
                    .Append(",\"x\":\"").Append(Base64(w.X)).Append("\",\"z\":\"").Append(Base64(w.Z))
                    .Append("\",\"along\":\"").Append(Base64(w.Along)).Append("\",\"delay\":\"").Append(Base64(w.Delay))
                    .Append("\",\"height\":\"").Append(Base64(w.Height)).Append("\",\"flow\":\"").Append(Base64(w.Flow)).Append("\"}")
                    .Append(",\"frames\":{\"count\":").Append(m).Append(",\"t\":\"").Append(Base64(t)).Append("\",\"level\":\"").Append(Base64(level)).Append("\",\"out\":\"").Append(Base64(outH))
                    .Append("\",\"surge\":\"").Append(Base64(surge)).Append("\"}}");
            }
            else s.Append(",\"breach\":null");
            s.Append('}');
        }

        /// <summary>
        /// Builds a new state on every read, so `FloodScaleNow` is taken at the time of access.
        /// </summary>
        static RiverLevels.State ThunderPeaks
        { get { return new RiverLevels.State(1f, 0f, new[] { 0.68f, 0.59f, 0.46f, 0.31f }, RiverLevels.FloodScaleNow); } }

        /// <summary>
        /// Measures every river point in parallel and posts the ones whose deepest crossing stays
        /// under a wading limit. Their depths are scaled by `LeeLineReach` into ushorts.
        /// </summary>
        static void Fords(StringBuilder json, Field f)
        {
            FordMeasure s = new FordMeasure { f = f };
            Stopwatch w = Stopwatch.StartNew();
            s.plan = s.f.Levels; s.points = s.f.Points;
            int count = s.points.Length;
            float wade = Wading.SwimDepthKnown;
            // The limit is the swim depth (2 m if unknown) plus the tide range, widened by the
            // spring–neap factor. For example, with no swim depth, a range of 1.5 and a factor of
            // 0.5, the limit is 2 + 1.5 × 1.5 = 4.25 m.
            s.limit = (float.IsNaN(wade) ? 2f : wade) + Math.Max(0f, TideLevels.Range.Value) * (1f + Math.Max(0f, TideTime.SpringNeap.Value));
            s.deepest = new float[count];
            // `Measure` fills `s.deepest[i]` for each index; each index is written by one call
            // only.
            Parallel.For(0, count, Half, s.Measure);
            var at = new List<int>();
            var deep = new List<ushort>();
            // Depths are rounded and clamped into 0..65535 so the ushort cast cannot wrap.
            for (int i = 0; i < count; i++)
                if (s.deepest[i] < s.limit) { at.Add(i); deep.Add((ushort)Mathf.Clamp(Mathf.Round(s.deepest[i] * LeeLineReach), 0f, 65535f)); }
            json.Append(",\"fords\":{\"count\":").Append(at.Count).Append(",\"limit\":").Append(Num(s.limit))
                .Append(",\"levels\":").Append(s.plan != null ? "true" : "false")
                .Append(",\"at\":\"").Append(Base64(at.ToArray())).Append("\",\"deep\":\"").Append(Base64(deep.ToArray())).Append("\"}");
            Status.Write("flow map fords: " + at.Count + " of " + count + " river points under " + s.limit.ToString("0.00") + " m all the way across (" + (s.plan != null ? "at the rivers' usual levels" : "at the sea's level: no river levels") + "), " + w.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// Number of cells needed to span twice the field's edge. For example, an edge of 1000 and
        /// a cell of 30 give ceil(66.7) = 67.
        /// </summary>
        static int MapCells(Field f, float cell) { return (int)Math.Ceiling(2 * f.Extent.Edge / cell); }

        /// <summary>
        /// Samples a vector field at the centre of each cell of an n×n grid, in rows of z and
        /// columns of x. Each component is stored as a short through `Cm`.
        /// </summary>
        static void Grid(StringBuilder json, string name, float origin, float cell, int n, Func<float, float, Vector2> at)
        {
            short[] u = new short[n * n], v = new short[n * n];
            Parallel.For(0, n, row => {
                for (int column = 0; column < n; column++)
                {
                    // Each parallel row writes only its own `row * n + column` slots, so rows
                    // never share an index.
                    Vector2 a = at(origin + (column + .5f) * cell, origin + (row + .5f) * cell);
                    u[row * n + column] = Cm(a.x); v[row * n + column] = Cm(a.y);
                }
            });
            // The second component is written under the member name "w".
            json.Append(",\"").Append(name).Append("\":{\"origin\":").Append(Num(origin)).Append(",\"cell\":").Append(Num(cell)).Append(",\"n\":").Append(n)
                .Append(",\"u\":\"").Append(Base64(u)).Append("\",\"w\":\"").Append(Base64(v)).Append("\"}");
        }

        /// <summary>
        /// Scales by `LeeLineReach`, rounds, and clamps to ±32767, so the value never reaches
        /// -32768.
        /// </summary>
        static short Cm(float metresPerSecond) { return (short)Mathf.Clamp(Mathf.Round(metresPerSecond * LeeLineReach), -32767, 32767); }

        /// <summary>
        /// Maps each named biome to a fixed byte from 1 to 8 for the map.
        /// </summary>
        static byte BiomeIndex(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return 1;
                case Heightmap.Biome.BlackForest: return 2;
                case Heightmap.Biome.Swamp: return 3;
                case Heightmap.Biome.Mountain: return 4;
                case Heightmap.Biome.Plains: return 5;
                case Heightmap.Biome.Mistlands: return 6;
                case Heightmap.Biome.AshLands: return 7;
                case Heightmap.Biome.DeepNorth: return 8;
                // Any other value, including combined flags, gives 0.
                default: return 0;
            }
        }

        // Every array the map posts rides as one base64 member.
        static string Base64(Array data) { byte[] raw = new byte[Buffer.ByteLength(data)]; Buffer.BlockCopy(data, 0, raw, 0, raw.Length); return Convert.ToBase64String(raw); }
        /// <summary>
        /// Raw bytes are copied in the machine's byte order, so readers must decode in that same
        /// layout. The array must hold primitive values for `Buffer.ByteLength`.
        /// </summary>
        static string Num(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Backslashes are escaped before quotes so the added escapes are not doubled. A null
        /// string becomes "".
        /// </summary>
        internal static string Quote(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        /// <summary>
        /// Registers the two lee settings under "Currents".
        /// </summary>
        static void BindLees(ConfigFile config)
        {
            LeeEddies = config.Bind("Currents", "LeeEddies", 1f, "Where a sand bar, an island or a point sticks out into a river's current, the water past its end curls back into its lee (a separation eddy, as behind rocks), and over a bar out of the water or barely covered the river splits round it instead of running over. It goes by how much water covers the ground right then: the tide, the river's level and the waves, so it comes and goes with them and with the seasons. 1 = as worked out (down the middle of the eddy, about a width past the end, the water runs back at up to 0.3 of the stream past it), 0 = none, up to 2.");
            LeeEddyCover = config.Bind("Currents", "LeeEddyCover", 0.4f, "How deep the water over a bar's top must be before the river runs straight over it and its eddy is gone (m); the eddy is whole while the top is out of the water or covered by up to a fifth of this. Never more than half the water's depth beside the bar.");
        }

        /// <summary>
        /// Fills the lee tile for `key`. Work for a field that is no longer the current one is
        /// dropped.
        /// </summary>
        static void LeesFor(Field f, long key)
        {
            // The reference check keeps an old field's work from writing into its own cache after
            // a switch.
            if (!ReferenceEquals(f, field)) return;
            // On failure the tile gets `noLees`, so it is filled instead of missing.
            try { LeesReaching(f, key); }
            catch (Exception e) { f.Lees.Tiles[key] = noLees; LeesFailed(e); }
        }

        /// <summary>
        /// Only the first failure is reported; later ones pass silently.
        /// </summary>
        static void LeesFailed(Exception e)
        {
            if (leesFailed) return;
            leesFailed = true; Status.Write("lee eddies failed (" + e.GetBaseException().Message + "); the water runs on without them where it did");
        }

        /// <summary>
        /// Makes sure the 11×11 squares around the tile's square are measured. It then stores on
        /// the tile every lee whose reach touches it, and trims both caches.
        /// </summary>
        static void LeesReaching(Field f, long key)
        {
            LeeStore l = f.Lees;
            // The key holds the square's x in its high 32 bits and z in its low 32 bits.
            int sx = (int)(key >> 32), sz = (int)(uint)key;
            var missing = new List<long>();
            for (int i = sx - 5; i <= sx + 5; i++)
                for (int j = sz - 5; j <= sz + 5; j++)
                    if (!l.Squares.ContainsKey(Key(i, j))) missing.Add(Key(i, j));
            if (missing.Count > 0)
            {
                var found = new Lee[missing.Count][];
                // Missing squares are measured in parallel into an array, and only stored
                // afterwards on this thread.
                Parallel.For(0, missing.Count, Half, k => found[k] = LeesIn(f, (int)(missing[k] >> 32), (int)(uint)missing[k]));
                for (int k = 0; k < missing.Count; k++) l.Squares[missing[k]] = found[k];
            }
            float ex = sx * 64f, ez = sz * 64f;
            var gathered = new List<Lee>();
            for (int i = sx - 5; i <= sx + 5; i++)
                for (int j = sz - 5; j <= sz + 5; j++)
                {
                    Lee[] at = l.Squares[Key(i, j)];
                    for (int k = 0; k < at.Length; k++)
                    {
                        Lee e = at[k];
                        // Distance from the lee's centre to the nearest edge of this 64 m tile, or
                        // 0 inside it. For example, a lee at x = 100 beside a tile spanning
                        // 128..192 has dx = 28.
                        float dx = Math.Max(0f, Math.Max(ex - e.X, e.X - ex - 64f)), dz = Math.Max(0f, Math.Max(ez - e.Z, e.Z - ez - 64f));
                        if (dx * dx + dz * dz <= e.Reach * e.Reach) gathered.Add(e);
                    }
                }
            l.Tiles[key] = gathered.Count > 0 ? gathered.ToArray() : noLees;
            // Above 1200 entries, tiles whose key is no longer in `f.Tiles` are dropped.
            if (l.Tiles.Count > 1200)
                foreach (long k in l.Tiles.Keys)
                    if (!f.Tiles.ContainsKey(k)) l.Tiles.TryRemove(k, out _);
            // Above 4000 entries, squares more than 24 squares away on either axis are dropped.
            // The keys are copied first so removal does not disturb the loop.
            if (l.Squares.Count > 4000)
                foreach (long k in l.Squares.Keys.ToList())
                    if (Math.Max(Math.Abs((int)(k >> 32) - sx), Math.Abs((int)(uint)k - sz)) > 24) l.Squares.Remove(k);
        }

        /// <summary>
        /// Removes the given squares so their lees are measured again the next time they are
        /// needed.
        /// </summary>
        static void ForgetLees(Field f, ICollection<long> stale)
        {
            foreach (long k in stale) f.Lees.Squares.Remove(k);
        }

        /// <summary>
        /// Finds the lees in one 64 m square of 16×16 cells, each 4 m. Shoal cells are flood-filled
        /// into patches, and each patch is handed to `LeeMeasure`.
        /// </summary>
        static Lee[] LeesIn(Field f, int sx, int sz)
        {
            float x0 = sx * 64f, z0 = sz * 64f;
            bool any = false;
            // The square is skipped unless a grid entry lies within `LeeLineReach` of it; the
            // loops stop at the first hit.
            for (int i = (int)Math.Floor((x0 - LeeLineReach) / 64f); i <= (int)Math.Floor((x0 + 64f + LeeLineReach) / 64f) && !any; i++)
                for (int j = (int)Math.Floor((z0 - LeeLineReach) / 64f); j <= (int)Math.Floor((z0 + 64f + LeeLineReach) / 64f) && !any; j++)
                    any = f.Grid.ContainsKey(Key(i, j));
            if (!any) return noLees;
            var cells = new Dictionary<long, LeeCell>();
            var found = new List<Lee>();
            var spoken = new HashSet<long>();
            var patch = new List<long>();
            var queue = new Queue<long>();
            int cx0 = sx * 16, cz0 = sz * 16;
            // Cached classifier. A cell first classified without ground is classified again when a
            // ground reading is asked for.
            LeeCell At(int gx, int gz, bool ground)
            {
                long k = Key(gx, gz); LeeCell c;
                if (cells.TryGetValue(k, out c) && (c.Known || !ground)) return c;
                c = LeeClassify(f, gx, gz, ground); cells[k] = c; return c;
            }
            // True when a packed cell key falls within this square's 16×16 cells.
            bool InSquare(long k) { return (int)(k >> 32) >= cx0 && (int)(k >> 32) < cx0 + 16 && (int)(uint)k >= cz0 && (int)(uint)k < cz0 + 16; }
            for (int z = cz0; z < cz0 + 16; z++)
                for (int x = cx0; x < cx0 + 16; x++)
                {
                    long start = Key(x, z);
                    // Fills start only from unvisited shoal cells (kind 1). The fill itself may
                    // cross into neighbouring squares.
                    if (spoken.Contains(start) || At(x, z, false).Kind != 1) continue;
                    patch.Clear(); queue.Clear(); queue.Enqueue(start); spoken.Add(start);
                    long min = start; bool attached = false, walked = true;
                    while (queue.Count > 0)
                    {
                        long k = queue.Dequeue(); patch.Add(k);
                        if (k < min) min = k;
                        // A patch larger than `LeeMaxCells` is abandoned rather than measured.
                        if (patch.Count > LeeMaxCells) { walked = false; break; }
                        int px = (int)(k >> 32), pz = (int)(uint)k;
                        for (int d = 0; d < 4; d++)
                        {
                            int nx = px + (d == 0 ? -1 : d == 1 ? 1 : 0), nz = pz + (d == 2 ? -1 : d == 3 ? 1 : 0);
                            long nk = Key(nx, nz);
                            if (spoken.Contains(nk)) continue;
                            LeeCell c = At(nx, nz, true);
                            // Neighbours of kind 1 join the patch. A kind 2 neighbour marks the
                            // patch as attached to ground.
                            if (c.Kind == 1) { spoken.Add(nk); queue.Enqueue(nk); }
                            else if (c.Kind == 2) attached = true;
                        }
                    }
                    // Marks the rest of the abandoned patch inside this square as visited, so no
                    // further fill starts inside it.
                    if (!walked)
                    {
                        foreach (long k in patch) queue.Enqueue(k);
                        while (queue.Count > 0)
                        {
                            long k = queue.Dequeue(); int px = (int)(k >> 32), pz = (int)(uint)k;
                            for (int d = 0; d < 4; d++)
                            {
                                long nk = Key(px + (d == 0 ? -1 : d == 1 ? 1 : 0), pz + (d == 2 ? -1 : d == 3 ? 1 : 0));
                                if (!InSquare(nk) || spoken.Contains(nk) || At((int)(nk >> 32), (int)(uint)nk, false).Kind != 1) continue;
                                spoken.Add(nk); queue.Enqueue(nk);
                            }
                        }
                    }
                    else if (InSquare(min))
                    {
                        // Only the square holding the patch's smallest key measures it. The patch
                        // is the same whichever square's fill found it, so a patch crossing
                        // borders yields one lee.
                        Lee e = LeeMeasure(f, patch, cells, attached);
                        if (e != null) found.Add(e);
                    }
                }
            return found.Count > 0 ? found.ToArray() : noLees;
        }

        /// <summary>
        /// Classifies a 4 m cell. Kind 1 is a bar or shoal in the river, kind 2 is bank or dry
        /// ground beside it, and 0 is anything else. `Known` is set once the depth has been read.
        /// </summary>
        static LeeCell LeeClassify(Field f, int gx, int gz, bool ground)
        {
            float x = (gx + .5f) * 4f, z = (gz + .5f) * 4f;
            LeeCell cell = new LeeCell { Kind = 0 };
            // `t` is the fraction toward the next live point, used below to interpolate scale and
            // mean depth.
            var (dist, i, t) = Nearest(f, x, z, LeeLineReach, null, false);
            bool shoal = false, break_ = false;
            if (i >= 0)
            {
                Point p = f.Points[i];
                int j = NextLive(f.Points, p); Point post = j >= 0 ? f.Points[j] : p;
                cell.Scale = Mathf.Lerp(p.Scale, post.Scale, t);
                cell.Mean = Mathf.Lerp(p.MeanDepth, post.MeanDepth, t);
                cell.Inside = cell.Scale - dist;
                // A cell lies beyond the river's end when there is no next point and it is ahead
                // of the last point along that point's direction.
                bool end = j < 0 && (x - p.X) * p.DX + (z - p.Z) * p.DZ > 0f;
                // Only rivers of scale 4 or more have shoals. A break is a shoal cell that is
                // within the scale distance and not beyond the end.
                shoal = cell.Scale >= 4f; break_ = shoal && !end && dist < cell.Scale;
            }
            // A cell that is not a shoal and has no ground request returns as kind 0 with no depth
            // read.
            if (!shoal && !ground) return cell;
            cell.Known = true;
            cell.Depth = Under(f, x, z);
            bool bone = cell.Depth <= .05f;
            // A shallow cell is one whose depth is under min(0.6, `LeeShoalShare` × mean). The
            // mean is floored at 0.2 m, and 0.6 m caps the result for deep rivers.
            bool reaches = !bone && shoal && cell.Depth < Math.Min(0.6f, LeeShoalShare * Math.Max(cell.Mean, 0.2f));
            // Dry ground is a bar if it breaks the flow, and bank otherwise. A shallow cell is a
            // bar unless one of its four neighbours 4 m away is dry. The `!(… <= .05f)` form
            // counts a NaN depth as not dry.
            if (bone) cell.Kind = break_ ? (byte)1 : (byte)2;
            else if (reaches)
                cell.Kind = break_ || !(Under(f, x - 4f, z) <= .05f) && !(Under(f, x + 4f, z) <= .05f) && !(Under(f, x, z - 4f) <= .05f) && !(Under(f, x, z + 4f) <= .05f) ? (byte)1 : (byte)2;
            return cell;
        }

        /// <summary>
        /// Water depth is sea level minus the lowest ground sampled at radius 2.
        /// </summary>
        static float Under(Field f, float x, float z) { return f.Ocean - f.Lowest(x, z, 2f); }

        /// <summary>
        /// Fits an oriented box to a patch by its second moments and rejects shapes outside the
        /// size limits. It then records the crest, the circles over covered cells, the probes and
        /// the reach.
        /// </summary>
        static Lee LeeMeasure(Field f, List<long> patch, Dictionary<long, LeeCell> cells, bool attached)
        {
            int n = patch.Count;
            if (n < 3) return null;
            Vector2 centroid = Vector2.zero;
            foreach (long k in patch) centroid += new Vector2(((int)(k >> 32) + .5f) * 4f, ((int)(uint)k + .5f) * 4f);
            centroid /= n;
            float mxx = 0f, mxz = 0f, mzz = 0f;
            foreach (long k in patch)
            {
                Vector2 c = new Vector2(((int)(k >> 32) + .5f) * 4f, ((int)(uint)k + .5f) * 4f) - centroid;
                mxx += c.x * c.x; mxz += c.x * c.y; mzz += c.y * c.y;
            }
            // Principal axis of the cell centres; its angle is half the atan2 of the covariance
            // terms.
            float angle = .5f * Mathf.Atan2(2f * mxz, mxx - mzz);
            Vector2 ax = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)), az = new Vector2(-ax.y, ax.x);
            float al = float.MaxValue, ah = float.MinValue, bl = float.MaxValue, bh = float.MinValue;
            foreach (long k in patch)
            {
                Vector2 p = new Vector2(((int)(k >> 32) + .5f) * 4f, ((int)(uint)k + .5f) * 4f) - centroid;
                float a = Vector2.Dot(p, ax), b = Vector2.Dot(p, az);
                al = Math.Min(al, a); ah = Math.Max(ah, a); bl = Math.Min(bl, b); bh = Math.Max(bh, b);
            }
            // The extents run between cell centres, so one cell width (4 m) is added to each.
            float length = ah - al + 4f, width = bh - bl + 4f;
            Vector2 centre = centroid + ax * (.5f * (al + ah)) + az * (.5f * (bl + bh));
            // Swaps the axes so that `ax` always runs along the longer side.
            if (width > length)
            {
                (length, width) = (width, length);
                ax = az; az = new Vector2(-ax.y, ax.x);
            }
            // A patch shorter than 8 m, or longer or wider than the limits, makes no lee.
            if (length < 8f || length > LeeMaxLength || width > LeeMaxWidth) return null;
            float crest = float.MinValue, around = 0f, inside = 0f, mean = 0f;
            long at = patch[0];
            var dry = new HashSet<long>();
            foreach (long k in patch)
            {
                LeeCell c = cells[k];
                float x = ((int)(k >> 32) + .5f) * 4f, z = ((int)(uint)k + .5f) * 4f;
                float h = f.Ground(x, z) - f.Ocean;
                if (h > crest) { crest = h; at = k; }
                // The `dry` set holds the cells with more than 0.05 m of water; `Wet` is its share
                // of the patch.
                if (c.Depth > .05f) dry.Add(k);
                around += c.Scale; mean += c.Mean; inside = Math.Max(inside, c.Inside);
            }
            around /= n; mean /= n;
            // An attached patch stands as a point only if it reaches far enough into the river and
            // is no longer than `LeePointAspect` times that reach.
            if (attached && (inside < Math.Max(8f, LeePointShare * around) || length > LeePointAspect * inside)) return null;
            float highX = ((int)(at >> 32) + .5f) * 4f, highZ = ((int)(uint)at + .5f) * 4f, ridgeX = highX, ridgeZ = highZ;
            // Refines the crest over a 5×5 grid of 1 m offsets around the highest cell.
            for (float ox = -2f; ox <= 2f; ox++)
                for (float oz = -2f; oz <= 2f; oz++)
                {
                    float h = f.Ground(highX + oz, highZ + ox) - f.Ocean;
                    if (h > crest) { crest = h; ridgeX = highX + oz; ridgeZ = highZ + ox; }
                }
            var circles = new List<float>();
            if (dry.Count > 0)
            {
                // For example, a 40 m by 10 m bar gives a diameter of 4.5 and an overlap of 10, so
                // 4 circles by 1 row, spaced 10 m apart at −15, −5, 5 and 15 m.
                float diameter = Mathf.Clamp(0.45f * width, 2f, 8f), overlap = 2f * diameter / 0.9f;
                int across = Mathf.Clamp(Mathf.RoundToInt(length / overlap), 1, 8);
                int along = Mathf.Clamp(Mathf.RoundToInt(width / overlap), 1, 3);
                float stepX = across > 1 ? Math.Max(length - overlap, 0f) / (across - 1) : 0f;
                float stepZ = along > 1 ? Math.Max(width - overlap, 0f) / (along - 1) : 0f;
                // Circles are laid on a grid centred on the box, and a circle is kept only where
                // its centre falls in a `dry` cell.
                for (int i = 0; i < across * along; i++)
                {
                    float sx = (i % across - .5f * (across - 1)) * stepX;
                    float sz = (i / across - .5f * (along - 1)) * stepZ;
                    Vector2 p = centre + ax * sx + az * sz;
                    if (!dry.Contains(Key((int)Math.Floor(p.x / 4f), (int)Math.Floor(p.y / 4f)))) continue;
                    circles.Add(p.x); circles.Add(p.y); circles.Add(diameter);
                }
            }
            float halfLength = 0.5f * length, halfWidth = 0.5f * width, keep = 0f;
            for (int i = 2; i < circles.Count; i += 3) keep = Math.Max(keep, circles[i]);
            // Reach is the larger of the wake length and the body plus four of the largest circle.
            // For example, halfLength 20, halfWidth 5 and keep 4.5 give max(60 + min(160,
            // `LeeMaxWake`), 43).
            return new Lee
            {
                X = centre.x, Z = centre.y, AX = ax.x, AZ = ax.y, Sea = f.Ocean,
                HalfLength = halfLength, HalfWidth = halfWidth,
                Crest = crest, CrestX = ridgeX, CrestZ = ridgeZ, Around = mean, Attached = attached,
                Wet = dry.Count / (float)n,
                Circles = circles.ToArray(),
                Probes = new[] { centre + ax * (halfLength + 6f), centre - ax * (halfLength + 6f), centre + az * (halfWidth + 6f), centre - az * (halfWidth + 6f) },
                Reach = Math.Max(3f * halfLength + Math.Min(8f * halfLength, LeeMaxWake), halfLength + halfWidth + 4f * keep),
            };
        }
    }
}
