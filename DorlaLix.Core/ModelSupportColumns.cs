/*
 * Plans support columns under the contact cells of a w-by-h grid. Each contact cell gets an X and
 * a Y candidate segment through its centre, and layers are walked upward, checking both against
 * bed edges and clearance. A free run that starts on the bed or on backed material becomes a span
 * up to the contacts it reaches. For each cell, the axis that reaches more contacts wins.
 */
using System.Linq;
using System.Numerics;

namespace DorlaLix.Core;

internal static class ModelSupportColumns
{
    public static LayerSegment[][] Build(IReadOnlyList<LayerSegment[]> layers, bool[][] contacts,
        int w, int h, float x0, float y0, float step, PrintSettings s, CancellationToken ct,
        float bedWidth, float bedDepth, Func<int, LayerSegment, bool> backed, out int unresolved, bool hollow = false)
    {
        unresolved = 0;
        float half = (float)s.Nozzle * 0.5f;
        // Half-length of each candidate segment, never less than half the nozzle; with a 0.4
        // nozzle and step 1 it is 0.27.
        float length = MathF.Max(half, step * 0.27f);
        int cellCount = w * h;
        int[] targets = [.. Enumerable.Repeat(-1, cellCount)];
        int contactCellCount = 0;
        // contacts[index] describes layer index - 2. Ascending order leaves targets holding each
        // cell's highest contact layer, and every (layer, cell) contact is counted.
        for (int index = 2; index < contacts.Length; index++)
        {
            for (int cell = 0; cell < cellCount; cell++)
            {
                if (contacts[index][cell])
                {
                    targets[cell] = index - 2;
                    contactCellCount++;
                }
            }
        }
        int[] contactCells = [.. Enumerable.Range(0, cellCount).Where(i => targets[i] >= 0)];
        LayerSegment[,] candidates = new LayerSegment[contactCells.Length, 2];
        int[,] placements = new int[contactCells.Length, 2];
        List<Span>[,] spans = new List<Span>[contactCells.Length, 2];
        int[,] counts = new int[contactCells.Length, 2];
        for (int entry = 0; entry < contactCells.Length; entry++)
        {
            int cell = contactCells[entry];
            // Column is cell % w and row is cell / w; with w = 10, cell 23 centres at (x0 +
            // 3.5·step, y0 + 2.5·step).
            Vector2 centre = new(x0 + (cell % w + 0.5f) * step, y0 + (cell / w + 0.5f) * step);
            candidates[entry, 0] = new LayerSegment(centre - new Vector2(length, 0), centre + new Vector2(length, 0));
            candidates[entry, 1] = new LayerSegment(centre - new Vector2(0, length), centre + new Vector2(0, length));
            for (int axis = 0; axis < 2; axis++) { placements[entry, axis] = -1; spans[entry, axis] = []; }
        }
        var clearance = new SupportContourClearance(layers, s.Nozzle, ct, !hollow);
        for (int layer = 0; layer < layers.Count - 2; layer++)
        {
            ct.ThrowIfCancellationRequested();
            for (int entry = 0; entry < contactCells.Length; entry++)
            {
                int cell = contactCells[entry];
                // No support is needed above a cell's highest contact.
                if (layer > targets[cell]) continue;
                for (int axis = 0; axis < 2; axis++)
                {
                    LayerSegment candidate = candidates[entry, axis];
                    // Both ends must stay half a nozzle inside every bed edge; hollow prints test
                    // clearance at a full nozzle width.
                    bool free = candidate.A.X >= half && candidate.A.Y >= half && candidate.B.X + half <= bedWidth
                        && candidate.B.Y + half <= bedDepth && clearance.IsSegmentFree(layer, candidate, hollow ? half * 2 : half);
                    // Once clearance reports exhaustion, the plan is abandoned.
                    if (clearance.Exhausted) return null;
                    // A blocked layer breaks the run, so a new run must again start on the bed or
                    // on backed material.
                    if (!free) { placements[entry, axis] = -1; continue; }
                    if (placements[entry, axis] < 0 && (layer == 0 || backed(layer - 1, candidate))) placements[entry, axis] = layer;
                    int first = placements[entry, axis];
                    // A contact reached by an active run extends the last span when the start
                    // matches, so one span runs from its base to its highest reached contact.
                    if (first >= 0 && contacts[layer + 2][cell])
                    {
                        var contactSpans = spans[entry, axis];
                        if (contactSpans.Count > 0 && contactSpans[^1].First == first) contactSpans[^1] = new(first, layer);
                        else contactSpans.Add(new(first, layer));
                        counts[entry, axis]++;
                    }
                }
            }
        }
        List<LayerSegment>[] columns = [.. Enumerable.Range(0, layers.Count).Select(_ => new List<LayerSegment>())];
        int resolved = 0;
        for (int entry = 0; entry < contactCells.Length; entry++)
        {
            ct.ThrowIfCancellationRequested();
            // Ties keep the X candidate.
            int axis = counts[entry, 1] > counts[entry, 0] ? 1 : 0;
            resolved += counts[entry, axis];
            foreach (Span span in spans[entry, axis])
                for (int layer = span.First; layer <= span.Last; layer++) columns[layer].Add(candidates[entry, axis]);
        }
        // Counts contacts the chosen axis missed, plus every set cell of contacts[1], which the
        // loops above never inspect.
        unresolved = contactCellCount - resolved + (contacts.Length > 1 ? contacts[1].Count(v => v) : 0);
        return [.. columns.Select(c => c.ToArray())];
    }

    private record struct Span(int First, int Last);
}
