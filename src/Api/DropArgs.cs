using UnityEngine;

namespace Dalvavo.Api
{
    /// <summary>A drop between an intake and an outlet, and the water power it offers.</summary>
    public struct DropArgs
    {
        public WorkKind Kind;   // the dam work it crosses; DropKind.Fall down the river itself
        public Vector3 Intake;
        public Vector3 Outlet;
        public float Head;      // metres
        public float Flow;      // m³/s
        public float Power;     // W
    }
}
