// Stands in for the game's things in the world: Character, Humanoid, Player, SEMan, BaseAI, Fish, RandomFlyingBird, Raven, SpawnSystem, Pathfinding, Ship, Floating, ItemDrop, WaterVolume, Water, LiquidType, Vagon, TreeLog, TreeBase, Piece, WearNTear, Door, PrivateArea, Container, Destructible, MineRock, MineRock5, HitData, ImpactEffect, Pickable.
// Characters, ships and floating things are moved in FixedUpdate by their per-frame methods, as the game
// calls them, over the stand-in's ground and the zones' water.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Nothing sinks into the ground: a body below it is put back on it.
internal static class Ground
{
    internal static void Keep(Rigidbody body)
    {
        if (body == null || ZoneSystem.instance == null) return;
        Vector3 p = body.position;
        if (!ZoneSystem.instance.GetGroundHeight(p, out float ground) || p.y >= ground) return;
        body.position = new Vector3(p.x, ground, p.z);
        Vector3 v = body.linearVelocity;
        if (v.y < 0f) body.linearVelocity = new Vector3(v.x, 0f, v.z);
    }
}

public enum LiquidType { Water, Tar, All = 10 }

public class HitData
{
    public float m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
}

// A zone's sea sheet at the water level, with waves from the wind over deep enough water.
public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();
    private static float s_waterTime;
    private static float s_wrappedDayTimeSeconds;
    private static int s_lastFrame = -1;

    public MeshRenderer m_waterSurface;
    public Heightmap m_heightmap;
    public float m_forceDepth = -1f;
    public float m_surfaceOffset;
    public bool m_useGlobalWind = true;
    private float[] m_normalizedDepth = new float[4];
    // The one depth of all four corners when they agree, else -1.
    private float m_oneDepth = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_normalizedDepth = new float[4];
        if (!Instances.Contains(this)) Instances.Add(this);
    }

    // The depth under each corner of the sheet, 0 on dry ground to 1 at 10 m and deeper, in the
    // order north-west, north-east, south-east, south-west.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_heightmap == null) return;
        int w = m_heightmap.m_width, i = 0;
        Vector3 c = transform.position;
        foreach (var (x, y) in new[] { (0, w), (w, w), (w, 0), (0, 0) })
            m_normalizedDepth[i++] = m_forceDepth >= 0f ? m_forceDepth : Mathf.Clamp01((c.y - m_heightmap.GetHeight(x, y)) / 10f);
        float[] d = m_normalizedDepth;
        m_oneDepth = d[0] == d[1] && d[1] == d[2] && d[2] == d[3] ? d[0] : -1f;
        SetupMaterial();
    }

    private void SetupMaterial()
    {
        if (m_waterSurface == null) return;
        Material m = m_waterSurface.sharedMaterial;
        if (m != null) m.SetFloatArray("_depth", m_normalizedDepth);
    }

    private void OnDestroy() { Instances.Remove(this); }

    private void Update()
    {
        if (s_lastFrame == Time.frameCount) return;
        s_lastFrame = Time.frameCount;
        s_waterTime += Time.deltaTime;
        s_wrappedDayTimeSeconds = ZNet.instance != null ? ZNet.instance.GetWrappedDayTimeSeconds() : 0f;
    }

    internal bool Covers(Vector3 point)
    {
        float half = m_heightmap != null ? m_heightmap.m_width * m_heightmap.m_scale * 0.5f : 32f;
        Vector3 c = transform.position;
        return point.x >= c.x - half && point.x <= c.x + half && point.z >= c.z - half && point.z <= c.z + half;
    }

    // The depth at a point as the waves feel it: the corners' depths blended across the sheet.
    public float Depth(Vector3 point)
    {
        if (m_forceDepth >= 0f) return m_forceDepth;
        float half = m_heightmap != null ? m_heightmap.m_width * m_heightmap.m_scale * 0.5f : 32f;
        Vector3 c = transform.position;
        float tx = Mathf.Clamp01((point.x - c.x + half) / (2f * half)), tz = Mathf.Clamp01((point.z - c.z + half) / (2f * half));
        float[] d = m_normalizedDepth;
        return Mathf.Lerp(Mathf.Lerp(d[3], d[2], tx), Mathf.Lerp(d[0], d[1], tx), tz);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float wave = CalcWave(point, Depth(point), s_waterTime, waveFactor, 1f - WorldGenerator.DeepNorthWaveFade(point.x, point.z));
        return transform.position.y + m_surfaceOffset + wave;
    }

    // A wave at a point: up to a metre and a half in a full wind over deep water, none in the
    // shallows, fading out where the far north's ice lies (northFade 0).
    public float CalcWave(Vector3 worldPos, float depth, float waterTime, float waveFactor, float northFade)
    {
        float wind = m_useGlobalWind && EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0.3f;
        float height = 0.2f + 1.3f * wind;
        float a = Mathf.Sin(worldPos.x * 0.11f + waterTime * 1.3f) * Mathf.Sin(worldPos.z * 0.09f + waterTime * 0.9f);
        float b = 0.4f * Mathf.Sin((worldPos.x + worldPos.z) * 0.23f + waterTime * 2.1f);
        return (a + b) * 0.5f * height * depth * waveFactor * northFade;
    }
}

