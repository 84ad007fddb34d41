// Stand-in for UnityEngine.ParticleSystem: its modules keep their settings and it tracks whether it plays; no particles are simulated.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private readonly Settings settings = new Settings();
        private bool playing;
        private bool paused;
        private bool emitting;
        private float startedAt;
        private int emittedCount;

        /// <summary>Every module's values, shared by the module structs handed out.</summary>
        private sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true;
            public bool prewarm;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, startDelay = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = new Color(1f, 1f, 1f, 1f);
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public float simulationSpeed = 1f;
            public bool useUnscaledTime;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, angle = 25f, arc = 360f;
            public Vector3 position, rotation, scale = Vector3.one;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }

        private float Now => settings.useUnscaledTime ? Time.unscaledTime : Time.time;

        /// <summary>True from Play until Stop; a non-looping system also ends after its duration plus the longest particle lifetime.</summary>
        public bool isPlaying
        {
            get
            {
                if (playing && !settings.loop && Now - startedAt >= settings.startDelay.constantMax + settings.duration + settings.startLifetime.constantMax)
                {
                    playing = false;
                    emitting = false;
                }
                return playing && !paused;
            }
        }

        public bool isEmitting => isPlaying && emitting;
        public bool isStopped => !playing && !paused;
        public bool isPaused => paused;
        public int particleCount => 0;
        public float time { get => playing ? Now - startedAt : 0f; set => startedAt = Now - value; }
        public float totalTime => time;

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            if (!playing || !paused) startedAt = Now;
            playing = true;
            paused = false;
            emitting = true;
            if (withChildren) ForChildren(p => p.Play(false));
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            paused = false;
            emitting = false;
            if (withChildren) ForChildren(p => p.Stop(false, stopBehavior));
        }

        public void Pause(bool withChildren = true)
        {
            if (playing) paused = true;
            if (withChildren) ForChildren(p => p.Pause(false));
        }

        public void Clear(bool withChildren = true)
        {
            if (withChildren) ForChildren(p => p.Clear(false));
        }

        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { }
        public bool IsAlive(bool withChildren = true) => isPlaying;
        public void Emit(int count) => emittedCount += Math.Max(0, count);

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
            public bool prewarm { get => S.prewarm; set => S.prewarm = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public MinMaxCurve startRotation { get => S.startRotation; set => S.startRotation = value; }
            public MinMaxCurve startDelay { get => S.startDelay; set => S.startDelay = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
            public float simulationSpeed { get => S.simulationSpeed; set => S.simulationSpeed = value; }
            public bool useUnscaledTime { get => S.useUnscaledTime; set => S.useUnscaledTime = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = value; }
            public ParticleSystemStopAction stopAction { get => S.stopAction; set => S.stopAction = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            private Settings S => system.settings;

            public bool enabled { get => S.emissionEnabled; set => S.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => S.rateOverTime; set => S.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => S.rateOverDistance; set => S.rateOverDistance = value; }
            public int burstCount { get => S.bursts.Length; set => Array.Resize(ref S.bursts, Math.Max(0, value)); }
            public void SetBursts(Burst[] bursts) => S.bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
            public void SetBursts(Burst[] bursts, int size) { S.bursts = new Burst[Math.Max(0, size)]; if (bursts != null) Array.Copy(bursts, S.bursts, Math.Min(size, bursts.Length)); }
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts?.Length ?? 0, S.bursts.Length); Array.Copy(S.bursts, bursts ?? new Burst[0], n); return n; }
            public void SetBurst(int index, Burst burst) => S.bursts[index] = burst;
            public Burst GetBurst(int index) => S.bursts[index];
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            private Settings S => system.settings;

            public bool enabled { get => S.shapeEnabled; set => S.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => S.shapeType; set => S.shapeType = value; }
            public float radius { get => S.radius; set => S.radius = value; }
            public float radiusThickness { get => S.radiusThickness; set => S.radiusThickness = value; }
            public float angle { get => S.angle; set => S.angle = value; }
            public float arc { get => S.arc; set => S.arc = value; }
            public Vector3 position { get => S.position; set => S.position = value; }
            public Vector3 rotation { get => S.rotation; set => S.rotation = value; }
            public Vector3 scale { get => S.scale; set => S.scale = value; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public float curveMultiplier;
            public AnimationCurve curveMin, curveMax;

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

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = 0f;
                constantMax = multiplier;
                curveMultiplier = multiplier;
                curveMin = null;
                curveMax = curve;
            }

            public float constant { get => constantMax; set { constantMax = value; constantMin = value; } }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            public float Evaluate(float time, float lerpFactor = 1f)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return constantMin + (constantMax - constantMin) * lerpFactor;
                    default: return (curveMax != null ? curveMax.Evaluate(time) : 0f) * curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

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

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = default;
                colorMax = default;
                gradientMin = null;
                gradientMax = gradient;
            }

            public Color color { get => colorMax; set { colorMax = value; colorMin = value; } }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public short minCount { get => (short)count.constantMin; set => count = new MinMaxCurve(value, count.constantMax); }
            public short maxCount { get => (short)count.constantMax; set => count = new MinMaxCurve(count.constantMin, value); }

            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval) : this(time, new MinMaxCurve(minCount, maxCount), cycleCount, repeatInterval) { }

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
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        public Material trailMaterial { get; set; }
        public Vector3 pivot { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
    }
}
