/*
 * Grows a brush stroke into a painted region on a triangle mesh and refines the border where the
 * stroke's edge crosses faces. The constructor checks its inputs and precomputes per-vertex
 * normals and a position-based vertex identity. Apply expands the stroke samples, indexes them in
 * a SampleTree and classifies every face as Outside, Inside or Partial. It keeps only covered
 * faces connected to the stroke's seed faces, then repeatedly splits long edges of Partial faces
 * and reclassifies the children. The result holds faces, colours, each face's original face index
 * and normals, or is null when no colour changes.
 */
using System.Numerics;

namespace DorlaLix.Core;

public sealed class AdaptiveBrush
{
    /// <summary>
    /// Coverage states: Outside means no allowed sample reaches the triangle, Inside means one
    /// sample's sphere holds all three corners, and Partial means a sample reaches only part of it.
    /// </summary>
    private const byte Outside = 0, Inside = 1, Partial = 2;
    private readonly Mesh original;
    private readonly byte[] originalColors;
    private readonly Vector3[] faceNormals, vertexNormals;
    /// <summary>
    /// Maps each vertex to the lowest index with an identical position, so vertices duplicated
    /// along seams share one edge key.
    /// </summary>
    private readonly int[] canonical;
    private readonly PaintTopology topology;
    /// <summary>
    /// cos is the smallest allowed dot product between a face normal and a sample normal;
    /// targetEdge is the edge length below which Partial faces are no longer split.
    /// </summary>
    private readonly float radius, cos, targetEdge;
    private readonly byte slot;
    private readonly int extraFaceBudget;

    public AdaptiveBrush(Mesh mesh, byte[] colors, float radius, byte slot, float angle, Vector3[]? normals = null, int extraFaceBudget = 500_000, CancellationToken ct = default)
    {
        // Colours and slot must fit in 0..7, one colour per face; angle only has to be finite
        // because it is clamped below.
        if (colors.Length != mesh.Faces.Length || colors.Any(c=>c >= 8) || slot >= 8 || !float.IsFinite(radius) || radius <= 0f || !float.IsFinite(angle) || extraFaceBudget < 0) throw new ArgumentException("Ungültiger Feinpinsel.");
        original = mesh;
        originalColors = colors;
        this.radius = radius;
        this.slot = slot;
        this.extraFaceBudget = extraFaceBudget;
        // Example: radius 1 gives 1/12 ≈ 0.083, radius 6 gives 0.5 and is clamped to 0.2, radius
        // 0.12 gives 0.01 and is raised to 0.025.
        targetEdge = Math.Clamp(radius / 12f, 0.025f, 0.2f);
        // An angle of 90 gives cos 0, so faces up to perpendicular to a sample pass; 180 gives -1,
        // so every orientation passes.
        cos = MathF.Cos(Math.Clamp(angle, 0f, 180f) * MathF.PI / 180f);
        faceNormals = normals ?? FacePainting.Normals(mesh);
        if (faceNormals.Length != mesh.Faces.Length) throw new ArgumentException("Ungültige Normalen.");
        topology = PaintTopology.For(mesh);
        vertexNormals = new Vector3[mesh.Vertices.Length];
        for (int i = 0; i < mesh.Faces.Length; i++)
        {
            if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
            Face f = mesh.Faces[i];
            Vector3 n = faceNormals[i];
            vertexNormals[f.A] += n;
            vertexNormals[f.B] += n;
            vertexNormals[f.C] += n;
        }
        // Each vertex normal is the normalized sum of its faces' normals; a vertex used by no
        // face, or whose sums cancel, stays zero.
        for (int i = 0; i < vertexNormals.Length; i++) if (vertexNormals[i].LengthSquared() > 0f) vertexNormals[i] = Vector3.Normalize(vertexNormals[i]);
        Dictionary<Vector3, int> first = new();
        canonical = new int[mesh.Vertices.Length];
        for (int i = 0; i < canonical.Length; i++)
        {
            if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
            if (!first.TryGetValue(mesh.Vertices[i], out int id)) first[mesh.Vertices[i]] = id = i;
            canonical[i] = id;
        }
    }

