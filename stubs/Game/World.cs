// Stand-in for the game's scenes and content, made in code: the managers that live for the whole
// game, the prefabs (characters, guns, bullets, enemies, items, effects), the title screen, the
// Breach with its character flags, and the floors, built from the run seed and the floor's name
// so that two games with the same seed build the same rooms and contents in the same order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dungeonator;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

/// <summary>
/// Boot has to run once before anything else. It hooks scene loading, resource lookup and level
/// requests, fills Prefabs and Items, parents the manager objects under one root, and then loads
/// the title. A level request turns "title" and "foyer" into their scene names and loads that scene
/// 0.1 seconds later. OnSceneLoaded then clears the current Dungeon and builds one of three things:
/// the title menu, the Breach, or a floor. A floor is generated in a coroutine, and after that the
/// players are warped to the first room's centre. Layout reseeds Unity's shared random generator
/// with the run seed XORed with StableHash of the floor name, so every later Random call in Layout,
/// Carve, Populate and Decorate depends on both that seed and the order of those calls. Interact
/// picks the nearest eligible object within 1.6 units and acts according to its type; guns,
/// consumables and other pickups each take a different path.
/// </summary>
public static class World
{
    public const string TitleScene = "tt_title";
    public const string BreachScene = "tt_foyer";
    private static readonly string[] Floors = { "tt_castle", "tt_sewer", "tt_gungeon", "tt_mines", "tt_catacombs", "tt_forge" };
    public static readonly Dictionary<string, UnityEngine.Object> Prefabs = new Dictionary<string, UnityEngine.Object>();
    public static readonly List<PickupObject> Items = new List<PickupObject>();
    private static string pendingFloor;
    /// <summary>Where a character picked in the Breach stands: just below the Cultist.</summary>
    private static readonly Vector3 BreachSpawn = new Vector3(12f, 8f, 0f);

    public static string FloorName(int index) => Floors[Mathf.Clamp(index - 1, 0, Floors.Length - 1)];

    public static void Boot()
    {
        Engine.SceneLoaded += OnSceneLoaded;
        Engine.ResourceLoader = path => Prefabs.TryGetValue(path, out var o) ? o : null;
        GameManager.LevelRequested += OnLevelRequested;
        MakePrefabs();
        var root = new GameObject("_GameManager");
        root.AddComponent<GameManager>();
        foreach (Type t in new[] { typeof(Pixelator), typeof(PhysicsEngine), typeof(InControlInputAdapter), typeof(BraveInput), typeof(GameCursorController), typeof(AmmonomiconController), typeof(GameUIRoot), typeof(SteamManager) })
            new GameObject(t.Name, t).transform.SetParent(root.transform, false);
        // The second local player's input, for a co-op partner.
        var second = new GameObject("BraveInput 2", typeof(BraveInput));
        second.transform.SetParent(root.transform, false);
        second.GetComponent<BraveInput>().Register(1);
        var camera = new GameObject("Main Camera", typeof(Camera), typeof(CameraController));
        camera.transform.SetParent(root.transform, false);
        GameManager.Instance.MainCameraController = camera.GetComponent<CameraController>();
        BuildPauseMenu(root.transform);
        Pathfinding.Pathfinder.Create();
        Foyer.SpawnCharacter = SpawnCharacter;
        GameStatsManager.Load();
        Engine.LoadScene(TitleScene);
    }

    // ------------------------------------------------------------ prefabs

    private static T Prefab<T>(string name) where T : Component
    {
        GameObject go = Engine.Prefab(name);
        Prefabs[name] = go;
        return go.AddComponent<T>();
    }

    private static tk2dSpriteCollectionData collection;

    private static tk2dSprite AddSprite(GameObject owner, string name)
    {
        var child = name == null ? owner : new GameObject(name);
        if (name != null) child.transform.SetParent(owner.transform, false);
        var s = child.AddComponent<tk2dSprite>();
        child.AddComponent<MeshRenderer>().material = new Material(Shader.Find("tk2d/BlendVertexColor")) { mainTexture = new Texture2D(1, 1) };
        s.Collection = collection;
        return s;
    }

    private static tk2dSpriteAnimation Library(string name, params string[] clips)
    {
        var go = Engine.Prefab(name + " Animation");
        var lib = go.AddComponent<tk2dSpriteAnimation>();
        lib.name = name;
        lib.clips = clips.Select((c, i) => new tk2dSpriteAnimationClip
        {
            name = c,
            frames = Enumerable.Range(0, 4).Select(f => new tk2dSpriteAnimationFrame { spriteCollection = collection, spriteId = (i * 4 + f) % collection.Count }).ToArray()
        }).ToArray();
        return lib;
    }

