// Stand-in for the game's managers and menus: GameManager (levels, players, runs), the progress
// store (GameStatsManager) and save slots, the Breach (Foyer) with its character flags, the title
// screen, pause menu, HUD and the Ammonomicon's death page.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

/// <summary>
/// Imitates the game's managers with much simpler logic. GameManager never loads scenes itself: it
/// raises LevelRequested with a name ("title", "foyer", a floor name or a custom level) and keeps
/// IsLoadingLevel true until the handler reports back through LevelLoaded. Starting a run again
/// resets or removes the players and the floor counter before the request goes out. Pausing
/// registers a zero time multiplier through BraveTime and shows PauseMenuController. A death with
/// no living partner opens the Ammonomicon death page, whose buttons call QuickRestart or
/// LoadCharacterSelect. GameStatsManager keeps flags and stats in dictionaries and writes them as
/// JSON to a file for each save slot. Many members here have empty bodies.
/// </summary>
public class AdvancedSynergyEntry { public string NameKey = ""; }
public class AdvancedSynergyDatabase { public AdvancedSynergyEntry[] synergies = new AdvancedSynergyEntry[0]; }

public class QuickRestartOptions { }

public class CameraController : MonoBehaviour
{
    public float Sway;
    private void LateUpdate()
    {
        // The idle sway draws from the game's shared random numbers every frame, as effects do.
        Sway = UnityEngine.Random.Range(-0.01f, 0.01f);
        // The camera follows the best active player.
        PlayerController p = GameManager.HasInstance ? GameManager.Instance.BestActivePlayer : null;
        if (p != null) transform.position = new Vector3(p.transform.position.x, p.transform.position.y, -10f);
    }
    public Camera Camera => GetComponent<Camera>();
    public void ClearPlayerCache() { }
}

public class GameManager : BraveBehaviour
{
    public enum GameType { SINGLE_PLAYER, COOP_2_PLAYER }
    private static GameManager instance;
    public static GameManager Instance => instance;
    public static bool HasInstance => instance != null;
    public static event Action<GameManager, string> LevelRequested;

    public GameType CurrentGameType = GameType.SINGLE_PLAYER;
    public int CurrentRunSeed;
    public string InjectedLevelName = "";
    public Dungeon Dungeon;
    public PlayerController PrimaryPlayer;
    public PlayerController SecondaryPlayer;
    public CameraController MainCameraController;
    public bool IsFoyer;
    public bool IsSelectingCharacter;
    public bool IsPaused;
    public AdvancedSynergyDatabase SynergyManager = new AdvancedSynergyDatabase();
    public void LoadMainMenu() { Request("title"); }
    protected bool m_loadingLevel;
    protected bool m_forceSeedUpdate;
    protected int nextLevelIndex = 1;
    public bool IsLoadingLevel => m_loadingLevel;
    public PlayerController[] AllPlayers => new[] { PrimaryPlayer, SecondaryPlayer }.Where(p => p != null).ToArray();

    private void Awake() { instance = this; DontDestroyOnLoad(gameObject); }
    private void Update() { if (IsPaused && Input.GetKeyDown(KeyCode.Escape)) Unpause(); }

    public PlayerController BestActivePlayer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => PrimaryPlayer != null && !PrimaryPlayer.IsGhost ? PrimaryPlayer : SecondaryPlayer != null && !SecondaryPlayer.IsGhost ? SecondaryPlayer : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerController GetOtherPlayer(PlayerController p) => p == PrimaryPlayer ? SecondaryPlayer : PrimaryPlayer;

    public void RefreshAllPlayers() { }
    public static bool HasValidMidgameSave() => false;

    public void InitializeForRunWithSeed(int seed) { CurrentRunSeed = seed; m_forceSeedUpdate = false; }
    public void SetNextLevelIndex(int index) { nextLevelIndex = index; }

