/*
 * Finds a zone water sheet whose material the mod can copy for its own water surfaces, and records
 * how that sheet is dressed: its middle point's normal, tangent and colour, and whether its UVs
 * fit a plane mapping. It answers the console's water command, reports and self-tests. It also
 * lays a water volume box per 64 m zone over the 8 m tiles that bodies, dams and kept pools cover.
 * Each Volumes pass raises `stamp`, marks the wants it needs, lays them, gives back unwanted zone
 * boxes and drops cached tiles the pass didn't touch. Felt and Answer give those volumes their
 * levels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo;

// The mod's own water surfaces for held kept pools and dams' ponds: the material taken from the zone water,
// the console's reports and tests, and the water volumes laid over the tiles each surface covers.
internal static partial class BuiltSurfaces
{
    /// <summary>
    /// Takes the first instance that is a zone sheet, uses global wind, and has a non-LOD
    /// Custom/Water material. Each way out of the method sets `found`, so State always has a
    /// sentence once this has run.
    /// </summary>
    private static void Find()
    {
        // Keeps only the last rejected sheet's reason, appended to the message at the end when no
        // sheet qualifies.
        string rejected = null;
        foreach (WaterVolume v in WaterVolume.Instances)
        {
            if (v == null || v.m_waterSurface == null || !TideLevels.IsSheet(v) || !v.m_useGlobalWind) continue;
            Material m = v.m_waterSurface.sharedMaterial;
            // The && binds before the ||s, so the LOD flag rejects a material only when it has
            // `_IsLod` and its value exceeds 0.5.
            if (m == null || m.shader == null || m.shader.name != "Custom/Water" || m.HasProperty("_IsLod") && m.GetFloat("_IsLod") > 0.5f)
            {
                rejected = m == null || m.shader == null ? "a zone sheet has no material" : "a zone sheet's material is " + m.shader.name;
                continue;
            }
            // An unsupported shader ends the search at once rather than trying another sheet, and
            // `water` is not set here.
            if (!m.shader.isSupported)
            {
                found = string.Format("this graphics card ({0}) can't run {1}", SystemInfo.graphicsDeviceType, m.shader.name);
                Status.Write("own water: " + found + "; kept pools are drawn on the sheet");
                return;
            }
            // A new material is made from the sheet's, so the array and floats set next go on this
            // copy and not on the zone sheet's shared material.
            water = new Material(m) { name = "Dalvavo own water", renderQueue = 2900 };
            water.SetFloatArray(SlopedSheets.DepthId, DamBody.BodyCorners);
            water.SetFloat(SlopedSheets.UseWindId, 1f);
            water.SetFloat(SlopedSheets.WaterTimeId, ShaderTime());
            MeshRenderer source = v.m_waterSurface;
            // The renderer's layer, shadow and probe settings are kept so the own surfaces render
            // as the sheet does.
            layer = source.gameObject.layer;
            shadows = source.shadowCastingMode;
            receives = source.receiveShadows;
            lightProbes = source.lightProbeUsage;
            reflections = source.reflectionProbeUsage;
            // Copy must run before the status line below, which appends the `dress` it fills.
            Copy(v);
            found = FormattableString.Invariant($"from the zone water ({m.shader.name}, queue {water.renderQueue}, its waves calm at {0.05f:0.00} of the sea's on its own water, its zone sheet's where the river rises into it)");
            Status.Write("own water: material " + found + "; " + dress);
            return;
        }
        // Reached when no instance qualified, including when there are none yet.
        found = "no zone water to take the look from yet" + (rejected != null ? " (" + rejected + ")" : "");
    }

    // How the zone's water sheet is dressed: the grid's point nearest the middle gives the normal, tangent and
    // colour the pieces carry, and the sheet's UVs are fitted as a plane mapping over the zone's own coordinate.
    private static void Copy(WaterVolume v)
    {
        // Only vertices lying flat (local y within 1 mm of zero) are considered. `middle` is the
        // one nearest the origin in x and z, `sw` has the least x+z, `se` the greatest x−z and
        // `nw` the greatest z−x. On a grid from −32 to 32 these are (0,0), (−32,−32), (32,−32) and
        // (−32,32).
        Mesh sheet = TideLevels.MadeMesh(v);
        Transform t = v.m_waterSurface.transform;
        // When the mesh can't be read, `normal`, `tangent`, `colour` and `mapped` keep whatever
        // values they already had.
        if (sheet == null || !sheet.isReadable) { dress = "the zone sheet's mesh can't be read: the pieces carry normals up, tangents along x and UVs of x and z over 64 m"; return; }
        Vector3[] points = sheet.vertices;
        Vector3[] normals = sheet.normals;
        Vector4[] tangents = sheet.tangents;
        Vector2[] uvs = sheet.uv;
        Color32[] colours = sheet.colors32;

        int middle = -1, sw = -1, se = -1, nw = -1;
        for (int i = 0; i < points.Length; i++)
        {
            Vector3 p = points[i];
            if (Math.Abs(p.y) > 0.001f) continue;
            if (middle < 0 || p.x * p.x + p.z * p.z < points[middle].x * points[middle].x + points[middle].z * points[middle].z) middle = i;
            if (sw < 0 || p.x + p.z < points[sw].x + points[sw].z) sw = i;
            if (se < 0 || p.x - p.z > points[se].x - points[se].z) se = i;
            if (nw < 0 || p.z - p.x > points[nw].z - points[nw].x) nw = i;
        }
        List<string> bits = new();
        // Each attribute is taken only when its array has one entry per vertex; otherwise the
        // earlier value stays and the report says so.
        if (middle >= 0 && normals.Length == points.Length) normal = normals[middle];
        if (middle >= 0 && tangents.Length == points.Length) tangent = tangents[middle];
        if (middle >= 0 && colours.Length == points.Length) colour = colours[middle];
        bits.Add(FormattableString.Invariant($"normal ({normal.x:0.##}, {normal.y:0.##}, {normal.z:0.##}){(normals.Length == points.Length ? "" : " (none on the sheet)")}"));
        bits.Add(FormattableString.Invariant($"tangent ({tangent.x:0.##}, {tangent.y:0.##}, {tangent.z:0.##}, {tangent.w:0.##}){(tangents.Length == points.Length ? "" : " (none on the sheet)")}"));
        bits.Add(colour != null ? FormattableString.Invariant($"colour ({colour.Value.r}, {colour.Value.g}, {colour.Value.b}, {colour.Value.a})") : "no vertex colours");
        mapped = false;
        // The plane mapping is used only when UVs exist per vertex, all three corners were found,
        // the transform is unrotated to within 0.01 degrees, and Fit confirms every flat vertex.
        if (uvs.Length == points.Length && sw >= 0 && se >= 0 && nw >= 0 && Quaternion.Angle(t.rotation, Quaternion.identity) < 0.01f && Fit(points, uvs, sw, se, nw))
        {
            Vector2s zone = ZoneSystem.GetZone(t.position);
            // Offsets of the sheet's origin from its zone's grid point at zone times 64. A sheet
            // at x 130 in zone x 2 gives sheetDX = 130 − 128 = 2.
            sheetDX = t.position.x - zone.x * 64f;
            sheetDZ = t.position.z - zone.y * 64f;
            sheetSX = t.lossyScale.x;
            sheetSZ = t.lossyScale.z;
            // A near-zero scale on either axis leaves the mapping off.
            mapped = Math.Abs(sheetSX) > 1e-4f && Math.Abs(sheetSZ) > 1e-4f;
        }
        // The repeat length is sheetSX / (|uA| + |uB|). With uA = 1/64, uB = 0 and scale 1, this
        // reports 64 m.
        bits.Add(mapped ? FormattableString.Invariant($"UVs as the zone's own sheet maps each spot ({1f / Math.Max(1e-6f, Math.Abs(uA) + Math.Abs(uB)) * sheetSX:0.#} m to a repeat)") : uvs.Length == points.Length ? "UVs of x and z over 64 m (the sheet's aren't a plane mapping)" : "UVs of x and z over 64 m (none on the sheet)");
        dress = "the pieces carry the zone sheet's " + string.Join(", ", bits);
    }

    /// <summary>
    /// Solves u = A·x + B·z + C, and the same for v, through the three corner vertices by Cramer's
    /// rule. It then requires every flat vertex to match within 1e-3. uA..vC are written before the
    /// check, so they hold the last solved values even when false is returned.
    /// </summary>
    private static bool Fit(Vector3[] points, Vector2[] uvs, int sw, int se, int nw)
    {
        Vector3 p0 = points[sw], p1 = points[se], p2 = points[nw];
        // Twice the signed area of the corner triangle in x and z. Collinear corners give zero and
        // no unique solution.
        float det = (p1.x - p0.x) * (p2.z - p0.z) - (p2.x - p0.x) * (p1.z - p0.z);
        if (Math.Abs(det) < 1e-6f) return false;
        Solve(uvs[sw].x, uvs[se].x, uvs[nw].x, out uA, out uB, out uC);
        Solve(uvs[sw].y, uvs[se].y, uvs[nw].y, out vA, out vB, out vC);
        for (int i = 0; i < points.Length; i++)
        {
            Vector3 p = points[i];
            if (Math.Abs(p.y) > 0.001f) continue;
            if (Math.Abs(uA * p.x + uB * p.z + uC - uvs[i].x) > 1e-3f || Math.Abs(vA * p.x + vB * p.z + vC - uvs[i].y) > 1e-3f) return false;
        }
        return true;

        // Example: corners (−32,−32), (32,−32) and (−32,32) give det 4096. For u values 0, 1 and
        // 0, A = 64/4096 = 1/64, B = 0 and C = 0.5, so u at x = −32 is 0.
        void Solve(float a, float b, float c, out float A, out float B, out float C)
        {
            A = (a * (p1.z - p2.z) + b * (p2.z - p0.z) + c * (p0.z - p1.z)) / det;
            B = (a * (p2.x - p1.x) + b * (p0.x - p2.x) + c * (p1.x - p0.x)) / det;
            C = a - A * p0.x - B * p0.z;
        }
    }

    // The console's own water command: on and off for this game, show, tint and test.
    internal static string Command(string word, Vector3 at)
    {
        switch (word)
        {
            // `held` overrides the config setting for this game only. Refresh queues the change,
            // hence the "from the next frame" wording.
            case "on": held = true; TideLevels.Refresh(); return State(at).Replace("own water: ", "own water (from the next frame): ");
            case "off": held = false; TideLevels.Refresh(); return State(at).Replace("own water: ", "own water (from the next frame): ");
            case "show": return State(at) + "\n" + Check(at) + "\n" + VolumesSaid(at);
            case "": return State(at);
            // Tint materials are made once, on the first switch on. Without the Sprites/Default
            // shader `tintA` stays null, and State reports that tinting can't be done.
            case "tint": tint = !tint; dressing++; if (tint && tintA == null)
            {
                Shader sprite = Shader.Find("Sprites/Default");
                if (sprite != null) { tintA = new Material(sprite) { name = "Dalvavo own water (tinted)", color = new Color(1f, 0.4f, 0.1f, 0.35f) }; tintB = new Material(sprite) { name = "Dalvavo own water (tinted)", color = new Color(0.1f, 0.6f, 1f, 0.35f) }; }
            }
            // Tick runs right after the toggle, so the change is applied before the state is read
            // back.
            Tick();
            return State(at);
            case "test": return Test(at);
            default: return Usage;
        }
    }

    private static string State(Vector3 at)
    {
        // A per-game `held` value wins; when it is null the config's Enabled value decides.
        bool mine = held ?? Enabled.Value;
        StringBuilder build = new("own water: " + (mine ? "on for held kept pools over the river beside them and dams' ponds over their river" : held is false ? "off in this game" : "off ([Pools] OwnSurface)"));
        if (tint) build.Append(tintA != null ? "; each chunk tinted (orange and blue by zone)" : "; can't tint (no Sprites/Default shader)");
        // When `Crest` is set, that report replaces the material report.
        build.Append(Crest ? "; NorgerWater draws the sea, so none" : found != null ? "; material " + found : "; material not looked for yet");
        if (dress.Length > 0) build.Append("\n  ").Append(dress);
        if (mapSaid != null) build.Append("\n  ").Append(mapSaid);
        if (pondState.Count == 0) build.Append("\n  no dams' ponds or kept pools in this game (`dalvavo dam`, `dalvavo pools`)");
        PondState(build, at);
        return build.ToString();
    }

    // Where the player stands: a body's level as drawn and as the zone's water feels it, and the sea sheet's nearest point.
    private static string Check(Vector3 at)
    {
        StringBuilder b = new(FormattableString.Invariant($"  where you stand ({at.x:0.0}, {at.z:0.0}): "));
        // `our` is the still level a body gives at this spot; `theirs` is what the zone's sheet
        // volume answers there.
        bool ours = TryLevel(at.x, at.z, out float our);
        WaterVolume drawn = TideLevels.SeaSheet(at);
        float theirs = drawn != null ? drawn.GetWaterSurface(at, 1f) : float.NaN;
        if (ours && drawn != null)
        {
            // The drawn height is the still level plus the wave on the shader's clock, to compare
            // with the felt height.
            float shown = our + Wave(drawn, at, 1f, ShaderTime());
            // Probes from half a metre under the body's level, so the query starts inside the
            // water.
            float highest = Floating.GetLiquidLevel(new Vector3(at.x, our - 0.5f, at.z), 1f, LiquidType.Water);
            float depth = BodyDepthAt(at);
            // The exact comparison with 0.05 picks the calm wording; any other depth is reported
            // as the river rising into it.
            b.Append(FormattableString.Invariant($"a body: drawn {shown:0.000} ({our:0.00} still and its wave on the water's clock, at {depth:0.000} of the sea's ({(depth == 0.05f ? "calm: its own still water" : "the river rising into it: its zone sheet's")}), as its UV has it), felt {theirs:0.000} (the zone's water volume, as swimming, boats, items and fires are told: the same wave on the same clock), "));
            // The gap is signed in centimetres. Drawn 30.012 against felt 30.000 prints +1.2.
            b.Append(FormattableString.Invariant($"{(shown - theirs) * 100f:+0.0;-0.0} cm apart; the highest water here {highest:0.000} (the camera, embers)"));
        }
        else b.Append(ours ? "a body, but this zone's water isn't loaded" : drawn != null ? FormattableString.Invariant($"not on a body; the zone's water is felt at {theirs:0.000}") : "not on a body, and this zone's water isn't loaded");
        float above = TideLevels.DrawnNear(at, out float far);
        // Snaps to the nearest even metre. For at.x = 7.3, Round(3.65) = 4, which gives 8.
        float raised = Floor(2f * Mathf.Round(at.x / 2f), 2f * Mathf.Round(at.z / 2f));
        if (!float.IsNaN(above)) b.Append(FormattableString.Invariant($"\n  the sea sheet's nearest point ({far:0.0} m off) is drawn at {above:0.00}") + (ours ? FormattableString.Invariant($", {our - above:0.00} m under the surface") : "") + (float.IsNaN(raised) ? " (as it is: no body draws all four quads round it)" : FormattableString.Invariant($" (no higher than {raised:0.00}: under the ground round it, a body drawing the four quads round it)")));
        string pond = PondCheck(at);
        if (pond != null) b.Append(pond);
        return b.ToString();
    }

    private static BodyTests.Audit Inspect(List<(BodyMesh.Field, BodyMesh.Piece)> chunks) => BodyTests.Inspect(chunks);
    private static string Words(BodyTests.Audit a) => BodyTests.Words(a);

    // A made kept pool for the self-tests.
    internal static KeptPools.Pool Sample()
    {
        // A kept pool in a 34 by 34 cell enclosure: a round pond of 5 m, its brim the cells within six of it.
        const float x0 = -40.5f, z0 = 23.5f;
        // The 34 by 34 half-metre cells span 17 m from (−40.5, 23.5), so their middle is at (−32,
        // 32), the pond's centre.
        const int breadth = 34, tall = 34;
        bool[] seen = new bool[breadth * tall];
        for (int row = 0; row < tall; row++) for (int column = 0; column < breadth; column++)
            {
                const float east = -32f, north = 32f, keep = 5f;
                float px = x0 + (column + 0.5f) * 0.5f, pz = z0 + (row + 0.5f) * 0.5f;
                float dx = px - east, dz = pz - north;
                // A cell is inside when its centre lies within 5 m of that centre.
                seen[(row * breadth) + column] = dx * dx + dz * dz <= keep * keep;
            }
        bool[] outer = new bool[breadth * tall];
        const int wave = 6;
        for (int row = 0; row < tall; row++)
            for (int column = 0; column < breadth; column++)
            {
                if (seen[row * breadth + column]) continue;
                // The brim is each outside cell with an inside cell within six cells (3 m) on both
                // axes. The `outer` test in this loop's condition ends the scan once the inner
                // loop's break has marked it.
                for (int nearZ = Math.Max(0, row - wave); nearZ <= Math.Min(tall - 1, row + wave) && !outer[row * breadth + column]; nearZ++)
                    for (int neighbourA = Math.Max(0, column - wave); neighbourA <= Math.Min(breadth - 1, column + wave); neighbourA++)
                        if (seen[nearZ * breadth + neighbourA])
                        {
                            outer[row * breadth + column] = true;
                            break;
                        }
            }

        KeptPools.Pool sample = KeptPools.SampleFor(KeptPools.Phase.Held, 31f, 31.5f);
        sample.Key = WaterKey.Of("KP", new long[] { 1L, 2L, 11L });
        sample.Id = 11;
        sample.Cells = Cofferdams.Grid(x0, z0, breadth, tall, seen);
        sample.Brim = outer;
        // Each cell is 0.5 by 0.5 m, so every inside cell adds 0.25 m².
        sample.Area = seen.Count(v => v) * 0.5f * 0.5f;
        return sample;
    }

    // The bowl's self-test, its record read back as a kept pool's would be.
    internal static bool SelfTest(out string said)
    {
        Dictionary<long, DamBody.Chunk> planned;
        return BodyTests.BowlTest(ThroughRecord, out said, out planned);
    }

    // A bowl's record written as a kept pool's payload and parsed back.
    private static (BodyMesh.Record, float) ThroughRecord(BodyMesh.Record r, float level)
    {
        // The record goes through Payload and Parse so the bowl test checks the cells, brim and
        // level as a saved kept pool reads them back.
        KeptPools.Pool pool = KeptPools.SampleFor(KeptPools.Phase.Held, level, level + 0.5f);
        pool.Key = WaterKey.Of("KP", new long[] { 1L, 2L, 11L });
        pool.Id = 11;
        pool.Cells = Cofferdams.Grid(r.CX0, r.CZ0, r.CW, r.CH, r.Inside);
        pool.Brim = r.Brim;
        pool.Level = level;
        pool.Area = r.Inside.Count(v => v) * 0.5f * 0.5f;
        KeptPools.Pool read = KeptPools.Parse(pool.Key, pool.Id, KeptPools.Payload(pool));
        // A failed parse returns a null record, for the test to report.
        if (read == null || read.Cells == null) return (null, level);
        Cofferdams.Enclosure cells = read.Cells;
        return (new BodyMesh.Record { CX0 = cells.X0, CZ0 = cells.Z0, CW = cells.W, CH = cells.H, Inside = cells.Inside, Brim = read.Brim }, read.Level);
    }

    private static float TestGround(int x, int z) => BodyTests.ValleyGround(x, z);

    // The valley's self-test.
    internal static bool PondSelfTest(out string said)
    {
        Dictionary<long, DamBody.Chunk> planned;
        return BodyTests.ValleyTest(out said, out planned);
    }

    // The console's own water test: the ponds' tests, a line each.
    internal static string Test(Vector3 at)
    {
        List<string> bits = new() { "own water test: built water as bodies (a field over the half-metre samples cut along its zero line; a chunk per 64 m zone)" };
        PondTest(bits);
        return string.Join("\n", bits);
    }

    private static float[] NaNs()
    {
        // A buffer of MostSpare entries, all NaN.
        float[] none = new float[MostSpare];
        for (int i = 0; i < none.Length; i++) none[i] = float.NaN;
        return none;
    }

    // Whether a water volume is one of the mod's own surfaces.
    internal static bool Owns(WaterVolume volume) => mine.Count > 0 && volume is not null && mine.Contains(volume);

    // How many zones have a box placed.
    internal static int VolumeCount => boxCount;

    // The level a body's surface is felt at for a place, its wave added and any other water near it taken over it
    // where higher; false where no body is.
    internal static bool Felt(Vector3 at, float waveFactor, WaterVolume volume, out float felt)
    {
        // `felt` is set to 0 before returning false, as an out parameter must be.
        felt = 0f;
        if (!TryLevel(at.x, at.z, out float level)) return false;
        felt = level + Wave(volume, at, waveFactor);
        // `asking` is raised around the foreign check so that a Felt reached again during it skips
        // the check. The finally lowers it even if Others throws.
        if (foreignNear && asking == 0) { asking++; try { felt = Math.Max(felt, Others(at, waveFactor)); } finally { asking--; } }
        return true;
    }

    // The highest level the water volumes at a place that aren't the mod's nor a zone sheet answer.
    private static float Others(Vector3 at, float waveFactor)
    {
        // Starts at `NoWater`, so a spot with no foreign volume leaves the body's level standing.
        float level = NoWater;
        try
        {
            // A radius-zero overlap at the point, with triggers included, into the preallocated
            // `hits`. Only the first `found` entries are read.
            int found = Physics.OverlapSphereNonAlloc(at, 0f, hits, waterMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < found; i++)
            {
                WaterVolume other = VolumeOf(hits[i]);
                if (other == null || TideLevels.IsSheet(other) || mine.Contains(other)) continue;
                level = Math.Max(level, other.GetWaterSurface(at, waveFactor));
            }
        }
        catch (Exception ex)
        {
            // A throwing foreign volume turns the foreign check off and is reported once. The
            // level gathered before the throw is still returned.
            foreignNear = false;
            if (!foreignFailed) { foreignFailed = true; Status.Write("own water: another mod's water failed to say its level (" + ex.GetBaseException().Message + "); an own surface's level is felt over it (said once)"); }
        }
        return level;
    }

    // A collider's water volume, cached by its instance id.
    private static WaterVolume VolumeOf(Collider collider)
    {
        int id = collider.GetInstanceID();
        if (!volumeOf.TryGetValue(id, out WaterVolume volume))
        {
            // The cache is cleared outright past 4096 entries. Colliders without a volume are
            // cached as null too.
            if (volumeOf.Count > 4096) volumeOf.Clear();
            volumeOf[id] = volume = collider.GetComponent<WaterVolume>();
        }
        return volume;
    }

    // The level the mod's volumes answer for a place: a body's felt level, else the zone's sea sheet's, else `NoWater`.
    private static float Answer(WaterVolume volume, Vector3 at, float waveFactor)
    {
        if (Felt(at, waveFactor, volume, out float felt)) return felt;
        WaterVolume sheet = TideLevels.SeaSheet(at);
        if (sheet == null) return NoWater;
        return sheet.GetWaterSurface(at, waveFactor);
    }

    // The zones' volumes laid for the ponds, dams and kept pools standing over the sea, the rest given back.
    private static void Volumes()
    {
        // Nothing is laid and nothing can be needed, so the pass stops early and the foreign check
        // is turned off.
        if (ponds.Length == 0 && zoneBoxes.Count == 0 && (failed || !Dams.Any && !KeptPools.Any))
        { foreignNear = false; return; }
        long began = Stopwatch.GetTimestamp();
        // −2 marks a layer not yet looked up. FindLayer leaves it at the real layer or −1, so the
        // lookup runs once.
        if (volumeLayer == -2) FindLayer();
        // A new stamp lets the tile caches tell which entries this pass used. Clearing Used lets
        // Add mark only the zones wanted this time.
        stamp++;
        foreach (Want want in wants.Values) want.Used = false;
        ZoneSystem system = ZoneSystem.instance;
        if (system != null && ZNet.instance != null && !failed)
        {
            Vector2s reference = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            foreach (BodyOwned pond in ponds)
            {
                float level = pond.Level;
                foreach (BodyCells bodyChunk in pond.Zones.Values)
                {
                    ZoneTiles tiles = BodyTilesOf(bodyChunk);
                    // A body's tiles are laid at its level plus their own `Over`.
                    Add(system, reference, tiles, level + tiles.Over);
                }
            }
            // Dams and pools whose level is at most 8 m over the zone water level get no boxes of
            // their own.
            float clear = system.m_waterLevel + 8f;
            if (Dams.Any)
                foreach (Dams.Dam dam in Dams.Live)
                {
                    float level = dam.Level;
                    if (!dam.Holds || level <= clear) continue;
                    foreach (ZoneTiles tiles in DamTilesOf(dam, level)) Add(system, reference, tiles, level);
                }
            if (KeptPools.Any)
                foreach (KeptPools.Pool pool in KeptPools.Live)
                {
                    float level = Highest(pool);
                    if (level <= clear) continue;
                    foreach (ZoneTiles tiles in PoolTilesOf(pool.Cells.X0, pool.Cells.Z0, pool.Cells.W, pool.Cells.H, pool.Cells.Inside, pool.Brim, pool.Bed)) Add(system, reference, tiles, level);
                }
        }
        // Unwanted zones are collected first and removed afterwards, because a Dictionary can't be
        // changed while it is being enumerated.
        List<long> spare = null;
        foreach (ZoneBoxes zone in zoneBoxes.Values)
        {
            if (wants.TryGetValue(zone.Zone, out Want n) && n.Used) continue;
            (spare ??= new List<long>()).Add(zone.Zone);
        }
        if (spare != null)
            foreach (long zone in spare)
            {
                if (zoneBoxes[zone].Box != null) GiveBack(zoneBoxes[zone].Box);
                zoneBoxes.Remove(zone);
            }
        foreach (Want n in wants.Values) if (n.Used) Lay(n);

        bool resident = false;
        // Cached tiles this pass didn't touch are dropped. Their keys are copied to a list before
        // removal for the same reason.
        foreach (Tiled individual in tilesOf.Values) resident |= individual.Seen != stamp;
        if (resident) foreach (object put in tilesOf.Where(kv => kv.Value.Seen != stamp).Select(kv => kv.Key).ToList()) tilesOf.Remove(put);
        // Wants that weren't used are dropped only once there are more than 128.
        if (wants.Count > 128) foreach (long zoneKey in wants.Values.Where(w => !w.Used).Select(w => w.Zone).ToList()) wants.Remove(zoneKey);
        boxCount = 0;
        foreach (ZoneBoxes zone in zoneBoxes.Values) if (zone.Box != null) boxCount++;

        // Foreign runs after the boxes are laid and counted. The pass's elapsed ticks go to Perf.
        Foreign();
        Perf.OwnVolumes.Add(Stopwatch.GetTimestamp() - began, -1, 1);
    }

        private static float Highest(KeptPools.Pool p)
    {
        // While Moving, the level is the highest of Level, Level − From, Target and Usual. With
        // 30, a From of 2, 33 and 31, that is 33. When Joined, LastW also counts.
        float v = p.Level;
        if (p.State == KeptPools.Phase.Moving)
        {
            v = Math.Max(v, p.Level - p.From);
            if (!float.IsNaN(p.Target)) v = Math.Max(v, Math.Max(p.Target, p.Usual));
        }
        if (p.State == KeptPools.Phase.Joined && !float.IsNaN(p.LastW)) v = Math.Max(v, p.LastW);
        return v;
    }

    private static void FindLayer()
    {
        volumeLayer = LayerMask.NameToLayer("WaterVolume");
        // Without the layer the mask is 0, so Others' overlap finds nothing.
        waterMask = volumeLayer >= 0 ? 1 << volumeLayer : 0;
        if (volumeLayer < 0) Status.Write("own water: the game has no WaterVolume layer: own surfaces are drawn, but felt only through the zone's sea water (up to 10 m over the sea)");
    }

    // A kept pool's tiles per zone, cached on its cells.
    private static ZoneTiles[] PoolTilesOf(float x0, float z0, int w, int h, bool[] inside, bool[] brim, float bed)
    {
        // Keyed by the `inside` array itself, so a pool given a new cells array gets a new entry.
        // The old one is dropped at the next stamp check.
        if (!tilesOf.TryGetValue(inside, out Tiled cached))
            tilesOf[inside] = cached = new Tiled { Zones = PoolTiles(x0, z0, w, h, inside, brim, bed) };
        cached.Seen = stamp;
        return cached.Zones;
    }

    private static ZoneTiles BodyTilesOf(BodyCells c) => c.Tiles ?? (c.Tiles = BodyTiles(c.Field));

    // A dam's tiles per zone, cached on its storage and made again when the level reaches another band.
    private static ZoneTiles[] DamTilesOf(Dams.Dam d, float level)
    {
        Storage pond = d.Pool;
        // Band = ceil((level − H0) / Dh), clamped to 0..255. H0 20, Dh 0.5 and level 21.2 give
        // ceil(2.4) = 3, and tiles are made again only when this changes.
        int band = Mathf.Clamp(Mathf.CeilToInt((level - pond.Curve.H0) / pond.Curve.Dh), 0, 255);
        if (!tilesOf.TryGetValue(pond, out Tiled cached) || cached.Band != band)
            tilesOf[pond] = cached = new Tiled { Zones = DamTiles(d, band), Band = band };
        cached.Seen = stamp;
        return cached.Zones;
    }

    private static ZoneTiles[] PoolTiles(float x0, float z0, int w, int h, bool[] inside, bool[] brim, float bed)
    {
        Dictionary<long, ZoneTiles> zones = new();
        // Tile bottoms are set 1 m below the pool's bed.
        float floor = bed - 1f;
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w; c++)
            {
                int i = r * w + c;
                if (!inside[i] && (brim == null || !brim[i])) continue;
                float px = x0 + (c + 0.5f) * 0.5f, pz = z0 + (r + 0.5f) * 0.5f;
                int zx = ZoneOf(px), zz = ZoneOf(pz);
                long zone = CurrentField.Key(zx, zz);
                if (!zones.TryGetValue(zone, out ZoneTiles built)) zones[zone] = built = new ZoneTiles { Zone = zone };
                // A zone spans zx·64 ± 32, cut into 8 by 8 tiles of 8 m. The clamp keeps a point
                // on the far edge in tile 7.
                int tx = Mathf.Clamp((int)Math.Floor((px - (zx * 64f - 32f)) / 8f), 0, 7);
                int tz = Mathf.Clamp((int)Math.Floor((pz - (zz * 64f - 32f)) / 8f), 0, 7);
                // Tile (tx, tz) is bit tz·8 + tx of the 64-bit mask, and the same index in Bottom.
                built.Mask |= 1UL << (tz * 8 + tx);
                built.Bottom[tz * 8 + tx] = floor;
            }
        // Zones are sorted by key so each pass sees them in the same order.
        return zones.Values.OrderBy(t => t.Zone).ToArray();
    }

    // A storage's tiles per zone: its cells up to the band, and the wall's footprint.
    private static ZoneTiles[] DamTiles(Dams.Dam d, int band)
    {
        Storage pond = d.Pool;
        Dictionary<long, ZoneTiles> zones = new();
        // A dam's tiles bottom out 10 m under its curve's H0.
        float floor = pond.Curve.H0 - 10f;
        for (int r = 0; r < pond.H; r++)
            for (int c = 0; c < pond.W; c++)
            {
                byte e = pond.E[r * pond.W + c];
                // A cell counts once its band is at or below the level's band. 255 marks a cell
                // that never counts.
                if (e == 255 || e > band) continue;
                float x0 = pond.X0 + c * 4f, z0 = pond.Z0 + r * 4f;
                // Each 4 m storage cell is marked with a 3 m margin all round, a 10 m square.
                Mark(zones, x0 - 3f, z0 - 3f, x0 + 4f + 3f, z0 + 4f + 3f, floor);
            }
        // The wall's footprint, in half-metre cells from (BX0, BZ0), is marked with a 4 m margin.
        if (d.Wall != null) Mark(zones, d.BX0 - 4f, d.BZ0 - 4f, d.BX0 + d.BW * 0.5f + 4f, d.BZ0 + d.BH * 0.5f + 4f, floor);
        return zones.Values.OrderBy(t => t.Zone).ToArray();
    }
}
