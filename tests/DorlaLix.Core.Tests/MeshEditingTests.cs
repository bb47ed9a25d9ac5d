using System.Numerics;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>Import, cut, split, repair, colour cleanup, arrange and STL export as the window's edit handlers call them.</summary>
public class MeshEditingTests
{
    static readonly uint[] Palette8 = [0x7DB546, 0x202020, 0xF2F2F2, 0xD84135, 0x347BC9, 0xEBC443, 0x985B38, 0xA765C8];

    static Mesh Join(Mesh a, Mesh b)
        => new([.. a.Vertices, .. b.Vertices], [.. a.Faces, .. b.Faces.Select(f => new Face(f.A + a.Vertices.Length, f.B + a.Vertices.Length, f.C + a.Vertices.Length))]);

    /// <summary>A face in the middle of a 10 mm cube's top, all of whose neighbours lie on the top as well.</summary>
    static int TopCentreFace(Mesh m) => Enumerable.Range(0, m.Faces.Length).First(i =>
    {
        var f = m.Faces[i];
        var c = (m.Vertices[f.A] + m.Vertices[f.B] + m.Vertices[f.C]) / 3;
        return c.Z == 10 && Vector2.Distance(new(c.X, c.Y), new(5, 5)) < 2;
    });

    static float Area(Mesh m, Face f) => Vector3.Cross(m.Vertices[f.B] - m.Vertices[f.A], m.Vertices[f.C] - m.Vertices[f.A]).Length() / 2;

