/*
 * Records for a whole workspace project: the printer, the colour palette, placed objects with
 * their mesh and colours, optional process and resin settings, resin preparation and tower values.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>A user-created object. <paramref name="Orientation"/> is the immutable geometric pose established
/// when the file was imported (identity for a normal upright file); it is not a new editor operation.</summary>
public sealed record ProjectObject(string Name, Mesh Mesh, byte[] Colors,
    Quaternion Orientation = default);

/// <summary>Mutable workspace captured as one serializable document. The printer profile is therefore part
/// of the project even though it is selected from the UI.</summary>
public sealed record WorkspaceProject(string Printer, uint[] Palette, ProjectObject[] Objects)
{
    /// <summary>
    /// Process, Resin, ResinProjectProfile and ResinPreparation stay null when the project does not
    /// use them.
    /// </summary>
    public PrintSettings? Process { get; init; }
    // PrintSettings/ResinPrintSettings are public immutable records. Copy the profile snapshot as well: the
    // process can be edited after an archive is written, and a later export must not reuse the newer tower.
    public ResinPrintSettings? Resin { get; init; }
    public PrinterProfile? ResinProjectProfile { get; init; }
    public ResinProjectPreparation? ResinPreparation { get; init; }
    /// <summary>
    /// Change tracking compares tower values element by element, so a new array holding the same
    /// numbers is not a change.
    /// </summary>
    public double[]? Tower { get; init; }
    /// <summary>
    /// ImportNote and IsNativeProject are not part of the change comparison.
    /// </summary>
    public string? ImportNote { get; init; }
    public bool IsNativeProject { get; init; }
}
