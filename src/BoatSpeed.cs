using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace Dalvavo;

// Under the minimap (under the tide clock when it shows), while you're aboard a boat: its speed over the
// ground, through the water, and the current it sails in.
internal static class BoatSpeed
{
    internal static ConfigEntry<bool> Enabled;

    private static TMP_Text label;
    private static float next;

    internal static void Bind(ConfigFile config) =>
        Enabled = config.Bind("Hud", "BoatSpeed", true,
            "Client: under the minimap, while you're aboard a boat, its speed over the ground and through the water, and the current's.");

    internal static void Update(float now)
    {
        // Four times a second is enough for a speed to read.
        if (now < next) return;
        next = now + 0.25f;

        var player = Player.m_localPlayer;
        var text = Enabled.Value && player != null ? Line(player) : null;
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

    private static string Line(Player player)
    {
        Ship ship = null;
        foreach (var s in UnityEngine.Object.FindObjectsOfType<Ship>())
            if (s != null && s.GetPlayers().Contains(player)) { ship = s; break; }
        var body = ship != null ? ship.GetComponent<Rigidbody>() : null;
        if (body == null) return null;
        var v = body.linearVelocity;
        var ground = new Vector2(v.x, v.z);
        CurrentPush.Flow(body.worldCenterOfMass, out var flow);
        var water = ground - flow;
        var line = string.Format("Boat {0:0.0} m/s ({1:0.0} kn) over ground · {2:0.0} through the water", ground.magnitude, ground.magnitude * 1.944f, water.magnitude);
        if (flow.magnitude >= 0.1f)
        {
            // The current against the boat's heading: with it, against it, or across.
            var heading = new Vector2(ship.transform.forward.x, ship.transform.forward.z).normalized;
            var with = Vector2.Dot(flow.normalized, heading);
            line += string.Format(" · current {0:0.0} m/s {1}", flow.magnitude, with > 0.5f ? "with you" : with < -0.5f ? "against you" : "across");
        }
        return line;
    }

    private static bool Make()
    {
        if (!TideClock.Make("Dalvavo_BoatSpeed", out label)) return false;
        Place();
        return true;
    }

    // Under the map's bottom-right corner, or under the tide clock when that shows.
    private static void Place()
    {
        var corners = TideClock.Place(label, out var unit);
        var above = TideClock.Shown;
        if (above != null)
        {
            var clock = new Vector3[4];
            above.GetWorldCorners(clock);
            label.transform.position = new Vector3(corners[3].x, clock[0].y - unit * 0.01f, corners[3].z);
        }
    }
}
