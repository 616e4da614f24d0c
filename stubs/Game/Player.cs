// Stand-in for the game's player classes: PlayerController with its inventory, consumables and
// stats, guns and the other pickups, projectiles, beams and their modifiers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

/// <summary>
/// Imitates the game's player and weapon classes with a small playable loop of its own. Each frame,
/// PlayerController.Update reads the player's GungeonActions to move only where the body's corners
/// are on walkable cells, dodge-roll, aim, fire or hold a beam through Gun, reload, switch or drop
/// guns, use the first active item, spend blanks and pause. It then applies burning, room entry and
/// pit falls. Gun.Attack spends clip and ammo and spawns a Projectile, which the owner's
/// BulletItems may give homing, bounces, piercing or a tint. A projectile moves each frame and dies
/// past its range. It checks for walls and for nearby rigidbodies along the stretch it has just
/// travelled. On death the player waits half a second and then hands over to
/// GameManager.OnPlayerDied. Many members here are empty or return fixed values.
/// </summary>
public enum PlayableCharacters { Pilot, Convict, Robot, Ninja, Cosmonaut, Soldier, Guide, CoopCultist, Bullet, Eevee, Gunslinger }
public enum PlayerInputState { AllInput, OnlyMovement, NoMovement, NoInput }

public class PlayerConsumables
{
    public int Currency;
    public int KeyBullets;
}

public class PlayerStats : MonoBehaviour
{
    public GameActorFireEffect OnFireSourceEffect = new GameActorFireEffect();
}

public class OverridableBool
{
    private readonly bool baseValue;
    public OverridableBool(bool value) { baseValue = value; }
    public bool Value => baseValue;
}

public class GunInventory
{
    private readonly PlayerController owner;
    public readonly List<Gun> AllGuns = new List<Gun>();
    public bool ForceNoGun;
    public OverridableBool GunLocked = new OverridableBool(false);
    public int CurrentIndex;
    public GunInventory(PlayerController owner) { this.owner = owner; }
    public Gun CurrentGun => ForceNoGun || AllGuns.Count == 0 ? null : AllGuns[Mathf.Clamp(CurrentIndex, 0, AllGuns.Count - 1)];
    public Gun AddGunToInventory(Gun gun, bool makeActive = false)
    {
        if (gun == null) return null;
        Gun g = gun.gameObject.IsPrefab ? UnityEngine.Object.Instantiate(gun) : gun;
        g.CurrentOwner = owner;
        g.HasEverBeenAcquiredByPlayer = true;
        if (owner != null) g.transform.SetParent(owner.transform, false);
        AllGuns.Add(g);
        if (makeActive) CurrentIndex = AllGuns.Count - 1;
        return g;
    }
    public void RemoveGunFromInventory(Gun g) { AllGuns.Remove(g); CurrentIndex = Mathf.Clamp(CurrentIndex, 0, Math.Max(0, AllGuns.Count - 1)); }
}

public class PlayerController : GameActor
{
    public PlayableCharacters characterIdentity;
    public int PlayerIDX;
    public bool IsGhost;
    public bool IsDodgeRolling;
    public bool IsInCombat => CurrentRoom != null && CurrentRoom.IsSealed;
    public bool IsOnFire;
    public bool IsPetting;
    public bool IsUsingAlternateCostume;
    public bool IsCurrentlyCoopReviving;
    public tk2dSpriteAnimation AlternateCostumeLibrary;
    public int Blanks = 2;
    public string LevelToLoadOnPitfall = "";
    protected string m_cachedLevelToLoadOnPitfall = "";
    protected bool m_handlingQueuedAnimation;
    protected GungeonActions m_activeActions;
    public PlayerInputState CurrentInputState = PlayerInputState.AllInput;
    private readonly HashSet<string> inputOverrides = new HashSet<string>();
    /// <summary>Where the mouse aims in the world (the host's `aim`).</summary>
    public static Vector2? MouseAim;
    public Vector2? forceAimPoint;
    public Vector2 unadjustedAimPoint;
    public GameObject ShadowObject;
    public GameObject minimapIconPrefab;
    public GunInventory inventory;
    public PlayerConsumables carriedConsumables = new PlayerConsumables();
    public PlayerStats stats;
    public List<PlayerItem> activeItems = new List<PlayerItem>();
    public List<PassiveItem> passiveItems = new List<PassiveItem>();
    public List<AIActor> companions = new List<AIActor>();
    public List<IPlayerOrbital> orbitals = new List<IPlayerOrbital>();
    public List<PlayerOrbitalFollower> trailOrbitals = new List<PlayerOrbitalFollower>();
    public List<int> ActiveExtraSynergies = new List<int>();

    public void ReinitializeMovementRestrictors() { }
    public void ResurrectFromChest(Vector2 chestBottomCenter)
    {
        WarpToPoint(chestBottomCenter + Vector2.down);
        StartCoroutine(CoopResurrectInternal(chestBottomCenter));
    }

