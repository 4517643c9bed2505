using BelraFen.Core.Policy;

namespace BelraFen.Core.Abstractions;

/// <summary>Makes one RDP attempt, in its own disposable host process.</summary>
public interface IRemoteDesktopClient
{
    /// <summary>True when this client can actually host on this machine.</summary>
    bool CanHost(RdpClient client);

    /// <summary>Launches one attempt and returns its host pid.</summary>
    int Connect(RdpAttempt attempt, string account, string password, string certificateThumbprint, RdpConnectionSettings settings);

    /// <summary>Disconnects the account's session, for teardown between attempts.</summary>
    void Disconnect(string account);
}
