/*
 * Exercises the model creator end to end: block construction with cuts and face colours, OBJ and
 * glTF import, contour and height-map extrusion, session saving with fallback, subdivision, mesh
 * repair, vertex sculpting and YDD round trips. Two local helpers check closure through
 * MeshTopologyRepair and measure enclosed volume. Those two helpers are the yardstick that most
 * results are compared against.
 */
using System.Numerics;
using System.Text;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>The model creator's jobs as StlCreatorDialog, CreatorArtwork and CreatorVertexDialog call them.</summary>
public class CreatorTests
{
    /// <summary>
    /// Closure is judged by the same topology inspection the repair code uses, so an open or
    /// non-manifold mesh fails here.
    /// </summary>
    static bool Closed(Mesh mesh) => MeshTopologyRepair.Inspect(mesh).Closed;

    /// <summary>
    /// Volume comes from the divergence theorem. Each face adds the signed volume of the
    /// tetrahedron it forms with the origin, A·(B×C)/6. The sum is positive only when faces wind
    /// outward, which is why the repair test takes its absolute value.
    /// </summary>
    static double Volume(Mesh m) => m.Faces.Sum(f => (double)Vector3.Dot(m.Vertices[f.A], Vector3.Cross(m.Vertices[f.B], m.Vertices[f.C]))) / 6;

    [Fact]
    public void BoxWithCylinderCutBuildsClosedColouredMesh()
    {
        // The box is 20 mm on each side with Z 10, and the bore check below finds its top at Z 20.
        // The cut cylinder is 30 mm high, so it pokes through both faces of the box.
        var box = new CreatorBlock("Quader", false, 20, 20, 20, Z: 10, Color: 0xFF0000);
        var hole = new CreatorBlock("Zylinder", true, 10, 10, 30, Segments: 32, Z: 10, Color: 0x00FF00);
        var attempt = StlCreator.TryBuildColored([box, hole]);
        Assert.NotNull(attempt.Result);
        var mesh = attempt.Result!.Mesh;
        Assert.True(Closed(mesh));
        // Colours are per face, so the colour array must stay index-aligned with the face array
        // after the boolean cut.
        Assert.Equal(mesh.Faces.Length, attempt.Result.FaceColors.Length);
        Assert.Contains(0xFF0000u, attempt.Result.FaceColors);
        // 8000 mm³ box less a 32-gon of radius 5 through its full height.
        double hollow = 8000 - 0.5 * 32 * 25 * Math.Sin(2 * Math.PI / 32) * 20;
        // Worked value: 0.5·32·25·sin(π/16) ≈ 78.0 mm² of 32-gon times 20 mm ≈ 1561 mm³. That
        // leaves about 6439 mm³, checked within ±5.
        Assert.InRange(Volume(mesh), hollow - 5, hollow + 5);
        // The bore opens in the top face, 5 mm from the axis.
        Assert.Contains(mesh.Vertices, v => Math.Abs(new Vector2(v.X, v.Y).Length() - 5) < 1e-3 && v.Z == 20);

        // Forty-one copies fail as a whole list: BlockIndex −1 points at no single block.
        var tooMany = StlCreator.TryBuildColored(Enumerable.Repeat(box, 41).ToArray());
        Assert.Null(tooMany.Result);
        Assert.Equal(-1, tooMany.BlockIndex);
        var invalid = StlCreator.TryBuildColored([box, box with { Width = 0 }]);
        // A zero width is blamed on the block that carries it, here index 1.
        Assert.Equal(1, invalid.BlockIndex);
        // A cut that removes all material is a failed attempt with its message, not an exception.
        var empty = StlCreator.TryBuildColored([box, box with { Cut = true }]);
        Assert.Null(empty.Result);
        Assert.Equal("Konstruktion enthält kein Material.", empty.Message);
    }

