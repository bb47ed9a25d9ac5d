/*
 * Turns 3D cut-contour points into screen pixels with a pinhole projection and clips each
 * projected segment to a slightly enlarged viewport with a parametric edge test. It keeps a point
 * only if no occluder blocks the ray from the view origin, then draws the visible geometry as one
 * rounded stroke on the overlay canvas. Alongside these are a single half-plane polygon clipper,
 * an overlay sync that keeps the longest shared prefix of models, and 2D miter and cap-fan helpers
 * for offset geometry. It also builds colour-coded drag handles and parses text boxes in the
 * current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using DorlaLix.Core;
using Color = System.Windows.Media.Color;
using Path = System.Windows.Shapes.Path;
using Vector = System.Windows.Vector;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built once by CreateOutsideMaterial and shared by every window instance.
    /// </summary>
    private static readonly Material outsideBuildMaterial = CreateOutsideMaterial();

    /// <summary>
    /// Five stops ordered blue, cyan, green, yellow, red.
    /// </summary>
    private static readonly Color[] FdmSpeedStops = new Color[]
    {
        Color.FromRgb(40, 92, 255),
        Color.FromRgb(0, 216, 216),
        Color.FromRgb(80, 208, 64),
        Color.FromRgb(255, 212, 42),
        Color.FromRgb(240, 48, 37)
    };

    /// <summary>
    /// 36 indices make 12 triangles, two per face of a box over corners 0–7, with 0–3 forming one
    /// end quad and 4–7 the other.
    /// </summary>
    private static readonly int[] BarIndices = new int[]
    {
        4, 5, 6, 4, 6, 7,
        0, 2, 1, 0, 3, 2,
        0, 1, 5, 0, 5, 4,
        1, 2, 6, 1, 6, 5,
        2, 3, 7, 2, 7, 6,
        3, 0, 4, 3, 4, 7
    };

    private Point ProjectCutPoint(Point3D p, ref CutView view)
    {
        // Centre plus X·focal/Z, with Y flipped because screen y grows downward; e.g. width 800,
        // focal 500, X 1, Z 5 gives x 500. Z must be nonzero.
        return new Point(view.width * 0.5 + p.X * view.focal / p.Z, view.height * 0.5 - p.Y * view.focal / p.Z);
    }

    private bool ClipSegmentToScreen(Point start, Point end, out double lo, out double hi, ref CutView view)
    {
        // Liang–Barsky style clipping: the parameter range starts as the whole segment [0,1] and
        // each edge test narrows it.
        ClipRange range;
        Vector delta = end - start;
        range.low = 0.0;
        range.high = 1.0;
        // The window reaches 2 pixels past every side, from -2 to width+2. The && chain stops at
        // the first edge that empties the range, so lo and hi are only meaningful when this
        // returns true.
        bool inside = ClipEdge(0.0 - delta.X, start.X + 2.0, ref range) && ClipEdge(delta.X, view.width + 2.0 - start.X, ref range) && ClipEdge(0.0 - delta.Y, start.Y + 2.0, ref range) && ClipEdge(delta.Y, view.height + 2.0 - start.Y, ref range);
        lo = range.low;
        hi = range.high;
        return inside;
    }

    private static bool ClipEdge(double p, double q, ref ClipRange range)
    {
        // A near-zero p means the segment runs parallel to this edge, so it is kept only if its
        // start is on the inner side and the range is left unchanged.
        if (Math.Abs(p) < 1E-12)
        {
            return q >= 0.0;
        }
        double ratio = q / p;
        // Negative p means the segment enters across this edge, so the lower bound rises; e.g.
        // start.X -10 and delta.X 20 give ratio 0.4, the point at x = -2.
        if (p < 0.0)
        {
            range.low = Math.Max(range.low, ratio);
        }
        else
        {
            range.high = Math.Min(range.high, ratio);
        }
        return range.low <= range.high;
    }

    private bool IsCutPointVisible(Vector3 p, double depth, int face, ref CutView view)
    {
        Vector3 delta = p - view.origin3;
        float distance = delta.Length();
        // A point at the origin or a non-finite distance has no usable ray direction, so it counts
        // as hidden.
        if (distance < 1E-06f || !float.IsFinite(distance))
        {
            return false;
        }
        Vector3 direction = delta / distance;
        // Scales at 4e-6 per unit of distance, clamped to 0.001–0.02; e.g. distance 1000 gives
        // 0.004. The ray limit handed on is shortened by this amount.
        float bias = Math.Clamp(distance * 4E-06f, 0.001f, 0.02f);
        // E.g. near 0.1, distance 10 and depth 5 give 0.2.
        float rayBlend = (float)(view.near * distance / depth);
        for (int i = 0; i < cutOcclusion.Length; i++)
        {
            // Only the first occluder receives the face index; every other one gets -1.
            if (cutOcclusion[i].Occludes(view.origin3, direction, rayBlend, distance - bias, (i == 0) ? face : (-1)))
            {
                return false;
            }
        }
        return true;
    }

    private void AddCutStroke(Color color, double thickness, ref CutView view)
    {
        SolidColorBrush solidColorBrush = new SolidColorBrush(color);
        // Freezing makes the brush unmodifiable, so WPF can share it without change tracking.
        solidColorBrush.Freeze();
        UIElementCollection children = cutScreen.Children;
        // Not hit-testable, so the overlay never takes mouse input away from what lies beneath it.
        Path path = new Path
        {
            Data = view.visible,
            Stretch = Stretch.None,
            Stroke = solidColorBrush,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false
        };
        children.Add(path);
    }

    /// <summary>
    /// One Sutherland–Hodgman pass against a single half-plane where side ≥ 0 counts as inside. The
    /// index wraps modulo the count, so the closing edge is tested too. Empty input returns an
    /// empty list.
    /// </summary>
    internal static List<Point> ClipPolygon(List<Point> points, Func<Point, double> side)
    {
        List<Point> list = new List<Point>();
        if (points.Count == 0)
        {
            return list;
        }
        for (int i = 0; i < points.Count; i++)
        {
            Point point = points[i];
            Point next = points[(i + 1) % points.Count];
            double sideCurrent = side(point);
            double sideNext = side(next);
            bool currentInside = sideCurrent >= 0.0;
            bool nextInside = sideNext >= 0.0;
            if (currentInside)
            {
                list.Add(point);
            }
            if (currentInside != nextInside)
            {
                // t = sc/(sc−sn); e.g. sides 2 and -1 give t = 2/3. The denominator is never zero,
                // because one side is ≥ 0 and the other < 0.
                list.Add(point + (next - point) * (sideCurrent / (sideCurrent - sideNext)));
            }
        }
        return list;
    }

    /// <summary>
    /// Reference comparison finds the first index where the lists differ. The tail is removed from
    /// the end so indices stay valid, and the rest is appended. overlay.Children must match visible
    /// index for index; e.g. [A,B,C] to [A,D] keeps A, removes C and B, then adds D.
    /// </summary>
    internal static void SyncOverlayModels(Model3DGroup overlay, List<Model3D> visible, List<Model3D> next)
    {
        int index;
        for (index = 0; index < visible.Count && index < next.Count && visible[index] == next[index]; index++)
        {
        }
        for (int i = visible.Count - 1; i >= index; i--)
        {
            overlay.Children.RemoveAt(i);
            visible.RemoveAt(i);
        }
        for (int i = index; i < next.Count; i++)
        {
            overlay.Children.Add(next[i]);
            visible.Add(next[i]);
        }
    }

    internal static Color PathKindColor(FdmPathKind kind)
    {
        // Any kind not listed falls back to LightGray.
        return (kind) switch
        {
            FdmPathKind.Inner => Colors.Orange,
            FdmPathKind.Outer => Colors.DeepSkyBlue,
            FdmPathKind.Infill => Colors.MediumPurple,
            FdmPathKind.Skin => Colors.Gold,
            FdmPathKind.Bridge => Colors.SteelBlue,
            FdmPathKind.Support => Colors.MediumSeaGreen,
            FdmPathKind.Top => Colors.DeepPink,
            _ => Colors.LightGray,
        };
    }

    private static byte LerpByte(byte from, byte to, ref ByteBlend blend)
    {
        // E.g. 0 to 255 at t 0.5 gives 127.5, which rounds to even, 128.
        return (byte)Math.Round(from + ((to - from) * blend.t));
    }

    internal static Vector2 SafeNormalize(Vector2 v)
    {
        // Vectors shorter than 1e-8 come back as the zero vector, which MiterOffset treats as "no
        // direction".
        return v.LengthSquared() > 1E-16f ? Vector2.Normalize(v) : default;
    }

    internal static Vector2 Perpendicular(Vector2 v)
    {
        // Rotates 90° counterclockwise: (x,y) becomes (−y,x).
        return new Vector2(0f - v.Y, v.X);
    }

    /// <summary>
    /// When one direction is missing, the perpendicular of the other is used. A 180° turn makes the
    /// perpendiculars cancel, which falls back the same way.
    /// </summary>
    internal static Vector2 MiterOffset(Vector2 incoming, Vector2 outgoing)
    {
        if (incoming == default)
        {
            return Perpendicular(outgoing);
        }
        if (outgoing == default)
        {
            return Perpendicular(incoming);
        }
        Vector2 v = SafeNormalize(Perpendicular(incoming) + Perpendicular(outgoing));
        if (v == default)
        {
            return Perpendicular(outgoing);
        }
        // For unit inputs this divides by the cosine of half the turn, keeping the offset a unit
        // distance from both edges. The 0.65 floor caps its length near 1.54; e.g. (1,0) then
        // (0,1) gives length about 1.414.
        return v / Math.Max(0.65f, Vector2.Dot(v, Perpendicular(outgoing)));
    }

    /// <summary>
    /// The first direction stored for a key is kept, and later calls only raise the count, ignoring
    /// d.
    /// </summary>
    internal static void AccumulateDirection(Dictionary<(FdmPathKind, Vector2), (Vector2, int)> map, (FdmPathKind, Vector2) key, Vector2 d)
    {
        if (map.TryGetValue(key, out var entry))
        {
            map[key] = (entry.Item1, entry.Item2 + 1);
            return;
        }
        map[key] = (d, 1);
    }

    private static void AddCapTriangles(int start, bool firstCap, ref TubeCap mesh)
    {
        // Fan of sides−2 triangles around vertex start, and fewer than 3 sides adds none. firstCap
        // swaps the winding so the two caps face opposite ways; e.g. 4 sides give
        // (s,s+2,s+1),(s,s+3,s+2).
        for (int i = 1; i < mesh.sides - 1; i++)
        {
            mesh.g.TriangleIndices.Add(start);
            mesh.g.TriangleIndices.Add(start + (firstCap ? i + 1 : i));
            mesh.g.TriangleIndices.Add(start + (firstCap ? i : i + 1));
        }
    }

    internal static double ParseDouble(TextBox box)
    {
        // Throws on text that does not parse. Unlike ParseBoxValue, it does not accept thousands
        // separators.
        return double.Parse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture);
    }

    private void AddFrameHandle(Vector3 v, int axes, Vector3 anchor)
    {
        if (dragPreview is not null)
        {
            // While a drag preview exists, the handle follows the preview's transform.
            Point3D point3D = dragPreview.Transform.Transform(new Point3D(v.X, v.Y, v.Z));
            v = new Vector3((float)point3D.X, (float)point3D.Y, (float)point3D.Z);
        }
        if (ProjectHandle(v, out Point screen))
        {
            FrameHandle item = new(v, axes, anchor);
            frameHandles.Add((item, screen));
            // Axis bits 1, 2 and 4 pick red, green and blue; 7, all three bits, is gold and drawn
            // larger.
            double size = ((axes == 7) ? 10 : 8);
            Rectangle element = new Rectangle
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(axes switch
                {
                    4 => Colors.CornflowerBlue,
                    2 => Colors.LightGreen,
                    1 => Colors.IndianRed,
                    _ => Colors.Gold
                }),
                Stroke = Brushes.Black,
                StrokeThickness = 1.0
            };
            // Offsets by half the size so the square is centred on the projected point.
            Canvas.SetLeft(element, screen.X - size / 2.0);
            Canvas.SetTop(element, screen.Y - size / 2.0);
            HandleCanvas.Children.Add(element);
        }
    }

    private bool IsActiveLanProfile(PrinterProfile p)
    {
        // Matches by name alone, so profiles sharing a name all count as active.
        return p.Name == activeProfileForLan;
    }

    internal static string FormatValue(double value)
    {
        return value.ToString(CultureInfo.CurrentCulture);
    }

    internal static string FormatNumber(double value)
    {
        return value.ToString(CultureInfo.CurrentCulture);
    }

    internal static double ParseBoxValue(TextBox b)
    {
        // Default styles allow thousands separators, and invalid text throws.
        return double.Parse(b.Text, CultureInfo.CurrentCulture);
    }

    internal static void MarkCustomValue(TextBox box, bool custom)
    {
        box.BorderBrush = custom ? Brushes.DarkOrange : Brushes.Gray;
        box.BorderThickness = new Thickness(custom ? 2 : 1);
    }

    internal static double ParseTransferCell(TextBox cell, int i)
    {
        // Accepts 0–5000 inclusive and rejects NaN and infinity. i packs a pair as i/8 and i%8;
        // e.g. 19 names slots 2 and 3.
        if (!double.TryParse(cell.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || !double.IsFinite(value) || value < 0.0 || value > 5000.0)
        {
            throw new InvalidDataException($"{SlotName(i / 8)} → {SlotName(i % 8)}: 0–{5000.0:0} mm³ eingeben.");
        }

        return value;
    }

    internal static double ParseResinSetting(TextBox t)
    {
        // Only rejects unparsable or non-finite values, with no range check.
        if (!double.TryParse(t.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var result) || !double.IsFinite(result))
        {
            throw new ArgumentException("Ungültige Resin-Einstellung.");
        }

        return result;
    }

    private static void AddMenuItem(string label, RoutedEventHandler handler, ref MenuTarget context)
    {
        MenuItem menuItem = new()
        {
            Header = label
        };
        menuItem.Click += handler;
        context.menu.Items.Add(menuItem);
    }

    private Vector3D ToCameraSpace(Vector2 v, ref ViewportSize viewport, ref CameraBasis basis)
    {
        // Dot products with right, up and forward give camera-space coordinates, valid when those
        // axes are orthonormal.
        Vector3D vector3D = new Point3D(v.X, v.Y, basis.z) - camera.Position;
        return new Vector3D(Vector3D.DotProduct(vector3D, basis.right), Vector3D.DotProduct(vector3D, basis.up), Vector3D.DotProduct(vector3D, basis.forward));
    }

    private Point ProjectCameraPoint(Vector3D v, ref ViewportSize viewport, ref CameraBasis basis)
    {
        // Same pinhole formula as ProjectCutPoint, using this viewport's size and basis.focal; v.Z
        // must be nonzero.
        return new Point(viewport.w * 0.5 + v.X * basis.focal / v.Z, viewport.h * 0.5 - v.Y * basis.focal / v.Z);
    }

    private void RestartInternalSettingsTimer()
    {
        // Stop then Start restarts the interval, so each edit postpones the next tick.
        internalSettingsTimer.Stop();
        internalSettingsTimer.Start();
    }

    internal static float ParseFloat(TextBox b)
    {
        // Text beyond float range parses to infinity and is rejected here.
        if (!float.TryParse(b.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var result) || !float.IsFinite(result))
        {
            throw new ArgumentException("Ungültiger Zahlenwert.");
        }

        return result;
    }

    /// <summary>
    /// Record equality compares every field, and the trailing parameters default to null.
    /// </summary>
    private sealed record CalibrationMeasurement(
        string Printer,
        string Kind,
        int Sollwert,
        string Einheit,
        string Beobachtung,
        string Messwert,
        double Layer,
        double Nozzle,
        DateTime Zeitpunkt,
        int? NozzleTemp = null,
        int? FlowPercent = null,
        string? Feed = null,
        int? AcceptedLimit = null);

    /// <summary>
    /// The view the cut-contour helpers take by ref: pixel size, focal length, near distance, the
    /// eye in world space and the geometry the visible strokes are drawn from.
    /// </summary>
    private struct CutView { public double width, height, focal, near; public Vector3 origin3; public Geometry visible; }

    /// <summary>
    /// The parameter range [low, high] that ClipEdge narrows.
    /// </summary>
    private struct ClipRange { public double low, high; }

    /// <summary>
    /// The blend factor t (0 to 1) that LerpByte uses.
    /// </summary>
    private struct ByteBlend { public double t; }

    /// <summary>
    /// The tube mesh g a cap goes into and the number of vertices per ring.
    /// </summary>
    private struct TubeCap { public MeshGeometry3D g; public int sides; }

    /// <summary>
    /// The context menu AddMenuItem adds to.
    /// </summary>
    private struct MenuTarget { public ContextMenu menu; }

    /// <summary>
    /// Viewport size in pixels.
    /// </summary>
    private struct ViewportSize { public double w, h; }

    /// <summary>
    /// Camera basis, focal length in pixels and the Z height a 2D point is lifted to.
    /// </summary>
    private struct CameraBasis { public Vector3D right, up, forward; public double focal, z; }
}
