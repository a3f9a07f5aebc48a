// Plain stand-in for the Unity engine (not the real thing): particle systems (settings and play state only), curves and gradients.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemShapeType { Hemisphere = 2, Cone = 4 }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>Keys over time, read back by straight lines between them.</summary>
    public class AnimationCurve
    {
        /// <summary>
        /// The array is a public field shared with the caller, so editing an element changes the
        /// curve, while Unity's keys property hands out and takes copies.
        /// </summary>
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Holds colour and alpha keys.</summary>
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    /// <summary>Draws a particle system's particles.</summary>
    public class ParticleSystemRenderer : Renderer { }

    /// <summary>
    /// Holds its module settings and a play state: Play starts emitting, a non-looping system stops
    /// emitting after its duration, and it stops playing once the last particles' lifetime is over.
    /// No particles are made.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        bool _loop = true, _playOnAwake = true, _started;
        float _duration = 5f, _gravity, _t, _stopAt;
        int _maxParticles = 1000;
        ParticleSystemSimulationSpace _space;
        MinMaxCurve _lifetime = 5f, _speed = 5f, _size = 1f, _rotation, _rate = 10f, _sizeOverLife = 1f, _limit = 1f;
        MinMaxGradient _color = Color.white, _colorOverLife = Color.white;
        Burst[] _bursts = new Burst[0];
        ParticleSystemShapeType _shape = ParticleSystemShapeType.Cone;
        float _angle = 25f, _radius = 1f, _dampen;
        Vector3 _shapeRotation;
        bool _sizeOn, _colorOn, _limitOn;

        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { s = this };

        /// <summary>
        /// withChildren is ignored here and in Stop, so child systems are not played or stopped
        /// with this one, unlike Unity.
        /// </summary>
        public void Play(bool withChildren = true)
        {
            _started = isPlaying = isEmitting = true;
            _t = 0f;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            _started = true;
            if (isEmitting) _stopAt = _t;
            isEmitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) isPlaying = false;
        }

        internal override void EngineUpdate(float dt)
        {
            // Play on awake happens on the first engine update rather than at Awake as in Unity,
            // and the emission rate and bursts are never read.
            if (!_started && _playOnAwake) Play();
            if (!isPlaying) return;
            _t += dt;
            if (isEmitting && !_loop && _t >= _duration) { isEmitting = false; _stopAt = _duration; }
            // Playing ends a fixed startLifetime.constantMax after emission stops, not when the
            // last particle dies as in Unity; e.g. with duration 5 and lifetime 5, a non-looping
            // system stops emitting at 5 s and stops playing at 10 s.
            if (!isEmitting && _t >= _stopAt + _lifetime.constantMax) isPlaying = false;
        }

        /// <summary>A constant, a random range or a scaled curve.</summary>
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour, a random pick between two, or a gradient.</summary>
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this(color, color) { }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time; public short count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        // The modules are views onto the system, as in the engine: setting on a copy sets the system.
        public struct MainModule
        {
            internal ParticleSystem s;
            public bool loop { get => s._loop; set => s._loop = value; }
            public bool playOnAwake { get => s._playOnAwake; set => s._playOnAwake = value; }
            public float duration { get => s._duration; set => s._duration = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s._space; set => s._space = value; }
            public MinMaxCurve startLifetime { get => s._lifetime; set => s._lifetime = value; }
            public MinMaxCurve startSpeed { get => s._speed; set => s._speed = value; }
            public MinMaxCurve startSize { get => s._size; set => s._size = value; }
            public MinMaxCurve startRotation { get => s._rotation; set => s._rotation = value; }
            public MinMaxGradient startColor { get => s._color; set => s._color = value; }
            /// <summary>
            /// Only the constant survives: a random range or curve set here is cut to its
            /// constantMax and read back as a plain constant, while Unity keeps the whole curve.
            /// </summary>
            public MinMaxCurve gravityModifier { get => s._gravity; set => s._gravity = value.constant; }
            public int maxParticles { get => s._maxParticles; set => s._maxParticles = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public MinMaxCurve rateOverTime { get => s._rate; set => s._rate = value; }
            public void SetBursts(Burst[] bursts) => s._bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            public ParticleSystemShapeType shapeType { get => s._shape; set => s._shape = value; }
            public float angle { get => s._angle; set => s._angle = value; }
            public float radius { get => s._radius; set => s._radius = value; }
            public Vector3 rotation { get => s._shapeRotation; set => s._shapeRotation = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s._sizeOn; set => s._sizeOn = value; }
            public MinMaxCurve size { get => s._sizeOverLife; set => s._sizeOverLife = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s._colorOn; set => s._colorOn = value; }
            public MinMaxGradient color { get => s._colorOverLife; set => s._colorOverLife = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s._limitOn; set => s._limitOn = value; }
            public MinMaxCurve limit { get => s._limit; set => s._limit = value; }
            public float dampen { get => s._dampen; set => s._dampen = value; }
        }
    }
}
