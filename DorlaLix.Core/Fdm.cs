/*
 * Immutable records describe a sliced FDM print from the outside in: an FdmJob owns its layers,
 * and each layer owns the paths printed at it. A path pairs its XY vertices with parallel
 * per-point and per-segment arrays that are read by the same index. The job's Settings supplies
 * fallbacks such as the nozzle width for paths without their own. A change means building a new
 * record, for example with a with expression.
 */
using System.Buffers;
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>
/// One printable 2D path inside a layer.
/// Points are 2D path vertices (X,Y), with PointZ carrying the corresponding
/// height for each point so layers can self-contain their own exact Z values.
/// PointZ[i] is the height at Points[i].
/// SegmentSpeeds[i] carries the slicer-style speed for the segment Points[i] ->
/// Points[i + 1].
/// SegmentSeconds[i] carries the planned duration for Points[i] -> Points[i + 1].
/// BridgeSegments[i] marks whether Points[i] -> Points[i + 1] is a support-node bridge
/// span. OverhangSegments[i] marks whether that segment is an exposed overhang
/// shell. These extra markings let the FDM layer path be reused for trajectory,
/// calibration, and evaluation without losing the distinction between perimeter
/// support contour, generated bridge spans, and exposed overhang walls.
/// Width is the nominal extrusion width requested for this path. It defaults to
/// the printer nozzle width so generated simple prints retain the previous
/// behaviour, while calibration tower contours can preserve their measured
/// no-pressure-advance width.
/// </summary>
public sealed record FdmPath(Vector2[] Points, FdmPathKind Kind, int Slot = -1)
{
    public double Width { get; init; }

    /// <summary>
    /// Any Width of zero or less falls back to settings.Nozzle, including the default 0 when Width
    /// is never set, while a path with Width 0.5 returns 0.5 whatever the nozzle is.
    /// </summary>
    public double EffectiveWidth(PrintSettings settings)
        => Width > 0 ? Width : settings.Nozzle;

    /// <summary>
    /// These arrays have no initializer, so each stays null unless the builder sets it, and for n
    /// points the per-segment arrays describe n - 1 segments.
    /// </summary>
    public float[] PointZ { get; init; }

    public bool[] BridgeSegments { get; init; }

    public bool[] OverhangSegments { get; init; }

    public float[] SegmentSpeeds { get; init; }

    public float[] SegmentSeconds { get; init; }
}

/// <summary>
/// Record equality compares the Paths array by reference, so layers with equal contents in separate
/// arrays are not equal.
/// </summary>
public sealed record FdmLayer(double Z, double Height, FdmPath[] Paths)
{
    /// <summary>
    /// Real slicer Z found for this layer-like contour, when the source model
    /// knew it. Sparse objects can have tiny ring spacing while their contour
    /// samples must still remember whether they came from, for example, 1.4mm
    /// or 2.0mm. Null preserves the old behavior for synthetic/test layers.
    /// </summary>
    public double? SampleZ { get; init; }

    public int PlannedFanPercent { get; init; }

    public int PlannedNozzleTemp { get; init; }

    public int CalibrationStage { get; init; } = -1;

    public int CalibrationSpeed { get; init; } = 0;

    public float MinPlannedSpeed { get; init; }

    public float MaxPlannedSpeed { get; init; }
}

public sealed record FdmJob(
    FdmLayer[] Layers,
    PrintSettings Settings,
    string[] Warnings,
    double FilamentMm = 0,
    double MotionSeconds = 0,
    bool Complete = false)
{
    /// <summary>
    /// True requested slicing speed for motion-target workflows.
    /// Null when the job was sliced from normal project settings.
    /// </summary>
    public int? RequestedSpeed { get; init; }

    /// <summary>
    /// Each report is null unless one is attached, so readers must check for null first.
    /// </summary>
    public FdmSupportReport? SupportReport { get; init; }

    public FdmTowerReport? TowerReport { get; init; }

    public FdmBridgeReport? BridgeReport { get; init; }

    public FdmCalibrationRecipe? Calibration { get; init; }

    public FdmRouteReport? RouteReport { get; init; }

    public FdmMotionReport? MotionReport { get; init; }
}
