using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Core.Session;
using BelraFen.Core.State;

namespace BelraFen.Core.Probe;

/// <summary>
/// Works out whether this machine can open a Windows session for someone with nobody at the keyboard, by
/// doing it — and removes anything it made.
/// </summary>
public sealed class ProbeRunner(IAccountManager accounts, IServiceStateStore state, IRdpListener listener,
    IRemoteDesktopClient client, ISessionManager sessions, IProbeDesktop desktop, IPortProbe ports,
    ISignedInSessions signedIn, Func<DateTime>? now = null, Action<TimeSpan>? sleep = null)
{
    /// <summary>How long a local port gets to start accepting after the listener was told to start.</summary>
    public static readonly TimeSpan ListenWait = TimeSpan.FromSeconds(10);

    /// <summary>How long to wait for an opened session to finish signing in.</summary>
    public static readonly TimeSpan ReadyWait = SessionReadiness.SignInWait;

    /// <summary>How long to wait, however often it is checked, for the desktop to be free.</summary>
    public static readonly TimeSpan DesktopWait = TimeSpan.FromMinutes(15);

    /// <summary>How often to ask Windows who is signed in while waiting for a desktop to free.</summary>
    public static readonly TimeSpan DesktopPoll = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Clock and sleep are injectable so the waits can be driven without real time passing. UTC
    /// keeps elapsed-time differences free of local clock shifts.
    /// </summary>
    private readonly Func<DateTime> _now = now ?? (() => DateTime.UtcNow);
    private readonly Action<TimeSpan> _sleep = sleep ?? Thread.Sleep;

    /// <summary>
    /// Runs the probe. <paramref name="progress"/> hears each step as it finishes, so someone waiting at a
    /// terminal is not left staring at nothing for half a minute.
    /// </summary>
    /// <remarks>
    /// Whatever the probe made is removed when it returns, success or not.
    /// </remarks>
    public ProbeReport Run(string account, string password, Action<string>? progress = null)
    {
        var steps = new Recorder(progress);
        var cleanUp = false;
        try
        {
            // RunProbe returns false only when nothing was made or the state belongs to someone
            // else. In those cases Release must not run, because it would delete what the state
            // records.
            cleanUp = RunProbe(account, password, steps);
        }
        finally
        {
            if (cleanUp)
                Release(steps);
        }

        return new ProbeReport(steps.Steps);
    }

    /// <summary>Runs every step, and returns whether what was there should go when it is finished.</summary>
    private bool RunProbe(string account, string password, Recorder steps)
    {
        var shape = WindowsLogon.AccountVerdict(account);
        if (!shape.Accepted)
        {
            steps.Add(new ProbeStep("validate", false, shape.Message, false));
            return false;
        }

        var pass = WindowsLogon.PasswordVerdict(password);
        if (!pass.Accepted)
        {
            steps.Add(new ProbeStep("validate", false, pass.Message, false));
            return false;
        }

        steps.Add(new ProbeStep("validate", true, "account and password are well-formed", false));

        var before = state.Load();
        // Release finishes by saving ServiceState.Empty, which would wipe the service's own
        // record. So the probe only runs where the state records nothing.
        if (!before.RecordsNothing)
        {
            steps.Add(new ProbeStep("preflight", false,
                $"the session service already manages state on this machine (account '{before.Account ?? "-"}', listener port {before.ListenerPort}). "
                + "The probe would reset and delete it, so it will not run here. Run it on a machine with no managed session, or run `BelraFen.exe cleanup` first.",
                false));
            return false;
        }

        // Windows on a PC (not a server) shows a signed-in user the Allow logon dialog when a second one
        // arrives, and nobody is there to press it. Waiting until the desktop is free avoids that dialog.
        if (!WaitForFreeDesktop(account, steps))
            return true;

        // Nothing in here has created a user yet.
        if (!TryPrepare(account, password, steps))
            return true;

        // From here on an account exists and is recorded in the state, so every exit returns true
        // and Release removes it.
        if (!TryOpen(account, password, steps))
            return true;

        CheckDesktop(account, steps);

        // Sign-out runs whatever CheckDesktop found, so the session does not stay open.
        SignOut(account, steps);
        return true;
    }

    /// <summary>
    /// Waits while somebody who is not the probe is signed in to this PC's desktop, and says once that it
    /// is doing so.
    /// </summary>
    private bool WaitForFreeDesktop(string account, Recorder steps)
    {
        var started = _now();
        // Empty means nothing announced yet. The note repeats only when the set of people blocking
        // the desktop changes, not on every poll.
        var announced = "";
        while (true)
        {
            var blocking = DesktopOccupancy.Blocking(signedIn.List(), account);
            if (blocking.Count == 0)
            {
                var waited = _now() - started;
                steps.Add(new ProbeStep("desktop_free", true,
                    announced.Length == 0
                        ? "nobody else is signed in to this PC's desktop"
                        : announced + " left the desktop after " + Minutes(waited), false));
                return true;
            }

            var who = DesktopOccupancy.Describe(blocking);
            // The deadline is checked only after a poll still finds someone, so a desktop freed at
            // the last poll still counts. At 15 minutes and 5-second polls that is about 180
            // polls.
            if (_now() - started >= DesktopWait)
            {
                steps.Add(new ProbeStep("desktop_free", false,
                    who + " stayed signed in for " + Minutes(DesktopWait) + ". Windows on a PC (not a server) opens one desktop "
                    + "session at a time, so the robot's cannot open beside theirs; switch user or sign out and run the probe "
                    + "again, or run it over SSH with nobody signed in at the PC", false));
                return false;
            }

            if (who != announced)
            {
                steps.Note("Waiting for " + who + " to leave this PC's desktop: Windows on a PC opens one desktop session "
                    + "at a time, and the robot's session needs it. Press Ctrl+Alt+Del and choose Switch user (or sign out). "
                    + "The probe then goes on by itself and writes its report to a file; come back after about five minutes. "
                    + "Waiting up to " + Minutes(DesktopWait) + ".");
                announced = who;
            }

            _sleep(DesktopPoll);
        }
    }

    /// <summary>Creates (or reuses) the probe's account and adds it to Remote Desktop Users.</summary>
    private bool TryPrepare(string account, string password, Recorder steps)
    {
        try
        {
            var facts = accounts.Inspect(account);
            var current = state.Load();
            // The account counts as the probe's own only if the state says it was created and the
            // name matches. Windows account names are case-insensitive, hence OrdinalIgnoreCase.
            var mine = current.AccountCreated && string.Equals(current.Account, account, StringComparison.OrdinalIgnoreCase);

            var plan = AccountPlanner.Plan(facts, mine, mine ? current.AppliedVersion : "", "probe", hasPreviousPassword: false);
            if (plan.Refused)
            {
                steps.Add(new ProbeStep("prepare_account", false, plan.RefusalMessage!, false));
                return false;
            }

            switch (plan.Method)
            {
                case PasswordMethod.Created:
                    accounts.CreateStandardAccount(account, password);
                    break;
                case PasswordMethod.Reset:
                    accounts.ResetPassword(account, password);
                    break;
                case PasswordMethod.Unchanged:
                    break;
            }

            // The account is recorded before anything else is done to it, so a later throw still
            // leaves enough in the state for Release or cleanup to remove it.
            state.Save(current with { Account = account, AccountCreated = true, AppliedVersion = plan.AppliedVersion });
            accounts.AddToRemoteDesktopUsers(account);
            // The state is reloaded rather than reusing current, which still lacks the account
            // fields saved just above.
            state.Save(state.Load() with { AddedToRemoteDesktopUsers = true });

            accounts.DenyNetworkLogon(account);

            accounts.ApplyMachinePolicy(SessionPolicy.MachineValues);
            steps.Add(new ProbeStep("prepare_account", true, $"{plan.Method.ToString().ToLowerInvariant()}, added to Remote Desktop Users, network logon denied", false));
            return true;
        }
        catch (SessionServiceException error)
        {
            steps.Add(new ProbeStep("prepare_account", false, $"{error.Code}: {error.Message}", false));
            return false;
        }
    }

    /// <summary>
    /// Tries each available client against each listening port, and records where the session opened. The
    /// session each successful connection creates is the target of the steps after it.
    /// </summary>
    private bool TryOpen(string account, string password, Recorder steps)
    {
        var clients = RemoteDesktop.ClientOrder.Where(client.CanHost).ToArray();
        if (clients.Length == 0)
        {
            steps.Add(new ProbeStep("open_session", false, "no Remote Desktop client can be hosted on this machine", false));
            return false;
        }

        var tried = new List<string>();
        var candidates = new List<Candidate>();
        // The thumbprint stays empty when the alternate listener could not be set up.
        var thumbprint = "";

        try
        {
            // Failing to set up the alternate listener is recorded but not fatal. The default port
            // is still tried.
            var ready = ListenerSetup.Ensure(listener, state);
            candidates.Add(new Candidate(ready.Port, ready.Thumbprint, Own: false));
            thumbprint = ready.Thumbprint;
        }
        catch (SessionServiceException error)
        {
            tried.Add($"alternate listener ({error.Code})");
        }

        // The machine's own listener is always the last candidate.
        candidates.Add(new Candidate(RemoteDesktop.DefaultPort, thumbprint, Own: true));

        // Port-major order: every hostable client is tried on one port before the next port. The
        // first connection that succeeds ends the search.
        foreach (var candidate in candidates)
        {
            // Each port gets up to ListenWait to start accepting before it is skipped.
            if (!ports.IsListening(RemoteDesktop.LoopbackHost, candidate.Port, ListenWait))
            {
                tried.Add($"{Describe(candidate)}: nothing listening");
                continue;
            }

            foreach (var rdpClient in clients)
            {
                var attempt = new RdpAttempt(rdpClient, candidate.Port);
                steps.Note($"Connecting with {attempt.Client} to {Describe(candidate)}...");
                try
                {
                    client.Connect(attempt, account, password, candidate.Thumbprint, RemoteDesktop.Settings);
                    steps.Add(new ProbeStep("open_session", true, Opened(attempt, candidate, tried), false));
                    return true;
                }
                catch (SessionServiceException error)
                {
                    tried.Add($"{attempt.Client}:{Describe(candidate)} ({error.Code}: {error.Message})");
                }
            }
        }

        steps.Add(new ProbeStep("open_session", false, "no client opened a session: " + string.Join("; ", tried), false));
        return false;
    }

    private static string Describe(Candidate candidate) =>
        candidate.Own ? $"{candidate.Port} (the machine's own listener)" : $"{candidate.Port} (alternate listener)";

    private static string Opened(RdpAttempt attempt, Candidate candidate, List<string> tried)
    {
        var finding = $"opened with {attempt.Client} on port {attempt.Port}";
        if (candidate.Own)
            finding += ", on the machine's own listener";
        // Example: "opened with FreeRdp on port 38389; before that: Mstscax:38389 (alternate
        // listener) (code: message)".
        return tried.Count == 0 ? finding : finding + "; before that: " + string.Join("; ", tried);
    }

    /// <summary>
    /// Waits for the session, then runs the check inside it — logged on, not locked, its shell running, and
    /// painting a frame that is not blank — and reports what it found.
    /// </summary>
    private void CheckDesktop(string account, Recorder steps)
    {
        steps.Note($"Connected. Waiting up to {Minutes(ReadyWait)} for the session to finish signing in...");
        var ready = sessions.WaitForReadySession(account, ReadyWait);
        // A null result means no session finished signing in within ReadyWait. The snapshot then
        // explains why.
        if (ready is not int id)
        {
            var snapshot = sessions.Snapshot(account);
            steps.Add(new ProbeStep("rendered", false, $"{SessionReadiness.NotReadyReason(snapshot)} (after waiting {Minutes(ReadyWait)})", false));
            return;
        }

        // A user's own policy is put in force from inside the session, before the check, because a
        // per-user value cannot be reached from here and would otherwise be left out of this verdict.
        steps.Note($"Session {id} is signed in. Applying its session policy from inside it...");
        ApplySessionPolicy(account, id, steps);

        steps.Note($"Checking session {id}'s desktop from inside it...");
        DesktopCheck check;
        try
        {
            check = desktop.Check(id);
        }
        catch (SessionServiceException error)
        {
            // A thrown check becomes a did-not-run result, so it is reported as "did not run"
            // rather than as a blank frame.
            check = DesktopCheck.DidNotRun($"{error.Code}: {error.Message}");
        }

        if (!check.Ran)
        {
            // The check inside the session did not run, which says nothing about whether the session has a
            // desktop. Calling that a failure amid a list of findings about the session would be guessing.
            steps.Add(new ProbeStep("rendered", false,
                $"session {id} is active, unlocked and its shell is running, but the check inside it did not run: {check.Detail}", false));
            return;
        }

        var finding = check.Rendered
            ? $"session {id} is active, unlocked and painting"
            : WithDetail($"session {id} is active and unlocked, but the captured frame was blank", check.Detail);
        steps.Add(new ProbeStep("rendered", check.Rendered, finding, false));

        // A blank frame is "not painted yet", and an honest probe stops reporting rather than reporting a
        // second thing that is only true once the first is.
        if (!check.Rendered)
            return;

        steps.Add(new ProbeStep("ui_automation", check.Elements > 0,
            check.Elements > 0 ? $"read {check.Elements.ToString(System.Globalization.CultureInfo.InvariantCulture)} desktop elements"
                               : WithDetail("found no desktop elements", check.Detail), false));
    }

    /// <summary>
    /// Applies the account's own session policy from inside the session, and reports whether it is in
    /// force.
    /// </summary>
    private void ApplySessionPolicy(string account, int sessionId, Recorder steps)
    {
        var outcome = PerUserPolicy.Safely(() => sessions.ApplyPerUserPolicy(sessionId, account));
        // This step is always Ok. A policy not in force is only a warning, so Passed is unaffected
        // but Warned becomes true.
        steps.Add(new ProbeStep("session_policy", true, outcome.Summary, !outcome.InForce));
    }

    private static string WithDetail(string finding, string detail) =>
        detail.Length == 0 ? finding : $"{finding} ({detail})";

    /// <summary>Signs the probe's session back out, so it does not stay signed in.</summary>
    private void SignOut(string account, Recorder steps)
    {
        try
        {
            sessions.CloseSession(account);
            steps.Add(new ProbeStep("sign_out", true, "signed the session out", false));
        }
        catch (SessionServiceException error)
        {
            steps.Add(new ProbeStep("sign_out", false, $"{error.Code}: {error.Message}", false));
        }
    }

    /// <summary>
    /// Removes everything the probe made, through the same code the service's cleanup uses.
    /// </summary>
    /// <remarks>
    /// A step left undone stays in the state, so a later cleanup run can finish it.
    /// </remarks>
    private void Release(Recorder steps)
    {
        // The state is reloaded because the steps saved it piecemeal as they went.
        var recorded = state.Load();
        if (recorded.RecordsNothing)
            return;

        var executor = new ReleaseExecutor(accounts, sessions, listener);
        var left = executor.Run(recorded);
        if (left.Count == 0)
        {
            // The state is emptied only when nothing is left. Otherwise it keeps the remainder for
            // a later cleanup run.
            state.Save(ServiceState.Empty);
            steps.Add(new ProbeStep("release", true, "removed the probe's account, listener and machine settings", false));
        }
        else
        {
            steps.Add(new ProbeStep("release", false, "left behind (run cleanup to finish): " + string.Join(", ", left), false));
        }
    }

    private static string Minutes(TimeSpan span)
    {
        // Examples: 10 s gives "10 seconds", 60 s gives "1 minute", 900 s gives "15 minutes", 90 s
        // gives "1m 30s".
        var seconds = (int)Math.Round(span.TotalSeconds);
        return seconds < 60
            ? seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " seconds"
            : seconds % 60 == 0
                ? (seconds / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + " minute" + (seconds == 60 ? "" : "s")
                : (seconds / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + "m " + (seconds % 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + "s";
    }

    /// <summary>Collects what each step found, and relays each one to whoever is watching.</summary>
    private sealed class Recorder(Action<string>? progress)
    {
        public List<ProbeStep> Steps { get; } = new();

        public void Add(ProbeStep step)
        {
            Steps.Add(step);
            progress?.Invoke(ProbeText.Line(step));
        }

        /// <summary>
        /// Notes only reach the watcher. They are never part of the report.
        /// </summary>
        public void Note(string text) => progress?.Invoke(text);
    }

    /// <summary>One port to try connecting on, and the certificate proving the listener on it is ours.</summary>
    private readonly record struct Candidate(int Port, string Thumbprint, bool Own);
}
