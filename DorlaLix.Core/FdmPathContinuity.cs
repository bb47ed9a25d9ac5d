/*
 * Joins fill, solid, support and ironing paths within each layer wherever their endpoints
 * coincide, and separately recomputes filament and motion totals for a job. Apply cuts each layer
 * into runs of consecutive paths with the same kind and slot, hands each run to Connect, and keeps
 * every other path where it was. Connect puts both ends of every open path into a tolerance grid
 * and asks FindPeer for a single nearby partner end. It keeps only mutual pairs and walks the
 * resulting chains with Emit. Recalculate reads the finished paths, sets the filament and time
 * totals, and appends its figures as warnings beside the joining summary.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>
/// Fügt Bahnen derselben Art und Schicht, deren Enden zusammenfallen, zu längeren
/// Bahnen zusammen. Verbunden wird nur an gemeinsamen Endpunkten; freie
/// Bereiche werden dadurch nicht überbrückt. Ungepaarte Bahnen bleiben
/// als eigene Bahnen erhalten.
/// </summary>
public static class FdmPathContinuity
{
    /// <summary>Toleranz (mm) für zusammenfallende Endpunkte, gegen Float-Drift.</summary>
    private const float Tolerance = 0.002f;

    /// <summary>
    /// Only these kinds are ever merged; every other kind passes through Apply untouched and in its
    /// original position.
    /// </summary>
    private static bool Joinable(FdmPathKind kind) =>
        kind is FdmPathKind.Infill or FdmPathKind.Top
            or FdmPathKind.Bottom or FdmPathKind.Support;

    /// <summary>Verbindet je Schicht aufeinanderfolgende Bahnen gleicher Art und
    /// gleichen Slots und hängt eine Zusammenfassung an die Warnungen an.</summary>
    public static FdmJob Apply(FdmJob job, CancellationToken ct = default)
    {
        // Layers are rebuilt into a new array, and a new job is returned through with, so the
        // incoming job is left as it was.
        var layers = new FdmLayer[job.Layers.Length];
        // before and after count only paths that went through Connect, so their difference is the
        // number of paths absorbed into longer ones.
        long before = 0;
        long after = 0;
        for (int i = 0; i < layers.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var layer = job.Layers[i];
            var paths = new List<FdmPath>();
            int j = 0;
            while (j < layer.Paths.Length)
            {
                ct.ThrowIfCancellationRequested();
                var path = layer.Paths[j];
                // Paths with fewer than two points have no usable ends, so they are kept as they
                // are, like non-joinable kinds, and they also end any run.
                if (!Joinable(path.Kind) || path.Points.Length < 2)
                {
                    paths.Add(path);
                    j++;
                    continue;
                }
                // The run grows only while kind, slot and point count still match, so joins never
                // reach across a differing path; e.g. Infill, Infill, Support, Infill gives runs
                // [0..2), [2..3) and [3..4).
                int end = j + 1;
                while (end < layer.Paths.Length && layer.Paths[end].Kind == path.Kind
                    && layer.Paths[end].Slot == path.Slot && layer.Paths[end].Points.Length >= 2) end++;
                var group = layer.Paths[j..end];
                var merged = Connect(group, ct);
                before += group.Length;
                after += merged.Length;
                paths.AddRange(merged);
                j = end;
            }
            layers[i] = layer with { Paths = paths.ToArray() };
        }
        string line = $"Bahnkontinuität: {before:N0} → {after:N0} Infill-/Deck-/Boden-/Stützbahnen; {before - after:N0} verbundene Teilstücke (keine Verbindung über freie Bereiche).";
        return job with { Layers = layers, Warnings = job.Warnings.Append(line).ToArray() };
    }

    /// <summary>
    /// Returns at most as many paths as it receives; each output path is one chain of inputs in
    /// walk order and carries the other properties of the chain's first path.
    /// </summary>
    private static FdmPath[] Connect(FdmPath[] paths, CancellationToken ct)
    {
        // A lone path has nothing to join with and is returned in the same array.
        if (paths.Length < 2) return paths;
        int n = paths.Length;

        // Entry 2*i is the start and 2*i+1 the end of path i, so entry/2 gives the path and
        // entry^1 the opposite end of that path.
        var vertices = new Vector2[2 * n];
        var peers = new int[2 * n];
        Array.Fill(peers, -1);
        // Grid cells are one tolerance wide, so two points within tolerance of each other always
        // fall in the same cell or in neighbouring cells.
        var bins = new Dictionary<(long x, long y), List<int>>();

        for (int i = 0; i < n; i++)
        {
            if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
            var p = paths[i].Points;
            vertices[2 * i] = p[0];
            vertices[2 * i + 1] = p[^1];
            // Geschlossene Schleifen werden nicht mit anderen Bahnen verbunden.
            if (p[0] == p[^1]) continue;
            for (int entry = 2 * i; entry <= 2 * i + 1; entry++)
            {
                var key = CellOf(vertices[entry]);
                if (!bins.TryGetValue(key, out var list)) bins[key] = list = [];
                list.Add(entry);
            }
        }
        for (int entry = 0; entry < peers.Length; entry++)
        {
            if ((entry & 1023) == 0) ct.ThrowIfCancellationRequested();
            var p = paths[entry / 2].Points;
            // Closed loops were never put into the grid, so their peers stay -1 and each is
            // emitted on its own.
            if (p[0] == p[^1]) continue;
            peers[entry] = FindPeer(entry, vertices, bins);
        }
        // Gegenseitigkeit erzwingen: nur Paare, die sich gegenseitig gewählt
        // haben, werden verbunden.
        for (int entry = 0; entry < peers.Length; entry++)
        {
            int peer = peers[entry];
            // A one-sided choice is dropped, e.g. when entry 3 chose 6 but 6 saw a second
            // candidate and got -1.
            if (peer >= 0 && peers[peer] != entry) peers[entry] = -1;
        }
        var used = new bool[n];
        var output = new List<FdmPath>(n);

        // Walks one chain from the given entry: entering at a start end reads the path forward,
        // entering at an end reads it backward. It then follows the peer of the opposite end until
        // there is no peer or the next path is already used.
        void Emit(int entry)
        {
            int idx = entry / 2;
            var points = new List<Vector2>();
            while (!used[entry / 2])
            {
                ct.ThrowIfCancellationRequested();
                int current = entry / 2;
                used[current] = true;
                var p = paths[current].Points;
                bool forward = (entry & 1) == 0;
                for (int i = 0; i < p.Length; i++)
                {
                    var v = forward ? p[i] : p[^(i + 1)];
                    // Skipping a point equal to the previous one removes the doubled joint where
                    // one path ends and the next begins.
                    if (points.Count == 0 || points[^1] != v) points.Add(v);
                }
                int exit = entry ^ 1;
                int next = peers[exit];
                if (next < 0) break;
                if (used[next / 2])
                {
                    // Zurück an der Startbahn: Schleife schließen, nicht doppeln.
                    if (next / 2 != idx || points[^1] == points[0]) break;
                    points.Add(points[0]);
                    break;
                }
                entry = next;
            }
            // A chain that has collapsed to fewer than two distinct points falls back to its
            // unchanged first path.
            output.Add(points.Count < 2 ? paths[idx] : paths[idx] with { Points = [.. points] });
        }

        // Chains start first from paths with a free end and enter through that end, so one walk
        // covers the whole chain; e.g. A→B→C with only A's start free is emitted once as A, B, C.
        for (int i = 0; i < n; i++)
        {
            if (used[i]) continue;
            if (peers[2 * i] < 0) Emit(2 * i);
            else if (peers[2 * i + 1] < 0) Emit(2 * i + 1);
        }
        // Any path still unused lies on a cycle with no free end; walking it from its first path's
        // start closes the cycle back onto that start.
        for (int i = 0; i < n; i++) if (!used[i]) Emit(2 * i);
        return output.ToArray();
    }

    /// <summary>Berechnet Filamentbedarf und Bewegungszeit neu und meldet
    /// kurze Einzelbahnen je Bahnart.</summary>
    public static FdmJob Recalculate(FdmJob job, CancellationToken ct = default)
    {
        // f sums filament, t sums motion time and length sums travel distance over all layers.
        double f = 0, t = 0;
        double length = 0;
        // last holds the end of the previous drawn path across layer changes too, so each travel
        // is the planar gap to the next path's start.
        Vector2? last = null;
        // One counter per enum value, indexed by the value's number.
        var shortPaths = new long[Enum.GetValues<FdmPathKind>().Length];
        for (int i = 0; i < job.Layers.Length; i++)
        {
            var layer = job.Layers[i];
            foreach (var path in layer.Paths)
            {
                ct.ThrowIfCancellationRequested();
                if (path.Points.Length < 2) continue;
                if (last is { } a)
                {
                    double g = Vector2.Distance(a, path.Points[0]);
                    // Travel uses a fixed rate of 120 per second without acceleration, e.g. a 60
                    // mm gap adds 0.5 s.
                    length += g; t += g / 120;
                }
                double kept = 0;
                for (int k = 1; k < path.Points.Length; k++)
                {
                    double l = Vector2.Distance(path.Points[k - 1], path.Points[k]);
                    f += FdmSliceJob.Extrusion(l, layer.Height, job.Settings, path.Width);
                    // Extrusion time comes from FdmSpeedPlanner per segment, passed the segment
                    // index and the 1-based layer number.
                    t += FdmSpeedPlanner.Duration(path, k - 1, l, i + 1, layer.Height, job.Settings);
                    kept += l;
                }
                // A path counts as short when its drawn length is positive and at most the nozzle
                // setting, e.g. 0.3 with a 0.4 nozzle.
                if (kept > 0 && kept <= job.Settings.Nozzle) shortPaths[(int)path.Kind]++;
                last = path.Points[^1];
            }
        }
        var counts = Enum.GetValues<FdmPathKind>().Select(k => $"{k} {shortPaths[(int)k]:N0}");
        return job with { FilamentMm = f, MotionSeconds = t, Warnings = job.Warnings.Append($"Nominale Fahrwege: {length / 1000:F2} m Leerfahrt, {t / 60:F1} min reine Bewegung (Extrusion mit Beschleunigungsmodell, Leerfahrt nominal; ohne Aufheizen, Rückzug und ACE-Spülzeit).").Append("Kurze Einzelbahnen (≤ Düsendurchmesser): " + string.Join(" · ", counts)).ToArray() };
    }

    /// <summary>Rasterzelle eines Punkts im Toleranzraster.</summary>
    internal static (long, long) CellOf(Vector2 p) =>
        ((long)Math.Floor(p.X / Tolerance), (long)Math.Floor(p.Y / Tolerance));

    /// <summary>Findet zu Eintrag <paramref name="e"/> den einzigen Kandidaten
    /// am selben Ort (Suche über 3×3 Zellen). Liegt ein Kandidat auf der eigenen
    /// Bahn oder gibt es einen zweiten Kandidaten, ist die Stelle mehrdeutig und
    /// es wird nichts verbunden.</summary>
    private static int FindPeer(int e, Vector2[] vertices, Dictionary<(long x, long y), List<int>> bins)
    {
        var p = vertices[e];
        var (cx, cy) = CellOf(p);
        int found = -1;
        // The 3×3 neighbourhood catches partners just across a cell border, and the exact distance
        // test below decides.
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            {
                if (!bins.TryGetValue((cx + dx, cy + dy), out var list)) continue;
                foreach (int f in list)
                {
                    if (f == e || Vector2.DistanceSquared(p, vertices[f]) > Tolerance * Tolerance) continue;
                    // Hitting the path's own other end, as on a nearly closed path, or a second
                    // candidate makes the spot ambiguous, and -1 leaves it unjoined.
                    if (f / 2 == e / 2 || found >= 0) return -1;
                    found = f;
                }
            }
        return found;
    }
}
