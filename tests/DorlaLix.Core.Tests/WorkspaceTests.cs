/*
 * Saves a one-cube resin project under the resin extension and loads it back. It checks that
 * printer, resin settings, profile, support and drain preparation, and orientation survive the
 * round trip. It then tests ProjectChangeTracking.HasChanges against the saved and reopened
 * values, covering mesh, palette, preparation, resin and tower edits. ResinProject builds a fresh
 * project on each call, so with-expressions never share state between tests.
 */
using System.Numerics;
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Core.Tests;

/// <summary>Saving and opening a resin project and the unsaved-changes check, as the window's project handlers use them.</summary>
public class WorkspaceTests
{
    static readonly uint[] Colors = [0x7DB546, 0x202020, 0xF2F2F2, 0xD84135, 0x347BC9, 0xEBC443, 0x985B38, 0xA765C8];

    static WorkspaceProject ResinProject()
    {
        // Defaults[2] is the resin printer, and its name and preset settings go into the project.
        var profile = Profiles.Defaults[2];
        var cube = TestMeshes.Cube(10, 20, 20);
        // 12 colour bytes, one per Box face, all on index 0, with a 30° turn about Z.
        return new WorkspaceProject(profile.Name, Colors, [new ProjectObject("Würfel", cube, new byte[12], ObjectOrientation.FromDegrees(new(0, 0, 30)))])
        {
            Resin = ResinProcessPresets.For(profile).Settings,
            ResinProjectProfile = profile,
            ResinPreparation = new ResinProjectPreparation(1, [new ResinSupportColumn(300, 250, 12, 1.2)],
                [new ResinDrainHole(new(25, 20.5f, 2), new(25, 19.5f, 2), new(25, 22, 2), 2)], [], true),
        };
    }

    [Fact]
    public void ResinProjectKeepsItsPreparationThroughSaveAndOpen()
    {
        string path = TestMeshes.TempFile(ProjectStorage.ResinExtension);
        try
        {
            var project = ResinProject();
            ProjectStorage.Save(path, project);
            // Load is given a different printer name, but the printer stored in the file must come
            // back.
            var loaded = ProjectStorage.Load(path, Profiles.Defaults[0].Name, new uint[8]);
            Assert.True(loaded.IsNativeProject);
            Assert.Equal(project.Printer, loaded.Printer);
            Assert.Equal(project.Resin, loaded.Resin);
            Assert.Equal(project.ResinProjectProfile, loaded.ResinProjectProfile);
            Assert.True(ProjectStorage.CompatibleResinProfile(loaded.ResinProjectProfile!, Profiles.Defaults[2]));
            var prep = loaded.ResinPreparation!;
            Assert.Equal((1, true), (prep.Version, prep.Edited));
            Assert.Equal(project.ResinPreparation!.Columns, prep.Columns);
            Assert.Equal(project.ResinPreparation.DrainHoles, prep.DrainHoles);
            Assert.Empty(prep.Braces);
            // A resin project carries no tower, so it stays null.
            Assert.Null(loaded.Tower);
            Assert.Equal(project.Objects[0].Orientation, loaded.Objects[0].Orientation);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ChangesShowAfterAnEditAndNotAfterSave()
    {
        string path = TestMeshes.TempFile(ProjectStorage.ResinExtension);
        try
        {
            var project = ResinProject();
            // Before the first save only placed objects count.
            Assert.True(ProjectChangeTracking.HasChanges(null, project));
            Assert.False(ProjectChangeTracking.HasChanges(null, project with { Objects = [] }));

            ProjectStorage.Save(path, project);
            var reopened = ProjectStorage.Load(path);
            // Saving and reopening gives a project that change tracking treats as equal.
            Assert.False(ProjectChangeTracking.HasChanges(project, reopened));

            var moved = MeshEditing.Transform(project.Objects[0].Mesh, new Vector3(1, 0, 0), Vector3.Zero, Vector3.One);
            Assert.True(ProjectChangeTracking.HasChanges(project, reopened with { Objects = [reopened.Objects[0] with { Mesh = moved }] }));
            // Replacing only the last palette colour counts as a change.
            Assert.True(ProjectChangeTracking.HasChanges(project, reopened with { Palette = [.. Colors[..7], 0xFFFFFF] }));
            Assert.True(ProjectChangeTracking.HasChanges(project, reopened with { ResinPreparation = reopened.ResinPreparation! with { DrainHoles = [] } }));
            Assert.True(ProjectChangeTracking.HasChanges(project, reopened with { Resin = reopened.Resin! with { ExposureSeconds = reopened.Resin.ExposureSeconds + 1 } }));

            var fdm = new WorkspaceProject(Profiles.Defaults[1].Name, Colors, project.Objects) { Process = new PrintSettings(), Tower = [40, 50] };
            // Tower is compared by values, so a new but equal array is no change.
            Assert.False(ProjectChangeTracking.HasChanges(fdm, fdm with { Tower = [40, 50] }));
            Assert.True(ProjectChangeTracking.HasChanges(fdm, fdm with { Tower = [41, 50] }));
        }
        finally { File.Delete(path); }
    }
}
