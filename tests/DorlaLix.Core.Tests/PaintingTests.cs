using System.Numerics;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>Surface fill, band, magic wand, fine brush and paint refinement as the window's paint handlers call them.</summary>
public class PaintingTests
{
    // TestMeshes.Box lists the top (z = max) as faces 2 and 3.
    static readonly int[] Top = [2, 3];

    static int[] Painted(byte[] colors, byte slot) => Enumerable.Range(0, colors.Length).Where(i => colors[i] == slot).ToArray();

    static float Area(Mesh m, Face f) => Vector3.Cross(m.Vertices[f.B] - m.Vertices[f.A], m.Vertices[f.C] - m.Vertices[f.A]).Length() / 2;

    static Vector3 Normal(Mesh m, Face f) => Vector3.Normalize(Vector3.Cross(m.Vertices[f.B] - m.Vertices[f.A], m.Vertices[f.C] - m.Vertices[f.A]));

    static Vector3 Centre(Mesh m, Face f) => (m.Vertices[f.A] + m.Vertices[f.B] + m.Vertices[f.C]) / 3;

    [Fact]
    public void SurfaceFillStopsAtTheAngleLimitAndTheSourceColour()
    {
        var cube = TestMeshes.Cube(10);
        var top = cube.Faces[2];
        int hit = PaintTopology.For(cube).FindFace(top.C, top.A, top.B);
        Assert.Equal(2, hit);
        // Surface mode: the sides stand at 90° to the clicked top.
        Assert.Equal(Top, Painted(RegionPainting.Paint(cube, new byte[12], new(5, 5, 10), 4, 0, 30, hit), 4));
        // Part fill within 90° reaches every face of the part's colour, and no face of another colour.
        var colors = Enumerable.Range(0, 12).Select(i => (byte)(i is 0 or 1 ? 6 : 0)).ToArray();
        Assert.Equal(Enumerable.Range(2, 10), Painted(RegionPainting.Paint(cube, colors, new(5, 5, 10), 4, 2, 90, hit), 4));
        Assert.Throws<ArgumentException>(() => RegionPainting.Paint(cube, new byte[12], new(5, 5, 10), 4, 0, 30, -1));
    }

    [Fact]
    public void BandPaintsOnlyBetweenItsPlanes()
    {
        var cube = TestMeshes.Cube(10);
        var (mesh, colors) = PlanePainting.Paint(cube, new byte[12], 5, 2, 3);
        float band = 0;
        for (int i = 0; i < mesh.Faces.Length; i++)
        {
            var z = new[] { mesh.Faces[i].A, mesh.Faces[i].B, mesh.Faces[i].C }.Select(v => mesh.Vertices[v].Z).ToArray();
            if (colors[i] == 3) { Assert.All(z, v => Assert.InRange(v, 4f, 6f)); band += Area(mesh, mesh.Faces[i]); }
            else Assert.True(z.All(v => v <= 4) || z.All(v => v >= 6));
        }
        // The four 10 mm sides over 2 mm height.
        Assert.Equal(80, band, 3);
        Assert.True(MeshTopologyRepair.Inspect(mesh).Closed);
        // Painting a band in the colour it already has leaves the model as it was.
        Assert.Same(cube, PlanePainting.Paint(cube, new byte[12], 5, 2, 0).Mesh);
    }

    [Fact]
    public void MagicWandSelectsTheFlatTopOnly()
    {
        var cube = TestMeshes.Cube(10);
        foreach (double sensitivity in new[] { 0.0, 100.0 })
        {
            var selected = ShapeWand.Select(cube, 2, sensitivity);
            Assert.Equal(Top, Enumerable.Range(0, 12).Where(i => selected[i]));
        }
    }

    [Fact]
    public void BrushPaintsAroundTheStrokeOnTheStrokeSideOnly()
    {
        var cube = TestMeshes.Cube(10);
        var centre = new Vector3(5, 5, 10);
        var brush = new AdaptiveBrush(cube, new byte[12], 2, 1, 60, extraFaceBudget: 500_000);
        var result = brush.Apply([new SmoothBrushSample(centre, Vector3.UnitZ, 2)])!;
        Assert.True(result.Mesh.Faces.Length > 12);
        float painted = 0;
        for (int i = 0; i < result.Mesh.Faces.Length; i++)
        {
            var f = result.Mesh.Faces[i];
            float distance = Vector3.Distance(Centre(result.Mesh, f), centre);
            if (result.Colors[i] == 1)
            {
                Assert.Equal(10f, result.Mesh.Vertices[f.A].Z);
                Assert.True(distance <= 2 + result.TargetEdge);
                painted += Area(result.Mesh, f);
            }
            else Assert.True(distance >= 2 - result.TargetEdge);
            // Every output face remembers the original face it was cut from.
            Assert.True(Vector3.Dot(Normal(result.Mesh, f), Normal(cube, cube.Faces[result.RootFaces[i]])) > 0.999f);
        }
        Assert.InRange(painted, MathF.PI * 4 * 0.9f, MathF.PI * 4 * 1.1f);
        Assert.True(MeshTopologyRepair.Inspect(result.Mesh).Closed);
        // A stroke in the colour the faces already have changes nothing.
        Assert.Null(new AdaptiveBrush(cube, new byte[12], 2, 0, 60).Apply([new SmoothBrushSample(centre, Vector3.UnitZ, 2)]));
    }

    [Fact]
    public void RefinementKeepsColoursWhileSplittingEdges()
    {
        var cube = TestMeshes.Cube(10);
        var colors = Enumerable.Range(0, 12).Select(i => (byte)(i % 8)).ToArray();
        var (mesh, refined) = PaintMeshRefinement.Refine(cube, colors, 3);
        Assert.True(mesh.Faces.Length > 12);
        Assert.All(mesh.Faces, f => Assert.True(new[] { (f.A, f.B), (f.B, f.C), (f.C, f.A) }.All(e => Vector3.Distance(mesh.Vertices[e.Item1], mesh.Vertices[e.Item2]) <= 3)));
        Assert.True(MeshTopologyRepair.Inspect(mesh).Closed);
        // Each colour covers the same area as before.
        for (byte c = 0; c < 8; c++)
            Assert.Equal(cube.Faces.Where((_, i) => colors[i] == c).Sum(f => Area(cube, f)), mesh.Faces.Where((_, i) => refined[i] == c).Sum(f => Area(mesh, f)), 2);
        // The face limit returns the last finished pass rather than a partial one.
        Assert.Same(cube, PaintMeshRefinement.Refine(cube, colors, 3, limit: 40).Mesh);
    }
}
