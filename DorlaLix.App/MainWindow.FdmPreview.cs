/*
 * Exports the current FDM slice as G-code and switches the main window between its model view and
 * a layer preview. JobSave_Click confirms the slice still matches the model, loads the start/end
 * templates and validates. It then lets the user choose real machine code or a test-only file, and
 * writes through a temporary file that replaces the chosen target. ShowFdmJob and ExitFdmPreview
 * swap the model groups in the 3D scene for the preview overlay and back, locking and unlocking
 * controls as they go. Both share fdmPreviewActive, fdmViewCache and two debounce timers.
 * UpdateMotionSummary builds the time, speed-limit and per-feature text shown in the preview
 * panel, and RefreshTravelScreen draws the chosen layer's travel moves over the view.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;
using DorlaLix.Core;

namespace DorlaLix.App;
public partial class MainWindow
{
    /// <summary>
    /// Save handler with several gates in a fixed order: resin hand-off, busy guard, stale-slice
    /// check, template load, validation, colour and feed checks, user confirmation, an
    /// offline-suitability recheck, then the file write.
    /// </summary>
    async void JobSave_Click(object sender, RoutedEventArgs e)
    {
        // Resin jobs are handed off before the busy guard, so none of the FDM checks below apply
        // to them.
        if (Profile.Technology == PrintTechnology.Resin) { await SaveResinJob(); return; }
        if (busy || Profile.Technology != PrintTechnology.Fdm) return;
        // A false result means the model or settings changed after slicing, so the stored job no
        // longer matches what is shown.
        if (!CurrentFdmJob()) { Status.Text = "Bitte zuerst neu slicen (Modell oder Einstellungen geändert)."; return; }
        // Local copies keep the background write below on the same job and profile objects while
        // dialogs are awaited.
        var job = fdmJob; var profile = Profile;
        FdmMachineCode machineCode;
        // If the templates cannot be loaded, both kinds of export are blocked.
        try { machineCode = ReadMachineCode(profile); }
        catch (Exception ex) { MessageBox.Show(this, "G-Code-Vorlagen konnten nicht geladen werden: " + ex.Message, "Export gesperrt", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // A null result is the only way to reach real machine code; any text marks the job as
        // blocked.
        string? problem = FdmMachineWriter.Validate(job, profile, machineCode);
        // Take(2) stops after the second distinct colour. Two or more colours without the "ACE"
        // feed turn an otherwise valid job into a blocked one.
        if (problem is null && job.Settings.Feed != "ACE" && items.SelectMany(o => o.Colors).Distinct().Take(2).Count() > 1) problem = "Mehrfarbdruck benötigt ACE.";
        // Valid "ACE" jobs leave this method entirely and are saved by ExportAceFilesAsync.
        if (problem is null && job.Settings.Feed == "ACE") { await ExportAceFilesAsync(job, profile, machineCode); return; }
        bool machine = problem is null;
        // The test-only fallback needs a complete job that is not vase mode and not calibration,
        // without "ACE" feed and without any support, tower or purge paths.
        bool printablePreview = !machine && job.Complete && !job.Settings.VaseMode && job.Calibration is null && job.Settings.Feed != "ACE" && !job.Layers.SelectMany(l => l.Paths).Any(p => p.Kind is FdmPathKind.Support or FdmPathKind.Tower or FdmPathKind.TowerPurge);
        if (!machine && !printablePreview)
        {
            // At most ten warnings with the block prefix are listed as reasons.
            var reasons = job.Warnings.Where(w => w.StartsWith("DRUCKSPERRE:", StringComparison.Ordinal)).Take(10);
            MessageBox.Show(this, problem + "\n\n" + string.Join("\n", reasons) + "\n\nKein druckbarer Bahnplan. Die Diagnose liegt unter %LOCALAPPDATA%\\DorlaLix\\Slicing-Diagnose.txt.", "Maschinenexport gesperrt", MessageBoxButton.OK, MessageBoxImage.Warning); return;
        }
        if (machine)
        {
            // Yes keeps machine output, No downgrades it to test output, and Cancel aborts. For a
            // flow calibration the message shows the Start–End range; otherwise it shows the
            // computed flow limit.
            var confirm = MessageBox.Show(this, "Einfarbiger Maschinen-G-Code für Kobra 3 Max (direkte Spule).\n"
                + (job.Calibration is { IsFlow: true } c ? $"Volumenstrom-Kalibrierung {c.Start}–{c.End} mm³/s (Testgrenze, beaufsichtigen und bei Extrusionsfehlern abbrechen)." : $"Volumenstromlimit {FdmMachineWriter.FlowLimit(job.Settings):0.#} mm³/s")
                + ", erste Schicht max. 45 mm/s.\n" + (job.SupportReport is { Paths: > 0 } sr ? $"Stützen: geometrisch geprüft, {sr.Unresolved} Astabschnitte ausgelassen. Kontakt und Tragfähigkeit prüfen, Druck beaufsichtigen.\n" : "")
                + (job.BridgeReport is { UnanchoredRuns: > 0 } br ? $"Hinweis: {br.UnanchoredRuns} einseitig/unverankert gemeldete Brückenabschnitte. Vorschau sorgfältig prüfen.\n" : "")
                + (machineCode.IsCustom(profile) ? "Eigener Start-/Endcode aktiv. Dessen Befehle und Fahrwege werden nicht auf Kollisionen geprüft; bitte den gesamten Maschinen-G-Code vor dem Druck kontrollieren.\n" : "")
                + "Erster Druck nur unter Aufsicht. Druckerprofil, Material, Düse und Plattenlage kontrollieren.\n\nJa = Maschinen-G-Code speichern; Nein = reine Prüfausgabe; Abbrechen = zurück.",
                "DorlaLix · Maschinen-G-Code", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (confirm == MessageBoxResult.Cancel) return;
            // Choosing No here sets machine to false even for jobs that failed the
            // printablePreview conditions, which is why the next check repeats them.
            machine = confirm == MessageBoxResult.Yes;
        }
        else if (MessageBox.Show(this, problem + "\n\n" + string.Join("\n", job.Warnings.Take(12)) + "\n\nNur offline Prüf-G-Code speichern (nicht drucken)?", "Maschinenexport gesperrt", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Repeats the printablePreview conditions. A valid job with supports, calibration or tower
        // paths whose user picked No is stopped here, because the offline writer cannot represent
        // it.
        if (!machine && (!job.Complete || job.Settings.VaseMode || job.Calibration is not null || job.Layers.SelectMany(l => l.Paths).Any(p => p.Kind is FdmPathKind.Support or FdmPathKind.Tower or FdmPathKind.TowerPurge) || job.Settings.Feed == "ACE"))
        { MessageBox.Show(this, "Dieser Bahnplan ist auch für die bisherige Offline-Ausgabe nicht geeignet. Die 3D-Schichtvorschau und Slicing-Diagnose bleiben verfügbar.", "Export gesperrt", MessageBoxButton.OK, MessageBoxImage.None); return; }
        var save = new SaveFileDialog { Filter = "G-Code (*.gcode)|*.gcode", FileName = machine ? "DorlaLix_Einfarbig_Test.gcode" : "DorlaLix_NICHT_DRUCKEN.gcode" };
        if (save.ShowDialog(this) != true) return;
        // The temporary name sits next to the target with a unique suffix. A failed write
        // therefore never touches the chosen file, and File.Move overwrites it only after writing
        // finished.
        var tmp = save.FileName + ".dorlalix-" + Guid.NewGuid().ToString("N") + ".tmp";
        busy = true; Status.Text = "G-Code wird geschrieben …";
        try
        {
            // The file is written off the UI thread as UTF-8 without a byte-order mark. The using
            // block closes the writer before File.Move runs.
            await Task.Run(() => { using var writer = new StreamWriter(tmp, false, new UTF8Encoding(false)); if (machine) FdmMachineWriter.Write(writer, job, profile, machineCode: machineCode); else FdmSliceJob.WritePreviewGcode(writer, job); });
            File.Move(tmp, save.FileName, true);
            Status.Text = machine ? "Maschinen-G-Code gespeichert · nicht übertragen." : "Prüf-G-Code gespeichert.";
        }
        catch (Exception ex) { Status.Text = "Export: " + ex.Message; MessageBox.Show(this, ex.Message, "G-Code-Export", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { busy = false; try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { } }
    }
    /// <summary>
    /// Coalesces camera updates: calls within the same 16 ms interval lead to a single UpdateCamera
    /// on the next tick, and the update is skipped if the preview was closed in the meantime.
    /// </summary>
    void ScheduleFdmCamera()
    {
        if (fdmCameraTimer is null)
        {
            fdmCameraTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(16) };
            fdmCameraTimer.Tick += (_, _) => { fdmCameraTimer.Stop(); if (fdmPreviewActive) UpdateCamera(); };
        }
        if (!fdmCameraTimer.IsEnabled) fdmCameraTimer.Start();
    }
    /// <summary>
    /// Runs a pending camera update at once instead of waiting for the timer; it does nothing if
    /// none is pending.
    /// </summary>
    void FlushFdmCamera() { if (fdmCameraTimer?.IsEnabled == true) { fdmCameraTimer.Stop(); UpdateCamera(); } }
    /// <summary>
    /// Drops the visible-path lists, the opaque and transparent model groups and the travel drawing
    /// together, so they stay consistent.
    /// </summary>
    private void ClearFdmGeometry()
    {
        fdmVisible.Clear(); fdmTransparentVisible.Clear();
        fdmOpaque.Children.Clear(); fdmTransparent.Children.Clear();
        ClearTravelScreen();
    }
    /// <summary>
    /// The transparent group is added after the opaque one so it is drawn later, which transparent
    /// surfaces need to blend over solid geometry.
    /// </summary>
    private void SetupFdmGroups()
    {
        fdmOverlay.Children.Clear();
        fdmOverlay.Children.Add(fdmOpaque);
        fdmOverlay.Children.Add(fdmTransparent);
    }
    /// <summary>
    /// Draws the XY travel moves of the layer SetTravelScreen chose, at that layer's height, over
    /// the view; it runs again after every camera change and resize. Normal moves, retracts and
    /// filament changes go to their own path. A move with an end behind the camera is left out, the
    /// rest is clipped to the view.
    /// </summary>
    void RefreshTravelScreen()
    {
        if (TravelScreenCanvas is null || travelScreenJob?.MotionReport is not { } report || travelScreenLayer < 0
            || travelScreenLayer >= report.Layers.Length || travelScreenLayer >= travelScreenJob.Layers.Length) return;
        EnsureTravelScreen();
        float z = (float)travelScreenJob.Layers[travelScreenLayer].Z;
        var geometries = new[] { new StreamGeometry(), new StreamGeometry(), new StreamGeometry() };
        var contexts = geometries.Select(g => g.Open()).ToArray();
        foreach (var travel in report.Layers[travelScreenLayer].Travels)
        {
            if (!ProjectHandle(new System.Numerics.Vector3(travel.From, z), out var from) || !ProjectHandle(new System.Numerics.Vector3(travel.To, z), out var to)
                || !ClipTravelLine(ref from, ref to, View.ActualWidth, View.ActualHeight)) continue;
            var context = contexts[travel.ToolChange ? 2 : travel.Retract ? 1 : 0];
            context.BeginFigure(from, false, false);
            context.LineTo(to, true, false);
        }
        for (int type = 0; type < 3; type++)
        {
            contexts[type].Close();
            geometries[type].Freeze();
            travelShadows[type].Data = travelLines[type].Data = geometries[type];
        }
        TravelScreenCanvas.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Debounces preview rebuilds to one QueueFdmView per 50 ms. Nothing is scheduled outside the
    /// preview or before a view cache exists.
    /// </summary>
    private void ScheduleFdmView()
    {
        if (!fdmPreviewActive || fdmViewCache is null) return;
        if (fdmRefreshTimer is null)
        {
            fdmRefreshTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
            fdmRefreshTimer.Tick += (_, _) => { fdmRefreshTimer.Stop(); QueueFdmView(); };
        }
        if (!fdmRefreshTimer.IsEnabled) fdmRefreshTimer.Start();
    }

    /// <summary>
    /// A job without layers only shows its warnings and never enters preview mode.
    /// </summary>
    void ShowFdmJob(FdmJob job, PrinterProfile profile)
    {
        if (job.Layers.Length == 0) { MessageBox.Show(this, string.Join("\n", job.Warnings), "Slicen", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        fdmPreviewActive = true;
        View.IsHitTestVisible = false;
        HideTowerPreview();
        fdmRefreshTimer?.Stop();
        ClearFdmGeometry();
        // The model, selection, wand and cut groups leave the scene while the preview is shown;
        // ExitFdmPreview adds them back.
        foreach (var group in new[] { objects, selectionOverlay, wandOverlay, cutOverlay }) scene.Children.Remove(group);
        SetupFdmGroups();
        scene.Children.Add(fdmOverlay);
        BrushCanvas.Visibility = HandleCanvas.Visibility = Visibility.Collapsed;
        // The filament manager and printer monitor stay usable; the calibration button stays
        // enabled only for calibration jobs.
        foreach (var button in JobTopCommands.Children.OfType<Button>()) if (button != JobFilamentManagerButton && button != JobPrinterMonitorButton && (button != JobCalibrationButton || job.Calibration is null)) button.IsEnabled = false;
        JobSidebar.IsEnabled = JobModelTools.IsEnabled = ThemeToggleButton.IsEnabled = false;
        JobViewButton.Content = "Modellansicht";
        JobPreviewPanel.Visibility = Visibility.Visible;
        JobPreviewWarnings.Text = $"{(job.Calibration is null ? "Normaler FDM-Druck" : "Kalibrierdruck")} · Berechneter Bahnplan: Stützen {job.Settings.Supports} · Brückenplanung {(job.Settings.EmptyInteriorBridges ? "Ein" : "Aus")} · Zuführung {job.Settings.Feed}\n" + string.Join("\n", job.Warnings);
        UpdateMotionSummary(job);
        // If the cache already holds this job, the slider keeps its layer and only the view is
        // rebuilt. Otherwise the slider jumps to the top layer and a new cache build starts.
        bool currentPreviewLoaded = fdmViewCache is not null && ReferenceEquals(fdmViewCache.Job, job);
        JobLayerSlider.Maximum = job.Layers.Length;
        if (!currentPreviewLoaded) JobLayerSlider.Value = job.Layers.Length;
        // Highest speed used for colouring, never below 1. For example, speed 200 with a
        // calibration layer at 300 gives 300.
        fdmMaxSpeed = Math.Max(1, Math.Max(job.Settings.Speed, job.Layers.Max(l => l.CalibrationSpeed)));
        UpdateFdmColorControls();
        if (currentPreviewLoaded) QueueFdmView(); else PrepareFdmView(job);
    }
    /// <summary>
    /// Does nothing when the preview is not active. The pending camera update is flushed before the
    /// geometry is cleared.
    /// </summary>
    void ExitFdmPreview()
    {
        if (!fdmPreviewActive) return;
        FlushFdmCamera();
        fdmRefreshTimer?.Stop();
        ClearFdmGeometry();
        fdmPreviewActive = false;
        View.IsHitTestVisible = true;
        // Cancels any in-flight view build so it cannot fill the overlay after leaving the
        // preview.
        fdmViewCancel?.Cancel(); fdmViewCancel = null;
        scene.Children.Remove(fdmOverlay);
        fdmOverlay.Children.Clear();
        // The Contains check prevents adding a group twice if it is already in the scene.
        foreach (var group in new[] { objects, selectionOverlay, wandOverlay, cutOverlay }) if (!scene.Children.Contains(group)) scene.Children.Add(group);
        BrushCanvas.Visibility = HandleCanvas.Visibility = Visibility.Visible;      foreach (var button in JobTopCommands.Children.OfType<Button>())
            if (button != JobFilamentManagerButton) button.IsEnabled = true;
        JobSidebar.IsEnabled = JobModelTools.IsEnabled = ThemeToggleButton.IsEnabled = true;
        JobViewButton.Content = "Slice-Ansicht";
        JobPreviewPanel.Visibility = Visibility.Collapsed;
        RefreshSelectionOutline();
        RefreshTowerPreview(true);
    }

    /// <summary>
    /// The same button toggles into and out of the preview; for resin it opens the resin preview
    /// instead.
    /// </summary>
    private void JobModelView_Click(object s, RoutedEventArgs e)
    {
        if (Profile.Technology == PrintTechnology.Resin) { ShowResinPreview(); return; }
        if (busy || Profile.Technology != PrintTechnology.Fdm) return;
        if (fdmPreviewActive) { ExitFdmPreview(); return; }
        if (!CurrentFdmJob() || fdmJob is null || fdmJob.Layers.Length == 0) { Status.Text = "Bitte zuerst slicen (oder Modell/Einstellungen neu berechnen)."; return; }
        ShowFdmJob(fdmJob, Profile);
        UpdateFilamentStockInfo();
    }
    /// <summary>
    /// Non-finite or negative input gives a dash. The clamp keeps TimeSpan.FromSeconds from
    /// overflowing. For example, 3725 s gives "1 h 02 min" and 95 s gives "1 min 35 s"; hours are
    /// not wrapped at 24.
    /// </summary>
    private static string MotionDuration(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) return "—";
        var t = TimeSpan.FromSeconds(Math.Min(seconds, TimeSpan.MaxValue.TotalSeconds - 1));
        return t.TotalHours >= 1 ? $"{(long)t.TotalHours} h {t.Minutes:00} min" : $"{t.Minutes} min {t.Seconds:00} s";
    }
    /// <summary>
    /// Kinds without a label fall back to the enum name.
    /// </summary>
    private static string FeatureName(FdmPathKind kind) => kind switch
    {
        FdmPathKind.Outer => "Außenwand", FdmPathKind.Inner => "Innenwand", FdmPathKind.Bottom => "Boden", FdmPathKind.Top => "Deckel",
        FdmPathKind.Skin => "Boden/Deckel", FdmPathKind.Infill => "Infill", FdmPathKind.Support => "Stützen", FdmPathKind.Tower => "Turmstruktur",
        FdmPathKind.TowerPurge => "Turmspülung", FdmPathKind.Adhesion => "Bodenhaftung", FdmPathKind.Bridge => "Brücken", _ => kind.ToString() };
    /// <summary>
    /// The estimate covers the whole job. The trailing separator lets the result be used directly
    /// as a prefix in the motion line.
    /// </summary>
    private string EstimatedPrintLabel(FdmJob job, FdmMotionReport r)
    {
        double seconds = FdmPrintTimeEstimate.EstimatedSeconds(job, Profile);
        return "Druckzeit ca. " + MotionDuration(seconds) + " (Schätzung ohne Aufheizen/Start/Ende) · ";
    }
    private void UpdateMotionSummary(FdmJob job)
    {
        // Without a motion report both text blocks are emptied, so values from an earlier job are
        // not left on screen.
        if (job.MotionReport is not { } r) { JobMotionInfo.Text = ""; JobMotionDetails.Text = ""; return; }
        JobMotionInfo.Text = $"{EstimatedPrintLabel(job, r)}Tempo {job.RequestedSpeed ?? job.Settings.Speed} → {job.Settings.Speed} mm/s · Bewegungszeit ca. {MotionDuration(r.TotalSeconds)} · XY-Leerfahrt {r.TravelMm/1000:F2} m · {r.Retracts:N0} Rückzüge geplant";
        // extrusionLimit divides the volume limit by the cross-section nozzle × layer × flow
        // fraction. For example, 20 mm³/s with a 0.4 nozzle, 0.2 layer and 100 % flow gives 20 /
        // 0.08 = 250 mm/s.
        var p = job.Settings; double volumeLimit = FdmMachineWriter.FlowLimit(p); double extrusionLimit = volumeLimit / (p.Nozzle * p.Layer * p.FlowPercent / 100);
        var limitDetails = new List<string> { $"{p.SpeedMode} · Wunsch {job.RequestedSpeed ?? p.Speed} mm/s · wirksames Limit {p.Speed} mm/s · Arbeits-Volumenstromlimit {volumeLimit:0.#} mm³/s · Beschleunigung {FdmSpeedPlanner.Acceleration(p)} mm/s² · Kurvenlimit {FdmSpeedPlanner.LateralAcceleration(p):0} mm/s² · rechnerische Volumenstromgrenze {extrusionLimit:0.#} mm/s · Düse {p.Nozzle:0.##} / Schicht {p.Layer:0.##} mm." };
        // Average extrusion speed is the total feature length divided by extrusion time, or 0 when
        // there is no extrusion time.
        limitDetails.Add($"Geplante Spitze {job.Layers.Max(l => l.MaxPlannedSpeed):0.#} mm/s · Ø Extrusionsweg / Extrusionszeit {(r.ExtrusionSeconds>0 ? r.Features.Sum(f=>f.LengthMm)/r.ExtrusionSeconds : 0):0.#} mm/s · Leerfahrt-Soll {p.TravelSpeed} mm/s.");
        limitDetails.Add($"Extrusion {MotionDuration(r.ExtrusionSeconds)} · XY {MotionDuration(r.TravelSeconds)} · Z {MotionDuration(r.ZSeconds)} · Rückzug {MotionDuration(r.RetractSeconds)}");
        limitDetails.Add($"Fahrten: {r.TravelCount:N0} · erkennbare Filamentwechsel: {r.Changes:N0}");
        limitDetails.Add("Bewegungsmodell ohne Aufheizen, Start/Ende und ACE-Firmwarebewegungen. Gesamtzeit beim Kobra-ACE mit vorläufigem Zuschlag von 75 s pro tatsächlichem Wechsel (Referenzschätzung); keine garantierte Druckdauer.");
        limitDetails.Add("Vollständiger Bahnverbrauch nach Funktion (Volumen; Turmspülung hier nur tatsächlich auf Turm geplante Bahnen).");
        if (p.KobraInteriorAcceleration > 0) limitDetails.Add($"Kobra-Innenwände/Infill bis {p.KobraInteriorAcceleration} mm/s²; Dach, Außenwände, Stützen und Brücken behalten {FdmSpeedPlanner.Acceleration(p)} mm/s². Kurze Leerfahrten ohne zusätzliche Beschleunigungsbefehle.");
        // Calibration details appear only for profiles the machine writer supports; a scale of 0
        // means no correction applies.
        if (FdmMachineWriter.Supports(Profile))
        {
            var correction = FdmKobraTimeCalibration.Totals(job);
            double scale = FdmKobraTimeCalibration.Scale(job);
            if (scale > 0) limitDetails.Add($"Kobra-ETA: begrenzte Kleinmodell-Kalibrierung ({scale:P0} Gewicht); +{MotionDuration(correction.Extra)} Richtungswechsel/Z/Rückzug · +{MotionDuration(correction.Command)} Komplexität · +{MotionDuration(correction.Skin)} Deck-/Boden · +{MotionDuration(correction.Retract)} Rückzüge. Keine Geschwindigkeitsänderung.");
            else limitDetails.Add("Kobra-ETA: Bewegungsmodell ohne pauschale Messzuschläge; für diese Jobgröße bzw. dieses Profil fehlen vergleichbare Messwerte. ACE-Wechsel wie bisher separat.");
        }
        // Both Insert(0) calls put lines at the top. The route line is inserted last, so it comes
        // first and the speed-cap note second.
        if (job.RequestedSpeed is { } reqSpeed && reqSpeed > p.Speed) limitDetails.Insert(0, "Profiltempo begrenzt durch vorhandene Maschinen-/Materialgrenzen.");
        // The base size prints ts[0] for both sides. Purge and structure volumes are summed and
        // divided by 1000 to give cm³.
        if (job.TowerReport is { LayerSizes: { Length: > 0 } ts } tr) limitDetails.Add($"Reinigungsturm: {(tr.CompactSolid ? "kompakt, voll gefüllt" : tr.SparseLayers > 0 ? "sparsam mit Querrippen" : "Standard")} · Basis {ts[0]:0.#} × {ts[0]:0.#} mm · oben {ts[^1]:0.#} mm · {(tr.PurgeMm3+tr.StructureMm3)/1000:0.##} cm³ · Turmstruktur mit letztem Wechsel gebündelt.");
        if (job.RouteReport is { } route) limitDetails.Insert(0,$"Modellroute vor Turm/Bodenhaftung: {route.BeforeMm/1000:F3} → {route.AfterMm/1000:F3} m · {route.SeamsMoved:N0} versetzte Wandnähte · {route.Reordered:N0} umsortiert · {route.Reversed:N0} gewendet, {route.CrossingRejected:N0} Kandidaten wegen Außenwandprüfung verworfen.");
        if (job.BridgeReport is { } b) limitDetails.Add($"Brücken: {b.BridgeMm:F1} mm · {b.UnanchoredRuns:N0} nicht beidseitig verankerte Abschnitte · {b.IncompleteLayers} unvollständig prüfbare Schichten.");
        // Stage i starts at Z = i × StageHeight. With a StageHeight of 5, stage 2 starts at Z 5.00
        // mm.
        if (job.Calibration is { } recipe) limitDetails.Add("Kalibrierstufen: " + string.Join(" · ", recipe.Values().Select((v,i)=>$"{i+1}: {v} {recipe.Unit} ab Z {i*recipe.StageHeight:F2} mm")));
        // Features without any paths are left out of the list.
        foreach (var f in r.Features.Where(f => f.Paths>0))
            limitDetails.Add($"{FeatureName(f.Kind)}: {f.Paths:N0} Bahnen · {f.LengthMm/1000:F2} m · {f.VolumeMm3/1000:F2} cm³ · {MotionDuration(f.Seconds)}");
        JobMotionDetails.Text = string.Join("\n", limitDetails);
    }
}
