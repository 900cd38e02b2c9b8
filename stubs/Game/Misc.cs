// Stands in for the game's console, weather, camera and helper classes: Terminal, Console, MessageHud, Minimap, EnvMan, EnvSetup, EnvEntry, Game, GameCamera, AudioMan, FejdStartup, FollowPlayer, Utils, StringExtensionMethods, Version, RenderGroup, RenderGroupSystem, and the SoftReferenceableAssets namespace.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SoftReferenceableAssets
{
    internal static class AssetNamespace { }
}

public static class StringExtensionMethods
{
    // The same number for the same text on every run and machine (string.GetHashCode is not).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i + 1 < str.Length) h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class Version
{
    /// <summary>
    /// Gives one fixed string whatever the build, where the game's Version builds it from its own
    /// version numbers.
    /// </summary>
    public static string GetVersionString(bool includeMercurialHash = false) { return "0.221.4" + (includeMercurialHash ? " (stand-in)" : ""); }
}

public static class Utils
{
    public static Camera GetMainCamera() { return Camera.main; }

    public static byte[] Compress(byte[] inputArray)
    {
        using (var output = new MemoryStream())
        {
            using (var gzip = new GZipStream(output, System.IO.Compression.CompressionLevel.Fastest)) gzip.Write(inputArray, 0, inputArray.Length);
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using (var input = new MemoryStream(inputArray))
        using (var gzip = new GZipStream(input, CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            gzip.CopyTo(output);
            return output.ToArray();
        }
    }
}

public enum RenderGroup { Always, Overworld, Interior }

public static class RenderGroupSystem
{
    private static RenderGroup s_active = RenderGroup.Overworld;
    public static bool IsGroupActive(RenderGroup group) { return group == RenderGroup.Always || group == s_active; }
    public static void SetActiveGroup(RenderGroup group) { s_active = group; }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret, AllowInDevBuild;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false,
            bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret; AllowInDevBuild = allowInDevBuild;
            commands[Command] = this;
        }

        public bool IsValid(Terminal context) { return !IsCheat || context.IsCheatsEnabled(); }
        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool s_terminalInitialized;
    protected static bool m_cheat;

    protected virtual void Awake() { InitTerminal(); }

    // The built-in commands; once made, a second call does nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (s_terminalInitialized) return;
        s_terminalInitialized = true;
        // Only help and devcommands are made here, whereas the game's InitTerminal registers its
        // full command set.
        new ConsoleCommand("help", "lists the commands", args =>
        {
            foreach (var kv in commands) if (!kv.Value.IsSecret) args.Context.AddString(kv.Key + " - " + kv.Value.Description);
        });
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public bool IsCheatsEnabled() { return m_cheat; }

    // A line as if typed: its first word picks the command, which gets the whole line split into words.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return false;
        }
        if (!skipAllowedCheck && !command.IsValid(this))
        {
            if (!silentFail) AddString("'" + args[0] + "' needs devcommands");
            return false;
        }
        command.RunAction(args);
        return true;
    }

    // Each reply goes to standard output, one line each.
    public void AddString(string text) { System.Console.WriteLine(text); }
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void Print(string text) { AddString(text); }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", (sender, type, text) => ShowMessage((MessageType)type, text));
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    // Messages are printed to standard output.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyDiscovery = false, bool silent = false)
    {
        System.Console.WriteLine("[" + type + "] " + text + (amount > 0 ? " x" + amount : ""));
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;
    public GameObject m_smallRoot;
    public UnityEngine.UI.RawImage m_mapImageSmall;
    public TMPro.TMP_Text m_biomeNameSmall;
    private readonly List<PinData> m_pins = new List<PinData>();

    // The small map in the corner of the screen: its root, its image and the biome's name over it.
    private void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small");
        m_smallRoot.transform.SetParent(transform);
        var image = new GameObject("map");
        image.transform.SetParent(m_smallRoot.transform);
        m_mapImageSmall = image.AddComponent<UnityEngine.UI.RawImage>();
        m_mapImageSmall.rectTransform.sizeDelta = new Vector2(200f, 200f);
        var biome = new GameObject("biome");
        biome.transform.SetParent(m_smallRoot.transform);
        m_biomeNameSmall = biome.AddComponent<TMPro.TextMeshPro>();
        m_biomeNameSmall.rectTransform.sizeDelta = new Vector2(200f, 30f);
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }
    public List<PinData> GetPins() { return m_pins; }
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public Color m_ambColorDay = new Color(0.5f, 0.5f, 0.5f, 1f);
    public float m_windMin = 0.1f, m_windMax = 0.5f;
}

public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
    public EnvSetup m_env;
}

