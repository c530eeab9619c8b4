namespace ZalnoRel.ILo;

/// <summary>Selects the handshake: the server speaks first up to 4, the client from 5, and 6 probes.</summary>
internal enum ILoGeneration
{
    V4OrEarlier,
    V5OrLater,
    V6
}
