/*
 * Persists window, camera and tool settings to a JSON file, snapshots the workspace for undo, redo
 * and project files, and runs every model change through one guarded edit path. Settings are read
 * once at startup, and then every move, resize, slider or toggle change writes them again.
 * Snapshot and Restore turn the live scene (palette, objects, printer name) into immutable project
 * records and back, and Remember, Undo_Click and Redo_Click move those records between the two
 * stacks. RunEdit sets the busy flag and disables printer and object controls around each edit,
 * and its error dialog stops a failed load, export or edit from reaching the event handlers.
 */
using DorlaLix.Core;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using WinApp = System.Windows.Application;
namespace DorlaLix.App;
public partial class MainWindow
{
    /// <summary>
    /// Uses the live bounds only when the window is in normal state and at least its minimum size;
    /// otherwise it falls back to RestoreBounds, so a maximized or minimized window still records
    /// the size it returns to. Every exception is swallowed, so a failed save never interrupts the
    /// user.
    /// </summary>
    private void SaveViewSettings()
    {
        try
        {
            // While maximized or minimized, RestoreBounds holds the normal-state rectangle, which
            // is the geometry worth storing.
            var normalBounds = RestoreBounds;
            if (WindowState == WindowState.Normal &&
                new[] { Left, Top, ActualWidth, ActualHeight }.All(double.IsFinite) &&
                ActualWidth >= MinWidth && ActualHeight >= MinHeight)
                normalBounds = new Rect(Left, Top, ActualWidth, ActualHeight);
            // An empty rectangle or any NaN or infinite edge aborts without writing, so the
            // previous settings file stays in place.
            if (normalBounds.IsEmpty || !new[] { normalBounds.Left, normalBounds.Top,
                    normalBounds.Width, normalBounds.Height }.All(double.IsFinite)) return;
            // Arguments are positional and must follow the ViewSettings constructor order. The
            // paint tool is stored by name, and when no other tool button is checked it is
            // recorded as "Brush".
            var view = new ViewSettings(
                normalBounds.Left, normalBounds.Top, normalBounds.Width, normalBounds.Height,
                mainWasMaximized, yaw, pitch, distance, target.X, target.Y, target.Z,
                rotateTool, darkTheme, false, BrushRadius.Value, PaintAngle.Value,
                WandSensitivity.Value, FillExtent.Value, FollowCurves.IsChecked == true,
                PlanePaintTool.IsChecked == true ? "Plane" : WandTool.IsChecked == true ? "Wand" :
                SurfaceTool.IsChecked == true ? "Surface" : PartTool.IsChecked == true ? "Part" : "Brush", IslandSize.Value,
                colorCleanupProtect, colorCleanupAutomatic, GpuPreferred.IsChecked == true, KeepRatio.IsChecked == true,
                JobAllLayers.IsChecked == true, JobShowInfill.IsChecked == true, JobShowSupports.IsChecked == true,
                JobFilamentColors.IsChecked == true, JobSpeedColors.IsChecked == true,
                JobBridgeColors.IsChecked == true, JobTravelPaths.IsChecked == true,
                PlanePaintThickness.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(ViewSettingsPath)!);
            // Writing to a side file and then moving it over the target means a crash mid-write
            // leaves the old settings intact rather than a truncated JSON file.
            var t = ViewSettingsPath + ".tmp";
            File.WriteAllText(t, JsonSerializer.Serialize(view));
            File.Move(t, ViewSettingsPath, true);
        }
        catch { }
    }
    private void RestoreViewSettings()
    {
        // Null, NaN and infinite values keep the slider's current value, and other values are
        // clamped into its range, so a stored 500 on a slider with Maximum 100 becomes 100.
        static void RestoreSlider(Slider slider, double? value)
        {
            if (value is double number && double.IsFinite(number))
                slider.Value = Math.Clamp(number, slider.Minimum, slider.Maximum);
        }
        // A null flag leaves the check box as it is, so settings files that lack a field keep the
        // XAML default.
        static void RestoreFlag(CheckBox box, bool? value) { if (value is bool b) box.IsChecked = b; }
        if (internalSettingsTimer != null) return;   // only the initial startup restore may touch settings
        try
        {
            if (!File.Exists(ViewSettingsPath)) return;
            var view = JsonSerializer.Deserialize<ViewSettings>(File.ReadAllText(ViewSettingsPath));
            if (view is null) return;
            RestoreSlider(PlanePaintThickness, view.PlaneThickness);
            RestoreSlider(BrushRadius, view.BrushDiameter);
            RestoreSlider(PaintAngle, view.AngleLimit);
            RestoreSlider(WandSensitivity, view.WandStrength);
            RestoreSlider(FillExtent, view.Extent);
            RestoreSlider(IslandSize, view.ColorCleanupSize);
            RestoreFlag(FollowCurves, view.FollowRound);
            RestoreFlag(GpuPreferred, view.Gpu);
            RestoreFlag(KeepRatio, view.KeepProportions);
            RestoreFlag(JobAllLayers, view.AllLayers);
            RestoreFlag(JobShowInfill, view.ShowInfill);
            RestoreFlag(JobShowSupports, view.ShowSupports);
            RestoreFlag(JobFilamentColors, view.FilamentColors);
            RestoreFlag(JobSpeedColors, view.SpeedColors);
            RestoreFlag(JobBridgeColors, view.BridgeColors);
            RestoreFlag(JobTravelPaths, view.TravelPaths);
            // Both cleanup options default to true when the file does not contain them.
            colorCleanupProtect = view.ColorCleanupProtect ?? true;
            colorCleanupAutomatic = view.ColorCleanupAutomatic ?? true;
            // A null or unknown tool name matches no case and leaves the current tool selected.
            switch (view.PaintTool)
            {
                case "Plane": PlanePaintTool.IsChecked = true; break;
                case "Wand": WandTool.IsChecked = true; break;
                case "Surface": SurfaceTool.IsChecked = true; break;
                case "Part": PartTool.IsChecked = true; break;
                case "Brush": BrushTool.IsChecked = true; break;
            }
            if (new[] { view.Left, view.Top, view.Width, view.Height }.All(double.IsFinite) &&
                view.Width >= MinWidth && view.Height >= MinHeight)
            {
                // Intersecting the saved rectangle with the whole virtual desktop detects a window
                // saved on a monitor that is no longer attached. For example, a window at Left
                // 3000, width 800, on a 1920-wide desktop gives an empty intersection, so the
                // default placement is kept.
                var area = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                    SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                var placed = new Rect(view.Left, view.Top, view.Width, view.Height);
                placed.Intersect(area);
                if (!placed.IsEmpty && placed.Width >= 100 && placed.Height >= 50)
                {
                    // Manual startup location is required, otherwise WPF ignores the assigned Left
                    // and Top.
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Width = view.Width; Height = view.Height;
                    Left = view.Left; Top = view.Top;
                }
            }
            // The maximized flag is taken even when the stored position was rejected, so the
            // window can still open maximized.
            mainWasMaximized = view.Maximized;
            if (view.Maximized) WindowState = WindowState.Maximized;
            // Older settings did not store a theme; restore the original dark appearance.
            ApplyTheme(view.DarkTheme ?? true);
            // Camera values are applied only if all six are finite. Pitch is clamped to ±1.54 and
            // distance to 2–20000, so a stored pitch of 3.0 becomes 1.54.
            if (new[] { view.Yaw, view.Pitch, view.Distance, view.X, view.Y, view.Z }.All(double.IsFinite))
            {
                yaw = view.Yaw;
                pitch = Math.Clamp(view.Pitch, -1.54, 1.54);
                distance = Math.Clamp(view.Distance, 2, 20_000);
                target = new Point3D(view.X, view.Y, view.Z);
                UpdateCamera();
            }
            // Runs even when the camera values were rejected.
            SetRotateTool(view.Rotate);
        }
        catch { /* a damaged settings file is never allowed to prevent startup */ }
        finally { WatchInternalSettings(); }
    }
    /// <summary>
    /// The non-null timer doubles as the marker that startup restore is finished, so event handlers
    /// are attached exactly once and only after restoring. Because of this, the restore itself
    /// never triggers saves.
    /// </summary>
    private void WatchInternalSettings()
    {
        if (internalSettingsTimer != null) return;
        internalSettingsTimer = new DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(400) };
        // A tick saves once and stops the timer again.
        internalSettingsTimer.Tick += (_, _) =>
            { internalSettingsTimer.Stop(); SaveViewSettings(); };
        // Each change saves immediately and synchronously. A drag or resize therefore rewrites the
        // file on every event.
        void Changed() => SaveViewSettings();
        LocationChanged += (_, __) => Changed();
        SizeChanged += (_, __) => Changed();
        // A minimized state does not overwrite the flag, so minimizing a maximized window still
        // reopens maximized.
        StateChanged += (_, __) =>
        {
            if (WindowState != WindowState.Minimized)
                mainWasMaximized = WindowState == WindowState.Maximized;
            Changed();
        };
        foreach (var slider in new[] { BrushRadius, PaintAngle, WandSensitivity, FillExtent,
            IslandSize, PlanePaintThickness })
            slider.ValueChanged += (_, __) => Changed();
        // Both Checked and Unchecked are handled, so switching between grouped tool buttons saves
        // twice, once for each button.
        foreach (var box in new ToggleButton[] { FollowCurves, GpuPreferred, KeepRatio, BrushTool,
            PlanePaintTool, SurfaceTool, PartTool, WandTool,
            JobAllLayers, JobShowInfill, JobShowSupports, JobFilamentColors,
            JobSpeedColors, JobBridgeColors, JobTravelPaths })
        {
            box.Checked += (_, __) => Changed();
            box.Unchecked += (_, __) => Changed();
        }
    }
    /// <summary>
    /// The palette array is cloned so later palette edits do not change a snapshot already on the
    /// undo stack.
    /// </summary>
    private WorkspaceProject Snapshot() => new(
        Profile.Name,
        (uint[])palette.Clone(),
        items.Select(o => new ProjectObject(o.Name, o.Mesh, o.Colors,
            o.Orientation)).ToArray());
    /// <summary>
    /// Any new edit discards the redo branch. The stack is capped at 12 entries: Take(12)
    /// enumerates newest first, and Reverse re-pushes them oldest first, so the original order is
    /// kept and only the oldest state is dropped, e.g. 13 entries become the newest 12.
    /// </summary>
    private void Remember(WorkspaceProject old)
    {
        undo.Push(old);
        redo.Clear();
        if (undo.Count > 12)
        {
            var kept = undo.Take(12).Reverse().ToArray();
            undo.Clear();
            foreach (var state in kept) undo.Push(state);
        }
    }
    private Color SlotColor(int slot)
    {
        // The palette entry is read as 0xRRGGBB, and the byte casts drop higher bits, so
        // 0x00FF8000 yields R 255, G 128, B 0.
        var value = palette[slot];
        return Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }
    private async Task<SceneObject> CreateObject(ProjectObject data)
    {
        // Normals come from the compute backend before the visual is built, and the visual gets
        // its own palette copy.
        var normals = await compute.FaceNormalsAsync(data.Mesh, CancellationToken.None);
        var visual = await BuildColoredVisual(data.Mesh, normals, data.Colors,
            (uint[])palette.Clone());
        return new SceneObject(data.Name, data.Mesh, visual, data.Colors, data.Orientation);
    }
    /// <summary>
    /// All objects are built before anything in the scene is touched. If any build throws, the
    /// palette is put back and the exception rethrown, so scene, list and palette stay consistent.
    /// </summary>
    private async Task Restore(WorkspaceProject state)
    {
        var previous = palette;
        palette = (uint[])state.Palette.Clone();
        var built = new List<SceneObject>();
        try
        {
            foreach (var data in state.Objects)
                built.Add(await CreateObject(data));
        }
        catch
        {
            palette = previous;
            throw;
        }
        // The three collections are cleared and refilled in the same order, so an index in items
        // matches the visual and list entry at that position.
        objects.Children.Clear(); items.Clear(); ObjectList.Items.Clear();
        foreach (var item in built)
        {
            items.Add(item);
            objects.Children.Add(item.Visual);
            ObjectList.Items.Add(item);
        }
        // An unknown printer name falls back to the first configured profile.
        var restoredProfile = configuredProfiles.FirstOrDefault(p => p.Name == state.Printer)
            ?? configuredProfiles[0];
        Printer.SelectedItem = restoredProfile;
        if (items.Count > 0) ObjectList.SelectedIndex = 0;
        Describe(); RefreshPalette();
    }
    /// <summary>
    /// A second edit started while one is running is ignored rather than queued. Exceptions are
    /// shown as a warning and not rethrown, so callers continue after a failed edit.
    /// </summary>
    private async Task RunEdit(Func<Task> action)
    {
        if (busy) return;
        ExitResinPreparation();
        busy = true;
        Printer.IsEnabled = false;
        QuickPrinter.IsEnabled = false;
        GpuPreferred.IsEnabled = false;
        ObjectList.IsEnabled = false;
        try
        {
            // The GPU preference is read at the start of each edit, which is why its check box
            // stays disabled until the edit ends.
            compute.PreferGpu = GpuPreferred.IsChecked == true;
            await action();
            BackendInfo.Text = compute.Name;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "DorlaLix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            busy = false;
            // If the window started closing during the edit, the compute backend is disposed here,
            // after the work that uses it has finished, instead of the controls being re-enabled.
            if (closing) compute.Dispose();
            else
            {
                Printer.IsEnabled = true;
                QuickPrinter.IsEnabled = true;
                GpuPreferred.IsEnabled = true;
                ObjectList.IsEnabled = true;
            }
        }
    }
    /// <summary>
    /// Runs an edit that reports its outcome: the message goes to the status line whether or not
    /// the scene changed, and an unchanged scene has added no undo step.
    /// </summary>
    private Task RunEdit(Func<Task<SceneChange>> action)
        => RunEdit(async () => Status.Text = (await action()).Message);
    /// <summary>
    /// Filament projects store process settings and tower position. Resin projects store resin
    /// settings and a profile copy, plus a preparation only when the current layout still matches
    /// the meshes, profile and settings.
    /// </summary>
    private WorkspaceProject CaptureProject()
    {
        var project = Snapshot();
        double[]? tower = null;
        if (Profile.Technology == PrintTechnology.Fdm)
        {
            // Tower positions are keyed by the filament printer key plus the profile name. The
            // live tower wins when the tower is enabled and placed for this same key; otherwise
            // the stored position is used.
            var towerKey = FilamentPrinterKey + "|" + Profile.Name;
            var placedTower = towerEnabled && this.towerKey == towerKey
                ? towerPosition
                : towerPositions.GetValueOrDefault(towerKey);
            if (placedTower != null) tower = new[] { placedTower.X, placedTower.Y };
            return project with { Process = ReadProcessSettings(), Tower = tower };
        }
        var settings = ReadResinSettings();
        // Comparing with true treats a null resinLayout as no match, so no preparation is saved.
        var preparation = resinLayout?.Matches(items.Select(item => item.Mesh).ToArray(), Profile, settings) == true
            ? resinLayout.CaptureProjectPreparation()
            : null;
        return project with
        {
            Resin = settings,
            // Projects never record any network address used for a hardware transfer.
            ResinProjectProfile = Profile with { ResinNetwork = new ResinConnection("", 80, false) },
            ResinPreparation = preparation
        };
    }
    private async void SaveProject_Click(object s, RoutedEventArgs e) =>
        await SaveWorkspaceProjectAsync(true, true);
    private async void LoadProject_Click(object s, RoutedEventArgs e)
    {
        if (busy) return;
        // The filter lists the active technology's format first, which makes it the dialog's
        // default.
        var dialog = new OpenFileDialog
        {
            Title = "Projekt öffnen",
            Filter = Profile.Technology == PrintTechnology.Resin
                ? "DorlaLix Resin-Projekt (*.msresin)|*.msresin|3MF-Projekt (*.3mf)|*.3mf"
                : "3MF-Projekt (*.3mf)|*.3mf|DorlaLix Resin-Projekt (*.msresin)|*.msresin"
        };
        if (dialog.ShowDialog(this) != true) return;
        if (!await ConfirmProjectReplacementAsync("Projekt öffnen")) return;
        var openPrepared = false;
        await RunEdit(async () =>
        {
            // The profile name and a palette copy are taken on the UI thread before Task.Run, so
            // the background load reads no window state.
            var activeProfile = Profile.Name;
            var colors = (uint[])palette.Clone();
            Status.Text = "Projekt wird geöffnet …";
            var state = await Task.Run(() =>
                ProjectStorage.Load(dialog.FileName, activeProfile, colors));
            ResinMaskPreparation.Layout? restoredPreparation = null;
            if (state.ResinProjectProfile is { } savedProfile)
            {
                // A saved resin profile is matched first by name and compatibility, then by
                // compatibility alone. If neither matches, loading throws before the scene
                // changes.
                var restoredProfile = configuredProfiles.FirstOrDefault(p => p.Name == savedProfile.Name
                    && ProjectStorage.CompatibleResinProfile(savedProfile, p))
                    ?? configuredProfiles.FirstOrDefault(p =>
                        ProjectStorage.CompatibleResinProfile(savedProfile, p));
                if (restoredProfile == null)
                    throw new InvalidOperationException(
                        "Resin-Drucker „" + savedProfile.Name
                        + "“ mit passendem LCD/Bauraum fehlt. Bitte das passende "
                        + "Druckerprofil einrichten. Das Projekt bleibt unverändert.");
                var settings = state.Resin!;
                if (state.ResinPreparation is { } prep)
                {
                    Status.Text = "Resin-Druckvorbereitung wird wiederhergestellt …";
                    // The support layout is planned again on a background thread for the loaded
                    // meshes, and the saved preparation is then applied to that fresh layout.
                    restoredPreparation = await Task.Run(() =>
                    {
                        var planned = ResinSliceEngine.TryPlan(
                            state.Objects.Select(o => o.Mesh).ToArray(), restoredProfile, settings,
                            ct: CancellationToken.None);
                        var layout = planned.Layout
                            ?? throw new InvalidOperationException(
                                planned.Failure?.Message
                                ?? "Resin-Druckvorbereitung konnte nicht geladen werden.");
                        layout.RestoreProjectPreparation(prep, CancellationToken.None);
                        return layout;
                    });
                }
                // The project's printer is set to the matched profile so Restore selects that
                // profile.
                state = state with { Printer = restoredProfile.Name };
            }
            else if (state.Resin is not null && !configuredProfiles.Any(p =>
                p.Name == state.Printer && p.Technology == PrintTechnology.Resin))
                throw new InvalidOperationException(
                    "Dieses ältere Resin-Projekt benötigt einen passenden Resin-Drucker.");
            ExitFdmPreview();
            await Restore(state);
            // A loaded project becomes the new history baseline, so both stacks are cleared after
            // Restore succeeds.
            undo.Clear(); redo.Clear(); ClearResinJob(); resinLayout = restoredPreparation;
            projectSettingsPrinter = state.Printer;
            projectProcessSettings = state.Process;
            projectResinSettings = state.Resin;
            UpdateQuickAceButton();
            UpdatePrinterParameterSummary();
            // The tower position goes into the dictionary, and the current key is reset so
            // CaptureProject reads the dictionary entry instead of a stale live position.
            if (state.Tower?.Length == 2)
            {
                var towerKey = FilamentPrinterKey + "|" + Profile.Name;
                towerPositions[towerKey] = new TowerXY(state.Tower[0], state.Tower[1]);
                this.towerKey = null;
            }
            towerSettingsDirty = true;
            RefreshTowerPreview(true); Fit();
            // The preparation view is opened only after RunEdit returns and the busy flag is
            // cleared; if the load threw, this stays false.
            openPrepared = restoredPreparation != null;
            // Only native projects pass their path; other files are loaded without one.
            MarkWorkspaceLoaded(state.IsNativeProject ? dialog.FileName : null);
            Status.Text = $"{(state.Resin is null ? "3MF" : "Resin")}-Projekt geladen · {items.Count} Objekt(e)"
                + (restoredPreparation == null ? "" : $" · {restoredPreparation.Columns.Count} Stützen · {restoredPreparation.DrainHoles.Count} Öffnungen");
            if (state.ImportNote != null) MessageBox.Show(this, state.ImportNote, "3MF-Farben", MessageBoxButton.OK, MessageBoxImage.Information);
        });
        if (openPrepared) await OpenResinPreparation(false);
    }
    /// <summary>
    /// Invalid file name characters become '_', and one known project or model extension is
    /// removed, so "part:1.stl" becomes "part_1". A blank result falls back to "DorlaLix".
    /// </summary>
    private static string SafeExportName(string name)
    {
        var unsafeChars = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Select(c => unsafeChars.Contains(c) ? '_' : c).ToArray());
        var extension = Path.GetExtension(cleaned);
        if (extension.Equals(".stl", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".3mf", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(ProjectStorage.ResinExtension, StringComparison.OrdinalIgnoreCase))
            cleaned = Path.GetFileNameWithoutExtension(cleaned);
        return string.IsNullOrWhiteSpace(cleaned) ? "DorlaLix" : cleaned;
    }
    private async void ExportObjects_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var objs = ObjectList.SelectedItems.OfType<SceneObject>().ToArray();
        // Without a list selection, the currently selected object alone is exported.
        if (objs.Length == 0 && SelectedObject is { } single) objs = new[] { single };
        if (objs.Length == 0)
        {
            MessageBox.Show(this, "Bitte mindestens ein Objekt auswählen. Mehrfachauswahl mit Strg/Umschalt.",
                "STL-Export", MessageBoxButton.OK);
            return;
        }
        var suggestion = objs.Length == 1 ? SafeExportName(objs[0].Name) : "DorlaLix_Auswahl";
        var dlg = new SaveFileDialog
        {
            Title = "Ausgewählte Objekte als STL exportieren",
            Filter = "STL-Modell (*.stl)|*.stl",
            DefaultExt = ".stl", AddExtension = true,
            FileName = suggestion + ".stl"
        };
        if (dlg.ShowDialog(this) != true) return;
        // The meshes are gathered on the UI thread before the background save.
        var meshes = objs.Select(o => o.Mesh).ToArray();
        await RunEdit(() => SaveStl(dlg, meshes));
    }
    private async void Undo_Click(object s, RoutedEventArgs e)
    {
        if (busy || undo.Count == 0) return;
        await RunEdit(async () =>
        {
            var current = Snapshot();
            // Pop happens only after Restore succeeds, so a failed restore leaves both stacks as
            // they were. Redo is not cleared and no cap applies here.
            await Restore(undo.Peek()); undo.Pop(); redo.Push(current);
            Status.Text = "Rückgängig";
        });
    }
    private async void Redo_Click(object s, RoutedEventArgs e)
    {
        if (busy || redo.Count == 0) return;
        await RunEdit(async () =>
        {
            var current = Snapshot();
            // Mirrors undo: the state being left goes onto the undo stack only after the restore
            // succeeds.
            await Restore(redo.Peek()); redo.Pop(); undo.Push(current);
            Status.Text = "Wiederholt";
        });
    }
    /// <summary>
    /// The snapshot is taken before the change, but history is recorded only after the replacement
    /// is built and placed, so a failed build leaves history untouched. A null orientation keeps
    /// the object's current one.
    /// </summary>
    private async Task ReplaceSelected(Mesh mesh, byte[] colors, System.Numerics.Quaternion? orientation = null)
    {
        if (SelectedObject is not { } selected) return;
        var old = Snapshot();
        var replacement = await CreateObject(new ProjectObject(selected.Name, mesh, colors,
            orientation ?? selected.Orientation));
        var index = SceneIndex(selected);
        ReplaceSceneObject(index, replacement);
        Describe(); Remember(old);
    }
    private async void Lay_Click(object s, RoutedEventArgs e)
    {
        if (busy || SelectedObject is not { } item) return;
        // The object's existing colors are passed unchanged with the new mesh.
        await RunEdit(() => ReplaceSelected(MeshEditing.OnBed(item.Mesh), item.Colors));
    }
}
