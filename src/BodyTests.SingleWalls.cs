using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo;

internal static partial class BodyTests
{
  // ------------------------------------------------------------------ two dams in a row

  /// <summary>
  /// The series' valley: its floor at 28 m where it leaves the map at z -60, rising 4 cm a metre up
  /// the valley (+z), 40 m wide, its sides rising 1 in 2 past that.
  /// </summary>
  internal static float SeriesGround(float x, float z) => 28f + 0.04f * (z + 60f) + 0.5f * Math.Max(0f, Math.Abs(x) - 20f);

  /// <summary>The series the spill test walks: an upper wall across the valley over the lower one at z -50.</summary>
  internal static IEnumerable<Series> SeriesScenes()
  {
    var across = new[] { (At(-30f, 20f), At(30f, 20f)) };
    yield return MakeSeries("(l) two dams in a row, the upper 60 m across the valley 70 m above the lower, each pond under its crest", across, -1, 0f, 0f, 33.6f, 32.4f);
    yield return MakeSeries("(l) the upper breached 6 m at its middle, its pond running out into the lower's", across, 0, 27f, 33f, 32.9f, 32.4f, leaky: true);
  }

  /// <summary>
  /// One series: each wall a test dam on the series' valley holding its pond, walked and judged as
  /// every spill case is; each pond's chunks must draw its probes, those behind the upper wall at
  /// its level and the rest at the lower's.
  /// </summary>
  internal static SeriesResult SeriesCase(Series s)
  {
    var run = new SeriesRun { hl = s.LowerLevel, t = s };
    var (a, b) = s.Upper[0];
    bool gapped = s.GapOn == 0 && s.Gap1 > s.Gap0;
    // A breach is cut to the valley's floor at its middle.
    Vector2 gapAt = a + (b - a).normalized * (0.5f * (s.Gap0 + s.Gap1));
    float sill = gapped ? SeriesGround(gapAt.x, gapAt.y) : 0f;
    var upper = SeriesWall(a, b, s.UpperLevel, s.LowerLevel, gapped ? s.Gap1 - s.Gap0 : 0f, sill, 40f);
    // The lower pond's record reaches up the valley to the upper wall.
    var lower = SeriesWall(At(-32f, -50f), At(32f, -50f), s.LowerLevel, 29f, 0f, 0f, 70f);
    var up = SpillCase(s.Name + ": the upper", upper, s.UpperLevel, s.LowerLevel, false, !s.Leaky, run.Tail, (x, z) => run.Top(new Vector2(x, z)));
    var down = SpillCase(s.Name + ": the lower", lower, s.LowerLevel, 29f, false, true, null, (x, z) => run.Top(new Vector2(x, z)));
    int probes = 0, seen = 0;
    var missed = new List<string>();
    for (int k = 0; k < s.Probes.Length; k++)
    {
      Vector2 p = s.Probes[k];
      var chunks = s.ProbeBehind[k] ? up.Chunks : down.Chunks;
      probes++;
      bool drawn = chunks != null && chunks.Any(c => c.Field != null && c.Field.ZX == DamBody.ZoneOf(p.x) && c.Field.ZZ == DamBody.ZoneOf(p.y) && c.Field.At(p.x, p.y, out _));
      if (drawn) seen++;
      else missed.Add(Invariant($"({p.x:0}, {p.y:0})"));
    }
    bool ok = up.Ok && down.Ok && seen == probes;
    return new SeriesResult
    {
      Ok = ok,
      UpperChunks = up.Chunks, LowerChunks = down.Chunks, UpperLine = up.Line, LowerLine = down.Line,
      Said = Invariant($"  {(ok ? "PASS" : "FAIL")}  {s.Name}: the upper pond at {s.UpperLevel:0.00}, the lower at {s.LowerLevel:0.00}; ") +
             Invariant($"{seen} of {probes} probes drawn by their pond's body{(missed.Count > 0 ? " (not: " + string.Join(", ", missed) + ")" : "")}; ") +
             $"the upper's checks {(up.Ok ? "pass" : "FAIL")}, the lower's {(down.Ok ? "pass" : "FAIL")}" +
             (up.Ok ? "" : "\n      " + up.Said.Trim()) + (down.Ok ? "" : "\n      " + down.Said.Trim()),
    };
  }

