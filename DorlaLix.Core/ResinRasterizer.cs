/*
 * Fills each object's closed outline segments into per-row exposure spans on the printer's pixel
 * grid using an even-odd scanline rule, then compares two such masks to count unsupported pixels.
 * TryRasterize records where edges cross row centers and pairs the sorted crossings into spans,
 * and Merge normalises each row. Failures return a null mask with a message, and Rasterize turns
 * that into an exception.
 */
namespace DorlaLix.Core;

public readonly record struct ResinSpan(int Start, int End);

public sealed record ResinRasterMask(int Width, int Height, ResinSpan[][] Rows)
{
	/// <summary>
	/// Summing as long keeps large screens from overflowing int.
	/// </summary>
	public long Pixels => Rows.Sum(row => row.Sum(span => (long)span.End - span.Start));
}

public sealed record ResinRasterResult(
	ResinRasterMask Mask, string? Error, int? ModelIndex = null, bool NeedsRepair = false);

public static class ResinRasterizer
{
	/// <summary>
	/// Sorts the caller's list in place, drops empty spans and joins overlapping or touching ones,
	/// so [0,3),[3,5),[7,9) become [0,5),[7,9).
	/// </summary>
	static ResinSpan[] Merge(List<ResinSpan> list)
	{
		if (list.Count == 0)
			return [];
		list.Sort((a, b) => a.Start.CompareTo(b.Start));
		List<ResinSpan> merged = [];
		foreach (var span in list)
			if (span.End > span.Start)
			{
				if (merged.Count != 0 && span.Start <= merged[^1].End)
					merged[^1] = merged[^1] with { End = Math.Max(merged[^1].End, span.End) };
				else
					merged.Add(span);
			}
		return merged.ToArray();
	}

	public static ResinRasterMask Rasterize(
		IEnumerable<LayerSegment[]> objects, PrinterProfile profile,
		CancellationToken ct = default)
	{
		var result = TryRasterize(objects, profile, ct);
		return result.Mask ??
			throw new InvalidOperationException(
				result.Error ?? "Resin: Rasterisierung fehlgeschlagen.");
	}

	public static ResinRasterResult TryRasterize(
		IEnumerable<LayerSegment[]> objects, PrinterProfile profile,
		CancellationToken ct = default)
	{
		var screen = profile.ResinScreen;
		if (screen.Validate() is { } screenError)
			return new(null, screenError);
		int width = screen.PixelsX, height = screen.PixelsY;
		// Gives the first pixel whose center lies at or beyond value. An edge from 2.3 to 4.5
		// therefore covers rows 2 and 3, and a vertex shared by two edges is counted only once.
		static int Center(double value, int max) =>
			Math.Clamp((int)Math.Ceiling(value - .5), 0, max);
		// Scales coordinates from profile Width and Depth to pixels and flips Y so that larger Y
		// lands on lower rows, then applies the screen mirror flags.
		System.Numerics.Vector2 Pixel(System.Numerics.Vector2 f)
		{
			double x = f.X / profile.Width * width,
				y = height - f.Y / profile.Depth * height;
			return new System.Numerics.Vector2(
				(float)(screen.MirrorX ? width - x : x),
				(float)(screen.MirrorY ? height - y : y));
		}
		var rows = new List<ResinSpan>[height];
		long work = 0;
		int objectIndex = -1;
		foreach (var segments in objects)
		{
			objectIndex++;
			var crossings = new List<double>[height];
			foreach (var s in segments)
			{
				ct.ThrowIfCancellationRequested();
				var a = Pixel(s.A);
				var b = Pixel(s.B);
				// Horizontal edges cross no row center and would divide by zero below.
				if (a.Y == b.Y)
					continue;
				int first = Center(Math.Min(a.Y, b.Y), height);
				int last = Center(Math.Max(a.Y, b.Y), height);
				// The budget is shared by all objects, and the error reports the object that
				// exceeded it.
				if ((work += last - first) > 20_000_000)
					return new(null, "Resin: Rasterbudget überschritten.", objectIndex);
				for (int y = first; y < last; y++)
				{
					double x = a.X + (y + .5 - a.Y) / (b.Y - a.Y) * (b.X - a.X);
					(crossings[y] ??= []).Add(x);
				}
			}
			for (int y = 0; y < height; y++)
			{
				if ((y & 127) == 0)
					ct.ThrowIfCancellationRequested();
				if (crossings[y] is not { } values)
					continue;
				values.Sort();
				// An odd count means an outline is open on this row, so crossings cannot be paired
				// into inside spans.
				if (values.Count % 2 != 0)
					return new(null,
						"Resin: offene Schnittkontur, keine eindeutige Belichtungsmaske. Objekt reparieren.",
						objectIndex, NeedsRepair: true);
				for (int i = 0; i < values.Count; i += 2)
				{
					int x0 = Center(values[i], width);
					int x1 = Center(values[i + 1], width);
					if (x1 > x0)
						(rows[y] ??= []).Add(new(x0, x1));
				}
			}
		}
		var result = rows.Select(row => row == null ? [] : Merge(row)).ToArray();
		return new(new ResinRasterMask(width, height, result), null);
	}

	public static long Unsupported(ResinRasterMask current, ResinRasterMask previous,
		CancellationToken ct)
	{
		long missing = 0;
		for (int y = 0; y < current.Height; y++)
		{
			if ((y & 127) == 0)
				ct.ThrowIfCancellationRequested();
			if (current.Rows[y].Length == 0)
				continue;
			// Support comes from the lower layer's spans on rows y-1 to y+1, each widened by one
			// pixel per side and clamped to the screen.
			List<ResinSpan> neighborhood = [];
			for (int ny = Math.Max(0, y - 1);
				ny <= Math.Min(current.Height - 1, y + 1);
				ny++)
				foreach (var span in previous.Rows[ny])
					neighborhood.Add(new(Math.Max(0, span.Start - 1),
						Math.Min(current.Width, span.End + 1)));
			var allowed = Merge(neighborhood);
			int j = 0;
			foreach (var span in current.Rows[y])
			{
				long uncovered = span.End - span.Start;
				// Current spans are ascending, so j only moves forward. For example, span [10,20)
				// against allowed [5,12) and [15,30) leaves 10-2-5 = 3 pixels uncovered.
				while (j < allowed.Length && allowed[j].End <= span.Start)
					j++;
				for (int i = j; i < allowed.Length && allowed[i].Start < span.End; i++)
					uncovered -= Math.Max(0,
						Math.Min(span.End, allowed[i].End) -
						Math.Max(span.Start, allowed[i].Start));
				missing += uncovered;
			}
		}
		return missing;
	}
}
