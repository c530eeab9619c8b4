/*
 * Defines the command codes and frames each message as a two-byte little-endian command followed
 * by the raw argument bytes. For example, CmdConnect (0x2002) with a 32-byte key gives 34 bytes
 * starting 02 20.
 */
using System;
using System.Buffers.Binary;

namespace ZalnoRel.ILo.Protocol;

internal static class IrcMessages
{
    internal enum Commands : ushort
    {
        RcConnect = 0x2001,
        CmdConnect = 0x2002,
        SeizeConnection = 85,
        ShareConnection = 86,
        PowerStatus = 0,
        Keyboard = 1,
        Mouse = 2,
        RequestResync = 5,
        Ack = 12
    }

    // Packs a little-endian u16 command followed by its arguments.
    internal static byte[] Build(Commands command) => Build((ushort)command, ReadOnlySpan<byte>.Empty);
    internal static byte[] Build(Commands command, ReadOnlySpan<byte> args) => Build((ushort)command, args);
    internal static byte[] Build(ushort command, ReadOnlySpan<byte> args)
    {
        // Empty arguments yield just the two command bytes.
        var buf = new byte[2 + args.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(buf, command);
        args.CopyTo(buf.AsSpan(2));
        return buf;
    }
}
