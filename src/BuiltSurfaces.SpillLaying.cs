/*
 * Lays and draws the water spilling over a dam's downstream wall, and writes diagnostic text about
 * pond bodies. FaceOf fits the wall's face first; Relay needs that face to lay the pours, inflows
 * and wall line, and it creates the pond's Spill. Once the spill is marked stale, KeepSpill has
 * MakeDrape build a drape mesh, then moves it with the level and shows or hides it. Tail and Water
 * read loaded zones and return NaN elsewhere. Tail also records unread points in the shared unread
 * list, which Relay and MakeDrape clear before laying and copy into Spill.Unread afterwards.
 * PondCheck, Here and PondTest only report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using static ZoneSystem.ZoneLocation;

namespace Dalvavo;

static partial class BuiltSurfaces {

  /// <summary>
  /// Reports on the first pond whose Own returns cells at this point, or returns null when no pond
  /// claims it.
  /// </summary>
  static string PondCheck(Vector3 at) {
    foreach (var p in ponds) {
      var cells = p.Own(at.x, at.z);
      if (cells == null) continue;
      var field = cells.Field;
      // Position in grid units of 0.5 m with a 4-cell margin, so a point 10 m past X0 gives
      // 10/0.5+4 = 24.
      var at1 = (at.x - field.X0) / 0.5f + 4f;
      // Row-major index into a 137-by-137 grid, each axis clamped to 0..136; a point 3 m past Z0
      // at the column above gives (6+4)*137+24 = 1394.
      var at2 = Mathf.Clamp(Mathf.RoundToInt((at.z - field.Z0) / 0.5f + 4f), 0, 136) * 137 + Mathf.Clamp(
        Mathf.RoundToInt(at1), 0, 136);
      // Indexed by the sample's Bound byte; Math.Min sends any byte past the table to its last
      // entry.
      var why = new[] {
        "nothing", "the shore (the ground over its level)", "its wall's middle plane",
        "its crest's downstream edge (it pours on from there)", "its reach (not its water)",
        "its region's edge (the sheet's river past it)", "another mod's water", "ground not read" };
      // When the field draws here, its offset is added to the pond's level for the reported
      // height.
      bool on = field.At(at.x, at.z, out var offset);
      return "\n  " + (p.Pool ? "kept pool" : "dam") + " " + p.Id + "'s body here: " + (on
        ? "drawn at " + (p.Level + offset).ToString("0.00", CultureInfo.InvariantCulture)
        : "not drawn") + "; the nearest sample bounded by " + why[Math.Min(field.Bound[at2],
          (byte)(why.Length - 1))] + " (" + field.D[at2].ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + ")"
        + (mapSaid != null ? "; " + mapSaid : "");
    }
    return null;
  }

  // Said for the ponds' medallions: whether a kept pool's drawn body is where the water felt really is.
  // Blank only while nothing there is its level yet.
  internal static string PondHere(Vector3 at) {
    // Picks the first pond state whose dam has a pool covering this point at its level; a NaN
    // level is skipped, so such ponds give null.
    var p = pondState.Values.FirstOrDefault(o => o.D != null && o.D.Pool != null
      && !float.IsNaN(o.D.Level) && o.D.Pool.Covers(at.x, at.z, o.D.Level));
    return p == null ? null : Here(at, p);
  }

  // Whether a kept pool's body is still where the water felt really is, said for the pond's medallion to read.
  internal static string Here(Vector3 at, KeptPools.Pool pool) {
    // A pool with no pond state yet gets a fixed message instead of a comparison.
    if (!pondState.TryGetValue(pool.Key, out var p))
      return "Drawn on the sheet: not judged yet";
    return Here(at, p);
  }

  /// <summary>
  /// Checks run in order: a stated reason wins, then a body not yet owned, then the live
  /// comparison.
  /// </summary>
  static string Here(Vector3 at, Pond p) {
    if (p.Why != null) return "Drawn on the sheet: " + p.Why;
    if (p.Owned == null)
      return "Drawn on the sheet until its body is put on the card (" + (p.Waiting ?? "being worked out") + ")";
    var sea = TideLevels.SeaSheet(at);
    // The comparison needs both the body's level here and the sea sheet for the wave.
    if (!TryLevel(at.x, at.z, out var drawn) || sea == null)
      return "Drawn as a body, but not where you stand (the sheet's)";
    // The wave at the shader's time is added so the drawn height is measured the same way as the
    // felt surface.
    var level = drawn + Wave(sea, at, 1f, ShaderTime());
    var felt = sea.GetWaterSurface(at, 1f);
    // Within 5 mm counts as the same; otherwise the gap is in centimetres, e.g. drawn 10.02 and
    // felt 10.00 gives "+2.0 cm apart".
    return "Drawn as a body at " + level.ToString("0.00", CultureInfo.InvariantCulture) + " (its wave in), felt at "
      + felt.ToString("0.00", CultureInfo.InvariantCulture)
      + ": " + (Math.Abs(level - felt) < 0.005f ? "the same"
        : ((level - felt) * 100f).ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + " cm apart");
  }

  // The membership's two referees against what the memory has now: the made body agrees with itself when worked out again from
  // the same reading, and with everything the account measured when applied there. Said per pond, for the one that has one.
  static void PondTest(List<string> lines) {
    bool ok;
    string made;
    // The two fixed self-tests are reported before any real pond.
    ok = PondSelfTest(out made);
    lines.Add("  " + (ok ? "ok  " : "BAD ") + " the test pond: " + made);
    ok = SelfTest(out made);
    lines.Add("  " + (ok ? "ok  " : "BAD ") + " the test pool: " + made);
    // Only ponds whose body is owned have zones to work out again.
    foreach (var p in pondState.Values) {
      if (p.Owned == null) continue;
      var chunks = p.Owned.Zones.Keys.OrderBy(z => z).ToArray();
      var ground = new Dictionary<long, float[]>();
      foreach (var kv in grounds)
        ground[kv.Key] = kv.Value.H;
      // Wet sits 0.1 above the built level, and All asks for every zone rather than a subset.
      var ask = new Ask {
        Built = p.Built, Wet = p.Built + 0.1f, Ground = ground,
        Foreign = p.Foreign.Where(kv => kv.Value.Item1 != null)
          .ToDictionary(kv => kv.Key, kv => kv.Value.Item1),
        Line = p.WallUsed, Uppers = p.UppersUsed,
        Zones = chunks, World = world,
        All = true,
      };
      // Each account either way the pond takes - a kept pool's on its surface, a dam's on its wall.
      if (p.D != null) {
        // A dam's account is taken on its wall raster; the wall's size is zero when it has no
        // wall.
        var dam = p.D;
        ask.Pool = dam.Pool;
        ask.BX0 = dam.BX0;
        ask.BZ0 = dam.BZ0;
        ask.BW = dam.Wall != null ? dam.BW : 0;
        ask.BH = dam.Wall != null ? dam.BH : 0;
        ask.Wall = dam.Wall;
        ask.Below = dam.Below;
        ask.Natural = p.Natural;
      }
      else {
        // A kept pool's account is taken on its cells, brim and nodes instead.
        ask.Cells = p.P.Cells;
        ask.Brim = p.P.Brim;
        ask.PoolNodes = p.PoolNodes;
        ask.NX0 = p.P.NX0;
        ask.NZ0 = p.P.NZ0;
        ask.NW = p.P.NW;
        ask.NH = p.P.NH;
      }
      var built = Work(ask);
      // done again, so the two time rows are of the same memory on two readings rather than two different wastefulnesses
      var again = Work(ask);
      // Every zone of the first run must match the second on both hashes; this is the "same bits
      // twice" figure.
      var same = built.Zones.All(z => again.Zones[z.Key].Hash == z.Value.Hash
        && again.Zones[z.Key].CellsHash == z.Value.CellsHash);
      // Compares the fresh result with the zones the pond holds now; false if any zone is missing
      // there.
      var swapped = built.Zones.All(z => p.Zones.TryGetValue(z.Key, out var now)
        && now.Cells.Hash == z.Value.CellsHash && now.Hash == z.Value.Hash);
      var d = Inspect(built.Zones.Values.Select(z => (z.Field, z.Piece)).ToList());
      // Math.Max keeps the per-chunk time finite when there are no chunks.
      lines.Add("  " + (same && d.Whole ? "ok  " : "BAD ") + " " + p.Name + ", " + chunks.Length
        + " chunks worked out for " + p.Built.ToString("0.00", CultureInfo.InvariantCulture) + ": " + d.Points + " points, "
        + d.Triangles + " triangles; "
        + built.Ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms ("
        + again.Ms.ToString("0.0", CultureInfo.InvariantCulture) + " again; "
        + (built.Ms / Math.Max(1, chunks.Length)).ToString("0.00", CultureInfo.InvariantCulture)
        + " a chunk); " + Words(d) + "; the same bits twice: " + same
        + "; as swapped in: " + swapped);
    }
  }

  static void BindSpills(ConfigFile config) {
    // Read through SpillSheets.Value each time KeepSpill runs.
    SpillSheets = config.Bind("Dams", "SpillSheets", true, "Client: where a dam's pond (drawn as a body, [Pools] OwnSurface) pours over its wall or through a breach, draw the water going over hanging off the pond's edge down the wall to the water below, as moving water. Off: the pond's surface runs over the crest to its brink and only the curtain of foam drops falls from there. Only how the water looks here: each player's own.");
  }

  // The dam's downstream face, fitted again when the wall or the level moved, or a few times more while parts of it were not found.
  static void FaceOf(Pond p) {
    var dam = p.D;
    float level = dam.Level;
    // No face in batch mode, with any dam part missing, or with no level; Relay then clears the
    // wall line.
    if (Application.isBatchMode || dam.Wall == null || dam.Below == null || dam.CrestCell == null || dam.Pool == null
      || float.IsNaN(level)) {
      p.Face = null;
      return;
    }
    float now = Time.realtimeSinceStartup;
    // The fit counts as current when the wall compares equal and the level moved less than
    // FaceMoved.
    bool same = p.Face != null && SameWall(p.FaceFor, dam) && Math.Abs(level - p.FaceLevel) < FaceMoved;
    // A current face is refitted only while some stretch is unfound, fewer than 5 tries were made,
    // and at least 3 s passed since the last try.
    if (same && (!Unfound(p.Face) || p.FaceTries >= 5 || !(now - p.FaceAt >= 3f))) return;
    // A changed wall or level restarts the five-try budget.
    if (!same) p.FaceTries = 0;
    var face = FitFace(dam, level, PieceRay);
    p.FaceTries++;
    p.FaceAt = now;
    p.FaceFor = dam;
    p.FaceLevel = level;
    // The old face object is kept when the new fit matches, so Relay's reference checks on the
    // face and its stretches don't force a relay.
    if (p.Face == null || !SameFace(p.Face, face)) p.Face = face;
  }

  static bool SameWall(Dams.Dam a, Dams.Dam b) {
    // A null first dam is never the same; the same instance always is.
    if (a == null || ReferenceEquals(a, b)) return a != null;
    return a.BX0 == b.BX0 && a.BZ0 == b.BZ0 && a.BW == b.BW && a.BH == b.BH
      && amy(a.Wall, b.Wall) && amy(a.Below, b.Below) && amy(a.CrestCell, b.CrestCell) && amy(a.CrestPass, b.CrestPass)
      && a.BrokenAt == b.BrokenAt && a.Gap == b.Gap && a.Sill == b.Sill && a.HoleWidth == b.HoleWidth;
  }

  /// <summary>
  /// A face is unfound while any stretch missed rays or fell back to the raster.
  /// </summary>
  static bool Unfound(SheetMesh.Face f) => f.Stretches.Any(s => s.Missed > 0 || s.Raster);

  static bool SameFace(SheetMesh.Face a, SheetMesh.Face b) {
    if (a.Stretches.Length != b.Stretches.Length) return false;
    for (int i = 0; i < a.Stretches.Length; i++) {
      var x = a.Stretches[i];
      var y = b.Stretches[i];
      // Points and directions must agree within 1e-4 in length (squared 1e-8), sizes within 1e-4,
      // and hit and miss counts exactly.
      if ((x.A - y.A).sqrMagnitude > 1e-08f || (x.Along - y.Along).sqrMagnitude > 1e-08f
        || Math.Abs(x.Length - y.Length) > 0.0001f || Math.Abs(x.Width - y.Width) > 0.0001f
        || x.Missed != y.Missed || x.Hits != y.Hits
        || Math.Abs(x.Ext0 - y.Ext0) > 0.0001f || Math.Abs(x.Ext1 - y.Ext1) > 0.0001f
        || Math.Abs(x.Stone0 - y.Stone0) > 0.0001f || Math.Abs(x.Stone1 - y.Stone1) > 0.0001f
        || !SameEdges(x.CellEdge, y.CellEdge))
        return false;
    }
    return true;
  }

  static bool SameEdges(float[] a, float[] b) {
    // Two null arrays are equal, one null is not; NaN must sit at the same index, other values
    // within 0.01.
    if (a == null || b == null) return a == b;
    if (a.Length != b.Length) return false;
    for (int i = 0; i < a.Length; i++)
      if (float.IsNaN(a[i]) != float.IsNaN(b[i]) || Math.Abs(a[i] - b[i]) > 0.01f) return false;
    return true;
  }

  static SheetMesh.Face FitFace(Dams.Dam d, float h, SheetMesh.Ray ray) {
    return DamBody.Fit(BodyDam(d, h), h, ray, Terrain);
  }

  // The ground's height, NaN where it cannot be read.
  static float Terrain(float x, float z) {
    // NaN also when the zone system is not up yet.
    if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out var height))
      return float.NaN;
    return height;
  }

  static DamBody.Dam BodyDam(Dams.Dam d, float h) {
    var pool = d.Pool;
    // Record is left null when the dam has no pool.
    var body = new DamBody.Dam {
      Raster = new SheetMesh.Raster {
        X0 = d.BX0, Z0 = d.BZ0, W = d.BW, H = d.BH, Wall = d.Wall, Below = d.Below,
        Crest = d.CrestCell, Pass = d.CrestPass },
      Record = pool == null ? null : new BodyMesh.Record {
        X0 = pool.X0, Z0 = pool.Z0, W = pool.W, H = pool.H, E = pool.E, H0 = pool.Curve.H0, Dh = pool.Curve.Dh,
        BX0 = d.BX0, BZ0 = d.BZ0, BW = d.BW, BH = d.BH, Wall = d.Wall, Below = d.Below },
      Outlets = d.Outlets?.Select(x => new DamBody.Outlet { Q = x.Q, Sill = x.Sill, Soffit = x.Soffit }).ToArray(),
      Whole = d.Whole, Gap = d.Gap, Sill = d.Sill, GapX = d.GapX, GapZ = d.GapZ, CrestLow = d.CrestLow,
      HoleWidth = d.HoleWidth, HoleSill = d.HoleSill, HoleSoffit = d.HoleSoffit, HoleX = d.HoleX, HoleZ = d.HoleZ,
    };
    // A jet speed is set only for a breached dam with an open hole and a known level.
    if (!d.Whole && d.HoleWidth > 0f && !float.IsNaN(h))
      body.HoleSpeed = DamBody.JetSpeed(h, d.Tail, d.HoleSill, d.HoleSoffit);
    return body;
  }

  // A ray against the built pieces and the static ground, triggers left out.
  static bool PieceRay(Vector3 from, Vector3 way, float reach, out Vector3 point, out Vector3 normal) {
    // The mask is looked up once; zero marks it as not yet read.
    if (rayMask == 0) rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
    if (Physics.Raycast(from, way, out var hit, reach, rayMask, QueryTriggerInteraction.Ignore)) {
      point = hit.point;
      normal = hit.normal;
      return true;
    }
    // On a miss both outputs are zero.
    point = normal = Vector3.zero;
    return false;
  }

  static List<SheetMesh.Pour> Pours(Dams.Dam d, SheetMesh.Face face, float h, Func<Vector2, float> top,
    Func<Vector2, Vector2, float, float> tail, out DamBody.Sums result, List<float> measured = null) {
    // Any missing input gives an empty list and default sums rather than an exception.
    if (d.Outlets == null || face == null || d.CrestCell == null || d.CrestPass == null || d.Pool == null || float.IsNaN(h)) {
      result = default;
      return new List<SheetMesh.Pour>();
    }
    return DamBody.Pours(BodyDam(d, h), face, h, top, tail, out result, measured);
  }

  // The pours over the wall and the inflows, laid again only when the dam, its face or the level moved enough to matter,
  // or once a second when the water below them changed.
  static void Relay(Pond p) {
    var dam = p.D;
    float h = dam.Level;
    float now = Time.realtimeSinceStartup;
    // Without a face or level there is nothing to hang the wall line on.
    if (p.Face == null || float.IsNaN(h)) {
      p.Wall = null;
      return;
    }
    var s = p.Spill ??= new Spill();
    // Lays again when the dam or face object changed, pieces moved, the level crossed a crest top,
    // or it moved past the threshold from Moves.
    bool again = !ReferenceEquals(s.D, dam) || !ReferenceEquals(s.Face, p.Face) || s.Pieces || Crossed(s, dam, h)
      || DamBody.MovedSinceLaid(s.Pours.Count > 0, s.Inflows.Count > 0, s.Above, s.Laid, h, Moves(s, dam, h));
    // Otherwise the water below is checked at most once a second.
    if (!again && now - s.TailAt >= 1f) {
      s.TailAt = now;
      again = DamBody.LayAgain(s.Pours.Concat(s.Inflows), Tail, s.Unread, Loaded);
      var wall = p.Wall;
      // Only when the wall line was built from this face's stretches are its recorded below-water
      // heights at free ends compared with fresh tails.
      if (!again && s.Above && wall?.Below0 != null && wall.Stretches == p.Face.Stretches)
        for (int i = 0; i < wall.Stretches.Length && !again; i++) {
          var o = wall.Stretches[i];
          again = wall.Free0[i] && wall.Below0[i] > h && DamBody.TailMoved(true, Tail(o.A, o.Down, o.Width), wall.Below0[i])
            || wall.Free1[i] && wall.Below1[i] > h
              && DamBody.TailMoved(true, Tail(o.A + o.Along * o.Length, o.Down, o.Width), wall.Below1[i]);
        }
      // With no inflows, water below rising over the level or dropping under it forces a relay.
      if (s.Inflows.Count == 0 && Over(p.Face, h) != s.Above) again = true;
    }
    if (!again && p.Wall != null) return;
    long began = Stopwatch.GetTimestamp();
    // After pieces moved, transforms are synced so the raycasts in the lay see their new places.
    if (s.Pieces) Physics.SyncTransforms();
    // The solids cache is emptied once it passes 20000 entries, and each clear is counted.
    if (solids.Count > 20000) {
      solids.Clear();
      solidsCleared++;
    }
    // Earlier pour, inflow and over-level states are kept to decide below whether the wall line
    // must be rebuilt.
    bool poured = s.Pours.Count > 0;
    unread.Clear();
    s.D = dam;
    s.Face = p.Face;
    s.Laid = h;
    s.Pieces = false;
    s.TailAt = now;
    s.Tops.Clear();
    // The crest tops met while pouring are collected into s.Tops for Crossed's next check.
    s.Pours = Pours(dam, p.Face, h, at => CrestTop(at.x, at.y, h), Tail, out s.Sums, s.Tops);
    bool fed = s.Inflows.Count > 0, above = s.Above;
    s.Inflows = DamBody.Inflows(p.Face, h, at => CrestTop(at.x, at.y, h), Tail);
    s.Above = Over(p.Face, h);
    // A dry wall that was dry before and has the same stretches keeps its old line.
    if (p.Wall == null || poured || s.Pours.Count > 0 || fed || s.Inflows.Count > 0 || above || s.Above
      || p.Wall.Stretches != p.Face.Stretches)
      p.Wall = BodyMesh.WallLine.Make(p.Face, h, s.Pours, s.Inflows, DamBody.EndsBelow(p.Face, Tail));
    s.Unread = unread.Count > 0 ? unread.ToArray() : null;
    long ticks = Stopwatch.GetTimestamp() - began;
    s.Ms = ticks * Perf.MsPerTick;
    s.Lays++;
    Perf.SpillLay.Add(ticks, -1L, Math.Max(1, s.Pours.Count));
  }

  // Whether the water below stands over the level anywhere along the face: its ends and middles.
  static bool Over(SheetMesh.Face face, float h) {
    // Samples each stretch at its start, middle and end with a 2 cm margin; NaN tails never count
    // as over.
    foreach (var s in face.Stretches)
      foreach (var f in new[] { 0f, 0.5f * s.Length, s.Length })
        if (Tail(s.A + s.Along * f, s.Down, s.Width) > h + 0.02f) return true;
    return false;
  }

  static bool Crossed(Spill s, Dams.Dam d, float h) {
    // Both heights are lowered 1 cm; with a top at 10.00, laid 10.005 and now 10.02, 9.995 and
    // 10.01 fall on opposite sides, so it crossed.
    float was = s.Laid - 0.01f, now = h - 0.01f;
    if (s.Tops.Count == 0)
      return !float.IsNaN(d.CrestLow) && (was > d.CrestLow) != (now > d.CrestLow);
    foreach (var top in s.Tops)
      if ((was > top) != (now > top)) return true;
    return false;
  }

  static float Moves(Spill s, Dams.Dam d, float h) {
    float low = d.CrestLow;
    foreach (var pour in s.Pours)
      foreach (var column in pour.Columns)
        low = Math.Min(low, column.Top);
    // Ten percent of the head over the lowest column top, kept within 1-5 cm: a 0.3 m head gives
    // 0.03, a negative head 0.01.
    return Mathf.Clamp(0.1f * (h - low), 0.01f, 0.05f);
  }

  static void KeepSpill(Pond p, bool overworld) {
    var s = p.Spill;
    if (s == null || p.Owned == null) return;
    // Drawing needs the setting on, graphics, and the sheet shader.
    bool drawing = SpillSheets != null && SpillSheets.Value && !Application.isBatchMode && Shaders.Sheet != null;
    if (s.Stale) {
      s.Stale = false;
      MakeDrape(p, s, drawing);
    }
    if (s.Root == null) return;
    // The root is shifted by the level change since it was made, so the drape follows the level
    // without rebuilding.
    var at = s.Origin + Vector3.up * (p.Level - s.Made);
    if (s.Root.transform.position != at) s.Root.transform.position = at;
    var zones = ZoneSystem.instance;
    // Shown only while drawing, in the overworld, and with the drape's zone loaded.
    bool shown = drawing && overworld && zones != null && zones.IsZoneLoaded(s.Origin);
    if (s.Root.activeSelf != shown) s.Root.SetActive(shown);
    if (shown) spillShown++;
  }

  static void MakeDrape(Pond p, Spill s, bool drawing) {
    long began = Stopwatch.GetTimestamp();
    DropDrape(s);
    var wall = p.WallUsed;
    float level = p.Level;
    unread.Clear();
    // Lips come from the zone pieces; orifice pours add hole lips numbered after them, and each
    // lip gets the wave depth at its top.
    s.Lips = BodyMesh.Lips(p.Zones.Values.Select(z => z.Piece), wall, level, Solid);
    foreach (var pour in s.Pours.Where(o => o.Orifice))
      s.Lips.AddRange(BodyMesh.HoleLips(pour, s.Lips.Count));
    for (int i = 0; i < s.Lips.Count; i++) {
      var lip = s.Lips[i];
      lip.Wave = BodyDepthAt(lip.Top);
      s.Lips[i] = lip;
    }
    s.Made = level;
    s.Drawn = default;
    s.Round = default;
    float round = RoundNow(p.D, level);
    // With fewer than two lips and no positive rounding there is nothing to build; a NaN round
    // counts as none.
    if (s.Lips.Count < 2 && !(round > 0f)) return;
    s.Origin = s.Lips.Count > 0 ? s.Lips[0].Top : new Vector3(p.D.X, level, p.D.Z);
    SheetMesh.Arrays arrays = s.Lips.Count >= 2 ? BodyMesh.Drape(s.Lips, Solid, s.Origin, out s.Drawn, Water) : null;
    if (round > 0f) {
      // Ground heights are cached per packed x,z key so each point's terrain is read once.
      var ground = new Dictionary<long, float>();
      var pool = p.D.Pool;
      var record = new BodyMesh.Record {
        X0 = pool.X0, Z0 = pool.Z0, W = pool.W, H = pool.H, E = pool.E, H0 = pool.Curve.H0, Dh = pool.Curve.Dh };
      arrays = SheetMesh.Join(new SheetMesh.Arrays[] { arrays, BodyMesh.Rounds(p.Zones.Values.Select(z => z.Piece), level, round,
        new Vector2(p.D.WayRoundPassX, p.D.WayRoundPassZ), new Vector2(p.D.WayRoundX, p.D.WayRoundZ),
        (x, z) => {
          long key = (long)x << 32 | (uint)z;
          if (!ground.TryGetValue(key, out var height)) ground[key] = height = Terrain(x, z);
          return height;
        },
        at => DamBody.Covers(record, at.x, at.y, level), Water, s.Origin, out s.Round) });
    }
    if (unread.Count > 0)
      s.Unread = (s.Unread ?? new long[0]).Union(unread).ToArray();
    // The mesh is built only when drawing; the root starts inactive and KeepSpill turns it on.
    if (arrays != null && drawing) {
      s.Mesh = SheetMesh.ToMesh(arrays, "Dalvavo " + p.Name + "'s drape");
      // Passing true drops the CPU-side copy once uploaded.
      s.Mesh.UploadMeshData(true);
      s.Root = new GameObject(s.Mesh.name) { layer = layer };
      s.Root.transform.position = s.Origin;
      s.Root.AddComponent<MeshFilter>().sharedMesh = s.Mesh;
      s.Renderer = s.Root.AddComponent<MeshRenderer>();
      s.Renderer.sharedMaterial = SpillMaterial();
      s.Renderer.shadowCastingMode = ShadowCastingMode.Off;
      s.Renderer.receiveShadows = false;
      s.Renderer.lightProbeUsage = lightProbes;
      s.Renderer.reflectionProbeUsage = reflections;
      s.Renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
      s.Root.SetActive(false);
    }
    long ticks = Stopwatch.GetTimestamp() - began;
    s.DrapeMs = ticks * Perf.MsPerTick;
    s.Drapes++;
    Perf.SpillLay.Add(ticks, -1L, 1);
  }

  // The water standing at the foot of the face, NaN (and noted as unread) where its zone is not loaded.
  static float Tail(Vector2 face, Vector2 down, float width) {
    var point = DamBody.TailPoint(face, down, width);
    var at = new Vector3(point.x, 0f, point.y);
    var zones = ZoneSystem.instance;
    // NaN without a zone system; an unloaded zone is also noted through Unread so a later check
    // can lay again.
    if (zones == null) return float.NaN;
    if (!zones.IsZoneLoaded(at)) {
      Unread(point.x, point.y);
      return float.NaN;
    }
    return DamBody.TailOver(TideLevels.SurfaceAt(at), zones.GetGroundHeight(at, out var ground) ? ground : float.NaN);
  }

  static float Water(float x, float z) {
    var at = new Vector3(x, 0f, z);
    var zones = ZoneSystem.instance;
    // Unlike Tail, an unloaded zone here is not noted.
    if (zones == null || !zones.IsZoneLoaded(at)) return float.NaN;
    return TideLevels.SurfaceAt(at);
  }
}
