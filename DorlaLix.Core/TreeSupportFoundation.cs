/*
 * Plans support bases as sets of circles. It builds rings and fill chords for a single circle,
 * groups overlapping circles, and traces the exact outline and scanline fill of their union. A
 * Backing check confirms that lines to be printed rest on earlier lines without bridging further
 * than MaxBridge. All spacings derive from the nozzle width, so the outline, the fill and the
 * checks stay consistent with each other.
 */
using System.Numerics;

namespace DorlaLix.Core;

// Planung der Unterbauung einer blockierten Traglinie. Die Verbindung eines Astes zur
// Kontur ist kein Überhang; jede Basis trägt dagegen mindestens eine ganze Wandbahn:
// einen lückenlosen Außenring plus die für ihren Radius notwendige Anzahl Parallelbahnen.
public static class TreeSupportFoundation
{
    public readonly record struct Disk(Vector2 Center, float Radius);

    /// <summary>
    /// Longest allowed gap between supported points: 24 nozzle widths, capped at 12. A nozzle of
    /// 0.4 gives 9.6, and 0.6 gives 12.
    /// </summary>
    public static float MaxBridge(float nozzle) => Math.Min(12f, 24f * nozzle);

    public static LayerSegment[] Ring(Vector2 p, float r, float nozzle)
    {
        // The side count keeps each edge near 0.45 nozzle and is clamped to 16 through 128. For
        // example, r 2 with nozzle 0.4 gives ceil(12.57 / 0.18) = 70 sides. The last edge closes
        // back to the first point.
        var sides = Math.Clamp((int)MathF.Ceiling(2 * MathF.PI * r / (nozzle * 0.45f)), 16, 128);
        var pts = new Vector2[sides];
        for (var i = 0; i < sides; i++)
        {
            var a = 2 * MathF.PI * i / sides;
            pts[i] = p + r * new Vector2(MathF.Cos(a), MathF.Sin(a));
        }
        return pts.Select((a, i) => new LayerSegment(a, pts[(i + 1) % sides])).ToArray();
    }
    public static LayerSegment[] Chords(Vector2 p, float r, float nozzle)
    {
        var step = nozzle * 0.8f;
        // Rows sit at multiples of 0.8 nozzle around the centre, and each is kept only if its
        // half-width reaches 0.12 nozzle. For example, r 1 with nozzle 0.4 gives step 0.32, n 3,
        // and seven rows up to y ±0.96, all of which are kept.
        var n = (int)MathF.Floor(r / step);
        var chords = new List<LayerSegment>();
        for (var i = -n; i <= n; i++)
        {
            var y = i * step;
            var dx = MathF.Sqrt(Math.Max(0f, r * r - y * y));
            if (dx >= nozzle * 0.12f) chords.Add(new LayerSegment(p + new Vector2(-dx, y), p + new Vector2(dx, y)));
        }
        return chords.ToArray();
    }

    // Berührende Basen gehören zur selben Traglast.
    public static int[][] Groups(Disk[] disks, CancellationToken ct = default)
    {
        // Union-find with path halving over all pairs. Only strictly overlapping circles join, so
        // exactly tangent ones stay apart. Groups come out in order of their lowest member, and
        // each lists its indices in ascending order.
        var parent = Enumerable.Range(0, disks.Length).ToArray();
        int Find(int i) { for (; parent[i] != i; i = parent[i]) parent[i] = parent[parent[i]]; return i; }
        for (var i = 0; i < disks.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            for (var j = 0; j < i; j++)
            {
                var r = disks[i].Radius + disks[j].Radius;
                if (Vector2.DistanceSquared(disks[i].Center, disks[j].Center) < r * r)
                    parent[Find(i)] = Find(j);
            }
        }
        return Enumerable.Range(0, disks.Length).GroupBy(Find).Select(g => g.ToArray()).ToArray();
    }

    // Genau berechnete Kreisvereinigung.
    private readonly record struct Interval(double A, double B);
    /// <summary>
    /// Sorts by start and folds each interval into the previous one when it begins within 1e-9 of
    /// that one's end. An empty input gives an empty list.
    /// </summary>
    private static List<Interval> Merge(List<Interval> intervals)
    {
        var output = new List<Interval>();
        foreach (var value in intervals.OrderBy(v => v.A))
        {
            if (output.Count > 0 && value.A <= output[^1].B + 1e-9)
                output[^1] = new Interval(output[^1].A, Math.Max(value.B, output[^1].B));
            else output.Add(value);
        }
        return output;
    }

