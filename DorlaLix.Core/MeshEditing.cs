/*
 * Returns new meshes: Transform turns degree angles and scale factors into a matrix and hands it
 * to TransformMatrix, which applies it about the bounding-box centre and then shifts by the
 * translation. Arrange places meshes one by one, passing the bounds of those already placed to
 * BedPlacement.TryPlace.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class MeshEditing
{
    public static Mesh Transform(
        Mesh mesh,
        Vector3 translation,
        Vector3 degrees,
        Vector3 scale
    )
    {
        if (!float.IsFinite(scale.X) || !float.IsFinite(scale.Y) || !float.IsFinite(scale.Z) || scale.X <= 0 || scale.Y <= 0 || scale.Z <= 0)
            throw new ArgumentException("Skalierung muss positiv sein.");
        float Radians(float value) => value * (MathF.PI / 180);
        var rotation = new Vector3(
            Radians(degrees.X),
            Radians(degrees.Y),
            Radians(degrees.Z)
        );
        // Vertices are scaled first, then rotated about X, then Y, then Z.
        var matrix = Matrix4x4.CreateScale(scale) * Matrix4x4.CreateRotationX(rotation.X) * Matrix4x4.CreateRotationY(rotation.Y) * Matrix4x4.CreateRotationZ(rotation.Z);
        return TransformMatrix(mesh, translation, matrix);
    }
    public static Mesh TransformMatrix(Mesh mesh, Vector3 translation, Matrix4x4 matrix)
    {
        var (lower, upper) = mesh.Bounds();
        var center = (lower + upper) / 2;
        var vertices = new Vector3[mesh.Vertices.Length];
        // Centring at the origin before transforming keeps the bounding-box centre fixed under
        // rotation and scaling, and the translation is added afterwards. Each iteration writes
        // only its own slot.
        System.Threading.Tasks.Parallel.For(0, vertices.Length, index => vertices[index] = Vector3.Transform(mesh.Vertices[index] - center, matrix) + center + translation);
        // Catches a matrix that yields NaN or infinity.
        if (vertices.Any(vertex => !float.IsFinite(vertex.X) || !float.IsFinite(vertex.Y) || !float.IsFinite(vertex.Z)))
            throw new ArgumentException("Ungültige Transformation.");
        return new Mesh(vertices, mesh.Faces);
    }

    public static Mesh OnBed(Mesh mesh)
    {
        var (lower, upper) = mesh.Bounds();
        return mesh.CenterOnBed((lower.X + upper.X) / 2, (lower.Y + upper.Y) / 2);
    }
    public static Mesh[] Arrange(IEnumerable<Mesh> meshes, PrinterProfile profile)
    {
        var placed = new List<Mesh>();
        foreach (var source in meshes)
        {
            // Input order decides which mesh gets space first. One failure throws, and no partial
            // result is returned.
            var placedMesh = BedPlacement.TryPlace(source, profile, placed.Select(item => item.Bounds()).ToArray(), 3f) ??
                throw new InvalidOperationException("Nicht genügend Platz. Die Anordnung wurde nicht geändert.");
            placed.Add(placedMesh);
        }
        return placed.ToArray();
    }
}
