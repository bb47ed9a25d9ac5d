/*
 * Receives the progress texts of a LAN print start, shows each new text once and remembers whether
 * the start request has gone to the printer. From that report on ("Druckstart …") a failure must
 * not lead to sending the job again, which the print dialog reads from Report's result.
 */
namespace DorlaLix.Core;

public sealed class ProgressPrintStatusSink(Action<string> show)
{
    string? last;
    bool acknowledged;

    /// <summary>True once a repeated text was left out instead of being shown again.</summary>
    public bool DuplicateSuppressed { get; private set; }

    /// <summary>Returns whether the printer has been asked to start; it stays true once set.</summary>
    public bool Report(string value)
    {
        if (value == last) DuplicateSuppressed = true;
        else { last = value; show(value); }
        acknowledged |= value.StartsWith("Druckstart", StringComparison.Ordinal);
        return acknowledged;
    }
}
