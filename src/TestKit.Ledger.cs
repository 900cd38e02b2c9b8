/*
 * Keeps a water ledger for a test run and parses the scenario commands that start runs. Each poll
 * snapshots every dam record into a Seen and compares it with the last snapshot under the same
 * key. Records that appear, change or vanish book the water they add or remove, and each change
 * also adds a tolerance. Book closes a period: it notes the totals and raises a finding when the
 * net water passes the summed tolerance or a cofferdam level disagreed, then resets and may arm a
 * check that each wall has at most one record. Scenario and Series turn console words into a Run
 * and hand it to Begin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class TestKit
    {
        /// <summary>
        /// snapshots one dam at the given clock; a dam with no enclosure in reach keeps the
        /// previous snapshot's ring for up to 30 on the clock, so a ring that briefly drops out of
        /// Live still pairs with the pool.
        /// </summary>
        private static Seen Look(Dams.Dam d, Seen was, double clock)
        {
            var seen = new Seen { Dam = d, Pool = d.Pool, Holds = d.Holds, Id = d.Id, Found = d.Found, Natural = d.Natural, Floor = d.Floor, Clock = clock };
            var ring = RingOf(d);
            if (ring != null)
            {
                seen.Ring = ring.Id;
                bool ignored;
                // the ring's water level is its usual level less its current deficit, e.g. usual
                // 10.00 with a deficit of 1.50 gives 8.50.
                seen.RingLevel = ring.Usual - Cofferdams.Deficit(ring, clock, out ignored);
                seen.RingAt = clock;
            }
            else if (was != null && was.Ring >= 0 && clock - was.RingAt <= 30d)
            {
                seen.Ring = was.Ring;
                seen.RingLevel = was.RingLevel;
                seen.RingAt = was.RingAt;
            }
            // a dam that doesn't hold keeps only its identity and ring fields; Curve, Gates and
            // Flows stay unset, so every reader checks Holds first.
            if (!seen.Holds)
                return seen;
            var pool = d.Pool;
            var curve = pool.Curve;
            seen.V = pool.V;
            seen.T = pool.T;
            seen.Q = pool.Q;
            seen.Fed = pool.Fed;
            // the tables are copied only when they changed, so an unchanged pool keeps the same copy
            seen.Curve = was == null || !was.Holds || !ReferenceEquals(was.Pool?.Curve, curve) || !was.Curve.Out.SequenceEqual(curve.Out)
                ? new StorageCurve { H0 = curve.H0, Dh = curve.Dh, V = curve.V, A = curve.A, Out = (float[])curve.Out.Clone() }
                : was.Curve;
            // the gate controls are cloned so later changes to the dam's array don't alter the
            // snapshot; Flows is kept as the same reference and compared by reference.
            seen.Gates = (Control[])d.GateControls.Clone();
            seen.Flows = d.GateFlows;
            return seen;
        }

        /// <summary>
        /// two snapshots of dams that don't hold are equal whatever else differs; the curve is
        /// compared by reference, which works because Look reuses the previous copy when Out is
        /// unchanged.
        /// </summary>
        private static bool SameAs(Seen a, Seen b)
        {
            return ReferenceEquals(a.Dam, b.Dam) && ReferenceEquals(a.Pool, b.Pool) && a.Holds == b.Holds
                && (!a.Holds || a.V == b.V && a.T == b.T && a.Q == b.Q && a.Fed == b.Fed && ReferenceEquals(a.Curve, b.Curve)
                    && a.Flows == b.Flows && a.Gates.SequenceEqual(b.Gates));
        }

        /// <summary>
        /// projects the snapshot's volume from its checkpoint T forward to t; the step count is
        /// clamped at zero so an earlier t never steps backwards, and pools with gates use the
        /// overload that plays the gate controls and flows.
        /// </summary>
        private static float WaterAt(Seen s, double t)
        {
            var steps = Math.Max(0L, StorageClock.StepOf(s.T, t));
            var inflow = s.Q + s.Fed;
            if (s.Gates.Length != 0)
                return StorageClock.Advance(s.Curve, s.V, inflow, steps, s.T, 0L, s.Gates, s.Flows);
            return StorageClock.Advance(s.Curve, s.V, inflow, steps);
        }

        /// <summary>
        /// reads the volume for a level from the V table, spaced Dh apart from H0, interpolating
        /// linearly and clamping at both ends; e.g. H0 100, Dh 0.5, h 101.25 gives at 2.5, so V[2]
        /// plus half of V[3] - V[2].
        /// </summary>
        private static float VolumeAt(StorageCurve c, float h)
        {
            var at = (h - c.H0) / c.Dh;
            if (at <= 0f)
                return c.V[0];
            if (at >= c.V.Length - 1)
                return c.V[c.V.Length - 1];
            var i = (int)at;
            return c.V[i] + (c.V[i + 1] - c.V[i]) * (at - i);
        }

        // the volume stored above the datum, or nothing when the level is at or below it
        private static float Over(StorageCurve c, float v, float datum)
        {
            // the negated comparison also returns zero when the level comes back NaN.
            if (!(c.LevelOf(v) > datum))
                return 0f;
            return v - VolumeAt(c, datum);
        }

        /// <summary>
        /// a bound on the water one quarter of the model speed can move: inflow plus outflow at v
        /// plus the largest value of each gate's flow table, all as magnitudes; it widens
        /// tolerances where checkpoints are far apart.
        /// </summary>
        private static float StepWater(Seen s, float v)
        {
            if (!s.Holds)
                return 0f;
            return (float)(0.25 * WaterNet.ModelSpeed) * (Math.Abs(s.Q + s.Fed) + Math.Abs(s.Curve.OutOf(v))
                + s.Flows.Sum(f => f == null || f.Length == 0 ? 0f : Math.Abs(f.Max())));
        }

        /// <summary>
        /// runs only while the run has a book, is ready and isn't closed.
        /// </summary>
        private static void PollLedger(Run r)
        {
            var book = r.Book;
            if (book == null || !r.Ready || r.Closed)
                return;
            try
            {
                var now = HydrologyClock.Now;
                // keys met this poll, so records missing from Dams.Records can be found
                // afterwards.
                var seen = new HashSet<long>();
                foreach (var dam in Dams.Records)
                {
                    if (dam == null)
                        continue;
                    var key = dam.Key.Value;
                    seen.Add(key);
                    Seen was;
                    book.Last.TryGetValue(key, out was);
                    var look = Look(dam, was, now);
                    // the first poll only fills Last, so dams already standing when the ledger
                    // starts are never booked as new.
                    if (book.Primed)
                    {
                        if (was == null)
                            Came(book, look, now);
                        else if (!SameAs(was, look))
                            Moved(book, was, look, now);
                    }
                    // the snapshot is stored even unprimed, so the next poll compares against it.
                    book.Last[key] = look;
                }
                // the missing keys are copied into a list first because Last is modified inside
                // the loop.
                foreach (var key in book.Last.Keys.Where(k => !seen.Contains(k)).ToList())
                {
                    if (book.Primed)
                        Went(book, key, book.Last[key], now);
                    book.Last.Remove(key);
                }
                if (!book.Primed)
                {
                    book.Primed = true;
                    book.Opened = r.Seconds;
                }
                // a pending records check is retried at most once a second and only from two
                // seconds after it was armed.
                if (book.RecordsAfter != null && r.Seconds - book.RecordsTried >= 1d && r.Seconds - book.RecordsAt >= 2d)
                    RecordsDue(r, false);
                if (r.Seconds - book.OrphansTried >= 2d)
                    Orphans(r);
            }
            catch (Exception e)
            {
                // a failed poll sets Made to NaN, which Book treats as not ok and always reports.
                book.Moves.Add("the ledger couldn't look (" + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message + ")");
                book.Made = double.NaN;
            }
        }

        /// <summary>
        /// a record that stops holding is handed to Went with its state, and one that starts
        /// holding to Came; otherwise both snapshots are compared at one moment above a shared
        /// datum.
        /// </summary>
        private static void Moved(Ledger book, Seen was, Seen s, double now)
        {
            if (!was.Holds && !s.Holds)
                return;
            if (!s.Holds)
            {
                Went(book, s.Dam.Key.Value, was, now, FormattableString.Invariant($"no longer holds ({s.Dam.State})"));
                return;
            }
            if (!was.Holds)
            {
                Came(book, s, now);
                return;
            }
            // with an unchanged checkpoint both snapshots are projected to now; otherwise to the
            // later checkpoint, so the older one is played forward to meet the newer.
            var same = was.T == s.T && was.V == s.V;
            var at = same ? now : Math.Max(was.T, s.T);
            var before = WaterAt(was, at);
            var after = WaterAt(s, at);
            // the higher of the two curve bottoms, so both volumes are measured over the same
            // level.
            var datum = Math.Max(was.Curve.H0, s.Curve.H0);
            var overBefore = Over(was.Curve, before, datum);
            var overAfter = Over(s.Curve, after, datum);
            var made = overAfter - overBefore;
            // a checkpoint more than 16 spells behind may have moved real water, so one step's
            // water from each side is added to the tolerance.
            var stale = !same && StorageClock.StepOf(was.T, at) > 16L * HydrologyClock.Spell;
            // e.g. 5000 m³ over before and 5003 after gives 1 + 5.003, about 6 m³ allowed, so the
            // 3 m³ made passes.
            var tol = 1f + 0.001f * Math.Max(Math.Abs(overBefore), Math.Abs(overAfter)) + (stale ? StepWater(was, before) + StepWater(s, after) : 0f);
            var ring = s.Ring >= 0 ? s.Ring : was.Ring;
            // a pool that filled from or emptied into a cofferdam is judged by the levels, not booked
            if (Math.Abs(made) > tol && (overBefore <= tol || overAfter <= tol) && ring >= 0)
            {
                // the level is read on the new curve from whichever side held water: after when
                // the pool was empty before, else before.
                var level = s.Curve.LevelOf(overBefore <= tol ? after : before);
                var ringLevel = s.Ring >= 0 ? s.RingLevel : was.RingLevel;
                var close = Math.Abs(level - ringLevel) <= RingStep;
                var how = overBefore <= tol ? "given back by" : "taken by";
                var most = Math.Max(overBefore, overAfter);
                book.Changes++;
                book.Moves.Add(FormattableString.Invariant($"dam {s.Id}'s pool {how} cofferdam {ring} ({most:0} m³ of its tables): the pool at {level:0.00}, the ring's water at {ringLevel:0.00}")
                    + (close ? ": the same level, not booked" : FormattableString.Invariant($": {level - ringLevel:+0.00;-0.00} m apart (more than {RingStep:0.00})")));
                // only a level mismatch goes to Bad, and any entry there fails the period whatever
                // Made comes to.
                if (!close)
                    book.Bad.Add(FormattableString.Invariant($"dam {s.Id}'s pool {how} cofferdam {ring} at {level:0.00} where the ring's water stands at {ringLevel:0.00}"));
                return;
            }
            book.Made += made;
            book.Tol += tol;
            book.Changes++;
            // only when the checkpoint stayed the same are the fields that changed under it named.
            var changed = !same ? "" : string.Join(", ", new[]
            {
                was.Q != s.Q ? FormattableString.Invariant($"Q {was.Q:0.###} -> {s.Q:0.###}") : null,
                was.Fed != s.Fed ? FormattableString.Invariant($"Fed {was.Fed:0.###} -> {s.Fed:0.###}") : null,
                ReferenceEquals(was.Curve, s.Curve) ? null : "its tables' Out",
                was.Gates.SequenceEqual(s.Gates) ? null : "its gates' controls",
                was.Flows == s.Flows ? null : "its gates' tables"
            }.Where(o => o != null));
            // the same key now points at a different dam object.
            var record = ReferenceEquals(was.Dam, s.Dam) ? "" : string.Format(" (a new record, was {0})", was.Id);
            var tables = ReferenceEquals(was.Pool, s.Pool) ? "" : ", new tables";
            var checkpoint = same ? ", its checkpoint the same (" + changed + " changed under it)" : "";
            var line = FormattableString.Invariant($"dam {s.Id}{record}{tables}{checkpoint}: ")
                + FormattableString.Invariant($"{overBefore:0} m³ over {datum:0.00} before, {overAfter:0} after at the clock's {at:0.0} ({made:+0;-0;0} m³, allowed {tol:0})");
            book.Booked.Add((made, line));
            // a line is logged when it exceeds its own tolerance, or while fewer than eight moves
            // are logged, keeping the log short.
            if (Math.Abs(made) > tol || book.Moves.Count < 8)
                book.Moves.Add(line);
        }

        /// <summary>
        /// the nearest live enclosure whose midpoint lies within RingReach of the dam on the ground
        /// plane; on equal distances the first in Live order wins.
        /// </summary>
        private static Cofferdams.Enclosure RingOf(Dams.Dam d)
        {
            return Cofferdams.Live
                .Where(e => e != null && Flat(new Vector2(e.MidX - d.X, e.MidZ - d.Z)) <= RingReach)
                .OrderBy(e => Flat(new Vector2(e.MidX - d.X, e.MidZ - d.Z)))
                .FirstOrDefault();
        }

        private static void Came(Ledger book, Seen s, double now)
        {
            if (!s.Holds)
                return;
            book.Changes++;
            // a dam found already standing is taken as long closed and logged without booking its
            // water.
            if (s.Found)
            {
                book.Moves.Add(FormattableString.Invariant($"dam {s.Id} found standing (taken as long closed): {s.V:0} m³, not booked"));
                return;
            }
            // the datum is the higher of the curve bottom and Floor, so only water above the river
            // then counts as made; e.g. H0 100.00 with Floor 101.50 measures over 101.50.
            var datum = Math.Max(s.Curve.H0, s.Floor);
            var made = Over(s.Curve, s.V, datum);
            var tol = 1f + 0.001f * s.V;
            book.Made += made;
            book.Tol += tol;
            var line = FormattableString.Invariant($"dam {s.Id} new: {s.V:0} m³ over {s.Curve.H0:0.00}, {made:0} of it over the river then ({datum:0.00}; allowed {tol:0})");
            book.Booked.Add((made, line));
            book.Moves.Add(line);
        }

        private static void Went(Ledger book, long key, Seen was, double now, string why = null)
        {
            if (!was.Holds)
                return;
            // the water is projected to now, or to the checkpoint when that is later.
            var water = WaterAt(was, Math.Max(now, was.T));
            var level = was.Curve.LevelOf(water);
            string gone;
            Dams.GoneAs.TryGetValue(new WaterKey(key), out gone);
            why = why ?? gone ?? "gone";
            book.Changes++;
            var river = Math.Max(was.Natural, was.Floor);
            // a pool within 5 cm of the river at its face counts as drained down the river and
            // isn't booked.
            if (level <= river + 0.05f)
            {
                book.Moves.Add(FormattableString.Invariant($"dam {was.Id} {why}: drained ({water:0} m³ at {level:0.00}, the river at its face {river:0.00}): left down the river"));
                return;
            }
            // a record let go as read back is logged and not booked.
            if (gone != null && gone.Contains("read back"))
            {
                book.Moves.Add(FormattableString.Invariant($"dam {was.Id} {why}: {water:0} m³ let go with it (by design), not booked"));
                return;
            }
            // the step allowance grows with the quarter steps since the snapshot; e.g. a snapshot
            // 0.5 behind gives 1 + 2, three times StepWater.
            var tol = 1f + 0.001f * water + StepWater(was, water) * (1f + (float)Math.Max(0d, (now - was.Clock) / 0.25));
            book.Made -= water;
            book.Tol += tol;
            var line = FormattableString.Invariant($"dam {was.Id} {why}: {water:0} m³ at {level:0.00} out of the books (allowed {tol:0})");
            book.Booked.Add((-water, line));
            book.Moves.Add(line);
        }

        /// <summary>
        /// closes the period named After and opens one named next; any pending records check is
        /// settled first.
        /// </summary>
        private static void Book(Run r, string next)
        {
            var book = r.Book;
            if (book == null)
                return;
            if (book.RecordsAfter != null)
                RecordsDue(r, true);
            // nothing is reported until the ledger is primed, and then only when something
            // changed, a poll failed or a level disagreed.
            if (book.Primed && (book.Changes > 0 || double.IsNaN(book.Made) || book.Bad.Count > 0))
            {
                // the values are copied into locals before the book is reset below, and the note's
                // lambda captures those locals, not the book.
                var after = book.After;
                var made = book.Made;
                var tol = book.Tol;
                var changes = book.Changes;
                var bad = book.Bad.ToList();
                var ok = !double.IsNaN(made) && Math.Abs(made) <= tol && bad.Count == 0;
                var moves = book.Moves.ToList();
                // up to eight booked lines of more than 1 m³, largest first, to name in a finding.
                var biggest = book.Booked
                    .Where(o => Math.Abs(o.Item1) > 1d)
                    .OrderByDescending(o => Math.Abs(o.Item1))
                    .Take(8)
                    .Select(o => o.Item2)
                    .ToList();
                Note(r, "ledger", j =>
                {
                    j.Pair("after", after).Pair("changes", changes).Pair("made", made, 1).Pair("tol", tol, 1).Pair("ok", ok).Key("moves").Arr();
                    foreach (var move in moves)
                        j.Str(move);
                    j.EndArr();
                }, double.NaN);
                if (!ok)
                {
                    var plural = changes == 1 ? "" : "s";
                    var worst = string.Join(" | ", biggest);
                    // level disagreements are reported in place of the totals when there are any.
                    Finding(r, null, "ledger", bad.Count > 0
                        ? "after " + after + ": " + string.Join("; ", bad)
                        : FormattableString.Invariant($"after {after}: {made:+0;-0;0} m³ made or lost over {changes} record change{plural} (allowed {tol:0}): {worst}"));
                }
            }
            book.After = next ?? "the run's end";
            book.Opened = r.Seconds;
            book.Made = book.Tol = 0d;
            book.Changes = 0;
            book.Moves.Clear();
            book.Bad.Clear();
            book.Booked.Clear();
            // a records check is armed after each named step except checkpoints; the run's end,
            // with next null, arms none.
            if (next != null && !next.StartsWith("checkpoint", StringComparison.Ordinal))
            {
                book.RecordsAfter = next;
                book.RecordsAt = book.RecordsTried = r.Seconds;
                book.RecordsRead = null;
            }
        }

        /// <summary>
        /// a failing check that isn't final keeps being retried until 30 s after it was armed;
        /// then, or when final, it is noted, and it only becomes a finding once RecordsLeast
        /// seconds have passed.
        /// </summary>
        private static void RecordsDue(Run r, bool final)
        {
            var book = r.Book;
            var after = book.RecordsAfter;
            var since = r.Seconds - book.RecordsAt;
            book.RecordsTried = r.Seconds;
            string read;
            var ok = RecordsAgree(r, out read);
            book.RecordsRead = read;
            if (!ok && !final && since < 30d)
                return;
            book.RecordsAfter = null;
            var judged = ok || since >= RecordsLeast;
            Note(r, "records", j =>
            {
                j.Pair("after", after).Pair("ok", ok).Pair("judged", judged).Pair("after_s", since, 2).Pair("state", read);
            }, double.NaN);
            if (!ok && judged)
                Finding(r, null, "records", FormattableString.Invariant($"after {after}: {read} ({since:0} s after it)"));
        }

        /// <summary>
        /// checks the audit, that no ring wall has more than one cofferdam within 8 of its centre,
        /// and that no straight wall has more than one walled dam record within 4 of its first
        /// plan's line.
        /// </summary>
        private static bool RecordsAgree(Run r, out string read)
        {
            try
            {
                var wrong = new List<string>();
                string audit;
                if (!Audit(r, "none", null, out audit))
                    wrong.Add(audit);
                var walled = Dams.Live.Where(d => d != null && d.Wall != null).ToArray();
                foreach (var w in r.Walls.Values)
                {
                    if (w.Ring)
                    {
                        var rings = Cofferdams.Live.Count(e => e != null && Flat(new Vector2(e.MidX - w.Centre.x, e.MidZ - w.Centre.y)) <= 8f);
                        if (rings > 1)
                            wrong.Add(string.Format("{0} cofferdams round {1}", rings, w.Label));
                    }
                    else if (w.Plans.Count != 0)
                    {
                        var (from, to) = Line(w.Plans[0]);
                        var across = walled.Where(d => Off(new Vector2(d.X, d.Z), from, to) <= 4f).ToList();
                        if (across.Count > 1)
                        {
                            var names = string.Join(", ", across.Select(d => string.Format("dam {0} {1}", d.Id, d.Whole ? "whole" : "breached")));
                            wrong.Add(FormattableString.Invariant($"{across.Count} dam records cut across {w.Label}'s wall ({names})"));
                        }
                    }
                }
                // the count of walled records near the run's place only goes into the message.
                var near = walled.Count(d => Flat(new Vector2(d.X - r.At.x, d.Z - r.At.z)) <= RingNear);
                var plural = near == 1 ? "" : "s";
                read = wrong.Count == 0
                    ? FormattableString.Invariant($"{near} dam record{plural} near, one at most on each wall, no key twice")
                    : string.Join("; ", wrong);
                return wrong.Count == 0;
            }
            catch (Exception e)
            {
                read = "couldn't be read (" + e.GetBaseException().Message + ")";
                return false;
            }
        }

        internal static string Scenario(string args)
        {
            // a null args string gives no words and so the usage text.
            var words = (args ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var first = words.Length == 0 ? "" : words[0];
            // `scenario resume <name>` goes on from the checkpoint of the newest run of that name
            var resuming = first.Equals("resume", StringComparison.OrdinalIgnoreCase);
            if (resuming)
            {
                words = words.Skip(1).ToArray();
                first = words.Length == 0 ? "" : words[0];
                if (first.Length == 0)
                    return "scenario resume <name>: go on from the checkpoint of the newest run of that name (after the server was restarted)";
            }
            // stop and list are answered before the running check, so they work during a run.
            if (first.Equals("stop", StringComparison.OrdinalIgnoreCase))
                return running != null ? "scenario stop: " + Stop() : "scenario stop: none running";
            if (first.Equals("list", StringComparison.OrdinalIgnoreCase))
                return "scenario: built in: " + string.Join(", ", Builtins.Keys.ToArray())
                    + "; files in " + ScriptFolder + ": "
                    + (Directory.Exists(ScriptFolder) ? string.Join(", ", Directory.GetFiles(ScriptFolder, "*.txt").Select(Path.GetFileNameWithoutExtension).ToArray()) : "none");
            if (first.Length == 0)
                return ScenarioUsage;
            // only one run or kit torture at a time.
            if (running != null)
                return "scenario: " + running.Script.Name + " is running (`scenario stop` ends it)";
            if (tortured)
                return "scenario: a kit torture is running (`kit stop` ends it)";
            string why;
            var script = Load(first, out why);
            if (script == null)
                return "scenario " + first + ": " + why;
            var ic = CultureInfo.InvariantCulture;
            // the script's own timing, radius, clock and water; the words after its name may override them
            var run = new Run { Script = script, Headless = true, Every = script.Every, Fixed = script.EveryForced,
                Radius = script.Radius, Clock = script.Clock, Water = script.Water };
            var x = script.X;
            var z = script.Z;
            // each option takes one word or a pair; anything else ends with the usage.
            for (var i = 1; i < words.Length; i++)
            {
                var word = words[i].ToLowerInvariant();
                var next = i + 1 < words.Length ? words[i + 1].ToLowerInvariant() : "";
                if (word == "keep") { run.Keep = true; continue; }
                if ((word == "clock") && (next == "run" || next == "still")) { run.Clock = next == "run"; i++; continue; }
                if ((word == "water") && (next == "game" || next == "server")) { run.Water = next == "game"; i++; continue; }
                float f;
                // every is clamped to 0.25 to 60 s and fixes the timing; radius is clamped to 4 to
                // 128.
                if ((word == "every" || word == "radius") && i + 1 < words.Length && float.TryParse(words[i + 1], NumberStyles.Float, ic, out f) && f > 0)
                {
                    if (word == "every") { run.Every = Mathf.Clamp(f, 0.25f, 60f); run.Fixed = true; }
                    else run.Radius = Mathf.Clamp(f, 4f, 128f);
                    i++;
                    continue;
                }
                float atX, atZ;
                // any two numbers in a row are the place, and NaN is refused.
                if (i + 1 < words.Length && float.TryParse(words[i], NumberStyles.Float, ic, out atX) && float.TryParse(words[i + 1], NumberStyles.Float, ic, out atZ) && !float.IsNaN(atX) && !float.IsNaN(atZ))
                {
                    x = atX;
                    z = atZ;
                    i++;
                    continue;
                }
                return "scenario " + first + ": '" + words[i] + "' isn't x z, every s, radius r, clock run|still, water game|server or keep. " + ScenarioUsage;
            }
            // a resume takes its place from the checkpoint
            if (resuming)
            {
                // the checkpoint's place replaces any x z typed after the name.
                var cp = ReadCheckpoint(script.Name, out why);
                if (cp == null)
                    return "scenario resume " + first + ": " + why;
                run.Resume = cp;
                x = cp.At.x;
                z = cp.At.z;
            }
            // scripts with a fuzz case of zero or more may start without a place.
            if ((float.IsNaN(x) || float.IsNaN(z)) && script.FuzzCase < 0)
                return "scenario " + first + ": no place (`place X Z` in the script, or x z after its name)";
            run.At = new Vector3(x, 0f, z);
            return Begin(run, true);
        }

        // `dalvavo scenedump series seconds [every s] [radius m]`: a dump every s round where you stand,
        // for that long, into one folder
        internal static string Series(string[] words, Vector3 at)
        {
            var ic = CultureInfo.InvariantCulture;
            float span;
            // the negated bounds also refuse NaN; the span must lie between 1 and 1800 seconds.
            if (words.Length < 1 || !float.TryParse(words[0], NumberStyles.Float, ic, out span) || !(span >= 1f) || !(span <= 1800f))
                return "dalvavo scenedump series <seconds, 1 to 1800> [every s, 1] [radius m, 48]: a dump every s round you into one folder, for the water CI's replay";
            float every;
            // every defaults to 1 s and radius to 48, each clamped as in Scenario.
            every = words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, ic, out every) && every > 0 ? Mathf.Clamp(every, 0.25f, 60f) : 1f;
            float radius;
            radius = words.Length > 2 && float.TryParse(words[2], NumberStyles.Float, ic, out radius) && radius > 0 ? Mathf.Clamp(radius, 4f, 128f) : 48f;
            if (running != null)
                return "scenedump series: " + running.Script.Name + " is running (`dalvavo kit stop` ends it)";
            // one wait step, every s and radius as given
            var script = new Script { Name = "series", Source = "dalvavo scenedump series", Every = every, Radius = radius,
                Steps = { new Step { Line = 1, Verb = "wait", Words = new[] { span.ToString(ic) }, Text = string.Format(ic, "wait {0:0.#}", span) } } };
            // unlike Scenario the series is not headless, has fixed timing and keeps its output.
            return Begin(new Run { Script = script, Headless = false, Every = every, Fixed = true, Radius = radius, At = at, Keep = true }, false);
        }

        /// <summary>
        /// a folder under the BepInEx config path, holding the *.txt scripts that list shows.
        /// </summary>
        private static string ScriptFolder
        {
            get { return Path.Combine(Paths.ConfigPath, "Dalvavo-scenarios"); }
        }
    }
}
