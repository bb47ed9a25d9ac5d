/*
 * Welds vertices with identical coordinates and then checks that every edge is shared by exactly
 * two faces. If some are not, it tries two repairs in order: merging open-edge vertices that lie
 * within a tiny distance of each other, then splitting faces whose open edges pass through other
 * open-edge vertices. After each stage it recounts the edges and returns as soon as the surface is
 * closed. Any failure returns the input mesh and colors unchanged, together with a message. The
 * split stage fans each affected face around a new centroid vertex and copies that face's color
 * byte to every new triangle, so there is still one color byte per face.
 */
using System.Numerics;

namespace DorlaLix.Core;

internal static class CutMeshPreparation
{
    private const double Tol = 0.0001;

    /// <summary>
    /// Orders the pair so that edges (5,2) and (2,5) count as one key.
    /// </summary>
    private static (int, int) Edge(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>
    /// Counts how many faces use each undirected edge. On a closed surface every count is 2; an
    /// open edge has 1, and an edge shared by three faces has 3.
    /// </summary>
    private static Dictionary<(int, int), int> Edges(IEnumerable<Face> faces)
    {
        var counts = new Dictionary<(int, int), int>();
        foreach (Face f in faces)
            foreach ((int a, int b) in new[] { Edge(f.A, f.B), Edge(f.B, f.C), Edge(f.C, f.A) })
                counts[(a, b)] = counts.GetValueOrDefault((a, b)) + 1;
        return counts;
    }

    internal static (Mesh Mesh, byte[]? Colors, string? Error) Prepare(Mesh mesh, byte[]? colors)
    {
        if (mesh.Faces.Length == 0)
            return (mesh, colors, "Modell enthält keine Dreiecke.");

        // Vertices with exactly equal coordinates get the same new index through map, and the
        // first occurrence becomes the kept vertex.
        var index = new Dictionary<Vector3, int>();
        var vertices = new List<Vector3>();
        var map = new int[mesh.Vertices.Length];
        for (int i = 0; i < map.Length; i++)
        {
            Vector3 v = mesh.Vertices[i];
            if (!index.TryGetValue(v, out int id)) { id = vertices.Count; index.Add(v, id); vertices.Add(v); }
            map[i] = id;
        }
        Face[] faces = mesh.Faces.Select(f => new Face(map[f.A], map[f.B], map[f.C])).ToArray();
        Dictionary<(int A, int B), int> counts = Edges(faces);
        if (counts.Values.All(n => n == 2)) return (new Mesh([.. vertices], faces), colors, null);

        // Weld boundary vertices that practically coincide; do not weld arbitrary
        // non-touching openings.
        int[] candidates = counts.Where(e => e.Value == 1).SelectMany(e => new[] { e.Key.A, e.Key.B }).Distinct().ToArray();
        (long, long, long) Cell(Vector3 v) => ((long)Math.Floor(v.X / Tol), (long)Math.Floor(v.Y / Tol), (long)Math.Floor(v.Z / Tol));
        // Grid of Tol-sized cells. Searching a cell and its 26 neighbours reaches every point
        // within Tol.
        var buckets = new Dictionary<(long, long, long), List<int>>();
        // Starts as the identity, so vertices that are not merged keep their own index.
        int[] remap = Enumerable.Range(0, vertices.Count).ToArray();
        foreach (int id in candidates)
        {
            Vector3 v = vertices[id];
            (long x, long y, long z) = Cell(v);
            int best = -1;
            // A squared limit of 1e-8 is a distance of 1e-4, equal to Tol. Because the test is <=,
            // the last of several equally close points wins.
            double bestD = 1e-8;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (buckets.TryGetValue((x + dx, y + dy, z + dz), out List<int>? near))
                            foreach (int n in near)
                            {
                                double d = Vector3.DistanceSquared(v, vertices[n]);
                                if (d <= bestD) { bestD = d; best = n; }
                            }
            // A merged vertex is never added to a bucket, so later vertices can only weld to a
            // kept vertex and chains of merges cannot form.
            if (best >= 0) { remap[id] = best; continue; }
            if (!buckets.TryGetValue((x, y, z), out List<int>? same)) buckets[(x, y, z)] = same = [];
            same.Add(id);
        }
        faces = faces.Select(f => new Face(remap[f.A], remap[f.B], remap[f.C])).ToArray();
        // Merging two corners of one triangle collapses it, and that case is rejected rather than
        // dropping the face.
        if (faces.Any(f => f.A == f.B || f.B == f.C || f.C == f.A))
            return (mesh, colors, "Sehr kleine oder entartete Dreiecke an offenen Kanten. Bitte Objekt reparieren.");
        counts = Edges(faces);
        if (counts.Values.All(n => n == 2)) return (new Mesh([.. vertices], faces), colors, null);

        (int A, int B)[] boundary = counts.Where(e => e.Value == 1).Select(e => e.Key).ToArray();
        candidates = boundary.SelectMany(e => new[] { e.A, e.B }).Distinct().ToArray();
        // Sorted axes let each boundary edge use binary searches instead of scanning
        // every boundary vertex. Exact collinear vertices are kept as one
        // gap-free chain, including when several are inserted on the same edge.
        int[][] sortedByAxis = Enumerable.Range(0, 3)
            .Select(axis => candidates.OrderBy(id => axis == 0 ? vertices[id].X : axis == 1 ? vertices[id].Y : vertices[id].Z).ToArray()).ToArray();
        float Comp(int id, int axis) => axis == 0 ? vertices[id].X : axis == 1 ? vertices[id].Y : vertices[id].Z;
        var splits = new Dictionary<(int A, int B), int[]>();
        long candidateChecks = 0;
        foreach ((int a, int b) in boundary)
        {
            Vector3 a0 = vertices[a], b0 = vertices[b], dir = b0 - a0;
            double l2 = dir.LengthSquared();
            // A zero-length edge has no direction to project onto, so it is skipped.
            if (l2 <= 1e-8) continue;
            // Uses the axis along which the edge extends most; any vertex lying on the edge must
            // fall inside the edge's range on that axis, padded by Tol.
            int axis = Math.Abs(dir.X) >= Math.Abs(dir.Y) && Math.Abs(dir.X) >= Math.Abs(dir.Z) ? 0 : Math.Abs(dir.Y) >= Math.Abs(dir.Z) ? 1 : 2;
            int[] axisIds = sortedByAxis[axis];
            double lower = Math.Min(Comp(a, axis), Comp(b, axis)) - Tol, upper = Math.Max(Comp(a, axis), Comp(b, axis)) + Tol;
            // Lower-bound binary search for the first vertex whose coordinate is at least lower.
            // The loop below stops once it passes upper.
            int start = 0, end = axisIds.Length; while (start < end) { int mid = start + (end - start) / 2; if (Comp(axisIds[mid], axis) < lower) start = mid + 1; else end = mid; }
            var hits = new List<(double T, int Id)>();
            for (int i = start; i < axisIds.Length && Comp(axisIds[i], axis) <= upper; i++)
            {
                // The limit counts tests across all edges together, not per edge.
                if (++candidateChecks > 20_000_000) return (mesh, colors, "Zu viele offene Kanten für die automatische Schnittvorbereitung. Bitte Objekt reparieren.");
                int id = axisIds[i];
                if (id == a || id == b) continue;
                Vector3 inner = vertices[id];
                // t is the projection of the vertex onto the edge. For a at (0,0,0), b at (2,0,0)
                // and a vertex at (0.5,0,0), t is 0.25.
                double t = Vector3.Dot(inner - a0, dir) / l2;
                // Keeps only vertices strictly between the endpoints, within 1e-4 of the line, and
                // not coinciding with either endpoint.
                if (t <= 0 || t >= 1 || Vector3.DistanceSquared(inner, a0 + dir * (float)t) > 1e-8 || Vector3.DistanceSquared(inner, a0) <= 1e-8 || Vector3.DistanceSquared(inner, b0) <= 1e-8) continue;
                hits.Add((t, id));
            }
            // Sorting by t orders the inserted vertices from the lower index to the higher one,
            // because the key comes from Edge.
            if (hits.Count > 0) splits[(a, b)] = hits.OrderBy(h => h.T).Select(h => h.Id).ToArray();
        }
        var repaired = new List<Face>();
        var repairedColors = new List<byte>();
        // Yields the start of a directed face edge followed by its split vertices. The stored
        // order is reversed when the face walks the edge from the higher index to the lower one.
        Func<(int A, int B), IEnumerable<int>> Ring = e => new[] { e.A }.Concat(splits.TryGetValue(Edge(e.A, e.B), out int[]? ids)
            ? (e.A < e.B ? ids : ids.Reverse()) : Enumerable.Empty<int>());
        for (int i = 0; i < faces.Length; i++)
        {
            Face f = faces[i];
            // For triangle (0,1,2) with vertex 7 on edge 0–1, the ring is 0,7,1,2.
            List<int> ring = [.. Ring((f.A, f.B)), .. Ring((f.B, f.C)), .. Ring((f.C, f.A))];
            if (ring.Count == 3) { repaired.Add(f); if (colors != null) repairedColors.Add(colors[i]); continue; }
            int center = vertices.Count;
            vertices.Add((vertices[f.A] + vertices[f.B] + vertices[f.C]) / 3f);
            // Fans (center, ring[j], ring[j+1]), which keeps the face's winding; the four-vertex
            // example becomes four triangles.
            for (int j = 0; j < ring.Count; j++) { repaired.Add(new Face(center, ring[j], ring[(j + 1) % ring.Count])); if (colors != null) repairedColors.Add(colors[i]); }
        }
        // The final recount must find no open edges and no edges used by more than two faces.
        counts = Edges(repaired);
        int open = counts.Count(e => e.Value == 1), multi = counts.Count(e => e.Value > 2);
        if (open != 0 || multi != 0) return (mesh, colors, $"Modell nicht geschlossen: {open} offene, {multi} mehrfach belegte Kanten. Bitte Objekt reparieren.");
        return (new Mesh([.. vertices], [.. repaired]), colors == null ? null : repairedColors.ToArray(), null);
    }
}
