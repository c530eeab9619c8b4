/*
 * Keeps the set of held modifiers and ordinary keys and turns it into 8-byte keyboard reports.
 * Byte 0 holds the modifier bits, and bytes 2 to 7 hold up to six key usages in press order.
 * KeyDown and KeyUp update that state and return the report for the new state, so each call yields
 * the next report to send.
 */
using System.Collections.Generic;

namespace ZalnoRel.ILo.Input;

/// <summary>
/// Tracks held state + builds 8-byte HID keyboard reports. Deliberately session-agnostic: turning a report
/// into wire bytes is the caller's job.
/// </summary>
internal sealed class ILoKeyboard
{
    public const int ReportLength = 8;
    private const int FirstKeySlot = 2;
    private const int KeySlots = 6;

    private byte modifierMask;
    /// <summary>
    /// Keeps press order. Usage 0 and keys already held are never added, so each held key fills
    /// exactly one slot.
    /// </summary>
    private readonly List<byte> pressedKeys = new List<byte>();

    public bool AnyPressed => modifierMask != 0 || pressedKeys.Count > 0;
    
    public byte[] KeyDown(byte usage)
    {
        if (HidUsage.IsModifier(usage))
        {
            modifierMask |= HidUsage.ModifierBit(usage);
        }
        else if (usage != 0 && !pressedKeys.Contains(usage))
        {
            pressedKeys.Add(usage);
        }

        return BuildReport();
    }

    public byte[] KeyUp(byte usage)
    {
        if (HidUsage.IsModifier(usage))
        {
            modifierMask &= (byte)~HidUsage.ModifierBit(usage);
        }
        else
        {
            pressedKeys.Remove(usage);
        }

        return BuildReport();
    }

    public byte[] ReleaseAll()
    {
        modifierMask = 0;
        pressedKeys.Clear();
        // Returns an all-zero report, the same as BuildReport would give with nothing held.
        return new byte[ReportLength];
    }

    public byte[] CurrentReport() => BuildReport();
    
    public static byte[] BuildSingle(byte modifierMask, byte usage) =>
        new byte[ReportLength]
        {
            modifierMask, 0, usage, 0, 0, 0, 0, 0
        };

    private byte[] BuildReport()
    {
        var report = new byte[ReportLength];
        report[0] = modifierMask;

        // More keys than slots: report rollover in every key slot.
        if (pressedKeys.Count > KeySlots)
        {
            for (int slot = FirstKeySlot; slot < ReportLength; slot++)
            {
                report[slot] = 1;
            }

            return report;
        }

        for (int i = 0; i < pressedKeys.Count; i++)
        {
            report[FirstKeySlot + i] = pressedKeys[i];
        }

        return report;
    }
}
