/*
 * The objects handed to the FDM slicer: their meshes and one filament slot per face. Prepare takes
 * them from the scene and copies the slots, so later painting cannot change a running slice. With a
 * single-filament feed, or when the caller forces it, every face takes the base material, the slot
 * that most faces of all objects carry (the lower slot on a tie).
 */
namespace DorlaLix.Core;

public sealed record FdmModel(Mesh[] Meshes, byte[][] Colors)
{
    public FdmFilamentPreview.Input[] Inputs => [.. Meshes.Select((mesh, i) => new FdmFilamentPreview.Input(mesh, Colors[i]))];

    public static FdmModel Prepare(IEnumerable<(Mesh Mesh, byte[] Colors)> objects, PrintSettings settings, bool forceBaseMaterial = false)
    {
        var list = objects.ToArray();
        bool single = forceBaseMaterial || settings.Feed != "ACE";
        byte material = list.SelectMany(o => o.Colors).GroupBy(c => c).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => g.Key).FirstOrDefault();
        return new([.. list.Select(o => o.Mesh)], [.. list.Select(o => single ? Enumerable.Repeat(material, o.Colors.Length).ToArray() : (byte[])o.Colors.Clone())]);
    }
}
