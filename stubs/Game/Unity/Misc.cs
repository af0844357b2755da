// Stand-in for Unity's Camera, Resources, Random (a seeded xorshift with saved and restored state)
// and SceneManager.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        // The first enabled camera of an active object.
        public static Camera main => Engine.Find<Camera>(false).FirstOrDefault(c => c.enabled);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        // Objects of every state, prefabs included, and the registered shaders.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Engine.Find<T>(true).Concat(Shader.All.OfType<T>()).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!builtin.TryGetValue(path, out var found))
            {
                // For any type but Font this stub stores and returns null, where Unity hands back
                // the built-in resource at that path.
                found = typeof(T) == typeof(Font) ? new Font { name = path, material = new Material(Shader.Find("GUI/Text Shader")) } : null;
                builtin[path] = found;
            }
            return found as T;
        }
    }

    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        static State current = Seed(Environment.TickCount);

        public static State state
        {
            get => current;
            set => current = value;
        }

        public static void InitState(int seed) => current = Seed(seed);

        static State Seed(int seed)
        {
            var s = new State { s0 = (uint)seed };
            s.s1 = s.s0 * 1812433253u + 1;
            s.s2 = s.s1 * 1812433253u + 1;
            s.s3 = s.s2 * 1812433253u + 1;
            return s;
        }

        static uint Next()
        {
            var t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return current.s3;
        }

        public static float value => (Next() & 0xFFFFFF) / 16777215f;
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    // The game runs in its "main" scene.
    public static class SceneManager
    {
        /// <summary>
        /// The name is fixed at main, whatever has been loaded, unlike Unity, which reports the
        /// scene that is really active.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { name = "main" };
    }
}
