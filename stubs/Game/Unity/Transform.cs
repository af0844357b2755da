// Stand-in for Unity's Transform: a plain parent/child tree with local and world placement.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only these members exist here. Unity's Transform also has childCount, GetChild, eulerAngles,
    /// up, right, Translate and Rotate.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [NonSerialized] Transform m_parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal static Transform Of(Object o) => (o as GameObject)?.transform ?? ((Component)o).transform;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform value) => SetParent(value, true);

        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            var was = gameObject.activeInHierarchy;
            Attach(value);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                var parentScale = value == null ? Vector3.one : value.lossyScale;
                localScale = new Vector3(Div(scale.x, parentScale.x), Div(scale.y, parentScale.y), Div(scale.z, parentScale.z));
            }
            if (was != gameObject.activeInHierarchy) gameObject.Walk(!was, true);
        }

        static float Div(float a, float b) => b == 0 ? a : a / b;

        internal void Attach(Transform value)
        {
            m_parent?.children.Remove(this);
            m_parent = value;
            value?.children.Add(this);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.m_parent)
                if (t == other) return true;
            return false;
        }

        // Finds a child by name, or by a path of names separated by '/'.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.Find(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = m_parent == null ? point : m_parent.InverseTransformPoint(point);
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(p.x, localScale.x), Div(p.y, localScale.y), Div(p.z, localScale.z));
        }
    }
}
