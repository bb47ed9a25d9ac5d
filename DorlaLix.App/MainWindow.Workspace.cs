/*
 * Sets up the 3D build-plate view and the main window's core controls. An orbit camera is
 * described by yaw, pitch and distance around a target point. A lit scene graph holds the bed, the
 * placed objects and the overlays. Handlers copy, arrange, move, scale, rotate and paint the
 * selected object. Each edit runs inside RunEdit, takes a Snapshot before changing anything and
 * hands it to Remember afterwards, and the items list, the objects group and ObjectList are kept
 * in step by hand. Closing is refused while work runs or while unsaved changes wait for
 * confirmation, and settings are saved only once the close really goes ahead.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Path = System.IO.Path;
using Quaternion = System.Numerics.Quaternion;
using DorlaLix.Core;

namespace DorlaLix.App;

/// <summary>Bauraum, Pipeline-Anzeige, Objektliste, Bedienung des Hauptfensters.</summary>
public partial class MainWindow : Window
{
    // ---------------------------------------------------------- Szene
    private readonly PerspectiveCamera camera = new() { FieldOfView = 45 };
    /// <summary>
    /// Root of the rendered scene; the constructor fills it with the lights, bed, objects and the
    /// selection and wand overlays, in that order.
    /// </summary>
    private readonly Model3DGroup scene = new();
    private readonly Model3DGroup fdmOverlay = new();
    private readonly Model3DGroup fdmOpaque = new();
    private readonly Model3DGroup fdmTransparent = new();
    private readonly List<Model3D> fdmVisible = new();
    private readonly List<Model3D> fdmTransparentVisible = new();
    /// <summary>
    /// Runs as a field initializer, so the materials are loaded before the constructor body and
    /// InitializeComponent run.
    /// </summary>
    private readonly Dictionary<string, SentMaterial> sentMaterials = LoadSentMaterials();
    private readonly Model3DGroup bed = new();
    private readonly Model3DGroup objects = new();
    private readonly List<(FrameHandle, Point)> frameHandles = new();
    private int dragIndex = -1;
    private Vector3 dragScale = Vector3.One;
    private readonly HybridComputeBackend compute = new();
    private readonly List<Vector3> strokePoints = new();
    private readonly List<Vector3> strokeNormals = new();
    private readonly List<int> strokeFaces = new();
    private readonly List<bool> strokeBreaks = new();
    private readonly List<SceneObject> items = new();   // Alle Objekte, die auf dem Bett liegen
    private AceSlot[] aceSlots = Array.Empty<AceSlot>();
    private PrinterProfile[] configuredProfiles = Profiles.Defaults;
    private readonly Dictionary<string, string> profileLan = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, LanPrinter> knownPrinters = new();
    private readonly Dictionary<string, AceSlot[]> cachedAce = new();
    private readonly Dictionary<string, uint[]> acceptedPalettes = new();
    private readonly Model3DGroup towerOverlay = new();
    private readonly Dictionary<string, TowerXY> towerPositions = [];
    private bool towerSettingsDirty = true;
    private SceneObject[] towerSources = Array.Empty<SceneObject>();
    private (Vector3 Min, Vector3 Max)[] towerModelBounds = Array.Empty<(Vector3 Min, Vector3 Max)>();
    private TowerXY towerPosition = new(0, 0);
    private TowerXY towerDragOrigin = new(0, 0);
    private string towerSizeMode = "Standard";
    private readonly Model3DGroup resinPreparationGeometry = new();
    private readonly Model3DGroup resinSupportGhost = new();
    private readonly Dictionary<GeometryModel3D, ResinSupportColumn> resinSupportVisuals = [];
    private readonly Material resinSupportMaterial = ResinMaterial(Color.FromRgb(236, 180, 47));
    private readonly Material resinSelectedMaterial = ResinMaterial(Color.FromRgb(255, 110, 42));
    private readonly List<RotationSegment> rotationSegments = new();
    private readonly Model3DGroup selectionOverlay = new();
    private readonly Model3DGroup wandOverlay = new();
    private readonly Model3DGroup cutOverlay = new();
    private CutContourSegment[] cutContourSegments = [];
    private CutOcclusionIndex[] cutOcclusion = [];
    /// <summary>
    /// Entries are keyed weakly by Mesh, so a cached index disappears once its mesh is no longer
    /// referenced anywhere else.
    /// </summary>
    private readonly ConditionalWeakTable<Mesh, CutOcclusionIndex> cutOcclusionCache = [];
    private bool darkTheme = true;
    private int travelScreenLayer = -1;
    private readonly System.Windows.Shapes.Path[] travelShadows = new System.Windows.Shapes.Path[3];
    private readonly System.Windows.Shapes.Path[] travelLines = new System.Windows.Shapes.Path[3];
    private bool colorCleanupProtect = true;
    private bool colorCleanupAutomatic = true;
    private readonly Stack<WorkspaceProject> undo = new();
    private readonly Stack<WorkspaceProject> redo = new();
    private uint[] palette = [0x7DB546, 0x202020, 0xF2F2F2, 0xD84135, 0x347BC9, 0xEBC443, 0x985B38, 0xA765C8];
    /// <summary>
    /// Yaw and pitch are in radians. The constructor's Fit call overwrites target and distance, so
    /// only these two starting angles survive into the first view.
    /// </summary>
    private double yaw = -1.1;
    private double pitch = 0.65;
    private double distance = 700;
    private Point3D target = new(210, 210, 0);

    /// <summary>
    /// Both follow the current selection: mesh is null and filename is empty when nothing is
    /// selected.
    /// </summary>
    private Mesh? mesh => SelectedObject?.Mesh;
    private string filename => SelectedObject?.Name ?? "";

    /// <summary>
    /// Falls back to the first default profile when the combo box has no selection, so callers
    /// never get null.
    /// </summary>
    private PrinterProfile Profile => Printer.SelectedItem as PrinterProfile ?? Profiles.Defaults[0];

    /// <summary>
    /// The camera is assigned before Fit because Fit ends in UpdateCamera, which writes to it. The
    /// ItemsSource is set before SelectedIndex so that index 0 exists. Restoring saved printer and
    /// view settings waits for Loaded, after the window's controls are fully built.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ApplyTheme(true);
        View.Camera = camera;
        // One grey ambient light plus two directional lights: a white key light pointing down
        // (negative Z) and a grey fill pointing up, so the undersides of models are not black.
        scene.Children.Add(new AmbientLight(Color.FromRgb(115, 115, 115)));
        scene.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -2, -3)));
        scene.Children.Add(new DirectionalLight(Color.FromRgb(115, 115, 115), new Vector3D(1, 2, 1)));
        scene.Children.Add(bed);
        scene.Children.Add(objects);
        scene.Children.Add(selectionOverlay);
        scene.Children.Add(wandOverlay);
        View.Children.Add(new ModelVisual3D { Content = scene });
        Printer.ItemsSource = configuredProfiles;
        Printer.SelectedIndex = 0;
        SyncQuickPrinter();
        RefreshPalette();
        Fit();
        SetRotateTool(false);
        Loaded += (_, _) =>
        {
            RestorePrinterSettings();
            RestoreViewSettings();
            UpdateLanguageButton();
            UiLanguage.Apply(this);
        };
    }

    private void LanguageSwitch_Click(object sender, RoutedEventArgs e)
    {
        UiLanguage.Toggle();
        UpdateLanguageButton();
    }

    private void UpdateLanguageButton() =>
        LanguageSwitch.Content = UiLanguage.English ? "EN → DE" : "DE → EN";

    /// <summary>
    /// Freezing geometry, material and model makes them unchangeable and lets WPF render them
    /// without change tracking. The caller's MeshGeometry3D is frozen in place and cannot be edited
    /// afterwards. The same material on the back faces keeps triangles visible when seen from
    /// behind, for example from under the bed.
    /// </summary>
    private static GeometryModel3D Shape(MeshGeometry3D g, Color c)
    {
        g.Freeze();
        var material = new DiffuseMaterial(new SolidColorBrush(c));
        material.Freeze();
        var model = new GeometryModel3D(g, material) { BackMaterial = material };
        model.Freeze();
        return model;
    }

    private void UpdateCamera()
    {
        // Spherical coordinates with Z up, always of unit length. With yaw -1.1 and pitch 0.65
        // this gives about (0.361, -0.709, 0.605), so at distance 700 the camera sits near target
        // + (253, -497, 424).
        var direction = new Vector3D(Math.Cos(pitch) * Math.Cos(yaw), Math.Cos(pitch) * Math.Sin(yaw), Math.Sin(pitch));
        camera.Position = target + direction * distance;
        camera.LookDirection = -direction;
        camera.UpDirection = new Vector3D(0, 0, 1);
        camera.NearPlaneDistance = 0.1;
        camera.FarPlaneDistance = 100000;
        // The bed is rebuilt only when the camera crosses the Z = 0 plane, not on every orbit
        // step.
        bool isBelow = camera.Position.Z < 0;
        if (below != isBelow)
        {
            below = isBelow;
            UpdateBed();
        }
        // Frame handles and the travel overlay are drawn in screen space, so they must be
        // recomputed after every camera change.
        RefreshFrameHandles();
        RefreshTravelScreen();
        // Once startup restore is done, camera moves are stored shortly after the last change.
        if (internalSettingsTimer != null) RestartInternalSettingsTimer();
    }

    private void Fit()
    {
        if (items.Count > 0)
        {
            var (min, max) = SceneBounds();
            var center = (min + max) / 2;
            target = new Point3D(center.X, center.Y, center.Z);
            // The view distance is 2.2 times the scene's bounding-box diagonal, at least 20; for
            // example, a 100 × 100 × 50 box has a diagonal of 150, which gives a distance of 330.
            distance = Math.Max(20, (max - min).Length() * 2.2);
        }
        else
        {
            // With an empty bed the camera aims at the plate centre; for a 220 × 220 profile that
            // is (110, 110, 0) at distance 374.
            target = new Point3D(Profile.Width / 2f, Profile.Depth / 2f, 0);
            distance = Math.Max(Profile.Width, Profile.Depth) * 1.7;
        }
        UpdateCamera();
    }

    private void Printer_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (View is null || Printer.SelectedItem is null) return;
        // A running FDM preview is left only when the newly chosen profile differs from the one
        // that was sliced.
        if (fdmPreviewActive && slicedProfile != Profile) ExitFdmPreview();
        ExitResinPreparation();
        // The view is refitted only on an empty bed, so placed models keep the user's current
        // camera.
        if (items.Count == 0) Fit();
        UpdateBed();
        Describe();
        SwitchProfileLan();
        UpdatePrinterTechnology();
    }

    private void Describe()
    {
        // Warnings and tool fields are refreshed before the null check, so they update even when
        // no model is selected.
        RefreshBuildVolumeWarnings();
        RefreshToolValues();
        if (mesh is null)
        {
            ObjectInfo.Text = "Kein Modell geladen";
            return;
        }
        // Sizes come from the selected mesh only, while the count shows all objects on the bed.
        var (min, max) = mesh.Bounds();
        var size = max - min;
        bool fits = BedPlacement.Fits((min, max), Profile);
        ObjectInfo.Text = $"{filename} · {items.Count} Objekt(e)\n\n{size.X:F2} × {size.Y:F2} × {size.Z:F2} mm\n{mesh.Faces.Length:N0} Dreiecke\n{mesh.Vertices.Length:N0} Eckpunkte\n\n{(fits ? "Im Bauraum" : "Achtung: außerhalb des Bauraums · verkleinern oder verschieben")}"
            + BoundsWarningSuffix();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // ReadLocalValue returns only a locally set value, so "is false" matches a button that
        // code explicitly disabled, not one disabled by a style or by inheritance.
        if (busy
            || ReadAceButton.ReadLocalValue(IsEnabledProperty) is false
            || DiscoverPrintersButton.ReadLocalValue(IsEnabledProperty) is false)
        {
            // Clearing the approval makes a later close attempt ask again.
            projectCloseApproved = false;
            e.Cancel = true;
            return;
        }
        if (!projectCloseApproved)
        {
            // A confirmation is already open, so a repeated close request is simply swallowed.
            if (projectClosePending)
            {
                e.Cancel = true;
                return;
            }
            if (HasUnsavedWorkspaceChanges())
            {
                e.Cancel = true;
                RequestProjectClose();
                return;
            }
        }
        // Other Closing handlers run here and may still cancel. Settings are saved only when no
        // one cancelled; otherwise the approval is reset so it is not reused.
        base.OnClosing(e);
        if (!e.Cancel)
        {
            internalSettingsTimer?.Stop();
            SaveViewSettings();
            SavePrinterSettings();
            return;
        }
        projectCloseApproved = false;
    }

    protected override void OnClosed(EventArgs e)
    {
        ClearResinJob();
        // The compute backend is disposed only when nothing is running; otherwise only the closing
        // flag is set, and the backend is not disposed here.
        if (!busy) compute.Dispose();
        else closing = true;
        base.OnClosed(e);
    }

    private void Fit_Click(object s, RoutedEventArgs e) => Fit();

    private void Bottom_Click(object s, RoutedEventArgs e)
    {
        // Just above -π/2 (about -1.571); looking exactly straight up would make the look
        // direction parallel to the (0, 0, 1) up vector, leaving the camera's roll undefined.
        pitch = -1.48;
        UpdateCamera();
    }

    private void Remove_Click(object s, RoutedEventArgs e)
    {
        if (busy) return;
        RemoveSelected();
    }

    private void View_Wheel(object s, MouseWheelEventArgs e)
    {
        // While a rotation ring is active the wheel does nothing, and marking the event handled
        // keeps it from scrolling anything else.
        if (activeRotationRing.HasValue)
        {
            e.Handled = true;
            return;
        }
        // Each 120-unit notch multiplies the distance by 0.85: one notch forward takes 700 to 595,
        // one notch back takes 700 to about 824, and the result always stays within 2 to 20000.
        distance = Math.Clamp(distance * Math.Pow(0.85, e.Delta / 120.0), 2, 20000);
        UpdateCamera();
    }

    private async void Copy_Click(object s, RoutedEventArgs e)
    {
        if (busy || SelectedObject is not SceneObject o) return;
        await RunEdit(async () =>
        {
            var old = Snapshot();
            // Every object's bounds, including the source object's, count as occupied, so the copy
            // is placed clear of all of them with a gap of 3.
            var occupied = items.Select(i => i.Mesh.Bounds()).ToArray();
            // Throws when no free spot exists, before anything is added to the scene or the lists.
            var placed = BedPlacement.TryPlace(o.Mesh, Profile, occupied, 3f)
                ?? throw new InvalidOperationException("Nicht genügend Platz.");
            // The copy keeps the source's colors and orientation; only the mesh position differs.
            var copy = await CreateObject(new ProjectObject(o.Name + " (Kopie)", placed, o.Colors, o.Orientation));
            items.Add(copy);
            objects.Children.Add(copy.Visual);
            ObjectList.Items.Add(copy);
            ObjectList.SelectedItem = copy;
            Remember(old);
            Describe();
        });
    }

    private async void Arrange_Click(object s, RoutedEventArgs e)
    {
        if (busy || items.Count == 0) return;
        await RunEdit(async () =>
        {
            var old = Snapshot();
            // Profile reads the Printer combo box, a UI control, so it is captured here on the UI
            // thread before the work moves to Task.Run.
            var profile = Profile;
            var meshes = await Task.Run(() =>
                MeshEditing.Arrange(old.Objects.Select(o => o.Mesh), profile));
            await Restore(old with
            {
                Objects = old.Objects.Select((o, i) => o with { Mesh = meshes[i] }).ToArray()
            });
            Remember(old);
            Fit();
        });
    }

    private void SizeMode_Click(object sender, RoutedEventArgs e) => SetWorkspaceTool(1);
    private void PaintTool_Click(object sender, RoutedEventArgs e) => SetWorkspaceTool(workspaceTool == 3 ? 0 : 3);

    /// <summary>
    /// Modes index the panels array: 0 move, 1 size, 2 rotate, 3 paint, 4 cut; any other value
    /// hides every panel. Paint is turned into move for resin printers before the busy check, and
    /// requests are ignored during a job or a pointer drag.
    /// </summary>
    private void SetWorkspaceTool(int mode)
    {
        if (mode == 3 && Profile.Technology == PrintTechnology.Resin) mode = 0;
        if (busy || pointerAction != PointerAction.None) return;
        ExitResinPreparation();
        ClearWand();
        workspaceTool = mode;
        rotateTool = mode == 2;
        PaintMode.IsChecked = mode == 3;
        StackPanel[] panels = [MovePanel, SizePanel, RotatePanel, PaintPanel, CutPanel];
        for (int i = 0; i < panels.Length; i++) panels[i].Visibility = i == mode ? Visibility.Visible : Visibility.Collapsed;
        BrushCanvas.Children.Clear();
        UpdateModeColors();
        RefreshFrameHandles();
        RefreshToolValues();
        RefreshCutPlane();
    }

    private void RefreshToolValues()
    {
        static string F(float v) => v.ToString("F2", CultureInfo.CurrentCulture);
        // Returns while the text boxes are not yet created, or when nothing is selected.
        if (PosX is null || SelectedObject is not SceneObject o) return;
        var (min, max) = o.Mesh.Bounds(); var size = max - min;
        // Position fields show the bounding-box minimum corner, not the centre.
        PosX.Text = F(min.X); PosY.Text = F(min.Y); PosZ.Text = F(min.Z);
        DimX.Text = F(size.X); DimY.Text = F(size.Y); DimZ.Text = F(size.Z);
        ShowRotation(o.Orientation);
        // 100 means "no uniform scale", which lets ApplyToolValues fall back to the per-axis
        // sizes.
        ScalePercent.Text = "100";
    }

    private async void ApplyToolValues_Click(object s, RoutedEventArgs e)
    {
        if (busy || SelectedObject is not SceneObject o) return;
        await RunEdit(async () =>
        {
            var (min, max) = o.Mesh.Bounds(); 
            var size = max - min;
            var move = Vector3.Zero; 
            var rotation = Vector3.Zero; 
            var scale = Vector3.One;
            Mesh next;
            // float.Parse throws on text that is not a number in the current culture, which ends
            // the edit before any change.
            float F(TextBox t) => float.Parse(t.Text, CultureInfo.CurrentCulture);
            if (workspaceTool == 0)
            {
                // The entered values are the desired minimum corner, so the difference from the
                // current minimum is the translation.
                move = new Vector3(F(PosX), F(PosY), F(PosZ)) - min;
            }
            else if (workspaceTool == 2)
            {
                var desired = ObjectOrientation.FromDegrees(new Vector3(F(RotX), F(RotY), F(RotZ)));
                var delta = ObjectOrientation.Delta(o.Orientation, desired);
                // Only the difference from the current orientation is applied, and the result is
                // set back on the bed; the desired orientation is stored with the object, and this
                // branch returns without the shared transform below.
                var rotated = await Task.Run(() => MeshEditing.OnBed(MeshEditing.TransformMatrix(o.Mesh, Vector3.Zero, delta)));
                await ReplaceSelected(rotated, o.Colors, desired); RefreshToolValues(); return;
            }
            else if (workspaceTool == 1)
            {
                float uniform = F(ScalePercent);
                if (MathF.Abs(uniform - 100) > 0.001f) scale = new Vector3(uniform / 100);
                else
                {
                    // The 0.0001 floor avoids dividing by zero on an axis of zero thickness.
                    scale = new Vector3(F(DimX) / MathF.Max(size.X, 0.0001f), F(DimY) / MathF.Max(size.Y, 0.0001f), F(DimZ) / MathF.Max(size.Z, 0.0001f));
                    if (KeepRatio.IsChecked == true)
                    {
                        // Picks the factor farthest from 1: with (1.0, 1.5, 0.8), 1.5 differs by
                        // 0.5, so all three axes scale by 1.5.
                        float strongest = new[] { scale.X, scale.Y, scale.Z }.OrderByDescending(x => MathF.Abs(x - 1)).First();
                        scale = new Vector3(strongest);
                    }
                }
                // Half the size change on each axis; for example, a 40-wide object scaled by 1.5
                // grows by 20, so move.X is 10.
                move = (size * scale - size) / 2;
                // Objects already wider or deeper than the bed get no offset on that axis.
                if (size.X > Profile.Width) move.X = 0;
                if (size.Y > Profile.Depth) move.Y = 0;
            }
            else return;
            next = await Task.Run(() => MeshEditing.Transform(o.Mesh, move, rotation, scale));
            await ReplaceSelected(next, o.Colors); RefreshToolValues();
        });
    }

    private void ShowRotation(Quaternion q)
    {
        var degrees = ObjectOrientation.Degrees(q);
        RotX.Text = degrees.X.ToString("F1", CultureInfo.CurrentCulture);
        RotY.Text = degrees.Y.ToString("F1", CultureInfo.CurrentCulture);
        RotZ.Text = degrees.Z.ToString("F1", CultureInfo.CurrentCulture);
    }

    private void BrushLeave(object s, System.Windows.Input.MouseEventArgs e)
    {
        BrushCanvas.Children.Clear();
        ClearResinSupportGhost();
    }

    private void UpdateBrushCursor(Point p)
    {
        BrushCanvas.Children.Clear();
        if (resinPreparing)
        {
            UpdateResinSupportCursor(p);
            return;
        }
        if (workspaceTool != 3) return;
        if (PlanePaintTool.IsChecked == true)
        {
            DrawPlanePaintCursor(p);
            return;
        }
        if (BrushTool.IsChecked != true) return;
        var hit = PickObject(p);
        if (hit.Object == null) return;
        var direction = camera.LookDirection; direction.Normalize();
        double depth = Vector3D.DotProduct(hit.Point - camera.Position, direction);
        if (depth <= camera.NearPlaneDistance) return;
        // Converts BrushRadius into screen pixels at the hit depth, using WPF's horizontal field
        // of view. With a 45° view, a width of 1000 and a depth of 500, one world unit is 1000 /
        // (2 · 0.414 · 500) ≈ 2.41 px, so a value of 5 gives about 12 px.
        double diameter = BrushRadius.Value * View.ActualWidth / (2 * Math.Tan(camera.FieldOfView * Math.PI / 360) * depth);
        if (!double.IsFinite(diameter)) return;
        // Keeps the circle at least 2 px wide so it stays visible when far away.
        diameter = Math.Max(2, diameter);
        var circle = new Ellipse { Width = diameter, Height = diameter, Stroke = Brushes.White, StrokeThickness = 1.5, Fill = Brushes.Transparent };
        Canvas.SetLeft(circle, p.X - diameter / 2); Canvas.SetTop(circle, p.Y - diameter / 2);
        BrushCanvas.Children.Add(circle);
    }

    private async void PaintRegion(SceneObject o, Point3D p, int a, int b, int c)
    {
        // Tool priority is plane paint, then magic wand, then surface or fill painting; the
        // triangle indices a, b and c name the clicked face for the wand and the region tools.
        if (PlanePaintTool.IsChecked == true)
        {
            await PaintPlaneAsync(o, (float)p.Z);
            return;
        }
        if (WandTool.IsChecked == true)
        {
            StartWand(o, a, b, c); return;
        }
        // Mode 0 means surface painting; any other choice gives 1.
        int mode = SurfaceTool.IsChecked == true ? 0 : 1;
        float angle = (float)PaintAngle.Value;
        bool curved = FollowCurves.IsChecked == true;
        // All tool settings are read from the controls here on the UI thread, before RunEdit runs
        // the paint.
        float radius = (float)FillExtent.Value; byte slot = (byte)SelectedSlot;
        var point = new Vector3((float)p.X, (float)p.Y, (float)p.Z);
        await RunEdit(() => ApplyRegionTool(o, point, slot, mode, angle, a, b, c, curved, radius));
    }
}
