/*
 * Reports short solid-fill paths without changing them, and merges short colour runs into
 * neighbours that touch them end to start, using Minimum as the threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace DorlaLix.Core;

/// <summary>
/// Behandelt kurze Bahnen im vollen Material.
///
/// <para>Kurze Deck-/Bodenbahnen werden erhalten und nur gezählt; kurze
/// Farbabschnitte werden mit benachbarten Abschnitten zusammengeführt.</para>
/// </summary>
public static class FdmSkinMinimum {
    /// <summary>
    /// e.g. a 0.4 mm nozzle gives 1.0 mm.
    /// </summary>
    public static double Minimum(double nozzle) => 2.5 * nozzle;

    public static bool IsSkin(FdmPathKind kind) =>
        kind is FdmPathKind.Bottom or FdmPathKind.Top or FdmPathKind.Skin;

    public static double Length(FdmPath path) {
        double s = 0;
        for (int i = 1; i < path.Points.Length; i++)
            s += Vector2.Distance(path.Points[i - 1], path.Points[i]);
        return s;
    }

    public static FdmJob Apply(FdmJob job, CancellationToken ct = default) {
        int touched = 0; double added = 0;
        double minimum = Minimum(job.Settings.Nozzle);
        foreach (var layer in job.Layers)
            foreach (var path in layer.Paths) {
                ct.ThrowIfCancellationRequested();
                if (!IsSkin(path.Kind)) continue;
                var len = Length(path);
                // Paths of exactly the minimum length are not counted; counted paths stay
                // unchanged and the warning is appended even when none was found.
                if (len + 1e-6 >= minimum) continue;
                touched++; added += len;
            }
        return job with {
            Warnings = [.. job.Warnings,
                $"Vollmaterial: {touched:N0} kurze Deck-/Bodenbahnen ({added:F1} mm) bewusst erhalten, um Randlücken und fehlende Auflager zu vermeiden."] };
    }

    public static int MergeColorRuns(List<FdmPath> runs,
        double nozzle, CancellationToken ct = default) {
        double minimum = Minimum(nozzle);
        var lengths = runs.Select(Length).ToList();

        // Runs touch only if they share a kind and the end point equals the next start point
        // exactly.
        bool Adjacent(int a, int b) => a >= 0 && b < runs.Count
            && runs[a].Kind == runs[b].Kind && runs[a].Points[^1] == runs[b].Points[0];
        // Drops b's duplicated first point and removes b from both parallel lists so their indices
        // stay in step.
        void Join(int a, int b, int slot) {
            runs[a] = runs[a] with {
                Points = runs[a].Points.Concat(runs[b].Points.Skip(1)).ToArray(),
                Slot = slot };
            lengths[a] += lengths[b]; runs.RemoveAt(b); lengths.RemoveAt(b);
        }

        int merged = 0;
        for (int i = 0; i < runs.Count;) {
            ct.ThrowIfCancellationRequested();
            if (lengths[i] + 1e-6 >= minimum) { i++; continue; }
            bool before = Adjacent(i - 1, i), after = Adjacent(i, i + 1);
            if (!before && !after) { i++; continue; }
            if (before && after && runs[i - 1].Slot == runs[i + 1].Slot) {
                int slot = runs[i - 1].Slot;
                // With equal neighbour slots, all three runs fold into the previous one as a
                // single merge; i steps back so the result is rechecked.
                Join(i - 1, i, slot); Join(i - 1, i, slot); merged++; i = Math.Max(0, i - 1);
                continue;
            }
            // Otherwise the short run joins its longer neighbour and takes that run's slot, e.g.
            // lengths 5, 0.3, 2 merge into the first.
            if (before && (!after || lengths[i - 1] >= lengths[i + 1])) {
                Join(i - 1, i, runs[i - 1].Slot); i = Math.Max(0, i - 1);
            } else {
                Join(i, i + 1, runs[i + 1].Slot);
            }
            merged++;
        }
        return merged;
    }
}
