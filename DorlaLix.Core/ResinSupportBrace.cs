namespace DorlaLix.Core;

/// <summary>A brace segment between two support columns.</summary>
public sealed record ResinSupportBrace(
    ResinSupportColumn From, ResinSupportColumn To, int First, int Last, double Diameter);
