// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour):
// a plain replacement written from the plug-in's calls. Objects live in one static world that the
// host's frame loop (EngineHost) drives; a destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Unity writes the type with its namespace, as in UnityEngine.GameObject; this stub gives
        /// the bare type name.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Done at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj) EngineHost.PendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => EngineHost.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child marks its root as kept here, where Unity applies DontDestroyOnLoad only to
            // root objects and warns for others.
            if (go != null) go.transform.root.gameObject.keptOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)GameObject.Copy(go);
            if (original is Component c)
            {
                GameObject copy = GameObject.Copy(c.gameObject);
                return (T)(Object)copy.components[c.gameObject.components.IndexOf(c)];
            }
            // Objects other than GameObjects and components throw here, whereas Unity's
            // Instantiate also copies other objects such as materials.
            throw new NotSupportedException("Instantiate of " + original?.GetType().Name);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// The sort mode is ignored in this stub. With InstanceID, Unity sorts by instance id; here
        /// objects come in the order EngineHost.Find yields them.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => EngineHost.Find<T>(findObjectsInactive == FindObjectsInactive.Include, includeAssets: false).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T FindFirstObjectByType<T>() where T : Object
            => EngineHost.Find<T>(includeInactive: false, includeAssets: false).FirstOrDefault();

        internal Object CloneFields() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        /// <summary>Set by DontDestroyOnLoad on a root object: kept through scene loads.</summary>
        internal bool keptOnLoad;
        /// <summary>A prefab asset: not in the scene, found only by Resources.FindObjectsOfTypeAll.</summary>
        internal bool isAsset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            var transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            EngineHost.GameObjects.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>An asset, or a scene object under an asset.</summary>
        internal bool IsAssetObject => transform.root.gameObject.isAsset;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            // Activation here runs only Awake, once per behaviour; Unity would also call OnEnable,
            // and OnDisable when an object is deactivated.
            if (activeInHierarchy && !IsAssetObject) AwakeTree();
        }

        internal void AwakeTree()
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb) mb.RunAwake();
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, nonPublic: true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour mb && activeInHierarchy && !IsAssetObject) mb.RunAwake();
            return component;
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && c);

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!go || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (Component c in go.components)
                if (c is T t && c) found.Add(t);
            foreach (Transform child in go.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Every primitive gets a BoxCollider here. Unity gives spheres a SphereCollider,
            // capsules and cylinders a CapsuleCollider, and planes and quads a MeshCollider.
            BoxCollider collider = go.AddComponent<BoxCollider>();
            collider.size = type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? new Vector3(1f, 2f, 1f) : Vector3.one;
            return go;
        }

        /// <summary>
        /// A deep copy of the object and its children. Each component is copied field by field, and
        /// fields that point inside the copied hierarchy point at the copies. The copy is a scene
        /// object at the root; its behaviours get Awake.
        /// </summary>
        internal static GameObject Copy(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, null, map);
            foreach (Object o in map.Values)
                if (o is Component c && !(c is Transform)) Remap(c, map);
            if (copy.activeInHierarchy) copy.AwakeTree();
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            // The copy keeps the original's name, where Unity's Instantiate appends (Clone) to the
            // root copy's name.
            var go = new GameObject(original.name) { _activeSelf = original._activeSelf, hideFlags = original.hideFlags };
            map[original] = go;
            map[original.transform] = go.transform;
            Transform src = original.transform, dst = go.transform;
            if (parent != null) dst.SetParent(parent, false);
            dst.localPosition = src.localPosition;
            dst.localRotation = src.localRotation;
            dst.localScale = src.localScale;
            foreach (Component c in original.components)
            {
                if (c is Transform || !c) continue;
                var clone = (Component)c.CloneFields();
                clone.gameObject = go;
                clone.ResetForCopy();
                go.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in src.children)
                if (child) CopyTree(child.gameObject, dst, map);
            return go;
        }

        private static void Remap(Component clone, Dictionary<Object, Object> map)
        {
            for (Type t = clone.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(clone);
                    if (value is Object o && map.TryGetValue(o, out Object mapped))
                        f.SetValue(clone, mapped);
                    else if (value is Array array && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                        f.SetValue(clone, copy);
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Called by the frame loop once a frame on live components of active objects.</summary>
        protected internal virtual void EngineUpdate() { }

        internal virtual void ResetForCopy() => destroyed = false;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only stores the flag; in Unity it also calls OnEnable or OnDisable
        /// on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            awoken = false;
            started = false;
        }

        internal void RunAwake()
        {
            if (awoken) return;
            awoken = true;
            EngineHost.Invoke(this, "Awake");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            EngineHost.Coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.finished = true;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    /// <summary>A running coroutine: a stack of iterators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private Func<bool> _ready = () => true;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal void Step()
        {
            if (finished) return;
            // Only a destroyed owner ends a coroutine in this stub; Unity also stops a behaviour's
            // coroutines when its GameObject is deactivated.
            if (!owner) { finished = true; return; }
            if (_ready()) Advance();
        }

        internal void Advance()
        {
            while (!finished)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    finished = true;
                    return;
                }
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) finished = true;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        float until = Time.time + wait.seconds;
                        _ready = () => Time.time >= until;
                        return;
                    case AsyncOperation op:
                        _ready = () => op.isDone;
                        return;
                    case Coroutine other:
                        _ready = () => other.finished;
                        return;
                    default:
                        int frame = Time.frameCount;
                        _ready = () => Time.frameCount > frame;
                        return;
                }
            }
        }
    }
}

namespace UnityEngine
{
    /// <summary>Marks a private field the engine would serialise; kept for the game's own classes.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
