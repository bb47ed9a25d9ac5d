/*
 * Builds the solid top and bottom skin for one layer by scanning the innermost wall offset with
 * parallel lines and comparing each span with the slices of neighbouring layers. A span piece
 * becomes bottom skin where some layer below lacks material and top skin where some layer above
 * lacks it. Build first collects the neighbour contours, then scans, and optionally picks a better
 * scan angle over the previous layer or the other orientation. Finish shifts roof path ends that
 * touch the walls, and RoofEdgeFinish appends the extra edge fills. Cancellation before scanning
 * returns null, while later checks throw.
 */
using System;
using System.Linq;
using System.Numerics;

namespace DorlaLix.Core;

public static class LayerSkin
{
    /// <summary>
    /// True only with at least two wall loops and infill on with positive density, outside hollow
    /// and vase modes. It gates both the denser roof pitch and the wall-end shifting in Finish.
    /// </summary>
    public static bool WallJoinEnabled(PrintSettings s)
    {
        return s.WallLoops >= 2 && s.InfillEnabled && s.Infill > 0
            && !s.HollowMode && !s.VaseMode;
    }

    /// <summary>
    /// Returns null when cancelled or when a helper returns null, an empty result when there is
    /// nothing to skin, and an Abort result carrying a message when a slice or scan is ambiguous.
    /// </summary>
    public static LayerSkinResult Build(System.Collections.Generic.IReadOnlyList<Mesh> meshes,
        LayerSegment[] lines, int index, int total, double top, PrintSettings settings,
        System.Threading.CancellationToken ct = default,
        LayerWallResult? prepared = null,
        System.Func<double, System.Threading.CancellationToken, LayerSegment[]?>? intersect = null,
        bool connectRows = false, FdmLayer? previous = null)
    {
        if (ct.IsCancellationRequested) return null!;
        if (lines.Length == 0 || (settings.EffectiveBottomSkinLayers == 0 && settings.EffectiveTopSkinLayers == 0))
            return new LayerSkinResult(System.Array.Empty<SkinPath>(), null);
        double w = settings.Nozzle;
        // A caller-supplied wall result is reused as is; otherwise WallLoops + 1 loops are offset
        // so that loop index WallLoops marks the skin boundary.
        var interior = prepared ?? LayerWalls.Build(lines, w, settings.WallLoops + 1, ct, null, w * .25);
        if (interior == null) return null!;
        // Warnings starting with the given prefix are tolerated; any other interior warning skips
        // skin for this layer.
        if (interior.Warning != null && !interior.Warning.StartsWith("Abstandsbasierte"))
            return Abort("Deck-/Bodenbahnen ausgelassen: Innenbereich nicht sicher versetzbar.");
        // Each boundary loop becomes closed segments, and the modulo joins the last point back to
        // the first.
        var boundary = interior.Paths.Where(p => p.Index == settings.WallLoops)
            .SelectMany(p => p.Points.Select((a, i) => new LayerSegment(a, p.Points[(i + 1) % p.Points.Length]))).ToArray();
        if (boundary.Length == 0)
            return new LayerSkinResult(System.Array.Empty<SkinPath>(), null);
        var below = new System.Collections.Generic.List<LayerSegment[]>(); var above = new System.Collections.Generic.List<LayerSegment[]>();
        // Sign -1 fills below from EffectiveBottomSkinLayers and +1 fills above from
        // TopSkinMaskLayers. A neighbour outside 1..total adds an empty contour and stops, so
        // every span facing it counts as exposed. For example, at index 1 the first step below
        // gives next 0, so below holds one empty entry.
        for (int sign = -1; sign <= 1; sign += 2)
        {
            int count = sign < 0 ? settings.EffectiveBottomSkinLayers : settings.TopSkinMaskLayers;
            var cache = sign < 0 ? below : above;
            for (int offset = 1; offset <= count; offset++)
            {
                if (ct.IsCancellationRequested) return null!;
                long next = (long)index + (sign * offset); if (next < 1 || next > total) { cache.Add(System.Array.Empty<LayerSegment>()); break; }
                // Slices the neighbour at its mid-height, clamped by top for a shorter last layer.
                // With Layer 0.2 and next 3, lower is 0.4 and z is 0.5 when top is at least 0.6.
                double lower = (next - 1) * settings.Layer, z = lower + Math.Min(settings.Layer, top - lower) * .5;
                var contour = intersect == null ? LayerContours.Intersect(meshes, z, ct) : intersect(z, ct); if (contour == null) return null!;
                var neighbor = LayerWalls.Build(contour, w, 0, ct, null, 0); if (neighbor == null) return null!;
                if (neighbor.Warning != null) return Abort($"Deck-/Bodenbahnen ausgelassen: benachbarte Schicht {next}/{total}, Schnitt Z={z:F6} mm nicht eindeutig ({neighbor.Warning}).");
                // An empty contour ends the walk in that direction, because later layers could not
                // restore coverage once this one has none.
                cache.Add(contour); if (contour.Length == 0) break;
            }
        }
        // Alternates the scan direction between even and odd layers.
        bool vertical = index % 2 == 0;
        bool denseRoof = false;
        var source = Scanline(vertical, out double pitch);
        if (source == null) return Abort("Deck-/Bodenbahnen ausgelassen: Scanlinien nicht eindeutig oder zu groß.");
        // When roof paths exist and wall joining applies, the layer is rescanned because Scanline
        // reads denseRoof and narrows the pitch from 0.92w to 0.85w.
        if (WallJoinEnabled(settings) && source.Any(p => p.Top))
        {
            denseRoof = true;
            source = Scanline(vertical, out pitch);
            if (source == null) return Abort("Deck-/Bodenbahnen ausgelassen: verdichtete Scanlinien nicht eindeutig oder zu groß.");
        }
        if (!connectRows) return Finish(source);
        var rows = ToPaths(source);
        bool dense = settings.InfillEnabled && settings.Infill > 0 && !settings.HollowMode && !settings.VaseMode;
        // Direction search needs the previous layer and at least one row. Without infill it runs
        // only when empty-interior bridges are enabled.
        if ((settings.EmptyInteriorBridges || dense) && previous != null && rows.Length > 0)
        {
            var analysis = FdmRoofBridgeDirection.Measure(rows, previous, w, ct, dense);
            var myRibs = FdmRoofBridgeDirection.RibAngle(previous);
            if (analysis.Complete && (analysis.NeedsBridge(w) || myRibs != null))
            {
                var measured = analysis;
                double span = RowLength(rows);
                double area0 = span * pitch;
                double angle = vertical ? Math.PI / 2 : 0;
                var cross = FdmRoofBridgeDirection.Crossing(vertical ? Math.PI / 2 : 0, myRibs);
                // Each candidate angle equal to the current orientation is skipped; 90° uses a
                // plain vertical scan, and any other angle rotates a horizontal scan.
                foreach (double raw in FdmRoofBridgeDirection.Angles(previous))
                {
                    if (!vertical && Math.Abs(raw) < 1e-6) continue;
                    if (vertical && Math.Abs(raw - Math.PI / 2) < 1e-6) continue;
                    bool aVertical = Math.Abs(raw - Math.PI / 2) < 1e-6;
                    var alt = Scanline(aVertical, out double altPitch, aVertical ? 0 : raw);
                    if (alt == null) continue;
                    var altRows = ToPaths(alt);
                    double altArea = RowLength(altRows) * altPitch;
                    // Rejects a candidate whose raster area differs by more than 10%, so with
                    // area0 100 only 90 to 110 passes.
                    if (altArea < area0 * .9 || altArea > area0 * 1.1) continue;
                    var am = FdmRoofBridgeDirection.Measure(altRows, previous, w, ct, dense);
                    // Comparisons run against the best so far. A candidate wins by cutting Free by
                    // more than 0.1w, by cutting Cost by more than w, or, with ribs below, by a
                    // similar cost and at least 0.05 more crossing.
                    if (!am.Complete || am.Free > measured.Free + w * .1) continue;
                    double altCross = FdmRoofBridgeDirection.Crossing(raw, myRibs);
                    bool better = am.Free < measured.Free - w * .1
                        || am.Cost(w) < measured.Cost(w) - w
                        || (myRibs != null && Math.Abs(am.Cost(w) - measured.Cost(w)) <= w && altCross > cross + .05);
                    if (!better) continue;
                    source = alt; rows = altRows; measured = am; pitch = altPitch; cross = altCross; angle = raw;
                }
                var bridged = Finish(source, new(rows, 0, 0), true);
                // Backed turns are added only for dense infill with travel optimisation, a
                // SpeedMode other than the compared value and no empty-interior bridges, and only
                // when Finish kept a continuous plan.
                if (!dense || !settings.OptimizeTravel || settings.SpeedMode == "Qualität" || settings.EmptyInteriorBridges)
                    return bridged;
                if (bridged.Continuous is not { } measuredForJoining)
                    return bridged;
                // Wall loops inside the skin boundary become polylines, with closed loops
                // repeating their first point.
                var ribFills = interior.Paths
                    .Where(p => p.Index < settings.WallLoops && p.Points.Length >= 2)
                    .Select(p => new FdmPath(p.Closed ? p.Points.Append(p.Points[0]).ToArray() : p.Points, FdmPathKind.Inner)).ToArray();
                // This validator masks against the full layer outline, while the serpentine below
                // uses only the skin boundary.
                var bOk = FdmRowSerpentine.MaskValidator(
                    lines, below, above, ct,
                    false, true,
                    8_000_000);
                return bridged with
                {
                    Continuous = FdmBackedSkinTurns.Apply(
                        measuredForJoining, rows.Length, angle, pitch, w, previous, ribFills, bOk, ct)
                };
            }
        }
        // Short rows run under 1.5w end to end. For example, 40 rows with 12 short trigger a try
        // because 48 ≥ 40. The other orientation is taken only with fewer than 9 short rows, no
        // more rows and at least 95% of the row length.
        int minor = ShortRows(rows);
        if (minor >= 12 && minor * 4 >= rows.Length
            && Scanline(!vertical, out var opposite) is { } oppositeSource)
        {
            var oppositeRows = ToPaths(oppositeSource);
            if (ShortRows(oppositeRows) < minor * .75
                && oppositeRows.Length <= rows.Length
                && RowLength(oppositeRows) >= RowLength(rows) * .95)
            {
                source = oppositeSource; rows = oppositeRows; vertical = !vertical; pitch = opposite;
            }
        }
        var serpentine = FdmRowSerpentine.Build(rows, vertical,
            pitch, FdmRowSerpentine.MaskValidator(boundary, below, above, ct, false, true, 8_000_000),
            ct, 2.0, true);
        return Finish(source, serpentine);

        // Scans with spacing pitch across the boundary and returns null for an odd crossing count
        // or more than 100000 lines. A non-zero angle rotates all contours about the first
        // boundary point, and Pt rotates results back.
        System.Collections.Generic.List<SkinPath>? Scanline(bool vertical,
            out double pitch, double angle = 0)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            var origin = boundary[0].A;
            Vector2 Rotate(Vector2 p) { p -= origin; return new(c * p.X + s * p.Y, -s * p.X + c * p.Y); }
            Vector2 Unrotate(Vector2 p) => origin + new Vector2(c * p.X - s * p.Y, s * p.X + c * p.Y);
            LayerSegment[] Prepare(LayerSegment[] l) => angle != 0 ? l.Select(e => new LayerSegment(Rotate(e.A), Rotate(e.B))).ToArray() : l;
            var zb = Prepare(boundary);
            var belowRot = below.Select(Prepare).ToArray();
            var aboveRot = above.Select(Prepare).ToArray();
            // lo and hi bound the scan axis, which is X for vertical scans and Y otherwise.
            double lo = zb.Min(a => Math.Min(vertical ? a.A.X : a.A.Y, vertical ? a.B.X : a.B.Y));
            double hi = zb.Max(a => Math.Max(vertical ? a.A.X : a.A.Y, vertical ? a.B.X : a.B.Y));
            pitch = w * (denseRoof ? .85 : .92);
            double height = hi - lo;
            if (height <= 1e-6) return new();
            // The lines are spread over the height minus a small margin at each edge, then
            // centred. With height 10 and w 0.4 the margin is 0.01 and the start pitch 0.368,
            // giving 29 lines. The pitch then shrinks to 9.98 / 28 ≈ 0.3564, and y0 leaves 0.01 at
            // each end. A height up to w gets one line through the middle.
            long nScan = height <= w ? 1 : Math.Max(2, (long)Math.Ceiling((height - 2 * Math.Min(w * 0.025, height * 0.1)) / pitch) + 1);
            if (nScan > 100000) return null;
            double padC = Math.Min(w * 0.025, height * 0.1);
            if (nScan > 1) pitch = Math.Min(pitch, (height - 2 * padC) / (nScan - 1));
            double y0 = (lo + hi - (nScan - 1) * pitch) / 2;
            var result = new System.Collections.Generic.List<SkinPath>();
            for (long i = 0; i < nScan; i++)
            {
                ct.ThrowIfCancellationRequested();
                double y = y0 + i * pitch;
                var spans = Scan(zb, y, vertical);
                if (spans == null) return null;   // Grenzfall/selbstschneidend
                if (spans.Count == 0) continue;
                // keep ends as the part covered by every layer below, and deckel as the part
                // covered by every layer above.
                var keep = spans; var deckel = spans;
                foreach (var layer in belowRot)
                {
                    ct.ThrowIfCancellationRequested();
                    var part = Scan(layer, y, vertical);
                    if (part == null) return null;
                    keep = Intersect(keep, part);
                    if (keep.Count == 0) break;
                }
                foreach (var layer in aboveRot)
                {
                    ct.ThrowIfCancellationRequested();
                    var part = Scan(layer, y, vertical);
                    if (part == null) return null;
                    deckel = Intersect(deckel, part);
                    if (deckel.Count == 0) break;
                }
                // Each span is split at every keep and deckel edge inside it. A piece is
                // classified by its midpoint, and pieces covered on both sides stay infill and are
                // dropped.
                foreach (var span in spans)
                {
                    var cuts = new System.Collections.Generic.List<double> { span.A, span.B };
                    foreach (var inner in keep.Concat(deckel))
                    {
                        if (inner.A > span.A && inner.A < span.B) cuts.Add(inner.A);
                        if (inner.B > span.A && inner.B < span.B) cuts.Add(inner.B);
                    }
                    cuts.Sort();
                    for (int j = 1; j < cuts.Count; j++)
                    {
                        double mid = (cuts[j - 1] + cuts[j]) / 2;
                        // With no neighbour list in one direction, that direction never yields
                        // skin.
                        bool bottom = below.Count > 0 && !Contains(keep, mid);
                        bool top = above.Count > 0 && !Contains(deckel, mid);
                        if (!bottom && !top) continue;
                        if (cuts[j] - cuts[j - 1] < 1e-5) continue;
                        // Only top pieces reaching the span's own ends are marked, since those
                        // ends lie on the skin boundary.
                        var path = new SkinPath(Pt(cuts[j - 1]), Pt(cuts[j]), top, bottom)
                        {
                            WallA = top && Math.Abs(cuts[j - 1] - span.A) < 1e-6,
                            WallB = top && Math.Abs(cuts[j] - span.B) < 1e-6
                        };
                        // Adjacent pieces that share an exact endpoint and the same classification
                        // merge, which undoes cuts that changed nothing.
                        if (result.Count > 0 && result[^1].B == path.A && result[^1].Top == path.Top && result[^1].Bottom == path.Bottom)
                            result[^1] = result[^1] with { B = path.B, WallB = path.WallB };
                        else result.Add(path);
                    }

                    // For vertical scans the line value y is the X coordinate.
                    Vector2 Pt(double x) { var p = vertical ? new Vector2((float)y, (float)x) : new Vector2((float)x, (float)y); return angle == 0 ? p : Unrotate(p); }
                }
            }
            return result;
        }

