/*
 * Works out how fast rivers run from the time of year, the rain and spring's snowmelt, and writes
 * status lines about it. Stage.Update refreshes the per-size rain swells, the season's factor, the
 * melt pulse and the frozen flag at most once a second, and stores them in volatile fields. For,
 * Parts and Describe read those stored values, while At and SeasonalAt work out the same factors
 * for any moment from HydrologyClock and Rain. A river's size is placed among four banded widths
 * on a log scale. Status sends each message to Unity's log at once and queues it for a background
 * thread that appends it to a file.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo
{
    // Lays its own time of year and the weather over the water's levels and speed.
    internal static class Stage
    {
        /// <summary>
        /// Filled by Bind, which has to run first: SeasonalAt, PulseAt, Update and Describe all
        /// read these entries.
        /// </summary>
        internal static ConfigEntry<bool> Seasons, Weather;
        internal static ConfigEntry<float> Spring, Summer, Fall, Winter, RainSwell, StormSwell, Snowmelt;

        /// <summary>
        /// The four banded widths, smallest first; swells holds one value per band in this order.
        /// </summary>
        static readonly float[] sizes = { 3f, 10f, 30f, 90f };
        static readonly float[] logSizes = { Mathf.Log(3f), Mathf.Log(10f), Mathf.Log(30f), Mathf.Log(90f) };
        static readonly float[] fill = { 120f, 300f, 720f, 1500f };
        /// <summary>
        /// Update builds a whole new array and then swaps the reference in, so a reader never sees
        /// a half-filled set of swells.
        /// </summary>
        static volatile float[] swells = new float[4];
        static volatile float seasonal = 1f;
        /// <summary>
        /// The creeks' factor last written to the status log and when, used to hold back small or
        /// frequent reports.
        /// </summary>
        static float said = 1f, saidAt = -1000f;

        internal static volatile bool Frozen;
        internal static volatile float Swell;
        internal static volatile float Through;
        // The season's factor right now.
        internal static float Seasonal => seasonal;
        internal static double UpdatedAt { get; private set; }

        // The season's factor, drawn between the seasons' middles, so at one of them the factor is
        // what it was asked for.
        internal static float SeasonalAt(double time)
        {
            if (!Seasons.Value || !HydrologyClock.SeasonAt(time, out int season, out float through))
                return 1f;
            var by = new[] { Spring.Value, Summer.Value, Fall.Value, Winter.Value };
            // Shifting by half a season puts each season's own value at its middle. For example,
            // spring 10% through gives x = -0.4 and k = -1, so the result is drawn from winter
            // toward spring.
            float x = season + through - 0.5f;
            int k = (int)Math.Floor(x);
            // The double modulo keeps the index in 0..3 when k is negative. In the example,
            // SmoothStep(0.6) is 0.648, so the defaults give 0.7 + 0.7 × 0.648, about 1.15.
            return Mathf.Lerp(by[((k % 4) + 4) % 4], by[(((k + 1) % 4) + 4) % 4], Mathf.SmoothStep(0f, 1f, x - k));
        }

        internal static void Bind(ConfigFile config)
        {
            Seasons = config.Bind("Stage", "Seasons", true, "With Seasonality, the rivers rise and fall with the seasons (and stop if its winter freezes the water). On a server, the server's [Stage] settings apply to everyone.");
            Spring  = config.Bind("Stage", "Spring", 1.4f, "How fast the rivers run in the middle of spring (snowmelt), times their usual speed.");
            Summer  = config.Bind("Stage", "Summer", 1.0f, "... in the middle of summer.");
            Fall    = config.Bind("Stage", "Fall",   0.8f, "... in the middle of autumn (low and lazy).");
            Winter  = config.Bind("Stage", "Winter", 0.7f, "... in the middle of winter, when the water doesn't freeze.");

            Weather     = config.Bind("Stage", "Weather", true, "Rain swells the rivers: the creeks at once, the big rivers later and for longer, and the great rivers' levels a little. The rain is the lowlands' as Valheim draws it, the same for every player.");
            RainSwell   = config.Bind("Stage", "RainSwell", 0.30f, "How much faster the rivers run after a good rain (0.3: 30% faster).");
            StormSwell  = config.Bind("Stage", "StormSwell", 0.60f, "... after a thunderstorm (light rain about a third of RainSwell).");
            Snowmelt    = config.Bind("Stage", "Snowmelt", 0.35f, "In spring, how much faster rivers fed by mountain snow run at the late-afternoon peak of the melt than at dawn.");
        }

        /// <summary>
        /// Uses the values from the last Update. A melt of 0 leaves out the snowmelt term.
        /// </summary>
        internal static float For(float size, float melt) =>
            seasonal * (1f + Between(swells, size)) * (1f + melt * pulse);

        internal static float Between(float[] bySize, float size)
        {
            Band(size, out int k, out float t);
            return Mathf.Lerp(bySize[k], bySize[k + 1], t);
        }

        // Where a size falls between the banded sizes (3, 10, 30 and 90 metres across).
        internal static void Band(float size, out int k, out float t)
        {
            // A size of zero or less is treated as 10 m, and sizes are clamped to 3..90 m. Working
            // in logs makes 10 m halfway between 3 and 30 m in spirit rather than in metres.
            float x = Mathf.Log(Mathf.Clamp(size <= 0f ? sizes[1] : size, sizes[0], sizes[3]));
            // Stops at band 2 at most, so k + 1 is always a valid index. A 20 m river passes log
            // 10 but not log 30, giving k = 1 and t = ln2 / ln3, about 0.63.
            for (k = 0; k < 2 && x > logSizes[k + 1]; k++) { }
            t = Mathf.InverseLerp(logSizes[k], logSizes[k + 1], x);
        }

        // The season's factor, the rain's swell and the snowmelt's boost for a size, each on its own.
        internal static void Parts(float size, float melt, out float season, out float rain, out float snow)
        {
            season = seasonal;
            rain = Between(swells, size);
            snow = melt * pulse;
        }

        // The factor a size will run at at a moment: the season's, the rain's outlook and the melt's;
        // nothing while the water is frozen.
        internal static float At(float size, float melt, double time)
        {
            if (Frozen) return 0f;
            // A fresh array, so the forecast leaves the published swells untouched.
            var swells = new float[4];
            Rain.SwellsAt(swells, time);
            return SeasonalAt(time) * (1f + Between(swells, size)) * (1f + melt * PulseAt(time));
        }

        // The late-afternoon boost of a melt-fed river at a moment: nothing outside spring.
        internal static float PulseAt(double time)
        {
            if (!Seasons.Value || !HydrologyClock.SeasonAt(time, out int season, out float through) || season != 0) return 0f;
            float day = HydrologyClock.DayFraction(time);
            // Strongest in mid-spring at 0.7 of the day, where it equals Snowmelt (0.35 by
            // default). It falls to nothing at 0.2 of the day and at spring's start and end.
            return Snowmelt.Value * Mathf.Sin(Mathf.PI * through) * 0.5f * (1f + Mathf.Cos(2f * Mathf.PI * (day - 0.7f)));
        }

        static volatile float pulse;
        static float next;

        // Once a second: reads the rain and the season, and says so when the creeks' factor moves
        // or the water freezes.
        internal static void Update(float now)
        {
            // Throttles on the caller's own clock. next = now + 1 makes the next refresh at least
            // a second later.
            if (now < next) return;
            next = now + 1f;
            var swells = new float[4];
            Rain.Swells(swells);
            Stage.swells = swells;

            double wall = HydrologyClock.Now;
            float seasonal = 1f, through = 0.5f;
            int season = -1;
            bool frozen = false;
            if (Seasons.Value && HydrologyClock.SeasonAt(wall, out season, out through))
            {
                // SeasonalAt reads the clock again; that is harmless, as it gets the same wall
                // time.
                seasonal = SeasonalAt(wall);
                frozen = season == 3 && Seasonality.WaterFreezes();
            }
            pulse = PulseAt(wall);
            Stage.seasonal = seasonal;
            UpdatedAt = wall;
            Season = season;
            Through = through;
            Frozen = frozen;
            Swell = swells[0];
            // Only the smallest band's swell goes into Factor; the great rivers' figure is kept
            // only for the log line.
            Factor = seasonal * (1f + swells[0]);                              // the creeks'

            float great = seasonal * (1f + swells[3]);
            // A change of more than 0.05 is reported at most once a minute. A freeze is reported
            // as soon as it starts, and setting said to 0 keeps it from being reported again on
            // the next tick.
            if ((Math.Abs(Factor - said) > 0.05f && now - saidAt > 60f) || (frozen && said > 0f))
            {
                said = frozen ? 0f : Factor;
                saidAt = now;
                Status.Write(frozen
                    ? "stage: the rivers are frozen"
                    : $"stage: creeks run x{Factor:0.00}, great rivers x{great:0.00} (season x{seasonal:0.00}, rain on the creeks +{swells[0]:0.00}, on the great rivers +{swells[3]:0.00}{(pulse > 0f ? $", snowmelt +{pulse:0.00}" : "")})");
            }
        }

        // What the creeks' speed is multiplied by right now.
        internal static volatile float Factor = 1f;
        internal static volatile int Season = -1;

        /// <summary>
        /// Returns every published value to "no season, no rain". Setting next to 0 lets the next
        /// Update run at once; said and saidAt are kept.
        /// </summary>
        internal static void Reset()
        {
            swells = new float[4];
            seasonal = 1f;
            UpdatedAt = 0;
            pulse = 0f;
            Stage.Factor = 1f;
            Stage.Swell = 0f;
            Frozen = false;
            Season = -1;
            Through = 0f;
            next = 0f;
            HydrologyClock.Reset();
        }

        internal static string Describe()
        {
            string[] names = { "spring", "summer", "autumn", "winter" };
            int season = Season;
            // Season is -1 until an Update reads one, so the fallback text explains why no season
            // is shown.
            string now = season >= 0
                ? FormattableString.Invariant($"Seasonality's {names[season]}, {Through * 100f:0}% through")
                : !Seasonality.Present ? "no Seasonality" : !Seasons.Value ? "Seasonality's seasons not followed ([Stage] Seasons off)" : "Seasonality's season not read yet";
            // Invariant formatting keeps decimal points as dots whatever the machine's culture.
            return FormattableString.Invariant($"{now}{(Frozen ? "; the water is frozen" : "")}; creeks run x{For(sizes[0], 0):0.00}, rivers 20 m wide x{For(sizes[1], 0):0.00}, 60 m x{For(sizes[2], 0):0.00}, ") +
                FormattableString.Invariant($"great rivers x{For(sizes[3], 0):0.00}, snow-fed 60 m x{For(sizes[2], 1):0.00} (season x{seasonal:0.00}; rain +{swells[0]:0.00} on creeks .. +{swells[3]:0.00} on great rivers; snowmelt +{pulse:0.00}); ") +
                "Seasons " + (Seasons.Value ? "on" : "off") + ", Weather " + (Weather.Value ? "on" : "off") + TestRain.Note();
        }
    }

    // Writes status lines to the game's log at once and to a file on a background thread,
    // counting the time spent doing so on the main thread.
    static class Status
    {
        /// <summary>
        /// gate keeps Flush and the writer thread from writing the file at the same time; starting
        /// guards creating the writer thread.
        /// </summary>
        static readonly object gate = new object(), starting = new object();
        static readonly System.Collections.Concurrent.ConcurrentQueue<string> lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
        static readonly System.Threading.AutoResetEvent queued = new System.Threading.AutoResetEvent(false);
        static volatile System.Threading.Thread writer;
        internal static long MainTicks;
        internal static int MainLines;
        // Mirrors each line to a listener.
        internal static volatile System.Action<string> Tap;

        internal static void Write(string message)
        {
            // Timestamps are taken so the main thread's cost of logging can be summed in
            // MainTicks.
            long before = System.Diagnostics.Stopwatch.GetTimestamp();
            UnityEngine.Debug.Log("[Dalvavo] " + message);
            lines.Enqueue($"{DateTime.Now:HH:mm:ss} {message}\n");
            // The writer thread is started lazily by the first Write; Start checks again under its
            // lock.
            if (writer == null) Start();
            queued.Set();
            Tap?.Invoke(message);
            // Cost is only counted once MainThread has been set, since no thread id is -1.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == MainThread)
            {
                MainTicks += System.Diagnostics.Stopwatch.GetTimestamp() - before;
                MainLines++;
            }
        }

        // Writes out what's queued right away.
        internal static void Flush() => Drain(new System.Text.StringBuilder());

        /// <summary>
        /// -1 until set, so until then no thread's writes are counted.
        /// </summary>
        internal static int MainThread = -1;

        static void Start()
        {
            lock (starting)
            {
                if (writer != null) return;
                writer = new System.Threading.Thread(Run) { IsBackground = true, Name = "Dalvavo status" };
                writer.Start();
            }
        }

        static void Run()
        {
            var batch = new System.Text.StringBuilder();
            while (true)
            {
                // Several Set calls before a wait merge into one wake-up. That loses nothing,
                // since Drain empties the whole queue.
                queued.WaitOne();
                Drain(batch);
            }
        }

        static void Drain(System.Text.StringBuilder batch)
        {
            // Reuses the caller's builder: the writer thread keeps one for its lifetime, and Flush
            // makes a new one.
            lock (gate)
            {
                batch.Clear();
                while (lines.TryDequeue(out var line)) batch.Append(line);
                if (batch.Length == 0) return;
                try
                {
                    var path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-stream.txt");
                    // Once the file passes about a million bytes, its first 2000 lines are dropped
                    // before appending. Any I/O error drops this batch silently.
                    if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 1000000)
                        System.IO.File.WriteAllLines(path, System.Linq.Enumerable.Skip(System.IO.File.ReadAllLines(path), 2000));
                    System.IO.File.AppendAllText(path, batch.ToString());
                }
                catch (Exception) { }
            }
        }
    }
}
