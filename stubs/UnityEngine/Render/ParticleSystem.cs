// Stand-in for the Unity engine: particle systems, written from the game's calls. A system keeps its module
// settings in fields; particles it emits (by Emit or a burst on Play) are kept with their start values and
// move in a straight line until their lifetime passes in game time. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3 }
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        private readonly List<Particle> live = new List<Particle>();
        private readonly List<float> born = new List<float>();
        private bool playing, paused, emitting;

        internal float duration = 5f, gravityModifierValue, simulationSpeed = 1f;
        internal bool loop = true, playOnAwake = true;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f, startDelay = 0f;
        internal MinMaxGradient startColor = Color.white;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal ParticleSystemCullingMode cullingMode;
        internal int maxParticles = 1000;
        internal bool emissionEnabled = true;
        internal MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
        internal Burst[] bursts = new Burst[0];
        internal bool shapeEnabled = true;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal float radius = 1f, radiusThickness = 1f, arc = 360f, angle = 25f;
        internal Vector3 shapeScale = Vector3.one, shapePosition;
        internal readonly Dictionary<string, object> moduleValues = new Dictionary<string, object>();

        public bool isPlaying => playing && !paused;
        /// <summary>
        /// Nothing advances this field, so it stays at zero after Play; in Unity it follows the
        /// simulation's playback time.
        /// </summary>
        public float time;

        public int particleCount { get { Expire(); return live.Count; } }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        private IEnumerable<ParticleSystem> Family(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren)) system.PlaySelf();
        }

        private void PlaySelf()
        {
            if (paused) { paused = false; return; }
            if (playing) return;
            playing = true;
            emitting = true;
            time = 0f;
            // Only bursts at time zero emit, using count.constantMax and ignoring probability and
            // cycles; rate over time, later bursts and the start delay never emit here, unlike
            // Unity, which keeps emitting while playing.
            if (!emissionEnabled) return;
            foreach (Burst burst in bursts)
            {
                if (burst.time <= 0f) Emit(Mathf.RoundToInt(burst.count.constantMax));
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                system.playing = false;
                system.paused = false;
                system.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.ClearSelf();
            }
        }

        public void Pause() => Pause(true);
        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren)) system.paused = true;
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren)) system.ClearSelf();
        }

        private void ClearSelf() { live.Clear(); born.Clear(); }

        // Emits from the system's origin with the main module's start values (the middle of each range).
        public void Emit(int count)
        {
            Vector3 origin = simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero;
            Vector3 direction = simulationSpace == ParticleSystemSimulationSpace.World ? transform.rotation * Vector3.forward : Vector3.forward;
            for (int i = 0; i < count; i++)
            {
                Add(new Particle
                {
                    position = origin,
                    velocity = direction * startSpeed.Middle,
                    startLifetime = startLifetime.Middle,
                    remainingLifetime = startLifetime.Middle,
                    startSize = startSize.Middle,
                    startColor = startColor.Middle,
                });
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++)
            {
                float life = emitParams.startLifetimeSet ? emitParams.startLifetime : startLifetime.Middle;
                Add(new Particle
                {
                    position = emitParams.positionSet ? emitParams.position : (simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero),
                    velocity = emitParams.velocitySet ? emitParams.velocity : Vector3.zero,
                    startLifetime = life,
                    remainingLifetime = life,
                    startSize = emitParams.startSizeSet ? emitParams.startSize : startSize.Middle,
                    startColor = emitParams.startColorSet ? emitParams.startColor : startColor.Middle,
                    rotation = emitParams.rotation,
                });
            }
        }

        private void Add(Particle particle)
        {
            Expire();
            if (live.Count >= maxParticles) return;
            live.Add(particle);
            born.Add(Time.time);
        }

        // Ages the particles to the current game time and drops those whose lifetime has passed.
        private void Expire()
        {
            float now = Time.time;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                // Age is measured against Time.time alone, so particles keep ageing while paused
                // or stopped and simulationSpeed has no effect; Unity freezes paused systems and
                // scales by the simulation speed.
                if (now - born[i] >= live[i].startLifetime) { live.RemoveAt(i); born.RemoveAt(i); }
            }
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);

        public int GetParticles(Particle[] particles, int size, int offset)
        {
            Expire();
            float now = Time.time;
            int count = Mathf.Min(Mathf.Min(size, particles.Length), live.Count - offset);
            for (int i = 0; i < count; i++)
            {
                Particle particle = live[offset + i];
                float age = now - born[offset + i];
                // Particles move in a straight line with no gravity and no over-lifetime modules
                // applied, unlike Unity's simulation.
                particle.position += particle.velocity * age;
                particle.remainingLifetime = particle.startLifetime - age;
                particles[i] = particle;
            }
            return Mathf.Max(0, count);
        }

        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public float startLifetime;
            public float remainingLifetime;
            public float startSize;
            public Color32 startColor;
            public float rotation;
        }

        public struct EmitParams
        {
            internal bool positionSet, velocitySet, startLifetimeSet, startSizeSet, startColorSet;
            private Vector3 position_, velocity_;
            private float startLifetime_, startSize_;
            private Color32 startColor_;

            public Vector3 position { get => position_; set { position_ = value; positionSet = true; } }
            public Vector3 velocity { get => velocity_; set { velocity_ = value; velocitySet = true; } }
            public float startLifetime { get => startLifetime_; set { startLifetime_ = value; startLifetimeSet = true; } }
            public float startSize { get => startSize_; set { startSize_ = value; startSizeSet = true; } }
            public Color32 startColor { get => startColor_; set { startColor_ = value; startColorSet = true; } }
            public float rotation { get; set; }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public float probability;

            public Burst(float time, short count) : this(time, (MinMaxCurve)count) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, MinMaxCurve count)
            {
                this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f;
            }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }

            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            public float Evaluate(float time) => Evaluate(time, 0.5f);

            public float Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f,
                _ => Mathf.Lerp(curveMin != null ? curveMin.Evaluate(time) : 0f, curveMax != null ? curveMax.Evaluate(time) : 0f, lerpFactor) * curveMultiplier,
            };

            internal float Middle => Evaluate(0f, 0.5f);

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public Color Evaluate(float time) => Evaluate(time, 0.5f);

            public Color Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
                ParticleSystemGradientMode.Gradient => gradientMax != null ? gradientMax.Evaluate(time) : Color.white,
                _ => Color.Lerp(gradientMin != null ? gradientMin.Evaluate(time) : Color.white, gradientMax != null ? gradientMax.Evaluate(time) : Color.white, lerpFactor),
            };

            internal Color32 Middle
            {
                get
                {
                    Color c = Evaluate(0f, 0.5f);
                    return new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }

            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = Mathf.Max(0, value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.rateOverTime.constantMax; set { MinMaxCurve c = s.rateOverTime; c.constantMax = value; if (c.mode == ParticleSystemCurveMode.Constant) c.constantMin = value; s.rateOverTime = c; } }
            public void SetBursts(Burst[] bursts) => s.bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
            public void SetBursts(Burst[] bursts, int size) { s.bursts = new Burst[size]; System.Array.Copy(bursts, s.bursts, size); }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public float arc { get => s.arc; set => s.arc = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
        }

        // The remaining modules keep their values by name on the system.
        private T Get<T>(string key, T fallback) => moduleValues.TryGetValue(key, out object value) ? (T)value : fallback;
        /// <summary>
        /// Values stored here are only read back by the modules and never change emission or
        /// particles, whereas in Unity these modules shape the particles.
        /// </summary>
        private void Set(string key, object value) { moduleValues[key] = value; }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.Get("velocity.enabled", false); set => s.Set("velocity.enabled", value); }
            public ParticleSystemSimulationSpace space { get => s.Get("velocity.space", ParticleSystemSimulationSpace.Local); set => s.Set("velocity.space", value); }
            public MinMaxCurve x { get => s.Get("velocity.x", new MinMaxCurve(0f)); set => s.Set("velocity.x", value); }
            public MinMaxCurve y { get => s.Get("velocity.y", new MinMaxCurve(0f)); set => s.Set("velocity.y", value); }
            public MinMaxCurve z { get => s.Get("velocity.z", new MinMaxCurve(0f)); set => s.Set("velocity.z", value); }
            public MinMaxCurve radial { get => s.Get("velocity.radial", new MinMaxCurve(0f)); set => s.Set("velocity.radial", value); }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.Get("size.enabled", false); set => s.Set("size.enabled", value); }
            public MinMaxCurve size { get => s.Get("size.size", new MinMaxCurve(1f)); set => s.Set("size.size", value); }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.Get("rotation.enabled", false); set => s.Set("rotation.enabled", value); }
            public MinMaxCurve z { get => s.Get("rotation.z", new MinMaxCurve(0f)); set => s.Set("rotation.z", value); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.Get("color.enabled", false); set => s.Set("color.enabled", value); }
            public MinMaxGradient color { get => s.Get("color.color", new MinMaxGradient(Color.white)); set => s.Set("color.color", value); }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        /// <summary>
        /// These renderer settings are stored only; nothing here draws particles.
        /// </summary>
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public float velocityScale;
        public float lengthScale = 2f;
        public float maxParticleSize = 0.5f;
    }
}
