// Stand-in for the Unity engine (not Unity's code): particle systems (settings only, no simulation), audio sources, colliders, physics queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }

    // Module structs read and write the system's stored values, so a change through a copy of the struct reaches the system.
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // Stored settings (copied by Instantiate like any serialised component field).
        internal MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        internal MinMaxCurve m_startSpeed = new MinMaxCurve(5f), m_gravityModifier = new MinMaxCurve(0f);
        internal float m_startSizeMultiplier = 1f, m_startLifetimeMultiplier = 5f, m_rateOverTimeMultiplier = 10f, m_shapeRadius = 1f;
        internal bool m_playOnAwake = true, m_emission = true, m_shape = true, m_colorOn, m_trails, m_trailInherit = true,
            m_customData, m_velocityOverLifetime, m_forceOverLifetime;
        internal int m_maxParticles = 1000;
        internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemSimulationSpace m_simulationSpace;
        internal ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 m_shapePosition, m_shapeRotation, m_shapeScale = Vector3.one;
        internal MeshRenderer m_shapeMeshRenderer;
        internal SkinnedMeshRenderer m_shapeSkinnedMeshRenderer;
        internal MinMaxGradient m_colorOverLifetime = new MinMaxGradient(Color.white), m_trailColor = new MinMaxGradient(Color.white);
        internal ParticleSystemCustomDataMode[] m_customModes = new ParticleSystemCustomDataMode[2];
        internal MinMaxGradient[] m_customColors = new MinMaxGradient[2];

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);
        public CustomDataModule customData => new CustomDataModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.m_startColor; set => ps.m_startColor = value; }
            public MinMaxCurve startSpeed { get => ps.m_startSpeed; set => ps.m_startSpeed = value; }
            public MinMaxCurve gravityModifier { get => ps.m_gravityModifier; set => ps.m_gravityModifier = value; }
            public float startSizeMultiplier { get => ps.m_startSizeMultiplier; set => ps.m_startSizeMultiplier = value; }
            public float startLifetimeMultiplier { get => ps.m_startLifetimeMultiplier; set => ps.m_startLifetimeMultiplier = value; }
            public bool playOnAwake { get => ps.m_playOnAwake; set => ps.m_playOnAwake = value; }
            public int maxParticles { get => ps.m_maxParticles; set => ps.m_maxParticles = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.m_scalingMode; set => ps.m_scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.m_simulationSpace; set => ps.m_simulationSpace = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_emission; set => ps.m_emission = value; }
            public float rateOverTimeMultiplier { get => ps.m_rateOverTimeMultiplier; set => ps.m_rateOverTimeMultiplier = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_shape; set => ps.m_shape = value; }
            public ParticleSystemShapeType shapeType { get => ps.m_shapeType; set => ps.m_shapeType = value; }
            public Vector3 position { get => ps.m_shapePosition; set => ps.m_shapePosition = value; }
            public Vector3 rotation { get => ps.m_shapeRotation; set => ps.m_shapeRotation = value; }
            public Vector3 scale { get => ps.m_shapeScale; set => ps.m_shapeScale = value; }
            public float radius { get => ps.m_shapeRadius; set => ps.m_shapeRadius = value; }
            public MeshRenderer meshRenderer { get => ps.m_shapeMeshRenderer; set => ps.m_shapeMeshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => ps.m_shapeSkinnedMeshRenderer; set => ps.m_shapeSkinnedMeshRenderer = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_colorOn; set => ps.m_colorOn = value; }
            public MinMaxGradient color { get => ps.m_colorOverLifetime; set => ps.m_colorOverLifetime = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_trails; set => ps.m_trails = value; }
            public MinMaxGradient colorOverLifetime { get => ps.m_trailColor; set => ps.m_trailColor = value; }
            public bool inheritParticleColor { get => ps.m_trailInherit; set => ps.m_trailInherit = value; }
        }

        public struct CustomDataModule
        {
            readonly ParticleSystem ps;
            internal CustomDataModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_customData; set => ps.m_customData = value; }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => ps.m_customModes[(int)stream];
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => ps.m_customColors[(int)stream] = gradient;
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_velocityOverLifetime; set => ps.m_velocityOverLifetime = value; }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ForceOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_forceOverLifetime; set => ps.m_forceOverLifetime = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        // World-space box around the collider's local box.
        public Bounds bounds
        {
            // Unity gives an empty box for a disabled collider or one on an inactive object; this
            // getter computes the box whatever enabled is.
            get
            {
                var local = LocalBounds;
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                var e = local.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public static class Physics
    {
        static IEnumerable<Collider> Active(int layerMask) => Object.FindObjectsOfType<Collider>()
            .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0);

        // Colliders whose world bounds reach into the sphere.
        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, -1);
        /// <summary>
        /// Unity tests the collider's own shape; this tests its world axis-aligned box, which for a
        /// rotated box collider is larger, so colliders near a corner can be reported that Unity
        /// would not report.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
            => Active(layerMask).Where(c => (Vector3.Min(Vector3.Max(position, c.bounds.min), c.bounds.max) - position).sqrMagnitude <= radius * radius).ToArray();

        // True when the segment crosses the world bounds of an active collider on a layer in the mask.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
            => Active(layerMask).Any(c => Crosses(c.bounds, start, end));
        /// <summary>
        /// The mask -1 here and in the two-argument OverlapSphere takes in every layer, while
        /// Unity's default mask leaves out the Ignore Raycast layer.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end) => Linecast(start, end, -1);

        /// <summary>
        /// A start point inside the box counts as a crossing here, whereas Unity's line casts do
        /// not report a collider they start inside; the test is also against the axis-aligned box,
        /// not the collider's shape.
        /// </summary>
        static bool Crosses(Bounds b, Vector3 a, Vector3 z)
        {
            float t0 = 0f, t1 = 1f;
            Vector3 d = z - a, min = b.min, max = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (a[i] < min[i] || a[i] > max[i]) return false; continue; }
                float u = (min[i] - a[i]) / d[i], v = (max[i] - a[i]) / d[i];
                if (u > v) (u, v) = (v, u);
                t0 = Mathf.Max(t0, u); t1 = Mathf.Min(t1, v);
                if (t0 > t1) return false;
            }
            return true;
        }
    }
}
