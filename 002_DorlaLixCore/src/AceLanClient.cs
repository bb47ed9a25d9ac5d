namespace DorlaLix.Core;

public static class AceLanClient
{
    public static Task<AceSlot[]> Read(string ip, CancellationToken ct = default) => throw new NotImplementedException();
}
