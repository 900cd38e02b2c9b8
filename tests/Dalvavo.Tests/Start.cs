using System;
using System.IO;
using System.Linq;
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
    internal static global::Console Terminal;
    internal static string ConfigFile => plugin.Config.ConfigFilePath;

    internal static void World(string seed = "DalvavoTest", bool dedicated = false, float x = 0f, float z = 0f, Action<global::World> chosen = null)
    {
        if (plugin == null)
        {
            Application.isBatchMode = false; // loaded as in a game that renders, so its visual parts are there too
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            plugin = loader.AddComponent<DalvavoPlugin>();
        }
        else if (GameStart.Root != null)
        {
            GameStart.Forget();
            Frames(1);
        }
        Application.isBatchMode = dedicated;
        GameStart.Setup(seed, server: true, dedicated: dedicated, player: dedicated ? (Vector2?)null : new Vector2(x, z), chosen: chosen);
        Terminal = GameStart.Terminal();
        // A new game starts without devcommands, whatever the last test left on.
        if (Terminal.IsCheatsEnabled()) Terminal.TryRunCommand("devcommands");
        Frames(1);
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
