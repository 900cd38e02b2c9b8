/*
 * Four self-checks for the dam server. Each builds a small synthetic raster of half-metre cells
 * with a flat datum of 31.05, runs the server's stamping, fencing, crest or memo routines on it,
 * and returns pass or fail with a sentence in `said` saying what was seen. HandoverTest and
 * RaisedTest run inside Isolated and add sites to the shared `sites` collection as they go, so the
 * order of their Add and Remove calls decides which dams each Restamp, Refence or Check sees. Each
 * result combines several named flags, and the text reports the same conditions so a failure can
 * be read from `said`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
	internal static partial class DamsServer
	{
		/// <summary>
		/// Checks how dam 3, downstream at x 15.5, is stamped against dam 2 at x 0.5 in five
		/// stages: dam 2 whole, broken with its record held or not, bypassed, removed, and a new
		/// wall placed between them. The lambda writes its text to `words` through the closure, so
		/// the text leaves Isolated alongside the bool.
		/// </summary>
		internal static bool HandoverTest(out string said)
		{
			string words = "";
			bool passed = Isolated(() =>
			{
				// 64 by 56 cells of 0.5 m cover x from -8 to 24 and z from -14 to 14. Only Datum
				// is filled here, with one flat level everywhere.
				var g = new Cofferdams.Raster { X0 = -8f, Z0 = -14f, W = 64, H = 56 };
				int w = g.W;
				int h = g.H;
				int n = w * h;
				g.Datum = new float[n];
				for (int i = 0; i < n; i++)
					g.Datum[i] = 31.05f;

				WaterKey key = WaterKey.Of("DM", new long[] { 7L, 369L, WaterKey.Cell(0.5f, 8f), WaterKey.Cell(0f, 8f) });
				// Dam 2's box starts at (-4, -12) and is 18 by 48 cells, so BMaxX is -4 + 9 = 5
				// and BMaxZ is -12 + 24 = 12, as set just below.
				var two = new Dams.Dam { Key = key, WallKey = key, Walls = 1, Id = 2, X = 0.5f, Z = 0f, BX0 = -4f, BZ0 = -12f, BW = 18, BH = 48, BrokenAt = 0d, Gap = 6f, Sill = 27.69f, State = Dams.Verdict.Judged };
				// A 1 by 1 reservoir far to the west with a curve from Flat; Reach is sized to the
				// curve's volume table so each table entry has a slot.
				two.Pool = new Storage { Key = key, Kind = StorageKind.Reservoir, X0 = -120f, Z0 = -16f, W = 1, H = 1, E = new byte[1], Curve = Flat(31.67f, 36f, 3000f, 3000f, float.PositiveInfinity), Q = 26.9f };
				two.Reach = new float[two.Pool.Curve.V.Length];
				two.BMaxX = two.BX0 + two.BW * 0.5f;
				two.BMaxZ = two.BZ0 + two.BH * 0.5f;
				two.Wall = new bool[two.BW * two.BH];
				two.Below = new bool[two.BW * two.BH];
				// Levels is called with (false, false) here, (true, false) once both sites are
				// registered, and (false, true) after dam 2 is removed. Its per-cell values feed
				// Restamp and dam 2's Stamp.
				float[] whole = Levels(g, false, false);
				var twoSite = new Site { Dam = two, Stamp = new float[two.BW * two.BH], Down = false };
				for (int i = 0; i < two.Wall.Length; i++)
				{
					// Cell centres in dam 2's box: for i = 8, x = -4 + 8.5 * 0.5 = 0.25, and for i
					// = 9, x = 0.75, so Wall is those two columns. From i = 10 (x = 1.25) on,
					// in-span cells are Below.
					float x = two.BX0 + (i % two.BW + 0.5f) * 0.5f;
					float z = two.BZ0 + (i / two.BW + 0.5f) * 0.5f;
					two.Wall[i] = x >= 0f && x < 1f && InSpan(z);
					two.Below[i] = !two.Wall[i] && x >= 1f && InSpan(z);
					twoSite.Stamp[i] = whole[g.CellAt(x, z)];
				}

				// Dam 3 has no wall or key of its own. Its Patch is the raster's full extent, so
				// every stamp of it covers dam 2 as well.
				var three = new Dams.Dam { Id = 3, X = 15.5f, Z = 0f, BX0 = 11f, BZ0 = -12f, BW = 18, BH = 48 };
				three.BMaxX = three.BX0 + three.BW * 0.5f;
				three.BMaxZ = three.BZ0 + three.BH * 0.5f;
				var threeSite = new Site { Dam = three, Patch = new float[] { g.X0, g.Z0, g.MaxX, g.MaxZ } };

				// The first stamp runs before either site is in `sites`. Item2 is reported as
				// fenced, Item3 as held and Item4 as a wall count. EndX of the wet cells must land
				// within 0.5 m of x 0, dam 2's wall face.
				var stamped = Restamp(g, whole, threeSite, true);
				float stampedEnd = EndX(Wet(stamped.Item1));
				bool wholeOk = stamped.Item2 && !stamped.Item3 && Math.Abs(stampedEnd - 0f) <= 0.5f && LevelAt(stampedEnd) < 31.689999f;

				// From here on, held and unheld differ only in Restamp's last argument, so any
				// difference in their results comes from that flag.
				sites.Add(twoSite);
				sites.Add(threeSite);
				float[] broken = Levels(g, true, false);
				var held = Restamp(g, broken, threeSite, true);
				var unheld = Restamp(g, broken, threeSite, false);
				float heldEnd = EndX(Wet(held.Item1));
				float unheldEnd = EndX(Wet(unheld.Item1));
				// Unheld water must reach past x -4, the west edge of dam 2's box, which shows it
				// went through the gap rather than stopping at the wall.
				bool brokenOk = held.Item2 && held.Item3 && held.Item4 == 1 && Math.Abs(heldEnd - 0f) <= 0.5f && !unheld.Item2 && unheldEnd < -4f;

				// Verify runs twice with HeldBy naming dam 2: first while dam 2 is Bypassed, where
				// one failure is expected, then while it is Judged, where none is. State and
				// HeldBy are restored afterwards so the later stages do not inherit them.
				two.State = Dams.Verdict.Bypassed;
				var bypassed = Restamp(g, broken, threeSite, true);
				float bypassedEnd = EndX(Wet(bypassed.Item1));
				threeSite.HeldBy = new List<Site> { twoSite };
				int failuresBypassed = Verify(threeSite, three, "damtest", Snapshot(three, 0d), 0d, float.NaN, float.NaN, null, null, false);
				two.State = Dams.Verdict.Judged;
				int failuresHolding = Verify(threeSite, three, "damtest", Snapshot(three, 0d), 0d, float.NaN, float.NaN, null, null, false);
				threeSite.HeldBy = null;
				bool bypassedOk = !bypassed.Item3 && bypassed.Item4 == 0 && bypassedEnd < -4f && failuresBypassed == 1 && failuresHolding == 0;

				// Dam 3 takes the held stamp as its fenced spec. One site with the same patch but
				// unfenced and one whose patch lies at 500 to 560, outside the raster, must both
				// be left alone when dam 2 is refenced.
				threeSite.Fenced = held.Item2;
				threeSite.Spec = new Spec { Fine = held.Item1 };
				var unfenced = new Site { Dam = new Dams.Dam { Id = 4 }, Patch = (float[])threeSite.Patch.Clone(), Fenced = false };
				var farOff = new Site { Dam = new Dams.Dam { Id = 5 }, Patch = new float[] { 500f, 500f, 560f, 556f }, Fenced = true };
				sites.Add(unfenced);
				sites.Add(farOff);
				Refence(twoSite, two, false);
				bool restamped = threeSite.Reshape && threeSite.Neighbour == 2 && !unfenced.Reshape && !farOff.Reshape;

				// With dam 2 removed, the stamp must be unfenced and not held, with water beyond x
				// -40 at a level of at least 32.09.
				sites.Remove(twoSite);
				var gone = Restamp(g, Levels(g, false, true), threeSite, true);
				float goneEnd = EndX(Wet(gone.Item1));
				bool goneOk = restamped && !gone.Item2 && !gone.Item3 && goneEnd < -40f && LevelAt(goneEnd) >= 32.09f;

				// Reshape and Neighbour are cleared so that wallOk reflects only the second
				// Refence.
				threeSite.Reshape = false;
				threeSite.Neighbour = 0;
				var between = new Dams.Dam { Id = 6, BX0 = 4f, BZ0 = -12f, BW = 18, BH = 48 };
				between.BMaxX = between.BX0 + between.BW * 0.5f;
				between.BMaxZ = between.BZ0 + between.BH * 0.5f;
				between.Wall = new bool[between.BW * between.BH];
				// Cell centres are 4 + (k + 0.5) * 0.5. Only k = 8 gives 8.25. Its neighbours,
				// 7.75 and 8.75, are exactly 0.5 away and fail the strict test, so the new wall is
				// one column wide.
				for (int i = 0; i < between.Wall.Length; i++)
					between.Wall[i] = Math.Abs(between.BX0 + (i % between.BW + 0.5f) * 0.5f - 8.25f) < 0.5f && InSpan(between.BZ0 + (i / between.BW + 0.5f) * 0.5f);

				var sides = new Fine { X0 = g.X0, Z0 = g.Z0, W = w, H = h, Side = new sbyte[n] };
				for (int i = 0; i < n; i++)
					sides.Side[i] = (sbyte)(CellX(g, i) < 0f ? 1 : CellX(g, i) >= 1f ? 2 : 0);
				var twoAgain = new Site { Dam = new Dams.Dam { Id = 2 }, Patch = (float[])threeSite.Patch.Clone(), Spec = new Spec { Fine = sides } };
				threeSite.Spec = new Spec { Fine = gone.Item1 };
				sites.Remove(unfenced);
				sites.Remove(farOff);
				sites.Add(twoAgain);
				var betweenSite = new Site { Dam = between };
				sites.Add(betweenSite);
				Refence(betweenSite, between, true);
				bool wallOk = threeSite.Reshape && threeSite.Neighbour == 6 && !twoAgain.Reshape;

				// Built with FormattableString.Invariant so decimals always print with a dot,
				// whatever the machine's culture.
				words = FormattableString.Invariant($"dam 3 at {32.19f:0.00} stamped with dam 2 whole (x49l's record): {(stamped.Item2 ? "fenced" : "NOT fenced")}, its water ends at x {Place(stampedEnd, LevelAt(stampedEnd))} once dam 2 went; ")
					+ FormattableString.Invariant($"stamped again with dam 2 broken (a 6.0 m gap to {27.69f:0.00}), its record standing: {(held.Item3 ? string.Format("held off at dam 2's wall as stamped ({0} wall)", held.Item4) : "NOT HELD")}, ends at x {heldEnd:0.00} (x49l's stamp: {(unheld.Item2 ? "fenced" : "unfenced")}, through the gap to x {unheldEnd:0.00}); ")
					+ FormattableString.Invariant($"dam 2 gone: dam 3 {(restamped ? "stamped again" : "NOT stamped again")} (one not fenced: {(unfenced.Reshape ? "STAMPED" : "left")}, one far off: {(farOff.Reshape ? "STAMPED" : "left")}), {(gone.Item2 ? "FENCED" : "unfenced")}, its water up to x {Place(goneEnd, LevelAt(goneEnd))}; ")
					+ FormattableString.Invariant($"a new wall between them: dam 3 {(wallOk ? "stamped again, dam 2 left" : (threeSite.Reshape ? "stamped again" : "NOT stamped again") + ", dam 2 " + (twoAgain.Reshape ? "STAMPED" : "left"))}; ")
					+ FormattableString.Invariant($"dam 2 broken and bypassed (no pond to hand over): dam 3 {(bypassed.Item3 ? string.Format("HELD at dam 2's wall as stamped ({0} wall)", bypassed.Item4) : "not held")}, its water up through the gap to x {bypassedEnd:0.00} (x50s: held there, to x 0.00); held there all the same: {failuresBypassed} invariant 7 failure (with dam 2 holding a pond: {failuresHolding})");
				return wholeOk & brokenOk & goneOk & wallOk & bypassedOk;
			});
			said = words;
			return passed;
		}

		/// <summary>
		/// Same decides whether a spec built by SpecOf(top, zone) is taken again. Raising the top
		/// from 34.36 to 36.36 or moving the zone from 22 to 23 must not match, while 36.5 against
		/// 37 and an unchanged spec must.
		/// </summary>
		internal static bool MemoTest(out string said)
		{
			Spec before = SpecOf(34.36f, 22ul);
			bool raisedHigh = Same(SpecOf(36.36f, 22ul), before);
			bool raisedLow = Same(SpecOf(37f, 22ul), SpecOf(36.5f, 22ul));
			bool zoneAnew = Same(SpecOf(34.36f, 23ul), before);
			bool unchanged = Same(SpecOf(34.36f, 22ul), before);

			var curve = new StorageCurve { H0 = 30.62f, V = new float[] { 0f, 10f }, A = new float[] { 1f, 1f }, Out = new float[] { 0f, 1f } };
			// After the copy's curve Out and pool V are changed, the original must keep 1 and 5
			// and its pool must be a separate object. The E array, however, must be the same
			// reference in both.
			var built = new Built { Pool = new Storage { Curve = curve, E = new byte[4], V = 5f }, Ms = 486L };
			Built copy = built.Copy();
			copy.Pool.Curve.Out[1] = 99f;
			copy.Pool.V = 7f;
			bool copied = !ReferenceEquals(copy.Pool, built.Pool) && built.Pool.Curve.Out[1] == 1f && built.Pool.V == 5f && copy.Pool.E == built.Pool.E;

			Spec grown = SpecOf(34.36f, 22ul);
			grown.Reach = 1024f;
			// Seen maps every zone within the grown 1024 m reach to version 5. `far` is the first
			// of those zones outside the 512 m box, and First throws if there is none. Reuse must
			// refuse when only that zone's version moves to 6.
			grown.Seen = DamsSearch.Zones(grown.X, grown.Z, grown.Reach).ToDictionary(z => z, z => 5ul);
			var inFirst = new HashSet<long>(DamsSearch.Zones(grown.X, grown.Z, 512f));
			long far = grown.Seen.Keys.First(z => !inFirst.Contains(z));
			bool farAnew = Reuse(SpecOf(34.36f, 22ul), before, grown, z => z == far ? 6ul : 5ul);
			bool farSame = Reuse(SpecOf(34.36f, 22ul), before, grown, z => 5ul);

			said = FormattableString.Invariant($"dam 1's wall in dam 2's patch raised from 34.36 to 36.36 (dam 2's tables to {before.Top:0.00}): {(raisedHigh ? "TAKEN AGAIN" : "flooded again")}; from 36.50 to 37.00: {(raisedLow ? "taken again" : "FLOODED AGAIN")}; ")
				+ FormattableString.Invariant($"a zone of its box read anew: {(zoneAnew ? "TAKEN AGAIN" : "flooded again")}; nothing changed: {(unchanged ? "taken again" : "FLOODED AGAIN")}; the copy taken again its own pool and tables ({copied}); ")
				+ FormattableString.Invariant($"its last flood grown to {grown.Reach:0} m each way, a zone past the first box ({grown.Seen.Count - inFirst.Count} of its {grown.Seen.Count}) read anew: {(farAnew ? "TAKEN AGAIN (x49v)" : "flooded again")}; nothing changed there: {(farSame ? "taken again" : "FLOODED AGAIN")}");
			return !raisedHigh && raisedLow && !zoneAnew && unchanged && copied && !farAnew && farSame;
		}

		internal static bool ShoreTest(out string said)
		{
			// Formats a distance to two decimals with the invariant culture.
			string F(float dx) => dx.ToString("0.00", CultureInfo.InvariantCulture);

			// 100 by 56 cells cover x from -10 to 40 and z from -14 to 14.
			var g = new Cofferdams.Raster { X0 = -10f, Z0 = -14f, W = 100, H = 56 };
			int w = g.W;
			int h = g.H;
			int n = w * h;
			g.Datum = new float[n];
			g.Ground = new float[n];
			g.Made = new float[n];
			g.Shut = new float[n];
			var natural = new bool[n];
			var barrier = new bool[n];
			for (int i = 0; i < n; i++)
			{
				float x = CellX(g, i);
				float z = CellZ(g, i);
				float off = Math.Abs(z);
				g.Datum[i] = 31.05f;
				// A channel at 28 within 3 m of z 0. Past it the shore rises 0.4 m per metre from
				// 31.2, with sine ripples of at most 0.2 m, so it reaches 34.36 near |z| = 3 +
				// 3.16 / 0.4 ≈ 10.9.
				g.Ground[i] = g.Made[i] = off < 3f ? 28f : 31.2f + 0.4f * (off - 3f) + 0.12f * Mathf.Sin(1.3f * x + 0.7f * z) + 0.08f * Mathf.Sin(3.1f * x - 2.3f * z);
				g.Shut[i] = g.Ground[i];
				// Walls fill the column x 10 to 11 up to 34.36 and x 30 to 31 up to 33.63, for |z|
				// < 13, so each wall ends inside rising shore.
				if (off < 13f && x >= 10f && x < 11f)
					g.Shut[i] = Math.Max(g.Shut[i], 34.36f);
				if (off < 13f && x >= 30f && x < 31f)
					g.Shut[i] = Math.Max(g.Shut[i], 33.63f);
				// A cell is natural water if its lower ground is under the datum. It is a barrier
				// if its shut height is at least Margin above the datum.
				natural[i] = Math.Min(g.Made[i], g.Ground[i]) < g.Datum[i];
				barrier[i] = g.Shut[i] >= g.Datum[i] + Margin;
			}

			var body = new int[n];
			int bodies = Label(w, h, cell => Open(natural, barrier, cell), body);
			var line = new List<Step>();
			for (int i = 0; i < w; i++)
			{
				float x = g.X0 + (i + 0.5f) * 0.5f;
				// One step per column along z 0.25 makes a line that crosses both walls, so Cuts
				// must return exactly two.
				line.Add(new Step { Cell = g.CellAt(x, 0.25f), Segment = 0, X = x, Z = 0.25f });
			}
			var cuts = Cuts(new List<List<Step>> { line }, cell => Box(g, cell), body, barrier, natural, new HashSet<int>(), Edges(body, bodies, w, h));
			if (cuts.Count != 2)
			{
				said = FormattableString.Invariant($"{cuts.Count} cuts, not 2");
				return false;
			}

			var lines = new List<string>();
			bool ok = true;
			for (int s = 0; s < 2; s++)
			{
				var cut = cuts[s];
				var pond = new List<int>();
				var across = new List<int>();
				for (int i = 0; i < n; i++)
				{
					if (body[i] == cut.Item1)
						pond.Add(i);
					else if (body[i] == cut.Item2)
						across.Add(i);
				}
				bool fenced = cut.Item9;
				// The cut's pond body and the body across it are split by Parted, which can trim
				// the pond and flip `fenced`. Its upper and lower grids feed Crested and
				// CrestEdges.
				sbyte[] side = Parted(w, h, g.Shut, g.Datum, body, cut.Item1, Nearest(g, pond, cut.Item6, cut.Item7), new List<(int, float)>(), ref pond, across, ref fenced, out float[] upper, out float[] lower, out _);
				var inPond = new bool[n];
				foreach (int i in pond)
					inPond[i] = true;

				if (!Crested(g, body, natural, barrier, cut.Item3, inPond, cut.Item2, side, upper, lower, out _, out _, out var runs, out _, out string why))
				{
					said = string.Format("dam {0}: {1}", s + 1, why);
					return false;
				}
				float top = s == 0 ? 34.36f : 33.63f;
				// Water 0.5 m above the lowest run. An edge at the crest level then passes 0.5 *
				// 0.5^1.5 ≈ 0.18, and any edge at or above `over` passes nothing.
				float over = runs[0].Item1 + 0.5f;
				float farLength = 0f;
				float farFlow = 0f;
				float flow = 0f;
				float wallX = s == 0 ? 10.5f : 30.5f;
				foreach (var (x0, z0, x1, z1, level) in CrestEdges(w, h, side, upper, lower))
				{
					float ex = g.X0 + (0.5f * (x0 + x1) + 0.5f) * 0.5f;
					float ez = g.Z0 + (0.5f * (z0 + z1) + 0.5f) * 0.5f;
					// An edge counts as near when its midpoint lies within 2.5 m in x of the
					// wall's centre line and within 15 m in z. Each far edge adds 0.5 m of length.
					bool nearWall = Math.Abs(ex - wallX) <= 2.5f && Math.Abs(ez) <= 15f;
					float q = level < over ? 0.5f * Mathf.Pow(over - level, 1.5f) : 0f;
					flow += q;
					if (!nearWall)
					{
						farLength += 0.5f;
						farFlow += q;
					}
				}
				float length = runs.Sum(r => r.Item2);
				// The lowest run must sit exactly at the wall's top and span at least 15 m, no
				// crest edge may be far from the wall, and only dam 2 may come out fenced.
				ok &= runs[0].Item1 == top && runs[0].Item2 >= 15f && farLength == 0f && (s == 0) != fenced;
				lines.Add(FormattableString.Invariant($"dam {s + 1}{(fenced ? " (fenced)" : "")}: its crest {F(runs[0].Item1)} over {runs[0].Item2:0.0} m, {runs.Count} runs, {length:0.0} m, {farLength:0.0} m of it more than 2 m from its wall (")
					+ FormattableString.Invariant($"{(flow > 0f ? 100f * farFlow / flow : 0f):0}% of what passes 0.5 m over its crest)"));
			}
			said = "a pond's shore rising 0.4 m a metre past each wall's top: " + string.Join("; ", lines);
			return ok;
		}

		/// <summary>
		/// Stamps two dams, raises dam 1's wall from 34.36 to 36.36, and checks that only dam 1 is
		/// marked and walked again, and that its new stamp spills over the lower bank.
		/// </summary>
		internal static bool RaisedTest(out string said)
		{
			string words = "";
			bool passed = Isolated(() =>
			{
				var g = new Cofferdams.Raster { X0 = -10f, Z0 = -14f, W = 100, H = 56 };
				int w = g.W;
				int h = g.H;
				int n = w * h;
				g.Datum = new float[n];
				g.Ground = new float[n];
				g.Made = new float[n];
				for (int i = 0; i < n; i++)
				{
					g.Datum[i] = 31.05f;
					// Banks rise 0.2 per metre away from x 10.5 and are Margin higher where z > 0.
					// The lowest bank is therefore 34.4 on the negative-z side: above the first
					// wall top, below the raised one.
					g.Ground[i] = g.Made[i] = InChannel(g, i) ? 28f : 34.4f + 0.2f * Math.Abs(CellX(g, i) - 10.5f) + (CellZ(g, i) > 0f ? Margin : 0f);
				}

				var lines = new List<List<Step>> { LineAcross(g, 0.25f) };
				g.Shut = WallsAt(g, 34.36f);
				Waters waters = WatersOf(g);
				var cuts = Cuts(lines, cell => Box(g, cell), waters.Body, waters.Barrier, waters.Natural, Claimed(g), Edges(waters.Body, waters.Bodies, w, h));
				if (cuts.Count != 2)
				{
					words = FormattableString.Invariant($"the water between the walls open: {cuts.Count} cuts, not 2");
					return false;
				}
				// Item1 of Judged is the site. Both sites are added so that Check and KnownAt can
				// find them.
				Site first = Judged(g, waters, 1, cuts[0], null).Item1;
				Site second = Judged(g, waters, 2, cuts[1], null).Item1;
				sites.Add(first);
				sites.Add(second);
				float firstCrest = first.Dam.CrestLow;
				float firstTop = WallTop(first.Dam);
				float secondCrest = second.Dam.CrestLow;

				g.Shut = WallsAt(g, 36.36f);
				Check(first, g, 0d);
				Check(second, g, 0d);
				// After the walls are raised, Check on each site must mark only dam 1 for a new
				// stamp.
				bool marked = first.Reshape && !second.Reshape;

				Waters closed = WatersOf(g);
				var walk = Cuts(lines, cell => Box(g, cell), closed.Body, closed.Barrier, closed.Natural, Claimed(g), Edges(closed.Body, closed.Bodies, w, h));
				var again = new List<(Site, (int, int, HashSet<int>, int, float, float, float, bool, bool))>();
				var left = new List<Site>();
				foreach (var cut in walk)
				{
					// Only cuts flagged in Item8 are matched to a known site by position. Cuts
					// whose two bodies are barred from each other are skipped, and the rest split
					// into sites that pass and sites to judge again.
					Site known = cut.Item8 ? KnownAt(cut.Item6, cut.Item7) : null;
					if (known != null && !closed.Bar(cut.Item1, cut.Item2))
					{
						if (Passed(known))
							left.Add(known);
						else
							again.Add((known, cut));
					}
				}
				bool one = again.Count == 1 && again[0].Item1 == first && !again[0].Item2.Item9 && left.Count == 1 && left[0] == second;

				// Judging again with dam 1 passed as the previous site must give a wall top of
				// 36.36, no run left at 34.36, and a first spot that is a bank south of z -5.5
				// below 35.36.
				Dams.Dam raised = one ? Judged(g, closed, 1, again[0].Item2, first).Item1?.Dam : null;
				List<Dams.Spot> spots = raised != null ? Dams.Spots(raised) : new List<Dams.Spot>();
				bool spotOk = raised != null
					&& Math.Abs(WallTop(raised) - 36.36f) < 0.005f
					&& !raised.RunLevel.Any(v => Math.Abs(v - 34.36f) < 0.005f)
					&& spots.Count > 0 && spots[0].Kind == Dams.Over.Bank && spots[0].Z < -5.5f
					&& spots[0].Level < 35.36f;
				string spills = raised != null ? Dams.Leak(raised, "spills") : null;

				words = FormattableString.Invariant($"stamped with the water between the walls open: 2 cuts; dam 1's crest {Metres(firstCrest)}, its wall's lowest top {Metres(firstTop)}; dam 2's {Metres(secondCrest)}; ")
					+ FormattableString.Invariant($"that water closed as a cofferdam and dam 1 raised to {Metres(36.36f)}: {(marked ? "dam 1 to be stamped again, dam 2 not" : string.Format("Reshape: dam 1 {0}, dam 2 {1}", first.Reshape, second.Reshape))}; ")
					+ FormattableString.Invariant($"the walk, the closed water the water it holds: {walk.Count} cut{(walk.Count == 1 ? "" : "s")}, ")
					+ (one ? "dam 1 stamped again from the one across its own wall, dam 2 left" : "WRONG: stamped again " + Names(again.Select(f => f.Item1)) + ", left " + Names(left))
					+ (raised != null ? FormattableString.Invariant($"; its crest {Metres(raised.CrestLow)}, its wall's lowest top {Metres(WallTop(raised))}, a run at {Metres(34.36f)}: {(raised.RunLevel.Any(v => Math.Abs(v - 34.36f) < 0.005f) ? "STILL" : "none")}; it {spills ?? "SPILLS OVER ITS WALL"}") : "");
				// firstCrest confirms that the first stamp crested at the original 34.36 before
				// the raise.
				return Math.Abs(firstCrest - 34.36f) < 0.005f && marked && walk.Count == 2 && one && spotOk && spills != null && !second.Reshape;
			});
			said = words;
			return passed;
		}
	}
}
