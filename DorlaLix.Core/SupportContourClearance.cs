/*
 * Answers whether a support path, widened by a radius, keeps clear of every contour edge of one
 * layer and, optionally, lies outside the closed contours. The queried layer's edges are copied
 * into a bounding-box tree. That tree is rebuilt only when a different layer index is requested,
 * so queries grouped by layer reuse it. All tree walks draw from one step budget that lasts for
 * the object's lifetime. Once the budget runs out, Exhausted stays set and every later query
 * reports the path as blocked.
 */
using System.Numerics;

namespace DorlaLix.Core;

// Exakte Traglinien-Kollision gegen alle Non-Model-Konturen einer Layerhöhe.
internal sealed class SupportContourClearance
{
    private readonly IReadOnlyList<LayerSegment[]> layers;
    private readonly CancellationToken ct;
    private readonly bool solidContours;

    public bool Exhausted { get; private set; }

    public SupportContourClearance(IReadOnlyList<LayerSegment[]> layers, double nozzle,
        CancellationToken ct)
        : this(layers, nozzle, ct, solidContours: true)
    {
    }

    public SupportContourClearance(IReadOnlyList<LayerSegment[]> layers, double nozzle,
        CancellationToken ct, bool solidContours)
    {
        this.layers = layers;
        this.ct = ct;
        this.solidContours = solidContours;
    }

    // Die Rechtecke enthalten alle Endpunkte ihrer Geometrie.
    private sealed class Node
    {
        /// <summary>
        /// Leaves hold at most 12 edges and inner nodes always have both children. Start and Count
        /// span all edges of the subtree in the edges array.
        /// </summary>
        public Vector2 Lo, Hi; public int Start, Count; public Node Left, Right;
    }
    private LayerSegment[] edges = [];
    private int indexed = -1;
    private Node root;
    /// <summary>
    /// Counts steps across all queries and is never reset.
    /// </summary>
    private long budget;

    private bool Spend()
    {
        if (++budget <= 100_000_000L) return true;
        Exhausted = true;
        return false;
    }

    private bool Index(int k)
    {
        Node Build(int start, int count)
        {
            ct.ThrowIfCancellationRequested();
            var n = new Node { Start = start, Count = count, Lo = new Vector2(float.PositiveInfinity), Hi = new Vector2(float.NegativeInfinity) };
            for (var i = start; i < start + count; i++)
            {
                var e = edges[i];
                n.Lo = Vector2.Min(n.Lo, Vector2.Min(e.A, e.B));
                n.Hi = Vector2.Max(n.Hi, Vector2.Max(e.A, e.B));
            }
            // Splits along the wider box axis by sorting on endpoint sums, which are twice the
            // midpoints. It then halves the range, so siblings own adjacent slices of edges.
            if (count > 12)
            {
                var byX = n.Hi.X - n.Lo.X >= n.Hi.Y - n.Lo.Y;
                Array.Sort(edges, start, count, Comparer<LayerSegment>.Create((a, b) =>
                    (byX ? a.A.X + a.B.X : a.A.Y + a.B.Y).CompareTo(byX ? b.A.X + b.B.X : b.A.Y + b.B.Y)));
                var half = count / 2;
                n.Left = Build(start, half); n.Right = Build(start + half, count - half);
            }
            return n;
        }
        ct.ThrowIfCancellationRequested();
        if (Exhausted || k < 0 || k >= layers.Count) return false;
        if (indexed == k) return true;
        indexed = k;
        // Cloned because Build sorts in place, which leaves the caller's layer array in its
        // original order.
        edges = (LayerSegment[])layers[k].Clone();
        root = null;
        if (edges.Length > 0) root = Build(0, edges.Length);
        return true;
    }

    static float DistanceSquared(Vector2 p, LayerSegment e)
    {
        var d = e.B - e.A;
        var l2 = d.LengthSquared();
        var t = l2 > 0 ? Math.Clamp(Vector2.Dot(p - e.A, d) / l2, 0f, 1f) : 0f;
        return Vector2.DistanceSquared(p, e.A + t * d);
    }

