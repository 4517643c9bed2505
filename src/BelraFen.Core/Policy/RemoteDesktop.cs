namespace BelraFen.Core.Policy;

/// <summary>
/// One attempt at the local supervisor's remote-desktop listener: which client,
/// on which port.
/// </summary>
public readonly record struct RdpAttempt(RdpClient Client, int Port);

/// <summary>
/// What a client already does for the connection. These are fixed constants
/// rather than inputs.
/// </summary>
public readonly record struct RdpConnectionSettings
{
    public bool RequireNetworkLevelAuthentication { get; init; }
    public bool RedirectionOff { get; init; }
    public bool SuppressOutputOff { get; init; }
}

/// <summary>
/// The elevated service's half of the supervisor's remote-desktop forward —
/// which client is tried, on which ports, and with which settings.
/// </summary>
public static class RemoteDesktop
{
    /// <summary>The local-supervisor address the forward targets.</summary>
    public const string LoopbackHost = "127.0.0.2";

    /// <summary>What a normal client tries; <see cref="AlternatePorts"/> are dialled next.</summary>
    public const int DefaultPort = 3389;

    /// <summary>Outside the default range and away from anything listening there.</summary>
    public static readonly IReadOnlyList<int> AlternatePorts = new int[] { 38389, 38390, 38391 };

    /// <summary>Tried in order on each port.</summary>
    public static readonly IReadOnlyList<RdpClient> ClientOrder =
        new RdpClient[] { RdpClient.Mstscax, RdpClient.FreeRdp };

    /// <summary>The authentication/redirection settings, as overrides — never by editing the user's own file.</summary>
    public static RdpConnectionSettings Settings { get; } = new()
    {
        // Network Level Authentication before the usernames, certificate and
        // logo appear.
        RequireNetworkLevelAuthentication = true,
        // The client must not be sent anywhere but this exact listener.
        RedirectionOff = true,
        SuppressOutputOff = true
    };

    /// <summary>
    /// Every attempt the service should make, in the order it should make them:
    /// the default port is the client's own best guess and is left to it, and
    /// each alternate port is tried with each client. Null takes the defaults.
    /// </summary>
    public static IReadOnlyList<RdpAttempt> Attempts(
        IReadOnlyList<RdpClient>? clients = null,
        IReadOnlyList<int>? ports = null)
    {
        clients ??= ClientOrder;
        ports ??= AlternatePorts;
        // The capacity is an upper bound. Each dropped default port makes the list shorter than
        // clients times ports.
        var attempts = new List<RdpAttempt>(clients.Count * ports.Count);
        // Attempts are client-major and keep duplicate ports. With the defaults that is Mstscax on
        // 38389, 38390 and 38391, then FreeRdp on the same three: six attempts.
        foreach (var client in clients)
        {
            foreach (var port in ports)
            {
                // The default port is dropped even when the caller lists it, so 3389 never appears
                // in the result. A ports list holding only 3389 gives an empty list.
                if (port != DefaultPort)
                {
                    attempts.Add(new RdpAttempt(client, port));
                }
            }
        }
        return attempts;
    }
}
