namespace DorlaLix.Core;

public static partial class FdmSupportCompaction
{
    private static LayerSegment[]? Circle(Span<LayerSegment> run, double nozzle) => throw new NotImplementedException();
}
