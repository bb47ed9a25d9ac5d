/*
 * Reads the loaded ACE units from a LAN printer. It logs in through NativeLanPrintClient.OpenBroker,
 * asks the multiColorBox section for its units and turns the first valid reply's
 * "multi_color_box" array into slots with AceSlots.Parse.
 */
using System.Net.Http;
using System.Text.Json;

namespace DorlaLix.Core;

public static class AceLanClient
{
    const string Root = "anycubic/anycubicCloud/v1/";

    static string Str(JsonElement j, string key) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number ? v.ToString() : "";

    public static async Task<AceSlot[]> Read(string ip, CancellationToken ct = default)
    {
        if (!LanDiscovery.Private(ip)) throw new ArgumentException("Nur lokale IPv4-Adresse.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        ct = timeout.Token;
        using var http = LanDiscovery.Client();
        var info = await LanDiscovery.Request(http, ip, "/info", HttpMethod.Get, ct);
        using var broker = await NativeLanPrintClient.OpenBroker(http, ip, info, ct);
        var ssl = broker.Ssl;
        string prefix = broker.Prefix;
        await AceMqtt.Publish(ssl, Root + $"web/printer/{broker.Mode}/{broker.Device}/multiColorBox",
            JsonSerializer.Serialize(new { type = "multiColorBox", action = "getInfo", timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), msgid = Guid.NewGuid().ToString(), data = (object?)null }), ct);
        // Other reports (status, temperatures) may arrive first; only a successful multiColorBox
        // reply with a unit list counts.
        while (true)
        {
            var p = await AceMqtt.Read(ssl, ct);
            if (p.Header >> 4 != 3) continue;
            var (topic, bytes) = AceMqtt.Payload(p);
            if (!topic.StartsWith(prefix, StringComparison.Ordinal)) continue;
            try
            {
                using var doc = JsonDocument.Parse(bytes);
                var m = doc.RootElement;
                string kind = Str(m, "type");
                if (kind.Length == 0) kind = topic[prefix.Length..].Split('/')[0];
                if (kind != "multiColorBox" || Str(m, "code") is not ("" or "0" or "200")) continue;
                var data = m.TryGetProperty("data", out var x) ? x : m;
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("multi_color_box", out var boxes) && boxes.ValueKind == JsonValueKind.Array)
                    return AceSlots.Parse(boxes.EnumerateArray());
            }
            catch (JsonException) { }
        }
    }
}
