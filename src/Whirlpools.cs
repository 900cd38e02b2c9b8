using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo;

// Whirlpools off the open ends of tidal straits, found once per world from the tide field.
// Each turns near the peak of its own end's tide and grips swimmers. Where the Deep North's
// ice takes the tide away, it stays still.
internal sealed class Whirlpools {
  internal static ConfigEntry<float> Strength, Grip, Funnel;
  internal const float Swim = 2f;        // m/s, what you swim
  internal const float FullSpin = 1f;    // m/s, a whirlpool turning at this or faster takes its whole grip
  internal const float EyeMiddle = 0.15f; // of a core, the eye
  internal const float LetGoFor = 20f;   // s, the longest a let-go lasts
  internal const float FunnelMost = 6f;  // the most Funnel counts for
  internal const float MostDip = 4f;     // m, the deepest an eye sinks
  internal const float DipReach = 4f;    // core radii, where the dip has fallen to nothing
  private const int DipSteps = 512;      // what Dip tabulates over its reach
  private const float G = 9.81f;         // m/s²

  internal int Count => pools.Length;

  internal static void Bind(ConfigFile config) {
    Strength = config.Bind("Currents", "Whirlpools", 1f,
      "Whirlpools off the ends of tidal straits, turning near the peak of each tide: how hard they spin " +
      "(1: as fast as the strait's tide; 0 = none).");
    Grip = config.Bind("Currents", "WhirlpoolGrip", 1f,
      "How hard a turning whirlpool takes hold of swimmers. At 1 it draws you in gently at the rim of its " +
      "core (about 1.2 m/s, slower than the 2 m/s you swim, so you can swim away) and harder toward the eye: " +
      "within 0.4 of its core (4 to 12 m from the middle) faster than you can swim (2.3 m/s and more), so once " +
      "that close you're carried into the eye; there it pulls you under for a second every 4 s and costs 3 " +
      "stamina a second, until after 6 s it lets go and you can swim clear. In full while it turns at 1 m/s or " +
      "more, near the peak of the tide. 0 = only the gentle drift and the eye's tumble of before; up to 2 is " +
      "harsher (faster than you swim from 0.7 of its core, under for 1.3 s every 3.3 s, 6 stamina a second, " +
      "held 8 s). Boats and floating things aren't gripped.");
    Funnel = config.Bind("Currents", "WhirlpoolFunnel", 3f,
      "How deep a turning whirlpool's surface sinks toward its eye, times what its spin would hold (1: as the " +
      "water's turning balances it, 0.37 m at the eye of a pool turning at 1.5 m/s, 0.66 m at 2 m/s; 3: 1.1 m " +
      "and 2.0 m; at most 4 m). The sea is drawn dipped and you swim, float and sail in the dip; it deepens and " +
      "fills with the pool's tide and reaches out about two cores from the eye. 0 = the surface stays flat; up to 6.");
  }

  private readonly Pool[] pools;
  private readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
  private const float Cell = 256f;                     // the grid's cells

  private Whirlpools(List<Pool> found, Func<float, float, float> shareAt, Func<bool> known) {
    pools = found.ToArray();
    this.shareAt = shareAt;
    this.known = known;
    // NaN marks a share not yet kept.
    iced = Enumerable.Repeat(float.NaN, pools.Length).ToArray();
    for (int i = 0; i < pools.Length; i++) {
      long key = CurrentField.Key((int)Math.Floor(pools[i].X / Cell), (int)Math.Floor(pools[i].Z / Cell));
      if (!grid.TryGetValue(key, out List<int> cell))
        grid[key] = cell = new List<int>();
      cell.Add(i);
    }
  }