    /// <summary>
    /// Emits, for every circle, the arcs that no other circle covers, as short segments. The pieces
    /// are not chained into loops. A single circle falls back to Ring, and an empty array yields no
    /// segments.
    /// </summary>
    public static LayerSegment[] UnionOutline(Disk[] disks, float nozzle,
        CancellationToken ct = default)
    {
        var output = new List<LayerSegment>();
        if (disks.Length == 1) return Ring(disks[0].Center, disks[0].Radius, nozzle);
        for (var i = 0; i < disks.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var d = disks[i];
            void Arc(double first, double last)
            {
                if (last - first < 1e-7) return;
                // The segment count keeps each piece near 0.4 nozzle of arc length.
                var n = Math.Max(1, (int)Math.Ceiling((last - first) * d.Radius / (nozzle * 0.4)));
                var previous = P(first);
                for (var k = 1; k <= n; k++)
                {
                    var next = P(first + (last - first) * k / n);
                    // Skips pieces whose endpoints round to the same float point.
                    if (previous != next) output.Add(new LayerSegment(previous, next));
                    previous = next;
                }
            }
            Vector2 P(double t)
                => d.Center + d.Radius * new Vector2((float)Math.Cos(t), (float)Math.Sin(t));
            var occluded = new List<Interval>();
            var removed = false;
            for (var j = 0; j < disks.Length; j++)
            {
                if (i == j) continue;
                var e = disks[j];
                var delta = e.Center - d.Center;
                var distance = (double)delta.Length();
                var r = (double)d.Radius;
                var r2 = (double)e.Radius;
                // For concentric circles, the larger one hides the other. Among equal circles only
                // the lowest index survives, so the shared circle is drawn once.
                if (distance < 1e-7)
                {
                    if (r2 > r + 1e-7 || (Math.Abs(r - r2) <= 1e-7 && j < i)) { removed = true; break; }
                    continue;
                }
                // In this case the circle lies inside the other and contributes nothing. If the
                // other lies inside this one, or the two are apart or tangent, nothing is hidden.
                if (distance + r <= r2 + 1e-7) { removed = true; break; }
                if (distance + r2 <= r || distance >= r + r2) continue;
                var angle = Math.Atan2(delta.Y, delta.X);
                if (angle < 0) angle += 2 * Math.PI;
                // Half-angle of the hidden arc, from the law of cosines. For example, r = r2 = 1
                // at distance 1 gives acos(0.5), so ±60° around the direction to the other centre
                // is hidden.
                var half = Math.Acos(Math.Clamp((distance * distance + r * r - r2 * r2) / (2 * distance * r), -1, 1));
                var begin = angle - half; var end = angle + half;
                // Arcs that cross 0 or 2π are split so every interval stays within 0 to 2π for
                // Merge.
                if (begin < 0) { occluded.Add(new Interval(begin + 2 * Math.PI, 2 * Math.PI)); begin = 0; }
                if (end > 2 * Math.PI) { occluded.Add(new Interval(0, end - 2 * Math.PI)); end = 2 * Math.PI; }
                occluded.Add(new Interval(begin, end));
            }
            if (removed) continue;
            // Walks the merged hidden intervals in order and draws the gaps between them, ending
            // at 2π.
            double start = 0;
            foreach (var interval in Merge(occluded))
            {
                Arc(start, interval.A);
                start = interval.B;
            }
            Arc(start, 2 * Math.PI);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Scanlines lie on a global grid at multiples of 0.8 nozzle rather than on a grid per circle.
    /// For example, nozzle 0.4 and one circle at y 0.5 with radius 1 give rows -1 to 4, which is y
    /// -0.32 to 1.28. In each row, every circle adds its chord span, overlapping spans merge, and
    /// spans under 0.24 nozzle are dropped.
    /// </summary>
    public static LayerSegment[] UnionChords(Disk[] disks, float nozzle,
        CancellationToken ct = default)
    {
        if (disks.Length == 0) return [];
        var step = nozzle * 0.8;
        var first = disks.Min(d => d.Center.Y - d.Radius);
        var last = disks.Max(d => d.Center.Y + d.Radius);
        var output = new List<LayerSegment>();
        for (var row = (long)Math.Ceiling(first / step); row * step <= last; row++)
        {
            ct.ThrowIfCancellationRequested();
            var y = row * step;
            var occupied = new List<Interval>();
            foreach (var d in disks)
            {
                var dy = y - d.Center.Y;
                var value = (double)d.Radius * d.Radius - dy * dy;
                // Rows that only touch a circle, or miss it entirely, add nothing.
                if (value <= 0) continue;
                var half = Math.Sqrt(value);
                occupied.Add(new Interval(d.Center.X - half, d.Center.X + half));
            }
            foreach (var interval in Merge(occupied))
            {
                if (interval.B - interval.A < nozzle * 0.24) continue;
                output.Add(new LayerSegment(
                    new Vector2((float)interval.A, (float)y),
                    new Vector2((float)interval.B, (float)y)));
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Spatial hash of the supporting lines, with cells one nozzle wide. Each line is entered in
    /// every cell that its box, padded by tolerance, reaches. Contains therefore only needs to
    /// check the point's own cell.
    /// </summary>
    public sealed class Backing
    {
        private readonly float cell, tolerance, nozzle;
        private (int, int) Cell(Vector2 p) => ((int)MathF.Floor(p.X / cell), (int)MathF.Floor(p.Y / cell));
        private readonly Dictionary<(int, int), List<LayerSegment>> bins = [];
        public Backing(IEnumerable<LayerSegment> lines, float nozzle, float overlap = 0.43f)
        {
            this.nozzle = nozzle;
            // Tolerance is the overlap fraction of the nozzle: 0.172 for nozzle 0.4 with the
            // default 0.43.
            cell = nozzle; tolerance = nozzle * overlap;
            foreach (var l in lines)
            {
                var min = Cell(Vector2.Min(l.A, l.B) - new Vector2(tolerance));
                var max = Cell(Vector2.Max(l.A, l.B) + new Vector2(tolerance));
                for (var y = min.Item2; y <= max.Item2; y++)
                    for (var x = min.Item1; x <= max.Item1; x++)
                        (bins.TryGetValue((x, y), out var v) ? v : bins[(x, y)] = []).Add(l);
            }
        }
        public bool Contains(Vector2 p)
        {
            if (!bins.TryGetValue(Cell(p), out var v)) return false;
            foreach (var l in v)
            {
                var d = l.B - l.A; var n = d.LengthSquared();
                var t = n > 0 ? Math.Clamp(Vector2.Dot(p - l.A, d) / n, 0f, 1f) : 0f;
                // A point counts as supported when it lies within tolerance of the nearest point
                // on some line.
                if (Vector2.DistanceSquared(p, l.A + t * d) <= tolerance * tolerance) return true;
            }
            return false;
        }
        /// <summary>
        /// Samples each line at about every 0.1 nozzle, including both ends, and fails on the first
        /// unsupported sample. An empty sequence counts as covered.
        /// </summary>
        public bool Covers(IEnumerable<LayerSegment> lines, CancellationToken ct = default)
        {
            foreach (var l in lines)
            {
                ct.ThrowIfCancellationRequested();
                var samples = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(l.A, l.B) / (nozzle * 0.1f)));
                for (var i = 0; i <= samples; i++)
                    if (!Contains(Vector2.Lerp(l.A, l.B, (float)i / samples))) return false;
            }
            return true;
        }
        /// <summary>
        /// Both ends must be supported. Between them, the distance from one supported sample to the
        /// next may not exceed MaxBridge. For example, nozzle 0.4 and length 10 give 250 samples of
        /// 0.04, so a gap of 241 samples (9.64) fails against 9.6. The final check requires the
        /// last sample itself to be supported.
        /// </summary>
        public bool AllowsChord(LayerSegment chord, CancellationToken ct = default)
        {
            if (!Contains(chord.A) || !Contains(chord.B)) return false;
            double length = Vector2.Distance(chord.A, chord.B);
            var samples = Math.Max(1, (int)Math.Ceiling(length / (nozzle * 0.1f)));
            var previous = 0;
            for (var i = 1; i <= samples; i++)
            {
                // Checks for cancellation only on every 256th sample.
                if ((i & 0xff) == 0) ct.ThrowIfCancellationRequested();
                if (!Contains(Vector2.Lerp(chord.A, chord.B, (float)i / samples))) continue;
                if ((i - previous) * length / samples > MaxBridge(nozzle)) return false;
                previous = i;
            }
            return previous == samples;
        }
    }
}
