// Stand-in for the Windows run launcher (CreateProcessAsUser in the session, a kill-on-close job):
// runs are real processes of this machine, started with the environment LaunchPlanner decides, in the
// drive folder their cwd names, and killed with their children.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Host.Windows;

namespace BelraFen.Host.StandIn;

internal sealed class StandInRuns(MachineFile machine, ISystemLog log) : IRunLauncher
{
    private readonly ConcurrentDictionary<string, (Process Process, int OwnerAgentPid)> _runs = new(StringComparer.Ordinal);

    public LaunchedRun Launch(string runId, IReadOnlyList<string> argv, string cwd, IReadOnlyDictionary<string, string> environmentOverrides, int sessionId, int ownerAgentPid)
    {
        // The session supplies only the account name. The process below starts as this machine's
        // current user, not with the session's token as CreateProcessAsUser would.
        var user = machine.Read(state => state.Sessions.FirstOrDefault(session => session.Id == sessionId)?.User)
            ?? throw new LaunchRefusedException("no_session_token", $"could not get the user token for session {sessionId}.");

        var machineEnvironment = Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(entry => (string)entry.Key, entry => (string?)entry.Value ?? "");
        // The profile path is fixed under C:\Users rather than read from the account's profile.
        var profile = @"C:\Users\" + user;
        var accountEnvironment = new Dictionary<string, string>
        {
            ["USERNAME"] = user,
            ["USERPROFILE"] = profile,
            ["APPDATA"] = profile + @"\AppData\Roaming",
            ["LOCALAPPDATA"] = profile + @"\AppData\Local",
        };
        var plan = LaunchPlanner.Plan(argv, cwd, machineEnvironment, accountEnvironment, environmentOverrides);
        if (plan.Refused)
            throw new LaunchRefusedException(plan.RefusalCode!, plan.RefusalMessage!);

        var start = new ProcessStartInfo(plan.Argv[0]) { WorkingDirectory = machine.Host(plan.Cwd), UseShellExecute = false };
        foreach (var argument in plan.Argv.Skip(1))
            start.ArgumentList.Add(argument);
        start.Environment.Clear();
        foreach (var (name, value) in plan.Environment)
            start.Environment[name] = value;

        Process process;
        try
        {
            process = Process.Start(start) ?? throw new LaunchRefusedException("create_process", "the run did not start.");
        }
        catch (Win32Exception error)
        {
            throw new LaunchRefusedException("create_process", $"could not launch the run in the session ({error.Message}).");
        }
        // No job object holds the process, so a run is killed only through Terminate or
        // ReapOrphans, not when this host closes.
        _runs[runId] = (process, ownerAgentPid);
        log.Log("info", $"launched run {runId} as pid {process.Id}");
        return new LaunchedRun(process.Id, plan.AccountVariablesLeftOut);
    }

    public RunStatus Status(string runId)
    {
        if (!_runs.TryGetValue(runId, out var run))
            return new RunStatus(false, null);
        return run.Process.HasExited ? new RunStatus(false, run.Process.ExitCode) : new RunStatus(true, null);
    }

    public void Terminate(string runId)
    {
        if (_runs.TryRemove(runId, out var run))
            Kill(run.Process);
    }

    public IReadOnlyList<int> ReapOrphans(int? ownerAgentPid)
    {
        var killed = new List<int>();
        foreach (var (runId, run) in _runs.ToArray())
        {
            if (ownerAgentPid is int owner ? run.OwnerAgentPid != owner : WindowsRunLauncher.IsAlive(run.OwnerAgentPid))
                continue;
            if (_runs.TryRemove(runId, out _))
            {
                killed.Add(run.Process.Id);
                Kill(run.Process);
            }
        }
        return killed;
    }

    private static void Kill(Process process)
    {
        if (!process.HasExited)
            process.Kill(entireProcessTree: true);
        process.Dispose();
    }
}
