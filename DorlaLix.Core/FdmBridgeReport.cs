/*
 * Summary of the bridge check: the bridged length, the runs that are not anchored on both ends,
 * and the layers whose coverage could not be checked completely.
 */
namespace DorlaLix.Core;

public sealed record FdmBridgeReport(double BridgeMm, int UnanchoredRuns, int IncompleteLayers);
