using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo;

/* Reads Seasonality's season clock, its water-freeze switch and its frozen zones by reflection. Absent,
   every reader here answers as if there were no season. */
internal static class Seasonality {
    static bool looked;
    static MethodInfo season, elapsed, length;
    static FieldInfo freezes;
    static Type zoneIce;
    static FieldInfo iceVolume, iceOn;
    static void Look() {
        if (looked) return;
        // Set before resolving, so a failed lookup is never retried.
        looked = true;
        Type t = AccessTools.TypeByName("Seasonality.SeasonTime");
        if (ReferenceEquals(t, null)) return;
        season = AccessTools.Method(t, "GetCurrentSeason");
        elapsed = AccessTools.Method(t, "GetTimeElapsed");
        length = AccessTools.Method(t, "GetSeasonLength");
        freezes = AccessTools.Field(AccessTools.TypeByName("Seasonality.Configs"), "m_waterFreezes");
        zoneIce = AccessTools.TypeByName("Seasonality.FrozenZones");
        iceVolume = !ReferenceEquals(zoneIce, null) ? AccessTools.Field(zoneIce, "m_waterVolume") : null;
        iceOn = !ReferenceEquals(zoneIce, null) ? AccessTools.Field(zoneIce, "m_frozen") : null;
        // zoneIce is cleared unless both fields exist, so Iced needs only this one check.
        if (ReferenceEquals(iceVolume, null) || ReferenceEquals(iceOn, null)) zoneIce = null;
    }

    internal static bool Present { get { Look(); return !ReferenceEquals(season, null); } }

    /* which season it is, and how far through it (Seasonality's own clock): true while its three
       methods resolve; a failure shows as absent rather than read as a season */
    internal static bool Now(out int which, out double into, out double total) {
        // When this returns false, the outputs are -1 and zeros.
        Look(); which = -1; into = total = 0;
        if (ReferenceEquals(season, null) || ReferenceEquals(elapsed, null) || ReferenceEquals(length, null)) return false;
        try { which = Convert.ToInt32(season.Invoke(null, null)); into = Convert.ToDouble(elapsed.Invoke(null, null)); total = Convert.ToDouble(length.Invoke(null, null)); return true; }
        catch (Exception) { season = null; return false; }
    }

    /* true while Seasonality's winter is underway */
    internal static bool IsWinter() {
        Look();
        if (ReferenceEquals(season, null)) return false;
        // The season value is compared by its name.
        try { return season.Invoke(null, null).ToString() == "Winter"; }
        catch (Exception) { season = null; return false; }
    }

    /* whether winter freezes water at all (Seasonality's own switch) */
    internal static bool WaterFreezes() {
        Look();
        // A missing field or entry reads as "no freeze".
        return freezes?.GetValue(null) is ConfigEntryBase entry && entry.BoxedValue.ToString() == "On";
    }

    /* true when this volume belongs to a Seasonality frozen zone that is currently frozen */
    internal static bool Iced(WaterVolume volume) {
        Look();
        if (ReferenceEquals(zoneIce, null) || volume == null || volume.m_useGlobalWind) return false;
        try {
            Component z = volume.GetComponentInParent(zoneIce);
            // The volume must be the zone's own water volume, not just any water beneath it.
            return z != null && ReferenceEquals(iceVolume.GetValue(z), volume) && iceOn.GetValue(z) is bool on && on;
        } catch (Exception) { zoneIce = null; return false; }
    }
}
