/*
 * Drives the resin pipeline on a small 160 × 120 pixel screen profile. ResinSliceEngine plans or
 * builds a job from meshes, and the job keeps a manifest plus a zip archive with one PNG mask per
 * layer. ResinPhotonZeroExport reads masks back and writes the pw0 file, and the planned layout is
 * edited, captured, restored and sliced again. Masks are compared through their per-row runs and
 * their lit pixel counts. Each job owns an archive, so every one is disposed with using.
 */
using System.IO.Compression;
using System.Numerics;
using System.Text;
using System.Text.Json;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>Resin slicing, export, supports, hollowing and orientation, as the window calls them.</summary>
public class ResinTests
{
    // 40 × 30 mm on 160 × 120 pixels: 4 pixels per millimetre, 0.1 mm layers.
    private static readonly PrinterProfile Small = new("Test-Resin", PrintTechnology.Resin, 40, 30, 60) { ResinScreen = new ResinScreenProfile(160, 120) };
    /// <summary>
    /// A 0.1 mm layer gives ten layers per millimetre of height; every other setting keeps its
    /// record default.
    /// </summary>
    private static readonly ResinPrintSettings Plain = new(Layer: 0.1);

    /// <summary>
    /// A pixel is lit when some run in its row has Start ≤ x &lt; End, so End is exclusive.
    /// </summary>
    private static bool Lit(ResinRasterMask mask, int x, int y) => mask.Rows[y].Any(s => s.Start <= x && x < s.End);
    /// <summary>
    /// Total lit pixels over all layers, used to compare two slices of the same meshes.
    /// </summary>
    private static long Pixels(ResinSliceJob job) => job.Manifest.Layers.Sum(l => l.Pixels);

