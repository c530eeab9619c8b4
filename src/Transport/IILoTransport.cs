using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalnoRel.ILo.Transport;

/// <summary>
/// A message-framed connection to one iLO channel. One call of <see cref="ReceiveAsync"/> returns one
/// whole message, and receives that are pending at the same time are answered in the order they were
/// called.
/// </summary>
internal interface IILoTransport : IAsyncDisposable
{
    bool Connected { get; }

    Task ConnectAsync(CancellationToken cancellationToken);

    /// <summary>Sends <paramref name="message"/> as one message.</summary>
    Task SendAsync(byte[] message, CancellationToken cancellationToken);

    /// <summary>Returns the next whole message; fails once the connection is closed.</summary>
    Task<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken cancellationToken);
}
