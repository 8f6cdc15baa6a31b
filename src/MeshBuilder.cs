using System.Collections.Generic;
using UnityEngine;

namespace MysticalWeapons;

/// <summary>
/// Tiny procedural-geometry toolkit for weapon meshes.
///
/// Every step takes a cross-section made of width/height/thickness stations and
/// skins it with faces, so a blade can change its width and thickness along its
/// length instead of being one silhouette cut to a constant depth.
///
/// All geometry is authored in the weapon's local space:
///   x — across the blade (left edge -x, right edge +x)
///   y — up the blade     (0 is the hilt, height the point)
///   z — through the blade (flat normal)
/// </summary>
internal class MeshBuilder
{
    /// <summary>One cross-section ring along a path — its height, how far it reaches out to
    /// either side and how thick it is there.</summary>
    public struct Station
    {
        public float Y;
        public float Left, Right, Thickness;
        public Station(float y, float left, float right, float thickness)
        {
            Y = y; Left = left; Right = right; Thickness = thickness;
        }
        public Station(float y, float halfWidth, float thickness) : this(y, halfWidth, halfWidth, thickness) { }
    }

    /// <summary>True once the vertices carry bone weights — i.e. the mesh is skinned. A mesh
    /// built without any bone names stays plain.</summary>
    public bool IsSkinned => BoneNames.Count > 0 && Weights.Count == Verts.Count;

    public readonly List<Vector3> Verts = new();
    public readonly List<Vector3> Normals = new();
    public readonly List<Vector2> Uvs = new();
    public readonly List<BoneWeight> Weights = new();
    /// <summary>Bone names, in the order the weapon's skeleton will use indices.</summary>
    public readonly List<string> BoneNames = new();
    public readonly List<Matrix4x4> Bindposes = new();
    public readonly List<int>[] Tris;
    public Texture2D[] Textures;
    /// <summary>When true, triangles add their own planar UV projection (onto their own
    /// plane) rather than leaving every UV at zero — for fully procedural, planar parts
    /// where no part-specific UV layout is known.</summary>
    public bool ProjectUvs;

    public MeshBuilder(int submeshes)
    {
        Tris = new List<int>[submeshes];
        for (var i = 0; i < submeshes; i++) Tris[i] = new List<int>();
    }

    /// <summary>Lifts a 2-D point into 3-D at depth <paramref name="z"/>.</summary>
    public static Vector3 V(Vector2 p, float z) => new(p.x, p.y, z);

    public int TriangleCount
    {
        // Every index list holds triples, so this counts emitted triangles, including both
        // windings of a double-sided face.
        get { var n = 0; foreach (var t in Tris) n += t.Count; return n / 3; }
    }

    // ---------------------------------------------------------------- primitives

    /// <summary>
    /// One triangle with a fresh, flat normal.
    ///
    /// One triangle = one normal, so a face lights as one plane and hard corners
    /// stay hard. Both windings are emitted, so a section reads as a closed solid
    /// from either side with no culling ambiguity.
    /// </summary>
    public void Tri(int sub, Vector3 a, Vector3 b, Vector3 c)
    {
        var n = Vector3.Cross(b - a, c - a);
        // Triangles whose doubled area is below about 1e-6 are dropped, so collapsed points and
        // zero-length segments add no vertices.
        if (n.sqrMagnitude < 1e-12f) return;
        n.Normalize();
        var ua = Vector2.zero;
        var ub = Vector2.zero;
        var uc = Vector2.zero;
        if (ProjectUvs)
        {
            ua = Project(a, n);
            ub = Project(b, n);
            uc = Project(c, n);
        }
        Add(sub, a, b, c, n, n, n, ua, ub, uc);
        // The back copy reverses the winding and negates the normal. Every accepted triangle
        // therefore costs six vertices.
        Add(sub, a, c, b, -n, -n, -n, ua, uc, ub);
    }

    private static Vector2 Project(Vector3 p, Vector3 n)
    {
        var ax = Mathf.Abs(n.x); var ay = Mathf.Abs(n.y); var az = Mathf.Abs(n.z);
        // The UV projection drops the dominant normal axis. Ties go to x first, then y, so a 45°
        // face between x and z maps onto (z, y).
        if (ax >= ay && ax >= az) return new Vector2(p.z, p.y);
        if (ay >= az) return new Vector2(p.x, p.z);
        return new Vector2(p.x, p.y);
    }

    /// <summary>Multiply every vertex UV in a submesh's triangles by <paramref name="scale"/>,
    /// in place. Used for planar parts whose texture needs tiling/repeating across their
    /// faces rather than a single once-across pass.</summary>
    public void ScaleUvs(int sub, float scale)
    {
        var done = new HashSet<int>();
        foreach (var i in Tris[sub])
        {
            // A repeated index is scaled only once.
            if (!done.Add(i)) continue; // a vertex reused as a shared triangle would scale twice
            Uvs[i] *= scale;
        }
    }

