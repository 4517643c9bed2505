using BelraFen.Core.Policy;

namespace BelraFen.Core.Abstractions;

/// <summary>Interactive-session readiness, per-user policy, and screen saver.</summary>
public interface ISessionManager
{
    /// <summary>The snapshot a prepare records before it commits to ownership.</summary>
    SessionSnapshot Snapshot(string account);

    /// <summary>
    /// Waits for the account to have an interactive session, up to the budget.
    /// Returns null rather than failing when none appears.
    /// </summary>
    int? WaitForReadySession(string account, TimeSpan within);

    /// <summary>
    /// Opens an RDP session as the account against the listener on the given port,
    /// trusting the listener's certificate.
    /// </summary>
    int OpenSession(string account, string password, int listenerPort, string certificateThumbprint);

    /// <summary>
    /// Applies the per-user policy in the account's session and records the outcome.
    /// </summary>
    PerUserPolicyOutcome ApplyPerUserPolicy(int sessionId, string account);

    /// <summary>Closes the account's session.</summary>
    void CloseSession(string account);
}
