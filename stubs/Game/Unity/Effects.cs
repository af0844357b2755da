// Stand-in for Unity's Light, ParticleSystem (with its main, emission and colour modules, which
// write through to the system) and ParticleSystemForceField. They hold their settings and state.
using System;

namespace UnityEngine
{
    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public enum ParticleSystemStopAction
    {
        None,
        Disable,
        Destroy,
        Callback
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float range = 10, intensity = 1;
        public LightShadows shadows;
    }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public float endRange = 1;
    }

    public sealed class ParticleSystem : Component
    {
        public int maxParticles = 1000;
        public bool loop = true, playOnAwake = true, colorOverLifetimeEnabled, emissionEnabled = true;
        public Color startColor = Color.white;
        public ParticleSystemStopAction stopAction;
        public float rateOverTime = 10, rateOverDistance;
        [NonSerialized] bool playing, started;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        // A system that plays on awake counts as playing once its object is active.
        public bool isPlaying => started ? playing : playOnAwake && gameObject.activeInHierarchy;

        /// <summary>
        /// Nothing is simulated, so the system keeps playing until Stop, whether it loops or not.
        /// Unity's system stops playing by itself once a non-looping run has ended and its
        /// particles are gone.
        /// </summary>
        public void Play(bool withChildren = true)
        {
            started = playing = true;
            if (withChildren)
                foreach (var child in GetComponentsInChildren<ParticleSystem>())
                    if (child != this) child.Play(false);
        }

        /// <summary>
        /// stopAction is never carried out here. Unity disables or destroys the GameObject, or
        /// sends OnParticleSystemStopped, once a stopped system has no particles left.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting)
        {
            started = true;
            playing = false;
            if (withChildren)
                foreach (var child in GetComponentsInChildren<ParticleSystem>())
                    if (child != this) child.Stop(false, behavior);
        }

        // No particles are simulated, so there are none to clear.
        public void Clear(bool withChildren = true)
        {
        }

        public struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public int maxParticles
            {
                get => system.maxParticles;
                set => system.maxParticles = value;
            }

            public bool loop
            {
                get => system.loop;
                set => system.loop = value;
            }

            public bool playOnAwake
            {
                get => system.playOnAwake;
                set => system.playOnAwake = value;
            }

            public Color startColor
            {
                get => system.startColor;
                set => system.startColor = value;
            }

            public ParticleSystemStopAction stopAction
            {
                get => system.stopAction;
                set => system.stopAction = value;
            }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.emissionEnabled;
                set => system.emissionEnabled = value;
            }

            public float rateOverTimeMultiplier
            {
                get => system.rateOverTime;
                set => system.rateOverTime = value;
            }

            public float rateOverDistanceMultiplier
            {
                get => system.rateOverDistance;
                set => system.rateOverDistance = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.colorOverLifetimeEnabled;
                set => system.colorOverLifetimeEnabled = value;
            }
        }
    }
}