  /// <summary>
  /// A wall of the series from a to b, its top at the valley's level, holding `level` over `tail`,
  /// a breach `gap` wide to `sill` at its middle; stood on the series' valley, its record read off
  /// it up to `reach` m upstream.
  /// </summary>
  private static TestDam SeriesWall(Vector2 a, Vector2 b, float level, float tail, float gap, float sill, float reach)
  {
    Vector2 mid = 0.5f * (a + b), along = b - a;
    float angle = Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg;
    float crestQ = level > ValleyLevel ? DamBody.Weir(level, tail, ValleyLevel, along.magnitude) : 0f;
    var t = MakeTestDam(mid.x, mid.y, angle, along.magnitude, 1f, ValleyLevel, level, tail, crestQ, gap, sill);
    t.BedAt = SeriesGround;
    t.Ground = (x, z) => SeriesGround(x, z);
    // The shell read again off the valley, coded as MakeTestDam codes it.
    var r = t.D.Record;
    for (int i = 0; i < r.E.Length; i++)
    {
      var p = new Vector2(r.X0 + 4 * (i % r.W) + 2, r.Z0 + 4 * (i / r.W) + 2);
      float across = t.Across(p), e = Mathf.Ceil((t.Land(p) - r.H0) / r.Dh - 0.0001f);
      r.E[i] = across >= 0 || across < -reach || e > 254 ? (byte)255 : (byte)Math.Max(0f, e);
    }
    return t;
  }

  // ------------------------------------------------------------------ single walls

