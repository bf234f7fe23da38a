// Stand-in for the Unity engine: ParticleSystem and the modules the game sets. As in Unity the
// modules are structs that write through to their system; the system keeps its settings and its
// playing state, and simulates no particles.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Starts true whatever playOnAwake holds, and stays true until Stop because nothing is
        /// simulated. In Unity, a system with playOnAwake off is not playing until Play is called,
        /// and a non-looping system stops by itself once its duration ends.
        /// </summary>
        bool _playing = true;

        // Module settings, read and written through the module structs.
        bool m_Loop = true, m_PlayOnAwake = true;
        int m_MaxParticles = 1000;
        ParticleSystemSimulationSpace m_SimulationSpace;
        MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_GravityModifier = 0f;
        MinMaxGradient m_StartColor = Color.white;
        MinMaxCurve m_RateOverTime = 10f;
        ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        float m_ShapeRadius = 1f;
        Vector3 m_ShapeScale = Vector3.one;
        bool m_ColorEnabled;
        MinMaxGradient m_Color = Color.white;
        bool m_NoiseEnabled;
        MinMaxCurve m_NoiseStrength = 1f, m_NoiseScroll = 0f;
        float m_NoiseFrequency = 0.5f;
        bool m_RotationEnabled;
        MinMaxCurve m_RotationZ = 0f;
        bool m_SizeEnabled;
        MinMaxCurve m_Size = 1f;
        bool m_VelocityEnabled;
        ParticleSystemSimulationSpace m_VelocitySpace;
        MinMaxCurve m_VelocityX = 0f, m_VelocityY = 0f, m_VelocityZ = 0f;

        public bool isPlaying => _playing;

        public void Play()
        {
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps._playing = true;
        }

        /// <summary>
        /// stopBehavior is ignored because there are no particles to clear or let die out. Unity's
        /// StopEmittingAndClear removes live particles at once, while StopEmitting lets them finish
        /// their lifetimes.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (!withChildren) { _playing = false; return; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps._playing = false;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        /// <summary>
        /// Has no mode field, unlike Unity's MinMaxCurve. A constant, a two-constant range and a
        /// curve can be told apart only by whether curve is null and whether constantMin equals
        /// constantMax.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;

            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public bool loop { get => _ps.m_Loop; set => _ps.m_Loop = value; }
            public bool playOnAwake { get => _ps.m_PlayOnAwake; set => _ps.m_PlayOnAwake = value; }
            public int maxParticles { get => _ps.m_MaxParticles; set => _ps.m_MaxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps.m_SimulationSpace; set => _ps.m_SimulationSpace = value; }
            public MinMaxCurve startLifetime { get => _ps.m_StartLifetime; set => _ps.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps.m_StartSpeed; set => _ps.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => _ps.m_StartSize; set => _ps.m_StartSize = value; }
            public MinMaxCurve gravityModifier { get => _ps.m_GravityModifier; set => _ps.m_GravityModifier = value; }
            public MinMaxGradient startColor { get => _ps.m_StartColor; set => _ps.m_StartColor = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }

            public MinMaxCurve rateOverTime { get => _ps.m_RateOverTime; set => _ps.m_RateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }

            public ParticleSystemShapeType shapeType { get => _ps.m_ShapeType; set => _ps.m_ShapeType = value; }
            public float radius { get => _ps.m_ShapeRadius; set => _ps.m_ShapeRadius = value; }
            public Vector3 scale { get => _ps.m_ShapeScale; set => _ps.m_ShapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.m_ColorEnabled; set => _ps.m_ColorEnabled = value; }
            public MinMaxGradient color { get => _ps.m_Color; set => _ps.m_Color = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem _ps;
            internal NoiseModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.m_NoiseEnabled; set => _ps.m_NoiseEnabled = value; }
            public MinMaxCurve strength { get => _ps.m_NoiseStrength; set => _ps.m_NoiseStrength = value; }
            public float frequency { get => _ps.m_NoiseFrequency; set => _ps.m_NoiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => _ps.m_NoiseScroll; set => _ps.m_NoiseScroll = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.m_RotationEnabled; set => _ps.m_RotationEnabled = value; }
            public MinMaxCurve z { get => _ps.m_RotationZ; set => _ps.m_RotationZ = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.m_SizeEnabled; set => _ps.m_SizeEnabled = value; }
            public MinMaxCurve size { get => _ps.m_Size; set => _ps.m_Size = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps.m_VelocityEnabled; set => _ps.m_VelocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => _ps.m_VelocitySpace; set => _ps.m_VelocitySpace = value; }
            public MinMaxCurve x { get => _ps.m_VelocityX; set => _ps.m_VelocityX = value; }
            public MinMaxCurve y { get => _ps.m_VelocityY; set => _ps.m_VelocityY = value; }
            public MinMaxCurve z { get => _ps.m_VelocityZ; set => _ps.m_VelocityZ = value; }
        }
    }
}
