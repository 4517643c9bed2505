/*
 * Opens, inspects, lists and closes the Remote Desktop session for one account on this machine.
 * OpenSession tries each hostable client in turn, then polls Snapshot through WaitForReadySession
 * until SessionReadiness calls the session ready or the wait runs out. A session that never
 * becomes ready is signed out before the next client is tried. Sessions are found afresh on every
 * call by enumerating the machine's sessions and matching each one's user name against the
 * account, ignoring case, so no session id is kept between calls. ApplyPerUserPolicy runs a helper
 * inside the session and parses its text report.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Core.Session;
using BelraFen.Host.Interop;

namespace BelraFen.Host.Windows;

/// <summary>
/// Brings a session with a deskband up on this machine, and takes it down.
/// </summary>
/// <remarks>
/// The session is opened by a Remote Desktop connection, trying each client that can be
/// hosted in turn. Whether the session is usable is read from the session's own state —
/// connected, unlocked and with its shell running — not worked out from the connection
/// result.
/// </remarks>
internal sealed class WindowsSessionManager : ISessionManager, ISignedInSessions
{
    private readonly IRemoteDesktopClient _remote;
    private readonly InSessionHelper _helpers;
    private readonly IAccountManager _accounts;
    private readonly ISystemLog _log;

    public WindowsSessionManager(
        IRemoteDesktopClient client, InSessionHelper helpers, IAccountManager accounts, ISystemLog log)
    {
        _remote = client;
        _helpers = helpers;
        _accounts = accounts;
        _log = log;
    }

    public int OpenSession(string account, string password, int listenerPort, string certificateThumbprint)
    {
        // Where keeps the order of RemoteDesktop.ClientOrder, so the first hostable client is
        // tried first. An empty result throws before any connection is attempted.
        var clients = RemoteDesktop.ClientOrder.Where(_remote.CanHost).ToArray();
        if (clients.Length == 0)
            throw new SessionOpenException("no_client", "no Remote Desktop client can be hosted on this machine.");

        // Gets one entry per client that fell short. The entries are joined into the final
        // "open_failed" message, so that error says why each client failed.
        var notes = new List<string>();

        foreach (var client in clients)
        {
            var attempt = new RdpAttempt(client, listenerPort);
            try
            {
                _remote.Connect(
                    attempt,
                    account,
                    password,
                    certificateThumbprint,
                    RemoteDesktop.Settings);
            }
            catch (SessionOpenException ex)
            {
                // A client that cannot be opened is passed over for the next one.
                notes.Add($"{attempt.Client}:{attempt.Port} ({ex.Code}: {ex.Message})");
                continue;
            }

            // A Connect that returns without error does not make the session usable. Only the
            // session's own state, polled for up to SessionReadiness.SignInWait, decides that.
            var sessionId = WaitForReadySession(account, SessionReadiness.SignInWait);
            if (sessionId is null)
            {
                // Sessions are looked up by account name, so a half-ready session left open here
                // would be the one the next client's wait finds.
                CloseSession(account);
                notes.Add($"{attempt.Client}:{attempt.Port} (connected, but the session never became ready)");
                continue;
            }

            _log.Log("info", $"session {sessionId} ready for {account}");
            return sessionId.Value;
        }

        throw new SessionOpenException(
            "open_failed",
            "no client opened a ready session: " + string.Join(", ", notes));
    }

    /// <summary>
    /// Readiness is checked before the deadline, so even a zero wait takes one snapshot. With a
    /// two-second wait and the 500 ms sleep, that is about five snapshots before null is returned.
    /// Once the session is ready, its id is looked up again by account.
    /// </summary>
    public int? WaitForReadySession(string account, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;

        while (true)
        {
            var state = Snapshot(account);

            if (SessionReadiness.IsReady(state))
                return FindSessionId(account);

            if (DateTime.UtcNow >= deadline)
                return null;

            // Blocks the calling thread for the whole wait.
            Thread.Sleep(500);
        }
    }

    public SessionSnapshot Snapshot(string account)
    {
        // When no session matches the account, every flag in the snapshot is false.
        var sessionId = FindSessionId(account);
        if (sessionId is null)
            return new SessionSnapshot(Exists: false, Active: false, Unlocked: false, ShellReady: false);

        // Explorer is not a service, and it is the shell that creates deskbands — it must be
        // running *in this session*, not merely anywhere on the machine.
        var connected = QueryConnectState(sessionId.Value) == NativeMethods.WtsConnectState.Active;
        var unlocked = QueryUnlocked(sessionId.Value);
        // Explorer processes are enumerated only once the session is connected and unlocked.
        var shellRunning = connected && unlocked && ShellRunning(sessionId.Value);

        return new SessionSnapshot(
            Exists: true,
            Active: connected,
            Unlocked: unlocked,
            ShellReady: shellRunning);
    }

    public IReadOnlyList<SignedInSession> List()
    {
        // The two arguments are the reserved value 0 and the structure version 1. A failed call,
        // or a null buffer, yields an empty list rather than an exception.
        if (!NativeMethods.WTSEnumerateSessions(
                NativeMethods.WtsCurrentServerHandle,
                0,
                1,
                out var buffer,
                out var count) || buffer == IntPtr.Zero)
        {
            return [];
        }

        try
        {
            var result = new List<SignedInSession>((int)count);
            var size = Marshal.SizeOf<NativeMethods.WtsSessionInfo>();

            for (var i = 0; i < count; i++)
            {
                // The buffer holds count structures back to back, so entry i starts at i times the
                // structure size.
                var info = Marshal.PtrToStructure<NativeMethods.WtsSessionInfo>(buffer + (i * size));
                result.Add(new SignedInSession(
                    SessionId: (int)info.SessionId,
                    UserName: QueryUserName(info.SessionId),
                    Active: info.State == NativeMethods.WtsConnectState.Active));
            }

            return result;
        }
        finally
        {
            NativeMethods.WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// True only if an Explorer process is running in this exact session. Every Process object from
    /// the snapshot is disposed, whatever the answer.
    /// </summary>
    private static bool ShellRunning(int sessionId)
    {
        var shells = Process.GetProcessesByName("explorer");
        try
        {
            return shells.Any(shell => SessionOf(shell) == sessionId);
        }
        finally
        {
            foreach (var shell in shells)
                shell.Dispose();
        }
    }

    /// <summary>
    /// Returns -1 when the session cannot be read, so a vanished process never counts as this
    /// session's shell.
    /// </summary>
    private static int SessionOf(Process process)
    {
        try
        {
            return process.SessionId;
        }
        catch (InvalidOperationException)
        {
            return -1; // The process exited between the snapshot and the query.
        }
    }

    /// <summary>
    /// Failing to resolve the account's SID is reported as a DidNotRun outcome carrying the code
    /// and message, not as an exception. A helper run that returns no text is reported the same
    /// way, with the run's problem.
    /// </summary>
    public PerUserPolicyOutcome ApplyPerUserPolicy(int sessionId, string account)
    {
        string sid;
        try
        {
            sid = _accounts.ResolveSid(account);
        }
        catch (SessionServiceException ex)
        {
            return PerUserPolicyOutcome.DidNotRun(ex.Code + ": " + ex.Message);
        }

        // requiredSid passes the resolved SID on to the helper run.
        var run = _helpers.Run(
            sessionId,
            mode: InSessionCommand.SessionPolicyMode,
            what: PolicyHelper,
            within: PerUserPolicy.HelperWait,
            requiredSid: sid);

        var text = run.Text;
        if (text is null)
            return PerUserPolicyOutcome.DidNotRun(run.Problem);

        return PerUserPolicyReport.Parse(text);
    }

    private const string PolicyHelper = "the policy helper inside the session";

    /// <summary>
    /// Disconnects first, then signs the session out. If no session matches the account, it returns
    /// quietly after the disconnect.
    /// </summary>
    public void CloseSession(string account)
    {
        _remote.Disconnect(account);

        var sessionId = FindSessionId(account);
        if (sessionId is null)
            return;

        // Signing the session out is what takes its logon session, its Explorer, and every
        // deskband those had with them. A disconnected session keeps all three.
        if (!NativeMethods.WTSLogoffSession(
                NativeMethods.WtsCurrentServerHandle, (uint)sessionId.Value, bWait: true))
        {
            // A failed sign-out is raised with the Win32 error code, not ignored.
            throw new SessionOpenException(
                "logoff",
                $"could not sign the session out (win error {Marshal.GetLastWin32Error()}).");
        }

        _log.Log("info", $"signed out session {sessionId} for {account}");
    }

    /// <summary>
    /// Returns the first session whose user name matches the account, ignoring case. Later sessions
    /// for the same account are never seen.
    /// </summary>
    private static int? FindSessionId(string account)
    {
        if (!NativeMethods.WTSEnumerateSessions(
                NativeMethods.WtsCurrentServerHandle,
                0,
                1,
                out var buffer,
                out var count) || buffer == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var size = Marshal.SizeOf<NativeMethods.WtsSessionInfo>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<NativeMethods.WtsSessionInfo>(buffer + (i * size));
                if (string.Equals(QueryUserName(info.SessionId), account, StringComparison.OrdinalIgnoreCase))
                    return (int)info.SessionId;
            }

            return null;
        }
        finally
        {
            NativeMethods.WTSFreeMemory(buffer);
        }
    }

    private static string QueryUserName(uint sessionId)
    {
        if (!NativeMethods.WTSQuerySessionInformation(
                NativeMethods.WtsCurrentServerHandle,
                sessionId,
                NativeMethods.WtsInfoClass.UserName,
                out var buffer,
                out _) || buffer == IntPtr.Zero)
        {
            // An empty name stands for a session that could not be queried.
            return "";
        }

        try
        {
            return Marshal.PtrToStringUni(buffer) ?? "";
        }
        finally
        {
            NativeMethods.WTSFreeMemory(buffer);
        }
    }

    private static NativeMethods.WtsConnectState QueryConnectState(int sessionId)
    {
        if (!NativeMethods.WTSQuerySessionInformation(
                NativeMethods.WtsCurrentServerHandle,
                (uint)sessionId,
                NativeMethods.WtsInfoClass.ConnectState,
                out var buffer,
                out _) || buffer == IntPtr.Zero)
        {
            // A session whose state cannot be read is treated as Down, so Snapshot reports it as
            // not connected.
            return NativeMethods.WtsConnectState.Down;
        }

        try
        {
            return (NativeMethods.WtsConnectState)Marshal.ReadInt32(buffer);
        }
        finally
        {
            NativeMethods.WTSFreeMemory(buffer);
        }
    }

    private static bool QueryUnlocked(int sessionId)
    {
        if (!NativeMethods.WTSQuerySessionInformation(
                NativeMethods.WtsCurrentServerHandle,
                (uint)sessionId,
                NativeMethods.WtsInfoClass.SessionInfoEx,
                out var buffer,
                out var bytes) || buffer == IntPtr.Zero)
        {
            // A failed query counts as locked, which keeps the session from being judged ready.
            return false;
        }

        try
        {
            // WTSINFOEX: a level, then the eight-byte-aligned data — session id, connect
            // state, then the session flags that carry the lock state.
            if (bytes < 20)
                return false;

            // Level(4) + padding(4) + SessionId(4) + SessionState(4) puts the flags at offset 16.
            var lockState = Marshal.ReadInt32(buffer, 16);
            // Any value other than the unlock constant, an unknown one included, counts as locked.
            return lockState == NativeMethods.WtsSessionUnlock;
        }
        finally
        {
            NativeMethods.WTSFreeMemory(buffer);
        }
    }
}
