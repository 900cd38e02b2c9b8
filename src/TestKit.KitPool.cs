using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Dalvavo
{
  internal static partial class TestKit
  {
    // ------------------------------------------------------------------ the command

    private static string GateOn(List<Part> dam, Part looked = null)
    {
      var wall = dam.Where(p => p.Kind == Wall).ToList();
      // The first wall piece's shape stands for every wall piece of the dam.
      var wallShape = wall.Count > 0 ? ShapeOf(wall[0].Zdo.GetPrefab()) : null;
      var fillerShape = SmallestShape(FillerNames);
      if (wallShape == null || fillerShape == null)
        return "kit gate: that dam has no wall pieces left, or no small stone piece is in this game";

      // The widest door that fits a wall piece's place.
      var openings = DoorNames.Select(n => ShapeOf(n, false)).Where(s => s.Fits(wallShape)).OrderByDescending(s => s.Width);
      var doorShape = openings.FirstOrDefault();
      if (doorShape == null)
        return FormattableString.Invariant($"kit gate: none of {string.Join(", ", DoorNames)} fits a {wallShape.Pitch:0.0} m piece's place");

      // Where to put it: the wall piece you're looking at; else, of the pieces standing half a metre or
      // more over the ground, the one nearest the dam's middle, the lowest course first.
      var looking = looked != null && looked.Kind == Wall;
      // The filter is on the piece's top (middle plus half a rise) against the ground under its
      // middle. Pieces are ordered by how many pitches they stand from the middle, then by course,
      // then by exact distance, so ties between the two sides go to the nearer one.
      var target = looking ? looked : wall.Where(p => p.Middle.y + 0.5f * wallShape.Rise - Ground(new Vector2(p.Middle.x, p.Middle.z)) >= 0.5f).OrderBy(p => Mathf.RoundToInt(Math.Abs(p.Along) / wallShape.Pitch)).ThenBy(p => p.Course).ThenBy(p => Math.Abs(p.Along)).FirstOrDefault();
      if (target == null)
        return string.Format("kit gate: no piece of kit dam {0} stands half a metre or more over the ground", dam[0].Id);

      // The piece's course: its floor and top, and the lowest ground under the door's width.
      var across = Across(target.Zdo, wallShape);
      var turned = Facing(across, wallShape.AlongZ);
      var filling = Facing(across, doorShape.AlongZ);
      var floor = target.Middle.y - 0.5f * wallShape.Rise;
      var step = floor + wallShape.Rise;

      var at = new Vector2(target.Middle.x, target.Middle.z);
      // This is the door's foot: its top meets the wall's top, but never below the course's floor.
      // With floor 10 and a 2 m rise, a 1.5 m door stands from 10.5 and a 2.5 m door from 10.
      var top = Math.Max(floor, step - doorShape.Height);  // no higher than the wall it replaces; no lower than its course's floor
      var foot = float.MaxValue;
      // Five ground samples are taken evenly across the door's width, from -0.5 to +0.5 of it, and
      // the lowest is kept.
      for (var t = 0; t <= 4; t++) foot = Math.Min(foot, Ground(at + across * ((t / 4f - 0.5f) * doorShape.Width)));
      Remove(target.Zdo, false);
      // The door keeps the removed piece's slot (course * 1000 + index) and its along, so Parts
      // decodes the same course and place for it.
      Make(doorShape, new Vector3(at.x, top + 0.5f * doorShape.Height, at.y) - filling * doorShape.Middle, filling, target.Id, 2, target.Course * 1000 + target.Index, target.Along);
      var total = 0;

      // Under the door: rows of filler pieces down to the ground (or the course's floor), when the gap
      // is more than one ring's step.
      var rounded = Math.Max(floor, foot);
      // Filling goes no lower than the course's floor, even where the ground dips further.
      if (top - rounded > RingStep)
      {
        var h = top;
        // Each row hangs from h. The last row may reach past the ground, by less than one filler
        // height.
        while (h > rounded + 0.05f)
        {
          // This loop has no end test. The last piece of each row is clamped flush with the door's
          // far edge, and the break below stops it. For a 1.2 m door and 0.5 m fillers the middles
          // are -0.35, 0.15 and 0.35, so the last two overlap.
          for (var x = -0.5f * doorShape.Width + 0.5f * fillerShape.Width; ; x += fillerShape.Width)
          {
            var along = Math.Min(x, 0.5f * doorShape.Width - 0.5f * fillerShape.Width);
            var position = new Vector2(at.x, at.y) + across * along;
            Make(fillerShape, new Vector3(position.x, h - 0.5f * fillerShape.Height, position.y) - turned * fillerShape.Middle, turned, target.Id, 3, 0, target.Along + along);
            total++;
            if (along >= 0.5f * doorShape.Width - 0.5f * fillerShape.Width - 0.001f) break;
          }
          h -= fillerShape.Height;
        }
      }

      // Beside the door: where the removed piece's place is wider than the door, its course is closed
      // with filler pieces on each side.
      if (0.5f * (wallShape.Pitch - doorShape.Width) > Embed)
      {
        foreach (var side in new[] { -1f, 1f })
        {
          var h = step;
          while (h > floor + 0.05f)
          {
            // Pieces go outward from the door's edge while a piece's inner edge is more than 0.05
            // m inside the wall piece's half-width.
            for (var x = 0.5f * doorShape.Width + 0.5f * fillerShape.Width; x - 0.5f * fillerShape.Width < 0.5f * wallShape.Width - 0.05f; x += fillerShape.Width)
            {
              var position = new Vector2(at.x, at.y) + across * (side * x);
              Make(fillerShape, new Vector3(position.x, h - 0.5f * fillerShape.Height, position.y) - turned * fillerShape.Middle, turned, target.Id, 3, 0, target.Along + side * x);
              total++;
            }
            h -= fillerShape.Height;
          }
        }
      }

      // Courses are shown counting from 1.
      return FormattableString.Invariant($"kit gate: kit dam {dam[0].Id}'s piece at ({at.x:0}, {at.y:0}), course {target.Course + 1}, swapped for a {doorShape.Name} ({doorShape.Width:0.0} x {doorShape.Height:0.0} m, its foot at {top:0.00})") + (total > 0 ? FormattableString.Invariant($" and {total} {fillerShape.Name} closing the rest of its place") : "") + "; the server takes it as a gate in a look or two: open it (E), or look at it and `dalvavo gate 0.5`; `dalvavo dam` lists its gates";
    }

    /// <summary>
    /// Which way a kit piece runs, flat: its rotation's along axis (forward or right, by its shape);
    /// east where there's nothing to read.
    /// </summary>
    private static Vector2 Across(ZDO zdo, Shape shape)
    {
      var along = zdo.GetRotation() * (shape.AlongZ ? Vector3.forward : Vector3.right);
      var across = new Vector2(along.x, along.z);
      return across.sqrMagnitude > 1e-6f ? across.normalized : Vector2.right;
    }

    // ------------------------------------------------------------------ reading

    /// <summary>
    /// Every kit piece within `radius` of a point, flat: its kit id, kind, course and place in it; its
    /// middle is its shape's middle where its shape is known.
    /// </summary>
    private static List<Part> Parts(Vector3 at, float radius)
    {
      var found = new List<Part>();
      foreach (var zdo in Zdos(at, radius))
      {
        var id = zdo.GetInt(KitKey, 0);
        if (id <= 0) continue;
        var middle = zdo.GetPosition();
        var distance = Flat(new Vector2(middle.x - at.x, middle.z - at.z));
        if (distance > radius) continue;
        var slot = zdo.GetInt(SlotKey, 0);
        // This decodes the slot written by Make: course = slot / 1000 and index = slot % 1000. An
        // index of 1000 or more would spill into the course.
        var part = new Part { Zdo = zdo, Id = id, Kind = zdo.GetInt(KindKey, 0), Course = slot / 1000, Index = slot % 1000, Along = zdo.GetFloat(AlongKey, 0f), Middle = middle, Distance = distance };
        // Kind 4 keeps its raw position as its middle.
        if (part.Kind != 4)
        {
          var shape = ShapeOf(zdo.GetPrefab());
          if (shape != null) part.Middle = middle + zdo.GetRotation() * shape.Middle;
        }
        found.Add(part);
      }
      return found;
    }

    /// <summary>
    /// The kit dam near `at`: the one of the hovered kit piece, else the one of the nearest wall piece
    /// within reach; null when there is none. `looked` is the hovered piece when it's a dam's.
    /// </summary>
    private static List<Part> DamNear(Vector3 at, ZDO hovered, out Part looked)
    {
      // Wall, door (2) and filler (3) pieces make up a dam. Other kinds are ignored here.
      var found = Parts(at, 120f).Where(p => p.Kind == Wall || p.Kind == 2 || p.Kind == 3).ToList();
      looked = hovered != null ? found.FirstOrDefault(p => p.Zdo == hovered) : null;
      // A hovered dam piece wins even past Near. Otherwise the nearest wall piece within Near
      // decides the dam.
      var within1 = looked ?? found.Where(p => p.Kind == Wall && p.Distance <= Near).OrderBy(p => p.Distance).FirstOrDefault();
      var first = within1;
      if (first == null) return null;
      var id = first.Id;
      return found.Where(p => p.Id == id).ToList();
    }

    private static ZDO Hovered()
    {
      var hovering = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
      var view = hovering != null ? hovering.GetComponentInParent<ZNetView>() : null;
      return view != null && view.IsValid() ? view.GetZDO() : null;
    }

    /// <summary>A fresh kit id for a dam at `at`: one over the highest within 400 m.</summary>
    private static int NextId(Vector3 at)
    {
      var id = 0;
      // Only kit ids within 400 m are looked at, so an id is new only against those.
      foreach (var zdo in Zdos(at, 400f)) id = Math.Max(id, zdo.GetInt(KitKey, 0));
      return id + 1;
    }

    /// <summary>Every ZDO in the zones within `radius` of a point (zones are 64 m).</summary>
    private static IEnumerable<ZDO> Zdos(Vector3 at, float radius)
    {
      var found = new List<ZDO>();
      var mid = ZoneSystem.GetZone(at);
      // Zones are scanned as a square of (2 * reach + 1)² zones. A 120 m radius gives reach 2,
      // which is 5 x 5 zones. Objects past the radius come back too, so callers filter by
      // distance.
      var reach = Mathf.CeilToInt(radius / 64f);
      for (var zx = mid.x - reach; zx <= mid.x + reach; zx++)
        for (var zz = mid.y - reach; zz <= mid.y + reach; zz++)
        {
          // The list is reused for every zone. Its items are yielded before the next zone clears
          // it.
          found.Clear();
          ZDOMan.instance.FindSectorObjects(new Vector2s(zx, zz), new SimulationDistance(0, 0, false), found, null);
          foreach (var zdo in found) yield return zdo;
        }
    }

    /// <summary>Every buildable piece near a point. When `all` is false, only those the kit didn't make.</summary>
    private static IEnumerable<ZDO> Pieces(Vector3 at, float radius, bool all = false)
    {
      foreach (var zdo in Zdos(at, radius))
      {
        if (!all && zdo.GetInt(KitKey, 0) > 0) continue;  // a kit piece
        if (IsPiece(zdo.GetPrefab())) yield return zdo;
      }
    }

    private static bool IsPiece(int prefab)
    {
      bool known;
      if (!pieces.TryGetValue(prefab, out known))
      {
        var found = ZNetScene.instance.GetPrefab(prefab);
        // The result is cached per prefab, including false for prefabs the scene doesn't know.
        // Terrain ops that carry a Piece don't count as pieces.
        pieces[prefab] = known = found != null && found.GetComponent<Piece>() != null && found.GetComponent<TerrainOp>() == null;
      }
      return known;
    }

    // ------------------------------------------------------------------ writing

    /// <summary>Makes a kit ZDO, tagged in the same write as the prefab; a piece takes the placing player's creator id, so they can take it back.</summary>
    private static ZDO Make(Shape shape, Vector3 position, Quaternion rotation, int id, int kind, int slot, float along)
    {
      var zdo = ZDOMan.instance.CreateNewZDO(position, shape.Hash);
      zdo.Persistent = shape.View.m_persistent;
      zdo.Type = shape.View.m_type;
      zdo.Distant = shape.View.m_distant;
      zdo.SetPrefab(shape.Hash);
      zdo.SetRotation(rotation);
      // The creator id is set only for pieces, and only when a local player exists.
      if (shape.IsPiece && Player.m_localPlayer != null) zdo.Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
      zdo.Set(KitKey, id, false);
      zdo.Set(KindKey, kind, false);
      zdo.Set(SlotKey, slot, false);
      zdo.Set(AlongKey, along);
      return zdo;
    }

    /// <summary>
    /// Takes it away: when it's loaded here, through its own WearNTear.Remove (dropping its resources
    /// with `drop`) or by destroying its instance; else by taking ownership of its ZDO and destroying that.
    /// </summary>
    private static void Remove(ZDO zdo, bool drop = false)
    {
      var instance = ZNetScene.instance.FindInstance(zdo);
      if (instance != null && instance.IsValid())
      {
        var wnt = instance.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove(!drop);
        else { instance.ClaimOwnership(); ZNetScene.instance.Destroy(instance.gameObject); }
        return;
      }
      // Ownership is taken first so that destroying the ZDO goes through.
      if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
      ZDOMan.instance.DestroyZDO(zdo);
    }

    // ------------------------------------------------------------------ pools

    private static string Pool(Vector3 at)
    {
      string why;
      var plan = PlanPool(at, null, out why, true);
      if (plan == null) return "kit pool: " + why;
      var id = NextId(at);
      Start(string.Format("kit pool {0}", id), Recipe(plan, id, false), false);
      return FormattableString.Invariant($"kit pool {id}: beside {plan.From}: a 8 x 8 m basin dug at ({plan.Middle.x:0}, {plan.Middle.y:0}), {plan.Near - plan.Edge:0} m of bank between it and the water, ")
        + FormattableString.Invariant($"its floor 1 m under the water ({plan.Level:0.00}); then a channel to the water as deep as the floor (both with {plan.Op.name}, radius {plan.Op.m_settings.m_levelRadius:0.0}), the server's word, the channel's ground put back vertex by vertex ({plan.Fill.Count} strokes of {plan.Point.name}; none on the basin's own ground, the bank left at least 0.3 m over the highest water); each step said here and in the status file")
        + (KeptPools.Enabled.Value ? "" : "; [Pools] Enabled is off on the server: no kept pool will come of it");
    }

    /// <summary>
    /// Where a basin goes beside a dam's pond (the given dam, else the nearest within 120 m) or the
    /// nearest river: on the side of the water you stand on first, then the other, at the first place
    /// past the bank that suits and whose ground is loaded.
    /// </summary>
    private static PoolPlan PlanPool(Vector3 at, Dams.Dam dam, out string why, bool byDam = true)
    {
      why = null;
      var op = LevelOp(out why);
      if (op == null) return null;
      dam = dam ?? (byDam ? Dams.Live.Where(d => d.Wall != null && Flat(new Vector2(d.X - at.x, d.Z - at.z)) <= 120f).OrderBy(d => Flat(new Vector2(d.X - at.x, d.Z - at.z))).FirstOrDefault() : null);

      Vector2 water, down;
      string from;
      if (dam != null)
      {
        down = new Vector2(dam.DownX, dam.DownZ).normalized;
        // The water point is CheckMost upstream of the dam, inside its pond.
        water = new Vector2(dam.X, dam.Z) - down * CheckMost;
        from = string.Format("dam {0}'s pond", dam.Id);
      }
      else
      {
        var lines = CurrentField.Lines.For(WorldGenerator.instance);
        if (lines == null)
        {
          why = "the rivers' points aren't worked out yet";
          return null;
        }
        float t;
        var segment = lines.Segment(at.x, at.z, 60f, out t);
        if (segment < 0)
        {
          why = "no dam within 120 m and no river within 60 m";
          return null;
        }
        var next = lines.Next(segment);
        var start = new Vector2(lines.X(segment), lines.Z(segment));
        var end = new Vector2(lines.X(next), lines.Z(next));
        // A zero-length segment falls back to north for its direction.
        down = (end - start).sqrMagnitude > 0.0001f ? (end - start).normalized : Vector2.up;
        water = Vector2.Lerp(start, end, t);
        from = string.Format("river {0}", lines.River(segment));
      }

      var level = WaterNow(water);
      if (float.IsNaN(level))
      {
        why = "the water's level there isn't worked out yet";
        return null;
      }
      var heightmap = Heightmap.FindHeightmap(new Vector3(water.x, 0f, water.y));
      if (heightmap != null && Math.Abs(heightmap.m_scale - 1f) > 0.001f)
      {
        why = FormattableString.Invariant($"this game's heightmaps are {heightmap.m_scale:0.###} m apart; the pool's strokes are laid for 1 m");
        return null;
      }

      // This direction is the perpendicular to the flow. The side the player stands on is tried
      // first.
      var side = new Vector2(-down.y, down.x);
      var high = HighWater(water);
      var bank = float.IsNaN(high) ? level : Math.Max(level, high);
      var toward = Vector2.Dot(new Vector2(at.x, at.z) - water, side) >= 0f ? 1f : -1f;
      // The stroke spacing is the op's radius rounded up, at least 1 m. A radius of 2 gives 2.
      var step = Mathf.Max(1f, Mathf.Ceil(op.m_settings.m_levelRadius));
      var reason = "no bank";
      foreach (var sign in new[] { toward, -toward })
      {
        var plan = new PoolPlan { From = from, Pond = dam != null, Water = water, Down = down, Out = side * sign, Level = level, Bank = bank, Op = op, Point = pointOp, Step = step };
        plan.Edge = float.NaN;
        // This walks out from the water in 0.5 m steps until the ground stands at least Embed over
        // the highest water.
        for (var x = 0f; x <= 60f; x += 0.5f)
        {
          if (Ground(water + plan.Out * x) >= bank + Embed)
          {
            plan.Edge = x;
            break;
          }
        }
        if (float.IsNaN(plan.Edge))
        {
          reason = "no bank standing over the water within 60 m";
          continue;
        }
        // The basin's near side is tried from 4 to 28 m past the bank's edge, in 4 m steps, so
        // seven places in all.
        for (plan.Near = plan.Edge + 4f; plan.Near <= plan.Edge + 28f; plan.Near += 4f)
        {
          reason = Suits(plan);
          if (reason != null) continue;
          Strokes(plan);
          if (plan.Basin.Concat(plan.Channel).Concat(plan.Fill).Any(p => Heightmap.FindHeightmap(new Vector3(p.x, 0f, p.y)) == null))
            reason = "its ground isn't loaded here (come closer)";
          else
            return plan;
        }
      }
      why = "no place for a basin beside " + from + " (" + reason + ")";
      return null;
    }

    /// <summary>Why a basin can't go where the plan puts it (a ward, ground too low or too high, a piece in the way); null when it can.</summary>
    private static string Suits(PoolPlan plan)
    {
      // The first argument runs along the flow, the second out from the water.
      Vector2 Point(float along, float off) => plan.Water + plan.Down * along + plan.Out * off;

      var half = 4f;
      // Probed ground must lie 0.2 m over the highest water and at most 6.5 m over the water.
      var lowest = plan.Bank + 0.2f;
      var highest = plan.Level + 6.5f;
      if (Player.m_localPlayer != null)
      {
        foreach (var corner in new[] { Point(0f, plan.Edge), Point(0f, plan.Near + 4f) })
        {
          if (!PrivateArea.CheckAccess(new Vector3(corner.x, plan.Level, corner.y), 8f, false, false))
            return FormattableString.Invariant($"a ward covers ({corner.x:0}, {corner.y:0})");
        }
      }

      // The channel's banks, the basin's far side and its two sides.
      var probes = new List<Vector2>();
      for (var y = plan.Edge + 0.5f; y <= plan.Near; y++)
        foreach (var x in new[] { -half - 1f, -half + 1f, half - 1f, half + 1f })
          probes.Add(Point(x, y));
      for (var x = -half - 1.5f; x <= half + 1.5f; x++)
        probes.Add(Point(x, plan.Near + 8f + 1.5f));
      for (var y = plan.Near; y <= plan.Near + 8f; y++)
      {
        probes.Add(Point(-half - 1.5f, y));
        probes.Add(Point(half + 1.5f, y));
      }
      foreach (var probe in probes)
      {
        var ground = Ground(probe);
        if (ground < lowest)
          return FormattableString.Invariant($"the ground at ({probe.x:0}, {probe.y:0}) stands under {lowest:0.00}");
        if (ground > highest)
          return FormattableString.Invariant($"the bank at ({probe.x:0}, {probe.y:0}) stands too high ({ground:0.0})");
      }

      var middle = Point(0f, 0.5f * (plan.Edge + plan.Near + 8f));
      var radius = 0.5f * (plan.Near + 8f - plan.Edge) + 8f;
      foreach (var zdo in Pieces(new Vector3(middle.x, 0f, middle.y), radius, false))
      {
        var position = zdo.GetPosition();
        // In local terms, x runs along the flow and y out from the water.
        var local = new Vector2(Vector2.Dot(new Vector2(position.x, position.z) - plan.Water, plan.Down), Vector2.Dot(new Vector2(position.x, position.z) - plan.Water, plan.Out));
        // The keep-out box reaches 2 m past the basin's sides and far end, and 4 m toward the
        // water from the bank's edge.
        if (Math.Abs(local.x) <= half + 2f && local.y >= plan.Edge - 4f && local.y <= plan.Near + 8f + 2f)
          return FormattableString.Invariant($"a piece the kit didn't build stands at ({position.x:0}, {position.z:0})");
      }
      return null;
    }

    /// <summary>The plan's strokes: the basin's, the channel's, and the channel's vertices outside the basin's to put back.</summary>
    private static void Strokes(PoolPlan plan)
    {
      var half = 4f;
      var reach = Mathf.CeilToInt(plan.Op.m_settings.m_levelRadius);
      plan.Basin.Clear();
      plan.Channel.Clear();
      plan.Fill.Clear();
      foreach (var x in Cover(-half, half, plan.Step))
        foreach (var y in Cover(plan.Near, plan.Near + 8f, plan.Step))
          plan.Basin.Add(Whole(plan.Water + plan.Down * x + plan.Out * y));
      // The channel runs from 2 m on the water's side of the bank's edge to 1 m into the basin.
      foreach (var y in Cover(plan.Edge - 2f, plan.Near + 1f, plan.Step))
        plan.Channel.Add(Whole(plan.Water + plan.Out * y));
      // Vertices already touched by basin strokes are skipped, and each channel vertex is added
      // once.
      var done = new HashSet<(int, int)>(plan.Basin.SelectMany(p => Block(p, reach)));
      foreach (var stroke in plan.Channel)
        foreach (var (x, z) in Block(stroke, reach))
          if (done.Add((x, z))) plan.Fill.Add(new Vector2(x, z));
    }

    /// <summary>The vertices a square stroke of `reach` at `middle` touches.</summary>
    private static IEnumerable<(int, int)> Block(Vector2 middle, int reach)
    {
      // The stroke's middle is rounded to the nearest whole vertex. Reach 2 touches 5 x 5 = 25
      // vertices.
      var cx = Mathf.FloorToInt(middle.x + 0.5f);
      var cz = Mathf.FloorToInt(middle.y + 0.5f);
      for (var z = cz - reach; z <= cz + reach; z++)
        for (var x = cx - reach; x <= cx + reach; x++)
          yield return (x, z);
    }

    private static Vector2 Whole(Vector2 p)
    {
      return new Vector2(Mathf.Floor(p.x + 0.5f), Mathf.Floor(p.y + 0.5f));
    }

    /// <summary>Middles of strokes of half-width `half` that cover from `from` to `to`, evenly spread.</summary>
    private static IEnumerable<float> Cover(float from, float to, float half)
    {
      var span = to - from;
      var n = Math.Max(1, Mathf.CeilToInt(span / (2f * half)));
      for (var k = 0; k < n; k++)
        yield return n == 1 ? 0.5f * (from + to) : from + half + k * (span - 2f * half) / (n - 1);
    }

    private static string State(KeptPools.Pool p)
    {
      // The default phase reads as a pool held at its level.
      if (p.State == default(KeptPools.Phase))
        return FormattableString.Invariant($"held at {p.Level:0.00}, {p.Area:0} m²");
      if (p.State == KeptPools.Phase.Joined)
        return FormattableString.Invariant($"joined to the water outside{(p.Dammed ? " (a dam's pond)" : "")}, {p.Area:0} m²");
      return FormattableString.Invariant($"moving toward the water outside, {p.Area:0} m²");
    }

    /// <summary>The kept pool whose cells hold a point or one within a metre of it.</summary>
    private static KeptPools.Pool PoolAt(Vector2 p)
    {
      // The point and its eight neighbours 1 m away in x and z are tested, and the first live pool
      // holding any of them is returned.
      foreach (var pool in KeptPools.Live)
        for (var dx = -1f; dx <= 1f; dx++)
          for (var dz = -1f; dz <= 1f; dz++)
            if (Holds(pool.Cells, p.x + dx, p.y + dz)) return pool;
      return null;
    }

    private static bool Holds(Cofferdams.Enclosure e, float x, float z)
    {
      if (e == null || e.Inside == null) return false;
      // Cells are 0.5 m squares stored row by row. Points outside the grid don't count.
      var i = (int)Math.Floor((x - e.X0) / 0.5f);
      var j = (int)Math.Floor((z - e.Z0) / 0.5f);
      return i >= 0 && j >= 0 && i < e.W && j < e.H && e.Inside[j * e.W + i];
    }

    /// <summary>Lays a stroke at each point, one a step, at the height `level` gives from the point and its ground before; with `noted`, each is recorded.</summary>
    private static IEnumerable<float> Dig(TerrainOp op, List<Vector2> strokes, Func<Vector2, float, float> level, int id, bool noted)
    {
      // All heights are read before the first stroke, so each point's "before" is the untouched
      // ground even where strokes overlap.
      var heights = strokes.Select(p => Ground(p)).ToList();
      for (var k = 0; k < strokes.Count; k++)
      {
        var at = strokes[k];
        if (noted) digs.Add(new Dug { X = at.x, Z = at.y, Before = heights[k], Op = op, Id = id });
        // Taking off the op's level offset leaves the ground at the height `level` gives.
        Stroke(op, new Vector3(at.x, level(at, heights[k]) - op.m_settings.m_levelOffset, at.y));
        // Yields once per stroke, so the caller can spread the strokes over steps.
        yield return 0f;
      }
    }

    /// <summary>The kit's level-ground terrain op (and its single-vertex one), made once and registered with the object database.</summary>
    private static TerrainOp LevelOp(out string why)
    {
      why = null;
      var db = ObjectDB.instance;
      if (db == null)
      {
        why = "no level-ground terrain op: the game's object database isn't loaded";
        return null;
      }
      if (levelOp == null) levelOp = NewOp(LevelName, 2f);
      if (pointOp == null) pointOp = NewOp(PointName, 0f);
      // Registration runs on every call, not only when the ops are made, so a database loaded
      // after they were made still learns them.
      Register(db);
      return levelOp;
    }

    private static TerrainOp NewOp(string name, float radius)
    {
      var holder = new GameObject(name);
      // The holder stays inactive so the template's TerrainOp never acts; Stroke activates a copy
      // at each point.
      holder.SetActive(false);
      UnityEngine.Object.DontDestroyOnLoad(holder);
      var op = holder.AddComponent<TerrainOp>();
      op.m_settings = new TerrainOp.Settings { m_level = true, m_levelRadius = radius, m_square = true, m_levelOffset = 0f, m_paintCleared = false };
      return op;
    }

    private static void Register(ObjectDB db)
    {
      if (db == null || db.m_terrainOpsByHash == null) return;
      foreach (var op in new[] { levelOp, pointOp })
      {
        // Ops are keyed by the holder's prefab hash, so each can be found by hash.
        if (op != null) db.m_terrainOpsByHash[db.GetPrefabHash(op.gameObject)] = op;
      }
    }

    private static void Stroke(TerrainOp op, Vector3 at)
    {
      UnityEngine.Object.Instantiate(op.gameObject, at, Quaternion.identity).SetActive(true);
    }
  }
}