    /// <summary>
    /// One triangle carrying its *own* texture coordinates, and optionally its own vertex
    /// normals and bone weights.
    /// </summary>
    public void Tri(int sub, Vector3 a, Vector3 b, Vector3 c,
                    Vector2 ua, Vector2 ub, Vector2 uc,
                    Vector3? na = null, Vector3? nb = null, Vector3? nc = null,
                    BoneWeight? wa = null, BoneWeight? wb = null, BoneWeight? wc = null)
    {
        var n = Vector3.Cross(b - a, c - a);
        if (n.sqrMagnitude < 1e-12f) return;
        n.Normalize();

        // Without all three vertex normals the triangle is emitted flat and double-sided.
        if (na == null || nb == null || nc == null)
            {
                Add(sub, a, b, c, n, n, n, ua, ub, uc);
                Add(sub, a, c, b, -n, -n, -n, ua, uc, ub);
                return;
            }

        // A single winding is emitted, turned so it faces the way the given normals point;
        // the weights follow the same vertex order.
        var swap = Vector3.Dot(na.Value + nb.Value + nc.Value, n) < 0;
        if (!swap)
            Add(sub, a, b, c, na.Value, nb.Value, nc.Value, ua, ub, uc);
        else
            Add(sub, a, c, b, na.Value, nc.Value, nb.Value, ua, uc, ub);
        // Weights are only added when all three are given, and never on the flat, double-sided
        // path. IsSkinned needs one weight per vertex, so a single unweighted triangle leaves the
        // whole mesh unskinned.
        if (wa != null && wb != null && wc != null)
        {
            Weights.Add(wa.Value);
            Weights.Add(swap ? wc.Value : wb.Value);
            Weights.Add(swap ? wb.Value : wc.Value);
        }
    }

    private void Add(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Vector2 ua, Vector2 ub, Vector2 uc)
    {
        // Each triangle owns its three vertices and nothing is shared. This is what keeps the
        // per-face normals hard.
        var baseVertex = Verts.Count;
        Verts.Add(a); Verts.Add(b); Verts.Add(c);
        Normals.Add(na); Normals.Add(nb); Normals.Add(nc);
        Uvs.Add(ua); Uvs.Add(ub); Uvs.Add(uc);
        Tris[sub].Add(baseVertex); Tris[sub].Add(baseVertex + 1); Tris[sub].Add(baseVertex + 2);
    }

    /// <summary>A quad split along the *a–c* diagonal into two triangles.</summary>
    public void Quad(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        Tri(sub, a, b, c);
        Tri(sub, a, c, d);
    }

    /// <summary>
    /// A flat N-sided slab: a polygon fan-triangulated at +h and -h in z, with its
    /// outline walls stitched between the two faces.
    /// </summary>
    public void Slab(int sub, Vector2[] poly, float h)
    {
        // A fan from poly[0] is only correct for convex outlines. With fewer than three points no
        // faces are made, though the walls still are.
        for (var i = 1; i < poly.Length - 1; i++)
        {
            Tri(sub, V(poly[0], h), V(poly[i], h), V(poly[i + 1], h));
            Tri(sub, V(poly[0], -h), V(poly[i], -h), V(poly[i + 1], -h));
        }
        for (var i = 0; i < poly.Length; i++)
        {
            var a = poly[i];
            // Wrapping back to poly[0] closes the outline, so the last wall joins the last point
            // to the first.
            var b = poly[(i + 1) % poly.Length];
            Quad(sub, V(a, h), V(b, h), V(b, -h), V(a, -h));
        }
    }

