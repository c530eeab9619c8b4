/*
 * Unit tests of the input encoding: the US-layout ASCII-to-HID mapping with its shift flag, the
 * 8-byte keyboard report that ILoKeyboard keeps, and the scaled mouse report.
 */
using ZalnoRel.ILo.Input;
using Xunit;

namespace ZalnoRel.ILo.Tests;

public sealed class InputTests
{
    [Fact]
    public void AsciiHidMapFollowsTheUsLayout()
    {
        Assert.True(AsciiHidMap.TryMap('a', out var usage, out var shift));
        Assert.Equal((0x04, false), (usage, shift));
        Assert.True(AsciiHidMap.TryMap('B', out usage, out shift));
        Assert.Equal((0x05, true), (usage, shift));
        // The digit row runs from 1 to 9 and then 0, so '9' is 0x26 and '0' follows at 0x27.
        AsciiHidMap.TryMap('9', out var nine, out _);
        AsciiHidMap.TryMap('0', out var zero, out _);
        Assert.Equal((0x26, 0x27), (nine, zero));
        Assert.True(AsciiHidMap.TryMap('!', out usage, out shift));
        Assert.Equal((0x1E, true), (usage, shift));
        Assert.False(AsciiHidMap.TryMap('é', out _, out _));
    }

    [Fact]
    public void KeyboardReportsHeldKeys()
    {
        var keyboard = new ILoKeyboard();
        Assert.Equal(new byte[] { 0x01, 0, 0, 0, 0, 0, 0, 0 }, keyboard.KeyDown(0xE0));
        keyboard.KeyDown(0x04);
        // Pressing a key that is already held gives the same report; the key takes no second slot.
        Assert.Equal(new byte[] { 0x01, 0, 0x04, 0, 0, 0, 0, 0 }, keyboard.KeyDown(0x04));
        for (byte key = 0x05; key <= 0x09; key++)
        {
            keyboard.KeyDown(key);
        }

        // Keys 0x04 to 0x09 fill the six key slots, so a seventh key turns every slot into 0x01,
        // the HID error-rollover usage, while the modifier byte stays 0x01.
        Assert.Equal(new byte[] { 0x01, 0, 1, 1, 1, 1, 1, 1 }, keyboard.KeyDown(0x0A));
        Assert.Equal(new byte[8], keyboard.ReleaseAll());
        Assert.False(keyboard.AnyPressed);
    }

    [Fact]
    public void MouseReportScalesClampsAndSignsTheWheel()
    {
        // 960 of 1920 and 540 of 1080 both become 1500 (0x05DC, little-endian). Buttons land in
        // byte 6, and a wheel of 5 is sent as +1.
        Assert.Equal(new byte[] { 0xDC, 0x05, 0xDC, 0x05, 0, 0, 2, 0x01 }, ILoMouseReport.Build(960, 540, 5, 2, 1920, 1080));
        // -5 clamps to 0, 5000 clamps to the far edge 3000 (0x0BB8), and a wheel of -3 becomes -1
        // (0xFF).
        Assert.Equal(new byte[] { 0, 0, 0xB8, 0x0B, 0, 0, 0, 0xFF }, ILoMouseReport.Build(-5, 5000, -3, 0, 1920, 1080));
        // A zero display size gives an all-zero report.
        Assert.Equal(new byte[8], ILoMouseReport.Build(960, 540, 0, 0, 0, 0));
    }
}
