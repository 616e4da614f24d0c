// Stand-in for the game's enemies: AIActor, its animator and behaviour speculator with attack
// behaviours, companions, the enemy database and the sky rocket.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public enum BehaviorResult { Continue, SkipRemainingClassBehaviors, SkipAllRemainingBehaviors, RunContinuous, RunContinuousInClass }

public abstract class BehaviorBase
{
    protected AIActor m_aiActor;
    public virtual void Init(GameObject go, AIActor actor) { m_aiActor = actor; }
    public virtual BehaviorResult Update() => BehaviorResult.Continue;
    public virtual bool IsReady() => true;
}
public abstract class AttackBehaviorBase : BehaviorBase { }
public interface IAttackBehaviorGroup
{
    int Count { get; }
    AttackBehaviorBase GetAttackBehavior(int index);
}

/// <summary>Shoots one bullet at the target every cooldown.</summary>
public class ShootGunBehavior : AttackBehaviorBase
{
    public float Cooldown = 1.5f;
    private float cooldownLeft;
    public override bool IsReady() => cooldownLeft <= 0f;
    public override BehaviorResult Update()
    {
        cooldownLeft -= Time.deltaTime;
        if (!IsReady() || m_aiActor == null || m_aiActor.TargetRigidbody == null) return BehaviorResult.Continue;
        cooldownLeft = Cooldown;
        // The dice: a little spread on each shot.
        Vector2 at = m_aiActor.TargetRigidbody.UnitCenter + UnityEngine.Random.insideUnitCircle * 0.5f;
        m_aiActor.ShootAt(at);
        return BehaviorResult.SkipAllRemainingBehaviors;
    }
}

public class BehaviorSpeculator : BraveBehaviour
{
    public List<AttackBehaviorBase> AttackBehaviors = new List<AttackBehaviorBase>();
    public bool PreventMovement;
    protected BehaviorBase m_activeContinuousBehavior;
    protected Dictionary<List<AttackBehaviorBase>, BehaviorBase> m_classSpecificContinuousBehavior = new Dictionary<List<AttackBehaviorBase>, BehaviorBase>();
    public AttackBehaviorBase ActiveContinuousAttackBehavior => m_activeContinuousBehavior as AttackBehaviorBase;

    private void Start() { foreach (var b in AttackBehaviors) b.Init(gameObject, aiActor); }
    private void Update()
    {
        AIActor a = aiActor;
        if (a == null || a.healthHaver == null || a.healthHaver.IsDead || a.CompanionOwner != null) return;
        if (a.ParentRoom != null && !a.ParentRoom.IsSealed) return;
        if (m_activeContinuousBehavior != null)
        {
            if (m_activeContinuousBehavior.Update() != BehaviorResult.RunContinuous) EndContinuousBehavior();
            return;
        }
        foreach (AttackBehaviorBase b in AttackBehaviors)
        {
            BehaviorResult r = b.Update();
            if (r == BehaviorResult.RunContinuous) { m_activeContinuousBehavior = b; break; }
            if (r == BehaviorResult.SkipAllRemainingBehaviors) break;
        }
    }
    private void EndContinuousBehavior() { m_activeContinuousBehavior = null; }
    private void EndClassSpecificContinuousBehavior(List<AttackBehaviorBase> list) { m_classSpecificContinuousBehavior.Remove(list); }
}

public class AIAnimator : BraveBehaviour
{
    public bool LockFacingDirection;
    public float FacingDirection;
    private string playing;
    public void PlayUntilCancelled(string name, bool suppressHitStates = false, string overrideAnimation = null, float warpClipDuration = -1f, bool skipChildAnimators = false)
    {
        playing = name;
        spriteAnimator?.Play(name);
    }
    public void EndAnimationIf(string name) { if (playing == name) playing = null; }
    public bool IsPlaying(string name) => playing == name;
}

public class AIActor : GameActor
{
    public string EnemyGuid = "";
    public bool IsNormalEnemy = true;
    public bool IsGone;
    public bool CanTargetPlayers = true;
    public PlayerController CompanionOwner;
    public SpeculativeRigidbody OverrideTarget;
    public float MovementSpeed = 3f;
    public bool BehaviorOverridesVelocity;
    public Vector2 BehaviorVelocity;
    public RoomHandler ParentRoom;
    public GameObject BulletPrefab;

