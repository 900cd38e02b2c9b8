using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// The sea's sheets: every zone's water volume that loads at the sea's level rises and falls
    /// with the tide (and a storm's surge), and its drawn sheet is bent up where a river stands
    /// over the sea, a dam holds a pool or a surge runs, and down into a whirlpool's funnel. Each
    /// frame it also runs the levels' tick and the surge's.
    /// </summary>
    internal static class TideLevels
    {
        internal static ConfigEntry<float> Range, Surge;

        /// <summary>
        /// Test steps (`dalvavo waterstep`): metres added to a zone's sheet on top of the tide,
        /// by zone key. Refresh after changing them.
        /// </summary>
        internal static readonly Dictionary<long, float> Steps = new Dictionary<long, float>();

        // How fast a sheet follows its level, metres a second: the tide moves far slower, so this
        // only smooths a step, a surge's onset and a sheet's first frames.
        private const float Ease = 0.25f;
        // Bending stops for the frame once this many milliseconds are spent.
        private const double BendBudget = 4.0;
        // A vertex is rewritten only when its height moves by more than this.
        private const float BendStep = 0.002f;

        /// <summary>One zone's water volume, as the tide and the bends have it.</summary>
        internal sealed class Sheet
        {
            public WaterVolume Volume;
            public long Zone;
            public bool Sea;            // it loaded at the sea's level
            public float Made;          // its surface's height when it loaded
            public float Raised;        // the tide's raise it stands at now
            public float Target;        // the raise it is heading for: the tide at the zone's middle
            public float Step;          // a test step
            public float Drawn;         // how far its drawn surface stands over where it was made
            public float River;         // the river's rise at the point asked
            public float Dip;           // a whirlpool's funnel at the point asked
            public float DipNear;       // ... at the sheet's vertex nearest it
            public float DrawnRiver;    // the bend drawn at that vertex
            public bool Bent;           // its mesh is drawn bent
            public bool Iced;           // Seasonality's ice lies on it
            public float IceAt = float.NaN;
            public bool IceFollows;
            internal float SurfaceMade;     // the drawn surface's height when it loaded
            internal Mesh Original;         // the mesh the game made
            internal Mesh Shaped;           // the bent copy drawn instead
            internal Vector3[] Plane;       // the made mesh's vertices
            internal Vector3[] Points;      // the bent ones
            internal float[] Wx, Wz;        // the vertices' world x and z
            internal int Stamp = -1;        // RiverLevels.Stamp when last bent
            internal bool Asked = true;     // to be bent at the next pass
        }

        private static readonly Dictionary<WaterVolume, Sheet> sheets = new Dictionary<WaterVolume, Sheet>();
        private static readonly Dictionary<long, Sheet> byZone = new Dictionary<long, Sheet>();
        private static readonly List<WaterVolume> gone = new List<WaterVolume>();
        private static float last = -1f, nextTick;
        // Seconds between the works' ticks (the dams' pools and the surge).
        private const float TickEvery = 0.1f;
        private static bool refresh;
        private static int askedLast, bentLast, bentTotal;
        private static long bendTicksLast;

        internal static void Bind(ConfigFile config)
        {
            Range = config.Bind("Currents", "TideRange", 1f,
                "How far the sea's level rises over and falls under its usual level at an average tide, in metres (half the full range; springs more, neaps less by SpringNeap). The sea's water moves with it; 0 keeps the sea at one level.");
            Surge = config.Bind("Currents", "Surge", 0.5f,
                "How far a storm's wind raises the open sea's level on top of the tide, in metres at the strongest wind; 0 = none.");
        }

        private static float SeaLevel
        {
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        private static long ZoneOf(float x, float z)
        {
            return CurrentField.Key((int)Math.Floor((x + 32f) / 64f), (int)Math.Floor((z + 32f) / 64f));
        }

        /// <summary>
        /// The tide's height here over the sea's usual level, with a storm's surge: the tide's
        /// range times its strength, the sea's own amplitude and lag here (the open sea's until
        /// the sea is solved), and the share the Deep North's ice lets through.
        /// </summary>
        internal static float Here(Vector3 at)
        {
            float tide = 0f;
            if (Range != null && Range.Value > 0f)
            {
                OceanCurrents sea = CurrentField.SeaNow;
                float angle = CurrentField.TideAngle;
                float level = sea != null ? sea.Level(at.x, at.z, angle) : -Mathf.Cos(angle);
                tide = Range.Value * CurrentField.TideStrength * level * NorthIce.Share(at.x, at.z);
            }
            return tide + SurgeHere(at);
        }

        // The storm's surge: nothing below half the wind's strength, all of it at full strength,
        // over open water only.
        private static float SurgeHere(Vector3 at)
        {
            if (Surge == null || !(Surge.Value > 0f) || EnvMan.instance == null) return 0f;
            float storm = Mathf.Clamp01((EnvMan.instance.GetWindIntensity() - 0.5f) / 0.5f);
            if (storm <= 0f) return 0f;
            OceanCurrents sea = CurrentField.SeaNow;
            float open = sea != null ? sea.Fetch(at.x, at.z) : 1f;
            return Surge.Value * storm * open * NorthIce.Share(at.x, at.z);
        }

        private static float StepOf(long zone)
        {
            return Steps.Count > 0 && Steps.TryGetValue(zone, out float step) ? step : 0f;
        }

        /// <summary>The level the sea's sheet stands at here, flat, with no river on it.</summary>
        internal static float SheetAt(Vector3 at)
        {
            long zone = ZoneOf(at.x, at.z);
            Sheet s = Loaded(zone);
            if (s != null && s.Sea) return s.Made + s.Raised + s.Step;
            return SeaLevel + Here(at) + StepOf(zone);
        }

        /// <summary>
        /// The loaded sheet of the zone holding this point, filled in for this point: false where
        /// the zone's water isn't loaded.
        /// </summary>
        internal static bool SheetAt(Vector3 at, out Sheet sheet)
        {
            sheet = Loaded(ZoneOf(at.x, at.z));
            if (sheet == null) return false;
            Sheet s = sheet;
            s.Drawn = s.Volume.m_waterSurface != null ? s.Volume.m_waterSurface.transform.position.y - s.SurfaceMade : s.Raised + s.Step;
            s.River = RiverLevels.Here(at.x, at.z) + WaterNet.Up(at.x, at.z);
            s.Dip = Funnels.Dip(at.x, at.z);
            s.DrawnRiver = 0f;
            s.DipNear = s.Dip;
            int near = Nearest(s, at, out _);
            if (near >= 0)
            {
                s.DipNear = Funnels.Dip(s.Wx[near], s.Wz[near]);
                s.DrawnRiver = s.Points[near].y - s.Plane[near].y;
            }
            s.Iced = Seasonality.Iced(s.Volume);
            s.IceAt = float.NaN;
            s.IceFollows = false;
            return true;
        }

        /// <summary>
        /// Where the water stands here as Dalvavo sets it: the sea's sheet, the river's rise, a
        /// dam's pool or surge, less a whirlpool's funnel, a cofferdam's drawdown and what a kept pool holds down.
        /// </summary>
        internal static float SurfaceAt(Vector3 at)
        {
            return SheetAt(at) + RiverLevels.Here(at.x, at.z) + WaterNet.Up(at.x, at.z) - Funnels.Dip(at.x, at.z) - Cofferdams.Down(at.x, at.z) - KeptPools.Down(at.x, at.z);
        }

        /// <summary>The loaded sea sheet of the zone holding this point, or null.</summary>
        internal static WaterVolume SeaSheet(Vector3 at)
        {
            Sheet s = Loaded(ZoneOf(at.x, at.z));
            return s != null && s.Sea ? s.Volume : null;
        }

        /// <summary>How many of these zones have their water loaded.</summary>
        internal static int SheetsIn(IEnumerable<long> zones)
        {
            int count = 0;
            foreach (long zone in zones) if (Loaded(zone) != null) count++;
            return count;
        }

        /// <summary>A zone's water volume that loaded at the sea's level: one of the sea's sheets.</summary>
        internal static bool IsSheet(WaterVolume v)
        {
            Sheet s = Seen(v);
            return s != null && s.Sea;
        }

        /// <summary>A sheet Dalvavo draws: its surface is told the river's rise (RiverLevels.Surface).</summary>
        internal static bool Drawable(WaterVolume v)
        {
            return IsSheet(v) && RiverLevels.Wanted;
        }

        /// <summary>The sheet's mesh as the game made it, before any bend.</summary>
        internal static Mesh MadeMesh(WaterVolume v)
        {
            Sheet s = Seen(v);
            if (s != null && s.Original != null) return s.Original;
            MeshFilter filter = v != null && v.m_waterSurface != null ? v.m_waterSurface.GetComponent<MeshFilter>() : null;
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>
        /// The height the sea sheet is drawn at its vertex nearest this point, and how far off
        /// that vertex is; NaN where no sheet is loaded.
        /// </summary>
        internal static float DrawnNear(Vector3 at, out float far)
        {
            far = float.NaN;
            Sheet s = Loaded(ZoneOf(at.x, at.z));
            if (s == null) return float.NaN;
            int near = Nearest(s, at, out far);
            if (near < 0)
            {
                far = 0f;
                return s.Made + s.Raised + s.Step;
            }
            return s.Volume.m_waterSurface.transform.TransformPoint(s.Points[near]).y;
        }

        /// <summary>
        /// Whether the bent sheet here is drawn as its vertices' levels say, or null where no
        /// sheet is bent.
        /// </summary>
        internal static string BendCheck(Vector3 at, out bool ok)
        {
            ok = true;
            Sheet s = Loaded(ZoneOf(at.x, at.z));
            if (s == null || !s.Bent || s.Points == null) return null;
            float worst = 0f;
            int checkedPoints = 0;
            for (int i = 0; i < s.Points.Length; i++)
            {
                float want = Lift(s.Wx[i], s.Wz[i]);
                float drawn = s.Points[i].y - s.Plane[i].y;
                // A provider's snap (a dam's pool) may have placed the vertex itself.
                if (WaterNet.Near(s.Zone)) continue;
                worst = Math.Max(worst, Math.Abs(drawn - want));
                checkedPoints++;
            }
            ok = worst < 0.05f || s.Stamp != RiverLevels.Stamp;
            return FormattableString.Invariant($"the sheet's bends from its zone's levels ({checkedPoints} vertices, worst {worst * 100f:0.0} cm off{(s.Stamp != RiverLevels.Stamp ? "; new levels are still on their way" : "")})");
        }

        /// <summary>Every loaded sheet is looked at again in the next frame: its step and its bends.</summary>
        internal static void Refresh()
        {
            refresh = true;
        }

        /// <summary>The world is gone: forget its sheets and the test steps.</summary>
        internal static void Reset()
        {
            sheets.Clear();
            byZone.Clear();
            Steps.Clear();
            last = -1f;
            nextTick = 0f;
            refresh = false;
            askedLast = bentLast = bentTotal = 0;
            bendTicksLast = 0L;
        }

        /// <summary>The last frame's bends, for the perf readout.</summary>
        internal static string Asked()
        {
            return FormattableString.Invariant($"{askedLast} sheets asked to bend last frame, {bentLast} bent ({bendTicksLast * Perf.MsPerTick:0.00} ms), {bentTotal} in all");
        }

        /// <summary>The sea's sheets loaded here, and how many of them are drawn bent.</summary>
        internal static (int, int) Counted()
        {
            int loaded = 0, wrapped = 0;
            foreach (Sheet s in sheets.Values)
            {
                if (!s.Sea || s.Volume == null) continue;
                loaded++;
                if (s.Bent) wrapped++;
            }
            return (loaded, wrapped);
        }

        /// <summary>
        /// Each frame: the levels' tick, the surge's, every sheet eased to its level, and the
        /// sheets that need it bent (within the frame's budget).
        /// </summary>
        internal static void Update(float now)
        {
            if (ZoneSystem.instance == null) return;
            using (Perf.Sheets.Time())
            {
                float dt = last < 0f ? 0f : Math.Max(0f, now - last);
                last = now;
                double clock = HydrologyClock.Now;
                RiverLevels.Tick(now);
                if (now >= nextTick || nextTick - now > 1f)
                {
                    nextTick = now + TickEvery;
                    WaterNet.Tick(clock);
                }

                Find();
                bool all = refresh;
                refresh = false;
                gone.Clear();
                foreach (KeyValuePair<WaterVolume, Sheet> pair in sheets)
                {
                    Sheet s = pair.Value;
                    if (pair.Key == null) { gone.Add(pair.Key); continue; }
                    if (!s.Sea) continue;
                    Place(s, dt, all);
                    if (all || s.Stamp != RiverLevels.Stamp || WaterNet.NeedsBend(s.Zone)) s.Asked = true;
                }
                foreach (WaterVolume v in gone) Forget(v);
                Bends(clock);
            }
            // The own surfaces over the sheets: dams' ponds and kept pools drawn as bodies.
            BuiltSurfaces.Tick();
        }

        // New volumes are taken in as the zones load.
        private static void Find()
        {
            foreach (WaterVolume v in WaterVolume.Instances)
                if (v != null && !sheets.ContainsKey(v)) Seen(v);
        }

        private static Sheet Seen(WaterVolume v)
        {
            if (v == null) return null;
            if (sheets.TryGetValue(v, out Sheet s)) return s;
            Vector3 p = v.transform.position;
            s = new Sheet
            {
                Volume = v,
                Zone = ZoneOf(p.x, p.z),
                Made = p.y + v.m_surfaceOffset,
                SurfaceMade = v.m_waterSurface != null ? v.m_waterSurface.transform.position.y : p.y,
            };
            // Only a zone's water made at the sea's level follows the tide; a lake or a pool
            // the game set higher or lower is left as it is.
            s.Sea = Math.Abs(s.Made - SeaLevel) < 0.01f;
            // A zone has one sheet of the sea: another volume that wakes at the sea's level in a
            // zone that already has its own (a copy made of it) is not the sea's.
            if (s.Sea && byZone.TryGetValue(s.Zone, out Sheet had) && had.Volume != null && had.Volume != v) s.Sea = false;
            if (s.Sea)
            {
                s.Target = s.Raised = Here(new Vector3(ZoneMiddle(s.Zone, true), 0f, ZoneMiddle(s.Zone, false)));
                s.Step = StepOf(s.Zone);
            }
            sheets[v] = s;
            if (s.Sea) byZone[s.Zone] = s;
            return s;
        }

        private static void Forget(WaterVolume v)
        {
            if (!sheets.TryGetValue(v, out Sheet s)) return;
            sheets.Remove(v);
            if (byZone.TryGetValue(s.Zone, out Sheet had) && had == s) byZone.Remove(s.Zone);
        }

        private static Sheet Loaded(long zone)
        {
            if (!byZone.TryGetValue(zone, out Sheet s)) return null;
            if (s.Volume == null) { byZone.Remove(zone); sheets.Remove(s.Volume); return null; }
            return s;
        }

        private static float ZoneMiddle(long zone, bool x)
        {
            return (x ? (int)(zone >> 32) : (int)(uint)zone) * 64f;
        }

        // Eases a sheet toward the tide at its zone's middle and moves its volume there.
        private static void Place(Sheet s, float dt, bool all)
        {
            s.Target = Here(new Vector3(ZoneMiddle(s.Zone, true), 0f, ZoneMiddle(s.Zone, false)));
            float step = StepOf(s.Zone);
            if (all || dt <= 0f) s.Step = step;
            else s.Step = Mathf.MoveTowards(s.Step, step, Ease * 4f * dt);
            s.Raised = dt <= 0f ? s.Target : Mathf.MoveTowards(s.Raised, s.Target, Ease * dt);
            Transform t = s.Volume.transform;
            Vector3 p = t.position;
            float y = s.Made + s.Raised + s.Step - s.Volume.m_surfaceOffset;
            if (Math.Abs(p.y - y) > 1e-4f) t.position = new Vector3(p.x, y, p.z);
        }

        // What the sheet is bent by at a point: the river's rise, a dam's pool or surge, and a
        // whirlpool's funnel.
        private static float Lift(float x, float z)
        {
            // Under a body of its own a pond's water is drawn by the body, not the sheet.
            BuiltSurfaces.Drawing = true;
            float lift;
            try { lift = RiverLevels.Here(x, z) + WaterNet.Up(x, z) - Funnels.Dip(x, z); }
            finally { BuiltSurfaces.Drawing = false; }
            return Math.Abs(lift) < BendStep ? 0f : lift;
        }

        // The sheets asked to bend, nearest the player first, within the frame's budget; the
        // zones a surge's fronts run through every frame.
        private static void Bends(double clock)
        {
            if (Application.isBatchMode) return;
            long start = Stopwatch.GetTimestamp();
            long budget = (long)(BendBudget / Perf.MsPerTick);
            List<Sheet> asked = new List<Sheet>();
            foreach (Sheet s in byZone.Values) if (s.Asked && s.Volume != null) asked.Add(s);
            askedLast = asked.Count;
            bentLast = 0;
            Vector3 eye = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            asked.Sort((a, b) => Far(a, eye).CompareTo(Far(b, eye)));
            bool done = true;
            using (Perf.BendPass.Time())
            {
                foreach (Sheet s in asked)
                {
                    if (Stopwatch.GetTimestamp() - start > budget) { done = false; break; }
                    using (Perf.Bends.Time()) Bend(s);
                    bentLast++;
                    bentTotal++;
                }
            }
            if (done && asked.Count > 0) WaterNet.BentAll();

            List<long> gliding = WaterNet.GlideZones;
            if (gliding != null && gliding.Count > 0)
            {
                long from = Stopwatch.GetTimestamp();
                WaterNet.Glide(clock);
                int glided = 0;
                foreach (long zone in gliding)
                {
                    Sheet s = Loaded(zone);
                    if (s == null || !s.Sea) continue;
                    Bend(s);
                    glided++;
                }
                WaterNet.Glided(Stopwatch.GetTimestamp() - from, glided);
            }
            bendTicksLast = Stopwatch.GetTimestamp() - start;
        }

        private static float Far(Sheet s, Vector3 eye)
        {
            float dx = ZoneMiddle(s.Zone, true) - eye.x, dz = ZoneMiddle(s.Zone, false) - eye.z;
            return dx * dx + dz * dz;
        }

        // Bends one sheet's drawn mesh: each vertex raised by what lifts the water there, then
        // the providers (dams) snap the vertices their own surfaces hold.
        private static void Bend(Sheet s)
        {
            s.Asked = false;
            s.Stamp = RiverLevels.Stamp;
            MeshRenderer renderer = s.Volume.m_waterSurface;
            MeshFilter filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
            if (filter == null) return;
            if (s.Original == null)
            {
                s.Original = filter.sharedMesh;
                if (s.Original == null || !s.Original.isReadable) return;
                s.Plane = s.Original.vertices;
                s.Points = (Vector3[])s.Plane.Clone();
                s.Wx = new float[s.Plane.Length];
                s.Wz = new float[s.Plane.Length];
            }
            if (s.Plane == null) return;
            Transform t = renderer.transform;
            Matrix4x4 toLocal = t.worldToLocalMatrix;
            bool any = false, moved = false;
            for (int i = 0; i < s.Plane.Length; i++)
            {
                Vector3 w = t.TransformPoint(s.Plane[i]);
                s.Wx[i] = w.x;
                s.Wz[i] = w.z;
                float lift = Lift(w.x, w.z);
                if (lift != 0f) any = true;
                float y = s.Plane[i].y + lift;
                if (Math.Abs(s.Points[i].y - y) > BendStep * 0.5f) { s.Points[i].y = y; moved = true; }
            }
            if (WaterNet.Snap(s.Points, s.Plane, s.Wx, s.Wz, toLocal)) { any = true; moved = true; }
            if (!any)
            {
                // Nothing lifts this sheet: the game's own flat mesh is drawn again.
                if (s.Bent) filter.sharedMesh = s.Original;
                s.Bent = false;
                for (int i = 0; i < s.Points.Length; i++) s.Points[i] = s.Plane[i];
                return;
            }
            if (s.Shaped == null)
            {
                s.Shaped = UnityEngine.Object.Instantiate(s.Original);
                s.Shaped.name = s.Original.name + " (Dalvavo)";
                moved = true;
            }
            if (moved || !s.Bent)
            {
                using (Perf.Uploads.Time())
                {
                    s.Shaped.vertices = s.Points;
                    s.Shaped.RecalculateBounds();
                }
            }
            if (filter.sharedMesh != s.Shaped) filter.sharedMesh = s.Shaped;
            s.Bent = true;
        }

        private static int Nearest(Sheet s, Vector3 at, out float far)
        {
            far = float.NaN;
            if (s.Points == null || s.Wx == null || s.Volume.m_waterSurface == null) return -1;
            int best = -1;
            float d2 = float.PositiveInfinity;
            for (int i = 0; i < s.Points.Length; i++)
            {
                float dx = s.Wx[i] - at.x, dz = s.Wz[i] - at.z;
                float d = dx * dx + dz * dz;
                if (d < d2) { d2 = d; best = i; }
            }
            if (best >= 0) far = Mathf.Sqrt(d2);
            return best;
        }

        /// <summary>
        /// A zone's water volume is taken in as it wakes, before anything moves it, so whether
        /// it loaded at the sea's level (and not below or above it) is judged on the level the
        /// game made it at.
        /// </summary>
        [HarmonyPatch(typeof(WaterVolume), "Awake")]
        internal static class NotBelowTheSea
        {
            [HarmonyPostfix]
            private static void Postfix(WaterVolume __instance)
            {
                try { Seen(__instance); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The water's surface over one pass of many points (a Rivers and Lakes seam's): each
        /// zone's sheet level is looked up once a pass.
        /// </summary>
        internal sealed class Survey
        {
            private readonly Dictionary<long, float> sheetsSeen = new Dictionary<long, float>();

            internal Survey Begin()
            {
                sheetsSeen.Clear();
                return this;
            }

            internal float Surface(float x, float z)
            {
                long zone = ZoneOf(x, z);
                if (!sheetsSeen.TryGetValue(zone, out float sheet))
                    sheetsSeen[zone] = sheet = SheetAt(new Vector3(ZoneMiddle(zone, true), 0f, ZoneMiddle(zone, false)));
                return sheet + RiverLevels.Here(x, z) + WaterNet.Up(x, z) - Funnels.Dip(x, z);
            }
        }
    }
}
