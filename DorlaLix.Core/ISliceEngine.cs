/*
 * Declares the slicing contract: each engine reports the print technology it targets and streams a
 * mesh's layer sections one at a time at a requested layer height, taking a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;

namespace DorlaLix.Core;

/// <summary>Technology this engine targets.</summary>
public enum PrintTechnology { Fdm, Resin }

/// <summary>
/// The slicing abstraction. One implementation per print technology.
/// </summary>
public interface ISliceEngine
{
    PrintTechnology Technology { get; }

    /// <summary>Streams the layer sections of the mesh.</summary>
    IAsyncEnumerable<LayerSection> SliceAsync(
        Mesh mesh,
        float layerHeight,
        CancellationToken ct);
}

/// <summary>
/// Role assigned to a path segment during FDM path generation.
/// </summary>
public enum FdmPathKind
{
    /// <summary>
    /// Each role has an explicit number, so reordering or inserting members does not change the
    /// value stored for existing roles.
    /// </summary>
    Outer = 0,
    Inner = 1,
    Bottom = 2,
    Top = 3,
    Skin = 4,
    Infill = 5,
    Support = 6,
    Tower = 7,
    TowerPurge = 8,
    Adhesion = 9,
    Bridge = 10,
}
