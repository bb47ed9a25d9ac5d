/*
 * LAN printer jobs against the stand-in printer (stubs/printer): tests/run-tests.sh starts it in a
 * network namespace and sets DORLALIX_TEST_PRINTER to its address. Without that variable the tests
 * that need the printer return at once. The stand-in's GET /stub/log shows what it was asked and
 * which files it holds.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>Runs alone: discovery gives each probe 850 ms, which a CPU-heavy slice beside it can exceed.</summary>
[CollectionDefinition(nameof(LanPrinterTests), DisableParallelization = true)]
[Collection(nameof(LanPrinterTests))]
public class LanPrinterTests
{
    /// <summary>
    /// When this is null, every test that needs the printer returns at once; only the public
    /// address check in the discovery test still runs.
    /// </summary>
    static readonly string? Printer = Environment.GetEnvironmentVariable("DORLALIX_TEST_PRINTER");
    /// <summary>
    /// Used only for the /stub endpoints on port 18910, with the proxy bypassed and a 10 s timeout
    /// so that a hung test printer fails the test.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };
    static readonly uint[] Palette = [0xFF0000, 0xFFFFFF, 0x0000FF, 0x000000, 0x008000, 0x808080, 0xFFFF00, 0xFF8000];

    /// <summary>
    /// Unlike Progress&lt;T&gt;, Report calls the delegate directly on the reporting thread, so the
    /// monitor callbacks run on the monitor's own thread. That is why the monitor test guards its
    /// shared state with a lock.
    /// </summary>
    sealed class Sink<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }

    /// <summary>
    /// The log carries the requests the printer received, its uploads, its state and file name, and
    /// its speed mode and temperature targets.
    /// </summary>
    static async Task<JsonElement> Log() => JsonDocument.Parse(await Http.GetStringAsync($"http://{Printer}:18910/stub/log")).RootElement;

    /// <summary>
    /// Reset clears state and uploads between tests. EnsureSuccessStatusCode throws if the reset is
    /// refused.
    /// </summary>
    static async Task Reset() => (await Http.PostAsync($"http://{Printer}:18910/stub/reset", null)).EnsureSuccessStatusCode();

    /// <summary>
    /// True if any logged request has both the given kind and action, for example "print" and
    /// "stop".
    /// </summary>
    static bool Asked(JsonElement log, string kind, string action) =>
        log.GetProperty("requests").EnumerateArray().Any(r => r.GetProperty("kind").GetString() == kind && r.GetProperty("action").GetString() == action);

    /// <summary>A print package as NativeLanPrintPackage writes it for a small direct-spool job of two layers at 215/55 °C.</summary>
    static string Package()
    {
        // Each package gets its own temporary directory and a random six-character suffix, so
        // repeated sends within one test upload distinct file names.
        string gcode = Path.Combine(Directory.CreateTempSubdirectory("dorlalix-lan-").FullName, "DorlaLix_Test_" + Guid.NewGuid().ToString("N")[..6] + ".gcode");
        string package = NativeLanPrintPackage.PackagePath(gcode);
        var profile = Profiles.Defaults[0];
        // The direct-spool feed and slot -1 give a job that uses no ACE slot.
        var job = LanPrintJobTests.Job("Direkte Spule", -1);
        // The 215 °C nozzle and 55 °C bed targets are overridden so that the monitor test can
        // recognise them in the printer's report.
        job = job with { Settings = job.Settings with { BedTemp = 55 }, Layers = [.. job.Layers.Select(l => l with { PlannedNozzleTemp = 215 })] };
        NativeLanPrintPackage.Write(package, gcode, job, profile, LanPrintJobTests.Project(0), FdmMachineCode.Default(profile), false);
        return package;
    }

    [Fact]
    public async Task DiscoverFindsPrinterAndRefusesPublicManualAddress()
    {
        // A public manual address is refused with ArgumentException before any network use, so
        // this check runs even when no printer is configured.
        await Assert.ThrowsAsync<ArgumentException>(() => LanDiscovery.Discover("8.8.8.8"));
        if (Printer is null) return;
        // An empty address makes Discover search on its own; the printer must be found under its
        // address and reported name.
        var found = await LanDiscovery.Discover("");
        Assert.Contains(new LanPrinter(Printer, "Stand-in FDM (Testdrucker)"), found);
    }

    [Fact]
    public async Task AceReadGivesSlotsAndNonPlaSlotIsRefused()
    {
        if (Printer is null) return;
        AceSlot[] slots = await AceLanClient.Read(Printer);
        Assert.Equal(
        [
            new AceSlot(0, 0xFF0000, "PLA", true), new AceSlot(1, 0xFFFFFF, "PLA", false), new AceSlot(2, 0x0000FF, "PETG", false),
            new AceSlot(3, 0x000000, "PLA", false), new AceSlot(4, 0x008000, "PLA", false),
        ], slots);
        // RequireAceSlot returns the very slot instance it was given, not a copy.
        Assert.Same(slots[4], NativeLanPrintClient.RequireAceSlot(slots, 4));
        // The PETG slot is refused, and the message names the material.
        Assert.Contains("PETG", Assert.Throws<InvalidOperationException>(() => NativeLanPrintClient.RequireAceSlot(slots, 2)).Message);
        // The printer reports slots 0 to 4 only, so slot 5 is refused as missing.
        Assert.Throws<InvalidOperationException>(() => NativeLanPrintClient.RequireAceSlot(slots, 5));
    }

    [Fact]
    public async Task SendAndStartUploadsPackageAndStartsThenBusyAndChangedSlotAreRefusedBeforeUpload()
    {
        if (Printer is null) return;
        // Reset first, so that the single-upload checks below count only this test's uploads.
        await Reset();
        string package = Package();
        string name = await NativeLanPrintClient.SendAndStart(Printer, package, 0xFF0000, true, new Sink<string>(_ => { }));
        Assert.Equal(Path.GetFileName(package), name);
        var log = await Log();
        Assert.Equal("printing", log.GetProperty("state").GetString());
        Assert.Equal(name, log.GetProperty("filename").GetString());
        var upload = Assert.Single(log.GetProperty("uploads").EnumerateArray());
        // The uploaded file's MD5 checksum, as the printer logged it in lowercase hex, must match
        // the local package byte for byte.
        Assert.Equal(Convert.ToHexString(MD5.HashData(File.ReadAllBytes(package))).ToLowerInvariant(), upload.GetProperty("md5").GetString());

        var busy = await Assert.ThrowsAsync<InvalidOperationException>(() => NativeLanPrintClient.SendAndStart(Printer, Package(), 0xFF0000, false, new Sink<string>(_ => { })));
        Assert.Contains("nicht bereit", busy.Message);
        AceSlot[] slots = await AceLanClient.Read(Printer);
        var changed = await Assert.ThrowsAsync<InvalidOperationException>(() => NativeLanPrintClient.SendAndStartAce(Printer, Package(),
            [new(0xFF0000, slots[0]), new(0x00FF00, slots[4] with { Color = 0x00FF00 })], false, new Sink<string>(_ => { })));
        Assert.Contains("geändert", changed.Message);
        // Both refusals happen before any upload, so the log still holds only the first package.
        Assert.Single((await Log()).GetProperty("uploads").EnumerateArray());
    }

    [Fact]
    public async Task MonitorReportsProgressOneCompletionAndCarriesSpeedTemperatureAndAbort()
    {
        if (Printer is null) return;
        await Reset();
        await NativeLanPrintClient.SendAndStart(Printer, Package(), 0xFF0000, false, new Sink<string>(_ => { }));
        var monitor = new PrinterMonitorClient();
        var watcher = new PrinterCompletionWatcher();
        // The lock guards last, progress and both counters, which the sink writes on the monitor
        // thread while Until reads them on the test thread.
        var gate = new object();
        PrinterStatus? last = null;
        var progress = new List<double>();
        int completions = 0, finished = 0;
        // The 60 s limit bounds the whole test, including every Until loop, because Task.Delay is
        // cancelled with the same token.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        Task run = monitor.Run(Printer, new Sink<PrinterStatus>(s =>
        {
            lock (gate)
            {
                last = s;
                if (s.Progress is double p) progress.Add(p);
                if (s.State == "finished") finished++;
                // The watcher must report a completion once, although the printer keeps sending
                // the finished state.
                if (watcher.Accept(s, DateTimeOffset.UtcNow)) completions++;
            }
        }), new Sink<bool>(_ => { }), stop.Token);
        // Until polls every 50 ms for a status that meets the condition. It fails at once if the
        // monitor task has ended and shows that task's error.
        async Task<PrinterStatus> Until(Func<PrinterStatus, bool> wanted)
        {
            while (true)
            {
                lock (gate) if (last is { } s && wanted(s)) return s;
                Assert.False(run.IsCompleted, "Überwachung beendet: " + run.Exception?.Message);
                await Task.Delay(50, stop.Token);
            }
        }

        // The printer reports the job it was sent: its layer count and its temperatures.
        var sent = await Until(s => s.TotalLayers is not null && s.NozzleTarget is not null && s.BedTarget is not null);
        Assert.Equal((2d, 215d, 55d), (sent.TotalLayers, sent.NozzleTarget, sent.BedTarget));
        // Speed mode 3 is only requested once CanChange allows it for the current status.
        await monitor.RequestSpeed(await Until(s => PrinterFirmwareSpeed.CanChange(s, DateTimeOffset.UtcNow)), 3);
        await monitor.RequestTemperature(await Until(s => PrinterTemperature.CanChange(s, DateTimeOffset.UtcNow)), 220, 65);
        var log = await Log();
        Assert.Equal((3, 220, 65), (log.GetProperty("speedMode").GetInt32(), log.GetProperty("nozzleTarget").GetInt32(), log.GetProperty("bedTarget").GetInt32()));
        // Turning the camera on should send a video startCapture request, which the final log
        // check confirms.
        monitor.SetCamera(true);

        // Waiting for three finished reports shows that repeated finished states still yield only
        // one completion.
        await Until(_ => finished >= 3);
        lock (gate)
        {
            Assert.Equal(1, completions);
            Assert.Contains(progress, p => p is > 0 and < 100);
            // The last reported progress must be 100.
            Assert.Equal(100, progress[^1]);
        }

        await NativeLanPrintClient.SendAndStart(Printer, Package(), 0xFF0000, false, new Sink<string>(_ => { }));
        // The second job is aborted once it is printing and PrinterAbortGuard allows the abort;
        // the printer must then go back to free.
        await monitor.RequestAbort(await Until(s => s.State == "printing" && PrinterAbortGuard.CanAbort(s, DateTimeOffset.UtcNow)));
        await Until(s => s.State == "free");
        stop.Cancel();
        // Cancelling the token ends the monitor task with OperationCanceledException, which is
        // expected here.
        try { await run; } catch (OperationCanceledException) { }
        log = await Log();
        Assert.Equal("free", log.GetProperty("state").GetString());
        Assert.True(Asked(log, "print", "stop") && Asked(log, "video", "startCapture"));
    }
}
