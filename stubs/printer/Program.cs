/*
 * Stand-in for the FDM printer device on the LAN, for the tests of DorlaLix.Core's LAN clients
 * (LanDiscovery, AceLanClient, NativeLanPrintClient, PrinterMonitorClient). It is not the real
 * printer firmware; it plays it as those clients expect it:
 * - HTTP on port 18910: GET /info (upload URL, control URL, token, model), POST to the control URL
 *   with the signed login (ts, nonce, sign = md5(md5(token[..16]) + ts + nonce)), whose reply
 *   carries the broker details AES-encrypted with token[16..32] as key, and the multipart upload.
 * - MQTT over TLS on port 8883 (MQTTnet broker) that requires the client certificate made at start
 *   plus user and password. Requests come on ".../web/printer/{mode}/{device}/{kind}" and are
 *   answered on ".../printer/public/{mode}/{device}/{kind}/report": info, status, tempature,
 *   multiColorBox (ACE units), print start/update/stop, video, lastWill.
 * - Printer state idle -> printing (progress rising over --print-seconds, default 6) -> finished;
 *   stop goes back to idle. While printing or finished, a status report is pushed every second.
 *   At print start the nozzle and bed targets and the layer count come from the package's
 *   Metadata/plate_1.gcode; the current layer is progress × that count.
 * - For tests: GET /stub/log (state, uploads with size and MD5, every MQTT request), POST
 *   /stub/reset (idle, empty log). Uploaded files are kept in --data (default ./stand-in-data).
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

double printSeconds = 6;
string dataDir = Path.GetFullPath("stand-in-data");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--print-seconds") printSeconds = double.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture);
    else if (args[i] == "--data") dataDir = Path.GetFullPath(args[i + 1]);
}
string uploads = Path.Combine(dataDir, "uploads");
Directory.CreateDirectory(uploads);

static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
string token = Hex(16), user = "user" + Hex(4), password = Hex(8), modeId = "20025", deviceId = Hex(8);
const string Model = "Stand-in FDM (Testdrucker)";

// Client certificate and key handed out in the login reply; the broker accepts only this one.
using var clientKey = RSA.Create(2048);
var clientRequest = new CertificateRequest("CN=stand-in-device", clientKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
clientRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
using var clientCert = clientRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
string clientCertPem = clientCert.ExportCertificatePem(), clientKeyPem = clientKey.ExportPkcs8PrivateKeyPem();
using var serverKey = RSA.Create(2048);
using var serverSelf = new CertificateRequest("CN=stand-in-printer", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
using var serverCert = X509CertificateLoader.LoadPkcs12(serverSelf.Export(X509ContentType.Pfx), null);

var gate = new object();
var requests = new List<JsonNode>();
var uploaded = new List<JsonNode>();
string state = "free", filename = "", taskId = "";
DateTimeOffset started = default;
int speedMode = 2, nozzleTarget = 0, bedTarget = 0, totalLayers = 0;
var ace = JsonNode.Parse("""
[ { "id": 0, "loaded_slot": 0, "slots": [
    { "index": 0, "type": "PLA", "color": [255, 0, 0] },
    { "index": 1, "type": "PLA", "color": [255, 255, 255] },
    { "index": 2, "type": "PETG", "color": [0, 0, 255] },
    { "index": 3, "type": "PLA", "color": [0, 0, 0] } ] },
  { "id": 1, "slots": [ { "index": 0, "type": "PLA", "color": [0, 128, 0] } ] } ]
""")!;

// Advances the print by the clock; returns the report data the info and status replies carry.
JsonObject Report()
{
    lock (gate)
    {
        double progress = Math.Min(100, (DateTimeOffset.UtcNow - started).TotalSeconds / printSeconds * 100);
        if (state == "printing" && progress >= 100) state = "finished";
        if (state == "free") return new JsonObject { ["state"] = "free", ["project"] = new JsonObject() };
        if (state == "finished") progress = 100;
        return new JsonObject
        {
            ["state"] = state == "printing" ? "busy" : state,
            ["project"] = new JsonObject
            {
                ["state"] = state, ["filename"] = filename, ["taskid"] = taskId, ["progress"] = Math.Round(progress, 1),
                ["curr_layer"] = (int)(progress / 100 * totalLayers), ["total_layers"] = totalLayers, ["print_speed_mode"] = speedMode,
                ["remain_time"] = Math.Round((100 - progress) / 100 * printSeconds / 60, 3),
                ["print_time"] = Math.Round(progress / 100 * printSeconds / 60, 3)
            }
        };
    }
}

// The job's targets and layer count from the package's machine code as the project writes it: the
// last M104/M109 and M140/M190 before the first ";LAYER:" marker, and the number of those markers.
static (int Nozzle, int Bed, int Layers)? Plate(string path)
{
    try
    {
        using var zip = ZipFile.OpenRead(path);
        if (zip.GetEntry("Metadata/plate_1.gcode") is not { } entry) return null;
        using var reader = new StreamReader(entry.Open());
        int nozzle = 0, bed = 0, layers = 0;
        for (string? line; (line = reader.ReadLine()) != null;)
        {
            if (line.StartsWith(";LAYER:", StringComparison.Ordinal)) layers++;
            else if (layers == 0 && line.Split(';')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var code, ['S', .. var value]]
                && double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out double target))
            {
                if (code is "M104" or "M109") nozzle = (int)Math.Round(target);
                else if (code is "M140" or "M190") bed = (int)Math.Round(target);
            }
        }
        return layers > 0 ? (nozzle, bed, layers) : null;
    }
    catch (InvalidDataException) { return null; }
}

var mqtt = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
    .WithoutDefaultEndpoint().WithEncryptedEndpoint().WithEncryptedEndpointPort(8883)
    .WithEncryptionCertificate(serverCert)
    .WithClientCertificate((_, cert, _, _) => cert is not null && cert.GetCertHashString() == clientCert.GetCertHashString())
    .Build());
mqtt.ValidatingConnectionAsync += e =>
{
    if (e.UserName != user || e.Password != password || e.ClientCertificate?.Thumbprint != clientCert.Thumbprint)
        e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
    return Task.CompletedTask;
};

Task Send(string topic, JsonObject message) => mqtt.InjectApplicationMessage(new InjectedMqttApplicationMessage(
    new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(Encoding.UTF8.GetBytes(message.ToJsonString())).Build())
    { SenderClientId = "printer" }, CancellationToken.None);
string? publicPrefix = null;
Task Push(string kind, string action, JsonObject data, string msgid = "", int code = 200, string? top = null)
{
    var m = new JsonObject { ["type"] = kind, ["action"] = action, ["msgid"] = msgid, ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["code"] = code, ["data"] = data };
    if (top != null) m["state"] = top;
    return publicPrefix == null ? Task.CompletedTask : Send(publicPrefix + kind + "/report", m);
}

mqtt.InterceptingPublishAsync += async e =>
{
    string topic = e.ApplicationMessage.Topic;
    int at = topic.IndexOf("/web/printer/", StringComparison.Ordinal);
    if (at < 0) return;
    string[] parts = topic[(at + "/web/printer/".Length)..].Split('/');
    if (parts.Length != 3 || parts[0] != modeId || parts[1] != deviceId) return;
    publicPrefix = topic[..at] + $"/printer/public/{modeId}/{deviceId}/";
    JsonObject request;
    try { request = JsonNode.Parse(e.ApplicationMessage.Payload.ToArray())!.AsObject(); } catch (Exception) { return; }
    string kind = parts[2], action = (string?)request["action"] ?? "", msgid = (string?)request["msgid"] ?? "";
    var data = request["data"] as JsonObject;
    lock (gate) requests.Add(new JsonObject { ["kind"] = kind, ["action"] = action, ["data"] = data?.DeepClone() });
    switch (kind, action)
    {
        case ("info" or "status", _):
            await Push(kind, action, Report(), msgid);
            break;
        case ("tempature", _):
            bool hot; lock (gate) hot = state == "printing";
            await Push(kind, action, new JsonObject
            {
                ["curr_nozzle_temp"] = hot ? nozzleTarget : 25, ["target_nozzle_temp"] = hot ? nozzleTarget : 0,
                ["curr_hotbed_temp"] = hot ? bedTarget : 25, ["target_hotbed_temp"] = hot ? bedTarget : 0
            }, msgid);
            break;
        case ("multiColorBox", _):
            JsonNode boxes; lock (gate) boxes = ace.DeepClone();
            await Push(kind, action, new JsonObject { ["multi_color_box"] = boxes }, msgid);
            break;
        case ("print", "start"):
        {
            string name = (string?)data?["filename"] ?? "", md5 = (string?)data?["md5"] ?? "";
            string path = Path.Combine(uploads, Path.GetFileName(name));
            string? refusal = null;
            lock (gate)
            {
                Report();
                if (state is not ("free" or "finished")) refusal = "busy";
                else if (name.Length == 0 || !File.Exists(path)) refusal = "file not found";
                else
                {
                    using var file = File.OpenRead(path);
                    if (Convert.ToHexString(MD5.HashData(file)).ToLowerInvariant() != md5) refusal = "md5 mismatch";
                }
                var plate = refusal == null ? Plate(path) : null;
                if (refusal == null && plate == null) refusal = "no plate gcode";
                if (refusal == null) { state = "printing"; filename = name; taskId = Hex(4); started = DateTimeOffset.UtcNow; speedMode = 2; (nozzleTarget, bedTarget, totalLayers) = plate!.Value; }
            }
            if (refusal != null) await Push(kind, action, new JsonObject { ["state"] = "failed", ["reason"] = refusal }, msgid, 10001);
            else await Push(kind, action, Report(), msgid, 200, "accepted");
            break;
        }
        case ("print", "update"):
        {
            var settings = data?["settings"] as JsonObject;
            bool ok;
            lock (gate)
            {
                Report();
                ok = state == "printing" && (string?)data?["taskid"] == taskId && settings != null;
                if (ok)
                {
                    if (settings!["print_speed_mode"] is JsonNode mode) speedMode = (int)mode;
                    if (settings["target_nozzle_temp"] is JsonNode nozzle) nozzleTarget = (int)nozzle;
                    if (settings["target_hotbed_temp"] is JsonNode bed) bedTarget = (int)bed;
                }
            }
            await Push(kind, action, new JsonObject { ["taskid"] = (string?)data?["taskid"], ["settings"] = settings?.DeepClone() }, msgid, ok ? 200 : 10002, ok ? "updated" : "failed");
            if (ok) await Push("status", "report", Report());
            break;
        }
        case ("print", "stop"):
        {
            bool ok;
            lock (gate) { Report(); ok = state is "printing" && (string?)data?["taskid"] == taskId; if (ok) state = "free"; }
            await Push(kind, action, new JsonObject { ["taskid"] = (string?)data?["taskid"], ["state"] = ok ? "stoped" : "failed" }, msgid, ok ? 200 : 10003);
            if (ok) await Push("status", "report", Report());
            break;
        }
        case ("video", _):
            await Push(kind, action, new JsonObject { ["state"] = action == "startCapture" ? "capturing" : "stopped" }, msgid);
            break;
    }
};
await mqtt.StartAsync();

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls("http://0.0.0.0:18910");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.MapGet("/info", () => Results.Json(new { fileUploadurl = "/gcode_upload", ctrlInfoUrl = "/ctrl", token, modelName = Model }));
app.MapPost("/ctrl", (HttpContext http, string ts, string nonce, string sign, string did) =>
{
    if (sign != Md5(Md5(token[..16]) + ts + nonce)) return Results.Json(new { code = 401, message = "sign" });
    string host = http.Connection.LocalIpAddress!.MapToIPv4().ToString();
    string iv = Hex(8);
    using var aes = Aes.Create();
    aes.Key = Encoding.UTF8.GetBytes(token[16..32]);
    aes.IV = Encoding.UTF8.GetBytes(iv);
    byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new
    {
        broker = $"mqtts://{host}:8883", devicecrt = clientCertPem, devicepk = clientKeyPem,
        username = user, password, modeId, deviceId
    });
    byte[] secret = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
    return Results.Json(new { code = 200, message = "ok", data = new { token = iv, info = Convert.ToBase64String(secret) } });
});
app.MapPost("/gcode_upload", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["gcode"];
    string name = form["filename"].ToString();
    if (file is null || name != file.FileName || Path.GetFileName(name) != name || request.Headers["X-File-Length"].ToString() != file.Length.ToString())
        return Results.Json(new { code = 400, message = "bad upload" }, statusCode: 400);
    string path = Path.Combine(uploads, name);
    await using (var target = File.Create(path)) await file.CopyToAsync(target);
    string md5;
    await using (var saved = File.OpenRead(path)) md5 = Convert.ToHexString(MD5.HashData(saved)).ToLowerInvariant();
    lock (gate) uploaded.Add(new JsonObject { ["name"] = name, ["size"] = file.Length, ["md5"] = md5 });
    return Results.Json(new { code = 200, message = "ok", data = new { filename = name } });
});
app.MapGet("/stub/log", () =>
{
    Report();
    lock (gate)
        return Results.Text(new JsonObject
        {
            ["state"] = state, ["filename"] = filename, ["speedMode"] = speedMode, ["nozzleTarget"] = nozzleTarget, ["bedTarget"] = bedTarget,
            ["uploads"] = new JsonArray([.. uploaded.Select(u => u.DeepClone())]), ["requests"] = new JsonArray([.. requests.Select(r => r.DeepClone())])
        }.ToJsonString(), "application/json");
});
app.MapPost("/stub/reset", () => { lock (gate) { state = "free"; filename = taskId = ""; requests.Clear(); uploaded.Clear(); } return Results.Ok(); });

// While printing or finished, a status report goes out every second.
_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(1000);
        try
        {
            var report = Report();
            bool busy; lock (gate) busy = state != "free";
            if (busy) await Push("status", "report", report);
        }
        catch (Exception error) { Console.Error.WriteLine(error.Message); }
    }
});
Console.WriteLine($"Stand-in printer ready: HTTP 18910, MQTT/TLS 8883, print {printSeconds} s, data {dataDir}");
await app.RunAsync();