    private static Projectile Bullet(string name, float damage, float speed)
    {
        var p = Prefab<Projectile>(name);
        p.gameObject.AddComponent<SpeculativeRigidbody>();
        AddSprite(p.gameObject, name + " Sprite");
        p.baseData = new ProjectileData { damage = damage, speed = speed, range = 30f };
        return p;
    }

    private static T Item<T>(string name, PickupObject.ItemQuality quality) where T : PickupObject
    {
        var item = Prefab<T>(name);
        item.itemName = name;
        item.quality = quality;
        item.PickupObjectId = Items.Count;
        item.gameObject.AddComponent<SpeculativeRigidbody>();
        AddSprite(item.gameObject, null).spriteId = Items.Count;
        Items.Add(item);
        return item;
    }

    private static Gun Gun(string name, Projectile bullet, int clip, float cooldown)
    {
        var gun = Item<Gun>(name, PickupObject.ItemQuality.D);
        gun.singleModule = new ProjectileModule { projectiles = { bullet }, numberOfShotsInClip = clip, cooldownTime = cooldown };
        gun.ClipShotsRemaining = clip;
        return gun;
    }

    private static void MakePrefabs()
    {
        Engine.MakingPrefabs++;
        try
        {
            collection = new GameObject("Sprites").AddComponent<tk2dSpriteCollectionData>();
            collection.name = "SpriteCollection";
            // Every sprite in this collection points at one blank 64 by 64 texture, so nothing
            // drawn here shows any art, unlike the game's own sprite collections, whose atlases
            // hold drawn sprites.
            var sheet = new Material(Shader.Find("tk2d/BlendVertexColor")) { mainTexture = new Texture2D(64, 64) { name = "atlas0" } };
            collection.spriteDefinitions = Enumerable.Range(0, 64).Select(i => new tk2dSpriteDefinition { name = "sprite_" + i, material = sheet }).ToArray();

            Projectile basic = Bullet("BasicBullet", 5f, 18f);
            Projectile pellet = Bullet("Pellet", 3f, 16f);
            Projectile orbiter = Bullet("OrbitBullet", 4f, 10f);
            orbiter.gameObject.AddComponent<BounceProjModifier>().numberOfBounces = 2;
            orbiter.OverrideMotionModule = new OrbitProjectileMotionModule();
            Projectile helix = Bullet("HelixBullet", 4f, 14f);
            helix.OverrideMotionModule = new HelixProjectileMotionModule();
            helix.statusEffectsToApply.Add(new GameActorFireEffect { effectIdentifier = "fire", duration = 3f });
            Projectile enemyBullet = Bullet("EnemyBullet", 0.25f, 8f);
            Projectile beam = Bullet("BeamBullet", 1f, 30f);
            beam.gameObject.AddComponent<BeamController>();

            Gun sidearm = Gun("Sidearm", basic, 8, 0.25f);
            sidearm.InfiniteAmmo = true;
            Gun("Shotgun", pellet, 4, 0.6f).gameObject.AddComponent<PierceProjModifier>();
            Gun("Orbiter", orbiter, 10, 0.3f).gameObject.AddComponent<BounceProjModifier>();
            Gun("Helix Gun", helix, 12, 0.2f);
            Item<BulletItem>("Homing Bullets", PickupObject.ItemQuality.C).Homing = true;
            var cookie = Item<HealPlayerItem>("Heal Cookie", PickupObject.ItemQuality.C);
            cookie.DoesRevive = true;
            var decoy = Item<SpawnObjectPlayerItem>("Decoy", PickupObject.ItemQuality.C);
            decoy.objectToSpawn = Engine.Prefab("Decoy Object");
            decoy.objectToSpawn.AddComponent<DebrisObject>();
            AddSprite(decoy.objectToSpawn, "Decoy Sprite");
            Item<BulletItem>("Ghost Bullets", PickupObject.ItemQuality.D).Pierces = 1;
            Item<PassiveItem>("Master Round", PickupObject.ItemQuality.SPECIAL);
            var lead = Item<BulletItem>("Irradiated Lead", PickupObject.ItemQuality.D);
            lead.Tint = new Color(0.2f, 1f, 0.2f, 0.6f);
            lead.SpriteId = 40;
            Item<AmmoPickup>("Ammo", PickupObject.ItemQuality.SPECIAL);
            var stone = Engine.Prefab("Guon Stone Orbital");
            AddSprite(stone, null);
            Item<PassiveItem>("Guon Stone", PickupObject.ItemQuality.D).gameObject.AddComponent<OrbitalItem>().OrbitalPrefab = stone;
            var follower = Engine.Prefab("Junk Follower");
            AddSprite(follower, null);
            var junk = Item<PassiveItem>("Junk Buddy", PickupObject.ItemQuality.C).gameObject.AddComponent<OrbitalItem>();
            junk.OrbitalPrefab = follower;
            junk.Follower = true;

            MakeEnemy("BulletKin", "e0000001", 15f, enemyBullet, false);
            MakeEnemy("Gatling Boss", "b0000001", 60f, enemyBullet, true);
            AIActor dog = MakeEnemy("Dog", "c0000001", 10f, null, false);
            dog.IsNormalEnemy = false;
            dog.gameObject.AddComponent<CompanionController>().CanBePet = true;
            dog.BulletPrefab = basic.gameObject;
            Item<PassiveItem>("Dog Whistle", PickupObject.ItemQuality.C).gameObject.AddComponent<CompanionItem>().CompanionGuid = dog.EnemyGuid;
            Item<BulletItem>("Bouncy Bullets", PickupObject.ItemQuality.D).Bounces = 1;
            Gun("Beam Gun", beam, 100, 0.05f);
            PickupObjectDatabase.Create(Items);

            foreach (PlayableCharacters c in new[] { PlayableCharacters.Pilot, PlayableCharacters.Convict, PlayableCharacters.Soldier, PlayableCharacters.Guide, PlayableCharacters.CoopCultist })
                MakeCharacter(c, sidearm);

            AddSprite(Prefab<MinorBreakable>("Pot").gameObject, "Pot Sprite").gameObject.transform.parent.gameObject.AddComponent<SpeculativeRigidbody>();
            AddSprite(Prefab<MajorBreakable>("Barrel").gameObject, "Barrel Sprite").gameObject.transform.parent.gameObject.AddComponent<SpeculativeRigidbody>();
            Prefabs["Global VFX/BlankVFX"] = Engine.Prefab("BlankVFX");
            Prefabs["Global VFX/BlankVFX_Ghost"] = Engine.Prefab("BlankVFX_Ghost");
        }
        finally { Engine.MakingPrefabs--; }
    }

