/*
 * Gives every joining player the server's water-shaping settings and its records, and makes that
 * player's game follow them while it is connected. On the server, the RPC_PeerInfo postfix builds
 * a package (Built, then Package, then Compose). Deliver then either sends it or marks it owed
 * while the peer's send queue is full. Tick runs once a second: on a server, Serve retries owed
 * peers and warns players that never said hello. On a client, Receive reads the package with Read,
 * completes and holds the settings, and hands each block to its owner through Take; it replies
 * with one hello per connection, and Follow tells the player when the server differs. The held
 * values live in the static held and own dictionaries, with saving switched off until GiveBack
 * restores the player's own values and saves; NetTest and SelfTest drive the same writers and
 * readers offline, swapping those statics and restoring them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    // Config syncing: the server sends each joining player the settings that
    // shape the water (currents, stage, dams, floods, kept pools, cofferdams,
    // the log drive), then its own records in blocks: its version, the
    // weather's signature, the test rain, the cofferdams, the water network's
    // dams and kept pools, and the log drive's barriers. The client follows
    // them while the server is there, and goes back to its own when it's not.
    //
    // The shape: the settings (section, key, value); then "blocks" and the
    // shape number 1; then the envelopes: each block's tag and its bytes,
    // gzipped past 8 KB (the tag then ends "/gz"). A reader skips the tags it
    // doesn't know and names a block whose body went wrong (the client keeps
    // its own there); a package without envelopes is read the inline way the
    // older servers wrote it. Past 400 KB the package goes without the water
    // network's block, and players keep their own dams and kept pools.
    //
    // One dual value: [Currents] Strid, what Undertow used to be called
    // (Undertow with the old value carries over, once).
    //
    // A client that read the envelopes says hello with its version; a player
    // that says none within 15 s of joining is told on screen that its water
    // differs. A client told nothing by its server within 20 s tells its
    // player so.
    //
    // The config file on disk keeps the player's own values; the shared ones
    // are held and followed on this run.
    internal static class ConfigSync
    {
        /// <summary>
        /// The name the package travels under. Listen registers Receive for it on every new
        /// connection, so server and client must use the same string.
        /// </summary>
        private const string Rpc = "Dalvavo_Settings";
        /// <summary>
        /// Listen registers Heard for this name only where ZNet is the server, so only a server
        /// takes hellos.
        /// </summary>
        private const string HelloRpc = "Dalvavo_Hello"; // a client says it has Dalvavo

        /// <summary>
        /// The server's bookkeeping for each connection, keyed by its ZRpc. At creates an entry on
        /// first use. Serve drops entries whose connection is no longer among the peers, and Tick
        /// clears them all once ZNet is gone.
        /// </summary>
        private static readonly Dictionary<ZRpc, Joined> joined = new Dictionary<ZRpc, Joined>();
        /// <summary>
        /// What the server knows about one connection: whether it said hello, whether it was
        /// warned, and whether a package still waits for it.
        /// </summary>
        private sealed class Joined
        {
            /// <summary>
            /// Stamped only on the first deferral of an owed spell, so the MostWait limit counts
            /// from then and not from each retry.
            /// </summary>
            public float OwedAt;
            /// <summary>
            /// Heard sets this on the first hello and ignores later ones; Warn fires only while it
            /// is still null.
            /// </summary>
            public string Version; // what the client's hello said, once it does
            /// <summary>
            /// Once set, Warn returns false, so each connection sees the on-screen warning at most
            /// once.
            /// </summary>
            public bool Told; // it was told it has no Dalvavo
            /// <summary>
            /// Serve checks owed peers every tick and sends once Decide allows; Deliver clears this
            /// when it sends.
            /// </summary>
            public bool Owed; // a package waits for its send queue to drain
            // When the player joined or was first seen ready: the wait for
            // the hello runs from there.
            public float Since = -1f;
        }

        /// <summary>
        /// Written right after the settings. Read tells an envelope package from an inline one by
        /// whether the next string equals this.
        /// </summary>
        internal const string Marker = "blocks";
        /// <summary>
        /// The shape this reader knows. Read takes only the settings from a package whose shape
        /// number is higher, and none of its blocks.
        /// </summary>
        internal const int Wire = 1;
        /// <summary>
        /// Added to a block's tag when its body is compressed. Read strips it and decompresses
        /// before matching, so "water/gz" is handled as "water".
        /// </summary>
        internal const string Zipped = "/gz";
        /// <summary>
        /// Compose compresses a body strictly longer than this: 8193 bytes go compressed, 8192 go
        /// plain.
        /// </summary>
        internal const int ZipOver = 8 * 1024;
        // A client already has this much waiting to go out: defer the
        // package. ~10 KB is ~70 ms of this game's send rate.
        internal const int Busy = 10 * 1024;
        /// <summary>
        /// The size of the package Built last returned; Traffic reports it.
        /// </summary>
        private static int lastBytes;
        /// <summary>
        /// The largest package built in this run; while it is 0, Traffic says none was sent.
        /// </summary>
        private static int peakBytes;
        /// <summary>
        /// The size last logged as the largest. Built logs again only when a package beats it by
        /// more than a quarter.
        /// </summary>
        private static int saidPeak;
        /// <summary>
        /// Formats with the invariant culture so the decimal point is a dot on any locale, e.g.
        /// 10240 bytes gives "10.0 KB".
        /// </summary>
        private static string Kb(int bytes)
        {
            return FormattableString.Invariant($"{(double)bytes / 1024:0.0} KB");
        }
        /// <summary>
        /// A one-line summary of the traffic counters. The clause about cut packages appears only
        /// once a package has gone without the water block.
        /// </summary>
        internal static string Traffic()
        {
            return peakBytes == 0 ? "package: none sent yet"
                : $"package: last {Kb(lastBytes)}, largest {Kb(peakBytes)}; {sends} sent, " +
                  $"{deferred} held back while a player's send queue was full (sent once it drained)" +
                  (cut > 0 ? $", {cut} past {Kb(MostBytes)} sent without the water network's block" : "");
        }
        /// <summary>
        /// Counts each package handed to a peer's RPC, so one Broadcast to three ready peers adds
        /// three.
        /// </summary>
        private static int sends;
        // Past this the package goes without the water network's block.
        internal const int MostBytes = 400 * 1024;
        // How long a deferred package waits for a full send queue, how long
        // the server waits for a client's hello, and how long a client waits
        // for its server's package before telling its player.
        internal const float MostWait = 5f;
        /// <summary>
        /// Warn compares with &gt;=, so a hello still missing at 15 s triggers the warning, while
        /// one missing at 14 s does not yet.
        /// </summary>
        internal const float HelloWait = 15f;
        /// <summary>
        /// ServerWord returns null below this: at 19 s it says nothing, at 21 s it gives the
        /// no-Dalvavo message.
        /// </summary>
        internal const float ServerWait = 20f;
        /// <summary>
        /// Counts owed spells, not retries: Deliver increments it only when a peer first becomes
        /// owed.
        /// </summary>
        private static int deferred;
        // The packages sent without the water network's block, and when that
        // was last said.
        private static int cut;
        /// <summary>
        /// Starts far in the past so the first cut is logged. After that, Built logs a cut at most
        /// once every 60 s.
        /// </summary>
        private static float cutSaid = -1000f;

        /// <summary>
        /// Set by Init. Everything here reads and writes settings through it, and the self-checks
        /// swap it for a scratch file and put it back.
        /// </summary>
        private static ConfigFile config;
        // The server's shared values, held while following.
        private static Dictionary<ConfigDefinition, string> held;
        // This client's own values for the keys it holds while following
        // the server: to put back on leaving. Null when not following.
        private static Dictionary<ConfigDefinition, string> own;
        // The connections are checked once a second.
        private static float nextTick;
        // The version the server's package named; null if none.
        private static string serverVersion;
        // Heard from: -1 nothing, 0 a package without envelopes (an older
        // Dalvavo), 1 one with them.
        private static int heard = -1;
        /// <summary>
        /// Client side: the realtime at which the server peer was first seen ready. It stays -1
        /// until then, and Tick resets it when ZNet is gone.
        /// </summary>
        private static float joinedAt = -1f;
        /// <summary>
        /// Client side: the player has been told about this server. Follow stops checking once it
        /// is set, and Tick clears it with the rest.
        /// </summary>
        private static bool told;
        // Each connection's hello is sent once.
        private static ZRpc helloOn;

        // The blocks already said unreadable, each said once per server.
        private static readonly HashSet<string> broken = new HashSet<string>();

        /// <summary>
        /// Must run before anything that touches config. SelfTest reports SKIP when it has not.
        /// </summary>
        internal static void Init(ConfigFile file)
        {
            config = file;
        }

        // The keys that shape the water: the server's; the rest each player's own.
        internal static bool Shared(ConfigDefinition d)
        {
            // Whole sections are shared for Currents, Stage, Floods and LogDrive; the others are
            // shared with exceptions. For example, ("Dams","Enabled") is shared while
            // ("Dams","SpillSheets") is not, and in Flecks only keys starting "White" other than
            // "WhiteWater" are shared. Receive drops unshared keys through ReadSettings, and
            // Complete defaults only shared ones.
            return d.Section == "Currents" || d.Section == "Stage"
                || (d.Section == "Flecks" && d.Key.StartsWith("White") && d.Key != "WhiteWater")
                || (d.Section == "World" && d.Key == "StandingRuins")
                || (d.Section == "Cofferdams" && d.Key != "WaterMask")
                || (d.Section == "Dams" && d.Key != "SpillSheets")
                || d.Section == "Floods"
                || (d.Section == "Pools" && d.Key != "OwnSurface")
                || d.Section == "LogDrive";
        }

        internal static bool Following
        {
            // True from the first Hold until GiveBack clears held.
            get { return held != null; }
        }

        /// <summary>
        /// One readable line per shared entry, sorted by section and then key, e.g. "[Currents]
        /// Strid = 0.5".
        /// </summary>
        internal static IEnumerable<string> SharedValues()
        {
            return config.Where(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return Shared(e.Key); })
                .OrderBy(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return e.Key.Section; })
                .ThenBy(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return e.Key.Key; })
                .Select(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return "[" + e.Key.Section + "] " + e.Key.Key + " = " + e.Value.GetSerializedValue(); });
        }

        /// <summary>
        /// The same entries as triples, in the config's own order and unsorted.
        /// </summary>
        internal static List<(string, string, string)> SharedPairs()
        {
            return config.Where(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return Shared(e.Key); })
                .Select(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return (e.Key.Section, e.Key.Key, e.Value.GetSerializedValue()); })
                .ToList();
        }

        // The package to every player that is in.
        internal static void Broadcast()
        {
            // Clients never broadcast; only the server's values are sent.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Peers that are not ready yet are left to the RPC_PeerInfo postfix, which sends when
            // they get in.
            List<ZNetPeer> ready = ZNet.instance.GetPeers().Where(delegate (ZNetPeer p) { return p.IsReady(); }).ToList();
            // With nobody ready, no package is built at all.
            if (ready.Count == 0) return;
            // One package is built and the same object goes to every ready peer.
            ZPackage pkg = Built();
            // Deliver may hold some peers back; Serve sends to those later with a freshly built
            // package.
            foreach (ZNetPeer peer in ready) Deliver(peer, pkg);
        }

        /// <summary>
        /// Decides from its arguments alone, without touching any state. A null or not-ready peer
        /// gives NotReady. A queue of 10240 bytes gives Send; 10241 gives Defer, unless it has
        /// already waited 5 s, in which case it gives Send.
        /// </summary>
        internal static Delivery Decide(ZNetPeer peer, int queued, float waited = 0f)
        {
            if (peer == null || !peer.IsReady()) return Delivery.NotReady;
            return queued <= Busy || waited >= MostWait ? Delivery.Send : Delivery.Defer;
        }

        /// <summary>
        /// Sends the package to one peer or records that it is owed.
        /// </summary>
        private static void Deliver(ZNetPeer peer, ZPackage pkg)
        {
            // The peer's entry is created here if the join postfix or Serve has not made it yet.
            Joined j = At(peer);
            float now = Time.realtimeSinceStartup;
            // The wait counts only while the peer is already owed, so a first deferral is judged
            // with 0 s waited. NotReady matches no case and leaves the peer neither sent nor owed.
            switch (Decide(peer, Queued(peer), j.Owed ? now - j.OwedAt : 0f))
            {
                case Delivery.Defer:
                    // Only the first deferral counts and stamps the time; repeated deferrals keep
                    // the original OwedAt.
                    if (!j.Owed) { deferred++; j.OwedAt = now; }
                    j.Owed = true;
                    // The package is not kept. When Serve later finds the peer can take it, it
                    // builds a fresh one with the values current then.
                    return;
                case Delivery.Send:
                    // Clearing the flag stops Serve from sending the same peer again on the next
                    // tick.
                    j.Owed = false;
                    peer.m_rpc.Invoke(Rpc, pkg);
                    sends++;
                    return;
            }
        }

        /// <summary>
        /// The bytes waiting in the peer's send queue. This is 0 when there is no socket or the
        /// call throws, so a peer whose queue can't be measured gets Send.
        /// </summary>
        private static int Queued(ZNetPeer peer)
        {
            try { return peer.m_socket?.GetSendQueueSize() ?? 0; }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Looks up or creates the peer's entry by its ZRpc, the same key Heard and Serve use.
        /// </summary>
        private static Joined At(ZNetPeer peer)
        {
            Joined j;
            if (!joined.TryGetValue(peer.m_rpc, out j)) joined[peer.m_rpc] = j = new Joined();
            return j;
        }

        /// <summary>
        /// Gives "name (host)" for logs. It uses "a player" when the name is empty, and an empty
        /// host when the socket is missing or throws.
        /// </summary>
        private static string Who(ZNetPeer peer)
        {
            string host = "";
            try { host = peer.m_socket?.GetHostName() ?? ""; } catch (Exception) { }
            return (string.IsNullOrEmpty(peer.m_playerName) ? "a player" : peer.m_playerName) + " (" + host + ")";
        }

        /// <summary>
        /// Builds the full package. Above MostBytes it rebuilds without the water network's block
        /// and counts a cut. It also updates the size counters Traffic reports.
        /// </summary>
        private static ZPackage Built()
        {
            ZPackage pkg = Package(true);
            int size = pkg.Size();
            // Strictly over 409600 bytes. A package of exactly 400 KB still carries the water
            // block.
            if (size > MostBytes)
            {
                pkg = Package(false);
                cut++;
                float now = Time.realtimeSinceStartup;
                // Logs the cut at most once a minute, while cut still counts every one.
                if (now - cutSaid > 60f)
                {
                    cutSaid = now;
                    Status.Write("settings: the package would be " + Kb(size) + ", past " + Kb(MostBytes) + ": sent without the water network's block (" + Kb(pkg.Size()) + "), so players keep the dams and kept pools as they had them");
                }
                // Measured again after the rebuild. No further cut is tried: the smaller package
                // goes whatever its size.
                size = pkg.Size();
            }
            lastBytes = size;
            peakBytes = Math.Max(peakBytes, size);
            // Integer growth of a quarter. With saidPeak 0 any package is logged; with 40000
            // logged, the next log needs more than 50000 bytes.
            if (size > saidPeak + saidPeak / 4)
            {
                saidPeak = size;
                Status.Write("settings: the package's largest yet: " + Kb(size));
            }
            return pkg;
        }

        /// <summary>
        /// The server's own records, each wrapped as a block. The order is server, weather, rain2,
        /// cofferdams, then water when asked for, then logdrive.
        /// </summary>
        internal static ZPackage Package(bool water = true)
        {
            List<KeyValuePair<string, Action<ZPackage>>> blocks = new List<KeyValuePair<string, Action<ZPackage>>>
            {
                Block("server", delegate (ZPackage b) { b.Write("0.1.6"); }),
                Block("weather", delegate (ZPackage b) { b.Write(Rain.Signature()); }),
                Block("rain2", TestRain.WriteBody),
                Block("cofferdams", Cofferdams.WriteBody)
            };
            // Only Built passes false, after the full package came out too large.
            if (water) blocks.Add(Block("water", WaterNet.WriteBody));
            blocks.Add(Block("logdrive", LogDrive.WriteBody));
            // The settings are the shared entries' current serialized values, in config order.
            return Compose(config.Where(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return Shared(e.Key); })
                .Select(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return new KeyValuePair<ConfigDefinition, string>(e.Key, e.Value.GetSerializedValue()); })
                .ToList(), blocks);
        }

        // The settings, the marker and shape, then each block in its envelope.
        internal static ZPackage Compose(IList<KeyValuePair<ConfigDefinition, string>> settings, IEnumerable<KeyValuePair<string, Action<ZPackage>>> blocks)
        {
            // Settings come first in every shape, so a reader that knows only settings reads them
            // from this package and stops.
            ZPackage pkg = new ZPackage();
            // Written as a count followed by section, key and value triples; ReadSettings reads
            // the same layout back.
            WriteSettings(pkg, settings);
            pkg.Write(Marker);
            pkg.Write(Wire);
            foreach (KeyValuePair<string, Action<ZPackage>> block in blocks)
            {
                ZPackage body = new ZPackage();
                // Each body is written into its own package first, so its length is known. A
                // reader can then skip a block it doesn't know as one unit.
                block.Value(body);
                byte[] bytes = body.GetArray();
                // For example, a 20 KB water body goes as "water/gz" with compressed bytes, while
                // a 5 KB body goes as plain "water".
                bool zip = bytes.Length > ZipOver;
                pkg.Write(zip ? block.Key + Zipped : block.Key);
                // Written as a length-prefixed byte array, which Read takes back whole with
                // ReadPackage.
                pkg.Write(zip ? Utils.Compress(bytes) : bytes);
            }
            return pkg;
        }

        /// <summary>
        /// Writes the count first; the caller's order is kept as given.
        /// </summary>
        private static void WriteSettings(ZPackage pkg, IList<KeyValuePair<ConfigDefinition, string>> shared)
        {
            pkg.Write(shared.Count);
            foreach (KeyValuePair<ConfigDefinition, string> s in shared)
            {
                pkg.Write(s.Key.Section);
                pkg.Write(s.Key.Key);
                pkg.Write(s.Value);
            }
        }

        /// <summary>
        /// Reads every triple the count promises, including unshared ones, so the position ends
        /// after the settings; it keeps only the shared ones. If a key repeats, the last value
        /// wins.
        /// </summary>
        internal static Dictionary<ConfigDefinition, string> ReadSettings(ZPackage pkg)
        {
            Dictionary<ConfigDefinition, string> values = new Dictionary<ConfigDefinition, string>();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string section = pkg.ReadString();
                string key = pkg.ReadString();
                string value = pkg.ReadString();
                ConfigDefinition d = new ConfigDefinition(section, key);
                // Unshared keys a server sends are dropped here, so a player's own look-and-sound
                // settings never follow the server.
                if (Shared(d)) values[d] = value;
            }
            return values;
        }

        /// <summary>
        /// Throttled to once per second of real time by nextTick.
        /// </summary>
        internal static void Tick(float now)
        {
            if (now < nextTick) return;
            nextTick = now + 1f;
            ZNet net = ZNet.instance;
            // Without ZNet there is no connection. The per-server state on both sides is reset so
            // the next server starts fresh; held values are put back by Check, not here.
            if (net == null)
            {
                joined.Clear();
                heard = -1;
                serverVersion = null;
                joinedAt = -1f;
                told = false;
                helloOn = null;
                // Cleared so a block that was unreadable from one server is reported again for the
                // next.
                broken.Clear();
                return;
            }
            try
            {
                // Serve runs only on a server and Follow only on a client, so one process never
                // does both.
                if (net.IsServer()) Serve(net, now);
                else Follow(net, now);
            }
            catch (Exception e) { Status.Write("settings: the connections' check failed (" + e.GetBaseException().Message + ")"); }
        }

        /// <summary>
        /// Sends to owed peers and warns any ready, spawned peer that has said no hello within
        /// HelloWait.
        /// </summary>
        private static void Serve(ZNet net, float now)
        {
            List<ZNetPeer> peers = net.GetPeers();
            // Gone connections are collected into a list first, because removing from the
            // dictionary while enumerating its keys would throw.
            if (joined.Count > 0)
                foreach (ZRpc gone in joined.Keys.Where(delegate (ZRpc r) { return !peers.Exists(delegate (ZNetPeer p) { return p.m_rpc == r; }); }).ToList())
                    joined.Remove(gone);
            // Built lazily, at most once per tick, and shared by every owed peer that can take it
            // now.
            ZPackage pkg = null;
            foreach (ZNetPeer peer in peers)
            {
                if (!peer.IsReady()) continue;
                Joined j = At(peer);
                // Covers a peer that became ready without passing through the join postfix; the
                // hello wait then runs from this tick.
                if (j.Since < 0f) j.Since = now;
                // Only owed peers are retried. Deliver measures the queue again and makes its own
                // decision.
                if (j.Owed && Decide(peer, Queued(peer), now - j.OwedAt) == Delivery.Send)
                {
                    if (pkg == null) pkg = Built();
                    Deliver(peer, pkg);
                }
                // A peer counts as spawned once its character ID is set, so the wait can pass
                // before spawning without any warning.
                if (Warn(true, !peer.m_characterID.IsNone(), j.Version, now - j.Since, j.Told))
                {
                    j.Told = true;
                    // Shown on that player's screen through the routed ShowMessage RPC, in the
                    // centre message style.
                    ZRoutedRpc.instance?.InvokeRoutedRPC(peer.m_uid, "ShowMessage", new object[] { (int)MessageHud.MessageType.Center, NoHello });
                    Status.Write(string.Format("settings: {0} said no hello in {1:0} s: an older Dalvavo (0.1.2) or none, so its water differs from the server's; told on screen", Who(peer), HelloWait));
                }
            }
        }

        /// <summary>
        /// The text the server shows a player that never said hello.
        /// </summary>
        private static string NoHello
        {
            get { return "This server runs Dalvavo 0.1.6. Your game has an older Dalvavo or none, so your water will differ from everyone else's: install Dalvavo 0.1.6."; }
        }

        /// <summary>
        /// Server side: takes a client's hello and records its version on the connection's entry.
        /// </summary>
        private static void Heard(ZRpc rpc, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            // Clients ignore hellos, as do connections with no ready peer behind them.
            if (net == null || !net.IsServer() || rpc == null) return;
            ZNetPeer peer = net.GetPeers().Find(delegate (ZNetPeer p) { return p.m_rpc == rpc; });
            if (peer == null || !peer.IsReady()) return;
            string version;
            // An empty or malformed hello still counts as a hello, with the version recorded as
            // "?".
            try { version = pkg.ReadString(); }
            catch (Exception) { version = "?"; }
            Joined j = At(peer);
            // The first hello wins, so a client that repeats it is logged only once.
            if (j.Version != null) return;
            j.Version = version;
            // Versions compare as exact strings; anything other than the server's own string is
            // logged as differing.
            Status.Write(version == "0.1.6"
                ? "settings: " + Who(peer) + " has Dalvavo " + version
                : "settings: " + Who(peer) + " has Dalvavo " + version + ", the server 0.1.6: its water may differ (it's told so)");
        }

        /// <summary>
        /// Client side: once the server peer is ready, starts the join clock and tells the player
        /// once if the server differs.
        /// </summary>
        private static void Follow(ZNet net, float now)
        {
            ZNetPeer server = net.GetServerPeer();
            if (server == null || !server.IsReady()) return;
            // The clock starts at the first tick the server is ready and keeps running through
            // later ticks.
            if (joinedAt < 0f) joinedAt = now;
            // With no local player there is nobody to see the message yet. The clock still runs,
            // so the message can come right after spawning.
            if (told || Player.m_localPlayer == null) return;
            // Null means nothing to say yet, or nothing to say at all.
            string word = ServerWord(heard, serverVersion, "0.1.6", now - joinedAt);
            if (word == null) return;
            // Set before showing, so the player is told once per server.
            told = true;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, word, 0, null, false, true);
            global::Console.instance?.AddString("Dalvavo: " + word);
            Status.Write("settings: " + word);
        }

        /// <summary>
        /// Client side: reads the server's package, follows its settings, takes its records and
        /// says hello. A server receiving this RPC ignores it.
        /// </summary>
        private static void Receive(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            try
            {
                Word w = Read(pkg);
                int defaulted;
                // Complete fills in what the server left out before Hold applies it, so every
                // shared key follows the server.
                Hold(Complete(w.Settings, config, out defaulted), true, defaulted);
                // Shape 0 means no envelopes, i.e. an older server. ServerWord uses this to pick
                // its message.
                heard = w.Shape > 0 ? 1 : 0;
                serverVersion = w.Version;
                // Records are taken after the settings, so each owner sees the server's settings
                // already applied.
                Take(w);
                // The hello goes once per connection. A resent package, e.g. a Broadcast, doesn't
                // repeat it, while a new connection gets one again.
                if (w.Shape > 0 && helloOn != rpc)
                {
                    helloOn = rpc;
                    ZPackage hello = new ZPackage();
                    hello.Write("0.1.6");
                    rpc.Invoke(HelloRpc, hello);
                }
                // A later shape is reported once per server, using a reserved entry in the broken
                // set.
                if (w.Shape > 1 && broken.Add("(envelopes)"))
                    Status.Write(string.Format("settings: the server's package is a later shape ({0}): its settings taken, its blocks not", w.Shape));
                // Each unreadable tag is reported once per server, however many packages repeat
                // it.
                foreach (string tag in w.Broken)
                    if (broken.Add(tag)) Status.Write("settings: the server's " + tag + " block couldn't be read: as it was here");
            }
            catch (Exception e) { Status.Write("settings: the server's package couldn't be read (" + e.GetBaseException().Message + ")"); }
        }

        /// <summary>
        /// Applies each record group the package carried. A group that is absent or unreadable
        /// stays null in the Word and leaves the client's own records alone.
        /// </summary>
        private static void Take(Word w)
        {
            // Each group is tried separately, so one owner throwing doesn't stop the groups after
            // it.
            void One(string what, Action take)
            {
                try { take(); }
                catch (Exception e) { Status.Write("settings: the server's " + what + " couldn't be taken (" + e.GetBaseException().Message + ")"); }
            }
            // The weather signature is only stored, outside One, so it is never reported as not
            // taken.
            if (w.Weather != null) Rain.ServerSignature = w.Weather;
            // Rain is true only when its block parsed, so a missing test rain block leaves the
            // client's test rain alone.
            if (w.Rain) One("test rain", delegate { TestRain.Take(w.RainFrom, w.RainPulse, w.RainTo); });
            if (w.Coffers != null) One("cofferdams", delegate { Cofferdams.Take(w.Coffers); });
            if (w.Water != null) One("dams and kept pools", delegate { WaterNet.Take(w.Water); });
            if (w.Barriers != null) One("log drive's barriers", delegate { LogDrive.Take(w.Barriers); });
        }

        // Follows the server's values; the client's own are kept for leaving.
        private static void Hold(Dictionary<ConfigDefinition, string> values, bool say, int defaulted = 0)
        {
            // Same only if both the count and every value match, so a repeated identical package
            // logs nothing.
            bool same = held != null && held.Count == values.Count
                && values.All(delegate (KeyValuePair<ConfigDefinition, string> v) { string h; return held.TryGetValue(v.Key, out h) && h == v.Value; });
            // Snapshots the client's own values only on the first Hold. Later packages must not
            // overwrite it, or leaving would restore the server's values.
            if (own == null)
                own = config.Where(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return Shared(e.Key); })
                    .ToDictionary(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return e.Key; }, delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return e.Value.GetSerializedValue(); });
            // Replaced whole: a key dropped from a later package is no longer forced, but keeps
            // the last value applied.
            held = values;
            Apply();
            if (!same && say)
                Status.Write(string.Format("settings: following the server's ({0} shared{1})", values.Count, defaulted > 0 ? string.Format("; {0} it doesn't send held at their defaults", defaulted) : ""));
        }

        /// <summary>
        /// Writes the held values into the live entries.
        /// </summary>
        private static void Apply()
        {
            if (held == null) return;
            // Saving is switched off first, so the server's values change this run without being
            // written to the player's file.
            config.SaveOnConfigSet = false;
            foreach (KeyValuePair<ConfigDefinition, string> h in held)
                if (config.ContainsKey(h.Key)) config[h.Key].SetSerializedValue(h.Value);
        }

        // The config file was read again: its values are the client's own,
        // and the server's are held again over them.
        internal static void Reloaded()
        {
            // Only matters while following; otherwise the reload simply stands.
            if (held == null) return;
            // The file was just read, so its values are the player's own. They are snapshotted
            // again before the server's are laid back over them.
            own = config.Where(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return Shared(e.Key); })
                .ToDictionary(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return e.Key; }, delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return e.Value.GetSerializedValue(); });
            Apply();
        }

        /// <summary>
        /// Leaves the server's values once ZNet is gone. Saving stays off until then.
        /// </summary>
        internal static void Check()
        {
            if (held == null || ZNet.instance != null) return;
            // Here the player is told in the log that their own values are back.
            GiveBack(true);
        }

        /// <summary>
        /// Puts the player's values back, then saves once. Hold sets own whenever it sets held, so
        /// own is filled whenever this runs from Check.
        /// </summary>
        private static void GiveBack(bool say)
        {
            foreach (KeyValuePair<ConfigDefinition, string> o in own)
                if (config.ContainsKey(o.Key)) config[o.Key].SetSerializedValue(o.Value);
            held = null;
            own = null;
            config.SaveOnConfigSet = true;
            // The saved file holds the player's own values. In SelfTest this also drops the
            // carried-over Undertow line.
            config.Save();
            if (say) Status.Write("settings: back to our own");
        }

        /// <summary>
        /// What Read makes of a package. A null field means the block was absent, unknown or
        /// unreadable; Take applies only the filled ones.
        /// </summary>
        internal sealed class Word
        {
            public Dictionary<ConfigDefinition, string> Settings;
            public int Shape;
            public string Version, Weather;
            public bool Rain;
            /// <summary>
            /// -1 stays in place when no rain block was read.
            /// </summary>
            public long RainFrom = -1, RainTo = -1;
            public float RainPulse;
            public List<Cofferdams.Enclosure> Coffers;
            public List<WaterEntry> Water;
            public LogDrive.Barrier[] Barriers;
            /// <summary>
            /// Tags lists every envelope tag as it arrived, including any "/gz". Skipped lists the
            /// unknown tags, Broken the tags whose bodies failed.
            /// </summary>
            public readonly List<string> Tags = new List<string>(), Skipped = new List<string>(), Broken = new List<string>();
        }

        // One envelope: its tag and the writer of its body.
        internal static KeyValuePair<string, Action<ZPackage>> Block(string tag, Action<ZPackage> body) { return new KeyValuePair<string, Action<ZPackage>>(tag, body); }
        /// <summary>
        /// Lets the checks send any version string as the server block.
        /// </summary>
        internal static KeyValuePair<string, Action<ZPackage>> ServerBlock(string version) { return Block("server", delegate (ZPackage b) { b.Write(version); }); }
        /// <summary>
        /// The weather block the checks send; RoundTrip and X49Package expect Weather to come back
        /// as this exact string.
        /// </summary>
        internal static KeyValuePair<string, Action<ZPackage>> WeatherBlock() { return Block("weather", delegate (ZPackage b) { b.Write("sig-1"); }); }
        /// <summary>
        /// Rain 1234, 0.75 and 1235, exactly the values RainKept looks for.
        /// </summary>
        internal static KeyValuePair<string, Action<ZPackage>> RainBlock() { return Block("rain2", delegate (ZPackage b) { TestRain.WriteBody(b, 1234L, 0.75f, 1235L); }); }
        /// <summary>
        /// Copies the bytes into a new package, so reading starts at position 0 instead of wherever
        /// the writer stopped.
        /// </summary>
        internal static Word Reread(ZPackage p) { return Read(new ZPackage(p.GetArray())); }
        /// <summary>
        /// Matches the two barriers NetTest builds, by count and a few distinguishing fields.
        /// </summary>
        internal static bool BarriersKept(Word w) { return w.Barriers != null && w.Barriers.Length == 2 && w.Barriers[1].Id == 4 && w.Barriers[1].Dam && w.Barriers[0].Mesh == 0.2f && w.Barriers[1].Half == 6f; }
        /// <summary>
        /// Floats compare exactly here; they are written and read back without arithmetic.
        /// </summary>
        internal static bool RainKept(Word w) { return w.Rain && w.RainFrom == 1234L && w.RainTo == 1235L && w.RainPulse == 0.75f; }

        /// <summary>
        /// The network checks' fixtures and their report. pass drops to false on the first FAIL and
        /// never recovers.
        /// </summary>
        private sealed class NetCheck
        {
            // The settings the test packages carry.
            public List<KeyValuePair<ConfigDefinition, string>> settings;
            /// <summary>
            /// The one cofferdam the checks send; CoffersKept compares what comes back against it.
            /// </summary>
            public Cofferdams.Enclosure coffer;
            public List<WaterEntry> water;
            public LogDrive.Barrier[] barriers;
            /// <summary>
            /// The list the cofferdam writers take, holding only coffer.
            /// </summary>
            public List<Cofferdams.Enclosure> sent;
            public List<string> lines;
            public bool pass;
            /// <summary>
            /// Adds one indented PASS or FAIL line and folds the result into pass.
            /// </summary>
            internal void Line(bool ok, string text) { pass &= ok; lines.Add("  " + (ok ? "PASS" : "FAIL") + "  " + text); }
            /// <summary>
            /// An exception becomes a FAIL line naming the check, and NetTest goes on to the next
            /// check.
            /// </summary>
            internal void Try(string what, Action run) { try { run(); } catch (Exception e) { Line(false, what + ": couldn't be tried (" + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message + ")"); } }
            /// <summary>
            /// The block writers read the fixtures when Compose calls them, not when the block is
            /// made.
            /// </summary>
            internal KeyValuePair<string, Action<ZPackage>> CoffersBlock() { return Block("cofferdams", delegate (ZPackage b) { Cofferdams.WriteBody(b, this.sent); }); }
            internal KeyValuePair<string, Action<ZPackage>> WaterBlock() { return Block("water", delegate (ZPackage b) { WaterNet.WriteBody(b, this.water); }); }
            internal KeyValuePair<string, Action<ZPackage>> BarriersBlock() { return Block("logdrive", delegate (ZPackage b) { LogDrive.WriteBody(b, this.barriers); }); }
            // The same records written the inline way, as x49z wrote them.
            internal ZPackage Inline(Action<ZPackage> between)
            {
                // The inline layout in the order ReadX49 reads it. The rain body goes as one byte
                // array, and the cofferdams' extra data comes after the log drive.
                ZPackage p = new ZPackage(); ConfigSync.WriteSettings(p, this.settings);
                p.Write("weather"); p.Write("sig-1"); p.Write("rain2");
                ZPackage rain = new ZPackage(); TestRain.WriteBody(rain, 1234L, 0.75f, 1235L); p.Write(rain);
                // Extra fields land just before the cofferdams, where an inline reader has no
                // length to skip them by.
                if (between != null) between(p);
                Cofferdams.Write(p, this.sent);
                p.Write("water"); WaterNet.WriteBody(p, this.water);
                LogDrive.Write(p, this.barriers);
                Cofferdams.WriteMore(p, this.sent);
                return p;
            }
            /// <summary>
            /// Checks one cofferdam with Id 7 and a handful of its fields, including its four
            /// inside cells.
            /// </summary>
            internal bool CoffersKept(Word w) { return w.Coffers != null && w.Coffers.Count == 1 && w.Coffers[0].Id == 7 && w.Coffers[0].Fill == this.coffer.Fill && w.Coffers[0].Pond == this.coffer.Pond && w.Coffers[0].Gap == this.coffer.Gap && w.Coffers[0].InZ == this.coffer.InZ && w.Coffers[0].BrokenAt == this.coffer.BrokenAt && w.Coffers[0].Inside.SequenceEqual(this.coffer.Inside); }
            /// <summary>
            /// The second entry is judged only by kind 99 and its 300-byte length: a kind unknown
            /// here must still come through.
            /// </summary>
            internal bool WaterKept(Word w) { return w.Water != null && w.Water.Count == 2 && w.Water[0].Kind == this.water[0].Kind && w.Water[0].Key.Value == this.water[0].Key.Value && w.Water[0].Payload.SequenceEqual(this.water[0].Payload) && w.Water[1].Kind == 99 && w.Water[1].Payload.Length == 300; }
            /// <summary>
            /// Exactly the two fixture settings, with matching values.
            /// </summary>
            internal bool SettingsKept(Dictionary<ConfigDefinition, string> got) { return got.Count == 2 && this.settings.All(delegate (KeyValuePair<ConfigDefinition, string> s) { string v; return got.TryGetValue(s.Key, out v) && v == s.Value; }); }
            /// <summary>
            /// The record groups that didn't come back, comma separated; empty when all four
            /// survived.
            /// </summary>
            internal string Lost(Word w) { return string.Join(", ", new[] { (Gone: !ConfigSync.RainKept(w), Said: "test rain"), (Gone: !this.CoffersKept(w), Said: "cofferdams"), (Gone: !this.WaterKept(w), Said: "water"), (Gone: !ConfigSync.BarriersKept(w), Said: "log drive") }.Where(l => l.Gone).Select(l => l.Said)); }

            /// <summary>
            /// Every block through Compose and Read. It also checks the reader ends exactly at the
            /// last byte, so nothing is left unread or over-read.
            /// </summary>
            internal void RoundTrip()
            {
                ZPackage pkg = ConfigSync.Compose(this.settings, new[] { ConfigSync.ServerBlock("0.1.3"), ConfigSync.WeatherBlock(), ConfigSync.RainBlock(), this.CoffersBlock(), this.WaterBlock(), this.BarriersBlock() });
                ZPackage back = new ZPackage(pkg.GetArray());
                Word w = ConfigSync.Read(back);
                this.Line(w.Shape == 1 && this.SettingsKept(w.Settings) && w.Version == "0.1.3" && w.Weather == "sig-1" && ConfigSync.RainKept(w) && this.CoffersKept(w) && this.WaterKept(w) && ConfigSync.BarriersKept(w) && w.Skipped.Count == 0 && w.Broken.Count == 0 && back.GetPos() == back.Size(),
                    string.Format("(n1) every block through its writer and back ({0} bytes): settings, server {1}, weather, test rain, a cofferdam (its fill and pond inline), ", pkg.Size(), w.Version)
                    + string.Format("water entries {0} (one of a kind this game doesn't know, kept for its providers to pass over), barriers {1}; read to its last byte {2}", w.Water?.Count ?? -1, w.Barriers?.Length ?? -1, back.GetPos() == back.Size())
                    + (this.Lost(w).Length > 0 ? "; LOST: " + this.Lost(w) : ""));
                // A copy of the fixtures with a third entry, so the check doesn't change h.water
                // for later checks.
                List<WaterEntry> big = new List<WaterEntry>(this.water);
                // 20000 payload bytes cycling 0 to 6 push the water body past ZipOver, so Compose
                // must compress it.
                big.Add(new WaterEntry { Kind = 10, Key = WaterKey.Of("KP", 9), Id = 3, Payload = Enumerable.Range(0, 20000).Select(delegate (int k) { return (byte)(k % 7); }).ToArray() });
                ZPackage zipped = ConfigSync.Compose(this.settings, new[] { ConfigSync.RainBlock(), ConfigSync.Block("water", delegate (ZPackage b) { WaterNet.WriteBody(b, big); }), this.BarriersBlock() });
                Word z = ConfigSync.Reread(zipped);
                // The tag list shows the raw "water/gz", proving the block went compressed and was
                // unpacked by name.
                this.Line(z.Tags.SequenceEqual(new[] { "rain2", "water/gz", "logdrive" }) && z.Water != null && z.Water.Count == 3 && z.Water[2].Payload.SequenceEqual(big[2].Payload) && ConfigSync.RainKept(z) && ConfigSync.BarriersKept(z),
                    string.Format("(n1) a water block over {0} bytes goes gzipped ({1}; the package {2} bytes for a 20 KB entry) and reads back whole", ZipOver, string.Join(", ", z.Tags), zipped.Size()));
            }
            /// <summary>
            /// Three packages: unknown blocks mid-stream and at the end; cofferdams in shape 3; and
            /// an empty server block plus a cofferdams body cut short.
            /// </summary>
            internal void UnknownBlocks()
            {
                KeyValuePair<string, Action<ZPackage>> pondweed = ConfigSync.Block("pondweed", delegate (ZPackage b) { b.Write(42); b.Write("a later server's own"); b.Write(new byte[57]); });
                Word later = ConfigSync.Reread(ConfigSync.Compose(this.settings, new[] { ConfigSync.ServerBlock("0.1.4"), ConfigSync.WeatherBlock(), ConfigSync.RainBlock(), pondweed, this.CoffersBlock(), this.WaterBlock(), this.BarriersBlock(), ConfigSync.Block("tail", delegate (ZPackage b) { b.Write(1.5f); }) }));
                // The cofferdams body starts with 3 here, and the check expects it left out
                // without being reported broken, with the blocks after it read.
                Word shaped = ConfigSync.Reread(ConfigSync.Compose(this.settings, new[] { ConfigSync.RainBlock(), ConfigSync.Block("cofferdams", delegate (ZPackage b) { b.Write(3); b.Write(1); b.Write(new byte[40]); }), this.WaterBlock(), this.BarriersBlock() }));
                // An empty server body can't yield a string, so "server" is expected in Broken.
                // The short cofferdams body is expected to leave Coffers null without being
                // listed.
                Word cut = ConfigSync.Reread(ConfigSync.Compose(this.settings, new[] { ConfigSync.Block("server", delegate (ZPackage b) { }), ConfigSync.RainBlock(), ConfigSync.Block("cofferdams", delegate (ZPackage b) { b.Write(2); b.Write(5); b.Write(7); }), this.WaterBlock(), this.BarriersBlock() }));
                bool envelopes = ConfigSync.RainKept(later) && this.CoffersKept(later) && this.WaterKept(later) && ConfigSync.BarriersKept(later) && later.Skipped.SequenceEqual(new[] { "pondweed", "tail" }) && later.Broken.Count == 0
                    && shaped.Coffers == null && this.WaterKept(shaped) && ConfigSync.BarriersKept(shaped) && shaped.Broken.Count == 0
                    && cut.Version == null && cut.Broken.SequenceEqual(new[] { "server" }) && cut.Coffers == null && ConfigSync.RainKept(cut) && this.WaterKept(cut) && ConfigSync.BarriersKept(cut);
                // The same unknown field in the inline layout. The check requires the cofferdams,
                // water and barriers to be lost, showing inline has no way to skip.
                Word inlineAdded = ConfigSync.Reread(this.Inline(delegate (ZPackage p) { p.Write("pondweed"); p.Write(42); }));
                // Inline with the cofferdams' shape patched to 3; the check expects the records
                // after it to be lost as well.
                Word inlineShaped = ConfigSync.ReadShaped(this.Inline(delegate (ZPackage p) { }), 3);
                bool inlineLost = !this.CoffersKept(inlineAdded) && !this.WaterKept(inlineAdded) && !ConfigSync.BarriersKept(inlineAdded) && inlineShaped.Coffers == null && !this.WaterKept(inlineShaped) && !ConfigSync.BarriersKept(inlineShaped);
                // Passes only when the envelopes survive and both inline cases lose data. Without
                // the loss, the comparison would show nothing.
                this.Line(envelopes && inlineLost, "(n2) blocks a later server adds are skipped whole (" + string.Join(", ", later.Skipped) + "), every block after them read; cofferdams in a later shape (3): those alone left out, the water and log drive after them read (" + (this.WaterKept(shaped) && ConfigSync.BarriersKept(shaped) ? "whole" : "LOST") + "); an empty server block and a cofferdams body cut short: " + string.Join(", ", cut.Broken) + " said unreadable, the cofferdams left out, the rest read (" + (ConfigSync.RainKept(cut) && this.WaterKept(cut) && ConfigSync.BarriersKept(cut) ? "whole" : "LOST") + "). x49z's way (inline): a block added before the cofferdams loses " + this.Lost(inlineAdded) + "; cofferdams in shape 3 lose " + this.Lost(inlineShaped) + " (" + (inlineLost ? "fails there, as it should" : "NOT LOST: the check proves nothing") + ")");
            }
            /// <summary>
            /// How readers that know less handle an envelope package: ReadSettings alone, then the
            /// inline reader after the settings.
            /// </summary>
            internal void OlderReaders()
            {
                ZPackage pkg = ConfigSync.Compose(this.settings, new[] { ConfigSync.ServerBlock("0.1.3"), ConfigSync.WeatherBlock(), ConfigSync.RainBlock(), this.CoffersBlock(), this.WaterBlock(), this.BarriersBlock() });
                Dictionary<ConfigDefinition, string> old = ConfigSync.ReadSettings(new ZPackage(pkg.GetArray()));
                ZPackage x49 = new ZPackage(pkg.GetArray());
                // Reads the settings first, leaving the position where ReadX49 starts.
                Word w = new Word { Settings = ConfigSync.ReadSettings(x49) };
                // The next string is the marker, not "weather", so the inline readers are expected
                // to take nothing from what follows.
                ConfigSync.ReadX49(x49, w);
                bool nothing = w.Weather == null && !w.Rain && w.Coffers == null && w.Water == null && w.Barriers == null;
                this.Line(this.SettingsKept(old) && this.SettingsKept(w.Settings) && nothing, string.Format("(n3) this package read by 0.1.2 (the settings, {0}, then it stops) and by x49z (the settings, {1}; then its inline readers find {2}: ", old.Count, w.Settings.Count, nothing ? "nothing, misread nothing" : "SOMETHING") + "an x49 build on a 0.1.3 server follows the settings alone and keeps its own records)");
            }
            /// <summary>
            /// An inline package read by Read takes the shape 0 path; a package with settings only
            /// yields settings and no records.
            /// </summary>
            internal void X49Package()
            {
                ZPackage pkg = this.Inline(null);
                ZPackage back = new ZPackage(pkg.GetArray());
                Word w = ConfigSync.Read(back);
                ZPackage plain = new ZPackage();
                ConfigSync.WriteSettings(plain, this.settings);
                Word old = ConfigSync.Reread(plain);
                this.Line(w.Shape == 0 && this.SettingsKept(w.Settings) && w.Weather == "sig-1" && ConfigSync.RainKept(w) && this.CoffersKept(w) && this.WaterKept(w) && ConfigSync.BarriersKept(w) && back.GetPos() == back.Size()
                    && old.Shape == 0 && this.SettingsKept(old.Settings) && old.Weather == null && !old.Rain && old.Coffers == null && old.Water == null && old.Barriers == null,
                    string.Format("(n4) an x49z server's package ({0} bytes) read whole the way x49z read it{1}, the cofferdams' fill and pond from its end; ", pkg.Size(), this.Lost(w).Length > 0 ? " (LOST: " + this.Lost(w) + ")" : "")
                    + string.Format("a 0.1.2 server's: its {0} settings, no blocks (nothing changes here for them)", old.Settings.Count));
            }
            internal void Peers()
            {
                // Built without running a constructor, so every field keeps its default. This one
                // has no uid, and Decide is expected to find it not ready.
                ZNetPeer refused = (ZNetPeer)FormatterServices.GetUninitializedObject(typeof(ZNetPeer));
                ZNetPeer admitted = (ZNetPeer)FormatterServices.GetUninitializedObject(typeof(ZNetPeer));
                // A uid of 42 makes this peer the one expected to be ready.
                admitted.m_uid = 42L;
                Delivery refusedNow = ConfigSync.Decide(refused, 0, 0f);
                Delivery none = ConfigSync.Decide(null, 0, 0f);
                Delivery admittedNow = ConfigSync.Decide(admitted, 0, 0f);
                // Exactly Busy bytes still sends; Busy + 1 defers until MostWait has passed.
                Delivery atBusy = ConfigSync.Decide(admitted, Busy, 0f);
                Delivery over = ConfigSync.Decide(admitted, Busy + 1, 0f);
                Delivery overLong = ConfigSync.Decide(admitted, Busy + 1, MostWait);
                Delivery refusedLater = ConfigSync.Decide(refused, Busy + 1, MostWait);
                this.Line(refusedNow == Delivery.NotReady && none == Delivery.NotReady && admittedNow == Delivery.Send && atBusy == Delivery.Send && over == Delivery.Defer && overLong == Delivery.Send && refusedLater == Delivery.NotReady,
                    string.Format("(n5) a peer RPC_PeerInfo refused (wrong password, banned, full: no uid): {0} (after waiting too: {1}); none: {2}; one let in: {3}; its queue at {4} bytes: {5}, one over: {6} ", refusedNow, refusedLater, none, admittedNow, Busy, atBusy, over)
                    + string.Format("(sent once it drains), still over after {0:0} s: {1}", MostWait, overLong));
            }
            internal void Hello()
            {
                // 16 s with no hello, spawned and not yet told: the one case expected to warn.
                bool toldLate = ConfigSync.Warn(true, true, null, 16f, false);
                // Each false case changes one input: 14 s, a hello given, already told, not
                // spawned, not ready.
                bool notTold = !ConfigSync.Warn(true, true, null, 14f, false) && !ConfigSync.Warn(true, true, "0.1.3", 60f, false) && !ConfigSync.Warn(true, true, null, 60f, true) && !ConfigSync.Warn(true, false, null, 60f, false) && !ConfigSync.Warn(false, true, null, 60f, false);
                // Nothing heard: null at 19 s, a message at 21 s.
                string none = ConfigSync.ServerWord(-1, null, "0.1.3", 21f);
                string early = ConfigSync.ServerWord(-1, null, "0.1.3", 19f);
                string older = ConfigSync.ServerWord(0, null, "0.1.3", 1f);
                // The same version on both sides gives null: nothing is shown.
                string same = ConfigSync.ServerWord(1, "0.1.3", "0.1.3", 1f);
                string newer = ConfigSync.ServerWord(1, "0.1.4", "0.1.3", 1f);
                bool words = none != null && none.Contains("doesn't run Dalvavo") && early == null && older != null && older.Contains("older Dalvavo") && same == null && newer != null && newer.Contains("0.1.4");
                this.Line(toldLate && notTold && words,
                    string.Format("(n6) no hello {0:0} s after joining, spawned: told ({1}); not before {2:0} s, not with a hello, not twice, not before spawning, not refused ones ({3}). ", 16f, toldLate, HelloWait, notTold)
                    + string.Format("A player's game: no package {0:0} s after joining: \"{1}\"; settings alone: \"{2}\"; 0.1.4: \"{3}\"; the same version: {4}", 21f, none, older, newer, same == null ? "nothing" : same));
            }
            /// <summary>
            /// Runs the Undertow and defaults check, reporting through this Line.
            /// </summary>
            internal void UnsentKeys() { ConfigSync.DefaultsTest(new Action<bool, string>(this.Line)); }
            internal void SizesCheck() { ConfigSync.Sizes(new Action<bool, string>(this.Line)); }
        }
        /// <summary>
        /// Runs every offline network check in order and returns whether all passed; lines collects
        /// the report.
        /// </summary>
        internal static bool NetTest(List<string> lines)
        {
            // The packages a dedicated server and a client build, checked offline.
            NetCheck h = new NetCheck();
            // pass starts true and only Line can lower it.
            h.lines = lines; h.pass = true;
            // Both keys are shared, so ReadSettings keeps both and SettingsKept expects exactly
            // two.
            h.settings = new List<KeyValuePair<ConfigDefinition, string>> { new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition("Currents", "RiverLevelScale"), "1.5"), new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition("Floods", "Enabled"), "true") };
            h.coffer = new Cofferdams.Enclosure { Id = 7, X0 = 1300f, Z0 = -240f, W = 4, H = 4, Inside = new bool[16], Usual = 31f, High = 31.10f, Bed = 28f, Crest = 33.3f, Area = 228f, SealedAt = 12.5, Start = -2.5f, Rate = 8.3333335E-3f, BrokenAt = 600.0, From = 2.5f, Gap = 12f, Sill = 35f, GapX = 1312f, GapZ = -230f, InX = 1320f, InZ = -230f, Fill = 26.9f, Pond = 2.5f };
            // Cells 5, 6, 9 and 10 of the 4 by 4 grid are inside: its middle 2 by 2.
            h.coffer.Inside[5] = h.coffer.Inside[6] = h.coffer.Inside[9] = h.coffer.Inside[10] = true;
            h.sent = new List<Cofferdams.Enclosure> { h.coffer };
            // Kind 1 with a 5-byte payload, and kind 99 with 300 zero bytes that WaterKept checks
            // by length alone.
            h.water = new List<WaterEntry> { new WaterEntry { Kind = 1, Key = WaterKey.Of("DM", 1, 2, 3), Id = 1, Payload = new byte[] { 1, 2, 3, 4, 5 } }, new WaterEntry { Kind = 99, Key = WaterKey.Of("ZZ", 4), Id = 2, Payload = new byte[300] } };
            // The second barrier is Id 4, a dam with half width 6, and the first has mesh 0.2: the
            // fields BarriersKept checks.
            h.barriers = new LogDrive.Barrier[] { new LogDrive.Barrier { Id = 3, X = 10f, Z = 20f, DX = 0f, DZ = 1f, Half = 4f, Mesh = 0.2f, Dam = false }, new LogDrive.Barrier { Id = 4, X = -5f, Z = 7.5f, DX = 1f, DZ = 0f, Half = 6f, Mesh = 0f, Dam = true } };
            h.Try("(n1) round trip", new Action(h.RoundTrip));
            h.Try("(n2) unknown blocks", new Action(h.UnknownBlocks));
            h.Try("(n3) older readers", new Action(h.OlderReaders));
            h.Try("(n4) x49z's package", new Action(h.X49Package));
            h.Try("(n5) peers", new Action(h.Peers));
            h.Try("(n6) hello", new Action(h.Hello));
            h.Try("(n7) unsent keys", new Action(h.UnsentKeys));
            // Checked inline, without Try: Shared is a plain function of section and key.
            h.Line(Shared(new ConfigDefinition("Dams", "SpillRamp")) && !Shared(new ConfigDefinition("Dams", "SpillSheets")) && !Shared(new ConfigDefinition("Pools", "OwnSurface")) && Shared(new ConfigDefinition("Dams", "Enabled")) && !Shared(new ConfigDefinition("Cofferdams", "WaterMask")), "(n8) [Dams] SpillRamp shared (x49z: each player's own); SpillSheets, [Pools] OwnSurface and [Cofferdams] WaterMask each player's own");
            h.Try("(n9) sizes", new Action(h.SizesCheck));
            return h.pass;
        }

        // A server sending only the old Undertow: held alone, and held with
        // the keys it doesn't send at their defaults.
        private static void DefaultsTest(Action<bool, string> line)
        {
            // The statics this check swaps out; the finally puts them back whatever happens.
            ConfigFile saveConfig = config; var saveHeld = held; var saveOwn = own;
            string file = Path.Combine(Path.GetTempPath(), String.Format("Dalvavo-nettest-{0:N}.cfg", Guid.NewGuid()));
            try
            {
                // The scratch file isn't written on creation; only the four keys bound below exist
                // in it.
                ConfigFile scratch = new ConfigFile(file, false);
                ConfigEntry<float> strid = scratch.Bind("Currents", "Strid", 1f, "test");
                ConfigEntry<bool> floods = scratch.Bind("Floods", "Enabled", false, "test");
                ConfigEntry<bool> ramp = scratch.Bind("Dams", "SpillRamp", true, "test");
                ConfigEntry<bool> surface = scratch.Bind("Pools", "OwnSurface", true, "test");
                // Player values away from every default, so taking the server's value and
                // defaulting can each be told apart.
                strid.Value = 0.5f; floods.Value = true; ramp.Value = false; surface.Value = false;
                config = scratch; own = null; held = null;
                ZPackage pkg = new ZPackage();
                // A server that sends only the old key, Undertow, with 1.5.
                WriteSettings(pkg, new List<KeyValuePair<ConfigDefinition, string>> { new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition("Currents", "Undertow"), "1.5") });
                // Without Complete, Undertow is shared but absent from this config, so Apply sets
                // nothing: Strid stays 0.5 and the other values stay the player's.
                Hold(ReadSettings(new ZPackage(pkg.GetArray())), false);
                bool oldWay = strid.Value == 0.5f && floods.Value && !ramp.Value;
                GiveBack(false);
                int defaulted;
                // With Complete, 1.5 moves to Strid and the two unsent shared keys, Floods Enabled
                // and SpillRamp, take defaults false and true, so defaulted is 2. OwnSurface isn't
                // shared and stays false.
                Hold(Complete(ReadSettings(new ZPackage(pkg.GetArray())), scratch, out defaulted), false);
                bool taken = strid.Value == 1.5f && !floods.Value && ramp.Value && !surface.Value && defaulted == 2;
                GiveBack(false);
                // After GiveBack every value is the player's again: Strid 0.5, Floods on,
                // SpillRamp off, OwnSurface off.
                bool back = strid.Value == 0.5f && floods.Value && !ramp.Value && !surface.Value;
                line(taken && oldWay && back, "(n7) a 0.1.2 server sending [Currents] Undertow 1.5 alone: Strid " + (taken ? "1.5 (its Undertow)" : "NOT THE SERVER'S") + ", [Floods] Enabled and [Dams] SpillRamp "
                    + string.Format("at their defaults ({0} defaulted), [Pools] OwnSurface the player's own; x49z's way: Strid, Floods and SpillRamp the player's own ({1}); ", defaulted, oldWay ? "fails there, as it should" : "NOT: the check proves nothing")
                    + string.Format("left: all the player's own again ({0})", back));
            }
            finally { config = saveConfig; held = saveHeld; own = saveOwn; try { File.Delete(file); } catch (Exception) { } }
        }

        // Record sizes through the real writers, at a lived-in base's scale
        // and at the caps (16 dams, 64 kept pools, 16 cofferdams, 8 barriers,
        // 120 settings).
        private static void Sizes(Action<bool, string> line)
        {
            // A fixed seed, so the reported sizes are the same on every run.
            System.Random rnd = new System.Random(1);
            int dam = Dams.Payload(SizedDam(rnd, 130)).Length;
            int deepDam = Dams.Payload(SizedDam(rnd, 200)).Length;
            // A third dam with its gates removed, to show how much the two gates add.
            Dams.Dam gateless = SizedDam(rnd, 130);
            gateless.Gates = new Dams.Gate[0];
            int noGates = Dams.Payload(gateless).Length;
            int pool = KeptPools.Payload(SizedPool(rnd, 61, false)).Length;
            int deepPool = KeptPools.Payload(SizedPool(rnd, 200, true)).Length;
            ZPackage coffer = new ZPackage();
            Cofferdams.WriteBody(coffer, new List<Cofferdams.Enclosure> { SizedCoffer(rnd, 1) });
            // At the caps with lived-in tables: 130 dam rows, 61 pool rows, 4 pools moving.
            var usual = Weigh(130, 61, 4, new System.Random(2));
            // At the caps with every table at its deepest: 200 rows each and all 64 pools moving.
            var deepest = Weigh(200, 200, 64, new System.Random(3));
            // Passes only when the deepest package is under MostBytes; the other figures are
            // reported, not judged.
            line(deepest.Sent < MostBytes, "(n9) EST, records made at a lived-in base's sizes through the real writers: a dam with a 3 m wall " + Kb(dam) + " with two gates (" + Kb(noGates) + " without; " + Kb(deepDam) + " with "
                + string.Format("the deepest tables), a kept pool 3 m deep {0} ({1} with the deepest table and its course), a cofferdam 20 m across {2} bytes. At the caps (16 dams, 64 kept pools, ", Kb(pool), Kb(deepPool), coffer.Size())
                + string.Format("16 cofferdams, 8 barriers, 120 settings): {0} sent, the water block gzipped ({1} plain: dams {2}, pools {3}), {4:0.00} s of ", Kb(usual.Sent), Kb(usual.Plain), Kb(usual.DamBytes), Kb(usual.PoolBytes), usual.Sent / 153600d)
                + string.Format("Valheim's send rate; every table at its deepest: {0} sent ({1} plain), {2:0.00} s, ", Kb(deepest.Sent), Kb(deepest.Plain), deepest.Sent / 153600d)
                + (deepest.Sent > MostBytes ? "PAST " + Kb(MostBytes) : "under " + Kb(MostBytes)) + " (the made-up tables carry noise, so they gzip worse than a world's smooth ones may)");
        }

        /// <summary>
        /// A dam whose tables have the given row count, with random noise added so the sizes aren't
        /// flattered by repetition.
        /// </summary>
        private static Dams.Dam SizedDam(System.Random rnd, int rows)
        {
            StorageCurve curve = new StorageCurve { H0 = 30f, Dh = 0.05f, V = new float[rows], A = new float[rows], Out = new float[rows] };
            for (int i = 0; i < rows; i++)
            {
                curve.V[i] = 9000f * i * 0.05f + (float)rnd.NextDouble();
                curve.A[i] = 9000f + i * 13.7f + (float)rnd.NextDouble();
                curve.Out[i] = i * 0.731f + (float)rnd.NextDouble();
            }
            byte[] depth = new byte[32 * 32];
            for (int z = 0; z < 32; z++)
                for (int x = 0; x < 32; x++)
                {
                    float r = (float)Math.Sqrt((x - 16) * (x - 16) + (z - 16) * (z - 16));
                    // Cells farther than 15 from the centre get 255; the rest get a row scaled by
                    // distance plus 0 to 2 jitter, capped at rows - 1. With rows 130, a cell 8
                    // away lands on row 65, 66 or 67.
                    depth[z * 32 + x] = r > 15f ? (byte)255 : (byte)Math.Min(rows - 1, (int)(r * rows / 16f + rnd.Next(3)));
                }
            Dams.Dam dam = new Dams.Dam
            {
                BX0 = 0f, BZ0 = 0f, BW = 48, BH = 16,
                Wall = new bool[48 * 16], Below = new bool[48 * 16],
                RunLevel = new float[6], RunWidth = new float[6], RunX = new float[6], RunZ = new float[6],
                Pool = new Storage { X0 = -64f, Z0 = 0f, W = 32, H = 32, E = depth, Curve = curve, T = 100.0, V = 5000f, Q = 3f },
                Reach = curve.Out.Select(delegate (float v) { return v + (float)rnd.NextDouble(); }).ToArray(),
                WayRoundKey = WaterKey.Of("WR", 1),
                ReachKey = WaterKey.Of("RK", 1)
            };
            for (int i = 0; i < dam.Wall.Length; i++)
            {
                // i / 48 is the row, so rows 7 and 8 of 16 are wall and rows 9 to 15 lie below it.
                dam.Wall[i] = i / 48 >= 7 && i / 48 <= 8;
                dam.Below[i] = i / 48 > 8;
            }
            dam.Gates = Enumerable.Range(0, 2).Select(delegate (int g)
            {
                return new Dams.Gate
                {
                    Key = WaterKey.Of("WK", g), Owner = 77L + g, Piece = 3u, X = g, Z = 1f, Sill = 29f, Soffit = 31f, Width = 2f, Top = 33f,
                    Flow = Enumerable.Range(0, rows).Select(delegate (int k) { return k * 0.11f + (float)rnd.NextDouble(); }).ToArray()
                };
            }).ToArray();
            dam.History.Start(100.0,
                Enumerable.Range(0, 120).Select(delegate (int k) { return k * 2.5f; }).ToArray(),
                Enumerable.Range(0, 120).Select(delegate (int k) { return (float)rnd.NextDouble() * 4f; }).ToArray());
            // 336 is 7 × 48, so the crest cells are the 48 cells of row 7, the wall's first row.
            dam.CrestCell = Enumerable.Range(0, 48).Select(delegate (int k) { return 336 + k; }).ToArray();
            dam.CrestPass = dam.CrestCell.Select(delegate (int k) { return 33f + (float)rnd.NextDouble() * 0.01f; }).ToArray();
            return dam;
        }

        /// <summary>
        /// A round pool on a 42 by 42 grid. A merging pool is Moving, with a target and a 200-value
        /// course, which makes its record larger.
        /// </summary>
        private static KeptPools.Pool SizedPool(System.Random rnd, int rows, bool merging)
        {
            Cofferdams.Enclosure cells = new Cofferdams.Enclosure { X0 = 0f, Z0 = 0f, W = 42, H = 42, Inside = new bool[42 * 42] };
            bool[] brim = new bool[42 * 42];
            for (int i = 0; i < cells.Inside.Length; i++)
            {
                int x = i % 42 - 21;
                int z = i / 42 - 21;
                // Inside within radius 18 (324 is 18 squared); brim is the ring from 18 out to
                // under 20.
                cells.Inside[i] = x * x + z * z < 324;
                brim[i] = !cells.Inside[i] && x * x + z * z < 400;
            }
            StorageCurve curve = new StorageCurve { H0 = 30f, Dh = 0.05f, V = new float[rows], A = new float[rows], Out = new float[rows] };
            for (int i = 0; i < rows; i++)
            {
                curve.V[i] = 300f * i * 0.05f + (float)rnd.NextDouble();
                curve.A[i] = 300f + i * 0.37f + (float)rnd.NextDouble();
            }
            KeptPools.Way way = new KeptPools.Way
            {
                E = new Element { Kind = ElementKind.Gap, Sill = 31f, Width = 2f },
                Flow = Enumerable.Range(0, rows).Select(delegate (int k) { return k * 0.01f + (float)rnd.NextDouble(); }).ToArray()
            };
            return new KeptPools.Pool
            {
                Key = WaterKey.Of("KP", 1),
                Cells = cells,
                Brim = brim,
                Curve = curve,
                Ways = new KeptPools.Way[] { way },
                Ago = new float[60],
                Was = new float[60],
                Level = 31f,
                State = merging ? KeptPools.Phase.Moving : KeptPools.Phase.Held,
                Target = merging ? 31.5f : float.NaN,
                Course = merging ? Enumerable.Range(0, 200).Select(delegate (int k) { return 31f + (float)rnd.NextDouble(); }).ToArray() : null,
                Every = 1f
            };
        }

        private static Cofferdams.Enclosure SizedCoffer(System.Random rnd, int id)
        {
            // BrokenAt is -1, unlike the NetTest cofferdam's 600.
            Cofferdams.Enclosure coffer = new Cofferdams.Enclosure { Id = id, W = 42, H = 42, Inside = new bool[42 * 42], Bed = 28f, Crest = 33f, Area = 300f, BrokenAt = -1.0 };
            for (int i = 0; i < coffer.Inside.Length; i++)
            {
                int x = i % 42 - 21;
                int z = i / 42 - 21;
                // A circle of radius about 19, with the edge jittered by 0 to 3 in squared
                // distance.
                coffer.Inside[i] = x * x + z * z < 361 + rnd.Next(4);
            }
            return coffer;
        }

        // A package at the caps: its size sent, the dams' and kept pools'
        // record bytes, and its size with the water block not gzipped.
        internal static (int Sent, int DamBytes, int PoolBytes, int Plain) Weigh(int rows, int poolRows, int merging, System.Random rnd)
        {
            // 16 dams with ids 0 to 15, then 64 pools with ids 100 to 163; the first merging pools
            // are moving.
            List<WaterEntry> entries = new List<WaterEntry>();
            for (int i = 0; i < 16; i++)
                entries.Add(new WaterEntry { Kind = 1, Key = WaterKey.Of("DM", i), Id = i, Payload = Dams.Payload(SizedDam(rnd, rows)) });
            for (int i = 0; i < 64; i++)
                entries.Add(new WaterEntry { Kind = 10, Key = WaterKey.Of("KP", i), Id = 100 + i, Payload = KeptPools.Payload(SizedPool(rnd, poolRows, i < merging)) });
            List<Cofferdams.Enclosure> coffers = Enumerable.Range(0, 16).Select(delegate (int k) { return SizedCoffer(rnd, k); }).ToList();
            LogDrive.Barrier[] barriers = Enumerable.Range(0, 8).Select(delegate (int k) { return new LogDrive.Barrier { Id = k, X = k, Z = k, DX = 1f, Half = 5f }; }).ToArray();
            ZPackage pkg = Compose(
                Enumerable.Range(0, 120).Select(delegate (int k) { return new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition("Currents", "Key" + k), "1.25"); }).ToList(),
                new[]
                {
                    Block("server", delegate (ZPackage b) { b.Write("0.1.3"); }),
                    Block("weather", delegate (ZPackage b) { b.Write(new string('x', 400)); }),
                    Block("rain2", delegate (ZPackage b) { TestRain.WriteBody(b, -1L, 0f, -1L); }),
                    Block("cofferdams", delegate (ZPackage b) { Cofferdams.WriteBody(b, coffers); }),
                    Block("water", delegate (ZPackage b) { WaterNet.WriteBody(b, entries); }),
                    Block("logdrive", delegate (ZPackage b) { LogDrive.WriteBody(b, barriers); })
                });
            // The water body alone, so its plain and compressed sizes can be compared.
            ZPackage water = new ZPackage();
            WaterNet.WriteBody(water, entries);
            int zipped = Utils.Compress(water.GetArray()).Length;
            // Plain is the package size with the compressed water bytes swapped for the plain
            // body's size, i.e. as if the block had gone uncompressed.
            return (pkg.Size(),
                entries.Take(16).Sum(delegate (WaterEntry e) { return e.Payload.Length; }),
                entries.Skip(16).Sum(delegate (WaterEntry e) { return e.Payload.Length; }),
                pkg.Size() - zipped + water.Size());
        }

        // Another value for an entry than the current one, serialized; null
        // when none can be made. The entry keeps its value.
        private static string Another(ConfigEntryBase entry, string current)
        {
            // The value to put back; the finally restores it whatever the candidates did.
            object now = entry.BoxedValue;
            try
            {
                List<object> candidates = new List<object>();
                Type type = entry.SettingType;
                // Candidates are tried in order. For a float 1 that means 1.5, then 0.5, 2, 1 and
                // 0.
                if (type == typeof(bool)) candidates.Add(!(bool)now);
                else if (type == typeof(float)) candidates.AddRange(new object[] { (float)now + 0.5f, (float)now - 0.5f, (float)now * 2f, 1f, 0f });
                else if (type == typeof(double)) candidates.AddRange(new object[] { (double)now + 0.5, (double)now - 0.5, 1.0, 0.0 });
                else if (type == typeof(int)) candidates.AddRange(new object[] { (int)now + 1, (int)now - 1, 0, 1 });
                else if (type == typeof(string)) candidates.AddRange(new object[] { (string)now + "x", "x" });
                else if (type.IsEnum) foreach (object value in Enum.GetValues(type)) candidates.Add(value);
                // Setting a candidate may turn it back into the current text, e.g. when the entry
                // limits its values. The next candidate is then tried.
                foreach (object value in candidates)
                {
                    entry.BoxedValue = value;
                    string v = entry.GetSerializedValue();
                    // An enum includes its current value among the candidates; that one is passed
                    // over because its text is unchanged.
                    if (v != current) return v;
                }
                return null;
            }
            catch (Exception) { return null; }
            finally { entry.BoxedValue = now; }
        }

        // A package as a reader sees it: the settings, the shape, the blocks
        // by name, and whatever didn't read. Compose's inverse; a package
        // without the envelopes is read the inline way.
        internal static Word Read(ZPackage pkg)
        {
            // Settings come first in every shape, so they are read before anything is known about
            // the rest.
            Word w = new Word { Settings = ConfigSync.ReadSettings(pkg) };
            // The position just after the settings, kept to rewind to if no marker follows.
            int mark = pkg.GetPos();
            try
            {
                // With no bytes left, or a string other than the marker, Shape stays 0.
                if (mark < pkg.Size() && pkg.ReadString() == Marker) w.Shape = pkg.ReadInt();
            }
            catch (Exception) { w.Shape = 0; }
            // Rewinds, because the string just read may have been the inline layout's "weather"
            // tag.
            if (w.Shape == 0) { pkg.SetPos(mark); ReadX49(pkg, w); return w; }
            // The settings are kept and every block is left unread; Receive reports the shape
            // once.
            if (w.Shape > Wire) return w; // a later shape's blocks: not read
            while (pkg.GetPos() < pkg.Size())
            {
                string tag; ZPackage body;
                // A broken envelope header loses its place in the stream, so reading stops there
                // with one entry in Broken.
                try { tag = pkg.ReadString(); body = pkg.ReadPackage(); }
                catch (Exception) { w.Broken.Add("(the envelopes cut short)"); break; }
                w.Tags.Add(tag);
                try
                {
                    // The tag loses its suffix before the switch and before any Broken entry, so a
                    // failing "water/gz" is reported as "water".
                    if (tag.EndsWith(Zipped)) { tag = tag.Substring(0, tag.Length - Zipped.Length); body = new ZPackage(Utils.Decompress(body.GetArray())); }
                    switch (tag)
                    {
                        case "server": w.Version = body.ReadString(); break;
                        case "weather": w.Weather = body.ReadString(); break;
                        case "rain2": TestRain.ParseBody(body, out w.RainFrom, out w.RainPulse, out w.RainTo); w.Rain = true; break;
                        case "cofferdams": w.Coffers = Cofferdams.ParseBody(body); break;
                        case "water": w.Water = WaterNet.ParseBody(body); break;
                        case "logdrive": w.Barriers = LogDrive.ParseBody(body); break;
                        // The whole body was already consumed by ReadPackage, so skipping an
                        // unknown tag leaves the next envelope aligned.
                        default: w.Skipped.Add(tag); break;
                    }
                }
                catch (Exception) { w.Broken.Add(tag); } // the rest still read from the envelopes
            }
            return w;
        }
        /// <summary>
        /// The inline readers in the fixed order the inline layout writes them; nothing here can
        /// skip a field it doesn't know.
        /// </summary>
        private static void ReadX49(ZPackage pkg, Word w)
        {
            // The weather tag is optional. If the next string isn't "weather", it has been
            // consumed all the same and no weather is taken.
            try { if (pkg.GetPos() < pkg.Size() && pkg.ReadString() == "weather") w.Weather = pkg.ReadString(); } catch (Exception) { }
            w.Rain = TestRain.Parse(pkg, out w.RainFrom, out w.RainPulse, out w.RainTo);
            w.Coffers = Cofferdams.Parse(pkg);
            w.Water = WaterNet.Parse(pkg);
            w.Barriers = LogDrive.Parse(pkg);
            // The cofferdams' extra data comes after the log drive and is read only when
            // cofferdams were.
            if (w.Coffers != null) Cofferdams.More(pkg, w.Coffers);
        }

        // Following and leaving, on a scratch copy of the plugin's config
        // file: the client's own file is never written while a server's
        // values are held.
        internal static bool SelfTest(List<string> lines)
        {
            // The statics swapped below; the finally restores them.
            ConfigFile saveConfig = config; var saveHeld = held; var saveOwn = own;
            string file = Path.Combine(Path.GetTempPath(), String.Format("Dalvavo-synctest-{0:N}.cfg", Guid.NewGuid()));
            bool pass = true;
            Action<bool, string> Line = delegate (bool ok, string text) { pass &= ok; lines.Add("  " + (ok ? "PASS" : "FAIL") + "  " + text); };
            ConfigDefinition strid = new ConfigDefinition("Currents", "Strid");
            // the file holds the old Undertow value for it
            try
            {
                // Without Init there is no plugin config to copy, so the check is skipped and
                // counted as passed.
                if (saveConfig == null) { lines.Add("  SKIP  the plugin's settings aren't there (ConfigSync.Init not run)"); return true; }
                // The file starts with only the old Undertow key at 0.5; the check below expects
                // Strid to come out as 0.5.
                File.WriteAllText(file, "[Currents]\n\nUndertow = 0.5\n");
                ConfigFile scratch = new ConfigFile(file, true);
                Strid.BindIn(scratch, false);
                // Bind is generic over the setting type, known here only at run time, so the
                // three-argument overload taking a ConfigDefinition is found by reflection.
                MethodInfo bind = typeof(ConfigFile).GetMethods().First(delegate (MethodInfo m) { return m.Name == "Bind" && m.IsGenericMethodDefinition && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(ConfigDefinition); });
                int copied = 0, skipped = 0;
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in saveConfig)
                {
                    // Keys already bound in the scratch file, such as Strid, are left as they are.
                    if (scratch.ContainsKey(entry.Key)) continue;
                    // Every other key is bound at its default, so the player's real values never
                    // enter the scratch file.
                    try { bind.MakeGenericMethod(entry.Value.SettingType).Invoke(scratch, new object[] { entry.Key, entry.Value.DefaultValue, entry.Value.Description }); copied++; }
                    catch (Exception) { skipped++; }
                }
                scratch.Save();
                // From here Hold, Apply and GiveBack all work on the scratch file.
                config = scratch; held = null; own = null;
                List<ConfigDefinition> sharedKeys = scratch.Where(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return Shared(e.Key); }).Select(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return e.Key; }).ToList();
                List<ConfigDefinition> localKeys = scratch.Where(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return !Shared(e.Key); }).Select(delegate (KeyValuePair<ConfigDefinition, ConfigEntryBase> e) { return e.Key; }).ToList();
                Dictionary<ConfigDefinition, string> ownCopy = sharedKeys.ToDictionary(delegate (ConfigDefinition d) { return d; }, delegate (ConfigDefinition d) { return scratch[d].GetSerializedValue(); });
                Dictionary<ConfigDefinition, string> theirs = new Dictionary<ConfigDefinition, string>();
                List<string> unchanged = new List<string>();
                foreach (ConfigDefinition d in sharedKeys)
                {
                    // A server value for each shared key that differs from the player's; keys with
                    // no alternative are listed and not judged.
                    string v = Another(scratch[d], ownCopy[d]);
                    if (v == null) unchanged.Add("[" + d.Section + "] " + d.Key); else theirs[d] = v;
                }
                Line(sharedKeys.Count > 0 && ownCopy.TryGetValue(strid, out string v1) && v1 == "0.5", String.Format("the client's own file: {0} shared keys ({1} copied from the plugin's settings{2}), its Strid the carried-over 0.5", sharedKeys.Count, copied, skipped > 0 ? String.Format(", {0} of a type that wouldn't copy", skipped) : ""));
                Line(unchanged.Count == 0, "a different server value could be made for every shared key" + (unchanged.Count > 0 ? " (not for " + String.Join(", ", unchanged) + ": not judged)" : ""));
                // Kept to prove the file is untouched while the server's values are held.
                string before = File.ReadAllText(file);
                Dictionary<ConfigDefinition, string> localCopy = localKeys.ToDictionary(delegate (ConfigDefinition d) { return d; }, delegate (ConfigDefinition d) { return scratch[d].GetSerializedValue(); });
                ZPackage pkg = new ZPackage(); ConfigSync.WriteSettings(pkg, theirs.ToList());
                Dictionary<ConfigDefinition, string> got = ConfigSync.ReadSettings(new ZPackage(pkg.GetArray()));
                Line(got.Count == theirs.Count && theirs.All(delegate (KeyValuePair<ConfigDefinition, string> t) { string v; return got.TryGetValue(t.Key, out v) && v == t.Value; }), String.Format("the package's settings read back: {0} of {1}", got.Count, theirs.Count));
                // Holds what the package carried, the way Receive would but without Complete.
                ConfigSync.Hold(got, false);
                string differing = string.Join(", ", theirs.Where(delegate (KeyValuePair<ConfigDefinition, string> t) { return scratch[t.Key].GetSerializedValue() != t.Value; }).Select(delegate (KeyValuePair<ConfigDefinition, string> t) { return "[" + t.Key.Section + "] " + t.Key.Key; }));
                Line(differing.Length == 0 && ConfigSync.Following, String.Format("held: every shared key the server's value ({0} of {0})", theirs.Count) + (differing.Length > 0 ? "; NOT: " + differing : ""));
                Line(localCopy.All(delegate (KeyValuePair<ConfigDefinition, string> o) { return scratch[o.Key].GetSerializedValue() == o.Value; }), String.Format("held: none of the other {0} keys (each player's own: how it looks and sounds) moved", localKeys.Count));
                // Saving is off while following, so the file text must be unchanged.
                Line(File.ReadAllText(file) == before, "held: the client's own file not written");
                Line(theirs.TryGetValue(strid, out string theirStrid) && scratch[strid].GetSerializedValue() == theirStrid, "held: Strid the server's");
                // The same package a second time: own must still hold the player's values, not the
                // server's.
                ConfigSync.Hold(ConfigSync.ReadSettings(new ZPackage(pkg.GetArray())), false);
                Line(theirs.All(delegate (KeyValuePair<ConfigDefinition, string> t) { return scratch[t.Key].GetSerializedValue() == t.Value; }) && ConfigSync.own != null && ownCopy.All(delegate (KeyValuePair<ConfigDefinition, string> o) { return ConfigSync.own[o.Key] == o.Value; }), "the same package again: nothing changed, the client's own values still the ones kept for leaving");
                // A shared key that can take yet another value, used to send a changed package.
                ConfigDefinition changed = theirs.Keys.FirstOrDefault(delegate (ConfigDefinition d) { return Another(scratch[d], theirs[d]) != null; });
                if (changed != null)
                {
                    Dictionary<ConfigDefinition, string> another = new Dictionary<ConfigDefinition, string>(theirs);
                    another[changed] = Another(scratch[changed], theirs[changed]);
                    ConfigSync.Hold(another, false);
                    Line(scratch[changed].GetSerializedValue() == another[changed] && ConfigSync.own[changed] == ownCopy[changed], "a changed value in a later package ([" + changed.Section + "] " + changed.Key + ") taken, the client's own still kept");
                }
                // Leaving: own goes back, saving comes back on and the file is written once.
                ConfigSync.GiveBack(false);
                string back = string.Join(", ", ownCopy.Where(delegate (KeyValuePair<ConfigDefinition, string> o) { return scratch[o.Key].GetSerializedValue() != o.Value; }).Select(delegate (KeyValuePair<ConfigDefinition, string> o) { return "[" + o.Key.Section + "] " + o.Key.Key; }));
                Line(back.Length == 0 && !ConfigSync.Following && ConfigSync.own == null && scratch.SaveOnConfigSet, "left: every shared key the client's own again, following over, saving on again" + (back.Length > 0 ? "; STILL THE SERVER'S: " + back : ""));
                string after = File.ReadAllText(file);
                // After the save the file holds Strid at 0.5 and the Undertow line is gone.
                Line(after.Contains("Strid = 0.5") && !after.Contains("Undertow ="), "left: the file holds the client's own Strid 0.5 (the old Undertow line carried over once, gone), not the server's");
            }
            catch (Exception e) { Line(false, "couldn't be tried (" + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message + ")"); }
            finally { config = saveConfig; held = saveHeld; own = saveOwn; try { File.Delete(file); } catch (Exception) { } }
            return pass;
        }
        /// <summary>
        /// Rewrites the cofferdams' shape in an inline package's bytes, then reads the result.
        /// </summary>
        private static ConfigSync.Word ReadShaped(ZPackage p, int coffersShape)
        {
            // The same package with the cofferdams block's shape, the int
            // right after its name, set to another.
            byte[] bytes = p.GetArray(), name = System.Text.Encoding.UTF8.GetBytes("cofferdams");
            // Looks for the first byte equal to the name's length, 10, followed by the name's
            // UTF-8 bytes, and overwrites the four bytes after it with the new shape.
            for (int at = 0; at + name.Length + 1 < bytes.Length; at++)
                if (bytes[at] == name.Length && bytes.Skip(at + 1).Take(name.Length).SequenceEqual(name))
                { BitConverter.GetBytes(coffersShape).CopyTo(bytes, at + 1 + name.Length); break; }
            return Read(new ZPackage(bytes));
        }
        /// <summary>
        /// True only when ready, spawned, with no hello after at least HelloWait, and not yet told:
        /// 16 s gives true, 14 s gives false.
        /// </summary>
        internal static bool Warn(bool ready, bool spawned, string version, float waited, bool told) { return ready && spawned && version == null && waited >= HelloWait && !told; }
        /// <summary>
        /// The message for the player. With nothing heard, it waits for ServerWait. An inline
        /// server always gets a message. An envelope server gets one only when its version string
        /// differs from ours.
        /// </summary>
        internal static string ServerWord(int heard, string server, string ours, float waited)
        {
            if (heard < 0)
                return waited < ServerWait ? null : "This server doesn't run Dalvavo, so each player's game makes its own water here: it may differ between players.";
            if (heard == 0)
                return "This server runs an older Dalvavo (0.1.2 or a test build): it shares no dams, pools or cofferdams, so your water may differ from players on its version. Dalvavo " + ours + " on the server fixes it.";
            return server != null && server != ours ? "This server runs Dalvavo " + server + ", your game " + ours + ": the water may differ from everyone else's." : null;
        }

        // The server's values completed: an old Undertow carried over to
        // Strid, and every shared key the server didn't send at its default.
        internal static Dictionary<ConfigDefinition, string> Complete(Dictionary<ConfigDefinition, string> values, ConfigFile file, out int defaulted)
        {
            // The old key and its new name.
            ConfigDefinition oldKey = new ConfigDefinition("Currents", "Undertow");
            ConfigDefinition newKey = new ConfigDefinition("Currents", "Strid");
            // Undertow is removed either way. Its value moves to Strid only when Strid wasn't
            // sent, so a server sending both keeps its own Strid.
            if (values.TryGetValue(oldKey, out string carried)) { values.Remove(oldKey); if (!values.ContainsKey(newKey)) values[newKey] = carried; }
            defaulted = 0;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in file)
                if (Shared(entry.Key) && !values.ContainsKey(entry.Key)) { values[entry.Key] = TomlTypeConverter.ConvertToString(entry.Value.DefaultValue, entry.Value.SettingType); defaulted++; }
            // The same dictionary the caller passed, now changed.
            return values;
        }

        /// <summary>
        /// Decide's three results. Deliver sends on Send, marks owed on Defer, and does nothing on
        /// NotReady.
        /// </summary>
        internal enum Delivery
        {
            NotReady,
            Defer,
            Send
        }

        // Every connection takes the package; the server takes hellos too.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class Listen
        {
            /// <summary>
            /// Runs for every new connection on both sides, so the package can arrive however the
            /// connection came about.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                // Clients take packages; Receive itself ignores them on a server.
                peer.m_rpc.Register<ZPackage>(Rpc, Receive);
                if (__instance.IsServer()) peer.m_rpc.Register<ZPackage>(HelloRpc, Heard);
            }
        }

        // A player let in gets the package.
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        internal static class Send
        {
            /// <summary>
            /// After the server has processed a joining peer's info: a peer it let in gets the
            /// package right away.
            /// </summary>
            private static void Postfix(ZNet __instance, ZRpc rpc)
            {
                if (!__instance.IsServer()) return;
                // The peer behind this rpc; it may be missing or not ready, e.g. when it was
                // refused.
                ZNetPeer peer = __instance.GetPeers().Find(delegate (ZNetPeer p) { return p.m_rpc == rpc; });
                // Only readiness is asked here; Deliver measures the queue itself.
                if (Decide(peer, 0, 0f) == Delivery.NotReady) return;
                // The hello wait runs from this moment.
                At(peer).Since = Time.realtimeSinceStartup;
                // Built fresh for each joining player, so it carries the server's records as they
                // are now.
                ZPackage pkg = Built();
                Deliver(peer, pkg);
                Status.Write("settings: the package (" + Kb(pkg.Size()) + ") to " + Who(peer) + ", joining");
            }
        }
    }
}
