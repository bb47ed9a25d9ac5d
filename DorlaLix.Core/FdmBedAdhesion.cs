/*
 * Adds closed adhesion rings to the first layer of an FdmJob. It rasterises the drawn first-layer
 * paths into a grid mask and flood-fills from the border, so that enclosed holes count as
 * footprint. A two-pass squared distance transform turns the mask into a distance field in
 * millimetres. Marching squares extracts one contour per ring offset, and each contour is
 * simplified, filtered against the bed edge, ordered and prepended to layer one. Brim rings may
 * then be stacked on later layers and linked by checked extrusion strokes. Every failure returns
 * the job marked incomplete with a blocking warning.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>First-layer Skirt/Brim: closed rings around the printed first-layer
/// footprint. A nearest-printed-cell distance field drives marching-squares
/// contours, so multi-part beds keep one closed ring per part. All rings go
/// down before the rest of the first layer. Auto mode only places a brim
/// around contact regions that need one.</summary>
public static class FdmBedAdhesion
{
    /// <summary>
    /// Hard cap on grid nodes (nx * ny). The step floor of 13.3 million area cells stays below it
    /// with some margin.
    /// </summary>
    private const int GridBudget = 14_000_000;
    /// <summary>
    /// Sentinel for cells with no seed. Transform skips any value at or above it, so outside cells
    /// never act as parabola roots.
    /// </summary>
    private const float Infinity = 1e20f;

    /// <summary>
    /// Convenience overload that takes the bed size from the printer profile.
    /// </summary>
    public static FdmJob Apply(
        FdmJob job, PrinterProfile profile, CancellationToken ct = default)
    {
        return Apply(job, profile.Width, profile.Depth, ct);
    }

    public static FdmJob Apply(
        FdmJob job, double bedWidth, double bedDepth,
        CancellationToken ct = default)
    {
        // Builds a failure result: layers stay untouched, Complete is cleared, and the same text
        // is appended twice, once plainly and once with the blocking prefix.
        FdmJob Blocked(string text) => job with
        {
            Complete = false,
            Warnings = job.Warnings.Append("Bodenhaftung: " + text)
                .Append("DRUCKSPERRE: Bodenhaftung: " + text).ToArray(),
        };
        var s = job.Settings;
        // Off mode or a job without layers returns the job unchanged, with no warning.
        if (s.AdhesionMode == "Aus" || job.Layers.Length == 0) return job;
        var first = job.Layers[0];
        // Never alter an already-present adhesion.
        if (first.Paths.Any(p => p.Kind == FdmPathKind.Adhesion)) return job;
        // Only paths with at least two points count toward the footprint, so single-point paths
        // are ignored everywhere below.
        var drawn = first.Paths.Where(p => p.Points.Length >= 2).ToArray();
        if (drawn.Length == 0) return Blocked("Keine Druckbahnen auf der ersten Schicht.");
        float w = (float)s.Nozzle;
        if (w <= 0f || !float.IsFinite(w) ||
            drawn.Any(p => p.Points.Any(
                v => !float.IsFinite(v.X) || !float.IsFinite(v.Y))))
            return Blocked("Ungültige erste Schicht.");
        // Every generated ring uses the slot of the first drawn path. With the "ACE" feed, that
        // slot must lie in 0..7.
        int slot = drawn[0].Slot;
        if (s.Feed == "ACE" && (slot < 0 || slot > 7))
            return Blocked("Erstes Filamentfach nicht bekannt; keine zusätzliche Bahn erzeugt.");
        bool autoMode = s.AdhesionMode == "Automatisch";
        bool useBrim = s.AdhesionMode == "Brim" || autoMode;
        // Rings are spaced at 90% of the nozzle width so that neighbours overlap. Example: w = 0.4
        // gives spacing 0.36, and BrimWidth 5 gives ceil(13.89) = 14 lines.
        float spacing = w * 0.9f;
        int lines = useBrim
            ? Math.Max(1, (int)Math.Ceiling(s.BrimWidth / spacing)) : s.SkirtLines;
        float gap = useBrim ? (float)s.BrimGap : (float)s.SkirtDistance;
        // Margin around the footprint that keeps the outermost ring plus two widths inside the
        // grid. Example: gap 0 with 14 lines at 0.36 and w 0.4 gives 0 + 5.04 + 0.8 = 5.84 mm.
        float extent = gap + lines * spacing + w * 2f;
        float x0 = drawn.Min(p => p.Points.Min(v => v.X)) - extent;
        float y0 = drawn.Min(p => p.Points.Min(v => v.Y)) - extent;
        float maxX = drawn.Max(p => p.Points.Max(v => v.X)) + extent;
        float maxY = drawn.Max(p => p.Points.Max(v => v.Y)) + extent;
        // Fine enough that the polygon's offset scalloping stays invisible.
        float step = w / 5f;
        double area = (double)(maxX - x0) * (maxY - y0);
        // Coarsens the step so the area never needs more than about 13.3 million cells. Example: a
        // 300 x 300 mm box gives sqrt(90000 / 13.3e6) ≈ 0.0823, which replaces w/5 = 0.08 for a
        // 0.4 nozzle.
        step = Math.Max(step, (float)Math.Sqrt(area / 13_300_000.0));
        // Rejects grids whose step would exceed w/2.8 (about 0.143 mm for a 0.4 nozzle), which
        // happens once the padded box exceeds roughly 271,000 mm² at that nozzle.
        if (step > w / 2.8f)
            return Blocked("Rasterbudget überschritten; Brim/Skirt nicht erzeugt. Modelle separat slicen.");
        // The + 1 makes both box edges grid nodes. Node (xx, yy) sits at x0 + xx*step, y0 +
        // yy*step.
        int nx = (int)Math.Ceiling((maxX - x0) / step) + 1;
        int ny = (int)Math.Ceiling((maxY - y0) / step) + 1;
        // At least 3 nodes per axis keeps the cell loops and bilinear sampling meaningful. The
        // long product cannot overflow before the budget check.
        if (nx < 3 || ny < 3 || (long)nx * ny > GridBudget)
            return Blocked("Rasterbudget überschritten; keine Haftungsbahnen.");
        int total = nx * ny;

        // Mask: 1 printed, 2 outside (reachable from the border), 0 enclosed hole.
        var mask = new byte[total];
        float radius = w * 0.5f;
        // Half-size, in nodes, of the square window scanned around each sample point.
        int reach = (int)Math.Ceiling(radius / step) + 1;
        foreach (var p in drawn)
        {
            // A node is marked printed when its distance to the segment is at most half the path's
            // effective width.
            float h = (float)p.EffectiveWidth(s) * 0.5f;
            for (int i = 1; i < p.Points.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var a = p.Points[i - 1];
                var b = p.Points[i];
                var ab = b - a;
                float segLen = ab.Length();
                float ab2 = ab.LengthSquared();
                if (!float.IsFinite(segLen))
                    return Blocked("Ungültige Bahnlänge.");
                // Samples lie at most one step apart along the segment, so consecutive windows
                // overlap and no node beside the segment is missed.
                int subdivisions = Math.Max(
                    1, (int)Math.Ceiling(segLen / step));
                for (int sub = 0; sub <= subdivisions; sub++)
                {
                    // Cancellation is polled every 4096 samples to keep the inner loop cheap.
                    if ((sub & 4095) == 0)
                        ct.ThrowIfCancellationRequested();
                    var sample = Vector2.Lerp(a, b, (float)sub / subdivisions);
                    // Index of the grid node nearest the sample, used as the window centre.
                    int cx = (int)Math.Round((sample.X - x0) / step);
                    int cy = (int)Math.Round((sample.Y - y0) / step);
                    for (int yy = Math.Max(0, cy - reach);
                         yy <= Math.Min(ny - 1, cy + reach); yy++)
                    for (int xx = Math.Max(0, cx - reach);
                         xx <= Math.Min(nx - 1, cx + reach); xx++)
                    {
                        int k = yy * nx + xx;
                        // At this stage the mask only holds 0 or 1, so already printed nodes are
                        // skipped without measuring.
                        if (mask[k] != 0) continue;
                        var q = new Vector2(x0 + xx * step, y0 + yy * step);
                        // Projects the node onto the segment, clamped to its ends. A zero-length
                        // segment measures from point a.
                        float u = ab2 > 0f
                            ? Math.Clamp(Vector2.Dot(q - a, ab) / ab2, 0f, 1f) : 0f;
                        if (Vector2.DistanceSquared(q, a + ab * u) <= h * h) mask[k] = 1;
                    }
                }
            }
        }
        // Fails when every path was too thin to cover any node.
        if (!mask.Contains((byte)1)) return Blocked("Keine rasterbare Bodenfläche.");
        // After the fill, 0 means an enclosed hole. Holes are seeded like printed cells below, so
        // no ring is placed inside them.
        FillEnclosed(mask, nx, ny, ct);
        // Auto mode passes the mask grid and the top layer's Z to the region assessment. Other
        // modes get no regions.
        var bedRegions = autoMode
            ? FdmAutoAdhesion.Assess(
                mask, nx, ny, x0, y0, step,
                job.Layers[^1].Z, ct)
            : Array.Empty<FdmAutoAdhesion.Region>();
        var brimRegions = bedRegions.Where(region => region.NeedsBrim).ToArray();
        // When auto mode finds regions but none needs a brim, only an informational warning is
        // added. No rings are placed and Complete is left as it was.
        if (autoMode && brimRegions.Length == 0 && bedRegions.Length != 0)
        {
            return job with
            {
                Warnings = job.Warnings.Append(
                    "Bodenhaftung: Automatisch · " + bedRegions.Length +
                    " ausreichend große Auflagefläche(n); kein Brim geplant. " +
                    "Geometrische Vorschau, Haftung am Gerät prüfen.").ToArray(),
            };
        }
        if (autoMode && bedRegions.Length == 0)
            return Blocked("Automatische Haftungsbewertung nicht möglich; Brim manuell wählen.");

        // Felzenszwalb-Huttenlocher squared Euclidean distance transform from
        // the printed and enclosed cells.
        var field = new float[total];
        // Seeds: printed and enclosed cells start at 0 and outside cells at Infinity, so the field
        // measures distance from the filled footprint.
        for (int i = 0; i < total; i++) field[i] = mask[i] == 2 ? Infinity : 0f;
        // Scratch arrays are sized for the longer axis and reused for every row and column. bound
        // needs one extra slot because Transform writes z[k + 1].
        var buffer = new float[Math.Max(nx, ny)];
        var output = new float[buffer.Length];
        var hull = new int[buffer.Length];
        var bound = new double[buffer.Length + 1];
        // Row pass, giving squared horizontal distances in grid units.
        for (int yy = 0; yy < ny; yy++)
        {
            ct.ThrowIfCancellationRequested();
            Array.Copy(field, yy * nx, buffer, 0, nx);
            Transform(buffer, output, nx, hull, bound);
            Array.Copy(output, 0, field, yy * nx, nx);
        }
        // The column pass completes the 2D squared distance, and sqrt * step converts it to mm.
        // Example: a node 3 cells across and 4 up from its nearest seed gives 9, then 9 + 16 = 25,
        // then 5 * 0.08 = 0.4 mm.
        for (int xx = 0; xx < nx; xx++)
        {
            ct.ThrowIfCancellationRequested();
            for (int yy = 0; yy < ny; yy++) buffer[yy] = field[yy * nx + xx];
            Transform(buffer, output, ny, hull, bound);
            for (int yy = 0; yy < ny; yy++)
                field[yy * nx + xx] = MathF.Sqrt(output[yy]) * step;
        }

        var rings = new List<FdmPath>();
        int blockedByBed = 0;
        long points = 0;
        for (int line = 0; line < lines; line++)
        {
            ct.ThrowIfCancellationRequested();
            float offset = gap + w * 0.5f + line * spacing
                - (useBrim ? step * 0.35f : 0f);
            foreach (var contour in Contours(
                field, nx, ny, x0, y0, step, offset, ct))
            {
                // Loops that simplify to fewer than four points, meaning three distinct points
                // plus the closing point, are dropped.
                var loop = Simplify(contour, step * 0.5f, ct);
                if (loop.Length < 4) continue;
                // In auto mode, a loop survives only if some region that needs a brim accepts it.
                if (autoMode && !brimRegions.Any(region => region.Meets(loop)))
                    continue;
                // The unsimplified contour is tested, with the bed origin at 0,0. Any point within
                // nozzle radius of an edge drops the whole ring and counts it as blocked.
                bool offBed = contour.Any(point =>
                    point.X < radius || point.Y < radius
                    || point.X > bedWidth - radius
                    || point.Y > bedDepth - radius);
                if (offBed) { blockedByBed++; continue; }
                points += loop.Length;
                // Caps the total number of ring points across all rings.
                if (points > 1_000_000)
                    return Blocked("Bahn-Budget überschritten; keine Haftungsbahnen.");
                rings.Add(new FdmPath(
                    loop, FdmPathKind.Adhesion, slot));
            }
        }
        string mode = autoMode
            ? "Automatisch (" + brimRegions.Length + "/" + bedRegions.Length +
                " Auflageflächen mit Brim)"
            : useBrim ? "Brim" : "Skirt";
        // Zero rings is a blocking failure. The message depends on whether bed edges caused it.
        if (rings.Count == 0)
            return Blocked(blockedByBed > 0
                ? mode + " passt nicht vollständig auf die Druckplatte. Modell(e) weiter nach innen verschieben."
                : mode + " konnte nicht aus geschlossenen Konturen erzeugt werden.");
        // Order the rings from the start of the first printed path.
        var ordered = GroupRings(rings.ToArray(), drawn[0].Points[0], ct);
        // A copy of the layer array is modified, so the caller's job keeps its original array.
        var layers = (FdmLayer[])job.Layers.Clone();
        layers[0] = first with
        {
            Paths = ordered.Concat(first.Paths).ToArray(),
        };
        // All rings go down before the rest of the layer. Optimisation links
        // adjacent rings with checked extrusion strokes instead of travels.
        var layerBrim = (1, 0);
        if (useBrim && !s.VaseMode && s.BrimLayers > 1)
            layerBrim = FdmBrimStack.Apply(
                layers, ordered, s.BrimLayers, s, ct);
        int adhesionRoutes = 0, adhesionChecks = 0;
        double adhesionExtra = 0;
        // Linking runs only for brims outside vase mode and calibration jobs, and only when travel
        // optimisation is on.
        if (useBrim && !s.VaseMode && job.Calibration == null && s.OptimizeTravel)
        {
            // Link endpoints accepted on the current layer. The next layer may only reuse links
            // that ClearLinks allows from this set.
            var below = new HashSet<(Vector2, Vector2)>();
            // Samples the straight stroke every quarter step. It rejects the stroke near the bed
            // edge, outside the grid's interior cells, or where the footprint is closer than
            // minimum.
            bool Clears(Vector2 a, Vector2 b)
            {
                int samples = Math.Max(
                    1, (int)Math.Ceiling(Vector2.Distance(a, b) / (step * 0.25f)));
                // Example: gap 0, w 0.4, step 0.08 gives minimum 0.2 - 0.068 = 0.132 mm. The 0.85
                // step slack absorbs the grid error, and the value is floored at zero.
                float minimum = Math.Max(0f, gap + w * 0.5f - step * 0.85f);
                for (int n = 0; n <= samples; n++)
                {
                    var spot = Vector2.Lerp(a, b, (float)n / samples);
                    if (spot.X < radius || spot.Y < radius
                        || spot.X > bedWidth - radius || spot.Y > bedDepth - radius)
                        return false;
                    float gx = (spot.X - x0) / step;
                    float gy = (spot.Y - y0) / step;
                    int ix = (int)Math.Floor(gx);
                    int iy = (int)Math.Floor(gy);
                    // ix + 1 and iy + 1 must exist because the bilinear sample reads the cell's
                    // four corners.
                    if (ix < 0 || iy < 0 || ix + 1 >= nx || iy + 1 >= ny)
                        return false;
                    float fx = gx - ix;
                    float fy = gy - iy;
                    int cell = iy * nx + ix;
                    // Bilinear interpolation of the distance field between the four surrounding
                    // nodes.
                    float distance =
                        (1f - fy) * ((1f - fx) * field[cell] + fx * field[cell + 1])
                        + fy * ((1f - fx) * field[cell + nx] + fx * field[cell + nx + 1]);
                    if (distance < minimum) return false;
                }
                return true;
            }
            bool LinkBelow(Vector2 a, Vector2 b)
            {
                if (!Clears(a, b)) return false;
                below.Add((a, b));
                return true;
            }
            var routed = FdmAdhesionRoute.Connect(
                ordered, w, LinkBelow, ct,
                out adhesionRoutes, out adhesionExtra);
            // Layer one is rebuilt from the untouched first layer, with the routed rings in place
            // of the ordered ones.
            layers[0] = first with
            {
                Paths = routed.Concat(first.Paths).ToArray(),
            };
            // Walks the upper brim layers and stops as soon as a layer accepted no links.
            for (int index = 1; index < layerBrim.Item1 && below.Count > 0;
                 index++)
            {
                var layer = layers[index];
                // Adhesion rings are taken as the leading run of adhesion paths in each upper
                // layer.
                var oldRings = layer.Paths
                    .TakeWhile(p => p.Kind == FdmPathKind.Adhesion).ToArray();
                var allowed = FdmBrimStack.ClearLinks(
                    layer, below, w, ct);
                var nextBelow =
                    new HashSet<(Vector2, Vector2)>();
                // A link is accepted only as an exact endpoint pair that ClearLinks allowed.
                // Accepted pairs seed the next layer.
                bool LinkClear(Vector2 a, Vector2 b)
                {
                    if (!allowed.Contains((a, b))) return false;
                    nextBelow.Add((a, b));
                    return true;
                }
                var connectedRings = FdmAdhesionRoute.Connect(
                    oldRings, w, LinkClear, ct,
                    out int upperChecks, out double upperExtra);
                adhesionChecks += upperChecks;
                adhesionExtra += upperExtra;
                layers[index] = layer with
                {
                    Paths = connectedRings.Concat(
                        layer.Paths.Skip(oldRings.Length)).ToArray(),
                };
                below = nextBelow;
            }
        }
        string blocked = blockedByBed > 0
            ? " " + blockedByBed + " Ringe am Druckbettrand ausgelassen; für volle Haftungsbreite bitte Modelle neu platzieren."
            : "";
        var warnings = job.Warnings.Append(
            $"Bodenhaftung: {mode}, {rings.Count} geschlossene Bahnen auf " +
            $"Schicht 1, {layerBrim.Item1} Haftungsschicht(en), " +
            $"{gap:F2} mm Abstand.{blocked} Geometrische Vorschau, " +
            "nicht druckvalidiert.");
        if (adhesionRoutes > 0)
            warnings = warnings.Append(
                $"Brim-Route: {adhesionRoutes} benachbarte Ringe mit kurzen geprüften Extrusionsübergängen verbunden ({ordered.Length - adhesionRoutes} statt {ordered.Length} Anfahrten in Schicht 1); {adhesionChecks} weitere geprüfte Übergänge oben, insgesamt {adhesionExtra:F2} mm zusätzliche Extrusion.");
        if (layerBrim.Item2 > 0)
            warnings = warnings.Append(
                $"Bodenhaftung: {layerBrim.Item2} obere Brim-Ringe wegen Modellnähe oder Prüfgrenze ausgelassen; erste Schicht bleibt erhalten.");
        if (useBrim && s.VaseMode && s.BrimLayers > 1)
            warnings = warnings.Append(
                "Bodenhaftung: Vasenmodus verwendet eine Haftungsschicht, damit die Z-Spirale ununterbrochen bleibt.");
        if (blockedByBed > 0)
            warnings = warnings.Append(
                "DRUCKSPERRE: Bodenhaftung: " + blockedByBed +
                    " " + mode + "-Ringe liegen am Druckbettrand. " +
                    "Modelle weiter nach innen verschieben.");
        // A job with any ring dropped at the bed edge stays incomplete, even though the other
        // rings were added.
        return job with
        {
            Layers = layers,
            Complete = job.Complete && blockedByBed == 0,
            Warnings = warnings.ToArray(),
        };
    }

    public static FdmPath[] GroupRings(
        FdmPath[] rings, Vector2 destination,
        CancellationToken ct = default)
        => FdmAdhesionRoute.Order(rings, destination, ct);

    /// <summary>Ramer-Douglas-Peucker on a closed ring; tolerance below the
    /// grid step removes the marching-squares stair-stepping. Implemented with
    /// an explicit work stack instead of recursion.</summary>
    private static Vector2[] Simplify(
        Vector2[] ring, float tolerance, CancellationToken ct)
    {
        // Rings under five points are returned as they are.
        if (ring.Length < 5) return ring;
        // The closed ring is split at its middle because the first and last points coincide, which
        // would make a single chord from 0 to last degenerate.
        int last = ring.Length - 1, half = last / 2;
        var keep = new bool[ring.Length];
        keep[0] = keep[half] = keep[last] = true;
        var rangeStack = new Stack<(int A, int B)>();
        rangeStack.Push((0, half));
        rangeStack.Push((half, last));
        float tolerance2 = tolerance * tolerance;
        while (rangeStack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (first, stop) = rangeStack.Pop();
            if (stop - first < 2) continue;
            var ab = ring[stop] - ring[first];
            float ab2 = ab.LengthSquared();
            int far = -1;
            // Starting farDist at tolerance² means a point only splits a range when it lies beyond
            // the tolerance.
            float farDist = tolerance2;
            for (int i = first + 1; i < stop; i++)
            {
                if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
                float u = ab2 > 0
                    ? Math.Clamp(Vector2.Dot(ring[i] - ring[first], ab) / ab2, 0f, 1f)
                    : 0f;
                float dist = Vector2.DistanceSquared(
                    ring[i], ring[first] + ab * u);
                if (dist > farDist) { farDist = dist; far = i; }
            }
            if (far < 0) continue;
            keep[far] = true;
            rangeStack.Push((first, far));
            rangeStack.Push((far, stop));
        }
        var kept = ring.Where((_, i) => keep[i]).ToArray();
        // If simplification leaves fewer than four points, the original ring is returned instead.
        return kept.Length >= 4 ? kept : ring;
    }

    /// <summary>Mark the background connected to the border (becomes 2); what
    /// is left at 0 is a fully enclosed hole.</summary>
    private static void FillEnclosed(byte[] mask, int nx, int ny, CancellationToken ct)
    {
        // Each cell enters the queue at most once, because Add accepts only 0 and sets it to 2
        // immediately, so a queue of mask length suffices.
        var queue = new int[mask.Length];
        int head = 0, tail = 0;
        void Add(int i) { if (mask[i] == 0) { mask[i] = 2; queue[tail++] = i; } }
        for (int xx = 0; xx < nx; xx++)
            { Add(xx); Add((ny - 1) * nx + xx); }
        for (int yy = 0; yy < ny; yy++)
            { Add(yy * nx); Add(yy * nx + nx - 1); }
        while (head < tail)
        {
            if ((head & 4095) == 0) ct.ThrowIfCancellationRequested();
            int k = queue[head++];
            int xx = k % nx;
            // The fill is four-connected, so background touching the outside only diagonally stays
            // enclosed.
            if (xx > 0) Add(k - 1);
            if (xx < nx - 1) Add(k + 1);
            if (k >= nx) Add(k - nx);
            if (k < mask.Length - nx) Add(k + nx);
        }
    }

    /// <summary>Felzenszwalb–Huttenlocher 1D squared Euclidean distance
    /// transform. f = per-sample seed cost, g = output (not aliased with f).</summary>
    private static void Transform(float[] f, float[] g, int n, int[] v, double[] z)
    {
        // Builds the lower envelope of parabolas rooted at seeded samples. v holds root indices,
        // and z holds the boundaries where each parabola takes over.
        int k = -1;
        for (int q = 0; q < n; q++)
        {
            // Unseeded samples never become roots. A row without seeds leaves k at -1 and fills
            // the output with Infinity.
            if (f[q] >= Infinity) continue;
            double s = double.NegativeInfinity;
            for (; k >= 0; k--)
            {
                int r = v[k];
                // Abscissa where the parabolas of q and r intersect. Parabolas whose takeover
                // point is not past their left boundary are popped.
                s = (f[q] + (double)q * q - f[r] - (double)r * r) / (2.0 * (q - r));
                if (s > z[k]) break;
            }
            k++;
            v[k] = q;
            z[k] = k == 0 ? double.NegativeInfinity : s;
            z[k + 1] = double.PositiveInfinity;
        }
        if (k < 0) { Array.Fill(g, Infinity, 0, n); return; }
        int j = 0;
        for (int q = 0; q < n; q++)
        {
            while (j < k && z[j + 1] < q) j++;
            double d = q - v[j];
            g[q] = (float)(d * d + f[v[j]]);
        }
    }

    /// <summary>Marching squares with interpolated vertices shared per grid
    /// edge, so neighbouring cells connect exactly and chain into closed loops.</summary>
    private static IEnumerable<Vector2[]> Contours(
        float[] field, int nx, int ny, float x0, float y0,
        float step, float iso, CancellationToken ct)
    {
        // Crossing vertices are keyed by their sorted corner pair, so the two cells sharing a grid
        // edge get the same vertex id.
        var vertices = new Dictionary<(int, int), int>();
        var points = new List<Vector2>();
        var adj = new List<List<int>>();
        // Reused across cells; only the first two or four slots are read.
        var crossed = new int[4];
        int Point(int a, int b)
        {
            if (a > b) (a, b) = (b, a);
            if (vertices.TryGetValue((a, b), out int existing)) return existing;
            float fa = field[a] - iso, fb = field[b] - iso;
            // Linear interpolation along the edge. Example: values 0.3 and -0.1 relative to iso
            // give u = 0.75. The clamp keeps the point on the edge.
            float u = Math.Clamp(fa / (fa - fb), 0f, 1f);
            var pa = new Vector2(x0 + (a % nx) * step, y0 + (a / nx) * step);
            var pb = new Vector2(x0 + (b % nx) * step, y0 + (b / nx) * step);
            int id = points.Count;
            points.Add(Vector2.Lerp(pa, pb, u));
            vertices.Add((a, b), id);
            adj.Add(new List<int>());
            return id;
        }
        void Link(int a, int b)
        {
            if (a == b) return;
            adj[a].Add(b);
            adj[b].Add(a);
        }
        var corner = new int[4];
        for (int yy = 0; yy < ny - 1; yy++)
        {
            ct.ThrowIfCancellationRequested();
            for (int xx = 0; xx < nx - 1; xx++)
            {
                // Corners run around the cell: (x,y), (x+1,y), (x+1,y+1), (x,y+1). Edge s joins
                // corner s to corner s+1, so the crossing count is always 0, 2 or 4.
                corner[0] = yy * nx + xx;
                corner[1] = corner[0] + 1;
                corner[2] = corner[1] + nx;
                corner[3] = corner[0] + nx;
                int count = 0;
                for (int s = 0; s < 4; s++)
                {
                    int a = corner[s], b = corner[(s + 1) % 4];
                    if ((field[a] > iso) != (field[b] > iso))
                        crossed[count++] = Point(a, b);
                }
                switch (count)
                {
                    case 2:
                        Link(crossed[0], crossed[1]);
                        break;
                    case 4:
                        // Saddle: the cell's center value decides which
                        // crossings pair up.
                        float center = (field[corner[0]] + field[corner[1]]
                            + field[corner[2]] + field[corner[3]]) * 0.25f;
                        // If the centre lies on corner 0's side, corners 0 and 2 join through the
                        // middle, so the crossings cut off corners 1 and 3. Otherwise they cut off
                        // corners 0 and 2.
                        if ((center > iso) == (field[corner[0]] > iso))
                            { Link(crossed[0], crossed[1]); Link(crossed[2], crossed[3]); }
                        else
                            { Link(crossed[0], crossed[3]); Link(crossed[1], crossed[2]); }
                        break;
                }
            }
        }
        var seen = new bool[points.Count];
        for (int start = 0; start < points.Count; start++)
        {
            if (seen[start]) continue;
            int current = start, previous = -1;
            var chain = new List<Vector2>();
            bool closed = false;
            // Only vertices with exactly two neighbours are followed. Contours cut open at the
            // grid border therefore never close and are dropped.
            while (!seen[current] && adj[current].Count == 2)
            {
                ct.ThrowIfCancellationRequested();
                seen[current] = true;
                var point = points[current];
                // Near-duplicate consecutive points are skipped.
                if (chain.Count == 0 || Vector2.DistanceSquared(
                        chain[^1], point) > 1e-10f) chain.Add(point);
                int next = adj[current][0] == previous ? adj[current][1] : adj[current][0];
                previous = current;
                current = next;
                if (current == start) { closed = true; break; }
            }
            if (!closed || chain.Count < 3) continue;
            // The chain ends on exactly its first point, either appended or snapped, so callers
            // see first == last.
            if (Vector2.DistanceSquared(chain[0], chain[^1]) > 1e-10f)
                chain.Add(chain[0]);
            else chain[^1] = chain[0];
            if (chain.Count >= 4) yield return chain.ToArray();
        }
    }
}
