/*
 * Simulates shallow water on a grid of square cells, keeping a depth and two unit-width momenta
 * per cell and advancing them with HLL fluxes across cell faces. Step calls Fluxes, which fills
 * the change arrays Dh, Dhu and Dhv for awake blocks, and then Advance, which applies them, feeds
 * sources and carries sleeping blocks forward. The grid is tiled into blocks of 16 by 16 cells
 * that sleep once their water stops changing. Water sent toward a sleeping block, by its
 * neighbours' faces or by the rim fluxes frozen when it fell asleep, collects as a pending volume
 * that is spread over the block when it wakes. Held cells keep a set level, and every volume that
 * enters or leaves the grid is booked, so the Stored total can be set against the Booked total.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Dalvavo
{
    /// <summary>
    /// A single-layer shallow-water grid. Runs without a game world.
    /// </summary>
    internal sealed class FreeGrid
    {
        internal const double G = 9.81;
        /// <summary>
        /// Depth at or below which a cell counts as dry: its momentum is zeroed and it is not
        /// counted as wet.
        /// </summary>
        internal const double Dry = 1.0e-4;
        /// <summary>
        /// Depth under which a front cell's flow into a dry neighbour is cancelled by Films.
        /// </summary>
        internal const double Wetting = 0.03;
        /// <summary>
        /// Courant number: Step keeps dt at or below Cfl*Dx divided by the fastest wave speed.
        /// </summary>
        internal const double Cfl = 0.45;

        /// <summary>Cells along one side of a block, the unit that sleeps and
        /// wakes.</summary>
        internal const int Block = 16;
        /// <summary>Seconds a block is watched before it may go to sleep.</summary>
        internal const double Window = 2.0;

        /// <summary>Ground given to masked cells. Any ground at or above it, or
        /// NaN, masks the cell.</summary>
        internal const double Outside = 1e3;
        internal const double Shut = double.PositiveInfinity;
        /// <summary>
        /// Bed value for a face that passes nothing. Beds writes it beside covered cells, and the
        /// face loops compare against it exactly.
        /// </summary>
        private const double NoFace = 1.7976931348623157e308;
        private const double Half = 0.5;

        /// <summary>
        /// Judge allows a block to sleep when its volume drifts by no more than SleepShare of its
        /// through-flow plus SleepFloor per unit of wet area, per second, capped at SleepCap per
        /// unit of wet area.
        /// </summary>
        internal const double SleepShare = 0.01;
        internal const double SleepFloor = 1e-6;
        internal const double SleepCap = 1e-5;

        /// <summary>
        /// Relative and absolute tolerance on a rim face's flux. Beyond it, Boundary wakes the
        /// sleeping neighbour and Judge keeps the block awake.
        /// </summary>
        internal const double FaceShare = 0.01;
        internal const double FaceFloor = 1e-6;

        /// <summary>A block whose cells moved further than this since its
        /// window started stays awake.</summary>
        internal const double Visible = 0.005;

        /// <summary>Depth a sleeping block may gather in pending water before
        /// it is woken.</summary>
        internal const double PendingWake = 1e-3;

        /// <summary>
        /// Cells across and up, and the number of blocks needed to cover them, rounded up.
        /// </summary>
        public readonly int W, H, BW, BH;
        /// <summary>
        /// Area turns a depth into a volume.
        /// </summary>
        public readonly double Dx, Area;
        /// <summary>
        /// Manning roughness used by the friction damping in Advance. A value of zero turns
        /// friction off.
        /// </summary>
        public double Manning = 0.035;

        /// <summary>Stops a thin film at a wet front from pushing water into
        /// a dry neighbour.</summary>
        public bool Wets = true;

        /// <summary>Water leaving over a face higher than its own ground passes
        /// at the depth and speed a weir allows.</summary>
        public bool Weirs = true;

        /// <summary>
        /// False makes Start wake every block and stops Judge from ever being called.
        /// </summary>
        public bool Sleeps = true;

        /// <summary>True leaves the outer rim without the wall pressure that
        /// otherwise closes it.</summary>
        public bool OpenEdges;
        /// <summary>
        /// Checked by name at several single points below, each of which swaps that one step for an
        /// alternative.
        /// </summary>
        public FreeFault Fault;

        /// <summary>
        /// Simulated time, steps taken, per-cell updates of open awake cells, and the last dt used.
        /// </summary>
        public double T;
        public long Steps;
        public long CellSteps;
        public double LastDt;

        /// <summary>
        /// Ledger of water entering and leaving the grid. Index 0 is the clip book made by the
        /// constructor.
        /// </summary>
        public readonly List<FreeBook> Books = new List<FreeBook>();
        public readonly List<FreeSource> Sources = new List<FreeSource>();

        /// <summary>Every cell whose ground or walls were edited, in edit
        /// order.</summary>
        public readonly List<int> Edited = new List<int>();

        // storage
        internal readonly double[] Ground, Depth, Hu, Hv;
        /// <summary>
        /// Net face flux into each cell per unit width for the current step. Advance scales it by
        /// dt/Dx. It is zero on sleeping cells between steps.
        /// </summary>
        internal readonly double[] Dh, Dhu, Dhv;
        /// <summary>Faces, not cells. WallX[j*(W-1)+i] sits between cells
        /// (i,j) and (i+1,j); WallY[j*W+i] sits between (i,j) and (i,j+1).</summary>
        internal readonly double[] WallX, WallY;
        /// <summary>
        /// Face bed: the higher of the two grounds and the wall top, or NoFace.
        /// </summary>
        internal readonly double[] BedX, BedY;
        /// <summary>
        /// 0 is an open cell, 1 is masked by its ground, and 2 is covered by Cover. Advance skips
        /// every cell whose flag is not 0.
        /// </summary>
        internal readonly byte[] Flag;

        /// <summary>Which book holds a cell's water, or -1. A held cell's depth
        /// is its held level minus the ground, and what flows in or out of it
        /// is booked instead of stored.</summary>
        internal readonly int[] HeldBook;
        /// <summary>
        /// Water surface a held cell is kept at.
        /// </summary>
        internal readonly double[] HeldLevel;

        // blocks and their sleep
        internal readonly byte[] Asleep;
        /// <summary>
        /// A pinned block is awake at start and is never put to sleep.
        /// </summary>
        internal readonly bool[] Pinned;
        /// <summary>
        /// Compact list of awake block indices, rebuilt by Awake whenever awakeDirty is set.
        /// </summary>
        private readonly int[] awake;
        private int awakeCount;
        private bool started;

        /// <summary>
        /// Volume owed to each sleeping block. Stored includes it, and it may be negative.
        /// </summary>
        private readonly double[] pending;
        /// <summary>
        /// Rate per second at which a sleeping block's pending changes, set by Net.
        /// </summary>
        private readonly double[] frozenNet;
        /// <summary>
        /// Sleep window state per block: the time it started, the volume at that time, the volume
        /// moved since then, this step's through-rate, and the wet area when the block fell asleep.
        /// </summary>
        private readonly double[] winStart, winV, thru, thruRate, sleepWet;
        /// <summary>
        /// Blocks holding a cell of a source with negative Q. These never sleep.
        /// </summary>
        private readonly bool[] hasSink;
        /// <summary>
        /// Marks a sleeping block already queued to wake in this step. Its touched cells then take
        /// water directly, and Boundary does not queue it twice.
        /// </summary>
        private readonly bool[] waking;
        /// <summary>
        /// Cell depths at the start of the window, used by Judge for the largest change.
        /// </summary>
        private readonly double[] snapH;
        /// <summary>
        /// Each rim face's inflow at the start of the window: 4*Block slots per block, side by
        /// side.
        /// </summary>
        private readonly double[] faceSnap;
        /// <summary>
        /// Latest flux on faces that lie on a block rim. Only Crossing and Boundary write them.
        /// </summary>
        private readonly double[] fx, fy;
        /// <summary>
        /// Rim fluxes captured when a block fell asleep.
        /// </summary>
        private readonly double[] frozenX, frozenY;
        /// <summary>
        /// Volume each held cell has given to, or taken from, its book since the window started.
        /// </summary>
        private readonly double[] accIn, accOut;
        private int[][] blockHeld;
        /// <summary>
        /// For a sleeping block: the books of its held cells and their In and Out rates.
        /// </summary>
        private readonly int[][] frozenBook;
        private readonly double[][] frozenIn;
        private readonly double[][] frozenOut;
        /// <summary>
        /// Fastest wave speed found in the current flux pass.
        /// </summary>
        private double smax;

        private bool awakeDirty = true;
        private bool heldDirty = true;
        /// <summary>
        /// Cells of sleeping blocks reached by Boundary this step. A corner cell can appear twice.
        /// </summary>
        private readonly List<int> touched = new List<int>();
        private readonly List<int> toWake = new List<int>();

        public FreeGrid(int w, int h, double dx, double[] ground)
        {
            W = w;
            H = h;
            Dx = dx;
            Area = dx * dx;
            int cells = w * h;
            Ground = new double[cells];
            Depth = new double[cells];
            Hu = new double[cells];
            Hv = new double[cells];
            Dh = new double[cells];
            Dhu = new double[cells];
            Dhv = new double[cells];
            Flag = new byte[cells];
            HeldBook = new int[cells];
            HeldLevel = new double[cells];
            snapH = new double[cells];
            accIn = new double[cells];
            accOut = new double[cells];
            // Each row has W-1 x-faces, and there are H-1 rows of y-faces.
            WallX = new double[h * (w - 1)];
            WallY = new double[(h - 1) * w];
            BedX = new double[WallX.Length];
            BedY = new double[WallY.Length];
            fx = new double[WallX.Length];
            fy = new double[WallY.Length];
            frozenX = new double[WallX.Length];
            frozenY = new double[WallY.Length];
            // Negative infinity means no wall, so the Math.Max in Beds ignores it.
            for (int f = 0; f < WallX.Length; f++) WallX[f] = double.NegativeInfinity;
            for (int f = 0; f < WallY.Length; f++) WallY[f] = double.NegativeInfinity;
            for (int k = 0; k < cells; k++)
            {
                double z = ground[k];
                // NaN or ground at or above Outside masks the cell, which then keeps ground
                // Outside and flag 1.
                bool masked = double.IsNaN(z) || z >= Outside;
                Ground[k] = masked ? Outside : z;
                Flag[k] = (byte)(masked ? 1 : 0);
                HeldBook[k] = -1;
            }
            // Rounds up. For example, w=40 gives BW=3, with the last block 8 cells wide.
            BW = (w + Block - 1) / Block;
            BH = (h + Block - 1) / Block;
            int blocks = BW * BH;
            Asleep = new byte[blocks];
            Pinned = new bool[blocks];
            awake = new int[blocks];
            pending = new double[blocks];
            frozenNet = new double[blocks];
            winStart = new double[blocks];
            winV = new double[blocks];
            thru = new double[blocks];
            thruRate = new double[blocks];
            sleepWet = new double[blocks];
            hasSink = new bool[blocks];
            waking = new bool[blocks];
            // Four sides of Block slots each, per block.
            faceSnap = new double[blocks * 4 * Block];
            frozenBook = new int[blocks][];
            frozenIn = new double[blocks][];
            frozenOut = new double[blocks][];
            // Each cell sets only its west and south faces, so this loop sets every face exactly
            // once.
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    Beds(i, j);
            // Created first, so Clip can always use index 0.
            BookOf(0L, "clip");
        }

        internal int BookOf(long key, string name)
        {
            // Matches on key and name together. A new pair is appended, so existing indices never
            // move.
            for (int n = 0; n < Books.Count; n++)
                if (Books[n].Key == key && Books[n].Name == name) return n;
            Books.Add(new FreeBook { Key = key, Name = name });
            return Books.Count - 1;
        }

        internal int Cell(int i, int j) { return j * W + i; }

        /// <summary>
        /// For example, with W=40 and BW=3, k=17*40+33 lies in block row 1 and block column 2,
        /// which is block 5.
        /// </summary>
        internal int BlockOf(int k) { return (k / W / Block) * BW + (k % W) / Block; }

        internal bool IsAwake(int b) { return Asleep[b] == 0; }

        internal void SetGround(int i, int j, double z)
        {
            int k = Cell(i, j);
            // Masked and covered cells keep their ground.
            if (Flag[k] != 0) return;
            Ground[k] = z;
            // These three calls refresh all four faces of (i,j). The west and south faces belong
            // to (i,j), the east face to (i+1,j), and the north face to (i,j+1).
            Beds(i, j); Beds(i + 1, j); Beds(i, j + 1);
            Edit(i, j);
        }

        /// <summary>A wall between (i,j) and its east or north neighbour.</summary>
        internal void SetWall(bool east, int i, int j, double top)
        {
            // East walls index WallX as j*(W-1)+i; north walls index WallY as j*W+i.
            if (east) WallX[j * (W - 1) + i] = top;
            else WallY[j * W + i] = top;
            Beds(i, j); Beds(i + 1, j); Beds(i, j + 1);
            Edit(i, j);
            // Also records the cell across the wall.
            Edit(east ? i + 1 : i, east ? j : j + 1);
        }

        internal void SetWalls(double[] wallX, double[] wallY)
        {
            // A null array leaves that direction's walls as they are.
            if (wallX != null) Array.Copy(wallX, WallX, WallX.Length);
            if (wallY != null) Array.Copy(wallY, WallY, WallY.Length);
            // Recomputes every face. Unlike SetWall, it adds nothing to Edited and wakes no block.
            for (int j = 0; j < H; j++)
                for (int i = 0; i < W; i++)
                    Beds(i, j);
        }

        private void Edit(int i, int j)
        {
            if (i < 0 || j < 0 || i >= W || j >= H) return;
            Edited.Add(Cell(i, j));
            if (Fault == FreeFault.NoWakeOnEdit) return;
            // Wakes the blocks of the cell and its eight neighbours, so an edit at a block edge
            // also wakes the block across it.
            for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    int x = i + di, y = j + dj;
                    if (x >= 0 && y >= 0 && x < W && y < H) Wake(BlockOf(Cell(x, y)));
                }
        }

        private void Beds(int i, int j)
        {
            if (i < 0 || j < 0 || i >= W || j >= H) return;
            int k = Cell(i, j);
            if (i > 0)
            {
                int f = j * (W - 1) + i - 1;
                // Either cell covered gives NoFace; otherwise water must rise over the higher
                // ground and the wall.
                BedX[f] = Flag[k] == 2 || Flag[k - 1] == 2 ? NoFace : Math.Max(Math.Max(Ground[k - 1], Ground[k]), WallX[f]);
            }
            if (j > 0)
            {
                int f = (j - 1) * W + i;
                BedY[f] = Flag[k] == 2 || Flag[k - W] == 2 ? NoFace : Math.Max(Math.Max(Ground[k - W], Ground[k]), WallY[f]);
            }
        }

        /// <summary>Closes a cell: it empties and none of its faces pass
        /// water.</summary>
        internal void Cover(int k)
        {
            // Flag 2 makes Beds write NoFace on all four faces, so the face loops skip them.
            Flag[k] = 2; Depth[k] = 0; Hu[k] = 0; Hv[k] = 0;
            int x = k % W, y = k / W;
            Beds(x, y); Beds(x + 1, y); Beds(x, y + 1);
        }

        /// <summary>
        /// On the first hold, the cell's volume is booked Out to the book, because Stored stops
        /// counting held cells. Holding again with the same book only moves the level, and a
        /// different book throws.
        /// </summary>
        internal void Hold(int k, int book, double level)
        {
            if (Flag[k] != 0) return;
            if (HeldBook[k] < 0)
            {
                double v = Depth[k] * Area;
                Books[book].Out += v;
                Books[book].StepOut += v;
            }
            else if (HeldBook[k] != book)
            {
                throw new InvalidOperationException("FreeGrid.Hold: a cell held by another key");
            }
            HeldBook[k] = book;
            HeldLevel[k] = level;
            Depth[k] = Math.Max(level - Ground[k], 0);
            Hu[k] = 0; Hv[k] = 0;
            // Makes HeldLists rebuild the per-block lists before the next flux pass.
            heldDirty = true;
            Wake(BlockOf(k));
        }

        /// <summary>
        /// Returns a held cell to the grid with the given depth, booking that volume In to its
        /// book. Momentum restarts at zero.
        /// </summary>
        internal void Release(int k, double depth)
        {
            int book = HeldBook[k];
            if (book < 0) return;
            HeldBook[k] = -1;
            Depth[k] = depth;
            Hu[k] = 0; Hv[k] = 0;
            Books[book].In += depth * Area;
            Books[book].StepIn += depth * Area;
            heldDirty = true;
            Wake(BlockOf(k));
        }

        internal void SetHeldLevel(int k, double level)
        {
            // Only the depth shown changes, and nothing is booked, because held water is not part
            // of Stored.
            if (HeldBook[k] < 0 || HeldLevel[k] == level) return;
            HeldLevel[k] = level;
            Depth[k] = Math.Max(level - Ground[k], 0);
            if (Asleep[BlockOf(k)] != 0) Wake(BlockOf(k));
        }

        /// <summary>
        /// Adds v volume at cell k, booked In to book. In a held cell, the volume passes straight
        /// to the holder as Out and the depth stays the same.
        /// </summary>
        internal void Pour(int k, int book, double v)
        {
            Books[book].In += v;
            Books[book].StepIn += v;
            int held = HeldBook[k];
            if (held >= 0)
            {
                Books[held].Out += v;
                Books[held].StepOut += v;
                return;
            }
            Depth[k] += v / Area;
            Wake(BlockOf(k));
        }

        /// <summary>
        /// Q is a volume per second that Feed splits among the cells. A negative Q is a sink, and
        /// its blocks never sleep.
        /// </summary>
        internal int AddSource(int book, int[] cells, double q)
        {
            Sources.Add(new FreeSource { Book = book, Cells = cells, Q = q });
            Marks();
            foreach (int k in cells) Wake(BlockOf(k));
            return Sources.Count - 1;
        }

        internal void SetSource(int s, double q)
        {
            // An unchanged rate neither recomputes the sink marks nor wakes anything.
            if (Sources[s].Q == q) return;
            Sources[s].Q = q;
            Marks();
            foreach (int k in Sources[s].Cells) Wake(BlockOf(k));
        }

        private void Marks()
        {
            // Rebuilt from scratch, so a sink set to zero or positive frees its blocks.
            Array.Clear(hasSink, 0, hasSink.Length);
            foreach (FreeSource source in Sources)
                if (source.Q < 0)
                    foreach (int k in source.Cells) hasSink[BlockOf(k)] = true;
        }

        /// <summary>
        /// Volume the grid holds: depths of open, unheld cells times Area, plus every pending
        /// volume.
        /// </summary>
        internal double Stored()
        {
            double sum = 0;
            for (int k = 0; k < Depth.Length; k++)
                if (Flag[k] == 0 && HeldBook[k] < 0) sum += Depth[k];
            sum *= Area;
            for (int b = 0; b < pending.Length; b++) sum += pending[b];
            return sum;
        }

        internal double Booked()
        {
            double sum = 0;
            // Includes the clip book, which records water added whenever a depth would have gone
            // negative.
            foreach (FreeBook book in Books) sum += book.In - book.Out;
            return sum;
        }

        internal double Step(double dtMax)
        {
            double s = Fluxes();
            // For example, Dx=2 and s=3 give at most 0.45*2/3 = 0.3 s. With no wave (s=0), dtMax
            // is used.
            double dt = s > 0 ? Math.Min(dtMax, Cfl * Dx / s) : dtMax;
            Advance(dt);
            return dt;
        }

        internal void Run(double until, double dtMax = 0.5, Action<FreeGrid> each = null)
        {
            // The 1e-9 tolerance avoids a final step of rounding size. Each step is limited to the
            // time left, so T lands on until.
            while (T < until - 1e-9)
            {
                Step(Math.Min(dtMax, until - T));
                if (each != null) each(this);
            }
        }

        /// <summary>
        /// Must run before each Advance. It starts the sleep state once, and rebuilds the held
        /// lists and awake list if needed. It then zeroes the change arrays and through-rates of
        /// every awake block before any face writes. A face adds to cells of two blocks, so
        /// clearing a block after its neighbour's faces would erase their share.
        /// </summary>
        internal double Fluxes()
        {
            if (!started) Start();
            if (heldDirty) HeldLists();
            if (awakeDirty) Awake();
            smax = 0;
            for (int n = 0; n < awakeCount; n++)
            {
                int b = awake[n];
                int i0, i1, j0, j1;
                Bounds(b, out i0, out i1, out j0, out j1);
                thruRate[b] = 0;
                for (int j = j0; j < j1; j++)
                {
                    int from = j * W + i0, to = j * W + i1;
                    Array.Clear(Dh, from, to - from);
                    Array.Clear(Dhu, from, to - from);
                    Array.Clear(Dhv, from, to - from);
                }
            }
            for (int n = 0; n < awakeCount; n++) Faces(awake[n]);
            return smax;
        }

        /// <summary>
        /// Half-open cell range [i0,i1) by [j0,j1) of block b, trimmed at the grid edge.
        /// </summary>
        private void Bounds(int b, out int i0, out int i1, out int j0, out int j1)
        {
            i0 = b % BW * Block;
            j0 = b / BW * Block;
            i1 = Math.Min(i0 + Block, W);
            j1 = Math.Min(j0 + Block, H);
        }

        /// <summary>
        /// Computes each face once per step. A block does its inner faces and its east and north
        /// rims, and does its west or south rim only when the block there sleeps. An awake west or
        /// south neighbour does that face as its own east or north rim.
        /// </summary>
        private void Faces(int b)
        {
            int i0, i1, j0, j1;
            Bounds(b, out i0, out i1, out j0, out j1);
            int bx = b % BW, by = b / BW;
            bool westAsleep = i0 > 0 && Asleep[b - 1] != 0;
            bool hasEast = i1 < W;
            bool eastAwake = hasEast && Asleep[b + 1] == 0;
            bool southAsleep = j0 > 0 && Asleep[b - BW] != 0;
            bool hasNorth = j1 < H;
            bool northAwake = hasNorth && Asleep[b + BW] == 0;
            int rx = W - 1;
            for (int j = j0; j < j1; j++)
            {
                int row = j * W;
                if (westAsleep) Boundary(row + i0 - 1, row + i0, j * rx + i0 - 1, true, b - 1, true);
                for (int i = i0; i < i1 - 1; i++)
                {
                    double zf = BedX[j * rx + i];
                    if (zf != NoFace) Face(row + i, row + i + 1, zf, Hu, Hv, Dhu, Dhv);
                }
                if (hasEast)
                {
                    if (eastAwake) Crossing(row + i1 - 1, row + i1, j * rx + i1 - 1, true, b, b + 1);
                    else Boundary(row + i1 - 1, row + i1, j * rx + i1 - 1, true, b + 1, false);
                }
            }
            for (int i = i0; i < i1; i++)
            {
                if (southAsleep) Boundary((j0 - 1) * W + i, j0 * W + i, (j0 - 1) * W + i, false, b - BW, true);
                for (int j = j0; j < j1 - 1; j++)
                {
                    double zf = BedY[j * W + i];
                    if (zf != NoFace) Face(j * W + i, (j + 1) * W + i, zf, Hv, Hu, Dhv, Dhu);
                }
                if (hasNorth)
                {
                    if (northAwake) Crossing((j1 - 1) * W + i, j1 * W + i, (j1 - 1) * W + i, false, b, b + BW);
                    else Boundary((j1 - 1) * W + i, j1 * W + i, (j1 - 1) * W + i, false, b + BW, false);
                }
            }
            // Without OpenEdges, rim cells get the wall pressure 0.5*g*h² that an outer face would
            // supply. The sign points inward on each side. Only blocks at the grid edge do this.
            if (OpenEdges) return;
            if (bx == 0)
                for (int j = j0; j < j1; j++)
                    Dhu[j * W] += Half * G * Depth[j * W] * Depth[j * W];
            if (i1 == W)
                for (int j = j0; j < j1; j++)
                {
                    int k = j * W + W - 1;
                    Dhu[k] -= Half * G * Depth[k] * Depth[k];
                }
            if (by == 0)
                for (int i = i0; i < i1; i++)
                    Dhv[i] += Half * G * Depth[i] * Depth[i];
            if (j1 == H)
                for (int i = i0; i < i1; i++)
                {
                    int k = (H - 1) * W + i;
                    Dhv[k] -= Half * G * Depth[k] * Depth[k];
                }
        }

        /// <summary>
        /// A rim face between two awake blocks. Its flux is kept for the rim snapshots, and its
        /// volume rate counts toward both blocks' through-flow.
        /// </summary>
        private void Crossing(int l, int r, int f, bool x, int bl, int br)
        {
            double zf = x ? BedX[f] : BedY[f];
            double flux = zf == NoFace ? 0 : x ? Face(l, r, zf, Hu, Hv, Dhu, Dhv) : Face(l, r, zf, Hv, Hu, Dhv, Dhu);
            if (x) fx[f] = flux;
            else fy[f] = flux;
            double rate = Math.Abs(flux) * Dx;
            thruRate[bl] += rate;
            thruRate[br] += rate;
        }

        /// <summary>
        /// Face between an awake cell and a cell of the sleeping block other; otherLow says whether
        /// the sleeper is on the west or south side. The flux uses both cells' current state. The
        /// sleeper's cell joins touched so Advance routes its share, and only the awake block's
        /// through-rate grows.
        /// </summary>
        private void Boundary(int l, int r, int f, bool x, int other, bool otherLow)
        {
            double zf = x ? BedX[f] : BedY[f];
            if (zf == NoFace) return;
            double flux = x ? Face(l, r, zf, Hu, Hv, Dhu, Dhv) : Face(l, r, zf, Hv, Hu, Dhv, Dhu);
            double frozen;
            if (x)
            {
                fx[f] = flux;
                frozen = frozenX[f];
            }
            else
            {
                fy[f] = flux;
                frozen = frozenY[f];
            }
            int own = otherLow ? r : l;
            thruRate[BlockOf(own)] += Math.Abs(flux) * Dx;
            touched.Add(otherLow ? l : r);
            // Queues a wake when the flux leaves its frozen value. For example, frozen 0.2 allows
            // a change of up to 0.002+1e-6.
            if (!waking[other] && Math.Abs(flux - frozen) > FaceShare * Math.Abs(frozen) + FaceFloor)
            {
                waking[other] = true;
                toWake.Add(other);
            }
        }

        /// <summary>
        /// Each side's depth is first lowered to the face bed by Side, and the HLL solver runs on
        /// those face depths. The push terms add the pressure difference between a cell's own depth
        /// and its face depth, so water at rest over uneven ground sees balanced forces. Returns
        /// the mass flux per unit width, positive from l to r. For y faces, the caller swaps normal
        /// and tangential arrays.
        /// </summary>
        private double Face(int l, int r, double zf, double[] qn, double[] qt, double[] dn, double[] dtr)
        {
            double hl = Depth[l], hr = Depth[r];
            if (hl <= 0 && hr <= 0) return 0;
            // Two held cells exchange nothing, since neither stores what it gets.
            if (HeldBook[l] >= 0 && HeldBook[r] >= 0) return 0;
            double ul, vl, pushL;
            double fl = Side(hl, qn[l], qt[l], Ground[l], zf, 1, Weirs, out ul, out vl, out pushL);
            double ur, vr, pushR;
            double fr = Side(hr, qn[r], qt[r], Ground[r], zf, -1, Weirs, out ur, out vr, out pushR);
            double fh = 0, fm = 0, ft = 0;
            // When neither side reaches above the face bed, only the push terms act.
            if (fl > 0 || fr > 0)
            {
                double s = Hll(fl, ul, vl, fr, ur, vr, Fault, out fh, out fm, out ft);
                if (s > smax) smax = s;
                // A thin front would push water into a dry cell. The exchange is dropped, and each
                // side instead feels the full pressure of its depth, as against a wall.
                if (Wets && Fault != FreeFault.NoWetting && Films(fh, hl, hr))
                {
                    fh = 0; fm = 0; ft = 0;
                    pushL = Half * G * hl * hl;
                    pushR = Half * G * hr * hr;
                }
            }
            if (Fault == FreeFault.NoBedCorrection)
            {
                pushL = 0;
                pushR = 0;
            }
            Dh[l] -= fh; Dh[r] += fh;
            dn[l] -= fm + pushL; dn[r] += fm + pushR;
            dtr[l] -= ft; dtr[r] += ft;
            return fh;
        }

        /// <summary>
        /// True when the flux runs from a side thinner than Wetting into a side at or below Dry.
        /// For example, fh&gt;0, hl=0.02 and hr=0 give true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool Films(double fh, double hl, double hr)
        {
            if (fh > 0) return hl < Wetting && hr <= Dry;
            return fh < 0 && hr < Wetting && hl <= Dry;
        }

        /// <summary>
        /// Face state for one side. hf is the water surface above the face bed, never below zero.
        /// toward is +1 on the left and -1 on the right, so ui&gt;0 means flow toward the face. For
        /// example, ground 1.0, depth 0.5 and face bed 1.2 give hf=0.3 and push
        /// 0.5*9.81*(0.25-0.09), about 0.785.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static double Side(double h, double qn, double qt, double z, double zf, double toward, bool weirs, out double u, out double v, out double push)
        {
            double hf = z + h - zf;
            if (hf < 0) hf = 0;
            u = 0;
            v = 0;
            // Dry or nearly dry sides carry no velocity.
            if (h > Dry)
            {
                u = qn / h;
                v = qt / h;
                double ui = u * toward;
                // Flow climbing onto a raised face takes the crest depth and speed from Rise. push
                // then also carries the momentum lost between the cell and the crest.
                if (weirs && ui > 0 && zf > z)
                {
                    double uf = ui;
                    hf = Rise(h, ui, zf - z, ref uf);
                    push = h * ui * ui - hf * uf * uf + Half * G * (h * h - hf * hf);
                    u = uf * toward;
                    return hf;
                }
            }
            push = Half * G * (h * h - hf * hf);
            return hf;
        }

        /// <summary>
        /// Depth at a crest rise above the ground, found by keeping the energy d + q²/(2g d²) equal
        /// to the head. uFace is set to the matching speed, which keeps the discharge h*u.
        /// </summary>
        private static double Rise(double h, double u, double rise, ref double uFace)
        {
            // q2 is the squared unit discharge over 2g, and head is the energy left above the
            // crest.
            double q2 = h * u * h * u / (2 * G);
            double head = h + u * u / (2 * G) - rise;
            if (head <= 0)
            {
                uFace = 0;
                return 0;
            }
            // 2*q2 equals q²/g, so crit is the critical depth.
            double crit = Cbrt(2 * q2);
            double d;
            // Head up to 1.5 times the critical depth means the crest runs critical, at two thirds
            // of the head. For example, head 0.3 gives d=0.2 and uFace about 1.40.
            if (head <= 1.5 * crit)
            {
                d = 2 * head / 3;
                uFace = Math.Sqrt(G * d);
            }
            else
            {
                // Starts on the subcritical or supercritical branch matching the approach Froude
                // number, then applies Newton steps, at most 12.
                d = u * u < G * h ? head : h * u / Math.Sqrt(2 * G * head);
                for (int n = 0; n < 12; n++)
                {
                    double step = (d + q2 / (d * d) - head) / (1 - 2 * q2 / (d * d * d));
                    d -= step;
                    if (Math.Abs(step) < 1e-9 * d) break;
                }
                uFace = h * u / d;
            }
            // The crest never gets deeper than the cell itself.
            if (d > h)
            {
                d = h;
                uFace = u;
            }
            return d;
        }

        /// <summary>
        /// HLL flux for one face. A side with zero depth uses the dry-front speeds ul+2cl or
        /// ur-2cr. Tangential momentum is carried upwind by the sign of the mass flux. Returns the
        /// largest wave speed, which feeds the time-step limit.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static double Hll(double hL, double ul, double vl, double hR, double ur, double vr, FreeFault fault, out double fh, out double fm, out double ft)
        {
            double cl = Math.Sqrt(G * hL);
            double cr = Math.Sqrt(G * hR);
            double sl, sr;
            if (hR <= 0)
            {
                sl = ul - cl;
                sr = ul + 2 * cl;
            }
            else if (hL <= 0)
            {
                sl = ur - 2 * cr;
                sr = ur + cr;
            }
            else
            {
                sl = Math.Min(ul - cl, ur - cr);
                sr = Math.Max(ul + cl, ur + cr);
            }
            // Normally the pressure term is 0.5*g*h²; PressureFull doubles it.
            double p = fault == FreeFault.PressureFull ? G : Half * G;
            double ql = hL * ul;
            double qr = hR * ur;
            double ml = hL * ul * ul + p * hL * hL;
            double mr = hR * ur * ur + p * hR * hR;
            // All waves moving one way means the upwind side's flux is used as it stands.
            if (sl >= 0)
            {
                fh = ql;
                fm = ml;
            }
            else if (sr <= 0)
            {
                fh = qr;
                fm = mr;
            }
            else
            {
                double span = sr - sl;
                fh = (sr * ql - sl * qr + sl * sr * (hR - hL)) / span;
                fm = (sr * ml - sl * mr + sl * sr * (hR * ur - hL * ul)) / span;
            }
            ft = fh * (fh > 0 ? vl : vr);
            return Math.Max(Math.Abs(sl), Math.Abs(sr));
        }

        /// <summary>
        /// Applies one step of length dt, using the Dh arrays and through-rates left by the Fluxes
        /// call before it. The order is: awake cells, sleeping cells touched by rim faces, sources,
        /// sleeping-block rates, time, sleep tests, and then queued wakes. A block therefore
        /// changes state only at the end of a step.
        /// </summary>
        internal void Advance(double dt)
        {
            double r = dt / Dx;
            foreach (FreeBook book in Books)
            {
                // StepIn and StepOut hold only this step's exchange.
                book.StepIn = 0;
                book.StepOut = 0;
            }
            // Semi-implicit Manning damping: momentum is divided by 1 + dt*g*n²*|u|/h^(4/3), which
            // slows flow but never reverses it. For example, n=0.035, dt=0.1, h=1 and |u|=1 give a
            // divisor of about 1.0012.
            double friction = dt * G * Manning * Manning;
            for (int n = 0; n < awakeCount; n++)
            {
                int b = awake[n];
                int i0, i1, j0, j1;
                Bounds(b, out i0, out i1, out j0, out j1);
                double moved = thruRate[b] * dt;
                for (int j = j0; j < j1; j++)
                {
                    for (int k = j * W + i0, end = j * W + i1; k < end; k++)
                    {
                        if (Flag[k] != 0) continue;
                        CellSteps++;
                        int held = HeldBook[k];
                        // A held cell's net inflow is booked Out, or its net outflow In, and also
                        // summed per cell for Sleep. Its depth goes back to the held level.
                        if (held >= 0)
                        {
                            double v = r * Dh[k] * Area;
                            FreeBook book = Books[held];
                            if (v > 0)
                            {
                                book.Out += v;
                                book.StepOut += v;
                                accOut[k] += v;
                            }
                            else
                            {
                                book.In -= v;
                                book.StepIn -= v;
                                accIn[k] -= v;
                            }
                            moved += Math.Abs(v);
                            Depth[k] = Math.Max(HeldLevel[k] - Ground[k], 0);
                            Hu[k] = 0;
                            Hv[k] = 0;
                        }
                        else
                        {
                            double h = Depth[k] + r * Dh[k];
                            double hu = Hu[k] + r * Dhu[k];
                            double hv = Hv[k] + r * Dhv[k];
                            // The missing volume is booked In to book 0 by Clip, keeping Stored
                            // level with Booked.
                            if (h < 0)
                            {
                                Clip(-h);
                                h = 0;
                            }
                            // With Fault set to FilmLost, cells shallower than Wetting lose
                            // PendingWake*dt of depth.
                            if (Fault == FreeFault.FilmLost && h < Wetting)
                                h = Math.Max(0, h - PendingWake * dt);
                            if (h > Dry)
                            {
                                double speed = Math.Sqrt(hu * hu + hv * hv) / h;
                                if (speed > 0 && friction > 0)
                                {
                                    // h*Cbrt(h) is h^(4/3).
                                    double damp = 1 / (1 + friction * speed / (h * Cbrt(h)));
                                    hu *= damp;
                                    hv *= damp;
                                }
                            }
                            else
                            {
                                hu = 0;
                                hv = 0;
                            }
                            Depth[k] = h;
                            Hu[k] = hu;
                            Hv[k] = hv;
                        }
                    }
                }
                thru[b] += moved;
            }
            // Settles the sleeping cells that Boundary reached. Their momentum change is dropped.
            // Zeroing each entry means a corner cell listed twice is counted once. Unless its
            // block is queued to wake, the volume goes to pending instead of the cell.
            foreach (int k in touched)
            {
                double dh = r * Dh[k];
                Dh[k] = 0;
                Dhu[k] = 0;
                Dhv[k] = 0;
                if (dh == 0) continue;
                int b = BlockOf(k);
                if (!waking[b])
                {
                    pending[b] += dh * Area;
                    continue;
                }
                int held = HeldBook[k];
                if (held >= 0)
                {
                    double v = dh * Area;
                    FreeBook book = Books[held];
                    if (v > 0)
                    {
                        book.Out += v;
                        book.StepOut += v;
                    }
                    else
                    {
                        book.In -= v;
                        book.StepIn -= v;
                    }
                }
                else
                {
                    double h = Depth[k] + dh;
                    if (h < 0)
                    {
                        Clip(-h);
                        h = 0;
                    }
                    Depth[k] = h;
                }
            }
            touched.Clear();
            Feed(dt);
            // Each sleeping block runs on its frozen rates. Held-cell exchange is booked, and the
            // net rim and held flow is added to pending. It wakes once |pending| passes
            // PendingWake depth over its wet area at sleep, or over at least one cell. For
            // example, 20 wet cells of area 1 allow 0.02.
            for (int b = 0; b < Asleep.Length; b++)
            {
                if (Asleep[b] == 0) continue;
                int[] books = frozenBook[b];
                if (books != null)
                {
                    for (int n = 0; n < books.Length; n++)
                    {
                        FreeBook book = Books[books[n]];
                        double vin = frozenIn[b][n] * dt;
                        double vout = frozenOut[b][n] * dt;
                        book.In += vin;
                        book.StepIn += vin;
                        book.Out += vout;
                        book.StepOut += vout;
                    }
                }
                if (Fault != FreeFault.PendingDropped) pending[b] += frozenNet[b] * dt;
                if (Math.Abs(pending[b]) > PendingWake * Math.Max(sleepWet[b], Area)) toWake.Add(b);
            }
            T += dt;
            LastDt = dt;
            Steps++;
            // Each awake block is judged once its window has run Window seconds.
            if (Sleeps)
            {
                for (int n = 0; n < awakeCount; n++)
                {
                    int b = awake[n];
                    if (T - winStart[b] >= Window) Judge(b);
                }
            }
            // Clears the marks Boundary set, then wakes each queued block. Wake ignores blocks
            // already awake, so repeats are harmless.
            foreach (int b in toWake)
            {
                waking[b] = false;
                Wake(b);
            }
            toWake.Clear();
        }

        /// <summary>
        /// Books water created when a depth was raised to zero.
        /// </summary>
        private void Clip(double made)
        {
            FreeBook book = Books[0];
            book.In += made * Area;
            book.StepIn += made * Area;
        }

        /// <summary>
        /// Splits each source's Q*dt evenly over its cells; for example, Q=0.6 and dt=0.5 over 3
        /// cells give 0.1 each. Inflow to a held cell passes to its book, and inflow to a sleeping
        /// block goes to pending. An unheld sink cell gives at most its own volume, and only what
        /// it gives is booked Out. A held one is supplied by its holder.
        /// </summary>
        private void Feed(double dt)
        {
            foreach (FreeSource source in Sources)
            {
                if (source.Q == 0) continue;
                FreeBook book = Books[source.Book];
                int count = source.Cells.Length;
                // SourceNotShared gives every cell the full Q*dt.
                double v = source.Q * dt / (Fault == FreeFault.SourceNotShared ? 1 : count);
                foreach (int k in source.Cells)
                {
                    int held = HeldBook[k];
                    if (v > 0)
                    {
                        book.In += v;
                        book.StepIn += v;
                        if (held >= 0)
                        {
                            Books[held].Out += v;
                            Books[held].StepOut += v;
                        }
                        else if (Asleep[BlockOf(k)] == 0)
                        {
                            Depth[k] += v / Area;
                        }
                        else
                        {
                            pending[BlockOf(k)] += v;
                        }
                    }
                    else
                    {
                        double take = -v;
                        if (held >= 0)
                        {
                            Books[held].In += take;
                            Books[held].StepIn += take;
                        }
                        else
                        {
                            take = Math.Min(take, Depth[k] * Area);
                            Depth[k] -= take / Area;
                        }
                        book.Out += take;
                        book.StepOut += take;
                    }
                }
            }
        }

        /// <summary>
        /// Cube root for positive h. Integer arithmetic on the bit pattern gives a first guess, and
        /// three Newton steps on c³=h refine it.
        /// </summary>
        internal static double Cbrt(double h)
        {
            double c = BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(h) / 3L + 3071306045661749710L);
            c -= (c * c * c - h) / (3 * c * c);
            c -= (c * c * c - h) / (3 * c * c);
            c -= (c * c * c - h) / (3 * c * c);
            return c;
        }

        /// <summary>
        /// Runs before the first flux pass. A block starts awake if a source touches it, it is
        /// pinned, or it has an open cell with depth above zero or a held cell. The rest start
        /// asleep, unless Sleeps is false.
        /// </summary>
        private void Start()
        {
            started = true;
            bool[] fed = new bool[Asleep.Length];
            foreach (FreeSource source in Sources)
                foreach (int k in source.Cells)
                    fed[BlockOf(k)] = true;
            for (int b = 0; b < Asleep.Length; b++)
            {
                int i0, i1, j0, j1;
                Bounds(b, out i0, out i1, out j0, out j1);
                bool busy = fed[b] || Pinned[b];
                for (int j = j0; j < j1 && !busy; j++)
                {
                    for (int k = j * W + i0; k < j * W + i1; k++)
                    {
                        if (Flag[k] == 0 && (Depth[k] > 0 || HeldBook[k] >= 0))
                        {
                            busy = true;
                            break;
                        }
                    }
                }
                Asleep[b] = (byte)(busy || !Sleeps ? 0 : 1);
                if (Asleep[b] == 0) Restart(b);
            }
            awakeDirty = true;
        }

        private void Awake()
        {
            awakeCount = 0;
            for (int b = 0; b < Asleep.Length; b++)
                if (Asleep[b] == 0) awake[awakeCount++] = b;
            awakeDirty = false;
        }

        /// <summary>
        /// Lists each block's held cells for Sleep, rebuilt only after Hold or Release has changed
        /// them.
        /// </summary>
        private void HeldLists()
        {
            List<int>[] lists = new List<int>[Asleep.Length];
            for (int k = 0; k < HeldBook.Length; k++)
            {
                if (HeldBook[k] >= 0)
                {
                    int b = BlockOf(k);
                    (lists[b] ?? (lists[b] = new List<int>())).Add(k);
                }
            }
            blockHeld = new int[Asleep.Length][];
            for (int b = 0; b < lists.Length; b++)
                blockHeld[b] = lists[b] == null ? new int[0] : lists[b].ToArray();
            heldDirty = false;
        }

        /// <summary>
        /// Opens a new sleep window by recording the time, the volume and each depth. It zeroes the
        /// held exchange and through-volume, and snapshots every rim face's inflow.
        /// </summary>
        private void Restart(int b)
        {
            winStart[b] = T;
            int wet;
            winV[b] = Volume(b, out wet);
            thru[b] = 0;
            int i0, i1, j0, j1;
            Bounds(b, out i0, out i1, out j0, out j1);
            for (int j = j0; j < j1; j++)
            {
                for (int k = j * W + i0; k < j * W + i1; k++)
                {
                    snapH[k] = Depth[k];
                    accIn[k] = 0;
                    accOut[k] = 0;
                }
            }
            int face;
            for (int s = 0; s < 4 * Block; s++)
                faceSnap[b * 4 * Block + s] = SideFlow(b, s, out face);
        }

        /// <summary>
        /// Volume of open, unheld cells, with a count of those deeper than Dry.
        /// </summary>
        private double Volume(int b, out int wet)
        {
            int i0, i1, j0, j1;
            Bounds(b, out i0, out i1, out j0, out j1);
            double sum = 0;
            wet = 0;
            for (int j = j0; j < j1; j++)
            {
                for (int k = j * W + i0; k < j * W + i1; k++)
                {
                    if (Flag[k] == 0 && HeldBook[k] < 0)
                    {
                        sum += Depth[k];
                        if (Depth[k] > Dry) wet++;
                    }
                }
            }
            return sum * Area;
        }

        /// <summary>Flow into block b through one face of its rim. Sides are
        /// 0 west, 1 east, 2 south, 3 north; face is the WallX index, or
        /// -1 minus the WallY index, or int.MinValue where there is none.</summary>
        private double SideFlow(int b, int s, out int face)
        {
            int i0, i1, j0, j1;
            Bounds(b, out i0, out i1, out j0, out j1);
            int side = s / Block;
            int n = s % Block;
            face = int.MinValue;
            if (side < 2)
            {
                int j = j0 + n;
                if (j >= j1) return 0;
                if (side == 0 && i0 > 0)
                {
                    face = j * (W - 1) + i0 - 1;
                    return fx[face] * Dx;
                }
                if (side == 1 && i1 < W)
                {
                    face = j * (W - 1) + i1 - 1;
                    return -fx[face] * Dx;
                }
                return 0;
            }
            int i = i0 + n;
            if (i >= i1) return 0;
            if (side == 2 && j0 > 0)
            {
                face = -1 - ((j0 - 1) * W + i);
                return fy[-1 - face] * Dx;
            }
            if (side == 3 && j1 < H)
            {
                face = -1 - ((j1 - 1) * W + i);
                return -fy[-1 - face] * Dx;
            }
            return 0;
        }

        /// <summary>
        /// Only called where SideFlow found a face, which means the neighbour exists.
        /// </summary>
        private int Beyond(int b, int s)
        {
            switch (s / Block)
            {
                case 0: return b - 1;
                case 1: return b + 1;
                case 2: return b - BW;
                default: return b + BW;
            }
        }

        /// <summary>
        /// The block may sleep if its volume drift per second is small next to its through-flow and
        /// wet area, no depth moved more than Visible, and every rim face's inflow matches its
        /// snapshot. For example, 50 wet cells of area 1 with flow 0.001 allow drift up to
        /// min(1e-5+5e-5, 5e-4) = 6e-5. Otherwise the window restarts.
        /// </summary>
        private void Judge(int b)
        {
            double span = T - winStart[b];
            int wet;
            double drift = Math.Abs(Volume(b, out wet) - winV[b]) / span;
            // thru counts exchange on every rim face and held cell, and is halved here.
            double flow = Half * thru[b] / span;
            double wetArea = Math.Max(wet, 1) * Area;
            int i0, i1, j0, j1;
            Bounds(b, out i0, out i1, out j0, out j1);
            double moved = 0;
            for (int j = j0; j < j1; j++)
                for (int k = j * W + i0; k < j * W + i1; k++)
                    moved = Math.Max(moved, Math.Abs(Depth[k] - snapH[k]));
            bool still;
            if (Fault == FreeFault.SleepBySpeed)
            {
                // SleepBySpeed judges only by the largest depth change per second.
                still = moved / span < PendingWake;
            }
            else
            {
                still = drift <= Math.Min(SleepShare * flow + SleepFloor * wetArea, SleepCap * wetArea) && moved <= Visible;
                for (int s = 0; s < 4 * Block && still; s++)
                {
                    int face;
                    double now = SideFlow(b, s, out face);
                    double then = faceSnap[b * 4 * Block + s];
                    if (face != int.MinValue && Math.Abs(now - then) > FaceShare * Math.Abs(now) + FaceFloor * Dx)
                        still = false;
                }
            }
            // Pinned blocks and blocks with a sink never sleep.
            if (still && !Pinned[b] && !hasSink[b])
            {
                Sleep(b, span, wet);
                return;
            }
            Restart(b);
        }

        /// <summary>
        /// Puts a block to sleep. Its change arrays are cleared, so touched cells start each step
        /// at zero. Its rim fluxes are frozen, and held exchange since the window start becomes
        /// rates per book. Its own net rate and those of sleeping neighbours are recomputed.
        /// </summary>
        private void Sleep(int b, double span, int wet)
        {
            Asleep[b] = 1;
            awakeDirty = true;
            sleepWet[b] = wet * Area;
            int i0, i1, j0, j1;
            Bounds(b, out i0, out i1, out j0, out j1);
            for (int j = j0; j < j1; j++)
            {
                Array.Clear(Dh, j * W + i0, i1 - i0);
                Array.Clear(Dhu, j * W + i0, i1 - i0);
                Array.Clear(Dhv, j * W + i0, i1 - i0);
            }
            for (int s = 0; s < 4 * Block; s++)
            {
                int face;
                SideFlow(b, s, out face);
                if (face == int.MinValue) continue;
                if (face >= 0) frozenX[face] = fx[face];
                else frozenY[-1 - face] = fy[-1 - face];
            }
            List<int> books = new List<int>();
            List<double> ins = new List<double>();
            List<double> outs = new List<double>();
            foreach (int k in blockHeld[b])
            {
                int n = books.IndexOf(HeldBook[k]);
                if (n < 0)
                {
                    books.Add(HeldBook[k]);
                    ins.Add(0);
                    outs.Add(0);
                    n = books.Count - 1;
                }
                ins[n] += accIn[k] / span;
                outs[n] += accOut[k] / span;
            }
            // Null marks a block without held cells. Advance and Net skip it.
            frozenBook[b] = books.Count > 0 ? books.ToArray() : null;
            frozenIn[b] = ins.ToArray();
            frozenOut[b] = outs.ToArray();
            Net(b);
            for (int side = 0; side < 4; side++) Neighbour(b, side);
        }

        /// <summary>
        /// Net counts only faces toward sleeping blocks, so a neighbour's sum changes whenever b
        /// sleeps or wakes.
        /// </summary>
        private void Neighbour(int b, int side)
        {
            int bx = b % BW, by = b / BW;
            int other;
            switch (side)
            {
                case 0: other = bx > 0 ? b - 1 : -1; break;
                case 1: other = bx < BW - 1 ? b + 1 : -1; break;
                case 2: other = by > 0 ? b - BW : -1; break;
                default: other = by < BH - 1 ? b + BW : -1; break;
            }
            if (other >= 0 && Asleep[other] != 0) Net(other);
        }

        /// <summary>
        /// Sums frozen inflow over rim faces whose far block also sleeps, plus held-cell In minus
        /// Out rates. Faces toward awake blocks are left out, because Boundary handles those with
        /// live fluxes.
        /// </summary>
        private void Net(int b)
        {
            double net = 0;
            for (int s = 0; s < 4 * Block; s++)
            {
                int face;
                SideFlow(b, s, out face);
                if (face != int.MinValue && Asleep[Beyond(b, s)] != 0)
                {
                    // On west and south faces, a positive flux runs into b; on east and north
                    // faces, it runs out.
                    bool low = s / Block == 0 || s / Block == 2;
                    double f = face >= 0 ? frozenX[face] : frozenY[-1 - face];
                    net += (low ? f : -f) * Dx;
                }
            }
            if (frozenBook[b] != null)
                for (int n = 0; n < frozenBook[b].Length; n++)
                    net += frozenIn[b][n] - frozenOut[b][n];
            frozenNet[b] = net;
        }

        internal void Wake(int b)
        {
            if (Asleep[b] == 0) return;
            Asleep[b] = 0;
            awakeDirty = true;
            // Spend runs before Restart, so pending water is part of the volume the new window
            // starts from.
            Spend(b);
            Restart(b);
            for (int side = 0; side < 4; side++) Neighbour(b, side);
        }

        /// <summary>
        /// Hands a waking block its pending volume. A gain is shared equally by its wet cells; for
        /// example, 0.5 over 5 wet cells of area 1 adds 0.1 each. A loss scales wet depths down in
        /// proportion. With no wet cells, a held cell's book takes it, or a gain goes to the lowest
        /// open cell.
        /// </summary>
        private void Spend(int b)
        {
            double left = pending[b];
            if (left == 0) return;
            int i0, i1, j0, j1;
            Bounds(b, out i0, out i1, out j0, out j1);
            List<int> wet = new List<int>();
            int held = -1;
            int lowest = -1;
            double wetVolume = 0;
            for (int j = j0; j < j1; j++)
            {
                for (int k = j * W + i0; k < j * W + i1; k++)
                {
                    if (Flag[k] != 0) continue;
                    if (HeldBook[k] >= 0)
                    {
                        held = k;
                    }
                    else
                    {
                        if (Depth[k] > Dry)
                        {
                            wet.Add(k);
                            wetVolume += Depth[k] * Area;
                        }
                        if (lowest < 0 || Ground[k] < Ground[lowest]) lowest = k;
                    }
                }
            }
            double spent = 0;
            if (left > 0 && wet.Count > 0)
            {
                double add = left / (wet.Count * Area);
                foreach (int k in wet)
                {
                    double was = Depth[k];
                    Depth[k] = was + add;
                    spent += (Depth[k] - was) * Area;
                }
            }
            else if (left < 0 && wetVolume > 0)
            {
                // keep stops at zero, so a loss larger than the wet volume empties them and the
                // rest stays pending.
                double keep = Math.Max(0, 1 + left / wetVolume);
                foreach (int k in wet)
                {
                    double was = Depth[k];
                    Depth[k] = was * keep;
                    spent += (Depth[k] - was) * Area;
                }
            }
            else if (held >= 0)
            {
                FreeBook book = Books[HeldBook[held]];
                if (left > 0)
                {
                    book.Out += left;
                    book.StepOut += left;
                }
                else
                {
                    book.In -= left;
                    book.StepIn -= left;
                }
                spent = left;
            }
            else if (left > 0 && lowest >= 0)
            {
                double was = Depth[lowest];
                Depth[lowest] = was + left / Area;
                spent = (Depth[lowest] - was) * Area;
            }
            // Whatever could not be placed stays pending.
            pending[b] = left - spent;
        }

        internal int AwakeBlocks
        {
            get
            {
                int count = 0;
                for (int b = 0; b < Asleep.Length; b++)
                    if (Asleep[b] == 0) count++;
                return count;
            }
        }

        internal double Level(int k) { return Ground[k] + Depth[k]; }

        internal double Speed(int k)
        {
            // The negated test also gives zero for a NaN depth.
            if (!(Depth[k] > Dry)) return 0;
            return Math.Sqrt(Hu[k] * Hu[k] + Hv[k] * Hv[k]) / Depth[k];
        }
    }
}
