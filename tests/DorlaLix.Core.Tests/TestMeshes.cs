/*
 * Builds the test inputs: boxes and cubes as indexed Mesh values, unique temporary paths, and the
 * same mesh written as binary STL, ASCII STL or a coloured 3MF package. The STL writers look up
 * each face's three vertices and write them out explicitly. The 3MF keeps the shared vertex list
 * and refers to it by index.
 */
using System.IO.Compression;
using System.Numerics;
using System.Text;
using DorlaLix.Core;

namespace DorlaLix.Core.Tests;

/// <summary>Meshes and files the tests build for themselves.</summary>
internal static class TestMeshes
{
    /// <summary>A closed axis-aligned box with outward faces, 12 triangles.</summary>
    public static Mesh Box(Vector3 min, Vector3 max)
    {
        // Vertices 0–3 are the bottom corners, counter-clockwise seen from above, and 4–7 are the
        // same corners on top.
        Vector3[] v =
        [
            new(min.X, min.Y, min.Z), new(max.X, min.Y, min.Z), new(max.X, max.Y, min.Z), new(min.X, max.Y, min.Z),
            new(min.X, min.Y, max.Z), new(max.X, min.Y, max.Z), new(max.X, max.Y, max.Z), new(min.X, max.Y, max.Z),
        ];
        // Order: bottom (clockwise from above, so its normal points down), top, then the min-Y,
        // max-X, max-Y and min-X sides, each as two triangles.
        Face[] f =
        [
            new(0, 2, 1), new(0, 3, 2), new(4, 5, 6), new(4, 6, 7),
            new(0, 1, 5), new(0, 5, 4), new(1, 2, 6), new(1, 6, 5),
            new(2, 3, 7), new(2, 7, 6), new(3, 0, 4), new(3, 4, 7),
        ];
        return new Mesh(v, f);
    }

    /// <summary>
    /// The cube stands on Z = 0 with its min corner at x, y.
    /// </summary>
    public static Mesh Cube(float size, float x = 0, float y = 0) => Box(new(x, y, 0), new(x + size, y + size, size));

    public static string TempFile(string extension)
        => Path.Combine(Path.GetTempPath(), "dorlalix-test-" + Guid.NewGuid().ToString("N") + extension);

    public static void WriteBinaryStl(string path, Mesh mesh)
    {
        using var w = new BinaryWriter(File.Create(path));
        // An 80-byte zero header, then the 32-bit triangle count.
        w.Write(new byte[80]);
        w.Write((uint)mesh.Faces.Length);
        foreach (var f in mesh.Faces)
        {
            // Normals are written as zero, and each record ends with a zero 16-bit attribute,
            // making 50 bytes per triangle.
            w.Write(0f); w.Write(0f); w.Write(0f);
            foreach (var v in new[] { mesh.Vertices[f.A], mesh.Vertices[f.B], mesh.Vertices[f.C] }) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
            w.Write((ushort)0);
        }
    }

    public static void WriteAsciiStl(string path, Mesh mesh)
    {
        var s = new StringBuilder("solid test\n");
        foreach (var f in mesh.Faces)
        {
            s.Append(" facet normal 0 0 0\n  outer loop\n");
            foreach (var v in new[] { mesh.Vertices[f.A], mesh.Vertices[f.B], mesh.Vertices[f.C] })
                s.Append(FormattableString.Invariant($"   vertex {v.X} {v.Y} {v.Z}\n"));
            s.Append("  endloop\n endfacet\n");
        }
        File.WriteAllText(path, s.Append("endsolid test\n").ToString());
    }

    /// <summary>A 3MF with one object whose faces take the given colours from a basematerials group.</summary>
    public static void WriteColored3mf(string path, Mesh mesh, uint[] colors, int[] faceColor)
    {
        var model = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<model unit=\"millimeter\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\"><resources><basematerials id=\"1\">");
        // Each colour becomes one base entry, and its position in colors is the index that
        // faceColor values refer to.
        foreach (var c in colors) model.Append($"<base name=\"c{c:X6}\" displaycolor=\"#{c:X6}\"/>");
        model.Append("</basematerials><object id=\"2\" type=\"model\"><mesh><vertices>");
        foreach (var v in mesh.Vertices) model.Append(FormattableString.Invariant($"<vertex x=\"{v.X}\" y=\"{v.Y}\" z=\"{v.Z}\"/>"));
        model.Append("</vertices><triangles>");
        for (int i = 0; i < mesh.Faces.Length; i++)
            model.Append($"<triangle v1=\"{mesh.Faces[i].A}\" v2=\"{mesh.Faces[i].B}\" v3=\"{mesh.Faces[i].C}\" pid=\"1\" p1=\"{faceColor[i]}\"/>");
        model.Append("</triangles></mesh></object></resources><build><item objectid=\"2\"/></build></model>");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Create mode allows only one open entry at a time, so each writer is disposed before the
        // next entry is made.
        void Entry(string name, string text) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(text); }
        // The content types and the root relationship mark 3D/3dmodel.model as the package's model
        // part.
        Entry("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/></Types>");
        Entry("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/></Relationships>");
        Entry("3D/3dmodel.model", model.ToString());
    }
}