// A water surface's renderer (a zone's sea sheet, the far plane): every enabled one is listed.
public class Water : MonoBehaviour
{
    public static List<Water> Instances = new List<Water>();

    private void OnEnable() { if (!Instances.Contains(this)) Instances.Add(this); }
    private void OnDisable() { Instances.Remove(this); }
    private void OnDestroy() { Instances.Remove(this); }
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_balanceForceFraction = 0.02f;
    public float m_damping = 0.05f;
    public Collider m_collider;
    private Rigidbody m_body;
    private ZNetView m_nview;
    private float m_waterLevel = -10000f;
    private bool m_beenFloating;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponentInChildren<Collider>();
    }

    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    // The highest surface of the water volumes at the point, as the game reads every one there.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        float level = -10000f;
        if (type == LiquidType.Tar) return level;
        foreach (WaterVolume v in WaterVolume.Instances)
            if (v != null && v.Covers(p)) level = Mathf.Max(level, v.GetWaterSurface(p, waveFactor));
        return level;
    }

    public bool HaveLiquidLevel() { return m_waterLevel > -10000f; }

    // How far the body floats above its level in the water: below it, negative.
    private float GetFloatDepth()
    {
        return (m_body != null ? m_body.worldCenterOfMass.y : transform.position.y) + m_waterLevelOffset - m_waterLevel;
    }

    public bool IsInWater() { return HaveLiquidLevel() && GetFloatDepth() < 0f; }

    // Buoyancy: a body under the surface is pushed up in proportion to its depth, and damped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        Vector3 at = m_body != null ? m_body.worldCenterOfMass : transform.position;
        m_waterLevel = GetLiquidLevel(at, 1f, LiquidType.All);
        Ground.Keep(m_body);
        if (m_body == null || !HaveLiquidLevel()) return;
        float depth = -GetFloatDepth();
        if (depth <= 0f) return;
        m_beenFloating = true;
        float lift = Mathf.Clamp01(depth / m_forceDistance);
        m_body.AddForce(Vector3.up * (m_force * lift), ForceMode.VelocityChange);
        m_body.linearVelocity -= m_body.linearVelocity * (m_damping * lift);
    }
}

public class SEMan
{
    private readonly Character m_character;
    public SEMan(Character character) { m_character = character; }

    // Status effects change what swimming costs; the stand-in has none, so the cost stays as given.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }
}

