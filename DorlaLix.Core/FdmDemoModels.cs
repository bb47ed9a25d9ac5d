/*
 * Demo and fixed test models of the calibration dialog, each standing at the bed centre under the
 * name the slicer recognises. No model file ships for the Mini Benchy demo: its mesh is a plain
 * placeholder shape (a box hull with a box cabin and funnel), not the benchmark boat. The vase test is
 * a plain cylinder that slices in vase mode by its name; the flow follow-up test is the labelled
 * 28–35 mm³/s flow tower.
 */
namespace DorlaLix.Core;

public sealed class FdmDemoModels
{
    public (Mesh Mesh, string Name) FlowFollowUpTower(PrinterProfile profile)
    {
        var (start, end, step, layers) = FdmCalibrationRecipe.DefaultValues(FdmCalibrationRecipe.Kinds.Length);
        var recipe = new FdmCalibrationRecipe("Volumenstrom", start, end, step, layers, FdmCalibrationRecipe.DialogLayer, "Long");
        return (OnBed(FdmCalibration.BuildMesh(recipe), profile), recipe.Name);
    }

    public (Mesh Mesh, string Name) Vase(PrinterProfile profile)
        => (OnBed(StlCreator.Primitive(new CreatorBlock("Zylinder", Width: 40, Depth: 40, Height: 60)), profile), CalibrationModels.VaseName);

    /// <summary>Placeholder shape, see the file header.</summary>
    public (Mesh Mesh, string Name) Benchy(PrinterProfile profile)
        => (OnBed(StlCreator.Build([
            new CreatorBlock(Width: 40, Depth: 20, Height: 12, Z: 6),
            new CreatorBlock(Width: 16, Depth: 14, Height: 12, X: -4, Z: 17),
            new CreatorBlock(Width: 6, Depth: 6, Height: 8, X: 10, Z: 15)]), profile), CalibrationModels.BenchyName);

    private static Mesh OnBed(Mesh mesh, PrinterProfile profile) => mesh.CenterOnBed(profile.Width / 2f, profile.Depth / 2f);
}
