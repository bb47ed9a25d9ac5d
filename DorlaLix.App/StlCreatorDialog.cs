/*
 * Lets the user edit an ordered list of CreatorBlock records through text fields, a rounding
 * slider, palette buttons and mouse handles over a Viewport3D preview. Most edits restart a 260 ms
 * debounce timer. When it fires, ApplyEdit commits the fields into the block and calls Rebuild.
 * Rebuild snapshots the blocks, runs StlCreator.TryBuildColored on a worker thread, and drops any
 * answer whose revision number has since changed. A finished mesh with per-face colors drives
 * Render, export and transfer; a failed build draws each primitive on its own. Session state is
 * saved to disk through a 350 ms timer and on close, while the loading flag mutes control events
 * that code itself triggers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Input;
using WpfPoint = System.Windows.Point;
using WpfVector = System.Windows.Vector;
using NumericVector3 = System.Numerics.Vector3;
using Matrix4x4 = System.Numerics.Matrix4x4;
using DorlaLix.Core;

namespace DorlaLix.App;

sealed class StlCreatorDialog : Window
{
    /// <summary>
    /// When set, TransferOutput awaits this with the prepared output and closes the dialog with a
    /// true result only if it returns true; when null, the output goes straight into CreatedMesh
    /// and CreatedFaceColors.
    /// </summary>
    public Func<CreatorOutput, Task<bool>>? TransferHandler { get; set; }
    /// <summary>
    /// One square overlay handle: Axis 0, 1 and 2 stand for X, Y and Z and 3 for the uniform corner
    /// handle, Sign is the side of the box, End is the world point and Screen its projected pixel
    /// position, hit-tested within 10 px by TryStartCreatorDrag.
    /// </summary>
    sealed record CreatorHandle(int Axis, int Sign, NumericVector3 End, WpfPoint Screen);
    public Mesh? CreatedMesh { get; private set; }
    public uint[]? CreatedFaceColors { get; private set; }
    /// <summary>
    /// Ordered construction steps, shown in the list and passed as a snapshot to StlCreator; Add,
    /// Import, AddCut and Duplicate stop adding once it holds 40 entries.
    /// </summary>
    readonly List<CreatorBlock> blocks = new();
    readonly ListBox list = new() { DisplayMemberPath = "Caption", MinHeight = 100 };
    readonly ComboBox shape = new() { ItemsSource = DorlaLix.Core.CreatorBlock.Shapes.Concat(new[] { DorlaLix.Core.CreatorBlock.ImportShape }).ToArray() };
    readonly CheckBox cut = new() { Content = "Transparent · Material abziehen" };
    /// <summary>
    /// Editor text boxes keyed W, D, H, X, Y, Z, Rx, Ry, Rz, Wall and Segments, filled by Fields in
    /// the constructor and parsed by Commit in the current culture.
    /// </summary>
    readonly Dictionary<string, TextBox> values = new();
    readonly Button colorButton = new() { Content = "Farbe wählen …" };
    readonly Button repair = new() { Content = "Geometrie reparieren …", IsEnabled = false, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Token source of the running geometry repair; Closed cancels it so the worker can stop after
    /// the window is gone.
    /// </summary>
    CancellationTokenSource? repairCalculation;
    bool repairing, importing;
    readonly CheckBox ghosts = new() { Content = "Schneidkörper anzeigen", IsChecked = true };
    uint currentColor = 0x4FBDB6;
    /// <summary>
    /// One RGB value per face of result; PrepareOutput uses the computed result only when this
    /// array's length equals the face count.
    /// </summary>
    uint[]? resultColors;
    /// <summary>
    /// Token source of the Rebuild currently in flight; any newer edit, drag start, repair, reset
    /// or close cancels it so its result cannot reach the preview.
    /// </summary>
    CancellationTokenSource? calculation;
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    readonly Button transfer = new() { Content = "Auf Druckplatte übernehmen", IsEnabled = false };
    readonly Button export = new() { Content = "STL exportieren …", IsEnabled = false };
    readonly Button exportYdd = new() { Content = "YDD exportieren …", IsEnabled = false };
    /// <summary>
    /// rawOutputAvailable is true only after a failed build whose snapshot held no cutting body,
    /// and lets the selected solid block be exported alone; outputBusy blocks closing and further
    /// output while a save or transfer runs.
    /// </summary>
    bool rawOutputAvailable, outputBusy;
    readonly Viewport3D view = new();
    readonly Model3DGroup scene = new(), geometry = new(), workplane = new();
    readonly double workWidth, workDepth;
    readonly bool workDark;
    /// <summary>
    /// Nullable so the first UpdateWorkplane call always builds the plate; afterwards the plate is
    /// rebuilt only when the camera crosses Z = 0.
    /// </summary>
    bool? workBelow;
    readonly PerspectiveCamera camera = new() { FieldOfView = 40 };
    readonly System.Windows.Threading.DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(260) };
    /// <summary>
    /// Last successfully built mesh; null while a build is pending, failed or invalidated by an
    /// edit or drag.
    /// </summary>
    Mesh? result;
    /// <summary>
    /// loading suppresses QueueEdit, the rounding slider handler and the list selection handler
    /// while code writes into controls; closed stops saves and late callbacks after the window has
    /// closed.
    /// </summary>
    bool loading, closed;
    /// <summary>
    /// revision grows on every change that makes an in-flight build stale, and Rebuild compares it
    /// to its own captured value; editingIndex is the block the editor fields currently describe,
    /// which lags behind list.SelectedIndex during a selection change.
    /// </summary>
    int revision, editingIndex = -1;
    /// <summary>
    /// Orbit camera in spherical form around target: yaw and pitch in radians, distance in mm;
    /// UpdateCamera turns them into position and look direction.
    /// </summary>
    double yaw = -0.9, pitch = 0.55, distance = 95;
    Point3D target = new(0, 0, 10);
    Point last;
    MouseButton? dragButton;
    readonly Slider roundingSlider = new() { Minimum = 0, Maximum = 10, SmallChange = .1, LargeChange = 1, TickFrequency = .1, Margin = new(0, 3, 0, 5) };
    readonly TextBlock roundingLabel = new() { Text = "Kantenradius: 0 mm", FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new(0, 5, 0, 0) };
    /// <summary>
    /// 0 orbits the view only, 1 moves the body along an axis or across the XY plane, 2 scales it
    /// along its own axes; SetCreatorTool keeps it inside 0–2.
    /// </summary>
    int creatorToolMode;
    readonly System.Windows.Controls.Primitives.ToggleButton[] creatorToolButtons = new[] { "Ansicht drehen", "Bewegen", "Verzerren" }.Select(label => new System.Windows.Controls.Primitives.ToggleButton { Content = label, Padding = new(8, 4, 8, 4), Margin = new(0, 0, 4, 0) }).ToArray();
    readonly System.Windows.Controls.Canvas creatorHandles = new() { IsHitTestVisible = false, ClipToBounds = true };
    readonly List<CreatorHandle> creatorHandleList = new();
    /// <summary>
    /// Snapshot taken when a drag starts: the block index and its original record, the tool mode,
    /// the handle axis or -1 for a body drag, the world direction and length of the handle, the
    /// start pixel, the screen vector from centre to handle, the plane hit point for body drags and
    /// the preview model that is transformed while dragging.
    /// </summary>
    sealed record CreatorDrag(int Index, CreatorBlock Original, int Mode, int Axis, NumericVector3 Direction, double Span, WpfPoint Start, WpfVector ScreenAxis, NumericVector3? PlaneStart, GeometryModel3D Visual);
    CreatorDrag? creatorDrag;

    StackPanel? creatorEditor;
    readonly TextBlock sessionIndicator = new() { FontSize = 11, Margin = new(0, 2, 0, 5), TextWrapping = TextWrapping.Wrap };
    readonly System.Windows.Threading.DispatcherTimer sessionTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Autosave lives in a creator-session folder below the user's local application data folder.
    /// </summary>
    readonly CreatorSessionStore sessionStore = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "creator-session"));
    /// <summary>
    /// sessionReady turns autosave on only after the window has loaded; sessionBlocked stops
    /// autosave from overwriting a store that failed to load until a new workspace is chosen;
    /// sessionMaximized remembers the last non-minimized window state.
    /// </summary>
    bool sessionReady, sessionBlocked, sessionMaximized;
    string? sessionLoadWarning;

    /// <summary>
    /// Restores blocks, window bounds, camera, tool, ghost toggle and selection from the session
    /// store, or seeds one starter block, and then wires the save triggers; the first Rebuild is
    /// deferred to Loaded.
    /// </summary>
    void InitializeCreatorSession()
    {
        CreatorSession? saved = null;
        try
        {
            // The store reports through recovered when it had to fall back to its backup copy,
            // which only produces a warning and still loads.
            saved = sessionStore.Load(out bool recovered);
            if (recovered)
                sessionLoadWarning = "Der letzte Speicherstand war nicht lesbar. Die vorherige Sicherung wurde wiederhergestellt.";
        }
        catch (Exception ex)
        {
            // A store that throws blocks autosave so the unreadable data is not overwritten; the
            // workspace stays empty until NewCreatorWorkspace clears the block.
            sessionBlocked = true;
            sessionLoadWarning = "Creator-Wiederherstellung fehlgeschlagen: " + ex.Message + "\nDie vorhandene Sicherung bleibt unangetastet. Für einen neuen Speicherstand bitte „Neue Arbeitsfläche“ wählen.";
        }
        if (saved is not null)
        {
            blocks.AddRange(saved.Blocks);
            var view = saved.View;
            bool wasLoading = loading;
            // Holds loading for the whole restore; RefreshList resets loading to false on its own,
            // so the original value is put back in the finally block.
            loading = true;
            try
            {
                // Saved bounds are used only if finite, not below MinWidth/MinHeight, and at least
                // 100 × 50 of them lies on the current virtual screen; a window saved at Left =
                // 5000 on a 1920 px wide desktop gives an empty intersection and stays centered on
                // its owner.
                if (new[] { view.Left, view.Top, view.Width, view.Height }.All(double.IsFinite) && view.Width >= MinWidth && view.Height >= MinHeight)
                {
                    var restored = new Rect(view.Left, view.Top, view.Width, view.Height);
                    restored.Intersect(new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight));
                    if (!restored.IsEmpty && restored.Width >= 100 && restored.Height >= 50)
                    {
                        WindowStartupLocation = WindowStartupLocation.Manual;
                        Left = view.Left; Top = view.Top; Width = view.Width; Height = view.Height;
                    }
                }
                sessionMaximized = view.Maximized;
                if (view.Maximized) WindowState = WindowState.Maximized;
                if (new[] { view.Yaw, view.Pitch, view.Distance, view.TargetX, view.TargetY, view.TargetZ }.All(double.IsFinite))
                {
                    // Pitch is held within ±1.48 rad so the look direction never turns parallel to
                    // the fixed up vector (0, 0, 1); distance stays between 0.1 and 100000 mm, the
                    // same bounds as wheel zoom.
                    yaw = view.Yaw; pitch = Math.Clamp(view.Pitch, -1.48, 1.48); distance = Math.Clamp(view.Distance, 0.1, 100_000);
                    target = new(view.TargetX, view.TargetY, view.TargetZ); UpdateCamera();
                }
                SetCreatorTool(view.Tool);
                ghosts.IsChecked = view.Ghosts;
                // A stale selected index from the file is clamped into the restored list, and an
                // empty list selects nothing.
                RefreshList(blocks.Count == 0 ? -1 : Math.Clamp(view.Selected, 0, blocks.Count - 1));
            }
            finally { loading = wasLoading; }
        }
        else
        {
            // A fresh start gets one 20 mm cube centred at Z = 10 so it rests on the plane; a
            // blocked session starts empty.
            if (!sessionBlocked) blocks.Add(new CreatorBlock("Quader", false, 20, 20, 20, 2, 48, 0, 0, 10, 0, 0, 0, ShapeColor("Quader"), null, "", 0));
            RefreshList(blocks.Count == 0 ? -1 : 0);
        }
        // The timer is a one-shot: each tick stops it before saving.
        sessionTimer.Tick += (_, _) => { sessionTimer.Stop(); SaveCreatorSessionNow(); };
        LocationChanged += (_, _) => QueueCreatorSessionSave();
        SizeChanged += (_, _) => QueueCreatorSessionSave();
        // A minimized state is not recorded, so a window minimized from maximized is restored
        // maximized on the next start.
        StateChanged += (_, _) => { if (WindowState != WindowState.Minimized) sessionMaximized = WindowState == WindowState.Maximized; QueueCreatorSessionSave(); };
        Loaded += (_, _) =>
        {
            // Loaded can fire again when the window is re-shown, so the one-time work is guarded.
            if (sessionReady) return;
            sessionReady = true;
            if (sessionLoadWarning is not null) { sessionIndicator.Text = sessionLoadWarning; MessageBox.Show(this, sessionLoadWarning, "Creator-Wiederherstellung", MessageBoxButton.OK, MessageBoxImage.Warning); }
            // Only a fresh start fits the camera to the result; a restored session keeps its saved
            // camera.
            Rebuild(saved is null);
        };
    }

    /// <summary>
    /// A running timer is not restarted, so a burst of changes is saved 350 ms after its first
    /// change rather than after its last.
    /// </summary>
    void QueueCreatorSessionSave() { if (sessionReady && !sessionBlocked && !closed && !sessionTimer.IsEnabled) sessionTimer.Start(); }

    void SaveCreatorSessionNow()
    {
        // Stopping the timer here also cancels a queued save that this direct call makes
        // redundant.
        if (!sessionReady || sessionBlocked || closed) return;
        sessionTimer.Stop();
        try
        {
            // RestoreBounds holds the normal-state rectangle even while maximized; when it is
            // unusable, the current position or the work area and a 1250 × 850 size are used
            // instead.
            Rect restored = RestoreBounds;
            double left = restored.Left, top = restored.Top, width = restored.Width, height = restored.Height;
            if (!new[] { left, top, width, height }.All(double.IsFinite) || width < MinWidth || height < MinHeight)
            {
                left = double.IsFinite(Left) ? Left : SystemParameters.WorkArea.Left;
                top = double.IsFinite(Top) ? Top : SystemParameters.WorkArea.Top;
                width = double.IsFinite(Width) ? Width : 1250;
                height = double.IsFinite(Height) ? Height : 850;
            }
            var view = new CreatorSessionView(left, top, width, height, sessionMaximized, yaw, pitch, distance,
                target.X, target.Y, target.Z, list.SelectedIndex, creatorToolMode, ghosts.IsChecked == true);
            // The block array and the view settings are written together as one session.
            sessionStore.Save(new CreatorSession(blocks.ToArray(), view));
            sessionIndicator.Text = "Automatisch gesichert · " + DateTime.Now.ToString("HH:mm:ss");
            sessionIndicator.ClearValue(TextBlock.ForegroundProperty);
        }
        catch (Exception ex)
        {
            sessionIndicator.Text = "Automatische Sicherung fehlgeschlagen: " + ex.Message;
            sessionIndicator.Foreground = Brushes.DarkOrange;
        }
    }

    /// <summary>
    /// A debounced field edit is committed before the final save so typed values are not lost; if
    /// the commit fails, the block keeps its previous values.
    /// </summary>
    void SaveCreatorOnClose()
    {
        if (!sessionReady) return;
        sessionTimer.Stop();
        if (debounce.IsEnabled) { debounce.Stop(); Commit(); }
        SaveCreatorSessionNow();
    }

    void NewCreatorWorkspace()
    {
        // Refused while output, repair, import or a drag is running, because each of them still
        // refers to the current blocks.
        if (outputBusy || repairing || importing || creatorDrag is not null) return;
        if (blocks.Count > 0 || sessionBlocked)
        {
            var answer = MessageBox.Show(this, "Die aktuelle Konstruktion und ihre automatische Sicherung werden durch eine leere Arbeitsfläche ersetzt.\n\nNeue Arbeitsfläche beginnen?", "Neue Arbeitsfläche", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
        }
        debounce.Stop();
        calculation?.Cancel();
        // Raising revision and cancelling the build keeps a late result from the old blocks out of
        // the emptied preview.
        revision++;
        // Clearing the block lets autosave write again, replacing the store that could not be
        // read.
        sessionBlocked = false;
        sessionLoadWarning = null;
        blocks.Clear();
        result = null;
        resultColors = null;
        rawOutputAvailable = false;
        geometry.Children.Clear();
        RefreshList(-1);
        FitWorkplane();
        Rebuild(false);
    }

    /// <summary>
    /// Opens the vertex dialog on the selected block's primitive mesh; CommitPending may have
    /// written field edits without rebuilding, so the cancel path still calls Rebuild to refresh
    /// the preview.
    /// </summary>
    void EditCreatorVertices()
    {
        if (importing || repairing || outputBusy || creatorDrag is not null || !CommitPending()) return;
        int i = list.SelectedIndex;
        if (i < 0 || i >= blocks.Count) { status.Text = "Bitte einen Baustein auswählen."; return; }
        try
        {
            CreatorBlock block = blocks[i];
            var dialog = new CreatorVertexDialog(StlCreator.Primitive(block), null, block.Label, workDark) { Owner = this };
            if (DialogLayoutStore.ShowDialog(dialog, true) != true || !dialog.Changed) { Rebuild(false); return; }
            ApplyCreatorMesh(i, block, dialog.EditedMesh);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Vektoren ziehen", MessageBoxButton.OK, MessageBoxImage.Warning); Rebuild(false); }
    }

    /// <summary>
    /// Turns the block into an Import block holding the mesh, with center and size taken from the
    /// mesh bounds and rotation and rounding reset to zero. Each size is at least 0.05 mm: bounds
    /// (-5,-5,0)–(5,5,0) give size 10 × 10 × 0.05 and center (0,0,0). An invalid result throws
    /// before the list changes.
    /// </summary>
    void ApplyCreatorMesh(int i, CreatorBlock b, Mesh m)
    {
        var (lo, hi) = m.Bounds(); var size = NumericVector3.Max(hi - lo, new NumericVector3(.05f)); var center = (lo + hi) * .5f;
        var valid = b with { Shape = CreatorBlock.ImportShape, Imported = m, Label = string.IsNullOrWhiteSpace(b.Label) ? b.Shape : b.Label, Width = size.X, Depth = size.Y, Height = size.Z, X = center.X, Y = center.Y, Z = center.Z, Rx = 0, Ry = 0, Rz = 0, Rounding = 0 };
        string? reason = valid.Validate();
        if (reason is not null) throw new InvalidOperationException(reason);
        blocks[i] = valid; RefreshList(i); Rebuild();
    }

    void SubdivideCreatorMesh()
    {
        if (importing || repairing || outputBusy || creatorDrag is not null || !CommitPending())
            return;
        int i = list.SelectedIndex;
        if (i < 0 || i >= blocks.Count) { status.Text = "Bitte einen Baustein auswählen."; return; }
        try
        {
            CreatorBlock b = blocks[i];
            // The second argument is the limit handed to CreatorSubdivision.Split; any exception
            // it throws ends up in the status line.
            var refined = CreatorSubdivision.Split(StlCreator.Primitive(b), 1_500_000);
            ApplyCreatorMesh(i, b, refined);
            status.Text = $"Netz unterteilt: {refined.Faces.Length:N0} Dreiecke.";
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Also updates the overlay, since handles appear only in modes 1 and 2.
    /// </summary>
    void SetCreatorTool(int mode) { creatorToolMode = Math.Clamp(mode, 0, 2); for (int i = 0; i < creatorToolButtons.Length; i++) creatorToolButtons[i].IsChecked = i == creatorToolMode; RefreshCreatorHandles(); QueueCreatorSessionSave(); }

    static NumericVector3 Center(CreatorBlock b) => new((float)b.X, (float)b.Y, (float)b.Z);
    static NumericVector3 Half(CreatorBlock b) => new((float)b.Width / 2, (float)b.Depth / 2, (float)b.Height / 2);
    /// <summary>
    /// Rotations are pure rotations, so elsewhere their transpose serves as the inverse.
    /// </summary>
    static Matrix4x4 Rotation(CreatorBlock b) => Matrix4x4.CreateFromQuaternion(ObjectOrientation.FromDegrees(new((float)b.Rx, (float)b.Ry, (float)b.Rz)));
    static NumericVector3 AxisVector(int a) => a == 0 ? NumericVector3.UnitX : a == 1 ? NumericVector3.UnitY : NumericVector3.UnitZ;
    static float Component(NumericVector3 v, int a) => a == 0 ? v.X : a == 1 ? v.Y : v.Z;
    static Color AxisColor(int a) => a == 0 ? Colors.IndianRed : a == 1 ? Colors.LimeGreen : a == 2 ? Colors.DeepSkyBlue : Colors.Gold;

    /// <summary>
    /// Projects a world point to viewport pixels using the same camera basis WPF uses: forward,
    /// right = forward × up, and a re-orthogonalised up. WPF's PerspectiveCamera.FieldOfView is
    /// horizontal, so the pixels-per-mm scale is width / (2·tan(fov/2)·depth). With fov 40, depth
    /// 100 and an 800 px wide view this is about 800 / 72.8 ≈ 11 px per mm. Points at or before the
    /// near plane return false.
    /// </summary>
    bool CreatorProject(NumericVector3 p, out WpfPoint screen)
    {
        screen = default;
        if (view.ActualWidth < 1 || view.ActualHeight < 1) return false;
        var forward = camera.LookDirection; forward.Normalize();
        var right = Vector3D.CrossProduct(forward, camera.UpDirection); right.Normalize();
        var up = Vector3D.CrossProduct(right, forward); up.Normalize();
        var rel = new Point3D(p.X, p.Y, p.Z) - camera.Position;
        double depth = Vector3D.DotProduct(rel, forward); if (depth <= camera.NearPlaneDistance || !double.IsFinite(depth)) return false;
        double scale = view.ActualWidth / (2 * Math.Tan(camera.FieldOfView * Math.PI / 360) * depth);
        screen = new(view.ActualWidth * .5 + Vector3D.DotProduct(rel, right) * scale, view.ActualHeight * .5 - Vector3D.DotProduct(rel, up) * scale);
        return double.IsFinite(screen.X) && double.IsFinite(screen.Y);
    }

    /// <summary>
    /// The inverse of CreatorProject: the horizontal half-extent is tan(fov/2), and the vertical
    /// half-extent is scaled by height/width because the field of view is horizontal. The ray
    /// starts at the camera position.
    /// </summary>
    bool CreatorRay(WpfPoint p, out NumericVector3 origin, out NumericVector3 direction)
    {
        origin = default; direction = default;
        double width = view.ActualWidth, height = view.ActualHeight;
        if (width < 1 || height < 1) return false;
        var forward = camera.LookDirection; forward.Normalize();
        var right = Vector3D.CrossProduct(forward, camera.UpDirection); right.Normalize();
        var up = Vector3D.CrossProduct(right, forward); up.Normalize();
        double half = Math.Tan(camera.FieldOfView * Math.PI / 360);
        Vector3D dir = forward + right * ((2 * p.X / width - 1) * half) + up * ((1 - 2 * p.Y / height) * half * height / width);
        dir.Normalize();
        origin = new((float)camera.Position.X, (float)camera.Position.Y, (float)camera.Position.Z);
        direction = new((float)dir.X, (float)dir.Y, (float)dir.Z);
        return true;
    }

    /// <summary>
    /// Intersects the mouse ray with the horizontal plane at height z; null when the ray is nearly
    /// parallel to the plane (|dir.Z| &lt; 0.0001) or the plane lies behind the camera.
    /// </summary>
    NumericVector3? CreatorPlanePoint(WpfPoint p, float z)
    {
        if (!CreatorRay(p, out var origin, out var dir) || MathF.Abs(dir.Z) < .0001f) return null;
        float distance = (z - origin.Z) / dir.Z;
        return distance <= 0 ? null : origin + dir * distance;
    }

    /// <summary>
    /// Redraws the 2D overlay from scratch: nothing in orbit mode or for an invalid block, three
    /// world-axis arrows in move mode, and the rotated bounding box with seven handles in scale
    /// mode. Handles are stored with their screen points for hit testing.
    /// </summary>
    void RefreshCreatorHandles()
    {
        creatorHandles.Children.Clear(); creatorHandleList.Clear();
        int i = list.SelectedIndex; int mode = creatorToolMode;
        if (mode <= 0 || i < 0 || i >= blocks.Count || view.ActualWidth < 1) return;
        CreatorBlock b = blocks[i]; if (b.Validate() is not null) return;
        var center = Center(b); var half = Half(b); var rotation = Rotation(b);
        NumericVector3 World(NumericVector3 local) => center + NumericVector3.TransformNormal(local, rotation);
        void Line(NumericVector3 a, NumericVector3 c, Color color, double thickness)
        {
            if (!CreatorProject(a, out var pa) || !CreatorProject(c, out var pb)) return;
            creatorHandles.Children.Add(new System.Windows.Shapes.Line { X1 = pa.X, Y1 = pa.Y, X2 = pb.X, Y2 = pb.Y, Stroke = new SolidColorBrush(color), StrokeThickness = thickness, IsHitTestVisible = false });
        }
        void Handle(NumericVector3 end, int axis, int sign)
        {
            // A handle that projects within 6 px of the block center is skipped, because it could
            // not be dragged in a useful direction.
            if (!CreatorProject(end, out var p) || !CreatorProject(center, out var o) || (p - o).Length < 6) return;
            creatorHandleList.Add(new(axis, sign, end, p));
            double size = axis == 3 ? 12 : 10;
            var rect = new System.Windows.Shapes.Rectangle { Width = size, Height = size, Fill = new SolidColorBrush(AxisColor(axis)), Stroke = Brushes.Black, StrokeThickness = 1.1 };
            System.Windows.Controls.Canvas.SetLeft(rect, p.X - size / 2); System.Windows.Controls.Canvas.SetTop(rect, p.Y - size / 2);
            creatorHandles.Children.Add(rect);
        }
        if (mode == 1)
        {
            // Arrow length is 1.45 times the largest half extent, but never shorter than about 45
            // px on screen; for half extents of 10 mm, distance 95 and a 900 px view this is
            // max(14.5, 4.75) = 14.5 mm.
            float span = (float)Math.Max(Math.Max(half.X, Math.Max(half.Y, half.Z)) * 1.45, Math.Max(.1, distance / view.ActualWidth * 45));
            for (int axis = 0; axis < 3; axis++) { var end = center + AxisVector(axis) * span; Line(center, end, AxisColor(axis), 2); Handle(end, axis, 1); }
            return;
        }
        Color localFrame = workDark ? Color.FromArgb(210, 220, 228, 235) : Color.FromArgb(210, 65, 75, 86);
        // Draws the 12 box edges: for each axis a, the four edges parallel to a sit at the corners
        // ±u, ±v of the other two axes.
        for (int a = 0; a < 3; a++) for (int sa = -1; sa <= 1; sa += 2) for (int sb = -1; sb <= 1; sb += 2)
        {
            int u = (a + 1) % 3, v = (a + 2) % 3;
            var corner = AxisVector(u) * Component(half, u) * sa + AxisVector(v) * Component(half, v) * sb;
            var along = AxisVector(a) * Component(half, a);
            Line(World(corner - along), World(corner + along), localFrame, 1);
        }
        // One handle per face center on each local axis and side, plus axis 3 at the +X+Y+Z corner
        // for uniform scaling.
        for (int a = 0; a < 3; a++) for (int sign = -1; sign <= 1; sign += 2) { var end = World(AxisVector(a) * Component(half, a) * sign); Handle(end, a, sign); }
        Handle(World(half), 3, 1);
    }

    /// <summary>
    /// Returns the index of the nearest block under the pixel, or -1. A slab test against each
    /// oriented box in local coordinates rejects misses cheaply, starting its far limit at the best
    /// hit found so far. Surviving blocks get a Möller–Trumbore test of every world-space triangle.
    /// Cutting bodies are ignored while ghosts are hidden, as are invalid blocks and blocks whose
    /// primitive throws.
    /// </summary>
    int PickCreatorBlock(WpfPoint p)
    {
        if (!CreatorRay(p, out var origin, out var dir)) return -1;
        double best = double.PositiveInfinity; int hit = -1;
        for (int i = 0; i < blocks.Count; i++)
        {
            CreatorBlock b = blocks[i];
            if (b.Validate() is not null || (b.Cut && ghosts.IsChecked != true)) continue;
            var inverse = Matrix4x4.Transpose(Rotation(b));
            var localOrigin = NumericVector3.TransformNormal(origin - Center(b), inverse); var localDir = NumericVector3.TransformNormal(dir, inverse);
            var half = Half(b); float low = 0, high = (float)best;
            bool Slab(float o, float d, float limit)
            {
                // A ray parallel to a slab hits it only if its origin already lies between the
                // planes, with 0.001 mm of tolerance.
                if (MathF.Abs(d) < 1e-9f) return MathF.Abs(o) <= limit + .001f;
                float t1 = (-limit - o) / d, t2 = (limit - o) / d; if (t1 > t2) (t1, t2) = (t2, t1);
                low = MathF.Max(low, t1); high = MathF.Min(high, t2); return low <= high;
            }
            if (!Slab(localOrigin.X, localDir.X, half.X) || !Slab(localOrigin.Y, localDir.Y, half.Y) || !Slab(localOrigin.Z, localDir.Z, half.Z)) continue;
            Mesh m; try { m = StlCreator.Primitive(b); } catch { continue; }
            foreach (var f in m.Faces)
            {
                var v0 = m.Vertices[f.A]; var e1 = m.Vertices[f.B] - v0; var e2 = m.Vertices[f.C] - v0;
                var h = NumericVector3.Cross(dir, e2); float a = NumericVector3.Dot(e1, h); if (MathF.Abs(a) < 1e-12f) continue;
                float invA = 1 / a; var s = origin - v0; float u = NumericVector3.Dot(s, h) * invA; if (u < 0 || u > 1) continue;
                var qv = NumericVector3.Cross(s, e1); float v = NumericVector3.Dot(dir, qv) * invA; if (v < 0 || u + v > 1) continue;
                float dist = NumericVector3.Dot(e2, qv) * invA; if (dist >= 0 && dist < best) { best = dist; hit = i; }
            }
        }
        return hit;
    }

    /// <summary>
    /// Returns true when the click was consumed, even if no drag began, so the caller does not
    /// start orbiting; false lets the border start an orbit or pan instead.
    /// </summary>
    bool TryStartCreatorDrag(WpfPoint p, System.Windows.Controls.Border border)
    {
        int mode = creatorToolMode; if (mode <= 0 || repairing || importing || outputBusy) return false;
        bool pending = debounce.IsEnabled;
        // An edit that fails to commit consumes the click so the invalid fields stay visible; a
        // successful pending commit is rebuilt first so the drag starts from the committed block.
        if (!CommitPending()) return true;
        if (pending) { RefreshList(list.SelectedIndex); Rebuild(); }
        var hit = creatorHandleList.Where(h => (h.Screen - p).Length <= 10).OrderBy(h => (h.Screen - p).LengthSquared).FirstOrDefault();
        int i = list.SelectedIndex;
        if (hit is null)
        {
            i = PickCreatorBlock(p);
            if (i < 0) return false;
            list.SelectedIndex = i;
            // In scale mode, clicking a body only selects it, because scaling needs a handle.
            if (mode == 2) return true;
        }
        if (i < 0 || i >= blocks.Count) return false;
        CreatorBlock original = blocks[i]; if (original.Validate() is not null) return true;
        var center = Center(original);
        // A handle drag measures mouse motion along the handle's screen direction; a body drag in
        // move mode uses the plane through the block center instead.
        int axis = hit?.Axis ?? -1; NumericVector3 direction = default; double span = 1; WpfVector screenAxis = default; NumericVector3? start = null;
        if (hit is not null)
        {
            var delta = hit.End - center; span = delta.Length();
            if (span < .0001 || !CreatorProject(center, out var c)) return true;
            // A handle closer than 5 px to the center on screen is refused, since
            // UpdateCreatorDrag divides by the squared length of this vector.
            direction = delta / (float)span; screenAxis = hit.Screen - c; if (screenAxis.LengthSquared < 25) return true;
        }
        else
        {
            start = CreatorPlanePoint(p, center.Z); if (start is null) return true;
        }
        // Without mouse capture no MouseUp would reach the border, so the drag is not started.
        if (!border.CaptureMouse()) return true;
        var visuals = new List<GeometryModel3D>(); GeometryModel3D? visual = null;
        try
        {
            // Dragging must not rebuild the whole boolean construction while the mouse
            // moves. All other bodies remain their existing meshes; only a transformed
            // copy of the dragged body is displayed until mouse release.
            for (int index = 0; index < blocks.Count; index++)
            {
                // Cutting bodies are skipped like in the picker, except the dragged one, which
                // needs a visual to transform.
                var block = blocks[index]; if (block.Cut && ghosts.IsChecked != true && index != i) continue;
                if (block.Validate() is not null) continue;
                var item = Visual(StlCreator.Primitive(block), block.Cut ? Color.FromArgb(80, 185, 220, 245) : Rgb(block.Color));
                if (index == i) visual = item;
                visuals.Add(item);
            }
        }
        catch (Exception ex) { border.ReleaseMouseCapture(); status.Text = ex.Message; return true; }
        if (visual is null) { border.ReleaseMouseCapture(); return true; }
        // The built result no longer matches the blocks, so it and any running build are dropped
        // and output stays disabled until the drag ends.
        revision++; calculation?.Cancel(); result = null; resultColors = null; rawOutputAvailable = false; geometry.Children.Clear();
        foreach (var item in visuals) geometry.Children.Add(item);
        creatorDrag = new(i, original, mode, axis, direction, span, p, screenAxis, start, visual);
        UpdateOutputButtons();
        status.Text = "Maus-Vorschau · boolesche Konstruktion wird beim Loslassen berechnet.";
        return true;
    }

    /// <summary>
    /// Recomputes the dragged block from the original record and the mouse offset since the drag
    /// began, never from the previous move, so the errors do not add up. Only the preview model's
    /// transform changes; the block itself is written to the list without a rebuild.
    /// </summary>
    void UpdateCreatorDrag(WpfPoint p)
    {
        var d = creatorDrag; if (d is null) return;
        var original = d.Original; var startCenter = Center(original);
        CreatorBlock changed = original; Matrix4x4 matrix = Matrix4x4.Identity;
        if (d.Mode == 1)
        {
            NumericVector3 delta;
            if (d.Axis < 0 && CreatorPlanePoint(p, startCenter.Z) is { } planePoint && d.PlaneStart is { } planeStart) delta = planePoint - planeStart;
            else if (d.Axis >= 0)
            {
                // The move along a handle is the mouse offset projected onto the screen axis, in
                // units of that axis, times the world span: with a (50, 0) px axis, a 14.5 mm span
                // and a 25 px move to the right, the block moves 25·50/2500·14.5 = 7.25 mm.
                double amount = WpfVector.Multiply(p - d.Start, d.ScreenAxis) / d.ScreenAxis.LengthSquared * d.Span;
                delta = d.Direction * (float)amount;
            }
            else return;
            // Positions are kept within ±10000 mm on each axis.
            var c = NumericVector3.Clamp(startCenter + delta, new(-10_000), new(10_000));
            changed = original with { X = c.X, Y = c.Y, Z = c.Z }; matrix = Matrix4x4.CreateTranslation(c - startCenter);
        }
        else
        {
            // Dragging a face handle to twice its screen distance from the center gives f = 2, and
            // dragging it back onto the center gives f = 0.
            double f = 1 + WpfVector.Multiply(p - d.Start, d.ScreenAxis) / d.ScreenAxis.LengthSquared;
            double width = original.Width, depth = original.Depth, height = original.Height;
            // Rohr and Torus must stay wider than twice their wall so the wall fits; every other
            // size has a 0.05 mm floor and a 2000 mm ceiling.
            double minimum = original.Shape is "Rohr" or "Torus" ? Math.Min(2000, Math.Max(.05, original.Wall * 2 + .001)) : .05;
            if (d.Axis is 0 or 3) width = Math.Clamp(original.Width * f, minimum, 2000);
            if (d.Axis is 1 or 3) depth = Math.Clamp(original.Depth * f, minimum, 2000);
            if (d.Axis is 2 or 3) height = Math.Clamp(original.Height * f, .05, 2000);
            if (d.Axis == 3)
            {
                // The uniform factor is clamped so that every dimension stays within its own
                // bounds at once; Math.Min keeps the clamp valid if the lower bound ever passes
                // the upper one.
                double lowerScale = Math.Max(minimum / original.Width, Math.Max(minimum / original.Depth, .05 / original.Height));
                double upperScale = Math.Min(2000 / original.Width, Math.Min(2000 / original.Depth, 2000 / original.Height));
                f = Math.Clamp(f, Math.Min(lowerScale, upperScale), upperScale);
                width = original.Width * f; depth = original.Depth * f; height = original.Height * f;
            }
            changed = original with { Width = width, Depth = depth, Height = height };
            // Shrinking can lower MaxRounding, so the radius is clamped again.
            changed = changed with { Rounding = ClampRadius(original.Rounding, changed.MaxRounding) };
            var rotation = Rotation(original);
            // System.Numerics uses row vectors, so the product applies left to right: move the
            // center to the origin, undo the rotation, scale along the local axes, rotate back and
            // move back. The visual holds the original mesh, so this matrix is always relative to
            // the drag start.
            matrix = Matrix4x4.CreateTranslation(-startCenter) * Matrix4x4.Transpose(rotation) * Matrix4x4.CreateScale((float)(width / original.Width), (float)(depth / original.Depth), (float)(height / original.Height)) * rotation * Matrix4x4.CreateTranslation(startCenter);
        }
        // An invalid intermediate shape is ignored and the last valid state stays on screen.
        if (changed.Validate() is not null) return;
        blocks[d.Index] = changed;
        d.Visual.Transform = new MatrixTransform3D(new(matrix.M11, matrix.M12, matrix.M13, matrix.M14, matrix.M21, matrix.M22, matrix.M23, matrix.M24, matrix.M31, matrix.M32, matrix.M33, matrix.M34, matrix.M41, matrix.M42, matrix.M43, matrix.M44));
        // loading keeps these field writes from queueing a debounced edit that would rebuild
        // during the drag.
        bool wasLoading = loading; loading = true;
        try { values["X"].Text = F(changed.X); values["Y"].Text = F(changed.Y); values["Z"].Text = F(changed.Z); values["W"].Text = F(changed.Width); values["D"].Text = F(changed.Depth); values["H"].Text = F(changed.Height); SetRounding(changed); }
        finally { loading = wasLoading; }
        RefreshCreatorHandles(); QueueCreatorSessionSave();
    }

    void FinishCreatorDrag()
    {
        // The drag is cleared before anything else, so the LostMouseCapture raised by the
        // following ReleaseMouseCapture finds no drag and does not finish it twice.
        var drag = creatorDrag; if (drag is null) return; creatorDrag = null; if (closed) return;
        RefreshList(drag.Index); Rebuild();
    }

    /// <summary>
    /// Builds the whole layout in code: a block list with shape palette and commands, a property
    /// editor, and a 3D viewport with a handle overlay. It then wires the mouse, timer and window
    /// events and finally restores the session.
    /// </summary>
    public StlCreatorDialog(PrinterProfile profile, bool dark, Brush surfaceBrush)
    {
        workWidth = profile.Width; workDepth = profile.Depth; workDark = dark;
        Title = "DorlaLix · STL-Creator"; Width = 1250; Height = 850; MinWidth = 950; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(14) }; Content = root;
        var heading = new TextBlock { Text = "STL-Creator   /   Parametrischer Modellbau", FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 6) };
        DockPanel.SetDock(heading, Dock.Top); root.Children.Add(heading);
        var intro = new TextBlock { Text = "Bausteine hinzufügen, Maße in mm bearbeiten und das 3D-Ergebnis prüfen. Massive Körper werden vereinigt, transparente Körper ziehen Material aus vorherigen Schritten ab.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) };
        DockPanel.SetDock(intro, Dock.Top); root.Children.Add(intro);
        var footer = new StackPanel { Margin = new(0, 10, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        footer.Children.Add(status);
        footer.Children.Add(sessionIndicator);
        var buttons = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        footer.Children.Add(buttons);
        var close = new Button { Content = "Schließen", IsCancel = true };
        foreach (var b in new[] { export, exportYdd, transfer, close })
        {
            b.Padding = new(10, 6, 10, 6); b.Margin = new(6, 0, 0, 0); buttons.Children.Add(b);
        }
        // Fixed 285 and 290 px columns for the list and the editor, 12 px gaps, and the preview
        // takes the rest.
        var split = new Grid(); root.Children.Add(split);
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(285) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new DockPanel(); split.Children.Add(left);
        var l1 = new TextBlock { Text = "01  Konstruktionsschritte", FontWeight = FontWeights.Bold, Margin = new(0, 0, 0, 7) };
        DockPanel.SetDock(l1, Dock.Top); left.Children.Add(l1);
        var palette = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new(0, 0, 0, 8) };
        DockPanel.SetDock(palette, Dock.Top); left.Children.Add(palette);
        foreach (string name in DorlaLix.Core.CreatorBlock.Shapes)
        {
            // The margin alternates so only tiles in the left column keep a gap to their
            // neighbour.
            var b = new Button { Content = ShapeTile(name), Height = 43, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Margin = new(0, 0, palette.Children.Count % 2 == 0 ? 4 : 0, 4), Padding = new(6, 0, 4, 0) }; b.Click += (_, _) => Add(name); palette.Children.Add(b);
        }
        var importButton = new Button { Content = "+ Datei / Foto importieren …", Margin = new(0, 0, 0, 8), Padding = new(6) };
        DockPanel.SetDock(importButton, Dock.Top); left.Children.Add(importButton); importButton.Click += (_, _) => Import();
        var commands = new WrapPanel { Margin = new(0, 8, 0, 0) };
        DockPanel.SetDock(commands, Dock.Bottom); left.Children.Add(commands);
        void Command(string label, Action fn) { var b = new Button { Content = label, Margin = new(0, 0, 4, 4), Padding = new(7, 4, 7, 4) }; b.Click += (_, _) => fn(); commands.Children.Add(b); }
        Command("Neue Arbeitsfläche", NewCreatorWorkspace);
        Command("↑", () => Move(-1)); Command("↓", () => Move(1)); Command("Kopie", Duplicate); Command("− Löschen", Delete); Command("+ Ausschnitt", AddCut);
        left.Children.Add(list);

        var editor = new StackPanel();
        creatorEditor = editor;
        var editorScroll = new ScrollViewer { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(editorScroll, 2); split.Children.Add(editorScroll);
        editor.Children.Add(new TextBlock { Text = "02  Eigenschaften", FontWeight = FontWeights.Bold, Margin = new(0, 0, 0, 7) });
        editor.Children.Add(new TextBlock { Text = "Grundkörper" }); editor.Children.Add(shape); cut.Margin = new(0, 6, 0, 4); editor.Children.Add(cut);
        editor.Children.Add(colorButton);
        // Choosing a color turns a cutting body back into a solid one.
        colorButton.Click += (_, _) => { uint replacement; if (NativeFilamentColorDialog.TryChoose(this, currentColor, out replacement)) { currentColor = replacement; cut.IsChecked = false; UpdateColor(); QueueEdit(); } };
        var palettePanel = new WrapPanel { Margin = new(0, 5, 0, 0) };
        editor.Children.Add(palettePanel);
        foreach (uint rgb in new uint[] { 0xE74C3C, 0xF4A340, 0xF7D94C, 0x58B96E, 0x4FBDB6, 0x4285D9, 0xA06DDC, 0xFFFFFF, 0x222222, 0xA78360 })
        {
            var swatch = new Button { Content = new Border { Width = 18, Height = 18, Background = new SolidColorBrush(Rgb(rgb)) }, Padding = new(2), Margin = new(0, 0, 3, 3), ToolTip = $"#{rgb:X6}" };
            swatch.Click += (_, _) => { currentColor = rgb; cut.IsChecked = false; UpdateColor(); QueueEdit(); };
            palettePanel.Children.Add(swatch);
        }
        var transparentButton = new Button { Content = "◇ Transparent (Ausschnitt)", Margin = new(0, 3, 0, 0) };
        // No QueueEdit here: checking the box raises cut.Checked, whose handler queues the edit;
        // if the box was already checked, nothing changes.
        transparentButton.Click += (_, _) => { cut.IsChecked = true; UpdateColor(); };
        editor.Children.Add(transparentButton);
        (string key, string text)[] dimensions = { ("W", "Breite X"), ("D", "Tiefe Y"), ("H", "Höhe Z") };
        (string key, string text)[] positions = { ("X", "X"), ("Y", "Y"), ("Z", "Z") };
        (string key, string text)[] rotations = { ("Rx", "X"), ("Ry", "Y"), ("Rz", "Z") };
        (string key, string text)[] roundings = { ("Wall", "Rohrwand mm"), ("Segments", "Segmente") };
        void Fields(string title, (string key, string text)[] xs)
        {
            editor.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new(0, 11, 0, 4) });
            var panel = new Grid(); editor.Children.Add(panel);
            for (int i = 0; i < xs.Length; i++)
            {
                panel.ColumnDefinitions.Add(new ColumnDefinition());
                var sp = new StackPanel { Margin = new(0, 0, 5, 0) }; Grid.SetColumn(sp, i); panel.Children.Add(sp);
                sp.Children.Add(new TextBlock { Text = xs[i].text, FontSize = 11 });
                var tb = new TextBox { MinWidth = 57, Padding = new(4, 3, 4, 3) };
                // Every keystroke restarts the debounce; writes made while loading is set are
                // ignored by QueueEdit.
                values.Add(xs[i].key, tb); sp.Children.Add(tb); tb.TextChanged += (_, _) => QueueEdit();
            }
        }
        Fields("Abmessungen (mm)", dimensions); Fields("Position (mm) · Körpermittelpunkt", positions);
        editor.Children.Add(new TextBlock { Text = "XYZ beziehen sich auf die Mitte des Körpers. Z = 0 ist die Arbeitsfläche.", FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new(0, 3, 0, 0) });
        Fields("Drehung um Mittelpunkt (°)", rotations); Fields("Rundungen", roundings);
        editor.Children.Add(roundingLabel);
        editor.Children.Add(roundingSlider);
        // Changes made by SetRounding arrive while loading is set and are ignored.
        roundingSlider.ValueChanged += (_, _) => { if (!loading) { UpdateRoundingLabel(); QueueEdit(); } };
        var apply = new Button { Content = "Aktualisieren", Margin = new(0, 12, 0, 0), Padding = new(8, 5, 8, 5) };
        apply.Click += (_, _) => ApplyEdit(); editor.Children.Add(apply);
        editor.Children.Add(repair);
        repair.Click += async (_, _) => await RepairSelected();
        editor.Children.Add(new TextBlock { Text = "Farbe pro Baustein. Transparent = Material abziehen. Importierte Modelle können skaliert, verschoben, gedreht und als Schneidkörper benutzt werden. STL enthält keine Farben.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) });

        var right = new DockPanel(); Grid.SetColumn(right, 4); split.Children.Add(right);
        var header = new DockPanel { Margin = new(0, 0, 0, 6) }; DockPanel.SetDock(header, Dock.Top); right.Children.Add(header);
        var fit = new Button { Content = "Einpassen", Padding = new(8, 4, 8, 4) }; DockPanel.SetDock(fit, Dock.Right); header.Children.Add(fit);
        var fitWorkspace = new Button { Content = "Arbeitsfläche", Padding = new(8, 4, 8, 4), Margin = new(0, 0, 5, 0), ToolTip = "Gesamte Arbeitsfläche einpassen" };
        DockPanel.SetDock(fitWorkspace, Dock.Right); header.Children.Add(fitWorkspace);
        fitWorkspace.Click += (_, _) => FitWorkplane();
        header.Children.Add(new TextBlock { Text = "03  3D-Vorschau", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        fit.Click += (_, _) => Fit();
        var viewInfo = new TextBlock { Text = $"Arbeitsfläche · {workWidth:0.##} × {workDepth:0.##} mm · Raster 10 mm · XY-Nullpunkt mittig", FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 5) };
        DockPanel.SetDock(viewInfo, Dock.Top); right.Children.Add(viewInfo);
        var toolbar = new WrapPanel { Margin = new(0, 0, 0, 5) };
        DockPanel.SetDock(toolbar, Dock.Top); right.Children.Add(toolbar);
        toolbar.Children.Add(new TextBlock { Text = "Werkzeug: ", VerticalAlignment = VerticalAlignment.Center });
        foreach (var button in creatorToolButtons) toolbar.Children.Add(button);
        var verticesButton = new Button { Content = "Vektoren ziehen", Margin = new(0, 0, 4, 0), Padding = new(8, 4, 8, 4) };
        verticesButton.Click += (_, _) => EditCreatorVertices(); toolbar.Children.Add(verticesButton);
        var subdivideButton = new Button { Content = "Netz unterteilen", Margin = new(0, 0, 4, 0), Padding = new(8, 4, 8, 4) };
        subdivideButton.Click += (_, _) => SubdivideCreatorMesh();
        toolbar.Children.Add(subdivideButton);
        // mode is copied per iteration so each button's handler keeps its own value.
        for (int i = 0; i < creatorToolButtons.Length; i++) { int mode = i; creatorToolButtons[i].Click += (_, _) => SetCreatorTool(mode); }
        SetCreatorTool(0);
        var viewInfoBottom = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        viewInfoBottom.Children.Add(ghosts);
        DockPanel.SetDock(viewInfoBottom, Dock.Top); right.Children.Add(viewInfoBottom);
        viewInfoBottom.Children.Add(new TextBlock { Text = "  Links: Werkzeug / Ansicht · Mitte: Ansicht verschieben · Rad: zoomen", FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        ghosts.Checked += (_, _) => { Render(); QueueCreatorSessionSave(); }; ghosts.Unchecked += (_, _) => { Render(); QueueCreatorSessionSave(); };
        var border = new System.Windows.Controls.Border { Background = surfaceBrush, CornerRadius = new(6), ClipToBounds = true };
        right.Children.Add(border);
        // The handle canvas lies above the Viewport3D in the same cell, so projected pixels line
        // up with the 3D view.
        var viewport = new Grid(); border.Child = viewport; viewport.Children.Add(view); viewport.Children.Add(creatorHandles);
        view.Camera = camera; view.SizeChanged += (_, _) => RefreshCreatorHandles();
        // Ambient light plus two opposed directional lights keep faces seen from below from
        // turning black.
        scene.Children.Add(new AmbientLight(Color.FromRgb(115, 115, 115))); scene.Children.Add(new DirectionalLight(System.Windows.Media.Colors.White, new Vector3D(-1, 1, -2))); scene.Children.Add(new DirectionalLight(Color.FromRgb(115, 115, 115), new(1, -1, -.5)));
        scene.Children.Add(workplane);
        scene.Children.Add(geometry); view.Children.Add(new ModelVisual3D { Content = scene });
        // Builds the plate seen from above and places the camera before any block exists.
        UpdateWorkplane(false); UpdateCamera();
        border.MouseDown += (_, e) =>
        {
            // Only one left or middle interaction at a time; a second button pressed during a drag
            // is ignored.
            if (dragButton.HasValue || creatorDrag is not null || e.ChangedButton is not (MouseButton.Left or MouseButton.Middle)) return;
            last = e.GetPosition(view);
            if (e.ChangedButton == MouseButton.Left && TryStartCreatorDrag(last, border)) { e.Handled = true; return; }
            // Left button without a tool drag orbits, middle button pans; both need capture so
            // moves outside the border keep arriving.
            if (border.CaptureMouse()) { dragButton = e.ChangedButton; e.Handled = true; }
        };
        border.MouseUp += (_, e) =>
        {
            if (creatorDrag is not null && e.ChangedButton == MouseButton.Left)
            {
                UpdateCreatorDrag(e.GetPosition(view)); FinishCreatorDrag(); border.ReleaseMouseCapture(); e.Handled = true; return;
            }
            if (dragButton != e.ChangedButton) return;
            dragButton = null;
            border.ReleaseMouseCapture(); e.Handled = true;
        };
        // Capture can be lost without a MouseUp, for example when the window loses focus; a drag
        // then ends at its last position and is rebuilt.
        border.LostMouseCapture += (_, _) => { dragButton = null; if (creatorDrag is not null) FinishCreatorDrag(); };
        border.MouseMove += (_, e) =>
        {
            if (creatorDrag is not null) { UpdateCreatorDrag(e.GetPosition(view)); e.Handled = true; return; }
            if (dragButton is null) return;
            // The offset is measured from the previous event, so orbit and pan follow each small
            // movement.
            var p = e.GetPosition(view); double dx = p.X - last.X, dy = p.Y - last.Y; last = p;
            if (dragButton == MouseButton.Middle)
            {
                var right = Vector3D.CrossProduct(camera.LookDirection, camera.UpDirection); right.Normalize();
                var up = Vector3D.CrossProduct(right, camera.LookDirection); up.Normalize();
                // Converts pixels to millimetres at the target's depth with the same formula as
                // CreatorProject, so the target tracks the cursor.
                double scale = 2 * distance * Math.Tan(camera.FieldOfView * Math.PI / 360) / Math.Max(1, view.ActualWidth);
                target += (-right * dx + up * dy) * scale;
            }
            else { yaw -= dx * .009; pitch = Math.Clamp(pitch + dy * .009, -1.48, 1.48); }
            UpdateCamera(); e.Handled = true;
        };
        // Each wheel notch of 120 multiplies the distance by 0.83, so 95 mm becomes about 78.9;
        // zooming is ignored during a tool drag.
        border.MouseWheel += (_, e) => { if (creatorDrag is not null) { e.Handled = true; return; } distance = Math.Clamp(distance * Math.Pow(.83, e.Delta / 120.0), .1, 100_000); UpdateCamera(); };
        shape.SelectionChanged += (_, _) => QueueEdit();
        cut.Checked += (_, _) => { UpdateColor(); QueueEdit(); }; cut.Unchecked += (_, _) => { UpdateColor(); QueueEdit(); };
        list.SelectionChanged += (_, _) =>
        {
            if (loading) return;
            // With a pending edit, the fields still describe the old block at editingIndex, so
            // they are committed there before switching; if the commit fails, the selection goes
            // back to the old block so the error can be corrected.
            if (debounce.IsEnabled) { debounce.Stop(); int targetSelection = list.SelectedIndex; if (!Commit()) { loading = true; list.SelectedIndex = editingIndex; loading = false; return; } RefreshList(targetSelection); Rebuild(); }
            else ShowSelected();
        };
        debounce.Tick += (_, _) => { debounce.Stop(); ApplyEdit(); };
        transfer.Click += async (_, _) => await TransferOutput();
        export.Click += async (_, _) => await ExportOutput(false);
        exportYdd.Click += async (_, _) => await ExportOutput(true);
        // Closing is refused while output is busy; otherwise pending work is committed and saved.
        Closing += (_, e) => { if (outputBusy) e.Cancel = true; else SaveCreatorOnClose(); };
        // Raising revision and cancelling both workers keep late async results from touching the
        // closed window.
        Closed += (_, _) => { closed = true; sessionTimer.Stop(); debounce.Stop(); revision++; calculation?.Cancel(); repairCalculation?.Cancel(); };
        InitializeCreatorSession();
    }
    /// <summary>
    /// Up to three decimals in the current culture, matching how Commit parses the fields.
    /// </summary>
    static string F(double d) => d.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Marks the result stale at once, so export is disabled while the user types, and restarts the
    /// 260 ms timer; nothing happens while loading, after close, or with no selection.
    /// </summary>
    void QueueEdit()
    {
        if (loading || closed || list.SelectedIndex < 0) return;
        result = null;
        rawOutputAvailable = false;
        UpdateOutputButtons();
        revision++;
        calculation?.Cancel(); status.Text = "Berechne Vorschau …";
        debounce.Stop(); debounce.Start();
    }
    /// <summary>
    /// Output is allowed for a built result, or for a raw block when the selected block is solid
    /// and valid; captions and tooltips switch to the single-block wording when no result exists.
    /// </summary>
    void UpdateOutputButtons()
    {
        int selected = list.SelectedIndex;
        bool raw = rawOutputAvailable && selected >= 0 && selected < blocks.Count && !blocks[selected].Cut && blocks[selected].Validate() is null;
        bool ok = creatorDrag is null && !outputBusy && !repairing && !importing && (result is not null || raw);
        transfer.IsEnabled = export.IsEnabled = exportYdd.IsEnabled = ok;
        export.Content = result is null && rawOutputAvailable ? "Baustein als STL …" : "STL exportieren …";
        transfer.Content = result is null && rawOutputAvailable ? "Baustein auf Druckplatte …" : "Auf Druckplatte übernehmen";
        export.ToolTip = rawOutputAvailable ? "Nur ausgewählter massiver Baustein, ohne boolesche Schnitte" : "Berechnete Konstruktion als STL speichern";
        transfer.ToolTip = rawOutputAvailable ? "Ausgewählter massiver Baustein zur Weiterbearbeitung" : "Berechnete Konstruktion übernehmen";
    }
    /// <summary>
    /// Returns what export and transfer should write, or null when nothing should happen. A pending
    /// edit is applied and null is returned, so the user acts again once the rebuild has finished.
    /// The built result is preferred; otherwise, after a warning, the selected solid block's
    /// primitive is returned alone with one color repeated for every face.
    /// </summary>
    CreatorOutput? PrepareOutput()
    {
        if (outputBusy || repairing || importing || creatorDrag is not null) return null;
        if (debounce.IsEnabled) { debounce.Stop(); ApplyEdit(); return null; }
        var realResult = result;
        // The colors are used only if they cover every face of the result.
        if (realResult is { } resultMesh && resultColors is { } colors && colors.Length == resultMesh.Faces.Length) return new(resultMesh, colors, "STL-Creator", false);
        int selected = list.SelectedIndex;
        if (!rawOutputAvailable || selected < 0 || selected >= blocks.Count || blocks[selected].Cut) return null;
        var block = blocks[selected];
        if (MessageBox.Show(this, "Die Gesamtkonstruktion konnte nicht berechnet werden.\nEs wird NUR der ausgewählte massive Baustein in seinem aktuellen Zustand ausgegeben – ohne andere Bausteine und ohne Ausschnitte. Er kann offene Kanten enthalten und ist nicht als druckfertig geprüft.\n\nTrotzdem fortfahren?", "Ungeprüften Baustein ausgeben", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return null;
        var mesh = StlCreator.Primitive(block); if (mesh.Faces.Length == 0) return null;
        return new(mesh, Enumerable.Repeat(block.Color, mesh.Faces.Length).ToArray(), string.IsNullOrWhiteSpace(block.Label) ? block.Shape : block.Label, true);
    }

    async Task ExportOutput(bool ydd = false)
    {
        Microsoft.Win32.SaveFileDialog dialog;
        CreatorOutput? output;
        try
        {
            output = PrepareOutput();
            if (output is null) return;
            string suggested = Path.GetFileNameWithoutExtension(output.Name);
            // Characters that are not allowed in file names become underscores in the suggested
            // name.
            foreach (char ch in Path.GetInvalidFileNameChars()) suggested = suggested.Replace(ch, '_');
            dialog = new Microsoft.Win32.SaveFileDialog { Filter = ydd ? "GTA V Drawable Dictionary (*.ydd)|*.ydd" : "STL-Modell (*.stl)|*.stl", DefaultExt = ydd ? ".ydd" : ".stl", FileName = (output.Raw ? suggested + "_ungeprueft" : "DorlaLix_Konstruktion") + (ydd ? ".ydd" : ".stl"), AddExtension = true, OverwritePrompt = true };
            if (dialog.ShowDialog(this) != true) return;
            string expected = ydd ? ".ydd" : ".stl";
            // The writers are picked by the ydd flag, not by the name, so a mismatched extension
            // is rejected.
            if (!Path.GetExtension(dialog.FileName).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(ydd ? "Dateiendung .ydd erforderlich." : "Dateiendung .stl erforderlich.");
            // Disabling the whole content blocks edits that could change the mesh while the worker
            // writes it.
            outputBusy = true; ((UIElement)Content).IsEnabled = false; UpdateOutputButtons();
            status.Text = (ydd ? "Bitte warten – YDD wird gespeichert …" : "Bitte warten – STL wird gespeichert …");
            // Runs the file writing off the UI thread; the YDD path builds the data first and
            // writes it through CreatorVertexDialog.WriteAtomic.
            await Task.Run(() => { if (ydd) CreatorVertexDialog.WriteAtomic(dialog.FileName, CreatorYddExport.Create(output.Mesh, Path.GetFileNameWithoutExtension(dialog.FileName), output.Colors)); else StlWriter.Save(dialog.FileName, new[] { output.Mesh }); });
            status.Text = ydd ? "Statisches YDD gespeichert und wieder eingelesen." : output.Raw ? "Baustein gespeichert (ungeprüfte Geometrie)." : "STL erfolgreich gespeichert.";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, ydd ? "YDD-Export" : "STL-Export", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { outputBusy = false; if (!closed && Content is UIElement content) { content.IsEnabled = true; UpdateOutputButtons(); } }
    }

    /// <summary>
    /// Sends the prepared output either into the public result properties or through
    /// TransferHandler, and closes the dialog only when the handoff succeeded.
    /// </summary>
    async Task TransferOutput()
    {
        try
        {
            var output = PrepareOutput();
            if (output is null) return;
            if (TransferHandler is null)
            {
                // Standalone use keeps the legacy result contract: the caller reads
                // CreatedMesh/CreatedFaceColors and places the mesh itself.
                CreatedMesh = output.Mesh; CreatedFaceColors = output.Colors; DialogResult = true; return;
            }
            // The window stays open and disabled while the handler prepares the print plate.
            outputBusy = true; UpdateOutputButtons(); status.Text = "Bitte warten – Druckplatte wird vorbereitet …"; ((UIElement)Content).IsEnabled = false;
            bool transferred = await TransferHandler(output);
            ((UIElement)Content).IsEnabled = true; outputBusy = false;
            if (transferred) { CreatedMesh = output.Mesh; CreatedFaceColors = output.Colors; DialogResult = true; return; }
            status.Text = "Nicht übernommen – Konstruktion bleibt im Creator erhalten.";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Auf Druckplatte übernehmen", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { outputBusy = false; if (!closed && Content is UIElement content) { content.IsEnabled = true; UpdateOutputButtons(); } }
    }

    /// <summary>
    /// Parses the editor fields into a new record for the block at editingIndex and replaces it
    /// only if Validate accepts it. A parse or validation failure writes the message to the status
    /// line, clears the result and returns false, leaving the block untouched. An index that is out
    /// of range counts as success.
    /// </summary>
    bool Commit()
    {
        double N(string k) => double.Parse(values[k].Text, System.Globalization.CultureInfo.CurrentCulture);
        int i = editingIndex; if (i < 0 || i >= blocks.Count) return true;
        try
        {
            var old = blocks[i]; string sh = shape.SelectedItem as string ?? old.Shape;
            // Text and Import blocks need a mesh, so they cannot be made by switching the shape of
            // a procedural block.
            if ((sh == "Text" || sh == CreatorBlock.ImportShape) && old.Imported is null) throw new InvalidOperationException("Text oder Import über die Formenpalette hinzufügen.");
            var candidate = new CreatorBlock(sh, cut.IsChecked == true, N("W"), N("D"), N("H"), N("Wall"), int.Parse(values["Segments"].Text, System.Globalization.CultureInfo.CurrentCulture), N("X"), N("Y"), N("Z"), N("Rx"), N("Ry"), N("Rz"), currentColor, old.Imported, old.Label, 0);
            // The last constructor argument is the rounding, set here from the slider limited to
            // the new shape's MaxRounding.
            candidate = candidate with { Rounding = ClampRadius(roundingSlider.Value, candidate.MaxRounding) };
            string? reason = candidate.Validate(); if (reason is not null) throw new InvalidOperationException(reason);
            blocks[i] = candidate; return true;
        }
        catch (Exception e)
        {
            status.Text = e is FormatException ? "Bitte gültige Zahlen eingeben." : e.Message;
            result = null;
            rawOutputAvailable = false;
            UpdateOutputButtons();
            return false;
        }
    }

    /// <summary>
    /// Fields differ from their block only while the debounce timer runs, so a stopped timer means
    /// there is nothing to commit.
    /// </summary>
    bool CommitPending()
    {
        if (!debounce.IsEnabled) return true;
        debounce.Stop();
        return Commit();
    }

    /// <summary>
    /// Commits and rebuilds at once; the Aktualisieren button and the debounce tick both end here.
    /// </summary>
    void ApplyEdit()
    {
        debounce.Stop();
        if (!Commit()) return;
        int i = list.SelectedIndex;
        RefreshList(i);
        Rebuild();
    }

    /// <summary>
    /// The block list is not observable, so the array is replaced to make the list show new
    /// captions; loading keeps the selection change from firing the edit handler.
    /// </summary>
    void RefreshList(int selected)
    {
        loading = true;
        try { list.ItemsSource = null; list.ItemsSource = blocks.ToArray(); list.SelectedIndex = selected; ShowSelected(); }
        finally { loading = false; }
    }

    /// <summary>
    /// Copies the selected block into the editor and makes it the editing target; the finally block
    /// also refreshes buttons and handles and queues a save when nothing is selected.
    /// </summary>
    void ShowSelected()
    {
        bool old = loading; loading = true;
        try
        {
            int i = list.SelectedIndex;
            editingIndex = i;
            if (creatorEditor is not null) creatorEditor.IsEnabled = i >= 0 && i < blocks.Count;
            // Repair is offered only for blocks that carry an imported mesh and while no repair or
            // import is running.
            repair.IsEnabled = !repairing && !importing && i >= 0 && i < blocks.Count && blocks[i].Imported is not null;
            if (i < 0 || i >= blocks.Count) return;
            var b = blocks[i];
            // Imported STL/OBJ models must not be turned into procedural text or shapes.
            shape.ItemsSource = b.Imported is null
                ? DorlaLix.Core.CreatorBlock.Shapes.Where(n => n != "Text").ToArray()
                : new[] { b.Shape };
            // A procedural block may switch to any shape except Text; an imported block shows only
            // its own shape and the box is disabled.
            shape.SelectedItem = b.Shape; shape.IsEnabled = b.Imported is null;
            currentColor = b.Color; cut.IsChecked = b.Cut; UpdateColor();
            void Set(string k, double d) => values[k].Text = F(d);
            // Segments is an integer but goes through the same double formatter.
            Set("W", b.Width); Set("D", b.Depth); Set("H", b.Height); Set("Wall", b.Wall); Set("Segments", b.Segments);
            Set("X", b.X); Set("Y", b.Y); Set("Z", b.Z); Set("Rx", b.Rx); Set("Ry", b.Ry); Set("Rz", b.Rz);
            SetRounding(b);
        }
        finally
        { loading = old; UpdateOutputButtons(); RefreshCreatorHandles(); QueueCreatorSessionSave(); }
    }

    /// <summary>
    /// Reads c as 0xRRGGBB and ignores anything above the low 24 bits.
    /// </summary>
    static Color Rgb(uint c, byte alpha = 255) => Color.FromArgb(alpha, (byte)(c >> 16), (byte)(c >> 8), (byte)c);
    /// <summary>
    /// Default palette color per shape name; unknown names share the fallback color.
    /// </summary>
    static uint ShapeColor(string name) => name switch
    {
        "Quader" => 0xDF534F, "Zylinder" => 0xE09938, "Kugel" => 0x44BFC9, "Dach" => 0x69B96E,
        "Kegel" => 0x986AD1, "Rund-Dach" => 0x60B8AD, "Text" => 0xE27064, "Keil" => 0x6987BD,
        "Pyramide" => 0xE5BD3C, "Halbkugel" => 0xD35C99, "Polygon" => 0x7F8FC6, "Paraboloid" => 0xE2E2DD,
        "Torus" => 0x41A7BD, "Rohr" => 0xEC9B48, "Herz" => 0xCB6968, _ => 0xF2C84C,
    };
    // A live 3D thumbnail makes the actual primitive recognisable instead of relying
    // on a single tinted letter. Text remains a typographic creator tile.
    FrameworkElement ShapeTile(string name)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (name == "Text")
        {
            panel.Children.Add(new TextBlock { Text = "Aa", Width = 43, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Rgb(ShapeColor(name))) });
        }
        else
        {
            // Fixed camera looking from (32, -43, 32) toward the origin with Z up, so each tile
            // shows the same angled view.
            var preview = new Viewport3D
            {
                Width = 43, Height = 38,
                Camera = new PerspectiveCamera(new Point3D(32, -43, 32), new Vector3D(-32, 43, -32), new Vector3D(0, 0, 1), 38)
            };
            var scene = new Model3DGroup();
            scene.Children.Add(new AmbientLight(Color.FromRgb(125, 125, 125)));
            scene.Children.Add(new DirectionalLight(System.Windows.Media.Colors.White, new Vector3D(-1, 1, -2)));
            try
            {
                // Round primitives stay sparse to keep creator startup snappy; the preview only
                // needs a recognisable silhouette, not a high-detail STL thumbnail.
                scene.Children.Add(Visual(StlCreator.Primitive(new(name, false, 20, 20, name is "Torus" or "Herz" or "Stern" ? 7 : 18, 2, name == "Polygon" ? 6 : 16, 0, 0, 0, 0, 0, 0, 5225910u, null, "", 0)), Rgb(ShapeColor(name))));
            }
            catch { }
            preview.Children.Add(new ModelVisual3D { Content = scene });
            panel.Children.Add(preview);
        }
        panel.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
        return panel;
    }

    void UpdateColor()
    {
        // A cutting body shows the transparent caption in gray; a solid one shows its hex color in
        // that color.
        colorButton.Content = cut.IsChecked == true ? "◇ Transparent – Material abziehen" : $"■  Farbe #{currentColor:X6}";
        colorButton.Foreground = cut.IsChecked == true ? Brushes.Gray : new SolidColorBrush(Rgb(currentColor));
    }
    /// <summary>
    /// X for a new body: 5 mm right of the right edge of all bodies, so with one 20 mm block at X =
    /// 0 a new 20 mm block goes to 10 + 10 + 5 = 25; the first block goes to 0.
    /// </summary>
    double NextX(double width) => blocks.Count == 0 ? 0 : blocks.Max(b => b.X + b.Width / 2) + width / 2 + 5;
    void Add(string name)
    {
        // A pending edit must commit first; otherwise the refreshed list would discard it.
        if (!CommitPending()) return;
        if (blocks.Count >= 40) return;
        if (name == "Text")
        {
            var dialog = new Window { Title = "Textkörper", Owner = this, Width = 360, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new(12) }; var input = new TextBox { Text = "DorlaLix", Margin = new(0, 0, 0, 8) }; panel.Children.Add(input);
            var ok = new Button { Content = "Text hinzufügen", IsDefault = true }; ok.Click += (_, _) => dialog.DialogResult = true; panel.Children.Add(ok); dialog.Content = panel;
            if (DialogLayoutStore.ShowDialog(dialog, true) != true) return;
            // The text becomes a mesh at the window's DPI scale; a failure only reaches the status
            // line.
            try { AddMesh(CreatorArtwork.Text(input.Text, VisualTreeHelper.GetDpi(this).PixelsPerDip), "Text", input.Text); } catch (Exception ex) { status.Text = ex.Message; }
        }
        else
        {
            // New procedural blocks are 20 mm cubes centred at Z = 10, so their base rests on Z =
            // 0; Polygon gets 6 segments, every other shape 48.
            blocks.Add(new(name, false, 20, 20, 20, 2, (name == "Polygon" ? 6 : 48), NextX(20), 0, 10, 0, 0, 0, ShapeColor(name), null, "", 0));
            RefreshList(blocks.Count - 1); Rebuild(true);
        }
    }
    /// <summary>
    /// Adds a mesh as a new block sized by its bounds. More than 500000 faces or more than 2000 mm
    /// on any axis is refused. A mesh with no height gets 0.05 mm and center Z = 0; otherwise
    /// center Z is half the height.
    /// </summary>
    void AddMesh(Mesh m, string kind, string label)
    {
        if (m.Faces.Length > 500_000) throw new InvalidOperationException("Import zu groß für Creator-Vorschau.");
        var (lo, hi) = m.Bounds(); var size = hi - lo;
        if (size.X > 2000 || size.Y > 2000 || size.Z > 2000) throw new InvalidOperationException("Modellmaße außerhalb des Creator-Bereichs (max. 2000 mm).");
        bool flat = size.Z == 0;
        size = NumericVector3.Max(size, new NumericVector3(.05f));
        double z = flat ? 0 : size.Z * .5;
        blocks.Add(new(kind, false, size.X, size.Y, size.Z, 2, 48, NextX(size.X), 0, z, 0, 0, 0, kind is "Text" ? ShapeColor("Text") : 0x4FBDB6, m, label, 0));
        RefreshList(blocks.Count - 1); Rebuild(true);
    }

    /// <summary>
    /// Loads a model or image on a worker thread and adds it as a block; YDD files first go through
    /// the vertex dialog. The window can close or change during the await, so the closed flag,
    /// block limit and pending edit are checked again afterwards.
    /// </summary>
    async void Import()
    {
        if (importing || repairing || !CommitPending()) return;
        if (blocks.Count >= 40) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Alle unterstützten Modelle und Bilder|*.stl;*.obj;*.svg;*.gltf;*.glb;*.ydd;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|3D-Modelle|*.stl;*.obj;*.gltf;*.glb;*.ydd|YDD (GTA V)|*.ydd|SVG (Extrusion)|*.svg|Foto (Höhenrelief)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff" };
        if (dialog.ShowDialog(this) != true) return;
        importing = true; repair.IsEnabled = false; UpdateOutputButtons();
        try
        {
            status.Text = "Bitte warten – importiere …";
            string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            if (ext == ".ydd")
            {
                // The YDD document is loaded in the background and opened in an overview where the
                // user picks the mesh to add.
                var document = await Task.Run(() => CreatorYddDocument.Load(dialog.FileName));
                if (closed || blocks.Count >= 40 || !CommitPending()) return;
                var overview = new CreatorVertexDialog(document.Preview, document, Path.GetFileName(dialog.FileName), workDark) { Owner = this };
                if (DialogLayoutStore.ShowDialog(overview, true) == true) AddMesh(overview.EditedMesh, CreatorBlock.ImportShape, Path.GetFileName(dialog.FileName));
                else Rebuild(); // preserve procedural preview if the user cancels the overview
                return;
            }
            // SVG and photos go through CreatorArtwork, common 3D formats through CreatorImport.
            Mesh imported = await Task.Run(() => ext == ".svg" ? CreatorArtwork.Svg(dialog.FileName)
                : ext is ".stl" or ".obj" or ".gltf" or ".glb" ? CreatorImport.Load(dialog.FileName)
                : CreatorArtwork.Photo(dialog.FileName));
            if (closed || blocks.Count >= 40 || !CommitPending()) return;
            AddMesh(imported, CreatorBlock.ImportShape, Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex) { if (!closed) status.Text = ex.Message; }
        finally
        {
            // The repair button is restored from the current selection, which may have changed
            // during the import.
            importing = false;
            if (!closed)
            {
                int selected = list.SelectedIndex;
                repair.IsEnabled = selected >= 0 && selected < blocks.Count && blocks[selected].Imported is not null;
                UpdateOutputButtons();
            }
        }
    }
    /// <summary>
    /// Adds a cutting box at the selected block's center with half its width and depth and 2 mm
    /// more height, so it pierces 1 mm beyond both top and bottom of an unrotated block.
    /// </summary>
    void AddCut()
    {
        if (!CommitPending()) return;
        if (blocks.Count >= 40 || list.SelectedIndex < 0) return;
        var b = blocks[list.SelectedIndex];
        blocks.Add(new("Quader", true, Math.Max(.05, b.Width / 2), Math.Max(.05, b.Depth / 2), b.Height + 2, 2, 48, b.X, b.Y, b.Z, 0, 0, 0, 0x4FBDB6, null, "", 0));
        RefreshList(blocks.Count - 1); Rebuild();
    }
    void Duplicate()
    {
        if (!CommitPending()) return;
        if (blocks.Count < 40 && list.SelectedIndex >= 0)
        {
            // The copy keeps every property but X, which moves it 5 mm right of the rightmost
            // body, like NextX.
            var b = blocks[list.SelectedIndex]; blocks.Add(b with { X = blocks.Max(t => t.X + t.Width / 2) + b.Width / 2 + 5 });
            RefreshList(blocks.Count - 1); Rebuild(true);
        }
    }
    /// <summary>
    /// A pending edit is dropped rather than committed, since its block may be the one removed; the
    /// selection moves to the same index or the new last block.
    /// </summary>
    void Delete()
    {
        int i = list.SelectedIndex;
        if (i >= 0)
        {
            debounce.Stop();
            blocks.RemoveAt(i);
            RefreshList(Math.Min(i, blocks.Count - 1));
            Rebuild(true);
        }
    }
    /// <summary>
    /// Swaps the block with its neighbour; the order decides which earlier solids a cutting body
    /// removes material from.
    /// </summary>
    void Move(int delta)
    {
        int i = list.SelectedIndex, j = i + delta;
        if (i >= 0 && j >= 0 && j < blocks.Count && CommitPending()) { (blocks[i], blocks[j]) = (blocks[j], blocks[i]); RefreshList(j); Rebuild(); }
    }

    /// <summary>
    /// Starts a new background build of the whole construction. Any previous build is cancelled,
    /// and the result is dropped if the revision has moved on, the window has closed or
    /// cancellation was requested. Success renders colored faces and reports size and face count;
    /// failure falls back to ShowInvalid. fit decides whether the camera is framed on the new
    /// geometry.
    /// </summary>
    async void Rebuild(bool fit = false)
    {
        // Saving first means structural changes are on disk before the possibly long build.
        SaveCreatorSessionNow();
        calculation?.Cancel();
        using var source = new CancellationTokenSource(); calculation = source;
        // Every build takes a new revision number, so only the newest pending build may publish
        // its result.
        int version = ++revision; result = null; resultColors = null;
        rawOutputAvailable = false; UpdateOutputButtons();
        // The snapshot lets later edits to blocks not affect the running build.
        var snapshot = blocks.ToArray();
        if (snapshot.Length == 0)
        {
            geometry.Children.Clear();
            if (fit) FitWorkplane();
            status.Text = "Noch keine Bausteine.";
            calculation = null;
            return;
        }
        status.Text = "Berechne Vorschau …";
        try
        {
            var attempt = await Task.Run(() => StlCreator.TryBuildColored(snapshot, source.Token));
            if (closed || version != revision || source.IsCancellationRequested || attempt.Canceled) return;
            var r = attempt.Result;
            if (r is null) { ShowInvalid(snapshot, attempt.Message, fit); return; }
            // Very large results are treated as failures so the preview stays responsive.
            if (r.Mesh.Faces.Length > 500_000) throw new InvalidOperationException("Konstruktion zu komplex für die Live-Vorschau.");
            result = r.Mesh; resultColors = r.FaceColors; Render();
            if (fit) Fit(); else UpdateCamera();
            var (lo, hi) = r.Mesh.Bounds(); var s = hi - lo;
            status.Text = $"{snapshot.Length} Schritt(e) · {s.X:0.##} × {s.Y:0.##} × {s.Z:0.##} mm · {r.Mesh.Faces.Length:N0} Dreiecke";
            UpdateOutputButtons();
        }
        catch (Exception ex)
        {
            if (closed || version != revision) return;
            ShowInvalid(snapshot, ex.Message, fit);
        }
        finally
        {
            // Only the current calculation may release state so a late cancellation
            // cannot unlock an older request.
            if (calculation == source) calculation = null;
        }
    }
    /// <summary>
    /// Shows every block as its own primitive so the user can keep editing after a failed build.
    /// Raw single-block output is allowed only when no cutting body exists, since a cut would be
    /// missing from the output. Blocks whose primitive throws are left out.
    /// </summary>
    void ShowInvalid(CreatorBlock[] snapshot, string message, bool fit)
    {
        result = null; resultColors = null;
        rawOutputAvailable = !snapshot.Any(b => b.Cut);
        geometry.Children.Clear();
        status.Text = "Bearbeitbare Vorschau · " + message + (rawOutputAvailable ? " Einzelbaustein kann ungeprüft ausgegeben werden." : " Ausschnitt nicht berechnet – Export und Druckplatte bis zur erfolgreichen Berechnung gesperrt.");
        UpdateOutputButtons();
        foreach (var b in snapshot)
        {
            try
            {
                geometry.Children.Add(Visual(StlCreator.Primitive(b), b.Cut ? Color.FromArgb(80, 200, 225, 245) : Rgb(b.Color)));
            }
            catch (Exception) { }
        }
        if (fit) FitBlocks(snapshot);
    }
    /// <summary>
    /// Asks for a weld tolerance, repairs the selected imported mesh in the background and replaces
    /// the block's mesh only after the user confirms. The whole window is disabled meanwhile, and
    /// the finally block always re-enables it, refreshes the list and rebuilds.
    /// </summary>
    async Task RepairSelected()
    {
        if (repairing || importing || !CommitPending()) return;
        int i = list.SelectedIndex; if (i < 0 || i >= blocks.Count || blocks[i].Imported is null) return;
        var original = blocks[i];
        var options = new Window { Owner = this, Title = "Geometrie reparieren", Width = 430, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new(14) }; options.Content = panel;
        panel.Children.Add(new TextBlock { Text = "Baustein: " + original.Label + "\nDoppelte Flächen entfernen, Kanten verschweißen, Ausrichtung korrigieren und geeignete offene Konturen schließen.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) });
        panel.Children.Add(new TextBlock { Text = "Verschweißtoleranz (mm)" });
        var tolerance = new ComboBox { ItemsSource = new[] { "0,001 – sehr fein (empfohlen)", "0,01 – kleine Spalten", "0,05 – größere Spalten" }, SelectedIndex = 0 };
        panel.Children.Add(tolerance);
        panel.Children.Add(new TextBlock { Text = "Größere Toleranzen können feine Details verändern. Original wird erst nach deiner Bestätigung ersetzt.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 10) });
        var ok = new Button { Content = "Reparatur berechnen", IsDefault = true }; ok.Click += (_, _) => options.DialogResult = true; panel.Children.Add(ok);
        if (DialogLayoutStore.ShowDialog(options, true) != true) { Rebuild(); return; }
        // The list index maps to 0.001, 0.01 or 0.05 mm, in the order the choices are shown.
        float[] tolerances = { .001f, .01f, .05f }; float tol = tolerances[Math.Clamp(tolerance.SelectedIndex, 0, tolerances.Length - 1)];
        repairing = true; IsEnabled = false; repair.IsEnabled = false; calculation?.Cancel(); revision++; result = null; resultColors = null; rawOutputAvailable = false; UpdateOutputButtons();
        status.Text = "Bitte warten – Geometrie wird analysiert und repariert …";
        using var source = new CancellationTokenSource();
        repairCalculation = source;
        try
        {
            var repaired = await Task.Run(() =>
            {
                // The mesh is taken with position and rotation zeroed, and only Imported is
                // replaced later, so the block keeps its own placement.
                var work = original with { X = 0, Y = 0, Z = 0, Rx = 0, Ry = 0, Rz = 0 };
                var mesh = StlCreator.Primitive(work);
                return CreatorMeshRepair.TryRepair(mesh, tol, source.Token);
            });
            if (closed) return;
            // A null result or a cancelled token ends here quietly; the finally block still
            // restores the UI.
            if (repaired is null || source.IsCancellationRequested)
                return;
            IsEnabled = true;
            string summary = $"Vorher: {repaired.Before}\nNachher: {repaired.After}\n\n{repaired.Message}";
            if (repaired.Changed)
            {
                if (MessageBox.Show(this, summary + "\n\nReparierte Geometrie übernehmen?", "Geometrie reparieren", MessageBoxButton.YesNo, repaired.Closed ? MessageBoxImage.Information : MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    blocks[i] = original with { Imported = repaired.Mesh };
            }
            else MessageBox.Show(this, summary, "Geometrie reparieren", MessageBoxButton.OK, repaired.Closed ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { if (!closed) { IsEnabled = true; MessageBox.Show(this, ex.Message, "Reparatur nicht möglich", MessageBoxButton.OK, MessageBoxImage.Warning); } }
        finally
        {
            repairCalculation = null;
            repairing = false;
            if (!closed)
            {
                IsEnabled = true;
                RefreshList(i); Rebuild();
            }
        }
    }
    /// <summary>
    /// Draws the built result as one model per face color, so each color needs only one material;
    /// BackMaterial keeps faces with reversed winding visible. With ghosts on, cutting bodies are
    /// added as faint translucent primitives.
    /// </summary>
    void Render()
    {
        if (result is null || resultColors is null) return;
        geometry.Children.Clear();
        foreach (var group in Enumerable.Range(0, result.Faces.Length).GroupBy(i => resultColors[i]))
        {
            var geo = FlatSurface.Geometry(result, group); geo.Freeze();
            var material = new DiffuseMaterial(new SolidColorBrush(Rgb(group.Key))); material.Freeze();
            geometry.Children.Add(new GeometryModel3D(geo, material) { BackMaterial = material });
        }
        if (ghosts.IsChecked == true)
            foreach (var b in blocks.Where(b => b.Cut))
            {
                try { geometry.Children.Add(Visual(StlCreator.Primitive(b), Color.FromArgb(48, 185, 220, 245))); }
                catch { }
            }
    }
    /// <summary>
    /// Wraps a whole mesh in a frozen model with the same material on both sides; frozen objects
    /// cost less to render.
    /// </summary>
    static GeometryModel3D Visual(Mesh m, Color color)
    {
        var geo = FlatSurface.Geometry(m, Enumerable.Range(0, m.Faces.Length)); geo.Freeze();
        var mat = new DiffuseMaterial(new SolidColorBrush(color)); mat.Freeze();
        return new GeometryModel3D(geo, mat) { BackMaterial = mat };
    }
    /// <summary>
    /// Frames the camera on the union of all valid block bounds; blocks whose primitive throws are
    /// left out.
    /// </summary>
    void FitBlocks(CreatorBlock[] snapshot)
    {
        if (snapshot.Length == 0) return;
        var valid = snapshot.Where(b => b.Validate() is null).ToArray();
        if (valid.Length == 0) return;
        var boxes = new List<(NumericVector3, NumericVector3)>();
        foreach (var b in valid)
        {
            try { boxes.Add(StlCreator.Primitive(b).Bounds()); } catch { }
        }
        // The union box is built from the component-wise minimum of all lower corners and maximum
        // of all upper corners.
        if (boxes.Count > 0) SetBounds(boxes.Select(b => b.Item1).Aggregate(NumericVector3.Min), boxes.Select(b => b.Item2).Aggregate(NumericVector3.Max));
    }
    /// <summary>
    /// Frames the built result when there is one, or else the separate blocks, or the plate when
    /// there are none.
    /// </summary>
    void Fit()
    {
        if (blocks.Count == 0)
        {
            FitWorkplane();
            return;
        }
        // Fit to the processed result, not to the union of still-independent bodies.
        // A looser focus box would make small cut-and-place changes visually invisible.
        if (result is { } done) { var (lo, hi) = done.Bounds(); SetBounds(lo, hi); return; }
        FitBlocks(blocks.ToArray());
    }
    /// <summary>
    /// Centers the orbit on the box and backs off to 1.7 times its diagonal, with at least 2 mm; a
    /// 20 mm cube with a 34.6 mm diagonal gives a distance of about 58.9 mm.
    /// </summary>
    void SetBounds(NumericVector3 lo, NumericVector3 hi)
    {
        var c = (lo + hi) * .5f;
        target = new(c.X, c.Y, c.Z);
        distance = Math.Max(2, (hi - lo).Length() * 1.7);
        UpdateCamera();
    }
    void FitWorkplane()
    {
        // The plate is flat, so its diagonal alone sets the distance.
        SetBounds(new NumericVector3((float)(-workWidth / 2), (float)(-workDepth / 2), 0), new NumericVector3((float)(workWidth / 2), (float)(workDepth / 2), 0));
    }
    /// <summary>
    /// Rebuilds the plate only when the camera switches sides of Z = 0. From below, only the border
    /// frame is drawn so the plate and grid do not hide the bodies. Layers sit at slightly
    /// different depths below zero to avoid z-fighting.
    /// </summary>
    void UpdateWorkplane(bool below)
    {
        if (workBelow == below) return;
        workBelow = below;
        workplane.Children.Clear();
        // The plate is centred on the origin, matching the XY zero at the middle shown in the
        // header text.
        double left = -workWidth / 2, right = workWidth / 2, front = -workDepth / 2, back = workDepth / 2;
        var mesh = new MeshGeometry3D();
        void Quad(double minX, double minY, double maxX, double maxY, double z)
        {
            int start = mesh.Positions.Count;
            mesh.Positions.Add(new(minX, minY, z)); mesh.Positions.Add(new(maxX, minY, z));
            mesh.Positions.Add(new(maxX, maxY, z)); mesh.Positions.Add(new(minX, maxY, z));
            // Two triangles per rectangle: 0-1-2 and 0-2-3.
            foreach (int i in new[] { 0, 1, 2, 0, 2, 3 }) mesh.TriangleIndices.Add(start + i);
        }
        void Finish(Color color)
        {
            if (mesh.Positions.Count == 0) return;
            mesh.Freeze();
            var material = new DiffuseMaterial(new SolidColorBrush(color));
            material.Freeze();
            workplane.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });
            mesh = new MeshGeometry3D();
        }
        if (!below)
        {
            Quad(left, front, right, back, -.12);
            Finish(workDark ? Color.FromRgb(54, 65, 75) : Color.FromRgb(211, 214, 218));
            const double gridSpacing = 10.0;
            for (double x = Math.Ceiling(left / gridSpacing) * gridSpacing; x <= right; x += gridSpacing)
                Quad(Math.Max(left, x - .14), front, Math.Min(right, x + .14), back, -.08);
            for (double y = Math.Ceiling(front / gridSpacing) * gridSpacing; y <= back; y += gridSpacing)
                Quad(left, Math.Max(front, y - .14), right, Math.Min(back, y + .14), -.08);
            Finish(workDark ? Color.FromRgb(78, 91, 105) : Color.FromRgb(168, 175, 182));
            // Two wider strips mark the X and Y axes through the origin.
            Quad(Math.Max(left, -.28), front, Math.Min(right, .28), back, -.055);
            Quad(left, Math.Max(front, -.28), right, Math.Min(back, .28), -.055);
            Finish(workDark ? Color.FromRgb(115, 132, 150) : Color.FromRgb(119, 136, 153));
        }
        // Frame width is 0.7 mm, or a tenth of the shorter side on very small plates.
        double border = Math.Min(.7, Math.Min(workWidth, workDepth) / 10);
        Quad(left, front, right, front + border, -.04); Quad(left, back - border, right, back, -.04);
        Quad(left, front, left + border, back, -.04); Quad(right - border, front, right, back, -.04);
        Color borderColor = workDark ? Color.FromRgb(139, 157, 173) : Color.FromRgb(125, 135, 145);
        Finish(borderColor);
    }
    /// <summary>
    /// Places the camera on a sphere around target from yaw, pitch and distance, always keeping Z
    /// up. The near plane grows with distance to keep depth precision, and the far plane reaches
    /// past both the camera distance and the plate size. Crossing below the plate rebuilds the
    /// workplane, and handles and autosave follow every camera change.
    /// </summary>
    void UpdateCamera()
    {
        var direction = new Vector3D(Math.Cos(yaw) * Math.Cos(pitch), Math.Sin(yaw) * Math.Cos(pitch), Math.Sin(pitch)) * distance;
        camera.Position = target + direction; camera.LookDirection = -direction; camera.UpDirection = new Vector3D(0, 0, 1);
        camera.NearPlaneDistance = Math.Max(.01, distance / 10_000);
        camera.FarPlaneDistance = Math.Max(distance * 10, Math.Max(workWidth, workDepth) * 4 + distance);
        UpdateWorkplane(camera.Position.Z < 0);
        RefreshCreatorHandles();
        QueueCreatorSessionSave();
    }
    static double ClampRadius(double value, double max)
    {
        // Limits the radius to 0 through max, with negative inputs treated as 0.
        double limited = Math.Min(Math.Max(0, max), Math.Max(0, value));
        // Avoid a slider micro-value such as 1e-10 retaining a tiny curved body.
        return limited < .01 ? 0 : Math.Min(max, Math.Round(limited, 2));
    }
    /// <summary>
    /// Maximum is set before Value because the slider coerces Value into its current range, so a
    /// larger radius would be cut down to the old maximum; shapes whose MaxRounding is below 0.01
    /// disable the slider.
    /// </summary>
    void SetRounding(CreatorBlock b)
    {
        roundingSlider.Maximum = b.MaxRounding;
        roundingSlider.Value = b.Rounding;
        roundingSlider.IsEnabled = b.MaxRounding >= .01;
        UpdateRoundingLabel();
    }
    void UpdateRoundingLabel()
    {
        // A disabled slider shows which shapes can be rounded instead of a radius.
        roundingLabel.Text = roundingSlider.IsEnabled ? $"Kantenradius: {roundingSlider.Value:0.##} mm" : "Kantenradius: für Quader, Zylinder und Rohr";
    }
}
