/*
 * Deforms vertices with a smooth distance falloff around one or several centers, optionally
 * mirrored across the plane x = mirrorX. Pull does this in a single pass. CreatorVertexStroke
 * finds the affected vertices and their weights once when a drag starts. Each pointer move then
 * calls Apply or ApplyField on a buffer from CreateBuffer, always offsetting from the unchanged
 * originals. Normals rebuilds vertex normals after a deformation, and Hit tests a ray against one
 * triangle.
 */
namespace DorlaLix.Core;

using System.Numerics;

/// <summary>Gewichtetes Vertex-Editing mit optionaler X-Spiegelung.</summary>
public static class CreatorVertexEditing
{
    public static Vector3[] Pull(Vector3[] original, Vector3 center, Vector3 delta, float radius, bool mirror, float mirrorX = 0)
    {
        float Weight(Vector3 p, Vector3 c)
        {
            float d = Vector3.Distance(p, c);
            // A near-zero radius moves only vertices within .001 of the center, at full strength.
            if (radius <= .0001f) return d <= .001f ? 1 : 0;
            // Smoothstep falloff: 1 at the center and 0 at radius or beyond. At half the radius, t
            // = 0.5 and the weight is 0.5 * 0.5 * 2 = 0.5.
            float t = Math.Clamp(1 - d / radius, 0, 1);
            return t * t * (3 - 2 * t);
        }
        if (!float.IsFinite(radius) || radius < 0 || !Finite(center) || !Finite(delta) || !float.IsFinite(mirrorX))
            throw new ArgumentException("Ungültige Netzverformung.");
        // Reflects the center across the mirror plane: with mirrorX 0 and center.X 2, the mirrored
        // X is -2. The delta's X is negated to match.
        var mirrored = new Vector3(2 * mirrorX - center.X, center.Y, center.Z);
        var mirroredDelta = new Vector3(-delta.X, delta.Y, delta.Z);
        var result = new Vector3[original.Length];
        for (int i = 0; i < result.Length; i++)
        {
            var p = original[i];
            float a = Weight(p, center), b = mirror ? Weight(p, mirrored) : 0;
            // Each vertex follows whichever side pulls harder; ties go to the unmirrored drag.
            var movement = a >= b ? delta * a : mirroredDelta * b;
            // Vertices on the mirror plane get no X movement, so both halves stay joined at the
            // seam.
            if (mirror && Math.Abs(p.X - mirrorX) <= .001f) movement.X = 0;
            result[i] = p + movement;
            if (!Finite(result[i])) throw new ArgumentException("Ungültige Netzverformung.");
        }
        return result;
    }
    public static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);

    public static Vector3[] Normals(Vector3[] v, Face[] f)
    {
        var n = new Vector3[v.Length];
        foreach (var face in f)
        {
            // The unnormalized cross product grows with triangle area, so larger faces weigh more
            // in each vertex normal.
            var c = Vector3.Cross(v[face.B] - v[face.A], v[face.C] - v[face.A]);
            n[face.A] += c; n[face.B] += c; n[face.C] += c;
        }
        for (int i = 0; i < n.Length; i++)
            n[i] = n[i].LengthSquared() > 1e-20f ? Vector3.Normalize(n[i]) : Vector3.UnitZ;
        return n;
    }
}

/// <summary>
/// Trägt den räumlichen Einflusswert einer Bildschirmstroke für die Dauer eines Ziehens einmal aus.
/// Die Zeigerbewegung kann danach jede neue Kamera- oder Spiegelstellung in einen endlichen Versatz übersetzen.
/// </summary>
public sealed class CreatorVertexStroke
{
    private readonly Vector3[] original;
    private readonly (int Index, float Strength, bool Mirrored, bool Seam)[] affected;

    public int AffectedCount => affected.Length;

    public CreatorVertexStroke(
        Vector3[] original, Vector3 center, float radius, bool mirror, float mirrorX = 0) :
        this(original, [center], radius, mirror, mirrorX) { }

