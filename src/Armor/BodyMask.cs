using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Armor
{
    /// <summary>
    /// Hides the parts of the wearer's body that an equipped plate piece covers, so skin doesn't
    /// poke through the armor. Each body vertex on a limb is tested against the piece's mesh with
    /// a few short rays; triangles mostly behind the plate are cut from a copy of the body mesh,
    /// which is swapped in while the piece is worn.
    /// </summary>
    internal static class BodyMask
    {
        /// <summary>
        /// One plate piece that trims the body. Its index in Pieces is its bit in the worn mask, so
        /// order matters and at most 31 pieces fit in an int.
        /// </summary>
        private class Piece
        {
            public string Prefab;
            public int Hash;
            /// <summary>
            /// Reads the equipment slot that holds this piece's hash, compared with Hash to tell
            /// whether it is worn.
            /// </summary>
            public AccessTools.FieldRef<VisEquipment, int> Slot;
            /// <summary>
            /// Bones whose vertices are hidden without a ray test.
            /// </summary>
            public string Always;
            /// <summary>
            /// Bones where a single ray hitting the plate is enough to count as covered.
            /// </summary>
            public string Lenient;
        }

        /// <summary>
        /// Only pieces listed here trim the body. Adding one changes the worn masks, so cached
        /// variants keyed by the old bits stay valid only while the order is kept.
        /// </summary>
        private static readonly Piece[] Pieces =
        {
            new Piece
            {
                Prefab = "ShardplateBreastplate",
                Slot = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash"),
                Always = "Hand",
                Lenient = "ForeArm"
            },
            new Piece
            {
                Prefab = "ShardplateGreaves",
                Slot = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash")
            }
        };

        /// <summary>How far outside the skin a ray looks for the plate.</summary>
        private const float Reach = 0.12f;
        /// <summary>Rays start this far inside the skin, so plate sitting right on it still counts.</summary>
        private const float Pierce = 0.06f;
        /// <summary>
        /// Angle in degrees between the centre ray and each ring ray.
        /// </summary>
        private const float RayTilt = 25f;
        /// <summary>
        /// Number of tilted rays around the centre ray, so each vertex casts RayRing + 1 = 5 rays
        /// at most.
        /// </summary>
        private const int RayRing = 4;
        /// <summary>Rays that must hit the plate before a vertex counts as covered.</summary>
        private const int HitsNeeded = 3;

        /// <summary>One trimmed body mesh per (original mesh, set of pieces worn).</summary>
        private static readonly Dictionary<Mesh, Dictionary<int, Mesh>> Variants = new Dictionary<Mesh, Dictionary<int, Mesh>>();
        /// <summary>Per original mesh: which vertices each piece covers, computed once.</summary>
        private static readonly Dictionary<Mesh, bool[][]> Covered = new Dictionary<Mesh, bool[][]>();
        /// <summary>Every trimmed mesh back to the one the game gave the equipment, for the next equip.</summary>
        private static readonly Dictionary<Mesh, Mesh> OriginalOf = new Dictionary<Mesh, Mesh>();

        /// <summary>
        /// Hashes are filled once, before any patch compares them with the slot values.
        /// </summary>
        static BodyMask()
        {
            foreach (Piece piece in Pieces)
            {
                // Must match the hash the game stores in the slot field, or the piece is never
                // seen as worn.
                piece.Hash = StringExtensionMethods.GetStableHashCode(piece.Prefab);
            }
        }

        /// <summary>New body, new trimmed copies.</summary>
        internal static void Clear()
        {
            // Copies that no renderer shows are freed now; one still shown is freed by the patch
            // once taken off. OriginalOf is kept so a trimmed mesh still on a renderer can be traced
            // back to its source.
            var shown = new HashSet<Mesh>(UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>(true).Select(r => r.sharedMesh));
            foreach (Mesh copy in Variants.Values.SelectMany(set => set.Values).Where(m => OriginalOf.ContainsKey(m) && !shown.Contains(m)))
            {
                UnityEngine.Object.Destroy(copy);
            }
            Variants.Clear();
            Covered.Clear();
        }

        /// <summary>The body copy with every triangle fully behind a worn piece removed.</summary>
        private static Mesh GetVariant(SkinnedMeshRenderer body, Mesh original, int worn)
        {
            if (!Variants.TryGetValue(original, out var set))
            {
                // Keyed by the original mesh, so each body model keeps its own set of variants.
                Variants[original] = set = new Dictionary<int, Mesh>();
            }

            if (set.TryGetValue(worn, out Mesh variant))
            {
                return variant;
            }

            // A failed build is logged and the original is cached for this mask, so it isn't
            // retried on every visual update.
            try
            {
                variant = BuildVariant(body, original, worn);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Shardplate body mask failed: {ex}");
            }

            // Covers both a thrown exception and BuildVariant returning null for an unreadable
            // mesh.
            if (!variant)
            {
                variant = original;
            }

            set[worn] = variant;
            if (variant != original)
            {
                // Lets the patch find the original when this copy is the one shown next time.
                OriginalOf[variant] = original;
            }
            return variant;
        }

        private static Mesh BuildVariant(SkinnedMeshRenderer body, Mesh original, int worn)
        {
            if (!original.isReadable)
            {
                Plugin.Log.LogWarning("Shardplate body mask: the body mesh isn't readable, nothing is hidden");
                // Null makes GetVariant fall back to the untrimmed original.
                return null;
            }

            if (!Covered.TryGetValue(original, out var perPiece))
            {
                Covered[original] = perPiece = new bool[Pieces.Length][];
            }

            bool[] hide = new bool[original.vertexCount];
            for (int p = 0; p < Pieces.Length; p++)
            {
                // Bit p of worn set means Pieces[p] is equipped. For example, worn 3 means both
                // breastplate and greaves.
                if ((worn & (1 << p)) == 0)
                {
                    continue;
                }
                // Coverage is worked out once per piece and body mesh. A failed test counts as
                // nothing covered, so it isn't tried again.
                if (perPiece[p] == null)
                {
                    perPiece[p] = Coverage(body, original, Pieces[p]) ?? new bool[original.vertexCount];
                }
                for (int v = 0; v < hide.Length; v++)
                {
                    // A vertex is hidden if any worn piece covers it.
                    hide[v] |= perPiece[p][v];
                }
            }

            // The copy keeps vertices, weights and bind poses; only the index lists are cut, so
            // skinning still lines up.
            Mesh copy = UnityEngine.Object.Instantiate(original);
            copy.name = $"{original.name}_shardplate_{worn}";
            int kept = 0, removed = 0;
            for (int submesh = 0; submesh < original.subMeshCount; submesh++)
            {
                int[] tris = original.GetTriangles(submesh);
                List<int> keep = new List<int>(tris.Length);
                for (int i = 0; i < tris.Length; i += 3)
                {
                    int covered = (hide[tris[i]] ? 1 : 0) + (hide[tris[i + 1]] ? 1 : 0) + (hide[tris[i + 2]] ? 1 : 0);
                    // A triangle goes when two or three corners are hidden. With a single hidden
                    // corner it stays, which keeps seams at the plate's edge closed.
                    if (covered >= 2)
                    {
                        removed++;
                    }
                    else
                    {
                        keep.Add(tris[i]);
                        keep.Add(tris[i + 1]);
                        keep.Add(tris[i + 2]);
                        kept++;
                    }
                }
                // Passing false skips recalculating bounds, so the copy keeps the original's
                // bounds.
                copy.SetTriangles(keep, submesh, false);
            }
            Plugin.Log.LogInfo($"Shardplate body mask: hid {removed} of {kept + removed} body triangles under " +
                               $"{string.Join(" + ", Pieces.Where((_, p) => (worn & (1 << p)) != 0).Select(q => q.Prefab))}");
            return copy;
        }

        /// <summary>
        /// Which body vertices the piece's mesh covers, with the body carried into the armor's
        /// rest pose. Null when it can't be tested: the armor isn't readable, or its model or
        /// bones don't match the body.
        /// </summary>
        private static bool[] Coverage(SkinnedMeshRenderer body, Mesh bodyMesh, Piece piece)
        {
            MysticalItem item = Plugin.Items.FirstOrDefault(x => x.PrefabName == piece.Prefab);
            // The armor model is the first skinned renderer carrying SkinBoneNames, which names
            // its bones in bind pose order.
            SkinnedMeshRenderer armor = item != null && item.Prefab
                ? item.Prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .FirstOrDefault(r => r.GetComponent<SkinBoneNames>())
                : null;
            if (!armor || !armor.sharedMesh || !armor.sharedMesh.isReadable)
            {
                Plugin.Log.LogWarning($"Shardplate body mask: no readable skinned model for {piece.Prefab}");
                return null;
            }

            Mesh mesh = armor.sharedMesh;
            String[] sourceBones = armor.GetComponent<SkinBoneNames>().Names;
            Dictionary<string, Matrix4x4> bindByName = new Dictionary<string, Matrix4x4>();
            Matrix4x4[] bindPose = mesh.bindposes;
            for (int i = 0; i < sourceBones.Length && i < bindPose.Length; i++)
            {
                // The inverse bind pose carries a point from that bone's space into the armor
                // mesh's rest space.
                bindByName[sourceBones[i]] = bindPose[i].inverse;
            }

            // On the body, a point rides bone i: toRest[i] carries it to the armor's rest pose,
            // matched by bone name.
            Transform[] bones = body.bones;
            Matrix4x4[] bodyBind = bodyMesh.bindposes;
            // Bone i's bind pose is needed for each body bone. A length mismatch would make the
            // indices meaningless.
            if (bodyBind.Length != bones.Length)
            {
                Plugin.Log.LogWarning("Shardplate body mask: body bind poses don't match its bones");
                return null;
            }
            Matrix4x4[] toRest = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                // Every body bone must have a same-named armor bone; one missing bone aborts the
                // whole test.
                if (!bones[i] || !bindByName.TryGetValue(bones[i].name, out Matrix4x4 rest))
                {
                    Plugin.Log.LogWarning($"Shardplate body mask: armor has no rest pose for body bone '{(bones[i] ? bones[i].name : "null")}'");
                    return null;
                }
                // The body bind pose takes the vertex into bone space, then the armor's inverse
                // bind pose takes it out into armor rest space.
                toRest[i] = rest * bodyBind[i];
            }

            bool[] limb = new bool[bones.Length];
            bool[] always = new bool[bones.Length];
            bool[] lenient = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                if (!bones[i])
                {
                    continue;
                }
                limb[i] = IsLimb(bones[i].name);
                // Matched by substring, so "Hand" also catches finger bones whose names contain
                // it.
                always[i] = piece.Always != null && bones[i].name.Contains(piece.Always);
                lenient[i] = piece.Lenient != null && bones[i].name.Contains(piece.Lenient);
            }

            Vector3[] verts = bodyMesh.vertices;
            Vector3[] normals = bodyMesh.normals;
            BoneWeight[] weights = bodyMesh.boneWeights;
            TriangleGrid grid = new TriangleGrid(mesh.vertices, mesh.triangles);

            bool[] covered = new bool[verts.Length];
            int coveredCount = 0, rayless = 0;
            // Bounded by all three arrays, so a mesh lacking normals or weights tests no vertices.
            for (int v = 0; v < verts.Length && v < weights.Length && v < normals.Length; v++)
            {
                // More than half of the vertex's skin weight must lie on limb bones.
                if (WeightOn(limb, weights[v]) < 0.5f) // only arms, hands, legs and feet are trimmed
                {
                    continue;
                }
                if (WeightOn(always, weights[v]) >= 0.5f)
                {
                    // The piece always covers these parts.
                    covered[v] = true;
                    coveredCount++;
                    rayless++;
                    continue;
                }
                Vector3 p = Vector3.zero, n = Vector3.zero;
                // Linear blend of the up to four bone transforms, weighted the same way the
                // skinning is. Zero weights are skipped.
                Accumulate(toRest, verts, normals, v, weights[v].boneIndex0, weights[v].weight0, ref p, ref n);
                Accumulate(toRest, verts, normals, v, weights[v].boneIndex1, weights[v].weight1, ref p, ref n);
                Accumulate(toRest, verts, normals, v, weights[v].boneIndex2, weights[v].weight2, ref p, ref n);
                Accumulate(toRest, verts, normals, v, weights[v].boneIndex3, weights[v].weight3, ref p, ref n);
                // A zero or cancelled normal gives no ray direction, so the vertex stays visible.
                if (n.sqrMagnitude < 1e-12f)
                {
                    continue;
                }
                n.Normalize();
                // Lenient bones need a single hit, all others need HitsNeeded.
                if (IsCovered(grid, p, n, WeightOn(lenient, weights[v]) >= 0.5f ? 1 : HitsNeeded))
                {
                    covered[v] = true;
                    coveredCount++;
                }
            }

            Plugin.Log.LogInfo($"Shardplate body mask: {piece.Prefab} covers {coveredCount} of {verts.Length} body vertices" +
                               (rayless > 0 ? $" ({rayless} {piece.Always} vertices without a ray test)" : ""));
            return covered;
        }

        private static bool IsLimb(string bone)
        {
            return bone.Contains("Arm") || bone.Contains("Hand") || bone.Contains("Leg") ||
                   bone.Contains("Foot") || bone.Contains("Toe");
        }

        /// <summary>
        /// Casts one ray along the normal and a ring of tilted ones around it, each starting
        /// just inside the skin, and counts how many hit the plate.
        /// </summary>
        /// <param name="needed">Hits that count as cover.</param>
        private static bool IsCovered(TriangleGrid grid, Vector3 p, Vector3 n, int needed)
        {
            // Any vector perpendicular to n. Up is swapped for right when n is nearly vertical, so
            // the cross product doesn't vanish.
            Vector3 around = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            int hits = 0;
            for (int ray = 0; ray <= RayRing; ray++)
            {
                Vector3 dir = ray == 0
                    ? n
                    : Quaternion.AngleAxis(RayTilt, Quaternion.AngleAxis(360f / RayRing * ray, n) * around) * n;
                // Each ray starts Pierce inside the skin and runs Reach + Pierce = 0.18 units
                // long.
                if (grid.Raycast(p - dir * Pierce, dir, Reach + Pierce))
                {
                    hits++;
                }
                if (hits >= needed)
                {
                    return true;
                }
                // Early out: for example, with needed 3 and no hit in the first three rays (ray
                // 2), only 2 rays are left, so the vertex can't pass.
                if (hits + (RayRing - ray) < needed)
                {
                    return false; // too few rays left to get there
                }
            }
            return false;
        }

        private static float WeightOn(bool[] set, BoneWeight w)
        {
            // The four bone weights of a vertex normally sum to 1, so the result runs from 0 to 1.
            return (set[w.boneIndex0] ? w.weight0 : 0f) + (set[w.boneIndex1] ? w.weight1 : 0f) +
                   (set[w.boneIndex2] ? w.weight2 : 0f) + (set[w.boneIndex3] ? w.weight3 : 0f);
        }

        private static void Accumulate(Matrix4x4[] toRest, Vector3[] verts, Vector3[] normals,
            int v, int bone, float weight, ref Vector3 p, ref Vector3 n)
        {
            if (weight <= 0f)
            {
                return;
            }
            p += toRest[bone].MultiplyPoint3x4(verts[v]) * weight;
            n += toRest[bone].MultiplyVector(normals[v]) * weight;
        }

        /// <summary>
        /// A triangle grid that answers "does a ray from here hit the armor?" by testing only the
        /// triangles in the few cells a short ray crosses.
        /// </summary>
        private class TriangleGrid
        {
            /// <summary>
            /// Cell edge in armor mesh units. Raycast samples every 0.02, half a cell, so no
            /// crossed cell is skipped.
            /// </summary>
            private const float Cell = 0.04f;
            private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();
            private readonly Vector3[] _v;
            private readonly int[] _t;
            /// <summary>
            /// A triangle spans several cells, so stamping keeps one ray from testing it twice.
            /// </summary>
            private readonly int[] _stamp; // per triangle: the ray that last tested it
            private int _ray;

            public TriangleGrid(Vector3[] verts, int[] tris)
            {
                _v = verts;
                _t = tris;
                _stamp = new int[tris.Length / 3];
                for (int i = 0; i < tris.Length; i += 3)
                {
                    Vector3 a = verts[tris[i]], b = verts[tris[i + 1]], c = verts[tris[i + 2]];
                    // Each triangle is listed in every cell its bounding box overlaps.
                    Vector3Int lo = Key3(Vector3.Min(a, Vector3.Min(b, c)));
                    Vector3Int hi = Key3(Vector3.Max(a, Vector3.Max(b, c)));
                    for (int x = lo.x; x <= hi.x; x++)
                    for (int y = lo.y; y <= hi.y; y++)
                    for (int z = lo.z; z <= hi.z; z++)
                    {
                        long key = Key(x, y, z);
                        if (!_cells.TryGetValue(key, out List<int> list))
                        {
                            _cells[key] = list = new List<int>();
                        }
                        list.Add(i / 3);
                    }
                }
            }

            private static Vector3Int Key3(Vector3 p)
            {
                return new Vector3Int(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.y / Cell), Mathf.FloorToInt(p.z / Cell));
            }

            private static long Key(int x, int y, int z)
            {
                // Packs 21 bits per axis. Cells that differ by a multiple of 2^21 share a key,
                // which only adds triangles to test.
                return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (uint)(z & 0x1FFFFF);
            }

            public bool Raycast(Vector3 origin, Vector3 dir, float length)
            {
                _ray++;
                // Steps along the ray, clamped to the end point, so the last cell is sampled too.
                for (float d = 0; d <= length + 0.02f; d += 0.02f)
                {
                    Vector3Int c = Key3(origin + dir * Mathf.Min(d, length));
                    if (!_cells.TryGetValue(Key(c.x, c.y, c.z), out List<int> list))
                    {
                        continue;
                    }
                    foreach (int t in list)
                    {
                        if (_stamp[t] == _ray)
                        {
                            continue;
                        }
                        _stamp[t] = _ray;
                        if (Hit(origin, dir, length, t * 3))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            private bool Hit(Vector3 o, Vector3 d, float length, int i)
            {
                // Möller–Trumbore ray/triangle test. u and v are barycentric and dist runs along
                // d, which is unit length.
                Vector3 a = _v[_t[i]], b = _v[_t[i + 1]] - a, c = _v[_t[i + 2]] - a;
                Vector3 pv = Vector3.Cross(d, c);
                float det = Vector3.Dot(b, pv);
                // A ray parallel to the triangle's plane never hits it.
                if (Mathf.Abs(det) < 1e-10f)
                {
                    return false;
                }
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, pv) * inv;
                if (u < 0f || u > 1f)
                {
                    return false;
                }
                Vector3 q = Vector3.Cross(s, b);
                float v = Vector3.Dot(d, q) * inv;
                if (v < 0f || u + v > 1f)
                {
                    return false;
                }
                float dist = Vector3.Dot(c, q) * inv;
                // Only hits within the ray's length count, so plate farther out doesn't cover.
                return dist >= 0f && dist <= length;
            }
        }

        // ---- the trim ----

        /// <summary>Keeps the mask in step with the wearer as items are equipped and removed.</summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
        private static class UpdateVisualsPatch
        {
            private static void Postfix(VisEquipment __instance)
            {
                SkinnedMeshRenderer body = __instance.m_bodyModel;
                if (!body || !body.sharedMesh)
                {
                    return;
                }

                // A trimmed copy may already be shown, so work from the original behind it.
                Mesh shown = body.sharedMesh;
                // The trimmed mesh is never trimmed again; it is mapped back to its source first.
                Mesh original = OriginalOf.TryGetValue(shown, out Mesh back) ? back : shown;

                int worn = 0;
                for (int p = 0; p < Pieces.Length; p++)
                {
                    if (Pieces[p].Slot(__instance) == Pieces[p].Hash)
                    {
                        worn |= 1 << p;
                    }
                }

                // With no piece worn, the original is restored.
                Mesh next = worn == 0 ? original : GetVariant(body, original, worn);
                // Assigning only on change avoids resetting the renderer on every visual update.
                if (next && next != shown)
                {
                    body.sharedMesh = next;
                    // A copy that Clear dropped is never handed out again, so it is freed once
                    // taken off.
                    if (shown != original && !(Variants.TryGetValue(original, out var set) && set.ContainsValue(shown)))
                    {
                        UnityEngine.Object.Destroy(shown);
                    }
                }
            }
        }
    }
}
