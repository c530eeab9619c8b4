/*
 * Tests Handshake.NegotiateAsync and ILoChannel.ConnectAsync against a LoopbackILo whose bytes
 * each test scripts. Generation 4 is covered with the server speaking first (80) and answering 82,
 * 81 or 83; generation 6 with a probe that tells a server that speaks first from a silent one;
 * generation 5 with its 54-byte hello; and the channel with a reconnect after an in-use reply. The
 * 300 ms probe keeps the generation 6 waits short.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZalnoRel.ILo.Protocol;
using Xunit;
using static ZalnoRel.ILo.Tests.LoopbackILo;

namespace ZalnoRel.ILo.Tests;

public sealed class ProtocolTests
{
    private static readonly TimeSpan Probe = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// CmdConnect 0x2002 in little-endian order, followed by the key in ASCII: the connect message
    /// the client sends in generation 4.
    /// </summary>
    private static readonly byte[] CmdConnectWithKey = new byte[] { 0x02, 0x20 }.Concat(Encoding.ASCII.GetBytes(Key)).ToArray();

    /// <summary>The generation 4 exchange that succeeds: hello, the Command connect with the key, Authenticated.</summary>
    private static async Task AuthenticatesFirstAsync(LoopbackILo.Connection server)
    {
        await server.SendAsync(80);
        Assert.Equal(CmdConnectWithKey, await server.ReceiveAsync());
        await server.SendAsync(82);
    }

    /// <summary>Negotiates the Command channel while <paramref name="server"/> plays the iLO, then closes.</summary>
    private static async Task<Handshake.HandshakeResult> NegotiateAsync(
        ILoGeneration generation, Func<LoopbackILo.Connection, Task> server, Func<CancellationToken, Task<bool>>? busyDecider = null)
    {
        // The accept is started before the client connects and awaited afterwards. The server
        // script then runs alongside the negotiation, and the client is disposed before the script
        // is awaited, so a script still receiving sees null.
        await using var ilo = new LoopbackILo();
        var client = ilo.NewTransport();
        var accept = ilo.AcceptAsync();
        await client.ConnectAsync(default);
        var serverDone = server(await accept);
        var result = await Handshake.NegotiateAsync(ChannelType.Command, Key, client, generation, Probe, busyDecider)
            .WaitAsync(TimeSpan.FromSeconds(10));
        await client.DisposeAsync();
        await serverDone;
        return result;
    }

    [Fact]
    public async Task GenerationFourSendsTheKeyAfterTheServerHelloAndPassesTheReplyBack()
    {
        var ok = await NegotiateAsync(ILoGeneration.V4OrEarlier, AuthenticatesFirstAsync);
        Assert.True(ok.Success);

        var noHello = await NegotiateAsync(ILoGeneration.V4OrEarlier, async server =>
        {
            // The server skips the 80 hello. The client reports HandshakeError and closes without
            // sending its connect, so the script's next receive is null.
            await server.SendAsync(82);
            Assert.Null(await server.ReceiveAsync());
        });
        Assert.Equal((byte)Handshake.ServerStatus.HandshakeError, noHello.Result);

        var denied = await NegotiateAsync(ILoGeneration.V4OrEarlier, async server =>
        {
            await server.SendAsync(80);
            await server.ReceiveAsync();
            await server.SendAsync(81);
        });
        // The server's 81 is passed back unchanged as the result.
        Assert.Equal((81, false), (denied.Result, denied.Success));

        var seized = await NegotiateAsync(ILoGeneration.V4OrEarlier, async server =>
        {
            await server.SendAsync(80);
            await server.ReceiveAsync();
            await server.SendAsync(83);
            // After the 83 reply and a decider that answers yes, the client sends 85 as a 16-bit
            // little-endian value before the server authenticates.
            Assert.Equal(new byte[] { 85, 0 }, await server.ReceiveAsync());
            await server.SendAsync(82);
        }, _ => Task.FromResult(true));
        Assert.True(seized.Success);
    }

    [Fact]
    public async Task GenerationSixProbesForAServerThatSpeaksFirst()
    {
        var speaksFirst = await NegotiateAsync(ILoGeneration.V6, AuthenticatesFirstAsync);
        // With V6, a server that speaks within the probe time is handled as generation 4, and the
        // result reports V4OrEarlier.
        Assert.Equal((true, ILoGeneration.V4OrEarlier), (speaksFirst.Success, speaksFirst.Generation));

        var silent = await NegotiateAsync(ILoGeneration.V6, async server =>
        {
            // With a silent server, the client sends the 54-byte hello once the probe time passes,
            // and 80 then counts as success.
            var hello = await server.ReceiveAsync();
            Assert.Equal(54, hello!.Length);
            await server.SendAsync(80);
        });
        Assert.Equal((true, ILoGeneration.V5OrLater), (silent.Success, silent.Generation));
    }

    [Fact]
    public async Task GenerationFiveReportsAFailureAsAuthenticateAndNeedsA32ByteKey()
    {
        var refused = await NegotiateAsync(ILoGeneration.V5OrLater, async server =>
        {
            await server.ReceiveAsync();
            await server.SendAsync(81);
        });
        // In generation 5 a refusal with 81 comes back as Result 80 with Success false.
        Assert.Equal((80, false), (refused.Result, refused.Success));

        // A key shorter than 32 characters is rejected before anything is sent.
        Assert.Throws<ArgumentException>(() => Handshake.BuildClientHello("short", 0, ChannelType.Command));
    }

    [Fact]
    public async Task ChannelReconnectsToSeizeAConsoleInUse()
    {
        await using var ilo = new LoopbackILo();
        var asked = 0;
        // Passing NewTransport as the factory lets each connect attempt open a new loopback
        // connection.
        await using var channel = new ILoChannel(ChannelType.Command, Key, ilo.NewTransport, null);
        // ++asked > 0 is always true, so the decider says yes and counts its calls.
        var connect = channel.ConnectAsync(ILoGeneration.V4OrEarlier, Probe, _ => Task.FromResult(++asked > 0), default);

        var first = await ilo.AcceptAsync();
        await first.SendAsync(80);
        await first.ReceiveAsync();
        // Reply 2 is the console-in-use answer; the client closes this connection (null below) and
        // connects again, and the decider is asked exactly once.
        await first.SendAsync(2);
        Assert.Null(await first.ReceiveAsync());

        var second = await ilo.AcceptAsync();
        await second.SendAsync(80);
        Assert.Equal(CmdConnectWithKey, await second.ReceiveAsync());
        await second.SendAsync(82);
        Assert.True((await connect).Success);
        Assert.Equal(1, asked);
    }
}
