using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;

using ZalnoRel.ILo.Transport;

namespace ZalnoRel.ILo.Protocol;

/// <summary>
/// One command/console half of an iLO session: its own transport, handshake state, and write queue.
/// A session creates two of these (<see cref="ChannelType.Command"/> and <see cref="ChannelType.RemoteConsole"/>)
/// sharing one session key.
/// </summary>
internal sealed class ILoChannel : IAsyncDisposable
{
    private readonly ChannelType type;
    private readonly string sessionKey;
    private readonly Func<IILoTransport> transportFactory;
    private readonly Action<string>? log;

    // Replaced on a seize reconnect, so it cannot be readonly.
    private IILoTransport transport;

    // Writer task feeding from writeQueue → transport.SendAsync.
    private Task? writeLoop;

    /// <summary>
    /// Before the first connect the transport field is still null, so this reads false instead of
    /// throwing.
    /// </summary>
    internal bool Connected => transport?.Connected ?? false;

    // Unbounded FIFO so outbound commands are never dropped silently.
    private readonly Channel<byte[]> writeQueue = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true });

    /// <param name="transportFactory">
    /// Produces a fresh transport for each (re)connect.
    /// </param>
    internal ILoChannel(ChannelType type, string sessionKey, Func<IILoTransport> transportFactory, Action<string>? log)
    {
        this.type = type;
        this.sessionKey = sessionKey;
        this.transportFactory = transportFactory;
        this.log = log;
    }

    internal async Task<Handshake.HandshakeResult> ConnectAsync(
        ILoGeneration generation,
        TimeSpan probeTimeout,
        Func<CancellationToken, Task<bool>>? busyDecider,
        CancellationToken cancellationToken)
    {
        // Each connect builds a new transport, so a channel can be reconnected without reusing a
        // closed socket.
        transport = transportFactory();   // fresh transport per connect

        log?.Invoke($"connecting channel {type}");
        await transport.ConnectAsync(cancellationToken).ConfigureAwait(false);

        var result = await Handshake.NegotiateAsync(
            type, sessionKey, transport, generation, probeTimeout, busyDecider, 0, cancellationToken).ConfigureAwait(false);
        log?.Invoke($"handshake result: {result}");

        // "Console in Use" (2): ask the caller whether to seize the console.
        if (result.Result == (byte)Handshake.ServerStatus.ConsoleInUse && busyDecider != null)
        {
            var seize = await busyDecider(cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false);
            if (seize)
            {
                log?.Invoke($"console in use on {type}; reconnecting to seize");
                // The old transport is disposed before a new one replaces it, because the seize
                // has to go out on a fresh connection.
                await transport.DisposeAsync().ConfigureAwait(false);

                transport = transportFactory();
                await transport.ConnectAsync(cancellationToken).ConfigureAwait(false);

                result = await Handshake.NegotiateAsync(
                    type, sessionKey, transport, result.Generation, probeTimeout, busyDecider, openCommand: 1, cancellationToken).ConfigureAwait(false);
                log?.Invoke($"seize handshake result: {result}");
            }
        }

        return result;
    }

    internal void StartWriteLoop(CancellationToken cancellationToken, Action? onWriteFailure = null)
    {
        // The loop runs on the thread pool, and CancellationToken.None keeps Task.Run from
        // skipping it, so a cancelled loop still reaches its own cleanup.
        writeLoop = Task.Run(() => WriteLoopAsync(cancellationToken, onWriteFailure), CancellationToken.None);
    }

    /// <summary>
    /// TryWrite only returns false once the queue is completed by disposal or a write failure; the
    /// queue is unbounded, so there is no capacity limit.
    /// </summary>
    internal bool Send(byte[] message) => writeQueue.Writer.TryWrite(message);

    internal async Task<bool> RunReceiveLoopAsync(Func<ReadOnlyMemory<byte>, CancellationToken, Task> process, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var response = await transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                await process(response, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as a clean stop; any other exception returns false so the
                // caller can treat the channel as broken.
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke($"error in {type} channel processor: {ex.Message}");
                return false;
            }
        }

        return true;
    }

    private async Task WriteLoopAsync(CancellationToken cancellationToken, Action? onWriteFailure)
    {
        try
        {
            await foreach (var message in writeQueue.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                await transport.SendAsync(message, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
        catch (Exception ex)
        {
            log?.Invoke($"error in {type} channel writer: {ex.Message}");
            // Completing the queue with the error makes later Send calls return false instead of
            // queuing bytes that would never go out.
            writeQueue.Writer.TryComplete(ex);
            onWriteFailure?.Invoke();
        }
    }

    /// <summary>
    /// Completes the queue and waits until the write loop has sent what it already holds; called
    /// before <see cref="DisposeAsync"/>, which closes the transport first and so drops it.
    /// </summary>
    internal async Task FlushAsync()
    {
        writeQueue.Writer.TryComplete();
        if (writeLoop != null)
        {
            await writeLoop.ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the queue first lets ReadAllAsync end, so the write loop can finish once the
        // transport is closed.
        writeQueue.Writer.TryComplete();

        if (transport != null)
        {
            await transport.DisposeAsync().ConfigureAwait(false);
        }

        if (writeLoop != null)
        {
            try
            {
                // Awaited after the transport is closed so that a send in progress ends before
                // disposal returns.
                await writeLoop.ConfigureAwait(false);
            }
            catch
            {
                // write loop is cancelled during teardown; ignore
            }
        }
    }
}
