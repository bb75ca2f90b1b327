// Stand-in for Unity's objects: Object, GameObject, components, behaviours and transforms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        internal bool keptOnLoad;

        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => !IsNull(o);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        internal virtual Object CloneShallow() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)original.CloneShallow();
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CopyTree(map);
            copy.name = source.name + "(Clone)";
            foreach (Object o in map.Values) Remap(o, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.SetActive(source.activeSelf);
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        /// <summary>Points every reference into the copied hierarchy at its copy.</summary>
        private static void Remap(Object o, Dictionary<Object, Object> map)
        {
            for (Type t = o.GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(GameObject) || t == typeof(Transform) || f.Name == "<gameObject>k__BackingField") continue;
                    f.SetValue(o, RemapValue(f.GetValue(o), map));
                }
            }
        }

        private static object RemapValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object obj) return map.TryGetValue(obj, out Object copy) ? copy : obj;
            if (value is Array array)
            {
                var copied = (Array)array.Clone();
                for (int i = 0; i < copied.Length; i++) copied.SetValue(RemapValue(copied.GetValue(i), map), i);
                return copied;
            }
            if (value != null && value.GetType().IsValueType && !value.GetType().IsPrimitive && !value.GetType().IsEnum)
            {
                foreach (FieldInfo f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive) f.SetValue(value, RemapValue(f.GetValue(value), map));
            }
            return value;
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj) Engine.ScheduleDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>
        /// This only sets a flag on the given object, even on a component or a child object. Unity
        /// applies this to the whole root GameObject and warns for objects that are not roots.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => target.keptOnLoad = true;

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This just calls the constructor. Unity's CreateInstance also runs Awake and OnEnable on
        /// the new object, and it needs no new() constraint.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public static IEnumerable<GameObject> Live => all.Where(g => g.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            ActiveChanged(was);
        }

        /// <summary>Wakes or puts to sleep what a change of its own or a parent's state turned on or off.</summary>
        internal void ActiveChanged(bool was)
        {
            if (!was && activeInHierarchy) Activated();
            else if (was && !activeInHierarchy) Deactivated();
        }

        internal void Activated()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToList()) (c as Behaviour)?.Wake();
            foreach (Transform child in transform.children.ToList()) child.gameObject.Activated();
        }

        internal void Deactivated()
        {
            foreach (Component c in components.ToList()) (c as Behaviour)?.Sleep();
            foreach (Transform child in transform.children.ToList()) child.gameObject.Deactivated();
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.Added();
            if (activeInHierarchy) (c as Behaviour)?.Wake();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => !(c as Object).destroyed);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>Unity's rule: without includeInactive, objects not active in the hierarchy are skipped.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            var found = new List<T>(GetComponents<T>());
            foreach (Transform child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal void RemoveComponent(Component c)
        {
            if (activeInHierarchy) (c as Behaviour)?.Sleep();
            (c as Behaviour)?.Destroyed();
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            if (activeInHierarchy) Deactivated();
            DestroyedTree();
            transform.SetParent(null, false);
        }

        private void DestroyedTree()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyedTree();
            foreach (Component c in components) { (c as Behaviour)?.Destroyed(); c.destroyed = true; }
            destroyed = true;
            all.Remove(this);
        }

        /// <summary>The copy's root starts inactive, so nothing wakes before its references are re-pointed.</summary>
        internal GameObject CopyTree(Dictionary<Object, Object> map, bool root = true)
        {
            var copy = new GameObject(name) { layer = layer, _activeSelf = !root && _activeSelf };
            map[this] = copy;
            foreach (Component c in components)
            {
                if (c is Transform t)
                {
                    copy.transform.localPosition = t.localPosition;
                    copy.transform.rotation = t.rotation;
                    copy.transform.localScale = t.localScale;
                    map[c] = copy.transform;
                    continue;
                }
                var cc = (Component)c.CloneShallow();
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
                if (cc is Behaviour b) b.Reset();
            }
            foreach (Transform child in transform.children)
                child.gameObject.CopyTree(map, false).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void Added() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>
    /// There is no enabled flag here, so a behaviour wakes and sleeps only with its GameObject.
    /// Unity's Behaviour can also be switched on and off through enabled.
    /// </summary>
    public class Behaviour : Component
    {
        internal bool awoken, started, live;

        internal void Reset() { awoken = started = live = false; }

        internal void Wake()
        {
            if (destroyed) return;
            if (!awoken) { awoken = true; Engine.Message(this, "Awake"); Engine.behaviours.Add(this); }
            if (!live && !destroyed) { live = true; Engine.Message(this, "OnEnable"); }
        }

        internal void Sleep()
        {
            if (!live) return;
            live = false;
            Engine.Message(this, "OnDisable");
        }

        internal void Destroyed()
        {
            if (awoken) Engine.Message(this, "OnDestroy");
            Engine.behaviours.Remove(this);
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition;
        /// <summary>
        /// Stored as is and never combined with a parent's rotation. In Unity, rotation is the
        /// world rotation derived through the hierarchy.
        /// </summary>
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }

        /// <summary>
        /// World position here is the sum of the local positions up the parent chain. Unity also
        /// applies each parent's rotation and scale, so results differ wherever a parent is rotated
        /// or scaled.
        /// </summary>
        public Vector3 position
        {
            get => _parent != null ? _parent.position + localPosition : localPosition;
            set => localPosition = _parent != null ? value - _parent.position : value;
        }

        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            bool was = gameObject.activeInHierarchy;
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
            gameObject.ActiveChanged(was);
        }

        /// <summary>
        /// Matches only direct children with an exact name. Unity's Find also accepts a
        /// slash-separated path to reach deeper descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
    }
}
