// Stand-in for the game's core classes (Assembly-CSharp): the behaviour base classes, actors,
// health, rigid bodies and physics, time, input, resources and small helpers. Plain state in
// fields; the simplest behaviour that lets the plug-in's jobs run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BraveBehaviour : MonoBehaviour
{
    public SpeculativeRigidbody specRigidbody => GetComponent<SpeculativeRigidbody>();
    public tk2dBaseSprite sprite => GetComponentInChildren<tk2dBaseSprite>(true);
    public tk2dSpriteAnimator spriteAnimator => GetComponentInChildren<tk2dSpriteAnimator>(true);
    public HealthHaver healthHaver => GetComponent<HealthHaver>();
    public AIActor aiActor => GetComponent<AIActor>();
    public AIAnimator aiAnimator => GetComponent<AIAnimator>();
    public BehaviorSpeculator behaviorSpeculator => GetComponent<BehaviorSpeculator>();
    public new Renderer renderer => GetComponent<Renderer>();
    public MajorBreakable majorBreakable => GetComponent<MajorBreakable>();
    public MinorBreakable minorBreakable => GetComponent<MinorBreakable>();
    public DebrisObject debris => GetComponent<DebrisObject>();
    public TalkDoerLite talkDoer => GetComponentInChildren<TalkDoerLite>(true);
}

public class DungeonPlaceableBehaviour : BraveBehaviour { }

public class GameActorEffect
{
    public string effectIdentifier = "";
    public float duration = 1f;
}
public class GameActorFireEffect : GameActorEffect
{
    public List<GameObject> FlameVfx = new List<GameObject>();
}

public class GameActor : DungeonPlaceableBehaviour
{
    public string ActorName = "";
    protected bool m_isFalling;
    public bool IsFalling => m_isFalling;
    protected int m_overrideColorID = Shader.PropertyToID("_OverrideColor");
    protected int m_overrideFlatColorID = Shader.PropertyToID("_FlatColor");
    protected int m_specialFlagsID = Shader.PropertyToID("_SpecialFlags");
    public readonly List<GameActorEffect> ActiveEffects = new List<GameActorEffect>();
    public virtual Vector2 CenterPosition => specRigidbody != null ? specRigidbody.UnitCenter : (Vector2)transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyEffect(GameActorEffect effect, float sourcePartialAmount = 1f, Projectile sourceProjectile = null)
    {
        if (effect != null) ActiveEffects.Add(effect);
    }
}

[Flags] public enum CoreDamageTypes { None = 0, Fire = 4, Poison = 8, Electric = 16 }
public enum DamageCategory { Normal, DamageOverTime, Environment, Collision, Unstoppable }

