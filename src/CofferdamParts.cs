using System.Collections.Generic;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// One solid box of a built piece as the server's look sees it: its centre, its three
    /// half-axes (each as long as the box's half-extent along it), its level bounds and lowest
    /// point, and whether it is a door (the door's number in the look's list, 0 for none) or a
    /// screen (with its mesh, the share of it open to the water).
    /// </summary>
    internal sealed class Box
    {
        public Vector3 C;
        public Vector3 A1;
        public Vector3 A2;
        public Vector3 A3;
        public float MinX;
        public float MaxX;
        public float MinY;
        public float MinZ;
        public float MaxZ;
        public int Door;
        public bool Screen;
        public float Mesh;
    }

    /// <summary>
    /// What one of the server's looks cost: the counts of what it read and laid, its time part by
    /// part (in Stopwatch ticks, one entry per Cofferdams.PartNames) and what it allocated.
    /// </summary>
    internal sealed class Cost
    {
        public int Players;
        public int Objects;
        public int Pieces;
        public int Read;
        public int InWater;
        public int Patches;
        public int Cells;
        public int Kept;
        public int Again;
        public int Enclosures;
        public int Decoded;
        public int Made;
        public int Ahead;
        public bool Looked;
        public long Bytes = -1L;
        public double Ms;
        public readonly long[] Ticks = new long[12];
    }

    /// <summary>
    /// The enclosures a raster gave, kept with the layers they were found from, so the next look
    /// of the same raster can copy them while none of those layers changed.
    /// </summary>
    internal sealed class Found
    {
        public bool[] Blocked;
        public bool[] Held;
        public bool[] Open;
        public float[] Ground;
        public float[] Need;
        public float[] Usual;
        public float[] Top;
        public int[] Over;
        public int Version;
        public bool Pools;
        public float Rate;
        public List<Cofferdams.Enclosure> Enclosures;
        public int Used;
    }

    /// <summary>
    /// What a raster's cells were read from (the rivers' surfaces, the datum, the tide's settings
    /// and the zones' ground) and what was read: kept so the same raster is copied, not read
    /// again, while all of it stands.
    /// </summary>
    internal sealed class Inputs
    {
        public Cofferdams.Surfaces Spell;
        public Cofferdams.Surfaces Datum;
        public OceanCurrents Sea;
        public bool Tides;
        public float Range;
        public float Spring;
        public float Surge;
        public float[][] Grounds;
        public float[] Rise;
        public float[] Level;
        public float[] Ground;
        public float[] Made;
        public float[] Allow;
        public int Used;
    }

    /// <summary>
    /// A ring's hold against changing by turns: the look it last changed at, how many looks
    /// running have found it otherwise, and whether that was said.
    /// </summary>
    internal sealed class Turn
    {
        public int Changed;
        public int Against;
        public bool Said;
    }

    /// <summary>
    /// A zone's ground as dug, read ahead of the look: heights 65 to a row at 1 m over the 64 m
    /// zone, and the terrain's edit count they were read at.
    /// </summary>
    internal sealed class Decoded
    {
        public float[] Now;
        public int Edits;
    }

    /// <summary>
    /// A piece the look has read: where its ZDO stood and how it was turned when read, and the
    /// boxes and door that gave. It is read again only when one of those changed.
    /// </summary>
    internal sealed class Placed
    {
        public int Prefab;
        public Vector3 At;
        public Quaternion Turned;
        public float Opening;
        public List<Box> Boxes;
        public Cofferdams.Doorway Door;
    }
}
