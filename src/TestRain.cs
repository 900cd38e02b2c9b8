/*
 * Holds one test rain as a run of spells, From to To, with a pulse; a spell number is
 * HydrologyClock.Now divided by HydrologyClock.Spell and rounded down, and a From below 0 means no
 * rain. The console Command either forwards the request to the server over the Dalvavo_TestRain
 * RPC, which Listen registers on each new connection and Asked answers after an admin check, or
 * applies it here. On a server, Start and Stop change the state and call ConfigSync.Broadcast.
 * Parse reads a shared package, and Take adopts the server's values and marks ServerShares.
 * Raining, Covers and Describe read the state back.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    // A test rain on the rivers: started from the console, shared by the server with everyone
    // (its admins only), or kept in this game alone where the server can't share one.
    internal static class TestRain
    {
        private const string Rpc = "Dalvavo_TestRain";
        private const string Usage = "dalvavo rain [light | rain | thunder] | off: a test rain on the rivers, for everyone on a server (its admins only)";
        /// <summary>
        /// The highest pulse a test rain may have: Start caps the pulse at it, and Take rejects a
        /// shared rain above it.
        /// </summary>
        internal const float MostPulse = 3f;

        internal static float Pulse { get; private set; }

        internal static bool ServerShares { get; private set; }

        /// <summary>
        /// The rain's first spell; below 0 there is no rain and To means nothing.
        /// </summary>
        internal static long From { get; private set; } = -1L;

        internal static long To { get; private set; } = -1L;

        /// <summary>
        /// The real time of the last logged refusal, starting far back so that the first refusal is
        /// always logged.
        /// </summary>
        private static float refusalSaid = -1000f;

        /// <summary>
        /// Both ends are inclusive: From 5 and To 6 cover spells 5 and 6.
        /// </summary>
        internal static bool Covers(long spell)
        {
            return From >= 0L && spell >= From && spell <= To;
        }

        internal static bool Raining(out float pulse, out float minutesLeft)
        {
            pulse = minutesLeft = 0f;
            if (From < 0L || ZNet.instance == null || EnvMan.instance == null) return false;
            long spell = HydrologyClock.Spell;
            double now = HydrologyClock.Now;
            if (!Covers((long)Math.Floor(now / spell))) return false;
            pulse = Pulse;
            // Minutes until the end of spell To: with a spell of 300, To 10 and Now 3150, (11 ×
            // 300 − 3150) / 60 gives 2.5.
            minutesLeft = (float)Math.Max(0d, ((To + 1L) * spell - now) / 60d);
            return true;
        }

        internal static string Command(string what, bool allowed)
        {
            ZNet net = ZNet.instance;
            string kind = Kind(what);
            if (net == null) return "rain: not in a world";
            if (kind == null) return Usage;
            // A client whose server shares test rains always forwards the request, whatever
            // allowed says; the server makes its own admin check and replies through RemotePrint.
            if (!net.IsServer() && ServerShares)
            {
                ZRpc server = net.GetServerRPC();
                if (server == null) return "rain: not connected to the server yet";
                server.Invoke(Rpc, kind);
                return kind == "off"
                    ? "rain: asked the server to stop the test rain (its admins only); it answers here"
                    : "rain: asked the server for a test " + kind + " for everyone (its admins only); it answers here";
            }
            // From here on the rain is set up in this game: a server applies and shares it, while
            // a client whose server can't share keeps it to itself, with no broadcast.
            if (!allowed) return "dalvavo rain: devcommands first (or, on a server, be one of its admins)";
            if (net.IsServer()) return Apply(kind, "this game's console");
            if (!Rain.Ready()) return "rain: not in a world";
            if (kind == "off")
            {
                From = To = -1L;
                Pulse = 0f;
                return "rain: back to the real weather";
            }
            float pulse = Rain.TestPulse(kind);
            // Written as !(pulse > 0f) so that a NaN pulse is turned away too.
            if (!(pulse > 0f))
                return "rain: a test " + kind + " would be no wetter than the lowlands' usual weather here (Seasonality's lists?): nothing to add";
            // Starting from the last spell rather than this one puts the rain in place at once;
            // Chain lengthens a rain that is already running.
            Chain(SpellBack(), pulse);
            return FormattableString.Invariant($"rain: a test {kind} over the lowlands for the last spell and this one (pulse {Pulse:0.00}), in this game only: the server's Dalvavo can't share one (older, or none), so other players and the server keep the real weather; `dalvavo rain off` ends it");
        }

        private static string Kind(string what)
        {
            // Null counts as empty, and empty, rain or on all mean a plain rain; anything
            // unrecognised gives null, which callers answer with the usage line.
            what = (what ?? "").Trim().ToLowerInvariant();
            if (what == "off" || what == "stop") return "off";
            if (what.StartsWith("light")) return "light";
            if (what.StartsWith("thunder") || what.StartsWith("storm")) return "thunder";
            if (what == "" || what == "rain" || what == "on") return "rain";
            return null;
        }

        private static long SpellBack()
        {
            // The spell before the current one, never below 0, so a rain in the first spell still
            // starts at 0.
            return Math.Max(0L, (long)Math.Floor(HydrologyClock.Now / HydrologyClock.Spell) - 1L);
        }

        private static void Asked(ZRpc rpc, string what)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || rpc == null) return;
            // The sender is found among the peers by its RPC; a peer that isn't ready yet, has no
            // host name or isn't an admin is refused.
            ZNetPeer peer = net.GetPeers().Find(p => p.m_rpc == rpc);
            string host = rpc.GetSocket()?.GetHostName() ?? "";
            string who = (string.IsNullOrEmpty(peer?.m_playerName) ? "a player" : peer.m_playerName) + " (" + host + ")";
            if (peer == null || !peer.IsReady() || host.Length == 0 || !Admin(net, host))
            {
                net.RemotePrint(rpc, "Dalvavo: rain: only the server's admins may start or stop a test rain for everyone");
                // Refusals are logged at most once a minute of real time, but every refused player
                // still gets the answer.
                float now = Time.realtimeSinceStartup;
                if (now - refusalSaid > 60f)
                {
                    refusalSaid = now;
                    Status.Write("rain: " + who + " asked for a test rain (" + (Kind(what) ?? "?") + ") and isn't on the admin list: refused");
                }
                return;
            }
            string answer;
            // A failure inside Apply still sends an answer back, and it is logged.
            try
            {
                answer = Apply(Kind(what), who);
            }
            catch (Exception e)
            {
                answer = "rain: the server couldn't (" + e.GetBaseException().Message + ")";
                Status.Write("rain: " + who + "'s test rain failed (" + e.GetBaseException().Message + ")");
            }
            net.RemotePrint(rpc, "Dalvavo: " + answer);
        }

        private static bool Admin(ZNet net, string id)
        {
            try
            {
                // Any exception from the admin check counts as not an admin.
                return net.IsAdmin(id);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Apply(string kind, string who)
        {
            if (kind == null) return Usage;
            if (!Rain.Ready()) return "rain: Valheim's weather can't be rebuilt here, so the rivers follow no rain";
            // Off is handled before the Weather check, so a rain can be stopped even when [Stage]
            // Weather is off.
            if (kind == "off")
            {
                bool was = From >= 0L;
                Stop(who);
                return was
                    ? "rain: the test rain is over" + Everyone() + ": the rivers follow the real weather again"
                    : "rain: no test rain to stop";
            }
            if (!Stage.Weather.Value) return "rain: [Stage] Weather is off, so the rivers follow no rain, a test's or the weather's";
            if (!Start(Rain.TestPulse(kind), who))
                return "rain: a test " + kind + " would be no wetter than the lowlands' usual weather here (Seasonality's lists?): nothing to add";
            // Raining is called here only to get the minutes left of the rain Start has just set.
            Raining(out _, out float minutesLeft);
            string already = "";
            // The comparison with the real weather over the same spells only adds a note; if
            // reading it fails, the note is left out and the answer stands.
            try
            {
                float real = 0f;
                for (long spell = From; spell <= To; spell++)
                    real = Math.Max(real, Rain.RealPulse(spell));
                if (real >= Pulse)
                    already = FormattableString.Invariant($". The weather itself is as wet in those spells (pulse {real:0.00}), so this adds nothing");
            }
            catch (Exception)
            {
            }
            return FormattableString.Invariant($"rain: a test {kind}{Everyone()}: pulse {Pulse:0.00} over the lowlands in spells {From} to {To} (to this one, from the last at the latest, so the rivers are up at once); ")
                 + FormattableString.Invariant($"it ends by itself in {minutesLeft:0.0} min and the rivers drain it after; `dalvavo rain off` ends it sooner")
                 + already;
        }

        private static string Everyone()
        {
            ZNet net = ZNet.instance;
            // Builds the end of the answer saying who gets the rain: a client's rain stays its
            // own, a dedicated server shares it with everyone, and a host names how many peers are
            // connected.
            if (net == null || !net.IsServer()) return " in this game only";
            if (net.IsDedicated()) return " for everyone on the server";
            int others = net.GetPeers().Count;
            if (others <= 0) return " in this game (no one else is connected)";
            return string.Format(" for everyone here (this game and the {0} connected to it)", others);
        }

        internal static bool Start(float pulse, string who)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || !Rain.Ready() || !Stage.Weather.Value || !(pulse > 0f)) return false;
            // The old range and pulse are kept so that a request which changes nothing, such as
            // the same kind asked twice within one spell, returns true with no broadcast and no
            // log line.
            long from = From;
            long to = To;
            float was = Pulse;
            Chain(SpellBack(), Math.Min(pulse, MostPulse));
            if (From == from && To == to && Pulse == was) return true;
            ConfigSync.Broadcast();
            Status.Write(FormattableString.Invariant($"rain: a test rain from spell {From} to {To}, pulse {Pulse:0.00}{Everyone()}, by {who}"));
            return true;
        }

        // Runs a rain on through this spell, carrying on one that reaches the last (up to twelve spells long).
        private static void Chain(long from, float pulse)
        {
            // Carries on a rain that started no later than from and reaches at least from - 1, as
            // long as To - From stays within 12; the pulse can only go up. With From 5, To 8 and
            // from 8, To becomes 9. With from 20, a new rain runs from 20 to 21 at the new pulse.
            if (From >= 0L && To >= from - 1L && From <= from && from + 1L - From <= 12L)
            {
                To = from + 1L;
                Pulse = Math.Max(Pulse, pulse);
                return;
            }
            From = from;
            To = from + 1L;
            Pulse = pulse;
        }

        internal static bool Stop(string who)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return false;
            // With no rain running there is nothing to share, so it returns true without a
            // broadcast.
            if (From < 0L) return true;
            From = To = -1L;
            Pulse = 0f;
            ConfigSync.Broadcast();
            Status.Write("rain: the test rain stopped" + Everyone() + ", by " + who);
            return true;
        }

        internal static void WriteBody(ZPackage body)
        {
            // Writes in the order from, pulse, to, the same order ParseBody reads back.
            WriteBody(body, From, Pulse, To);
        }

        internal static void WriteBody(ZPackage body, long from, float pulse, long to)
        {
            body.Write(from);
            body.Write(pulse);
            body.Write(to);
        }

        internal static void ParseBody(ZPackage body, out long from, out float pulse, out long to)
        {
            from = body.ReadLong();
            pulse = body.ReadSingle();
            to = body.ReadLong();
        }

        internal static bool Parse(ZPackage pkg, out long from, out float pulse, out long to)
        {
            from = to = -1L;
            pulse = 0f;
            try
            {
                // Two forms are read. The rain form holds only from and pulse, and the rain is
                // taken to last two spells. The rain2 form holds a nested package with from, pulse
                // and to. An empty, unknown or short package gives false and no rain.
                if (pkg.GetPos() >= pkg.Size()) return false;
                string tag = pkg.ReadString();
                if (tag == "rain")
                {
                    from = pkg.ReadLong();
                    pulse = pkg.ReadSingle();
                    to = from + 1L;
                    return true;
                }
                if (tag == "rain2")
                {
                    ParseBody(pkg.ReadPackage(), out from, out pulse, out to);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The server's test rain, as it shares it.
        internal static void Take(long from, float pulse, long to)
        {
            // Any call marks the server as one that shares, so Command forwards requests from then
            // on.
            ServerShares = true;
            // A negative start, a pulse not above 0 or above MostPulse (NaN included), an end
            // before the start, or an end more than 12 spells after the start all become no rain.
            if (from < 0L || !(pulse > 0f) || !(pulse <= MostPulse) || to < from || to - from > 12L)
                from = to = -1L;
            // When the server repeats what is already held, nothing changes and nothing is logged.
            if (from < 0L ? From < 0L : from == From && to == To && pulse == Pulse) return;
            From = from;
            To = to;
            Pulse = from >= 0L ? pulse : 0f;
            string text = From < 0L ? "the server's test rain is over: the rivers follow the real weather again" : Describe();
            // Describe gives null for a rain that ended more than 12 spells ago; such a rain is
            // only logged, not printed to the console.
            Status.Write("rain: " + (text ?? FormattableString.Invariant($"test rain from spell {From}, pulse {Pulse:0.00} (the server's), long over")));
            if (text != null)
                global::Console.instance?.AddString("Dalvavo: rain: " + text);
        }

        internal static string Describe()
        {
            if (From < 0L || ZNet.instance == null || EnvMan.instance == null) return null;
            long spell = HydrologyClock.Spell;
            long now = (long)Math.Floor(HydrologyClock.Now / spell);
            // More than 12 spells past its end, the rain counts as long over and isn't described.
            if (now > To + 12L) return null;
            // This turns negative once the rain has ended, and is then shown as minutes ago.
            double minutes = ((To + 1L) * spell - HydrologyClock.Now) / 60d;
            string end = now <= To
                ? FormattableString.Invariant($"it ends by itself in {minutes:0.0} min")
                : FormattableString.Invariant($"it ended {-minutes:0} min ago and the rivers drain it");
            return FormattableString.Invariant($"test rain from spell {From}, pulse {Pulse:0.00} ({Whose()}): the lowlands at least that wet in spells {From} to {To}; {end}");
        }

        internal static string Note()
        {
            string text = Describe();
            return text == null ? "" : "; " + text;
        }

        private static string Whose()
        {
            ZNet net = ZNet.instance;
            if (net != null && net.IsServer())
                return net.GetPeers().Count <= 0 ? "this game's" : "this game's, shared with everyone connected";
            return ServerShares ? "the server's, the same in every game" : "this game's only: the server's Dalvavo can't share one";
        }

        internal static void Reset()
        {
            // To is left as it is; a From below 0 already means no rain.
            From = -1L;
            Pulse = 0f;
            ServerShares = false;
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class Listen
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                // Registered only on a server, once for each new peer, so that a client's request
                // reaches Asked.
                if (__instance.IsServer())
                    peer.m_rpc.Register<string>(Rpc, Asked);
            }
        }
    }
}