    private static float SegmentDistanceSquared(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float den = ab.LengthSquared();
        // Projects p onto the segment and clamps t to [0,1] so the nearest point is an endpoint
        // when the projection falls outside; a zero-length segment uses a.
        float t = den > 0f ? Math.Clamp(Vector3.Dot(p - a, ab) / den, 0f, 1f) : 0f;
        return Vector3.DistanceSquared(p, a + t * ab);
    }

    private static float TriangleDistanceSquared(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 n = Vector3.Cross(b - a, c - a);
        float den = n.LengthSquared();
        // Near-degenerate triangles skip the plane test and fall back to the edge distances.
        if (den > 1e-24f)
        {
            float scaledPlaneDistance = Vector3.Dot(p - a, n);
            Vector3 projected = p - n * (scaledPlaneDistance / den);
            // The projection lies inside when it is on the inner side of all three edges. Then the
            // squared distance is (dot(p-a,n))²/|n|², which removes the unnormalized length of n.
            if (Vector3.Dot(Vector3.Cross(b - a, projected - a), n) >= 0f && Vector3.Dot(Vector3.Cross(c - b, projected - b), n) >= 0f && Vector3.Dot(Vector3.Cross(a - c, projected - c), n) >= 0f) return scaledPlaneDistance * scaledPlaneDistance / den;
        }
        return Math.Min(SegmentDistanceSquared(p, a, b), Math.Min(SegmentDistanceSquared(p, b, c), SegmentDistanceSquared(p, c, a)));
    }

    private readonly record struct Sample(Vector3 Point, Vector3 Normal);
    /// <summary>
    /// Root is the index of the original face the triangle descends from; its normal and original
    /// colour are used for every child.
    /// </summary>
    private readonly record struct WorkFace(Face Face, int Root, byte Color, byte Coverage);

    private Sample[] ExpandSamples(SmoothBrushSample[] raw, CancellationToken ct)
    {
        var samples = new List<Sample>(raw.Length * 2);
        for (int i = 0; i < raw.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var current = raw[i];
            // Gaps are filled only inside one stroke segment, when the gap is at most three radii
            // and the normals agree at least as closely as max(cos, 0.5). Sharp turns and jumps
            // stay unfilled.
            if (i > 0 && !current.BreakBefore)
            {
                var before = raw[i - 1];
                float distance = Vector3.Distance(before.Point, current.Point);
                if (distance > 0f && distance <= 3f * radius && Vector3.Dot(before.Normal, current.Normal) >= MathF.Max(cos, 0.5f) - 1e-6f)
                {
                    // Spacing is 0.12 radius, at least 0.005. Example: radius 1 and distance 0.6
                    // give 5 steps, inserting points at t = 0.2, 0.4, 0.6, 0.8 before the raw
                    // sample itself.
                    int steps = Math.Max(1, (int)Math.Ceiling(distance / Math.Max(radius * 0.12f, 0.005f)));
                    for (int k = 1; k < steps; k++)
                    {
                        float t = (float)k / steps;
                        Vector3 n = Vector3.Lerp(before.Normal, current.Normal, t);
                        // Interpolated normals that cancel to zero are dropped together with their
                        // point.
                        if (n.LengthSquared() > 0f) samples.Add(new Sample(Vector3.Lerp(before.Point, current.Point, t), Vector3.Normalize(n)));
                    }
                }
            }
            samples.Add(new Sample(current.Point, current.Normal));
        }
        return samples.ToArray();
    }

    private sealed class SampleTree
    {
        /// <summary>
        /// Each node holds the bounding box of samples[Start..Start+Count); only leaves have no
        /// children.
        /// </summary>
        private sealed class Node { public Vector3 Lo, Hi; public Node? Left, Right; public int Start, Count; }
        private readonly Sample[] samples;
        private readonly Node root;
        private readonly float radius, radius2, cos;
        public SampleTree(Sample[] samples, float radius, float cos)
        {
            this.samples = samples;
            this.radius = radius;
            radius2 = radius * radius;
            this.cos = cos;
            root = Build(0, samples.Length);
        }

