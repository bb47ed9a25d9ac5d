/*
 * Declares private nested record types that MainWindow keeps its data in; they carry only values
 * and hold no logic of their own.
 */
using System;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DorlaLix.Core;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
    private readonly record struct CutContourSegment(Vector3 A, Vector3 B, int Face);

    /// <summary>
    /// Splits one preview part into three Model3DGroup groups, for opaque, infill and support
    /// geometry.
    /// </summary>
    private sealed record FdmViewPart(Model3DGroup Opaque, Model3DGroup Infill, Model3DGroup Support);

    private sealed record FdmViewCache(
        FdmJob Job,
        FdmViewPart[] Layers,
        FdmViewPart[] Blocks,
        string[] Notes);

    /// <summary>
    /// SpoolIds defaults to null, and each entry is itself nullable, so a slot may lack a spool id.
    /// </summary>
    private sealed record SentMaterial(
        string Filename,
        FdmMaterialEstimate Estimate,
        uint[] Colors,
        bool Ace,
        FdmTowerReport Tower,
        Guid?[]? SpoolIds = null);

    private sealed record StoredSpoolChoice(FilamentSpool Spool, string Label);

    /// <summary>
    /// Every column but Slot is held as a string.
    /// </summary>
    private sealed record FilamentRow(
        int Slot,
        string Fach,
        string Rolle,
        string Rest,
        string Modell,
        string Infill,
        string Stuetzen,
        string Turm,
        string Spuelen,
        string Wechsel,
        string Bedarf,
        string Prognose);
}
