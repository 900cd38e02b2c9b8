/*
 * Checks the dam judge's "way round" logic on small made-up grids of 4 m cells. Bent and Bend lay
 * a river bending through a box with an oblique wall across it. They walk outward from the cells
 * below the wall through low open ground and let Claim mark river cells reached that way. They
 * then flood the footprint from the cells above the wall, judge the result and build the detour.
 * The tests compare verdicts, way-round levels, cells and tables with fixed expected numbers, and
 * round-trip dam records through Dams.Payload and Dams.Parse. Dug supplies dug or raised ground,
 * and Valley supplies a scalable straight valley for the growing-search tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Riverheim;

namespace Dalvavo;

internal static partial class DamsServer
{
    /// <summary>
    /// Runs the bend with and without the loop of another river's water. It puts the looped result
    /// into a dam record with a hole block, writes it, and reads it back both normally and as an
    /// older game would. Only the first reading should carry the detour.
    /// </summary>
    internal static bool DetourTest(out string said)
    {
        var (alone, aloneFlood, aloneDetour, aloneClaimed) = Bent(false);
        var (joined, joinedFlood, detour, joinedClaimed) = Bent(true);

        // BX0/BZ0 of 96/48 are the grid box's corner (cells 24 and 12 times 4 m). BrokenAt and the
        // Hole fields give the record a hole block, so the detour block is read back after it.
        var dam = new Dams.Dam
        {
            Key = WaterKey.Of("DM", new long[] { 7L, 8L, 10L }),
            Id = 2,
            X = 114f,
            Z = 66f,
            River = 368,
            BX0 = 96f,
            BZ0 = 48f,
            BW = 4,
            BH = 4,
            Wall = new bool[16],
            Below = new bool[16],
            RunLevel = new[] { 32f },
            RunWidth = new[] { 20f },
            RunX = new[] { 114f },
            RunZ = new[] { 66f },
            Natural = 30.9f,
            State = joined,
            WayRound = joinedFlood.WayRound,
            WayRoundX = joinedFlood.WayRoundX,
            WayRoundZ = joinedFlood.WayRoundZ,
            WayRoundWidth = joinedFlood.WayRoundWidth,
            WayRoundKind = joinedFlood.WayRoundKind,
            Detour = detour,
            BrokenAt = 1d,
            HoleWidth = 2f,
            HoleSill = 28.9f,
            HoleSoffit = 30.9f,
            HoleX = 114f,
            HoleZ = 66f
        };

        string words = Dams.Words(dam, 0d);
        byte[] payload = Dams.Payload(dam);
        Dams.Dam read = Dams.Parse(dam.Key, dam.Id, payload, false, false);
        // The fourth argument true reads the payload as an older game does; the expected result is
        // a record with no detour.
        Dams.Dam older = Dams.Parse(dam.Key, dam.Id, payload, true, false);

        // Every detour field is compared exactly, and the read copy must produce the same words as
        // the original, so any field lost in the payload shows up in the text too.
        bool readBack = detour != null
            && read?.Detour != null
            && read.Detour.X == detour.X
            && read.Detour.Z == detour.Z
            && read.Detour.High == detour.High
            && read.Detour.HighX == detour.HighX
            && read.Detour.HighZ == detour.HighZ
            && read.Detour.ToX == detour.ToX
            && read.Detour.ToZ == detour.ToZ
            && read.Detour.Length == detour.Length
            && read.HoleWidth == 2f
            && Dams.Words(read, 0d) == words;

        // Without the loop the only way round is over the 34 m land, so the level must reach about
        // 34 and nothing of the river above may be claimed.
        bool aloneRight = alone == Dams.Verdict.Judged
            && aloneFlood.WayRound >= 33.99f
            && aloneClaimed == 0
            && aloneDetour == null;

        // With the loop, the way round is the 30.9 level handed to Claim. (98, 46) is the centre
        // of cell (24, 11), the first river cell past the box on the river above. Either of two Z
        // values is accepted for the detour's start.
        bool joinedRight = joined == Dams.Verdict.Bypassed
            && joinedFlood.WayRoundKind == 3
            && joinedFlood.WayRound == 30.9f
            && joinedFlood.WayRoundX == 98f
            && joinedFlood.WayRoundZ == 46f
            && joinedClaimed > 0
            && detour != null
            && detour.X == 14f
            && (detour.Z == 34f || detour.Z == 38f)
            && detour.High == 30.5f
            && detour.HighX == 82f
            && detour.ToX == 146f
            && detour.ToZ == 122f
            && detour.Length > 300f
            && detour.Length < 450f
            && words.Contains(Dams.Along(detour))
            && words.EndsWith("the river runs on below it as before");

        said = FormattableString.Invariant($"a river bending east then north-east, an oblique wall across the bend: alone {alone} (its way round {aloneFlood.WayRound:0.00}, over the land; the walk below claimed {aloneClaimed} cells of the river above); ")
            + FormattableString.Invariant($"joined round through another river's water: {joined} at {joinedFlood.WayRound:0.00} at ({joinedFlood.WayRoundX:0}, {joinedFlood.WayRoundZ:0}), the first cell past the patch on the river above (the walk below claimed {joinedClaimed} cells of it): \"")
            + words
            + FormattableString.Invariant($"\"; the record's detour block read back after a hole's: {readBack}; an older game's read: {(older != null && older.Detour == null ? "none" : "wrong")}");

        // Both Judged/Bypassed checks and the read-back must hold, and the older reading must
        // exist yet carry no detour.
        return aloneRight & joinedRight & readBack && older != null && older.Detour == null;
    }

    /// <summary>
    /// Builds the 48 x 40 bent-river grid, walks from below the wall, claims, floods, and returns
    /// the verdict, flood, detour and the count of claimed cells above the wall. When loop is set,
    /// the cells of BentLoop are added as a second river.
    /// </summary>
    private static (Dams.Verdict, Storage.Flooded, Dams.Detour, int) Bent(bool loop)
    {
        // The sign gives the cell's side of an oblique wall line through cell (28, 16). For cell
        // (30, 15) it is 2*2 - 1 = 3, below the wall; for (26, 16) it is -4, above. The values
        // -1..1 are the wall itself.
        int Wall(int x, int z)
        {
            return 2 * (x - 28) + (z - 16);
        }

        // Three legs of the channel: a run along z 8-9, a diagonal band where x - z is 11 to 13,
        // and a run along x 36-37.
        bool Channel(int x, int z)
        {
            return (z >= 8 && z <= 9 && x >= 4 && x <= 19)
                || (x - z >= 11 && x - z <= 13 && z >= 8 && z <= 24)
                || (x >= 36 && x <= 37 && z >= 24 && z <= 35);
        }

        int cells = 48 * 40;
        var foot = new Storage.Footprint
        {
            X0 = 0f,
            Z0 = 0f,
            W = 48,
            H = 40,
            Route = new float[cells],
            Floor = new float[cells],
            Other = new float[cells],
            OtherKind = new byte[cells],
            OtherKey = new long[cells],
            Side = new byte[cells],
            Start = 30.4f,
            Stop = 35f
        };
        var joined = new Joined { Via = new int[cells], Below = new bool[cells], Above = new bool[cells] };
        var owners = new int[cells];
        var up = new bool[cells];
        var open = new bool[cells];
        var queue = new Queue<int>();

        for (int c = 0; c < cells; c++)
        {
            int x = c % 48;
            int z = c / 48;
            bool river = Channel(x, z) || BentLoop(loop, x, z);
            // Land stands at 34 and river beds at 28. A loop cell at x 20 is a 30.5 sill, still
            // under the 30.85 open limit.
            float ground = !river ? 34f : BentLoop(loop, x, z) && x == 20 ? 30.5f : 28f;
            // Floors are clamped to at least 30, so river beds read 30 on the flood's floor.
            foot.Floor[c] = Math.Max(ground, 30f);
            foot.Route[c] = foot.Floor[c];
            foot.Other[c] = float.NaN;
            owners[c] = -1;
            joined.Via[c] = -1;
            // Cells x 24-32, z 12-20 are the dam's box. Inside it, Side is 1 above the wall, 2
            // below and 0 on it.
            if (x >= 24 && x <= 32 && z >= 12 && z <= 20)
            {
                int side = Wall(x, z);
                foot.Side[c] = (byte)(side < -1 ? 1 : side > 1 ? 2 : 0);
                // Wall and below cells get a NaN route, so the flood from above cannot pass
                // through or beneath the wall.
                if (side >= -1)
                {
                    foot.Route[c] = float.NaN;
                }
                if (side > 1)
                {
                    // Below cells start the walk: they are marked open and Below, and queued.
                    joined.Below[c] = open[c] = true;
                    queue.Enqueue(c);
                }
                else if (side < -1 & river)
                {
                    // Only river cells above the wall seed the flood.
                    foot.Seeds.Add(c);
                }
            }
            else
            {
                // Outside the box a cell is open to the walk only if its ground is under 30.85.
                // That admits river beds and the loop's sill but not the 34 land.
                open[c] = ground < 30.85f;
                if (river)
                {
                    // Owner 0 is the channel and owner 1 the loop; up marks channel cells on the
                    // upstream side of the wall line.
                    owners[c] = !Channel(x, z) ? 1 : 0;
                    up[c] = Channel(x, z) && Wall(x, z) < 0;
                }
            }
        }

        // Cell 1476 is x 36, z 30 (1476 = 30*48 + 36), on the north leg downstream. It is added as
        // a second start of the walk.
        int below = 1476;
        joined.Below[below] = true;
        queue.Enqueue(below);
        // No closed pairs here, so the walk may step between any two open cells.
        Walk(48, 40, open, foot.Route, foot.Other, joined.Below, queue, joined.Via, null);
        Claim(foot, owners, joined.Below, joined.Above, r => r, c => BentOwns(loop, owners, up, c), new[] { true, false }, 0, c => 30.9f, c => BentKey(loop, owners, up, c));

        Storage.Flooded flood = Storage.Flood(foot, true);
        // Counts channel cells above the wall that the walk from below reached. It is nonzero only
        // when another water links the two sides.
        int claimed = 0;
        for (int c = 0; c < cells; c++)
        {
            if (up[c] && joined.Below[c])
            {
                claimed++;
            }
        }
        // Judge gets the run level 32 and natural level 30.9 that the dam record uses. Route
        // builds the detour from the walk's Via record to the flood's way-round cell.
        return (Judge(32f, 30.9f, flood), flood, Route(foot, joined, flood.WayRoundCell), claimed);
    }

    /// <summary>
    /// Same build as Bent but on the Bend helpers, with an optional topology. Its ground changes
    /// and solids go through DamsSearch.Lay, and its closed crossings bar steps of the walk. The
    /// footprint is also returned for building tables.
    /// </summary>
    private static (Dams.Verdict, Storage.Flooded, Dams.Detour, int, Storage.Footprint) Bend(bool loop, bool tributary, DamsSearch.Topology topology)
    {
        int Wall(int x, int z)
        {
            return 2 * (x - 28) + (z - 16);
        }

        int cells = 48 * 40;
        var foot = new Storage.Footprint
        {
            X0 = 0f,
            Z0 = 0f,
            W = 48,
            H = 40,
            Route = new float[cells],
            Floor = new float[cells],
            Other = new float[cells],
            OtherKind = new byte[cells],
            OtherKey = new long[cells],
            Side = new byte[cells],
            Start = 30.4f,
            Stop = 35f
        };
        var joined = new Joined { Via = new int[cells], Below = new bool[cells], Above = new bool[cells] };
        var owners = new int[cells];
        var up = new bool[cells];
        var open = new bool[cells];
        // bare keeps the ground before the topology's delta, for the search grid's Bare.
        var bare = new float[cells];
        var queue = new Queue<int>();

        for (int c = 0; c < cells; c++)
        {
            int x = c % 48;
            int z = c / 48;
            bool river = BendChannel(x, z) || BendLoop(loop, x, z);
            float ground = bare[c] = BendGround(loop, x, z);
            if (topology != null)
            {
                // The delta is sampled at the cell's centre in metres: cell 3 centres at (3 + 0.5)
                // * 4 = 14.
                ground += topology.DeltaAt((x + 0.5f) * 4f, (z + 0.5f) * 4f);
            }
            foot.Floor[c] = Math.Max(ground, 30f);
            foot.Route[c] = foot.Floor[c];
            foot.Other[c] = float.NaN;
            owners[c] = -1;
            joined.Via[c] = -1;
            if (BendBox(x, z))
            {
                int side = Wall(x, z);
                foot.Side[c] = (byte)(side < -1 ? 1 : side > 1 ? 2 : 0);
                if (side >= -1)
                {
                    foot.Route[c] = float.NaN;
                }
                if (side > 1)
                {
                    joined.Below[c] = open[c] = true;
                    queue.Enqueue(c);
                }
                else if (side < -1 & river)
                {
                    foot.Seeds.Add(c);
                }
            }
            else
            {
                open[c] = ground < 30.85f;
                if (river)
                {
                    owners[c] = !BendChannel(x, z) ? 1 : 0;
                    up[c] = BendChannel(x, z) && Wall(x, z) < 0;
                }
            }
        }

        Func<int, int, bool> closedPair = null;
        var grid = new DamsSearch.Grid
        {
            X0 = 0f,
            Z0 = 0f,
            W = 48,
            H = 40,
            Route = foot.Route,
            Other = foot.Other,
            Floor = foot.Floor,
            Bare = bare,
            Ocean = 30f,
            Stop = foot.Stop,
            Own = c => BendBox(c % 48, c / 48),
            OwnBox = new[] { 96f, 48f, 132f, 84f }
        };
        // The grid shares the footprint's Route, Other and Floor arrays, and OwnBox spans the same
        // 96..132 by 48..84 metres as BendBox's cells.
        DamsSearch.Laid laid = DamsSearch.Lay(grid, topology, (x, z) => BendHeight(loop, x, z));
        if (laid != null)
        {
            for (int n = 0; n < laid.Cells.Count; n++)
            {
                int c = laid.Cells[n];
                // Wall and below cells keep their NaN route; only other laid cells take the laid
                // low level.
                if (!float.IsNaN(foot.Route[c]))
                {
                    foot.Route[c] = laid.Low[n];
                    // A cell stays open only if its laid ground is under 30.85 and any Same height
                    // is not at or above it. A NaN Same height fails that compare, so it does not
                    // close the cell.
                    open[c] = laid.LowGround[n] < 30.85f && (!laid.Same.TryGetValue(c, out float same) || !(same >= 30.85f));
                }
            }
            // Crossings whose height reaches 30.85 close that pair of cells to the walk. With
            // none, closedPair stays null.
            var closed = new HashSet<long>(laid.Across.Where(e => e.Value >= 30.85f).Select(e => e.Key));
            if (closed.Count > 0)
            {
                closedPair = (c, o) => closed.Contains(DamsSearch.Pair(c, o));
            }
        }

        int below = 1476;
        joined.Below[below] = true;
        queue.Enqueue(below);
        Walk(48, 40, open, foot.Route, foot.Other, joined.Below, queue, joined.Via, closedPair);
        Claim(foot, owners, joined.Below, joined.Above, r => r, c => BendOwns(loop, owners, up, c), new[] { true, tributary }, 0, c => 30.9f, c => BendKey(loop, owners, up, c));
        if (laid != null)
        {
            // Applied after the walk and Claim, just before flooding.
            DamsSearch.Constrain(foot.Route, foot.Other, laid);
        }

        Storage.Flooded flood = Storage.Flood(foot, true);
        int claimed = 0;
        for (int c = 0; c < cells; c++)
        {
            if (up[c] && joined.Below[c])
            {
                claimed++;
            }
        }
        return (Judge(32f, 30.9f, flood), flood, Route(foot, joined, flood.WayRoundCell), claimed, foot);
    }

    /// <summary>
    /// Builds a topology covering any plausible coordinates. Every whole-metre point in each box
    /// gets the given delta in each 65 x 65 area that holds it. The areas are 64 m wide and centred
    /// on multiples of 64, so for x 120 only area 2 matches, at local 24 (area 1 gives 88 and is
    /// skipped). A point on an area's border is written into both neighbours.
    /// </summary>
    private static DamsSearch.Topology Dug(float depth, params (float, float, float, float)[] boxes)
    {
        var topology = new DamsSearch.Topology { X0 = -1e+06f, Z0 = -1e+06f, X1 = 1e+06f, Z1 = 1e+06f };
        foreach (var (x0, z0, x1, z1) in boxes)
        {
            for (float z = z0; z <= z1; z++)
            {
                for (float x = x0; x <= x1; x++)
                {
                    for (int fx = (int)Math.Floor((x - 32f) / 64f); fx <= (int)Math.Floor((x + 32f) / 64f); fx++)
                    {
                        for (int fz = (int)Math.Floor((z - 32f) / 64f); fz <= (int)Math.Floor((z + 32f) / 64f); fz++)
                        {
                            float lx = x - (fx * 64f - 32f);
                            float lz = z - (fz * 64f - 32f);
                            if (lx < 0f || lx > 64f || lz < 0f || lz > 64f)
                            {
                                continue;
                            }
                            long key = CurrentField.Key(fx, fz);
                            if (!topology.Areas.TryGetValue(key, out DamsSearch.Area area))
                            {
                                // Areas are made on first use, with no solids and an all-zero
                                // delta table of 65*65 = 4225 points.
                                topology.Areas[key] = area = DamsSearch.Area.Of(new DamsSearch.Solid[0], new float[4225], ZDOID.None, 0u);
                            }
                            area.Delta[(int)lz * 65 + (int)lx] = depth;
                        }
                    }
                }
            }
        }
        return topology;
    }

    /// <summary>
    /// Compares two pools' size, origin, E and curve tables. Floats are compared by their bits, so
    /// NaN matches NaN but 0 and -0 differ.
    /// </summary>
    private static bool SameTables(Storage a, Storage b)
    {
        return a.W == b.W
            && a.H == b.H
            && a.X0 == b.X0
            && a.Z0 == b.Z0
            && a.E.SequenceEqual(b.E)
            && a.Curve.V.Length == b.Curve.V.Length
            && a.Curve.V.Select(Bits).SequenceEqual(b.Curve.V.Select(Bits))
            && a.Curve.A.Select(Bits).SequenceEqual(b.Curve.A.Select(Bits))
            && Bits(a.Curve.H0) == Bits(b.Curve.H0)
            && Bits(a.Curve.Dh) == Bits(b.Curve.Dh);
    }

    private static int Bits(float v)
    {
        // Reinterprets the float's four bytes as an int, keeping the exact bit pattern.
        return BitConverter.ToInt32(BitConverter.GetBytes(v), 0);
    }

    /// <summary>
    /// The bend without its loop must match Bent's bend exactly. A wall inside the dam's own box, a
    /// deck above the 35 stop, and a wall and a dig outside the grid must not change one bit of its
    /// tables, verdict or way round.
    /// </summary>
    internal static bool LocalTest(out string said)
    {
        var (alone, aloneFlood, _, _) = Bent(false);
        var (bend, bendFlood, bendDetour, _, bendFoot) = Bend(false, false, null);

        DamsSearch.Topology outside = Dug(-3f, (300f, 300f, 310f, 310f));
        outside.Extra.Add(DamsSearch.Solid.Wall(110f, 56f, 120f, 76f, 33f, -70f));
        outside.Extra.Add(DamsSearch.Solid.Wall(20f, 120f, 60f, 120f, 40f, 35.5f));
        outside.Extra.Add(DamsSearch.Solid.Wall(400f, 0f, 400f, 100f, 40f, -70f));
        var (built, builtFlood, builtDetour, _, builtFoot) = Bend(false, false, outside);

        Storage plain = Storage.Make(bendFoot, bendFlood, bendFoot.Start, bendFoot.Stop);
        Storage withOutside = Storage.Make(builtFoot, builtFlood, builtFoot.Start, builtFoot.Stop);

        bool same = SameTables(plain, withOutside)
            && bend == built
            && Bits(bendFlood.WayRound) == Bits(builtFlood.WayRound)
            && bendFlood.WayRoundCell == builtFlood.WayRoundCell
            && Bits(bendFlood.Edge) == Bits(builtFlood.Edge)
            && bendFlood.Reached == builtFlood.Reached
            && bendDetour == null
            && builtDetour == null;
        bool asBent = bend == alone
            && Bits(bendFlood.WayRound) == Bits(aloneFlood.WayRound)
            && bendFlood.WayRoundCell == aloneFlood.WayRoundCell
            && bendFlood.Reached == aloneFlood.Reached;

        said = FormattableString.Invariant($"the bend alone, {bend} with its way round {bendFlood.WayRound:0.00} at ({bendFlood.WayRoundX:0}, {bendFlood.WayRoundZ:0}), {bendFlood.Reached} cells reached (as (an): {asBent}); ")
            + FormattableString.Invariant($"with the survey's dam's own wall, a deck over the flood's top and a wall and digging outside the box: its E, its {withOutside.Curve.V.Length} rows of tables, verdict and way round bit for bit: {same}");

        // Without the loop the way round is over the 34 land, and 1838 cells are reached.
        return same & asBent && bend == Dams.Verdict.Judged && Math.Abs(bendFlood.WayRound - 34f) < 0.0001f && bendFlood.Reached == 1838;
    }

    /// <summary>
    /// With the loop open the dam is Bypassed. Closing the loop's far leg at x 122, either by a
    /// 31.6 wall or by raising the ground 3.6 m, must make it Judged at 31.6 just past that bar.
    /// The reached counts differ by two between the two closings.
    /// </summary>
    internal static bool LoopTest(bool raised, out string said)
    {
        var (open, openFlood, _, openClaimed, _) = Bend(true, true, null);

        DamsSearch.Topology topology;
        if (!raised)
        {
            // Unbounded and empty, so only the wall added below changes anything.
            topology = new DamsSearch.Topology { X0 = -1e+06f, Z0 = -1e+06f, X1 = 1e+06f, Z1 = 1e+06f };
        }
        else
        {
            topology = Dug(3.6f, (120f, 4f, 124f, 20f));
        }
        if (!raised)
        {
            topology.Extra.Add(DamsSearch.Solid.Wall(122f, 4f, 122f, 20f, 31.6f, -70f));
        }

        var (closed, closedFlood, closedDetour, closedClaimed, _) = Bend(true, true, topology);

        bool openRight = open == Dams.Verdict.Bypassed && openClaimed == 44 && openFlood.WayRound == 30.9f && openFlood.Reached == 1618;
        bool closedRight = closed == Dams.Verdict.Judged
            && closedClaimed == 0
            && Math.Abs(closedFlood.WayRound - 31.6f) < 0.0001f
            && closedFlood.WayRoundX == 126f
            && closedFlood.WayRoundZ == 10f
            && closedDetour == null
            && closedFlood.Reached == (raised ? 1730 : 1732);

        said = FormattableString.Invariant($"the loop open: {open} at {openFlood.WayRound:0.00} (the walk below claimed {openClaimed} cells of the river above; {openFlood.Reached} cells reached); ")
            + FormattableString.Invariant($"closed {(raised ? "by the ground raised 3.6 m (to 31.60)" : "by a wall 31.60")} across its far leg at x 122, 50 m from the dam's patch: {closed}, the walk claimed {closedClaimed}, its way round {closedFlood.WayRound:0.00} at ({closedFlood.WayRoundX:0}, {closedFlood.WayRoundZ:0}), past the {(raised ? "bank" : "wall")}, {closedFlood.Reached} cells reached ")
            + FormattableString.Invariant($"(the replica: open 44 claimed, 1618 reached; closed 0, at 31.60 at (126, 10), {(raised ? 1730 : 1732)} reached)");

        // Both results are computed and checked; & keeps both in the result.
        return openRight & closedRight;
    }

    /// <summary>
    /// A canal dug 2.5 m below the 34 land, from the river above round to the river below, must
    /// lower the way round to 31.5 at (146, 122), entering the river below (kind 3).
    /// </summary>
    internal static bool CanalTest(out string said)
    {
        var (alone, aloneFlood, _, _, _) = Bend(false, false, null);
        DamsSearch.Topology canal = Dug(-2.5f, (48f, 40f, 56f, 124f), (48f, 120f, 144f, 128f));
        var (dug, dugFlood, _, _, _) = Bend(false, false, canal);

        said = FormattableString.Invariant($"the bend alone: {alone}, its way round {aloneFlood.WayRound:0.00} over the land; with a canal dug to 31.50 from the river above round to the river below (its middle 60 m from the dam's patch): ")
            + FormattableString.Invariant($"{dug}, its way round {dugFlood.WayRound:0.00} at ({dugFlood.WayRoundX:0}, {dugFlood.WayRoundZ:0}) into {(dugFlood.WayRoundKind == 3 ? "the river below" : "other water")}, {dugFlood.Reached} cells reached (the replica: 31.50 at (146, 122), 1838)");

        return alone == Dams.Verdict.Judged
            && Math.Abs(aloneFlood.WayRound - 34f) < 0.0001f
            && dug == Dams.Verdict.Judged
            && Math.Abs(dugFlood.WayRound - 31.5f) < 0.0001f
            && dugFlood.WayRoundX == 146f
            && dugFlood.WayRoundZ == 122f
            && dugFlood.WayRoundKind == 3
            && dugFlood.Reached == 1838;
    }

    /// <summary>
    /// Builds a square valley grid of side 2*reach/4 cells centred on the origin. For reach 512
    /// that is 256 cells from -512 m. The channel is 16 m wide at 28 up to length, with banks
    /// rising by FedStep per metre from the channel and 0.05 per metre past the valley's end. No
    /// laid result is returned.
    /// </summary>
    private static (Storage.Footprint, Joined, DamsSearch.Laid) Valley(float reach, float length)
    {
        int side = Mathf.RoundToInt(2f * reach / 4f);
        float x0 = (float)Math.Floor(-reach / 4f) * 4f;
        float z0 = x0;
        int cells = side * side;
        var foot = new Storage.Footprint
        {
            X0 = x0,
            Z0 = z0,
            W = side,
            H = side,
            Route = new float[cells],
            Floor = new float[cells],
            Other = new float[cells],
            OtherKind = new byte[cells],
            OtherKey = new long[cells],
            Start = 30.4f,
            Stop = 35f
        };
        for (int c = 0; c < cells; c++)
        {
            float x = x0 + (c % side + 0.5f) * 4f;
            float z = z0 + (c / side + 0.5f) * 4f;
            float ground = Math.Abs(x) < 8f && z < length
                ? 28f
                : 30.5f + FedStep * Math.Abs(x) + (z > length ? 0.05f * (z - length) : 0f);
            foot.Floor[c] = Math.Max(ground, 30f);
            foot.Route[c] = foot.Floor[c];
            foot.Other[c] = float.NaN;
            // The row z 0..4 across 300 m is the wall; its route is NaN.
            if (z >= 0f && z < 4f && Math.Abs(x) < 150f)
            {
                foot.Route[c] = float.NaN;
            }
            else if (Math.Abs(x) < 8f && z < 0f)
            {
                foot.Route[c] = float.NaN;
                foot.Other[c] = 30.9f;
                foot.OtherKind[c] = 3;
            }
            else if (Math.Abs(x) < 8f && z >= 4f && z < 8f)
            {
                // The channel row just above the wall seeds the flood.
                foot.Seeds.Add(c);
            }
        }
        return (foot, new Joined { Via = new int[cells], Below = new bool[cells], Above = new bool[cells] }, null);
    }

    internal static bool GrowTest(out string said)
    {
        // The search starts at a 512 m reach. The result is kept in valleyBuilt for SearchedTest.
        Built built = Search(512f, 32f, r => true, r => Valley(r, 701f), 30.4f, 35f);
        valleyBuilt = built;

        Storage.Footprint whole = Valley(1024f, 701f).Item1;
        Storage.Flooded wholeFlood = Storage.Flood(whole, true);
        // The 1024 m valley flooded in one go, then cropped, is the reference the grown search
        // must match bit for bit.
        Storage cut = DamsSearch.Crop(Storage.Make(whole, wholeFlood, 30.4f, 35f));
        // Without a pool there is nothing to judge, so Failed stands in as the verdict.
        Dams.Verdict verdict = built.Pool != null ? Judge(32f, 30.9f, built.Flood) : Dams.Verdict.Failed;

        // One growth is expected: the first try's flood reaches its box edge at the 30.4 start
        // level, and the second, at 1024 m, does not.
        bool grew = built.Tried.Count == 2
            && built.Tried[0].Grew
            && Math.Abs(built.Tried[0].Edge - 30.4f) < 0.0001f
            && !built.Tried[1].Grew
            && built.Reach == 1024f;
        bool same = built.Pool != null
            && SameTables(built.Pool, cut)
            && Bits(built.Flood.WayRound) == Bits(wholeFlood.WayRound)
            && built.Flood.WayRoundCell == wholeFlood.WayRoundCell;

        said = FormattableString.Invariant($"a valley 701 m long: {Sizes(built)}; {verdict}, its way round {(built.Flood?.WayRound ?? float.NaN):0.00} at ({(built.Flood?.WayRoundX ?? 0f):0}, {(built.Flood?.WayRoundZ ?? 0f):0}) (the replica: 33.50 at (-6, -1022); 28086 and 48474 cells reached), its box's edge at {(built.Flood?.Edge ?? float.NaN):0.00}; ")
            + FormattableString.Invariant($"its footprint cut to {built.Pool?.W ?? 0} x {built.Pool?.H ?? 0} cells of the 512 x 512; its E and tables the same bits as the 2 km box flooded alone: {same}");

        return grew & same
            && verdict == Dams.Verdict.Judged
            && Math.Abs(built.Flood.WayRound - 33.5f) < 0.001f
            && built.Flood.WayRoundX == -6f
            && built.Flood.WayRoundZ == -1022f
            && built.Tried[0].Reached == 28086
            && built.Tried[1].Reached == 48474;
    }

    internal static bool CapTest(out string said)
    {
        // A 3 km valley outgrows the 2048 m reach after three tries, so the verdict must be TooBig
        // and the words must name the 2048 m searched.
        Built built = Search(512f, 32f, r => true, r => Valley(r, 3001f), 30.4f, 35f);
        Dams.Verdict verdict = built.Pool != null ? Judge(32f, 30.9f, built.Flood) : Dams.Verdict.Failed;
        var dam = new Dams.Dam { State = verdict, Searched = built.Reach };

        said = FormattableString.Invariant($"a valley 3 km long: {Sizes(built)}; {verdict} (the replica: 28086, 56246 and 112566 cells reached, the edge at 30.40 each time): \"")
            + Dams.Words(dam, 0d)
            + FormattableString.Invariant($"\"; the search took {built.Ms} ms ({Memory(built):0.0} MB of arrays at most)");

        return verdict == Dams.Verdict.TooBig
            && built.Tried.Count == 3
            && built.Tried[0].Grew
            && built.Tried[1].Grew
            && !built.Tried[2].Grew
            && built.Reach == 2048f
            && built.Tried[0].Reached == 28086
            && built.Tried[1].Reached == 56246
            && built.Tried[2].Reached == 112566
            && Dams.Words(dam, 0d).Contains("2048 m round the dam");
    }

    internal static bool SearchedTest(out string said)
    {
        // Reuses GrowTest's search when it has run; otherwise searches again.
        Built built = valleyBuilt ?? Search(512f, 32f, r => true, r => Valley(r, 701f), 30.4f, 35f);
        Storage pool = built.Pool;

        var dam = new Dams.Dam
        {
            Key = WaterKey.Of("DM", new long[] { 7L, 8L, 11L }),
            Id = 5,
            X = 0f,
            Z = 2f,
            River = 1,
            BX0 = -150f,
            BZ0 = -2f,
            BW = 4,
            BH = 4,
            Wall = new bool[16],
            Below = new bool[16],
            RunLevel = new[] { 32f },
            RunWidth = new[] { 300f },
            RunX = new float[1],
            RunZ = new[] { 2f },
            Natural = 30.9f,
            Floor = 30.9f,
            Tail = 30.9f,
            Q0 = 20f,
            State = Dams.Verdict.Judged,
            WayRound = built.Flood.WayRound,
            WayRoundX = built.Flood.WayRoundX,
            WayRoundZ = built.Flood.WayRoundZ,
            WayRoundWidth = built.Flood.WayRoundWidth,
            WayRoundKind = 3,
            Pool = pool,
            Reach = new float[pool.Curve.V.Length],
            Searched = built.Reach
        };

        // A reading counts as whole when its pool tables and way round have the same bits as the
        // written record.
        bool Whole(Dams.Dam r)
        {
            return r?.Pool != null && SameTables(r.Pool, pool) && Bits(r.WayRound) == Bits(dam.WayRound);
        }

        byte[] payload = Dams.Payload(dam);
        Dams.Dam read = Dams.Parse(dam.Key, dam.Id, payload, false, false);
        // The fifth argument true reads with only the dam's own box; that reading and the older
        // one must still carry the whole pool but report 512 m searched.
        Dams.Dam ownBox = Dams.Parse(dam.Key, dam.Id, payload, false, true);
        Dams.Dam older = Dams.Parse(dam.Key, dam.Id, payload, true, false);

        Storage.Footprint whole = Valley(1024f, 701f).Item1;
        Storage uncut = Storage.Make(whole, Storage.Flood(whole, true), 30.4f, 35f);
        // The uncut 512 x 512 pool is swapped in only to measure its payload size, then the cut
        // pool is put back.
        dam.Pool = uncut;
        int uncutBytes = Dams.Payload(dam).Length;
        dam.Pool = pool;

        said = FormattableString.Invariant($"(as)'s pool searched {(read != null ? read.Searched : 0f):0} m round (read back: {Whole(read)}); as x48x reads it: {(Whole(ownBox) ? "whole" : "NOT whole")}, searched {(ownBox != null ? ownBox.Searched : 0f):0} m (its own box); as a game before the hole block reads it: {(Whole(older) ? "whole" : "NOT whole")}; ")
            + FormattableString.Invariant($"the record {payload.Length} bytes, its footprint cut to {pool.W} x {pool.H} cells ({Utils.Compress(pool.E).Length} bytes of it compressed); uncut, 512 x 512, {uncutBytes} bytes ({Utils.Compress(uncut.E).Length})");

        return Whole(read) && read.Searched == 1024f
            && Whole(ownBox) && ownBox.Searched == 512f
            && Whole(older) && older.Searched == 512f;
    }
}
