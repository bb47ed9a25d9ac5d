using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>The calibration dialog's entries as Calibration_Click turns them into towers the slicer recognises.</summary>
public class CalibrationDialogTests
{
    [Fact]
    public void DialogEntriesGiveTowersWhoseNameTheSlicerReadsBack()
    {
        for (int kind = 0; kind < FdmCalibrationRecipe.Kinds.Length; kind++)
        {
            var (start, end, step, layers) = FdmCalibrationRecipe.DefaultValues(kind);
            var recipe = FdmCalibrationRecipe.Create(kind, FdmCalibrationRecipe.IsTemperatureKind(kind) ? "PETG" : null, start, end, step, layers, false);
            Assert.Equal(recipe, FdmCalibrationRecipe.Parse(recipe.Name));
        }
        // The material's own range gives its template tower, other temperatures a plain one.
        var (petgStart, petgEnd) = CalibrationModels.Range("PETG");
        Assert.Equal("PETG", FdmCalibrationRecipe.Create(2, "PETG", petgStart, petgEnd, -5, 50, false).Template);
        Assert.Equal("", FdmCalibrationRecipe.Create(2, "PETG", petgStart, petgEnd + 10, -5, 50, false).Template);
        // The dialog writes a labelled tower's layers as 100 + layers − 1, and 333 + layers − 1 once unchecked again.
        Assert.Equal(("Long", "Quick", "Open"), (FdmCalibrationRecipe.Create(3, null, 5, 25, 5, 119, true).Template,
            FdmCalibrationRecipe.Create(0, null, 50, 600, 50, 10, false).Template, FdmCalibrationRecipe.Create(0, null, 50, 300, 50, 119, true).Template));
        Assert.Equal(20, FdmCalibrationRecipe.Create(0, null, 50, 300, 50, 119, true).LayersPerStage);
        var plain = FdmCalibrationRecipe.Create(0, null, 50, 300, 50, 352, false);
        Assert.Equal((20, "Quick"), (plain.LayersPerStage, plain.Template));
        Assert.Contains("mindestens 4 mm", Assert.Throws<InvalidOperationException>(() => FdmCalibrationRecipe.Create(1, null, 50, 250, 50, 109, true)).Message);
        Assert.Throws<InvalidOperationException>(() => FdmCalibrationRecipe.Create(0, null, 50, 600, 70, 10, false));

        // The fixed follow-up flow test is a labelled flow tower standing on the bed centre.
        var (mesh, name) = new FdmDemoModels().FlowFollowUpTower(FdmSliceTests.Kobra);
        var flow = FdmCalibrationRecipe.Parse(name)!;
        Assert.Equal(("Volumenstrom", 28, 35), (flow.Kind, flow.Start, flow.End));
        Assert.True(FdmCalibration.Matches(mesh, flow));
        Assert.Equal(CalibrationModels.VaseName, new FdmDemoModels().Vase(FdmSliceTests.Kobra).Name);
    }

    [Fact]
    public void QuickTowerKeepsThePrinterSpeedLimit()
    {
        var recipe = FdmCalibrationRecipe.Create(0, null, 50, 600, 50, 10, false);
        var slow = FdmSliceTests.Kobra with { MaxSpeed = 300 };
        var job = FdmCalibration.Slice(FdmCalibration.BuildMesh(recipe).CenterOnBed(150, 150), recipe, new PrintSettings(), slow);
        Assert.Equal(300, job.Settings.Speed);
        Assert.True(job.Settings.TravelSpeed <= 300);
    }
}
