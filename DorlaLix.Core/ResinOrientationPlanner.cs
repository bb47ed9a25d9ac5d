/*
 * Suggests how to turn one resin model before slicing. Every tilt about X and Y in 15° steps is
 * scored on a sample of about 12000 faces: the area facing the film at less than 45° from straight
 * down, weighted by how flat it faces it (what supports must carry and what sucks at the film),
 * plus the largest layer cross-section (the peel force). Lower stacks break ties, then smaller
 * turns. The best tilts are then tried in order, each also turned 90° about Z, until one fits the
 * build volume with raft margin, lift layers and lift stroke and finds a free spot beside the
 * occupied bounds. Find returns null when no orientation fits.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class ResinOrientationPlanner
{
    /// <summary>
    /// The turned mesh, standing on the bed at its new spot, and the turn in X/Y/Z degrees as
    /// MeshEditing.Transform and ObjectOrientation.FromDegrees apply it.
    /// </summary>
    public sealed record Result(Mesh Mesh, Vector3 Rotation);

    public static Result? Find(Mesh mesh, PrinterProfile profile, ResinPrintSettings settings,
        IReadOnlyList<(Vector3 Min, Vector3 Max)> occupied, CancellationToken ct = default)
    {
        if (mesh.Vertices.Length == 0 || mesh.Faces.Length == 0) return null;
        int stride = Math.Max(1, mesh.Faces.Length / 12000);
        var faces = new List<(Vector3 A, Vector3 B, Vector3 C, Vector3 Area)>();
        // Area carries the outward normal scaled by the face area; degenerate faces are skipped.
        for (int i = 0; i < mesh.Faces.Length; i += stride)
        {
            var f = mesh.Faces[i];
            Vector3 a = mesh.Vertices[f.A], b = mesh.Vertices[f.B], c = mesh.Vertices[f.C];
            var area = Vector3.Cross(b - a, c - a) * .5f;
            if (area.LengthSquared() > 1e-12f) faces.Add((a, b, c, area));
        }
        double total = faces.Sum(f => (double)f.Area.Length());
        if (total <= 0) return null;
        float overhang = MathF.Sqrt(.5f);
        var scored = new List<(Vector3 Degrees, double Score, double Height)>();
        for (int x = 0; x < 360; x += 15)
            for (int y = -90; y <= 90; y += 15)
            {
                ct.ThrowIfCancellationRequested();
                var degrees = new Vector3(x, y, 0);
                // Row-vector transform: the turned Z of v is v · (M13, M23, M33).
                var m = Matrix4x4.CreateRotationX(x * MathF.PI / 180) * Matrix4x4.CreateRotationY(y * MathF.PI / 180);
                var axis = new Vector3(m.M13, m.M23, m.M33);
                float low = float.MaxValue, high = float.MinValue;
                foreach (var f in faces) { low = MathF.Min(low, MathF.Min(Vector3.Dot(f.A, axis), MathF.Min(Vector3.Dot(f.B, axis), Vector3.Dot(f.C, axis)))); high = MathF.Max(high, MathF.Max(Vector3.Dot(f.A, axis), MathF.Max(Vector3.Dot(f.B, axis), Vector3.Dot(f.C, axis)))); }
                double height = Math.Max(high - low, 1e-6);
                // The cross-section at height z equals the sum of normal Z times area over the
                // surface above z, so suffix sums over 64 height bins of face centres give the
                // layer areas; their maximum is the largest peel area.
                var bins = new double[64];
                double support = 0;
                foreach (var f in faces)
                {
                    float area = f.Area.Length(), nz = Vector3.Dot(f.Area, axis) / area;
                    float za = Vector3.Dot(f.A, axis), zb = Vector3.Dot(f.B, axis), zc = Vector3.Dot(f.C, axis);
                    bins[Math.Clamp((int)(((za + zb + zc) / 3 - low) / height * 64), 0, 63)] += nz * area;
                    // Without supports the model stands on the plate, so faces within one layer of
                    // the bottom rest on it instead of hanging over.
                    bool onPlate = !settings.SupportsEnabled && Math.Max(za, Math.Max(zb, zc)) - low <= settings.Layer;
                    if (nz < -overhang - 1e-4f && !onPlate) support += -nz * area;
                }
                double section = 0, peak = 0;
                for (int k = 63; k > 0; k--) peak = Math.Max(peak, section += bins[k]);
                scored.Add((degrees, Math.Round((support + peak) / total, 3), height));
            }
        float margin = settings.RaftEnabled ? (float)settings.RaftMargin : 0;
        var shift = new Vector3(margin, margin, 0);
        // The raft margin is kept free on every side by placing on a bed shrunk by it, with the
        // occupied bounds moved alike; neighbouring rafts stay apart by the gap.
        var inner = profile with { Width = profile.Width - 2 * margin, Depth = profile.Depth - 2 * margin };
        var others = occupied.Select(o => (o.Min - shift, o.Max - shift)).ToArray();
        int stack = ResinMaskPreparation.RaftLayers(settings) + ResinMaskPreparation.LiftLayers(settings);
        foreach (var candidate in scored.OrderBy(s => s.Score).ThenBy(s => Math.Round(s.Height, 2))
                     .ThenBy(s => Math.Abs(s.Degrees.X > 180 ? s.Degrees.X - 360 : s.Degrees.X) + Math.Abs(s.Degrees.Y)))
            foreach (var turn in new[] { 0f, 90f })
            {
                ct.ThrowIfCancellationRequested();
                var degrees = candidate.Degrees with { Z = turn };
                var turned = MeshEditing.Transform(mesh, Vector3.Zero, degrees, Vector3.One);
                var (lo, hi) = turned.Bounds();
                // The same height rule as the slicer: model layers plus raft and lift layers, plus
                // one lift stroke, within the build height.
                int layers = (int)Math.Ceiling((hi.Z - lo.Z) / settings.Layer - 1e-6) + stack;
                if (layers * settings.Layer + settings.LiftDistance > profile.Height + 0.0001) continue;
                var placed = BedPlacement.TryPlace(turned, inner, others, Math.Max(3, 2 * margin));
                if (placed != null)
                    return new(new Mesh(placed.Vertices.Select(v => v + shift).ToArray(), placed.Faces), degrees);
            }
        return null;
    }
}
