using System;

namespace ZalnoRel.ILo.Input;

/// <summary>
/// Packs an iLO absolute mouse report: 0..3000 per axis, little-endian pairs,
/// buttons in byte 6, scroll direction in byte 7, remaining bytes zero.
/// </summary>
internal static class ILoMouseReport
{
    /// <summary>Display width/height are normalized to this range before packing.</summary>
    public const int Range = 3000;

    /// <param name="x">Logical screen X in pixels (0 .. displayWidth-1).</param>
    /// <param name="y">Logical screen Y in pixels (0 .. displayHeight-1).</param>
    /// <param name="delta">Wheel delta; 0 for no scroll.</param>
    /// <param name="buttonMask">Button bits written to byte 6.</param>
    /// <param name="displayWidth">Remote framebuffer width.</param>
    /// <param name="displayHeight">Remote framebuffer height.</param>
    public static byte[] Build(int x, int y, int delta, byte buttonMask, int displayWidth, int displayHeight)
    {
        var report = new byte[8];

        if (displayWidth > 0 && displayHeight > 0)
        {
            // clamp each axis to 0..1 before scaling
            decimal normalisedX = (decimal)x / displayWidth;
            // For example, x 960 on a 1920-wide display gives 0.5 and scales to 1500; values
            // outside the display are clamped to 0 or 3000.
            x = (int)Math.Round(Range * Math.Min(1, Math.Max(0, normalisedX)));

            decimal normalisedY = (decimal)y / displayHeight;
            // Decimal arithmetic keeps the rounding exact, so the far edge maps to 3000 exactly;
            // 3000 needs both bytes (0xB8, 0x0B).
            y = (int)Math.Round(Range * Math.Min(1, Math.Max(0, normalisedY)));
        }
        else
        {
            // Avoid dividing by zero on an unknown display size.
            x = 0;
            y = 0;
        }

        // byte[0]=x_lo, byte[1]=x_hi
        report[0] = (byte)x;
        report[1] = (byte)(x >> 8);
        // byte[2]=y_lo, byte[3]=y_hi
        report[2] = (byte)y;
        report[3] = (byte)(y >> 8);
        
        // byte[6]: buttons and byte[7]: scroll
        report[6] = buttonMask;
        if (delta != 0)
        {
            // Only the sign of the delta is sent, so every wheel event scrolls by exactly one step
            // whatever its size.
            report[7] = (byte)(delta > 0 ? +1 : 0xFF); // scroll up = 0x01; scroll down = 0xFF (two's complement)
        }

        return report;
    }
}
