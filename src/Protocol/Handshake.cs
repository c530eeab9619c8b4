/*
 * Performs the opening exchange on one iLO connection and reports the raw status byte, whether it
 * succeeded and which generation's path was used. NegotiateAsync picks the path by generation. V4
 * and earlier wait for a server hello and then send a connect command carrying the session key. V5
 * and later send a 54-byte client hello first. V6 waits up to probeTimeout for a server hello,
 * takes the older path if one arrives and the newer one otherwise. On the older path, a Busy reply
 * becomes a seize request when a busyDecider is supplied and returns true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalnoRel.ILo.Protocol;

internal static class Handshake
{
    /// <summary>
    /// These are the status bytes a server sends as the first byte of a reply. Both paths expect
    /// Authenticate as the hello, and the older path treats Authenticated as success.
    /// </summary>
    internal enum ServerStatus : byte
    {
        Success = 0,
        CommandDenied = 1,
        ConsoleInUse = 2,
        NotSupported = 3,
        BadRequest = 4,
        InternalError = 5,
        NoFreeSessions = 6,
        NotLicensed = 7,
        Authenticate = 80,
        Denied = 81,
        Authenticated = 82,
        Busy = 83,
        Drop = 84,
        Seize = 85,
        Share = 86,
        NoLicense = 87,
        NoSessions = 88,
        BusyNoMurc = 89,
        HandshakeError = 255
    }

    internal sealed class HandshakeResult
    {
        public byte Result { get; }        // raw status byte (map through ServerStatus when needed)
        public bool Success { get; }
        public ILoGeneration Generation { get; }

        internal HandshakeResult(byte result, bool success, ILoGeneration generation)
        {
            Result = result;
            Success = success;
            Generation = generation;
        }

        public override string ToString() => $"{Success} ({Result}, {Generation})";
    }

    /// <summary>
    /// Older generations lead with a server hello (80) and we use that for handshake detection;
    /// ILO5 is acceptor-first and sends nothing until we speak.
    /// ILO6 gets a short probe window before falling back to the client hello.
    /// </summary>
    internal static async Task<HandshakeResult> NegotiateAsync(
        ChannelType channel,
        string sessionKey,
        Transport.IILoTransport transport,
        ILoGeneration generation,
        TimeSpan probeTimeout,
        Func<CancellationToken, Task<bool>>? busyDecider = null,
        byte openCommand = 0,
        CancellationToken cancellationToken = default)
    {
        // On older generations the server speaks first, so its hello is read before anything is
        // sent.
        if (generation == ILoGeneration.V4OrEarlier)
        {
            var hello = await transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            return await NegotiateV4AndEarlierAsync(hello, channel, sessionKey, transport, busyDecider, cancellationToken)
                .ConfigureAwait(false);
        }

        // Kick off the server-hello receive once; the same task is reused below.
        var receiveTask = transport.ReceiveAsync(cancellationToken);

        if (generation == ILoGeneration.V6)
        {
            // ILO6 probe: wait briefly for the server to speak first.
            var winner = await Task.WhenAny(receiveTask, Task.Delay(probeTimeout, cancellationToken)).ConfigureAwait(false);
            // If a hello arrives within probeTimeout, the older path is used even though V6 was
            // requested, and the result reports V4OrEarlier.
            if (winner == receiveTask)
            {
                var hello = await receiveTask.ConfigureAwait(false);
                return await NegotiateV4AndEarlierAsync(hello, channel, sessionKey, transport, busyDecider, cancellationToken)
                    .ConfigureAwait(false);
            }

            // else: timed out; fall through to the ILO5 path
            cancellationToken.ThrowIfCancellationRequested();
        }

        // For V5 and later, and for V6 after the probe times out, the pending receiveTask is
        // handed on, so the read already started is reused rather than issued again.
        return await NegotiateV5AndLaterAsync(receiveTask, channel, sessionKey, openCommand, transport, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<HandshakeResult> NegotiateV4AndEarlierAsync(
        ReadOnlyMemory<byte> serverHello,
        ChannelType channel,
        string sessionKey,
        Transport.IILoTransport transport,
        Func<CancellationToken, Task<bool>>? busyDecider,
        CancellationToken cancellationToken)
    {
        // A missing hello, or one that does not start with Authenticate, fails with HandshakeError
        // before anything is sent.
        if (serverHello.Length < 1 || serverHello.Span[0] != (byte)ServerStatus.Authenticate)
        {
            return new HandshakeResult((byte)ServerStatus.HandshakeError, false, ILoGeneration.V4OrEarlier);
        }

        // Channel -> connect command
        IrcMessages.Commands connectCommand;
        switch (channel)
        {
            case ChannelType.Command:
                connectCommand = IrcMessages.Commands.CmdConnect;
                break;
            case ChannelType.RemoteConsole:
                connectCommand = IrcMessages.Commands.RcConnect;
                break;
            default:
                // Only Command and RemoteConsole have connect commands; any other channel fails
                // here without sending.
                return new HandshakeResult((byte)ServerStatus.HandshakeError, false, ILoGeneration.V4OrEarlier);
        }

        var sessionKeyBytes = System.Text.Encoding.ASCII.GetBytes(sessionKey);
        var connectMessage = IrcMessages.Build(connectCommand, sessionKeyBytes);
        await transport.SendAsync(connectMessage, cancellationToken).ConfigureAwait(false);

        var response = await transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
        // An empty reply becomes status 0, which is not Authenticated, so the result reports
        // failure.
        byte status = response.Length > 0 ? response.Span[0] : (byte)0;

        // With no decider, or a decider that declines, the Busy status is returned as a failure.
        // After a seize, only the reply to SeizeConnection decides success.
        if (status == (byte)ServerStatus.Busy && busyDecider != null)
        {
            var seize = await busyDecider(cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false);
            if (seize)
            {
                var seizeMsg = IrcMessages.Build(IrcMessages.Commands.SeizeConnection, ReadOnlySpan<byte>.Empty);
                await transport.SendAsync(seizeMsg, cancellationToken).ConfigureAwait(false);
                response = await transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                status = response.Length > 0 ? response.Span[0] : (byte)0;
            }
        }

        return new HandshakeResult(status, status == (byte)ServerStatus.Authenticated, ILoGeneration.V4OrEarlier);
    }
    private static async Task<HandshakeResult> NegotiateV5AndLaterAsync(
        Task<ReadOnlyMemory<byte>> receiveTask,
        ChannelType channel,
        string sessionKey,
        byte openCommand,
        Transport.IILoTransport transport,
        CancellationToken cancellationToken)
    {
        var hello = BuildClientHello(sessionKey, openCommand, channel);
        await transport.SendAsync(hello, cancellationToken).ConfigureAwait(false);

        var serverHello = await receiveTask.ConfigureAwait(false);

        // The reply read after the client hello must start with Authenticate. That byte is
        // reported as Authenticated and success. Any other reply is reported as Authenticate with
        // success false.
        if (serverHello.Length < 1 || serverHello.Span[0] != (byte)ServerStatus.Authenticate)
        {
            return new HandshakeResult((byte)ServerStatus.Authenticate, false, ILoGeneration.V5OrLater);
        }

        return new HandshakeResult((byte)ServerStatus.Authenticated, true, ILoGeneration.V5OrLater);
    }

    /// <summary>Builds the 54-byte ILO5+ client hello.</summary>
    internal static byte[] BuildClientHello(string sessionKey, byte openCommand, ChannelType channel)
    {
        // A null or empty key throws ArgumentNullException, and a key that does not encode to
        // exactly 32 ASCII bytes throws ArgumentException.
        if (string.IsNullOrEmpty(sessionKey)) throw new ArgumentNullException(nameof(sessionKey));
        var keyLength = System.Text.Encoding.ASCII.GetByteCount(sessionKey);
        if (keyLength != 32) throw new ArgumentException($"invalid session key with length {keyLength}");

        // layout: [0..16) zeros, [16] open byte, [17] channel byte, last 32 bytes session key
        var packed = new byte[54];
        packed[16] = openCommand;
        packed[17] = (byte)channel;
        // The key fills bytes 22 to 53, so bytes 18 to 21 stay zero along with the leading 16.
        System.Text.Encoding.ASCII.GetBytes(sessionKey.AsSpan(), packed.AsSpan(packed.Length - 32));
        return packed;
    }
}
