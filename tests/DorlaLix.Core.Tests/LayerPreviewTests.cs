using System.Numerics;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>The window's quick layer preview: one layer's cut, walls, skin, infill and supports, called as PreviewLayer calls them.</summary>
public class LayerPreviewTests
{
    [Fact]
    public void CubeLayerShowsWallsInfillAndSkinInsideItsOutline()
    {
        Mesh[] meshes = [TestMeshes.Cube(20)];
        var settings = new PrintSettings().Effective();
        const double top = 20; const int total = 100;
        (LayerSegment[] Cut, LayerWallResult Walls, LayerSkinResult Skin, LayerInfillResult Infill) Layer(int index)
        {
            var z = (index - 1) * settings.Layer + settings.Layer * .5;
            var cut = LayerContours.Intersect(meshes, z)!;
            return (cut, LayerWalls.Build(cut, settings.Nozzle, settings.WallLoops),
                LayerSkin.Build(meshes, cut, index, total, top, settings),
                LayerInfill.Build(meshes, cut, index, total, top, settings));
        }
        bool Inside(Vector2 p, float inset) => p.X >= inset && p.X <= 20 - inset && p.Y >= inset && p.Y <= 20 - inset;

        var middle = Layer(50);
        Assert.NotEmpty(middle.Cut);
        Assert.Equal(1, middle.Walls.Contours);
        Assert.Equal(new[] { 0, 1 }, middle.Walls.Paths.Select(p => p.Index).Distinct().Order());
        Assert.All(middle.Walls.Paths.SelectMany(p => p.Points), p => Assert.True(Inside(p, 0.1f)));
        // A plain square is offset exactly: the outer wall's corners lie half a nozzle inside.
        Assert.All(middle.Walls.Paths.Where(p => p.Index == 0).SelectMany(p => p.Points),
            p => Assert.True(Math.Abs(Math.Min(p.X, 20 - p.X) - 0.2) < 1e-3 && Math.Abs(Math.Min(p.Y, 20 - p.Y) - 0.2) < 1e-3));
        Assert.NotEmpty(middle.Infill.Paths);
        Assert.All(middle.Infill.Paths, s => Assert.True(Inside(s.A, 0.5f) && Inside(s.B, 0.5f)));
        Assert.Empty(middle.Skin.Paths);

        var bottom = Layer(1);
        Assert.NotEmpty(bottom.Skin.Paths);
        Assert.All(bottom.Skin.Paths, p => Assert.True(p.Bottom && Inside(p.A, 0.5f) && Inside(p.B, 0.5f)));
        // Supports: none under a cube standing on the bed, strokes under a plate floating at 5 mm.
        var supported = settings with { Supports = "Automatisch" };
        Assert.Empty(LayerSupports.Build(meshes, 50, total, top, supported).Paths);
        var held = LayerSupports.Build([TestMeshes.Box(new(0, 0, 5), new(10, 10, 7))], 10, 35, 7, supported).Paths;
        Assert.NotEmpty(held);
        Assert.All(held, s => Assert.True(s.A.X > -1.3 && s.B.X < 11.3 && s.A.Y > -1.3 && s.B.Y < 11.3));
    }
}
