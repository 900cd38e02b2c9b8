/*
 * Holds the cofferdam look's shared state and the data types it passes around, with helpers that
 * compare kept results against fresh ones and put a cofferdam's state into words. The Differs
 * overloads nest: an enclosure compares its record, then its cells and ring; a raster compares its
 * layers in a fixed order, then its doors. Each returns text naming the first difference, or null
 * when nothing differs. Describe and Command read the enclosure list and the HydrologyClock time
 * to report how far a drain or refill has come. Reset empties most per-world collections and
 * counters, and LookClock decides when the next look is due.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using Dalvavo;
using Dalvavo.Api;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Dalvavo;

internal static partial class Cofferdams
{
	/// <summary>
	/// Every enclosure the server's look has found and this world has.
	/// </summary>
	private static readonly List<Enclosure> records = [];
	private static Enclosure[] live = [];

	private static readonly HashSet<long> bend = [];

	/// <summary>Whether NorgerWater is installed: it draws the sea itself, so no water is lowered here.</summary>
	private static readonly bool crest = Chainloader.PluginInfos.ContainsKey("com.norger.valheim.water");

	/// <summary>
	/// The cofferdam changes yet to be announced.
	/// </summary>
	internal static readonly Queue<CofferdamArgs> Changes = [];

	private static readonly HashSet<int> readBack = [];

	private static readonly Dictionary<Storage, int[]> holders = [];
	private static int holdersVersion = -1;

	/// <summary>
	/// Uses the stable string hash rather than string.GetHashCode, so every peer computes the same
	/// key for the setting.
	/// </summary>
	internal static readonly int GateSetting = StringExtensionMethods.GetStableHashCode("dalvavo.gate");

	private static readonly Dictionary<int, Shape> shapes = [];

	private static readonly Dictionary<int, bool> compilers = [];

	/// <summary>
	/// Each zone's ground, by zone.
	/// </summary>
	private static readonly Dictionary<long, Ground> grounds = [];

	private static readonly HashSet<long> lookedAt = [];
	private static readonly List<ZDO> found = [];
	private static readonly List<ZDO> sector = [];
	private static int nextId = 1;
	private static float lastLook = -1f;
	private static float slowSaid = -1000f;
	private static float failSaid = -1000f;
	private static readonly List<(float, float, string)> looked = [];
	private static readonly Dictionary<long, string> saidNear = [];
	private static readonly Dictionary<long, string> toldNear = [];
	private static readonly Dictionary<long, int> heardAt = [];
	private static double readyInstant = double.NaN;
	private static readonly Dictionary<long, (int, ZDO)> recordOf = [];
	private static ConcurrentDictionary<long, float[]> ahead = new();
	private static readonly List<(float, float, int, int)> patchesLaid = [];
	private static readonly Dictionary<long, Ground> freshGrounds = [];
	private static LookClock clockOfLooks = new();
	private static readonly List<Vector3> warmAround = [];
	/// <summary>
	/// Evaluates to 4096, 64 squared, cast back from the double that Math.Pow returns.
	/// </summary>
	private static readonly int FloodKept = (int)Math.Pow(64d, 2d);
	private static readonly Dictionary<ZDOID, Placed> placed = [];
	private static readonly List<long> warmWant = [];
	private static readonly Dictionary<long, (int, int)> warmed = [];
	private static readonly Dictionary<long, ZDO> warmRecords = [];
	private static readonly List<ZDO> warmFound = [];
	private static int warmAt = -1;
	private static float warmPlanned = float.NegativeInfinity;
	private static readonly ConcurrentDictionary<long, Decoded> predecoded = new();
	private static readonly Perf.Meter warmMeter = Perf.Run("reading ahead of the server's looks (Cofferdams.Warm: prefabs measured, pieces read, terrain decoded; main thread)", null);
	private static readonly Dictionary<long, float> catchWaits = [];
	private static readonly Dictionary<(float, float, int, int), Inputs> inputs = [];
	private static readonly Dictionary<(float, float, int, int), Found> enclosed = [];
	private static readonly Dictionary<int, Turn> turns = [];

	/// <summary>
	/// Twelve look parts, one label each. partMeters is built from this array in the same order, so
	/// a part's index here is also the index of its meter; a new part needs its name added here.
	/// </summary>
	private static readonly string[] PartNames =
	[
		"the levels and the sea ready (Prepared)",
		"the players' zones and the patches round the pieces",
		"pieces from the zones' objects (a piece is read again only when its ZDO changed)",
		"ground (zones' terrain records read, a zone's world ground worked out)",
		"rasters (Lay)",
		"enclosures (Hold, Enclose and what's said of them)",
		"dams' cuts and checks (DamsServer.Find)",
		"matching the records (Match)",
		"the kept pools' look (KeptPoolsServer.Look)",
		"the dams' update (floods back, checkpoints: DamsServer.Update)",
		"the kept pools' update (KeptPoolsServer.Update)",
		"the log drive's barriers (LogDrive.Catch and Looked)",
	];

	private static Cost cost = new();
	/// <summary>
	/// Built once when the type initialises. Each label gets the prefix "look: ", so the first
	/// meter reads "look: the levels and the sea ready (Prepared)".
	/// </summary>
	private static readonly Perf.Meter[] partMeters = PartNames.Select(name => Perf.Run("look: " + name, null)).ToArray();
	private static readonly Queue<Cost> recent = [];

	/// <summary>
	/// The first box that differs between a kept list and a fresh one, or null.
	/// </summary>
	private static string? Differs(string what, List<Box> a, List<Box> b)
	{
		// A count mismatch is reported first. That lets the loop below index both lists by a's
		// count without running past the end of b.
		if (a.Count != b.Count)
		{
			return FormattableString.Invariant($"{what}: {a.Count} boxes kept against {b.Count} fresh");
		}

		// Boxes are compared position by position, so the same boxes in a different order are
		// reported as a difference at the first index that disagrees.
		for (int b2 = 0; b2 < a.Count; b2++)
		{
			Box kept = a[b2];
			Box fresh = b[b2];
			// Door and Screen are compared exactly with !=. Every other field goes through Same.
			if (!Same(kept.C, fresh.C) || !Same(kept.A1, fresh.A1) || !Same(kept.A2, fresh.A2) || !Same(kept.A3, fresh.A3)
			    || !Same(kept.MinX, fresh.MinX) || !Same(kept.MaxX, fresh.MaxX) || !Same(kept.MinZ, fresh.MinZ) || !Same(kept.MaxZ, fresh.MaxZ)
			    || !Same(kept.MinY, fresh.MinY) || kept.Door != fresh.Door || kept.Screen != fresh.Screen || !Same(kept.Mesh, fresh.Mesh))
			{
				return FormattableString.Invariant($"{what}: box {b2} at ({kept.C.x:0.00}, {kept.C.z:0.00}) differs");
			}
		}

		return null;
	}

	private static string? Differs(List<Doorway>? kept, List<Doorway>? doors)
	{
		// If both are null, ReferenceEquals is true and nothing differs. If only one is null, that
		// alone is the difference.
		if (kept is null || doors is null)
		{
			return !ReferenceEquals(kept, doors) ? "the doors: kept on one side only" : null;
		}

		if (kept.Count != doors.Count)
		{
			return FormattableString.Invariant($"the doors: {kept.Count} kept against {doors.Count} fresh");
		}

		for (int b = 0; b < kept.Count; b++)
		{
			// Compares exactly the fields that Doorway.Copy carries. The cells and heights that
			// walling fills in are compared by the raster overload instead.
			if (kept[b].Id != doors[b].Id || kept[b].Open != doors[b].Open || !Same(kept[b].Opening, doors[b].Opening) || !Same(kept[b].Width, doors[b].Width)
			    || !Same(kept[b].X, doors[b].X) || !Same(kept[b].Z, doors[b].Z))
			{
				return FormattableString.Invariant($"the doors: door {b} at ({kept[b].X:0.00}, {kept[b].Z:0.00}) differs");
			}
		}

		return null;
	}

	/// <summary>
	/// The first layer or door of a raster that differs from another's, or null.
	/// </summary>
	private static string? Differs(string at, Raster a, Raster b)
	{
		// The ?? chain stops at the first non-null result, so layers are checked in this order and
		// only the first difference is reported. "at" is a prefix: with "patch 3: " the message
		// might read "patch 3: ground: 10 boxes kept against 12 fresh".
		string? wrong = Differs(at + "ground", a.Ground, b.Ground) ?? Differs(at + "world ground", a.Made, b.Made) ?? Differs(at + "top", a.Top, b.Top) ?? Differs(at + "needed", a.Need, b.Need)
		                ?? Differs(at + "water as drawn", a.Usual, b.Usual) ?? Differs(at + "river", a.River, b.River) ?? Differs(at + "datum", a.Datum, b.Datum)
		                ?? Differs(at + "lowest foot", a.Low, b.Low) ?? Differs(at + "closed", a.Blocked, b.Blocked) ?? Differs(at + "covered", a.Covered, b.Covered)
		                ?? Differs(at + "open by nature", a.Open, b.Open) ?? Differs(at + "tops with every door shut", a.Shut, b.Shut) ?? Differs(at + "what stands over each top", a.Roof, b.Roof) ?? Differs(at + "the top of what stands over each top", a.RoofTop, b.RoofTop) ?? Differs(at + "what floating things meet", a.Catch, b.Catch) ?? Differs(at + "the screens' gaps", a.Mesh, b.Mesh);
		if (wrong is not null)
		{
			return wrong;
		}

		// Doors are only looked at once every layer matches. They are compared by count first,
		// then pairwise by position.
		if (a.Doors.Count != b.Doors.Count)
		{
			return at + FormattableString.Invariant($"{a.Doors.Count} doors walling cells against {b.Doors.Count}");
		}

		for (int d = 0; d < a.Doors.Count; d++)
		{
			Doorway x = a.Doors[d];
			Doorway y = b.Doors[d];
			// SequenceEqual needs the same cell indices in the same order. The same set listed in
			// another order counts as different.
			if (x.Id != y.Id || !x.Cells.SequenceEqual(y.Cells) || !Same(x.Sill, y.Sill) || !Same(x.Soffit, y.Soffit) || !Same(x.Top, y.Top))
			{
				return at + FormattableString.Invariant($"door {d} at ({x.X:0.00}, {x.Z:0.00}) walls its cells differently");
			}
		}

		return null;
	}

	/// <summary>
	/// What differs between a kept enclosure and a fresh one: its record first, then its cells and its ring.
	/// </summary>
	private static string? Differs(string at, Enclosure kept, Enclosure fresh)
	{
		// The scalar record is checked first, and the Inside and Ring arrays are compared only
		// when it matches. The message carries the midpoint so the enclosure can be found in the
		// world.
		if (!Same(kept.X0, fresh.X0) || !Same(kept.Z0, fresh.Z0) || kept.W != fresh.W || kept.H != fresh.H
		    || !Same(kept.Usual, fresh.Usual) || !Same(kept.High, fresh.High) || !Same(kept.Bed, fresh.Bed) ||
		    !Same(kept.Crest, fresh.Crest) || !Same(kept.Area, fresh.Area) || !Same(kept.Rate, fresh.Rate))
		{
			return at + FormattableString.Invariant($"its record differs (at ({kept.MidX:0.0}, {kept.MidZ:0.0}))");
		}

		return Differs(at + "its cells", kept.Inside, fresh.Inside) ?? Differs(at + "its ring", kept.Ring, fresh.Ring);
	}

	/// <summary>
	/// What the cofferdam at a place says of its state, or null where there is none.
	/// </summary>
	internal static string? Describe(Vector3 at)
	{
		// Any is checked before the At lookup. With no enclosure covering the point, the method
		// returns null.
		Enclosure? here = Any ? At(at.x, at.z) : null;
		if (here is null)
		{
			return null;
		}

		double now = HydrologyClock.Now;
		float outside = Down(at.x, at.z);
		float side = Outside(here, at);
		// Here deficit is the level printed as the water's height and outside is its depth under
		// the outer level. For example, side 30 and outside 2 print as water at 28.00, 2.00 m
		// under the water outside (30.00).
		float deficit = side - outside;
		float ground = GroundAt(at, here);
		StringBuilder sb = new(FormattableString.Invariant($"in cofferdam {here.Id} ({here.Area:0} m², its walls' lowest top {here.Crest:0.00}, {here.Crest - here.High:0.00} m over the highest water the server reckons with outside): "));
		if (here.Sealed)
		{
			sb.Append(FormattableString.Invariant($"closed {Ago(now, here.SealedAt)}") + (here.Found ? " (found closed when the server first looked here, so taken as long drained)" : ""));
			sb.Append(FormattableString.Invariant($"; its water stands at {deficit:0.00}, {outside:0.00} m under the water outside ({side:0.00})"));
			// Never zero, so the divisions below stay finite.
			float speed = Math.Max(here.Rate, 0.0001f);
			// Rate is in metres per second, so multiplying by 60 gives metres a minute. Time to
			// bare is (deficit − ground) / speed seconds, shown in minutes. For example, deficit
			// 28, ground 25 and rate 0.01 give 3 / 0.01 = 300 s, shown as 5.0 min.
			sb.Append(deficit > ground
				? FormattableString.Invariant($", falling {here.Rate * 60f:0.00} m a minute: the ground here ({ground:0.00}) is bare in {(deficit - ground) / speed / 60f:0.0} min")
				: FormattableString.Invariant($": the ground here ({ground:0.00}) is bare"));
			// The bed counts as bare once the water is half a metre under its lowest point. For
			// example, Bed 20 and deficit 21 give bead 1.5; at a rate of 0.01 that is 150 s, shown
			// as 2.5 min.
			float bead = deficit - (here.Bed - 0.5f);
			sb.Append(bead > 0f ? FormattableString.Invariant($", the whole bed (lowest {here.Bed:0.00}) in {bead / speed / 60f:0.0} min") : FormattableString.Invariant($", and the whole bed (lowest {here.Bed:0.00})"));
			sb.Append(". Nothing moves in the water inside");
		}
		else
		{
			// Refill supplies the time still needed to fill, in seconds. Math.Max below shows a
			// negative value as 0.0 min.
			Refill(here, now, out float rise);
			sb.Append(FormattableString.Invariant($"breached {Ago(now, here.BrokenAt)} through a {here.Gap:0.0} m gap at ({here.GapX:0.0}, {here.GapZ:0.0}), its sill at {here.Sill:0.00}; "));
			sb.Append(FormattableString.Invariant($"its water stands at {deficit:0.00}, {outside:0.00} m under the water outside ({side:0.00}), rising {Rising(here, outside) * 100f:0.0} cm a second; "));
			sb.Append(FormattableString.Invariant($"full in {Math.Max(0f, rise) / 60f:0.0} min. A jet runs in through the gap"));
		}

		return sb.ToString();
	}

	/// <summary>
	/// Clamped at zero, so a "then" later than "now" reads "0.0 min ago" rather than a negative
	/// time.
	/// </summary>
	private static string Ago(double now, double then)
	{
		return FormattableString.Invariant($"{Math.Max(0d, now - then) / 60d:0.0} min ago");
	}

	/// <summary>
	/// What the game says for its <c>cofferdam</c> command: how the look stands, every cofferdam within 300 m
	/// and how it stands, and, when hosting, what the look saw nearby.
	/// </summary>
	internal static string? Command(Vector3 at)
	{
		ZNet? net = ZNet.instance;
		// Without a ZNet instance there is no world and nothing to report, so the method stops
		// here.
		if (net == null)
		{
			return "cofferdam: not in a world";
		}

		StringBuilder sb = new();
		// Only the hosting game runs the look. A client can only report what the server has
		// shared.
		bool host = net.IsServer();
		if (crest)
		{
			sb.Append("cofferdams: NorgerWater draws this game's sea, so no water is lowered here (the server's word is kept, but not drawn)\n");
		}

		if (host)
		{
			// Checked in order: disabled, then waiting on something, then never looked, and only
			// then the time since the last look and how long it took.
			sb.Append(!Enabled.Value ? "cofferdams: [Cofferdams] Enabled is off, so this game, hosting the world, closes no rings"
				: waiting is not null ? $"cofferdams: the server's look waits for {waiting}"
				: lastLook < 0f ? "cofferdams: the server hasn't looked yet"
				: FormattableString.Invariant($"cofferdams: the server (this game) last looked {Time.realtimeSinceStartup - lastLook:0} s ago, in {lookMs:0.0} ms"));
		}
		else
		{
			sb.Append(ServerShares
				? $"cofferdams: the server's word: {records.Count} enclosure{(records.Count == 1 ? "" : "s")} in all"
				: "cofferdams: the server sends no word of cofferdams (its Dalvavo is older than this, or the settings haven't come yet): the water here is drawn as before");
		}

		double now = HydrologyClock.Now;
		// Picks enclosures whose midpoint is under 300 m away on the ground plane (x and z only),
		// nearest first.
		List<Enclosure> near = (from e in records where Vector2.Distance(new Vector2(e.MidX, e.MidZ), new Vector2(at.x, at.z)) < 300f orderby Vector2.Distance(new Vector2(e.MidX, e.MidZ), new Vector2(at.x, at.z)) select e).ToList();
		if (near.Count == 0)
		{
			sb.Append("\n  none within 300 m");
		}

		foreach (Enclosure e in near)
		{
			// A full enclosure is reported as "full again" before the sealed check, so it reads
			// the same whether or not it is sealed.
			float deficit = Deficit(e, now, out bool full);
			Vector3 inside = new(e.MidX, e.Bed, e.MidZ);
			float outside = Outside(e, inside);
			sb.Append(FormattableString.Invariant($"\n  {e.Id}: ({e.MidX:0}, {e.MidZ:0}), {Vector2.Distance(new Vector2(e.MidX, e.MidZ), new Vector2(at.x, at.z)):0} m off, {e.Area:0} m², bed {e.Bed:0.00}, walls' lowest top {e.Crest:0.00} ({e.Crest - e.High:+0.00;-0.00} m over the highest water {e.High:0.00}); "));
			if (full)
			{
				sb.Append("full again");
			}
			else if (e.Sealed)
			{
				// Deficit here is the depth under the outside level, so the level inside is
				// outside minus deficit. It counts as dry within 1 mm of half a metre under the
				// bed.
				float bead = outside - deficit;
				sb.Append(FormattableString.Invariant($"closed {Ago(now, e.SealedAt)}{(e.Found ? " (found closed)" : "")}, its water at {bead:0.00}, {deficit:0.00} m under the water outside: ") +
				          (bead <= e.Bed - 0.5f + 0.001f ? "dry" : FormattableString.Invariant($"the bed bare in {(bead - (e.Bed - 0.5f)) / Math.Max(e.Rate, 0.0001f) / 60f:0.0} min")));
			}
			else
			{
				Refill(e, now, out float rise);
				sb.Append(FormattableString.Invariant($"breached {Ago(now, e.BrokenAt)} ({e.Gap:0.0} m gap at ({e.GapX:0}, {e.GapZ:0}), sill {e.Sill:0.00}), its water {deficit:0.00} m under the water outside: full in {Math.Max(0f, rise) / 60f:0.0} min"));
			}
		}

		if (host)
		{
			// Keeps the look's notes within 200 m along each axis of the player. That is a square,
			// not the circle used for enclosures above.
			List<(float X, float Z, string Frame)> nearHere = looked.Where(l => Math.Abs(l.Item1 - at.x) < 200f && Math.Abs(l.Item2 - at.z) < 200f).ToList();
			foreach ((float X, float Z, string Frame) in nearHere)
			{
				sb.Append(FormattableString.Invariant($"\n  looked at ({X:0}, {Z:0}): {Frame}"));
			}

			// "No pieces" is said only when the look ran with nothing to note: it is enabled and
			// not waiting on anything.
			if (nearHere.Count == 0 && waiting is null && Enabled.Value)
			{
				sb.Append("\n  no pieces standing in the water near you");
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// Forgets everything held of the last world.
	/// </summary>
	internal static void Reset()
	{
		records.Clear();
		// Each of these is a new empty array, so a caller still holding the old array keeps the
		// enclosures it had.
		live = [];
		WaterMask.Clear();
		bend.Clear();
		Changes.Clear();

		Moving = false;

		ServerShares = false;

		lookedAt.Clear();
		grounds.Clear();
		ForgetAhead();
		placed.Clear();
		recordOf.Clear();
		inputs.Clear();
		enclosed.Clear();
		turns.Clear();
		readBack.Clear();
		version++;
		// A fresh instance rather than Clear: any reference taken before Reset still points at the
		// old dictionary, and this one starts empty.
		ahead = new();
		patchesLaid.Clear();
		recent.Clear();
		looked.Clear();
		saidNear.Clear();
		toldNear.Clear();
		heardAt.Clear();
		// Enclosure numbering starts again at 1 in the next world.
		nextId = 1;
		// A new LookClock has Next at 0, so its first Due call with a non-negative time returns
		// true right away.
		clockOfLooks = new();
		Settled = false;
		lastLook = -1f;
		waiting = null;
		preparedFor = null;
		readyInstant = double.NaN;
		zonesLooked = null;
	}

	/// <summary>Whether a patch's raster, with its 8 m margin, stays within <see cref="MaxSide"/> cells each way.</summary>
	internal static bool Fits((float MinX, float MaxX, float MinZ, float MaxZ, int) patch)
	{
		// The origin snaps down to the 0.5 m grid after an 8 m margin. For example, MinX 10.3
		// gives floor(2.3 / 0.5) = 4, so x0 = 2.0; with MaxX 20 the width is ceil((28 − 2) / 0.5)
		// = 52 cells, which is then checked against MaxSide.
		float x0 = (float)Math.Floor((patch.MinX - 8f) / 0.5f) * 0.5f;
		float z0 = (float)Math.Floor((patch.MinZ - 8f) / 0.5f) * 0.5f;
		return (int)Math.Ceiling((patch.MaxX + 8f - x0) / 0.5f) <= MaxSide && (int)Math.Ceiling((patch.MaxZ + 8f - z0) / 0.5f) <= MaxSide;
	}

	/// <summary>Whether a ring holds a small test pool with the given rows and width of edge cells, with the pool's
	/// cell count and its edge cells.</summary>
	private static (bool Holds, int Cells, int Edge) ProbeEdges(int rows, int width, Enclosure? ring, StorageCurve curve)
	{
		// A 12 by 5 grid, row-major with i = z·12 + x. E is 0 for pool cells and 255 otherwise.
		Storage pool = new() { X0 = 0f, Z0 = 0f, W = 12, H = 5, E = new byte[60], Curve = curve };
		int cells = 0;
		int edges = 0;
		for (int i = 0; i < pool.E.Length; i++)
		{
			int x = i % 12;
			int z = i / 12;
			// Cell centres are spaced 4 m apart. The span 13 < along < 32 takes columns 3 to 7
			// (centres at 14 to 30 m), so the inner rows 1 to 3 hold 15 cells.
			float along = (x + 0.5f) * 4f;
			bool span = along > 13f && along < 32f;
			bool inner = span && z >= 1 && z <= 3;
			// Row 0 is an edge when rows ≥ 1, and row 4 too when rows ≥ 2. The width counts edge
			// columns from column 3: rows 2 and width 2 give edges at x = 3 and 4 in both rows, 4
			// edges and 19 cells in all.
			bool edge = span && (z == 0 && rows >= 1 || z == 4 && rows >= 2) && x - 3 < width;
			pool.E[i] = inner || edge ? (byte)0 : (byte)255;
			cells += inner || edge ? 1 : 0;
			edges += edge ? 1 : 0;
		}

		Dams.Dam dam = new() { Id = 2, Pool = pool, RunLevel = [33.3f], Floor = 31f };
		// A null ring reports as not holding without calling HoldsPool. The cell counts are
		// returned either way.
		return (ring != null && HoldsPool(ring, dam), cells, edges);
	}

	/// <summary>Whether a ring holds a small test pool with a shallow shore row and bays, with the pool's cell count
	/// and the share of its inner cells in percent.</summary>
	private static (bool Holds, int Cells, int InnerPercent) ProbeShore(bool shore, bool bays, Enclosure? ring, StorageCurve curve)
	{
		Storage pool = new() { X0 = 0f, Z0 = 0f, W = 12, H = 5, E = new byte[60], Curve = curve };
		int cells = 0;
		int inners = 0;
		for (int i = 0; i < pool.E.Length; i++)
		{
			int x = i % 12;
			int z = i / 12;
			float along = (x + 0.5f) * 4f;
			bool span = along > 13f && along < 32f;
			bool inner = span && z >= 1 && z <= 3;
			// The shore row 0 within the span gets level 40 instead of 0. The bays cover row 4 at
			// columns 1 to 10 and are not limited to the span.
			bool shallow = shore && span && z == 0;
			bool bay = bays && z == 4 && x >= 1 && x <= 10;
			pool.E[i] = inner || bay ? (byte)0 : shallow ? (byte)40 : (byte)255;
			cells += inner || bay || shallow ? 1 : 0;
			inners += inner ? 1 : 0;
		}

		Dams.Dam dam = new() { Id = 2, Pool = pool, RunLevel = [33.3f], Floor = 31f };
		// For example, with shore and bays there are 15 inner, 5 shallow and 10 bay cells: 30
		// cells in all, and 100 · 15 / 30 gives 50 percent.
		return (ring != null && HoldsPool(ring, dam), cells, 100 * inners / Math.Max(1, cells));
	}

	/// <summary>The one enclosure a raster makes, or null where it makes none or several.</summary>
	internal static Enclosure? EncloseOne(Raster raster)
	{
		List<(Enclosure, Raster)> all = [];
		Enclose(raster, all);
		// Zero enclosures and two or more are treated alike: the result is null.
		if (all.Count != 1)
		{
			return null;
		}

		return all[0].Item1;
	}

	/// <summary>
	/// One closed ring of cells on a 0.5 m grid, with its water record and its state. BrokenAt
	/// starts at −1, so a new enclosure counts as sealed until a breach time is set.
	/// </summary>
	internal sealed class Enclosure
	{
		public int Id;
		public float X0;
		public float Z0;
		public int W;
		public int H;
		public bool[] Inside = null!;
		public float Usual;
		public float High;
		public float Bed;
		public float Crest;
		public float Area;
		public double SealedAt;
		public float Start;
		public float Rate;
		public bool Found;
		public double BrokenAt = -1d;
		public float From;
		public float Gap;
		public float Sill;
		public float GapX;
		public float GapZ;
		public float InX;
		public float InZ;
		public double FillAt = -1d;
		public float Fill;
		public float Pond;
		public float FillFrom;
		public float FillSpeed;
		public long FillSource;
		public float MaxX;
		public float MaxZ;
		public float MidX;
		public float MidZ;
		public bool[] Ring = null!;
		/// <summary>
		/// Volatile, so a read on another thread sees the latest write without taking a lock.
		/// </summary>
		public volatile float Now;
		public float Drawn = -1f;
		public float FootX;
		public float FootZ;
		public float FootAX;
		public float FootAZ;
		public float FootLength;
		public float FootWidth;

		/// <summary>The enclosure's number, as its records and the players know it.</summary>
		public int Number => Id;

		public bool Sealed => BrokenAt < 0d;

		/// <summary>
		/// A shallow copy: the Inside and Ring arrays are shared with the original, not duplicated.
		/// </summary>
		internal Enclosure Copy() => (Enclosure)MemberwiseClone();
	}

	private sealed class Shape
	{
		public Vector3[] C = null!;
		public Vector3[] A1 = null!;
		public Vector3[] A2 = null!;
		public Vector3[] A3 = null!;
		public bool Door;
	}

	/// <summary>
	/// Copy keeps only the door's identity, state and placement. Cells, Sill, Soffit and Top start
	/// over as an empty list, 0, positive infinity and NaN, ready for the raster to fill in.
	/// </summary>
	internal sealed class Doorway
	{
		public ZDOID Id;
		public bool Open;
		public float Opening;
		public float Width;
		public float X;
		public float Z;
		public float Sill;
		public readonly List<int> Cells = [];
		public float Soffit = float.PositiveInfinity;
		public float Top = float.NaN;

		internal Doorway Copy() => new() { Id = Id, Open = Open, Opening = Opening, Width = Width, X = X, Z = Z };
	}

	private sealed class Ground
	{
		public float[] Made = null!;
		public float[] Now = null!;
		public uint Revision;
		public bool Edited;
		public int Looked = -1;
	}

	/// <summary>
	/// Layers are W·H arrays of 0.5 m cells, row-major from (X0, Z0), and MaxX and MaxZ come from
	/// that size.
	/// </summary>
	internal sealed class Raster
	{
		public float X0;
		public float Z0;
		public int W;
		public int H;
		public float[] Ground = null!;
		public float[] Top = null!;
		public float[] Need = null!;
		public float[] Usual = null!;
		public float[] Made = null!;
		public float[] River = null!;
		public float[] Datum = null!;
		public float[] Low = null!;
		public bool[] Blocked = null!;
		public bool[] Covered = null!;
		public bool[] Open = null!;
		public float[] Shut = null!;
		public float[] Roof = null!;
		public float[] RoofTop = null!;
		public float[] Catch = null!;
		public float[] Mesh = null!;
		public List<Doorway> Doors = null!;
		public bool[] Held = null!;
		public bool Stale;
		public int[] Over = null!;

		public float MaxX => X0 + W * 0.5f;
		public float MaxZ => Z0 + H * 0.5f;

		public int CellAt(float x, float z)
		{
			// Math.Floor rather than a cast, so a point just west or south of the origin maps to
			// −1 and falls outside. For example, X0 10 and x 9.8 give floor(−0.4) = −1, where a
			// cast would give 0.
			int cx = (int)Math.Floor((x - X0) / 0.5f);
			int cz = (int)Math.Floor((z - Z0) / 0.5f);
			if (cx >= 0 && cz >= 0 && cx < W && cz < H)
			{
				return cz * W + cx;
			}

			return -1;
		}
	}

	/// <summary>
	/// Shared between threads. The dictionaries are concurrent, and DatumSource locks this instance
	/// when it creates Maker.
	/// </summary>
	internal sealed class Surfaces
	{
		public RiverLevels.Plan Plan = null!;
		public RiverLevels.State State = null!;
		public int Busy;
		public RiverLevels.Datum? Maker;
		public int FloodsOnlyCount;
		public readonly ConcurrentDictionary<long, float[]> Zones = new();
		public readonly ConcurrentDictionary<long, byte> Asked = new();
		public readonly Queue<long> Flooded = [];
		public readonly ConcurrentDictionary<long, byte> FloodsOnly = new();
	}

	internal sealed class LookClock
	{
		public float Next;
		public bool Heard;
		public float LastEvent = -1000f;

		internal void Soon(float now)
		{
			// Pulls the next look earlier by at most 1.5 s, never before now, and never later.
			// With Next 10: now 9 gives max(9, 8.5) = 9, and now 7 gives 8.5.
			Next = Math.Min(Next, Math.Max(now, Next - 2f + 0.5f));
		}

		internal void Event(float now)
		{
			LastEvent = now;
			Heard = true;
		}

		internal bool Due(float now, out bool settled)
		{
			// Settled means an event was heard and a little under half a second has passed since
			// the last one, so a burst of events triggers one look once it quiets down.
			settled = Heard && now - LastEvent >= 0.4999f;
			if (now < Next && !settled)
			{
				return false;
			}

			if (settled)
			{
				// Clearing Heard here keeps the same burst from making every later call settled.
				Heard = false;
			}

			// Whichever way the look came due, the next regular one is scheduled 2 s on. For
			// example, an event at 5.0 with Next at 8 makes Due true at 5.5, and Next becomes 7.5.
			Next = now + 2f;
			return true;
		}
	}

	internal sealed partial class DatumSource
	{
		private readonly Surfaces into;

		internal DatumSource(Surfaces into)
		{
			this.into = into;
		}

		internal RiverLevels.Plan Plan => into.Plan;

		private RiverLevels.Datum Maker()
		{
			lock (into)
			{
				// ??= runs inside the lock, so concurrent callers all get the same Datum, built
				// once from Plan and State.
				return into.Maker ??= new RiverLevels.Datum(into.Plan, into.State);
			}
		}
	}
}
