/*
 * MQTT 3.1.1 client framing over an already open (TLS) stream, as the LAN clients need it: Connect
 * sends CONNECT with user and password and waits for an accepted CONNACK, Subscribe sends one
 * SUBSCRIBE at QoS 0 and waits for its SUBACK, Publish sends a QoS 0 PUBLISH. Read returns the next
 * packet as its first header byte and body; Payload splits a PUBLISH body into topic and payload.
 */
using System.Buffers.Binary;
using System.Text;

namespace DorlaLix.Core;

public static class AceMqtt
{
    /// <summary>Header is the fixed header's first byte (type in the upper four bits, 3 = PUBLISH).</summary>
    public sealed record Packet(byte Header, byte[] Body);

    static int packetId;

    /// <summary>UTF-8 string with its two-byte big-endian length, as MQTT writes every string.</summary>
    static void String(MemoryStream m, string value)
    {
        byte[] b = Encoding.UTF8.GetBytes(value);
        m.WriteByte((byte)(b.Length >> 8)); m.WriteByte((byte)b.Length); m.Write(b);
    }

    /// <summary>Writes header, remaining length (7 bits per byte, high bit = more) and body in one write.</summary>
    static async Task Send(Stream stream, byte header, MemoryStream body, CancellationToken ct)
    {
        var frame = new MemoryStream();
        frame.WriteByte(header);
        for (long n = body.Length; ;) { byte d = (byte)(n % 128); n /= 128; frame.WriteByte(n > 0 ? (byte)(d | 128) : d); if (n == 0) break; }
        body.Position = 0; body.CopyTo(frame);
        await stream.WriteAsync(frame.GetBuffer().AsMemory(0, (int)frame.Length), ct);
        await stream.FlushAsync(ct);
    }

    public static async Task Connect(Stream stream, string user, string password, CancellationToken ct)
    {
        var m = new MemoryStream();
        String(m, "MQTT");
        // Level 4 (3.1.1); flags: user name, password, clean session; keep-alive 60 s.
        m.Write([4, 0xC2, 0, 60]);
        String(m, "DorlaLix" + Guid.NewGuid().ToString("N")[..12]);
        String(m, user); String(m, password);
        await Send(stream, 0x10, m, ct);
        Packet ack = await Read(stream, ct);
        if (ack.Header >> 4 != 2 || ack.Body.Length < 2) throw new InvalidDataException("MQTT: keine Verbindungsbestätigung.");
        if (ack.Body[1] != 0) throw new InvalidOperationException("MQTT-Anmeldung abgelehnt (Code " + ack.Body[1] + ").");
    }

    public static async Task Subscribe(Stream stream, string topicFilter, CancellationToken ct)
    {
        ushort id = (ushort)(Interlocked.Increment(ref packetId) % 65535 + 1);
        var m = new MemoryStream();
        m.WriteByte((byte)(id >> 8)); m.WriteByte((byte)id);
        String(m, topicFilter); m.WriteByte(0);
        await Send(stream, 0x82, m, ct);
        // Packets that arrive before the SUBACK (e.g. a PINGRESP) are skipped.
        while (true)
        {
            Packet p = await Read(stream, ct);
            if (p.Header >> 4 != 9 || p.Body.Length < 3 || BinaryPrimitives.ReadUInt16BigEndian(p.Body) != id) continue;
            if (p.Body[2] == 0x80) throw new InvalidOperationException("MQTT-Abonnement abgelehnt.");
            return;
        }
    }

    public static Task Publish(Stream stream, string topic, string json, CancellationToken ct)
    {
        var m = new MemoryStream();
        String(m, topic); m.Write(Encoding.UTF8.GetBytes(json));
        return Send(stream, 0x30, m, ct);
    }

    public static async Task<Packet> Read(Stream stream, CancellationToken ct)
    {
        byte[] one = new byte[1];
        await stream.ReadExactlyAsync(one, ct);
        byte header = one[0];
        int length = 0;
        for (int shift = 0; ; shift += 7)
        {
            if (shift > 21) throw new InvalidDataException("MQTT: ungültige Paketlänge.");
            await stream.ReadExactlyAsync(one, ct);
            length |= (one[0] & 127) << shift;
            if ((one[0] & 128) == 0) break;
        }
        byte[] body = new byte[length];
        await stream.ReadExactlyAsync(body, ct);
        return new Packet(header, body);
    }

    /// <summary>QoS 1 and 2 publishes carry a packet id after the topic, which is skipped.</summary>
    public static (string Topic, byte[] Payload) Payload(Packet packet)
    {
        byte[] b = packet.Body;
        if (packet.Header >> 4 != 3 || b.Length < 2) throw new InvalidDataException("MQTT: kein PUBLISH-Paket.");
        int n = BinaryPrimitives.ReadUInt16BigEndian(b);
        int start = 2 + n + (((packet.Header >> 1) & 3) > 0 ? 2 : 0);
        if (start > b.Length) throw new InvalidDataException("MQTT: PUBLISH-Paket zu kurz.");
        return (Encoding.UTF8.GetString(b, 2, n), b[start..]);
    }
}
