/*
 * The project palette: one colour per ACE slot, two units of four bays.
 */
namespace DorlaLix.Core;

public static class Palette
{
    public const int Size = 8;
}
