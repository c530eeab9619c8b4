/*
 * Plays the iLO's side in tests: an HttpListener on a loopback port accepts WebSocket upgrades,
 * AcceptAsync hands each one out as a Connection, and the test scripts sends and receives on it
 * while the client uses a WebSocketTransport from NewTransport. Each Connection reads in the
 * background into an unbounded queue, so a client's close is answered as soon as it arrives, and
 * ReceiveAsync then yields null. Accepts and receives fail with a timeout after ten seconds
 * instead of hanging the test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Channels;
using System.Threading.Tasks;
using ZalnoRel.ILo.Transport;

namespace ZalnoRel.ILo.Tests;

/// <summary>Plays the iLO's side: a WebSocket listener on a free loopback port.</summary>
internal sealed class LoopbackILo : IAsyncDisposable
{
    /// <summary>
    /// 32 ASCII characters, the key length that the generation 5 hello carries.
    /// </summary>
    internal const string Key = "0123456789abcdef0123456789abcdef";
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);
    private readonly HttpListener listener = new HttpListener();

    internal LoopbackILo()
    {
        // Port 0 lets the system pick a free port; the probe is stopped again so that HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Uri = new Uri($"ws://127.0.0.1:{port}/");
    }

    internal Uri Uri { get; }

    internal IILoTransport NewTransport() => new WebSocketTransport(Uri);

    internal async Task<Connection> AcceptAsync()
    {
        // WaitAsync throws TimeoutException after Patience, so a client that never connects fails
        // the test.
        var context = await listener.GetContextAsync().WaitAsync(Patience);
        return new Connection((await context.AcceptWebSocketAsync(null)).WebSocket);
    }

    public ValueTask DisposeAsync()
    {
        listener.Close();
        return ValueTask.CompletedTask;
    }

    /// <summary>One client connection, read from the start so that a close is answered at once.</summary>
    internal sealed class Connection
    {
        private readonly WebSocket socket;
        /// <summary>
        /// Holds whole messages in arrival order, with null marking the client's close.
        /// </summary>
        private readonly Channel<byte[]?> received = Channel.CreateUnbounded<byte[]?>();

        internal Connection(WebSocket socket)
        {
            this.socket = socket;
            // Reading starts at once, before any test calls ReceiveAsync, so messages and the
            // close are taken off the socket even while the test is busy.
            _ = Task.Run(ReadAsync);
        }

        internal Task SendAsync(params byte[] message) =>
            socket.SendAsync(message, WebSocketMessageType.Binary, true, default);

        /// <summary>The next whole message from the client; null once it has closed.</summary>
        internal async Task<byte[]?> ReceiveAsync() => await received.Reader.ReadAsync().AsTask().WaitAsync(Patience);

        private async Task ReadAsync()
        {
            var message = new MemoryStream();
            var buffer = new byte[1024];
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, default);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    received.Writer.TryWrite(null);
                    // Answering the close lets the client's DisposeAsync, which reads until its
                    // close is answered, finish before its own timeout.
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                    socket.Dispose();
                    return;
                }

                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    received.Writer.TryWrite(message.ToArray());
                    // Frames pile up until EndOfMessage; the stream is then emptied for the next
                    // message.
                    message.SetLength(0);
                }
            }
        }
    }
}
