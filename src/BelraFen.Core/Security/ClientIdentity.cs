namespace BelraFen.Core.Security;

/// <summary>The control-pipe authenticator's decision: whether who is on the other end of a connection may give orders.</summary>
public static class ClientIdentity
{
    // Well-known SIDs that are stable on every Windows installation, and the only ones this decision needs from the token.
    private const string System = "S-1-5-18";          // LocalSystem
    private const string Administrators = "S-1-5-32-544";

    /// <summary>
    /// Whether a connection's token names the agent's service identity, LocalSystem or the Administrators group.
    /// </summary>
    public static bool IsAcceptable(ClientToken client, string agentServiceName)
    {
        string serviceSid = ServiceSid.FromServiceName(agentServiceName);
        foreach (string group in client.GroupSids)
        {
            if (string.Equals(group, serviceSid, StringComparison.OrdinalIgnoreCase)
                || string.Equals(group, System, StringComparison.OrdinalIgnoreCase)
                || string.Equals(group, Administrators, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Whether the connection's token names the agent's own service identity specifically.
    /// </summary>
    /// <remarks>
    /// Unlike <see cref="IsAcceptable"/>, LocalSystem and Administrators are not enough here: only the agent's own service SID is.
    /// </remarks>
    public static bool IsAgent(ClientToken client, string agentServiceName) =>
        client.GroupSids.Contains(ServiceSid.FromServiceName(agentServiceName), StringComparer.OrdinalIgnoreCase);
}