    public SpeculativeRigidbody TargetRigidbody
    {
        get
        {
            if (OverrideTarget != null) return OverrideTarget;
            if (!CanTargetPlayers || !GameManager.HasInstance) return null;
            PlayerController best = null;
            foreach (PlayerController p in GameManager.Instance.AllPlayers)
                if (p != null && !p.IsGhost && p.healthHaver != null && !p.healthHaver.IsDead && (best == null || Vector2.Distance(p.CenterPosition, CenterPosition) < Vector2.Distance(best.CenterPosition, CenterPosition)))
                    best = p;
            return best != null ? best.specRigidbody : null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (healthHaver != null) healthHaver.OnDeath += OnDeath;
    }

    private void OnDeath()
    {
        HandleLootPinata(0);
        ParentRoom?.DeregisterEnemy(this);
        Destroy(gameObject);
    }

    private void Update()
    {
        if (healthHaver == null || healthHaver.IsDead || CompanionOwner != null) return;
        if (ParentRoom != null && !ParentRoom.IsSealed) return;
        BehaviorVelocity += UnityEngine.Random.insideUnitCircle * 0.01f;
        Vector2 velocity = BehaviorOverridesVelocity ? BehaviorVelocity : Vector2.zero;
        if (!BehaviorOverridesVelocity && (behaviorSpeculator == null || !behaviorSpeculator.PreventMovement))
        {
            SpeculativeRigidbody target = TargetRigidbody;
            if (target != null && Vector2.Distance(target.UnitCenter, CenterPosition) > 3f)
                velocity = (target.UnitCenter - CenterPosition).normalized * MovementSpeed;
        }
        if (specRigidbody != null) specRigidbody.Velocity = velocity;
        transform.position += (Vector3)(velocity * Time.deltaTime);
    }

    public void ShootAt(Vector2 target)
    {
        if (BulletPrefab == null) return;
        Vector2 dir = target - CenterPosition;
        GameObject go = SpawnManager.SpawnProjectile(BulletPrefab, CenterPosition, Quaternion.Euler(0f, 0f, BraveMathCollege.Atan2Degrees(dir)), true);
        Projectile p = go.GetComponent<Projectile>();
        p.Owner = this;
        p.Shooter = specRigidbody;
        // A companion's shots hit enemies; an enemy's don't.
        p.collidesWithEnemies = CompanionOwner != null;
        p.SendInDirection(dir, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleLootPinata(int additionalMetas)
    {
        // Casings are collected at once by the player here.
        if (IsNormalEnemy) LootEngine.SpawnCurrency(CenterPosition, healthHaver != null && healthHaver.IsBoss ? 20 : 5, false, null, null, 4f, 0.05f);
        // A boss beaten without a hit in its room gives the Master Round.
        PlayerController p = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (healthHaver != null && healthHaver.IsBoss && ParentRoom != null && !ParentRoom.PlayerHasTakenDamageInThisRoom && p != null)
            LootEngine.GivePrefabToPlayer(World.Items.First(i => i.name == "Master Round").gameObject, p);
    }

    /// <summary>
    /// Any non-null target counts as seen. The game's AIActor checks for blocking walls with a
    /// physics cast, so here no behaviour is stopped by cover.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasLineOfSightToRigidbody(SpeculativeRigidbody targetRigidbody) => targetRigidbody != null;

    /// <summary>
    /// The position argument is ignored. The answer only says whether TargetRigidbody finds any
    /// target at all.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasLineOfSightToTargetFromPosition(Vector2 hypotheticalPosition) => TargetRigidbody != null;
}

public class CompanionController : BraveBehaviour
{
    public bool CanBePet;
}

public class EnemyDatabase : ScriptableObject
{
    public static readonly Dictionary<string, AIActor> Entries = new Dictionary<string, AIActor>();
    /// <summary>
    /// Only actors already placed in Entries are found, and an unknown or null guid gives null. The
    /// game's database instead loads the enemy prefab from its assets when asked.
    /// </summary>
    public static AIActor GetOrLoadByGuid(string guid) => guid != null && Entries.TryGetValue(guid, out AIActor a) ? a : null;
}

public class SkyRocket : BraveBehaviour
{
    public SpeculativeRigidbody Target;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}