    private static AIActor MakeEnemy(string name, string guid, float health, Projectile bullet, bool boss)
    {
        AIActor a = Prefab<AIActor>(name);
        a.EnemyGuid = guid;
        a.ActorName = name;
        a.BulletPrefab = bullet != null ? bullet.gameObject : null;
        a.gameObject.AddComponent<SpeculativeRigidbody>();
        HealthHaver h = a.gameObject.AddComponent<HealthHaver>();
        h.SetHealthMaximum(health);
        h.ForceSetCurrentHealth(health);
        h.IsBoss = boss;
        a.gameObject.AddComponent<AIAnimator>();
        var spec = a.gameObject.AddComponent<BehaviorSpeculator>();
        if (bullet != null) spec.AttackBehaviors.Add(new ShootGunBehavior { Cooldown = boss ? 1f : 4f });
        AddSprite(a.gameObject, name + " Sprite");
        a.gameObject.AddComponent<tk2dSpriteAnimator>().Library = Library(name, "idle", "run", "pet", "attack");
        EnemyDatabase.Entries[guid] = a;
        return a;
    }

    private static void MakeCharacter(PlayableCharacters who, Gun startingGun)
    {
        string path = CharacterSelectController.GetCharacterPathFromIdentity(who);
        PlayerController p = Prefab<PlayerController>(path);
        p.characterIdentity = who;
        p.ActorName = who.ToString();
        // A player shoves flipped tables.
        p.gameObject.AddComponent<SpeculativeRigidbody>().CanPush = true;
        HealthHaver h = p.gameObject.AddComponent<HealthHaver>();
        h.SetHealthMaximum(6f);
        h.ForceSetCurrentHealth(6f);
        p.stats = p.gameObject.AddComponent<PlayerStats>();
        var start = p.gameObject.AddComponent<PlayerStartingGun>();
        start.Gun = startingGun;
        // The Guide comes with his dog.
        if (who == PlayableCharacters.Guide) start.Item = Items.First(i => i.name == "Dog Whistle");
        // The co-op Cultist brings a cookie that revives a fallen partner.
        if (who == PlayableCharacters.CoopCultist) start.Item = Items.First(i => i.name == "Heal Cookie");
        tk2dSprite sprite = AddSprite(p.gameObject, "PlayerSprite");
        // The player shader's tint properties, at rest.
        sprite.renderer.sharedMaterial.SetVector("_SpecialFlags", Vector4.zero);
        sprite.renderer.sharedMaterial.SetColor("_FlatColor", new Color(0f, 0f, 0f, 0f));
        sprite.renderer.sharedMaterial.SetColor("_OverrideColor", new Color(0f, 0f, 0f, 0f));
        var flame = Engine.Prefab("Flame");
        AddSprite(flame, null);
        p.stats.OnFireSourceEffect.FlameVfx.Add(flame);
        sprite.gameObject.AddComponent<tk2dSpriteAnimator>().Library = Library(who + "Animation", "idle_front", "idle", "run_down", "run_up", "dodge", "pet", "ghost_idle", "ghost_revive", "death");
        p.AlternateCostumeLibrary = Library(who + "AltAnimation", "idle_front", "idle", "run_down", "run_up", "dodge");
        var shadow = new GameObject("PlayerShadow");
        shadow.transform.SetParent(p.transform, false);
        AddSprite(shadow, "ShadowSprite");
        p.ShadowObject = shadow;
        p.minimapIconPrefab = Engine.Prefab(who + " Map Icon");
        AddSprite(p.minimapIconPrefab, "Icon");
    }

