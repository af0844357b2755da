// Stand-in for Unity's object copying behind Instantiate: copies a GameObject tree with all its
// components the way Unity serializes them: values copied, serializable classes, arrays and lists
// deep-copied, references to objects inside the tree pointed at their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        internal static readonly ReferenceComparer ByReference = new ReferenceComparer();
        static readonly object Skip = new object();
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static object New(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return FormatterServices.GetUninitializedObject(type);
            }
        }

        public static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = CreateObjects(source, null, map);
            var pairs = new List<KeyValuePair<object, object>>(map);
            foreach (var pair in pairs)
                if (pair.Key is Component component && !(component is Transform))
                    CopyFields(pair.Key, pair.Value, typeof(Component), map);
            return copy;
        }

        public static Object CopyAsset(Object original)
        {
            var map = new Dictionary<object, object>(ByReference);
            var copy = (Object)New(original.GetType());
            map[original] = copy;
            CopyFields(original, copy, typeof(object), map);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject CreateObjects(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name);
            copy.active = source.active;
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            if (parent != null) copy.transform.Attach(parent);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components)
            {
                if (component is Transform) continue;
                var made = (Component)New(component.GetType());
                made.go = copy;
                copy.components.Add(made);
                map[component] = made;
            }
            foreach (var child in source.transform.children)
                CreateObjects(child.gameObject, copy.transform, map);
            return copy;
        }

        // Copies every instance field declared below `stop`, except [NonSerialized] ones and
        // references that Unity would not serialize (those keep the new object's own value).
        static void CopyFields(object from, object to, Type stop, Dictionary<object, object> map)
        {
            for (var type = from.GetType(); type != null && type != stop && type != typeof(Object); type = type.BaseType)
            {
                // Every instance field is copied, private ones without [SerializeField] as well.
                // Unity's Instantiate copies only serialized fields, so the others keep the values
                // a new object starts with.
                foreach (var field in type.GetFields(Fields))
                {
                    if (field.IsNotSerialized) continue;
                    var value = CopyValue(field.GetValue(from), map);
                    if (value != Skip) field.SetValue(to, value);
                }
            }
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var type = value.GetType();
            if (type.IsValueType || value is string) return value;
            if (value is Delegate) return Skip;
            // A class instance that is reached twice is copied once, and both fields share that
            // copy. Unity serializes plain serializable classes inline, so shared references come
            // out as separate copies.
            if (map.TryGetValue(value, out var done)) return done;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (var i = 0; i < array.Length; i++)
                {
                    var item = CopyValue(array.GetValue(i), map);
                    copy.SetValue(item == Skip ? null : item, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (var item in (IList)value)
                {
                    var made = CopyValue(item, map);
                    copy.Add(made == Skip ? null : made);
                }
                return copy;
            }
            if (type.IsSerializable && type.IsClass && !(type.Namespace ?? "").StartsWith("System"))
            {
                var copy = New(type);
                map[value] = copy;
                CopyFields(value, copy, typeof(object), map);
                return copy;
            }
            return Skip;
        }
    }
}
