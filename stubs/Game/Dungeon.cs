// Stand-in for the game's dungeon: the floor's cells and rooms (Dungeonator), room contents
// (chests, pots, barrels, tables, shops, doors, the exit elevator), loot and the pathfinder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

namespace Dungeonator
{
    public enum CellType { WALL, FLOOR, PIT }

    public class CellData
    {
        public CellType type = CellType.WALL;
        public IntVector2 position;
        public RoomHandler parentRoom;
        public bool isOccupied;
    }

    public class CellArea
    {
        public IntVector2 basePosition;
        public IntVector2 dimensions;
        public string PrototypeRoomName;
        public PrototypeDungeonRoom.RoomCategory PrototypeRoomCategory = PrototypeDungeonRoom.RoomCategory.NORMAL;
    }

    public class DungeonData
    {
        public enum Direction { NORTH, NORTHEAST, EAST, SOUTHEAST, SOUTH, SOUTHWEST, WEST, NORTHWEST }
        public int Width, Height;
        public CellData[][] cellData;
        public List<RoomHandler> rooms = new List<RoomHandler>();

        public DungeonData(int width, int height)
        {
            Width = width; Height = height;
            cellData = new CellData[width][];
            for (int x = 0; x < width; x++)
            {
                cellData[x] = new CellData[height];
                for (int y = 0; y < height; y++) cellData[x][y] = new CellData { position = new IntVector2(x, y) };
            }
        }
        public CellData this[IntVector2 p] => CheckInBounds(p) ? cellData[p.x][p.y] : null;
        public CellData this[int x, int y] => this[new IntVector2(x, y)];
        public bool CheckInBounds(IntVector2 p) => p.x >= 0 && p.y >= 0 && p.x < Width && p.y < Height;
        public bool CheckInBoundsAndValid(IntVector2 p) => CheckInBounds(p) && cellData[p.x][p.y] != null;
        public bool CheckInBoundsAndValid(int x, int y) => CheckInBoundsAndValid(new IntVector2(x, y));
        public bool isWall(int x, int y) { var c = this[x, y]; return c == null || c.type == CellType.WALL; }
        public bool isPit(int x, int y) { var c = this[x, y]; return c != null && c.type == CellType.PIT; }
        public RoomHandler GetAbsoluteRoomFromPosition(IntVector2 p) => this[p]?.parentRoom;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator Apply()
        {
            IEnumerator carve = World.Carve(this);
            while (carve.MoveNext()) yield return carve.Current;
        }
    }

    public class RoomHandler
    {
        public enum ActiveEnemyType { All, RoomClear, RegularEnemies }
        public CellArea area = new CellArea();
        public List<RoomHandler> connectedRooms = new List<RoomHandler>();
        public bool hasEverBeenVisited;
        public bool PlayerHasTakenDamageInThisRoom;
        public bool IsSealed { get; private set; }
        private readonly List<AIActor> activeEnemies = new List<AIActor>();
        private string roomName = "room";
        public int Index;

        public RoomHandler(CellArea area, string name) { this.area = area; roomName = name; }
        public string GetRoomName() => roomName;
        public IntVector2 GetCenterCell() => area.basePosition + new IntVector2(area.dimensions.x / 2, area.dimensions.y / 2);
        public IEnumerable<IntVector2> Cells
        {
            get
            {
                for (int x = 0; x < area.dimensions.x; x++)
                    for (int y = 0; y < area.dimensions.y; y++) yield return area.basePosition + new IntVector2(x, y);
            }
        }
        public bool Contains(Vector2 p) => p.x >= area.basePosition.x && p.y >= area.basePosition.y && p.x < area.basePosition.x + area.dimensions.x && p.y < area.basePosition.y + area.dimensions.y;

