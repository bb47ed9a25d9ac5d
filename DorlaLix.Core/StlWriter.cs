/*
 * Writes one or more meshes into a single binary STL file: an 80-byte zero-padded header, a 32-bit
 * triangle count, then one 50-byte record per face holding a normal and three vertices. Output
 * goes to a uniquely named temporary file beside the target, which replaces the target only after
 * every record is written and the stream is closed.
 */
using System.Numerics;
using System.Text;

namespace DorlaLix.Core;

public static class StlWriter
{
    public static void Save(string path, IEnumerable<Mesh> meshes)
    {
        var meshArray = meshes.ToArray();
        // Summed as long so that many large meshes cannot overflow. Binary STL stores the count as
        // uint32, and an empty set is also rejected.
        var triangles = meshArray.Sum(m => (long)m.Faces.Length);
        if (triangles <= 0 || triangles > uint.MaxValue)
        {
            throw new InvalidDataException("Ungültige STL-Dreieckszahl.");
        }
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var writer = new BinaryWriter(File.Create(tempPath)))
            {
                var header = new byte[80];
                Encoding.ASCII.GetBytes("DorlaLix 2.0 binary STL - mm").CopyTo(header, 0);
                writer.Write(header);
                writer.Write((uint)triangles);
                foreach (var mesh in meshArray)
                {
                    foreach (var f in mesh.Faces)
                    {
                        var a = mesh.Vertices[f.A];
                        var b = mesh.Vertices[f.B];
                        var c = mesh.Vertices[f.C];
                        // The normal follows the a, b, c winding by the right-hand rule.
                        // Degenerate faces get a zero normal instead of the NaN that normalizing
                        // would produce.
                        var n = Vector3.Cross(b - a, c - a);
                        n = n.LengthSquared() > 1e-20f ? Vector3.Normalize(n) : Vector3.Zero;
                        Write(n);
                        Write(a);
                        Write(b);
                        Write(c);
                        writer.Write((ushort)0);
                    }
                }

                void Write(Vector3 p)
                {
                    if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z))
                    {
                        throw new InvalidDataException("Ungültige STL-Koordinaten.");
                    }
                    writer.Write(p.X); writer.Write(p.Y); writer.Write(p.Z);
                }
            }
            // Runs after the using block, so the file is already closed. On any exception before
            // this point, the finally block deletes the partial temporary file.
            File.Move(tempPath, path, true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }
}
