// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Transform): it keeps
// real state (names, activity, hierarchy, components) and renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public partial class Object
    {
        static readonly List<Object> s_all = new List<Object>();
        internal bool m_destroyed;
        string m_name = "";

        public Object() { lock (s_all) s_all.Add(this); }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            // Destruction happens at once here, so the object compares equal to null on the next
            // line. In Unity, Destroy waits until the end of the current frame.
            obj.m_destroyed = true;
            lock (s_all) s_all.Remove(obj);
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        /// <summary>Every live object of type T, active or not, as the engine's Resources.FindObjectsOfTypeAll.</summary>
        internal static T[] All<T>() where T : Object
        {
            lock (s_all) return s_all.OfType<T>().Where(o => !o.m_destroyed).ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour { }

    public partial class GameObject : Object
    {
        readonly List<Component> m_components = new List<Component>();
        bool m_active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(Transform).IsAssignableFrom(t));
            Type transformType = rect ? components.First(t => typeof(Transform).IsAssignableFrom(t)) : typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here. Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public Component AddComponent(Type type)
        {
            // No lifecycle method is called on the new component. Unity calls Awake and OnEnable
            // on an added MonoBehaviour.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, list);
        }

        /// <summary>The first active GameObject with this name, as the engine's GameObject.Find.</summary>
        public static GameObject Find(string name) => All<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void OnDestroyed()
        {
            foreach (Component c in m_components.ToArray()) Destroy(c);
            foreach (Transform child in transform.Cast<Transform>().ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        readonly List<Transform> m_children = new List<Transform>();
        Transform m_parent;

        /// <summary>
        /// The stored value is returned as set, whatever the parent. In Unity, position is the
        /// world position, worked out through the parents.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>
        /// worldPositionStays is ignored, and only the child lists change.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        /// <summary>
        /// Only direct children whose name matches exactly are found here. Unity's Transform.Find
        /// also follows a path such as "a/b".
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }
}