  // the strongest tides (at most 40, 600 m apart) that no tide round them beats are the straits;
  // off each of a strait's ends where the channel opens out to two and a half times its width,
  // a pool sits to one side, turning on that end's tide, if the water there is deep enough
  internal static Whirlpools Find(OceanCurrents sea, Func<float, float, float> ground, float ocean, WorldGenerator world) {
    var peaks = new List<(float race, Vector2 at, Vector2 along)>();
    float edge = WorldExtent.Of(world).Radius - 200f;
    for (float x = -edge; x <= edge; x += 96f)
    for (float z = -edge; z <= edge; z += 96f) {
      if (x * x + z * z > edge * edge) continue;
      Vector2 tide = sea.TideAt(x, z);
      float race = tide.magnitude;
      if (race < 0.5f) continue;
      bool top = true;
      for (int j = 0; j < 16 && top; j++) {
        float r = j < 8 ? 144f : 288f;
        float a = j * Mathf.PI / 4f;
        // A peak must be at least as strong as all 16 points on rings of 144 m and 288 m round it;
        // ties still count.
        top = sea.TideAt(x + r * Mathf.Cos(a), z + r * Mathf.Sin(a)).magnitude <= race;
      }
      // race is at least 0.5 here, so tide / race is a unit direction.
      if (top) peaks.Add((race, new Vector2(x, z), tide / race));
    }

    var straits = new List<(float race, Vector2 at, Vector2 along)>();
    foreach (var peak in peaks.OrderByDescending(p => p.race))
      if (straits.Count < 40 && straits.All(s => (s.at - peak.at).sqrMagnitude > 360000f))
        straits.Add(peak);

    var found = new List<Pool>();
    foreach (var strait in straits) {
      float half = HalfWidth(ground, ocean, strait.at, strait.along);
      // Half-widths over 300 m are skipped as no strait; HalfWidth itself tops out at 400.
      if (half > 300f) continue;
      for (int tide = 1; tide >= -1; tide -= 2) {
        Vector2 along = strait.along * tide;
        Vector2 end = Vector2.zero;
        bool opens = false;
        for (float d = 32f; d <= 1500f && !opens; d += 32f) {
          end = strait.at + along * d;
          // Land or water shallower than 2 m before the channel opens ends this side with no pool.
          if (ground(end.x, end.y) > ocean - 2f) break;
          opens = HalfWidth(ground, ocean, end, along) > 2.5f * half;
        }
        if (!opens) continue;
        // The clamp keeps every pool's reach under a grid cell. A 40 m half-width gives 20; an 8 m
        // one still gives 10.
        float core = Mathf.Clamp(0.5f * half, 10f, 30f);
        // C#'s % keeps the sign, so an odd negative sum gives −1, not 0, and still turns −1. The
        // two ends' sums differ by 2, so both ends of a strait turn the same way.
        int turn = ((int)(strait.at.x * 7f + strait.at.y * 13f) + tide) % 2 == 0 ? 1 : -1;
        Vector2 across = new Vector2(-along.y, along.x);
        // Two cores on past where the channel opens, and to the side by the half-width plus a
        // core.
        Vector2 centre = end + along * (2f * core) + across * (turn * (half + core));
        if (Deep(ground, ocean, centre, core))
          found.Add(new Pool {
            X = centre.x, Z = centre.y, Core = core, Race = strait.race, Tide = tide, Turn = turn,
            Lag = sea.Lag(centre.x, centre.y)
          });
      }
    }
    // Without live ice every share is 1 and known at once, so each is kept on first ask.
    if (!NorthIce.Live(world))
      return new Whirlpools(found, (x, z) => 1f, () => true);
    return new Whirlpools(found, NorthIce.Share, () => NorthIce.Known);
  }

  // how much of a pool turns at the given tide angle: its end's tide, squared, none on the
  // other tide, times its share past the ice
  private float On(int i, float angle) {
    Pool p = pools[i];
    // Tide is +1 or −1, so a pool turns only on the half of the cycle its end's tide runs; Lag
    // shifts that to the pool's own time.
    float s = p.Tide * Mathf.Sin(angle - p.Lag);
    return s <= 0f ? 0f : s * s * IceShare(i);
  }

  private readonly Func<float, float, float> shareAt;
  // whether the ice's shares are known yet; until then a pool's share isn't kept
  private readonly Func<bool> known;
  private readonly float[] iced;  // each pool's share, NaN until asked
  private float IceShare(int i) {
    float s = iced[i];
    if (!float.IsNaN(s)) return s;
    // Read before the share is worked out, so a share worked while the ice isn't known is returned
    // but not kept, and is worked again next time.
    bool known = this.known();
    Pool p = pools[i];
    s = Least(shareAt, p.X, p.Z, 4f * p.Core);
    if (known) iced[i] = s;
    return s;
  }

  // the least share at x,z and at eight points round it, reach out
  private static float Least(Func<float, float, float> share, float x, float z, float reach) {
    float s = share(x, z);
    // Stops once the least is 0 or below.
    for (int j = 0; j < 8 && s > 0f; j++) {
      float a = j * Mathf.PI / 4f;
      s = Math.Min(s, share(x + reach * Mathf.Cos(a), z + reach * Mathf.Sin(a)));
    }
    return s;
  }

  // whether a pool sits in water deep enough to hold one: deep at the centre and at seven of
  // eight points round its core
  private static bool Deep(Func<float, float, float> ground, float ocean, Vector2 centre, float core) {
    if (ground(centre.x, centre.y) > ocean - 6f) return false;
    int inside = 0;
    for (int i = 0; i < 8; i++) {
      float a = i * Mathf.PI / 4f;
      if (ground(centre.x + 0.8f * core * Mathf.Cos(a), centre.y + 0.8f * core * Mathf.Sin(a)) < ocean - 3f)
        inside++;
    }
    // One shallow point round the rim is let through.
    return inside >= 7;
  }

  // how wide the channel is where a spot sits, across the way it flows, both ways out to 400 m
  private static float HalfWidth(Func<float, float, float> ground, float ocean, Vector2 at, Vector2 along) {
    Vector2 across = new Vector2(-along.y, along.x);
    float half = 0f;
    for (int side = -1; side <= 1; side += 2) {
      float d = 8f;
      while (d < 400f && ground(at.x + across.x * side * d, at.y + across.y * side * d) < ocean - 1f)
        d += 8f;
      half += d;
    }
    return 0.5f * half;
  }

