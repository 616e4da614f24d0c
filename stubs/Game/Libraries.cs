// Stand-ins for the libraries the game ships: tk2d (sprites and animation), dfGUI (the game's menus:
// a visible dfButton is listed by the host's `screen` and can be clicked by its label), InControl
// (input actions bound to keys), PlayMaker (state machines) and the game's sprite outlines and
// input glue (BraveInput, GungeonActions, InControlInputAdapter).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using InControl;
using UnityEngine;

// ---------------------------------------------------------------- tk2d

public class tk2dSpriteDefinition
{
    public enum FlipMode { None, Tk2d, TPackerCW }
    public string name = "";
    public FlipMode flipped;
    public Material material;
    public Material materialInst;
    public Vector2[] uvs = { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
}

public class tk2dSpriteCollectionData : MonoBehaviour
{
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
    public int Count => spriteDefinitions.Length;
}

public class tk2dBaseSprite : BraveBehaviour
{
    public enum Anchor { LowerLeft, LowerCenter, LowerRight, MiddleLeft, MiddleCenter, MiddleRight, UpperLeft, UpperCenter, UpperRight }
    public tk2dSpriteCollectionData Collection;
    public int spriteId;
    public Color color = Color.white;
    public bool FlipX, FlipY;
    public float HeightOffGround;
    public bool IsPerpendicular = true;
    public bool usesOverrideMaterial;
    public tk2dBaseSprite attachParent;
    private List<tk2dBaseSprite> attachedRenderers = new List<tk2dBaseSprite>();

    public tk2dSpriteDefinition CurrentSprite => GetCurrentSpriteDef();
    public tk2dSpriteDefinition GetCurrentSpriteDef() => Collection != null && spriteId >= 0 && spriteId < Collection.Count ? Collection.spriteDefinitions[spriteId] : null;
    /// <summary>
    /// This is always a unit box at the origin, whatever the sprite, its definition or its
    /// transform. tk2d computes the bounds from the current sprite definition's mesh.
    /// </summary>
    public Bounds GetBounds() => new Bounds(Vector3.zero, Vector3.one);
    public Vector2 WorldCenter => (Vector2)transform.position + new Vector2(0.5f, 0.5f);
    public Vector2 WorldBottomCenter => (Vector2)transform.position + new Vector2(0.5f, 0f);
    public void PlaceAtPositionByAnchor(Vector3 position, Anchor anchor)
    {
        Vector2 offset = anchor == Anchor.MiddleCenter ? new Vector2(0.5f, 0.5f) : anchor == Anchor.LowerCenter ? new Vector2(0.5f, 0f) : Vector2.zero;
        transform.position = position - (Vector3)offset;
    }
    public void SetSprite(tk2dSpriteCollectionData collection, int id) { Collection = collection; spriteId = id; }
    public void SetSprite(int id) { spriteId = id; }
    public void UpdateZDepth() { }
    public void AttachRenderer(tk2dBaseSprite attached) { if (!attachedRenderers.Contains(attached)) attachedRenderers.Add(attached); }
}

public class tk2dSprite : tk2dBaseSprite
{
    public bool GenerateUV2;
}

public class tk2dSpriteAnimationFrame
{
    public tk2dSpriteCollectionData spriteCollection;
    public int spriteId;
}

public class tk2dSpriteAnimationClip
{
    public string name = "";
    public float fps = 12f;
    public tk2dSpriteAnimationFrame[] frames = new tk2dSpriteAnimationFrame[0];
}

public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];
    public tk2dSpriteAnimationClip GetClipByName(string n) => clips.FirstOrDefault(c => c != null && c.name == n);
}

public class tk2dSpriteAnimator : BraveBehaviour
{
    public tk2dSpriteAnimation Library;
    public tk2dSpriteAnimationClip CurrentClip;
    public int CurrentFrame;
    private float clipTime;
    public void Play(string name)
    {
        var clip = Library != null ? Library.GetClipByName(name) : null;
        // A name with no matching clip still becomes the current clip, as an empty one, so
        // IsPlaying(name) then reports true. tk2d instead logs an error and plays nothing.
        CurrentClip = clip ?? new tk2dSpriteAnimationClip { name = name };
        CurrentFrame = 0;
        clipTime = 0f;
    }
    public bool IsPlaying(string name) => CurrentClip != null && CurrentClip.name == name;
    private void Update()
    {
        if (CurrentClip == null || CurrentClip.frames.Length == 0) return;
        clipTime += Time.deltaTime;
        // The frame index is only counted up and held at the last frame. The clip never loops, and
        // the sprite's id is never set from the frame, so nothing visibly animates. tk2d follows
        // the clip's wrap mode and shows each frame's sprite.
        CurrentFrame = Mathf.Min(CurrentClip.frames.Length - 1, (int)(clipTime * CurrentClip.fps));
    }
}

