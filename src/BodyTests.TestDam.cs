/*
 * Builds the fixtures and helpers that shape and check a dam model: fixed plot bounds and terrain
 * functions, byte quantizers for heights, a parametrized straight wall (TestDam), laid-out wall
 * series, and the records and report lines that judge them. TestDam works in its own frame, where
 * C is the centre, Along runs along the axis and Down runs across. Spans cuts the wall into solid
 * pieces around its gap and hole. Ray turns those pieces and the Blocks into boxes to cast
 * against, and Solid answers heights through TopAt, GapFloor, the blocks and BedAt. DrapeReach
 * measures a drape mesh against that wall's downstream face through PastFace and Solid. Series
 * lays walls from segment pairs as 1 m boxes, which InWall, ToStone and Top query, while SpillLine
 * and Judged.Said format results in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Dalvavo
{

internal static partial class BodyTests
{
    /// <summary>
    /// True on the closed 12 m square x 1332…1344, z −216…−204, with the edges included.
    /// </summary>
    internal static bool OnPlot(float x, float z)
    {
        return x >= 1332f && x <= 1344f && z >= -216f && z <= -204f;
    }

    /// <summary>
    /// Strictly inside the square lying 2 m in from OnPlot's edges, so a point on OnPlot's 2 m
    /// margin band is OnPlot but not InsidePlot.
    /// </summary>
    internal static bool InsidePlot(float x, float z)
    {
        return x > 1334f && x < 1342f && z > -214f && z < -206f;
    }

    /// <summary>
    /// Measures a drape mesh, shifted by origin, against the wall in b.t and returns (target,
    /// peak). peak is the farthest a point near the shelf gets past the downstream face. target is
    /// the most any point lies beyond a jet's free-fall reach from the shelf. A null mesh, or one
    /// with no point past the height filters, gives (−∞, 0).
    /// </summary>
    private static System.ValueTuple<float, float> DrapeReach(SheetMesh.Arrays arrays, Vector3 origin, ref HeadFrame b)
    {
        float target = float.NegativeInfinity;
        float peak = 0f;
        // The shelf starts at a floor of 33.816, and the first pass can only raise it.
        float shelf = 33.816f;
        if (arrays == null)
        {
            return new System.ValueTuple<float, float>(target, peak);
        }
        foreach (Vector3 point in arrays.Points)
        {
            // Points within 2 cm of the downstream face plane, at any height, lift the shelf to
            // the highest of them.
            if (System.Math.Abs(PastFace(point + origin, ref b)) <= 0.02f)
            {
                shelf = System.Math.Max(shelf, point.y + origin.y);
            }
        }
        foreach (Vector3 point2 in arrays.Points)
        {
            Vector3 vector = point2 + origin;
            // Points at or under 31.47, or within 5 cm of what Solid reports beneath them (crest,
            // block or bed), count toward neither result.
            if (!(vector.y <= 31.47f) && !(vector.y <= b.t.Solid(vector.x, vector.z) + 0.05f))
            {
                float num = PastFace(vector, ref b);
                // How far the point has dropped under the shelf; points above the shelf count as
                // no drop.
                float num2 = System.Math.Max(0f, shelf - vector.y);
                // 2√(head·drop) is the path x = 2√(h·y) of a jet leaving flat with velocity head
                // h. For example, head 0.25 and a 1 m drop give 1 m, so a point 1.3 m past the
                // face scores 0.3, and a positive target means some point lies outside that curve.
                target = System.Math.Max(target, num - 2f * Mathf.Sqrt(b.head * num2));
                if (num2 <= 0.12f)
                {
                    peak = System.Math.Max(peak, num);
                }
            }
        }
        return new System.ValueTuple<float, float>(target, peak);
    }

    private static float PastFace(Vector3 point, ref HeadFrame b)
    {
        // Signed distance past the downstream face: the xz offset from C projected on Down, less
        // Thick. It is 0 on that face and negative over the wall or upstream of it.
        return Vector2.Dot(new Vector2(point.x, point.z) - b.t.C, b.t.Down) - b.t.Thick;
    }

    // One stretch in straight form from explicit parameters, with its cells spread evenly along its length.
    internal static SheetMesh.Stretch MakeStretch(float x, float z, float ax, float az, float length, float width, float ext0, float ext1, int hits)
    {
        SheetMesh.Stretch stretch = new SheetMesh.Stretch();
        stretch.A = new Vector2(x, z);
        stretch.Along = new Vector2(ax, az).normalized;
        stretch.Length = length;
        stretch.Width = width;
        stretch.Ext0 = ext0;
        stretch.Ext1 = ext1;
        stretch.Hits = hits;
        // Down is Along turned a quarter clockwise, (y, −x), the same turn Series.Boxes makes.
        stretch.Down = new Vector2(stretch.Along.y, -stretch.Along.x);
        // One cell per half metre, at least two, each at its cell's midpoint, and Mathf.RoundToInt
        // rounds halves to even. Length 3 gives 6 cells at 0.25, 0.75 … 2.75, and length 0.4 still
        // gets 2, at 0.1 and 0.3.
        int num = System.Math.Max(2, Mathf.RoundToInt(length / 0.5f));
        stretch.CellAt = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, num), ((int k) => (k + 0.5f) * length / num)));
        // Every cell starts at the same pass level, 33.1.
        stretch.CellPass = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(stretch.CellAt, (float _) => 33.1f));
        return stretch;
    }

    /// <summary>
    /// Rounds a height up to 5 cm steps above 27: 28.0 gives 20 and 28.01 gives 21. The 0.0001
    /// slack keeps an exact step from being pushed up by float error, anything under 27 gives 0,
    /// and anything past step 254 gives 255.
    /// </summary>
    internal static byte GroundByte(float g)
    {
        float step = Mathf.Ceil((g - 27f) / 0.05f - 0.0001f);
        if (step > 254f)
        {
            return 255;
        }
        return (byte)System.Math.Max(0f, step);
    }

    // The valley's ground in its own map, rotated 45°.
    internal static float RotatedGround(float x, float z)
    {
        // u = (x+z)/√2, v = (z−x)/√2, so points on the line z = x map onto v = 0.
        return SeriesGround(0.70710677f * (x + z), 0.70710677f * (z - x));
    }

    /// <summary>
    /// Same quantizing as GroundByte, step for step.
    /// </summary>
    internal static byte BedByte(float g)
    {
        float step = Mathf.Ceil((g - 27f) / 0.05f - 0.0001f);
        if (step > 254f)
        {
            return 255;
        }
        return (byte)System.Math.Max(0f, step);
    }

    /// <summary>
    /// Rounds up in 7 cm steps above 30.554, e.g. 31.0 → 0.446/0.07 ≈ 6.37 → 7. The int goes
    /// straight into the byte, without the 0…255 clamping that GroundByte applies.
    /// </summary>
    internal static byte LevelByte(float h)
    {
        return (byte)Mathf.CeilToInt((h - 30.554f) / 0.07f);
    }

    /// <summary>
    /// Answers with the At of the first chunk whose field's 64 m square holds the point, closed at
    /// X0/Z0 and open at the far edges. Later chunks are not consulted, even when that At says no,
    /// and a point under no field gives false.
    /// </summary>
    private static bool InField(float x, float z, ref ChunkFrame a)
    {
        foreach (DamBody.Chunk chunk in a.chunks)
        {
            if (chunk.Field != null && x >= chunk.Field.X0 && x < chunk.Field.X0 + 64f && z >= chunk.Field.Z0 && z < chunk.Field.Z0 + 64f)
            {
                return chunk.Field.At(x, z, out _);
            }
        }
        return false;
    }

    internal static float GroundAt(int x, int z)
    {
        return RoundGround(x, z, false);
    }

    internal static float Slope(float x)
    {
        // A plane rising 0.6 per metre along x from 30 at x = 0.
        return 30f + 0.6f * x;
    }
    internal static float Valley(float x, float z)
    {
        // A V-shaped floor symmetric about z = 0: 25 on its axis and 27 at z = ±8.
        return 25f + 0.25f * System.Math.Abs(z);
    }

    internal static float WeirFlow(float width, float over = 37f)
    {
        return DamBody.Weir(over, 30.39f, 36.39f, width);
    }

    internal static string SpillLine(bool ok, string what, SpillResult r, TopDrawn d, string more, bool asked = true)
    {
        // Invariant formatting keeps decimals printing with a point. `ok` alone picks PASS or
        // FAIL, while r.Ok separately decides the trailing checks clause. The drape details appear
        // only when columns were poured, and with `asked` false, r is never read. A failed r adds
        // its trimmed Said on an indented next line.
        return System.FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (ai) {what}: the face {d.Width:0.00} m to its brink, {d.Columns} columns poured; ") + (d.Columns > 0 ? System.FormattableString.Invariant($"the drape on the crest's top out to {d.Across:0.00} m past the face, falling from {d.Falls:0.00} m, its lowest {d.Lowest:0.00} (the water below {30.39f:0.00})") : "no drape") + more + (asked ? System.FormattableString.Invariant($"; its checks {(r.Ok ? "pass" : "FAIL")}") + (r.Ok ? "" : "\n      " + r.Said.Trim()) : "");
    }

    internal static byte StepByte(float g)
    {
        float step = Mathf.Ceil((g - 27f) / 0.05f - 0.0001f);
        if (step > 254f)
        {
            return 255;
        }
        return (byte)System.Math.Max(0f, step);
    }

    internal static Vector2 At(float x, float z)
    {
        return new Vector2(x, z);
    }

    internal static Series MakeSeries(string name, System.ValueTuple<Vector2, Vector2>[] upper, int gapOn, float gap0, float gap1, float hu, float hl, float laidAt = float.NaN, bool leaky = false)
    {
        // Fills a Series from its arguments and gives it four fixed probes, which ProbeBehind
        // matches by index: the two at z = 46 are flagged true, and those at z = −25 and −8 false.
        Series series = new Series();
        series.Name = name;
        series.Upper = upper;
        series.GapOn = gapOn;
        series.Gap0 = gap0;
        series.Gap1 = gap1;
        series.UpperLevel = hu;
        series.LowerLevel = hl;
        series.LaidAt = laidAt;
        series.Leaky = leaky;
        series.Probes = new Vector2[]
        {
            At(-20f, 46f),
            At(20f, 46f),
            At(-20f, -25f),
            At(0f, -8f)
        };
        series.ProbeBehind = new bool[] { true, true, false, false };
        return series;
    }

    internal static Series WithStrays(Series t, System.ValueTuple<Vector2, Vector2>[] strays)
    {
        // Changes the series passed in and returns that same object, so the caller's series
        // carries the strays too.
        t.Strays = strays;
        return t;
    }

    /// <summary>
    /// A straight wall in its own frame: C sits at the middle of its upstream face, Along runs
    /// along the axis over ±Length/2, and Down runs across it downstream over 0…Thick.
    /// </summary>
    internal sealed class TestDam
    {
        public DamBody.Dam D;
        public Vector2 C;
        public Vector2 Along;
        public Vector2 Down;
        /// <summary>
        /// Bottom of every span that Spans emits.
        /// </summary>
        public float Base = 29.6f;
        public float Length;
        public float Thick;
        public float Top;
        public float Gap;
        public float Sill;
        /// <summary>
        /// Strips (from, to, level) along the axis: each raises GapFloor over its range and also
        /// stands as its own span from Base up to its level.
        /// </summary>
        public readonly List<System.ValueTuple<float, float, float>> Left = new List<System.ValueTuple<float, float, float>>();
        /// <summary>
        /// Stride lengths, read in order from the −Length/2 end; when Tops is set, Spans needs an
        /// entry here for each of its entries.
        /// </summary>
        public float[] Lengths;
        public float[] Tops;
        public float[] RunLevel;
        public float[] RunWidth;
        /// <summary>
        /// Boxes (along0, along1, across0, across1, bottom, top) in the wall's frame: Ray hits
        /// them, and Solid reads their tops outside the wall's footprint.
        /// </summary>
        public readonly List<System.ValueTuple<float, float, float, float, float, float>> Blocks = new List<System.ValueTuple<float, float, float, float, float, float>>();
        public System.Func<int, int, float> Ground;
        /// <summary>
        /// Bed height at world (x, z); Land and Solid both fall back on it, so it has to be set
        /// before either is called.
        /// </summary>
        public System.Func<float, float, float> BedAt;
        // A hole cut out of the wall between `HoleA0` and `HoleA1`, open from its sill up to its soffit. `HoleA0 >= HoleA1` is none.
        public float HoleA0;
        public float HoleA1;
        public float HoleSill;
        public float HoleSoffit;

        // Across the wall from its upstream face, downstream positive.
        public float Across(Vector2 p) => Vector2.Dot(p - C, Down);

        // Along the wall's axis from its middle.
        public float Along_(Vector2 p) => Vector2.Dot(p - C, Along);

        // The ground at a point: the bed the wall stands in.
        public float Land(Vector2 p) => BedAt(p.x, p.y);

        // The top of what is solid at a point, wall, block or bed, as the pours read it.
        public float Width(Vector2 p) => Solid(p.x, p.y);

        public float Back
        {
            get
            {
                // Farthest extent downstream of the upstream face: Thick, or the far across edge
                // of a block that reaches further.
                if (Blocks.Count <= 0)
                {
                    return Thick;
                }
                return System.Math.Max(Thick, Blocks.Max(b => b.Item4));
            }
        }

        // The floor in the gap at axis coordinate `a`: the sill, raised by any strip of `Left` over it.
        public float GapFloor(float a)
        {
            // Range ends are inclusive, and overlapping strips take the highest. For example, Sill
            // 30 with strips (−1, 1, 31) and (0, 2, 31.5) gives 31.5 at a = 0.5 and 30 at a = 3.
            float floor = Sill;
            foreach (System.ValueTuple<float, float, float> strip in Left)
            {
                float y = strip.Item1;
                float z = strip.Item2;
                float item = strip.Item3;
                if (a >= y && a <= z)
                {
                    floor = System.Math.Max(floor, item);
                }
            }
            return floor;
        }

        // The crest under axis coordinate `a` along it — `Tops[k]` is stride k's own crest.
        public float TopAt(float a)
        {
            if (Tops == null)
            {
                return Top;
            }
            // at is measured from the −Length/2 end, and each stride's length is taken off until
            // one holds it, the last taking anything past the end. With Length 10, Lengths {4, 6}
            // and Tops {33, 34}, a = −1 gives at = 4, which falls to 34, so a boundary belongs to
            // the stride after it.
            float at = a + 0.5f * Length;
            for (int k = 0; k < Tops.Length; k++)
            {
                if (at < Lengths[k] || k == Tops.Length - 1)
                {
                    return Tops[k];
                }
                at -= Lengths[k];
            }
            // Reached only when Tops is empty.
            return Top;
        }

        // The wall's solid spans along its axis, each from its base to its top, with the gap and the hole left open.
        public List<System.ValueTuple<float, float, float, float>> Spans()
        {
            // Each span is (along0, along1, bottom, top), and strides are walked from −Length/2.
            // With Tops null, one stride runs to +Length/2 at Top.
            float half = 0.5f * Length;
            float cut = -half;
            List<System.ValueTuple<float, float, float, float>> spans = new List<System.ValueTuple<float, float, float, float>>();
            int k = 0;
            while (k < (Tops?.Length ?? 1))
            {
                float end = ((Tops == null) ? half : (cut + Lengths[k]));
                float top = ((Tops == null) ? Top : Tops[k]);
                // The gap removes (−Gap/2, Gap/2) from every stride, so a stride wholly on one
                // side leaves an inverted piece that the width test drops. For example, Length 10,
                // Gap 2 and one stride give (−5, −1) and (1, 5).
                System.ValueTuple<float, float>[] lineSpans = ((Gap <= 0f) ? new System.ValueTuple<float, float>[]
                {
                    new System.ValueTuple<float, float>(cut, end)
                } : new System.ValueTuple<float, float>[]
                {
                    new System.ValueTuple<float, float>(cut, System.Math.Min(end, -0.5f * Gap)),
                    new System.ValueTuple<float, float>(System.Math.Max(cut, 0.5f * Gap), end)
                });
                foreach (System.ValueTuple<float, float> lineSpan in lineSpans)
                {
                    float from = lineSpan.Item1;
                    float to = lineSpan.Item2;
                    // The hole is cut the same way, from each piece the gap left.
                    System.ValueTuple<float, float>[] shutLines = ((HoleA1 > HoleA0) ? new System.ValueTuple<float, float>[]
                    {
                        new System.ValueTuple<float, float>(from, System.Math.Min(to, HoleA0)),
                        new System.ValueTuple<float, float>(System.Math.Max(from, HoleA1), to)
                    } : new System.ValueTuple<float, float>[]
                    {
                        new System.ValueTuple<float, float>(from, to)
                    });
                    foreach (System.ValueTuple<float, float> sunk in shutLines)
                    {
                        float x = sunk.Item1;
                        float y = sunk.Item2;
                        // Drops pieces that are empty, inverted or narrower than 0.1 mm.
                        if (y - x > 0.0001f)
                        {
                            spans.Add(new System.ValueTuple<float, float, float, float>(x, y, Base, top));
                        }
                    }
                }
                cut = end;
                k++;
            }
            if (HoleA1 > HoleA0)
            {
                // Below its sill and above its soffit the hole stays solid, the upper part
                // reaching the crest found at the hole's middle.
                spans.Add(new System.ValueTuple<float, float, float, float>(HoleA0, HoleA1, Base, HoleSill));
                spans.Add(new System.ValueTuple<float, float, float, float>(HoleA0, HoleA1, HoleSoffit, TopAt(0.5f * (HoleA0 + HoleA1))));
            }
            // Left strips are added as extra spans, overlapping whatever else they cover.
            spans.AddRange(Left.Select(l => new System.ValueTuple<float, float, float, float>(l.Item1, l.Item2, Base, l.Item3)));
            return spans;
        }

        // The nearest of the wall's spans and blocks the ray from there along way reaches within `reach`, with its entry point and the surface's normal.
        public bool Ray(Vector3 from, Vector3 way, float reach, out Vector3 point, out Vector3 normal)
        {
            point = (normal = Vector3.zero);
            float nearest = float.MaxValue;
            // A slab test: each box is three pairs of planes (along, across, height), and the ray
            // is inside it between the latest entry and the earliest exit. Distances are in
            // multiples of way, so reach is in metres only for a unit way.
            Vector2 kept = new Vector2(from.x, from.z) - C;
            Vector2 coming = new Vector2(way.x, way.z);
            // Spans become boxes from 0 to Thick across, followed by the Blocks as given.
            foreach (System.ValueTuple<float, float, float, float, float, float> box in Spans().Select(s => new System.ValueTuple<float, float, float, float, float, float>(s.Item1, s.Item2, 0f, Thick, s.Item3, s.Item4)).Concat(Blocks))
            {
                float x = box.Item1;
                float y = box.Item2;
                float z = box.Item3;
                float item = box.Item4;
                float item2 = box.Item5;
                float item3 = box.Item6;
                float start = 0f;
                float end = reach;
                Vector3 normal2 = Vector3.zero;
                bool inside = true;
                (Vector2 Along, float From, float To, bool Ground)[] planes = new (Vector2 Along, float From, float To, bool Ground)[]
                {
                    (Along, x, y, false),
                    (Down, z, item, false),
                    (Vector2.zero, item2, item3, true)
                };
                foreach (var (axis, lo, hi, ground) in planes)
                {
                    // Height slabs compare world y directly, while the two horizontal slabs use
                    // the ray's offset from C.
                    float at = (ground ? from.y : Vector2.Dot(kept, axis));
                    float heading = (ground ? way.y : Vector2.Dot(coming, axis));
                    // Records whether the origin lies in the box, edges included; such a box is
                    // skipped, so a ray starting in or on a box finds only others.
                    inside &= at >= lo && at <= hi;
                    // A ray parallel to a slab misses the box if it lies outside that slab, and
                    // otherwise that slab sets no limit.
                    if (System.Math.Abs(heading) < 1E-07f)
                    {
                        if (!(at < lo) && !(at > hi))
                        {
                            continue;
                        }
                        start = float.MaxValue;
                        break;
                    }
                    float enter = (lo - at) / heading;
                    float exit = (hi - at) / heading;
                    Vector3 face = (ground ? Vector3.up : new Vector3(axis.x, 0f, axis.y));
                    // The normal faces back along the ray: entering the low plane while heading up
                    // the axis gives −axis, and entering the high plane gives +axis.
                    Vector3 against = ((enter < exit) ? (-face) : face);
                    if (enter > exit)
                    {
                        float stood = exit;
                        exit = enter;
                        enter = stood;
                    }
                    // The last entry is where the box is truly entered, so its plane supplies the
                    // normal.
                    if (enter > start)
                    {
                        start = enter;
                        normal2 = against;
                    }
                    end = System.Math.Min(end, exit);
                }
                // A box is also skipped when the ray leaves before entering (a miss or beyond
                // reach) or when a nearer box was already hit.
                if (inside || end < start || nearest <= start || start < 0f)
                {
                    continue;
                }
                nearest = start;
                point = from + way * start;
                normal = normal2;
            }
            // On false, point and normal stay zero.
            return nearest < float.MaxValue;
        }

        /// <summary>
        /// Top of what is solid at world (x, z). In the footprint (0 ≤ across ≤ Thick, |along| ≤
        /// Length/2, inclusive) it is the gap floor strictly inside the gap and the stride's crest
        /// elsewhere, read without the bed or blocks. Outside, the highest covering block's top
        /// counts when above the bed, else the bed.
        /// </summary>
        public float Solid(float x, float z)
        {
            Vector2 point = new Vector2(x, z);
            float num = Vector2.Dot(point - C, Along);
            float num2 = Vector2.Dot(point - C, Down);
            if (num2 >= 0f && num2 <= Thick && System.Math.Abs(num) <= 0.5f * Length)
            {
                // Written as !(Gap > 0), so a zero, negative or NaN Gap means no gap.
                if (!(Gap > 0f) || !(System.Math.Abs(num) < 0.5f * Gap))
                {
                    return TopAt(num);
                }
                return GapFloor(num);
            }
            float num3 = float.NegativeInfinity;
            foreach (System.ValueTuple<float, float, float, float, float, float> block in Blocks)
            {
                float item = block.Item1;
                float item2 = block.Item2;
                float item3 = block.Item3;
                float item4 = block.Item4;
                float item5 = block.Item6;
                if (num >= item && num <= item2 && num2 >= item3 && num2 <= item4)
                {
                    num3 = System.Math.Max(num3, item5);
                }
            }
            if (!float.IsNegativeInfinity(num3))
            {
                return System.Math.Max(num3, BedAt.Invoke(x, z));
            }
            return BedAt.Invoke(x, z);
        }
    }

    // One walk, judged.
    internal sealed class SpillResult
    {
        public string Name;
        public string Said;
        public bool Ok;
        public TestDam T;
        public float Level;
        public float Tail;
        public SheetMesh.Face Face;
        public List<SheetMesh.Pour> Pours;
        public BodyMesh.WallLine Line;
        public List<DamBody.Chunk> Chunks;
        public List<BodyMesh.Lip> Lips;
        public SheetMesh.Arrays Drape;
        public BodyMesh.Drawn Drawn;
        public double Ms;
        public int Triangles;
    }

    // How a walk's arrays fared, kept as the numbers a line reports.
    internal struct Judged
    {
        public int Columns;
        public int Undrawn;
        public int OffTop;
        public int InAir;
        public int Deep;
        public int Points;
        public float WorstAir;
        public float Lowest;

        public string Said(float tail)
        {
            // The worst air is printed only when some column ended in the air, and the lowest only
            // when there were points.
            return System.FormattableString.Invariant($"{Columns} columns, {Undrawn} not drawn, {OffTop} not starting on the crest's downstream edge, {InAir} ending more than 0.5 m over the water, ground or stone under them{((InAir > 0) ? System.FormattableString.Invariant($" (the worst {WorstAir:0.00} m)") : "")}, ") + System.FormattableString.Invariant($"{Deep} of {Points} points more than 0.5 m under the water below at {tail:0.00}{((Points > 0) ? System.FormattableString.Invariant($" (the lowest {Lowest:0.00})") : "")}");
        }
    }

    /// <summary>
    /// Walls laid out as segment pairs in Upper, each a box 1 m deep on its Down side; segment
    /// GapOn leaves Gap0…Gap1 open unless closed is asked for.
    /// </summary>
    internal sealed class Series
    {
        public string Name;
        public System.ValueTuple<Vector2, Vector2>[] Upper;
        public int GapOn;
        public float Gap0;
        public float Gap1;
        public float UpperLevel;
        public float LowerLevel;
        public Vector2[] Probes;
        public bool[] ProbeBehind;
        public bool Leaky;
        public System.ValueTuple<Vector2, Vector2>[] Strays;

        public float LaidAt = float.NaN;

        public IEnumerable<System.ValueTuple<Vector2, Vector2, Vector2, float, float, float>> Boxes(bool closed)
        {
            // Lazily yields (start, along unit, down unit, from, to, level) per piece, rereading
            // the fields on each enumeration. A GapOn matching no index leaves every segment
            // whole, and a fixed 64 m piece from (−32, −50) along +x always comes last.
            int i = 0;
            while (i < Upper.Length)
            {
                (Vector2 a, Vector2 b) = Upper[i];
                Vector2 along = (b - a).normalized;
                // Along turned a quarter clockwise: along (1, 0) gives (0, −1), as in the fixed
                // last piece.
                Vector2 down = new Vector2(along.y, -along.x);
                float length = (b - a).magnitude;
                if (i == GapOn && !closed)
                {
                    yield return new System.ValueTuple<Vector2, Vector2, Vector2, float, float, float>(a, along, down, 0f, Gap0, ValleyLevel);
                    yield return new System.ValueTuple<Vector2, Vector2, Vector2, float, float, float>(a, along, down, Gap1, length, ValleyLevel);
                }
                else
                {
                    yield return new System.ValueTuple<Vector2, Vector2, Vector2, float, float, float>(a, along, down, 0f, length, ValleyLevel);
                }
                int num = i;
                i = num + 1;
            }
            yield return new System.ValueTuple<Vector2, Vector2, Vector2, float, float, float>(new Vector2(-32f, -50f), new Vector2(1f, 0f), new Vector2(0f, -1f), 0f, 64f, ValleyLevel);
        }

        // Whether (x,z) stands under the wall: inside any of its boxes.
        public bool InWall(float x, float z, bool closed)
        {
            Vector2 point = new Vector2(x, z);
            foreach (System.ValueTuple<Vector2, Vector2, Vector2, float, float, float> box in Boxes(closed))
            {
                float num = Vector2.Dot(point - box.Item1, box.Item2);
                float num2 = Vector2.Dot(point - box.Item1, box.Item3);
                // Every box is 1 m deep across, from its line to 1 m on its Down side, with ends
                // inclusive.
                if (num >= box.Item4 && num <= box.Item5 && num2 >= 0f && num2 <= 1f)
                {
                    return true;
                }
            }
            return false;
        }

        // The distance from (x,z) to the nearest of the open wall's boxes.
        public float ToStone(float x, float z)
        {
            Vector2 point = new Vector2(x, z);
            float result = float.MaxValue;
            foreach (System.ValueTuple<Vector2, Vector2, Vector2, float, float, float> box in Boxes(false))
            {
                float num = Vector2.Dot(point - box.Item1, box.Item2);
                float num2 = Vector2.Dot(point - box.Item1, box.Item3);
                // Overshoot past each range is 0 within it, and the two are combined as a
                // straight-line distance. For example, 2 m beyond a box's end and 1.5 m out across
                // (0.5 past its 1 m) gives √4.25 ≈ 2.06, and a point inside any box gives 0.
                float num3 = System.Math.Max(0f, System.Math.Max(box.Item4 - num, num - box.Item5));
                float num4 = System.Math.Max(0f, System.Math.Max(-num2, num2 - 1f));
                result = System.Math.Min(result, Mathf.Sqrt(num3 * num3 + num4 * num4));
            }
            // Never MaxValue, since the fixed last piece is always measured.
            return result;
        }

        // The valley's level inside the wall, its ground elsewhere.
        public float Top(float x, float z)
        {
            // Checks against the open wall, so ground shows through the gap.
            if (!InWall(x, z, false))
            {
                return SeriesGround(x, z);
            }
            return ValleyLevel;
        }
    }

    internal sealed class SeriesResult
    {
        public string Said;
        public bool Ok;
        public List<DamBody.Chunk> UpperChunks;
        public List<DamBody.Chunk> LowerChunks;
        public BodyMesh.WallLine UpperLine;
        public BodyMesh.WallLine LowerLine;
    }

    // One arrangement's judged numbers. `Whole` is every drawn cell covered, with no strays, drops, joints, unshared edges or points outside.
    internal sealed class Audit
    {
        public int Pieces;
        public int Points;
        public int Triangles;
        public int Blocks;
        public int Cells;
        public int Drawn;
        public int Covered;
        public int Strays;
        public int Down;
        public int Thin;
        public int Joints;
        public int Border;
        public int Unshared;
        public int Outside;
        public double Area;

        public bool Whole
        {
            get
            {
                // Thin and Border are counted but have no say in Whole.
                return Covered == Drawn && Strays == 0 && Down == 0 && Joints == 0 && Unshared == 0 && Outside == 0;
            }
        }
    }
}
}
