/*
 * Starts prints, keeps the scene object list in order, imports models and runs per-object mesh
 * edits. Printing checks the current job against the settings, the machine code, the feed and the
 * palette. It then starts the LAN print at once and shows a modal progress dialog, opening a
 * printer monitor afterwards if a speed plan was reported. Import loads each file on the thread
 * pool, places each file's parts together on the bed next to existing objects, maps face colours
 * to the palette, and only then adds objects to items, objects.Children and ObjectList.Items,
 * whose indices must stay aligned. The shared busy flag stops import, edits and printing from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using DorlaLix.Core;

namespace DorlaLix.App
{
    public partial class MainWindow
    {
        void JobPrint_Click(object sender, RoutedEventArgs e)
        {
            // Only FDM profiles can print, and busy blocks a second start while an import or a
            // print is running.
            if (busy || Profile.Technology != PrintTechnology.Fdm) return;
            // A missing job, or one that no longer matches the current models or settings, is
            // never printed. Accepting the prompt re-slices without printing, and declining only
            // refreshes the button.
            if (!CurrentFdmJob() || fdmJob is null)
            {
                if (MessageBox.Show(this, "Der Bahnplan passt nicht zu den aktuellen Modell- oder Druckeinstellungen. Jetzt mit den aktuellen Einstellungen neu slicen? Es wird kein Druck gestartet.", "Bahnplan aktualisieren", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    JobSlice_Click(sender, e);
                    return;
                }
                UpdatePrintButton();
                return;
            }
            FdmJob job = fdmJob;
            // A printer picked in the LAN list wins over the typed address. The address must pass
            // LanDiscovery.Private before anything is sent.
            string ip = (LanPrinters.SelectedItem as LanPrinter)?.Ip ?? PrinterIp.Text.Trim();
            if (!LanDiscovery.Private(ip))
            {
                MessageBox.Show(this, "Bitte in den Druckereinstellungen den lokalen Kobra 3 Max auswählen.", "Drucken", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            FdmMachineCode code;
            try
            {
                // Reading the machine code can throw, and the failure is shown as a blocked print
                // instead of propagating.
                code = ReadMachineCode(Profile);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Drucken gesperrt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Validate returns null for an acceptable job, otherwise a reason text. A further rule
            // applies without the ACE feed: all objects together must use exactly one distinct
            // colour. Up to five warnings with the block prefix are kept as extra diagnostics.
            string blockReason = FdmMachineWriter.Validate(job, Profile, code);
            if (blockReason is null && job.Settings.Feed != "ACE" && items.SelectMany(o => o.Colors).Distinct().ToArray().Length != 1)
                blockReason = "Mehrfarbdruck benötigt ACE."; string?[] diagnostics = job.Warnings.Where(w => w.StartsWith("DRUCKSPERRE:", StringComparison.Ordinal)).Take(5).ToArray();
            if (blockReason is not null)
            {
                // Diagnostics are only shown together with a block reason; with no diagnostics the
                // detail text stays empty.
                string detail = diagnostics.Length == 0 ? "" : "\n\nWeitere Diagnosen:\n" + string.Join("\n", diagnostics);
                string feedNote = job.Settings.Feed == "ACE" ? "ACE bleibt als Zuführung aktiv. Kein Wechsel auf direkte Spule erforderlich." : "Zuführung: direkte Spule.";
                MessageBox.Show(this, blockReason + "\n\n" + feedNote + detail, "Drucken gesperrt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The snapshot drives slot mapping. ProjectSlots throwing also blocks the print.
            WorkspaceProject project = Snapshot();
            int[] slots;
            try { slots = FdmAceTools.ProjectSlots(job, project); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Drucken gesperrt", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var missingColors = FdmAceTools.MissingModelSlots(job, project);
            // The palette colour of the first mapped slot is passed on as the print colour.
            uint color = project.Palette[slots[0]];
            bool useAce = job.Settings.Feed == "ACE", multi = slots.Length > 1;
            FdmPurgeMatrix? remapMatrix = null;
            // The purge matrix is only read with the ACE feed, and a read failure aborts before
            // any dialog opens.
            if (useAce)
                try { remapMatrix = ReadPurgeMatrix(FilamentPrinterKey, project.Palette); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "ACE-Spülmatrix", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // A multi-slot job is only printed when the tower report's flush volumes equal the
            // current matrix element by element. Example: one pair changed from 120 to 150 mm³
            // fails SequenceEqual, so the job is re-sliced and the user must choose print again.
            if (multi && !(job.TowerReport?.FlushVolumes is { } expectedFlush && expectedFlush.SequenceEqual(remapMatrix!.VolumeMm3)))
            {
                Status.Text = "Spülmatrix geändert · Bahnplan wird neu berechnet. Danach erneut Drucken wählen.";
                JobSlice_Click(sender, e);
                return;
            }
            // With the ACE feed the label shows the slot count for several slots, or AceName of
            // the single slot; otherwise it shows the direct spool.
            string feedLabel = useAce ? multi ? $"{slots.Length} ACE-Fächer" : NativeLanPrintClient.AceName(slots[0]) : "Direkte Spule";
            var dialog = new Window
            {
                Owner = this,
                Title = job.Calibration is null ? "DorlaLix · Druck vorbereiten" : "DorlaLix · Kalibrierdruck vorbereiten",
                Width = 560,
                Height = 300,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            var content = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
            content.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"{Profile.Name} · {ip}\n{(multi ? "Mehrfarbig" : "Einfarbig")} · {feedLabel} · PLA · {job.Layers.Length} Schichten\nDüse {job.Settings.Nozzle:0.##} mm · Bett {job.Settings.BedTemp} °C",
                TextWrapping = TextWrapping.Wrap
            });
            var statusLabel = new System.Windows.Controls.TextBlock { Margin = new Thickness(0, 12, 0, 8), TextWrapping = TextWrapping.Wrap, Text = "Bereite Druckfreigabe vor …" };
            content.Children.Add(statusLabel);
            var progress = new System.Windows.Controls.ProgressBar { IsIndeterminate = true, Height = 16 };
            content.Children.Add(progress);
            dialog.Content = content;
            bool done = false;
            // Any close is cancelled while done is false, so the frame's close button cannot
            // dismiss the dialog during the start.
            dialog.Closing += (_, ev) => { if (!done) ev.Cancel = true; };
            bool acknowledged = false;
            var latestStatus = new ProgressPrintStatusSink(value => statusLabel.Text = value);
            // Progress<string> posts each report to the UI thread it was created on. The sink
            // updates the label and returns whether the printer acknowledged, and acknowledged
            // holds the latest answer.
            var progressReporter = new Progress<string>(value => { acknowledged = latestStatus.Report(value); });
            PrinterSpeedPlan? monitorPlan = null;
            var printerLayout = new PrinterMonitorLayout(ip);
            var motionProfile = MachineMotion(job.Settings);
            // The tower goes to the printer only when it is enabled and not colliding; otherwise
            // null is passed.
            FdmTowerPlacement? effectiveTower = towerEnabled && !towerCollision ? new FdmTowerPlacement(towerPosition.X, towerPosition.Y, towerSize) { SizeMode = towerSizeMode } : null;
            // The print task starts here, before the dialog is shown. Its callbacks store the
            // monitor speed plan and put the preview G-code on the monitor layout.
            Task start = StartLanPrint(job, Profile, ip, color, slots, multi, remapMatrix, missingColors, effectiveTower, progressReporter, plan => monitorPlan = plan, value => printerLayout.PreviewGcode = value, motionProfile, dialog, progress);
            busy = true;
            UpdatePrintButton();
            bool startRequested = false;
            // startRequested makes sure ObserveStart is attached only once, even if Loaded is
            // raised again. Once the start has ended, done lets the dialog close.
            dialog.Loaded += async (_, __) =>
            {
                if (startRequested) return;
                startRequested = true;
                await ObserveStart(start, dialog, () => acknowledged, () => latestStatus.DuplicateSuppressed);
                done = true;
                dialog.Close();
            };
            // ShowDialog blocks until the dialog closes. After that, monitorPlan is only set if
            // the start reported a speed plan.
            DialogLayoutStore.ShowDialog(dialog, true);
            if (monitorPlan is not null)
            {
                try
                {
                    // A monitor failure after a confirmed start is only reported as a warning; the
                    // print itself is unaffected.
                    OpenPrinterMonitor(ip, monitorPlan);
                }
                catch (Exception ex) { MessageBox.Show(this, "Druckstart bestätigt. Druckerüberwachung konnte nicht geöffnet werden: " + ex.Message, "Druckerüberwachung", MessageBoxButton.OK, MessageBoxImage.Warning); }
            }
        }

        /// <summary>
        /// A selection that is no longer in items gives null, so a stale list entry is never
        /// edited.
        /// </summary>
        SceneObject? SelectedObject => ObjectList?.SelectedItem is SceneObject item && items.Contains(item) ? item : null;
        /// <summary>
        /// Matches by reference, so two equal-looking objects are never confused.
        /// </summary>
        int SceneIndex(SceneObject? item) => item is null ? -1 : items.FindIndex(o => ReferenceEquals(o, item));

        /// <summary>
        /// An index must be valid in all three collections at once, because they are kept aligned
        /// by position.
        /// </summary>
        bool ValidSceneIndex(int index) => index >= 0 && index < items.Count && index < objects.Children.Count && index < ObjectList.Items.Count;
        /// <summary>
        /// Clears the selection first, writes the same index in every collection and then reselects
        /// it, so selection handlers never see a half-replaced entry.
        /// </summary>
        void ReplaceSceneObject(int index, SceneObject next)
        {
            if (!ValidSceneIndex(index)) throw new InvalidOperationException("Objektauswahl hat sich geändert.");
            ObjectList.SelectedItems.Clear();
            items[index] = next;
            objects.Children[index] = next.Visual;
            ObjectList.Items[index] = next;
            ObjectList.SelectedIndex = index;
        }
        void RebuildSceneVisuals()
        {
            // Rebuilds visuals in items order, which restores index alignment with the object
            // list.
            objects.Children.Clear();
            foreach (var item in items) objects.Children.Add(item.Visual);
            RefreshBuildVolumeWarnings();
        }
        (Vector3 Min, Vector3 Max) SceneBounds()
        {
            (Vector3 Min, Vector3 Max) box = items[0].Mesh.Bounds();
            // Starts from the first item's box, so items must not be empty. Example: boxes
            // (0,0,0)-(10,10,5) and (-2,3,0)-(4,20,8) merge to (-2,0,0)-(10,20,8).
            foreach (var item in items.Skip(1))
            {
                var b = item.Mesh.Bounds();
                box.Min = Vector3.Min(box.Min, b.Min);
                box.Max = Vector3.Max(box.Max, b.Max);
            }
            return box;
        }

        void Object_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Nothing runs while ObjectInfo is null. The wand is cleared when the selection moves
            // to a different object.
            if (ObjectInfo is not null)
            {
                if (!ReferenceEquals(wandObject, SelectedObject)) ClearWand();
                Describe();
                RefreshSelectionOutline();
                RefreshToolValues();
            }
        }

        void RemoveSelected()
        {
            ExitResinPreparation();
            var item = SelectedObject;
            if (item is null) return;
            // The snapshot is taken before removal, so undo restores the removed object.
            var old = Snapshot();
            int index = items.IndexOf(item);
            objects.Children.RemoveAt(index);
            items.RemoveAt(index);
            ObjectList.Items.Remove(item);
            // Selection moves to the next object, or to the new last one. Example: removing index
            // 2 of 3 leaves 2 items and selects index 1.
            if (items.Count > 0) ObjectList.SelectedIndex = Math.Min(index, items.Count - 1);
            Remember(old);
            Describe();
            Fit();
            Status.Text = $"{items.Count} Objekt(e) auf der Druckplatte";
        }

        async void Open_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "3D-Modelle (*.stl;*.3mf)|*.stl;*.3mf", Multiselect = true };
            // Only a confirmed dialog imports, and several files form one batch.
            if (dialog.ShowDialog() == true) await ImportFiles(dialog.FileNames);
        }

        /// <summary>
        /// The extension check ignores case, so ".STL" is accepted.
        /// </summary>
        static bool Supported(string path)
            => Path.GetExtension(path).Equals(".stl", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(path).Equals(".3mf", StringComparison.OrdinalIgnoreCase);

        void Files_DragOver(object sender, DragEventArgs e)
        {
            // A drop is allowed if any path is supported. Unsupported paths are rejected one by
            // one during import.
            e.Effects = !busy && e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Any(Supported)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        async void Files_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (busy || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            await ImportFiles(paths);
        }

        async Task ImportFiles(IEnumerable<string> paths)
        {
            if (busy) return;
            ExitResinPreparation();
            // UI that could change the scene or the compute backend is disabled for the whole
            // import and re-enabled in finally.
            busy = true;
            ObjectList.IsEnabled = false;
            Printer.IsEnabled = false;
            GpuPreferred.IsEnabled = false;
            var errors = new List<string>();
            int added = 0;
            try
            {
                // One snapshot covers the whole batch and is remembered only if something was
                // added, so a multi-file import is one undo step.
                var old = Snapshot();
                var importProfile = Profile;
                compute.PreferGpu = GpuPreferred.IsChecked == true;
                foreach (string path in paths)
                {
                    // closing is checked after every await, because the window may start closing
                    // while a file loads.
                    if (closing) break;
                    try
                    {
                        if (!Supported(path)) throw new NotSupportedException("Nur STL und 3MF werden unterstützt.");
                        Status.Text = "Lade " + Path.GetFileName(path) + " …";
                        // The import works on a cloned palette, so the background task cannot
                        // change the live palette.
                        var importPalette = (uint[])palette.Clone();
                        // The loader is called for every supported path, including STL.
                        var source = new ImportLoad { path = path, importPalette = importPalette };
                        IReadOnlyList<ImportedModel> raw = await Task.Run(source.Load);
                        if (closing) break;
                        var existingBounds = items.Select(i => i.Mesh.Bounds()).ToArray();
                        var importedBounds = raw.Select(r => r.Mesh.Bounds()).ToArray();
                        // The union box of all parts is placed as a two-vertex mesh with 3 mm
                        // spacing from existing objects. Offset is the placed minimum minus the
                        // original one, and moving every part by it keeps their relative layout.
                        // Example: minimum (-10,-10,-5) placed at (20,30,0) gives offset
                        // (30,40,5).
                        var minimum = importedBounds.Select(b => b.Min).Aggregate(Vector3.Min);
                        var maximum = importedBounds.Select(b => b.Max).Aggregate(Vector3.Max);
                        var placed = BedPlacement.PlaceForEditing(new Mesh(new[] { minimum, maximum }, Array.Empty<Face>()), importProfile, existingBounds, 3f);
                        source.offset = placed.Vertices[0] - minimum;
                        // Declining the missing-colour prompt skips only this file.
                        if (raw.Any(r => r.MissingSourceColors)
                            && MessageBox.Show(this, "Einige Quellfilamentfarben fehlen. Soweit möglich werden die aktuellen Filamentfarben anhand der Fachnummer verwendet; übrige Flächen erhalten die Standardfarbe. Import fortsetzen?", "3MF-Farben", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes)
                            continue;
                        // Colours are mapped over all parts' faces joined in part order, and a
                        // null mapping skips the file.
                        var mapping = ChooseImportPalette(raw.SelectMany(r => r.FaceColors).ToArray(), creator: false);
                        if (mapping is null) continue;
                        var pending = new List<SceneObject>();
                        int first = 0;
                        for (int j = 0; j < raw.Count; j++)
                        {
                            var part = raw[j];
                            var next = await Task.Run(new ImportPartShift { part = part, load = source }.ShiftedMesh);
                            var colors = new byte[part.Mesh.Faces.Length];
                            // first walks through the joined slots. Example: parts with 100 and 50
                            // faces get slots 0-99 and 100-149.
                            Array.Copy(mapping.Slots, first, colors, 0, colors.Length);
                            first += colors.Length;
                            var normals = await compute.FaceNormalsAsync(next, System.Threading.CancellationToken.None);
                            if (closing) break;
                            var visual = await BuildColoredVisual(next, normals, colors, mapping.Palette);
                            if (closing) break;
                            // A single part keeps the file name; several parts are numbered from
                            // 1.
                            string name = raw.Count == 1 ? Path.GetFileName(path) : $"{Path.GetFileNameWithoutExtension(path)} · {j + 1}";
                            pending.Add(new SceneObject(name, next, visual, colors));
                        }
                        if (closing) break;
                        // The palette and scene change only after every part is built, so a
                        // failure in this file adds none of its parts.
                        palette = mapping.Palette;
                        RefreshPalette();
                        if (mapping.Approximated) errors.Add(Path.GetFileName(path) + ": Einige Importfarben wurden den ähnlichsten verfügbaren Filamentfarben zugeordnet.");
                        // Each added item is selected in turn, so the last added one stays
                        // selected.
                        foreach (var item in pending) { items.Add(item); objects.Children.Add(item.Visual); ObjectList.Items.Add(item); ObjectList.SelectedItem = item; added++; }
                        BackendInfo.Text = compute.Name;
                        BackendInfo.ToolTip = compute.Diagnostic;
                    }
                    catch (Exception ex) { errors.Add(Path.GetFileName(path) + ": " + ex.Message); }
                }
                if (!closing)
                {
                    Describe();
                    if (added > 0) { Remember(old); Fit(); }
                    Status.Text = $"{added} hinzugefügt · {items.Count} Objekt(e) · {compute.Name} · Normalen: {compute.LastMilliseconds:F1} ms" + BoundsWarningSuffix();
                    if (errors.Count > 0) MessageBox.Show(this, string.Join("\n\n", errors), "Importhinweise", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                busy = false;
                // While closing, the compute backend is disposed here instead of re-enabling
                // controls.
                if (closing) compute.Dispose();
                else { ObjectList.IsEnabled = true; Printer.IsEnabled = true; GpuPreferred.IsEnabled = true; }
            }
        }

        async void Optimize_Click(object s, RoutedEventArgs e)
        {
            if (busy || SelectedObject is not { } o) return;
            // The colour clean-up dialog previews the result, and an accepted change replaces the
            // object's colours as one undo step.
            await RunEdit(new ColorCleanupEdit { owner = this, o = o }.RunAsync);
        }

        async void Repair_Click(object s, RoutedEventArgs e)
        {
            if (busy || SelectedObject is not { } o) return;
            // The repair dialog previews the repaired mesh, and an accepted result replaces the
            // object as one undo step.
            await RunEdit(new RepairEdit { owner = this, o = o }.RunAsync);
        }

        void RefreshPalette()
        {
            if (SlotPicker is null) return;
            // A missing selection (-1) becomes 0, and the old index is reapplied after the rows
            // are rebuilt.
            int old = Math.Max(0, SlotPicker.SelectedIndex);
            SlotPicker.Items.Clear();
            for (int i = 0; i < palette.Length; i++)
            {
                var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                // Each row shows a swatch plus the 1-based filament number and its hex colour.
                row.Children.Add(new System.Windows.Controls.Border { Width = 18, Height = 18, Background = new System.Windows.Media.SolidColorBrush(SlotColor(i)), Margin = new Thickness(0, 0, 8, 0) });
                row.Children.Add(new System.Windows.Controls.TextBlock { Text = $"Filament {i + 1} · #{palette[i]:X6}" });
                SlotPicker.Items.Add(row);
            }
            SlotPicker.SelectedIndex = old;
            // The ACE lists depend on the palette, so they are refreshed with it.
            UpdateAceLists();
        }

        /// <summary>
        /// Never negative, so with no picker selection slot 0 is used.
        /// </summary>
        int SelectedSlot => Math.Max(0, SlotPicker.SelectedIndex);

        async void Fill_Click(object s, RoutedEventArgs e)
        {
            if (busy || SelectedObject is not { } o) return;
            byte slot = (byte)SelectedSlot;
            // Every face gets the chosen slot; the mesh itself is unchanged.
            await RunEdit(() => ReplaceSelected(o.Mesh, Enumerable.Repeat(slot, o.Mesh.Faces.Length).ToArray()));
        }

        async void Palette_Click(object s, RoutedEventArgs e) => await EditFilamentColor(SelectedSlot);

        static Task<System.Windows.Media.Media3D.Model3D> BuildColoredVisual(Mesh mesh, Vector3[] normals, byte[] colors, uint[] palette)
            => Task.Run<System.Windows.Media.Media3D.Model3D>(() => new SolidColorMeshPreview(mesh, normals, palette).Build(colors));

        static Vector3[] VertexNormals(Mesh mesh, Vector3[] normals)
        {
            var output = new Vector3[mesh.Vertices.Length];
            for (int i = 0; i < mesh.Faces.Length; i++)
            {
                var f = mesh.Faces[i];
                var n = normals[i];
                // Each face normal is added to its three vertices, so a shared vertex gets the sum
                // of its faces' normals.
                output[f.A] += n; output[f.B] += n; output[f.C] += n;
            }
            for (int i = 0; i < output.Length; i++)
                if (output[i].LengthSquared() > 0) output[i] = Vector3.Normalize(output[i]);
            return output;
        }

        async void RefinePaint_Click(object sender, RoutedEventArgs e)
        {
            if (busy || SelectedObject is not { } o) return;
            // The target edge is a third of the brush radius, but at least 0.20 mm. Example:
            // radius 1.5 gives 0.5 mm, and radius 0.3 gives 0.20 mm.
            float edge = Math.Max(0.20f, (float)BrushRadius.Value / 3f);
            if (MessageBox.Show(this, $"Dreiecke für feineres Malen unterteilen?\nZiel-Kantenlänge: {edge:F2} mm.\nMaximal 1,5 Millionen Dreiecke; Form und Farben bleiben erhalten.\nDie Änderung kann rückgängig gemacht werden.", "Malauflösung", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            ClearWand();
            await RunEdit(async () =>
            {
                int sourceTriangles = o.Mesh.Faces.Length;
                var result = await Task.Run(() => PaintMeshRefinement.Refine(o.Mesh, o.Colors, edge));
                // A result that is not finer is reported as no change, so no undo step is added.
                if (result.Mesh.Faces.Length <= sourceTriangles)
                    return new SceneChange(false, $"Feinunterteilung nicht angewendet: Das Ergebnis hat weiterhin {sourceTriangles:N0} Dreiecke und ist nicht feiner als die Eingabe.");
                await ReplaceSelected(result.Mesh, result.Colors);
                return new SceneChange(true, $"Malauflösung: {sourceTriangles:N0} → {result.Mesh.Faces.Length:N0} Dreiecke.");
            });
        }

        /// <summary>
        /// Both profile files are stored in a DorlaLix folder under local application data.
        /// </summary>
        static string PerformanceProfilesPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "performance-profiles.json");
        static string MachineMotionPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "machine-motion-profiles.json");
        /// <summary>
        /// The motion file is loaded on every call, and the entry is found by PerformancePrinterKey
        /// and the job's feed.
        /// </summary>
        FdmMachineMotionProfile MachineMotion(PrintSettings s)
            => FdmMachineMotionProfiles.Find(FdmMachineMotionProfiles.Load(MachineMotionPath), PerformancePrinterKey, s.Feed);
    }
}
