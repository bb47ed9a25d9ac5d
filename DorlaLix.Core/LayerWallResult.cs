/*
 * Immutable result records for a layer's wall paths; each path is closed unless set otherwise.
 */
using System.Numerics;

namespace DorlaLix.Core;

public sealed record WallPath(Vector2[] Points, int Index)
{
    public double Width { get; init; }
    public bool Closed { get; init; } = true;
}

public sealed record LayerWallResult(WallPath[] Paths, int Contours, string Warning)
{
    public string Notice { get; init; }
}
