// Stand-in for Unity's particle system (plain: no simulation, module values are kept). Not Unity's code.
using System;

namespace UnityEngine;

public enum ParticleSystemStopAction { None }
public enum ParticleSystemScalingMode { Hierarchy, Local }
public enum ParticleSystemSimulationSpace { Local, World }
public enum ParticleSystemShapeType { Sphere, Cone, Circle, CircleEdge }
public enum ParticleSystemGradientMode { Color, Gradient, TwoColors }
public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants }
public enum ParticleSystemRenderMode { Billboard }
public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemVertexStream { Position, Normal, Color, UV }
public enum ParticleSystemRenderSpace { View }
public enum ParticleSystemSortMode { None }

// every module value of one system; a [Serializable] class so Instantiate gives copies their own
[Serializable]
internal sealed class ParticleState
{
    public float duration = 5f;
    public bool loop = true, playOnAwake = true, startSize3D;
    public ParticleSystem.MinMaxCurve startDelay, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeY = 1f,
        startSizeZ = 1f, startRotation, gravityModifier;
    public ParticleSystem.MinMaxGradient startColor = Color.white;
    public ParticleSystemSimulationSpace simulationSpace;
    public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
    public int maxParticles = 1000;
    public ParticleSystemStopAction stopAction;
    public bool emission = true;
    public ParticleSystem.MinMaxCurve rateOverTime = 10f, rateOverDistance;
    public ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[0];
    public bool shape = true;
    public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
    public float radius = 1f, angle = 25f, radiusThickness = 1f;
    public Vector3 position, rotation;
    public bool trails, inheritParticleColor;
    public ParticleSystem.MinMaxGradient colorOverTrail = Color.white, trailColorOverLifetime = Color.white;
    public bool velocity;
    public ParticleSystemSimulationSpace velocitySpace;
    public ParticleSystem.MinMaxCurve x, y, z, orbitalX, orbitalY, orbitalZ, radial;
    public bool colorOverLifetime;
    public ParticleSystem.MinMaxGradient fade = new Gradient();
    public bool sizeOverLifetime;
    public ParticleSystem.MinMaxCurve size = 1f;
    public bool collision, subEmitters, lights, trigger, force, limitVelocity, rotationBySpeed;
}

