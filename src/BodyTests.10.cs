using System.Collections.Generic;

namespace Dalvavo
{

internal static partial class BodyTests
{
    /// <summary>
    /// What DrapeReach and PastFace read of the dam under test: the dam, and the head over its
    /// shelf that the free-fall reach is measured for.
    /// </summary>
    private struct bm
    {
        public TestDam t;
        public float head;
    }

    /// <summary>
    /// The chunks whose fields InField looks through.
    /// </summary>
    private struct cd
    {
        public List<DamBody.Chunk> chunks;
    }
}

}
