/*
 * Brush stroke samples (surface point, normal, seed face, stroke break) and the painting result
 * with its mesh, colour bytes and statistics.
 */
using System.Numerics;

namespace DorlaLix.Core;

public readonly record struct SmoothBrushSample(Vector3 Point, Vector3 Normal, int SeedFace, bool BreakBefore = false);

public sealed record SmoothBrushResult(
    Mesh Mesh,
    byte[] Colors,
    int[] RootFaces,
    Vector3[] VertexNormals,
    int PaintedFaces,
    float TargetEdge,
    bool ResolutionLimited);