  internal Vector2 Apply(float x, float z, Vector2 stream, out float eye) =>
    Apply(x, z, stream, 0f, out eye, out _);
  internal Vector2 Apply(float x, float z, Vector2 stream, float grip, out float eye,
                         out Vector2 draw) =>
    Apply(x, z, stream, grip, Strength.Value, Strength.Value * CurrentField.Tides.Value * CurrentField.TideStrength,
          CurrentField.TideAngle, out eye, out draw);
  // the stream at x,z with each turning pool's pull added: near a pool's middle the stream is
  // held back, eye is how far into an eye the point is, draw the grip's pull on a swimmer
  private Vector2 Apply(float x, float z, Vector2 stream, float grip, float whirl, float strength,
                        float angle, out float eye, out Vector2 draw) {
    eye = 0f; draw = Vector2.zero;
    Vector2 pull = Vector2.zero;
    float held = 0f;
    // With no spin or no pools the stream comes back as given, with no eye and no draw.
    if (strength <= 0f || pools.Length == 0) return stream;
    // Cells are 256 m and a pool reaches at most 4 × 30 = 120 m, so the 3 × 3 block round the
    // point's cell holds every pool that can touch it. Math.Floor puts negative coordinates in the
    // cell below rather than toward zero.
    int cx = (int)Math.Floor(x / Cell), cz = (int)Math.Floor(z / Cell);
    for (int gx = cx - 1; gx <= cx + 1; gx++)
    for (int gz = cz - 1; gz <= cz + 1; gz++)
      if (grid.TryGetValue(CurrentField.Key(gx, gz), out List<int> cell))
        foreach (int i in cell) {
          Pool p = pools[i];
          float dx = x - p.X, dz = z - p.Z;
          float d2 = dx * dx + dz * dz;
          float core = p.Core;
          // Swirl's fade reaches nothing at four core radii, so past 4 cores (d² > 16 core²) this
          // pool adds no pull, draw, hold or eye.
          if (d2 > 16f * core * core) continue;
          float on = On(i, angle);
          if (on <= 0f) continue;
          float d = Mathf.Sqrt(d2) + 0.001f;
          Vector2 swirl = Swirl(dx, dz, core, strength * p.Race * on, p.Turn, grip, out Vector2 drew);
          pull += swirl;
          draw += drew;
          // How far the stream itself is held back. At the middle, all of it; at one core
          // e^(−1/2.25) ≈ 0.64; at 1.5 cores e^−1 ≈ 0.37. The strongest pool counts, not the sum.
          held = Math.Max(held, Mathf.Clamp01(whirl) * on * Mathf.Exp(-d2 / (2.25f * core * core)));
          // 1 within 0.3 of a core, 0 from 0.9 out.
          eye = Math.Max(eye, Mathf.Clamp01(whirl) * on * (1f - Mathf.SmoothStep(0f, 1f, (d - 0.3f * core) / (0.6f * core))));
        }
    // Overlapping pools' pulls add; only the holding back takes the max.
    return stream * (1f - held) + pull;
  }

  // a whirlpool's turning at a point: Lamb-Oseen's, faded out between three and four core
  // radii, around the pool's axis with a fifth of it drawn inward; draw is the grip's own pull
  // toward the eye
  internal static Vector2 Swirl(float dx, float dz, float rc, float spin, int turn,
                                float grip, out Vector2 draw) {
    float r2 = dx * dx + dz * dz;
    // The 0.001 m keeps r above zero at a pool's middle, so the divisions stay finite.
    float r = Mathf.Sqrt(r2) + 0.001f;
    // Lamb-Oseen, scaled so the speed peaks at spin right at the core radius. At r = rc the factor
    // is 1.398 × (1 − e^−1.2564) ≈ 1.398 × 0.7153 ≈ 1.00.
    float v = spin * 1.398f * (rc / r) * (1f - Mathf.Exp(-1.2564f * r2 / (rc * rc)));
    // 1 out to three core radii, 0 from four, a smoothstep between.
    float fade = 1f - Mathf.SmoothStep(0f, 1f, (r - 3f * rc) / rc);
    v *= fade;
    Vector2 pull = new Vector2(-dz, dx) * (turn / r);
    Vector2 inward = new Vector2(-dx, -dz) / r;
    draw = grip > 0f ? inward * (Draw(r / rc, grip, spin) * fade) : Vector2.zero;
    return (pull + 0.2f * inward) * v;
  }

