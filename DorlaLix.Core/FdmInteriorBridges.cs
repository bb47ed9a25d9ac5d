/*
 * Plans straight bridge segments across gaps inside a roofed layer. Boundary turns the closed wall
 * loops of one wall index into the edge list that Plan uses as its region. Plan first samples the
 * roof paths to find points this layer's coverage does not support, keeping one seed per
 * pitch-sized grid cell. For each candidate angle it then scan-converts the rotated region into
 * spans, filters them by end support, clearance and unsupported length, and keeps the angle whose
 * spans reach the most seed cells. A sampling overrun or incomplete coverage yields no bridges.
 */
namespace DorlaLix.Core;

using System.Numerics;

/// <summary>Bridge spans across interior voids in a roofed layer. A scanline must
/// cross only this layer's material, both ends must rest on the previous printed
/// layer, and the span's interior must stay clear of this layer's own material.</summary>
internal static class FdmInteriorBridges
{
    /// <summary>
    /// Each closed path contributes one edge per point, and the modulo joins the last point back to
    /// the first.
    /// </summary>
    internal static LayerSegment[] Boundary(LayerWallResult walls, int index)
        => [.. walls.Paths.Where(p => p.Index == index && p.Closed).SelectMany(
            p => p.Points.Select((a, i) => new LayerSegment(a, p.Points[(i + 1) % p.Points.Length])))];

