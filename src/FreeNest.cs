using System;
using UnityEngine;

namespace Dalvavo
{
    // A refined patch nested in a coarse free grid.
    //
    // A coarse cell's water is not split evenly at seal time: it MOVES to wherever the ground is lowest. The move is
    // height-preserving (a surface level is found across the patch's fine cells and each cell is re-filled to that
    // level), so the cut itself creates no head and no flux.
    //
    // The coupling: the coarse cell takes the seam-face flux scaled by the fine-to-coarse width ratio, the refined
    // cell takes the same face whole.
    internal sealed class FreeNest
    {
        public readonly FreeGrid Coarse;
        public readonly FreeGrid Fine;
        public readonly int I0, J0;    // coarse index of the refined patch's lower-left cell
        public readonly int Wc, Hc;    // coarse cells the patch occupies
        public readonly int R;         // refinement ratio
        public FreeFault Fault;

        public FreeNest(FreeGrid coarse, int i0, int j0, int wc, int hc, int ratio, double[] fineGround)
        {
            Coarse = coarse; I0 = i0; J0 = j0; Wc = wc; Hc = hc; R = ratio;
            // The ring of coarse cells one outside the patch must exist, because Seam reads I0-1,
            // I0+Wc, J0-1 and J0+Hc.
            if (i0 < 1 || j0 < 1 || i0 + wc >= coarse.W || j0 + hc >= coarse.H)
                throw new ArgumentException("FreeNest: the patch must lie strictly inside the coarse grid");
            // Fine cell width is coarse.Dx / ratio, for example 4 / 4 = 1.
            Fine = new FreeGrid(wc * ratio, hc * ratio, coarse.Dx / ratio, fineGround)
                { OpenEdges = true, Manning = coarse.Manning, Wets = coarse.Wets, Sleeps = coarse.Sleeps };
            // MOVE the water instead of splitting it -- see Move.
            for (int j = j0; j < j0 + hc; j++)
                for (int i = i0; i < i0 + wc; i++)
                    Move(coarse.Cell(i, j), i - i0, j - j0);
            // Pin the coarse blocks covering the patch and the ring around it.
            for (int j = j0 - 1; j <= j0 + hc; j++)
                for (int i = i0 - 1; i <= i0 + wc; i++)
                    coarse.Pinned[coarse.BlockOf(coarse.Cell(i, j))] = true;
            // And pin the fine grid's edge blocks, where the seam faces are.
            for (int k = 0; k < Fine.Pinned.Length; k++)
            {
                int i = k % Fine.BW, j = k / Fine.BW;
                Fine.Pinned[k] = i == 0 || j == 0 || i == Fine.BW - 1 || j == Fine.BH - 1;
            }
        }

        // Refill the coarse cell to the level at which its volume sits across its FINE cells (the lake-initialiser's
        // bisection). Height-preserving: the move itself creates no head and no flux. Momentum leaves with the water.
        void Move(int kc, int ic, int jc)
        {
            var c = Coarse;
            double vol = c.Depth[kc] * c.Area;
            // Velocity is read before Cover(kc). Below 1e-4 depth it is taken as zero so a
            // near-dry cell does not divide by almost nothing.
            double u = c.Depth[kc] > 1e-4 ? c.Hu[kc] / c.Depth[kc] : 0, v = c.Depth[kc] > 1e-4 ? c.Hv[kc] / c.Depth[kc] : 0;
            var fk = new int[R * R];
            for (int b = 0; b < R; b++) for (int a = 0; a < R; a++) fk[b * R + a] = Fine.Cell(ic * R + a, jc * R + b);
            c.Cover(kc);
            if (vol <= 0) return;
            double floor = double.MaxValue;
            foreach (int k in fk) floor = Math.Min(floor, Fine.Ground[k]);

            // This brackets the level. With all the water in the single lowest fine cell the level
            // would be floor + vol / Fine.Area, so the true level is no higher than that; the +1
            // is margin.
            double lo = floor, hi = floor + vol / Fine.Area + 1;
            for (int it = 0; it < 200; it++)
            {
                double L = 0.5 * (lo + hi), s = 0;
                // Stop once the midpoint no longer differs from either bound in double precision.
                if (L <= lo || L >= hi) break;
                foreach (int k in fk) s += Math.Max(L - Fine.Ground[k], 0);
                // This keeps the rule that lo never holds more than vol and hi never less.
                if (s * Fine.Area > vol) hi = L; else lo = L;
            }
            double placed = 0; int top = fk[0];
            foreach (int k in fk)
            {
                double d = Math.Max(lo - Fine.Ground[k], 0);
                // Each fine cell keeps the coarse velocity, so momentum scales with the depth it
                // receives.
                Fine.Depth[k] = d; Fine.Hu[k] = d * u; Fine.Hv[k] = d * v;
                placed += d * Fine.Area; if (d > Fine.Depth[top]) top = k;
            }
            // The bisection leaves lo at or just under the true level, so placed never exceeds
            // vol. Adding the shortfall to the deepest cell keeps the moved volume exact.
            Fine.Depth[top] += (vol - placed) / Fine.Area;     // the wedge's fine-scale remainder
        }

