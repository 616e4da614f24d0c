// Stand-in for Unity's player loop: keeps the live objects, sends Awake/OnEnable/Start/Update/
// LateUpdate/OnGUI/OnDestroy/OnApplicationQuit, steps coroutines each frame and loads scenes.
// The host program calls RunFrame about 60 times a second.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly HashSet<Component> awake = new HashSet<Component>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly List<(float at, Action act)> later = new List<(float, Action)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static string SceneName { get; private set; } = "";
        public static bool QuitRequested;
        public static int MakingPrefabs;
        /// <summary>Called after a scene is loaded so the stand-in game can build that scene's world.</summary>
        public static event Action<string> SceneLoaded;
        /// <summary>Resources.Load's answers, filled by the stand-in game.</summary>
        public static Func<string, Object> ResourceLoader;
        /// <summary>Logs an exception from a message or coroutine; the frame goes on, as in Unity.</summary>
        public static Action<Exception> OnException = e => Console.WriteLine(e);

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Unregister(GameObject go) => objects.Remove(go);
        public static IEnumerable<GameObject> Objects() => objects.Where(g => !g.destroyed && !g.prefab).ToList();
        internal static IEnumerable<Object> Live(Type t, bool withPrefabs)
        {
            foreach (GameObject go in objects.ToList())
            {
                if (go.destroyed || (!withPrefabs && (go.prefab || !go.activeInHierarchy))) continue;
                if (t.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.components.ToList())
                    if (t.IsInstanceOfType(c) && !c.destroyed && (withPrefabs || !(c is Behaviour b) || b.enabled)) yield return c;
            }
        }
        internal static Object LoadResource(string path) => ResourceLoader?.Invoke(path);

        /// <summary>Objects made inside this scope are prefabs: outside any scene, never updated.</summary>
        public static GameObject Prefab(string name) => new GameObject(name, true);
        public static void MarkPrefab(GameObject go)
        {
            go.prefab = true;
            foreach (Transform child in go.transform) MarkPrefab(child.gameObject);
        }

        private static MethodInfo Message(Type t, string name)
        {
            if (messages.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type b = t; b != null && m == null && b != typeof(MonoBehaviour); b = b.BaseType)
                m = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(t, name)] = m;
        }
        private static void Send(Component c, string name)
        {
            MethodInfo m = Message(c.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { OnException(e.InnerException ?? e); }
            catch (Exception e) { OnException(e); }
        }
        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb) || c.destroyed) return;
            if (awake.Add(c)) Send(c, "Awake");
            if (mb.enabled && !c.destroyed) Send(c, "OnEnable");
        }
        internal static void Enabled(Behaviour b) { if (b is MonoBehaviour && b.gameObject != null && b.gameObject.activeInHierarchy && awake.Contains(b)) Send(b, "OnEnable"); }
        internal static void Destroyed(Component c)
        {
            if (awake.Remove(c)) Send(c, "OnDestroy");
            started.Remove(c);
        }

        public static void Later(float delay, Action act) => later.Add((Time.time + delay, act));

        private static IEnumerable<MonoBehaviour> Behaviours()
        {
            foreach (GameObject go in objects.ToList())
            {
                if (go.destroyed || go.prefab || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToList())
                    if (c is MonoBehaviour mb && !c.destroyed && mb.enabled && awake.Contains(c)) yield return mb;
            }
        }

        /// <summary>
        /// This stub never sends FixedUpdate, unlike Unity's player loop.
        /// </summary>
        public static void RunFrame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Input.BeginFrame();
            foreach (MonoBehaviour mb in Behaviours().ToList())
                if (started.Add(mb)) Send(mb, "Start");
            foreach (MonoBehaviour mb in Behaviours().ToList()) if (!mb.destroyed) Send(mb, "Update");
            foreach (var l in later.Where(l => l.at <= Time.time).ToList())
            {
                later.Remove(l);
                try { l.act(); } catch (Exception e) { OnException(e); }
            }
            foreach (Coroutine co in coroutines.ToList()) Step(co);
            coroutines.RemoveAll(c => c.done);
            foreach (MonoBehaviour mb in Behaviours().ToList()) if (!mb.destroyed) Send(mb, "LateUpdate");
            GUI.BeginFrame();
            // OnGUI gets only one Layout pass and one Repaint pass per frame. Unity also sends
            // OnGUI for input events such as mouse and key events.
            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type };
                GUI.BeginPass(type);
                foreach (MonoBehaviour mb in Behaviours().ToList()) if (!mb.destroyed) Send(mb, "OnGUI");
            }
            GUI.EndFrame();
            Input.EndFrame();
        }

        internal static void Step(Coroutine co)
        {
            if (co.done) return;
            if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { co.done = true; return; }
            if (co.waitFor != null && !co.waitFor.done) return;
            co.waitFor = null;
            if (co.waitUntil > Time.time) return;
            try
            {
                while (co.stack.Count > 0)
                {
                    IEnumerator top = co.stack.Peek();
                    if (!top.MoveNext()) { co.stack.Pop(); continue; }
                    object y = top.Current;
                    if (y is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                    else if (y is Coroutine inner) co.waitFor = inner;
                    else if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                    // Any other yielded value, WaitForEndOfFrame included, resumes at the next
                    // frame's step. Unity resumes WaitForEndOfFrame at the end of the same frame.
                    return;
                }
            }
            catch (Exception e) { OnException(e); }
            co.done = true;
        }

        /// <summary>
        /// The scene change happens at once here. Unity's LoadScene completes in the next frame, so
        /// in Unity the old scene's objects stay live until then.
        /// </summary>
        public static void LoadScene(string name)
        {
            foreach (GameObject go in objects.ToList())
                if (!go.destroyed && !go.prefab && !go.keep && go.transform.parent == null) go.DestroyTree();
            SceneName = name;
            SceneLoaded?.Invoke(name);
        }

        /// <summary>Sends OnApplicationQuit; returns how many behaviours have one.</summary>
        public static int Quit()
        {
            int n = 0;
            foreach (MonoBehaviour mb in Behaviours().ToList())
                if (Message(mb.GetType(), "OnApplicationQuit") != null) { Send(mb, "OnApplicationQuit"); n++; }
            return n;
        }
    }
}
