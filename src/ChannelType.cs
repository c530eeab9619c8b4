namespace ZalnoRel.ILo;

/// <summary>
/// The two halves of a session. The value is the channel byte of the ILO5+ client hello: the low
/// byte of the connect command (<c>RcConnect</c> 0x2001, <c>CmdConnect</c> 0x2002) of that channel.
/// </summary>
internal enum ChannelType : byte
{
    RemoteConsole = 1,
    Command = 2
}
