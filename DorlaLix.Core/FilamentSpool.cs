/*
 * Records a spool's filament and weight, and which printer slot holds which spool by Id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorlaLix.Core;

public sealed record FilamentSpool(Guid Id, string Name, string Material, uint Color, double NominalGrams, double RemainingGrams, double Density)
{
    /// <summary>
    /// Derived display text, left out of JSON.
    /// </summary>
    [JsonIgnore] public string Label => $"{Name} · {Material} · {RemainingGrams:F1} g · #{Color:X6}";
}

public sealed record FilamentMount(string PrinterKey, int Slot, Guid SpoolId);