  // how fast a grip draws a swimmer x core radii out toward the eye: none at the eye's middle,
  // falling off as 1/x past it, in full while the pool turns at FullSpin or faster
  internal static float Draw(float x, float grip, float spin) {
    // The negated tests also send NaN in any argument to 0.
    if (!(grip > 0f) || !(spin > 0f) || !(x > 0f)) return 0f;
    // Grip over 2 counts as 2. One core out at grip 1: 1 × (1.12 − 0.24) = 0.88 m/s; at grip 2, 2
    // × 0.64 = 1.28. The last factor takes the draw to 0 at the middle; 0.0225 is EyeMiddle², so
    // at 0.15 cores it is 1 − 1/e ≈ 0.63 of full.
    return Math.Min(grip, 2f) * (1.12f - 0.24f * Math.Min(grip, 2f)) * Math.Min(spin / FullSpin, 1f) / x *
           (1f - Mathf.Exp(-x * x / 0.0225f));
  }

  /// <summary>
  /// At grip 1: held 6 s, under 1 s then up 3 s, 3 stamina a second. At grip 2: 8 s, 1.3 s, 2 s, 6.
  /// These are the numbers the WhirlpoolGrip text gives.
  /// </summary>
  internal static float HoldFor(float grip) => 4f + 2f * grip;  // s, how long the eye holds a swimmer
  internal static float Under(float grip) => 0.7f + 0.3f * grip; // s, how long it pulls him under each time
  internal static float Rest(float grip) => 4f - grip;           // s, how long he's up between
  internal static float Stamina(float grip) => 3f * grip;        // stamina a second it costs while held

  // what a swimmer x core radii out of a 20 m core is carried inward with, the turning's
  // inward part counted at 1.1
  internal static float Inward(float x, float grip, float spin) {
    Vector2 pull = Swirl(x * 20f, 0f, 20f, spin, 1, grip, out Vector2 draw);
    // The swimmer sits on +x, so inward is −x: pull.x is minus a fifth of the turning and draw.x
    // minus the draw. Negated, inward counts positive.
    return 0f - (1.1f * pull.x + draw.x);
  }

  internal static bool GripTest(List<string> notes, out string said) {
    CultureInfo inv = CultureInfo.InvariantCulture;
    float[] radii = { 0f, 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.7f, 1f, 1.5f, 2f, 3f };
    foreach (float grip in new[] { 0f, 1f, 2f })
      notes.Add(string.Format("grip {0:0}, turning at 1.5 m/s, inward on a swimmer at core radii: ", grip) +
                string.Join(", ", radii.Select(x => string.Format(inv, "{0:0.0} {1:0.00}", x, Inward(x, grip, 1.5f)))) +
                " m/s");

    // at grip 0 the turning is the old one: Lamb-Oseen's faded past three cores, and no draw
    const float core = 20f;
    float old = 0f, outside = 0f, inside = float.PositiveInfinity, jump = 0f;
    foreach (float spin in new[] { 1f, 1.5f, 2f })
      for (int n = 0; n <= 4500; n++) {
        float x = n * 0.001f;
        float dx = x * core, dz = 0f;
        float r2 = dx * dx + dz * dz;
        float r = Mathf.Sqrt(r2) + 0.001f;
        float v = spin * 1.398f * (core / r) * (1f - Mathf.Exp(-1.2564f * r2 / (core * core)));
        v *= 1f - Mathf.SmoothStep(0f, 1f, (r - 3f * core) / core);
        // The turning as Swirl worked it before the grip, rebuilt so grip 0 can be checked against
        // it.
        Vector2 before = (new Vector2(-dz, dx) * (1f / r) + 0.2f * (new Vector2(-dx, -dz) / r)) * v;
        Vector2 now = Swirl(dx, dz, core, spin, 1, 0f, out Vector2 draw);
        old = Math.Max(old, (now - before).magnitude + draw.magnitude);
        foreach (float grip in new[] { 0.5f, 1f, 1.5f, 2f }) {
          float inward = Inward(x, grip, spin);
          if (x >= 1f) outside = Math.Max(outside, inward);
          if (grip >= 1f && x >= 0.1f && x <= 0.4f) inside = Math.Min(inside, inward);
          if (n > 0) jump = Math.Max(jump, Math.Abs(inward - Inward(x - 0.001f, grip, spin)));
        }
      }

    // let go in a 30 m core's eye, swimming straight out against the grip-0 pull
    float took = 0f, at = 0.1f;
    float back = Math.Max(Inward(0.9f, 1f, 2f), Inward(0.9f, 2f, 2f));
    while (at < 0.9f && took < 60f) {
      // Steps of 0.02 s. Position is in core fractions, so metres moved are divided by the 30 m
      // core. It gives up at 60 s.
      at += (Swim - Inward(at, 0f, 2f)) * 0.02f / 30f;
      took += 0.02f;
    }
    said = string.Format(inv,
      "whirlpool grip: at 0 the same as 0.1.3's (off by {0:0.0000000} m/s at most); at the rim and outside at most " +
      "{1:0.00} m/s inward on a swimmer (under the {2:0} m/s you swim); from 0.1 to 0.4 of the core at least {3:0.00} " +
      "at grip 1 and up; no jumps (at most {4:0.000} m/s between points 1/1000 of a core apart); let go in a 30 m " +
      "core's eye, out of it in {5:0.0} s (the let-go lasts up to {6:0} s), where the draw comes back at {7:0.00} m/s",
      new object[] { old, outside, Swim, inside, jump, took, LetGoFor, back });
    return old <= 1e-06f && outside < Swim && inside > Swim && jump < 0.1f && took < LetGoFor && back < Swim;
  }

