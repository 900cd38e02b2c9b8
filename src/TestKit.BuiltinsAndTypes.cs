/*
 * Holds the shared data of the test kit's static partial class. It has an invariant culture, a
 * formatter for distances along a river, tables of fuzz and mutation kinds, the built-in scripts,
 * and the verb sets. It also has stable ZDO key hashes, prefab name lists and process-wide
 * registries of pieces, digs, jobs and shapes. The data classes describe scripts, runs, resumed
 * state, walls, plans, checks and measures. Two Harmony patches hook the game: one hands the
 * ObjectDB to Register after it updates its registers, and the other pins the network reference
 * position to the lab on every fixed update.
 */
#nullable disable
namespace Dalvavo;

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Dalvavo;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

internal static partial class TestKit
{
    /// <summary>
    /// Invariant culture, so anything formatted or parsed with it uses '.' as the decimal point
    /// whatever the machine's locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Formats the absolute distance with no decimals and picks the direction from the sign. For
    /// example, 12.6 gives "13 m down the river" and -28 gives "28 m up the river". Zero is not
    /// positive, so it reads "0 m up the river". FormattableString.Invariant keeps the number free
    /// of the locale.
    /// </summary>
    internal static string AlongText(float m)
    {
        return FormattableString.Invariant($"{Math.Abs(m):0} m {(m > 0f ? "down" : "up")} the river");
    }

    /// <summary>
    /// Seven fuzz kind names, the last being "any".
    /// </summary>
    private static readonly string[] FuzzKinds = new[]{ "wide", "narrow", "steep", "confluence", "mouth", "rl", "any" };

    /// <summary>
    /// Four mutation kind names.
    /// </summary>
    private static readonly string[] MutKinds = new[] { "one", "series", "gate", "ring" };

    /// <summary>
    /// Wait values with 10 and 20 each listed twice, so an index picked uniformly from the eight
    /// yields either of them with chance 2/8 rather than 1/8.
    /// </summary>
    private static readonly int[] MutWaits = new[] { 3, 5, 10, 10, 20, 20, 40, 60 };

