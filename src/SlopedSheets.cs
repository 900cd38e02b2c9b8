/*
 * Lays test sheets of sloped, moving water near the local player from console verbs; they are only
 * drawn, never felt or saved. Command dispatches the verb. Lay picks a site from the camera and
 * three height probes, SheetMesh describes a spill, stream or breach, and Add builds its mesh, a
 * GameObject on the shared sheet material and, where the sheet has a pond level, a test pond
 * cloned from zone water. All state is static: the tests list, both materials, renderer settings
 * copied from the zone water, and the flow handle. A Runner made on the first Add calls Frame
 * every update, feeding clocks, wind, depth and flow to the materials and clearing everything once
 * the world or any sheet is gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using static Dalvavo.Dams;

namespace Dalvavo
{
    /// <summary>
    /// <c>dalvavo sheettest</c>: test sheets of sloped, moving water, laid near you, in your game only.
    /// They are drawn with the sheet shader, a spill or a breach standing on a test pond cloned from the
    /// game's own water material where one is found; nothing is felt, nothing is saved, and
    /// <c>dalvavo sheettest off</c> takes them away.
    /// </summary>
    internal static class SlopedSheets
    {
        /// <summary>
        /// Property IDs are looked up once, so Frame's per-frame sets skip the name lookup; _Flow
        /// alone goes through a MaterialPropertyBlock, the rest onto the shared materials.
        /// </summary>
        private static readonly int FlowId = Shader.PropertyToID("_Flow");
        internal static readonly int SheetTimeId = Shader.PropertyToID("_SheetTime");
        internal static readonly int WaterTimeId = Shader.PropertyToID("_WaterTime");
        internal static readonly int Wind1Id = Shader.PropertyToID("_Wind1");
        internal static readonly int Wind2Id = Shader.PropertyToID("_Wind2");
        internal static readonly int WindAlphaId = Shader.PropertyToID("_WindAlpha");
        internal static readonly int UseDepthId = Shader.PropertyToID("_UseDepth");
        internal static readonly int DepthId = Shader.PropertyToID("_depth");
        internal static readonly int UseWindId = Shader.PropertyToID("_UseGlobalWind");
        /// <summary>
        /// Each is null when WaterVolume has no static float field by that name, and Frame then
        /// falls back to the next clock.
        /// </summary>
        internal static readonly AccessTools.FieldRef<float> waterTime = Clock("s_waterTime");
        internal static readonly AccessTools.FieldRef<float> dayTime = Clock("s_wrappedDayTimeSeconds");

        /// <summary>The water material's properties that info reports, if Valheim's water material is around.</summary>
        private static readonly string[] Copied =
        {
            "_ColorTop", "_ColorBottom", "_ColorBottomShallow", "_SurfaceColor", "_FoamColor",
            "_Glossiness", "_Metallic", "_DepthFade", "_ShoreFade", "_FoamDepth",
            "_RefractionScale", "_RefractionMax",
        };

        /// <summary>
        /// One laid sheet with its objects, meshes, renderers and costs; Drop destroys the objects
        /// and meshes, never the shared materials.
        /// </summary>
        private sealed class Test
        {
            public string Kind;                  // spill | stream | breach | stress
            public SheetMesh.Sheet Sheet;
            public GameObject Root, Pond;        // the sheet and its test pond, if one was drawn
            public Mesh Mesh, PondMesh;
            public MeshRenderer Renderer, PondRenderer;
            /// <summary>
            /// Points and Across come from the built arrays; Triangles is the index count divided
            /// by three.
            /// </summary>
            public int Points, Triangles, Across;
            /// <summary>
            /// DescribeMs runs from the caller's stopwatch start to Add, BuildMs covers
            /// SheetMesh.Build, and UploadMs the mesh, objects and test pond.
            /// </summary>
            public double DescribeMs, BuildMs, UploadMs;
        }

        /// <summary>
        /// Add keeps this at MaxTests or fewer; Frame, Falls and Info walk it.
        /// </summary>
        private static readonly List<Test> tests = new List<Test>();
        /// <summary>
        /// The sheet material is made once by Material and outlives Clear; the pond material is a
        /// clone that Clear destroys, so the next Lay looks for zone water again.
        /// </summary>
        private static Material sheet, pond;
        private const int MaxTests = 24;
        private static string pondFound;         // how the material was (or wasn't) got, for info
        /// <summary>
        /// This and the fields below are copied by FindPond from the zone water's renderer; until
        /// then the defaults here stand, and the sheet renderers use the same probe settings.
        /// </summary>
        private static bool pondReceives;
        private static Color32? pondColour;      // the zone water's surface colour on its own mesh
        private static GameObject runner;
        private static MaterialPropertyBlock block;
        /// <summary>
        /// -1 leaves new objects on their default layer; Clear sets it back to -1.
        /// </summary>
        private static int layer = -1;
        private static ShadowCastingMode pondShadows = ShadowCastingMode.Off;
        private static LightProbeUsage probes = LightProbeUsage.BlendProbes;
        private static ReflectionProbeUsage reflections = ReflectionProbeUsage.BlendProbes;
        /// <summary>
        /// Zero means not worked out yet; Solid fills it on first use.
        /// </summary>
        private static int solidMask;
        /// <summary>
        /// The multiplier written to _Flow; while pulse is on, Flow ignores it.
        /// </summary>
        private static float flow = 1f;
        private static bool pulse;
        /// <summary>
        /// Read only by Falls; the sheet meshes don't change with it.
        /// </summary>
        private static bool curtain = true;
        /// <summary>
        /// Read by Dress, which recolours the sheet material from the pond's.
        /// </summary>
        private static bool valheimLook;

        /// <summary>
        /// No words means info; any exception in a verb is logged through Status.Write and turned
        /// into a one-line reply, so nothing escapes to the caller.
        /// </summary>
        internal static string Command(string[] words, Vector3 at)
        {
            string verb = words.Length > 0 ? words[0].ToLowerInvariant() : "info";
            try
            {
                switch (verb)
                {
                    case "spill":
                    case "stream":
                    case "breach":
                    case "stress":
                        // The optional second word goes to Lay as text, each kind parsing and
                        // clamping it its own way.
                        return Lay(verb, words.Length > 1 ? words[1] : null);
                    case "flow":
                    {
                        // The water through the test sheets, turned up or down against what they were built for; no rebuild.
                        if (words.Length < 2 ||
                            !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                            || !(v >= 0.1f) || !(v <= 2.5f))
                        {
                            return "dalvavo sheettest flow <0.1..2.5>: the water through the test sheets against what "+
                                   "they were built for";
                        }
                        // Only values from 0.1 to 2.5 get here: the negated comparisons above also
                        // turn away NaN, which TryParse accepts, since any comparison with NaN is
                        // false.
                        flow = v;
                        // Setting a flow stops the pulse so the value holds.
                        pulse = false;
                        // These exponents are only reported; the shader gets the bare multiplier.
                        // At x2: thickness 2^0.6 ≈ 1.52, width 2^0.3 ≈ 1.23, speed 2^0.4 ≈ 1.32.
                        return Invariant($"sheets: flow x{flow:0.00} (thickness x{Mathf.Pow(flow, 0.6f):0.00}, width ")+
                                         Invariant($"x{Mathf.Pow(flow, 0.3f):0.00}, speed x{Mathf.Pow(flow, 0.4f):0.00}), no ")+
                                         "rebuild";
                    }
                    case "pulse":
                        // Flow rising and falling over 20 s.
                        pulse = !pulse;
                        // The range quoted matches Flow: 1.05 ± 0.75 gives 0.3 to 1.8.
                        return pulse
                            ? "sheets: flow rising and falling between x0.3 and x1.8 over 20 s (`dalvavo sheettest "+
                              "pulse` again to stop)"
                            : Invariant($"sheets: flow held at x{flow:0.00}");
                    case "curtain":
                        // The curtain of drops off a spill's lip, on or off.
                        curtain = !curtain;
                        return "sheets: the foam's curtain of drops off a spill's lip " + (curtain ? "on" : "off");
                    case "look":
                        // The sheet's own colours, or ones taken from Valheim's water.
                        valheimLook = words.Length > 1 && words[1].ToLowerInvariant() == "valheim";
                        // Before any Lay there is no sheet material; the choice is kept and
                        // applied when Material runs.
                        if (sheet != null)
                        {
                            Dress();
                        }
                        return "sheets: colours " + (valheimLook ? "taken from Valheim's water" + (pond != null ? " (its zone water's material)" : " (none found yet: own colours until a sheet is laid)") : "their own");
                    case "set":
                        return Set(words);
                    case "off":
                        // Counted before Clear empties the list.
                        int had = tests.Count;
                        Clear();
                        return string.Format("sheets: {0} test sheet{1} taken away", had, had == 1 ? "" : "s");
                    case "info":
                        return Info(at);
                    default:
                        return Usage;
                }
            }
            catch (Exception e)
            {
                // The full exception goes to the log; the reply carries only the innermost
                // message.
                Status.Write("sheettest: " + e);
                return "dalvavo sheettest: failed (" + e.GetBaseException().Message + "); the details are in Dalvavo-stream.txt";
            }
        }

        /// <summary>Lay one sheet near you: where you are, facing where you look.</summary>
        private static string Lay(string kind, string number)
        {
            // The player, the camera and the zone system are all needed to place and probe the
            // sheet.
            Player player = Player.m_localPlayer;
            Camera cam = Utils.GetMainCamera();
            if (player == null || cam == null || ZoneSystem.instance == null)
            {
                return "dalvavo sheettest: in a world first";
            }

            // The sheet material, and the test pond's one borrowed from the zone water.
            if (Shaders.Sheet == null)
            {
                // Checked before Material, which builds the sheet material from this shader.
                return "dalvavo sheettest: no sheet shader here (" + (Shaders.SheetWhy ?? "not loaded") + ")";
            }
            // Makes the sheet material once, looks for the pond material while there is none, and
            // redresses the sheet.
            Material();
            Vector3 at = player.transform.position;

            // Ahead: where the camera looks, else where the player faces.
            Vector3 forward = cam.transform.forward;
            // Only the horizontal part of the camera's look counts; looking straight up or down
            // leaves it under 0.01 long, so the player's facing is used instead.
            Vector2 ahead = new Vector2(forward.x, forward.z);
            if (ahead.sqrMagnitude < 1e-4f)
            {
                ahead = new Vector2(player.transform.forward.x, player.transform.forward.z);
            }
            ahead.Normalize();
            Vector2 from = new Vector2(at.x, at.z);
            // The first solid surface down each column from 3 m over you, the terrain, and the standing water.
            float ceiling = at.y + 3f;
            // Three probes go to SheetMesh: solid includes built pieces, hill is terrain only,
            // surface is the standing water; each returns NaN where the zone isn't loaded.
            SheetMesh.Height solid = (x, z) => Solid(x, z, ceiling);
            SheetMesh.Height hill = Ground;
            SheetMesh.Height surface = Surface;

            StringBuilder said = new StringBuilder();
            if (kind == "stress")
            {
                // n streams round you, for the cost; `dalvavo sheettest info` keeps the cost a frame.
                int n = number != null && int.TryParse(number, out int asked) ? Mathf.Clamp(asked, 1, 16) : 8;
                // Earlier stress sheets go first, so the totals below cover only this batch.
                Remove("stress");
                int heads = 0;
                // The loop also stops at MaxTests, so fewer than n can be laid.
                for (int i = 0; i < n && tests.Count < MaxTests; i++)
                {
                    // With n = 8 the streams aim every 45°, each starting 3 m out from the player
                    // along its own direction.
                    float angle = Mathf.PI * 2f * i / n;
                    Vector2 aim = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    Stopwatch started = Stopwatch.StartNew();
                    SheetMesh.Sheet head = SheetMesh.Stream(hill, surface, from + aim * 3f, aim, 28f, 0.35f, 1.6f);
                    // A head with fewer than two stations is skipped; Add gives null when the list
                    // is full or Build gives nothing.
                    if (head.Stations.Count >= 2 && Add("stress", head, hill, started) != null)
                    {
                        heads++;
                    }
                }
                // After Remove above, every stress sheet here belongs to this batch.
                int points = tests.Where(t => t.Kind == "stress").Sum(t => t.Points);
                int triangles = tests.Where(t => t.Kind == "stress").Sum(t => t.Triangles);
                double ms = tests.Where(t => t.Kind == "stress").Sum(t => t.DescribeMs + t.BuildMs + t.UploadMs);
                return Invariant($"sheets: {heads} of {n} streams laid round you ({points} points, ")+
                                 Invariant($"{triangles} triangles, built in {ms:0.0} ms all told); `dalvavo sheettest info` ")+
                                 "for the cost a frame";
            }
            // A new sheet of a kind replaces the old one, so there is at most one spill, one
            // stream and one breach.
            Remove(kind);
            // Started before describing, so the DescribeMs worked out in Add includes the
            // SheetMesh call.
            Stopwatch clock = Stopwatch.StartNew();
            SheetMesh.Sheet made;
            switch (kind)
            {
                case "spill":
                    if (!SheetMesh.FindCrest(solid, surface, from, ahead, out Vector2 crest, out float crestAt, out float crestFell))
                    {
                        return "dalvavo sheettest spill: no lip ahead (stand on the top of a dam, a bank or a wall, within 8 m of where it drops a metre or more, and face down it)";
                    }
                    // The spill's head runs 0.05 to 0.8, 0.25 when none is given.
                    float spillHead = number != null && float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float wanted) ? Mathf.Clamp(wanted, 0.05f, 0.8f) : 0.25f;
                    // The water standing behind the lip, if any within a few metres: above the crest and above the ground under it.
                    float spillPond = float.NaN;
                    // Probes 1.5, 3.0 and 4.5 m back from the crest (6.0 passes 4.6); the first
                    // water more than 3 cm above the crest and 5 cm above the floor there, or with
                    // no floor found, counts as the pond.
                    for (float drop = 1.5f; drop <= 4.6f; drop += 1.5f)
                    {
                        Vector2 beyond = crest - ahead * drop;
                        float level = surface(beyond.x, beyond.y);
                        float floor = solid(beyond.x, beyond.y);
                        if (!float.IsNaN(level) && level > crestAt + 0.03f &&
                            (float.IsNaN(floor) || level > floor + 0.05f))
                        {
                            spillPond = level;
                            break;
                        }
                    }
                    // With spillPond left NaN, the report below speaks of a test pond at
                    // made.PondLevel instead of standing water.
                    made = SheetMesh.Spill(solid, surface, crest, crestAt, ahead, 3f, spillHead,
                        spillPond);
                    said.Append(Invariant($"a lip {Vector2.Distance(from, crest):0.0} m ahead at {crestAt:0.00}, {crestFell:0.0} m over the water or ground below; "));
                    said.Append(float.IsNaN(spillPond)
                        ? Invariant($"its own test pond laid behind it at {made.PondLevel:0.00} (Valheim's water material, look only; no dam's), ")
                        : Invariant($"from the water standing behind it at {spillPond:0.00}, "));
                    break;
                case "stream":
                    // A stream's number is clamped to 0.05..3, 0.35 by default; it starts 1.5 m
                    // ahead of the player.
                    float streamHead = number != null && float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float asked) ? Mathf.Clamp(asked, 0.05f, 3f) : 0.35f;
                    made = SheetMesh.Stream(hill, surface, from + ahead * 1.5f, ahead, 26f, streamHead, 1.6f);
                    break;
                default:
                    // The breach starts 2 m ahead of the player with fixed arguments; the number
                    // is not used.
                    made = SheetMesh.Breach(hill, surface, from + ahead * 2f, ahead, 4f, 0.6f, 22f);
                    said.Append(Invariant($"its own test pond laid behind its gap at {made.PondLevel:0.00} (Valheim's water material, look only; no dam's), "));
                    break;
            }
            // Fewer than two stations is not enough to draw a strip.
            if (made.Stations.Count < 2)
            {
                return "dalvavo sheettest " + kind + ": nothing to lay (" + (made.Said ?? "no ground") + ")";
            }
            // The mesh follows the ground its sheet was described on: a spill's includes built
            // pieces, the others the terrain alone.
            Test t = Add(kind, made, made.Name == "spill" ? solid : hill, clock);
            // Add also gives null when Build gives nothing, and that case gets this reply too.
            if (t == null)
            {
                return string.Format("dalvavo sheettest {0}: too many test sheets ({1}); `dalvavo sheettest off` first", kind, MaxTests);
            }
            // The sheet wanted a pond but TestPond had no material; pondFound says why.
            if (!float.IsNaN(made.PondLevel) && t.Pond == null)
            {
                said.Append("but no test pond drawn (" + pondFound + "), ");
            }
            // From the brink on: the body off the lip, and the fastest, thinnest station.
            List<SheetMesh.Station> onward = made.Stations.Skip(Math.Min(made.Brink, made.Stations.Count - 1)).ToList();
            SheetMesh.Station body = onward[0];
            // The fastest station is reported as the thinnest, its depth quoted as such.
            SheetMesh.Station thin = onward.OrderByDescending(on => on.Speed).First();
            float white = made.Stations.Max(on => on.White);
            string thinning = made.HasLip
                ? Invariant($"{body.Depth:0.00} m thick at {body.Speed:0.0} m/s off its lip, thinning to {thin.Depth:0.000} ") +
                            Invariant($"m at {thin.Speed:0.0} m/s")
                : Invariant($"up to {onward.Max(on => on.Depth):0.00} m thick and {thin.Speed:0.0} m/s");
            return Invariant($"sheets: a {kind} laid: {said}{made.Flow:0.00} m³/s, {made.Length:0.0} m long, ") +
                             Invariant($"falling {made.Drop:0.0} m, {thinning}, white up to {white:0.00}; ") +
                             Invariant($"{t.Points} points, {t.Triangles} triangles, described in {t.DescribeMs:0.0} ms, built in ")+
                             Invariant($"{t.BuildMs:0.0} ms, uploaded in {t.UploadMs:0.0} ms; {made.Said}") +
                             (made.HasLip ? (curtain ? "; the foam's curtain falls off its lip (`dalvavo sheettest curtain` to compare)" : "; curtain off") : "") +
                             "; a prototype's test, tied to no dam (a dam's own spills are drawn by themselves: `dalvavo ownwater`); `dalvavo sheettest off` clears it" +
                             (t.Pond != null ? " and its test pond" : "");
        }

        /// <summary>
        /// Returns null when the list is full or Build gives nothing; otherwise the test is listed,
        /// drawn, and the runner is started.
        /// </summary>
        private static Test Add(string kind, SheetMesh.Sheet made, SheetMesh.Height ground, Stopwatch clock)
        {
            if (tests.Count >= MaxTests)
            {
                return null;
            }
            // Time so far on the caller's stopwatch, which is the describe step.
            double beforeDesc = clock.Elapsed.TotalMilliseconds;
            // The mesh is built relative to the first station's base, and the root is placed
            // there.
            Vector3 base0 = made.Stations[0].Base;
            SheetMesh.Arrays built = SheetMesh.Build(made, ground, base0);
            if (built == null)
            {
                return null;
            }
            double beforeUpload = clock.Elapsed.TotalMilliseconds;
            Test t = new Test
            {
                Kind = kind,
                Sheet = made,
                Points = built.Points.Length,
                Triangles = built.Triangles.Length / 3,
                Across = built.Across,
                Mesh = SheetMesh.ToMesh(built, "Dalvavo sheet test (" + kind + ")"),
            };
            // true frees the CPU-side copy, so the mesh can't be read back afterwards.
            t.Mesh.UploadMeshData(true);
            t.Root = new GameObject(t.Mesh.name);
            // The zone water's layer, once FindPond has found one.
            if (layer >= 0)
            {
                t.Root.layer = layer;
            }
            t.Root.transform.position = base0;
            t.Root.AddComponent<MeshFilter>().sharedMesh = t.Mesh;
            t.Renderer = t.Root.AddComponent<MeshRenderer>();
            // All sheets share one material, so Frame's settings on it reach each of them.
            t.Renderer.sharedMaterial = sheet;
            t.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            t.Renderer.receiveShadows = false;
            t.Renderer.lightProbeUsage = probes;
            t.Renderer.reflectionProbeUsage = reflections;
            // Never writes motion vectors, whatever the shader's flow does.
            t.Renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

            // A sheet with a pond level gets its test pond.
            if (!float.IsNaN(made.PondLevel))
            {
                TestPond(t);
            }
            // The three spans split one stopwatch: describe up to beforeDesc, build up to
            // beforeUpload, upload to now.
            t.UploadMs = clock.Elapsed.TotalMilliseconds - beforeUpload;
            t.BuildMs = beforeUpload - beforeDesc;
            t.DescribeMs = beforeDesc;
            tests.Add(t);
            // Makes the runner on the first sheet; later calls return at once.
            Run();
            return t;
        }

        /// <summary>The sheet's test pond, from a mesh of its own in Valheim's water material, or none if that material wasn't found.</summary>
        private static void TestPond(Test test)
        {
            // No pond material means no pond; Lay's reply then quotes pondFound.
            if (pond == null)
            {
                return;
            }
            SheetMesh.Sheet made = test.Sheet;
            SheetMesh.Pond(made.PondFrom, made.PondTo, made.PondHalf, out Vector3[] vertices, out int[] triangles);
            // The pond object sits at PondTo; vertices are made relative to it after the UVs are
            // taken from world XZ, so the texture tiles every 64 m in world space wherever the
            // pond lies.
            Vector3 anchor = new Vector3(made.PondTo.x, 0f, made.PondTo.y);
            int n = vertices.Length;
            Vector3[] normals = new Vector3[n];
            Vector4[] tangents = new Vector4[n];
            Vector2[] uvs = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                uvs[i] = new Vector2(vertices[i].x / 64f, vertices[i].z / 64f);
                vertices[i] -= anchor;
                normals[i] = Vector3.up;
                // A flat upward normal and an X tangent with -1 handedness for every vertex.
                tangents[i] = new Vector4(1f, 0f, 0f, -1f);
            }
            test.PondMesh = new Mesh
            {
                name = "Dalvavo sheet test pond",
                vertices = vertices,
                normals = normals,
                tangents = tangents,
                uv = uvs,
                triangles = triangles,
            };

            // The zone water's surface colour, on every vertex.
            if (pondColour.HasValue)
            {
                // One colour repeated on every vertex; without one the mesh has no colours.
                test.PondMesh.colors32 = Enumerable.Repeat(pondColour.Value, n).ToArray();
            }
            test.PondMesh.RecalculateBounds();
            // The bounds get a margin above and below the plane.
            Bounds b = test.PondMesh.bounds;
            // Expand adds to the size, so the box grows 2 m above and 2 m below the flat plane.
            b.Expand(new Vector3(0f, 4f, 0f));
            test.PondMesh.bounds = b;
            test.PondMesh.UploadMeshData(true);
            test.Pond = new GameObject(test.PondMesh.name);
            if (layer >= 0)
            {
                test.Pond.layer = layer;
            }
            // The pond's height comes from the object's position, not from its vertices, which lie
            // at y = 0.
            test.Pond.transform.position = anchor + Vector3.up * made.PondLevel;
            test.Pond.AddComponent<MeshFilter>().sharedMesh = test.PondMesh;
            test.PondRenderer = test.Pond.AddComponent<MeshRenderer>();
            test.PondRenderer.sharedMaterial = pond;
            test.PondRenderer.shadowCastingMode = pondShadows;
            test.PondRenderer.receiveShadows = pondReceives;
            test.PondRenderer.lightProbeUsage = probes;
            test.PondRenderer.reflectionProbeUsage = reflections;
            test.PondRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

            test.Pond.AddComponent<Water>();
        }

        /// <summary>The test sheets' carrier, created once.</summary>
        private static void Run()
        {
            if (runner != null)
            {
                return;
            }
            runner = new GameObject("Dalvavo_SheetTests");
            // Kept across scene loads; Frame clears the sheets once the world is gone.
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.AddComponent<Runner>();
        }

        /// <summary>Once a frame while there are test sheets: the clocks, the wind, the flow handle and the upkeep's cost.</summary>
        private static void Frame()
        {
            // With no sheets nothing is set; the runner stays and costs only this check.
            if (tests.Count == 0)
            {
                return;
            }
            bool gone = ZNet.instance == null || ZoneSystem.instance == null;
            foreach (Test t in tests)
            {
                // A root destroyed elsewhere also counts, so no renderer below is touched after
                // its object is gone.
                gone |= t.Root == null;
            }
            if (gone)
            {
                // The world the sheets were laid in is gone, or a sheet was destroyed: take them all away.
                Clear();
                return;
            }

            // The upkeep's CPU time is measured from here to the end of the method.
            long began = Stopwatch.GetTimestamp();
            // The water clock, else the day clock, else Unity's own.
            float time = waterTime != null ? waterTime() : dayTime != null ? dayTime() : Time.time;
            // Wrapped at 200 s so the float keeps its precision over long sessions.
            sheet.SetFloat(SheetTimeId, (float)(Time.timeAsDouble % 200.0));
            sheet.SetFloat(WaterTimeId, time);
            if (pond != null)
            {
                // The cloned pond's clock is advanced by hand.
                pond.SetFloat(WaterTimeId, time);
            }
            if (EnvMan.instance != null)
            {
                // Valheim's wind goes to the sheet material each frame.
                EnvMan.instance.GetWindData(out Vector4 wind1, out Vector4 wind2, out float alpha);
                sheet.SetVector(Wind1Id, wind1);
                sheet.SetVector(Wind2Id, wind2);
                sheet.SetFloat(WindAlphaId, alpha);
            }

            Camera cam = Utils.GetMainCamera();
            // Tells the shader whether this camera has a depth texture.
            sheet.SetFloat(UseDepthId, Shaders.DepthAvailable(cam) ? 1f : 0f);
            // The sheets and ponds are hidden whenever the Overworld render group is inactive.
            bool drawn = RenderGroupSystem.IsGroupActive(RenderGroup.Overworld);
            // One block, made lazily, carries the same flow to every sheet renderer.
            block = block ?? new MaterialPropertyBlock();
            block.SetFloat(FlowId, Flow());
            foreach (Test t in tests)
            {
                t.Renderer.enabled = drawn;
                t.Renderer.SetPropertyBlock(block);
                if (t.PondRenderer != null)
                {
                    t.PondRenderer.enabled = drawn;
                }
            }
            // Only the last 240 frames are kept for Info's average and worst.
            frameMs.Enqueue((Stopwatch.GetTimestamp() - began) * Perf.MsPerTick);
            while (frameMs.Count > 240)
            {
                frameMs.Dequeue();
            }
        }

        /// <summary>The flow handle: <c>dalvavo sheettest flow x</c> turns the water through the sheets up or down; <c>dalvavo sheettest pulse</c> has it rising and falling over 20 s.</summary>
        private static float Flow()
        {
            // A 20 s sine: at 0 s it is 1.05, at 5 s 1.8, at 15 s 0.3.
            return pulse
                ? 1.05f + 0.75f * Mathf.Sin(Mathf.PI * 2f * (float)(Time.timeAsDouble % 20.0) / 20f)
                : flow;
        }

        /// <summary>The curtain of drops off each test spill's lip within reach of the eye, its water turned by the flow handle.</summary>
        internal static void Falls(Vector3 eye, float reach, List<Fall> into)
        {
            // Appends to the caller's list and never clears it.
            if (!curtain || tests.Count == 0)
            {
                return;
            }
            float turned = Flow();
            foreach (Test spill in tests)
            {
                if (!spill.Sheet.HasLip || spill.Root == null)
                {
                    continue;
                }
                SheetMesh.Lip lip = spill.Sheet.Lip;
                // Distance to the lip's middle less half its length, so a long lip counts from
                // about its near end.
                if (Vector2.Distance(new Vector2(lip.Middle.x, lip.Middle.z), new Vector2(eye.x, eye.z)) - 0.5f * lip.Length > reach)
                {
                    continue;
                }
                // q is the sheet's flow times the handle, w the flow per metre of lip.
                float q = spill.Sheet.Flow * turned;
                float w = q / lip.Length;
                // The brink depth, 0.715 of the critical depth cbrt(w²/g). With q = 1.2 and a 3 m
                // lip: w = 0.4, cbrt(0.0163) ≈ 0.254, so clear ≈ 0.18 m and Speed ≈ 0.4 / 0.18 ≈
                // 2.2 m/s.
                float clear = 0.715f * Mathf.Pow(w * w / 9.81f, 1f / 3f);
                // The curtain spans from the lip's Low up by that depth; Speed keeps the depth at
                // 0.01 or more so it never divides by zero.
                into.Add(new Fall
                {
                    X = lip.Middle.x, Z = lip.Middle.z, AX = lip.Across.x, AZ = lip.Across.y,
                    Length = lip.Length, Low = lip.Low, High = lip.Low + clear,
                    Speed = w / Mathf.Max(clear, 0.01f), Q = q,
                    Tail = lip.Tail, DownX = lip.Down.x, DownZ = lip.Down.y,
                });
            }
        }

        /// <summary>The sheet material, and the test ponds' one if Valheim's water material is found.</summary>
        private static void Material()
        {
            // Made once; queue 2910 draws it after the test pond's 2900.
            if (sheet == null)
            {
                sheet = new Material(Shaders.Sheet)
                {
                    name = "Dalvavo sheet (test)",
                    renderQueue = 2910,
                };
                sheet.SetTexture("_DetailTex", SheetMesh.DetailTexture(false));
            }
            if (pond == null)
            {
                // Tried on every Lay while none is found, so a later Lay near zone water gets one.
                FindPond();
            }
            // Runs every time, so the look setting is applied to the material as it now stands.
            Dress();
        }

        /// <summary>Look for Valheim's water material now: the first zone water with a sheet, global wind and a supported, non-LOD Custom/Water shader, cloned for the test ponds with its renderer's settings.</summary>
        private static void FindPond()
        {
            // Takes the first zone water that passes every test below and stops.
            foreach (WaterVolume zone in WaterVolume.Instances)
            {
                if (zone == null || zone.m_waterSurface == null || !TideLevels.IsSheet(zone) || !zone.m_useGlobalWind)
                {
                    continue;
                }
                Material source = zone.m_waterSurface.sharedMaterial;
                // Only the supported Custom/Water shader with _IsLod at 0.5 or under is cloned.
                if (source == null || source.shader == null || source.shader.name != "Custom/Water" || (source.HasProperty("_IsLod") && source.GetFloat("_IsLod") > 0.5f) || !source.shader.isSupported)
                {
                    continue;
                }
                // The clone carries the zone water's settings; its own queue puts it before the
                // sheets.
                pond = new Material(source)
                {
                    name = "Dalvavo sheet test pond",
                    renderQueue = 2900,
                };
                // All four _depth entries at 0.05; pondFound reports this as the waves' share of
                // the sea's.
                pond.SetFloatArray(DepthId, new float[] { 0.05f, 0.05f, 0.05f, 0.05f });
                pond.SetFloat(UseWindId, 1f);
                // The renderer's layer, shadows and probe settings are copied for the test
                // objects; probes and reflections reach the sheet renderers as well.
                MeshRenderer first = zone.m_waterSurface;
                layer = first.gameObject.layer;
                pondShadows = first.shadowCastingMode;
                pondReceives = first.receiveShadows;
                probes = first.lightProbeUsage;
                reflections = first.reflectionProbeUsage;
                // Its surface colour at the level vertex nearest the middle of its own mesh.
                Mesh surface = TideLevels.MadeMesh(zone);
                pondColour = null;
                // Vertices and colours can only be read from a readable mesh.
                if (surface != null && surface.isReadable)
                {
                    Vector3[] at = surface.vertices;
                    Color32[] colour = surface.colors32;
                    // Colours are used only when there is one per vertex.
                    if (colour.Length == at.Length && at.Length > 0)
                    {
                        int near = 0;
                        for (int i = 1; i < at.Length; i++)
                        {
                            if (Math.Abs(at[i].y) < 0.001f && at[i].x * at[i].x + at[i].z * at[i].z < at[near].x * at[near].x + at[near].z * at[near].z)
                            {
                                near = i;
                            }
                        }
                        pondColour = colour[near];
                    }
                }
                pondFound = string.Format("Valheim's zone water ({0}), cloned: queue 2900, waves at {1:0.00} of the sea's",
                    source.shader.name, 0.05f);
                return;
            }
            // Reached when no zone water passed; the pond stays null.
            pondFound = "no zone water to take Valheim's material from yet: no test ponds";
        }

        /// <summary>(Re)dress the sheets in Valheim's own water, if its material is around.</summary>
        private static void Dress()
        {
            // Their own colours by default: the shader's fields as they stand.
            Material original = new Material(Shaders.Sheet);
            // A throwaway material gives the shader's own defaults, undoing any earlier Valheim
            // colours or hand-set values for these four fields.
            foreach (string f in new[] { "_DeepColor", "_ShallowTint", "_FoamColor" })
            {
                sheet.SetColor(f, original.GetColor(f));
            }
            sheet.SetFloat("_Smoothness", original.GetFloat("_Smoothness"));
            UnityEngine.Object.Destroy(original);

            // Own look, or no pond material: the defaults stay.
            if (!valheimLook || pond == null)
            {
                return;
            }
            // Each field is copied only if the water has it; alpha is forced to 1 and smoothness
            // clamped to 0..1.
            if (pond.HasProperty("_ColorBottom")) sheet.SetColor("_DeepColor", Opaque(pond.GetColor("_ColorBottom")));
            if (pond.HasProperty("_ColorBottomShallow")) sheet.SetColor("_ShallowTint", Opaque(pond.GetColor("_ColorBottomShallow")));
            if (pond.HasProperty("_FoamColor")) sheet.SetColor("_FoamColor", Opaque(pond.GetColor("_FoamColor")));
            if (pond.HasProperty("_Glossiness")) sheet.SetFloat("_Smoothness", Mathf.Clamp01(pond.GetFloat("_Glossiness")));
        }

        private static Color Opaque(Color c)
        {
            return new Color(c.r, c.g, c.b, 1f);
        }

        /// <summary>Set one of the sheet material's fields by hand: a number, or a colour as r g b.</summary>
        private static string Set(string[] words)
        {
            // The material exists only after a first Lay.
            if (sheet == null)
            {
                return "dalvavo sheettest set: lay a sheet first";
            }
            // The property must exist on the sheet material; otherwise the reply lists examples.
            if (words.Length < 3 || !sheet.HasProperty(words[1]))
            {
                return "dalvavo sheettest set <property> <value | r g b>: e.g. _Clarity 0.6, _Ripples 0.55, _Refraction 1, _WhiteGain 1, _Smoothness 0.9, _Sun 1, _Reflect 1, _DeepColor 0.05 0.19 0.21, _ShallowTint 0.64 0.86 0.82, _FoamColor 0.86 0.9 0.92, _Tile 2, _FineTile 0.5, _FoamTile 1.25, _EdgeSoft 0.04";
            }
            // Three or more numbers make a colour from the first three; one or two set a float
            // from the first.
            float[] values = new float[words.Length - 2];
            for (int i = 0; i < values.Length; i++)
            {
                if (!float.TryParse(words[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return "dalvavo sheettest set: '" + words[i + 2] + "' isn't a number";
                }
            }
            if (values.Length >= 3)
            {
                sheet.SetColor(words[1], new Color(values[0], values[1], values[2], 1f));
            }
            else
            {
                sheet.SetFloat(words[1], values[0]);
            }
            // Echoes the parsed numbers in invariant form, including any the setter ignored.
            return Invariant($"sheets: {words[1]} = {string.Join(" ", values.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)))}");
        }

        /// <summary>The ground at a point: the terrain's height where the game has one there.</summary>
        private static float Ground(float x, float z)
        {
            // NaN where the zone isn't loaded or the game gives no height there.
            ZoneSystem zones = ZoneSystem.instance;
            Vector3 point = new Vector3(x, 0f, z);
            return zones != null && zones.IsZoneLoaded(point) && zones.GetGroundHeight(point, out float height)
                ? height
                : float.NaN;
        }

        /// <summary>The first solid surface down the column from the ceiling, else the terrain; NaN where the zone isn't loaded.</summary>
        private static float Solid(float x, float z, float ceiling)
        {
            // The layer mask is worked out on the first call and kept.
            if (solidMask == 0)
            {
                solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            }
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || !zones.IsZoneLoaded(new Vector3(x, 0f, z)))
            {
                return float.NaN;
            }
            // A 400 m ray down from the ceiling, triggers ignored; with no hit, the terrain
            // height.
            return Physics.Raycast(new Vector3(x, ceiling, z), Vector3.down, out RaycastHit pen, 400f, solidMask, QueryTriggerInteraction.Ignore)
                ? pen.point.y
                : Ground(x, z);
        }

        /// <summary>The standing water at a point: the sea's, or a liquid volume's where it stands more than 0.3 m above it; NaN where the zone isn't loaded.</summary>
        private static float Surface(float x, float z)
        {
            ZoneSystem zones = ZoneSystem.instance;
            Vector3 point = new Vector3(x, 0f, z);
            if (zones == null || !zones.IsZoneLoaded(point))
            {
                return float.NaN;
            }
            // The sea's level and a liquid volume's level just above the ground; the volume wins
            // only if more than 0.3 m higher, so with the sea at 30, 30.2 gives 30 and 31 gives
            // 31.
            float sea = TideLevels.SurfaceAt(point);
            float ground = Ground(x, z);
            // With no ground the level is -10000, so the sea always wins.
            float own = float.IsNaN(ground) ? -10000f : Floating.GetLiquidLevel(new Vector3(x, ground + 0.05f, z), 0f, LiquidType.Water);
            return own > sea + 0.3f ? own : sea;
        }

        private static string Info(Vector3 at)
        {
            StringBuilder said = new StringBuilder();
            said.Append("sheets: shader " + (Shaders.Sheet != null ? "ready" : "missing (" + (Shaders.SheetWhy ?? "not loaded") + ")") + "; ");
            said.Append(Invariant($"flow x{Flow():0.00}{(pulse ? " (pulsing)" : "")}, curtain {(curtain ? "on" : "off")}, look ") +
                                  Invariant($"{(valheimLook ? "Valheim's colours" : "own")}; test pond: {pondFound ?? "not looked for yet"}"));
            if (tests.Count == 0)
            {
                said.Append("\nno test sheets (" + Usage + ")");
            }
            foreach (Test t in tests)
            {
                SheetMesh.Sheet f = t.Sheet;
                Vector3 b = f.Stations[0].Base;
                said.Append(Invariant($"\n{t.Kind}: from ({b.x:0}, {b.z:0}), {Vector2.Distance(new Vector2(at.x, at.z), new Vector2(b.x, b.z)):0} m off; ") +
                                      Invariant($"{f.Stations.Count} x {t.Across} = {t.Points} points, {t.Triangles} triangles; ") +
                                      Invariant($"{f.Flow:0.00} m³/s, {f.Length:0.0} m, falling {f.Drop:0.0} m; ") +
                                      Invariant($"described {t.DescribeMs:0.0} ms, built {t.BuildMs:0.0} ms, uploaded {t.UploadMs:0.0} ms; {f.Said}"));
            }
            // The cost: all the sheets' points and triangles, and their upkeep a frame.
            if (tests.Count > 0)
            {
                int points = tests.Sum(t => t.Points);
                int triangles = tests.Sum(t => t.Triangles);
                int ponds = tests.Count(t => t.Pond != null);
                // Milliseconds, shown below times 1000 as µs; zero before any frame is measured.
                double averageMs = frameMs.Count > 0 ? frameMs.Average() : 0.0;
                double worstMs = frameMs.Count > 0 ? frameMs.Max() : 0.0;
                said.Append(Invariant($"\nall told: {tests.Count} sheets, {points} points, {triangles} triangles, ") +
                                      Invariant($"{2 * tests.Count} draw calls (depth and colour; the screen grab is Valheim's own) + ") +
                                      Invariant($"{ponds} test pond{(ponds == 1 ? "" : "s")}; ") +
                                      Invariant($"their upkeep {averageMs * 1000.0:0} µs a frame on average, {worstMs * 1000.0:0} µs at worst ")+
                                      Invariant($"over the last {frameMs.Count} frames (CPU; the card's share isn't measurable from here: ")+
                                      $"compare `dalvavo perf`'s frame time with and without them)");
            }
            if (pond != null)
            {
                said.Append("\nValheim's water material:");
                foreach (string name in Copied)
                {
                    if (pond.HasProperty(name))
                    {
                        // Names containing Color print as colours, the rest as floats.
                        said.Append(name.Contains("Color") ? Invariant($" {name} {Hex(pond.GetColor(name))}") : Invariant($" {name} {pond.GetFloat(name):0.###}"));
                    }
                }
            }
            return said.ToString();
        }

        /// <summary>
        /// Prints the four components as decimals to three places.
        /// </summary>
        private static string Hex(Color c)
        {
            return Invariant($"({c.r:0.###}, {c.g:0.###}, {c.b:0.###}, {c.a:0.###})");
        }

        /// <summary>
        /// Walks backwards so RemoveAt doesn't skip the next entry.
        /// </summary>
        private static void Remove(string kind)
        {
            for (int i = tests.Count - 1; i >= 0; i--)
            {
                if (tests[i].Kind == kind)
                {
                    Drop(tests[i]);
                    tests.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Destroys the objects and meshes of one sheet; the shared materials are left alone.
        /// </summary>
        private static void Drop(Test t)
        {
            if (t.Root != null)
            {
                UnityEngine.Object.Destroy(t.Root);
            }
            if (t.Pond != null)
            {
                UnityEngine.Object.Destroy(t.Pond);
            }
            if (t.Mesh != null)
            {
                UnityEngine.Object.Destroy(t.Mesh);
            }
            if (t.PondMesh != null)
            {
                UnityEngine.Object.Destroy(t.PondMesh);
            }
        }

        /// <summary>
        /// Drops every sheet and the pond material; the sheet material, the look and the flow
        /// handle stay.
        /// </summary>
        internal static void Clear()
        {
            foreach (Test t in tests)
            {
                Drop(t);
            }
            tests.Clear();
            frameMs.Clear();
            if (pond != null)
            {
                UnityEngine.Object.Destroy(pond);
            }
            pond = null;
            pondFound = null;
            pondColour = null;
            layer = -1;
        }

        /// <summary>The sheets' upkeep over the last 240 frames, in ms (CPU).</summary>
        private static readonly Queue<double> frameMs = new Queue<double>();

        /// <summary>
        /// Null when the field is missing, not static or not a float.
        /// </summary>
        private static AccessTools.FieldRef<float> Clock(string name)
        {
            // One of WaterVolume's static float clocks, if it has one by that name.
            FieldInfo field = AccessTools.Field(typeof(WaterVolume), name);
            return field != null && field.IsStatic && field.FieldType == typeof(float) ? AccessTools.StaticFieldRefAccess<float>(field) : null;
        }

        /// <summary>
        /// Always a dot for decimals, whatever the player's locale.
        /// </summary>
        private static string Invariant(FormattableString text)
        {
            return text.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shown for unknown verbs and in info when no sheets are laid.
        /// </summary>
        private const string Usage =
            "dalvavo sheettest spill [head m] | stream [m³/s] | breach | stress [n] | flow <0.1..2.5> | " +
            "pulse | curtain | look own|valheim | set <property> <value | r g b> | info | off: test sheets of " +
            "sloped, moving water near you, in your game only (look only: nothing felt). spill: off the lip ahead " +
            "of you (stand on a dam's top, a bank or a wall 2-4 m over water, facing down it); stream: down the hill " +
            "ahead; breach: out of a test pond, down the hill ahead; stress: n streams round you, for the cost; " +
            "flow: the water through them, live; pulse: flow rising and falling over 20 s; curtain: the foam's " +
            "curtain of drops off a spill's lip, on and off; look: the sheet's own colours or ones taken from " +
            "Valheim's water";

        /// <summary>Runs the test sheets' frame.</summary>
        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Unity calls this once a frame; Frame itself returns early with no sheets.
            /// </summary>
            private void Update()
            {
                SlopedSheets.Frame();
            }
        }
    }
}
