using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dalvavo;

// Under the minimap, when you're by tidal water: how the tide runs and when it turns.
internal static class TideClock
{
    internal static ConfigEntry<bool> Enabled;

    private static TMP_Text label;
    private static float next;

    internal static RectTransform Shown => label != null && label.gameObject.activeSelf ? (RectTransform)label.transform : null;

    internal static void Bind(ConfigFile config) =>
        Enabled = config.Bind("Hud", "TideClock", true,
            "Client: under the minimap, while you're by tidal water, how the tide runs and when it turns.");

    internal static void Update(float now)
    {
        // Runs at most once a second, so the label text and its placement refresh on that beat.
        if (now < next) return;
        next = now + 1f;

        var player = Player.m_localPlayer;
        var text = Enabled.Value && player != null && EnvMan.instance != null ? Line(player.transform.position) : null;
        if (text == null)
        {
            if (label != null) label.gameObject.SetActive(false);
            return;
        }
        // If the minimap isn't ready, no label is made and the next tick tries again.
        if (label == null && !Make()) return;
        label.gameObject.SetActive(true);
        label.text = text;
        Place();
    }

    private static string Line(Vector3 at)
    {
        if (NorthIce.Share(at.x, at.z) <= 0f) return null;

        // Tidal here: the strongest tide at this spot or four points around it, and the race range over water there.
        var sea = CurrentField.SeaNow;
        var tidal = 0f;
        var race = 0f;
        for (var i = 0; i < 5; i++)
        {
            var p = i == 0 ? at : at + Quaternion.Euler(0f, 90f * i, 0f) * new Vector3(60f, 0f, 0f);
            tidal = Math.Max(tidal, CurrentField.TideAt(p).magnitude);
            // The race counts only where the ground lies at least 0.3 below water level.
            if (sea != null && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p) < ZoneSystem.instance.m_waterLevel - 0.3f)
                race = Math.Max(race, sea.Range(p.x, p.z) * NorthIce.Share(p.x, p.z));
        }
        if (tidal < 0.03f && race < 0.25f) return null;

        // The tide's phase here: the global angle minus the time it takes to reach this spot, kept in one turn.
        var flood = CurrentField.TideAngle - (sea != null ? sea.Lag(at.x, at.z) : 0f);
        // Wraps the phase into [0, 2π), e.g. -1 becomes about 5.28, so the % π below and
        // MinutesToTurn never see a negative angle.
        flood -= 2f * Mathf.PI * Mathf.Floor(flood / (2f * Mathf.PI));
        var swing = Mathf.Sin(flood);                   // -1 at ebb, +1 at flood
        var toTurn = -Mathf.Cos(flood);                 // >0 near high water, <0 near low water
        var minutes = TideTime.MinutesToTurn(flood);
        // True in the first quarter of each half-turn, while |swing| is still rising: 0.5 rad is
        // building, 2.0 rad is easing.
        var building = flood % Mathf.PI < Mathf.PI / 2f;

        var held = !float.IsNaN(Commands.TideHold);
        string when;
        // Near zero swing counts as slack water, and toTurn tells high from low.
        if (Math.Abs(swing) < 0.15f)
            when = toTurn > 0f ? "High water · ebb next" : "Low water · flood next";
        else
        {
            var stage = Math.Abs(swing) > 0.85f ? "full" : building ? "building" : "easing";
            when = string.Format("{0} tide · {1} · {2} water in {3:0} min",
                swing > 0f ? "Flood" : "Ebb", stage, swing > 0f ? "high" : "low", Math.Max(1f, minutes));
        }
        if (held)
            when = (Math.Abs(swing) < 0.15f ? toTurn > 0f ? "High water" : "Low water" : swing > 0f ? "Flood tide" : "Ebb tide") + " · held";

        var kind = TideTime.Kind(CurrentField.TideStrength);
        // Only lines containing " tide · " gain the kind; slack lines stay unchanged.
        if (kind != null) when = when.Replace(" tide · ", " tide · " + kind + " · ");
        if (TideLevels.Range.Value > 0f) when += string.Format(" · {0:+0.0;-0.0} m", TideLevels.Here(at));

        // Race here now: the tidal flow, scaled by how hard the tide runs at this point of the turn.
        var speed = CurrentField.TideAt(at).magnitude * CurrentField.TideStrength * Math.Abs(swing);
        if (speed >= 0.5f) when += string.Format(" · race {0:0.0} m/s", speed);

        if (CurrentField.WhirlpoolNear(at, 400f)) when += " · whirlpool turning";
        return when;
    }

    private static bool Make()
    {
        if (!Make("Dalvavo_TideClock", out label)) return false;
        Place();
        return true;
    }

    // A small label by that name on the minimap, made like its biome name (the tide clock's and the boat
    // speed's); false while the minimap isn't ready.
    internal static bool Make(string name, out TMP_Text label)
    {
        label = null;
        var map = Minimap.instance;
        var sample = map != null ? map.m_biomeNameSmall : null;
        if (sample == null || map.m_smallRoot == null || map.m_mapImageSmall == null) return false;

        var go = UnityEngine.Object.Instantiate(sample.gameObject, map.m_smallRoot.transform);
        go.name = name;
        var animator = go.GetComponent("Animator");
        if (animator != null) UnityEngine.Object.Destroy(animator);

        label = go.GetComponent<TMP_Text>();
        label.fontSize = sample.fontSize * 0.6f;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
        label.alignment = TextAlignmentOptions.TopRight;

        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        // Top-right pivot: Place sets the label's top-right corner just under the map's
        // bottom-right corner, so text grows leftward.
        rt.pivot = new Vector2(1f, 1f);
        return true;
    }

    private static void Place() => Place(label, out _);

    // Sizes a label and sets it just under the minimap's bottom-right corner; gives back the map's corners
    // on screen and its height there.
    internal static Vector3[] Place(TMP_Text label, out float unit)
    {
        var map = Minimap.instance.m_mapImageSmall.rectTransform;
        var rt = (RectTransform)label.transform;

        var corners = new Vector3[4];
        map.GetWorldCorners(corners);

        unit = corners[1].y - corners[0].y;            // the map's height on screen
        rt.sizeDelta = new Vector2(map.rect.width * 2f, label.fontSize * 1.4f);
        rt.position = corners[3] - new Vector3(0f, unit * 0.03f, 0f);
        return corners;
    }
}
