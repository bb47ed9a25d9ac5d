/*
 * Checks a sliced FDM job against one fixed printer profile and writes it out as G-code. Validate
 * runs its checks in a fixed order and returns the first failing message, or null when the job
 * passes. Write calls Validate first and throws on any message, so it emits nothing for a rejected
 * job. Write then emits header comments, the expanded start code, per-layer temperature, fan and
 * acceleration changes, tool changes, travel moves with optional retraction and a first-layer Z
 * hop, and extrusion moves. Throughout, it carries the head position, Z, the active slot, the last
 * acceleration sent, the spiral flag and the extrusion rounding residual from one path to the
 * next.
 */
using System.Globalization;
using System.Numerics;

namespace DorlaLix.Core;

public static class FdmMachineWriter
{
    /// <summary>
    /// Only layer 0 uses this hop, through TravelHopForLayer.
    /// </summary>
    public const double TravelHopMm = 0.40;
    /// <summary>
    /// Requires the exact model string and exactly 420 × 420 × 500 mm, so any other profile fails
    /// Validate at its first check.
    /// </summary>
    public static bool Supports(PrinterProfile p) => p.Technology == PrintTechnology.Fdm &&
        p.Model == "Anycubic Kobra 3 Max" && p.Width == 420 && p.Depth == 420 && p.Height == 500;

