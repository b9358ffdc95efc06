// Stand-in for the Unity engine's particle system (ParticleSystem, its modules, MinMaxCurve,
// MinMaxGradient, Burst, ParticleSystemRenderer). Nothing is simulated: the system holds its
// settings and whether it plays, and the module views write back to it.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Settings live in one module object per system, held in readonly fields, so writes through a
    /// module persist; Play and Stop only flip isPlaying.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, ConeVolume = 8, Circle = 10, Edge = 12 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode; }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        /// <summary>
        /// Both arguments are ignored and nothing is cleared, while Unity's Stop with
        /// StopEmittingAndClear also removes live particles and with withChildren true stops child
        /// systems too.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) => isPlaying = false;

        public readonly MainModule main = new();
        public readonly EmissionModule emission = new();
        public readonly ShapeModule shape = new();
        public readonly VelocityOverLifetimeModule velocityOverLifetime = new();
        public readonly SizeOverLifetimeModule sizeOverLifetime = new();
        public readonly ColorOverLifetimeModule colorOverLifetime = new();

        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = new(Color.white, Color.white);
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
        }
        public class EmissionModule
        {
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] Bursts = new Burst[0];
            public void SetBursts(Burst[] bursts) => Bursts = bursts;
        }
        public class ShapeModule { public ParticleSystemShapeType shapeType; public float radius = 1f, angle = 25f; public Vector3 rotation; }
        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z, orbitalX, orbitalY, orbitalZ, radial;
        }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float f) => new(f);
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public ParticleSystemGradientMode mode { get; set; }
            public MinMaxGradient(Color a, Color b) { colorMin = a; colorMax = b; gradient = null; mode = ParticleSystemGradientMode.TwoColors; }
            public MinMaxGradient(Gradient g) { colorMin = colorMax = Color.white; gradient = g; mode = ParticleSystemGradientMode.Gradient; }
            public static implicit operator MinMaxGradient(Gradient g) => new(g);
            /// <summary>
            /// A single colour gives TwoColors mode with both ends equal here, while Unity's
            /// implicit Color conversion gives mode Color.
            /// </summary>
            public static implicit operator MinMaxGradient(Color c) => new(c, c);
        }
        public struct Burst
        {
            public float time; public short minCount, maxCount;
            public Burst(float time, short count) : this(time, count, count) { }
            public Burst(float time, short min, short max) { this.time = time; minCount = min; maxCount = max; }
        }
    }
}
