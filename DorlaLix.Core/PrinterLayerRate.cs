/*
 * Turns successive printer status reports into a speed, keeping state across calls. A report that
 * fails validation clears all state and yields null, and a new job or a backward layer restarts
 * tracking. Each rise in layer stores its report time as an anchor, so a rate appears only from
 * the second rise onward.
 */
using System;

namespace DorlaLix.Core {
    /// <summary>Print-local observation of the latest two printer layer boundaries.</summary>
    public sealed class PrinterLayerRate {
        private string name;
        private int previousLayer;
        private int anchorLayer;
        private DateTimeOffset? anchor;
        private DateTimeOffset? lastReport;
        private double? rate;

        public double? Value(
            PrinterStatus status,
            PrinterSpeedPlan plan,
            DateTimeOffset now) {
            // A report 35 seconds old or more, or timestamped after now, counts as invalid.
            if(status == null || plan == null
                || !plan.Matches(status.Filename)
                || status.State != "printing" || status.LastStatus is not DateTimeOffset last
                || (now - last).TotalSeconds is < 0 or >= 35 || now < last
                || status.CurrentLayer is not double layer
                || layer is not (>= 1 and <= 100_000)
                || layer > plan.TotalLayers) {
                Reset();
                return null;
            }
            var job = PrinterSpeedPlan.JobName(status.Filename);
            var value = (int)layer;
            if(name != job || value < previousLayer) {
                Reset();
                name = job;
                previousLayer = value;
            }
            // A repeated or older report returns the cached rate and leaves the anchor unchanged.
            if(lastReport is DateTimeOffset done && last <= done) return rate;
            lastReport = last;
            if(value > previousLayer) {
                if(anchor is DateTimeOffset start && value > anchorLayer) {
                    var seconds = (last - start).TotalSeconds;
                    // Example: an anchor at layer 4 at 100 s and layer 6 at 130 s, with plan
                    // entries 1200 and 1500 for those layers, give (1500-1200)/30 = 10 per second.
                    // A non-positive interval keeps the previous rate.
                    if(seconds > 0)
                        rate = (plan.CompletedDistanceMm[value - 1] -
                            plan.CompletedDistanceMm[anchorLayer - 1]) / seconds;
                }
                anchor = last;
                anchorLayer = value;
                previousLayer = value;
            }
            return rate;
        }

        private void Reset() {
            name = null;
            previousLayer = 0;
            anchorLayer = 0;
            anchor = null;
            lastReport = null;
            rate = null;
        }
    }
}
