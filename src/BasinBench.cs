using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace Dalvavo;

/// <summary>
/// The server's "basinbench [x z [r]]": a lab measure of what a world basin map would cost. It
/// times GetHeight, the 16 m pre-pass over the whole world, and a 4 m pass and a plain flood
/// (every hollow filled to where it spills) over the square r m each way round (x, z). It keeps
/// nothing.
/// </summary>
internal static class BasinBench
{
  const float Coarse = 16f;
  const float Fine = 4f;
  const float DefaultReach = 500f;
  const float MostReach = 4000f;
  const int Samples = 100000;
  const string Usage = "basinbench [x z [r]]: times GetHeight, the 16 m pre-pass over the world, and a 4 m pass and plain flood over the square r m each way round (x, z) (500 m round (0, 0) if not given, r up to 4000)";

  internal static string Command(string args)
  {
    WorldGenerator wg = WorldGenerator.instance;
    if (wg == null || ZNet.instance == null) return "basinbench: not on the server of a loaded world";
    string[] parts = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    CultureInfo inv = CultureInfo.InvariantCulture;
    float x = 0f, z = 0f, r = DefaultReach;
    if (parts.Length == 1 || parts.Length > 3) return Usage;
    if (parts.Length >= 2 && (!float.TryParse(parts[0], NumberStyles.Float, inv, out x) || !float.TryParse(parts[1], NumberStyles.Float, inv, out z) ||
        float.IsNaN(x) || float.IsNaN(z)))
      return Usage;
    if (parts.Length == 3 && (!float.TryParse(parts[2], NumberStyles.Float, inv, out r) || !(r > 0f))) return Usage;
    r = Math.Min(r, MostReach);

    // GetHeight alone, at points spread over the world the same way each run.
    float edge = WorldExtent.Of(wg).Edge;
    var rng = new System.Random(1);
    var clock = Stopwatch.StartNew();
    float sink = 0f;
    for (int i = 0; i < Samples; i++)
      sink += wg.GetHeight((float)(rng.NextDouble() * 2d - 1d) * edge, (float)(rng.NextDouble() * 2d - 1d) * edge);
    double perCall = clock.Elapsed.TotalMilliseconds * 1000d / Samples;

    // The 16 m pre-pass over the world, its rows on the workers.
    int n = (int)Math.Ceiling(2f * edge / Coarse);
    float[] coarse = new float[n * n];
    clock.Restart();
    Parallel.For(0, n, row =>
    {
      for (int col = 0; col < n; col++)
        coarse[row * n + col] = wg.GetHeight(-edge + (col + 0.5f) * Coarse, -edge + (row + 0.5f) * Coarse);
    });
    double worldMs = clock.Elapsed.TotalMilliseconds;

    // The 4 m pass over the square round (x, z).
    int m = Math.Max(2, (int)Math.Ceiling(2f * r / Fine));
    float x0 = x - r, z0 = z - r;
    float[] ground = new float[m * m];
    clock.Restart();
    Parallel.For(0, m, row =>
    {
      for (int col = 0; col < m; col++)
        ground[row * m + col] = wg.GetHeight(x0 + (col + 0.5f) * Fine, z0 + (row + 0.5f) * Fine);
    });
    double fineMs = clock.Elapsed.TotalMilliseconds;

    // The plain flood: from the square's rim inwards, lowest first, each cell raised to the
    // lowest level it can spill over to the rim.
    clock.Restart();
    float[] water = (float[])ground.Clone();
    bool[] done = new bool[m * m];
    var heap = new MinHeap(4 * m);
    for (int i = 0; i < m; i++)
      foreach (int c in new[] { i, (m - 1) * m + i, i * m, i * m + m - 1 })
        if (!done[c]) { done[c] = true; heap.Push(water[c], c); }
    int filled = 0;
    double volume = 0d;
    while (heap.Count > 0)
    {
      int c = heap.Pop(out float level);
      int cx = c % m, cz = c / m;
      for (int k = 0; k < 4; k++)
      {
        int nx = cx + (k == 0 ? 1 : k == 1 ? -1 : 0), nz = cz + (k == 2 ? 1 : k == 3 ? -1 : 0);
        if (nx < 0 || nz < 0 || nx >= m || nz >= m) continue;
        int o = nz * m + nx;
        if (done[o]) continue;
        done[o] = true;
        if (water[o] < level)
        {
          filled++;
          volume += (level - water[o]) * Fine * Fine;
          water[o] = level;
        }
        heap.Push(water[o], o);
      }
    }
    double floodMs = clock.Elapsed.TotalMilliseconds;

    string line = FormattableString.Invariant(
      $"basinbench: GetHeight {perCall:0.###} µs a call ({Samples} calls{(float.IsNaN(sink) ? ", some NaN" : "")}); ") +
      FormattableString.Invariant($"16 m pre-pass over the world {n}x{n} cells {worldMs:0} ms; ") +
      FormattableString.Invariant($"round ({x:0}, {z:0}) {r:0} m each way: 4 m pass {m}x{m} cells {fineMs:0} ms, ") +
      FormattableString.Invariant($"plain flood {floodMs:0} ms ({filled} cells under water, {volume:0} m³)");
    return line;
  }
}
