using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZalnoRel.ILo.Transport;

/// <summary>
/// <see cref="IILoTransport"/> over a WebSocket (ws:// or wss://): one binary message per send and
/// per receive. ClientWebSocket allows one receive at a time, so pending receives are chained and
/// served in the order they were called.
/// </summary>
internal sealed class WebSocketTransport : IILoTransport
{
    private readonly Uri uri;
    private readonly ClientWebSocket socket = new ClientWebSocket();
    private readonly object receiveGate = new object();
    private Task lastReceive = Task.CompletedTask;
    private volatile bool closing;

    internal WebSocketTransport(Uri uri)
    {
        this.uri = uri;
    }

    public bool Connected => socket.State == WebSocketState.Open;

    public Task ConnectAsync(CancellationToken cancellationToken) => socket.ConnectAsync(uri, cancellationToken);

    public Task SendAsync(byte[] message, CancellationToken cancellationToken) =>
        socket.SendAsync(message, WebSocketMessageType.Binary, true, cancellationToken);

    public Task<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken cancellationToken)
    {
        lock (receiveGate)
        {
            var next = ReceiveAfterAsync(lastReceive, cancellationToken);
            lastReceive = next;
            return next;
        }
    }

    private async Task<ReadOnlyMemory<byte>> ReceiveAfterAsync(Task previous, CancellationToken cancellationToken)
    {
        // Whatever the earlier receive's outcome, its caller sees it; this one only waits its turn.
        await previous.ContinueWith(_ => { }, cancellationToken, TaskContinuationOptions.None, TaskScheduler.Default).ConfigureAwait(false);

        var message = new MemoryStream();
        var buffer = new byte[4096];
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "connection closed by the iLO");
                }

                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    return message.ToArray();
                }
            }
        }
        catch (Exception ex) when (closing && ex is WebSocketException or ObjectDisposedException)
        {
            // We closed: the receive ends as a clean stop rather than a broken channel.
            throw new OperationCanceledException("connection closed");
        }
    }

    /// <summary>
    /// Closes with a close handshake rather than an abort: an abort with unread messages resets the
    /// connection, and the iLO would drop what it had not read yet.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (socket.State == WebSocketState.Open)
        {
            closing = true;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
                while (true)
                {
                    // Read on, behind any receive still pending, until the iLO answers the close.
                    await ReceiveAsync(timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
            {
                // the close is answered, or the iLO is gone
            }
        }

        socket.Dispose();
    }
}
