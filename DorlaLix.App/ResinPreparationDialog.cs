/*
 * Copies the incoming objects and layout, then either shows the given layout or runs an automatic
 * support plan on a background task, and replaces the copies only when a plan succeeds. Every
 * plan, add, move or remove rebuilds the support list and the whole 3D scene, and two lookup
 * collections tie rendered meshes back to models and support columns so clicks can be resolved. An
 * orbit camera defined by yaw, pitch, distance and a target point is recomputed after each mouse
 * action. The planning flag serialises work: it blocks a second plan, disables the tool panel and
 * Accept, and defers closing until the running plan has been cancelled.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DorlaLix.Core;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace DorlaLix.App;

internal sealed class ResinPreparationDialog : Window
{
    /// <summary>
    /// Pairs a column with its display text; the list box has no DisplayMemberPath, so it shows
    /// ToString(), which returns that text.
    /// </summary>
    private sealed record SupportItem(ResinSupportColumn Column, string Text)
    {
        public override string ToString() => Text;
    }

    private readonly PrinterProfile profile;
    private readonly ResinPrintSettings settings;
    /// <summary>
    /// Replaced as a whole together with layout only after a successful plan, so a failed or
    /// cancelled plan leaves both at their previous values; ResultObjects and ResultLayout expose
    /// them after the dialog closes.
    /// </summary>
    private ProjectObject[] objects;
    private ResinMaskPreparation.Layout? layout;
    private readonly StackPanel toolsPanel = new() { Margin = new Thickness(9) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
    private readonly ComboBox objectPicker = new() { DisplayMemberPath = nameof(ProjectObject.Name) };
    private readonly ListBox supportList = new() { MaxHeight = 150 };
    private readonly Button accept;
    private readonly TextBox x = new(), y = new();
    private readonly TextBox dx = new() { Text = "0" }, dy = new() { Text = "0" };
    private readonly TextBox rx = new() { Text = "0" }, ry = new() { Text = "0" }, rz = new() { Text = "0" };
    private readonly Button addByClick = new() { Content = "Kontakt am Modell anklicken", Padding = new Thickness(5) };
    /// <summary>
    /// adding switches left-click picking from supports to model surfaces; planning is true while
    /// Plan runs; closeRequested records a close attempt made during planning; ready becomes true
    /// once a layout has been shown and then gates the Accept button.
    /// </summary>
    private bool adding, planning, closeRequested, ready;
    private CancellationTokenSource? cancellation;
    private ResinSupportColumn? SelectedColumn => (supportList.SelectedItem as SupportItem)?.Column;
    private readonly Viewport3D view = new();
    private readonly Model3DGroup scene = new();
    private readonly PerspectiveCamera camera = new() { FieldOfView = 43 };
    /// <summary>
    /// Map rendered meshes back to their columns, or mark them as model meshes, so Pick can filter
    /// hit-test results; DrawScene clears and refills both on every redraw.
    /// </summary>
    private readonly Dictionary<GeometryModel3D, ResinSupportColumn> supportModels = new();
    private readonly HashSet<GeometryModel3D> objectModels = new();
    private readonly Material supportMaterial = MaterialOf(Color.FromRgb(236, 180, 47));
    private readonly Material selectedMaterial = MaterialOf(Color.FromRgb(255, 114, 47));
    /// <summary>
    /// Orbit state: yaw and pitch are angles in radians around target, and distance is the camera's
    /// distance from it; UpdateCamera turns these into position and look direction.
    /// </summary>
    private double yaw = -1.10, pitch = .65, distance = 200;
    private Point3D target;
    private Point lastMouse;
    /// <summary>
    /// Button that started the current right or middle drag, or null when no drag is active.
    /// </summary>
    private MouseButton? drag;

    public ProjectObject[] ResultObjects => objects;
    public ResinMaskPreparation.Layout? ResultLayout => layout;

    public ResinPreparationDialog(Window owner, ProjectObject[] source, PrinterProfile p, ResinPrintSettings s, ResinMaskPreparation.Layout? existing)
    {
        Owner = owner;
        Title = "Resin · Druckansicht und Stützeneditor"; Width = 1100; Height = 760; MinWidth = 710;
        MinHeight = 460; MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The array is cloned so replacing an entry here does not touch the caller's array, and
        // the existing layout is worked on through its Copy().
        profile = p; settings = s; objects = (ProjectObject[])source.Clone(); layout = existing?.Copy();

        var root = new DockPanel { Margin = new Thickness(10) };
        Content = root;
        var buttons = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var bp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(bp, Dock.Right);
        buttons.Children.Add(bp);
        accept = new Button { Content = "Druckansicht übernehmen", IsDefault = true, IsEnabled = false, Padding = new Thickness(10, 5, 10, 5) };
        bp.Children.Add(accept);
        bp.Children.Add(new Button { Content = "Abbrechen", IsCancel = true, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 5, 10, 5) });
        buttons.Children.Add(status);
        // Accept yields a true result only when a layout exists, no plan is running and a layout
        // has been shown; setting DialogResult closes the modal window.
        accept.Click += (_, _) => { if (ready && !planning && layout is not null) DialogResult = true; };

        // These helpers append to toolsPanel in call order, so the order of the calls below fixes
        // the panel layout.
        void Heading(string t) => toolsPanel.Children.Add(new TextBlock { Text = t, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 5) });
        void Label(string t) => toolsPanel.Children.Add(new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 3) });
        Button ToolButton(string t, Action a)
        {
            var button = new Button { Content = t, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(6, 4, 6, 4) };
            toolsPanel.Children.Add(button);
            button.Click += (_, _) => a();
            return button;
        }

        var scroll = new ScrollViewer { Width = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = toolsPanel };
        DockPanel.SetDock(scroll, Dock.Right); root.Children.Add(scroll);
        root.Children.Add(CreateViewport());

        Heading("Ansicht");
        Label("Rechte Maustaste: drehen · mittlere: verschieben · Rad: zoomen. Linksklick auf Stütze: auswählen.");
        ToolButton("Ansicht einpassen", FitCamera);

        Heading("Modell positionieren");
        // Binds the working copy; Plan re-assigns ItemsSource whenever objects is replaced,
        // because the old array would otherwise stay bound.
        objectPicker.ItemsSource = objects; objectPicker.SelectedIndex = 0;
        toolsPanel.Children.Add(objectPicker);
        FieldGrid(("Δ X (mm)", dx), ("Δ Y (mm)", dy));
        FieldGrid(("X (°)", rx), ("Y (°)", ry), ("Z (°)", rz));
        var transform = new Button { Content = "Modell ändern & Stützen neu berechnen", Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(5) };
        toolsPanel.Children.Add(transform); transform.Click += async (_, _) => await TransformModel();
        Label("Nach Geometrieänderung werden Stützen passend neu berechnet. Manuelle Änderungen vorher bestätigen.");

        Heading("Stützen");
        toolsPanel.Children.Add(supportList);
        // Selecting a support copies its world X/Y into the fields, ready for a move, and
        // recolours all columns.
        supportList.SelectionChanged += (_, _) =>
        {
            if (SelectedColumn is { } column && layout is not null)
            {
                var w = layout.World(column);
                // Formatted with the current culture so Number parses the same text back; for
                // example 12.5 appears as 12,5 under a German culture.
                x.Text = w.X.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
                y.Text = w.Y.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
            }
            Highlight();
        };
        FieldGrid(("X (mm)", x), ("Y (mm)", y));
        ToolButton("Stütze an X/Y hinzufügen", () => AddFromFields(false));
        ToolButton("Ausgewählte Stütze nach X/Y verschieben", () => AddFromFields(true));
        toolsPanel.Children.Add(addByClick);
        addByClick.Click += (_, _) =>
        {
            adding = !adding;
            addByClick.Content = adding ? "Kontakt wählen (erneut klicken: abbrechen)" : "Kontakt am Modell anklicken";
            status.Text = "Modell anklicken: Stütze erreicht die erste freie Unterseite an dieser X/Y-Position.";
        };
        ToolButton("Ausgewählte Stütze entfernen", () =>
        {
            // Redraws only if Remove reports success; with nothing selected the button does
            // nothing.
            if (layout is not null && SelectedColumn is { } c && layout.Remove(c)) { RefreshSupports(); DrawScene(); }
        });
        ToolButton("Automatische Stützen neu berechnen", async () =>
        {
            if (ConfirmDiscard()) await Plan(objects);
        });
        Label("Gelb: Stützen · Blau: Raft · Grau: Modell. Stütz-Kontakte sind auf senkrecht erreichbare Unterseiten begrenzt. Hohlräume werden in den Schichtmasken sichtbar.");

        // A close during a plan is vetoed and turned into a cancellation; Plan's finally block
        // calls Close again once planning is false, and that second attempt passes.
        Closing += (_, e) =>
        {
            if (planning) { closeRequested = true; cancellation?.Cancel(); e.Cancel = true; }
        };
        Loaded += async (_, _) =>
        {
            // Without a layout passed in, the first plan starts as soon as the window is shown; an
            // existing layout is displayed as-is and can be accepted immediately.
            if (layout is null) await Plan(objects);
            else
            {
                ready = true; accept.IsEnabled = true;
                RefreshSupports(); DrawScene(); FitCamera();
            }
        };
    }

    /// <summary>
    /// Returns true when there is no layout or it has no manual edits; otherwise asks, with No as
    /// the default answer.
    /// </summary>
    private bool ConfirmDiscard()
        => layout?.Edited != true || MessageBox.Show(this, "Manuell bearbeitete Stützen werden durch eine neue automatische Planung ersetzt. Fortfahren?",
            "Resin · Stützen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Parses with the current culture and throws ArgumentException for unparsable text and for NaN
    /// or infinity, which TryParse accepts; callers catch it and show the message in the status
    /// line.
    /// </summary>
    private double Number(TextBox box)
    {
        if (!double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var v) || !double.IsFinite(v))
            throw new ArgumentException("Ungültige Koordinate oder Drehung.");
        return v;
    }

    /// <summary>
    /// Builds a transformed copy of the selected object and commits it only through Plan, so a
    /// failed or cancelled plan leaves the shown model and supports unchanged.
    /// </summary>
    private async Task TransformModel()
    {
        if (planning || objectPicker.SelectedIndex < 0) return;
        try
        {
            var translation = new Vector3((float)Number(dx), (float)Number(dy), 0f);
            var rotation = new Vector3((float)Number(rx), (float)Number(ry), (float)Number(rz));
            // All-zero input is a no-op, which also avoids discarding manual supports for nothing.
            if (translation == Vector3.Zero && rotation == Vector3.Zero) return;
            if (!ConfirmDiscard()) return;
            int selected = objectPicker.SelectedIndex;
            var next = (ProjectObject[])objects.Clone();
            var current = next[selected];
            var mesh = MeshEditing.Transform(current.Mesh, translation, rotation, Vector3.One);
            // Only a rotation passes the mesh through MeshEditing.OnBed; a pure X/Y shift is used
            // as Transform returns it.
            if (rotation != Vector3.Zero) mesh = MeshEditing.OnBed(mesh);
            // The rotation is also accumulated into the object's Orientation via
            // ObjectOrientation.Append.
            next[selected] = current with { Mesh = mesh, Orientation = ObjectOrientation.Append(current.Orientation, rotation) };
            if (await Plan(next))
            {
                // Plan resets the picker to index 0, so the edited object is reselected here; the
                // fields are zeroed only after success, so rejected input stays visible for
                // correction.
                objectPicker.SelectedIndex = selected; dx.Text = dy.Text = "0"; rx.Text = ry.Text = rz.Text = "0";
            }
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private async Task<bool> Plan(ProjectObject[] next)
    {
        // Re-entry guard: a request while a plan runs returns false without touching any state.
        if (planning) return false;
        planning = true; toolsPanel.IsEnabled = false; accept.IsEnabled = false;
        status.Text = "Berechne Modell, Stützen und Raft …";
        // cancellation is published so Closing can cancel; the finally block clears it before the
        // using declaration disposes the source at method exit.
        using var cts = new CancellationTokenSource(); cancellation = cts;
        try
        {
            var progress = new Progress<int>(n =>
            {
                // Progress captures the UI context when constructed here, so this runs on the UI
                // thread; the value is doubled and capped at 99, e.g. 30 shows 60 % and 60 shows
                // 99 %, and reports arriving after planning ended are ignored.
                if (planning) status.Text = $"Berechne Druckansicht … {Math.Min(99, n * 2)} %";
            });
            // Only the meshes go to the engine; it runs on the thread pool with the token so a
            // close request can stop it.
            var result = await Task.Run(() => ResinSliceEngine.TryPlan(next.Select(o => o.Mesh).ToArray(), profile, settings, progress, cts.Token));
            // A cancelled run is discarded even if the engine still returned a layout.
            if (cts.IsCancellationRequested) return false;
            if (result.Layout is null)
            {
                status.Text = "Druckansicht: " + result.Failure?.Message;
                return false;
            }
            // The only place where objects and layout are replaced together.
            objects = next; layout = result.Layout;
            objectPicker.ItemsSource = objects; objectPicker.SelectedIndex = 0;
            ready = true; RefreshSupports(); DrawScene(); FitCamera();
            return true;
        }
        catch (OperationCanceledException)
        {
            status.Text = "Berechnung abgebrochen."; return false;
        }
        catch (Exception ex)
        {
            status.Text = "Druckansicht: " + ex.Message; return false;
        }
        finally
        {
            // Always runs: re-enables the tools, enables Accept only if some layout has been
            // shown, and performs a close that was deferred during planning.
            planning = false; cancellation = null; toolsPanel.IsEnabled = true;
            accept.IsEnabled = ready;
            if (closeRequested) Close();
        }
    }

    /// <summary>
    /// Rebuilds the list from layout.Columns with 1-based numbers; the Z shown is the top of the
    /// column's top layer, e.g. Top 99 with 0.05 mm layers gives (99 + 1) × 0.05 = 5 mm.
    /// </summary>
    private void RefreshSupports()
    {
        if (layout is null) return;
        supportList.ItemsSource = layout.Columns.Select((c, i) =>
        {
            var world = layout.World(c);
            return new SupportItem(c, $"{i + 1}: X {world.X:0.##} · Y {world.Y:0.##} · Z {(c.Top + 1) * settings.Layer:0.##}");
        }).ToArray();
        // DrawScene may append a raft note to this text, so RefreshSupports has to run before it,
        // as every caller does.
        status.Text = $"{layout.Columns.Count:N0} Stützen · Modellanhebung {layout.ModelOffset:0.##} mm · Raft {(settings.RaftEnabled ? "Ein" : "Aus")}" + (layout.Edited ? " · manuell bearbeitet" : "");
    }

    private void AddFromFields(bool move)
    {
        try { AddAt(Number(x), Number(y), move); }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Adds a column at world X/Y or, with move set, passes the selected column to TryAdd; on
    /// refusal the reason is shown and add mode stays on, while on success add mode ends and the
    /// last list entry is selected.
    /// </summary>
    private void AddAt(double newX, double newY, bool move)
    {
        if (layout is null || planning) return;
        var selected = move ? SelectedColumn : null;
        if (move && selected is null) { status.Text = "Bitte eine Stütze auswählen."; return; }
        if (!layout.TryAdd(newX, newY, out var reason, selected))
        {
            status.Text = reason;
            return;
        }
        adding = false;
        addByClick.Content = "Kontakt am Modell anklicken";
        RefreshSupports(); DrawScene();
        supportList.SelectedIndex = supportList.Items.Count - 1;
    }

    /// <summary>
    /// A frozen brush and material can be shared by many models without change tracking.
    /// </summary>
    private static Material MaterialOf(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var m = new DiffuseMaterial(brush);
        m.Freeze();
        return m;
    }

    private FrameworkElement CreateViewport()
    {
        view.Camera = camera;
        view.ClipToBounds = true;
        view.Children.Add(new ModelVisual3D { Content = scene });
        Border area = new() { Background = new SolidColorBrush(Color.FromRgb(37, 43, 53)), Child = view };
        area.ClipToBounds = true;
        // Right or middle button starts an orbit or pan drag with mouse capture; left button
        // picks, but not while a plan runs.
        area.MouseDown += (_, e) =>
        {
            if (e.ChangedButton is MouseButton.Right or MouseButton.Middle)
            {
                drag = e.ChangedButton; lastMouse = e.GetPosition(area); area.CaptureMouse(); e.Handled = true;
            }
            else if (e.ChangedButton == MouseButton.Left && !planning) Pick(e.GetPosition(view));
        };
        area.MouseMove += (_, e) =>
        {
            if (drag is null) return;
            var p = e.GetPosition(area);
            var d = p - lastMouse; lastMouse = p;
            // Horizontal motion turns yaw and vertical motion pitch, 0.01 rad per pixel; pitch is
            // clamped to ±1.5 rad, just short of π/2, so the view direction never becomes parallel
            // to the fixed up vector (0, 0, 1).
            if (drag == MouseButton.Right) { yaw -= d.X * .01; pitch = Math.Clamp(pitch + d.Y * .01, -1.5, 1.5); }
            else
            {
                // right and up span the screen plane, and moving the target by −right·dX + up·dY
                // makes the scene follow the cursor; the scale is distance over viewport height,
                // at least 100, so at distance 200 and 500 px height one pixel pans 0.4 mm.
                var look = camera.LookDirection; look.Normalize();
                var right = Vector3D.CrossProduct(look, camera.UpDirection); right.Normalize();
                var up = Vector3D.CrossProduct(right, look); up.Normalize();
                target += (-right * d.X + up * d.Y) * (distance / Math.Max(100, area.ActualHeight));
            }
            UpdateCamera();
        };
        area.MouseUp += (_, e) => { if (drag == e.ChangedButton) { drag = null; area.ReleaseMouseCapture(); } };
        area.LostMouseCapture += (_, _) => drag = null;
        // Each 120-unit wheel notch scales distance by 0.85: 200 becomes 170 zooming in and about
        // 235.3 zooming out, clamped to 2–10000.
        area.MouseWheel += (_, e) => { distance = Math.Clamp(distance * Math.Pow(.85, e.Delta / 120.0), 2, 10000); UpdateCamera(); };
        return area;
    }

    /// <summary>
    /// Aims at the plate centre at 35 % of the tallest model top including the lift, from 1.65
    /// times the largest of plate width, depth and that height; a 130 × 80 plate and 55 mm height
    /// give target Z 19.25 and distance 214.5. objects.Max needs at least one object.
    /// </summary>
    private void FitCamera()
    {
        const double ModelTopScreenRatio = 0.35;

        double modelHeight = objects.Max(o => o.Mesh.Bounds().Max.Z) + (layout?.ModelOffset ?? 0);
        target = new Point3D(profile.Width / 2.0, profile.Depth / 2.0, modelHeight * ModelTopScreenRatio);
        distance = Math.Max(Math.Max(profile.Width, profile.Depth), modelHeight) * 1.65;
        UpdateCamera();
    }

    private void UpdateCamera()
    {
        // Unit vector from target to camera in spherical form; with the defaults yaw −1.10 and
        // pitch 0.65 its Z part is positive, so the camera starts above the plate.
        var offset = new Vector3D(Math.Cos(pitch) * Math.Cos(yaw), Math.Cos(pitch) * Math.Sin(yaw), Math.Sin(pitch));
        camera.Position = target + offset * distance;
        camera.LookDirection = -offset;
        camera.UpDirection = new Vector3D(0, 0, 1);
        camera.NearPlaneDistance = .05; camera.FarPlaneDistance = 20000;
    }

    /// <summary>
    /// Freezes the mesh and puts the same material on back faces, so triangles are drawn from both
    /// sides whatever their winding.
    /// </summary>
    private static GeometryModel3D Geometry(MeshGeometry3D g, Material m) { g.Freeze(); return new GeometryModel3D(g, m) { BackMaterial = m }; }

    /// <summary>
    /// Appends a box from (x, y, z) to (x1, y1, z1) as 8 corners and 12 triangles; indices are
    /// offset by the existing vertex count b, so many boxes can share one mesh.
    /// </summary>
    private static void Box(MeshGeometry3D g, double x, double y, double z, double x1, double y1, double z1)
    {
        int b = g.Positions.Count;
        var v = new[] { new Point3D(x,y,z), new Point3D(x1,y,z), new Point3D(x1,y1,z), new Point3D(x,y1,z),
            new Point3D(x,y,z1), new Point3D(x1,y,z1), new Point3D(x1,y1,z1), new Point3D(x,y1,z1) };
        foreach (var p in v) g.Positions.Add(p);
        foreach (int i in new[] { 0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,1,5, 0,5,4, 1,2,6, 1,6,5, 2,3,7, 2,7,6, 3,0,4, 3,4,7 })
            g.TriangleIndices.Add(b + i);
    }

    private void DrawScene()
    {
        if (layout is null) return;
        // Full rebuild; clearing the maps keeps removed models from being hit-tested or
        // highlighted.
        scene.Children.Clear(); supportModels.Clear(); objectModels.Clear();
        scene.Children.Add(new AmbientLight(Color.FromRgb(105, 105, 105)));
        scene.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -2, -3)));
        scene.Children.Add(new DirectionalLight(Color.FromRgb(180, 190, 210), new Vector3D(1, 2, 1)));

        var plate = new MeshGeometry3D();
        // The plate slab lies just below Z 0, and the grid bars, from −0.015 to 0, sit on top of
        // it.
        Box(plate, 0, 0, -.5, profile.Width, profile.Depth, -.02);
        scene.Children.Add(Geometry(plate, MaterialOf(Color.FromRgb(85, 100, 122))));
        var grid = new MeshGeometry3D();
        // Bars 0.08 mm wide every 10 mm, clipped to the plate edges; a 130 mm width gives bars at
        // 0, 10, …, 130.
        for (double g = 0; g <= profile.Width; g += 10) Box(grid, Math.Max(0, g - .04), 0, -.015, Math.Min(profile.Width, g + .04), profile.Depth, 0);
        for (double g = 0; g <= profile.Depth; g += 10) Box(grid, 0, Math.Max(0, g - .04), -.015, profile.Width, Math.Min(profile.Depth, g + .04), 0);
        scene.Children.Add(Geometry(grid, MaterialOf(Color.FromRgb(120, 138, 160))));

        var material = MaterialOf(Color.FromRgb(196, 201, 211));
        foreach (var obj in objects)
        {
            var mesh = new MeshGeometry3D();
            // Model vertices are lifted by ModelOffset, the same lift FitCamera adds to the
            // height.
            foreach (var p in obj.Mesh.Vertices) mesh.Positions.Add(new Point3D(p.X, p.Y, p.Z + layout.ModelOffset));
            foreach (var face in obj.Mesh.Faces) { mesh.TriangleIndices.Add(face.A); mesh.TriangleIndices.Add(face.B); mesh.TriangleIndices.Add(face.C); }
            var model = Geometry(mesh, material);
            scene.Children.Add(model);
            objectModels.Add(model);
        }

        // Merges identical spans in consecutive mask rows into one box: a span opens in the first
        // row that has it and closes when a later row lacks it, so a span in rows 3 to 7 opens at
        // y = 3 and closes at y = 8 as one box.
        if (layout.RaftMask() is { } raft)
        {
            var geometry = new MeshGeometry3D();
            double height = ResinMaskPreparation.RaftLayers(settings) * settings.Layer;
            var active = new Dictionary<ResinSpan, int>();
            int rectangles = 0;
            bool approximated = false;
            void SpanBox(ResinSpan span, int first, int end)
            {
                // Past 50,000 boxes the exact drawing is abandoned and replaced below.
                if (++rectangles > 50_000) { approximated = true; return; }
                // Pixels and rows are scaled to millimetres: on a 2560 px wide mask and a 130 mm
                // plate, pixel 1280 maps to X 65. X is flipped when the screen mirrors X, rows are
                // flipped when it does not mirror Y.
                double x0 = (double)span.Start * (double)profile.Width / raft.Width, x1 = (double)span.End * (double)profile.Width / raft.Width;
                double y0 = (double)first * (double)profile.Depth / raft.Height, y1 = (double)end * (double)profile.Depth / raft.Height;
                if (profile.ResinScreen.MirrorX) { (x0, x1) = (profile.Width - x1, profile.Width - x0); }
                if (!profile.ResinScreen.MirrorY) { (y0, y1) = (profile.Depth - y1, profile.Depth - y0); }
                Box(geometry, x0, y0, 0, x1, y1, height);
            }
            // The loop runs one step past the last row with an empty set, so every span still open
            // gets closed.
            for (int y = 0; y <= raft.Height && !approximated; y++)
            {
                var rows = y < raft.Height ? raft.Rows[y].ToHashSet() : [];
                foreach (var span in active.ToArray())
                    if (!rows.Contains(span.Key)) { SpanBox(span.Key, span.Value, y); active.Remove(span.Key); }
                foreach (var span in rows.Where(span => !active.ContainsKey(span))) active.Add(span, y);
            }
            if (approximated)
            {
                // Fallback: one box over all objects' X/Y bounds grown by RaftMargin and clipped
                // to the plate; the status notes that only the display is simplified.
                geometry = new MeshGeometry3D();
                double minX = objects.Min(o => o.Mesh.Bounds().Min.X), maxX = objects.Max(o => o.Mesh.Bounds().Max.X);
                double minY = objects.Min(o => o.Mesh.Bounds().Min.Y), maxY = objects.Max(o => o.Mesh.Bounds().Max.Y);
                Box(geometry, Math.Max(0, minX - settings.RaftMargin), Math.Max(0, minY - settings.RaftMargin), 0,
                    Math.Min(profile.Width, maxX + settings.RaftMargin), Math.Min(profile.Depth, maxY + settings.RaftMargin), height);
                status.Text += " · Raft-Anzeige vereinfacht (Export exakt).";
            }
            if (geometry.Positions.Count > 0)
                scene.Children.Add(Geometry(geometry, MaterialOf(Color.FromRgb(58, 144, 206))));
        }

        foreach (var column in layout.Columns)
        {
            var w = layout.World(column);
            var g = new MeshGeometry3D();
            // Rings sit at the raft top, where the foot ends, where the tip begins and at the
            // column top, clamped and deduplicated; 0.05 mm layers, 10 raft layers, a 0.5 mm foot,
            // a 1 mm tip and Top 100 give layers 10, 20, 80, 100.
            int raftTop = ResinMaskPreparation.RaftLayers(settings), top = column.Top;
            var layers = new[] { raftTop, Math.Min(top, raftTop + (int)Math.Ceiling(settings.SupportFootHeight / settings.Layer)),
                Math.Max(raftTop, top - (int)Math.Ceiling(settings.SupportTipLength / settings.Layer)), top }.Distinct().OrderBy(k => k).ToList();
            // An extra ring at top + 1, using the top diameter, covers the last layer so the
            // column reaches (Top + 1) × Layer.
            foreach (int layer in layers.Append(top + 1))
            {
                double r = ResinMaskPreparation.SupportDiameterAt(column, Math.Min(layer, top), settings) / 2;
                for (int corner = 0; corner < 12; corner++)
                {
                    double a = corner * 2 * Math.PI / 12;
                    g.Positions.Add(new Point3D(w.X + r * Math.Cos(a), w.Y + r * Math.Sin(a), layer * settings.Layer));
                }
            }
            // With n listed layers plus the extra ring, n bands of 12 quads join each ring to the
            // next; index a + 12 is the same corner one ring up.
            for (int layer = 0; layer < layers.Count; layer++)
                for (int corner = 0; corner < 12; corner++)
                {
                    int a = layer * 12 + corner, b = layer * 12 + (corner + 1) % 12;
                    foreach (int i in new[] { a, b, b + 12, a, b + 12, a + 12 }) g.TriangleIndices.Add(i);
                }
            var model = Geometry(g, supportMaterial);
            // Registered so Pick and Highlight can map the mesh back to its column.
            supportModels.Add(model, column);
            scene.Children.Add(model);
        }
        Highlight();
    }

    private void Highlight()
    {
        // Recolours front and back faces of every column, giving the one equal to SelectedColumn
        // the highlight material.
        foreach (var item in supportModels)
        {
            var material = item.Value == SelectedColumn ? selectedMaterial : supportMaterial;
            item.Key.Material = material;
            item.Key.BackMaterial = material;
        }
    }

    /// <summary>
    /// Collects every mesh under the point and keeps the closest of the wanted kind, model meshes
    /// in add mode and supports otherwise; other hits such as plate or raft are skipped, so they
    /// never hide a wanted mesh behind them.
    /// </summary>
    private void Pick(Point point)
    {
        RayMeshGeometry3DHitTestResult? nearest = null;
        VisualTreeHelper.HitTest(view, null, result =>
        {
            if (result is RayMeshGeometry3DHitTestResult { ModelHit: GeometryModel3D model } ray
                && (adding ? objectModels.Contains(model) : supportModels.ContainsKey(model))
                && (nearest is null || ray.DistanceToRayOrigin < nearest.DistanceToRayOrigin))
                nearest = ray;
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(point));
        if (nearest is null) return;
        // In add mode only the hit's X and Y are used; its Z is dropped.
        if (adding) { AddAt(nearest.PointHit.X, nearest.PointHit.Y, false); return; }
        // Setting the list selection raises SelectionChanged, which fills the X/Y fields and
        // highlights the column.
        if (nearest.ModelHit is GeometryModel3D model && supportModels.TryGetValue(model, out var column))
            supportList.SelectedItem = supportList.Items.OfType<SupportItem>().FirstOrDefault(item => item.Column == column);
    }

    /// <summary>
    /// Adds one row to the tool panel with a column per field, each label above its text box.
    /// </summary>
    private void FieldGrid(params (string, TextBox)[] fields)
    {
        var g = new System.Windows.Controls.Primitives.UniformGrid { Columns = fields.Length };
        foreach (var (label, box) in fields)
        {
            var p = new StackPanel { Margin = new Thickness(2) };
            p.Children.Add(new TextBlock { Text = label });
            p.Children.Add(box);
            g.Children.Add(p);
        }
        toolsPanel.Children.Add(g);
    }
}