        internal double Stored() { return Coarse.Stored() + Fine.Stored(); }
        internal double Booked() { return Coarse.Booked() + Fine.Booked(); }

        // One step. Each grid walks its own CFL from its own wave amplitude -- the nest admits a step only as large
        // as EVERY member admits. The seam's wave estimate is measured first, and only then the grids step.
        internal double Step(double dtMax)
        {
            double sc = Coarse.Fluxes(), sf = Fine.Fluxes();
            // smax is reset here because Face only ever raises it.
            smax = 0; Seam();
            double dt = dtMax;
            if (sc > 0) dt = Math.Min(dt, 0.45 * Coarse.Dx / sc);
            double sg = Math.Max(sf, smax);
            // Seam waves are limited against the fine cell width. For example, with Fine.Dx 1 and
            // a speed of 8 the step is 0.45 * 1 / 8 ≈ 0.056.
            if (sg > 0) dt = Math.Min(dt, 0.45 * Fine.Dx / sg);
            Coarse.Advance(dt); Fine.Advance(dt);
            return dt;
        }

        internal void Run(double until, double dtMax = 0.5)
        {
            while (Fine.T < until - 1e-9) Step(Math.Min(dtMax, until - Fine.T));
        }

        // ---- the seam ---------------------------------------------------------------------------------------

        double smax;           // this step's seam wave estimate

        void Seam()
        {
            int pw = Wc * R, ph = Hc * R;
            // West and east faces.
            for (int jf = 0; jf < ph; jf++)
            {
                // Fine rows map to coarse rows by integer division. For example, with R = 3, rows
                // 0..2 map to J0.
                int jc = J0 + jf / R;
                Face(Coarse.Cell(I0 - 1, jc), Fine.Cell(0, jf), true, true);
                Face(Coarse.Cell(I0 + Wc, jc), Fine.Cell(pw - 1, jf), false, true);
            }
            // South and north faces.
            for (int iff = 0; iff < pw; iff++)
            {
                int ic = I0 + iff / R;
                Face(Coarse.Cell(ic, J0 - 1), Fine.Cell(iff, 0), true, false);
                Face(Coarse.Cell(ic, J0 + Hc), Fine.Cell(iff, ph - 1), false, false);
            }
        }

        // x: the face normal runs in x, so the NORMAL momentum is Hu and the TANGENTIAL Hv. 'coarseLow' flags which
        // side the low index is on.
        void Face(int kc, int kf, bool coarseLow, bool x)
        {
            // cg and fg are the low-index and high-index sides, not necessarily the coarse and
            // fine grids.
            var cg = coarseLow ? Coarse : Fine; var fg = coarseLow ? Fine : Coarse;
            int ka = coarseLow ? kc : kf, kb = coarseLow ? kf : kc;
            double da = cg.Depth[ka], db = fg.Depth[kb];
            if (da <= 0 && db <= 0) return;
            // A face between two cells that both hold a booking is left alone.
            if (cg.HeldBook[ka] >= 0 && fg.HeldBook[kb] >= 0) return;
            double zf = Math.Max(cg.Ground[ka], fg.Ground[kb]);
            var hna = x ? cg.Hu : cg.Hv; var hta = x ? cg.Hv : cg.Hu;
            var hnb = x ? fg.Hu : fg.Hv; var htb = x ? fg.Hv : fg.Hu;

            double Fa, Hna, Hta, Pa; double Fb, Hnb, Htb, Pb;
            Fa = FreeGrid.Side(da, hna[ka], hta[ka], cg.Ground[ka], zf, +1, Fine.Weirs, out Hna, out Hta, out Pa);
            Fb = FreeGrid.Side(db, hnb[kb], htb[kb], fg.Ground[kb], zf, -1, Fine.Weirs, out Hnb, out Htb, out Pb);

            double F = 0, Hn = 0, Ht = 0;
            if (Fa > 0 || Fb > 0)
            {
                double tq = FreeGrid.Hll(Fa, Hna, Hta, Fb, Hnb, Htb, FreeFault.None, out F, out Hn, out Ht);
                if (tq > smax) smax = tq;
                // A thin film carries no flux; each side keeps only its hydrostatic pressure.
                if (Fine.Wets && FreeGrid.Films(F, da, db)) { F = Hn = Ht = 0; Pa = 4.905 * da * da; Pb = 4.905 * db * db; }
            }

            // Apportion by width: the coarse cell takes the face scaled by the fine-to-coarse ratio, the fine cell
            // takes it whole. Momentum follows the same share as the mass.
            double share = Fault == FreeFault.SeamCoarseWidth ? 1 : (Fine.Dx / Coarse.Dx);
            double tc = coarseLow ? share : 1, tf = coarseLow ? 1 : share;

            var dta = x ? cg.Dhu : cg.Dhv; var dna = x ? cg.Dhv : cg.Dhu;
            var dtb = x ? fg.Dhu : fg.Dhv; var dnbb = x ? fg.Dhv : fg.Dhu;
            cg.Dh[ka] -= F * tc;
            fg.Dh[kb] += F * tf;
            dta[ka] -= (Hn + Pa) * tc;
            dtb[kb] += (Hn + Pb) * tf;
            dna[ka] -= Ht * tc;
            dnbb[kb] += Ht * tf;
        }
    }
}
