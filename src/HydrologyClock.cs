/*
 * Supplies the time references used for water levels: server time, weather-spell length, snapped
 * instants for level reads, the fraction of the day, and the position within a season. Season data
 * comes from Seasonality at most once per frame and is cached in static fields shared by SeasonAt
 * and SeasonBegan. It also compresses a physical head into a displayed head, with the matching
 * playback speed.
 */
using System;
using UnityEngine;

namespace Dalvavo;

internal static class HydrologyClock {
    internal const double LevelLag = 300;
    internal const double LevelStep = 75;

    internal static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    internal static long Spell => EnvMan.instance != null ? Math.Max(1L, EnvMan.instance.m_environmentDuration) : 1200L;

    /// <summary>
    /// With floods on, time snaps down to 75-second steps, so 400 gives 375.
    /// </summary>
    internal static double LevelInstant(double time) => RiverLevels.FloodsNow ? Math.Floor(time / LevelStep) * LevelStep : SpellInstant(time);
    internal static double SpellInstant(double time) {
        long spell = Spell;
        double lag = Math.Min(LevelLag, spell * 0.5);
        // Lag is capped at half a spell. With spell 1200 and lag 300, time 1000 gives 300 and time
        // 1600 gives 1500.
        return Math.Floor((time - lag) / spell) * spell + lag;
    }
    internal static float DayFraction(double time) {
        double day = EnvMan.instance != null ? Math.Max(1L, EnvMan.instance.m_dayLengthSec) : 1800.0;
        double cyclePos = (time % day) / day;
        // The % operator keeps the sign of a negative time, so 1 is added to wrap the result into
        // [0, 1).
        return (float)(cyclePos < 0.0 ? cyclePos + 1.0 : cyclePos);
    }

    private static int seasonFrame = -1;
    private static bool seasonKnown;
    private static int seasonWhich;
    private static double seasonStart, seasonLength;
    internal static bool SeasonAt(double time, out int season, out float through) {
        season = -1; through = .5f;
        if (!Look()) return false;
        // With no positive length, through stays 0.5.
        if (seasonLength <= 0) { season = (seasonWhich + 1) % 4; return true; }
        double phase = (time - seasonStart) / seasonLength;
        double whole = Math.Floor(phase);
        // The double modulo keeps negative phases in 0..3. With seasonWhich 2 and whole -4, it
        // gives 3.
        season = (int)((((seasonWhich + 1 + (long)whole) % 4L) + 4L) % 4L);
        through = Mathf.Clamp01((float)(phase - whole));
        return true;
    }
    internal static bool SeasonBegan(out double start) {
        bool known = Look();
        start = seasonStart;
        return known;
    }
    private static bool Look() {
        if (Time.frameCount != seasonFrame) {
            seasonFrame = Time.frameCount;
            seasonKnown = Seasonality.Now(out seasonWhich, out double start, out seasonLength);
            seasonStart = Math.Round(Now - start, 3);
        }
        return seasonKnown;
    }
    // the season window is cached for the frame; Reset forces a fresh read
    internal static void Reset() => seasonFrame = -1;

    internal const float PlaybackKnee = 20f;
    // displayed head: knee * asinh(physical / knee), never below physical / ceiling
    internal static float PlaybackShown(float physical, float ceiling) {
        // The negated test also sends NaN to 0.
        if (!(physical > 0f)) return 0f;
        double arc = physical / PlaybackKnee;
        double logarithm = Math.Log(arc + Math.Sqrt(arc * arc + 1.0));
        // With physical 20, arc is 1, so the result is about 17.63. The speed is then about 1.13.
        return (float)Math.Max((double)physical / Math.Max(1f, ceiling), PlaybackKnee * logarithm);
    }
    // physical over displayed head, clamped to [1, ceiling]
    internal static float PlaybackSpeed(float physical, float ceiling) {
        float cap = Math.Max(1f, ceiling);
        if (!(physical > 0f)) return 1f;
        float shown = PlaybackShown(physical, cap);
        return shown > 0f ? Mathf.Clamp(physical / shown, 1f, cap) : 1f;
    }
}
