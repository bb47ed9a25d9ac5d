/*
 * Checks the calibration helpers the window uses around a finished tower. Recipe names are parsed
 * back, and damaged names are rejected. Measurements are saved to a JSON file and reloaded.
 * Adopted flow and speed limits are stored per printer and filament and then applied to the next
 * print's settings. Each stored test writes to its own temporary file and deletes it in finally.
 */
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>Calibration towers as the window names, recognises and records them.</summary>
public class CalibrationStoreTests
{
    /// <summary>
    /// Shared recipe from 10 to 30 in steps of 5, giving five stages: 10, 15, 20, 25 and 30. The
    /// tests below edit its name text (":20:", "10:30:5", ":Long]") to build damaged variants.
    /// </summary>
    static readonly FdmCalibrationRecipe Flow = new("Volumenstrom", 10, 30, 5, 20, 0.2, "Long");

    [Fact]
    public void DamagedRecipeNameIsRefused()
    {
        // A name that carries no recipe at all returns null rather than throwing.
        Assert.Null(FdmCalibrationRecipe.Parse("Würfel 20 mm"));
        // A lost field, extra fields and a range the step does not divide are all refused.
        Assert.ThrowsAny<FormatException>(() => FdmCalibrationRecipe.Parse(Flow.Name.Replace(":20:", ":")));
        Assert.Throws<InvalidOperationException>(() => FdmCalibrationRecipe.Parse(Flow.Name.Replace(":Long]", ":Long:x:y]")));
        // A step of 7 does not divide the range 10 to 30, so the parsed name is rejected just as
        // Create would reject it.
        Assert.Throws<InvalidOperationException>(() => FdmCalibrationRecipe.Parse(Flow.Name.Replace("10:30:5", "10:30:7")));
    }

    [Fact]
    public void MeasurementIsStoredAndReadBack()
    {
        string path = TestMeshes.TempFile(".json");
        try
        {
            var printer = Profiles.Defaults[0];
            FdmCalibrationResultStore.Save(path, 2, Flow, printer, 215, 60, 19.5, "glatt", reachedDomain: true);
            // Both rejected saves throw ArgumentException and add nothing; the Single check below
            // proves that only the first save reached the file.
            Assert.Throws<ArgumentException>(() => FdmCalibrationResultStore.Save(path, 1, Flow, printer, 215, 60, -1, ""));
            Assert.Throws<ArgumentException>(() => FdmCalibrationResultStore.Save(path, 5, Flow, printer, 215, 60, null, ""));
            var stored = Assert.Single(FdmCalibrationResultStore.Load(path));
            // Stage 2 of the five stages 10, 15, 20, 25, 30 gives the stored value 20. The unit is
            // read from the recipe kind, not passed to Save.
            Assert.Equal((printer.Model, 2, 20, "mm³/s", 215, 19.5, "glatt", (bool?)true),
                (stored.Printer, stored.Stage, stored.Value, stored.Unit, stored.Temperature, stored.Measured, stored.Observation, stored.ReachedDomain));
            Assert.Equal(Flow, FdmCalibrationRecipe.Parse(stored.Recipe));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AdoptedLimitIsStoredPerPrinterAndMaterialAndCapsNextSlice()
    {
        string path = TestMeshes.TempFile(".json");
        try
        {
            var key = new FdmPerformanceKey("Kobra", "PLA Rot", "Direkte Spule", 0.4, 210, 100);
            FdmPerformanceProfiles.Save(path, new FdmPerformanceProfile(key, 18, 0, 2000, 40, 200, DateTime.Now));
            // A second save under the same key replaces the first rather than adding to it, as the
            // Single check shows. Find then returns the later speed 250, not 0.
            FdmPerformanceProfiles.Save(path, new FdmPerformanceProfile(key, 18, 250, 4000, 40, 300, DateTime.Now));
            var stored = FdmPerformanceProfiles.Load(path);
            var found = FdmPerformanceProfiles.Find(stored, key)!;
            Assert.Equal((18, 250), (found.Flow, found.Speed));
            Assert.Single(stored);
            // The lookup needs every field of the key to match, so changing only the filament or
            // only the printer finds nothing.
            Assert.Null(FdmPerformanceProfiles.Find(stored, key with { Filament = "PETG" }));
            Assert.Null(FdmPerformanceProfiles.Find(stored, key with { Printer = "Andere" }));
            var next = FdmAutomaticSpeedProfiles.Apply(new PrintSettings(SpeedMode: "Hochgeschwindigkeit"), 600, [found], scaleFlow: false);
            // The applied settings take flow 18, speed 250 and travel 300 from the stored profile,
            // even though 600 is passed in as the second argument.
            Assert.Equal((18, 250, 300), (next.MaxVolumetricFlow, next.Speed, next.TravelSpeed));
        }
        finally { File.Delete(path); }
    }
}
