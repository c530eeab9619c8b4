/*
 * Tests run an ILoSession against a LoopbackILo fake that plays the iLO side over loopback
 * connections. The helper connects a session and accepts two connections in turn, for channel
 * bytes 2 then 1. For each, it checks the 54-byte hello and answers 80, and it returns the last
 * connection as the console side. The tests then read what the session writes there: 10-byte
 * reports that begin with 1 for keys and 2 for the mouse. They also read lines from the shared log
 * queue.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static ZalnoRel.ILo.Tests.LoopbackILo;

namespace ZalnoRel.ILo.Tests;

public sealed class SessionTests
{
    /// <summary>
    /// The session logs through log.Enqueue, and the connection test polls this queue.
    /// </summary>
    private readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();

    /// <summary>Connects a generation 5 session; returns the iLO's side of its RemoteConsole channel.</summary>
    private async Task<(ILoSession Session, LoopbackILo.Connection Console)> ConnectAsync(LoopbackILo ilo)
    {
        var session = new ILoSession(Key, ilo.NewTransport, log.Enqueue, 1920, 1080);
        var connect = session.ConnectAsync(ILoGeneration.V5OrLater, TimeSpan.FromSeconds(1), null, default);
        LoopbackILo.Connection? console = null;
        foreach (var channelByte in new byte[] { 2, 1 })
        {
            console = await ilo.AcceptAsync();
            var hello = await console.ReceiveAsync();
            Assert.Equal(54, hello!.Length);
            // Bytes 16 and 17 of the hello hold 0 and then the channel byte, and the key's 32
            // ASCII bytes start at offset 22.
            Assert.Equal((0, channelByte), (hello[16], hello[17]));
            Assert.Equal(Key, Encoding.ASCII.GetString(hello, 22, 32));
            await console.SendAsync(80);
        }

        Assert.True(await connect.WaitAsync(TimeSpan.FromSeconds(10)));
        return (session, console!);
    }

    [Fact]
    public async Task ConnectsBothChannelsAndLogsWhatTheILoSends()
    {
        await using var ilo = new LoopbackILo();
        var (session, console) = await ConnectAsync(ilo);
        await using (session)
        {
            await console.SendAsync(12, 0);
            // Polls for up to 100 × 50 ms, about five seconds. The bytes 12, 0 appear in the log
            // as hex "0C00".
            for (var i = 0; i < 100 && !log.Contains("RemoteConsole: 0C00"); i++)
            {
                await Task.Delay(50);
            }

            Assert.Contains("RemoteConsole: 0C00", log);
        }
    }

    [Fact]
    public async Task TypesEachCharacterAsAPressAndARelease()
    {
        await using var ilo = new LoopbackILo();
        var (session, console) = await ConnectAsync(ilo);
        await using (session)
        {
            // Type returns the characters it could not send, so only a, B and ! yield
            // press-and-release pairs. B and ! carry modifier 2.
            Assert.Equal("é", session.Type("aBé!"));
            foreach (var (modifiers, usage) in new (byte, byte)[] { (0, 0x04), (2, 0x05), (2, 0x1E) })
            {
                Assert.Equal(new byte[] { 1, 0, modifiers, 0, usage, 0, 0, 0, 0, 0 }, await console.ReceiveAsync());
                Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, await console.ReceiveAsync());
            }
        }
    }

    [Fact]
    public async Task HeldKeysAreReleasedOnce()
    {
        await using var ilo = new LoopbackILo();
        var (session, console) = await ConnectAsync(ilo);
        await using (session)
        {
            session.KeyDown(0xE0);
            session.KeyDown(0xE2);
            session.KeyDown(0x4C);
            session.ReleaseAll();
            session.ReleaseAll();
            session.Mouse(0, 0, 0, 0);
            // These two reads skip the reports from the first two KeyDown calls.
            await console.ReceiveAsync();
            await console.ReceiveAsync();
            // The modifier byte 0x05 combines 0xE0 and 0xE2. The second ReleaseAll sends nothing,
            // so a mouse report follows.
            Assert.Equal(new byte[] { 1, 0, 0x05, 0, 0x4C, 0, 0, 0, 0, 0 }, await console.ReceiveAsync());
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, await console.ReceiveAsync());
            Assert.Equal(2, (await console.ReceiveAsync())![0]);
        }
    }

    [Fact]
    public async Task SendsAnAbsoluteMouseReportEvenWhenClosedRightAfter()
    {
        await using var ilo = new LoopbackILo();
        var (session, console) = await ConnectAsync(ilo);
        // 500 characters give 1000 key reports, all of which arrive before the mouse report
        // despite the immediate dispose.
        session.Type(new string('a', 500));
        session.Mouse(960, 540, 1, -3);
        await session.DisposeAsync();
        for (var i = 0; i < 1000; i++)
        {
            Assert.Equal(1, (await console.ReceiveAsync())![0]);
        }

        // Both 960 and 1080/2 map to 0x05DC (1500 little-endian). The button byte is 1, and the
        // wheel value -3 appears as 0xFF.
        Assert.Equal(new byte[] { 2, 0, 0xDC, 0x05, 0xDC, 0x05, 0, 0, 1, 0xFF }, await console.ReceiveAsync());
    }
}
