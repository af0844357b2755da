// Stand-in for Unity's GameObject: a named, layered object holding components and a Transform,
// active or not; turning active wakes its components (Awake, OnEnable), turning inactive disables them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    // Adding a component first adds the one it requires.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Unity has no public `type` member on this attribute; it exposes the required types as
        /// m_Type0, m_Type1 and m_Type2, and one attribute can name up to three types where this
        /// one takes only one.
        /// </summary>
        internal readonly Type type;

        public RequireComponent(Type type)
        {
            this.type = type;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            transform.awoken = true;
            Engine.objects.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            var was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Walk(!was, true);
        }

        // Sends Awake/OnEnable (or OnDisable) through this object and the active objects under it.
        internal void Walk(bool activating, bool root)
        {
            if (!root && !active) return;
            foreach (var component in components.ToArray())
            {
                if (destroyed) return;
                if (activating) component.Activate();
                else component.Deactivate();
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.Walk(activating, false);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(need.type) == null) AddComponent(need.type);
            var component = (Component)Cloner.New(type);
            component.go = this;
            components.Add(component);
            if (activeInHierarchy) component.Activate();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).ToArray();

        /// <summary>
        /// includeInactive is ignored, so inactive parents are searched too. In Unity the search
        /// skips inactive objects unless it is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // Activity counts from this object down, so a prefab kept under an inactive root is searched
        // like a prefab asset.
        internal IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !active) yield break;
            foreach (var found in components.OfType<T>()) yield return found;
            foreach (var child in transform.children.ToArray())
                foreach (var found in child.gameObject.InChildren<T>(includeInactive))
                    yield return found;
        }

        /// <summary>
        /// Only the object's own name is matched. Unity's GameObject.Find also reads a name
        /// containing '/' as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(o => o && o.activeInHierarchy && o.name == name);

        // A primitive is a unit-sized object with a mesh, a renderer and a box collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Plane || type == PrimitiveType.Quad) go.AddComponent<MeshCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }
}
