using System.Collections.Generic;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// A body of water the water net joins (dams' ponds, kept pools): whether it has any, whether
    /// any is moving, its per-tick step, what it raises the surface by, the zones it bends or is
    /// near, its snap of a surface's points, the flow changes it sends down the rivers, its jets,
    /// and its reset when the world goes.
    /// </summary>
    internal interface IWaterProvider
    {
        bool Any { get; }
        bool Moving { get; }
        void Tick(double now);
        float Up(float x, float z);
        bool NeedsBend(long zone);
        bool Near(long zone);
        void BentAll();
        bool Snap(Vector3[] points, Vector3[] plane, float[] wx, float[] wz, Matrix4x4 toLocal);
        void FlowChanges(List<FlowChange> into);
        Vector2 Jet(float x, float z);
        void Reset();
    }

    /// <summary>
    /// A body of water's records as the server shares them: each entry of its own Kind written into
    /// the water block, and the entries of that kind read back on a client.
    /// </summary>
    internal interface IWaterRecords
    {
        byte Kind { get; }
        void Write(List<WaterEntry> into);
        void Read(List<WaterEntry> entries);
    }

    /// <summary>One record in the water block: whose kind it is, its key and id, and its bytes.</summary>
    internal struct WaterEntry
    {
        public byte Kind;
        public WaterKey Key;
        public int Id;
        public byte[] Payload;
    }

    /// <summary>
    /// A change a body of water makes to a river's flow at one of the field's points: the flow
    /// added (negative: held back, m3/s), the stage against its usual flow, the history the change
    /// is told through, where it enters and which way, the key of what sends it (0: the point
    /// alone names it) and the ends of the reach it runs down.
    /// </summary>
    internal struct FlowChange
    {
        public int Point;
        public float DQ;
        public float Stage;
        public FlowHistory History;
        public float X, Z;
        public float DownX, DownZ;
        public long Key;
        public int Ends;
    }

    /// <summary>What an element between two waters is: a crest (a weir), a door (a gate with its
    /// opening) or a gap (a weir, or a gate where a soffit stands over its sill).</summary>
    internal enum ElementKind : byte
    {
        Crest,
        Door,
        Gap
    }

    /// <summary>What stores water: a dammed lake.</summary>
    internal enum StorageKind : byte
    {
        Reservoir
    }

    /// <summary>What a boundary of the water model is.</summary>
    internal enum BoundaryKind : byte
    {
        River,
        Sea,
        Lake,
        Reservoir,
        Pool
    }

    /// <summary>
    /// A fault the free-surface grids can be run with on purpose, so the lab can show that its
    /// checks catch it. None in play.
    /// </summary>
    internal enum FreeFault
    {
        None,
        NoWakeOnEdit,
        NoWetting,
        NoBedCorrection,
        PressureFull,
        FilmLost,
        PendingDropped,
        SourceNotShared,
        SleepBySpeed,
        SeamCoarseWidth,
        HoldBanks,
        HandBackByTable
    }
}
