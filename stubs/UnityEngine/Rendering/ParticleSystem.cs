// Stand-in for UnityEngine.ParticleSystem: its modules keep their settings and it tracks whether it plays, acting on its stop action when it ends; no particles are simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    internal enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    internal enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private static readonly List<ParticleSystem> s_Played = new List<ParticleSystem>();
        private static bool s_Hooked;
        private readonly Settings settings = new Settings();
        private bool playing;
        private bool paused;
        private float startedAt;

        /// <summary>Every module's values, shared by the module structs handed out.</summary>
        private sealed class Settings
        {
            internal float duration = 5f;
            internal bool loop = true;
            internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startDelay = 0f, gravityModifier = 0f;
            internal MinMaxGradient startColor = new Color(1f, 1f, 1f, 1f);
            internal ParticleSystemSimulationSpace simulationSpace;
            internal bool useUnscaledTime;
            internal ParticleSystemStopAction stopAction;
            internal MinMaxCurve rateOverTime = 10f;
            internal Burst[] bursts = new Burst[0];
            internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            internal float radius = 1f, radiusThickness = 1f;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        private float Now => settings.useUnscaledTime ? Time.unscaledTime : Time.time;

        /// <summary>True from Play until Stop; a non-looping system also ends after its duration plus the longest particle lifetime.</summary>
        public bool isPlaying
        {
            get
            {
                // With loop off, startDelay 0, duration 5 and startLifetime 5, isPlaying turns
                // false 10 seconds after Play. In Unity the end instead follows the particles
                // actually simulated.
                if (playing && !settings.loop && Now - startedAt >= settings.startDelay.constantMax + settings.duration + settings.startLifetime.constantMax)
                    playing = false;
                return playing && !paused;
            }
        }

        public void Play(bool withChildren)
        {
            if (!playing || !paused) startedAt = Now;
            playing = true;
            paused = false;
            if (!s_Played.Contains(this)) s_Played.Add(this);
            if (!s_Hooked) PlayerLoop.AfterLateUpdate += EndStopped;
            s_Hooked = true;
            if (withChildren) ForChildren(p => p.Play(false));
        }

        /// <summary>Each frame: a played system that has stopped acts on its stop action (the game has no OnParticleSystemStopped, so Callback sends nothing).</summary>
        private static void EndStopped()
        {
            for (int i = s_Played.Count - 1; i >= 0; i--)
            {
                ParticleSystem p = s_Played[i];
                if (p != null && (p.isPlaying || p.paused)) continue;
                s_Played.RemoveAt(i);
                if (p != null && p.settings.stopAction == ParticleSystemStopAction.Destroy) Destroy(p.gameObject);
                else if (p != null && p.settings.stopAction == ParticleSystemStopAction.Disable) p.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// stopBehavior is only passed on to child systems, and either value ends playing at once
        /// because no particles exist here; in Unity, StopEmitting lets live particles finish,
        /// while StopEmittingAndClear also removes them.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            paused = false;
            if (withChildren) ForChildren(p => p.Stop(false, stopBehavior));
        }

        /// <summary>
        /// This system has no particles to clear, so the call is only forwarded to child systems;
        /// in Unity, Clear removes all live particles.
        /// </summary>
        public void Clear(bool withChildren = true)
        {
            if (withChildren) ForChildren(p => p.Clear(false));
        }

        private void ForChildren(Action<ParticleSystem> action)
        {
            if (gameObject == null) return;
            foreach (var child in GetComponentsInChildren<ParticleSystem>(true))
                if (child != this) action(child);
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            private Settings S => system.settings;

            public float duration { get => S.duration; set => S.duration = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public MinMaxCurve startDelay { get => S.startDelay; set => S.startDelay = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public bool useUnscaledTime { get => S.useUnscaledTime; set => S.useUnscaledTime = value; }
            public ParticleSystemStopAction stopAction { get => S.stopAction; set => S.stopAction = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            private Settings S => system.settings;
            public MinMaxCurve rateOverTime { get => S.rateOverTime; set => S.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => S.bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            private Settings S => system.settings;
            public ParticleSystemShapeType shapeType { get => S.shapeType; set => S.shapeType = value; }
            public float radius { get => S.radius; set => S.radius = value; }
            public float radiusThickness { get => S.radiusThickness; set => S.radiusThickness = value; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] internal ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            [SerializeField] internal float curveMultiplier;
            [SerializeField] internal AnimationCurve curveMin, curveMax;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constant;
                constantMax = constant;
                curveMultiplier = 1f;
                curveMin = null;
                curveMax = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
                curveMin = null;
                curveMax = null;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] internal ParticleSystemGradientMode mode;
            [SerializeField] internal Color colorMin, colorMax;
            [SerializeField] internal Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = color;
                colorMax = color;
                gradientMin = null;
                gradientMax = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradientMin = null;
                gradientMax = null;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        [Serializable]
        public struct Burst
        {
            internal float time { get; set; }
            internal MinMaxCurve count { get; set; }
            internal int cycleCount { get; set; }
            internal float repeatInterval { get; set; }
            internal float probability { get; set; }

            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }

            public Burst(float time, MinMaxCurve count, int cycleCount = 1, float repeatInterval = 0.01f)
            {
                this.time = time;
                this.count = count;
                this.cycleCount = cycleCount;
                this.repeatInterval = repeatInterval;
                probability = 1f;
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}