// The weather: each spell of m_environmentDuration seconds draws a sky for the biome where the
// reference position is, from the biome's weighted list, seeded by the spell; the wind follows the sky.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    public long m_environmentDuration = 666L;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    private readonly Dictionary<Heightmap.Biome, List<EnvEntry>> m_biomes = new Dictionary<Heightmap.Biome, List<EnvEntry>>();
    private EnvSetup m_currentEnv;
    private long m_environmentPeriod = -1L;
    private Vector3 m_windDir = Vector3.forward;
    private float m_windIntensity = 0.3f;

    private void Awake()
    {
        instance = this;
        // The skies and each biome's weighted list are written here in code, where the game's
        // EnvMan takes them from its scene data instead.
        EnvSetup clear = Env("Clear", false, 0.1f, 0.4f), misty = Env("Misty", false, 0.1f, 0.3f), rain = Env("Rain", true, 0.4f, 0.8f),
            light = Env("LightRain", true, 0.2f, 0.5f), storm = Env("ThunderStorm", true, 0.7f, 1f), snow = Env("Snow", false, 0.3f, 0.7f),
            ashrain = Env("Ashrain", false, 0.3f, 0.6f), mist = Env("Mistlands_clear", false, 0.1f, 0.3f), swamp = Env("SwampRain", true, 0.2f, 0.5f);
        clear.m_default = true;
        Biome(Heightmap.Biome.Meadows, (clear, 5f), (light, 1f), (rain, 1f), (misty, 1f));
        Biome(Heightmap.Biome.BlackForest, (clear, 3f), (rain, 2f), (misty, 1f), (storm, 1f));
        Biome(Heightmap.Biome.Swamp, (swamp, 3f), (misty, 1f), (storm, 1f));
        Biome(Heightmap.Biome.Plains, (clear, 5f), (light, 1f), (misty, 1f));
        Biome(Heightmap.Biome.Ocean, (clear, 3f), (rain, 1f), (storm, 1f));
        Biome(Heightmap.Biome.Mountain, (snow, 3f), (clear, 1f));
        Biome(Heightmap.Biome.Mistlands, (mist, 3f), (rain, 1f));
        Biome(Heightmap.Biome.AshLands, (ashrain, 1f));
        Biome(Heightmap.Biome.DeepNorth, (snow, 1f));
        m_currentEnv = clear;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private EnvSetup Env(string name, bool wet, float windMin, float windMax)
    {
        var env = new EnvSetup { m_name = name, m_isWet = wet, m_windMin = windMin, m_windMax = windMax };
        m_environments.Add(env);
        return env;
    }

    private void Biome(Heightmap.Biome biome, params (EnvSetup Env, float Weight)[] entries)
    {
        var list = new List<EnvEntry>();
        foreach (var (env, weight) in entries) list.Add(new EnvEntry { m_environment = env.m_name, m_weight = weight, m_env = env });
        m_biomes[biome] = list;
    }

    private void Update()
    {
        if (ZNet.instance == null) return;
        double time = ZNet.instance.GetTimeSeconds();
        long period = (long)(time / m_environmentDuration);
        if (period != m_environmentPeriod && WorldGenerator.instance != null)
        {
            m_environmentPeriod = period;
            Vector3 at = ZNet.instance.GetReferencePosition();
            List<EnvEntry> list = GetAvailableEnvironments(WorldGenerator.instance.GetBiomeSector(at, false));
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            UnityEngine.Random.InitState((int)period);
            m_currentEnv = list != null && list.Count > 0 ? SelectWeightedEnvironment(list) : m_currentEnv;
            UnityEngine.Random.state = saved;
        }
        float gust = 0.5f + 0.5f * Mathf.Sin((float)(time / 97.0)) * Mathf.Sin((float)(time / 31.0));
        m_windIntensity = Mathf.Lerp(m_currentEnv.m_windMin, m_currentEnv.m_windMax, gust);
        float angle = (float)(time / 600.0) + 0.7f * Mathf.Sin((float)(time / 211.0));
        m_windDir = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
    }

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
    {
        Heightmap.Biome biome = sector != null ? sector.Biome : Heightmap.Biome.Meadows;
        return m_biomes.TryGetValue(biome, out List<EnvEntry> list) ? list : null;
    }

    // A draw by weight with Unity's Random, so a seeded state always picks the same sky.
    private EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry e in environments) if (!e.m_ashlandsOverride && !e.m_deepnorthOverride) total += e.m_weight;
        float pick = UnityEngine.Random.Range(0f, total);
        float sum = 0f;
        foreach (EnvEntry e in environments)
        {
            if (e.m_ashlandsOverride || e.m_deepnorthOverride) continue;
            sum += e.m_weight;
            if (sum >= pick) return e.m_env;
        }
        return environments[environments.Count - 1].m_env;
    }

    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }
    public Vector3 GetWindDir() { return m_windDir; }
    public float GetWindIntensity() { return m_windIntensity; }

    public void GetWindData(out Vector4 wind1, out Vector4 wind2, out float alpha)
    {
        wind1 = new Vector4(m_windDir.x, m_windDir.y, m_windDir.z, m_windIntensity);
        wind2 = wind1;
        alpha = 0f;
    }

    public float GetDayFraction()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(time % m_dayLengthSec / m_dayLengthSec);
    }

    public int GetDay()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (int)(time / m_dayLengthSec);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    // The fixed step: the net's reference position follows the local player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (ZNet.instance != null && Player.m_localPlayer != null) ZNet.instance.SetReferencePosition(Player.m_localPlayer.transform.position);
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_playerPrefab;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    // The camera stands behind and above the local player, the way it looks.
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector3 look = p.GetLookDir();
        Vector3 back = new Vector3(look.x, 0f, look.z).sqrMagnitude > 1e-6f ? new Vector3(look.x, 0f, look.z).normalized : Vector3.forward;
        transform.position = p.transform.position + Vector3.up * 3f - back * 5f;
        transform.rotation = Quaternion.LookRotation(p.transform.position + Vector3.up - transform.position);
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_ambientMixer;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

// Keeps its object over the player (the game's far water plane rides on one).
public class FollowPlayer : MonoBehaviour
{
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector3 at = p.transform.position;
        transform.position = new Vector3(at.x, transform.position.y, at.z);
    }
}
