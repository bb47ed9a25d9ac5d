/*
 * Counts defective edges in an indexed triangle mesh whose faces each carry one colour byte, and
 * rebuilds the mesh to remove them. Inspect groups every face edge by its unordered vertex pair
 * and checks how many faces use it and in which direction. Repair runs fixed steps in order: merge
 * equal vertices, drop degenerate faces, cancel stacked faces, pass the result through
 * MeshEdgePreparation.Prepare, flip faces until each connected sheet agrees and each closed sheet
 * faces outward, then fan small flat holes. If defects remain, RepairLocal starts again from the
 * mesh as it was before Prepare, and its result is used only when it passes every one of its checks.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>Inspects and repairs non-manifold mesh topology: merges duplicate vertices, resolves coincident
/// faces, orients connected sheets consistently and closes small planar holes.</summary>
public static class MeshTopologyRepair
{
    /// <summary>
    /// Each count is a number of undirected edges. Open edges have one face, Multiple edges have
    /// three or more, and Orientation edges have exactly two faces that both run the edge from the
    /// same start vertex.
    /// </summary>
    public record Report(int Open, int Multiple, int Orientation)
    {
        public bool Closed => Open == 0 && Multiple == 0 && Orientation == 0;
        public override string ToString() => $"{Open} offene · {Multiple} mehrfach belegte · {Orientation} falsch orientierte Kanten";
    }

    /// <summary>
    /// Colors holds one byte per face of Mesh, in face order; Before and After are the edge counts
    /// of the input and of the returned mesh.
    /// </summary>
    public record Result(Mesh Mesh, byte[] Colors, Report Before, Report After);

    /// <summary>
    /// Orders the pair so that the edges a→b and b→a share one dictionary key.
    /// </summary>
    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>
    /// Maps each undirected edge to every face that uses it, with the direction that face runs it
    /// (A→B, B→C, C→A). Two faces that agree in orientation run a shared edge in opposite
    /// directions.
    /// </summary>
    private static Dictionary<(int, int), List<(int Face, int Start, int End)>> Edges(IReadOnlyList<Face> faces)
    {
        var map = new Dictionary<(int, int), List<(int, int, int)>>();
        for (int i = 0; i < faces.Count; i++)
        {
            var f = faces[i];
            void E(int a, int b)
            {
                var k = Key(a, b);
                if (!map.TryGetValue(k, out var list)) map[k] = list = new();
                list.Add((i, a, b));
            }
            E(f.A, f.B); E(f.B, f.C); E(f.C, f.A);
        }
        return map;
    }

    /// <summary>
    /// A mesh with two triangles (0,1,2) and (0,2,1) has three edges that each have two faces with
    /// the same start, so it reports 0 open, 0 multiple and 3 wrongly oriented edges.
    /// </summary>
    public static Report Inspect(Mesh m)
    {
        var edges = Edges(m.Faces);
        return new Report(
            edges.Values.Count(x => x.Count == 1),
            edges.Values.Count(x => x.Count > 2),
            edges.Values.Count(x => x.Count == 2 && x[0].Start == x[1].Start));
    }

    /// <summary>
    /// colors is read by original face index, so it needs at least one entry per input face.
    /// Returns the input arrays unchanged when there is nothing to repair or when every face is
    /// removed.
    /// </summary>
    public static Result Repair(Mesh m, byte[] colors)
    {
        var before = Inspect(m);
        if (before.Closed) return new Result(m, colors, before, before);

        // Exact duplicate vertices are a common artifact of disconnected STL triangles.
        var vertices = new List<Vector3>();
        // Keys compare coordinates exactly, so points that differ by any rounding are not merged.
        var vertexMap = new Dictionary<Vector3, int>();
        // map[i] is the merged index of input vertex i, and it is used to rewrite every face.
        var map = new int[m.Vertices.Length];
        for (int i = 0; i < map.Length; i++)
        {
            var v = m.Vertices[i];
            if (!vertexMap.TryGetValue(v, out int j))
            {
                j = vertices.Count;
                vertexMap[v] = j;
                vertices.Add(v);
            }
            map[i] = j;
        }

        var faces = new List<Face>();
        var faceColors = new List<byte>();
        // Keyed by the sorted vertex triple, so faces on the same three points collect in one list
        // whatever their winding. Positive records whether the original winding is an even
        // permutation of the sorted order.
        var facesByCorners = new Dictionary<(int A, int B, int C), List<(Face F, byte Slot, bool Positive)>>();
        for (int i = 0; i < m.Faces.Length; i++)
        {
            var f = m.Faces[i];
            int a = map[f.A], b = map[f.B], c = map[f.C];
            // Faces that collapse after merging, or whose corners lie on one line, have no normal
            // and are dropped.
            if (a == b || b == c || a == c ||
                Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).LengthSquared() == 0) continue;//single-line degenerate triangle without determinable surface side
            var original = new Face(a, b, c);
            bool positive = true;
            // Three compare-and-swap steps sort the triple, and each swap flips the parity. For
            // example, (5,2,9) becomes (2,5,9) after one swap, so positive is false.
            if (a > b) { (a, b) = (b, a); positive = !positive; }
            if (b > c) { (b, c) = (c, b); positive = !positive; }
            if (a > b) { (a, b) = (b, a); positive = !positive; }
            var key = (a, b, c);
            byte slot = colors[i];
            if (!facesByCorners.TryGetValue(key, out var list)) facesByCorners[key] = list = new();
            list.Add((original, slot, positive));
        }
        // Coincident faces of one colour cancel by orientation; colour conflicts stay visible as blockers.
        foreach (var list in facesByCorners.Values)
        {
            // Copies with different colours are all kept, so their edges still count as multiple
            // and block a closed result.
            if (list.Select(x => x.Slot).Distinct().Count() != 1)
            {
                foreach (var x in list) { faces.Add(x.F); faceColors.Add(x.Slot); }
                continue;
            }
            var pos = list.FirstOrDefault(x => x.Positive);
            var neg = list.FirstOrDefault(x => !x.Positive);
            // Opposite copies cancel in pairs. Three copies with two positive and one negative
            // leave one positive face, and two opposite copies leave no face at all.
            int direction = list.Count(x => x.Positive) - list.Count(x => !x.Positive);
            if (direction != 0)
            {
                var keep = direction > 0 ? pos : neg;
                faces.Add(keep.F); faceColors.Add(keep.Slot);
            }
        }
        if (faces.Count == 0) return new Result(m, colors, before, before);

        // raw and rawColors keep the deduplicated mesh before Prepare and before reorientation, as
        // the input for the fallback.
        var raw = new Mesh(vertices.ToArray(), faces.ToArray());
        var rawColors = faceColors.ToArray();
        var prepared = MeshEdgePreparation.Prepare(new Mesh(vertices.ToArray(), faces.ToArray()), faceColors.ToArray(), true);
        vertices = prepared.Mesh.Vertices.ToList(); faces = prepared.Mesh.Faces.ToList(); faceColors = prepared.Colors.ToList();

        // After duplicate vertices have been merged, orient each connected sheet consistently.
        var oriented = Edges(faces);
        // Only edges shared by exactly two faces link faces here. Same means the two faces run the
        // edge the same way, so one of them must be flipped relative to the other.
        var adjacency = new List<(int Face, bool Same)>[faces.Count];
        foreach (var list in oriented.Values)
        {
            if (list.Count != 2) continue;
            var x = list[0]; var y = list[1];
            bool same = x.Start == y.Start;
            (adjacency[x.Face] ??= new()).Add((y.Face, same));
            (adjacency[y.Face] ??= new()).Add((x.Face, same));
        }
        var sign = new sbyte[faces.Count];
        // sheet[i] numbers the connected sheet of face i; closedSheet and volume hold, per sheet,
        // whether every edge of it has two faces and six times its signed volume once oriented.
        var sheet = new int[faces.Count];
        var closedSheet = new List<bool>();
        var volume = new List<double>();
        for (int i = 0; i < faces.Count; i++)
        {
            if (sign[i] != 0) continue;
            // Each connected sheet first takes the winding of its lowest-index face.
            var q = new Queue<int>(); sign[i] = 1; q.Enqueue(i);
            sheet[i] = closedSheet.Count; closedSheet.Add(true); volume.Add(0);
            while (q.Count > 0)
            {
                int cur = q.Dequeue();
                closedSheet[^1] &= adjacency[cur]?.Count == 3;
                var f = faces[cur];
                volume[^1] += sign[cur] * (double)Vector3.Dot(vertices[f.A], Vector3.Cross(vertices[f.B], vertices[f.C]));
                if (adjacency[cur] != null) foreach (var (other, same) in adjacency[cur])
                {
                    // The first sign given to a face stays. If a sheet cannot be oriented,
                    // conflicting links are skipped without being reported.
                    sbyte wanted = (sbyte)(same ? -sign[cur] : sign[cur]);
                    if (sign[other] == 0) { sign[other] = wanted; sheet[other] = sheet[cur]; q.Enqueue(other); }
                }
            }
        }
        // A closed sheet whose signed volume is negative faces inward and is turned as a whole.
        for (int i = 0; i < faces.Count; i++) if (closedSheet[sheet[i]] && volume[sheet[i]] < 0) sign[i] = (sbyte)-sign[i];
        // Swapping B and C reverses the winding but keeps the same three vertices.
        for (int i = 0; i < faces.Count; i++) if (sign[i] < 0) { var f = faces[i]; faces[i] = new Face(f.A, f.C, f.B); }

        // Repair simple planar boundary holes (STL walls/caps are independently tiled, producing open
        // perimeter edges even when the surface is otherwise well behaved). A hole bounded by one colour
        // is split from one vertex into a fan of that colour.
        var outgoing = Edges(faces).Values.Where(l => l.Count == 1).Select(l => l[0])
            .GroupBy(e => e.Start).ToDictionary(g => g.Key, g => g.ToArray());
        // A boundary vertex that belongs to a simple loop has exactly one outgoing and one
        // incoming open edge. These counts let the walk reject vertices where loops touch.
        var incomingCount = outgoing.Values.SelectMany(e => e).GroupBy(e => e.End).ToDictionary(g => g.Key, g => g.Count());
        var visited = new HashSet<int>();
        foreach (var start in outgoing.Keys)
        {
            if (visited.Contains(start)) continue;
            var path = new List<int>();
            int cur = start;
            bool simple = true;
            byte? slot = null;
            // The walk follows open edges until a vertex repeats. It is a usable loop only if the
            // repeated vertex is the start and every edge along the way belongs to a face of one
            // colour.
            while (visited.Add(cur))
            {
                path.Add(cur);
                if (!outgoing.TryGetValue(cur, out var next) || next.Length != 1 || incomingCount.GetValueOrDefault(cur) != 1) { simple = false; break; }
                var edge = next[0];
                if (slot.HasValue && slot.Value != faceColors[edge.Face]) simple = false;
                slot = faceColors[edge.Face];
                cur = edge.End;
            }
            // Accepts loops of 3 to 64 vertices. Longer, unclosed or mixed-colour loops are left
            // open for the fallback.
            if (!simple || cur != start || path.Count < 3 || path.Count > 64 || !slot.HasValue) continue;
            var pts = path.Select(j => vertices[j]).ToArray();
            // n adds up the cross products of the fan around the centroid, giving twice the loop's
            // vector area. Its direction follows the loop's turning sense.
            var c = pts.Aggregate(Vector3.Zero, (a, b) => a + b) / pts.Length;
            var n = Vector3.Zero; float perimeter = 0;
            for (int i = 0; i < pts.Length; i++) { var q = pts[i]; var r = pts[(i + 1) % pts.Length]; n += Vector3.Cross(q - c, r - c); perimeter += Vector3.Distance(q, r); }
            // A perimeter above 2 mesh units or a near-zero area skips the loop.
            if (perimeter > 2f || n.LengthSquared() < 1e-18f) continue;
            n = Vector3.Normalize(n);
            // Every boundary point must lie within 0.01 of the plane through the centroid.
            if (pts.Any(q => MathF.Abs(Vector3.Dot(q - c, n)) > .01f)) continue;
            // Only convex loops are fanned.
            bool normalOk = true;
            // Each consecutive turn must bend the same way as n. This rejects concave corners and
            // collinear corners, where a fan from one vertex could overlap itself or make flat
            // triangles.
            for (int i = 0; i < pts.Length; i++) if (Vector3.Dot(Vector3.Cross(pts[(i + 1) % pts.Length] - pts[i], pts[(i + 2) % pts.Length] - pts[(i + 1) % pts.Length]), n) <= 0) { normalOk = false; break; }
            if (!normalOk) continue;
            for (int i = 1; i + 1 < path.Count; i++)
            {
                // The open edges run path[i]→path[i+1], so each new face runs the reverse way to
                // pair up with them. A loop p0..p3 gives the faces (p0,p2,p1) and (p0,p3,p2).
                faces.Add(new Face(path[0], path[i + 1], path[i]));
                faceColors.Add(slot.Value);
            }
        }

        var result = new Mesh(vertices.ToArray(), faces.ToArray());
        var final = Inspect(result);
        if (!final.Closed)
        {
            // The fallback works on raw, so the global steps after deduplication do not affect it.
            // When it returns null, the global result is returned even though it is not closed.
            var local = RepairLocal(raw, rawColors, before);
            if (local != null) return local;
        }
        return new Result(result, faceColors.ToArray(), before, final);
    }

    /// <summary>Fallback after the global repair: removes the faces touching defective edges and recloses the
    /// resulting small boundary loops. The result is accepted only if it is closed and keeps surface area and
    /// enclosed volume within one percent.</summary>
    private static Result RepairLocal(Mesh clean, byte[] colors, Report before)
    {
        // clean is expected to hold faces that are already deduplicated and not degenerate.
        var inc = Edges(clean.Faces);
        var affected = new HashSet<int>();
        foreach (var x in inc)
        {
            var list = x.Value;
            // Marks both ends of every edge that does not have exactly two faces running it in
            // opposite directions. Every face that touches such a vertex is then cut out.
            if (list.Count != 2 || list[0].Start == list[1].Start)
            {
                affected.Add(x.Key.Item1); affected.Add(x.Key.Item2);//multiple, open or oppositely oriented incidences
            }
        }
        if (affected.Count == 0) return new Result(clean, colors, before, Inspect(clean));
        var fs = new List<Face>(clean.Faces.Length);
        var cs = new List<byte>(colors.Length);
        var removed = new List<int>();
        for (int i = 0; i < clean.Faces.Length; i++)
        {
            var f = clean.Faces[i];
            if (affected.Contains(f.A) || affected.Contains(f.B) || affected.Contains(f.C)) removed.Add(i);
            else { fs.Add(f); cs.Add(colors[i]); }
        }
        // The cut may remove at most max(12, 1% of faces) faces. With 5000 faces that is 50 faces,
        // and with 300 faces it is 12.
        if (fs.Count == 0 || removed.Count > Math.Max(12, clean.Faces.Length / 100)) return null;
        var edges = Edges(fs);
        // After the cut, the remaining faces must have no overused or wrongly oriented edges, so
        // that only holes are left.
        if (edges.Values.Any(l => l.Count > 2 || (l.Count == 2 && l[0].Start == l[1].Start))) return null;
        var outgoing = new Dictionary<int, (int End, byte Slot)>();
        var exit = new HashSet<int>();
        foreach (var x in edges.Values) if (x.Count == 1)
        {
            var b = x[0];
            // Each vertex may start at most one open edge and end at most one. This makes the
            // boundary a set of disjoint chains, and the walk below must find them closed.
            if (!outgoing.TryAdd(b.Start, (b.End, cs[b.Face])) || !exit.Add(b.End)) return null;
        }
        if (outgoing.Count == 0) return null;
        var v = clean.Vertices.ToList();
        bool Add(int a, int b, int c, byte slot)
        {
            if (a == b || b == c || c == a || Vector3.Cross(v[b] - v[a], v[c] - v[a]).LengthSquared() <= 0) return false;
            fs.Add(new Face(a, b, c)); cs.Add(slot); return true;
        }
        var processed = new HashSet<int>();
        // span is the diagonal of the model's bounding box. A single hole may not be larger than
        // 35% of it.
        var (lo, hi) = clean.Bounds(); float span = Vector3.Distance(lo, hi);
        foreach (int first in outgoing.Keys) if (!processed.Contains(first))
        {
            var boundaryLoop = new List<int>();
            int q = first;
            // A chain that breaks off, or that grows past 256 vertices, rejects the whole local
            // repair.
            while (processed.Add(q)) { boundaryLoop.Add(q); if (!outgoing.TryGetValue(q, out var next)) return null; q = next.End; if (boundaryLoop.Count > 256) return null; }
            if (q != first || boundaryLoop.Count < 3) return null;
            var min = v[first]; var max = min; var boundaryCentroid = Vector3.Zero;
            foreach (int id in boundaryLoop) { min = Vector3.Min(min, v[id]); max = Vector3.Max(max, v[id]); boundaryCentroid += v[id]; }
            if (Vector3.Distance(min, max) > span * .35f) return null;
            boundaryCentroid /= boundaryLoop.Count;
            // A triangle hole gets one reversed face. Its colour is the most frequent colour among
            // the faces along the boundary, and on a tie the colour first met along the loop is
            // used.
            if (boundaryLoop.Count == 3)
            {
                // A triangular loop is closed by one face in the most common boundary colour.
                byte voidSlot = boundaryLoop.GroupBy(id => outgoing[id].Slot).OrderByDescending(g => g.Count()).First().Key;
                if (!Add(boundaryLoop[0], boundaryLoop[2], boundaryLoop[1], voidSlot)) return null;
                continue;
            }
            // Larger holes get a new centroid vertex and a fan of faces. Each fan face runs
            // against one boundary edge and takes that edge's face colour.
            int center = v.Count; v.Add(boundaryCentroid);
            for (int i = 0; i < boundaryLoop.Count; i++) { int a = boundaryLoop[i], b = boundaryLoop[(i + 1) % boundaryLoop.Count]; if (!Add(center, b, a, outgoing[a].Slot)) return null; }
        }
        var repaired = new Mesh(v.ToArray(), fs.ToArray());
        var after = Inspect(repaired);
        if (!after.Closed) return null;
        // The local patch must keep surface area and enclosed volume within one percent.
        double originalArea = 0, originalMoment = 0, repairedArea = 0, repairedMoment = 0;
        // Measuring from the bounding-box corner keeps the coordinates small in the float
        // products.
        var origin = lo;
        foreach (var f in clean.Faces)
        {
            var a = clean.Vertices[f.A] - origin;
            var b = clean.Vertices[f.B] - origin;
            var c = clean.Vertices[f.C] - origin;
            originalArea += Vector3.Cross(b - a, c - a).Length() * .5;
            // Adds the signed volume of the tetrahedron from the origin to the face. For a closed,
            // consistently wound mesh the sum is the enclosed volume.
            originalMoment += Vector3.Dot(a, Vector3.Cross(b, c)) / 6d;
        }
        foreach (var f in repaired.Faces)
        {
            var a = repaired.Vertices[f.A] - origin;
            var b = repaired.Vertices[f.B] - origin;
            var c = repaired.Vertices[f.C] - origin;
            repairedArea += Vector3.Cross(b - a, c - a).Length() * .5;
            repairedMoment += Vector3.Dot(a, Vector3.Cross(b, c)) / 6d;
        }
        // Rejects the patch when area or volume changes by more than 1%, or when the original area
        // or volume is too small to compare against.
        if (originalArea <= 0 || Math.Abs(repairedArea - originalArea) > originalArea * .01 ||
            Math.Abs(originalMoment) < 1e-9 || Math.Abs(repairedMoment - originalMoment) > Math.Abs(originalMoment) * .01)
            return null;
        // Renumbers vertices in the order faces first use them. This drops vertices left unused by
        // the removed faces, while cs stays aligned with fs.
        var compactMap = new Dictionary<int, int>();
        var compact = new List<Vector3>();
        int Id(int id)
        {
            if (!compactMap.TryGetValue(id, out int r)) { r = compact.Count; compact.Add(v[id]); compactMap.Add(id, r); }
            return r;
        }
        var outputFaces = fs.Select(f => new Face(Id(f.A), Id(f.B), Id(f.C))).ToArray();
        return new Result(new Mesh(compact.ToArray(), outputFaces), cs.ToArray(), before, after);
    }
}
