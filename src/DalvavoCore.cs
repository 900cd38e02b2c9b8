using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dalvavo
{
	// Hypsometry in height: a storage curve's V, A and the floor that closes it off. For every
	// height above `h0` it returns how much volume has belly room below it, the water surface
	// area there, and, by inverting it, the height a given volume stands at.
	internal sealed class StorageCurve
	{
		/// <summary>
		/// For example, H0 10, Dh 0.05 and fractional row 3.5 give 10.175.
		/// </summary>
		internal float LevelOf(float v) { return H0 + Dh * Row(V, v); }

		internal float OutOf(float v) { return Lerp(Out, Row(V, v)); }

		// The water surface the volume offers there.
		internal float AreaOf(float v) { return Lerp(A, Row(V, v)); }

		// A volume's height expressed as the `row` it stands in (see `LevelOf`).
		internal float RowOf(float v) { return Row(V, v); }

		// A value at a fractional row: the table's own, never extrapolated past either end.
		internal static float At(float[] table, float row) { return Lerp(table, row); }

		// The volume standing below a height.
		internal float VolumeOf(float h) { return Lerp(V, (h - H0) / Dh); }

		// A row's height.
		internal float LevelAt(int row) { return H0 + row * Dh; }

		// A storage's curve built from the ground `e` and the floor under every cell, on cells of
		// `cell` m^2: `rows` steps of `dh` above `h0`.
		internal static StorageCurve Of(float[] e, float[] floor, float cell,
			float h0, float dh, int rows)
		{
			// Interpolation needs at least two rows.
			rows = System.Math.Max(2, rows);
			StorageCurve c = new StorageCurve()
				{ H0 = h0, Dh = dh, V = new float[rows], A = new float[rows],
				  Out = new float[rows] };
			List<int> o = new List<int>();
			// NaN or infinite ground cells count toward neither volume nor area.
			for (int q = 0; q < e.Length; q++)
				if (!float.IsNaN(e[q]) && !float.IsInfinity(e[q]))
					o.Add(q);
			// Breaking ties by index keeps the order the same on every run.
			o.Sort((a, b) =>
				e[a] != e[b] ? e[a].CompareTo(e[b]) : a.CompareTo(b));
			int k = 0, count = 0;
			double bed = 0;
			for (int j = 0; j < rows; j++)
			{
				double q = h0 + j * (double)dh;
				for (; k < o.Count && e[o[k]] < q; k++)
				{
					// The volume at height q is the sum of (q - max(h0, floor)) * cell over the
					// cells whose ground lies below q. Cells come in rising ground order, so each
					// is added once and `k` never moves back. For example, two 4 m^2 cells with
					// floor 0, h0 0 and q 1 give V = (2 * 1 - 0) * 4 = 8.
					bed += System.Math.Max(h0, floor[o[k]]);
					count++;
				}
				c.V[j] = (float)System.Math.Max(0,
					(count * q - bed) * cell);
				c.A[j] = count * cell;
			}
			// Two rows at the same volume leave the inversion no unique answer, so the table is
			// forced strictly on.
			for (int j = 1; j < rows; j++)
				if (c.V[j] <= c.V[j - 1])
					c.V[j] = c.V[j - 1] + 0.01f;
			return c;
		}

		// The interpolation behind `LevelOf` and the heights `OutOf` and `AreaOf` return: the
		// table's own ends outside it, row steps inside.
		static float Row(float[] t, float v)
		{
			int n = t.Length;
			if (n == 0 || v <= t[0])
				return 0;
			if (v >= t[n - 1])
				return n - 1;
			int lo = 0, hi = n - 1;
			while (hi - lo > 1)
			{
				int m = (lo + hi) >> 1;
				// The loop keeps t[lo] < v <= t[hi], so it ends on the interval that holds v.
				if (t[m] < v)
					lo = m;
				else
					hi = m;
			}
			float d = t[hi] - t[lo];
			// When neighbours are equal, the lower row is returned instead of dividing by zero.
			return lo + (d > 0 ? (v - t[lo]) / d : 0f);
		}

		static float Lerp(float[] t, float row)
		{
			if (t.Length == 0)
				return 0;
			if (row <= 0f)
				return t[0];
			int i = (int)row;
			if (i >= t.Length - 1)
				return t[t.Length - 1];
			return t[i] + (t[i + 1] - t[i]) * (row - i);
		}

		public float H0;
		public float Dh = 0.05f;
		public float[] V = new float[0];
		public float[] A = new float[0];
		public float[] Out = new float[0];
	}

	// What one static storage's simulated clock does with the water it is handed.
	internal static class StorageClock
	{
		internal const double Step = 0.25;

		// The frames since `checkpoint` measured in `Step`s, floored.
		internal static long StepOf(double checkpoint, double now)
		{
			// For example, checkpoint 10 and now 10.6 give 2 steps. A `now` before the checkpoint
			// gives a negative count, which Advance runs as no frames.
			return (long)System.Math.Floor((now - checkpoint) / Step);
		}

		// One clock advanced `steps` whole frames downstream of its checkpoint: per frame, the
		// storage volume `v` grows by the inflow q and falls by the curve's outflow out(v) for
		// Step, bisecting for the new volume the two rates balance at.
		internal static float Advance(StorageCurve c, float v, float q, long steps)
		{
			float step = (float)(Step * WaterNet.ModelSpeed);
			v = System.Math.Max(0f, v);
			for (long k = 0; k < steps; k++)
			{
				// The bracket runs from empty to v plus all inflow with no outflow, and 24
				// halvings narrow it to 2^-24 of that width. When the root would lie below zero,
				// the result ends near zero, so the volume never goes negative.
				float lo = 0f, hi = v + step * System.Math.Max(q, 0f);
				for (int it = 0; it < 24; it++)
				{
					float h = 0.5f * (lo + hi);
					// The new volume h solves h = v + step * (q - out(h)), with outflow taken at
					// the end of the frame. Bisection assumes this residual changes sign once
					// inside [lo, hi].
					if (h - v - step * (q - c.OutOf(h)) > 0f)
						hi = h;
					else
						lo = h;
				}
				v = 0.5f * (lo + hi);
			}
			return v;
		}

		// The Advance above with each control's opening at the end of a frame adding its table
		// `tables[i]` to the curve's own outflow. When there are no controls the result is
		// `Advance`'s own.
		internal static float Advance(StorageCurve c, float v, float q, long steps,
			double checkpoint, long first, Control[] controls, float[][] tables)
		{
			if (controls == null || controls.Length == 0)
				return Advance(c, v, q, steps);
			float step = (float)(Step * WaterNet.ModelSpeed);
			float[] open = new float[controls.Length];
			v = System.Math.Max(0f, v);
			for (long k = 0; k < steps; k++)
			{
				// Openings are read at each frame's end by absolute frame index, so split calls
				// see the same times. For example, checkpoint 0, first 4 and k 0 give t = 1.25.
				double t = checkpoint + (first + k + 1) * Step;
				for (int i = 0; i < controls.Length; i++)
					open[i] = controls[i].OpeningAt(t);
				// Subtracting a negative outflow at empty widens the upper bound, so the root
				// stays inside the bracket.
				float lo = 0f, hi = v + step * System.Math.Max(q - System.Math.Min(
					StorageClock.OutWith(c, 0f, open, tables), 0f), 0f);
				for (int it = 0; it < 24; it++)
				{
					float h = 0.5f * (lo + hi);
					if (h - v - step * (q - StorageClock.OutWith(c, h, open, tables)) > 0f)
						hi = h;
					else
						lo = h;
				}
				v = 0.5f * (lo + hi);
			}
			return v;
		}

		// The controlled Advance above at a model speed of `speed`.
		internal static float AdvanceBoth(StorageCurve c, float v, float q, long steps,
			double checkpoint, long first, Control[] controls, float[][] tables, double speed)
		{
			float step = (float)(Step * speed);
			// There is no fallback for an absent control list here, so `controls` must not be
			// null.
			float[] open = new float[controls.Length];
			v = System.Math.Max(0f, v);
			for (long k = 0; k < steps; k++)
			{
				double t = checkpoint + (first + k + 1) * Step;
				for (int i = 0; i < controls.Length; i++)
					open[i] = controls[i].OpeningAt(t);
				float lo = 0f, hi = v + step * System.Math.Max(q - System.Math.Min(
					StorageClock.OutWith(c, 0f, open, tables), 0f), 0f);
				for (int it = 0; it < 24; it++)
				{
					float h = 0.5f * (lo + hi);
					if (h - v - step * (q - StorageClock.OutWith(c, h, open, tables)) > 0f)
						hi = h;
					else
						lo = h;
				}
				v = 0.5f * (lo + hi);
			}
			return v;
		}

		// The curve's outflow with every control stood at `open[i]`: its own, then each control's
		// table weighted by its opening.
		internal static float OutWith(StorageCurve c, float v, float[] open, float[][] tables)
		{
			float row = c.RowOf(v);
			float o = StorageCurve.At(c.Out, row);
			for (int i = 0; i < open.Length; i++)
				if (open[i] != 0)
					o += open[i] * StorageCurve.At(tables[i], row);
			return o;
		}
	}

	// A flow's history: knots `Ago` seconds before `T` with the values `Was`, then samples taken
	// every `Every` seconds from `T` on, and the last reported value.
	internal sealed class FlowHistory
	{
		internal const double Every = 2d;
		internal const double Keep = 300d;
		private const int Most = 152;
		internal const int MostKnots = 4096;

		public double T;
		private long taken;
		private float last;

		internal void Start(double t, float[] ago, float[] was)
		{
			T = t;
			Ago = ago ?? new float[0];
			Was = was ?? new float[0];
			taken = 0;
			lastAt = double.NegativeInfinity;
		}

		internal long Taken { get { return taken; } }

		internal void Add(float dq)
		{
			// The ring keeps the newest Most samples. At 152 samples every 2 s it spans 304 s,
			// just over Keep.
			samples[taken++ % Most] = dq;
		}

		internal void Report(double at, float dq)
		{
			last = dq;
			lastAt = at;
		}

		internal float At(double t)
		{
			// A report overrides the history at and after its time.
			if (t >= lastAt && lastAt > double.NegativeInfinity)
				return last;
			if (t < T && Ago.Length == 0)
				return 0f;
			if (t >= T)
			{
				if (taken == 0)
				{
					if (lastAt > double.NegativeInfinity)
						return last;
					return Was.Length == 0 ? 0f : Was[0];
				}
				long oldest = Math.Max(0L, taken - Most);
				// Sample k stands at T + k * Every. For example, T 100 and t 105 give pos 2.5,
				// halfway between samples 2 and 3.
				double pos = Math.Max(0d, (t - T) / Every);
				long k = (long)Math.Floor(pos);
				// Times whose samples have been overwritten get the oldest sample still kept.
				if (k < oldest)
					return samples[oldest % Most];
				if (k + 1 < taken)
					return samples[k % Most] + (samples[(k + 1) % Most] - samples[k % Most]) * (float)(pos - k);
				double end = T + (taken - 1) * Every;
				float tail = samples[(taken - 1) % Most];
				if (!(lastAt > end))
					return tail;
				// Past the newest sample, the value ramps linearly toward the reported one and
				// reaches it at lastAt.
				return tail + (last - tail) * (float)Math.Min(1d, (t - end) / (lastAt - end));
			}
			double back = T - t;
			// Ago must be ascending, as BinarySearch requires, and Was[i] belongs to Ago[i].
			int i = Array.BinarySearch(Ago, (float)back);
			if (i >= 0)
				return Was[i];
			i = ~i;
			if (i >= Ago.Length)
				return Was[Ago.Length - 1];
			// Between T and the first knot, the first knot's value holds.
			if (i == 0)
				return Was[0];
			return Was[i - 1] + (Was[i] - Was[i - 1]) * (float)((back - Ago[i - 1]) / (Ago[i] - Ago[i - 1]));
		}

		// The steps among the knots from `from` on of at least `least`: when, how wide, the value
		// before and the jump.
		internal void Jumps(double from, float least, List<(double, float, float, float)> into)
		{
			into.Clear();
			for (int i = Ago.Length - 2; i >= 0; i--)
			{
				double at = T - Ago[i];
				float jump = Was[i] - Was[i + 1];
				float width = Ago[i + 1] - Ago[i];
				// Only knot pairs at most 0.01 s apart count as steps. Walking from the oldest
				// knot adds them in time order, with Was[i + 1] as the value before.
				if (at >= from && width <= 0.01f && Math.Abs(jump) >= least)
					into.Add((at, width, Was[i + 1], jump));
			}
			if (Ago.Length != 0 && T >= from)
			{
				float jump = At(T) - Was[0];
				if (Math.Abs(jump) >= least)
					into.Add((T, 0f, Was[0], jump));
			}
		}

		// How far the history from `from` on strays from the last reported value.
		internal float Spread(double from)
		{
			float most = Math.Abs(At(from) - last);
			// The loop stops at the first knot before `from`, which relies on Ago rising.
			for (int i = 0; i < Ago.Length && T - Ago[i] >= from; i++)
				most = Math.Max(most, Math.Abs(Was[i] - last));
			for (long k = Math.Max(0L, taken - Most); k < taken; k++)
				if (T + k * Every >= from)
					most = Math.Max(most, Math.Abs(samples[k % Most] - last));
			return most;
		}

		// The history as knots seconds before `t`, starting with `before` at `t` itself.
		internal void Knots(double t, float before, out float[] ago, out float[] was)
		{
			List<float> times = new List<float>() { 0f };
			List<float> values = new List<float>() { before };
			for (long k = taken - 1; k >= Math.Max(0L, taken - Most); k--)
			{
				double back = t - (T + k * Every);
				if (back <= 0d)
					continue;
				// The check runs before adding, so one knot past Keep is kept and interpolation
				// still reaches Keep seconds back.
				if (times[times.Count - 1] > Keep || times.Count >= MostKnots)
					break;
				times.Add((float)back);
				values.Add(samples[k % Most]);
			}
			for (int i = 0; i < Ago.Length && times[times.Count - 1] <= Keep && times.Count < MostKnots; i++)
			{
				// Adding t - T turns old knots into seconds before t. The 0.001 s floor keeps the
				// list strictly rising for BinarySearch.
				times.Add(Math.Max((float)(t - T + Ago[i]), times[times.Count - 1] + 0.001f));
				values.Add(Was[i]);
			}
			ago = times.ToArray();
			was = values.ToArray();
		}

		public float[] Ago = new float[0];
		public float[] Was = new float[0];
		private readonly float[] samples = new float[Most];
		private double lastAt = double.NegativeInfinity;
	}

	// A front running down a river's points: where it is, how far along, and when it gets there.
	internal sealed class Front
	{
		public float[] X;
		public float[] Z;
		public float[] Along;
		public float[] Delay;
		public float[] Height;
		public float[] Flow;
		public float[] Rise;
		public float[] Half;
		public float[] Melt;
		public float[] Depth;
		public float[] Speed;
		public bool[] Lake;
		public int Mouth;
		public float[][] Ways;
		public float[][] Parts;
		public float[] Early;
		public int[] Points = new int[0];

		internal const float G = 9.81f;

		public float Last
		{
			get
			{
				if (Delay.Length == 0)
					return 0f;
				return Delay[Delay.Length - 1];
			}
		}

		public int WayCount { get { return Ways == null ? 1 : Ways.Length; } }

		public float[] WayDelay(int v)
		{
			return Ways == null ? Delay : Ways[v];
		}

		public float[] Soonest { get { return Early ?? Delay; } }

		// The latest arrival at point `k` over the ways carrying any of the flow there.
		public float Latest(int k)
		{
			if (Ways == null)
				return Delay[k];
			float latest = float.NegativeInfinity;
			for (int w = 0; w < Ways.Length; w++)
				if (Parts[w][k] > 0f)
					latest = Math.Max(latest, Ways[w][k]);
			// When no way carries flow at k, the result is negative infinity.
			return latest;
		}

		internal static Front Make(int[] points, float[] x, float[] z, float[] current, float[] depth,
			float[] rise, float[] half, float[] flow, float[] melt, bool[] lake, int mouth)
		{
			int n = points.Length;
			float[] speed = new float[n];
			Front f = new Front()
			{
				Points = points, X = x, Z = z, Along = new float[n], Delay = new float[n],
				Height = new float[n], Flow = flow, Rise = rise, Half = half, Melt = melt, Lake = lake,
				Mouth = Math.Max(0, Math.Min(mouth, n - 1)), Depth = depth, Speed = speed
			};
			for (int i = 0; i < n; i++)
			{
				// Wave speed is the current plus sqrt(g * depth). For example, depth 2.5 and
				// current 1 give about 5.95 m/s.
				speed[i] = current[i] + Mathf.Sqrt(G * depth[i]);
				f.Height[i] = 1f / (2f * Math.Max(half[i], 1f) * speed[i]);
				if (i != 0)
				{
					float step = new Vector2(x[i] - x[i - 1], z[i] - z[i - 1]).magnitude;
					f.Along[i] = f.Along[i - 1] + step;
					// A segment's travel time uses the mean of its two end speeds.
					f.Delay[i] = f.Delay[i - 1] + step / (0.5f * (speed[i - 1] + speed[i]));
				}
			}
			return f;
		}

		// The front cut to its first `ends` points.
		internal Front Until(int ends)
		{
			// This returns the same instance, not a copy. A negative count gives null.
			if (ends == 0 || ends >= Points.Length)
				return this;
			if (ends < 0)
				return null;

			TItem[] Take<TItem>(TItem[] a)
			{
				TItem[] b = new TItem[ends];
				Array.Copy(a, b, ends);
				return b;
			}

			float[][] TakeAll(float[][] a)
			{
				if (a == null)
					return null;
				float[][] b = new float[a.Length][];
				for (int i = 0; i < a.Length; i++)
					b[i] = Take(a[i]);
				return b;
			}

			return new Front()
			{
				Points = Take(Points), X = Take(X), Z = Take(Z), Along = Take(Along), Delay = Take(Delay),
				Height = Take(Height), Flow = Take(Flow), Rise = Take(Rise), Half = Take(Half),
				Melt = Take(Melt), Depth = Take(Depth), Speed = Take(Speed), Lake = Take(Lake),
				Mouth = Math.Min(Mouth, ends - 1), Ways = TakeAll(Ways), Parts = TakeAll(Parts),
				Early = Early != null ? Take(Early) : null
			};
		}

		internal Front Split(float[][] ways, float[][] parts, float[] early)
		{
			// The new front shares every array with this one, so a write to either shows in both.
			return new Front()
			{
				Points = Points, X = X, Z = Z, Along = Along, Delay = Delay, Height = Height, Flow = Flow,
				Rise = Rise, Half = Half, Melt = Melt, Depth = Depth, Speed = Speed, Lake = Lake,
				Mouth = Mouth, Ways = ways, Parts = parts, Early = early
			};
		}

		// Where across the segments beside point `k` the position (x, z) lies: the segment and
		// the fraction along it.
		internal void Across(int k, float x, float z, out int seg, out float frac)
		{
			int n = Points.Length;
			seg = Math.Max(0, Math.Min(k, n - 2));
			// This default holds when no segment contains the point. For k past the last segment
			// it is that segment's end (n 5 and k 4 give seg 3, frac 1); otherwise it is the start
			// of segment k.
			frac = k > seg ? 1f : 0f;
			for (int s = Math.Max(0, k - 1); s <= Math.Min(k, n - 2); s++)
			{
				float ax, az;
				Way(s, out ax, out az);
				float bx, bz;
				Way(s + 1, out bx, out bz);
				// The point must lie between the planes normal to the river's direction at the
				// segment's two ends.
				if ((x - X[s]) * ax + (z - Z[s]) * az < 0f || (x - X[s + 1]) * bx + (z - Z[s + 1]) * bz > 0f)
					continue;
				float lo = 0f, hi = 1f;
				for (int it = 0; it < 16; it++)
				{
					float m = 0.5f * (lo + hi);
					float px = X[s] + (X[s + 1] - X[s]) * m;
					float pz = Z[s] + (Z[s + 1] - Z[s]) * m;
					// Bisection finds the fraction where the blended direction's normal passes
					// through the point. 16 halvings resolve about 1/65536 of the segment.
					if ((x - px) * (ax + (bx - ax) * m) + (z - pz) * (az + (bz - az) * m) > 0f)
						lo = m;
					else
						hi = m;
				}
				seg = s;
				frac = 0.5f * (lo + hi);
				return;
			}
		}

		// The river's direction at point `k`.
		private void Way(int k, out float x, out float z)
		{
			int n = Points.Length;
			int before = Math.Max(0, k - 1);
			int after = Math.Min(n - 1, k + 1);
			float dx = 0f, dz = 0f;
			if (k > before)
				Unit(X[k] - X[before], Z[k] - Z[before], ref dx, ref dz);
			if (after > k)
				Unit(X[after] - X[k], Z[after] - Z[k], ref dx, ref dz);
			float length = Mathf.Sqrt(dx * dx + dz * dz);
			// When the two directions cancel or the points coincide, +x is used.
			x = length > 1e-06f ? dx / length : 1f;
			z = length > 1e-06f ? dz / length : 0f;
		}

		private static void Unit(float dx, float dz, ref float x, ref float z)
		{
			float length = Mathf.Sqrt(dx * dx + dz * dz);
			if (length <= 1e-06f)
				return;
			x += dx / length;
			z += dz / length;
		}
	}

	// A bore's shape behind its front: undular while it is weak, a breaking roller once strong.
	internal static class Bore
	{
		internal const float Crest = 0.3f;
		internal const float Decay = 0.6f;
		internal const int Whelps = 6;
		internal const float Least = 0.01f;
		internal const float Breaks = 1.5f;
		internal const float Roller = 0.1f;

		internal static float Froude(float rise, float deep)
		{
			float r = (deep + Math.Max(rise, 0f)) / deep;
			// This is the conjugate-depth relation, and `deep` must be positive. For example, a
			// rise of 1 on depth 2 gives r 1.5 and Fr = sqrt(1.5 * 2.5 / 2), about 1.37.
			return Mathf.Sqrt(r * (r + 1f) / 2f);
		}

		internal static float Wavelength(float rise, float deep)
		{
			float r = (deep + Math.Max(rise, 0f)) / deep;
			float m = (r + 1f) / (2f * r * r);
			// At zero rise, 1/m - 1 is 0. The 1e-06 floor keeps k finite, and the clamp caps the
			// wavelength at 12 depths.
			float k = Mathf.Sqrt(Math.Max(3f * (1f / m - 1f), 1e-06f));
			return Mathf.Clamp(2f * Mathf.PI * (deep + Math.Max(rise, 0f)) / k, 3f * deep, 12f * deep);
		}

		internal static float Length(float rise, float deep, float age)
		{
			if (rise < 0f)
				return Fan(rise, deep, age);
			float w = Wavelength(rise, deep);
			float roll = Math.Max(1f, 2f * rise);
			return Math.Max(0.5f * w + Tail(rise) * w, 4f * roll);
		}

		// How many wavelengths the whelps behind the crest last before they fall below `Least`.
		private static float Tail(float rise)
		{
			if (!(Crest * rise > Least))
				return 0f;
			// This counts wavelengths until Crest * rise * Decay^n drops to Least. For example,
			// rise 1 gives ln(0.0333) / ln(0.6), about 6.7, clamped to 6. The negated test above
			// also sends NaN to 0.
			return Mathf.Clamp(Mathf.Log(Least / (Crest * rise)) / LogDecay, 0f, Whelps);
		}

		private static float Fan(float rise, float deep, float age)
		{
			// Roller floors the depth after the drop so the root stays real when the drop exceeds
			// the depth.
			return Mathf.Clamp(3f * (Mathf.Sqrt(Front.G * deep) - Mathf.Sqrt(Front.G * Math.Max(deep + rise, Roller)))
				* Math.Max(age, 0f), 4f, 60f);
		}

		internal static float Shape(float behind, float rise, float deep, float age, out float white)
		{
			white = 0f;
			if (behind <= 0f)
				return 0f;
			if (rise < 0f)
			{
				float fan = Fan(rise, deep, age);
				if (behind >= fan)
					return 1f;
				return 0.5f * (1f - Mathf.Cos(Mathf.PI * behind / fan));
			}
			// Breaking blends in between Froude 1.4 and 1.6.
			float breaking = Mathf.SmoothStep(0f, 1f, (Froude(rise, deep) - 1.4f) / 0.2f);
			float shape = 0f;
			if (breaking < 1f)
			{
				float w = Wavelength(rise, deep);
				float front = 0.5f * w;
				float tail = Tail(rise) * w;
				if (behind < front)
					shape = (1f + (tail > 0f ? Crest : 0f)) * 0.5f * (1f - Mathf.Cos(Mathf.PI * behind / front));
				else
				{
					float past = behind - front;
					float k = 2f * Mathf.PI / w;
					// fade = w / ln(1 / Decay) makes the oscillation shrink by Decay each
					// wavelength, since exp(-w / fade) = 0.6. The sine term gives zero slope at
					// past = 0, where the shape is 1 + Crest, so it joins the top of the cosine
					// ramp without a kink.
					float fade = w / LogGrowth;
					if (past >= tail)
						shape = 1f;
					else
					{
						float taper = 1f;
						float span = Math.Min(w, tail);
						// The tail's last wavelength is faded by a raised cosine, so the shape
						// reaches 1 at `tail` without a step.
						if (past > tail - span)
							taper = 0.5f * (1f + Mathf.Cos(Mathf.PI * (past - (tail - span)) / span));
						shape = 1f + Crest * Mathf.Exp(-past / fade)
							* (Mathf.Cos(k * past) + Mathf.Sin(k * past) / (k * fade)) * taper;
					}
				}
			}
			if (breaking > 0f)
			{
				float roll = Math.Max(1f, 2f * rise);
				float roller;
				// The roller climbs to 1.1 over one roll length, then eases back to 1 over three
				// more.
				if (behind < roll)
					roller = 0.55f * (1f - Mathf.Cos(Mathf.PI * behind / roll));
				else
					roller = 1f + 0.05f * (1f + Mathf.Cos(Mathf.PI * Math.Min(behind - roll, 3f * roll) / (3f * roll)));
				shape += breaking * (roller - shape);
				// Foam ramps in over the first unit behind the front and fades out between 3 and 4
				// roll. For example, roll 2 gives full foam from 1 to 6 and none past 8.
				white = breaking * Mathf.Clamp01(behind) * Mathf.Clamp01((4f * roll - behind) / roll);
			}
			return shape;
		}

		private static readonly float LogDecay = Mathf.Log(Decay);
		private static readonly float LogGrowth = Mathf.Log(1f / Decay);
	}
}