public class Character : MonoBehaviour
{
    public static List<Character> s_characters = new List<Character>();
    public float m_walkSpeed = 1.6f;
    public float m_crouchSpeed = 2f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public float m_swimDepth = 1.5f;
    public bool m_canSwim = true;
    protected Rigidbody m_body;
    protected ZNetView m_nview;
    protected Rigidbody m_lastGroundBody;
    protected CapsuleCollider m_collider;
    protected SEMan m_seman;
    protected float m_maxAirAltitude = -10000f;
    protected float m_waterLevel = -10000f;
    protected float m_liquidLevel = -10000f;
    protected bool m_groundContact;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_currentVel = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_attached;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        m_seman = new SEMan(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public virtual bool IsPlayer() { return false; }
    public bool IsOnGround() { return m_groundContact; }
    public bool IsAttached() { return m_attached; }
    public bool InWater() { return m_waterLevel > transform.position.y; }
    public bool IsSwimming() { return m_waterLevel - transform.position.y > m_swimDepth; }
    public float GetLiquidLevel() { return m_liquidLevel; }
    public float GetRadius() { return m_collider != null ? m_collider.radius : 0.5f; }
    public float GetHeight() { return m_collider != null ? m_collider.height : 1.8f; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up * (GetHeight() * 0.5f); }
    public SEMan GetSEMan() { return m_seman; }
    public Vector3 GetLookDir() { return m_lookDir; }
    public void SetLookDir(Vector3 dir) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }

    private void FixedUpdate()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    protected virtual void CustomFixedUpdate(float dt)
    {
        UpdateWater();
        UpdateGroundContact();
        if (IsSwimming()) UpdateSwimming(dt);
        else UpdateWalking(dt);
        m_maxAirAltitude = m_groundContact ? transform.position.y : Mathf.Max(m_maxAirAltitude, transform.position.y);
    }

    private void UpdateWater()
    {
        m_liquidLevel = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.All);
        m_waterLevel = m_liquidLevel;
    }

    private void UpdateGroundContact()
    {
        Vector3 p = transform.position;
        m_groundContact = false;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground) && p.y <= ground + 0.05f)
        {
            transform.position = new Vector3(p.x, ground, p.z);
            m_groundContact = true;
            if (m_body != null && m_body.linearVelocity.y < 0f) m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, 0f, m_body.linearVelocity.z);
        }
    }

    // Swimming: held at the swim depth under the surface, moving at the swim speed. The stroke's own
    // speed is kept apart and eased to the target; the body's is set to it each step.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSwimming(float dt)
    {
        if (m_body == null) return;
        Vector3 target = m_moveDir * m_swimSpeed;
        m_currentVel = Vector3.Lerp(m_currentVel, target, 0.5f);
        Vector3 v = new Vector3(m_currentVel.x, m_body.linearVelocity.y, m_currentVel.z);
        v.y = (m_waterLevel - m_swimDepth - transform.position.y) * 5f - Physics.gravity.y * dt;
        m_body.linearVelocity = v;
        OnSwimming(target, dt);
    }

    // Walking: the move direction at the walk speed, falling when off the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        if (m_body == null) return;
        Vector3 target = m_moveDir * m_walkSpeed;
        Vector3 v = m_body.linearVelocity;
        v = new Vector3(target.x, m_groundContact ? -Physics.gravity.y * dt : v.y, target.z);
        m_body.linearVelocity = v;
    }

    protected virtual void OnSwimming(Vector3 targetVel, float dt) { }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    private long m_playerID = 1L;
    private float m_placeRotationDegrees = 22.5f;
    private float m_stamina = 100f;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() { return true; }
    public long GetPlayerID() { return m_playerID; }
    public void SetPlayerID(long id) { m_playerID = id; }
    // What the player looks at: the nearest collider, not its own, that a ray from its eyes along its look
    // direction meets within the camera's reach (50 m).
    public GameObject GetHoverObject()
    {
        var hits = new RaycastHit[64];
        int n = Physics.RaycastNonAlloc(transform.position + Vector3.up * (GetHeight() * 0.9f), m_lookDir, hits, 50f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
            if (hits[i].collider.GetComponentInParent<Player>() != this) return hits[i].collider.gameObject;
        return null;
    }
    public float GetStamina() { return m_stamina; }

    // A swim stroke costs stamina by its speed; status effects may change the cost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnSwimming(Vector3 targetVel, float dt)
    {
        if (targetVel.magnitude < 0.1f) return;
        float use = 5f * dt;
        float cost = use;
        m_seman.ModifySwimStaminaUsage(use, ref cost);
        m_stamina = Mathf.Max(0f, m_stamina - cost);
    }
}

