using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo;

internal static class TideTime
{
  internal static ConfigEntry<float> SpringNeap;
  internal static ConfigEntry<float> Month;

  private const double Tau = 2.0 * Math.PI;

  // The size of the spring/neap swing and the length of the tidal month.
  internal static void Bind(ConfigFile config)
  {
    SpringNeap = config.Bind("Currents", "SpringNeap", 0.35f, "How much bigger spring tides are than the average, and neap tides smaller (0.35: springs x1.35, neaps x0.65; 0 = every day the same).");
    Month = config.Bind("Currents", "TidalMonth", 16.0f, "Without Seasonality: game days from one full moon to the next (spring tides every half of it, neaps between). With Seasonality each season is one lunar month, full moon as it begins.");
  }

  // Game days elapsed, fractional.
  internal static double Days
  {
    get
    {
      if (ZNet.instance == null || EnvMan.instance == null) return 0.0;
      return ZNet.instance.GetTimeSeconds() / DayLength;
    }
  }

  internal static double DayLength
  {
    // Falls back to 1800 s when there is no EnvMan, and never divides by less than one second.
    get { return EnvMan.instance != null ? Math.Max(1L, EnvMan.instance.m_dayLengthSec) : 1800.0; }
  }

  // The position in the lunar "month" and its length in days. With Seasonality the month is one
  // season and its clock rules: the moon is full as each season begins.
  private static double Moon(double days, out double monthDays)
  {
    double elapsed;
    double span;
    int season;
    // The season's clock is used only when a season lasts at least two days; otherwise the
    // configured month, floored at two days.
    if (Seasonality.Now(out season, out elapsed, out span) && span >= 2.0 * DayLength)
    {
      monthDays = span / DayLength;
      return Mathf.Clamp01((float)(elapsed / span));
    }
    monthDays = Math.Max(2.0, (double)Month.Value);
    return (days / monthDays) % 1.0;
  }

  // The tide's angle in its cycle, in [0, 2pi).
  internal static float Angle(double days)
  {
    double mDays;
    // Two turns a day, set back two turns a month. With a 16-day month the tide comes 1/8 of a
    // turn later each day. C# % keeps the sign, so the next line folds negatives into range.
    double angle = 2.0 * Tau * (days - Moon(days, out mDays)) % Tau;
    return (float)(angle < 0.0 ? angle + Tau : angle);
  }

  internal static float Strength(double days)
  {
    double mDays;
    // The cosine peaks at moon 0 and 0.5, giving springs twice a month and neaps at the quarters.
    // With 0.35 that is 1.35 and 0.65.
    return 1.0f + SpringNeap.Value * (float)Math.Cos(2.0 * Tau * Moon(days, out mDays));
  }

  // Game minutes from now until the tide's angle next reaches a multiple of pi.
  internal static float MinutesToTurn(float angle)
  {
    double mDays;
    Moon(Days, out mDays);
    // Radians per day. With a 16-day month: 4π·15/16 ≈ 11.78.
    double omega = 2.0 * Tau * (1.0 - 1.0 / mDays);
    return (float)((Math.PI - (angle % Math.PI)) / omega * DayLength / 60.0);
  }

  internal static float DaysToSpring(double days)
  {
    double mDays;
    double moon = Moon(days, out mDays);
    // Days to the next half month. At moon 0.3 of 16 days: 0.2·16 = 3.2; exactly at a spring it
    // gives 0.
    return (float)((0.5 - moon % 0.5) % 0.5 * mDays);
  }

  internal static double MoonNow(out double monthDays)
  {
    return Moon(Days, out monthDays);
  }

  internal static double MoonAt(double days, out double monthDays)
  {
    return Moon(days, out monthDays);
  }

  internal static string Kind(float strength)
  {
    float slack = SpringNeap.Value;
    if (slack <= 0.0f) return null;
    // Names only the outer 40% of the swing. With 0.35 that is above 1.21 or below 0.79.
    if (strength > 1.0f + slack * 0.6f) return "spring";
    if (strength < 1.0f - slack * 0.6f) return "neap";
    return null;
  }
}
