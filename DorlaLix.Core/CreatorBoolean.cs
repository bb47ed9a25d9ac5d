/*
 * TryBuild takes the blocks in order and turns each one into a welded, validated triangle mesh,
 * then folds it into a running result. The first solid starts the result, a disjoint solid is
 * appended by Join, and an overlapping block goes through a BSP-tree union or subtraction in
 * BooleanPolys. MeshFrom turns the resulting convex polygons back into a welded triangle mesh, and
 * Checked applies the same closed-solid test used on every input block. A single Budget is shared
 * by the whole build, so all blocks and retries draw on one work limit while cancellation is
 * polled throughout.
 */
using System.Numerics;

namespace DorlaLix.Core;

internal static class CreatorBoolean
{
    /// <summary>
    /// Default weld radius, slack for the bounding-box test, and the plane thickness used by the
    /// first boolean attempt.
    /// </summary>
    private const float Eps = 0.00015f;
    #region CSG boolean
    private sealed class Budget(CancellationToken ct)
    {
        /// <summary>
        /// The count is never reset, so every block and every retry in one TryBuild call draws on
        /// this one limit.
        /// </summary>
        private const long limit = 65_000_000;
        private long count;
        /// <summary>
        /// The half-thickness of a splitting plane as read by Split; TryBuild sets it before each
        /// attempt.
        /// </summary>
        public double Epsilon { get; set; } = Eps;
        public bool Active => !ct.IsCancellationRequested && count <= limit;
        public string Error =>
            ct.IsCancellationRequested ? "Vorschau abgebrochen." :
            "Boolesche Konstruktion zu komplex. Segmentzahl reduzieren oder Modell vereinfachen.";
        /// <summary>
        /// n is added before the test, so the call that crosses the limit already returns false,
        /// and callers then abandon the whole operation.
        /// </summary>
        public bool Tick(long n = 1) { count += n; return Active; }
    }
    /// <summary>
    /// Double-precision vector for all boolean geometry, turned back into Vector3 only at the end
    /// of MeshFrom.
    /// </summary>
    private readonly record struct D(double X, double Y, double Z)
    {
        public D(Vector3 p) : this(p.X, p.Y, p.Z) { }
        public Vector3 ToVector() => new((float)X, (float)Y, (float)Z);
        public static D operator +(D a, D b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static D operator -(D a, D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static D operator -(D a) => new(-a.X, -a.Y, -a.Z);
        public static D operator *(D a, double k) => new(a.X * k, a.Y * k, a.Z * k);
        public static D operator /(D a, double k) => a * (1 / k);
        public double Dot(D b) => X * b.X + Y * b.Y + Z * b.Z;
        public D Cross(D b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double LengthSquared() => Dot(this);
        public D Normalize() => this / Math.Sqrt(LengthSquared());
        public double Coord(int axis) => axis == 0 ? X : axis == 1 ? Y : Z;
    }

    /// <summary>
    /// Convex planar polygon whose plane N·x = W takes W from the first vertex; split fragments
    /// keep the parent's N and color.
    /// </summary>
    private sealed class Poly(List<D> v, uint color, D n)
    {
        public List<D> V = v;
        public uint Color = color;
        public D N = n;
        public double W = n.Dot(v[0]);
        /// <summary>
        /// Negating W along with N keeps the same plane, now facing the other way.
        /// </summary>
        public void Flip() { V.Reverse(); N = -N; W = -W; }
    }

    private sealed class Node
    {
        public List<Poly> P = [];
        public D N;
        public double W;
        public bool HasPlane;
        public Node? F, B;
        /// <summary>
        /// Uses an explicit stack in place of recursion. An empty node adopts the first polygon's
        /// plane, so input order shapes the tree. Coplanar polygons stay on the node whichever way
        /// they face, and children are created on demand. Calling it on a built tree adds polygons
        /// into the existing planes. It returns false once the budget is spent, leaving the tree
        /// partly built.
        /// </summary>
        public bool Build(List<Poly> polygons, Budget budget)
        {
            var work = new Stack<(Node N, List<Poly> P)>();
            work.Push((this, polygons));
            while (work.TryPop(out var item))
            {
                var n = item.N; var poly = item.P;
                if (poly.Count == 0) continue;
                if (!n.HasPlane) { n.N = poly[0].N; n.W = poly[0].W; n.HasPlane = true; }
                var fr = new List<Poly>(); var bk = new List<Poly>();
                foreach (var p in poly)
                { if (!budget.Tick(p.V.Count)) return false; Split(p, n.N, n.W, n.P, n.P, fr, bk, budget.Epsilon); }
                if (fr.Count > 0) { n.F ??= new(); work.Push((n.F, fr)); }
                if (bk.Count > 0) { n.B ??= new(); work.Push((n.B, bk)); }
            }
            return budget.Active;
        }
        /// <summary>
        /// Order is depth-first, with the back child visited before the front.
        /// </summary>
        public List<Poly> All() { var r = new List<Poly>(); foreach (var n in Nodes()) r.AddRange(n.P); return r; }
        private IEnumerable<Node> Nodes()
        {
            var s = new Stack<Node>();
            s.Push(this);
            while (s.TryPop(out var n))
            {
                yield return n;
                if (n.F is not null) s.Push(n.F);
                if (n.B is not null) s.Push(n.B);
            }
        }
        /// <summary>
        /// Turns the tree into that of the complement solid.
        /// </summary>
        public void Invert()
        {
            foreach (var n in Nodes())
            { foreach (var p in n.P) p.Flip(); n.N = -n.N; n.W = -n.W; (n.F, n.B) = (n.B, n.F); }
        }
        /// <summary>
        /// Keeps the parts of polygons outside this tree's solid, with coplanar pieces following
        /// their own facing. Front pieces with no front child are kept, while back pieces with no
        /// back child are dropped as inside. An empty tree passes everything through, and null
        /// means the budget ran out.
        /// </summary>
        public List<Poly>? Clip(List<Poly> polygons, Budget budget)
        {
            var r = new List<Poly>(); var work = new Stack<(Node N, List<Poly> P)>();
            work.Push((this, polygons));
            while (work.TryPop(out var item))
            {
                var n = item.N; var poly = item.P;
                if (!n.HasPlane) { r.AddRange(poly); continue; }
                var fr = new List<Poly>(); var bk = new List<Poly>();
                foreach (var p in poly)
                { if (!budget.Tick(p.V.Count)) return null; Split(p, n.N, n.W, fr, bk, fr, bk, budget.Epsilon); }
                if (n.F is not null && fr.Count > 0) work.Push((n.F, fr)); else r.AddRange(fr);
                if (n.B is not null && bk.Count > 0) work.Push((n.B, bk));
            }
            return budget.Active ? r : null;
        }
        public bool ClipTo(Node other, Budget budget)
        {
            foreach (var n in Nodes()) { var c = other.Clip(n.P, budget); if (c is null) return false; n.P = c; }
            return budget.Active;
        }
    }

    /// <summary>
    /// Vertex codes are 1 for front, 2 for back and 0 for on the plane within eps. OR-ing them
    /// gives 0 (coplanar), 1, 2 or 3 (spanning). Build passes the node's own list as both cf and
    /// cb, while Clip passes front and back.
    /// </summary>
    private static void Split(Poly p, D n, double w, List<Poly> cf, List<Poly> cb, List<Poly> front, List<Poly> back, double eps)
    {
        int ty = 0; var types = new int[p.V.Count];
        for (int i = 0; i < types.Length; i++) { var d = n.Dot(p.V[i]) - w; ty |= types[i] = d > eps ? 1 : d < -eps ? 2 : 0; }
        if (ty == 0) { (n.Dot(p.N) > 0 ? cf : cb).Add(p); return; }
        if (ty == 1) { front.Add(p); return; }
        if (ty == 2) { back.Add(p); return; }
        var f = new List<D>(); var b = new List<D>();
        for (int i = 0; i < types.Length; i++)
        {
            int j = (i + 1) % types.Length, ti = types[i], tj = types[j];
            var pi = p.V[i]; var pj = p.V[j];
            if (ti != 2) f.Add(pi);
            if (ti != 1) b.Add(pi);
            if ((ti | tj) == 3)
            { var t = Math.Clamp((w - n.Dot(pi)) / n.Dot(pj - pi), 0, 1); var x = pi + (pj - pi) * t; f.Add(x); b.Add(x); }
        }
        // A half with fewer than three vertices is dropped.
        if (f.Count >= 3) front.Add(new(f, p.Color, p.N));
        if (b.Count >= 3) back.Add(new(b, p.Color, p.N));
    }

    /// <summary>
    /// Widening by Eps sends boxes that merely touch through the boolean path.
    /// </summary>
    private static bool Overlap(Mesh a, Mesh b)
    {
        var (min, max) = a.Bounds(); var (min2, max2) = b.Bounds();
        return min.X <= max2.X + Eps && min2.X <= max.X + Eps &&
               min.Y <= max2.Y + Eps && min2.Y <= max.Y + Eps &&
               min.Z <= max2.Z + Eps && min2.Z <= max.Z + Eps;
    }

    /// <summary>
    /// The normal is (B−A)×(C−A), so counterclockwise winding seen from outside points outward.
    /// FaceColors must line up with Faces.
    /// </summary>
    private static List<Poly> Polys(CreatorResult r)
    {
        var m = r.Mesh;
        var result = new List<Poly>(m.Faces.Length);
        for (int i = 0; i < m.Faces.Length; i++)
        {
            var f = m.Faces[i];
            var a = new D(m.Vertices[f.A]); var b = new D(m.Vertices[f.B]); var c = new D(m.Vertices[f.C]);
            var n = ((b - a).Cross(c - a)).Normalize();
            result.Add(new([a, b, c], r.FaceColors[i], n));
        }
        return result;
    }

    /// <summary>
    /// Union keeps each surface's parts outside the other solid, and subtraction is computed as the
    /// complement of (complement of solid ∪ tool). Clipping the inverted b against a removes b's
    /// pieces that coincide with a's same-facing faces, so shared faces appear once. reverse only
    /// reorders the inputs, which changes the chosen planes. Null means the budget ran out.
    /// </summary>
    private static List<Poly>? BooleanPolys(CreatorResult solid, CreatorResult tool, bool cut, Budget budget, bool reverse = false)
    {
        var A = Polys(solid); var B = Polys(tool);
        if (reverse) { A.Reverse(); B.Reverse(); }
        var a = new Node(); var b = new Node();
        if (!a.Build(A, budget) || !b.Build(B, budget)) return null;
        if (cut) a.Invert();
        if (!a.ClipTo(b, budget) || !b.ClipTo(a, budget)) return null;
        b.Invert();
        if (!b.ClipTo(a, budget)) return null;
        b.Invert();
        if (!a.Build(b.All(), budget)) return null;
        if (cut) a.Invert();
        return a.All();
    }
    #endregion

    public static CreatorBuildAttempt TryBuild(IReadOnlyList<CreatorBlock> blocks, CancellationToken ct)
    {
        var budget = new Budget(ct);
        CreatorResult? result = null;
        int i = 0;
        for (; i < blocks.Count; i++)
        {
            if (ct.IsCancellationRequested) return CreatorBuildAttempt.Cancelled();
            Mesh mesh = StlCreator.Primitive(blocks[i]);
            // The carved walls take the body's first face color rather than the tool's.
            var color = blocks[i].Cut && result is not null ? result.FaceColors[0] : blocks[i].Color;
            var tool = WeldRaw(mesh, [.. Enumerable.Repeat(color, mesh.Faces.Length)], ct);
            if (tool is null || ct.IsCancellationRequested) return CreatorBuildAttempt.Cancelled();
            // Copies are passed because Checked may rewrite the face list in place.
            var block = Checked(tool.Mesh.Vertices.ToList(), tool.Mesh.Faces.ToList(), tool.FaceColors.ToList(), out var error, ct);
            if (ct.IsCancellationRequested) return CreatorBuildAttempt.Cancelled();
            if (block is null) return new(null, $"Baustein {i + 1} ({(blocks[i].Label.Length > 0 ? blocks[i].Label : blocks[i].Shape)}): {error} Bitte Baustein reparieren.", i);
            // A cut with no material removes nothing; this also applies after an earlier cut has
            // emptied the body.
            if (blocks[i].Cut && result is null)
                continue;
            if (result is null) result = block;
            else if (!Overlap(result.Mesh, block.Mesh))
            {
                // A disjoint cut cannot touch the body, so it is ignored.
                if (!blocks[i].Cut) result = Join(result, block);
            }
            else
            {
                if (result.Mesh.Faces.Length + block.Mesh.Faces.Length > 80000)
                    return new(null, "Überlappende Körper zu detailreich für die boolesche Berechnung.", i);
                var (s, t) = (result, block);
                CreatorResult? cut = null;
                bool empty = false;
                // The attempts go from the default plane thickness to finer ones, each with up to
                // two MeshFrom weld tolerances, and the last also reverses input order. All start
                // from the same s and t, and the first valid mesh wins.
                foreach (var (epsilon, factors, reverse) in new (double epsilon, double[] factors, bool reverse)[]
                {
                    (Eps, [Eps, 3e-5], false),
                    (7.5e-5, [3e-5, Eps], false),
                    (3e-5, [3e-5, 7.5e-5], false),
                    (7.5e-5, [3e-5, 7.5e-5], true)
                })
                {
                    if (!budget.Active) return Stopped();
                    budget.Epsilon = epsilon;
                    var polys = BooleanPolys(s, t, blocks[i].Cut, budget, reverse);
                    if (polys is null) return Stopped();
                    // An empty boolean, such as a cut that swallows the whole body, ends the
                    // retries and clears the result.
                    if (polys.Count == 0) { empty = true; break; }
                    foreach (var factor in factors)
                    {
                        cut = MeshFrom(polys, budget, out error, ct, factor);
                        if (!budget.Active) return Stopped();
                        if (cut is not null) break;
                    }
                    if (cut is not null) break;
                }
                // The message carries the last MeshFrom error.
                if (empty) result = null;
                else if (cut is null) return new(null, $"Schnitt bei Baustein {i + 1} nicht eindeutig: {error} Körper leicht versetzen oder vereinfachen.", i);
                else result = cut;
            }
        }
        return ct.IsCancellationRequested ? CreatorBuildAttempt.Cancelled() : new(result, result is null ? "Konstruktion enthält kein Material." : "");

        // Because i is captured, the message names the block being processed when the build
        // stopped.
        CreatorBuildAttempt Stopped() => ct.IsCancellationRequested ? CreatorBuildAttempt.Cancelled() : new(null, budget.Error, i);
    }

    /// <summary>
    /// Nothing is merged here; b's indices are shifted by a's vertex count, so with 8 vertices in
    /// a, b's face (0,1,2) becomes (8,9,10).
    /// </summary>
    private static CreatorResult Join(CreatorResult a, CreatorResult b)
    {
        var n = a.Mesh.Vertices.Length;
        return new(new(a.Mesh.Vertices.Concat(b.Mesh.Vertices).ToArray(), a.Mesh.Faces.Concat(b.Mesh.Faces.Select(f => new Face(f.A + n, f.B + n, f.C + n))).ToArray()),
            a.FaceColors.Concat(b.FaceColors).ToArray());
    }

    /// <summary>
    /// Faces that collapse after merging, or whose squared cross product is under 1e-16, are
    /// dropped together with their colors. colors needs one entry per input face, and null means
    /// cancelled.
    /// </summary>
    internal static CreatorResult? WeldRaw(Mesh m, uint[] colors, CancellationToken ct = default, float tolerance = Eps)
    {
        var points = new Points(tolerance);
        var map = new int[m.Vertices.Length];
        // (i & 1023) == 0 reads the token once per 1024 items.
        for (int i = 0; i < map.Length; i++) { if ((i & 1023) == 0 && ct.IsCancellationRequested) return null; map[i] = points.Add(m.Vertices[i]); }
        var faces = new List<Face>(); var outColors = new List<uint>();
        for (int i = 0; i < m.Faces.Length; i++)
        {
            if ((i & 1023) == 0 && ct.IsCancellationRequested) return null;
            var f = m.Faces[i]; int a = map[f.A], b = map[f.B], c = map[f.C];
            if (a == b || b == c || c == a) continue;
            if (Vector3.Cross(points.V[b] - points.V[a], points.V[c] - points.V[a]).LengthSquared() < 1e-16f) continue;
            faces.Add(new(a, b, c)); outColors.Add(colors[i]);
        }
        return ct.IsCancellationRequested ? null : new(new(points.V.ToArray(), faces.ToArray()), outColors.ToArray());
    }

    private static CreatorResult? Checked(List<Vector3> v, List<Face> f, List<uint> c, out string error, CancellationToken ct)
    {
        error = "";
        if (f.Count == 0) { error = "Keine gültige Oberfläche."; return null; }
        // For each undirected edge this stores the number of uses and a direction sum (+1 when
        // walked low-to-high, −1 otherwise). A sound edge has two uses summing to 0. One use means
        // open, more than two means non-manifold, and two uses with sum ±2 means mismatched
        // winding.
        var edges = new Dictionary<(int A, int B), (int Count, int Direction)>();
        double volume = 0; int checkedTriangles = 0;
        void E(int a, int b)
        { var k = a < b ? (a, b) : (b, a); var e = edges.GetValueOrDefault(k); edges[k] = (e.Count + 1, e.Direction + (a < b ? 1 : -1)); }
        foreach (var t in f)
        {
            if ((checkedTriangles++ & 1023) == 0 && ct.IsCancellationRequested) return null;
            E(t.A, t.B); E(t.B, t.C); E(t.C, t.A);
            // Each term is six times the signed volume of the tetrahedron from v[0] to the face,
            // so a correctly wound unit cube sums to 6.
            volume += Vector3.Dot(v[t.A] - v[0], Vector3.Cross(v[t.B] - v[0], v[t.C] - v[0]));
        }
        int open = edges.Values.Count(e => e.Count == 1), nonmanifold = edges.Values.Count(e => e.Count > 2);
        int inconsistent = edges.Values.Count(e => e.Count == 2 && e.Direction != 0);
        if (open + nonmanifold + inconsistent > 0)
        { error = $"{open} offene · {nonmanifold} mehrfach belegte · {inconsistent} falsch orientierte Kanten."; return null; }
        if (!double.IsFinite(volume) || Math.Abs(volume) < 1e-12) { error = "Kein geschlossenes Volumen."; return null; }
        // A negative sum means the surface is inside out, and swapping B and C on every face
        // reverses it.
        if (volume < 0) { for (int i = 0; i < f.Count; i++) { var t = f[i]; f[i] = new(t.A, t.C, t.B); } }
        return new(new(v.ToArray(), f.ToArray()), c.ToArray());
    }

    /// <summary>
    /// Neighbouring polygons are split at different points, so each edge picks up the other
    /// vertices lying on it; otherwise Checked would find open edges. Any failure returns null with
    /// error set, and TryBuild then retries.
    /// </summary>
    private static CreatorResult? MeshFrom(List<Poly> polys, Budget budget, out string error, CancellationToken ct,
		double tolerance
	)
    {
        error = "";
        if (polys.Count > 200000) { error = "Zu viele Schnittflächen."; return null; }
        var points = new PrecisePoints(tolerance);
		var pools = new int[polys.Count][];
        for (int i = 0; i < pools.Length; i++)
        {
            if (!budget.Active) { error = budget.Error; return null; }
            pools[i] = polys[i].V.Select(points.Add).ToArray();
        }
        int count = points.V.Count;
        double Coord(int i, int axis) => points.V[i].Coord(axis);
        // These per-axis sorted index lists are built before the centre points are added, so those
        // points are never searched.
        var sorted = Enumerable.Range(0, 3).Select(axis => Enumerable.Range(0, count).OrderBy(i => Coord(i, axis)).ToArray()).ToArray();
        var faces = new List<Face>(); var colors = new List<uint>();
        void Tri(int a, int b, int c, ref int k)
        {
            if (a == b || b == c || a == c) return;
            var n = points.V[b] - points.V[a]; n = n.Cross(points.V[c] - points.V[a]);
            if (n.LengthSquared() < 1e-16) return;
            faces.Add(new(a, b, c)); colors.Add(polys[k].Color);
        }
        for (int k = 0; k < pools.Length; k++)
        {
            if (!budget.Active) { error = budget.Error; return null; }
            var ids = pools[k]; var ordered = new List<int>();
            for (int i = 0; i < ids.Length; i++)
            {
                // b is left out here because it starts the next edge.
                int a = ids[i], b = ids[(i + 1) % ids.Length];
                if (a == b) continue;
                var pa = points.V[a]; var d = points.V[b] - pa;
                double len2 = d.LengthSquared(); if (len2 < tolerance * tolerance) continue;
                double ax = Math.Abs(d.X), ay = Math.Abs(d.Y), az = Math.Abs(d.Z);
                // The edge's largest component picks the axis. A binary search then finds the
                // first vertex at or above min, and the scan stops past max.
                int axis = ax >= ay && ax >= az ? 0 : ay >= az ? 1 : 2;
                int[] ids2 = sorted[axis];
                double min = Math.Min(Coord(a, axis), Coord(b, axis)) - tolerance, max = Math.Max(Coord(a, axis), Coord(b, axis)) + tolerance;
                int lo = 0, hi = ids2.Length;
                while (lo < hi) { int mid = (lo + hi) / 2; if (Coord(ids2[mid], axis) < min) lo = mid + 1; else hi = mid; }
                var cuts = new List<(double T, int Id)> { (0, a) };
                for (int p = lo; p < ids2.Length && Coord(ids2[p], axis) <= max; p++)
                {
                    if (!budget.Tick()) { error = budget.Error; return null; }
                    int id = ids2[p];
                    if (id == a || id == b) continue;
                    // For example, with a=(0,0,0), b=(2,0,0) and the vertex (0.5,0.00001,0),
                    // t=0.25 and the distance is 0.00001, so the vertex is inserted at tolerance
                    // Eps.
                    var w = points.V[id] - pa; double t = w.Dot(d) / len2;
                    if (t <= 0 || t >= 1) continue;
                    var distance = w - d * t;
                    if (distance.LengthSquared() < tolerance * tolerance) cuts.Add((t, id));
                }
                foreach (var cut in cuts.OrderBy(q => q.T)) if (ordered.Count == 0 || ordered[^1] != cut.Id) ordered.Add(cut.Id);
            }
            if (ordered.Count < 3) continue;
            if (ordered.Count == 3) Tri(ordered[0], ordered[1], ordered[2], ref k);
            else
            {
                // A fan from the vertex average gives every boundary piece its own triangle, where
                // a fan from a corner would flatten the triangles along that corner's collinear
                // edge pieces.
                var center = ordered.Aggregate(default(D), (v, id) => v + points.V[id]) / ordered.Count;
                int centerId = points.V.Count;
                points.V.Add(center);
                for (int i = 0; i < ordered.Count; i++) Tri(centerId, ordered[i], ordered[(i + 1) % ordered.Count], ref k);
            }
        }
        // Float rounding can make distinct points equal, and these are merged by exact equality.
        var vectors = points.V.Select(p => p.ToVector()).ToList();
        var index = new Dictionary<Vector3, int>();
        var map = new int[vectors.Count];
        var merged = new List<Vector3>();
        for (int i = 0; i < vectors.Count; i++)
        {
            if (!budget.Tick()) { error = budget.Error; return null; }
            var v = vectors[i];
            if (!index.TryGetValue(v, out int id)) { id = merged.Count; merged.Add(v); index.Add(v, id); }
            map[i] = id;
        }
        var seen = new HashSet<(int,int,int)>();
        for (int i = 0; i < faces.Count; i++)
        {
            if (!budget.Active) { error = budget.Error; return null; }
            var f = faces[i]; int a=map[f.A],b=map[f.B],c=map[f.C];
            // A face that collapses after rounding fails the whole attempt instead of being
            // dropped.
            if (a==b || b==c || a==c || Vector3.Cross(merged[b] - merged[a], merged[c] - merged[a]).LengthSquared() < 1e-16f)
            { error = "Schnittfläche unterhalb der Geometrieauflösung."; return null; }
            // Sorting the three indices catches repeated faces whatever their winding.
            int a0=a,b0=b,c0=c; if(a0>b0) (a0,b0)=(b0,a0); if(b0>c0) (b0,c0)=(c0,b0); if(a0>b0) (a0,b0)=(b0,a0);
            if(!seen.Add((a0,b0,c0))) { error = "Doppelte Schnittfläche."; return null; }
            faces[i] = new(a,b,c);
        }
        return Checked(merged, faces, colors, out error, ct);
    }

    /// <summary>
    /// The cells are tolerance wide, so any match lies in the 27 neighbouring cells, and the first
    /// stored match in insertion order wins. For example, at 0.00015, x=0.0001 falls in cell 0 and
    /// x=0.00024 in cell 1; they are 0.00014 apart, so the second point returns the first one's
    /// index.
    /// </summary>
    private sealed class Points(float tolerance = Eps)
    {
        public List<Vector3> V = [];
        private readonly Dictionary<(long,long,long), List<int>> cells = [];
        public int Add(Vector3 p)
        {
            if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z)) throw new InvalidOperationException("Ungültige Koordinate.");
            long cx = (long)Math.Floor(p.X / tolerance), cy = (long)Math.Floor(p.Y / tolerance), cz = (long)Math.Floor(p.Z / tolerance);
            for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                if (cells.TryGetValue((cx + dx, cy + dy, cz + dz), out var near))
                    foreach (int i in near) if (Vector3.DistanceSquared(V[i], p) <= tolerance * tolerance) return i;
            if (!cells.TryGetValue((cx, cy, cz), out var own)) cells[(cx, cy, cz)] = own = [];
            own.Add(V.Count); V.Add(p); return V.Count - 1;
        }
    }
    /// <summary>
    /// The same scheme in double precision, with the tolerance given per MeshFrom call and no
    /// finiteness check.
    /// </summary>
    private sealed class PrecisePoints(double tolerance)
    {
        public readonly List<D> V = [];
        private readonly Dictionary<(long,long,long), List<int>> cells = [];
        public int Add(D p)
        {
            long cx = (long)Math.Floor(p.X / tolerance), cy = (long)Math.Floor(p.Y / tolerance), cz = (long)Math.Floor(p.Z / tolerance);
            for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                if (cells.TryGetValue((cx + dx, cy + dy, cz + dz), out var near))
                    foreach (int i in near) if ((V[i] - p).LengthSquared() <= tolerance * tolerance) return i;
            if (!cells.TryGetValue((cx, cy, cz), out var own)) cells[(cx, cy, cz)] = own = [];
            own.Add(V.Count); V.Add(p); return V.Count - 1;
        }
    }
}
