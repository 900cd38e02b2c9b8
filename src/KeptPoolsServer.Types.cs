/*
 * Holds the state that the kept-pools server code shares, and the types that model pools and the
 * ground under them. That state is a set of dictionaries, lists and sets keyed by number or by
 * WaterKey, plus a Seen bitset of marked half-metre tiles. Patch is a rectangle of half-metre
 * cells with one float layer per cell. Laid, Side, Joint, Doorway and DoorPiece describe pools
 * joined over sills and doorways. Each trip method builds a patch, digs it, judges or joins pools,
 * and checks the result against levels worked out by hand, returning a pass flag and a line of
 * text. Reset puts the shared state back to its start, and a Harmony postfix on ZNet.SaveWorld
 * calls Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class KeptPoolsServer
    {
        /// <summary>
        /// True when BepInEx's Chainloader lists a plugin under this id. It is read once, when the
        /// class is first initialised, so a plugin that registers later is not seen.
        /// </summary>
        private static readonly bool crest = Chainloader.PluginInfos.ContainsKey("com.norger.valheim.water");
        // A pool's dug ground, and the diff each hold laid on top.
        private static readonly Dictionary<long, (float[] first, int[] done)> dug = new Dictionary<long, (float[], int[])>();
        private static readonly List<(float x, float z, string note)> looked = new List<(float, float, string)>();
        private static readonly Dictionary<long, string> said = new Dictionary<long, string>();
        private static readonly Dictionary<long, (int key, string note)> laid = new Dictionary<long, (int, string)>();
        private static readonly HashSet<WaterKey> judged = new HashSet<WaterKey>();
        private static readonly HashSet<WaterKey> far = new HashSet<WaterKey>();
        /// <summary>
        /// Ids are handed out from 1 upward, and Reset sets this back to 1.
        /// </summary>
        private static int nextId = 1;
        private static readonly Dictionary<WaterKey, int> orphans = new Dictionary<WaterKey, int>();
        private static readonly List<string> others = new List<string>();
        private static readonly Seen seen = new Seen();
        /// <summary>
        /// Both start at -1000 rather than 0, and Reset does not touch them or failSaid.
        /// </summary>
        private static float failSaid = -1000f;
        private static float balanceSaid = -1000f;

        /// <summary>
        /// A grid of W by H cells, each 0.5 m square, from corner (X0, Z0). Cell index c is row * W
        /// + column, with rows running along z, and every per-cell array is indexed by that c.
        /// </summary>
        internal sealed class Patch
        {
            public float X0;
            public float Z0;
            public int W, H;
            public float[] Ground, Made, River, Outside, Tide;
            /// <summary>
            /// The water level each cell stands under (the open sea's where the sea reaches it), and
            /// what makes a cell unsafe to count as open water (0 for nothing); Hazard may be left
            /// out, and then no cell has one.
            /// </summary>
            public float[] Sea;
            public byte[] Hazard;

            /// <summary>
            /// The far edge, not a cell centre: X0 = 10 with W = 4 gives 12, which CellAt already
            /// treats as outside.
            /// </summary>
            public float MaxX { get => X0 + (W * 0.5f); }
            public float MaxZ { get => Z0 + (H * 0.5f); }

            public float X(int c)
            {
                // c % W is the column; adding 0.5 moves to the cell's centre before scaling to
                // metres. With W = 4 and c = 6 this is column 2, giving X0 + 1.25.
                return X0 + ((c % W + 0.5f) * 0.5f);
            }

            public float Z(int c)
            {
                // c / W is the row, scaled the same way; with W = 4 and c = 6 this is row 1,
                // giving Z0 + 0.75.
                return Z0 + ((c / W + 0.5f) * 0.5f);
            }

            public int CellAt(float x, float z)
            {
                // Flooring, not truncating, keeps points just before X0 or Z0 at negative q or r,
                // so they fall outside. X0 = 0 and x = 1.2 gives q = 2, and CellAt(X(c), Z(c))
                // gives back c.
                int q = (int)Math.Floor((x - X0) / 0.5f), r = (int)Math.Floor((z - Z0) / 0.5f);
                // Gives -1 for any point off the grid; callers must check for it before indexing a
                // layer.
                return q < 0 || r < 0 || q >= W || r >= H ? -1 : r * W + q;
            }

            // A rectangle of w by h half-metre cells from (x0, z0), every layer empty.
            internal static Patch Of(float x0, float z0, int w, int h)
            {
                // Hazard is not allocated here, so it stays null and no cell has a hazard.
                int n = w * h;
                return new Patch { X0 = x0, Z0 = z0, W = w, H = h, Ground = new float[n], Made = new float[n], River = new float[n], Outside = new float[n], Tide = new float[n], Sea = new float[n] };
            }
        }

        // Every floor tile marked, once.
        internal sealed class Seen
        {
            /// <summary>
            /// Counts the 16 by 16 squares holding at least one mark, not the marked tiles
            /// themselves.
            /// </summary>
            internal int Count { get => tiles.Count; }
            internal void Clear() { tiles.Clear(); }

            // Kept as sixteen-by-sixteen-tile squares, one bitset a square, not as one word per tile.
            private readonly Dictionary<long, ulong[]> tiles = new Dictionary<long, ulong[]>();

            /// <summary>
            /// Finds a point's tile by flooring x / 0.5 and z / 0.5, then its square by flooring
            /// again by 16. The bit is the local row times MinCells plus the local column, and the
            /// square's coordinates are packed into one key by CurrentField.Key. Flooring keeps
            /// negative coordinates right: x = -0.2 gives tile -1 in square -1 at local column 15.
            /// </summary>
            private static long Tile(float x, float z, out int bit)
            {
                long tx = (long)Math.Floor(x / 0.5f), tz = (long)Math.Floor(z / 0.5f);
                long sx = (long)Math.Floor(tx / 16.0), sz = (long)Math.Floor(tz / 16.0);
                bit = (int)(tz - (sz * 16)) * MinCells + (int)(tx - (sx * 16));
                return CurrentField.Key((int)sx, (int)sz);
            }

            internal void Mark(float x, float z)
            {
                int bit;
                ulong[] set;
                long key = Tile(x, z, out bit);
                // A square's four ulongs (256 bits) are made only when one of its tiles is first
                // marked.
                if (!tiles.TryGetValue(key, out set)) tiles[key] = set = new ulong[4];
                // bit >> 6 picks the ulong and bit & 63 the bit inside it; marking the same tile
                // twice leaves a single mark.
                set[bit >> 6] |= 1UL << (bit & 63);
            }

            internal bool At(float x, float z)
            {
                int bit;
                ulong[] set;
                // A square never marked gives false, and nothing is added to the dictionary.
                return tiles.TryGetValue(Tile(x, z, out bit), out set) && (set[bit >> 6] & (1UL << (bit & 63))) != 0;
            }
        }

        /// <summary>
        /// Per-cell layers worked out over patch G. The arrays start null (null! only silences the
        /// nullable check) and must be set before they are read, while Doors starts as an empty
        /// list.
        /// </summary>
        internal sealed class Laid
        {
            public Patch G;
            public float[] Reach = null!, M = null!;
            // For each cell with no water: the stored cell that claims it, and -1 where nothing, or two claimants at once, does.
            public int[] Origin = null!;
            // For a cell whose water comes over the patch's own first wall: the cell outside the patch where it does, else -1.
            public int[] CrestAt = null!;
            // For a cell over it: -1, or the own-cell the river or the sea flows through into it.
            public int[] Mouth = null!;
            // The own-cell a piece holds a surface over, else -1.
            public int[] Own = null!;
            // Where the piece itself holds the cell.
            public bool[] Natural = null!;
            // What a held cell does to what passes over it; 0 runs as it was.
            public sbyte[] Dam = null!;
            // One place in the cut, already half one height, half the other (a doorway), with the cells the water crosses at it.
            public List<Doorway> Doors = new List<Doorway>();
        }

        // Two pools joined over a sill: once with a channel dug between them, once with A brought up to the sill,
        // each time coming out one pool at the level worked out by hand.
        internal static bool SillLevelTrip(out string said)
        {
            // A's floor and B's bed, shared by both cases below. The second case uses this bed;
            // the first passes its own 33.5.
            float floorA = 32.958748f;
            float bed = 33.981537f;
            // First case: A at 33.96, B's bed at 33.5, and a channel dug to 33.8.
            bool deep = Over(33.96f, 33.5f, 33.8f, out float deepLevel, out float deepHand, out float deepTook, out KeptPools.Pool? deepPool);
            // Second case: A at 34.24, under the 34.25 sill that both pools must come over.
            bool up = Over(34.24f, bed, 34.25f, out float upLevel, out float upHand, out float upTook, out KeptPools.Pool? upPool);
            said = FormattableString.Invariant($"both over the sill: A as in (y), B 13 m² at 34.42 (its floor 33.50), a channel dug to 33.80: level over {deepTook:0.00} s, then one pool holding {deepPool?.V ?? float.NaN:0.000} m³ at {deepLevel:0.0000} ({deepHand:0.0000} by hand); ")
                + FormattableString.Invariant($"A at 34.24 and B as in (y): A comes up to the sill (34.25), then both come level over it over {upTook:0.00} s, one pool holding {upPool?.V ?? float.NaN:0.000} m³ at {upLevel:0.0000} ({upHand:0.0000} by hand)");
            return deep & up;

            // Passes only if the pair joins as a Course and ends as one pool, with the volume kept
            // and the level near the hand value. A's drawn level must also never stand above B's
            // at any sample.
            bool Over(float levelA, float bedB, float channel, out float level, out float hand, out float took, out KeptPools.Pool? one)
            {
                Joint? joint = SillCase(floorA, levelA, bedB, 34.42f, channel, float.NaN, out Patch patch);
                // Set to NaN before any early return, so a failed case prints NaN in the text and
                // not a stale value.
                level = hand = took = float.NaN;
                one = null;
                if (joint == null || joint.What != Passes.Course)
                {
                    return false;
                }

                float total = joint.Sides.Sum(s => s.V);
                // Volume plus area times floor for each part (80, 13 and 1.5 m², which make 94.5),
                // divided by the whole area. This is the flat level one pool would take over all
                // three.
                hand = (total + 80f * floorA + 13f * bedB + 1.5f * channel) / 94.5f;
                // The clock starts at t = 1, so the time taken is Ends less 1.
                took = (float)(joint.Ends - 1d);
                bool below = true;
                for (double t = 1d; t <= joint.Ends; t += 0.05)
                {
                    // A's curve may stand at most 0.0001 above B's at any sample, checked every
                    // 0.05 s up to Ends.
                    below &= Drawn(joint.Records[0], t) <= Drawn(joint.Records[1], t) + 0.0001f;
                }

                List<KeptPools.Pool>? after = After(patch, joint, out Joint _);
                one = after != null && after.Count == 1 ? after[0] : null;
                level = one?.Level ?? float.NaN;
                // The final level must also stand more than Together above the channel, so the two
                // pools really stand as one over it.
                return below && one != null && Within(one.V, total) && Math.Abs(one.Level - hand) < Level && one.Level > channel + Together;
            }
        }

        // B dug deeper as the channel goes through: nothing passes the sill, and each pool keeps its own record.
        internal static bool SillNoneTrip(out string said)
        {
            float floor = 32.958748f;
            float bed = 33.981537f;
            // B's floor is 0.30 m lower than the bed of the level trip.
            float dugTo = bed - 0.3f;
            Joint? joint = SillCase(floor, 33.96f, bed, 34.42f, 34.25f, dugTo, out Patch patch);
            // The case passes only when the joint says nothing passes; any other outcome is
            // reported by name.
            if (joint == null || joint.What != Passes.Nothing)
            {
                said = FormattableString.Invariant($"B dug 0.30 m deeper with the channel: something passes the sill ({(joint == null ? "no piece holds both" : joint.What.ToString())})");
                return false;
            }

            var at = SillLook(patch, joint.Sides.Select(s => s.P).ToList(), 1d, out var pieces, out var best, out List<int>[] _);
            KeptPools.Pool? poolA = Held(joint.Sides[0], out float cameA, out float wentA);
            KeptPools.Pool? poolB = Held(joint.Sides[1], out float cameB, out float wentB);
            float hand = dugTo + 0.4384615f;
            // Each side must be re-held as its own pool, with exactly two groups, volumes matching
            // within tolerance, and nothing come or gone.
            bool two = poolA != null && poolB != null && joint.Groups.Count == 2 && Within(poolA.V, joint.Sides[0].V) && Within(poolB.V, joint.Sides[1].V) && cameA == 0f && wentA == 0f && cameB == 0f && wentB == 0f;
            said = FormattableString.Invariant($"B's floor dug 0.30 m deeper as the channel goes through (its sill {joint.Links[0].Sill:0.00}): its {poolB?.V ?? float.NaN:0.00} m³ stand at {poolB?.Level ?? float.NaN:0.0000} on the ground now ({hand:0.0000} by hand), ")
                + FormattableString.Invariant($"A at {poolA?.Level ?? float.NaN:0.0000}: nothing passes the sill; two records, B holding {poolB?.V ?? float.NaN:0.000} m³ and A {poolA?.V ?? float.NaN:0.000} m³, each its own ({two})");
            return two && Math.Abs(poolB!.Level - hand) < Level && Math.Abs(poolA!.Level - 33.96f) < Level && poolB.Level < joint.Links[0].Sill && poolA.Level < joint.Links[0].Sill;

            KeptPools.Pool? Held(Side side, out float came, out float went)
            {
                // Holds each side at t = 1 with the first piece SillLook chose. A lost pool gives
                // null, and a null from Hold with nothing lost means the side's own pool stands.
                KeptPools.Pool? held = Hold(side.P, at, pieces[best[0]], side.Seeds, side.Self, 1d, 30f, 0f, out bool lost, out came, out went, out string _, side);
                if (lost)
                {
                    return null;
                }

                return held ?? side.P;
            }
        }

        // Three pools in a row joined by two channels: the water runs down from the first, and the last two end as one pool.
        internal static bool ThreeTrip(out string said)
        {
            Patch patch = Walled(TestSide, 28);
            // Three basins over rows 4 to 23 with floors at 30, at columns 4 to 19, 22 to Orphaned
            // and 32 to 39. Their levels are 31.9, 31.2 and 30.5, with ids 1 to 3.
            KeptPools.Pool first = Basined(patch, c => InRows(c) && c % TestSide >= 4 && c % TestSide < 20, 30f, 31.9f, 1);
            KeptPools.Pool second = Basined(patch, c => InRows(c) && c % TestSide >= 22 && c % TestSide < Orphaned, 30f, 31.2f, 2);
            KeptPools.Pool third = Basined(patch, c => InRows(c) && c % TestSide >= 32 && c % TestSide < 40, 30f, 30.5f, 3);
            first = Judged(patch, first, null, 0d, 30f, out string _, out float _, out float _);
            second = Judged(patch, second, null, 0d, 30f, out string _, out float _, out float _);
            third = Judged(patch, third, null, 0d, 30f, out string _, out float _, out float _);
            // First channel: columns 20 and 21, rows 12 to 14, dug to 31.4, which is where P1 is
            // later expected to stop.
            Dig(patch, c => c % TestSide >= 20 && c % TestSide < 22 && c / TestSide >= 12 && c / TestSide < 15, 31.4f);
            // Second channel: columns Orphaned to 31, rows 13 and 14, dug to 31.
            Dig(patch, c => c % TestSide >= Orphaned && c % TestSide < 32 && c / TestSide >= 13 && c / TestSide < 15, 31f);
            Joint? joint = Joined(patch, new List<KeptPools.Pool> { first, second, third }, 1d, out Laid _, out List<int> _);
            if (joint == null || joint.What != Passes.Course || joint.Links.Length != 2 || joint.Records.Any(r => r == null))
            {
                string why = joint == null ? "no piece holds them all" : joint.What + FormattableString.Invariant($", {joint.Links.Length} sills");
                said = FormattableString.Invariant($"three pools joined by two channels: no course for all three ({why})");
                return false;
            }

            KeptPools.Pool one = joint.Records[0], two = joint.Records[1], three = joint.Records[2];
            KeptPools.Pool[] parsed = joint.Records.Select(r => KeptPools.Parse(r.Key, r.Id, KeptPools.Payload(r))).ToArray();
            float total = joint.Sides.Sum(s => s.V);
            float worst = 0f, lowest = float.PositiveInfinity, lastOne = float.PositiveInfinity, lastThree = float.NegativeInfinity;
            bool ordered = true, steady = true;
            bool same = parsed.All(p => p != null && p.Exchanges);
            List<string> marks = new List<string>();
            // Samples every 0.05 s until half a second past Ends, so the settled levels are
            // checked as well.
            for (double t = 1d; t <= joint.Ends + 0.5; t += 0.05)
            {
                float h1 = Drawn(one, t), h2 = Drawn(two, t), h3 = Drawn(three, t);
                lowest = Math.Min(lowest, h1);
                // Downstream may never stand above upstream, with 0.0001 of slack.
                ordered &= h3 <= h2 + 0.0001f && h2 <= h1 + 0.0001f;
                // P1 may only fall and P3 may only rise, with 1e-5 of slack between samples.
                steady &= h1 <= lastOne + 1e-05f && h3 >= lastThree - 1e-05f;
                lastOne = h1;
                lastThree = h3;
                // The largest gap seen between the three records' summed volume and the total at
                // start.
                worst = Math.Max(worst, Math.Abs(joint.Records.Sum(r => KeptPools.CourseAt(r, t)) - total));
                // The single & keeps the loop running only while records stay equal. Each record
                // read back through Payload and Parse must draw the very same float bits.
                for (int k = 0; k < 3 & same; k++)
                {
                    same = Bits(Drawn(parsed[k], t)) == Bits(Drawn(joint.Records[k], t));
                }

                foreach (double at in new double[] { 1.25, 1.5, 2d, 3d })
                {
                    // 0.025 is half the 0.05 step, so each mark takes the sample nearest it.
                    if (Math.Abs(t - at) < 0.025)
                    {
                        marks.Add(FormattableString.Invariant($"{at - 1d:0.00} s: {h1:0.000}, {h2:0.000}, {h3:0.000}"));
                    }
                }
            }

            List<KeptPools.Pool>? after = After(patch, joint, out Joint then);
            KeptPools.Pool? held = after?.FirstOrDefault(p => p.Id == 1);
            KeptPools.Pool? rest = after?.FirstOrDefault(p => p.Id != 1);
            float byHand = 31.345678f;
            // P1 must stop within 2 mm above the first channel's 31.4 floor. P2 and P3 must end as
            // one record with id 2 near the hand value, with the volume kept and two groups left.
            bool kept = after != null && after.Count == 2 && held != null && rest != null && Within(after.Sum(p => p.V), total) && held.Level >= 31.4f && held.Level < 31.402f && Math.Abs(rest.Level - byHand) < 0.002f && rest.Id == 2 && then.Groups.Count == 2;
            float inAll = after != null ? after.Sum(p => p.V) : float.NaN;
            said = FormattableString.Invariant($"three pools, P1 {joint.Sides[0].V:0.0} m³ at {Drawn(one, 1d):0.000}, P2 {joint.Sides[1].V:0.0} at {Drawn(two, 1d):0.000}, P3 {joint.Sides[2].V:0.0} at {Drawn(three, 1d):0.000}, joined by two channels (sills {joint.Links[0].Sill:0.00}, {joint.Links[0].Width:0.0} m and {joint.Links[1].Sill:0.00}, {joint.Links[1].Width:0.0} m): ")
                + FormattableString.Invariant($"water over the sills for {joint.Ends - 1d:0.00} s ({string.Join("; ", marks)}), P1 never under its sill (lowest {lowest:0.0000}) and only falling, P3 only rising ({steady}), never higher than the pool feeding it ({ordered}), ")
                + FormattableString.Invariant($"{total:0.000} m³ all the way (worst {worst * 1000f:0.0} L off); each game's record the same bits ({same}); then P1 held at {held?.Level ?? float.NaN:0.0000} ({held?.V ?? float.NaN:0.000} m³), ")
                + FormattableString.Invariant($"P2 and P3 one pool (kept pool {rest?.Id ?? 0}) at {rest?.Level ?? float.NaN:0.0000} ({byHand:0.0000} by hand) holding {rest?.V ?? float.NaN:0.000} m³: {after?.Count ?? 0} records, {inAll:0.000} m³ in all");
            // The first link's width must equal HoldReach and the second's 1 m, within 0.0001.
            return kept & ordered & steady & same && lowest >= 31.3999f && worst <= 0.002f && Math.Abs(joint.Links[0].Width - HoldReach) < 0.0001f && Math.Abs(joint.Links[1].Width - 1f) < 0.0001f;

            // Rows 4 to 23, which all three basins share.
            static bool InRows(int c) => c / TestSide >= 4 && c / TestSide < 24;
        }

        // A sloping basin held under its notched rim; the notch dug below its water, then its lowest columns dug deeper.
        internal static bool RimDugTrip(out string said)
        {
            Patch patch = TestBasin(30f, 31.5f, 2);
            for (int cell = 0; cell < patch.W * patch.H; cell++)
            {
                if (InBasin(cell))
                {
                    // The floor falls 0.1 per column from 31.9 at column 10: column 20 stands at
                    // 30.9.
                    patch.Ground[cell] = 31.9f - 0.1f * (cell % TestSide - 10);
                }
            }

            // Only basin cells below 31.25 start wet; drier cells higher up the slope are not in
            // the pool's shape.
            List<int> wet = Enumerable.Range(0, patch.W * patch.H).Where(c => InBasin(c) && patch.Ground[c] < 31.25f).ToList();
            KeptPools.Pool pool = new KeptPools.Pool
            {
                State = KeptPools.Phase.Held,
                Level = 31.25f,
                Rim = 31.5f,
                Key = WaterKey.Of("KP", new long[] { 1L, 2L, 50L }),
                Id = 50
            };
            Shape(pool, patch, wet, null);
            // Judged at t = 0 first, so the pool is held before its rim is dug.
            KeptPools.Pool held = Judged(patch, pool, null, 0d, 30f, out string _, out float _, out float _);
            for (int cell = 0; cell < patch.W * patch.H; cell++)
            {
                // The notch, columns Orphaned to 33 in rows 21 and 22, is dug to 30.62, below the
                // 31.25 water.
                if (cell % TestSide >= Orphaned && cell % TestSide < 34 && cell / TestSide >= 21 && cell / TestSide < 23)
                {
                    patch.Ground[cell] = 30.62f;
                }
            }

            // Judged again at t = 1: with the notch under its water the pool is expected to spill,
            // not stay held.
            KeptPools.Pool? spilled = Judged(patch, held, null, 1d, 30f, out string why, out float came, out float went);
            List<int> under = Enumerable.Range(0, patch.W * patch.H).Where(c => InBasin(c) && patch.Ground[c] < 31.25f).ToList();
            Known(patch, new List<KeptPools.Pool> { held }, 1d, out bool[] _, out float[] known, out float[] _, out int[] owners, out List<int>[] _);
            Analyse(patch, known, owners, null, out bool[] _, out float[] m, out int[] _, out float[] _, out int[] _, out int[] _);
            // Levels the volume on a fresh table over the cells below 31.25, from 30.62 to 31.25.
            // This is the result that the Lost check against the ground must catch.
            float table = Basin(patch, under, 30.62f, 31.25f, m, owners, 0, null, out float[] _, out uint _, null, 0u, null).LevelOf(held.V);
            float room = Room(patch, under, held.Level);
            bool caught = Lost(held.V, room, held.Level, table);
            float hand = 30.62f + (held.V - 11.199999f) / 35f;
            float highest = float.NegativeInfinity;
            float last = float.NaN;
            // Only a flowing pool is run on the clock, at speed 48, sampled every 0.25 s for 30 s.
            if (spilled != null && spilled.Flows)
            {
                spilled.Speed = 48f;
                KeptPools.Rig(spilled);
                for (double t = 1d; t <= 31d; t += 0.25)
                {
                    // Highest must never pass the held level, and the last sample must stand below
                    // it.
                    float h = spilled.Curve.LevelOf(KeptPools.StoredOnGrid(spilled, t));
                    highest = Math.Max(highest, h);
                    last = h;
                }
            }

            for (int cell = 0; cell < patch.W * patch.H; cell++)
            {
                if (InBasin(cell) && cell % TestSide >= 24)
                {
                    // Columns from 24 on are lowered 0.5 m, and the pool is judged a third time
                    // expecting the same volume at a lower level.
                    patch.Ground[cell] -= 0.5f;
                }
            }

            KeptPools.Pool? deeper = Judged(patch, held, null, 1d, 30f, out string _, out float deepCame, out float deepWent);
            bool ok = (held.Stores && Within(held.V, 42.25f) && Math.Abs(held.Level - 31.25f) < 0.0001f && spilled != null && spilled.Flows && spilled.V == held.V && came == 0f && went == 0f && spilled.Level <= held.Level + 0.0001f && Math.Abs(spilled.Ways[0].E.Sill - 30.62f) < 0.0001f && Math.Abs(spilled.Ways[0].E.Width - 1f) < 0.0001f && highest <= held.Level + 0.0001f && last < held.Level)
                & caught && Math.Abs(table - hand) < Level && deeper != null && deeper.V == held.V && deeper.Level < spilled!.Level && deepCame == 0f && deepWent == 0f;
            said = FormattableString.Invariant($"a basin falling from 31.90 to 30.00 held at {held.Level:0.0000} ({held.V:0.00} m³), its rim a notch at 31.50; the notch dug to 30.62, under its water: its {spilled?.V ?? float.NaN:0.00} m³ stand at {spilled?.Level ?? float.NaN:0.0000} ")
                + FormattableString.Invariant($"(where they stood), over its rim, spilling ({(spilled != null && spilled.Flows)}; {why}); on the clock never over {highest:0.0000}, {last:0.0000} after 30 s; x49a's table stood them at {table:0.0000} ({hand:0.0000} by hand), which the check against the ground catches ({caught}: they fit under {held.Level:0.00} over its cells, {room:0.00} m³ of room); ")
                + FormattableString.Invariant($"its lowest columns dug 0.5 m deeper too: {deeper?.V ?? float.NaN:0.00} m³ at {deeper?.Level ?? float.NaN:0.0000}, lower");
            return ok;
        }

        /// <summary>
        /// Clears the shared collections and flags. crest, failSaid, balanceSaid, doorShapes and
        /// found are left as they are.
        /// </summary>
        internal static void Reset()
        {
            dug.Clear();
            looked.Clear();
            said.Clear();
            laid.Clear();
            judged.Clear();
            far.Clear();
            orphans.Clear();
            others.Clear();
            seen.Clear();
            lastZones = null;
            before = null;
            blocked = false;
            ran = false;
            saidSeen = false;
            saidBig = false;
            saidFull = false;
            dirty = false;
            nextId = 1;
            loaded = false;
            loadedFor = null;
            waiting = null;
        }

        /// <summary>
        /// The value is nullable, so a key may be stored with no bounds at all.
        /// </summary>
        private static readonly Dictionary<int, (UnityEngine.Vector3 Min, UnityEngine.Vector3 Max)?> doorShapes = new Dictionary<int, (UnityEngine.Vector3 Min, UnityEngine.Vector3 Max)?>();
        // What one of the buildings two pools' cells stand over has to know, so a doorway can be this one rule and not something
        // laid by hand: where it stands, and along and across its wall.
        internal sealed class DoorPiece
        {
            public long Owner;
            public uint Piece;
            /// <summary>
            /// AX = 1 and AZ = 0 by default point the wall along x.
            /// </summary>
            public float X, Z, AX = 1, AZ, Long, Short, Foot, Top, Width, Opening;
        }

        internal sealed class Doorway
        {
            public DoorPiece Door;
            public List<int> Cells;
            public float Sill;
        }

        internal sealed class Side
        {
            public KeptPools.Pool P;
            public int Self;
            public List<int> Seeds;
            public float[] E;
            public StorageCurve Curve;
            public uint Hash;
            public float V;
            public float Came;
            public float Went;
            /// <summary>
            /// +infinity and -1 stand for no rim found yet, and NaN for no level before.
            /// </summary>
            public float Rim = float.PositiveInfinity;
            public int RimCell = -1;
            public float Before = float.NaN;
        }

        internal sealed class Joint
        {
            public Passes What;
            public List<Side> Sides;
            public Link[] Links;
            public float Rim;
            public float Cut;
            public int[] Label;
            public float[] M;
            public List<List<int>> Groups;
            public KeptPools.Pool[] Ones;
            public KeptPools.Pool[] Records;
            /// <summary>
            /// On the same clock as the trips' t, which starts at 1, so the time water passes is
            /// Ends less 1.
            /// </summary>
            public double Ends;
        }

        private static readonly List<ZDO> found = new List<ZDO>();

        /// <summary>
        /// Harmony runs the postfix after ZNet.SaveWorld returns, so pools are saved each time the
        /// world is.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        internal static class Saved
        {
            private static void Postfix()
            {
                KeptPoolsServer.Save();
            }
        }
    }
}
