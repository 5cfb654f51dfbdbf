// Stand-in for the Unity engine: ParticleSystem. Settings are kept and emitted particles counted; none are simulated or drawn.
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        private readonly Settings s = new Settings();

        internal override void OnAttached()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public bool isPlaying { get; private set; }
        private int particleCount;

        public MainModule main => new MainModule(s);
        public EmissionModule emission => new EmissionModule(s);
        public ShapeModule shape => new ShapeModule(s);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(s);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(s);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(s);

        public void Play() => isPlaying = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        /// <summary>
        /// Unity spawns and simulates each particle; this stub only adds count to a tally capped at
        /// maxParticles, so 990 plus 20 gives 1000.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => particleCount = Mathf.Min(s.maxParticles, particleCount + count);

        private sealed class Settings
        {
            public bool loop = true, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = 5f, gravityModifier = 0f, sizeOverLifetime = 1f;
            public int maxParticles = 1000;
            public bool emissionEnabled = true, shapeEnabled = true, limitEnabled, colorEnabled, sizeEnabled;
            public float dampen, limit = 1f;
            public MinMaxGradient color = Color.white;
        }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(object settings) { s = (Settings)settings; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(object settings) { s = (Settings)settings; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(object settings) { s = (Settings)settings; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal LimitVelocityOverLifetimeModule(object settings) { s = (Settings)settings; }
            public bool enabled { get => s.limitEnabled; set => s.limitEnabled = value; }
            public float dampen { get => s.dampen; set => s.dampen = value; }
            /// <summary>
            /// Unity keeps the whole curve; this stub keeps only its constant, so a curve set here
            /// reads back as a constant of 0.
            /// </summary>
            public MinMaxCurve limit { get => s.limit; set => s.limit = value.constant; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;
            internal ColorOverLifetimeModule(object settings) { s = (Settings)settings; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly Settings s;
            internal SizeOverLifetimeModule(object settings) { s = (Settings)settings; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
        }

        public struct MinMaxCurve
        {
            private readonly float multiplier;
            private readonly AnimationCurve curve;

            public MinMaxCurve(float constant) { this.constant = constant; multiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = 0f; this.multiplier = multiplier; this.curve = curve; }

            public float constant { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            private readonly Color color;
            private readonly Gradient gradient;

            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }
}