    private static double Cross(Vector2 a, Vector2 b, Vector2 c)
        => (double)(b.X - a.X) * (c.Y - a.Y) - (double)(b.Y - a.Y) * (c.X - a.X);

    private static bool Crosses(LayerSegment a, LayerSegment b)
        => Cross(a.A, a.B, b.A) * Cross(a.A, a.B, b.B) < 0
           && Cross(b.A, b.B, a.A) * Cross(b.A, b.B, a.B) < 0;

    /// <summary>
    /// Even-odd test with a ray towards +X. An edge toggles the result when it straddles p.Y under
    /// the half-open rule and meets the ray to the right of p. Child parities combine by XOR. A box
    /// entirely above p, at or below p, or left of p cannot contribute a crossing. Running out of
    /// budget answers inside.
    /// </summary>
    private bool Inside(Node n, Vector2 p)
    {
        if (!Spend()) return true;
        if (p.Y < n.Lo.Y || p.Y >= n.Hi.Y || p.X >= n.Hi.X) return false;
        if (n.Left != null && n.Right != null) return Inside(n.Left, p) ^ Inside(n.Right, p);
        var inside = false;
        for (var i = n.Start; i < n.Start + n.Count; i++)
        {
            if (!Spend()) return true;
            var e = edges[i];
            if ((e.A.Y > p.Y) != (e.B.Y > p.Y)
                && p.X < e.A.X + (p.Y - e.A.Y) * (e.B.X - e.A.X) / (e.B.Y - e.A.Y)) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// For segments that do not properly cross, their distance is the least of the four
    /// endpoint-to-segment distances. That minimum, together with a strict crossing test, decides
    /// contact against the limit. Running out of budget answers hit.
    /// </summary>
    private bool Hits(Node n, LayerSegment path, float limit, Vector2 lo, Vector2 hi)
    {
        if (!Spend()) return true;
        if (hi.X < n.Lo.X || lo.X > n.Hi.X || hi.Y < n.Lo.Y || lo.Y > n.Hi.Y) return false;
        if (n.Left != null && n.Right != null)
            return Hits(n.Left, path, limit, lo, hi) || Hits(n.Right, path, limit, lo, hi);
        for (var i = n.Start; i < n.Start + n.Count; i++)
        {
            if (!Spend()) return true;
            var e = edges[i];
            if (hi.X < Math.Min(e.A.X, e.B.X) || lo.X > Math.Max(e.A.X, e.B.X)
                || hi.Y < Math.Min(e.A.Y, e.B.Y) || lo.Y > Math.Max(e.A.Y, e.B.Y)) continue;
            var distance = Math.Min(
                Math.Min(DistanceSquared(path.A, e), DistanceSquared(path.B, e)),
                Math.Min(DistanceSquared(e.A, path), DistanceSquared(e.B, path)));
            if (Crosses(path, e) || distance <= limit * limit) return true;
        }
        return false;
    }

    public bool IsFree(int k, Vector2 p, float radius)
        => IsSegmentFree(k, new LayerSegment(p, p), radius);

    /// <summary>
    /// A zero-length path, as passed by IsFree, works because DistanceSquared then uses t = 0 and
    /// Crosses yields false for it.
    /// </summary>
    public bool IsSegmentFree(int k, LayerSegment path, float radius)
    {
        if (!Index(k)) return false;
        if (root == null) return true;
        // Adds a small fixed margin: radius 0.2 gives limit 0.203, and the search box is padded by
        // 0.203 on every side.
        var limit = radius + 0.003f;
        var pad = new Vector2(limit);
        var low = Vector2.Min(path.A, path.B) - pad;
        var high = Vector2.Max(path.A, path.B) + pad;
        if (Hits(root, path, limit, low, high)) return false;
        // Having touched no edge, the whole path lies in one region. Testing its midpoint alone
        // therefore tells whether it is inside a solid contour.
        return !solidContours || !Inside(root, (path.A + path.B) / 2)
            ? !Exhausted
            : false;
    }
}
