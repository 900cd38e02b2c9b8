/*
 * Keeps the client's copy of kept pools: bodies of water cut off from a river that stand at a
 * level of their own. It turns each pool's record into the height the game draws there. The
 * server's block arrives through the Provider's Read, is parsed from packed payloads, and passes
 * through Changed. Changed carries over any simulation already run, drops spent pools and
 * publishes the live array that Tick, Up and Down read each frame. A moving pool follows one of
 * three models: a closed refill curve from Moved, a volume course shared with other pools, or a
 * storage curve stepped on a quarter-second clock and cached on the pool. Dirty marks the 64 m
 * zones whose surface must be rebuilt, and SelfTest checks these rules against hand-stepped and
 * closed forms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// Static state shared by the frame lookups, the record reader and the tests. records holds the
    /// pools last parsed from a block. live holds the subset not yet spent. Changed rebuilds live
    /// and apart from records whenever records change, so the two must not be edited apart from
    /// that path.
    /// </summary>
    internal static class KeptPools
    {
        /// <summary>
        /// Command reads this setting to say whether the server keeps pools at all.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Binds the setting and registers the one Provider instance with WaterNet. This is what
        /// lets WaterNet reach Tick, Up, Down's lowering, FlowChanges and the block Read and Write
        /// on this class.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Pools", "Enabled", true,
                "Water you cut off from the river with ground alone keeps its own level instead of " +
                "following the river: dig a basin, let the water in through a channel (from a dam's pool " +
                "too), fill the channel in again, and the basin keeps the water it had, through floods " +
                "and after the dam is gone. Only water the server saw joined and then cut off is kept: " +
                "a pond it never saw joined stays as it is. A bay closed with raised ground is kept only " +
                "if it lies within about 8 m of the ground raised. It keeps its water, not its level: " +
                "dig it deeper or wider and the same water stands lower, throw earth in and it rises " +
                "and spills over its rim. Water coming over its rim fills it; a gap dug in its rim lets " +
                "it fill or drain to the water outside, at the storage clock's pace (an in-game hour's " +
                "filling in an in-game hour), and what it lets into a river runs down that river " +
                "as a dam's release does; a door standing in its rim is a gate. A cut that needs built " +
                "pieces to close is a cofferdam ([Cofferdams]) as before. The server decides, every " +
                "player's game follows it, and the server keeps its pools in " +
                "BepInEx/config/Dalvavo-water/<world>.txt, written when the world saves. " +
                "New in 0.1.3: on by default.");
            // The same Provider object is registered twice, once for each interface it implements,
            // so both roles share this class's static state.
            WaterNet.Register((IWaterProvider)provider);
            WaterNet.Register((IWaterRecords)provider);
        }

        /// <summary>
        /// Down, Still and Describe test this flag. It stays false while a plugin with the id
        /// checked in crest is loaded, so the records are kept but nothing of them is drawn.
        /// </summary>
        internal static bool Any { get { return live.Length != 0 && !crest; } }
        internal static int Count { get { return live.Length; } }
        internal static Pool[] Live { get { return live; } }
        /// <summary>
        /// Returns the list itself, not a copy, so a caller that changes it changes what Write
        /// sends and what the next Changed publishes.
        /// </summary>
        internal static List<Pool> Records { get { return records; } }

        /// <summary>
        /// Order matters: Unchanged compares the entries of a new block with these position by
        /// position, and the first record per key wins in ByKey.
        /// </summary>
        private static readonly List<Pool> records = new List<Pool>();
        /// <summary>
        /// The array is replaced whole by Changed and Reset rather than resized, so a loop already
        /// going over it keeps a fixed set of pools.
        /// </summary>
        private static Pool[] live = new Pool[0];
        /// <summary>
        /// Shared empty array used as the default Ways, so a pool without ways never has null Ways.
        /// </summary>
        internal static readonly Way[] NoWays = new Way[0];
        /// <summary>
        /// Enclosures of pools whose water stands apart from the water outside: held, merging, or
        /// moving and not yet level. Snap hands these to Cofferdams to snap surface points onto.
        /// </summary>
        private static Cofferdams.Enclosure[] apart = new Cofferdams.Enclosure[0];
        /// <summary>
        /// Zone keys built by CurrentField.Key whose drawn surface must be rebuilt. Dirty adds to
        /// this set, and BentAll clears it once WaterNet has rebuilt them.
        /// </summary>
        private static readonly HashSet<long> bend = new HashSet<long>();
        private static readonly Provider provider = new Provider();
        /// <summary>
        /// True when a plugin with this id is loaded. Any then stays false, so no kept pool is
        /// drawn, and Command says so.
        /// </summary>
        private static readonly bool crest = Chainloader.PluginInfos.ContainsKey("com.norger.valheim.water");
        /// <summary>
        /// Cached delegates, so the per-point lookups and CarryAt do not build a new delegate on
        /// every call.
        /// </summary>
        private static readonly Func<float, float, float> upAt = WaterNet.Up;
        private static readonly Func<Vector3, float> naturalAt = WaterNet.Natural;
        /// <summary>
        /// The fraction of each pool's lift that is drawn. It is RiverLevels.BuiltShown, unless
        /// SelfTest pins shownFor at 1 so the checks see full lifts.
        /// </summary>
        private static float Shown { get { return float.IsNaN(shownFor) ? RiverLevels.BuiltShown : shownFor; } }
        internal static bool ShownWhole { get { return Shown >= 1f; } }
        /// <summary>
        /// NaN means not pinned. SelfTest sets this and puts it back in a finally block.
        /// </summary>
        private static float shownFor = float.NaN;
        /// <summary>
        /// True while any pool was still moving at the last Tick. Provider.Moving reports it.
        /// </summary>
        private static bool moving;
        /// <summary>
        /// Set only while CarryAt samples the water at a pool's mouth. UpOver then returns 0, so
        /// kept pools add nothing to that sample. The ThreadStatic attribute keeps the guard per
        /// thread, so a lookup on another thread is not silenced.
        /// </summary>
        [ThreadStatic] private static bool carrying;
        /// <summary>
        /// Set once this game has read a block from the server. Command uses it to tell "no word
        /// yet" from "no pools".
        /// </summary>
        internal static bool ServerShares { get; private set; }
        /// <summary>
        /// When non-null, Read puts the pools it parsed here and leaves records alone. RoundTrip
        /// uses this to read a block without replacing the game's own records.
        /// </summary>
        internal static List<Pool> Probe;
        /// <summary>
        /// Half-size in metres of the box around a pool's cells within which the player must stand
        /// for Naturals to refresh its lattice.
        /// </summary>
        private const float Near = 256f;
        /// <summary>
        /// Metres per cell of a pool's grid. Cell divides by it.
        /// </summary>
        internal const float CellSize = 0.5f;
        /// <summary>
        /// A level difference under this many metres counts as level. Stepped also stops at this
        /// depth when timing a fill.
        /// </summary>
        internal const float Full = 0.05f;
        /// <summary>
        /// A player whose position lies within this many metres of a pool's middle also gets that
        /// pool's news in the console.
        /// </summary>
        internal const float Told = 150f;
        /// <summary>
        /// Read parses at most this many entries.
        /// </summary>
        internal const int MaxPools = 64;
        /// <summary>
        /// The most clock steps one Stored call advances. At 0.25 s a step that is 1200 s of pool
        /// time, and the rest is caught up on later calls.
        /// </summary>
        private const long MostSteps = 4800L;
        /// <summary>
        /// The flow history is sampled every 8 steps, that is every 2 s of pool time.
        /// </summary>
        private const long SampleSteps = 8L;
        /// <summary>
        /// Bounds on the storage curve's rows, a pool's ways and a course's length. Parse rejects
        /// any record beyond them.
        /// </summary>
        private const int MostRows = 400;
        private const int MostWays = 16;
        internal const int MostCourse = 512;

        /// <summary>
        /// Held keeps its own level, Joined is the water outside's, Moving fills or drains toward
        /// it. The other names are the same states as some callers speak of them: a held pool is
        /// still (resting, or pending once cut off), and a moving one leaves (or is being placed).
        /// </summary>
        internal enum Phase : byte
        {
            Held, Joined, Moving,
            /// <summary>
            /// The aliases share their values, so comparing with Still or Pending is the same test
            /// as comparing with Held.
            /// </summary>
            Still = Held, Resting = Held, Pending = Held,
            Leaves = Moving, Placing = Moving,
        }

        /// <summary>
        /// One way water can leave a pool. It holds the element (gap, door or bare rim) with its
        /// sill and width, and the level on its far side in Tail. It also holds where the water
        /// goes: the Into code with its point, and ToX, ToZ near which a river point is looked for.
        /// Owner and Piece identify a door between records, and Gate holds its opening schedule.
        /// </summary>
        internal struct Way
        {
            public Element E;
            public float Tail;
            public float ToX, ToZ;
            public byte Into;
            public float InX, InZ;
            public long Owner;
            public uint Piece;
            public Control Gate;
            public float[] Flow;          // total discharge at each curve row, per unit opening
        }

        /// <summary>
        /// OutNow with river set counts only IntoRiver ways. Ways calls IntoStorage water lost to a
        /// dam's pool and any other code lost to the ground.
        /// </summary>
        internal const byte IntoNothing = 0, IntoRiver = 1, IntoStorage = 3, IntoCanal = 4;

        /// <summary>
        /// One kept pool. The fields from Key through Course come from the server's record; Payload
        /// writes them except Key and Id, which travel in the entry. The fields from Carry on are
        /// local caches rebuilt on this game and never written.
        /// </summary>
        internal sealed class Pool
        {
            public WaterKey Key;
            public int Id;
            public Cofferdams.Enclosure Cells;
            public bool[] Path;
            public bool[] Brim;
            public float Bed, BedX, BedZ, Area;
            public float Rim, RimX, RimZ;
            public float MouthX, MouthZ;
            public Phase State;
            public float Level;
            public double At;
            public bool Capped;
            public bool Dammed;
            public bool Over;
            public float From, Usual, Gap, Sill, GapX, GapZ, InX, InZ;
            /// <summary>
            /// The number of model seconds per elapsed clock second, used by Moved and by the
            /// storage stepping; both treat anything under 1 as 1.
            /// </summary>
            public float Speed = 48f;
            public float Through;
            /// <summary>
            /// A Moving pool with a Target is Merging; NaN means no merge.
            /// </summary>
            public float Target = float.NaN;
            public float Share;
            /// <summary>
            /// The level of the water outside. LevelNow returns it for a joined pool.
            /// </summary>
            public float LastW = float.NaN;
            public float Peak = float.NaN;
            public Way[] Ways = NoWays;
            public float[] Ago = new float[0];
            public float[] Was = new float[0];
            public StorageCurve Curve;
            public uint Ground;
            public float V;
            public double T;
            public float[] Course;
            public float Every;
            public uint Across;
            /// <summary>
            /// Volatile because Tick writes these while the surface lookups read them; each read
            /// then sees the latest whole value written.
            /// </summary>
            public volatile float Carry;
            public volatile float Now;
            public volatile float[] Nodes;     // natural level on a 2 m lattice over the cells and their frame
            public float NX0, NZ0;
            public int NW, NH;
            /// <summary>
            /// The Carry and Now values that last marked the pool dirty. NaN forces the next Tick
            /// to mark it.
            /// </summary>
            public float DrawnCarry = float.NaN, DrawnNow = float.NaN;
            /// <summary>
            /// These start values make the first Naturals call refresh: the stamp never matches,
            /// and the time is long past.
            /// </summary>
            public int NaturalStamp = int.MinValue;
            public float NaturalAt = -1000f;
            /// <summary>
            /// The raw payload this record was parsed from. Unchanged and Changed compare it byte
            /// for byte with later blocks.
            /// </summary>
            public byte[] Sent;
            /// <summary>
            /// Step cache for a flowing pool. Done is the last whole step computed, and -1 means
            /// Begin has not run. VDone is the volume at step Done, VNext the volume one step
            /// later.
            /// </summary>
            public long Done = -1;
            public float VDone, VNext;
            public Control[] Controls = new Control[0];
            public float[][] Tables = new float[0][];
            public FlowHistory History = new FlowHistory();
            /// <summary>
            /// A flowing pool's level at the last Tick, which Lift draws. It is NaN until the first
            /// Tick or Changed sets it.
            /// </summary>
            public volatile float Here = float.NaN;
            /// <summary>
            /// The river point that receives this pool's outflow, or -1 when there is none.
            /// PointFor is the CurrentField token the point was found for. PX, PZ and PDX, PDZ are
            /// the point and the unit direction down its front.
            /// </summary>
            public int Point = -1;
            public object PointFor;
            public float PX, PZ, PDX, PDZ;

            public float MidX { get { return Cells.MidX; } }
            public float MidZ { get { return Cells.MidZ; } }
            public bool Merging { get { return State == Phase.Moving && !float.IsNaN(Target); } }
            public bool Exchanges { get { return Merging && Course != null && Curve != null; } }
            public bool Stores { get { return Curve != null && (State == Phase.Held || (State == Phase.Moving && !Merging)); } }
            /// <summary>
            /// A Moving pool without a Target is either Flows, when it has a storage curve, or the
            /// refill model of Moved, with From's sign saying fill or drain. Exchanges is the
            /// Merging case that also has a course and a curve.
            /// </summary>
            public bool Flows { get { return Curve != null && State == Phase.Moving && !Merging; } }
            /// <summary>A pool with a level of its own, over the water outside; a joined pool's is the river's.</summary>
            public bool Lifted { get { return State != Phase.Joined; } }

            /// <summary>
            /// Makes a shallow clone that gets its own Ways array and fresh simulation state: Done
            /// -1, a new History and no river point. The copy therefore starts stepping again
            /// instead of sharing the original's cache. Curve, Course, Nodes and the other arrays
            /// are still shared with the original.
            /// </summary>
            internal Pool Copy()
            {
                Pool q = (Pool)MemberwiseClone();
                q.Ways = (Way[])Ways.Clone();
                q.Done = -1; q.History = new FlowHistory(); q.Here = float.NaN; q.Point = -1; q.PointFor = null;
                return q;
            }
        }

        // Server side

        internal static float Moved(Pool p, double time, out bool done, out float left)
        {
            // An exchanging pool follows its volume course. The offset is the course's level now
            // minus Target, and left is the real time to the course's end, never negative.
            if (p.Exchanges)
            {
                double end = CourseEnd(p);
                done = time >= end;
                left = (float)Math.Max(0.0, end - time);
                return done ? 0f : p.Curve.LevelOf(CourseAt(p, time)) - p.Target;
            }
            // A flowing pool has no end time, so left is NaN. It is done once its level is within
            // Full of the first joining way's tail. With no joining way it is measured from the
            // higher of the first way's sill and tail, and is 0 when the pool has no ways.
            if (p.Flows)
            {
                float now = p.Curve.LevelOf(Stored(p, time));
                int w = Joins(p);
                left = float.NaN;
                done = w >= 0 && Math.Abs(now - p.Ways[w].Tail) <= Full;
                return done ? 0f : (w < 0 ? (p.Ways.Length == 0 ? 0f : now - Math.Max(p.Ways[0].E.Sill, p.Ways[0].Tail)) : now - p.Ways[w].Tail);
            }
            // Otherwise the closed refill model. The rate scales with gap width over Through, with
            // the gap floored at 0.1 and Through at 1. For example, a 2 m gap and a Through of 100
            // give 1.6 × 2 / 100 = 0.032, the k SelfTest (c) checks with.
            float c = 1.6f * Math.Max(p.Gap, 0.1f) / Math.Max(p.Through, 1f);
            float from, to;
            // from is the starting difference and to is the most head the flow can use, the roles
            // d0 and g have in Stepped. When merging leaves the level under the sill, the head is
            // capped at Usual minus Sill, but never under 0.1.
            if (p.Merging)
            {
                from = p.From;
                to = p.Usual - from < p.Sill ? Math.Max(0.1f, p.Usual - p.Sill) : from;
            }
            else if (p.From < 0f)
            {
                from = Math.Min(-p.From, Math.Max(0f, p.Usual - p.Bed));
                to = Math.Max(0.1f, p.Usual - p.Sill);
            }
            else
            {
                // Draining or overtopping: the head is never capped below the starting difference.
                from = to = p.From;
            }
            // Model time is the elapsed time times Speed. Refill gives back the model seconds
            // left, so dividing by Speed turns them into real seconds.
            float speed = Math.Max(p.Speed, 1f);
            float d = Cofferdams.Refill(from, to, c, Math.Max(0.0, time - p.At) * speed, out left);
            left /= speed;
            done = left <= 0f;
            // A filling pool gets a negative offset, since it stands d under the water outside;
            // LevelNow adds this offset to Usual.
            return done ? 0f : (p.Merging || p.From >= 0f ? d : -d);
        }

        /// <summary>
        /// Linear interpolation over a course sampled every Every seconds from T. Before T it gives
        /// the first value, and at or after the end it gives the last. For example, Every 2, T 10
        /// and time 13 give i = 1.5, halfway between Course[1] and Course[2].
        /// </summary>
        internal static float CourseAt(Pool p, double time)
        {
            float[] c = p.Course;
            double i = Math.Max(0.0, (time - p.T) / p.Every);
            if (i >= c.Length - 1) return c[c.Length - 1];
            int k = (int)i;
            return c[k] + (float)(i - k) * (c[k + 1] - c[k]);
        }

        /// <summary>
        /// The end is T plus (length − 1) × Every. It is computed in double so a large T keeps its
        /// fraction.
        /// </summary>
        internal static double CourseEnd(Pool p) { return p.T + (p.Course.Length - 1) * (double)p.Every; }

        /// <summary>
        /// The volume now: the course for an exchanging pool, the stepped volume on the last whole
        /// step for a flowing pool, and the record's V otherwise.
        /// </summary>
        internal static float WaterAt(Pool p, double time)
        {
            if (!p.Flows) return p.Exchanges ? CourseAt(p, time) : p.V;
            return StoredOnGrid(p, time);
        }

        /// <summary>
        /// A moving pool that is not merging (so not exchanging), not overtopping and not dammed is
        /// spent once Moved reports done. For the refill model that is when its time runs out. For
        /// a flowing pool it is when it stands within Full of a joining way's tail. Changed, Prune
        /// and Tick drop spent pools.
        /// </summary>
        internal static bool Spent(Pool p, double time)
        {
            if (p.State != Phase.Moving || p.Merging || p.Over || p.Dammed)
                return false;
            bool done;
            float amount;
            Moved(p, time, out done, out amount);
            return done;
        }

        /// <summary>
        /// Returns the first non-door way whose far side stands over its sill, where the water
        /// outside reaches across the element. It returns -1 when there is none; doors never count.
        /// </summary>
        internal static int Joins(Pool p)
        {
            for (int i = 0; i < p.Ways.Length; i++)
                if (p.Ways[i].E.Kind != ElementKind.Door && p.Ways[i].Tail > p.Ways[i].E.Sill)
                    return i;
            return -1;
        }

        /// <summary>
        /// Every non-door table is summed row by row into the curve's Out. Each door keeps its own
        /// table and Control, so its opening can scale it while stepping. Tables whose length
        /// differs from the curve's rows are skipped. A new StorageCurve is built, sharing V and A,
        /// so a curve read elsewhere keeps its old Out.
        /// </summary>
        internal static void Rig(Pool p)
        {
            StorageCurve c = p.Curve;
            // With no curve there is nothing to step: the pool gets empty controls and tables.
            if (c == null) { p.Controls = new Control[0]; p.Tables = new float[0][]; return; }
            int rows = c.V.Length;
            float[] always = new float[rows];
            List<Control> gates = new List<Control>();
            List<float[]> tables = new List<float[]>();
            foreach (Way w in p.Ways)
            {
                if (w.Flow == null || w.Flow.Length != rows) continue;
                if (w.E.Kind == ElementKind.Door)
                {
                    gates.Add(w.Gate);
                    tables.Add(w.Flow);
                }
                else
                    for (int k = 0; k < rows; k++) always[k] += w.Flow[k];
            }
            p.Curve = new StorageCurve { H0 = c.H0, Dh = c.Dh, V = c.V, A = c.A, Out = always };
            p.Controls = gates.ToArray();
            p.Tables = tables.ToArray();
        }

        /// <summary>
        /// Steps the pool's curve from volume v for the given number of steps, counting from step
        /// first after T. The door controls and tables from Rig are applied, with Speed floored at
        /// 1 as in Moved.
        /// </summary>
        private static float Advance(Pool p, float v, long first, long steps)
        {
            return StorageClock.AdvanceBoth(p.Curve, v, 0f, steps, p.T, first,
                p.Controls, p.Tables, Math.Max(p.Speed, 1f));
        }

        /// <summary>
        /// Sums the discharge through the ways at volume v and time t. Each table is read at v's
        /// fractional row, and each door is scaled by its opening at t. With river set only ways
        /// into a river count; FlowChanges and Sample report that sum downstream.
        /// </summary>
        internal static float OutNow(Pool p, float v, double t, bool river = false)
        {
            StorageCurve c = p.Curve;
            if (c == null) return 0f;
            float row = c.RowOf(v);
            float q = 0f;
            foreach (Way w in p.Ways)
            {
                if (w.Flow == null || w.Flow.Length != c.V.Length) continue;
                if (river && w.Into != IntoRiver) continue;
                float open = w.E.Kind == ElementKind.Door ? w.Gate.OpeningAt(t) : 1f;
                if (open != 0f) q += open * StorageCurve.At(w.Flow, row);
            }
            return q;
        }

        /// <summary>
        /// The volume at the given time for a flowing pool, from the step cache. It never steps
        /// back: a due before Done is raised to Done. It advances at most MostSteps per call and
        /// returns the last whole step while still behind. Once caught up it blends VDone toward
        /// VNext by the fraction of the current quarter-second step, so 0.1 s into a step is 40% of
        /// the way.
        /// </summary>
        internal static float Stored(Pool p, double time)
        {
            if (!p.Flows) return p.V;
            long due = Math.Max(0L, StorageClock.StepOf(p.T, time));
            // A pool just parsed or copied has Done at -1, so the cache is started from V here.
            if (p.Done < 0) Begin(p);
            else if (due < p.Done) due = p.Done;
            if (p.Done < due) StepTo(p, p.Done + Math.Min(due - p.Done, MostSteps));
            if (p.Done < due) return p.VDone;
            double inside = (time - p.T) / 0.25 - due;
            return p.VDone + (float)Math.Max(0.0, Math.Min(1.0, inside)) * (p.VNext - p.VDone);
        }

        /// <summary>
        /// Unlike Stored, this returns the volume on the last whole step, unblended. It steps all
        /// the way to due with no cap. For a time before the cache it recomputes from V rather than
        /// touching the cache.
        /// </summary>
        internal static float StoredOnGrid(Pool p, double time)
        {
            if (!p.Flows) return p.V;
            long due = Math.Max(0L, StorageClock.StepOf(p.T, time));
            if (p.Done < 0) Begin(p);
            if (due < p.Done) return Advance(p, p.V, 0L, due);
            if (due > p.Done) StepTo(p, due);
            return p.VDone;
        }

        /// <summary>
        /// Step 0 holds V, and VNext is one step on. The history restarts at T from the record's
        /// Ago and Was samples, and the first sample is taken at step 0.
        /// </summary>
        private static void Begin(Pool p)
        {
            p.Done = 0L;
            p.VDone = p.V;
            p.VNext = Advance(p, p.V, 0L, 1L);
            p.History.Start(p.T, p.Ago, p.Was);
            Sample(p);
        }

        /// <summary>
        /// Advances in blocks that end on multiples of SampleSteps, so every history sample lands
        /// on its own step. From Done 3 to n 20 the blocks end at 8, 16 and 20. Each VDone is VNext
        /// stepped through the rest of its block, and VNext is one step beyond it.
        /// </summary>
        private static void StepTo(Pool p, long n)
        {
            while (p.Done < n)
            {
                long block = Math.Min(n, (p.Done / SampleSteps + 1L) * SampleSteps);
                p.VDone = block - p.Done > 1L ? Advance(p, p.VNext, p.Done + 1L, block - p.Done - 1L) : p.VNext;
                p.Done = block;
                p.VNext = Advance(p, p.VDone, p.Done, 1L);
                Sample(p);
            }
        }

        /// <summary>
        /// Adds one river-bound discharge sample per SampleSteps steps. It adds only when the
        /// history belongs to this T and holds exactly Done / SampleSteps samples, so a step
        /// reached twice never adds twice. The value is the outflow at VNext, dated at the next
        /// step's time.
        /// </summary>
        private static void Sample(Pool p)
        {
            FlowHistory h = p.History;
            if (p.Done % SampleSteps != 0 || h.T != p.T || h.Taken != p.Done / SampleSteps) return;
            h.Add(OutNow(p, p.VNext, p.T + (p.Done + 1L) * 0.25, true));
        }

        /// <summary>
        /// The level each phase stands at. Held gives its Level, joined the water outside's, and
        /// merging Target plus its share of the offset. Flowing gives its curve's level for the
        /// stored volume, and the refill model Usual plus the offset.
        /// </summary>
        internal static float LevelNow(Pool p, double time)
        {
            if (p.State == Phase.Held) return p.Level;
            if (p.State == Phase.Joined) return p.LastW;
            if (p.Merging)
            {
                bool done;
                float unused;
                return p.Target + p.Share * Moved(p, time, out done, out unused);
            }
            if (p.Flows) return p.Curve.LevelOf(Stored(p, time));
            {
                bool done;
                float unused;
                return p.Usual + Moved(p, time, out done, out unused);
            }
        }

        /// <summary>
        /// Reports each flowing pool that empties into a river point. The value is its river-bound
        /// discharge now, handed to the river at that point with the pool's history and downstream
        /// direction. The value is also recorded in the history first.
        /// </summary>
        private static void FlowChanges(List<FlowChange> into)
        {
            double now = HydrologyClock.Now;
            foreach (Pool p in live)
            {
                if (!p.Flows || !RiverPoint(p)) continue;
                float q = OutNow(p, Stored(p, now), now, true);
                p.History.Report(now, q);
                into.Add(new FlowChange { Point = p.Point, DQ = q, Stage = 1f, History = p.History,
                    X = p.PX, Z = p.PZ, DownX = p.PDX, DownZ = p.PDZ, Key = p.Key.Value });
            }
        }

        /// <summary>
        /// Finds the river point once per CurrentField token; a new token forces a new search. Only
        /// the first way into a river is tried. Its point must lie within 64 m of the way's ToX,
        /// ToZ and have a front, or the pool gets no point. The direction runs from the front's
        /// first point to its second, falling back to +x when there is one point or both coincide.
        /// </summary>
        private static bool RiverPoint(Pool p)
        {
            object token = CurrentField.Token;
            if (token == null) return false;
            if (!ReferenceEquals(p.PointFor, token))
            {
                p.PointFor = token;
                p.Point = -1;
                foreach (Way w in p.Ways)
                {
                    if (w.Into != IntoRiver) continue;
                    int mouth = CurrentField.PointNear(w.ToX, w.ToZ, 64f);
                    Front f = mouth < 0 ? null : CurrentField.FrontOf(mouth);
                    if (f == null || f.Points.Length == 0) break;
                    p.Point = mouth;
                    p.PX = f.X[0];
                    p.PZ = f.Z[0];
                    Vector2 next = f.Points.Length > 1 ? new Vector2(f.X[1] - f.X[0], f.Z[1] - f.Z[0]) : Vector2.zero;
                    next = next.sqrMagnitude > 1e-6f ? next.normalized : Vector2.right;
                    p.PDX = next.x; p.PDZ = next.y;
                    break;
                }
            }
            return p.Point >= 0;
        }

        /// <summary>
        /// Hands the step cache, flow history and river point from an old record to its
        /// replacement. An identical record sent again then goes on from where the game already was
        /// instead of restarting.
        /// </summary>
        private static void Carry(Pool from, Pool to)
        {
            to.Done = from.Done;
            to.VDone = from.VDone;
            to.VNext = from.VNext;
            to.History = from.History;
            to.Point = from.Point;
            to.PointFor = from.PointFor;
            to.PX = from.PX;
            to.PZ = from.PZ;
            to.PDX = from.PDX;
            to.PDZ = from.PDZ;
        }

        // Client side

        private static int Cell(Cofferdams.Enclosure g, float x, float z)
        {
            // A point outside the box gives -1. The second test catches a point inside the box but
            // past the last whole cell. The index is row-major: with X0 -5.5, x 0.25 falls in
            // column 11.
            if (x < g.X0 || z < g.Z0 || x >= g.MaxX || z >= g.MaxZ) return -1;
            int cx = (int)((x - g.X0) / CellSize);
            int cz = (int)((z - g.Z0) / CellSize);
            if (cx >= g.W || cz >= g.H) return -1;
            return cz * g.W + cx;
        }

        private static Pool Owner(Pool[] pools, float x, float z, out bool path)
        {
            // The first pool in array order whose grid holds the point wins, so overlapping pools
            // resolve by order. Within a pool an inside cell counts before a path cell, and path
            // reports which one matched.
            path = false;
            foreach (Pool p in pools)
            {
                int k = Cell(p.Cells, x, z);
                if (k < 0) continue;
                if (p.Cells.Inside[k]) return p;
                if (p.Path != null && p.Path[k]) { path = true; return p; }
            }
            return null;
        }

        private static float Lift(Pool p, bool path, float x, float z, float natural)
        {
            // On a path cell, or anywhere in a joined pool, the lift is just the water carried in
            // at the mouth.
            if (path || p.State == Phase.Joined) return p.Carry;
            // A pool on the refill model draws the carried water plus its shown offset, spread by
            // Pour from the gap toward the inlet.
            if (p.State == Phase.Moving && !p.Merging && !p.Flows)
                return p.Carry + Shown * p.Now * Cofferdams.Pour(p.Gap, p.GapX, p.GapZ, p.InX, p.InZ, x, z, float.PositiveInfinity);
            // Otherwise the lift is the pool's level now minus the natural level here, times
            // Shown. For example, held at 31.0 over natural 30.2 with Shown 1 gives 0.8.
            float now = p.State == Phase.Held ? p.Level : (p.Flows ? p.Here : p.Target + p.Share * p.Now);
            if (float.IsNaN(now)) return float.NaN;    // level clock not here yet
            if (float.IsNaN(natural)) natural = NaturalAt(p, x, z);
            return Shown * (now - natural);
        }

        private static float UpOver(Pool[] pools, float x, float z)
        {
            // Inside CarryAt's sample kept pools add nothing.
            if (carrying) return 0f;
            float up = 0f;
            foreach (Pool p in pools)
            {
                int k = Cell(p.Cells, x, z);
                // Cells the built-surface sheet does not carry are skipped.
                if (k < 0 || !BuiltSurfaces.SheetCarries(p.Key, x, z)) continue;
                bool path = !p.Cells.Inside[k];
                // A cell that is neither inside nor on the path counts only on the brim. There the
                // pool's own level is drawn, as for an inside cell, so the water shows over a bank
                // beside it. SelfTest (m) checks this.
                if (path && (p.Path == null || !p.Path[k]))
                {
                    if (p.Brim == null || !p.Brim[k]) continue;
                    float raised = Lift(p, false, x, z, float.NaN);
                    if (raised > up) up = raised;
                    continue;
                }
                float l = Lift(p, path, x, z, float.NaN);
                // Where pools overlap, the highest lift wins, and a negative lift never lowers
                // anything here.
                if (l > up) up = l;
            }
            return up;
        }

        /// <summary>
        /// No rise is given where Cofferdams reports the point sealed, and the rise is never
        /// negative.
        /// </summary>
        private static float Up(float x, float z)
        {
            float up = UpOver(live, x, z);
            return up > 0f && !Cofferdams.SealedAt(x, z) ? up : 0f;
        }

        /// <summary>
        /// Samples the water rise at the pool's mouth with the guard set, so kept pools add
        /// nothing. The result is the water carried into the pool, never below zero. finally clears
        /// the guard even if the sampler throws.
        /// </summary>
        internal static float CarryAt(Pool p, Func<float, float, float> up)
        {
            carrying = true;
            try { return Math.Max(0f, up(p.MouthX, p.MouthZ)); }
            finally { carrying = false; }
        }

        /// <summary>
        /// How far the drawn surface must come down: the rise present minus the pool's own lift,
        /// floored at 0. A rise of 1.5 over a lift of 0.8 lowers it by 0.7.
        /// </summary>
        internal static float Lower(float up, float lift) { return Math.Max(0f, up - lift); }

        /// <summary>
        /// How much to lower the surface at a point inside a kept pool so it shows the pool's
        /// level. It is 0 when nothing is drawn.
        /// </summary>
        internal static float Down(float x, float z)
        {
            return !Any ? 0f : DownOver(live, x, z, naturalAt, upAt);
        }

        /// <summary>
        /// Inside the cells of a pool that is not joined, this lowers any rise beyond the pool's
        /// own lift. Path cells are never lowered. Only held, merging and flowing lifts read the
        /// natural level, so it is sampled only for them. A NaN lift means the level has not
        /// arrived, and nothing is lowered.
        /// </summary>
        private static float DownOver(Pool[] pools, float x, float z, Func<Vector3, float> natural, Func<float, float, float> up)
        {
            Pool p = Owner(pools, x, z, out bool path);
            if (p == null || path || p.State == Phase.Joined) return 0f;
            float lift = Lift(p, false, x, z, p.State == Phase.Held || p.Merging || p.Flows ? natural(new Vector3(x, 0f, z)) : float.NaN);
            // For a pool held at 31, natural 30.2 and a dam rise of 1.5, the rise is 1.5 and it is
            // lowered by 1.5 − 0.8 = 0.7, drawing 30.2 − 0.7 + 1.5 = 31.
            return float.IsNaN(lift) ? 0f : Lower(up(x, z), lift);
        }

        /// <summary>
        /// Returns true for any point in a kept pool's cells. depth runs from the surface to the
        /// ground, or to the bed where the heightmap gives none. A current comes only in a pool
        /// filling through a gap, under more than 2 cm of water, as the jet from the gap.
        /// </summary>
        internal static bool Still(Vector3 at, out Vector2 current, out float depth)
        {
            current = Vector2.zero;
            depth = 0f;
            Pool p = Any ? Owner(live, at.x, at.z, out bool unused) : null;
            if (p == null) return false;
            depth = Math.Max(0f, TideLevels.SurfaceAt(at) -
                                 (Heightmap.GetHeight(at, out float ground) ? ground : p.Bed));
            if (depth > 0.02f && p.State == Phase.Moving && !p.Merging && p.Now < 0f)
                current = Cofferdams.Jet(Math.Min(-p.Now, Math.Max(0.1f, p.Usual - p.Sill)),
                                         p.Gap, p.GapX, p.GapZ, p.InX, p.InZ, at.x, at.z);
            return true;
        }

        /// <summary>
        /// Reads the lattice bilinearly, clamped to its edges. i and j are capped one short of the
        /// last node so the neighbours stay in range. Before Naturals has run it returns NaN, which
        /// Lift passes on as no level yet.
        /// </summary>
        private static float NaturalAt(Pool p, float x, float z)
        {
            float[] n = p.Nodes;
            if (n == null) return float.NaN;
            float cx = Mathf.Clamp((x - p.NX0) / 2f, 0f, p.NW - 1);
            float cz = Mathf.Clamp((z - p.NZ0) / 2f, 0f, p.NH - 1);
            int i = Math.Min((int)cx, p.NW - 2), j = Math.Min((int)cz, p.NH - 2);
            float dx = cx - i, dz = cz - j;
            int k = j * p.NW + i;
            return Mathf.Lerp(Mathf.Lerp(n[k], n[k + 1], dx), Mathf.Lerp(n[k + p.NW], n[k + p.NW + 1], dx), dz);
        }

        /// <summary>
        /// Refreshes only near the player, and only for phases whose lift reads the lattice. It
        /// skips while the river stamp is unchanged or under half a real second has passed. With
        /// tides or surge on, more than a second since the last refresh forces a refresh anyway.
        /// </summary>
        private static void Naturals(Pool p, float realNow, bool near)
        {
            if (!near || (p.State != Phase.Held && !p.Merging && !p.Flows)) return;
            float[] old = p.Nodes;
            bool tides = TideLevels.Range.Value > 0f || TideLevels.Surge.Value > 0f;
            if (old != null && (p.NaturalStamp == RiverLevels.Stamp || realNow - p.NaturalAt < 0.5f)
                && !(tides && realNow - p.NaturalAt > 1f)) return;
            // The layout is fixed on the first fill only: the cells plus 2 m on each side, snapped
            // to even metres. For example, X0 -5.5 gives NX0 = 2 × floor(-3.75) = -8.
            if (old == null)
            {
                p.NX0 = 2f * Mathf.Floor((p.Cells.X0 - 2f) / 2f);
                p.NZ0 = 2f * Mathf.Floor((p.Cells.Z0 - 2f) / 2f);
                p.NW = Mathf.CeilToInt((p.Cells.MaxX + 2f - p.NX0) / 2f) + 1;
                p.NH = Mathf.CeilToInt((p.Cells.MaxZ + 2f - p.NZ0) / 2f) + 1;
            }
            float[] nodes = new float[p.NW * p.NH];
            bool changed = old == null;
            for (int j = 0; j < p.NH; j++)
                for (int i = 0; i < p.NW; i++)
                {
                    int k = j * p.NW + i;
                    nodes[k] = WaterNet.Natural(new Vector3(p.NX0 + 2f * i, 0f, p.NZ0 + 2f * j));
                    // Any node moving by 1 mm or more marks the pool dirty, and so does the first
                    // fill.
                    changed |= old != null && Math.Abs(old[k] - nodes[k]) >= 0.001f;
                }
            p.Nodes = nodes;
            p.NaturalStamp = RiverLevels.Stamp;
            p.NaturalAt = realNow;
            if (changed) Dirty(p);
        }

        /// <summary>
        /// True when the player stands within Near metres of the cell box on both x and z. With no
        /// player it is false, so no lattice is refreshed.
        /// </summary>
        private static bool Close(Pool p, Vector3? me)
        {
            return me.HasValue
                && me.Value.x > p.Cells.X0 - Near && me.Value.x < p.Cells.MaxX + Near
                && me.Value.z > p.Cells.Z0 - Near && me.Value.z < p.Cells.MaxZ + Near;
        }

        /// <summary>
        /// The per-frame client pass. It refreshes lattices near the player and recomputes each
        /// moving pool's offset and every non-held pool's carried water. A pool is marked dirty
        /// when either value moved 1 mm. moving stays true while any moving pool is not done.
        /// </summary>
        private static void Tick(double now)
        {
            if (live.Length == 0) { moving = false; return; }
            bool still = false, gone = false, drew = false;
            float realNow = Time.realtimeSinceStartup;
            Vector3? me = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : null;
            foreach (Pool p in live)
            {
                Naturals(p, realNow, Close(p, me));
                float cur = 0f;
                if (p.State == Phase.Moving)
                {
                    bool done;
                    float left;
                    cur = Moved(p, now, out done, out left);
                    // A pool that came level between announcements keeps its last values and is
                    // dropped by Prune after the loop, not inside it, since Prune replaces live.
                    if (done && Spent(p, now)) { gone = true; continue; }    // levelled between announcements
                    if (p.Flows) p.Here = p.Curve.LevelOf(Stored(p, now));
                    still |= !done;
                    drew = true;
                }
                // Held and merging pools carry nothing in; the others sample the water at their
                // mouth.
                float carry = p.State == Phase.Held || p.Merging ? 0f : CarryAt(p, upAt);
                p.Now = cur;
                p.Carry = carry;
                if (float.IsNaN(p.DrawnCarry) || float.IsNaN(p.DrawnNow) ||
                    Math.Abs(carry - p.DrawnCarry) >= 0.001f || Math.Abs(cur - p.DrawnNow) >= 0.001f)
                {
                    p.DrawnCarry = carry;
                    p.DrawnNow = cur;
                    Dirty(p);
                }
            }
            moving = still;
            // apart can change only while some pool moves, so it is rebuilt only then.
            if (drew)
                apart = Apart(live, now);
            if (gone)
                Prune(now);
        }

        /// <summary>
        /// Keeps the pools whose water still stands apart from the outside: held, merging, or
        /// moving and not yet level.
        /// </summary>
        private static Cofferdams.Enclosure[] Apart(Pool[] pools, double now)
        {
            return pools.Where(p => p.State == Phase.Held || p.Merging
                || (p.State == Phase.Moving && !CameLevel(p, now))).Select(p => p.Cells).ToArray();
        }

        private static bool CameLevel(Pool p, double now)
        {
            bool done;
            float unused;
            Moved(p, now, out done, out unused);
            return done;
        }

        /// <summary>
        /// Marks every 64 m zone overlapped by the cell box grown by 4 m. Zone n covers 64n − 32 to
        /// 64n + 32, so x = 40 falls in zone floor(72 / 64) = 1.
        /// </summary>
        internal static void Dirty(Pool p)
        {
            Cofferdams.Enclosure c = p.Cells;
            for (int z = ZoneOf(c.X0 - 4f); z <= ZoneOf(c.MaxX + 4f); z++)
                for (int k = ZoneOf(c.Z0 - 4f); k <= ZoneOf(c.MaxZ + 4f); k++)
                    bend.Add(CurrentField.Key(z, k));
        }

        private static int ZoneOf(float v) { return (int)Math.Floor((v + 32f) / 64f); }

        private static bool NearZone(long zone)
        {
            // The key is read as the x zone in its high 32 bits and the z zone in its low 32.
            int zx = (int)(zone >> 32), zz = unchecked((int)(uint)zone);
            foreach (Pool p in live)
            {
                Cofferdams.Enclosure c = p.Cells;
                if (zx >= ZoneOf(c.X0 - 4f) && zx <= ZoneOf(c.MaxX + 4f) &&
                    zz >= ZoneOf(c.Z0 - 4f) && zz <= ZoneOf(c.MaxZ + 4f)) return true;
            }
            return false;
        }

        private static bool Snap(Vector3[] points, Vector3[] plane, float[] wx, float[] wz, Matrix4x4 toLocal)
        {
            // The field is read once into a local, so the whole call uses one array even if Tick
            // replaces it meanwhile.
            Cofferdams.Enclosure[] apart = KeptPools.apart;
            if (apart.Length == 0) return false;
            float step = Cofferdams.Spacing(plane, wx, wz);
            return step > 0f && Cofferdams.SnapOnto(points, plane, wx, wz, toLocal, apart, step);
        }

        // Saving

        internal static Dictionary<WaterKey, Pool> ByKey(IEnumerable<Pool> pools)
        {
            // Only the first pool per key is kept; later ones with the same key are ignored.
            var m = new Dictionary<WaterKey, Pool>();
            foreach (Pool p in pools) if (!m.ContainsKey(p.Key)) m[p.Key] = p;
            return m;
        }

        /// <summary>
        /// Publishes records after they change, with before mapping keys to the previous records.
        /// Pools already live are dirtied first, so vanished ones are redrawn. A flowing record
        /// sent again unchanged inherits the old simulation, and spent records are left out. Each
        /// survivor keeps or drops its lattice, gets its offset, level and carry, and is dirtied.
        /// Then the news is told and tides are refreshed.
        /// </summary>
        internal static void Changed(Dictionary<WaterKey, Pool> before)
        {
            foreach (Pool p in live)
                Dirty(p);
            double now = HydrologyClock.Now;
            float realNow = Time.realtimeSinceStartup;
            Vector3? me = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : null;
            // A record the server sent again unchanged keeps the simulation this game already ran
            foreach (Pool p in records)
            {
                Pool was;
                // The inherited cache is valid only when both records flow from the same T with
                // byte-identical payloads.
                if (before.TryGetValue(p.Key, out was) && !ReferenceEquals(was, p) && was.Flows && p.Flows &&
                    was.T == p.T && Same(was.Sent, p.Sent))
                    Carry(was, p);
            }
            Pool[] next = records.Where(p => !Spent(p, now)).ToArray();
            foreach (Pool p in next)
            {
                Pool was;
                before.TryGetValue(p.Key, out was);
                if (was == null || !SameGrid(was.Cells, p.Cells))
                    p.Nodes = null;     // a replaced record's old footprint must not carry
                else if (!ReferenceEquals(was, p) && was.Nodes != null)
                {
                    p.NX0 = was.NX0; p.NZ0 = was.NZ0; p.NW = was.NW; p.NH = was.NH;
                    p.Nodes = was.Nodes; p.NaturalStamp = was.NaturalStamp; p.NaturalAt = was.NaturalAt;
                }
                p.DrawnNow = p.DrawnCarry = float.NaN;
                if (me.HasValue)
                    Naturals(p, realNow, Close(p, me));
                // These are filled in before live is replaced, so the pools enter the lookups with
                // values already set.
                p.Now = p.State == Phase.Moving ? Moved(p, now, out bool done, out float left) : 0f;
                if (p.Flows) p.Here = p.Curve.LevelOf(Stored(p, now));
                p.Carry = p.State == Phase.Held || p.Merging ? 0f : CarryAt(p, upAt);
                Dirty(p);
            }
            live = next;
            apart = Apart(next, now);
            moving = next.Any(p => p.State == Phase.Moving);

            // What the player is told: a line per pool that arrived, changed, cut off or went
            foreach (Pool p in records)
            {
                Pool was;
                before.TryGetValue(p.Key, out was);
                string what = News(was, p);
                if (what != null) Tell(p, what);
            }
            // A pool missing from the new records is told gone in one of three ways. It came level
            // and was let go, it merged, or the server let it go.
            foreach (Pool was in before.Values)
                if (!records.Any(p => p.Key.Equals(was.Key)))
                    Tell(was, Spent(was, now) ? "level with the water outside through the gap: it's that water's own again" :
                        (was.Merging ? "merged into the kept pool it was joined to" :
                         "let go: its water is the water round it again (the server's status file says why)"));
            TideLevels.Refresh();
        }

        private static bool SameGrid(Cofferdams.Enclosure a, Cofferdams.Enclosure b)
        {
            // The lattice layout depends only on the origin and size, so Inside may differ and the
            // lattice still fits.
            return a.X0 == b.X0 && a.Z0 == b.Z0 && a.W == b.W && a.H == b.H;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            // Null never matches, so a record without saved bytes is never treated as unchanged.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int k = 0; k < a.Length; k++) if (a[k] != b[k]) return false;
            return true;
        }

        private static void Prune(double now)
        {
            // Removes the pools that have come level and publishes the rest through Changed, as if
            // the server had sent them.
            if (!records.Any(p => Spent(p, now))) return;
            var before = ByKey(records);
            records.RemoveAll(p => Spent(p, now));
            Changed(before);
        }

        private static string News(Pool was, Pool p)
        {
            // Returns the line told for a record compared with its predecessor (null when new), or
            // null when nothing is worth telling.
            string level = p.Level.ToString("0.00", CultureInfo.InvariantCulture) +
                (p.Capped ? string.Format(CultureInfo.InvariantCulture, " (stopped at the cap, {0:0.0} m over the sea: [Dams] Ceiling)", Dams.Cap) : "");
            if (was == null) switch (p.State)
            {
                case Phase.Held: return "cut off by the ground round it: it keeps its water at " + level;
                case Phase.Joined: return p.Dammed
                        ? string.Format(CultureInfo.InvariantCulture, "dug from a dam's pool (at ({0:0}, {1:0})): it stands at the pool's level, and keeps it once cut off", p.MouthX, p.MouthZ)
                        : "joined to the water outside, which stands over its rim";
                default: return Moving(p);
            }
            if (was.State == p.State)
            {
                // A held level that moved by more than 5 mm is told one of three ways. With the
                // same volume, the ground under it changed. With a storage curve, it now holds its
                // volume at the new level. Without one, its water spilled to the rim.
                if (p.State == Phase.Held && Math.Abs(was.Level - p.Level) > 0.005f)
                    return was.Stores && p.Stores && was.V == p.V
                        ? string.Format(CultureInfo.InvariantCulture, "the ground under its water changed: its {0:0.0} m³ stand at {1} now ({2:+0.00;-0.00} m)", p.V, level, p.Level - was.Level)
                        : (p.Stores ? string.Format(CultureInfo.InvariantCulture, "it holds {0:0.0} m³ at {1} now", p.V, level)
                                    : string.Format(CultureInfo.InvariantCulture, "its water spilled out to {0:0.00}, its lowest way out now", p.Rim));
                // Same phase and both flowing: only a changed gate is news.
                if (p.Flows && was.Flows) return GateNews(was, p);
                return null;
            }
            if (p.Flows && was.State == Phase.Held) return Moving(p);
            if (p.State == Phase.Held && was.Flows)
                return string.Format(CultureInfo.InvariantCulture, "its water settled: {0:0.0} m³ at {1}, nothing passing its ways now", p.V, level);
            switch (p.State)
            {
                case Phase.Held:
                    if (was.Exchanges)
                        return Ran(was, p)
                            ? string.Format(CultureInfo.InvariantCulture, "the water passing over the sills between it and the pools it was joined to has settled: held at {0} ({1:+0.0;-0.0} m³ since)", level, p.V - was.V)
                            : string.Format(CultureInfo.InvariantCulture, "cut apart on the way from the pools it was passing water with over sills: held at {0}", level);
                    if (was.Merging)
                        return "level with the pool it was joined to: held at " + level;
                    if (was.State != Phase.Moving)
                        return p.Level < p.Rim - 0.005f
                            ? "cut off from the water outside: it keeps its water at " + level
                            : string.Format(CultureInfo.InvariantCulture, "the water outside fell back under its rim ({0:0.00}): left at {1}", p.Rim, level);
                    return "cut off again: its water holds at " + level;
                case Phase.Joined:
                    return p.Dammed
                        ? "level with the dam's pool it was dug to: it stands at the pool's level, and keeps it once cut off"
                        : string.Format(CultureInfo.InvariantCulture, "level with the water outside, which stands over its rim ({0:0.00}): part of that water until it falls back under it", p.Rim);
                default: return Moving(p);
            }
        }

        private static bool Ran(Pool was, Pool p)
        {
            // The exchange ran to its end when the held volume is within 0.01% (plus 0.001 m³) of
            // the course's last volume. At 200 m³ that allows 0.0201 m³.
            return p.Stores && Math.Abs(p.V - was.Course[was.Course.Length - 1]) <=
                0.0001f * Math.Max(p.V, 1f) + 0.001f;
        }

        private static string Moving(Pool p)
        {
            // The checks run in the same order as Brief: exchanging, merging, flowing with no way
            // joined, overtopping, then a gap.
            if (p.Exchanges)
            {
                return string.Format(CultureInfo.InvariantCulture, "joined by digging to other kept pools: water passes over the sills between them from the higher to the lower (its lowest sill {0:0.00}, {1:0.0} m wide): ", p.Sill, p.Gap) +
                    string.Format(CultureInfo.InvariantCulture, "it {0} from {1:0.00} to {2:0.00} over {3:0.0} s", p.Target < p.Level ? "falls" : "rises", p.Level, p.Target, CourseEnd(p) - p.T);
            }
            if (p.Merging)
                return string.Format(CultureInfo.InvariantCulture, "joined by digging to another kept pool ({0:0.0} m through, its sill at {1:0.00}): the two come level at {2:0.00}", p.Gap, p.Sill, p.Target);
            if (p.Flows && Joins(p) < 0)
                return Ways(p, HydrologyClock.Now);
            if (p.Over)
                return string.Format(CultureInfo.InvariantCulture, "the water outside comes over its rim ({0:0.00}, {1:0.0} m of it) and fills it", p.Rim, p.Gap);
            return string.Format(CultureInfo.InvariantCulture, "a gap dug in its rim ({0:0.0} m wide, its sill at {1:0.00}): it {2} the water outside",
                p.Gap, p.Sill, p.From < 0f ? "fills from" : "drains into") + (p.Dammed ? ", a dam's pool's" : "");
        }

        private static string Ways(Pool p, double now)
        {
            // Lists each way's discharge at the stored volume now, read at its fractional row.
            // Doors are scaled by their opening now, and a door still turning also gives its end
            // opening.
            float v = Stored(p, now), level = p.Curve.LevelOf(v), row = p.Curve.RowOf(v);
            List<string> parts = new List<string>();
            int gate = 0;
            foreach (Way w in p.Ways)
            {
                float q = w.Flow != null && w.Flow.Length == p.Curve.V.Length ? StorageCurve.At(w.Flow, row) : 0f;
                string to = w.Into == IntoRiver ? "the water beyond" : (w.Into == IntoStorage ? "a dam's pool (lost to it: not yet counted into it)" : "the ground beyond (lost)");
                switch (w.E.Kind)
                {
                    case ElementKind.Door:
                        gate++;
                        float open = w.Gate.OpeningAt(now);
                        parts.Add(string.Format(CultureInfo.InvariantCulture, "gate {0} {1:0}% open", gate, open * 100f)
                            + (w.Gate.Opening != open ? string.Format(CultureInfo.InvariantCulture, ", going to {0:0}%", w.Gate.Opening * 100f) : "")
                            + string.Format(CultureInfo.InvariantCulture, " (its sill {0:0.00}, {1:0.0} m wide): {2:0.00} m³/s into {3}", w.E.Sill, w.E.Width, open * q, to));
                        break;
                    case ElementKind.Gap:
                        parts.Add(string.Format(CultureInfo.InvariantCulture, "a gap in its rim ({0:0.0} m wide, its sill {1:0.00}): {2:0.00} m³/s into {3}", w.E.Width, w.E.Sill, q, to));
                        break;
                    default:
                        parts.Add(string.Format(CultureInfo.InvariantCulture, "its rim ({0:0.00}, {1:0.0} m of it): {2:0.00} m³/s over it into {3}", w.E.Sill, w.E.Width, q, to));
                        break;
                }
            }
            return string.Format(CultureInfo.InvariantCulture, "its water ({0:0.0} m³) at {1:0.00} moves through its ways: ", v, level) + string.Join("; ", parts);
        }

        private static string GateNews(Pool was, Pool p)
        {
            // Reports the first door for which the old record has no door with the same owner,
            // piece and opening. Gates are numbered among doors only, in way order.
            for (int i = 0, gate = 0; i < p.Ways.Length; i++)
            {
                if (p.Ways[i].E.Kind != ElementKind.Door) continue;
                gate++;
                Control g = p.Ways[i].Gate;
                if (!was.Ways.Any(w => w.E.Kind == ElementKind.Door && w.Owner == p.Ways[i].Owner && w.Piece == p.Ways[i].Piece && w.Gate.Opening == g.Opening))
                    return string.Format(CultureInfo.InvariantCulture, "gate {0} {1} (over {2:0} in-game minutes) to {3:0}%", gate,
                        g.Opening > g.From ? "opening" : "shutting", 5f, g.Opening * 100f);
            }
            return null;
        }

        private static void Tell(Pool p, string what)
        {
            // The line always goes to the status file. It reaches the console only for a player
            // within Told metres of the pool's middle.
            string line = string.Format(CultureInfo.InvariantCulture, "kept pool {0} at ({1:0}, {2:0}), {3:0} m²: {4}", p.Id, p.MidX, p.MidZ, p.Area, what);
            Status.Write("pools: " + line);
            Player me = Player.m_localPlayer;
            if (me != null && new Vector2(me.transform.position.x - p.MidX, me.transform.position.z - p.MidZ).magnitude < Told)
                ((Terminal)Console.instance)?.AddString("Dalvavo: " + line);
        }

        internal static byte[] Payload(Pool p)
        {
            // Shape 5 adds the volume course, so it is written only for an exchanging pool.
            return Payload(p, p.Exchanges ? 5 : 4);
        }

        /// <summary>
        /// The field order here must match Parse read for read. A shape under 4 stops after Peak;
        /// ShapeThree writes shape 3 so tests can feed an older record.
        /// </summary>
        private static byte[] Payload(Pool p, int shape)
        {
            ZPackage w = new ZPackage();
            w.Write(shape);
            Cofferdams.Enclosure g = p.Cells;
            w.Write(g.X0); w.Write(g.Z0); w.Write(g.W); w.Write(g.H);
            w.Write(Cofferdams.Pack(g.Inside));
            w.Write(p.Path != null);
            if (p.Path != null) w.Write(Cofferdams.Pack(p.Path));
            w.Write(p.Brim != null);
            if (p.Brim != null) w.Write(Cofferdams.Pack(p.Brim));
            w.Write(p.Bed); w.Write(p.BedX); w.Write(p.BedZ); w.Write(p.Area);
            w.Write(p.Rim); w.Write(p.RimX); w.Write(p.RimZ);
            w.Write(p.MouthX); w.Write(p.MouthZ);
            w.Write((int)p.State);
            w.Write(p.Level); w.Write(p.At); w.Write(p.Capped); w.Write(p.Dammed);
            w.Write(p.Over); w.Write(p.From); w.Write(p.Usual); w.Write(p.Gap); w.Write(p.Sill); w.Write(p.GapX); w.Write(p.GapZ);
            w.Write(p.InX); w.Write(p.InZ); w.Write(p.Through);
            w.Write(p.Speed); w.Write(p.Target); w.Write(p.Share);
            w.Write(p.LastW); w.Write(p.Peak);
            if (shape < 4) return w.GetArray();
            w.Write(p.Curve != null);
            if (p.Curve != null)
            {
                StorageCurve c = p.Curve;
                // Ground and Piece go as ints; Parse turns them back to uint unchecked, so every
                // bit survives.
                w.Write((int)p.Ground);
                w.Write(p.V); w.Write(p.T);
                w.Write(c.H0); w.Write(c.Dh);
                w.Write(c.V.Length);
                foreach (float v in c.V) w.Write(v);
                foreach (float a in c.A) w.Write(a);
                w.Write(p.Ways.Length);
                foreach (Way i in p.Ways)
                {
                    w.Write((int)i.E.Kind);
                    w.Write(i.E.Sill); w.Write(i.E.Width); w.Write(i.E.Soffit); w.Write(i.E.X); w.Write(i.E.Z);
                    w.Write(i.E.To.Value);
                    w.Write(i.Tail); w.Write(i.ToX); w.Write(i.ToZ);
                    w.Write((int)i.Into); w.Write(i.InX); w.Write(i.InZ);
                    w.Write(i.Owner); w.Write((int)i.Piece);
                    w.Write(i.Gate.At); w.Write(i.Gate.From); w.Write(i.Gate.Opening); w.Write(i.Gate.Ramp);
                    w.Write(i.Flow == null ? 0 : i.Flow.Length);
                    if (i.Flow != null) foreach (float q in i.Flow) w.Write(q);
                }
                w.Write(p.Ago.Length);
                for (int k = 0; k < p.Ago.Length; k++) { w.Write(p.Ago[k]); w.Write(p.Was[k]); }
                if (shape >= 5)
                {
                    w.Write(p.Every);
                    w.Write(p.Course.Length);
                    foreach (float m in p.Course) w.Write(m);
                }
            }
            return w.GetArray();
        }

        internal static Pool Parse(WaterKey key, int id, byte[] payload)
        {
            // Any shape, size, state, row count, way count, history or course out of bounds gives
            // null, and Read then skips that entry. Shape 2 has no brim, 3 no storage and 4 no
            // course.
            ZPackage r = new ZPackage(payload);
            int shape = r.ReadInt();
            if (shape < 2 || shape > 5) return null;
            float originX = r.ReadSingle(), originZ = r.ReadSingle();
            int w = r.ReadInt(), h = r.ReadInt();
            bool[] inside;
            // Each side of the grid must lie between 3 and 600 cells, and the packed cells must
            // unpack to exactly w × h.
            if (w < 3 || h < 3 || w > 600 || h > 600 || !Cofferdams.Unpack(r.ReadByteArray(), w * h, out inside))
                return null;
            bool[] path = null, brim = null;
            if (r.ReadBool() && !Cofferdams.Unpack(r.ReadByteArray(), w * h, out path)) return null;
            if (shape >= 3 && r.ReadBool() && !Cofferdams.Unpack(r.ReadByteArray(), w * h, out brim)) return null;
            // The initializer's reads run in the written order, as C# evaluates object
            // initializers left to right.
            Pool p = new Pool
            {
                Key = key, Id = id,
                Cells = Cofferdams.Grid(originX, originZ, w, h, inside),
                Path = path, Brim = brim,
                Bed = r.ReadSingle(), BedX = r.ReadSingle(), BedZ = r.ReadSingle(),
                Area = r.ReadSingle()
            };
            p.Rim = r.ReadSingle();
            p.RimX = r.ReadSingle(); p.RimZ = r.ReadSingle();
            p.MouthX = r.ReadSingle(); p.MouthZ = r.ReadSingle();
            int state = r.ReadInt();
            if (state < 0 || state > 2) return null;
            p.State = (Phase)state;
            p.Level = r.ReadSingle();
            p.At = r.ReadDouble();
            p.Capped = r.ReadBool();
            p.Dammed = r.ReadBool();
            p.Over = r.ReadBool();
            p.From = r.ReadSingle(); p.Usual = r.ReadSingle(); p.Gap = r.ReadSingle(); p.Sill = r.ReadSingle();
            p.GapX = r.ReadSingle(); p.GapZ = r.ReadSingle();
            p.InX = r.ReadSingle(); p.InZ = r.ReadSingle();
            p.Through = r.ReadSingle();
            p.Speed = r.ReadSingle();
            p.Target = r.ReadSingle();
            p.Share = r.ReadSingle();
            p.LastW = r.ReadSingle();
            p.Peak = r.ReadSingle();
            if (shape >= 4 && r.ReadBool())
            {
                p.Ground = unchecked((uint)r.ReadInt());
                p.V = r.ReadSingle();
                p.T = r.ReadDouble();
                float h0 = r.ReadSingle(), dh = r.ReadSingle();
                int rows = r.ReadInt();
                if (rows < 2 || rows > MostRows || !(dh > 0f)) return null;
                // Out starts at zero; Rig fills it from the ways' tables.
                StorageCurve c = new StorageCurve { H0 = h0, Dh = dh, V = new float[rows], A = new float[rows], Out = new float[rows] };
                for (int i = 0; i < rows; i++) c.V[i] = r.ReadSingle();
                for (int i = 0; i < rows; i++) c.A[i] = r.ReadSingle();
                int ways = r.ReadInt();
                if (ways < 0 || ways > MostWays) return null;
                p.Ways = new Way[ways];
                for (int i = 0; i < ways; i++)
                {
                    Way way = new Way { E = new Element {
                        Kind = (ElementKind)r.ReadInt(), Sill = r.ReadSingle(), Width = r.ReadSingle(),
                        Soffit = r.ReadSingle(), X = r.ReadSingle(), Z = r.ReadSingle(), To = new WaterKey(r.ReadLong()) } };
                    way.Tail = r.ReadSingle();
                    way.ToX = r.ReadSingle(); way.ToZ = r.ReadSingle();
                    way.Into = (byte)r.ReadInt();
                    way.InX = r.ReadSingle(); way.InZ = r.ReadSingle();
                    way.Owner = r.ReadLong(); way.Piece = unchecked((uint)r.ReadInt());
                    way.Gate.At = r.ReadDouble(); way.Gate.From = r.ReadSingle(); way.Gate.Opening = r.ReadSingle(); way.Gate.Ramp = r.ReadDouble();
                    int n = r.ReadInt();
                    // Every way must carry exactly one discharge value per curve row, or the whole
                    // pool is rejected.
                    if (n != rows) return null;
                    way.Flow = new float[n];
                    for (int j = 0; j < n; j++) way.Flow[j] = r.ReadSingle();
                    p.Ways[i] = way;
                }
                int hist = r.ReadInt();
                if (hist < 0 || hist > 4096) return null;
                p.Ago = new float[hist];
                p.Was = new float[hist];
                for (int i = 0; i < hist; i++) { p.Ago[i] = r.ReadSingle(); p.Was[i] = r.ReadSingle(); }
                if (shape >= 5)
                {
                    p.Every = r.ReadSingle();
                    int n = r.ReadInt();
                    if (n < 2 || n > MostCourse || !(p.Every > 0f)) return null;
                    p.Course = new float[n];
                    for (int i = 0; i < n; i++) p.Course[i] = r.ReadSingle();
                }
                p.Curve = c;
                Rig(p);
            }
            return p;
        }

        // Telling and asking

        internal static string Brief(Pool p)
        {
            // The one-line summary used in listings; its checks run in the same order as Moving's.
            string how = p.State == Phase.Held ? ("held at " + p.Level.ToString("0.00", CultureInfo.InvariantCulture))
                : p.State == Phase.Joined ? (p.Dammed ? "joined to a dam's pool" : "joined to the water outside")
                : (p.Exchanges ? string.Format(CultureInfo.InvariantCulture, "passing water with other pools over sills (its lowest {0:0.00}), {1} to {2:0.00}", p.Sill, p.Target < p.Level ? "falling" : "rising", p.Target)
                : (p.Merging ? string.Format(CultureInfo.InvariantCulture, "coming level with another pool at {0:0.00}", p.Target)
                : (p.Flows && Joins(p) < 0 ? string.Format(CultureInfo.InvariantCulture, "letting its water out from {0:0.00}", p.Level)
                : (p.Over ? "filling over its rim" : "moving through a gap"))));
            return string.Format(CultureInfo.InvariantCulture, "{0}, {1:0} m² at ({2:0}, {3:0}), bed {4:0.00}, rim {5:0.00}",
                how, p.Area, p.MidX, p.MidZ, p.Bed, p.Rim) + (p.Stores ? string.Format(CultureInfo.InvariantCulture, ", {0:0.0} m³", p.V) : "");
        }

        private static string Words(Pool p, Vector3 at, double now)
        {
            // drawn is what the lookups draw here: the natural level, minus the lowering, plus the
            // rise.
            float natural = WaterNet.Natural(at);
            float drawn = natural - Cofferdams.Down(at.x, at.z) + WaterNet.Up(at.x, at.z);
            switch (p.State)
            {
                case Phase.Held:
                    return string.Format(CultureInfo.InvariantCulture, "held since {0} at {1:0.00}", Ago(now, p.At), p.Level)
                        + (p.Capped ? string.Format(CultureInfo.InvariantCulture, " (the cap, {0:0.0} m over the sea)", Dams.Cap) : "")
                        + string.Format(CultureInfo.InvariantCulture, ", {0:+0.00;-0.00} m against the water's own level here ({1:0.00}); its rim {2:0.00}, {3:0.00} m over its water", p.Level - natural, natural, p.Rim, p.Rim - p.Level)
                        + (p.Stores ? string.Format(CultureInfo.InvariantCulture, "; it holds {0:0.0} m³ (dig its bed deeper or wider and the same water stands lower; throw earth in and it rises)", p.V) : "")
                        + (p.Ways.Any(w => w.E.Kind == ElementKind.Door) ? string.Format(CultureInfo.InvariantCulture, "; {0} gate(s) in its rim, none passing water now", p.Ways.Count(w => w.E.Kind == ElementKind.Door)) : "");
                case Phase.Joined:
                    return string.Format(CultureInfo.InvariantCulture, "joined to the water outside since {0}, at {1:0.00} here", Ago(now, p.At), drawn) +
                        (p.Carry > 0.005f ? string.Format(CultureInfo.InvariantCulture, ", {0:0.00} m of a dam's pool carried in from ({1:0}, {2:0})", p.Carry, p.MouthX, p.MouthZ) : "") +
                        (p.Dammed ? string.Format(CultureInfo.InvariantCulture, "; cut it off and it keeps that level; if the pool falls under its rim ({0:0.00}) it's left there", p.Rim)
                                  : string.Format(CultureInfo.InvariantCulture, "; once the water outside falls back under its rim ({0:0.00}) it's left there", p.Rim));
                default:
                    bool done;
                    float left;
                    // Moved is called for done and left only; left is divided by 60 to give real
                    // minutes.
                    Moved(p, now, out done, out left);
                    if (p.Flows && Joins(p) < 0)
                        return Ways(p, now) + string.Format(CultureInfo.InvariantCulture, ", since {0}; its water at {1:0.00} here", Ago(now, p.At), drawn);
                    if (p.Exchanges)
                    {
                        return string.Format(CultureInfo.InvariantCulture, "passing water with the kept pools it was dug to over the sills between them since {0} (its lowest sill {1:0.00}): {2:0.00} now ", Ago(now, p.At), p.Sill, p.Curve.LevelOf(CourseAt(p, now))) +
                            string.Format(CultureInfo.InvariantCulture, "({0:0.0} m³), {1} to {2:0.00}; its water at {3:0.00} here", CourseAt(p, now), p.Target < p.Level ? "falling" : "rising", p.Target, drawn) +
                            (done ? "" : string.Format(CultureInfo.InvariantCulture, "; settled in {0:0.00} real min", left / 60f));
                    }
                    if (p.Merging)
                    {
                        return string.Format(CultureInfo.InvariantCulture, "coming level with the kept pool it was dug to since {0}, both at {1:0.00} once level; its water at {2:0.00} here", Ago(now, p.At), p.Target, drawn) +
                            (done ? "" : string.Format(CultureInfo.InvariantCulture, "; level in {0:0.0} real min", left / 60f));
                    }
                    return (p.Over ? string.Format(CultureInfo.InvariantCulture, "filling over its rim ({0:0.00}) since {1}", p.Rim, Ago(now, p.At))
                        : string.Format(CultureInfo.InvariantCulture, "{0} through a {1:0.0} m gap (its sill {2:0.00}) since {3}", p.From < 0f ? "filling" : "draining", p.Gap, p.Sill, Ago(now, p.At)))
                        + string.Format(CultureInfo.InvariantCulture, ", its water at {0:0.00} here, {1:+0.00;-0.00} m against the water outside", drawn, p.Now) +
                        (done || float.IsNaN(left) ? "" : string.Format(CultureInfo.InvariantCulture, "; level with it in {0:0.0} real min", left / 60f)) +
                        (p.Over || p.Dammed ? ", then joined to it" : ", then let go");
            }
        }

        private static string Ago(double now, double then)
        {
            // Real minutes since then, never negative.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0} real min ago", Math.Max(0.0, now - then) / 60.0);
        }

        internal static string Describe(Vector3 at)
        {
            bool path = false;
            // Returns null when nothing is drawn or the point lies in no pool's cells.
            Pool p = Any ? Owner(live, at.x, at.z, out path) : null;
            if (p == null) return null;
            string built = BuiltSurfaces.Here(at, p);
            string said = string.Format(CultureInfo.InvariantCulture, "in kept pool {0}{1}, {2:0} m², its bed {3:0.00}: ",
                p.Id, path ? " (the cells it's joined through)" : "", p.Area, p.Bed) + Words(p, at, HydrologyClock.Now) +
                (p.State == Phase.Moving && !p.Merging && p.Now < 0f ? ". A jet runs in through the gap; nothing else moves in it" : ". Nothing moves in its water") +
                (built != null ? ". " + built : "");
            return said;
        }

        internal static string Command(Vector3 at)
        {
            // The server reports its own state. A player's game says what it has heard, then lists
            // the pools within 300 m, nearest first.
            if (ZNet.instance == null) return "pools: not in a world";
            StringBuilder text = new StringBuilder();
            bool server = ZNet.instance.IsServer();
            if (crest) text.Append("pools: NorgerWater draws this game's sea, so no kept pool is drawn here (the server's word is kept, but not drawn)\n");
            if (server) text.Append(KeptPoolsServer.State());
            else if (!ServerShares) text.Append("pools: the server sends no word of kept pools (its Dalvavo is older than this, or the settings haven't come yet): the water here is drawn as before");
            else if (!Enabled.Value) text.Append("pools: the server's [Pools] Enabled is off: it keeps no pools");
            else text.Append(string.Format(CultureInfo.InvariantCulture, "pools: the server's word: {0} kept pool{1} in all", records.Count, records.Count == 1 ? "" : "s"));
            double now = HydrologyClock.Now;
            List<Pool> near = records.Where(p => Vector2.Distance(new Vector2(p.MidX, p.MidZ), new Vector2(at.x, at.z)) < 300f).OrderBy(p => Vector2.Distance(new Vector2(p.MidX, p.MidZ), new Vector2(at.x, at.z))).ToList();
            if (near.Count == 0) text.Append("\n  none within 300 m");
            foreach (Pool p in near)
                text.Append(string.Format(CultureInfo.InvariantCulture, "\n  {0}: ({1:0}, {2:0}), {3:0} m off, {4:0} m², bed {5:0.00}; ", p.Id, p.MidX, p.MidZ, Vector2.Distance(new Vector2(p.MidX, p.MidZ), new Vector2(at.x, at.z)), p.Area, p.Bed)).Append(Words(p, new Vector3(p.MidX, 0f, p.MidZ), now)).Append(string.Format(CultureInfo.InvariantCulture, "; key {0}", p.Key));
            if (server) text.Append(KeptPoolsServer.Looked(at));
            return text.ToString();
        }

        internal static string SelfTest()
        {
            var lines = new List<string> { "pooltest: the kept pools' rules against closed forms" };
            void Check(bool pass, string what) { lines.Add((pass ? "  PASS  " : "  FAIL  ") + what); }

            // Lifts are pinned fully shown for the checks and unpinned in finally, even if a check
            // throws. Each check adds one PASS or FAIL line, and the tail counts the failures.
            shownFor = 1f;
            try
            {
                // (a) a held pool drawn through the lookups, over and under the water round it
                {
                    Pool held = Sample(Phase.Held, 31f, 31.6f);
                    Pool[] pools = new[] { held };
                    float error = 0f, far = 0f;
                    int cases = 0;
                    foreach (float natural in new[] { 30.2f, 30.9f, 31f, 31.4f })
                        foreach (float dam in new[] { 0f, Full, 0.6f, 1.5f })
                        {
                            float Drawn(float x, float z)
                            {
                                float up = Math.Max(dam, UpOver(pools, x, z));
                                return natural - DownOver(pools, x, z, _ => natural, (ux, uz) => Math.Max(dam, UpOver(pools, ux, uz))) + up;
                            }
                            FillNodes(held, natural);
                            // On the cells the drawn level must be exactly the pool's 31. Off them
                            // at (9, 0), outside the grid, it must be the natural level plus the
                            // dam rise, over all sixteen pairs.
                            error = Math.Max(error, Math.Max(Math.Abs(Drawn(0.25f, 0.25f) - 31f), Math.Abs(Drawn(-4.1f, 3.3f) - 31f)));
                            far = Math.Max(far, Math.Abs(Drawn(9f, 0f) - (natural + dam)));
                            cases++;
                        }
                    Check(error < 0.0001f && far < 0.0001f, string.Format(CultureInfo.InvariantCulture, "(a) a pool held at 31.00, through the lookups: drawn at 31.00 on its cells (worst {0:0.000} mm) and as before off them (worst {1:0.000} mm), over and under the water round it, with and without a dam's pool ({2} cases)",
                        error * 1000f, far * 1000f, cases));
                }

                // (b) overtopped over its rim: fills, is joined, then cut off at the rim or lower
                Pool was = Sample(Phase.Held, 30.2f, 30.6f);
                Pool joined = null, cut = null, lower = null;
                string why;
                bool done;
                float left;
                Pool over = Stamped(KeptPoolsServer.Reached(was, 30.6f, 30.7f, 30.7f, 0f, 4f, 2f, 0f, 0.0, 30f, true, out why), 48f);
                float fills = float.NaN;
                if (over != null && over.State == Phase.Moving)
                {
                    Moved(over, 0.0, out done, out fills);
                    joined = KeptPoolsServer.Settled(over, fills + 1.0, 30.7f);
                }
                if (joined != null)
                {
                    joined.LastW = 30.62f;
                    cut = KeptPoolsServer.CutOff(joined, 30.6f, 30.5f, fills + 600.0, 30f, false, out why);
                    joined.LastW = 30.55f;
                    lower = KeptPoolsServer.CutOff(joined, 30.6f, 30.5f, fills + 600.0, 30f, false, out why);
                }
                // The model seconds to fall from 0.5 m to Full with the head capped at 0.1 and k
                // 0.064, by hand at 1 ms steps. The pool's fill time times Speed 48 must match
                // within half a second.
                float byHand = Stepped(0.5f, 0.1f, 0.064f, 0f);
                Check(over != null && over.Over && joined != null && joined.State == Phase.Joined &&
                    cut != null && cut.State == Phase.Held && Math.Abs(cut.Level - 30.6f) < 1e-4f &&
                    lower != null && Math.Abs(lower.Level - 30.55f) < 1e-4f &&
                    Math.Abs(fills * 48f - byHand) < 0.5f,
                    string.Format(CultureInfo.InvariantCulture, "(b) overtopped at 30.70 over a 30.60 rim: fills over it in {0:0.000} s ({1:0.000} s stepping dD/dt = -k min(D, 0.10)^1.5 by hand, {2:0.0} model s), joined, then left at {3:0.00} (the rim), or at {4:0.00} where the water at the pool stood lower", fills, byHand / 48f, byHand,
                        cut != null ? cut.Level : float.NaN, lower != null ? lower.Level : float.NaN));

                // (c) a gap dug in the rim: filling from under, draining from over
                Pool filling = Stamped(KeptPoolsServer.Reached(was, 29.8f, 30.7f, 30.7f, 0f, 2f, 2f, 0f, 0.0, 30f, true, out why), 48f);
                Pool draining = Stamped(KeptPoolsServer.Reached(Sample(Phase.Held, 31.1f, 31.6f), 29.8f, 30.7f, 30.7f, 0f, 2f, 2f, 0f, 0.0, 30f, true, out why), 48f);
                float k = 0.032f;
                float fillByHand = Stepped(0.5f, 0.9f, k, 0f);
                float fillsIn = float.NaN, levelIn = float.NaN, after = float.NaN;
                // For a head never above g, dD/dt = −k D^1.5 integrates to D = 1 / (1/√D0 + k t /
                // 2)². With D0 0.4, k 0.032 and t 60 that is 1 / (1.581 + 0.96)² ≈ 0.155 m.
                float closed = 1f / Sq(1f / Mathf.Sqrt(0.4f) + 0.5f * k * 60f);
                float drainByHand = Stepped(0.4f, 0.4f, k, 60f);
                bool both = filling != null && filling.State == Phase.Moving && draining != null && draining.State == Phase.Moving;
                if (both)
                {
                    Moved(filling, 0.0, out done, out fillsIn);
                    // 1.25 real s at Speed 48 is the 60 model s the closed form uses.
                    after = Moved(draining, 1.25, out done, out left);
                    Moved(draining, 0.0, out done, out levelIn);
                }
                Check(both && !filling.Over && !filling.Dammed && filling.From < 0f &&
                    Math.Abs(fillsIn * 48f - fillByHand) < 0.5f &&
                    draining.From > 0f && Math.Abs(after - closed) < 1e-4f &&
                    Math.Abs(after - drainByHand) < 1e-3f &&
                    Spent(draining, levelIn + 0.1),
                    string.Format(CultureInfo.InvariantCulture, "(c) a 2 m gap: filling from 0.50 m under takes {0:0.000} s ({1:0.000} by hand); draining from 0.40 m over, {2:0.00} cm over after 60 model s ({3:0.00} closed form, {4:0.00} by hand), level and let go after {5:0.00} s", fillsIn, fillByHand / 48f, after * 100f, closed * 100f, drainByHand * 100f, levelIn));

                string bayText;
                Check(KeptPoolsServer.BayTrip(out bayText), "(d) " + bayText);

                // (e) reconnected to a dam's pool it stays joined; to the river alone it is let go
                Pool dammed = Stamped(KeptPoolsServer.Reached(was, 29.8f, 31.5f, 31.5f, 1f, 2f, 2f, 0f, 0.0, 30f, true, out why), 48f);
                Pool river = filling;
                float reached = float.NaN;
                Pool stays = null;
                if (dammed != null && dammed.State == Phase.Moving)
                {
                    Moved(dammed, 0.0, out done, out reached);
                    stays = KeptPoolsServer.Settled(dammed, reached + 1.0, 31.5f);
                }
                Check(dammed != null && dammed.Dammed && !dammed.Over
                      && !Spent(dammed, reached + 1.0)
                      && stays != null && stays.State == Phase.Joined && stays.Dammed
                      && Math.Abs(stays.Rim - 29.8f) < 1e-4f && river != null && Spent(river, fillsIn + 0.1),
                    string.Format(CultureInfo.InvariantCulture, "(e) a basin reconnected to a dam's pool fills to it in {0:0.000} s and stays joined to it (its rim the gap's sill, {1:0.00}); one reconnected to the river alone is let go once level", reached,
                        stays != null ? stays.Rim : float.NaN));

                // (g) a channel dug from a dam's pool, then filled in again
                {
                    KeptPoolsServer.Channel(true, false, out float taken, out float carried, out left, out bool outside);
                    KeptPoolsServer.Channel(true, true, out float again, out left, out float rim, out done);
                    Check(Math.Abs(taken - 31.5f) < 1e-4f && Math.Abs(carried - 1f) < 1e-4f && outside
                          && float.IsNegativeInfinity(again) && Math.Abs(rim - 32f) < 1e-4f,
                        string.Format(CultureInfo.InvariantCulture, "(g) a channel dug from a dam's pool: the basin reached at {0:0.00} ({1:0.00} m of the pool carried in, from a mouth outside it: {2}); filled in, the basin is cut off (reached: {3}), its rim {4:0.00}", taken, carried, outside,
                            float.IsNegativeInfinity(again) ? "no" : "yes", rim));
                }

                string seenText;
                Check(KeptPoolsServer.SeenTrip(out seenText), "(h) " + seenText);

                string fileText;
                Check(KeptPoolsServer.FileTrip(out fileText), "(i) the world's file " + fileText);

                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    lines.Add("  SKIP  (j) the water block's real write and read run only where this game is the server (WorldGenCommand = pooltest, or a game hosting its world): on a player's game the real read would take the test's block as the server's word");
                else
                    Check(RoundTrip(out string writeText),
                        "(j) the water block, through WaterNet's own write and read: " + writeText);

                // (k) the ceiling on the rise
                {
                    // A level asked above the cap stops at the sea plus Dams.Cap and reports the
                    // hit; one under it passes unchanged.
                    float capped = KeptPoolsServer.Cap(30f + Dams.Cap + 2.5f, 30f, out bool hit);
                    float under = KeptPoolsServer.Cap(31f, 30f, out bool hitTo);
                    Check(capped == 30f + Dams.Cap && hit && under == 31f && !hitTo,
                        string.Format(CultureInfo.InvariantCulture, "(k) asked to stand {0:0.0} m over the sea, a pool's level stops at {1:0.0} (said: {2}); 1 m over it, {3:0.0}", Dams.Cap + 2.5f, capped - 30f, hit, under - 30f));
                }

                string damText;
                Check(KeptPoolsServer.DamTrip(out damText), "(l) " + damText);

                // (m) a basin beside a bank: drawn over the bank within 3 m, not past it
                {
                    Pool brim = KeptPoolsServer.BrimSample(out Vector2 onBank, out Vector2 low, out Vector2 off);
                    Pool[] one = new[] { brim };
                    FillNodes(brim, 31f);
                    float upBank = UpOver(one, onBank.x, onBank.y);
                    float upLow = UpOver(one, low.x, low.y);
                    float upOff = UpOver(one, off.x, off.y);
                    float down = DownOver(one, onBank.x, onBank.y, _ => 31f, (ux, uz) => UpOver(one, ux, uz));
                    // The brim cell must draw the held 34.29 over natural 31, a lift of 3.29.
                    // Lower ground and cells past the brim get no lift, and nothing is lowered on
                    // the bank.
                    Check(Math.Abs(upBank - 3.29f) < 0.001f && upLow == 0f && upOff == 0f && down == 0f,
                        string.Format(CultureInfo.InvariantCulture, "(m) a basin held at 34.29 beside a bank at 35.00: drawn at {0:0.00} over the bank within 3 m, the water's own (31.00 + {1:0.00}) over ground lower than it and ({2:0.00}) past 3 m, lowered {3:0.00} there",
                            31f + upBank, upLow, upOff, down));
                }

                // (n) a dam's pool falling past a basin's channel floor
                {
                    string glued = KeptPoolsServer.FallTrip(0.2f, 0, true, out _);
                    string glad = KeptPoolsServer.FallTrip(0.2f, 0, false, out _);
                    string hDrawn = KeptPoolsServer.FallTrip(0.1f, 4, true, out _);
                    string hText = KeptPoolsServer.FallTrip(0.1f, 4, false, out float shown);
                    string rDrawn = KeptPoolsServer.FallTrip(0f, 20, true, out _);
                    string rText = KeptPoolsServer.FallTrip(0f, 20, false, out _);
                    int Made(string looks) { return looks.Count(l => l == 'M'); }
                    int Changed(string looks) { return looks.Count(l => l == 'C'); }
                    bool Let(string looks) { return looks.IndexOf('L') >= 0; }
                    Check(glad == new string('.', 20) && hText.Length == 20 && Made(hText) == 1 && hText[0] == 'M' && !Let(hText)
                          && Changed(hText) == 1 && Math.Abs(shown - 31.95f) < 0.001f && rText == rDrawn && Made(rText) == 1 && !Let(rText) && Changed(rText) == 0
                          && Made(glued) >= 2 && Let(glued) && Made(hDrawn) >= 2 && Let(hDrawn),
                        string.Format(CultureInfo.InvariantCulture, "(n) a dam's pool falling past a basin's channel floor (31.95), 20 looks a letter (M made, L let go, C changed): from the first look 0.20 m a look, x48m {0}, now {1}; ", glued, glad)
                            + string.Format(CultureInfo.InvariantCulture, "standing 4 looks, then 0.10 m a look, x48m {0}, now {1} (held at {2:0.00}); standing, x48m {3}, now {4}",
                            hDrawn, hText, shown, rDrawn, rText));
                }

                string builtText;
                Check(BuiltSurfaces.SelfTest(out builtText), "(o) " + builtText);
                string pondText;
                Check(BuiltSurfaces.PondSelfTest(out pondText), "(p) " + pondText);
                string inText;
                DamBody.Chunk kb;
                Check(BodyTests.PitTest(out inText, out kb), "(ad) " + inText);
                string wavesText;
                Check(BodyTests.WaveTest(out wavesText), "(ae) " + wavesText);
                string highText;
                Check(BuiltSurfaces.HighPoolTest(30f, out highText), "(x) " + highText);
                string digText;
                // These checks run in KeptPoolsServer, BuiltSurfaces and BodyTests, each returning
                // its own line of text.
                Check(KeptPoolsServer.DigTrip(out digText), "(q) " + digText);
                string fillText;
                Check(KeptPoolsServer.FillTrip(out fillText), "(r) " + fillText);
                string outletText;
                Check(KeptPoolsServer.OutletTrip(out outletText), "(s) " + outletText);
                string gateText;
                Check(KeptPoolsServer.GateTrip(out gateText), "(t) " + gateText);
                string olderText;
                Check(KeptPoolsServer.OlderTrip(out olderText), "(v) " + olderText);
                string balanceText;
                Check(KeptPoolsServer.BalanceTrip(out balanceText), "(w) " + balanceText);
                string sillSpillText;
                Check(KeptPoolsServer.SillSpillTrip(out sillSpillText), "(y) " + sillSpillText);
                string sillLevelText;
                Check(KeptPoolsServer.SillLevelTrip(out sillLevelText), "(z) " + sillLevelText);
                string sillNoneText;
                Check(KeptPoolsServer.SillNoneTrip(out sillNoneText), "(aa) " + sillNoneText);
                string threeText;
                Check(KeptPoolsServer.ThreeTrip(out threeText), "(ab) " + threeText);
                string rimDugText;
                Check(KeptPoolsServer.RimDugTrip(out rimDugText), "(ac) " + rimDugText);
            }
            finally { shownFor = float.NaN; }

            int failed = lines.Count(l => l.Contains("FAIL"));
            lines.Add(failed == 0 ? "  nothing failed" : string.Format(CultureInfo.InvariantCulture, "  {0} failed", failed));
            return string.Join("\n", lines);
        }

        private static float Sq(float v) { return v * v; }

        private static Pool Stamped(Pool p, float speed) { if (p != null) p.Speed = speed; return p; }

        /// <summary>
        /// A 22 × 22 grid at -5.5 whose inner 20 × 20 cells are inside: a 10 m square, 100 m², from
        /// -5 to 5. So (0.25, 0.25) and (-4.1, 3.3) are in the pool, and (9, 0) lies off the grid.
        /// </summary>
        private static Pool Sample(Phase state, float level, float rim)
        {
            bool[] inside = new bool[22 * 22];
            for (int j = 1; j <= 20; j++)
                for (int i = 1; i <= 20; i++)
                    inside[j * 22 + i] = true;

            Pool p = new Pool();
            p.Key = WaterKey.Of("KP", 1L, 2L, 3L);
            p.Id = 1;
            p.Cells = Cofferdams.Grid(-5.5f, -5.5f, 22, 22, inside);
            p.Bed = 29.5f;
            p.Area = 100f;
            p.Rim = rim;
            p.State = state;
            p.Level = level;
            return p;
        }

        internal static Pool SampleFor(Phase state, float level, float rim) { return Sample(state, level, rim); }

        internal static void FillNodesFor(Pool p, float natural) { FillNodes(p, natural); }

        internal static byte[] ShapeThree(Pool p) { return Payload(p, 3); }

        /// <summary>
        /// Builds the same lattice layout as Naturals, with every node at the given level, so tests
        /// draw against a flat natural water.
        /// </summary>
        private static void FillNodes(Pool p, float natural)
        {
            p.NX0 = 2f * Mathf.Floor((p.Cells.X0 - 2f) / 2f);
            p.NZ0 = 2f * Mathf.Floor((p.Cells.Z0 - 2f) / 2f);
            p.NW = Mathf.CeilToInt((p.Cells.MaxX + 2f - p.NX0) / 2f) + 1;
            p.NH = Mathf.CeilToInt((p.Cells.MaxZ + 2f - p.NZ0) / 2f) + 1;
            float[] nodes = new float[p.NW * p.NH];
            for (int i = 0; i < nodes.Length; i++) nodes[i] = natural;
            p.Nodes = nodes;
        }

        /// <summary>
        /// A test lookup that does what Tick does for each pool, then draws natural minus the
        /// lowering plus the rise. The rise is never less than the dam level given.
        /// </summary>
        internal static float DrawnFor(Pool[] pools, float x, float z, float natural, float dam, double now)
        {
            Func<float, float, float> up = (ux, uz) => Math.Max(dam, UpOver(pools, ux, uz));
            foreach (Pool p in pools)
            {
                p.Now = p.State == Phase.Moving ? Moved(p, now, out bool done, out float left) : 0f;
                if (p.Flows) p.Here = p.Curve.LevelOf(Stored(p, now));
                p.Carry = p.State != Phase.Held && !p.Merging ? CarryAt(p, up) : 0f;
            }
            float over = Math.Max(dam, UpOver(pools, x, z));
            return natural - DownOver(pools, x, z, _ => natural, up) + over;
        }

        /// <summary>
        /// Euler steps of dD/dt = −k min(D, g)^1.5 at 1 ms. With until above 0 it returns the depth
        /// at that time; otherwise it returns the time to fall to Full.
        /// </summary>
        internal static float Stepped(float d0, float g, float k, float until)
        {
            const double dt = 0.001;
            double d = d0, t = 0.0;
            while (until > 0f ? t < until - dt / 2.0 : d > Full)
            {
                d -= k * Math.Pow(Math.Min(d, g), 1.5) * dt;
                t += dt;
            }
            return until > 0f ? (float)d : (float)t;
        }

        private static bool RoundTrip(out string said)
        {
            // A moving, overtopping sample with one path cell, one brim cell and a NaN Target, so
            // nullable and NaN fields are also carried through.
            Pool p = Sample(Phase.Moving, 30.2f, 30.6f);
            p.Path = new bool[p.Cells.Inside.Length];
            p.Path[3] = true;
            p.Brim = new bool[p.Cells.Inside.Length];
            p.Brim[1] = true;
            p.Over = true;
            p.From = -0.5f;
            p.Peak = 30.9f;
            p.Target = float.NaN;
            // The writer goes round every kept pool: the test's one stands alone for the call,
            // and the records are put back after it.
            var house = new List<Pool>(records);
            ZPackage written = new ZPackage();
            try
            {
                records.Clear();
                records.Add(p);
                WaterNet.Write(written);
            }
            finally
            {
                records.Clear();
                records.AddRange(house);
            }
            Probe = new List<Pool>();
            List<Pool> back, beside;
            try
            {
                // The block is read back as written, then beside an entry of a kind nothing here knows.
                WaterNet.Read(new ZPackage(written.GetArray()));
                back = Probe;
                Probe = new List<Pool>();
                ZPackage alien = new ZPackage();
                alien.Write("water");
                alien.Write(1);
                alien.Write(2);
                alien.Write(99);
                alien.Write(1L);
                alien.Write(1);
                alien.Write(new byte[] { 1, 2, 3 });
                alien.Write(10);
                alien.Write(p.Key.Value);
                alien.Write(p.Id);
                alien.Write(Payload(p));
                WaterNet.Read(new ZPackage(alien.GetArray()));
                beside = Probe;
            }
            finally { Probe = null; }
            // Both reads must give exactly one pool equal to the written one, field by field.
            bool ok = back.Count == 1 && Same(p, back[0]) && beside.Count == 1 && Same(p, beside[0]);
            said = ok
                ? "read back whole, and beside an unknown kind (99) too"
                : string.Format(CultureInfo.InvariantCulture, "{0} pools came back from the real write, {1} beside the unknown kind; {2}",
                    back.Count, beside.Count, back.Count == 1 && !Same(p, back[0]) ? "changed" : "");
            return ok;
        }

        internal static bool Same(Pool a, Pool b)
        {
            // NaN is counted equal to NaN for the fields that may hold it, since NaN == NaN is
            // false.
            bool Eq(float x, float y) { return x == y || (float.IsNaN(x) && float.IsNaN(y)); }
            return a.Key.Equals(b.Key) &&
                a.Cells.X0 == b.Cells.X0 && a.Cells.Z0 == b.Cells.Z0 &&
                a.Cells.W == b.Cells.W && a.Cells.H == b.Cells.H &&
                a.Cells.Inside.SequenceEqual(b.Cells.Inside) &&
                (a.Path == null ? b.Path == null : b.Path != null && a.Path.SequenceEqual(b.Path)) &&
                (a.Brim == null ? b.Brim == null : b.Brim != null && a.Brim.SequenceEqual(b.Brim)) &&
                a.Bed == b.Bed && a.BedX == b.BedX && a.BedZ == b.BedZ && a.Area == b.Area &&
                Eq(a.Rim, b.Rim) && a.RimX == b.RimX && a.RimZ == b.RimZ &&
                a.MouthX == b.MouthX && a.MouthZ == b.MouthZ &&
                a.State == b.State && a.Level == b.Level && a.At == b.At && a.Capped == b.Capped &&
                a.Dammed == b.Dammed && a.Over == b.Over && a.From == b.From && a.Usual == b.Usual &&
                a.Gap == b.Gap && a.Sill == b.Sill && a.GapX == b.GapX && a.GapZ == b.GapZ &&
                    a.InX == b.InX && a.InZ == b.InZ && a.Through == b.Through && a.Speed == b.Speed &&
                    Eq(a.Target, b.Target) && a.Share == b.Share && Eq(a.LastW, b.LastW) && Eq(a.Peak, b.Peak) &&
                    SameReservoir(a, b);
        }

        private static bool SameReservoir(Pool a, Pool b)
        {
            // Two pools without storage match. If only one has a curve, they differ.
            if (a.Curve == null || b.Curve == null) return a.Curve == null && b.Curve == null;
            StorageCurve x = a.Curve, y = b.Curve;
            if (a.Ground != b.Ground || a.V != b.V || a.T != b.T ||
                x.H0 != y.H0 || x.Dh != y.Dh ||
                !x.V.SequenceEqual(y.V) || !x.A.SequenceEqual(y.A) ||
                a.Ways.Length != b.Ways.Length || !a.Ago.SequenceEqual(b.Ago) || !a.Was.SequenceEqual(b.Was) ||
                (a.Course == null ? b.Course != null :
                    b.Course == null || a.Every != b.Every || !a.Course.SequenceEqual(b.Course)))
                return false;
            bool Eq(float u, float v) { return u == v || (float.IsNaN(u) && float.IsNaN(v)); }
            for (int i = 0; i < a.Ways.Length; i++)
            {
                Way wa = a.Ways[i], wb = b.Ways[i];
                if (wa.E.Kind != wb.E.Kind || wa.E.Sill != wb.E.Sill || wa.E.Width != wb.E.Width ||
                    !Eq(wa.E.Soffit, wb.E.Soffit) || wa.E.X != wb.E.X || wa.E.Z != wb.E.Z || !wa.E.To.Equals(wb.E.To) ||
                    !Eq(wa.Tail, wb.Tail) || wa.ToX != wb.ToX || wa.ToZ != wb.ToZ ||
                    wa.Into != wb.Into || wa.InX != wb.InX || wa.InZ != wb.InZ || wa.Owner != wb.Owner || wa.Piece != wb.Piece ||
                    wa.Gate.At != wb.Gate.At || wa.Gate.From != wb.Gate.From || wa.Gate.Opening != wb.Gate.Opening || wa.Gate.Ramp != wb.Gate.Ramp ||
                    (wa.Flow == null ? wb.Flow != null : wb.Flow == null || !wa.Flow.SequenceEqual(wb.Flow)))
                    return false;
            }
            return true;
        }

        internal static void Reset()
        {
            // Clears this game's records, drawing state and built surfaces, and the server side's
            // state too. ServerShares stays false until the next block is read.
            records.Clear();
            live = new Pool[0];
            apart = new Cofferdams.Enclosure[0];
            bend.Clear();
            moving = false;
            ServerShares = false;
            BuiltSurfaces.Clear();
            KeptPoolsServer.Reset();
        }

        /// <summary>
        /// Adapts WaterNet's interfaces onto this class's statics.
        /// </summary>
        private sealed class Provider : IWaterProvider, IWaterRecords
        {
            public bool Any { get { return KeptPools.Any; } }
            public bool Moving { get { return KeptPools.moving; } }

            public void Tick(double now)
            {
                KeptPools.Tick(now);
            }

            public float Up(float x, float z)
            {
                return KeptPools.Up(x, z);
            }

            public bool NeedsBend(long zone)
            {
                // The empty-set test comes first so the common case skips the hash lookup.
                return bend.Count > 0 && bend.Contains(zone);
            }

            public bool Near(long zone)
            {
                return KeptPools.NearZone(zone);
            }

            public void BentAll()
            {
                // Called once WaterNet has rebuilt the marked zones.
                bend.Clear();
            }

            public bool Snap(Vector3[] points, Vector3[] plane, float[] wx, float[] wz, Matrix4x4 toLocal)
            {
                return KeptPools.Snap(points, plane, wx, wz, toLocal);
            }

            public void FlowChanges(List<FlowChange> into)
            {
                KeptPools.FlowChanges(into);
            }

            public Vector2 Jet(float x, float z)
            {
                // Kept pools give WaterNet no current here; Still gives a filling pool's jet on
                // its own.
                return Vector2.zero;
            }

            public void Reset()
            {
                KeptPools.Reset();
            }

            /// <summary>
            /// Tags this provider's entries in the water block; Write stamps it and the reader
            /// routes by it.
            /// </summary>
            public byte Kind { get { return 10; } }

            public void Write(List<WaterEntry> into)
            {
                // One entry per record, in record order, with a freshly packed payload.
                foreach (Pool p in records)
                    into.Add(new WaterEntry { Kind = Kind, Key = p.Key, Id = p.Id, Payload = Payload(p) });
            }

            public void Read(List<WaterEntry> entries)
            {
                // On a player's game, a block identical to the last one read is skipped outright.
                // The running simulation and live pools are left as they were.
                if (Probe == null && ZNet.instance != null && !ZNet.instance.IsServer() && Unchanged(entries))
                {
                    ServerShares = true;
                    return;
                }
                List<Pool> got = new List<Pool>();
                foreach (WaterEntry e in entries)
                {
                    // Parsing stops after MaxPools pools have been kept.
                    if (got.Count >= MaxPools) break;
                    try
                    {
                        Pool p = Parse(e.Key, e.Id, e.Payload);
                        // A later entry with a key already read is dropped. The raw bytes are kept
                        // for the next comparison.
                        if (p != null && !got.Any(o => o.Key.Equals(p.Key))) { p.Sent = e.Payload; got.Add(p); }
                    }
                    catch (Exception) { }
                }
                // A test read ends here without touching the game's records.
                if (Probe != null) { Probe.AddRange(got); return; }
                ZNet n = ZNet.instance;
                if (n == null || n.IsServer()) return;      // the host holds its own over the top
                ServerShares = true;
                var before = ByKey(records);
                records.Clear();
                records.AddRange(got);
                Changed(before);
            }

            private static bool Unchanged(List<WaterEntry> entries)
            {
                // Matches only when count, order, keys, ids and payload bytes are all the same. A
                // record never parsed from a block has no saved bytes and so never matches.
                if (entries.Count != records.Count) return false;
                for (int i = 0; i < entries.Count; i++)
                {
                    Pool p = records[i];
                    byte[] a = p.Sent, b = entries[i].Payload;
                    if (!p.Key.Equals(entries[i].Key) || p.Id != entries[i].Id || a == null || b == null || a.Length != b.Length) return false;
                    for (int k = 0; k < a.Length; k++) if (a[k] != b[k]) return false;
                }
                return true;
            }
        }
    }
}
