using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Dalvavo;
using UnityEngine;

/// <summary>
/// Starts the plugin as host/Program.cs does: BepInEx's part (the plugin loaded once per test run, so its
/// Harmony patches are applied once), then for each test a new world from a seed, the console, and frames
/// run on demand. Leaving a world makes the plugin forget it, as in the game.
/// </summary>
internal static class Start
{
    static DalvavoPlugin plugin;
    static Seasonality.SeasonalityPlugin seasons;
    internal static global::Console Terminal;
    internal static string ConfigFile => plugin.Config.ConfigFilePath;

    internal static void World(string seed = "DalvavoTest", bool dedicated = false, float x = 0f, float z = 0f, bool seasonality = false, Action<global::World> chosen = null)
    {
        if (plugin == null)
        {
            Application.isBatchMode = false; // loaded as in a game that renders, so its visual parts are there too
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            // As host/ with --seasonality, Seasonality's assembly is there before the plugin (which patches its
            // freezing); its plugin is started only for the worlds that have it (Seasons below).
            Assembly.Load("Seasonality");
            plugin = loader.AddComponent<DalvavoPlugin>();
            Seasons(false);
        }
        else if (GameStart.Root != null)
        {
            GameStart.Forget();
            Frames(1);
        }
        if (seasonality != (seasons != null)) Seasons(seasonality);
        Application.isBatchMode = dedicated;
        GameStart.Setup(seed, server: true, dedicated: dedicated, player: dedicated ? (Vector2?)null : new Vector2(x, z), chosen: chosen);
        Terminal = GameStart.Terminal();
        // A new game starts without devcommands, whatever the last test left on.
        if (Terminal.IsCheatsEnabled()) Terminal.TryRunCommand("devcommands");
        Frames(1);
    }

    /// <summary>
    /// Seasonality's plugin started as host/ starts it (before the world), or gone again. The plugin looks the mod up
    /// once a game: afresh when it comes, and as not there when it goes.
    /// </summary>
    static void Seasons(bool on)
    {
        if (on)
        {
            var go = new GameObject("SeasonalityPlugin");
            UnityEngine.Object.DontDestroyOnLoad(go);
            seasons = go.AddComponent<Seasonality.SeasonalityPlugin>();
        }
        else if (seasons != null)
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(Seasonality.SeasonalityPlugin.Guid);
            UnityEngine.Object.Destroy(seasons.gameObject);
            seasons = null;
        }
        foreach (var (type, found) in new[] { (typeof(Dalvavo.Seasonality), new[] { "season", "freezes", "zoneIce" }), (typeof(OpenWater), new[] { "instances" }) })
        {
            type.GetField("looked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, !on);
            if (!on) foreach (string name in found) type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }

    internal static void Frames(int count, float seconds = 0.02f)
    {
        for (int i = 0; i < count; i++) Loop.Frame(seconds);
    }

    /// <summary>Types a line into the console and gives what was printed while it and one frame ran.</summary>
    internal static string Type(string line) => Printed(() => { Terminal.TryRunCommand(line); Frames(1); });

    /// <summary>
    /// Gives a server command as the game's users do: [Diagnostics] WorldGenCommand saved in the config file,
    /// read on the plugin's next poll once the world has been ready for its ten seconds.
    /// </summary>
    internal static string ServerCommand(string command)
    {
        var lines = File.ReadAllLines(ConfigFile).ToList().Select(l => l.StartsWith("WorldGenCommand =") ? "WorldGenCommand = " + command : l);
        // The world counts as ready ten seconds after it first shows; a file saved before that isn't run.
        for (int i = 0; i < 6; i++) { Time.realtimeSinceStartup += 2.5f; Frames(1); }
        return Printed(() =>
        {
            File.WriteAllLines(ConfigFile, lines);
            File.SetLastWriteTimeUtc(ConfigFile, DateTime.UtcNow.AddSeconds(1));
            for (int i = 0; i < 2; i++) { Time.realtimeSinceStartup += 2.5f; Frames(1); }
        });
    }

    /// <summary>
    /// Runs frames of `step` s, the real-time clock `ahead` s on with each (for what waits on it: the server's
    /// looks start once the world has been ready for ten seconds), till `done` holds or `seconds` of real time
    /// have passed; gives whether it holds.
    /// </summary>
    internal static bool Until(Func<bool> done, float seconds = 20f, float step = 0.1f, float ahead = 0f)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            if (done()) return true;
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Time.realtimeSinceStartup += ahead;
            Frames(1, step);
            System.Threading.Thread.Sleep(5);
        }
    }

    /// <summary>As Until, failing with what was awaited when it doesn't come.</summary>
    internal static void WaitFor(Func<bool> done, string what, float seconds = 20f, float step = 0.1f, float ahead = 0f)
    {
        if (!Until(done, seconds, step, ahead)) throw new TimeoutException(what + " not ready in " + seconds + " s");
    }

    /// <summary>Turns devcommands on or off (the console's own toggle) and gives what it was.</summary>
    internal static bool Rights(bool on = true)
    {
        bool was = Terminal.IsCheatsEnabled();
        if (was != on) Type("devcommands");
        return was;
    }

    /// <summary>Runs `run` with devcommands on, and sets them back as they were.</summary>
    internal static void WithRights(Action run)
    {
        bool was = Rights();
        try { run(); }
        finally { Rights(was); }
    }

    /// <summary>Runs a config entry at a value for the length of `run`.</summary>
    internal static void With<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, Action run)
    {
        T was = entry.Value;
        entry.Value = value;
        try { run(); }
        finally { entry.Value = was; }
    }

    internal static string Printed(Action run)
    {
        var was = System.Console.Out;
        var into = new StringWriter();
        System.Console.SetOut(into);
        try { run(); }
        finally { System.Console.SetOut(was); }
        return into.ToString();
    }
}
