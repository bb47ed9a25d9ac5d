/*
 * Draws the print bed into the viewport as flat meshes: a base plate and a 10 mm grid only while
 * the camera is at or above the bed plane, and border strips and a front lip always. Also tracks
 * which scene items fall outside the selected printer's build volume, swaps their viewport visuals
 * when that state changes, and refuses slicing while any remain outside. Effective FDM settings
 * combine the process settings, at most one calibration recipe parsed from item names, a
 * performance-resolution pass, and a clamp of both speeds to the printer's maximum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Automation.Peers;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Interop;
using DorlaLix.Core;
using Path = System.IO.Path;
using Shapes = System.Windows.Shapes;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
    private CutContourRequest cutContourRequest;
    private int cutContourRevision;
    private bool cutContourRunning;
    private bool cutDragShift;
    private Canvas cutScreen;
    private System.Numerics.Vector3[] cutScreenCorners;
    private bool cutScreenQueued;
    private uint[] slicedPalette;
    private FdmJob fdmJob;
    private SceneObject[] slicedObjects;
    private PrinterProfile slicedProfile;
    private PrintSettings slicedSettings;
    private string slicedTowerPlacement;
    private bool fdmPreviewActive;
    private CancellationTokenSource fdmViewCancel;
    private const int FdmViewBlockSize = 16;
    private double fdmMaxSpeed;
    private FdmViewCache fdmViewCache;
    private DispatcherTimer fdmRefreshTimer;
    private DispatcherTimer fdmCameraTimer;
    private FdmMaterialEstimate filamentEstimate;
    private string filamentEstimateError;
    private FdmColorPlan fdmColorPlan;
    private string colorPlanningError;
    private double[] plannedPurgeVolumes;
    private const double DefaultDensity = 1.24;
    private bool rotateTool;
    private FrameHandle activeHandle;
    private SceneObject livePaintObject;
    private Model3D livePaintVisual;
    private Dictionary<(int, int, int), int> livePaintRoots;
    private CancellationTokenSource livePaintCts;
    private bool livePaintEnded;
    private bool livePaintCancelled;
    private PointerAction pointerAction;
    private Point startPointer;
    private SceneObject pointerObject;
    private Model3DGroup dragPreview;
    private int dragMode;
    private System.Numerics.Vector3 dragCenter;
    private System.Numerics.Vector3 dragTranslation;
    private System.Numerics.Vector3 dragRotation;
    private bool strokeBreakPending;
    private float strokeAngle;
    private float strokeRadius;
    private byte strokeSlot;
    private Point lastSample;
    private bool closing;
    private PrinterMonitorDialog printerMonitor;
    private PrinterSpeedPlan lastMonitorPlan;
    private string lastMonitorIp;
    private bool updatingQuickSupports;
    private string activeProfileForLan;
    private bool syncingProfile;
    private bool restoringPrinters;
    private bool printerSettingsReady;
    private WorkspaceProject savedWorkspace;
    private string projectPath;
    private bool projectClosePending;
    private bool projectCloseApproved;
    private GeometryModel3D towerBody;
    private DispatcherTimer towerTimer;
    private bool towerReady;
    private bool towerEnabled;
    private bool towerDragging;
    private bool towerStorageError;
    private bool towerCollision;
    private PrintSettings towerSettings;
    private PrinterProfile towerProfile;
    private string towerKey;
    private System.Numerics.Vector3 towerMouseOrigin;
    private double towerSize;
    private double towerHeight;
    private ResinSliceJob resinJob;
    private SceneObject[] resinSlicedObjects;
    private PrinterProfile resinSlicedProfile;
    private ResinPrintSettings resinSlicedSettings;
    private ResinMaskPreparation.Layout resinLayout;
    private bool resinPreparing;
    private ResinMaskPreparation.Layout resinDrainPreview;
    private ResinPickMode resinPickMode;
    private ResinSupportColumn resinSelectedSupport;
    private const int RotationRingSamples = 96;
    private RotationRingHit? activeRotationRing;
    private System.Numerics.Vector3? rotationLastVector;
    private double rotationAngle;
    private bool rotationPlaneDrag;
    private SceneObject wandObject;
    private int wandSeed;
    private bool[] wandSelection;
    private CancellationTokenSource wandCancel;
    private FdmJob travelScreenJob;
    private DispatcherTimer internalSettingsTimer;
    private bool mainWasMaximized;
    private string projectSettingsPrinter;
    private PrintSettings projectProcessSettings;
    private ResinPrintSettings projectResinSettings;
    private int workspaceTool;
    private Point last;
    private bool busy;
    private bool? below;

    /// <summary>
    /// Rebuilds every bed mesh from scratch for the current profile size, camera side and theme, so
    /// it can be called again after any of these change.
    /// </summary>
    private void UpdateBed()
    {
        bed.Children.Clear();
        double x = Profile.Width, y = Profile.Depth;
        var g = new MeshGeometry3D();

        // Appends an axis-aligned rectangle from (a,b) to (c,d) at height z as two triangles that
        // share vertices 0 and 2.
        void Quad(double a, double b, double c, double d, double z)
        {
            int i = g.Positions.Count;
            g.Positions.Add(new Point3D(a, b, z)); g.Positions.Add(new Point3D(c, b, z));
            g.Positions.Add(new Point3D(c, d, z)); g.Positions.Add(new Point3D(a, d, z));
            foreach (int o in new[] { 0, 1, 2, 0, 2, 3 })
            {
                g.TriangleIndices.Add(i + o);
            }
        }

        // With the camera below Z=0 the plate and grid are skipped entirely, and the border strips
        // then go into the still-empty first mesh.
        if (camera.Position.Z >= 0)
        {
            // Heights step up from plate (-0.12) to grid (-0.08) to border (-0.04) to lip
            // (-0.025), so no two layers are coplanar and each draws over the one beneath.
            Quad(0, 0, x, y, -0.12);
            bed.Children.Add(Shape(g, darkTheme ? Color.FromRgb(54, 65, 75) : Color.FromRgb(211, 214, 218)));
            // A fresh mesh is needed because each Shape call gets its own color, and the previous
            // mesh is already attached to the bed.
            g = new MeshGeometry3D();
            // Lines sit every 10 units including both ends, each 0.28 wide; a 220 wide bed gets 23
            // lines at 0, 10, …, 220, and the two end lines hang half outside the plate.
            for (double p = 0; p <= x; p += 10) Quad(p - 0.14, 0, p + 0.14, y, -0.08);
            for (double p = 0; p <= y; p += 10) Quad(0, p - 0.14, x, p + 0.14, -0.08);
            bed.Children.Add(Shape(g, darkTheme
                ? Color.FromRgb(78, 91, 105)
                : Color.FromRgb(168, 175, 182)));
            g = new MeshGeometry3D();
        }
        // Four 0.7 wide strips trace the bed edges; the corners overlap.
        Quad(0, 0, x, 0.7, -0.04);
        Quad(0, y - 0.7, x, y, -0.04);
        Quad(0, 0, 0.7, y, -0.04);
        Quad(x - 0.7, 0, x, y, -0.04);
        bed.Children.Add(Shape(g, darkTheme
            ? Color.FromRgb(139, 157, 173)
            : Color.FromRgb(125, 135, 145)));

        AddFrontEdge(x);
    }

    private void AddFrontEdge(double width)
    {
        var lip = new MeshGeometry3D();
        void Face(Point3D a, Point3D b, Point3D c, Point3D d)
        {
            int i = lip.Positions.Count;
            lip.Positions.Add(a); lip.Positions.Add(b); lip.Positions.Add(c); lip.Positions.Add(d);
            foreach (int o in new[] { 0, 1, 2, 0, 2, 3 }) lip.TriangleIndices.Add(i + o);
        }

        // The lip depth is 2 for ordinary beds but never more than a tenth of the bed depth, so a
        // 15 deep bed gets a 1.5 lip.
        double lipDepth = Math.Min(2, Profile.Depth / 10);
        Face(new Point3D(0, 0, -0.025), new Point3D(width, 0, -0.025), new Point3D(width, lipDepth, -0.025), new Point3D(0, lipDepth, -0.025));

        if (camera.Position.Z >= 0)
        {
            // The vertical front face, running from -2.5 up to the lip top along y=0, is drawn
            // only when viewed from above.
            Face(new Point3D(0, 0, -2.5), new Point3D(width, 0, -2.5), new Point3D(width, 0, -0.025), new Point3D(0, 0, -0.025));
        }
        bed.Children.Add(Shape(lip, darkTheme
            ? Color.FromRgb(114, 151, 181)
            : Color.FromRgb(103, 117, 132)));
    }

    /// <summary>
    /// Freezing makes the brush and material unmodifiable, so one instance can be shared by many
    /// frozen models.
    /// </summary>
    private static Material CreateOutsideMaterial()
    {
        var material = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(225, 83, 83)));
        material.Freeze();
        return material;
    }

    /// <summary>
    /// Copies a model tree, keeping each geometry and transform but painting both sides with the
    /// outside material; anything that is neither a GeometryModel3D nor a group is returned
    /// unchanged.
    /// </summary>
    private static Model3D BuildOutsideVisual(Model3D source)
    {
        if (source is GeometryModel3D geometry)
        {
            var copy = new GeometryModel3D(geometry.Geometry, outsideBuildMaterial)
            {
                BackMaterial = outsideBuildMaterial,
                Transform = geometry.Transform
            };
            // Models are frozen bottom-up, so the parent group can be frozen after its children
            // are added.
            copy.Freeze();
            return copy;
        }

        if (source is not Model3DGroup group)
        {
            return source;
        }

        var copyGroup = new Model3DGroup { Transform = group.Transform };
        foreach (Model3D child in group.Children)
        {
            copyGroup.Children.Add(BuildOutsideVisual(child));
        }
        copyGroup.Freeze();
        return copyGroup;
    }

    /// <summary>
    /// Runs only once a printer is selected, since Profile is read from that selection.
    /// </summary>
    private void RefreshBuildVolumeWarnings()
    {
        if (Printer == null || Printer.SelectedItem == null)
        {
            return;
        }
        var printer = Profile;
        // Bounded by both lists so a mismatch between items and viewport children never indexes
        // out of range.
        for (int i = 0; i < items.Count && i < objects.Children.Count; i++)
        {
            var item = items[i];
            bool outside = !DorlaLix.Core.BedPlacement.Fits(item.Bounds, printer);
            // Items whose fit state has not changed are left alone, keeping their current visual.
            if (outside == item.OutsideBuildVolume)
            {
                continue;
            }
            // The old visual is captured before the flag flips, because item.Visual is read again
            // afterwards.
            var oldVisual = item.Visual;
            item.OutsideBuildVolume = outside;
            // The viewport child is replaced only if it is still the item's previous visual, so a
            // child swapped in elsewhere is not overwritten.
            if (ReferenceEquals(objects.Children[i], oldVisual))
            {
                objects.Children[i] = item.Visual;
            }
        }
    }

    /// <summary>
    /// Returns an empty string when everything fits; two outside items give " · 2 Objekt(e)
    /// außerhalb des Bauraums (rot)". It does not refresh the visuals.
    /// </summary>
    private string BoundsWarningSuffix()
    {
        int outsideCount = items.Count(o => !DorlaLix.Core.BedPlacement.Fits(o.Bounds, Profile));
        return outsideCount == 0 ? ""
            : $" · {outsideCount} Objekt(e) außerhalb des Bauraums (rot)";
    }

    /// <summary>
    /// Returns true without touching the status line when all items fit.
    /// </summary>
    private bool CheckBuildVolumeForSlicing()
    {
        var outside = items.Where(o => !DorlaLix.Core.BedPlacement.Fits(o.Bounds, Profile)).ToArray();
        if (outside.Length == 0)
        {
            return true;
        }
        // Recolors first so the red models match the count reported in the status text.
        RefreshBuildVolumeWarnings();
        Status.Text = $"Slicen nicht möglich: {outside.Length} Objekt(e) außerhalb des Bauraums. Rote Modelle verkleinern oder verschieben.";
        return false;
    }

    /// <summary>
    /// Parses every item name as a calibration recipe; null when none matches, and an exception
    /// when more than one does.
    /// </summary>
    private FdmCalibrationRecipe? CurrentCalibration()
    {
        var requests = items.Select(o => FdmCalibrationRecipe.Parse(o.Name)).Where(r => r != null).ToArray();
        if (requests.Length > 1)
        {
            throw new InvalidOperationException("Nur ein Kalibrierturm je Druckjob.");
        }
        return requests.FirstOrDefault();
    }

    /// <summary>
    /// Any exception while computing the settings, such as two calibration towers, counts as a
    /// mismatch instead of propagating.
    /// </summary>
    private bool EffectiveSettingsMatch(PrintSettings expected)
    {
        try { return EffectiveFdmSettings() == expected; }
        catch { return false; }
    }

    private PrintSettings EffectiveFdmSettings()
    {
        var process = ReadProcessSettings();
        var calibration = CurrentCalibration();
        // Vase mode is forced only when the scene holds exactly this one item with this exact
        // name.
        if (items.Count == 1 && items[0].Name == "DorlaLix Vasentest")
        {
            process = process with { VaseMode = true };
        }
        var baseSettings = calibration is null ? process : FdmCalibration.Settings(process, calibration);
        // Performance is resolved on the calibrated settings when a tower is present, so its
        // limits reflect the tower's values.
        var performanceSettings = ResolvePerformance(baseSettings.Effective(), calibration is not null);
        // With a tower, the calibration is applied again to the raw process settings carrying over
        // only the resolved flow limit and stamp, so the tower's own parameters win over anything
        // else the performance pass changed.
        var effective = calibration is null
            ? performanceSettings
            : FdmCalibration.Settings(process with
            {
                MaxVolumetricFlow = performanceSettings.MaxVolumetricFlow,
                PerformanceStamp = performanceSettings.PerformanceStamp
            }, calibration).Effective();
        // Both speeds are capped at the printer maximum; with speed 300, travel 500 and a maximum
        // of 250, both become 250.
        return effective with
        {
            Speed = Math.Min(effective.Speed, Profile.MaxSpeed),
            TravelSpeed = Math.Min(effective.TravelSpeed, Profile.MaxSpeed)
        };
    }
}
