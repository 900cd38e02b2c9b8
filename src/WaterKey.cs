using System;

namespace Dalvavo;

/// <summary>A stable 64-bit key for a water object; zero is none.</summary>
internal readonly struct WaterKey : IEquatable<WaterKey>
{
  public readonly long Value;
  public WaterKey(long value) { Value = value; }
  public bool IsNone { get { return Value == 0L; } }
  public bool Equals(WaterKey other) { return Value == other.Value; }
  public override bool Equals(object obj) { return obj is WaterKey && ((WaterKey)obj).Value == Value; }
  public override int GetHashCode() { return Value.GetHashCode(); }
  /// <summary>
  /// Printed as unsigned, 16 hex digits.
  /// </summary>
  public override string ToString() { return ((ulong)Value).ToString("x16"); }

  // The index of the cell of this size a coordinate falls in.
  internal static long Cell(float v, float size)
  {
    // Floors, so negatives go to the lower cell: -0.5 with size 8 is cell -1.
    return (long)Math.Floor(v / size);
  }

  // FNV-1a over 64 bits - stable across .NET.
  private static ulong Mix(ulong hash, ulong value)
  {
    for (int i = 0; i < 8; i++)
    {
      hash ^= (value >> (i * 8)) & 0xFFu;
      hash *= 1099511628211ul;
    }
    return hash;
  }

  internal static WaterKey Of(string tag, params long[] parts)
  {
    // Reads two characters of the tag, so a shorter tag throws.
    ulong hash = Mix(14695981039346656037ul, tag[0] | ((ulong)tag[1] << 8));
    foreach (long part in parts) hash = Mix(hash, (ulong)part);
    // A zero hash becomes 1, so a made key is never None.
    return new WaterKey((long)(hash == 0ul ? 1ul : hash));
  }
}
