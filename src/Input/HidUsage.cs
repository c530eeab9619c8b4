namespace ZalnoRel.ILo.Input;

/// <summary>USB HID keyboard usages and the modifier bits of report byte 0.</summary>
internal static class HidUsage
{
    public const byte LeftControl = 0xE0;
    public const byte LeftShift = 0xE1;
    public const byte RightGui = 0xE7;

    /// <summary>True for the eight modifier usages, left Ctrl (0xE0) to right GUI (0xE7).</summary>
    public static bool IsModifier(byte usage) => usage >= LeftControl && usage <= RightGui;

    /// <summary>The bit of report byte 0 for a modifier usage: 0xE0 gives 0x01, 0xE7 gives 0x80.</summary>
    public static byte ModifierBit(byte usage) => (byte)(1 << (usage - LeftControl));
}