    /// <summary>The Breach's pick: a fresh character from its prefab, as the game's own select does.</summary>
    private static PlayerController SpawnCharacter(FoyerCharacterSelectFlag flag)
    {
        var prefab = BraveResources.Load(flag.CharacterPrefabPath, ".prefab") as GameObject;
        if (prefab == null) return null;
        var go = (GameObject)UnityEngine.Object.Instantiate(prefab, BreachSpawn, Quaternion.identity);
        UnityEngine.Object.DontDestroyOnLoad(go);
        PlayerController p = go.GetComponent<PlayerController>();
        p.ResetForNewRun();
        return p;
    }

    // ------------------------------------------------------------ loading

    private static void OnLevelRequested(GameManager gm, string what)
    {
        string scene = what == "title" ? TitleScene : what == "foyer" ? BreachScene : what;
        pendingFloor = scene;
        Engine.Later(0.1f, () => Engine.LoadScene(scene));
    }

    private static void OnSceneLoaded(string scene)
    {
        GameManager gm = GameManager.Instance;
        gm.Dungeon = null;
        if (scene == TitleScene)
        {
            if (SaveManager.TargetSaveSlot.HasValue)
            {
                SaveManager.CurrentSaveSlot = SaveManager.TargetSaveSlot.Value;
                SaveManager.TargetSaveSlot = null;
                GameStatsManager.Load();
            }
            foreach (PlayerController p in gm.AllPlayers) UnityEngine.Object.Destroy(p.gameObject);
            gm.PrimaryPlayer = null;
            gm.SecondaryPlayer = null;
            BuildTitle();
            gm.LevelLoaded(scene, false);
        }
        else if (scene == BreachScene)
        {
            BuildBreach();
            gm.LevelLoaded(scene, true);
        }
        else
        {
            var d = new GameObject("Dungeon_" + scene).AddComponent<Dungeon>();
            d.DungeonFloorName = scene;
            gm.Dungeon = d;
            d.StartCoroutine(BuildFloor(d, scene, gm.CurrentRunSeed));
        }
    }

    private static IEnumerator BuildFloor(Dungeon d, string scene, int seed)
    {
        IEnumerator build = d.Regenerate(true);
        while (build.MoveNext()) yield return build.Current;
        GameManager gm = GameManager.Instance;
        Minimap.Ensure();
        RoomHandler entrance = d.data.rooms[0];
        Vector2 start = entrance.GetCenterCell().ToCenterVector2();
        foreach (PlayerController p in gm.AllPlayers)
        {
            p.WarpToPoint(start + new Vector2(p.PlayerIDX, 0f));
            foreach (AIActor pet in p.companions) if (pet != null) pet.transform.position = p.CenterPosition + Vector2.left * 1.5f;
            p.LevelToLoadOnPitfall = "";
        }
        gm.LevelLoaded(scene, false);
    }

