/*
 * Tests the .obj reader and the mesh builder by writing small .obj and .mtl files to a shared temp
 * folder, loading them into a MeshBuilder, and checking the triangle lists, vertices and normals
 * that result for each group. Each test makes its own MeshBuilder, sized by the number of groups
 * it uses.
 */
using System.IO;
using MysticalWeapons;
using UnityEngine;
using Xunit;

namespace MysticalWeapons.Tests
{
    // The .obj reader and the mesh builder that every model goes through.
    public class ModelFileTests
    {
        private static string WriteTemp(string name, string text)
        {
            // All test files go into one folder under the system temp path; CreateDirectory does
            // nothing if that folder exists, and WriteAllText overwrites a file left by an earlier
            // run.
            var dir = Path.Combine(Path.GetTempPath(), "mw-tests-obj");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ObjImportReadsGroupsNegativeIndicesAndMtlTextures()
        {
            WriteTemp("part.mtl", "newmtl blade_1\nmap_Kd blade.png\nnewmtl grip_0\nmap_Kd grip.png\n");
            // Face -3 -1 -2 counts back from the fourth vertex, so it names vertices 2, 4 and 3.
            // The odd_name face lands in group 0 next to the grip face.
            var path = WriteTemp("part.obj", string.Join("\n",
                "mtllib part.mtl",
                "v 0 0 0", "v 1 0 0", "v 0 1 0", "v 1 1 0",
                "usemtl grip_0", "f 1 2 3",
                "usemtl blade_1", "f -3 -1 -2",
                "usemtl odd_name", "f 1 3 4"));
            var b = new MeshBuilder(2);

            var textures = ObjImport.Load(path, b);

            Assert.Equal("grip.png", Path.GetFileName(textures[0]));
            Assert.Equal("blade.png", Path.GetFileName(textures[1]));
            // Flat faces are double-sided: two triangles each; the unparsable group falls back to 0.
            Assert.Equal(4 * 3, b.Tris[0].Count);
            // Group 1 holds only the blade face, one triangle emitted on both sides, which gives 2
            // × 3 = 6 indices.
            Assert.Equal(2 * 3, b.Tris[1].Count);
            // X is mirrored back into the engine's left-handed space.
            Assert.Contains(new Vector3(-1f, 1f, 0f), b.Verts);
        }

        [Fact]
        public void ObjImportRefusesAFileWithoutFaces()
        {
            var path = WriteTemp("empty.obj", "v 0 0 0\nv 1 0 0\n");
            Assert.Throws<InvalidDataException>(() => ObjImport.Load(path, new MeshBuilder(1)));
        }

        [Fact]
        public void MeshBuilderEmitsBothSidesAndDropsDegenerateTriangles()
        {
            var b = new MeshBuilder(1);
            b.Tri(0, Vector3.zero, Vector3.right, Vector3.up);
            // The points (0,0,0), (1,0,0) and (2,0,0) lie on one line and cover no area, so only
            // the first call counts. One triangle on two sides gives a TriangleCount of 2, and the
            // back side's first normal, at index 3, is the front's negated.
            b.Tri(0, Vector3.zero, Vector3.right, Vector3.right * 2f);
            Assert.Equal(2, b.TriangleCount);
            Assert.Equal(-b.Normals[0], b.Normals[3]);
        }
    }
}
