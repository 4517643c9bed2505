namespace BelraFen.Core.Policy;

/// <summary>The RDP client that makes an attempt.</summary>
public enum RdpClient
{
    /// <summary>The native mstscax.dll ActiveX host.</summary>
    Mstscax,

    /// <summary>FreeRDP.</summary>
    FreeRdp,
}