        private Node Build(int start, int count)
        {
            var n = new Node { Start = start, Count = count, Lo = new Vector3(float.PositiveInfinity), Hi = new Vector3(float.NegativeInfinity) };
            for (int i = start; i < start + count; i++) { n.Lo = Vector3.Min(n.Lo, samples[i].Point); n.Hi = Vector3.Max(n.Hi, samples[i].Point); }
            // Nodes with more than 12 samples are split at the median along the box's longest
            // axis. Sorting reorders the shared samples array in place, so child ranges stay
            // contiguous.
            if (count > 12)
            {
                Vector3 d = n.Hi - n.Lo;
                int axis = d.X >= d.Y && d.X >= d.Z ? 0 : d.Y >= d.Z ? 1 : 2;
                float Axis(Vector3 p) => axis == 0 ? p.X : axis == 1 ? p.Y : p.Z;
                Array.Sort(samples, start, count, Comparer<Sample>.Create((a,b)=>Axis(a.Point).CompareTo(Axis(b.Point))));
                int left = count / 2;
                n.Left = Build(start, left);
                n.Right = Build(start + left, count - left);
            }
            return n;
        }

        private bool Intersects(Node n, Vector3 lo, Vector3 hi) => n.Lo.X <= hi.X && n.Hi.X >= lo.X && n.Lo.Y <= hi.Y && n.Hi.Y >= lo.Y && n.Lo.Z <= hi.Z && n.Hi.Z >= lo.Z;
        private bool NormalAllowed(Vector3 faceNormal, Vector3 sampleNormal) => Vector3.Dot(faceNormal, sampleNormal) + 1e-6f >= cos;
        private bool InSphere(Vector3 p, Vector3 q) => Vector3.DistanceSquared(p, q) <= radius2;

        public byte Classify(Vector3 a, Vector3 b, Vector3 c, Vector3 normal)
        {
            // The query box is the triangle's bounds grown by the radius; nodes outside it cannot
            // hold a sample within reach.
            Vector3 lo = Vector3.Min(a, Vector3.Min(b, c)) - new Vector3(radius);
            Vector3 hi = Vector3.Max(a, Vector3.Max(b, c)) + new Vector3(radius);
            byte Search(Node? n)
            {
                if (n == null || !Intersects(n, lo, hi)) return Outside;
                if (n.Left != null && n.Right != null)
                {
                    byte left = Search(n.Left);
                    // Inside from any subtree settles the answer, so the right side is searched
                    // only when the left is not Inside.
                    if (left == Inside) return Inside;
                    byte right = Search(n.Right);
                    return right == Inside ? Inside : left == Partial || right == Partial ? Partial : Outside;
                }
                bool partial = false;
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    var s = samples[i];
                    if (!NormalAllowed(normal, s.Normal)) continue;
                    // A sphere is convex, so when it contains all three corners it contains the
                    // whole triangle.
                    if (InSphere(a, s.Point) && InSphere(b, s.Point) && InSphere(c, s.Point)) return Inside;
                    // After Partial is found the loop keeps going, because a later sample in the
                    // leaf can still make the face Inside.
                    if (!partial && TriangleDistanceSquared(s.Point, a, b, c) <= radius2) partial = true;
                }
                return partial ? Partial : Outside;
            }
            return Search(root);
        }

