namespace Dalvavo
{
    /// <summary>
    /// One place for everything to ask the clock about a river: the level
    /// instant, the flow stage, and whether the water is frozen.
    /// </summary>
    internal static class RiverClock
    {
        internal static double Instant(double time)
            => HydrologyClock.LevelInstant(time);

        /// <summary>The flow under the clock's stage at that instant, and
        /// nothing at all over the ice.</summary>
        internal static float Stage(double time, float size, float melt)
        {
            // This is checked first, so no stage is asked for while the water is frozen, and every
            // inflow is then exactly 0.
            if (Frozen(time)) return 0f;
            return RiverLevels.StateAt(time).Flow(size, melt);
        }

        /// <summary>True only when seasons are on, the clock's season at that
        /// instant is winter, and the water freezes.</summary>
        internal static bool Frozen(double time)
            => Dalvavo.Stage.Seasons.Value
               && HydrologyClock.SeasonAt(time, out int season, out float day)
               && season == 3
               && Seasonality.WaterFreezes();
    }

    /// <summary>
    /// An inflow as stored and as seen through the clock: its flow, and the
    /// source's size and melt that shape its curve.
    /// </summary>
    internal struct Inflow
    {
        public float Q0;
        public float Size;
        public float Melt;
        /// <summary>
        /// Scales the stored flow by the stage, so a frozen river gives 0 whatever Q0 is.
        /// </summary>
        public float At(double time) => Q0 * RiverClock.Stage(time, Size, Melt);
    }
}
