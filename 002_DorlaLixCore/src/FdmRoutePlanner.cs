namespace DorlaLix.Core;

public static class FdmRoutePlanner
{
    public static FdmJob Apply(FdmJob job, CancellationToken ct = default) => throw new NotImplementedException();
}