public static class SpriteOutlineManager
{
    private static readonly Dictionary<tk2dBaseSprite, tk2dSprite[]> outlines = new Dictionary<tk2dBaseSprite, tk2dSprite[]>();
    public static bool HasOutline(tk2dBaseSprite sprite) => sprite != null && outlines.ContainsKey(sprite);
    public static void AddOutlineToSprite(tk2dBaseSprite sprite, Color color)
    {
        if (sprite == null || HasOutline(sprite)) return;
        var go = new GameObject("BraveOutlineSprite");
        go.transform.SetParent(sprite.transform, false);
        outlines[sprite] = new[] { go.AddComponent<tk2dSprite>() };
    }
    public static tk2dSprite[] GetOutlineSprites(tk2dBaseSprite sprite) => sprite != null && outlines.TryGetValue(sprite, out var o) ? o : null;
    public static void ForceUpdateOutlineMaterial(tk2dBaseSprite outline, tk2dBaseSprite source) { }
}

// ---------------------------------------------------------------- dfGUI

public class dfMouseEventArgs : EventArgs
{
    public dfControl Source;
    public dfMouseEventArgs(dfControl source) { Source = source; }
}
public delegate void MouseEventHandler(dfControl control, dfMouseEventArgs mouseEvent);

public class dfGUIManager : MonoBehaviour { }

public class dfControl : MonoBehaviour
{
    public bool IsVisible = true;
    public bool IsEnabled = true;
    public float Opacity = 1f;
    public Vector3 RelativePosition;
    public float Height = 40f;
    public float Width = 200f;
    public int ZOrder;
    public bool IsLocalized = true;
    public dfControl Parent => transform.parent != null ? transform.parent.GetComponent<dfControl>() : null;
    public IList<dfControl> Controls => transform.Cast<Transform>().Select(t => t.GetComponent<dfControl>()).Where(c => c != null).ToList();
    public dfGUIManager GUIManager => GetComponentInParent<dfGUIManager>();
    public bool IsShown => IsVisible && gameObject.activeInHierarchy && (Parent == null || Parent.IsShown);
    public void Enable() { IsEnabled = true; }
    public void Disable() { IsEnabled = false; }
    public T AddControl<T>() where T : dfControl
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<T>();
    }
}

public class dfLabel : dfControl { public string Text = ""; }
public class dfSprite : dfControl { }

public class dfButton : dfControl
{
    public string Text = "";
    public event MouseEventHandler Click;
    public void DoClick() { Click?.Invoke(this, new dfMouseEventArgs(this)); }
    private void Update()
    {
        // A click here only comes through GUI.TakeClick with the button's Text, so a button with
        // empty Text can only be clicked by calling DoClick. dfGUI raises Click from mouse or
        // touch input over the control.
        if (IsShown && IsEnabled && !string.IsNullOrEmpty(Text) && GUI.TakeClick(Text)) DoClick();
    }
    static dfButton()
    {
        GUI.Extra += lines =>
        {
            foreach (dfButton b in UnityEngine.Object.FindObjectsOfType<dfButton>())
                if (b.IsShown) lines.Add("df button: " + b.Text + (b.IsEnabled ? "" : " (disabled)"));
        };
    }
}

public class UIKeyControls : MonoBehaviour
{
    public dfControl up, down, left, right;
}

// ---------------------------------------------------------------- input glue

public class GungeonActions : PlayerActionSet
{
    public PlayerAction Left, Right, Up, Down, ShootAction, DodgeRollAction, ReloadAction, InteractAction, BlankAction, UseItemAction, PauseAction, GunUpAction, DropGunAction;
    public PlayerTwoAxisAction Move;
    public GungeonActions()
    {
        Left = CreatePlayerAction("Left", KeyCode.A);
        Right = CreatePlayerAction("Right", KeyCode.D);
        Up = CreatePlayerAction("Up", KeyCode.W);
        Down = CreatePlayerAction("Down", KeyCode.S);
        ShootAction = CreatePlayerAction("Shoot", KeyCode.Mouse0);
        DodgeRollAction = CreatePlayerAction("Dodge Roll", KeyCode.Space);
        ReloadAction = CreatePlayerAction("Reload", KeyCode.T);
        InteractAction = CreatePlayerAction("Interact", KeyCode.E);
        BlankAction = CreatePlayerAction("Blank", KeyCode.Q);
        UseItemAction = CreatePlayerAction("Use Item", KeyCode.F);
        PauseAction = CreatePlayerAction("Pause", KeyCode.Escape);
        GunUpAction = CreatePlayerAction("Next Gun", KeyCode.Tab);
        DropGunAction = CreatePlayerAction("Drop Gun", KeyCode.V);
        Move = CreateTwoAxisPlayerAction(Left, Right, Down, Up);
    }
}

