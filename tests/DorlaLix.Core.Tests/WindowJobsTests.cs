using System.Numerics;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>Window-wide jobs through the Core calls their handlers make: the unsaved-project prompt's
/// decision and the GPU preference.</summary>
public class WindowJobsTests
{
    [Fact]
    public void PaintPrintSettingsAndPrinterChangesAskBeforeReplacing()
    {
        var cube = TestMeshes.Cube(10);
        var saved = new WorkspaceProject("Generisch FDM", [0x7DB546, 0x202020, 0xF2F2F2, 0xD84135, 0x347BC9, 0xEBC443, 0x985B38, 0xA765C8],
            [new ProjectObject("A", cube, new byte[cube.Faces.Length], Quaternion.Identity)]) { Process = new PrintSettings() };
        // The window reads its settings afresh for every comparison; equal values are no change.
        Assert.False(ProjectChangeTracking.HasChanges(saved, saved with { Process = new PrintSettings() }));
        Assert.True(ProjectChangeTracking.HasChanges(saved, saved with { Process = new PrintSettings(Infill: 30) }));
        Assert.True(ProjectChangeTracking.HasChanges(saved, saved with { Printer = Profiles.Defaults[0].Name }));
        var painted = new byte[cube.Faces.Length]; painted[0] = 3;
        Assert.True(ProjectChangeTracking.HasChanges(saved, saved with { Objects = [saved.Objects[0] with { Colors = painted }] }));
    }

    [Fact]
    public async Task PreferredGpuGivesTheCpuResultsWithoutADevice()
    {
        var cube = TestMeshes.Cube(10);
        using var compute = new HybridComputeBackend { PreferGpu = true };
        Assert.Equal(await new CpuComputeBackend().FaceNormalsAsync(cube, default), await compute.FaceNormalsAsync(cube, default));
        // Without a usable device the backend names the CPU and says why.
        if (compute.Name.StartsWith("CPU", StringComparison.Ordinal)) Assert.NotEqual("", compute.Diagnostic);
        var painted = await compute.PaintStrokeAsync(cube, new byte[cube.Faces.Length], [new Vector3(5, 5, 10)], 3, 2);
        Assert.Contains((byte)2, painted!);
        Assert.Equal(50, compute.BuildFdmSlice([cube], Profiles.Defaults[1], new PrintSettings(), null, default).Layers.Length);
    }
}
