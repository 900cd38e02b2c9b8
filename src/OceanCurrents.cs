using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Dalvavo
{
    internal sealed class OceanCurrents
    {
        // A regular grid over the sea with a stream function: velocity = (d/dz, -d/dx) psi is divergence free, so
        // gyres close on themselves and no water piles up anywhere. Zero on the shore; read by bilinear interpolation.
        private const float Cell = 48f;
        private readonly int n;
        private readonly float origin;
        private readonly float[] u;
        private readonly float[] w;
        private readonly float[] fetch;

        // The tidal flow on a coarse grid (one node per two cells), read with a cheap bilinear.
        private readonly float[] tu;
        private readonly float[] tw;
        private readonly int tn;

        // The tide's amplitude times the cosine and the sine of its lag, on the same coarse grid.
        private readonly float[] tp;
        private readonly float[] tq;
        internal readonly string LevelSummary;
        private const int FetchCells = 5;

        // Along the shore: the unit normal pointing away from the land, and how far towards the land the ground
        // comes up to the surface.
        private readonly float[] cx;
        private readonly float[] cz;
        private readonly float[] beach;
        private OceanCurrents(int n, float origin, float[] u, float[] w, float[] fetch, float[] tu, float[] tw, int tn,
            float[] tp, float[] tq, string levels, Func<float, float, float> ground, float ocean)
        {
            this.n = n;
            this.origin = origin;
            this.u = u;
            this.w = w;
            this.fetch = fetch;
            this.tu = tu;
            this.tw = tw;
            this.tn = tn;
            this.tp = tp;
            this.tq = tq;
            LevelSummary = levels;
            cx = new float[n * n];
            cz = new float[n * n];
            beach = new float[n * n];

            // Each row writes only its own cells, so rows parallelise freely.
            var nx = cx;
            var nz = cz;
            var edge = beach;
            // Zero velocity counts as land, which covers dry cells and the grid's border ring.
            bool IsLand(int k) => u[k] == 0f && w[k] == 0f;
            // Only rows and columns 3 to n-4, so the 7x7 window below stays inside the grid.
            Parallel.For(3, n - 3, Half, row =>
            {
                for (int col = 3; col < n - 3; col++)
                {
                    int i = row * n + col;
                    // Sheltered water with fetch under 0.35 gets no surf.
                    if (IsLand(i) || fetch[i] < 0.35f) continue;
                    if (!(IsLand(i - 1) || IsLand(i + 1) || IsLand(i - n) || IsLand(i + n))) continue;
                    float gx = 0, gz = 0;
                    for (int dz = -3; dz <= 3; dz++)
                        for (int dx = -3; dx <= 3; dx++)
                        {
                            int k = i + dz * n + dx;
                            if (!IsLand(k)) continue;
                            gx -= dx; gz -= dz; // away from the land (in cell units)
                        }

                    // m is zero when the land around is symmetric, and the cell is then left
                    // without a normal.
                    float m = (float)Math.Sqrt(gx * gx + gz * gz);
                    if (m <= 0f) continue;
                    nx[i] = gx / m; nz[i] = gz / m;

                    // How far towards the land the ground reaches the surface.
                    float px = origin + (col + 0.5f) * Cell, pz = origin + (row + 0.5f) * Cell;
                    // Used when no ground is found within 72 units towards the land.
                    float h = 24f;
                    for (float s = 4f; s <= 72f; s += 4f)
                    {
                        // Steps of 4 units against the normal, stopping at the first point that is
                        // above ocean - 0.2.
                        if (ground(px - nx[i] * s, pz - nz[i] * s) > ocean - 0.2f) { h = s; break; }
                    }

                    edge[i] = h;
                }
            });
        }

        // The gyre: a stream function relaxed over the water, forced by smooth noise and zero on land, with each
        // island held at the mean level of the open water around it.
        internal static OceanCurrents Solve(Func<float, float, float> ground, float ocean, float radius, int seed)
        {
            // One cell of margin on each side of the disc; for example, radius 2400 gives n = 102
            // and origin -2448.
            int n = (int)Math.Ceiling(2 * radius / Cell) + 2;
            float origin = -radius - Cell;
            var deep = new bool[n * n]; // more than 2 m: counts towards fetch and tide
            var water = new bool[n * n]; // more than 1 m: carries the gyre
            var force = new float[n * n];
            var noise = new Noise(seed);
            Parallel.For(0, n, Half, row =>
            {
                for (int col = 0; col < n; col++)
                {
                    float px = origin + (col + 0.5f) * Cell, pz = origin + (row + 0.5f) * Cell;
                    int i = row * n + col;
                    // Outside the disc a cell counts as dry land, so the grid's border ring is
                    // always land and psi stays zero there.
                    float depth = px * px + pz * pz < radius * radius ? ground(px, pz) : float.MaxValue;
                    water[i] = depth < ocean - 1f;
                    deep[i] = depth < ocean - 2f;
                    // Two octaves at 3500 and 1300 units; the offsets keep the second octave from
                    // sharing lattice points with the first.
                    force[i] = noise.At(px / 3500f, pz / 3500f) + 0.4f * noise.At(px / 1300f + 17.3f, pz / 1300f - 5.1f);
                }
            });

            // Each island takes the mean stream value of the open water along its shore, so the flow can pass on
            // either side of it instead of being pinned to zero there.
            var islands = Islands(water, n, origin, radius);

            const float omega = 1.9f;
            var psi = new float[n * n];
            float h2 = 0.2304f;
            for (int iter = 0; iter < 3000; iter++)
            {
                float delta = 0, size = 0;
                for (int parity = 0; parity < 2; parity++)
                {
                    var sweep = new float[n];
                    var rowSize = new float[n];
                    int p = parity;
                    Parallel.For(1, n - 1, Half, row =>
                    {
                        float d = 0;
                        for (int col = 1 + ((row + p) & 1); col < n - 1; col += 2)
                        {
                            int i = row * n + col;
                            if (!water[i]) continue;
                            // Red-black over-relaxation of laplacian(psi) = -force, with h2
                            // folding the cell area into the source. A cell's four neighbours
                            // always have the other parity, so the rows of one colour update in
                            // parallel without reading a value that another thread is writing.
                            float want = (psi[i - 1] + psi[i + 1] + psi[i - n] + psi[i + n] + h2 * force[i]) / 4f;
                            float move = omega * (want - psi[i]);
                            psi[i] += move;
                            d = Math.Max(d, Math.Abs(move));
                            rowSize[row] = Math.Max(rowSize[row], Math.Abs(psi[i]));
                        }

                        sweep[row] = d;
                    });
                    delta = Math.Max(delta, sweep.Max());
                    size = Math.Max(size, rowSize.Max());
                }

                foreach (var basin in islands)
                {
                    float level = 0;
                    foreach (int c in basin.Item2) level += psi[c];
                    level /= basin.Item2.Length;
                    // The sweep never touches land cells, so this is the only way an island's
                    // shore value enters the stencil. It is over-relaxed with the same omega as
                    // the water.
                    foreach (int c in basin.Item1) psi[c] += omega * (level - psi[c]);
                }

                // At least 300 iterations, then stop once the largest move falls below 1e-5 of the
                // largest |psi|. The 1e-6 floor lets an all-zero field pass the test.
                if (iter >= 300 && delta < 1e-5f * Math.Max(size, 1e-6f)) break;
            }

            var u = new float[n * n];
            var w = new float[n * n];
            for (int row = 1; row < n - 1; row++)
                for (int col = 1; col < n - 1; col++)
                {
                    int i = row * n + col;
                    if (!water[i]) continue;
                    // u = dpsi/dz and w = -dpsi/dx by central differences over two cells. The
                    // border rows and columns stay zero.
                    u[i] = (psi[i + n] - psi[i - n]) / (2 * Cell);
                    w[i] = -(psi[i + 1] - psi[i - 1]) / (2 * Cell);
                }

            // Scale so that the median speed over the water is one.
            var speeds = Enumerable.Range(0, n * n).Where(c => water[c]).Select(c => (float)Math.Sqrt(u[c] * u[c] + w[c] * w[c]))
                .Where(s => s > 0).OrderBy(s => s).ToArray();
            // The middle element of the nonzero speeds. With none, the field is left unscaled.
            float scale = speeds.Length > 0 ? speeds[speeds.Length / 2] : 1f;
            for (int i = 0; i < n * n; i++) { u[i] /= scale; w[i] /= scale; }

            // How open each point is: the deep water within five cells of it (an 11x11 square summed from a prefix sum).
            var pre = new int[(n + 1) * (n + 1)];
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                    pre[(r + 1) * (n + 1) + c + 1] = (deep[r * n + c] ? 1 : 0) + pre[r * (n + 1) + c + 1] + pre[(r + 1) * (n + 1) + c] - pre[r * (n + 1) + c];
            var fetch = new float[n * n];
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                {
                    int r0 = Math.Max(0, r - FetchCells), r1 = Math.Min(n, r + FetchCells + 1);
                    int c0 = Math.Max(0, c - FetchCells), c1 = Math.Min(n, c + FetchCells + 1);
                    int count = pre[r1 * (n + 1) + c1] - pre[r0 * (n + 1) + c1] - pre[r1 * (n + 1) + c0] + pre[r0 * (n + 1) + c0];
                    // Always divided by the full 121, so windows cut off by the grid's edge read
                    // lower.
                    fetch[r * n + c] = count / 121f;
                }

            // Deep water coarsened by two for the tide pass: a coarse cell is tidal when at least two of its four
            // fine cells are deep.
            int tn = (n + 1) / 2;
            var tide = new bool[tn * tn];
            for (int r = 0; r < tn; r++)
                for (int c = 0; c < tn; c++)
                {
                    int deeps = 0;
                    for (int dr = 0; dr < 2; dr++)
                        for (int dc = 0; dc < 2; dc++)
                        {
                            int sr = 2 * r + dr, sc = 2 * c + dc;
                            if (sr < n && sc < n && deep[sr * n + sc]) deeps++;
                        }

                    tide[r * tn + c] = deeps >= 2;
                }

            // The coarse cell is 2 * Cell; TideAt and Tide hard-code this as 96.
            var (tu, tw, tp, tq, levels) = Tides(tide, tn, origin, radius, 2 * Cell);

            return new OceanCurrents(n, origin, u, w, fetch, tu, tw, tn, tp, tq, levels, ground, ocean);
        }

        // The islands: each body of land that does not reach the grid's edge, as its cells that touch water, together
        // with the open-sea cells along them.
        private static (int[] cells, int[] bank)[] Islands(bool[] water, int n, float origin, float radius)
        {
            var open = new bool[n * n];
            var queue = new Queue<int>();
            // Water farther than radius - 1000 from the centre seeds the open sea.
            float safe = (radius - 1000f) * (radius - 1000f);
            for (int i = 0; i < n * n; i++)
            {
                float px = origin + (i % n + 0.5f) * Cell, pz = origin + (i / n + 0.5f) * Cell;
                if (!water[i] || px * px + pz * pz <= safe) continue;
                open[i] = true;
                queue.Enqueue(i);
            }

            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                int r = c / n, col = c % n;
                for (int d = 0; d < 4; d++)
                {
                    int rr = r + (d == 2 ? -1 : d == 3 ? 1 : 0), cc = col + (d == 0 ? -1 : d == 1 ? 1 : 0);
                    if (rr < 0 || cc < 0 || rr >= n || cc >= n) continue;
                    if (!water[rr * n + cc] || open[rr * n + cc]) continue;
                    open[rr * n + cc] = true;
                    queue.Enqueue(rr * n + cc);
                }
            }

            var found = new List<(int[], int[])>();
            var seen = new bool[n * n];
            var stack = new Stack<int>();
            var basin = new List<int>();
            for (int start = 0; start < n * n; start++)
            {
                if (water[start] || seen[start]) continue;
                basin.Clear();
                bool reachesEdge = false;
                seen[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int c = stack.Pop();
                    int r = c / n, col = c % n;
                    basin.Add(c);
                    reachesEdge |= r == 0 || col == 0 || r == n - 1 || col == n - 1;
                    // Land joins diagonally while water joins only edge to edge, so a diagonal gap
                    // does not split an island.
                    for (int rr = Math.Max(0, r - 1); rr <= Math.Min(n - 1, r + 1); rr++)
                        for (int cc = Math.Max(0, col - 1); cc <= Math.Min(n - 1, col + 1); cc++)
                        {
                            if (water[rr * n + cc] || seen[rr * n + cc]) continue;
                            seen[rr * n + cc] = true;
                            stack.Push(rr * n + cc);
                        }
                }

                if (reachesEdge) continue; // land that runs off the grid stays at zero
                var cells = new List<int>();
                var bank = new List<int>();
                foreach (int c in basin)
                {
                    bool walled = false;
                    // The basin never reaches the edge, so c is interior and these four indices
                    // stay in range.
                    foreach (int n2 in new[] { c - 1, c + 1, c - n, c + n })
                    {
                        if (!water[n2]) continue;
                        walled = true;
                        // A water cell beside several island cells is added once per neighbour,
                        // which weights the mean towards it.
                        if (open[n2]) bank.Add(n2);
                    }

                    if (walled) cells.Add(c);
                }

                // An island with no open water along it, such as one inside a closed lagoon, is
                // left at zero.
                if (bank.Count > 0) found.Add((cells.ToArray(), bank.ToArray()));
            }

            return found.ToArray();
        }

        private static (float[] tu, float[] tw, float[] tp, float[] tq, string summary) Tides(bool[] water, int n, float origin, float radius, float cell)
        {
            // The tidal water is everything connected to the open sea near the map's edge (reached); the open sea
            // itself and whatever it spreads over freely is held at the sea's own level.
            var reached = new bool[n * n];
            var held = new bool[n * n];
            var queue = new Queue<int>();
            float safe = (radius - 1000f) * (radius - 1000f);
            bool BankedAway(int r, int c, int dr, int dc, int reach) // land or the grid's edge within `reach` cells
            {
                for (int k = 1; k <= reach; k++)
                {
                    int rr = r + k * dr, cc = c + k * dc;
                    if (rr < 0 || cc < 0 || rr >= n || cc >= n || !water[rr * n + cc]) return true;
                }

                return false;
            }

            // A cell pinched in any direction is never held. Held sea therefore stops at narrow
            // straits, and the water behind them gets a source in the solve below.
            bool System(int c)
            {
                int r = c / n, col = c % n;
                // Pinched: banked on both sides along a row, a column or a diagonal.
                return BankedAway(r, col, 0, 1, 3) && BankedAway(r, col, 0, -1, 3)
                    || BankedAway(r, col, 1, 0, 3) && BankedAway(r, col, -1, 0, 3)
                    || BankedAway(r, col, 1, 1, 2) && BankedAway(r, col, -1, -1, 2)
                    || BankedAway(r, col, 1, -1, 2) && BankedAway(r, col, -1, 1, 2);
            }
            for (int i = 0; i < n * n; i++)
            {
                float px = origin + (i % n + 0.5f) * cell, pz = origin + (i / n + 0.5f) * cell;
                if (!water[i] || px * px + pz * pz <= safe) continue;
                // Water near the map's edge starts out both reached and held.
                reached[i] = held[i] = true;
                queue.Enqueue(i);
            }

            while (queue.Count > 0) // part 1: all water connected to the open sea
            {
                int c = queue.Dequeue();
                int r = c / n, col = c % n;
                foreach (int nb in new[] { c - 1, c + 1, c - n, c + n })
                {
                    if (nb < 0 || nb >= n * n || Math.Abs(nb % n - col) + Math.Abs(nb / n - r) != 1) continue; // the map's edge wraps otherwise
                    if (!water[nb] || reached[nb]) continue;
                    reached[nb] = true;
                    queue.Enqueue(nb);
                }
            }

            // part 2: the held sea spreads over the reached water, but not through pinched places.
            foreach (int i in Enumerable.Range(0, n * n).Where(c => held[c]))
                queue.Enqueue(i);
            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                int r = c / n, col = c % n;
                foreach (int nb in new[] { c - 1, c + 1, c - n, c + n })
                {
                    if (nb < 0 || nb >= n * n || Math.Abs(nb % n - col) + Math.Abs(nb / n - r) != 1) continue;
                    if (!water[nb] || !reached[nb] || held[nb]) continue;
                    if (System(nb)) continue;
                    held[nb] = true;
                    queue.Enqueue(nb);
                }
            }

            // A Poisson solve with a unit source over the reached water that is not held: the held sea stays at zero,
            // and the potential rises the further water lies behind it.
            var phi = new float[n * n];
            const float omega = 1.9f;
            for (int iter = 0; iter < 2500; iter++)
            {
                float delta = 0;
                for (int parity = 0; parity < 2; parity++)
                {
                    var sweep = new float[n];
                    int p = parity;
                    Parallel.For(1, n - 1, Half, row =>
                    {
                        float d = 0;
                        for (int col = 1 + ((row + p) & 1); col < n - 1; col += 2)
                        {
                            int i = row * n + col;
                            // Held cells are never updated and stay at zero, which pins the
                            // potential there. Cells off the reached water are left out of the
                            // sums, so no flow crosses the walls.
                            if (!reached[i] || held[i]) continue;
                            // The unit source, with the cell area folded in.
                            float want = 1;
                            int neigh = 0;
                            if (reached[i - 1]) { want += phi[i - 1]; neigh++; }
                            if (reached[i + 1]) { want += phi[i + 1]; neigh++; }
                            if (reached[i - n]) { want += phi[i - n]; neigh++; }
                            if (reached[i + n]) { want += phi[i + n]; neigh++; }
                            // An isolated cell with no reached neighbour has nothing to average.
                            if (neigh == 0) continue;
                            float move = omega * (want / neigh - phi[i]);
                            phi[i] += move;
                            d = Math.Max(d, Math.Abs(move));
                        }

                        sweep[row] = d;
                    });
                    delta = Math.Max(delta, sweep.Max());
                }

                // An absolute threshold, checked only after 400 iterations; 2500 bounds the run.
                if (iter >= 400 && delta < 1e-3f) break;
            }

            // (tu, tw) = (d/dx, d/dz) of the potential, divided by its 99th percentile speed and capped at one.
            var tu = new float[n * n];
            var tw = new float[n * n];
            var speeds = new List<float>();
            // The border rows and columns are skipped so that D can read both neighbours; they
            // stay zero.
            for (int r = 1; r < n - 1; r++)
                for (int c = 1; c < n - 1; c++)
                {
                    int i = r * n + c;
                    if (!reached[i]) continue;
                    tu[i] = D(i, 1);
                    tw[i] = D(i, n);
                    speeds.Add((float)Math.Sqrt(tu[i] * tu[i] + tw[i] * tw[i]));
                }

            speeds.Sort();
            // The 99th percentile by index: with 200 speeds this is element 198.
            float scale = speeds.Count > 0 ? Math.Max(speeds[speeds.Count * 99 / 100], 1e-6f) : 1f;
            for (int i = 0; i < n * n; i++)
            {
                // g caps the scaled speed at one. A cell at three times the percentile comes out
                // at length one, and one at half of it at 0.5.
                float s = (float)Math.Sqrt(tu[i] * tu[i] + tw[i] * tw[i]) / scale, g = s > 1f ? 1f / s : 1f;
                tu[i] *= g / scale; tw[i] *= g / scale;
            }

            float D(int i, int step) // (phi[forward] - phi[backward]) / 2 cells, one-sided at a wall
            {
                bool fwd = reached[i + step], bwd = reached[i - step];
                return !(fwd && bwd) ? (fwd ? (phi[i + step] - phi[i]) / cell : bwd ? (phi[i] - phi[i - step]) / cell : 0f) : (phi[i + step] - phi[i - step]) / (2 * cell);
            }

            var (levelU, levelW, summary) = Levels(reached, held, tu, tw, n, cell);
            return (tu, tw, levelU, levelW, summary);
        }

        private static (float[] tu, float[] tw, string summary) Levels(bool[] reached, bool[] held, float[] tu, float[] tw, int n, float cell)
        {
            // The tide's amplitude and lag per cell, as amplitude * (cos lag, sin lag): water reached from the held
            // sea only through fast flow rises less and later.
            var cost = new float[n * n];
            for (int c = 0; c < n * n; c++)
            {
                float excess = Math.Max(0f, (float)Math.Sqrt(tu[c] * tu[c] + tw[c] * tw[c]) - 0.3f); // slow flow costs nothing
                // Squaring makes fast straits dominate: a speed of 0.8 costs 0.25 per step, while
                // 0.5 costs only 0.04.
                cost[c] = excess * excess;
            }

            var heldCells = new List<int>();
            var reachedCells = new List<int>();
            for (int c = 0; c < n * n; c++)
            {
                if (held[c]) heldCells.Add(c);
                if (reached[c]) reachedCells.Add(c);
            }

            // Cheapest travel from the held sea over the reached water, paying for fast flow.
            var wind = Cheapest(n, c => reached[c], heldCells, (a, b) => 0.5f * (cost[a] + cost[b]) + 0f).Item1;
            var uU = new float[n * n];
            var uW = new float[n * n];
            foreach (int c in reachedCells)
            {
                // For example, wind 2.7 gives 0.63, so an amplitude of 0.62 and a lag of 0.76 rad
                // (about 43 degrees).
                float speed = 1f - (float)Math.Exp(-wind[c] / 2.7f);
                uU[c] = 1f - 0.6f * speed;     // amplitude down to 0.4
                uW[c] = 1.2f * speed;          // lag up to about 69 degrees
            }

            // Every cell takes the values of its nearest reached cell.
            var (dist, lag) = Cheapest(n, c => true, reachedCells, (a, b) => 1f, diagonal: true);
            var du = new float[n * n];
            var dw = new float[n * n];
            for (int i = 0; i < n * n; i++)
                if (lag[i] >= 0)
                {
                    du[i] = uU[lag[i]] * (float)Math.Cos(uW[lag[i]]);
                    dw[i] = uU[lag[i]] * (float)Math.Sin(uW[lag[i]]);
                }

            // Smooth the cells off the water while the reached cells keep their own values.
            for (int pass = 0; pass < 40; pass++)
            {
                // Values spread at most one cell per pass.
                du = Blur(du, n, reached);
                dw = Blur(dw, n, reached);
            }

            // Off the water the tide fades with the distance from it.
            for (int i = 0; i < n * n; i++)
                if (!reached[i])
                {
                    // dist is in coarse cells, so one 96-unit cell damps to 0.85, and 600 units
                    // damp to 1/e.
                    float damp = lag[i] >= 0 ? (float)Math.Exp(-dist[i] * cell / 600f) : 0f;
                    du[i] *= damp;
                    dw[i] *= damp;
                }

            // Then a light smoothing over everything, so there is no step at the shore.
            for (int pass = 0; pass < 2; pass++)
            {
                // Unlike the passes above, these also shift the reached cells slightly.
                du = Blur(du, n);
                dw = Blur(dw, n);
            }

            // The summary covers the reached water outside the held sea.
            float berm = 1f;
            float worstLag = 0;
            int calm = 0, calmStill = 0;
            foreach (int c in reachedCells)
                if (!held[c])
                {
                    calm++;
                    float speed = (float)Math.Sqrt(du[c] * du[c] + dw[c] * dw[c]);
                    berm = Math.Min(berm, speed);
                    worstLag = Math.Max(worstLag, (float)Math.Atan2(dw[c], du[c]));
                    if (speed < 0.8f) calmStill++;
                }

            // An integer percentage; Math.Max covers the case with no water outside the held sea.
            return (du, dw, $"tide range x{berm:0.00} at least (behind the fastest straits), {calmStill * 100 / Math.Max(1, calm)}% of the tidal sea under x0.8, lagging up to {worstLag * 180f / Math.PI:0} deg");
        }

        // Dijkstra over the cells a pass is allowed to walk, returning each cell's cheapest accumulated step over them
        // together with which source it came from (-1 where unreachable).
        private static (float[] cost, int[] origin) Cheapest(int n, Func<int, bool> passable, List<int> sources, Func<int, int, float> step, bool diagonal = false)
        {
            var best = new float[n * n];
            var from = new int[n * n];
            for (int i = 0; i < n * n; i++) { best[i] = float.MaxValue; from[i] = -1; }
            var open = new SortedSet<(float, int)>();
            foreach (int c in sources)
            {
                best[c] = 0;
                from[c] = c;
                open.Add((0, c));
            }

            while (open.Count > 0)
            {
                // The set orders by cost and then by cell index, so equal costs on different cells
                // remain distinct entries.
                var (cost, c) = open.Min;
                open.Remove((cost, c));
                int r = c / n, col = c % n;
                if (cost > best[c]) continue;
                for (int k = 0; k < (diagonal ? 8 : 4); k++)
                {
                    // k 0-3 are left, right, up and down; 4-7 are the diagonals, paid at sqrt 2
                    // below.
                    int dr = k == 2 || k == 4 || k == 5 ? -1 : k == 3 || k == 6 || k == 7 ? 1 : 0;
                    int dc = k == 0 || k == 4 || k == 6 ? -1 : k == 1 || k == 5 || k == 7 ? 1 : 0;
                    int r2 = r + dr, c2 = col + dc;
                    if (r2 < 0 || c2 < 0 || r2 >= n || c2 >= n) continue;
                    int i2 = r2 * n + c2;
                    if (!passable(i2)) continue;
                    float next = cost + step(c, i2) * (k < 4 ? 1f : 1.4142135f);
                    if (next >= best[i2]) continue;
                    // The old entry has to be removed by its exact key before the cost changes.
                    // Any stale entry that is still popped is dropped by the cost > best check.
                    if (best[i2] < float.MaxValue) open.Remove((best[i2], i2));
                    best[i2] = next;
                    // Each cell inherits its source, so from names the source, not the
                    // predecessor.
                    from[i2] = from[c];
                    open.Add((next, i2));
                }
            }

            return (best, from);
        }

        // 3x3 box mean into a fresh array (edge cells just average what is there). `keep` leaves its cells untouched.
        private static float[] Blur(float[] v, int n, bool[] keep = null)
        {
            var o = new float[n * n];
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                {
                    // Kept cells copy through unchanged but still feed their neighbours' means.
                    if (keep != null && keep[r * n + c]) { o[r * n + c] = v[r * n + c]; continue; }
                    float sum = 0;
                    int count = 0;
                    for (int dr = -1; dr <= 1; dr++)
                        for (int dc = -1; dc <= 1; dc++)
                        {
                            int rr = r + dr, cc = c + dc;
                            if (rr < 0 || cc < 0 || rr >= n || cc >= n) continue;
                            sum += v[rr * n + cc];
                            count++;
                        }

                    // count is 4 in a corner and 6 along an edge.
                    o[r * n + c] = sum / count;
                }

            return o;
        }

        internal Vector2 SurfAt(float x, float z, Vector2 wind, float intensity, float t, float rips, float longshore)
        {
            // The surf's own currents near the shore: rips and a longshore drift, none in calm weather.
            if (intensity < 0.1f) return Vector2.zero;
            int c0 = (int)Math.Floor((x - origin) / Cell), r0 = (int)Math.Floor((z - origin) / Cell);
            // Keeps the 7x7 window inside the grid.
            if (c0 < 3 || r0 < 3 || c0 >= n - 3 || r0 >= n - 3) return Vector2.zero;

            Vector2 rip = Vector2.zero, dType = Vector2.zero;
            float sum = 0, offs = 0;
            for (int r = -3; r <= 3; r++)
                for (int c = -3; c <= 3; c++)
                {
                    int i = (r0 + r) * n + c0 + c;
                    // Only shore cells that were given a normal in the constructor take part.
                    if (cx[i] == 0 && cz[i] == 0) continue;
                    var onshore = new Vector2(cx[i], cz[i]);
                    var along = new Vector2(-onshore.y, onshore.x);
                    float px = origin + (c0 + c + 0.5f) * Cell, pz = origin + (r0 + r + 0.5f) * Cell;
                    var d = new Vector2(x - px, z - pz);
                    float toShore = Vector2.Dot(d, onshore) + beach[i]; // distance out from the waterline
                    float off = Vector2.Dot(d, along);
                    // The weight of this shore cell falls linearly to zero one Cell to either side
                    // along the shore. Out from the waterline it is full up to 60 and fades to
                    // zero 24 beyond each end; for example, 72 out gives 0.5.
                    float hit = Math.Max(0f, 1f - Math.Abs(off) / Cell) * Mathf.Clamp01(1 - Math.Max(0f, Math.Max(-toShore, toShore - 60f)) / 24f);
                    if (hit > 0)
                    {
                        dType += onshore * hit;
                        offs += toShore * hit;
                        sum += hit;
                    }

                    // The rips: with the wind blowing onto the shore, one shore cell in five pulses a narrow current
                    // out to sea for part of its cycle, fed by a weaker flow along the shore towards it.
                    float onWind = Vector2.Dot(wind, -onshore);
                    // The test is written negated so that a NaN also skips the rip. onWind is
                    // positive when the wind blows towards the land, because onshore points away
                    // from it.
                    if (!(onWind <= 0))
                    {
                        float energy = intensity * onWind;
                        // Multiplicative hash of the cell index. The product is computed as a long
                        // and wrapped to 32 bits by the cast, so a cell keeps the same rip slot
                        // and phase offset between calls.
                        uint h = (uint)(i * 2654435761);
                        int eye = (int)(h % 5);
                        if (eye != 0) continue;
                        // The cycle takes 900 units of t. The hash's top twelve bits add an offset
                        // in [0, 1), so neighbouring eyes do not pulse together.
                        float phase = t / 900 + (h >> 20) / 4096f; phase -= Mathf.Floor(phase); // the eyes' cycle
                        float pulse = phase < 0.4f ? Mathf.Sin(Mathf.PI * phase / 0.4f) : 0f;  // active for part of it
                        if (pulse <= 0) continue;
                        float mouth = rips * Mathf.Sqrt(energy) * pulse;
                        const float D = 12f; // the rip channel's e-folding width
                        // The jet follows the away-from-land normal, so it runs out to sea. It is
                        // full strength up to 100 out, tapers linearly to zero at 140, and is
                        // Gaussian across with width D.
                        if (toShore > 0 && toShore < 140f && Math.Abs(off) < 3 * D)
                            rip += onshore * (mouth * Mathf.Exp(-(off * off) / (D * D)) * (toShore < 100 ? 1f : (140f - toShore) / 40f));
                        // A feeder flow within 40 of the waterline. The minus sign with Sign(off)
                        // pushes water along the shore towards the rip's axis from either side,
                        // outside a core of half D.
                        if (toShore > 0 && toShore < 40f && Math.Abs(off) > 0.5f * D && Math.Abs(off) < 90f)
                            rip -= along * (Math.Sign(off) * 0.4f * mouth * Mathf.Exp(-Math.Abs(off) / 45f));
                    }
                }

            // Oblique wind drives a longshore current through the surf zone, strongest halfway across it.
            if (longshore > 0 && sum > 0 && dType.sqrMagnitude > 1e-6f)
            {
                var normal = dType.normalized;
                var tangent = new Vector2(-normal.y, normal.x);
                // The weighted mean distance out from the waterline.
                float across = offs / sum;
                // Positive when the wind blows towards the land, since dType points away from it.
                // acos gives the angle off the normal only for a unit wind, hence the clamp.
                float offshore = Vector2.Dot(wind, -normal);
                if (offshore > 0 && across > 0 && across < 60f)
                {
                    float angle = Mathf.Acos(Mathf.Clamp(offshore, -1, 1));
                    // sin*cos peaks at 45 degrees and vanishes for wind straight in or straight
                    // along the shore. The last sine peaks 30 out, halfway across the 60-wide
                    // zone.
                    float drift = longshore * 1.17f * Mathf.Sqrt(14.715f * intensity * offshore) * Mathf.Sin(angle) * Mathf.Cos(angle) * Mathf.Sin(Mathf.PI * across / 60f);
                    // Scaled down where the shore weights sum to less than one; the sign follows
                    // the wind's component along the shore.
                    rip += tangent * (drift * Math.Min(1f, sum) * Math.Sign(Vector2.Dot(wind, tangent)));
                }
            }

            return rip;
        }

        // The tidal flow at (x, z), bilinear on the coarse grid.
        internal Vector2 TideAt(float x, float z)
        {
            const float cell = 96f;
            float cc = (x - origin) / cell - 0.5f, cr = (z - origin) / cell - 0.5f;
            int c = (int)Math.Floor(cc), r = (int)Math.Floor(cr);
            // The upper bound keeps a + 1 and a + tn inside the grid; the - 0.5 above puts the
            // nodes at cell centres.
            if (c < 0 || r < 0 || c >= tn - 1 || r >= tn - 1) return Vector2.zero;
            float fc = cc - c, fr = cr - r;
            int a = r * tn + c;
            return new Vector2(
                Mathf.Lerp(Mathf.Lerp(tu[a], tu[a + 1], fc), Mathf.Lerp(tu[a + tn], tu[a + tn + 1], fc), fr),
                Mathf.Lerp(Mathf.Lerp(tw[a], tw[a + 1], fc), Mathf.Lerp(tw[a + tn], tw[a + tn + 1], fc), fr));
        }

        private Vector2 Tide(float x, float z)
        {
            float cell = 96f;
            float cc = (x - origin) / cell - 0.5f, cr = (z - origin) / cell - 0.5f;
            int c = (int)Math.Floor(cc), r = (int)Math.Floor(cr);
            if (c < 0 || r < 0 || c >= tn - 1 || r >= tn - 1) return Vector2.zero;
            float fc = cc - c, fr = cr - r;
            int i = r * tn + c;
            return new Vector2(
                Mathf.Lerp(Mathf.Lerp(tp[i], tp[i + 1], fc), Mathf.Lerp(tp[i + tn], tp[i + tn + 1], fc), fr),
                Mathf.Lerp(Mathf.Lerp(tq[i], tq[i + 1], fc), Mathf.Lerp(tq[i + tn], tq[i + tn + 1], fc), fr));
        }

        // The tide's relative height at (x, z) for the given phase angle of its cycle.
        internal float Level(float x, float z, float angle)
        {
            Vector2 g = Tide(x, z);
            // Equals -A cos(angle - lag), with A and lag as given by Range and Lag, so the height
            // peaks at angle = lag + pi.
            return -(g.x * Mathf.Cos(angle) + g.y * Mathf.Sin(angle));
        }

        // The tide's relative amplitude there.
        internal float Range(float x, float z)
        {
            return Tide(x, z).magnitude;
        }

        // The tide's phase lag there; zero where there is no tide.
        internal float Lag(float x, float z)
        {
            Vector2 g = Tide(x, z);
            // Below an amplitude of 1e-4 the angle is not meaningful.
            if (g.sqrMagnitude <= 1e-8f) return 0f;
            return Mathf.Atan2(g.y, g.x);
        }

        // How open the water is there, from 0 to 1.
        internal float Fetch(float x, float z)
        {
            int c = (int)Math.Floor((x - origin) / Cell), r = (int)Math.Floor((z - origin) / Cell);
            // Nearest cell, with no interpolation. 0.25 maps to 0 and 0.85 to 1; for example, 0.55
            // gives 0.5.
            return c < 0 || r < 0 || c >= n || r >= n ? 0f : Mathf.Clamp01((fetch[r * n + c] - 0.25f) / 0.6f);
        }

        internal Vector2 At(float x, float z)
        {
            // Bilinear between cell centres.
            float cc = (x - origin) / Cell - 0.5f, cr = (z - origin) / Cell - 0.5f;
            int c = (int)Math.Floor(cc), r = (int)Math.Floor(cr);
            if (c < 0 || r < 0 || c >= n - 1 || r >= n - 1) return Vector2.zero;
            float fc = cc - c, fr = cr - r;
            int i = r * n + c;
            float vx = Mathf.Lerp(Mathf.Lerp(u[i], u[i + 1], fc), Mathf.Lerp(u[i + n], u[i + n + 1], fc), fr);
            float vz = Mathf.Lerp(Mathf.Lerp(w[i], w[i + 1], fc), Mathf.Lerp(w[i + n], w[i + n + 1], fc), fr);
            var o = new Vector2(vx, vz);
            float m = o.magnitude;
            // Keeps the direction but takes the square root of the speed: 4 becomes 2, and 0.25
            // becomes 0.5.
            return m > 1e-6f ? o / Mathf.Sqrt(m) : Vector2.zero;
        }

        // Half the cores, leaving the rest to the game.
        private static readonly ParallelOptions Half = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };

        // 2D smooth value noise, deterministic in (seed, x, z).
        private sealed class Noise
        {
            private readonly int seed;
            public Noise(int seed) { this.seed = seed; }
            private float Lattice(int x, int z)
            {
                // The hash relies on int overflow wrapping, which is C#'s default unchecked
                // behaviour.
                int h = x * 374761393 + z * 668265263 + seed * 144269504;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                // The low 24 bits divided by 8388607, minus one, give a range from -1 to just
                // above 1.
                return (uint)((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 8388607f - 1f;
            }

            public float At(float x, float z)
            {
                // Floor rather than truncation, so negative coordinates pick the lattice cell
                // below.
                int ix = (int)Math.Floor(x), iz = (int)Math.Floor(z);
                float fx = x - ix, fz = z - iz;
                // The smoothstep 3f^2 - 2f^3 has zero slope at lattice points, so the noise has no
                // creases.
                fx = fx * fx * (3 - 2 * fx);
                fz = fz * fz * (3 - 2 * fz);
                float a = Mathf.Lerp(Lattice(ix, iz), Lattice(ix + 1, iz), fx);
                float b = Mathf.Lerp(Lattice(ix, iz + 1), Lattice(ix + 1, iz + 1), fx);
                return Mathf.Lerp(a, b, fz);
            }
        }
    }
}
