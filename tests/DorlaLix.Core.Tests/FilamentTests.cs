using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>Filament spools and the purge matrix as the filament manager changes them.</summary>
public class FilamentTests
{
    const string Printer = "LAN:192.168.1.20";

    [Fact]
    public void BookingLowersRestAndRefusesWhatSpoolCannotCover()
    {
        string path = TestMeshes.TempFile(".json");
        try
        {
            var red = new FilamentSpool(Guid.NewGuid(), "Rot", "PLA", 0xFF0000, 1000, 1000, 1.0);
            FilamentInventory.InsertSpool(path, Printer, 1, red);
            Assert.Equal(red, FilamentInventory.Load(path).Mounted(Printer, 1));
            // A mounted spool cannot be put into a second slot; taking it out keeps the spool.
            Assert.Throws<InvalidOperationException>(() => FilamentInventory.AssignSpool(path, Printer, 2, red.Id));
            FilamentInventory.RemoveAssignment(path, Printer, 1);
            FilamentInventory.AssignSpool(path, Printer, 2, red.Id);

            // Slot 2 plans 600 mm³ of model and 200 mm³ of purge; slot 0 has no spool and counts as PLA.
            var slots = new FilamentVolume[9];
            slots[2] = new FilamentVolume(500, 100, 0);
            slots[0] = new FilamentVolume(1000, 0, 0);
            var transitions = new int[64]; transitions[0 * 8 + 2] = 2;
            var matrix = new FdmPurgeMatrix(Enumerable.Repeat(100.0, 64).ToArray());
            var purge = FdmPurgeEstimate.Calculate(new FdmColorPlan(null!, 2, 2, transitions, transitions, 0, 0), matrix);
            var usage = FilamentInventory.Load(path).ComputeUsage(Printer, new uint[8], new FdmMaterialEstimate(slots, default, purge));
            Assert.Equal(9, usage.Length);
            Assert.Equal((0.8, 0.2, 2), (usage[2].TotalGrams, usage[2].PurgeGrams, usage[2].ColorChanges));
            Assert.Equal(1.24, usage[0].TotalGrams, 9);

            FilamentInventory.RecordConsumption(path, red.Id, 400);
            Assert.Equal(600, FilamentInventory.Load(path).Find(red.Id)!.RemainingGrams);
            Assert.Throws<InvalidOperationException>(() => FilamentInventory.RecordConsumption(path, red.Id, 600.5));
            Assert.Equal(600, FilamentInventory.Load(path).Find(red.Id)!.RemainingGrams);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PurgeOverrideComesBackAndMinimalTakesAThird()
    {
        string path = TestMeshes.TempFile(".json");
        try
        {
            uint[] colors = [0xFFFFFF, 0x000000, 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0x00FFFF, 0xFF00FF];
            FdmPurgeMatrix.Save(path, [new PurgeOverride(Printer, 1, 0, 0x000000, 0xFFFFFF, 900)]);
            var stored = FdmPurgeMatrix.Load(path);
            var matrix = FdmPurgeMatrix.Create(colors, Printer, stored);
            Assert.Equal((900.0, true), (matrix.Get(1, 0), matrix.IsCustom[8]));
            // Another printer, or a slot now holding another colour, keeps the suggestion.
            Assert.False(FdmPurgeMatrix.Create(colors, "Offline:Kobra", stored).IsCustom[8]);
            Assert.False(FdmPurgeMatrix.Create([.. colors[..1], 0x101010, .. colors[2..]], Printer, stored).IsCustom[8]);
            Assert.Throws<InvalidDataException>(() => FdmPurgeMatrix.Save(path, [new PurgeOverride(Printer, 2, 2, 0, 0, 100)]));

            // "Minimal" as the purge editor applies it: each cell to a third of its value.
            Assert.Equal(300, FdmPurgeMatrix.MinimalVolume(matrix.Get(1, 0)), 9);
        }
        finally { File.Delete(path); }
    }
}
