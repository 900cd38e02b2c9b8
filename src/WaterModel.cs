using System;
using UnityEngine;

namespace Dalvavo;

internal sealed class Boundary
{
  public WaterKey Key;
  public BoundaryKind Kind;
  public bool AcceptsQ;
  public bool LevelMutableByDalvavo;
  public string Owner;
  public Vector2[] Outline;              // outline polygon (XZ), when there is one
  public float Level = float.NaN;        // NaN = this boundary has no level to hold
}

internal struct Element
{
  public ElementKind Kind;
  public WaterKey To;
  public float Sill;        // plane height (m)
  public float Width;       // m
  public float Opening;     // 0 closed .. 1 full
  public float X;           // control knot (XZ)
  public float Z;
  public float Soffit;

  internal const float C = 1.6f, Cd = 0.6f, G = 9.81f;

  // Flow from the up side to the down side, negative the other way: a door is a gate scaled by its
  // opening, a gap with a soffit above its sill is a gate, everything else a weir.
  internal float Flow(float up, float down)
  {
    // Openings above 1 count as 1; zero or less shuts the door.
    if (Kind == ElementKind.Door)
    {
      float open = Math.Min(Opening, 1.0f);
      if (open <= 0.0f) return 0.0f;
      return open * (up >= down ? Gate(up, down, Sill, Soffit, Width) : -Gate(down, up, Sill, Soffit, Width));
    }
    // A gap whose soffit is not above its sill is a plain weir.
    if (Kind == ElementKind.Gap && Soffit > Sill)
    {
      if (up >= down) return Gate(up, down, Sill, Soffit, Width);
      return -Gate(down, up, Sill, Soffit, Width);
    }
    if (up >= down) return Weir(up, down, Sill, Width);
    return -Weir(down, up, Sill, Width);
  }

  // The dam's weir law.
  internal static float Weir(float up, float down, float sill, float width)
  {
    return DamBody.Weir(up, down, sill, width);
  }

  // Water above the soffit: the orifice law, no more than the weir and no less than the weir at
  // the soffit's level. Otherwise the weir alone.
  internal static float Gate(float up, float down, float sill, float soffit, float width)
  {
    float wall = Weir(up, down, sill, width);
    if (!(soffit > sill) || up <= soffit) return wall;
    float gap = soffit - sill;
    // Head is measured to the higher of the downstream level and the opening's mid-height. Sill 0,
    // soffit 1, width 2, up 3, down 0: 2.5 m of head, orifice 0.6·2·1·√49.05 ≈ 8.4.
    float driving = up - Math.Max(down, sill + 0.5f * gap);
    float orifice = driving > 0.0f ? Cd * width * gap * UnityEngine.Mathf.Sqrt(2.0f * G * driving) : 0.0f;
    return Math.Max(Math.Min(wall, orifice), Weir(soffit, down, sill, width));
  }
}

/// <summary>One conveyance: flows both ways.</summary>
internal sealed class Connection
{
  public WaterKey Key;
  public WaterKey From;
  public Element[] Elements = new Element[0];

  /// <summary>
  /// Positive flow leaves the side at level h. tail gives the level beyond each element, and only
  /// limits the sum to elements leading to one key.
  /// </summary>
  internal float Flow(float h, Func<WaterKey, float> tail, WaterKey only = default)
  {
    float q = 0.0f;
    foreach (Element e in Elements)
    {
      if (!only.IsNone && !e.To.Equals(only)) continue;
      q += e.Flow(h, tail(e.To));
    }
    return q;
  }
}

/// <summary>A dated change of one element, its opening ramped over days.</summary>
internal struct Control
{
  public WaterKey Key;
  public WaterKey Connection;
  public double At;                    // when the change starts, days
  public int Element;
  public float Sill; public float Width;
  public float Opening;
  // The opening before the change.
  public float From;
  // Days over which the opening moves; zero switches at once.
  public double Ramp;

  // The opening at a time: From before the change, Opening after the ramp, linear between.
  internal float OpeningAt(double time)
  {
    if (time < At) return From;
    if (!(Ramp > 0.0) || time >= At + Ramp) return Opening;
    if (time <= At) return From;
    // From 0 to 1, starting at day 10 over 2 days: at day 11 the opening is 0.5.
    return From + (Opening - From) * (float)((time - At) / Ramp);
  }
}