public class BaseAI : MonoBehaviour
{
    protected Vector3 m_fleeTarget;
    protected Character m_character;
    protected Vector3 m_moveTarget;

    protected virtual void Awake() { m_character = GetComponent<Character>(); }

    // Heads for water within maxRange: the first of eight points round about that lies below the level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveToWater(float dt, float maxRange)
    {
        Vector3 zoneCenter = transform.position;
        for (int i = 0; i < 8; i++)
        {
            Vector3 p = transform.position + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * maxRange;
            p.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(p) : p.y;
            zoneCenter = p;
            if (zoneCenter.y < 30f) { m_moveTarget = p; return true; }
        }
        return false;
    }

    // Runs from a point; a flee target under water is not taken.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        m_fleeTarget = transform.position + away.normalized * 20f;
        if (ZoneSystem.instance == null || ZoneSystem.instance.GetSolidHeight(m_fleeTarget) < 30f) return false;
        m_moveTarget = m_fleeTarget;
        return true;
    }

    // A wander target is good on land (or in water for a swimmer).
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool IsValidRandomMovePoint(Vector3 point)
    {
        float solid = ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(point) : point.y;
        bool canSwim = m_character != null && m_character.m_canSwim;
        if (solid < 30f) return canSwim && solid > -1000f;
        return true;
    }
}

public class Pathfinding : MonoBehaviour
{
    public class AgentSettings
    {
        public bool m_canSwim = true;
        public float m_swimDepth = 1.5f;
    }

    public static Pathfinding instance;

    // A point is moved onto walkable ground, or to the swim depth where the ground is under the water.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SnapToNavMesh(ref Vector3 point, bool extendedSearchArea, AgentSettings settings)
    {
        if (ZoneSystem.instance == null) return false;
        float ground = ZoneSystem.instance.GetSolidHeight(point);
        if (settings.m_canSwim && ground < point.y)
        {
            point.y = 30f - settings.m_swimDepth;
            if (point.y < ground) point.y = ground;
            return true;
        }
        point.y = ground;
        return true;
    }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public Heightmap.Biome m_biome = Heightmap.Biome.All;
    }

    // A spawn point is good when its height above the water level is inside the spawn's window.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        float altitude = spawnPoint.y - 30f;
        return altitude >= spawn.m_minAltitude && altitude <= spawn.m_maxAltitude;
    }
}

public class Fish : MonoBehaviour
{
    // The fish's water: the sea's level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetWaterLevel(Vector3 point)
    {
        return 30f;
    }
}

public class RandomFlyingBird : MonoBehaviour
{
    public float m_landingRange = 20f;

    // A landing point on dry ground near the bird.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindLandingPoint(out Vector3 point)
    {
        Vector3 probe = transform.position + new Vector3(m_landingRange * 0.5f, 0f, m_landingRange * 0.5f);
        point = probe;
        if (ZoneSystem.instance == null) return false;
        float solid = ZoneSystem.instance.GetSolidHeight(probe);
        if (solid < 30f || solid > 1000f) return false;
        point = new Vector3(probe.x, solid, probe.z);
        return true;
    }
}

public class Raven : MonoBehaviour
{
    public float m_spawnDistance = 15f;

