/*
 * Drives the resin support and drain-hole preparation tools: it keeps the tool panel in step with
 * the current layout, turns clicks and hovers in the 3D view into support, drill and hole edits,
 * and rebuilds the WPF 3D preview of supports, braces, raft and holes. The methods share
 * resinLayout, resinSelectedSupport, resinPickMode, resinDrainPreview and the resinSupportVisuals
 * map from meshes to columns. Every change to the layout is followed by the same sequence of
 * ClearResinJob, DrawResinPreparation and UpdateResinSupportTools, so the preview, the selection
 * colours and the button states never lag behind the data. Drain suggestions are computed on a
 * worker thread. They are staged as a separate layout and take effect only when the user applies
 * them.
 */
using System.Windows;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using DorlaLix.Core;
using WpfPoint = System.Windows.Point;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Refreshes the panel from the layout and pick mode. It does nothing outside preparation. It
    /// recolours the existing support meshes in place instead of rebuilding them, and it drops any
    /// hover ghost or rejection ring, because those belong to the previous tool state.
    /// </summary>
    private void UpdateResinSupportTools()
    {
        if (!resinPreparing || resinLayout == null) return;
        var s = resinLayout.Settings;
        ResinSupportInfo.Text = $"{resinLayout.Columns.Count:N0} Stützen · {resinLayout.Braces.Count:N0} Streben · {resinLayout.DrainHoles.Count} Bohrungen · Raft {(s.RaftEnabled ? "Ein" : "Aus")} · Hohlraum {(s.HollowEnabled ? "Ein" : "Aus")}\n" + resinPickMode switch { ResinPickMode.Add => "Kontaktpunkt am Modell anklicken.", ResinPickMode.Move => "Neuen Kontaktpunkt am Modell anklicken.", ResinPickMode.Drill => "Oberfläche am Hohlraum anklicken.", ResinPickMode.RemoveHole => "Markierte Bohrungsstelle anklicken.", _ => "Stütze anklicken, um sie auszuwählen." };
        // The button to turn preparation on is shown only while supports or raft are still
        // switched off.
        ResinEnablePreparationButton.Visibility = s.SupportsEnabled && s.RaftEnabled ? Visibility.Collapsed : Visibility.Visible;
        ResinAddSupportButton.IsEnabled = s.SupportsEnabled;
        ResinMoveSupportButton.IsEnabled = ResinRemoveSupportButton.IsEnabled = resinSelectedSupport != null;
        ClearResinSupportGhost();
        // In Drill mode the overlay is kept, so the cyan drill marker survives a panel refresh;
        // other modes lose any leftover orange rejection ring.
        if (resinPickMode != ResinPickMode.Drill) BrushCanvas.Children.Clear();
        ResinResizeAllSupportsButton.IsEnabled = resinLayout.Columns.Count > 0;
        ResinResizeSupportButton.IsEnabled = resinSelectedSupport != null;
        ResinDrillButton.IsEnabled = ResinSuggestDrainButton.IsEnabled = s.HollowEnabled;
        ResinRemoveHoleButton.IsEnabled = resinLayout.DrainHoles.Count > 0;
        // A column diameter of zero or less means the global SupportDiameter applies. The value is
        // written in current-culture format so that the handlers can parse it back the same way.
        if (resinSelectedSupport is { } c) ResinIndividualDiameter.Text = (c.Diameter > 0 ? c.Diameter : s.SupportDiameter).ToString("0.###", CultureInfo.CurrentCulture);
        foreach (var pair in resinSupportVisuals)
        {
            var material = pair.Value == resinSelectedSupport ? resinSelectedMaterial : resinSupportMaterial;
            pair.Key.Material = material;
            pair.Key.BackMaterial = material;
        }
    }
    private void ResinResizeSupport_Click(object sender, RoutedEventArgs e)
    {
        if (busy || resinLayout == null || resinSelectedSupport is not { } selected) return;
        // The same 0.4–3 mm check guards every support handler. For example, "0,35" in a German
        // culture parses to 0.35 and is rejected before the layout is touched.
        if (!double.TryParse(ResinIndividualDiameter.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var diameter) || !double.IsFinite(diameter) || diameter is < .4 or > 3) { Status.Text = "Ungültiger Stützdurchmesser (0,4–3 mm)."; return; }
        if (!resinLayout.TryResize(selected, diameter, out var reason)) { Status.Text = reason; return; }
        // The selection is found again by X, Y and Top rather than by reference, so the resized
        // column must keep those three values; First throws if no column matches.
        resinSelectedSupport = resinLayout.Columns.First(v => v.X == selected.X && v.Y == selected.Y && v.Top == selected.Top);
        ClearResinJob(); DrawResinPreparation(); UpdateResinSupportTools();
    }
    private void ResinResizeAllSupports_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !resinPreparing || resinLayout == null) return;
        if (!double.TryParse(ResinIndividualDiameter.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var diameter) || !double.IsFinite(diameter) || diameter is < .4 or > 3) { Status.Text = "Ungültiger Stützdurchmesser (0,4–3 mm)."; return; }
        // clamped counts the columns whose diameter the layout limited instead of applying the
        // full value; it is only reported in the status line.
        if (!resinLayout.TryResizeAll(diameter, out var clamped, out var reason)) { Status.Text = reason; return; }
        if (resinSelectedSupport is { } selected) resinSelectedSupport = resinLayout.Columns.First(v => v.X == selected.X && v.Y == selected.Y && v.Top == selected.Top);
        // Writing the diameter back normalises the text box to the format the parsers expect,
        // after UpdateResinSupportTools may have set it from the selection.
        ClearResinJob(); DrawResinPreparation(); UpdateResinSupportTools(); ResinIndividualDiameter.Text = diameter.ToString("0.###", CultureInfo.CurrentCulture);
        Status.Text = $"{resinLayout.Columns.Count:N0} Stützen bearbeitet · Ø {diameter:0.##} mm · Querstreben angepasst." + (clamped > 0 ? $" {clamped} an Modell/Öffnung/Bettrand begrenzt." : "");
    }
    private void ClearResinSupportGhost() => resinSupportGhost.Children.Clear();
    /// <summary>
    /// Hover feedback while placing or moving a support. A valid spot shows a green ghost column
    /// built with the real support geometry. An invalid spot shows the layout's reason plus a
    /// 12-pixel orange ring centred on the cursor. Drill mode is handed to the drill cursor
    /// instead.
    /// </summary>
    private void UpdateResinSupportCursor(WpfPoint p)
    {
        ClearResinSupportGhost();
        if (busy || pointerAction != PointerAction.None || resinLayout == null) return;
        if (resinPickMode == ResinPickMode.Drill) { UpdateResinDrillCursor(p); return; }
        if (resinPickMode is not (ResinPickMode.Add or ResinPickMode.Move)) return;
        var (picked, hit, _, _, _, _) = PickObject(p);
        if (picked == null) return;
        if (!double.TryParse(ResinIndividualDiameter.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var diameter) || !double.IsFinite(diameter) || diameter is < .4 or > 3)
        { Status.Text = "Ungültiger Stützdurchmesser (0,4–3 mm)."; return; }
        // In Move mode the selected column is passed along with the typed diameter, so the preview
        // checks the spot as that column's new position; Add mode passes null.
        if (resinLayout.TryPreviewSupport(hit.X, hit.Y, out var ghost, out var reason, resinPickMode == ResinPickMode.Move ? resinSelectedSupport : null, diameter))
        {
            var mesh = BuildResinSupportGeometry(resinLayout, ghost);
            var material = ResinMaterial(Color.FromRgb(35, 230, 98));
            resinSupportGhost.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });
            Status.Text = "Grüne Vorschau · klicken zum Setzen der Stütze.";
        }
        else { Status.Text = reason; var marker = new Ellipse { Width = 12, Height = 12, Stroke = System.Windows.Media.Brushes.OrangeRed, StrokeThickness = 2 }; System.Windows.Controls.Canvas.SetLeft(marker, p.X - 6); System.Windows.Controls.Canvas.SetTop(marker, p.Y - 6); BrushCanvas.Children.Add(marker); }
    }
    /// <summary>
    /// Draws a cyan circle whose on-screen size matches the drain diameter at the depth of the
    /// surface under the cursor.
    /// </summary>
    private void UpdateResinDrillCursor(WpfPoint p)
    {
        if (busy || resinPickMode != ResinPickMode.Drill || pointerAction != PointerAction.None || resinLayout == null) return;
        if (!double.TryParse(ResinDrainDiameter.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var diameter) || !double.IsFinite(diameter) || diameter is < 1 or > 8) return;
        var (picked, hit, _, _, _, _) = PickObject(p);
        if (picked == null) return;
        var direction = camera.LookDirection; direction.Normalize();
        // Depth is measured along the normalised view direction, not as straight-line distance,
        // which is what perspective scaling needs.
        var depth = Vector3D.DotProduct(hit - camera.Position, direction);
        if (depth <= camera.NearPlaneDistance) return;
        // The view width at that depth is 2·depth·tan(FOV/2), with FieldOfView in degrees.
        // Example: 4 mm, 800 px wide, 45°, depth 100 gives 4·800/(2·0.4142·100) ≈ 38.6 px.
        var pixels = diameter * View.ActualWidth / (2 * Math.Tan(camera.FieldOfView * Math.PI / 360) * depth);
        if (!double.IsFinite(pixels)) return;
        // Keeps the circle at least 2 px wide so it stays visible from far away.
        pixels = Math.Max(2, pixels);
        var marker = new Ellipse { Width = pixels, Height = pixels, Stroke = System.Windows.Media.Brushes.Cyan, StrokeThickness = 1.8, Fill = System.Windows.Media.Brushes.Transparent };
        System.Windows.Controls.Canvas.SetLeft(marker, p.X - pixels / 2); System.Windows.Controls.Canvas.SetTop(marker, p.Y - pixels / 2); BrushCanvas.Children.Add(marker);
    }
    /// <summary>
    /// Runs SuggestDrainage off the UI thread and treats its result as a whole new layout. New
    /// holes are found by comparing hole counts; they are drawn green and staged in
    /// resinDrainPreview until the user applies them.
    /// </summary>
    private async void ResinSuggestDrain_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !resinPreparing || resinLayout is not { } layout) return;
        if (!double.TryParse(ResinDrainDiameter.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var diameter) || !double.IsFinite(diameter) || diameter is < 1 or > 8) { Status.Text = "Bohrung: Durchmesser 1–8 mm."; return; }
        // Drawing without suggestions first clears any earlier staged preview and disables the
        // apply button.
        DrawResinPreparation();

        Status.Text = "Entleerungsöffnungen werden gesucht …"; busy = true; ResinSuggestDrainButton.IsEnabled = false;
        try
        {
            var result = await Task.Run(() => layout.SuggestDrainage(diameter, CancellationToken.None));
            // After the await, the result is dropped if preparation ended, the layout was
            // replaced, or the window is closing, so a stale suggestion never lands on a different
            // layout.
            if (!resinPreparing || resinLayout != layout || closing) return;
            // The result holds the existing holes plus the new ones. For example, 2 existing and 5
            // returned gives 3 proposed.
            var added = result.DrainHoles.Count - layout.DrainHoles.Count;
            if (added == 0) { Status.Text = "Keine weiteren geeigneten Öffnungen gefunden."; return; }
            resinDrainPreview = result;
            DrawResinPreparation(showSuggestions: true);
            ResinApplyDrainButton.IsEnabled = true;
            Status.Text = $"{added} Öffnungen vorgeschlagen (grün). Lage prüfen und übernehmen.";
        }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { busy = false; if (closing) compute.Dispose(); else UpdateResinSupportTools(); }
    }
    /// <summary>
    /// Applying swaps the whole layout for the staged one. Every edit path redraws without
    /// suggestions, which clears the staged preview, so only a preview made from the current layout
    /// can still be applied.
    /// </summary>
    private void ResinApplyDrain_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !resinPreparing || resinDrainPreview is not { } result) return;
        resinLayout = result; resinPickMode = ResinPickMode.Select; ClearResinJob(); DrawResinPreparation(); UpdateResinSupportTools(); Status.Text = "Entleerungsöffnungen übernommen.";
    }
    private void ResinDrill_Click(object sender, RoutedEventArgs e) { resinPickMode = ResinPickMode.Drill; UpdateResinSupportTools(); }
    private void ResinRemoveHole_Click(object sender, RoutedEventArgs e) { resinPickMode = ResinPickMode.RemoveHole; UpdateResinSupportTools(); }
    /// <summary>
    /// Handles a click according to the pick mode: drill or remove a hole, place or move a support,
    /// or select the nearest support under the cursor.
    /// </summary>
    private void PickResinPreparation(WpfPoint point)
    {
        if (resinLayout == null) return;
        if (resinPickMode == ResinPickMode.Drill || resinPickMode == ResinPickMode.RemoveHole)
        {
            var (drainObject, drainHit, drainNormal, _, _, _) = PickObject(point);
            if (drainObject == null) return;
            // The hit point is converted to System.Numerics because the layout's hole data uses
            // that vector type.
            var surface = new System.Numerics.Vector3((float)drainHit.X, (float)drainHit.Y, (float)drainHit.Z);
            if (resinPickMode == ResinPickMode.Drill)
            {
                // Only parsing is checked here; the diameter goes to TryDrill as it is.
                if (!double.TryParse(ResinDrainDiameter.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var d)) { Status.Text = "Ungültiger Bohrungsdurchmesser."; return; }
                if (!resinLayout.TryDrill(surface, drainNormal, d, out var reason)) { Status.Text = reason; return; }
            }
            else
            {
                // Picks the hole closest to the click and accepts it only within one diameter of
                // its surface point. With a 4 mm hole, a click 3 mm away removes it and a click 5
                // mm away is refused.
                var victim = resinLayout.DrainHoles.OrderBy(v => System.Numerics.Vector3.DistanceSquared(v.Surface, surface)).FirstOrDefault();
                if (victim == null || System.Numerics.Vector3.Distance(victim.Surface, surface) > victim.Diameter) { Status.Text = "Bitte nahe der Bohrungsmarkierung anklicken."; return; }
                resinLayout.RemoveDrain(victim);
            }
            // Drilling and removing are one-shot actions, so the mode returns to Select
            // afterwards.
            resinPickMode = ResinPickMode.Select; ClearResinJob(); DrawResinPreparation(); UpdateResinSupportTools();
            return;
        }
        if (resinPickMode != ResinPickMode.Select)
        {
            var (picked, hit, _, _, _, _) = PickObject(point);
            if (picked == null) return;
            if (!double.TryParse(ResinIndividualDiameter.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var individualDiameter) || !double.IsFinite(individualDiameter) || individualDiameter is < .4 or > 3) { Status.Text = "Ungültiger Stützdurchmesser (0,4–3 mm)."; return; }
            if (!resinLayout.TryAdd(hit.X, hit.Y, out var reason, resinPickMode == ResinPickMode.Move ? resinSelectedSupport : null, diameter: individualDiameter)) { Status.Text = reason; return; }
            // The new or moved column is expected to be the last one in Columns. Move returns to
            // Select, while Add stays active so that several supports can be placed in a row.
            resinSelectedSupport = resinLayout.Columns.Last(); if (resinPickMode == ResinPickMode.Move) resinPickMode = ResinPickMode.Select;
            ClearResinJob(); DrawResinPreparation(); UpdateResinSupportTools(); Status.Text = "Stütze übernommen.";
            return;
        }
        ResinSupportColumn? selected = null;
        var nearest = double.PositiveInfinity;
        // Walks every ray hit and keeps the closest one whose mesh maps to a column. A click on
        // the model or on empty space leaves selected null, which clears the selection.
        VisualTreeHelper.HitTest(View, null, r => { if (r is RayMeshGeometry3DHitTestResult ray && ray.DistanceToRayOrigin < nearest && ray.ModelHit is GeometryModel3D plate && resinSupportVisuals.TryGetValue(plate, out var column)) { nearest = ray.DistanceToRayOrigin; selected = column; } return HitTestResultBehavior.Continue; }, new PointHitTestParameters(point));
        resinSelectedSupport = selected;
        UpdateResinSupportTools();
    }
    /// <summary>
    /// Rebuilds the whole preview from scratch. Unless suggestions are being shown, any staged
    /// drain preview is discarded and cannot be applied later.
    /// </summary>
    private void DrawResinPreparation(bool showSuggestions = false)
    {
        if (!showSuggestions) { resinDrainPreview = null; ResinApplyDrainButton.IsEnabled = false; }
        if (resinLayout == null) return;
        resinPreparationGeometry.Children.Clear();
        // The map is rebuilt together with the meshes, because selection hit tests and recolouring
        // look columns up by mesh instance.
        resinSupportVisuals.Clear();
        var layout = resinLayout; var s = layout.Settings;

        DrawResinRaft(layout);

        foreach (var c in layout.Columns)
        {
            var model = new GeometryModel3D(BuildResinSupportGeometry(layout, c), resinSupportMaterial) { BackMaterial = resinSupportMaterial };
            resinSupportVisuals.Add(model, c);
            resinPreparationGeometry.Children.Add(model);
        }
        foreach (var b in layout.Braces)
        {
            var from = layout.World(b.From); var to = layout.World(b.To);
            // Brace ends sit at the middle of their layers. For example, with a 0.05 mm layer,
            // First = 10 gives z = 0.525 mm.
            var start = new Point3D(from.X, from.Y, (b.First + .5) * s.Layer); var end = new Point3D(to.X, to.Y, (b.Last + .5) * s.Layer);
            // The end rings always lie in the horizontal X/Y plane, whatever the brace direction.
            resinPreparationGeometry.Children.Add(Shape(ResinTube(start, end, b.Diameter * .5, new Vector3D(1, 0, 0), new Vector3D(0, 1, 0)), Color.FromRgb(230, 161, 40)));
        }
        // With suggestions, the staged layout's holes are drawn; those already in the current
        // layout stay teal and the new ones are green.
        var visibleDrain = showSuggestions && resinDrainPreview != null ? resinDrainPreview.DrainHoles : layout.DrainHoles;
        foreach (var hole in visibleDrain)
        {
            var start = new Point3D(hole.Surface.X, hole.Surface.Y, hole.Surface.Z);
            // The axis points from End toward Start. The marker is a short disc from 0.05 to 0.18
            // along it, offset from the surface point.
            var axis = new Vector3D(hole.Start.X - hole.End.X, hole.Start.Y - hole.End.Y, hole.Start.Z - hole.End.Z); axis.Normalize();
            // The helper vector switches to Y when the axis is nearly vertical, so the cross
            // product never collapses to zero.
            var perpendicular = Vector3D.CrossProduct(axis, Math.Abs(axis.Z) > .9 ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1)); perpendicular.Normalize();
            var other = Vector3D.CrossProduct(axis, perpendicular); other.Normalize();
            resinPreparationGeometry.Children.Add(Shape(ResinTube(start + axis * .05, start + axis * .18, hole.Diameter * .5, perpendicular, other), layout.DrainHoles.Contains(hole) ? Color.FromRgb(18, 105, 120) : Color.FromRgb(30, 210, 90)));
        }
    }
    /// <summary>
    /// Builds a 12-sided open tube from stacked rings at the raft top, foot top, tip start and tip
    /// top. An extra ring at tipTop+1 uses the radius at tipTop, closing the top layer. Example:
    /// raft 3, a 0.5 mm foot and a 1 mm tip at 0.05 mm layers, Top 100, gives rings at 3, 13, 80,
    /// 100 and 101. For a short column with Top 8, the Min/Max clamps and Distinct collapse the
    /// list to 3, 8 and 9.
    /// </summary>
    static MeshGeometry3D BuildResinSupportGeometry(ResinMaskPreparation.Layout layout, ResinSupportColumn c)
    {
        var s = layout.Settings; var point = layout.World(c); var mesh = new MeshGeometry3D();
        var raft = ResinMaskPreparation.RaftLayers(s); var tipTop = c.Top;
        var walls = new[] { raft, Math.Min(tipTop, raft + (int)Math.Ceiling(s.SupportFootHeight / s.Layer)), Math.Max(raft, tipTop - (int)Math.Ceiling(s.SupportTipLength / s.Layer)), tipTop }.Distinct().OrderBy(k => k).ToList();
        foreach (var i in walls.Append(tipTop + 1))
        {
            var r = ResinMaskPreparation.SupportDiameterAt(c, Math.Min(i, tipTop), s) * .5;
            for (var side = 0; side < 12; side++) { var a = side * Math.PI * 2 / 12; mesh.Positions.Add(new Point3D(point.X + r * Math.Cos(a), point.Y + r * Math.Sin(a), i * s.Layer)); }
        }
        // There are walls.Count+1 rings, so walls.Count bands of two triangles per side join ring
        // w to ring w+1; the ends stay uncapped.
        for (var w = 0; w < walls.Count; w++) for (var side = 0; side < 12; side++)
        {
            var next = (side + 1) % 12; var a = w * 12 + side; var b = w * 12 + next;
            foreach (var index in new[] { a, b, b + 12, a, b + 12, a + 12 }) mesh.TriangleIndices.Add(index);
        }
        mesh.Freeze(); return mesh;
    }
    /// <summary>
    /// Builds a 16-sided tube between a and b in the plane spanned by u and v, which should be
    /// perpendicular unit vectors. Its two end caps are fans from vertices 0 and 16, wound in
    /// opposite directions.
    /// </summary>
    static MeshGeometry3D ResinTube(Point3D a, Point3D b, double radius, Vector3D u, Vector3D v)
    {
        var m = new MeshGeometry3D();
        foreach (var c in new[] { a, b }) for (var i = 0; i < 16; i++) { var t = i * Math.PI * 2 / 16; m.Positions.Add(c + radius * (Math.Cos(t) * u + Math.Sin(t) * v)); }
        for (var i = 0; i < 16; i++)
        {
            var next = (i + 1) % 16;
            foreach (var x in new[] { i, next, next + 16, i, next + 16, i + 16 }) m.TriangleIndices.Add(x);
        }
        for (var i = 1; i < 15; i++)
        {
            foreach (var x in new[] { 0, i + 1, i, 16, 16 + i, 16 + i + 1 }) m.TriangleIndices.Add(x);
        }
        return m;
    }
    /// <summary>
    /// Turns the per-layer raft pixel masks into boxes. Consecutive layers sharing the same mask
    /// object become one slab. Within a slab, each row span that continues unchanged over several
    /// rows grows into one box, which keeps the box count far below one per pixel.
    /// </summary>
    void DrawResinRaft(ResinMaskPreparation.Layout layout)
    {
        var masks = layout.RaftMasks(); if (masks.Length == 0) return;
        var mesh = new MeshGeometry3D(); int boxes = 0;
        void Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            var i = mesh.Positions.Count;
            foreach (var v in new[] { new Point3D(x0, y0, z0), new Point3D(x1, y0, z0), new Point3D(x1, y1, z0), new Point3D(x0, y1, z0), new Point3D(x0, y0, z1), new Point3D(x1, y0, z1), new Point3D(x1, y1, z1), new Point3D(x0, y1, z1) }) mesh.Positions.Add(v);
            foreach (var x in new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 }) mesh.TriangleIndices.Add(i + x);
        }
        for (var index = 0; index < masks.Length; index++)
        {
            // Runs are detected by reference, not content. Masks [A, A, A, B] give a first slab
            // from z = 0 to 3·Layer.
            var raft = masks[index]; var end = index + 1; while (end < masks.Length && ReferenceEquals(masks[end], raft)) end++;
            var active = new Dictionary<ResinSpan, int>();
            // The extra pass at row == Height uses an empty row, so every span still open is
            // closed into a box.
            for (var row = 0; row <= raft.Height; row++)
            {
                var current = row < raft.Height ? raft.Rows[row].ToHashSet() : new HashSet<ResinSpan>();
                // A span missing from the current row becomes a box from the row where it appeared
                // up to this row.
                foreach (var span in active.ToArray()) if (!current.Contains(span.Key))
                    {
                        // Past 50,000 boxes the partial mesh is shown and drawing stops, so a very
                        // detailed raft cannot stall the UI.
                        if (++boxes > 50000) { if (mesh.Positions.Count > 0) resinPreparationGeometry.Children.Add(Shape(mesh, Color.FromRgb(58, 144, 206))); Status.Text = "Raft sehr komplex – Teilansicht, Export exakt."; return; }
                        // Mask pixels are scaled to millimetres on the bed. Example: Start 100 and
                        // End 200 on a 1000-pixel mask over a 200 mm profile give x = 20 to 40 mm.
                        var x0 = (double)span.Key.Start * Profile.Width / raft.Width; var x1 = (double)span.Key.End * Profile.Width / raft.Width; var y0 = (double)span.Value * Profile.Depth / raft.Height; var y1 = (double)row * Profile.Depth / raft.Height;
                        if (Profile.ResinScreen.MirrorX) (x0, x1) = (Profile.Width - x1, Profile.Width - x0);
                        // Y is flipped when MirrorY is off, and X only when MirrorX is on, to
                        // match the screen orientation.
                        if (!Profile.ResinScreen.MirrorY) (y0, y1) = (Profile.Depth - y1, Profile.Depth - y0);
                        Box(x0, y0, index * layout.Settings.Layer, x1, y1, end * layout.Settings.Layer); active.Remove(span.Key);
                    }
                foreach (var span in current) if (!active.ContainsKey(span)) active.Add(span, row);
            }
            // Skips the layers already covered by this slab; the loop's increment then moves to
            // the next run.
            index = end - 1;
        }
        if (mesh.Positions.Count > 0) resinPreparationGeometry.Children.Add(Shape(mesh, Color.FromRgb(58, 144, 206)));
    }
}
