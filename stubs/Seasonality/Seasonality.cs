// Stand-in of the Seasonality mod: its plugin and config file, its season clock (SeasonTime) on the game's own days,
// its water-freeze switch (Configs.m_waterFreezes) and its frozen zones (a FrozenZones on each zone's water volume,
// frozen by FreezeWater as its winter comes and thawed as it goes).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Seasonality
{
    [BepInPlugin(Guid, "Seasonality", "3.0.0")]
    public sealed class SeasonalityPlugin : BaseUnityPlugin
    {
        public const string Guid = "Seasonality";

        private void Awake()
        {
            Configs.m_seasonLength = Config.Bind("Seasons", "Length", 5f, "In-game days each season lasts (a fraction of a day too).");
            Configs.m_waterFreezes = Config.Bind("Winter", "Water Freezes", Toggle.On, "In winter each zone's water freezes over.");
        }

        // Each zone's water volume gets its frozen zone once the zone has loaded.
        private void Update()
        {
            foreach (WaterVolume volume in WaterVolume.Instances)
                if (volume != null && volume.m_heightmap != null && volume.GetComponent<FrozenZones>() == null)
                    volume.gameObject.AddComponent<FrozenZones>();
        }
    }

    public enum Toggle { Off = 0, On = 1 }

    public static class Configs
    {
        public static ConfigEntry<Toggle> m_waterFreezes;
        // days
        internal static ConfigEntry<float> m_seasonLength;
    }

    // The seasons, from spring; numbered as src/ reads them (its count from spring is the number plus one).
    public enum Season { Spring = 3, Summer = 0, Fall = 1, Winter = 2 }

    // The season clock: the game's days (its day count and time of day) cut into seasons of the configured length,
    // spring first from the world's day 0; times in seconds.
    public static class SeasonTime
    {
        private static readonly Season[] order = { Season.Spring, Season.Summer, Season.Fall, Season.Winter };

        private static double DayLength => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800.0;
        private static double Days => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() / DayLength : 0.0;

        public static Season GetCurrentSeason() => order[(int)(Math.Floor(Days / Configs.m_seasonLength.Value) % 4)];
        public static double GetTimeElapsed() => Days % Configs.m_seasonLength.Value * DayLength;
        public static double GetSeasonLength() => Configs.m_seasonLength.Value * DayLength;
    }

    // A zone's ice, on the zone's water volume: frozen as winter comes (while water freezes), thawed as it ends.
    public class FrozenZones : MonoBehaviour
    {
        public static List<FrozenZones> Instances = new List<FrozenZones>();
        public WaterVolume m_waterVolume;
        public bool m_frozen;
        private bool m_winter;

        private void Awake() { m_waterVolume = GetComponent<WaterVolume>(); Instances.Add(this); }
        private void OnDestroy() { Instances.Remove(this); }

        private void Update()
        {
            bool winter = SeasonTime.GetCurrentSeason() == Season.Winter && Configs.m_waterFreezes.Value == Toggle.On;
            if (winter == m_winter) return;
            m_winter = winter;
            if (winter) FreezeWater();
            else ThawWater();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FreezeWater() { m_frozen = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ThawWater() { m_frozen = false; }
    }
}
