/*
 * Decides whether the workspace differs from its last saved or opened project. It compares the
 * settings and profiles, palette, tower values, resin preparation and each placed object in order,
 * and stops at the first difference.
 */
namespace DorlaLix.Core;

/// <summary>Compares the mutable workspace against its last saved/opened project identity.</summary>
public static class ProjectChangeTracking
{
    public static bool HasChanges(WorkspaceProject? saved, WorkspaceProject current)
    {
        // With no saved project, only placed objects count as changes, so an empty new workspace
        // reports nothing unsaved.
        if (saved is null) return current.Objects.Length != 0;
        // The equal object count checked here keeps the loop below within both arrays.
        if (saved.Printer != current.Printer ||
            saved.Process != current.Process ||
            saved.Resin != current.Resin ||
            saved.ResinProjectProfile != current.ResinProjectProfile ||
            !Equal(saved.Palette, current.Palette) ||
            !Equal(saved.Tower, current.Tower) ||
            saved.Objects.Length != current.Objects.Length ||
            !EqualPreparation(saved.ResinPreparation, current.ResinPreparation)) return true;
        // Objects are compared by position, so reordering objects counts as a change.
        for (int i = 0; i < saved.Objects.Length; i++)
        {
            ProjectObject a = saved.Objects[i], b = current.Objects[i];
            if (a.Name != b.Name ||
                ObjectOrientation.Valid(a.Orientation) != ObjectOrientation.Valid(b.Orientation) ||
                !Equal(a.Colors, b.Colors) ||
                !Equal(a.Mesh.Vertices, b.Mesh.Vertices) ||
                !Equal(a.Mesh.Faces, b.Mesh.Faces)) return true;
        }
        return false;
    }

    /// <summary>
    /// Arrays match when they are the same instance or have equal elements; a null array never
    /// matches an empty one.
    /// </summary>
    private static bool Equal<T>(T[]? a, T[]? b) => ReferenceEquals(a, b) || a is not null && b is not null &&
        a.AsSpan().SequenceEqual(b);
    /// <summary>
    /// Preparations match on version, the edited flag and element-wise columns, braces and drain
    /// holes.
    /// </summary>
    private static bool EqualPreparation(ResinProjectPreparation? a, ResinProjectPreparation? b)
        => ReferenceEquals(a, b) || a is not null && b is not null && a.Version == b.Version && a.Edited == b.Edited &&
           Equal(a.Columns, b.Columns) && Equal(a.Braces, b.Braces) && Equal(a.DrainHoles, b.DrainHoles);
}
