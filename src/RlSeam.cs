/*
 * Works out where R&L's water near the player counts as Dalvavo's own and covers each such area
 * with a flat mesh lid drawn in a copy of the ships' mask material. Each stream (a polyline of
 * knots) or lake (an outline and a level) gets a box on a 1 m grid. Plan fills three arrays over
 * that box: a field that is not negative where our level is at most Tol under R&L's there, our
 * level, and the ground. Contour turns the field into the lid. Update drives it all: each frame it
 * replans one queued seam or checks one seam's level, and once a second it rereads the bodies and
 * rebuilds or reboxes the plans. Ground heights are cached per 64 m zone, and SelfTest, KeptTest
 * and GroundCheck hold the pure parts and caches to fixed answers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dalvavo
{
    /// <summary>
    /// All state is static: one set of plans and seams around the local player, replaced whole by
    /// Drop or Reset.
    /// </summary>
    internal static class RlSeam
    {
        /// <summary>
        /// One body's planned grid: (X0, Z0) is the south-west grid point, with NX by NZ points
        /// Step apart, and every array is stored row by row at k = j * NX + i.
        /// </summary>
        internal sealed class Seam
        {
            public string Name;
            public float X0, Z0;
            public int NX, NZ;
            /// <summary>
            /// The field per point: not negative where the water is ours, and below -2 where the
            /// point is too far from the body to be looked at.
            /// </summary>
            public float[] F;
            /// <summary>
            /// Our level and the ground per point, NaN where not read: far points, and ground
            /// outside the field except in the ring next to it.
            /// </summary>
            public float[] Ours, Ground;
            /// <summary>
            /// Points inside the field whose ground came back NaN; Update queues such seams again
            /// every 2 s while this is above zero.
            /// </summary>
            public int Unread;
            /// <summary>
            /// Points where F is not negative; a seam with none stays in its plan but is not
            /// published to `live`.
            /// </summary>
            public int Inside;
            /// <summary>
            /// Root, Renderer and Mesh exist only while a lid is laid, and Unlay clears them.
            /// </summary>
            public GameObject Root;
            public MeshRenderer Renderer;
            public Mesh Mesh;
            /// <summary>
            /// The lid's triangle count, for the state report.
            /// </summary>
            public int Triangles;
        }

        // A body of R&L's water: a stream by its knots, or a lake by its
        // outline and level.
        internal struct Body
        {
            /// <summary>
            /// Knots is set for a stream and Outline for a lake; the code tells the two apart by
            /// Knots != null. Each knot's y is the stream's level there.
            /// </summary>
            public Vector3[] Knots;
            public Vector2[] Outline;
            /// <summary>
            /// Read only for lakes.
            /// </summary>
            public float Level;
            public string Name;
        }

        // The part of a plan that doesn't depend on our level, kept with the
        // plan and carried over to the next box around the same body.
        internal sealed class Shape
        {
            /// <summary>
            /// Per grid point, Half minus the distance to the stream, or the signed distance inside
            /// the lake's outline plus Pad; a value below -2 marks a point Plan skips.
            /// </summary>
            public float[] Near;
            public float[] Theirs;         // each stream's level perpendicular (knots only)
            /// <summary>
            /// Per grid point: for a stream, the smaller of Half minus its distance and what the
            /// other streams leave; for a lake, the same as Near.
            /// </summary>
            public float[] Rest;
            public float[][] Cuts;         // each other lake's, where its outline has one
            /// <summary>
            /// The grid Measure filled, so At can find the same point from a later box.
            /// </summary>
            public float X0, Z0;
            public int NX, NZ;
            /// <summary>
            /// The previous box's shape for the same body, which is copied from point by point;
            /// Shared cuts that shape's own From so only one level is kept.
            /// </summary>
            public Shape From;
        }

        /// <summary>
        /// A body's box and its current seam, kept across rebuilds while the body and its box stay
        /// the same.
        /// </summary>
        private sealed class Planned
        {
            /// <summary>
            /// Index of the body in `near`, so plans match only while `near` holds the same bodies
            /// in the same order.
            /// </summary>
            public int Own;
            /// <summary>
            /// The box, compared exactly in Boxes.
            /// </summary>
            public float X0, Z0;
            public int NX, NZ;
            public Shape Shape;
            public Seam Seam;
            /// <summary>
            /// Time at which Shifted next compares this seam's level.
            /// </summary>
            public float CheckAt;
            /// <summary>
            /// True while in `queue`, so Enqueue never adds the plan twice.
            /// </summary>
            public bool Queued;
        }

        internal const float Tol = 0.05f;         // R&L's level up to this over ours still counts as ours
        internal const float Lift = 0.05f;        // above our level, out of the coplanar test
        /// <summary>
        /// Metres around the player within which bodies are read and to which boxes are clipped.
        /// </summary>
        private const float Reach = 200f;
        internal const float Half = 16f;          // how far a stream's seam reaches to its side
        internal const float Pad = 1f;            // past a lake's outline
        /// <summary>
        /// Grid spacing in metres; Ground caches only whole metres, so points off whole metres are
        /// read by rays.
        /// </summary>
        internal const float Step = 1f;
        private const float Moved = 48f;          // the player moving less than this keeps the plans
        /// <summary>
        /// Depth of our water over the ground below which a point counts as dry.
        /// </summary>
        internal const float Wet = 0.02f;
        private const float Shift = 0.02f;        // a seam redone when the surface under it moved this
        private const float Every = 1f;           // how often each seam's level is looked at
        /// <summary>
        /// Metres the lid's bounds reach below its lowest point.
        /// </summary>
        private const float Deep = 40000f;
        /// <summary>
        /// Render queue given to the lid's mask material.
        /// </summary>
        private const int Queue = 2901;
        /// <summary>
        /// Largest grid a box may have; a bigger box is skipped, e.g. 347 by 347 points (120409).
        /// </summary>
        private const int MaxPoints = 120000;

        /// <summary>
        /// Seams with at least one point inside, rebuilt by Publish; the queries read only these.
        /// </summary>
        static Seam[] live = new Seam[0];
        /// <summary>
        /// One plan per body box around `centre`, in the order of `near`.
        /// </summary>
        static Planned[] planned = new Planned[0];
        static readonly List<Planned> queue = new List<Planned>();
        /// <summary>
        /// Round-robin index into `planned` for the one Shifted check a frame.
        /// </summary>
        static int checkNext;
        /// <summary>
        /// R&amp;L's water stamp the plans were built from; zero forces a read to Build unless
        /// R&amp;L's stamp is itself zero.
        /// </summary>
        static int stamp;
        /// <summary>
        /// Summary of the last Take, shown by State.
        /// </summary>
        static string lastBuild = "not yet";
        /// <summary>
        /// The WorldGenerator the plans were built for; a new instance forces a Build.
        /// </summary>
        static WorldGenerator builtFor;
        /// <summary>
        /// Player position at the last Build; moving more than Moved from it forces another.
        /// </summary>
        static Vector3 centre;
        /// <summary>
        /// The bodies that the plans' Own indices point into.
        /// </summary>
        static Body[] near = new Body[0];
        /// <summary>
        /// `next` paces the once-a-second read, and `retry` paces the requeueing of seams with
        /// unread ground every 2 s.
        /// </summary>
        static float next, retry;
        /// <summary>
        /// Set by the command; null counts as on.
        /// </summary>
        static bool? held;
        /// <summary>
        /// `show` adds the green overlay to lids; `failed` keeps seams off after an exception until
        /// Reset.
        /// </summary>
        static bool show, failed;
        static bool? crest;
        /// <summary>
        /// `lid` is the copied mask material, and `shown` the overlay.
        /// </summary>
        static Material lid, shown;
        /// <summary>
        /// Layer of the ships' mask, given to each lid's GameObject.
        /// </summary>
        static int lidLayer;
        /// <summary>
        /// `downs` is the Downs hash at the last boxing; `plans` counts Again calls and marks which
        /// plan last checked a zone's ground.
        /// </summary>
        static int downs, plans;

        /// <summary>
        /// Looked up once and cached: whether a plugin with this id is loaded.
        /// </summary>
        private static bool Crest => crest ??= BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.norger.valheim.water");
        /// <summary>
        /// Seams run only while no error turned them off, the command hasn't, that plugin isn't
        /// loaded and the game isn't in batch mode.
        /// </summary>
        private static bool On => !failed && (held ?? true) && !Crest && !Application.isBatchMode;

        /// <summary>
        /// Meters for a whole boxing, a single replan and a single Shifted check.
        /// </summary>
        static readonly Perf.Meter buildMeter = Perf.Run("Rivers and Lakes seams worked out (RlSeam: where its water runs into ours; each time R&L's water or the bodies round you change)");
        static readonly Perf.Meter seamMeter = Perf.Run("a Rivers and Lakes seam planned again, main thread (RlSeam: our level moved 2 cm in it, or its ground came in; one a frame)");
        static readonly Perf.Meter checkMeter = Perf.Run("a Rivers and Lakes seam's level looked at (RlSeam.Shifted: each about once a second, one a frame)");

        private const string Usage = "dalvavo seam [on | off | show]: where Rivers and Lakes' water runs into Dalvavo's and Dalvavo's is the water (your game only, until you leave the world)";

        /// <summary>
        /// The same as On, for other classes.
        /// </summary>
        internal static bool Active => On;

        /// <summary>
        /// Counters for the state report, cleared only by Reset.
        /// </summary>
        internal static long Cast, Kept;   // ground heights read by a ray, and read again from what was kept
        /// <summary>
        /// Gives our level through Begin, read as Surface(x, z).
        /// </summary>
        static readonly TideLevels.Survey survey = new TideLevels.Survey();
        /// <summary>
        /// Cached ground per 64 m zone, keyed by CurrentField.Key.
        /// </summary>
        static readonly Dictionary<long, ZoneGround> grounds = new Dictionary<long, ZoneGround>();
        /// <summary>
        /// Reads TerrainComp's m_operations count by reflection; it is null where that field isn't
        /// found, and then Zone never caches.
        /// </summary>
        static readonly AccessTools.FieldRef<TerrainComp, int> editsOf = EditsField();

        /// <summary>
        /// True where any live seam's field is not negative at (x, z); off a seam's grid Read gives
        /// NaN, which fails the test.
        /// </summary>
        internal static bool Yielded(float x, float z)
        {
            foreach (Seam s in live) if (Read(s, s.F, x, z) >= 0f) return true;
            return false;
        }

        // Whether the water at `at` is ours inside a seam, and how deep it is
        // over the ground there.
        internal static bool Water(Vector3 at, out float depth)
        {
            depth = 0f;
            // Seams are tried in order and the first one deep enough wins; a seam whose ground
            // there is unread or too shallow passes the point to the next.
            foreach (Seam s in live)
            {
                if (Read(s, s.F, at.x, at.z) < 0f) continue;
                float g = Read(s, s.Ground, at.x, at.z);
                if (float.IsNaN(g)) continue;
                depth = Read(s, s.Ours, at.x, at.z) - g;
                if (depth > Wet) return true;
            }
            // `depth` may still hold a shallow seam's value here, so it is cleared before
            // returning false.
            depth = 0f;
            return false;
        }

        /// <summary>
        /// The same test against one seam, used by SelfTest.
        /// </summary>
        private static bool Water(Seam s, Vector3 at, out float depth)
        {
            depth = 0f;
            // Written as !(>= 0) so that a NaN from off the grid also returns false.
            if (!(Read(s, s.F, at.x, at.z) >= 0f)) return false;
            float g = Read(s, s.Ground, at.x, at.z);
            if (float.IsNaN(g)) return false;
            depth = Read(s, s.Ours, at.x, at.z) - g;
            return depth > Wet;
        }

        /// <summary>
        /// Bilinear read of a per-point array at world (x, z). It is NaN off the grid and wherever
        /// one of the cell's four corners is NaN.
        /// </summary>
        private static float Read(Seam s, float[] values, float x, float z)
        {
            float fx = (x - s.X0) / Step, fz = (z - s.Z0) / Step;
            if (fx < 0f || fz < 0f || fx > s.NX - 1 || fz > s.NZ - 1) return float.NaN;
            // The clamp puts a point on the last row or column into the last cell with weight 1:
            // NX = 61 and fx = 60 give i = 59 and tx = 1. This needs NX and NZ of at least 2,
            // which Boxes ensures.
            int i = Math.Min((int)fx, s.NX - 2), j = Math.Min((int)fz, s.NZ - 2);
            float tx = fx - i, tz = fz - j;
            int k = j * s.NX + i;
            float south = values[k] + (values[k + 1] - values[k]) * tx;
            float north = values[k + s.NX] + (values[k + s.NX + 1] - values[k + s.NX]) * tx;
            return south + (north - south) * tz;
        }

        // The distance from (x, z) to a stream's polyline, and the stream's
        // level at the nearest point on it.
        internal static float Along(Vector3[] knots, float x, float z, out float level)
        {
            // Each segment's nearest point is the projection clamped to its ends; squared
            // distances are compared and the root is taken once. With fewer than two knots the
            // result is infinity and level stays NaN.
            float best = float.PositiveInfinity; level = float.NaN;
            for (int i = 1; i < knots.Length; i++)
            {
                Vector3 a = knots[i - 1], b = knots[i];
                float dx = b.x - a.x, dz = b.z - a.z;
                // u is the fraction of the way from a to b, and the 1e-6 floor makes a zero-length
                // segment give u = 0 without a division by zero. E.g. a = (0, 0), b = (10, 0) and
                // the point (4, 3) give u = 0.4, distance 3, and a level 0.4 of the way from a.y
                // to b.y.
                float u = Mathf.Clamp01(((x - a.x) * dx + (z - a.z) * dz) / Math.Max(1e-6f, dx * dx + dz * dz));
                float px = x - a.x - u * dx, pz = z - a.z - u * dz;
                float d = px * px + pz * pz;
                // Strict < keeps the earlier segment on a tie, so a point equally near two
                // segments takes the earlier one's level.
                if (d < best) { best = d; level = a.y + u * (b.y - a.y); }
            }
            return Mathf.Sqrt(best);
        }

        /// <summary>
        /// Signed distance to a closed outline, from its nearest edge: positive where
        /// Geometry.Inside holds, negative elsewhere.
        /// </summary>
        internal static float InsideBy(Vector2[] outline, float x, float z)
        {
            float best = float.PositiveInfinity;
            // j trails i, so the last edge joins the final vertex back to the first.
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
            {
                Vector2 a = outline[j], b = outline[i];
                float dx = b.x - a.x, dz = b.y - a.y;
                float u = Mathf.Clamp01(((x - a.x) * dx + (z - a.y) * dz) / Math.Max(1e-6f, dx * dx + dz * dz));
                float px = x - a.x - u * dx, pz = z - a.y - u * dz;
                best = Math.Min(best, px * px + pz * pz);
            }
            float d = Mathf.Sqrt(best);
            return Geometry.Inside(outline, x, z) ? d : -d;
        }

        // Not negative where R&L's level is at most Tol over ours.
        internal static float Ours(float ours, float theirs) => ours + Tol - theirs;

        // The field of body `own` at a point: not negative where its water
        // there is ours.
        internal static float FieldAt(Body[] bodies, int own, float ours, float x, float z)
        {
            // The field is the minimum of its conditions, so it is not negative only where every
            // condition holds.
            Body b = bodies[own];
            float mine;
            if (b.Knots != null)
            {
                // For a stream, R&L's level at the nearest point must be at most Tol over ours,
                // and the point within Half of the stream.
                float l = Along(b.Knots, x, z, out float level);
                mine = Math.Min(Ours(ours, level), Half - l);
                // Each other stream's distance minus this one's goes negative where that stream is
                // nearer, so two streams' fields meet on the line halfway between them.
                for (int i = 0; i < bodies.Length; i++)
                    if (i != own && bodies[i].Knots != null)
                        mine = Math.Min(mine, Along(bodies[i].Knots, x, z, out _) - l);
            }
            else mine = Math.Min(InsideBy(b.Outline, x, z) + Pad, Ours(ours, b.Level));
            // Any other lake whose level is more than Tol over ours is cut out, since -InsideBy is
            // negative inside its outline.
            for (int i = 0; i < bodies.Length; i++)
                if (i != own && bodies[i].Outline != null && Ours(ours, bodies[i].Level) < 0f)
                    mine = Math.Min(mine, -InsideBy(bodies[i].Outline, x, z));
            return mine;
        }

        /// <summary>
        /// Whether any body's field claims the point.
        /// </summary>
        internal static bool OursAt(Body[] bodies, float ours, float x, float z)
        {
            for (int i = 0; i < bodies.Length; i++)
                if (FieldAt(bodies, i, ours, x, z) >= 0f) return true;
            return false;
        }

        /// <summary>
        /// R&amp;L's water at `there` is foreign when it stands more than Tol over the ground,
        /// differs from our level by 3 cm or more, and no body's field makes it ours. Null bodies
        /// skip the last test.
        /// </summary>
        internal static bool Foreign(Body[] bodies, float level, float x, float z, float there, float ground) =>
            there > ground + Tol && Math.Abs(there - level) >= 0.03f && (bodies == null || !OursAt(bodies, level, x, z));

        // The bodies of R&L's water within reach of `at`.
        internal static Body[] BodiesNear(RiversAndLakes.Water water, Vector3 at, float reach)
        {
            // A stream is taken whole once any segment's bounding box, widened by reach + Half,
            // holds `at`; a lake is taken by its outline's box widened by reach + Pad. Rivers come
            // first, then lakes, in the order `water` lists them, and Same compares by that order.
            List<Body> into = new List<Body>();
            foreach (RiversAndLakes.River r in water.Rivers)
            {
                for (int i = 1; i < r.Knots.Length; i++)
                {
                    Vector3 a = r.Knots[i - 1], b = r.Knots[i];
                    float pad = reach + Half;
                    if (at.x >= Math.Min(a.x, b.x) - pad && at.x <= Math.Max(a.x, b.x) + pad && at.z >= Math.Min(a.z, b.z) - pad && at.z <= Math.Max(a.z, b.z) + pad)
                    { into.Add(new Body { Knots = r.Knots, Name = "stream " + r.Id.ToString().Substring(0, 8) }); break; }
                }
            }
            foreach (RiversAndLakes.Lake l in water.Lakes)
            {
                Box(l.Outline, out float ax, out float az, out float bx, out float bz);
                float pad = reach + Pad;
                if (at.x >= ax - pad && at.x <= bx + pad && at.z >= az - pad && at.z <= bz + pad)
                    into.Add(new Body { Outline = l.Outline, Level = l.Level, Name = "lake " + l.Id.ToString().Substring(0, 8) });
            }
            return into.ToArray();
        }

        /// <summary>
        /// The outline's bounding box; an empty outline leaves x0 &gt; x1.
        /// </summary>
        private static void Box(Vector2[] outline, out float x0, out float z0, out float x1, out float z1)
        {
            x0 = z0 = float.MaxValue; x1 = z1 = float.MinValue;
            foreach (Vector2 v in outline)
            { x0 = Math.Min(x0, v.x); x1 = Math.Max(x1, v.x); z0 = Math.Min(z0, v.y); z1 = Math.Max(z1, v.y); }
        }

        // The seam of body `own` of `bodies`, by our level and the ground at a
        // point, over an nx-by-nz piece of the grid from (x0, z0).
        internal static Seam Plan(Body[] bodies, int own, float x0, float z0, int nx, int nz, Func<float, float, float> ours, Func<float, float, float> ground)
        {
            // F, Ours and Ground each hold one entry per grid point, row by row.
            Seam s = new Seam { Name = bodies[own].Name, X0 = x0, Z0 = z0, NX = nx, NZ = nz, F = new float[nx * nz], Ours = new float[nx * nz], Ground = new float[nx * nz] };
            Body b = bodies[own];
            for (int j = 0; j < nz; j++) for (int i = 0; i < nx; i++)
            {
                int k = j * nx + i;
                float x = x0 + i * Step, z = z0 + j * Step;
                float mine;
                if (b.Knots != null)
                {
                    // Distance is tested first: a point more than 2 m past the stream's Half reach
                    // keeps that value as its field, and neither our level nor the ground is read
                    // there.
                    mine = Half - Along(b.Knots, x, z, out _);
                    if (mine < -2f) { s.F[k] = mine; s.Ours[k] = s.Ground[k] = float.NaN; continue; }
                }
                else
                {
                    // For a lake the same cutoff lies 2 m past the Pad margin, 3 m outside the
                    // outline.
                    mine = InsideBy(b.Outline, x, z) + Pad;
                    if (mine < -2f) { s.F[k] = mine; s.Ours[k] = s.Ground[k] = float.NaN; continue; }
                }
                float ow = ours(x, z); s.Ours[k] = ow;
                // Where our level can't be read, the point is outside at -1.
                s.F[k] = float.IsNaN(ow) ? -1f : FieldAt(bodies, own, ow, x, z);
                if (s.F[k] >= 0f)
                {
                    s.Inside++;
                    float g = ground(x, z);
                    s.Ground[k] = g;
                    // Unread counts only inside points, so Update's retry waits on those alone.
                    if (float.IsNaN(g)) s.Unread++;
                }
                else s.Ground[k] = float.NaN;
            }
            // outside the field, the ring next to it has its ground read too
            for (int j = 0; j < nz; j++) for (int i = 0; i < nx; i++)
            {
                int k = j * nx + i;
                // A point outside gets ground only when our level there was read and it lies next
                // to an inside point along a row or column. Read gives NaN when any corner of a
                // cell is NaN, so this ground lets more cells along the field's edge give a depth.
                // These reads don't count in Unread.
                if (s.F[k] >= 0f || !float.IsNaN(s.Ground[k]) || float.IsNaN(s.Ours[k])) continue;
                if ((i > 0 && s.F[k - 1] >= 0f) || (i < nx - 1 && s.F[k + 1] >= 0f) || (j > 0 && s.F[k - nx] >= 0f) || (j < nz - 1 && s.F[k + nx] >= 0f))
                    s.Ground[k] = ground(x0 + i * Step, z0 + j * Step);
            }
            return s;
        }

        // The same, with the parts that don't depend on our level measured
        // once into `shape` and kept there.
        internal static Seam Plan(Body[] bodies, int own, float x0, float z0, int nx, int nz, Func<float, float, float> ours, Func<float, float, float> ground, Shape shape)
        {
            // Gives the same arrays as the plain Plan, bit for bit, as KeptTest checks; the terms
            // that depend only on position come from `shape` instead of being worked out each
            // time.
            Seam s = new Seam { Name = bodies[own].Name, X0 = x0, Z0 = z0, NX = nx, NZ = nz, F = new float[nx * nz], Ours = new float[nx * nz], Ground = new float[nx * nz] };
            Body b = bodies[own];
            // The shape is measured on the first plan for a box and reused afterwards; it is
            // indexed by this box's grid, so it must only be passed with the same box.
            if (shape.Near == null) Measure(bodies, own, x0, z0, nx, nz, shape);
            for (int j = 0; j < nz; j++) for (int i = 0; i < nx; i++)
            {
                int k = j * nx + i;
                float x = x0 + i * Step, z = z0 + j * Step;
                float half = shape.Near[k];
                if (half < -2f) { s.F[k] = half; s.Ours[k] = s.Ground[k] = float.NaN; continue; }
                float ow = ours(x, z); s.Ours[k] = ow;
                if (float.IsNaN(ow)) { s.F[k] = -1f; }
                else
                {
                    // Our level is the only input that changes between plans: a stream compares it
                    // with the kept R&L level at its nearest point, and a lake with its own level.
                    float mine = b.Knots != null ? Math.Min(Ours(ow, shape.Theirs[k]), shape.Rest[k]) : Math.Min(shape.Rest[k], Ours(ow, b.Level));
                    // Which lakes cut depends on our level at each point, so Cut builds a lake's
                    // distances only when the lake first cuts.
                    for (int o = 0; o < bodies.Length; o++)
                        if (o != own && bodies[o].Outline != null && Ours(ow, bodies[o].Level) < 0f)
                            mine = Math.Min(mine, Cut(bodies, o, x0, z0, nx, nz, shape)[k]);
                    s.F[k] = mine;
                }
                if (s.F[k] >= 0f)
                {
                    s.Inside++;
                    float g = ground(x, z);
                    s.Ground[k] = g;
                    if (float.IsNaN(g)) s.Unread++;
                }
                else s.Ground[k] = float.NaN;
            }
            // The same ring of ground reads as in the plain Plan.
            for (int j = 0; j < nz; j++) for (int i = 0; i < nx; i++)
            {
                int k = j * nx + i;
                if (s.F[k] >= 0f || !float.IsNaN(s.Ground[k]) || float.IsNaN(s.Ours[k])) continue;
                if ((i > 0 && s.F[k - 1] >= 0f) || (i < nx - 1 && s.F[k + 1] >= 0f) || (j > 0 && s.F[k - nx] >= 0f) || (j < nz - 1 && s.F[k + nx] >= 0f))
                    s.Ground[k] = ground(x0 + i * Step, z0 + j * Step);
            }
            return s;
        }

        // Each grid point's distance to the body, a stream's level there and
        // what the other streams leave of its field, copied from the shape it
        // was carried from where that one has the same point.
        private static void Measure(Body[] bodies, int own, float x0, float z0, int nx, int nz, Shape shape)
        {
            // Fills Near, Rest and Theirs for the whole box; they depend only on the bodies and
            // the grid point, never on our level.
            Body b = bodies[own];
            shape.Near = new float[nx * nz]; shape.Rest = new float[nx * nz]; shape.Theirs = b.Knots != null ? new float[nx * nz] : null;
            shape.Cuts = new float[bodies.Length][];
            shape.X0 = x0; shape.Z0 = z0; shape.NX = nx; shape.NZ = nz;
            // The previous box's shape, if one was measured.
            Shape from = Shared(shape);
            (float, float, float, float)[] boxes = new (float, float, float, float)[bodies.Length];
            // Each other stream's knot bounding box, so far streams are passed over without
            // walking their knots.
            for (int o = 0; o < bodies.Length; o++) if (bodies[o].Knots != null && bodies[o].Knots.Length > 0)
            {
                float ax = float.MaxValue, az = float.MaxValue, bx = float.MinValue, bz = float.MinValue;
                foreach (Vector3 knot in bodies[o].Knots) { ax = Math.Min(ax, knot.x); bx = Math.Max(bx, knot.x); az = Math.Min(az, knot.z); bz = Math.Max(bz, knot.z); }
                boxes[o] = (ax, az, bx, bz);
            }
            for (int j = 0; j < nz; j++) for (int i = 0; i < nx; i++)
            {
                int k = j * nx + i;
                float x = x0 + i * Step, z = z0 + j * Step;
                // A point that the old box also held, at exactly the same coordinates, takes its
                // values from there; these depend only on the point, so they equal a fresh
                // measure.
                int at = from != null ? At(from, x, z) : -1;
                if (at >= 0) { shape.Near[k] = from.Near[at]; shape.Rest[k] = from.Rest[at]; if (shape.Theirs != null) shape.Theirs[k] = from.Theirs[at]; continue; }
                if (b.Knots != null)
                {
                    float l = Along(b.Knots, x, z, out float level);
                    shape.Near[k] = Half - l;
                    // Far points keep Rest and Theirs at 0; Plan skips them by Near before reading
                    // either.
                    if (shape.Near[k] < -2f) continue;
                    float mine = Half - l;
                    for (int o = 0; o < bodies.Length; o++)
                    {
                        if (o == own || bodies[o].Knots == null) continue;
                        // A stream whose box is more than Half + Pad (17 m) away can't lower
                        // `mine`: its distance is over 17, so its distance minus l exceeds Half
                        // minus l. Skipping it gives exactly what FieldAt gives.
                        float dx = Math.Max(Math.Max(boxes[o].Item1 - x, x - boxes[o].Item3), 0f), dz = Math.Max(Math.Max(boxes[o].Item2 - z, z - boxes[o].Item4), 0f);
                        if (dx * dx + dz * dz > (Half + Pad) * (Half + Pad)) continue;
                        mine = Math.Min(mine, Along(bodies[o].Knots, x, z, out _) - l);
                    }
                    shape.Theirs[k] = level; shape.Rest[k] = mine;
                }
                else { shape.Near[k] = shape.Rest[k] = InsideBy(b.Outline, x, z) + Pad; }
            }
        }

        /// <summary>
        /// The shape to copy from, or null when there is none or it was never measured.
        /// </summary>
        private static Shape Shared(Shape shape)
        {
            Shape from = shape.From;
            if (from == null || from.Near == null) return null;
            from.From = null;         // one level away, or each kept rect keeps the ones it grew from
            return from;
        }

        /// <summary>
        /// Index in `s` of the grid point at exactly (x, z), or -1. Rounding finds the candidate,
        /// and the exact comparison rejects it when the two grids are offset.
        /// </summary>
        private static int At(Shape s, float x, float z)
        {
            int i = (int)Math.Round((x - s.X0) / Step), j = (int)Math.Round((z - s.Z0) / Step);
            if (i < 0 || j < 0 || i >= s.NX || j >= s.NZ || s.X0 + i * Step != x || s.Z0 + j * Step != z) return -1;
            return j * s.NX + i;
        }

        /// <summary>
        /// Minus the signed distance into lake `lake`'s outline at each grid point. It is built
        /// once per shape and lake, and copied from the previous shape where that shape has the
        /// same point.
        /// </summary>
        private static float[] Cut(Body[] bodies, int lake, float x0, float z0, int nx, int nz, Shape shape)
        {
            float[] cut = shape.Cuts[lake];
            if (cut != null) return cut;
            cut = shape.Cuts[lake] = new float[nx * nz];
            // It copies only when the previous shape already built this lake's cut.
            Shape from = (shape.From != null && shape.From.Cuts != null && shape.From.Cuts[lake] != null) ? shape.From : null;
            for (int j = 0; j < nz; j++) for (int i = 0; i < nx; i++)
            {
                int k = j * nx + i;
                // Far points stay at 0 and are never read.
                if (shape.Near[k] < -2f) continue;
                float x = x0 + i * Step, z = z0 + j * Step;
                int at = from != null ? At(from, x, z) : -1;
                cut[k] = at >= 0 ? from.Cuts[lake][at] : -InsideBy(bodies[lake].Outline, x, z);
            }
            return cut;
        }

        // The seam's lid: the marching-squares contour of where the field is
        // not negative, each cell clipped to it, `lift` over our level.
        internal static void Contour(Seam s, float lift, List<Vector3> points, List<int> triangles)
        {
            // Up to eight points per cell: each of the four edges adds its start corner when
            // inside, and a crossing when the sign changes.
            List<Vector3> poly = new List<Vector3>(8);
            // Points are in the seam's local frame, Step per grid index from (X0, Z0); Lay places
            // the mesh's root there.
            for (int j = 0; j + 1 < s.NZ; j++) for (int i = 0; i + 1 < s.NX; i++)
            {
                int a = j * s.NX + i, b = a + 1, c = a + s.NX + 1, d = a + s.NX;
                // A cell whose corners are all outside adds nothing.
                if (s.F[a] < 0f && s.F[b] < 0f && s.F[c] < 0f && s.F[d] < 0f) continue;
                poly.Clear();
                // Walking a, b, c, d round the cell keeps the clipped polygon's points in order
                // round it before the fan is made.
                Clip(s, a, i, j, b, i + 1, j, lift, poly);
                Clip(s, b, i + 1, j, c, i + 1, j + 1, lift, poly);
                Clip(s, c, i + 1, j + 1, d, i, j + 1, lift, poly);
                Clip(s, d, i, j + 1, a, i, j, lift, poly);
                if (poly.Count < 3) continue;
                int at = points.Count;
                points.AddRange(poly);
                // Each cell adds its own points, not shared with its neighbours; the winding at,
                // at + k + 1, at + k is the one SelfTest counts as facing up.
                for (int k = 1; k + 1 < poly.Count; k++) { triangles.Add(at); triangles.Add(at + k + 1); triangles.Add(at + k); }
            }
        }

        /// <summary>
        /// Adds p if inside, then the crossing on p to q if the sign flips; q itself is added by
        /// the next edge's call.
        /// </summary>
        private static void Clip(Seam s, int p, int pi, int pj, int q, int qi, int qj, float lift, List<Vector3> poly)
        {
            float fp = s.F[p], fq = s.F[q];
            if (fp >= 0f) poly.Add(new Vector3(pi * Step, Height(s, p, q, 0f) + lift, pj * Step));
            if ((fp >= 0f) != (fq >= 0f))
            {
                // Linear interpolation to the field's zero: fp = 0.3 and fq = -0.1 give u = 0.75,
                // three quarters of the way to q. The signs differ here, so fp - fq is never 0.
                float u = fp / (fp - fq);
                poly.Add(new Vector3((pi + u * (qi - pi)) * Step, Height(s, p, q, u) + lift, (pj + u * (qj - pj)) * Step));
            }
        }

        /// <summary>
        /// Our level along the edge; an end whose level is NaN takes the other end's, and two NaN
        /// ends give NaN.
        /// </summary>
        private static float Height(Seam s, int p, int q, float t)
        {
            float hp = s.Ours[p], hq = s.Ours[q];
            if (float.IsNaN(hp)) return hq;
            if (float.IsNaN(hq)) return hp;
            return hp + t * (hq - hp);
        }

        // Each frame a queued seam is planned again, or else one seam's level
        // is looked at; once a second the bodies around the player are read.
        internal static void Update(float now)
        {
            // Switched off, whatever is laid is taken down and nothing else runs.
            if (!On) { if (planned.Length > 0 || live.Length > 0) Drop(); return; }
            Player player = Player.m_localPlayer;
            // Nothing runs until the player and the world are in place; plans stay as they are
            // meanwhile.
            if (player == null || ZoneSystem.instance == null || WorldGenerator.instance == null) return;
            try
            {
                // At most one seam is replanned a frame, first in first out; a seam's level is
                // checked only when none is waiting.
                if (queue.Count > 0)
                {
                    Planned first = queue[0]; queue.RemoveAt(0); first.Queued = false;
                    Again(first, now);
                }
                else
                {
                    for (int n = 0; n < planned.Length; n++)
                    {
                        // Walks at most once round the plans from the one after the last checked,
                        // stops at the first that is due, and checks only that one.
                        Planned probe = planned[checkNext = (checkNext + 1) % planned.Length];
                        if (now < probe.CheckAt) continue;
                        long began = checkMeter.Start();
                        probe.CheckAt = now + Every;
                        if (Shifted(probe.Seam)) Enqueue(probe);
                        checkMeter.Stop(began);
                        break;
                    }
                }
                // The rest runs once a second.
                if (now < next) return;
                next = now + 1f;
                // Recent(now, 30f) gives R&L's water or null; with none, every seam is taken down.
                RiversAndLakes.Water water = RiversAndLakes.Recent(now, 30f);
                if (water == null) { if (planned.Length > 0 || live.Length > 0) Drop(); return; }
                Vector3 at = player.transform.position;
                // A full Build runs when R&L's stamp changed, the world generator is a new
                // instance, or the player moved more than Moved across the ground from the last
                // centre. Otherwise a change in Downs only reboxes.
                if (water.Stamp != stamp || !ReferenceEquals(builtFor, WorldGenerator.instance) || new Vector2(at.x - centre.x, at.z - centre.z).magnitude > Moved)
                    Build(water, at, now);
                else if (Downs(near) != downs) Rebox(now);
                else
                {
                    // Otherwise every 2 s each seam with unread ground is queued again, and each
                    // live renderer gets the current materials.
                    if (now >= retry) { retry = now + 2f; foreach (Planned p in planned) if (p.Seam.Unread > 0) Enqueue(p); }
                    Dress();
                }
            }
            catch (Exception ex)
            {
                // Any exception turns seams off for the rest of the world: `failed` holds until
                // Reset, so On stays false.
                failed = true; Drop();
                Status.Write("rivers and lakes seams: off until the world is left, after an error (" + ex.GetBaseException().Message + ")");
            }
        }

        /// <summary>
        /// Appends at the back; a plan already waiting keeps its place.
        /// </summary>
        private static void Enqueue(Planned p) { if (!p.Queued) { p.Queued = true; queue.Add(p); } }

        // The boxes worked out again for the same bodies
        private static void Rebox(float now)
        {
            // Only the boxes are worked out again, since whether knots and lakes lie under our
            // level decides them; kept plans are matched against the new boxes.
            using (buildMeter.Time()) { downs = Downs(near); Take(Boxes(planned, now), now); }
        }

        // A hash of which knots and lakes lie at or under our level.
        private static int Downs(Body[] bodies)
        {
            // Starts at 17 and multiplies by 31, wrapping on overflow. A stream adds k + 1 for
            // each knot at most Tol under our level and 0 otherwise, so which knots they are
            // counts; a lake adds 1 or 0 by our level at its box's centre. These are the tests Box
            // uses.
            int hash = 17;
            foreach (Body b in bodies)
            {
                if (b.Knots != null) { for (int k = 0; k < b.Knots.Length; k++) hash = hash * 31 + (Ours(TideLevels.SurfaceAt(b.Knots[k]), b.Knots[k].y) >= 0f ? k + 1 : 0); }
                else { Box(b.Outline, out float ax, out float az, out float bx, out float bz); hash = hash * 31 + (Ours(TideLevels.SurfaceAt(new Vector3(0.5f * (ax + bx), 0f, 0.5f * (az + bz))), b.Level) >= 0f ? 1 : 0); }
            }
            return hash;
        }

        // The bodies read afresh around `at`, and the plans kept where the
        // bodies are the same ones.
        private static void Build(RiversAndLakes.Water water, Vector3 at, float now)
        {
            using (buildMeter.Time())
            {
                // A rebuild also puts the unread-ground retry 2 s off.
                stamp = water.Stamp; builtFor = WorldGenerator.instance; centre = at; retry = now + 2f;
                Body[] near = BodiesNear(water, at, Reach);
                // Old plans can be matched by index only when the new bodies are the same arrays
                // in the same order; otherwise every plan starts fresh.
                bool same = Same(near, RlSeam.near);
                RlSeam.near = near; downs = Downs(near);
                Take(Boxes(same ? planned : new Planned[0], now), now);
                // Drops cached ground for zones more than five from the new centre.
                Forget(at);
            }
        }

        // Each body's box around the centre, the plan for it kept where the
        // box is the same, else a new one carrying the old shape.
        private static Planned[] Boxes(Planned[] was, float now)
        {
            // For each body: a box on the grid, skipped when empty, under 2 points a side, or over
            // MaxPoints.
            List<Planned> now_ = new List<Planned>();
            for (int own = 0; own < near.Length; own++)
            {
                if (!Box(near[own], centre, out float x0, out float z0, out float x1, out float z1)) continue;
                // Points along each side: a box from 100 to 140 gives nx = 41.
                int nx = (int)Math.Ceiling((x1 - x0) / Step) + 1, nz = (int)Math.Ceiling((z1 - z0) / Step) + 1;
                if (nx < 2 || nz < 2 || nx * nz > MaxPoints) continue;
                // A plan with the same body index and exactly the same box is kept whole, seam and
                // shape.
                Planned p = Array.Find(was, q => q.Own == own && q.X0 == x0 && q.Z0 == z0 && q.NX == nx && q.NZ == nz);
                // Otherwise the new plan's shape points to the old plan's for the same body, so
                // Measure can copy the points they share.
                Planned from = p ?? Array.Find(was, q => q.Own == own);
                now_.Add(p ?? new Planned { Own = own, X0 = x0, Z0 = z0, NX = nx, NZ = nz, Shape = new Shape { From = from != null ? from.Shape : null }, CheckAt = now + Every });
            }
            return now_.ToArray();
        }

        // Seams whose plan is gone are taken down; new plans are planned now,
        // kept ones queued again.
        private static void Take(Planned[] now, float time)
        {
            // Plans not carried into `now` lose their lids and leave the queue.
            foreach (Planned p in planned) if (Array.IndexOf(now, p) < 0) Unlay(p.Seam);
            queue.RemoveAll(p => Array.IndexOf(now, p) < 0);
            // checkNext restarts, as indices now refer to the new array.
            planned = now; checkNext = 0;
            foreach (Planned p in now)
            {
                // New plans are planned at once, unmetered and without a Publish each; kept plans
                // are queued to be replanned one a frame.
                if (p.Seam == null) Again(p, time, false);
                else Enqueue(p);
            }
            // One Publish for the whole set.
            Publish();
            int done = live.Length;
            lastBuild = FormattableString.Invariant($"{done} seams from {near.Length} bodies of Rivers and Lakes' water within {Reach:0} m of ({centre.x:0}, {centre.z:0})");
        }

        // One seam planned afresh and its lid laid in place of the old one.
        private static void Again(Planned p, float now, bool timed = true)
        {
            // Metered and published when called from the queue in Update; Take calls it untimed
            // and publishes once itself.
            long began = timed ? seamMeter.Start() : 0L;
            // A fresh view of our level for this plan.
            TideLevels.Survey view = survey.Begin();
            // Counting plans lets Zone check each zone's heightmap once per plan instead of once
            // per point.
            plans++;
            Seam s = Plan(near, p.Own, p.X0, p.Z0, p.NX, p.NZ, view.Surface, Ground, p.Shape);
            // The new lid is laid before the old one is taken down, and a seam with nothing inside
            // gets no lid.
            if (s.Inside > 0) Lay(s);
            Unlay(p.Seam); p.Seam = s; p.CheckAt = now + Every;
            if (timed) { Publish(); seamMeter.Stop(began); }
        }

        private static void Publish()
        {
            // `live` holds only seams with a point inside, in the order of the plans.
            List<Seam> seams = new List<Seam>(planned.Length);
            foreach (Planned p in planned) if (p.Seam != null && p.Seam.Inside > 0) seams.Add(p.Seam);
            live = seams.ToArray();
            Dress();
        }

        // Whether two reads of the bodies are the same bodies in the same order
        private static bool Same(Body[] a, Body[] b)
        {
            // Knots and outlines are compared by reference, so equal copies in new arrays count as
            // different bodies.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (!ReferenceEquals(a[i].Knots, b[i].Knots) || !ReferenceEquals(a[i].Outline, b[i].Outline) || a[i].Level != b[i].Level) return false;
            return true;
        }

        // A body's box on the grid, within Reach of `at`, or none: a stream's
        // covers the spans with a knot at or under our level, a lake is left
        // out where its level isn't ours.
        private static bool Box(Body b, Vector3 at, out float x0, out float z0, out float x1, out float z1)
        {
            // Starts empty, so a stream with no span near our level leaves x0 > x1 and gets no
            // box.
            x0 = z0 = float.MaxValue; x1 = z1 = float.MinValue;
            float pad;
            if (b.Knots != null)
            {
                pad = Half;
                bool[] shallow = new bool[b.Knots.Length];
                // A knot is shallow where R&L's level there is at most Tol over our level at that
                // knot.
                for (int k = 0; k < b.Knots.Length; k++) shallow[k] = Ours(TideLevels.SurfaceAt(b.Knots[k]), b.Knots[k].y) >= 0f;
                // A span is taken when either of its ends is shallow, and both ends widen the box.
                for (int k = 1; k < b.Knots.Length; k++) if (shallow[k - 1] || shallow[k])
                    foreach (Vector3 v in new[] { b.Knots[k - 1], b.Knots[k] }) { x0 = Math.Min(x0, v.x); x1 = Math.Max(x1, v.x); z0 = Math.Min(z0, v.z); z1 = Math.Max(z1, v.z); }
            }
            else
            {
                // A lake's box reaches 2 m past its outline, 1 m further than its field's Pad.
                pad = 2f;
                foreach (Vector2 v in b.Outline) { x0 = Math.Min(x0, v.x); x1 = Math.Max(x1, v.x); z0 = Math.Min(z0, v.y); z1 = Math.Max(z1, v.y); }
                // A lake is left out when its level is more than Tol over ours at its box's
                // centre; x0 <= x1 skips that read for an empty outline.
                if (x0 <= x1 && Ours(TideLevels.SurfaceAt(new Vector3(0.5f * (x0 + x1), 0f, 0.5f * (z0 + z1))), b.Level) < 0f) return false;
            }
            if (x0 > x1) return false;
            // Clipped to Reach around `at`, then snapped outward to the grid: with Step 1, x0 =
            // 101.4 becomes 101 and x1 = 140.2 becomes 141.
            x0 = Mathf.Floor(Math.Max(x0 - pad, at.x - Reach) / Step) * Step;
            z0 = Mathf.Floor(Math.Max(z0 - pad, at.z - Reach) / Step) * Step;
            x1 = Mathf.Ceil(Math.Min(x1 + pad, at.x + Reach) / Step) * Step;
            z1 = Mathf.Ceil(Math.Min(z1 + pad, at.z + Reach) / Step) * Step;
            // A body wholly beyond Reach on one side clips to x1 <= x0 or z1 <= z0 and is refused.
            return x1 > x0 && z1 > z0;
        }

        private static AccessTools.FieldRef<TerrainComp, int> EditsField()
        {
            // Null when the field can't be found, which turns the ground cache off.
            try { return AccessTools.FieldRefAccess<TerrainComp, int>("m_operations"); }
            catch (Exception) { return null; }
        }

        // One zone's ground heights at whole metres, kept while its heightmap
        // and its count of edits stay the same
        private sealed class ZoneGround { public Heightmap Map; public int Edits; public float[] Heights; public int Checked; }

        /// <summary>
        /// Ground height at (x, z): cached per zone for whole-metre points, and read by a ray
        /// otherwise.
        /// </summary>
        private static float Ground(float x, float z)
        {
            int x0 = (int)Math.Floor(x), z0 = (int)Math.Floor(z);
            // Zones are 64 m wide and centred on multiples of 64: x = 100 gives zx = floor(132 /
            // 64) = 2, a zone starting at 96, and i = 4.
            int zx = (int)Math.Floor((x + 32f) / 64f), zz = (int)Math.Floor((z + 32f) / 64f);
            int i = x0 - (zx * 64 - 32), j = z0 - (zz * 64 - 32);
            // Points off whole metres, and each zone's first row and column (i or j of 0), go to a
            // ray; only i and j from 1 to 63 are cached.
            if (x0 != x || z0 != z || i <= 0 || j <= 0 || i >= 64 || j >= 64) return Ray(x, z);
            ZoneGround g = Zone(zx, zz);
            if (g == null) return Ray(x, z);
            float h = g.Heights[j * 64 + i];
            // A point's first read casts a ray and keeps the result, NaN included; a kept NaN is
            // cast again on the next read.
            if (float.IsNaN(h)) { g.Heights[j * 64 + i] = h = Ray(x, z); }
            else Kept++;
            return h;
        }

        /// <summary>
        /// Counts each cast; NaN where GetGroundHeight finds no ground.
        /// </summary>
        private static float Ray(float x, float z)
        {
            Cast++;
            return ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float w) ? w : float.NaN;
        }

        // A zone's kept ground, checked once a plan; null where its heightmap
        // isn't loaded or is waiting on a rebuild
        private static ZoneGround Zone(int zx, int zz)
        {
            // The key packs the zone; Forget and GroundCheck read x from its high 32 bits and z
            // from its low 32.
            long key = CurrentField.Key(zx, zz);
            grounds.TryGetValue(key, out ZoneGround held);
            // Already checked during this plan, so it is returned without looking at the heightmap
            // again.
            if (held != null && held.Checked == plans) return held;
            Vector3 at = new Vector3(zx * 64f, 0f, zz * 64f);
            // The heightmap is found at the zone's centre; without the reflected edit count no map
            // is looked up, so no zone is cached.
            Heightmap map = editsOf != null ? Heightmap.FindHeightmap(at) : null;
            // A missing heightmap, or one waiting for a rebuild, drops the zone's cache, and its
            // heights go back to rays.
            if (map == null || map.HaveQueuedRebuild()) { grounds.Remove(key); return null; }
            TerrainComp comp = TerrainComp.FindTerrainCompiler(at);
            // With no TerrainComp the count is 0.
            int edits = comp != null ? editsOf(comp) : 0;
            // A different heightmap object or edit count starts the zone over with every height
            // NaN.
            if (held == null || !ReferenceEquals(held.Map, map) || held.Edits != edits)
            {
                held = new ZoneGround { Map = map, Edits = edits, Heights = new float[64 * 64] };
                for (int i = 0; i < held.Heights.Length; i++) held.Heights[i] = float.NaN;
                grounds[key] = held;
            }
            held.Checked = plans;
            return held;
        }

        // Ground kept for zones far from `at` is dropped
        private static void Forget(Vector3 at)
        {
            // A zone is dropped when it lies more than ceil(200 / 64) + 1 = 5 zones from the
            // player's zone along either axis.
            Vector2s c = ZoneSystem.GetZone(at);
            int reach = (int)Math.Ceiling(Reach / 64f) + 1;
            List<long> gone = new List<long>();
            foreach (long key in grounds.Keys) if (Math.Abs((int)(key >> 32) - c.x) > reach || Math.Abs((int)(uint)key - c.y) > reach) gone.Add(key);
            foreach (long key in gone) grounds.Remove(key);
        }

        // Whether our level moved by Shift anywhere in the seam since it was
        // planned, looked at on every other grid point.
        private static bool Shifted(Seam s)
        {
            // Every other point along both axes, a quarter of the grid, is compared with the level
            // the seam was planned at; far points and points with no level are skipped.
            TideLevels.Survey view = survey.Begin();
            for (int j = 0; j < s.NZ; j += 2) for (int i = 0; i < s.NX; i += 2)
            {
                int k = j * s.NX + i;
                if (s.F[k] < -2f || float.IsNaN(s.Ours[k])) continue;
                // Returns at the first point that moved, so the rest of the grid isn't read.
                if (Math.Abs(view.Surface(s.X0 + i * Step, s.Z0 + j * Step) - s.Ours[k]) >= Shift) return true;
            }
            return false;
        }

        private static void Lay(Seam s)
        {
            // Without the ships' mask and without `show` there is nothing to draw with, so no mesh
            // is made; the seam still counts in `live` for the queries.
            if (Lid() == null && !show) return;
            List<Vector3> points = new List<Vector3>();
            List<int> triangles = new List<int>();
            Contour(s, Lift, points, triangles);
            if (triangles.Count == 0) return;
            s.Triangles = triangles.Count / 3;
            s.Mesh = new Mesh { name = "Dalvavo seam " + s.Name };
            // More than 65535 points need 32-bit indices.
            if (points.Count > 65535) s.Mesh.indexFormat = IndexFormat.UInt32;
            s.Mesh.SetVertices(points);
            List<Vector3> normals = new List<Vector3>(points.Count);
            List<Color32> colours = new List<Color32>(points.Count);
            float lo = float.MaxValue, hi = float.MinValue;
            // Every point faces straight up and is white; lo and hi are the lowest and highest lid
            // heights.
            foreach (Vector3 p in points) { normals.Add(Vector3.up); colours.Add(new Color32(255, 255, 255, 255)); lo = Math.Min(lo, p.y); hi = Math.Max(hi, p.y); }
            s.Mesh.SetNormals(normals);
            s.Mesh.SetColors(colours);
            s.Mesh.SetTriangles(triangles, 0);
            float wx = (s.NX - 1) * Step, wz = (s.NZ - 1) * Step;
            // Bounds span the grid's full width and run from Deep + 0.5 m under the lowest point
            // to 0.5 m over the highest: centre (lo - Deep + hi) / 2, height hi - lo + Deep + 1.
            s.Mesh.bounds = new Bounds(new Vector3(0.5f * wx, 0.5f * (lo - Deep + hi), 0.5f * wz), new Vector3(wx, hi - lo + Deep + 1f, wz));
            // Uploaded with the CPU copy released, so the mesh can't be read back after this.
            s.Mesh.UploadMeshData(true);
            s.Root = new GameObject("Dalvavo seam " + s.Name) { layer = lidLayer };
            // Placed at the grid's origin, since the points are local to it.
            s.Root.transform.SetPositionAndRotation(new Vector3(s.X0, 0f, s.Z0), Quaternion.identity);
            s.Root.AddComponent<MeshFilter>().sharedMesh = s.Mesh;
            s.Renderer = s.Root.AddComponent<MeshRenderer>();
            // The lid casts and receives no shadows and uses no probes or motion vectors.
            s.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            s.Renderer.receiveShadows = false;
            s.Renderer.lightProbeUsage = LightProbeUsage.Off;
            s.Renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            s.Renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            s.Renderer.sharedMaterials = Materials();
        }

        // A copy of the ships' mask material, at the lid's own render queue
        private static Material Lid()
        {
            // Made on first need and tried again on each call while WaterMask finds no ships'
            // mask; that call also sets lidLayer.
            if (lid == null)
            {
                Material ships = WaterMask.ShipMask(out lidLayer);
                if (ships != null) { lid = new Material(ships) { name = "Dalvavo seam mask", renderQueue = Queue }; }
            }
            return lid;
        }

        private static Material[] Materials()
        {
            // The mask comes first, then the green overlay when `show` is on.
            List<Material> out_ = new List<Material>(2);
            if (Lid() != null) out_.Add(lid);
            if (show && shown != null) out_.Add(shown);
            return out_.ToArray();
        }

        // Every live seam's renderer given the current materials
        private static void Dress()
        {
            foreach (Seam s in live) if (s.Renderer != null) s.Renderer.sharedMaterials = Materials();
        }

        private static void Drop()
        {
            // Takes down the planned seams and any live ones, then clears plans, queue, bodies and
            // stamp, so the next read rebuilds from nothing.
            foreach (Planned p in planned) Unlay(p.Seam);
            foreach (Seam s in live) Unlay(s);
            planned = new Planned[0]; queue.Clear(); live = new Seam[0]; near = new Body[0]; stamp = 0;
        }

        private static void Unlay(Seam s)
        {
            // The GameObject and Mesh are destroyed and the references cleared, so a seam taken
            // down twice is handled once.
            if (s == null) return;
            if (s.Root != null) UnityEngine.Object.Destroy(s.Root);
            if (s.Mesh != null) UnityEngine.Object.Destroy(s.Mesh);
            s.Root = null; s.Renderer = null; s.Mesh = null;
        }

        // Everything dropped and the settings back to their defaults, for a
        // new world.
        internal static void Reset()
        {
            // Leaves crest and the overlay material as they are.
            Drop(); grounds.Clear(); Cast = Kept = 0; stamp = 0; builtFor = null; near = new Body[0]; downs = 0;
            held = null; show = failed = false; next = retry = 0f;
            // The copied mask material is destroyed; the next Lid call copies the ships' mask
            // again.
            if (lid != null) UnityEngine.Object.Destroy(lid);
            lid = null;
        }

        // the seam at a point, described for the commands
        internal static string Describe(Vector3 at)
        {
            // The first live seam whose field holds the point answers; null when none does.
            foreach (Seam s in live)
            {
                if (!(Read(s, s.F, at.x, at.z) >= 0f)) continue;
                float ow = Read(s, s.Ours, at.x, at.z), g = Read(s, s.Ground, at.x, at.z);
                // Dry ground means our level stands no more than Wet over the ground there.
                return FormattableString.Invariant($"Rivers and Lakes' {s.Name} runs into Dalvavo's water here, which is the water (its level at most {Tol * 100f:0} cm over ours, {ow:0.00}); ") + (float.IsNaN(g) ? "the ground isn't read yet" : ow - g > Wet ? FormattableString.Invariant($"{ow - g:0.0} m deep over the ground as it is now") : "dry ground");
            }
            return null;
        }

        internal static string Command(string word, Vector3 at)
        {
            // `on` and `off` set `held`, `show` toggles the overlay, an empty word only reports,
            // and anything else returns the usage line.
            switch (word)
            {
                case "on": held = true; break;
                case "off": held = false; break;
                // The overlay material is made once, from Sprites/Default, when Shader.Find finds
                // it.
                case "show": show = !show; if (show && shown == null) { Shader s = Shader.Find("Sprites/Default"); if (s != null) shown = new Material(s) { name = "Dalvavo seam (shown)", color = new Color(0.1f, 0.9f, 0.4f, 0.35f) }; } break;
                case "": break;
                default: return Usage;
            }
            // Zeroing next makes the next Update read the bodies, and zeroing stamp makes that
            // read Build.
            stamp = 0; next = 0f;
            if (!On) Drop();
            return State(at);
        }

        private static string State(Vector3 at)
        {
            // Reports why seams are off, first reason first, or else the last build, the lid
            // material, the ground caches and each live seam, then the seam at `at`.
            StringBuilder b = new StringBuilder("seams: ");
            if (Crest) return b.Append("off: NorgerWater draws the sea").ToString();
            if (failed) return b.Append("off after an error (Dalvavo-stream.txt)").ToString();
            if (!(held ?? true)) return b.Append("off in this game (`dalvavo seam on`)").ToString();
            // Asks Recent with the real time since startup.
            if (RiversAndLakes.Recent(Time.realtimeSinceStartup, 30f) == null) return b.Append("no Rivers and Lakes water to meet (not installed, or a version without its API)").ToString();
            b.Append(lastBuild).Append(Lid() != null ? $"; lids with the ships' mask at queue {Queue}" : "; no ships' mask found: the field only, R&L's surface still drawn").Append(show ? "; shown" : "");
            b.Append(FormattableString.Invariant($"; the ground under them: {Cast} rays cast, {Kept} heights read again from what was kept ({grounds.Count} zones kept); {queue.Count} seams waiting to be planned again"));
            foreach (Seam s in live) b.Append(FormattableString.Invariant($"\n  {s.Name}: {s.Inside} m² of grid where ours is the water, {s.X0:0}..{s.X0 + (s.NX - 1) * Step:0} x {s.Z0:0}..{s.Z0 + (s.NZ - 1) * Step:0}, lid {s.Triangles} triangles") + (s.Unread > 0 ? FormattableString.Invariant($", {s.Unread} points of ground not loaded yet") : ""));
            string here = Describe(at);
            return b.Append("\n  here: ").Append(here ?? "not in a seam").ToString();
        }

        // `seamtest` (RlSeam): the pure parts against the geometry, asserted
        internal static string SelfTest()
        {
            // Runs fixed cases through the pure parts, one PASS or FAIL line each, and ends with
            // the failure count.
            List<string> lines = new List<string> { "seamtest (RlSeam's pure parts):" };
            int failures = 0;
            // Local helper: counts a failure and adds the line.
            void Check(bool ok, string what) { if (!ok) failures++; lines.Add((ok ? "  PASS  " : "  FAIL  ") + what); }
            // ---- the word: ours (Tol over theirs at most) or not
            Check(Ours(31.42f, 30f) > 0f && Ours(30f, 30f) > 0f && Ours(30f, 30.04f) > 0f && Ours(30f, 30.06f) < 0f,
                  "R&L's water at or under ours, or up to 5 cm over it, is ours; 6 cm over it is R&L's");
            // ---- a knot's own level, for a stream
            Vector3[] stream = { new Vector3(1489.92f, 39.67f, -287.60f), new Vector3(1487.46f, 32.64f, -293.07f), new Vector3(1485.70f, 31.03f, -296.67f), new Vector3(1482.93f, 30.05f, -303.09f), new Vector3(1482.00f, 30.00f, -313.00f) };
            // A point on a knot: distance 0 and that knot's level.
            float along = Along(stream, 1485.70f, -296.67f, out float level);
            Check(along < 0.001f && Math.Abs(level - 31.03f) < 0.001f, FormattableString.Invariant($"a knot's own level ({level:0.00}, {along:0.000} m off)"));
            // …and a span's: half way between two knots, off to the side
            Vector2 direction = new Vector2(-2.7698975f, -6.419983f).normalized, across = new Vector2(-direction.y, direction.x);
            along = Along(stream, 1484.315f + 3f * across.x, -299.88f + 3f * across.y, out level);
            Check(Math.Abs(along - 3f) < 0.01f && Math.Abs(level - 30.54f) < 0.01f, FormattableString.Invariant($"half way between two knots, 3 m to the side: the middle's level ({level:0.00}, {along:0.00} m off)"));
            Body[] one = { new Body { Knots = stream, Name = "fresh" } };
            // A 61 by 61 grid from (1450, -330), our level a flat 31.42 and the ground a flat
            // 28.2.
            Seam a = Plan(one, 0, 1450f, -330f, 61, 61, (x, z) => 31.42f, (x, z) => 28.2f);
            // the user's `here` points (1477, -308), (1479, -304): ours, where
            // R&L's level at them is within 5 cm over theirs
            Check(Read(a, a.F, 1477f, -308f) >= 0f && Read(a, a.F, 1479f, -304f) >= 0f, "the user's two `here` points (1477, -308), (1479, -304) are ours");
            Check(Read(a, a.F, 1488.5f, -290f) < 0f, "the falls (32.6 to 39.7 m) stay R&L's");
            // the stream's edge, where ours and R&L's cross 5 cm above theirs
            float at = 0.7267087f;
            Vector3 withLift = new Vector3(1487.46f + at * -1.7600098f, 0f, -293.07f + at * -3.6000061f);
            Vector3 drawn = new Vector3(stream[1].x - stream[2].x, 0f, stream[1].z - stream[2].z).normalized;
            Check(Read(a, a.F, withLift.x - 0.3f * drawn.x, withLift.z - 0.3f * drawn.z) >= 0f && Read(a, a.F, withLift.x + 0.3f * drawn.x, withLift.z + 0.3f * drawn.z) < 0f,
                  FormattableString.Invariant($"the seam crosses the stream within 0.3 m of where its level meets ours + 5 cm ({withLift.x:0.0}, {withLift.z:0.0})"));
            // 31.42 - 28.2 = 3.22 m deep.
            Check(Water(a, new Vector3(1477f, 0f, -308f), out float depth) && Math.Abs(depth - 3.22f) < 0.01f, FormattableString.Invariant($"the water there is ours and {depth:0.00} m deep over the ground as it is now"));
            // the seam reaches Half to the side of the stream, and no further
            float end = 1482.2815f;
            Check(Read(a, a.F, end - Half + 0.5f, -310f) >= 0f && Read(a, a.F, end - Half - 0.5f, -310f) < 0f,
                  FormattableString.Invariant($"the seam reaches {Half:0} m to the side of the stream, no further"));
            // Our level is 10 cm under the stream's lowest knot, more than Tol, so no point is
            // ours.
            Seam low = Plan(one, 0, 1450f, -330f, 61, 61, (x, z) => 29.9f, (x, z) => 28.2f);
            Check(low.Inside == 0, FormattableString.Invariant($"the tide out at 29.90 under the stream's end (30.00): no seam ({low.Inside} points)"));
            Seam high = Plan(one, 0, 1450f, -330f, 61, 61, (x, z) => 33f, (x, z) => 28.2f);
            Check(Read(high, high.F, 1487.50f, -293f) >= 0f && Read(high, high.F, 1489.90f, -287.70f) < 0f,
                  "a pond at 33.00: the stream's foot (32.64) is the pond's, the falls' top (39.67) R&L's");
            Check(high.Inside > a.Inside && a.Inside > 0, FormattableString.Invariant($"the pond's seam is larger than the river's ({high.Inside} > {a.Inside} points); lowered again, it's the river's"));
            // the lid faces up, sits Lift over our level, and covers the
            // field's whole cells and little more
            List<Vector3> points = new List<Vector3>();
            List<int> triangles = new List<int>();
            Contour(a, Lift, points, triangles);
            bool up = triangles.Count > 0;
            bool flat = true;
            double area = 0;
            for (int t = 0; t < triangles.Count; t += 3)
            {
                Vector3 p = points[triangles[t]], q = points[triangles[t + 1]], c = points[triangles[t + 2]];
                // z is the cross product of two triangle edges in x and z; a negative one counts
                // as facing up, and -z / 2 is its area.
                float z = (q.x - p.x) * (c.z - p.z) - (q.z - p.z) * (c.x - p.x);
                up &= z < 0 || Math.Abs(z) < 1e-6f;
                area += -0.5 * z;
                flat &= Math.Abs(p.y - (31.42f + Lift)) < 1e-4f;
            }
            Check(up & flat, FormattableString.Invariant($"the lid faces up, {Lift * 100f:0} cm over our level ({triangles.Count / 3} triangles)"));
            int cells = 0;
            for (int j = 0; j + 1 < a.NZ; j++) for (int i = 0; i + 1 < a.NX; i++)
                if (a.F[j * a.NX + i] >= 0 && a.F[j * a.NX + i + 1] >= 0 && a.F[(j + 1) * a.NX + i] >= 0 && a.F[(j + 1) * a.NX + i + 1] >= 0) cells++;
            // The lid must cover at least every cell with all four corners inside, and at most
            // about two more cells per grid point along the sides.
            Check(area >= cells - 1e-3 && area <= cells + 2.0 * (a.NX + a.NZ), FormattableString.Invariant($"the lid's area ({area:0} m²) holds every whole cell inside ({cells}) and little more"));
            // and deterministic: the same inputs draw the same lid
            List<Vector3> again = new List<Vector3>();
            List<int> awhile = new List<int>();
            Contour(Plan(one, 0, 1450f, -330f, 61, 61, (x, z) => 31.42f, (x, z) => 28.2f), Lift, again, awhile);
            bool same = again.Count == points.Count && awhile.Count == triangles.Count;
            for (int i = 0; same && i < points.Count; i++) same = again[i] == points[i];
            Check(same, "the same inputs make the same lid, point for point");
            // two streams side by side: each seam ends on the line between
            // them, where the other's starts
            Vector3[] shifted = Array.ConvertAll(stream, k => new Vector3(k.x - 12f, k.y, k.z));
            Body[] two = { new Body { Knots = stream, Name = "a" }, new Body { Knots = shifted, Name = "b" } };
            Seam under = Plan(two, 0, 1440f, -330f, 71, 61, (x, z) => 31.42f, (x, z) => 28.2f), over = Plan(two, 1, 1440f, -330f, 71, 61, (x, z) => 31.42f, (x, z) => 28.2f);
            bool joined = true;
            for (float zz = -312f; zz <= -304f; zz++)
            {
                // xx lies 6 m west of the first stream's last span at depth zz, on the line
                // between the two streams.
                float xx = (1482.93f + (zz + 303.09f) / (-313f + 303.09f) * (stream[4].x - stream[3].x)) - 6f;
                float fromUnder = Read(under, under.F, xx, zz), fromOver = Read(over, over.F, xx, zz);
                joined &= Math.Abs(fromUnder) < 0.3f && Math.Abs(fromOver) < 0.3f
                    && Read(under, under.F, xx + 2f, zz) >= 0f && Read(over, over.F, xx + 2f, zz) < 0f
                    && Read(over, over.F, xx - 2f, zz) >= 0f && Read(under, under.F, xx - 2f, zz) < 0f;
            }
            Check(joined, "two streams side by side: each seam ends on the line between them, the other's beyond it");
            // a lake higher than ours is cut out of the stream's seam; a lower
            // one is ours
            Vector2[] pool = { new Vector2(1474f, -312f), new Vector2(1480f, -312f), new Vector2(1480f, -306f), new Vector2(1474f, -306f) };
            Seam belted = Plan(new[] { one[0], new Body { Outline = pool, Level = 32f, Name = "high" } }, 0, 1450f, -330f, 61, 61, (x, z) => 31.42f, (x, z) => 28.2f);
            Check(Read(belted, belted.F, 1477f, -309f) < 0f && Read(belted, belted.F, 1482f, -309f) >= 0f, "a lake at 32.00 over our 31.42 stays R&L's inside the stream's seam; beside it, ours");
            Seam low_ = Plan(new[] { new Body { Outline = pool, Level = 31f, Name = "low" } }, 0, 1470f, -316f, 15, 15, (x, z) => 31.42f, (x, z) => 28.2f);
            Check(Read(low_, low_.F, 1477f, -309f) >= 0f && Read(low_, low_.F, 1477f, -305.5f) >= 0f && Read(low_, low_.F, 1477f, -304.5f) < 0f, "a lake at 31.00 under our 31.42 is ours, to 1 m past its outline");
            // a pond backed over a stream: where the stream's level is within
            // 5 cm over the pond's, the pond isn't cut round it
            Vector3[] falls = { new Vector3(1228.10f, 37.87f, -22.05f), new Vector3(1233.27f, 36.63f, -31.55f), new Vector3(1233.09f, 35.49f, -36.51f), new Vector3(1230.12f, 33.26f, -42.83f), new Vector3(1222.16f, 30.73f, -53.11f), new Vector3(1220.90f, 30.00f, -54.67f), new Vector3(1208.39f, 30.00f, -67.61f), new Vector3(1190.00f, 30.00f, -86.00f) };
            Body[] backed = { new Body { Knots = falls, Name = "backed" } };
            // held_ is true if any of these stream points is foreign once the stream's field is
            // counted; the check wants none, while the same points without bodies are foreign.
            bool held_ = Foreign(backed, 35.39f, 1208.39f, -67.61f, 30f, 25.23f) || Foreign(backed, 35.39f, 1222.16f, -53.11f, 30.73f, 30.30f) || Foreign(backed, 35.39f, 1230.12f, -42.83f, 33.26f, 28.00f);
            bool cut = Foreign(null, 35.39f, 1208.39f, -67.61f, 30f, 25.23f) && Foreign(null, 35.39f, 1222.16f, -53.11f, 30.73f, 30.30f);
            Check(!held_ & cut, "a pond at 35.39 over the stream's 30.00-33.26 (its bed 25.2-30.3): not cut round it (cut before: a hole with a 7.2 m edge)");
            Check(Foreign(backed, 35.39f, 1233.27f, -31.55f, 36.63f, 33.00f) && Foreign(backed, 35.39f, 1233.09f, -36.51f, 35.49f, 33.00f), "the stream's 36.63 and 35.49 over the pond's 35.39 (more than 5 cm): still cut round it");
            // The pond's seam over the stream, with the ground at 25.
            Seam backed_ = Plan(backed, 0, 1180f, -95f, 61, 71, (x, z) => 35.39f, (x, z) => 25f);
            int inside = 0, wrong = 0;
            for (int i = 0; i < backed_.F.Length; i++)
            {
                float x = backed_.X0 + i % backed_.NX * Step, z = backed_.Z0 + i / backed_.NX * Step;
                if (Along(falls, x, z, out float theirs) > 3f) continue;   // off the stream
                bool wet = Foreign(backed, 35.39f, x, z, theirs, 25f);
                // A point agrees when its field is negative exactly where Foreign calls R&L's
                // water there foreign.
                if ((backed_.F[i] < 0f) == wet) inside++; else wrong++;
            }
            Check(wrong == 0 && inside > 0, FormattableString.Invariant($"the cut and the seam's lid agree at every grid point within 3 m of the stream ({inside} points, {wrong} not)"));
            lines.Add(failures == 0 ? "  all passed" : $"  {failures} FAILED");
            return string.Join("\n", lines);
        }

        // Plans made with a kept or carried shape against plain ones, bit for
        // bit: field, our level, ground and the lid.
        internal static bool KeptTest(out string said)
        {
            // Each case is planned plainly and through a kept Shape. The second round reuses that
            // Shape with a wavy level and ground full of NaN holes, so kept values meet fresh
            // ones.
            Vector3[] stream = { new Vector3(1489.92f, 39.67f, -287.60f), new Vector3(1487.46f, 32.64f, -293.07f), new Vector3(1485.70f, 31.03f, -296.67f), new Vector3(1482.93f, 30.05f, -303.09f), new Vector3(1482.00f, 30.00f, -313.00f) };
            Vector3[] twin = Array.ConvertAll(stream, k => new Vector3(k.x - 12f, k.y, k.z));
            Vector2[] pool = { new Vector2(1474f, -312f), new Vector2(1480f, -312f), new Vector2(1480f, -306f), new Vector2(1474f, -306f) };
            Vector3[] backing = { new Vector3(1228.10f, 37.87f, -22.05f), new Vector3(1233.27f, 36.63f, -31.55f), new Vector3(1233.09f, 35.49f, -36.51f), new Vector3(1230.12f, 33.26f, -42.83f), new Vector3(1222.16f, 30.73f, -53.11f), new Vector3(1220.90f, 30.00f, -54.67f), new Vector3(1208.39f, 30.00f, -67.61f), new Vector3(1190.00f, 30.00f, -86.00f) };
            Body[] one = { new Body { Knots = stream, Name = "fresh" } };
            Body[] two = { new Body { Knots = stream, Name = "a" }, new Body { Knots = twin, Name = "b" } };
            Body[] three = { new Body { Knots = stream, Name = "a" }, new Body { Outline = pool, Level = 32f, Name = "high" }, new Body { Outline = Array.ConvertAll(pool, v => v + new Vector2(10f, 4f)), Level = 31f, Name = "low" } };
            Body[] backed = { new Body { Knots = backing, Name = "backed" } };
            (string, Body[], int, float, float, int, int, float)[] plans =
            {
                ("a stream, the river at 31.42", one, 0, 1450f, -330f, 61, 61, 31.42f),
                ("... the tide out at 29.90", one, 0, 1450f, -330f, 61, 61, 29.90f),
                ("... a pond at 33.00", one, 0, 1450f, -330f, 61, 61, 33f),
                ("two streams side by side, the first's", two, 0, 1440f, -330f, 71, 61, 31.42f),
                ("... the second's", two, 1, 1440f, -330f, 71, 61, 31.42f),
                ("a stream by a lake at 32.00 and one at 31.00", three, 0, 1450f, -330f, 61, 61, 31.42f),
                ("... the lake at 31.00's own", three, 2, 1478f, -312f, 18, 18, 31.42f),
                ("a pond at 35.39 backed over a stream", backed, 0, 1180f, -95f, 61, 71, 35.39f),
            };
            int moving = 0, cells = 0, points = 0;
            string spoke = null;
            foreach (var p in plans)
            {
                float rest = p.Item8;
                Func<float, float, float> ours = (x, z) => rest;
                Func<float, float, float> ground = (x, z) => 28.2f + 0.37f * Mathf.Sin(0.13f * x) + 0.21f * Mathf.Cos(0.29f * z);
                Func<float, float, float> settled = (x, z) => rest + 0.03f * Mathf.Sin(0.37f * x) + 0.02f * Mathf.Cos(0.21f * z) - 0.017f;
                // Points where floor(x) + floor(z) is a multiple of 7 have no ground.
                Func<float, float, float> wiser = (x, z) => ((int)Math.Floor(x) + (int)Math.Floor(z)) % 7 == 0 ? float.NaN : ground(x, z);
                // One Shape per case, measured in the first round and only read in the second.
                Shape carried = new Shape();
                foreach ((Func<float, float, float> view, Func<float, float, float> held, string what) in new[] { (ours, ground, "first plan"), (settled, wiser, "kept shape") })
                {
                    Seam first = Plan(p.Item2, p.Item3, p.Item4, p.Item5, p.Item6, p.Item7, view, held);
                    Seam again = Plan(p.Item2, p.Item3, p.Item4, p.Item5, p.Item6, p.Item7, view, held, carried);
                    moving++;
                    cells += first.F.Length;
                    // Names the first difference found: counts first, then field, level and
                    // ground, then the lid's points and indices.
                    string fault = first.Inside != again.Inside || first.Unread != again.Unread
                        ? FormattableString.Invariant($"{first.Inside}/{first.Unread} inside/unread, kept {again.Inside}/{again.Unread}")
                        : Differ(first.F, again.F, "field") ?? Differ(first.Ours, again.Ours, "our level") ?? Differ(first.Ground, again.Ground, "ground");
                    if (fault == null)
                    {
                        List<Vector3> a = new List<Vector3>(), b = new List<Vector3>(); List<int> ta = new List<int>(), tb = new List<int>();
                        Contour(first, Lift, a, ta);
                        Contour(again, Lift, b, tb);
                        points += a.Count;
                        bool same = a.Count == b.Count && ta.Count == tb.Count;
                        for (int i = 0; same && i < a.Count; i++) same = Bits(a[i].x, b[i].x) && Bits(a[i].y, b[i].y) && Bits(a[i].z, b[i].z);
                        for (int i = 0; same && i < ta.Count; i++) same = ta[i] == tb[i];
                        if (!same) fault = "the lid";
                    }
                    // Only the first failing case is reported.
                    if (fault != null && spoke == null) spoke = p.Item1 + ", " + what + ": " + fault;
                }
            }
            // a body's box moved: every grid point it shares with the old box
            // holds what a fresh plan gives it
            Vector3[] far = Array.ConvertAll(stream, k => new Vector3(k.x + 40f, k.y, k.z));
            Body[] apart = { new Body { Knots = stream, Name = "a" }, new Body { Knots = twin, Name = "b" }, new Body { Knots = far, Name = "far" } };
            foreach ((string, Body[], int, float, float, int, int) p in new[] { ("a stream's box moved", one, 0, 1450f, -330f, 61, 61), ("a stream by two lakes, its box moved", three, 0, 1450f, -330f, 61, 61), ("three streams, one 40 m off, the box moved", apart, 0, 1440f, -330f, 81, 61) })
            {
                Func<float, float, float> ours = (x, z) => 31.42f + 0.02f * Mathf.Sin(0.30f * x), ground = (x, z) => 28.2f;
                Shape shape = new Shape();
                Plan(p.Item2, p.Item3, p.Item4, p.Item5, p.Item6, p.Item7, ours, ground, shape);
                // The second box starts 7 m further in x and 5 m lower in z, 3 points wider and 4
                // shorter, so it shares part of its grid with the first and carries that part
                // over.
                float x0 = p.Item4 + 7f, z0 = p.Item5 - 5f;
                int nx = p.Item6 + 3, nz = p.Item7 - 4;
                Seam home = Plan(p.Item2, p.Item3, x0, z0, nx, nz, ours, ground);
                Seam carried = Plan(p.Item2, p.Item3, x0, z0, nx, nz, ours, ground, new Shape { From = shape });
                moving++;
                cells += home.F.Length;
                string fault = home.Inside != carried.Inside ? FormattableString.Invariant($"{home.Inside} inside, carried {carried.Inside}") : Differ(home.F, carried.F, "field") ?? Differ(home.Ours, carried.Ours, "our level") ?? Differ(home.Ground, carried.Ground, "ground");
                if (fault != null && spoke == null) spoke = p.Item1 + ": " + fault;
            }
            said = spoke == null
                ? FormattableString.Invariant($"a seam planned with its shape kept, or carried over to a new box, is Plan's, bit for bit: {moving} plans of {plans.Length + 3} seams ({cells} grid points; field, level, ground and the lids' {points} points)")
                : "a seam planned with its shape kept differs from Plan's: " + spoke;
            return spoke == null;
        }

        /// <summary>
        /// Equal bit for bit: both NaN, or the same bits after widening to double, which keeps 0
        /// and -0 apart.
        /// </summary>
        private static bool Bits(float a, float b) =>
            float.IsNaN(a) ? float.IsNaN(b) : BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);

        private static string Differ(float[] a, float[] b, string what)
        {
            // The first index where the arrays differ, with both values in round-trip form.
            for (int i = 0; i < a.Length; i++) if (!Bits(a[i], b[i])) return FormattableString.Invariant($"{what} at point {i}: {a[i]:R} against {b[i]:R}");
            return null;
        }

        // `seamtest` on the ground the seams kept: a sample of the kept heights
        // against what a ray finds there now; null where nothing is kept
        internal static string GroundCheck(out bool ok)
        {
            // Returns null with ok left true when there is no zone system, nothing is kept, or no
            // sampled point could be read.
            ok = true;
            if (ZoneSystem.instance == null || grounds.Count == 0) return null;
            int kept = 0, off = 0, unseen = 0;
            float worst = 0f;
            foreach (KeyValuePair<long, ZoneGround> at in grounds)
            {
                int zx = (int)(at.Key >> 32), zz = (int)(uint)at.Key;
                int sampled = 0;
                float[] held = at.Value.Heights;
                // Every 37th kept height of each zone, up to 400 in all, is read again by a ray.
                for (int i = 0; i < held.Length && kept < 400; i++)
                {
                    if (float.IsNaN(held[i])) continue;
                    if (sampled++ % 37 != 0) continue;
                    // The point's world position from its zone and index, the inverse of Ground's:
                    // i % 64 metres east of the zone's west edge.
                    float x = zx * 64 - 32 + i % 64, z = zz * 64 - 32 + i / 64;
                    if (!ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float u)) { unseen++; continue; }
                    kept++;
                    // Any bit difference counts, and `worst` keeps the largest gap in metres.
                    if (!Bits(u, held[i])) { off++; worst = Math.Max(worst, Math.Abs(u - held[i])); }
                }
            }
            if (kept == 0) return null;
            ok = off == 0;
            return FormattableString.Invariant($"the ground the Rivers and Lakes seams kept ({grounds.Count} zones) is what a ray finds now: {kept - off} of {kept} points the same bits")
                + (off > 0 ? FormattableString.Invariant($", {off} not (worst {worst:0.000} m: dug or loaded again without its count moving?)") : "")
                + (unseen > 0 ? FormattableString.Invariant($"; {unseen} no longer loaded") : "");
        }
    }
}
