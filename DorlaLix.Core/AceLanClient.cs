/*
 * Reads the loaded ACE units from a LAN printer. It logs in as NativeLanPrintClient and
 * PrinterMonitorClient do (GET /info, signed control request, AES-encrypted broker details, MQTT
 * over TLS with the printer's client certificate), asks the multiColorBox section for its units
 * and turns the first valid reply's "multi_color_box" array into slots with AceSlots.Parse.
 */
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace DorlaLix.Core;

public static class AceLanClient
{
    const string Root = "anycubic/anycubicCloud/v1/";

    static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    static string Str(JsonElement j, string key) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number ? v.ToString() : "";

    public static async Task<AceSlot[]> Read(string ip, CancellationToken ct = default)
    {
        if (!LanDiscovery.Private(ip)) throw new ArgumentException("Nur lokale IPv4-Adresse.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        ct = timeout.Token;
        using var http = LanDiscovery.Client();
        var info = await LanDiscovery.Request(http, ip, "/info", HttpMethod.Get, ct);
        string token = Str(info, "token");
        if (token.Length < 32) throw new InvalidDataException("LAN-Token fehlt.");
        string ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();
        var ctrl = new Uri(new Uri("http://" + ip + ":18910/"), Str(info, "ctrlInfoUrl"));
        if (ctrl.Scheme != "http" || ctrl.Host != ip || ctrl.Port != 18910 || ctrl.UserInfo != "" || ctrl.Fragment != "") throw new InvalidDataException("Unzulässiges LAN-Ziel.");
        var login = await LanDiscovery.Request(http, ip, ctrl.PathAndQuery + (ctrl.Query.Length > 0 ? "&" : "?") + $"ts={ts}&nonce={nonce}&sign={Md5(Md5(token[..16]) + ts + nonce)}&did=DorlaLix-{Guid.NewGuid():N}", HttpMethod.Post, ct);
        if (Str(login, "code") != "200") throw new InvalidDataException("LAN-Anmeldung abgelehnt.");
        var session = login.GetProperty("data");
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(token[16..32]);
        aes.IV = Encoding.UTF8.GetBytes(Str(session, "token"));
        using var dec = aes.CreateDecryptor();
        byte[] encrypted = Convert.FromBase64String(Str(session, "info"));
        using var credentials = JsonDocument.Parse(dec.TransformFinalBlock(encrypted, 0, encrypted.Length));
        var d = credentials.RootElement;
        var broker = new Uri(Str(d, "broker"));
        if (broker.Scheme != "mqtts" || broker.Host != ip) throw new InvalidDataException("MQTT-Ziel stimmt nicht mit Drucker überein.");
        string mode = Str(d, "modeId"), device = Str(d, "deviceId");
        if (mode.Length == 0 || device.Length == 0 || mode.IndexOfAny(['/', '#', '+']) >= 0 || device.IndexOfAny(['/', '#', '+']) >= 0)
            throw new InvalidDataException("Gerätekennung ungültig.");
        using var pem = X509Certificate2.CreateFromPem(Str(d, "devicecrt"), Str(d, "devicepk"));
        using var cert = new X509Certificate2(pem.Export(X509ContentType.Pfx));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(ip, broker.Port > 0 ? broker.Port : 8883, ct);
        await using var ssl = new SslStream(tcp.GetStream(), false, static (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = ip, ClientCertificates = [cert] }, ct);
        string prefix = Root + $"printer/public/{mode}/{device}/";
        await AceMqtt.Connect(ssl, Str(d, "username"), Str(d, "password"), ct);
        await AceMqtt.Subscribe(ssl, prefix + "#", ct);
        await AceMqtt.Publish(ssl, Root + $"web/printer/{mode}/{device}/multiColorBox",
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
