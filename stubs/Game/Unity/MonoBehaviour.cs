// Stand-in for Unity's MonoBehaviour: a scripted Behaviour with delayed calls (Invoke) and
// coroutines, both advanced by Engine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal sealed class Invocation
        {
            public string method;
            public float at, rate;
        }

        [NonSerialized] internal readonly List<Invocation> invokes = new List<Invocation>();
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0);

        /// <summary>
        /// A repeat rate of zero or less makes this a one-off call here, while Unity rejects such a
        /// rate with an exception.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate)
            => invokes.Add(new Invocation { method = methodName, at = Time.time + time, rate = repeatRate });

        public bool IsInvoking() => invokes.Count > 0;
        public bool IsInvoking(string methodName) => invokes.Exists(i => i.method == methodName);
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);

        /// <summary>
        /// The first step runs even when the object is inactive, unlike Unity, which logs an error
        /// and does not start a coroutine on an inactive object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step()) coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null) coroutine.Stop();
            coroutines.Remove(coroutine);
        }

        public void StopCoroutine(IEnumerator routine) => coroutines.RemoveAll(c => c.Runs(routine));

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines) c.Stop();
            coroutines.Clear();
        }

        // Runs the invokes that are due, then resumes the coroutines that are not waiting.
        internal void Tick()
        {
            foreach (var invocation in invokes.ToArray())
            {
                if (invocation.at > Time.time || !invokes.Contains(invocation)) continue;
                if (invocation.rate > 0) invocation.at += invocation.rate;
                else invokes.Remove(invocation);
                Send(invocation.method);
                if (destroyed || !go.activeInHierarchy) return;
            }
            foreach (var coroutine in coroutines.ToArray())
            {
                if (!coroutines.Contains(coroutine) || coroutine.Waiting) continue;
                if (!coroutine.Step()) coroutines.Remove(coroutine);
                if (destroyed || !go.activeInHierarchy) return;
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    // A running routine; nested routines are kept on a stack and run inside it.
    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        float resumeAt;
        Coroutine awaited;
        internal bool Done => stack.Count == 0;

        internal Coroutine(IEnumerator routine)
        {
            stack.Push(routine);
        }

        internal bool Runs(IEnumerator routine) => stack.Contains(routine);
        internal void Stop() => stack.Clear();
        internal bool Waiting => Time.time < resumeAt || (awaited != null && !awaited.Done);

        internal bool Step()
        {
            awaited = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                    stack.Clear();
                    return false;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
                if (current is Coroutine other) awaited = other;
                return true;
            }
            return false;
        }
    }
}
