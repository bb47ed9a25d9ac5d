/*
 * Asynchronous editing and slicing handlers for the main window. Geometry work runs on the thread
 * pool, and results come back to the UI thread through ReplaceSelected or window fields.
 * SliceWithFdmEngine collects the ordered objects and settings and may place a purge tower behind
 * a cancellable dialog. It then runs a fixed chain of FdmJob passes on a worker thread and stores
 * the job together with the inputs that produced it. BuildFdmViewCache turns a finished job into
 * per-layer preview parts and merged blocks, and reports progress only while its request is still
 * the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using DorlaLix.Core;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the precise transform dialog for the selected object; its values are applied only
    /// when the dialog closed with Übernehmen.
    /// </summary>
    private async void Transform_Click(object s, RoutedEventArgs e)
    {
        if (busy || SelectedObject is not { } item) return;
        var d = new TransformDialog { Owner = this };
        if (DialogLayoutStore.ShowDialog(d, true) != true) return;
        await RunEdit(() => ApplyTransform(item, d));
    }

    /// <summary>
    /// Transforms the mesh on a worker thread. The model is dropped onto the bed with OnBed only
    /// when the rotation is non-zero, so a pure translation or scale keeps its Z position. The
    /// rotation is also appended to the object's stored orientation.
    /// </summary>
    private async Task ApplyTransform(SceneObject item, TransformDialog d)
    {
        Mesh resulting = await Task.Run(() =>
        {
            var moved = MeshEditing.Transform(item.Mesh, d.Translation, d.Rotation, d.Scale);
            return d.Rotation == Vector3.Zero ? moved : MeshEditing.OnBed(moved);
        });
        // item.Colors is passed unchanged alongside the new mesh, one entry per face as before.
        await ReplaceSelected(resulting, item.Colors,
            ObjectOrientation.Append(item.Orientation, d.Rotation));
        Status.Text = "Transformation übernommen";
    }

    /// <summary>
    /// Only the face colour array is recomputed, off the UI thread, and the mesh is passed back
    /// unchanged. The clicked face is resolved from three vertex indices through the topology built
    /// for this mesh.
    /// </summary>
    private async Task ApplyRegionTool(SceneObject item, Vector3 point, byte slot, int mode, float angle, int vertexA, int vertexB, int vertexC, bool curved, float radius)
    {
        byte[] colors = await Task.Run(() =>
            RegionPainting.Paint(item.Mesh, item.Colors, point, slot, mode, angle, PaintTopology.For(item.Mesh).FindFace(vertexA, vertexB, vertexC), curved, radius));
        await ReplaceSelected(item.Mesh, colors);
    }

#if FDM_ENGINE_LEGACY
    /// <summary>
    /// Returns null when busy, when the source is not Om3mf/M3mf, when more than one object is
    /// ordered, when tower placement is cancelled, or when the outer setup throws. Otherwise it
    /// returns the fdmJob field, which is also null if slicing was cancelled or failed. When native
    /// is false, this method only remaps fill and adds legacy warnings.
    /// </summary>
    private async Task<FdmJob?> SliceWithFdmEngine(bool native)
    {
        // Clears the pending join-preview flag and starts VisibleAssemblyJoin without awaiting it.
        sliceAssemblyJoinPendingPreview = false; _ = VisibleAssemblyJoin();
        if (busy || Source is not (FdmSource.Om3mf or FdmSource.M3mf)) return null;
        // span is null unless `two` is set, and a null span is one of the conditions for tower
        // placement. Settings fall back to clamped when fdmSettings is null.
        var span = two == null ? default(TimeSpan?) : two.Start - one.Start; var source = OrderedObjects().ToArray(); var settings = fdmSettings ?? clamped;
        FdmTowerPlacement? towerGeometry = null; string? towerNote = null; string towerPlacement = "none"; Window? dialog = null; bool done = false;
        // requested keeps the user's values plus the profile speed. settings may be altered below,
        // and requested is what the warnings and the final speed report refer to.
        var requested = settings with { Speed = profile.Speed };
        if (!native && requested.Fill != 0)
        {
            // Legacy mode only: a non-zero fill is mapped through EffectiveFillPercent, while zero
            // fill stays zero. This first warning replaces Warning.Text, and the ones after it
            // append.
            var mapped = EffectiveFillPercent(requested.Fill);
            settings = settings with { Fill = mapped };
            Warning.Text = $"Hinweis: Der Legacy-Kompatibilitätsmodus rechnet Füllung 25 % als {mapped} % und setzt die Schichthärte auf 0,30 mm. Dies ersetzt nicht die native Hexagon-Füllung.";
            RefreshWarnings();
        }
        // A newline is prefixed only when Warning.Text already holds text, so the messages stack
        // one per line.
        if (!native && requested.VolumetricFlow != 12)
            Warning.Text += $"{(Warning.Text.Length == 0 ? "" : "\n")}Legacy-Kompatibilität rechnet ACE derzeit grob aus Temperatur + Bahnbreite x Geschwindigkeit statt mit dem gewählten Volumenstromprofil {requested.VolumetricFlow} mm³/s.";
        if (!native && requested.Support != SupportKind.Off)
            Warning.Text += $"{(Warning.Text.Length == 0 ? "" : "\n")}Legacy-Kompatibilität erzeugt gewähltes Supportmaterial nicht als Extrusion; alle regelbaren Supporteinstellungen werden ignoriert.";
        if (!native && requested.Tower != "Aus")
            Warning.Text += $"{(Warning.Text.Length == 0 ? "" : "\n")}Legacy-Kompatibilität rechnet Tower 0 % GF nicht als Extrusion; die Offline-Slicevorschau wird vollständig als Fehler markiert.";
        var colors = BuildPalette(legacyCompatibility: !native);
        // A resolved material's multiplier wins. Otherwise the user value is floored at 0.1, so
        // for example 0 becomes 0.1.
        double multiplier = FilamentMaterial.Resolve(requested.MaterialType) is { } resolvedMaterial
            ? resolvedMaterial.PressureMultiplier : Math.Max(0.1, requested.PressureMultiplier);
        // The same purge matrix feeds the tower schedule, colour-order optimisation and tower
        // planning, so it is built once from all objects' face colours and the palette.
        var planningMatrix = FdmMachineModel.PurgeMatrix(
            FdmMachineModel.PlanningColors(source.Select(o => o.Colors).ToArray(), colors), profile, requested.Purge, multiplier);
        // Everything below uses source[0] for single-object paths, so more than one object is
        // rejected here.
        if (source.Length > 1) { ShowMessage(Window.GetWindow(this), "FDM-Druck", "Der Offline-FDM-Motor schneidet derzeit ein Modell, eine Baugruppe oder einen kompatiblen .om-.3mf-Projektdruck. Löse mehrere ungeeignete Körper in Einzeldrucke auf."); return null; }
        busy = true;
        // A placement label saved from an earlier successful slice is reused, and no new placement
        // is computed. towerGeometry and towerNote stay null on this branch, so the later tower
        // steps are skipped.
        if (native && slicedTowerPlacement is not null)
        {
            towerPlacement = slicedTowerPlacement;
        }
        else if (native && span is null && requested.Tower != "Aus"
                 && source.Length == 1 && fdmColors is null)
        {
            // Placement runs only for a native slice with no span, an active tower, one object and
            // no fdmColors. Cancellation aborts the whole slice. ArgumentOutOfRange and
            // InvalidOperation exceptions, like any other exception, leave towerGeometry null and
            // only record a note, so slicing continues.
            try
            {
                // The snapshot is taken on the UI thread before the work moves to the thread pool.
                TowerPlanSnapshot snapshot = CaptureTowerPlan(source[0], requested);
                dialog = new Window { Title = "DorlaLix Native FDM", Width = 480, Height = 170, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
                var label = new TextBlock { Text = "Reinigungsturm wird kollisionsfrei platziert …", Margin = new Thickness(18), TextWrapping = TextWrapping.Wrap };
                var cancel = new Button { Content = "Abbrechen", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 0, 18, 12) };
                var bar = new ProgressBar { Height = 8, Margin = new Thickness(18, 0, 18, 0), Minimum = 0, Maximum = 100 };
                var panel = new DockPanel(); dialog.Content = panel;
                // The bar creeps toward 95 over 15 seconds until real progress steps arrive.
                bar.BeginAnimation(ProgressBar.ValueProperty, new DoubleAnimation(95, TimeSpan.FromSeconds(15))); panel.Children.Add(label); DockPanel.SetDock(cancel, Dock.Bottom); panel.Children.Add(cancel); panel.Children.Add(bar);
                var cancellation = new CancellationTokenSource();
                // Progress<T> is created on the UI thread, so the callbacks run there and may
                // touch the controls. They are ignored once cancellation has been requested.
                var optionProgress = new Progress<TowerPlanningStep>(step =>
                {
                    if (dialog is not null && !cancellation.IsCancellationRequested)
                    {
                        label.Text = step.Text;
                        // A percentage below 0 or above 100 switches the bar to indeterminate
                        // mode.
                        bar.IsIndeterminate = step.Percent is < 0 or > 100;
                        if (!bar.IsIndeterminate)
                        {
                            var animation = new DoubleAnimation(step.Percent!.Value, TimeSpan.FromMilliseconds(130)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                            // The running animation, including the 15-second placeholder, is
                            // removed before the next 130 ms ease-out starts.
                            bar.BeginAnimation(ProgressBar.ValueProperty, null);
                            bar.BeginAnimation(ProgressBar.ValueProperty, animation);
                        }
                    }
                });
                // Cancelling only requests a stop. The dialog stays open until the computation
                // notices it.
                cancel.Click += (_, _) => { cancellation.Cancel(); cancel.IsEnabled = false; label.Text = "Berechnung wird abgebrochen …"; };
                // While done is false, closing the window is refused and turned into a cancel
                // request.
                dialog.Closing += (_, args) => { if (!done) { args.Cancel = true; cancellation.Cancel(); label.Text = "Berechnung wird abgebrochen …"; } };
                dialog.Show();
                TowerPlacementOption option = await Task.Run(() => TowerPlacementComputation.ComputeSelectedOption(snapshot, optionProgress, cancellation.Token));
                // The wipe volume is floored at 0.1 mm³ before the machine material schedule is
                // built from the plan's columns, depth and the profile's manual purge.
                var ordered = FdmMaterialSchedule.BuildMachine(Math.Max(0.1, option.TowerPlan.EffectiveWipeMm3), option.TowerPlan.Columns, option.TowerPlan.DepthMm, profile.ManualPurgeMm3, planningMatrix);
                // The first argument is true only when the tower setting is exactly "0 % GF".
                towerGeometry = new FdmTowerPlacement(requested.Tower == "0 % GF", option.PlanarOrigin, option.GroundPosition,
                    option.TowerPlan.LayerHeightMm, ordered, option.TowerPlan.WipeVolumes, option.TowerPlan.RampColumns,
                    option.TowerPlan.Columns, option.TowerPlan.DepthMm, option.TowerPlan.InfillSpacingMm, option.TowerPlan.SkinSpacingMm, option.TowerPlan.EffectiveWipeMm3, option.TowerPlan.SafeDepthMm);
                // towerNote holds either a summary of the placed tower or the option's warning. It
                // is added to the job later only if the job has no TowerReport.
                towerNote = option.Warning is null
                    ? $"Reinigungsturm {option.Description}: Wand {towerGeometry.Columns.Count}, Tiefe {towerGeometry.Depth:0.0}, {towerGeometry.BrimLayers.Count} Brimmschichten, Skins {option.TowerPlan.SkinSpacingMm:0.00} mm, Füllung {option.TowerPlan.InfillSpacingMm:0.00} mm."
                    : option.Warning;
            }
            catch (OperationCanceledException) { done = true; busy = false; dialog?.Close(); Status.Text = "G-Code-Vorbereitung abgebrochen"; return null; }
            catch (Exception e) when (e is ArgumentOutOfRangeException or InvalidOperationException) { dialog?.Close(); towerNote = "Reinigungsturm wurde ausgelassen: " + e.Message; }
            catch (Exception e) { dialog?.Close(); towerNote = "Reinigungsturm-Platzierung fehlgeschlagen: " + e.Message; }
        }
        // A null calibration means a normal print. A quick recipe replaces the slicer entirely,
        // and any recipe skips the compaction, tower and speed-report steps.
        FdmCalibrationRecipe? calibration = FdmCalibrationProjectBuilder.Parse(calibrationPlan);
        try
        {
            // singleAce holds when there are no fdmColors and exactly one ThemeColors entry is
            // positive. done is reset so the Closing handler below blocks closing again.
            FdmJob? result = null; done = false; var cancellation = new CancellationTokenSource(); bool singleAce = fdmColors is null && ThemeColors.Count(v => v > 0) == 1;
            int? aceSlot = new AceSettingsStore().Load().SingleSlot;
            var label = new TextBlock { Text = native ? "DorlaLix Native · 0 %" : "Legacy-Kompatibilität wird vorbereitet …", Margin = new Thickness(18), TextWrapping = TextWrapping.Wrap };
            var cancel = new Button { Content = "Abbrechen", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 0, 18, 12) };
            var bar = new ProgressBar { Height = 8, Margin = new Thickness(18, 0, 18, 0), Minimum = 0, Maximum = 100 };
            // The tower dialog is reused if it exists. Its title and content are replaced, but
            // handlers attached earlier remain.
            dialog ??= new Window { Title = "DorlaLix Native FDM", Owner = Window.GetWindow(this), Width = 520, Height = 170, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
            dialog.Title = "FDM-Engine";
            var panel = new DockPanel(); dialog.Content = panel; panel.Children.Add(label); DockPanel.SetDock(cancel, Dock.Bottom); panel.Children.Add(cancel); panel.Children.Add(bar);
            // Both reporters stop updating after done or cancel, so late engine messages cannot
            // overwrite the "abgebrochen" text.
            var nativeProgress = new Progress<int>(percent => { if (!done && !cancellation.IsCancellationRequested) { bar.Value = percent; label.Text = $"DorlaLix Native · {percent} %"; } });
            IProgress<string> progress = new Progress<string>(text => { if (!done && !cancellation.IsCancellationRequested) label.Text = text; });
            cancel.Click += (_, _) => { cancellation.Cancel(); cancel.IsEnabled = false; label.Text = "Berechnung wird abgebrochen …"; };
            dialog.Closing += (_, e) => { if (!done) { e.Cancel = true; cancellation.Cancel(); label.Text = "Berechnung wird abgebrochen …"; } };
            dialog.Show();
            try
            {
                result = await Task.Run(() =>
                {
                    // A quick calibration builds from the first mesh alone. Otherwise the engine
                    // slices every mesh in source.
                    FdmJob? computed = calibration is not null && calibration.IsQuick
                        ? FdmQuickCalibration.Build(source[0].Mesh, profile, settings, calibration, nativeProgress, cancellation.Token)
                        : compute.BuildFdmSlice(source.Select(o => o.Mesh).ToArray(), profile, settings, nativeProgress, cancellation.Token);
                    // Every stage checks cancellation and returns a new job record through `with`,
                    // so each pass consumes the previous pass's output.
                    if (computed is not null && !cancellation.IsCancellationRequested)
                    {
                        progress.Report("Verbinde zusammenhängende Druckbahnen …");
                        computed = FdmPathContinuity.Apply(computed, cancellation.Token);
                        computed = FdmSkinMinimum.Apply(computed, cancellation.Token);
                    }
                    if (computed is not null && singleAce && aceSlot is not null && !cancellation.IsCancellationRequested)
                    {
                        progress.Report("Ordne alle Bahnen dem gewählten ACE-Fach zu …");
                        // The slot splits into groups of four, for example slot 6 gives ACE 6/4+1
                        // = 2 and Fach 6%4+1 = 3.
                        var singleSlot = aceSlot.Value;
                        IEnumerable<string> warnings = computed.Warnings.Append($"Einfarbiger ACE-Druck: ACE {singleSlot / 4 + 1}, Fach {singleSlot % 4 + 1}; keine Farbwechsel.");
                        if (settings.Tower != "Aus") warnings = warnings.Append("Reinigungsturm: bei einem einzigen ACE-Filament nicht benötigt; automatisch ausgelassen. Gespeicherte Turmeinstellung bleibt erhalten.");
                        // Every path in every layer is rewritten to the single slot, replacing any
                        // per-face colour mapping.
                        computed = computed with { Layers = computed.Layers.Select(l => l with { Paths = l.Paths.Select(p => p with { Slot = singleSlot }).ToArray() }).ToArray(), Warnings = warnings.ToArray() };
                    }
                    else if (computed is not null && settings.Feed == "ACE" && !cancellation.IsCancellationRequested)
                    {
                        progress.Report("Ordne Filamentfarben den Druckbahnen zu …");
                        // Multi-colour ACE: face colours are mapped to paths first, then colour
                        // order is optimised. Cancellation is rethrown, while any other failure
                        // marks the job incomplete with a DRUCKSPERRE warning instead of failing
                        // the slice.
                        computed = FdmFilamentPreview.Apply(computed, source.Select(o => new FdmFilamentPreview.Input(o.Mesh, o.Colors)).ToArray(), cancellation.Token);
                        progress.Report("Optimiere Farbreihenfolge und ACE-Wechsel …");
                        try { fdmColorPlan = FdmColorOrder.Optimize(computed, planningMatrix, cancellation.Token); computed = fdmColorPlan.Job; plannedPurgeVolumes = planningMatrix?.VolumeMm3; }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception optimizationError) { colorPlanningError = optimizationError.Message; computed = computed with { Complete = false, Warnings = computed.Warnings.Append("DRUCKSPERRE: ACE-Farbplanung fehlgeschlagen: " + optimizationError.Message).ToArray() }; }
                    }
                    if (computed is not null && !cancellation.IsCancellationRequested)
                    {
                        // Wall compaction needs no calibration and one distinct colour value
                        // across all objects. Take(2) stops after two distinct values, and objects
                        // with no colours give a count of 0, which skips the step.
                        if (calibration is null && source.SelectMany(o => o.Colors).Distinct().Take(2).Count() == 1)
                        {
                            progress.Report("Verdichte Maschinen-Wandpfade …");
                            computed = FdmWallCompaction.Apply(computed, cancellation.Token);
                        }
                        if (calibration is null)
                        {
                            computed = FdmInfillCompaction.Apply(computed, cancellation.Token);
                        }
                        progress.Report("Optimiere Fahrwege und Wandnähte …");
                        // Vase mode replaces route planning with a Z spiral, and it also excludes
                        // the tower and bridge steps below.
                        if (settings.VaseMode)
                        {
                            progress.Report("Berechne kontinuierliche Z-Spirale …");
                            computed = FdmVasePlanner.Apply(computed, cancellation.Token);
                        }
                        else
                        {
                            computed = FdmRoutePlanner.Apply(computed, cancellation.Token);
                        }
                        if (towerGeometry is not null && !settings.VaseMode && calibration is null)
                        {
                            progress.Report("Plane Reinigungsturm und Spülbahnen …");
                            // The tower is planned only with placed geometry, outside vase mode
                            // and outside calibration.
                            computed = FdmTowerPlanner.Apply(computed, towerGeometry, profile, planningMatrix, cancellation.Token, scarf: true, syncAfterColorChange: true, syncBeforeColorChange: true);
                        }
                        if (calibration is not null && computed.Layers.Length > 0)
                        {
                            computed = FdmCalibration.Apply(computed, calibration);
                        }
                        // Bridge checks are skipped in vase mode and for a calibration whose
                        // Template is empty.
                        if (!settings.VaseMode && (calibration is null || calibration.Template != ""))
                        {
                            progress.Report("Prüfe Brücken und Auflager …");
                            computed = FdmBridgePlanner.Apply(computed, cancellation.Token);
                        }
                        progress.Report("Plane Bodenhaftung …");
                        // Adhesion, cooling, speed planning and motion statistics always run in
                        // this order, whatever the mode.
                        computed = FdmBedAdhesion.Apply(computed, profile, cancellation.Token);
                        computed = FdmCoolingPlanner.Apply(computed, cancellation.Token);
                        progress.Report("Plane Drucktempo, Kurven und Beschleunigung …");
                        computed = FdmSpeedPlanner.Apply(computed, cancellation.Token);
                        progress.Report("Berechne Bewegungszeit und Rückzüge …");
                        computed = FdmMotionStatistics.Apply(computed, cancellation.Token);
                        if (calibration is null)
                        {
                            // RequestedSpeed records the user's wish, while the warning line also
                            // shows the effective limit from settings, which may differ.
                            computed = computed with
                            {
                                RequestedSpeed = requested.Speed,
                                Warnings = computed.Warnings.Append($"Leistungsprofil: {settings.SpeedMode}; Wunsch {requested.Speed} mm/s, wirksames Tempolimit {settings.Speed} mm/s, Volumenstrom {settings.MaxVolumetricFlow} mm³/s, Beschleunigung {FdmSpeedPlanner.Acceleration(settings)} mm/s².").ToArray()
                            };
                        }
                        // If placement produced only a note, with no geometry, the job gets a
                        // DRUCKSPERRE warning and Complete becomes false.
                        if (towerNote is not null && computed.TowerReport is null)
                        {
                            var warnings = computed.Warnings.Append(towerNote);
                            if (towerGeometry is null) warnings = warnings.Append("DRUCKSPERRE: Reinigungsturm-Reservierung nicht verfügbar oder kollidiert mit dem Modell.");
                            computed = computed with { Warnings = warnings.ToArray(), Complete = towerGeometry is not null && computed.Complete };
                        }
                        progress.Report("Berechne Filamentbedarf …");
                        // A failed estimate is stored in filamentEstimateError and does not fail
                        // the job.
                        try { filamentEstimate = FdmMaterialEstimate.Calculate(computed, cancellation.Token); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception estimateError) { filamentEstimateError = estimateError.Message; }
                    }
                    return computed;
                });
                fdmJob = result;
                if (cancellation.IsCancellationRequested) fdmJob = null;
                if (fdmJob is not null) { slicedObjects = source; slicedProfile = profile; slicedSettings = settings; slicedPalette = colors; slicedTowerPlacement = towerPlacement; }
            }
            catch (Exception e) { Status.Text = "Slicen: " + e.Message; fdmJob = null; }
            finally { done = true; busy = false; dialog.Close(); }
        }
        catch (Exception e) { Status.Text = "Slicen: " + e.Message; fdmJob = null; busy = false; return null; }
        // Returns the fdmJob field, so callers and the window share one result.
        return fdmJob;
    }
#endif

    /// <summary>
    /// req marks this build. Progress text is written only while the preview is active and req is
    /// still fdmViewCancel, so a superseded build stays silent.
    /// </summary>
    private Task<FdmViewCache?> BuildFdmViewCache(CancellationTokenSource req, FdmJob job, Mesh[] meshes, uint[]? displayPalette, bool speedColors, double speedMax, bool bridgeColors)
    {
        IProgress<int> progress = new Progress<int>(n =>
        {
            if (fdmPreviewActive && req == fdmViewCancel && !req.IsCancellationRequested)
                JobPreviewInfo.Text = $"Druckbahn-Geometrie wird vorbereitet: {n}/{job.Layers.Length} Schichten …";
        });
        return Task.Run<FdmViewCache?>(() =>
        {
            var layers = new FdmViewPart[job.Layers.Length];
            var diagnostics = new string[layers.Length];
            for (int i = 0; i < layers.Length; i++)
            {
                // Cancellation or a null part for any layer abandons the whole cache and returns
                // null.
                if (req.IsCancellationRequested) return null;
                var (part, diagnostic) = BuildFdmVisual(job, meshes, i, false, req.Token, true, displayPalette, speedColors, speedMax, bridgeColors);
                if (part is null || req.IsCancellationRequested) return null;
                layers[i] = part;
                diagnostics[i] = diagnostic;
                // Reports after every FdmViewBlockSize layers and after the last one. For example,
                // with a size of 10 and 25 layers it reports 10, 20 and 25.
                if ((i + 1) % FdmViewBlockSize == 0 || i + 1 == layers.Length) progress.Report(i + 1);
            }
            // Integer division: with 25 layers and a size of 10 there are 2 blocks covering layers
            // 0–19. Layers 20–24 appear only in the per-layer array.
            var blocks = new FdmViewPart[layers.Length / FdmViewBlockSize];
            // budget is passed by ref to every BatchFdmBlock call, so whatever one block changes
            // carries into the next.
            int budget = 1000000;
            for (int block = 0; block < blocks.Length; block++)
            {
                if (req.IsCancellationRequested) return null;
                var opaque = new Model3DGroup();
                var infill = new Model3DGroup();
                var support = new Model3DGroup();
                for (int k = 0; k < FdmViewBlockSize; k++)
                {
                    FdmViewPart layer = layers[block * FdmViewBlockSize + k];
                    // Layers with empty groups are left out of the block groups.
                    if (layer.Opaque.Children.Count > 0) opaque.Children.Add(layer.Opaque);
                    if (layer.Infill.Children.Count > 0) infill.Children.Add(layer.Infill);
                    if (layer.Support.Children.Count > 0) support.Children.Add(layer.Support);
                }
                // Freezing lets these groups, built on a worker thread, be used from the UI
                // thread. The opaque group goes to BatchFdmBlock instead.
                infill.Freeze();
                support.Freeze();
                blocks[block] = new FdmViewPart(BatchFdmBlock(opaque, ref budget, req.Token), infill, support);
            }
            // The cache keeps the job with its per-layer parts, blocks and per-layer diagnostics,
            // indexed like job.Layers.
            return new FdmViewCache(job, layers, blocks, diagnostics);
        });
    }
}
