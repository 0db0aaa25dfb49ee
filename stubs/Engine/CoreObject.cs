// Stand-in for the Unity engine: Object (identity, destruction, Instantiate, Find), HideFlags, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        // Every live object, in creation order; destroyed ones are swept out at the end of a frame.
        internal static readonly List<Object> registry = new List<Object>();
        static int nextId;

        int instanceId;
        internal string m_Name = "";
        internal bool destroyed;
        internal bool dontDestroyOnLoad;

        public Object()
        {
            instanceId = ++nextId;
            registry.Add(this);
        }

        public string name
        {
            get => this is Component c && c.m_GameObject is not null ? c.m_GameObject.m_Name : m_Name;
            set
            {
                if (this is Component c && c.m_GameObject is not null) c.m_GameObject.m_Name = value ?? "";
                else m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        // Destruction.
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.pendingDestroy.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is Component c) target = c.gameObject;
            if (target is GameObject go) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // Finding.
        static bool IsFindable(Object o, bool includeInactive)
        {
            if (o.destroyed) return false;
            if (o is Component c) return includeInactive || c.gameObject.activeInHierarchy;
            if (o is GameObject g) return includeInactive || g.activeInHierarchy;
            return true;
        }

        internal static List<T> FindAll<T>(Type type, bool includeInactive)
        {
            var found = new List<T>();
            foreach (var o in registry)
            {
                if (type.IsInstanceOfType(o) && o is T t && IsFindable(o, includeInactive)) found.Add(t);
            }
            return found;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        /// <summary>
        /// FindObjectOfType returns the earliest created match that is still registered. Unity does
        /// not promise which match it returns, so code that relies on creation order here may get a
        /// different object in Unity.
        /// </summary>
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            var all = FindAll<T>(typeof(T), includeInactive);
            return all.Count > 0 ? all[0] : null;
        }

        public static Object FindObjectOfType(Type type)
        {
            var all = FindAll<Object>(type, false);
            return all.Count > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(typeof(T), false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(typeof(T), includeInactive).ToArray();

        // Instantiation.
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, false, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject source = original is Component oc ? oc.gameObject : (GameObject)original;
                var map = new Dictionary<Object, Object>();
                GameObject copy = CloneTree(source, map);
                copy.m_Name = source.m_Name + "(Clone)";
                foreach (var pair in map) CopyFields(pair.Key, pair.Value, map);
                Transform t = copy.transform, s = source.transform;
                if (parent is null || worldPositionStays)
                {
                    t.localPosition = s.position;
                    t.localRotation = s.rotation;
                    t.localScale = s.lossyScale;
                }
                if (parent is not null) t.SetParent(parent, worldPositionStays);
                if (pose.HasValue) t.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
                copy.Activate(true);
                return original is Component ? map[original] : copy;
            }
            var clone = (Object)original.MemberwiseClone();
            clone.instanceId = ++nextId;
            clone.m_Name = original.m_Name + "(Clone)";
            registry.Add(clone);
            CopyFields(original, clone, new Dictionary<Object, Object>());
            return clone;
        }

        // Builds the copy's objects (not yet awake), mapping every original to its copy.
        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.m_Name, source.transform.GetType(), true);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.m_Active = source.m_Active;
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.m_Parent = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        static readonly Dictionary<Type, List<FieldInfo>> copiedFields = new Dictionary<Type, List<FieldInfo>>();

        // The fields Instantiate copies: the serialised ones of the plug-in's types, every field of the stand-ins.
        static List<FieldInfo> FieldsOf(Type type)
        {
            if (copiedFields.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                && t != typeof(Transform) && t != typeof(Object); t = t.BaseType)
            {
                bool stand = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    // Public fields are copied whatever their type, so delegates, interfaces and
                    // dictionaries are copied too. Unity's Instantiate copies only the fields it
                    // can serialise, and any other field in the copy keeps the value from its
                    // initialiser.
                    if (stand || f.IsPublic && !f.IsInitOnly || f.IsDefined(typeof(SerializeField), true)) list.Add(f);
                }
            }
            copiedFields[type] = list;
            return list;
        }

        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            if (from is GameObject) return;
            if (from is Behaviour b) ((Behaviour)to).m_Enabled = b.m_Enabled;
            foreach (var f in FieldsOf(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        /// <summary>
        /// References to objects outside the cloned tree still point to the same instance. A field
        /// holding any other plain class is also shared by reference rather than duplicated,
        /// whereas Unity gives each copy its own instance of a [Serializable] class field.
        /// </summary>
        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                    {
                        for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    }
                    return arr;
                case IList l when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in l) copy.Add(Remap(item, map));
                    return copy;
                case IDictionary d when value.GetType().IsGenericType:
                    return Activator.CreateInstance(value.GetType(), d);
                default:
                    return value;
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(typeof(T), true).ToArray();
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
