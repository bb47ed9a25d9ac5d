/*
 * Builds one printable triangle mesh from construction blocks. Primitive makes one block's solid
 * in a local frame and hands it to Position, which recentres it on its bounding box, rotates it
 * and moves it to the block's X, Y, Z. TryBuildColored is the entry point. It checks the block
 * count and each block. A list made only of unrotated, unrounded boxes goes to the grid-based
 * BoxCsg, and each resulting face is coloured; any other list goes to CreatorBoolean.TryBuild.
 * Builder collects geometry for every shape and fixes the overall winding in Get.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class StlCreator
{
    /// <summary>
    /// True only for a square-edged box whose rotations are whole turns, e.g. Rx = 720 gives 720 %
    /// 360 = 0, so its walls stay on the axes as BoxCsg requires.
    /// </summary>
    private static bool AxisBox(CreatorBlock b) => b.Shape == "Quader" && b.Rounding < .01 && Math.Abs(b.Rx % 360) < 1e-7 && Math.Abs(b.Ry % 360) < 1e-7 && Math.Abs(b.Rz % 360) < 1e-7;
    /// <summary>
    /// Throws the block's own validation message. Shapes use x and y as half of Width and Depth, z
    /// as full Height, base at z = 0.
    /// </summary>
    public static Mesh Primitive(CreatorBlock b)
    {
        var problem = b.Validate(); if (problem is not null) throw new InvalidOperationException(problem);
        // Imported and text meshes are stretched per axis to the block size; an axis with no
        // extent collapses to 0 through Scale.
        if (b.Imported is not null && b.Shape is "Import" or "Text")
        {
            var m = b.Imported; var (lo, hi) = m.Bounds(); var d = hi - lo;
            return Position(new(m.Vertices.Select(p => new Vector3(
                Scale(p.X, lo.X, d.X, b.Width) - (d.X > 0 ? (float)b.Width / 2 : 0),
                Scale(p.Y, lo.Y, d.Y, b.Depth) - (d.Y > 0 ? (float)b.Depth / 2 : 0),
                Scale(p.Z, lo.Z, d.Z, b.Height))).ToArray(), m.Faces), b);
        }
        var g = new Builder(); float x = (float)b.Width / 2, y = (float)b.Depth / 2, z = (float)b.Height;
        if (b.Rounding >= .01 && b.Shape == "Quader") return Position(RoundedBox(b), b);
        // Adds n fresh vertices on an ellipse at height zz, counter-clockwise seen from above;
        // vertices are never shared between rings.
        int[] RingRot(double rx, double ry, double zz, int n) { var r = new int[n]; for (int i = 0; i < n; i++) { double a = i * Math.PI * 2 / n; r[i] = g.V(new((float)(rx * Math.Cos(a)), (float)(ry * Math.Sin(a)), (float)zz)); } return r; }
        // Joins two equal-length rings into quads, wrapping last to first; inside reverses winding
        // so an inner wall faces the hole.
        void Quad(int[] a, int[] c, bool inside = false) { for (int i = 0; i < a.Length; i++) { int j = (i + 1) % a.Length; if (inside) g.Q(a[i], c[i], c[j], a[j]); else g.Q(a[i], a[j], c[j], c[i]); } }
        // Fans a ring to one centre vertex; top and bottom use opposite winding so both caps face
        // away from the solid.
        void Cap(int[] ring, int center, bool top)
        { for (int i = 0; i < ring.Length; i++) { int j = (i + 1) % ring.Length; if (top) g.T(center, ring[i], ring[j]); else g.T(center, ring[j], ring[i]); } }
        (int[]? first, int[]? prev) RoundedShell()
        {
            // t is the fillet radius for outer and inner edges; q = clamp(Segments / 8, 3, 8)
            // steps per quarter arc, e.g. Segments 32 gives 4.
            int[]? f = null, prev = null; double t = b.Rounding; int n = b.Segments, q = Math.Clamp(n / 8, 3, 8);
            // Each ring is stitched to the previous one, so rings must be added in order along the
            // profile; f keeps the first.
            void ring(double rx, double ry, double zz) { int[] r = RingRot(rx, ry, zz, n); f ??= r; if (prev is not null) Quad(prev, r); prev = r; }
            // Bottom fillet from radius x - t on the floor out to full radius at height t.
            for (int i = 0; i <= q; i++) { double a = i * Math.PI / (2 * q); ring(x - t + t * Math.Sin(a), y - t + t * Math.Sin(a), t * (1 - Math.Cos(a))); }
            // Top fillet from full radius at z - t in to x - t at the top; stitching to the
            // previous ring forms the straight wall.
            for (int i = 0; i <= q; i++) { double a = i * Math.PI / (2 * q); ring(x - t + t * Math.Cos(a), y - t + t * Math.Cos(a), z - t + t * Math.Sin(a)); }
            if (b.Shape == "Zylinder") { Cap(f!, g.V(new(0, 0, 0)), false); Cap(prev!, g.V(new(0, 0, z)), true); return (f, prev); }
            // A tube's profile continues over the top, down the inner wall of radius reduced by
            // Wall, and back along the floor.
            double ix = x - b.Wall, iy = y - b.Wall;
            for (int i = 0; i <= q; i++) { double a = i * Math.PI / (2 * q); ring(ix + t - t * Math.Sin(a), iy + t - t * Math.Sin(a), z - t + t * Math.Cos(a)); }
            for (int i = 0; i <= q; i++) { double a = i * Math.PI / (2 * q); ring(ix + t - t * Math.Cos(a), iy + t - t * Math.Cos(a), t - t * Math.Sin(a)); }
            // Closes the floor annulus and the whole profile loop.
            Quad(prev!, f!);
            return (f, prev);
        }
        // Rounded cylinders and tubes are complete once RoundedShell has written all faces into g.
        if (b.Rounding >= .01 && b.Shape is "Zylinder" or "Rohr") { RoundedShell(); return Position(g.Get(), b); }
        // The wedge (Keil) keeps only the top edge at +y, sloping from the floor edge at -y to a
        // vertical back wall, with triangular sides at ±x.
        if (b.Shape is "Quader" or "Keil")
        {
            // Floor corners run counter-clockwise from above; the next quad lists them backwards
            // so the floor faces down.
            int floor0 = g.V(new(-x, -y, 0)), floor1 = g.V(new(x, -y, 0)), floor2 = g.V(new(x, y, 0)), floor3 = g.V(new(-x, y, 0));
            g.Q(floor0, floor3, floor2, floor1);
            // Each wall quad is wound so its normal points outward.
            if (b.Shape == "Quader") { int a = g.V(new(-x, -y, z)), c = g.V(new(x, -y, z)), d = g.V(new(x, y, z)), e = g.V(new(-x, y, z)); g.Q(floor0, floor1, c, a); g.Q(floor1, floor2, d, c); g.Q(floor2, floor3, e, d); g.Q(floor3, floor0, a, e); g.Q(a, c, d, e); }
            else { int top1 = g.V(new(x, y, z)), top2 = g.V(new(-x, y, z)); g.T(floor0, top2, floor3); g.T(floor1, floor2, top1); g.Q(floor2, floor3, top2, top1); g.Q(floor0, floor1, top1, top2); }
        }
        else if (b.Shape == "Pyramide") { int[] b4 = { g.V(new(-x, -y, 0)), g.V(new(x, -y, 0)), g.V(new(x, y, 0)), g.V(new(-x, y, 0)) }; g.Q(b4[0], b4[3], b4[2], b4[1]); int a = g.V(new(0, 0, z)); for (int i = 0; i < 4; i++) g.T(b4[i], b4[(i + 1) % 4], a); }
        else if (b.Shape == "Dach")
        { int a1 = g.V(new(-x, -y, 0)), a2 = g.V(new(x, -y, 0)), a3 = g.V(new(x, y, 0)), a4 = g.V(new(-x, y, 0)), e1 = g.V(new(0, -y, z)), e2 = g.V(new(0, y, z)); g.Q(a1, a4, a3, a2); g.T(a1, a2, e1); g.T(a3, a4, e2); g.Q(a1, e1, e2, a4); g.Q(a2, a3, e2, e1); }
        else if (b.Shape == "Rund-Dach")
        { int n = Math.Max(4, b.Segments / 2); int[] c1 = new int[n + 1], c2 = new int[n + 1]; for (int i = 0; i <= n; i++) { double a = i * Math.PI / n; float px = (float)(x * Math.Cos(a)), pz = (float)(z * Math.Sin(a)); c1[i] = g.V(new(px, -y, pz)); c2[i] = g.V(new(px, y, pz)); } for (int i = 1; i < n; i++) { g.T(c1[0], c1[i], c1[i + 1]); g.T(c2[0], c2[i + 1], c2[i]); } for (int i = 0; i < n; i++) g.Q(c1[i], c2[i], c2[i + 1], c1[i + 1]); g.Q(c1[n], c2[n], c2[0], c1[0]); }
        else if (b.Shape is "Herz" or "Stern" or "Polygon")
        {
            // Ten points for the star (five tips, five notches), Segments clamped to 3..32 for a
            // polygon, at least 24 for the heart.
            int n = b.Shape == "Stern" ? 10 : b.Shape == "Polygon" ? Math.Clamp(b.Segments, 3, 32) : Math.Max(24, b.Segments);
            // Star points alternate between radius 1 and .42; the heart's raw curve size does not
            // matter because it is rescaled next.
            var points = new List<Vector2>(); for (int i = 0; i < n; i++) { double a = i * Math.PI * 2 / n; points.Add(b.Shape == "Herz" ? new((float)(16 * Math.Pow(Math.Sin(a), 3)), (float)(13 * Math.Cos(a) - 5 * Math.Cos(2 * a) - 2 * Math.Cos(3 * a) - Math.Cos(4 * a))) : new((float)((b.Shape == "Stern" && i % 2 == 1 ? .42 : 1) * Math.Cos(a)), (float)((b.Shape == "Stern" && i % 2 == 1 ? .42 : 1) * Math.Sin(a)))); }
            var min = new Vector2(points.Min(p => p.X), points.Min(p => p.Y)); var max = new Vector2(points.Max(p => p.X), points.Max(p => p.Y));
            // The contour is stretched from its own bounds to [-x, x] by [-y, y], e.g. a triangle
            // touches all four sides, then extruded to height z.
            return Position(CreatorExtrusion.FromContours(new[] { points.Select(p => new Vector2((p.X - min.X) / (max.X - min.X) * 2 * x - x, (p.Y - min.Y) / (max.Y - min.Y) * 2 * y - y)).ToArray() }, z), b);
        }
        else if (b.Shape == "Torus") { int n = b.Segments, m = Math.Max(12, n / 2); double tube = Math.Min(b.Wall, Math.Min(x, y) * .48); var v = new int[n, m]; for (int i = 0; i < n; i++) for (int j = 0; j < m; j++) { double u = i * Math.PI * 2 / n, t = j * Math.PI * 2 / m; v[i, j] = g.V(new((float)((x - tube + tube * Math.Cos(t)) * Math.Cos(u)), (float)((y - tube + tube * Math.Cos(t)) * Math.Sin(u)), (float)(z * .5 * (1 + Math.Sin(t))))); } for (int i = 0; i < n; i++) for (int j = 0; j < m; j++) g.Q(v[i, j], v[(i + 1) % n, j], v[(i + 1) % n, (j + 1) % m], v[i, (j + 1) % m]); }
        else if (b.Shape is "Halbkugel" or "Paraboloid")
        { int n = b.Segments, rings = Math.Max(4, n / 4); var ring = RingRot(x, y, 0, n); Cap(ring, g.V(new(0, 0, 0)), false); var prev = ring; for (int i = 1; i < rings; i++) { double u = (double)i / rings; double rx = b.Shape == "Halbkugel" ? Math.Cos(u * Math.PI / 2) : Math.Sqrt(1 - u), zz = b.Shape == "Halbkugel" ? z * Math.Sin(u * Math.PI / 2) : z * u; int[] r = RingRot(x * rx, y * rx, zz, n); Quad(prev, r); prev = r; } Cap(prev, g.V(new(0, 0, z)), true); }
        else if (b.Shape == "Kugel") { int n = b.Segments, rings = Math.Max(4, n / 2); int bottom = g.V(new(0, 0, 0)); int[]? prev = null; for (int i = 1; i < rings; i++) { double a = -Math.PI / 2 + Math.PI * i / rings; int[] r = RingRot(x * Math.Cos(a), y * Math.Cos(a), z * (1 + Math.Sin(a)) / 2, n); if (prev is null) Cap(r, bottom, false); else Quad(prev, r); prev = r; } Cap(prev!, g.V(new(0, 0, z)), true); }
        else { int n = b.Segments; var ring = RingRot(x, y, 0, n);
            // Cone fans side triangles to one apex. Otherwise a tube (Rohr) adds a reversed inner
            // wall and two annuli; any other shape gets solid caps.
            if (b.Shape == "Kegel") { Cap(ring, g.V(new(0, 0, 0)), false); int apex = g.V(new(0, 0, z)); for (int i = 0; i < n; i++) g.T(ring[i], ring[(i + 1) % n], apex); }
            else { var top = RingRot(x, y, z, n); Quad(ring, top); if (b.Shape == "Rohr") { int[] inner = RingRot(x - b.Wall, y - b.Wall, 0, n), innerTop = RingRot(x - b.Wall, y - b.Wall, z, n); Quad(inner, innerTop, true); for (int i = 0; i < n; i++) { int j = (i + 1) % n; g.Q(ring[j], ring[i], inner[i], inner[j]); g.Q(top[i], top[j], innerTop[j], innerTop[i]); } } else { Cap(ring, g.V(new(0, 0, 0)), false); Cap(top, g.V(new(0, 0, z)), true); } } }
        // The torus needs no caps because its quad grid wraps both ways; spheres close at single
        // pole vertices.
        return Position(g.Get(), b);
    }
    /// <summary>
    /// V never merges equal points, so faces share a vertex only by reusing its index.
    /// </summary>
    private sealed class Builder
    {
        public readonly List<Vector3> Vertices = new();
        public readonly List<Face> Faces = new();
        public int V(Vector3 v) { Vertices.Add(v); return Vertices.Count - 1; }
        public void T(int a, int b, int c) => Faces.Add(new(a, b, c));
        /// <summary>
        /// Splits a quad into (a, b, c) and (a, c, d), so the four points must run in order around
        /// it.
        /// </summary>
        public void Q(int a, int b, int c, int d) { T(a, b, c); T(a, c, d); }
        public Mesh Get()
        {
            var v = Vertices.ToArray();
            var f = Faces.ToArray();
            double volume = 0;
            // Sums triple products, six times the enclosed signed volume; meaningful only for a
            // closed mesh.
            foreach (var face in f) volume += Vector3.Dot(v[face.A], Vector3.Cross(v[face.B], v[face.C]));
            // A negative sum flips every triangle; this fixes global orientation only, not single
            // faces wound against their neighbours.
            if (volume < 0) f = f.Select(t => new Face(t.A, t.C, t.B)).ToArray();
            return new(v, f);
        }
    }
    /// <summary>
    /// Six face grids pushed onto a rounded surface: flat centres, quarter-cylinder edges and
    /// eighth-sphere corners of radius Rounding.
    /// </summary>
    private static Mesh RoundedBox(CreatorBlock b)
    {
        var g = new Builder();
        var radius = (float)b.Rounding;
        var half = new Vector3((float)b.Width / 2, (float)b.Depth / 2, (float)b.Height / 2);
        var inner = half - new Vector3(radius); int n = Math.Clamp(b.Segments / 8, 3, 8);
        // Each axis gets 2(n + 1) coordinates, e.g. n = 3 gives count 8 and 7 × 7 quads per face.
        var coords = new[] { Grid(half.X), Grid(half.Y), Grid(half.Z) }; int count = coords[0].Length;
        // One vertex per grid coordinate, so edges and corners shared by faces reuse indices and
        // the mesh stays closed.
        var ids = new Dictionary<(int, int, int), int>();
        int Id(int x, int y, int z)
        {
            if (ids.TryGetValue((x, y, z), out int existing)) return existing;
            var p = new Vector3(coords[0][x], coords[1][y], coords[2][z]);
            // Nearest inner-box point plus radius towards the grid point; face points sit at ±half
            // on one axis, so the direction is never zero.
            var closest = Vector3.Clamp(p, -inner, inner);
            p = closest + Vector3.Normalize(p - closest) * radius;
            return ids[(x, y, z)] = g.V(p);
        }
        int Sided(int u, int v, int axis, bool positive)
        {
            // Pins the face axis to its first or last index and lays u and v on the other two axes
            // in cyclic order.
            int edge = positive ? count - 1 : 0;
            return axis == 0 ? Id(edge, u, v) : axis == 1 ? Id(v, edge, u) : Id(u, v, edge);
        }
        float[] Grid(float h)
        {
            var values = new List<float>();
            // For h = 10, radius 2, n = 2 this gives -10, -9, -8, 8, 9, 10; the gap between bands
            // is one flat cell.
            for (int i = 0; i <= n; i++) values.Add(-h + radius * i / n);
            for (int i = 0; i <= n; i++) values.Add(h - radius + radius * i / n);
            return values.ToArray();
        }
        for (int axis = 0; axis < 3; axis++)
        foreach (bool positive in new[] { false, true })
        {
            for (int u = 0; u < count - 1; u++) for (int v = 0; v < count - 1; v++)
            {
                int a = Sided(u, v, axis, positive), c = Sided(u + 1, v, axis, positive), d = Sided(u + 1, v + 1, axis, positive), e = Sided(u, v + 1, axis, positive);
                // Opposite winding on the two sides keeps normals outward.
                if (positive) g.Q(a, c, d, e); else g.Q(a, e, d, c);
            }
        }
        return g.Get();
    }
    /// <summary>
    /// The block position always names the centre of the unrotated bounds, which BoxCsg also
    /// assumes.
    /// </summary>
    private static Mesh Position(Mesh mesh, CreatorBlock b)
    {
        var rotation = ObjectOrientation.FromDegrees(new((float)b.Rx, (float)b.Ry, (float)b.Rz));
        var matrix = Matrix4x4.CreateFromQuaternion(rotation);
        var (min, max) = mesh.Bounds(); var center = (min + max) * .5f;
        var translation = new Vector3((float)b.X, (float)b.Y, (float)b.Z);
        return new(mesh.Vertices.Select(p => Vector3.Transform(p - center, matrix) + translation).ToArray(), mesh.Faces);
    }
    public static Mesh Build(IReadOnlyList<CreatorBlock> blocks) => BuildColored(blocks).Mesh;
    public static CreatorResult BuildColored(IReadOnlyList<CreatorBlock> blocks, CancellationToken ct = default)
    {
        var result = TryBuildColored(blocks, ct);
        // A cancelled attempt becomes OperationCanceledException, any other failure
        // InvalidOperationException with its message.
        return result.Canceled ? throw new OperationCanceledException(ct) : result.Result ?? throw new InvalidOperationException(result.Message);
    }
    public static CreatorBuildAttempt TryBuildColored(IReadOnlyList<CreatorBlock> blocks, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested) return CreatorBuildAttempt.Cancelled();
        // A count outside 1..40 fails with index -1; a block failing validation reports its own
        // index.
        if (blocks.Count == 0 || blocks.Count > 40) return new(null, "1–40 Konstruktionsblöcke erforderlich.", -1);
        for (int i = 0; i < blocks.Count; i++) if (blocks[i].Validate() is { } error) return new(null, error, i);
        // One rotated or non-box block sends the whole list to CreatorBoolean.TryBuild.
        if (blocks.All(AxisBox))
        {
            Mesh? box;
            try { box = BoxCsg(blocks, ct); }
            catch (InvalidOperationException ex) { return new(null, ex.Message, -1); }
            if (box is null || ct.IsCancellationRequested) return CreatorBuildAttempt.Cancelled();
            var colors = new uint[box.Faces.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                if (ct.IsCancellationRequested) return CreatorBuildAttempt.Cancelled();
                var face = box.Faces[i]; var a = box.Vertices[face.A]; var b = box.Vertices[face.B]; var c = box.Vertices[face.C];
                var normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
                // Steps the centroid slightly inward, against the outward normal, so the sample
                // lies in the solid behind the face.
                var point = (a + b + c) / 3 - normal * .0001f;
                uint color = 0x4FBDB6;
                // Later blocks override earlier ones, as in BoxCsg's fill order; cut blocks never
                // colour, and 1e-5 slack keeps wall samples inside.
                foreach (var block in blocks)
                    if (!block.Cut && Math.Abs(point.X - block.X) < block.Width / 2 + 1e-5 && Math.Abs(point.Y - block.Y) < block.Depth / 2 + 1e-5 && Math.Abs(point.Z - block.Z) < block.Height / 2 + 1e-5)
                        color = block.Color;
                colors[i] = color;
            }
            return ct.IsCancellationRequested ? CreatorBuildAttempt.Cancelled() : new(new(box, colors), "", -1);
        }
        return CreatorBoolean.TryBuild(blocks, ct);
    }
    /// <summary>
    /// Splits space into cells along every box wall, fills cells in block order and emits only
    /// faces bordering empty space.
    /// </summary>
    private static Mesh? BoxCsg(IReadOnlyList<CreatorBlock> blocks, CancellationToken ct)
    {
        var boxes = blocks.Select(b =>
        {
            var problem = b.Validate(); if (problem is not null) throw new InvalidOperationException(problem);
            return (new Vector3((float)(b.X - b.Width / 2), (float)(b.Y - b.Depth / 2), (float)(b.Z - b.Height / 2)),
            new Vector3((float)(b.X + b.Width / 2), (float)(b.Y + b.Depth / 2), (float)(b.Z + b.Height / 2)), b.Cut);
        }).ToArray();
        float[] Axis(int axis)
        {
            // Consecutive distinct wall coordinates bound a cell, so two boxes give at most three
            // cells per axis.
            return boxes.SelectMany(b => new[] { axis == 0 ? b.Item1.X : axis == 1 ? b.Item1.Y : b.Item1.Z, axis == 0 ? b.Item2.X : axis == 1 ? b.Item2.Y : b.Item2.Z }).Distinct().OrderBy(value => value).ToArray();
        }
        var x = Axis(0); var y = Axis(1); var z = Axis(2);
        int nx = x.Length - 1, ny = y.Length - 1, nz = z.Length - 1;
        // Fails when an axis has no cell or past 500,000 cells; the product is taken in long so it
        // cannot overflow.
        if (nx < 1 || ny < 1 || nz < 1 || (long)nx * ny * nz > 500_000) throw new InvalidOperationException("Zu komplexe Quaderkonstruktion.");
        var filled = new bool[nx, ny, nz];
        for (int a = 0; a < nx; a++) for (int b = 0; b < ny; b++) for (int c = 0; c < nz; c++)
            {
                if (ct.IsCancellationRequested) return null;
                var center = new Vector3((x[a] + x[a + 1]) * .5f, (y[b] + y[b + 1]) * .5f, (z[c] + z[c + 1]) * .5f);
                // The last box containing the centre wins: box 0..10 then cut 2..4 leaves cell
                // 2..4 empty, but listing the cut first leaves it filled.
                foreach (var item in boxes) if (center.X > item.Item1.X && center.X < item.Item2.X && center.Y > item.Item1.Y && center.Y < item.Item2.Y && center.Z > item.Item1.Z && center.Z < item.Item2.Z) filled[a, b, c] = !item.Cut;
            }
        var g = new Builder(); var vertices = new Dictionary<(int, int, int), int>();
        // Cells outside the grid count as empty, so the outer boundary always gets faces.
        bool Filled(int a, int b, int c) => a >= 0 && a < nx && b >= 0 && b < ny && c >= 0 && c < nz && filled[a, b, c];
        int Vertex(int a, int b, int c)
        { var key = (a, b, c); if (vertices.TryGetValue(key, out int id)) return id; return vertices[key] = g.V(new(x[a], y[b], z[c])); }
        for (int a = 0; a < nx; a++) for (int b = 0; b < ny; b++) for (int c = 0; c < nz; c++)
            {
                if (ct.IsCancellationRequested) return null;
                if (!filled[a, b, c]) continue;
                int v(int dx, int dy, int dz) => Vertex(a + dx, b + dy, c + dz);
                // Each quad faces its empty neighbour; e.g. here (0,0,1) × (0,1,1) = (-1,0,0).
                if (!Filled(a - 1, b, c)) g.Q(v(0, 0, 0), v(0, 0, 1), v(0, 1, 1), v(0, 1, 0));
                if (!Filled(a + 1, b, c)) g.Q(v(1, 0, 0), v(1, 1, 0), v(1, 1, 1), v(1, 0, 1));
                if (!Filled(a, b - 1, c)) g.Q(v(0, 0, 0), v(1, 0, 0), v(1, 0, 1), v(0, 0, 1));
                if (!Filled(a, b + 1, c)) g.Q(v(0, 1, 0), v(0, 1, 1), v(1, 1, 1), v(1, 1, 0));
                if (!Filled(a, b, c - 1)) g.Q(v(0, 0, 0), v(0, 1, 0), v(1, 1, 0), v(1, 0, 0));
                if (!Filled(a, b, c + 1)) g.Q(v(0, 0, 1), v(1, 0, 1), v(1, 1, 1), v(0, 1, 1));
            }
        if (ct.IsCancellationRequested) return null;
        // No faces means every cell ended empty, e.g. cuts removed all material.
        if (g.Faces.Count == 0) throw new InvalidOperationException("Konstruktion enthält kein Material.");
        var mesh = g.Get(); var edges = new Dictionary<(int, int), int>();
        void Edge(int a, int b) { var key = a < b ? (a, b) : (b, a); edges[key] = edges.GetValueOrDefault(key) + 1; }
        foreach (var f in mesh.Faces) { if (ct.IsCancellationRequested) return null; Edge(f.A, f.B); Edge(f.B, f.C); Edge(f.C, f.A); }
        // A closed surface uses every edge exactly twice; cells meeting only along an edge give it
        // four uses.
        if (edges.Values.Any(n => n != 2)) throw new InvalidOperationException("Quader berühren sich nur an Kanten oder bilden keine geschlossene Oberfläche.");
        return mesh;
    }
    /// <summary>
    /// Maps [min, min + extent] to [0, size], e.g. 5 in 0..10 at size 40 gives 20; zero, negative
    /// or NaN extent gives 0.
    /// </summary>
    internal static float Scale(float value, float min, float extent, double size) => !(extent > 0) ? 0 : (value - min) / extent * (float)size;
}
