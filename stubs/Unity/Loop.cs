// Stands in for the Unity engine: the player loop, Time, Application, Debug, and the scene namespace.
// UnityEngine.Loop is the player loop that the host steps: Loop.Frame(seconds) runs one frame
// (Time advances, by a third of a second at most; FixedUpdate runs for each fixed step due; Start once, then Update and LateUpdate
// on live, enabled behaviours of active objects). Loop.Quit() sends OnApplicationQuit;
// Loop.Reset() destroys every object and sets Time back to zero. The host sets what the engine would know
// of its start: Time's fields, Application.isBatchMode/platform; the game's start (GameStart.Setup) sets
// SystemInfo.graphicsDeviceType, the layer names (LayerMask.SetLayerName) and TMP_Settings.defaultFontAsset.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Loop
    {
        // As the engine's Time.maximumDeltaTime: a slow frame moves the game on by a third of a second at most, so
        // the fixed steps it left behind don't make the next frame slower still.
        const float MaximumDeltaTime = 1f / 3f;

        public static void Frame(float seconds)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.deltaTime = Math.Min(seconds, MaximumDeltaTime) * Time.timeScale;
            Time.timeAsDouble += Time.deltaTime;
            Time.inFixedTimeStep = true;
            while (Time.fixedDeltaTime > 0f && Time.fixedTimeAsDouble + Time.fixedDeltaTime <= Time.timeAsDouble)
            {
                Time.fixedTimeAsDouble += Time.fixedDeltaTime;
                Life.Each("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.inFixedTimeStep = false;
            Life.Each("Update");
            Life.Each("LateUpdate");
            ParticleSystem.StepAll(Time.deltaTime);
        }

        public static void Quit()
        {
            foreach (var b in Life.behaviours.ToArray()) if (b) Life.Send(b, "OnApplicationQuit");
        }

        public static void Reset()
        {
            foreach (var go in Object.live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.Destroy(go);
            Life.behaviours.RemoveAll(b => b.destroyed);
            Time.frameCount = 0;
            Time.timeAsDouble = Time.fixedTimeAsDouble = 0;
            Time.deltaTime = Time.unscaledDeltaTime = 0f;
        }
    }

    // Messages by name, found by reflection (private ones too, up the class chain) and cached.
    static class Life
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> found = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            if (found.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            found[(type, name)] = m;
            return m;
        }

        internal static void Send(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // Start runs once, before the behaviour's first FixedUpdate or Update.
        internal static void Each(string name)
        {
            behaviours.RemoveAll(b => b.destroyed);
            foreach (var b in behaviours.ToArray())
            {
                if (!b.isActiveAndEnabled || !b.awoken) continue;
                if (!b.started) { b.started = true; Send(b, "Start"); if (!b.isActiveAndEnabled) continue; }
                Send(b, name);
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double clockOffset;
        public static int frameCount { get; set; }
        public static float deltaTime
        {
            get => inFixedTimeStep ? fixedDeltaTime : m_DeltaTime;
            set => m_DeltaTime = value;
        }
        static float m_DeltaTime;
        public static float unscaledDeltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static bool inFixedTimeStep { get; internal set; }
        public static double timeAsDouble { get; set; }
        public static float time { get => (float)timeAsDouble; set => timeAsDouble = value; }
        public static double fixedTimeAsDouble { get; set; }
        public static float fixedTime { get => (float)fixedTimeAsDouble; set => fixedTimeAsDouble = value; }
        // Wall-clock seconds since start; a host may set it (it then runs on from the value set).
        public static double realtimeSinceStartupAsDouble
        {
            get => clock.Elapsed.TotalSeconds + clockOffset;
            set => clockOffset = value - clock.Elapsed.TotalSeconds;
        }
        public static float realtimeSinceStartup { get => (float)realtimeSinceStartupAsDouble; set => realtimeSinceStartupAsDouble = value; }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static RuntimePlatform platform { get; set; } = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? RuntimePlatform.LinuxPlayer : RuntimePlatform.WindowsPlayer;
        public static string unityVersion { get; set; } = "2022.3.17f1";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }
}

namespace UnityEngine.SceneManagement
{
    // The plugin names this namespace and nothing in it.
    public struct Scene { }
}
