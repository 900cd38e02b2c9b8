/*
 * Keeps each held pool or pond as water of its own: the config switch, a cache of what stands at a
 * spot, the drape material and its per-frame shader values, the falls a drawn drape reports, the
 * wave and depth reads that swimming and floating use, and mesh upload. Tick runs Ponds and then
 * Volumes each pass inside a try, and any exception goes to Fail, which sets failed so the own
 * surfaces stay off until Clear. Frame then pushes the clock and wind to the materials, using the
 * shown and spillShown counts that Tick reset and refilled. PieceSeen empties the solids cache
 * that Solid fills, so spots near a changed wall are read again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Dalvavo
{
    // a kept pool, or a dam's pond, held over its river as a body of water of its own: its own surface
    // at its level and a drape down each spot it pours over its wall. Swimming, boats and floating
    // things go by the same level through water volumes of its own.
    // On by default; off where Norger's water is loaded, and then the sheet keeps everything.
    internal static partial class BuiltSurfaces
    {
        /// <summary>
        /// reads the chainloader's plugin table on the first call and keeps the answer in crest, so
        /// later calls don't look again; true turns the own surfaces off in Tick.
        /// </summary>
        private static bool Crest
        {
            get { return crest ?? (crest = Chainloader.PluginInfos.ContainsKey("com.norger.valheim.water")).Value; }
        }

        /// <summary>
        /// Floor, Ground, Touches and TryLevel make the same empty test, so nothing is read while
        /// no pond is held.
        /// </summary>
        internal static bool Any
        {
            get { return ponds.Length != 0; }
        }

        /// <summary>
        /// Tick reads Enabled.Value whenever held is null, so this must have run before the first
        /// Tick.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Pools", "OwnSurface", true, "Client: a kept pool held over the river beside it, and a dam's pond standing over its river, is drawn as a body of water of its own at its level, with the game's own water look, instead of bending the river's sheet up to it: its edge is the ground's own shoreline and the dam's own wall, and where it pours over the wall the water hangs off its edge down to the water below. Swimming, boats and floating things go by the same level and the same small waves, through water volumes of its own, so they work at any height up to [Dams] Ceiling. Each player's own (the server doesn't share it); off under NorgerWater. Off: drawn on the sheet as before (`dalvavo ownwater on | off` to compare in game).");
            BindSpills(config);
        }

        // a static float clock on the game's water volume, or null where this host has none
        private static AccessTools.FieldRef<float> Clock(string name)
        {
            // only a static float field gives a reference, so a field that is missing, not static
            // or of another type gives null instead of throwing.
            FieldInfo field = AccessTools.Field(typeof(WaterVolume), name);
            if (field == null || !field.IsStatic || field.FieldType != typeof(float)) return null;
            return AccessTools.StaticFieldRefAccess<float>(field);
        }

        private static Material Material()
        {
            // Find runs again only while there is no material and either no search has run or the
            // last one reported "no zone water"; any other result stands until Clear resets found.
            if (water == null && (found == null || found.StartsWith("no zone water", StringComparison.Ordinal))) Find();
            return water;
        }

        internal static (int Pools, int Waterways, int Sheets) Counted()
        {
            // pools are ponds with Pool set and waterways are all the rest; Sheets is the shown
            // count from the last Tick.
            return (ponds.Count(p => p.Pool), ponds.Count(p => !p.Pool), shown);
        }

        /// <summary>
        /// NaN with no ponds lets callers tell "no body here" apart from a real height.
        /// </summary>
        internal static float Floor(float x, float z) { return ponds.Length == 0 ? float.NaN : BodyFloor(x, z); }
        internal static float Ground(float x, float z) { return ponds.Length == 0 ? float.NaN : BodyGround(x, z); }

        internal static bool Touches(long zone) { return ponds.Length != 0 && BodyTouches(zone); }

        /// <summary>
        /// zones are 64 m wide and centred on multiples of 64: x = 31.9 gives floor(63.9 / 64) = 0,
        /// x = 32 gives 1, and x = -32.1 gives floor(-0.1 / 64) = -1.
        /// </summary>
        private static int ZoneOf(float v) { return (int)Math.Floor((v + 32f) / 64f); }

        private static uint Bits(float v) { return BodyMesh.Bits(v); }

        internal static bool TryLevel(float x, float z, out float level)
        {
            level = 0f;
            if (ponds.Length == 0) return false;
            bool was = false;
            BodyLevel(x, z, ref level, ref was);
            // BodyLevel sets was only where some body covers the spot, and even then a sealed
            // cofferdam at the spot reports no level.
            return was && !Cofferdams.SealedAt(x, z);
        }

        // the pour a dam passes over its wall at a level h above the one it first runs round at:
        // what its pool lets out less what its reach carries, at the volume that level holds
        internal static float RoundNow(Dams.Dam d, float h)
        {
            StorageCurve curve = d != null ? d.Pool?.Curve : null;
            // the negated test !(h > WayRound) also turns away a NaN, and the arrays must all
            // match in length and not be empty before Lerp indexes them.
            if (curve == null || d.Reach == null || float.IsNaN(h) || float.IsNaN(d.WayRound) || !(h > d.WayRound)
                || curve.Out.Length != d.Reach.Length || curve.V.Length != curve.Out.Length || curve.Out.Length == 0)
                return 0f;
            float volume = curve.VolumeOf(h);
            // outflow and reach carry are both read at the same volume, and the difference is
            // clamped at zero; for example, Out 5 and Reach 3 give 2, while Out 5 and Reach 6 give
            // 0.
            return Math.Max(0f, Dams.Lerp(curve.Out, curve, volume) - Dams.Lerp(d.Reach, curve, volume));
        }

        // the top of whatever stands at a spot, kept once it has been read
        private static float Solid(float x, float z)
        {
            long key = SolidKey(x, z);
            float top;
            if (solids.TryGetValue(key, out top)) return top;
            string met;
            top = SolidNow(x, z, out met);
            // a NaN (zone not loaded, or no ground found) is not kept, so the next call reads
            // again; a found top stays until PieceSeen or Clear empties solids.
            if (!float.IsNaN(top)) solids[key] = top;
            return top;
        }

        private static void Unread(float x, float z)
        {
            // the spot's zone is queued in unread using DamBody's zone numbering.
            unread.Add(DamBody.Key(DamBody.ZoneOf(x), DamBody.ZoneOf(z)));
        }

        private static bool Loaded(long zone)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // a zone key holds x in its high 32 bits and z in its low 32 bits, and both are split
            // back into a Vector2s here.
            return zones != null && zones.IsZoneLoaded(new Vector2s((int)(zone >> 32), (int)zone));
        }

        private static long SolidKey(float x, float z)
        {
            // both coordinates are rounded to centimetres, and z is cast to uint so a negative z
            // can't sign-extend over x; for example, x = 1.234 goes in as 123 << 32, and z = -0.5
            // goes in as -50 read as an unsigned number.
            return (long)Mathf.RoundToInt(x * 100f) << 32 | (uint)Mathf.RoundToInt(z * 100f);
        }

        private static float SolidNow(float x, float z, out string met)
        {
            met = null;
            // the mask is worked out once, and zero means it hasn't been set yet.
            if (solidMask == 0) solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            ZoneSystem zones = ZoneSystem.instance;
            Vector3 from = new Vector3(x, 1000f, z);
            if (zones == null) return float.NaN;
            // an unloaded zone is queued and gives NaN, since its colliders aren't there to hit.
            if (!zones.IsZoneLoaded(from))
            {
                Unread(x, z);
                return float.NaN;
            }
            RaycastHit hit;
            // the ray starts at 1000 m and runs 2000 m down against solid layers only, skipping
            // triggers, so it finds the highest piece or rock at the spot.
            if (Physics.Raycast(from, Vector3.down, out hit, 2000f, solidMask, QueryTriggerInteraction.Ignore))
            {
                // met names the collider and its layer so DrapeOf can show what each probe hit.
                met = hit.collider != null ? hit.collider.name + " (" + LayerMask.LayerToName(hit.collider.gameObject.layer) + ")" : "?";
                return hit.point.y;
            }
            met = "ground";
            float ground;
            // with nothing hit, the zone system's ground height stands in; if that fails too, the
            // spot is queued and gives NaN.
            if (zones.GetGroundHeight(from, out ground)) return ground;
            Unread(x, z);
            return float.NaN;
        }

        internal static DrapeFacts DrapeOf(WaterKey key)
        {
            Pond p;
            // gives null when no pond has the key, or its spill is missing or has no lips.
            if (!pondState.TryGetValue(key, out p) || p.Spill == null || p.Spill.Lips.Count == 0) return null;
            Spill s = p.Spill;
            DrapeFacts facts = new DrapeFacts
            {
                Made = s.Made, Drawn = s.Drawn, Kept = solids.Count, Clears = solidsCleared, Lays = s.Lays, Drapes = s.Drapes
            };
            foreach (BodyMesh.Lip lip in s.Lips)
            {
                DrapeFacts.Column column = new DrapeFacts.Column
                {
                    At = lip.At, Run = lip.Run, Top = lip.Top.y, Floor = lip.Floor, Tail = lip.Tail, Q = lip.Q,
                    Cached = new float[4], Now = new float[4], Met = new string[4]
                };
                // Flat marks a column whose (run, at) pair the drawn drape listed as flat.
                column.Flat = s.Drawn.FlatAt != null && s.Drawn.FlatAt.Contains((lip.Run, lip.At));
                // a column gets four probes stepping down from its face at width (at least 5 cm)
                // plus 5, 15, 25 and 35 cm; width 0.3 probes at 0.35, 0.45, 0.55 and 0.65 m.
                float width = Math.Max(lip.Width, 0.05f);
                for (int i = 0; i < 4; i++)
                {
                    Vector2 at = lip.Face + lip.Down * (width + 0.05f + 0.1f * i);
                    float kept;
                    column.Cached[i] = solids.TryGetValue(SolidKey(at.x, at.y), out kept) ? kept : float.NaN;
                    // the fresh read bypasses the cache and doesn't fill it, so Cached and Now can
                    // be set against each other.
                    column.Now[i] = SolidNow(at.x, at.y, out column.Met[i]);
                }
                facts.Columns.Add(column);
            }
            return facts;
        }

        private static float CrestTop(float x, float z, float h)
        {
            ZoneSystem zones = ZoneSystem.instance;
            Vector3 from = new Vector3(x, h + 30f, z);
            // casting from 30 m above h and 60 m down means only things within 30 m of h either
            // way are seen.
            if (zones == null || !zones.IsZoneLoaded(from)) return float.NaN;
            if (solidMask == 0) solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // every hit's point and its collider's bounds bottom (NaN without a collider) goes to
            // CrestTopOf, and hits past the length of the shared crestHits buffer are dropped.
            int count = Physics.RaycastNonAlloc(from, Vector3.down, crestHits, 60f, solidMask, QueryTriggerInteraction.Ignore);
            return DamBody.CrestTopOf(Enumerable.Range(0, count).Select(i =>
                (crestHits[i].point.y, crestHits[i].collider != null ? crestHits[i].collider.bounds.min.y : float.NaN)), h);
        }

        private static Material SpillMaterial()
        {
            // one drape material is made on first use and shared by every spill, and SpillFrame
            // leaves it alone until it exists.
            if (sheetMaterial == null)
            {
                sheetMaterial = new Material(Shaders.Sheet) { name = "Dalvavo drapes", renderQueue = 2910 };
                sheetMaterial.SetTexture("_DetailTex", SheetMesh.DetailTexture(false));
            }
            return sheetMaterial;
        }

        private static void SpillFrame()
        {
            // skips the work when no drape was shown on the last Tick or the material hasn't been
            // made.
            if (spillShown == 0 || sheetMaterial == null) return;
            using (Perf.SpillSheets.Time())
            {
                // sheet time wraps every 200 s, which keeps the float small over a long session.
                sheetMaterial.SetFloat(SlopedSheets.SheetTimeId, (float)(Time.timeAsDouble % 200d));
                sheetMaterial.SetFloat(SlopedSheets.WaterTimeId, ShaderTime());
                if (EnvMan.instance != null)
                {
                    Vector4 wind1, wind2;
                    float windAlpha;
                    EnvMan.instance.GetWindData(out wind1, out wind2, out windAlpha);
                    sheetMaterial.SetVector(SlopedSheets.Wind1Id, wind1);
                    sheetMaterial.SetVector(SlopedSheets.Wind2Id, wind2);
                    sheetMaterial.SetFloat(SlopedSheets.WindAlphaId, windAlpha);
                    EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
                    float day = env != null ? env.m_ambColorDay.grayscale : 0f;
                    // reflection is the current ambient brightness over the environment's daytime
                    // ambient, clamped to 0..1: day 0.5 and ambient 0.25 give 0.5; below 0.01 the
                    // ratio would blow up, so it is 1.
                    sheetMaterial.SetFloat(ReflectId, day > 0.01f ? Mathf.Clamp01(RenderSettings.ambientLight.grayscale / day) : 1f);
                }
                sheetMaterial.SetFloat(SlopedSheets.UseDepthId, Shaders.DepthAvailable(Utils.GetMainCamera()) ? 1f : 0f);
            }
        }

        private static void DropDrape(Spill s)
        {
            // the references are nulled after destroying so a later lay starts clean, and Renderer
            // is only forgotten here.
            if (s.Root != null) Object.Destroy(s.Root);
            if (s.Mesh != null) Object.Destroy(s.Mesh);
            s.Root = null;
            s.Mesh = null;
            s.Renderer = null;
        }

        private static void DropSpill(Pond p)
        {
            if (p.Spill == null) return;
            DropDrape(p.Spill);
            p.Spill = null;
            // Wall is forgotten along with the spill so the next build finds it again.
            p.Wall = null;
        }

        // a piece placed or taken away by a dam's wall: its face is found again and its spots read anew
        internal static void PieceSeen(Vector3 at)
        {
            if (pondState.Count == 0) return;
            foreach (Pond p in pondState.Values)
            {
                Dams.Dam d = p.D;
                // only ponds whose dam has a wall and whose box, widened by 1 m, holds the piece
                // are touched.
                if (d == null || d.Wall == null || at.x < d.BX0 - 1f || at.x > d.BMaxX + 1f || at.z < d.BZ0 - 1f || at.z > d.BMaxZ + 1f) continue;
                p.FaceFor = null;
                if (p.Spill != null) p.Spill.Pieces = true;
                // the whole solids cache is emptied, not just this dam's spots, and each clear is
                // counted for DrapeOf.
                solids.Clear();
                solidsCleared++;
                Dams.Hurry(d);
                TideLevels.Refresh();
            }
        }

        // the falls near the eye: a drawn drape's runs stand in for the dam's own falls over its box
        internal static void Falls(Vector3 eye, float reach, List<Dams.Fall> into)
        {
            if (pondState.Count == 0) return;
            foreach (Pond p in pondState.Values)
            {
                Spill s = p.Spill;
                Dams.Dam d = p.D;
                // only a pond with a spill of at least two lips and a dam box inside the square
                // reaching reach from the eye is used.
                if (s == null || d == null || s.Lips.Count < 2) continue;
                if (d.BMaxX < eye.x - reach || d.BX0 > eye.x + reach || d.BMaxZ < eye.z - reach || d.BZ0 > eye.z + reach) continue;
                // the dam's own falls within 2 m of its box are removed before the drape's runs
                // are added in their place.
                into.RemoveAll(f => f.X >= d.BX0 - 2f && f.X <= d.BMaxX + 2f && f.Z >= d.BZ0 - 2f && f.Z <= d.BMaxZ + 2f);
                // rise shifts the stored lip heights by how far the level has moved since the
                // drape was made.
                float rise = p.Level - s.Made;
                foreach (IGrouping<int, BodyMesh.Lip> run in s.Lips.GroupBy(l => l.Run))
                {
                    List<BodyMesh.Lip> lips = run.ToList();
                    if (lips.Count < 2) continue;
                    BodyMesh.Lip first = lips[0];
                    BodyMesh.Lip last = lips[lips.Count - 1];
                    BodyMesh.Lip mid = lips[lips.Count / 2];
                    float length = Vector3.Distance(first.Top, last.Top);
                    // q is the lips' mean flow per metre times the run's length; a mean of 0.2
                    // over 5 m gives 1.0.
                    float q = lips.Average(l => l.Q) * length;
                    float tail = float.IsNaN(mid.Tail) ? d.Tail : mid.Tail;
                    float high = mid.Top.y + rise;
                    float low = mid.Floor + rise;
                    // a fall is added only for a run of some length with more than 0.01 of flow
                    // and a top more than 5 cm over its tail.
                    if (!(length <= 0f) && q > 0.01f && high > tail + 0.05f)
                    {
                        // the fall sits midway between the run's end tops, pushed downstream by
                        // the middle lip's On.
                        Vector3 at = 0.5f * (first.Top + last.Top) + new Vector3(mid.Down.x, 0f, mid.Down.y) * mid.On;
                        into.Add(new Dams.Fall
                        {
                            X = at.x, Z = at.z, AX = mid.Along.x, AZ = mid.Along.y, Length = length,
                            Low = Math.Max(low, tail), High = high,
                            Speed = mid.Speed > 0f ? mid.Speed : mid.Q / Math.Max(high - low, 0.005f),
                            Q = q, Tail = tail, DownX = mid.Down.x, DownZ = mid.Down.y
                        });
                    }
                }
            }
        }

        private static string SpillLine(Pond p)
        {
            SheetMesh.Face face = p.Face;
            // with no face found, the line ends here.
            if (face == null) return "\n    its wall's face: none found (it ends on the record's raster where its water stops)";
            StringBuilder line = new StringBuilder();
            int hits = face.Stretches.Sum(s => s.Hits);
            int missed = face.Stretches.Sum(s => s.Missed);
            int raster = face.Stretches.Count(s => s.Raster);
            float residual = face.Stretches.Length != 0 ? face.Stretches.Max(s => s.Residual) : 0f;
            string stretches = string.Join(", ", face.Stretches.Select(s =>
            {
                // every number goes through FormattableString.Invariant, so decimals print the
                // same under any locale.
                string ends = s.Ext0 + s.Ext1 > 0f ? FormattableString.Invariant($", its pieces on {s.Ext0:0.0} and {s.Ext1:0.0} m past its ends") : "";
                return FormattableString.Invariant($"{s.Length:0.0} m, {s.Width:0.00} m thick{ends}");
            }));
            string plural = face.Stretches.Length == 1 ? "" : "es";
            line.Append(FormattableString.Invariant($"\n    its wall's face: {face.Stretches.Length} straight stretch{plural} ({stretches}), "));
            string onRaster = raster > 0 ? FormattableString.Invariant($", {raster} stretch on the raster's line") : "";
            line.Append(FormattableString.Invariant($"{hits} of {face.Cells} crest cells found a piece's face ({missed} on the wall found none{onRaster}), the faces within {residual * 100f:0.0} cm of their lines; the body cut on its middle plane"));

            Spill spill = p.Spill;
            // the pour and drape parts need a spill that has been laid, and Laid NaN means it
            // hasn't.
            if (spill == null || float.IsNaN(spill.Laid)) return line.Append("; nothing laid over it yet").ToString();
            DamBody.Sums sums = spill.Sums;
            int runs = spill.Pours.Count(o => !o.Orifice);
            line.Append(FormattableString.Invariant($"\n    its pours, laid for {spill.Laid:0.00} ({spill.Lays} times, last in {spill.Ms:0.0} ms): "));
            string runPlural = runs == 1 ? "" : "s";
            line.Append(runs == 0
                ? "none (the pond stands under its wall's top)"
                : FormattableString.Invariant($"{runs} run{runPlural} of crest ({sums.Columns} columns, {sums.Length:0.0} m of face), the body over each to the crest's downstream edge"));
            line.Append(FormattableString.Invariant($"; the dam passes {sums.Crest:0.00} m³/s over its crest, {sums.Wall:0.00} of it over its face found"));
            // crest flow away from the face is shown only beyond 0.005 either way, so float noise
            // isn't reported.
            if (Math.Abs(sums.Rest) > 0.005f)
                line.Append(FormattableString.Invariant($" ({sums.Rest:0.00} over crest away from its face: a bank, or past its box; not drawn)"));
            if (sums.Gap > 0f)
            {
                // a shut gap is reported before a gap that is partly off the face.
                string gap = sums.GapShut ? " (built up again here: not poured)" : sums.GapOn < sums.Gap ? " (not on the face found: not drawn)" : "";
                line.Append(FormattableString.Invariant($"; {sums.Gap:0.00} through its gap{gap}"));
            }
            if (sums.Held > 0.005f)
                line.Append(FormattableString.Invariant($"; {sums.Held:0.00} more than the heads the rays found over the wall's top can pass (not drawn)"));
            if (sums.Hole > 0f)
                line.Append(FormattableString.Invariant($"; {sums.Hole:0.00} through its hole"));
            BodyMesh.Drawn drawn = spill.Drawn;
            line.Append(FormattableString.Invariant($"\n    its drape (made {spill.Drapes} times, last in {spill.DrapeMs:0.0} ms): {spill.Lips.Count} columns off the body's edge, {drawn.Columns} joined, {drawn.Alone} on their own, {drawn.Torn} joins torn part way down; ")
                + FormattableString.Invariant($"{drawn.Flow:0.00} m³/s carried, falling up to {drawn.Fall:0.0} m ({drawn.Drowned} drowned, {drawn.Landed} landing on what's below); {drawn.Points} points, {drawn.Triangles} triangles")
                + (SpillSheets != null && SpillSheets.Value ? "" : " ([Dams] SpillSheets is off: not drawn)"));
            return line.ToString();
        }

        internal static string SpillTest()
        {
            return BodyTests.SpillTest(null);
        }

        internal static float Wave(WaterVolume volume, Vector3 at, float waveFactor)
        {
            // the shader's clock is used so floating things ride the same waves that are drawn.
            return Wave(volume, at, waveFactor, ShaderTime());
        }

        // the game's own wave (WaterVolume.CalcWave), read against the kept body's depth
        private static float Wave(WaterVolume volume, Vector3 at, float waveFactor, float time)
        {
            // the far-north fade is passed as one minus its value.
            return volume.CalcWave(at, BodyDepthAt(at), time, waveFactor,
                1f - (float)WorldGenerator.DeepNorthWaveFade(at.x, at.z));
        }

        internal static float BodyDepthAt(Vector3 at)
        {
            // BodyShare gives how much of a kept body covers the spot; the sheet is read only
            // where it is above zero.
            float v = BodyShare(at.x, at.z);
            // the sheet's depth only where a kept body is actually held there
            return DamBody.WaveDepth(v, v > 0f ? SheetDrawn(at.x, at.z, ZoneOf(at.x), ZoneOf(at.z)) : float.NaN);
        }

        private static float SheetDrawn(float x, float z, int zx, int zz)
        {
            Vector3 at = new Vector3(x, 0f, z);
            // the sea sheet is looked up by its zone's origin, which is the zone index times 64.
            WaterVolume sea = TideLevels.SeaSheet(new Vector3(zx * 64, 0, zz * 64));
            if (sea == null) return float.NaN;
            float[] corners = SheetCorners(sea);
            // without corner depths on the sheet's material, or without a mapping, the volume's
            // own Depth is used instead.
            if (corners == null || !mapped) return sea.Depth(at);
            Vector2 uv = Uv(x, z, zx, zz);
            return DamBody.SheetDepth(corners, uv.x, uv.y);
        }

        private static float[] SheetCorners(WaterVolume sea)
        {
            Material m = sea != null && sea.m_waterSurface != null ? sea.m_waterSurface.sharedMaterial : null;
            float[] c = m != null && m.HasProperty(SlopedSheets.DepthId) ? m.GetFloatArray(SlopedSheets.DepthId) : null;
            // fewer than four corners counts as none, since Same and SheetDepth read four.
            return c != null && c.Length >= 4 ? c : null;
        }

        // a waved body's uvs follow the sheet's corners once they move
        private static void Waves(PondZone z)
        {
            if (z.Mesh == null || z.Piece == null || !z.Waved) return;
            WaterVolume sea = TideLevels.SeaSheet(new Vector3(z.Piece.ZX * 64, 0, z.Piece.ZZ * 64));
            float[] c = SheetCorners(sea);
            // uvs are redone only when some corner has moved by more than 0.002, and the Clone
            // keeps a copy of the corners to compare with next time.
            if (c == null || (z.Corners != null && Same(c, z.Corners))) return;
            z.Corners = (float[])c.Clone();
            z.Mesh.uv = DamBody.WaveUvs(z.Piece, SheetDrawn);
        }

        private static bool Same(float[] a, float[] b)
        {
            for (int i = 0; i < 4; i++)
                if (Math.Abs(a[i] - b[i]) > 0.002f) return false;
            return true;
        }

        private static float DayTime()
        {
            // the hook is tried first, then the server's wrapped day time, and 0 when neither is
            // there.
            if (SlopedSheets.dayTime != null) return SlopedSheets.dayTime();
            return ZNet.instance != null ? (float)ZNet.instance.GetWrappedDayTimeSeconds() : 0f;
        }

        // the water volumes' own clock where the game has one, the world's day time otherwise
        private static float ShaderTime()
        {
            return SlopedSheets.waterTime != null ? SlopedSheets.waterTime() : DayTime();
        }

        internal static void Tick()
        {
            // nothing runs in batch mode (no rendering) or while there is nothing to track.
            if (Application.isBatchMode || (pondState.Count == 0 && !Dams.Any && !KeptPools.Any && zoneBoxes.Count == 0)) return;
            using (Perf.OwnWater.Time())
            {
                try
                {
                    // own needs no earlier failure, the in-game override held or else the config,
                    // and no other water plugin.
                    bool own = !failed && (held ?? Enabled.Value) && !Crest;
                    bool overworld = RenderGroupSystem.IsGroupActive(RenderGroup.Overworld);
                    // the counts are reset before Ponds so Frame sees only this pass's surfaces.
                    shown = 0;
                    spillShown = 0;
                    Ponds(own, overworld);
                    Volumes();
                }
                catch (Exception x)
                {
                    Fail(x);
                }
            }
        }

        internal static void Frame()
        {
            // drapes are updated even when no own surface is shown.
            SpillFrame();
            if (shown == 0 || water == null) return;
            using (Perf.OwnWater.Time())
                water.SetFloat(SlopedSheets.WaterTimeId, ShaderTime());
        }

        internal static bool NeedsBend(long zone)
        {
            // the Count test skips hashing while nothing waits to be bent.
            return bend.Count > 0 && bend.Contains(zone);
        }

        internal static void BentAll()
        {
            bend.Clear();
        }

        private static Mesh Upload(BodyMesh.Piece piece, string name)
        {
            int n = piece.Points.Length;
            Mesh mesh = new Mesh { name = name };
            // more than 65535 points needs 32-bit indices, since 16-bit ones can't reach them.
            if (n > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            Vector3[] normals = new Vector3[n];
            Vector4[] tangents = new Vector4[n];
            Vector2[] uvs = DamBody.WaveUvs(piece, SheetDrawn);
            float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue,
                  z0 = float.MaxValue, z1 = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                Vector3 p = piece.Points[i];
                // every point gets the same normal and tangent, so the surface shades as one flat
                // plane.
                normals[i] = normal;
                tangents[i] = tangent;
                x0 = Math.Min(x0, p.x); x1 = Math.Max(x1, p.x);
                y0 = Math.Min(y0, p.y); y1 = Math.Max(y1, p.y);
                z0 = Math.Min(z0, p.z); z1 = Math.Max(z1, p.z);
            }
            mesh.vertices = piece.Points;
            mesh.normals = normals;
            mesh.tangents = tangents;
            mesh.uv = uvs;
            if (colour.HasValue) mesh.colors32 = Enumerable.Repeat(colour.Value, n).ToArray();
            mesh.triangles = piece.Triangles;
            // the bounds are 4 m taller than the points, centred on them, giving 2 m of room above
            // and below.
            mesh.bounds = new Bounds(new Vector3(0.5f * (x0 + x1), 0.5f * (y0 + y1), 0.5f * (z0 + z1)),
                new Vector3(x1 - x0, y1 - y0 + 4f, z1 - z0));
            // a waved body keeps its CPU copy so its uvs can be swapped later
            mesh.UploadMeshData(!DamBody.Waved(piece));
            // UploadMeshData(true) drops the CPU copy, and only a body that isn't waved does so.
            return mesh;
        }

        // flipbook UVs in metres, shared by the build and the wave swap
        private static Vector2 Uv(float x, float z, int zx, int zz)
        {
            // unmapped uvs count zones: x = 96 gives 1.5.
            if (!mapped) return new Vector2(x / 64, z / 64);
            // mapped uvs take the spot relative to the zone's origin plus the sheet's offset,
            // divide by the sheet's size, then apply the sheet's own linear map.
            float ax = (x - (zx * 64 + sheetDX)) / sheetSX, az = (z - (zz * 64 + sheetDZ)) / sheetSZ;
            return new Vector2(uA * ax + uB * az + uC, vA * ax + vB * az + vC);
        }

        private static void Fail(Exception x)
        {
            // failed keeps Tick's own false until Clear; each pond is let go and the volumes are
            // dropped, and the tide refresh hands them back to the sheet.
            failed = true;
            foreach (Pond p in pondState.Values) p.Why = "an error took the own surfaces away (Dalvavo-stream.txt)";
            LetPonds();
            DropVolumes();
            shown = 0;
            TideLevels.Refresh();
            Status.Write("own water: off until the world is left, after an error (" + x.GetBaseException().Message + "); kept pools and dams' ponds are drawn on the sheet");
        }

        internal static void Clear()
        {
            // Clear returns every piece of state to a fresh world's, including failed and held,
            // destroys the water material, puts normal and tangent back to up and (1, 0, 0, -1),
            // and counts dressing up.
            ClearPonds();
            DropVolumes();
            solids.Clear();
            bend.Clear();
            shown = 0;
            spillShown = 0;
            if (water != null) Object.Destroy(water);
            water = null;
            found = null;
            dress = "";
            mapped = false;
            colour = null;
            normal = Vector3.up;
            tangent = new Vector4(1f, 0f, 0f, -1f);
            held = null;
            tint = failed = false;
            dressing++;
        }
    }
}
