/*
 * Turns a Dam record into a ZPackage byte array and reads it back, and builds the console text
 * that describes dams near a point. The payload has a fixed core: a version int, position, grid
 * bounds, two bit-packed grids, runs, state fields and an optional pool with its storage curve.
 * For version 2 a nested gate block follows the core. After that comes a tail of optional
 * sections, each a string tag, then a byte array whose first int is that section's own version.
 * Parse reads the core strictly and then calls one reader per tail section, in the same order that
 * Payload writes them. Each reader peeks at the tag and rewinds when the tag is not its own, so a
 * missing section costs nothing and the next reader still finds its tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class Dams
    {
        /// <summary>
        /// Every write here must keep step with a read in Parse, in the same order and with the
        /// same type; adding or reordering a field without changing Parse shifts every later read.
        /// </summary>
        internal static byte[] Payload(Dam d)
        {
            ZPackage p = new ZPackage();
            // Version 2 marks that a gate block follows the pool block, and Parse reads that block
            // only when it sees 2; a dam without gates is written as version 1.
            p.Write(d.Gates.Length > 0 ? 2 : 1);
            p.Write(d.X); p.Write(d.Z);
            p.Write(d.Anchor);
            p.Write(d.River);
            p.Write(d.DownX);
            p.Write(d.DownZ);
            p.Write(d.ReachKey.Value);
            p.Write(d.BX0); p.Write(d.BZ0); p.Write(d.BW); p.Write(d.BH);
            // Wall and Below are bool grids of BW*BH cells each, stored by Pack as compressed
            // bits; Parse rejects the dam if either one unpacks to fewer cells.
            p.Write(Pack(d.Wall));
            p.Write(Pack(d.Below));
            // A null RunLevel is written as zero runs. The four run arrays are written in
            // lockstep, so RunWidth, RunX and RunZ need at least as many entries as RunLevel.
            int c = d.RunLevel != null ? d.RunLevel.Length : 0;
            p.Write(c);
            for (int i = 0; i < c; i++)
            {
                p.Write(d.RunLevel[i]); p.Write(d.RunWidth[i]); p.Write(d.RunX[i]); p.Write(d.RunZ[i]);
            }
            p.Write(d.Natural);
            p.Write(d.Floor);
            p.Write(d.Tail);
            p.Write((int)d.State);
            p.Write(d.WayRound);
            p.Write(d.WayRoundX);
            p.Write(d.WayRoundZ);
            p.Write(d.WayRoundWidth);
            p.Write((int)d.WayRoundKind);
            p.Write(d.WayRoundKey.Value);
            p.Write(d.SealedAt);
            p.Write(d.Found);
            p.Write(d.BrokenAt);
            p.Write(d.Gap); p.Write(d.Sill); p.Write(d.GapX); p.Write(d.GapZ);
            p.Write(d.Q0); p.Write(d.Size); p.Write(d.Melt);
            // The pool block is written only when both Pool and Reach exist, behind a bool that
            // tells Parse whether to read it. Reach is indexed alongside the curve arrays, so it
            // needs at least V.Length entries.
            bool held = d.Pool != null && d.Reach != null;
            p.Write(held);
            if (held)
            {
                Storage s = d.Pool;
                StorageCurve c2 = s.Curve;
                p.Write(s.X0); p.Write(s.Z0); p.Write(s.W); p.Write(s.H);
                // The elevation grid is stored compressed, and Parse requires it to decompress to
                // exactly W*H bytes.
                p.Write(Utils.Compress(s.E));
                p.Write(c2.H0); p.Write(c2.Dh);
                p.Write(c2.V.Length);
                for (int i = 0; i < c2.V.Length; i++)
                {
                    p.Write(c2.V[i]); p.Write(c2.A[i]); p.Write(c2.Out[i]); p.Write(d.Reach[i]);
                }
                p.Write(s.T);
                p.Write(s.V);
                p.Write(s.Q);
            }
            // Gates are written into their own package and then stored as one byte array. Parse
            // takes that whole array out of the outer stream before GatesFrom decodes it, so a bad
            // gate cannot shift the reads that come after it.
            if (d.Gates.Length > 0)
            {
                ZPackage g = new ZPackage();
                g.Write(d.Gates.Length);
                foreach (Gate gt in d.Gates)
                {
                    g.Write(gt.Key.Value);
                    g.Write(gt.Owner);
                    g.Write((int)gt.Piece);
                    g.Write(gt.X); g.Write(gt.Z); g.Write(gt.Sill); g.Write(gt.Soffit); g.Write(gt.Width); g.Write(gt.Top);
                    g.Write(gt.Control.At);
                    g.Write(gt.Control.From);
                    g.Write(gt.Control.Opening);
                    g.Write(gt.Control.Ramp);
                    // A null Flow is written as a count of zero. GatesFrom keeps a gate only when
                    // this count equals the pool curve's point count, or when there is no pool.
                    int n = gt.Flow != null ? gt.Flow.Length : 0;
                    g.Write(n);
                    for (int j = 0; j < n; j++) g.Write(gt.Flow[j]);
                }
                p.Write(g.GetArray());
            }
            // The surge section is written every time, with no condition. Parse reads any later
            // tagged section only when this one decodes, so it acts as the entry to the whole
            // tail.
            p.Write("surge");
            p.Write(Utils.Compress(KnotBlock(d.History)));
            // The count is the shorter of the two arrays, so a length mismatch drops the extra
            // entries instead of reading past the end of one array.
            if (d.CrestCell != null && d.CrestPass != null && d.CrestCell.Length > 0)
            {
                ZPackage c2 = new ZPackage();
                int n = System.Math.Min(d.CrestCell.Length, d.CrestPass.Length);
                c2.Write(n);
                for (int i = 0; i < n; i++)
                {
                    c2.Write(d.CrestCell[i]);
                    c2.Write(d.CrestPass[i]);
                }
                p.Write("crest");
                p.Write(Utils.Compress(c2.GetArray()));
            }
            // A hole is recorded only for a dam that is not whole and has a positive width, and
            // Hole on the read side also refuses it when the dam is whole.
            if (!d.Whole && d.HoleWidth > 0f)
            {
                ZPackage h = new ZPackage();
                h.Write(1);
                h.Write(d.HoleWidth);
                h.Write(d.HoleSill);
                h.Write(d.HoleSoffit);
                h.Write(d.HoleX);
                h.Write(d.HoleZ);
                p.Write("hole");
                p.Write(h.GetArray());
            }
            if (d.Detour != null)
            {
                ZPackage w = new ZPackage();
                w.Write(1);
                w.Write(d.Detour.X); w.Write(d.Detour.Z);
                w.Write(d.Detour.High);
                w.Write(d.Detour.HighX); w.Write(d.Detour.HighZ);
                w.Write(d.Detour.ToX); w.Write(d.Detour.ToZ);
                w.Write(d.Detour.Length);
                p.Write("detour");
                p.Write(w.GetArray());
            }
            // Values of 512 or less are left out, because SearchOf sets 512 as its default; 512 or
            // anything smaller reads back as exactly 512, and 2048 round-trips unchanged.
            if (d.Searched > 512f)
            {
                ZPackage s = new ZPackage();
                s.Write(1);
                s.Write(d.Searched);
                p.Write("search");
                p.Write(s.GetArray());
            }
            // Fed is written only when it is nonzero and the pool block was written, which matches
            // FedOf reading it only when a pool exists.
            if (d.Pool != null && d.Reach != null && d.Pool.Fed != 0f)
            {
                ZPackage f = new ZPackage();
                f.Write(1);
                f.Write(d.Pool.Fed);
                p.Write("fed");
                p.Write(f.GetArray());
            }
            // The wall section is always written. WallOf treats a zero key or a count below 1 as
            // absent and falls back to the dam's own key, with a count of 1.
            ZPackage m = new ZPackage();
            m.Write(1);
            m.Write(d.WallOrKey.Value);
            m.Write(d.Walls);
            m.Write(d.WallSince);
            p.Write("wall");
            p.Write(m.GetArray());
            // The pass section depends on both WayRound and WayRoundPassX being numbers, and the
            // round section below repeats this test, so round never appears without pass.
            if (!float.IsNaN(d.WayRound) && !float.IsNaN(d.WayRoundPassX))
            {
                ZPackage w = new ZPackage();
                w.Write(1);
                w.Write(d.WayRoundPassX);
                w.Write(d.WayRoundPassZ);
                w.Write(d.WayRoundPassWidth);
                p.Write("pass");
                p.Write(w.GetArray());
            }
            if (!float.IsNaN(d.WayRound) && !float.IsNaN(d.WayRoundPassX)
                && d.RoundLevel != null && d.RoundWidth != null && d.RoundLevel.Length > 0)
            {
                ZPackage q = new ZPackage();
                q.Write(1);
                int n = System.Math.Min(d.RoundLevel.Length, d.RoundWidth.Length);
                q.Write(n);
                for (int i = 0; i < n; i++)
                {
                    q.Write(d.RoundLevel[i]);
                    q.Write(d.RoundWidth[i]);
                }
                p.Write("round");
                p.Write(q.GetArray());
            }
            return p.GetArray();
        }

        /// <summary>
        /// Reads the optional round section into RoundLevel and RoundWidth. Any invalid entry
        /// leaves both fields as they were, and a truncated tail is caught, so the dam keeps its
        /// earlier values.
        /// </summary>
        private static void RoundOf(ZPackage p, Dam d)
        {
            try
            {
                if (!Tagged(p, "round")) return;
                ZPackage r = new ZPackage(p.ReadByteArray());
                if (r.ReadInt() != 1) return;
                int n = r.ReadInt();
                // The count must be between 1 and 4096, which keeps a corrupt count from
                // allocating huge arrays.
                if (n < 1 || n > 4096) return;
                float[] lv = new float[n];
                float[] wd = new float[n];
                for (int i = 0; i < n; i++)
                {
                    lv[i] = r.ReadSingle();
                    wd[i] = r.ReadSingle();
                    // Levels must be finite and strictly increasing, and each width must lie in
                    // (0, 100000); a NaN width fails the negated comparisons. For example, levels
                    // 1, 2, 2 are rejected at the third entry.
                    if (float.IsNaN(lv[i]) || float.IsInfinity(lv[i])
                        || !(wd[i] > 0f) || !(wd[i] < 100000f)
                        || (i > 0 && !(lv[i] > lv[i - 1]))) return;
                }
                d.RoundLevel = lv;
                d.RoundWidth = wd;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only the position is checked for NaN or infinity; the width is stored exactly as it was
        /// read.
        /// </summary>
        private static void PassOf(ZPackage p, Dam d)
        {
            try
            {
                if (!Tagged(p, "pass")) return;
                ZPackage r = new ZPackage(p.ReadByteArray());
                if (r.ReadInt() != 1) return;
                float x = r.ReadSingle(), z = r.ReadSingle(), w = r.ReadSingle();
                if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(z) || float.IsInfinity(z)) return;
                d.WayRoundPassX = x;
                d.WayRoundPassZ = z;
                d.WayRoundPassWidth = w;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns before reading the tag when there is no pool; Payload writes fed only when a
        /// pool exists, so the two stay consistent.
        /// </summary>
        private static void FedOf(ZPackage p, Dam d)
        {
            try
            {
                if (d.Pool == null || !Tagged(p, "fed")) return;
                ZPackage r = new ZPackage(p.ReadByteArray());
                if (r.ReadInt() != 1) return;
                float v = r.ReadSingle();
                // A non-finite value leaves Fed unchanged.
                if (!float.IsNaN(v) && !float.IsInfinity(v)) d.Pool.Fed = v;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The defaults are set before anything is read, so a missing, wrong-version or rejected
        /// wall section still leaves the dam's own key, a count of 1, and SealedAt as the start
        /// time.
        /// </summary>
        private static void WallOf(ZPackage p, Dam d)
        {
            d.WallKey = d.Key;
            d.Walls = 1;
            d.WallSince = d.SealedAt;
            try
            {
                if (!Tagged(p, "wall")) return;
                ZPackage r = new ZPackage(p.ReadByteArray());
                if (r.ReadInt() != 1) return;
                long key = r.ReadLong();
                int count = r.ReadInt();
                double since = r.ReadDouble();
                // All three values are checked before any of them is assigned, so a bad section
                // never leaves a mix of read values and default values.
                if (key == 0L || count < 1 || double.IsNaN(since) || double.IsInfinity(since)) return;
                d.WallKey = new WaterKey(key);
                d.Walls = count;
                d.WallSince = since;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Peeks at the next string. On a match the position moves past the tag, so the caller can
        /// read the section's bytes; on a mismatch the position is restored for the next reader. At
        /// the end of the buffer it returns false without reading.
        /// </summary>
        private static bool Tagged(ZPackage p, string tag)
        {
            int at = p.GetPos();
            if (at >= p.Size()) return false;
            if (p.ReadString() == tag) return true;
            p.SetPos(at);
            return false;
        }

        /// <summary>
        /// Clears all hole fields first, so a dam without a valid hole section always has a zero
        /// hole width.
        /// </summary>
        private static void Hole(ZPackage p, Dam d)
        {
            d.HoleWidth = d.HoleSill = d.HoleSoffit = d.HoleX = d.HoleZ = 0f;
            try
            {
                if (!Tagged(p, "hole")) return;
                ZPackage h = new ZPackage(p.ReadByteArray());
                if (h.ReadInt() != 1) return;
                float w = h.ReadSingle(), sill = h.ReadSingle(), soffit = h.ReadSingle();
                float x = h.ReadSingle(), z = h.ReadSingle();
                // Width must lie in (0, 512], the sill must be finite, and the soffit must be
                // finite and above the sill. A whole dam never keeps a hole, even when one was
                // stored.
                if (!(w > 0f) || !(w <= 512f) || float.IsNaN(sill) || float.IsInfinity(sill)
                    || !(soffit > sill) || float.IsInfinity(soffit) || float.IsNaN(x)
                    || float.IsNaN(z) || d.Whole) return;
                d.HoleWidth = w;
                d.HoleSill = sill;
                d.HoleSoffit = soffit;
                d.HoleX = x;
                d.HoleZ = z;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Detour starts out null and is set only when all eight values are finite and the length
        /// is not negative.
        /// </summary>
        private static void DetourOf(ZPackage p, Dam d)
        {
            d.Detour = null;
            try
            {
                if (!Tagged(p, "detour")) return;
                ZPackage w = new ZPackage(p.ReadByteArray());
                if (w.ReadInt() != 1) return;
                Detour got = new Detour
                {
                    X = w.ReadSingle(), Z = w.ReadSingle(),
                    High = w.ReadSingle(),
                    HighX = w.ReadSingle(), HighZ = w.ReadSingle(),
                    ToX = w.ReadSingle(), ToZ = w.ReadSingle(),
                    Length = w.ReadSingle()
                };
                // The values go into a temporary array only so that one Any call can check them
                // all for NaN or infinity.
                if (new[] { got.X, got.Z, got.High, got.HighX, got.HighZ, got.ToX, got.ToZ, got.Length }
                    .Any(v => float.IsNaN(v) || float.IsInfinity(v)) || got.Length < 0f) return;
                d.Detour = got;
            }
            catch (Exception) { }
        }

        private static void SearchOf(ZPackage p, Dam d)
        {
            // Any stored value outside (512, 16384] is ignored, and 512 is kept.
            d.Searched = 512f;
            try
            {
                if (!Tagged(p, "search")) return;
                ZPackage s = new ZPackage(p.ReadByteArray());
                if (s.ReadInt() != 1) return;
                float back = s.ReadSingle();
                if (back > 512f && back <= 16384f) d.Searched = back;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// In older mode the tag is read directly instead of through Tagged, so when a different
        /// string is found the position is not rewound.
        /// </summary>
        private static void Crest(ZPackage p, Dam d, bool older = false)
        {
            d.CrestCell = null;
            d.CrestPass = null;
            try
            {
                if (older ? p.GetPos() >= p.Size() || p.ReadString() != "crest"
                          : !Tagged(p, "crest")) return;
                ZPackage c = new ZPackage(Utils.Decompress(p.ReadByteArray()));
                int n = c.ReadInt();
                // Each crest entry names a cell of the BW*BH grid. The count can reach the full
                // cell count, and every index must fall inside the grid.
                int max = d.BW * d.BH;
                if (n < 0 || n > max) return;
                int[] cell = new int[n];
                float[] pass = new float[n];
                for (int i = 0; i < n; i++)
                {
                    cell[i] = c.ReadInt();
                    pass[i] = c.ReadSingle();
                    // The first out-of-range index or non-finite pass value abandons the whole
                    // section, and both arrays stay null.
                    if (cell[i] < 0 || cell[i] >= max || float.IsNaN(pass[i]) || float.IsInfinity(pass[i])) return;
                }
                d.CrestCell = cell;
                d.CrestPass = pass;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Decodes the always-written surge section into time and value arrays; both come back null
        /// when it is missing or invalid.
        /// </summary>
        private static void Knots(ZPackage p, out float[] ago, out float[] was)
        {
            ago = was = null;
            try
            {
                // The tag is read directly, so a mismatch consumes that string. On that path Parse
                // skips every later section, so the lost position does not matter.
                if (p.GetPos() >= p.Size() || p.ReadString() != "surge") return;
                ZPackage s = new ZPackage(Utils.Decompress(p.ReadByteArray()));
                int n = s.ReadInt();
                if (n < 0 || n > 4096) return;
                float[] a = new float[n], w = new float[n];
                for (int i = 0; i < n; i++)
                {
                    a[i] = s.ReadSingle();
                    w[i] = s.ReadSingle();
                    // Times must be non-negative and strictly increasing, and values must be
                    // finite. NaN times fail the negated comparisons.
                    if (!(a[i] >= 0f) || (i > 0 && !(a[i] > a[i - 1])) || float.IsNaN(w[i]) || float.IsInfinity(w[i])) return;
                }
                ago = a;
                was = w;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null for an unknown version, grid sides outside 1 to 512, a grid that fails to
        /// unpack, a run count outside 0 to 4096, or a pool block that fails its checks. The older
        /// and unsearched flags limit which tail sections are read.
        /// </summary>
        internal static Dam Parse(WaterKey key, int id, byte[] payload, bool older = false, bool unsearched = false)
        {
            ZPackage p = new ZPackage(payload);
            int v = p.ReadInt();
            if (v != 1 && v != 2) return null;
            Dam d = new Dam
            {
                Key = key, Id = id,
                X = p.ReadSingle(), Z = p.ReadSingle(),
                Anchor = p.ReadLong(),
                River = p.ReadInt(),
                DownX = p.ReadSingle(), DownZ = p.ReadSingle()
            };
            d.ReachKey = new WaterKey(p.ReadLong());
            d.BX0 = p.ReadSingle();
            d.BZ0 = p.ReadSingle();
            d.BW = p.ReadInt();
            d.BH = p.ReadInt();
            // The size test comes before the Unpack calls, so a bad BW or BH never causes a huge
            // allocation. For example, BW 20 and BH 10 expect 200 cells, which is 25 packed bytes.
            if (d.BW < 1 || d.BH < 1 || d.BW > 512 || d.BH > 512
                || !Unpack(p.ReadByteArray(), d.BW * d.BH, out d.Wall)
                || !Unpack(p.ReadByteArray(), d.BW * d.BH, out d.Below)) return null;
            int runs = p.ReadInt();
            if (runs < 0 || runs > 4096) return null;
            d.RunLevel = new float[runs];
            d.RunWidth = new float[runs];
            d.RunX = new float[runs];
            d.RunZ = new float[runs];
            for (int i = 0; i < runs; i++)
            {
                d.RunLevel[i] = p.ReadSingle();
                d.RunWidth[i] = p.ReadSingle();
                d.RunX[i] = p.ReadSingle();
                d.RunZ[i] = p.ReadSingle();
            }
            d.Natural = p.ReadSingle();
            d.Floor = p.ReadSingle();
            d.Tail = p.ReadSingle();
            d.State = (Verdict)p.ReadInt();
            d.WayRound = p.ReadSingle();
            d.WayRoundX = p.ReadSingle();
            d.WayRoundZ = p.ReadSingle();
            d.WayRoundWidth = p.ReadSingle();
            d.WayRoundKind = (byte)p.ReadInt();
            d.WayRoundKey = new WaterKey(p.ReadLong());
            d.SealedAt = p.ReadDouble();
            d.Found = p.ReadBool();
            d.BrokenAt = p.ReadDouble();
            d.Gap = p.ReadSingle();
            d.Sill = p.ReadSingle();
            d.GapX = p.ReadSingle();
            d.GapZ = p.ReadSingle();
            d.Q0 = p.ReadSingle();
            d.Size = p.ReadSingle();
            d.Melt = p.ReadSingle();
            if (p.ReadBool())
            {
                Storage s = new Storage
                {
                    Key = key, Kind = StorageKind.Reservoir,
                    X0 = p.ReadSingle(), Z0 = p.ReadSingle(),
                    W = p.ReadInt(), H = p.ReadInt()
                };
                byte[] pk = Utils.Decompress(p.ReadByteArray());
                StorageCurve c = new StorageCurve { H0 = p.ReadSingle(), Dh = p.ReadSingle() };
                int n = p.ReadInt();
                // Pool checks: grid sides 1 to 1024, elevation bytes equal to W*H, 2 to 200 curve
                // points, and a positive Dh. The grid is decompressed before this test, because
                // its length is needed for it.
                if (s.W < 1 || s.H < 1 || s.W > 1024 || s.H > 1024
                    || pk.Length != s.W * s.H || n < 2 || n > 200 || !(c.Dh > 0f)) return null;
                s.E = pk;
                c.V = new float[n];
                c.A = new float[n];
                c.Out = new float[n];
                d.Reach = new float[n];
                for (int i = 0; i < n; i++)
                {
                    c.V[i] = p.ReadSingle();
                    c.A[i] = p.ReadSingle();
                    c.Out[i] = p.ReadSingle();
                    d.Reach[i] = p.ReadSingle();
                }
                s.Curve = c;
                s.T = p.ReadDouble();
                s.V = p.ReadSingle();
                s.Q = p.ReadSingle();
                d.Pool = s;
            }
            // Version 1 payloads carry no gate block, so Gates keeps whatever value the Dam
            // initializer gives it.
            if (v >= 2) d.Gates = GatesFrom(p.ReadByteArray(), key, d.Pool);
            float[] a, w;
            Knots(p, out a, out w);
            // The history is started even when Knots fails and a and w are null. Its start time is
            // the pool's time, or 0 when there is no pool.
            d.History.Start(d.Pool != null ? d.Pool.T : 0, a, w);
            // The tagged tail is read only after the surge section decodes. Older payloads stop
            // after crest, and unsearched ones stop after detour, keeping the defaults that each
            // skipped reader would have set.
            if (a != null)
            {
                Crest(p, d, older);
                if (!older)
                {
                    Hole(p, d);
                    DetourOf(p, d);
                    if (!unsearched) { SearchOf(p, d); FedOf(p, d); WallOf(p, d); PassOf(p, d); RoundOf(p, d); }
                }
            }
            // When WallOf was never called, for example on the older or unsearched path or with no
            // surge section, this sets the same fallback key and start time that WallOf would set.
            if (d.WallKey.Value == 0L)
            {
                d.WallKey = key;
                d.WallSince = d.SealedAt;
            }
            Derive(d);
            return d;
        }

        /// <summary>
        /// Decodes the nested gate block, keeping at most 8 gates. When a pool exists, only gates
        /// whose flow count matches the pool curve are kept. An exception part-way through returns
        /// the gates collected so far.
        /// </summary>
        private static Gate[] GatesFrom(byte[] block, WaterKey dam, Storage pool)
        {
            List<Gate> list = new List<Gate>();
            try
            {
                ZPackage g = new ZPackage(block);
                int n = g.ReadInt();
                for (int i = 0; i < n; i++)
                {
                    Gate gt = new Gate
                    {
                        Key = new WaterKey(g.ReadLong()),
                        Owner = g.ReadLong(),
                        Piece = (uint)g.ReadInt(),
                        X = g.ReadSingle(), Z = g.ReadSingle(),
                        Sill = g.ReadSingle(), Soffit = g.ReadSingle(),
                        Width = g.ReadSingle(), Top = g.ReadSingle()
                    };
                    gt.Control = new Control
                    {
                        Key = gt.Key, Connection = dam, Element = list.Count,
                        Sill = gt.Sill, Width = gt.Width,
                        At = g.ReadDouble(), From = g.ReadSingle(),
                        Opening = g.ReadSingle(), Ramp = g.ReadDouble()
                    };
                    int k = g.ReadInt();
                    // A flow count outside 0 to 200 ends decoding, because the stream position can
                    // no longer be trusted.
                    if (k < 0 || k > 200) break;
                    gt.Flow = k > 0 ? new float[k] : null;
                    for (int j = 0; j < k; j++) gt.Flow[j] = g.ReadSingle();
                    if (list.Count < 8
                        && (pool == null || k == pool.Curve.V.Length)) list.Add(gt);
                }
            }
            catch (Exception) { }
            return list.ToArray();
        }

        /// <summary>
        /// The first dam seen for each key wins and later duplicates are dropped. When copy is
        /// given, it runs only on the dams that are kept.
        /// </summary>
        internal static Dictionary<WaterKey, Dam> ByKey(IEnumerable<Dam> dams, Func<Dam, Dam> copy = null)
        {
            Dictionary<WaterKey, Dam> map = new Dictionary<WaterKey, Dam>();
            foreach (Dam d in dams)
                if (!map.ContainsKey(d.Key)) map[d.Key] = copy != null ? copy(d) : d;
            return map;
        }

        internal static byte[] Pack(bool[] cells)
        {
            // Bit i goes into byte i/8 at bit i%8, lowest bit first. For example, [true, false,
            // true] packs to the single byte 5, and 10 cells need 2 bytes.
            byte[] b = new byte[(cells.Length + 7) / 8];
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i]) b[i >> 3] |= (byte)(1 << (i & 7));
            }
            return Utils.Compress(b);
        }

        private static bool Unpack(byte[] packed, int count, out bool[] cells)
        {
            cells = null;
            if (packed == null) return false;
            byte[] b = Utils.Decompress(packed);
            // Too few bytes for count cells fails; extra bytes are ignored, since they come from
            // the padding in the last byte.
            if (b.Length * 8 < count) return false;
            cells = new bool[count];
            for (int i = 0; i < count; i++) cells[i] = (b[i >> 3] & (1 << (i & 7))) != 0;
            return true;
        }

        /// <summary>
        /// Returns null unless At finds a dam at the point and a live dam has that Id. Below the
        /// dam it describes the river's share of the flow and its level change; otherwise it
        /// describes the pool.
        /// </summary>
        internal static string Describe(Vector3 at)
        {
            Api.DamArgs a;
            if (!At(at, out a)) return null;
            Dam d = live.FirstOrDefault(o => o.Id == a.Id);
            if (d == null) return null;
            if (a.Below)
            {
                int p = CurrentField.PointNear(at.x, at.z, 60f);
                // Level changes within 0.005 m either way count as none.
                string how = a.Surge > 0.005f
                    ? FormattableString.Invariant($"its level {a.Surge:+0.00} m with what the dam lets out")
                    : a.Surge < -0.005f
                        ? FormattableString.Invariant($"its level {a.Surge:0.00} m while the dam holds water back")
                        : "its level where the water below holds it";
                float how0, every, how2, by;
                string say = WaterNet.Reaches(d.BelowPoint, d.Key.Value, p,
                    out how0, out every, out how2, out by)
                    ? FormattableString.Invariant($"; {how0:0} m down the river from the dam, where a change at the dam arrives {every:0} real s later")
                        + (how2 < 0.995f ? FormattableString.Invariant($" ({how2 * 100f:0}% of it; the rest by {by:0} s, its ways round an island adding as they arrive)") : "")
                    : "";
                return FormattableString.Invariant($"below dam {d.Id} ({Vector2.Distance(new Vector2(at.x, at.z), new Vector2(d.X, d.Z)):0} m off): the river here carries {a.Share * 100f:0}% of its water (")
                    + (a.Share > 1.005f ? "the pool's water pouring out" : a.Share < 0.995f ? "the dam holds the rest back" : "all of it comes over") + $"); {how}{say}";
            }
            return FormattableString.Invariant($"in dam {d.Id}'s pool: ") + Words(d, HydrologyClock.Now)
                + Still(d);
        }

        /// <summary>
        /// Scans all outlets for the largest drift and the largest value Sink gives at an opening's
        /// mouth. It describes an opening only when it has a lintel, carries flow, and lies more
        /// than 0.02 m under the surface.
        /// </summary>
        private static string Still(Dam d)
        {
            Outlet[] at = d.Outlets; float drift = 0f, cross = 0f;
            StringBuilder mouths = new StringBuilder();
            if (at != null) foreach (Outlet o in at)
            {
                drift = Math.Max(drift, o.Drift);
                cross = Math.Max(cross, Sink(o.Q, 2f * o.Half, o.Depth, 0f, o.Speed));
                if (o.Lintel && d.Level > o.Soffit + 0.02f && o.Q > 0f)
                {
                    // The lift is the opening's height from sill to soffit; the width is twice
                    // Half.
                    float lift = o.Soffit - o.Sill, w = 2f * o.Half;
                    mouths.Append(FormattableString.Invariant($"; an opening {w:0.0} m wide from {o.Sill:0.00} up to {o.Soffit:0.00}, {d.Level - o.Soffit:0.00} m under the surface, passing {o.Q:0.0} m³/s at {o.Speed:0.0} m/s"));
                    if (o.Eye > 0f) mouths.Append(FormattableString.Invariant($", a whirlpool's eye over it ({o.Eye * 100f:0}%, {2f * o.Core:0.0} m across, turning at {Math.Abs(o.Spin):0.00} m/s)"));
                    if (o.Boil > 0f) mouths.Append(FormattableString.Invariant($", its jet coming up {Vector2.Distance(new Vector2(o.X, o.Z), new Vector2(o.BoilX, o.BoilZ)):0.0} m below the dam (pushing out at {o.Boil:0.00} m/s over {o.BoilRadius:0} m)"));
                    mouths.Append(DragUnder.Enabled.Value
                        ? FormattableString.Invariant($"; it drags swimmers within {DragReach * lift:0.0} m of it under")
                            + (lift < 1f || w < 1f ? FormattableString.Invariant($" and holds them against it (under {1f:0} m: too small to pass)") : " and through it when they're close")
                        : "; [Dams] DragUnder is off: it drags nobody under");
                }
            }
            string of = drift > 0f ? FormattableString.Invariant($"; the water near the dam stands still but for a drift toward where it leaves, {drift:0.00} m/s at most") : "; the water near the dam stands still";
            // The speed at the mouth is added only when it beats the drift by more than 0.005 m/s.
            if (cross > drift + 0.005f) of += FormattableString.Invariant($", drawn faster close to an opening: {cross:0.00} m/s at its mouth");
            return of + mouths;
        }

        /// <summary>
        /// Builds the dam console report. The host reports the server's own state, and a client
        /// reports what the server shared. After that it lists every dam within 1 km of the point,
        /// nearest first.
        /// </summary>
        internal static string Command(Vector3 at)
        {
            ZNet net = ZNet.instance;
            if (net == null) return "dam: not in a world";
            StringBuilder sb = new StringBuilder();
            bool host = net.IsServer();
            if (crest) sb.Append("dams: NorgerWater draws this game's sea, so no pool is raised here (the server's word is kept, but not drawn)\n");
            if (host)
                sb.Append(!Enabled.Value ? "dams: [Dams] Enabled is off, so this game, hosting the world, finds no dams" : DamsServer.State());
            else
                sb.Append(ServerShares
                    ? $"dams: the server's word: {records.Count} dam{(records.Count == 1 ? "" : "s")} in all"
                    : "dams: the server sends no word of dams (its Dalvavo is older than this, or the settings haven't come yet): the rivers here run as before");
            double now = HydrologyClock.Now;
            List<Dam> near = records
                .Where(d => Vector2.Distance(new Vector2(d.X, d.Z), new Vector2(at.x, at.z)) < 1000f)
                .OrderBy(d => Vector2.Distance(new Vector2(d.X, d.Z), new Vector2(at.x, at.z))).ToList();
            if (near.Count == 0) sb.Append("\n  none within 1 km");
            foreach (Dam d in near)
            {
                sb.Append(FormattableString.Invariant($"\n  {d.Id}: across river {d.River} at ({d.X:0}, {d.Z:0}), {Vector2.Distance(new Vector2(d.X, d.Z), new Vector2(at.x, at.z)):0} m off; crest {d.CrestLow:0.00}, the river's ordinary level {d.Natural:0.00} (this spell {d.Floor:0.00}, below it {d.Tail:0.00}); "));
                sb.Append(d.Whole ? FormattableString.Invariant($"closed {Ago(now, d.SealedAt)}{(d.Found ? " (found standing)" : "")}")
                    : FormattableString.Invariant($"breached {Ago(now, d.BrokenAt)}: ") + Breach(d));
                sb.Append(FormattableString.Invariant($"; its pool's key {d.Key}, its wall's {d.WallOrKey}")
                    + (d.Walls > 1 ? FormattableString.Invariant($" (its {Nth(d.Walls)} wall, closing it since {Ago(now, d.WallSince)})") : ""));
                sb.Append("; ").Append(Words(d, now));
                // Flow and storage figures are added only for dams whose Holds flag is set. Stored
                // volume is taken above the volume at the river's ordinary level and never drops
                // below 0.
                if (d.Holds)
                {
                    float level = Stored(d, now);
                    float stands = OutNow(d, level, now, false), round = OutNow(d, level, now, true);
                    sb.Append(FormattableString.Invariant($". Inflow {InflowOf(d):0.0} m³/s{(d.Pool.Fed != 0f ? FormattableString.Invariant($" ({d.Pool.Fed:+0.0;-0.0} from the dams above)") : "")}, {stands:0.0} out ({round:0.0} over or through it, {stands - round:0.0} round it); stored {Math.Max(0f, level - d.Pool.VolumeAt(d.Natural)):0} m³ over the river's ordinary level; key {d.Key}"));
                }
                sb.Append(Gates(d, now));
                sb.Append(Downriver(d));
            }
            if (host) sb.Append(DamsServer.Looked(at));
            return sb.ToString();
        }

        /// <summary>
        /// Lists points downriver from the dam, printing a point only when it lies at least 100 m
        /// past the last one printed, and always printing the final point.
        /// </summary>
        private static string Downriver(Dam d)
        {
            List<ValueTuple<int, float, float, float>> way = new List<ValueTuple<int, float, float, float>>();
            if (d.BelowPoint < 0 || !WaterNet.Along(d.BelowPoint, d.Key.Value, way) || way.Count == 0) return "";
            StringBuilder sb = new StringBuilder(FormattableString.Invariant($"\n    below it, to where its river ends {way[way.Count - 1].Item2:0} m down (a change at the dam takes {way[way.Count - 1].Item3:0} real s to get there):"));
            float more = 0f;
            for (int i = 0; i < way.Count; i++)
            {
                ValueTuple<int, float, float, float> w = way[i];
                // For distances 0, 40, 120, 180 and 250 this prints 0, 120 and 250. The distance
                // 250 prints because it is the last point, not because of the 100 m gap.
                if (!(w.Item2 < more) || i >= way.Count - 1)
                {
                    more = w.Item2 + 100f;
                    sb.Append(FormattableString.Invariant($" {w.Item2:0} m {WaterNet.FlowFactor(w.Item1) * 100f:0}% {w.Item4:+0.00;-0.00} m ({w.Item3:0} s);"));
                }
            }
            // Every printed entry ends in a semicolon and the last entry is always printed, so
            // this removes exactly that final semicolon.
            sb.Length--;
            return sb.ToString();
        }
    }
}