        public bool Contains(Vector3 point, Vector3 normal)
        {
            // True when the point lies within the radius of a sample whose normal is allowed for
            // the given face normal.
            Vector3 lo = point - new Vector3(radius), hi = point + new Vector3(radius);
            bool Search(Node? n)
            {
                if (n == null || !Intersects(n, lo, hi)) return false;
                if (n.Left != null && n.Right != null) return Search(n.Left) || Search(n.Right);
                for (int i = n.Start; i < n.Start + n.Count; i++) if (NormalAllowed(normal, samples[i].Normal) && InSphere(point, samples[i].Point)) return true;
                return false;
            }
            return Search(root);
        }
    }

    public SmoothBrushResult? Apply(SmoothBrushSample[] raw, CancellationToken ct = default)
    {
        // No samples means no change; null is also returned whenever no face colour would change.
        if (raw.Length == 0) return null;
        var tree = new SampleTree(ExpandSamples(raw, ct), radius, cos);
        int originalCount = original.Faces.Length;
        byte[] coverage = new byte[originalCount];
        // Each iteration writes only its own coverage entry, so the parallel loop needs no
        // locking.
        Parallel.For(0, originalCount, new ParallelOptions { CancellationToken = ct }, i => { var f = original.Faces[i]; var v = original.Vertices; coverage[i] = tree.Classify(v[f.A], v[f.B], v[f.C], faceNormals[i]); });

        var reached = new bool[originalCount];
        var queue = new Queue<int>();
        foreach (var sample in raw)
        {
            int seed = sample.SeedFace;
            // Seeds are the stroke's own faces that have some coverage. Out-of-range or uncovered
            // seed indices are ignored and duplicates are queued once.
            if (seed >= 0 && seed < originalCount && coverage[seed] != Outside && !reached[seed])
            {
                reached[seed] = true;
                queue.Enqueue(seed);
            }
        }
        // Breadth-first flood through neighbouring covered faces. Covered faces that no chain of
        // covered faces links to a seed are left unpainted.
        for (int visited = 0; queue.Count > 0; visited++)
        {
            if ((visited & 1023) == 0) ct.ThrowIfCancellationRequested();
            int current = queue.Dequeue();
            foreach (int next in topology.Neighbors(current))
                if (!reached[next] && coverage[next] != Outside)
                {
                    reached[next] = true;
                    queue.Enqueue(next);
                }
        }

        bool any = false;
        // Returns null when every reached face already has the slot colour.
        for (int i = 0; i < originalCount; i++) if (reached[i] && originalColors[i] != slot) { any = true; break; }
        if (!any) return null;

        var vertices = new List<Vector3>(original.Vertices);
        var smoothNormals = new List<Vector3>(vertexNormals);
        var ids = new List<int>(canonical);
        float Edge2(int a, int b) { var d = vertices[a] - vertices[b]; return d.X*d.X + d.Y*d.Y + d.Z*d.Z; }
        (int, int) Key(int a, int b) => ids[a] < ids[b] ? (ids[a], ids[b]) : (ids[b], ids[a]);
        var work = new List<WorkFace>(originalCount);
        for (int i = 0; i < originalCount; i++)
        {
            // Faces not reached, or already in the slot colour, become Outside and are never
            // reclassified; Inside faces take the slot colour at once.
            byte cover = reached[i] && originalColors[i] != slot ? coverage[i] : Outside;
            byte color = cover == Inside ? slot : originalColors[i];
            work.Add(new WorkFace(original.Faces[i], i, color, cover));
        }

        long maxFaces = (long)originalCount + extraFaceBudget;
        float edge2 = targetEdge * targetEdge;
        bool budgetLimited = false;
        // At most 18 refinement passes. Each pass halves the long edges of Partial faces and stops
        // early when none is longer than targetEdge.
        for (int pass = 0; pass < 18; pass++)
        {
            ct.ThrowIfCancellationRequested();
            var marked = new Dictionary<(int,int),int>();
            // A marked edge holds -1 until Mid creates its midpoint. Any face using that edge,
            // Partial or not, is then split too, so neighbours share the new vertex.
            void Mark(int a, int b) { if (Edge2(a,b) > edge2) marked.TryAdd(Key(a,b), -1); }
            int Mid(int a, int b)
            {
                var key = Key(a, b);
                if (!marked.TryGetValue(key, out int existing)) return -1;
                if (existing >= 0) return existing;
                Vector3 sum = smoothNormals[a] + smoothNormals[b];
                int created = vertices.Count;
                vertices.Add((vertices[a] + vertices[b]) * .5f);
                // The midpoint normal is the normalized sum of the endpoint normals, or zero if
                // they cancel.
                smoothNormals.Add(sum.LengthSquared() > 0f ? Vector3.Normalize(sum) : Vector3.Zero);
                ids.Add(created);
                marked[key] = created;
                return created;
            }
            for (int i = 0; i < work.Count; i++)
            {
                if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
                var tri = work[i]; if (tri.Coverage != Partial) continue; var f = tri.Face;
                Mark(f.A,f.B); Mark(f.B,f.C); Mark(f.C,f.A);
            }
            if (marked.Count == 0) break;
            // A face with k marked edges becomes k+1 faces, so each marked edge it uses adds one.
            // Counting stops as soon as the total passes the budget or the int range.
            long estimated = work.Count;
            for (int i = 0; i < work.Count; i++)
            {
                if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
                var f = work[i].Face;
                if (marked.ContainsKey(Key(f.A,f.B))) estimated++;
                if (marked.ContainsKey(Key(f.B,f.C))) estimated++;
                if (marked.ContainsKey(Key(f.C,f.A))) estimated++;
                if (estimated > maxFaces || estimated > int.MaxValue) break;
            }
            // When the budget would be exceeded, the pass is dropped and the previous pass's faces
            // are kept as the result.
            if (estimated > maxFaces || estimated > int.MaxValue) { budgetLimited = true; break; }

            var next = new List<WorkFace>((int)estimated);
            void Add(int x, int y, int z, WorkFace source)
            {
                byte cover = source.Coverage;
                byte color = source.Color;
                if (cover == Partial)
                {
                    // Children of a Partial face are reclassified against the root face's normal.
                    // Children of Inside or Outside faces inherit the parent's state and colour.
                    cover = tree.Classify(vertices[x],vertices[y],vertices[z], faceNormals[source.Root]);
                    if (cover == Inside) color = slot;
                }
                next.Add(new WorkFace(new Face(x,y,z), source.Root, color, cover));
            }
            for (int i = 0; i < work.Count; i++)
            {
                if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
                var tri = work[i]; var f = tri.Face;
                int ab = Mid(f.A,f.B), bc = Mid(f.B,f.C), ca = Mid(f.C,f.A);
                // Bit 1 marks a split AB edge, bit 2 BC and bit 4 CA. Each case cuts the face into
                // 2, 3 or 4 children that keep the parent's winding.
                int mask = (ab >= 0 ? 1 : 0) | (bc >= 0 ? 2 : 0) | (ca >= 0 ? 4 : 0);
                if (mask == 0) { next.Add(tri); continue; }
                switch (mask)
                {
                    case 1: Add(f.A,ab,f.C,tri);Add(ab,f.B,f.C,tri);break;
                    case 2: Add(f.B,bc,f.A,tri);Add(bc,f.C,f.A,tri);break;
                    case 4: Add(f.C,ca,f.B,tri);Add(ca,f.A,f.B,tri);break;
                    case 3: Add(f.B,bc,ab,tri);Add(f.A,ab,f.C,tri);Add(ab,bc,f.C,tri);break;
                    case 6: Add(f.C,ca,bc,tri);Add(f.B,bc,f.A,tri);Add(bc,ca,f.A,tri);break;
                    case 5: Add(f.A,ab,ca,tri);Add(f.C,ca,ab,tri);Add(f.C,ab,f.B,tri);break;
                    case 7: Add(f.A,ab,ca,tri);Add(ab,f.B,bc,tri);Add(ca,bc,f.C,tri);Add(ab,bc,ca,tri);break;
                }
            }
            work = next;
            // Completing the 18th pass sets the flag even if no further edges would have been
            // marked.
            if (pass == 17) budgetLimited = true;
        }

        var faces = new Face[work.Count]; var colors = new byte[work.Count]; var roots = new int[work.Count]; int changed=0;
        for (int i=0;i<work.Count;i++)
        {
            if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
            var tri=work[i]; var f=tri.Face; var c=tri.Color;
            // Partial faces already at or below targetEdge on every edge are painted when their
            // centroid lies within the brush for the root normal.
            if (tri.Coverage==Partial && Vector3.DistanceSquared(vertices[f.A],vertices[f.B])<=edge2 && Vector3.DistanceSquared(vertices[f.B],vertices[f.C])<=edge2 && Vector3.DistanceSquared(vertices[f.C],vertices[f.A])<=edge2 && tree.Contains((vertices[f.A]+vertices[f.B]+vertices[f.C])/3f, faceNormals[tri.Root])) c=slot;
            // Counts final faces whose colour differs from their root face's original colour.
            if (c!=originalColors[tri.Root]) changed++;
            faces[i]=f; colors[i]=c; roots[i]=tri.Root;
        }
        if (changed==0) return null;
        // Any split raises the face count, so an equal count means the original mesh and vertex
        // normals can be returned unchanged.
        bool meshChanged = faces.Length != originalCount;
        return new SmoothBrushResult(meshChanged ? new Mesh(vertices.ToArray(), faces) : original, colors, roots, meshChanged ? smoothNormals.ToArray() : vertexNormals, changed, targetEdge, budgetLimited);
    }
}