public class BraveInput : MonoBehaviour
{
    private static readonly Dictionary<int, BraveInput> instances = new Dictionary<int, BraveInput>();
    private static ulong tick;
    public int PlayerIndex;
    public GungeonActions ActiveActions = new GungeonActions();
    public static bool HasInstanceForPlayer(int index) => instances.TryGetValue(index, out var b) && b != null;
    public static BraveInput GetInstanceForPlayer(int index) => HasInstanceForPlayer(index) ? instances[index] : null;
    public static void ReassignAllControllers(InputDevice device = null) { }
    private void Awake() { if (!HasInstanceForPlayer(PlayerIndex)) instances[PlayerIndex] = this; }
    public void Register(int index) { if (GetInstanceForPlayer(PlayerIndex) == this) instances.Remove(PlayerIndex); PlayerIndex = index; instances[index] = this; }
    private void Update() { ActiveActions.Update(++tick, Time.deltaTime); }
}

public class InControlInputAdapter : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessPrimaryPlayerInput() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessSecondaryPlayerInput() { }
    private void Update() { ProcessPrimaryPlayerInput(); ProcessSecondaryPlayerInput(); }
}

namespace InControl
{
    public class OneAxisInputControl
    {
        public float Value;
        public Vector2 Vector;
    }

    public class InputControl { public bool WasPressed; public bool IsPressed; }

    public class InputDevice
    {
        public bool AnyButtonWasPressed;
        public OneAxisInputControl LeftStick = new OneAxisInputControl();
        public OneAxisInputControl DPad = new OneAxisInputControl();
        public OneAxisInputControl LeftStickY = new OneAxisInputControl();
        public InputControl Action1 = new InputControl(), Action2 = new InputControl(), DPadUp = new InputControl(), DPadDown = new InputControl();
    }

    public static class InputManager
    {
        /// <summary>
        /// The active device here is one object that is never updated, so its sticks stay at zero
        /// and its buttons stay false unless code sets them. InControl tracks and updates the
        /// device last used.
        /// </summary>
        public static InputDevice ActiveDevice { get; } = new InputDevice();
    }

    /// <summary>A button bound to a key; its value is committed once a tick.</summary>
    public class PlayerAction
    {
        public readonly string Name;
        public readonly KeyCode Key;
        private float value, lastValue;
        public PlayerAction(string name, KeyCode key) { Name = name; Key = key; }
        public float Value => value;
        public bool IsPressed => value > 0.5f;
        public bool WasPressed => value > 0.5f && lastValue <= 0.5f;
        public void CommitWithValue(float v, ulong updateTick, float deltaTime) { lastValue = value; value = v; }
        /// <summary>
        /// Each action reads a single keyboard key through Input.GetKey, as 0 or 1. InControl
        /// actions take any number of bindings, including controller buttons and analog values.
        /// </summary>
        internal void Sample(ulong tick, float dt) { CommitWithValue(Input.GetKey(Key) ? 1f : 0f, tick, dt); }
    }

    public class PlayerOneAxisAction
    {
        private readonly PlayerAction negative, positive;
        public float Value;
        public PlayerOneAxisAction(PlayerAction negative, PlayerAction positive) { this.negative = negative; this.positive = positive; }
        private void Update(ulong updateTick, float deltaTime) { Value = positive.Value - negative.Value; }
    }

    public class PlayerTwoAxisAction
    {
        private readonly PlayerAction left, right, down, up;
        public Vector2 Vector;
        public PlayerTwoAxisAction(PlayerAction left, PlayerAction right, PlayerAction down, PlayerAction up) { this.left = left; this.right = right; this.down = down; this.up = up; }
        private void Update(ulong updateTick, float deltaTime)
        {
            Vector = new Vector2(right.Value - left.Value, up.Value - down.Value);
            if (Vector.magnitude > 1f) Vector = Vector.normalized;
        }
        internal void Tick(ulong t, float dt) => Update(t, dt);
    }

