// Stand-in for the Unity engine: Transform (hierarchy and local/world maths).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> children = new List<Transform>();

        Vector3 m_LocalPosition = Vector3.zero;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        // The world matrix and rotation are kept from when they were last worked out, and worked out
        // again only once this transform's local values, its parent or its parent's world matrix
        // changed (each working out bumps m_Version, which the children compare with their own copy).
        bool m_Stale = true;
        int m_Version;
        Transform m_CachedParent;
        int m_CachedParentVersion;
        Matrix4x4 m_World;
        Quaternion m_WorldRotation;
        int m_InverseVersion = -1;
        Matrix4x4 m_WorldInverse;

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set { m_LocalPosition = value; m_Stale = true; PhysicsGrid.Moved(this); }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set { m_LocalRotation = value; m_Stale = true; PhysicsGrid.Moved(this); }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set { m_LocalScale = value; m_Stale = true; PhysicsGrid.Moved(this); }
        }

        void Refresh()
        {
            if (m_Parent is not null) m_Parent.Refresh();
            if (!m_Stale && ReferenceEquals(m_CachedParent, m_Parent) && (m_Parent is null || m_CachedParentVersion == m_Parent.m_Version)) return;
            Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            m_World = m_Parent is null ? local : m_Parent.m_World * local;
            m_WorldRotation = m_Parent is null ? m_LocalRotation : m_Parent.m_WorldRotation * m_LocalRotation;
            m_CachedParent = m_Parent;
            m_CachedParentVersion = m_Parent is null ? 0 : m_Parent.m_Version;
            m_Stale = false;
            m_Version++;
        }

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root => m_Parent is null ? this : m_Parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// The loop runs over a copy of the child list taken when it starts, so every child is
        /// visited even if children are reparented mid-loop. Unity's Transform enumerator calls
        /// GetChild by index on each step, so children removed during the loop can be skipped.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => m_Parent is null ? localPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = m_Parent is null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get
            {
                Refresh();
                return m_WorldRotation;
            }
            set => localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => m_Parent is null ? localScale : Vector3.Scale(m_Parent.lossyScale, localScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Refresh();
                return m_World;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Refresh();
                if (m_InverseVersion != m_Version)
                {
                    m_WorldInverse = m_World.inverse;
                    m_InverseVersion = m_Version;
                }
                return m_WorldInverse;
            }
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent)) return;
            for (Transform t = p; t is not null; t = t.m_Parent)
            {
                if (ReferenceEquals(t, this)) return;
            }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            m_Parent?.children.Remove(this);
            m_Parent = p;
            m_Parent?.children.Add(this);
            PhysicsGrid.Moved(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) gameObject.Activate(nowActive);
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t is not null; t = t.m_Parent)
            {
                if (ReferenceEquals(t, p)) return true;
            }
            return false;
        }

        // A path of child names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children)
                {
                    if (c.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

    }
}