    [Fact]
    public void CubeSlicesToOneMaskPerLayer_AndExportedZipReopensWithSameLayers()
    {
        var result = ResinSliceEngine.TryBuild([TestMeshes.Cube(10, 15, 10)], Small, Plain);
        Assert.Null(result.Failure);
        using var job = result.Job;
        var m = job.Manifest;
        Assert.Equal(100, m.Layers.Length);
        // 10 × 10 mm is exactly 40 × 40 pixels, so 100 layers of 0.1 mm hold 1 ml.
        Assert.Equal(1.0, m.ResinMl, 6);
        // Expected time traced: 5 × 25 = 125, 95 × 2.5 = 237.5, and each of the 100 layers adds 5
        // + 5·60/150 + 1 = 8, so 800; the total is 1162.5 s.
        Assert.Equal(5 * 25 + 95 * 2.5 + 100 * (5 + 5 * 60 / 150.0 + 1), m.Seconds, 6);
        using (var zip = ZipFile.OpenRead(job.ArchivePath))
        {
            Assert.Equal(100, zip.Entries.Count(e => e.FullName.StartsWith("layers/") && e.FullName.EndsWith(".png")));
            Assert.NotNull(zip.GetEntry("manifest.json"));
        }
        // Cube X 15–25 → columns 60–99; Y 10–20 → rows 40–79 (rows count from the far edge).
        var mask = ResinPhotonZeroExport.ReadMask(new MemoryStream(job.ReadLayer(50)), 160, 120);
        // Layer 50 is mid-height, and the cube covers 40 × 40 = 1600 pixels there.
        Assert.Equal(1600, mask.Pixels);
        // The corners (60, 40) and (99, 79) are inside, while column 59 and row 39 lie one step
        // beyond the left and far edges.
        Assert.True(Lit(mask, 60, 40) && Lit(mask, 99, 79) && !Lit(mask, 59, 60) && !Lit(mask, 80, 39));
        // With this screen profile the job carries no object thumbnail, unlike the pw0 test below.
        Assert.Null(job.ObjectThumbnail);

        var path = TestMeshes.TempFile(".zip");
        try
        {
            job.Save(path);
            using var zip = ZipFile.OpenRead(path);
            ResinSliceManifest reopened;
            // The manifest is read from the saved copy, not from job.Manifest, so the check covers
            // what Save wrote.
            using (var s = zip.GetEntry("manifest.json")!.Open()) reopened = JsonSerializer.Deserialize<ResinSliceManifest>(s)!;
            Assert.Equal(m.Layers.Length, reopened.Layers.Length);
            for (int i = 0; i < reopened.Layers.Length; i++)
            {
                // LayerEntry names each layer's archive entry, and each mask's pixel count must
                // match its manifest layer.
                using var s = zip.GetEntry(ResinSliceJob.LayerEntry(i))!.Open();
                Assert.Equal(reopened.Layers[i].Pixels, ResinPhotonZeroExport.ReadMask(s, 160, 120).Pixels);
            }
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PhotonZeroExportWritesPw0WithThumbnail_AndRefusesOtherScreens()
    {
        var zero = PrinterProfileCatalog.Templates.First(p => p.Name == "Anycubic Photon Zero");
        // With supports and raft off, only the 5 mm cube is sliced, which gives the 50 layers the
        // table check below expects.
        var settings = ResinProcessPresets.For(zero).Settings with { Layer = 0.1, SupportsEnabled = false, RaftEnabled = false };
        using var job = ResinSliceEngine.Build([TestMeshes.Cube(5, 40, 20)], zero, settings);
        var thumb = job.ObjectThumbnail!;
        // One 16-bit value per thumbnail pixel, 224 × 168 of them; more than two distinct values
        // shows it is not a flat fill.
        Assert.Equal(224 * 168, thumb.Length);
        Assert.True(thumb.Distinct().Count() > 2);
        var path = TestMeshes.TempFile(".pw0");
        try
        {
            ResinPhotonZeroExport.Save(job, path);
            var bytes = File.ReadAllBytes(path);
            Assert.Equal("ANYCUBIC", Encoding.ASCII.GetString(bytes, 0, 8));
            // Header 48 + 96 bytes, then the preview section's 28 bytes before the pixels.
            int pixels = 144 + 28, table = pixels + thumb.Length * 2;
            Assert.Equal(thumb, Enumerable.Range(0, thumb.Length).Select(i => BitConverter.ToUInt16(bytes, pixels + 2 * i)).ToArray());
            Assert.Equal("LAYERDEF", Encoding.ASCII.GetString(bytes, table, 8));
            // The int 16 bytes into the table must be 50, the layer count of a 5 mm cube at 0.1
            // mm.
            Assert.Equal(50, BitConverter.ToInt32(bytes, table + 16));
        }
        finally { File.Delete(path); }

        using var other = ResinSliceEngine.Build([TestMeshes.Cube(5, 15, 10)], Small, Plain);
        var refused = TestMeshes.TempFile(".pw0");
        // The small test screen is refused before any file is created.
        Assert.Throws<InvalidOperationException>(() => ResinPhotonZeroExport.Save(other, refused));
        Assert.False(File.Exists(refused));
    }

    [Fact]
    public void OverhangGetsSupports_AndPrintViewEditsKeepThemValidAndChangeMasks()
    {
        // ModelLift raises the model, so layer indices below are offset by LiftLayers(s).
        var s = Plain with { SupportsEnabled = true, ModelLift = 1 };
        // A 4 × 4 mm pillar 6 mm high carrying a 12 × 12 × 2 mm slab.
        Mesh[] meshes = [TestMeshes.Box(new(18, 13, 0), new(22, 17, 6)), TestMeshes.Box(new(14, 9, 6), new(26, 21, 8))];
        var layout = ResinSliceEngine.TryPlan(meshes, Small, s).Layout!;
        // Column tops are layer indices: the slab's underside at 6 mm is layer 60, so the last
        // layer under it is the lift plus 59.
        int slabTop = ResinMaskPreparation.LiftLayers(s) + 60 - 1;
        // under is the leftmost column ending just below the slab, and foot is the first column
        // whose top is lower.
        var under = layout.Columns.Where(c => c.Top == slabTop).OrderBy(c => c.X).First();
        var foot = layout.Columns.First(c => c.Top < slabTop);

        // Move (TryAdd replacing the selection), as PickResinPreparation does in Move mode.
        var (x, y) = layout.World(under);
        // Passing the selected column makes TryAdd place the new one 1 mm along X and drop the old
        // one, so the new column ends up last in the list.
        Assert.True(layout.TryAdd(x + 1, y, out var error, under, diameter: .8), error);
        var moved = layout.Columns.Last();
        Assert.DoesNotContain(under, layout.Columns);
        var masks = layout.Render().Masks;
        // Two layers below the top, the new position is lit and the old one is dark.
        Assert.True(Lit(masks[slabTop - 2], moved.X, moved.Y) && !Lit(masks[slabTop - 2], under.X, under.Y));
        // Resize grows the shaft; removing the foot column drops its pixels.
        long before = masks.Sum(m => m.Pixels);
        Assert.True(layout.TryResize(moved, 1.2, out error), error);
        // The column is looked up again by X, Y and Top because its Diameter, part of its value,
        // has changed.
        Assert.Equal(1.2, layout.Columns.First(v => v.X == moved.X && v.Y == moved.Y && v.Top == moved.Top).Diameter);
        long resized = layout.Render().Masks.Sum(m => m.Pixels);
        Assert.True(resized > before);
        Assert.True(layout.Remove(foot));
        Assert.True(layout.Render().Masks.Sum(m => m.Pixels) < resized);

        // A fresh plan accepts the edited columns and braces, and the slice prints them.
        var fresh = ResinSliceEngine.TryPlan(meshes, Small, s).Layout!;
        // Capture and restore carry the edited columns and braces over, so the fresh layout ends
        // with an equal column list.
        fresh.RestoreProjectPreparation(layout.CaptureProjectPreparation());
        Assert.Equal(layout.Columns, fresh.Columns);
        using var job = ResinSliceEngine.Build(meshes, Small, s);
        // Build without a layout plans its own supports, while passing layout slices the edited
        // columns, so the pixel totals differ.
        var edited = ResinSliceEngine.TryBuild(meshes, Small, s, layout: layout);
        using var editedJob = edited.Job;
        Assert.Equal(layout.Columns.Count, editedJob.Manifest.GeneratedSupports);
        Assert.NotEqual(Pixels(job), Pixels(editedJob));
    }

    [Fact]
    public void HollowingChangesMasks_AndSuggestedDrainHolesClearDrainageReview()
    {
        var s = Plain with { HollowEnabled = true, WallThickness = 1 };
        Mesh[] meshes = [TestMeshes.Cube(12, 14, 9)];
        using var solid = ResinSliceEngine.Build(meshes, Small, s with { HollowEnabled = false });
        var layout = ResinSliceEngine.TryPlan(meshes, Small, s).Layout!;
        using var hollow = ResinSliceEngine.TryBuild(meshes, Small, s, layout: layout).Job;
        // A hollow part with no drain holes is flagged for review, and it has fewer pixels than
        // the solid one.
        Assert.True(hollow.Manifest.RequiresDrainageReview);
        Assert.True(Pixels(hollow) < Pixels(solid));

        // As ResinSuggestDrain_Click and ResinApplyDrain_Click: the suggestion replaces the layout.
        var drained = layout.SuggestDrainage(2);
        Assert.Empty(layout.DrainHoles);
        Assert.NotEmpty(drained.DrainHoles);
        using var job = ResinSliceEngine.TryBuild(meshes, Small, s, layout: drained).Job;
        Assert.False(job.Manifest.RequiresDrainageReview);
        Assert.Equal(drained.DrainHoles.Count, job.Manifest.DrainHoleCount);
        // The holes cut away more material, so the drained slice has fewer pixels than the hollow
        // one.
        Assert.True(Pixels(job) < Pixels(hollow));
    }

    [Fact]
    public void OrientationPlannerTiltsFlatPlateIntoFreeSpace_OrReturnsNull()
    {
        var s = Plain with { SupportsEnabled = true, RaftEnabled = true };
        var plate = TestMeshes.Box(new(0, 0, 0), new(20, 16, 2));
        (Vector3 Min, Vector3 Max)[] occupied = [(new(0, 0, 0), new(20, 30, 10))];
        var result = ResinOrientationPlanner.Find(plate, Small, s, occupied);
        Assert.NotNull(result);
        var (lo, hi) = result.Mesh.Bounds();
        // The placed plate must lie right of the occupied box, inside the raft margin on the other
        // sides, and on Z = 0 within 1e-4.
        Assert.True(lo.X >= occupied[0].Max.X && lo.Y >= s.RaftMargin && hi.X <= Small.Width - s.RaftMargin && hi.Y <= Small.Depth - s.RaftMargin && Math.Abs(lo.Z) < 1e-4);
        // Ignoring Z, the rotation must be non-zero, so the plate is tilted about X or Y.
        Assert.NotEqual(Vector3.Zero, result.Rotation with { Z = 0 });
        var (tlo, thi) = MeshEditing.Transform(plate, Vector3.Zero, result.Rotation, Vector3.One).Bounds();
        // Rotating the original plate alone gives the same extents, so placement only moved it.
        Assert.True(Vector3.Distance(thi - tlo, hi - lo) < 1e-3);
        // The sliced job accepts the placement.
        Assert.Null(ResinSliceEngine.TryPlan([result.Mesh], Small, s).Failure);

        // An occupied 40 × 30 box fills the whole bed, so Find returns null.
        Assert.Null(ResinOrientationPlanner.Find(plate, Small, s, [(new(0, 0, 0), new(40, 30, 10))]));
    }
}
