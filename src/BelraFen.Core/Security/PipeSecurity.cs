namespace BelraFen.Core.Security;

/// <summary>
/// Named-pipe security descriptors expressed as SDDL strings, granting SYSTEM and Administrators full control and one further
/// identity read/write: the agent's own service identity for the control pipe, the robot's account for a run pipe.
/// </summary>
public static class PipeSecurity
{
    // Well-known SIDs that are stable on every Windows installation.
    private const string System = "S-1-5-18";          // LocalSystem
    private const string Administrators = "S-1-5-32-544";

    // Pipe access rights spelled out in SDDL for stable documentation.
    private const string ReadWrite = "GRGW";           // GENERIC_READ | GENERIC_WRITE
    private const string Full = "GA";                  // GENERIC_ALL

    /// <summary>Control pipe: service identity gets read/write; SYSTEM and Administrators get full control. Denies all else.</summary>
    public static string ControlPipeSddl(string agentServiceName)
    {
        string serviceSid = ServiceSid.FromServiceName(agentServiceName);
        return $"D:P(A;;{Full};;;{System})(A;;{Full};;;{Administrators})(A;;{ReadWrite};;;{serviceSid})";
    }

    /// <summary>
    /// SDDL for a per-run pipe: read/write to the robot's account, named by its SID; full control to SYSTEM and Administrators as
    /// for the control pipe. Denies all else.
    /// </summary>
    public static string RunPipeSddl(string robotAccountSid)
    {
        ArgumentException.ThrowIfNullOrEmpty(robotAccountSid);
        return $"D:P(A;;{Full};;;{System})(A;;{Full};;;{Administrators})(A;;{ReadWrite};;;{robotAccountSid})";
    }
}