    // ------------------------------------------------------------ title, Breach, pause menu

    private static dfButton Button(dfControl parent, string text, float y)
    {
        dfButton b = parent.AddControl<dfButton>();
        b.name = text;
        b.Text = text;
        b.RelativePosition = new Vector3(0f, y, 0f);
        return b;
    }

    private static void BuildTitle()
    {
        var menu = new GameObject("MainMenu", typeof(dfGUIManager));
        dfControl panel = menu.AddComponent<dfControl>();
        MainMenuFoyerController title = menu.AddComponent<MainMenuFoyerController>();
        title.NewGameButton = Button(panel, "NEW GAME", 0f);
        title.ContinueGameButton = Button(panel, "CONTINUE", 40f);
        title.ContinueGameButton.IsVisible = false;
        title.ControlsButton = Button(panel, "OPTIONS", 80f);
        title.XboxLiveButton = Button(panel, "XBOX LIVE", 120f);
        title.XboxLiveButton.IsVisible = false;
        title.QuitGameButton = Button(panel, "QUIT", 160f);
        title.NewGameButton.Click += (c, e) => GameManager.Instance.LoadCharacterSelect();
        title.QuitGameButton.Click += (c, e) => Application.Quit();
    }

    private static void BuildPauseMenu(Transform root)
    {
        var go = new GameObject("PauseMenu", typeof(dfGUIManager));
        go.SetActive(false);
        go.transform.SetParent(root, false);
        dfControl panel = go.AddComponent<dfControl>();
        panel.IsVisible = false;
        PauseMenuController pause = go.AddComponent<PauseMenuController>();
        PauseMenuController.Instance = pause;
        Button(panel, "RESUME", 0f).Click += (c, e) => GameManager.Instance.Unpause();
        pause.OptionsButton = Button(panel, "OPTIONS", 40f);
        pause.ExitToMainMenuButton = Button(panel, "#EXIT_COOP", 80f);
        pause.ExitToMainMenuButton.Click += (c, e) => pause.ExitClicked(c, e);
        Button(panel, "QUIT TO TITLE", 120f).Click += (c, e) => { GameManager.Instance.Unpause(); GameManager.Instance.ClearActiveGameData(false, true); GameManager.LevelRequestTitle(); };
    }

    private static void BuildBreach()
    {
        GameManager gm = GameManager.Instance;
        if (gm.PrimaryPlayer == null) gm.IsSelectingCharacter = true;
        else gm.PrimaryPlayer.WarpToPoint(BreachSpawn);
        var data = new DungeonData(24, 16);
        var area = new CellArea { basePosition = new IntVector2(1, 1), dimensions = new IntVector2(22, 14), PrototypeRoomName = "Breach" };
        var room = new RoomHandler(area, "Breach");
        data.rooms.Add(room);
        foreach (IntVector2 c in room.Cells) { data[c].type = CellType.FLOOR; data[c].parentRoom = room; }
        var floor = new GameObject("Base_Foyer").AddComponent<Dungeon>();
        floor.DungeonFloorName = BreachScene;
        floor.data = data;
        gm.Dungeon = floor;
        int x = 3;
        foreach (PlayableCharacters who in new[] { PlayableCharacters.Pilot, PlayableCharacters.Convict, PlayableCharacters.Soldier, PlayableCharacters.Guide, PlayableCharacters.CoopCultist })
        {
            bool cultist = who == PlayableCharacters.CoopCultist;
            var go = new GameObject(cultist ? "FoyerCharacter_Cultist" : "FoyerCharacter_" + who);
            go.transform.position = cultist ? BreachSpawn + new Vector3(0.5f, 1.5f, 0f) : new Vector3(x, 12f, 0f);
            x += 4;
            var flag = go.AddComponent<FoyerCharacterSelectFlag>();
            flag.CharacterPrefabPath = CharacterSelectController.GetCharacterPathFromIdentity(who);
            flag.IsCoopCharacter = cultist;
            go.AddComponent<CharacterSelectIdleDoer>();
            AddSprite(go, "Flag Sprite");
            if (!cultist) continue;
            go.AddComponent<TalkDoerLite>();
            var fsm = go.AddComponent<PlayMakerFSM>();
            var state = new FsmState(fsm.Fsm) { Name = "Talk" };
            fsm.Fsm.States = new[] { state };
            fsm.Fsm.GameObject = go;
            var coop = new ChangeCoopMode { TargetCoopMode = true, PlayerPrefabPath = flag.CharacterPrefabPath };
            coop.Init(state);
            fsm.Actions.Add(coop);
        }
        var exit = new GameObject("Breach Elevator").AddComponent<ElevatorDepartureController>();
        exit.transform.position = new Vector3(12f, 2f, 0f);
        exit.elevatorFloor = new GameObject("Elevator Floor");
        exit.elevatorFloor.transform.SetParent(exit.transform, false);
        new GameObject("Foyer").AddComponent<Foyer>();
    }

