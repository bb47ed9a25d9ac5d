/*
 * Builds one layer's infill by generating candidate segments for the selected pattern and clipping
 * each one through Add against a list of masks. The first mask is the innermost wall loop. The
 * others are raw contours of the layers below and above, so infill survives only where every one
 * of those layers is solid. Scan turns one mask into sorted inside spans along a segment, and
 * Intersect narrows the running span list mask by mask. Add and the pattern loops share a sticky
 * failed flag, a work-cost counter and the output list. Once the budget or an ambiguous crossing
 * trips that flag, the whole layer is skipped with a warning.
 */
namespace DorlaLix.Core;

public static class LayerInfill
{
    /// <summary>
    /// Finds where the line from origin along unit direction crosses the closed outline and pairs
    /// the sorted crossings as inside intervals (even-odd rule). For a square from x=0 to x=10 and
    /// origin (-1,5) along (1,0) with length 12, the crossings are t=1 and t=11, giving span
    /// (1,11). An odd crossing count returns null, which callers treat as an ambiguous outline.
    /// </summary>
    private static List<Span> Scan(LayerSegment[] edges, System.Numerics.Vector2 origin, System.Numerics.Vector2 direction, double length)
    {
        var ts = new List<double>();
        foreach (var e in edges)
        {
            var a = e.A - origin; var b = e.B - origin;
            // da and db are cross products: the side of the line each endpoint lies on. An
            // endpoint exactly on the line counts as non-positive, so a vertex shared by two edges
            // is counted once.
            double da = direction.X * a.Y - direction.Y * a.X, db = direction.X * b.Y - direction.Y * b.X;
            if ((da > 0) == (db > 0)) continue;
            double ta = System.Numerics.Vector2.Dot(a, direction);
            double tb = System.Numerics.Vector2.Dot(b, direction);
            // Interpolates the distance along the line at the point where the cross product
            // reaches zero.
            ts.Add(ta - da * (tb - ta) / (db - da));
        }

        ts.Sort();
        if (ts.Count % 2 != 0) return null;
        var spans = new List<Span>();
        for (int j = 0; j < ts.Count; j += 2)
        {
            // Clamps each pair to the segment's own range [0, length] and drops slivers under
            // 1e-5.
            double a = Math.Max(0, ts[j]), b = Math.Min(length, ts[j + 1]);
            if (b - a > 1e-5) spans.Add(new Span(a, b));
        }

        return spans;
    }

    /// <summary>
    /// Two-pointer merge of two sorted, non-overlapping span lists that advances whichever span
    /// ends first. For a=[(0,4),(6,10)] and b=[(2,8)], the result is [(2,4),(6,8)].
    /// </summary>
    private static List<Span> Intersect(List<Span> a, List<Span> b)
    {
        var r = new List<Span>(); int i = 0, j = 0;
        while (i < a.Count && j < b.Count)
        {
            double s = Math.Max(a[i].A, b[j].A), e = Math.Min(a[i].B, b[j].B);
            if (e - s > 1e-5) r.Add(new Span(s, e));
            if (a[i].B < b[j].B) i++;
            else j++;
        }

        return r;
    }