    public PlayerController() { inventory = new GunInventory(this); }

    public Gun CurrentGun => inventory?.CurrentGun;
    public RoomHandler CurrentRoom
    {
        get
        {
            var d = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
            if (d == null || d.data == null) return null;
            Vector2 c = CenterPosition;
            return d.data.GetAbsoluteRoomFromPosition(new IntVector2(Mathf.FloorToInt(c.x), Mathf.FloorToInt(c.y)));
        }
    }
    public Vector2 LockedApproximateSpriteCenter => CenterPosition;
    public bool AcceptingAnyInput => CurrentInputState == PlayerInputState.AllInput && inputOverrides.Count == 0;

    public bool IgnoredByCamera
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => false;
    }

    // ---- the character played: moving, aiming, shooting, rolling, blanks, items, interacting, pits, rooms

    private RoomHandler lastRoom;
    private float dodgeUntil, nextShotAt, fallAt = -1f;
    public Vector2 Facing = Vector2.right;

    private GungeonActions Actions => m_activeActions = BraveInput.GetInstanceForPlayer(PlayerIDX)?.ActiveActions;

    private void Update()
    {
        if (healthHaver == null || !GameManager.HasInstance || GameManager.Instance.IsLoadingLevel) return;
        GungeonActions a = Actions;
        bool alive = !healthHaver.IsDead || IsGhost;
        IsDodgeRolling = Time.time < dodgeUntil;
        if (a != null && alive && AcceptingAnyInput)
        {
            Vector2 move = a.Move.Vector;
            if (a.DodgeRollAction.WasPressed && !IsDodgeRolling && move.sqrMagnitude > 0.01f && !IsGhost) { dodgeUntil = Time.time + 0.6f; IsDodgeRolling = true; }
            float speed = IsDodgeRolling ? 10f : 7f;
            Vector2 step = move * speed * Time.deltaTime;
            Vector2 to = (Vector2)transform.position + step;
            if (BodyFits(to)) transform.position = new Vector3(to.x, to.y, transform.position.z);
            if (specRigidbody != null) specRigidbody.Velocity = move * speed;
            if (move.sqrMagnitude > 0.01f) Facing = move.normalized;
            unadjustedAimPoint = forceAimPoint ?? MouseAim ?? CenterPosition + Facing * 4f;
            Gun gun = CurrentGun;
            foreach (Gun other in inventory.AllGuns) if (other != gun && other.IsBeamGun) other.HoldBeam(false);
            if (gun != null && gun.IsBeamGun) gun.HoldBeam(a.ShootAction.IsPressed && !IsGhost && !IsDodgeRolling);
            else if (gun != null && !IsGhost && !IsDodgeRolling)
            {
                if (a.ShootAction.IsPressed && Time.time >= nextShotAt && gun.Attack()) nextShotAt = Time.time + gun.singleModule.cooldownTime;
                if (a.ReloadAction.WasPressed || (gun.ClipShotsRemaining == 0 && gun.ammo > 0 && a.ShootAction.IsPressed)) gun.Reload();
            }
            if (a.InteractAction.WasPressed) World.Interact(this);
            if (a.DropGunAction.WasPressed && CurrentGun != null && inventory.AllGuns.Count > 1) CurrentGun.DropGun();
            if (a.GunUpAction.WasPressed && inventory.AllGuns.Count > 0) ChangeToGunSlot((inventory.CurrentIndex + 1) % inventory.AllGuns.Count);
            if (a.UseItemAction.WasPressed && activeItems.Count > 0 && !IsGhost) activeItems[0].Use(this);
            if (a.BlankAction.WasPressed && Blanks > 0 && !IsGhost)
            {
                Blanks--;
                new GameObject("silencer").AddComponent<SilencerInstance>().TriggerSilencer(CenterPosition, 50f, 10f, null, 0.15f, 0.2f, 50f, 10f, 30f, 7.5f, 0.5f, this, false, false);
            }
            if (a.PauseAction.WasPressed && this == GameManager.Instance.PrimaryPlayer) GameManager.Instance.Pause();
            spriteAnimator?.Play(IsGhost ? "ghost_idle" : IsDodgeRolling ? "dodge" : move.sqrMagnitude > 0.01f ? "run_down" : "idle_front");
        }
        // A fire effect that reached us burns for its duration.
        foreach (GameActorEffect e in ActiveEffects) if (e is GameActorFireEffect) burningUntil = Time.time + e.duration;
        ActiveEffects.Clear();
        IsOnFire = Time.time < burningUntil;
        UpdateRoom();
        UpdatePit();
    }

    private static Dungeonator.DungeonData Grid => GameManager.Instance.Dungeon != null ? GameManager.Instance.Dungeon.data : null;
    private static bool Walkable(Vector2 p) { var d = Grid; return d == null || !d.isWall(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y)); }
    /// <summary>The whole body (its collider box, bottom-left at the position) stays out of walls.</summary>
    private bool BodyFits(Vector2 p)
    {
        Vector2 size = specRigidbody != null && specRigidbody.PrimaryPixelCollider != null ? specRigidbody.PrimaryPixelCollider.UnitDimensions - new Vector2(0.02f, 0.02f) : Vector2.zero;
        return Walkable(p) && Walkable(p + new Vector2(size.x, 0f)) && Walkable(p + new Vector2(0f, size.y)) && Walkable(p + size);
    }

    private void UpdateRoom()
    {
        RoomHandler room = CurrentRoom;
        if (room == lastRoom) return;
        lastRoom = room;
        room?.OnEntered(this);
    }

    private void UpdatePit()
    {
        var d = Grid;
        Vector2 feet = transform.position;
        bool overPit = d != null && d.isPit(Mathf.FloorToInt(feet.x), Mathf.FloorToInt(feet.y));
        if (!overPit || IsDodgeRolling || IsGhost || healthHaver.IsDead) { m_isFalling = false; fallAt = -1f; return; }
        if (!m_isFalling) { m_isFalling = true; fallAt = Time.time + 0.5f; return; }
        if (Time.time < fallAt) return;
        m_isFalling = false;
        fallAt = -1f;
        if (!string.IsNullOrEmpty(LevelToLoadOnPitfall))
        {
            m_cachedLevelToLoadOnPitfall = LevelToLoadOnPitfall;
            LevelToLoadOnPitfall = "";
            if (this == GameManager.Instance.PrimaryPlayer) GameManager.Instance.DelayedLoadCustomLevel(0.5f, m_cachedLevelToLoadOnPitfall);
            return;
        }
        PitRespawn(null);
        // A fallen player climbs out beside the other player when there is one.
        if (!IsPitSafe()) ReuniteWithOtherPlayer(GameManager.Instance.GetOtherPlayer(this));
        if (!IsPitSafe()) WarpToPoint(CurrentRoom != null ? CurrentRoom.GetCenterCell().ToCenterVector2() : (Vector2)transform.position + Vector2.down * 2f);
        healthHaver.ApplyDamage(0.5f, Vector2.zero, "pit", CoreDamageTypes.None, DamageCategory.Environment, true);
    }

    private bool IsPitSafe() { var d = Grid; Vector2 f = transform.position; return d == null || !d.isPit(Mathf.FloorToInt(f.x), Mathf.FloorToInt(f.y)); }

    /// <summary>Back to a fresh run: full health, the starting gun, nothing else carried.</summary>
    public void ResetForNewRun()
    {
        IsGhost = false;
        CurrentInputState = PlayerInputState.AllInput;
        inputOverrides.Clear();
        healthHaver.SetHealthMaximum(6f);
        healthHaver.ForceSetCurrentHealth(6f);
        healthHaver.Armor = 0f;
        Blanks = 2;
        carriedConsumables = new PlayerConsumables();
        foreach (Gun g in inventory.AllGuns.ToList()) Destroy(g.gameObject);
        inventory.AllGuns.Clear();
        activeItems.Clear();
        passiveItems.Clear();
        foreach (AIActor pet in companions) if (pet != null) Destroy(pet.gameObject);
        companions.Clear();
        var starting = GetComponent<PlayerStartingGun>();
        if (starting != null && starting.Gun != null) inventory.AddGunToInventory(starting.Gun, true);
        if (starting != null && starting.Item != null) LootEngine.TryGivePrefabToPlayer(starting.Item.gameObject, this);
    }

    public void SetInputOverride(string reason) { inputOverrides.Add(reason); }
    public void ClearInputOverride(string reason) { inputOverrides.Remove(reason); }
    public void ChangeToGunSlot(int index, bool overrideGunLock = false)
    {
        if (inventory.GunLocked.Value && !overrideGunLock) return;
        if (index >= 0 && index < inventory.AllGuns.Count) { inventory.CurrentIndex = index; inventory.ForceNoGun = false; }
    }
    public void ProcessHandAttachment() { }
    public void WarpToPoint(Vector2 targetPoint, bool useDefaultVFX = false, bool doFollowers = false)
    {
        transform.position = new Vector3(targetPoint.x, targetPoint.y, transform.position.z);
        specRigidbody?.Reinitialize();
    }

    private float burningUntil;

    internal void OnDamaged(float damage, CoreDamageTypes types, DamageCategory category, Vector2 direction)
    {
        if (sprite != null && sprite.renderer != null) StartCoroutine(HitFlash(sprite.renderer));
        if (CurrentRoom != null) CurrentRoom.PlayerHasTakenDamageInThisRoom = true;
        Damaged(damage, healthHaver.GetMaxHealth(), types, category, direction);
        if (healthHaver.IsDead) Die(direction);
    }

    /// <summary>A hit tints the body red for a second, through the player shader's override colour.</summary>
    private IEnumerator HitFlash(Renderer r)
    {
        // Our own copy of the material, so other bodies of the same character keep their colour.
        if (!ownMaterial) { r.sharedMaterial = new Material(r.sharedMaterial); ownMaterial = true; }
        r.sharedMaterial.SetColor("_OverrideColor", new Color(1f, 0f, 0f, 0.6f));
        yield return new WaitForSeconds(1f);
        r.sharedMaterial.SetColor("_OverrideColor", new Color(0f, 0f, 0f, 0f));
    }
    private bool ownMaterial;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Damaged(float resultValue, float maxValue, CoreDamageTypes damageTypes, DamageCategory damageCategory, Vector2 damageDirection) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Die(Vector2 finalDamageDirection)
    {
        CurrentInputState = PlayerInputState.NoInput;
        StartCoroutine(HandleDeath_CR());
    }

    private IEnumerator HandleDeath_CR()
    {
        yield return new WaitForSeconds(0.5f);
        GameManager.Instance.OnPlayerDied(this);
    }

    public IEnumerator HandleCoopDeath(bool ignoreCorpse = false)
    {
        IsGhost = true;
        CurrentInputState = PlayerInputState.AllInput;
        yield break;
    }

    public void ResurrectFromBossKill() { StartCoroutine(CoopResurrectInternal(transform.position)); }
    private IEnumerator CoopResurrectInternal(Vector3 position)
    {
        IsCurrentlyCoopReviving = true;
        yield return new WaitForSeconds(0.5f);
        // Back beside the other player.
        WarpToPoint(GameManager.Instance.GetOtherPlayer(this).transform.position);
        IsGhost = false;
        healthHaver.ForceSetCurrentHealth(Mathf.Max(1f, healthHaver.GetMaxHealth() / 2f));
        IsCurrentlyCoopReviving = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReuniteWithOtherPlayer(PlayerController other, bool useDefaultVFX = false)
    {
        if (other != null) WarpToPoint(other.transform.position, useDefaultVFX);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleItemPurchased(ShopItemController item) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleItemStolen(ShopItemController item) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PitRespawn(Vector2? overrideSpot = null)
    {
        if (overrideSpot.HasValue) WarpToPoint(overrideSpot.Value);
    }
}

public interface IPlayerOrbital { }
/// <summary>Circles its owner.</summary>
public class PlayerOrbital : BraveBehaviour, IPlayerOrbital
{
    public PlayerController Owner;
    public float Radius = 2f, Angle;
    private void Update()
    {
        if (Owner == null) { Destroy(gameObject); return; }
        Angle += 120f * Time.deltaTime;
        transform.position = Owner.CenterPosition + new Vector2(Mathf.Cos(Angle * Mathf.Deg2Rad), Mathf.Sin(Angle * Mathf.Deg2Rad)) * Radius;
    }
}
/// <summary>Trails behind its owner.</summary>
public class PlayerOrbitalFollower : BraveBehaviour
{
    public PlayerController Owner;
    private void Update()
    {
        if (Owner == null) { Destroy(gameObject); return; }
        transform.position = Vector2.Lerp(transform.position, Owner.CenterPosition - Owner.Facing * 1.5f, Time.deltaTime * 5f);
    }
}
/// <summary>A passive item that gives its owner orbitals or followers.</summary>
public class OrbitalItem : MonoBehaviour
{
    public GameObject OrbitalPrefab;
    public bool Follower;
    public void GiveTo(PlayerController owner)
    {
        var go = (GameObject)Instantiate(OrbitalPrefab, owner.CenterPosition, Quaternion.identity);
        DontDestroyOnLoad(go);
        if (Follower) { var f = go.AddComponent<PlayerOrbitalFollower>(); f.Owner = owner; owner.trailOrbitals.Add(f); }
        else { var o = go.AddComponent<PlayerOrbital>(); o.Owner = owner; owner.orbitals.Add(o); }
    }
}

public class PickupObject : BraveBehaviour
{
    public enum ItemQuality { EXCLUDED = -100, SPECIAL = -50, COMMON = 0, D = 1, C = 2, B = 3, A = 4, S = 5 }
    public int PickupObjectId = -1;
    public ItemQuality quality = ItemQuality.D;
    public bool IsBeingSold;
    public string itemName = "";
    public string DisplayName => EncounterNameOrDisplayName;
    public string EncounterNameOrDisplayName => string.IsNullOrEmpty(itemName) ? name : itemName;

    /// <summary>The rat takes an item left lying on the floor while the player is down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldBeTakenByRat(Vector2 point)
    {
        PlayerController p = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        return p != null && p.healthHaver != null && p.healthHaver.GetCurrentHealth() <= 0f;
    }

    private void Update()
    {
        if (transform.parent != null || IsBeingSold || !ShouldBeTakenByRat(transform.position)) return;
        Debug.Log("The rat took " + name + ".");
        Destroy(gameObject);
    }
}

public class PassiveItem : PickupObject
{
    public bool PickedUp;
    public PlayerController Owner;
    protected bool m_pickedUpThisRun;
}

public class PlayerItem : PickupObject
{
    public bool PickedUp;
    public PlayerController LastOwner;
    protected bool m_pickedUpThisRun;
    public virtual bool CanBeUsed(PlayerController user) => true;
    protected virtual void DoEffect(PlayerController user) { }
    public void Use(PlayerController user) { if (CanBeUsed(user)) DoEffect(user); }
}

public class HealPlayerItem : PlayerItem
{
    public bool DoesRevive;
    public float healingAmount = 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CanBeUsed(PlayerController user) => user != null && user.healthHaver != null && (DoesRevive || user.healthHaver.GetCurrentHealth() < user.healthHaver.GetMaxHealth());
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void DoEffect(PlayerController user) { user.healthHaver.ForceSetCurrentHealth(user.healthHaver.GetCurrentHealth() + healingAmount); }
}

public class SpawnObjectPlayerItem : PlayerItem
{
    public GameObject objectToSpawn;
    public GameObject SynergyObjectToSpawn;
    public GameObject spawnedPlayerObject;
    public string enemyGuidToSpawn = "";
    public bool IsCigarettes;
    public bool IsKageBunshinItem;
    public bool canBounce = true;
    public float tossForce = 10f;
    protected override void DoEffect(PlayerController user) { DoSpawn(user, 0f); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DoSpawn(PlayerController user, float angleFromAim)
    {
        if (objectToSpawn == null) return;
        spawnedPlayerObject = (GameObject)Instantiate(objectToSpawn, user.CenterPosition, Quaternion.identity);
    }
}

public class CurrencyPickup : PickupObject { public bool PreventPickup; protected bool m_hasBeenPickedUp; public int currencyValue = 1; }
public class HealthPickup : PickupObject { public float healAmount = 1f; protected bool m_pickedUp; }
public class AmmoPickup : PickupObject { public bool pickedUp; }
public class KeyBulletPickup : PickupObject { }

public class ProjectileData
{
    public float damage = 5f;
    public float speed = 20f;
    public float range = 60f;
}

public class ProjectileModule
{
    [Serializable]
    public class ChargeProjectile { public Projectile Projectile; }
    public List<Projectile> projectiles = new List<Projectile>();
    public List<ChargeProjectile> chargeProjectiles = new List<ChargeProjectile>();
    public float cooldownTime = 0.2f;
    public int numberOfShotsInClip = 6;
}

public class ProjectileVolleyData : ScriptableObject
{
    public List<ProjectileModule> projectiles = new List<ProjectileModule>();
}

public class ModuleShootData
{
    public BeamController beam;
}

public class Gun : PickupObject
{
    public ProjectileModule singleModule = new ProjectileModule();
    public ProjectileVolleyData RawSourceVolley;
    public ProjectileVolleyData alternateVolley;
    public ProjectileVolleyData rawOptionalReloadVolley;
    public Projectile CriticalReplacementProjectile;
    public PlayerController CurrentOwner;
    public bool HasBeenPickedUp;
    public bool HasEverBeenAcquiredByPlayer;
    public bool InfiniteAmmo;
    public int ammo = 100;
    public int maxAmmo = 100;
    public int AdjustedMaxAmmo => maxAmmo;
    public int CurrentAmmo { get => ammo; set => ammo = value; }
    public int ClipShotsRemaining = 6;
    public bool IsReloading;
    public Projectile LastProjectile;
    public string OverrideNormalFireAudioEvent = "";
    public string gunSwitchGroup = "";
    public VFXPool muzzleFlashEffects = new VFXPool();
    public VFXPool reloadEffects = new VFXPool();
    public GameObject shellCasing;
    protected Dictionary<ProjectileModule, ModuleShootData> m_moduleData = new Dictionary<ProjectileModule, ModuleShootData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Reload()
    {
        if (IsReloading || ClipShotsRemaining == singleModule.numberOfShotsInClip || ammo <= 0) return false;
        ClipShotsRemaining = Math.Min(singleModule.numberOfShotsInClip, ammo);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Projectile ShootSingleProjectile(ProjectileModule mod, ProjectileData overrideProjectileData = null, GameObject overrideBulletObject = null)
    {
        Projectile prefab = mod.projectiles.FirstOrDefault();
        if (prefab == null) return null;
        Vector2 aim = CurrentOwner != null ? CurrentOwner.unadjustedAimPoint - CurrentOwner.CenterPosition : Vector2.right;
        float angle = BraveMathCollege.Atan2Degrees(aim);
        Vector3 at = CurrentOwner != null ? (Vector3)CurrentOwner.CenterPosition : transform.position;
        GameObject go = SpawnManager.SpawnProjectile(prefab.gameObject, at, Quaternion.Euler(0f, 0f, angle), true);
        Projectile p = go.GetComponent<Projectile>();
        p.Owner = CurrentOwner;
        p.Shooter = CurrentOwner != null ? CurrentOwner.specRigidbody : null;
        p.SendInDirection(aim, true, true);
        if (CurrentOwner != null) foreach (PassiveItem item in CurrentOwner.passiveItems) (item as BulletItem)?.Change(p);
        LastProjectile = p;
        foreach (BaseShopController shop in FindObjectsOfType<BaseShopController>()) shop.SeeProjectile(p);
        return p;
    }

    /// <summary>A beam gun keeps one beam going while the trigger is held (in its module's shoot data).</summary>
    public bool IsBeamGun => singleModule.projectiles.Count > 0 && singleModule.projectiles[0] != null && singleModule.projectiles[0].GetComponent<BeamController>() != null;

    public void HoldBeam(bool held)
    {
        m_moduleData.TryGetValue(singleModule, out ModuleShootData data);
        if (!held)
        {
            if (data != null && data.beam != null) { data.beam.CeaseAttack(); data.beam = null; }
            return;
        }
        if (data == null) m_moduleData[singleModule] = data = new ModuleShootData();
        Vector2 from = CurrentOwner.CenterPosition, dir = (CurrentOwner.unadjustedAimPoint - from).normalized;
        if (data.beam == null)
        {
            GameObject go = SpawnManager.SpawnProjectile(singleModule.projectiles[0].gameObject, from, Quaternion.identity, true);
            Destroy(go.GetComponent<Projectile>());
            data.beam = go.GetComponent<BeamController>();
            data.beam.Owner = CurrentOwner;
        }
        data.beam.Origin = from;
        data.beam.Direction = dir;
        data.beam.transform.position = from;
    }

    /// <summary>Fires one shot as the trigger does: a clip and ammo permitting.</summary>
    public bool Attack()
    {
        if (IsReloading || ammo <= 0 || ClipShotsRemaining <= 0) return false;
        ClipShotsRemaining--;
        if (!InfiniteAmmo) ammo--;
        ShootSingleProjectile(singleModule);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public DebrisObject DropGun(float dropHeight = 0.5f)
    {
        PlayerController owner = CurrentOwner;
        owner?.inventory.RemoveGunFromInventory(this);
        CurrentOwner = null;
        transform.SetParent(null);
        if (owner != null) transform.position = owner.CenterPosition;
        return LootEngine.DropItemWithoutInstantiating(gameObject, transform.position, Vector2.down, 1f, false, false, true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(PlayerController player)
    {
        HasBeenPickedUp = true;
        var d = GetComponent<DebrisObject>();
        if (d != null) Destroy(d);
        player.inventory.AddGunToInventory(this, true);
    }
}

public class Projectile : BraveBehaviour
{
    public ProjectileData baseData = new ProjectileData();
    public List<GameActorEffect> statusEffectsToApply = new List<GameActorEffect>();
    public bool collidesWithEnemies = true;
    public bool collidesWithPlayer = true;
    public float AdditionalScaleMultiplier = 1f;
    public Vector2 Direction = Vector2.right;
    public Vector2 LastVelocity;
    public float Speed => baseData.speed;
    public Renderer TrailRenderer;
    public Renderer CustomTrailRenderer;
    public ParticleSystem ParticleTrail;
    public ProjectileMotionModule OverrideMotionModule;
    protected GameActor m_owner;
    protected SpeculativeRigidbody m_shooter;
    private float travelled;
    private readonly HashSet<SpeculativeRigidbody> pierced = new HashSet<SpeculativeRigidbody>();

    public GameActor Owner
    {
        get => m_owner;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => m_owner = value;
    }
    public SpeculativeRigidbody Shooter { get => m_shooter; set => m_shooter = value; }

    public void SendInDirection(Vector2 dirVec, bool resetDistance, bool updateRotation = true)
    {
        Direction = dirVec.normalized;
        if (resetDistance) travelled = 0f;
        if (updateRotation) transform.rotation = Quaternion.Euler(0f, 0f, BraveMathCollege.Atan2Degrees(Direction));
    }

    /// <summary>The bullet's own copy of its material takes the tint, so its kin keep theirs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeTintColorShader(float time, Color color)
    {
        Renderer r = sprite != null ? sprite.renderer : null;
        if (r == null) return;
        r.material = new Material(r.material);
        r.material.SetColor("_OverrideColor", color);
    }

    public void RuntimeUpdateScale(float multiplier) { AdditionalScaleMultiplier *= multiplier; }

    public void DieInAir(bool suppressInAirEffects = false, bool allowActorSpawns = true, bool allowProjectileSpawns = true, bool killedEarly = false)
    {
        Destroy(gameObject);
    }

    protected virtual void Update()
    {
        HomingModifier homing = GetComponent<HomingModifier>();
        if (homing != null) homing.Steer(this);
        Vector2 step = Direction * baseData.speed * Time.deltaTime, was = transform.position;
        LastVelocity = Direction * baseData.speed;
        if (OverrideMotionModule != null) OverrideMotionModule.Move(this);
        else transform.position += (Vector3)step;
        travelled += step.magnitude;
        if (travelled > baseData.range) { DieInAir(); return; }
        CheckHits(was);
    }

    /// <summary>Hits along the whole way moved this frame, so a long frame doesn't carry a bullet through a body.</summary>
    private void CheckHits(Vector2 was)
    {
        Vector2 at = transform.position;
        var d = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
        if (d != null && d.data != null && d.data.isWall(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y)))
        {
            // A bouncing bullet turns back off the wall's face it crossed; any other dies there.
            BounceProjModifier bounce = GetComponent<BounceProjModifier>();
            if (bounce == null || bounce.numberOfBounces <= 0) { DieInAir(); return; }
            bounce.numberOfBounces--;
            Vector2 from = at - LastVelocity * Time.deltaTime;
            bool acrossX = d.data.isWall(Mathf.FloorToInt(at.x), Mathf.FloorToInt(from.y)), acrossY = d.data.isWall(Mathf.FloorToInt(from.x), Mathf.FloorToInt(at.y));
            transform.position = from;
            SendInDirection(new Vector2(acrossX || !acrossY ? -Direction.x : Direction.x, acrossY || !acrossX ? -Direction.y : Direction.y), false, true);
            return;
        }
        foreach (SpeculativeRigidbody body in FindObjectsOfType<SpeculativeRigidbody>())
        {
            if (body == null || body == m_shooter || body.gameObject == gameObject || pierced.Contains(body)) continue;
            var owner = body.GetComponent<GameActor>();
            bool isPlayer = owner is PlayerController, isEnemy = owner is AIActor;
            if ((isPlayer && !collidesWithPlayer) || (isEnemy && !collidesWithEnemies)) continue;
            if (owner != null && owner == m_owner) continue;
            if (owner is AIActor companion && companion.CompanionOwner != null) continue;
            FlippableCover table = body.GetComponent<FlippableCover>();
            // Bullets fly over a table standing on its legs; a flipped one stops them.
            if (!isPlayer && !isEnemy && body.GetComponent<MinorBreakable>() == null && body.GetComponent<MajorBreakable>() == null && (table == null || !table.IsFlipped)) continue;
            Vector2 way = at - was;
            float along = way.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(body.UnitCenter - was, way) / way.sqrMagnitude) : 0f;
            if (Vector2.Distance(body.UnitCenter, was + way * along) > 0.6f) continue;
            var data = new CollisionData { collisionType = CollisionData.CollisionType.Rigidbody, MyRigidbody = specRigidbody, OtherRigidbody = body };
            OnRigidbodyCollision(data);
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnRigidbodyCollision(CollisionData rigidbodyCollision)
    {
        SpeculativeRigidbody other = rigidbodyCollision.OtherRigidbody;
        HandleDamage(other, rigidbodyCollision.OtherPixelCollider, out bool killed, null, false);
        // A piercing bullet goes on through as many bodies as it may.
        PierceProjModifier pierce = GetComponent<PierceProjModifier>();
        if (pierce != null && pierce.penetration > 0 && other != null && other.healthHaver != null) { pierce.penetration--; pierced.Add(other); return; }
        DieInAir();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void HandleDamage(SpeculativeRigidbody rigidbody, PixelCollider hitPixelCollider, out bool killedTarget, PlayerController player, bool alreadyPlayerDelayed = false)
    {
        killedTarget = false;
        if (rigidbody == null) return;
        HealthHaver h = rigidbody.healthHaver;
        if (h != null)
        {
            h.ApplyDamage(baseData.damage, Direction, m_owner != null ? m_owner.ActorName : "projectile", CoreDamageTypes.None, DamageCategory.Normal);
            killedTarget = h.IsDead;
            if (!killedTarget && h.aiActor != null) foreach (GameActorEffect e in statusEffectsToApply) h.aiActor.ApplyEffect(e, 1f, this);
            if (!killedTarget && h.GetComponent<PlayerController>() is PlayerController hitPlayer) foreach (GameActorEffect e in statusEffectsToApply) hitPlayer.ApplyEffect(e, 1f, this);
        }
        rigidbody.minorBreakable?.Break(Direction);
        rigidbody.majorBreakable?.ApplyDamage(baseData.damage, Direction);
        rigidbody.GetComponent<FlippableCover>()?.Hit(baseData.damage);
    }
}

public abstract class ProjectileMotionModule
{
    public abstract void Move(Projectile p);
}
public class OrbitProjectileMotionModule : ProjectileMotionModule
{
    public float MinRadius = 2f, MaxRadius = 3f, lifespan = 10f;
    public bool ForceInvert;
    public int OrbitGroup = -1;
    public bool usesAlternateOrbitTarget;
    public SpeculativeRigidbody alternateOrbitTarget;
    private float angle;
    public override void Move(Projectile p)
    {
        // Around the body asked for, else around whoever fired it.
        Vector2 center = usesAlternateOrbitTarget && alternateOrbitTarget != null ? alternateOrbitTarget.UnitCenter : p.Owner != null ? p.Owner.CenterPosition : (Vector2)p.transform.position;
        angle += (ForceInvert ? -1f : 1f) * p.baseData.speed / Mathf.Max(MinRadius, 0.1f) * Time.deltaTime;
        p.transform.position = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * MinRadius;
    }
}
public class HelixProjectileMotionModule : ProjectileMotionModule
{
    public float helixWavelength = 8f, helixAmplitude = 1f;
    public bool ForceInvert;
    private float travelled;
    public override void Move(Projectile p)
    {
        // Along its direction, weaving from side to side.
        Vector2 side = new Vector2(-p.Direction.y, p.Direction.x);
        float before = Mathf.Sin(travelled / helixWavelength * 2f * Mathf.PI) * helixAmplitude;
        travelled += p.baseData.speed * Time.deltaTime;
        float after = Mathf.Sin(travelled / helixWavelength * 2f * Mathf.PI) * helixAmplitude * (ForceInvert ? -1f : 1f);
        p.transform.position += (Vector3)(p.Direction * p.baseData.speed * Time.deltaTime + side * (after - before));
    }
}

public class BounceProjModifier : BraveBehaviour { public int numberOfBounces = 1; }
/// <summary>Turns its bullet toward the nearest enemy in reach.</summary>
public class HomingModifier : BraveBehaviour
{
    public float HomingRadius = 16f;
    public float AngularVelocity = 240f;
    public void Steer(Projectile p)
    {
        Vector2 at = p.transform.position;
        AIActor near = FindObjectsOfType<AIActor>().Where(a => a.CompanionOwner == null && a.IsNormalEnemy && a.healthHaver != null && !a.healthHaver.IsDead && Vector2.Distance(a.CenterPosition, at) < HomingRadius)
            .OrderBy(a => Vector2.Distance(a.CenterPosition, at)).FirstOrDefault();
        if (near == null) return;
        float now = BraveMathCollege.Atan2Degrees(p.Direction), to = BraveMathCollege.Atan2Degrees(near.CenterPosition - at);
        float turned = (now + Mathf.Clamp(Mathf.DeltaAngle(now, to), -AngularVelocity * Time.deltaTime, AngularVelocity * Time.deltaTime)) * Mathf.Deg2Rad;
        p.SendInDirection(new Vector2(Mathf.Cos(turned), Mathf.Sin(turned)), false, true);
    }
}
/// <summary>A passive item that changes every bullet its owner fires: homing, a tint and picture of its own, bounces, piercing.</summary>
public class BulletItem : PassiveItem
{
    public bool Homing;
    public Color Tint = Color.clear;
    public int SpriteId = -1;
    public int Bounces, Pierces;
    public void Change(Projectile p)
    {
        if (Homing && p.GetComponent<HomingModifier>() == null) p.gameObject.AddComponent<HomingModifier>();
        if (Tint.a > 0f) p.ChangeTintColorShader(0f, Tint);
        if (SpriteId >= 0 && p.sprite != null) p.sprite.SetSprite(p.sprite.Collection, SpriteId);
        if (Bounces > 0) { BounceProjModifier b = p.GetComponent<BounceProjModifier>(); if (b == null) { b = p.gameObject.AddComponent<BounceProjModifier>(); b.numberOfBounces = 0; } b.numberOfBounces += Bounces; }
        if (Pierces > 0) { PierceProjModifier x = p.GetComponent<PierceProjModifier>(); if (x == null) { x = p.gameObject.AddComponent<PierceProjModifier>(); x.penetration = 0; } x.penetration += Pierces; }
    }
}
public class PierceProjModifier : BraveBehaviour { public int penetration = 1; }
public class ChainLightningModifier : BraveBehaviour
{
    public GameObject LinkVFXPrefab;
    public bool CanChainToAnyProjectile;
    public bool DamagesEnemies = true;
    public bool DamagesPlayers;
    public float damagePerHit = 5f;
    public float maximumLinkDistance = 8f;
}
public class ComplexProjectileModifier : PassiveItem { public GameObject ChainLightningVFX; }

public class BeamController : BraveBehaviour
{
    public GameActor Owner;
    public Vector2 Origin;
    public Vector2 Direction;
    public bool HitsPlayers = true;
    public bool HitsEnemies = true;
    public float DamageModifier = 1f;
    public void LateUpdatePosition(Vector3 origin) { Origin = origin; }
    public void CeaseAttack() { Destroy(gameObject); }
}
