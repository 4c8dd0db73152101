// Stand-in for the game engine's object model (UnityEngine): objects, game objects, components,
// their lifecycle messages, Instantiate, Destroy and the frame loop that drives them. Not the real
// engine: only what the plugin, the game stand-in and the host use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        int instanceId = ++nextId;
        internal bool destroyed;
        internal bool dontDestroyOnLoad;

        public string name { get; set; } = "";

        public int GetInstanceID() => instanceId;

        static bool Dead(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aDead = Dead(a), bDead = Dead(b);
            if (aDead || bDead)
                return aDead && bDead;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !Dead(o);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => instanceId;

        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>A copy of a non-GameObject asset (a mesh, a material).</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextId;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, null, position, rotation);

        static T Instantiate<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return (T)asset;
            }
            GameObject copy = Cloner.Clone(source, parent);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            copy.name = source.name + "(Clone)";
            copy.WakeIfActive();
            if (original is GameObject) return (T)(Object)copy;
            int index = Array.IndexOf(source.components.ToArray(), original);
            return (T)(Object)copy.components[index];
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            Engine.ScheduleDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            // A Transform passed here is silently kept, because Component.DestroyNow returns early
            // for it, whereas Unity refuses with a logged error.
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            // Unlike Unity, which warns and ignores DontDestroyOnLoad on an object that is not a
            // root, this stub marks the root of the hierarchy, so the whole tree survives
            // UnloadScene.
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // The sortMode argument is ignored in this stub: results come in object-list and
            // component order, whereas Unity sorts by instance ID for InstanceID. Only components
            // are searched, so unlike Unity a search for a ScriptableObject or other non-component
            // type finds nothing.
            var found = new List<T>();
            foreach (GameObject go in Engine.Objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only constructs the instance, while Unity also sends Awake and OnEnable to a
        /// new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Collision { }

    public enum PrimitiveType { Sphere, Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool activeSelf_ = true;
        internal bool dying;

        internal void SetActiveSilently(bool value) => activeSelf_ = value;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool addTransform)
        {
            this.name = name;
            Engine.Objects.Add(this);
            if (addTransform) Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => !destroyed && activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public void SetActive(bool value)
        {
            if (value == activeSelf_) return;
            bool parentActive = transform.parent == null || transform.parent.gameObject.activeInHierarchy;
            if (!value && parentActive) Engine.Deactivate(this);
            activeSelf_ = value;
            if (value && parentActive) WakeIfActive();
        }

        /// <summary>Runs Awake and OnEnable on every component of this active hierarchy not yet woken or enabled.</summary>
        internal void WakeIfActive()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in HierarchyComponents())
                Engine.Wake(c);
        }

        internal List<Component> HierarchyComponents()
        {
            var all = new List<Component>();
            void Walk(GameObject go)
            {
                if (!go.activeSelf_ || go.destroyed) return;
                all.AddRange(go.components);
                foreach (Transform child in go.transform.children.ToArray()) Walk(child.gameObject);
            }
            Walk(this);
            return all;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // This stub's primitive gets a new Mesh that carries only the type's name, not the
            // built-in sphere or cube geometry Unity assigns.
            Mesh mesh = new() { name = type.ToString() };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Engine.Deactivate(this);
            dying = true;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            transform.SetParent(null);
            destroyed = true;
            Engine.Objects.RemoveAll(o => ReferenceEquals(o, this));
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        internal bool awoken, started, onEnableCalled;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (Component c in InChildren(includeInactive))
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren(includeInactive).OfType<T>().ToArray();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.components)
                    if (!c.destroyed && c is T found) return found;
            }
            return default;
        }

        IEnumerable<Component> InChildren(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            foreach (Component c in gameObject.components.ToArray())
                if (!c.destroyed) yield return c;
            foreach (Transform child in transform.children.ToArray())
                if (includeInactive || child.gameObject.activeSelf)
                    foreach (Component c in child.InChildren(includeInactive)) yield return c;
        }

        internal void DestroyNow()
        {
            // A Transform goes only with its GameObject.
            if (destroyed || this is Transform && !gameObject.dying) return;
            if (onEnableCalled) { onEnableCalled = false; Engine.Send(this, "OnDisable"); }
            if (awoken) Engine.Send(this, "OnDestroy");
            if (this is MonoBehaviour m) m.StopAllCoroutines();
            destroyed = true;
            if (this is not Transform) gameObject.components.RemoveAll(c => ReferenceEquals(c, this));
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (destroyed || !awoken || !gameObject.activeInHierarchy) return;
                if (value) Engine.Wake(this);
                else if (onEnableCalled) { onEnableCalled = false; Engine.Send(this, "OnDisable"); }
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal MonoBehaviour owner;
        internal object waitingFor;
        internal double resumeAt;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity, which logs an error and does not start a coroutine on an inactive
            // GameObject, this stub starts and steps it whatever the object's state.
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            coroutines.Add(co);
            Engine.Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in coroutines) co.done = true;
            coroutines.Clear();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>
    /// The frame loop. A frame is one fixed step: Start for new components, FixedUpdate, the
    /// WaitForFixedUpdate coroutines, Update, the other coroutines, LateUpdate, then the destroys
    /// that are due.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new();
        static readonly List<(Object target, float at)> destroyQueue = new();
        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        /// <summary>Runs one frame of the game.</summary>
        public static void RunFrame()
        {
            // deltaTime is always fixedDeltaTime, and FixedUpdate runs exactly once per frame,
            // whereas Unity measures real frame time and may run FixedUpdate zero or several times
            // per frame.
            Time.deltaTime = Time.fixedDeltaTime;
            Time.time += Time.fixedDeltaTime;
            // unscaledTime advances by the fixed step here, not by wall-clock time as in Unity, so
            // WaitForSecondsRealtime and WaitForSeconds count the same frames.
            Time.unscaledTime += Time.fixedDeltaTime;

            List<Behaviour> live = Live();
            foreach (Behaviour b in live)
                if (!b.started && Alive(b)) { b.started = true; Send(b, "Start"); }
            foreach (Behaviour b in live) if (Alive(b)) Send(b, "FixedUpdate");
            ResumeCoroutines(fixedStep: true);
            foreach (Behaviour b in Live()) if (Alive(b))
                {
                    if (!b.started) { b.started = true; Send(b, "Start"); }
                    Send(b, "Update");
                }
            ResumeCoroutines(fixedStep: false);
            foreach (Behaviour b in Live()) if (Alive(b)) Send(b, "LateUpdate");
            RunDestroys();
        }

        static bool Alive(Behaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        static List<Behaviour> Live()
        {
            var list = new List<Behaviour>();
            foreach (GameObject go in Objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is Behaviour b && b.enabled && b.awoken) list.Add(b);
            return list;
        }

        internal static void ScheduleDestroy(Object target, float at) => destroyQueue.Add((target, at));

        static void RunDestroys()
        {
            var due = destroyQueue.Where(e => e.at <= Time.time + 1e-4f).ToList();
            destroyQueue.RemoveAll(e => e.at <= Time.time + 1e-4f);
            foreach (var entry in due) Object.DestroyImmediate(entry.target);
        }

        /// <summary>Unloads the scene: every object not kept with DontDestroyOnLoad is destroyed.</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject go in Objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad)
                    go.DestroyNow();
        }

        internal static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.onEnableCalled && !c.destroyed && c.gameObject.activeInHierarchy)
            {
                c.onEnableCalled = true;
                Send(c, "OnEnable");
            }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.HierarchyComponents())
            {
                if (c is MonoBehaviour m) m.StopAllCoroutines();
                if (c.onEnableCalled)
                {
                    c.onEnableCalled = false;
                    Send(c, "OnDisable");
                }
            }
        }

        /// <summary>Calls a lifecycle message by name, private ones included, as the engine does.</summary>
        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null && t != typeof(Component); t = t.BaseType)
                    method = t.GetMethod(message, AnyInstance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                object result = method.Invoke(c, null);
                // Any message that returns an IEnumerator becomes a coroutine in this stub,
                // including Awake and Update, which Unity does not run as coroutines.
                if (result is IEnumerator routine && c is MonoBehaviour m) m.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        static void ResumeCoroutines(bool fixedStep)
        {
            var all = new List<Coroutine>();
            foreach (GameObject go in Objects.ToArray())
                foreach (Component c in go.components)
                    if (c is MonoBehaviour m) all.AddRange(m.coroutines);
            foreach (Coroutine co in all)
            {
                if (co.done || co.owner.destroyed) continue;
                bool ready = co.waitingFor switch
                {
                    WaitForFixedUpdate => fixedStep,
                    Coroutine other => !fixedStep && other.done,
                    WaitForSecondsRealtime => !fixedStep && Time.unscaledTime >= co.resumeAt - 1e-4,
                    WaitForSeconds => !fixedStep && Time.time >= co.resumeAt - 1e-4,
                    _ => !fixedStep,
                };
                if (ready) Step(co);
            }
        }

        internal static void Step(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    moved = false;
                    co.stack.Clear();
                }
                if (!moved)
                {
                    if (co.stack.Count > 0) co.stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitingFor = current;
                if (current is WaitForSecondsRealtime real) co.resumeAt = Time.unscaledTime + real.seconds;
                if (current is WaitForSeconds wait) co.resumeAt = Time.time + wait.seconds;
                return;
            }
            co.done = true;
            co.owner.coroutines.Remove(co);
        }
    }

    /// <summary>Instantiate's copy of a hierarchy: new components, serialised fields copied, references remapped.</summary>
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject root = CopyTree(source, map, pairs);
            if (parent != null) root.transform.SetParent(parent, false);
            foreach (var (from, to) in pairs)
                for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(Fields))
                        if (Serialised(field))
                            field.SetValue(to, Copy(field.GetValue(from), field.FieldType, map, 0));
            return root;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer };
            map[source] = copy;
            if (!source.activeSelf) copy.SetActiveSilently(false);
            foreach (Component c in source.components)
            {
                if (c.destroyed) continue;
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(made);
                map[c] = made;
                if (c is Transform from)
                {
                    var to = (Transform)made;
                    to.localPosition = from.localPosition;
                    to.localRotation = from.localRotation;
                    to.localScale = from.localScale;
                }
                else pairs.Add((c, made));
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map, pairs);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        static bool Serialised(FieldInfo field) =>
            !field.IsStatic && !field.IsDefined(typeof(NonSerializedAttribute)) && !field.IsInitOnly
            && (field.IsPublic || field.IsDefined(typeof(SerializeField)))
            && !typeof(Delegate).IsAssignableFrom(field.FieldType);

        static object Copy(object value, Type declared, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string:
                    return value;
                case Array array:
                {
                    Type element = array.GetType().GetElementType();
                    var copy = Array.CreateInstance(element, array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), element, map, depth + 1), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    Type element = value.GetType().GetGenericArguments()[0];
                    foreach (object item in list) copy.Add(Copy(item, element, map, depth + 1));
                    return copy;
                }
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsValueType) return value;
            if (!type.IsDefined(typeof(SerializableAttribute), false) || depth > 10) return value;
            object clone = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(Fields))
                    if (Serialised(field))
                        field.SetValue(clone, Copy(field.GetValue(value), field.FieldType, map, depth + 1));
            return clone;
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }
}
