// Stand-in for the Unity engine: ParticleSystem (its modules kept as data) and
// ParticleSystemRenderer. No particle is simulated or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0
    }

    public enum ParticleSystemSimulationSpace
    {
        World = 1
    }

    public enum ParticleSystemShapeType
    {
        Cone = 4,
        Box = 5
    }

    public enum ParticleSystemOverlapAction
    {
        Ignore = 0,
        Kill = 1
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0
    }

    // Unity adds a ParticleSystemRenderer beside it; GameObject.AddComponent does the same here.
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            internal float constantMin;
            internal float constantMax;
            internal AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                constantMin = constantMax = constant;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = constantMax = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            internal Color colorMin;
            internal Color colorMax;
            internal Gradient gradient;

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                colorMin = colorMax = Color.white;
                this.gradient = gradient;
            }
        }

        public sealed class MainModule
        {
            public bool loop { get; set; } = true;
            public bool prewarm { get; set; }
            public float duration { get; set; } = 5f;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; } = new MinMaxGradient(Color.white, Color.white);
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
        }

        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public Vector3 scale { get; set; } = Vector3.one;
            public float angle { get; set; } = 25f;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; }
        }

        public sealed class TriggerModule
        {
            private readonly List<Component> colliders = new List<Component>();

            public bool enabled { get; set; }
            public ParticleSystemOverlapAction inside { get; set; }
            public ParticleSystemOverlapAction outside { get; set; }
            public ParticleSystemOverlapAction enter { get; set; }
            public ParticleSystemOverlapAction exit { get; set; }

            /// <summary>
            /// Pads the list with nulls up to index; the colliders are kept but never tested
            /// against anything.
            /// </summary>
            public void SetCollider(int index, Component collider)
            {
                while (colliders.Count <= index) colliders.Add(null);
                colliders[index] = collider;
            }
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = new MinMaxGradient(Color.white, Color.white);
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; private set; } = new NoiseModule();
        public TriggerModule trigger { get; private set; } = new TriggerModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();

        // A new system plays at once, as in Unity.
        internal bool isPlaying = true;
        internal int emitted;

        /// <summary>
        /// withChildren is ignored; child systems are not touched.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;

        /// <summary>
        /// Both arguments are ignored here: stopping only clears isPlaying and no particles are
        /// cleared.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = 0) =>
            isPlaying = false;

        /// <summary>
        /// Only a count is kept, with no cap at maxParticles and no particles made, where Unity
        /// spawns them at once.
        /// </summary>
        public void Emit(int count) => emitted += count;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }
}
