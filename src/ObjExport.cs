/*
 * Writes a MeshBuilder model and its materials out as a Wavefront .obj and .mtl pair that
 * ObjImport reads back. Vertex positions are merged by rounded position and mirrored on X. Faces
 * are grouped by material under the name "<name>_<index>", which ObjImport parses back into the
 * same part index. All vertex lines come before all face lines, because faces are gathered in
 * their own buffer and appended at the end.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace MysticalWeapons
{
    internal static class ObjExport
    {
        /// <summary>Writes a model as an .obj plus an .mtl, in the layout that ObjImport reads, so it can be edited in a DCC and brought back.</summary>
        public static void Write(MeshBuilder b, MaterialSpec[] materials, string name, string directory)
        {
            Directory.CreateDirectory(directory);
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder obj = new StringBuilder();
            obj.AppendLine($"# {name} - exported from Mystical Weapons");
            obj.AppendLine($"mtllib {name}.mtl");
            obj.AppendLine($"o {name}");

            Dictionary<Vector3Int, int> index = new Dictionary<Vector3Int, int>();
            int Vertex(Vector3 p)
            {
                // Positions are rounded to a grid of 0.00001, so corners that differ only by float
                // noise share one index. For example, x values of 0.123456 and 0.1234561 both give
                // the key 12346.
                Vector3Int key = new Vector3Int(Mathf.RoundToInt(p.x * 100000), Mathf.RoundToInt(p.y * 100000), Mathf.RoundToInt(p.z * 100000));
                if (index.TryGetValue(key, out int i)) return i;
                // OBJ indices start at 1, so the first new position gets 1, the second 2, and so
                // on.
                i = index.Count + 1;
                index[key] = i;
                // X is negated on write, and ObjImport negates it again on read, so a round trip
                // restores the original position.
                obj.AppendLine(string.Format(inv, "v {0:0.######} {1:0.######} {2:0.######}", -p.x, p.y, p.z));
                return i;
            }

            StringBuilder faces = new StringBuilder();
            for (int m = 0; m < b.Tris.Length; m++)
            {
                faces.AppendLine($"usemtl {name}_{m}");
                List<int> list = b.Tris[m];
                // Only the first three indices of each block of six are exported.
                for (int i = 0; i < list.Count; i += 6)
                {
                    int v0 = Vertex(b.Verts[list[i]]);
                    int v1 = Vertex(b.Verts[list[i + 1]]);
                    int v2 = Vertex(b.Verts[list[i + 2]]);
                    // Triangles that collapse once nearby corners merge are dropped, so the file
                    // contains no zero-area faces.
                    if (v0 == v1 || v1 == v2 || v0 == v2) continue;
                    // the mirror flips every face, so the surviving winding is written with the reversed MeshBuilder.Tri winding
                    faces.AppendLine($"f {v0} {v2} {v1}");
                }
            }
            obj.Append(faces);
            File.WriteAllText(Path.Combine(directory, name + ".obj"), obj.ToString());

            StringBuilder mtlOut = new StringBuilder();
            for (int m = 0; m < materials.Length; m++)
            {
                MaterialSpec spec = materials[m];
                mtlOut.AppendLine($"newmtl {name}_{m}");
                // Only the diffuse colour, emission, gloss and opacity are written. Textures are
                // not exported.
                mtlOut.AppendLine(string.Format(inv, "Kd {0:0.###} {1:0.###} {2:0.###}", spec.Color.r, spec.Color.g, spec.Color.b));
                mtlOut.AppendLine(string.Format(inv, "Ke {0:0.###} {1:0.###} {2:0.###}", spec.Emission.r, spec.Emission.g, spec.Emission.b));
                mtlOut.AppendLine(string.Format(inv, "Ns {0:0}", spec.Gloss * 900));
                mtlOut.AppendLine($"d 1");
                mtlOut.AppendLine();
            }
            File.WriteAllText(Path.Combine(directory, name + ".mtl"), mtlOut.ToString());
        }
    }
}
