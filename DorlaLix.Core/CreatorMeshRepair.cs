/*
 * Repairs a mesh by building candidate meshes and keeping the one with the fewest edge defects.
 * TryRepair welds at the smallest tolerance to get a baseline report. It then tries a weld at the
 * caller's tolerance, a topology repair of that weld, and planar hole capping. Each candidate goes
 * to the local Consider, which replaces the best candidate only on a strictly lower defect score.
 * ClosePlanar traces directed boundary loops, groups coplanar ones, triangulates each group as one
 * cap and adds it only if its edges exactly mirror the boundary. The untouched source is returned
 * whenever no candidate beats the baseline.
 */
using System.Numerics;

namespace DorlaLix.Core;
/// <summary>
/// Deterministic local repair for Creator.
/// </summary>
public static class CreatorMeshRepair
{
    /// <summary>
    /// Adds open, multiple and misoriented edge counts; candidates are ranked only by this total,
    /// and zero means no defect of any kind.
    /// </summary>
    static int Score(MeshTopologyRepair.Report r) => r.Open + r.Multiple + r.Orientation;
    static bool Volume(Mesh m)
    {
        if (m.Faces.Length == 0) return false;
        var a = m.Vertices[0]; double v = 0;
        // Sums six times the signed volume as tetrahedra from the first vertex to each face, so a
        // closed shell that encloses nothing, such as a flat doubled sheet, sums to about zero and
        // fails.
        foreach (var f in m.Faces) v += Vector3.Dot(m.Vertices[f.A] - a, Vector3.Cross(m.Vertices[f.B] - a, m.Vertices[f.C] - a));
        return double.IsFinite(v) && Math.Abs(v) > 1e-12;
    }
    public static CreatorRepairResult Repair(Mesh source, float tolerance = 0.001f, CancellationToken ct = default)
        => TryRepair(source, tolerance, ct) ?? throw new OperationCanceledException(ct);
    /// <returns>Null only when cooperative cancellation was requested before planning committed to a result.</returns>
    public static CreatorRepairResult? TryRepair(Mesh source, float tolerance = 0.001f, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested) return null;
        // Keeps the caller's tolerance between the baseline weld tolerance and 0.05, so the retry
        // weld is never finer than the baseline.
        tolerance = Math.Clamp(tolerance, 0.00015f, 0.05f);
        // The report from this minimum-tolerance weld is the reference that every candidate must
        // beat.
        var cleaned = CreatorBoolean.WeldRaw(source, new uint[source.Faces.Length], ct, 0.00015f);
        if (cleaned is null) return null;
        var current = cleaned.Mesh; var report = MeshTopologyRepair.Inspect(current);
        if (ct.IsCancellationRequested) return null;
        if (current.Faces.Length == 0) return new CreatorRepairResult(source, report, report, false, false, "Keine reparierbare Oberfläche.");
        if (report.Closed && Volume(current)) return new CreatorRepairResult(source, report, report, false, true, "Dieser Baustein ist bereits geschlossen.");
        Mesh best = current; MeshTopologyRepair.Report br = report;
        void Consider(Mesh m)
        {
            if (ct.IsCancellationRequested || m.Faces.Length == 0) return;
            var r = MeshTopologyRepair.Inspect(m);
            // A closed mesh without volume would score zero and win, so it is dropped before
            // scoring.
            if (r.Closed && !Volume(m)) return;
            // Only a strictly lower score replaces the best, so on a tie the earlier candidate
            // stays and the outcome is deterministic.
            if (Score(r) < Score(br)) { best = m; br = r; }
        }
        var retry = CreatorBoolean.WeldRaw(source, new uint[source.Faces.Length], ct, tolerance);
        if (retry is null) return null;
        var retried = retry.Mesh;
        Consider(retried);
        if (!br.Closed && retried.Faces.Length != 0)
        {
            if (ct.IsCancellationRequested) return null;
            var third = MeshTopologyRepair.Repair(retried, new byte[retried.Faces.Length]);
            Consider(third.Mesh);
            // Caps the topology-repaired mesh first, then whatever currently scores best, since
            // either may have the cleaner boundary.
            if (!br.Closed) { Consider(ClosePlanar(third.Mesh, ct)); if (!br.Closed) Consider(ClosePlanar(best, ct)); }
        }
        if (ct.IsCancellationRequested) return null;
        // The baseline can be closed yet flat, which is why closed checks volume again; when
        // nothing improved, the original source is returned, not the welded baseline.
        bool improved = Score(br) < Score(report), closed = br.Closed && Volume(best);
        return new CreatorRepairResult(improved ? best : source, report, br, improved, closed,
            closed ? "Reparatur erfolgreich – Kanten geschlossen." : improved ? "Teilreparatur – es bleiben fehlerhafte Kanten."
            : "Keine sichere Verbesserung möglich. Original bleibt erhalten.");
    }
    // Repair contract: only boundaries made of single, mutually coplanar
    // rings may receive one projected cap per group. Rings that share a vertex
    // position are rejected. Every cap must consume exactly both missing
    // orientations of its own rings before it is added. A pinch, multiple or
    // misoriented edge, or a mesh without open edges is returned unchanged.
    sealed record Loop(List<int> Ids, Vector3 Origin, Vector3 Normal, float Area);
    static Mesh ClosePlanar(Mesh mesh, CancellationToken ct)
    {
        if (mesh.Faces.Length == 0) return mesh;
        var edges = new Dictionary<(int A, int B), (int Count, int Start, int End)>();
        // Counts each undirected edge and keeps the direction of the last face seen; for an edge
        // used once that is its only face's direction, so boundary loops get a consistent winding.
        void Key(int a, int b) { var k = a < b ? (a, b) : (b, a); var p = edges.GetValueOrDefault(k); edges[k] = (p.Count + 1, a, b); }
        foreach (var f in mesh.Faces) { Key(f.A, f.B); Key(f.B, f.C); Key(f.C, f.A); }
        var topo = MeshTopologyRepair.Inspect(mesh);
        // Capping runs only when every open edge belongs to exactly one otherwise clean face.
        if (topo.Multiple > 0 || topo.Orientation > 0 || topo.Open == 0) return mesh;
        var next = new Dictionary<int, int>(); var heads = new HashSet<int>();
        // A vertex that starts or ends two open edges is a pinch where loops touch, so the mesh is
        // returned unchanged rather than split by guesswork.
        foreach (var e in edges.Values.Where(e => e.Count == 1)) { if (!next.TryAdd(e.Start, e.End) || !heads.Add(e.End)) return mesh; }
        var seen = new HashSet<int>(); var loops = new List<Loop>(); var v = mesh.Vertices;
        foreach (var start in next.Keys)
        {
            if (ct.IsCancellationRequested) return mesh;
            if (seen.Contains(start)) continue;
            var ids = new List<int>(); int id = start;
            while (seen.Add(id))
            {
                ids.Add(id);
                if (!next.TryGetValue(id, out id)) return mesh;
            }
            // A walk that ends on a vertex seen in an earlier loop is not a new ring; rings with
            // fewer than 3 or more than 256 vertices are skipped and stay open.
            if (id != start || ids.Count < 3 || ids.Count > 256) continue;
            var o = v[start]; var n = Vector3.Zero;
            // A fan sum of cross products from the first vertex gives a vector whose length is
            // twice the polygon area and whose direction follows the winding; a unit square gives
            // length 2.
            for (int i = 0; i < ids.Count; i++) n += Vector3.Cross(v[ids[i]] - o, v[ids[(i + 1) % ids.Count]] - o);
            float area = n.Length(); if (area < 1e-8f) continue;
            // Every vertex must lie within 0.01 of the loop's plane, otherwise the loop stays
            // open.
            n /= area; if (ids.Any(i => Math.Abs(Vector3.Dot(v[i] - o, n)) > .01f)) continue;
            loops.Add(new Loop(ids, o, n, area));
        }
        if (loops.Count > 256) return mesh;
        var faces = mesh.Faces.ToList();
        while (loops.Count > 0)
        {
            if (ct.IsCancellationRequested) return mesh;
            // The largest loop becomes the outer one; smaller loops in its plane, with either
            // winding, join it in one cap.
            var outer = loops.OrderByDescending(l => l.Area).First(); loops.Remove(outer);
            var group = new List<Loop> { outer };
            for (int i = loops.Count - 1; i >= 0; i--)
            {
                var l = loops[i];
                if (Math.Abs(Vector3.Dot(l.Normal, outer.Normal)) > .9999f && l.Ids.All(id => Math.Abs(Vector3.Dot(v[id] - outer.Origin, outer.Normal)) <= .01f)) { group.Add(l); loops.RemoveAt(i); }
            }
            // An oversized group has already left the work list, so its loops stay open.
            if (group.Sum(l => l.Ids.Count) > 512) continue;
            // Builds an orthonormal 2D frame on the plane, seen along the reversed normal; the
            // helper axis switches to Y when the normal is close to X, so the cross product does
            // not vanish.
            var z = -outer.Normal; var axis = Math.Abs(z.X) < .8f ? Vector3.UnitX : Vector3.UnitY;
            var u = Vector3.Normalize(Vector3.Cross(axis, z)); var w = Vector3.Cross(z, u);
            var loopPolys = group.Select(l => l.Ids.Select(id => v[id]).ToList()).ToList();
            if (!CutCapTriangulation.TryBuild(loopPolys, p => new Vector2(Vector3.Dot(p - outer.Origin, u), Vector3.Dot(p - outer.Origin, w)), out var cap)) continue;
            var map = new Dictionary<Vector3, int>();
            // Cap triangles map back to vertex ids by exact position, so two ring vertices at one
            // position would be ambiguous and reject the group.
            bool same = true; foreach (int id in group.SelectMany(l => l.Ids)) if (!map.TryAdd(v[id], id)) { same = false; break; }
            if (!same) continue;
            var capFaces = cap.Select(t => new Face(map[t.A.World], map[t.B.World], map[t.C.World])).ToArray();
            var capEdges = new Dictionary<(int A, int B), int>();
            void Cap(int a, int b) { var k = (a, b); capEdges[k] = capEdges.GetValueOrDefault(k) + 1; }
            foreach (var f in capFaces) { Cap(f.A, f.B); Cap(f.B, f.C); Cap(f.C, f.A); }
            // Each boundary edge a→b must be matched by exactly one cap edge b→a and by no a→b, so
            // the cap closes every open edge with consistent orientation; otherwise the cap is
            // discarded.
            foreach (var l in group) for (int i = 0; i < l.Ids.Count; i++) { int a = l.Ids[i], b = l.Ids[(i + 1) % l.Ids.Count]; if (capEdges.GetValueOrDefault((b, a)) != 1 || capEdges.ContainsKey((a, b))) same = false; }
            if (same) faces.AddRange(capFaces);
        }
        return new Mesh(v, faces.ToArray());
    }
}
