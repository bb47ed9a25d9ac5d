/*
 * A record pairing a job with its original and planned color-change counts and transitions.
 */
namespace DorlaLix.Core;

public sealed record FdmColorPlan(FdmJob Job,int OriginalChanges,int PlannedChanges,int[] Transitions,int[] OriginalTransitions,int UnknownPaths,int FirstSlot);