    /// <summary>
    /// A null machineCode falls back to the profile's default code. Settings and profile checks run
    /// before the walk over every layer, path and point.
    /// </summary>
    public static string? Validate(FdmJob job, PrinterProfile profile, FdmMachineCode? machineCode = null)
    {
        PrintSettings s = job.Settings;
        if (!Supports(profile)) return "Maschinenprofil für den G-Code fehlt (derzeit Kobra 3 Max).";
        string? sv = s.Validate(); if (sv is not null) return sv;
        string? cv = FdmFlowCalibration.Validate(job); if (cv is not null) return cv;
        string? pv = profile.Validate(); if (pv is not null) return pv;
        if (s.TravelSpeed > profile.MaxSpeed) return "Leerfahrttempo überschreitet die Druckerprofilgrenze.";
        FdmMachineCode machine = machineCode ?? FdmMachineCode.Default(profile);
        string? codeError = machine.Validate(profile); if (codeError is not null) return codeError;
        bool ace = s.Feed == "ACE";
        // Multi-colour mode needs the "ACE" feed and more than one slot. A single slot prints as
        // one tool.
        int[] aceSlots = FdmAceTools.Slots(job);
        bool multiColor = ace && aceSlots.Length > 1;
        if (ace)
        {
            int aceToolCount = aceSlots.Length;
            // Up to 8 tools in slots 0–7, which matches the 64-entry flush matrix that Write
            // indexes as from × 8 + to.
            if (aceToolCount < 1 || aceToolCount > 8 ||
                aceSlots.Any(slot => slot < 0 || slot > 7)) return "ACE: mindestens ein Fach ist ungültig oder nicht zugeordnet.";
            string? aceCodeError = machine.ValidateAce(profile); if (aceCodeError is not null) return aceCodeError;
        }
        // Any warning with the blocking prefix stops the job. The reason is cut from the first
        // such warning followed by a space; without that space, the generic message is returned.
        if (!job.Complete || job.Layers.Length == 0 ||
            job.Warnings.Any(w => w.StartsWith("DRUCKSPERRE:", StringComparison.Ordinal)))
        { string? reason = job.Warnings.FirstOrDefault(w => w.StartsWith("DRUCKSPERRE: ", StringComparison.Ordinal)); return reason == null ? "Bahnplan unvollständig. Diagnose prüfen." : "Bahnplan unvollständig: " + reason["DRUCKSPERRE: ".Length..]; }
        if (s.HollowMode)
        {
            // Hollow mode only passes with automatic tree supports, infill fully off and a
            // verified support report.
            bool hollowSupportOk = s.Supports == "Automatisch" && s.SupportShape == "Baum" && !s.InfillEnabled && s.Infill == 0 && (job.SupportReport?.Verified ?? false);
            if (!hollowSupportOk) return "Hohlraum: geprüfte automatische Innen-/Außenstützplanung erforderlich. Bitte neu slicen.";
        }
        if (s.Supports != "Aus" && (job.SupportReport is null || !job.SupportReport.Verified))
            return "Stützbahnen wurden noch nicht erfolgreich geprüft. Bitte neu slicen und Geometriehinweise beachten.";
        if (multiColor)
        {
            if (s.VaseMode || job.Calibration is not null) return "Mehrfarbdruck nicht mit Vasenmodus oder Kalibrierung kombinieren.";
            // Every tower change must include a purge. The report needs 64 finite flush volumes in
            // 0–5000, a positive purge volume and a non-negative remainder.
            if (job.TowerReport is not { } towerReport || towerReport.Changes <= 0 || towerReport.Changes != towerReport.ChangesWithTowerPurge ||
                towerReport.FlushVolumes is not { Length: 64 } || towerReport.FlushVolumes.Any(v => !double.IsFinite(v) || v < 0 || v > 5000) ||
                !double.IsFinite(towerReport.PurgeMm3) || towerReport.PurgeMm3 <= 0 ||
                !double.IsFinite(towerReport.RemainingPurgeMm3) || towerReport.RemainingPurgeMm3 < 0)
                return "ACE-Mehrfarbdruck benötigt einen vollständigen Reinigungsturm. Automatisch oder Ein wählen und neu slicen.";
            if (machine.IsCustom(profile)) return "Mehrfarbtest benötigt den Standard-Start-/Endcode. Eigene Vorlagen vorerst nicht verwenden.";
        }
        // toolSlot follows slot changes path by path, in the same way Write does. woven counts the
        // changes for the final comparison with the tower report.
        int toolSlot = ace && aceSlots.Length != 0 ? aceSlots[0] : -1;
        int woven = 0;

        if (s.NozzleTemp > 260) return "Maschinenprofil: maximal 260 °C, wie im Original-LAN-Profil.";
        FdmBridgeReport? br = job.BridgeReport;
        if (br is not null && br.IncompleteLayers > 0) return "Brückenprüfung nicht vollständig.";
        // prevZ is the top of the previous layer and starts at the bed. The nozzle radius is the
        // minimum distance kept from each bed edge.
        double prevZ = 0, nozzleRadius = s.Nozzle * .5;
        // start and startZ hold the end of the last spiral path, so the next spiral must begin
        // exactly there.
        Vector2? start = null; double startZ = 0;
        for (int a = 0; a < job.Layers.Length; a++)
        {
            FdmLayer l = job.Layers[a];
            // Each layer must sit exactly its own height above the previous one, within 0.0001.
            // For example, a previous Z of 0.2 and a height of 0.2 require Z 0.4. The height may
            // not exceed the configured layer height.
            if (!double.IsFinite(l.Z) || !double.IsFinite(l.Height) || l.Z <= prevZ || l.Z > profile.Height || l.Height <= 0 ||
                l.Height > s.Layer + .0001 || Math.Abs(l.Z - prevZ - l.Height) > .0001 || l.Paths.Length == 0)
                return $"Schicht {a + 1}: leere oder ungültige Z-Schicht.";
            if (l.PlannedFanPercent < 0 || l.PlannedFanPercent > 100 || l.PlannedNozzleTemp < 150 || l.PlannedNozzleTemp > 260)
                return $"Schicht {a + 1}: ungültige Temperatur/Lüfter.";
            for (int k = 0; k < l.Paths.Length; k++)
            {
                FdmPath p = l.Paths[k];
                // Support paths need supports on and verified. Tower kinds only appear in
                // multi-colour mode. Slots must be listed ACE slots, or negative without ACE. Each
                // path needs one speed per segment.
                if (
                    !Enum.IsDefined(p.Kind) ||
                    ((p.Kind == FdmPathKind.Support) && (s.Supports == "Aus" || job.SupportReport is not { Verified: true }))
                    || (!multiColor && p.Kind is FdmPathKind.Tower or FdmPathKind.TowerPurge)
                    || (ace ? !aceSlots.Contains(p.Slot) : p.Slot >= 0)
                    || p.Points.Length < 2
                    || p.SegmentSpeeds?.Length != p.Points.Length - 1
                ) return $"Schicht {a + 1}: nicht freigegebener Bahntyp oder fehlendes Tempoprofil.";
                // Bridges are refused on the first layer. Every segment must be flagged as
                // supported, and a bridge report must exist.
                if (p.Kind == FdmPathKind.Bridge && (!s.EmptyInteriorBridges
                    || a == 0
                    || p.BridgeSegments?.Length != p.Points.Length - 1
                    || p.BridgeSegments.Any(b => !b)
                    || job.BridgeReport is null))
                    return $"Schicht {a + 1}: Innenbrücke ohne vollständige Auflagerprüfung.";
                // A slot change is only accepted on a tower-purge path. That path must leave 2 mm
                // below the height limit for Write's lift, be at least the minimum prime length,
                // and be followed by a model path of the new slot.
                if (multiColor && p.Slot != toolSlot)
                {
                    bool wipe = p.Kind == FdmPathKind.TowerPurge && l.Z + 2 <= profile.Height
                        && FdmSkinMinimum.Length(p) >= FdmTowerPlanner.MinimumPrimeLength(s) - 0.001
                        && FollowingModel(l.Paths, k, p.Slot);
                    if (!wipe) return $"Schicht {a + 1}: Farbwechsel ohne Turmspülung oder Z-Sicherheitsabstand.";
                    toolSlot = p.Slot;
                    woven++;
                }
                else if (p.Kind == FdmPathKind.TowerPurge) return $"Schicht {a + 1}: Turmspülung ohne passenden Farbwechsel.";
                // A nonzero Width marks a narrow-extrusion override. It is allowed only on open
                // external paths, from 0.65 × nozzle up to the nozzle, and never below the layer
                // height. With a 0.4 nozzle that is 0.26–0.4 mm. It is barred in vase mode and
                // calibration.
                if (!double.IsFinite(p.Width) || p.Width < 0 ||
                    (p.Width > 0 && (p.Kind != FdmPathKind.Outer || p.Points[0] == p.Points[^1] ||
                      p.Width < s.Nozzle * .65 - 0.000001 || p.Width > s.Nozzle || p.Width < l.Height || s.VaseMode || job.Calibration is not null)))
                    return $"Schicht {a + 1}: unzulässige schmale Extrusionsbreite.";
                float[]? pz = p.PointZ;
                if (pz is not null)
                {
                    // Per-point Z is only allowed on vase mode's single external path per layer,
                    // rising from the previous layer top to this layer's Z. It must continue from
                    // the last spiral's end in both XY and Z.
                    bool firstOutsideVase = s.VaseMode && p.Kind == FdmPathKind.Outer && l.Paths.Length == 1 && pz.Length == p.Points.Length
                        && Math.Abs(pz[0] - prevZ) <= .0001 && Math.Abs(pz[^1] - l.Z) <= .0001;
                    if (!firstOutsideVase || (start is { } previousSpiral && (Vector2.Distance(previousSpiral, p.Points[0]) > .0001
                        || Math.Abs(startZ - pz[0]) > .0001))) return $"Schicht {a + 1}: unterbrochene Spirale.";
                }
                else if (start is not null) return "Nichtspiralige Bahn nach Spiralbeginn.";
                bool moved = false;
                for (int i = 0; i < p.Points.Length; i++)
                {
                    Vector2 q = p.Points[i];
                    if (!float.IsFinite(q.X) || !float.IsFinite(q.Y) || q.X < nozzleRadius - 0.0001 || q.Y < nozzleRadius - 0.0001 ||
                        q.X > profile.Width - nozzleRadius + 0.0001 || q.Y > profile.Depth - nozzleRadius + 0.0001)
                        return $"Schicht {a + 1}: Bahn zu nahe am Druckbettrand.";
                    if (a == 0 && i > 0)
                    {
                        Vector2 prev = p.Points[i - 1];
                        // The test checks whether the segment's bounding box overlaps the band
                        // X 10–110 around Y 2, widened by the nozzle.
                        double loY = Math.Min(prev.Y, q.Y), hiY = Math.Max(prev.Y, q.Y), hiX = Math.Max(prev.X, q.X), loX = Math.Min(prev.X, q.X);
                        if (loY < 2 + 2 * s.Nozzle && hiY > 2 - 2 * s.Nozzle && hiX > 10 - s.Nozzle && loX < 110 + s.Nozzle)
                            return "Erste Schicht kollidiert möglicherweise mit der 100-mm-Spüllinie (X10–110, Y=2). Modell weiter nach innen verschieben.";
                    }
                    // Spiral Z must stay between the previous layer top and this layer's Z, and
                    // must never decrease along the path.
                    if (pz is not null && (!float.IsFinite(pz[i]) || pz[i] < prevZ - .0001 || pz[i] > l.Z + .0001 || i > 0 && pz[i] < pz[i - 1]))
                        return "Ungültige Spiralhöhe.";
                    if (i == 0) continue;
                    // Write skips segments of zero length, so a Z step on one of them would be
                    // lost; a spiral therefore may not carry one.
                    if (Vector2.Distance(p.Points[i - 1], q) < 1e-8)
                    {
                        if (pz is not null && pz[i] != pz[i - 1])
                            return "Spirale enthält reine Z-Bewegung.";
                        continue;
                    }
                    moved = true;
                    // Speed must be positive and at most the lower of 600 and the profile maximum,
                    // with a 0.001 tolerance.
                    double spd = p.SegmentSpeeds[i - 1]; if (!double.IsFinite(spd) || spd <= 0 || spd > Math.Min(600, profile.MaxSpeed) + .001) return $"Schicht {a + 1}: ungültiger Vorschub.";
                }
                // A path whose points all coincide extrudes nothing and is rejected.
                if (!moved) return $"Schicht {a + 1}: leere Extrusionsbahn.";
                if (pz is not null) { start = p.Points[^1]; startZ = pz[^1]; }
            }
            prevZ = l.Z;
        }
        if (s.Supports != "Aus")
        {
            string? support = FdmSupportAudit.Validate(job.Layers, s);
            if (support is not null) return support;
        }
        if (multiColor && woven != job.TowerReport!.Changes) return "ACE-Wechselzahl stimmt nicht mit dem Reinigungsturm überein.";
        if (s.VaseMode && start is null) return "Vasenmodus ohne Spirale.";
        return null;
    }