    // ------------------------------------------------------------ floors

    /// <summary>The floor's layout, from the run seed and the floor's name.</summary>
    public static IEnumerator Layout(Dungeon d)
    {
        string scene = d.DungeonFloorName;
        UnityEngine.Random.InitState(GameManager.Instance.CurrentRunSeed ^ StableHash(scene));
        int rooms = UnityEngine.Random.Range(4, 7);
        // A floor the player has seen its secret of gets one more room (read from the save, as the game's own floors do).
        if (GameStatsManager.Instance.GetFlag(GungeonFlags.SHOP_HAS_MET_BEETLE)) rooms++;
        // A turbo-mode run has one room more.
        if (GameStatsManager.Instance.isTurboMode) rooms++;
        var areas = new List<CellArea>();
        int x = 2;
        for (int i = 0; i < rooms + 2; i++)
        {
            int w = UnityEngine.Random.Range(9, 15), h = UnityEngine.Random.Range(8, 12);
            var category = i == 0 ? PrototypeDungeonRoom.RoomCategory.ENTRANCE : i == rooms + 1 ? PrototypeDungeonRoom.RoomCategory.EXIT
                : i == rooms ? PrototypeDungeonRoom.RoomCategory.BOSS : PrototypeDungeonRoom.RoomCategory.NORMAL;
            areas.Add(new CellArea { basePosition = new IntVector2(x, 2), dimensions = new IntVector2(w, h), PrototypeRoomCategory = category, PrototypeRoomName = scene + "_" + category + "_" + i });
            x += w + 3;
            yield return null;
        }
        d.data = new DungeonData(x + 2, 16);
        for (int i = 0; i < areas.Count; i++)
        {
            var room = new RoomHandler(areas[i], areas[i].PrototypeRoomName) { Index = i };
            if (i > 0) { room.connectedRooms.Add(d.data.rooms[i - 1]); d.data.rooms[i - 1].connectedRooms.Add(room); }
            d.data.rooms.Add(room);
        }
    }

    public static int StableHash(string s) { unchecked { int h = 17; foreach (char c in s) h = h * 31 + c; return h; } }

    /// <summary>Carves the rooms, the corridors between them and a few pits.</summary>
    public static IEnumerator Carve(DungeonData data)
    {
        foreach (RoomHandler room in data.rooms)
        {
            foreach (IntVector2 c in room.Cells) { data[c].type = CellType.FLOOR; data[c].parentRoom = room; }
            if (room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.NORMAL || room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.ENTRANCE)
            {
                IntVector2 pit = room.area.basePosition + new IntVector2(UnityEngine.Random.Range(1, room.area.dimensions.x - 1), room.area.dimensions.y - 2);
                data[pit].type = CellType.PIT;
            }
            yield return null;
        }
        for (int i = 1; i < data.rooms.Count; i++)
        {
            CellArea a = data.rooms[i - 1].area, b = data.rooms[i].area;
            for (int cx = a.basePosition.x + a.dimensions.x; cx < b.basePosition.x; cx++)
                for (int cy = 5; cy < 9; cy++) { data[cx, cy].type = CellType.FLOOR; data[cx, cy].parentRoom = data.rooms[i]; }
        }
    }

