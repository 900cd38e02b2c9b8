using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Dalvavo {
  // DamMarks backs `dalvavo dam show|off`: where each dam within a kilometre spills at its lowest, marked in the world
  // (a coloured beam up into the sky, seen through trees and hills, a ring where the water spills and a label with its level)
  // and as a pin on the map. The pins are not saved with the world; `dalvavo dam off` and `dalvavo reset` take everything away.
  internal static class DamMarks {
    private const float Reach = 1000f; // only dams whose wall's centre is this near
    private const float Beacon = 250f;
    // The beams and rings are widened in proportion to their distance from the camera, so they stay
    // visible far off, and the labels are scaled to keep a readable size. Nothing is saved with the world.
    private const float Grow = 0.008f;
    private const float Ring = 1.5f;
    private const float Every = 1f; // seconds between refresh passes
    private const int MaxPlaces = 3; // marks per dam

    private static bool on;
    private static float next;
    private static Material shown; // made once and reused
    private static TMP_FontAsset font; // the map's font, else TextMeshPro's default; null when neither is found
    private static bool fontLooked;

    private sealed class Mark {
      public string Signature; // which spills, from the survey; a different one resets the marks
      public readonly List<GameObject> Objects = new List<GameObject>(); // the roots, for destroying
      public readonly List<TextMeshPro> Labels = new List<TextMeshPro>();
      public readonly List<(LineRenderer Line, float Width)> Lines = new List<(LineRenderer, float)>();
      public readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
    }
    private static readonly Dictionary<long, Mark> marks = new Dictionary<long, Mark>();
    private static MethodInfo addPin; // Minimap.AddPin, looked up by reflection
    private const string Usage = "dalvavo dam [show | off]: the dams near you; show: where each one within 1 km spills at its lowest, marked in the world (a beam of light into the sky, a ring, a label and a map pin never saved), in your game until you leave the world";

    internal static string Command(string word, Vector3 at) {
      switch (word) {
        case "show":
          on = true;
          // Dropping first makes every dam redraw, so the report lists every spot and not just the
          // changed ones.
          Drop();
          // The command already refreshes. Setting next to zero makes the first Update refresh
          // again at once, and its report stays empty while nothing has changed.
          next = 0f;
          StringBuilder report = new StringBuilder(FormattableString.Invariant(
            $"dam marks: shown in your game until you leave the world (`dalvavo dam off` takes them away): a beam of light {Beacon:0} m into the sky (seen through trees and hills), a ring and a label where each dam within {Reach / 1000f:0} km spills at its lowest, and a pin on your map (never saved)"));
          if (LineMaterial() == null) report.Append("; no line material found here: the beams and rings can't be drawn");
          if (Font() == null) report.Append("; no font found here: no labels");
          if (Refresh(at, report) == 0) report.Append(FormattableString.Invariant($"\n  no dam with a crest within {Reach / 1000f:0} km"));
          return report.ToString();
        case "off":
          on = false;
          Drop();
          return "dam marks: taken away";
        default:
          return Usage;
      }
    }

    internal static void Update(float now) { // labels face the camera and keep their size; lines widen with distance
      if (!on) return;
      Player hero = Player.m_localPlayer;
      if (hero == null) return;
      Camera camera = Utils.GetMainCamera();
      if (camera != null) {
        foreach (Mark m in marks.Values)
          foreach (TextMeshPro tmp in m.Labels)
            if (tmp != null) {
              Vector3 aim = tmp.transform.position - camera.transform.position;
              tmp.transform.rotation = Quaternion.LookRotation(aim);
              // The scale is the distance over 25, kept between 1 and 12. Within 25 m a label is
              // at its own size; at 150 m it is six times that; past 300 m it stops growing.
              tmp.transform.localScale = Vector3.one * Mathf.Clamp(aim.magnitude / 25f, 1f, 12f);
            }
      }
      if (camera != null) {
        foreach (Mark m in marks.Values)
          foreach ((LineRenderer line, float width) in m.Lines)
            if (line != null) {
              // The parent is the root at the spill spot, so the beam, halo and ring of one spot
              // all widen alike.
              float d = Vector3.Distance(camera.transform.position, line.transform.parent.position);
              // The width grows with distance only past 125 m (1 / Grow). Closer in, it stays at
              // its set width. For example, at 500 m a 1 m beam is drawn 4 m wide and the 0.12 m
              // ring 0.48 m.
              line.startWidth = line.endWidth = Math.Max(width, d * width * Grow);
            }
      }
      if (now < next) return;
      next = now + Every;
      // A dam is written here only when it is redrawn, so each change is reported once and not
      // every second.
      StringBuilder report = new StringBuilder(); // silent unless something is said about the dams marked here
      Refresh(hero.transform.position, report);
      if (report.Length > 0)
        foreach (string part in report.ToString().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
          Console.instance?.AddString("Dalvavo: " + part.Trim());
    }

    internal static void Reset() {
      Drop();
      on = false;
      next = 0f;
      font = null;
      fontLooked = false;
    }

    // Puts the marks where the records say they should be, redrawing only the dams whose answer has changed; returns how many dams are within reach and appends a line for each redrawn spot to `text`
    private static int Refresh(Vector3 at, StringBuilder text) {
      HashSet<long> seen = new HashSet<long>();
      int within = 0;
      // Nearest first, so the report lists the closest dams first.
      foreach (Dams.Dam d in Dams.Records.Where(o => Distance(at, o.X, o.Z) < Reach).OrderBy(o => Distance(at, o.X, o.Z))) {
        List<Dams.Spot> spots = Dams.Spots(d);
        // A dam with no spots is not counted and not added to seen, so any old marks it had are
        // taken away below.
        if (spots.Count == 0) continue;
        within++;
        long key = d.Key.Value;
        seen.Add(key);
        // The signature is the dam id and its first three spots, rounded as printed. A shift
        // smaller than the rounding leaves the marks as they are and adds nothing to the report.
        string signature = FormattableString.Invariant($"{d.Id}:") + string.Join(";", spots.Take(MaxPlaces).Select(s => FormattableString.Invariant($"{s.Kind},{s.Level:0.00},{s.X:0.0},{s.Z:0.0}")));
        // TryGetValue leaves existing null when the dam has no mark, so only a mark that was drawn
        // before is cleared.
        if (marks.TryGetValue(key, out Mark existing) && existing.Signature == signature) continue; // already drawn
        if (existing != null) Clear(existing);
        Mark m = marks[key] = new Mark { Signature = signature };
        foreach (Dams.Spot s in spots.Take(MaxPlaces)) Place(m, d, s);
        foreach (Dams.Spot s in spots.Take(MaxPlaces))
          text.Append("\n  ").Append(Line(d, s, at));
      }
      // ToList copies the keys first, because removing from the dictionary while enumerating it
      // would throw.
      foreach (long key in marks.Keys.Where(k => !seen.Contains(k)).ToList()) { // a dam that has gone away loses its marks
        Clear(marks[key]);
        marks.Remove(key);
      }
      return within;
    }

    // The line for `dalvavo dam show`: where and at what level the dam spills or leaks, how far below its wall's lowest top that is, and where it lies from you
    internal static string Line(Dams.Dam d, Dams.Spot s, Vector3 at) {
      string what;
      switch (s.Kind) {
        case Dams.Over.Wall:
          what = FormattableString.Invariant($"spills at {s.Level:0.00} over its wall at ({s.X:0}, {s.Z:0})");
          break;
        case Dams.Over.Bank:
          what = FormattableString.Invariant($"leaks at {s.Level:0.00} over the bank at ({s.X:0}, {s.Z:0}), {s.Off:0.0} m from its wall");
          break;
        case Dams.Over.Ground:
          what = FormattableString.Invariant($"leaks at {s.Level:0.00} over the ground at ({s.X:0}, {s.Z:0}), {s.Off:0} m from its wall");
          break;
        case Dams.Over.Round:
          what = FormattableString.Invariant($"leaks round it at {s.Level:0.00} at ({s.X:0}, {s.Z:0}) (its way round), {s.Off:0} m from its wall");
          break;
        default:
          return FormattableString.Invariant($"dam {d.Id} leaks at {s.Level:0.00} over the ground past both its wall's ends, more than 4 m from it (its record keeps no one place for it: not marked); its wall at ({d.X:0}, {d.Z:0}), {Distance(at, d.X, d.Z):0} m {Commands.Compass(new Vector2(d.X - at.x, d.Z - at.z))} of you");
      }
      // The gap is given only when it is more than 5 mm, so a line never reads "0.00 m under".
      if (s.Kind != Dams.Over.Wall && !float.IsNaN(s.Top) && s.Top > s.Level + 0.005f) what += FormattableString.Invariant($", {s.Top - s.Level:0.00} m under its wall's lowest top ({s.Top:0.00})");
      return FormattableString.Invariant($"dam {d.Id} ") + what + FormattableString.Invariant($": {Distance(at, s.X, s.Z):0} m {Commands.Compass(new Vector2(s.X - at.x, s.Z - at.z))} of you");
    }

    private static void Place(Mark m, Dams.Dam d, Dams.Spot s) {
      // A spot without a place gets no beam, ring, label or pin. Its line still says it is not
      // marked.
      if (float.IsNaN(s.X) || float.IsNaN(s.Z)) return;
      bool spills = s.Kind != Dams.Over.Wall;
      // The colour is purple for a way round, red for another leak and amber for a spill over the
      // wall.
      Color colour = s.Kind == Dams.Over.Round ? new Color(0.9f, 0.3f, 1f, 0.9f) : spills ? new Color(1f, 0.25f, 0.15f, 0.9f) : new Color(1f, 0.75f, 0.1f, 0.9f);
      GameObject root = new GameObject(FormattableString.Invariant($"Dalvavo dam {d.Id} spill mark"));
      root.transform.position = new Vector3(s.X, s.Level, s.Z);
      m.Objects.Add(root);
      Material material = LineMaterial();
      if (material != null) {
        // The halo starts at 0.18 alpha and the beam at 0.9. Both fade to clear at the top.
        foreach ((string name, float width, float rise) in new[] { ("beam", 1f, 0.9f), ("halo", 4f, 0.18f) }) { // a thin core and a faint glow around it
          LineRenderer l = Stroke(root, name, material, colour, width);
          m.Lines.Add((l, width));
          l.positionCount = 2;
          // The beam starts a metre below the spill level, so its foot shows at the water's edge.
          l.SetPosition(0, new Vector3(s.X, s.Level - 1f, s.Z)); // a metre below the spill level
          l.SetPosition(1, new Vector3(s.X, s.Level + Beacon, s.Z));
          l.startColor = new Color(colour.r, colour.g, colour.b, rise);
          l.endColor = new Color(colour.r, colour.g, colour.b, 0f);
        }
        LineRenderer ring = Stroke(root, "ring", material, colour, 0.12f);
        m.Lines.Add((ring, 0.12f));
        ring.loop = true;
        ring.positionCount = 32;
        for (int i = 0; i < 32; i++) {
          // There are 32 points, one every 11.25°, and loop closes the last one back to the first.
          float angle = i * 2f * Mathf.PI / 32f;
          // The ring sits 5 cm above the level, so it is not hidden at the water's surface.
          ring.SetPosition(i, new Vector3(s.X + Ring * Mathf.Cos(angle), s.Level + 0.05f, s.Z + Ring * Mathf.Sin(angle)));
        }
      }
      string label = FormattableString.Invariant($"dam {d.Id} {(s.Kind == Dams.Over.Wall ? "spills" : "leaks")} here {s.Level:0.00}");
      TMP_FontAsset f = Font();
      if (f != null) {
        GameObject text = new GameObject("label"); // TextMeshPro needs only its font asset, no line material
        text.transform.SetParent(root.transform, false);
        // The label is 3 m above the spill, clear of the ring.
        text.transform.position = new Vector3(s.X, s.Level + 3f, s.Z);
        TextMeshPro tmp = text.AddComponent<TextMeshPro>();
        tmp.font = f;
        tmp.text = label;
        tmp.fontSize = 10f;
        tmp.color = colour;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        m.Labels.Add(tmp);
      }
      Minimap.PinData pin = Pin(new Vector3(s.X, s.Level, s.Z), label); // the same spot on the map, named like the label
      if (pin != null) m.Pins.Add(pin);
    }

    // A map pin at a world spot, made through Minimap.AddPin found by reflection, with its optional parameters left at their defaults
    private static Minimap.PinData Pin(Vector3 at, string name) {
      Minimap map = Minimap.instance;
      if (map == null) return null;
      try {
        if (addPin == null) addPin = typeof(Minimap).GetMethod("AddPin", BindingFlags.Instance | BindingFlags.Public);
        if (addPin == null) return null; // not found: the marks in the world remain
        ParameterInfo[] ps = addPin.GetParameters();
        object[] args = new object[ps.Length];
        // Invoke needs a value for every parameter. Parameters without a default get null, and the
        // first five are then set by position.
        for (int i = 0; i < ps.Length; i++) args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
        args[0] = at; // (pos, type, name, save, checked): not saved, not checked
        args[1] = Minimap.PinType.Icon3;
        args[2] = name;
        args[3] = false;
        args[4] = false;
        return addPin.Invoke(map, args) as Minimap.PinData;
      } catch (Exception e) {
        Status.Write("dams: a map pin couldn't be made (" + e.GetBaseException().Message + "); the marks in the world stand");
        return null;
      }
    }

    private static LineRenderer Stroke(GameObject root, string name, Material material, Color colour, float width) {
      GameObject row = new GameObject(name);
      row.transform.SetParent(root.transform, false);
      LineRenderer l = row.AddComponent<LineRenderer>();
      l.useWorldSpace = true;
      l.sharedMaterial = material;
      l.startColor = l.endColor = colour;
      l.startWidth = l.endWidth = width;
      l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      l.receiveShadows = false;
      return l;
    }

    // Unity's built-in coloured-line shader, additive and drawn over everything so the marks show through the terrain. Made once and kept (`dalvavo reset` keeps it for the next `dalvavo dam show`)
    private static Material LineMaterial() {
      if (shown == null) {
        Shader internalColored = Shader.Find("Hidden/Internal-Colored");
        if (internalColored != null) {
          shown = new Material(internalColored) {
            name = "Dalvavo dam marks"
          };
          // SrcAlpha with One adds the colour onto what lies behind. ZTest Always draws it over
          // terrain, and queue 4000 comes after the transparent objects.
          shown.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
          shown.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
          shown.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
          shown.SetInt("_ZWrite", 0);
          shown.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
          shown.renderQueue = 4000;
        }
      }
      // The fallback is kept once made as well. If neither shader is found, both are looked for
      // again on every call.
      if (shown == null) { // fall back to the sprite shader
        Shader fallback = Shader.Find("Sprites/Default");
        if (fallback != null) shown = new Material(fallback) { name = "Dalvavo dam marks" };
      }
      return shown;
    }

    // The font of the map's small biome name, else TextMeshPro's default; looked for once, null when neither is found
    private static TMP_FontAsset Font() {
      // fontLooked stops a search that found nothing from running each frame. Reset clears it so
      // the map's font is looked for again.
      if (font == null && !fontLooked) {
        fontLooked = true;
        font = Minimap.instance != null && Minimap.instance.m_biomeNameSmall != null ? Minimap.instance.m_biomeNameSmall.font : null;
        if (font == null) font = TMP_Settings.defaultFontAsset;
      }
      return font;
    }

    private static void Clear(Mark m) {
      foreach (GameObject o in m.Objects)
        if (o != null) UnityEngine.Object.Destroy(o);
      // Without a map the pins are not removed, but the lists are still emptied.
      Minimap map = Minimap.instance;
      if (map != null)
        foreach (Minimap.PinData p in m.Pins)
          if (p != null) map.RemovePin(p);
      m.Objects.Clear();
      m.Labels.Clear();
      m.Lines.Clear();
      m.Pins.Clear();
    }

    private static void Drop() {
      foreach (Mark m in marks.Values) Clear(m);
      marks.Clear();
    }

    private static float Distance(Vector3 at, float x, float z) {
      return new Vector2(x - at.x, z - at.z).magnitude;
    }
  }
}
