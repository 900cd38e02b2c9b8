using System;
using BepInEx.Configuration;

namespace Dalvavo
{
    /// <summary>
    /// How high built water may stand: the cap on a dam's pool over the river's own level, and
    /// the step of the storage tables worked out up to it.
    /// </summary>
    internal static class WaterCeiling
    {
        internal static ConfigEntry<float> Ceiling;

        // The finest step a storage table takes, and the most rows it may have.
        private const float FinestStep = 0.05f;

        internal static void Bind(ConfigFile config)
        {
            Ceiling = config.Bind("Dams", "Ceiling", 16f,
                "The highest a dam's pool may stand over the river's own level (or the sea's), in metres; water above it spills away.");
        }

        /// <summary>Metres a dam's pool may rise over the water's own level.</summary>
        internal static float Over
        {
            get { return Ceiling != null ? Math.Max(0f, Ceiling.Value) : 16f; }
        }

        /// <summary>
        /// The step of a storage table over this range of heights: 5 cm, or coarser where the
        /// range would take more than Storage.MaxSteps rows.
        /// </summary>
        internal static float TableStep(float range)
        {
            if (!(range > 0f)) return FinestStep;
            return Math.Max(FinestStep, range / (Storage.MaxSteps - 1));
        }
    }
}
