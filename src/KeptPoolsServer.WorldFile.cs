/*
 * Keeps the server's pools in a per-world text file and checks that handling with built-in round
 * trips. Load reads the file once per world generator into KeptPools.Records, with ids renumbered,
 * and keeps unknown lines in others. Save calls Load first, then writes the records and those
 * lines back through WriteFile's .new-then-replace step. A file Read refuses is renamed aside, and
 * if that rename fails, blocked stops Save for the session. Cheap and Unwatched move a pool
 * between held and joined from the water drawn at its mouth. FileTrip, SeenTrip and DamTrip build
 * small grids or files and return whether the expected outcomes held, with a sentence saying why.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;

namespace Dalvavo
{
    internal static partial class KeptPoolsServer
    {
        /// <summary>
        /// Bundles one dam layout and its two analyses so its methods can serve as piece filters
        /// for DamTrip; as a struct, a delegate made from one of its methods copies it at that
        /// moment, so set the fields the method reads before making the delegate.
        /// </summary>
        private struct DamCase
        {
            public Patch g;

            public sbyte[] dam;

            public int[] own;

            /// <summary>
            /// Cell flags and levels from the analysis made without the dam array.
            /// </summary>
            public bool[] natural0;

            public float[] reach0;

            /// <summary>
            /// Cell flags and levels from the analysis made with the dam array.
            /// </summary>
            public bool[] natural;

            public float[] reach;

            /// <summary>
            /// A piece counts when it has at least 16 cells and one of them lies in column 15 or
            /// lower; c % 40 is the column on DamCase's 40-wide grid.
            /// </summary>
            public bool Wide(List<int> p)
            {
                if (p.Count >= 16)
                {
                    return p.Min((int c) => (float)(c % 40)) <= 15f;
                }
                return false;
            }

            /// <summary>
            /// Raises again from the piece's own cells on the no-dam analysis and holds when no
            /// raised piece holds cell 15, which is x 15 on row 0.
            /// </summary>
            public bool StoppedWayRound(List<int> p)
            {
                return !Raised(g, null, reach0, natural0, p.ToArray()).Any((q) => q.Contains(15));
            }

            /// <summary>
            /// Holds for a piece that takes in cell 420 (x 20, z 10, east of the wall columns) and
            /// also reaches column 15 or lower.
            /// </summary>
            public bool ReachesBelow(List<int> p)
            {
                if (p.Contains(420))
                {
                    return p.Min((int c) => (float)(c % 40)) <= 15f;
                }
                return false;
            }
        }

        /// <summary>
        /// Only tracks the pool: it never replaces it and only clears laid where Unwatched would
        /// change the pool's state; otherwise it records the latest level and the highest seen.
        /// </summary>
        private static void Cheap(KeptPools.Pool r, double clock, float sea)
        {
            float want;
            float reach;
            want = DrawnAt(r, clock, sea, out reach);
            // A NaN level or reach leaves the pool untouched.
            if (float.IsNaN(want) || float.IsNaN(reach))
            {
                return;
            }
            // A held pool joins at reach >= Rim, while a joined one is only cut off below Rim -
            // Stay; with Rim 31.00 a joined pool keeps its state through any reach from 31.00 -
            // Stay upward.
            if (r.State == KeptPools.Phase.Held)
            {
                if (reach >= r.Rim)
                {
                    laid.Clear();
                }
                return;
            }
            // While a dammed pool's mouth has no known dam, its state is left alone.
            if (r.Dammed && !DamKnown(r.MouthX, r.MouthZ))
            {
                return;
            }
            // Every state other than Held takes this branch here, whereas Unwatched acts only on
            // Joined.
            if (reach < r.Rim - Stay)
            {
                laid.Clear();
                return;
            }
            r.LastW = want;
            // Peak starts from NaN, so the first level taken becomes the peak.
            r.Peak = float.IsNaN(r.Peak) ? want : Math.Max(r.Peak, want);
        }

        /// <summary>
        /// Applies the state changes itself, for pools with nobody near: a held pool whose rim the
        /// outside water reaches becomes the settled pool marked Over, and a joined pool whose
        /// reach falls below Rim - Stay is replaced by its cut-off part or removed.
        /// </summary>
        private static void Unwatched(KeptPools.Pool r, double clock, float sea)
        {
            float want;
            float reach;
            want = DrawnAt(r, clock, sea, out reach);
            if (float.IsNaN(want) || float.IsNaN(reach))
            {
                return;
            }
            switch (r.State)
            {
                case KeptPools.Phase.Held:
                    if (reach >= r.Rim)
                    {
                        KeptPools.Pool over;

                        // Settled builds the replacing pool at the drawn level; Over marks it as
                        // taken over by the outside water.
                        over = Settled(r, clock, want);
                        over.Over = true;
                        Replace(r, over, string.Format(CultureInfo.InvariantCulture, "the water outside rose over its rim ({0:0.00}) with nobody near: part of that water until it falls back under it", r.Rim), 0f, 0f);
                    }
                    return;
                // Phases other than Held and Joined fall out of the switch unchanged.
                case KeptPools.Phase.Joined:
                    if (r.Dammed && !DamKnown(r.MouthX, r.MouthZ))
                    {
                        return;
                    }
                    // Same band as in Cheap: still within Stay of the rim, the pool stays joined
                    // and only its levels move.
                    if (reach >= r.Rim - Stay)
                    {
                        r.LastW = want;
                        r.Peak = float.IsNaN(r.Peak) ? want : Math.Max(r.Peak, want);
                        return;
                    }
                    KeptPools.Pool cut;
                    string why;
                    cut = CutOff(r, r.Rim, want, clock, sea, false, out why);
                    // A cut-off pool less than 0.05 above its bed is dropped: with Bed 30.00 a cut
                    // level of 30.03 removes the pool, while 30.06 keeps it.
                    if (cut != null && cut.Level < r.Bed + 0.05f)
                    {
                        Replace(r, null, string.Format(CultureInfo.InvariantCulture, "its water ran out over its rim ({0:0.00}) with nobody near: none stands in it", r.Rim), 0f, 0f);
                        return;
                    }
                    // A null cut also reaches here and is passed to Replace with CutOff's reason.
                    Replace(r, cut, why + " (nobody near)", 0f, 0f);
                    return;
            }
        }

        /// <summary>
        /// Maps a world name to config/Dalvavo-water/&lt;name&gt;.txt, with a null name read as
        /// "world".
        /// </summary>
        private static string FileFor(string world)
        {
            string name;

            // Each character the platform forbids in file names becomes '_', so "my/world" gives
            // my_world.txt.
            name = new string((world ?? "world").Select((c) => { return Path.GetInvalidFileNameChars().Contains(c) ? '_' : c; } ).ToArray());
            return Path.Combine(Path.Combine(Paths.ConfigPath, "Dalvavo-water"), name + ".txt");
        }

        /// <summary>
        /// Runs again only when WorldGenerator.instance changes, so one world is read once per
        /// session even when nothing was found.
        /// </summary>
        private static void Load()
        {
            WorldGenerator gen;
            ZNet net;

            gen = WorldGenerator.instance;
            net = ZNet.instance;
            // && binds tighter than ||: this returns when already loaded for this generator, or
            // when either instance is missing.
            if (loaded && loadedFor == gen || net == null || gen == null)
            {
                return;
            }
            // Marked loaded before reading, so a missing or refused file is not retried for the
            // same generator.
            loaded = true;
            loadedFor = gen;
            others.Clear();
            {
                string place;
                List<string> way;
                List<KeptPools.Pool> kept;

                // blocked is set here and read by Save.
                kept = KeptPoolsServer.LoadFile(FileFor(net.GetWorldName()), net.GetWorldUID(), out place, out way, out blocked);
                Status.Write("pools: " + place);
                // On a null result the existing records are left as they were; only others has
                // been cleared.
                if (kept == null)
                {
                    return;
                }
                others.AddRange(way);
                {
                    List<KeptPools.Pool> list;
                    double now;
                    int taken;

                    list = KeptPools.Records;
                    Mark();
                    list.Clear();
                    now = HydrologyClock.Now;
                    taken = 0;
                    foreach (KeptPools.Pool p in kept)
                    {
                        KeptPools.Pool taking;
                        // Upgrade may return the pool itself, a replacement, or null to drop it;
                        // anything other than the same object counts as taken, a dropped one
                        // included.
                        taking = KeptPoolsServer.Upgrade(p, now);
                        taken += (taking != p) ? 1 : 0;
                        if (taking != null)
                        {
                            // Ids are handed out afresh from nextId on each load, so ids in the
                            // file are not relied on.
                            taking.Id = nextId++;
                            list.Add(taking);
                        }
                    }
                    if (taken > 0)
                    {
                        Status.Write(string.Format(CultureInfo.InvariantCulture, "pools: {0} pool{1} moving in an older file's way taken where {2} now (held, joined, or let go once level): the reservoirs' clock takes them on from there", taken, (taken == 1 ? "" : "s"), (taken == 1 ? "it stands" : "they stand")));
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the file itself, falling back to the .new a save left; returns null when there
        /// is nothing to read or the file is refused, and in that case the file is renamed aside.
        /// </summary>
        internal static List<KeptPools.Pool> LoadFile(string path, long uid, out string said, out List<string> kept, out bool block)
        {

            string taking;
            List<KeptPools.Pool> read;
            bool doubt;

            kept = new List<string>();
            block = false;
            taking = path + ".new";
            string whichever;
            whichever = File.Exists(path) ? path : (File.Exists(taking) ? taking : null);
            if (whichever == null)
            {
                said = "no kept pools saved for this world yet (" + path + ")";
                return null;
            }
            try
            {
                // An exception while reading is treated like a refusal, so an unreadable file is
                // put aside too.
                read = KeptPoolsServer.Read(File.ReadAllLines(whichever), uid, out said, out kept, out doubt);
            }
            catch (Exception e)
            {
                read = null;
                doubt = true;
                said = "couldn't be read (" + e.GetBaseException().Message + ")";
            }
            // A refused file yields no other-kind lines either, so nothing from it is written
            // back.
            if (doubt)
            {
                kept.Clear();
                said = whichever + ": " + said + "; " + KeptPoolsServer.Aside(whichever, out block);
                return null;
            }
            said = whichever + ": " + said + (whichever == taking ? " (the .new file a save left, the file itself missing)" : "");
            return read;
        }

        // Kept, not overwritten: a file the reader won't take is still an answer to "why are the
        // pools empty" tomorrow.
        private static string Aside(string path, out bool block)
        {

            string aside;

            // The new name adds a local timestamp to the second; a name already taken makes
            // File.Move throw, which lands in the catch.
            aside = path + string.Format(CultureInfo.InvariantCulture, ".kept-{0:yyyyMMdd-HHmmss}", DateTime.Now);
            try
            {
                File.Move(path, aside);
                block = false;
                return "kept aside as " + aside + "; a new file is written at the next save";
            }
            catch (Exception e)
            {
                // block keeps Save from writing over a refused file that is still in place.
                block = true;
                return "couldn't be put aside (" + e.GetBaseException().Message + "): no kept pools are written over it this session";
            }
        }

        /// <summary>
        /// Skips clients and times when Wanted is false; every exception is caught and reported to
        /// Status, so none reaches the caller.
        /// </summary>
        internal static void Save()
        {
            try
            {
                ZNet net;

                net = ZNet.instance;
                if (net == null || net.IsServer() == false || KeptPoolsServer.Wanted == false)
                {
                    return;
                }
                // Loading first means a save before any load cannot write an empty file over the
                // world's saved pools.
                KeptPoolsServer.Load();
                if (KeptPoolsServer.loaded == false || KeptPoolsServer.blocked)
                {
                    return;
                }
                string path;

                path = KeptPoolsServer.FileFor(net.GetWorldName());
                // Writes nothing only when there is nothing to keep and no file yet; with a file
                // present, an empty record list is still written so removals persist.
                if (KeptPools.Records.Count == 0 && KeptPoolsServer.others.Count == 0 && File.Exists(path) == false)
                {
                    return;
                }
                KeptPoolsServer.WriteFile(path, KeptPoolsServer.Format(KeptPools.Records, net.GetWorldName(), net.GetWorldUID(), HydrologyClock.Now, KeptPoolsServer.others));
            }
            catch (Exception e)
            {
                Status.Write("pools: the kept pools couldn't be written with the world's save (" + e.GetBaseException().Message + ")");
            }
        }

        /// <summary>
        /// Lines starting with # are comments to Read; each record line is kind 10, key, base64
        /// payload, then # and a readable brief that Read discards.
        /// </summary>
        internal static string Format(IEnumerable<KeptPools.Pool> pools, string world, long uid, double clock, IEnumerable<string> kept)
        {

            StringBuilder text;

            text = new StringBuilder();
            text.Append("# Dalvavo's water kept with the world \"" + world + "\": written by the server each time the world saves, read when it loads (notes/0.1.3-pools-impl.md).\n");
            text.Append("# After the header, a line per record: its kind (10: a kept pool), its key, the record as the server sends it (base64), and after # what it is.\n");
            // Version 2 is the newest value Read accepts.
            text.Append(string.Format(CultureInfo.InvariantCulture, "dalvavo-water {0}\n", 2));
            text.Append(string.Format(CultureInfo.InvariantCulture, "world {0}\n", uid));
            text.Append(string.Format(CultureInfo.InvariantCulture, "saved {0:0.000}\n", clock));
            foreach (KeptPools.Pool p in pools)
            {
                // Read parses the key field as hex, so the key's text form must be hex for the
                // record to read back, which FileTrip checks.
                text.Append(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} # {3}\n", 10, p.Key, Convert.ToBase64String(KeptPools.Payload(p)), KeptPools.Brief(p)));
            }
            // Lines of other kinds go back out exactly as Read kept them.
            foreach (string k in kept)
            {
                text.Append(k).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// Accepts the file only when a dalvavo-water 1 or 2 line is present and the world line
        /// matches uid; otherwise refused is set and both lists come back empty.
        /// </summary>
        internal static List<KeptPools.Pool> Read(string[] lines, long uid, out string said, out List<string> kept, out bool refused)
        {

            var read = new List<KeptPools.Pool>();
            kept = new List<string>();
            refused = false;
            var known = false;
            var world = 0L;
            var damaged = 0;
            foreach (string turn in lines)
            {
                string line;
                string[] word;
                int mark;

                line = turn.Trim();
                mark = line.IndexOf('#');
                // Everything from the first # on is dropped before splitting on spaces, so comment
                // and blank lines leave no words.
                word = (mark >= 0 ? line.Substring(0, mark) : line).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (word.Length == 0)
                {
                }
                else if (word[0] == "dalvavo-water")
                {
                    // A later header line overrides an earlier one.
                    known = word.Length > 1 && (word[1] == "1" || word[1] == "2");
                }
                else if (word[0] == "world")
                {
                    if (word.Length > 1)
                    {
                        // A world id that fails to parse leaves world 0.
                        long.TryParse(word[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out world);
                    }
                }
                else if (word[0] == "saved")
                {
                }
                else if (word[0] == 10.ToString(CultureInfo.InvariantCulture))
                {
                    try
                    {
                        ulong key;
                        KeptPools.Pool p;

                        // Fewer than three words, a key that isn't hex, or bad base64 each end as
                        // a damaged line, the last through the catch.
                        p = word.Length >= 3 && ulong.TryParse(word[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out key) ? KeptPools.Parse(new WaterKey((long)key), 0, Convert.FromBase64String(word[2])) : null;
                        // First write wins on a repeated key.
                        if (p != null && read.Any((o) => { return o.Key.Equals(p.Key); } ) == false)
                        {
                            read.Add(p);
                        }
                        else
                        {
                            damaged++;
                        }
                    }
                    catch (Exception)
                    {
                        damaged++;
                    }
                }
                else
                {
                    // Unknown kinds, such as a later version's 11, are kept as the whole trimmed
                    // line, comment included.
                    kept.Add(line);
                }
            }
            if (known == false)
            {
                said = "not a file this version reads";
                refused = true;
                kept.Clear();
                return new List<KeptPools.Pool>();
            }
            // A file with no world line has world 0 and is refused for any other uid.
            if (world != uid)
            {
                said = string.Format(CultureInfo.InvariantCulture, "written for another world (its id {0}, this one's {1})", world, uid);
                refused = true;
                kept.Clear();
                return new List<KeptPools.Pool>();
            }
            // For example: "2 kept pools read, 1 line this version couldn't read left out, 1 of
            // other kinds kept as they were".
            said = string.Format(CultureInfo.InvariantCulture, "{0} kept pool{1} read", read.Count, read.Count == 1 ? "" : "s") + (damaged > 0 ? string.Format(CultureInfo.InvariantCulture, ", {0} line{1} this version couldn't read left out", damaged, damaged == 1 ? "" : "s") : "") + (kept.Count > 0 ? string.Format(CultureInfo.InvariantCulture, ", {0} of other kinds kept as they were", kept.Count) : "");
            return read;
        }

        // Written to .new and then replaced in one step where the filesystem allows it, so the file
        // a crash mid-save leaves behind is never a half-written one; the reader takes .new when the
        // file itself is missing.
        internal static void WriteFile(string path, string text)
        {

            string taking;

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            taking = path + ".new";
            // A .new left by an earlier crash is overwritten here.
            File.WriteAllText(taking, text);
            if (File.Exists(path) == false)
            {
                // With no file yet a plain rename is enough.
                File.Move(taking, path);
                return;
            }
            try
            {
                File.Replace(taking, path, null);
            }
            catch (Exception e) when (e is PlatformNotSupportedException || e is IOException)
            {
                // On this fallback there is a moment when only the .new exists, which is the case
                // LoadFile covers.
                File.Delete(path);
                File.Move(taking, path);
            }
        }

        /// <summary>
        /// Round-trips one held pool and one dammed, joined pool with path and brim flags, plus a
        /// line of an unknown kind, through Format, Read, WriteFile and LoadFile in a fresh temp
        /// directory, and says which checks failed.
        /// </summary>
        internal static bool FileTrip(out string said)
        {

            KeptPools.Pool an;
            KeptPools.Pool aleft;
            string later;
            string taken;

            an = KeptPools.SampleFor(KeptPools.Phase.Held, 31.2f, 31.6f);
            an.At = 1234.5d;
            an.MouthX = 7.25f;
            aleft = KeptPools.SampleFor(KeptPools.Phase.Joined, 0f, 30.9f);
            aleft.Key = WaterKey.Of("KP", 1L, 2L, 4L);
            aleft.Dammed = true;
            aleft.Path = new bool[aleft.Cells.Inside.Length];
            aleft.Path[5] = true;
            aleft.Brim = new bool[aleft.Cells.Inside.Length];
            aleft.Brim[2] = true;
            aleft.LastW = 31.4f;
            // Kind 11 is not one Read parses, so it must come back among the kept lines unchanged.
            later = "11 0000000000000001 AAEC # a kind from a later version";
            taken = KeptPoolsServer.Format(new[] { an, aleft }, "pooltest", 77L, 4321d, new[] { later });
            {
                List<KeptPools.Pool> read;
                List<string> kept;
                bool refused;
                bool otherRefused;
                List<KeptPools.Pool> first;
                List<KeptPools.Pool> soon;
                List<KeptPools.Pool> to;
                bool back;
                bool aside;
                bool holds;
                string sentence;
                List<string> ignored;

                read = KeptPoolsServer.Read(taken.Split('\n'), 77L, out sentence, out kept, out refused);
                // Same text, another uid: only the refusal flag is used.
                KeptPoolsServer.Read(taken.Split('\n'), 78L, out sentence, out ignored, out otherRefused);
                string taking;

                taking = Path.Combine(Path.GetTempPath(), "dalvavo-pooltest-" + Guid.NewGuid().ToString("N"));
                string path;

                path = Path.Combine(taking, "pooltest.txt");
                try
                {
                    string whichever;
                    bool through;
                    bool mute;

                    KeptPoolsServer.WriteFile(path, taken);
                    // The second write finds the file present and so goes through File.Replace.
                    KeptPoolsServer.WriteFile(path, taken);
                    first = KeptPoolsServer.LoadFile(path, 77L, out sentence, out ignored, out through);
                    File.Delete(path);
                    // Only a .new left: LoadFile has to read it and name it in its message.
                    File.WriteAllText(path + ".new", taken);
                    soon = KeptPoolsServer.LoadFile(path, 77L, out whichever, out ignored, out through);
                    back = whichever.Contains(".new");
                    File.Delete(path + ".new");
                    // A file for world 78 read as world 77 must come back null, be renamed to a
                    // single .kept- file, and leave block false.
                    File.WriteAllText(path, KeptPoolsServer.Format(new[] { an }, "pooltest", 78L, 1d, new string[0]));
                    to = KeptPoolsServer.LoadFile(path, 77L, out sentence, out ignored, out mute);
                    aside = File.Exists(path) == false && mute == false && Directory.GetFiles(taking, "pooltest.txt.kept-*").Length == 1;
                }
                finally
                {
                    try
                    {
                        // The temp directory is removed even when a check throws; an IOException
                        // on removal is ignored.
                        Directory.Delete(taking, true);
                    }
                    catch (IOException)
                    {
                    }
                }
                holds = read.Count == 2 && KeptPools.Same(an, read[0]) && KeptPools.Same(aleft, read[1]) && kept.Count == 1 && kept[0] == later && refused == false && otherRefused && first != null && first.Count == 2 && KeptPools.Same(an, first[0]) && KeptPools.Same(aleft, first[1]) && soon != null && soon.Count == 2 && back && to == null && aside;
                said = holds ? string.Format(CultureInfo.InvariantCulture, "reads back whole ({0} characters for two pools, one held and one joined to a dam's pool with the cells it's joined through), through a file replaced in place; the later kind's line kept; the .new read where the file was missing; another world's file refused and kept aside", taken.Length) : string.Format(CultureInfo.InvariantCulture, "didn't hold: {0} of 2 pools, {1} other lines kept, another world's {2}, {3} from the file, {4} from the .new ({5}), the refused file put aside: {6}", read.Count, kept.Count, otherRefused ? "refused" : "taken", first?.Count ?? 0, soon?.Count ?? 0, back, aside);
                return holds;
            }
        }

        /// <summary>
        /// A 40 by 20 grid: a river strip in columns 0 to 3, a 10 by 10 basin at x 20-29, z 5-14,
        /// and a ditch on rows 9 and 10 joining them, all dug to 30 against a water level of 30.5.
        /// </summary>
        private static Patch TestPatch(bool pond, bool cut)
        {
            Patch g;

            g = Patch.Of(0f, 0f, 40, 20);
            for (int i = 0; i < 800; i++)
            {
                int x;
                int z;
                bool river;
                bool basin;
                bool ditch;

                x = i % 40;
                z = i / 40;
                river = x < 4;
                basin = x >= 20 && x < 30 && z >= 5 && z < 15;
                ditch = x >= 4 && x < 20 && (z == 9 || z == 10);
                g.River[i] = 30.5f;
                // With pond set, the river cells' outside water stands at 31.5, a metre above the
                // rest.
                g.Outside[i] = river && pond ? 31.5f : 30.5f;
                g.Made[i] = river ? 28f : 32f;
                // With cut set, ditch column 12 is raised to 32.2, above the 30.5 water, closing
                // the basin off from the river.
                g.Ground[i] = basin || ditch ? (cut && ditch && x == 12 ? 32.2f : 30f) : g.Made[i];
            }
            return g;
        }

        /// <summary>
        /// Every cell gets the Margin slack and -1 as its owner.
        /// </summary>
        private static void Plain(Patch g, out float[] slack, out int[] own)
        {
            int count;

            count = g.W * g.H;
            slack = new float[count];
            own = new int[count];
            for (int i = 0; i < count; i++)
            {
                slack[i] = Margin;
                own[i] = -1;
            }
        }

        /// <summary>
        /// Analyses TestPatch and reports, for cell 425 (x 25, z 10, inside the basin), its reach,
        /// what Raise gives from its source, its rim, and whether that source lies outside the
        /// basin.
        /// </summary>
        internal static void Channel(bool pond, bool cut, out float reached, out float carried, out float rim, out bool outside)
        {
            Patch g;
            float[] slack;
            int[] own;
            bool[] natural;
            float[] reach;
            int[] source;
            float[] rims;
            int[] spareOne;
            int[] spareTwo;
            int at;
            int from;

            g = TestPatch(pond, cut);
            Plain(g, out slack, out own);
            Analyse(g, slack, own, null, out natural, out reach, out source, out rims, out spareOne, out spareTwo);
            at = 10 * g.W + 25;
            reached = reach[at];
            // An unreached cell has reach of negative infinity, and then carried is 0.
            carried = reach[at] > float.NegativeInfinity ? Raise(g, source[at]) : 0f;
            rim = rims[at];
            from = source[at];
            // A negative source never counts as outside.
            outside = from >= 0 && (from % g.W < 20 || from % g.W >= 30 || from / g.W < 5 || from / g.W >= 15);
        }

        /// <summary>
        /// Checks that a basin seen joined while the ditch was open is kept once the ditch is cut,
        /// and that without that record Qualifies refuses it with a "never seen joined" reason.
        /// </summary>
        internal static bool SeenTrip(out string said)
        {
            float[] cutReach;
            Seen seenJoined;
            Patch joined;
            float[] slack;
            int[] own;
            bool[] natural;
            float[] reach;
            int[] source;
            float[] rims;
            int[] spareOne;
            int[] spareTwo;
            List<int> piece;
            bool[] keptWith;
            bool[] keptWithout;
            string withSeen;
            string without;
            bool holds;

            seenJoined = new Seen();
            joined = TestPatch(false, false);
            Plain(joined, out slack, out own);
            Analyse(joined, slack, own, null, out natural, out reach, out source, out rims, out spareOne, out spareTwo);
            // See records the joined layout's reach into seenJoined, which the first Qualifies
            // call below consults.
            See(joined, reach, seenJoined);
            Patch cut = TestPatch(false, true);
            // The cut layout reuses the slack and owner arrays from the joined one.
            Analyse(cut, slack, own, null, out natural, out cutReach, out source, out rims, out spareOne, out spareTwo);
            // The piece is the connected run of unreached cells lying below the outside water that
            // holds cell 425; the lambda reads cutReach, so it must follow the Analyse that fills
            // it.
            piece = Pieces(cut, (int c) => { return cutReach[c] == float.NegativeInfinity && cut.Ground[c] < cut.Outside[c]; } ).FirstOrDefault((List<int> p) => { return p.Contains(10 * cut.W + 25); } );
            keptWith = null;
            keptWithout = null;
            withSeen = piece != null ? Qualifies(cut, piece, null, seenJoined, ref keptWith) : "no piece";
            without = piece != null ? Qualifies(cut, piece, null, new Seen(), ref keptWithout) : "no piece";
            // Qualifies returns null to keep a piece and a reason otherwise.
            holds = piece != null && withSeen == null && without != null && without.StartsWith("never seen joined");
            said = holds ? string.Format(CultureInfo.InvariantCulture, "a basin dug from the river, seen joined and then cut off, is kept ({0} cells, at the water drawn there, 30.50); dug apart and never seen joined, it isn't (\"{1}\")", piece.Count, without) : "didn't hold: seen joined and cut off \"" + (withSeen ?? "kept") + "\", never seen joined \"" + (without ?? "kept") + "\"";
            return holds;
        }

        /// <summary>
        /// Builds a grid with a two-column wall, x 15 and 16, between a deep pond and a levelled
        /// bank, and checks that raising without the dam array joins wide pieces the wall should
        /// stop, while raising with it joins none into cell 420, which stands at the river's 31.08.
        /// </summary>
        internal static bool DamTrip(out string said)
        {
            DamCase a;
            float[] slack;
            int[] source;
            int[] sourceNow;
            float[] rims;
            int[] spareOne;
            int[] spareTwo;
            List<List<int>> joinedBefore;
            List<List<int>> joinedNow;
            bool wayRound;
            bool levelBelow;
            bool holds;
            int at;

            a = new DamCase();
            a.g = Patch.Of(0f, 0f, 40, 20);
            a.dam = new sbyte[800];
            for (int i = 0; i < 800; i++)
            {
                int x;
                int z;
                bool pond;
                bool bank;
                bool wall;
                bool end;
                bool below;

                x = i % 40;
                z = i / 40;
                // Pond rows are z 6 to 13 and bank rows z 14 and 15; end is the bank cell at x 14,
                // below the bank cells east of the wall.
                pond = z >= 6 && z < 14;
                bank = z == 14 || z == 15;
                wall = x == 15 || x == 16;
                end = x == 14 && bank;
                below = x >= 17 && bank;
                a.g.River[i] = 31.08f;
                // Made heights: pond 27, end and below 33, wall on the bank 32.13, all else 35.
                a.g.Made[i] = pond ? 27f : (end || below ? 33f : (wall && bank ? 32.13f : 35f));
                // Only the below cells differ between Ground and Made, at 31.05, just under the
                // 31.08 river level.
                a.g.Ground[i] = below ? 31.05f : a.g.Made[i];
                // West of the wall, pond and end cells have outside water at 34.3; everywhere else
                // it is the river's 31.08.
                a.g.Outside[i] = x < 15 && (pond || end) ? 34.3f : 31.08f;
                // Wall columns get 1, other columns 7 to 24 get 2 in pond rows east of the wall
                // and 3 elsewhere, all other cells 0.
                a.dam[i] = wall ? (sbyte)1 : (x >= 7 && x <= 24 ? (x > 16 && pond ? (sbyte)2 : (sbyte)3) : (sbyte)0);
            }
            Plain(a.g, out slack, out a.own);
            Analyse(a.g, slack, a.own, null, out a.natural0, out a.reach0, out source, out rims, out spareOne, out spareTwo);
            // Without the dam array, the raised pieces that are wide are taken as water joined
            // across the wall.
            joinedBefore = Raised(a.g, null, a.reach0, a.natural0, source).Where(new Func<List<int>, bool>(a.Wide)).ToList();
            // The Func is created after reach0 and natural0 are set, so the struct copy it holds
            // carries them.
            wayRound = joinedBefore.Count > 0 && joinedBefore.All(new Func<List<int>, bool>(a.StoppedWayRound));
            // The two spare outputs come back swapped and are not used.
            Analyse(a.g, slack, a.own, a.dam, out a.natural, out a.reach, out sourceNow, out rims, out spareTwo, out spareOne);
            joinedNow = Raised(a.g, a.dam, a.reach, a.natural, sourceNow).Where(new Func<List<int>, bool>(a.ReachesBelow)).ToList();
            at = 420;
            // The cell counts as level when its reach is within 0.0001 of 31.08.
            levelBelow = a.reach[at] > float.NegativeInfinity && Math.Abs(a.reach[at] - 31.08f) < 0.0001f;
            holds = joinedBefore.Count > 0 && wayRound && joinedNow.Count == 0 && levelBelow;
            said = string.Format(CultureInfo.InvariantCulture, "a dam's pool over its wall's end, the bank below levelled: the first build's rules join {0} cells below the dam to its pool; now {1} pieces (its wall stops the pond's water; the river below stands at {2:0.00}; ", joinedBefore.Sum((List<int> p) => { return p.Count; } ), joinedNow.Count, a.reach[at]) + "the way-round rule alone " + (wayRound ? "stops it too" : "doesn't") + ")";
            return holds;
        }
    }
}
