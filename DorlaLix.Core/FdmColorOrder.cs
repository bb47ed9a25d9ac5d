/*
 * Reorders extrusion paths inside each layer so the print needs fewer filament slot changes and,
 * when a purge matrix is given, less purge. Optimize splits every layer into phases. A phase is a
 * maximal run of consecutive extruding paths of one Kind with known slots, and any other path
 * becomes a barrier phase. Consecutive non-barrier phases, even across layers, form one run that
 * OptimizeRun solves by dynamic programming over the best slot orders from Routes. Only the slot
 * order inside a phase changes; phases and same-slot paths keep their order, and Scan rejects any
 * result that is no better.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>Schichtübergreifende Minimierung der Farbwechsel unter Wahrung der Struktur-Reihenfolge.</summary>
public static class FdmColorOrder
{
    /// <summary>
    /// Weights each from-to count, indexed previous*8+next, by VolumeMm3 at the same index; zero
    /// without a matrix.
    /// </summary>
    private static double PurgeVolume(int[] counts, FdmPurgeMatrix? matrix)
    {
        return matrix is null ? 0 : counts.Select((n, index) => n * matrix.VolumeMm3[index]).Sum();
    }

    /// <summary>
    /// Paths with fewer than two points, or only equal points, count as not extruding.
    /// </summary>
    private static bool HasExtrusion(FdmPath path)
    {
        for (var i = 1; i < path.Points.Length; i++)
            if (path.Points[i] != path.Points[i - 1]) return true;
        return false;
    }
    /// <summary>
    /// Slots 0 to 7 fit the 8x8 transition table and the 8-bit phase masks.
    /// </summary>
    private static bool Known(FdmPath path)
    {
        var slot = path.Slot;
        return slot >= 0 && slot < 8;
    }
    /// <summary>
    /// Counts slot changes between consecutive known extruding paths in print order. Non-extruding
    /// paths are skipped without breaking the chain, while an unknown slot resets previous, so no
    /// change is counted across it. The last element holds the slot of the first known extruding
    /// path, or -1.
    /// </summary>
    private static (int Transitions, int[] Counts, int UnknownCount, int FirstSlot) Scan(FdmLayer[] layers, CancellationToken ct)
    {
        int[] counts = new int[64]; int previous = -1; int first = -1; int transitions = 0; int unknown = 0;
        foreach (var layer in layers) foreach (var path in layer.Paths)
        {
            ct.ThrowIfCancellationRequested();
            if (!HasExtrusion(path)) continue;
            if (!Known(path)) { unknown++; previous = -1; continue; }
            int slot = path.Slot; if (first < 0) first = slot;
            if (previous >= 0 && previous != slot) { counts[previous * 8 + slot]++; transitions++; }
            previous = slot;
        }
        return (transitions, counts, unknown, first);
    }
    public static FdmColorPlan Inspect(FdmJob job, CancellationToken ct = default)
    {
        var (transitions, counts, unknown, first) = Scan(job.Layers, ct);
        // Clones the counts so the plan's two tables are separate arrays.
        return new FdmColorPlan(job, transitions, transitions, counts, (int[])counts.Clone(), unknown, first);
    }
    public static FdmColorPlan Optimize(FdmJob job, FdmPurgeMatrix? matrix = null, CancellationToken ct = default)
    {
        // Any feed other than "ACE" gets an empty plan with zero counts and no reordering.
        if (job.Settings.Feed != "ACE") return new FdmColorPlan(job, 0, 0, new int[64], new int[64], 0, -1);
        var before = Scan(job.Layers, ct);
        // Reordering writes into these copied path arrays, so job.Layers stays intact for the
        // fallback below.
        var layers = job.Layers.Select(l => l with { Paths = (FdmPath[])l.Paths.Clone() }).ToArray();

        var phases = new List<Phase>();
        for (int layer = 0; layer < layers.Length; layer++)
        {
            ct.ThrowIfCancellationRequested();
            var paths = layers[layer].Paths;
            for (int i = 0; i < paths.Length; )
            {
                ct.ThrowIfCancellationRequested();
                var first = paths[i];
                // Unknown or non-extruding paths become single-path phases with mask 0, and these
                // split the runs.
                if (!Known(first) || !HasExtrusion(first)) { phases.Add(new(layer, i, 1, 0)); i++; continue; }
                // The mask holds one bit per slot used, e.g. slots 0 and 3 give 0b1001.
                int j = i + 1; int mask = 1 << first.Slot;
                for (; j < paths.Length; j++)
                {
                    ct.ThrowIfCancellationRequested();
                    var path = paths[j];
                    if (path.Kind != first.Kind || !Known(path) || !HasExtrusion(path)) break;
                    mask |= 1 << path.Slot;
                }
                phases.Add(new(layer, i, j - i, mask));
                i = j;
            }
        }
        var routeCache = new Dictionary<int, Route[,]>();
        for (int i = 0; i < phases.Count; )
        {
            ct.ThrowIfCancellationRequested();
            if (phases[i].Mask == 0) { i++; continue; }
            // A run ends at the next barrier phase and may span several layers.
            int end = i + 1;
            while (end < phases.Count && phases[end].Mask != 0) end++;
            OptimizeRun(phases, i, end, layers, matrix, routeCache, ct);
            i = end;
        }
        var after = Scan(layers, ct);
        double oldPurge = PurgeVolume(before.Counts, matrix), newPurge = PurgeVolume(after.Counts, matrix);
        // The reordering is kept only if neither the change count nor the purge volume (with 1e-6
        // tolerance) got worse; otherwise the original layers and counts are reported.
        if (after.Transitions > before.Transitions || newPurge > oldPurge + 1e-6) { layers = job.Layers; after = before; }
        var warnings = job.Warnings.Append($"ACE-Bahnplanung: {before.Transitions:N0} → {after.Transitions:N0} erkennbare Wechsel (phasenweise, schichtübergreifend); {after.UnknownCount:N0} unzugeordnete Extrusionsbahnen. Druckfreigabe erfordert zusätzlich vollständige Turmplanung.").ToArray();
        return new FdmColorPlan(job with { Layers = layers, Warnings = warnings, Complete = job.Complete && after.UnknownCount == 0 }, before.Transitions, after.Transitions, after.Counts, before.Counts, after.UnknownCount, after.FirstSlot);
    }
    private readonly record struct Phase(int Layer, int Start, int Count, int Mask);
    /// <summary>
    /// Stores, per phase and end slot, the end slot of the previous phase (8 at run start) and the
    /// slot printed first.
    /// </summary>
    private readonly record struct Choice(int Previous, int First);
    private sealed record Route(int[] Slots, double Purge);
    private readonly record struct Cost(int Changes, double Purge)
    {
        public bool BetterThan(Cost other) => Changes < other.Changes || (Changes == other.Changes && Purge < other.Purge - 1e-9);
    }
    /// <summary>
    /// Tries all n! slot orders of the mask, up to 40320 for eight slots, and keeps the order with
    /// the least neighbour purge for each (first, last) pair. Unlinkable pairs stay null, such as
    /// first equal to last when more than one slot is set.
    /// </summary>
    private static Route[,] Routes(int mask, FdmPurgeMatrix? matrix, CancellationToken ct)
    {
        var routes = new Route[8, 8]; var path = new int[BitOperations.PopCount((uint)mask)];
        void Search(int remaining, int depth, double purge)
        {
            ct.ThrowIfCancellationRequested();
            if (remaining == 0)
            {
                int start = path[0], end = path[^1]; var r = routes[start, end];
                if (r is null || purge < r.Purge - 1e-9) routes[start, end] = new((int[])path.Clone(), purge);
                return;
            }
            for (int s = 0; s < 8; s++) if ((remaining & 1 << s) != 0)
            {
                path[depth] = s; double add = depth == 0 ? 0 : matrix?.Get(path[depth - 1], s) ?? 0;
                Search(remaining ^ (1 << s), depth + 1, purge + add);
            }
        }
        Search(mask, 0, 0);
        return routes;
    }
    private static void OptimizeRun(List<Phase> phases, int start, int end, FdmLayer[] layers, FdmPurgeMatrix? matrix, Dictionary<int, Route[,]> routeCache, CancellationToken ct)
    {
        // Changes of int.MaxValue/4 leaves room for additions without overflow. Index 8 of costs
        // means run start with no colour yet, at cost 0.
        var infinity = new Cost(int.MaxValue / 4, double.PositiveInfinity); var choices = new Choice[end - start, 8];
        var costs = Enumerable.Repeat(infinity, 9).ToArray(); costs[8] = new Cost(0, 0);
        for (int phase = start; phase < end; phase++)
        {
            ct.ThrowIfCancellationRequested();
            int mask = phases[phase].Mask; int n = BitOperations.PopCount((uint)mask);
            if (!routeCache.TryGetValue(mask, out var routes)) routeCache[mask] = routes = Routes(mask, matrix, ct);
            var next = Enumerable.Repeat(infinity, 9).ToArray();
            for (int s = 0; s < 8; s++) if ((mask & 1 << s) != 0)
            {
                Cost best = infinity; int bestPrevious = -1;
                // Entering slot s costs one change plus matrix purge, unless p is already s or is
                // the run start.
                for (int p = 0; p <= 8; p++) if (costs[p].Changes != infinity.Changes)
                {
                    bool transition = p != s && p != 8;
                    var c = new Cost(costs[p].Changes + (transition ? 1 : 0), costs[p].Purge + (transition ? matrix?.Get(p, s) ?? 0 : 0));
                    if (c.BetterThan(best)) { best = c; bestPrevious = p; }
                }
                if (bestPrevious < 0) continue;
                for (int last = 0; last < 8; last++)
                {
                    var route = routes[s, last]; if (route is null) continue;
                    // A phase with n slots needs n-1 changes plus its route's purge. Example
                    // without matrix: phases {0,1} then {1,2}. Order 0,1 ends on 1 with one
                    // change, so phase two starts on 1 for free and ends on 2 with two changes in
                    // total.
                    var c = new Cost(best.Changes + n - 1, best.Purge + route.Purge);
                    if (c.BetterThan(next[last])) { next[last] = c; choices[phase - start, last] = new(bestPrevious, s); }
                }
            }
            costs = next;
        }
        // Takes the cheapest end slot of the last phase, then follows the choices backwards.
        int choice = Enumerable.Range(0, 8).OrderBy(s => costs[s].Changes).ThenBy(s => costs[s].Purge).First();
        for (int phase = end - 1; phase >= start; phase--)
        {
            ct.ThrowIfCancellationRequested();
            var record = choices[phase - start, choice]; var p = phases[phase];
            if (BitOperations.PopCount((uint)p.Mask) > 1)
            {
                var paths = layers[p.Layer].Paths; var replacement = new FdmPath[p.Count]; int target = 0;
                var route = routeCache[p.Mask][record.First, choice] ?? throw new InvalidOperationException("ACE-Bahnplan: keine Farbreihenfolge.");
                // Collects paths one slot at a time in route order, so paths with the same slot
                // keep their relative order.
                foreach (int slot in route.Slots)
                    for (int i = p.Start; i < p.Start + p.Count; i++)
                    {
                        // Cancellation is checked once every 4096 indices.
                        if ((i & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
                        if (paths[i].Slot == slot) replacement[target++] = paths[i];
                    }
                // Target equals Count only if every path was placed exactly once.
                if (target != p.Count) throw new InvalidOperationException("ACE-Bahnplan: Pfadanzahl verändert.");
                Array.Copy(replacement, 0, paths, p.Start, p.Count);
            }
            choice = record.Previous;
        }
    }
}