  // three pools against a given ice share: one by the ice, one half-way out of its fade, one far off
  internal static bool IceTest(Func<float, float, float> share, out string what) {
    CultureInfo inv = CultureInfo.InvariantCulture;
    var test = new Whirlpools(new List<Pool> {
      new Pool { X = 0f, Z = 8100f, Core = 15f, Race = 1f, Tide = 1, Turn = 1 },
      new Pool { X = 0f, Z = 7400f, Core = 15f, Race = 1f, Tide = 1, Turn = 1 },
      new Pool { X = 0f, Z = 2000f, Core = 15f, Race = 1f, Tide = 1, Turn = -1 },
    }, share, () => true);
    Vector2 stream = new Vector2(0.4f, -0.2f);
    // These pools' Lag is 0, so sin(π/2) makes On equal each pool's ice share.
    const float flood = Mathf.PI / 2f;
    var wrong = new List<string>();
    float[] spins = new float[3];
    for (int k = 0; k < 3; k++) {
      Pool p = test.pools[k];
      spins[k] = 1.5f * p.Race * test.On(k, flood);
      float expect = 1.5f * p.Race * Least(share, p.X, p.Z, 4f * p.Core);
      if (Math.Abs(spins[k] - expect) > 1e-05f)
        wrong.Add(string.Format(inv, "pool {0} turns at {1:0.000} m/s, {2:0.000} by its share", k + 1, spins[k], expect));
    }
    Pool near = test.pools[0];
    int untouched = 0;
    for (int n = 0; n < 40; n++) {
      // Five radii from 0 to 3.5 cores, eight directions each: n / 8 picks the radius, n % 8 the
      // direction.
      float r = new[] { 0f, 0.3f, 1f, 2f, 3.5f }[n / 8] * near.Core;
      float a = n % 8 * Mathf.PI / 4f;
      if (test.Apply(near.X + r * Mathf.Cos(a), near.Z + r * Mathf.Sin(a), stream, 1f, 1f, 1.5f, flood,
                     out float eye, out Vector2 draw) == stream && eye == 0f && draw == Vector2.zero)
        untouched++;
    }
    if (spins[0] != 0f || untouched != 40)
      wrong.Add(string.Format(inv, "the pool the ice can reach turns at {0:0.000} m/s, its water untouched at {1} of 40 points",
                              spins[0], untouched));
    if (test.Within(near.X, near.Z, 10f) || !test.Within(0f, 2000f, 10f))
      wrong.Add("the stilled pool counts as fast water, or the far one doesn't");
    Vector2 rim = test.Apply(15f, 2000f, Vector2.zero, 1f, 1f, 1.5f, flood, out _, out Vector2 drawn);
    if (!(spins[1] > 0f) || !(spins[1] < spins[2]) || spins[2] != 1.5f || rim.magnitude < 1f || drawn == Vector2.zero)
      wrong.Add(string.Format(inv, "the pools turn at {0:0.00}, {1:0.00} and {2:0.00} m/s ({3:0.00} m/s at the far one's rim)",
                              spins[0], spins[1], spins[2], rim.magnitude));
    what = wrong.Count == 0
      ? string.Format(inv,
          "whirlpools off a strait the ice can reach don't turn (its stream untouched at all {0} points round it, no eye, " +
          "no grip, no funnel), one half-way out of the fade turns at {1:0.00} m/s, a far one at {2:0.00}",
          untouched, spins[1], spins[2])
      : "whirlpools by the Deep North's ice: " + string.Join("; ", wrong);
    return wrong.Count == 0;
  }

  // the turning at x core radii out, for a spin of 1, faded as Swirl fades it
  internal static double Turning(double x) {
    if (x <= 0d) return 0d;
    double fade = 1d - Smooth(x - 3d);
    return fade <= 0d ? 0d : 1.398 / x * (1d - Math.Exp(-1.2564 * x * x)) * fade;
  }

  private static double Smooth(double t) {
    t = t < 0d ? 0d : t > 1d ? 1d : t;
    return t * t * (3d - 2d * t);
  }

  // how far the surface sinks between two radii for a turning v: Simpson's sum of v²/r
  internal static double Sink(Func<double, double> v, double from, double to, int steps) {
    // Simpson's weights 1, 4, 2, …, 4, 1 need an even step count; every call here passes one.
    double h = (to - from) / steps, sum = 0d;
    for (int n = 0; n <= steps; n++) {
      double r = from + n * h;
      double w = n == 0 || n == steps ? 1d : n % 2 == 1 ? 4d : 2d;
      // r = 0 is skipped; for these profiles v grows like r there, so v²/r goes to 0 and nothing
      // is lost.
      if (r > 0d) {
        double s = v(r);
        sum += w * s * s / r;
      }
    }
    return sum * h / 3d;
  }

