namespace DorlaLix.Core;

public static class FdmBridgePlanner
{
    public static FdmJob Apply(FdmJob job, CancellationToken ct = default) => throw new NotImplementedException();

    public sealed class Coverage
    {
        public Coverage(FdmLayer layer, double nozzle, CancellationToken ct, double factor) => throw new NotImplementedException();
        public bool Complete { get; set; }
        public bool Supported(System.Numerics.Vector2 point) => throw new NotImplementedException();
    }
}