  /// <summary>
  /// A pond at the rim's height against a crest a little under it (it spills over) or a little
  /// over it (it holds): over the lower crest the pours carry what the record lets out and the
  /// drape takes it; over the higher nothing is poured.
  /// </summary>
  internal static string RimCase(float rim, out bool ok)
  {
    bool spills = rim < RimTop;
    float q = spills ? DamBody.Weir(RimTop, 30.77f, rim, 18f) : 0f;
    var t = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, rim, RimTop, 30.77f, q, 0f, 0f);
    var s = SpillCase(Invariant($"(q) a rim at {rim:0.000}"), t, RimTop, 30.77f);
    float poured = s.Pours?.Sum(p => p.Flow) ?? 0f;
    ok = spills ? s.Ok && poured > 0f : poured <= 0.001f && (s.Drape == null || s.Drape.Points.Length == 0);
    return Invariant($"  {(ok ? "PASS" : "FAIL")}  (q) a pond at {RimTop:0.00} against a crest at {rim:0.000} ({Math.Abs(RimTop - rim) * 100:0.0} cm {(spills ? "under" : "over")} it): ") +
      Invariant($"{poured:0.000} of the record's {q:0.000} m³/s poured") + (spills ? Invariant($"; the body's checks {(s.Ok ? "pass" : "FAIL")}") + (s.Ok ? "" : "\n      " + s.Said.Trim()) : "");
  }

  /// <summary>
  /// A crest in three strides, the middle 4 m of it 13 cm lower, the pond between the two heights:
  /// the low stride passes all the flow on, and only its columns pour.
  /// </summary>
  internal static string RelayCase(out bool ok)
  {
    float[] lengths = { 9f, 4f, 9f }, tops = { 35.33f, 35.2f, 35.33f };
    const float pond = 35.3f;
    var t = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, 35.33f, pond, 30.77f, DamBody.Weir(pond, 30.77f, 35.2f, 4f), 0f, 0f, lengths, tops);
    var s = SpillCase("(r) the low stride", t, pond, 30.77f);
    var st = s.Face?.Stretches.OrderByDescending(x => x.Length).FirstOrDefault();
    var at = st == null ? new List<float>() : s.Pours.Where(o => !o.Orifice).SelectMany(o => o.Columns).Where(c => c.Share > 0)
      .Select(c => Vector2.Dot(st.A + st.Along * c.At - t.C, t.Along)).ToList();
    // The low stride runs from -2 to 2 m along the wall; a column's half-metre either side is let.
    bool inside = at.Count > 0 && at.Min() >= -2.5f && at.Max() <= 2.5f;
    ok = s.Ok && inside;
    return Invariant($"  {(ok ? "PASS" : "FAIL")}  (r) a crest 4 m of it 13 cm lower between two higher strides, the pond at {pond:0.00} between them: ") +
      Invariant($"{at.Count} columns poured{(at.Count > 0 ? Invariant($", from {at.Min():0.00} to {at.Max():0.00} m along it (the low stride -2.00 to 2.00)") : "")}; ") +
      $"the body's checks {(s.Ok ? "pass" : "FAIL")}" + (s.Ok ? "" : "\n      " + s.Said.Trim());
  }

  /// <summary>
  /// A hole 3.5 m wide low in a wall whose crest stands over the pond: the water leaves only as
  /// the hole's jet, drawn as its own columns, and what it carries is drawn.
  /// </summary>
  internal static string JetCase(out bool ok)
  {
    const float level = 33.2f, below = 30.6f, sill = 29.9f, soffit = 31.4f, width = 3.5f;
    var t = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, 35.9f, level, below, 0f, 0f, 0f, null, null, 27.4f, 4f, 25.61f);
    t.HoleA0 = -0.5f * width;
    t.HoleA1 = 0.5f * width;
    t.HoleSill = sill;
    t.HoleSoffit = soffit;
    var d = t.D;
    d.Whole = false;
    d.HoleWidth = width;
    d.HoleSill = sill;
    d.HoleSoffit = soffit;
    d.HoleX = t.C.x;
    d.HoleZ = t.C.y;
    d.HoleSpeed = DamBody.JetSpeed(level, below, sill, soffit);
    float q = d.HoleSpeed * width * (soffit - sill);
    d.Outlets = d.Outlets.Concat(new[] { new DamBody.Outlet { Q = q, Sill = sill, Soffit = soffit } }).ToArray();
    var s = SpillCase("(s) a jet", t, level, below);
    int jet = s.Lips?.Count(l => l.Run >= 1000) ?? 0;
    ok = s.Ok && jet > 0;
    return Invariant($"  {(ok ? "PASS" : "FAIL")}  (s) a hole {width:0.0} m wide from {sill:0.00} to {soffit:0.00} under a crest over the pond at {level:0.00}, the water below at {below:0.00}: ") +
      Invariant($"its jet {q:0.00} m³/s at {d.HoleSpeed:0.00} m/s, drawn in {jet} columns; the body's checks {(s.Ok ? "pass" : "FAIL")}") + (s.Ok ? "" : "\n      " + s.Said.Trim());
  }

  /// <summary>
  /// A wall with a stone block standing against its face, 4 m of it, a metre out and a metre
  /// under its crest (`stone`), or a block as high as the crest (not `stone`): the pours go over
  /// the low block and on down, and over the high one as over the crest itself, some of them
  /// running on along its top.
  /// </summary>
  internal static string StoneCase(bool stone, out bool ok)
  {
    const float crest = 35.33f, pond = 35.7f;
    float top = stone ? crest - 1f : crest;
    var blocks = new[] { (-2f, 2f, 1f, 2f, 29.6f, top) };
    var t = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, crest, pond, 30.77f, DamBody.Weir(pond, 30.77f, crest, 18f), 0f, 0f,
      null, null, 29.9f, 2f, 29.6f, float.NaN, 0f, false, blocks);
    // Over the high block part of the flow runs on along its top, so that case isn't held to the
    // exact count.
    var s = SpillCase(stone ? "(aa) a low block" : "(aa) a block to the crest", t, pond, 30.77f, false, stone);
    ok = s.Ok;
    return Invariant($"  {(ok ? "PASS" : "FAIL")}  (aa) a block 4 m long a metre out from the face, its top at {top:0.00} ({(stone ? "a metre under the crest" : "the crest's")}), the pond at {pond:0.00}: ") +
      $"the body's checks {(s.Ok ? "pass" : "FAIL")}" + (s.Ok ? "" : "\n      " + s.Said.Trim());
  }

  /// <summary>
  /// A breach 6 m wide cut down to the bed, the pond over the crest: the chute takes the gap's own
  /// flow beside the crest's, and both are drawn.
  /// </summary>
  internal static string ChuteCase(out bool ok)
  {
    const float crest = 35.33f, pond = 35.5f, gap = 6f, sill = 29.9f;
    var t = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, crest, pond, 30.77f, DamBody.Weir(pond, 30.77f, crest, BowlZ0 - 4f - gap), gap, sill);
    var s = SpillCase("(ab) a chute", t, pond, 30.77f, false, false);
    float gapFlow = t.D.Outlets.Where(o => float.IsPositiveInfinity(o.Soffit)).Sum(o => o.Q);
    ok = s.Ok && gapFlow > 0f;
    return Invariant($"  {(ok ? "PASS" : "FAIL")}  (ab) a breach {gap:0} m wide to the bed at {sill:0.00}, the pond at {pond:0.00} over a crest at {crest:0.00}: ") +
      Invariant($"{gapFlow:0.00} m³/s through it; the body's checks {(s.Ok ? "pass" : "FAIL")}") + (s.Ok ? "" : "\n      " + s.Said.Trim());
  }

  /// <summary>
  /// A wall gone whole, its pond run down to the river below: nothing is poured and no drape hangs
  /// where it stood.
  /// </summary>
  internal static string GoneCase(out bool ok)
  {
    const float below = 30.77f;
    var t = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, 29.6f, below, below, 0f, BowlZ0, 29.6f);
    var s = SpillCase("(au) gone", t, below, below);
    float poured = s.Pours?.Sum(p => p.Flow) ?? 0f;
    int draped = s.Drape?.Points.Length ?? 0;
    ok = poured <= 0.001f && draped == 0;
    return Invariant($"  {(ok ? "PASS" : "FAIL")}  (au) a wall gone whole, its pond down to the river below at {below:0.00}: {poured:0.000} m³/s poured, {draped} drape points");
  }
}
