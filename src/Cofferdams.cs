/*
 * Keeps the server's and each client's list of cofferdam enclosures (`records`) and its unexpired
 * subset (`live`) in step, reports every change, and writes and reads those enclosures in a
 * tagged, versioned `ZPackage` layout. On the server, `ServerUpdate` runs on a look clock.
 * `Prepared` gathers the river plan and the sea tide, on background tasks when there is no local
 * player, and returns false with a `waiting` reason until both are ready. `Round` then runs the
 * look and the dam and pool updates, and a true result makes `ServerUpdate` broadcast. Received
 * packages pass through `Parse`/`ParseBody`, the optional fill and pace sections and `More`, then
 * `Take`. `Take`, like `Prune`, ends in `Changed`, which rebuilds `live`, bumps `version`,
 * refreshes tides and the water mask, and announces each enclosure that appeared, changed or
 * vanished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Configuration;
using Dalvavo.Api;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dalvavo
{
    internal static partial class Cofferdams
    {
        /// <summary>
        /// Removes every enclosure that is spent at `now`, reporting the removals through
        /// `Changed`.
        /// </summary>
        static void Prune(double now)
        {
            // When nothing has expired it returns here, so `version`, `live` and the announcement
            // queue stay untouched.
            if (records.All(delegate (Enclosure e) { return !Spent(e, now); })) return;
            // The snapshot is keyed by Id and taken before removal so `Changed` can name each
            // enclosure that disappeared; `ToDictionary` throws if two records share an Id.
            var before = records.ToDictionary(e => e.Id);
            records.RemoveAll(delegate (Enclosure e) { return Spent(e, now); });
            Changed(before);
        }

        /// <summary>
        /// Rebuilds derived state after `records` has been replaced or trimmed, then reports
        /// differences against `before`, the pre-change snapshot keyed by Id.
        /// </summary>
        static void Changed(Dictionary<int, Enclosure> before)
        {
            // Incremented on every call, even when `records` ends up identical to `before`.
            version++;
            // The outgoing live enclosures are marked dirty before `live` is replaced, so areas
            // they covered are redrawn even if they are no longer live.
            foreach (var e in live) Dirty(e);
            var now = HydrologyClock.Now;
            live = records.Where(e => !Spent(e, now)).ToArray();
            foreach (var e in live)
            {
                bool rest;
                // `Deficit` gives how far the inside water stands below the outside level (`Args`
                // uses `outside - level`); its rest flag is not needed here. `Drawn` is reset to
                // -1 before the enclosure is marked dirty.
                e.Now = Deficit(e, now, out rest);
                e.Drawn = -1f;
                Dirty(e);
            }

            // True whenever at least one enclosure is live.
            Moving = live.Length > 0;


            // Tide levels are refreshed before the water mask is synced with the new `live` array.
            TideLevels.Refresh();

            WaterMask.Sync(live);
            // An enclosure is announced when it is new, or when `Sealed`, `SealedAt` or `BrokenAt`
            // differ from the snapshot; a change in any other field alone is not announced.
            // Example: absent before, `Sealed` and `Found` true gives "found closed, taken as long
            // drained".
            foreach (var e in records)
            {
                Enclosure was;
                before.TryGetValue(e.Id, out was);
                if (was == null || was.Sealed != e.Sealed || was.SealedAt != e.SealedAt ||
                    was.BrokenAt != e.BrokenAt)
                    Tell(e, false,
                        was == null
                            ? (e.Sealed
                                ? (e.Found
                                    ? "found closed, taken as long drained"
                                    : "closed: its water drains")
                                : "breached: it refills")
                            : (e.Sealed
                                ? (was.Sealed
                                    ? "reshaped: its water goes on draining"
                                    : "closed again: its water drains again")
                                : "breached: it refills through the gap"));
            }

            // Enclosures present in the snapshot but no longer in `records` are announced as gone:
            // "full again" if they are spent at `now`, otherwise "gone (the server dropped it)".
            foreach (var was in before.Values.ToArray())
                if (records.All(delegate (Enclosure e) { return e.Id != was.Id; }))
                    Tell(was, true,
                        Spent(was, now)
                            ? "full again: the water inside is the water outside"
                            : "gone (the server dropped it)");
        }

        /// <summary>
        /// Queues an `Args` snapshot in `Changes` and keeps only the newest `MaxEnclosures` entries
        /// by dropping the oldest. It always writes the status line, but echoes it to the console
        /// only for a local player within `Told` of the enclosure's middle in the XZ plane.
        /// Example: player at (110, 50) and middle at (100, 50) gives 10.
        /// </summary>
        static void Tell(Enclosure e, bool gone, string what)
        {
            Changes.Enqueue(Args(e, gone));
            while (Changes.Count > MaxEnclosures) Changes.Dequeue();
            // Invariant culture keeps the decimal format of the status text the same on every
            // machine.
            var said = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "cofferdam {0} at ({1:0}, {2:0}), {3:0} m²: {4}",
                e.Id, e.MidX, e.MidZ, e.Area, what);
            Status.Write("cofferdams: " + said);

            var me = Player.m_localPlayer;
            if (me != null)
            {
                var along = new Vector2(me.transform.position.x - e.MidX, me.transform.position.z - e.MidZ);
                if (along.magnitude < Told)
                    Console.instance?.AddString("Dalvavo: " + said);
            }
        }

        /// <summary>
        /// Outside water height at `at`: the enclosure's `Usual` level where there is no sea sheet,
        /// otherwise the tide surface plus `Down` at that point.
        /// </summary>
        private static float Outside(Enclosure e, Vector3 at)
        {
            return TideLevels.SeaSheet(at) == null ? e.Usual : TideLevels.SurfaceAt(at) + Down(at.x, at.z);
        }

        /// <summary>
        /// Builds the public snapshot of one enclosure at the current clock. `gone` is forced true
        /// when `Deficit` reports rest, and a gone enclosure reports `Level` equal to the outside
        /// level and -1 for both countdowns. `MinutesToDry` is the height left above half a metre
        /// under the bed divided by `Rate` (floored at 0.0001), then converted to minutes. Example:
        /// outside 30, bed 25, deficit 2, rate 0.01 gives (30 - 24.5 - 2) / 0.01 = 350, and 350 /
        /// 60 ≈ 5.8.
        /// </summary>
        internal static CofferdamArgs Args(Enclosure e, bool gone)
        {
            var now = HydrologyClock.Now;
            bool rest;
            var level = Deficit(e, now, out rest);
            gone |= rest;
            var mid = new Vector3(e.MidX, e.Bed, e.MidZ);
            var outside = Outside(e, mid);
            var refillIn = 0f;
            // `refillIn` stays 0 for sealed enclosures; `MinutesToFull` is then -1 anyway.
            if (!e.Sealed)
                Refill(e, now, out refillIn);
            return new CofferdamArgs
            {
                Id = e.Id,
                Sealed = e.Sealed && !gone,
                Gone = gone,
                Middle = mid,
                Area = e.Area,
                Bed = e.Bed,
                Crest = e.Crest,
                Outside = outside,
                Level = gone ? outside : outside - level,
                MinutesSince = (float)((now - (e.Sealed ? e.SealedAt : e.BrokenAt)) / 60.0),
                MinutesToDry = e.Sealed && !gone
                    ? Math.Max(0f, (outside - (e.Bed - 0.5f) - level) / Math.Max(e.Rate, 0.0001f)) / 60f
                    : -1f,
                MinutesToFull = !e.Sealed && !gone ? Math.Max(0f, refillIn) / 60f : -1f,
                BreachWidth = e.Sealed ? 0f : e.Gap,
            };
        }

        /// <summary>
        /// Returns false with a default state when `Any` is false or no enclosure covers (x, z);
        /// otherwise returns the `Args` snapshot, with `gone` left to `Deficit`.
        /// </summary>
        internal static bool At(Vector3 at, out CofferdamArgs state)
        {
            var e = Any ? At(at.x, at.z) : null;
            state = e == null ? default(CofferdamArgs) : Args(e, false);
            return e != null;
        }

        /// <summary>
        /// Writes the enclosures that are not spent at the current clock.
        /// </summary>
        internal static void WriteBody(ZPackage body)
        {
            WriteBody(body, Sent());
        }

        /// <summary>
        /// Format 2 layout: each record plus `Fill` and `Pond`, then an optional "fill" section
        /// (version 1) only if some enclosure has `FillAt &gt;= 0`, then an optional "pace" section
        /// (version 1) only for those also having `FillSpeed &gt; 0`. Pace is therefore never
        /// written without fill, which matches `ParseBody` reading pace only after fill succeeds.
        /// No leading "cofferdams" tag is written here.
        /// </summary>
        internal static void WriteBody(ZPackage body, List<Enclosure> sent)
        {
            body.Write(2);
            body.Write(sent.Count);
            foreach (var e in sent)
            {
                WriteRecord(body, e);
                body.Write(e.Fill);
                body.Write(e.Pond);
            }
            var filling = sent.Where(delegate (Enclosure e) { return e.FillAt >= 0; }).ToList();
            if (filling.Count == 0) return;
            body.Write("fill");
            body.Write(1);
            body.Write(filling.Count);
            foreach (var e in filling)
            {
                body.Write(e.Id);
                body.Write(e.FillAt);
                body.Write(e.FillFrom);
            }
            var paced = filling.Where(delegate (Enclosure e) { return e.FillSpeed > 0f; }).ToList();
            if (paced.Count == 0) return;
            body.Write("pace");
            body.Write(1);
            body.Write(paced.Count);
            foreach (var e in paced)
            {
                body.Write(e.Id);
                body.Write(e.FillSpeed);
                body.Write(e.FillSource);
            }
        }

        /// <summary>
        /// Returns a new list of the records not spent at `at`, or at the current clock when `at`
        /// is null.
        /// </summary>
        internal static List<Enclosure> Sent(double? at = null)
        {
            var now = at ?? HydrologyClock.Now;
            return records.Where(delegate (Enclosure e) { return !Spent(e, now); }).ToList();
        }

        /// <summary>
        /// Format 1 layout with the "cofferdams" tag; `Fill` and `Pond` are not included and travel
        /// in the separate "cofferdams+" block written by `WriteMore` and read by `More`.
        /// </summary>
        internal static void Write(ZPackage pkg, List<Enclosure> sent)
        {
            pkg.Write("cofferdams");
            pkg.Write(1);
            pkg.Write(sent.Count);
            foreach (var e in sent) WriteRecord(pkg, e);
        }

        /// <summary>
        /// The field order here must match the read order in `ParseBody` exactly; the inside mask
        /// goes out bit-packed and compressed through `Pack`.
        /// </summary>
        static void WriteRecord(ZPackage pkg, Enclosure e)
        {
            pkg.Write(e.Id);
            pkg.Write(e.X0);
            pkg.Write(e.Z0);
            pkg.Write(e.W);
            pkg.Write(e.H);
            pkg.Write(Pack(e.Inside));
            pkg.Write(e.Usual);
            pkg.Write(e.High);
            pkg.Write(e.Bed);
            pkg.Write(e.Crest);
            pkg.Write(e.Area);
            pkg.Write(e.SealedAt);
            pkg.Write(e.Start);
            pkg.Write(e.Rate);
            pkg.Write(e.Found);
            pkg.Write(e.BrokenAt);
            pkg.Write(e.From);
            pkg.Write(e.Gap);
            pkg.Write(e.Sill);
            pkg.Write(e.GapX);
            pkg.Write(e.GapZ);
            pkg.Write(e.InX);
            pkg.Write(e.InZ);
        }

        /// <summary>
        /// Companion block to `Write`, carrying `Fill` and `Pond` per Id.
        /// </summary>
        internal static void WriteMore(ZPackage pkg, List<Enclosure> sent)
        {
            pkg.Write("cofferdams+");
            pkg.Write(1);
            pkg.Write(sent.Count);
            foreach (var e in sent)
            {
                pkg.Write(e.Id);
                pkg.Write(e.Fill);
                pkg.Write(e.Pond);
            }
        }

        /// <summary>
        /// Returns null when the package is exhausted, the tag is not "cofferdams", or reading the
        /// tag throws; otherwise the tag is consumed and the body is parsed.
        /// </summary>
        internal static List<Enclosure> Parse(ZPackage pkg)
        {
            try
            {
                if (pkg.GetPos() >= pkg.Size() || pkg.ReadString() != "cofferdams") return null;
            }
            catch (Exception)
            {
                return null;
            }
            return ParseBody(pkg);
        }

        /// <summary>
        /// Returns null for an unknown format or when any read throws, discarding everything read
        /// so far. A record is still read in full when it is rejected, which keeps the position
        /// aligned. Rejected records are those with W or H outside 3..258, a mask that fails to
        /// unpack, or an Id already accepted, so the first record with a given Id wins.
        /// </summary>
        internal static List<Enclosure> ParseBody(ZPackage pkg)
        {
            var got = new List<Enclosure>();
            try
            {
                var format = pkg.ReadInt();
                if (format < 1 || format > 2) return null;
                var count = pkg.ReadInt();
                // At most `MaxEnclosures` records are read, whatever `count` says.
                for (int i = 0; i < count && i < MaxEnclosures; i++)
                {
                    var e = new Enclosure
                    {
                        Id = pkg.ReadInt(),
                        X0 = pkg.ReadSingle(),
                        Z0 = pkg.ReadSingle(),
                        W = pkg.ReadInt(),
                        H = pkg.ReadInt(),
                    };
                    var inside = pkg.ReadByteArray();
                    e.Usual = pkg.ReadSingle();
                    e.High = pkg.ReadSingle();
                    e.Bed = pkg.ReadSingle();
                    e.Crest = pkg.ReadSingle();
                    e.Area = pkg.ReadSingle();
                    e.SealedAt = pkg.ReadDouble();
                    e.Start = pkg.ReadSingle();
                    e.Rate = pkg.ReadSingle();
                    e.Found = pkg.ReadBool();
                    e.BrokenAt = pkg.ReadDouble();
                    e.From = pkg.ReadSingle();
                    e.Gap = pkg.ReadSingle();
                    e.Sill = pkg.ReadSingle();
                    e.GapX = pkg.ReadSingle();
                    e.GapZ = pkg.ReadSingle();
                    e.InX = pkg.ReadSingle();
                    e.InZ = pkg.ReadSingle();
                    // `Fill` and `Pond` exist only in format 2; in format 1 they arrive later
                    // through `More`.
                    if (format >= 2)
                    {
                        e.Fill = pkg.ReadSingle();
                        e.Pond = pkg.ReadSingle();
                    }
                    // Example: W = 10 and H = 12 need 120 mask bits, so at least 15 decompressed
                    // bytes.
                    if (e.W >= 3 && e.H >= 3 && e.W <= 258 && e.H <= 258 &&
                        Unpack(inside, e.W * e.H, out e.Inside) &&
                        !got.Exists(delegate (Enclosure o) { return o.Id == e.Id; }))
                    {
                        // Derived values are computed only for accepted records.
                        Derive(e);
                        got.Add(e);
                    }
                }
                // The pace section is tried only when a fill section was present and read without
                // error.
                if (format >= 2 && Refills(pkg, got)) Paces(pkg, got);
            }
            catch (Exception)
            {
                return null;
            }
            return got;
        }

        /// <summary>
        /// Reads the optional "fill" section. If it is absent or has another tag or version, the
        /// position is restored and false is returned. Entries apply only to an unsealed enclosure
        /// in `got` with a non-negative, non-infinite time and a finite start level; other entries,
        /// including unknown Ids, are consumed and ignored.
        /// </summary>
        static bool Refills(ZPackage pkg, List<Enclosure> got)
        {
            var start = pkg.GetPos();
            try
            {
                if (start >= pkg.Size() || pkg.ReadString() != "fill" || pkg.ReadInt() != 1)
                {
                    pkg.SetPos(start);
                    return false;
                }
                var count = pkg.ReadInt();
                for (int i = 0; i < count && i < MaxEnclosures; i++)
                {
                    var id = pkg.ReadInt();
                    var at = pkg.ReadDouble();
                    var from = pkg.ReadSingle();
                    var e = got.Find(delegate (Enclosure o) { return o.Id == id; });
                    if (e != null && !e.Sealed && at >= 0 && !double.IsInfinity(at) &&
                        !float.IsNaN(from) && !float.IsInfinity(from))
                    {
                        e.FillAt = at;
                        e.FillFrom = from;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // On a read error the position goes back to the section start, clamped to the
                // package size, so later readers are not misaligned.
                pkg.SetPos(Math.Min(start, pkg.Size()));
                return false;
            }
        }

        /// <summary>
        /// Reads the optional "pace" section with the same rewind rules as `Refills`. A speed is
        /// taken only if it is at least 1 and finite, and only for an enclosure whose `FillAt` was
        /// already set by `Refills`.
        /// </summary>
        static void Paces(ZPackage pkg, List<Enclosure> got)
        {
            var start = pkg.GetPos();
            try
            {
                if (start >= pkg.Size() || pkg.ReadString() != "pace" || pkg.ReadInt() != 1)
                {
                    pkg.SetPos(start);
                    return;
                }
                var count = pkg.ReadInt();
                for (int i = 0; i < count && i < MaxEnclosures; i++)
                {
                    var id = pkg.ReadInt();
                    var speed = pkg.ReadSingle();
                    var source = pkg.ReadLong();
                    var e = got.Find(delegate (Enclosure o) { return o.Id == id; });
                    if (e != null && e.FillAt >= 0 && speed >= 1f && !float.IsInfinity(speed))
                    {
                        e.FillSpeed = speed;
                        e.FillSource = source;
                    }
                }
            }
            catch (Exception)
            {
                pkg.SetPos(Math.Min(start, pkg.Size()));
            }
        }

        /// <summary>
        /// Merges `Fill` and `Pond` from a "cofferdams+" block into matching enclosures. A read
        /// error is swallowed, and entries applied before it stay applied.
        /// </summary>
        internal static void More(ZPackage pkg, List<Enclosure> got)
        {
            try
            {
                if (pkg.GetPos() >= pkg.Size() || pkg.ReadString() != "cofferdams+" || pkg.ReadInt() != 1) return;
                var count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    var id = pkg.ReadInt();
                    var fill = pkg.ReadSingle();
                    var pond = pkg.ReadSingle();
                    var e = got.Find(delegate (Enclosure o) { return o.Id == id; });
                    if (e != null)
                    {
                        e.Fill = fill;
                        e.Pond = pond;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Marks that the server shares enclosures. The check is positional, so the same enclosures
        /// in a different order count as a change and trigger a full replace and `Changed`.
        /// </summary>
        internal static void Take(List<Enclosure> got)
        {
            ServerShares = true;
            if (got.Count == records.Count && got.Select((e, k) => Same(e, records[k])).All(same => same)) return;
            var before = records.ToDictionary(e => e.Id);
            records.Clear();
            records.AddRange(got);
            Changed(before);
        }

        /// <summary>
        /// Field-by-field equality with `==` on every synced value, including the fill and pace
        /// fields and the cell mask.
        /// </summary>
        static bool Same(Enclosure a, Enclosure b)
        {
            return a.Id == b.Id && a.X0 == b.X0 && a.Z0 == b.Z0 && a.W == b.W && a.H == b.H &&
                   a.Usual == b.Usual && a.High == b.High && a.Bed == b.Bed && a.Crest == b.Crest &&
                   a.Area == b.Area && a.SealedAt == b.SealedAt && a.Start == b.Start && a.Rate == b.Rate &&
                   a.Found == b.Found && a.BrokenAt == b.BrokenAt && a.From == b.From && a.Gap == b.Gap &&
                   a.Sill == b.Sill && a.GapX == b.GapX && a.GapZ == b.GapZ && a.InX == b.InX && a.InZ == b.InZ &&
                   a.Fill == b.Fill && a.Pond == b.Pond && a.FillAt == b.FillAt && a.FillFrom == b.FillFrom &&
                   a.FillSpeed == b.FillSpeed && a.FillSource == b.FillSource &&
                   a.Inside.SequenceEqual(b.Inside);
        }

        /// <summary>
        /// Cell i goes to byte i / 8 at bit i % 8, lowest bit first, and the bytes are then
        /// compressed. Example: 10 cells give 2 bytes, and cell 9 is bit 1 of byte 1.
        /// </summary>
        internal static byte[] Pack(bool[] cells)
        {
            var bits = new byte[(cells.Length + 7) / 8];
            for (int i = 0; i < cells.Length; i++)
                if (cells[i]) bits[i >> 3] |= (byte)(1 << (i & 7));
            return Utils.Compress(bits);
        }

        /// <summary>
        /// Inverse of `Pack`. It fails for a null input or too few decompressed bits for `count`
        /// cells, and extra bytes are ignored.
        /// </summary>
        internal static bool Unpack(byte[] packed, int count, out bool[] cells)
        {
            cells = null;
            if (packed == null) return false;
            var bits = Utils.Decompress(packed);
            if (bits.Length * 8 < count) return false;
            cells = new bool[count];
            for (int i = 0; i < count; i++)
                cells[i] = (bits[i >> 3] & (1 << (i & 7))) != 0;
            return true;
        }

        /// <summary>
        /// Both calls only forward to the look clock, which `ServerUpdate` later asks through
        /// `Due`.
        /// </summary>
        internal static void LookSoon(float now) { clockOfLooks.Soon(now); }
        internal static void PieceEvent(float now) { clockOfLooks.Event(now); }

        /// <summary>
        /// True only when the last look's zone set exists and contains the zone of (x, z).
        /// </summary>
        internal static bool InLook(float x, float z)
        {
            return zonesLooked != null && zonesLooked.Contains(CurrentField.Key(ZoneOf(x), ZoneOf(z)));
        }
        internal static bool Settled { get; private set; }

        /// <summary>
        /// Server tick. When the look clock is not yet due, only the warm-up runs. Nothing happens
        /// unless this is the server and every engine singleton exists. Enclosures are judged only
        /// when `Enabled` is on and `crest` is false. Otherwise existing records are cleared and
        /// broadcast, and the dam and pool updates may still run. Positions of the local player and
        /// ready peers decide between a bare dam and pool update and a full `Round`.
        /// </summary>
        internal static void ServerUpdate(float now)
        {
            bool due;
            if (!clockOfLooks.Due(now, out due)) { WarmUp(now); return; }
            Settled = due;
            var server = ZNet.instance;
            if (server == null || !server.IsServer() || ZoneSystem.instance == null ||
                ZDOMan.instance == null || ZNetScene.instance == null || WorldGenerator.instance == null) return;

            var walls = Enabled.Value && !crest;
            if (walls || DamsServer.Wanted) DamsServer.Load();
            if (!walls)
            {
                // `waiting` holds the reason shown while enclosures are not being judged.
                waiting = Enabled.Value ? "NorgerWater draws this game's sea" : "[Cofferdams] Enabled is off";
                if (records.Count > 0)
                {
                    var before = records.ToDictionary(e => e.Id);
                    records.Clear();
                    Changed(before);
                    ConfigSync.Broadcast();
                }

                if (!DamsServer.Wanted && !KeptPoolsServer.Wanted) lookedAt.Clear();

                if (!DamsServer.Wanted && !KeptPoolsServer.Wanted && !LogDrive.Wanted)
                {
                    // The non-short-circuit `|` makes both updates run even when the first reports
                    // a change.
                    if (DamsServer.Update(HydrologyClock.Now) | KeptPoolsServer.Update(HydrologyClock.Now))
                        ConfigSync.Broadcast();
                    return;
                }
            }
            var around = new List<Vector3>();
            if (Player.m_localPlayer != null) around.Add(Player.m_localPlayer.transform.position);
            foreach (var peer in server.GetPeers())
                if (peer.IsReady()) around.Add(peer.GetRefPos());
            TestKit.Around(around);

            var clock = HydrologyClock.Now;
            // The same pruning as `Prune`, done inline at this tick's clock.
            if (records.Any(delegate(Enclosure e) { return Spent(e, clock); }))
            {
                var before = records.ToDictionary(e => e.Id);
                records.RemoveAll(delegate(Enclosure e) { return Spent(e, clock); });
                Changed(before);
            }

            if (around.Count == 0)
            {
                var walk = DamsServer.Update(clock);
                // With no one around, kept pools still need the prepared surfaces, so `Prepared`
                // is called before their update.
                if (KeptPoolsServer.Wanted && KeptPools.Records.Count > 0) Prepared(clock);
                var keep = KeptPoolsServer.Update(clock);
                if (walk | keep) ConfigSync.Broadcast();
                return;
            }

            if (Round(around, clock, now, walls))
            {
                // The broadcast time is recorded in `Perf` separately from the look's own cost.
                var push = Stopwatch.GetTimestamp();
                ConfigSync.Broadcast();
                Perf.Broadcast.Add(Stopwatch.GetTimestamp() - push, -1L, 1);
            }
        }

        /// <summary>
        /// Reads ahead for the next look, using the same server checks and the same
        /// players-and-peers positions, collected into the reused `warmAround` list. A failure
        /// resets `warmAt` to -1 and is reported at most once per 60 seconds of `now`; `failSaid`
        /// is shared with `Round`, so those reports are throttled together.
        /// </summary>
        private static void WarmUp(float now)
        {
            var server = ZNet.instance;
            if (server == null || !server.IsServer() || ZoneSystem.instance == null ||
                ZDOMan.instance == null || ZNetScene.instance == null ||
                WorldGenerator.instance == null) return;
            if ((!Enabled.Value || crest) && !DamsServer.Wanted && !KeptPoolsServer.Wanted && !LogDrive.Wanted) return;
            try
            {
                warmAround.Clear();
                if (Player.m_localPlayer != null)
                    warmAround.Add(Player.m_localPlayer.transform.position);
                foreach (var peer in server.GetPeers())
                    if (peer.IsReady()) warmAround.Add(peer.GetRefPos());
                TestKit.Around(warmAround);
                Warm(now, warmAround);
            }
            catch (Exception e)
            {
                warmAt = -1;
                if (now - failSaid > 60f)
                {
                    failSaid = now;
                    Status.Write("cofferdams: reading ahead of the server's looks failed (" + e.GetBaseException().Message + "); the looks read it themselves (said at most once a minute)");
                }
            }
        }

        /// <summary>
        /// Runs one look and returns whether anything needs broadcasting. Each stage has its own
        /// try/catch, so a failed look still lets dams and pools update. When `Prepared` is false,
        /// only dams and pools are updated. The `Lap` numbers mark stage boundaries for the cost
        /// record.
        /// </summary>
        private static bool Round(List<Vector3> around, double clock, float now, bool rings)
        {
            var raised = false;
            cost = new Cost { Players = around.Count, Bytes = Perf.BytesNow() };
            lapAt = Stopwatch.GetTimestamp();
            lapGround = 0;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                if (!Prepared(clock)) { return DamsServer.Update(clock) | KeptPoolsServer.Update(clock); }
                Lap(0);
                cost.Looked = true;
                lastLook = now;
                looked.Clear();
                raised = Look(around, clock, rings);
                if (KeptPoolsServer.Wanted && zonesLooked != null)
                    KeptPoolsServer.Look(zonesLooked, clock);
                // Ids not heard within the last 10 looks are forgotten in all three maps; `ToList`
                // copies the keys before removal. Example: with `looks` = 25, an Id last heard at
                // 14 (gap 11) is dropped and one heard at 15 is kept.
                foreach (var id in heardAt.Where(delegate (KeyValuePair<long, int> k) { return looks - k.Value > 10; }).Select(delegate (KeyValuePair<long, int> k) { return k.Key; }).ToList())
                {
                    heardAt.Remove(id);
                    saidNear.Remove(id);
                    toldNear.Remove(id);
                }
                Lap(8);
            }
            catch (Exception e)
            {
                if (now - failSaid > 60f)
                {
                    failSaid = now;
                    Status.Write("cofferdams: the server's look failed (" + e.GetBaseException().Message + "); nothing changed (said at most once a minute)");
                }
            }
            try { raised = raised | DamsServer.Update(clock); }
            catch (Exception e)
            {
                if (now - failSaid > 60f)
                {
                    failSaid = now;
                    Status.Write("dams: the server's update failed (" + e.GetBaseException().Message + "); nothing changed (said at most once a minute)");
                }
            }

            Lap(9);
            try { raised = raised | KeptPoolsServer.Update(clock); }
            catch (Exception e)
            {
                if (now - failSaid > 60f)
                {
                    failSaid = now;
                    Status.Write("pools: the server's update failed (" + e.GetBaseException().Message + "); nothing changed (said at most once a minute)");
                }
            }
            Lap(10);
            lookMs = (float)stopwatch.Elapsed.TotalMilliseconds;
            // A slow look (over 20 ms) is reported at most once a minute, and never while `bench`
            // is set.
            if (lookMs > 20f && now - slowSaid > 60f && bench == null)
            {
                slowSaid = now;
                Status.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture, "cofferdams: the server's look took {0:0} ms ({1} patches round {2} players)", lookMs, looked.Count, around.Count));
            }
            Costed(stopwatch.ElapsedTicks);
            return raised;
        }

        /// <summary>
        /// Makes the river plan, the sea tide and the level surfaces ready for `clock`, or returns
        /// false with a `waiting` reason. A new `WorldGenerator` instance clears every cache. A
        /// host with a local player takes the plan and sea from `CurrentField`, while a dedicated
        /// server computes them once on background tasks and waits for later calls to find the
        /// results. On success it records `readyInstant`, which `DrawnRise` checks.
        /// </summary>
        private static bool Prepared(double clock)
        {
            var wg = WorldGenerator.instance;
            if (preparedFor != wg)
            {
                preparedFor = wg;
                serverPlan = null;
                planFailed = false;
                serverSea = null;
                seaDone = false;
                lastSpell = null;
                previous = null;
                datum = null;
                spell = null;
                readyInstant = double.NaN;
            }

            var local = Player.m_localPlayer != null;
            if (local && !CurrentField.For(wg)) { waiting = "this game's own water (still being built)"; return false; }
            if (!RiverLevels.Wanted)
            {
                planNow = null;
            }
            else if (local)
            {
                planNow = CurrentField.LevelPlan;
                if (planNow == null) { waiting = "the rivers' levels (this game's own, still being worked out)"; return false; }
            }
            else
            {
                var plan = serverPlan;
                if (plan == null || !RiverLevels.MadeFor(plan))
                {
                    if (planFailed) { waiting = "the rivers' levels, which couldn't be worked out here (see the status file): no enclosure can be judged"; return false; }
                    if (!planBusy)
                    {
                        planBusy = true;
                        var rivers = RiverSources.Current();
                        var ocean = ZoneSystem.instance.m_waterLevel;
                        // Rivers and ocean level are read on the calling thread before the task
                        // starts; the finished plan is picked up by a later call. A failure sets
                        // `planFailed`, which sticks until the world changes.
                        Task.Run(()=>
                        {
                            try { serverPlan = RiverLevels.PlanOf(rivers, ocean); planBusy = false; }
                            catch (TypeLoadException) { planBusy = false; planFailed = true; Growths.Missing("DalvavoLevels.dll", "the rivers' levels — every enclosure can be judged"); }
                            catch (Exception e) { planBusy = false; planFailed = true; RiverLevels.Unloadable(e); }
                        });
                    }
                    waiting = "the rivers' levels (the server works them out once, as for its driftwood)"; return false;
                }
                planNow = plan;
            }

            // Tides count as active when either the range or the surge setting is above zero;
            // otherwise no sea surface is used.
            tides = TideLevels.Range.Value > 0 || TideLevels.Surge.Value > 0;
            if (!tides) seaNow = null;
            else if (Player.m_localPlayer != null)
            {
                if (CurrentField.SeaPending) { waiting = "the sea's tide (this game's own, still being solved)"; return false; }
                seaNow = CurrentField.SeaNow;
            }
            else
            {
                if (!seaDone)
                {
                    if (!seaBusy)
                    {
                        seaBusy = true;
                        var ocean = ZoneSystem.instance.m_waterLevel;
                        var edge = WorldExtent.Of(wg).Edge;
                        var seed = wg.GetSeed();
                        Task.Run(()=>
                        {
                            // `seaDone` is set only on success; after an exception it stays false,
                            // so a later call starts another task.
                            try { serverSea = GameSea.Exact(edge, seed, ocean, ChartPatch.ExactHalf); seaDone = true; seaBusy = false; }
                            catch (TypeLoadException) { seaBusy = false; Growths.Missing("DalvavoLevels.dll", "the sea's tide — every enclosure can be judged (the Public span's edge itself is NorgerStronger's, the next load)"); }
                            catch (Exception e) { seaBusy = false; RiverLevels.Unloadable(e); }
                        });
                    }
                    waiting = "the sea's tide (the server solves it once, as each game does)"; return false;
                }
                seaNow = serverSea;
            }

            var state = RiverLevels.StateAt(clock);
            // The current surface is rebuilt when the river state or the plan object changes. If
            // only the state changed, the old surface becomes `previous` and `lastSpell`, so
            // `DrawnRise` can fade between them.
            if (spell == null || !state.Equals(spell.State) || !object.ReferenceEquals(planNow, spell.Plan))
            {
                var leaving = spell;
                spell = new Surfaces { Plan = planNow, State = state };
                if (leaving != null && object.ReferenceEquals(planNow, leaving.Plan))
                {
                    previous = leaving; lastSpell = leaving;
                }
                else
                {
                    lastSpell = null;
                }
            }
            // `datum` is the surface at the ordinary river state for the current plan.
            if (datum == null || !object.ReferenceEquals(planNow, datum.Plan))
                datum = new Surfaces { Plan = planNow, State = RiverLevels.Ordinary };
            if (KeptPoolsServer.Wanted)
            {
                // Kept pools need the state at the instant just before the current level instant.
                // When it matches the current state, `previous` simply points at `spell`.
                var asked = RiverLevels.StateAt(HydrologyClock.LevelInstant(clock) - 1);
                if (asked.Equals(state)) { previous = spell; }
                else if (previous == null || !asked.Equals(previous.State) || !object.ReferenceEquals(planNow, previous.Plan))
                    previous = new Surfaces { Plan = planNow, State = asked };
            }
            else
            {
                previous = null;
            }
            readyInstant = HydrologyClock.LevelInstant(clock);
            waiting = null;
            return true;
        }

        /// <summary>
        /// Returns NaN unless `Prepared` ran for this same level instant. Otherwise it fades from
        /// `previous` to the current surface over `FadeMinutes` after the instant, and returns NaN
        /// if either side is NaN. Example: a fade of 10 minutes and a clock 300 seconds past the
        /// instant give a blend of 0.5, halfway between the two.
        /// </summary>
        internal static float DrawnRise(float x,float z, double clock)
        {
            var instant = HydrologyClock.LevelInstant(clock);
            if (spell == null || instant != readyInstant) return float.NaN;
            var now = From(spell, x, z);
            var blend = Mathf.Clamp01((float)((clock - instant) / (RiverLevels.FadeMinutes * 60.0)));
            if (previous == null || object.ReferenceEquals(previous, spell)||blend >= 1 || float.IsNaN(now)) return now;
            var left = From(previous, x, z);
            return float.IsNaN(left) ? float.NaN : float.IsNaN(now) ? float.NaN : Mathf.Lerp(left, now, blend);
        }

        /// <summary>
        /// The current surface alone, without any fade from `previous`.
        /// </summary>
        static float Rise(float x, float z) { return From(spell, x, z); }
    }
}
