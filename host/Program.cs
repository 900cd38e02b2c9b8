// The plugin's start outside the game: makes the game stand-in's world, loads the plugins as BepInEx
// would, and runs frames in real time, reading console lines from standard input.
//
//   dotnet run --project host -- SEED [--at X Z | --server] [--riverheim | --riverheim13] [--rivers-and-lakes] [--seasonality]
//
// --at X Z: the game hosts its own world and the local player stands at (X, Z) (default 0 0).
// --server: a dedicated server in batch mode, with no player and nothing drawn.
// --riverheim: Riverheim 1.2 (its own way in); --riverheim13: Riverheim 1.3 through Worldhalla;
// --rivers-and-lakes: Rivers and Lakes. Those mods' stand-ins are loaded before the plugin.
// --seasonality: Seasonality, loaded before the plugin too (its season length is in BepInEx/config/Seasonality.cfg).
// Each line read is typed into the console, but `face X Z`, which turns the player to look at (X, Z); the
// console's replies and the log's lines are printed.
// A server command is given as in the game: save [Diagnostics] WorldGenCommand in
// BepInEx/config/solletec.dalvavo.cfg (under the working directory) while the host runs.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Dalvavo;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0 || args[0].StartsWith("--"))
        {
            System.Console.Error.WriteLine("usage: Dalvavo.Host SEED [--at X Z | --server] [--riverheim | --riverheim13] [--rivers-and-lakes] [--seasonality]");
            return 2;
        }
        string seed = args[0];
        bool server = Array.IndexOf(args, "--server") >= 0;
        Vector2 at = Vector2.zero;
        int a = Array.IndexOf(args, "--at");
        if (a >= 0 && a + 2 < args.Length)
            at = new Vector2(float.Parse(args[a + 1], CultureInfo.InvariantCulture), float.Parse(args[a + 2], CultureInfo.InvariantCulture));

        Application.isBatchMode = server;
        // BepInEx loads the plugins as the game starts, the river mods first (Dalvavo soft-depends on them).
        bool riverheim = Array.IndexOf(args, "--riverheim") >= 0, riverheim13 = Array.IndexOf(args, "--riverheim13") >= 0;
        // Seasonality is known by its types alone, so its assembly is loaded on its flag only.
        if (Array.IndexOf(args, "--seasonality") >= 0) Load(Type.GetType("Seasonality.SeasonalityPlugin, Seasonality", true));
        if (riverheim) Load<Riverheim.Plugin.RiverheimPlugin>();
        if (riverheim13) { Load<Worldhalla.Plugin.WorldhallaPlugin>(); Load<Riverheim.Plugin.RiverheimWorldhallaPlugin>(); }
        // Rivers and Lakes' assembly is loaded only when it is installed, as BepInEx loads only the plugins there.
        if (Array.IndexOf(args, "--rivers-and-lakes") >= 0) Load(Type.GetType("RiversAndLakes.RiversAndLakesPlugin, RiversAndLakes", true));
        Load<DalvavoPlugin>();

        // The world is made Riverheim's as the game's world menu does, before the game makes its generator: its own
        // way (1.2), or bound to Riverheim's generator through Worldhalla (1.3); the mods then work out its rivers.
        Action<World> chosen = null;
        if (riverheim) chosen = w => Riverheim.Plugin.WorldExtensions.SetCustomWorldgen(w, true);
        if (riverheim13)
            chosen = w =>
            {
                Worldhalla.Plugin.Core.Registry.FindByGuid(Riverheim.Plugin.RiverheimGenerator.Guid, out var generator);
                Worldhalla.Plugin.Core.Extensions.WorldExtension.SetGenerator(w,
                    new Worldhalla.Plugin.Core.CompatibleGeneratorBinding(generator, Worldhalla.Plugin.Core.WorldhallaSettings.Default, generator.DefaultSettings));
            };
        GameStart.Setup(seed, server: true, dedicated: server, player: server ? (Vector2?)null : at, chosen: chosen);
        Terminal terminal = GameStart.Terminal();

        var lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = System.Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!lines.IsCompleted)
        {
            while (lines.TryTake(out string line))
                if (line.StartsWith("face ")) Face(line);
                else terminal.TryRunCommand(line);
            Thread.Sleep(15);
            double now = clock.Elapsed.TotalSeconds;
            Loop.Frame((float)(now - last));
            last = now;
        }
        // What the last lines queued is answered on the next frames.
        for (int i = 0; i < 3; i++) Loop.Frame(0.02f);
        Loop.Quit();
        return 0;
    }

    static void Load<T>() where T : BepInEx.BaseUnityPlugin => Load(typeof(T));

    static void Load(Type plugin)
    {
        var go = new GameObject(plugin.Name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent(plugin);
    }

    // `face X Z`: the local player turns to look at the point X Z, a metre over the ground there, as the user
    // would turn with the mouse; what it then looks at is what it hovers (a door for `dalvavo gate`).
    static void Face(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Player player = Player.m_localPlayer;
        if (player == null || w.Length != 3 || !float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
        {
            System.Console.WriteLine("face X Z: the player turns to look at (X, Z) (not on a dedicated server)");
            return;
        }
        var point = new Vector3(x, 0f, z);
        point.y = ZoneSystem.instance.GetGroundHeight(point) + 1f;
        player.SetLookDir(point - (player.transform.position + Vector3.up * (player.GetHeight() * 0.9f)));
        GameObject hover = player.GetHoverObject();
        System.Console.WriteLine(FormattableString.Invariant($"face: looking at ({x:0.#}, {z:0.#}): {(hover != null ? hover.name : "nothing")}"));
    }
}