    internal static FdmPath[] Plan(LayerSegment[] mask, FdmLayer below, FdmLayer current,
        FdmPath[] roof, PrintSettings s, CancellationToken ct)
    {
        // No region or no roof paths means no bridges.
        if (mask.Length == 0 || roof.Length == 0) return [];
        float d = (float)s.Nozzle; float pitch = (float)s.BridgePitchMm;
        (int cell, int row) CellAndRow(Vector2 p) => ((int)MathF.Floor(p.X / pitch), (int)MathF.Floor(p.Y / pitch));
        // Longest admitted bridge: forty nozzle widths, clamped to 12 to 25 mm.
        float maximumSpan = Math.Min(25f, Math.Max(12f, d * 40f));
        // Span limit examples: a 0.4 mm nozzle gives 16 mm, 0.2 mm is raised to 12 mm and 0.8 mm
        // is cut to 25 mm. Roof samples this coverage does not support become seeds, and TryAdd
        // keeps only the first sample per grid cell.
        var uncovered = new FdmBridgePlanner.Coverage(current, d, ct, 0.8d);
        var seeds = new Dictionary<(int cell, int row), Vector2>();
        long samples = 0;
        foreach (var p in roof) for (int i = 1; i < p.Points.Length; i++)
        {
            var a = p.Points[i - 1]; var b = p.Points[i]; float length = Vector2.Distance(a, b);
            // Roof segments shorter than two nozzle widths are not sampled. Longer ones are
            // sampled about every two widths, and a running total over 300,000 abandons planning.
            if (length < 2 * d) continue; int n = Math.Max(1, (int)Math.Ceiling(length / (d * 2)));
            if ((samples += n) > 300_000) return [];
            for (int j = 0; j <= n; j++)
            {
                ct.ThrowIfCancellationRequested(); var p0 = Vector2.Lerp(a, b, j / (float)n);
                if (!uncovered.Supported(p0))
                    seeds.TryAdd(CellAndRow(p0), p0);
            }
        }
        if (!uncovered.Complete || seeds.Count == 0) return [];
        // won, widest and cost hold the current winner's seed count, longest unsupported stretch
        // and total span length. The infinities let the first completed angle win.
        FdmPath[] winner = []; int won = 0; double cost = double.PositiveInfinity; float widest = float.PositiveInfinity;
        // All rotations pivot on the first mask point, so Inverse maps scanline points back to
        // layer coordinates exactly as Transform mapped them in.
        var origin = mask[0].A;
        foreach (double angle in FdmRoofBridgeDirection.Angles(current))
        {
            ct.ThrowIfCancellationRequested(); float co = (float)Math.Cos(angle), si = (float)Math.Sin(angle);
            // Rotate the mask so the scanlines run along the bridge direction; the
            // number of scanlines is capped.
            Vector2 Transform(Vector2 p) { p -= origin; return new(co * p.X + si * p.Y, -si * p.X + co * p.Y); }
            Vector2 Inverse(float x, float y) => origin + new Vector2(co * x - si * y, si * x + co * y);
            var region = mask.Select(e => new LayerSegment(Transform(e.A), Transform(e.B))).ToArray();
            // first and last are the region's extent across the bridge direction. A flat extent
            // gives no scanlines at this angle.
            float first = region.Min(e => Math.Min(e.A.Y, e.B.Y)), last = region.Max(e => Math.Max(e.A.Y, e.B.Y));
            if (last - first < 1e-5f) continue;
            int lines = Math.Max(1, (int)Math.Ceiling((last - first) / pitch));
            if (lines > 20_000) continue;
            // For example, a 10 mm extent with pitch 0.3 and nozzle 0.4 gives 34 lines, cut to 25,
            // so lines are never closer than one nozzle width.
            lines = Math.Min(lines, Math.Max(1, (int)Math.Floor((last - first) / d)));
            var supported = new FdmBridgePlanner.Coverage(below, d, ct, 0.8d);
            var covered = new FdmBridgePlanner.Coverage(current, d, ct, 0.8d);
            var passable = new FdmBridgePlanner.Coverage(current, d, ct, 0.72d);
            var local = new List<FdmPath>();
            var gained = new HashSet<(int cell, int row)>();
            double extruded = 0d; float worst = 0;
            for (int i = 0; i < lines; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Lines sit at the centres of equal bands.
                float y = first + (i + .5f) * (last - first) / lines;
                var cross = new List<float>();
                // The half-open test counts a shared vertex once and skips edges parallel to the
                // line, so the division never has a zero denominator.
                foreach (var e in region)
                    if (e.A.Y > y != e.B.Y > y) cross.Add(e.A.X + (y - e.A.Y) * (e.B.X - e.A.X) / (e.B.Y - e.A.Y));
                cross.Sort();
                // Crossings are paired as entry and exit, so an odd count cannot be paired and the
                // line is dropped.
                if (cross.Count % 2 != 0) continue;
                for (int j = 0; j < cross.Count; j += 2)
                {
                    // Spans shorter than two and a half nozzle widths or longer than
                    // the limit plus two widths are skipped. Both ends must lie on
                    // this layer's material and on the layer below.
                    float x0 = cross[j], x1 = cross[j + 1];
                    float spanLength = x1 - x0;
                    if (spanLength < 2.5f * d) continue;
                    if (spanLength > maximumSpan + 2 * d) continue;
                    var s0 = Inverse(x0, y); var s1 = Inverse(x1, y);
                    if (!covered.Supported(s0) || !covered.Supported(s1)
                        || !supported.Supported(s0) || !supported.Supported(s1)) continue;
                    // Sample the span: its interior must not run over this layer's
                    // material, and the longest stretch between supported samples
                    // must be bridgeable.
                    int probes = Math.Max(2, (int)Math.Ceiling(spanLength / (d * .4)));
                    // Probes are about 0.4 nozzle widths apart. The two ends are not probed here,
                    // since they were checked above.
                    bool clear = true;
                    float longestGap = 0;
                    int lastSupported = 0;
                    for (int k = 1; k < probes; k++)
                    {
                        float edge = spanLength * k / probes;
                        var inverseP = Vector2.Lerp(s0, s1, k / (float)probes);
                        // Within one nozzle width of either end, material is allowed.
                        if (edge > d && spanLength - edge > d && passable.Supported(inverseP)) { clear = false; break; }
                        if (!supported.Supported(inverseP))
                            continue;
                        // longestGap holds the longest gap between consecutive probes supported
                        // by the layer below, measured from the start. The statement after the
                        // loop closes the gap to the far end.
                        longestGap = Math.Max(longestGap, (k - lastSupported) * spanLength / probes);
                        lastSupported = k;
                    }
                    // For example, a 5 mm span with a 0.4 mm nozzle gets 32 probes. With no
                    // supported interior probe, the stretch is the whole 5 mm, inside the 0.8 to
                    // 16 mm window.
                    longestGap = Math.Max(longestGap, (probes - lastSupported) * spanLength / probes);
                    // Spans whose longest unsupported stretch is under two widths, or beyond the
                    // span limit, are rejected.
                    if (!clear || longestGap < 2 * d || longestGap > maximumSpan) continue;
                    var run = new HashSet<(int, int)>();
                    // Collect the uncovered roof seeds near the span; a span that
                    // reaches none of them is not needed.
                    int seedSamples = Math.Max(1, (int)Math.Ceiling(spanLength / (pitch * .5)));
                    // The span is probed every half pitch. Each probe checks its own cell and the
                    // eight around it for a seed within one pitch.
                    for (int k = 0; k <= seedSamples; k++)
                    {
                        var probe = Vector2.Lerp(s0, s1, k / (float)seedSamples);
                        var center = CellAndRow(probe);
                        for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++)
                        {
                            var c = (center.cell + ox, center.row + oy);
                            if (seeds.TryGetValue(c, out var seed) && Vector2.DistanceSquared(probe, seed) <= pitch * pitch) run.Add(c);
                        }
                    }
                    if (run.Count == 0) continue;
                    // A seed cell counts once per angle, even when several spans reach it.
                    gained.UnionWith(run);
                    extruded += spanLength;
                    worst = Math.Max(worst, longestGap);
                    // Each span is its own two-point bridge path.
                    local.Add(new(new[] { s0, s1 }, FdmPathKind.Bridge, -1));
                }
            }
            // An angle whose coverage queries did not complete is discarded.
            if (!supported.Complete || !covered.Complete || !passable.Complete) continue;
            // More seed cells wins. On a tie, a longest stretch shorter by more than 5 % of the
            // nozzle width wins, and within that band the smaller total span length wins.
            if (gained.Count > won || (gained.Count == won && (worst < widest - d * .05f
                || Math.Abs(worst - widest) <= d * .05f && extruded < cost)))
                { winner = local.ToArray(); won = gained.Count; cost = extruded; widest = worst; }
        }
        return winner;
    }
}
