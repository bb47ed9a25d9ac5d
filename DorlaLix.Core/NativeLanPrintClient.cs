/*
 * Uploads a sliced .gcode.3mf to a printer on the local network and starts it over the printer's
 * MQTT broker, then waits for a report that confirms the job is running. SendAndStart and
 * SendAndStartAce both lead into SendCore. SendCore re-reads the chosen ACE slots, fetches /info
 * over HTTP, and logs in through OpenBroker to get a TLS MQTT session. A background reader then
 * pushes info, status and print reports into a bounded channel. Requests are published with a
 * fresh msgid, and ReadyInfo and the start loop read that channel to confirm idle state before the
 * upload, again before the start command, and the result afterwards. Once the start command has
 * been attempted, any failure is rethrown as an uncertain-start error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace DorlaLix.Core;

public static class NativeLanPrintClient
{
    /// <summary>
    /// Shared prefix for the topics the printer publishes on (BrokerSession.Prefix) and the topics
    /// Request publishes to.
    /// </summary>
    const string Root = "anycubic/anycubicCloud/v1/";

    /// <summary>
    /// Lowercase hex MD5 of the UTF-8 bytes, used for the login signature Md5(Md5(first 16 token
    /// chars) + ts + nonce).
    /// </summary>
    static string Md5(string value) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Returns a default element (ValueKind Undefined) when j is not an object or lacks the key, so
    /// chained Get/S calls on missing branches give "" instead of throwing.
    /// </summary>
    static JsonElement Get(JsonElement j, string key) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out JsonElement e) ? e : default;

    static string S(JsonElement j, string key)
    {
        JsonElement e = Get(j, key);
        // Numbers are stringified too, so a code sent as 200 or "200" compares the same; null,
        // objects and missing keys become "".
        return e.ValueKind is JsonValueKind.String or JsonValueKind.Number ? e.ToString() : "";
    }

    /// <summary>
    /// Unwraps the "data" object when there is one, otherwise treats the message itself as the
    /// payload, so wrapped and flat reports both work.
    /// </summary>
    static JsonElement Data(JsonElement j) => Get(j, "data").ValueKind == JsonValueKind.Object ? Get(j, "data") : j;
    /// <summary>
    /// A missing code counts as success, as do "0" and "200".
    /// </summary>
    static bool CodeOk(JsonElement j) => S(j, "code") is "" or "0" or "200";

    static string State(JsonElement d)
    {
        // An empty state or a bare acknowledgement ("ok", "success") falls back to project.state;
        // e.g. {state:"success", project:{state:"printing"}} gives "printing".
        string s = S(d, "state").ToLowerInvariant();
        return s is "" or "ok" or "success" ? S(Get(d, "project"), "state").ToLowerInvariant() : s;
    }

    /// <summary>
    /// States accepted as idle before upload and start; finished and completed also count as ready.
    /// </summary>
    static bool Ready(string s) => s is "free" or "idle" or "ready" or "standby" or "finished" or "completed";
    /// <summary>
    /// States that count as a running job when the start is being confirmed.
    /// </summary>
    static bool Active(string s) => s is "printing" or "resuming" or "paused" or "preheating" or "heating"
        or "pausing" or "auto_leveling" or "nozzle_purging";

    static Uri LocalUri(string ip, string address)
    {
        if (!LanDiscovery.Private(ip) || string.IsNullOrWhiteSpace(address))
            throw new InvalidDataException("Lokale Druckeradresse fehlt.");
        Uri uri = new(new Uri("http://" + ip + ":18910/"), address);
        if (uri.Scheme != "http" || uri.Host != ip || uri.Port != 18910 || uri.UserInfo != "" || uri.Fragment != "")
            throw new InvalidDataException("Unzulässiges lokales Druckerziel.");
        return uri;
    }

    /// <summary>
    /// Received is stamped on arrival, so waiters can drop reports that came in before their own
    /// query.
    /// </summary>
    sealed record Report(string Kind, JsonElement Message, DateTimeOffset Received);

    /// <summary>
    /// Two-part multipart body: a "filename" text field, then a "gcode" file part that is streamed
    /// from the file. The total length is computed up front, so the request carries an exact
    /// Content-Length and the file is not buffered in memory.
    /// </summary>
    sealed class ExactMultipart : HttpContent
    {
        readonly Stream file;
        readonly byte[] head;
        readonly byte[] tail;
        readonly long length;

        public ExactMultipart(Stream file, string name, string boundary)
        {
            this.file = file;
            head = Encoding.ASCII.GetBytes(
                $"--{boundary}\r\nContent-Disposition: form-data; name=\"filename\"\r\n\r\n{name}\r\n" +
                $"--{boundary}\r\nContent-Disposition: form-data; name=\"gcode\"; filename=\"{name}\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            // The file stream must be seekable for Length, and this sum must match exactly what
            // SerializeToStreamAsync writes, because it is sent as Content-Length.
            length = head.Length + file.Length + tail.Length;
            Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
            Headers.ContentLength = length;
        }

        protected override bool TryComputeLength(out long value) { value = length; return true; }

        protected override Task SerializeToStreamAsync(Stream target, TransportContext? context) =>
            SerializeToStreamAsync(target, context, CancellationToken.None);

        /// <summary>
        /// Writes in the same order the length was computed. The file is read from its current
        /// position and is not rewound, so it must start at position 0 and the body can be sent
        /// only once.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context, CancellationToken ct)
        {
            await target.WriteAsync(head, ct);
            await file.CopyToAsync(target, 65536, ct);
            await target.WriteAsync(tail, ct);
        }
    }

    /// <summary>
    /// Posts the file and parses the JSON reply; it throws on a non-success status, an oversized
    /// reply or invalid JSON.
    /// </summary>
    static async Task<JsonElement> Upload(HttpClient http, Uri uri, string path, string name, CancellationToken ct)
    {
        using FileStream file = File.OpenRead(path);
        string boundary = "DorlaLix" + Guid.NewGuid().ToString("N");
        using ExactMultipart body = new(file, name, boundary);
        using HttpRequestMessage request = new(HttpMethod.Post, uri) { Content = body };
        request.Headers.TryAddWithoutValidation("X-File-Length", file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
        using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using Stream rs = await response.Content.ReadAsStreamAsync(ct);
        using MemoryStream ms = new();
        byte[] buf = new byte[8192];
        for (int n; (n = await rs.ReadAsync(buf, ct)) > 0;)
        {
            // The reply is capped at 2,097,152 bytes (2 MiB); the check runs before a chunk is
            // buffered, so memory never grows past the cap.
            if (ms.Length + n > 2_097_152) throw new InvalidDataException("Upload-Antwort zu groß.");
            ms.Write(buf, 0, n);
        }
        using JsonDocument document = JsonDocument.Parse(ms.ToArray());
        // Cloned because the JsonDocument is disposed when the method returns.
        return document.RootElement.Clone();
    }


    /// <summary>
    /// Maps a 0-based index to unit and tray in groups of four; e.g. index 5 gives unit 2, tray 2.
    /// </summary>
    public static string AceName(int index) => "ACE " + (index / 4 + 1) + " / Fach " + (index % 4 + 1);

    /// <summary>
    /// Accepts index 0–7 only, i.e. two units of four trays. Exactly one slot must report that
    /// index, and its colour must be null or fit in 24 bits. The material must be empty,
    /// "unknown"/"unbekannt", or start with PLA; anything else throws. Returns the matched slot.
    /// </summary>
    public static AceSlot RequireAceSlot(IEnumerable<AceSlot> slots, int index)
    {
        if (index is < 0 or > 7) throw new InvalidOperationException("Ungültiges ACE-Fach.");
        AceSlot[] matches = slots.Where(s => s.Index == index).ToArray();
        if (matches.Length != 1 || matches[0].Color is > 0xFFFFFF)
            throw new InvalidOperationException(AceName(index) + ": keine eindeutige aktuelle Filamentmeldung. Rolle und ACE prüfen.");
        AceSlot slot = matches[0];
        string material = (slot.Material ?? "").Trim();
        if (material.Length > 0 && !material.Equals("unknown", StringComparison.OrdinalIgnoreCase) &&
            !material.Equals("unbekannt", StringComparison.OrdinalIgnoreCase) &&
            !material.StartsWith("PLA", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(AceName(index) + ": " + slot.Material + " gemeldet. Dieses native Testprofil ist für PLA ausgelegt.");
        return slot;
    }

    public static object BuildAmsSettings(uint color, AceSlot? ace = null)
    {
        // Splits 0xRRGGBB into [R, G, B, 255]; e.g. 0xFF8000 gives [255, 128, 0, 255].
        static int[] Rgb(uint v) => [(int)(v >> 16), (int)((v >> 8) & 255), (int)(v & 255), 255];
        if (color > 0xFFFFFF) throw new ArgumentException("Ungültige Modellfarbe.");
        // Re-validates the single given slot, so a non-PLA or out-of-range slot throws here.
        // Without a slot, use_ams is false and the model colour fills both colour fields.
        if (ace != null) ace = RequireAceSlot([ace], ace.Index);
        bool useAce = ace != null;
        return new
        {
            use_ams = useAce,
            padding1 = 0,
            padding2 = 0,
            padding3 = 0,
            ams_box_mapping = new[]
            {
                new
                {
                    paint_index = 0,
                    ams_index = ace?.Index ?? 0,
                    paint_color = Rgb(color),
                    ams_color = Rgb(ace?.Color ?? color),
                    material_type = "PLA"
                }
            }
        };
    }

    public static object BuildAceSettings(IReadOnlyList<AcePrintTarget> targets)
    {
        int count = targets.Count;
        // Requires 1 to 8 targets, each on a distinct slot index, and every colour within 24 bits.
        // The output has one mapping entry per target, with paint_index following list order.
        if (count < 1 || count > 8 || targets.Select(t => t.Slot.Index).Distinct().Count() != targets.Count || targets.Any(t => t.Color > 0xFFFFFF))
            throw new InvalidOperationException("Jede Projektfarbe benötigt ein eigenes ACE-Zielfach.");
        return new
        {
            use_ams = true,
            padding1 = 0,
            padding2 = 0,
            padding3 = 0,
            ams_box_mapping = targets.Select((t, i) =>
            {
                AceSlot slot = RequireAceSlot([t.Slot], t.Slot.Index);
                return new
                {
                    paint_index = i,
                    ams_index = slot.Index,
                    paint_color = NativeLanPrintClient.Rgba(t.Color),
                    ams_color = NativeLanPrintClient.Rgba(slot.Color ?? t.Color),
                    material_type = "PLA"
                };
            }).ToArray()
        };
    }

    /// <summary>
    /// Same packing as the local Rgb in BuildAmsSettings; alpha is fixed at 255.
    /// </summary>
    internal static int[] Rgba(uint v) => [(int)(v >> 16), (int)((v >> 8) & 255), (int)(v & 255), 255];

    public sealed record AcePrintTarget(uint Color, AceSlot Slot);

    public static Task<string> SendAndStart(string ip, string path, uint color, bool leveling, IProgress<string> progress, CancellationToken ct = default, AceSlot? ace = null) =>
        SendCore(ip, path, color, ace == null ? Array.Empty<AcePrintTarget>() : [new AcePrintTarget(color, ace)], leveling, progress, ct);

    public static Task<string> SendAndStartAce(string ip, string path, IReadOnlyList<AcePrintTarget> targets, bool leveling, IProgress<string> progress, CancellationToken ct = default)
    {
        // Validates before targets[0] is read, so an empty list fails with the slot message
        // instead of an index exception.
        _ = BuildAceSettings(targets);
        return SendCore(ip, path, targets[0].Color, targets.ToArray(), leveling, progress, ct);
    }

    /// <summary>
    /// Accepts only a bare name ending in .gcode.3mf, at most 128 characters, using ASCII letters,
    /// digits, '-', '.' and '_'. The name goes into multipart headers and the MQTT payload; e.g.
    /// "part_1.gcode.3mf" passes, while "part 1.gcode.3mf" throws on the space.
    /// </summary>
    public static string UploadFilename(string path)
    {
        string file = Path.GetFileName(path);
        if (!file.EndsWith(".gcode.3mf", StringComparison.OrdinalIgnoreCase) || file.Length > 128 ||
            file.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '.' && ch != '_'))
            throw new ArgumentException("Ungültiger Druckdateiname.");
        return file;
    }

    /// <summary>
    /// The printer's MQTT broker after the LAN login, connected and subscribed to the printer's
    /// public topics. Disposing it closes the connection and releases the client certificate.
    /// </summary>
    internal sealed class BrokerSession(TcpClient tcp, SslStream ssl, X509Certificate2 identity, string mode, string device) : IDisposable
    {
        public SslStream Ssl => ssl;
        public string Mode => mode;
        public string Device => device;
        /// <summary>
        /// OpenBroker rejects '/', '#' and '+' in mode and device, so subscribing to this prefix
        /// plus "#" covers only this device's topics.
        /// </summary>
        public string Prefix => Root + $"printer/public/{mode}/{device}/";

        public void Dispose()
        {
            // The session owns all three objects; OpenBroker's catch frees them only on paths
            // where no session is returned.
            ssl.Dispose();
            tcp.Dispose();
            identity.Dispose();
        }
    }

    /// <summary>
    /// Logs in with the token from /info: a signed control request returns the broker details
    /// AES-encrypted with the token's second half; the broker is reached over TLS with the
    /// printer's client certificate and must be on the same address.
    /// </summary>
    internal static async Task<BrokerSession> OpenBroker(HttpClient client, string ip, JsonElement info, CancellationToken hc)
    {
        // At least 32 characters are needed: the first 16 feed the signature, and characters 16–31
        // become the AES key.
        string token = S(info, "token");
        if (token.Length < 32) throw new InvalidDataException("LAN-Token fehlt.");
        string ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        // 3 random bytes, giving a 6-character hex nonce.
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();
        string sign = Md5(Md5(token[..16]) + ts + nonce);
        Uri ctrlUri = LocalUri(ip, S(info, "ctrlInfoUrl"));
        // Appends ts, nonce, sign and a fresh random did, using '&' if the control URL already has
        // a query and '?' otherwise.
        JsonElement pr = await LanDiscovery.Request(client, ip,
            ctrlUri.PathAndQuery + (ctrlUri.Query.Length > 0 ? "&" : "?") +
            $"ts={ts}&nonce={nonce}&sign={sign}&did=DorlaLix-{Guid.NewGuid():N}",
            HttpMethod.Post, hc);
        // Stricter than CodeOk: only exactly "200" is accepted here.
        if (S(pr, "code") != "200") throw new InvalidDataException("LAN-Anmeldung abgelehnt.");
        JsonElement pd = Data(pr);
        using Aes aes = Aes.Create();
        // 16 UTF-8 bytes give an AES-128 key. The IV is data.token and must also be 16 bytes, or
        // the setter throws.
        aes.Key = Encoding.UTF8.GetBytes(token.Substring(16, 16));
        aes.IV = Encoding.UTF8.GetBytes(S(pd, "token"));
        using ICryptoTransform decrypt = aes.CreateDecryptor();
        byte[] pi = Convert.FromBase64String(S(pd, "info"));
        using JsonDocument decrypted = JsonDocument.Parse(decrypt.TransformFinalBlock(pi, 0, pi.Length));
        JsonElement d = decrypted.RootElement;
        // The broker must use mqtts and sit on the same host as the printer's address.
        Uri broker = new(S(d, "broker"));
        if (broker.Scheme != "mqtts" || broker.Host != ip || broker.UserInfo != "" || broker.Fragment != "")
            throw new InvalidDataException("MQTT-Ziel stimmt nicht mit Drucker überein.");
        using X509Certificate2 certificate = X509Certificate2.CreateFromPem(S(d, "devicecrt"), S(d, "devicepk"));
        // identity is owned by the returned session, or disposed in the catch below if setup
        // fails.
        X509Certificate2 identity = new(certificate.Export(X509ContentType.Pfx));
        TcpClient tcp = new();
        SslStream? ssl = null;
        try
        {
            // A Uri with the unregistered mqtts scheme and no explicit port reports -1, so 8883 is
            // the default.
            await tcp.ConnectAsync(ip, broker.Port > 0 ? broker.Port : 8883, hc);
            ssl = new(tcp.GetStream(), false, static (object? _, X509Certificate? _, X509Chain? _, SslPolicyErrors _) => true);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = ip,
                ClientCertificates = [identity]
            }, hc);

            string mode = S(d, "modeId"), device = S(d, "deviceId");
            if (mode.Length == 0 || device.Length == 0 || mode.IndexOfAny(['/', '#', '+']) >= 0 || device.IndexOfAny(['/', '#', '+']) >= 0)
                throw new InvalidDataException("Gerätekennung ungültig.");
            BrokerSession session = new(tcp, ssl, identity, mode, device);
            // MQTT CONNECT with the decrypted credentials, then one subscription to everything
            // under this device's prefix.
            await AceMqtt.Connect(ssl, S(d, "username"), S(d, "password"), hc);
            await AceMqtt.Subscribe(ssl, session.Prefix + "#", hc);
            return session;
        }
        catch
        {
            // Any failure releases the socket, stream and certificate before rethrowing, so the
            // caller never receives half-open resources.
            ssl?.Dispose();
            tcp.Dispose();
            identity.Dispose();
            throw;
        }
    }

    static async Task<string> SendCore(string ip, string path, uint color, IReadOnlyList<AcePrintTarget> targets, bool leveling, IProgress<string> progress, CancellationToken ct)
    {
        if (!LanDiscovery.Private(ip) || !path.EndsWith(".gcode.3mf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Lokaler Drucker und geslictes 3MF erforderlich.");
        // Settings are built before any network traffic, so an invalid slot mapping fails early.
        object settings = targets.Count > 0 ? BuildAceSettings(targets) : BuildAmsSettings(color);
        if (targets.Count > 0)
        {
            progress.Report("Prüfe gewählte ACE-Fächer erneut …");
            // Slots are read again from the printer. A colour or material change since the user
            // chose them throws before anything is uploaded.
            AceSlot[] fresh = await AceLanClient.Read(ip, ct);
            foreach (AcePrintTarget target in targets)
            {
                AceSlot current = RequireAceSlot(fresh, target.Slot.Index);
                if (current.Color != target.Slot.Color || !string.Equals(current.Material, target.Slot.Material, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(AceName(target.Slot.Index) + ": Filamentmeldung wurde geändert. Kein Upload; bitte erneut bestätigen.");
            }
        }
        string name = UploadFilename(path);
        using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using CancellationTokenSource http = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        http.CancelAfter(TimeSpan.FromSeconds(30));
        CancellationToken hc = http.Token;
        progress.Report("Druckerverbindung herstellen …");
        using HttpClient client = LanDiscovery.Client();
        JsonElement info = await LanDiscovery.Request(client, ip, "/info", HttpMethod.Get, hc);
        using BrokerSession broker = await OpenBroker(client, ip, info, hc);
        SslStream ssl = broker.Ssl;
        string mode = broker.Mode, device = broker.Device, prefix = broker.Prefix;
        // Bounded to 128 and dropping the oldest, so the reader never blocks on a slow consumer;
        // under a flood, stale reports are lost rather than new ones.
        Channel<Report> replies = Channel.CreateBounded<Report>(new BoundedChannelOptions(128)
        { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });

        async Task ReadLoop()
        {
            try
            {
                while (!lifetime.IsCancellationRequested)
                {
                    AceMqtt.Packet p = await AceMqtt.Read(ssl, lifetime.Token);
                    // Only PUBLISH packets (type 3 in the high nibble) on this device's prefix are
                    // considered.
                    if (p.Header >> 4 != 3) continue;
                    var (t, bytes) = AceMqtt.Payload(p);
                    if (!t.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    try
                    {
                        using JsonDocument body = JsonDocument.Parse(bytes);
                        JsonElement b = body.RootElement;
                        string k = S(b, "type");
                        // Without a usable "type" field, the kind is the first topic segment after
                        // the prefix; e.g. prefix + "status/report" gives "status".
                        if (k is not "info" and not "status" and not "print")
                            k = t[prefix.Length..].Split('/')[0];
                        if (k is "info" or "status" or "print")
                            replies.Writer.TryWrite(new Report(k, b.Clone(), DateTimeOffset.UtcNow));
                    }
                    catch (JsonException) { }
                }
            }
            catch (Exception ex) { replies.Writer.TryComplete(ex); }
            finally { replies.Writer.TryComplete(); }
        }

        // Publishes to the web-to-printer topic for this kind and returns the fresh msgid, so
        // replies can be matched to it.
        async Task<string> Request(string kind, string action, object? data, CancellationToken t)
        {
            string id = Guid.NewGuid().ToString();
            string request = JsonSerializer.Serialize(new { type = kind, action, timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), msgid = id, data });
            await AceMqtt.Publish(ssl, Root + "web/printer/" + mode + "/" + device + "/" + kind, request, t);
            return id;
        }
        // Queries info, then status, each with its own 12 s window. Reports that arrived before
        // the query, have another kind, fail CodeOk, carry another action or have no state are
        // skipped. The first usable report decides: a non-ready state throws at once without
        // trying status. A timeout moves to the next kind, but cancellation of lifetime itself
        // propagates.
        async Task<JsonElement> ReadyInfo()
        {
            foreach (string kind in new[] { "info", "status" })
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                DateTimeOffset since = DateTimeOffset.UtcNow;
                await Request(kind, "query", null, timeout.Token);
                try
                {
                    while (true)
                    {
                        Report r = await replies.Reader.ReadAsync(timeout.Token);
                        if (r.Received < since || r.Kind != kind || !CodeOk(r.Message)) continue;
                        string action = S(r.Message, "action");
                        if (action is not "" and not "query" and not "report") continue;
                        JsonElement report = Data(r.Message);
                        string state = State(report);
                        if (state.Length == 0 || !CodeOk(report)) continue;
                        if (!Ready(state)) throw new InvalidOperationException("Drucker nicht bereit (" + state + "). Kein Druckstart.");
                        return report;
                    }
                }
                catch (OperationCanceledException) when (!lifetime.IsCancellationRequested) { }
            }
            throw new InvalidOperationException("Drucker-Leerlauf nicht bestätigt. Kein Druckstart.");
        }

        // The reader starts before any request is published, so early replies are not missed.
        Task reader = ReadLoop();
        bool started = false;
        try
        {
            try
            {
                progress.Report("Prüfe Drucker-Leerlauf …");
                JsonElement readyInfo = await ReadyInfo();
                // The upload URL from the idle report takes precedence; /info is the fallback.
                string uploadUrl = S(Get(readyInfo, "urls"), "fileUploadurl");
                if (uploadUrl.Length == 0) uploadUrl = S(info, "fileUploadurl");
                Uri uploadUri = LocalUri(ip, uploadUrl);
                using (CancellationTokenSource history = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    // The 5 s limit covers only publishing the lastWill query; no reply is
                    // awaited.
                    history.CancelAfter(5000);
                    await Request("lastWill", "query", null, history.Token);
                }
                progress.Report("Druckdatei wird übertragen …");
                // A separate client with no redirects or proxy. Its 95 s timeout is longer than
                // the 90 s token, so the token normally cancels first.
                using (HttpClient uploadClient = new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(95) })
                using (CancellationTokenSource uploadTimeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    uploadTimeout.CancelAfter(TimeSpan.FromSeconds(90));
                    Task<JsonElement> upload = Upload(uploadClient, uploadUri, path, name, uploadTimeout.Token);
                    while (!upload.IsCompleted)
                    {
                        // Every 8 s that the upload is still running, a keepalive is written to
                        // the broker stream.
                        if (await Task.WhenAny(upload, Task.Delay(8000, uploadTimeout.Token)) == upload) break;
                        uploadTimeout.Token.ThrowIfCancellationRequested();
                        // MQTT-PINGREQ hält die Broker-Sitzung während langer Uploads offen.
                        await ssl.WriteAsync(new byte[] { 0xC0, 0x00 }, uploadTimeout.Token);
                        await ssl.FlushAsync(uploadTimeout.Token);
                    }
                    JsonElement su = await upload;
                    // The reply must be a non-empty JSON object that passes CodeOk.
                    if (!CodeOk(su) || su.ValueKind != JsonValueKind.Object || !su.EnumerateObject().Any())
                        throw new InvalidOperationException("Dateiübertragung abgelehnt.");
                }
                progress.Report("Prüfe Leerlauf vor Druckstart …");
                // A second idle check just before the start; the returned report itself is not
                // used.
                await ReadyInfo();
                string md5;
                // MD5 of the whole file in lowercase hex, sent alongside filesize in the start
                // payload.
                using (FileStream archive = File.OpenRead(path)) md5 = Convert.ToHexString(MD5.HashData(archive)).ToLowerInvariant();
                // Carries the ams_settings built earlier and the leveling flag; every other task
                // feature is sent as off (0).
                object data = new
                {
                    taskid = "-1",
                    url = "https://anycubic.com/store/aaa.gcode",
                    filename = name,
                    md5,
                    filepath = (string?)null,
                    filetype = 1,
                    project_type = 1,
                    filesize = new FileInfo(path).Length,
                    ams_settings = settings,
                    task_settings = new
                    {
                        auto_leveling = leveling ? 1 : 0,
                        vibration_compensation = 0,
                        flow_calibration = 0,
                        dry_mode = 0,
                        ai_settings = new { status = 0, count = 32767, type = 32, mode = 0 },
                        timelapse = new { status = 0, count = 32767, type = 32, mode = 0 },
                        drying_settings = new { status = 0, target_temp = 0, duration = 0, remain_time = 0 },
                        model_objects_skip_parts = Array.Empty<int>()
                    }
                };
                progress.Report("Druckstart wird angefordert (einmalig) …");
                using CancellationTokenSource startTimeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                startTimeout.CancelAfter(TimeSpan.FromSeconds(45));
                DateTimeOffset starttime = DateTimeOffset.UtcNow;
                // Set before publishing, so even a failed publish is reported as an uncertain
                // start rather than a plain failure.
                started = true;
                string msgid = await Request("print", "start", data, startTimeout.Token);
                // First re-query after 2 s, then every 5 s until the 45 s start timeout.
                DateTimeOffset next = DateTimeOffset.UtcNow.AddSeconds(2);
                while (true)
                {
                    using CancellationTokenSource waitReport = CancellationTokenSource.CreateLinkedTokenSource(startTimeout.Token);
                    // Each read waits at most 2 s, so the re-query timer is checked even when no
                    // reports arrive.
                    waitReport.CancelAfter(TimeSpan.FromSeconds(2));
                    try
                    {
                        Report r = await replies.Reader.ReadAsync(waitReport.Token);
                        if (r.Received < starttime) continue;
                        JsonElement rd = r.Message, rp = Data(rd);
                        // A print/start report belongs to this start if its msgid matches or is
                        // empty.
                        bool forThisStart = r.Kind == "print" && S(rd, "action") == "start" && (S(rd, "msgid") == msgid || S(rd, "msgid") == "");
                        if (forThisStart && (!CodeOk(rd) || !CodeOk(rp) || S(rp, "state") is "failed" or "error" or "rejected"))
                            throw new InvalidOperationException("Druckstart abgelehnt. Datei: " + name);
                        JsonElement project = Get(rp, "project");
                        if (project.ValueKind != JsonValueKind.Object) project = rp;
                        // Success if any report with passing codes shows a project with this exact
                        // filename in an active state, even when it is not tagged with the msgid.
                        if (CodeOk(rd) && CodeOk(rp) && Active(S(project, "state").ToLowerInvariant()) && S(project, "filename") == name)
                            return name;
                        // Also success on a report with this exact msgid whose state is active,
                        // accepted or success.
                        if (forThisStart && S(rd, "msgid") == msgid && CodeOk(rd) &&
                            (Active(State(rp)) || State(rp) is "accepted" or "success" || S(rd, "state") is "accepted" or "success"))
                            return name;
                    }
                    catch (OperationCanceledException) when (!startTimeout.IsCancellationRequested) { }
                    if (DateTimeOffset.UtcNow >= next)
                    {
                        await Request("info", "query", null, startTimeout.Token);
                        await Request("status", "query", null, startTimeout.Token);
                        next = DateTimeOffset.UtcNow.AddSeconds(5);
                    }
                }
            }
            catch (Exception ex) when (started)
            {
                // Failures before the start was attempted pass through unchanged. After it, the
                // caller is told the outcome is unknown and must not resend.
                throw new InvalidOperationException("Druckstart nicht sicher bestätigt. NICHT erneut senden, am Drucker prüfen. Datei: " + name + " · " + ex.Message, ex);
            }
        }
        finally
        {
            // Cancelling lifetime stops ReadLoop. Its own exceptions are ignored, so the method's
            // result or original error stands.
            lifetime.Cancel();
            try { await reader; } catch { }
        }
    }
}
