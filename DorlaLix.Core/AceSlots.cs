/*
 * Turns printer status JSON for up to two feeder units into slot records ordered by global index.
 * Each unit gets an id, either from its "id" property or from its position. Ids must be distinct.
 * Slot numbers are either already global across units or local 0–3, offset by four per unit. RGB
 * triples are packed into 24 bits, and the material defaults to PLA.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DorlaLix.Core;

public sealed record AceSlot(int Index, uint? Color, string Material, bool Loaded);

public static class AceSlots
{
    public static AceSlot[] Parse(IEnumerable<JsonElement> boxes)
    {
        // A unit without "id" takes its enumeration position; int.Parse throws on a non-integer
        // id.
        var assigned = boxes.Select((b, i) => (Id: b.TryGetProperty("id", out var id) ? int.Parse(id.ToString()) : i, Box: b)).OrderBy(x => x.Id).ToArray();
        if (assigned.Select(x => x.Id).Distinct().Count() != assigned.Length || assigned.Length > 2) throw new InvalidDataException("Ungültige ACE-Gerätezuordnung.");
        var result = new List<AceSlot>();
        // If any slot index is 4 or more, every index is treated as already global.
        bool flat = assigned.Any(x => x.Box.TryGetProperty("slots", out var r) && r.EnumerateArray().Any(v =>
            v.TryGetProperty("index", out var i) && i.TryGetInt32(out var n) && n >= 4));
        for (int bi = 0; bi < assigned.Length; bi++)
        {
            var (deviceId, box) = assigned[bi];
            // If all ids are 0 or 1, the id picks the block of four; otherwise sorted position
            // does, so ids 3 and 7 become blocks 0 and 1.
            int boxIndex = assigned.All(x => x.Id is 0 or 1) ? deviceId : bi;
            if (!box.TryGetProperty("slots", out var slots)) continue;
            foreach (var s in slots.EnumerateArray())
            {
                if (!s.TryGetProperty("index", out var si) || !si.TryGetInt32(out var local) || local < 0) continue;
                // Example: boxIndex 1 and local 2 give index 6.
                int index = flat ? local : boxIndex * 4 + local;
                if (index >= 8 || (!flat && local > 3) || result.Any(v => v.Index == index)) throw new InvalidDataException("Ungültige oder doppelte ACE-Fachnummer.");
                uint? color = null;
                if (s.TryGetProperty("color", out var c) && c.ValueKind == JsonValueKind.Array && c.GetArrayLength() >= 3)
                {
                    var channels = c.EnumerateArray().Take(3).ToArray();
                    // Example: [255,128,0] packs to 0xFF8000.
                    if (channels.All(v => v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n is >= 0 and <= 255))
                        color = (uint)((channels[0].GetInt32() << 16) | (channels[1].GetInt32() << 8) | channels[2].GetInt32());
                }
                // In the flat layout, a loaded_slot of 1 also marks local slot 5.
                bool loaded = box.TryGetProperty("loaded_slot", out var ls) && ls.TryGetInt32(out var loadedSlot) && (loadedSlot == local || (flat && local >= 4 && loadedSlot == local % 4));
                result.Add(new AceSlot(index, color, s.TryGetProperty("type", out var m) ? m.ToString() : "PLA", loaded));
            }
        }
        return result.OrderBy(x => x.Index).ToArray();
    }
}
