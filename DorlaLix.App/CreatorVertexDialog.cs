/*
 * Copies a mesh's vertex array and lets the user reshape it by picking vertices on screen, measure
 * between two vertices, and orbit, pan or zoom a camera. Mouse input is captured on the viewport
 * host. Moves are coalesced and applied once per rendering frame. Each drag writes into a fresh
 * buffer from a CreatorVertexStroke, so the array from before the drag can go onto a bounded undo
 * stack. The positions are drawn by a CreatorVboRenderer surface or, as fallback, a WPF
 * Viewport3D, with a 2D overlay on top for wireframe, markers and the brush circle. The result
 * leaves through EditedMesh once DialogResult is set, or is written as a YDD file on a worker
 * thread.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Numerics;
using Microsoft.Win32;
using DorlaLix.Core;

namespace DorlaLix.App;

internal sealed class CreatorVertexDialog : Window
{
    /// <summary>
    /// Null for a plain mesh; when set, saving, LOD counts, sculpt faces and EditedMesh all go
    /// through the document instead of source.
    /// </summary>
    readonly CreatorYddDocument? ydd;
    readonly string fileName;
    readonly Mesh source;
    /// <summary>
    /// Distinct vertex indices that some face references; only these are projected for the
    /// wireframe, and their count is what the info line reports.
    /// </summary>
    readonly int[] visible;
    /// <summary>
    /// Undirected edges: Pair orders each index pair, so the shared edge (3,1)/(1,3) of two
    /// neighbouring triangles collapses into one entry under Distinct.
    /// </summary>
    readonly (int A, int B)[] edges;
    readonly Viewport3D view = new();
    readonly Grid viewportHost = new();
    CreatorVboRenderer? gpu;
    readonly TextBlock rendererLabel = new() { Text = "Renderer: WPF", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
    readonly CheckBox preferVbo = new() { Content = "GPU (VBO)", IsChecked = true, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// changingBackend is raised only while StopGpu unchecks preferVbo itself, so the checkbox
    /// handlers do not react to that programmatic change.
    /// </summary>
    bool loaded, closing, changingBackend;
    readonly PerspectiveCamera camera = new() { FieldOfView = 40, NearPlaneDistance = 0.01 };
    readonly MeshGeometry3D body = new();
    readonly WireOverlay overlay;
    readonly Slider radius = new() { Minimum = 0, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 170 };
    readonly CheckBox symmetry = new() { Content = "X-Symmetrie", Margin = new Thickness(10, 0, 8, 0) };
    readonly CheckBox wire = new() { Content = "Drahtgitter", IsChecked = true, Margin = new Thickness(10, 0, 8, 0) };
    readonly ToggleButton pull = new() { Content = "Vektoren ziehen", IsChecked = false, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 6, 0) };
    readonly ToggleButton rotate = new() { Content = "Ansicht drehen", IsChecked = true, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 6, 0) };
    readonly TextBlock info = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock radiusLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Each entry is a whole vertex array taken before a drag that changed something; StopDrag
    /// bounds how many are kept.
    /// </summary>
    readonly Stack<Vector3[]> undo = new();
    readonly HashSet<int> selection = [];
    readonly ComboBox editMode = new() { Width = 126, Margin = new Thickness(2), ItemsSource = new[] { "Ziehen", "Glätten", "Aufblähen / Eindrücken", "Messen" }, SelectedIndex = 0 };
    readonly ComboBox axis = new() { Width = 64, Margin = new Thickness(2), ItemsSource = new[] { "XYZ", "X", "Y", "Z" }, SelectedIndex = 0 };
    readonly ComboBox snap = new() { Width = 80, Margin = new Thickness(2), ItemsSource = new[] { "Aus", "0,1 mm", "1 mm", "5 mm" }, SelectedIndex = 0 };
    readonly TextBlock measurement = new() { Margin = new Thickness(5, 2, 0, 0) };
    /// <summary>
    /// Per-vertex data from CreatorSculpt.Field, built at mouse-down for the smoothing and inflate
    /// modes and dropped at the end of the drag.
    /// </summary>
    Vector3[]? sculptField;
    /// <summary>
    /// activeMode and activeAxis are the editMode and axis combo indices frozen at mouse-down (mode
    /// 3 measures), so changing a combo mid-drag has no effect; measureA/measureB are vertex
    /// indices, -1 meaning unset.
    /// </summary>
    int activeMode, activeAxis = 0, measureA = -1, measureB = -1;
    float activeSnap;
    /// <summary>
    /// positions is the live array; saved is a copy of the last successfully saved (or initial)
    /// state and is what the close prompt compares against; snapshot is the array in use before the
    /// current drag began.
    /// </summary>
    Vector3[] positions;
    Vector3[] saved;
    Vector3[]? snapshot;
    CreatorVertexStroke? stroke;
    Point pendingPoint;
    /// <summary>
    /// Mouse moves only store the newest point here; OnFrame or StopDrag applies it, so many move
    /// events between frames cost one edit.
    /// </summary>
    bool pendingMove;
    readonly float modelExtent;
    /// <summary>
    /// Set at mouse-down: center is the picked vertex, planeNormal the view direction, and
    /// planeOrigin the point under the cursor on that plane, from which pull displacements are
    /// measured.
    /// </summary>
    Vector3 center, planeNormal, planeOrigin;
    Point down, last;
    int selected = -1;
    MouseButton? mouse;
    bool busy;
    /// <summary>
    /// Orbit angles in radians around target; distance is the camera's distance from target and is
    /// set in the constructor.
    /// </summary>
    double yaw = -0.9, pitch = 0.45, distance;
    Vector3 target;
    /// <summary>
    /// The X coordinate of the mirror plane handed to each stroke: 0 for a YDD model, otherwise the
    /// bounding-box centre of the input mesh.
    /// </summary>
    readonly float mirrorX;
    public Mesh EditedMesh => ydd is null ? new Mesh(positions, source.Faces) : ydd.VisibleMesh(positions);
    /// <summary>
    /// Compares against the original input, unlike the close prompt, which compares against the
    /// last saved state.
    /// </summary>
    public bool Changed => !new ReadOnlySpan<Vector3>(positions).SequenceEqual(source.Vertices);

    public CreatorVertexDialog(Mesh mesh, CreatorYddDocument? document, string label, bool dark)
    {
        source = mesh; ydd = document; fileName = label;
        // Both arrays are clones, so edits never write into mesh.Vertices, and saved stays an
        // independent reference for the unsaved-changes check.
        positions = (Vector3[])mesh.Vertices.Clone(); saved = (Vector3[])positions.Clone();
        visible = mesh.Faces.SelectMany(f => new[] { f.A, f.B, f.C }).Distinct().ToArray();
        edges = mesh.Faces.SelectMany(f => new[] { Pair(f.A, f.B), Pair(f.B, f.C), Pair(f.C, f.A) }).Distinct().ToArray();
        Button Btn(Panel panel, string text, Action action)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(4) };
            b.Click += (_, _) => action(); panel.Children.Add(b); return b;
        }
        // modelExtent is the bounding-box diagonal; for a 100 × 60 × 80 box it is √20000 ≈ 141.4,
        // the camera starts at 1.7 × that ≈ 240.4 from the box centre, and the minimum distance of
        // 2 only matters for tiny models.
        var (lo, hi) = mesh.Bounds(); modelExtent = (hi - lo).Length(); target = (lo + hi) / 2f;
        distance = Math.Max(2, (hi - lo).Length() * 1.7);
        mirrorX = ydd is null ? target.X : 0;
        // For the 141.4 diagonal the slider runs 0 to 70.7 with integer ticks and starts at
        // round(min(70.7, 11.3)) = 11.
        radius.Maximum = Math.Max(1, (hi - lo).Length() * 0.5); radius.Value = Math.Round(Math.Min(radius.Maximum, (hi - lo).Length() * 0.08));
        Title = "DorlaLix · Vektoren ziehen"; Width = 1060; Height = 780; MinWidth = 720; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(10) };
        Content = root;

        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        tools.Children.Add(rotate);
        tools.Children.Add(pull);
        tools.Children.Add(editMode);
        tools.Children.Add(new TextBlock { Text = "Achse", VerticalAlignment = VerticalAlignment.Center });
        tools.Children.Add(axis);
        tools.Children.Add(new TextBlock { Text = "Raster", VerticalAlignment = VerticalAlignment.Center });
        tools.Children.Add(snap);
        tools.Children.Add(radiusLabel);
        rotate.Click += (_, _) => SetMode(false);
        pull.Click += (_, _) => SetMode(true);
        // Choosing a tool switches to edit mode, but not during a drag, where the new index would
        // not be used anyway.
        editMode.SelectionChanged += (_, _) => { if (mouse is null) SetMode(true); };
        tools.Children.Add(radius);
        tools.Children.Add(symmetry);
        tools.Children.Add(wire);
        tools.Children.Add(preferVbo);
        tools.Children.Add(rendererLabel);
        Btn(tools, "Rückgängig", UndoMove);
        // Re-centres on the edited mesh's bounds with the same 1.7 × diagonal rule as the
        // constructor, keeping yaw and pitch.
        Btn(tools, "Einpassen", () =>
        {
            var (a, b) = EditedMesh.Bounds();
            target = (a + b) / 2f; distance = Math.Max(2, (b - a).Length() * 1.7); UpdateCamera();
        });

        var footer = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        footer.Children.Add(new TextBlock { Text = "Links: gewähltes Werkzeug · Rechts: immer drehen · Mitte: verschieben · Rad: zoomen", TextWrapping = TextWrapping.Wrap });
        footer.Children.Add(new TextBlock { Text = "Umschalt-Klick: Eckpunkte gemeinsam markieren · Glätten: nach oben ziehen · Aufblähen: nach oben / Eindrücken: nach unten · Messen: zwei Eckpunkte anklicken", TextWrapping = TextWrapping.Wrap });
        footer.Children.Add(measurement);
        footer.Children.Add(info);
        var exports = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(exports);
        if (ydd is not null)
        {
            Btn(exports, "YDD speichern …", () => _ = SaveYdd());
            Btn(exports, "Als STL-Netz übernehmen", AcceptVisibleMesh);
        }
        else Btn(exports, "Netz übernehmen", CommitReplacement);
        Btn(exports, "Schließen", Close);

        var host = viewportHost;
        // ClipToBounds keeps the overlay's lines and markers from painting outside the viewport
        // area.
        host.Background = new SolidColorBrush(dark ? Color.FromRgb(45, 51, 62) : Color.FromRgb(225, 231, 237)); host.ClipToBounds = true;
        root.Children.Add(host);
        host.Children.Add(view);
        // The overlay ignores hit testing so clicks reach the host handlers; it is added after the
        // viewport so it draws on top, and StartGpu inserts the GPU surface between them.
        overlay = new WireOverlay(this) { IsHitTestVisible = false };
        host.Children.Add(overlay);
        view.Camera = camera;
        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Color.FromRgb(110, 110, 110)));
        lights.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, 1, -2)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(100, 100, 100), new Vector3D(1, -1, -.5)));
        var material = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(86, 169, 173)));
        lights.Children.Add(new GeometryModel3D(body, material) { BackMaterial = material });
        view.Children.Add(new ModelVisual3D { Content = lights });
        // Triangle indices never change during editing, so they are set once; only Positions is
        // replaced by Render.
        body.TriangleIndices = new Int32Collection(mesh.Faces.SelectMany(f => new[] { f.A, f.B, f.C }));

        radius.ValueChanged += (_, _) => { RadiusLabel(); overlay.InvalidateVisual(); };
        wire.Checked += (_, _) => RefreshView(); wire.Unchecked += (_, _) => RefreshView();
        RadiusLabel();
        // Registered with handledEventsToo true, so the host still sees mouse events that a child
        // such as the GPU surface has already marked handled.
        host.AddHandler(Mouse.PreviewMouseDownEvent, (MouseButtonEventHandler)Down, true);
        host.AddHandler(Mouse.PreviewMouseMoveEvent, (MouseEventHandler)Move, true);
        host.AddHandler(Mouse.PreviewMouseUpEvent, (MouseButtonEventHandler)Up, true);
        // If capture is taken away mid-drag, the drag is finished normally so its edit still lands
        // on the undo stack.
        host.LostMouseCapture += (_, _) => { if (mouse is not null) StopDrag(); };
        host.AddHandler(Mouse.PreviewMouseWheelEvent, (MouseWheelEventHandler)Wheel, true);
        // Closing is blocked while a save runs; otherwise, unless the dialog was accepted,
        // differing from saved asks whether to discard, and anything but Yes keeps the window
        // open.
        Closing += (_, e) => { if (busy) e.Cancel = true; else if (!DialogResult.GetValueOrDefault() && !new ReadOnlySpan<Vector3>(positions).SequenceEqual(saved) && MessageBox.Show(this, "Nicht gespeicherte Netzänderungen verwerfen?", "Vektoren ziehen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) e.Cancel = true; };
        host.SizeChanged += (_, _) => RefreshView();
        preferVbo.Checked += (_, _) => { if (loaded && !changingBackend) StartGpu(dark); };
        preferVbo.Unchecked += (_, _) => { if (loaded && !changingBackend) StopGpu(null); };
        // The loaded flag makes a repeated Loaded event neither subscribe OnFrame twice nor start
        // a second renderer.
        Loaded += (_, _) =>
        {
            if (loaded) return;
            loaded = true;
            CompositionTarget.Rendering += OnFrame;
            if (preferVbo.IsChecked == true) StartGpu(dark);
        };
        // closing is set before StopGpu so that it only disposes the renderer and leaves the
        // controls alone.
        Closed += (_, _) => { closing = true; CompositionTarget.Rendering -= OnFrame; StopGpu(null); };
        // Fills the WPF mesh positions and places the camera before the window is first shown.
        Render(); UpdateCamera();
    }

    void SetMode(bool edit) { pull.IsChecked = edit; rotate.IsChecked = !edit; }
    /// <summary>
    /// Three states: nothing picked gives an empty text, one vertex prompts for the second, and two
    /// give the distance plus the B minus A deltas per axis.
    /// </summary>
    void UpdateMeasurement() =>
        measurement.Text = measureA < 0 ? "" : measureB < 0 ? "Zweiten Eckpunkt zum Messen anklicken." :
            $"Abstand: {Vector3.Distance(positions[measureA], positions[measureB]):F3} mm · Δ X/Y/Z: {positions[measureB].X - positions[measureA].X:F2} / {positions[measureB].Y - positions[measureA].Y:F2} / {positions[measureB].Z - positions[measureA].Z:F2} mm";
    void RadiusLabel() => radiusLabel.Text = $"Einflussradius: {radius.Value:0} mm";
    void Render()
    {
        // While the GPU renderer is active the Viewport3D geometry is not updated; StopGpu calls
        // Render again so the WPF mesh catches up when falling back.
        if (gpu is not null) gpu.ChangeMesh(positions);
        else body.Positions = new Point3DCollection(positions.Select(v => new Point3D(v.X, v.Y, v.Z)));
        info.Text = visible.Length.ToString("N0") + " Eckpunkte · " + source.Faces.Length.ToString("N0") + " Dreiecke" + (ydd is null ? " · Beim Übernehmen wird der Baustein zum bearbeitbaren Netz." : " · " + ydd.LodGeometryCount + " LOD-Netze · " + (ydd.Skinned ? "Skelettdaten bleiben erhalten" : "Statisches Modell") + " · untexturierte Vorschau");
        overlay.InvalidateVisual();
    }
    /// <summary>
    /// Builds a camera basis with world Z as up: right is forward × Z and up is right × forward. It
    /// degenerates when looking straight along Z, which the ±1.48 rad pitch clamp in MoveTo avoids.
    /// </summary>
    void Axes(out Vector3 forward, out Vector3 right, out Vector3 up)
    {
        var look = camera.LookDirection; forward = Vector3.Normalize(new((float)look.X, (float)look.Y, (float)look.Z));
        right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitZ)); up = Vector3.Normalize(Vector3.Cross(right, forward));
    }
    void UpdateCamera()
    {
        // Spherical placement around target; at the initial yaw −0.9 and pitch 0.45 the offset
        // direction is about (0.56, −0.70, 0.43), so the camera starts above and to one side of
        // the model.
        Vector3 position = target + new Vector3((float)(Math.Cos(yaw) * Math.Cos(pitch)), (float)(Math.Sin(yaw) * Math.Cos(pitch)), (float)Math.Sin(pitch)) * (float)distance;
        camera.Position = new Point3D(position.X, position.Y, position.Z);
        camera.LookDirection = new Vector3D(target.X - position.X, target.Y - position.Y, target.Z - position.Z);
        camera.UpDirection = new Vector3D(0, 0, 1); RefreshView();
    }
    void RefreshView() { gpu?.Request(); overlay.InvalidateVisual(); }
    /// <summary>
    /// Packs the camera for the GPU renderer, which calls it back while drawing.
    /// </summary>
    CreatorVboView VboCamera()
    {
        Axes(out Vector3 forward, out Vector3 right, out Vector3 up);
        var position = camera.Position; var eye = new Vector3((float)position.X, (float)position.Y, (float)position.Z);
        // focal is 1/tan(fov/2): 40° gives 1/tan 20° ≈ 2.75. The second value multiplies it by
        // width/height, and the 1-pixel floor avoids dividing by a zero height before layout.
        float focal = (float)(1 / Math.Tan(camera.FieldOfView * Math.PI / 360));
        // The near plane sits close to the model's front without reaching it: at distance 240 and
        // extent 141 it is min(1.2, 99) = 1.2, never below 0.01.
        float near = (float)Math.Max(0.01, Math.Min(distance * 0.005, Math.Max(0.01, distance - modelExtent)));
        float far = (float)Math.Max(10000, distance + 4 * modelExtent + target.Length() + 100);
        return new(eye, forward, right, up, focal, focal * (float)(Math.Max(1, viewportHost.ActualWidth) / Math.Max(1, viewportHost.ActualHeight)), near, far, wire.IsChecked == true);
    }
    /// <summary>
    /// Returns early when closing or when a renderer already exists, so repeated Checked events do
    /// not stack surfaces.
    /// </summary>
    void StartGpu(bool dark)
    {
        if (closing || gpu is not null) return;
        CreatorVboRenderer? renderer = null;
        try
        {
            renderer = new(positions, visible, source.Faces, edges, dark, VboCamera,
                name => { rendererLabel.Text = "Renderer: OpenGL VBO"; rendererLabel.ToolTip = name; },
                ex => Dispatcher.BeginInvoke(() => { if (gpu == renderer) StopGpu(ex); }));
            renderer.Surface.Visibility = Visibility.Hidden;
            // Index 1 places the surface above the Viewport3D and below the wire overlay, so
            // markers stay visible over the GPU image.
            viewportHost.Children.Insert(1, renderer.Surface);
            gpu = renderer;
            renderer.Start();
            // The WPF view is hidden only after Start has returned without throwing; a throw
            // leaves it visible.
            view.Visibility = Visibility.Hidden;
            renderer.Surface.Visibility = Visibility.Visible;
            rendererLabel.Text = "Renderer: OpenGL …";
            renderer.Request();
            overlay.InvalidateVisual();
        }
        catch (Exception ex)
        {
            // A renderer that was built but failed later is stored in gpu so that StopGpu removes
            // its surface and disposes it.
            if (renderer is not null) gpu = renderer;
            StopGpu(ex);
        }
    }
    void StopGpu(Exception? fault)
    {
        // gpu is cleared before disposing, so OnRender and RefreshView stop using the old renderer
        // at once.
        var old = gpu; gpu = null;
        if (old is not null)
        {
            old.Surface.Visibility = Visibility.Hidden;
            viewportHost.Children.Remove(old.Surface);
            // Errors while disposing are swallowed, so a failing renderer cannot block the fall
            // back to WPF.
            try { old.Dispose(); }
            catch (Exception) { }
        }
        if (closing) return;
        // Unchecking preferVbo here would re-enter StopGpu through the Unchecked handler;
        // changingBackend suppresses that.
        view.Visibility = Visibility.Visible; changingBackend = true; preferVbo.IsChecked = false; changingBackend = false;
        rendererLabel.Text = fault is null ? "Renderer: WPF" : "Renderer: WPF (Rückfall)"; rendererLabel.ToolTip = fault?.Message;
        Render();
    }
    /// <summary>
    /// Ends any drag: flushes a stored move, records an undo step if the stroke changed something,
    /// and clears all per-drag state.
    /// </summary>
    void StopDrag()
    {
        if (pendingMove) { pendingMove = false; MoveTo(pendingPoint); }
        if (snapshot is not null && !new ReadOnlySpan<Vector3>(snapshot).SequenceEqual(positions))
        {
            // A large editable model can be hundreds of megabytes per undo step. Keep a small,
            // bounded history so an accidental stroke can be reverted without exhausting memory.
            int keep = Math.Clamp(20_000_000 / Math.Max(1, positions.Length * 12), 1, 16);
            if (undo.Count >= keep)
            {
                // A Stack enumerates newest first, so Take keeps the newest keep−1 entries;
                // reversing before pushing restores their order and drops the oldest.
                var kept = undo.Take(keep - 1).Reverse().ToArray();
                undo.Clear(); foreach (var item in kept) undo.Push(item);
            }
            undo.Push(snapshot);
        }
        snapshot = null; stroke = null; sculptField = null; mouse = null; RefreshView();
    }

    void Wheel(object sender, MouseWheelEventArgs e)
    {
        // Each standard 120-unit notch multiplies distance by 0.83, so one notch forward takes 240
        // to about 199 and one backward to about 289; zoom is ignored during a drag but the event
        // is still consumed.
        if (mouse is null) { distance = Math.Clamp(distance * Math.Pow(0.83, e.Delta / 120d), 0.05, 100000); UpdateCamera(); }
        e.Handled = true;
    }

    /// <summary>
    /// A pinhole projection in pixels; Focal is already in pixel units, so screen offsets are the
    /// camera-space offset times Focal/depth.
    /// </summary>
    readonly record struct Projection(Vector3 Eye, Vector3 Forward, Vector3 Right, Vector3 Up, double HalfW, double HalfH, double Focal)
    {
        public bool Point(Vector3 p, out Point screen)
        {
            screen = default;
            // A half-width under half a pixel means the host has no layout yet, so nothing is
            // projected.
            if (HalfW < .5) return false;
            // Points at or behind 0.01 in front of the eye are rejected, so no point behind the
            // camera ever mirrors onto the screen.
            var c = p - Eye; float depth = Vector3.Dot(c, Forward); if (depth <= 0.01f) return false;
            double scale = Focal / depth;
            screen = new(HalfW + Vector3.Dot(c, Right) * scale, HalfH - Vector3.Dot(c, Up) * scale);
            return double.IsFinite(screen.X) && double.IsFinite(screen.Y);
        }
    }
    Projection GetProjection()
    {
        Axes(out Vector3 forward, out Vector3 right, out Vector3 up);
        var position = camera.Position; Vector3 eye = new((float)position.X, (float)position.Y, (float)position.Z);
        // Focal is width/(2·tan(fov/2)), matching the horizontal field of view of a WPF
        // PerspectiveCamera; at 40° and 800 px wide it is about 1099 px.
        return new(eye, forward, right, up, viewportHost.ActualWidth * .5, viewportHost.ActualHeight * .5,
            viewportHost.ActualWidth / (2 * Math.Tan(camera.FieldOfView * Math.PI / 360)));
    }
    bool Project(Vector3 p, out Point screen) => GetProjection().Point(p, out screen);
    /// <summary>
    /// Casts a ray through the pixel and intersects it with the plane through c with the given
    /// normal; the ray need not be unit length because the hit parameter scales with it.
    /// </summary>
    Vector3? Plane(Point p, Vector3 c, Vector3 normal)
    {
        if (viewportHost.ActualWidth < 1) return null;
        Axes(out Vector3 forward, out Vector3 right, out Vector3 up);
        float tan = (float)(2 * Math.Tan(camera.FieldOfView * Math.PI / 360) / viewportHost.ActualWidth);
        var ray = forward + right * (float)((p.X - viewportHost.ActualWidth / 2) * tan) + up * (float)((viewportHost.ActualHeight / 2 - p.Y) * tan);
        var cp = camera.Position; var eye = new Vector3((float)cp.X, (float)cp.Y, (float)cp.Z);
        // A ray almost parallel to the plane has no usable intersection, so the caller receives
        // null.
        float denom = Vector3.Dot(ray, normal); if (Math.Abs(denom) < 1e-7f) return null;
        return eye + ray * (Vector3.Dot(c - eye, normal) / denom);
    }
    /// <summary>
    /// Finds the nearest face hit along the pixel's ray by testing every face, then returns
    /// whichever of that face's three corners projects closest to the cursor, or −1 if nothing was
    /// hit.
    /// </summary>
    int Pick(Point p)
    {
        if (viewportHost.ActualWidth < 1) return -1;
        Axes(out Vector3 forward, out Vector3 right, out Vector3 up);
        float tan = (float)(2 * Math.Tan(camera.FieldOfView * Math.PI / 360) / viewportHost.ActualWidth);
        var ray = Vector3.Normalize(forward + right * (float)((p.X - viewportHost.ActualWidth / 2) * tan) + up * (float)((viewportHost.ActualHeight / 2 - p.Y) * tan));
        var cp = camera.Position; var eye = new Vector3((float)cp.X, (float)cp.Y, (float)cp.Z);
        float best = float.PositiveInfinity, d = 0; Face? hit = null;
        foreach (var face in source.Faces) if (CreatorVertexPick.Hit(eye, ray, positions[face.A], positions[face.B], positions[face.C], out d) && d < best) { best = d; hit = face; }
        if (hit is not { } f) return -1;
        int bestVertex = -1; double bestPixels = double.PositiveInfinity;
        foreach (int i in new[] { f.A, f.B, f.C }) if (Project(positions[i], out Point vp) && (p - vp).LengthSquared is { } ds && ds < bestPixels) { bestPixels = ds; bestVertex = i; }
        return bestVertex;
    }

    static (int A, int B) Pair(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>
    /// Applies one mouse position: during a stroke it edits positions, otherwise middle button pans
    /// and other buttons orbit; both camera branches return before Render.
    /// </summary>
    void MoveTo(Point p)
    {
        if (mouse is not { } button || p == last) return; double dx = p.X - last.X; double dy = p.Y - last.Y; last = p;
        if (stroke is not null)
        {
            if (Plane(p, center, planeNormal) is not { } move) return;
            // Pull mode uses the total offset from the press point on the view plane, not the step
            // since the last move, restricted by the frozen axis and snap.
            if (activeMode == 0) stroke.Apply(positions, CreatorSculpt.Restrict(move - planeOrigin, activeAxis, activeSnap));
            else if (sculptField is not null)
            {
                // Upward inflates; screen is a camera independent signed amount and does not choose
                // one global world direction for side, front/back and corner meshes.
                float scaledMove = activeMode == 1 ? Math.Clamp((float)(down.Y - p.Y) / 80, 0, 1)
                    : (float)(down.Y - p.Y) * modelExtent / (float)Math.Max(1, viewportHost.ActualHeight);
                stroke.ApplyField(positions, sculptField, scaledMove, activeAxis);
            }
        }
        else if (button == MouseButton.Middle) { Axes(out Vector3 forward, out Vector3 right, out Vector3 up); float scale = (float)(2 * distance * Math.Tan(camera.FieldOfView * Math.PI / 360) / Math.Max(1, viewportHost.ActualWidth)); target += (-right * (float)dx + up * (float)dy) * scale; UpdateCamera(); return; }
        else { yaw -= dx * .009; pitch = Math.Clamp(pitch + dy * .009, -1.48, 1.48); UpdateCamera(); return; }
        Render();
        UpdateMeasurement();
    }
    /// <summary>
    /// Runs once per WPF frame and applies only the newest stored mouse position.
    /// </summary>
    void OnFrame(object? sender, EventArgs e)
    {
        if (!pendingMove) return;
        pendingMove = false;
        MoveTo(pendingPoint);
    }
    void Down(object? sender, MouseButtonEventArgs e)
    {
        // Ignores presses while saving or while another button already drives a drag, so only one
        // drag exists at a time.
        if (busy || mouse is not null || e.ChangedButton is not (MouseButton.Left or MouseButton.Right or MouseButton.Middle)) return;
        down = last = e.GetPosition(viewportHost);
        if (e.ChangedButton == MouseButton.Left)
        {
            if (pull.IsChecked == true)
            {
                selected = Pick(down); overlay.InvalidateVisual();
                // A click that hits no vertex starts no drag and takes no capture.
                if (selected < 0) return;
                activeMode = editMode.SelectedIndex; activeAxis = axis.SelectedIndex;
                activeSnap = snap.SelectedIndex switch { 1 => 0.1f, 2 => 1f, 3 => 5f, _ => 0 };
                if (activeMode == 3)
                {
                    // First click sets A, second sets B, and a third click starts a new pair from
                    // the clicked vertex.
                    if (measureA < 0 || measureB >= 0) { measureA = selected; measureB = -1; }
                    else measureB = selected;
                    UpdateMeasurement();
                    overlay.InvalidateVisual();
                    e.Handled = true;
                    return;
                }
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    // Shift-click toggles a vertex in or out of the multi-selection, which grows
                    // to at most 128 vertices.
                    if (!selection.Remove(selected) && selection.Count < 128) selection.Add(selected);
                    overlay.InvalidateVisual();
                    e.Handled = true;
                    return;
                }
                // Clicking an unselected vertex replaces the selection; clicking one already in it
                // drags the whole selection.
                if (!selection.Contains(selected)) { selection.Clear(); selection.Add(selected); }
                // For a YDD document the field is built from every LOD's faces, not just the
                // visible mesh.
                if (activeMode is 1 or 2) sculptField = CreatorSculpt.Field(positions, ydd?.AllLodFaces ?? source.Faces, activeMode == 1);
                snapshot = positions;
                center = snapshot[selected];
                planeNormal = Vector3.Normalize(new((float)camera.LookDirection.X, (float)camera.LookDirection.Y, (float)camera.LookDirection.Z));
                // If the view plane cannot be hit under the cursor, the drag is abandoned before
                // capture.
                if (Plane(down, center, planeNormal) is not { } plane) { snapshot = null; return; }
                planeOrigin = plane;
            }
        }
        // Capture must succeed before any drag state is kept; on failure the snapshot and stroke
        // are discarded.
        if (Mouse.Capture(viewportHost, CaptureMode.Element))
        {
            mouse = e.ChangedButton;
            pendingMove = false;
            if (snapshot is not null) stroke = new(snapshot, selection.Select(i => snapshot[i]).ToArray(), (float)radius.Value, symmetry.IsChecked == true, mirrorX);
            // The stroke receives the snapshot and the selected start points; positions is then
            // swapped for the stroke's own buffer, so edits do not write into the array kept as
            // snapshot.
            if (snapshot is not null) positions = stroke!.CreateBuffer();
            e.Handled = true;
        }
        else { snapshot = null; stroke = null; }
    }
    void Move(object? sender, MouseEventArgs e)
    {
        if (mouse is null) return;
        pendingPoint = e.GetPosition(viewportHost);
        pendingMove = true;
        e.Handled = true;
    }
    void Up(object? sender, MouseButtonEventArgs e)
    {
        // Only the button that began the drag ends it.
        if (mouse != e.ChangedButton) return;
        // The release point is applied before StopDrag so the last movement is part of the undo
        // step; the LostMouseCapture that follows finds mouse null and does nothing.
        pendingMove = false; MoveTo(e.GetPosition(viewportHost)); StopDrag(); viewportHost.ReleaseMouseCapture(); e.Handled = true;
    }

    async Task SaveYdd()
    {
        // Refuses to save during a drag or another save.
        if (ydd is null || busy || mouse is not null) return;
        var dialog = new SaveFileDialog { Filter = "GTA V Drawable Dictionary (*.ydd)|*.ydd", DefaultExt = ".ydd", AddExtension = true, OverwritePrompt = true, FileName = Path.GetFileNameWithoutExtension(fileName) + "_bearbeitet.ydd" };
        if (dialog.ShowDialog(this) is not true) return;
        if (!Path.GetExtension(dialog.FileName).Equals(".ydd", StringComparison.OrdinalIgnoreCase))
        { MessageBox.Show(this, "Dateiendung .ydd erforderlich.", "YDD-Export", MessageBoxButton.OK, MessageBoxImage.None); return; }
        // data holds the current array; the UI is disabled while exporting, so this reference is
        // not swapped by a stroke or undo before saved is cloned from it.
        busy = true; ((UIElement)Content).IsEnabled = false; var data = positions; info.Text = "Bitte warten – YDD wird gespeichert …";
        // The export and write run on the thread pool; saved is updated only after both succeed,
        // so a failed save keeps the close prompt active.
        try { await Task.Run(() => { var bytes = ydd.Export(data); WriteAtomic(dialog.FileName, bytes); }); saved = (Vector3[])data.Clone(); info.Text = "YDD gespeichert und wieder eingelesen."; }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "YDD-Export", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { busy = false; ((UIElement)Content).IsEnabled = true; }
    }
    /// <summary>
    /// Writes to a uniquely named sibling file, then moves it over the target; the finally block
    /// deletes the temporary file when any step fails before the move.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] bytes)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, path, overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    void AcceptVisibleMesh()
    {
        // Setting DialogResult to true closes the window without the discard prompt, which checks
        // DialogResult first.
        if (MessageBox.Show(this, "Nur das sichtbare Netz übernehmen? Texturen, Skelett und LODs bleiben nur beim YDD-Export erhalten.", "STL-Creator", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            DialogResult = true;
    }
    void CommitReplacement() => DialogResult = true;
    void UndoMove()
    {
        if (mouse is not null || undo.Count == 0) return;
        // Restores the array from before the last recorded drag; saved is untouched, so the close
        // prompt still compares against the last save.
        positions = undo.Pop(); selected = -1; selection.Clear(); measureA = measureB = -1; UpdateMeasurement(); Render();
    }

    /// <summary>
    /// Draws in 2D over the 3D view: the wireframe only for the WPF renderer (the GPU renderer gets
    /// the wire flag through VboCamera), and always the selection, measurement and brush markers.
    /// </summary>
    sealed class WireOverlay : FrameworkElement
    {
        static readonly Pen edgePen = new(new SolidColorBrush(Color.FromArgb(115, 26, 38, 48)), .65);
        readonly CreatorVertexDialog owner;
        public WireOverlay(CreatorVertexDialog owner) => this.owner = owner;

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (owner.gpu is null && owner.wire.IsChecked == true)
            {
                var projection = owner.GetProjection();
                // One slot per vertex, filled only for referenced vertices that project; edges
                // with an empty end are skipped.
                var shownScreenPoints = new Point?[owner.positions.Length];
                foreach (int shown in owner.visible)
                    if (projection.Point(owner.positions[shown], out var point)) shownScreenPoints[shown] = point;
                // A STREAM geometry is deliberately write-only. Freeze() copies it once per repaint, avoiding
                // per-edge PathGeometry/PathFigure objects without dominating the creator's render loop.
                var stream = new StreamGeometry();
                using (var context = stream.Open())
                {
                    // Caps the lines drawn, lower while dragging so repaints stay quick.
                    int maximumLines = owner.mouse is null ? 120_000 : 8_000;
                    // Ceiling division gives the stride through the edge list: 300,000 edges idle
                    // gives stride 3, about 100,000 lines, and dragging gives stride 38, about
                    // 7,900 lines.
                    int increment = Math.Max(1, (owner.edges.Length + maximumLines - 1) / maximumLines);
                    for (int edge = 0; edge < owner.edges.Length; edge += increment)
                    {
                        var (a, b) = owner.edges[edge];
                        if (shownScreenPoints[a] is not { } start || shownScreenPoints[b] is not { } end) continue;
                        context.BeginFigure(start, false, false);
                        context.LineTo(end, true, false);
                    }
                }
                stream.Freeze();
                dc.DrawGeometry(null, edgePen, stream);
            }
            foreach (int index in owner.selection) if (owner.Project(owner.positions[index], out Point marker)) dc.DrawEllipse(Brushes.DeepSkyBlue, new Pen(Brushes.Black, 1), marker, 4, 4);
            if (owner.measureA >= 0 && owner.Project(owner.positions[owner.measureA], out Point first))
            {
                dc.DrawEllipse(Brushes.LimeGreen, null, first, 5, 5);
                if (owner.measureB >= 0 && owner.Project(owner.positions[owner.measureB], out Point second))
                {
                    dc.DrawLine(new Pen(Brushes.LimeGreen, 2), first, second);
                    dc.DrawEllipse(Brushes.LimeGreen, null, second, 5, 5);
                }
            }
            // The gold ring shows the influence radius: the selected vertex is offset by the
            // radius along the camera's right axis and the projected distance becomes the ring's
            // pixel radius.
            if (owner.selected >= 0 && owner.Project(owner.positions[owner.selected], out Point chosen))
            {
                dc.DrawEllipse(Brushes.Gold, new Pen(Brushes.Black, 1), chosen, 5, 5);
                owner.Axes(out _, out Vector3 right, out _);
                if (owner.radius.Value > 0 && owner.Project(owner.positions[owner.selected] + right * (float)owner.radius.Value, out Point rim))
                {
                    double screenRadius = (rim - chosen).Length;
                    dc.DrawEllipse(null, new Pen(Brushes.Gold, 1), chosen, screenRadius, screenRadius);
                }
            }
        }
    }
}