  private static double Table() {
    double step = (double)DipReach / DipSteps;
    // Summed from the outer edge in, so dips[n] is the sink from n steps out to DipReach, and
    // dips[DipSteps] is 0. A step is 4/512 = 0.0078125 core radii.
    dips[DipSteps] = 0d;
    for (int n = DipSteps - 1; n >= 0; n--)
      dips[n] = dips[n + 1] + Sink(Turning, n * step, (n + 1) * step, 16);
    for (int n = 0; n <= DipSteps; n++) {
      double r = n * step, v = Turning(r);
      // The slope of that sum is −v²/r, which Dip's Hermite fit uses; at the eye it is 0.
      dipSlopes[n] = r > 0d ? -v * v / r : 0d;
    }
    return dips[0];
  }

  /// <summary>
  /// Both tables must stay declared above EyeShare. Static initialisers run in the order written,
  /// and EyeShare's initialiser calls Table, which fills them; below it, Table would find them
  /// null.
  /// </summary>
  private static readonly double[] dips = new double[DipSteps + 1];
  private static readonly double[] dipSlopes = new double[DipSteps + 1];
  // the eye's depth, in spin²/g
  internal static readonly float EyeShare = (float)Table();

  // how deep the surface sinks x core radii out, of the eye's depth: 1 at the eye, none from
  // DipReach out, smooth between off the table and its slopes
  internal static float Dip(float x) {
    // Written as !(x < DipReach) so NaN also gives 0.
    if (!(x < DipReach)) return 0f;
    if (x <= 0f) return 1f;
    double f = x * (DipSteps / DipReach);
    // Clamped so n + 1 stays in the table when x sits just under DipReach. x = 1 gives f = 128, n
    // = 128, s = 0.
    int n = Math.Min((int)f, DipSteps - 1);
    double s = f - n, step = (double)DipReach / DipSteps;
    double s2 = s * s, s3 = s2 * s;
    // Cubic Hermite on both points' values and slopes, so the dip and its slope run on without a
    // break from one table step to the next.
    double h = (2 * s3 - 3 * s2 + 1) * dips[n] + (s3 - 2 * s2 + s) * step * dipSlopes[n]
      + (-2 * s3 + 3 * s2) * dips[n + 1] + (s3 - s2) * step * dipSlopes[n + 1];
    // Divided by the eye's value so Dip(0) is 1. Max keeps a tiny negative overshoot out.
    return (float)Math.Max(0d, h / dips[0]);
  }

  // how deep an eye sinks, in m: what its spin would hold times Funnel (at most FunnelMost),
  // at most MostDip
  internal static float EyeDip(float funnel, float spin) =>
    !(funnel > 0f) || !(spin > 0f) ? 0f : Math.Min(MostDip, Math.Min(funnel, FunnelMost) * spin * spin / G * EyeShare);

