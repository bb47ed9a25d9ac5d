/*
 * Checks that ModelLoader reads a 20 mm cube, written once as binary and once as ASCII STL, back
 * to 12 faces, 8 vertices and its original bounds. It also checks that a binary file cut short is
 * refused with InvalidDataException.
 */
using System.Numerics;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

public class ModelLoaderTests
{
    [Fact]
    public void BinaryAndAsciiStlLoadAllFaces()
    {
        var cube = TestMeshes.Cube(20);
        foreach (bool binary in new[] { true, false })
        {
            string path = TestMeshes.TempFile(".stl");
            try
            {
                if (binary) TestMeshes.WriteBinaryStl(path, cube); else TestMeshes.WriteAsciiStl(path, cube);
                var mesh = ModelLoader.Load(path);
                Assert.Equal(12, mesh.Faces.Length);
                // STL repeats each corner for every triangle that uses it, so a count of 8 shows
                // that the loader merges shared corners.
                Assert.Equal(8, mesh.Vertices.Length);
                Assert.Equal((Vector3.Zero, new Vector3(20)), mesh.Bounds());
            }
            finally { File.Delete(path); }
        }
    }

    [Fact]
    public void TruncatedStlIsRefused()
    {
        string path = TestMeshes.TempFile(".stl");
        try
        {
            TestMeshes.WriteBinaryStl(path, TestMeshes.Cube(20));
            var bytes = File.ReadAllBytes(path);
            // Dropping the last 30 bytes leaves less data than the triangle count in the binary
            // header calls for.
            File.WriteAllBytes(path, bytes[..(bytes.Length - 30)]);
            Assert.Throws<InvalidDataException>(() => ModelLoader.Load(path));
        }
        finally { File.Delete(path); }
    }
}
