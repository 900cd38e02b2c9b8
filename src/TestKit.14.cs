#nullable disable
namespace Dalvavo;

using System;
using UnityEngine;

internal static partial class TestKit
{
    /// <summary>
    /// What a scenario step did: whether it was done, the line it says, and for a done step
    /// what it adds to the dump's counts and the assertion it leaves to follow. A refused step
    /// that Stops ends the run.
    /// </summary>
    private sealed class Outcome
    {
        public bool Done;
        public string Said;
        public bool Stops;
        public Action<SceneDump.Json> Counts;
        public Assertion Then;
    }

    /// <summary>
    /// One piece's place in a dam plan: its course (row from the bottom), its index along the
    /// course, how far along the axis it sits, and the middle of the piece.
    /// </summary>
    private sealed class Slot
    {
        public int Course, Index;
        public float Along;
        public Vector3 Middle;
    }

    /// <summary>
    /// A piece a run took off a wall, with where it stood, so it can be put back as it was.
    /// </summary>
    private sealed class Gone
    {
        public int Id, Course, Index;
        public float Along;
        public Vector3 Position;
        public Quaternion Rotation;
    }
}
