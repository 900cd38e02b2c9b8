/*
 * Keeps a server's dams and cofferdams in a text file for each world, reading it back when the
 * world loads and rewriting it when the world saves. Load reads the file once per world generator
 * instance into dam, cofferdam and other line lists plus the saved clock. Then, once each feature
 * is wanted, it turns those lines back into live records a single time and broadcasts them. Save
 * calls Load first, rebuilds only the kinds already read back, and writes a header followed by
 * every line. A file of another shape or world is moved aside, and if that move fails, writing is
 * blocked for the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        // The lines a world saves are this shape first, a version mark; a line this build doesn't know is kept
        // as it was when the file is written again, so a file met with later keeps what a later build will read.
        internal const int FileShape = 1;

        /// <summary>
        /// The version mark written first into each server-state block, whether a dam's site block
        /// or a cofferdam's state. ServerOf and TurnOf give up on a block that starts with any
        /// other number.
        /// </summary>
        const int SiteShape = 1;

        /// <summary>
        /// The world generator the file was read for. When Load meets a different instance, it
        /// forgets everything and reads the file again.
        /// </summary>
        static WorldGenerator fileFor;
        static bool fileRead;

        // The file's writing blocked for this session: it is there and could not be put aside, so we do not
        // write over it.
        static bool fileBlocked;
        /// <summary>
        /// Each flag is set once its kind has been turned back into live records, so recall happens
        /// only once per read. Until then Save keeps that kind's lines exactly as read, so a save
        /// made before recall doesn't drop them.
        /// </summary>
        static bool damsBack;
        static bool coffersBack;

        internal static int ReconcileFailed;
        internal static int ReconcileChecks;

        const int ReconciledKept = 64;
        const float WaterTol = 1f;
        internal const float KeptRoom = 1.5f;
        const float Margin = 0.1f;
        const float OpenHead = 0.05f;
        const float Kept = 0.05f;
        const float LowSeason = 0.5f;
        const float OverCrest = 3f;
        const float BoxPad = 4f;
        const float Bypass = 0.05f;
        static int looks;
        static bool saidFull;
        internal const float Series = 4f;
        const float RoundLook = 16f;
        internal const double JoinWait = 60d;
        internal const float JoinStep = 0.03f;
        internal const float JoinLevel = 0.05f;

        static bool dirty;
        static Built valleyBuilt;
        static bool testing;
        static bool watchDirty;

        internal const float FedStep = 0.02f;
        internal const double HandOver = 10d;
        internal const float RePace = 1.5f;
        internal const float TailMoved = 0.01f;
        internal const double FeedAhead = 2d;

        static Dictionary<WaterKey, Dams.Dam> snapshot;
        static ZDOMan heard;

        internal static int PieceEvents;

        /// <summary>
        /// Builds &lt;config&gt;/Dalvavo-water/&lt;world&gt;.dams.txt. A null name is taken as
        /// "world", and each character the platform forbids in file names becomes '_'; for example,
        /// a world named "a/b" gives a_b.dams.txt.
        /// </summary>
        static string FileFor(string world)
        {
            string stem = new string((world ?? "world").ToCharArray());
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) stem = stem.Replace(c, '_');
            return Path.Combine(Path.Combine(Paths.ConfigPath, "Dalvavo-water"), stem + ".dams.txt");
        }

        internal static void Load()
        {
            ZNet net = ZNet.instance;
            WorldGenerator world = WorldGenerator.instance;
            // Only the server keeps the file, and only once both the network and the world
            // generator exist.
            if (net == null || world == null || !net.IsServer()) return;
            if (!fileRead || fileFor != world)
            {
                // Forget clears what an earlier world left, including both recalled flags, so the
                // new world's records are read back afresh.
                Forget();
                fileRead = true;
                fileFor = world;
                // LoadFile returns null when there is no file or the file was refused. fileBlocked
                // comes back set only when a refused file couldn't be moved aside.
                FileLines lines = LoadFile(FileFor(net.GetWorldName()), net.GetWorldUID(), out string lived,
                    out fileBlocked);
                Status.Write("dams: the world's file of dams and cofferdams: " + lived);
                if (lines != null)
                {
                    fileDams.AddRange(lines.Dams);
                    fileCoffers.AddRange(lines.Coffers);
                    fileOthers.AddRange(lines.Others);
                    fileSaved = lines.Saved;
                }
            }
            double clock = HydrologyClock.Now;
            bool put = false;

            // Cofferdams come back before dams, each only once and only while its feature is
            // wanted. A kind not yet wanted keeps its lines for a later Load.
            if (!coffersBack && Cofferdams.Wanted)
            {
                coffersBack = true;
                if (fileCoffers.Count > 0)
                {
                    List<Cofferdams.Enclosure> coffers =
                        EnclosuresOf(fileCoffers, clock, fileSaved, out var held, out int churlCoffers);
                    int taken = Cofferdams.Recall(coffers, held);
                    Status.Write($"cofferdams: {taken} of {fileCoffers.Count} read back from the world's" +
                        $" file, each on from where it was{Shifted(clock)}" +
                        (churlCoffers > 0
                            ? $"; {churlCoffers} this version couldn't read left out (found by the looks as before)"
                            : "") +
                        (taken < coffers.Count
                            ? $"; {coffers.Count - taken} overlapping a ring already known, or past the cap, left out"
                            : ""));
                    put = true;
                }
            }
            if (!damsBack && Wanted)
            {
                damsBack = true;
                if (fileDams.Count > 0)
                {
                    List<Site> sites = SitesOf(fileDams, clock, fileSaved, out int churl);
                    Recall(sites, clock, churl);
                    put = true;
                }
            }
            // One broadcast covers both kinds, and it is sent only when some file lines were
            // recalled.
            if (put) ConfigSync.Broadcast();
        }

        /// <summary>
        /// Describes how the file's times relate to the clock, using the same rule as SitesOf and
        /// EnclosuresOf. With the file saved at 500 s and the clock at 480 s, its times were moved
        /// back 20 s; with the clock at 600 s they stay put and the water runs on 100 s. When the
        /// clock is within 1 s after the save, or fileSaved is NaN, the result is empty.
        /// </summary>
        static string Shifted(double clock)
        {
            if (clock < fileSaved - 1e-06)
                return FormattableString.Invariant(
                    $" (the file written {fileSaved - clock:0.0} s after the world's last save: its times moved back by that, so its water goes on from where the file left it)");
            if (clock > fileSaved + 1d)
                return FormattableString.Invariant(
                    $" (the world went on {clock - fileSaved:0} s past the file: its water on by the clock)");
            return "";
        }

        /// <summary>
        /// Adds each read site that is neither already known nor past the cap, gives it its first
        /// check, and sends the whole changed set in a single Dams.Changed call.
        /// </summary>
        static void Recall(List<Site> got, double clock, int bad)
        {
            // Starts from copies of every current record, so the change sent carries the full set
            // and not only the recalled dams.
            Dictionary<WaterKey, Dams.Dam> sent = Dams.ByKey(Dams.Records, Copy);
            List<string> briefs = new List<string>();
            int taken = 0;
            int known = 0;
            int over = 0;
            foreach (Site site in got)
            {
                Dams.Dam dam = site.Dam;
                // A dam matching a live site by key or by wall is taken as the same dam and
                // skipped.
                if (sites.Any(o => o.Dam.Key.Equals(dam.Key) || o.Dam.WallOrKey.Equals(dam.WallOrKey)))
                {
                    known++;
                }
                else if (sites.Count >= 16)
                {
                    // Once 16 sites are live, any further dams are counted and dropped.
                    over++;
                }
                else
                {
                    // An id that clashes with a live site takes nextId, and nextId then stays
                    // above every id taken. For example, with ids 3 and 5 live and nextId 6, a
                    // read dam numbered 5 becomes 6 and nextId becomes 7.
                    if (sites.Any(o => o.Dam.Id == dam.Id)) dam.Id = nextId;
                    nextId = Math.Max(nextId, dam.Id + 1);
                    sites.Add(site);
                    Dams.Records.Add(dam);
                    Checked(site, After.ReadBack, clock);
                    Dams.Dam copy = Copy(dam);
                    // The copy sent is marked as spilling when the volume stored at this clock
                    // puts the level more than 5 mm above the crest's low point. A dam that
                    // doesn't hold is never marked spilling here.
                    copy.Spilling = dam.Holds &&
                        dam.Pool.Curve.LevelOf(Dams.Stored(dam, clock)) > dam.CrestLow + 0.005f;
                    sent[dam.Key] = copy;
                    briefs.Add(Brief(site));
                    taken++;
                }
            }
            watchDirty = true;
            if (taken > 0) Dams.Changed(sent);
            Status.Write(FormattableString.Invariant(
                    $"dams: {taken} of {fileDams.Count} read back from the world's file, each pool on from its checkpoint, each wall checked at the first look that holds it") +
                Shifted(clock) +
                (bad > 0
                    ? FormattableString.Invariant(
                        $"; {bad} this version couldn't read left out (found by the looks as before: standing, taken as long closed)")
                    : "") +
                (known > 0 ? FormattableString.Invariant($"; {known} already known") : "") +
                (over > 0 ? FormattableString.Invariant($"; {over} past the 16 dams taken") : "") +
                (briefs.Count > 0 ? ": " + string.Join("; ", briefs) : ""));
        }

        /// <summary>
        /// A one-line human summary, used in status text and after the '#' of each dam line, where
        /// Words ignores it on reading.
        /// </summary>
        static string Brief(Site site)
        {
            Dams.Dam dam = site.Dam;
            return FormattableString.Invariant(
                       $"dam {dam.Id} at ({dam.X:0}, {dam.Z:0}) on river {dam.River}, {dam.State}, ") +
                   (dam.Whole
                       ? "whole"
                       : FormattableString.Invariant($"breached (a {dam.Gap:0.0} m gap to {dam.Sill:0.00})")) +
                   (dam.Holds
                       ? FormattableString.Invariant(
                           $", its water at {dam.Pool.Curve.LevelOf(dam.Pool.V):0.00} at its checkpoint ({dam.Pool.T:0.0} s)")
                       : ", no pool worked out") +
                   (site.Down ? ", none of its wall standing" : "");
        }

        internal static void Save()
        {
            try
            {
                ZNet net = ZNet.instance;
                // Nothing is written unless this is the server and at least one of the two
                // features is wanted.
                if (net == null || !net.IsServer() || !Wanted && !Cofferdams.Wanted) return;
                // Loading first means the file's lines are in hand and any due recall has happened
                // before those lines are rebuilt.
                Load();
                // A blocked file is left alone, and no file is written for a world whose file was
                // never read.
                if (!fileRead || fileBlocked) return;
                if (Wanted && damsBack)
                {
                    fileDams.Clear();
                    // Sites marked Lost are not written, so they don't come back at the next load.
                    fileDams.AddRange(sites.Where(s => !s.Lost).Select(DamLine));
                }
                if (Cofferdams.Wanted && coffersBack)
                {
                    fileCoffers.Clear();
                    // Each ring Cofferdams.Sent returns becomes a line, carrying its turn state
                    // when it has one.
                    fileCoffers.AddRange(Cofferdams.Sent().Select(e => CofferLine(e, Cofferdams.TurnOf(e.Id))));
                }
                string path = FileFor(net.GetWorldName());
                // With nothing to write and no file yet, no empty file is made. Once a file exists
                // it is rewritten even when empty, so cleared records don't return.
                if (fileDams.Count == 0 && fileCoffers.Count == 0 && fileOthers.Count == 0 && !File.Exists(path))
                    return;
                KeptPoolsServer.WriteFile(path,
                    Format(fileDams, fileCoffers, net.GetWorldName(), net.GetWorldUID(), HydrologyClock.Now, fileOthers));
            }
            catch (Exception error)
            {
                // Any failure is reported in the status file rather than rethrown.
                Status.Write("dams: the world's file of dams and cofferdams couldn't be written (" +
                             error.GetBaseException().Message + ")");
            }
        }

        /// <summary>
        /// A status suffix naming the file; it stays empty until a file has been read while the
        /// network exists.
        /// </summary>
        static string FileState()
        {
            ZNet net = ZNet.instance;
            if (!fileRead || net == null) return "";
            return "; kept with the world in " + FileFor(net.GetWorldName()) +
                   (fileBlocked ? " (not written: see the status file)" : "");
        }

        static void Forget()
        {
            fileFor = null;
            fileRead = fileBlocked = damsBack = coffersBack = false;
            // NaN makes Shifted say nothing and makes the time shift zero, until a read file's
            // saved value replaces it.
            fileSaved = double.NaN;
            fileDams.Clear();
            fileCoffers.Clear();
            fileOthers.Clear();
        }

        /// <summary>
        /// Writes two '#' lines, which ReadFile skips because they yield no words. Then come the
        /// shape, world id and saved clock, then the dam, cofferdam and other lines in that order,
        /// each ending in '\n'.
        /// </summary>
        internal static string Format(IEnumerable<string> dams, IEnumerable<string> coffers, string world, long uid,
            double clock, IEnumerable<string> others)
        {
            StringBuilder text = new StringBuilder();
            text.Append("# Dalvavo's dams and cofferdams kept with the world \"" + world +
                        "\": written by the server each time the world saves, read when it loads (notes/0.1.3-dams-impl.md, \"Kept with the world\").\n");
            text.Append(
                "# After the header, a line per record: its kind (1: a dam, 4: a cofferdam), its key (a cofferdam's: its number), the record as the server sends it (base64), its server state (base64: a dam's number, its cut on the rivers' field and its stamp; a cofferdam's hold against flapping), and after # what it is.\n");
            text.Append(FormattableString.Invariant($"dalvavo-dams {FileShape}\n"));
            text.Append(FormattableString.Invariant($"world {uid}\n"));
            // The "R" format writes the double so that it parses back to the same value when
            // ReadFile reads the clock.
            text.Append("saved " + clock.ToString("R", CultureInfo.InvariantCulture) + "\n");
            foreach (string line in dams.Concat(coffers).Concat(others)) text.Append(line).Append('\n');
            return text.ToString();
        }

        /// <summary>
        /// A dam line is kind 1, the dam's key (which SiteOf reads as hex), its payload and site
        /// block in base64, then '#' and the brief.
        /// </summary>
        static string DamLine(Site site)
        {
            return FormattableString.Invariant(
                $"1 {site.Dam.Key} {Convert.ToBase64String(Dams.Payload(site.Dam))} {Convert.ToBase64String(SiteBlock(site))} # {Brief(site)}");
        }

        /// <summary>
        /// The state block is the shape mark followed by an optional "turn" part holding two ints
        /// and a bool, which TurnOf reads back.
        /// </summary>
        static string CofferLine(Cofferdams.Enclosure ring, (int, int, bool)? turn)
        {
            ZPackage state = new ZPackage();
            state.Write(SiteShape);
            if (turn.HasValue)
            {
                ZPackage held = new ZPackage();
                held.Write(turn.Value.Item1);
                held.Write(turn.Value.Item2);
                held.Write(turn.Value.Item3);
                state.Write("turn");
                state.Write(held.GetArray());
            }
            return FormattableString.Invariant(
                $"4 {ring.Id} {Convert.ToBase64String(RingBytes(ring))} {Convert.ToBase64String(state.GetArray())} # {Cofferdams.Brief(ring)}");
        }

        /// <summary>
        /// Writes the ring alone through the body writer. EnclosuresOf accepts the result only if
        /// ParseBody gives back exactly one ring with this id.
        /// </summary>
        static byte[] RingBytes(Cofferdams.Enclosure ring)
        {
            ZPackage package = new ZPackage();
            Cofferdams.WriteBody(package, new List<Cofferdams.Enclosure> { ring });
            return package.GetArray();
        }

        /// <summary>
        /// Each part is written as a name followed by a byte array, so a reader can skip names it
        /// doesn't know. Fields inside "site" and "tail" must stay in the order ServerOf reads
        /// them.
        /// </summary>
        static byte[] SiteBlock(Site site)
        {
            Dams.Dam dam = site.Dam;
            ZPackage block = new ZPackage();
            block.Write(SiteShape);
            ZPackage part = new ZPackage();
            part.Write(dam.Id);
            part.Write(site.Above);
            part.Write(site.Below);
            part.Write(site.Along);
            part.Write(site.Fenced);
            part.Write(site.Down);
            part.Write(site.StaleRiver);
            part.Write(site.Instant);
            part.Write(site.Coffer);
            part.Write(site.CofferOver);
            part.Write(site.Coming);
            // A patch is written only when it has exactly four values; any other patch is written
            // as absent.
            bool patch = site.Patch != null && site.Patch.Length == 4;
            part.Write(patch);
            if (patch)
                foreach (float value in site.Patch) part.Write(value);
            block.Write("site");
            block.Write(part.GetArray());
            ZPackage tail = new ZPackage();
            tail.Write(site.RiverTail);
            tail.Write(site.Drowned);
            block.Write("tail");
            block.Write(tail.GetArray());
            // The stamp is kept only when it fills the dam's BW by BH box and no pending change is
            // held, unless that change is being rejudged. It is stored compressed, as a count
            // followed by that many floats.
            if (site.Stamp != null && site.Stamp.Length == dam.BW * dam.BH && (site.Pending == null || site.Rejudging))
            {
                ZPackage stamp = new ZPackage();
                stamp.Write(site.Stamp.Length);
                foreach (float value in site.Stamp) stamp.Write(value);
                block.Write("stamp");
                block.Write(Utils.Compress(stamp.GetArray()));
            }
            return block.GetArray();
        }

        /// <summary>
        /// Reads the named parts in any order and skips unknown names. It returns true only when a
        /// "site" part gave a positive id and a finite instant, so a NaN instant makes the whole
        /// line unreadable.
        /// </summary>
        static bool ServerOf(byte[] block, Site site, out int id)
        {
            id = 0;
            ZPackage package = new ZPackage(block);
            if (package.ReadInt() != SiteShape) return false;
            bool timed = false;
            while (package.GetPos() < package.Size())
            {
                string name = package.ReadString();
                byte[] bytes = package.ReadByteArray();
                if (name == "site")
                {
                    ZPackage part = new ZPackage(bytes);
                    id = part.ReadInt();
                    site.Above = part.ReadInt();
                    site.Below = part.ReadInt();
                    site.Along = part.ReadSingle();
                    site.Fenced = part.ReadBool();
                    site.Down = part.ReadBool();
                    site.StaleRiver = part.ReadBool();
                    site.Instant = part.ReadDouble();
                    site.Coffer = part.ReadInt();
                    site.CofferOver = part.ReadSingle();
                    site.Coming = part.ReadSingle();
                    site.Patch = part.ReadBool()
                        ? new[] { part.ReadSingle(), part.ReadSingle(), part.ReadSingle(), part.ReadSingle() }
                        : null;
                    timed = !double.IsNaN(site.Instant) && !double.IsInfinity(site.Instant);
                }
                else if (name == "tail")
                {
                    ZPackage tail = new ZPackage(bytes);
                    site.RiverTail = tail.ReadSingle();
                    site.Drowned = tail.ReadSingle();
                }
                else if (name == "stamp")
                {
                    ZPackage stamp = new ZPackage(Utils.Decompress(bytes));
                    int count = stamp.ReadInt();
                    // A count outside 1 to 262144 leaves the stamp unset instead of allocating an
                    // array for it.
                    if (count >= 1 && count <= 262144)
                    {
                        float[] values = new float[count];
                        for (int index = 0; index < count; index++) values[index] = stamp.ReadSingle();
                        site.Stamp = values;
                    }
                }
            }
            return timed && id > 0;
        }

        /// <summary>
        /// Returns null when the shape differs or no turn part is present. If several turn parts
        /// appear, the last one wins.
        /// </summary>
        static (int, int, bool)? TurnOf(byte[] block)
        {
            ZPackage package = new ZPackage(block);
            if (package.ReadInt() != SiteShape) return null;
            (int, int, bool)? turn = null;
            while (package.GetPos() < package.Size())
            {
                string name = package.ReadString();
                byte[] bytes = package.ReadByteArray();
                if (name == "turn")
                {
                    ZPackage part = new ZPackage(bytes);
                    turn = (part.ReadInt(), part.ReadInt(), part.ReadBool());
                }
            }
            return turn;
        }

        /// <summary>
        /// Everything from the first '#' on is a note, so a line holding only a note yields no
        /// words. For example, "1 ab x y # dam 3" gives four words.
        /// </summary>
        static string[] Words(string line)
        {
            int hash = line.IndexOf('#');
            return (hash >= 0 ? line.Substring(0, hash) : line)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns null for fewer than four words, a kind other than 1, a key that isn't nonzero
        /// hex, a block ServerOf rejects, or a payload Dams.Parse can't read. Bad base64 throws
        /// instead, and SitesOf counts that line as bad.
        /// </summary>
        static Site SiteOf(string line)
        {
            string[] words = Words(line);
            if (words.Length < 4 || words[0] != "1" ||
                !ulong.TryParse(words[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong key) ||
                key == 0ul)
                return null;
            Site site = new Site();
            if (!ServerOf(Convert.FromBase64String(words[3]), site, out int id)) return null;
            Dams.Dam dam = Dams.Parse(new WaterKey((long)key), id, Convert.FromBase64String(words[2]), false, false);
            if (dam == null) return null;
            site.Dam = dam;
            // A stamp whose size doesn't match the parsed dam's box is dropped, leaving the rest
            // of the site.
            if (site.Stamp != null && site.Stamp.Length != dam.BW * dam.BH) site.Stamp = null;
            return site;
        }

        static List<Site> SitesOf(IEnumerable<string> lines, double clock, double saved, out int bad)
        {
            List<Site> got = new List<Site>();
            bad = 0;
            // Only a backward shift is applied. A file saved after the current clock has every
            // time moved back by the difference, while a clock ahead of the file leaves them as
            // saved.
            double by = clock < saved - 1e-06 ? clock - saved : 0d;
            foreach (string line in lines)
            {
                Site site;
                try
                {
                    site = SiteOf(line);
                }
                catch (Exception)
                {
                    site = null;
                }
                // A second line with an already-taken key counts as unreadable, so the first line
                // wins.
                if (site == null || got.Any(o => o.Dam.Key.Equals(site.Dam.Key)))
                {
                    bad++;
                    continue;
                }
                if (by != 0d) Shift(site, by);
                Dams.Dam dam = site.Dam;
                // When SavedHeld finds the saved reach showing a held pool, the tables are rebuilt
                // and the dam restarted.
                if (dam.Pool != null && dam.Reach != null && SavedHeld(dam))
                {
                    Tables(dam);
                    Dams.Restart(dam);
                }
                // A checkpoint more than four spells old is brought up to the clock using the
                // pool's saved Q.
                if (dam.Pool != null && dam.Reach != null && clock - dam.Pool.T > 4d * HydrologyClock.Spell)
                    Checkpoint(dam, clock, dam.Pool.Q, null, float.NaN);
                // Each read site is marked as from the file and as unchecked, and a whole dam is
                // marked for reshaping.
                site.FromFile = site.Unchecked = true;
                site.Reshape = dam.Whole;
                got.Add(site);
            }
            return got;
        }

        /// <summary>
        /// Returns true only when all of these hold: the reach has at least two entries, the count
        /// matches the curve's volumes, every entry but the last is zero, and Leaves gives a
        /// positive second value at one or more of the levels H0 + index·Dh. With H0 30 and Dh 0.5
        /// over five entries, the levels tried are 30, 30.5, 31 and 31.5.
        /// </summary>
        static bool SavedHeld(Dams.Dam dam)
        {
            StorageCurve curve = dam.Pool.Curve;
            int count = dam.Reach.Length;
            if (count < 2 || curve.V.Length != count) return false;
            Connection connection = ConnectionOf(dam);
            bool leaves = false;
            for (int index = 0; index < count - 1; index++)
            {
                if (dam.Reach[index] != 0f) return false;
                leaves |= Leaves(dam, connection, curve.H0 + index * curve.Dh, false).Item2 > 0f;
            }
            return leaves;
        }

        internal static List<Cofferdams.Enclosure> EnclosuresOf(IEnumerable<string> lines, double clock, double saved,
            out Dictionary<int, (int, int, bool)> held, out int bad)
        {
            List<Cofferdams.Enclosure> got = new List<Cofferdams.Enclosure>();
            held = new Dictionary<int, (int, int, bool)>();
            bad = 0;
            // Uses the same backward-only shift as SitesOf. The sealed time always moves; the
            // broken and fill times move only when set, meaning non-negative.
            double by = clock < saved - 1e-06 ? clock - saved : 0d;
            foreach (string line in lines)
            {
                Cofferdams.Enclosure ring = null;
                try
                {
                    string[] words = Words(line);
                    if (words.Length >= 3 && words[0] == "4" &&
                        int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                    {
                        List<Cofferdams.Enclosure> parsed =
                            Cofferdams.ParseBody(new ZPackage(Convert.FromBase64String(words[2])));
                        if (parsed != null && parsed.Count == 1 && parsed[0].Id == id && id > 0) ring = parsed[0];
                        // The turn is recorded only for the first ring with a given id. A repeated
                        // id is counted bad below and leaves held untouched.
                        if (ring != null && words.Length >= 4 && !got.Any(o => o.Id == id))
                        {
                            (int, int, bool)? turn = TurnOf(Convert.FromBase64String(words[3]));
                            if (turn.HasValue) held[id] = turn.Value;
                        }
                    }
                }
                catch (Exception)
                {
                    ring = null;
                }
                if (ring == null || got.Any(o => o.Id == ring.Id))
                {
                    bad++;
                    continue;
                }
                if (by != 0d)
                {
                    ring.SealedAt += by;
                    if (ring.BrokenAt >= 0d) ring.BrokenAt += by;
                    if (ring.FillAt >= 0d) ring.FillAt += by;
                }
                got.Add(ring);
            }
            return got;
        }

        /// <summary>
        /// Every stored time moves by the same amount, so the intervals stay as saved. Gates are
        /// rigged again after their times change, the history restarts at the new checkpoint time
        /// with its saved shape, and the dam restarts last.
        /// </summary>
        static void Shift(Site site, double by)
        {
            Dams.Dam dam = site.Dam;
            dam.SealedAt += by;
            dam.WallSince += by;
            if (dam.BrokenAt >= 0d) dam.BrokenAt += by;
            foreach (Dams.Gate gate in dam.Gates) gate.Control.At += by;
            Dams.Rig(dam);
            if (dam.Pool != null)
            {
                dam.Pool.T += by;
                dam.History.Start(dam.Pool.T, dam.History.Ago, dam.History.Was);
            }
            Dams.Restart(dam);
            site.Instant += by;
        }

        /// <summary>
        /// Sorts lines by their first word. Header words set the shape, world and saved time; kinds
        /// 1 and 4 go to dams and cofferdams; any other first word is kept trimmed in Others so it
        /// is written back as read. If a header appears twice, the later one wins.
        /// </summary>
        internal static FileLines ReadFile(string[] lines, long uid, out string said, out bool refused)
        {
            FileLines read = new FileLines();
            refused = false;
            bool shaped = false;
            long worldId = 0L;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                string[] words = Words(line);
                if (words.Length == 0) continue;
                if (words[0] == "dalvavo-dams")
                {
                    shaped = words.Length > 1 &&
                             words[1] == FileShape.ToString(CultureInfo.InvariantCulture);
                }
                else if (words[0] == "world")
                {
                    if (words.Length > 1)
                        long.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out worldId);
                }
                else if (words[0] == "saved")
                {
                    if (words.Length > 1 && double.TryParse(words[1], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double at))
                        read.Saved = at;
                }
                else if (words[0] == "1")
                {
                    read.Dams.Add(line);
                }
                else if (words[0] == "4")
                {
                    read.Coffers.Add(line);
                }
                else
                {
                    read.Others.Add(line);
                }
            }
            // A missing or different shape mark refuses the file before the world check. A
            // differing world id also refuses it, and a missing world line leaves 0. Either way,
            // empty lists come back.
            if (!shaped)
            {
                said = "not a file this version reads";
                refused = true;
                return new FileLines();
            }
            if (worldId != uid)
            {
                said = FormattableString.Invariant($"written for another world (its id {worldId}, this one's {uid})");
                refused = true;
                return new FileLines();
            }
            said = FormattableString.Invariant(
                       $"{read.Dams.Count} dam{(read.Dams.Count == 1 ? "" : "s")} and {read.Coffers.Count} cofferdam{(read.Coffers.Count == 1 ? "" : "s")} written at {read.Saved:0.0} s") +
                   (read.Others.Count > 0
                       ? FormattableString.Invariant(
                           $", {read.Others.Count} line{(read.Others.Count == 1 ? "" : "s")} of other kinds kept as they were")
                       : "");
            return read;
        }

        /// <summary>
        /// Falls back to path.new when only that file exists. A read error counts as a refusal, and
        /// a refused file is moved aside with null returned, so the world starts without the file's
        /// records.
        /// </summary>
        internal static FileLines LoadFile(string path, long uid, out string said, out bool block)
        {
            block = false;
            string fresh = path + ".new";
            string found = File.Exists(path) ? path : File.Exists(fresh) ? fresh : null;
            if (found == null)
            {
                said = "none written for this world yet (" + path +
                       "): dams found standing are taken as long closed, rings found closed as long drained";
                return null;
            }
            FileLines lines;
            string told;
            bool refused;
            try
            {
                lines = ReadFile(File.ReadAllLines(found), uid, out told, out refused);
            }
            catch (Exception error)
            {
                lines = null;
                refused = true;
                told = "couldn't be read (" + error.GetBaseException().Message + ")";
            }
            if (refused)
            {
                said = found + ": " + told + "; " + Aside(found, out block);
                return null;
            }
            said = found + ": " + told + (found == fresh ? " (the .new file a save left, the file itself missing)" : "");
            return lines;
        }

        /// <summary>
        /// Renames the file with a .kept- suffix of the local date and time to the second. On
        /// success, a new file is written at the next save; on failure, block is set so Save leaves
        /// the file alone.
        /// </summary>
        static string Aside(string path, out bool block)
        {
            string kept = path + FormattableString.Invariant($".kept-{DateTime.Now:yyyyMMdd-HHmmss}");
            try
            {
                File.Move(path, kept);
                block = false;
                return "kept aside as " + kept + "; a new file is written at the next save";
            }
            catch (Exception error)
            {
                block = true;
                return "couldn't be put aside (" + error.GetBaseException().Message +
                       "): no dams or cofferdams are written over it this session";
            }
        }

        /// <summary>
        /// Builds one dam site with fixed values for the saved fields, including a gate, a way
        /// round and detour, crest cells, walls, a three-point history, the site counters, a patch
        /// and a patterned stamp. Tables and Derive run before the history is started.
        /// </summary>
        static DamsServer.Site Kept3()
        {
            Site site = Body(-238, 34.42f, false, 32.1f);
            Dams.Dam dam = site.Dam;
            WaterKey gateKey = Dams.GateKey(7, 1L, 42);
            dam.Gates = new Dams.Gate[]
            {
                new Dams.Gate
                {
                    Key = gateKey, Owner = 1L, Piece = 42, X = 1331f, Z = -238f,
                    Sill = 30.9f, Soffit = 32.9f, Width = 2f, Top = float.NaN,
                    Control = new Control { Key = gateKey, Connection = dam.Key, At = 1200d, From = 0,
                        Opening = 1, Ramp = 6.25, Sill = 30.9f, Width = 2f }
                }
            };
            dam.Pool.Fed = 3.5f;
            dam.WayRound = 35.35f;
            dam.WayRoundX = 1426f;
            dam.WayRoundZ = -216f;
            dam.WayRoundWidth = 8f;
            dam.WayRoundKind = 3;
            dam.WayRoundKey = WaterKey.Of("RV", 7, 369L, 178, -27);
            dam.WayRoundPassX = 1354f;
            dam.WayRoundPassZ = -216f;
            dam.WayRoundPassWidth = 8f;
            dam.RoundLevel = new[] { 35.35f, 35.45f, 35.9f };
            dam.RoundWidth = new[] { 8f, 11.3f, 22.6f };
            dam.Detour = new Dams.Detour
            {
                X = 1340f, Z = -250f, High = 35.35f, HighX = 1354f, HighZ = -216f,
                ToX = 1426f, ToZ = -216f, Length = 96f
            };
            dam.Searched = 1024f;
            dam.CrestCell = new[] { 3, 4, 5 };
            dam.CrestPass = new[] { 34.42f, 34.42f, 34.5f };
            dam.WallKey = WaterKey.Of("DM", 7, 369L, 166, -30, 1L);
            dam.Walls = 2;
            dam.WallSince = 1100d;
            Tables(dam);
            Dams.Derive(dam);
            dam.History.Start(dam.Pool.T, new[] { 0f, 30f, 60f }, new[] { 1.5f, 0.75f, 0f });
            site.Above = 120;
            site.Below = 121;
            site.Along = 0.37f;
            site.Fenced = true;
            site.StaleRiver = true;
            site.Instant = 1125d;
            site.Coffer = 2;
            site.CofferOver = 0.8f;
            site.Coming = 27.5f;
            site.RiverTail = 32.42f;
            site.Drowned = 33.86f;
            site.Patch = new float[] { 1300f, -270f, 1360f, -200f };
            // Stamp cells step by 0.5 and repeat every 17 cells; for example, index 20 gives 27 +
            // 3·0.5 = 28.5.
            for (int index = 0; index < site.Stamp.Length; index++) site.Stamp[index] = 27f + index % 17 * 0.5f;
            return site;
        }

        /// <summary>
        /// Builds a 24 by 18 grid whose border cells are false and whose 22 by 16 = 352 inner cells
        /// are true, with fixed levels, area and fill rate. A non-negative brokenAt also sets the
        /// breach's gap, sill, position, direction, fill and pond.
        /// </summary>
        private static Cofferdams.Enclosure Ring(double sealedAt, double brokenAt)
        {
            bool[] ground = new bool[24 * 18];
            for (int col = 1; col < 24 - 1; col++)
            for (int row = 1; row < 18 - 1; row++)
                ground[row * 24 + col] = true;
            Cofferdams.Enclosure ring = Cofferdams.Grid(1320f, -250f, 24, 18, ground);
            ring.Id = 2;
            ring.Usual = 30.773f;
            ring.High = 30.774f;
            ring.Bed = 26.46f;
            ring.Crest = 30.875f;
            ring.Area = 88f;
            ring.SealedAt = sealedAt;
            ring.Start = 0f;
            // 100 over 12000 gives a rate of about 0.00833.
            ring.Rate = 100f / 12000f;
            ring.BrokenAt = brokenAt;
            if (brokenAt >= 0)
            {
                ring.From = 2.425f;
                ring.Gap = 40.5f;
                ring.Sill = 30.875f;
                ring.GapX = 1330.56f;
                ring.GapZ = -233.02f;
                ring.InX = 0.6f;
                ring.InZ = 0.8f;
                ring.Fill = 26.9f;
                ring.Pond = 2.5f;
            }
            return ring;
        }
    }
}