    private static T Place<T>(string name, RoomHandler room, Vector2 at) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<SpeculativeRigidbody>();
        AddSprite(go, name + " Sprite");
        return go.AddComponent<T>();
    }

    private static Vector2 Spot(RoomHandler room)
        => room.area.basePosition.ToVector2() + new Vector2(UnityEngine.Random.Range(2, room.area.dimensions.x - 2) + 0.5f, UnityEngine.Random.Range(2, room.area.dimensions.y - 3) + 0.5f);

    /// <summary>A room's contents: enemies, chests, the shop, tables, pots and barrels.</summary>
    public static void Populate(RoomHandler room)
    {
        var category = room.area.PrototypeRoomCategory;
        if (category == PrototypeDungeonRoom.RoomCategory.NORMAL || category == PrototypeDungeonRoom.RoomCategory.BOSS)
        {
            int n = category == PrototypeDungeonRoom.RoomCategory.BOSS ? 1 : UnityEngine.Random.Range(2, 4);
            for (int i = 0; i < n; i++)
            {
                var prefab = (GameObject)Prefabs[category == PrototypeDungeonRoom.RoomCategory.BOSS ? "Gatling Boss" : "BulletKin"];
                var go = (GameObject)UnityEngine.Object.Instantiate(prefab, Spot(room), Quaternion.identity);
                room.RegisterEnemy(go.GetComponent<AIActor>());
            }
            var table = Place<FlippableCover>("Table", room, Spot(room));
            table.shadowSprite = AddSprite(table.gameObject, "Table Shadow");
            Place<MajorBreakable>("Barrel", room, Spot(room));
            Place<KickableObject>("Kick Barrel", room, Spot(room));
        }
        if (category == PrototypeDungeonRoom.RoomCategory.ENTRANCE || category == PrototypeDungeonRoom.RoomCategory.EXIT)
        {
            bool entrance = category == PrototypeDungeonRoom.RoomCategory.ENTRANCE;
            var chest = Place<Chest>("Chest", room, entrance ? room.GetCenterCell().ToCenterVector2() + new Vector2(1.5f, 0f) : Spot(room));
            chest.gameObject.AddComponent<tk2dSpriteAnimator>();
            // The first chest always holds the decoy; the others anything.
            if (entrance) chest.lootTable.Add(Items.First(i => i.name == "Decoy"));
            else chest.lootTable.AddRange(Items.Where(i => i.quality >= PickupObject.ItemQuality.COMMON));
        }
        if (category == PrototypeDungeonRoom.RoomCategory.ENTRANCE && room.Index == 0)
        {
            var shop = Place<BaseShopController>("Shop", room, room.area.basePosition.ToVector2() + new Vector2(2.5f, room.area.dimensions.y - 2.5f));
            var keeper = Place<TalkDoerLite>("Shopkeep", room, shop.transform.position + Vector3.up);
            shop.SetShopkeep(keeper);
            for (int i = 0; i < 2; i++)
            {
                var item = Place<ShopItemController>("Shop Item " + i, room, shop.transform.position + new Vector3(2f + i * 1.5f, 0f, 0f));
                item.item = Items[1 + i];
                item.SetShop(shop);
            }
        }
        if (category == PrototypeDungeonRoom.RoomCategory.EXIT)
        {
            var exit = Place<ElevatorDepartureController>("Exit Elevator", room, room.GetCenterCell().ToCenterVector2());
            exit.elevatorFloor = new GameObject("Elevator Floor");
            exit.elevatorFloor.transform.SetParent(exit.transform, false);
        }
    }

    /// <summary>The player's interact button: the nearest thing within reach.</summary>
    public static void Interact(PlayerController p)
    {
        Vector2 at = p.CenterPosition;
        Component best = null;
        float bestD = 1.6f;
        void Consider(Component c) { if (c == null) return; float dd = Vector2.Distance(c.transform.position, at); if (dd < bestD) { bestD = dd; best = c; } }
        foreach (var c in UnityEngine.Object.FindObjectsOfType<Chest>()) if (!c.IsOpen) Consider(c);
        foreach (var t in UnityEngine.Object.FindObjectsOfType<FlippableCover>()) if (!t.IsFlipped && !t.IsBroken) Consider(t);
        foreach (var k in UnityEngine.Object.FindObjectsOfType<KickableObject>()) Consider(k);
        foreach (var t in UnityEngine.Object.FindObjectsOfType<TalkDoerLite>()) Consider(t);
        foreach (var s in UnityEngine.Object.FindObjectsOfType<ShopItemController>()) if (!s.Acquired) Consider(s);
        foreach (var e in UnityEngine.Object.FindObjectsOfType<ElevatorDepartureController>()) Consider(e);
        foreach (var i in UnityEngine.Object.FindObjectsOfType<PickupObject>()) if (i.transform.parent == null && !(i is Gun g && g.CurrentOwner != null) && !i.IsBeingSold) Consider(i);
        switch (best)
        {
            case Chest c: c.ForceOpen(p); break;
            case FlippableCover t:
                Vector2 dir = (Vector2)t.transform.position - at;
                t.Flip(Mathf.Abs(dir.x) > Mathf.Abs(dir.y) ? (dir.x > 0 ? DungeonData.Direction.EAST : DungeonData.Direction.WEST) : (dir.y > 0 ? DungeonData.Direction.NORTH : DungeonData.Direction.SOUTH));
                break;
            case KickableObject k: k.KickedBy(p); break;
            case TalkDoerLite t: t.Interact(p); break;
            case ShopItemController s: s.Interact(p); break;
            case ElevatorDepartureController e:
                GameManager gm = GameManager.Instance;
                if (gm.IsFoyer) Foyer.Instance?.OnDepartedFoyer();
                gm.DelayedLoadNextLevel(0.5f);
                break;
            case Gun g: g.Pickup(p); break;
            case PickupObject i: PickUp(i, p); break;
        }
    }

    private static void PickUp(PickupObject item, PlayerController p)
    {
        switch (item)
        {
            case CurrencyPickup c: p.carriedConsumables.Currency += c.currencyValue; UnityEngine.Object.Destroy(c.gameObject); break;
            case HealthPickup h: p.healthHaver.ForceSetCurrentHealth(p.healthHaver.GetCurrentHealth() + h.healAmount); UnityEngine.Object.Destroy(h.gameObject); break;
            case AmmoPickup a: a.pickedUp = true; if (p.CurrentGun != null) p.CurrentGun.ammo = p.CurrentGun.AdjustedMaxAmmo; UnityEngine.Object.Destroy(a.gameObject); break;
            default:
                var debris = item.GetComponent<DebrisObject>();
                if (debris != null) UnityEngine.Object.Destroy(debris);
                LootEngine.TryGivePrefabToPlayer(item.gameObject, p);
                break;
        }
    }

    /// <summary>Pots along a room's walls: the surface decoration.</summary>
    public static void Decorate(RoomHandler room)
    {
        int n = UnityEngine.Random.Range(1, 4);
        for (int i = 0; i < n; i++)
        {
            Vector2 at = room.area.basePosition.ToVector2() + new Vector2(UnityEngine.Random.Range(1, room.area.dimensions.x - 1) + 0.5f, 1.5f);
            Place<MinorBreakable>("Pot", room, at);
        }
    }
}

