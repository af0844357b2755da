// Stand-in for Unity's Component and Behaviour: parts of a GameObject that receive the life-cycle
// messages (Awake, OnEnable, Start, OnDisable, OnDestroy), found by name through reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        [NonSerialized] internal bool awoken, enableSent, started;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public override string name
        {
            get => go.name;
            set => go.name = value;
        }

        public string tag
        {
            get => go.tag;
            set => go.tag = value;
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        internal virtual bool IsEnabled => true;

        internal void Activate()
        {
            if (destroyed) return;
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (!destroyed && IsEnabled && !enableSent && go.activeInHierarchy)
            {
                enableSent = true;
                Send("OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!enableSent) return;
            enableSent = false;
            // Coroutines are cleared on every disable, including enabled = false. Unity stops
            // coroutines when the GameObject is deactivated but keeps them running when only the
            // behaviour is disabled.
            if (this is MonoBehaviour behaviour) behaviour.coroutines.Clear();
            Send("OnDisable");
        }

        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out var method)) return method;
            for (var t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, name)] = method;
        }

        internal bool Has(string message) => FindMethod(GetType(), message) != null;

        // Calls a life-cycle message if this type has it; an exception is logged, as Unity does.
        internal object Send(string message)
        {
            var method = FindMethod(GetType(), message);
            if (method == null) return null;
            try
            {
                return method.Invoke(this, null);
            }
            catch (TargetInvocationException error)
            {
                Debug.LogException(error.InnerException ?? error);
                return null;
            }
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_enabled = true;

        internal override bool IsEnabled => m_enabled;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (!awoken || destroyed || !go.activeInHierarchy) return;
                if (value) Activate();
                else Deactivate();
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