    [Fact]
    public void ImportReadsObjAndGltfWithEmbeddedBuffer()
    {
        string obj = TestMeshes.TempFile(".obj"), gltf = TestMeshes.TempFile(".gltf");
        try
        {
            // A concave L-shaped hexagon as one face, with texture/normal references and a comment.
            File.WriteAllText(obj, "# L\nv 0 0 0\nv 2 0 0\nv 2 1 0\nv 1 1 0\nv 1 2 0\nv 0 2 0\nvt 0 0\nf 1/1 2/1 3/1 4/1 5/1 6/1\n");
            // The six-sided face has to come back as four triangles.
            var l = CreatorImport.Load(obj);
            Assert.Equal(4, l.Faces.Length);
            // The signed Z areas add up to 3, which is the 2×2 square less its 1×1 notch. That
            // holds only if no triangle overlaps another or flips its winding.
            double area = l.Faces.Sum(f => Vector3.Cross(l.Vertices[f.B] - l.Vertices[f.A], l.Vertices[f.C] - l.Vertices[f.A]).Z / 2);
            Assert.Equal(3, area, 5);

            // One triangle in metres, Y up, translated by a node.
            var bytes = new byte[42];
            float[] points = [0, 0, 0, 1, 0, 0, 0, 1, 0];
            Buffer.BlockCopy(points, 0, bytes, 0, 36);
            Buffer.BlockCopy(new ushort[] { 0, 1, 2 }, 0, bytes, 36, 6);
            string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],"
                + "\"nodes\":[{\"mesh\":0,\"translation\":[0,0,0.5]}],"
                + "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}],"
                + "\"buffers\":[{\"byteLength\":42,\"uri\":\"data:application/octet-stream;base64," + Convert.ToBase64String(bytes) + "\"}],"
                + "\"bufferViews\":[{\"buffer\":0,\"byteLength\":36},{\"buffer\":0,\"byteOffset\":36,\"byteLength\":6}],"
                + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"},{\"bufferView\":1,\"componentType\":5123,\"count\":3,\"type\":\"SCALAR\"}]}";
            File.WriteAllText(gltf, json);
            var t = CreatorImport.Load(gltf);
            Assert.Single(t.Faces);
            // Vertex (1,0,0) in metres, moved by the node to (1,0,0.5), becomes (1000,−500,0).
            // Metres are scaled to millimetres and Y-up (x,y,z) is mapped to Z-up (x,−z,y). Vertex
            // (0,1,0) likewise ends at (0,−500,1000).
            Assert.Equal(new Vector3(1000, -500, 0), t.Vertices[1]);
            Assert.Equal(new Vector3(0, -500, 1000), t.Vertices[2]);
        }
        finally { File.Delete(obj); File.Delete(gltf); }
    }

    [Fact]
    public void ExtrusionMakesPrismAndRelief()
    {
        var prism = CreatorExtrusion.FromContours([[new(0, 0), new(10, 0), new(10, 10), new(0, 10)]], 3);
        Assert.True(Closed(prism));
        Assert.Equal((Vector3.Zero, new Vector3(10, 10, 3)), prism.Bounds());
        Assert.Equal(300, Volume(prism), 3);

        // The 3×3 checkerboard spans 60 mm. The assertions tie a 0 pixel to height 1 and a 255
        // pixel to height 4, the fifth and sixth arguments added together, above a floor at Z 0.
        var relief = CreatorExtrusion.Relief([0, 255, 0, 255, 0, 255, 0, 255, 0], 3, 3, 60, 1, 3);
        Assert.True(Closed(relief));
        Assert.Equal((Vector3.Zero, new Vector3(60, 60, 4)), relief.Bounds());
        Assert.Equal(4f, relief.Vertices[1].Z);
        Assert.Equal(1f, relief.Vertices[0].Z);
    }

    [Fact]
    public void SessionRestoresBlocksAndFallsBackToPreviousSession()
    {
        // A fresh directory per run keeps session files from leaking between tests.
        string dir = Path.Combine(Path.GetTempPath(), "dorlalix-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            var view = new CreatorSessionView(10, 20, 900, 700, false, 0.5, 0.3, 120, 0, 0, 5, 1, 2, true);
            var imported = new CreatorBlock(CreatorBlock.ImportShape, Width: 5, Depth: 5, Height: 5, Imported: TestMeshes.Cube(5), Label: "teil.stl");
            var first = new[] { new CreatorBlock("Quader", Z: 10), imported };
            var store = new CreatorSessionStore(dir);
            store.Save(new CreatorSession(first, view));
            // The second save adds a cut sphere. The store must keep the first session as well,
            // because the fallback below returns it.
            store.Save(new CreatorSession([.. first, new CreatorBlock("Kugel", Cut: true)], view));

            var restored = new CreatorSessionStore(dir).Load(out bool recovered);
            Assert.False(recovered);
            Assert.Equal(3, restored!.Blocks.Length);
            Assert.Equal(view, restored.View);
            // The imported mesh is saved with the session, so its vertices survive a reload and no
            // longer depend on the original STL file.
            Assert.Equal(TestMeshes.Cube(5).Vertices, restored.Blocks[1].Imported!.Vertices);
            Assert.Equal(first[0], restored.Blocks[0]);

            // Corrupting the current session file makes Load report recovered = true and return
            // the earlier two-block session.
            File.WriteAllText(Path.Combine(dir, "session.json"), "{ beschädigt");
            var previous = new CreatorSessionStore(dir).Load(out recovered);
            Assert.True(recovered);
            Assert.Equal(2, previous!.Blocks.Length);
            Assert.Equal("teil.stl", previous.Blocks[1].Label);
            Assert.Equal(12, previous.Blocks[1].Imported!.Faces.Length);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void SubdivisionAndRepairKeepMeshClosed()
    {
        var block = new CreatorBlock("Zylinder", Segments: 16);
        var refined = CreatorSubdivision.Split(StlCreator.Primitive(block));
        Assert.True(Closed(refined));
        // Split turns each triangle into four, so the face count quadruples and the mesh stays
        // closed.
        Assert.Equal(4 * StlCreator.Primitive(block).Faces.Length, refined.Faces.Length);

        // An STL-like triangle soup with one face missing: welded and capped again.
        var cube = TestMeshes.Cube(10);
        // Dropping the first of the cube's 12 triangles and giving each remaining face its own
        // three vertices leaves 11 unconnected triangles with 33 vertices.
        var soup = new Mesh(cube.Faces.Skip(1).SelectMany(f => new[] { cube.Vertices[f.A], cube.Vertices[f.B], cube.Vertices[f.C] }).ToArray(),
            Enumerable.Range(0, 11).Select(i => new Face(3 * i, 3 * i + 1, 3 * i + 2)).ToArray());
        // The 0.001 tolerance welds the coinciding corners back together before the hole is
        // capped.
        var repaired = CreatorMeshRepair.TryRepair(soup, 0.001f)!;
        Assert.True(repaired.Changed && repaired.Closed);
        Assert.True(Closed(repaired.Mesh));
        // The absolute value is taken because the capped mesh may come out inward-wound, which
        // makes Volume negative.
        Assert.Equal(1000, Math.Abs(Volume(repaired.Mesh)), 3);
    }

    [Fact]
    public void SculptStrokeMovesOnlyVerticesInsideRadius()
    {
        // Splitting twice gives each cube face 16 triangles, so the top face has interior vertices
        // for the stroke to reach.
        var mesh = CreatorSubdivision.Split(CreatorSubdivision.Split(TestMeshes.Cube(10)));
        var center = new Vector3(5, 5, 10);
        const float radius = 3;
        var stroke = new CreatorVertexStroke(mesh.Vertices, center, radius, false);
        var positions = stroke.CreateBuffer();
        // The field is computed from the unmoved vertices and applied at strength 1 into the
        // separate buffer, leaving mesh.Vertices unchanged for comparison.
        stroke.ApplyField(positions, CreatorSculpt.Field(mesh.Vertices, mesh.Faces, false), 1);
        Assert.True(stroke.AffectedCount > 0);
        for (int i = 0; i < positions.Length; i++)
        {
            // The boundary is strict: a vertex exactly 3 mm from the centre counts as outside and
            // must stay where it was.
            bool inside = Vector3.Distance(mesh.Vertices[i], center) < radius;
            Assert.Equal(!inside, positions[i] == mesh.Vertices[i]);
            // The stroke sits on the top face at Z 10, so every moved vertex must have risen above
            // it.
            if (inside) Assert.True(positions[i].Z > 10);
        }
    }
}

/// <summary>
/// Round-trips a cube through the YDD export and reads an edited vertex back.
/// </summary>
public class CreatorYddTests
{
    [Fact]
    public void YddExportReadsBackAndKeepsAnEditedVertex()
    {
        var cube = TestMeshes.Cube(20);
        var document = new CreatorYddDocument(CreatorYddExport.Create(cube, "wuerfel"));
        // Every face is written with its own three vertices.
        Assert.Equal(cube.Faces.Length, document.Preview.Faces.Length);
        Assert.Equal(3 * cube.Faces.Length, document.Preview.Vertices.Length);
        Assert.Equal(cube.Bounds(), document.Preview.Bounds());
        // The preview array is copied so the edit does not change document.Preview before the
        // export is compared.
        var moved = (System.Numerics.Vector3[])document.Preview.Vertices.Clone();
        moved[0] += new System.Numerics.Vector3(0, 0, 5);
        var edited = new CreatorYddDocument(document.Export(moved));
        Assert.Equal(moved[0], edited.Preview.Vertices[0]);
    }
}