[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed class ParticleSystem : Component
{
    [SerializeField] private ParticleState _s = new ParticleState();
    private bool _playing;

    public MainModule main => new MainModule(_s);
    public EmissionModule emission => new EmissionModule(_s);
    public ShapeModule shape => new ShapeModule(_s);
    public TrailModule trails => new TrailModule(_s);
    public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(_s);
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_s);
    public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(_s);
    public CollisionModule collision => new CollisionModule(_s);
    public SubEmittersModule subEmitters => new SubEmittersModule(_s);
    public LightsModule lights => new LightsModule(_s);
    public TriggerModule trigger => new TriggerModule(_s);
    public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(_s);
    public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(_s);
    public RotationBySpeedModule rotationBySpeed => new RotationBySpeedModule(_s);

    /// <summary>
    /// Stays true until Stop or OnDisable, since nothing advances the system here; in Unity a
    /// non-looping system stops playing once its duration has passed and its particles have died.
    /// </summary>
    public bool isPlaying => _playing;

    // playOnAwake: plays whenever the object becomes active
    private void OnEnable() { if (_s.playOnAwake) Play(false); }
    private void OnDisable() => _playing = false;

    private ParticleSystem[] Systems(bool withChildren) =>
        withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

    public void Play(bool withChildren)
    {
        foreach (var p in Systems(withChildren))
            if (p.gameObject.activeInHierarchy) p._playing = true;
    }

    // nothing is simulated, so no particle outlives the stop
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
    {
        foreach (var p in Systems(withChildren)) p._playing = false;
    }

    [Serializable]
    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode;
        public float constantMin, constantMax, curveMultiplier;
        public AnimationCurve curve;

        public MinMaxCurve(float constant) : this() => constantMin = constantMax = constant;
        public MinMaxCurve(float min, float max) : this()
        {
            mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max;
        }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
        {
            mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve;
        }

        // the modules' *Multiplier: the constant (both ends scale together) or the curve's multiplier
        internal float multiplier
        {
            get => mode is ParticleSystemCurveMode.Constant or ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;
            set
            {
                if (mode is not (ParticleSystemCurveMode.Constant or ParticleSystemCurveMode.TwoConstants)) curveMultiplier = value;
                else { if (constantMax != 0f) constantMin *= value / constantMax; else constantMin = value; constantMax = value; }
            }
        }

        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    [Serializable]
    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode;
        public Color colorMin, colorMax;
        public Gradient gradient;

        public MinMaxGradient(Color color) : this() => colorMin = colorMax = color;
        public MinMaxGradient(Color min, Color max) : this()
        {
            mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max;
        }
        public MinMaxGradient(Gradient gradient) : this()
        {
            mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient;
        }

        public Color color => colorMax;

        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }

    [Serializable]
    public struct Burst
    {
        public float time;
        public MinMaxCurve count;

        public Burst(float time, short count) { this.time = time; this.count = count; }
    }

    public struct MainModule
    {
        private readonly ParticleState s;
        internal MainModule(ParticleState s) => this.s = s;
        public float duration { get => s.duration; set => s.duration = value; }
        public bool loop { get => s.loop; set => s.loop = value; }
        public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
        public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
        public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
        public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
        public float startSpeedMultiplier { get => s.startSpeed.multiplier; set => s.startSpeed.multiplier = value; }
        public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
        public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
        public float startSizeMultiplier { get => s.startSize.multiplier; set => s.startSize.multiplier = value; }
        // X shares the one-axis size, as in Unity
        public float startSizeXMultiplier { get => s.startSize.multiplier; set => s.startSize.multiplier = value; }
        public float startSizeYMultiplier { get => s.startSizeY.multiplier; set => s.startSizeY.multiplier = value; }
        public float startSizeZMultiplier { get => s.startSizeZ.multiplier; set => s.startSizeZ.multiplier = value; }
        public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
        public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
    }

    public struct EmissionModule
    {
        private readonly ParticleState s;
        internal EmissionModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.emission; set => s.emission = value; }
        public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        public float rateOverTimeMultiplier { get => s.rateOverTime.multiplier; set => s.rateOverTime.multiplier = value; }
        public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
        /// <summary>
        /// Read-only in this stub; Unity's rateOverDistanceMultiplier also has a setter.
        /// </summary>
        public float rateOverDistanceMultiplier => s.rateOverDistance.multiplier;
        /// <summary>
        /// Read-only in this stub; Unity's burstCount can also be set, which resizes the burst
        /// list.
        /// </summary>
        public int burstCount => s.bursts.Length;
        public Burst GetBurst(int index) => s.bursts[index];
        public void SetBursts(Burst[] bursts) => s.bursts = (Burst[])bursts.Clone();
    }

    public struct ShapeModule
    {
        private readonly ParticleState s;
        internal ShapeModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.shape; set => s.shape = value; }
        public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
        public float radius { get => s.radius; set => s.radius = value; }
        public float angle { get => s.angle; set => s.angle = value; }
        public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
        public Vector3 position { get => s.position; set => s.position = value; }
        public Vector3 rotation { get => s.rotation; set => s.rotation = value; }
    }

    public struct TrailModule
    {
        private readonly ParticleState s;
        internal TrailModule(ParticleState s) => this.s = s;
        /// <summary>
        /// Read-only in this stub and nothing here ever sets s.trails, so it stays false; Unity's
        /// TrailModule.enabled has a setter.
        /// </summary>
        public bool enabled => s.trails;
        public bool inheritParticleColor { get => s.inheritParticleColor; set => s.inheritParticleColor = value; }
        public MinMaxGradient colorOverTrail { get => s.colorOverTrail; set => s.colorOverTrail = value; }
        public MinMaxGradient colorOverLifetime { get => s.trailColorOverLifetime; set => s.trailColorOverLifetime = value; }
    }

    public struct VelocityOverLifetimeModule
    {
        private readonly ParticleState s;
        internal VelocityOverLifetimeModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.velocity; set => s.velocity = value; }
        public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
        public MinMaxCurve x { get => s.x; set => s.x = value; }
        public MinMaxCurve y { get => s.y; set => s.y = value; }
        public MinMaxCurve z { get => s.z; set => s.z = value; }
        public MinMaxCurve orbitalX { get => s.orbitalX; set => s.orbitalX = value; }
        public MinMaxCurve orbitalY { get => s.orbitalY; set => s.orbitalY = value; }
        public MinMaxCurve orbitalZ { get => s.orbitalZ; set => s.orbitalZ = value; }
        public MinMaxCurve radial { get => s.radial; set => s.radial = value; }
    }

    public struct ColorOverLifetimeModule
    {
        private readonly ParticleState s;
        internal ColorOverLifetimeModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        public MinMaxGradient color { get => s.fade; set => s.fade = value; }
    }

    public struct SizeOverLifetimeModule
    {
        private readonly ParticleState s;
        internal SizeOverLifetimeModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
        public MinMaxCurve size { get => s.size; set => s.size = value; }
    }

    public struct CollisionModule
    {
        private readonly ParticleState s;
        internal CollisionModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.collision; set => s.collision = value; }
    }

    public struct SubEmittersModule
    {
        private readonly ParticleState s;
        internal SubEmittersModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.subEmitters; set => s.subEmitters = value; }
    }

    public struct LightsModule
    {
        private readonly ParticleState s;
        internal LightsModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.lights; set => s.lights = value; }
    }

    public struct TriggerModule
    {
        private readonly ParticleState s;
        internal TriggerModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.trigger; set => s.trigger = value; }
    }

    public struct ForceOverLifetimeModule
    {
        private readonly ParticleState s;
        internal ForceOverLifetimeModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.force; set => s.force = value; }
    }

    public struct LimitVelocityOverLifetimeModule
    {
        private readonly ParticleState s;
        internal LimitVelocityOverLifetimeModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.limitVelocity; set => s.limitVelocity = value; }
    }

    public struct RotationBySpeedModule
    {
        private readonly ParticleState s;
        internal RotationBySpeedModule(ParticleState s) => this.s = s;
        public bool enabled { get => s.rotationBySpeed; set => s.rotationBySpeed = value; }
    }
}
