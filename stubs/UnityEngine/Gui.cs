// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event) and Input. Nothing is
// drawn: each frame's Repaint pass is written down as text lines (what `screen` prints), a click
// queued by label makes the matching button or toggle act on the next Layout pass, and typed text
// goes into the N-th text field. Keys are pressed and held from the host program.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A host runs each frame as BeginFrame, then BeginPass for each pass, then EndFrame. Widgets
    /// record lines only in a Repaint pass, and they take queued clicks and text only in a Layout
    /// pass. Input works out its down and held keys at frame start and drops one-frame presses at
    /// frame end.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }
    public class Event
    {
        public static Event current = new Event { type = EventType.Layout };
        public EventType type;
        public Vector2 mousePosition;
        public void Use() { type = EventType.Used; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
    public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }
    public class GUIStyle
    {
        public GUIStyleState onNormal = new GUIStyleState(), normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText, stretchWidth;
        public float fixedHeight, fixedWidth;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public Font font;
        public GUIStyle() { }
        /// <summary>
        /// The copy leaves onNormal, active and focused at their defaults and skips stretchWidth.
        /// It also shares the padding, margin and border objects with other. Unity's copy instead
        /// gets its own values for every field.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
            wordWrap = other.wordWrap; richText = other.richText; fixedHeight = other.fixedHeight; fixedWidth = other.fixedWidth;
            padding = other.padding; margin = other.margin; border = other.border; font = other.font;
        }
        public static GUIStyle none => new GUIStyle();
        /// <summary>
        /// Size is estimated from the character count, not measured with the font as in Unity: ten
        /// characters at fontSize 0 give 10 × 12 × 0.6 = 72 wide and 12 × 1.4 = 16.8 high.
        /// </summary>
        public Vector2 CalcSize(GUIContent c) => new Vector2((c?.text?.Length ?? 0) * Math.Max(fontSize, 12) * 0.6f, Math.Max(fontSize, 12) * 1.4f);
    }
    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), button = new GUIStyle(), label = new GUIStyle(), textField = new GUIStyle(), toggle = new GUIStyle(), window = new GUIStyle();
    }
    public class GUIContent
    {
        public string text;
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }
    public sealed class GUILayoutOption { internal float width; }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static bool enabled = true;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        private static readonly List<string> drawing = new List<string>();
        private static List<string> shown = new List<string>();
        private static string pendingClick;
        private static readonly Dictionary<int, string> pendingText = new Dictionary<int, string>();
        private static int fieldIndex;
        private static EventType pass;
        private static readonly object gate = new object();

        /// <summary>Clicks the first enabled button, toggle or registered clickable whose label contains the text, on the next Layout pass.</summary>
        public static void QueueClick(string text) { lock (gate) pendingClick = text; }
        /// <summary>Puts text into the n-th (from 1) text field drawn, on the next Layout pass.</summary>
        public static void QueueText(int n, string text) { lock (gate) pendingText[n] = text; }
        /// <summary>The last frame's GUI, as lines of text.</summary>
        public static List<string> Shown { get { lock (gate) return new List<string>(shown); } }
        /// <summary>Other GUI systems (dfGUI) add their visible buttons here each frame.</summary>
        public static event Action<List<string>> Extra;

        internal static void BeginFrame() { }
        internal static void BeginPass(EventType type)
        {
            pass = type;
            fieldIndex = 0;
            enabled = true;
            if (type == EventType.Repaint) drawing.Clear();
        }
        internal static void EndFrame()
        {
            Extra?.Invoke(drawing);
            lock (gate) shown = new List<string>(drawing);
        }
        /// <summary>True once, for the widget whose label matches a queued click.</summary>
        public static bool TakeClick(string label)
        {
            lock (gate)
            {
                if (pendingClick == null || label == null || !label.Contains(pendingClick)) return false;
                pendingClick = null;
                return true;
            }
        }
        /// <summary>
        /// A button reports its click in the Layout pass here, whereas Unity's returns true on the
        /// mouse-up event.
        /// </summary>
        internal static bool Clicked(string label) => pass == EventType.Layout && enabled && TakeClick(label);
        internal static void Note(string line) { if (pass == EventType.Repaint) drawing.Add(line); }
        internal static string Field(string text)
        {
            int n = ++fieldIndex;
            Note("field " + n + ": " + text);
            if (pass != EventType.Layout) return text;
            lock (gate)
                if (pendingText.TryGetValue(n, out string typed)) { pendingText.Remove(n); return typed; }
            return text;
        }

        public static void Label(Rect r, string text) => Note("label: " + text);
        public static void Label(Rect r, string text, GUIStyle style) => Note("label: " + text);
        public static void Label(Rect r, GUIContent c, GUIStyle style) => Note("label: " + c?.text);
        public static void Box(Rect r, string text) => Note("box: " + text);
        public static void Box(Rect r, GUIContent c) { }
        public static void Box(Rect r, GUIContent c, GUIStyle style) { }
        public static bool Button(Rect r, string text) => Button(r, text, skin.button);
        public static bool Button(Rect r, string text, GUIStyle style) { Note("button: " + text); return Clicked(text); }
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) { }
        public static void DragWindow() { }
        public static void DragWindow(Rect r) { }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption { width = w };
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        /// <summary>
        /// The window function runs at once and the rect comes back unchanged, whereas Unity
        /// returns the rect the layout gave the window.
        /// </summary>
        public static Rect Window(int id, Rect r, GUI.WindowFunction func, string title, params GUILayoutOption[] options)
        {
            GUI.Note("window: " + title);
            func(id);
            GUI.Note("end window");
            return r;
        }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Note("label: " + text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Note("label: " + text);
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.Note("button: " + text); return GUI.Clicked(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(text, options);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Note("toggle: [" + (value ? "x" : " ") + "] " + text);
            return GUI.Clicked(text) ? !value : value;
        }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, text, options);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { string t = GUI.Field(text); return t.Length > maxLength ? t.Substring(0, maxLength) : t; }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => TextField(text, maxLength, options);
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginArea(Rect r) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) => scroll;
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// This is always a fixed 1×1 rect at the origin, whereas Unity returns the rect of the
        /// last layout element.
        /// </summary>
        public static Rect GetLastRect() => new Rect(0f, 0f, 1f, 1f);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    /// <summary>Keys come from the host program: a press lasts one frame, a hold until released.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        private static readonly List<(KeyCode key, int kind)> queued = new List<(KeyCode, int)>();
        private static readonly object gate = new object();
        public static Vector3 mousePosition;
        /// <summary>kind: 0 press for one frame, 1 hold, 2 release.</summary>
        public static void Queue(KeyCode key, int kind) { lock (gate) queued.Add((key, kind)); }
        internal static void BeginFrame()
        {
            down.Clear();
            lock (gate)
            {
                foreach (var (key, kind) in queued)
                {
                    if (kind != 2 && held.Add(key)) down.Add(key);
                    if (kind == 2) held.Remove(key);
                    if (kind == 0) pressedOnce.Add(key);
                }
                queued.Clear();
            }
        }
        private static readonly HashSet<KeyCode> pressedOnce = new HashSet<KeyCode>();
        internal static void EndFrame()
        {
            foreach (KeyCode k in pressedOnce) held.Remove(k);
            pressedOnce.Clear();
        }
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool anyKeyDown => down.Count > 0;
        /// <summary>
        /// This is always 0 whatever the axis name, whereas Unity reads the configured input axis.
        /// </summary>
        public static float GetAxis(string axis) => 0f;
    }
}
