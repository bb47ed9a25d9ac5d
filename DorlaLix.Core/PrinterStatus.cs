/*
 * Immutable snapshot of one printer report; PrinterLayerRate reads only State, Filename,
 * CurrentLayer and LastStatus from it.
 */
using System;

namespace DorlaLix.Core {
    public sealed record PrinterStatus(
        string State,
        string Filename,
        double? Progress,
        double? CurrentLayer,
        double? TotalLayers,
        double? RemainingMinutes,
        double? ElapsedMinutes,
        double? Nozzle,
        double? NozzleTarget,
        double? Bed,
        double? BedTarget,
        DateTimeOffset? LastStatus,
        DateTimeOffset? LastTemperature,
        string Notice) {
        /// <summary>
        /// These init-only members are set by object initializers or with-expressions, so they stay
        /// out of the positional constructor and deconstruction.
        /// </summary>
        public int? FirmwareSpeedMode { get; init; }
        public double? FirmwareSpeedPercent { get; init; }
        public DateTimeOffset? LastFirmwareSpeed { get; init; }
        public DateTimeOffset? LastFirmwareSpeedReadback { get; init; }
        public string TaskId { get; init; }
        public DateTimeOffset? LastJobIdentity { get; init; }
    }
}