    /// <summary>
    /// Built-in scripts looked up case-insensitively, so "Series" finds "series"; a duplicate key
    /// in this initializer would throw when the class is first used. Each script is one string of
    /// CRLF-separated lines with no trailing CRLF. Lines starting with "#" describe the scenario,
    /// and the first step of every entry is "place 1340 -235". Later steps use verbs from the sets
    /// below plus "until", "wait", "fill", "every", "follow", "checkpoint", "audit" and "latejoin".
    /// </summary>
    private static readonly Dictionary<string, string> Builtins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["series"] =
            "# two kit dams 28 m apart on the lab's river, built together: fill, raise the upper a course, breach it, take it away,\r\n" +
            "# build it again, then breach the lower first and the upper after it\r\n" +
            "place 1340 -235\r\n" +
            "dam A -28 2\r\n" +
            "dam B 0 2\r\n" +
            "until B holds 240\r\n" +
            "until A holds 240\r\n" +
            "until A spills 300\r\n" +
            "wait 15\r\n" +
            "raise A 1\r\n" +
            "wait 45\r\n" +
            "breach A 6\r\n" +
            "wait 45\r\n" +
            "remove A\r\n" +
            "wait 45\r\n" +
            "rebuild A\r\n" +
            "until A holds 240\r\n" +
            "wait 45\r\n" +
            "breach B 6\r\n" +
            "wait 30\r\n" +
            "breach A 6\r\n" +
            "wait 90",
        ["corner"] =
            "# corner: the player's user10 sequence on one kit dam, each op's invariants checked once the server has taken it in\r\n" +
            "place 1340 -235\r\n" +
            "dam A 0 2\r\n" +
            "fill A 600\r\n" +
            "wait 10\r\n" +
            "raise A 1\r\n" +
            "wait 15\r\n" +
            "fill A 300\r\n" +
            "wait 10\r\n" +
            "corner A right 1\r\n" +
            "wait 60\r\n" +
            "rebuild A\r\n" +
            "wait 45\r\n" +
            "end A left 4\r\n" +
            "wait 60\r\n" +
            "remove A\r\n" +
            "wait 45",
        ["routine"] =
            "# the user's routine: two dams 28 m apart built one after the other (each waited for), the upper fills and spills, it's\r\n" +
            "# raised a course, the lower is breached first and then the upper, the upper is taken away and built again\r\n" +
            "place 1340 -235\r\n" +
            "dam U -28 2\r\n" +
            "until U holds 300\r\n" +
            "dam L 0 2\r\n" +
            "until L holds 300\r\n" +
            "until U spills 600\r\n" +
            "wait 20\r\n" +
            "raise U 1\r\n" +
            "wait 5\r\n" +
            "until U spills 120\r\n" +
            "wait 20\r\n" +
            "breach L 6\r\n" +
            "wait 60\r\n" +
            "breach U 6\r\n" +
            "wait 60\r\n" +
            "remove U\r\n" +
            "wait 45\r\n" +
            "rebuild U\r\n" +
            "until U holds 300\r\n" +
            "wait 60",
        ["widebreach"] =
            "# a full pond breached wide (16 m of its wall round the river's line, bed to top), followed for 60 s at the dam,\r\n" +
            "# a frame every half second for 15 s after each event, every 5 s between: the pond's face standing in the gap (the user's vertical cliff)\r\n" +
            "place 1340 -235\r\n" +
            "every 0.5 weighted\r\n" +
            "dam A 0 3\r\n" +
            "until A spills 600\r\n" +
            "wait 10\r\n" +
            "breach A 16\r\n" +
            "wait 60",
        ["cofferdam"] =
            "# a ring between two dams: the lower first, the upper 20 m above it and higher (it holds without pouring in), the ring\r\n" +
            "# between them closes and drains; then the upper is breached wide and the ring refills; the user's 708 m2 ring, 103 m gap, 38 s\r\n" +
            "place 1340 -235\r\n" +
            "dam B 0 2\r\n" +
            "dam A -20 3\r\n" +
            "until B holds 240\r\n" +
            "until A holds 240\r\n" +
            "until ring closed 240\r\n" +
            "wait 40\r\n" +
            "breach A 12\r\n" +
            "until ring gone 180\r\n" +
            "wait 40",
        ["ring"] =
            "# a square ring of wall 5 m each way round the river's line: it closes and drains, then a wide gap in its upstream side\r\n" +
            "place 1340 -235\r\n" +
            "ring R 5 0 2\r\n" +
            "until ring closed 240\r\n" +
            "wait 60\r\n" +
            "breach R 8\r\n" +
            "until ring gone 180\r\n" +
            "wait 30",
        ["surge"] =
            "# a full dam breached wide; the dumps' centre walks 300 m down the river at 3 m/s from the breach\r\n" +
            "place 1340 -235\r\n" +
            "dam A 0 3\r\n" +
            "until A spills 600\r\n" +
            "wait 10\r\n" +
            "follow A 3 300\r\n" +
            "breach A 12\r\n" +
            "wait 110",
        ["raise"] =
            "# a kit dam filled, then raised a course over its banks (its ends not carried into them): the pond spills round (until it does: the 150 s it\r\n" +
            "# took in x50u's run to be at its new crest, now waited for, and 20 s more)\r\n" +
            "place 1340 -235\r\n" +
            "dam A 0 2\r\n" +
            "until A spills 600\r\n" +
            "wait 10\r\n" +
            "raise A 1\r\n" +
            "wait 5\r\n" +
            "until A spills 150\r\n" +
            "wait 20",
        ["restart-pond"] =
            "# a pond filling when the server is saved and restarted: the dam is found again, the pond keeps its key and level\r\n" +
            "place 1340 -235\r\n" +
            "dam A 0 2\r\n" +
            "until A holds 300\r\n" +
            "wait 25\r\n" +
            "checkpoint\r\n" +
            "wait 20\r\n" +
            "breach A 6\r\n" +
            "wait 40\r\n" +
            "audit one A 30",
        ["restart-spill"] =
            "# a full pond spilling when the server is restarted, then raised a course\r\n" +
            "place 1340 -235\r\n" +
            "dam A 0 2\r\n" +
            "until A spills 600\r\n" +
            "wait 5\r\n" +
            "checkpoint\r\n" +
            "wait 10\r\n" +
            "raise A 1\r\n" +
            "wait 60",
        ["restart-ring"] =
            "# a ring closed and draining when the server is restarted, then breached\r\n" +
            "place 1340 -235\r\n" +
            "ring R 5 0 2\r\n" +
            "until ring closed 240\r\n" +
            "wait 20\r\n" +
            "checkpoint\r\n" +
            "wait 15\r\n" +
            "breach R 8\r\n" +
            "until ring gone 180\r\n" +
            "wait 20",
        ["restart-coffer"] =
            "# the ring between two dams, closed, when the server is restarted; then the upper dam breached wide\r\n" +
            "place 1340 -235\r\n" +
            "dam B 0 2\r\n" +
            "dam A -20 3\r\n" +
            "until B holds 240\r\n" +
            "until A holds 240\r\n" +
            "until ring closed 240\r\n" +
            "wait 15\r\n" +
            "checkpoint\r\n" +
            "wait 15\r\n" +
            "breach A 12\r\n" +
            "until ring gone 180\r\n" +
            "wait 20",
        ["restart-breach"] =
            "# a full pond breached wide, the surge running down the river, when the server is restarted\r\n" +
            "place 1340 -235\r\n" +
            "dam A 0 3\r\n" +
            "until A spills 600\r\n" +
            "wait 5\r\n" +
            "breach A 12\r\n" +
            "wait 12\r\n" +
            "checkpoint\r\n" +
            "wait 40",
        ["race-gap"] =
            "# one caller breaches a full dam, a second closes the gap seconds later, the first breaches elsewhere along it\r\n" +
            "place 1340 -235\r\n" +
            "dam A 0 2\r\n" +
            "until A spills 600\r\n" +
            "wait 5\r\n" +
            "breach A 6\r\n" +
            "wait 2\r\n" +
            "repair B A\r\n" +
            "wait 3\r\n" +
            "breach A 4 8\r\n" +
            "wait 20\r\n" +
            "audit one A 40\r\n" +
            "remove A\r\n" +
            "remove B\r\n" +
            "wait 20\r\n" +
            "audit none 60",
        ["race-build"] =
            "# two callers place the same wall within two seconds; one takes theirs away, the other's must hold the dam alone\r\n" +
            "place 1340 -235\r\n" +
            "dam A 0 2\r\n" +
            "wait 2\r\n" +
            "twin B A\r\n" +
            "until A holds 300\r\n" +
            "wait 10\r\n" +
            "audit one A 40\r\n" +
            "remove A\r\n" +
            "wait 15\r\n" +
            "audit one B 40\r\n" +
            "remove B\r\n" +
            "wait 20\r\n" +
            "audit none 60",
        ["race-rebuild"] =
            "# one caller takes a full dam away, a second builds it again at once, the first builds it again a second later\r\n" +
            "place 1340 -235\r\n" +
            "dam A 0 2\r\n" +
            "until A spills 600\r\n" +
            "wait 5\r\n" +
            "remove A\r\n" +
            "wait 2\r\n" +
            "twin B A\r\n" +
            "wait 1\r\n" +
            "rebuild A\r\n" +
            "wait 20\r\n" +
            "audit one A 40\r\n" +
            "remove A\r\n" +
            "remove B\r\n" +
            "wait 20\r\n" +
            "audit none 60",
        ["latejoin"] =
            "# the package a joining player would get, read back and compared with the server's records, with a ring between two dams\r\n" +
            "place 1340 -235\r\n" +
            "dam B 0 2\r\n" +
            "dam A -20 3\r\n" +
            "until B holds 240\r\n" +
            "until A holds 240\r\n" +
            "until ring closed 240\r\n" +
            "latejoin\r\n" +
            "wait 10\r\n" +
            "breach A 12\r\n" +
            "wait 3\r\n" +
            "latejoin\r\n" +
            "until ring gone 180\r\n" +
            "latejoin\r\n" +
            "wait 10"
    };
    /// <summary>
    /// Every verb here is also in ActingVerbs. The default comparer is ordinal and case-sensitive,
    /// unlike Builtins, so a verb must already be lower case to match.
    /// </summary>
    private static readonly HashSet<string> ReleasingVerbs = new HashSet<string>{ "breach", "hole", "corner", "end", "remove", "open" };

    /// <summary>
    /// Seventeen verbs, case-sensitive. Script verbs such as "place", "wait", "until", "fill",
    /// "audit", "checkpoint" and "latejoin" are not in it.
    /// </summary>
    private static readonly HashSet<string> ActingVerbs = new HashSet<string>{ "dam", "ring", "raise", "thick", "step", "corner", "end", "breach", "hole", "remove", "rebuild", "dig", "twin", "repair", "gate", "open", "pool" };

    /// <summary>
    /// GetStableHashCode gives the same integer for a string on every run and machine, unlike
    /// string.GetHashCode. Values stored in ZDOs under these four keys can therefore be found again
    /// after a restart or on another peer.
    /// </summary>
    private static readonly int KitKey = "dalvavo.kit".GetStableHashCode();
    private static readonly int KindKey = "dalvavo.kit.kind".GetStableHashCode();
    private static readonly int SlotKey = "dalvavo.kit.slot".GetStableHashCode();
    private static readonly int AlongKey = "dalvavo.kit.along".GetStableHashCode();
    /// <summary>
    /// Wall prefab names from the 4x2 down to the 1x1.
    /// </summary>
    private static readonly string[] WallNames = { "stone_wall_4x2", "stone_wall_2x1", "stone_wall_1x1" };
    /// <summary>
    /// Only the two smaller walls, the 1x1 first.
    /// </summary>
    private static readonly string[] FillerNames = { "stone_wall_1x1", "stone_wall_2x1" };
    /// <summary>
    /// Gate and door prefab names.
    /// </summary>
    private static readonly string[] DoorNames = { "wood_gate", "darkwood_gate", "wood_door" };
    /// <summary>
    /// Offsets in pairs of opposite sign growing by 15. A search that walks the array in order
    /// therefore tries both sides at 15 before either side at 30, and so on.
    /// </summary>
    private static readonly float[] Others = { 15f, -15f, 30f, -30f, 45f, -45f };

    /// <summary>
    /// These registries are static, so they live for the whole process and are shared by every run;
    /// entries stay until code removes them.
    /// </summary>
    private static readonly Dictionary<int, bool> pieces = new Dictionary<int, bool>();
    private static readonly List<Dug> digs = new List<Dug>();
    private static readonly List<Job> jobs = new List<Job>();
    private static readonly Dictionary<int, Shape> shapes = new Dictionary<int, Shape>();

    /// <summary>
    /// Reflection handle to Player's private field m_placeRotationDegrees, read and written through
    /// GetValue and SetValue. AccessTools.Field gives null if the field is not there.
    /// </summary>
    private static readonly FieldInfo StepField = AccessTools.Field(typeof(Player), "m_placeRotationDegrees");
    /// <summary>
    /// Value tuples compare and hash by their three components, so two parts with the same id,
    /// course and index count as one key.
    /// </summary>
    private static (int a, int b, int c) PartKey(Part p) => (p.Id, p.Course, p.Index);

    /// <summary>
    /// Cuts the along-river distance into 4 m slots, with slot 0 centred at -10.5. For example,
    /// along 0 gives round(2.625) = 3, and along 5.5 gives 4. Mathf.RoundToInt sends halves to the
    /// even integer, so along -8.5 gives round(0.5) = 0. Distances below -12.5 give negative
    /// indices, such as -14.6 giving -1.
    /// </summary>
    internal static int SlotIndex(float along) => Mathf.RoundToInt((along + 10.5f) / 4f);

    /// <summary>
    /// Run state brought back for resuming. Folder, Id, Frames, At, ClockAdded, Walls and Ids
    /// mirror the fields of the same names on Run, and the three Expect counts stand beside them.
    /// </summary>
    private sealed class Resumed
    {
        public string Folder;
        public string Id;
        public int Step;
        public int Frames;
        public int ExpectDams;
        public int ExpectPools;
        public int ExpectCoffers;
        public bool Fresh;
        public double T;
        public double ClockAdded;
        public Vector3 At;
        /// <summary>
        /// Label lookups ignore case, matching Run.Walls.
        /// </summary>
        public readonly Dictionary<string, Walled> Walls = new Dictionary<string, Walled>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<int> Ids = new HashSet<int>();
    }

    /// <summary>
    /// Per-wall record for mutation runs. Standing starts true, and Used gathers strings with no
    /// duplicates.
    /// </summary>
    private sealed class MutWall
    {
        public string Label;
        public bool Ring;
        public bool Gate;
        public bool Taken;
        public bool Rows;
        public int Raised;
        public int Dug;
        public bool Standing = true;
        public readonly HashSet<string> Used = new HashSet<string>();
    }

    /// <summary>
    /// One snapshot of a dam and its pool. Ring starts at -1 and RingLevel at NaN, so "no ring"
    /// stays distinct from ring 0 or level 0. NaN compares false with every number, so testing it
    /// needs float.IsNaN.
    /// </summary>
    private sealed class Seen
    {
        public Dams.Dam Dam;
        public Storage Pool;
        public StorageCurve Curve;
        public Control[] Gates;
        public float[][] Flows;
        public float V, Q, Fed, Natural, Floor;
        public double T, Clock;
        public bool Holds, Found;
        public double RingAt;
        public int Id;
        public int Ring = -1;
        public float RingLevel = float.NaN;
    }

    /// <summary>
    /// Running account for a ledger check. After starts as "the run's start", and Last, Orphaned
    /// and Empty are keyed by long ids.
    /// </summary>
    private sealed class Ledger
    {
        public bool Primed;
        public double Opened, Made, Tol;
        public int Changes;
        public string RecordsAfter;
        public double RecordsAt, RecordsTried;
        public string RecordsRead;
        public double OrphansTried;
        public readonly Dictionary<long, Seen> Last = new Dictionary<long, Seen>();
        public string After = "the run's start";
        public readonly List<string> Moves = new List<string>();
        public readonly List<string> Bad = new List<string>();
        public readonly List<(double, string)> Booked = new List<(double, string)>();
        public readonly HashSet<long> Orphaned = new HashSet<long>();
        public readonly Dictionary<long, double> Empty = new Dictionary<long, double>();
    }

    /// <summary>
    /// A parsed script and its settings. X and Z stay NaN until set, so a missing position can be
    /// told from 0. Every defaults to 1, Radius to 48, Clock and Water to true, and FuzzCase to -1.
    /// </summary>
    private sealed class Script
    {
        public string Name;
        public string Source;
        public bool EveryForced;
        public int FuzzSeed;
        public float FuzzHeight;
        public bool Ledger;
        public string Text = "";
        public float X = float.NaN;
        public float Z = float.NaN;
        public float Every = 1f;
        public float Radius = 48f;
        public bool Clock = true;
        public bool Water = true;
        public int FuzzCase = -1;
        public readonly List<Step> Steps = new List<Step>();
    }

    /// <summary>
    /// One script line, holding its line number, its verb, its whole text and its words.
    /// </summary>
    private sealed class Step
    {
        public int Line;
        public string Verb;
        public string Text;
        public string[] Words;
    }

    /// <summary>
    /// All state of one script run, from its folder, position and flags to the events stream, the
    /// findings and the checks waiting to be judged.
    /// </summary>
    private sealed class Run
    {
        public Script Script;
        public string Id;
        public string Folder;
        public Vector3 At;
        public bool Headless, Keep, Clock, Water, Ready, Watered;
        public double ClockAdded;
        public float Every, Radius;
        public bool Fixed;
        public double DenseUntil;
        public bool Woke, Finishing;
        public long Began;
        public int Frames;
        public bool Over, Closed;
        public double OverAt;
        public string Why;
        public Resumed Resume;
        public bool Checkpointed;
        public string Pending;
        public double PendingAt;
        public Ledger Book;
        public StreamWriter Events;
        public Func<double, Vector3?> View;
        public Vector3 Seen;

        /// <summary>
        /// Elapsed seconds since Began, from Stopwatch ticks. Began must therefore come from
        /// Stopwatch.GetTimestamp and not from DateTime ticks. For example, a tick difference of
        /// 25,000,000 at a frequency of 10,000,000 gives 2.5 s.
        /// </summary>
        public double Seconds => (Stopwatch.GetTimestamp() - Began) / (double)Stopwatch.Frequency;

        public readonly List<string> Findings = new List<string>();
        public readonly List<Assertion> Asserts = new List<Assertion>();
        /// <summary>
        /// A ConcurrentQueue, so timed lines can be enqueued on one thread and dequeued on another
        /// without a lock.
        /// </summary>
        public readonly ConcurrentQueue<(double t, string text)> Heard = new ConcurrentQueue<(double, string)>();
        /// <summary>
        /// Walls by label, ignoring case, as in Resumed.
        /// </summary>
        public readonly Dictionary<string, Walled> Walls = new Dictionary<string, Walled>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<int> Ids = new HashSet<int>();
    }

    /// <summary>
    /// A labelled wall or ring with its plans, ids, taken pieces and rows. Before holds a set of
    /// WaterKey pairs.
    /// </summary>
    private sealed class Walled
    {
        public string Label;
        public bool Ring;
        public Vector2 Centre;
        public Shape Wall;
        public HashSet<(WaterKey, WaterKey)> Before;
        public readonly List<DamPlan> Plans = new List<DamPlan>();
        public readonly List<int> Ids = new List<int>();
        public readonly List<Gone> Taken = new List<Gone>();
        public readonly List<int> Rows = new List<int>();
    }

    /// <summary>
    /// A check tied to a script step. Ready and Assess are delegates, and Least and Most default to
    /// 6 and 20.
    /// </summary>
    private sealed class Assertion
    {
        public Step Step;
        public string Label;
        public double At;
        public Func<bool> Ready;
        public Func<(bool, string, Action<SceneDump.Json>)> Assess;
        public double Least = 6d;
        public double Most = 20d;
    }

    /// <summary>
    /// A pond reading: its id, a clock, and level, water, inflow, outflow and area figures, with
    /// Ground and Depth as described below.
    /// </summary>
    private sealed class Pond
    {
        public int Id;

        public double Clock;

        public float Level, Water, In, Out, Area;

        /// <summary>
        /// The floor the pond stands on, and its level's depth over it.
        /// </summary>
        public float Ground, Depth;
    }

    /// <summary>
    /// Placement of one dam on a river point, with its frame vectors, heights and slots. Step
    /// defaults to 22.5.
    /// </summary>
    private sealed class DamPlan
    {
        public int River, Point;

        public float Along;

        public Vector2 Mid, Down, Across, Flow;

        public float Ordinary, Now, Crest, Left, Right, Bed, Bottom;

        public int Courses;

        public float Step = 22.5f;

        public readonly List<Slot> Slots = new List<Slot>();
    }

    /// <summary>
    /// One wall piece and its ZDO. At reads the ZDO's position on each call, so Zdo must be set
    /// before At is used.
    /// </summary>
    private sealed class Part
    {
        public ZDO Zdo;
        public int Id, Kind, Course, Index;

        public float Along, Distance;

        public Vector3 Middle;

        /// <summary>
        /// Where the piece stands: its ZDO's position.
        /// </summary>
        public Vector3 At => Zdo.GetPosition();
    }

    /// <summary>
    /// Pool layout. Middle lies Near plus 4 along Out from Water; with Water (0,0), Out (1,0) and
    /// Near 6 it is (10,0).
    /// </summary>
    private sealed class PoolPlan
    {
        public string From;
        public bool Pond;
        public Vector2 Water;
        public Vector2 Down;
        public Vector2 Out;
        public float Level;
        /// <summary>The water a bank must stand over: Level, or the server's highest water there if higher.</summary>
        public float Bank;
        public float Edge;
        public float Near;
        public Vector2 Middle => Water + Out * (Near + 4f);

        public readonly List<Vector2> Basin = new List<Vector2>();
        public readonly List<Vector2> Channel = new List<Vector2>();
        public readonly List<Vector2> Fill = new List<Vector2>();
        public TerrainOp Op;
        public TerrainOp Point;

        public float Step;
    }

    /// <summary>
    /// One recorded terrain dig at X and Z, with its op, an id and a Before value.
    /// </summary>
    private sealed class Dug
    {
        public float X, Z, Before;
        public TerrainOp Op;
        public int Id;
    }

    /// <summary>
    /// Prepare returns false when ObjectDB has no UpdateRegisters, and Harmony then skips this
    /// patch instead of failing. The postfix hands the ObjectDB to Register after the original
    /// method has run.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    internal static class Registered
    {
        private static bool Prepare() => AccessTools.Method(typeof(ObjectDB), "UpdateRegisters") != null;
        private static void Postfix(ObjectDB __instance) => TestKit.Register(__instance);
    }

    /// <summary>
    /// A followed meter. Seen starts at -1, below any count, and Ms collects per-sample
    /// milliseconds.
    /// </summary>
    private sealed class Followed
    {
        public string Label;
        public Func<Perf.Meter> Find;
        public Perf.Meter Meter;
        public long Lost;
        public long Seen = -1L;
        public readonly List<float> Ms = new List<float>();
    }

    /// <summary>
    /// Frame times and followed meters, with the most fronts, dams and pools seen.
    /// </summary>
    private sealed class Measure
    {
        public int MostFronts, MostDams, MostPools;
        public readonly List<float> Frames = new List<float>();
        public readonly List<Followed> Parts = new List<Followed>();
    }

    /// <summary>
    /// Runs after every Game.FixedUpdate and overwrites whatever reference position that step set.
    /// It uses labView when that has a value and otherwise labAt. It does nothing while labAt is
    /// null or ZNet is not up.
    /// </summary>
    [HarmonyPatch(typeof(Game), "FixedUpdate")]
    internal static class HoldPlace
    {
        private static void Postfix()
        {
            if (labAt is Vector3 at && ZNet.instance != null)
            {
                ZNet.instance.SetReferencePosition(labView ?? at);
            }
        }
    }

    /// <summary>
    /// A named job that is stepped through an IEnumerator of floats, with a Wake time and a Lab
    /// flag.
    /// </summary>
    private sealed class Job
    {
        public string Name;
        public IEnumerator<float> Steps;
        public float Wake;
        public bool Lab;
    }

    /// <summary>
    /// Size and placement facts about a prefab or piece. The 0.01 slack in Fits lets a 2.005-wide
    /// piece fill a 2 pitch, while a 2.02-wide one does not.
    /// </summary>
    private sealed class Shape
    {
        public string Name;
        public int Hash;
        public ZNetView View;
        public Vector3 Middle;
        public float Width, Height, Thick;
        public bool AlongZ;
        public float Pitch, Rise;
        public Vector3 Anchor;
        public bool Snapped, Bond, IsPiece, IsDoor;

        /// <summary>
        /// Whether this piece fits the place of one of `other`: no wider than its pitch and no
        /// higher than its rise.
        /// </summary>
        public bool Fits(Shape other) => Width <= other.Pitch + 0.01f && Height <= other.Rise + 0.01f;
    }
}
