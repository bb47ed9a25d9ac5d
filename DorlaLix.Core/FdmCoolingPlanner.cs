/*
 * Sets per-layer fan and nozzle temperature setpoints on copied layers and appends a summary
 * warning.
 */
namespace DorlaLix.Core;

/// <summary>Zeitgeplante Lüfterverläufe als Sollwerte; noch kein Maschinenbefehl.</summary>
public static class FdmCoolingPlanner
{
	public static int Fan(PrintSettings s, int layer)
	{
		if (layer <= 1) return s.FanFirst;
		// Linear ramp example: FanFirst 0, FanNormal 100, FanRampLayers 5 gives layer 3 a=2/4, so
		// 50 %.
		double a = Math.Clamp((layer - 1d) / Math.Max(1, s.FanRampLayers - 1), 0, 1);
		return (int)Math.Round(s.FanFirst + (s.FanNormal - s.FanFirst) * a);
	}
	public static FdmJob Apply(FdmJob job, CancellationToken ct = default)
	{
		var output = new FdmLayer[job.Layers.Length];
		for (int i = 0; i < output.Length; i++)
		{
			ct.ThrowIfCancellationRequested();
			var layer = job.Layers[i]; int fan = Fan(job.Settings, i + 1);
			// Index i is layer i+1. From layer two on, a bridge path or a flagged segment raises
			// the fan to at least FanBridge.
			if (i > 0 && layer.Paths.Any(p => p.Kind == FdmPathKind.Bridge || (p.BridgeSegments?.Any(b => b) ?? false) || (p.OverhangSegments?.Any(b => b) ?? false)))
				fan = Math.Max(fan, job.Settings.FanBridge);
			// A positive per-layer temperature is kept.
			output[i] = layer with { PlannedFanPercent = fan, PlannedNozzleTemp = layer.PlannedNozzleTemp > 0 ? layer.PlannedNozzleTemp : job.Settings.NozzleTemp };
		}
		return job with { Layers = output, Warnings = job.Warnings.Append($"Lüfter-Sollwerte: erste Schicht {job.Settings.FanFirst} %, ab Schicht {Math.Max(2, job.Settings.FanRampLayers)} Normalwert {job.Settings.FanNormal} %, Brücken-/Überhangschichten mindestens {job.Settings.FanBridge} % (außer erster Schicht). Temperatur-Soll {job.Settings.NozzleTemp} °C. Noch keine Maschinenbefehle.").ToArray() };
	}
}
