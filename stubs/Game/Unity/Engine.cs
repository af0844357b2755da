// Stand-in for Unity's player loop (stand-in only): Engine.Frame runs one frame of the life cycle,
// Engine.Reset destroys every object.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            var behaviours = Live();
            foreach (var b in behaviours)
            {
                if (b.started || !Runs(b) || !b.Has("Start")) continue;
                b.started = true;
                b.Send("Start");
            }
            // FixedUpdate runs exactly once per frame, whatever deltaTime is. Unity runs it zero
            // or more times, once for each fixedDeltaTime step that fits in the elapsed time.
            Run(behaviours, "FixedUpdate");
            Run(behaviours, "Update");
            foreach (var b in behaviours.OfType<MonoBehaviour>())
                if (b.go && b.go.activeInHierarchy && !b.destroyed) b.Tick();
            Run(behaviours, "LateUpdate");
            var due = destroyQueue.Where(d => d.at <= Time.time).ToList();
            destroyQueue.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) DestroyNow(d.obj);
            objects.RemoveAll(o => o.destroyed);
            Input.EndFrame();
        }

        // Destroys every object (between tests) and forgets pending work.
        public static void Reset()
        {
            foreach (var go in objects.ToArray())
                if (go && go.transform.parent == null) DestroyNow(go);
            objects.Clear();
            destroyQueue.Clear();
            Input.EndFrame();
        }

        static List<Behaviour> Live()
            => objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<Behaviour>()).ToList();

        static bool Runs(Behaviour b) => !b.destroyed && b.enabled && b.go.activeInHierarchy;

        static void Run(List<Behaviour> behaviours, string message)
        {
            foreach (var b in behaviours)
            {
                if (!Runs(b) || !b.Has(message)) continue;
                if (!b.started)
                {
                    b.started = true;
                    b.Send("Start");
                    if (!Runs(b)) continue;
                }
                b.Send(message);
            }
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive)
        {
            foreach (var go in objects.ToArray())
            {
                if (!go || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T self) yield return self;
                foreach (var c in go.components.OfType<T>()) yield return c;
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) go.Walk(false, true);
                Teardown(go);
                go.transform.Attach(null);
            }
            else if (obj is Component component)
            {
                if (component is Transform)
                {
                    DestroyNow(component.gameObject);
                    return;
                }
                component.Deactivate();
                if (component.awoken) component.Send("OnDestroy");
                component.destroyed = true;
                component.go.components.Remove(component);
            }
            else obj.destroyed = true;
        }

        static void Teardown(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) Teardown(child.gameObject);
            foreach (var component in go.components.ToArray())
            {
                if (component.awoken) component.Send("OnDestroy");
                component.destroyed = true;
            }
            go.destroyed = true;
        }
    }

    public static class Time
    {
        static readonly DateTime Start = DateTime.UtcNow;
        public static float time, deltaTime, unscaledDeltaTime, fixedDeltaTime = .02f, timeScale = 1;
        public static int frameCount;
        /// <summary>
        /// This value is read from the wall clock on every call, and Advance does not change it.
        /// Unity's unscaledTime holds one value for the whole frame.
        /// </summary>
        public static float unscaledTime => (float)(DateTime.UtcNow - Start).TotalSeconds;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.Out.WriteLine("[info] " + message);
        /// <summary>
        /// Warnings are printed with the info prefix. Unity logs them at warning level.
        /// </summary>
        public static void LogWarning(object message) => System.Console.Out.WriteLine("[info] " + message);
        public static void LogError(object message) => System.Console.Out.WriteLine("[error] " + message);
        public static void LogException(Exception error) => LogError(error);
    }
}
