/*
 * Links straight fill rows lying on a grid of parallel lines into zigzag paths by joining the ends
 * of rows in neighbouring grid lines. Build bins the rows by their offset along the stacking axis
 * and links each row in line k to at most one nearby row in line k+1, at the end chosen by the
 * parity of k. It then walks the next/previous links and emits one path per chain. A
 * caller-supplied predicate vets each connector; MaskValidator builds one that clips the connector
 * against outlines and classifies every piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace DorlaLix.Core;

/// <summary>
/// Verbindet zwei parallel volle Bahnen an ihren schmalen Enden.
/// </summary>
public static class FdmRowSerpentine {
    public sealed record Result(FdmPath[] Paths, int Turns, double AddedMm);

    /// <param name="allowed">Liefert, ob die Verbindungsstrecke zwischen zwei Bahnenden
    /// für die angegebene Bahnart erlaubt ist.</param>
    /// <param name="joinSolidKinds">Erlaubt das Verbinden unterschiedlicher Vollmaterial-Arten.</param>
    public static Result Build(FdmPath[] input, bool swap, double spacing,
        Func<Vector2, Vector2, FdmPathKind, bool> allowed,
        CancellationToken ct = default, double maxShiftMultiplier = 0.75,
        bool joinSolidKinds = false) {
        // With fewer than two rows or a non-positive spacing there is nothing to join, so the
        // input is returned unchanged with zero turns.
        if (input.Length < 2 || spacing <= 0) return new(input, 0, 0);
        if (input[0].Points.Length != 2) return new(input, 0, 0);

        // The first row's stacking coordinate is the grid origin; with swap the rows are vertical
        // and that axis is X, otherwise Y.
        double o = Along(input[0].Points[0]);
        float Along(Vector2 p) => swap ? p.X : p.Y;
        float Across(Vector2 p) => swap ? p.Y : p.X;
        var bins = new SortedDictionary<long, List<int>>();
        var lo = new Vector2[input.Length];
        var hi = new Vector2[input.Length];
        var bin = new long[input.Length];
        for (var i = 0; i < input.Length; i++) {
            ct.ThrowIfCancellationRequested();
            var q = input[i].Points;
            // If any row is not a two-point segment at a constant stacking coordinate (within
            // 0.001), the whole input is returned untouched.
            if (q.Length != 2 || Math.Abs(Along(q[0]) - Along(q[1])) > .001)
                return new(input, 0, 0);
            var forward = Across(q[0]) <= Across(q[1]);
            lo[i] = forward ? q[0] : q[1];
            hi[i] = forward ? q[1] : q[0];
            // Grid index, e.g. origin 0, spacing 0.4 and a row at 1.21 give round(3.025) = 3; rows
            // before the origin get negative indices, and -1 & 1 is still 1.
            long k = (long)Math.Round((Along(lo[i]) - o) / spacing);
            bin[i] = k;
            if (!bins.TryGetValue(k, out var list)) bins[k] = list = [];
            list.Add(i);
        }

        var nextOf = new int[input.Length];
        var prevOf = new int[input.Length];
        Array.Fill(nextOf, -1);
        Array.Fill(prevOf, -1);
        var turns = 0; double added = 0;

        foreach (var (k, lineRows) in bins) {
            if (!bins.TryGetValue(k + 1, out var nextLineRows)) continue;
            // Even lines join at their hi ends and odd lines at their lo ends, so a chain
            // alternates sides; the output loop relies on the same parity.
            bool atHigh = (k & 1) == 0;

            Vector2 EndOf(int i) => atHigh ? hi[i] : lo[i];
            var self = lineRows.Select(i => new RowEnd(i, Across(EndOf(i)))).OrderBy(e => e.Position).ToArray();
            var other = nextLineRows.Select(i => new RowEnd(i, Across(EndOf(i)))).OrderBy(e => e.Position).ToArray();
            int start = 0; float maxShift = (float)(spacing * maxShiftMultiplier);
            foreach (var a in self) {
                ct.ThrowIfCancellationRequested();
                while (start < other.Length && other[start].Position < a.Position - maxShift) start++;
                int best = -1; var bestShift = float.PositiveInfinity;
                for (int j = start; j < other.Length && other[j].Position <= a.Position + maxShift; j++) {
                    int ai = a.Index, bi = other[j].Index;
                    var sameKind = input[ai].Kind == input[bi].Kind;
                    var compatible = sameKind || (joinSolidKinds && IsSolid(input[ai].Kind) && IsSolid(input[bi].Kind));
                    // The rule of at most one incoming link per row keeps every chain a simple
                    // list.
                    if (!compatible || input[ai].Slot != input[bi].Slot || prevOf[bi] >= 0) continue;
                    // The ends must be one spacing apart within 0.002, which rejects rows that
                    // were only rounded into the next line.
                    if (Math.Abs(Along(EndOf(bi)) - Along(EndOf(ai)) - spacing) > .002) continue;
                    var shift = Vector2.DistanceSquared(EndOf(ai), EndOf(bi));
                    // The closest candidate wins, capped by the diagonal of one spacing and
                    // maxShiftMultiplier spacings, e.g. 0.4 and 0.75 allow 0.5 mm.
                    if (shift >= bestShift || shift > spacing * spacing * (1 + maxShiftMultiplier * maxShiftMultiplier)) continue;
                    // Mixed solid kinds are checked as Skin, the kind the joined path gets.
                    if (!allowed(EndOf(ai), EndOf(bi), sameKind ? input[ai].Kind : FdmPathKind.Skin)) continue;
                    best = j; bestShift = shift;
                }
                if (best < 0) continue;
                nextOf[a.Index] = other[best].Index; prevOf[other[best].Index] = a.Index;
                turns++; added += Math.Sqrt(bestShift); start = best + 1;
            }
        }

        bool IsSolid(FdmPathKind kind) =>
            kind is FdmPathKind.Bottom or FdmPathKind.Top or FdmPathKind.Skin;

        var output = new List<FdmPath>();
        for (var i = 0; i < input.Length; i++) {
            // Only rows without a predecessor start a chain; nextOf always leads to a higher grid
            // line, so chains cannot loop.
            if (prevOf[i] >= 0) continue;
            ct.ThrowIfCancellationRequested();
            var pts = new List<Vector2>();
            var kind = input[i].Kind;
            for (int j = i; j >= 0; j = nextOf[j]) {
                if (input[j].Kind != kind) kind = FdmPathKind.Skin;
                // Even-line rows run lo to hi and odd-line rows hi to lo, so each row ends where
                // it joins the next one.
                bool forward = (bin[j] & 1) == 0;
                if (forward) { pts.Add(lo[j]); pts.Add(hi[j]); }
                else { pts.Add(hi[j]); pts.Add(lo[j]); }
            }
            output.Add(input[i] with { Points = [.. pts], Kind = kind });
        }
        return new(output.ToArray(), turns, added);
    }

    private readonly record struct RowEnd(int Index, float Position);
    private readonly record struct Span(double A, double B);

    /// <summary>
    /// Intersects the line through a along unit dir with the edges and returns the inside intervals
    /// clamped to [0, length], or null when the crossing count is odd.
    /// </summary>
    private static List<Span> Clip(LayerSegment[] edges, Vector2 a, Vector2 dir, double length, bool allowBoundary = false) {
        var crossings = new List<double>();
        var allowed = new List<Span>();
        foreach (var e in edges) {
            var p = e.A - a; var q = e.B - a;
            double pc = dir.X * (double)p.Y - dir.Y * (double)p.X;
            double qc = dir.X * (double)q.Y - dir.Y * (double)q.X;
            double pt = Vector2.Dot(p, dir), qt = Vector2.Dot(q, dir);
            // An edge lying on the line adds its overlap as an inside span, so a connector running
            // along the outline is accepted.
            if (allowBoundary && Math.Abs(pc) < .0001 && Math.Abs(qc) < .0001) {
                double s = Math.Max(0, Math.Min(pt, qt)), away = Math.Min(length, Math.Max(pt, qt));
                if (away > s) allowed.Add(new(s, away));
            }
            // An end exactly on the line counts as the non-positive side, so a vertex shared by
            // two edges is not counted twice.
            if (pc > 0 == qc > 0) continue;
            crossings.Add(pt - pc * (qt - pt) / (qc - pc));
        }
        crossings.Sort();
        if ((crossings.Count & 1) != 0) return null;
        var spans = new List<Span>();
        for (int i = 0; i < crossings.Count; i += 2) {
            // Sorted crossings pair as entry and exit, e.g. -1, 2, 5, 8 with length 6 give [0,2]
            // and [5,6].
            double s = Math.Max(0, crossings[i]), away = Math.Min(length, crossings[i + 1]);
            if (away > s) spans.Add(new(s, away));
        }
        if (allowBoundary) spans.AddRange(allowed);
        return spans;
    }

    public static Func<Vector2, Vector2, FdmPathKind, bool> MaskValidator(
        LayerSegment[] boundary,
        IReadOnlyList<LayerSegment[]> below,
        IReadOnlyList<LayerSegment[]> above,
        CancellationToken ct = default,
        bool sparse = false, bool solidUnion = false,
        long budget = 2_000_000) {
        // cost lives in the returned predicate and grows by the total edge count on every call;
        // with 1000 edges and the default budget, every call after the 2000th fails.
        long cost = 0, edges = boundary.Length + below.Sum(m => (long)m.Length) + above.Sum(m => (long)m.Length);
        return (a, b, kind) => {
            ct.ThrowIfCancellationRequested();
            cost += edges; if (cost > budget) return false;
            double d = Vector2.Distance(a, b);
            if (d < 1e-6) return true;
            var dir = (b - a) / (float)d;
            var ground = Clip(boundary, a, dir, d, allowBoundary: true);
            if (ground == null) return false;
            var lower = new List<List<Span>>(); var upper = new List<List<Span>>();
            foreach (var m in below) {
                var spans = Clip(m, a, dir, d);
                if (spans == null) return false; lower.Add(spans);
            }
            foreach (var m in above) {
                var spans = Clip(m, a, dir, d);
                if (spans == null) return false; upper.Add(spans);
            }
            // Between consecutive stations no span changes, so one midpoint test classifies each
            // stretch.
            var stations = new List<double> { 0, d };
            foreach (var p in ground.Concat(lower.SelectMany(x => x)).Concat(upper.SelectMany(x => x)))
                { stations.Add(p.A); stations.Add(p.B); }
            stations.Sort();
            for (int i = 1; i < stations.Count; i++) {
                if (stations[i] - stations[i - 1] < 1e-6) continue;
                double x = (stations[i] + stations[i - 1]) * .5;
                if (!Inside(ground, x)) return false;
                bool underMaterial = lower.Any(m => !Inside(m, x));
                bool overMaterial = upper.Any(m => !Inside(m, x));
                // sparse requires both flags false; solidUnion needs either flag for Skin,
                // overMaterial for Top, and underMaterial otherwise; the default requires
                // overMaterial exactly for Top and Skin, and underMaterial exactly for Bottom and
                // Skin.
                if (sparse) {
                    if (underMaterial || overMaterial) return false;
                } else if (solidUnion) {
                    bool materialised = kind == FdmPathKind.Skin ? (underMaterial || overMaterial)
                        : kind == FdmPathKind.Top ? overMaterial : underMaterial;
                    if (!materialised) return false;
                } else if (overMaterial != (kind is FdmPathKind.Top or FdmPathKind.Skin)
                        || underMaterial != (kind is FdmPathKind.Bottom or FdmPathKind.Skin)) return false;
            }
            return true;
        };
    }

    static bool Inside(List<Span> spans, double x) => spans.Any(s => x >= s.A && x <= s.B);
}
