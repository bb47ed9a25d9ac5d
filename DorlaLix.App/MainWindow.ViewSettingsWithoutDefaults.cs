/*
 * Declares, inside the window's partial class, one immutable positional record that gathers every
 * persisted window, camera, tool and preview setting into a single value.
 */
using Microsoft.Win32;
using DorlaLix.Core;
using OpenTK.Wpf;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using MPoint = System.Windows.Point;
using MRectangle = System.Windows.Shapes.Rectangle;
using MZipArchive = System.IO.Compression.ZipArchive;
using MZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using MZipFile = System.IO.Compression.ZipFile;

namespace DorlaLix.App
{
public partial class MainWindow : Window
{
    /// <summary>
    /// As a positional record it gets value equality and init-only properties, and its constructor
    /// binds arguments by position, so inserting a parameter mid-list shifts every later argument.
    /// The members marked with ? can hold null as a state of its own, apart from false or zero,
    /// while the plain bool and double members always carry a value.
    /// </summary>
    private sealed record ViewSettings(double Left, double Top, double Width, double Height, bool Maximized, double Yaw, double Pitch, double Distance, double X, double Y, double Z, bool Rotate, bool? DarkTheme, bool AlwaysImportColors, double? BrushDiameter, double? AngleLimit, double? WandStrength, double? Extent, bool? FollowRound, string PaintTool, double? ColorCleanupSize, bool? ColorCleanupProtect, bool? ColorCleanupAutomatic, bool? Gpu, bool? KeepProportions, bool? AllLayers, bool? ShowInfill, bool? ShowSupports, bool? FilamentColors, bool? SpeedColors, bool? BridgeColors, bool? TravelPaths, double? PlaneThickness);
}
}
