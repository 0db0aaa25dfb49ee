// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour (lifecycle and coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of " + name);
                return;
            }
            if (this is MonoBehaviour b) b.DestroyLifecycle(m_GameObject.activeInHierarchy);
            m_GameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour b && !destroyed && m_GameObject is not null && m_GameObject.activeInHierarchy) b.SetActiveState(true);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject is not null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        bool enableCalled;

        // Brings the lifecycle in line with the active and enabled state: Awake once, OnEnable / OnDisable on change.
        internal void SetActiveState(bool active)
        {
            if (active)
            {
                if (!awoken)
                {
                    awoken = true;
                    Lifecycle.Call(this, "Awake");
                }
                if (destroyed) return;
                if (m_Enabled && !enableCalled && m_GameObject.activeInHierarchy)
                {
                    enableCalled = true;
                    Lifecycle.Call(this, "OnEnable");
                }
                else if (!m_Enabled && enableCalled)
                {
                    enableCalled = false;
                    Lifecycle.Call(this, "OnDisable");
                }
            }
            else
            {
                if (enableCalled)
                {
                    enableCalled = false;
                    Lifecycle.Call(this, "OnDisable");
                }
                StopAllCoroutines();
            }
        }

        internal void DestroyLifecycle(bool wasActive)
        {
            if (enableCalled)
            {
                enableCalled = false;
                Lifecycle.Call(this, "OnDisable");
            }
            if (awoken) Lifecycle.Call(this, "OnDestroy");
            StopAllCoroutines();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(this, routine);
            if (destroyed || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                co.done = true;
                return co;
            }
            EngineLoop.coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in EngineLoop.coroutines)
            {
                if (co.owner == (object)this && co.routine == routine) co.done = true;
            }
        }

        public void StopAllCoroutines()
        {
            foreach (var co in EngineLoop.coroutines)
            {
                if (co.owner == (object)this) co.done = true;
            }
        }
    }

    // Finds the lifecycle methods (Awake, Start, Update ...) a behaviour declares, private ones included; cached per type.
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), Func<object, object>> cache = new Dictionary<(Type, string), Func<object, object>>();

        static Func<object, object> Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var f)) return f;
            MethodInfo method = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
            {
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            }
            if (method != null && !method.ContainsGenericParameters)
            {
                var target = Expression.Parameter(typeof(object));
                Expression call = Expression.Call(Expression.Convert(target, method.DeclaringType), method);
                call = method.ReturnType == typeof(void)
                    ? Expression.Block(call, Expression.Constant(null))
                    : Expression.Convert(call, typeof(object));
                f = Expression.Lambda<Func<object, object>>(call, target).Compile();
            }
            cache[(type, name)] = f;
            return f;
        }

        internal static bool Has(MonoBehaviour b, string name) => Find(b.GetType(), name) != null;

        internal static void Call(MonoBehaviour b, string name)
        {
            var f = Find(b.GetType(), name);
            if (f == null) return;
            try
            {
                if (f(b) is IEnumerator routine && !b.destroyed) b.StartCoroutine(routine);
            }
            catch (Exception e)
            {
                Debug.LogException(e, b);
            }
        }
    }
}
