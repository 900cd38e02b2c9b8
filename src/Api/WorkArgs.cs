using UnityEngine;

namespace Dalvavo.Api
{
    /// <summary>A piece of dam work that water passes: a gate, a spilling crest or a breach.</summary>
    public struct WorkArgs
    {
        public WorkKind Kind;
        public int Number;      // which of the dam's works of that kind, 0 when it has one
        public int DamId;
        public long Key;
        public Vector3 Middle;
        public float Flow;      // m³/s
        public float Head;      // metres
        public float Upper;     // the level above it
        public float Lower;     // the level below it
        public float Power;     // W
        public float Width;     // metres
        public float Sill;      // height of its floor
        public float Soffit;    // height of its lintel, infinite when open above
        public float Open;      // a gate's opening, 0..1
        public float Target;    // the opening it is going to
    }
}
