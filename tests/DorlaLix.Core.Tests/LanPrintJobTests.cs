/*
 * The Core steps of a LAN print from the window: the ACE remap onto the confirmed slots, the print
 * package writer, and the monitor's remaining-time estimate. (The completion report and the ACE
 * slot material check run against the stand-in printer in LanPrinterTests.)
 */
using System.IO.Compression;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>
/// Each test builds its job and project through Job and Project, which LanPrinterTests also calls
/// to write its print packages.
/// </summary>
public class LanPrintJobTests
{
    /// <summary>
    /// One colour per project slot index; the package test expects the colour at index 5 to come
    /// back as the first palette entry of the packed project.
    /// </summary>
    static readonly uint[] Palette = [0xFF0000, 0xFFFFFF, 0x0000FF, 0x000000, 0x008000, 0x808080, 0xFFFF00, 0xFF8000];

    /// <summary>Two 20 mm square walls on one slot, ready for the machine writer.</summary>
    internal static FdmJob Job(string feed, int slot) => new(
        [.. new[] { 0.2, 0.4 }.Select((z, i) => new FdmLayer(z, 0.2,
            [new FdmPath([new(100, 100), new(120, 100), new(120, 120), new(100, 120), new(100, 100)], FdmPathKind.Outer, slot) { SegmentSpeeds = [40, 40, 40, 40] }])
            { PlannedNozzleTemp = 210, PlannedFanPercent = i * 100 })],
        new PrintSettings(Feed: feed), [], 80, 10, true);

    /// <summary>
    /// The cube's footprint covers the same 100 to 120 mm square as the walls from Job, and every
    /// face takes the same palette index.
    /// </summary>
    internal static WorkspaceProject Project(byte color)
    {
        var cube = TestMeshes.Cube(20, 100, 100);
        // The colour array holds one byte per face, so its length follows cube.Faces.Length.
        return new WorkspaceProject("Anycubic Kobra 3 Max", Palette, [new ProjectObject("A", cube, [.. Enumerable.Repeat(color, cube.Faces.Length)])]);
    }

    [Fact]
    public void RemapMovesPathsAndColoursToConfirmedSlot()
    {
        // Project slot 0 is mapped to ACE slot 5 with an all-zero purge matrix, so the remapped
        // job and every face colour of the project must end up on slot 5.
        var result = FdmAceRemap.Apply(Job("ACE", 0), Project(0), Profiles.Defaults[0], new Dictionary<int, int> { [0] = 5 }, null, new FdmPurgeMatrix(new double[64]));
        Assert.True(result.Job.Complete);
        Assert.Equal([5], FdmAceTools.Slots(result.Job));
        Assert.All(result.Project.Objects[0].Colors, c => Assert.Equal(5, c));
    }

    [Fact]
    public void RemapRefusesProjectSlotWithoutTarget()
    {
        // The mapping only covers project slot 1 while the project uses slot 0, so Apply throws
        // instead of leaving a slot without a target.
        var error = Assert.Throws<InvalidOperationException>(() => FdmAceRemap.Apply(Job("ACE", 0), Project(0), Profiles.Defaults[0],
            new Dictionary<int, int> { [1] = 5 }, null, new FdmPurgeMatrix(new double[64])));
        Assert.Contains("nicht alle Projektfächer", error.Message);
    }

    [Fact]
    public void PackageHoldsMachineCodeAndProjectInSlotOrder()
    {
        // The package path is derived from the machine code path, and Write fills both files.
        string gcode = TestMeshes.TempFile(".gcode"), package = NativeLanPrintPackage.PackagePath(gcode);
        var profile = Profiles.Defaults[0];
        NativeLanPrintPackage.Write(package, gcode, Job("ACE", 5), profile, Project(5), FdmMachineCode.Default(profile), false);
        Assert.StartsWith("; DorlaLix 2.0 Native", File.ReadAllText(gcode));
        using (var zip = ZipFile.OpenRead(package))
        using (var plate = new StreamReader(zip.GetEntry("Metadata/plate_1.gcode")!.Open()))
            Assert.Equal(File.ReadAllText(gcode), plate.ReadToEnd());
        // Reading the package back shows its project renumbered in slot order: slot 5 becomes
        // palette entry 0 and every face index 0.
        var packed = ProjectStorage.Load(package);
        Assert.Equal(Palette[5], packed.Palette[0]);
        Assert.All(packed.Objects[0].Colors, c => Assert.Equal(0, c));
    }

    [Fact]
    public void RemainingTimeTakesPrinterThenPlanThenProgress()
    {
        var now = DateTimeOffset.UtcNow;
        PrinterStatus Status(double? remaining) => new("printing", "Teil.gcode.3mf", 50, 4, 10, remaining, 30, 210, 210, 60, 60, now, now, "");
        // The plan's file name matches the status, which is what lets the plan-based estimate
        // apply in the second case.
        var plan = new PrinterSpeedPlan("Teil.gcode.3mf", 20, new double[11]) { MotionSeconds = 600 };
        // When the printer reports its own remaining minutes, that value is used as it stands,
        // with the printer as its source.
        Assert.Equal((42, "Drucker"), PrinterMonitorEstimates.Remaining(Status(42), plan, now));
        // Layer 4 of 10: three layers done, 600 s × 7/10 = 7 min.
        Assert.Equal((7, "geschätzt aus Bahnplan · ohne Startzeit"), PrinterMonitorEstimates.Remaining(Status(null), plan, now));
        // 30 min for 50 % leaves 30 min.
        Assert.Equal((30, "geschätzt aus Fortschritt / Laufzeit"), PrinterMonitorEstimates.Remaining(Status(null), plan with { Filename = "Anderes.gcode.3mf" }, now));
        // A status last updated 40 s before now yields no estimate and an empty source, even
        // though the printer reported 42 minutes.
        Assert.Equal((null, ""), PrinterMonitorEstimates.Remaining(Status(42) with { LastStatus = now.AddSeconds(-40) }, plan, now));
    }
}
