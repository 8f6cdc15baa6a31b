// Stand-in for the Unity engine (not Unity's code): object model - Object, GameObject, Transform, Component, MonoBehaviour, frame step.
// Copy hook for other stand-in files: override `internal virtual Object CloneObject()` to return a new instance
// holding a copy of this object's data (Texture2D, Mesh, Material do). Object.Instantiate calls it for objects that are
// neither GameObjects nor Components and names the copy "<name>(Clone)". The default copies the instance fields.
// Instantiate of a GameObject copies each component's fields of serialisable types (primitives, strings, enums, structs,
// engine objects, arrays/List<> of those, classes marked [Serializable]); others keep the new component's initial value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity object model so scripts can run outside the engine. An object stays live
    /// until it is destroyed. GameObjects hold components and form a Transform tree whose roots sit
    /// in a static scene list. Instantiate deep-copies trees through reflection, and lifecycle
    /// messages are looked up and invoked by reflection. Frame.Step, which the host calls once per
    /// frame, advances Time and then runs Start, Update, coroutines and LateUpdate over the active
    /// part of the scene.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string _name = "";
        /// <summary>
        /// Reading or setting name on a destroyed object still works in this stub, unlike Unity,
        /// which throws MissingReferenceException.
        /// </summary>
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object exists) => Alive(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool ax = Alive(x), ay = Alive(y);
            if (!ax || !ay) return ax == ay;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        internal virtual Object CloneObject()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            Cloner.CopyFields(this, copy, typeof(Object), null, true);
            return copy;
        }

        /// <summary>
        /// Destroy takes effect at once here, unlike Unity, which destroys the object at the end of
        /// the current frame. Code later in the same frame therefore already sees the object as
        /// gone.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, unlike Unity, which refuses to destroy an
        /// asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree(true);
            else if (obj is Component c) c.DestroyComponent();
            else obj.destroyed = true;
        }
        /// <summary>
        /// Empty in this stub. Unity keeps the target alive across scene loads, but nothing here
        /// ever unloads a scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Instantiate(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Instantiate(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Instantiate(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, false, (position, rotation));

        // Scene objects only (GameObjects and components under the scene's roots).
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            foreach (var go in GameObject.scene.ToList())
            {
                if (type.IsInstanceOfType(go) && (includeInactive || go.activeInHierarchy)) list.Add(go);
                foreach (var t in go.GetComponentsInChildren<Transform>(includeInactive))
                {
                    if (type == typeof(GameObject) && t.gameObject != go) list.Add(t.gameObject);
                    list.AddRange(t.gameObject.GetComponents(type));
                }
            }
            return list.ToArray();
        }
    }
}

