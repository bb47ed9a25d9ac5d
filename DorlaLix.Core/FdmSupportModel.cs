/*
 * Plans support for hollow interiors on a grid of cells laid over each layer, where cell indices
 * are row * w + col. ModelSegments and Segments turn layer paths into straight segments for the
 * clearance checkers. AddContacts marks cells under skin that nothing below holds up and places
 * contact marks. Uncovered counts interior cells still lacking support and can record them in
 * missingMask. FdmHollowBridgeRecovery.Build then adds chords under those cells, and
 * AuditClearance checks the finished supports against model paths. Every search is capped by a
 * budget, and running it out yields null, "not covered" or a failure message.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>Stützflächen-Überbrückung für Innen-/Minimum-Toleranz.</summary>
internal static class FdmHollowSupports
{
    /// <summary>
    /// Splits each path's polyline into consecutive point pairs and drops pairs whose two points
    /// are equal, so a path with fewer than two distinct points adds nothing.
    /// </summary>
    private static LayerSegment[] Segments(IEnumerable<FdmPath> paths, CancellationToken ct)
    {
        var result = new List<LayerSegment>();
        foreach (var p in paths)
        {
            ct.ThrowIfCancellationRequested();
            for (int i = 1; i < p.Points.Length; i++)
                if (p.Points[i - 1] != p.Points[i]) result.Add(new(p.Points[i - 1], p.Points[i]));
        }
        return [.. result];
    }
    /// <summary>
    /// Returns one array per layer in layer order, built only from non-support paths, so it holds
    /// model material alone.
    /// </summary>
    public static LayerSegment[][] ModelSegments(IReadOnlyList<FdmLayer> layers, CancellationToken ct)
        => [.. layers.Select(l => Segments(l.Paths.Where(p => p.Kind != FdmPathKind.Support), ct))];
    /// <summary>
    /// Fills contacts in place, so its per-layer arrays must already hold w * h cells, and returns
    /// the per-layer uncovered cells, or null once a checker's budget runs out.
    /// </summary>
    public static bool[][] AddContacts(IReadOnlyList<FdmLayer> model, LayerSegment[][] actual, bool[][] masks, bool[][] contacts, int w, int h, float x0, float y0, float step, PrintSettings s, CancellationToken ct)
    {
        // Skin segments serve both as the surface that needs holding up and as the contour a
        // bridge may anchor on.
        var skin = model.Select(l => Segments(l.Paths.Where(p => FdmSkinMinimum.IsSkin(p.Kind)), ct)).ToArray();
        var tips = new SupportContourClearance(skin, s.Nozzle, ct);
        var previous = new SupportContourClearance(actual, s.Nozzle, ct);
        var result = new bool[model.Count][];
        // For example, nozzle 0.4, layer 0.2 and a 45° angle give max(0.288, 0.2 / 1 + 0.2) = 0.4.
        float radius = (float)Math.Max(s.Nozzle * 0.72, s.Layer / Math.Tan(s.SupportOverhangAngle * Math.PI / 180) + s.Nozzle * 0.5);
        // Gesamtbudget für neue Kontaktüberbrückungen — verhindert CPU-Spitzen bei komplexer Geometrie.
        long bridgeBudget = 12_000_000L;
        for (int layer = 0; layer < model.Count; layer++)
        {
            ct.ThrowIfCancellationRequested();
            var uncovered = result[layer] = new bool[w * h];
            // Layers 0 and 1 and layers without skin stay all false, because the check reaches two
            // layers down.
            if (layer < 2 || skin[layer].Length == 0) continue;
            for (int row = 0; row < h; row++) for (int col = 0; col < w; col++)
            {
                int i = row * w + col;
                // A cell qualifies only if the mask is set on this layer and on both layers below,
                // so the cavity is at least three layers tall there.
                if (!masks[layer][i] || !masks[layer - 1][i] || !masks[layer - 2][i]) continue;
                // Cell centres sit half a step in, so with x0 = 0 and step 1, column 0 maps to x =
                // 0.5.
                var p = new Vector2(x0 + (col + .5f) * step, y0 + (row + .5f) * step);
                // A cell is uncovered when skin lies within 0.4 step of its centre, the layer
                // below is free within radius, and no short bridge along the skin reaches held
                // material.
                if (!tips.IsFree(layer, p, step * .4f) && previous.IsFree(layer - 1, p, radius) && !BridgeToContour(layer, p)) uncovered[i] = true;
                // Sobald das Prüfbudget erschöpft ist: ohne Ergebnis abbrechen.
                if (tips.Exhausted || previous.Exhausted) return null;
            }
            // Kontaktspitzen nur auf freistehenden Stellen (3×3 jeweils eine Kontaktmarke).
            for (int row0 = 0; row0 < h; row0 += 3) for (int col0 = 0; col0 < w; col0 += 3)
            {
                // 99 is above the largest possible score of 2, so any uncovered cell replaces it.
                int best = -1; int bestScore = 99;
                for (int r = 0; r < 3 && row0 + r < h; r++) for (int c = 0; c < 3 && col0 + c < w; c++)
                {
                    int i = (row0 + r) * w + col0 + c;
                    // The score is the squared distance from the block centre (centre 0, edge 1,
                    // corner 2), and a tie keeps the first cell in row order.
                    if (uncovered[i]) { int sc = (c - 1) * (c - 1) + (r - 1) * (r - 1); if (sc < bestScore) { best = i; bestScore = sc; } }
                }
                // Marks are only ever set here, never cleared, so earlier contacts in the array
                // remain.
                if (best >= 0) contacts[layer][best] = true;
            }
        }
        return result;
        // Projects the point onto the nearest skin segment within 0.4 step and walks from that
        // foot toward both ends; the bridge counts only if both walks hit material on layer k - 1
        // and their sum is at most half of MaxBridge.
        bool BridgeToContour(int k, Vector2 p)
        {
            LayerSegment nearest = default;
            Vector2 foot = default;
            // The squared limit (0.4 step)² keeps distant segments out, and <= lets a later
            // segment at equal distance win.
            float closest = step * .4f * step * .4f; bool any = false;
            foreach (var e in skin[k])
            {
                if (--bridgeBudget < 0) return false;
                var d = e.B - e.A; var l = d.LengthSquared(); if (l < 1e-8f) continue;
                // Projection clamps t to [0, 1]: for A = (0,0), B = (2,0) and p = (3,1), t = 1.5
                // clamps to 1 and the foot is (2,0).
                var candidate = e.A + Math.Clamp(Vector2.Dot(p - e.A, d) / l, 0, 1) * d;
                float dist = Vector2.DistanceSquared(p, candidate);
                if (dist <= closest) { closest = dist; nearest = e; foot = candidate; any = true; }
            }
            if (!any) return false;
            float max = TreeSupportFoundation.MaxBridge((float)s.Nozzle) * .5f;
            float contactRadius = (float)s.Nozzle * .72f;
            float wA = ContourReach(nearest.A), wB = ContourReach(nearest.B);
            // A checker that ran out of budget during the walks makes the bridge fail.
            return !previous.Exhausted && wA >= 0 && wB >= 0 && wA + wB <= max;
            float ContourReach(Vector2 end)
            {
                float length = Vector2.Distance(foot, end);
                if (length < 1e-6f) return -1;
                float active = Math.Min(length, max);
                // Samples every quarter nozzle: with nozzle 0.4 and active 0.5, ceil(0.5 / 0.1) =
                // 5 samples at 0.1 to 0.5.
                int samples = Math.Max(1, (int)Math.Ceiling(active / (s.Nozzle * .25)));
                for (int i = 1; i <= samples; i++)
                {
                    float reach = active * i / samples;
                    var q = Vector2.Lerp(foot, end, reach / length);
                    // Returns the distance of the first sample that touches layer k - 1 material;
                    // -1 means the foot sits on this end or nothing was hit.
                    if (!previous.IsFree(k - 1, q, contactRadius)) return reach;
                }
                return -1;
            }
        }
    }
    /// <summary>
    /// Counts cells inside on layers 2 and up that no support on the one or two layers below
    /// reaches. When model is given, it also accepts model material under the nearest skin foot, or
    /// a chord along that skin anchored at both ends.
    /// </summary>
    public static int Uncovered(bool[][] inside, LayerSegment[][] supports, int w, int h, float x0, float y0, float step, PrintSettings s, CancellationToken ct, IReadOnlyList<FdmLayer>? model = null, bool[][]? missingMask = null)
    {
        var supportRadius = (float)s.Nozzle * .72f;
        var tips = new SupportContourClearance(supports, s.Nozzle, ct);
        // Two checkers over the same supports keep separate Exhausted states, one for layer - 1
        // and one for layer - 2.
        var gapTips = new SupportContourClearance(supports, s.Nozzle, ct);
        int missingCount = 0;
        // With step 0.5, reach is 0.9 unless half of MaxBridge is smaller.
        float reach = Math.Min(step * 1.8f, TreeSupportFoundation.MaxBridge((float)s.Nozzle) * .5f);
        // Prüfpfade sind E/F-Extrusionssegmente, kein Halbmesser um einen Punkt. Für jeden Stützanfang werden
        // Sehne (Überhang) und Fuß-Stud (lokaler Zwischenboden) dieser echten Bewegung geprüft.
        var actual = model is null ? null : new SupportContourClearance(ModelSegments(model, ct), s.Nozzle, ct);
        var actualModel = model is null ? null : model.Select(l => Segments(l.Paths.Where(p => FdmSkinMinimum.IsSkin(p.Kind)), ct)).ToArray();
        // Prüfbudget: Jede aktive Innenreihe (inkl. aller Schicht-3-Zellen) braucht Überbrückung; teure Suche muss begrenzt bleiben.
        long budget = 16_000_000L;
        for (int layer = 2; layer < inside.Length; layer++)
        {
            for (int index = 0; index < inside[layer].Length; index++)
            {
                if (!inside[layer][index]) continue;
                ct.ThrowIfCancellationRequested();
                // index % w is the column and index / w the row.
                var point = new Vector2(x0 + (index % w + .5f) * step, y0 + (index / w + .5f) * step);
                bool covered = Contact(point, reach);
                if (!covered && actual is not null && actualModel is not null)
                {
                    LayerSegment actualFoot = default;
                    Vector2 foot = default;
                    float closest = step * .41f * step * .41f; bool any = false;
                    foreach (var e in actualModel[layer])
                    {
                        // Once the shared budget runs out, the check below fails and the cell
                        // stays uncovered.
                        if (--budget < 0) break;
                        var d = e.B - e.A; var l = d.LengthSquared(); if (l < 1e-9f) continue;
                        var candidate = e.A + Math.Clamp(Vector2.Dot(point - e.A, d) / l, 0, 1) * d;
                        float dist = Vector2.DistanceSquared(point, candidate);
                        if (dist <= closest) { closest = dist; foot = candidate; actualFoot = e; any = true; }
                    }
                    if (any && budget >= 0)
                    {
                        // The overhang radius is clamped to at most 0.95 nozzle: nozzle 0.4, layer
                        // 0.2 and 45° give min(0.38, 0.4) = 0.38.
                        float overhangRadius = (float)Math.Min(s.Nozzle * .95, Math.Max(s.Nozzle * .72, s.Layer / Math.Tan(s.SupportOverhangAngle * Math.PI / 180) + s.Nozzle * .5));
                        bool candidateCovered = (!actual.IsFree(layer - 1, foot, overhangRadius) && !actual.Exhausted) || Contact(foot, reach);
                        if (!candidateCovered)
                        {
                            // The full MaxBridge applies here, unlike the half used in
                            // AddContacts.
                            float max = TreeSupportFoundation.MaxBridge((float)s.Nozzle);
                            float wA = BridgeReach(actualFoot.A, foot, max), wB = BridgeReach(actualFoot.B, foot, max);
                            candidateCovered = wA >= 0 && wB >= 0 && wA + wB <= max && !actual.Exhausted && !tips.Exhausted;
                        }
                        covered = candidateCovered;
                    }
                }
                if (!covered)
                {
                    missingCount++;
                    // missingMask is only set, never cleared, and needs arrays matching inside.
                    if (missingMask is not null) missingMask[layer][index] = true;
                }
            }
            // These local functions capture the current layer, so layer - 1 and layer - 2 follow
            // the outer loop.
            bool Contact(Vector2 q, float r)
                => (!tips.IsFree(layer - 1, q, r) && !tips.Exhausted) || (!gapTips.IsFree(layer - 2, q, r) && !gapTips.Exhausted);
            bool ActualContact(Vector2 q)
                => actual is not null && (!actual.IsFree(layer - 1, q, supportRadius) && !actual.Exhausted);
            // Every sample draws on the shared budget; a hit is model material on layer - 1 or
            // support on either of the two layers below.
            float BridgeReach(Vector2 end, Vector2 foot, float max)
            {
                float length = Vector2.Distance(foot, end);
                if (length < 1e-6f) return -1;
                float active = Math.Min(length, max);
                int samples = Math.Max(1, (int)Math.Ceiling(active / (s.Nozzle * .25)));
                for (int i = 1; i <= samples; i++)
                {
                    if (--budget < 0) return -1;
                    float reach = active * i / samples;
                    var q = Vector2.Lerp(foot, end, reach / length);
                    if (ActualContact(q) || Contact(q, supportRadius)) return reach;
                }
                return -1;
            }
        }
        return missingCount;
    }
    /// <summary>
    /// Returns null when every support segment keeps a nozzle width clear of the model paths on its
    /// own layer. Otherwise it returns one message for the first failure, reporting the layer
    /// 1-based or naming budget exhaustion.
    /// </summary>
    public static string? AuditClearance(IReadOnlyList<FdmLayer> model, LayerSegment[][] supports, PrintSettings s, CancellationToken ct)
    {
        var clearance = new SupportContourClearance(ModelSegments(model, ct), s.Nozzle, ct);
        for (int layer = 0; layer < supports.Length; layer++)
            foreach (var e in supports[layer])
            {
                ct.ThrowIfCancellationRequested();
                if (!clearance.IsSegmentFree(layer, e, (float)s.Nozzle))
                    return clearance.Exhausted ? "Hohlraum: Budget der Stütz-Kollisionsprüfung überschritten." : $"Schicht {layer + 1}: Innenstütze berührt geplante Modellbahn.";
            }
        return null;
    }
}
// Ergänzt fehlende Stützbrücken in Hohlräumen, deren beide Enden auf tragender Unterlage liegen.
internal static class FdmHollowBridgeRecovery
{
    /// <summary>
    /// For each layer k whose next layer has missing cells, adds chords on layer k held by material
    /// on layer k - 1. It returns the tree with those additions and counts them in bridges. The
    /// 1,200,000-probe cap spans all layers.
    /// </summary>
    public static LayerSegment[][] Build(LayerSegment[][] model, LayerSegment[][] tree, bool[][] missing, int w, int h, float x0, float y0, float step, PrintSettings s, CancellationToken ct, out int bridges)
    {
        // Working on copies of tree means chords added on layer k join the backing when layer k +
        // 1 is processed.
        var additions = tree.Select(a => a.ToList()).ToArray(); bridges = 0; long probes = 0;
        float nozzle = (float)s.Nozzle; float max = TreeSupportFoundation.MaxBridge(nozzle), reach = Math.Min(step * 1.8f, max * .5f);
        for (int k = 1; k < model.Length - 1; k++)
        {
            ct.ThrowIfCancellationRequested();
            if (!missing[k + 1].Any(v => v)) continue;
            // Backing is built from model and support segments of the layer below, cut into
            // fragments.
            var backing = new TreeSupportFoundation.Backing(model[k - 1].Concat(additions[k - 1]).SelectMany(Fragments), nozzle, 0.43f);
            // The checker holds a single layer, so it is always queried at index 0.
            var blocked = new SupportContourClearance([model[k].Concat(additions[k]).ToArray()], s.Nozzle, ct);
            var local = new List<LayerSegment>();
            var directions = new List<Vector2> { Vector2.Zero };
            // Offsets are zero plus rings every nozzle width in 45° steps: nozzle 0.4 and reach
            // 1.0 give rings at 0.4 and 0.8, so 17 offsets.
            for (float r = nozzle; r <= reach * .9f; r += nozzle) for (int j = 0; j < 8; j++) directions.Add(r * new Vector2(MathF.Cos(j * MathF.PI / 4), MathF.Sin(j * MathF.PI / 4)));
            foreach (int index in Enumerable.Range(0, missing[k + 1].Length).Where(i => missing[k + 1][i]))
            {
                if (probes > 1_200_000) break; if (blocked.Exhausted) break;
                var p = new Vector2(x0 + (index % w + .5f) * step, y0 + (index / w + .5f) * step);
                // Cells within reach of a chord already placed on this layer are skipped.
                if (local.Any(a => DSq(p, a) <= reach * reach)) continue;
                // Kürzeste kollisionsfreie Sehne wählen, deren beide Enden getragen sind.
                LayerSegment? best = null; float bestDistance = float.MaxValue;
                foreach (var d in directions)
                {
                    // A zero-length segment tests whether the offset point itself is clear.
                    var q = p + d; if (!Tested(new(q, q))) continue;
                    for (int rr = 0; rr < 8; rr++)
                    {
                        // Eight orientations in 22.5° steps span 180°, and each chord extends both
                        // ways, so all directions are covered.
                        var v = new Vector2(MathF.Cos(rr * MathF.PI / 8), MathF.Sin(rr * MathF.PI / 8));
                        float negative = Reach(-1); if (negative < 0) continue;
                        float positive = Reach(1); if (positive < 0 || positive + negative > max) continue;
                        // Doubling the offset length favours chords passing near the missing cell.
                        var chord = new LayerSegment(q - v * negative, q + v * positive); float distance = positive + negative + d.Length() * 2;
                        if (distance < bestDistance && Tested(chord) && backing.AllowsChord(chord, ct)) { best = chord; bestDistance = distance; }
                        // Schrittweise nach außen, bis der Endpunkt auf tragender Unterlage liegt.
                        float Reach(float sign)
                        {
                            // Steps outward 0.45 nozzle at a time; it returns -1 if the path gets
                            // blocked or max is passed before an end lands on backing.
                            float along = nozzle * .45f;
                            while (along <= max)
                            {
                                var end = q + v * (sign * along);
                                if (!Tested(new(q, end))) return -1;
                                if (backing.Contains(end)) return along;
                                along += nozzle * .45f;
                            }
                            return -1;
                        }
                    }
                    // A chord shorter than three nozzle widths ends the search over further
                    // offsets.
                    if (bestDistance < nozzle * 3) break;
                }
                if (best is { } e) { local.Add(e); bridges++; }
                // Every call counts as a probe. A segment fails if it comes within a nozzle width
                // of layer k material or meets a chord already chosen on this layer.
                bool Tested(LayerSegment e) { probes++; return probes <= 1_200_000 && blocked.IsSegmentFree(0, e, nozzle) && !local.Any(a => MovementCrosses(a, e)); }
            }
            additions[k].AddRange(local);
        }
        return [.. additions.Select(a => a.ToArray())];
        // Prüft die echte Kontaktbewegung: Schneiden sich die beiden Extrusionssegmente, kollidieren sie.
        // Kommen sie sich näher als die Düsenbreite, ist der freie Abstand zu klein und kollidiert ebenfalls (statt fälschlich „frei").
        bool MovementCrosses(LayerSegment a, LayerSegment b)
            => Cross(a.A, a.B, b.A) * Cross(a.A, a.B, b.B) < 0 && Cross(b.A, b.B, a.A) * Cross(b.A, b.B, a.B) < 0
               || Math.Min(Math.Min(DSq(a.A, b), DSq(a.B, b)), Math.Min(DSq(b.A, a), DSq(b.B, a))) < nozzle * nozzle;
        // Tessellierung in Stücke von höchstens vier Düsenbreiten.
        IEnumerable<LayerSegment> Fragments(LayerSegment e)
        {
            // For example, a 3.5-long segment with nozzle 0.4 gives ceil(3.5 / 1.6) = 3 pieces.
            int n = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(e.A, e.B) / (nozzle * 4)));
            return Enumerable.Range(0, n).Select(j => new LayerSegment(Vector2.Lerp(e.A, e.B, j / (float)n), Vector2.Lerp(e.A, e.B, (j + 1) / (float)n)));
        }
    }
    /// <summary>
    /// Squared distance from p to the segment; a zero-length segment measures to A.
    /// </summary>
    static float DSq(Vector2 p, LayerSegment e) { var d = e.B - e.A; var l = d.LengthSquared(); return Vector2.DistanceSquared(p, e.A + (l > 0 ? Math.Clamp(Vector2.Dot(p - e.A, d) / l, 0, 1) : 0) * d); }
    /// <summary>
    /// Two-dimensional cross product: positive when c lies left of a→b, negative right, zero when
    /// collinear.
    /// </summary>
    static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
}
