// A plain stand-in for an iLO's remote console port, which is a device that can't be had here. It
// plays the handshake of generation 4 or 5 over WebSocket on 127.0.0.1, then prints what the client
// sends and answers each message with an Ack. Started by hand for runs; no test uses it.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZalnoRel.ILo.StandIn;

internal static class Program
{
    private static readonly HashSet<string> SeenChannels = new HashSet<string>();

    private static async Task<int> Main(string[] args)
    {
        if (args.Length is < 3 or > 4 || !int.TryParse(args[0], out var port) || args[1] is not ("4" or "5")
            || (args.Length == 4 && args[3] is not ("busy" or "in-use")))
        {
            Console.Error.WriteLine("usage: ILoStandIn <port> <4|5> <session-key> [busy|in-use]");
            return 2;
        }

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"iLO stand-in, generation {args[1]}, on ws://127.0.0.1:{port}/");
        while (true)
        {
            var context = await listener.GetContextAsync().ConfigureAwait(false);
            _ = Task.Run(() => ServeAsync(context, args[1] == "4", args[2], args.Length == 4 ? args[3] : ""));
        }
    }

    private static async Task ServeAsync(HttpListenerContext context, bool generation4, string key, string mode)
    {
        using var socket = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
        try
        {
            var channel = generation4
                ? await HandshakeV4Async(socket, key, mode).ConfigureAwait(false)
                : await HandshakeV5Async(socket, key).ConfigureAwait(false);
            if (channel == null)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                return;
            }

            while (true)
            {
                var message = await ReceiveAsync(socket).ConfigureAwait(false);
                if (message == null)
                {
                    break;
                }

                Console.WriteLine($"{channel}: {Decode(message)}");
                await SendAsync(socket, 12, 0).ConfigureAwait(false);
            }

            Console.WriteLine($"{channel}: closed");
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException)
        {
            Console.WriteLine($"connection lost: {ex.Message}");
        }
    }

    /// <summary>Speaks first with 80, then judges the connect command and key; null when refused.</summary>
    private static async Task<string?> HandshakeV4Async(WebSocket socket, string key, string mode)
    {
        await SendAsync(socket, 80).ConfigureAwait(false);
        var connect = await ReceiveAsync(socket).ConfigureAwait(false);
        if (connect == null || connect.Length < 2)
        {
            return null;
        }

        var channel = BinaryPrimitives.ReadUInt16LittleEndian(connect) == 0x2002 ? "Command" : "RemoteConsole";
        if (Encoding.ASCII.GetString(connect, 2, connect.Length - 2) != key)
        {
            Console.WriteLine($"{channel}: wrong key, denied");
            await SendAsync(socket, 81).ConfigureAwait(false);
            return null;
        }

        if (mode == "busy")
        {
            Console.WriteLine($"{channel}: busy");
            await SendAsync(socket, 83).ConfigureAwait(false);
            var seize = await ReceiveAsync(socket).ConfigureAwait(false);
            if (seize == null || seize.Length < 2 || BinaryPrimitives.ReadUInt16LittleEndian(seize) != 85)
            {
                return null;
            }

            Console.WriteLine($"{channel}: seized");
        }
        else if (mode == "in-use")
        {
            bool first;
            lock (SeenChannels)
            {
                first = SeenChannels.Add(channel);
            }

            if (first)
            {
                Console.WriteLine($"{channel}: console in use");
                await SendAsync(socket, 2).ConfigureAwait(false);
                return null;
            }
        }

        Console.WriteLine($"{channel}: authenticated");
        await SendAsync(socket, 82).ConfigureAwait(false);
        return channel;
    }

    /// <summary>Waits for the 54-byte client hello and answers with one message; null when refused.</summary>
    private static async Task<string?> HandshakeV5Async(WebSocket socket, string key)
    {
        var hello = await ReceiveAsync(socket).ConfigureAwait(false);
        if (hello == null || hello.Length != 54)
        {
            Console.WriteLine($"not a client hello: {(hello == null ? "closed" : Convert.ToHexString(hello))}");
            return null;
        }

        var channel = hello[17] == 2 ? "Command" : "RemoteConsole";
        Console.WriteLine($"{channel}: hello, open byte {hello[16]}, channel byte {hello[17]}");
        if (Encoding.ASCII.GetString(hello, 22, 32) != key)
        {
            Console.WriteLine($"{channel}: wrong key, denied");
            await SendAsync(socket, 81).ConfigureAwait(false);
            return null;
        }

        Console.WriteLine($"{channel}: authenticated");
        await SendAsync(socket, 80).ConfigureAwait(false);
        return channel;
    }

    private static string Decode(byte[] message)
    {
        var command = message.Length >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(message) : -1;
        var args = message.Skip(2).ToArray();
        if (command == 1 && args.Length == 8)
        {
            return $"keyboard modifiers={args[0]:X2} keys={string.Join(" ", args.Skip(2).Select(b => b.ToString("X2")))}";
        }

        if (command == 2 && args.Length == 8)
        {
            return $"mouse x={BinaryPrimitives.ReadUInt16LittleEndian(args)} y={BinaryPrimitives.ReadUInt16LittleEndian(args.AsSpan(2))} buttons={args[6]} wheel={(sbyte)args[7]}";
        }

        return $"command {command} bytes {Convert.ToHexString(args)}";
    }

    private static Task SendAsync(WebSocket socket, params byte[] message) =>
        socket.SendAsync(message, WebSocketMessageType.Binary, true, CancellationToken.None);

    /// <summary>One whole message; null once the client closes.</summary>
    private static async Task<byte[]?> ReceiveAsync(WebSocket socket)
    {
        var message = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return message.ToArray();
            }
        }
    }
}
