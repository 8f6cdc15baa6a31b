/*
 * Reads a Wavefront .obj into a MeshBuilder, line by line, in one pass. Positions, UVs, normals
 * and per-vertex bone weights are collected into lists, and each face is fan-triangulated into the
 * part that the current usemtl line picks. bp lines add bone names and bind poses straight to the
 * builder. If an mtllib line names a .mtl, that file is read for map_Kd paths, and the first
 * texture found for each part is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MysticalWeapons
{
    internal static class ObjImport
    {
        /// <summary>Fills a MeshBuilder from an .obj, returning the texture each usemtl group named, if the group's material names one.</summary>
        public static Dictionary<int, string> Load(string path, MeshBuilder b)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // float.Parse throws on malformed numbers, so a broken file stops the load instead of
            // producing a bad mesh.
            float Flt(string v) => float.Parse(v, inv);
            List<Vector3> pos = new List<Vector3>();
            List<BoneWeight> weights = new List<BoneWeight>();
            List<Vector2> uv = new List<Vector2>();
            List<Vector3> nrm = new List<Vector3>();
            Dictionary<string, string> materialTextures = new Dictionary<string, string>();
            Dictionary<int, string> groupTextures = new Dictionary<int, string>();
            int group = 0;
            int faces = 0;

            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // Splitting on a null separator array splits on any whitespace, and empty entries
                // are removed, so tabs and runs of spaces are treated alike.
                string[] s = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (s[0])
                {
                    case "mtllib":
                        // The rest of the line is taken after the keyword rather than s[1], so a
                        // file name that contains spaces stays whole. It is resolved next to the
                        // .obj.
                        string mtl = Path.Combine(Path.GetDirectoryName(path) ?? "", line.Substring(7).Trim());
                        if (File.Exists(mtl)) ReadMaterialTextures(mtl, materialTextures);
                        break;
                    case "v":
                        // X is negated to undo ObjExport's mirror; face winding is reversed
                        // further down to match.
                        pos.Add(new Vector3(-Flt(s[1]), Flt(s[2]), Flt(s[3])));
                        break;
                    case "bp":
                        // the bone's name and its bind pose matrix
                        b.BoneNames.Add(s[1]);
                        Matrix4x4 m = new Matrix4x4();
                        // The 16 numbers fill the matrix row by row. For example, the sixth number
                        // (i = 5) goes to row 1, column 1.
                        for (int i = 0; i < 16; i++) m[i / 4, i % 4] = Flt(s[2 + i]);
                        b.Bindposes.Add(m);
                        break;
                    case "vw":
                        while (weights.Count < pos.Count - 1) weights.Add(default);
                        weights.Add(new BoneWeight
                        {
                            boneIndex0 = int.Parse(s[1]), weight0 = Flt(s[2]),
                            boneIndex1 = int.Parse(s[3]), weight1 = Flt(s[4]),
                            boneIndex2 = int.Parse(s[5]), weight2 = Flt(s[6]),
                            boneIndex3 = int.Parse(s[7]), weight3 = Flt(s[8]),
                        });
                        break;
                    case "vt":
                        uv.Add(new Vector2(Flt(s[1]), s.Length > 2 ? Flt(s[2]) : 0f));
                        break;
                    case "vn":
                        nrm.Add(new Vector3(-Flt(s[1]), Flt(s[2]), Flt(s[3])).normalized);
                        break;
                    case "usemtl":
                        string materialName = s.Length > 1 ? s[1] : "";
                        int cut = materialName.LastIndexOf('_');
                        // The part index is the text after the last underscore, up to any dot.
                        // "Blade_2.001" gives part 2. A name with no underscore, a non-number, or
                        // an index outside b.Tris falls back to part 0.
                        group = int.TryParse(cut >= 0 ? materialName.Substring(cut + 1).Split('.')[0] : "", out int parsed) && parsed >= 0 && parsed < b.Tris.Length ? parsed : 0;
                        // If several material names map to the same part, only the first one's
                        // texture is kept.
                        if (materialTextures.TryGetValue(materialName, out string map) && !groupTextures.ContainsKey(group)) groupTextures[group] = map;
                        break;
                    case "f":
                        (Vector3 p, Vector2 u, Vector3? n, BoneWeight? w)[] corners = new (Vector3, Vector2, Vector3?, BoneWeight?)[s.Length - 1];
                        for (int c = 1; c < s.Length; c++)
                        {
                            string[] parts = s[c].Split('/');
                            int pi = Index(parts[0], pos.Count);
                            corners[c - 1] = (pos[pi],
                                parts.Length > 1 && parts[1].Length > 0 ? uv[Index(parts[1], uv.Count)] : Vector2.zero,
                                parts.Length > 2 && parts[2].Length > 0 ? (Vector3?)nrm[Index(parts[2], nrm.Count)] : null,
                                pi < weights.Count ? (BoneWeight?)weights[pi] : null);
                        }
                        // Fan triangulation with corners 0 and c+1 swapped for the mirror. A quad
                        // 0,1,2,3 becomes the triangles (0,2,1) and (0,3,2), and a plain triangle
                        // gives one.
                        for (int c = 1; c < corners.Length - 1; c++)
                            b.Tri(group,
                                corners[0].p, corners[c + 1].p, corners[c].p,
                                corners[0].u, corners[c + 1].u, corners[c].u,
                                corners[0].n, corners[c + 1].n, corners[c].n,
                                corners[0].w, corners[c + 1].w, corners[c].w);
                        // Counts polygons rather than triangles. It is used only for the
                        // empty-file check below.
                        faces++;
                        break;
                }
            }
            if (faces == 0) throw new InvalidDataException("no faces found");
            return groupTextures;
        }

        /// <summary>.obj indexes run from 1, a negative index counts back from the last defined one.</summary>
        private static int Index(string s, int count)
        {
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            // A positive index n maps to n-1. A negative one counts back from the end: -1 with 10
            // entries gives 9.
            return i >= 0 ? i - 1 : count + i;
        }

        /// <summary>Records the map_Kd path of each material in a .mtl, keyed by material name.</summary>
        private static void ReadMaterialTextures(string mtlPath, Dictionary<string, string> result)
        {
            string current = null;
            foreach (string raw in File.ReadAllLines(mtlPath))
            {
                string t = raw.Trim();
                if (t.StartsWith("newmtl ")) current = t.Substring(7).Trim();
                else if (current != null && t.StartsWith("map_Kd "))
                {
                    // Only the last space-separated token is kept, so options such as "-s 2 2 2"
                    // before the file name are ignored. This also means a texture name that
                    // contains spaces is cut off.
                    string[] parts = t.Substring(7).Trim().Split(' ');
                    result[current] = Path.Combine(Path.GetDirectoryName(mtlPath) ?? "", parts[parts.Length - 1]);
                }
            }
        }
    }
}
