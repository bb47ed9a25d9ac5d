/*
 * Rejects saved resin print preparations whose version, entry counts or per-entry values fall
 * outside fixed bounds, throwing InvalidDataException. Header and counts are checked first, then
 * columns, drain holes and braces, so the first failing group decides the message.
 */
namespace DorlaLix.Core;

public sealed record ResinProjectPreparation(
	int Version, ResinSupportColumn[] Columns, ResinDrainHole[] DrainHoles, ResinSupportBrace[] Braces,
	bool Edited)
{
	public void Validate()
	{
		if (Version != 1 ||
			Columns is null ||
			DrainHoles is null ||
			Braces is null ||
			Columns.Length > 3000 ||
			DrainHoles.Length > 64 ||
			Braces.Length > 6000)
			throw new InvalidDataException("Ungültige oder unbekannte Resin-Druckvorbereitung.");
		// Two columns must not share an (X, Y) position; the Distinct count falls below the array
		// length when they do.
		if (Columns.Any(c =>
				c is null ||
				c.X < 0 ||
				c.Y < 0 ||
				c.Top < 0 ||
				!double.IsFinite(c.Diameter) ||
				c.Diameter < 0 ||
				c.Diameter > 3) ||
			Columns.Select(c => (c.X, c.Y)).Distinct().Count() != Columns.Length)
			throw new InvalidDataException("Ungültige gespeicherte Stützen.");
		// A NaN or infinite component makes the squared length non-finite. Start and end must
		// differ so the hole has a direction.
		if (DrainHoles.Any(h =>
				h is null ||
				!float.IsFinite(h.Surface.LengthSquared()) ||
				!float.IsFinite(h.Start.LengthSquared()) ||
				!float.IsFinite(h.End.LengthSquared()) ||
				System.Numerics.Vector3.DistanceSquared(h.Start, h.End) < 1e-8 ||
				!double.IsFinite(h.Diameter) ||
				h.Diameter < 1 ||
				h.Diameter > 8))
			throw new InvalidDataException("Ungültige gespeicherte Entleerungsöffnungen.");
		if (Braces.Any(b =>
				b is null ||
				b.From is null ||
				b.To is null ||
				b.First < 0 ||
				b.Last <= b.First ||
				!double.IsFinite(b.Diameter) ||
				b.Diameter < .4 ||
				b.Diameter > 3))
			throw new InvalidDataException("Ungültige gespeicherte Querstreben.");
	}
}
