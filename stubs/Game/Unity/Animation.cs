// Stand-in for Unity's Animator, RuntimeAnimatorController and AnimationClip: the controller's
// states follow integer parameters, moving between them plays a clip, and a clip turns named
// children over its length.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        readonly string tag;

        internal AnimatorStateInfo(string tag)
        {
            this.tag = tag;
        }

        public bool IsTag(string value) => tag == value;
    }

    public class RuntimeAnimatorController : Object
    {
        internal sealed class State
        {
            public string tag, clip, parameter;
            public Func<int, bool> when;
        }

        public AnimationClip[] animationClips = new AnimationClip[0];
        internal readonly List<State> states = new List<State>();

        // Stand-in only: the state tagged `tag` is entered while the integer `parameter` holds a
        // value `when` accepts; entering plays the clip named `clip` forward, leaving plays it back.
        public void AddState(string tag, string clip, string parameter, Func<int, bool> when)
            => states.Add(new State { tag = tag, clip = clip, parameter = parameter, when = when });
    }

    public sealed class AnimationClip : Object
    {
        [Serializable]
        sealed class Turn
        {
            public string path;
            public Quaternion from, to;
        }

        public float length = 1;
        List<Turn> turns = new List<Turn>();

        // Stand-in only: over the clip the child at `path` ("" is the animated object itself)
        // turns from one local rotation to another.
        public void AddTurn(string path, Quaternion from, Quaternion to) => turns.Add(new Turn { path = path, from = from, to = to });

        public void SampleAnimation(GameObject go, float time)
        {
            var t = length > 0 ? Mathf.Clamp01(time / length) : 1;
            foreach (var turn in turns)
            {
                var target = turn.path.Length == 0 ? go.transform : go.transform.Find(turn.path);
                if (target) target.localRotation = Slerp(turn.from, turn.to, t);
            }
        }

        static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            var dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                dot = -dot;
            }
            float wa = 1 - t, wb = t;
            if (dot < .9995f)
            {
                var angle = (float)Math.Acos(dot);
                var sin = (float)Math.Sin(angle);
                wa = (float)Math.Sin((1 - t) * angle) / sin;
                wb = (float)Math.Sin(t * angle) / sin;
            }
            var q = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            var m = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
    }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        [NonSerialized] Dictionary<string, int> integers = new Dictionary<string, int>();
        [NonSerialized] RuntimeAnimatorController.State state, target;
        [NonSerialized] float played;

        public void SetInteger(string name, int value) => integers[name] = value;
        public int GetInteger(string name) => integers.TryGetValue(name, out var value) ? value : 0;
        public bool IsInTransition(int layer) => state != target;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo(state?.tag ?? "");

        // Moves towards the first state whose rule the parameters meet (none: the default state),
        // posing the object with the clip on the way.
        void Update()
        {
            if (!runtimeAnimatorController) return;
            var wanted = runtimeAnimatorController.states.FirstOrDefault(s => s.when(GetInteger(s.parameter)));
            if (wanted != target)
            {
                target = wanted;
                played = 0;
            }
            if (state == target) return;
            var name = (target ?? state).clip;
            var clip = runtimeAnimatorController.animationClips.FirstOrDefault(c => c && c.name == name);
            played += Time.deltaTime;
            var length = clip ? clip.length : 0;
            if (clip) clip.SampleAnimation(gameObject, target != null ? played : length - played);
            if (played >= length) state = target;
        }
    }
}
