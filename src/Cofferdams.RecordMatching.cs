/*
 * Reconciles the enclosures found in each look with the held list of records. Make turns a set of
 * raster cells into an enclosure. Match first pairs each candidate with the record it overlaps
 * most and replaces, adds or keeps records. It then judges the records not found this look,
 * dropping them or breaking them with Breach. Changes against a record's held state pass through
 * Turns and Take, so a ring found open and closed by turns isn't flipped each look. Recall and
 * TurnOf carry records and their hold state across a save. The state shared by these methods is
 * records, turns, readBack, nextId and looks, and SelfTest and PartsTest run fixed scenarios
 * through the same methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class Cofferdams
    {
        /// <summary>
        /// Builds an enclosure from raster cells; cells must be non-empty, since cells[0] seeds the
        /// lowest cell. Cell c lies at column c % g.W and row c / g.W, each cell 0.5 m square.
        /// </summary>
        private static Enclosure Make(Raster g, List<int> cells)
        {
            // The bounding box in raster columns and rows sizes the enclosure's own grid.
            int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
            int low = cells[0];
            foreach (int c in cells)
            {
                int x = c % g.W, z = c / g.W;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
                // The lowest ground cell supplies Usual, Pond, High and Bed below, so every level
                // is read at one point; on a tie the earlier cell is kept.
                if (g.Ground[c] < g.Ground[low]) low = c;
            }
            // The grid is the cell box padded by one cell on every side: cells in columns 10 to 13
            // give W = 3 + 3 = 6, with X0 one half-metre cell west of column 10. Area counts 0.25
            // m² per cell, so 36 cells give 9 m²; Pond is never negative.
            var e = new Enclosure
            {
                X0 = g.X0 + (minX - 1) * 0.5f, Z0 = g.Z0 + (minZ - 1) * 0.5f,
                W = (maxX - minX) + 3, H = (maxZ - minZ) + 3,
                Usual = g.Usual[low],
                Pond = Math.Max(0, g.Usual[low] - g.River[low]),
                High = g.Need[low] - Margin,
                Bed = g.Ground[low],
                Area = cells.Count * 0.25f,
                Rate = Mathf.Clamp(DrainRate.Value, 0.01f, 60f) / 60f,   // m per look
            };
            // Inside is shifted by the one-cell pad, so the outer row and column of the grid stay
            // false.
            e.Inside = new bool[e.W * e.H];
            foreach (int c in cells)
                e.Inside[(c / g.W - minZ + 1) * e.W + (c % g.W - minX + 1)] = true;
            // Derive runs once Inside is filled, and Ring is read only after it.
            Derive(e);
            // the lowest top among the ring's cells
            e.Crest = float.MaxValue;
            for (int z = 0; z < e.H; z++)
                for (int x = 0; x < e.W; x++)
                    if (e.Ring[z * e.W + x])
                    {
                        // Each ring cell's centre is mapped back to a raster cell; a negative
                        // index means it lies outside the raster and is skipped, so Crest stays
                        // float.MaxValue when no ring cell falls inside.
                        int c = g.CellAt(e.X0 + (x + 0.5f) * 0.5f, e.Z0 + (z + 0.5f) * 0.5f);
                        if (c >= 0) e.Crest = Math.Min(e.Crest, g.Top[c]);
                    }
            return e;
        }

        /// <summary>
        /// Returns whether the records changed. was snapshots the records by Id before anything
        /// changes and is handed to Changed at the end.
        /// </summary>
        private static bool Match(List<(Enclosure, Raster)> candidates, List<Raster> covered, double clock)
        {
            var was = records.ToDictionary(e => e.Id);
            var matched = new HashSet<int>();
            bool changed = false;
            // Candidates are taken in list order, so an earlier candidate claims a record first,
            // and matched keeps a record from being claimed twice in one look.
            for (int i = 0; i < candidates.Count; i++)
            {
                var (fresh, g) = candidates[i];
                // The cell count is recovered from Area, the inverse of Make's 0.25 m² per cell.
                int freshCells = Mathf.RoundToInt(fresh.Area / 0.25f);
                // a ring an earlier candidate of another field already stands for
                if (candidates.Take(i).Any(o => o.Item2 != g
                                                && o.Item1.MaxX >= fresh.X0 && o.Item1.X0 <= fresh.MaxX
                                                && o.Item1.MaxZ >= fresh.Z0 && o.Item1.Z0 <= fresh.MaxZ
                                                && Overlap(fresh, o.Item1) * 2 >= Math.Min(freshCells, Mathf.RoundToInt(o.Item1.Area / 0.25f))))
                    continue;

                // best is the largest-overlap record not yet matched this look; most is the
                // largest-overlap record of all, matched or not, and is used only when a new
                // record is made.
                Enclosure best = null, most = null;
                int bestOverlap = 0, mostOverlap = 0;
                foreach (Enclosure r in records)
                {
                    // Records whose boxes don't touch the candidate's are skipped before Overlap
                    // is counted.
                    if (r.MaxX < fresh.X0 || r.X0 > fresh.MaxX || r.MaxZ < fresh.Z0 || r.Z0 > fresh.MaxZ) continue;
                    int v = Overlap(fresh, r);
                    if (v > mostOverlap) { mostOverlap = v; most = r; }
                    if (!matched.Contains(r.Id) && v > bestOverlap) { bestOverlap = v; best = r; }
                }

                // A match needs an overlap of at least half the smaller cell count: a fresh ring
                // of 36 cells against a record of 40 needs 18 shared cells.
                if (best != null && bestOverlap * 2 >= Math.Min(freshCells, Mathf.RoundToInt(best.Area / 0.25f)))
                {
                    matched.Add(best.Id);
                    readBack.Remove(best.Id);
                    // Reshaped means the area differs by more than Margin times the record's area,
                    // or fewer than 90% of the fresh cells are shared; 36 fresh cells need at
                    // least 33 shared, since 32.4 is the bound.
                    bool reshaped = Math.Abs(fresh.Area - best.Area) > Margin * best.Area || bestOverlap < 0.9f * freshCells;
                    // A sealed record found sealed in the same shape only has its run of contrary
                    // looks reset.
                    if (best.Sealed && !reshaped)
                        Steady(best.Id);
                    else if (best.Sealed || Turns(best, looks))
                    {
                        // A sealed record that changed shape is replaced at once, while a breached
                        // one found closed is replaced only when Turns lets the change through.
                        // The replacement keeps the old Id and Found, and takes Start from the old
                        // record's Deficit at this clock.
                        fresh.Id = best.Id;
                        fresh.SealedAt = clock;
                        fresh.Start = Deficit(best, clock, out bool _);
                        fresh.Found = best.Found;
                        // Replacing in place keeps the record's position in the list.
                        records[records.IndexOf(best)] = fresh;
                        changed = true;
                    }
                }
                else if (records.Count >= MaxEnclosures)
                {
                    // Past MaxEnclosures a candidate with no match gets no record.
                    if (!saidFull)
                    {
                        saidFull = true;
                        Status.Write($"cofferdams: {MaxEnclosures} enclosures already; more aren't taken (said once)");
                    }
                }
                else
                {
                    // seen stays true only if every zone the box spans is in lookedAt; both loops
                    // stop at the first zone missing.
                    bool seen = true;
                    for (int zx = ZoneOf(fresh.X0); zx <= ZoneOf(fresh.MaxX) && seen; zx++)
                        for (int zz = ZoneOf(fresh.Z0); zz <= ZoneOf(fresh.MaxZ) && seen; zz++)
                            seen = lookedAt.Contains(CurrentField.Key(zx, zz));
                    // Found comes from the largest overlapping record even if that record was
                    // matched already. With no overlapping record, Found is true only when some
                    // zone of the box had not been looked at before.
                    fresh.Id = nextId++;
                    fresh.SealedAt = clock;
                    fresh.Found = most != null ? most.Found : !seen;
                    fresh.Start = StartOf(fresh, most, seen, clock);
                    records.Add(fresh);
                    matched.Add(fresh.Id);
                    // Changed is stamped with this look, so for the next 10 looks contrary looks
                    // are counted by Take instead of changing the record at once.
                    turns[fresh.Id] = new Turn { Changed = looks };
                    changed = true;
                    // Closest feeds only the message below.
                    float over = Closest(fresh, g, out float top, out float water);
                    Status.Write(FormattableString.Invariant($"cofferdams: {(seen ? "closed" : "found closed")} at ({fresh.MidX:0}, {fresh.MidZ:0}): {fresh.Area:0} m², bed {fresh.Bed:0.00}, its walls' lowest top {fresh.Crest:0.00}; ")
                        + FormattableString.Invariant($"the wall nearest the water outside stands {over:0.00} m over it ({top:0.00} over {water:0.00}, the highest tide and surge in); the water it holds out as drawn this level step {fresh.Usual:0.00}; drains {fresh.Rate * 60f:0.00} m a minute"));
                }
            }

            // The second pass judges records not matched this look.
            for (int i = 0; i < records.Count; i++)
            {
                Enclosure r = records[i];
                if (matched.Contains(r.Id)) continue;
                // A record is judged only by a covered field holding its box with 4 m to spare on
                // each side, every zone of it looked at this look; otherwise it is left as it is.
                Raster at = covered.FirstOrDefault(p => p.X0 <= r.X0 - 4f && p.Z0 <= r.Z0 - 4f
                                                        && p.MaxX >= r.MaxX + 4f && p.MaxZ >= r.MaxZ + 4f);
                // at becomes null once any 64 m zone of the box widened by 4 m isn't in this look,
                // which ends both loops.
                for (int zx = ZoneOf(r.X0 - 4f); at != null && zx <= ZoneOf(r.MaxX + 4f); zx++)
                    for (int zz = ZoneOf(r.Z0 - 4f); at != null && zz <= ZoneOf(r.MaxZ + 4f); zz++)
                        if (!InLook(zx * 64f, zz * 64f)) at = null;
                if (at == null) continue;
                // readBack.Remove is evaluated first, so a read-back record leaves readBack the
                // first time it is judged, whatever follows. It is dropped only if it is sealed
                // and Standing finds no ring cell covered.
                if (readBack.Remove(r.Id) && r.Sealed && !Standing(r, at))
                {
                    Status.Write(FormattableString.Invariant($"cofferdams: {r.Id} at ({r.MidX:0}, {r.MidZ:0}) read back from the world's file, but none of its walls stands: dropped"));
                    // i-- keeps the record that shifts into slot i from being skipped.
                    records.RemoveAt(i--);
                    changed = true;
                }
                else if (!r.Sealed)
                    Steady(r.Id);
                else if (Turns(r, looks))
                {
                    // A sealed record not found this look is broken only when Turns lets the
                    // change through, and Breach's result replaces it in place.
                    records[i] = Breach(r, at, clock);
                    changed = true;
                    Enclosure broke = records[i];
                    // under is From capped by how deep the usual water stands above the bed, never
                    // below 0; it is negative only when From is, which picks the second message.
                    float under = Math.Min(broke.From, Math.Max(0f, broke.Usual - broke.Bed));
                    Status.Write(FormattableString.Invariant($"cofferdams: {r.Id} breached at ({broke.GapX:0}, {broke.GapZ:0}): a {broke.Gap:0.0} m gap, its sill at {broke.Sill:0.00}; ")
                        + (under >= 0f
                            ? FormattableString.Invariant($"its water, {under:0.00} m under the water outside where it shows, refills")
                            : FormattableString.Invariant($"its water, {-under:0.00} m over the river it's drawn on, is the water outside's at once")));
                }
            }

            // Turn entries for records no longer held are dropped; ToList copies the keys first
            // because the dictionary changes inside the loop.
            if (turns.Count > 0)
                foreach (int stale in turns.Keys.Where(id => !records.Any(e => e.Id == id)).ToList())
                    turns.Remove(stale);

            // Changed gets the snapshot taken before any change in this call.
            if (changed) Changed(was);
            return changed;
        }

        // a look against the held state: true once it's to change
        private static bool Take(Turn t, int look)
        {
            // With no Turn the change goes through at once. A Turn already Said, or changed under
            // 10 looks ago, counts a contrary look and passes at the third; Against returns to 0
            // only through Steady or a new Turn. Otherwise 10 or more looks have passed with
            // nothing said, and it passes at once.
            if (t != null && (t.Said || look - t.Changed < 10))
                return ++t.Against >= 3;
            return true;
        }

        /// <summary>
        /// On a change, a new Turn stamps this look and zeroes Against but keeps Said. When held,
        /// Take has returned false, so t isn't null; the message is written once per record, after
        /// which Said stays set.
        /// </summary>
        private static bool Turns(Enclosure e, int look)
        {
            turns.TryGetValue(e.Id, out Turn t);
            if (Take(t, look))
            {
                turns[e.Id] = new Turn { Changed = look, Said = t != null && t.Said };
                return true;
            }
            if (!t.Said)
            {
                t.Said = true;
                string was = e.Sealed ? "closed" : "breached";
                Status.Write(FormattableString.Invariant($"cofferdams: {e.Id} at ({e.MidX:0}, {e.MidZ:0}): found {(e.Sealed ? "open" : "closed")} {look - t.Changed} look{(look - t.Changed == 1 ? "" : "s")} after it was {was}; ")
                    + FormattableString.Invariant($"held {was} until {3} looks running find it so, as a ring found closed and open by turns would otherwise go out to every game each time (said once)"));
            }
            return false;
        }

        /// <summary>
        /// Called after a look that agrees with the record; with no Turn it does nothing.
        /// </summary>
        private static void Steady(int id)
        {
            if (turns.TryGetValue(id, out Turn t)) t.Against = 0;
        }

        // The ring cell whose top stands least over the water beside it:
        // how far over, with that top and that water.
        private static float Closest(Enclosure e, Raster g, out float top, out float water)
        {
            // For each ring cell inside the raster, seen is the highest Need among the cell and
            // the cells that Over names for its four neighbours. The smallest Top minus (seen -
            // Margin) wins. With no ring cell in the raster it returns positive infinity, with NaN
            // for top and water.
            float best = float.PositiveInfinity;
            top = water = float.NaN;
            for (int z = 0; z < e.H; z++)
                for (int x = 0; x < e.W; x++)
                    if (e.Ring[z * e.W + x])
                    {
                        int c = g.CellAt(e.X0 + (x + 0.5f) * 0.5f, e.Z0 + (z + 0.5f) * 0.5f);
                        if (c < 0) continue;
                        float seen = g.Need[c];
                        int cx = c % g.W, cz = c / g.W;
                        for (int d = 0; d < 4; d++)
                        {
                            // d = 0, 1, 2 and 3 step to -x, +x, -z and +z; neighbours off the
                            // raster or with a negative Over are skipped.
                            int ox = cx + (d == 0 ? -1 : d == 1 ? 1 : 0), oz = cz + (d == 2 ? -1 : d == 3 ? 1 : 0);
                            if (ox >= 0 && oz >= 0 && ox < g.W && oz < g.H && g.Over[oz * g.W + ox] >= 0)
                                seen = Math.Max(seen, g.Need[g.Over[oz * g.W + ox]]);
                        }
                        if (g.Top[c] - (seen - Margin) < best)
                        {
                            best = g.Top[c] - (seen - Margin);
                            top = g.Top[c];
                            water = seen - Margin;
                        }
                    }
            return best;
        }

        /// <summary>
        /// Adds read-back records up to MaxEnclosures and returns how many were added. A record is
        /// skipped if it shares an Id with a held record or overlaps any of its cells. Records
        /// added earlier from got count in that test.
        /// </summary>
        internal static int Recall(List<Enclosure> got, Dictionary<int, (int Turn, int Against, bool Said)> held = null)
        {
            var was = records.ToDictionary(e => e.Id);
            int n = 0;
            foreach (Enclosure e in got)
                if (records.Count < MaxEnclosures && !records.Any(r => r.Id == e.Id
                                                    || r.MaxX >= e.X0 && r.X0 <= e.MaxX && r.MaxZ >= e.Z0 && r.Z0 <= e.MaxZ && Overlap(e, r) > 0))
                {
                    records.Add(e);
                    readBack.Add(e.Id);   // held back until a look can confirm it standing
                    was[e.Id] = e.Copy();
                    // nextId is kept past every recalled Id, so new records never reuse one.
                    nextId = Math.Max(nextId, e.Id + 1);
                    // held carries the turn as an age in looks, as TurnOf gives it; Changed =
                    // looks - age restores it, so age 4 at looks 50 gives Changed 46.
                    if (held != null && held.TryGetValue(e.Id, out var carried))
                        turns[e.Id] = new Turn
                        {
                            Changed = looks - carried.Turn,
                            Against = carried.Against,
                            Said = carried.Said,
                        };
                    n++;
                }
            if (n > 0) Changed(was);
            return n;
        }

        /// <summary>
        /// Gives the looks since the record's last change, with Against and Said, or null when it
        /// has no Turn; Recall reverses the age.
        /// </summary>
        internal static (int Turn, int Against, bool Said)? TurnOf(int id)
            => turns.TryGetValue(id, out var t) ? ((int, int, bool)?)(looks - t.Changed, t.Against, t.Said) : null;

        /// <summary>
        /// True at the first ring cell inside the raster that is Covered; false when none is, or
        /// when no ring cell lies in the raster.
        /// </summary>
        internal static bool Standing(Enclosure e, Raster g)
        {
            for (int z = 0; z < e.H; z++)
                for (int x = 0; x < e.W; x++)
                    if (e.Ring[z * e.W + x])
                    {
                        int c = g.CellAt(e.X0 + (x + 0.5f) * 0.5f, e.Z0 + (z + 0.5f) * 0.5f);
                        if (c >= 0 && g.Covered[c]) return true;   // one standing cell
                    }
            return false;
        }

        /// <summary>
        /// A one-line summary: sealed records show SealedAt and Found, breached ones BrokenAt, Gap
        /// and Sill.
        /// </summary>
        internal static string Brief(Enclosure e)
            => FormattableString.Invariant($"cofferdam {e.Id} at ({e.MidX:0}, {e.MidZ:0}), {e.Area:0} m²: ")
               + (e.Sealed ? FormattableString.Invariant($"closed at {e.SealedAt:0.0}{(e.Found ? " (found closed: taken as long drained)" : "")}")
                           : FormattableString.Invariant($"breached at {e.BrokenAt:0.0}, a {e.Gap:0.0} m gap to {e.Sill:0.00}"));

        /// <summary>
        /// Runs fixed sample rasters through Flood, Wet, Enclose, Closest, Breach, Deficit, Take
        /// and PartsTest, and reports each result to check as a pass flag and a message.
        /// </summary>
        internal static void SelfTest(Action<bool, string> check)
        {
            var g1 = Sample(joined: true, sealedOld: false);
            var g6 = Sample(joined: false, sealedOld: false);
            var g7 = Ringed();   // a ring in a river with no pool

            // inside and beyond are cell indices into the sample rasters flooded as 24 by 12.
            const int inside = 129;
            const int beyond = 133;
            bool oldRule = Flood(24, 12, c => !g1.Blocked[c])[inside];
            bool riverNoPool = true;
            int[] alone = Wet(g1), gone = Wet(g6), river = Wet(g7);
            bool[] plain = Flood(24, 12, c => !g7.Blocked[c]);
            // riverNoPool stays true only if the plain flood and Wet agree, cell by cell, on which
            // cells are reached.
            for (int c = 0; c < plain.Length; c++) riverNoPool &= plain[c] == river[c] >= 0;
            var found = new List<(Enclosure, Raster)>();
            Enclose(g1, found);
            int rings = found.Count;
            check(!oldRule && alone[inside] >= 0 && alone[beyond] >= 0
                    && Math.Abs(g1.Need[alone[beyond]] - 35.03f) < 0.0001f
                    && rings == 0 && gone[inside] < 0 && riverNoPool,
                  "(ab) a ring of 35.50 walls in a pool's footprint (34.93), its east wall outside it a gap down to 32.67: a channel dug to 32.50 joins the bank beyond to the pool, and the pool's water comes over the bank and the gap "
                + FormattableString.Invariant($"(reached: {alone[inside] >= 0}; the old rule, each wall by the river's 30.90 drawn on its own cell: {(oldRule ? "reached" : "closed")}), {rings} rings found; without the channel, not reached; a ring in a river with no pool: the same cells reached as before ({riverNoPool})"));
            found.Clear();

            Enclose(g6, found);
            Enclosure e = found.Count == 1 ? found[0].Item1 : null;
            var leak = new List<(Enclosure, Raster)>();
            Enclose(Sample(joined: false, sealedOld: true), leak);
            float deficit = e != null ? Closest(e, g6, out float closedTop, out float closedWater) : float.NaN;
            Enclosure broke = null;
            if (e != null)
            {
                // SealedAt and Start are set to 0, so Breach and Deficit at clock 12 both work
                // from a closing at time 0.
                e.SealedAt = 0; e.Start = 0;
                found.Clear();
                Enclose(g1, found);
                broke = Breach(e, g1, 12);
            }
            float asDrawn = e != null ? Deficit(e, 12, out _) : float.NaN;
            check(e != null && Math.Abs(e.Area - 9f) < 0.0001f
                    && Math.Abs(deficit - 0.57f) < 0.001f
                    && leak.Count == 0
                    && broke != null && Math.Abs(broke.Gap - 0.5f) < 0.0001f && Math.Abs(broke.Sill - 32.67f) < 0.0001f
                    && Math.Abs(broke.GapX - 6.75f) < 0.0001f
                    && broke.Usual == e.Usual && broke.From == asDrawn,
                  FormattableString.Invariant($"(ac) without the channel the ring closes ({(e != null ? e.Area : 0f):0} m²; the wall nearest the water outside {deficit:0.00} m over it, the pool's), and with its inside drawn as the old look drew a closed ring's it isn't found ({leak.Count} rings); ")
                + FormattableString.Invariant($"broken by the channel: a {(broke != null ? broke.Gap : 0f):0.0} m gap at x {(broke != null ? broke.GapX : 0f):0.00}, its sill {(broke != null ? broke.Sill : 0f):0.00}, its water {(broke != null ? broke.From : 0f):0.000} m under the water outside ({asDrawn:0.000} as it stood: the pool not counted again)"));

            // Odd looks count a contrary look and even looks reset the count, so Against never
            // reaches 3 and went stays 0 over all 40 looks. Setting Said after the first look
            // keeps Take counting after the 10 looks are past.
            var gone1 = new Turn { Changed = 100 };
            int went = 0;
            for (int look = 101; look <= 140; look++)
            {
                if (look % 2 == 1 && Take(gone1, look)) went++;
                else if (look % 2 == 0) gone1.Against = 0;
                gone1.Said = true;
            }
            // Said is already set, so at looks 141, 142 and 143 Against reaches 1, 2 and 3, and
            // only the third passes.
            var steady = new Turn { Changed = 100, Said = true };
            bool run = Take(steady, 141), one = Take(steady, 142);
            bool three = Take(steady, 143);
            // A Turn never said, 12 looks after it changed, passes at once.
            bool fresh = Take(new Turn { Changed = 100 }, 112);
            check(went == 0 && !run && !one && three && fresh,
                  FormattableString.Invariant($"(ad) found open and closed by turns for 40 looks after it closed: changed {went} times; ")
                + FormattableString.Invariant($"then found open 3 looks running: changed at the third ({run}, {one}, {three}); a ring never held, found open 12 looks after it closed: at once ({fresh})"));

            check(PartsTest(out string parts), "(av) " + parts);
        }

        /// <summary>
        /// Lays out wall pieces plus one state box at index j and splits them with Parts. It checks
        /// that the whole doesn't fit and every part does, and that the part counts add up to j. It
        /// also checks the part sizes around dam 1's box and the ring, and that a long unbroken
        /// wall stays whole.
        /// </summary>
        internal static bool PartsTest(out string said)
        {
            var items = new List<(float MinX, float MaxX, float MinZ, float MaxZ)>();
            // Each piece is 4 m by 0.5 m, centred at (x, z) and long along z or along x.
            void Box(float x, float z, bool alongZ)
                => items.Add(alongZ ? (x - 0.25f, x + 0.25f, z - 2.0f, z + 2.0f)
                                    : (x - 2.0f, x + 2.0f, z - 0.25f, z + 0.25f));
            // Three pieces at x 1322 run end to end over z -232 to -220, inside dam 1's state box
            // added below.
            for (int i = 0; i < 3; i++) Box(1322, -230 + 4 * i, true);
            Box(1332.25f, -242, true); Box(1332.25f, -238, true);
            Box(1345, -250, false);
            Box(1361, -253, false); Box(1361, -261, false);
            Box(1357, -257, true); Box(1365, -257, true);
            foreach (float x in new[] { 1377f, 1389f, 1401f, 1413f, 1425f, 1434.5f })
                Box(x, -250, false);
            int j = items.Count;
            items.Add((1316, 1328, -232, -220));                         // dam 1's state box
            var parts = new List<(float MinX, float MaxX, float MinZ, float MaxZ, int Count)>();
            // fits limits only the width and height to MaxSide.
            bool fits(float x0, float z0, int w, int h) => w <= MaxSide && h <= MaxSide;
            var laid = new List<List<int>>();
            Parts(items, Enumerable.Range(0, items.Count).ToList(), j, 8f, fits, parts, laid);
            // whole is true when the box around all the items does not Fit.
            bool whole = !Fits((items.Min(i => i.MinX), items.Max(i => i.MaxX), items.Min(i => i.MinZ), items.Max(i => i.MaxZ), 0));
            var phrase = parts.FirstOrDefault(p => p.MinX <= 1316 && p.MaxX >= 1328
                                                        && p.MinZ <= -232 && p.MaxZ >= -220);
            var ring = parts.FirstOrDefault(p => p.MinX <= 1357 && p.MaxX >= 1365
                                                      && p.MinZ <= -261.25f && p.MaxZ >= -252.75f);
            bool every = parts.All(Fits);
            bool together = parts.Sum(p => p.Item5) == j;
            var run = new List<(float, float, float, float)>();
            // 36 pieces end to end from x 1300 to 1444 make 144 m; they are expected to stay one
            // part of 36 that does not Fit.
            for (int i = 0; i < 36; i++) run.Add((1300 + 4 * i, 1304 + 4 * i, -250.25f, -249.75f));
            var runParts = new List<(float, float, float, float, int)>();
            Parts(run, Enumerable.Range(0, run.Count).ToList(), run.Count, 8f, fits, runParts, new List<List<int>>());
            var one = new List<(float, float, float, float, int)>();
            var two = new List<List<int>>();
            // With only pieces 0 to 2 and the state box, one part is expected: exactly the state
            // box, 1316 to 1328 by -232 to -220, holding 3 pieces, with two[0] null. Every list
            // laid for the full run is expected to be non-null.
            Parts(items, new List<int> { 0, 1, 2, j }, j, 8f, fits, one, two);
            bool both = one.Count == 1 && one[0].Equals((1316f, 1328f, -232f, -220f, 3))
                                  && two[0] == null
                                  && laid.All(s => s != null);
            said = FormattableString.Invariant($"Lab6's river 369 pieces over {items.Max(i => i.MaxX) - items.Min(i => i.MinX) + 16f:0} m (too wide whole: {whole}) split into {parts.Count} parts, all fitting ({every}), {parts.Sum(p => p.Item5)} of {j} pieces kept; ")
                + FormattableString.Invariant($"dam 1's box in a part of {phrase.Item5} pieces ({phrase.Item2 - phrase.Item1:0.0} x {phrase.Item4 - phrase.Item3:0.0} m), the ring in one of {ring.Item5}; a wall of 36 pieces end to end: {runParts.Count} part, fitting {runParts.Count == 1 && Fits(runParts[0])}; dam 1 alone laid as it was ({both})");
            // Dam 1's box is expected in a part of 5 pieces and the ring in a part of 4.
            return whole && every && together && phrase.Item5 == 5
                   && ring.Item5 == 4 && runParts.Count == 1 && !Fits(runParts[0])
                   && runParts[0].Item5 == 36 && both;
        }
    }
}
