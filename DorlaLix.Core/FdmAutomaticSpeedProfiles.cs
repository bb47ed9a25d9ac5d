/*
 * Builds print settings in two passes: Targets maps the speed mode to fixed speed, travel,
 * acceleration and corner values capped by the machine maximum, and Apply then lowers them with
 * every valid calibrated profile and an optional machine motion profile. Apply also derives the
 * volumetric flow cap and, only on request, a separate interior acceleration that is kept only
 * when it exceeds the fast acceleration.
 */
namespace DorlaLix.Core;

/// <summary>
/// Derives print settings from the speed mode, limited by calibrated
/// performance profiles and the machine's motion limits.
/// </summary>
public static class FdmAutomaticSpeedProfiles
{
    /// <summary>Factory printing-speed targets clamped to the machine maximum.</summary>
    public static PrintSettings Targets(PrintSettings settings, int machineMax)
    {
        // Only speed and travel are capped by this value, while acceleration and corner percent
        // keep the mode's figures. Example: "Hochgeschwindigkeit" with machineMax 500 yields speed
        // 500 and travel 400.
        int machine = Math.Clamp(machineMax, 50, 600);
        (int speed, int travel, int acceleration, int corner) = settings.SpeedMode switch
        {
            "Qualität" => (200, 200, 2000, 40),
            "Standard" => (300, 300, 3000, 50),
            "Hochgeschwindigkeit" => (600, 400, 4000, 60),
            _ => throw new ArgumentException("Ungültiger Druckmodus.")
        };
        return settings with
        {
            Speed = Math.Min(speed, machine), TravelSpeed = Math.Min(travel, machine),
            FastAcceleration = acceleration, FastCornerPercent = corner,
            KobraInteriorAcceleration = 0
        };
    }

    public static PrintSettings Apply(
        PrintSettings raw,
        int machineMax,
        IEnumerable<FdmPerformanceProfile> profiles,
        FdmMachineMotionProfile? machine = null,
        bool scaleFlow = true,
        bool useKobraReferenceMotion = false)
    {
        PrintSettings target = Targets(raw, machineMax);
        FdmPerformanceProfile[] source = profiles.ToArray();
        // An empty sequence becomes one null entry so that Min below still yields the fallback;
        // OfType drops that null in the later loops.
        if (source.Length == 0) source = new FdmPerformanceProfile[1];
        int fallback = raw.MaxVolumetricFlow > 0 ? raw.MaxVolumetricFlow : 13;
        int flow = source.Min(p => (p is not null && p.Flow > 0 && p.Valid() ? p.Flow : fallback));
        if (raw.MaxVolumetricFlow > 0) flow = Math.Min(flow, raw.MaxVolumetricFlow);
        if (scaleFlow)
        {
            int pressure = raw.SpeedMode switch
            {
                "Qualität" => 70,
                "Standard" => 85,
                _ => 100
            };
            // Integer percentage scaling truncates: flow 13 in "Qualität" gives 910 / 100 = 9, and
            // in "Standard" it gives 11; Max keeps the result at least 1.
            flow = Math.Max(1, flow * pressure / 100);
        }
        foreach (FdmPerformanceProfile p in source.OfType<FdmPerformanceProfile>().Where(p => p.Valid() && p.Speed >= 50))
        {
            target = target with
            {
                Speed = Math.Min(target.Speed, p.Speed),
                TravelSpeed = Math.Min(target.TravelSpeed, p.Travel),
                FastAcceleration = Math.Min(target.FastAcceleration, p.Acceleration),
                FastCornerPercent = Math.Min(target.FastCornerPercent, p.CornerPercent)
            };
        }
        if (machine is not null && machine.Valid())
            target = target with
            {
                Speed = Math.Min(target.Speed, machine.Speed),
                TravelSpeed = Math.Min(target.TravelSpeed, machine.Travel),
                FastAcceleration = Math.Min(target.FastAcceleration, machine.Acceleration),
                FastCornerPercent = Math.Min(target.FastCornerPercent, machine.CornerPercent)
            };
        // Interior acceleration is requested only together with flow scaling and outside vase,
        // hollow and "Qualität" modes, with 5000 as the starting ceiling.
        int interior = useKobraReferenceMotion && scaleFlow && !raw.VaseMode &&
            !raw.HollowMode && raw.SpeedMode != "Qualität" ? 5000 : 0;
        if (interior > 0)
        {
            foreach (FdmPerformanceProfile p in source.OfType<FdmPerformanceProfile>().Where(p => p.Valid() && p.Speed >= 50))
                interior = Math.Min(interior, p.Acceleration);
            if (machine is not null && machine.Valid()) interior = Math.Min(interior, machine.Acceleration);
            // Example: "Standard" targets 3000; a profile acceleration of 4500 keeps interior at
            // 4500, but 2500 lowers both values to 2500, so interior becomes 0.
            if (interior <= target.FastAcceleration) interior = 0;
        }
        return target with { MaxVolumetricFlow = flow, KobraInteriorAcceleration = interior };
    }
}
