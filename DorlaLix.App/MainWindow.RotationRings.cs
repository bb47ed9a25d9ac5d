/*
 * The window's partial class draws three rotation rings around the selected object on a 2D handle
 * canvas. It records each projected ring segment so a later pointer press can pick the nearest
 * ring, then turns pointer motion into a signed angle about that ring's axis. It also hit-tests
 * the 3D view for the object and triangle under the pointer, draws edge bars around selected
 * objects and builds the object context menu. The shape wand scans for a selection from a seed
 * triangle on a background task and, when confirmed, writes the chosen slot into a copy of the
 * object's colour array. BeginRotationRing must run before DragRotationRing, and StartWand must
 * run before RefreshWand has anything to scan.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using DorlaLix.Core;
using Colors = System.Windows.Media.Colors;
using Clipboard = System.Windows.Clipboard;
using Vector = System.Windows.Vector;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
	/// <summary>
	/// Maps 0 to X and 1 to Y; every other value, including out-of-range ones, falls through to Z.
	/// </summary>
	private static Vector3 RotationAxis(int axis) => axis switch { 0 => Vector3.UnitX, 1 => Vector3.UnitY, _ => Vector3.UnitZ };

    /// <summary>
    /// The circle lies in the plane of the other two axes, so for axis 0 cosine runs along Y and
    /// sine along Z, and angle 0 sits at c + radius·Y.
    /// </summary>
    private static Vector3 RingPoint(Vector3 c, float radius, int axis, double angle)
    {
        Vector3 x = RotationAxis((axis + 1) % 3), y = RotationAxis((axis + 2) % 3);
        return c + radius * ((float)Math.Cos(angle) * x + (float)Math.Sin(angle) * y);
    }

    private static System.Windows.Media.Color RingColor(int axis) => axis switch
    {
        0 => System.Windows.Media.Color.FromRgb(245, 75, 75),
        1 => System.Windows.Media.Color.FromRgb(68, 211, 95),
        _ => System.Windows.Media.Color.FromRgb(65, 154, 255)
    };

    /// <summary>
    /// Only appends to HandleCanvas and rotationSegments and never clears either, so segments from
    /// earlier calls stay pickable unless removed elsewhere.
    /// </summary>
    private void RefreshRotationRings(SceneObject o)
    {
        (Vector3 min, Vector3 max) = o.Mesh.Bounds();
        Vector3 center = (min + max) / 2;
        if (!ProjectHandle(center, out Point centerPoint)
            || View.ActualWidth < 1 || View.ActualHeight < 1) return;
        Vector3D viewDirection = camera.LookDirection;
        viewDirection.Normalize();
        double centerDepth = Vector3D.DotProduct(
            new Point3D(center.X, center.Y, center.Z) - camera.Position, viewDirection);
        // Gives world units per screen pixel at the centre's depth, since FieldOfView is the
        // horizontal angle; for example, 45°, depth 100 and width 1000 give 0.0828, so the
        // 58-pixel floor is about 4.8 units.
        double unitsPerPixel = 2 * Math.Tan(camera.FieldOfView * Math.PI / 360)
            * centerDepth / View.ActualWidth;
        float radius = (float)Math.Max((max - min).Length() * .56,
            unitsPerPixel * 58);
        // A centre at or behind the camera yields a zero or negative depth, so no rings are drawn.
        if (!float.IsFinite(radius) || radius <= 0) return;

        for (int axis = 0; axis < 3; axis++)
        {
            StreamGeometry geometry = new();
            Point? labelPosition = null;
            double labelReach = double.NegativeInfinity;
            using (StreamGeometryContext context = geometry.Open())
            {
                bool figure = false;
                // When either end of a segment fails to project, the figure is broken, and the
                // next drawable segment starts a new figure instead of bridging the gap.
                for (int i = 0; i < RotationRingSamples; i++)
                {
                    Vector3 a = RingPoint(center, radius, axis,
                        Math.PI * 2 * i / RotationRingSamples);
                    Vector3 b = RingPoint(center, radius, axis,
                        Math.PI * 2 * (i + 1) / RotationRingSamples);
                    if (!ProjectHandle(a, out Point pa)
                        || !ProjectHandle(b, out Point pb)) { figure = false; continue; }
                    if (!figure) context.BeginFigure(pa, false, false);
                    context.LineTo(pb, true, true);
                    figure = true;
                    Vector screenTangent = pb - pa;
                    // Segments shorter than about 0.001 px are kept out of picking. The view depth
                    // of each segment's midpoint is stored for breaking ties in PickRotationRing.
                    if (screenTangent.LengthSquared > 0.000001)
                    {
                        Vector3 middle = (a + b) * .5f;
                        rotationSegments.Add(new(axis, pa, pb, Vector3D.DotProduct(
                            new Point3D(middle.X, middle.Y, middle.Z) - camera.Position,
                            viewDirection)));
                    }
                    // The label goes on the sample lying farthest from the centre along a fixed
                    // screen direction for each axis, such as upper-left for X, because screen Y
                    // grows downward. Samples within 12 px of the view edge are excluded.
                    Vector tilt = axis switch { 0 => new(-1, -.6), 1 => new(1, -.7), _ => new(.4, 1) };
                    double reach = Vector.Multiply(pa - centerPoint, tilt);
                    bool visible = pa.X >= 12 && pa.X < View.ActualWidth - 12
                        && pa.Y >= 12 && pa.Y < View.ActualHeight - 12;
                    if (reach > labelReach && visible)
                    {
                        labelReach = reach;
                        labelPosition = pa;
                    }
                }
            }
            geometry.Freeze();
            // The black path is drawn first and 2 px wider, so it shows as an outline behind the
            // coloured ring; the ring being dragged is drawn thicker.
            double thickness = activeRotationRing?.Axis == axis ? 4.0 : 2.6;
            HandleCanvas.Children.Add(new Path
            {
                Data = geometry, Stroke = Brushes.Black,
                Opacity = .85, StrokeThickness = thickness + 2,
                StrokeLineJoin = PenLineJoin.Round
            });
            HandleCanvas.Children.Add(new Path
            {
                Data = geometry, Stroke = new SolidColorBrush(RingColor(axis)),
                StrokeThickness = thickness, StrokeLineJoin = PenLineJoin.Round
            });
            if (labelPosition.HasValue)
            {
                Border chip = new() { Background = Brushes.Black, CornerRadius = new(3),
                    Padding = new(3, 1, 3, 1), Child = new TextBlock
                { Text = "XYZ"[axis].ToString(), Foreground = new SolidColorBrush(RingColor(axis)),
                  FontWeight = FontWeights.Bold, FontSize = 12 } };
                Canvas.SetLeft(chip, labelPosition.Value.X + 5); Canvas.SetTop(chip, labelPosition.Value.Y - 8);
                HandleCanvas.Children.Add(chip);
            }
        }

        // During a drag, shows the dragRotation component on the active axis in degrees with one
        // decimal.
        if (activeRotationRing is RotationRingHit ringHit && ProjectHandle(center, out Point readout))
        {
            Border chip = new() { Background = Brushes.Black, CornerRadius = new(4), Padding = new(6, 3, 6, 3),
                Child = new TextBlock { Text = $"{"XYZ"[ringHit.Axis]}: {Vector3.Dot(dragRotation, RotationAxis(ringHit.Axis)):0.0}°",
                    Foreground = new SolidColorBrush(RingColor(ringHit.Axis)), FontWeight = FontWeights.Bold } };
            Canvas.SetLeft(chip, readout.X + 10); Canvas.SetTop(chip, readout.Y + 10);
            HandleCanvas.Children.Add(chip);
        }
    }

    /// <summary>
    /// Only answers in workspace tool 2 with a selection and no FDM preview. The winner is the
    /// segment within 9 px that is more than 0.35 px closer than the best so far; within that ±0.35
    /// px band, the segment nearer the camera wins.
    /// </summary>
    private RotationRingHit? PickRotationRing(System.Windows.Point p)
    {
        if (workspaceTool != 2 || fdmPreviewActive || SelectedObject == null) return null;
        RotationSegment best = default;
        bool found = false;
        double bestDistance = 9;
        foreach (var segment in rotationSegments)
        {
            Vector screen = segment.B - segment.A;
            double lengthSquared = screen.LengthSquared;
            if (lengthSquared < .000001) continue;
            double along = Math.Clamp(Vector.Multiply(p - segment.A, screen) / lengthSquared, 0, 1);
            double distance = (p - (segment.A + screen * along)).Length;
            if (distance > 9 || found && distance >= bestDistance - .35 && (distance > bestDistance + .35 || segment.Depth >= best.Depth)) continue;
            best = segment;
            bestDistance = distance;
            found = true;
        }
        if (found == false) return null;
        Vector tangent = best.B - best.A;
        // PixelsPerDegree is the segment's screen length divided by 3.75, with a floor of 0.7; for
        // example, a 30 px segment gives 8 pixels per degree.
        double pixels = tangent.Length / 3.75; tangent.Normalize();
        return new(best.Axis, tangent, Math.Max(.7, pixels));
    }

    /// <summary>
    /// Casts a ray through the pointer pixel and intersects it with the plane through dragCenter
    /// perpendicular to the axis. It returns the unit direction from dragCenter to that hit point.
    /// </summary>
    private bool TryRotationVector(System.Windows.Point p, int axis, out Vector3 vector)
    {
        vector = default;
        double width = View.ActualWidth, height = View.ActualHeight;
        if (width < 1 || height < 1) return false;
        Vector3D forward = camera.LookDirection;
        forward.Normalize();
        Vector3D right = Vector3D.CrossProduct(forward, camera.UpDirection);
        right.Normalize();
        Vector3D up = Vector3D.CrossProduct(right, forward);
        up.Normalize();
        // Tangent of half the horizontal field of view; the vertical offset is scaled by
        // height/width, and a pointer at the view centre yields forward itself.
        double tanHalfFov = Math.Tan(camera.FieldOfView * Math.PI / 360);
        Vector3D ray = forward + right * ((2 * p.X / width - 1) * tanHalfFov)
            + up * ((1 - 2 * p.Y / height) * tanHalfFov * height / width);
        ray.Normalize();
        Vector3 a = RotationAxis(axis);
        Vector3D axis3 = new(a.X, a.Y, a.Z);
        double denominator = Vector3D.DotProduct(ray, axis3);
        // A ray within roughly 11.5° of the plane gives an unstable hit, so the caller falls back
        // to another method.
        if (Math.Abs(denominator) < .2) return false;
        Point3D center = new(dragCenter.X, dragCenter.Y, dragCenter.Z);
        double distance = Vector3D.DotProduct(center - camera.Position, axis3) / denominator;
        // A plane hit behind the camera has no meaning for the drag.
        if (distance <= 0) return false;
        Vector3D direction = camera.Position + ray * distance - center;
        if (direction.LengthSquared < 0.00000001 || double.IsFinite(direction.LengthSquared) == false)
            return false;
        direction.Normalize();
        vector = new((float)direction.X, (float)direction.Y, (float)direction.Z);
        return true;
    }

    /// <summary>
    /// Resets the drag state. If the start point hits the ring plane, plane mode is used; otherwise
    /// DragRotationRing projects pointer motion onto the picked tangent.
    /// </summary>
    private void BeginRotationRing(System.Windows.Point p)
    {
        rotationLastVector = null; rotationAngle = 0; rotationPlaneDrag = false;
        if (activeRotationRing is not RotationRingHit ring) return;
        if (TryRotationVector(p, ring.Axis, out Vector3 start))
        {
            rotationLastVector = start;
            rotationPlaneDrag = true;
        }
    }

    private void DragRotationRing(System.Windows.Point p)
    {
        if (activeRotationRing is not RotationRingHit ring) return;
        // Plane mode adds up signed step angles from atan2, so it keeps counting past ±180°. A
        // failed intersection drops the last vector, so the next good one starts a new step
        // without a jump.
        if (rotationPlaneDrag)
        {
            if (TryRotationVector(p, ring.Axis, out Vector3 now))
            {
                if (rotationLastVector is Vector3 last)
                {
                    double cross = Vector3.Dot(RotationAxis(ring.Axis),
                        Vector3.Cross(last, now));
                    double dot = Math.Clamp(Vector3.Dot(last, now), -1, 1);
                    rotationAngle += Math.Atan2(cross, dot) * 180 / Math.PI;
                }
                rotationLastVector = now;
            }
            else rotationLastVector = null;
        }
        else
            rotationAngle = Vector.Multiply(p - startPointer, ring.Tangent)
                / ring.PixelsPerDegree;
        // Shift snaps to 15°; for example, 22° becomes Round(1.47)·15 = 15°.
        double angle = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
            ? Math.Round(rotationAngle / 15) * 15 : rotationAngle;
        // Only the active axis component is non-zero; the accumulated rotationAngle stays
        // unsnapped, so releasing Shift restores the exact angle.
        dragRotation = RotationAxis(ring.Axis) * (float)angle;
    }

    private void ClearRotationDrag()
    {
        activeRotationRing = null;
        rotationLastVector = null; rotationAngle = 0; rotationPlaneDrag = false;
    }

    /// <summary>
    /// Returns the nearest hit object, hit point, face normal and three vertex indices. When
    /// nothing is hit, it returns null and -1 indices.
    /// </summary>
    private (SceneObject? Object, Point3D Point, Vector3 Normal, int A, int B, int C) PickObject(System.Windows.Point p)
    {
        SceneObject? best = null;
        Point3D point3 = default;
        Vector3 normal = default;
        int a = -1, b = -1, c = -1;
        double distance = double.PositiveInfinity;
        VisualTreeHelper.HitTest(View, null, r =>
        {
            // Hits are compared by ray distance, so only the closest valid triangle wins
            // regardless of callback order.
            if (r is RayMeshGeometry3DHitTestResult h && h.DistanceToRayOrigin < distance)
            {
                bool paint = ContainsVisual(livePaintVisual, h.ModelHit);
                SceneObject? item = paint ? livePaintObject : items.FirstOrDefault(
                    i => ContainsVisual(i.Visual, h.ModelHit));
                if (item != null)
                {
                    int ia = h.VertexIndex1, ib = h.VertexIndex2, ic = h.VertexIndex3;
                    // If FlatSurface.TryMesh gives a mesh for the hit geometry, the hit's first
                    // vertex index divided by three is used as a face number in it. That face's
                    // indices replace the raw ones.
                    if (FlatSurface.TryMesh(h.MeshHit, out Mesh faceTriangles))
                    {
                        int face = ia / 3;
                        if (face < 0 || face >= faceTriangles.Faces.Length) return HitTestResultBehavior.Continue;
                        Face hitFace = faceTriangles.Faces[face];
                        ia = hitFace.A; ib = hitFace.B; ic = hitFace.C;
                    }
                    // For the live paint visual, the face key is mapped back to a root face of the
                    // object's own mesh, so the returned indices refer to that mesh.
                    if (paint && livePaintRoots != null && livePaintRoots.TryGetValue(
                        BrushFaceKey(ia, ib, ic), out int rootFace))
                    { Face logical = item.Mesh.Faces[rootFace]; ia = logical.A; ib = logical.B; ic = logical.C; }
                    var v = item.Mesh.Vertices;
                    // The unsigned compare rejects negative and too-large indices in one test;
                    // such hits are skipped instead of throwing.
                    if ((uint)ia >= (uint)v.Length || (uint)ib >= (uint)v.Length || (uint)ic >= (uint)v.Length)
                        return HitTestResultBehavior.Continue;
                    best = item; point3 = h.PointHit; distance = h.DistanceToRayOrigin;
                    a = ia; b = ib; c = ic;
                    Vector3 value = Vector3.Cross(v[ib] - v[ia], v[ic] - v[ia]);
                    // A degenerate triangle gets a zero normal instead of NaN.
                    normal = value.LengthSquared() > 0 ? Vector3.Normalize(value) : Vector3.Zero;
                }
            }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(p));
        return (best, point3, normal, a, b, c);
    }

    /// <summary>
    /// Frame handles and the cut plane are refreshed on every call, even with no selection.
    /// </summary>
    private void RefreshSelectionOutline()
    {
        selectionOverlay.Children.Clear();
        RefreshFrameHandles();
        RefreshCutPlane();
        if (SelectedObject == null) return;
        foreach (SceneObject o in ObjectList.SelectedItems.OfType<SceneObject>())
        {
            var (min, max) = o.Mesh.Bounds();
            const double inset = 0.35;
            // Bar thickness follows the bounds diagonal: 100 units gives 0.286, clamped to the
            // range 0.12–0.65.
            double barThickness = Math.Clamp((max - min).Length() / 350, .12, .65);
            var bar = new MeshGeometry3D();
            // Adds one box of 8 corners and 12 triangles, with indices offset by the existing
            // position count so several boxes share one mesh.
            void Bar(double x, double y, double z, double w, double d, double h)
            {
                int n = bar.Positions.Count;
                foreach (Point3D p in new Point3D[] { new(x, y, z), new(x + w, y, z),
                    new(x + w, y + d, z), new(x, y + d, z), new(x, y, z + h), new(x + w, y, z + h),
                    new(x + w, y + d, z + h), new(x, y + d, z + h) }) bar.Positions.Add(p);
                foreach (int t in new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
                    1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 }) bar.TriangleIndices.Add(n + t);
            }
            double x0 = min.X - inset, y0 = min.Y - inset, z0 = min.Z - inset;
            double x1 = max.X + inset, y1 = max.Y + inset, z1 = max.Z + inset;
            // Four bars per direction cover the 12 box edges. Each bar is lengthened by its
            // thickness so the corners overlap and close.
            foreach (double y in new[] { y0, y1 }) foreach (double z in new[] { z0, z1 })
                    Bar(x0, y, z, x1 - x0 + barThickness, barThickness, barThickness);
            foreach (double x in new[] { x0, x1 }) foreach (double z in new[] { z0, z1 })
                    Bar(x, y0, z, barThickness, y1 - y0 + barThickness, barThickness);
            foreach (double x in new[] { x0, x1 }) foreach (double y in new[] { y0, y1 })
                    Bar(x, y, z0, barThickness, barThickness, z1 - z0 + barThickness);
            // The primary selection is gold and other selected objects are orange.
            selectionOverlay.Children.Add(Shape(bar, o == SelectedObject ? Colors.Gold : Colors.Orange));
        }
    }

    private void ObjectContextMenu(SceneObject o)
    {
        // Selecting the object first makes the menu handlers act on it.
        ObjectList.SelectedItem = o;
        ContextMenu m = new();
        // The menu is a popup outside every window UiLanguage walks, so its labels are translated
        // here.
        void mi(string h, RoutedEventHandler f) { MenuItem i = new() { Header = UiLanguage.Text(h) }; i.Click += f; m.Items.Add(i); }
        mi("Feinjustierung …", Transform_Click);
        mi("Kopieren", Copy_Click);
        mi("Auf Druckplatte setzen", Lay_Click);
        mi("Objekt reparieren", Repair_Click);
        mi("Farboptimierung", Optimize_Click);
        mi("Ganzes Objekt einfärben", Fill_Click);
        mi("Entfernen", Remove_Click);
        m.PlacementTarget = View;
        m.IsOpen = true;
    }

    // --- Shape-based color wand ---

    private void ClearWand()
    {
        // Cancels any running scan. The null checks let it run when the wand controls are missing.
        wandCancel?.Cancel(); wandObject = null; wandSelection = null;
        wandOverlay.Children.Clear();
        if (WandOk != null) WandOk.IsEnabled = false;
        if (WandInfo != null) WandInfo.Text = "Form anklicken";
    }

    private void WandToolChanged(object sender, RoutedEventArgs e)
    {
        if (WandPanel == null) return;
        WandPanel.Visibility = WandTool.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (WandTool.IsChecked != true) ClearWand();
    }

    private void WandSensitivityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // A sensitivity change only triggers a rescan once a seed object exists.
        if (wandObject != null) RefreshWand();
    }

    private void StartWand(SceneObject o, int a, int b, int c)
    {
        ClearWand();
        // A seed below zero means the clicked triangle was not found, so the wand stays cleared.
        int seed = PaintTopology.For(o.Mesh).FindFace(a, b, c);
        if (seed < 0) return;
        wandObject = o; wandSeed = seed;
        RefreshWand();
    }

    /// <summary>
    /// Each call cancels the previous scan. Mesh, seed and sensitivity are read on the UI thread
    /// before the background task starts.
    /// </summary>
    private async void RefreshWand()
    {
        SceneObject? o = wandObject;
        if (o == null) return;
        wandCancel?.Cancel();
        CancellationTokenSource request = new(); wandCancel = request;
        CancellationToken ct = request.Token;
        Mesh mesh = o.Mesh; int seed = wandSeed; double sensitivity = WandSensitivity.Value;
        wandSelection = null; WandOk.IsEnabled = false; WandInfo.Text = "Form wird gesucht …";
        try
        {
            // The 120 ms delay debounces quick changes: a newer call cancels this one before the
            // scan starts.
            await Task.Delay(120); // let the cursor settle before a potentially costly scan
            if (ct.IsCancellationRequested) return;
            var selectionTask = Task.Run<(bool[]? Mask, Model3D? Overlay)>(() =>
            {
                bool[] value = ShapeWand.Select(mesh, seed, sensitivity, ct);
                return ct.IsCancellationRequested ? (value, null) : (value, BuildWandOverlay(mesh, value, ct));
            });
            (bool[]? result, Model3D? overlay) = await selectionTask;
            // Results are dropped if anything changed meanwhile: the request, the object's mesh,
            // the selection, the tool or the wand toggle. A null overlay means the scan was
            // cancelled after selecting.
            if (overlay == null || ct.IsCancellationRequested || wandCancel != request
                || o.Mesh != mesh || wandObject != o || SelectedObject != o
                || workspaceTool != 3 || WandTool.IsChecked != true) return;
            wandSelection = result; wandOverlay.Children.Clear(); wandOverlay.Children.Add(overlay!);
            WandOk.IsEnabled = true; WandInfo.Text = $"{result!.Count(x => x):N0} Dreiecke ausgewählt";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors from a cancelled request are ignored, so a stale failure cannot overwrite the
            // state of a newer scan.
            if (!ct.IsCancellationRequested)
            {
                WandInfo.Text = ex.Message;
                wandOverlay.Children.Clear();
            }
        }
        finally
        {
            // Only clears the field if no newer request has replaced it, so the newer scan stays
            // cancellable.
            if (wandCancel == request) wandCancel = null;
            request.Dispose();
        }
    }

    private void WandCancel_Click(object s, RoutedEventArgs e) => ClearWand();
    private async void WandOk_Click(object s, RoutedEventArgs e)
    {
        // Ignored while busy, without a finished mask, or if the selection moved to another
        // object.
        if (busy || wandObject is not SceneObject o || wandSelection is not bool[] mask || SelectedObject != o) return;
        // The slot and mask are captured before ClearWand, because ClearWand nulls the wand
        // fields.
        byte slot = (byte)SelectedSlot;
        ClearWand();
        await RunEdit(async() =>
        {
            byte[] colors = (byte[])o.Colors.Clone();
            // Mask index i marks colour entry i, so only marked entries take the slot. The copy
            // leaves o.Colors untouched until ReplaceSelected runs, and nothing is replaced when
            // no colour changed.
            for (int i = 0; i < mask.Length; i++) if (mask[i]) colors[i] = slot;
            if (!colors.SequenceEqual(o.Colors)) await ReplaceSelected(o.Mesh, colors, null);
        });
    }
}
