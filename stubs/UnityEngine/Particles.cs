// Stand-in for Unity's particle system: module settings are kept and read back; particles emitted by
// script move with their velocity (plus gravity) and die at the end of their lifetime. Noise,
// collision and over-lifetime modules are kept but not simulated. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }

    public enum ParticleSystemNoiseQuality { Low, Medium, High }

    public enum ParticleSystemCollisionType { Planes, World }

    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }

    public enum ParticleSystemCollisionQuality { High, Medium, Low }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Gravity is fixed here; Unity scales Physics.gravity, which scripts can change.
        /// </summary>
        private static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);

        private struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public float startLifetime;
            public float remainingLifetime;
        }

        private List<Particle> _particles = new List<Particle>();

        /// <summary>
        /// Duration, loop, prewarm and the start size, colour and rotation settings are only
        /// stored. Nothing reads them, because this stub never emits on its own.
        /// </summary>
        private float _duration = 5f;
        private bool _loop = true;
        private bool _prewarm;
        private MinMaxCurve _startLifetime = 5f;
        private MinMaxCurve _startSpeed = 5f;
        private MinMaxCurve _startSize = 1f;
        private MinMaxGradient _startColor = Color.white;
        private MinMaxCurve _startRotation = 0f;
        private ParticleSystemSimulationSpace _simulationSpace;
        private int _maxParticles = 1000;
        private MinMaxCurve _gravityModifier = 0f;
        private ParticleSystemCullingMode _cullingMode;
        private bool _emissionEnabled = true;
        private bool _noiseEnabled;
        private MinMaxCurve _noiseStrength = 1f;
        private float _noiseFrequency = 0.5f;
        private MinMaxCurve _noiseScrollSpeed = 0f;
        private bool _noiseDamping = true;
        private int _noiseOctaveCount = 1;
        private ParticleSystemNoiseQuality _noiseQuality = ParticleSystemNoiseQuality.High;
        private bool _colorOverLifetimeEnabled;
        private MinMaxGradient _colorOverLifetime = Color.white;
        private bool _sizeOverLifetimeEnabled;
        private MinMaxCurve _sizeOverLifetime = 1f;
        private bool _collisionEnabled;
        private ParticleSystemCollisionType _collisionType;
        private ParticleSystemCollisionMode _collisionMode;
        private int _collidesWith = ~0;
        private bool _enableDynamicColliders = true;
        private ParticleSystemCollisionQuality _collisionQuality;
        private MinMaxCurve _lifetimeLoss = 0f;
        private float _radiusScale = 1f;
        private bool _sendCollisionMessages;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public bool isPlaying { get; private set; }
        public int particleCount => _particles.Count;

        /// <summary>
        /// Play only sets the flag. Unlike Unity, no particles are emitted over time even when
        /// emission is enabled, so particles exist only through Emit.
        /// </summary>
        public void Play() => isPlaying = true;

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            _particles = new List<Particle>();
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            ParticleSystem[] systems = withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
            foreach (ParticleSystem system in systems)
            {
                system.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system._particles.Clear();
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && _particles.Count < _maxParticles; i++)
            {
                float lifetime = emitParams.startLifetimeSet ? emitParams.startLifetime : _startLifetime.Sample(0f);
                _particles.Add(new Particle
                {
                    position = emitParams.positionSet ? emitParams.position : transform.position,
                    velocity = emitParams.velocitySet ? emitParams.velocity : transform.forward * _startSpeed.Sample(0f),
                    startLifetime = lifetime,
                    remainingLifetime = lifetime,
                });
            }
        }

        /// <summary>Live particles are simulated every frame; Stop with StopEmitting lets them run out.</summary>
        protected internal override void EngineUpdate()
        {
            float dt = Time.deltaTime;
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                Particle p = _particles[i];
                float age = 1f - p.remainingLifetime / p.startLifetime;
                // Simulation space is ignored: every particle moves in world coordinates. In
                // Unity, Local-space particles follow the transform.
                p.velocity += Gravity * (_gravityModifier.Sample(age) * dt);
                p.position += p.velocity * dt;
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) _particles.RemoveAt(i);
                else _particles[i] = p;
            }
        }

        /// <summary>
        /// Sample handles Constant, TwoConstants and Curve only. TwoCurves falls back to the
        /// constant field here, whereas Unity evaluates between two curves.
        /// </summary>
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>A value at normalised time t; two constants give a random value between them.</summary>
            internal float Sample(float t) => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => Random.Range(constantMin, constantMax),
                ParticleSystemCurveMode.Curve => curve.Evaluate(t) * curveMultiplier,
                _ => constant,
            };
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            private Vector3 _position, _velocity;
            private float _startLifetime;
            internal bool positionSet, velocitySet, startLifetimeSet;

            public Vector3 position { get => _position; set { _position = value; positionSet = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; velocitySet = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; startLifetimeSet = true; } }
            /// <summary>
            /// startSize, startColor and applyShapeToPosition are stored but never read by Emit.
            /// Unity applies them to the emitted particles.
            /// </summary>
            public float startSize { get; set; }
            public Color startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem system) => _s = system;

            public float duration { get => _s._duration; set => _s._duration = value; }
            public bool loop { get => _s._loop; set => _s._loop = value; }
            public bool prewarm { get => _s._prewarm; set => _s._prewarm = value; }
            public MinMaxCurve startLifetime { get => _s._startLifetime; set => _s._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _s._startSpeed; set => _s._startSpeed = value; }
            public MinMaxCurve startSize { get => _s._startSize; set => _s._startSize = value; }
            public MinMaxGradient startColor { get => _s._startColor; set => _s._startColor = value; }
            public MinMaxCurve startRotation { get => _s._startRotation; set => _s._startRotation = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._simulationSpace; set => _s._simulationSpace = value; }
            public int maxParticles { get => _s._maxParticles; set => _s._maxParticles = value; }
            public MinMaxCurve gravityModifier { get => _s._gravityModifier; set => _s._gravityModifier = value; }
            public ParticleSystemCullingMode cullingMode { get => _s._cullingMode; set => _s._cullingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem system) => _s = system;

            public bool enabled { get => _s._emissionEnabled; set => _s._emissionEnabled = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _s;
            internal NoiseModule(ParticleSystem system) => _s = system;

            public bool enabled { get => _s._noiseEnabled; set => _s._noiseEnabled = value; }
            public MinMaxCurve strength { get => _s._noiseStrength; set => _s._noiseStrength = value; }
            public float frequency { get => _s._noiseFrequency; set => _s._noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => _s._noiseScrollSpeed; set => _s._noiseScrollSpeed = value; }
            public bool damping { get => _s._noiseDamping; set => _s._noiseDamping = value; }
            public int octaveCount { get => _s._noiseOctaveCount; set => _s._noiseOctaveCount = value; }
            public ParticleSystemNoiseQuality quality { get => _s._noiseQuality; set => _s._noiseQuality = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem system) => _s = system;

            public bool enabled { get => _s._colorOverLifetimeEnabled; set => _s._colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => _s._colorOverLifetime; set => _s._colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem system) => _s = system;

            public bool enabled { get => _s._sizeOverLifetimeEnabled; set => _s._sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => _s._sizeOverLifetime; set => _s._sizeOverLifetime = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem _s;
            internal CollisionModule(ParticleSystem system) => _s = system;

            public bool enabled { get => _s._collisionEnabled; set => _s._collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => _s._collisionType; set => _s._collisionType = value; }
            public ParticleSystemCollisionMode mode { get => _s._collisionMode; set => _s._collisionMode = value; }
            public int collidesWith { get => _s._collidesWith; set => _s._collidesWith = value; }
            public bool enableDynamicColliders { get => _s._enableDynamicColliders; set => _s._enableDynamicColliders = value; }
            public ParticleSystemCollisionQuality quality { get => _s._collisionQuality; set => _s._collisionQuality = value; }
            public MinMaxCurve lifetimeLoss { get => _s._lifetimeLoss; set => _s._lifetimeLoss = value; }
            public float radiusScale { get => _s._radiusScale; set => _s._radiusScale = value; }
            public bool sendCollisionMessages { get => _s._sendCollisionMessages; set => _s._sendCollisionMessages = value; }
        }
    }
}