    /// <summary>Axis-aligned rectangle in the xy-plane, with faces at z = ±h.</summary>
    public void Box(int sub, Rect r, float h)
    {
        Slab(sub, new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin),
            new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax) }, h);
    }

    /// <summary>
    /// A flat strip of constant width along a polyline. Each segment is extended by half
    /// of <paramref name="halfWidth"/> at both ends so consecutive pieces overlap into a
    /// continuous band — no gaps at joints.
    /// </summary>
    public void Ribbon(int sub, Vector2[] path, float halfWidth, float h)
    {
        for (var i = 0; i < path.Length - 1; i++)
        {
            // A zero-length segment normalizes to zero, making a slab with no area, so its
            // triangles are skipped.
            var dir = (path[i + 1] - path[i]).normalized;
            var perp = new Vector2(-dir.y, dir.x) * halfWidth;
            // With halfWidth 0.1 each end reaches 0.05 past its path point. Neighbouring segments
            // then overlap at the joint.
            var ext = dir * (halfWidth * 0.5f);
            Slab(sub, new[] {
                path[i] - ext - perp, path[i + 1] + ext - perp,
                path[i + 1] + ext + perp, path[i] - ext + perp }, h);
        }
    }

    // ------------------------------------------------------------------ solids

    /// <summary>
    /// A closed n-sided column: two radial rings at heights <paramref name="y0"/> and
    /// <paramref name="y1"/>, stitched with quads plus a cap at each end. With few
    /// sides it reads as a bar; with more sides it reads round.
    /// <paramref name="x"/> offsets the column sideways.
    /// </summary>
    public void Prism(int sub, float y0, float y1, float radius, int sides = 8, float x = 0f)
        => Taper(sub, y0, y1, radius, radius, sides, x);

    /// <summary>
    /// Like <see cref="Prism"/> but the two rings have different radii — a cone
    /// segment.
    /// </summary>
    public void Taper(int sub, float y0, float y1, float r0, float r1, int sides = 8, float x = 0f)
    {
        var bottom = new Vector3[sides];
        var top = new Vector3[sides];
        for (var i = 0; i < sides; i++)
        {
            // The half-step offset keeps vertices off angle 0. With 8 sides the first sits at
            // 22.5°, so flat faces, not corners, face the x and z axes.
            var a = (i + 0.5f) * Mathf.PI * 2f / sides;
            var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            bottom[i] = dir * r0 + new Vector3(x, y0, 0f);
            top[i] = dir * r1 + new Vector3(x, y1, 0f);
        }
        for (var i = 0; i < sides; i++)
        {
            var j = (i + 1) % sides;
            // The side quad runs bottom to top around the ring. The reverse windings from Tri
            // cover the other facing.
            Quad(sub, bottom[i], bottom[j], top[j], top[i]);
            // Both caps fan from ring vertex 0 and use sides - 2 triangles. With fewer than 3
            // sides no cap is made.
            if (i <= 0 || i >= sides - 1) continue;
            Tri(sub, bottom[0], bottom[i], bottom[j]);
            Tri(sub, top[0], top[i], top[j]);
        }
    }

    /// <summary>
    /// A closed blade with a diamond cross-section: each station becomes a ring of four
    /// points (left edge, front ridge, right edge, back ridge), consecutive rings are
    /// skinned with quads, and the first and last rings are capped.
    /// </summary>
    public void Blade(int sub, params Station[] stations)
    {
        // Ring order is left, front ridge, right, back ridge. Wall quads and caps both depend on
        // this cyclic order.
        Vector3[] Ring(Station s) => new[]
        {
            new Vector3(-s.Left, s.Y, 0f), new Vector3(0f, s.Y, s.Thickness),
            new Vector3(s.Right, s.Y, 0f), new Vector3(0f, s.Y, -s.Thickness)
        };
        // One station yields only the two caps on the same ring. An empty array fails at
        // stations[0].
        for (var i = 0; i < stations.Length - 1; i++)
        {
            var a = Ring(stations[i]);
            var b = Ring(stations[i + 1]);
            for (var k = 0; k < 4; k++)
            {
                var l = (k + 1) % 4;
                Quad(sub, a[k], a[l], b[l], b[k]);
            }
        }
        var pommel = Ring(stations[0]);
        var tip = Ring(stations[stations.Length - 1]);
        // The cap quad splits along the left–right diagonal into front and back halves. A
        // zero-thickness station gives flat triangles, which are skipped.
        Quad(sub, pommel[0], pommel[1], pommel[2], pommel[3]);
        Quad(sub, tip[0], tip[1], tip[2], tip[3]);
    }

    // ------------------------------------------------------------------- output

    public Mesh ToMesh(string name)
    {
        var mesh = new Mesh { name = name + "_mesh" };
        // Large meshes need the 32-bit index format; with 16-bit indices the vertex
        // indices wrap and the form renders torn.
        if (Verts.Count > 65000)
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(Verts);
        mesh.SetNormals(Normals);
        mesh.SetUVs(0, Uvs);
        mesh.subMeshCount = Tris.Length;
        // Submesh i takes index list i. Tris length is fixed by the constructor, so submesh
        // numbers passed in must be below it.
        for (var i = 0; i < Tris.Length; i++) mesh.SetTriangles(Tris[i], i);
        // Weights and bindposes are only written when every vertex is weighted. Otherwise the mesh
        // is left unskinned.
        if (IsSkinned)
        {
            mesh.boneWeights = Weights.ToArray();
            mesh.bindposes = Bindposes.ToArray();
        }
        mesh.RecalculateBounds();
        // Tangents are built from the UV set written above. With ProjectUvs off, the flat-path UVs
        // are all zero.
        mesh.RecalculateTangents();
        return mesh;
    }
}
