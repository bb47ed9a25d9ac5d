/*
 * Computes a speed cap and a move time for every toolpath segment. Apply picks a cap for each path
 * from the print mode, feature kind, calibration and width. Plan then lowers squared speeds at
 * corners using lateral acceleration, smooths them with forward and backward acceleration passes,
 * and times each segment with ramp-and-cruise kinematics. Feed and Duration read those arrays back
 * and fall back to feature limits when an entry is missing. In vase mode, the spiral paths are
 * joined, planned once and cut back into layers. A second class checks support segments against
 * model contours for clearance and enclosure, and against the layer below for backing.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace DorlaLix.Core;

/// <summary>
/// Plans a feed rate and a duration for every emitted point segment from feature limits,
/// corner radii and the printer's acceleration. Points remain part of one non-stop block;
/// no pauses or artificial moves are introduced.
/// </summary>
public static class FdmSpeedPlanner
{
    /// <summary>
    /// Only the exact string "Hochgeschwindigkeit" counts as fast; any other value falls to the
    /// Standard or slowest branches.
    /// </summary>
    static bool Fast(PrintSettings s) => s.SpeedMode == "Hochgeschwindigkeit";
    /// <summary>
    /// With FastAcceleration 5000, fast mode gives 5000, "Standard" gives min(3000, 5000) = 3000,
    /// and every other mode gives 2000 whatever the setting.
    /// </summary>
    public static int Acceleration(PrintSettings s) => Fast(s) ? s.FastAcceleration : s.SpeedMode == "Standard" ? Math.Min(3000, s.FastAcceleration) : 2000;
    // BambuStudio can keep print and travel acceleration separate. Non-print motions are confined
    // to the printer's verified lighter travel channel rather than being forced through print
    // acceleration. Callers pass only genuinely non-printing traversals.
    public static int TravelAcceleration(PrintSettings s) => Math.Max(Acceleration(s), s.FastAcceleration);
    // First layer uses BambuStudio's calibrated first-layer acceleration (500), not the generic printer limit.
    public static int PrintAcceleration(PrintSettings s, int layer) => layer == 0 ? 500 : Acceleration(s);
    // Regular inner walls and infill of at least 3 mm may use the Kobra interior acceleration.
    // Every other kind, and any path with bridge or overhang segments, keeps the base profile.
    public static int PrintAcceleration(PrintSettings s, int layer, FdmPath p)
    {
        // Layer is a zero-based index here, so 0 is the first printed layer and gets 500.
        int Base = PrintAcceleration(s, layer);
        // The interior value only ever raises acceleration, so a KobraInteriorAcceleration at or
        // below the base is ignored.
        if (layer == 0 || s.VaseMode || s.HollowMode || s.SpeedMode == "Qualität" || s.KobraInteriorAcceleration <= Base)
            return Base;
        // Width > 0 marks a variable-width path, which stays on the base value like bridge and
        // overhang paths.
        if (p.Kind is not (FdmPathKind.Inner or FdmPathKind.Infill) || p.Width > 0
            || (p.BridgeSegments?.Any(v => v) ?? false) || (p.OverhangSegments?.Any(v => v) ?? false))
            return Base;
        // Summing stops once 3 mm is reached, so long paths cost only a few point steps.
        double Length = 0;
        for (int i = 1; i < p.Points.Length && Length < 3; i++)
            Length += Vector2.Distance(p.Points[i - 1], p.Points[i]);
        return Length >= 3 ? s.KobraInteriorAcceleration : Base;
    }
    // Travel may use the printer maximum. This is still the same non-stop block; the printer
    // performs time-optimal acceleration/braking internally without a pause or artificial frame.
    public static int TravelAcceleration(PrintSettings s, int layer, FdmPath next, double distance, bool retract = false)
    {
        // Interior equals KobraInteriorAcceleration only when the next path qualifies for it;
        // otherwise it is that path's base print acceleration.
        int Base = TravelAcceleration(s), Interior = PrintAcceleration(s, layer, next);
        if (layer == 0 || s.KobraInteriorAcceleration <= Base || s.VaseMode || s.HollowMode || s.SpeedMode == "Qualität")
            return Base;
        // Interior exceeds the travel base only when the next path earned the interior value; a
        // retracting move skips this and must earn it by distance.
        if (Interior > Base && !retract)
            return Interior;
        // A move of at least 5 mm switches to the interior value only if that saves more than 25
        // ms over the travel base.
        return distance >= 5 && FdmMotionStatistics.MoveSeconds(distance, s.TravelSpeed, Base)
            - FdmMotionStatistics.MoveSeconds(distance, s.TravelSpeed, s.KobraInteriorAcceleration) > 0.025
            ? s.KobraInteriorAcceleration : Base;
    }
    /// <summary>
    /// Cornering acceleration is a share of the longitudinal value: FastCornerPercent in fast mode,
    /// at most 50% in Standard and 40% otherwise, e.g. 2000 × 0.4 = 800 mm/s².
    /// </summary>
    public static double LateralAcceleration(PrintSettings s) => Acceleration(s) * (Fast(s) ? s.FastCornerPercent / 100.0 : s.SpeedMode == "Standard" ? Math.Min(.5, s.FastCornerPercent / 100.0) : .4);
    public static double FeatureLimit(FdmPathKind kind, int layer, double h, PrintSettings s)
    {
        bool fast = Fast(s), standard = s.SpeedMode == "Standard";
        // Fraction of the desired speed per kind, ordered fast/Standard/other; kinds not listed,
        // such as infill or bridge, keep the full speed.
        double f = kind switch { FdmPathKind.Outer => fast?.85:standard?.7:.55, FdmPathKind.Inner=>fast?1:standard?.9:.8, FdmPathKind.Bottom or FdmPathKind.Top or FdmPathKind.Skin=>fast?.8:standard?.7:.6, FdmPathKind.Support or FdmPathKind.TowerPurge=>fast?.6:standard?.52:.45, FdmPathKind.Tower=>fast?.8:standard?.7:.6, _=>1 };
        // Adhesion ceiling: 20 mm/s on the first layer, otherwise 50, 35 or 20 by mode.
        double first = layer > 1 ? (fast ? 50 : standard ? 35 : 20) : 20;
        // Layer is one-based here because Apply passes i + 1, so every non-adhesion kind on the
        // first layer takes FdmSliceJob.Speed directly.
        if (layer == 1 && kind is not FdmPathKind.Adhesion) return FdmSliceJob.Speed(layer, h, s);
        // Example: Speed 100 in Standard gives outer walls 70 mm/s and support 52 mm/s before the
        // caps below.
        double surface = kind is FdmPathKind.Adhesion ? Math.Min(first, s.Speed) : s.Speed * f;
        if (FdmSkinMinimum.IsSkin(kind)) surface = Math.Min(surface, fast ? 85 : standard ? 60 : 45);
        // Exposed top infill cannot benefit from the high geometry skin speed; the skin
        // guard alone still allowed up to 85 mm/s.
        if (LayerSkin.WallJoinEnabled(s) && kind is FdmPathKind.Top or FdmPathKind.Skin)
            surface = Math.Min(surface, fast ? 50 : standard ? 45 : 35);
        // Every result is also held under the general layer speed.
        return Math.Min(surface, FdmSliceJob.Speed(layer, h, s));
    }
    // Planned feed of a segment; falls back to the feature limit when no plan exists.
    public static double Feed(FdmPath p, int segment, int layer, double h, PrintSettings s)
    {
        float[] Speeds = p.SegmentSpeeds;
        // The negated comparison also rejects NaN and the zero entries left for zero-length
        // segments, so those use the feature limit.
        if (Speeds == null || segment < 0 || segment >= Speeds.Length || !(Speeds[segment] > 0))
            return FeatureLimit(p.Kind, layer, h, s);
        return Speeds[segment];
    }
    public static double Duration(FdmPath p, int segment, double length, int layer, double h, PrintSettings s)
    {
        float[] Seconds = p.SegmentSeconds;
        // Without stored seconds, time is length over feed with no ramps; a stored 0 is returned
        // as is.
        if (Seconds == null || segment < 0 || segment >= Seconds.Length)
            return length / Feed(p, segment, layer, h, s);
        return Seconds[segment];
    }
    public static FdmJob Apply(FdmJob job, CancellationToken ct = default)
    {
        // lat feeds every plan, while accel is used only by the vase pass and the warning text;
        // per-path planning takes PrintAcceleration.
        var layers = new FdmLayer[job.Layers.Length]; var s = job.Settings; double accel = Acceleration(s), lat = LateralAcceleration(s);
        for (int i = 0; i < layers.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            // minLayer starts at infinity so a layer without positive speeds can be stored as 0.
            var layer = job.Layers[i]; var paths = new FdmPath[layer.Paths.Length]; float minLayer = float.PositiveInfinity, maxLayer = 0;
            for (int p = 0; p < paths.Length; p++)
            {
                ct.ThrowIfCancellationRequested();
                var path = layer.Paths[p];
                // A positive CalibrationSpeed replaces the feature table, computing the general
                // speed as if the desired speed were no higher than it.
                double limit = layer.CalibrationSpeed > 0 && path.Kind != FdmPathKind.Adhesion ? FdmSliceJob.Speed(i + 1, layer.Height, s with { Speed = Math.Min(s.Speed, layer.CalibrationSpeed) }) : FeatureLimit(path.Kind, i + 1, layer.Height, s);
                if (job.Calibration is { IsFlow: true } && i > 0 && path.Kind != FdmPathKind.Adhesion)
                    limit = Math.Min(s.Speed, FdmFlowCalibration.SpeedLimit(job, i, path.Kind));
                if (path.Kind == FdmPathKind.Support) limit = Math.Min(limit, 60);
                if (path.Kind == FdmPathKind.Bridge) limit = Math.Min(limit, s.BridgeSpeed);
                // Material intentionally changes width inside the print. Keep width transitions
                // on the conservative speedrated volume domain rather than asking a fixed nozzle
                // path to deposit an impossible instantaneous volume change.
                if (path.Width > 0) limit = Math.Min(limit, 45);
                // The corner window is three nozzle widths but at least 0.6 mm, lateral
                // acceleration is held to 200 on the first layer, and overhangs get BridgeSpeed +
                // 10 clamped to 25–50, e.g. BridgeSpeed 30 gives 40, never above the path limit.
                paths[p] = Plan(path, limit, PrintAcceleration(s, i, path), i == 0 ? Math.Min(lat, 200) : lat, Math.Max(0.6, s.Nozzle * 3), ct, Math.Min(limit, s.BridgeSpeed), Math.Min(limit, Math.Clamp(s.BridgeSpeed + 10, 25, 50)));
                // Only positive speeds count toward the layer range, which skips zero-length
                // segments.
                foreach (float v in paths[p].SegmentSpeeds) if (v > 0) { minLayer = Math.Min(minLayer, v); maxLayer = Math.Max(maxLayer, v); }
            }
            layers[i] = layer with { Paths = paths, MinPlannedSpeed = float.IsFinite(minLayer) ? minLayer : 0, MaxPlannedSpeed = maxLayer };
        }
        if (s.VaseMode)
        {
            // The spiral starts at the first layer carrying per-point Z, and each later layer's
            // Paths[0] drops its first point, which repeats the previous end. Each layer then
            // contributes Points.Length − 1 segments, so the offsets used to slice the planned
            // arrays line up. Planning once with the lowest outer limit lets speed carry across
            // seams. Each layer keeps only its slice as its single path.
            int begin = Array.FindIndex(layers, l => l.Paths.Any(p => p.PointZ != null)); if (begin >= 0)
            { var pts = new System.Collections.Generic.List<Vector2>(); var z = new System.Collections.Generic.List<float>(); for (int i = begin; i < layers.Length; i++) { ct.ThrowIfCancellationRequested(); var p = layers[i].Paths[0]; int skip = i == begin ? 0 : 1; pts.AddRange(p.Points.Skip(skip)); z.AddRange(p.PointZ.Skip(skip)); } double limit = layers.Skip(begin).Min(l => FeatureLimit(FdmPathKind.Outer, begin + 1, l.Height, s)); var path = Plan(new FdmPath(pts.ToArray(), FdmPathKind.Outer, -1) { PointZ = z.ToArray() }, limit, accel, lat, Math.Max(0.6, s.Nozzle * 3), ct, limit, limit); int offset = 0; for (int k = begin; k < layers.Length; k++) { var src = layers[k].Paths[0]; int count = src.Points.Length - 1; var slice = layers[k].Paths[0] with { SegmentSpeeds = path.SegmentSpeeds[offset..(offset + count)], SegmentSeconds = path.SegmentSeconds[offset..(offset + count)] }; offset += count; layers[k] = layers[k] with { Paths = [slice], MinPlannedSpeed = slice.SegmentSpeeds.Where(v => v > 0).DefaultIfEmpty(0).Min(), MaxPlannedSpeed = slice.SegmentSpeeds.DefaultIfEmpty(0).Max() }; } }
        }
        // Appends two German summary notes with mode, desired speed and the accelerations used;
        // they describe targets, not measured motion.
        return job with { Layers = layers, Warnings = job.Warnings.Append($"Druckmodus {s.SpeedMode}: Wunsch {s.Speed} mm/s, Bahnart-Limits, Kurvenmodell und Beschleunigungsplanung ({accel:0}/{lat:0} mm/s² longitudinal/lateral). Sollwerte, keine gemessene Maschinenbewegung.").Append($"Kobra-Innenbeschleunigung: {(s.KobraInteriorAcceleration>0?s.KobraInteriorAcceleration:accel):0} mm/s² ab 3 mm regulärer Innenbahn; kurze Rückzugsfahrten ohne zusätzliche Beschleunigungsumschaltung. Oberflächen, Brücken und Stützen unverändert.").ToArray() };
    }
    static FdmPath Plan(FdmPath p, double limit, double accel, double lateral, double window, CancellationToken ct, double bridgeLimit, double overhangLimit)
    {
        // One entry per segment; fewer than two points yields empty arrays.
        var pts = p.Points; int n = pts.Length; float[] speed = new float[Math.Max(0, n - 1)], time = new float[speed.Length];
        if (n < 2) return p with { SegmentSpeeds = speed, SegmentSeconds = time };
        // arc[i] is the cumulative 3D length to point i, including Z steps in spiral paths;
        // cancellation is polled every 4096 points.
        double[] arc = new double[n]; for (int i = 1; i < n; i++) { if ((i & 0xfff) == 0) ct.ThrowIfCancellationRequested(); double hz = Vector2.Distance(pts[i - 1], pts[i]), dz = p.PointZ is { } pz ? pz[i] - pz[i - 1] : 0; arc[i] = arc[i - 1] + Math.Sqrt(hz * hz + dz * dz); }
        // Bridge flags win over overhang flags; flag arrays shorter than the path leave the
        // remaining segments on the normal limit.
        double limitForSegment(int segment) => p.BridgeSegments is { } brg && segment < brg.Length && brg[segment]
            ? bridgeLimit
            : p.OverhangSegments is { } ovh && segment < ovh.Length && ovh[segment] ? overhangLimit : limit;
        // v holds squared speeds so ramps stay linear in distance (v² = v0² + 2as); the path
        // starts and ends at rest.
        double[] v = new double[n]; Array.Fill(v, limit * limit); v[0] = v[^1] = 0;
        // Both points of a segment take its cap, so a bridge cap also slows the points entering
        // and leaving it.
        for (int i = 0; i < n - 1; i++) { double l = limitForSegment(i); v[i] = Math.Min(v[i], l * l); v[i + 1] = Math.Min(v[i + 1], l * l); }
        int cursor = 0, far = 0;
        for (int i = 1; i < n - 1; i++)
        {
            // Endpoints are at most window millimetres away. Use a local bounded polygon, not the entire toolpath.
            if ((i & 0xfff) == 0) ct.ThrowIfCancellationRequested();
            // half shrinks near the ends so the probes stay on the path; under 0.04 mm no corner
            // is measured.
            double half = Math.Min(window, Math.Min(arc[i], arc[^1] - arc[i])); if (half < .04) continue;
            // The back and forward probe positions never decrease with i, so cursor and far only
            // move forward and the pass stays linear.
            Vector2 a = At(arc[i] - half, ref cursor, pts, arc), b = At(arc[i] + half, ref far, pts, arc), incoming = pts[i] - a, outgoing = b - pts[i];
            double l1 = incoming.Length(), l2 = outgoing.Length(); if (l1 < 1e-6 || l2 < 1e-6) continue;
            // d is the cosine between incoming and outgoing chords; above 0.9995 the turn counts
            // as straight.
            double d = Math.Clamp(Vector2.Dot(incoming, outgoing) / (l1 * l2), -1, 1); if (d > .9995) continue;
            // radius is the circle through a, the point and b. A 90° corner with 0.6 mm straight
            // legs gives chord ≈ 0.849 and radius ≈ 0.42 mm; near-reversals get 0.02 mm.
            double sin = Math.Sqrt(Math.Max(0, 1 - d * d)), radius = d < -.985 ? .02 : Math.Max(.02, Vector2.Distance(a, b) / (2 * Math.Max(1e-6, sin)));
            // Centripetal limit v² ≤ a·r: lateral 800 and r = 0.42 allow about 18 mm/s.
            v[i] = Math.Min(v[i], lateral * radius);
        }
        // Snapshot of the caps before smoothing, used below to spot segments squeezed between
        // corners.
        var fixedLimits = (double[])v.Clone();
        // The forward pass bounds speeding up; the backward pass bounds braking so every point can
        // still slow for what follows.
        for (int i = 1; i < n; i++) v[i] = Math.Min(v[i], v[i - 1] + 2 * accel * (arc[i] - arc[i - 1]));
        for (int i = n - 2; i >= 0; i--) v[i] = Math.Min(v[i], v[i + 1] + 2 * accel * (arc[i + 1] - arc[i]));
        for (int i = 0; i < n - 1; i++)
        {
            if ((i & 0xfff) == 0) ct.ThrowIfCancellationRequested();
            double l = arc[i + 1] - arc[i]; if (l <= 1e-10) continue; double v0 = Math.Sqrt(v[i]), v1 = Math.Sqrt(v[i + 1]);
            double segmentLimit = limitForSegment(i), midLimit = segmentLimit;
            // A short segment whose two interior ends are both corner-limited cruises no faster
            // than the higher corner speed.
            if (i > 0 && i + 1 < n - 1 && l <= window && fixedLimits[i] < segmentLimit * segmentLimit && fixedLimits[i + 1] < segmentLimit * segmentLimit)
                midLimit = Math.Min(midLimit, Math.Sqrt(Math.Max(fixedLimits[i], fixedLimits[i + 1])));
            // Ramping from v0 up and down to v1 over l peaks at vm² = a·l + (v0² + v1²)/2, capped
            // by midLimit. Example: v0 = v1 = 0, l = 1 mm, a = 2000 gives vm ≈ 44.7 mm/s, about 0.045 s of ramps and no cruise.
            double maxM = Math.Sqrt(Math.Min(midLimit * midLimit, accel * l + (v[i] + v[i + 1]) * .5)); double rampSeconds = (2 * maxM - v0 - v1) / accel; double rampDistance = (2 * maxM * maxM - v[i] - v[i + 1]) / (2 * accel);
            // The stored feed is the cap, not the peak, while the time includes ramps; skipped
            // zero-length segments keep 0 for both.
            speed[i] = (float)Math.Max(1e-6, midLimit); time[i] = (float)(Math.Max(0, rampSeconds) + Math.Max(0, l - rampDistance) / maxM);
        }
        return p with { SegmentSpeeds = speed, SegmentSeconds = time };
    }
    /// <summary>
    /// Interpolates the point at arc length at, advancing cursor forward only; it stops at the last
    /// segment and clamps positions beyond the ends.
    /// </summary>
    static Vector2 At(double at, ref int cursor, Vector2[] pts, double[] arc)
    {
        int n = pts.Length;
        while (cursor + 1 < n - 1 && arc[cursor + 1] < at) cursor++;
        double l = arc[cursor + 1] - arc[cursor]; if (l <= 1e-12) return pts[cursor];
        return Vector2.Lerp(pts[cursor], pts[cursor + 1], (float)Math.Clamp((at - arc[cursor]) / l, 0, 1));
    }
}
/// <summary>Structured support audit summary. Paths remain the data-oriented, auditable unit.</summary>
public sealed record FdmSupportReport(int Paths, int Unresolved, bool Verified);
/// <summary>
/// Both checks return null on success or a German message for the first failure.
/// </summary>
public static class FdmSupportAudit
{
    /// <summary>
    /// contours and supports are indexed by layer, so contours must cover at least as many layers
    /// as supports.
    /// </summary>
    public static string? ValidateClearance(System.Collections.Generic.IReadOnlyList<LayerSegment[]> contours, System.Collections.Generic.IReadOnlyList<LayerSegment[]> supports, double nozzle, CancellationToken ct = default)
    {
        // Squared distance from a point to a segment; a zero-length segment falls back to its
        // start.
        static double D2(Vector2 u, LayerSegment v) { var e = v.B - v.A; double q = e.LengthSquared(); float t = q > 0 ? (float)Math.Clamp(Vector2.Dot(u - v.A, e) / q, 0, 1) : 0; return Vector2.DistanceSquared(u, v.A + t * e); }
        static double Cross(Vector2 a, Vector2 c, Vector2 d) => (double)(c.X - a.X) * (d.Y - a.Y) - (double)(c.Y - a.Y) * (d.X - a.X);
        static bool Crosses(LayerSegment a, LayerSegment b)
        {
            double o1 = Cross(a.A, a.B, b.A), o2 = Cross(a.A, a.B, b.B);
            double o3 = Cross(b.A, b.B, a.A), o4 = Cross(b.A, b.B, a.B);
            // Strict signs mean touching or collinear pairs give a zero product and are left to
            // the distance test.
            return o1 * o2 < 0 && o3 * o4 < 0;
        }
        // Compare only with contours in the same Y cells. Complete support remains checked;
        // the nonlocal O(supports*contours) comparison could stall ordinary previews.
        double clearance = nozzle * .5, cell = Math.Max(1, nozzle * 4); int Row(double y) => (int)Math.Floor(y / cell);
        // Counts row insertions and pair tests over all layers; past 80 million the check stops
        // with a budget message. With a 0.4 mm nozzle, clearance is 0.2 mm and rows are 1.6 mm
        // high.
        long comparisons = 0;
        for (int layer = 0; layer < supports.Count; layer++)
        {
            ct.ThrowIfCancellationRequested();
            if (supports[layer].Length == 0) continue;
            var rows = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<LayerSegment>>();
            // Each contour goes into every row of its Y span padded by the clearance, so contours
            // near a support land in a row the support scans.
            foreach (var contour in contours[layer]) for (int row = Row(Math.Min(contour.A.Y, contour.B.Y) - clearance); row <= Row(Math.Max(contour.A.Y, contour.B.Y) + clearance); row++)
            { if (++comparisons > 80_000_000L) return "Stützprüfung: Konturbudget überschritten."; if (!rows.TryGetValue(row, out var list)) rows[row] = list = []; list.Add(contour); }
            foreach (var support in supports[layer])
            {
                ct.ThrowIfCancellationRequested();
                // Odd crossings from a layer-specific point in each occupied cell detect a
                // support branch that remains inside a deeper interior pocket.
                Vector2 middle = (support.A + support.B) * .5f; bool inside = false; int middleRow = Row(middle.Y);
                for (int row = Row(Math.Min(support.A.Y, support.B.Y)); row <= Row(Math.Max(support.A.Y, support.B.Y)); row++)
                    if (rows.TryGetValue(row, out var candidates)) foreach (var contour in candidates)
                    {
                        // Any contour crossing the horizontal line through the midpoint spans
                        // middle.Y and is stored once in middleRow, so each crossing toggles
                        // parity once. Horizontal contours fail the Y test, which also avoids
                        // division by zero.
                        if (++comparisons > 80_000_000L) return "Stützprüfung: Konturbudget überschritten.";
                        // Standard even-odd crossing test on the exact horizontal line.
                        if (row == middleRow && (contour.A.Y > middle.Y) != (contour.B.Y > middle.Y) && middle.X < contour.A.X + (middle.Y - contour.A.Y) * (contour.B.X - contour.A.X) / (contour.B.Y - contour.A.Y)) inside = !inside;
                        // This X filter follows the parity update, so distant contours still count
                        // toward inside.
                        if (Math.Max(support.A.X, support.B.X) + clearance < Math.Min(contour.A.X, contour.B.X) || Math.Min(support.A.X, support.B.X) - clearance > Math.Max(contour.A.X, contour.B.X)) continue;
                        // A 0.002 mm tolerance: clearance 0.2 requires 0.198.
                        double required = Math.Max(0, clearance - .002);
                        if (Crosses(support, contour) || Math.Min(Math.Min(D2(support.A, contour), D2(support.B, contour)), Math.Min(D2(contour.A, support), D2(contour.B, support))) < required * required)
                            return $"Schicht {layer + 1}: Stützbahn zu nahe an Modellkontur.";
                    }
                // Parity is final only after every candidate row was scanned.
                if (inside) return $"Schicht {layer + 1}: Stützbahn innerhalb des Modells.";
            }
        }
        return null;
    }
    // Verify the emitted support geometry against the material of the layer below.
    public static string? Validate(FdmLayer[] layers, PrintSettings s, CancellationToken ct = default)
    {
        float nozzle = (float)s.Nozzle;
        for (int i = 0; i < layers.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var supports = layers[i].Paths.Where(p => p.Kind == FdmPathKind.Support).ToArray();
            if (supports.Length == 0) continue;
            // With supports set to "Aus", any support path is an error.
            if (s.Supports == "Aus") return $"Schicht {i + 1}: unerwartete Stützbahnen.";
            // Taking one more than the cap detects overflow without listing everything.
            var supportSegments = SupportSegments(supports).Take(250001).ToArray();
            if (supportSegments.Length > 250000) return $"Schicht {i + 1}: Stützprüfung überschreitet das Bahnbudget.";
            if (supportSegments.Any(e => !float.IsFinite(e.A.X) || !float.IsFinite(e.A.Y) || !float.IsFinite(e.B.X) || !float.IsFinite(e.B.Y))) return $"Schicht {i + 1}: ungültige Stützbahn.";
            // The first layer rests on the bed, so its backing is not checked.
            if (i == 0) continue;
            // Backing is the previous layer's support plus, in "Automatisch" mode, its model
            // paths.
            var lower = SupportSegments(layers[i - 1].Paths.Where(p => p.Kind == FdmPathKind.Support
                || (s.Supports == "Automatisch" && p.Kind is FdmPathKind.Outer or FdmPathKind.Inner or FdmPathKind.Infill or FdmPathKind.Bottom or FdmPathKind.Top or FdmPathKind.Skin or FdmPathKind.Bridge))).Take(250001).ToArray();
            if (lower.Length > 250000) return $"Schicht {i + 1}: Stützprüfung überschreitet das Auflagerbudget.";
            var pieces = new System.Collections.Generic.List<LayerSegment>();
            foreach (var segment in lower)
            {
                ct.ThrowIfCancellationRequested();
                // Pieces are at most four nozzle widths long: 10 mm with a 0.4 mm nozzle gives
                // ceil(6.25) = 7 pieces.
                int steps = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(segment.A, segment.B) / (nozzle * 4)));
                // Checked before adding, so the piece total never exceeds 500,000.
                if (steps > 500_000 - pieces.Count) return $"Schicht {i + 1}: Stützprüfung überschreitet das Rasterbudget.";
                for (int step = 0; step < steps; step++) pieces.Add(new(Vector2.Lerp(segment.A, segment.B, (float)step / steps), Vector2.Lerp(segment.A, segment.B, (float)(step + 1) / steps)));
            }
            var backing = new TreeSupportFoundation.Backing(pieces, nozzle, s.HollowMode ? 0.52f : 0.43f);
            // A segment fails only when neither Covers nor AllowsChord accepts it.
            foreach (var path in supportSegments) { ct.ThrowIfCancellationRequested(); if (!backing.Covers([path], ct) && !backing.AllowsChord(path, ct)) return $"Schicht {i + 1}: Stützbahn ohne ausreichendes Auflager. Modell anders ausrichten oder Stützform ändern."; }
        }
        return null;
    }
    /// <summary>
    /// Lazily yields consecutive point pairs and skips repeated points, so the callers' Take caps
    /// stop enumeration early.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<LayerSegment> SupportSegments(System.Collections.Generic.IEnumerable<FdmPath> paths)
    { foreach (var p in paths) for (int i = 1; i < p.Points.Length; i++) if (p.Points[i - 1] != p.Points[i]) yield return new(p.Points[i - 1], p.Points[i]); }
}
