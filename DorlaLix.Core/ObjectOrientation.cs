/*
 * An object's orientation as a unit quaternion. Degrees are applied as MeshEditing.Transform does:
 * about X, then Y, then Z. A default or non-finite quaternion counts as no rotation.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class ObjectOrientation
{
    public static Quaternion Valid(Quaternion q)
        => q == default || !float.IsFinite(q.X) || !float.IsFinite(q.Y) || !float.IsFinite(q.Z) || !float.IsFinite(q.W)
            ? Quaternion.Identity : Quaternion.Normalize(q);

    public static Quaternion FromDegrees(Vector3 degrees)
    {
        const float radians = MathF.PI / 180;
        return Valid(Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationX(degrees.X * radians)
            * Matrix4x4.CreateRotationY(degrees.Y * radians) * Matrix4x4.CreateRotationZ(degrees.Z * radians)));
    }

    /// <summary>The orientation after a further rotation by the given degrees.</summary>
    public static Quaternion Append(Quaternion orientation, Vector3 degrees)
        => Valid(Quaternion.Concatenate(Valid(orientation), FromDegrees(degrees)));

    /// <summary>The rotation that turns a mesh in orientation from into orientation to.</summary>
    public static Matrix4x4 Delta(Quaternion from, Quaternion to)
        => Matrix4x4.CreateFromQuaternion(Quaternion.Concatenate(Quaternion.Inverse(Valid(from)), Valid(to)));

    /// <summary>X, Y and Z degrees that FromDegrees turns back into the orientation.</summary>
    public static Vector3 Degrees(Quaternion q)
    {
        var m = Matrix4x4.CreateFromQuaternion(Valid(q));
        float y = MathF.Asin(Math.Clamp(-m.M13, -1f, 1f));
        float x, z;
        if (MathF.Abs(m.M13) < 0.99999f) { x = MathF.Atan2(m.M23, m.M33); z = MathF.Atan2(m.M12, m.M11); }
        else { x = 0; z = MathF.Atan2(-m.M21, m.M22); }
        return new Vector3(x, y, z) * (180 / MathF.PI);
    }
}