    public abstract class PlayerActionSet
    {
        private List<PlayerAction> actions = new List<PlayerAction>();
        private List<PlayerOneAxisAction> oneAxisActions = new List<PlayerOneAxisAction>();
        private List<PlayerTwoAxisAction> twoAxisActions = new List<PlayerTwoAxisAction>();
        protected PlayerAction CreatePlayerAction(string name, KeyCode key) { var a = new PlayerAction(name, key); actions.Add(a); return a; }
        protected PlayerTwoAxisAction CreateTwoAxisPlayerAction(PlayerAction l, PlayerAction r, PlayerAction d, PlayerAction u) { var a = new PlayerTwoAxisAction(l, r, d, u); twoAxisActions.Add(a); return a; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Update(ulong updateTick, float deltaTime)
        {
            foreach (PlayerAction a in actions) a.Sample(updateTick, deltaTime);
            foreach (PlayerTwoAxisAction a in twoAxisActions) a.Tick(updateTick, deltaTime);
        }
    }
}

// ---------------------------------------------------------------- PlayMaker

public class PlayMakerFSM : MonoBehaviour
{
    public HutongGames.PlayMaker.Fsm Fsm = new HutongGames.PlayMaker.Fsm();
    /// <summary>The actions of the conversation, entered in order when the owner is talked to.</summary>
    public List<HutongGames.PlayMaker.FsmStateAction> Actions = new List<HutongGames.PlayMaker.FsmStateAction>();
    private void Awake()
    {
        var talk = GetComponent<TalkDoerLite>();
        // The machine starts only when the TalkDoerLite on the same object is talked to. Every
        // action in Actions is then entered at once, in list order, regardless of state. PlayMaker
        // runs an FSM from its start state on its own and enters only the active state's actions.
        if (talk != null) talk.Talked += p => { Fsm.ActiveState = Fsm.States.FirstOrDefault(); foreach (var a in Actions) a.OnEnter(); };
    }
}

namespace HutongGames.PlayMaker
{
    public class FsmEvent { public string Name = ""; public FsmEvent(string name) { Name = name; } }

    public class Fsm
    {
        public FsmState ActiveState;
        public FsmState[] States = new FsmState[0];
        public GameObject GameObject;
        public string LastEvent;
        /// <summary>
        /// An event is only recorded in LastEvent: no transition is taken and ActiveState does not
        /// change. PlayMaker moves to the state the event leads to.
        /// </summary>
        public void Event(FsmEvent e) { LastEvent = e?.Name; }
    }

    public class FsmState
    {
        public string Name = "";
        public Fsm Fsm;
        public FsmState(Fsm fsm) { Fsm = fsm; }
    }

    public abstract class FsmStateAction
    {
        public FsmState State { get; private set; }
        public Fsm Fsm => State?.Fsm;
        public bool Finished { get; private set; }
        public void Init(FsmState state) { State = state; }
        public virtual void OnEnter() { }
        public void Finish() { Finished = true; }
    }
}

namespace HutongGames.PlayMaker.Actions
{
    public class ChangeCoopMode : FsmStateAction
    {
        public bool TargetCoopMode;
        public string PlayerPrefabPath = "";
        public FsmEvent IfCoopValidEvent = new FsmEvent("coop valid");
        public bool IsTestCoopValid;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            if (IsTestCoopValid) { Fsm.Event(IfCoopValidEvent); Finish(); return; }
            if (TargetCoopMode && GameManager.HasInstance) GameManager.Instance.CurrentGameType = GameManager.GameType.COOP_2_PLAYER;
            Finish();
        }
    }

    public class ChangeToNewCharacter : FsmStateAction
    {
        public string PlayerPrefabPath = "";
        public override void OnEnter()
        {
            var flag = UnityEngine.Object.FindObjectsOfType<FoyerCharacterSelectFlag>().FirstOrDefault(f => f.CharacterPrefabPath == PlayerPrefabPath)
                ?? new GameObject("flag").AddComponent<FoyerCharacterSelectFlag>();
            if (string.IsNullOrEmpty(flag.CharacterPrefabPath)) flag.CharacterPrefabPath = PlayerPrefabPath;
            Foyer.Instance?.StartCoroutine(Foyer.Instance.OnSelectedCharacter(0f, flag));
            Finish();
        }
    }
}
