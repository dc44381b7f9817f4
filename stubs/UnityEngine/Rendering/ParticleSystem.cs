// Stand-in of UnityEngine.ParticleSystem: module settings kept on the system (the module structs write through to it, as Unity's do); play state and a particle count, no simulation.
using System;

namespace UnityEngine
{
    public sealed partial class ParticleSystem : Component
    {
        // Settings live in fields of the system itself, so a copied system keeps its own.
        private float duration = 5;
        private bool looping = true, playOnAwake = true, prewarm, startSize3D;
        private int maxParticles = 1000;
        private ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        private MinMaxCurve gravityModifier, startLifetime = 5, startRotation, startSize = 1, startSizeX = 1, startSizeY = 1, startSizeZ = 1, startSpeed = 5;
        private MinMaxGradient startColor = new Color(1, 1, 1, 1);
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private float shapeAngle = 25, shapeRadius = 1;
        private Vector3 shapeRotation, shapeScale = new Vector3(1, 1, 1);
        private bool emissionEnabled = true;
        private MinMaxCurve rateOverTime = 10;
        private bool colorEnabled;
        private MinMaxGradient colorOverLife = new Color(1, 1, 1, 1);
        private bool noiseEnabled;
        private float noiseFrequency = .5f;
        private ParticleSystemNoiseQuality noiseQuality;
        private MinMaxCurve noiseStrength = 1;
        private bool rotationEnabled, rotationSeparate;
        private MinMaxCurve rotationX, rotationY, rotationZ;
        private bool sizeEnabled;
        private MinMaxCurve sizeOverLife = 1;
        private bool velocityEnabled;
        private MinMaxCurve velocityX, velocityY, velocityZ;
        private bool playing;
        private int count;

        /// <summary>
        /// Stays true after Play until a Stop, since nothing runs the duration down. In Unity a
        /// non-looping system stops playing by itself once its duration ends and its particles have
        /// died.
        /// </summary>
        public bool isPlaying => playing;
        public int particleCount => count;

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        // A particle system always comes with its renderer, and starts playing when playOnAwake says so.
        private void Awake()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (playOnAwake) playing = true;
        }

        // Play and Stop reach the systems below this one too, as Unity's default withChildren does.
        public void Play()
        {
            foreach (var system in GetComponentsInChildren<ParticleSystem>()) system.playing = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this })
            {
                system.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.count = 0;
            }
        }

        /// <summary>
        /// Clears only this system. Unity's Clear defaults to withChildren and also empties the
        /// systems below.
        /// </summary>
        public void Clear() { count = 0; }
        /// <summary>
        /// Emitted particles never age or die here, so the count only falls on Clear or a clearing
        /// Stop. In Unity they expire after their lifetime. For example, maxParticles 1000 with 990
        /// alive and Emit(20) leaves 1000.
        /// </summary>
        public void Emit(int count) { this.count = Math.Min(maxParticles, this.count + Math.Max(0, count)); }
        /// <summary>
        /// emitParams is ignored, so velocity, size, lifetime and rotation overrides have no
        /// effect. Unity applies them to the particles it emits.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { Emit(count); }

        public partial struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.looping; set => s.looping = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public MinMaxCurve startSizeX { get => s.startSizeX; set => s.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.startSizeY; set => s.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.startSizeZ; set => s.startSizeZ = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLife; set => s.colorOverLife = value; }
        }

        public partial struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public ParticleSystemNoiseQuality quality { get => s.noiseQuality; set => s.noiseQuality = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
        }

        public partial struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.rotationEnabled; set => s.rotationEnabled = value; }
            public bool separateAxes { get => s.rotationSeparate; set => s.rotationSeparate = value; }
            public MinMaxCurve x { get => s.rotationX; set => s.rotationX = value; }
            public MinMaxCurve y { get => s.rotationY; set => s.rotationY = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeOverLife; set => s.sizeOverLife = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
        }

        // A constant, a random pick between two constants, or a curve times a multiplier.
        public partial struct MinMaxCurve
        {
            private readonly float min, max;
            private readonly AnimationCurve curve;

            public MinMaxCurve(float min, float max) : this() { this.min = min; this.max = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { min = max = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        // One colour or a gradient.
        public partial struct MinMaxGradient
        {
            private readonly Color color;
            private readonly Gradient gradient;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color, null);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(default, gradient);
            private MinMaxGradient(Color color, Gradient gradient) { this.color = color; this.gradient = gradient; }
        }

        public partial struct EmitParams
        {
            public Vector3 velocity { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startLifetime { get; set; }
            public float rotation { get; set; }
        }
    }
}