    /// <summary>
    /// Scans forward past Tower paths of the same slot. It returns true at the first non-tower path
    /// of that slot, and false on another slot, a second purge or the end of the layer.
    /// </summary>
    private static bool FollowingModel(FdmPath[] paths, int index, int slot)
    {
        for (int i = index + 1; i < paths.Length; i++) { if (paths[i].Slot != slot || paths[i].Kind == FdmPathKind.TowerPurge) return false; if (paths[i].Kind != FdmPathKind.Tower) return true; }
        return false;
    }

    public static double TravelHopForLayer(int layerIndex) => layerIndex == 0 ? TravelHopMm : 0;
    /// <summary>
    /// Example: on layer 0 with z 0.2 going to 0.2, the result is 0.6 unless the height limit is
    /// lower.
    /// </summary>
    public static double TravelHeight(double previousZ, double nextZ, double maxZ, int layerIndex = 0) =>
        Math.Min(maxZ, Math.Max(previousZ, nextZ) + TravelHopForLayer(layerIndex));
    /// <summary>
    /// Takes the lower of the planned segment speed and the calibration limit for this layer and
    /// kind. It then caps first-layer and narrow paths at 45 and support at 60. For example, a
    /// planned 120 on layer 0 becomes 45.
    /// </summary>
    public static double CommandSpeed(FdmJob job, int layer, FdmPath path, int segment)
    {
        double s = Math.Min(path.SegmentSpeeds![segment], FdmFlowCalibration.SpeedLimit(job, layer, path.Kind));
        if (layer == 0 || path.Width > 0) s = Math.Min(s, 45);
        if (path.Kind == FdmPathKind.Support) s = Math.Min(s, 60);
        return s;
    }

