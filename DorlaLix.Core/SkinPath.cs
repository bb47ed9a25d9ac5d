/*
 * Holds a skin path's two end points, two face flags and two internal end flags.
 */
using System.Numerics;

namespace DorlaLix.Core;

public sealed record SkinPath(
	System.Numerics.Vector2 A,
	System.Numerics.Vector2 B,
	bool Top,
	bool Bottom)
{
	internal bool WallA { get; init; }

	internal bool WallB { get; init; }
};
