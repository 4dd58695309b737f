// Stand-in for Unity: the particle system. No particle is simulated; the system keeps its play state
// (playing after Play until its duration ends when it does not loop) and the values
// set through its modules. Modules are views onto the system, as in Unity: setting a value on a copy
// of a module sets it on the system.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemShapeType { Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0 }
    public enum ParticleSystemSortMode { Distance = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component, IEngineTick
    {
        [Serializable]
        internal class Settings
        {
            public bool loop = true, playOnAwake = true;
            public float duration = 5f;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapeScale = Vector3.one;
            public bool rotationEnabled;
            public MinMaxCurve rotationZ = 0f;
            public bool sizeEnabled;
            public MinMaxCurve size = 1f;
            public bool colorEnabled;
            public MinMaxGradient color = Color.white;
            public bool noiseEnabled, noiseDamping = true;
            public float noiseStrength = 1f, noiseFrequency = 0.5f, noiseScrollSpeed;
        }

        internal Settings m_Settings = new Settings();
        [NonSerialized] bool m_Playing;
        [NonSerialized] float m_Time;

        public bool isPlaying => m_Playing;
        public void Play() => Play(true);
        /// <summary>
        /// The withChildren argument is ignored, and no child particle system is started; in Unity,
        /// Play(true) also plays the children.
        /// </summary>
        public void Play(bool withChildren) { m_Playing = true; m_Time = 0f; }

        public MainModule main => new MainModule(m_Settings);
        public EmissionModule emission => new EmissionModule(m_Settings);
        public ShapeModule shape => new ShapeModule(m_Settings);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(m_Settings);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(m_Settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(m_Settings);
        public NoiseModule noise => new NoiseModule(m_Settings);

        void Awake() { if (m_Settings.playOnAwake) Play(); }

        void IEngineTick.EngineUpdate()
        {
            if (!m_Playing) return;
            m_Time += Time.deltaTime;
            // isPlaying turns false as soon as duration has passed. In Unity, a non-looping system
            // stays playing until its last particles have lived out their lifetime.
            if (!m_Settings.loop && m_Time >= m_Settings.duration) m_Playing = false;
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            /// <summary>
            /// Here constant is a field of its own. In Unity, constant and constantMax are the same
            /// value, so setting one changes the other; in this stub, writing constant leaves
            /// constantMax as it was.
            /// </summary>
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly Settings s;
            internal RotationOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.rotationEnabled; set => s.rotationEnabled = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly Settings s;
            internal SizeOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct NoiseModule
        {
            readonly Settings s;
            internal NoiseModule(Settings s) { this.s = s; }
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public float strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public float scrollSpeed { get => s.noiseScrollSpeed; set => s.noiseScrollSpeed = value; }
            public bool damping { get => s.noiseDamping; set => s.noiseDamping = value; }
        }
    }
}