    public static void LevelRequestTitle() { if (HasInstance) instance.Request("title"); }
    private void Request(string what) { m_loadingLevel = true; LevelRequested?.Invoke(this, what); }
    /// <summary>Called by the world builder when a requested load has finished.</summary>
    public void LevelLoaded(string scene, bool foyer)
    {
        m_loadingLevel = false;
        IsFoyer = foyer;
    }

    private void EnsureSeed() { if (CurrentRunSeed == 0) InitializeForRunWithSeed(new System.Random().Next(1, 1000000000)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNextLevel()
    {
        EnsureSeed();
        string floor = string.IsNullOrEmpty(InjectedLevelName) ? World.FloorName(nextLevelIndex) : InjectedLevelName;
        InjectedLevelName = "";
        nextLevelIndex++;
        Request(floor);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCustomLevel(string custom) { EnsureSeed(); Request(custom); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuickRestart(QuickRestartOptions options = null)
    {
        foreach (PlayerController p in AllPlayers) p.ResetForNewRun();
        CurrentRunSeed = 0;
        nextLevelIndex = 1;
        InjectedLevelName = "";
        LoadNextLevel();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnToFoyer()
    {
        foreach (PlayerController p in AllPlayers) p.ResetForNewRun();
        nextLevelIndex = 1; CurrentRunSeed = 0; Request("foyer");
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCharacterSelect(bool flag = false, bool delay = false)
    {
        foreach (PlayerController p in AllPlayers) Destroy(p.gameObject);
        PrimaryPlayer = null; SecondaryPlayer = null;
        nextLevelIndex = 1; CurrentRunSeed = 0; Request("foyer");
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unpause() { IsPaused = false; unpausedAt = Time.frameCount; BraveTime.ClearMultiplier(gameObject); PauseMenuController.Instance?.Show(false); }
    private int unpausedAt = -1;
    public void Pause()
    {
        if (IsPaused || PrimaryPlayer == null || unpausedAt == Time.frameCount) return;
        IsPaused = true;
        BraveTime.RegisterTimeScaleMultiplier(0f, gameObject);
        PauseMenuController.Instance?.Show(true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearActiveGameData(bool destroyGameManager, bool endSession) { PrimaryPlayer = null; SecondaryPlayer = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedLoadMidgameSave(float delay, SaveManager.SaveSlot slot) { }

    private IEnumerator After(float delay, Action act) { yield return new WaitForSeconds(delay); act(); }
    public void DelayedLoadNextLevel(float delay) { m_loadingLevel = true; StartCoroutine(After(delay, LoadNextLevel)); }
    public void DelayedLoadCustomLevel(float delay, string custom) { m_loadingLevel = true; StartCoroutine(After(delay, () => LoadCustomLevel(custom))); }
    public void DelayedQuickRestart(float delay, QuickRestartOptions options = null) { m_loadingLevel = true; StartCoroutine(After(delay, () => QuickRestart(options))); }
    public void DelayedReturnToFoyer(float delay) { m_loadingLevel = true; StartCoroutine(After(delay, ReturnToFoyer)); }
    public void DelayedLoadCharacterSelect(float delay, bool flag = false, bool clear = false) { m_loadingLevel = true; StartCoroutine(After(delay, () => LoadCharacterSelect(flag))); }

    /// <summary>The run ends for a dead player with nobody to carry on: the death page opens.</summary>
    public void OnPlayerDied(PlayerController p)
    {
        if (AllPlayers.Any(o => o != p && !o.IsGhost && o.healthHaver != null && !o.healthHaver.IsDead)) return;
        AmmonomiconController.Instance?.OpenDeathPage();
    }
}

public enum GungeonFlags { NONE = 0, BOSSKILLED_DRAGUN = 1, TUTORIAL_COMPLETED = 2, BLACKSMITH_MET = 3, SHOP_HAS_MET_BEETLE = 4 }
public enum CharacterSpecificGungeonFlags { NONE = 0, KILLED_PAST = 1 }
public enum TrackedStats { NONE = 0, RUNS_PLAYED = 1, ENEMIES_KILLED = 2 }

/// <summary>The player's progress: flags and stats, saved as a whole by FullInspector's serializer.</summary>
public class GameStatsManager
{
    private static GameStatsManager m_instance;
    public static GameStatsManager Instance => m_instance ??= new GameStatsManager();
    public static bool HasInstance => m_instance != null;

    public Dictionary<GungeonFlags, bool> m_flags = new Dictionary<GungeonFlags, bool>();
    public Dictionary<string, bool> m_characterFlags = new Dictionary<string, bool>();
    public Dictionary<TrackedStats, float> m_stats = new Dictionary<TrackedStats, float>();
    public bool isTurboMode;
    public bool isChump;

    public bool GetFlag(GungeonFlags flag) => m_flags.TryGetValue(flag, out bool v) && v;
    public void SetFlag(GungeonFlags flag, bool value) { m_flags[flag] = value; }
    public bool GetCharacterSpecificFlag(CharacterSpecificGungeonFlags flag) => GetCharacterSpecificFlag(PlayableCharacters.Pilot, flag);
    public bool GetCharacterSpecificFlag(PlayableCharacters character, CharacterSpecificGungeonFlags flag) => m_characterFlags.TryGetValue(character + "/" + flag, out bool v) && v;
    public void SetCharacterSpecificFlag(PlayableCharacters character, CharacterSpecificGungeonFlags flag, bool value) { m_characterFlags[character + "/" + flag] = value; }
    public float GetPlayerStatValue(TrackedStats stat) => m_stats.TryGetValue(stat, out float v) ? v : 0f;
    public void SetStat(TrackedStats stat, float value) { m_stats[stat] = value; }
    public void RegisterStatChange(TrackedStats stat, float change) { m_stats[stat] = GetPlayerStatValue(stat) + change; }
    public void BeginNewSession(PlayerController player) { RegisterStatChange(TrackedStats.RUNS_PLAYED, 1f); }
    public void EndSession(bool recordSessionStats, bool decrementDifferentiator = true) { }

    public static bool Save()
    {
        try { System.IO.File.WriteAllText(SaveManager.SlotFile("Stats"), FullInspector.SerializationHelpers.SerializeToContent<GameStatsManager, FullInspector.FullSerializerSerializer>(Instance)); return true; }
        catch (Exception) { return false; }
    }
    public static void Load()
    {
        string path = SaveManager.SlotFile("Stats");
        m_instance = System.IO.File.Exists(path) ? FullInspector.SerializationHelpers.DeserializeFromContent<GameStatsManager, FullInspector.FullSerializerSerializer>(System.IO.File.ReadAllText(path)) : new GameStatsManager();
    }
}

public class SaveManager
{
    public enum SaveSlot { SLOT_0, SLOT_1, SLOT_2, SLOT_3 }
    public static SaveSlot CurrentSaveSlot = SaveSlot.SLOT_0;
    public static SaveSlot? TargetSaveSlot;
    public static string SavePath => System.IO.Path.Combine(Application.persistentDataPath, "SlotData");
    public static string SlotFile(string what)
    {
        System.IO.Directory.CreateDirectory(SavePath);
        return System.IO.Path.Combine(SavePath, what + "Slot" + ((int)CurrentSaveSlot + 1) + ".save");
    }
}

namespace FullInspector
{
    public class FullSerializerSerializer { }
    /// <summary>Whole-object serialization of the game's save data (fields included), as text.</summary>
    public static class SerializationHelpers
    {
        private static readonly System.Text.Json.JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
        /// <summary>
        /// TSerializer is ignored in this stub: the content is always System.Text.Json text with
        /// public fields included. FullInspector instead serializes through the serializer type it
        /// is given.
        /// </summary>
        public static string SerializeToContent<T, TSerializer>(T value) => System.Text.Json.JsonSerializer.Serialize(value, options);
        public static T DeserializeFromContent<T, TSerializer>(string content) => System.Text.Json.JsonSerializer.Deserialize<T>(content, options);
    }
}

public class PickupObjectDatabase : ScriptableObject
{
    public static PickupObjectDatabase Instance { get; private set; }
    public List<PickupObject> Objects = new List<PickupObject>();
    public static void Create(List<PickupObject> objects) { Instance = new PickupObjectDatabase { Objects = objects }; }
    public static PickupObject GetById(int id) => Instance != null && id >= 0 && id < Instance.Objects.Count ? Instance.Objects[id] : null;
}

public class CharacterSelectIdleDoer : BraveBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public static class CharacterSelectController
{
    public static string GetCharacterPathFromIdentity(PlayableCharacters character) => "Player" + character;
}

public class FoyerInfoPanelController : MonoBehaviour
{
    public FoyerCharacterSelectFlag flag;
}

public class FoyerCharacterSelectFlag : BraveBehaviour
{
    public string CharacterPrefabPath = "";
    public bool IsCoopCharacter;
    private bool m_active;
    private GameObject m_extantOverheadUIElement;
    public GameObject OverheadElement;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateOverheadElement()
    {
        if (m_extantOverheadUIElement != null) return;
        m_extantOverheadUIElement = new GameObject(name + " Card");
        m_extantOverheadUIElement.AddComponent<FoyerInfoPanelController>().flag = this;
        OverheadElement = m_extantOverheadUIElement;
    }
    public void ToggleSelf(bool activate) { m_active = activate; }
}

public class Foyer : MonoBehaviour
{
    public static Foyer Instance { get; private set; }
    public static bool IsCurrentlyPlayingCharacterSelect;
    public static Func<FoyerCharacterSelectFlag, PlayerController> SpawnCharacter;
    private void Awake() { Instance = this; SetUpCharacterCallbacks(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetUpCharacterCallbacks()
    {
        foreach (FoyerCharacterSelectFlag flag in FindObjectsOfType<FoyerCharacterSelectFlag>()) flag.CreateOverheadElement();
    }

    public IEnumerator OnSelectedCharacter(float delayTime, FoyerCharacterSelectFlag flag)
    {
        IsCurrentlyPlayingCharacterSelect = true;
        yield return new WaitForSeconds(delayTime);
        if (GameManager.Instance.PrimaryPlayer != null) Destroy(GameManager.Instance.PrimaryPlayer.gameObject);
        GameManager.Instance.PrimaryPlayer = SpawnCharacter?.Invoke(flag);
        GameManager.Instance.IsSelectingCharacter = false;
        IsCurrentlyPlayingCharacterSelect = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDepartedFoyer() { }
}

public class MainMenuFoyerController : MonoBehaviour
{
    public dfButton NewGameButton;
    public dfButton ContinueGameButton;
    public dfButton ControlsButton;
    public dfButton XboxLiveButton;
    public dfButton QuitGameButton;

    private void Start() { InitializeMainMenu(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeMainMenu() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class PauseMenuController : MonoBehaviour
{
    public static PauseMenuController Instance;
    /// <summary>Shows or hides the menu. Its object wakes on the first show (so Start runs once, the next frame); OnVisibilityChanged runs on each.</summary>
    public void Show(bool visible)
    {
        dfControl panel = GetComponent<dfControl>();
        if (visible) gameObject.SetActive(true);
        if (panel.IsVisible == visible) return;
        panel.IsVisible = visible;
        OnVisibilityChanged(panel, visible);
    }
    public dfButton ExitToMainMenuButton;
    public dfButton OptionsButton;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
 
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleExitCoopButtonOnCoopChange() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnVisibilityChanged(dfControl control, bool value) { }
    public void ExitClicked(dfControl control, dfMouseEventArgs mouseEvent) => DoExitToMainMenu(control, mouseEvent);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoExitToMainMenu(dfControl control, dfMouseEventArgs mouseEvent)
    {
        GameManager.Instance.Unpause();
        GameManager.Instance.ClearActiveGameData(false, true);
        GameManager.LevelRequestTitle();
    }
}

public class GameUIHeartController : MonoBehaviour
{
    public bool IsRightAligned;
    private List<GameObject> extantHearts = new List<GameObject>();
    private List<GameObject> extantArmors = new List<GameObject>();
    public void RemoveHeart() { if (extantHearts.Count > 0) extantHearts.RemoveAt(extantHearts.Count - 1); }
    public void RemoveArmor() { if (extantArmors.Count > 0) extantArmors.RemoveAt(extantArmors.Count - 1); }
}

public class GameUIBlankController : MonoBehaviour
{
    public bool IsRightAligned;
    private List<GameObject> extantBlanks = new List<GameObject>();
    public void UpdateBlanks(int count) { while (extantBlanks.Count > count) extantBlanks.RemoveAt(extantBlanks.Count - 1); }
}

public class GameUIRoot : MonoBehaviour
{
    public static GameUIRoot Instance { get; private set; }
    public List<GameUIHeartController> heartControllers = new List<GameUIHeartController>();
    public List<GameUIBlankController> blankControllers = new List<GameUIBlankController>();
    public List<dfControl> ammoControllers = new List<dfControl>();
    public List<dfControl> itemControllers = new List<dfControl>();
    public List<dfLabel> gunNameLabels = new List<dfLabel>();
    public List<dfLabel> itemNameLabels = new List<dfLabel>();
    private void Awake() { Instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConvertCoreUIToCoopMode() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerHealthUI(PlayerController player, HealthHaver hh) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerBlankUI(PlayerController player) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGunData(GunInventory inventory, int inventoryShift, PlayerController currentOwner) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemData(PlayerController targetPlayer, PlayerItem item, List<PlayerItem> items) { }
}

public class AmmonomiconDeathPageController : MonoBehaviour
{
    private bool m_doingSomething;
    public dfButton QuickRestartButton;
    public dfButton MainMenuButton;
    private void Awake()
    {
        gameObject.AddComponent<dfGUIManager>();
        dfControl panel = gameObject.AddComponent<dfControl>();
        QuickRestartButton = panel.AddControl<dfButton>();
        QuickRestartButton.Text = "QUICK RESTART";
        QuickRestartButton.Click += DoQuickRestart;
        MainMenuButton = panel.AddControl<dfButton>();
        MainMenuButton.Text = "MAIN MENU";
        MainMenuButton.Click += DoMainMenu;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoQuickRestart(dfControl control, dfMouseEventArgs mouseEvent)
    {
        if (m_doingSomething) return;
        m_doingSomething = true;
        AmmonomiconController.Instance.Close();
        GameManager.Instance.QuickRestart(new QuickRestartOptions());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMainMenu(dfControl control, dfMouseEventArgs mouseEvent)
    {
        if (m_doingSomething) return;
        m_doingSomething = true;
        AmmonomiconController.Instance.Close();
        GameManager.Instance.LoadCharacterSelect(true, false);
    }
}

public class AmmonomiconController : MonoBehaviour
{
    public static AmmonomiconController Instance { get; private set; }
    public static bool HasInstance => Instance != null;
    public bool IsOpen;
    public bool IsOpening;
    private void Awake() { Instance = this; }
    public void OpenDeathPage()
    {
        IsOpen = true;
        if (GetComponentInChildren<AmmonomiconDeathPageController>() == null)
        {
            var page = new GameObject("Death Page");
            page.transform.SetParent(transform, false);
            page.AddComponent<AmmonomiconDeathPageController>();
        }
    }
    public void Close()
    {
        IsOpen = false;
        foreach (var page in GetComponentsInChildren<AmmonomiconDeathPageController>(true)) Destroy(page.gameObject);
    }
}

public class GameCursorController : MonoBehaviour
{
    public void DrawCursor() { }
}