        // Skin without a wall join or without roof pieces is returned unchanged. Otherwise roof
        // ends touching the boundary may be moved before the edge fills are added.
        LayerSkinResult Finish(System.Collections.Generic.List<SkinPath> source,
            FdmRowSerpentine.Result? plan = null, bool bridgeRaster = false)
        {
            var result = new LayerSkinResult(source.ToArray(), null){Continuous = plan,BridgeRaster = bridgeRaster};
            if (!WallJoinEnabled(settings) || !source.Any(p => p.Top)) return result;
            if (!source.Any(p => p.WallA || p.WallB)) return RoofEdgeFinish(result);
            // The walls are taken from the loop just outside the skin boundary, closed by
            // repeating the first point.
            var walls = interior.Paths.Where(p => p.Index == settings.WallLoops - 1 && p.Closed && p.Points.Length >= 3)
                .Select(p => new FdmPath(p.Points.Append(p.Points[0]).ToArray(), FdmPathKind.Inner)).ToArray();
            if (walls.Length == 0) return result;
            var layer = new FdmLayer(0, settings.Layer, walls);
            var near = new FdmBridgePlanner.Coverage(layer, w, ct, .9);
            var free = new FdmBridgePlanner.Coverage(layer, w, ct, .52);
            var shifted = new System.Collections.Generic.Dictionary<Vector2, Vector2>();
            var ambiguous = new System.Collections.Generic.HashSet<Vector2>();
            // An end is moved only if the 0.9 coverage holds it and the 0.52 coverage does not. It
            // moves along its path direction by 0.15w, else 0.075w, which is 0.06 or 0.03 mm at w
            // 0.4, at the first spot where neither that point nor the midpoint is held by the 0.52
            // coverage. An end shared by paths asking for different shifts is dropped and never
            // shifted again.
            void Candidate(Vector2 end, Vector2 other)
            {
                if (ambiguous.Contains(end) || !near.Supported(end) || free.Supported(end)) return;
                var dir = end - other; if (dir.LengthSquared() < 1e-10) return;
                dir = Vector2.Normalize(dir);
                foreach (double d in new[] { .15, .075 })
                {
                    var p = end + dir * (float)(d * w);
                    if (free.Supported(p) || free.Supported((p + end) * .5f)) continue;
                    if (shifted.TryGetValue(end, out var old) && Vector2.DistanceSquared(old, p) > 1e-8)
                    {
                        shifted.Remove(end); ambiguous.Add(end);
                    }
                    else shifted[end] = p;
                    return;
                }
            }
            foreach (var p in source)
            {
                ct.ThrowIfCancellationRequested();
                if (p.WallA) Candidate(p.A, p.B);
                if (p.WallB) Candidate(p.B, p.A);
            }
            Vector2 Shift(Vector2 p) => shifted.TryGetValue(p,out var q)?q:p;
            // No point moves unless both coverages finished.
            if (!near.Complete || !free.Complete || shifted.Count == 0) return RoofEdgeFinish(result);
            // Lookup is by exact point, so paths sharing an endpoint move together.
            var mapped = source.Select(p => p with { A = Shift(p.A), B = Shift(p.B) }).ToArray();
            if (plan != null)
            {
                var continuous = plan.Paths.Select(p => p with { Points = p.Points.Select(Shift).ToArray() }).ToArray();
                // AddedMm becomes the plan's polyline length minus the shifted segment length,
                // floored at zero.
                double added = continuous.Sum(p => p.Points.Skip(1).Select((q, i) => (double)Vector2.Distance(q, p.Points[i])).Sum());
                double original = mapped.Sum(p => (double)Vector2.Distance(p.A, p.B));
                plan = plan with { Paths = continuous, AddedMm = Math.Max(0, added - original) };
            }
            return RoofEdgeFinish(new LayerSkinResult(mapped, null){Continuous = plan,BridgeRaster = bridgeRaster});
        }