    /// <summary>
    /// Nutzt mehrere Messpunkte entlang eines Zeigerweges, damit das gewichtete Netzziehen einen fließenden
    /// Pinselstrich beschreiben kann.
    /// </summary>
    public CreatorVertexStroke(
        Vector3[] original, IReadOnlyList<Vector3> centers, float radius, bool mirror, float mirrorX = 0)
    {
        if (!float.IsFinite(radius) || radius < 0 || centers.Count == 0 ||
            centers.Any(c => !CreatorVertexEditing.Finite(c)) || !float.IsFinite(mirrorX))
            throw new ArgumentException("Ungültige Netzverformung.");
        float Weight(Vector3 p, Vector3 c)
        {
            float d = Vector3.Distance(p, c);
            if (radius <= .0001f) return d <= .001f ? 1 : 0;
            float t = Math.Clamp(1 - d / radius, 0, 1);
            return t * t * (3 - 2 * t);
        }
        this.original = original;
        var mirrored = centers.Select(c => new Vector3(2 * mirrorX - c.X, c.Y, c.Z)).ToArray();
        var target = new List<(int, float, bool, bool)>();
        for (int i = 0; i < original.Length; i++)
        {
            var point = original[i];
            float front = 0, mirror_ = 0;
            for (int c = 0; c < centers.Count; c++)
            {
                // Taking the maximum over all centers lets overlapping samples along the path
                // blend without exceeding full strength.
                front = Math.Max(front, Weight(point, centers[c]));
                if (mirror) mirror_ = Math.Max(mirror_, Weight(point, mirrored[c]));
            }
            // Vertices with zero weight on both sides are left out, so Apply visits only vertices
            // the stroke reaches.
            if (front > 0 || mirror_ > 0)
                target.Add((i, Math.Max(front, mirror_), mirror_ > front,
                    mirror && Math.Abs(point.X - mirrorX) <= .001f));
        }
        affected = target.ToArray();
    }

    public Vector3[] CreateBuffer() => (Vector3[])original.Clone();

    public void Apply(Vector3[] destination, Vector3 delta)
    {
        // Writing into original would shift the base that every later Apply offsets from, so a
        // separate buffer is required.
        if (destination.Length != original.Length || destination == original || !CreatorVertexEditing.Finite(delta))
            throw new ArgumentException("Ungültige Netzverformung.");
        var mirroredDelta = new Vector3(-delta.X, delta.Y, delta.Z);
        foreach (var (index, strength, mirrored, seam) in affected)
        {
            var movement = (mirrored ? mirroredDelta : delta) * strength;
            if (seam) movement.X = 0;
            // Offsets start from original, not destination, so each Apply with a new delta
            // replaces the previous move instead of adding to it.
            var next = original[index] + movement;
            if (!CreatorVertexEditing.Finite(next)) throw new ArgumentException("Ungültige Netzverformung.");
            destination[index] = next;
        }
    }

    public void ApplyField(Vector3[] destination, Vector3[] field, float strength, int axis = 0)
    {
        if (destination.Length != original.Length || field.Length != original.Length ||
            !float.IsFinite(strength))
            throw new ArgumentException("Ungültige Netzverformung.");
        foreach (var (index, influence, mirrored, seam) in affected)
        {
            // Each vertex moves along its own field vector, scaled by the overall strength and its
            // stroke influence.
            var movement = CreatorSculpt.Restrict(field[index] * (strength * influence), axis);
            if (seam) movement.X = 0;
            var next = original[index] + movement;
            if (!CreatorVertexEditing.Finite(next)) throw new ArgumentException("Ungültige Netzverformung.");
            destination[index] = next;
        }
    }
}

public static class CreatorVertexPick
{
    /// <summary>Strahl-Dreieck-Schnitt; liefert nur streng positive, endliche Distanzen.</summary>
    public static bool Hit(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float distance)
    {
        distance = 0;
        var edge1 = b - a;
        var edge2 = c - a;
        var p = Vector3.Cross(direction, edge2);
        var determinant = Vector3.Dot(edge1, p);
        // A near-zero determinant means the ray runs parallel to the triangle plane. The absolute
        // value accepts hits from either side.
        if (Math.Abs(determinant) < 1e-10f) return false;
        float inverseDeterminant = 1f / determinant;
        var t = origin - a;
        float u = Vector3.Dot(t, p) * inverseDeterminant;
        // u and v are barycentric coordinates of the hit: each must be at least 0 and their sum at
        // most 1 for the point to lie inside.
        if (u < 0 || u > 1) return false;
        var q = Vector3.Cross(t, edge1);
        float v = Vector3.Dot(direction, q) * inverseDeterminant;
        if (v < 0 || u + v > 1) return false;
        // The distance is in multiples of direction's length; values at or below zero lie at or
        // behind the origin and are rejected.
        distance = Vector3.Dot(edge2, q) * inverseDeterminant;
        return distance > 0 && float.IsFinite(distance);
    }
}
