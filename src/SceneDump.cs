/*
 * Reads one square of the running world on the game's thread in budgeted slices and writes it as a
 * single JSON document on a worker thread. A console command, a lab call, a scenario or a peer's
 * request each build a Request and pass it to Start, which takes the one busy flag and sets Read
 * as the job. Runner.Update steps that job once a frame and times each slice; when the job ends,
 * it hands the Scene and the Request to Work on the thread pool. Work calls Finish, which samples
 * the ground grid from the copied tiles, clips the meshes, writes through Json and renames a
 * temporary file into place, then queues the answer for Runner to give on the game's thread.
 * Harmony postfixes keep the points of the mod's unreadable meshes, and a server registers the
 * request handler on every peer it knows.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dalvavo
{
    /// <summary>
    /// Writes one square of the world to a file for the offline renderer: the ground, every piece within it with its colliders, the dams, kept pools and cofferdams that reach into it with their storage, the level rasters, the water meshes and the camera. The world is read in slices of at most BudgetMs a frame on the game's thread; the file is written on a worker thread, gzipped once the JSON reaches PlainBelow bytes.
    ///
    /// "dalvavo scenedump [radius m, 4 to 128, default 48] [server]" dumps the world round you to BepInEx/config/Dalvavo-scenes/; "server" asks the server instead, which writes the file itself and answers in chat (its admins only). "dalvavo scenedump series &lt;seconds&gt; [every] [radius]" is handed to TestKit.
    /// </summary>
    internal static class SceneDump
    {
        /// <summary>
        /// Written as the file's first field, so a reader can tell which layout of the document it
        /// holds.
        /// </summary>
        internal const string Format = "dalvavo-scene/2";
        /// <summary>
        /// The spacing in metres of the terrain grid, and the cell size of the wall, below,
        /// kept-pool and cofferdam cell sets.
        /// </summary>
        internal const float Step = 0.5f;
        /// <summary>
        /// The spacing of the level, drift and current rasters: round x = 100 with radius 48,
        /// GridOf gives 49 points from 52 to 148.
        /// </summary>
        internal const float LevelStep = 2f;
        internal const float DefaultRadius = 48f;
        /// <summary>
        /// Parse refuses a radius outside these two limits, while Take clamps to them instead.
        /// </summary>
        internal const float MinRadius = 4f;
        internal const float MaxRadius = 128f;

        // The most the reading may take of one frame before it waits for the next.
        internal const float BudgetMs = 5f;

        /// <summary>
        /// Names both the handler registered on each peer's connection and the host GameObject.
        /// </summary>
        const string Rpc = "Dalvavo_SceneDump";
        /// <summary>
        /// Parse returns this for a word it doesn't know, and appends it to the out-of-range
        /// message.
        /// </summary>
        const string Usage = "dalvavo scenedump [radius m, 4 to 128, default 48] [server]: the world round you to BepInEx/config/Dalvavo-scenes/ for the offline renderer (server: ask the server, round your position); dalvavo scenedump series <seconds> [every] [radius]: a dump every s round you into one folder";

        // JSON smaller than this is written plain, larger is gzipped.
        internal const int PlainBelow = 64 * 1024;

        /// <summary>
        /// 1 while a dump is being read or written, 0 otherwise. Only Start's compare-exchange sets
        /// it; Work's finally, a throw in Read caught by Runner, or a missing host clears it.
        /// </summary>
        static int busy;
        /// <summary>
        /// Set on the first Install, before setup is tried, so a failed setup is not tried again.
        /// </summary>
        static bool installed;
        /// <summary>
        /// Carries the Runner and survives scene loads; it stays null when Install failed, and
        /// Start then refuses.
        /// </summary>
        static GameObject host;
        /// <summary>
        /// The Read iterator of the dump under way, stepped by Runner.Update; null when nothing is
        /// being read.
        /// </summary>
        static IEnumerator job;
        /// <summary>
        /// The scene being filled and the request it answers; Runner adds each slice's cost to the
        /// scene and passes both to Work.
        /// </summary>
        static Scene scene;
        static Request current;
        // The points and triangles each of the mod's own meshes was built from, for meshes that are not readable.
        static readonly ConditionalWeakTable<Mesh, Kept> kept = new ConditionalWeakTable<Mesh, Kept>();
        /// <summary>
        /// For each argument type, its Points and Triangles fields, either of which may be null.
        /// Remember fills it once per type, under a lock.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> shapeFields = new Dictionary<Type, FieldInfo[]>();

        // Answers to give on the game's thread, drained in Runner.Update.
        static readonly ConcurrentQueue<KeyValuePair<Action<string>, string>> replies = new ConcurrentQueue<KeyValuePair<Action<string>, string>>();
        /// <summary>
        /// Runner restarts it before each slice, and Read compares it with BudgetMs to decide when
        /// to yield.
        /// </summary>
        static readonly Stopwatch frameWatch = new Stopwatch();
        /// <summary>
        /// The connections already carrying the handler, so that Register registers each one only
        /// once.
        /// </summary>
        static readonly HashSet<ZRpc> listening = new HashSet<ZRpc>();
        /// <summary>
        /// When a refusal was last printed to each connection, so a repeated request gets at most
        /// one line a second.
        /// </summary>
        static readonly Dictionary<ZRpc, float> refusedAt = new Dictionary<ZRpc, float>();
        /// <summary>
        /// Starts far in the past, so the first refusal always reaches the status file.
        /// </summary>
        static float refusalSaid = -1000f;

        /// <summary>
        /// What to dump and where the answer goes. Y is the height used for the piece search when
        /// no tile covers the centre.
        /// </summary>
        sealed class Request
        {
            public float X, Y, Z;
            public float Radius;
            /// <summary>
            /// A headless request reads no water meshes or camera, is recorded with the role
            /// "server", and gets a current raster only when the field is live.
            /// </summary>
            public bool Headless;
            public string Who;
            public Action<string> Reply;
            public string Path;      // where to write, if not to the default folder
            public Frame Frame;      // the scenario frame this dump belongs to, if any
        }

        /// <summary>
        /// Scenario facts copied into the file's scenario object; only Take sets a Frame on a
        /// request.
        /// </summary>
        internal sealed class Frame
        {
            public string Run, Name;
            public int Index;
            public float T, Every;
            public string Clock, Water;
            public double ClockAdded;
        }

        /// <summary>
        /// A heightmap's heights, copied on the game's thread so the worker thread can sample the
        /// ground later. Cx and Cz are its centre, and Scale is the metres per cell.
        /// </summary>
        internal sealed class Tile
        {
            public float Cx, Cz, Y, Scale; public int Cells; public float[] H; // (Cells + 1)² heights
        }

        /// <summary>
        /// A W by H grid of square cells of size Cell from the corner (X0, Z0), kept only as the
        /// runs of cells that are in; Count totals the run lengths.
        /// </summary>
        internal sealed class CellSet
        {
            public float X0, Z0, Cell;
            public int W, H, Count;
            public readonly List<int> Runs = new List<int>();   // [row, first, length], repeated
        }

        /// <summary>
        /// One building piece at its position and rotation, with its enabled colliders flattened
        /// into rows.
        /// </summary>
        internal sealed class PieceRec
        {
            public string Name, Zdo;
            public Vector3 Pos;
            public Quaternion Rot;
            /// <summary>
            /// These stay NaN when the piece has no WearNTear, and the writer turns NaN into null.
            /// </summary>
            public float Health = float.NaN, HealthMax = float.NaN;
            public readonly List<float[]> Colliders = new List<float[]>(); // [kind 0 box 1 sphere 2 capsule 3 mesh 4 bounds, centreX, centreY, centreZ, sizeX, sizeY, sizeZ, rotX, rotY, rotZ, rotW, trigger, layer]
        }

        /// <summary>
        /// A copy of one dam's state, taken on the game's thread by ReadDams, ReadBody and ReadNow.
        /// Fields that start as NaN are written as null when the dam leaves them unset.
        /// </summary>
        internal sealed class DamRec
        {
            public string Key;
            public string State;
            public int Id;
            public float X, Z, Level = float.NaN, Drawn = float.NaN, Natural = float.NaN, Floor = float.NaN, Tail = float.NaN;
            public float DownX, DownZ;
            public float AxisX, AxisZ;
            public float FootX, FootZ, FootLength, FootWidth;
            public bool Whole, Spilling, Holds;
            public float[] RunLevel;
            public float[] RunWidth;
            public float[] RunX, RunZ;
            public float Gap, Sill = float.NaN, GapX, GapZ;
            public float HoleWidth, HoleSill = float.NaN, HoleSoffit = float.NaN, HoleX, HoleZ;
            public readonly List<float[]> Gates = new List<float[]>(); // [x, z, sill, soffit, width, opening]
            /// <summary>
            /// Wall and Below use the 0.5 m grid over the dam's bounds. Pool uses 4 m cells from
            /// the storage's corner.
            /// </summary>
            public CellSet Wall, Pool, Below;
            public int[] CrestCell;
            public float[] CrestPass;
            /// <summary>
            /// The window of storage cells that ReadBody copies: its corner, the curve's H0 and Dh,
            /// and StoreE as one byte per cell, row by row.
            /// </summary>
            public float StoreX0, StoreZ0, StoreH0 = float.NaN, StoreDh;
            public int StoreW, StoreH;
            public byte[] StoreE;
            public bool Body;
            public BodyMesh.WallLine BodyWall;
            public BuiltSurfaces.DrapeFacts BodyDrape;
            public float WayRoundX, WayRoundZ;
            public int WayRoundKind;
            public float WayRoundWidth, WayRoundPassWidth;
            public float WayRoundPassX = float.NaN, WayRoundPassZ = float.NaN;
            public float[] RoundLevel, RoundWidth;
            public float RoundQ;
            public readonly List<Dams.Spot> Spots = new List<Dams.Spot>();
            public readonly List<float> SpotGround = new List<float>(), SpotWater = new List<float>(); // the ground and water at each spot
            public float LevelNow = float.NaN, WayRound = float.NaN, Over = float.NaN, BodyBuilt = float.NaN;
            public bool Drawable;
            public readonly List<float[]> Outlets = new List<float[]>();      // [x, z, sill, soffit, discharge]
            /// <summary>
            /// Zone x, zone z and that zone's natural heights, sorted by zone before writing.
            /// </summary>
            public readonly List<System.ValueTuple<int, int, float[]>> Natural33 = new System.Collections.Generic.List<System.ValueTuple<int, int, float[]>>();
        }

        /// <summary>
        /// One kept pool that reaches the square, copied with its level now and its 0.5 m cells.
        /// </summary>
        internal sealed class PoolRec
        {
            public string Key, State;
            public int Id;
            public float Level = float.NaN, DrawnLevel = float.NaN, Rim = float.NaN, RimX, RimZ, Bed = float.NaN, Area, Sill = float.NaN;
            public bool Capped, Dammed;
            public float Gap, GapX, GapZ;
            public CellSet Cells;
            public bool Drawable;
            public float Over = float.NaN;
        }

        /// <summary>
        /// A river from the rivers-and-lakes field, holding only its knots near the square.
        /// </summary>
        internal sealed class RiverRec
        {
            public string Id;
            public readonly List<Vector3> Knots = new List<Vector3>();
        }
        /// <summary>
        /// A lake from the same field, with its whole outline; each point's y holds the world z.
        /// </summary>
        internal sealed class LakeRec
        {
            public string Id;
            public float Level;
            public readonly List<Vector2> Outline = new List<Vector2>();
        }

        /// <summary>
        /// Take fills Local and Triangles, and Clip then fills World, Clipped, Verts and Tris. A
        /// mesh that isn't readable keeps only its name, material and bounds.
        /// </summary>
        internal sealed class MeshRec
        {
            public string Kind, Name, Material, Shader, Object;
            public bool Readable;
            public Vector3[] Local;     // readable, in its shape's own coordinates
            public int[] Triangles;
            public Bounds Bounds;       // world axis-aligned, always
            public int Verts, Tris;     // once clipped
            public float[] World;       // clipped: x, y, z per vertex
            public int[] Clipped;       // 3 indices per triangle, into World
            /// <summary>
            /// The renderer's local-to-world matrix; Clip applies its top three rows by hand.
            /// </summary>
            public Matrix4x4 ToWorld = Matrix4x4.identity;
        }

        /// <summary>
        /// Everything read for one dump. Read fills it on the game's thread and Runner adds the
        /// slice costs; Finish, on the worker thread, adds Heights and LoadedPoints and clips the
        /// meshes.
        /// </summary>
        internal sealed class Scene
        {
            public string World = "", Role = "", Version = "", Build = "", Taken = "", Valheim = "";
            public float Cx, Cz, Radius;
            /// <summary>
            /// NaN unless read, so a failed clock or tide reading is written as null.
            /// </summary>
            public float Sea = float.NaN, Tide = float.NaN;
            public double NetTime, DayFraction, Hydrology;
            public int Day;
            public float GridX0, GridZ0;
            public int GridN;
            /// <summary>
            /// GridN by GridN heights: row by z, column by x, NaN where no tile was loaded.
            /// </summary>
            public float[] Heights;
            public readonly List<Tile> Tiles = new List<Tile>();
            public readonly List<PieceRec> Pieces = new List<PieceRec>();
            public readonly List<DamRec> Dams = new List<DamRec>();
            public readonly List<PoolRec> Pools = new List<PoolRec>();
            public readonly List<CofferRec> Cofferdams = new List<CofferRec>();
            /// <summary>
            /// The readiness of the river levels and whether the current field had a token when the
            /// dump was read.
            /// </summary>
            public bool LevelsKnown, FieldLive;
            public float LevelsPresence = 1f;
            public float LevelX0, LevelZ0;
            public int LevelN;
            /// <summary>
            /// LevelN by LevelN rasters laid out like Heights; NaN where the zone wasn't loaded or
            /// the reading threw.
            /// </summary>
            public float[] Surface, Rise;
            public bool RlKnown;
            public readonly List<RiverRec> RlRivers = new List<RiverRec>();
            public readonly List<LakeRec> RlLakes = new List<LakeRec>();
            public WaterNet.SurgeState Surge;
            /// <summary>
            /// WaterRead is true only for a dump that isn't headless, even when it finds no water
            /// mesh.
            /// </summary>
            public bool WaterRead, HasCamera;
            public readonly List<MeshRec> Meshes = new List<MeshRec>();
            public Vector3 CamPos, PlayerPos;
            public Quaternion CamRot = Quaternion.identity;
            public float CamFov, CamAspect, CamNear, CamFar;
            /// <summary>
            /// Each section catches its own exceptions, adds a note and carries on, so a dump is
            /// written even when parts fail.
            /// </summary>
            public readonly List<string> Notes = new List<string>();
            /// <summary>
            /// Main-thread time summed over the slices, the longest slice and the slice count, all
            /// added by Runner.
            /// </summary>
            public double MainMs, WorstFrameMs;
            public int Frames, LoadedPoints;
            public Frame Frame;
            public float[] DriftX, DriftZ, CurrentX, CurrentZ;   // on the level raster
        }

        /// <summary>
        /// One cofferdam that reaches the square, with its deficit at the hydrology clock and its
        /// 0.5 m cells.
        /// </summary>
        internal sealed class CofferRec
        {
            public int Id;
            public bool Sealed, Found, Full;
            public float MidX, MidZ, Area;
            public float Bed, Crest, Usual, High;
            public float Start, Rate, From;
            public float Gap, Sill, GapX, GapZ;
            public double SealedAt, BrokenAt;
            public float Deficit, Now, Drawn;
            public float Fill, FillFrom, FillSpeed;
            public double FillAt;
            public long FillSource;
            public CellSet Cells;
        }

        /// <summary>
        /// The points and triangles an unreadable mesh was built from, held against the mesh in the
        /// weak table.
        /// </summary>
        sealed class Kept
        {
            public Vector3[] Points;
            public int[] Triangles;
        }

        // ---------------------------------------------------------------- entry

        /// <summary>"dalvavo scenedump [radius] [server]", or the series.</summary>
        internal static string Command(string[] words, Vector3 at)
        {
            // The series form is checked only for a world and passes its remaining words to
            // TestKit as they stand, without Parse.
            if (words != null && words.Length > 0 && words[0].Equals("series", StringComparison.OrdinalIgnoreCase))
            {
                if (ZNet.instance == null) return "scenedump: not in a world";
                return TestKit.Series(words.Skip(1).ToArray(), at);
            }
            // Parsed before the world check, so a usage error is shown even outside a world.
            if (!Parse(words, out var radius, out var server, out var problem)) return problem;
            var net = ZNet.instance;
            if (net == null || ZoneSystem.instance == null) return "scenedump: not in a world";
            // Installs on first use, before either branch, so the host and the patches exist from
            // then on.
            Install();
            // On a server, "server" simply dumps here: the request goes out only when this game is
            // a client.
            var serverWrites = server && !net.IsServer();
            if (serverWrites)
            {
                var rpc = net.GetServerRPC();
                if (rpc == null) return "scenedump: not connected to the server yet";
                // Only the radius travels; the server centres the dump on this peer's reference
                // position.
                rpc.Invoke(Rpc, radius);
                return FormattableString.Invariant($"scenedump: asked the server for {radius:0} m round you (its admins only); it answers here, and writes the file on the server");
            }
            // The player's own height is the fallback for the piece search, and the dump is
            // headless only on a dedicated, batch-mode or display-less game.
            return Start(new Request { X = at.x, Z = at.z, Y = at.y, Radius = radius, Headless = Headless, Who = "this game", Reply = ConsoleReply });
        }

        // "x z [radius]": a dump round a given point, answered in the status file.
        internal static string Lab(string words)
        {
            // Spaces and commas both separate, so "10,20 30" gives x 10, z 20 and radius 30.
            var w = (words ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length < 2 || !float.TryParse(w[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                return "scenedump x z [radius]";
            // The rest goes through Parse, so "server" is accepted here, but nothing uses it.
            if (!Parse(w.Skip(2).ToArray(), out var radius, out var server, out var problem)) return problem;
            if (ZNet.instance == null || ZoneSystem.instance == null) return "scenedump: not in a world";
            Install();
            // Always headless, so no camera or water meshes; the answer goes to the status file.
            return Start(new Request { X = x, Z = z, Y = 0f, Radius = radius, Headless = true, Who = "the lab", Reply = s => Status.Write(s) });
        }

        /// <summary>A radius and "server", in any order.</summary>
        internal static bool Parse(string[] words, out float radius, out bool server, out string problem)
        { radius = DefaultRadius; server = false; problem = null;
          // Each word is trimmed and lowercased, and blanks are skipped. A later number replaces
          // an earlier one, so "20 30" gives 30, and "Server" counts as "server".
          foreach (var w in words ?? new string[0]) { var t = (w ?? "").Trim().ToLowerInvariant(); if (t.Length == 0) continue;
              // A word that parses as NaN or infinity counts as unknown and returns the usage.
              if (t == "server") server = true;
              else if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) && !float.IsNaN(r) && !float.IsInfinity(r)) radius = r;
              else { problem = Usage; return false; } }
          // The range is checked after every word is read: "3" and "129" both fail here, with the
          // usage appended.
          if (radius < MinRadius || radius > MaxRadius) { problem = FormattableString.Invariant($"scenedump: a radius from {MinRadius:0} to {MaxRadius:0} m (a larger square is a larger file: 0.5 m ground, {MaxRadius:0} m is 262,000 points). {Usage}"); return false; }
          // Success leaves problem null and server false unless the word was given.
          return true; }

        /// <summary>
        /// Any one of a dedicated server, batch mode or a null graphics device means there is no
        /// camera to read.
        /// </summary>
        static bool Headless { get { var net = ZNet.instance; return (net != null && net.IsDedicated()) || Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null; } }

        /// <summary>
        /// Writes to the in-game console when one exists and does nothing otherwise.
        /// </summary>
        static void ConsoleReply(string text) { ((Terminal)Console.instance)?.AddString("Dalvavo: " + text); }

        // Heights ------------------------------------------------------------

        /// <summary>The ground at a point inside a tile: the heightmap's quad split along the (col + 1, row) - (col, row + 1) diagonal, plus the tile's Y.</summary>
        internal static bool GroundAt(IList<Tile> tiles, float x, float z, out float height)
        { for (int t = 0; t < tiles.Count; t++)
          { var tile = tiles[t]; var half = 0.5f * tile.Cells * tile.Scale;
            // Offsets from the tile's centre; a point outside by any amount moves on to the next
            // tile, so on a shared edge the first tile in the list wins.
            float fx = x - tile.Cx, fz = z - tile.Cz;
            if (fx < -half || fx > half || fz < -half || fz > half) continue;
            // Grid coordinates in cells from the tile's corner: on a 4-cell tile at x 64 with
            // scale 1, x = 63 gives gx = 1.
            float gx = (fx + half) / tile.Scale, gz = (fz + half) / tile.Scale;
            int stride = tile.Cells + 1;
            // The clamp puts a point on the far edge into the last quad with u or v equal to 1: x
            // = 66 on that tile gives gx 4, col 3, u 1.
            int col = Math.Min((int)gx, tile.Cells - 1), row = Math.Min((int)gz, tile.Cells - 1);
            float u = gx - col, v = gz - row;
            float h00 = tile.H[row * stride + col], h10 = tile.H[row * stride + col + 1], h01 = tile.H[(row + 1) * stride + col], h11 = tile.H[(row + 1) * stride + col + 1];
            // Below the diagonal (u + v ≤ 1) the plane through h00, h10 and h01; above it, the
            // plane through h11, h01 and h10. At (63, -64) on the self-test tile, u = v = 0 gives
            // h00 = 1, plus Y 10, so 11.
            height = (u + v <= 1f ? h00 + u * (h10 - h00) + v * (h01 - h00) : h11 + (1f - u) * (h01 - h11) + (1f - v) * (h10 - h11)) + tile.Y;
            // No tile holds the point: NaN and false, which Ground stores as an unloaded point.
            return true; } height = float.NaN; return false; }

        /// <summary>A grid on the step's lattice: the first point at or before the square's side, and how many points cover it.</summary>
        internal static void GridOf(float centre, float radius, float step, out float first, out int n)
        { first = (float)Math.Floor((centre - radius) / step) * step;
          // (148.3 - 52) / 0.5 = 192.6 rounds up to 193, plus one gives 194 points, ending at
          // 148.5. The 1e-4 stops an exact multiple from gaining a point: centre 100 gives 192, so
          // 193 points.
          n = (int)Math.Ceiling((centre + radius - first) / step - 1e-4) + 1; }

        /// <summary>The ground on the half-metre grid, NaN where no tile was loaded.</summary>
        static void Ground(Scene s)
        { GridOf(s.Cx, s.Radius, Step, out s.GridX0, out var nx); GridOf(s.Cz, s.Radius, Step, out s.GridZ0, out var nz);
          // The grid is square with the larger count, so it covers the square along both axes even
          // when the two floors land differently.
          s.GridN = Math.Max(nx, nz); var heights = new float[s.GridN * s.GridN]; int loaded = 0;
          for (int row = 0; row < s.GridN; row++)
          {   for (int col = 0; col < s.GridN; col++)
            {   float x = s.GridX0 + col * Step, z = s.GridZ0 + row * Step;
                // LoadedPoints counts the points under any tile, and the status message reports it
                // against GridN squared.
                if (GroundAt(s.Tiles, x, z, out var h)) { heights[row * s.GridN + col] = h; loaded++; }
                else heights[row * s.GridN + col] = float.NaN;
            } }
          s.Heights = heights; s.LoadedPoints = loaded; }

        // ---------------------------------------------------------------- state

        static IEnumerator Read(Request rq, Scene s)
        {
            // An iterator: each yield return null ends one slice, and Runner resumes from that
            // point on the next frame.
            var net = ZNet.instance;
            s.World = net.GetWorldName() ?? "";
            s.Role = rq.Headless ? "server" : "player";
            // UTC, second precision, invariant culture.
            s.Taken = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            s.Version = "0.1.6"; s.Build = BuildId(); s.Valheim = Version.GetVersionString();
            s.Cx = rq.X; s.Cz = rq.Z; s.Radius = rq.Radius;
            s.Sea = ZoneSystem.instance.m_waterLevel;
            // One try for all the clock readings: a throw in the tide leaves the net time,
            // hydrology clock and day at their defaults, and adds a note.
            try { s.Tide = TideLevels.Here(new Vector3(rq.X, 0f, rq.Z)); s.NetTime = net.GetTimeSeconds(); s.Hydrology = HydrologyClock.Now;
                if (EnvMan.instance != null) { s.Day = EnvMan.instance.GetDay(); s.DayFraction = EnvMan.instance.GetDayFraction(); } }
            catch (Exception e) { s.Notes.Add("clock: " + e.GetBaseException().Message); }

            // The square's bounds, used by every reader below.
            float x0 = rq.X - rq.Radius, x1 = rq.X + rq.Radius, z0 = rq.Z - rq.Radius, z1 = rq.Z + rq.Radius;

            // The ground first: it is most of the time and the easiest to keep in slices.
            foreach (var hm in Heightmap.GetAllHeightmaps().ToArray())
            {   try
                {   if (hm == null || hm.IsDistantLod) continue;
                    var c = hm.transform.position; float half = 0.5f * hm.m_width * hm.m_scale;
                    // Keeps tiles that overlap the square with a 1 m margin.
                    if (c.x + half < x0 - 1f || c.x - half > x1 + 1f || c.z + half < z0 - 1f || c.z - half > z1 + 1f) continue;
                    int stride = hm.m_width + 1;
                    var tile = new Tile { Cx = c.x, Cz = c.z, Y = c.y, Scale = hm.m_scale, Cells = hm.m_width, H = new float[stride * stride] };
                    // Copies (stride) by (stride) heights on the game's thread, so Ground can
                    // sample them later from the worker thread.
                    for (int row = 0; row < stride; row++) for (int col = 0; col < stride; col++) tile.H[row * stride + col] = hm.GetHeight(col, row);
                    s.Tiles.Add(tile);
                } catch (Exception e)  { s.Notes.Add("heightmap: " + e.GetBaseException().Message); }
                // The budget is checked after each whole tile, so one tile's copy can run past
                // BudgetMs.
                if (frameWatch.Elapsed.TotalMilliseconds >= BudgetMs) yield return null;
            }
            // The piece search is centred on the ground at the request's point when a tile holds
            // it, else on the request's Y.
            var g = rq.Y;
            if (GroundAt(s.Tiles, rq.X, rq.Z, out var h0)) g = h0;
            var pieces = new List<Piece>();
            // A search radius of the square's radius × 1.4143 is larger than the square's
            // half-diagonal, plus a 100 m margin; the loop below keeps only the pieces inside the
            // square.
            try { Piece.GetAllPiecesInRadius(new Vector3(rq.X, g, rq.Z), rq.Radius * 1.4143f + 100f, pieces); }
            catch (Exception e) { s.Notes.Add("pieces: " + e.GetBaseException().Message); }
            // One list, reused for every piece's colliders.
            var colliders = new List<Collider>();
            foreach (var piece in pieces)
            {   try
                {   if (piece == null) continue;
                    var pos = piece.transform.position;
                    // A piece is kept by its position alone, so one that only overhangs the square
                    // is left out.
                    if (pos.x < x0 || pos.x > x1 || pos.z < z0 || pos.z > z1) continue;
                    // The game object's name with "(Clone)" removed.
                    var rec = new PieceRec { Name = piece.gameObject.name.Replace("(Clone)", "").Trim(), Pos = pos, Rot = piece.transform.rotation };
                    var nview = piece.GetComponent<ZNetView>(); var zdo = nview != null ? nview.GetZDO() : null;
                    rec.Zdo = zdo != null ? zdo.m_uid.ToString() : "";
                    var wear = piece.GetComponent<WearNTear>();
                    // The current health is rebuilt as the percentage times the maximum.
                    if (wear != null) { rec.HealthMax = wear.m_health; rec.Health = wear.GetHealthPercentage() * wear.m_health; }
                    // The false leaves out colliders on inactive children, and the next line skips
                    // disabled ones.
                    piece.GetComponentsInChildren(false, colliders);
                    foreach (var c in colliders) if (c != null && c.enabled) AddCollider(rec, c);
                    s.Pieces.Add(rec);
                } catch (Exception e) { s.Notes.Add("piece: " + e.GetBaseException().Message); }
                if (frameWatch.Elapsed.TotalMilliseconds >= BudgetMs) yield return null;
            }

            // The mod's own records.
            try
            {   ReadDams(s, x0, x1, z0, z1);
                ReadPools(s, x0, x1, z0, z1);
                ReadCofferdams(s, x0, x1, z0, z1);
                ReadRiversAndLakes(s, x0, x1, z0, z1);
            } catch (Exception e) { s.Notes.Add("records: " + e.GetBaseException().Message); }
            // The four readers share one budget check.
            if (frameWatch.Elapsed.TotalMilliseconds >= BudgetMs) yield return null;

            // The levels on the two-metre raster.
            GridOf(rq.X, rq.Radius, LevelStep, out s.LevelX0, out var lx); GridOf(rq.Z, rq.Radius, LevelStep, out s.LevelZ0, out var lz);
            s.LevelN = Math.Max(lx, lz);
            s.Surface = new float[s.LevelN * s.LevelN]; s.Rise = new float[s.LevelN * s.LevelN];
            // The ready flag and presence of the river levels at this moment.
            s.LevelsKnown = RiverLevels.Ready; s.LevelsPresence = RiverLevels.Presence;
            s.DriftX = new float[s.LevelN * s.LevelN]; s.DriftZ = new float[s.LevelN * s.LevelN];
            s.FieldLive = CurrentField.Token != null;
            // The current raster exists on a client or when the field has a token; otherwise both
            // arrays stay null and the writer leaves out their keys.
            if (!rq.Headless || s.FieldLive) { s.CurrentX = new float[s.LevelN * s.LevelN]; s.CurrentZ = new float[s.LevelN * s.LevelN]; }
            // The holding dams whose pools reach the square, each with the level its drift is taken at.
            var drifting = new List<System.ValueTuple<Dams.Dam, float>>();
            // Pool extents use 4 m cells. The level is the LevelNow just recorded for the same id
            // and key, or the dam's Level when there is no record; a NaN level leaves the dam out.
            if (Dams.Any) foreach (var d in Dams.Live)
                if (d != null && d.Holds && d.Pool != null && d.Wall != null && Overlaps(d.Pool.X0, d.Pool.X0 + d.Pool.W * 4f, x0, x1) && Overlaps(d.Pool.Z0, d.Pool.Z0 + d.Pool.H * 4f, z0, z1))
                {   var lv = s.Dams.FirstOrDefault(r => r.Id == d.Id && r.Key == d.Key.ToString())?.LevelNow ?? d.Level;
                    if (!float.IsNaN(lv)) drifting.Add((d, lv)); }
            var zones = ZoneSystem.instance;
            // One row of the raster per step, with the budget checked after each row.
            for (int row = 0; row < s.LevelN; row++)
            {   for (int col = 0; col < s.LevelN; col++)
                {   var p = new Vector3(s.LevelX0 + col * LevelStep, 0f, s.LevelZ0 + row * LevelStep);
                    // A failing point adds a note only while fewer than 20 notes exist, so one bad
                    // raster can't flood the file.
                    float surface = float.NaN, rise = float.NaN;
                    // Surface and rise are read only in loaded zones; elsewhere both stay NaN.
                    try { if (zones.IsZoneLoaded(p)) { surface = TideLevels.SurfaceAt(p); rise = RiverLevels.Here(p.x, p.z); } }
                    catch (Exception e) { if (s.Notes.Count < 20) s.Notes.Add("levels: " + e.GetBaseException().Message); }
                    s.Surface[row * s.LevelN + col] = surface; s.Rise[row * s.LevelN + col] = rise;
                    float dx = float.NaN, dz = float.NaN;
                    // The drift of every pool that covers the point at its level is summed,
                    // starting from 0 at the first: pools giving (1, 0) and (0.5, 0.5) make (1.5,
                    // 0.5). When no pool covers the point, the drift stays NaN.
                    try { foreach (var (d, lv) in drifting) if (d.Pool.Covers(p.x, p.z, lv)) { var c = Dams.Drift(d, p.x, p.z); dx = (float.IsNaN(dx) ? 0f : dx) + c.x; dz = (float.IsNaN(dz) ? 0f : dz) + c.y; } }
                    catch (Exception e) { if (s.Notes.Count < 20) s.Notes.Add("drift: " + e.GetBaseException().Message); }
                    s.DriftX[row * s.LevelN + col] = dx; s.DriftZ[row * s.LevelN + col] = dz;
                    if (s.CurrentX != null) { float cx = float.NaN, cz = float.NaN;
                        // The current is sampled at the surface height, so it is skipped wherever
                        // the surface is NaN.
                        try { if (!float.IsNaN(surface) && CurrentField.TryGet(new Vector3(p.x, surface, p.z), out var c)) { cx = c.x; cz = c.y; } }
                        catch (Exception e) { if (s.Notes.Count < 20) s.Notes.Add("current: " + e.GetBaseException().Message); }
                        s.CurrentX[row * s.LevelN + col] = cx; s.CurrentZ[row * s.LevelN + col] = cz; }
                }
                // The budget is checked per row, so one row of points can run past BudgetMs.
                if (frameWatch.Elapsed.TotalMilliseconds >= BudgetMs) yield return null;
            }

            // The surge state over the square.
            try { s.Surge = WaterNet.State(x0, x1, z0, z1); }
            catch (Exception e) { s.Notes.Add("surge: " + e.GetBaseException().Message); }

            // The water meshes and the camera: client only.
            if (!rq.Headless)
            {   s.WaterRead = true;
                // A copy again, since the loop may pause between water instances.
                foreach (var w in Water.Instances.ToArray())
                {   try { ReadZoneOrOwn(s, w, x0, x1, z0, z1); } catch (Exception e) { s.Notes.Add("water: " + e.GetBaseException().Message); }
                    if (frameWatch.Elapsed.TotalMilliseconds >= BudgetMs) yield return null;
                }
                // The pour sheets are read in one go after the water meshes, with no budget check
                // of their own.
                try { ReadPours(s, x0, x1, z0, z1); } catch (Exception e) { s.Notes.Add("pour sheets: " + e.GetBaseException().Message); }
                // Camera.main first, then the camera on the game camera's object.
                try { var cam = Camera.main ?? (GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null);
                    if (cam != null) { s.HasCamera = true; s.CamPos = cam.transform.position; s.CamRot = cam.transform.rotation; s.CamFov = cam.fieldOfView; s.CamAspect = cam.aspect; s.CamNear = cam.nearClipPlane; s.CamFar = cam.farClipPlane; }
                    // PlayerPos stays zero when there is no local player.
                    if (Player.m_localPlayer != null) s.PlayerPos = Player.m_localPlayer.transform.position;
                } catch (Exception e) { s.Notes.Add("camera: " + e.GetBaseException().Message); }
            }
        }

        /// <summary>A collider as a world-space box, sphere or capsule, or its mesh's or its own bounds.</summary>
        static void AddCollider(PieceRec rec, Collider c)
        { var t = c.transform; var s = t.lossyScale; s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
          // Each kind stores half-sizes. A box stores half its scaled size; a sphere its radius on
          // all three axes; a capsule its radius across and half its height along its axis, but
          // never less than the radius. A capsule along Y (direction 1) with radius 0.5, height 3
          // and scale (2, 1, 1) gives r = 0.5 × max(1, 2) = 1 and h = max(1.5, 1) = 1.5.
          int kind; Vector3 centre, size; Quaternion rot = t.rotation;
          if (c is BoxCollider b) { kind = 0; centre = t.TransformPoint(b.center); size = Vector3.Scale(b.size, s) * 0.5f; }
          else if (c is SphereCollider k) { kind = 1; centre = t.TransformPoint(k.center); var r = k.radius * Math.Max(s.x, Math.Max(s.y, s.z)); size = new Vector3(r, r, r); }
          else if (c is CapsuleCollider cap) { kind = 2; centre = t.TransformPoint(cap.center); var ax = cap.direction; var r = cap.radius * Math.Max(s[(ax + 1) % 3], s[(ax + 2) % 3]); var h = Math.Max(cap.height * 0.5f * s[ax], r); size = new Vector3(r, r, r); size[ax] = h; }
          else if (c is MeshCollider mc && mc.sharedMesh != null) { kind = 3; var bo = mc.sharedMesh.bounds; centre = t.TransformPoint(bo.center); size = Vector3.Scale(bo.extents, s); }
          else { kind = 4; var bo = c.bounds; centre = bo.center; size = bo.extents; rot = Quaternion.identity; }
          // Kind 4's rotation is the identity because world bounds are axis-aligned. Trigger is
          // written as 1 or 0, and the layer number is stored as a float.
          rec.Colliders.Add(new float[] { kind, centre.x, centre.y, centre.z, size.x, size.y, size.z, rot.x, rot.y, rot.z, rot.w, c.isTrigger ? 1f : 0f, c.gameObject.layer }); }

        /// <summary>
        /// Closed intervals, so ranges that only touch at an end count as overlapping.
        /// </summary>
        static bool Overlaps(float a0, float a1, float b0, float b1) { return a1 >= b0 && a0 <= b1; }

        static void ReadDams(Scene s, float x0, float x1, float z0, float z1)
        {
            // No dams at all: s.Dams stays empty.
            if (!Dams.Any) return;
            foreach (var fp in Dams.Footprints(new Vector3(s.Cx, 0f, s.Cz), s.Radius * 1.5f + 64f)) { }
            foreach (var d in Dams.Live)
            {   if (d == null || d.Wall == null) continue;
                // A dam counts when its cell bounds overlap the square, even if its wall cells
                // don't.
                if (!Overlaps(d.BX0, d.BMaxX, x0, x1) || !Overlaps(d.BZ0, d.BMaxZ, z0, z1)) continue;
                // Clone copies the arrays the dam holds, and a missing array stays null.
                var rec = new DamRec { Key = d.Key.ToString(), Id = d.Id, State = d.State.ToString(), X = d.X, Z = d.Z, Level = d.Level, Drawn = d.Drawn, Natural = d.Natural, Floor = d.Floor, Tail = d.Tail,
                    DownX = d.DownX, DownZ = d.DownZ, AxisX = d.FootAX, AxisZ = d.FootAZ, FootX = d.FootX, FootZ = d.FootZ, FootLength = d.FootLength, FootWidth = d.FootWidth,
                    Whole = d.Whole, Spilling = d.Spilling, Holds = d.Holds,
                    RunLevel = (float[])d.RunLevel?.Clone(), RunWidth = (float[])d.RunWidth?.Clone(), RunX = (float[])d.RunX?.Clone(), RunZ = (float[])d.RunZ?.Clone(),
                    Gap = d.Gap, Sill = d.Sill, GapX = d.GapX, GapZ = d.GapZ, HoleWidth = d.HoleWidth, HoleSill = d.HoleSill, HoleSoffit = d.HoleSoffit, HoleX = d.HoleX, HoleZ = d.HoleZ };
                // Missing gates mean none; each row is x, z, sill, soffit, width, opening.
                foreach (var gate in d.Gates ?? new Dams.Gate[0])
                    rec.Gates.Add(new float[] { gate.X, gate.Z, gate.Sill, gate.Soffit, gate.Width, gate.Control.Opening });
                // The wall is on the 0.5 m grid over the dam's bounds, and the delegate reads the
                // dam's wall flags by index.
                rec.Wall = new CellSet { X0 = d.BX0, Z0 = d.BZ0, Cell = Step, W = d.BW, H = d.BH };
                RunsOf(rec.Wall, d.Wall.Length, c => d.Wall[c]);
                var p = d.Pool;
                // The pool is recorded only when the dam has a storage grid and a known level.
                if (p != null && p.E != null && !float.IsNaN(d.Level))
                {   var level = d.Level;
                    rec.Pool = new CellSet { X0 = p.X0, Z0 = p.Z0, Cell = 4f, W = p.W, H = p.H };
                    // A 4 m cell is in when the pool covers its centre at the dam's level: with W
                    // = 5, cell 7 is column 2, row 1, so its centre is X0 + 10, Z0 + 6.
                    RunsOf(rec.Pool, p.E.Length, c => p.Covers(p.X0 + (c % p.W + 0.5f) * 4f, p.Z0 + (c / p.W + 0.5f) * 4f, level));
                }
                ReadBody(rec, d, x0, x1, z0, z1);
                // Uses the hydrology clock read at the start of Read, so every dam is judged at
                // the same moment.
                ReadNow(rec, d, s.Hydrology);
                s.Dams.Add(rec);
            }
        }

        /// <summary>A dam's cells below the wall, its crest, its storage near the square, the natural heights round it, its outlets and its built body.</summary>
        static void ReadBody(DamRec rec, Dams.Dam d, float x0, float x1, float z0, float z1)
        {
            // Below is laid out exactly like the wall, over the dam's bounds.
            if (d.Below != null)
            { rec.Below = new CellSet { X0 = d.BX0, Z0 = d.BZ0, Cell = Step, W = d.BW, H = d.BH };
              RunsOf(rec.Below, d.Below.Length, c => d.Below[c]); }
            // Null-safe copies: an absent crest stays null, and the writer writes an empty array.
            rec.CrestCell = (int[])d.CrestCell?.Clone(); rec.CrestPass = (float[])d.CrestPass?.Clone();
            var store = d.Pool;
            if (store != null && store.E != null && store.W > 0 && store.H > 0)
            {   // The storage cells within 88 m of the square.
                // The window of 4 m cells reaching 88 m past the square, clamped to the grid: with
                // x0 = 52 and X0 = 0, c0 = floor(-36 / 4) = -9, so 0.
                int c0 = Math.Max(0, Mathf.FloorToInt((x0 - 88f - store.X0) / 4f)), c1 = Math.Min(store.W - 1, Mathf.FloorToInt((x1 + 88f - store.X0) / 4f));
                int r0 = Math.Max(0, Mathf.FloorToInt((z0 - 88f - store.Z0) / 4f)), r1 = Math.Min(store.H - 1, Mathf.FloorToInt((z1 + 88f - store.Z0) / 4f));
                // No overlap leaves StoreE null, and the writer writes "storage": null.
                if (c1 >= c0 && r1 >= r0)
                { rec.StoreX0 = store.X0 + c0 * 4f; rec.StoreZ0 = store.Z0 + r0 * 4f;
                  rec.StoreW = c1 - c0 + 1; rec.StoreH = r1 - r0 + 1; rec.StoreH0 = store.Curve.H0; rec.StoreDh = store.Curve.Dh;
                  rec.StoreE = new byte[rec.StoreW * rec.StoreH];
                  // Copies row by row from the storage's own row stride into the window's.
                  for (int r = 0; r < rec.StoreH; r++) for (int c = 0; c < rec.StoreW; c++) rec.StoreE[r * rec.StoreW + c] = store.E[(r0 + r) * store.W + (c0 + c)]; }
            }
            {   // The natural heights of every zone within 80 m of the square.
                var natural = d.Natural33;
                if (natural != null) foreach (var kv in natural)
                {   int zx = (int)(kv.Key >> 32), zz = (int)(uint)kv.Key;
                    // A zone's corner: zone 2 spans 96 to 160 m.
                    float bx0 = zx * 64f - 32f, bz0 = zz * 64f - 32f;
                    if (kv.Value != null && Overlaps(bx0, bx0 + 64f, x0 - 80f, x1 + 80f) && Overlaps(bz0, bz0 + 64f, z0 - 80f, z1 + 80f))
                        rec.Natural33.Add((zx, zz, (float[])kv.Value.Clone())); }
                rec.Natural33.Sort((p, q) => p.Item1 != q.Item1 ? p.Item1.CompareTo(q.Item1) : p.Item2.CompareTo(q.Item2)); } // by zone, so files compare by eye
            // Declared outlets, or the ones OutletRows derives.
            rec.Outlets.AddRange(OutletRows(d));
            // BodyOf gives whether a body is built, and hands back its built value and wall line;
            // the drape is read only when a body exists.
            rec.Body = BuiltSurfaces.BodyOf(d.Key, out var built, out var wall); rec.BodyBuilt = built; rec.BodyWall = wall;
            rec.BodyDrape = rec.Body ? BuiltSurfaces.DrapeOf(d.Key) : null; }

        // The dam's declared outlets, or for a holding dam without them, the crest runs, the gap and the hole below its level.
        internal static List<float[]> OutletRows(Dams.Dam d)
        {
            // Rows of x, z, sill, soffit and discharge.
            var outlets = new List<float[]>();
            foreach (var o in d.Outlets ?? new Dams.Outlet[0]) outlets.Add(new[] { o.X, o.Z, o.Sill, o.Soffit, o.Q });
            // Derived rows are built only when the dam has an outlets array, holds, and declared
            // none; otherwise the declared rows, or none, are returned.
            if (outlets.Count > 0 || d.Outlets == null || !d.Holds) return outlets;
            // The level the derived rows are judged against: OutletsAt when set, else the dam's
            // level, and nothing at all when both are NaN.
            var table = !float.IsNaN(d.OutletsAt) ? d.OutletsAt : d.Level;
            if (float.IsNaN(table)) return outlets;
            // The loop stops at the first crest run that isn't below the table level, so only a
            // leading stretch of runs becomes outlets, with soffit and discharge 0.
            for (int i = 0; d.RunLevel != null && i < d.RunLevel.Length && d.RunLevel[i] < table; i++) outlets.Add(new[] { d.RunX[i], d.RunZ[i], d.RunLevel[i], 0f, 0f });
            // The gap's soffit is positive infinity, which Json.Format writes as null.
            if (!d.Whole && d.Gap > 0f && d.Sill < table) outlets.Add(new[] { d.GapX, d.GapZ, d.Sill, float.PositiveInfinity, 0f });
            // The hole counts only when the dam isn't whole and its sill lies below the table
            // level.
            if (!d.Whole && d.HoleWidth > 0f && d.HoleSill < table) outlets.Add(new[] { d.HoleX, d.HoleZ, d.HoleSill, d.HoleSoffit, 0f });
            return outlets;
        }

        /// <summary>The dam's level now, its way round, and the ground and water at each of its spots.</summary>
        static void ReadNow(DamRec rec, Dams.Dam d, double now)
        {
            // The level now comes from the volume stored at the hydrology clock, turned into a
            // level by the storage curve; it stays NaN for a dam that doesn't hold.
            if (d.Holds && d.Pool != null) rec.LevelNow = d.Pool.Curve.LevelOf(Dams.Stored(d, now));
            rec.WayRound = d.WayRound; rec.WayRoundX = d.WayRoundX; rec.WayRoundZ = d.WayRoundZ; rec.WayRoundKind = d.WayRoundKind; rec.WayRoundWidth = d.WayRoundWidth; rec.WayRoundPassX = d.WayRoundPassX;
            rec.WayRoundPassZ = d.WayRoundPassZ; rec.WayRoundPassWidth = d.WayRoundPassWidth; rec.RoundLevel = d.RoundLevel; rec.RoundWidth = d.RoundWidth;
            // The flow round the dam, judged at the level now, or at Level when that is NaN.
            rec.RoundQ = BuiltSurfaces.RoundNow(d, float.IsNaN(rec.LevelNow) ? d.Level : rec.LevelNow);
            rec.Spots.AddRange(Dams.Spots(d));
            foreach (var spot in rec.Spots)
            {   float ground = float.NaN, water = float.NaN;
                // The ground comes from the heightmap, then from the world generator, else NaN.
                // The water is read only in a loaded zone.
                if (!float.IsNaN(spot.X) && !float.IsNaN(spot.Z)) { var p = new Vector3(spot.X, 0f, spot.Z); ground = Heightmap.GetHeight(p, out var gh) ? gh : (WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(spot.X, spot.Z) : float.NaN); if (ZoneSystem.instance.IsZoneLoaded(p)) water = TideLevels.SurfaceAt(p); }
                // These two lists stay index-aligned with Spots, one entry per spot even when both
                // are NaN.
                rec.SpotGround.Add(ground); rec.SpotWater.Add(water); }
            // Uses the same level fallback as RoundNow.
            rec.Drawable = BuiltSurfaces.Drawable(d, float.IsNaN(rec.LevelNow) ? d.Level : rec.LevelNow, out var over); rec.Over = over;
        }

        static void ReadPools(Scene s, float x0, float x1, float z0, float z1)
        {
            // The clock is read again here, so a pool's level can be taken a moment after the
            // dams'.
            double now = HydrologyClock.Now;
            foreach (var p in KeptPools.Live)
            {   var c = p?.Cells; if (c == null || c.Inside == null) continue;
                // The pool's cells are 0.5 m, so its extent is W × Step by H × Step.
                if (!Overlaps(c.X0, c.X0 + c.W * Step, x0, x1) || !Overlaps(c.Z0, c.Z0 + c.H * Step, z0, z1)) continue;
                var rec = new PoolRec { Key = p.Key.ToString(), Id = p.Id, State = p.State.ToString(), Rim = p.Rim,
                    RimX = p.RimX, RimZ = p.RimZ, Bed = p.Bed, Area = p.Area, Capped = p.Capped, Dammed = p.Dammed,
                    Gap = p.Gap, Sill = p.Sill, GapX = p.GapX, GapZ = p.GapZ };
                // A throw leaves the level NaN and adds a note; the pool is still recorded.
                try { rec.Level = KeptPools.LevelNow(p, now); } catch (Exception e) { s.Notes.Add("pool level: " + e.GetBaseException().Message); }
                // The drawn level is looked up at the pool's middle and stays NaN when nothing is
                // drawn there.
                if (BuiltSurfaces.TryLevel(p.MidX, p.MidZ, out var dl)) rec.DrawnLevel = dl;
                rec.Cells = new CellSet { X0 = c.X0, Z0 = c.Z0, Cell = Step, W = c.W, H = c.H };
                RunsOf(rec.Cells, c.Inside.Length, i => c.Inside[i]);
                // Whether the pool's surface can be drawn, with the amount it is over.
                rec.Drawable = BuiltSurfaces.Drawable(p, out var over); rec.Over = over;
                s.Pools.Add(rec);
            }
        }

        static void ReadCofferdams(Scene s, float x0, float x1, float z0, float z1)
        {
            // A cofferdam without an inside mask is skipped.
            foreach (var e in Cofferdams.Live)
            {   if (e?.Inside == null) continue;
                if (!Overlaps(e.X0, e.X0 + e.W * Step, x0, x1) || !Overlaps(e.Z0, e.Z0 + e.H * Step, z0, z1)) continue;
                var rec = new CofferRec { Id = e.Id, Sealed = e.Sealed, Found = e.Found, MidX = e.MidX, MidZ = e.MidZ, Area = e.Area,
                    Bed = e.Bed, Crest = e.Crest, Usual = e.Usual, High = e.High, Start = e.Start, Rate = e.Rate, From = e.From,
                    Gap = e.Gap, Sill = e.Sill, GapX = e.GapX, GapZ = e.GapZ,
                    SealedAt = e.SealedAt, BrokenAt = e.BrokenAt, Now = e.Now, Drawn = e.Drawn,
                    Fill = e.Fill, FillAt = e.FillAt, FillFrom = e.FillFrom, FillSpeed = e.FillSpeed, FillSource = e.FillSource };
                // The deficit at the scene's hydrology clock, which also reports whether the
                // cofferdam is full; the writer derives its level as Usual minus this deficit.
                rec.Deficit = Cofferdams.Deficit(e, s.Hydrology, out rec.Full);
                rec.Cells = new CellSet { X0 = e.X0, Z0 = e.Z0, Cell = Step, W = e.W, H = e.H };
                RunsOf(rec.Cells, e.Inside.Length, i => e.Inside[i]);
                s.Cofferdams.Add(rec);
            }
        }

        // The rivers and lakes that reach the square, their knots within 64 m of it.
        static void ReadRiversAndLakes(Scene s, float x0, float x1, float z0, float z1)
        {   var field = RiversAndLakes.Recent(Time.realtimeSinceStartup, 30f);
            // With no field, RlKnown stays false and the file says "present": false.
            if (field == null) return;
            s.RlKnown = true;
            foreach (var r in field.Rivers)
            {   if (!r.Knots.Any(k => k.x >= x0 - FieldCell && k.x <= x1 + FieldCell && k.z >= z0 - FieldCell && k.z <= z1 + FieldCell)) continue;
                var rec = new RiverRec { Id = r.Id.ToString() };
                // Only the knots within 64 m of the square are kept.
                foreach (var k in r.Knots) if (k.x >= x0 - 64f && k.x <= x1 + 64f && k.z >= z0 - 64f && k.z <= z1 + 64f) rec.Knots.Add(k);
                s.RlRivers.Add(rec);
            }
            // A lake counts when any outline point lies within 8 m of the square, and then its
            // whole outline is kept.
            foreach (var l in field.Lakes)
            {   if (!l.Outline.Any(k => k.x >= x0 - FieldCell && k.x <= x1 + FieldCell && k.y >= z0 - FieldCell && k.y <= z1 + FieldCell)) continue;
                var rec = new LakeRec { Id = l.Id.ToString(), Level = l.Level }; rec.Outline.AddRange(l.Outline);
                s.RlLakes.Add(rec);
            }
        }
        /// <summary>
        /// The 8 m margin for deciding whether a river or lake reaches the square.
        /// </summary>
        const float FieldCell = 8f;

        // The cells that are in, as runs along each row.
        static void RunsOf(CellSet set, int cells, Func<int, bool> yes)
        { for (int r = 0; r < set.H; r++)
          { int c = 0; while (c < set.W)
            { int i = r * set.W + c; if (i >= cells || !yes(i)) { c++; continue; }
              // The run extends while cells stay in and within the row.
              int c0 = c; while (c < set.W && r * set.W + c < cells && yes(r * set.W + c)) c++;
              set.Runs.Add(r); set.Runs.Add(c0); set.Runs.Add(c - c0); set.Count += c - c0; } } }

        /// <summary>The mesh builders' postfix: keeps the points and triangles of the first argument that carries them beside the mesh built from them.</summary>
        static void Remember(object[] args, Mesh result)
        {   try
            {   if (result == null || args == null) return;
                // The first argument with both fields wins; the later arguments are not looked at.
                for (int i = 0; i < args.Length; i++)
                {   var shape = args[i];
                    if (shape == null) continue;
                    var type = shape.GetType();
                    FieldInfo[] fs;
                    // Failed lookups are cached too, so each type is reflected on only once.
                    lock (shapeFields) { if (!shapeFields.TryGetValue(type, out fs)) shapeFields[type] = fs = new[] { type.GetField("Points"), type.GetField("Triangles") }; }
                    // Both fields must exist with exactly these types; otherwise the next argument
                    // is tried.
                    if (fs[0] == null || fs[1] == null || fs[0].FieldType != typeof(Vector3[]) || fs[1].FieldType != typeof(int[])) continue;
                    // ConditionalWeakTable.Add throws on a key already present, so a rebuild of
                    // the same mesh removes the old entry first.
                    kept.Remove(result);
                    // Stores the argument's own arrays, taken when the mesh is built.
                    kept.Add(result, new Kept { Points = (Vector3[])fs[0].GetValue(shape), Triangles = (int[])fs[1].GetValue(shape) });
                    return;
                }
            } catch (Exception) { }
        }

        /// <summary>A method by name, or null where it isn't there.</summary>
        static MethodBase TryMethod(Type type, string name)
        { try { return AccessTools.Method(type, name); } catch (Exception) { return null; } }

        /// <summary>The triangles under a mesh: the readable ones themselves, or those kept when the mod built it.</summary>
        static bool Take(Mesh mesh, out Vector3[] points, out int[] triangles)
        {   if (mesh.isReadable) { points = mesh.vertices; triangles = mesh.triangles; return true; }
            // Otherwise it uses the arrays Remember kept for this mesh, but only when both are
            // there.
            if (kept.TryGetValue(mesh, out var k) && k.Points != null && k.Triangles != null) { points = k.Points; triangles = k.Triangles; return true; }
            // Neither way works: the mesh counts as unreadable and is written with its bounds
            // only.
            points = null; triangles = null; return false; }

        static void Add(Scene s, string kind, Renderer renderer, Mesh mesh, Matrix4x4 toWorld, string label, float x0, float x1, float z0, float z1)
        {   var b = renderer.bounds;
            if (!Overlaps(b.min.x, b.max.x, x0, x1) || !Overlaps(b.min.z, b.max.z, z0, z1)) return;
            var m = renderer.sharedMaterial;
            // Material and shader names are empty when the renderer has no material.
            var rec = new MeshRec { Kind = kind, Name = mesh.name, Object = label, Material = m != null ? m.name : "", Shader = m != null && m.shader != null ? m.shader.name : "", ToWorld = toWorld, Bounds = b };
            // The mesh is recorded either way; only a readable one gets points for Clip.
            rec.Readable = Take(mesh, out rec.Local, out rec.Triangles);
            s.Meshes.Add(rec);
        }

        /// <summary>Whether a water renderer is a water volume's surface, or a sheet the mod built for one.</summary>
        static bool ZoneSheet(Water water, MeshRenderer renderer)
        {   var volume = water.GetComponentInParent<WaterVolume>();
            // A sheet counts as a zone's surface when any water volume uses it, or when its mesh
            // name ends in " (Dalvavo)".
            if (volume != null && volume.m_waterSurface == renderer) return true;
            foreach (var other in WaterVolume.Instances) if (other != null && other.m_waterSurface == renderer) return true;
            var filter = renderer.GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null && filter.sharedMesh.name.EndsWith(" (Dalvavo)", StringComparison.Ordinal);
        }

        static void ReadZoneOrOwn(Scene s, Water water, float x0, float x1, float z0, float z1)
        {   if (water == null) return;
            // Needs an enabled renderer and a mesh on the water's own object.
            var mr = water.GetComponent<MeshRenderer>(); var mf = water.GetComponent<MeshFilter>();
            if (mr == null || !mr.enabled || mf == null || mf.sharedMesh == null) return;
            // A zone sheet first, then a mesh whose name starts "Dalvavo own water" as "own", and
            // anything else as "other".
            string kind; if (ZoneSheet(water, mr)) kind = "zone"; else if (mf.sharedMesh.name.StartsWith("Dalvavo own water", StringComparison.Ordinal)) kind = "own"; else kind = "other";
            Add(s, kind, mr, mf.sharedMesh, mr.transform.localToWorldMatrix, water.gameObject.name, x0, x1, z0, z1);
        }

        /// <summary>
        /// Binding flags for a private static field.
        /// </summary>
        const BindingFlags Stored = BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>The pours' sheets, found through BuiltSurfaces' private bookkeeping.</summary>
        static void ReadPours(Scene s, float x0, float x1, float z0, float z1)
        {   var states = typeof(BuiltSurfaces).GetField("pondState", Stored);
            // When the field is missing or isn't a dictionary, the dump gets one note and no
            // pours.
            if (!(states?.GetValue(null) is System.Collections.IDictionary map)) { s.Notes.Add("pours: BuiltSurfaces.pondState not found (the pours' bookkeeping has changed), so none are in this dump"); return; }
            foreach (System.Collections.DictionaryEntry entry in map)
            {   var pond = entry.Value;
                var spillField = pond?.GetType().GetField("Spill");
                // A pond whose type has no Spill field adds a note and ends the loop, so the ponds
                // after it are skipped.
                if (spillField == null) { s.Notes.Add("pours: Pond.Spill not found"); return; }
                var spill = spillField.GetValue(pond);
                // A pond with no spill has nothing to draw.
                if (spill == null) continue;
                var ptype = spill.GetType();
                var root = ptype.GetField("Root")?.GetValue(spill) as GameObject;
                var mesh = ptype.GetField("Mesh")?.GetValue(spill) as Mesh;
                // Needs both the root and the mesh, with the root active in the hierarchy and its
                // renderer enabled.
                if (root == null || mesh == null || !root.activeInHierarchy) continue;
                var renderer = root.GetComponent<MeshRenderer>();
                if (renderer == null || !renderer.enabled) continue;
                Add(s, "pour", renderer, mesh, root.transform.localToWorldMatrix, root.name, x0, x1, z0, z1);
            }
        }

        // ---------------------------------------------------------------- clip

        /// <summary>A mesh moved to the world by its matrix and cut to the triangles near the square, its corners renumbered.</summary>
        internal static void Clip(MeshRec m, float x0, float x1, float z0, float z1)
        {   if (!m.Readable) return;
            // Applies the top three rows of the matrix to each point by hand, so the transform is
            // affine, with rotation, scale and translation.
            var M = m.ToWorld; var local = m.Local; var tris = m.Triangles;
            var wx = new float[local.Length]; var wy = new float[local.Length]; var wz = new float[local.Length];
            for (int i = 0; i < local.Length; i++) { var v = local[i]; wx[i] = M.m00 * v.x + M.m01 * v.y + M.m02 * v.z + M.m03; wy[i] = M.m10 * v.x + M.m11 * v.y + M.m12 * v.z + M.m13; wz[i] = M.m20 * v.x + M.m21 * v.y + M.m22 * v.z + M.m23; }
            // -1 marks a vertex not yet written to the output.
            var remap = new int[local.Length]; for (int i = 0; i < remap.Length; i++) remap[i] = -1;
            var points = new List<float>(); var out2 = new List<int>();
            // A trailing group of fewer than three indices is ignored.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {   int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                float lo = Math.Min(wx[a], Math.Min(wx[b], wx[c])), hi = Math.Max(wx[a], Math.Max(wx[b], wx[c]));
                float so = Math.Min(wz[a], Math.Min(wz[b], wz[c])), ho = Math.Max(wz[a], Math.Max(wz[b], wz[c]));
                // A triangle is kept when its x-z box comes within 1 m of the square; height plays
                // no part.
                if (hi < x0 - 1f || lo > x1 + 1f || ho < z0 - 1f || so > z1 + 1f) continue;
                foreach (var src in new[] { a, b, c })
                {   if (remap[src] < 0) { remap[src] = points.Count / 3; points.Add(wx[src]); points.Add(wy[src]); points.Add(wz[src]); }
                    out2.Add(remap[src]);
                }
            }
            // Verts and Tris count the clipped output, and the writer reports them.
            m.World = points.ToArray(); m.Clipped = out2.ToArray(); m.Verts = points.Count / 3; m.Tris = out2.Count / 3;
        }

        // ---------------------------------------------------------------- the file

        static string Finish(Scene s, string path, out long jsonBytes, out long fileBytes, out string written)
        {   var (x0, x1, z0, z1) = (s.Cx - s.Radius, s.Cx + s.Radius, s.Cz - s.Radius, s.Cz + s.Radius);
            // The ground grid is sampled here, on the worker thread, from the tiles copied
            // earlier.
            Ground(s);
            foreach (var m in s.Meshes) Clip(m, x0, x1, z0, z1);
            // Unreadable meshes have no triangles either, but they stay, with their bounds only.
            s.Meshes.RemoveAll(m => m.Readable && m.Tris == 0); // nothing of it lies in the square
            // The whole JSON is built in memory first, so its size can choose between plain and
            // gzip.
            using (var mem = new MemoryStream(1 << 22))
            {   using (var text = new StreamWriter(mem, new UTF8Encoding(false), PlainBelow, true)) Write(s, text);
                // 64 KiB or more of JSON is gzipped.
                jsonBytes = mem.Length; var gz = jsonBytes >= PlainBelow;
                // A plain file drops the path's last three characters, so "x.json.gz" becomes
                // "x.json".
                written = gz ? path : path.Substring(0, path.Length - 3);
                Directory.CreateDirectory(Path.GetDirectoryName(written));
                // Written under a temporary name and moved at the end, so the final name only ever
                // holds a complete file.
                var temp = written + ".tmp";
                using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write))
                {   mem.Position = 0; if (gz) using (var packed = new GZipStream(file, CompressionLevel.Optimal)) mem.CopyTo(packed); else mem.CopyTo(file); }
                // File.Move fails when the target exists, so an older file of that name is deleted
                // first.
                if (File.Exists(written)) File.Delete(written);
                File.Move(temp, written);
                // The size on disk, reported beside the JSON size.
                fileBytes = new FileInfo(written).Length;
            }
            return written;
        }

        // ---------------------------------------------------------------- writer

        static void WriteCells(Json j, string key, CellSet c)
        {   j.Key(key); if (c == null) { j.Null(); return; }
            // The cell grid's corner, cell size, width, height and count, then the flat run
            // triples.
            j.Obj().Pair("x0", c.X0, 3).Pair("z0", c.Z0, 3).Pair("cell", c.Cell, 3).Pair("w", c.W).Pair("h", c.H).Pair("count", c.Count).Key("runs").Ints(c.Runs).EndObj(); }

        /// <summary>The dam's cells below the wall, crest, storage (run-length coded), natural heights, outlets and built body.</summary>
        static void WriteBody(Json j, DamRec d)
        {   WriteCells(j, "below", d.Below);
            // Crest cells as ints and crest passes to 3 places; null arrays become empty arrays.
            j.Key("crestCells").Ints(d.CrestCell).Key("crestPass").Nums(d.CrestPass, 3);
            j.Key("storage");
            // With no storage window the key is written as null.
            if (d.StoreE == null) j.Null();
            else
            {   var runs = new List<int>();
                // Run-length pairs of count and value: bytes 3, 3, 3, 0, 7 become 3,3, 1,0, 1,7.
                for (int i = 0; i < d.StoreE.Length;)
                {   int v = d.StoreE[i], n = 1; while (i + n < d.StoreE.Length && d.StoreE[i + n] == v) n++;
                    runs.Add(n); runs.Add(v); i += n; }
                j.Obj().Pair("x0", d.StoreX0, 3).Pair("z0", d.StoreZ0, 3).Pair("cell", 4f, 3).Pair("w", d.StoreW).Pair("h", d.StoreH)
                    .Pair("h0", d.StoreH0, 4).Pair("dh", d.StoreDh, 4).Key("e").Ints(runs).EndObj(); }
            // One object per zone, in the sorted order.
            j.Key("natural33").Arr();
            foreach (var (zx, zz, nodes) in d.Natural33) j.Obj().Pair("zx", zx).Pair("zz", zz).Key("nodes").Nums(nodes, 3).EndObj();
            j.EndArr();
            // Each outlet is written as a bare array of five numbers.
            j.Key("outlets").Arr(); foreach (var o in d.Outlets) j.Nums(o, 3); j.EndArr();
            j.Key("body");
            // No built body: the key is written as null.
            if (!d.Body) j.Null();
            else
            {   j.Obj().Pair("built", d.BodyBuilt, 3).Key("wall");
                if (d.BodyWall == null) j.Null();
                else
                {   j.Obj().Pair("level", d.BodyWall.Level, 3).Key("stretches").Arr();
                    for (int i = 0; i < d.BodyWall.Stretches.Length; i++)
                    {   var st = d.BodyWall.Stretches[i];
                        // Each stretch row holds its start, along and down vectors, length, width,
                        // both extents, the two free flags, the hits, the raster flag and the two
                        // stone values. Free0 and Free1 are read at the stretch's index.
                        j.Arr().Num(st.A.x, 4).Num(st.A.y, 4).Num(st.Along.x, 6).Num(st.Along.y, 6).Num(st.Down.x, 6).Num(st.Down.y, 6)
                            .Num(st.Length, 4).Num(st.Width, 4).Num(st.Ext0, 3).Num(st.Ext1, 3).Int(d.BodyWall.Free0[i] ? 1 : 0).Int(d.BodyWall.Free1[i] ? 1 : 0)
                            .Int(st.Hits).Int(st.Raster ? 1 : 0).Num(st.Stone0, 3).Num(st.Stone1, 3).EndArr(); }
                    j.EndArr().Key("pours").Arr();
                    // Each pour names the stretch it belongs to through PourOf at the same index,
                    // then lists its columns.
                    for (int k = 0; k < d.BodyWall.Pours.Count; k++)
                    {   var pr = d.BodyWall.Pours[k]; j.Obj().Pair("stretch", d.BodyWall.PourOf[k]).Pair("width", pr.Width, 4).Key("columns").Arr();
                        foreach (var co in pr.Columns) j.Arr().Num(co.At, 4).Num(co.Top, 4).Num(co.Q, 5).Num(co.Share, 4).Num(co.Tail, 4).EndArr();
                        j.EndArr().EndObj(); }
                    j.EndArr().EndObj(); }
                WriteDrape(j, d.BodyDrape);
                j.EndObj(); }
        }

        /// <summary>The drape's facts and its lips.</summary>
        static void WriteDrape(Json j, BuiltSurfaces.DrapeFacts f)
        {   j.Key("drape");
            if (f == null) { j.Null(); return; }

            var d = f.Drawn;
            // The drape's counts sit in the same object as its own facts.
            j.Obj().Pair("made", f.Made, 3).Pair("columns", d.Columns).Pair("alone", d.Alone).Pair("torn", d.Torn).Pair("flat", d.Flat)
                .Pair("drowned", d.Drowned).Pair("landed", d.Landed).Pair("solidsKept", f.Kept).Pair("solidsCleared", f.Clears)
                .Pair("lays", f.Lays).Pair("drapes", f.Drapes);
            j.Key("lips").Arr();
            // One array per lip: its numbers, then the cached and current arrays, then an array of
            // Met entries as strings or nulls.
            foreach (var c in f.Columns)
            {   j.Arr().Num(c.At, 3).Int(c.Run).Num(c.Top, 4).Num(c.Floor, 4).Num(c.Tail, 4).Num(c.Q, 4).Int(c.Flat ? 1 : 0)
                    .Nums(c.Cached, 4).Nums(c.Now, 4).Arr();
                foreach (var met in c.Met) { if (met == null) j.Null(); else j.Str(met); }
                j.EndArr().EndArr(); }
            j.EndArr().EndObj();
        }

        /// <summary>The dam's level now, its way round and its spots.</summary>
        static void WriteNow(Json j, DamRec d)
        {   j.Pair("levelNow", d.LevelNow, 3).Pair("drawable", d.Drawable).Pair("over", d.Over, 3);
            j.Key("wayRound").Obj().Pair("level", d.WayRound, 3).Pair("x", d.WayRoundX, 2).Pair("z", d.WayRoundZ, 2).Pair("kind", d.WayRoundKind)
                .Pair("width", d.WayRoundWidth, 2).Pair("passX", d.WayRoundPassX, 2).Pair("passZ", d.WayRoundPassZ, 2).Pair("passWidth", d.WayRoundPassWidth, 2).Pair("q", d.RoundQ, 4);
            // The round-level and round-width arrays are written only when both exist.
            if (d.RoundLevel != null && d.RoundWidth != null) j.Key("roundLevel").Nums(d.RoundLevel, 3).Key("roundWidth").Nums(d.RoundWidth, 2);
            j.EndObj();
            j.Key("spots").Arr();
            for (int i = 0; i < d.Spots.Count; i++)
            {   var s = d.Spots[i]; j.Obj().Pair("kind", s.Kind.ToString()).Pair("level", s.Level, 3).Pair("x", s.X, 2).Pair("z", s.Z, 2);
                // Ground and water are read by the spot's index, with NaN (so null) when the lists
                // are shorter.
                j.Pair("top", s.Top, 3).Pair("off", s.Off, 2).Pair("ground", i < d.SpotGround.Count ? d.SpotGround[i] : float.NaN, 3)
                    .Pair("water", i < d.SpotWater.Count ? d.SpotWater[i] : float.NaN, 3).EndObj(); }
            j.EndArr();
        }

        /// <summary>The surge state: its walks and its zones.</summary>
        static void WriteSurge(Json j, WaterNet.SurgeState g)
        {   j.Key("surge"); if (g == null) { j.Null(); return; }
            // The surge state's time, its drawn value, then one object per walk.
            j.Obj().Pair("now", g.Now, 3).Pair("drawn", g.Drawn).Key("walks").Arr();
            foreach (var w in g.Walks)
            {   j.Obj().Pair("key", w.Key.ToString("x16")).Pair("point", w.Point).Key("at").Nums(new[] { w.X, w.Z }, 2).Pair("dq", w.DQ, 3)
                    .Pair("walk", w.Walk).Pair("runs", w.Runs).Pair("leaving", w.Leaving).Pair("zonesFound", w.Found)
                    .Pair("ends", w.Ends).Pair("mouth", w.Mouth).Pair("islands", w.Islands).Pair("shifted", w.Shifted).Pair("caught", w.Caught).Pair("waited", w.Waited, 2);
                j.Key("points").Obj().Key("id").Ints(w.Points).Key("x").Nums(w.PX, 2).Key("z").Nums(w.PZ, 2).Key("along").Nums(w.Along, 2)
                    .Key("delay").Nums(w.Delay, 3).Key("soonest").Nums(w.Soonest, 3).Key("level").Nums(w.Level, 4).EndObj();
                // Ways and Parts are read at the same index, one object per way; with no ways the
                // key is null.
                j.Key("ways"); if (w.Ways == null) j.Null();
                else { j.Arr(); for (int i = 0; i < w.Ways.Length; i++) j.Obj().Key("delay").Nums(w.Ways[i], 3).Key("part").Nums(w.Parts[i], 4).EndObj(); j.EndArr(); }
                j.Key("jumps").Arr(); foreach (var jp in w.Jumps) j.Nums(jp, 3); j.EndArr();
                j.Key("front").Obj().Pair("toe", w.Toe, 2).Key("at").Nums(new[] { w.ToeX, w.ToeZ }, 2).Pair("level", w.ToeLevel, 4).EndObj();
                j.EndObj(); }
            j.EndArr().Key("zones").Arr();
            foreach (var z in g.Zones)
                j.Obj().Pair("zx", z.ZX).Pair("zz", z.ZZ).Pair("x0", z.ZX * 64f - 32f, 1).Pair("z0", z.ZZ * 64f - 32f, 1).Pair("step", 2f, 1)
                    .Key("drawn").Nums(z.Drawn, 4).Key("target").Nums(z.Target, 4).Key("time").Nums(z.Time, 3).Key("shift").Nums(z.Shift, 3)
                    .Key("owner").Ints(z.Owner).Key("reach").Ints(z.Walk).EndObj();
            j.EndArr().EndObj();
        }

        internal static void Write(Scene s, TextWriter text)
        {   var j = new Json(text);
            j.Obj();
            j.Pair("format", Format).Pair("world", s.World).Pair("role", s.Role).Pair("taken", s.Taken).Pair("version", s.Version).Pair("build", s.Build).Pair("valheim", s.Valheim);
            j.Key("centre").Nums(new[] { s.Cx, s.Cz }, 2).Pair("radius", s.Radius, 2);
            j.Pair("sea", s.Sea, 3).Pair("tide", s.Tide, 3);
            j.Key("clock").Obj().Pair("net", s.NetTime, 2).Pair("hydrology", s.Hydrology, 2).Pair("day", s.Day).Pair("dayFraction", s.DayFraction, 4).EndObj();
            j.Key("cost").Obj().Pair("mainMs", s.MainMs, 1).Pair("worstFrameMs", s.WorstFrameMs, 1).Pair("frames", s.Frames).EndObj();
            // The scenario object appears only for a dump that belongs to a scenario frame.
            if (s.Frame != null) j.Key("scenario").Obj().Pair("run", s.Frame.Run).Pair("name", s.Frame.Name).Pair("frame", s.Frame.Index)
                .Pair("t", s.Frame.T, 3).Pair("every", s.Frame.Every, 3).Pair("clock", s.Frame.Clock ?? "").Pair("water", s.Frame.Water ?? "").Pair("clockAdded", s.Frame.ClockAdded, 2).Pair("field", s.FieldLive).EndObj();
            j.Key("notes").Arr(); foreach (var note in s.Notes) j.Str(note); j.EndArr();

            j.Key("terrain").Obj()
                .Pair("x0", s.GridX0, 3).Pair("z0", s.GridZ0, 3).Pair("step", Step, 3).Pair("n", s.GridN).Pair("loaded", s.LoadedPoints)
                .Key("heights").Nums(s.Heights, 3).EndObj();

            j.Key("pieces").Arr();
            foreach (var p in s.Pieces)
            {   j.Obj().Pair("name", p.Name).Pair("zdo", p.Zdo);
                j.Key("pos").Nums(new[] { p.Pos.x, p.Pos.y, p.Pos.z }, 3);
                j.Key("rot").Nums(new[] { p.Rot.x, p.Rot.y, p.Rot.z, p.Rot.w }, 5);
                j.Key("health").Num(p.Health, 1).Key("healthMax").Num(p.HealthMax, 1);
                j.Key("colliders").Arr();
                // Collider rows are written as the kind as an int, centre and half-size to 3
                // places, rotation to 5, then trigger and layer as ints.
                foreach (var c in p.Colliders)
                {   j.Arr().Int((int)c[0]);
                    for (int i = 1; i <= 6; i++) j.Num(c[i], 3);
                    for (int i = 7; i <= 10; i++) j.Num(c[i], 5);
                    j.Int((int)c[11]).Int((int)c[12]).EndArr(); }
                j.EndArr().EndObj();
            }
            j.EndArr();

            j.Key("dams").Arr();
            foreach (var d in s.Dams)
            {   j.Obj().Pair("key", d.Key).Pair("id", d.Id).Pair("state", d.State).Pair("whole", d.Whole).Pair("spilling", d.Spilling).Pair("holds", d.Holds);
                j.Key("cut").Nums(new[] { d.X, d.Z }, 2);
                j.Pair("level", d.Level, 3).Pair("drawn", d.Drawn, 3).Pair("natural", d.Natural, 3).Pair("floor", d.Floor, 3).Pair("tail", d.Tail, 3);
                j.Key("down").Nums(new[] { d.DownX, d.DownZ }, 4);
                j.Key("axis").Nums(new[] { d.AxisX, d.AxisZ }, 4);
                j.Key("foot").Nums(new[] { d.FootX, d.FootZ, d.FootLength, d.FootWidth }, 2);
                j.Key("crest").Arr();
                // The crest's width, x and z are read at the level's index, and become null when
                // an array is shorter or missing.
                for (int i = 0; d.RunLevel != null && i < d.RunLevel.Length; i++)
                    j.Obj().Pair("level", d.RunLevel[i], 3).Pair("width", d.RunWidth != null && i < d.RunWidth.Length ? d.RunWidth[i] : float.NaN, 2)
                        .Pair("x", d.RunX != null && i < d.RunX.Length ? d.RunX[i] : float.NaN, 2).Pair("z", d.RunZ != null && i < d.RunZ.Length ? d.RunZ[i] : float.NaN, 2).EndObj();
                j.EndArr();
                j.Key("gap").Obj().Pair("width", d.Gap, 2).Pair("sill", d.Sill, 3).Pair("x", d.GapX, 2).Pair("z", d.GapZ, 2).EndObj();
                j.Key("hole").Obj().Pair("width", d.HoleWidth, 2).Pair("sill", d.HoleSill, 3).Pair("soffit", d.HoleSoffit, 3).Pair("x", d.HoleX, 2).Pair("z", d.HoleZ, 2).EndObj();
                j.Key("gates").Arr(); foreach (var g in d.Gates) j.Nums(g, 3); j.EndArr();
                WriteCells(j, "wall", d.Wall);
                WriteCells(j, "pool", d.Pool);
                WriteBody(j, d);
                WriteNow(j, d);
                j.EndObj();
            }
            j.EndArr();

            j.Key("pools").Arr();
            foreach (var p in s.Pools)
            {   j.Obj().Pair("key", p.Key).Pair("id", p.Id).Pair("state", p.State).Pair("capped", p.Capped).Pair("dammed", p.Dammed);
                j.Pair("level", p.Level, 3).Pair("drawnLevel", p.DrawnLevel, 3).Pair("rim", p.Rim, 3).Pair("bed", p.Bed, 3).Pair("area", p.Area, 1);
                j.Key("rimAt").Nums(new[] { p.RimX, p.RimZ }, 2);
                j.Key("gap").Obj().Pair("width", p.Gap, 2).Pair("sill", p.Sill, 3).Pair("x", p.GapX, 2).Pair("z", p.GapZ, 2).EndObj();
                WriteCells(j, "cells", p.Cells);
                j.Pair("drawable", p.Drawable).Pair("over", p.Over, 3);
                j.EndObj();
            }
            j.EndArr();

            j.Key("cofferdams").Arr();
            foreach (var e in s.Cofferdams)
            {   j.Obj().Pair("id", e.Id).Pair("sealed", e.Sealed).Pair("found", e.Found).Key("mid").Nums(new[] { e.MidX, e.MidZ }, 2).Pair("area", e.Area, 1);
                j.Pair("bed", e.Bed, 3).Pair("crest", e.Crest, 3).Pair("usual", e.Usual, 3).Pair("high", e.High, 3);
                j.Pair("sealedAt", e.SealedAt, 2).Pair("brokenAt", e.BrokenAt, 2).Pair("start", e.Start, 3).Pair("rate", e.Rate, 5).Pair("from", e.From, 3);
                j.Key("gap").Obj().Pair("width", e.Gap, 2).Pair("sill", e.Sill, 3).Pair("x", e.GapX, 2).Pair("z", e.GapZ, 2).EndObj();
                // The cofferdam's level is not stored; it is Usual minus Deficit: usual 30,
                // deficit 0.4 gives 29.6.
                j.Pair("deficit", e.Deficit, 3).Pair("full", e.Full).Pair("level", e.Usual - e.Deficit, 3).Pair("now", e.Now, 3).Pair("drawn", e.Drawn, 3);
                j.Key("fill").Obj().Pair("perSecond", e.Fill, 3).Pair("at", e.FillAt, 2).Pair("from", e.FillFrom, 3).Pair("playback", e.FillSpeed, 3)
                    .Pair("source", e.FillSource == 0 ? "" : e.FillSource.ToString("x16")).EndObj();
                WriteCells(j, "cells", e.Cells);
                j.EndObj();
            }
            j.EndArr();

            // The raster's corner, step and size, so a reader can place every value.
            j.Key("levels").Obj().Pair("known", s.LevelsKnown).Pair("presence", s.LevelsPresence, 3)
                .Pair("x0", s.LevelX0, 3).Pair("z0", s.LevelZ0, 3).Pair("step", LevelStep, 3).Pair("n", s.LevelN);
            j.Key("surface").Nums(s.Surface, 3).Key("rise").Nums(s.Rise, 3);
            j.Key("driftX").Nums(s.DriftX, 3).Key("driftZ").Nums(s.DriftZ, 3);
            // The current keys appear only when the current raster was made.
            if (s.CurrentX != null) j.Key("currentX").Nums(s.CurrentX, 3).Key("currentZ").Nums(s.CurrentZ, 3);
            j.EndObj();
            WriteSurge(j, s.Surge);

            // Present only when the field was there when the scene was read.
            j.Key("riversAndLakes").Obj().Pair("present", s.RlKnown);
            j.Key("rivers").Arr();
            foreach (var r in s.RlRivers)
            {   j.Obj().Pair("id", r.Id).Key("knots").Arr(); foreach (var k in r.Knots) j.Nums(new[] { k.x, k.y, k.z }, 2); j.EndArr().EndObj(); }
            j.EndArr();
            j.Key("lakes").Arr();
            foreach (var l in s.RlLakes)
            {   j.Obj().Pair("id", l.Id).Pair("level", l.Level, 3).Key("outline").Arr(); foreach (var k in l.Outline) j.Nums(new[] { k.x, k.y }, 2); j.EndArr().EndObj(); }
            j.EndArr().EndObj();

            j.Key("waters").Obj().Pair("read", s.WaterRead);
            j.Key("meshes").Arr();
            foreach (var m in s.Meshes)
            {   j.Obj().Pair("kind", m.Kind).Pair("name", m.Name).Pair("object", m.Object).Pair("material", m.Material).Pair("shader", m.Shader).Pair("readable", m.Readable);
                j.Key("bounds").Nums(new[] { m.Bounds.min.x, m.Bounds.min.y, m.Bounds.min.z, m.Bounds.max.x, m.Bounds.max.y, m.Bounds.max.z }, 3);
                // Points and triangles only for readable meshes; the others carry bounds alone.
                if (m.Readable) j.Pair("verts", m.Verts).Pair("tris", m.Tris).Key("v").Nums(m.World, 3).Key("t").Ints(m.Clipped);
                j.EndObj(); }
            j.EndArr().EndObj();

            j.Key("camera");
            // No camera was read, so the key is null.
            if (!s.HasCamera) j.Null();
            else
            {   j.Obj().Key("pos").Nums(new[] { s.CamPos.x, s.CamPos.y, s.CamPos.z }, 3).Key("rot").Nums(new[] { s.CamRot.x, s.CamRot.y, s.CamRot.z, s.CamRot.w }, 5);
                j.Pair("fov", s.CamFov, 2).Pair("aspect", s.CamAspect, 4).Pair("near", s.CamNear, 3).Pair("far", s.CamFar, 1);
                j.Key("player").Nums(new[] { s.PlayerPos.x, s.PlayerPos.y, s.PlayerPos.z }, 3).EndObj();
            }
            j.EndObj();
            // Flushed here, so the memory stream holds the whole document before Finish measures
            // it.
            text.Flush();
        }

        // ---------------------------------------------------------------- install

        /// <summary>Once: the mesh bookkeeping patches, the connection listener and the host that runs the reading.</summary>
        internal static void Install()
        {   if (installed) return; installed = true;
            try
            {   var patch = new Harmony("solletec.dalvavo.scenedump");
                // The two mesh patches are skipped by their Prepare when their target method is
                // missing; Listen hooks new connections.
                patch.PatchAll(typeof(KeepOwn)); patch.PatchAll(typeof(KeepSheets)); patch.PatchAll(typeof(Listen));
                // The host survives scene loads and carries the Runner that steps every dump.
                host = new GameObject(Rpc); UnityEngine.Object.DontDestroyOnLoad(host); host.AddComponent<Runner>();
            } catch (Exception e) { Status.Write("scenedump: couldn't set up (" + e.GetBaseException().Message + ")"); }
            // Registers the peers already connected, for a server that installs after they joined.
            ListenToConnected();
        }

        /// <summary>
        /// Queues an answer for Runner.Update to give on the game's thread, so the worker thread
        /// can reply too.
        /// </summary>
        static void Say(Action<string> to, string text) { replies.Enqueue(new KeyValuePair<Action<string>, string>(to, text)); }

        static string Start(Request rq)
        {   if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return "scenedump: one is still being written; try again in a moment";
            // Without a host nothing would step the job, so the flag is given back at once.
            if (host == null) { Volatile.Write(ref busy, 0); return "scenedump: couldn't set up (see the status file)"; }
            // A fresh scene each time. Read's body doesn't run yet; its first slice runs on the
            // next Runner.Update.
            current = rq; scene = new Scene { Frame = rq.Frame }; job = Read(rq, scene);
            return FormattableString.Invariant($"scenedump: reading {rq.Radius:0} m round ({rq.X:0}, {rq.Z:0}) in slices of at most {BudgetMs:0} ms a frame ({(rq.Headless ? "no camera or water meshes on a server" : "with the camera and the water meshes")}); it says when the file is written");
        }

        // A dump for a scenario, to a given path: null once it has started, else why not.
        internal static string Take(float x, float z, float radius, bool headless, string path, Frame frame, Action<string> reply)
        {   if (ZNet.instance == null || ZoneSystem.instance == null) return "scenedump: not in a world";
            // The early busy check gives a short refusal before a request is built.
            Install(); if (Volatile.Read(ref busy) != 0) return "scenedump: one is still being written";
            // Out-of-range radii are clamped, not refused.
            var started = Start(new Request { X = x, Z = z, Y = 0f, Radius = Mathf.Clamp(radius, MinRadius, MaxRadius), Headless = headless, Who = "a scenario", Reply = reply, Path = path, Frame = frame });
            // After a start the flag is still set, so null; a refusal for a missing host has
            // cleared it, so its message comes back.
            return Volatile.Read(ref busy) != 0 ? null : started; }

        /// <summary>
        /// True from Start until Work finishes or the reading fails.
        /// </summary>
        internal static bool Busy { get { return Volatile.Read(ref busy) != 0; } }

        static void Work(Scene s, Request rq)
        {   var timer = Stopwatch.StartNew();
            // The finally clears the busy flag whether writing succeeded or threw, so the next
            // dump can start.
            try
            {   var name = FormattableString.Invariant($"{Safe(s.World)}-{(int)Math.Round(s.Cx)}_{(int)Math.Round(s.Cz)}-{DateTime.Now:yyyyMMdd-HHmmss}.json.gz");
                // A scenario's own path, or the Dalvavo-scenes folder under BepInEx's config.
                var path = rq.Path ?? Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-scenes"), name);
                Finish(s, path, out var bytes, out var onDisk, out var written);
                // The status message gives the file, its sizes, the counts read, the costs and the
                // first note.
                var msg = FormattableString.Invariant($"scenedump: {written} ({onDisk / 1024.0:0} KB{(written.EndsWith(".gz", StringComparison.Ordinal) ? FormattableString.Invariant($" gzip of {bytes / 1024.0:0} KB") : "")}; ") +
                    FormattableString.Invariant($"ground {s.LoadedPoints} of {s.GridN * s.GridN} points loaded, {s.Pieces.Count} pieces with {s.Pieces.Sum(p => p.Colliders.Count)} colliders, {s.Dams.Count} dams, {s.Pools.Count} kept pools, ") +
                    FormattableString.Invariant($"{s.Meshes.Count(m => m.Readable)} water meshes{(s.Meshes.Any(m => !m.Readable) ? FormattableString.Invariant($" (+{s.Meshes.Count(m => !m.Readable)} unreadable, bounds only)") : "")}{(s.HasCamera ? ", the camera" : "")}); ") +
                    FormattableString.Invariant($"cost: main thread {s.MainMs:0} ms over {s.Frames} frames (worst {s.WorstFrameMs:0.0} ms), worker {timer.Elapsed.TotalMilliseconds:0} ms") +
                    (s.Notes.Count > 0 ? FormattableString.Invariant($"; {s.Notes.Count} note(s) in the file: {s.Notes[0]}") : "");
                if (rq.Frame == null) Status.Write(msg);   // a scenario's dumps are reported by the scenario
                // Every dump's answer is also queued for its own reply.
                Say(rq.Reply, msg);
            }
            catch (Exception e) { Say(rq.Reply, "scenedump: couldn't write it (" + e.GetBaseException().Message + ")"); }
            finally { Volatile.Write(ref busy, 0); }
        }

        static string Safe(string name)
        { var s = new StringBuilder(); var n = string.IsNullOrEmpty(name) ? "world" : name;
          // Letters, digits, '-' and '.' stay, and anything else becomes '_': "My World!" becomes
          // "My_World_".
          for (int i = 0; i < n.Length; i++) { var ch = n[i]; s.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' ? ch : '_'); }
          return s.ToString(); }

        /// <summary>The loaded assembly's build: the first eight digits of its module id, with the time its file was last written.</summary>
        internal static string BuildId()
        {   try
            {   var assembly = typeof(SceneDump).Assembly;
                // The first eight hex digits of the module's version id.
                var id = assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
                var path = assembly.Location;
                // With no assembly location there is no time stamp, and only the id is returned.
                var stamp = string.IsNullOrEmpty(path) ? "" : File.GetLastWriteTimeUtc(path).ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
                // The time is the file's last write in UTC, marked with Z.
                return stamp.Length > 0 ? id + " " + stamp + "Z" : id;
            } catch (Exception)
            {   return "unknown"; } }

        // ---------------------------------------------------------------- selftest

        internal static bool Near(float a, float b, float tolerance = 0.0001f) { return Math.Abs(a - b) <= tolerance; }

        /// <summary>Checks the parsing, the grid, the ground, the JSON and the clipping, and writes a scratch scene to the given path (or a temporary one), touching no world.</summary>
        internal static string SelfTest(string path)
        {
            // Centre 100 with radius 48 gives a grid starting at 52 with 193 points.
            bool GridOf2(float centre)
            { float at; int n; GridOf(centre, DefaultRadius, Step, out at, out n); return Near(at, 52f) && n == 193; }

            var lines = new List<string>(); int failed = 0;
            // Records one check and counts it when it fails.
            void go(string what, bool ok) { lines.Add((ok ? "  ok    " : "  FAIL  ") + what); if (!ok) failed++; }

            // No words give the default radius and no server.
            go("no words: 48 m, here", Parse(new string[0], out var radius, out var server, out var problem) && radius == DefaultRadius && !server);
            go("'30 server' and 'Server 30' both: 30 m of the server's", Parse(new[] { "30", "server" }, out radius, out server, out problem) && radius == 30f && server
               && Parse(new[] { "Server", "30" }, out radius, out server, out problem) && radius == 30f && server);
            go("'4' and '128' are the limits", Parse(new[] { "4" }, out radius, out server, out problem) && Parse(new[] { "128" }, out radius, out server, out problem));
            // Out-of-range radii and "nan" are all refused; the usage is in the message.
            go("'3', '129' and 'nan' are refused with the usage", !Parse(new[] { "3" }, out radius, out server, out problem) && problem.Contains("dalvavo scenedump")
               && !Parse(new[] { "129" }, out radius, out server, out problem) && !Parse(new[] { "nan" }, out radius, out server, out problem));
            go("'banana' is refused with the usage", !Parse(new[] { "banana" }, out radius, out server, out problem) && problem.StartsWith("dalvavo scenedump", StringComparison.Ordinal));

            GridOf(100.3f, DefaultRadius, Step, out var first, out var n);
            // Centre 100.3 gives first 52 and 194 points, ending past 148.3; centre 100 gives 193
            // points.
            go("the grid starts on the half-metre lattice at or before the square and covers it", Near(first, 52f) && n == 194 && first + (n - 1) * Step >= 148.3f && GridOf2(100f));

            var tile = new Tile { Cx = 64f, Cz = -64f, Y = 10f, Scale = 1f, Cells = 4, H = new float[25] };
            // A plane of 0.5 per column and 0.25 per row, so any point inside the tile can be
            // checked against it.
            for (int row = 0; row <= 4; row++) for (int col = 0; col <= 4; col++) tile.H[row * 5 + col] = 0.5f * col + 0.25f * row;
            var tiles = new List<Tile> { tile };
            // (63, -64) is column 1, row 2: 0.5 + 0.5 = 1, plus Y 10, so 11.
            go("a vertex gives its own height plus the heightmap's", GroundAt(tiles, 63f, -64f, out var g) && Near(g, 11f));
            // (64.7, -65.3) gives gx 2.7, gz 0.7: 1.35 + 0.175 + 10 = 11.525.
            go("a plane is reproduced everywhere inside", GroundAt(tiles, 64.7f, -65.3f, out g) && Near(g, 11.525001f));
            // Raising H[6], row 1 column 1, gives a quad that is not flat.
            tile.H[5 + 1] = 5f; // a corner off the diagonal
            // At (63.5, -64.5), u = v = 0.5 sits on the diagonal, where h00 cancels out, leaving
            // the mean of H[7] and H[11].
            go("the diagonal runs from (col + 1, row) to (col, row + 1): the middle of its quad is the mean of those two", GroundAt(tiles, 63.5f, -64.5f, out g) && Near(g, 10f + 0.5f * (tile.H[7] + tile.H[11])));
            tile.H[5 + 1] = 0.75f;
            // x = 66 is the tile's edge, where half is 2; 66.01 is outside and gives NaN.
            go("the tile's edge is in; a hundredth past it is not", GroundAt(tiles, 66f, -64f, out g) && !GroundAt(tiles, 66.01f, -64f, out g) && float.IsNaN(g));
            var other = new Tile { Cx = 68f, Cz = -64f, Y = 0f, Scale = 1f, Cells = 4, H = new float[25] };
            // Both tiles hold x = 66; the first gives H[14] = 2 + 0.5, plus Y 10, so 12.5.
            go("two tiles share an edge: the first holds it", GroundAt(new List<Tile> { tile, other }, 66f, -64f, out g) && Near(g, 12.5f));

            // -0.0004 rounds to -0 and is written as 0; NaN is written as null.
            go("numbers: rounded, invariant, no -0, NaN as null", Json.Format(-0.0004, 3) == "0" && Json.Format(1.23456, 3) == "1.235" && Json.Format(double.NaN, 3) == "null" && Json.Format(100, 2) == "100" && Json.Format(-12.5, 1) == "-12.5");
            var runs = new CellSet { W = 5, H = 2 };
            var cellsIn = new[] { true, true, false, true, false, false, false, true, true, true };
            RunsOf(runs, cellsIn.Length, c => cellsIn[c]);
            // Two runs in row 0 and one in row 1: six cells in.
            go("cells as runs: [row, first, length]", string.Join(",", runs.Runs) == "0,0,2,0,3,1,1,2,3" && runs.Count == 6);

            var mesh = new MeshRec { Readable = true, ToWorld = Matrix4x4.identity,
                Local = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector3(100, 0, 100), new Vector3(101, 0, 100), new Vector3(100, 0, 101) },
                Triangles = new[] { 0, 2, 1, 3, 5, 4 } };
            // A translation of 10 in x and 2 in y.
            mesh.ToWorld.m03 = 10f; mesh.ToWorld.m13 = 2f;               // the matrix's translation
            Clip(mesh, 0f, 20f, 0f, 20f);
            // The triangle near (100, 100) is dropped, and the kept one's three vertices are
            // renumbered 0 to 2.
            go("a mesh: moved by its matrix, the triangle outside the square dropped, vertices remapped", mesh.Tris == 1 && mesh.Verts == 3 && Near(mesh.World[0], 10f) && Near(mesh.World[1], 2f) && mesh.Clipped.Length == 3 && mesh.Clipped.Max() == 2);

            // The whole file: a scratch scene to the scratch path.
            var s = new Scene { World = "Self Test", Role = "player", Taken = "2026-11-05T12:00:00Z", Version = "0.1.6", Build = SceneDump.BuildId(), Valheim = "test", Cx = 20f, Cz = 0f, Radius = 24f, Sea = 30f, Tide = 0.25f, Day = 3, DayFraction = 0.5 };
            s.Notes.Add("a \"quoted\" note\nwith a newline");
            // A 64-cell tile centred at the origin covers -32 to 32 m on both axes.
            var tile64 = new Tile { Cx = 0f, Cz = 0f, Y = 0f, Scale = 1f, Cells = 64, H = new float[65 * 65] };
            // A trough along x = 8 that rises slowly with z.
            for (int row = 0; row <= 64; row++) for (int col = 0; col <= 64; col++) { float x = col - 32f, z = row - 32f; tile64.H[row * 65 + col] = 28f + 0.02f * (x - 8f) * (x - 8f) + 0.01f * z; }
            s.Tiles.Add(tile64);
            var piece = new PieceRec { Name = "stone_wall_2x1", Zdo = "123:45", Pos = new Vector3(8f, 30f, 0f), Rot = new Quaternion(0f, 0.38268f, 0f, 0.92388f), Health = 80f, HealthMax = 100f };
            // A box row and a mesh row in the layout AddCollider makes.
            piece.Colliders.Add(new float[] { 0f, 8f, 30.5f, 0f, 1f, 0.5f, 0.25f, 0f, 0.38268f, 0f, 0.92388f, 0f, 10f });
            piece.Colliders.Add(new float[] { 3f, 8f, 31f, 0f, 1f, 0.1f, 0.25f, 0f, 0f, 0f, 1f, 1f, 16f });
            s.Pieces.Add(piece);
            var dam = new DamRec { Key = "00ff00ff00ff00ff", State = "Judged", Id = 7, X = 8f, Z = 0f, Level = 31.5f, Natural = 30.2f, DownX = 0f, DownZ = 1f, AxisX = 1f, AxisZ = 0f,
                FootX = 8f, FootZ = 0f, FootLength = 12f, FootWidth = 2f, Whole = true, Holds = true,
                RunLevel = new[] { 31.8f }, RunWidth = new[] { 4f }, RunX = new[] { 8f }, RunZ = new[] { 0f }, Gates = { new float[] { 8, 0, 30.5f, 31.5f, 1f, 0.5f } } };
            dam.Wall = new CellSet { X0 = 2f, Z0 = -1f, Cell = Step, W = 24, H = 4 };
            // Rows 1 and 2 of the 24 by 4 wall are in.
            RunsOf(dam.Wall, 24 * 4, c => c / 24 >= 1 && c / 24 <= 2);
            dam.Pool = new CellSet { X0 = -4f, Z0 = -12f, Cell = 4f, W = 5, H = 6 };
            // Columns 0 to 2 of each pool row are in.
            RunsOf(dam.Pool, 5 * 6, c => c % 5 < 3);
            s.Dams.Add(dam);
            s.Pools.Add(new PoolRec { Key = "0123456789abcdef", Id = 2, State = "Held", Level = 29.9f, Rim = 30.4f, Bed = 28.8f, Area = 12f, Cells = new CellSet { X0 = 20f, Z0 = 4f, Cell = Step, W = 4, H = 4 } });
            RunsOf(s.Pools[0].Cells, 16, c => true);
            s.LevelsKnown = true; s.LevelX0 = -4f; s.LevelZ0 = -24f; s.LevelN = 25;
            s.Surface = new float[25 * 25]; s.Rise = new float[25 * 25];
            // Columns 21 to 24 of each row are NaN.
            for (int i = 0; i < s.Surface.Length; i++) { s.Surface[i] = i % 25 > 20 ? float.NaN : 30.1f + 0.001f * (i % 7); s.Rise[i] = i % 25 > 20 ? float.NaN : 0.1f; }
            s.RlKnown = true;
            var river = new RiverRec { Id = "river-1" }; river.Knots.Add(new Vector3(0f, 30f, -30f)); river.Knots.Add(new Vector3(8f, 30f, 30f)); s.RlRivers.Add(river);
            var lake = new LakeRec { Id = "lake-1", Level = 31f }; lake.Outline.Add(new Vector2(30f, 10f)); lake.Outline.Add(new Vector2(40f, 10f)); lake.Outline.Add(new Vector2(35f, 20f)); s.RlLakes.Add(lake);
            s.WaterRead = true;
            var zone = new MeshRec { Kind = "zone", Name = "sheet (Dalvavo)", Object = "WaterSurface", Material = "Water", Shader = "Custom/Water", Readable = true,
                Bounds = new Bounds(new Vector3(0, 30, 0), new Vector3(64, 1, 64)), Local = new[] { new Vector3(-32, 30.1f, -32), new Vector3(32, 30.1f, -32), new Vector3(-32, 30.1f, 32), new Vector3(32, 30.1f, 32) }, Triangles = new[] { 0, 2, 1, 1, 2, 3 } };
            s.Meshes.Add(zone);
            // An unreadable mesh, which must survive Finish with its bounds only.
            s.Meshes.Add(new MeshRec { Kind = "pour", Name = "Dalvavo dam 7's spill", Object = "pour", Material = "Dalvavo spill sheets", Shader = "Dalvavo/Sheet", Readable = false, Bounds = new Bounds(new Vector3(8, 31, 0), new Vector3(4, 1, 2)) });
            s.HasCamera = true; s.CamPos = new Vector3(8f, 36f, 20f); s.CamRot = new Quaternion(0.2f, 0.9f, 0f, 0.4f); s.CamFov = 60f; s.CamAspect = 1.7778f; s.CamNear = 0.1f; s.CamFar = 1000f; s.PlayerPos = new Vector3(8f, 30.5f, 18f);
            s.MainMs = 12.5; s.WorstFrameMs = 4.8; s.Frames = 3;
            // With no path given, a fixed name in the temporary folder.
            var path2 = path ?? Path.Combine(Path.GetTempPath(), "dalvavo-selftest-scene.json.gz");
            try
            {   Finish(s, path2, out var plain, out var onDisk, out var written);
                go(FormattableString.Invariant($"the file is written: {written} ({onDisk} bytes, {plain} bytes of JSON{(written.EndsWith(".gz", StringComparison.Ordinal) ? ", gzipped" : "")})"), File.Exists(written) && onDisk > 0);
                // Centre 20 with radius 24 gives 97 points from -4 to 44; x 44 lies beyond the
                // tile's 32, so the last point of the first row is NaN.
                go("the ground is on the grid: 97 a side, the far side unloaded", s.GridN == 97 && s.LoadedPoints > 0 && s.LoadedPoints < s.GridN * s.GridN && float.IsNaN(s.Heights[s.GridN - 1]) && !float.IsNaN(s.Heights[0]));
                // The sheet lies inside the square, so both triangles stay; the pour has no World.
                go("the sheet kept both its triangles, the unreadable pour only its bounds", s.Meshes[0].Tris == 2 && s.Meshes[1].World == null);
            }
            catch (Exception e) { go("the file is written (" + e.GetBaseException().Message + ")", false); }
            lines.Add(failed == 0 ? "scenedump selftest: all passed" : string.Format("scenedump selftest: {0} FAILED", failed));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Only a server listens; any exception is ignored.
        /// </summary>
        static void ListenToConnected()
        { try { var net = ZNet.instance; if (net != null && net.IsServer()) foreach (var peer in net.GetPeers()) Register(peer); } catch (Exception) { } }

        /// <summary>Listens for dump requests from a peer, once, after forgetting the peers that have gone.</summary>
        static void Register(ZNetPeer peer)
        {   var connected = ZNet.instance?.GetPeers();
            // Forgets departed peers first, so a reused slot in the set can't block a new
            // connection.
            if (connected != null)
            {   listening.RemoveWhere(r => !connected.Exists(p => p.m_rpc == r));
                foreach (var r in refusedAt.Keys.Where(r => !connected.Exists(p => p.m_rpc == r)).ToList()) refusedAt.Remove(r);
            }
            // HashSet.Add is false for a connection already listening, so each connection gets the
            // handler once.
            if (peer?.m_rpc == null || !listening.Add(peer.m_rpc)) return;
            peer.m_rpc.Register<float>(Rpc, Asked); }

        // A client asked the server for a dump round its position: admins only.
        static void Asked(ZRpc rpc, float radius)
        {   var net = ZNet.instance;
            // Requests are answered only on a server, and only with a connection.
            if (net == null || !net.IsServer() || rpc == null) return;
            var peer = net.GetPeers().Find(p => p.m_rpc == rpc);
            var host = rpc.GetSocket()?.GetHostName() ?? "";
            var who = (string.IsNullOrEmpty(peer?.m_playerName) ? "a player" : peer.m_playerName) + " (" + host + ")";
            bool permitted;
            // Admin only: the peer must be ready and its socket's host name on the admin list; any
            // throw counts as a refusal.
            try { permitted = peer != null && peer.IsReady() && host.Length > 0 && net.IsAdmin(host); }
            catch (Exception) { permitted = false; }
            if (!permitted)
            { var now = Time.realtimeSinceStartup;
              // The asker hears a refusal at most once a second.
              if (!refusedAt.TryGetValue(rpc, out var lastSaid) || now - lastSaid >= 1f)
              {   refusedAt[rpc] = now;
                  net.RemotePrint(rpc, "Dalvavo: scenedump: only the server's admins may ask it for a dump"); }
              // At most one line a minute in the status file.
              if (now - refusalSaid > 60f) { refusalSaid = now; Status.Write("scenedump: " + who + " asked and isn't on the admin list: refused"); }
              return; }

            // Parse returns true for a radius in range, so a false radiusError carries its problem
            // back to the asker.
            var radiusError = Parse(new[] { radius.ToString(CultureInfo.InvariantCulture) }, out var r, out _, out var problem);
            // Each answer goes both to the asker and to the server's status file.
            void reply(string text) {
                try { net.RemotePrint(rpc, "Dalvavo: " + text); } catch (Exception) { }
                Status.Write(text); }
            if (!radiusError) { reply(problem); return; }
            // The dump is centred on the peer's reference position, not sent coordinates.
            var position = peer.m_refPos;
            // Headless on the server; a refusal because a dump is under way is still sent back,
            // with the asker named.
            var announce = Start(new Request { X = position.x, Z = position.z, Y = position.y, Radius = r, Headless = true, Who = who, Reply = reply }) + $" (for {who})";
            reply(announce);
        }

        // ---------------------------------------------------------------- patches and host

        [HarmonyPatch]
        internal static class KeepOwn
        {   static MethodBase Method() { return TryMethod(typeof(BuiltSurfaces), "Upload"); }
            /// <summary>
            /// Returns false when the target method is missing, so Harmony skips the patch rather
            /// than failing.
            /// </summary>
            [HarmonyPrepare] static bool Prepare() { return Method() != null; }
            [HarmonyTargetMethod] static MethodBase TargetMethod() { return Method(); }
            /// <summary>
            /// Keeps the shape behind each uploaded mesh for Take.
            /// </summary>
            static void Postfix(object[] __args, Mesh __result) { Remember(__args, __result); }
        }

        [HarmonyPatch]
        internal static class KeepSheets
        {   static MethodBase Method() { return TryMethod(typeof(SheetMesh), "ToMesh"); }
            [HarmonyPrepare] static bool Prepare() { return Method() != null; }
            [HarmonyTargetMethod] static MethodBase TargetMethod() { return Method(); }
            /// <summary>
            /// Keeps the points of each sheet mesh built this way.
            /// </summary>
            static void Postfix(object[] __args, Mesh __result) { Remember(__args, __result); }
        }

        /// <summary>
        /// Hooks new connections so a server registers each new peer.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class Listen
        {   static void Postfix(ZNet __instance, ZNetPeer peer) { if (__instance.IsServer()) Register(peer); }
        }

        // Gives the queued answers, and runs the reading one slice a frame; the file is written on a worker thread.
        sealed class Runner : MonoBehaviour
        {   void Update()
            {   while (replies.TryDequeue(out var answer))
                {   try { answer.Key?.Invoke(answer.Value); }
                    catch (Exception e) { Status.Write("scenedump: the answer couldn't be given (" + e.GetBaseException().Message + ")"); } }
                // Replies are drained before a job is stepped, so answers flow even when no dump
                // is being read.
                if (job == null) return;
                // Restarted just before MoveNext, so Read's budget checks measure only this
                // frame's slice.
                frameWatch.Restart();
                bool more;
                try { more = job.MoveNext(); }
                catch (Exception e)
                {   job = null; Volatile.Write(ref busy, 0);
                    Say(current?.Reply, "scenedump: failed while reading the world (" + e.GetBaseException().Message + ")");
                    return; }
                var ms = frameWatch.Elapsed.TotalMilliseconds;
                // Adds this slice to the scene's cost: total, worst and count.
                scene.MainMs += ms; scene.WorstFrameMs = Math.Max(scene.WorstFrameMs, ms); scene.Frames++;
                if (!more)
                {   job = null;
                    var done = scene; var rq = current;
                    // Captured in locals before the worker starts, and the job is cleared, so the
                    // next Update doesn't step it again.
                    ThreadPool.QueueUserWorkItem(_ => Work(done, rq)); }
            }
        }

        // ---------------------------------------------------------------- json

        internal sealed class Json
        {   readonly TextWriter w;
            /// <summary>
            /// Set by Key so the value after it gets no comma and isn't counted as another item.
            /// </summary>
            bool afterKey;
            /// <summary>
            /// The number of items written in each open object or array, innermost on top.
            /// </summary>
            readonly Stack<int> counts = new Stack<int>();
            /// <summary>
            /// Formats for 0 to 6 decimal places; more places are shown with 6.
            /// </summary>
            static readonly string[] formats = { "0", "0.#", "0.##", "0.###", "0.####", "0.#####", "0.######" };

            public Json(TextWriter writer) { w = writer; }

            void Sep()
            {   if (afterKey) { afterKey = false; return; }
                // Writes a comma before every item but the first in its container, keys included.
                if (counts.Count > 0) { var n = counts.Pop(); if (n > 0) w.Write(','); counts.Push(n + 1); } }

            public Json Obj() { Sep(); w.Write('{'); counts.Push(0); return this; }
            public Json EndObj() { counts.Pop(); w.Write('}'); return this; }
            public Json Arr() { Sep(); w.Write('['); counts.Push(0); return this; }
            public Json EndArr() { counts.Pop(); w.Write(']'); return this; }
            /// <summary>
            /// The key counts as the item; its value doesn't, since afterKey skips the count.
            /// </summary>
            public Json Key(string key) { Sep(); Quote(key); w.Write(':'); afterKey = true; return this; }
            public Json Str(string value) { Sep(); if (value == null) w.Write("null"); else Quote(value); return this; }
            public Json Int(long value) { Sep(); w.Write(value.ToString(CultureInfo.InvariantCulture)); return this; }
            public Json Bool(bool value) { Sep(); w.Write(value ? "true" : "false"); return this; }
            public Json Null() { Sep(); w.Write("null"); return this; }
            public Json Num(double value, int places) { Sep(); w.Write(Format(value, places)); return this; }
            /// <summary>
            /// A null list is written as an empty array.
            /// </summary>
            public Json Nums(IEnumerable<float> values, int places) { Arr(); if (values != null) foreach (var v in values) Num(v, places); return EndArr(); }
            public Json Ints(IEnumerable<int> values) { Arr(); if (values != null) foreach (var v in values) Int(v); return EndArr(); }
            public Json Pair(string key, double value, int places) { return Key(key).Num(value, places); }
            public Json Pair(string key, string value) { return Key(key).Str(value); }
            public Json Pair(string key, long value) { return Key(key).Int(value); }
            public Json Pair(string key, bool value) { return Key(key).Bool(value); }

            /// <summary>Rounded to the places, invariant, no -0, NaN and infinities as null.</summary>
            internal static string Format(double value, int places)
            {   if (double.IsNaN(value) || double.IsInfinity(value)) return "null";
                // Math.Round rounds to the places: 1.23456 at 3 becomes 1.235.
                var rounded = Math.Round(value, places);
                // Replaces negative zero, so -0.0004 at 3 places is written as 0, not -0.
                if (rounded == 0d) rounded = 0d;
                // The format's # places drop trailing zeros: 100 at 2 places is written as "100".
                return rounded.ToString(formats[Math.Min(places, formats.Length - 1)], CultureInfo.InvariantCulture); }

            void Quote(string text)
            {   w.Write('"');
                foreach (var ch in text)
                {   switch (ch)
                    {   case '"': w.Write("\\\""); break;
                        case '\\': w.Write("\\\\"); break;
                        case '\n': w.Write("\\n"); break;
                        case '\r': w.Write("\\r"); break;
                        case '\t': w.Write("\\t"); break;
                        default: if (ch < ' ') w.Write("\\u" + ((int)ch).ToString("x4")); else w.Write(ch); break; } }
                w.Write('"'); }
        }
    }
}
