/*
 * Monitors and controls one printer on the local network. It fetches a token over HTTP, logs in
 * with a signed request, and decrypts the MQTT credentials and client certificate it gets back. It
 * then opens an MQTT session over TLS and turns the printer's reports into `PrinterStatus`
 * snapshots. Callers on other threads queue at most one abort, one speed and one temperature
 * request, and can toggle the camera. `Run`'s single loop serves these through shared fields read
 * with `Volatile`/`Interlocked`. Each command is sent only after a fresh status reply matches the
 * snapshot the caller saw.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace DorlaLix.Core;

public sealed class PrinterMonitorClient
{
    /// <summary>
    /// Camera state is a wanted flag plus a revision counter; `Run` compares the revision with the
    /// last one it sent, so rapid toggles collapse into one command carrying the latest flag.
    /// </summary>
    private int cameraRequested;
    private int cameraRevision;
    /// <summary>
    /// Each of these holds at most one pending request of its kind, installed by a `Request*`
    /// method and cleared by compare-exchange from `Run` or the reject/finish helpers.
    /// </summary>
    private AbortRequest? abortRequest;
    private SpeedRequest? speedRequest;
    private TemperatureRequest? temperatureRequest;

    /// <summary>
    /// Lowercase hex of the UTF-8 MD5 digest, always 32 characters; `Run` nests it for the login
    /// signature.
    /// </summary>
    private static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>
    /// Reads a required string field; a missing key or a non-string value throws from
    /// `JsonElement`, and a JSON null becomes `InvalidDataException`.
    /// </summary>
    private static string Str(JsonElement element, string key) => element.GetProperty(key).GetString() ?? throw new InvalidDataException("Fehlendes LAN-Feld: " + key);

    /// <summary>
    /// Validation failures come back as an already-faulted task rather than a thrown exception, so
    /// callers handle both paths by awaiting.
    /// </summary>
    public Task RequestAbort(PrinterStatus expected)
    {
        if (!PrinterAbortGuard.CanAbort(expected, DateTimeOffset.UtcNow)) return Task.FromException(new InvalidOperationException("Druckerstatus nicht aktuell."));
        var request = new AbortRequest(expected);
        // Compare-exchange against null lets only one abort wait at a time; a second caller gets a
        // faulted task while the first stays pending. The returned task completes only when `Run`
        // sends the stop command or gives up.
        if (Interlocked.CompareExchange(ref abortRequest, request, null) != null)
            return Task.FromException(new InvalidOperationException("Abbruch wird bereits bearbeitet."));
        return request.Done.Task;
    }

    private void RejectAbort(AbortRequest request, string text)
    {
        // Clears the field only if it still holds this exact request, so a request already claimed
        // by `Run` or a newer one is never faulted here.
        if (Interlocked.CompareExchange(ref abortRequest, null, request) == request)
            request.Done.TrySetException(new InvalidOperationException(text));
    }

    public Task RequestSpeed(PrinterStatus expected, int mode)
    {
        if (!PrinterFirmwareSpeed.CanChange(expected, DateTimeOffset.UtcNow) || !PrinterFirmwareSpeed.Supported(mode))
            return Task.FromException(new InvalidOperationException("Kein bestätigter Druck bzw. Firmwaremodus."));
        var request = new SpeedRequest(expected, mode);
        // Same single-slot rule as for aborts; `mode` was already checked against the supported
        // firmware modes.
        if (Interlocked.CompareExchange(ref speedRequest, request, null) != null)
            return Task.FromException(new InvalidOperationException("Geschwindigkeitswechsel wird bereits bearbeitet."));
        return request.Done.Task;
    }

    private void FinishSpeed(SpeedRequest request, string? error)
    {
        // A null `error` means success; the compare-exchange makes a second finish of the same
        // request a no-op.
        if (Interlocked.CompareExchange(ref speedRequest, null, request) != request) return;
        if (error == null) request.Done.TrySetResult(true);
        else request.Done.TrySetException(new InvalidOperationException(error));
    }

    public Task RequestTemperature(PrinterStatus expected, int? nozzle, int? bed)
    {
        if (!PrinterTemperature.Valid(nozzle, bed) || !PrinterTemperature.CanChange(expected, DateTimeOffset.UtcNow))
            return Task.FromException(new InvalidOperationException("Temperatur oder Druckstatus ungültig."));
        var request = new TemperatureRequest(expected, nozzle, bed);
        if (Interlocked.CompareExchange(ref temperatureRequest, request, null) != null)
            return Task.FromException(new InvalidOperationException("Temperaturänderung läuft bereits."));
        return request.Done.Task;
    }

    private void FinishTemperature(TemperatureRequest request, string? error)
    {
        if (Interlocked.CompareExchange(ref temperatureRequest, null, request) != request) return;
        if (error == null) request.Done.TrySetResult(true);
        else request.Done.TrySetException(new InvalidOperationException(error));
    }

    public void SetCamera(bool enabled)
    {
        // The flag is written before the revision is bumped, so once `Run` sees a new revision,
        // the flag it then reads is at least as new. Example: `SetCamera(true)` then
        // `SetCamera(false)` before the loop runs raises the revision by two, and only
        // `stopCapture` is sent.
        Volatile.Write(ref cameraRequested, enabled ? 1 : 0);
        Interlocked.Increment(ref cameraRevision);
    }

    public async Task Run(string ip, IProgress<PrinterStatus> progress, IProgress<bool> cameraReady, CancellationToken ct)
    {
        if (!LanDiscovery.Private(ip)) throw new ArgumentException("Nur lokale IPv4-Adresse.");
        // The 25-second limit covers only the handshake; `ct` is switched back to the caller's
        // token once the subscription is in place.
        using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connectTimeout.CancelAfter(TimeSpan.FromSeconds(25));
        var lifetime = ct;
        ct = connectTimeout.Token;
        using var http = LanDiscovery.Client();
        var info = await LanDiscovery.Request(http, ip, "/info", HttpMethod.Get, ct);
        var token = Str(info, "token");
        if (token.Length < 32) throw new InvalidDataException("LAN-Token fehlt.");
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        // Three random bytes give a six-character hex nonce; the timestamp is the current Unix
        // time in milliseconds as text.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();
        // The first 16 token characters are used only for the signature, which is MD5 of (MD5 of
        // those 16 characters + ts + nonce); characters 16 to 31 become the AES key below.
        var signature = Md5(Md5(token[..16]) + ts + nonce);
        // The relative `ctrlInfoUrl` is resolved against the fixed base. If an absolute URL points
        // elsewhere, the check on the next line rejects it by scheme, host, port, user info or
        // fragment.
        var ctrl = new Uri(new Uri("http://" + ip + ":18910/"), Str(info, "ctrlInfoUrl"));
        if (ctrl.Scheme != "http" || ctrl.Host != ip || ctrl.Port != 18910 || ctrl.UserInfo != "" || ctrl.Fragment != "") throw new InvalidDataException("Unzulässiges LAN-Ziel.");
        // Login parameters are appended with `&` when the control URL already has a query,
        // otherwise with `?`; e.g. `/ctrl?a=1` becomes `/ctrl?a=1&ts=…`. Each run sends a new
        // random device id.
        var login = await LanDiscovery.Request(http, ip, ctrl.PathAndQuery + (ctrl.Query.Length > 0 ? "&" : "?") + $"ts={ts}&nonce={nonce}&sign={signature}&did=DorlaLix-{Guid.NewGuid():N}", HttpMethod.Post, ct);
        if (login.GetProperty("code").GetInt32() != 200) throw new InvalidDataException("LAN-Anmeldung abgelehnt.");
        var session = login.GetProperty("data");
        using var aes = Aes.Create();
        // The AES key is the UTF-8 bytes of token characters 16 to 31. The IV is the session
        // token, and the decrypted `info` field must parse as JSON holding the broker settings.
        aes.Key = Encoding.UTF8.GetBytes(token[16..32]);
        aes.IV = Encoding.UTF8.GetBytes(Str(session, "token"));
        using var dec = aes.CreateDecryptor();
        var encrypted = Convert.FromBase64String(Str(session, "info"));
        using var credentials = JsonDocument.Parse(dec.TransformFinalBlock(encrypted, 0, encrypted.Length));
        var settings = credentials.RootElement;
        var brokerUri = new Uri(Str(settings, "broker"));
        // The broker must use `mqtts` and the same host the login went to.
        if (brokerUri.Scheme != "mqtts" || brokerUri.Host != ip) throw new InvalidDataException("MQTT-Ziel stimmt nicht mit Drucker überein.");
        using var pem = X509Certificate2.CreateFromPem(Str(settings, "devicecrt").AsSpan(), Str(settings, "devicepk").AsSpan());
        // The PEM certificate and key are round-tripped through a PFX export so the key can be
        // used as a TLS client certificate on Windows.
        using var cert = new X509Certificate2(pem.Export(X509ContentType.Pfx));
        // `Uri.Port` is -1 for the unknown `mqtts` scheme when no port is given, so 8883 is used
        // then.
        using var tcp = new TcpClient(); await tcp.ConnectAsync(ip, brokerUri.Port > 0 ? brokerUri.Port : 8883, ct);
        await using var ssl = new SslStream(tcp.GetStream(), false, static (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = ip, ClientCertificates = new X509CertificateCollection { cert } }, ct);
        // `ToString` on the element yields the value whether the id arrives as a JSON string or
        // number.
        var mode = settings.GetProperty("modeId").ToString();
        var device = settings.GetProperty("deviceId").ToString();
        var root = "anycubic/anycubicCloud/v1/";
        await AceMqtt.Connect(ssl, Str(settings, "username"), Str(settings, "password"), ct);
        await AceMqtt.Subscribe(ssl, root + $"printer/public/{mode}/{device}/#", ct);
        // From here on, only the caller's token limits the loop and its operations.
        ct = lifetime;
        var telemetry = new PrinterTelemetry();
        var next = DateTimeOffset.MinValue;
        var sentRevision = 0;
        var video = false;
        // A read started in one iteration is kept across iterations, so the 250 ms wait below
        // never drops a partly received packet.
        Task<AceMqtt.Packet>? pending = null;
        // Publishes to the matching `web/printer` topic a JSON object with type, action,
        // millisecond timestamp, a fresh message id and optional data (serialized as null when
        // absent).
        async Task Send(string kind, string action, CancellationToken token, object? data = null) =>
            await AceMqtt.Publish(ssl, root + $"web/printer/{mode}/{device}/{kind}", JsonSerializer.Serialize(new { type = kind, action, timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), msgid = Guid.NewGuid().ToString(), data }), token);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var now = DateTimeOffset.UtcNow;
                // Every 5 seconds the three queries are sent and the current snapshot is reported.
                // Setting `next` to `MinValue` elsewhere forces this round on the next iteration.
                if (now >= next)
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(5000);
                    foreach (var kind in new[] { "info", "status", "tempature" }) await Send(kind, "query", timeout.Token);
                    next = now.AddSeconds(5);
                    progress.Report(telemetry.Snapshot(now, "LAN verbunden · Statusabfrage"));
                }
                // Abbruch benötigt einen frischen paarweisen Status.
                // Auch wenn ein Get fehlschlägt, darf kein alter Status gestoppt werden.
                var abort = Volatile.Read(ref abortRequest);
                if (abort != null)
                {
                    // An abort older than 12 seconds is dropped. Otherwise one info/status query
                    // pair is sent, and the reply is checked in the message handling below.
                    if (now - abort.Created >= TimeSpan.FromSeconds(12))
                        RejectAbort(abort, "Keine aktuelle Auftragsbestätigung vom Drucker. Kein Abbruchbefehl gesendet.");
                    else if (!abort.Queried)
                    {
                        abort.Queried = true;
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        timeout.CancelAfter(5000);
                        await Send("info", "query", timeout.Token); await Send("status", "query", timeout.Token);
                    }
                }
                var pendingSpeed = Volatile.Read(ref speedRequest);
                if (pendingSpeed != null)
                {
                    // The error text depends on `Sent`: with no command sent yet, no matching job
                    // was seen; with a command sent, the readback never matched.
                    if (now - pendingSpeed.Created >= TimeSpan.FromSeconds(25))
                        FinishSpeed(pendingSpeed, pendingSpeed.Sent == null ? "Kein aktueller Druckauftrag bestätigt. Kein Geschwindigkeitsbefehl gesendet."
                            : "Firmwaremodus nicht bestätigt. Bitte am Drucker prüfen; keine automatische Wiederholung.");
                    else if (Volatile.Read(ref abortRequest) != null)
                        FinishSpeed(pendingSpeed, "Druckabbruch angefordert. Geschwindigkeitswechsel beendet.");
                    else if (!pendingSpeed.Queried)
                    {
                        pendingSpeed.Queried = true;
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        timeout.CancelAfter(5000);
                        await Send("info", "query", timeout.Token); await Send("status", "query", timeout.Token);
                    }
                }
                var pendingHeat = Volatile.Read(ref temperatureRequest);
                if (pendingHeat != null)
                {
                    if (now - pendingHeat.Created >= TimeSpan.FromSeconds(25))
                        FinishTemperature(pendingHeat, pendingHeat.Sent == null ? "Kein aktueller Druckauftrag bestätigt." : "Temperatur nicht bestätigt. Bitte am Drucker prüfen.");
                    else if (Volatile.Read(ref abortRequest) != null)
                        FinishTemperature(pendingHeat, "Druckabbruch angefordert.");
                    else if (!pendingHeat.Queried)
                    {
                        pendingHeat.Queried = true;
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        timeout.CancelAfter(5000);
                        await Send("info", "query", timeout.Token);
                        await Send("status", "query", timeout.Token);
                        // Temperature requests also ask for temperatures, because the send and
                        // confirm steps check `LastTemperature`.
                        await Send("tempature", "query", timeout.Token);
                    }
                }
                var revision = Volatile.Read(ref cameraRevision);
                if (revision != sentRevision)
                {
                    var wanted = Volatile.Read(ref cameraRequested) != 0;
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(5000);
                    await Send("video", wanted ? "startCapture" : "stopCapture", timeout.Token);
                    // `video` remembers the last state sent so the `finally` block can stop a
                    // running capture.
                    video = wanted; sentRevision = revision;
                    cameraReady.Report(wanted);
                }
                pending ??= AceMqtt.Read(ssl, ct);
                // If no packet arrives within 250 ms, the loop goes round again to serve queries
                // and requests. After cancellation the delay task completes, the wait returns it,
                // and the `while` condition ends the loop.
                if (await Task.WhenAny(pending, Task.Delay(250, ct)) != pending) continue;
                var packet = await pending;
                pending = null;
                // Only MQTT PUBLISH packets (type 3 in the high nibble of the fixed header) carry
                // printer data.
                if (packet.Header >> 4 != 3) continue;
                var (publishedTopic, bytes) = AceMqtt.Payload(packet);
                var candidateRoot = root + $"printer/public/{mode}/{device}/";
                if (!publishedTopic.StartsWith(candidateRoot, StringComparison.Ordinal)) continue;
                try
                {
                    using var doc = JsonDocument.Parse(bytes);
                    var message = doc.RootElement;
                    if (message.ValueKind != JsonValueKind.Object) continue;
                    // The section is the first topic segment after the device prefix, e.g.
                    // `status` for `…/status/report`. A string `type` naming one of the four known
                    // sections overrides it.
                    var section = publishedTopic[candidateRoot.Length..].Split('/')[0];
                    if (message.TryGetProperty("type", out var typeProperty) && typeProperty.ValueKind == JsonValueKind.String && typeProperty.GetString() is "info" or "status" or "print" or "tempature") section = typeProperty.GetString()!;
                    var received = DateTimeOffset.UtcNow;
                    telemetry.Accept(section, message, received);
                    var snapshot = telemetry.Snapshot(received, "LAN verbunden");
                    progress.Report(snapshot);
                    var change = Volatile.Read(ref speedRequest);
                    // The speed branch acts only on a fresh reply. Either this message updated
                    // status together with the job identity (or shows an idle printer), or it
                    // carried a speed readback with a job identity seen since the request was
                    // made.
                    if (change != null && change.Queried && received - change.Created < TimeSpan.FromSeconds(25)
                        && (snapshot.LastStatus == received && (snapshot.LastJobIdentity == received || PrinterAbortGuard.Idle(snapshot.State))
                            || snapshot.LastFirmwareSpeedReadback == received && snapshot.LastJobIdentity >= change.Created && PrinterFirmwareSpeed.CanChange(snapshot, received)))
                    {
                        // The checks run in order: a different or stopped job ends the request; a
                        // matching readback received after sending confirms it; an unsent request
                        // sends only if no abort is pending.
                        if (!PrinterFirmwareSpeed.SameJob(snapshot, change.Expected) || snapshot.State != "printing")
                            FinishSpeed(change, "Druckauftrag nicht mehr aktiv oder gewechselt. Geschwindigkeitswechsel beendet.");
                        else if (change.Sent != null && snapshot.LastFirmwareSpeedReadback == received && received >= change.Sent
                            && snapshot.FirmwareSpeedMode == change.Mode) FinishSpeed(change, null);
                        else if (change.Sent == null && PrinterFirmwareSpeed.CanChange(snapshot, received)
                            && snapshot.LastFirmwareSpeedReadback == received && Volatile.Read(ref abortRequest) == null)
                        {
                            // If the printer already runs the wanted mode, nothing is sent and the
                            // task succeeds.
                            if (snapshot.FirmwareSpeedMode == change.Mode) FinishSpeed(change, null);
                            else try
                            {
                                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                                timeout.CancelAfter(5000);
                                // `Sent` is stamped before publishing so any readback received
                                // after it can confirm the change.
                                change.Sent = DateTimeOffset.UtcNow;
                                await Send("print", "update", timeout.Token, PrinterFirmwareSpeed.BuildPayload(snapshot, change.Mode));
                                next = DateTimeOffset.MinValue; // Empfangspaar des Updates bestätigen
                            }
                            catch (Exception error) { FinishSpeed(change, "Geschwindigkeitsbefehl nicht bestätigt: " + error.Message); throw; }
                        }
                    }
                    var heat = Volatile.Read(ref temperatureRequest);
                    if (heat != null && heat.Queried && received - heat.Created < TimeSpan.FromSeconds(25))
                    {
                        // A fresh status pair showing a different job or a stopped print ends the
                        // temperature request first.
                        if (snapshot.LastStatus == received && (snapshot.LastJobIdentity == received || PrinterAbortGuard.Idle(snapshot.State))
                            && (!PrinterFirmwareSpeed.SameJob(snapshot, heat.Expected) || snapshot.State != "printing"))
                            FinishTemperature(heat, "Druckauftrag gewechselt. Temperaturänderung beendet.");
                        else if (heat.Sent != null && snapshot.LastTemperature == received && received >= heat.Sent && PrinterFirmwareSpeed.SameJob(snapshot, heat.Expected) && snapshot.State == "printing" && PrinterTemperature.Matches(snapshot, heat.Nozzle, heat.Bed))
                            FinishTemperature(heat, null);
                        else if (heat.Sent == null && snapshot.LastJobIdentity >= heat.Created && snapshot.LastTemperature >= heat.Created
                            && PrinterTemperature.CanChange(snapshot, received) && PrinterFirmwareSpeed.SameJob(snapshot, heat.Expected) && Volatile.Read(ref abortRequest) == null)
                        {
                            if (PrinterTemperature.Matches(snapshot, heat.Nozzle, heat.Bed)) FinishTemperature(heat, null);
                            else try
                            {
                                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                                timeout.CancelAfter(5000);
                                heat.Sent = DateTimeOffset.UtcNow;
                                await Send("print", "update", timeout.Token, PrinterTemperature.BuildPayload(snapshot, heat.Nozzle, heat.Bed));
                                next = DateTimeOffset.MinValue; // Empfangspaar verlangen
                            }
                            catch (Exception error) { FinishTemperature(heat, "Temperaturbefehl nicht bestätigt: " + error.Message); throw; }
                        }
                    }
                    var confirmed = Volatile.Read(ref abortRequest);
                    // The abort acts only on a status reply received within 12 seconds of the
                    // request that arrives with the job identity or shows an idle printer.
                    // `Validate` compares that reply with the caller's snapshot and returns a
                    // rejection reason or null.
                    if (confirmed != null && confirmed.Queried && received - confirmed.Created < TimeSpan.FromSeconds(12)
                        && snapshot.LastStatus == received && (snapshot.LastJobIdentity == received || PrinterAbortGuard.Idle(snapshot.State)))
                    {
                        var rejection = PrinterAbortGuard.Validate(snapshot, confirmed.Expected, received);
                        if (rejection != null) { RejectAbort(confirmed, rejection); continue; }
                        // Claiming the request with compare-exchange before sending frees the slot
                        // for new requests and means no other path can fault it once the stop
                        // command is under way.
                        if (Interlocked.CompareExchange(ref abortRequest, null, confirmed) != confirmed) continue;
                        try
                        {
                            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            timeout.CancelAfter(5000);
                            await Send("print", "stop", timeout.Token, PrinterAbortGuard.BuildPayload(snapshot));
                            confirmed.Done.TrySetResult(true);
                            // Success means the stop command was published; the forced query round
                            // then reports the printer's reaction.
                            next = DateTimeOffset.MinValue; // Empfangspaar des Abbruchs bestätigen
                        }
                        catch (Exception error)
                        {
                            confirmed.Done.TrySetException(new IOException("Abbruchbefehl nicht bestätigt. Bitte am Drucker prüfen.", error));
                            throw;
                        }
                    }
                }
                catch (JsonException) { }
            }
        }
        finally
        {
            // Any request still pending when the loop ends is failed, so no caller waits forever.
            // The abort slot is emptied by exchange because no later step may claim it.
            var heat = Volatile.Read(ref temperatureRequest);
            if (heat != null) FinishTemperature(heat, "LAN-Verbindung beendet. Temperatur nicht bestätigt.");
            var change = Volatile.Read(ref speedRequest);
            if (change != null) FinishSpeed(change, "LAN-Verbindung beendet. Firmwaremodus nicht bestätigt.");
            var abort = Interlocked.Exchange(ref abortRequest, null);
            if (abort != null) abort.Done.TrySetException(new IOException("LAN-Verbindung beendet. Kein weiterer Abbruchbefehl gesendet."));
            if (video) try
            {
                // A separate 2-second token is used because the caller's token may already be
                // cancelled. Errors are ignored since the connection may already be gone.
                using var timeout = new CancellationTokenSource(2000); await Send("video", "stopCapture", timeout.Token);
            }
            catch { }
        }
    }

    /// <summary>
    /// Built when a caller queues an abort; `Created` marks the start of the 12-second window.
    /// </summary>
    private sealed class AbortRequest(PrinterStatus expected)
    {
        public readonly PrinterStatus Expected = expected;
        public readonly DateTimeOffset Created = DateTimeOffset.UtcNow;
        /// <summary>
        /// Asynchronous continuations keep a caller's code from running inline on the monitor loop
        /// when the task completes.
        /// </summary>
        public readonly TaskCompletionSource<bool> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set and read only by `Run`, to send the confirming query once per request.
        /// </summary>
        public bool Queried;
    }

    private sealed class SpeedRequest(PrinterStatus expected, int mode)
    {
        public readonly PrinterStatus Expected = expected;
        public readonly int Mode = mode;
        public readonly DateTimeOffset Created = DateTimeOffset.UtcNow;
        public readonly TaskCompletionSource<bool> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Queried;
        /// <summary>
        /// Null until the command is published; afterwards, only readbacks received at or after
        /// this time can confirm the change.
        /// </summary>
        public DateTimeOffset? Sent;
    }

    private sealed class TemperatureRequest(PrinterStatus expected, int? nozzle, int? bed)
    {
        public readonly PrinterStatus Expected = expected;
        /// <summary>
        /// Null means that target is left unchanged; `PrinterTemperature.Valid` checked the pair
        /// before the request was built.
        /// </summary>
        public readonly int? Nozzle = nozzle, Bed = bed;
        public readonly DateTimeOffset Created = DateTimeOffset.UtcNow;
        public readonly TaskCompletionSource<bool> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Queried;
        public DateTimeOffset? Sent;
    }
}
