using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Dalvavo
{
    /// <summary>One pool found in the grid, carried in a book of its own.  It keeps a depth/volume table built once, the water it holds as an honest
    /// book, and the physics of its outlet.  The outlet is the neighbouring cell the flood broke out at - an ordinary cell, or one that another book is
    /// holding.</summary>
    internal sealed class FreeHollow
    {
        /// <summary>Over a weir the flow is 1.6 times the length times the head to the power three halves.</summary>
        internal const double DamWeirC = 1.6;

        public int Id;
        public int Book;
        public int[] Cells;
        public double[] E;
        public double H0, Dh;
        public double[] V;
        public double[] A;
        public double[] Out;
        public double Upper, Lower;
        public bool LowerIsSplit, Meets;
        public int Pour;
        public double PourWidth;
        public double Volume, Level;
        public double HandedIn, HandedBack;          // the two ends of the honest account, so each run can check it closes
        public double Brought;                       // what the grid has moved through the book while we are holding it
        public double Spilled;                       // what has gone out its lip over the run
        public double Seen;                          // the book's balance already accounted for

        // Bookkeeping for judging the water.
        public double Began, Ended;
        public string Why = "";
        public double WinT, WinD;                    // the start of the current window, and what has flowed through the book since

        internal double LevelOf(double v)            // from the table, which is kept strictly increasing
        {
            int n = V.Length;
            if (v <= V[0]) return H0;
            if (v >= V[n - 1]) return H0 + (n - 1) * Dh;
            int lo = 0, hi = n - 1;
            // This keeps V[lo] < v <= V[hi], which needs V strictly increasing so the division
            // below never meets zero.
            while (hi - lo > 1) { int m = (lo + hi) >> 1; if (V[m] < v) lo = m; else hi = m; }
            // For example, H0 10, Dh 0.01, V[3] 2, V[4] 4 and v 3 give 10 + 0.01*3.5 = 10.035.
            return H0 + Dh * (lo + (v - V[lo]) / (V[hi] - V[lo]));
        }

        internal double VolumeAt(double h)
        {
            // This is the inverse of LevelOf, clamped at both ends. h 10.035 gives r 3.5, halfway
            // between V[3] and V[4].
            double r = (h - H0) / Dh;
            if (r <= 0) return V[0];
            int i = (int)r;
            if (i >= V.Length - 1) return V[V.Length - 1];
            return V[i] + (V[i + 1] - V[i]) * (r - i);
        }

        internal double OutOf(double v)
        {
            double h = LevelOf(v);
            if (h <= Upper) return 0;
            // For example, PourWidth 2 and a head of 0.04 give 1.6*2*0.04*0.2 = 0.0256.
            return DamWeirC * PourWidth * (h - Upper) * Math.Sqrt(h - Upper);
        }
    }

    /// <summary>Looks at the grid, says which pools have sprung up over the holes in the terrain, hands the water of one over to a book of its own, and
    /// watches it until it spills, drains or comes to rest.  It lives on top of FreeGrid: it holds the owned cells at the pool's level, so Dalvavo does not
    /// carry the same water twice.</summary>
    internal sealed class FreeHollows
    {
        public readonly FreeGrid Grid;
        public readonly List<FreeHollow> Live = new List<FreeHollow>();
        public readonly List<FreeHollow> Done = new List<FreeHollow>();
        public readonly List<string> Log = new List<string>();

        // Water a hollow would have had to give up below empty.  It is reported, never added in as if it were the water the books put in.
        public double Overdrawn;
        public int Looks;
        public double LookSeconds;

        public double Speed = 48;
        public double HandOver = 60;       // if it would take longer than this to fill or drain, it is worth a book
        public double Every = 2;           // how often the surface is looked at
        public double Calm = 0.1;          // a pool at nearly rest over its whole extent
        public double Flat = 0.01;         // where its surface comes from is nearly flat
        public double MinArea = 16;        // a dimple smaller than this is not worth a book
        public double MinFlow = 0.001;     // below this the water is simply steady
        public double Rows = 0.01;         // the depth/volume table

        // Telling a pool from a joke.
        public double Near = 0.005;        // how close the surface has to be to the spill point before water poured out is counted as leaving

        // Whether the surface is looked at for new hollows at all.
        public bool Enabled = true;

        int[] owner;                       // zero for none, the hollow's id plus one for one
        int lives;
        double nextLook;

        /// <summary>
        /// stamp[k] == stampNow marks a cell as met by the current flood. Bumping stampNow in Flood
        /// clears every mark without touching the array.
        /// </summary>
        int[] stamp;
        int stampNow;

        /// <summary>
        /// The key is a flood's first cell. Each entry is {time, volume, cell count} from the last
        /// look that saw it.
        /// </summary>
        readonly Dictionary<int, double[]> seen = new Dictionary<int, double[]>();

        public FreeHollows(FreeGrid grid)
        {
            Grid = grid;
            owner = new int[grid.W * grid.H];
            stamp = new int[grid.W * grid.H];
        }

        // ---------------------------------------------------------------------------------------------------------------------------------- running

        /// <summary>One grid step and the ledger.  The grid is stepped first, so that the water it has brought through each of our books this step is
        /// booked as part of the hollow before anything is looked at.</summary>
        internal double Step(double dtMax)
        {
            double dt = Grid.Step(dtMax);
            Clocks(dt);

            if (Enabled && Grid.T >= nextLook)
            {
                long t0 = Stopwatch.GetTimestamp();
                Look();
                LookSeconds += (Stopwatch.GetTimestamp() - t0) / (double)Stopwatch.Frequency;
                Looks++;
                nextLook = Grid.T + Every;
            }
            return dt;
        }

        internal void Run(double until, double dtMax = 0.5, Action<FreeHollows> each = null)
        {
            // The 1e-9 keeps a rounding shortfall from leaving a last, vanishingly small step.
            while (Grid.T < until - 1e-9)
            {
                Step(Math.Min(dtMax, until - Grid.T));
                if (each != null) each(this);
            }
        }

        internal double Held()
        {
            double v = 0;
            foreach (var h in Live)
                v += h.Volume;
            return v;
        }

        internal double LevelAt(int k)
        {
            int o = owner[k];
            if (o != 0)
                foreach (var h in Live)
                    if (h.Id + 1 == o) return h.Level;
            // A cell whose owner is no longer in Live falls through to the grid's level.
            return Grid.Level(k);
        }

        internal bool Owned(int k) { return owner[k] != 0; }

        // ---------------------------------------------------------------------------------------------------------------------------------- the clocks

        /// <summary>Every step: the water the grid moved through the book is added to the hollow, what leaves over its outlet during the step is found
        /// implicitly, anything standing over the lip is poured out, and the hollow is handed back once it reaches its lip, drains down to its floor or
        /// is about to empty.</summary>
        void Clocks(double dt)
        {
            // The loop walks backward because HandBack removes from Live.
            for (int p = Live.Count - 1; p >= 0; p--)
            {
                var f = Live[p];
                var book = Grid.Books[f.Book];
                double actual = book.Out - book.In - f.Seen;
                f.Seen += actual;
                f.Brought += actual;
                f.WinD += actual;

                // A change in the book is scaled by Speed on the way in, and release is divided by
                // Speed on the way out. With Speed 48, a book change of 0.01 adds 0.48 here.
                double newVol = f.Volume + Speed * actual;

                // The outflow over the lip for the step, solved backward so the pool never overshoots it.
                double carried = newVol;
                if (newVol > 0 && f.Pour >= 0 && f.OutOf(newVol) > 0)
                {
                    double a = 0, b = newVol;
                    // This is a backward step: it finds g with g = newVol - Speed*dt*OutOf(g). The
                    // left side rises with g because the table is increasing, so fifty halvings of
                    // [0, newVol] narrow it to newVol/2^50.
                    for (int i = 0; i < 50; i++)
                    {
                        double g = 0.5 * (a + b);
                        if (g - newVol + Speed * dt * f.OutOf(g) > 0) b = g; else a = g;
                    }
                    carried = 0.5 * (a + b);
                }
                // The bisection stays inside [0, newVol], so this only happens when the book took
                // out more than the hollow held.
                if (carried < 0)
                {
                    Overdrawn -= carried;
                    carried = 0;
                }

                double release = newVol - carried;       // water that leaves over the outlet, to be told to the grid then and there

                f.Volume = carried;
                f.Level = f.LevelOf(carried);
                Cover(f);
                double brim = f.VolumeAt(f.Upper);
                if (f.Pour >= 0 && f.Volume > brim)      // the level meets the lip in the same breath as the water crosses it
                {
                    release += f.Volume - brim;
                    f.Volume = brim;
                    f.Level = f.LevelOf(brim);
                }

                if (release > 0)
                {
                    double h = release / Speed;
                    Grid.Pour(f.Pour, f.Book, h);
                    f.Spilled += h;
                    // The balance is read again after pouring, so whatever the pour did to the
                    // book is not counted as water brought on the next step.
                    f.Seen = book.Out - book.In;
                }

                string why = null;
                // The checks run in this order, so a hollow at its lip goes back as spill or merge
                // even while it is losing water. Meets, set by the flood, decides which of the
                // two.
                if (f.Level >= f.Upper - Near) why = f.Meets ? "merge" : "spill";
                else if (actual < 0 && f.Level <= f.Lower + Near) why = f.LowerIsSplit ? "split" : "drained";
                else if (actual < 0 && f.Volume < -3 * Speed * actual) why = "empty";
                if (why != null) HandBack(f, why);
            }

            // What has moved over it out-of-system: the bed has been cut under or built up into the water there, and the counts are no longer an answer -
            // this book or a neighbour - until we look again.
            if (Grid.Edited.Count > 0)
            {
                // This covers the 3x3 block around each edit. HandBack ignores a hollow already
                // gone, so a hollow met through several cells is handed back once.
                foreach (int c in Grid.Edited)
                {
                    int ic = c % Grid.W, jc = c / Grid.W;
                    for (int dj = -1; dj <= 1; dj++)
                        for (int di = -1; di <= 1; di++)
                        {
                            int i = ic + di, j = jc + dj;
                            if (i < 0 || j < 0 || i >= Grid.W || j >= Grid.H) continue;
                            var f = OwnerOf(Grid.Cell(i, j));
                            if (f != null) HandBack(f, "edit");
                        }
                }
                // The list is cleared here, so each edit is acted on only once.
                Grid.Edited.Clear();
            }
        }

        FreeHollow OwnerOf(int k)
        {
            int o = owner[k];
            if (o == 0) return null;
            foreach (var h in Live)
                if (h.Id + 1 == o) return h;
            return null;
        }

        // ---------------------------------------------------------------------------------------------------------------------------------- looking

        void Look()
        {
            // A hollow whose water has barely moved over a whole window is at rest and goes back to the grid.
            for (int p = Live.Count - 1; p >= 0; p--)
            {
                var f = Live[p];
                double dt = Grid.T - f.WinT;
                // Began equals WinT at taking, so no hollow is put to rest until one look has
                // restarted its window. After that it needs a full window of at least Every
                // seconds.
                if (dt >= Every && f.Began < f.WinT && Math.Abs(f.WinD) / dt < MinFlow)
                    HandBack(f, "rest");
                else { f.WinT = Grid.T; f.WinD = 0; }
            }

            var grid = Grid;
            int n = grid.W * grid.H;
            var module = new bool[n];
            for (int k = 0; k < n; k++)
                module[k] = grid.Flag[k] == 0 && grid.HeldBook[k] < 0 && grid.Depth[k] > 0.03 && grid.Speed(k) < Calm;

            var comp = new int[n];
            var claimed = new bool[n];
            int n0 = 0;
            var work = new Queue<int>();
            var regions = new List<List<int>>();
            for (int k0 = 0; k0 < n; k0++)
            {
                if (!module[k0] || comp[k0] != 0) continue;
                var reg = new List<int>();
                comp[k0] = ++n0;
                work.Enqueue(k0);
                while (work.Count > 0)
                {
                    int k = work.Dequeue();
                    reg.Add(k);
                    int i = k % grid.W, j = k / grid.W;
                    for (int s = 0; s < 4; s++)
                    {
                        double bed;
                        int n1 = Next(k, i, j, s, out bed);
                        if (n1 < 0 || !module[n1] || comp[n1] != 0) continue;
                        // Two cells join only when the face between them lies under both their
                        // levels, so the water connects over it.
                        if (bed >= Math.Min(grid.Level(k), grid.Level(n1))) continue;
                        comp[n1] = n0;
                        work.Enqueue(n1);
                    }
                }
                // For example, at Area 4 a region needs at least 4 cells to reach MinArea 16.
                if (reg.Count * grid.Area >= MinArea) regions.Add(reg);
            }

            // Lowest first, so that when two of them are the same hole it is the lower one that claims it.
            regions.Sort(delegate (List<int> a, List<int> b) { return Lowest(a).CompareTo(Lowest(b)); });

            var held = new HashSet<int>();
            foreach (var reg in regions)
            {
                bool taken = false;
                // A region with any cell that a lower flood already claimed is the same hole, and
                // is skipped.
                foreach (int k in reg)
                    if (claimed[k]) { taken = true; break; }
                if (taken) continue;
                double level = 0;
                foreach (int k in reg) level += grid.Level(k);
                level /= reg.Count;

                var f = Flood(reg, level, claimed);
                if (f == null) continue;
                // The first cell is the bottom the flood started from, so the same hole keeps the
                // same key from look to look.
                int id = f.Cells[0];
                held.Add(id);

                double vol = 0;
                foreach (int k in f.Cells) vol += grid.Depth[k];
                vol *= grid.Area;

                double[] was;
                bool known = seen.TryGetValue(id, out was);
                seen[id] = new double[] { grid.T, vol, f.Cells.Length };
                // seen is rewritten before this test, so even a sample that cannot be used becomes
                // the base for the next look. A rate is taken only when the last sample is between
                // 0.5 and 1.5 times Every old and the cell count is unchanged.
                if (!known || grid.T - was[0] > 1.5 * Every || grid.T - was[0] < 0.5 * Every || was[2] != f.Cells.Length) continue;
                double d = (vol - was[1]) / (grid.T - was[0]);
                if (f.Upper - level <= 2 * Near) continue;     // it reaches its lip: the water it puts out over that is leaving, not meeting it

                double h;
                // For example, a table volume of 300 at the lip, a current volume of 180 and a
                // rate of 1 give 120 s, which is over HandOver 60, so the hollow is taken.
                if (d > MinFlow) h = (Table(f, f.Upper) - vol) / d;
                else if (d < -MinFlow && level - f.Lower > 2 * Near) h = (vol - Table(f, f.Lower)) / -d;
                else continue;

                if (h > HandOver)
                    Take(f, d, level);
            }

            // Entries for holes not met on this look are dropped.
            var gone = new List<int>();
            foreach (var id in seen.Keys) if (!held.Contains(id)) gone.Add(id);
            foreach (int id in gone) seen.Remove(id);
        }

        double Lowest(List<int> region)
        {
            double z = double.MaxValue;
            foreach (int k in region) z = Math.Min(z, Grid.Ground[k]);
            return z;
        }

        /// <summary>The cell along one of its four sides, or -1 at the edge of the grid or where that cell is flagged, and the top of the bed on the face
        /// between the two.</summary>
        int Next(int c, int i, int j, int s, out double bed)
        {
            bed = double.PositiveInfinity;
            var grid = Grid;
            switch (s)
            {
                // BedX holds W-1 faces per row, and BedY holds W faces per row of faces between j
                // and j+1. bed is set even when the neighbour is flagged.
                case 0: if (i == 0) return -1; bed = grid.BedX[j * (grid.W - 1) + i - 1]; return grid.Flag[c - 1] == 0 ? c - 1 : -1;
                case 1: if (i == grid.W - 1) return -1; bed = grid.BedX[j * (grid.W - 1) + i]; return grid.Flag[c + 1] == 0 ? c + 1 : -1;
                case 2: if (j == 0) return -1; bed = grid.BedY[(j - 1) * grid.W + i]; return grid.Flag[c - grid.W] == 0 ? c - grid.W : -1;
                default: if (j == grid.H - 1) return -1; bed = grid.BedY[j * grid.W + i]; return grid.Flag[c + grid.W] == 0 ? c + grid.W : -1;
            }
        }

        /// <summary>The water the hollow's cells would hold with the surface standing level at h, counting only the cells the flood reached below it.</summary>
        double Table(FreeHollow f, double h)
        {
            double v = 0;
            for (int l = 0; l < f.Cells.Length; l++)
                if (f.E[l] < h) v += h - Grid.Ground[f.Cells[l]];
            return v * Grid.Area;
        }

        // -------------------------------------------------------------------------------------------------------------------------------- taking it

        void Take(FreeHollow f, double q, double eta)
        {
            f.Id = lives++;
            f.Book = Grid.BookOf(1000 + f.Id, "hollow " + f.Id);
            f.Level = eta;
            f.Began = Grid.T;
            f.WinT = Grid.T;

            var book = Grid.Books[f.Book];
            double before = book.Out - book.In;

            double H0 = double.MaxValue;
            foreach (int k in f.Cells) H0 = Math.Min(H0, Grid.Ground[k]);
            f.H0 = H0;
            f.Dh = Rows;
            // For example, H0 10, Upper 10.2 and Rows 0.01 give 71 rows, reaching 10.70, which is
            // 0.5 over the lip.
            int n = Math.Max(2, (int)Math.Ceiling((f.Upper + 0.5 - H0) / Rows) + 1);
            f.V = new double[n];
            f.A = new double[n];
            f.Out = new double[n];

            // The cells sorted by where their belt is, so the table is a running sum through them.
            var order = new int[f.Cells.Length];
            for (int l = 0; l < order.Length; l++) order[l] = l;
            // Ties are broken by index, so the same cells always give the same order.
            Array.Sort(order, delegate (int a, int b) { return f.E[a] != f.E[b] ? f.E[a].CompareTo(f.E[b]) : a.CompareTo(b); });

            int q2 = 0, held = 0;
            double floorSum = 0;
            for (int r = 0; r < n; r++)
            {
                double h = H0 + r * Rows;
                // A cell joins once its belt is below the row's level. V is then held*h minus the
                // sum of their grounds; the Max with H0 changes nothing, since H0 is the lowest
                // ground.
                while (q2 < order.Length && f.E[order[q2]] < h)
                {
                    floorSum += Math.Max(H0, Grid.Ground[f.Cells[order[q2]]]);
                    held++;
                    q2++;
                }
                f.V[r] = Math.Max(0, (held * h - floorSum) * Grid.Area);
                f.A[r] = held * Grid.Area;
                f.Out[r] = h <= f.Upper ? 0 : FreeHollow.DamWeirC * f.PourWidth * (h - f.Upper) * Math.Sqrt(h - f.Upper);
            }
            // The table is kept strictly increasing, so the level lookup never meets a flat step.
            for (int r = 1; r < n; r++)
                if (f.V[r] <= f.V[r - 1]) f.V[r] = f.V[r - 1] + 1e-9;

            // The owner is set before holding.
            foreach (int k in f.Cells) owner[k] = f.Id + 1;

            // The cells under the level are taken into the book, so the water standing in them is booked as the hollow's.
            for (int l = 0; l < f.Cells.Length; l++)
            {
                // A cell whose belt is at or over the level is skipped, unless Grid.Fault is
                // HoldBanks.
                if (f.E[l] >= f.Level && Grid.Fault != FreeFault.HoldBanks) continue;
                Grid.Hold(f.Cells[l], f.Book, double.NegativeInfinity);
            }

            // HandedIn is what the holds moved through the book, and it becomes the starting
            // volume. Seen is brought up to date so Clocks does not count it a second time.
            f.HandedIn = book.Out - book.In - before;
            f.Seen = book.Out - book.In;
            f.Volume = f.HandedIn;
            f.Level = f.LevelOf(f.Volume);
            Cover(f);
            Live.Add(f);

            Log.Add(string.Format(CultureInfo.InvariantCulture, "{0,8:0.0} s  hollow {1} over: {2} cells at {3:0.000} m, {4:0.000} m³, {5} {6:+0.000;-0.000} m³/s, up {7:0.000} low {8:0.000}{9}",
                Grid.T, f.Id, f.Cells.Length, f.Level, f.Volume, q > 0 ? "filling" : "draining", q, f.Upper, f.Lower,
                f.LowerIsSplit ? " (split)" : ""));
        }

        /// <summary>Holds the cells whose belt is under the hollow's level at that level and lets the others go dry.  Whatever the grid moves through the
        /// book while doing so is booked into the hollow.</summary>
        void Cover(FreeHollow f)
        {
            var grid = Grid;
            var book = grid.Books[f.Book];
            double b0 = book.Out - book.In;
            for (int l = 0; l < f.Cells.Length; l++)
            {
                int k = f.Cells[l];
                // This test is strict, so a belt exactly at the level stays dry.
                bool under = f.E[l] < f.Level;
                if (grid.HeldBook[k] < 0)
                {
                    if (under) grid.Hold(k, f.Book, f.Level);
                }
                else
                    grid.SetHeldLevel(k, under ? f.Level : double.NegativeInfinity);
            }
            double d = (book.Out - book.In) - b0;
            // The change is folded into Volume, HandedIn and Seen together, so the next Clocks
            // does not count it as brought and the account still closes.
            if (d != 0) { f.Volume += d; f.HandedIn += d; f.Seen += d; f.Level = f.LevelOf(f.Volume); }
        }

        void HandBack(FreeHollow f, string why)
        {
            var grid = Grid;
            // A hollow already handed back in this step, for example through several edited cells,
            // is left alone.
            if (!Live.Remove(f)) return;

            var depth = new double[f.Cells.Length];
            if (grid.Fault == FreeFault.HandBackByTable)
            {
                for (int l = 0; l < depth.Length; l++)
                    depth[l] = f.E[l] < f.Level ? Math.Max(f.Level - grid.Ground[f.Cells[l]], 0) : 0;
            }
            else
                Settle(f, f.Volume, depth);

            f.HandedBack = 0;
            for (int l = 0; l < depth.Length; l++)
            {
                int k = f.Cells[l];
                // Cells still held are released at their depth. Cells no longer held but given a
                // depth have it poured in through the book. Every cell loses its owner.
                if (grid.HeldBook[k] == f.Book) grid.Release(k, depth[l]);
                else if (depth[l] > 0) grid.Pour(k, f.Book, depth[l] * grid.Area);

                owner[k] = 0;
                f.HandedBack += depth[l] * grid.Area;
            }
            f.Ended = grid.T;
            f.Why = why;
            Done.Add(f);

            Log.Add(string.Format(CultureInfo.InvariantCulture, "{0,8:0.0} s  hollow {1} back ({2}): at {3:0.000} m, {4:0.000} m³ (handed over {5:0.000}, grid brought {6:+0.000;-0.000}, spilled {7:0.000})",
                grid.T, f.Id, why, f.Level, f.Volume, f.HandedIn, f.Brought, f.Spilled));
        }

        /// <summary>Lays the volume v out over the hollow's cells as depths: the level the table says holds it first, then whatever is left over spread
        /// level across the cells whose belt lies between that level and the next, and the last remainder put on the deepest cell, so what is handed
        /// back is exactly what was held.</summary>
        void Settle(FreeHollow f, double v, double[] depth)
        {
            var grid = Grid;
            double lo = f.H0, hi = f.H0 + (f.V.Length - 1) * f.Dh + 10;
            for (int i = 0; i < 200 && hi - lo > 0; i++)
            {
                double g = 0.5 * (lo + hi);
                if (g <= lo || g >= hi) break;
                // This leaves Table(lo) <= v < Table(hi). hi starts 10 over the top of the table
                // so that a volume past the table still falls inside the bracket. The loop stops
                // once the midpoint is no longer distinct.
                if (Table(f, g) > v) hi = g; else lo = g;
            }
            double level = 0;
            var pending = new List<int>();

            // Cells whose belt is under the level get the level over their own ground; those whose belt lies between the two bounds wait for the rest.
            for (int l = 0; l < depth.Length; l++)
            {
                double z = grid.Ground[f.Cells[l]];
                if (f.E[l] < lo)
                {
                    depth[l] = Math.Max(lo - z, 0);
                    level += depth[l] * grid.Area;
                }
                else if (f.E[l] <= hi)
                    pending.Add(l);
            }
            double w = v - level;
            if (w > 0 && pending.Count > 0)
            {
                // The rest stands level among the waiting cells alone, found by inverting their joint table over their own grounds.
                double top = double.MaxValue;
                // Bisect between the lowest ground among the waiting cells and hi.
                double glo = hi;
                foreach (int l in pending) top = Math.Min(top, grid.Ground[f.Cells[l]]);
                for (int i = 0; i < 200; i++)
                {
                    double g = 0.5 * (top + glo), s = 0;
                    if (g <= top || g >= glo) break;
                    foreach (int l in pending) s += Math.Max(g - grid.Ground[f.Cells[l]], 0);
                    if (s * grid.Area > w) glo = g; else top = g;
                }
                foreach (int l in pending)
                {
                    depth[l] = Math.Max(top - grid.Ground[f.Cells[l]], 0);
                    level += depth[l] * grid.Area;
                }
            }
            // The deepest cell takes whatever rounding leaves over. If the remainder is negative,
            // that cell is clamped at zero.
            int hi2 = 0;
            for (int l = 1; l < depth.Length; l++)
                if (depth[l] > depth[hi2]) hi2 = l;
            double left = v - level;
            depth[hi2] = Math.Max(0, depth[hi2] + left / grid.Area);
        }

        // ---------------------------------------------------------------------------------------------------------------------------------- flood

        /// <summary>Floods the hole under a calm region upward from its lowest bottom, cell by cell in order of the level the water must reach to get
        /// there, until the rising surface breaks out: into a cell another book holds, or down into a dry cell beyond the region.  A small dry dimple above
        /// the surface may be swallowed instead of ending the flood.  The level it breaks out at is the lip, and the lowest level worth draining to is the
        /// floor or, where a sizeable shelf stands apart, that shelf.</summary>
        FreeHollow Flood(List<int> region, double eta, bool[] claimed)
        {
            var grid = Grid;
            stampNow++;
            int start = region[0];
            foreach (int k in region)
                if (grid.Ground[k] < grid.Ground[start]) start = k;

            // Walk down through wet neighbours under the surface to the true bottom.
            bool moved = true;
            while (moved)
            {
                moved = false;
                int i = start % grid.W, j = start / grid.W;
                for (int s = 0; s < 4; s++)
                {
                    double bed;
                    int n1 = Next(start, i, j, s, out bed);
                    // The walk moves only to a wet, unheld, lower neighbour across a face more
                    // than 2 Flat under the surface. It stops when there is none.
                    if (n1 >= 0 && grid.HeldBook[n1] < 0 && grid.Depth[n1] > 0.0001 && grid.Ground[n1] < grid.Ground[start] && bed < eta - 2 * Flat)
                    {
                        start = n1;
                        moved = true;
                        break;
                    }
                }
            }

            var heap = new Heap();
            var cells = new List<int>();
            var es = new List<double>();
            heap.Push(grid.Ground[start], start);
            stamp[start] = stampNow;
            double upper = double.NaN;
            double water = 0;
            foreach (int k in region) water += grid.Depth[k] * grid.Area;
            // For example, a region holding 250 gives most 2.5, and anything holding 100 or less
            // gives 1.
            double most = Math.Max(1, 0.01 * water);
            int pour = -1;
            while (heap.Count > 0)
            {
                double e;
                int k;
                heap.Pop(out e, out k);
                // The flood stops here with no outlet (Pour stays -1), and Clocks never pours out
                // of such a hollow.
                if (e > eta + 5 || cells.Count > 250000) { upper = e; break; }
                if (grid.HeldBook[k] >= 0) { upper = e; pour = k; break; }
                // A ground below the key means the cell is reached only over a belt higher than
                // its ground. It is either the same water standing at the surface, or the water
                // would run down into it.
                if (grid.Ground[k] < e - 1e-9)
                {
                    bool under = e <= eta - 2 * Flat && grid.Depth[k] > 0.0001 && Math.Abs(grid.Level(k) - eta) <= 2 * Flat;
                    if (!under)
                    {
                        if (e > eta + Flat && Dimple(k, e, most, cells, es, heap)) continue;
                        upper = e;
                        pour = k;
                        break;
                    }
                }
                cells.Add(k);
                es.Add(e);
                Spread(k, e, heap);
            }
            if (cells.Count == 0 || double.IsNaN(upper)) return null;

            foreach (int k in cells) claimed[k] = true;
            var f = new FreeHollow
            {
                Cells = cells.ToArray(),
                E = es.ToArray(),
                Upper = upper,
                Pour = pour,
                PourWidth = grid.Dx,
                Meets = pour >= 0 && grid.HeldBook[pour] < 0 && grid.Depth[pour] > 0.03
            };

            // Shelves: water standing on cells that were reached only over a raised belt, summed by that belt.
            var shelves = new Dictionary<double, double>();
            double bottom = double.MaxValue;
            for (int l = 0; l < f.Cells.Length; l++)
            {
                double z = grid.Ground[f.Cells[l]];
                bottom = Math.Min(bottom, z);
                // A shelf cell has its belt under the surface but more than Near above its own
                // ground. Shelves are grouped by the exact belt value.
                if (f.E[l] <= eta && f.E[l] > z + Near)
                {
                    double v;
                    shelves.TryGetValue(f.E[l], out v);
                    shelves[f.E[l]] = v + (f.E[l] - z) * grid.Area;
                }
            }
            f.Lower = bottom + 2 * Near;
            foreach (var shelf in shelves)
                if (shelf.Value >= most && shelf.Key > f.Lower)
                {
                    f.Lower = shelf.Key;
                    f.LowerIsSplit = true;
                }
            return f;
        }

        void Spread(int c, double ec, Heap heap)
        {
            var grid = Grid;
            int i = c % grid.W, j = c / grid.W;
            for (int s = 0; s < 4; s++)
            {
                double bed;
                int n1 = Next(c, i, j, s, out bed);
                // A bed of 1000 or more is treated as a wall.
                if (n1 < 0 || stamp[n1] == stampNow || bed >= 1000) continue;
                stamp[n1] = stampNow;
                // The key is never below ec, so the levels popped never go down.
                heap.Push(Math.Max(ec, bed), n1);
            }
        }

        /// <summary>A small, dry, closed pocket below the level ec that the flood has come upon: if it holds no more than most, touches no held cell, no
        /// edge of the grid and nothing the flood has already met, it is taken into the hollow at that level and the flood goes on around it.</summary>
        bool Dimple(int c0, double ec, double most, List<int> cells, List<double> es, Heap heap)
        {
            var grid = Grid;
            var part = new List<int> { c0 };
            var inPart = new HashSet<int> { c0 };
            double room = 0;
            for (int p = 0; p < part.Count; p++)
            {
                int k = part[p];
                // The pocket is rejected once it is held, wet, or more than 64 cells.
                if (grid.HeldBook[k] >= 0 || grid.Depth[k] > 0.0001 || part.Count > 64) return false;
                room += (ec - grid.Ground[k]) * grid.Area;
                if (room > most) return false;
                int i = k % grid.W, j = k / grid.W;
                if (i == 0 || j == 0 || i == grid.W - 1 || j == grid.H - 1) return false;
                for (int s = 0; s < 4; s++)
                {
                    double bed;
                    int n1 = Next(k, i, j, s, out bed);
                    if (n1 < 0 || inPart.Contains(n1) || bed >= ec || grid.Ground[n1] >= ec) continue;
                    // Touching a cell the flood has already met means the pocket is not closed.
                    if (stamp[n1] == stampNow) return false;
                    inPart.Add(n1);
                    part.Add(n1);
                }
            }
            // Cells are stamped only once the pocket is accepted, so a rejected pocket can be met
            // again later in the same flood.
            foreach (int k in part)
            {
                stamp[k] = stampNow;
                cells.Add(k);
                es.Add(ec);
            }
            foreach (int k in part) Spread(k, ec, heap);
            return true;
        }

        /// <summary>A binary min-heap of cells by level, ties broken by cell index.</summary>
        sealed class Heap
        {
            public int Count;
            double[] key = new double[256];
            int[] cell = new int[256];

            public void Push(double k, int c)
            {
                if (Count == key.Length)
                {
                    Array.Resize(ref key, Count * 2);
                    Array.Resize(ref cell, Count * 2);
                }
                int a = Count++;
                while (a > 0)
                {
                    int up = (a - 1) >> 1;
                    if (!Less(k, c, key[up], cell[up])) break;
                    key[a] = key[up];
                    cell[a] = cell[up];
                    a = up;
                }
                key[a] = k;
                cell[a] = c;
            }

            /// <summary>
            /// The caller must check that Count &gt; 0 first.
            /// </summary>
            public void Pop(out double k, out int c)
            {
                k = key[0];
                c = cell[0];
                Count--;
                if (Count == 0) return;
                double lastKey = key[Count];
                int lastCell = cell[Count];
                int a = 0;
                while (true)
                {
                    int child = 2 * a + 1;
                    if (child >= Count) break;
                    if (child + 1 < Count && Less(key[child + 1], cell[child + 1], key[child], cell[child])) child++;
                    if (!Less(key[child], cell[child], lastKey, lastCell)) break;
                    key[a] = key[child];
                    cell[a] = cell[child];
                    a = child;
                }
                key[a] = lastKey;
                cell[a] = lastCell;
            }

            static bool Less(double ka, int ca, double kb, int cb)
            {
                // Ties go to the lower cell index, so the flood order is the same every run.
                return ka < kb || ka == kb && ca < cb;
            }
        }
    }
}