    // A spawn point beside the player, out of the water.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out GameObject landOn)
    {
        landOn = null;
        Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : transform.position;
        Vector3 probe = from + Vector3.forward * m_spawnDistance;
        point = probe;
        if (ZoneSystem.instance == null) return false;
        float solid = ZoneSystem.instance.GetSolidHeight(probe);
        if (solid < 30f || solid > 1000f) return false;
        point = new Vector3(probe.x, solid, probe.z);
        return true;
    }
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public float m_waterLevelOffset;
    public float m_disableLevel = 2f;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;
    public BoxCollider m_floatCollider;
    private Rigidbody m_body;
    private ZNetView m_nview;
    private List<Player> m_players = new List<Player>();
    private Speed m_speed = Speed.Stop;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_floatCollider = GetComponentInChildren<BoxCollider>();
        m_players = new List<Player>();
    }

    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    public bool IsOwner() { return m_nview == null || (m_nview.IsValid() && m_nview.IsOwner()); }
    public Speed GetSpeedSetting() { return m_speed; }
    public void SetSpeedSetting(Speed speed) { m_speed = speed; }
    public List<Player> GetPlayers() { return m_players; }

    // The hull floats at the water level, the sail pushes it forward by the speed setting, and the water damps it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_body == null || !IsOwner()) return;
        Ground.Keep(m_body);
        Vector3 at = m_body.worldCenterOfMass;
        float level = Floating.GetLiquidLevel(at, 1f, LiquidType.All);
        if (at.y - level - m_waterLevelOffset > m_disableLevel) return;
        float depth = level - at.y;
        m_body.AddForce(Vector3.up * (m_force * Mathf.Clamp01(depth)), ForceMode.VelocityChange);
        float push = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.6f : m_speed == Speed.Slow ? 0.3f : m_speed == Speed.Back ? -0.2f : 0f;
        m_body.AddForce(transform.forward * (push * fixedDeltaTime * 4f), ForceMode.VelocityChange);
        m_body.linearVelocity -= m_body.linearVelocity * m_damping;
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public string m_name = "";
        public int m_stack = 1;
    }

    public ItemData m_itemData = new ItemData();

    private float m_spawnTime = -1f;
    private float m_nextCheck;

    private void Update()
    {
        if (m_spawnTime < 0f) m_spawnTime = Time.time;
        if (Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 10f;
        TimedDestruction();
    }

    // An item left lying an hour, with no player within 25 m, is taken away by its owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TimedDestruction()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || Time.time - m_spawnTime < 3600f) return;
        foreach (Player p in Player.s_players)
            if (p != null && Vector3.Distance(p.transform.position, transform.position) < 25f) return;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Pickable : MonoBehaviour
{
    public string m_itemPrefabName = "";
    public int m_amount = 1;
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_logPrefab;
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.mass = 40f;
    }
}

public class Vagon : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
}

public class ImpactEffect : MonoBehaviour
{
    public float m_minVelocity = 1f;
    public float m_maxVelocity = 10f;
}

public class Piece : MonoBehaviour
{
    public static List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    private ZNetView m_nview;
    private long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { s_allPieces.Remove(this); }