public class HealthHaver : BraveBehaviour
{
    private float currentHealth = 3f;
    private float maximumHealth = 3f;
    public float Armor;
    public bool IsBoss;
    public bool IsVulnerable = true;
    public bool IsDead => currentHealth <= 0f;
    public event Action<Vector2> OnPreDeath;
    public event Action OnDeath;
    public float GetCurrentHealth() => currentHealth;
    public float GetMaxHealth() => maximumHealth;
    public void SetHealthMaximum(float max, float? amountOfHealthToGain = null, bool keepHealthPercentage = false)
    {
        float pct = maximumHealth > 0f ? currentHealth / maximumHealth : 1f;
        maximumHealth = max;
        if (keepHealthPercentage) currentHealth = max * pct;
        if (amountOfHealthToGain.HasValue) currentHealth += amountOfHealthToGain.Value;
        currentHealth = Mathf.Min(currentHealth, maximumHealth);
    }
    public void ForceSetCurrentHealth(float h) { currentHealth = Mathf.Min(h, maximumHealth); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(float damage, Vector2 direction, string sourceName, CoreDamageTypes damageTypes = CoreDamageTypes.None,
        DamageCategory damageCategory = DamageCategory.Normal, bool ignoreInvulnerabilityFrames = false,
        PixelCollider hitPixelCollider = null, bool ignoreDamageCaps = false)
    {
        if (IsDead || (!IsVulnerable && damageCategory != DamageCategory.Unstoppable)) return;
        if (Armor > 0f && damageCategory != DamageCategory.Unstoppable) { Armor -= 1f; damage = 0f; }
        currentHealth = Mathf.Max(0f, currentHealth - damage);
        GetComponent<PlayerController>()?.OnDamaged(damage, damageTypes, damageCategory, direction);
        if (currentHealth <= 0f)
        {
            OnPreDeath?.Invoke(direction);
            OnDeath?.Invoke();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BossHealthSanityCheck() => true;
}

public enum CollisionLayer { PlayerCollider, EnemyCollider, PlayerHitBox, EnemyHitBox, Projectile, HighObstacle, LowObstacle, BulletBlocker, BulletBreakable, Trap, Pickup, EnemyBulletBlocker }

public class PixelCollider
{
    public enum PixelColliderGeneration { Manual, Tk2dPolygon, BagelCollider, Circle, Line }
    public PixelColliderGeneration ColliderGenerationMode;
    public CollisionLayer CollisionLayer;
    public int ManualOffsetX, ManualOffsetY, ManualWidth = 16, ManualHeight = 16;
    public bool Enabled = true;
    internal SpeculativeRigidbody body;
    public Vector2 UnitBottomLeft => (body != null ? (Vector2)body.transform.position : Vector2.zero) + new Vector2(ManualOffsetX, ManualOffsetY) / 16f;
    public Vector2 UnitDimensions => new Vector2(ManualWidth, ManualHeight) / 16f;
    public Vector2 UnitCenter => UnitBottomLeft + UnitDimensions / 2f;
    public bool Overlaps(PixelCollider o) => UnitBottomLeft.x < o.UnitBottomLeft.x + o.UnitDimensions.x && o.UnitBottomLeft.x < UnitBottomLeft.x + UnitDimensions.x
        && UnitBottomLeft.y < o.UnitBottomLeft.y + o.UnitDimensions.y && o.UnitBottomLeft.y < UnitBottomLeft.y + UnitDimensions.y;
}

public class CollisionData
{
    public enum CollisionType { Rigidbody, TileMap, PathEnd, MovementRestriction }
    public static class Pool
    {
        public static CollisionData Allocate() => new CollisionData();
        public static void Free(ref CollisionData data) { data = null; }
    }
    public CollisionType collisionType;
    public SpeculativeRigidbody MyRigidbody, OtherRigidbody;
    public PixelCollider MyPixelCollider, OtherPixelCollider;
    public Vector2 Normal;
}

public class SpeculativeRigidbody : BraveBehaviour
{
    public delegate void OnPreRigidbodyCollisionDelegate(SpeculativeRigidbody myRigidbody, PixelCollider myPixelCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherPixelCollider);
    public delegate void OnRigidbodyCollisionDelegate(CollisionData rigidbodyCollision);
    public bool CanBePushed, CanPush, CollideWithOthers = true, CollideWithTileMap = true;
    public Vector2 Velocity;
    private List<PixelCollider> colliders = new List<PixelCollider> { new PixelCollider() };
    public List<PixelCollider> PixelColliders { get => colliders; set => colliders = value ?? new List<PixelCollider>(); }
    public OnPreRigidbodyCollisionDelegate OnPreRigidbodyCollision;
    public OnRigidbodyCollisionDelegate OnRigidbodyCollision;
    public PixelCollider PrimaryPixelCollider { get { var c = colliders.FirstOrDefault(); if (c != null) c.body = this; return c; } }
    public PixelCollider HitboxPixelCollider => PrimaryPixelCollider;
    public Vector2 UnitCenter { get { var c = PrimaryPixelCollider; return c != null ? c.UnitCenter : (Vector2)transform.position; } }
    public Vector2 UnitBottomCenter { get { var c = PrimaryPixelCollider; return c != null ? c.UnitBottomLeft + new Vector2(c.UnitDimensions.x / 2f, 0f) : (Vector2)transform.position; } }
    public void Reinitialize() { foreach (PixelCollider c in colliders) c.body = this; }
}

public class PhysicsEngine : MonoBehaviour
{
    public static PhysicsEngine Instance { get; private set; }
    public static bool HasInstance => Instance != null;
    public static bool SkipCollision;
    private void Awake() { Instance = this; }
    private readonly Dictionary<SpeculativeRigidbody, Vector2> lastAt = new Dictionary<SpeculativeRigidbody, Vector2>();

    /// <summary>The physics step: a plain body (not an actor or a bullet, which move themselves) moves
    /// by its velocity; a body that moved into another tells both, unless a pre-collision handler
    /// sets SkipCollision, and shoves it along when it can push and the other can be pushed.</summary>
    private void Update()
    {
        SpeculativeRigidbody[] bodies = FindObjectsOfType<SpeculativeRigidbody>();
        foreach (SpeculativeRigidbody b in bodies)
            if (b.Velocity.sqrMagnitude > 0f && b.GetComponent<GameActor>() == null && b.GetComponent<Projectile>() == null)
                b.transform.position += (Vector3)(b.Velocity * Time.deltaTime);
        foreach (SpeculativeRigidbody b in bodies)
        {
            Vector2 now = b.transform.position;
            bool moved = lastAt.TryGetValue(b, out Vector2 was) && now != was && (now - was).sqrMagnitude < 4f;
            lastAt[b] = now;
            PixelCollider mine = b.PrimaryPixelCollider;
            if (!moved || !b.CollideWithOthers || mine == null) continue;
            foreach (SpeculativeRigidbody o in bodies)
            {
                PixelCollider theirs = o.PrimaryPixelCollider;
                if (o == b || !o.CollideWithOthers || theirs == null || !mine.Overlaps(theirs)) continue;
                SkipCollision = false;
                b.OnPreRigidbodyCollision?.Invoke(b, mine, o, theirs);
                if (!SkipCollision) o.OnPreRigidbodyCollision?.Invoke(o, theirs, b, mine);
                if (SkipCollision) { SkipCollision = false; continue; }
                b.OnRigidbodyCollision?.Invoke(new CollisionData { collisionType = CollisionData.CollisionType.Rigidbody, MyRigidbody = b, OtherRigidbody = o, MyPixelCollider = mine, OtherPixelCollider = theirs });
                if (b.CanPush && o.CanBePushed) o.transform.position += (Vector3)(now - was);
            }
        }
        if (lastAt.Count > bodies.Length * 2) foreach (SpeculativeRigidbody gone in lastAt.Keys.Where(k => k == null).ToList()) lastAt.Remove(gone);
    }

    public void RegisterOverlappingGhostCollisionExceptions(SpeculativeRigidbody body, int? overrideMask = null, bool includeTriggers = false) { }
    /// <summary>True when moving the body by the given pixels would hit a wall or another body.</summary>
    public bool RigidbodyCastWithIgnores(SpeculativeRigidbody rigidbody, IntVector2 pixelsToMove, ref CollisionData result,
        bool collideWithTiles, bool collideWithRigidbodies, int? overrideCollisionMask, bool ignoreTriggers, params SpeculativeRigidbody[] ignoreList)
    {
        Vector2 to = rigidbody.UnitCenter + new Vector2(pixelsToMove.x, pixelsToMove.y) / 16f;
        Dungeonator.Dungeon d = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
        if (collideWithTiles && d != null && d.data != null)
        {
            var cell = new IntVector2(Mathf.FloorToInt(to.x), Mathf.FloorToInt(to.y));
            if (!d.data.CheckInBoundsAndValid(cell) || d.data.isWall(cell.x, cell.y))
            {
                result = CollisionData.Pool.Allocate();
                result.collisionType = CollisionData.CollisionType.TileMap;
                result.MyRigidbody = rigidbody;
                return true;
            }
        }
        return false;
    }
}

public static class BraveTime
{
    private static readonly Dictionary<GameObject, float> multipliers = new Dictionary<GameObject, float>();
    public static float DeltaTime => Time.deltaTime;
    public static void RegisterTimeScaleMultiplier(float multiplier, GameObject source) { multipliers[source] = multiplier; Apply(); }
    public static void ClearMultiplier(GameObject source) { multipliers.Remove(source); Apply(); }
    private static void Apply() { float s = 1f; foreach (float m in multipliers.Values) s *= m; Time.timeScale = s; }
}

public static class BraveResources
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static UnityEngine.Object Load(string path, string extension = ".prefab") => Resources.Load(path);
}

public static class BraveMathCollege
{
    public static float Atan2Degrees(Vector2 v) => Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
    public static float Atan2Degrees(float y, float x) => Mathf.Atan2(y, x) * Mathf.Rad2Deg;
}

public static class BraveUtility
{
    public static Vector3 Quantize(this Vector3 v, float unit) => new Vector3(Mathf.Round(v.x / unit) * unit, Mathf.Round(v.y / unit) * unit, Mathf.Round(v.z / unit) * unit);
    public static Vector2 Quantize(this Vector2 v, float unit) => new Vector2(Mathf.Round(v.x / unit) * unit, Mathf.Round(v.y / unit) * unit);
}

public struct IntVector2 : IEquatable<IntVector2>
{
    public int x, y;
    public IntVector2(int x, int y) { this.x = x; this.y = y; }
    public static IntVector2 Zero => new IntVector2(0, 0);
    public static IntVector2 One => new IntVector2(1, 1);
    public Vector2 ToVector2() => new Vector2(x, y);
    public Vector2 ToCenterVector2() => new Vector2(x + 0.5f, y + 0.5f);
    public static IntVector2 operator +(IntVector2 a, IntVector2 b) => new IntVector2(a.x + b.x, a.y + b.y);
    public static IntVector2 operator -(IntVector2 a, IntVector2 b) => new IntVector2(a.x - b.x, a.y - b.y);
    public static bool operator ==(IntVector2 a, IntVector2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(IntVector2 a, IntVector2 b) => !(a == b);
    public bool Equals(IntVector2 o) => this == o;
    public override bool Equals(object o) => o is IntVector2 v && this == v;
    public override int GetHashCode() => x * 7919 + y;
    public override string ToString() => $"({x}, {y})";
}

public class StaticReferenceManager
{
    public static List<Projectile> AllProjectiles => UnityEngine.Object.FindObjectsOfType<Projectile>().ToList();
}

public class SpawnManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnProjectile(GameObject prefab, Vector3 position, Quaternion rotation, bool ignoresPools = true)
        => (GameObject)UnityEngine.Object.Instantiate(prefab, position, rotation);
    public static GameObject SpawnDebris(GameObject prefab, Vector3 position, Quaternion rotation)
        => (GameObject)UnityEngine.Object.Instantiate(prefab, position, rotation);
    public static GameObject SpawnVFX(GameObject prefab, Vector3 position, Quaternion rotation)
        => prefab != null ? (GameObject)UnityEngine.Object.Instantiate(prefab, position, rotation) : null;
}

public class VFXPool
{
    public List<GameObject> effects = new List<GameObject>();
    public void SpawnAtPosition(Vector3 position, float zRotation = 0f, Transform parent = null, Vector2? sourceNormal = null, Vector2? sourceVelocity = null,
        float? heightOffGround = null, bool keepReferences = false, object spawnMethod = null, tk2dBaseSprite spriteParent = null, bool treatAsBackground = false)
    {
        foreach (GameObject e in effects) SpawnManager.SpawnVFX(e, position, Quaternion.Euler(0f, 0f, zRotation));
    }
}

public class EphemeralObject : BraveBehaviour
{
    public enum EphemeralPriority { Critical, Important, Middling, Minor, Ephemeral }
    public EphemeralPriority Priority = EphemeralPriority.Middling;
}

public class ShellCasing : MonoBehaviour
{
    public void Trigger() { }
}

public class SteamManager : MonoBehaviour
{
    public static bool Initialized => Steamworks.SteamAPI.Init();
    private void Update() { if (Initialized) Steamworks.SteamAPI.RunCallbacks(); }
}

/// <summary>The sound engine: nothing is played.</summary>
public static class AkSoundEngine
{
    /// <summary>What was played lately and when (real time), for `look`; nothing is heard.</summary>
    public static readonly List<KeyValuePair<string, float>> Played = new List<KeyValuePair<string, float>>();
    /// <summary>
    /// Always returns 0, which the real AkSoundEngine gives only when a post fails; a successful
    /// post there returns a nonzero playing ID.
    /// </summary>
    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        Played.RemoveAll(e => Time.realtimeSinceStartup - e.Value > 3f);
        Played.Add(new KeyValuePair<string, float>(eventName, Time.realtimeSinceStartup));
        return 0;
    }
    public static int SetSwitch(string group, string state, GameObject gameObject) => 0;
}

public class Pixelator : MonoBehaviour
{
    public static Pixelator Instance { get; private set; }
    public static bool IsRenderingReflectionMap;
    private void Awake() { Instance = this; }
    public void FadeToBlack(float duration, bool reverse = false, float delay = 0f) { }
}

public class SilencerInstance : BraveBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerSilencer(Vector2 centerPoint, float expandSpeed, float maxRadius, GameObject silencerVFX, float distIntensity, float distRadius,
        float pushForce, float pushRadius, float knockbackForce, float knockbackRadius, float additionalTimeAtMaxRadius, PlayerController user,
        bool breaksWalls = true, bool skipBreakables = true)
    {
        transform.position = centerPoint;
        foreach (Projectile p in StaticReferenceManager.AllProjectiles)
            if (p.Owner is AIActor && Vector2.Distance(p.transform.position, centerPoint) <= maxRadius) p.DieInAir(false, true, true, false);
        Destroy(gameObject, 1f);
    }
}
