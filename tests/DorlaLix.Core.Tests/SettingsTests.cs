/*
 * Checks that PrinterProcessSettingsStore keeps FDM and resin settings per printer inside a
 * directory. Invalid values are refused with exactly the text Validate or ValidateFor returns, and
 * the last saved file stays as it was. It also checks that FdmMachineWriter fills start and end
 * template placeholders from the job, and that printer profiles are validated and merged by the
 * catalogue. The directory path comes from TestMeshes.TempFile with an empty extension and is
 * removed recursively afterwards.
 */
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>Per-printer print settings, printer profiles and start/end G-code as the print settings dialog uses them.</summary>
public class SettingsTests
{
    /// <summary>
    /// Indices into Profiles.Defaults: 0 and 1 serve as FDM printers here, and 2 serves as the
    /// resin printer below.
    /// </summary>
    static readonly PrinterProfile Kobra = Profiles.Defaults[0];
    static readonly PrinterProfile Generic = Profiles.Defaults[1];

    [Fact]
    public void SettingsSavedForOnePrinterComeBackForThatPrinterOnly()
    {
        string dir = TestMeshes.TempFile("");
        try
        {
            PrinterProcessSettingsStore.SaveFdm(dir, Kobra, new PrintSettings(Infill: 40, BedTemp: 70));
            var own = PrinterProcessSettingsStore.LoadFdm(dir, Kobra);
            Assert.Equal((40, 70), (own.Infill, own.BedTemp));
            // Nothing was saved for Generic, so loading gives default PrintSettings.
            Assert.Equal(new PrintSettings(), PrinterProcessSettingsStore.LoadFdm(dir, Generic));

            var resin = Profiles.Defaults[2];
            var stored = ResinProcessPresets.For(resin).Settings with { ExposureSeconds = 3.5 };
            PrinterProcessSettingsStore.SaveResin(dir, resin, stored);
            Assert.Equal(stored, PrinterProcessSettingsStore.LoadResin(dir, resin));
            // A renamed copy of the resin profile finds nothing stored and gets the preset, so
            // stored settings are matched by the profile name.
            Assert.Equal(ResinProcessPresets.For(resin with { Name = "Zweiter Resindrucker" }).Settings,
                PrinterProcessSettingsStore.LoadResin(dir, resin with { Name = "Zweiter Resindrucker" }));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void ValueOutOfRangeIsRefusedAndNothingIsWritten()
    {
        string dir = TestMeshes.TempFile("");
        try
        {
            var error = Assert.Throws<InvalidOperationException>(() => PrinterProcessSettingsStore.SaveFdm(dir, Kobra, new PrintSettings(Infill: 150)));
            // The exception message is exactly the Validate text.
            Assert.Equal(new PrintSettings(Infill: 150).Validate(), error.Message);
            Assert.False(File.Exists(PrinterProcessSettingsStore.PathFor(dir, Kobra)));

            // A refused value leaves the last saved settings in place.
            PrinterProcessSettingsStore.SaveFdm(dir, Kobra, new PrintSettings(Infill: 40));
            // Layer 0.5 fails validation, so the earlier save with 40 % infill and its default 0.2
            // layer must remain.
            Assert.Throws<InvalidOperationException>(() => PrinterProcessSettingsStore.SaveFdm(dir, Kobra, new PrintSettings(Infill: 40, Layer: 0.5)));
            Assert.Equal(40, PrinterProcessSettingsStore.LoadFdm(dir, Kobra).Infill);
            Assert.Equal(0.2, PrinterProcessSettingsStore.LoadFdm(dir, Kobra).Layer);

            var resin = Profiles.Defaults[2];
            var bad = ResinProcessPresets.For(resin).Settings with { ExposureSeconds = -1 };
            // Resin settings are checked against the printer through ValidateFor, and that text
            // becomes the exception message.
            Assert.Equal(bad.ValidateFor(resin), Assert.Throws<InvalidOperationException>(() => PrinterProcessSettingsStore.SaveResin(dir, resin, bad)).Message);
            Assert.False(File.Exists(PrinterProcessSettingsStore.PathFor(dir, resin)));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void StartTemplatePlaceholdersTakeTheJobsValues()
    {
        var settings = new PrintSettings(BedTemp: 65);
        // The job's spool is the direct one, so {ace_select} expands to a comment line saying no
        // selection is made.
        var job = LanPrintJobTests.Job("Direkte Spule", -1) with { Settings = settings };
        var code = new FdmMachineCode("M140 S{bed_temperature}\nM104 S{nozzle_temperature}\nG1 Z{prime_z} E{prime_e}\n{ace_select}", "G1 Z{last_z}\n{end_lift}");
        Assert.Null(code.Validate(Kobra));
        var writer = new StringWriter();
        FdmMachineWriter.Write(writer, job, Kobra, machineCode: code);
        string gcode = writer.ToString();
        // The expected prime extrusion comes from FdmSliceJob.Extrusion for 105 at 0.24 mm,
        // written with up to six decimals in invariant culture.
        double primeE = FdmSliceJob.Extrusion(105, 0.24, settings);
        Assert.Contains($"M140 S65\nM104 S210\nG1 Z0.24 E{primeE.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)}\n; direkte Spule – keine ACE-Auswahl", gcode);
        // The end code writes last_z as 0.4, then the end lift 2 mm above it at F900.
        Assert.Contains("G1 Z0.4\nG1 Z2.4 F900", gcode);

        // The editor's save check refuses unknown and misplaced placeholders.
        Assert.Equal("Unbekannter Platzhalter: {bed}", new FdmMachineCode("M140 S{bed}", "M84").Validate(Kobra));
        // {last_z} is only valid in the end code, so using it in the start code is refused.
        Assert.Equal("{last_z} steht nur im Endcode zur Verfügung.", new FdmMachineCode("G1 Z{last_z}", "M84").Validate(Kobra));
        // The default template for a profile must pass that profile's own check.
        Assert.Null(FdmMachineCode.Default(Kobra).Validate(Kobra));
    }

    [Fact]
    public void NewPrinterProfileFailingValidationIsRefused()
    {
        var tooSmall = new PrinterProfile("Mein FDM-Drucker", PrintTechnology.Fdm, 5, 220, 250);
        var tooFast = new PrinterProfile("Mein FDM-Drucker 2", PrintTechnology.Fdm, 220, 220, 250) { MaxSpeed = 900 };
        // 5 mm is below the per-axis build range, and 900 mm/s is above the speed ceiling.
        Assert.Equal("Bauraum je Achse: 10–2000 mm.", tooSmall.Validate());
        Assert.Equal("Maximales FDM-Tempo: 50–600 mm/s.", tooFast.Validate());
        var good = new PrinterProfile("Mein FDM-Drucker 3", PrintTechnology.Fdm, 220, 220, 250) { MaxSpeed = 300 };
        Assert.Null(good.Validate());
        // Stored profiles are read back through the catalogue, which drops invalid ones and name clashes.
        var merged = PrinterProfileCatalog.Merge([tooSmall, good, tooFast, Generic with { Width = 300 }]);
        Assert.Equal([.. Profiles.Defaults, good], merged);
    }
}