  internal static bool FunnelTest(List<string> notes, out string said) {
    double Rankine(double r) => r < 1d ? r : 1d / r;
    double LambOseen(double r) => 1.398 / r * (1d - Math.Exp(-1.2564 * r * r));

    CultureInfo inv = CultureInfo.InvariantCulture;
    float[] at = { 0f, 0.25f, 0.5f, 0.75f, 1f, 1.5f, 2f, 3f, 4f };
    float strong = 3f;
    foreach (float funnel in new[] { 1f, strong })
      notes.Add(string.Format(inv, "funnel {0:0}: dip at core radii ", funnel) +
                string.Join(", ", at.Select(x => string.Format(inv, "{0:0.##}", x))) + ": " +
                string.Join("; ", new[] { 1f, 1.5f, 2f }.Select(spin => string.Format(inv, "{0:0.0} m/s ", spin) +
                  string.Join(" ", at.Select(x => string.Format(inv, "{0:0.00}", EyeDip(funnel, spin) * Dip(x)))))) +
                " m");

    // the sum against Rankine's and Lamb-Oseen's sinks worked out exactly, each with its tail past 200 cores
    double sums = 0d;
    foreach (double x in new[] { 0d, 0.3, 0.7, 1d, 1.5, 2d, 3d }) {
      double sum = (x < 1d
        ? Sink(Rankine, x, 1d, 2000) + Sink(Rankine, 1d, 200d, 200000)
        : Sink(Rankine, x, 200d, 200000)) + 1.25e-05;
      double exact = x < 1d ? 1d - 0.5 * x * x : 0.5 / (x * x);
      sums = Math.Max(sums, Math.Abs(sum - exact) / exact);
    }
    // Past 200 cores v ≈ 1.398/r, so the tail is 1.398² / (2 × 200²) = 1.954404 / 80000 ≈
    // 2.443e-05.
    const double tail = 2.4430049999999998e-05;
    double eye = Sink(LambOseen, 0d, 200d, 400000) + tail;
    // The unfaded eye's depth in closed form: 1.398² × 1.2564 = 2.45551…, times ln 2.
    double unfaded = 2.4555131855999996 * Math.Log(2d);
    sums = Math.Max(sums, Math.Abs(eye - unfaded) / unfaded);
    double outside = Sink(LambOseen, 3d, 200d, 200000) + tail;
    foreach (double x in new[] { 3d, 3.5 }) {
      double sum = x == 3d ? outside : Sink(LambOseen, x, 200d, 200000) + tail;
      // 0.977202 is 1.398² / 2. From three cores out, e^(−1.2564 × 9) ≈ 1.2e-05, so the sink is
      // 1.398² / (2x²) well within the tolerance.
      double exact = 0.9772019999999999 / (x * x);
      sums = Math.Max(sums, Math.Abs(sum - exact) / exact);
    }

    // the table against the direct sum, and Lamb-Oseen's less its tail against the same
    double table = 0d, lambOseen = 0d;
    // What the fade takes away between three and four cores. The Lamb-Oseen sum to 3, plus its
    // unfaded outside, less this, should equal the faded sum.
    double fade = outside - Sink(Turning, 3d, 4d, 20000);
    for (int n = 0; n <= 40; n++) {
      // The 0.0137 offset puts samples between the table's points, not on them.
      double x = n * 0.1 + 0.0137;
      if (x >= 4d) break;
      double sum = Sink(Turning, x, 4d, 20000);
      table = Math.Max(table, Math.Abs(Dip((float)x) - sum / EyeShare));
      if (x < 3d)
        lambOseen = Math.Max(lambOseen, Math.Abs(Sink(LambOseen, x, 3d, 6000) + outside - fade - sum) / EyeShare);
    }

    bool even = Math.Abs(Dip(0f) - 1f) < 1e-06f && Dip(4f) == 0f && Dip(5f) == 0f &&
                EyeDip(0f, 2f) == 0f && EyeDip(1f, 0f) == 0f;
    float drop = 0f, bend = 0f, last = Dip(0f), slope = 0f;
    for (int n = 1; n <= 4500; n++) {
      float dip = Dip(n * 0.001f);
      float now = (dip - last) / 0.001f;
      even &= dip <= last + 1e-06f;
      drop = Math.Max(drop, last - dip);
      if (n > 1) bend = Math.Max(bend, Math.Abs(now - slope));
      last = dip;
      slope = now;
    }

    // a 10 m core's funnel drawn over four 32 x 32 zones meeting near its eye
    float deep = EyeDip(strong, 2f);
    // The eye sits off the grid points, near where the four zones meet at (32, 32).
    const float px = 35.3f, pz = 27.9f;
    float Depth(float x, float z) => deep * Dip(Mathf.Sqrt((x - px) * (x - px) + (z - pz) * (z - pz)) / 10f);
    // 64 / 31, so a zone's 32 points span 64 m and its last row and column lie on the next zone's
    // first; the edge values should match.
    const float step = 2.064516f;
    var zones = new Dictionary<(int, int), float[]>();
    float inZone = 0f, across = 0f, edges = 0f, drawn = 0f;
    for (int zx = 0; zx <= 1; zx++)
    for (int zz = 0; zz <= 1; zz++) {
      float[] zone = new float[32 * 32];
      for (int row = 0; row < 32; row++)
        for (int col = 0; col < 32; col++)
          zone[row * 32 + col] = Depth(zx * 64f - 32f + col * step, zz * 64f - 32f + row * step);
      zones[(zx, zz)] = zone;
      for (int row = 0; row < 32; row++)
        for (int col = 0; col < 32; col++) {
          if (col > 0) inZone = Math.Max(inZone, Math.Abs(zone[row * 32 + col] - zone[row * 32 + col - 1]));
          if (row > 0) inZone = Math.Max(inZone, Math.Abs(zone[row * 32 + col] - zone[(row - 1) * 32 + col]));
          if (col > 0 && row > 0) {
            float mid = Depth(zx * 64f - 32f + (col - 0.5f) * step, zz * 64f - 32f + (row - 0.5f) * step);
            drawn = Math.Max(drawn, Math.Max(
              Math.Abs(0.5f * (zone[row * 32 + col] + zone[(row - 1) * 32 + col - 1]) - mid),
              Math.Abs(0.5f * (zone[row * 32 + col - 1] + zone[(row - 1) * 32 + col]) - mid)));
          }
        }
    }
    for (int n = 0; n < 32; n++) {
      for (int zz = 0; zz <= 1; zz++) {
        float[] west = zones[(0, zz)], east = zones[(1, zz)];
        edges = Math.Max(edges, Math.Abs(west[n * 32 + 31] - east[n * 32]));
        across = Math.Max(across, Math.Abs(east[n * 32 + 1] - west[n * 32 + 31]));
      }
      for (int zx = 0; zx <= 1; zx++) {
        float[] south = zones[(zx, 0)], north = zones[(zx, 1)];
        edges = Math.Max(edges, Math.Abs(south[31 * 32 + n] - north[n]));
        across = Math.Max(across, Math.Abs(north[32 + n] - south[31 * 32 + n]));
      }
    }

    said = string.Format(inv,
      "whirlpool funnel: the sum gives Rankine's and Lamb-Oseen's analytic sinks within {0:0.0000}%; the table is the " +
      "direct sum within {1:0.0e0} of the eye's depth, Lamb-Oseen's less the same tail within {2:0.0e0}; eye {3:0.000} " +
      "spin^2/g (unfaded {4:0.000}), {5}; no jumps (at most {6:0.0000} of the eye's depth, its slope at most {7:0.000}, " +
      "between points 1/1000 of a core apart); zones' edges {8:0.0e0} m apart, a step across an edge at most {9:0.000} m " +
      "against {10:0.000} inside a zone; drawn within {11:0.000} m of felt (a 10 m core at {12:0} m/s, {13:0.00} m deep)",
      new object[] {
        sums * 100d, table, lambOseen, EyeShare, unfaded,
        even ? "1 at the eye, falling to 0 at 4 core radii, nothing at 0" : "NOT falling evenly to 0",
        drop, bend, edges, across, inZone, drawn, 2f, deep
      });
    return sums < 0.001 && table < 0.0001 && lambOseen < 0.0001 && even && drop < 0.002f && bend < 0.05f &&
           edges < 1e-05f && across <= inZone + 1e-05f && drawn < 0.1f;
  }