    /// <summary>
    /// Returns null on cancellation or when a contour or wall builder returns null. Returns an
    /// empty result, with an optional warning, when infill is simply not produced for this layer.
    /// Layer indices are 1-based.
    /// </summary>
    public static LayerInfillResult Build(
        IReadOnlyList<Mesh> meshes, LayerSegment[] lines, int index, int total, double top,
        PrintSettings settings, CancellationToken ct = default, LayerWallResult prepared = null,
        Func<double, CancellationToken, LayerSegment[]> intersect = null, bool connectRows = false)
    {
        settings = settings.Effective();
        if (ct.IsCancellationRequested) return null;
        if (!settings.InfillEnabled || settings.Infill <= 0 || lines.Length == 0) return Skip();
        double nozzle = settings.Nozzle;
        // Builds one loop more than the wall count so the extra innermost loop can serve as the
        // infill boundary. A caller-supplied prepared result is used instead when given.
        LayerWallResult walls = prepared ?? LayerWalls.Build(lines, nozzle, settings.WallLoops + 1, ct, null, nozzle * 0.25);
        if (walls == null) return null;
        // Any wall warning except one starting with the prefix checked here makes the boundary
        // untrustworthy.
        if (walls.Warning != null && !walls.Warning.StartsWith("Abstandsbasierte"))
            return Skip("Infill ausgelassen: Innenkontur nicht sicher versetzbar.");
        // Keeps only the loop whose Index equals WallLoops, the extra innermost one. It is turned
        // into closed segments by wrapping the last point back to the first.
        var edges = walls.Paths.Where(p => p.Index == settings.WallLoops).
            SelectMany(p => p.Points.Select((a, i) => new LayerSegment(a, p.Points[(i + 1) % p.Points.Length]))).ToArray();
        if (edges.Length == 0) return Skip();
        var masks = new List<LayerSegment[]> { edges };
        // direction -1 walks EffectiveBottomSkinLayers layers down and +1 walks TopSkinMaskLayers
        // layers up. Each neighbour's contour becomes another clipping mask.
        for (int direction = -1; direction <= 1; direction += 2)
            for (int offset = 1, limit = direction < 0 ? settings.EffectiveBottomSkinLayers : settings.TopSkinMaskLayers;
                 offset <= limit; offset++)
            {
                if (ct.IsCancellationRequested) return null;
                // Computed as long so the index arithmetic cannot overflow int.
                long neighbour = index + (long)(direction * offset);
                // A neighbour outside 1..total means this layer is within the skin range of the
                // part's bottom or top, so it gets no infill at all.
                if (neighbour < 1 || neighbour > total) return Skip();
                double z = (neighbour - 1) * settings.Layer;
                // Samples the neighbour at mid-layer, halved further if top cuts the layer short.
                // With Layer 0.2 and neighbour 3, z=0.4 and cz=0.5.
                double cz = z + Math.Min(settings.Layer, top - z) * 0.5;
                LayerSegment[] neighbourLines = intersect == null
                    ? LayerContours.Intersect(meshes, cz, ct)
                    : intersect(cz, ct);
                if (neighbourLines == null) return null;
                if (neighbourLines.Length == 0) return Skip();
                // Zero loops: this only checks that the neighbour contour is unambiguous. Its
                // walls are not used.
                var neighbourWalls = LayerWalls.Build(neighbourLines, nozzle, 0, ct, null, 0);
                if (neighbourWalls == null) return null;
                if (neighbourWalls.Warning != null)
                    return Skip($"Infill ausgelassen: Nachbarschicht {neighbour}/{total}, Schnitt Z={cz:F6} mm nicht eindeutig ({neighbourWalls.Warning}).");
                masks.Add(neighbourLines);
            }
        // The pattern bounding box comes from the innermost loop, since nothing outside it can
        // survive clipping.
        double minX = edges.Min(e => Math.Min(e.A.X, e.B.X)), maxX = edges.Max(e => Math.Max(e.A.X, e.B.X));
        double minY = edges.Min(e => Math.Min(e.A.Y, e.B.Y)), maxY = edges.Max(e => Math.Max(e.A.Y, e.B.Y));
        var paths = new List<LayerSegment>();
        long cost = 0; bool failed = false;
        // Clips segment a→b by every mask and appends the surviving pieces. Returns false once
        // cancelled or failed, and callers stop their loops on that. Segments shorter than 1e-5
        // count as success without output.
        bool Add(System.Numerics.Vector2 a, System.Numerics.Vector2 b)
        {
            if (ct.IsCancellationRequested | failed) return false;
            double full = System.Numerics.Vector2.Distance(a, b);
            if (full < 1e-5) return true;
            // More than 200000 output segments marks the layer as failed.
            if (paths.Count > 200000) { failed = true; return false; }
            var d = (b - a) / (float)full;
            var spans = new List<Span> { new(0, full) };
            foreach (var edg in masks)
            {
                if (ct.IsCancellationRequested) return false;
                // Cost adds one unit per mask edge scanned. Past 50,000,000 the layer fails,
                // bounding total work.
                cost += edg.Length; if (cost > 50000000L) { failed = true; return false; }
                var local = Scan(edg, a, d, full); if (local == null) { failed = true; return false; }
                // An empty span list cannot grow again, so the remaining masks are skipped.
                spans = Intersect(spans, local); if (spans.Count == 0) break;
            }

            foreach (var s in spans) paths.Add(new LayerSegment(a + d * (float)s.A, a + d * (float)s.B));
            return true;
        }

        // Draws parallel full-width lines at the given spacing, starting 1 unit beyond the box so
        // clipping alone sets their ends. Returns false as soon as Add fails.
        bool Lines(bool vertical, double step)
        {
            double low = vertical ? minX : minY, high = vertical ? maxX : maxY;
            // First line sits on the first half-step position at or above low. For low=3.1 and
            // step=2, v=ceil(1.05)+0.5 → 2.5*2 = 5.
            for (double v = (Math.Ceiling(low / step - 0.5) + 0.5) * step; v < high; v += step)
                if (!Add(vertical ? new System.Numerics.Vector2((float)v, (float)(minY - 1)) :
                    new System.Numerics.Vector2((float)(minX - 1), (float)v),
                    vertical ? new System.Numerics.Vector2((float)v, (float)(maxY + 1)) :
                    new System.Numerics.Vector2((float)(maxX + 1), (float)v))) return false;
            return true;
        }

        double density = settings.Infill / 100.0;
        // At 100% or more the pattern is forced to straight rows.
        string shape = density >= 1 ? "Geradlinig" : settings.InfillShape;
        if (shape is "Geradlinig" or "Gitter")
        {
            // Two crossed directions at twice the spacing keep the same material as one direction.
            // With nozzle 0.4 and 20% infill, rows are 2.0 apart straight or 4.0 apart crossed.
            if (shape == "Gitter")
            {
                if (Lines(false, 2 * nozzle / density)) Lines(true, 2 * nozzle / density);
            }
            else Lines(index % 2 == 0, nozzle / density);
        }
        else if (shape == "Wabe")
        {
            // Hexagon circumradius, never below one nozzle width.
            double radius = Math.Max(nozzle, 2 * nozzle / (Math.Sqrt(3) * density));
            double rowSpacing = Math.Sqrt(3) * radius, columnSpacing = 1.5 * radius;
            // Index ranges are padded by 2 cells so hexagons overlapping the box edge are included.
            double i0 = Math.Floor(minX / columnSpacing) - 2, i1 = Math.Ceiling(maxX / columnSpacing) + 2, j0 = Math.Floor(minY / rowSpacing) - 2, j1 = Math.Ceiling(maxY / rowSpacing) + 2;
            for (double cx = i0; cx <= i1 && !failed && !ct.IsCancellationRequested; cx++)
                for (double j = j0; j <= j1 && !failed && !ct.IsCancellationRequested; j++)
                {
                    // Odd columns shift by half a row, forming the hexagonal tiling.
                    double x = cx * columnSpacing, y = (j + (((long)cx & 1) == 0 ? 0 : 0.5)) * rowSpacing;
                    // Only the three edges between angles 0 and π are drawn; the other three
                    // coincide with edges drawn by neighbouring cells.
                    for (int k = 0; k < 3; k++)
                    {
                        double a0 = k * Math.PI / 3, a1 = (k + 1) * Math.PI / 3;
                        if (!Add(P(x + radius * Math.Cos(a0), y + radius * Math.Sin(a0)), P(x + radius * Math.Cos(a1), y + radius * Math.Sin(a1)))) break;
                    }
                }
        }
        else if (shape is "Kubisch" or "Adaptiv kubisch")
        {
            double period = 3 * nozzle / density;
            // Layer mid-height drives the line offset, so the three line families shift with Z.
            double phase = (index - 0.5) * settings.Layer;
            bool adaptive = shape == "Adaptiv kubisch";
            // With nozzle 0.4 and 20% infill, period=6, threshold=max(1.2,3.3)=3.3 and
            // coarse=max(0.4,0.825)=0.825.
            double threshold = Math.Max(3 * nozzle, period * 0.55), coarse = Math.Max(nozzle, threshold / 4);
            for (int axis = 0; axis < 3 && !failed && !ct.IsCancellationRequested; axis++)
            {
                // Three families with normals 120° apart; tangent runs along each line.
                double angle = axis * 2 * Math.PI / 3; System.Numerics.Vector2 normal = P(Math.Cos(angle), Math.Sin(angle)), tangent = P(-normal.Y, normal.X);
                var corners = new[] { P(minX, minY), P(minX, maxY), P(maxX, minY), P(maxX, maxY) };
                double a0 = corners.Min(p => System.Numerics.Vector2.Dot(p, normal)), a1 = corners.Max(p => System.Numerics.Vector2.Dot(p, normal));
                // Projects the box corners onto normal and tangent to find which lines, and how
                // long, cover the box. The length is padded by one nozzle width.
                double b0 = corners.Min(p => System.Numerics.Vector2.Dot(p, tangent)) - nozzle, b1 = corners.Max(p => System.Numerics.Vector2.Dot(p, tangent)) + nozzle;
                double offset = -phase / Math.Sqrt(2), first = Math.Ceiling((a0 - offset) / period), last = Math.Floor((a1 - offset) / period);
                for (long line = (long)first; line <= last && !failed && !ct.IsCancellationRequested; line++)
                {
                    var origin = normal * (float)(offset + line * period);
                    // Even-numbered lines, and all lines in the non-adaptive pattern, are drawn
                    // whole.
                    if (!adaptive || (line & 1) == 0)
                    {
                        if (!Add(origin + tangent * (float)b0, origin + tangent * (float)b1)) break;
                        continue;
                    }
                    // In the adaptive pattern, odd lines are cut into coarse pieces. Each piece is
                    // kept only if its centre lies within threshold of the innermost wall, so the
                    // interior gets sparser lines.
                    for (double u = b0; u < b1 && !failed && !ct.IsCancellationRequested; u += coarse)
                    {
                        double v = Math.Min(b1, u + coarse);
                        var center = origin + tangent * (float)((u + v) * 0.5);
                        cost += masks[0].Length; if (cost > 50000000L) { failed = true; break; }
                        // Point-to-segment distance: project onto the edge, clamp to its ends,
                        // compare squared distance with threshold squared.
                        bool visible = masks[0].Any(e => { var ab = e.B - e.A; float div = ab.LengthSquared();
                            float t = div <= 0 ? 0 : Math.Clamp(System.Numerics.Vector2.Dot(center - e.A, ab) / div, 0, 1);
                            return System.Numerics.Vector2.DistanceSquared(center, e.A + t * ab) <= threshold * threshold; });
                        if (visible && !Add(origin + tangent * (float)u, origin + tangent * (float)v)) break;
                    }
                }
            }
        }
        else if (shape == "Blitz")
        {
            // Lightning infill is anchored to top skin, so it needs top skin layers configured.
            if (settings.EffectiveTopSkinLayers == 0) return Skip("Blitz: keine Deckschichten eingestellt.");
            // Looks ceil(6·nozzle/layer) layers up, clamped to 1..64. Nozzle 0.4 with layer 0.2
            // gives 12.
            int scan = (int)Math.Min(64, Math.Max(1, Math.Ceiling(6 * nozzle / settings.Layer)));
            int roofIndex = Math.Min(total, index + scan);
            // At the last layer there is no roof above, so nothing is built.
            if (roofIndex <= index) return Skip();
            double z = (roofIndex - 1) * settings.Layer;
            var topLines = intersect == null ? LayerContours.Intersect(meshes, z + Math.Min(settings.Layer, top - z) * 0.5, ct) : intersect(z + Math.Min(settings.Layer, top - z) * 0.5, ct);
            if (topLines == null) return null;
            // The roof layer's skin supplies the segments flagged Top that this layer's branches
            // aim at.
            var roof = LayerSkin.Build(meshes, topLines, roofIndex, total, top, settings, ct, null, intersect, false, null);
            if (roof == null) return null;
            if (roof.Warning != null) return Skip("Blitz: Deckbereich nicht eindeutig.");
            double cell = Math.Max(4 * nozzle, 2 * nozzle / density);
            var pending = new Dictionary<(long X, long Y), List<System.Numerics.Vector2>>();
            foreach (var roofPath in roof.Paths)
            {
                if (ct.IsCancellationRequested) return null;
                if (!roofPath.Top) continue;
                // Splits each top segment into pieces no longer than cell and samples their
                // midpoints.
                int pieces = Math.Max(1, (int)Math.Ceiling(System.Numerics.Vector2.Distance(roofPath.A, roofPath.B) / cell));
                for (int piece = 0; piece < pieces; piece++)
                {
                    System.Numerics.Vector2 q = System.Numerics.Vector2.Lerp(roofPath.A, roofPath.B, (piece + .5f) / pieces);
                    // Buckets samples by cell-sized grid squares, and each bucket's average
                    // becomes one anchor.
                    var key = ((long)Math.Floor(q.X / cell), (long)Math.Floor(q.Y / cell));
                    if (!pending.TryGetValue(key, out var group)) pending[key] = group = new();
                    group.Add(q);
                }
            }
            var anchors = pending.Values.Select(group => group.Aggregate(System.Numerics.Vector2.Zero, (a, b) => a + b) / group.Count).ToArray();
            // Groups anchors into 3×cell blocks. Each block's centroid is a branch point joined to
            // the nearest point on the innermost wall and then to every anchor in the block.
            foreach (var group in anchors.GroupBy(q => ((long)Math.Floor(q.X / (cell * 3)), (long)Math.Floor(q.Y / (cell * 3)))))
            {
                if (ct.IsCancellationRequested) return null;
                var samples = group.ToArray();
                var source = samples.Aggregate(System.Numerics.Vector2.Zero, (a, b) => a + b) / samples.Length;
                var bestSource = source; double bestSquared = double.PositiveInfinity;
                // Linear search for the closest point on any innermost-wall edge, counted against
                // the shared cost budget.
                foreach (var e in masks[0]) { if (++cost > 50000000L) { failed = true; break; }
                    var ab = e.B - e.A; float div = ab.LengthSquared();
                    float t = div <= 0 ? 0 : Math.Clamp(System.Numerics.Vector2.Dot(source - e.A, ab) / div, 0, 1);
                    var p = e.A + t * ab; double d = System.Numerics.Vector2.DistanceSquared(p, source);
                    if (d >= bestSquared) continue; bestSquared = d; bestSource = p; }
                if (failed) break; if (!Add(bestSource, source)) break;
                foreach (var sample in samples) if (!Add(source, sample)) break;
            }
        }
        else if (shape == "Gyroid")
        {
            // Grid step is a sixteenth of the period. With nozzle 0.4 and 20% infill, period=6 and
            // step=0.375.
            double period = Math.Max(4 * nozzle, 3 * nozzle / density), step = period / 16, omega = 2 * Math.PI / period;
            double phase = omega * ((index - 0.5) * settings.Layer), sinZ = Math.Sin(phase), cosZ = Math.Cos(phase);
            // Gyroid implicit function evaluated at this layer's mid-height phase. Its zero
            // contour is the infill line.
            double Fn(double x, double y) { x *= omega; y *= omega; return Math.Sin(x) * Math.Cos(y) + Math.Sin(y) * cosZ + sinZ * Math.Cos(x); }
            double originX = Math.Floor(minX / step) * step, originY = Math.Floor(minY / step) * step;
            double columns = Math.Ceiling((maxX - originX) / step), rows = Math.Ceiling((maxY - originY) / step);
            // Caps the marching-squares grid at 2,000,000 cells.
            if (columns * rows > 2000000) return Skip("Gyroid-Vorschau zu komplex.");
            for (double y = originY; y < maxY && !failed && !ct.IsCancellationRequested; y += step)
                for (double x = originX; x < maxX && !failed && !ct.IsCancellationRequested; x += step)
                {
                    var corners = new[] { P(x, y), P(x + step, y), P(x + step, y + step), P(x, y + step) };
                    var values = corners.Select(c => Fn(c.X, c.Y)).ToArray(); var crossings = new List<System.Numerics.Vector2>(4);
                    // Corner order is bottom-left, bottom-right, top-right, top-left, so crossing
                    // c lies on the edge leaving corner c. A crossing is recorded only where the
                    // sign changes, placed by linear interpolation.
                    for (int c = 0; c < 4; c++)
                    {
                        int k = (c + 1) % 4; if ((values[c] > 0) == (values[k] > 0)) continue;
                        crossings.Add(System.Numerics.Vector2.Lerp(corners[c], corners[k], (float)(values[c] / (values[c] - values[k]))));
                    }
                    if (crossings.Count == 2) Add(crossings[0], crossings[1]);
                    else if (crossings.Count == 4)
                    {
                        // Four crossings form a saddle, resolved by the centre value. If the
                        // centre matches corner 0, the curves cut off corners 1 and 3. Otherwise
                        // they cut off corners 0 and 2.
                        bool center = Fn(x + step * .5, y + step * .5) > 0;
                        if ((center == values[0] > 0) ? (Add(crossings[0], crossings[1]) && Add(crossings[2], crossings[3])) : (Add(crossings[0], crossings[3]) && Add(crossings[1], crossings[2]))) { }
                    }
                }
        }
        else return Skip("Füllmuster nicht unterstützt.");
        if (ct.IsCancellationRequested) return null;
        // Budget overruns and ambiguous crossings both end here, discarding any partial output.
        if (failed) return Skip("Infill-Vorschau ausgelassen: Kontur unklar oder Berechnungsbudget erreicht.");
        var result = new LayerInfillResult(paths.ToArray(), shape == "Blitz"
            ? "Blitz: vorläufige deckflächenorientierte Vorschau, noch keine schichtübergreifend geprüfte Abstützung."
            : shape == "Adaptiv kubisch" ? "Adaptiv kubisch: vorläufige wandabstandsabhängige Vorschau." : null);
        // Continuous rows are offered only for straight infill with spacing at most three nozzle
        // widths, i.e. at least one third density. The innermost loop and the neighbour masks are
        // passed on for validation.
        if (connectRows && shape == "Geradlinig" && nozzle / density <= 3 * nozzle)
        {
            var source = paths.Select(p => new FdmPath(new[] { p.A, p.B }, FdmPathKind.Infill, -1)).ToArray();
            result = result with { Continuous = FdmRowSerpentine.Build(source, index % 2 == 0, nozzle / density,
                FdmRowSerpentine.MaskValidator(edges, masks.Skip(1).ToArray(), Array.Empty<LayerSegment[]>(), ct, true, false, 2000000L),
                ct, .75, false) };
        }
        return result;
    }

    /// <summary>
    /// Empty path set with an optional warning, distinct from the null that Build returns on
    /// cancellation.
    /// </summary>
    internal static LayerInfillResult Skip(string warning = null) => new([], warning);
    internal static System.Numerics.Vector2 P(double x, double y) => new((float)x, (float)y);
    /// <summary>
    /// A start and end distance along one segment, with A below B.
    /// </summary>
    private readonly record struct Span(double A, double B);
}
