// Stand-in for the Unity engine: GameObject (components, active state, layer, tag).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_Active = true;
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, typeof(Transform), true) { }

        public GameObject(string name, params Type[] components) : this(name, TransformType(components), true)
        {
            foreach (var t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        // Builds the object with its transform only (Instantiate adds the rest before any lifecycle runs).
        internal GameObject(string name, Type transformType, bool bare)
        {
            this.name = name;
            m_Transform = (Transform)Activator.CreateInstance(transformType, true);
            Attach(m_Transform);
        }

        static Type TransformType(Type[] components)
        {
            foreach (var t in components)
            {
                if (typeof(Transform).IsAssignableFrom(t)) return t;
            }
            return typeof(Transform);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted here, while Unity accepts only layers 0 to 31 and reports an error
        /// for others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored here, while Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && (m_Transform.m_Parent is null || m_Transform.m_Parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_Active == value || destroyed) return;
            bool was = activeInHierarchy;
            m_Active = value;
            if (was != activeInHierarchy) Activate(!was);
        }

        // Runs the lifecycle of the whole tree after it became active (Awake, OnEnable) or inactive (OnDisable).
        internal void Activate(bool nowActive)
        {
            if (nowActive && !activeInHierarchy) return;
            foreach (var c in components.ToArray())
            {
                if (c is MonoBehaviour b && !b.destroyed) b.SetActiveState(nowActive);
            }
            foreach (var child in m_Transform.children.ToArray())
            {
                if (child.gameObject.m_Active) child.gameObject.Activate(nowActive);
            }
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) EngineLoop.behaviours.Add(b);
        }

        // Lets a Transform subclass (e.g. RectTransform) take the place of the object's transform.
        internal void ReplaceTransform(Transform replacement)
        {
            Transform old = m_Transform;
            replacement.m_GameObject = this;
            replacement.m_Parent = old.m_Parent;
            replacement.children.AddRange(old.children);
            replacement.localPosition = old.localPosition;
            replacement.localRotation = old.localRotation;
            replacement.localScale = old.localScale;
            foreach (var child in old.children) child.m_Parent = replacement;
            if (old.m_Parent is not null) old.m_Parent.children[old.m_Parent.children.IndexOf(old)] = replacement;
            components[0] = replacement;
            m_Transform = replacement;
            old.destroyed = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (!componentType.IsInstanceOfType(m_Transform)) ReplaceTransform((Transform)Activator.CreateInstance(componentType, true));
                return m_Transform;
            }
            // RequireComponent attributes are not read here, while Unity also adds the components
            // they require; only a particle system gets its renderer added.
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            // As in Unity, a particle system comes with its renderer.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer));
            if (c is MonoBehaviour b && activeInHierarchy) b.SetActiveState(true);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
            {
                if (c is T t && !c.destroyed) return t;
            }
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components)
            {
                if (c is T t && !c.destroyed) list.Add(t);
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = new List<T>();
            Collect(all, includeInactive, true);
            return all.Count > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var all = new List<T>();
            Collect(all, includeInactive, false);
            return all.ToArray();
        }

        void Collect<T>(List<T> into, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    into.Add(t);
                    if (firstOnly) return;
                }
            }
            foreach (var child in m_Transform.children)
            {
                child.gameObject.Collect(into, includeInactive, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_Transform; t is not null; t = t.m_Parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            string path = name.TrimStart('/');
            foreach (var o in registry)
            {
                if (o is GameObject g && !g.destroyed && g.activeInHierarchy)
                {
                    string full = PathOf(g);
                    if (full == path || !name.StartsWith("/") && full.EndsWith("/" + path)) return g;
                }
            }
            return null;
        }

        static string PathOf(GameObject g) => g.transform.m_Parent is null ? g.m_Name : PathOf(g.transform.m_Parent.gameObject) + "/" + g.m_Name;

        // Destroys the object, its components and children now.
        internal void DestroyNow()
        {
            if (destroyed) return;
            Transform parent = m_Transform.m_Parent;
            if (parent is not null) parent.children.Remove(m_Transform);
            DestroyTree(activeInHierarchy);
        }

        void DestroyTree(bool wasActive)
        {
            foreach (var c in components.ToArray())
            {
                if (c is MonoBehaviour b) b.DestroyLifecycle(wasActive);
            }
            foreach (var child in m_Transform.children.ToArray())
            {
                child.gameObject.DestroyTree(wasActive && child.gameObject.m_Active);
            }
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
        }
    }
}
