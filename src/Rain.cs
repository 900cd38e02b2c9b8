using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    ///     Step eight: make the rain move the water. Valheim draws each spell's weather from the spell's number alone,
    ///     so every peer rebuilds the same sky for the four lowlands with EnvMan's own private SelectWeightedEnvironment.
    ///     The rivers' tanks fill while the lowlands are wetter than they usually are, and fall when they are not.
    ///     A client whose weather lists aren't the server's keeps the currents but leaves the water's height at zero.
    /// </summary>
    internal static class Rain
    {
        /// <summary>How many spells back the tanks remember.</summary>
        internal const int Memory = 12;

        /// <summary>EnvMan.SelectWeightedEnvironment(List（EnvEntry）), private in this Valheim's Assembly.</summary>
        private static System.Reflection.MethodInfo select;
        /// <summary>
        /// The lookup runs once: if the method isn't found, select stays null and Ready keeps
        /// returning false without looking again.
        /// </summary>
        private static bool looked;
        private static bool saidMissing;

        /// <summary>The signature of the lists last bound.</summary>
        private static string listsFor;

        /// <summary>The server's weather signature, once one has come.</summary>
        internal static volatile string ServerSignature;
        private static bool saidDiffers;
        private static string sentSignature;

        /// <summary>The server's lists are looked at every five seconds.</summary>
        private static float nextServerLook;

        /// <summary>A copy of the tanks' delays.</summary>
        internal static float[] Delays { get { return (float[])Delay.Clone(); } }

        /// <summary>
        /// Everything below needs the private method and live EnvMan, ZNet and WorldGenerator
        /// instances; the missing-method note is written only once.
        /// </summary>
        internal static bool Ready()
        {
            if (!looked)
            {
                looked = true;
                select = AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
            }
            if (select == null)
            {
                if (!saidMissing)
                {
                    saidMissing = true;
                    Status.Write("rain: Valheim's weather can't be rebuilt in this version (no SelectWeightedEnvironment): the rivers don't follow the rain");
                }
                return false;
            }
            return EnvMan.instance != null && ZNet.instance != null && WorldGenerator.instance != null;
        }

        private static long Spell { get { return HydrologyClock.Spell; } }

        /// <summary>The hydrology clock's time.</summary>
        private static double Now { get { return HydrologyClock.Now; } }

        /// <summary>How wet a sky is: 1 for rain, 0.4 for light rain, the storm's ratio to the rain for thunder, 0 for a dry sky.</summary>
        private static float Intensity(EnvSetup sky)
        {
            // Only wet skies count. A name holding both "thunder" and "light" counts as thunder;
            // e.g. StormSwell 0.6 over RainSwell 0.3 gives 2, always clamped into 1..3, with
            // RainSwell floored at 0.01 so it can't divide by zero.
            if (sky == null || !sky.m_isWet) return 0f;
            string name = sky.m_name ?? "";
            if (name.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0)
                return Mathf.Clamp(Stage.StormSwell.Value / Math.Max(Stage.RainSwell.Value, 0.01f), 1f, 3f);
            if (name.IndexOf("light", StringComparison.OrdinalIgnoreCase) >= 0) return 0.4f;
            return 1f;
        }

        /// <summary>
        ///     Binds each lowland's list of environments once a frame, with how wet each lowland usually is, and names
        ///     the spell and all the lists in one signature: that's what two peers compare.
        /// </summary>
        private static void Lists()
        {
            // Runs at most once a frame: later calls in the same frame reuse the lists bound
            // earlier, even if the game's lists changed since.
            if (listsFrame == Time.frameCount) return;
            listsFrame = Time.frameCount;
            var built = new List<EnvEntry>[Lowland.Length];
            var usualOf = new float[Lowland.Length];
            var names = new StringBuilder().Append(Spell);
            for (int i = 0; i < Lowland.Length; i++)
            {
                var list = EnvMan.instance.GetAvailableEnvironments(new BiomeSector(null, Lowland[i]));
                // A null list becomes an empty one, which Draw turns into a dry sky.
                built[i] = list != null ? new List<EnvEntry>(list) : new List<EnvEntry>();
                var total = 0f;
                var wet = 0f;
                names.Append('|').Append(Lowland[i]);
                foreach (var entry in built[i])
                {
                    // Weights are written round-trip with the invariant culture, so peers with
                    // different locales write the same text and a tiny weight difference still
                    // shows.
                    names.Append(';').Append(entry.m_environment).Append(':').Append(entry.m_weight.ToString("R", CultureInfo.InvariantCulture));
                    // Override entries go into the signature but not into the usual wetness.
                    if (!entry.m_ashlandsOverride && !entry.m_deepnorthOverride)
                    {
                        total += entry.m_weight;
                        wet += entry.m_weight * Intensity(entry.m_env);
                    }
                }
                // Usual wetness is the weight-averaged intensity, e.g. weights 4 dry and 1 rain
                // give 1/5 = 0.2; no weight at all gives 0.
                usualOf[i] = total > 0f ? wet / total : 0f;
            }
            var signature = names.ToString();
            // The lists and usual wetness are replaced, and the kept pulses dropped, only when the
            // signature changes, because every kept pulse was drawn from the old lists or the old
            // spell length.
            if (signature == listsFor) return;
            listsFor = signature;
            lists = built;
            usual = usualOf;
            pulses.Clear();
        }

        /// <summary>The whole of the product's weather, for the status card: the spell and every biome's list together.</summary>
        internal static string Signature()
        {
            if (!Ready()) return "";
            Lists();
            return listsFor ?? "";
        }

        /// <summary>
        ///     Valheim's own drawing for a spell: the spell seeds Unity's Random, whose state is put back afterwards.
        /// </summary>
        private static EnvSetup Draw(long spell, List<EnvEntry> list)
        {
            if (list == null || list.Count == 0) return null;
            // Unity's Random state is put back in finally, so the game's own draws after this one
            // are unchanged even when Invoke throws.
            var saved = UnityEngine.Random.state;
            try
            {
                UnityEngine.Random.InitState((int)spell);
#pragma warning disable S3011
                return select.Invoke(EnvMan.instance, new object[] { list }) as EnvSetup;
#pragma warning restore S3011
            }
            finally { UnityEngine.Random.state = saved; }
        }

        /// <summary>A spell's pulse, raised to the test rain's where that covers the spell.</summary>
        private static float Pulse(long spell)
        {
            // A test rain can only raise a spell's pulse, never lower it.
            var real = RealPulse(spell);
            if (!TestRain.Covers(spell))
                return real;
            return Math.Max(real, TestRain.Pulse);
        }

        private static readonly Dictionary<long, float> pulses = new Dictionary<long, float>();

        /// <summary>
        ///     The rain of a spell: the mean over the lowlands of how much wetter each one's drawn sky is than it
        ///     usually is, rounded to thousandths and kept.
        /// </summary>
        internal static float RealPulse(long spell)
        {
            if (pulses.TryGetValue(spell, out var cached)) return cached;
            Lists();
            var total = 0f;
            // Only wetness above the usual counts: with usual 0.2, rain in one lowland and dry
            // skies in the other three give (1 - 0.2) / 4 = 0.2.
            for (int i = 0; i < Lowland.Length; i++) total += Math.Max(0f, Intensity(Draw(spell, lists[i])) - usual[i]);
            var result = (float)(Math.Round(total / Lowland.Length * 1000) / 1000);
            // Past 500 kept pulses the whole cache is emptied and refills as spells are asked for
            // again.
            if (pulses.Count > 500) pulses.Clear();
            pulses[spell] = result;
            return result;
        }

        /// <summary>The oldest spell still remembered, the season's beginning included.</summary>
        private static long First(long spell)
        {
            var bound = spell - Memory;
            if (HydrologyClock.SeasonBegan(out var began))
                bound = Math.Max(bound, (long)Math.Ceiling(began / Spell - 1e-9));
            return Math.Max(0L, bound);
        }

        /// <summary>One tank's swell at a time: each spell's pulse filled in or let fall over the memory, each spell shifted by the tank's delay.</summary>
        private static float Tank(int k, double time)
        {
            var spell = Spell;
            // current takes the tank's delay into account but now doesn't, so all four tanks share
            // one memory bound.
            var current = (long)Math.Floor((time - Delay[k]) / spell);
            var now = (long)Math.Floor(time / spell);
            var first = First(now);
            // A test rain forced from before the memory still counts from where it was forced.
            var start = first;
            if (TestRain.From >= 0 && TestRain.From < first && TestRain.From >= now - Memory) start = TestRain.From;
            // The level is rebuilt from zero on every call, so two peers with the same lists and
            // clock reach the same value.
            var level = 0.0;
            // At RainSwell 0.3 a pulse of 1 fills the tank to its Gain; e.g. Gain 0.36 and pulse
            // 0.2 give a target of 0.072.
            var rain = Gain[k] * Stage.RainSwell.Value / 0.3;
            for (var spell2 = start; spell2 <= current; spell2++)
            {
                var begins = spell2 * spell + Delay[k];
                var settled = Math.Min(time, (spell2 + 1) * spell + Delay[k]);
                // A spell whose delayed start hasn't come yet adds nothing.
                if (settled <= begins) continue;
                // A spell older than the memory carries nothing, unless the test rain covers it.
                var target = spell2 < first && !TestRain.Covers(spell2) ? 0.0 : rain * Pulse(spell2);
                var tau = target > level ? FillTime[k] : FallTime[k];
                // Each spell moves the level toward its target by 1 - e^(-t/tau): 120 s at a
                // FillTime of 120 closes about 63% of the gap.
                level = target + (level - target) * Math.Exp(-(settled - begins) / tau);
            }
            return (float)level;
        }

        /// The four tanks' swells now.
        internal static void Swells(float[] into)
        {
            // Cleared first so a disabled or unready weather gives zeros; the loop stops at the
            // shorter of the buffer and the four tanks.
            Array.Clear(into, 0, into.Length);
            if (!Stage.Weather.Value || !Ready()) return;
            Lists();
            var time = Now;
            for (int k = 0; k < into.Length && k < Delay.Length; k++) into[k] = Tank(k, time);
        }

        /// The four tanks' swells at a given time.
        internal static void SwellsAt(float[] into, double time)
        {
            Array.Clear(into, 0, into.Length);
            if (!Stage.Weather.Value || !Ready()) return;
            Lists();
            for (int k = 0; k < into.Length && k < Delay.Length; k++) into[k] = Tank(k, time);
        }

        /// The great tank's swell at the level instant of a time, in hundredths; zero where this game's weather isn't the server's.
        internal static float LevelSwellAt(double time)
        {
            if (!Stage.Weather.Value || !Ready()) return 0f;
            Lists();
            if (!Agrees()) return 0f;
            // Tank 3 is the great tank, delayed 600 s; it is read at the level instant and rounded
            // to hundredths.
            return Mathf.Round(Tank(3, HydrologyClock.LevelInstant(time)) * 100) / 100;
        }

        /// The levels' swell now.
        internal static float LevelSwell()
        {
            if (!Ready()) return 0f;
            return LevelSwellAt(Now);
        }

        /// The four tanks' swells at the level instant of a time, in hundredths; zero where this game's weather isn't the server's.
        internal static void LevelSwellsAt(double time, float[] into)
        {
            Array.Clear(into, 0, into.Length);
            if (!Stage.Weather.Value || !Ready()) return;
            Lists();
            if (!Agrees()) return;
            var instant = HydrologyClock.LevelInstant(time);
            for (int k = 0; k < into.Length && k < Delay.Length; k++) into[k] = Mathf.Round(Tank(k, instant) * 100) / 100;
        }

        /// Whether this game's weather is the server's: our clock is ours, the list isn't.
        internal static bool Agrees()
        {
            // Servers and offline games always agree with themselves.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
            var theirs = ServerSignature;
            // No signature yet counts as agreeing, and a match restarts the grace period.
            if (string.IsNullOrEmpty(theirs) || theirs == listsFor)
            {
                differsSince = -1f;
                return true;
            }
            // A mismatch younger than 30 seconds is the server's signature still on its way.
            var now = Time.time;
            if (differsSince < 0) differsSince = now;
            if (now - differsSince < 30) return true;
            if (!saidDiffers)
            {
                saidDiffers = true;
                Status.Write("rain: this game's weather isn't the server's (" + Difference(listsFor, theirs) + "): a mod or setting differs (Seasonality's weather?). Rain moves only the currents here, not the water's height");
            }
            return false;
        }

        private static string Difference(string ours, string theirs)
        {
            // Signatures split on '|': the first piece is the spell length, then one piece per
            // lowland beginning with its name; theirs is only passed here when it isn't empty.
            var mine = (ours ?? "").Split('|');
            var other = theirs.Split('|');
            if (mine[0] != other[0]) return "spells of " + mine[0] + " s here, " + other[0] + " s on the server";
            for (var i = 1; i < Math.Min(mine.Length, other.Length); i++)
                if (mine[i] != other[i]) return mine[i].Split(';')[0] + "'s weather list differs";
            return "the weather lists differ";
        }

        /// <summary>
        ///     The sender's half: every five seconds the server reads its own signature and, when it changes after the
        ///     first, sends the config again.
        /// </summary>
        internal static void ServerWatch(float now)
        {
            // Only the server looks, at most every five seconds.
            if (now < nextServerLook || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            nextServerLook = now + 5f;
            var signature = Signature();
            if (signature.Length > 0 && signature != sentSignature)
            {
                // The first signature is only recorded; later changes resend the config.
                var first = sentSignature == null;
                sentSignature = signature;
                if (!first) ConfigSync.Broadcast();
            }
        }

        /// <summary>The status card: each lowland's sky now, this place's sky as shown and as rebuilt, the rivers' swell and the next rains.</summary>
        internal static string Describe(Vector3 at)
        {
            if (!Ready()) return "weather: not in a world (or Valheim's weather can't be rebuilt here)";
            Lists();
            var spell = Spell;
            // now is the spell's index, until the seconds left in it.
            var now = (long)Math.Floor(Now / spell);
            var until = (now + 1) * spell - Now;
            var text = new StringBuilder(FormattableString.Invariant($"weather: spell {now} of {spell} s; the next in {until / 60:0.0} min; memory back to spell {First(now)}"));
            text.Append("\n  the lowlands now: ").Append(string.Join(", ", Lowland.Select((b, i) => $"{b} {Draw(now, lists[i])?.m_name ?? "?"}")))
                .Append(FormattableString.Invariant($"; pulse {Pulse(now):0.00}"));
            var forced = TestRain.Describe();
            if (forced != null) text.Append("\n  ").Append(forced);
            var sector = WorldGenerator.instance.GetBiomeSector(at, false);
            var list = EnvMan.instance.GetAvailableEnvironments(sector);
            var here = list == null ? "?" : Draw(now, new List<EnvEntry>(list))?.m_name ?? "?";
            var shown = EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "?";
            text.Append($"\n  here ({sector.Biome}{(sector.AltBiomes.Count > 0 ? ", " + string.Join(", ", sector.AltBiomes.Select(a => a.m_name)) : "")}): the sky shows {shown}, rebuilt {here}: ").Append(shown == here ? "AGREE" : "DIFFER (an event, a weather zone or the spell just turned? else the rebuild is wrong)");
            // The four tanks' swell now.
            var swell = new float[4];
            Swells(swell);
            text.Append(FormattableString.Invariant($"\n  rivers swollen by rain: creeks +{swell[0]:0.00}, 20 m +{swell[1]:0.00}, 60 m +{swell[2]:0.00}, great +{swell[3]:0.00}; the levels follow +{LevelSwell():0.00}"));
            text.Append(Agrees() ? (ZNet.instance.IsServer() ? " (this game hosts the weather)" : string.IsNullOrEmpty(ServerSignature) ? " (no word from the server yet)" : " (the server's weather: the same)") : " (the server's weather differs: " + Difference(listsFor, ServerSignature) + ")");
            var ahead = new List<string>();
            var skimming = now + 1;
            // Looks at most 60 spells ahead and stops after four rainy ones.
            while (skimming <= now + 60 && ahead.Count < 4)
            {
                var p = Pulse(skimming);
                if (p > 0)
                {
                    var in2 = (skimming * spell - Now) / 60;
                    var wet = string.Join(", ", Lowland.Select((b, i) => (b, e: Draw(skimming, lists[i]))).Where(x => Intensity(x.e) > 0).Select(x => $"{x.b} {x.e.m_name}"));
                    ahead.Add(FormattableString.Invariant($"spell {skimming} in {in2:0} min ({wet}; pulse {p:0.00})"));
                }
                skimming++;
            }
            text.Append("\n  the next rains in the lowlands: ").Append(ahead.Count > 0 ? string.Join("; ", ahead) : "none in the next 60 spells");
            return text.ToString();
        }

        /// <summary>The pulse a forced test rain of a kind gives: its intensity above the lowlands' mean usual wetness.</summary>
        internal static float TestPulse(string kind)
        {
            Lists();
            var intensity = kind == "thunder" ? Mathf.Clamp(Stage.StormSwell.Value / Math.Max(Stage.RainSwell.Value, 0.01f), 1f, 3f)
                : kind == "light" ? 0.4f : 1f;
            // With no lists bound yet the mean usual wetness is 0 and the pulse is the full
            // intensity.
            var mean = usual.Length > 0 ? usual.Average() : 0f;
            return (float)(Math.Round(Math.Max(0f, intensity - mean) * 1000) / 1000);
        }

        /// <summary>The clock's reset: the kept pulses, the lists, the server's signature and the sender's memory.</summary>
        internal static void Reset()
        {
            pulses.Clear();
            listsFor = null;
            // -1 never equals a frame count, so the next Lists rebuilds even within the same
            // frame.
            listsFrame = -1;
            lists = new List<EnvEntry>[0];
            usual = new float[0];
            ServerSignature = null;
            differsSince = -1f;
            saidDiffers = false;
            sentSignature = null;
        }

        /// <summary>The four lowlands whose weather feeds the rivers.</summary>
        private static readonly Heightmap.Biome[] Lowland =
            { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands };

        /// <summary>The tanks' delays: each one's rain is the forecast pushed off this far.</summary>
        private static readonly float[] Delay = { 0f, 0f, 300f, 600f };
        /// <summary>
        /// Seconds to close about 63% of the gap; each tank falls more slowly than it fills. The
        /// tanks are the creeks, 20 m, 60 m and great rivers, in that order.
        /// </summary>
        private static readonly float[] FillTime = { 120f, 300f, 720f, 1500f };
        private static readonly float[] FallTime = { 480f, 1080f, 1800f, 2700f };
        private static readonly float[] Gain = { 0.36f, 0.32f, 0.3f, 0.3f };
        private static int listsFrame = -1;
        private static List<EnvEntry>[] lists = new List<EnvEntry>[0];
        private static float[] usual = new float[0];

        /// <summary>When the server's signature was first seen to differ, or -1.</summary>
        private static float differsSince = -1f;
    }
}
