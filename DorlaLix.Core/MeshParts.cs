/*
 * Splits a triangle mesh into its connected parts, and cuts it with a plane into two capped
 * halves; each result is a Piece holding a rebuilt mesh and its per-face colours. Both operations
 * rebuild geometry through Builder, which merges vertices only by exact position, so points on
 * shared edges must be bit-identical Vector3 values. Split joins faces through a union-find over
 * shared edge positions. TryCut first prepares the input through CutMeshPreparation and clips
 * every face against the plane into two builders. It then chains the crossing segments into closed
 * loops, triangulates the caps and checks that each half is closed. Cut wraps TryCut and turns its
 * error text into an exception.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class MeshParts
{
    /// <summary>Teilt ein Dreiecksnetz an topologischen Kanten in einzelne Komponenten.</summary>
    public static Piece[] Split(Mesh m, byte[] colors)
    {
        // Colours are per face, so the array must match the face count one to one.
        if (colors.Length != m.Faces.Length) throw new ArgumentException("Ungültige Farben.");

        // Union-find over face indices: every face starts as its own root.
        int[] parent = Enumerable.Range(0, m.Faces.Length).ToArray();
        // Maps an edge, keyed by its two endpoint positions rather than indices, to the first face
        // seen on it, so faces that use duplicated vertices still join when their coordinates
        // match exactly.
        var edges = new Dictionary<(Vector3, Vector3), int>();
        // Find with path halving: each step points a node at its grandparent, which keeps later
        // lookups short.
        int Root(int k) { while (parent[k] != k) { parent[k] = parent[parent[k]]; k = parent[k]; } return k; }
        int face = 0;
        // Uses the loop variable face; either orientation of the edge matches, and any later face
        // on an edge already stored merges into that face's set.
        void Edge(int a, int b)
        {
            var key = (m.Vertices[a], m.Vertices[b]);
            if (edges.TryGetValue(key, out int other) ||
                edges.TryGetValue((key.Item2, key.Item1), out other)) parent[Root(face)] = Root(other);
            else edges[key] = face;
        }
        for (; face < m.Faces.Length; face++)
        {
            var f = m.Faces[face]; Edge(f.A, f.B); Edge(f.B, f.C); Edge(f.C, f.A);
        }

        // Each root becomes one group, and the dictionary's order decides the order of the
        // returned pieces.
        var groups = new Dictionary<int, Builder>();
        for (int i = 0; i < m.Faces.Length; i++)
        {
            int r = Root(i); if (!groups.TryGetValue(r, out var b)) groups[r] = b = new Builder();
            var f = m.Faces[i];
            b.Add(m.Vertices[f.A], m.Vertices[f.B], m.Vertices[f.C], colors[i]);
        }
        return groups.Values.Select(b => b.Finish()).ToArray();
    }

    /// <summary>Schneidet ein Netz entlang einer Achsebene (0=X, 1=Y, 2=Z) in zwei Teile und schließt beide Hälften.</summary>
    public static Piece[] Cut(Mesh m, byte[] colors, int axis, float position, byte capColor)
    {
        // Only 0, 1 and 2 are accepted and map to the unit axes; position is then measured along
        // that axis.
        if (axis is < 0 or > 2) throw new ArgumentException("Ungültige Achse.");
        return Cut(m, colors, axis == 0 ? Vector3.UnitX : axis == 1 ? Vector3.UnitY : Vector3.UnitZ, position, capColor);
    }

    /// <summary>
    /// Throwing form of TryCut: a failure's text becomes the exception message.
    /// </summary>
    public static Piece[] Cut(Mesh m, byte[] colors, Vector3 normal, float position, byte capColor)
    {
        var cutResult = TryCut(m, colors, normal, position, capColor);
        return cutResult.Parts ?? throw new InvalidOperationException(cutResult.Error);
    }

    public sealed record CutResult(Piece[]? Parts, string? Error);

    public static CutResult TryCut(Mesh m, byte[] colors, Vector3 normal, float position, byte capColor)
    {
        // Rejects a NaN or infinite position or normal, a near-zero normal that cannot be
        // normalised, and mismatched colours before any work is done.
        if (!float.IsFinite(position) || !float.IsFinite(normal.LengthSquared()) || normal.LengthSquared() < 1e-12f || colors.Length != m.Faces.Length) return new CutResult(null, "Ungültiger Schnitt.");
        // The prepared mesh and colours replace the inputs for every later step.
        var topology = CutMeshPreparation.Prepare(m, colors);
        if (topology.Error is not null) return new CutResult(null, topology.Error);
        m = topology.Mesh; colors = topology.Colors;
        normal = Vector3.Normalize(normal);
        // u and w span the cut plane; the helper axis switches to UnitY when the normal is close
        // to Z, so the cross product never nears zero length.
        var u = Vector3.Normalize(Vector3.Cross(MathF.Abs(normal.Z) > .9f ? Vector3.UnitY : Vector3.UnitZ, normal));
        var w = Vector3.Cross(normal, u);
        // Any vertex within 1e-5 of the plane is refused, so every edge lies strictly on one side
        // or crosses it, and each crossing face yields exactly two points.
        if (m.Faces.Any(f => MathF.Abs(Dot(m.Vertices[f.A]) - position) < 1e-5f ||
            MathF.Abs(Dot(m.Vertices[f.B]) - position) < 1e-5f ||
            MathF.Abs(Dot(m.Vertices[f.C]) - position) < 1e-5f))
            return new CutResult(null, "Schnittebene trifft einen Eckpunkt. Bitte Position geringfügig ändern.");

        var builders = new[] { new Builder(), new Builder() };
        // Contour graph: each intersection point maps to the points it is joined to by face
        // segments.
        var links = new Dictionary<Vector3, List<Vector3>>();
        var intersections = new Dictionary<(Vector3 A, Vector3 B), Vector3>();
        // Caches by unordered endpoint pair so the two faces sharing an edge get the identical
        // point, which both the contour graph and Builder compare exactly. Example: Dot(a)=1,
        // Dot(b)=3 and position 2 give t=0.5; the point is then pushed along the normal onto the
        // plane to remove rounding drift.
        Vector3 Intersection(Vector3 a, Vector3 b)
        {
            if (intersections.TryGetValue((a, b), out var cached) ||
                intersections.TryGetValue((b, a), out cached)) return cached;
            cached = Vector3.Lerp(a, b, (position - Dot(a)) / (Dot(b) - Dot(a)));
            cached += normal * (position - Dot(cached));
            intersections[(a, b)] = cached;
            return cached;
        }
        void Link(Vector3 a, Vector3 b)
        {
            if (!links.TryGetValue(a, out var list)) links[a] = list = [];
            list.Add(b);
        }
        for (int i = 0; i < m.Faces.Length; i++)
        {
            var f = m.Faces[i];
            var p = new[] { m.Vertices[f.A], m.Vertices[f.B], m.Vertices[f.C] };
            var line = new List<Vector3>();
            for (int j = 0; j < 3; j++)
            {
                var a = p[j]; var b = p[(j + 1) % 3];
                if ((Dot(a) > position) != (Dot(b) > position)) line.Add(Intersection(a, b));
            }
            // Segments are linked in both directions, so on a closed contour each point has
            // exactly two neighbours.
            if (line.Count == 2) { Link(line[0], line[1]); Link(line[1], line[0]); }
            // Side 0 keeps the part with Dot at or below position and side 1 the part above;
            // clipping a triangle gives a triangle or a quad, which is fanned from its first
            // point.
            for (int side = 0; side < 2; side++)
            {
                var poly = new List<Vector3>();
                for (int j = 0; j < 3; j++)
                {
                    var a = p[j]; var b = p[(j + 1) % 3];
                    bool Inside(Vector3 v) => Dot(v) > position == (side == 1);
                    if (Inside(a)) poly.Add(a);
                    if (Inside(a) != Inside(b)) poly.Add(Intersection(a, b));
                }
                for (int j = 1; j + 1 < poly.Count; j++) builders[side].Add(poly[0], poly[j], poly[j + 1], colors[i]);
            }
        }
        if (links.Count == 0) return new CutResult(null, "Die Schnittebene trifft keine Modellfläche.");

        // A point with other than two links, or linked twice to the same point, means the contour
        // branches or ends.
        int junctions = links.Values.Count(l => l.Count != 2 || l[0] == l[1]);
        if (junctions > 0) return new CutResult(null, $"Schnittkontur nicht geschlossen: {junctions} von {links.Count} Schnittpunkten sind nicht eindeutig verbunden.");
        var loops = new List<List<Vector3>>(); var visited = new HashSet<Vector3>();
        foreach (var start in links.Keys)
        {
            if (visited.Contains(start)) continue;
            var loop = new List<Vector3>(); var current = start; var previous = start;
            // Each step moves away from the previous point; reaching an already visited point
            // before returning to start means the loop is not simple.
            do
            {
                if (!visited.Add(current)) return new CutResult(null, "Ungültige Schnittkontur.");
                loop.Add(current);
                var n = links[current]; var next = n[0] == previous ? n[1] : n[0];
                previous = current; current = next;
            } while (current != start);
            if (loop.Count < 3) return new CutResult(null, "Schnittkontur zu klein."); loops.Add(loop);
        }
        // Loops are projected onto the plane's 2D basis for triangulation, while the 3D points
        // stay attached for output.
        if (!CutCapTriangulation.TryBuild(loops, To2, out var caps))
            return new CutResult(null, "Schnittfläche mit Aussparungen konnte nicht sicher geschlossen werden. Bitte Schnittebene geringfügig ändern.");
        foreach (var cap in caps)
        {
            builders[0].Add(cap.A.World, cap.B.World, cap.C.World, capColor);
            // The second half gets the reverse winding, so the two caps face in opposite
            // directions.
            builders[1].Add(cap.C.World, cap.B.World, cap.A.World, capColor);
        }
        var result = builders.Select(b => b.Finish()).ToArray();
        // Each half must be closed: every undirected edge, keyed by vertex index, must be used by
        // exactly two faces.
        foreach (var part in result)
        {
            var counts = new Dictionary<(int, int), int>();
            foreach (var f in part.Mesh.Faces) { E(f.A, f.B); E(f.B, f.C); E(f.C, f.A); }
            if (counts.Values.Any(n => n != 2)) return new CutResult(null, "Schnittteil ist nicht geschlossen. Original bleibt erhalten.");
            void E(int a, int b) { var k = (Math.Min(a, b), Math.Max(a, b)); counts[k] = counts.GetValueOrDefault(k) + 1; }
        }
        return new CutResult(result, null);

        // Signed distance along the unit normal, which every side test compares against position.
        float Dot(Vector3 v) => Vector3.Dot(v, normal);
        Vector2 To2(Vector3 v) => new(Vector3.Dot(v, u), Vector3.Dot(v, w));
    }

    /// <summary>Netzmodell zur Darstellung einer Komponente.</summary>
    public sealed record Piece(Mesh Mesh, byte[] Colors);

    private sealed class Builder
    {
        readonly Dictionary<Vector3, int> ids = new();
        readonly List<Vector3> vs = new();
        readonly List<Face> fs = new();
        readonly List<byte> cs = new();
        /// <summary>
        /// Vertices merge only on exact Vector3 equality.
        /// </summary>
        int Id(Vector3 v) { if (ids.TryGetValue(v, out int i)) return i; ids[v] = vs.Count; vs.Add(v); return vs.Count - 1; }
        public void Add(Vector3 a, Vector3 b, Vector3 c, byte color)
        {
            // Zero-area triangles are dropped before any vertex is registered, so they leave no
            // unused vertices behind.
            if (Vector3.Cross(b - a, c - a).LengthSquared() == 0) return;
            fs.Add(new Face(Id(a), Id(b), Id(c))); cs.Add(color);
        }
        public Piece Finish() => new(new Mesh(vs.ToArray(), fs.ToArray()), cs.ToArray());
    }
}
