/*
 * Draws kept pools and dams' ponds as water bodies of their own and tells the sea sheet where each
 * body takes over. Each call of Ponds drops the state of waters that are gone, then runs One for
 * every dam and pool. One decides through Wanted whether the body should exist and takes it down
 * with Let when it should not. Otherwise Advance either takes in a finished background build or
 * starts a new Task that runs Work on the zones needing a redo, within per-call time budgets. The
 * built bodies are published in `ponds`, which SheetCarries, BodyLevel, BodyShare, BodyFloor and
 * BodyGround read point by point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class BuiltSurfaces
    {
        internal static ConfigEntry<bool> SpillSheets;
        internal const int DrapeSamples = 4;

        private static Material sheetMaterial;
        private static int spillShown;
        private static int solidMask;
        private static int solidsCleared;

        internal static ConfigEntry<bool> Enabled;
        private const float Ahead = 0.1f;   // its rings stand this much over the level, to cover the sea's sheet
        private const float CellSize = 0.5f;
        private const float Calm = 0.05f;
        private const float Rise = 0.15f;   // a pool's surface must stand this far over the river at its level
        /// <summary>
        /// Together with Rise this makes a hysteresis band: a body that is on stays on until it
        /// stands under 0.1 m over the river, but a body that is off only comes on above 0.15 m, so
        /// a level hovering near one threshold does not flip it every call.
        /// </summary>
        private const float Fall = 0.1f;
        private const float Lift = 2f;

        /// <summary>
        /// In NaturalMoved, a change of this much or more in any single natural node marks the
        /// body's natural heights as moved and forces a full rebuild.
        /// </summary>
        private const float NaturalAgain = 0.05f;
        private const int Round4 = 2;
        /// <summary>
        /// Margin in metres that ByWall adds on every side of the dam's wall bounds when it decides
        /// whether a zone lies near the wall.
        /// </summary>
        private const float WallBand = 8f;
        private const double GroundBudget = 3d;
        private const double PutBudget = 3d;
        /// <summary>
        /// The stone and foreign budgets are in milliseconds per Ponds call: Advance compares them
        /// with the Stopwatch ticks spent so far (reset in Ponds), converted by Perf.MsPerTick.
        /// </summary>
        private const double ForeignBudget = 2d;
        private const double StoneBudget = 2d;
        /// <summary>
        /// A zone's stone look is taken again once the built level has moved more than this many
        /// metres since it was last taken.
        /// </summary>
        private const float Settle = 1f;
        /// <summary>
        /// A zone's look at other mods' water is reused for this many seconds before a redo of that
        /// zone takes it again.
        /// </summary>
        private const float ForeignAgain = 10f;
        private const float StoneAgain = 10f;
        private const float StoneUnder = 20f;
        /// <summary>
        /// A finished build whose World differs from this value is thrown away in Advance.
        /// </summary>
        private static int world;
        private static int rayMask;
        private static int pieceMask;
        private static int groundVersions;
        private static string mapSaid;
        private const float FaceAgain = 3f;
        private const int MostTries = 5;
        private const float FaceMoved = 0.25f;
        private const float TailEvery = 1f;

        private static Material water;
        private static Material tintA;
        private static Material tintB;
        /// <summary>
        /// When Material() returns null, Wanted gives this string as the reason the body is not
        /// drawn.
        /// </summary>
        private static string found;
        private static int layer;
        private static int dressing;
        private static int shown;
        private static bool receives;
        private static bool? crest;
        /// <summary>
        /// Per-game override of Enabled: when it has a value, it is used in Wanted instead of the
        /// config entry.
        /// </summary>
        private static bool? held;
        private static bool tint;
        private static bool failed;
        private static Color32? colour;
        private static bool mapped;
        private static float uA;
        private static float uB;
        private static float uC;
        private static float vA;
        private static float vB;
        private static float vC;
        private static float sheetDX;
        private static float sheetDZ;

        private const float Tile = 8f;
        private const int Across = 8;
        private const float UnderFloor = 1f;
        private const float Head = 2f;
        private const float MinHead = 1f;
        private const float MostHead = 3f;
        private const float Deep = 40f;
        private const float High = 8f;
        private const float UnderRiver = 10f;
        private const int MostSpare = 64;

        private static int asking;
        private static MeshRenderer unseen;
        private static Material unseenMaterial;
        private static bool unseenSaid;

        /// <summary>
        /// Returns a FieldRef for the instance field `name` on T only when that field exists, is
        /// not static and is exactly of type F; in every other case it returns null, so callers
        /// must check before use.
        /// </summary>
        private static AccessTools.FieldRef<T, F> Ref<T, F>(string name)
        {
            FieldInfo f = AccessTools.Field(typeof(T), name);
            return f != null && !f.IsStatic && f.FieldType == typeof(F)
                ? AccessTools.FieldRefAccess<T, F>(f) : null;
        }

        /// <summary>
        /// A minimum that ignores NaN: Lowest(NaN, 3) gives 3, and it gives NaN only when both
        /// inputs are NaN, which lets it fold over many values starting from NaN.
        /// </summary>
        private static float Lowest(float a, float b)
        {
            if (float.IsNaN(a)) return b;
            if (float.IsNaN(b)) return a;
            return Math.Min(a, b);
        }

        /// <summary>
        /// Division that rounds down for a positive b, unlike C#'s truncating division:
        /// FloorDiv(-1, 64) = -((1 + 63) / 64) = -1, whereas -1 / 64 gives 0.
        /// </summary>
        private static int FloorDiv(int a, int b)
        {
            return a < 0 ? -((-a + b - 1) / b) : a / b;
        }

        /// <summary>
        /// Wanted keeps dam bodies on the sheet until the rivers' built surface is fully shown,
        /// that is, while the rivers are frozen or thawing.
        /// </summary>
        private static bool RiversWhole { get { return RiverLevels.BuiltShown >= 1f; } }

        private static float NodeAt(Dictionary<long, float[]> zones, float x, float z)
        {
            return DamBody.ZoneNode(zones, x, z);
        }

        private static float PoolNodeAt(float[] nodes, float nx0, float nz0, int nw, int nh, float x, float z)
        {
            return DamBody.PoolNode(nodes, nx0, nz0, nw, nh, x, z);
        }

        /// <summary>
        /// Set while the sea sheet's bends are worked out (TideLevels): only the sheet leaves a body's water to the body;
        /// everywhere else the sheet carries it, so the water there is felt at the pond's level.
        /// </summary>
        [ThreadStatic] internal static bool Drawing;

        /// <summary>
        /// Asked only while Drawing is set, and then only for the pond with this key: the sheet
        /// carries the point unless that body owns it. A key with no built body, or any call
        /// outside Drawing, gets true.
        /// </summary>
        internal static bool SheetCarries(WaterKey key, float x, float z)
        {
            if (!Drawing) return true;
            foreach (var p in ponds)
                if (p.Key.Equals(key)) return p.Own(x, z) == null;
            return true;
        }
        /// <summary>
        /// True when a built body (one in `ponds`) has this key.
        /// </summary>
        internal static bool IsBody(WaterKey key)
        {
            foreach (var p in ponds) if (p.Key.Equals(key)) return true;
            return false;
        }
        /// <summary>
        /// Gives the level the body was built at and the wall line it used. It returns false with
        /// NaN and null unless the body is both on and built.
        /// </summary>
        internal static bool BodyOf(WaterKey key, out float built, out BodyMesh.WallLine line)
        {
            built = float.NaN; line = null;
            if (!pondState.TryGetValue(key, out var p) || !p.On || p.Owned == null) return false;
            built = p.Built; line = p.WallUsed;
            return true;
        }
        /// <summary>
        /// A zone key holds gx in its high 32 bits and gz in its low 32 bits; the zone counts as
        /// touched when any body owns it or one of its eight neighbours.
        /// </summary>
        private static bool BodyTouches(long zone)
        {
            int gx = (int)(zone >> 32), gz = (int)zone;
            foreach (var p in ponds)
                for (int z = -1; z <= 1; z++)
                    for (int x = -1; x <= 1; x++)
                        if (p.Zones.ContainsKey(CurrentField.Key(gx + x, gz + z))) return true;
            return false;
        }

        private static int waterMask;
        private static long groundSpent;
        private static long foreignSpent;
        private static long stoneSpent;

        /// <summary>
        /// Measures the level against the natural node at the dam's point, falling back to d.Floor.
        /// For example, a level of 12.30 over a floor of 12.10 gives 0.20, which is above Rise and
        /// so drawable. Without a level, over is NaN and the comparison is false.
        /// </summary>
        internal static bool Drawable(Dams.Dam d, float level, out float over)
        {
            float floor = NodeAt(d.Natural33, d.X, d.Z);
            if (float.IsNaN(floor)) floor = d.Floor;
            over = d.Holds && !float.IsNaN(level) ? level - floor : float.NaN;
            return d.Holds && over > Rise;
        }
        /// <summary>
        /// A pool is drawable only when it is Still and stands more than Rise over the highest
        /// river node round it; NaN from OverRiver fails the test.
        /// </summary>
        internal static bool Drawable(KeptPools.Pool q, out float over)
        {
            over = OverRiver(q);
            return q.State == KeptPools.Phase.Still && over > Rise;
        }
        /// <summary>
        /// Takes the pool's level minus its highest node, so the margin is measured against the
        /// worst point: nodes {3, 5, 4} with level 5.3 give 0.3. With no nodes the result is NaN.
        /// </summary>
        private static float OverRiver(KeptPools.Pool p)
        {
            float[] n = p.Nodes;
            if (n == null || n.Length == 0) return float.NaN;
            float worst = float.MinValue;
            foreach (float h in n) worst = Math.Max(worst, h);
            return p.Level - worst;
        }


        /// <summary>
        /// Among the bodies that own the point and whose field has a surface there, keeps the
        /// highest level plus field offset. The caller seeds level and any, so this can raise a
        /// value it already holds; the result reports whether any value was found.
        /// </summary>
        private static bool BodyLevel(float x, float z, ref float level, ref bool any)
        {
            foreach (var p in ponds)
            {
                var own = p.Own(x, z);
                if (own != null && own.Field.At(x, z, out var s))
                {
                    float e = p.Level + s;
                    if (!any || e > level) level = e;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Gives the wave of the body with the highest surface at the point. When an owning body
        /// has no surface there, it gives that body's wave held at 0 or more, and it gives 0 when
        /// no body owns the point.
        /// </summary>
        private static float BodyShare(float x, float z)
        {
            float best = 0;
            float wave = 0;
            float edge = -1f;
            bool found = false;
            foreach (var p in ponds)
            {
                var own = p.Own(x, z);
                if (own == null) continue;
                if (own.Field.At(x, z, out var s))
                {
                    float e = p.Level + s;
                    if (!found || e > best)
                    {
                        best = e;
                        wave = own.Field.WaveAt(x, z);
                    }
                    found = true;
                }
                else if (edge < 0f) edge = own.Field.WaveAt(x, z);
            }
            return found ? wave : Math.Max(0f, edge);
        }

        /// <summary>
        /// Gives the lowest cap among the bodies owning the point. The result is NaN when none owns
        /// it or when a cofferdam seals the point.
        /// </summary>
        private static float BodyFloor(float x, float z)
        {
            float f = float.NaN;
            foreach (var p in ponds)
            {
                var own = p.Own(x, z);
                if (own != null) f = Lowest(f, own.Field.Cap(x, z));
            }
            return float.IsNaN(f) || Cofferdams.SealedAt(x, z) ? float.NaN : f;
        }

        // The lowest rim among the bodies.
        private static float BodyGround(float x, float z)
        {
            // Starts as NaN so that Lowest takes the first owner's rim as it is; the result stays
            // NaN when no body owns the point.
            float g = float.NaN;
            foreach (var p in ponds)
            {
                var own = p.Own(x, z);
                if (own != null) g = Lowest(g, own.Field.Lowest(x, z, 1f));
            }
            return g;
        }


        /// <summary>
        /// Runs once per update. The spent counters are reset here, so the stone and foreign
        /// budgets cover one call across all bodies. States whose dam or pool is no longer live are
        /// taken down before the live ones are visited, dams first and then pools.
        /// </summary>
        private static bool Ponds(bool allowed, bool overworld)
        {
            var dams = Dams.Any ? Dams.Live : noDams;
            var pools = KeptPools.Any ? KeptPools.Live : noPools;
            bool changed = false;
            stoneSpent = foreignSpent = groundSpent = 0;
            // A body only runs while its pool does.
            if (pondState.Count > 0)
                foreach (var k in pondState.Keys
                    .Where(k => !dams.Any(d => d.Key.Equals(k)) && !pools.Any(q => q.Key.Equals(k))).ToList())
                {
                    // The keys are copied with ToList first, because removing entries while
                    // enumerating pondState.Keys would throw.
                    changed |= Let(pondState[k]);
                    DropSpill(pondState[k]);
                    pondState.Remove(k);
                }
            foreach (var d in dams) changed |= One(d.Key, d, null, allowed, overworld);
            foreach (var q in pools) changed |= One(q.Key, null, q, allowed, overworld);
            if (groundSpent > 0) Perf.PondGround.Add(groundSpent, -1L);
            // The published array is rebuilt only when some body was built or taken down, and it
            // holds only bodies that are on and built.
            if (changed)
                ponds = pondState.Values.Where(p => p.On && p.Owned != null)
                    .Select(p => p.Owned).ToArray();
            return changed;
        }

        /// <summary>
        /// Keeps one Pond per WaterKey whether a dam or a pool brought it. A new Dam or Pool object
        /// for the same key keeps the existing body unless its footprint or cells changed. A body
        /// switched off is taken down at once; one switched on is built over later calls by
        /// Advance. Spill sheets are kept only for dams.
        /// </summary>
        private static bool One(WaterKey key, Dams.Dam d, KeptPools.Pool q, bool allowed, bool overworld)
        {
            bool changed = false;
            // Its state across both waters, whichever this call came for.
            if (!pondState.TryGetValue(key, out var p))
                pondState[key] = p = new Pond { D = d, P = q };

            if (d != null)
            {
                if (!ReferenceEquals(p.D, d))
                {
                    if (!SameFootprint(p.D, d)) changed |= Let(p);
                    p.D = d;
                }
            }
            else if (q != null && !ReferenceEquals(p.P, q))
            {
                if (!SameCells(p.P, q)) changed |= Let(p);
                p.P = q;
            }

            bool want = Wanted(p);
            if (want != p.On)
            {
                p.On = want;
                if (!want) changed |= Let(p);
            }
            if (!allowed || !want)
            {
                // While not allowed, Let runs on every call, but on a body that is already down it
                // returns false, so changed stays true only for the call that removed it.
                if (!allowed) changed |= Let(p);
                DropSpill(p);
                return changed;
            }

            changed |= Advance(p);
            Move(p);
            ShowPond(p, overworld);
            if (d != null) KeepSpill(p, overworld);
            return changed;
        }

        // Whether this body gets built at all, and why this game gets it or not.
        private static bool Wanted(Pond p)
        {
            // A null reason means the body is wanted. Failure comes first; then the per-game
            // `held` value overrides Enabled. When the body is on, a true Crest still gives a
            // reason; when it is off, the per-game message is used only if held is set to false.
            // As side effects p.Over and p.Why are filled for the show command.
            string why =
                failed ? "an error took the own surfaces away (Dalvavo-stream.txt)"
                : (held ?? Enabled.Value) ? (Crest ? "NorgerWater draws the sea" : null)
                : held is { } no && !no ? "own surfaces are off in this game (`dalvavo ownwater on`)"
                : "[Pools] OwnSurface is off";
            if (why == null && p.D != null)
            {
                var d = p.D;
                float lv = d.Level, fl = NodeAt(d.Natural33, d.X, d.Z);
                if (float.IsNaN(fl)) fl = d.Floor;
                p.Over = d.Holds && !float.IsNaN(lv) ? lv - fl : float.NaN;
                // The threshold depends on p.On: with Over at 0.12 a body that is already on stays
                // on (0.12 is not under Fall), while a body that is off is not started (0.12 is
                // not over Rise).
                why = !d.Holds ? $"its pool isn't worked out ({d.State})"
                    : float.IsNaN(lv) ? "its level isn't worked out here yet"
                    : !RiversWhole ? (Stage.Frozen
                        ? "frozen: the sheet carries it (and Seasonality's ice)"
                        : "thawing: the sheet carries it until it's drawn whole")
                    : float.IsNaN(p.Over) ? "the river's level at the dam isn't worked out here"
                    : (p.On ? p.Over < Fall : p.Over <= Rise)
                        ? FormattableString.Invariant($"it stands only {p.Over:0.00} m over the river at the dam (a body over {Rise:0.00} m, back on the sheet under {Fall:0.00})")
                        : null;
            }
            else if (why == null)
            {
                // A pool that is Joined to outside water or Moving while it fills or drains is
                // left on the sheet; its Over is taken from OverRiver.
                var q = p.P;
                p.Over = OverRiver(q);
                why = q.State == KeptPools.Phase.Joined
                    ? "joined to the water outside: drawn on the sheet with it"
                    : q.State == KeptPools.Phase.Moving
                    ? "filling or draining: drawn on the sheet while it moves"
                    : !KeptPools.ShownWhole ? (Stage.Frozen
                        ? "frozen: the sheet carries it (and Seasonality's ice)"
                        : "thawing: the sheet carries it until it's drawn whole")
                    : float.IsNaN(p.Over) ? "the river's level round it isn't worked out here (over 256 m away)"
                    : (p.On ? p.Over < Fall : p.Over <= Rise)
                        ? FormattableString.Invariant($"it stands only {p.Over:0.00} m over the river beside it (a body over {Rise:0.00} m, back on the sheet under {Fall:0.00})")
                        : null;
            }
            // Only after every other test passes is the material asked for. Any failure there
            // turns into the reason held in `found`.
            if (why == null && Material() == null) why = found;
            p.Why = why;
            return why == null;
        }

        // `true` when `a` and `b` are the same footprint.
        private static bool SameFootprint(Dams.Dam a, Dams.Dam b)
        {
            // Two wall or below masks count as the same when they are the same array, or when both
            // are non-null with equal contents; null against non-null differs.
            bool Same(bool[] x, bool[] y) => x == y || x != null && y != null && x.SequenceEqual(y);

            // When either side lacks a pool storage, or the storage's box or curve differs, the
            // footprints count as different.
            Storage sa = a.Pool, sb = b.Pool;
            if (sa == null || sb == null || sa.X0 != sb.X0 || sa.Z0 != sb.Z0 || sa.W != sb.W || sa.H != sb.H
                || sa.Curve.H0 != sb.Curve.H0 || sa.Curve.Dh != sb.Curve.Dh) return false;
            if (a.BX0 != b.BX0 || a.BZ0 != b.BZ0 || a.BW != b.BW || a.BH != b.BH) return false;
            if (sa.E != sb.E && !sa.E.SequenceEqual(sb.E)) return false;
            return Same(a.Wall, b.Wall) && Same(a.Below, b.Below);
        }

        /// <summary>
        /// A null previous pool always counts as different. Otherwise the cell box, the inside mask
        /// and the brim (both null, or equal contents) must all match.
        /// </summary>
        private static bool SameCells(KeptPools.Pool a, KeptPools.Pool b)
        {
            if (a == null || a.Cells.X0 != b.Cells.X0 || a.Cells.Z0 != b.Cells.Z0
                || a.Cells.W != b.Cells.W || a.Cells.H != b.Cells.H) return false;
            if (!a.Cells.Inside.SequenceEqual(b.Cells.Inside)) return false;
            if (a.Brim != null) return b.Brim != null && a.Brim.SequenceEqual(b.Brim);
            return b.Brim == null;
        }

        // Takes the body down; true when it had one built.
        private static bool Let(Pond p)
        {
            // Before the body is cleared, every zone it had built and that zone's neighbours are
            // marked for bending, so the sheet is reworked where the body stood.
            bool had = p.Owned != null;
            if (had)
                foreach (long zone in p.Owned.Zones.Keys) Bend9(zone);
            foreach (PondZone z in p.Zones.Values) DropZone(z);
            // Meshes of a finished build that was never swapped in are destroyed too.
            if (p.Ready != null)
                foreach (BuiltZone z in p.Ready.Zones.Values)
                    if (z.Mesh != null) UnityEngine.Object.Destroy(z.Mesh);
            p.Zones.Clear();
            p.Owned = null;
            // A running job is let go without waiting; its result is never taken, because Advance
            // only reads p.Job.
            p.Job = null;
            p.Ready = null;
            // The reset leaves no built level, natural snapshot, region, stones or foreign looks,
            // so the next Advance builds the body from nothing.
            p.Built = float.NaN;
            p.Natural = null;
            p.PoolNodes = null;
            p.NaturalSeen = null;
            p.NaturalMoved = false;
            p.Region = null;
            p.RegionFor = float.NaN;
            p.WallUsed = null;
            p.Foreign.Clear();
            p.Stones.Clear();
            p.Face = null;
            p.FaceFor = null;
            p.FaceTries = 0;
            p.Wall = null;
            return had;
        }

        /// <summary>
        /// Adds the zone and its eight neighbours to `bend`.
        /// </summary>
        private static void Bend9(long zone)
        {
            int gx = (int)(zone >> 32), gz = (int)zone;
            for (int z = -1; z <= 1; z++)
                for (int x = -1; x <= 1; x++)
                    bend.Add(CurrentField.Key(gx + x, gz + z));
        }

        /// <summary>
        /// Destroys the zone's root object and mesh, if any, and clears all three references so the
        /// zone can be refilled.
        /// </summary>
        private static void DropZone(PondZone z)
        {
            if (z.Root != null) UnityEngine.Object.Destroy(z.Root);
            if (z.Mesh != null) UnityEngine.Object.Destroy(z.Mesh);
            z.Root = null;
            z.Mesh = null;
            z.Renderer = null;
        }

        // One step of the body's build: takes in a finished job, puts its meshes,
        // or starts a new job for the zones that have to be redone.
        private static bool Advance(Pond p)
        {
            // Only one job runs per body; while it is unfinished this call does nothing more.
            if (p.Job != null)
            {
                if (!p.Job.IsCompleted) return false;
                var job = p.Job;
                p.Job = null;
                // A fault in the worker is thrown again here on the calling thread.
                if (job.IsFaulted) throw job.Exception.GetBaseException();
                Built done = job.Result;
                // A build made for another world is dropped; because Job and Ready are both null,
                // a later call starts a fresh one.
                if (done.World != world) return false;
                Taken(p, done);
                p.Ready = done;
            }
            // While a finished build is ready, this call only puts its meshes and swaps them in,
            // and no new job starts.
            if (p.Ready != null) return Put(p) && Swap(p);
            if (p.D != null)
            {
                FaceOf(p);
                Relay(p);
            }

            float level = p.Level;
            if (float.IsNaN(level)) return false;
            BodyMesh.WallLine[] uppers = Uppers(p);
            // A full rebuild happens when DamBody.Rework says the level moved enough, when the
            // natural heights moved, or when the upper wall lines changed. Otherwise the body
            // keeps its old built level, so that redone zones match the zones that are kept.
            bool all = DamBody.Rework(level, p.Built) || NaturalMoved(p) || !SameUppers(uppers, p.UppersUsed);
            float built = all ? level : p.Built;
            float wet = built + Ahead;
            HashSet<long> region = Region(p, wet);
            if (!Grounds(region, out string waiting))
            {
                p.Waiting = waiting;
                return false;
            }
            p.Waiting = null;
            // Only zones whose ground is loaded are built; they are sorted so that job input and
            // results keep a stable order.
            long[] zones = region.Where(z => grounds.ContainsKey(z)).OrderBy(z => z).ToArray();
            if (zones.Length == 0)
            {
                p.Waiting = "none of its zones loaded here";
                return false;
            }

            var redo = new List<long>();
            var stamps = new Dictionary<long, int>();
            // When the wall object has changed since the last build, zones near the wall are
            // redone even if their ground is unchanged.
            bool wallMoved = !ReferenceEquals(p.Wall, p.WallUsed);
            foreach (long zone in zones)
            {
                int s = GroundStamp(zone);
                stamps[zone] = s;
                // A zone is redone on a full build, when it has never been built, when its ground
                // stamp changed, or when it is near a moved wall.
                if (all || !p.Zones.TryGetValue(zone, out var had) || had.Stamp != s || wallMoved && ByWall(p, zone))
                    redo.Add(zone);
            }

            var stones = p.D != null ? new Dictionary<long, BodyMesh.Stone>() : null;
            if (p.D != null)
            {
                float now = Time.realtimeSinceStartup;
                foreach (long zone in zones)
                {
                    bool known = p.Stones.TryGetValue(zone, out var seen);
                    // A zone's stones are looked at again when they are unknown, older than
                    // StoneAgain, or taken at a built level more than Settle away.
                    if (!known || now - seen.Item3 > StoneAgain || Math.Abs(seen.Item4 - built) > Settle)
                    {
                        // Once the stone budget is spent, a zone that is known and not being
                        // redone keeps its old look. Any other zone makes the whole build wait for
                        // a later call.
                        if (stoneSpent * Perf.MsPerTick > StoneBudget)
                        {
                            if (!redo.Contains(zone) && known) continue;
                            p.Waiting = "the pieces round it still to look at";
                            return false;
                        }
                        long t0 = Stopwatch.GetTimestamp();
                        BodyMesh.Stone stone = StoneIn(zone, built, out ulong sum);
                        stoneSpent += Stopwatch.GetTimestamp() - t0;
                        // If the stones in a zone changed (a new checksum), the zone is redone
                        // even though its ground stamp is the same.
                        if (known && sum != seen.Item2 && !redo.Contains(zone)) redo.Add(zone);
                        seen = (stone, sum, now, built);
                        p.Stones[zone] = seen;
                    }
                    if (redo.Contains(zone) && seen.Item1 != null) stones[zone] = seen.Item1;
                }
            }

            // On a partial build, the neighbours of redone zones are rebuilt as well, so edges
            // meet. Their stones are taken fresh when they are unknown or while the budget lasts;
            // otherwise the old look is reused.
            if (!all && redo.Count > 0)
            {
                foreach (long zone in DamBody.Beside(redo, zones))
                {
                    if (p.D != null)
                    {
                        if (!p.Stones.TryGetValue(zone, out var seen) || stoneSpent * Perf.MsPerTick <= StoneBudget)
                        {
                            long t0 = Stopwatch.GetTimestamp();
                            BodyMesh.Stone stone = StoneIn(zone, built, out ulong sum);
                            stoneSpent += Stopwatch.GetTimestamp() - t0;
                            seen = (stone, sum, Time.realtimeSinceStartup, built);
                            p.Stones[zone] = seen;
                        }
                        if (seen.Item1 != null) stones[zone] = seen.Item1;
                    }
                    redo.Add(zone);
                }
            }

            // A built zone that has left the region still forces a job, even when there is nothing
            // to redo.
            bool dropped = !all && p.Zones.Keys.Any(k => Array.IndexOf(zones, k) < 0);
            if (redo.Count == 0 && !dropped) return false;

            var foreign = new Dictionary<long, bool[]>();
            float asked = Time.realtimeSinceStartup;
            foreach (long zone in redo)
            {
                // Unlike stones, the foreign check has no fallback: once the budget is spent, the
                // whole build waits for the next call.
                if (!p.Foreign.TryGetValue(zone, out var seen) || asked - seen.Item2 > ForeignAgain)
                {
                    if (foreignSpent * Perf.MsPerTick > ForeignBudget)
                    {
                        p.Waiting = "other mods' water round it still to look at";
                        return false;
                    }
                    long t0 = Stopwatch.GetTimestamp();
                    seen = (ForeignIn(zone, built), asked);
                    p.Foreign[zone] = seen;
                    long spent = Stopwatch.GetTimestamp() - t0;
                    foreignSpent += spent;
                    p.ForeignMs = spent * Perf.MsPerTick;
                    Perf.BodyForeign.Add(spent, -1L);
                }
                if (seen.Item1 != null) foreign[zone] = seen.Item1;
            }

            // Ground heights are gathered for the 3×3 neighbourhood of every zone in the region,
            // not only the redone ones, and each key only once.
            var ground = new Dictionary<long, float[]>();
            foreach (long zone in zones)
            {
                int gx = (int)(zone >> 32), gz = (int)zone;
                for (int z = -1; z <= 1; z++)
                    for (int x = -1; x <= 1; x++)
                    {
                        long key = CurrentField.Key(gx + x, gz + z);
                        if (!ground.ContainsKey(key) && grounds.TryGetValue(key, out var g)) ground[key] = g.H;
                    }
            }

            // Everything the worker needs is gathered here on the calling thread, and then handed
            // to Task.Run.
            var ask = new Ask
            {
                Built = built,
                Wet = wet,
                Ground = ground,
                Foreign = foreign,
                Stone = stones,
                Line = p.Wall,
                Uppers = uppers,
                Zones = redo.OrderBy(z => z).ToArray(),
                World = world,
                All = all
            };
            if (p.D != null)
            {
                var d = p.D;
                ask.Pool = d.Pool;
                ask.BX0 = d.BX0;
                ask.BZ0 = d.BZ0;
                // Without a wall the wall box is given zero size.
                ask.BW = d.Wall != null ? d.BW : 0;
                ask.BH = d.Wall != null ? d.BH : 0;
                ask.Wall = d.Wall;
                ask.Below = d.Below;
                // A partial build uses the natural heights the body was last built with, so new
                // zones match old ones; a full build takes the dam's current heights.
                ask.Natural = all ? d.Natural33 : p.Natural;
            }
            else
            {
                var q = p.P;
                ask.Cells = q.Cells;
                ask.Brim = q.Brim;
                ask.PoolNodes = all ? q.Nodes : p.PoolNodes;
                ask.NX0 = q.NX0;
                ask.NZ0 = q.NZ0;
                ask.NW = q.NW;
                ask.NH = q.NH;
            }
            // After a full build is asked for, the current natural data becomes the reference for
            // NaturalMoved, and the moved flag is cleared.
            if (all)
            {
                p.NaturalSeen = p.D != null ? p.D.Natural33 : p.P.Nodes;
                p.NaturalMoved = false;
            }

            // Copied into locals so the worker's closure does not read p, which the calling thread
            // keeps changing.
            var natural = ask.Natural;
            float[] poolNodes = ask.PoolNodes;
            p.Job = Task.Run(() =>
            {
                Built result = Work(ask);
                result.Stamps = stamps;
                result.Natural = natural;
                result.PoolNodes = poolNodes;
                return result;
            });
            // Nothing is built or taken down yet; the job's result is taken in by a later call.
            return false;
        }

        /// <summary>
        /// Folds the versions of the zone's 3×3 ground tiles into one hash, with -1 for a tile that
        /// is not loaded. Any tile loading, unloading or changing version changes the stamp.
        /// </summary>
        private static int GroundStamp(long zone)
        {
            int gx = (int)(zone >> 32), gz = (int)zone;
            int hash = 17;
            for (int z = -1; z <= 1; z++)
                for (int x = -1; x <= 1; x++)
                    hash = hash * 31 + (grounds.TryGetValue(CurrentField.Key(gx + x, gz + z), out var g) ? g.Version : -1);
            return hash;
        }

        private static bool ByWall(Pond p, long zone)
        {
            var d = p.D;
            if (d == null || d.Wall == null) return false;
            // A zone is 64 m wide and centred on its index times 64, widened by 2 m on each side
            // to 68 m. For gx = 1 it spans x 30 to 98, and this is tested for overlap with the
            // wall bounds widened by WallBand.
            float x0 = (int)(zone >> 32) * 64f - 32f - 2f;
            float z0 = (int)zone * 64f - 32f - 2f;
            float size = 68f;
            return x0 < d.BMaxX + WallBand && x0 + size > d.BX0 - WallBand
                && z0 < d.BMaxZ + WallBand && z0 + size > d.BZ0 - WallBand;
        }

        private static bool NaturalMoved(Pond p)
        {
            // The result is cached by reference: until the dam's or pool's natural object changes,
            // the last answer is returned.
            object now = p.D != null ? p.D.Natural33 : p.P.Nodes;
            if (now == p.NaturalSeen) return p.NaturalMoved;
            p.NaturalSeen = now;

            if (p.D != null)
            {
                var was = p.Natural;
                var current = p.D.Natural33;
                // If only one of the two is null, or they are different references while either is
                // null, the heights count as moved.
                if (was == null || current == null)
                    return p.NaturalMoved |= was != current;
                foreach (var kv in current)
                {
                    // Only zones inside the body's current region are compared. A new zone, or any
                    // node that shifted by NaturalAgain or more, sets the flag, and it stays set
                    // until a full build clears it.
                    if (p.Region != null && !p.Region.Contains(kv.Key)) continue;
                    if (!was.TryGetValue(kv.Key, out var old)) return p.NaturalMoved = true;
                    for (int i = 0; i < old.Length; i++)
                        if (Math.Abs(old[i] - kv.Value[i]) >= NaturalAgain) return p.NaturalMoved = true;
                }
                return p.NaturalMoved;
            }

            // Pool nodes are compared with the nodes last built: a null or a length change counts
            // as moved, as does any node that shifted by NaturalAgain or more.
            float[] seen = p.PoolNodes, nodes = p.P.Nodes;
            if (seen == null || nodes == null || seen.Length != nodes.Length)
                return p.NaturalMoved |= seen != nodes;
            for (int i = 0; i < seen.Length; i++)
                if (Math.Abs(seen[i] - nodes[i]) >= NaturalAgain) return p.NaturalMoved = true;
            return p.NaturalMoved;
        }

        /// <summary>
        /// Help text printed for the `dalvavo ownwater` console command.
        /// </summary>
        private const string Usage = "dalvavo ownwater [on | off | show | tint | test]: kept pools and dams' ponds drawn as bodies of their own, in your game until you leave the world: on, off (drawn on the sheet as before, to compare), show (each pool and pond and, where you stand, the drawn level against the felt, what bounds the body there and the sheet under it; their water volumes near you and what each answers where you stand), tint (each chunk see-through orange or blue by its zone, again to hide), test (the bodies' counts, cost, coverage, edges and bits); alone, how each pool and pond stands";
        private static int stamp;
        private static int boxCount;
        private static int made;


        private static bool foreignNear;
        private static bool foreignFailed;
        private static string foreignName;

        private const int Unknown = -2;

        private const float NoWater = -10000f;
    }
}
