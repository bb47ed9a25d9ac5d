/*
 * Flood-fills a colour slot across a mesh, starting from the clicked face and spreading
 * breadth-first over edge neighbours from the shared topology. A neighbour joins only if it is
 * unvisited and has a non-zero normal. Its normal must lie within the angle limit of the seed's
 * normal, or of the face it was reached from when mode is 1 or curved is set. Outside mode 1 it
 * must also lie within radius of the given point, and mode 2 requires its original colour to equal
 * the seed's. The input array is left untouched and a painted copy is returned.
 */
using System.Numerics;
namespace DorlaLix.Core;
/// <summary>Topologically contiguous 3D-mesh regions. A flood fill over actual edge
/// neighbours never touches the opposite side of thin walls.</summary>
public static class RegionPainting
{
    public static byte[] Paint(Mesh mesh, byte[] colors, Vector3 point, byte slot,
        int mode, float angle, int hitFace = -1, bool curved = false, float radius = 0f)
    {
        // The seed is the face under the cursor. Its fixed normal defines the
        // comparison unless the fill follows a curved path, where each face is
        // compared with the face it was reached from.
        if (hitFace < 0 || hitFace >= mesh.Faces.Length)
            throw new ArgumentException("Keine gültige angeklickte Fläche.");
        if (colors.Length != mesh.Faces.Length || slot >= Palette.Size || !float.IsFinite(angle)
            || angle is < 0f or > 90f || !float.IsFinite(radius) || radius < 0f)
            throw new ArgumentException("Ungültige Flächenauswahl.");
        var topology = PaintTopology.For(mesh);
        var normals = FacePainting.Normals(mesh);
        var centers = FacePainting.Centers(mesh);
        var seed = hitFace;
        var result = (byte[])colors.Clone();
        var visited = new bool[colors.Length];
        var frontier = new Queue<int>();
        frontier.Enqueue(seed); visited[seed] = true;
        // Degrees become a cosine limit, lowered slightly so a neighbour exactly at the limit
        // still passes despite rounding: angle 0 admits only parallel normals, and 90 admits
        // anything up to perpendicular.
        var cosine = MathF.Cos(angle * MathF.PI / 180f) - 1e-7f;
        var geodesic = mode == 1 || curved;
        while (frontier.Count > 0)
        {
            var face = frontier.Dequeue(); result[face] = slot;
            foreach (var next in topology.Neighbors(face))
            {
                if (visited[next] || mode == 2 && colors[next] != colors[seed]
                    || mode != 1 && radius > 0f
                       && Vector3.DistanceSquared(centers[next], point) > radius * radius)
                    continue;
                if (normals[next] == Vector3.Zero
                    || Vector3.Dot(normals[geodesic ? face : seed], normals[next]) < cosine)
                    continue;
                visited[next] = true;
                frontier.Enqueue(next);
            }
        }
        return result;
    }
}