        private static bool Counts(AIActor a, ActiveEnemyType type) => a != null && a.healthHaver != null && !a.healthHaver.IsDead && (type == ActiveEnemyType.All || a.IsNormalEnemy);
        public List<AIActor> GetActiveEnemies(ActiveEnemyType type) => activeEnemies.Where(a => Counts(a, type)).ToList();
        public void GetActiveEnemies(ActiveEnemyType type, ref List<AIActor> outList)
        {
            if (outList == null) outList = new List<AIActor>(); else outList.Clear();
            outList.AddRange(GetActiveEnemies(type));
        }
        public int GetActiveEnemiesCount(ActiveEnemyType type) => GetActiveEnemies(type).Count;
        public bool HasActiveEnemies(ActiveEnemyType type) => GetActiveEnemiesCount(type) > 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterEnemy(AIActor enemy)
        {
            if (!activeEnemies.Contains(enemy)) activeEnemies.Add(enemy);
            enemy.ParentRoom = this;
        }
        public void DeregisterEnemy(AIActor enemy)
        {
            activeEnemies.Remove(enemy);
            if (IsSealed && !HasActiveEnemies(ActiveEnemyType.RoomClear))
            {
                if (area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS) HandleBossClearReward();
                UnsealRoom();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SealRoom() { IsSealed = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnsealRoom() { IsSealed = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void HandleBossClearReward()
        {
            foreach (PlayerController p in GameManager.Instance.AllPlayers)
                if (p != null && p.IsGhost) p.ResurrectFromBossKill();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlaceObjectsFromLayer(int layerIndex) { World.Populate(this); }
        public void PlaceObjects() { PlaceObjectsFromLayer(0); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEntered(PlayerController p)
        {
            hasEverBeenVisited = true;
            if (!IsSealed && HasActiveEnemies(ActiveEnemyType.RoomClear)) SealRoom();
        }
    }

    public class Dungeon : MonoBehaviour
    {
        public DungeonData data;
        public string DungeonFloorName = "";

        /// <summary>Builds the floor over several frames: layout, cells, room contents, decorations, containers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator Regenerate(bool cleanup)
        {
            IEnumerator layout = World.Layout(this);
            while (layout.MoveNext()) yield return layout.Current;
            IEnumerator apply = data.Apply();
            while (apply.MoveNext()) yield return apply.Current;
            foreach (RoomHandler room in data.rooms)
            {
                room.PlaceObjects();
                var deco = new GameObject("Decorator " + room.GetRoomName()).AddComponent<SurfaceDecorator>();
                deco.transform.position = room.area.basePosition.ToVector2();
                deco.Decorate(room);
                yield return null;
            }
            foreach (RoomHandler room in data.rooms)
            {
                if (room.area.PrototypeRoomCategory != PrototypeDungeonRoom.RoomCategory.NORMAL) continue;
                var go = new GameObject("Container " + room.GetRoomName());
                go.SetActive(false);
                go.transform.position = room.GetCenterCell().ToCenterVector2() + new Vector2(0f, 2f);
                var container = go.AddComponent<DungeonPlaceableContainer>();
                container.options.Add((GameObject)World.Prefabs["Pot"]);
                container.options.Add((GameObject)World.Prefabs["Barrel"]);
                go.SetActive(true);
            }
            yield return null;
        }
    }
}

[Flags] public enum CellTypes { WALL = 1, FLOOR = 2, PIT = 4 }

public class PrototypeDungeonRoom : ScriptableObject
{
    public enum RoomCategory { CONNECTOR, HUB, NORMAL, BOSS, REWARD, SPECIAL, SECRET, ENTRANCE, EXIT }
}

public class TalkDoerLite : DungeonPlaceableBehaviour
{
    public event Action<PlayerController> Talked;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(PlayerController interactor) { Talked?.Invoke(interactor); }
}

public class Chest : DungeonPlaceableBehaviour
{
    public enum SpecialChestIdentifier { NORMAL, RAT, SECRET_RAINBOW }
    public SpecialChestIdentifier ChestIdentifier = SpecialChestIdentifier.NORMAL;
    public bool IsOpen;
    public bool IsBroken;
    public bool IsLocked;
    public bool pickedUp;
    public string openAnimName = "open";
    public List<PickupObject> contents;
    public List<PickupObject> lootTable = new List<PickupObject>();
    private bool m_isMimic;

    public void ForceUnlock() { IsLocked = false; }
    public void ForceOpen(PlayerController player) { Open(player); }

    private List<PickupObject> GenerateContents(PlayerController player, int tierShift, System.Random safeRandom)
    {
        var list = new List<PickupObject>();
        if (lootTable.Count > 0) list.Add(lootTable[safeRandom.Next(lootTable.Count)]);
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Open(PlayerController player)
    {
        if (IsOpen) return;
        IsOpen = true;
        spriteAnimator?.Play(openAnimName);
        if (contents == null) contents = GenerateContents(player, 0, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
        foreach (PickupObject item in contents)
            if (item != null) LootEngine.SpawnItem(item.gameObject, transform.position, Vector2.zero, 0f, true, false, false);
    }
}

public class MinorBreakable : BraveBehaviour
{
    public bool IsBroken;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break() { Break(Vector2.zero); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(Vector2 direction)
    {
        if (IsBroken) return;
        IsBroken = true;
        Destroy(gameObject);
    }
}

public class MajorBreakable : BraveBehaviour
{
    public bool IsDestroyed;
    public float HitPoints = 10f;
    public void ApplyDamage(float damage, Vector2 sourceDirection)
    {
        HitPoints -= damage;
        if (HitPoints <= 0f) Break(sourceDirection);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(Vector2 sourceDirection)
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        Destroy(gameObject);
    }
}

public class FlippableCover : BraveBehaviour
{
    public bool IsFlipped;
    public bool IsBroken;
    public float HitPoints = 30f;
    public tk2dSprite shadowSprite;
    public DungeonData.Direction FlipDirection;
    public void Hit(float damage)
    {
        if (!IsFlipped || IsBroken) return;
        HitPoints -= damage;
        if (HitPoints <= 0f) DestroyCover();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Flip(DungeonData.Direction flipDirection)
    {
        if (IsFlipped || IsBroken) return;
        IsFlipped = true;
        FlipDirection = flipDirection;
        // A flipped table can be shoved along.
        if (specRigidbody != null) specRigidbody.CanBePushed = true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyCover(bool fgVFX = false, IntVector2? preferredDirection = null)
    {
        if (IsBroken) return;
        IsBroken = true;
        Destroy(gameObject, 0.1f);
    }
}

public class KickableObject : DungeonPlaceableBehaviour
{
    public bool WasKicked;
    public Vector2 KickVelocity;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Kick(SpeculativeRigidbody kickerRigidbody)
    {
        WasKicked = true;
        KickVelocity = kickerRigidbody != null ? ((Vector2)transform.position - kickerRigidbody.UnitCenter).normalized * 6f : Vector2.right * 6f;
    }
    public void KickedBy(PlayerController p) { Kick(p != null ? p.specRigidbody : null); }
    private void Update()
    {
        if (KickVelocity.sqrMagnitude < 0.01f) return;
        transform.position += (Vector3)(KickVelocity * Time.deltaTime);
        KickVelocity *= 0.95f;
    }
}

public class DebrisObject : EphemeralObject
{
    public bool IsAccurateDebris;
    public bool PreventAbsorption;
    public bool PreventFallingInPits;
    public float additionalHeightBoost;
    public int bounceCount;
}

public class BlackHoleDoer : BraveBehaviour { }

public static class LootEngine
{
    public static DebrisObject DropItemWithoutInstantiating(GameObject item, Vector3 spawnPosition, Vector2 spawnDirection, float force,
        bool overrideHeightBoost = false, bool doDefaultItemPoof = false, bool disablePostprocessing = false, bool disableHeightBoost = false)
    {
        item.transform.position = spawnPosition + (Vector3)(spawnDirection.normalized * Mathf.Min(force, 2f) * 0.25f);
        return item.GetComponent<DebrisObject>() ?? item.AddComponent<DebrisObject>();
    }
    public static DebrisObject SpawnItem(GameObject item, Vector3 spawnPosition, Vector2 spawnDirection, float force,
        bool invalidUntilGrounded = true, bool doDefaultItemPoof = false, bool disableHeightBoost = false)
    {
        var go = (GameObject)UnityEngine.Object.Instantiate(item, spawnPosition, Quaternion.identity);
        return DropItemWithoutInstantiating(go, spawnPosition, spawnDirection, force);
    }
    public static void GivePrefabToPlayer(GameObject item, PlayerController player) => TryGivePrefabToPlayer(item, player);
    public static bool TryGivePrefabToPlayer(GameObject item, PlayerController player, bool ignoreGunCount = false)
    {
        if (item == null || player == null) return false;
        Gun gun = item.GetComponent<Gun>();
        if (gun != null) { player.inventory.AddGunToInventory(gun, true); return true; }
        var clone = item.IsPrefab ? (GameObject)UnityEngine.Object.Instantiate(item) : item;
        clone.transform.SetParent(player.transform, false);
        PassiveItem passive = clone.GetComponent<PassiveItem>();
        if (passive != null) { passive.PickedUp = true; passive.Owner = player; player.passiveItems.Add(passive); clone.GetComponent<OrbitalItem>()?.GiveTo(player); clone.GetComponent<CompanionItem>()?.GiveTo(player); return true; }
        PlayerItem active = clone.GetComponent<PlayerItem>();
        if (active != null) { active.PickedUp = true; active.LastOwner = player; player.activeItems.Add(active); return true; }
        return false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnCurrency(Vector2 centerPoint, int amountToDrop, bool isMetaCurrency, Vector2? direction, float? angleSpread, float startingZForce = 4f, float startingHeight = 0.05f)
    {
        if (!GameManager.HasInstance || GameManager.Instance.PrimaryPlayer == null || isMetaCurrency) return;
        GameManager.Instance.PrimaryPlayer.carriedConsumables.Currency += amountToDrop;
    }
}

public class BaseShopController : DungeonPlaceableBehaviour
{
    public enum ShopState { Default, Hostile, RefuseService, PreTeleportAway, TeleportAway, Gone }
    private ShopState state;
    protected TalkDoerLite m_shopkeep;
    public void SetShopkeep(TalkDoerLite keeper) { m_shopkeep = keeper; }
    public ShopState State
    {
        get => state;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => state = value;
    }
    public void SeeProjectile(Projectile p) => OnProjectileCreated(p);
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnProjectileCreated(Projectile p)
    {
        if (p != null && p.Owner is PlayerController && Vector2.Distance(p.transform.position, transform.position) < 6f) State = ShopState.Hostile;
    }
}

public class ShopItemController : BraveBehaviour
{
    public PickupObject item;
    public int CurrentPrice = 10;
    public bool Acquired;
    protected BaseShopController m_baseParentShop;
    public void SetShop(BaseShopController shop) { m_baseParentShop = shop; }
    public void ForceOutOfStock() { Acquired = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(PlayerController player)
    {
        if (Acquired || player.carriedConsumables.Currency < CurrentPrice) return;
        player.carriedConsumables.Currency -= CurrentPrice;
        Acquired = true;
        if (item != null) LootEngine.TryGivePrefabToPlayer(item.gameObject, player);
        player.HandleItemPurchased(this);
    }
}

public class ElevatorDepartureController : DungeonPlaceableBehaviour
{
    public GameObject elevatorFloor;
}

public class DungeonDoorController : DungeonPlaceableBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetDistanceToPlayer(SpeculativeRigidbody playerRigidbody)
        => playerRigidbody != null ? Vector2.Distance(playerRigidbody.UnitCenter, transform.position) : float.MaxValue;
}

public class DungeonPlaceableContainer : MonoBehaviour
{
    public List<GameObject> options = new List<GameObject>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (options.Count == 0) return;
        GameObject pick = options[UnityEngine.Random.Range(0, options.Count)];
        var go = (GameObject)Instantiate(pick, transform.position, Quaternion.identity);
        go.transform.SetParent(transform.parent, true);
    }
}

public class SurfaceDecorator : BraveBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Decorate(RoomHandler room) { World.Decorate(room); }
}

public class Minimap : MonoBehaviour
{
    public static Minimap Instance { get; private set; }
    private void Awake() { Instance = this; }
    public static void Ensure() { if (Instance == null) new GameObject("Minimap").AddComponent<Minimap>(); }
}

namespace Pathfinding
{
    public class Path
    {
        public LinkedList<IntVector2> Positions = new LinkedList<IntVector2>();
        public int Count => Positions.Count;
    }

    /// <summary>Breadth-first search over the floor's cells.</summary>
    public class Pathfinder
    {
        public static Pathfinder Instance { get; private set; }
        public static bool HasInstance => Instance != null && GameManager.HasInstance && GameManager.Instance.Dungeon != null;
        public static void Create() { Instance = new Pathfinder(); }

        public bool GetPath(IntVector2 start, IntVector2 end, ref Path path, IntVector2? clearance = null, CellTypes passableCellTypes = CellTypes.FLOOR,
            object cellCostCallback = null, ICollection<IntVector2> excludedPositions = null, bool canPassOccupied = false)
        {
            DungeonData data = GameManager.Instance.Dungeon.data;
            bool Passable(IntVector2 c)
            {
                CellData cell = data[c];
                if (cell == null) return false;
                return (cell.type == CellType.FLOOR && (passableCellTypes & CellTypes.FLOOR) != 0) || (cell.type == CellType.PIT && (passableCellTypes & CellTypes.PIT) != 0);
            }
            if (!Passable(start) || !Passable(end)) return false;
            var from = new Dictionary<IntVector2, IntVector2> { [start] = start };
            var queue = new Queue<IntVector2>();
            queue.Enqueue(start);
            IntVector2[] steps = { new IntVector2(1, 0), new IntVector2(-1, 0), new IntVector2(0, 1), new IntVector2(0, -1) };
            while (queue.Count > 0)
            {
                IntVector2 c = queue.Dequeue();
                if (c == end)
                {
                    path = new Path();
                    for (IntVector2 p = end; p != start; p = from[p]) path.Positions.AddFirst(p);
                    return true;
                }
                foreach (IntVector2 s in steps)
                {
                    IntVector2 n = c + s;
                    if (from.ContainsKey(n) || !Passable(n) || (excludedPositions != null && excludedPositions.Contains(n))) continue;
                    from[n] = c;
                    queue.Enqueue(n);
                }
            }
            return false;
        }
    }
}
