namespace DorlaLix.Core;

/// <summary>Result of a seam/order/direction route optimization for a printed FDM layer.</summary>
public sealed record FdmRouteReport(
    double BeforeMm, double SeamMm, double AfterMm,
    int SeamsMoved, int Reordered, int Reversed, int CrossingRejected);
