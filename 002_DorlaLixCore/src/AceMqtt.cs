namespace DorlaLix.Core;

public static class AceMqtt
{
    public sealed record Packet(byte Header, byte[] Body);
    public static Task Connect(Stream stream, string user, string password, CancellationToken ct) => throw new NotImplementedException();
    public static Task Subscribe(Stream stream, string topicFilter, CancellationToken ct) => throw new NotImplementedException();
    public static Task Publish(Stream stream, string topic, string json, CancellationToken ct) => throw new NotImplementedException();
    public static Task<Packet> Read(Stream stream, CancellationToken ct) => throw new NotImplementedException();
    public static (string Topic, byte[] Payload) Payload(Packet packet) => throw new NotImplementedException();
}
