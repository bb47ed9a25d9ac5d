/*
 * Opens the Windows colour chooser for one filament or body colour. Callers pass and receive
 * 0xRRGGBB, while the system dialog works in 0x00BBGGRR, so red and blue are swapped both ways.
 * The sixteen custom colours live for the whole session, so a mixed colour can be picked again.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DorlaLix.App;

internal static class NativeFilamentColorDialog
{
    [StructLayout(LayoutKind.Sequential)]
    private struct ChooseColorData
    {
        public int Size;
        public IntPtr Owner, Instance;
        public int Result;
        public IntPtr CustomColors;
        public int Flags;
        public IntPtr CustomData, Hook, Template;
    }

    /// <summary>
    /// RgbInit opens the dialog on the given colour, FullOpen shows the mixer, AnyColor allows
    /// colours the display cannot show exactly.
    /// </summary>
    private const int RgbInit = 0x1, FullOpen = 0x2, AnyColor = 0x100;
    private static readonly int[] customColors = new int[16];

    [DllImport("comdlg32.dll", EntryPoint = "ChooseColorW")]
    private static extern bool ChooseColor(ref ChooseColorData data);

    /// <summary>
    /// Returns false when the user cancels; selected then holds the unchanged current colour.
    /// </summary>
    public static bool TryChoose(Window owner, uint current, out uint selected)
    {
        selected = current;
        var pinned = GCHandle.Alloc(customColors, GCHandleType.Pinned);
        try
        {
            var data = new ChooseColorData
            {
                Size = Marshal.SizeOf<ChooseColorData>(),
                Owner = new WindowInteropHelper(owner).Handle,
                Result = (int)Swap(current),
                CustomColors = pinned.AddrOfPinnedObject(),
                Flags = RgbInit | FullOpen | AnyColor
            };
            if (!ChooseColor(ref data)) return false;
            selected = Swap((uint)data.Result);
            return true;
        }
        finally { pinned.Free(); }
    }

    /// <summary>
    /// Swaps the red and blue bytes and drops the top byte: 0xFF8000 becomes 0x0080FF.
    /// </summary>
    private static uint Swap(uint color) => (color & 0xFF) << 16 | (color & 0xFF00) | (color >> 16 & 0xFF);
}