  // whether a pool that isn't stilled by the ice lies within reach of x,z
  internal bool Within(float x, float z, float reach) {
    for (int i = 0; i < pools.Length; i++) {
      Pool p = pools[i];
      if ((p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z) <= (reach + p.Core) * (reach + p.Core) && IceShare(i) > 0f)
        return true;
    }
    return false;
  }

  internal int Stilled => Enumerable.Range(0, pools.Length).Count(i => IceShare(i) <= 0f);

  internal Vector3[] Spots() => pools.Select(p => new Vector3(p.X, p.Z, p.Core)).ToArray();

  internal Vector3 Spot(int i) => new Vector3(pools[i].X, pools[i].Z, pools[i].Core);

  internal float SpinNow(int i) =>
    Strength.Value * CurrentField.Tides.Value * CurrentField.TideStrength * pools[i].Race * On(i, CurrentField.TideAngle);

  internal string Json() =>
    "[" + string.Join(",", pools.Select((p, i) => string.Format(CultureInfo.InvariantCulture,
      "[{0:0.#},{1:0.#},{2:0.#},{3:0.###},{4},{5}]", p.X, p.Z, p.Core, p.Race * IceShare(i), p.Tide, p.Turn))) + "]";

  // the five nearest pools within reach, described
  internal string Near(Vector3 around, float reach) {
    float Far(Pool p) => (p.X - around.x) * (p.X - around.x) + (p.Z - around.z) * (p.Z - around.z);
    List<int> near = Enumerable.Range(0, pools.Length)
      .Where(i => Far(pools[i]) <= reach * reach)
      .OrderBy(i => Far(pools[i]))
      .Take(5)
      .ToList();
    if (near.Count == 0)
      return string.Format("no whirlpools within {0:0} km", reach / 1000f);
    return string.Format("whirlpools within {0:0} km: ", reach / 1000f) +
           string.Join("; ", near.Select(i => Describe(i, around)));
  }

  private string Describe(int i, Vector3 around) {
    Pool p = pools[i];
    Vector2 off = new Vector2(p.X - around.x, p.Z - around.z);
    float share = IceShare(i);
    string where = string.Format("({0:0}, {1:0}), {2:0} m {3}, {4:0} m across",
                                 p.X, p.Z, off.magnitude, Commands.Compass(off), 2f * p.Core);
    if (share <= 0f)
      return where + ", still (no tide over the Deep North's ice there to drive it)";
    return where + ", turns on the " + (p.Tide > 0 ? "flood" : "ebb") + " " +
           string.Format("{0} at up to {1:0.0} m/s", p.Turn > 0 ? "anticlockwise" : "clockwise",
                         Strength.Value * CurrentField.Tides.Value * p.Race * share) +
           (share < 1f ? string.Format(" ({0:0}% of its strait's, fading toward the Deep North's ice)", share * 100f) : "") +
           (Funnels.EyeNow(p.X, p.Z) is float eye && eye > 0f
             ? string.Format(", its eye {0:0.00} m down now", eye)
             : "");
  }

  private struct Pool {
    public float X;
    public float Z;
    public float Core;
    public float Race;
    public float Lag;
    public int Tide;
    public int Turn;
  }
}
