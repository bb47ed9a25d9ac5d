/*
 * Handles the resin side of the main window: dragging a purge tower across the bed and saving its
 * position to a JSON file, slicing the resin job behind a modal progress dialog, explaining
 * failures, and switching a print view in and out for editing supports, raft and hollowing. The
 * busy flag keeps these actions from overlapping. resinJob and the resinSliced* fields record what
 * was sliced, and CurrentResinJob compares them with the live scene before a preview or export.
 * resinLayout holds the planned supports; CheckResinLayout drops it when models or settings
 * change. OpenResinPreparation swaps scene overlays and tool panels in, and ExitResinPreparation
 * puts them back.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DorlaLix.Core;

namespace DorlaLix.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns null when the tower is off, so callers can fall back to their own status text.
    /// Position and edge length are shown to one decimal, and a warning is appended while
    /// towerCollision is set.
    /// </summary>
    private string? TowerPlanNote()=>towerEnabled?$"Reinigungsturm-Reservierung ({towerSizeMode}): X={towerPosition.X:F1} Y={towerPosition.Y:F1}, {towerSize:F1} × {towerSize:F1} mm (Reservierung; Turmbahnen konnten nicht erzeugt werden oder sind nicht nötig).{(towerCollision?" ACHTUNG: Platzüberschneidung mit Modell.":"")}":null;
    /// <summary>
    /// Only the nearest hit along the ray counts, so a model in front of the tower blocks the pick.
    /// Returns false when there is no tower mesh or its overlay is not in the scene.
    /// </summary>
    private bool PickTower(Point pointer)
    {
        if (towerBody==null||!scene.Children.Contains(towerOverlay))return false;
        double nearest=double.PositiveInfinity;bool isTower=false;
        // Continue lets every hit through; each closer hit overwrites nearest and isTower, so the
        // final value describes the front-most mesh.
        VisualTreeHelper.HitTest(View,null,result=>{if(result is RayMeshGeometry3DHitTestResult hit&&hit.DistanceToRayOrigin<nearest){nearest=hit.DistanceToRayOrigin;isTower=hit.ModelHit==towerBody;}return HitTestResultBehavior.Continue;},new PointHitTestParameters(pointer));
        return isTower;
    }
    private void Tower_Down(object sender,MouseButtonEventArgs e)
    {
        if(busy||fdmPreviewActive||!towerEnabled||towerDragging||View.IsMouseCaptured)return;
        // A hit on the rotation ring wins over the tower. The bed point at height 0 under the
        // press is kept as the reference for later cursor deltas.
        Point p=e.GetPosition(View);if(PickRotationRing(p).HasValue||!PickTower(p)||!TryBedPoint(p,0,out towerMouseOrigin))return;
        // The start position is stored before capture so Tower_LostCapture can restore it. If
        // capture fails, no drag state is set.
        towerDragOrigin=towerPosition;if(!View.CaptureMouse())return;towerDragging=true;e.Handled=true;
    }
    /// <summary>
    /// The delta is measured from the press point, not the previous move, so no error builds up.
    /// Example: pressed at bed (10,20) with the tower at (50,50); the cursor at (15,18) gives
    /// (55,48) before ClampTower. Cursor positions off the bed are ignored.
    /// </summary>
    private void MoveTower(Point p){if(!TryBedPoint(p,0,out Vector3 bed))return;Vector3 delta=bed-towerMouseOrigin;towerPosition=ClampTower(new(towerDragOrigin.X+delta.X,towerDragOrigin.Y+delta.Y));UpdateTowerTransform();}
    private void Tower_Move(object sender,MouseEventArgs e){if(!towerDragging)return;MoveTower(e.GetPosition(View));e.Handled=true;}
    private void Tower_Up(object sender,MouseButtonEventArgs e)
    {
        // The last MoveTower commits the release point. towerDragging is cleared before the
        // capture is released, so the LostCapture handler sees no active drag and does not revert.
        if(!towerDragging)return;MoveTower(e.GetPosition(View));towerDragging=false;View.ReleaseMouseCapture();e.Handled=true;
        // The in-memory dictionary keeps the new position even when saving fails. On failure
        // SaveTowerPosition has already written its message, so that message is left in place.
        if(towerKey!=null)
        {
            towerPositions[towerKey]=towerPosition;
            if(!SaveTowerPosition())return;
        }
        Status.Text=TowerPlanNote()??"Reinigungsturm verschoben.";
    }
    /// <summary>
    /// Runs when capture ends without a normal mouse-up. The drag is abandoned and the tower jumps
    /// back to its start position. Events that arrive while capture is still held are ignored.
    /// </summary>
    private void Tower_LostCapture(object sender,MouseEventArgs e)
    {
        if(!towerDragging||View.IsMouseCaptured)return;
        towerDragging=false;towerPosition=towerDragOrigin;UpdateTowerTransform();
    }
    /// <summary>
    /// Writes the whole dictionary to a temp file, then moves it over the target with overwrite, so
    /// the target is replaced in one step rather than rewritten in place. If the file failed to
    /// load earlier, nothing is written, so a partial set never replaces it. Every failure reports
    /// in Status and returns false.
    /// </summary>
    private bool SaveTowerPosition()
    {
        if(towerStorageError)
        {
            Status.Text="Turmpositionsdatei konnte nicht geladen werden; nicht überschrieben.";
            return false;
        }
        string temp=TowerPositionPath+".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TowerPositionPath)!);
            File.WriteAllText(temp,JsonSerializer.Serialize(towerPositions,new JsonSerializerOptions{WriteIndented=true}));
            File.Move(temp,TowerPositionPath,true);
            return true;
        }
        catch(Exception ex)
        {
            Status.Text="Turmposition konnte nicht gespeichert werden: "+ex.Message;
            return false;
        }
        finally
        {
            // Cleanup also runs after a successful move, when the temp file is already gone. IO
            // errors here are swallowed so they cannot replace the method's result.
            try { if(File.Exists(temp))File.Delete(temp); }
            catch(IOException){}
        }
    }
    /// <summary>
    /// The job counts only if the same objects are present in the same order, with an equal profile
    /// and equal settings, as recorded at slice time.
    /// </summary>
    private bool CurrentResinJob() => resinJob != null && resinSlicedObjects != null && items.SequenceEqual(resinSlicedObjects) && Profile == resinSlicedProfile && ReadResinSettings() == resinSlicedSettings;
    /// <summary>
    /// The job is disposed before it is dropped. Clearing the snapshot makes CurrentResinJob false
    /// until the next successful slice.
    /// </summary>
    private void ClearResinJob() { resinJob?.Dispose(); resinJob = null; resinSlicedObjects = null; resinSlicedProfile = null; resinSlicedSettings = null; }

    /// <summary>
    /// Returns true when there is no layout, the layout still matches, or only its timing needed
    /// updating. An edited layout is discarded only after the user confirms; No is the default, and
    /// declining keeps the layout and returns false. An unedited layout is dropped silently so it
    /// gets re-planned.
    /// </summary>
    private bool CheckResinLayout(Mesh[] meshes, PrinterProfile p, ResinPrintSettings s)
    {
        if (resinLayout == null || resinLayout.Matches(meshes, p, s) || resinLayout.TryUpdateTiming(meshes, p, s))return true;
        if (resinLayout.Edited&&MessageBox.Show(this,"Modell oder Druckparameter geändert. Die bisherigen manuellen Stützen und Entleerungsöffnungen passen nicht mehr. Automatisch neu berechnen?","Resin · Druckansicht",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return false;
        resinLayout=null;return true;
    }

    private void SliceResin()
    {
        if (busy || items.Count == 0)
        {
            Status.Text = "Bitte Resin-Modell laden.";
            return;
        }
        // The old job is cleared first, so a failed or cancelled run never leaves a stale job
        // looking current.
        ExitFdmPreview();
        ClearResinJob();
        // Items, profile and settings are captured once. The worker and the later snapshot then
        // describe the same state, even if the list changes.
        var source = items.ToArray();
        var profile = Profile;
        var settings = ReadResinSettings();
        if (!CheckResinLayout(source.Select(o => o.Mesh).ToArray(), profile, settings))
            return;
        // A copy is passed so the worker does not share the mutable layout the print view edits.
        var plannedLayout = resinLayout?.Copy();
        var cancellation = new CancellationTokenSource();
        try
        {
            var dialog = new Window { Title = "Resin · Slicen", Owner = this, Width = 420, Height = 165, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
            var panel = new StackPanel { Margin = new Thickness(16) };
            dialog.Content = panel;
            var label = new TextBlock { Text = "Prüfe Geometrie und berechne Belichtungsmasken …", TextWrapping = TextWrapping.Wrap };
            var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 18, Margin = new Thickness(0, 10, 0, 10) };
            var cancel = new Button { Content = "Abbrechen" };
            panel.Children.Add(label);
            panel.Children.Add(bar);
            panel.Children.Add(cancel);
            // ResinSliceDialog runs the slice: until its worker is done, a close is vetoed and
            // turned into cancellation, so the dialog stays open until the work has stopped.
            // Progress<T> captures the UI synchronization context here, so each report updates the
            // bar on the UI thread. On success it stores the job, the layout it was sliced with and
            // the slice snapshot; a cancellation leaves both error and failure null, which is later
            // reported as an abort.
            var slicing = new ResinSliceDialog { cancellation = cancellation, cancel = cancel, label = label, bar = bar, source = source, profile = profile, settings = settings, planned = plannedLayout, owner = this, dialog = dialog };
            slicing.progress = new Progress<int>(slicing.Report);
            cancel.Click += slicing.CancelClick;
            dialog.Closing += slicing.Closing;
            busy = true;
            // The work starts once the dialog has loaded, so it is visible first.
            dialog.Loaded += slicing.StartSlicing;
            // Blocks until the worker's finally closes the dialog. A null resinJob afterwards
            // means a failure, an error or a cancellation.
            DialogLayoutStore.ShowDialog(dialog, true);
            var failure = slicing.failure;
            var error = slicing.error;
            if (resinJob == null)
            {
                if (failure != null)
                {
                    var detail = failure.Message;
                    SceneObject model = null;
                    // The index is checked against the captured array. The object is selected in
                    // the list only if it is still loaded.
                    if (failure.ModelIndex is { } index && index >= 0 && index < source.Length)
                    {
                        model = source[index];
                        detail = "Objekt: " + model.Name + "\n\n" + detail;
                        if (items.Contains(model))
                        {
                            ObjectList.SelectedItems.Clear();
                            ObjectList.SelectedItem = model;
                        }
                    }
                    // Appends the geometry check counts, each with thousands separators.
                    if (failure.Geometry is { } geometry)
                        detail += $"\n\nGeometrieprüfung:\nOffene Kanten: {geometry.Open:N0}\nMehrfach belegte Kanten: {geometry.Multiple:N0}\nFalsch orientierte Kanten: {geometry.Orientation:N0}\nDegenerierte Dreiecke: {geometry.Degenerate:N0}\nDoppelte Dreiecke: {geometry.Duplicate:N0}\nUngültige Dreiecke: {geometry.Invalid:N0}";
                    Status.Text = "Resin-Slicing: " + failure.Message;
                    // Repair is offered only for failures marked as needing it, and only while the
                    // object is still loaded; Yes is the default.
                    if (failure.NeedsRepair && model != null && items.Contains(model))
                    {
                        if (MessageBox.Show(this, detail + "\n\nJetzt die Modellreparatur für dieses Objekt öffnen?", "Resin · Modellreparatur", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                            Repair_Click(this, new RoutedEventArgs());
                    }
                    else
                        MessageBox.Show(this, detail, "Resin-Slicing", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // A null error without a failure object means the run was cancelled.
                    Status.Text = error == null ? "Resin-Slicing abgebrochen." : "Resin-Slicing: " + error;
                    if (error != null) MessageBox.Show(this, error, "Resin-Slicing", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }
            var manifest = resinJob.Manifest;
            // The status line shows layer count, estimated resin volume and print duration.
            Status.Text = $"Resin · {manifest.Layers.Length:N0} Schichten · ca. { manifest.ResinMl:0.00} ml · {MotionDuration(manifest.Seconds)}";
            ShowResinPreview();
        }
        finally
        {
            // Disposal runs on every path, including the early returns after a failed slice.
            cancellation.Dispose();
        }
    }

    private async void ResinOrientation_Click(object sender, RoutedEventArgs e)
    {
        if (busy || Profile.Technology != PrintTechnology.Resin) return;
        var selected = SelectedObject;
        if (selected == null)
        {
            MessageBox.Show(this, "Bitte ein Modell auswählen.", "Resin · Ausrichtung", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        var profile = Profile;
        var settings = ReadResinSettings();
        // Bounds of every other object are passed as occupied space, so the orientation search
        // avoids them. OrientationSuggestion searches on the thread pool inside RunEdit, asks
        // before applying and replaces the object as an undoable edit.
        var occupied = items.Where(o => !ReferenceEquals(o, selected)).Select(o => o.Mesh.Bounds()).ToArray();
        await RunEdit(() => new OrientationSuggestion { selected = selected, owner = this, profile = profile, settings = settings, occupied = occupied }.Apply());
    }

    private void ShowResinPreview()
    {
        if (busy)
            return;
        // Refuses when the job no longer matches the scene. The export name comes from the first
        // object.
        if (!CurrentResinJob())
        {
            Status.Text = "Bitte zuerst Resin slicen (Modell oder Einstellungen geändert).";
            return;
        }
        DialogLayoutStore.ShowDialog(new ResinPreviewDialog(this, resinJob, SafeExportName(items[0].Name)), true);
    }

    private async Task SaveResinJob()
    {
        if (busy)
            return;
        if (!CurrentResinJob())
        {
            Status.Text = "Bitte zuerst Resin slicen (Modell oder Einstellungen geändert).";
            return;
        }
        // busy stays set for the whole export, so no slicing or editing starts meanwhile.
        busy = true;
        try
        {
            if (await ResinPreviewDialog.Export(this, resinJob, SafeExportName(items[0].Name)))
                Status.Text = "Resin-Datei gespeichert.";
        }
        finally { busy = false; }
    }

    private void OpenResinNetwork()
    {
        // WebUri is null until the profile has an address and port. The shell opens the URI with
        // the system's default handler, and any failure is shown.
        var endpoint = Profile.ResinNetwork.WebUri;
        if (endpoint == null)
        {
            MessageBox.Show(this, "Bitte im Resin-Druckerprofil die lokale IP-Adresse und den Web-Port eintragen. Die Weboberfläche ist nur bei unterstützten Geräten verfügbar.", "Resin-Netzwerk", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        try { Process.Start(new ProcessStartInfo(endpoint.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Resin-Netzwerk", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// The brush and the material are frozen, which makes them read-only and shareable between
    /// visuals and threads.
    /// </summary>
    private static Material ResinMaterial(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var material = new DiffuseMaterial(brush);
        material.Freeze();
        return material;
    }

    private async void ResinPrintView_Click(object sender, RoutedEventArgs e)
    {
        if (busy || Profile.Technology != PrintTechnology.Resin) return;
        if (resinPreparing)
        {
            ExitResinPreparation();
            return;
        }
        await OpenResinPreparation(false);
    }
    private async Task OpenResinPreparation(bool reset)
    {
        // Order matters: build volume check, leaving the FDM preview, then layout validation
        // before any planning.
        if (busy||items.Count==0){Status.Text="Bitte ein Resin-Modell laden.";return;}
        if(!CheckBuildVolumeForSlicing())return;
        ExitFdmPreview();
        Mesh[] meshes=items.Select(o=>o.Mesh).ToArray();PrinterProfile p=Profile;ResinPrintSettings settings=ReadResinSettings();
        if(!CheckResinLayout(meshes,p,settings))return;
        if(reset)
        {
            // Replacing manual edits needs confirmation; an unedited layout is replanned without
            // asking.
            if(resinLayout?.Edited==true&&MessageBox.Show(this,"Manuelle Stützen und Öffnungen durch automatische Planung ersetzen?","Resin",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
        }
        if(resinLayout==null||reset)
        {
            ResinMaskPreparation.Layout planned=null;
            // Planning runs on the thread pool through ResinPreviewPlanning, which reports
            // progress and a failure in Status. planned stays null if RunEdit does not complete
            // it, and the method then stops. A new plan invalidates any sliced job.
            var planning=new ResinPreviewPlanning{plan=new ResinPreviewPlan{owner=this,meshes=meshes,profile=p,settings=settings}};
            await RunEdit(planning.PlanAsync);planned=planning.planned;
            if(planned==null)return;
            resinLayout=planned;ClearResinJob();
        }
        // The layout is checked again against the live scene, because models or settings may have
        // changed while planning was awaited.
        if(!resinLayout.Matches(items.Select(o=>o.Mesh).ToArray(),Profile,ReadResinSettings()))
        {
            Status.Text="Druckansicht: Modell oder Einstellungen geändert. Bitte erneut öffnen.";
            return;
        }
        resinPreparing=true;resinSelectedSupport=null;resinPickMode=ResinPickMode.Select;
        // The models are shifted in Z by the layout's ModelOffset while this view is open.
        // ExitResinPreparation resets the transform to identity.
        objects.Transform=new TranslateTransform3D(0,0,resinLayout.ModelOffset);
        foreach(var overlay in new[]{selectionOverlay,wandOverlay,cutOverlay})scene.Children.Remove(overlay);
        if(!scene.Children.Contains(resinPreparationGeometry))scene.Children.Add(resinPreparationGeometry);
        if(!scene.Children.Contains(resinSupportGhost))scene.Children.Add(resinSupportGhost);
        ResinSupportPanel.Visibility=Visibility.Visible;ResinPrintViewButton.Content="Modellansicht";
        foreach(var panel in new[]{MovePanel,SizePanel,RotatePanel,PaintPanel,CutPanel})panel.Visibility=Visibility.Collapsed;
        HandleCanvas.Children.Clear();BrushCanvas.Children.Clear();RefreshCutPlane();
        // If filling or drawing fails, the view is closed again, so the window is not left half
        // switched.
        try { PopulateResinPreparationSettings();DrawResinPreparation(false);UpdateResinSupportTools(); }
        catch(Exception ex) { ExitResinPreparation();Status.Text="Druckansicht: "+ex.Message; }
    }
    /// <summary>
    /// Values are written with the current culture and up to three decimals, so 0.4 appears as
    /// "0.4" or "0,4" depending on locale.
    /// </summary>
    private void PopulateResinPreparationSettings()
    {
        if (resinLayout == null)return;
        var s = resinLayout.Settings;
        ResinIndividualDiameter.Text = s.SupportDiameter.ToString("0.###",CultureInfo.CurrentCulture);
        ResinQuickBraces.IsChecked = s.SupportBracing;ResinQuickDense.IsChecked = s.DenseSupports;
        ResinQuickBraceThickness.Text = s.BraceDiameter.ToString("0.###",CultureInfo.CurrentCulture);
        ResinQuickSupports.IsChecked = s.SupportsEnabled;ResinQuickRaft.IsChecked = s.RaftEnabled;ResinQuickHollow.IsChecked = s.HollowEnabled;ResinQuickBevel.IsChecked = s.RaftEdgeLift;
        ResinQuickDiameter.Text=s.SupportDiameter.ToString("0.###",CultureInfo.CurrentCulture);ResinQuickSpacing.Text=s.SupportSpacing.ToString("0.###",CultureInfo.CurrentCulture);ResinQuickWall.Text=s.WallThickness.ToString("0.###",CultureInfo.CurrentCulture);ResinQuickRaftThickness.Text=s.RaftThickness.ToString("0.###",CultureInfo.CurrentCulture);
    }
    private async void ResinApplyPreparation_Click(object sender,RoutedEventArgs e)
    {
        if(busy||!resinPreparing||resinLayout==null)return;
        try
        {
            // with copies the layout's settings and overrides only the quick panel fields. Parse
            // errors from ParseResinSetting end up in Status through the catch.
            ResinPrintSettings current=resinLayout.Settings with
            {
                SupportsEnabled=ResinQuickSupports.IsChecked==true,RaftEnabled=ResinQuickRaft.IsChecked==true,
                HollowEnabled=ResinQuickHollow.IsChecked==true,RaftEdgeLift=ResinQuickBevel.IsChecked==true,
                SupportBracing=ResinQuickBraces.IsChecked==true,
                DenseSupports=ResinQuickDense.IsChecked==true,BraceDiameter=ParseResinSetting(ResinQuickBraceThickness),SupportDiameter=ParseResinSetting(ResinQuickDiameter),SupportSpacing=ParseResinSetting(ResinQuickSpacing),WallThickness=ParseResinSetting(ResinQuickWall),RaftThickness=ParseResinSetting(ResinQuickRaftThickness)
            };await ApplyResinPreparationAsync(current);
        }
        catch(Exception ex) { Status.Text=ex.Message; }
    }
    private async Task ApplyResinPreparationAsync(ResinPrintSettings r)
    {
        if (resinLayout == null)return;
        // Validation runs first. Settings equal to the layout's make this a no-op, so manual edits
        // survive an unchanged Apply.
        string? error=r.ValidateFor(Profile);
        if(error!=null){Status.Text=error;return;}
        if(r==resinLayout.Settings)return;
        if(resinLayout.Edited&&MessageBox.Show(this,"Geänderte Modellvorbereitung ersetzt die bisherigen manuellen Stützen und Öffnungen. Fortfahren?","Resin",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
        // The settings are saved and the layout dropped, so OpenResinPreparation plans a fresh one
        // from them.
        SaveResinSettings(r);resinLayout=null;
        await OpenResinPreparation(false);
    }
    private async void ResinEnablePreparation_Click(object s,RoutedEventArgs e)
    {
        if(busy||!resinPreparing||resinLayout==null)return;
        // Turns supports and raft on together through the same validation and confirmation path.
        try{await ApplyResinPreparationAsync(resinLayout.Settings with{SupportsEnabled=true,RaftEnabled=true});}
        catch(Exception ex){ Status.Text=ex.Message; }
    }
    private void ExitResinPreparation()
    {
        // Undoes OpenResinPreparation. The drain preview and its button are reset as well.
        if(!resinPreparing)return;
        BrushCanvas.Children.Clear();
        resinDrainPreview=null;
        ResinApplyDrainButton.IsEnabled=false;
        resinPreparing=false;resinSelectedSupport=null;resinPickMode=ResinPickMode.Select;
        objects.Transform=Transform3D.Identity;
        scene.Children.Remove(resinPreparationGeometry);
        scene.Children.Remove(resinSupportGhost);
        resinSupportGhost.Children.Clear();resinPreparationGeometry.Children.Clear();resinSupportVisuals.Clear();
        foreach(var overlay in new[]{selectionOverlay,wandOverlay,cutOverlay}) if(!scene.Children.Contains(overlay))scene.Children.Add(overlay);
        ResinSupportPanel.Visibility=Visibility.Collapsed;ResinPrintViewButton.Content="Druckansicht";
        var panels=new[]{MovePanel,SizePanel,RotatePanel,PaintPanel,CutPanel};
        // The panel order must match the numbering of workspaceTool: only the active tool's panel
        // becomes visible again.
        for(int i=0;i<panels.Length;i++)panels[i].Visibility=i==workspaceTool?Visibility.Visible:Visibility.Collapsed;
        RefreshSelectionOutline();RefreshToolValues();
    }
    private void ResinEditModel_Click(object sender,RoutedEventArgs e)
    {
        ExitResinPreparation();
    }
    private async void ResinResetSupports_Click(object sender,RoutedEventArgs e)
    {
        await OpenResinPreparation(true);
    }
    private void ResinSelectSupport_Click(object sender,RoutedEventArgs e)
    {
        resinPickMode=ResinPickMode.Select;UpdateResinSupportTools();
    }
    private void ResinAddSupport_Click(object sender,RoutedEventArgs e)
    {
        resinPickMode=ResinPickMode.Add;UpdateResinSupportTools();
    }
    private void ResinMoveSupport_Click(object sender,RoutedEventArgs e)
    {
        // Move mode needs a selected support.
        if(resinSelectedSupport==null)return;
        resinPickMode=ResinPickMode.Move;UpdateResinSupportTools();
    }
    private void ResinRemoveSupport_Click(object sender,RoutedEventArgs e)
    {
        if(busy||!resinPreparing||resinSelectedSupport==null||resinLayout==null)return;
        // State changes only when the layout actually removed the support. The job is cleared
        // because the supports no longer match what was sliced.
        if(resinLayout.Remove(resinSelectedSupport))
        {
            resinSelectedSupport=null;resinPickMode=ResinPickMode.Select;ClearResinJob();
            DrawResinPreparation(false);UpdateResinSupportTools();
        }
    }
}
