// Stands in for the Seasonality mod's frozen zones: its winter freezes each zone's water, and thaws it again.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Seasonality
{
    public class FrozenZones : MonoBehaviour
    {
        public static List<FrozenZones> Instances = new List<FrozenZones>();
        public bool m_frozen;

        private void Awake() { Instances.Add(this); }
        private void OnDestroy() { Instances.Remove(this); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FreezeWater() { m_frozen = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ThawWater() { m_frozen = false; }
    }
}