    public long GetCreator() { return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator; }
    public void SetCreator(long uid) { m_creator = uid; if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

public class WearNTear : MonoBehaviour
{
    public static List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    private ZNetView m_nview;
    private float m_support = 100f;
    private float m_unsupported;
    private int m_since;

    // When a piece was last placed or taken away: support is looked at in every step for a second after that,
    // and otherwise each piece once a second, in its own step of the second (pieces take turns).
    private static double s_changed = double.NegativeInfinity;
    private int m_turn;

    private Collider m_collider;

    private void Awake()
    {
        s_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponentInChildren<Collider>();
        s_changed = Time.fixedTimeAsDouble;
        m_turn = s_allInstances.Count;
    }

    private void OnDestroy() { s_allInstances.Remove(this); s_changed = Time.fixedTimeAsDouble; }

    // How far from the piece's place its collider reaches, at most.
    private float Reach => m_collider is BoxCollider b ? b.center.magnitude + (b.size * 0.5f).magnitude
        : (m_collider.bounds.center - transform.position).magnitude + m_collider.bounds.extents.magnitude;

    private float Health() { return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("health", m_health) : m_health; }
    public float GetHealthPercentage() { return m_health > 0f ? Mathf.Clamp01(Health() / m_health) : 0f; }

    private void FixedUpdate()
    {
        double now = Time.fixedTimeAsDouble;
        bool quiet = now > s_changed + 1.0;
        int steps = Mathf.Max(1, Mathf.RoundToInt(1f / Time.fixedDeltaTime));
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()
            || quiet && (long)Math.Round(now / Time.fixedDeltaTime) % steps != m_turn % steps) return;
        // The game looks at support in batches: a piece falls once it has been without support for a tenth of
        // a second after a change, and since an earlier frame, so the scene has made the objects of the ZDOs written
        // meanwhile (a piece swapped for another under it doesn't bring it down, however long the frame); or at its turn.
        bool held = HaveSupport();
        if (!held && m_unsupported == 0f) m_since = Time.frameCount;
        m_unsupported = held ? 0f : m_unsupported + (quiet ? 1f : Time.fixedDeltaTime);
        if (m_unsupported > 0.1f && (quiet || m_since < Time.frameCount)) Remove();
    }

    // Supported on the ground, or resting on a piece under it: one whose collider holds a point just under this piece's
    // bottom, at its middle or a quarter of its length either way. A piece over a hole in courses stacked straight has
    // none and falls; one in a bonded course stands on the other half of the piece under it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveSupport()
    {
        Vector3 p = transform.position;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(p, out float ground) || p.y - ground < 1.5f) return true;
        Collider mine = m_collider;
        Vector3[] under = null;
        float spread = 0f;
        if (mine != null)
        {
            Bounds box = mine.bounds;
            Vector3 foot = new Vector3(box.center.x, box.min.y - 0.05f, box.center.z);
            Vector3 quarter = transform.right * ((mine is BoxCollider b ? b.size.x : box.size.x) * 0.25f);
            under = new[] { foot, foot - quarter, foot + quarter };
            spread = quarter.magnitude;
        }
        foreach (WearNTear other in s_allInstances)
        {
            if (other == this || other == null) continue;
            Vector3 q = other.transform.position;
            Collider theirs = other.m_collider;
            if (under != null && theirs != null)
            {
                // Only a piece whose collider reaches as far as these points can hold them.
                float reach = other.Reach + spread;
                if ((q - under[0]).sqrMagnitude > reach * reach) continue;
                foreach (Vector3 u in under)
                    if ((theirs.ClosestPoint(u) - u).sqrMagnitude < 1e-4f) return true;
            }
            else if (q.y < p.y && p.y - q.y < 2.5f && Mathf.Abs(q.x - p.x) < 2f && Mathf.Abs(q.z - p.z) < 2f) return true;
        }
        m_support = 0f;
        return false;
    }

    public void Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        ZNetScene.instance?.Destroy(gameObject);
    }
}

public class Door : MonoBehaviour
{
    public string m_name = "door";
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool IsOpen() { return m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0; }

    public void SetState(int state)
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_state, state);
    }
}

// A ward: inside its radius only its permitted players may build or open.
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    private void Awake() { m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.m_enabled) continue;
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (!area.m_permitted.Contains(me)) return false;
        }
        return true;
    }
}

// Destructible, MineRock and MineRock5 take a hit alike: its damage comes off their health, and at
// none they are gone. Each keeps its own Damage, as the game has.
public abstract class Breakable : MonoBehaviour
{
    public float m_health;

    protected Breakable(float health) { m_health = health; }

    protected void Take(HitData hit)
    {
        m_health -= hit.m_damage;
        if (m_health <= 0f) ZNetScene.instance?.Destroy(gameObject);
    }
}

public class Destructible : Breakable
{
    public Destructible() : base(10f) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => Take(hit);
}

public class MineRock : Breakable
{
    public MineRock() : base(50f) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => Take(hit);
}

public class MineRock5 : Breakable
{
    public MineRock5() : base(100f) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => Take(hit);
}
