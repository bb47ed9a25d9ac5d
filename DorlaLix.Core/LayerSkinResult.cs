/*
 * Bundles a layer's skin paths, warning, optional continuous result and raster flag.
 */
namespace DorlaLix.Core;

public sealed record LayerSkinResult(
	SkinPath[] Paths,
	string Warning)
{
	public FdmRowSerpentine.Result? Continuous { get; init; }

	public bool BridgeRaster { get; init; }
}
