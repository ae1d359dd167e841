// Stand-in für die Unity-Engine (UnityEngine): Objekte, Komponenten und ein Frame-Takt, so weit die
// Mods sie benutzen. Kein Rendern, keine Physik außer OverlapSphere. Den Takt gibt Loop.Frame vor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Unity gives each live object a unique instance ID; here it is the runtime hash code,
        /// which two live objects can share.
        /// </summary>
        public int GetInstanceID() => GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object obj) => Loop.DestroyLater(obj);
        public static void DestroyImmediate(Object obj) => Loop.DestroyNow(obj);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, true);

        private static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, bool place) where T : Object
        {
            // Only GameObjects and Components can be copied here: a Material or other Object gives
            // a null source and a NullReferenceException, whereas Unity's Instantiate copies any
            // Object.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = source.CloneTree(null, map);
            if (place) { copy.transform.position = position; copy.transform.rotation = rotation; }
            foreach (var pair in map.ToList()) if (pair.Key is Component c && !(c is Transform)) CopySerialized(c, (Component)pair.Value, map);
            copy.Activate();
            return original is GameObject ? copy as T : map[original] as T;
        }

        // Wie Unity kopiert Instantiate nur, was serialisiert wird: öffentliche, beschreibbare Felder serialisierbarer Art.
        // Verweise innerhalb der kopierten Hierarchie zeigen auf die Kopien, Listen und Arrays werden kopiert.
        internal static void CopySerialized(Component from, Component to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    Type type = f.FieldType;
                    // Unlike Unity, fields marked NonSerialized are still copied, and private
                    // fields marked SerializeField are not.
                    if (f.IsInitOnly || typeof(Delegate).IsAssignableFrom(type) || typeof(System.Collections.IDictionary).IsAssignableFrom(type)) continue;
                    object value = f.GetValue(from);
                    if (value is System.Collections.IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var copy = (System.Collections.IList)Activator.CreateInstance(type);
                        // List elements stay the same references unless they map to a clone in the
                        // hierarchy, whereas Unity deep-copies elements of serializable classes.
                        foreach (object item in list) copy.Add(Map(item, map));
                        value = copy;
                    }
                    else if (value is Array array)
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Map(copy.GetValue(i), map), i);
                        value = copy;
                    }
                    else if (value != null && !type.IsValueType && !(value is string) && !(value is Object))
                    {
                        if (!type.IsDefined(typeof(SerializableAttribute), false)) continue;
                        // This is a shallow copy: objects nested inside the cloned class stay
                        // shared with the original, where Unity copies them deeply.
                        value = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                    }
                    f.SetValue(to, Map(value, map));
                }
        }

        private static object Map(object value, Dictionary<object, object> map)
            => value != null && map.TryGetValue(value, out object mapped) ? mapped : value;


        public static T[] FindObjectsOfType<T>() where T : Object
            => Loop.Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene = true;
        private bool active = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components) : this(name, true, components) { }

        private GameObject(string name, bool inScene, Type[] types)
        {
            this.name = name;
            this.inScene = inScene;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.Attach(this);
            components.Add(transform);
            if (inScene) Loop.Scene.Add(this);
            foreach (Type t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
            if (inScene) Activate();
        }

        /// <summary>Ein Prefab (Asset): nicht in der Szene, seine Komponenten wachen erst in Kopien auf.</summary>
        public static GameObject CreatePrefab(string name, params Type[] components) => new GameObject(name, false, components);

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This stub never calls OnEnable or OnDisable, here or in AddComponent or Destroy, while
        /// Unity calls them whenever activity changes.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (value) Activate();
        }

        internal void Activate()
        {
            if (!inScene || !activeInHierarchy) return;
            foreach (MonoBehaviour m in components.OfType<MonoBehaviour>().OrderBy(m => m.ExecutionOrder).ToList())
                if (!m.awake && m.gameObject == this) m.Wake();
            foreach (Transform child in transform.children.ToList()) child.gameObject.Activate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (inScene && c is MonoBehaviour m && activeInHierarchy) m.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => c as Object != null);
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c != null);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal GameObject CloneTree(Transform parent, Dictionary<object, object> map)
        {
            // Unity appends (Clone) to the root name every time, giving X(Clone)(Clone) for a copy
            // of a copy; this stub adds it only once.
            var copy = new GameObject(name.EndsWith("(Clone)") || parent != null ? name : name + "(Clone)", false, Type.EmptyTypes)
                { layer = layer, active = active, inScene = true };
            map[this] = copy;
            copy.components.Clear();
            foreach (Component c in components)
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.Attach(copy);
                if (c is Transform t)
                {
                    copy.transform = (Transform)cc;
                    copy.transform.localPosition = t.localPosition;
                    copy.transform.rotation = t.rotation;
                    copy.transform.localScale = t.localScale;
                    if (t is RectTransform rt) CopySerialized(rt, cc, map);
                }
                copy.components.Add(cc);
                map[c] = cc;
            }
            copy.transform.parent = parent;
            parent?.children.Add(copy.transform);
            Loop.Scene.Add(copy);
            foreach (Transform child in transform.children) child.gameObject.CloneTree(copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        private GameObject owner;
        /// <summary>
        /// The name is taken once, so renaming the GameObject later does not rename its components
        /// as it does in Unity.
        /// </summary>
        internal void Attach(GameObject go) { owner = go; name = go.name; }
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent(type) is Component c) return c;
            return null;
        }
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; internal set; }
        public Vector3 localPosition { get; set; }
        /// <summary>
        /// The rotation is stored as given: unlike Unity, a child's rotation is not combined with
        /// its parent's.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            // World position is only the sum of local offsets up the chain; unlike Unity, parent
            // rotation and scale are ignored.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
            if (newParent != null && newParent.gameObject.inScene) gameObject.Activate();
        }

        /// <summary>
        /// Only direct children are matched, by exact name; Unity's Find also follows paths
        /// separated by slashes.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c != null && c.name == childName);

        internal new T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy || !t.gameObject.inScene)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        internal new T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                result.AddRange(t.gameObject.components.OfType<T>().Where(c => c as Object != null));
                foreach (Transform child in t.children) Walk(child);
            }
            Walk(this);
            return result.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>Komponenten mit Awake, Start, Update, OnDestroy und Invoke wie in Unity, aufgerufen per Name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool started, awake;
        internal List<(string method, float at, float rate)> invokes = new List<(string, float, float)>();
        internal virtual int ExecutionOrder => 0;

        internal void Wake() { awake = true; Loop.Behaviours.Add(this); Call("Awake"); }

        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }

        public void Invoke(string methodName, float time) => invokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add((methodName, Time.time + time, repeatRate));
    }

    /// <summary>Der Frame-Takt: Start, Update und fällige Invokes aller lebenden Komponenten, danach das Zerstören.</summary>
    public static class Loop
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> Doomed = new List<Object>();

        /// <summary>
        /// Unlike Unity's player loop, a frame here calls no FixedUpdate, LateUpdate, OnEnable or
        /// coroutines: only Start, Update and due Invoke calls, followed by pending destroys.
        /// </summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour b in Behaviours.ToList()) if (Runs(b) && !b.started) { b.started = true; Guard(b, "Start"); }
            foreach (MonoBehaviour b in Behaviours.ToList()) if (Runs(b) && b.started) Guard(b, "Update");
            foreach (MonoBehaviour b in Behaviours.ToList())
            {
                if (!Runs(b)) continue;
                for (int i = 0; i < b.invokes.Count; i++)
                {
                    var (method, at, rate) = b.invokes[i];
                    if (at > Time.time) continue;
                    if (rate < 0f) b.invokes.RemoveAt(i--); else b.invokes[i] = (method, at + Math.Max(rate, deltaTime), rate);
                    Guard(b, method);
                    if (!Runs(b)) break;
                }
            }
            foreach (Object o in Doomed.ToList()) DestroyNow(o);
            Doomed.Clear();
            Input.EndFrame();
        }

        /// <summary>Frames über so viele Sekunden Spielzeit.</summary>
        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) Frame(deltaTime);
        }

        private static bool Runs(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        // Eine Ausnahme in einem Skript hält den Frame nicht an, wie in Unity.
        private static void Guard(MonoBehaviour b, string method)
        {
            try { b.Call(method); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void DestroyLater(Object obj) { if (obj != null && !Doomed.Contains(obj)) Doomed.Add(obj); }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is Transform t) obj = t.gameObject;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToList()) if (!(c is Transform)) DestroyNow(c);
                go.transform.parent?.children.Remove(go.transform);
                go.transform.destroyed = true;
                Scene.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour b && Behaviours.Remove(b))
                {
                    try { b.Call("OnDestroy"); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Tasten und Maus: gesetzt vom Aufrufer (Press/Release), "Down" gilt einen Frame lang.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> DownNow = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => DownNow.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static void Press(params KeyCode[] keys) { foreach (KeyCode k in keys) if (Held.Add(k)) DownNow.Add(k); }
        public static void Release(params KeyCode[] keys) { foreach (KeyCode k in keys) Held.Remove(k); }
        public static void ReleaseAll() { Held.Clear(); DownNow.Clear(); }
        internal static void EndFrame() => DownNow.Clear();
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.WriteLine(e);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly string[] Names =
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain",
              "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "Default_small", "vehicle" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | (1 << l));
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
    }
    public class BoxCollider : Collider { }

    public static class Physics
    {
        /// <summary>Alle aktiven Collider, deren Objekt im Radius liegt und deren Ebene in der Maske ist.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    && Vector3.Distance(c.transform.position, position) <= radius)
                .ToArray();
    }

    public class Material : Object
    {
        public Color color { get; set; } = Color.white;
        public Material(Material source) { color = source.color; name = source.name; }
        public Material() { }
    }

    public class Renderer : Component
    {
        private Material material_;
        public Material sharedMaterial { get; set; } = new Material();
        // Wie in Unity: der erste Zugriff macht eine eigene Kopie des geteilten Materials.
        public Material material { get => material_ ??= new Material(sharedMaterial); set => material_ = value; }
    }
    public class MeshRenderer : Renderer { }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Texture, rect and pivot are ignored, so the sprite carries none of them, unlike in
        /// Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These are plain, independent fields. In Unity, offsetMin, offsetMax, sizeDelta and
        /// anchoredPosition are linked, so setting offsets changes sizeDelta; here a label
        /// stretched by offsets keeps a sizeDelta of zero, and no layout is ever computed.
        /// </summary>
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    /// <summary>Eine Leinwand: nur was unter ihr liegt, zeigt die GUI.</summary>
    public class Canvas : Behaviour { }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        /// <summary>
        /// Near zero this allows an absolute gap of 1e-5, far wider than Unity's tolerance, which
        /// scales with the values and bottoms out at a few float epsilons.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-5f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public static class Random
    {
        /// <summary>
        /// With a fixed seed, every run gives the same sequence, while Unity seeds its generator
        /// differently at each start.
        /// </summary>
        private static readonly System.Random rng = new System.Random(1);
        public static float value => (float)rng.NextDouble();
        /// <summary>
        /// NextDouble never reaches 1, so max is never returned, although Unity's float Range
        /// includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() * 7 ^ z.GetHashCode() * 13;
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2, xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new Vector3((1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
                (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
                (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        /// <summary>
        /// This comparison is exact, whereas Unity's Color equality allows a small tolerance.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() * 3 ^ b.GetHashCode() * 7 ^ a.GetHashCode() * 11;
        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action call) => listeners.Add(call);
        public void Invoke() { foreach (Action a in listeners.ToList()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        /// <summary>
        /// Nothing in this stub turns Input into clicks, so onClick only fires when a caller
        /// invokes it directly.
        /// </summary>
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class ScrollRect : MonoBehaviour
    {
        /// <summary>
        /// No scrolling happens here; Unity's ScrollRect moves its content on drag and mouse wheel.
        /// </summary>
        public RectTransform content;
    }

    public class RectMask2D : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
    }
}
