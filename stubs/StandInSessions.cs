// Stand-in for the Terminal Services sessions (WTS*), the per-user policy helper run inside a session
// and the desktop self-check, over the stand-in machine file's sessions.
using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;

namespace BelraFen.Host.StandIn;

internal sealed class StandInSessions(MachineFile machine, IRemoteDesktopClient client, ISystemLog log)
    : ISessionManager, ISignedInSessions, IProbeDesktop
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(250);

    public SessionSnapshot Snapshot(string account) => machine.Read(state =>
        state.Sessions.FirstOrDefault(session => session.User == account) is { } found
            ? new SessionSnapshot(true, found.Active, found.Unlocked, found.ShellReady)
            : new SessionSnapshot(false, false, false, false));

    public int? WaitForReadySession(string account, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        while (!SessionReadiness.IsReady(Snapshot(account)))
        {
            if (DateTime.UtcNow >= deadline)
                return null;
            Thread.Sleep(Poll);
        }
        return machine.Read(state => state.Sessions.First(session => session.User == account).Id);
    }

    public int OpenSession(string account, string password, int listenerPort, string certificateThumbprint)
    {
        var notes = new List<string>();
        foreach (var rdpClient in RemoteDesktop.ClientOrder.Where(client.CanHost))
        {
            var attempt = new RdpAttempt(rdpClient, listenerPort);
            try
            {
                client.Connect(attempt, account, password, certificateThumbprint, RemoteDesktop.Settings);
            }
            catch (SessionOpenException error)
            {
                notes.Add($"{attempt.Client}:{attempt.Port} ({error.Code}: {error.Message})");
                continue;
            }
            if (WaitForReadySession(account, SessionReadiness.SignInWait) is int sessionId)
                return sessionId;
            CloseSession(account);
            notes.Add($"{attempt.Client}:{attempt.Port} (connected, but the session never became ready)");
        }
        throw new SessionOpenException("open_failed", "no client opened a ready session: " + string.Join(", ", notes));
    }

    /// <summary>The policy helper's pass in the account's session, read back through its report as the service reads the real one.</summary>
    public PerUserPolicyOutcome ApplyPerUserPolicy(int sessionId, string account)
    {
        var user = machine.Read(state => state.Sessions.FirstOrDefault(session => session.Id == sessionId)?.User);
        if (user != account)
            return PerUserPolicyOutcome.DidNotRun($"session {sessionId} is not signed in as {account}, so nothing was run in it");
        return PerUserPolicyReport.Parse(PerUserPolicyReport.Encode(PerUserPolicy.Apply(new StandInAccountSession(machine, account))));
    }

    public void CloseSession(string account)
    {
        client.Disconnect(account);
        machine.Update(state => state.Sessions.RemoveAll(session => session.User == account));
        log.Log("info", $"signed out {account}");
    }

    public IReadOnlyList<SignedInSession> List() => machine.Read(state =>
        state.Sessions.Select(session => new SignedInSession(session.Id, session.User, session.Active)).ToArray());

    /// <summary>The session's desktop: its shell is the one element an active session with a ready shell renders.</summary>
    public DesktopCheck Check(int sessionId) => machine.Read(state =>
        state.Sessions.FirstOrDefault(session => session.Id == sessionId) is not { } found
            ? new DesktopCheck(true, false, 0, $"there is no session {sessionId}")
            : found.Active && found.ShellReady
                ? new DesktopCheck(true, true, 1, "")
                : new DesktopCheck(true, false, 0, $"session {sessionId} is not active with its shell running"));
}
