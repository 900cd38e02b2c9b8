/*
 * Builds two small dam scenes from stone boxes, a coarse height record and a ground function, then
 * samples points on a quarter-metre grid to check where the water body is drawn. WayRoundCase
 * codes each record cell from sub-samples, raises one wall cell and one neighbouring cell, then
 * builds the water twice, with the stone and without it. It passes only when the stone keeps the
 * far side dry while the run without stone leaks. WingCase fits a dam face to a wall with a wing
 * and checks that the stretch along the wing faces the dry side, then checks drawn water by
 * region. Each case sets ok and returns a one-line report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class BodyTests
    {
        internal static string WayRoundCase(out bool ok)
        {
            // Each leg is a piece centre and a heading in degrees. It adds two 4 m by 1 m boxes,
            // stacked 35.15 to 37.15 and 37.15 to 39.15. The axis is (cos a, -sin a), so 180 gives
            // (-1, 0) and 135 gives about (-0.707, -0.707).
            var legs = new (float x, float z, float angle)[]
            {
                ( 5.99f, 4.77f, 135 ), (  3.16f, 1.94f, 135 ), (-0.26f, -0.35f, 157.5f),
                (-4.30f, -1.15f, 180 ), (-8.34f, -0.35f, -157.5f), (-11.65f, 1.10f, -157.5f), (-15.69f, 1.91f, 180)
            };
            var boxes = new List<BodyMesh.Stone.Box>();
            foreach (var (x, z, angle) in legs)
            {
                float a = angle * Mathf.Deg2Rad;
                boxes.Add(new BodyMesh.Stone.Box { X = x, Z = z, AX = Mathf.Cos(a), AZ = -Mathf.Sin(a), HalfLength = 2f, HalfWidth = 0.5f, Y0 = 35.15f, Y1 = 37.15f });
                boxes.Add(new BodyMesh.Stone.Box { X = x, Z = z, AX = Mathf.Cos(a), AZ = -Mathf.Sin(a), HalfLength = 2f, HalfWidth = 0.5f, Y0 = 37.15f, Y1 = 39.15f });
            }

            // 24 by 24 cells of 4 m from -48, so the record spans -48 to 48 on both axes. E starts
            // all zero and every entry is rewritten by the coding loop.
            var record = new BodyMesh.Record
            {
                X0 = -48, Z0 = -48, W = 24, H = 24,
                E = new byte[576],
                H0 = 30.554f, Dh = 0.07f
            };
            var stone = new BodyMesh.Stone(boxes);
            var standing = new PieceWalls { boxes = boxes };
            bool Standing(float x, float z, float margin) => standing.InBox(x, z, margin);
            // How far past the wall's back a point lies (the pond's side negative), off the nearest
            // piece, and how far along that piece it is.
            float Row(float x, float z, out float along)
            {
                // Takes the squared distance to each box's centre segment, with the along-axis
                // excess past HalfLength as one term and the sideways offset as the other. It
                // keeps the nearest box, and the first one on ties. The offset is measured along
                // (AZ, -AX); for heading 180 that is +z, so a point 1 m in +z from a centre gives
                // row 0.5.
                var p = new Vector2(x, z);
                float best = float.MaxValue, row = 0f;
                along = 0f;
                foreach (var b in boxes)
                {
                    var dir = new Vector2(b.AX, b.AZ);
                    var past = new Vector2(b.AZ, -b.AX);
                    float a = Vector2.Dot(p - new Vector2(b.X, b.Z), dir);
                    float off = Vector2.Dot(p - new Vector2(b.X, b.Z), past);
                    float far = Math.Max(0f, Math.Abs(a) - b.HalfLength);
                    float d = far * far + off * off;
                    if (d < best) { best = d; row = off - b.HalfWidth; along = a; }
                }
                return row;
            }
            // The ground: the way round at the pieces' base, 35.15, 3 m either side of the wall;
            // the pond's floor at 34.5 before it; past it, rising 0.6 a metre out of the pond's
            // reach; and high ground past the wall's ends, beyond the first piece's outer end and
            // the last's.
            float Bed(float x, float z)
            {
                float row = Row(x, z, out _);
                BodyMesh.Stone.Box first = boxes[0], last = boxes[boxes.Count - 1];
                // A point is past the wall's ends if its projection on the first box's axis falls
                // below -HalfLength or its projection on the last box's axis exceeds HalfLength.
                // The end test comes before the row tests, so it wins.
                if ((x - first.X) * first.AX + (z - first.Z) * first.AZ < -first.HalfLength ||
                    (x - last.X) * last.AX + (z - last.Z) * last.AZ > last.HalfLength) return 39.5f;
                if (row < -3f) return 34.5f;
                // For example, row 5 gives 35.15 + 0.6 × 2 = 36.35, and any row from -3 to 3 gives
                // 35.15.
                return 35.15f + 0.6f * Math.Max(0f, row - 3f);
            }
            byte Level(float h) => LevelByte(h);
            // A cell of the record the pond stands in, not one the wall runs through.
            bool Opens(int cx, int cz) => cx >= 0 && cz >= 0 && cx < 24 && cz < 24 && record.E[cz * 24 + cx] != 255;
            var coded = new List<(int index, int rings)>();
            // z here is a cell index. Each 4 m cell is sampled at 16 × 16 points, 0.25 m apart and
            // offset 0.125 from its corner. A cell touched by a box is coded 255 and listed with
            // its count of points past the wall. Any other cell becomes 255 if it has points past
            // the wall or no pond points at all; otherwise it is set to 35.5.
            for (int z = 0; z < record.E.Length; z++)
            {
                float cellX = record.X0 + 4f * (z % 24);
                float cellZ = record.Z0 + 4f * (z / 24);
                int inBlock = 0, nextDoor = 0, inPond = 0;
                for (float y = cellZ + 0.125f; y < cellZ + 4f; y += 0.25f)
                    for (float x = cellX + 0.125f; x < cellX + 4f; x += 0.25f)
                    {
                        if (Standing(x, y, 0f)) { inBlock++; continue; }
                        // Ground at or above the pond level of 38.41 counts on neither side.
                        if (Bed(x, y) >= 38.41f) continue;
                        if (Row(x, y, out _) > 0f) nextDoor++;
                        else inPond++;
                    }
                if (inBlock > 0) { record.E[z] = 255; coded.Add((z, nextDoor)); }
                else record.E[z] = nextDoor > 0 || inPond == 0 ? (byte)255 : Level(35.5f);
            }

            // Picks the coded cell with the fewest points past the wall, ignoring cells with none,
            // and takes the lowest index on ties. First() throws if no coded cell has any such
            // point.
            int leg = coded.Where(k => k.rings > 0).OrderBy(k => k.rings).ThenBy(k => k.index).First().index;
            // 38.39 is just under the 38.41 level, so this cell stays covered.
            record.E[leg] = Level(38.39f);

            int spill = -1;
            // Finds the first cell in index order that is still 255, is not a wall cell, and has
            // its centre below high ground and past the wall. At least one of its eight neighbours
            // must lie in the grid and not be 255. Opens reads E as it stands, after the wall cell
            // was lowered.
            for (int z = 0; z < record.E.Length && spill < 0; z++)
            {
                int cx = z % 24, cz = z / 24;
                float x = record.X0 + 4f * cx, y = record.Z0 + 4f * cz;
                if (record.E[z] != 255 || coded.Any(k => k.index == z) || Bed(x + 2f, y + 2f) >= 38.41f || Row(x + 2f, y + 2f, out _) <= 0f) continue;
                for (int dy = -1; dy <= 1 && spill < 0; dy++)
                    for (int dx = -1; dx <= 1 && spill < 0; dx++)
                        if (Opens(cx + dx, cz + dy)) spill = z;
            }
            // 38.81 lies above the level, so this cell stands out of the water.
            if (spill >= 0) record.E[spill] = Level(38.81f);

            // Incremented inside both TestRange calls; the point filter does not depend on the
            // stone, so each call adds the same count.
            int judged = 0;
            // The body over the record at the pond's level, with the pieces' stone or without it: of
            // the points within 6 m of the wall, those on the pond's side not drawn (returned), those
            // past it drawn, its edge points in mid-air, and its triangles.
            int TestRange(BodyMesh.Stone with, out int past, out int inAir, out int triangles)
            {
                // One chunk is built for each zone overlapping the record's 96 m square. The water
                // lies at 38.41 and Bed serves as the ground; the stone argument is null in the
                // free run.
                var chunks = new Dictionary<long, DamBody.Chunk>();
                foreach (long zone in ZonesOver(record.X0, record.Z0, record.X0 + 4f * 24, record.Z0 + 4f * 24))
                    chunks[zone] = DamBody.DamChunk(record, DamBody.X(zone), DamBody.Z(zone), 38.41f, 38.51f,
                        (x, z) => Bed(x, z), (x, z) => float.NaN, null, null, null, with);
                int notDrawn = 0;
                past = inAir = triangles = 0;
                // Points within 0.25 m either side of the wall's back line are judged but are
                // counted in neither total.
                for (float z = -20f; z <= 20f; z += 0.25f)
                    for (float x = -24f; x <= 12f; x += 0.25f)
                    {
                        float row = Row(x, z, out _);
                        if (Math.Abs(row) > 6f || Standing(x, z, 0.25f) || Bed(x, z) >= 38.41f) continue;
                        judged++;
                        bool drawn = DrawnAt(chunks, x, z);
                        if (row < -0.25f) { if (!drawn) notDrawn++; }
                        else if (row > 0.25f && drawn) past++;
                    }
                foreach (var c in chunks.Values)
                {
                    if (c.Piece == null) continue;
                    // Triangles holds three indices per triangle.
                    triangles += c.Piece.Triangles.Length / 3;
                    // The body's edge within 6 m of the wall standing 0.3 m or more over the
                    // ground, not against a piece.
                    foreach (var rim in c.Piece.Rims)
                    {
                        Vector3 v = c.Piece.Points[rim.Point];
                        float x = c.Piece.X0 + v.x, z = c.Piece.Z0 + v.z;
                        // Point y is relative to the 38.41 level, so an edge vertex counts as in
                        // the air when it stands 0.3 m or more above Bed at its position.
                        if (Math.Abs(Row(x, z, out _)) <= 6f && !Standing(x, z, 0.25f) && 38.41f + v.y - Bed(x, z) >= 0.3f) inAir++;
                    }
                }
                return notDrawn;
            }
            int free = TestRange(null, out int freePast, out int freeInAir, out int freeTriangles);
            int held = TestRange(stone, out int heldPast, out int heldInAir, out int heldTriangles);
            int counted = judged;
            // Passes only when the stone run leaves no gaps, no leaks and no hanging edges, while
            // the free run shows both gaps and leaks.
            ok = held == 0 && heldPast == 0 && heldInAir == 0 && free > 0 && freePast > 0;

            // World corner of the chosen wall cell, for the report.
            float ex = record.X0 + 4f * (leg % 24), ez = record.Z0 + 4f * (leg / 24);

            return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (z) a pond at {38.41f:0.00} against walls built over its way round (x50d's Fresh110 dam 1, user8 15:13:03: {legs.Length} pieces two courses high, kinked at 45, 22.5 and 0 degrees), its record's cells the wall runs through raised past the way round but the one it cuts least, ({ex:0}, {ez:0}), covered at 38.39, and one past it at 38.81 ({(spill >= 0 ? "there" : "none found")}): ") +
                FormattableString.Invariant($"of {counted} points within 6 m of the wall, on the pond's side not drawn {held} (without the pieces, as x50d: {free}), past the wall drawn {heldPast} (x50d: {freePast}); edge points in mid-air {heldInAir} (x50d: {freeInAir}); {heldTriangles} triangles (x50d: {freeTriangles})");
        }

        internal static string WingCase(out bool ok)
        {
            const int
                WW = 44, WH = 29;

            // runs is read as triples: row, first column, count. For example, 8, 8, 2 sets row 8,
            // columns 8 and 9, which are indices 360 and 361. A trailing incomplete triple is
            // ignored.
            static bool[] Cells(int[] runs)
            {
                var cells = new bool[WW * WH];
                for (int k = 0; k + 2 < runs.Length; k += 3)
                    for (int c = 0; c < runs[k + 2]; c++)
                        cells[runs[k] * WW + runs[k + 1] + c] = true;
                return cells;
            }

            var wallAlong = new Vector2(0.92388f, 0.38268f);                     // the wall's direction
            // Both normals rotate their axis a quarter turn clockwise. dry works out to (0.92388,
            // 0.38268), the same vector as wallAlong.
            var perpendicular = new Vector2(wallAlong.y, -wallAlong.x);
            var wingAlong = new Vector2(-0.38268f, 0.92388f);
            var dry = new Vector2(wingAlong.y, -wingAlong.x);
            var wall = new Vector2(1321.59f, -223.7f);
            // wall is the third piece's centre and wingFoot the last piece's centre. Wing centres
            // step 4 m along wingAlong from the foot, so the four wing pieces reach 16 m.
            var wingFoot = new Vector2(1329.41f, -217.75f);

            (float x, float z, bool flip, float bottom, float top)[] betweens =
            {
                (1314.20f, -226.76f, false, 29.10f, 37.10f), ( 1317.89f, -225.23f, false, 25.10f, 37.10f),
                (1321.59f, -223.70f, false, 25.10f, 37.10f), ( 1325.29f, -222.17f, false, 25.10f, 37.10f),
                (1328.98f, -220.64f, false, 29.10f, 37.10f), ( 1332.68f, -219.10f, false, 31.10f, 33.10f),
                (1336.37f, -217.57f, false, 31.10f, 33.10f), ( 1324.82f, -206.67f, true,  33.10f, 37.10f),
                (1326.35f, -210.36f, true,  33.10f, 37.10f), ( 1327.88f, -214.06f, true,  31.10f, 37.10f),
                (1329.41f, -217.75f, true,  31.10f, 37.10f)
            };
            var walls = new List<TestDam>();
            var boxes = new List<BodyMesh.Stone.Box>();
            foreach (var (x, z, flip, bottom, top) in betweens)
            {
                Vector2 along = flip ? wingAlong : wallAlong, down = new Vector2(along.y, -along.x), centre = new Vector2(x, z);
                // The dam's C sits half the 1 m thickness off the centre line, against Down. The
                // matching box keeps the centre itself.
                walls.Add(new TestDam { C = centre - down * 0.5f, Along = along, Down = down, Length = 4f, Thick = 1f, Top = top, Base = bottom });
                boxes.Add(new BodyMesh.Stone.Box { X = x, Z = z, AX = along.x, AZ = along.y, HalfLength = 2f, HalfWidth = 0.5f, Y0 = bottom, Y1 = top });
            }

            var wallCells = Cells(new[]
            {
                8, 8, 2, 9, 8, 4, 10, 8, 7, 11, 10, 7, 12, 12, 8, 13, 15, 7, 14, 17, 8, 15, 20, 7,
                16, 22, 7, 17, 25, 7, 18, 27, 7, 19, 29, 7, 20, 32, 3
            });
            var below = Cells(new[]
            {
                0, 4, BowlSide, 1, 4, BowlSide, 2, 3, 41, 3, 3, 41, 4, 3, 41, 5, 2, 42, 6, 5, 39, 7, 8, 36,
                8, 10, 34, 9, 12, 32, 10, 15, 29, 11, 17, 27, 12, 20, 24, 13, 22, 22, 14, 25, 19, 15, 27, 17,
                16, 29, 15, 17, 32, 12, 18, 34, 10, 19, 37, 7, 20, 39, 5, 21, BowlSide, 4, 22, BowlSide, 4, 23, BowlSide, 4,
                24, 39, 5, 25, 39, 5, 26, 38, 6, 27, 38, 6, 28, 38, 6
            });
            var crest = new[]
            {
                220, 221, 266, 310, 355, 356, 401, 402, 403, 448, 449, 494, 495, 540, 541, 542, 587, 588, 633, 634, 635,
                680, 681, 726, 727, 728, 773, 774, 819, 820, 865, 866, 867, 912, 913, 958, 959, 960, 1005, 1049, 1092,
                1136, 1179, 1223, 1266
            };
            // The first crest cell gets 35.494, the second 35.18, and every later one 37.099.
            var pass = crest.Select((cell, k) => k switch { 1 => 35.18f, 0 => 35.494f, _ => 37.099f }).ToArray();

            string[] rows =
            {
                "########oo......", "#########oo.....", "#########oo.....", "##########o.....", "###########.....", "###########.....", "##########......", "#####oo#........", "####oo..........", "####oo..........", "#o#oooo........."
            };
            var codes = new byte[176];
            // The strings are reversed, so the last string becomes record row 0. 'o' codes 129,
            // '#' codes 0, and any other character codes 255.
            for (int row = 0; row < 11; row++)
                for (int column = 0; column < 16; column++)
                    codes[row * 16 + column] = rows[10 - row][column] switch { 'o' => 129, '#' => 0, _ => 255 };

            var record = new BodyMesh.Record
            {
                X0 = 1284f, Z0 = -240f, W = 16, H = 11,
                E = codes, H0 = 30.5495f, Dh = 0.05f,
                BX0 = 1311f, BZ0 = -231f, BW = WW, BH = WH,
                Wall = wallCells, Below = below
            };

            var dam = new DamBody.Dam
            {
                Raster = new SheetMesh.Raster { X0 = 1311f, Z0 = -231f, W = WW, H = WH, Wall = wallCells, Below = below, Crest = crest, Pass = pass },
                Record = record
            };
            // The ground as the record holds it (its pond's floor and the high ground by it), and on
            // the dry side past the wall and the wing, where the record holds nothing, at 32: under
            // the pond's level too.
            float GroundAt(float x, float z)
            {
                float h = record.Height(x, z);
                return float.IsNaN(h) ? 32f : h;
            }
            var built = new PieceWalls { walls = walls, boxes = boxes, record = record };
            bool CastDown(Vector3 from, Vector3 way, float reach, out Vector3 point, out Vector3 normal) => built.Ray(from, way, reach, out point, out normal);
            // What is solid: a piece's top inside it, the ground elsewhere.
            float HeightAt(float x, float z)
            {
                float top = float.NegativeInfinity;
                foreach (var b in boxes)
                {
                    float dx = x - b.X, dz = z - b.Z;
                    // The test uses the box's local along and across coordinates, taking the
                    // highest top where boxes overlap.
                    if (Math.Abs(dx * b.AX + dz * b.AZ) <= b.HalfLength && Math.Abs(dz * b.AX - dx * b.AZ) <= b.HalfWidth) top = Math.Max(top, b.Y1);
                }
                return float.IsNegativeInfinity(top) ? GroundAt(x, z) : top;
            }
            // The body's ground at a whole-metre corner: the lowest of the four squares meeting
            // there, so a corner on a cell's border reads the pond's floor where it lies beside it.
            float ChunkHeight(int x, int z) => Math.Min(Math.Min(GroundAt(x, z), GroundAt(x - 1, z)), Math.Min(GroundAt(x, z - 1), GroundAt(x - 1, z - 1)));
            // A stretch counts as along the wing when its axis is within about 25.8 degrees of the
            // wing's axis, in either direction.
            bool AlongWing(SheetMesh.Stretch st) => Math.Abs(Vector2.Dot(st.Along, wingAlong)) > 0.9f;
            bool NearWall(float x, float z, float margin) => built.InBox(x, z, margin);
            bool Land(float x, float z) => built.InField(x, z);
            var fit = DamBody.Fit(dam, 34.041f, new SheetMesh.Ray(CastDown), new SheetMesh.Height(HeightAt));
            var line = BodyMesh.WallLine.Make(fit, 34.041f, null, null, null);

            var wing = fit.Stretches.FirstOrDefault(AlongWing);
            // The wing stretch must also face the dry side, within the same 0.9 margin.
            bool onWing = wing != null && Vector2.Dot(wing.Down, dry) > 0.9f;

            var stone = new BodyMesh.Stone(boxes);
            var chunks = new List<DamBody.Chunk>();
            // The list is assigned before it is filled, so the checks made through built later see
            // all four chunks.
            built.chunks = chunks;
            foreach (var (cx, cz) in new[] { (20, -4), (21, -4), (20, -3), (21, -3) })
                chunks.Add(DamBody.DamChunk(record, cx, cz, 34.041f, 34.141f, ChunkHeight,
                    (x, z) => float.NaN, null, line, null, stone));

            // Lies 2 m from the wing's foot back along the main wall's line.
            var anchor = wingFoot - wingAlong * 2f;
            int pond = 0, notDrawn = 0, drawn = 0, held = 0;
            float deepest = 0f;
            for (float z = -230f; z <= -196f; z += 0.25f)
                for (float x = 1300f; x <= 1340f; x += 0.25f)
                {
                    var point = new Vector2(x, z);
                    // road is the signed distance from the main wall's line, where positive is the
                    // side opposite the pond. side and along are measured from the wing's foot in
                    // the wing's frame.
                    float road = Vector2.Dot(point - wall, perpendicular);
                    float side = Vector2.Dot(point - wingFoot, dry);
                    float along = Vector2.Dot(point - wingFoot, wingAlong);
                    float here = GroundAt(x, z);
                    if (road > -1.1f && road < 1.1f) continue;
                    // Skips points near a piece and ground within 0.3 m of the 34.041 level.
                    if (NearWall(x, z, 0.6f) || here >= 33.741f) continue;

                    if (road > 0f)
                    {
                        // Past the wall, only points within 6 m of the anchor are judged, and they
                        // must not be held as land.
                        if (side > -0.5f && (point - anchor).magnitude <= 6f) { drawn++; if (Land(x, z)) held++; }
                    }
                    else if (side < -1.1f && side >= -24f && along >= -6f && along <= 18f && DamBody.Covers(record, x, z, 34.041f))
                    {
                        pond++;
                        if (!Land(x, z)) { notDrawn++; deepest = Math.Max(deepest, 34.041f - here); }
                    }
                    else if (side > 1.1f && side <= 6f && along >= -2f && along <= 14f)
                    {
                        // On the wing's dry side, a 6 m band along the wing's 16 m must not be
                        // held as land.
                        drawn++; if (Land(x, z)) held++;
                    }
                }

            // Fails unless the wing stretch is found facing dry, the pond has no gaps, and nothing
            // on the dry side is held.
            ok = onWing && pond > 0 && notDrawn == 0 && drawn > 0 && held == 0;

            string points = wing is null ? "none found" : FormattableString.Invariant($"{wing.Length:0.0} m, {wing.Hits} hits, looking away from the pond: {onWing}");
            return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (ac) a wall's end rebuilt as a wing 16 m up its pond's side, the pond at {34.041f:0.00} against it and the ground on its dry side under it too (user10 12:12:52, x50l's dam 5): ") +
                FormattableString.Invariant($"the face {fit.Stretches.Length} stretches, along the wing {points} (x50m: 3.2 m, 4 hits, False); ") +
                FormattableString.Invariant($"of {pond} points of the pond within 24 m of the wing, {notDrawn} not drawn{(notDrawn > 0 ? FormattableString.Invariant($" (water up to {deepest:0.00} m deep)") : "")} (x50m: 2124, up to 5.04 m deep); ") +
                FormattableString.Invariant($"past the wing and the wall by its end drawn {held} of {drawn}");
        }
    }
}
