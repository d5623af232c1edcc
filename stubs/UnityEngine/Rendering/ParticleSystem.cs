// Plain stand-in for Unity's ParticleSystem and ParticleSystemRenderer (not the real Unity engine): module settings stored through Unity's module accessors, play state over time; no particles are drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            float m_ConstantMin, m_ConstantMax;
            public MinMaxCurve(float constant) { m_ConstantMin = m_ConstantMax = constant; }
            public MinMaxCurve(float min, float max) { m_ConstantMin = min; m_ConstantMax = max; }
            public float constant { get => m_ConstantMax; set => m_ConstantMin = m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            Color m_Color;
            public MinMaxGradient(Color color) { m_Color = color; }
            public Color color { get => m_Color; set => m_Color = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // Module state lives in plain fields here; each module is a handle that reads and writes them, as Unity's are.
        ParticleSystemSimulationSpace m_SimulationSpace;
        MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_GravityModifier = 0f, m_StartRotation = 0f;
        MinMaxGradient m_StartColor = Color.white;
        int m_MaxParticles = 1000;
        bool m_PlayOnAwake = true;
        ParticleSystemCullingMode m_CullingMode;
        bool m_EmissionEnabled = true;
        MinMaxCurve m_RateOverTime = 10f;
        bool m_ShapeEnabled = true;
        ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        Vector3 m_ShapeScale = Vector3.one, m_ShapeRotation, m_ShapePosition;
        bool m_VelocityEnabled;
        ParticleSystemSimulationSpace m_VelocitySpace;
        MinMaxCurve m_VelocityX, m_VelocityY, m_VelocityZ;
        bool m_CollisionEnabled, m_LightsEnabled, m_TrailsEnabled, m_NoiseEnabled;

        [NonSerialized] bool _playing, _emitting;
        [NonSerialized] float _sinceStop;

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityModifier; set => s.m_GravityModifier = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public ParticleSystemCullingMode cullingMode { get => s.m_CullingMode; set => s.m_CullingMode = value; }
            public MinMaxCurve startRotation { get => s.m_StartRotation; set => s.m_StartRotation = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public Vector3 scale { get => s.m_ShapeScale; set => s.m_ShapeScale = value; }
            public Vector3 rotation { get => s.m_ShapeRotation; set => s.m_ShapeRotation = value; }
            public Vector3 position { get => s.m_ShapePosition; set => s.m_ShapePosition = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_VelocityEnabled; set => s.m_VelocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.m_VelocitySpace; set => s.m_VelocitySpace = value; }
            public MinMaxCurve x { get => s.m_VelocityX; set => s.m_VelocityX = value; }
            public MinMaxCurve y { get => s.m_VelocityY; set => s.m_VelocityY = value; }
            public MinMaxCurve z { get => s.m_VelocityZ; set => s.m_VelocityZ = value; }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_CollisionEnabled; set => s.m_CollisionEnabled = value; }
        }
        public struct LightsModule
        {
            readonly ParticleSystem s;
            internal LightsModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_LightsEnabled; set => s.m_LightsEnabled = value; }
        }
        public struct TrailModule
        {
            readonly ParticleSystem s;
            internal TrailModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_TrailsEnabled; set => s.m_TrailsEnabled = value; }
        }
        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_NoiseEnabled; set => s.m_NoiseEnabled = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public LightsModule lights => new LightsModule(this);
        public TrailModule trails => new TrailModule(this);
        public NoiseModule noise => new NoiseModule(this);

        // Playing: emitting, or stopped but with particles still alive (for up to their longest start lifetime).
        public bool isPlaying => _playing;
        public bool isEmitting => _playing && _emitting;

        public void Play(bool withChildren = true)
        {
            // Emission lasts until Stop, as in a looping Unity system; there is no duration after
            // which a non-looping system stops by itself.
            foreach (var ps in Systems(withChildren)) { ps._playing = true; ps._emitting = true; ps._sinceStop = 0f; }
        }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._playing = false;
                else if (ps._emitting) ps._sinceStop = 0f;
                ps._emitting = false;
            }
        }

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        private void OnEnable() { if (m_PlayOnAwake) Play(false); }
        private void OnDisable() { _playing = false; _emitting = false; }

        private void Update()
        {
            if (!_playing || _emitting) return;
            _sinceStop += Time.deltaTime;
            // Play ends a fixed longest start lifetime after Stop, even if nothing was emitted or
            // the rate is zero; Unity ends it once the last live particle is gone.
            if (_sinceStop >= m_StartLifetime.constantMax) _playing = false;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float cameraVelocityScale { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float sortingFudge { get; set; }
    }
}
