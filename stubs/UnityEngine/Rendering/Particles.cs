// Stand-in for Unity's ParticleSystem: its modules are structs that write through to the system, which keeps what is set and counts the particles it emits; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemCullingMode { Automatic = 0, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, RandomColor = 4 }
    public enum ParticleSystemCollisionType { Planes = 0 }

    public sealed partial class ParticleSystem : Component
    {
        internal sealed class Data
        {
            public float duration = 5f, startSpeedMultiplier = 1f;
            public MinMaxCurve gravityModifier = 0f;
            public bool loop = true, prewarm, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemCullingMode cullingMode;
            public int maxParticles = 1000;
            public bool emissionOn = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];
            public bool shapeOn = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, randomDirectionAmount;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
            public bool colorOn; public MinMaxGradient colorOverLifetime = Color.white;
            public bool sizeOn; public MinMaxCurve sizeOverLifetime = 1f;
            public bool velocityOn; public MinMaxCurve vx = 0f, vy = 0f, vz = 0f;
            public ParticleSystemSimulationSpace velocitySpace;
            public bool limitOn; public MinMaxCurve limit = 1f; public float dampen;
            public bool noiseOn; public MinMaxCurve noiseStrength = 1f, scrollSpeed = 0f; public float frequency = 0.5f;
            public bool collisionOn; public ParticleSystemCollisionType collisionType;
            public MinMaxCurve bounce = 1f, collisionDampen = 0f, lifetimeLoss = 0f;
            public List<Transform> planes = new List<Transform>();
            public ParticleSystem owner;
            public Data Copy() => (Data)MemberwiseClone();
        }

        Data data = new Data();
        readonly List<float> deaths = new List<float>();
        readonly System.Random spread = new System.Random(1);
        bool playing;

        // A copy made by Instantiate starts out sharing its original's settings: it takes its own on first use.
        Data d
        {
            get
            {
                if (ReferenceEquals(data.owner, null)) data.owner = this;
                else if (!ReferenceEquals(data.owner, this))
                {
                    var own = data.Copy();
                    own.planes = new List<Transform>(data.planes);
                    own.owner = this;
                    data = own;
                }
                return data;
            }
        }

        internal override void StandInAdded()
        {
            base.StandInAdded();
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>().StandInAuto = true;
            if (d.playOnAwake) playing = true;
        }

        public MainModule main => new MainModule(d);
        public EmissionModule emission => new EmissionModule(d);
        public ShapeModule shape => new ShapeModule(d);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(d);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(d);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(d);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(d);
        public NoiseModule noise => new NoiseModule(d);
        public CollisionModule collision => new CollisionModule(d);

        /// <summary>The particles emitted that have not yet outlived their lifetime (in game time).</summary>
        public int particleCount
        {
            get
            {
                float now = Time.time;
                deaths.RemoveAll(t => t <= now);
                return deaths.Count;
            }
        }

        public bool isEmitting => playing;

        void Each(bool withChildren, Action<ParticleSystem> act)
        {
            if (!withChildren) { act(this); return; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>()) act(ps);
        }

        public void Play(bool withChildren = true) => Each(withChildren, ps => ps.playing = true);

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
            => Each(withChildren, ps =>
            {
                ps.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.deaths.Clear();
            });

        public void Emit(int count) => Spawn(count, null);
        public void Emit(EmitParams emitParams, int count) => Spawn(count, emitParams.lifetimeSet ? emitParams.startLifetime : (float?)null);

        void Spawn(int count, float? lifetime)
        {
            int room = d.maxParticles - particleCount;
            float now = Time.time;
            for (int i = 0; i < Math.Min(count, room); i++)
                deaths.Add(now + (lifetime ?? d.startLifetime.StandInPick(spread)));
        }

        public struct EmitParams
        {
            float life;
            internal bool lifetimeSet;
            public Vector3 position { get; set; }
            public float startLifetime { get => life; set { life = value; lifetimeSet = true; } }
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }

            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval)
            {
                time = _time;
                count = _minCount == _maxCount ? new MinMaxCurve(_minCount) : new MinMaxCurve(_minCount, _maxCount);
                cycleCount = _cycleCount;
                repeatInterval = _repeatInterval;
                probability = 1f;
            }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>The value at a normalised time, between the two bounds by lerpFactor.</summary>
            public float Evaluate(float time, float lerpFactor = 1f)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curveMax.Evaluate(time) * curveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves:
                        return Mathf.Lerp(curveMin.Evaluate(time), curveMax.Evaluate(time), lerpFactor) * curveMultiplier;
                    default: return constantMax;
                }
            }

            internal float StandInPick(System.Random r) => Evaluate(0f, (float)r.NextDouble());
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

        }

        public struct MainModule
        {
            readonly Data d;
            internal MainModule(Data data) { d = data; }
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool prewarm { get => d.prewarm; set => d.prewarm = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public float startSpeedMultiplier { get => d.startSpeedMultiplier; set => d.startSpeedMultiplier = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public ParticleSystemCullingMode cullingMode { get => d.cullingMode; set => d.cullingMode = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly Data d;
            internal EmissionModule(Data data) { d = data; }
            public bool enabled { get => d.emissionOn; set => d.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => d.rateOverDistance; set => d.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => d.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly Data d;
            internal ShapeModule(Data data) { d = data; }
            public bool enabled { get => d.shapeOn; set => d.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float randomDirectionAmount { get => d.randomDirectionAmount; set => d.randomDirectionAmount = value; }
            public Vector3 position { get => d.shapePosition; set => d.shapePosition = value; }
            public Vector3 rotation { get => d.shapeRotation; set => d.shapeRotation = value; }
            public Vector3 scale { get => d.shapeScale; set => d.shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Data d;
            internal ColorOverLifetimeModule(Data data) { d = data; }
            public bool enabled { get => d.colorOn; set => d.colorOn = value; }
            public MinMaxGradient color { get => d.colorOverLifetime; set => d.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly Data d;
            internal SizeOverLifetimeModule(Data data) { d = data; }
            public bool enabled { get => d.sizeOn; set => d.sizeOn = value; }
            public MinMaxCurve size { get => d.sizeOverLifetime; set => d.sizeOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly Data d;
            internal VelocityOverLifetimeModule(Data data) { d = data; }
            public bool enabled { get => d.velocityOn; set => d.velocityOn = value; }
            public MinMaxCurve x { get => d.vx; set => d.vx = value; }
            public MinMaxCurve y { get => d.vy; set => d.vy = value; }
            public MinMaxCurve z { get => d.vz; set => d.vz = value; }
            public ParticleSystemSimulationSpace space { get => d.velocitySpace; set => d.velocitySpace = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly Data d;
            internal LimitVelocityOverLifetimeModule(Data data) { d = data; }
            public bool enabled { get => d.limitOn; set => d.limitOn = value; }
            public MinMaxCurve limit { get => d.limit; set => d.limit = value; }
            public float dampen { get => d.dampen; set => d.dampen = value; }
        }

        public struct NoiseModule
        {
            readonly Data d;
            internal NoiseModule(Data data) { d = data; }
            public bool enabled { get => d.noiseOn; set => d.noiseOn = value; }
            public MinMaxCurve strength { get => d.noiseStrength; set => d.noiseStrength = value; }
            public float frequency { get => d.frequency; set => d.frequency = value; }
            public MinMaxCurve scrollSpeed { get => d.scrollSpeed; set => d.scrollSpeed = value; }
        }

        public struct CollisionModule
        {
            readonly Data d;
            internal CollisionModule(Data data) { d = data; }
            public bool enabled { get => d.collisionOn; set => d.collisionOn = value; }
            public ParticleSystemCollisionType type { get => d.collisionType; set => d.collisionType = value; }
            public MinMaxCurve bounce { get => d.bounce; set => d.bounce = value; }
            public MinMaxCurve dampen { get => d.collisionDampen; set => d.collisionDampen = value; }
            public MinMaxCurve lifetimeLoss { get => d.lifetimeLoss; set => d.lifetimeLoss = value; }
            public void SetPlane(int index, Transform transform)
            {
                while (d.planes.Count <= index) d.planes.Add(null);
                d.planes[index] = transform;
            }
        }
    }
}
