using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using ZalnoRel.ILo.Input;
using ZalnoRel.ILo.Protocol;
using ZalnoRel.ILo.Transport;

namespace ZalnoRel.ILo;

/// <summary>
/// One iLO session: the Command and RemoteConsole channels sharing one session key. Input goes out
/// as keyboard and mouse messages on the RemoteConsole channel.
/// </summary>
internal sealed class ILoSession : IAsyncDisposable
{
    private readonly ILoChannel command;
    private readonly ILoChannel remoteConsole;
    private readonly Action<string> log;
    private readonly int displayWidth;
    private readonly int displayHeight;
    private readonly ILoKeyboard keyboard = new ILoKeyboard();
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private readonly TaskCompletionSource ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task[] receiveLoops = Array.Empty<Task>();

    internal ILoSession(string sessionKey, Func<IILoTransport> transportFactory, Action<string> log, int displayWidth, int displayHeight)
    {
        command = new ILoChannel(ChannelType.Command, sessionKey, transportFactory, log);
        remoteConsole = new ILoChannel(ChannelType.RemoteConsole, sessionKey, transportFactory, log);
        this.log = log;
        this.displayWidth = displayWidth;
        this.displayHeight = displayHeight;
    }

    /// <summary>Completes when a channel breaks or a write fails.</summary>
    internal Task Ended => ended.Task;

    /// <summary>Connects Command, then RemoteConsole; false when a handshake fails.</summary>
    internal async Task<bool> ConnectAsync(
        ILoGeneration generation,
        TimeSpan probeTimeout,
        Func<CancellationToken, Task<bool>>? busyDecider,
        CancellationToken cancellationToken)
    {
        foreach (var channel in new[] { command, remoteConsole })
        {
            var result = await channel.ConnectAsync(generation, probeTimeout, busyDecider, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                log($"handshake failed: {(Handshake.ServerStatus)result.Result}");
                return false;
            }
        }

        receiveLoops = new[] { Start(command, ChannelType.Command), Start(remoteConsole, ChannelType.RemoteConsole) };
        return true;
    }

    private Task Start(ILoChannel channel, ChannelType type)
    {
        channel.StartWriteLoop(stop.Token, () => ended.TrySetResult());
        return Task.Run(async () =>
        {
            var clean = await channel.RunReceiveLoopAsync((message, _) =>
            {
                log($"{type}: {Convert.ToHexString(message.Span)}");
                return Task.CompletedTask;
            }, stop.Token).ConfigureAwait(false);
            if (!clean)
            {
                ended.TrySetResult();
            }
        });
    }

    /// <summary>Types each character as a press and a release; returns the characters with no key.</summary>
    internal string Type(string text)
    {
        var skipped = new StringBuilder();
        foreach (var c in text)
        {
            if (!AsciiHidMap.TryMap(c, out var usage, out var shift))
            {
                skipped.Append(c);
                continue;
            }

            SendKeyboard(ILoKeyboard.BuildSingle(shift ? HidUsage.ModifierBit(HidUsage.LeftShift) : (byte)0, usage));
            SendKeyboard(new byte[ILoKeyboard.ReportLength]);
        }

        return skipped.ToString();
    }

    internal void KeyDown(byte usage) => SendKeyboard(keyboard.KeyDown(usage));

    internal void KeyUp(byte usage) => SendKeyboard(keyboard.KeyUp(usage));

    /// <summary>Sends the release-all report only when something is held.</summary>
    internal void ReleaseAll()
    {
        if (keyboard.AnyPressed)
        {
            SendKeyboard(keyboard.ReleaseAll());
        }
    }

    internal void Mouse(int x, int y, byte buttons, int wheel) =>
        remoteConsole.Send(IrcMessages.Build(IrcMessages.Commands.Mouse, ILoMouseReport.Build(x, y, wheel, buttons, displayWidth, displayHeight)));

    private void SendKeyboard(byte[] report) => remoteConsole.Send(IrcMessages.Build(IrcMessages.Commands.Keyboard, report));

    /// <summary>
    /// Lets both write loops send what is queued, closes the channels, which ends the receive loops,
    /// and then stops whatever still runs.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await command.FlushAsync().ConfigureAwait(false);
        await remoteConsole.FlushAsync().ConfigureAwait(false);
        await command.DisposeAsync().ConfigureAwait(false);
        await remoteConsole.DisposeAsync().ConfigureAwait(false);
        stop.Cancel();
        await Task.WhenAll(receiveLoops).ConfigureAwait(false);
        stop.Dispose();
    }
}
