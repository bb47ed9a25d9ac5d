/*
 * Immutable outcome of one preview build, made by the constructor or by Cancelled.
 */
namespace DorlaLix.Core;

public sealed record CreatorBuildAttempt(
    CreatorResult? Result,
    string? Message,
    int BlockIndex = -1,
    bool Canceled = false)
{
    /// <summary>
    /// Leaves Result null and BlockIndex at its default of -1.
    /// </summary>
    public static CreatorBuildAttempt Cancelled() => new(null, "Vorschau abgebrochen.", Canceled: true);
}
