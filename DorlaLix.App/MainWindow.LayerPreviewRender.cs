/*
 * Runs the main window's slow work off the UI thread: previewing one slice layer as a drawing,
 * applying a transform to a scene object, cutting an object in two, and writing STL files. Each
 * method reads UI state first, does the geometry work inside Task.Run, and after the await touches
 * controls again on the UI thread. PreviewLayer keeps its job in the shared current field, so a
 * newer call cancels an older one and results from a stale job are thrown away. ApplyTransform and
 * CutObject replace scene objects by list index, and ApplyTransform takes an undo snapshot before
 * it changes anything.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Media3D;
using DorlaLix.Core;
using System.Numerics;
using System.Linq;
using Microsoft.Win32;
using Point = System.Windows.Point;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The layer preview window's state (fields in MainWindow.DialogHelpers.cs); every render request
    /// draws through PreviewLayer.
    /// </summary>
    private sealed partial class LayerPreview
    {
        private void Render() => PreviewLayer();

        /// <summary>
        /// Draws the layer at the slider's position, with optional walls, skin, infill and supports,
        /// into img and writes a summary to info; calling it again cancels any job still running.
        /// </summary>
        private async void PreviewLayer()
        {
            // Cancelling the previous source first means only the newest call can ever publish a
            // result.
            current?.Cancel(); var job = new CancellationTokenSource(); current = job;
            var index = (int)slider.Value;
            // Checkbox state is read here on the UI thread, because the worker lambda below must not
            // touch controls.
            var showWalls = !resin && walls.IsChecked == true;
            var showSkin = !resin && skin.IsChecked == true;
            var showInfill = !resin && infill.IsEnabled && infill.IsChecked == true;
            // Skin or infill forces walls on, so plan is always non-null when they are shown; the
            // summary text below only adds skin and infill counts inside the branch where plan exists.
            showWalls |= showSkin || showInfill;
            var showSupport = !resin && support.IsChecked == true;
            // Samples the middle of the 1-based layer, with a thinner last layer clamped to top: with
            // layer 0.2 and top 10.1, index 1 gives 0.1 and index 51 gives 10.0 + min(0.2, 0.1) · 0.5
            // = 10.05.
            var z = Math.Min(top, (index - 1) * layer + Math.Min(layer, top - (index - 1) * layer) * .5);
            info.Text = $"Schicht {index} / {total} · Z = {z:F3} mm · berechne …";
            try
            {
                var result = await Task.Run(() =>
                {
                    var segments = LayerContours.Intersect(meshes, z, job.Token);
                    // A null segment array is treated as no result.
                    if (segments is null) return (null, 0, "");
                    var g = new System.Windows.Media.StreamGeometry();
                    using (var context = g.Open())
                        for (var i = 0; i < segments.Length; i++)
                        {
                            // Checking only every 1024 segments keeps the cost of polling cancellation
                            // low in this tight loop.
                            if ((i & 1023) == 0 && job.IsCancellationRequested) break;
                            var s = segments[i];
                            // The model is shifted so lo sits at margin, and Y is flipped against hi.Y
                            // because WPF's Y axis points down; every later drawing uses the same
                            // mapping.
                            var a = new Point(s.A.X - lo.X + margin, hi.Y - s.A.Y + margin);
                            var b = new Point(s.B.X - lo.X + margin, hi.Y - s.B.Y + margin);
                            context.BeginFigure(a, isFilled: false, isClosed: false);
                            context.LineTo(b, true, false);
                        }
                    // Each builder is checked before and after it runs, so a cancelled job stops at
                    // the next boundary and returns the empty tuple.
                    if (job.IsCancellationRequested) return (null, 0, "");
                    var plan = showWalls ? LayerWalls.Build(segments, settings.Nozzle, settings.WallLoops, job.Token) : null;
                    if (job.IsCancellationRequested) return (null, 0, "");
                    var skinPlan = showSkin ? LayerSkin.Build(meshes, segments, index, total, top, settings, job.Token) : null;
                    if (job.IsCancellationRequested) return (null, 0, "");
                    var infillPlan = showInfill ? LayerInfill.Build(meshes, segments, index, total, top, settings, job.Token) : null;
                    if (job.IsCancellationRequested) return (null, 0, "");
                    var supportPlan = showSupport ? LayerSupports.Build(meshes, index, total, top, settings, job.Token) : null;
                    if (job.IsCancellationRequested) return (null, 0, "");
                    // The geometry is frozen because it was built on a worker thread, and WPF only
                    // lets a frozen Freezable be used from another thread.
                    g.Freeze();
                    var group = new System.Windows.Media.DrawingGroup();
                    // Dark background rectangle covering the whole drawing area, so the image keeps a
                    // fixed size.
                    group.Children.Add(new System.Windows.Media.GeometryDrawing(
                        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 36, 45)), null,
                        new System.Windows.Media.RectangleGeometry(new Rect(0, 0, width, height))));
                    // The outline pen width scales with the larger canvas side, so a 650 mm side gives
                    // a 1 mm line.
                    group.Children.Add(new System.Windows.Media.GeometryDrawing(null,
                        new System.Windows.Media.Pen(System.Windows.Media.Brushes.LightGreen, Math.Max(width, height) / 650), g));
                    if (plan is not null)
                        foreach (var path in plan.Paths)
                        {
                            var geometry = new System.Windows.Media.StreamGeometry();
                            using (var context = geometry.Open())
                            {
                                var points = path.Points;
                                // Wall loops are drawn as closed figures, and their pen width is the
                                // nozzle width so the lines show the real extrusion width.
                                context.BeginFigure(new Point(points[0].X - lo.X + margin,
                                    hi.Y - points[0].Y + margin), false, true);
                                for (var i = 1; i < points.Length; i++)
                                    context.LineTo(new Point(points[i].X - lo.X + margin,
                                        hi.Y - points[i].Y + margin), true, false);
                            }
                            geometry.Freeze();
                            // Path index 0 is drawn orange and every other loop blue.
                            group.Children.Add(new System.Windows.Media.GeometryDrawing(null,
                                new System.Windows.Media.Pen(path.Index == 0 ? System.Windows.Media.Brushes.Orange : System.Windows.Media.Brushes.DeepSkyBlue,
                                    settings.Nozzle), geometry));
                        }
                    if (skinPlan is not null)
                        foreach (var kind in skinPlan.Paths.GroupBy(p => (p.Top, p.Bottom)))
                        {
                            var geometry = new System.Windows.Media.StreamGeometry();
                            using (var context = geometry.Open())
                            {
                                foreach (var p in kind)
                                {
                                    if (job.IsCancellationRequested) break;
                                    context.BeginFigure(new Point(p.A.X - lo.X + margin,
                                        hi.Y - p.A.Y + margin), false, false);
                                    context.LineTo(new Point(p.B.X - lo.X + margin,
                                        hi.Y - p.B.Y + margin), true, false);
                                }
                            }
                            geometry.Freeze();
                            var brush = kind.Key.Top && kind.Key.Bottom ? System.Windows.Media.Brushes.Gold
                                : kind.Key.Top ? System.Windows.Media.Brushes.MediumPurple
                                : System.Windows.Media.Brushes.Turquoise;
                            group.Children.Add(new System.Windows.Media.GeometryDrawing(null,
                                new System.Windows.Media.Pen(brush, settings.Nozzle), geometry));
                        }
                    if (infillPlan is not null)
                    {
                        // All infill segments go into a single geometry with one grey pen.
                        var geometry = new System.Windows.Media.StreamGeometry();
                        using (var context = geometry.Open())
                            foreach (var p in infillPlan.Paths)
                            {
                                if (job.IsCancellationRequested) break;
                                context.BeginFigure(new Point(p.A.X - lo.X + margin, hi.Y - p.A.Y + margin), false, false);
                                context.LineTo(new Point(p.B.X - lo.X + margin, hi.Y - p.B.Y + margin), true, false);
                            }
                        geometry.Freeze();
                        group.Children.Add(new System.Windows.Media.GeometryDrawing(null,
                            new System.Windows.Media.Pen(System.Windows.Media.Brushes.LightGray, settings.Nozzle), geometry));
                    }
                    if (supportPlan is not null)
                    {
                        // Supports are drawn the same way as infill, in pink.
                        var geometry = new System.Windows.Media.StreamGeometry();
                        using (var context = geometry.Open())
                            foreach (var p in supportPlan.Paths)
                            {
                                if (job.IsCancellationRequested) break;
                                context.BeginFigure(new Point(p.A.X - lo.X + margin, hi.Y - p.A.Y + margin), false, false);
                                context.LineTo(new Point(p.B.X - lo.X + margin, hi.Y - p.B.Y + margin), true, false);
                            }
                        geometry.Freeze();
                        group.Children.Add(new System.Windows.Media.GeometryDrawing(null,
                            new System.Windows.Media.Pen(System.Windows.Media.Brushes.HotPink, settings.Nozzle), geometry));
                    }
                    // The group and image are frozen for the same cross-thread reason as the outline.
                    group.Freeze();
                    var image = new System.Windows.Media.DrawingImage(group);
                    image.Freeze();
                    // The tuple holds the image, the segment count and a summary of the plans that
                    // were built, including each plan's Warning.
                    return (image, segments.Length, (plan is null ? "Schnittsegmente (keine Druckbahnen)" : $"Schnittsegmente · {plan.Contours} Konturen · {plan.Paths.Length} Wandbahnen · Orange: außen, Blau: innen. {plan.Warning}" + (skinPlan is null ? "" : $" · {skinPlan.Paths.Length} Boden-/Deckbahnen (Türkis: Boden, Violett: Deck, Gelb: beides). {skinPlan.Warning}") + (infillPlan is null ? "" : $" · {infillPlan.Paths.Length} Infill-Segmente ({settings.InfillShape}, {settings.Infill} %, Grau). {infillPlan.Warning}")) + (supportPlan is null ? "" : $" · {supportPlan.Paths.Length} Stützsegmente (Rosa). {supportPlan.Warning}"));
                });
                // Results are dropped if the window has closed, if a newer job has replaced this one,
                // or if this one was cancelled.
                if (!closed && current == job && !job.IsCancellationRequested)
                {
                    img.Source = result.Item1; info.Text = $"Schicht {index} / {total} · Z = {z:F3} mm · {result.Item2:N0} {result.Item3}";
                }
            }
            catch (Exception ex)
            {
                // Errors from a superseded job are not shown.
                if (!closed && current == job) info.Text = "Schichtvorschau: " + ex.Message;
            }
            finally { if (current == job) current = null; job.Dispose(); }
        }
    }

    /// <summary>
    /// Applies translation, rotation and scale to a copy of the object's mesh and swaps in a new
    /// scene object, as long as the preview visual is still at the object's index.
    /// </summary>
    private async Task ApplyTransform(SceneObject original, Model3DGroup preview, Vector3 translation, Vector3 rotation, Vector3 scale)
    {
        var index = SceneIndex(original);
        // If the selection moved or the preview was replaced in the meantime, the scene is rebuilt
        // and nothing is changed.
        if (!ValidSceneIndex(index) || objects.Children[index] != preview)
        {
            RebuildSceneVisuals();
            Status.Text = "Auswahl geändert · bitte Modell erneut auswählen.";
            return;
        }
        try
        {
            // The snapshot is taken before any change but passed to Remember only after the
            // replacement has succeeded.
            var before = Snapshot();
            Status.Text = "Transformation wird übernommen …";
            var mesh = await Task.Run(() =>
            {
                var moved = MeshEditing.Transform(original.Mesh, translation, rotation, scale);
                // After any rotation the mesh is passed through MeshEditing.OnBed; pure moves and
                // scales are left where they are.
                return rotation != Vector3.Zero ? MeshEditing.OnBed(moved) : moved;
            });
            var replacement = await CreateObject(new ProjectObject(original.Name, mesh, original.Colors,
                ObjectOrientation.Append(original.Orientation, rotation)));
            selectionOverlay.Transform = Transform3D.Identity;
            ReplaceSceneObject(index, replacement);
            Describe();
            RefreshToolValues();
            RefreshSelectionOutline();
            Remember(before);
            Status.Text = "Transformation übernommen";
        }
        finally
        {
            // If the slot still holds the original item with its preview, for example after an
            // exception, the original visual is put back; exceptions still propagate, since there
            // is no catch.
            if (ValidSceneIndex(index) && ReferenceEquals(items[index], original) && objects.Children[index] == preview)
                objects.Children[index] = original.Visual;
            selectionOverlay.Transform = Transform3D.Identity;
            RefreshSelectionOutline();
        }
    }

    /// <summary>
    /// Cuts the mesh by the plane with normal n at offset pos, passing slot to MeshParts.TryCut,
    /// and returns whether the parts were committed.
    /// </summary>
    private async Task<bool> CutObject(SceneObject item, Vector3 n, float pos, byte slot)
    {
        var result = await Task.Run(() => MeshParts.TryCut(item.Mesh, item.Colors, n, pos, slot));
        var parts = result.Parts;
        // Null parts mean the cut failed; the error or a default text is shown, and the original
        // object is left as it was.
        if (parts is null)
        {
            Status.Text = result.Error ?? "Schnitt nicht möglich.";
            MessageBox.Show(this, Status.Text + "\nBei Geometriefehlern: Objekt reparieren → Mesh-Reparatur.\nDas Original bleibt unverändert.",
                "Schneiden", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
            return false;
        }
        await CommitParts(item, parts, true);
        return true;
    }

    /// <summary>
    /// Writes the meshes to the chosen file on a worker thread; exceptions reach the caller and the
    /// status is not updated.
    /// </summary>
    private async Task SaveStl(SaveFileDialog d, Mesh[] meshes)
    {
        await Task.Run(() => StlWriter.Save(d.FileName, meshes));
        Status.Text = $"{meshes.Length} Objekt(e) als STL gespeichert · ohne Farben";
    }
}
