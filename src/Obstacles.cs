using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo
{
    /// Rocks, logs and standing things in the water. The current slows against the
    /// upstream face, runs faster round each side and leaves slack water behind.
    /// Each standing piece is a row of discs the flow is deflected round, and a body
    /// whose wake takes speed off the water behind it and turns it across in eddies.
    /// A piece that reaches dry ground on both sides spans the whole stream and stills
    /// the water above and below it instead.
    internal static class Obstacles
    {
        internal static ConfigEntry<bool> Enabled;

        private const float Range = 70f, Cell = 16f;
        /// <summary>
        /// The most a wide lake's zone lets its water stand over its usual level, times, in place of
        /// a river zone's 2.25: a broad pond spreads its flood.
        /// </summary>
        internal const float PondFlow = 1.5f;
        private const float Influence = 4f;
        private const float WakeWidths = 4f;
        private const float Eddy = 2f;
        private const float MaxWake = 60f;
        private const int MaxRow = 16, MaxCircles = 160, MaxBodies = 64;
        private const float ScreenWake = 1f;
        private const float ScreenLead = 0.5f;

        private static WorldGenerator gridFor;
        private static float next;
        private static int mask;

        private static readonly Porous[] noScreens = new Porous[0];
        private static readonly Dictionary<long, Near> none = new Dictionary<long, Near>();
        private static volatile Dictionary<long, Near> grid = none;
        private static readonly Collider[] hits = new Collider[2048];
        private const int RayBudget = 800;            // rays cast against colliders each scan

        // A piece's shape at the waterline is measured once per collider and level and
        // kept for as long as the world keeps and the piece stays where it was measured.
        private static WorldGenerator sectionsFor;
        private static readonly Dictionary<(int, int), Section> sections = new Dictionary<(int, int), Section>();
        private static readonly List<Vector2> cut = new List<Vector2>();
        private static readonly List<Circle> wet = new List<Circle>();

        // How far past its side or below its foot the ground is looked for.
        private const float EndProbe = 0.3f;

        // A run of pieces in a line is merged into one, unless it is longer than this.
        private const float MaxLine = 128f;
        private const int Sections = 24;              // fifteen degrees each

        private static readonly Dictionary<int, (Vector3, bool)> beds = new Dictionary<int, (Vector3, bool)>();

        // The view of each collider, kept for as long as the world keeps.
        private static readonly Dictionary<int, ZNetView> views = new Dictionary<int, ZNetView>();

        internal static void Bind(ConfigFile config) => Enabled = config.Bind("Currents", "Obstacles", true,
            "Rocks, logs, posts and walls standing in the water bend the current round them: it stalls against them, runs faster round their sides and leaves slack water behind.");

        private static long KeyAt(float x, float z) =>
            CurrentField.Key((int)Math.Floor(x / Cell), (int)Math.Floor(z / Cell));

        /// <summary>The grid for the world standing now.</summary>
        private static Dictionary<long, Near> Grid() => gridFor != WorldGenerator.instance ? none : grid;

        /// <summary>
        /// Sweeps the water for standing things close to the camera and rebuilds the grid the
        /// current reads. Once a second.
        /// </summary>
        internal static void Refresh(float now)
        {
            // next is stepped before the work, so a scan that leaves early still waits a second.
            if (now < next) return;
            using Perf.Timed _ = Perf.Obstacles.Time();
            next = now + 1f;

            var cam = Utils.GetMainCamera();
            if (!Enabled.Value || cam == null || ZoneSystem.instance == null) { grid = none; return; }
            if (mask == 0)
                mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            // All caches start over with a new world, or once the sections pass 20000.
            if (sectionsFor != WorldGenerator.instance || sections.Count > 20000) { sections.Clear(); beds.Clear(); views.Clear(); sectionsFor = WorldGenerator.instance; }
            int rays = RayBudget;

            Vector3 p = cam.transform.position;
            // The sweep is centred on the level of the water at the camera.
            float baseY = TideLevels.SurfaceAt(p);
            // A slab 140 m square, reaching from 1.85 m below the camera's water level to 1.35 m
            // above it.
            int n = Physics.OverlapBoxNonAlloc(new Vector3(p.x, baseY - 0.25f, p.z), new Vector3(Range, 1.6f, Range), hits,
                Quaternion.identity, mask, QueryTriggerInteraction.Ignore);

            var circles = new Dictionary<long, List<Circle>>();
            var bodies = new Dictionary<long, List<Body>>();
            var pools = new List<(Vector3 c, Vector2 a, float l, float w)>();
            // Barriers whose reach runs into the swept area are taken from four cells farther out.
            var coffer = Cofferdams.Footprints(p, Range + 4f * Cell).ToList();
            var dams = Dams.Footprints(p, Range + 4f * Cell).ToList();
            var pieces = new List<Piece>();
            var screens = Screens.On ? new Dictionary<ZNetView, float>() : null;
            var porous = new Dictionary<long, List<Porous>>();

            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i];
                if (c == null) continue;
                Bounds world = c.bounds;

                float level = TideLevels.SurfaceAt(world.center);
                if (world.min.y > level + 0.1f) continue;      // entirely above its water: a roof, not something standing in it
                float rise = world.max.y - level;
                if (rise < 0.05f) continue;                    // its top barely clears the water
                if (Moving(c)) continue;

                // A screen's colliders go to the screen alone, never to the obstacles.
                if (screens != null && ScreenOf(c, level, out ZNetView view, out float cover))
                {
                    screens[view] = cover;
                    continue;
                }

                float[] rim = null;
                bool box = c is BoxCollider;
                // Boxes are read from their own size; anything else is cast at with rays.
                if (!(box ? Footprint(c, out Vector3 centre, out Vector2 along, out float length, out float width)
                          : Waterline(c, level, ref rays, out centre, out along, out length, out width, out rim))) continue;
                if (width < 0.1f || length > 40f) continue;             // too thin to matter, or too long to be one thing

                // Two colliders of the same piece at the same place and size count once.
                bool doubled = false;
                // The same place and size within half a meter, with axes within about 18° either
                // way round.
                foreach (var pool in pools)
                {
                    if (Math.Abs(pool.c.x - centre.x) < 0.5f && Math.Abs(pool.c.z - centre.z) < 0.5f
                        && Math.Abs(pool.l - length) < 0.5f && Math.Abs(pool.w - width) < 0.5f
                        && Math.Abs(Vector2.Dot(pool.a, along)) > 0.95f)
                    { doubled = true; break; }
                }
                if (doubled) continue;

                // Inside a cofferdam or on a dam's wall: that stands for it.
                bool went = false;
                foreach (var kept in coffer) if (In(kept, centre)) { went = true; break; }
                if (went) continue;
                if (dams.Count > 0 && Dams.OnWall(centre, 1f)) continue;

                pools.Add((centre, along, length, width));
                // Boxes are gathered to be merged into lines first.
                if (box) pieces.Add(new Piece { Centre = centre, Along = along, Length = length, Width = width, Name = c.transform.root.name, Whole = Math.Max(world.size.x, world.size.z), Level = level, Bed = OnBed(c, world) });
                else Add(centre, along, length, width, rim, false, c.transform.root.name, Math.Max(world.size.x, world.size.z), level, false, false, circles, bodies);
            }
            foreach (var pool in Lines(pieces))
                Add(pool.Centre, pool.Along, pool.Length, pool.Width, null, true, pool.Name, pool.Whole, pool.Level, false, pool.Bed && pool.Length >= 2f, circles, bodies);

            foreach (var (cc, ca, cl, cw, cn) in coffer)
                Add(cc, ca, cl, cw, null, true, $"cofferdam {cn}", Math.Max(cl, cw), baseY, true, true, circles, bodies);
            foreach (var (dc, da, dl, dw, dn, closes, dam) in dams)
                Add(dc, da, dl, dw, null, true, $"dam {dn}", Math.Max(dl, dw), TideLevels.SurfaceAt(dc), true, false, circles, bodies, closes, dam);

            if (screens != null)
                foreach (var s in screens)
                {
                    var z = s.Key;
                    if (z == null || !z.IsValid() || !Screens.Face(z.GetZDO().GetPrefab(), z.transform,
                        out Vector3 centre, out Vector2 along, out float length, out float width)) continue;

                    // Keep goes from 0.5 when shut to 1 when fully open. A screen 40% open lets
                    // through 70%.
                    var screen = new Porous { X = centre.x, Z = centre.z, AX = along.x, AZ = along.y, HalfLength = 0.5f * length, HalfWidth = 0.5f * width, Open = s.Value, Keep = 1f - 0.5f * (1f - Mathf.Clamp01(s.Value)), Name = z.name };
                    Register(porous, screen.X, screen.Z, Math.Max(screen.HalfLength, screen.HalfWidth) + 1f + 1f, screen);
                }

            var built = new Dictionary<long, Near>(Math.Max(circles.Count, bodies.Count));
            foreach (var k in circles.Keys.Union(bodies.Keys).Union(porous.Keys))
            {
                circles.TryGetValue(k, out var cs);
                bodies.TryGetValue(k, out var bs);
                porous.TryGetValue(k, out var ss);
                // Over the caps, only the largest discs, bodies and screens of a cell are kept.
                built[k] = new Near
                {
                    Circles = cs == null ? new Circle[0] : cs.Count > MaxCircles ? cs.OrderByDescending(s => s.R).Take(MaxCircles).ToArray() : cs.ToArray(),
                    Bodies = bs == null ? new Body[0] : bs.Count > MaxBodies ? bs.OrderByDescending(b => b.HalfAcross).Take(MaxBodies).ToArray() : bs.ToArray(),
                    Screens = ss == null ? noScreens : ss.Count > MaxBodies ? ss.OrderByDescending(s => s.HalfLength).Take(MaxBodies).ToArray() : ss.ToArray(),
                };
            }
            // The finished dictionary replaces the old one in a single assignment, so a reader
            // gets one whole grid or the other. gridFor ties it to this world.
            grid = built; gridFor = WorldGenerator.instance;
        }

        /// <summary>
        /// Turns one standing thing into the discs that deflect the flow and the body whose wake
        /// follows it, or, where it spans the stream, into a body that stills it.
        /// </summary>
        private static void Add(Vector3 centre, Vector2 along, float length, float width, float[] outline, bool box, string name, float whole, float level,
            bool ofRiver, bool mayClose, Dictionary<long, List<Circle>> circles, Dictionary<long, List<Body>> bodies, bool closes = false, Dams.Dam pool = null)
        {
            // The discs are spaced so each diameter is 0.9 of the spacing, and neighbours overlap.
            // A piece 10 long and 2 wide gets radius 0.9, spacing 2, five rows and one rank, at
            // −4, −2, 0, 2 and 4 along it.
            float radius = Math.Min(0.45f * width, 3f);
            float spacing = 2f * radius / 0.9f;
            int rows = Mathf.Clamp(Mathf.RoundToInt(length / spacing), 1, MaxRow);
            int ranks = Mathf.Clamp(Mathf.RoundToInt(width / spacing), 1, 6);
            float stepAlong = rows > 1 ? Math.Max(length - spacing, 0f) / (rows - 1) : 0f;
            float stepAcross = ranks > 1 ? Math.Max(width - spacing, 0f) / (ranks - 1) : 0f;
            var side = new Vector2(-along.y, along.x);

            wet.Clear();
            Vector2 sum = Vector2.zero;
            for (int i = 0; i < rows * ranks; i++)
            {
                float u = (i % rows - 0.5f * (rows - 1)) * stepAlong;
                float v = (i / rows - 0.5f * (ranks - 1)) * stepAcross;
                var at = new Vector3(centre.x + along.x * u + side.x * v, level, centre.z + along.y * u + side.y * v);
                // A disc is kept only where the current field has flow, from the river or open
                // water as the caller says.
                if (!(ofRiver ? CurrentField.TryGetRiver(at, out Vector2 flow) : CurrentField.TryGetOpen(at, out flow))) continue;
                if (outline != null && !InOutline(outline, at.x - centre.x, at.z - centre.z)) continue;
                wet.Add(new Circle { X = at.x, Z = at.z, R = radius, U = flow, Speed = flow.magnitude });
                sum += flow;
            }
            // Without one wet disc, nothing is registered for the piece at all.
            if (wet.Count == 0) return;
            sum /= wet.Count;

            var body = new Body
            {
                X = centre.x, Z = centre.z, AX = along.x, AZ = along.y,
                HalfLength = 0.5f * length, HalfWidth = 0.5f * width,
                Box = box, Outline = outline, Name = name, Speed = sum.magnitude, Whole = whole,
            };
            // A dam's own downstream direction wins when it is set. Otherwise the mean flow is
            // used, and with no flow, the piece's axis.
            Vector2 heading = pool != null && pool.DownX * pool.DownX + pool.DownZ * pool.DownZ > 0.5f ? new Vector2(pool.DownX, pool.DownZ)
                            : body.Speed > 0.0001f ? sum / body.Speed : along;
            body.UX = heading.x; body.UZ = heading.y;

            float lengthwise = Math.Abs(Vector2.Dot(along, heading));
            float sideways = Math.Abs(Vector2.Dot(side, heading));
            if (body.Box)
            {
                // A box's extent across the current is the sum of its projected halves. The
                // ellipse below uses the root of the squared ones. A 10 × 2 box square across the
                // flow is 5 across and 1 along.
                body.HalfAcross = body.HalfLength * sideways + body.HalfWidth * lengthwise;
                body.HalfAlong = body.HalfLength * lengthwise + body.HalfWidth * sideways;
            }
            else
            {
                body.HalfAcross = Mathf.Sqrt(body.HalfLength * body.HalfLength * sideways * sideways + body.HalfWidth * body.HalfWidth * lengthwise * lengthwise);
                body.HalfAlong = Mathf.Sqrt(body.HalfLength * body.HalfLength * lengthwise * lengthwise + body.HalfWidth * body.HalfWidth * sideways * sideways);
            }
            body.HalfAcross = Math.Max(body.HalfAcross, 0.05f);
            // The wake runs four widths, never past MaxWake.
            body.Wake = Math.Min(8f * body.HalfAcross, MaxWake);

            // && binds before ||. A piece can close only when it may, when it belongs to a river
            // or lies more than 60° across the current, and when dry ground lies past both its
            // sides.
            if (pool != null || closes || mayClose && (ofRiver || lengthwise < 0.5f) && Closes(body))
            {
                // A dam's pool body that does not close stills only the water above it. Below it,
                // the river runs on.
                body.Cut = pool == null || closes;
                body.Pool = pool;
                // Still out to at least one cell, running again somewhere between 48 and 160 m.
                // HalfAcross 10 gives 40 and 80.
                body.CutStill = Math.Max(Cell, 4f * body.HalfAcross);
                body.CutReach = Math.Min(Math.Max(48f, 8f * body.HalfAcross), 160f);
                body.Name += body.Cut ? " (across the whole river: still water above and below it)"
                                      : " (across the whole river: its pool still above it, drifting to where it leaves; the river's own below it)";
                Register(bodies, body.X, body.Z, Math.Max(body.HalfLength, body.HalfWidth) + body.CutReach + 2f * body.HalfAcross, body);
                // A spanning piece gets no discs: the current is not deflected round it, only
                // stilled.
                return;
            }

            float reach = Math.Max(body.HalfLength, body.HalfWidth) + body.Wake + 3f * body.HalfAcross;
            Register(bodies, body.X, body.Z, reach, body);
            foreach (var circle in wet) Register(circles, circle.X, circle.Z, 4f * circle.R, circle);
        }

        /// <summary>One disc of an obstacle that the flow is deflected round.</summary>
        private sealed class Circle { public float X, Z, R; public Vector2 U; public float Speed; }
        private struct Section { public bool Cuts; public Vector3 Centre; public Vector2 Along; public float Length, Width; public float[] Outline; public Vector3 At; }
        private sealed class Near { public Circle[] Circles; public Body[] Bodies; public Porous[] Screens = noScreens; }
        private sealed class Porous
        {
            public float X, Z, AX, AZ, HalfLength, HalfWidth;
            public float Keep;          // what it lets through, of the water's own speed across it
            public float Open;           // how open it was set
            public string Name;
        }

        private sealed class Piece
        {
            public Vector3 Centre;
            public Vector2 Along;
            public float Length, Width, Whole, Level;
            public string Name;
            public bool Bed;
        }

        private sealed class Body
        {
            public float X, Z, AX, AZ;        // its centre, and its long axis
            public float HalfLength, HalfWidth;
            public bool Box;                   // a box rather than an ellipse
            public float[] Outline;            // twenty-four radii from the centre, when it has one
            public float UX, UZ;               // the current through it, measured where it lies
            public float Speed;                // how fast it was going then
            public float HalfAcross, HalfAlong; // its extents across and along that current
            public float Wake;                 // where the disturbance ends behind it
            public float Whole;                // the size of the thing it belongs to
            public string Name;
            public bool Cut;                   // spans the stream and stills it
            public float CutStill, CutReach;   // how far from it the water stays still, and where it is running again
            public Dams.Dam Pool;              // the dam whose pool stands behind it
        }

        /// <summary>True when dry ground rises above the water just past both its sides: it spans the stream.</summary>
        private static bool Closes(Body b)
        {
            Vector2 across = new Vector2(-b.UZ, b.UX);
            for (int side = -1; side <= 1; side += 2)
            {
                // The ground is probed 0.3 m past each side, across the current. No heightmap
                // there, or ground within 0.05 m of the water, means the stream is open.
                float x = b.X + across.x * side * (b.HalfAcross + EndProbe);
                float z = b.Z + across.y * side * (b.HalfAcross + EndProbe);
                if (!Heightmap.GetHeight(new Vector3(x, 0f, z), out float ground) ||
                    ground <= TideLevels.SurfaceAt(new Vector3(x, ground, z)) + 0.05f) return false;
            }
            return true;
        }

        /// <summary>Whether the piece rests on the ground or on something below it.</summary>
        private static bool OnBed(Collider c, Bounds world)
        {
            int id = c.GetInstanceID();
            // The answer holds while the piece's centre stays within 0.1 m of where it was.
            if (beds.TryGetValue(id, out var hit) && (hit.Item1 - world.center).sqrMagnitude < 0.01f) return hit.Item2;

            var under = new Vector3(world.center.x, world.min.y, world.center.z);
            // && binds before ||: either the heightmap's ground is within reach of its foot, or
            // something lies up to 0.4 m below it.
            bool rests = Heightmap.GetHeight(under, out float bed) && world.min.y <= bed + EndProbe
                  || Physics.Raycast(under + Vector3.up * 0.05f, Vector3.down, 0.4f, mask, QueryTriggerInteraction.Ignore);
            if (beds.Count > 20000) beds.Clear();
            beds[id] = (world.center, rests);
            return rests;
        }

        /// <summary>Joins pieces lying end to end in a line into one, where the line stays narrow and not too long.</summary>
        private static List<Piece> Lines(List<Piece> pieces)
        {
            int n = pieces.Count;
            var root = new int[n];
            // Each step of the walk points a node at its grandparent, halving the path.
            int Find(int i) { while (root[i] != i) i = root[i] = root[root[i]]; return i; }
            for (int i = 0; i < n; i++) root[i] = i;

            // Pieces are bucketed in cells at least as wide as the longest piece plus a meter.
            // Only the 3 × 3 cells round a piece are tried against it.
            float cell = 1f;
            foreach (var p in pieces) cell = Math.Max(cell, p.Length + 1f);
            var near = new Dictionary<long, List<int>>();
            for (int i = 0; i < n; i++)
            {
                long k = CurrentField.Key((int)Math.Floor(pieces[i].Centre.x / cell), (int)Math.Floor(pieces[i].Centre.z / cell));
                if (!near.TryGetValue(k, out var list)) near[k] = list = new List<int>();
                list.Add(i);
            }

            for (int i = 0; i < n; i++)
            {
                var p = pieces[i];
                // Long means at least 1.3 times as long as it is wide.
                if (p.Length < 1.3f * p.Width) continue;       // only long pieces join
                int cx = (int)Math.Floor(p.Centre.x / cell), cz = (int)Math.Floor(p.Centre.z / cell);

                for (int q = -1; q <= 1; q++) for (int r = -1; r <= 1; r++)
                {
                    if (!near.TryGetValue(CurrentField.Key(cx + r, cz + q), out var list)) continue;
                    foreach (int j in list)
                    {
                        // Each pair is tried once.
                        if (j <= i) continue;
                        var o = pieces[j];
                        if (o.Length < 1.3f * o.Width) continue;
                        // Within about 20° of parallel, either way round.
                        if (Math.Abs(Vector2.Dot(p.Along, o.Along)) < 0.94f) continue;   // not in line
                        var d = new Vector2(o.Centre.x - p.Centre.x, o.Centre.z - p.Centre.z);
                        float side = Math.Abs(Vector2.Dot(d, p.Along));
                        // They join when their sideways offset is within their mean width and
                        // their ends overlap or are at most 0.35 m apart.
                        if (Math.Abs(d.y * p.Along.x - d.x * p.Along.y) <= 0.5f * (p.Width + o.Width) && side - 0.5f * (p.Length + o.Length) <= 0.35f) root[Find(i)] = Find(j);
                    }
                }
            }
            var lines = new Dictionary<int, List<Piece>>();
            for (int i = 0; i < n; i++)
            {
                int r = Find(i);
                if (!lines.TryGetValue(r, out var line)) lines[r] = line = new List<Piece>();
                line.Add(pieces[i]);
            }

            var before = new List<Piece>();
            foreach (var line in lines.Values)
                if (line.Count == 1) before.Add(line[0]);
                else
                {
                    // The longest piece sets the axis, and every corner is measured from its
                    // centre.
                    var first = line.OrderByDescending(p => p.Length).First();
                    var bank = first.Along;
                    var across = new Vector2(-bank.y, bank.x);
                    float wa = float.MaxValue, wb = float.MinValue, ha = float.MaxValue, hb = float.MinValue, side2 = 0f;
                    foreach (var p in line)
                    {
                        var rim = new Vector2(-p.Along.y, p.Along.x);
                        side2 = Math.Max(side2, p.Width);
                        for (int corner = 0; corner < 4; corner++)
                        {
                            var c = new Vector2(p.Centre.x - first.Centre.x, p.Centre.z - first.Centre.z)
                                  + p.Along * (((corner & 1) == 0 ? -0.5f : 0.5f) * p.Length) + rim * (((corner & 2) == 0 ? -0.5f : 0.5f) * p.Width);
                            float along = Vector2.Dot(c, bank), across2 = Vector2.Dot(c, across);
                            wa = Math.Min(wa, along); wb = Math.Max(wb, along);
                            ha = Math.Min(ha, across2); hb = Math.Max(hb, across2);
                        }
                    }
                    // Too wide for its pieces, or too long: each stays one thing apiece.
                    if (hb - ha > 3f * side2 || wb - wa > MaxLine) { before.AddRange(line); continue; }
                    var bulk = bank * (0.5f * (wa + wb)) + across * (0.5f * (ha + hb));
                    // The merged line rests on the bed only if every piece of it does.
                    before.Add(new Piece { Centre = new Vector3(first.Centre.x + bulk.x, first.Centre.y, first.Centre.z + bulk.y), Along = bank, Length = wb - wa, Width = hb - ha, Name = $"{first.Name} and {line.Count - 1} more in a line", Whole = wb - wa, Level = first.Level, Bed = line.All(p => p.Bed) });
                }
            return before;
        }

        /// <summary>Whether the point lies within a cofferdam's footprint, a meter of margin round it.</summary>
        private static bool In((Vector3 c, Vector2 a, float l, float w, int n) dam, Vector3 p)
        {
            float rx = p.x - dam.c.x, rz = p.z - dam.c.z;
            float along = rx * dam.a.x + rz * dam.a.y;
            float across = rz * dam.a.x - rx * dam.a.y;
            // A meter of margin past each side of the footprint.
            return Math.Abs(along) <= 0.5f * dam.l + 1f && Math.Abs(across) <= 0.5f * dam.w + 1f;
        }

        /// <summary>Adds the item to every cell within its reach.</summary>
        private static void Register<T>(Dictionary<long, List<T>> cells, float x, float z, float reach, T item)
        {
            // Every cell touched by the square of side 2·reach round the point gets the item.
            for (int cx = (int)Math.Floor((x - reach) / Cell); cx <= (int)Math.Floor((x + reach) / Cell); cx++)
                for (int cz = (int)Math.Floor((z - reach) / Cell); cz <= (int)Math.Floor((z + reach) / Cell); cz++)
                {
                    long k = CurrentField.Key(cx, cz);
                    if (!cells.TryGetValue(k, out var list)) cells[k] = list = new List<T>();
                    list.Add(item);
                }
        }

        private static bool Has(string text, params string[] parts)
        {
            foreach (var part in parts) if (text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Whether the collider belongs to a screen, and how open it is.</summary>
        private static bool ScreenOf(Collider c, float level, out ZNetView view, out float open)
        {
            open = 0f;
            int id = c.GetInstanceID();
            if (!views.TryGetValue(id, out view))
            {
                view = c.GetComponentInParent<ZNetView>();
                if (views.Count > 20000) views.Clear();
                views[id] = view;
            }
            return view != null && Screens.Of(view, level, out open, out float _);
        }

        /// <summary>Water, boats, vehicles, creatures and whatever else is under way: not standing things.</summary>
        private static bool Moving(Collider c)
        {
            string root = c.transform.root.name;
            if (Has(c.gameObject.name, "water") || Has(root, "riversandlakes", "vehicle", "raft")) return true;

            if (c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Character>() != null) return true;

            var body = c.attachedRigidbody;
            // No rigidbody, or a kinematic one, counts as standing.
            if (body == null || body.isKinematic) return false;
            if (body.GetComponent<ZSyncTransform>() != null || body.GetComponent<Floating>() != null)
            {
                var view = body.GetComponent<ZNetView>();
                // A synced or floating body counts as standing only when this client owns it and
                // it sleeps.
                return view == null || !view.IsValid() || !view.IsOwner() || !body.IsSleeping();
            }
            return !body.IsSleeping();
        }

        /// <summary>The collider's shape where the water cuts it, measured once and kept.</summary>
        private static bool Waterline(Collider c, float level, ref int rays, out Vector3 centre, out Vector2 along, out float length, out float width, out float[] outline)
        {
            outline = null; centre = Vector3.zero; along = Vector2.right; length = width = 0f;
            Bounds world = c.bounds;
            float reach = Math.Max(world.size.x, world.size.z);
            if (reach > 80f) return false;

            // The level is rounded to quarter meters, so a tide that moves less than about 0.125 m
            // reuses the same measure. A measure that found no cut is kept too, and the collider
            // is not cast at again.
            var key = (c.GetInstanceID(), Mathf.RoundToInt(level * 4f));
            // A measure is reused only while the collider's centre stays within 0.1 m of where it was.
            if (!sections.TryGetValue(key, out var section) || (section.At - world.center).sqrMagnitude >= 0.01f)
            {
                float step = Mathf.Clamp(reach / 20f, 0.25f, 2f);
                // Two rays per row along each axis. For a 10 × 4 piece the step is 0.5 and the
                // cost is 2·(20 + 8) = 56 rays.
                int spend = 2 * (Mathf.CeilToInt(world.size.x / step) + Mathf.CeilToInt(world.size.z / step));
                // Out of budget: nothing is cached, so the piece is tried again on the next scan.
                if (spend > rays) return false;
                rays -= spend;
                section = Measure(c, world, level - 0.1f, step);
                section.At = world.center;
                sections[key] = section;
            }
            if (!section.Cuts) return false;
            centre = section.Centre; along = section.Along; length = section.Length; width = section.Width; outline = section.Outline;
            return true;
        }

        private static Section Measure(Collider c, Bounds b, float y, float step)
        {
            cut.Clear();
            // Rays start a meter outside the bounds and cross them from both sides, in both
            // directions.
            for (float v = b.min.z + 0.5f * step; v < b.max.z; v += step)
            {
                Meet(c, new Vector3(b.min.x - 1f, y, v), Vector3.right, b.size.x + 2f);
                Meet(c, new Vector3(b.max.x + 1f, y, v), Vector3.left, b.size.x + 2f);
            }
            for (float u = b.min.x + 0.5f * step; u < b.max.x; u += step)
            {
                Meet(c, new Vector3(u, y, b.min.z - 1f), Vector3.forward, b.size.z + 2f);
                Meet(c, new Vector3(u, y, b.max.z + 1f), Vector3.back, b.size.z + 2f);
            }
            if (cut.Count == 0) return default;

            Vector2 mean = Vector2.zero;
            foreach (var p in cut) mean += p;
            mean /= cut.Count;

            float sxx = 0f, sxz = 0f, szz = 0f;
            foreach (var p in cut) { var d = p - mean; sxx += d.x * d.x; sxz += d.x * d.y; szz += d.y * d.y; }
            // The hits' principal axis: half the angle whose tangent is 2·sxz / (sxx − szz) is the
            // direction of their widest spread.
            float angle = 0.5f * Mathf.Atan2(2f * sxz, sxx - szz);
            var axis = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var rim = new Vector2(-axis.y, axis.x);

            float lo = float.MaxValue, hi = float.MinValue, sideLo = float.MaxValue, sideHi = float.MinValue;
            foreach (var p in cut)
            {
                var d = p - mean;
                float x = Vector2.Dot(d, axis), z = Vector2.Dot(d, rim);
                lo = Math.Min(lo, x); hi = Math.Max(hi, x); sideLo = Math.Min(sideLo, z); sideHi = Math.Max(sideHi, z);
            }
            float length = hi - lo + 0.5f * step;           // half a step for the rays' spacing, so a single sample still has a thickness
            float width = sideHi - sideLo + 0.5f * step;
            Vector2 centre = mean + axis * (0.5f * (lo + hi)) + rim * (0.5f * (sideLo + sideHi));
            // Length is always the longer side and Along runs with it.
            if (width > length) { (length, width) = (width, length); axis = rim; }

            // The outline: the farthest hit in each of the sections round the centre.
            var outline = new float[Sections];
            foreach (var p in cut)
            {
                // The offsets are taken from the fitted centre, not from the mean of the hits.
                var d = p - centre;
                int sector = Sector(d.x, d.y);
                // Each radius gains a quarter step for the spacing between rays.
                outline[sector] = Math.Max(outline[sector], d.magnitude + 0.25f * step);
            }

            // Sections no ray reached take their neighbours' radius.
            for (int s = 0; s < Sections; s++)
                for (int t = 0; t < Sections; t++)
                    if (outline[t] <= 0) { var prior = outline[(t + Sections - 1) % Sections]; var next = outline[(t + 1) % Sections]; outline[t] = prior > 0 && next > 0 ? Math.Min(prior, next) : Math.Max(prior, next); }
            // Only here is Cuts true. The default from an empty cut has Cuts false and a null
            // outline, and Waterline turns it down before anything reads it.
            return new Section
            {
                Cuts = true,
                Centre = new Vector3(centre.x, y, centre.y),
                Along = axis, Length = length, Width = width, Outline = outline,
            };
        }

        private static void Meet(Collider c, Vector3 from, Vector3 way, float reach)
        {
            if (c.Raycast(new Ray(from, way), out var hit, reach)) cut.Add(new Vector2(hit.point.x, hit.point.z));
        }

        /// <summary>The collider's footprint on the ground plane: centre, long axis, length and width.</summary>
        internal static bool Footprint(Collider c, out Vector3 centre, out Vector2 along, out float length, out float width)
        {
            Vector3 measured;
            Vector3 size;
            switch (c)
            {
                case BoxCollider box: measured = box.center; size = box.size; break;
                case CapsuleCollider pill: measured = pill.center; size = Vector3.one * 2f * pill.radius; size[pill.direction] = Math.Max(pill.height, 2f * pill.radius); break;
                case SphereCollider ball: measured = ball.center; size = Vector3.one * 2f * ball.radius; break;
                case MeshCollider faceted when faceted.sharedMesh != null: measured = faceted.sharedMesh.bounds.center; size = faceted.sharedMesh.bounds.size; break;
                default: measured = c.transform.InverseTransformPoint(c.bounds.center); size = c.transform.InverseTransformVector(c.bounds.size); break;
            }
            var t = c.transform;
            centre = t.TransformPoint(measured);
            // The longest horizontal projection of the three scaled axes sets the axis. A collider
            // seen only end-on from above has none.
            var axes = new[] { t.TransformVector(new Vector3(size.x, 0, 0)), t.TransformVector(new Vector3(0, size.y, 0)), t.TransformVector(new Vector3(0, 0, size.z)) };
            Vector2 heading = Vector2.zero;
            foreach (var a in axes) { var flat = new Vector2(a.x, a.z); if (flat.sqrMagnitude > heading.sqrMagnitude) heading = new Vector2(a.x, a.z); }
            if (heading.sqrMagnitude < 1e-6f) { along = Vector2.right; length = width = 0f; return false; }
            along = heading.normalized;
            var rim = new Vector2(-along.y, along.x);
            length = width = 0f;
            foreach (var a in axes)
            {
                var flat = new Vector2(a.x, a.z);
                // The rotated box's extent along and across that axis.
                length += Math.Abs(Vector2.Dot(flat, along)); width += Math.Abs(Vector2.Dot(flat, rim));
            }
            return true;
        }

        /// <summary>Whether the offset from its centre falls inside the body: its outline, box or ellipse.</summary>
        private static bool In(Body b, float rx, float rz)
        {
            if (b.Outline != null) return InOutline(b.Outline, rx, rz);
            float a = rx * b.AX + rz * b.AZ, d = rz * b.AX - rx * b.AZ;
            if (b.Box) return Math.Abs(a) <= b.HalfLength && Math.Abs(d) <= b.HalfWidth;
            float u = a / Math.Max(b.HalfLength, 0.01f), v = d / Math.Max(b.HalfWidth, 0.01f);
            return u * u + v * v <= 1f;
        }

        /// <summary>Which of the 24 sections the offset falls in.</summary>
        private static int Sector(float dx, float dz) =>
            Mathf.Clamp((int)((Mathf.Atan2(dz, dx) + Mathf.PI) / (2 * Mathf.PI) * Sections), 0, Sections - 1);

        /// <summary>Whether the offset lies within the outline, its radius blended between neighbouring sections.</summary>
        private static bool InOutline(float[] outline, float rx, float rz)
        {
            // The half-sector shift puts each radius at its sector's centre, so the blend runs
            // from one centre to the next. A raw position of 3.5 gives s = 3, f = 0 and exactly
            // outline[3]. A raw 0.2 gives s = −0.3, which wraps to sector 23 blended 0.7 towards
            // sector 0.
            float s = (Mathf.Atan2(rz, rx) + Mathf.PI) / (2f * Mathf.PI) * Sections - 0.5f;
            int i0 = ((int)Math.Floor(s) % Sections + Sections) % Sections;
            int i1 = (i0 + 1) % Sections;
            float f = s - (float)Math.Floor(s);
            return rx * rx + rz * rz <= Mathf.Pow(Mathf.Lerp(outline[i0], outline[i1], f), 2);
        }

        /// <summary>The current at a point, deflected and shadowed by whatever stands near it.</summary>
        internal static Vector2 Around(float x, float z, Vector2 current) => Around(x, z, current, out _);

        /// <summary>The current at a point, deflected and shadowed by whatever stands near it.</summary>
        /// <param name="drift">The drift a dam's pool or a spanning barrier adds here.</param>
        internal static Vector2 Around(float x, float z, Vector2 current, out Vector2 drift)
        {
            drift = Vector2.zero;
            var field = Grid();
            if (field.Count == 0 || !field.TryGetValue(KeyAt(x, z), out Near near)) return current;

            Vector2 deflection = current, wake = Vector2.zero;
            float slow = 1f;
            float fastest = current.magnitude;
            float seen = CurrentField.Clock;
            bool pooled = false;
            bool anchored = LogDrive.DamApproach != null && LogDrive.DamApproach.Value;
            foreach (var s in near.Screens)
                slow = Math.Min(slow, Through(s, x, z, current));

            foreach (var b in near.Bodies)
            {
                float rx = x - b.X, rz = z - b.Z;
                // Any point inside a body returns no current at all, whatever else is near.
                if (In(b, rx, rz)) return Vector2.zero;                  // inside it nothing is moving
                // Bodies in water barely moving are skipped unless a pool stands behind them.
                if (b.Speed < 0.05f && b.Pool == null) continue;
                if (b.Cut || b.Pool != null)
                {
                    float ahead = rx * b.UX + rz * b.UZ;
                    // Negative while the point is level with the body along the flow.
                    float out_beyond = Math.Abs(ahead) - b.HalfAlong;
                    float abreast = Math.Abs(rz * b.UX - rx * b.UZ);
                    float slower = current.magnitude;
                    float head_on = slower > 0.001f ? Math.Abs(current.x * b.UX + current.y * b.UZ) / slower : 0f;
                    bool above = b.Pool != null && ahead < 0;
                    if (out_beyond >= b.CutReach || abreast >= 2f * b.HalfAcross) continue;
                    // A pool that does not close acts only upstream of its barrier.
                    if (!b.Cut && !above) continue;
                    // 1 out to CutStill, easing to 0 at CutReach. The across term fades from the
                    // body's edge to twice its half width.
                    float still = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(b.CutStill, b.CutReach, out_beyond));  // how much of the stilling is left out there
                    float across = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(b.HalfAcross, 2f * b.HalfAcross, abreast));
                    // Only a current that meets it head-on is slowed: none below 0.3 of alignment,
                    // fully from 0.7. With still and across at 1, the slow factor there is 0.
                    if (head_on > EndProbe) slow = Math.Min(slow, 1f - still * across * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(EndProbe, 0.7f, head_on)));
                    if (above)
                    {
                        var dry = Dams.Drift(b.Pool, x, z);
                        drift += (anchored ? Approach(b, dry, x, z) : dry) * (still * across);
                        pooled = true;
                    }
                    else if (anchored && ahead < 0 && head_on > EndProbe)
                    {
                        drift += new Vector2(b.UX, b.UZ) * (0.05f * still * across * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(EndProbe, 0.7f, head_on)));
                        pooled = true;
                    }
                    continue;
                }

                float along = rx * b.UX + rz * b.UZ;
                float offset = rz * b.UX - rx * b.UZ;
                float reach = 2f * b.HalfAcross;
                float fora = (along - b.HalfAlong) / reach;      // how many of its own widths downstream of its end
                float wide = b.Wake / reach;                     // how many widths its wake runs

                // Only the water downstream and within the wake is shadowed.
                if (along <= 0 || fora >= wide) continue;

                fastest = Math.Max(fastest, b.Speed);

                float spread = b.HalfAcross * b.HalfAcross;
                // The shadow falls off across the flow as a bell of about the body's half width.
                float falloff = Mathf.Exp(-offset * offset / (1.2f * spread));
                // The shadow grows from the body's centre to its downstream end, fades over the
                // wake, and gains a bump that peaks one width past the end.
                float uphill = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(along / Math.Max(b.HalfAlong, 0.05f)));
                float depth = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fora / wide));
                float dimple = 0.75f * uphill * depth;

                if (fora > 0f && fora < 2f) dimple += 0.45f * Mathf.Sin(Mathf.PI * fora / 2f);

                slow = Math.Min(slow, 1f - dimple * falloff);

                // The eddies that swing across the wake as it recovers.
                float recovery = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 2f, fora)) * depth;
                if (recovery <= 0) continue;
                // 0.2 is the shedding rate of flow past a cylinder per width crossed. The
                // wavelength works out to 4.25 widths whatever the speed. At speed 1 and
                // HalfAcross 1 that is 0.1 swings a second and 8.5 m between lobes.
                float frequency = 0.2f * b.Speed / reach, wavelength = 0.85f * b.Speed / frequency;
                // Its x position offsets the phase, so bodies side by side do not swing in step.
                float lobe = 0.45f * b.Speed * Mathf.Sin(2f * Mathf.PI * (frequency * seen - along / wavelength) + b.X) * Mathf.Exp(-offset * offset / (1.5f * spread)) * recovery;
                wake += new Vector2(-b.UZ, b.UX) * lobe;
            }

            foreach (var d in near.Circles)
            {
                float rx = x - d.X, rz = z - d.Z;
                float distance = rx * rx + rz * rz;
                float radius = d.R * d.R;
                // Inside a disc the water stands still.
                if (distance < radius) return Vector2.zero;              // inside the disc
                float wakeRadius = 4f * d.R;
                if (distance >= wakeRadius * wakeRadius) continue;

                float dist = Mathf.Sqrt(distance);
                fastest = Math.Max(fastest, d.Speed);
                // The flow round a cylinder: the doublet term, faded out towards the edge of its reach.
                float xd = rx * rx - rz * rz, yd = -2f * rx * rz;
                // The flow round a cylinder in complex form: with z = rx + i·rz and u the disc's
                // flow, (x2, y2) is conj(u / z²), and the velocity is the current less R² times
                // it. With u = (1, 0) and R = 1, the point straight upstream (z = −1) gets 1 − 1 =
                // 0, a standstill against the face, and the point abreast (z = i) gets 1 + 1 = 2,
                // twice the speed round the side.
                float U = d.U.x, V = -d.U.y, k = xd * xd + yd * yd;
                float x2 = (U * xd + V * yd) / k, y2 = (V * xd - U * yd) / k;
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f * wakeRadius, wakeRadius, dist));
                deflection -= new Vector2(x2, y2) * (radius * fade);
            }
            // Never more than twice the fastest flow sampled nearby, nor more than the larger of
            // the configured maximum and the incoming speed.
            Vector2 built = Vector2.ClampMagnitude(deflection * slow + wake, Math.Min(2f * fastest, Math.Max((float)CurrentField.MaxSpeed.Value, current.magnitude)));

            if (!pooled) return built;

            return built + drift;
        }

        /// <summary>Keeps the drift in a pool from falling below a slow crawl, heading for the pool's centre where it has none.</summary>
        private static Vector2 Approach(Body b, Vector2 drift, float x, float z)
        {
            // A drift of 0.02 is stretched to 0.05 in the same direction. With no drift at all,
            // the crawl heads for the pool's centre, and stops within half a meter of it.
            const float Back = 0.05f;
            float speed = drift.magnitude;
            if (speed >= Back) return drift;
            if (speed > 1e-5f) return drift * (Back / speed);
            Vector2 away = new(b.Pool.X - x, b.Pool.Z - z);
            float length = away.magnitude;
            return length <= 0.5f ? Vector2.zero : away * (Back / length);
        }

        /// <summary>
        /// How much of the water's speed a screen lets through here: fully blocked across its face,
        /// easing off past its ends and downstream of it.
        /// </summary>
        private static float Through(Porous screen, float x, float z, Vector2 current)
        {
            float rx = x - screen.X, rz = z - screen.Z;
            float along = Math.Abs(rx * screen.AX + rz * screen.AZ);
            float abreast = rz * screen.AX - rx * screen.AZ;

            float magnitude = current.magnitude;
            if (along > screen.HalfLength + 0.25f || magnitude < 0.001f) return 1f;

            // The sign is flipped so that positive always means the side the current runs towards.
            float lateral = (current.y * screen.AX - current.x * screen.AZ) / magnitude >= 0 ? abreast : -abreast;
            // Blocking ramps up over half a meter in front of the face, holds across it, and eases
            // off over a meter behind it.
            float blocked = lateral < -screen.HalfWidth ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-screen.HalfWidth - 0.5f, -screen.HalfWidth, lateral))
                          : lateral <= screen.HalfWidth ? 1f
                          : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(screen.HalfWidth, screen.HalfWidth + 1f, lateral));
            blocked *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(screen.HalfLength, screen.HalfLength + 0.25f, along));
            // Fully blocked gives the screen's Keep. Clear of it gives the full speed.
            return Mathf.Lerp(1f, screen.Keep, blocked);
        }

        /// <summary>The nearest standing things and screens at a point, for telling.</summary>
        internal static string Describe(Vector3 p)
        {
            // Only cells with a body or a screen are told of.
            if (!Grid().TryGetValue(KeyAt(p.x, p.z), out Near near) || (near.Bodies.Length == 0 && near.Screens.Length == 0)) return "none near";
            string boats = near.Screens.Length == 0 ? "" : "; " + string.Join("; ", near.Screens.OrderBy(s => (s.X - p.x) * (s.X - p.x) + (s.Z - p.z) * (s.Z - p.z)).Take(2).Select(s =>
                $"{s.Name}: a screen {2f * s.HalfLength:0.0} m long, {s.Open * 100f:0}% open, the water through it at {s.Keep * 100f:0}% of its speed, {Mathf.Sqrt((s.X - p.x) * (s.X - p.x) + (s.Z - p.z) * (s.Z - p.z)):0} m off"));
            if (near.Bodies.Length == 0) return boats;

            bool Reaches(Body b)
            {
                float rx = p.x - b.X, rz = p.z - b.Z;
                return Math.Abs(rx * b.UX + rz * b.UZ) - b.HalfAlong < b.CutReach && Math.Abs(rz * b.UX - rx * b.UZ) < 2f * b.HalfAcross;
            }
            // A spanning body or pool whose stilling reaches the point sorts first.
            float Order(Body b) => (b.Cut || b.Pool != null) && Reaches(b) ? -1f : (b.X - p.x) * (b.X - p.x) + (b.Z - p.z) * (b.Z - p.z);
            return string.Join("; ", near.Bodies.OrderBy(Order).Take(3).Select(b =>
                $"{b.Name} {2f * b.HalfAcross:0.0} m across the flow{(b.Whole > 3f * Math.Max(b.HalfLength, b.HalfWidth) ? $" ({b.Whole:0} m whole)" : "")}" +
                $" at {Mathf.Sqrt((b.X - p.x) * (b.X - p.x) + (b.Z - p.z) * (b.Z - p.z)):0} m, stream {b.Speed:0.00}")) + boats;
        }

        /// <summary>Whether the point is inside a known standing thing, as the deflection would treat as solid.</summary>
        internal static bool Inside(Vector3 p)
        {
            var field = Grid();
            if (field.Count == 0 || !field.TryGetValue(KeyAt(p.x, p.z), out Near near)) return false;
            foreach (var b in near.Bodies) if (In(b, p.x - b.X, p.z - b.Z)) return true;
            foreach (var c in near.Circles) { float rx = p.x - c.X, rz = p.z - c.Z; if (rx * rx + rz * rz < c.R * c.R) return true; }
            return false;
        }
    }
}
