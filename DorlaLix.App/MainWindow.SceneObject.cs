/*
 * Holds the window's nested data types: scene objects, printer slot views,
 * saved printer settings, a tower position and rotation handle segments. SceneObject is the only
 * one with behaviour: it builds its warning look lazily.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DorlaLix.Core;
using Quaternion = System.Numerics.Quaternion;

namespace DorlaLix.App;

public partial class MainWindow
{
    private sealed record FrameHandle(Vector3 Position, int Axes, Vector3 Anchor);

    /// <summary>
    /// Leaving out orientation gives default(Quaternion), which is all zeros rather than the
    /// identity rotation.
    /// </summary>
    private sealed class SceneObject(string name, Mesh mesh, Model3D originalVisual, byte[] colors, Quaternion orientation = default)
    {
        /// <summary>
        /// Built by BuildOutsideVisual on the first request for the outside look, then reused on
        /// every later request.
        /// </summary>
        private Model3D? warningVisual;

        public string Name { get; } = name;
        public Mesh Mesh { get; } = mesh;
        public Model3D OriginalVisual { get; } = originalVisual;
        public byte[] Colors { get; } = colors;
        public Quaternion Orientation { get; } = orientation;
        /// <summary>
        /// Computed once at construction, so reads never walk the mesh again.
        /// </summary>
        public (Vector3 Min, Vector3 Max) Bounds { get; } = mesh.Bounds();
        public bool OutsideBuildVolume { get; set; }
        /// <summary>
        /// Changes whenever OutsideBuildVolume is set, so callers must read it again to show the
        /// new look.
        /// </summary>
        public Model3D Visual => VisualFor(OutsideBuildVolume);

        public Model3D VisualFor(bool outside) => outside
            ? warningVisual ??= BuildOutsideVisual(OriginalVisual)
            : OriginalVisual;
    }

    private sealed record AceSlotView(int Index, string Name, string Detail, Brush ColorBrush, string Tooltip);
    private sealed record SavedPrinter(LanPrinter Printer, AceSlot[] Slots, uint[] AcceptedPalette);
    /// <summary>
    /// The two trailing members default to null, so settings can be created without them.
    /// </summary>
    private sealed record PrinterSettings(string Profile, string SelectedIp, SavedPrinter[] Printers,
        PrinterProfile[]? ConfiguredProfiles = null, Dictionary<string, string>? ProfileLan = null);
    private sealed record TowerXY(double X, double Y);

    private readonly partial record struct RotationSegment(int Axis, Point A, Point B, double Depth);
}
