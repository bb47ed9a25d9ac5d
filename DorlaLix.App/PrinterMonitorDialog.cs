/*
 * The printer monitor window for one LAN printer. It runs PrinterMonitorClient.Run while open and
 * shows each reported status: state, file, temperatures, progress and layer, the remaining time
 * from PrinterMonitorEstimates and, on the PrinterSpeedGauge dial, the planned speed of the current
 * layer from the job's speed plan. A plan that does not fit the reported file is looked up in the
 * PrinterSpeedPlanArchive. Every status also goes to PrinterTimingTrace, and PrinterCompletionWatcher
 * says once when the job has finished. The buttons send abort, firmware speed mode, nozzle and bed
 * temperature and the camera switch through the client, each only while the status allows it. A
 * lost connection is retried every five seconds until the window closes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorlaLix.Core;

namespace DorlaLix.App;

/// <summary>
/// Status reports arrive through Progress on the UI thread, so the fields need no locking.
/// </summary>
internal sealed class PrinterMonitorDialog : Window
{
    private readonly PrinterMonitorClient client = new();
    private readonly CancellationTokenSource stop = new();
    private readonly PrinterTimingTrace trace = new();
    private readonly PrinterCompletionWatcher completion = new();
    private readonly PrinterLayerRate layerRate = new();
    private readonly PrinterSpeedGauge gauge = new("Geplante Geschwindigkeit");
    private readonly TextBlock state = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock file = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar bar = new() { Height = 14, Maximum = 100, Margin = new(0, 6, 0, 3) };
    private readonly TextBlock progressText = new();
    private readonly TextBlock remaining = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock temperatures = new();
    private readonly TextBlock firmware = new();
    private readonly TextBlock speeds = new() { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock notice = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
    private readonly TextBlock camera = new() { Text = "Kamera: aus", Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Button abort = new() { Content = "Druck abbrechen", Padding = new(10, 4, 10, 4), IsEnabled = false };
    private readonly Button[] modes = new Button[3];
    private readonly TextBox nozzle = new() { Width = 60 }, bed = new() { Width = 60 };
    private readonly Button heat = new() { Content = "Temperatur setzen", Margin = new(8, 0, 0, 0), IsEnabled = false };
    private PrinterSpeedPlan? plan;
    private PrinterStatus? last;
    /// <summary>
    /// The reported file the archive was last asked about, so it is read once per job, not on
    /// every report.
    /// </summary>
    private string? archived;
    private bool requesting;

    public PrinterMonitorDialog(string ip, PrinterSpeedPlan? speedPlan)
    {
        Address = ip;
        plan = speedPlan;
        Title = "Druckerüberwachung · " + ip;
        Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new(16) };
        Content = panel;
        panel.Children.Add(state);
        panel.Children.Add(file);
        panel.Children.Add(bar);
        panel.Children.Add(progressText);
        panel.Children.Add(remaining);
        panel.Children.Add(temperatures);
        panel.Children.Add(firmware);
        gauge.Margin = new(0, 10, 0, 0);
        panel.Children.Add(gauge);
        panel.Children.Add(speeds);

        var speedRow = new WrapPanel { Margin = new(0, 10, 0, 0) };
        speedRow.Children.Add(new TextBlock { Text = "Firmwaremodus:", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) });
        for (int i = 0; i < 3; i++)
        {
            int mode = i + 1;
            modes[i] = new Button { Content = PrinterFirmwareSpeed.Label(mode), Margin = new(0, 0, 6, 0), Padding = new(8, 3, 8, 3), IsEnabled = false };
            modes[i].Click += (_, _) => Send(s => client.RequestSpeed(s, mode), "Firmwaremodus " + PrinterFirmwareSpeed.Label(mode) + " bestätigt.");
            speedRow.Children.Add(modes[i]);
        }
        panel.Children.Add(speedRow);

        var heatRow = new WrapPanel { Margin = new(0, 8, 0, 0) };
        heatRow.Children.Add(new TextBlock { Text = "Düse °C", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0) });
        heatRow.Children.Add(nozzle);
        heatRow.Children.Add(new TextBlock { Text = "Bett °C", VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 6, 0) });
        heatRow.Children.Add(bed);
        heatRow.Children.Add(heat);
        heat.Click += (_, _) => SetTemperature();
        panel.Children.Add(heatRow);
        panel.Children.Add(new TextBlock { Text = "Leer lassen, was unverändert bleiben soll. Düse 150–260 °C, Bett 20–90 °C.", FontSize = 11, TextWrapping = TextWrapping.Wrap });

        var row = new WrapPanel { Margin = new(0, 10, 0, 0) };
        var cameraSwitch = new CheckBox { Content = "Kamera", VerticalAlignment = VerticalAlignment.Center };
        cameraSwitch.Click += (_, _) => client.SetCamera(cameraSwitch.IsChecked == true);
        row.Children.Add(cameraSwitch);
        row.Children.Add(camera);
        panel.Children.Add(row);
        abort.Margin = new(0, 10, 0, 0);
        abort.HorizontalAlignment = HorizontalAlignment.Left;
        abort.Click += (_, _) => Abort();
        panel.Children.Add(abort);
        panel.Children.Add(notice);

        state.Text = "Verbinde mit " + ip + " …";
        Loaded += (_, _) => Connect();
        Closed += (_, _) => stop.Cancel();
    }

    public string Address { get; }

    /// <summary>
    /// A new plan from a print start replaces the current one and is shown with the last status.
    /// </summary>
    public void SetSpeedPlan(PrinterSpeedPlan? speedPlan)
    {
        plan = speedPlan;
        archived = null;
        if (last is { } s) Render(s, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Runs the monitor client until the window closes; a failed connection is shown and tried
    /// again after five seconds.
    /// </summary>
    private async void Connect()
    {
        var status = new Progress<PrinterStatus>(Accept);
        var cameraReady = new Progress<bool>(on => camera.Text = on ? "Kamera: Aufnahme am Drucker gestartet" : "Kamera: aus");
        while (!stop.IsCancellationRequested)
        {
            try { await client.Run(Address, status, cameraReady, stop.Token); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception ex) { notice.Text = "LAN-Verbindung: " + ex.Message + " · neuer Versuch in 5 s"; }
            try { await Task.Delay(5000, stop.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Accept(PrinterStatus s)
    {
        if (stop.IsCancellationRequested) return;
        last = s;
        var now = DateTimeOffset.UtcNow;
        // The archive holds the plan saved at the print start for this address and job.
        if (s.Filename != "—" && plan?.Matches(s.Filename) != true && archived != s.Filename)
        {
            archived = s.Filename;
            try { plan = PrinterSpeedPlanArchive.Read(Address, s.Filename) ?? plan; }
            catch (Exception ex) { notice.Text = "Tacho-Archiv: " + ex.Message; }
        }
        try { trace.Record(s, now); }
        catch (Exception ex) { notice.Text = "Überwachungsprotokoll: " + ex.Message; }
        if (completion.Accept(s, now))
        {
            notice.Text = "Druck abgeschlossen: " + PrinterSpeedPlan.JobName(s.Filename);
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }
        Render(s, now);
    }

    private void Render(PrinterStatus s, DateTimeOffset now)
    {
        static string N(double? v, string format) => v is { } x ? x.ToString(format) : "—";
        state.Text = "Status: " + s.State + (string.IsNullOrEmpty(s.Notice) ? "" : " · " + s.Notice);
        file.Text = "Datei: " + s.Filename;
        bar.Value = s.Progress ?? 0;
        progressText.Text = $"Fortschritt {N(s.Progress, "0.#")} % · Schicht {N(s.CurrentLayer, "0")} / {N(PrinterMonitorEstimates.TotalLayers(s, plan), "0")} · Laufzeit {PrinterMonitorEstimates.FormatDuration(s.ElapsedMinutes)}";
        var (minutes, source) = PrinterMonitorEstimates.Remaining(s, plan, now);
        remaining.Text = "Restzeit " + PrinterMonitorEstimates.FormatDuration(minutes) + (source.Length == 0 ? "" : " · " + source);
        temperatures.Text = $"Düse {N(s.Nozzle, "0")} / {N(s.NozzleTarget, "0")} °C · Bett {N(s.Bed, "0")} / {N(s.BedTarget, "0")} °C";
        firmware.Text = "Firmwaremodus: " + PrinterFirmwareSpeed.Label(s.FirmwareSpeedMode) + (s.FirmwareSpeedPercent is { } percent ? $" · {percent:0} %" : "");
        var (planned, average) = plan?.Values(s, now) ?? (null, null);
        gauge.SetValue(planned);
        speeds.Text = $"Ø bisher {N(average, "0.0")} mm/s · gemessen {N(layerRate.Value(s, plan, now), "0.0")} mm/s";
        abort.IsEnabled = !requesting && PrinterAbortGuard.CanAbort(s, now);
        bool speed = !requesting && PrinterFirmwareSpeed.CanChange(s, now);
        for (int i = 0; i < modes.Length; i++) modes[i].IsEnabled = speed && s.FirmwareSpeedMode != i + 1;
        heat.IsEnabled = !requesting && PrinterTemperature.CanChange(s, now);
    }

    /// <summary>
    /// Sends one request for the last status and keeps the buttons disabled until the printer has
    /// confirmed or refused it.
    /// </summary>
    private async void Send(Func<PrinterStatus, Task> request, string confirmed)
    {
        if (last is not { } s || requesting) return;
        requesting = true;
        Render(s, DateTimeOffset.UtcNow);
        try
        {
            await request(s);
            notice.Text = confirmed;
        }
        catch (Exception ex) { notice.Text = ex.Message; }
        finally
        {
            requesting = false;
            if (last is { } current) Render(current, DateTimeOffset.UtcNow);
        }
    }

    private void SetTemperature()
    {
        // A blank box leaves that target unchanged.
        static int? Read(TextBox box, string name) => string.IsNullOrWhiteSpace(box.Text) ? null
            : int.TryParse(box.Text.Trim(), out int v) ? v : throw new FormatException(name + ": bitte ganze Grad Celsius eingeben.");
        int? n, b;
        try { n = Read(nozzle, "Düse"); b = Read(bed, "Bett"); }
        catch (FormatException ex) { notice.Text = ex.Message; return; }
        Send(s => client.RequestTemperature(s, n, b), "Temperatur bestätigt.");
    }

    private void Abort()
    {
        if (last is not { } s) return;
        if (MessageBox.Show(this, "Laufenden Druck „" + PrinterSpeedPlan.JobName(s.Filename) + "“ wirklich abbrechen? Das kann nicht rückgängig gemacht werden.", "Druck abbrechen",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        Send(current => client.RequestAbort(current), "Abbruchbefehl gesendet.");
    }
}
