using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    // The surface of a slot (a channel where a river is deep for its width) stays smooth, while the
    // water below now and then pulls a swimmer under for a moment: a danger no surface sign shows.
    // Only a slot with ground rising above the surface on both sides within eight metres counts, and
    // the pull fades out as the water turns white.
    //
    // Wading and walking aren't swimming and don't feel it.
    [HarmonyPatch]
    internal static class Strid
    {
        internal static ConfigEntry<float> Strength;

        /// <summary>
        /// How far to look on each side of the swimmer for ground rising above the surface.
        /// </summary>
        private const float Reach = 8f;
        private const float Step = 1f;   // m between ground samples across a slot
        private const float Look = 0.5f; // s between readings of the slot's shape
        private const float Grace = 3f;

        // What one swimmer remembers: how full a slot this is, read every half second, when the
        // next pull may come, when the swimmer was last in a slot and until when a pull runs.
        private sealed class Slot
        {
            public float Shape;
            public float LookAt = 0f;
            public float Next = 0f;
            public float Seen = -10f;
            public float Until = -1f;
        }

        /// <summary>
        /// Weak keys: a swimmer's memory goes with the Character, so nothing needs clearing when
        /// one is destroyed.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Slot> slots = new ConditionalWeakTable<Character, Slot>();

        internal static void Bind(ConfigFile config)
        {
            Strength = BindIn(config);
        }

        // Binds [Currents] Strid. An old [Currents] Undertow line left in the file carries its value
        // over (unless Strid is there already) and is taken out of the file; say tells the log.
        internal static ConfigEntry<float> BindIn(ConfigFile config, bool say = true)
        {
            // Read by reflection. If the property can't be found, orphans is null and Strid is
            // bound with no carry-over.
            var orphans = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                                            ?.GetValue(config) as Dictionary<ConfigDefinition, string>;
            var legacy = new ConfigDefinition("Currents", "Undertow");
            // Checked before Bind, because binding takes a Strid line in the file off the orphan
            // list.
            bool kept = orphans != null && orphans.ContainsKey(new ConfigDefinition("Currents", "Strid"));
            var current = config.Bind("Currents", "Strid", 1.0f,
                                      "Where a river runs fast through a slot (a channel deep for its width), its surface stays smooth and calm while the water below "
                                    + "pulls swimmers under now and then, for a moment: a danger the calm surface doesn't show. Only true slots: from three times as "
                                    + "wide as deep, 2 m deep and 1 m/s, in full at one and a half times as wide as deep, 3 m deep and 2 m/s; fading out as the water "
                                    + "turns white. Above 1 pulls harder, not more often (0 = never, up to 2).");
            // With no orphan list or no Undertow line there is nothing to carry, and the file is
            // left alone.
            if (orphans == null || !orphans.TryGetValue(legacy, out string was)) return current;
            orphans.Remove(legacy);
            if (!kept)
                current.SetSerializedValue(was);
            // Save writes the orphans back with the rest, so the Undertow line only leaves the
            // file once it is out of the list.
            config.Save();
            if (say)
                Status.Write(kept
                    ? "settings: [Currents] Undertow (" + was + ") left over beside [Currents] Strid (" + current.GetSerializedValue() + "): Strid kept, the old line taken out of the file"
                    : "settings: [Currents] Undertow is now [Currents] Strid: its value (" + was + ") carried over as " + current.GetSerializedValue() + ", and the old line taken out of the file");
            return current;
        }

        // On a throwaway file: an old Undertow line carries over into Strid and leaves the file,
        // and a second read finds the same value and the same file; nothing is logged.
        internal static bool CarryTest(out string said)
        {
            string path = Path.Combine(Path.GetTempPath(), $"Dalvavo-carrytest-{Guid.NewGuid():N}.cfg");
            try
            {
                // Only Undertow is written, so Strid can get 0.5 from nowhere else.
                File.WriteAllText(path, "[Currents]\n\nUndertow = 0.5\n");
                var first = BindIn(new ConfigFile(path, true), false);
                string after = File.ReadAllText(path);
                bool carried = Math.Abs(first.Value - 0.5f) < 1e-6f && after.Contains("Strid = 0.5") && !after.Contains("Undertow =");
                // The second read must find nothing left to carry, and the file must match the
                // first result character for character.
                bool again = Math.Abs(BindIn(new ConfigFile(path, true), false).Value - 0.5f) < 1e-6f && File.ReadAllText(path) == after;
                said = "an old [Currents] Undertow = 0.5 carried over: Strid " + first.Value.ToString("0.0#", CultureInfo.InvariantCulture)
                     + ", the old line " + (after.Contains("Undertow =") ? "STILL THERE" : "gone") + "; read again: " + (again ? "the same" : "CHANGED");
                return carried && again;
            }
            catch (Exception e) { said = "the old [Currents] Undertow carried over: couldn't be tried (" + e.GetBaseException().Message + ")"; return false; }
            finally { try { File.Delete(path); } catch (Exception) { } }
        }

        // After the swim, on the machine that owns the swimmer: read the slot every half second,
        // start a pull when one comes due and hold the swimmer under while it lasts.
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        [HarmonyPostfix]
        private static void Pull(Character __instance, ZNetView ___m_nview, Rigidbody ___m_body)
        {
            float strength = Mathf.Clamp(Strength.Value, 0f, 2f);
            // Off when Strid is 0 or the current push for this kind of swimmer (players or mobs)
            // is off.
            if (strength <= 0f || (__instance.IsPlayer() ? CurrentPush.Players : CurrentPush.Mobs).Value <= 0f) return;
            // Only the owner moves the body; on other machines the pull would fight the owner's
            // updates.
            if (___m_body == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            if (!CurrentPush.Flow(__instance.transform.position, out var tailwind, out bool blocked) || blocked) return;
            float speed = tailwind.magnitude;
            float fuel = Mathf.InverseLerp(1f, 2f, speed);    // nothing up to 1 m/s, in full from 2 m/s
            if (fuel <= 0f) return;
            var at = __instance.transform.position;
            // White water shows its danger: the pull fades out as the water turns white.
            float depth = CurrentField.TryGetDepth(at, out float found) ? found : 10f;
            // The whiter of the two readings counts; once it reaches 1 there is no pull.
            float lit = 1f - Math.Max(FlowFlecks.Whiteness(speed, depth), CurrentField.EyeAt(at));
            if (lit <= 0f) return;
            var slot = slots.GetOrCreateValue(__instance);
            float now = Time.time;
            // The shape costs up to 17 ground lookups (1 here plus 8 each side), so it is read at
            // most twice a second. A fresh Slot has LookAt 0, so the first frame reads it.
            if (now >= slot.LookAt)
            {
                slot.LookAt = now + Look;
                slot.Shape = Shape(at, __instance.GetLiquidLevel(), tailwind);
            }
            // For example, a shape of 0.5, full fuel and lit 0.8 give how 0.4.
            float how = slot.Shape * fuel * lit;
            if (how <= 0f) return;
            // Seen starts at -10, so entering a slot (or coming back after more than a second out)
            // holds off any pull for at least 3 s.
            if (now - slot.Seen > 1f) slot.Next = Math.Max(slot.Next, now + 3f);   // out a while: not again so soon
            slot.Seen = now;
            float who = (__instance.GetInstanceID() % 1000) * 0.618f + 0.37f;   // its own stretch of the noise
            // The threshold is 0.75 at how 0 and 0.65 at how 1. The noise advances 0.25 per
            // second, so a rise above it lasts seconds, not frames.
            if (now >= slot.Next && Mathf.PerlinNoise(now * 0.25f, who + 120f) > 0.75f - 0.1f * how)
            {
                // The pull lasts 0.5 s at how 0 and 0.8 s at how 1.
                slot.Until = now + 0.5f + 0.3f * how;   // the pull, longer where the slot's fuller
                slot.Next = slot.Until + Mathf.Lerp(40f, 15f, how);   // the rest: 40 s in a small slot, down to 15 in a full one
            }
            if (now < slot.Until)
                CurrentPush.HoldUnder(__instance, ___m_body, 1.5f * Mathf.Min(how * strength, 1.5f));
        }

        // How much of a slot a swimmer is in: walking across the current both ways, the ground has to
        // rise above the surface within eight metres on each side (else 0: open water); the fuller
        // the narrower the slot is for its depth, and the deeper it is, from 2 m to 3 m.
        private static float Shape(Vector3 at, float level, Vector2 current)
        {
            var zone = ZoneSystem.instance;
            // A level below -1000 is taken as no water. A near-zero current gives no direction to
            // walk across.
            if (zone == null || level < -1000f || current.sqrMagnitude < 1e-6f) return 0f;
            if (!zone.GetGroundHeight(new Vector3(at.x, level, at.z), out float here) || here >= level) return 0f;
            // This is perpendicular to the current; the two signs below walk to each bank.
            var across = new Vector2(-current.y, current.x).normalized;
            float depth = level - here;
            float reach = 0f;
            for (int sign = -1; sign <= 1; sign += 2)
            {
                float last = here;
                bool out0 = false;
                for (float d = 1f; d <= Reach; d += Step)
                {
                    var p = new Vector3(at.x + across.x * d * sign, level, at.z + across.y * d * sign);
                    // One unreadable ground sample gives up on the slot.
                    if (!zone.GetGroundHeight(p, out float g)) return 0f;
                    // Interpolates where the ground crosses the surface. last is always below the
                    // surface, so g - last is positive. Example: last 0.5 m below, g 1.5 m above
                    // at d = 4 gives 4 - 1.5 / 2 = 3.25 m.
                    if (g >= level) { reach += d - Step * (g - level) / (g - last); out0 = true; break; }
                    // depth is the deepest sample across the slot, not just the depth here.
                    depth = Math.Max(depth, level - g);
                    last = g;
                }
                if (!out0) return 0f;   // open water
            }
            // reach is the bank-to-bank width. Example: 6 m wide and 3 m deep is a ratio of 2;
            // InverseLerp gives 0.67 and SmoothStep 0.74, times full depth, so 0.74.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3f, 1.5f, reach / depth)) * Mathf.InverseLerp(2f, 3f, depth);
        }
    }
}
