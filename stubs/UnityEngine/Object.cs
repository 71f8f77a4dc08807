// Stand-in for the Unity engine: objects, game objects, components and transforms, in plain form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object exists) => (object)exists != null && !exists.m_destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = x, yAlive = y;
            if (!xAlive || !yAlive) return xAlive == yAlive;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        /// <summary>
        /// Destruction takes effect at once here. Unity delays it until after the current frame's
        /// update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.m_destroyed = true; break;
            }
        }

        /// <summary>Copies a game object with its children and components (references inside the copy point into the copy), then wakes it.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CloneTree(source, null, map);
            copy.name = source.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, (Component)pair.Value, map);
            copy.Wake();
            return (T)map[original];
        }

        /// <summary>
        /// Every instance field is copied, private and non-serialized ones included. Unity's
        /// Instantiate carries over only serialized fields.
        /// </summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string or Delegate: return value;
                case Array array: return array.Clone();
            }
            Type type = value.GetType();
            if (type.IsGenericType && value is IEnumerable && type.GetConstructor(new[] { typeof(IEnumerable<>).MakeGenericType(type.GetGenericArguments()[0]) }) is { } ctor)
                return ctor.Invoke(new[] { value });
            if (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false))
                return s_memberwiseClone.Invoke(value, null);
            return value;
        }

        /// <summary>Calls a message method (Awake, OnDestroy...) on a component if its class declares one.</summary>
        internal static void SendMessage(Component target, string method, params object[] args)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args.Select(a => a.GetType()).ToArray(), null);
                if (m != null)
                {
                    m.Invoke(target, args);
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> s_roots = new();
        static readonly HashSet<GameObject> s_all = new();

        readonly List<Component> m_components = new();
        internal bool m_asset;
        bool m_active = true;

        public int layer { get; set; }

        public Transform transform { get; }

        public bool activeSelf => m_active;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
            s_roots.Add(this);
            s_all.Add(this);
        }

        /// <summary>Marks a root object as a game asset (a prefab): outside the scene, not woken, only copied.</summary>
        internal void MarkAsset() => m_asset = true;

        bool IsAsset => transform.root.gameObject.m_asset;

        internal static IEnumerable<GameObject> All => s_all;

        internal static void SetRoot(GameObject go, bool isRoot)
        {
            s_roots.Remove(go);
            if (isRoot) s_roots.Add(go);
        }

        /// <summary>
        /// The first name in the path is matched only against root objects, and inactive objects
        /// are found too. Unity's Find searches the whole hierarchy for a plain name and returns
        /// only active objects.
        /// </summary>
        public static GameObject Find(string name)
        {
            string[] path = name.Trim('/').Split('/');
            Transform found = s_roots.Where(r => !r.m_asset && r.name == path[0]).Select(r => r.transform).FirstOrDefault();
            for (int i = 1; i < path.Length && found; i++)
                found = found.m_children.FirstOrDefault(c => c.name == path[i]);
            return found ? found.gameObject : null;
        }

        /// <summary>
        /// Only the flag is set here. Unity also sends OnEnable or OnDisable to the object's
        /// scripts, and children become inactive with it.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (!IsAsset) SendMessage(c, "Awake");
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (!m_components.Remove(c)) return;
            SendMessage(c, "OnDestroy");
            c.m_destroyed = true;
            Timer.StopAll(c);
        }

        internal void DestroyTree()
        {
            foreach (Component c in m_components.ToList())
                if (!(c is Transform)) RemoveComponent(c);
            foreach (Transform child in transform.m_children.ToList())
                child.gameObject.DestroyTree();
            transform.SetParent(null);
            s_roots.Remove(this);
            s_all.Remove(this);
            transform.m_destroyed = true;
            m_destroyed = true;
        }

        internal static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { layer = src.layer, m_active = src.m_active };
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.m_localPosition = src.transform.m_localPosition;
            dst.transform.m_rotation = src.transform.m_rotation;
            if (parent != null) dst.transform.SetParent(parent);
            foreach (Component c in src.m_components.Where(c => !(c is Transform)))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = dst;
                dst.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.m_children)
                CloneTree(child.gameObject, dst.transform, map);
            return dst;
        }

        internal void Wake()
        {
            foreach (Component c in m_components.ToList())
                SendMessage(c, "Awake");
            foreach (Transform child in transform.m_children.ToList())
                child.gameObject.Wake();
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// Inactive children are included here. Unity's GetComponentsInChildren without arguments
        /// skips inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>() =>
            GetComponents<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
                if (t.gameObject.TryGetComponent(out T found)) return found;
            return default;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new();
        internal Vector3 m_localPosition;
        internal Quaternion m_rotation = Quaternion.identity;

        public Transform parent { get; private set; }

        public Transform root => parent ? parent.root : this;

        public Vector3 position
        {
            // The local offset is added to the parent's position without the parent's rotation or
            // scale, which Unity applies.
            get => parent ? parent.position + m_localPosition : m_localPosition;
            set => m_localPosition = parent ? value - parent.position : value;
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }

        /// <summary>
        /// Each transform keeps its own rotation here. In Unity a child turns along with its
        /// parent.
        /// </summary>
        public Quaternion rotation { get => m_rotation; set => m_rotation = value; }

        public Vector3 forward => m_rotation * Vector3.forward;

        public void SetParent(Transform newParent)
        {
            Vector3 world = position;
            if (parent) parent.m_children.Remove(this);
            parent = newParent;
            if (parent) parent.m_children.Add(this);
            GameObject.SetRoot(gameObject, !parent && !gameObject.m_destroyed);
            position = world;
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Timer.Start(this, routine);

        public void StopCoroutine(Coroutine routine) => Timer.Stop(routine);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent here. Unity calls both on a newly created ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Sprite : Object
    {
    }

    public static class Resources
    {
        /// <summary>Every live component of the type, assets (prefabs) included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.All.SelectMany(go => go.GetComponents<T>()).ToArray();
    }
}