    /// <summary>
    /// Falls back to 13 when the setting is zero or negative.
    /// </summary>
    public static double FlowLimit(PrintSettings s) => s.MaxVolumetricFlow > 0 ? s.MaxVolumetricFlow : 13;

    public static void Write(TextWriter writer, FdmJob job, PrinterProfile profile, CancellationToken ct = default,
        FdmMachineCode? machineCode = null)
    {
        // Invariant culture with at most six decimals, so numbers always use a decimal point and
        // carry no trailing zeros.
        static string F(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

        string? v = Validate(job, profile, machineCode); if (v is not null) throw new InvalidOperationException(v);
        PrintSettings s = job.Settings;
        (string start, string end, bool customStart, bool customEnd, double prime, double startTime) =
            (machineCode ?? FdmMachineCode.Default(profile)).Expand(job, profile);
        int[] aceSlots = FdmAceTools.Slots(job);
        bool multiColor = s.Feed == "ACE" && aceSlots.Length > 1;
        int toolSlot = aceSlots.Length != 0 ? aceSlots[0] : -1;
        // Caches the last M204 value so SetAcceleration only writes on a change. Setting it to -1
        // forces the next call to write.
        int currentAcceleration = -1;
        Action<string> W = writer.WriteLine;
        Action<int> SetAcceleration = value =>
        {
            if (value == currentAcceleration) return;
            W($"M204 S{value}"); currentAcceleration = value;
        };
        W(s.Feed == "ACE" ? (multiColor ? $"; DorlaLix 2.0 Native - Kobra 3 Max - {aceSlots.Length} ACE TOOLS" : "; DorlaLix 2.0 Native - Kobra 3 Max - SINGLE ACE TOOL T0") : "; DorlaLix 2.0 Native - Kobra 3 Max - DIRECT SPOOL");
        W(s.Feed == "ACE" ? "; T0..T7 are logical tools; physical ACE slots are set by LAN ams_box_mapping." : "; Experimental machine G-code; supervise first test. No ACE.");
        W($"; Speed mode: {s.SpeedMode}; requested mm/s: {s.Speed}; flow limit mm3/s: {F(FlowLimit(s))}; layer mm: {F(s.Layer)}; nozzle mm: {F(s.Nozzle)}; travel mm/s: {s.TravelSpeed}; acceleration mm/s2: {FdmSpeedPlanner.Acceleration(s)}; lateral limit mm/s2: {F(FdmSpeedPlanner.LateralAcceleration(s))}");
        W($"; First layer requested mm/s: {s.InitialLayerSpeed}; first layer acceleration mm/s2: {FdmSpeedPlanner.PrintAcceleration(s, 0)}; travel acceleration mm/s2: {FdmSpeedPlanner.TravelAcceleration(s)}");
        W($"; Kobra interior acceleration mm/s2: {Math.Max(FdmSpeedPlanner.Acceleration(s), s.KobraInteriorAcceleration)}; ordinary first-layer/roof/bridge/support acceleration unchanged");
        W("; XY travel clearance: " + F(TravelHopMm) + " mm first layer only (limited by Z max)");
        W("; Nominal path filament mm: " + F(job.FilamentMm) + "; motion estimate s: " + F(job.MotionSeconds));
        if (!customStart) W("; Prime filament mm: " + F(prime));
        else W("; Custom start code: additional filament and movements not estimated.");
        // Prefix arrays: entry i is the total before layer i, and the last entry is the job total.
        // A layer's own share is therefore [i+1] − [i].
        double[] estimatedMotionPrefix = FdmPrintTimeEstimate.CumulativeEstimatedMotion(job, profile);
        W("; estimated motion s: " + F(estimatedMotionPrefix[^1]));
        var timeCalibration = FdmKobraTimeCalibration.Totals(job);
        double timeCalibrationScale = FdmKobraTimeCalibration.Scale(job);
        W($"; DorlaLix 0.25g ETA calibration only: weight {F(timeCalibrationScale)}; kinematic extra s: {F(timeCalibration.Extra)}; complexity extra s: {F(timeCalibration.Command)}; skin extra s: {F(timeCalibration.Skin)}; regular retract extra s: {F(timeCalibration.Retract)}");
        int[] changePrefix = FdmPrintTimeEstimate.CumulativeChanges(job);
        double changeAllowance = FdmPrintTimeEstimate.AllowancePerChange(job, profile);
        // For example, 3600 s of motion plus 10 changes × 75 s gives 4350 s.
        double finalEstimate = estimatedMotionPrefix[^1] + changePrefix[^1] * changeAllowance;
        if (changeAllowance > 0 && changePrefix[^1] > 0) W("; Estimated ACE overhead: " + F(changeAllowance) + " s/change (provisional; excludes heating/setup)");
        W(FdmPrintTimeEstimate.ProgressCommand(0, finalEstimate));
        W("; BEGIN START G-CODE"); W(start); W("; END START G-CODE");
        double z = startTime;
        // This position matches the end of the X10–110, Y2 band checked in Validate.
        Vector2 current = new(110, 2);
        // After a custom start, the writer restores units, absolute positioning and relative
        // extrusion, resets E, and waits for both temperatures. It then reaches the first point
        // through a 2 mm lift.
        if (customStart)
        {
            FdmLayer first = job.Layers[0]; Vector2 firstPos = first.Paths[0].Points[0]; double firstZ = first.Z;
            W("; DorlaLix: restore planner modes after custom start");
            W("G21"); W("G90"); W("M83"); W("G92 E0"); W($"M190 S{s.BedTemp}");
            W($"M109 S{first.PlannedNozzleTemp}"); W("M204 S500");
            z = Math.Min(profile.Height, firstZ + 2);
            W("G0 Z" + F(z) + " F600"); W($"G0 X{F(firstPos.X)} Y{F(firstPos.Y)} F{s.TravelSpeed * 60}");
            W("G0 Z" + F(firstZ) + " F600"); current = firstPos; z = firstZ;
        }
        // Because currentTemp starts at the first layer's plan, layer 0 emits no M109. fan at -1
        // forces a fan command on layer 0. spiral tells whether the previous path was a spiral.
        int currentTemp = job.Layers[0].PlannedNozzleTemp; int fan = -1; bool spiral = false;
        // The writer assumes the start code leaves 500 active; the custom branch sends M204 S500
        // explicitly.
        currentAcceleration = 500;
        double extrusion = 0;
        for (int i = 0; i < job.Layers.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            FdmLayer l = job.Layers[i]; W($";LAYER:{i}"); W(";Z:" + F(l.Z));
            W($"; DorlaLix estimated layer motion s: {F(estimatedMotionPrefix[i + 1] - estimatedMotionPrefix[i])}; cumulative motion s: {F(estimatedMotionPrefix[i + 1])}; cumulative ACE changes: {changePrefix[i + 1]}; cumulative estimated print s: {F(estimatedMotionPrefix[i + 1] + changePrefix[i + 1] * changeAllowance)}");
            if (job.MotionReport is { } motionReport && motionReport.Layers.Length == job.Layers.Length)
            {
                var layerAllowance = FdmKobraTimeCalibration.LayerExtras(
                    job, motionReport.Layers[i], i, timeCalibrationScale);
                W($"; DorlaLix ETA layer allowance s: kinematic {F(layerAllowance.Extra)}; complexity {F(layerAllowance.Command)}; skin {F(layerAllowance.Skin)}; regular retract {F(layerAllowance.Retract)}");
            }
            // Layer 0's progress was already written before the start code.
            if (i > 0) W(FdmPrintTimeEstimate.ProgressCommand(estimatedMotionPrefix[i] + changePrefix[i] * changeAllowance, finalEstimate));
            if (l.CalibrationStage >= 0) W($";CALIBRATION_STAGE:{l.CalibrationStage + 1}");
            if (job.Calibration is { IsFlow: true }) W(";CALIBRATION_FLOW_MM3_S:" + F(FdmFlowCalibration.Limit(job, i, FdmPathKind.Outer)));
            bool tw = currentTemp != l.PlannedNozzleTemp;
            // M400 drains queued moves before waiting on the new temperature.
            if (tw) { W("M400"); currentTemp = l.PlannedNozzleTemp; W($"M109 S{currentTemp}"); }
            // Percent maps to 0–255. For example, 50 % gives 127.5, which Math.Round's default
            // to-even rule makes 128.
            if (fan != l.PlannedFanPercent) { fan = l.PlannedFanPercent; W(fan == 0 ? "M107" : $"M106 S{(int)Math.Round(fan * 255 / 100.0)}"); }
            // From layer 1 on, the normal print acceleration replaces the first-layer value.
            if (i == 1) SetAcceleration(FdmSpeedPlanner.PrintAcceleration(s, i));
            foreach (FdmPath p in l.Paths)
            {
                ct.ThrowIfCancellationRequested();
                Vector2 next = p.Points[0]; double nextZ = p.PointZ?[0] ?? l.Z;
                int printAcceleration = FdmSpeedPlanner.PrintAcceleration(s, i);
                int arcAcceleration = FdmSpeedPlanner.PrintAcceleration(s, i, p);
                // A tool change retracts and lifts 2 mm above the next start, then sends the tool
                // command between the flush markers. It then restores modes, temperature (waiting
                // only if this layer changed it) and fan, travels back, lowers and unretracts.
                if (multiColor && p.Slot != toolSlot)
                {
                    double retainedZ = nextZ + 2;
                    double purgeRetract = s.RetractLengthTenths / 10.0;
                    SetAcceleration(printAcceleration);
                    if (purgeRetract > 0) W($"G1 E-{F(purgeRetract)} F{s.RetractSpeed * 60}");
                    W("G0 Z" + F(retainedZ) + " F600"); W("M400");
                    // Tool numbers are positions in aceSlots, while the matrix uses raw slots. For
                    // example, slot 2 to slot 5 reads entry 21.
                    W($"; DorlaLix ACE change: T{Array.IndexOf(aceSlots, toolSlot)} -> T{Array.IndexOf(aceSlots, p.Slot)}; matrix requested mm3: {F(job.TowerReport!.FlushVolumes![toolSlot * 8 + p.Slot])}");
                    W("; ACE station motion and flush are controlled by printer firmware");
                    W("; FLUSH_START");
                    W($"T{Array.IndexOf(aceSlots, p.Slot)}");
                    W("; FLUSH_END");
                    W("M400"); W("G21"); W("G90"); W("M83"); W("G92 E0");
                    W(tw ? $"M109 S{currentTemp}" : $"M104 S{currentTemp}");
                    W(fan == 0 ? "M107" : $"M106 S{(int)Math.Round(fan * 255 / 100.0)}");
                    currentAcceleration = -1; // firmware purge may alter planner state
                    SetAcceleration(FdmSpeedPlanner.TravelAcceleration(s));
                    W("G0 Z" + F(retainedZ) + " F600");
                    W($"; ACE return travel: {s.TravelSpeed} mm/s");
                    W($"G0 X{F(next.X)} Y{F(next.Y)} F{s.TravelSpeed * 60}");
                    W("G0 Z" + F(nextZ) + " F600");
                    SetAcceleration(printAcceleration);
                    if (purgeRetract > 0) W($"G1 E{F(purgeRetract)} F{s.RetractSpeed * 60}");
                    current = next;
                    z = nextZ; toolSlot = p.Slot;
                }
                W($";TYPE:{p.Kind}");
                if (p.Width > 0) W("; WIDTH:" + F(p.Width));
                double d = Vector2.Distance(current, next);
                double retract = s.RetractLengthTenths / 10.0;
                bool beforeInitialXy = !spiral;
                // Retraction only happens before a non-spiral path whose travel is at least the
                // minimum travel distance.
                bool retractInInitialXy = beforeInitialXy && retract > 0 && d >= s.RetractMinTravel;
                if (retractInInitialXy) { SetAcceleration(printAcceleration); W($"G1 E-{F(retract)} F{s.RetractSpeed * 60}"); }
                if (!spiral)
                {
                    if (d > .000001)
                    {
                        double hopZ = TravelHeight(z, nextZ, profile.Height, i);
                        if (hopZ > z + .000001) { SetAcceleration(printAcceleration); W("G0 Z" + F(hopZ) + " F600"); }
                        // On later layers the travel acceleration stays set until the path's own
                        // acceleration is applied below; layer 0 switches back to print
                        // acceleration right after the XY move.
                        SetAcceleration(FdmSpeedPlanner.TravelAcceleration(s, i, p, d, retractInInitialXy));
                        W($"G0 X{F(next.X)} Y{F(next.Y)} F{s.TravelSpeed * 60}");
                        if (i == 0) SetAcceleration(printAcceleration);
                        if (hopZ > nextZ + .000001) W("G0 Z" + F(nextZ) + " F600");
                    }
                    else if (Math.Abs(nextZ - z) > .000001) { SetAcceleration(printAcceleration); W("G0 Z" + F(nextZ) + " F600"); }
                    if (retractInInitialXy) { SetAcceleration(printAcceleration); W($"G1 E{F(retract)} F{s.RetractSpeed * 60}"); }
                }
                SetAcceleration(arcAcceleration);
                current = next; z = nextZ; string? lastSpeed = null;
                for (int k = 1; k < p.Points.Length; k++)
                {
                    Vector2 q = p.Points[k]; double qz = p.PointZ?[k] ?? l.Z;
                    double mm = Vector2.Distance(current, q);
                    if (mm < 1e-8) continue;
                    // raw includes the residual carried from earlier segments. After rounding to
                    // six decimals, the remainder is carried on, so the sum of emitted E values
                    // tracks the exact total. For example, 0.0123456789 is emitted as 0.012346.
                    double raw = FdmSliceJob.Extrusion(mm, l.Height, s, p.Width) + extrusion;
                    double e = Math.Round(raw, 6); extrusion = raw - e;
                    string speed = F(CommandSpeed(job, i, p, k - 1) * 60);
                    // Z is only written for spiral paths, and F only when the speed text changes.
                    W("G1 X" + F(q.X) + " Y" + F(q.Y) + (p.PointZ is null ? "" : " Z" + F(qz)) + " E" + F(Math.Max(0, e)) + (speed == lastSpeed ? "" : " F" + speed));
                    lastSpeed = speed; current = q; z = qz;
                }
                // After a spiral, the next path skips travel and retraction; Validate guarantees
                // it starts exactly where this one ended.
                spiral = p.PointZ is not null;
            }
        }
        W("; BEGIN END G-CODE"); W(end);
        // Final progress command, at 100 % of the estimate, with the finished flag set.
        W(FdmPrintTimeEstimate.ProgressCommand(finalEstimate, finalEstimate, true));
        W("; END DorlaLix");
    }
}
