using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// What a body's build is asked for, all of it copied off the main thread's state so the worker
    /// reads nothing else: the level it is built at, the ground and other mods' water round its
    /// zones, the wall's line and the walls over it, and a dam's pool and raster or a kept pool's
    /// cells and nodes.
    /// </summary>
    internal sealed class Ask
    {
        public float Built;
        public float Wet;
        public Dictionary<long, float[]> Ground;
        public Dictionary<long, bool[]> Foreign;
        public Dictionary<long, BodyMesh.Stone> Stone;
        public BodyMesh.WallLine Line;
        public BodyMesh.WallLine[] Uppers;
        public long[] Zones;
        public int World;
        public bool All;
        // A dam's
        public Storage Pool;
        public float BX0, BZ0;
        public int BW, BH;
        public bool[] Wall;
        public bool[] Below;
        public Dictionary<long, float[]> Natural;
        // A kept pool's
        public Cofferdams.Enclosure Cells;
        public bool[] Brim;
        public float[] PoolNodes;
        public float NX0, NZ0;
        public int NW, NH;
    }

    /// <summary>A finished build: its zones' chunks for the world it was asked in, the ground stamps and natural levels it was built from, and its cost.</summary>
    internal sealed class Built
    {
        public int World;
        /// <summary>The level, wall line and upper walls it was built for, and whether it was built whole.</summary>
        public float Level;
        public BodyMesh.WallLine Line;
        public BodyMesh.WallLine[] Uppers;
        public bool All;
        public readonly Dictionary<long, BuiltZone> Zones = new Dictionary<long, BuiltZone>();
        public Dictionary<long, int> Stamps;
        public Dictionary<long, float[]> Natural;
        public float[] PoolNodes;
        public double Ms;
    }

    /// <summary>One zone of a finished build: its field and piece, their hashes, and the mesh once put on the card.</summary>
    internal sealed class BuiltZone
    {
        public BodyMesh.Field Field;
        public BodyMesh.Piece Piece;
        public ulong Hash;
        public ulong CellsHash;
        public Mesh Mesh;
    }

    /// <summary>A body's cells in one zone as it answers for them: its field, and the tiles its water volume covers.</summary>
    internal sealed class BodyCells
    {
        public BodyMesh.Field Field;
        public ZoneTiles Tiles;
        public ulong Hash;
    }

    /// <summary>A body as it is shown: whose it is, the level it was built at, and its cells by zone.</summary>
    internal sealed class BodyOwned
    {
        public WaterKey Key;
        public bool Pool;
        public int Id;
        public float Level;
        public readonly Dictionary<long, BodyCells> Zones = new Dictionary<long, BodyCells>();

        /// <summary>The cells of the zone (x, z) lies in, null where the body has none there.</summary>
        public BodyCells Own(float x, float z)
        {
            long key = CurrentField.Key(DamBody.ZoneOf(x), DamBody.ZoneOf(z));
            return Zones.TryGetValue(key, out var cells) ? cells : null;
        }
    }

    /// <summary>One zone of a shown body: its piece, mesh and renderer, its cells, and what it was built from.</summary>
    internal sealed class PondZone
    {
        public BodyMesh.Piece Piece;
        public BodyCells Cells;
        public ulong Hash;
        public int Stamp;
        public Mesh Mesh;
        public GameObject Root;
        public MeshRenderer Renderer;
        /// <summary>The sea sheet's corners its wave uvs were last made for.</summary>
        public float[] Corners;
        public bool Waved;
    }

    /// <summary>
    /// A kept pool or a dam's pond held as a body of its own: whose it is, whether and why it is
    /// drawn, its build in flight and its zones as shown, and for a dam its face, wall and spill.
    /// </summary>
    internal sealed class Pond
    {
        public Dams.Dam D;
        public KeptPools.Pool P;
        public WaterKey Key => D != null ? D.Key : P.Key;
        public string Name => D != null ? "dam " + D.Id : "kept pool " + P.Id;
        public float Level => D != null ? D.Level : P != null ? P.Level : float.NaN;

        public bool On;
        public string Why;
        public string Waiting;
        public float Over = float.NaN;

        public BodyOwned Owned;
        public Task<Built> Job;
        public Built Ready;
        public float Built = float.NaN;
        public readonly Dictionary<long, PondZone> Zones = new Dictionary<long, PondZone>();

        public Dictionary<long, float[]> Natural;
        public float[] PoolNodes;
        public object NaturalSeen;
        public bool NaturalMoved;
        public HashSet<long> Region;
        public float RegionFor = float.NaN;
        public BodyMesh.WallLine WallUsed;
        public BodyMesh.WallLine[] UppersUsed;

        /// <summary>Other mods' water per zone, and when it was looked at.</summary>
        public readonly Dictionary<long, (bool[], float)> Foreign = new Dictionary<long, (bool[], float)>();
        public double ForeignMs;
        /// <summary>The pieces standing in each zone, their checksum, when and at what level they were read.</summary>
        public readonly Dictionary<long, (BodyMesh.Stone, ulong, float, float)> Stones = new Dictionary<long, (BodyMesh.Stone, ulong, float, float)>();

        public SheetMesh.Face Face;
        public Dams.Dam FaceFor;
        public float FaceAt;
        public float FaceLevel;
        public int FaceTries;
        public BodyMesh.WallLine Wall;
        public Spill Spill;
    }

    /// <summary>What a dam's pond pours over its wall, as laid and draped: the pours and inflows,
    /// the lips off the body's edge and the drape's mesh.</summary>
    internal sealed class Spill
    {
        public Dams.Dam D;
        public SheetMesh.Face Face;
        public float Laid = float.NaN;
        public float TailAt;
        public bool Pieces;
        public bool Above;
        public bool Stale;
        public List<SheetMesh.Pour> Pours = new List<SheetMesh.Pour>();
        public List<SheetMesh.Pour> Inflows = new List<SheetMesh.Pour>();
        public readonly List<float> Tops = new List<float>();
        public DamBody.Sums Sums;
        public long[] Unread;
        public int Lays;
        public double Ms;
        public List<BodyMesh.Lip> Lips = new List<BodyMesh.Lip>();
        public BodyMesh.Drawn Drawn;
        public BodyMesh.RoundDrawn Round;
        public float Made;
        public Vector3 Origin;
        public Mesh Mesh;
        public GameObject Root;
        public MeshRenderer Renderer;
        public int Drapes;
        public double DrapeMs;
    }

    /// <summary>The tiles of one 64 m zone a water volume is laid over: one bit per 8 m tile, each
    /// tile's bottom, and how far over the level its water stands.</summary>
    internal sealed class ZoneTiles
    {
        public long Zone;
        public ulong Mask;
        public readonly float[] Bottom = new float[64];
        public float Over;
    }

    /// <summary>A cached set of tiles, the band it was made for and the pass it was last used in.</summary>
    internal sealed class Tiled
    {
        public ZoneTiles[] Zones;
        public int Band;
        public int Seen;
    }

    /// <summary>What a zone's water volume is wanted as in this pass: its tiles and level.</summary>
    internal sealed class Want
    {
        public long Zone;
        public bool Used;
        public ulong Mask;
        public readonly float[] Bottom = new float[64];
        public float Level = float.NegativeInfinity;
    }

    /// <summary>A zone's laid water volume: the box and what it was laid for.</summary>
    internal sealed class ZoneBoxes
    {
        public long Zone;
        public GameObject Box;
        public ulong Mask;
        public float Level;
        public float Bottom;
    }
}