    [Fact]
    public void ImportedTwoColour3mfKeepsItsColoursThroughThePalette()
    {
        string path = TestMeshes.TempFile(".3mf");
        try
        {
            // Red is palette slot 3, pure blue is far from every slot.
            int[] faceColor = Enumerable.Range(0, 12).Select(i => i < 4 ? 1 : 0).ToArray();
            TestMeshes.WriteColored3mf(path, TestMeshes.Cube(10), [0xD84135, 0x0000FF], faceColor);
            var part = Assert.Single(ModelLoader.LoadObjectsWithColors(path, fallbackPalette: Palette8));
            // The window's automatic match takes a near colour to its slot and sends a far one to the dialog.
            Assert.Equal(3, ImportColorMatch.Nearest(0xD84137, Palette8));
            Assert.True(ImportColorMatch.Distance(0xD84137, Palette8[3]) < ImportColorMatch.AutomaticTolerance);
            Assert.True(ImportColorMatch.Distance(0x0000FF, Palette8[ImportColorMatch.Nearest(0x0000FF, Palette8)]) > ImportColorMatch.AutomaticTolerance);

            // Red reuses its slot; slots 3 and 4 are in use, so blue takes the first free slot and no used colour is overwritten.
            var mapping = ImportPalette.Map(part.FaceColors, Palette8, [3, 4]);
            Assert.False(mapping.Approximated);
            Assert.Equal(Palette8.Where((_, i) => i != 0), mapping.Palette.Where((_, i) => i != 0));
            for (int i = 0; i < 12; i++) Assert.Equal(part.FaceColors[i], mapping.Palette[mapping.Slots[i]]);

            // With every slot taken, the nearest colour stands in and the mapping says so.
            var full = ImportPalette.Map(part.FaceColors, Palette8, Enumerable.Range(0, 8).Select(i => (byte)i));
            Assert.True(full.Approximated);
            Assert.Equal(Palette8, full.Palette);
            Assert.Equal(4, full.Slots[0]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void CutGivesTwoClosedCappedPartsAndRefusesAMissedPlane()
    {
        var cube = TestMeshes.Cube(10);
        var result = MeshParts.TryCut(cube, new byte[12], Vector3.UnitZ, 4, 5);
        Assert.Null(result.Error);
        Assert.Equal(2, result.Parts!.Length);
        Assert.Equal((Vector3.Zero, new Vector3(10, 10, 4)), result.Parts[0].Mesh.Bounds());
        Assert.Equal((new Vector3(0, 0, 4), new Vector3(10)), result.Parts[1].Mesh.Bounds());
        foreach (var part in result.Parts)
        {
            Assert.True(MeshTopologyRepair.Inspect(part.Mesh).Closed);
            // The cap lies on the plane, covers the whole section and carries the chosen slot.
            var cap = part.Mesh.Faces.Where((f, i) => part.Colors[i] == 5).ToArray();
            Assert.All(cap, f => Assert.Equal(4f, part.Mesh.Vertices[f.A].Z));
            Assert.Equal(100f, cap.Sum(f => Area(part.Mesh, f)), 3);
        }

        var missed = MeshParts.TryCut(cube, new byte[12], Vector3.UnitZ, 20, 5);
        Assert.Null(missed.Parts);
        Assert.NotNull(missed.Error);
    }

    [Fact]
    public void SplitSeparatesTwoDisjointCubesWithTheirColours()
    {
        var mesh = Join(TestMeshes.Cube(10), TestMeshes.Cube(5, 20, 20));
        byte[] colors = [.. Enumerable.Repeat((byte)1, 12), .. Enumerable.Repeat((byte)6, 12)];
        var parts = MeshParts.Split(mesh, colors).OrderBy(p => p.Mesh.Bounds().Min.X).ToArray();
        Assert.Equal(2, parts.Length);
        Assert.Equal((Vector3.Zero, new Vector3(10)), parts[0].Mesh.Bounds());
        Assert.Equal((new Vector3(20, 20, 0), new Vector3(25, 25, 5)), parts[1].Mesh.Bounds());
        Assert.All(parts, p => Assert.Equal(12, p.Mesh.Faces.Length));
        Assert.All(parts[0].Colors, c => Assert.Equal(1, c));
        Assert.All(parts[1].Colors, c => Assert.Equal(6, c));
    }

    [Fact]
    public void RepairClosesACubeWithAMissingFace()
    {
        // A small hole is fanned directly; in a fine 10 mm mesh the faces around the hole are rebuilt.
        var fine = PaintMeshRefinement.Refine(TestMeshes.Cube(10), new byte[12], 1).Mesh;
        foreach (var (cube, hole) in new[] { (TestMeshes.Cube(0.5f), 3), (fine, TopCentreFace(fine)) })
        {
            var open = cube with { Faces = cube.Faces.Where((_, i) => i != hole).ToArray() };
            var result = MeshTopologyRepair.Repair(open, Enumerable.Repeat((byte)2, open.Faces.Length).ToArray());
            Assert.Equal(3, result.Before.Open);
            Assert.True(result.After.Closed);
            Assert.All(result.Colors, c => Assert.Equal(2, c));
            Assert.True(MeshGeometryCheck.Inspect(result.Mesh)!.Passed);
            Assert.Equal(cube.Bounds(), result.Mesh.Bounds());
        }
        // A cube with one face flipped comes back closed and facing outward, whichever face it was.
        foreach (var flipped in new[] { 0, 5 })
        {
            var cube = TestMeshes.Cube(20);
            var faces = cube.Faces.Select((f, i) => i == flipped ? new Face(f.A, f.C, f.B) : f).ToArray();
            var result = MeshTopologyRepair.Repair(cube with { Faces = faces }, new byte[faces.Length]);
            Assert.True(result.After.Closed);
            var v = result.Mesh.Vertices;
            Assert.Equal(8000, result.Mesh.Faces.Sum(f => Vector3.Dot(v[f.A], Vector3.Cross(v[f.B], v[f.C])) / 6.0), 3);
        }
    }

    [Fact]
    public void ColourCleanupRemovesAOneFaceIsland()
    {
        var (mesh, colors) = PaintMeshRefinement.Refine(TestMeshes.Cube(10), new byte[12], 2);
        colors[TopCentreFace(mesh)] = 3;
        var result = new ColorCleanupPipeline(mesh).Run(colors, 0, 3, protectDetails: false);
        Assert.Equal(1, result.IslandFaces);
        Assert.Equal(1, result.Changed);
        Assert.All(result.Colors, c => Assert.Equal(0, c));
    }

    [Fact]
    public void ArrangePlacesTwoObjectsApartOnTheBed()
    {
        var profile = Profiles.Defaults[1];
        var placed = MeshEditing.Arrange([TestMeshes.Cube(40), TestMeshes.Cube(40)], profile);
        Assert.Equal(2, placed.Length);
        var (a, b) = (placed[0].Bounds(), placed[1].Bounds());
        Assert.All(placed, m => Assert.True(BedPlacement.Fits(m, profile)));
        Assert.Equal(new Vector3(40), a.Max - a.Min);
        Assert.Equal(new Vector3(40), b.Max - b.Min);
        // At least the 3 mm gap apart on one axis.
        Assert.True(b.Min.X >= a.Max.X + 3 || a.Min.X >= b.Max.X + 3 || b.Min.Y >= a.Max.Y + 3 || a.Min.Y >= b.Max.Y + 3);

        Assert.Throws<InvalidOperationException>(() => MeshEditing.Arrange([TestMeshes.Cube(150), TestMeshes.Cube(150)], profile));
    }

    [Fact]
    public void ExportedStlReloadsThroughTheLoader()
    {
        string path = TestMeshes.TempFile(".stl");
        try
        {
            var cubes = new[] { TestMeshes.Cube(10), TestMeshes.Cube(5, 20, 20) };
            StlWriter.Save(path, cubes);
            var loaded = ModelLoader.Load(path);
            Assert.Equal(24, loaded.Faces.Length);
            Assert.Equal(16, loaded.Vertices.Length);
            Assert.Equal((Vector3.Zero, new Vector3(25, 25, 10)), loaded.Bounds());
            var parts = MeshParts.Split(loaded, new byte[24]);
            Assert.Equal(2, parts.Length);
            Assert.All(parts, p => Assert.True(MeshTopologyRepair.Inspect(p.Mesh).Closed));
        }
        finally { File.Delete(path); }
    }
}
