// Stand-in for the GTA V resource format library (CodeWalker), written from this project's callers
// (CreatorYddDocument, CreatorYddExport). It does not read or write real game files: it only
// understands the self-defined container produced by YddFile.Save.
namespace CodeWalker.GameFiles;

/// <summary>Array of referenced resource objects; callers only use data_items.</summary>
public class ResourcePointerArray64<T>
{
    public T[] data_items;
}

/// <summary>Array of inline resource structures; callers only use data_items.</summary>
public class ResourceSimpleList64<T>
{
    public T[] data_items;
}

public static class RpfResourceFileEntry
{
    /// <summary>
    /// Decodes a section-size flag word of the stand-in container: the low 27 bits count 16-byte
    /// units, the upper 5 bits are reserved and ignored. The result always fits in an int.
    /// </summary>
    public static int GetSizeFromFlags(uint flags) => (int)((flags & 0x07FFFFFFu) << 4);

    /// <summary>Inverse of GetSizeFromFlags for a size that is a multiple of 16.</summary>
    internal static uint GetFlagsFromSize(long size)
    {
        if (size < 0 || size % 16 != 0 || size / 16 > 0x07FFFFFF) throw new InvalidDataException("Resource section too large.");
        return (uint)(size / 16);
    }
}

public static class JenkHash
{
    /// <summary>Jenkins one-at-a-time hash over the UTF-8 bytes of the lower-cased string.</summary>
    public static uint GenHash(string text)
    {
        if (text == null) return 0;
        uint h = 0;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(text.ToLowerInvariant()))
        {
            h += b; h += h << 10; h ^= h >> 6;
        }
        h += h << 3; h ^= h >> 11; h += h << 15;
        return h;
    }
}