namespace UnityEngine
{
    // Deep copy for Instantiate: GameObject trees get new objects, references inside the tree remapped, assets shared.
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) { Lifecycle.Call(so, "Awake"); Lifecycle.Call(so, "OnEnable"); }
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(srcGo.transform, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component oc && !(oc is Transform))
                    CopyFields(oc, pair.Value, typeof(Component), map, false);
            root.gameObject.name = srcGo.name + "(Clone)";
            if (parent == null || worldPositionStays)
            {   // the clone starts where the original is in the world
                var st = srcGo.transform;
                root.localScale = st.lossyScale;
                root.SetPositionAndRotation(st.position, st.rotation);
            }
            Lifecycle.ChangeActivation(root, () =>
            {
                if (parent != null) root.SetParent(parent, worldPositionStays);
                if (pose.HasValue) root.SetPositionAndRotation(pose.Value.pos, pose.Value.rot);
            }, true);
            return map[original];
        }

        static Transform CopyTree(Transform src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.gameObject.name, false);
            var s = src.gameObject;
            go.layer = s.layer; go.hideFlags = s.hideFlags; go.activeSelfField = s.activeSelfField;
            var t = go.transform;
            t.localPosition = src.localPosition; t.localRotation = src.localRotation; t.localScale = src.localScale;
            map[s] = go; map[src] = t;
            foreach (var c in s.components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(nc);
                map[c] = nc;
            }
            foreach (var child in src.children)
            {
                var ct = CopyTree(child, map);
                ct.parentField = t; t.children.Add(ct); GameObject.scene.Remove(ct.gameObject);
            }
            return t;
        }

        internal static void CopyFields(object from, object to, Type stop, Dictionary<Object, Object> map, bool shareOther)
        {
            for (var t = from.GetType(); t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !shareOther) continue;
                    if (!shareOther && !Serialisable(f.FieldType)) continue; // Unity leaves such fields at their initial value
                    f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
                }
        }

        static bool Serialisable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serialisable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialisable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract && !typeof(Object).IsAssignableFrom(t)) return false;
            return t.IsValueType || t.IsSerializable && !Library(t);
        }
        static bool Library(Type t) => t.Namespace != null && t.Namespace.StartsWith("System"); // Dictionary, HashSet...: not serialised

        internal static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 12) return v;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var nl = (IList)Activator.CreateInstance(t, src.Count);
                foreach (var e in src) nl.Add(CopyValue(e, map, depth + 1));
                return nl;
            }
            if (t.IsValueType)
            {
                if (Plain(t)) return v;
                object box = v;
                CopyInto(v, box, map, depth);
                return box;
            }
            if (!t.IsSerializable || Library(t) || typeof(Delegate).IsAssignableFrom(t)) return v;
            var n = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            CopyInto(v, n, map, depth);
            return n;
        }

        static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();
        static bool Plain(Type t) // a value type without references inside
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (!t.IsValueType) return false;
            lock (plain) if (plain.TryGetValue(t, out var p)) return p;
            bool r = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => f.FieldType != t && Plain(f.FieldType));
            lock (plain) plain[t] = r;
            return r;
        }

        static void CopyInto(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (var t = from.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                    f.SetValue(to, CopyValue(f.GetValue(from), map, depth + 1));
        }
    }

    // Finds and calls the lifecycle methods (any visibility) and keeps activation transitions.
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string method)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, method), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return cache[(type, method)] = m;
            }
        }

        internal static object Call(Object target, string method)
        {
            var m = Find(target.GetType(), method);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        // Runs `change`, then Awake/OnEnable or OnDisable for behaviours whose active state changed under root.
        internal static void ChangeActivation(Transform root, Action change, bool fresh = false)
        {
            var before = new Dictionary<MonoBehaviour, bool>();
            foreach (var mb in Behaviours(root)) before[mb] = !fresh && mb.isActiveAndEnabled;
            change();
            foreach (var mb in Behaviours(root))
            {
                if (mb.destroyed) continue;
                bool was = before.TryGetValue(mb, out var b) && b;
                if (mb.gameObject.activeInHierarchy && !mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
                if (mb.destroyed) continue;
                bool now = mb.isActiveAndEnabled;
                if (now && !was) Call(mb, "OnEnable");
                else if (was && !now) { Call(mb, "OnDisable"); }
                if (!mb.gameObject.activeInHierarchy) mb.StopAllCoroutines();
            }
        }

        static List<MonoBehaviour> Behaviours(Transform root)
        {
            var list = new List<MonoBehaviour>();
            void Walk(Transform t)
            {
                foreach (var c in t.gameObject.components) if (c is MonoBehaviour mb) list.Add(mb);
                foreach (var ch in t.children) Walk(ch);
            }
            if (root) Walk(root);
            return list;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>(); // root objects, kept alive as a scene does
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, bool _)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            scene.Add(this);
        }

        internal void Attach(Component c) { c.go = this; components.Add(c); }

        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !destroyed && activeSelfField && (transform.parentField == null || transform.parentField.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            Lifecycle.ChangeActivation(transform, () => activeSelfField = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.awoken = true;
                Lifecycle.Call(mb, "Awake");
                if (!mb.destroyed && mb.isActiveAndEnabled) Lifecycle.Call(mb, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                list.AddRange(t.gameObject.GetComponents(type));
                foreach (var ch in t.children) Walk(ch);
            }
            Walk(transform);
            return list.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parentField)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        internal void DestroyTree(bool detach)
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToList()) ch.gameObject.DestroyTree(false);
            foreach (var c in components.ToList()) if (!(c is Transform)) c.DestroyComponent();
            if (detach && transform.parentField != null) transform.parentField.children.Remove(transform);
            scene.Remove(this);
            destroyed = true;
            transform.destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            // Destroying a Transform is silently skipped here, unlike Unity, which logs an error
            // that a transform may not be destroyed.
            if (destroyed || this is Transform) return;
            if (this is MonoBehaviour mb)
            {
                if (mb.isActiveAndEnabled) Lifecycle.Call(mb, "OnDisable");
                mb.StopAllCoroutines();
                if (mb.awoken) Lifecycle.Call(mb, "OnDestroy");
            }
            go.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (value == _enabled) return;
                bool was = isActiveAndEnabled;
                _enabled = value;
                if (this is MonoBehaviour mb && mb.awoken && was != isActiveAndEnabled)
                    Lifecycle.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        [NonSerialized] internal readonly List<Coroutine> routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            routines.Add(c);
            if (!gameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!"); c.done = true; }
            else c.Advance();
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }

    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Call(so, "Awake");
            Lifecycle.Call(so, "OnEnable");
            return so;
        }
    }

    public sealed class Coroutine
    {
        readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Runs the routine until its next yield that waits (null waits one frame).
        internal void Advance()
        {
            if (done) return;
            if (!owner || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (waitFor != null && !waitFor.done) return;
            waitFor = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case Coroutine c: waitFor = c; if (c.done) continue; return;
                    // Any other yielded value, including Unity YieldInstruction types such as
                    // WaitForSeconds, resumes on the next Step here, unlike Unity, which waits for
                    // that instruction's own condition.
                    default: return;
                }
            }
            done = true;
        }
    }

    // Host frame step: the host calls Frame.Step once per frame.
    public static class Frame
    {
        /// <summary>
        /// Unlike Unity, no FixedUpdate or physics step ever runs here; only Start, Update,
        /// coroutines and LateUpdate do.
        /// </summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            var behaviours = AllBehaviours();
            foreach (var mb in behaviours)
                if (!mb.destroyed && mb.isActiveAndEnabled && !mb.started) { mb.started = true; Lifecycle.Call(mb, "Start"); }
            foreach (var mb in behaviours)
                if (!mb.destroyed && mb.isActiveAndEnabled && mb.started) Lifecycle.Call(mb, "Update");
            foreach (var mb in behaviours)
                foreach (var c in mb.routines.ToList()) { c.Advance(); if (c.done) mb.routines.Remove(c); }
            foreach (var mb in behaviours)
                if (!mb.destroyed && mb.isActiveAndEnabled && mb.started) Lifecycle.Call(mb, "LateUpdate");
        }

        static List<MonoBehaviour> AllBehaviours()
        {
            var list = new List<MonoBehaviour>();
            void Walk(Transform t)
            {
                foreach (var c in t.gameObject.components) if (c is MonoBehaviour mb) list.Add(mb);
                foreach (var ch in t.children) Walk(ch);
            }
            foreach (var go in GameObject.scene.ToList()) if (go.activeInHierarchy) Walk(go.transform);
            return list;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// This LayerMask has no value field and no int conversion, unlike Unity's.
    /// </summary>
    public struct LayerMask
    {
        // Layer names get numbers on first use after the built-in ones, so NameToLayer and GetMask always agree.
        static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
        /// <summary>
        /// An unknown name is added here as a new layer while fewer than 32 exist, unlike Unity,
        /// which returns -1 for any name not defined in the project's layer settings.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (names)
            {
                int i = names.IndexOf(layerName);
                if (i >= 0) return i;
                if (names.Count >= 32) return -1;
                names.Add(layerName);
                return names.Count - 1;
            }
        }
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentField; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetSiblingIndex(int index)
        {
            var list = parentField != null ? parentField.children : (IList)GameObject.scene;
            object item = parentField != null ? (object)this : gameObject;
            list.Remove(item);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), item);
        }
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentField) if (t == parent) return true;
            return false;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentField) return;
            for (var t = parent; t != null; t = t.parentField) if (t == this) throw new InvalidOperationException("Cannot parent a transform to its own child");
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            Lifecycle.ChangeActivation(this, () =>
            {
                if (parentField != null) parentField.children.Remove(this); else GameObject.scene.Remove(gameObject);
                parentField = parent;
                if (parent != null) parent.children.Add(this); else GameObject.scene.Add(gameObject);
                if (!worldPositionStays) return;
                rotation = rot; position = pos;
                var ps = parent != null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            });
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get => parentField == null ? localPosition : parentField.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentField == null ? value : parentField.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentField == null ? localRotation : parentField.rotation * localRotation;
            set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentField == null ? m : parentField.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
    }
}
