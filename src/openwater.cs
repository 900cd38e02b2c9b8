using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo;

/* winter freeze: with Seasonality installed, a 64 m zone whose water moves at least this fast stays unfrozen
   (config: Stage/IceFreeSpeed, 0 = everything freezes). FreezeWater is prefixed off for such a zone, and
   every three seconds any frozen zone that should stay open is thawed again. */
internal static class OpenWater {
    internal static ConfigEntry<float> Speed;
    /// <summary>
    /// Cached answer per zone key, true when the zone stays open; only complete answers are stored.
    /// </summary>
    static readonly ConcurrentDictionary<long, bool> zones = new ConcurrentDictionary<long, bool>();
    static object seenField;
    static float next;
    static bool looked;
    static FieldInfo instances, frozen;
    static MethodInfo thaw;

    internal static void Bind(ConfigFile config) {
        Speed = config.Bind("Stage", "IceFreeSpeed", 0f, "With Seasonality's winter freeze: a 64 m zone where a river runs at least this fast (m/s: its rapids and narrows, about 2.2) stays open, as do the strongest tidal races and whirlpools. Seasonality freezes whole 64 m squares, so open water shows as square holes in the ice. 0 = everything freezes.");
        // Any of these three settings changes which zones count as fast, so every cached answer is
        // dropped.
        config.SettingChanged += (_, e) => { if (ReferenceEquals(e.ChangedSetting, Speed) || ReferenceEquals(e.ChangedSetting, CurrentField.Speed)
            || ReferenceEquals(e.ChangedSetting, CurrentField.Tides)) zones.Clear(); };
    }

    internal static void Reset() { zones.Clear(); seenField = null; next = 0; }

    /* true: this zone is moving fast enough to keep open; cached per zone and cleared whenever the field
       changes */
    internal static bool Open(Vector3 point) {
        // Zero or a negative speed turns the feature off, so nothing is kept open.
        if (Speed.Value <= 0) return false;
        object token = CurrentField.Token;
        // A new field token means the water has changed, so answers cached against the old field
        // no longer hold.
        if (!ReferenceEquals(token, seenField)) { zones.Clear(); seenField = token; }
        Vector2s id = ZoneSystem.GetZone(point); long key = CurrentField.Key(id.x, id.y);
        if (zones.TryGetValue(key, out bool fast)) return fast;
        fast = CurrentField.FastWater(ZoneSystem.GetZonePos(id), Speed.Value, out bool complete);
        // An incomplete answer is returned but not cached, so the zone is asked again on the next
        // call.
        if (complete) zones[key] = fast;
        return fast;
    }

    /* the sweep: every three seconds, thaw each frozen zone that should stay open */
    internal static void Update(float now) {
        if (now < next || Speed.Value <= 0) return;
        // The next sweep is scheduled before any work, so even a sweep that returns early waits
        // three seconds.
        next = now + 3f;
        // The lookup runs only once; if Seasonality is absent, the members stay null and every
        // later sweep returns at the check below.
        if (!looked) {
            looked = true;
            Type freezer = AccessTools.TypeByName("Seasonality.FrozenZones");
            if (!ReferenceEquals(freezer, null)) {
                instances = AccessTools.Field(freezer, "Instances");
                frozen = AccessTools.Field(freezer, "m_frozen");
                thaw = AccessTools.Method(freezer, "ThawWater");
            }
        }
        if (ReferenceEquals(instances, null) || ReferenceEquals(frozen, null) || ReferenceEquals(thaw, null)) return;
        if (!(instances.GetValue(null) is System.Collections.IList list)) return;
        foreach (object zone in list) {
            // The Unity null check also skips destroyed zones; zones that are not frozen are left
            // alone.
            if (!(zone is Component comp) || comp == null || !(frozen.GetValue(zone) is bool is_frozen) || !is_frozen) continue;
            if (Open(comp.transform.position)) thaw.Invoke(zone, null);
        }
    }

    /* prefix on Seasonality's own FrozenZones.FreezeWater, skipped when that method is absent: a zone
       where the field says moving water stays thawed */
    [HarmonyPatch]
    internal static class Freezing {
        static MethodBase TargetMethod() { return AccessTools.Method(AccessTools.TypeByName("Seasonality.FrozenZones"), "FreezeWater"); }
        /// <summary>
        /// Harmony applies this patch only when Prepare returns true, so without the method nothing
        /// is patched.
        /// </summary>
        static bool Prepare() { Type t = AccessTools.TypeByName("Seasonality.FrozenZones"); return !ReferenceEquals(t, null) && !ReferenceEquals(AccessTools.Method(t, "FreezeWater"), null); }
#pragma warning disable IDE1006
        /// <summary>
        /// Returning false skips FreezeWater for an open zone; a null instance lets the original
        /// run.
        /// </summary>
        static bool Prefix(Component __instance) { return __instance == null || !OpenWater.Open(__instance.transform.position); }
#pragma warning restore IDE1006
    }
}
