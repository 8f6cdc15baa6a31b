// Stand-in for the Unity engine (not Unity's code): meshes, materials, renderers, camera, lights, LOD groups. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Vector2[] _uv = new Vector2[0];
        BoneWeight[] _boneWeights = new BoneWeight[0];
        Matrix4x4[] _bindposes = new Matrix4x4[0];
        List<int[]> _subMeshes = new List<int[]> { new int[0] };
        /// <summary>
        /// Nothing here ever sets this flag to false, so isReadable is always true and the
        /// unreadable branches never run; in Unity a mesh imported without read/write access
        /// reports false.
        /// </summary>
        bool _readable = true;

        public Mesh() { }
        public bool isReadable => _readable;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        T[] Get<T>(T[] data) { if (!_readable) { Debug.LogError($"Not allowed to access vertex data on mesh '{name}'"); return new T[0]; } return (T[])data.Clone(); }
        static T[] Copy<T>(IEnumerable<T> data) => data == null ? new T[0] : data.ToArray();
        public Vector3[] vertices { get => Get(_vertices); set => _vertices = Copy(value); }
        public Vector3[] normals { get => Get(_normals); set => _normals = Copy(value); }
        public Vector2[] uv { get => Get(_uv); set => _uv = Copy(value); }
        public BoneWeight[] boneWeights { get => Get(_boneWeights); set => _boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = Copy(value); }
        public int[] triangles
        {
            get => _readable ? _subMeshes.SelectMany(s => s).ToArray() : new int[0];
            set { _subMeshes = new List<int[]> { Copy(value) }; RecalculateBounds(); }
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept and any other channel is silently ignored, unlike Unity, which
        /// stores each channel as a separate UV set.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(new int[0]);
            }
        }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count) throw new IndexOutOfRangeException($"Failed setting triangles. Submesh index is out of bounds.");
            if (triangles.Any(i => i < 0 || i >= _vertices.Length)) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            _subMeshes[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public int[] GetTriangles(int submesh) => _readable ? (int[])_subMeshes[submesh].Clone() : new int[0];
        public uint GetIndexCount(int submesh) => (uint)_subMeshes[submesh].Length;

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateTangents()
        {
            int count = _vertices.Length;
            if (_uv.Length != count || _normals.Length != count) return;
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            foreach (var tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                    Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    var s = (e1 * d2.y - e2 * d1.y) * r;
                    var t = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += s; tan[b] += s; tan[c] += s;
                    bit[a] += t; bit[b] += t; bit[c] += t;
                }
            _tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = _normals[i];
                var t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                _tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        internal override Object CloneObject()
        {
            var m = new Mesh
            {
                _vertices = _vertices, _normals = _normals, _tangents = _tangents, _uv = _uv,
                _boneWeights = _boneWeights, _bindposes = _bindposes, _subMeshes = _subMeshes.ToList(),
                _readable = _readable, indexFormat = indexFormat, bounds = bounds
            };
            return m; // arrays are never changed in place, so sharing them is a copy
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        Shader() { }
        /// <summary>
        /// Any non-empty name gives a shader here, and it is created on first request and reused
        /// afterwards. Unity instead returns null when no shader with that name exists in the
        /// build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!known.TryGetValue(name, out var s) || !s) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        Dictionary<string, float> _floats = new Dictionary<string, float>();
        Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _textures = new Dictionary<string, Texture>(source._textures);
            _keywords = new HashSet<string>(source._keywords);
        }
        internal override Object CloneObject() => new Material(this);

        // The stand-in has no shader sources: a property exists once a value was set on this material (or its source).
        public bool HasProperty(string name) => _colors.ContainsKey(name) || _floats.ContainsKey(name) || _textures.ContainsKey(name);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
        public string[] GetTexturePropertyNames() => _textures.Keys.ToArray();
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new[] { value }; else { _materials = (Material[])_materials.Clone(); _materials[0] = value; } }
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set { _materials = (Material[])(value ?? new Material[0]).Clone(); } }

        /// <summary>
        /// The base renderer has zero-size bounds at its own position. Only MeshRenderer and
        /// SkinnedMeshRenderer give real extents.
        /// </summary>
        internal virtual Bounds LocalBounds(out Transform space) { space = transform; return new Bounds(Vector3.zero, Vector3.zero); }
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds(out var space);
                var m = space.localToWorldMatrix;
                var c = m.MultiplyPoint3x4(local.center);
                var b = new Bounds(c, Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var e = local.extents;
                    var corner = local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    b.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds(out Transform space)
        {
            space = transform;
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        Bounds? _localBounds;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get => _localBounds ?? (sharedMesh ? sharedMesh.bounds : default); set => _localBounds = value; }
        internal override Bounds LocalBounds(out Transform space) { space = rootBone ? rootBone : transform; return localBounds; }
    }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;

        // No renderer here: drawing only clears the target to the background colour.
        public void Render()
        {
            if (targetTexture && clearFlags == CameraClearFlags.SolidColor) targetTexture.Fill(backgroundColor);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];
        /// <summary>
        /// Nothing in this stub assigns the levels, so GetLODs always returns an empty array,
        /// whereas Unity returns the levels configured on the group.
        /// </summary>
        public LOD[] GetLODs() => _lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();
    }
}