        LayerSkinResult RoofEdgeFinish(LayerSkinResult result)
        {
            // Without a continuous plan, the raw pieces are merged into rows to give the fill
            // builder its input.
            var source = result.Continuous?.Paths ?? ToPaths(result.Paths.ToList());
            var fills = FdmRoofEdgeFill.Build(interior, above, source, settings, ct);
            if (fills.Length == 0) return result;
            // Each fill edge is also appended as a top-only SkinPath, so the flat list matches the
            // continuous plan.
            var ranges = fills.SelectMany(p => p.Points.Skip(1).Select((q, i) => new SkinPath(p.Points[i], q, true, false)));
            var adjusted = result with { Paths = result.Paths.Concat(ranges).ToArray() };
            return adjusted with { Continuous = result.Continuous is { } c ? c with { Paths = c.Paths.Concat(fills).ToArray() } : null };
        }

        int ShortRows(FdmPath[] paths)
            => paths.Count(p => Vector2.Distance(p.Points[0], p.Points[^1]) < 1.5 * w);
    }
    internal static LayerSkinResult Abort(string? msg) => new(System.Array.Empty<SkinPath>(), msg);

    /// <summary>
    /// Returns the inside spans on line y, with swap scanning along X instead of Y. The half-open
    /// crossing test counts a vertex lying on the line only once. Sorted crossings pair up by
    /// even-odd rule, an odd count returns null, and spans of 1e-6 or less are dropped.
    /// </summary>
    private static System.Collections.Generic.List<Span>? Scan(LayerSegment[] lines, double y, bool swap)
    {
        var xs = new System.Collections.Generic.List<double>();
        foreach (var e in lines)
        {
            double az = swap ? e.A.X : e.A.Y, bz = swap ? e.B.X : e.B.Y;
            if ((az > y) != (bz > y))
            {
                double ax = swap ? e.A.Y : e.A.X, bx = swap ? e.B.Y : e.B.X;
                xs.Add(ax + (y - az) * (bx - ax) / (bz - az));
            }
        }
        xs.Sort();
        if (xs.Count % 2 != 0) return null;   // echt geschnitten -> Ausschluss
        var spans = new System.Collections.Generic.List<Span>();
        for (int i = 0; i < xs.Count; i += 2) if (xs[i + 1] - xs[i] > 1e-6) spans.Add(new Span(xs[i], xs[i + 1]));
        return spans;
    }
    private readonly record struct Span(double A, double B);
    /// <summary>
    /// Two-pointer overlap of sorted disjoint spans, advancing whichever span ends first. For a =
    /// [0,5],[7,9] and b = [3,8] the result is [3,5],[7,8].
    /// </summary>
    private static System.Collections.Generic.List<Span> Intersect(System.Collections.Generic.List<Span> a, System.Collections.Generic.List<Span> b)
    {
        var output = new System.Collections.Generic.List<Span>();
        int ia = 0, ib = 0;
        while (ia < a.Count && ib < b.Count)
        {
            double start = Math.Max(a[ia].A, b[ib].A), end = Math.Min(a[ia].B, b[ib].B);
            if (end > start + 1e-6) output.Add(new Span(start, end));
            if (a[ia].B < b[ib].B) ia++;
            else ib++;
        }
        return output;
    }
    /// <summary>
    /// Uses open bounds, which suits the piece midpoints that never fall on a cut.
    /// </summary>
    private static bool Contains(System.Collections.Generic.List<Span> spans, double x)
        => spans.Any(s => x > s.A && x < s.B);
    /// <summary>
    /// Chains pieces that share an exact endpoint into one two-point row from the first start to
    /// the last end. A row mixing kinds, or a piece that is both top and bottom, becomes Gap.
    /// </summary>
    internal static FdmPath[] ToPaths(System.Collections.Generic.List<SkinPath> source)
    {
        var paths = new System.Collections.Generic.List<FdmPath>();
        foreach (var p in source)
        {
            var kind = p.Top && p.Bottom ? FdmPathKind.Skin : p.Top ? FdmPathKind.Top : FdmPathKind.Bottom;
            if (paths.Count > 0 && paths[^1].Points is { } points && points[^1] == p.A) paths[^1] = paths[^1] with
            {
                Points = new[] { paths[^1].Points[0], p.B },
                Kind = paths[^1].Kind == kind ? kind : FdmPathKind.Skin
            };
            else paths.Add(new FdmPath(new[] { p.A, p.B }, kind));
        }
        return paths.ToArray();
    }
    /// <summary>
    /// Sums the straight first-to-last distance of each row.
    /// </summary>
    internal static double RowLength(FdmPath[] paths)
        => paths.Sum(p => (double)Vector2.Distance(p.Points[0], p.Points[^1]));
}
