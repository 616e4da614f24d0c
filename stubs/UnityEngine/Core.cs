// Stand-in for Unity's object model: Object (a destroyed one compares equal to null), GameObject
// holding components, Transform parents, MonoBehaviour with coroutines, Instantiate as a deep copy,
// prefabs (objects outside any scene) and scenes that destroy what is not DontDestroyOnLoad.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        internal bool destroyed;
        private readonly int id = ++nextId;
        private string objName = "";
        public virtual string name { get => objName; set => objName = value; }
        public override int GetHashCode() => id;
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && destroyed);
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override string ToString() => name;

        public static void Destroy(Object o) => Destroy(o, 0f);
        /// <summary>
        /// A zero delay destroys the object at once in this stub. Unity defers Destroy until after
        /// the current frame's Update loop, so in Unity the object still tests as live until then.
        /// </summary>
        public static void Destroy(Object o, float t)
        {
            if (o == null) return;
            if (t > 0f) { Engine.Later(t, () => Destroy(o)); return; }
            DestroyImmediate(o);
        }
        public static void DestroyImmediate(Object o)
        {
            if (o == null) return;
            // Passing a Transform here destroys its whole GameObject in this stub. Unity refuses
            // to destroy a Transform component and logs an error instead.
            if (o is GameObject go) go.DestroyTree();
            else if (o is Transform tr) tr.gameObject.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            // For a child object this stub keeps the child's whole root hierarchy. Unity's
            // DontDestroyOnLoad acts only on root objects and logs a warning for any other object.
            if (go != null) go.transform.root.gameObject.keep = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object => (T)Instantiate((Object)original, pos, rot);
        public static Object Instantiate(Object original) => Clone(original, null, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, null, null);
        public static Object Instantiate(Object original, Vector3 pos, Quaternion rot) => Clone(original, null, pos, rot);
        private static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // An object that is neither a GameObject nor a Component is copied shallowly and keeps
            // its name unchanged. Unity's Instantiate gives such a copy a "(Clone)" suffix.
            if (src == null) return (Object)original.MemberwiseClone();
            GameObject clone = GameObject.CopyTree(src, parent);
            clone.name = src.name + "(Clone)";
            if (pos.HasValue) clone.transform.position = pos.Value;
            if (rot.HasValue) clone.transform.rotation = rot.Value;
            clone.AwakeTree();
            if (original is Component comp) return clone.GetComponent(comp.GetType());
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type t) => FindObjectsOfType(t).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t) => Engine.Live(t, false).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        internal bool prefab;
        private bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] types) : this(name, false) { foreach (Type t in types) AddComponent(t); }
        internal GameObject(string name, bool asPrefab)
        {
            this.name = name;
            prefab = asPrefab || Engine.MakingPrefabs > 0;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            Engine.Register(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Deactivating sends no OnDisable in this stub, unlike Unity. Reactivating goes through
        /// AwakeTree, which sends Awake only once per component and OnEnable every time.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) AwakeTree();
        }
        public SceneManagement.Scene scene => prefab ? default : new SceneManagement.Scene(keep ? "DontDestroyOnLoad" : Engine.SceneName);
        public bool IsPrefab => prefab;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.Attach(this);
            components.Add(c);
            if (activeInHierarchy && !prefab) Engine.Awaken(c);
            return c;
        }
        internal void RemoveComponent(Component c)
        {
            if (c.destroyed) return;
            Engine.Destroyed(c);
            c.destroyed = true;
            components.Remove(c);
        }
        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToList()) RemoveComponent(c);
            transform.destroyed = true;
            destroyed = true;
            transform.SetParent(null);
            Engine.Unregister(this);
        }
        internal void AwakeTree()
        {
            if (!activeInHierarchy || prefab) return;
            foreach (Component c in components.ToList()) Engine.Awaken(c);
            foreach (Transform child in transform.children.ToList()) child.gameObject.AwakeTree();
        }

        internal static GameObject CopyTree(GameObject src, Transform parent)
        {
            var map = new Dictionary<object, object>();
            GameObject clone = CopyNode(src, map);
            foreach (var pair in map.ToList())
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            if (parent != null) clone.transform.SetParent(parent, false);
            return clone;
        }
        private static GameObject CopyNode(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag, active = src.active };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.ShallowCopy();
                copy.ResetIdentity();
                copy.Attach(go);
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.children)
                CopyNode(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }
        /// <summary>Points the copy's references at the copied hierarchy and copies its own lists and plain objects, as Unity's serializer does.</summary>
        private static void Remap(Component c, Dictionary<object, object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    object copy = CopyValue(v, map, 0);
                    if (!ReferenceEquals(copy, v)) f.SetValue(c, copy);
                }
        }

        private static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null || v is string || v is Type || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (map.TryGetValue(v, out object mapped)) return mapped;
            if (v is Object || v is Delegate || v.GetType().IsValueType || depth > 6) return v;
            Type type = v.GetType();
            object copy;
            if (v is Array array)
            {
                var a = Array.CreateInstance(type.GetElementType(), array.Length);
                map[v] = a;
                for (int i = 0; i < array.Length; i++) a.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return a;
            }
            if (v is IList list && type.IsGenericType)
            {
                var l = (IList)Activator.CreateInstance(type);
                map[v] = l;
                foreach (object e in list) l.Add(CopyValue(e, map, depth + 1));
                return l;
            }
            if (v is IDictionary dict && type.IsGenericType)
            {
                var d = (IDictionary)Activator.CreateInstance(type);
                map[v] = d;
                foreach (DictionaryEntry e in dict) d[CopyValue(e.Key, map, depth + 1)] = CopyValue(e.Value, map, depth + 1);
                return d;
            }
            if (type.Assembly == typeof(Object).Assembly || type.Assembly.GetName().Name == "System.Private.CoreLib") return v;
            copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            map[v] = copy;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object fv = f.GetValue(copy);
                    object fc = CopyValue(fv, map, depth + 1);
                    if (!ReferenceEquals(fc, fv)) f.SetValue(copy, fc);
                }
            return copy;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public Component GetComponent(string typeName) => components.FirstOrDefault(c => c.GetType().Name == typeName);
        public T[] GetComponents<T>() => components.Where(c => c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool inactive, List<T> list)
        {
            if (!inactive && !go.activeInHierarchy && !go.prefab) return;
            list.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, inactive, list);
        }
        /// <summary>
        /// This stub searches inactive parents too. Unity's GetComponentInParent without arguments
        /// returns only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default;
        }
        /// <summary>
        /// If no component has the named method, this stub passes over it silently. Unity's
        /// SendMessage requires a receiver by default and logs an error when there is none.
        /// </summary>
        public void SendMessage(string method, object arg = null)
        {
            foreach (Component c in components.ToList())
                c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, arg == null ? null : new[] { arg });
        }
        public static GameObject Find(string name) => Engine.Objects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        private GameObject owner;
        internal void Attach(GameObject go) { owner = go; }
        internal object ShallowCopy() => MemberwiseClone();
        internal void ResetIdentity() { destroyed = false; }
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type t) => owner.GetComponent(t);
        public Component GetComponent(string typeName) => owner.GetComponent(typeName);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public void SendMessage(string method, object arg = null) => owner.SendMessage(method, arg);
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentT;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }
        public Vector3 position
        {
            // The world position applies each parent's scale but not its rotation, unlike Unity.
            // For example, a parent at (1,0,0) with scale 2 and a local position of (1,0,0) gives
            // (3,0,0) whatever the parent's rotation.
            get => parentT == null ? localPosition : parentT.position + Vector3.Scale(localPosition, parentT.lossyScale);
            set => localPosition = parentT == null ? value : Div(value - parentT.position, parentT.lossyScale);
        }
        private static Vector3 Div(Vector3 a, Vector3 s) => new Vector3(s.x == 0 ? 0 : a.x / s.x, s.y == 0 ? 0 : a.y / s.y, s.z == 0 ? 0 : a.z / s.z);
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            // Setting the world rotation keeps only the z angle relative to the parent. Unity
            // keeps the full 3D rotation.
            set => localRotation = parentT == null ? value : Quaternion.Euler(0f, 0f, value.eulerAngles.z - parentT.rotation.eulerAngles.z);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        /// <summary>
        /// The x and y arguments are ignored, and only z is added to the local z angle. Unity
        /// applies all three.
        /// </summary>
        public void Rotate(float x, float y, float z) { localRotation = Quaternion.Euler(0f, 0f, localRotation.eulerAngles.z + z); }
        /// <summary>
        /// Only a direct child with exactly this name is found. Unity's Transform.Find also accepts
        /// a slash-separated path.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        private bool on = true;
        /// <summary>
        /// Turning a behaviour off sends no OnDisable here, unlike Unity. Turning it on sends
        /// OnEnable only if the behaviour has already had Awake and its object is active.
        /// </summary>
        public bool enabled { get => on; set { bool was = on; on = value; if (value && !was) Engine.Enabled(this); } }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public class CustomYieldInstruction : YieldInstruction, IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil;
        internal Coroutine waitFor;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Engine.Step(co);
            if (!co.done) Engine.coroutines.Add(co);
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) co.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine co in Engine.coroutines) if (co.owner == this && co.stack.Contains(routine)) co.done = true; }
        public void Invoke(string method, float delay) => Engine.Later(delay, () => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null));
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        public Material sharedMaterial { get => material; set => material = value; }
        public Material[] sharedMaterials { get => new[] { material }; set => material = value.Length > 0 ? value[0] : null; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public int sortingOrder;
        public string sortingLayerName = "Default";
        /// <summary>
        /// isVisible only mirrors enabled, and bounds is always a unit box at the transform's
        /// position. Unity derives visibility from cameras and bounds from the actual geometry.
        /// </summary>
        public bool isVisible => enabled;
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public class MeshRenderer : Renderer { }
    public class Mesh : Object { public Vector3[] vertices = new Vector3[0]; public Vector2[] uv = new Vector2[0]; public int vertexCount => vertices.Length; }
    public class MeshFilter : Component { public Mesh mesh; public Mesh sharedMesh { get => mesh; set => mesh = value; } }
    /// <summary>
    /// Play and Stop do nothing in this stub.
    /// </summary>
    public class Animation : Behaviour { public void Play() { } public void Stop() { } }
    public class Light : Behaviour { public Color color; }
    public class Camera : Behaviour
    {
        /// <summary>
        /// This stub returns the first enabled camera whatever its tag. Unity's Camera.main only
        /// considers cameras tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        /// <summary>
        /// The screen point uses a fixed 16 pixels per world unit measured from the camera's
        /// position, centred on the screen, with z always 0. Camera rotation and projection are
        /// ignored. For example, with the camera at the origin, a point at (2,1) maps to (992,556)
        /// on a 1920x1080 screen.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p) => new Vector3((p.x - transform.position.x) * 16f + Screen.width / 2f, (p.y - transform.position.y) * 16f + Screen.height / 2f, 0f);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size / 2f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
    }

    public struct LayerMask
    {
        public int value;
        /// <summary>
        /// This stub builds every layer name from its number. Unity returns the name set in the
        /// project's layer settings.
        /// </summary>
        public static string LayerToName(int layer) => "Layer" + layer;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader carrying the given name. Unity's Shader.Find returns
        /// null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        private static readonly List<string> ids = new List<string>();
        public static int PropertyToID(string name) { int i = ids.IndexOf(name); if (i < 0) { ids.Add(name); i = ids.Count - 1; } return i; }
        internal static string NameOf(int id) => id >= 0 && id < ids.Count ? ids[id] : "";
    }
    public class Material : Object
    {
        private readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source?.shader; if (source != null) foreach (var p in source.props) props[p.Key] = p.Value; mainTexture = source?.mainTexture; }
        public Texture mainTexture;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string n, Color c) { props[n] = c; }
        public Color GetColor(string n) => props.TryGetValue(n, out object v) ? (Color)v : Color.white;
        public void SetFloat(string n, float f) { props[n] = f; }
        public float GetFloat(string n) => props.TryGetValue(n, out object v) ? (float)v : 0f;
        public bool HasProperty(string n) => props.ContainsKey(n);
        public void SetVector(string n, Vector4 v) { props[n] = v; }
        public Vector4 GetVector(string n) => props.TryGetValue(n, out object v) ? (Vector4)v : Vector4.zero;
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public Vector4 GetVector(int id) => GetVector(Shader.NameOf(id));
    }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }
    /// <summary>Holds its pixels in memory; nothing is drawn.</summary>
    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[Math.Max(1, width * height)]; }
        /// <summary>
        /// The format and mipmap arguments are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipmap) : this(width, height) { }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void Apply() { }
    }
    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        /// <summary>
        /// The pivot argument is ignored.
        /// </summary>
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t, rect = r };
    }
    public class Font : Object { }
    public class ParticleSystem : Component { }
    public class ScriptableObject : Object { }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        /// <summary>
        /// Warnings and errors are written to the console exactly like plain log messages.
        /// </summary>
        public static void LogWarning(object m) => Console.WriteLine(m);
        public static void LogError(object m) => Console.WriteLine(m);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live(typeof(T), true).Cast<T>().ToArray();
        public static Object Load(string path) => Engine.LoadResource(path);
        public static T Load<T>(string path) where T : Object => Load(path) as T;
    }

    public static class Time
    {
        public static float timeScale = 1f;
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Application
    {
        public static bool runInBackground;
        public static string version = "2.1.9";
        public static string persistentDataPath => System.IO.Path.Combine(Environment.CurrentDirectory, "Saves");
        /// <summary>
        /// This only sets Engine.QuitRequested; nothing shuts down inside this call.
        /// </summary>
        public static void Quit() { Engine.QuitRequested = true; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly string sceneName;
        public Scene(string name) { sceneName = name; }
        public string name => sceneName;
        public bool IsValid() => sceneName != null;
    }
    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene(Engine.SceneName);
        public static void LoadScene(string name) => Engine.LoadScene(name);
    }
}