/// <summary>What a character starts a run with.</summary>
public class PlayerStartingGun : MonoBehaviour { public Gun Gun; public PickupObject Item; }
/// <summary>A passive item that brings its owner a companion that follows them.</summary>
public class CompanionItem : MonoBehaviour
{
    public string CompanionGuid;
    public void GiveTo(PlayerController owner)
    {
        AIActor prefab = EnemyDatabase.GetOrLoadByGuid(CompanionGuid);
        if (prefab == null) return;
        var go = (GameObject)UnityEngine.Object.Instantiate(prefab.gameObject, owner.CenterPosition + Vector2.left, Quaternion.identity);
        UnityEngine.Object.DontDestroyOnLoad(go);
        AIActor pet = go.GetComponent<AIActor>();
        pet.CompanionOwner = owner;
        owner.companions.Add(pet);
        go.AddComponent<CompanionFollow>();
    }
}

/// <summary>Keeps a companion near its owner, shooting at the nearest enemy of the owner's fight.</summary>
public class CompanionFollow : MonoBehaviour
{
    private float cooldown;

    private void Update()
    {
        AIActor pet = GetComponent<AIActor>();
        if (pet == null || pet.CompanionOwner == null) return;
        if ((cooldown -= Time.deltaTime) <= 0f && pet.CompanionOwner.IsInCombat)
        {
            AIActor foe = pet.CompanionOwner.CurrentRoom.GetActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear)
                .OrderBy(a => Vector2.Distance(a.CenterPosition, pet.CenterPosition)).FirstOrDefault();
            if (foe != null) { cooldown = 1.5f; pet.ShootAt(foe.CenterPosition); }
        }
        Vector2 to = pet.CompanionOwner.CenterPosition + Vector2.left * 1.5f;
        bool moving = Vector2.Distance(transform.position, to) > 0.05f;
        transform.position = Vector2.MoveTowards(transform.position, to, 6f * Time.deltaTime);
        if (pet.aiAnimator != null && pet.aiAnimator.IsPlaying("pet")) return;
        string clip = moving ? "run" : "idle";
        if (pet.spriteAnimator != null && !pet.spriteAnimator.IsPlaying(clip)) pet.spriteAnimator.Play(clip);
    }
}
