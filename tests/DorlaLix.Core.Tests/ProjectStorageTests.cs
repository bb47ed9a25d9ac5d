/*
 * Round-trips a two-object FDM project through ProjectStorage.Save and Load in a temporary .3mf
 * file, then checks two refusals: an FDM project saved under the resin extension, and a face
 * colour index outside the palette. Each test builds its project afresh from TwoObjects, so a
 * record with-expression in one test never changes another test's data.
 */
using System.Numerics;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

public class ProjectStorageTests
{
    /// <summary>
    /// Eight packed colour values, compared element by element with the loaded palette, so their
    /// order matters.
    /// </summary>
    static readonly uint[] Colors = [0x7DB546, 0x202020, 0xF2F2F2, 0xD84135, 0x347BC9, 0xEBC443, 0x985B38, 0xA765C8];

    static WorkspaceProject TwoObjects()
    {
        var a = TestMeshes.Cube(10);
        var b = TestMeshes.Cube(5, 20, 20);
        // Object A has every face on palette index 0, while B has its first six faces (bottom, top
        // and min-Y side in Box order) on index 3 and the other six on 4, so the loaded colours
        // test per-face order rather than one uniform value.
        return new WorkspaceProject("Generisch FDM", Colors,
        [
            new ProjectObject("A", a, Enumerable.Repeat((byte)0, a.Faces.Length).ToArray(), Quaternion.Identity),
            new ProjectObject("B", b, Enumerable.Range(0, b.Faces.Length).Select(i => (byte)(i < 6 ? 3 : 4)).ToArray(), Quaternion.Identity),
        ]) { Process = new PrintSettings(Infill: 30), Tower = [40, 50] };
    }

    [Fact]
    public void SaveAndLoadKeepObjectsColoursAndPrinter()
    {
        string path = TestMeshes.TempFile(".3mf");
        try
        {
            var project = TwoObjects();
            ProjectStorage.Save(path, project);
            var loaded = ProjectStorage.Load(path);
            Assert.True(loaded.IsNativeProject);
            Assert.Equal("Generisch FDM", loaded.Printer);
            Assert.Equal(Colors, loaded.Palette);
            Assert.Equal(2, loaded.Objects.Length);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(project.Objects[i].Name, loaded.Objects[i].Name);
                Assert.Equal(project.Objects[i].Colors, loaded.Objects[i].Colors);
                Assert.Equal(project.Objects[i].Mesh.Faces.Length, loaded.Objects[i].Mesh.Faces.Length);
                Assert.Equal(project.Objects[i].Mesh.Bounds(), loaded.Objects[i].Mesh.Bounds());
            }
            Assert.Equal(30, loaded.Process!.Infill);
            Assert.Equal(new double[] { 40, 50 }, loaded.Tower);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void FdmProjectUnderResinNameIsRefused()
    {
        string path = TestMeshes.TempFile(ProjectStorage.ResinExtension);
        Assert.Throws<InvalidDataException>(() => ProjectStorage.Save(path, TwoObjects()));
        // The refusal comes before any write, so no file is left at the path.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ColourOutsideThePaletteIsRefused()
    {
        var project = TwoObjects();
        // All 12 faces get the index Palette.Size, which Save must refuse as outside the palette.
        var bad = project with { Objects = [project.Objects[0] with { Colors = Enumerable.Repeat((byte)Palette.Size, 12).ToArray() }] };
        Assert.Throws<InvalidDataException>(() => ProjectStorage.Save(TestMeshes.TempFile(".3mf"), bad));
    }
}
