/*
 * A drain hole drilled through a hollowed resin model: Surface is the picked point on the outer
 * skin, Start and End are the ends of the drilled axis, and Diameter is the hole's width in mm.
 */
using System.Numerics;

namespace DorlaLix.Core;

public sealed record ResinDrainHole(Vector3 Surface, Vector3 Start, Vector3 End, double Diameter);
