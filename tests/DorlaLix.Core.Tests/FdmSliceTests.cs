/*
 * Runs the FDM slicer and the machine-code writer on small test meshes. The shared Slice helper
 * prepares one painted mesh and slices it on the CPU for the Kobra profile. Gcode renders a job to
 * text for assertions. Calibration towers go through FdmCalibration.Slice instead. The PETG
 * temperature tower is sliced lazily once and shared by two tests.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>FDM slicing as the window runs it: SliceAsync's pass chain and the machine writer.</summary>
public class FdmSliceTests
{
    /// <summary>
    /// The Kobra profile is internal so the calibration tests in the other test classes can slice
    /// and validate against the same printer.
    /// </summary>
    internal static readonly PrinterProfile Kobra = Profiles.Defaults[0];
    /// <summary>
    /// Eight colours: the purge plan's transition table is indexed from·8+to, which relies on this
    /// length.
    /// </summary>
    private static readonly uint[] Palette = [0xF2F2F2, 0x202020, 0xD84135, 0x347BC9, 0xEBC443, 0x985B38, 0xA765C8, 0x7DB546];

    /// <summary>
    /// PreferGpu = false keeps slicing on the CPU, so results do not depend on the test machine's
    /// GPU. The per-face colour bytes go through FdmModel.Prepare before slicing.
    /// </summary>
    private static async Task<FdmJob> Slice(Mesh mesh, byte[] colors, PrintSettings settings, FdmPurgeMatrix? matrix = null, FdmTowerPlacement? tower = null)
    {
        using var compute = new HybridComputeBackend { PreferGpu = false };
        return (await compute.SliceAsync(FdmModel.Prepare([(mesh, colors)], settings), settings, settings, Palette, default, matrix, tower, null, null, Kobra))!;
    }

    /// <summary>
    /// The job is written to a string with the Kobra profile so that tests can search the G-code
    /// text.
    /// </summary>
    internal static string Gcode(FdmJob job) { var w = new StringWriter(); FdmMachineWriter.Write(w, job, Kobra); return w.ToString(); }

    [Fact]
    public async Task OneColourCubeGivesMachineCodeOnKobraAndPreviewFileElsewhere()
    {
        var cube = TestMeshes.Cube(20, 100, 100);
        var job = await Slice(cube, new byte[cube.Faces.Length], new PrintSettings());

        Assert.True(job.Complete);
        // A 20 mm cube at 0.2 mm layers gives 100 layers; layer i tops out at 0.2·(i+1), from 0.2
        // to 20.0.
        Assert.Equal(100, job.Layers.Length);
        Assert.All(job.Layers, (l, i) => Assert.Equal(0.2 * (i + 1), l.Z, 6));
        Assert.Null(FdmMachineWriter.Validate(job, Kobra));
        // Seam "Rückseite": every closed outer wall above the first layer starts at its back.
        Assert.All(job.Layers.Skip(1).SelectMany(l => l.Paths).Where(p => p.Kind == FdmPathKind.Outer && p.Points[0] == p.Points[^1]),
            p => Assert.True(p.Points[0].Y >= p.Points.Max(q => q.Y) - 0.001f));

        string gcode = Gcode(job);
        var code = FdmMachineCode.Default(Kobra);
        // The bed and nozzle temperatures in the start block come from the default PrintSettings.
        Assert.Contains("; BEGIN START G-CODE\nG9111 bedTemp=60 extruderTemp=210\n", gcode);
        Assert.Contains(code.End.Split('\n')[^1], gcode[gcode.IndexOf("; BEGIN END G-CODE", StringComparison.Ordinal)..]);
        // Layer markers must appear once each, numbered 0 to 99 in order.
        Assert.Equal(Enumerable.Range(0, 100).Select(i => $";LAYER:{i}"), Regex.Matches(gcode, ";LAYER:\\d+").Select(m => m.Value));
        // Progress reporting starts at P0 on the first M73 line and ends with P100 R0 just before
        // the closing marker.
        Assert.StartsWith("M73 P0 R", gcode.Split('\n').First(l => l.StartsWith("M73", StringComparison.Ordinal)));
        Assert.Contains("M73 P100 R0\n; END DorlaLix", gcode);

        var generic = Profiles.Defaults[1];
        // The second default profile has no machine profile, so Validate returns this message
        // instead of null. Such jobs can only be written as an offline preview.
        Assert.Equal("Maschinenprofil für den G-Code fehlt (derzeit Kobra 3 Max).", FdmMachineWriter.Validate(job, generic));
        string file = TestMeshes.TempFile(".gcode");
        try
        {
            using (var writer = File.CreateText(file)) FdmSliceJob.WritePreviewGcode(writer, job);
            string preview = File.ReadAllText(file);
            Assert.StartsWith("; DorlaLix 2.0 - OFFLINE PREVIEW ONLY - DO NOT PRINT", preview);
            Assert.Contains(";LAYER:99\n", preview);
            Assert.EndsWith("; END OFFLINE PREVIEW\n", preview);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task TwoSlotAceCubeChangesSlotOverPurgeTowerAndEstimatesPurgePerSlot()
    {
        var cube = TestMeshes.Cube(20, 100, 100);
        // Faces 4 and 5 are the two triangles that get slot 1.
        var colors = new byte[cube.Faces.Length]; colors[4] = colors[5] = 1; // the front face
        var settings = new PrintSettings(Feed: "ACE", Tower: "Ein");
        var matrix = FdmPurgeMatrix.Create(Palette, "test", []);
        // A single-filament feed prints every face in the base material; ACE keeps the painting.
        Assert.Equal(new[] { (byte)0 }, FdmModel.Prepare([(cube, colors)], new PrintSettings()).Colors[0].Distinct());

        // SizeMode "Minimal" is set on the tower placement used for the purge tower.
        var job = await Slice(cube, colors, settings, matrix, new FdmTowerPlacement(160, 100, 16) { SizeMode = "Minimal" });

        Assert.Null(FdmMachineWriter.Validate(job, Kobra));
        Assert.Equal(new[] { 0, 1 }, FdmAceTools.Slots(job).Order());
        var tower = job.TowerReport!;
        Assert.True(tower.Changes > 0);
        // The tower report carries the purge matrix's volumes unchanged.
        Assert.Equal(matrix.VolumeMm3, tower.FlushVolumes);
        Assert.Contains(job.Layers.SelectMany(l => l.Paths), p => p.Kind == FdmPathKind.TowerPurge);
        string gcode = Gcode(job);
        // Each slot change writes one FLUSH_START block. The last entry of the cumulative change
        // count equals the total as well.
        Assert.Equal(tower.Changes, Regex.Matches(gcode, "; FLUSH_START").Count);
        Assert.Equal(tower.Changes, FdmPrintTimeEstimate.CumulativeChanges(job)[^1]);
        Assert.Contains("; Estimated ACE overhead: 75 s/change", gcode);

        var estimate = FdmMaterialEstimate.CalculateFinal(job, matrix);
        Assert.True(estimate.Slots[0].TotalMm3 > 0 && estimate.Slots[1].TotalMm3 > 0);
        var plan = FdmColorOrder.Inspect(job);
        var purge = FdmPurgeEstimate.Calculate(plan, matrix);
        // Purge volume is charged to the slot being changed into. For slot 1 it is the number of
        // 0→1 transitions times the matrix's 0→1 volume.
        Assert.Equal(plan.Transitions[0 * 8 + 1] * matrix.Get(0, 1), purge.Volume(1), 6);
        Assert.Equal(plan.Transitions[1 * 8 + 0] * matrix.Get(1, 0), purge.Volume(0), 6);
        // The final material estimate must include at least the purge that this standalone
        // estimate computes for slot 1.
        Assert.True(estimate.Purge!.Volume(1) >= purge.Volume(1) && purge.Volume(1) > 0);
    }

    [Fact]
    public async Task VaseModeCubeRisesAsOneContinuousSpiral()
    {
        var cube = TestMeshes.Cube(10, 100, 100);
        var job = await Slice(cube, new byte[cube.Faces.Length], new PrintSettings(VaseMode: true));

        Assert.Null(FdmMachineWriter.Validate(job, Kobra));
        // The first four layers are skipped. Every later layer must be a single outer path, one
        // turn of the spiral.
        var spiral = job.Layers.Skip(4).Select(l => Assert.Single(l.Paths)).ToArray();
        Assert.All(spiral, p => Assert.Equal(FdmPathKind.Outer, p.Kind));
        // With the default 0.2 mm layers, layer index 4 tops out at 1.0. Its spiral starts at 0.8,
        // the top of the layer below, and rises from there.
        Assert.Equal(0.8f, spiral[0].PointZ![0], 4);
        for (int i = 1; i < spiral.Length; i++)
        {
            // Each turn starts exactly where the previous one ended, in XY and in Z, so the nozzle
            // never lifts or jumps.
            Assert.Equal(spiral[i - 1].Points[^1], spiral[i].Points[0]);
            Assert.Equal(spiral[i - 1].PointZ![^1], spiral[i].PointZ![0]);
        }
    }

    [Fact]
    public void SupportRingOnACircleIsRedrawnWithFewerSidesOnTheSameCircle()
    {
        var center = new Vector2(50, 50);
        var ring = TreeSupportFoundation.Ring(center, 2, 0.4f);
        var square = new LayerSegment[] { new(new(0, 0), new(1, 0)), new(new(1, 0), new(1, 1)), new(new(1, 1), new(0, 1)), new(new(0, 1), new(0, 0)) };

        // The 0.4 passed here matches the ring's line width.
        var compact = FdmSupportCompaction.Apply([ring, square], 0.4);

        // The ring comes back with fewer segments, at least 8. It still starts and ends on its
        // first point, and every vertex stays 2 mm from the centre.
        Assert.InRange(compact[0].Length, 8, ring.Length - 1);
        Assert.Equal(ring[0].A, compact[0][0].A);
        Assert.Equal(ring[0].A, compact[0][^1].B);
        Assert.All(compact[0], s => Assert.Equal(2, Vector2.Distance(s.A, center), 2));
        // The square is not a circle, so it must pass through unchanged.
        Assert.Equal(square, compact[1]);
    }
}

/// <summary>Calibration towers sliced by FdmCalibration.Slice, in their own class so they run beside the slicer tests.</summary>
public class FdmCalibrationSliceTests
{
    /// <summary>
    /// Uses the same printer profile as the slicer tests so validation results compare.
    /// </summary>
    private static readonly PrinterProfile Kobra = FdmSliceTests.Kobra;

    private static string Gcode(FdmJob job) => FdmSliceTests.Gcode(job);

    /// <summary>
    /// Moves the tower onto the bed by shifting only X and Y; the faces are reused as they are.
    /// </summary>
    private static Mesh Moved(Mesh m, float x, float y) => new([.. m.Vertices.Select(v => v + new Vector3(x, y, 0))], m.Faces);

    // The PETG tower at 0.3 mm (234 layers) is sliced once for the stage and the bridge test.
    private static readonly FdmCalibrationRecipe TempRecipe = CalibrationModels.Temperature("PETG", 0.3);
    /// <summary>
    /// Lazy slices the 234-layer tower once, on first use, and shares the result between the stage
    /// test and the bridge test.
    /// </summary>
    private static readonly Lazy<(Mesh Mesh, FdmJob Job)> TempTower = new(() =>
    {
        var mesh = Moved(FdmCalibration.BuildMesh(TempRecipe), 150, 150);
        return (mesh, FdmCalibration.Slice(mesh, TempRecipe));
    });

    [Fact]
    public void TemperatureTowerPrintsItsStagesAtTheRecipeTemperatures()
    {
        var (mesh, job) = TempTower.Value;
        int[] values = TempRecipe.Values();

        Assert.True(FdmCalibration.Matches(mesh, TempRecipe));
        Assert.Equal(70, job.Layers[^1].Z, 3);
        // Each layer is judged at its mid-height, Z − Height/2, so a layer that crosses a stage
        // boundary takes the temperature of the stage its middle lies in.
        Assert.All(job.Layers, l => Assert.Equal(values[TempRecipe.StageAt(l.Z - l.Height / 2)], l.PlannedNozzleTemp));
        // Distinct keeps first occurrences in order, so the stage temperatures must appear bottom
        // to top exactly as Values lists them.
        Assert.Equal(values, job.Layers.Select(l => l.PlannedNozzleTemp).Distinct());
        Assert.Null(FdmMachineWriter.Validate(job, Kobra));
        string gcode = Gcode(job);
        // Every stage after the first must change the nozzle temperature with a waiting M109.
        Assert.All(values.Skip(1), t => Assert.Contains($"M109 S{t}\n", gcode));
    }

    [Fact]
    public void SpeedTowerFromCalibrationModelsSlices()
    {
        // A range of 50 to 100 in steps of 50 gives two stages, so exactly the speeds 50 and 100
        // must appear.
        var recipe = new FdmCalibrationRecipe("Geschwindigkeit", 50, 100, 50, 14, 0.3, "Open");
        var mesh = Moved(CalibrationModels.SpeedTower(recipe), 150, 150);

        var job = FdmCalibration.Slice(mesh, recipe);

        Assert.True(job.Complete);
        Assert.Equal(new[] { 50, 100 }, job.Layers.Select(l => l.CalibrationSpeed).Distinct());
        Assert.Null(FdmMachineWriter.Validate(job, Kobra));
    }

    [Fact]
    public void BridgeSpansGetSegmentsAndReportWhichTheWriterRequires()
    {
        // Two wall strips 10 mm apart; above them one span reaches from strip to strip, one ends in the air.
        var below = new FdmLayer(0.2, 0.2, [new([new(100, 100), new(100, 110)], FdmPathKind.Outer), new([new(110, 100), new(110, 110)], FdmPathKind.Outer)]);
        var above = new FdmLayer(0.4, 0.2, [new([new(100, 102), new(110, 102)], FdmPathKind.Bridge), new([new(100, 106), new(105, 106)], FdmPathKind.Bridge)]);
        var checkedJob = FdmBridgePlanner.Apply(new FdmJob([below, above], new PrintSettings(), []));
        // The 15 in the report is the 10 mm and 5 mm spans added together.
        Assert.Equal(new FdmBridgeReport(15, 1, 0), checkedJob.BridgeReport);
        // Each two-point span gets one segment flag set to true, including the span that ends in
        // the air.
        Assert.All(checkedJob.Layers[1].Paths, p => Assert.Equal(new[] { true }, p.BridgeSegments));
        Assert.StartsWith("Brückenprüfung", checkedJob.Warnings[^1]);

        // The temperature tower's hollow roof is bridged; without the report the writer refuses it.
        var job = TempTower.Value.Job;
        var bridges = job.Layers.SelectMany(l => l.Paths).Where(p => p.Kind == FdmPathKind.Bridge).ToArray();
        Assert.NotEmpty(bridges);
        // Every bridge path on the tower carries one flag per segment, and every flag is set.
        Assert.All(bridges, p => Assert.True(p.BridgeSegments!.Length == p.Points.Length - 1 && p.BridgeSegments.All(b => b)));
        Assert.True(job.BridgeReport!.BridgeMm > 0);
        Assert.Null(FdmMachineWriter.Validate(job, Kobra));
        // Removing the bridge report from an otherwise valid job makes Validate refuse it with the
        // inner-bridge message.
        Assert.EndsWith("Innenbrücke ohne vollständige Auflagerprüfung.", FdmMachineWriter.Validate(job with { BridgeReport = null }, Kobra));
    }
}
