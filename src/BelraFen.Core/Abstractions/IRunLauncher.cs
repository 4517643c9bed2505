namespace BelraFen.Core.Abstractions;

/// <summary>
/// The run launcher: one host process per run, launched inside the account's
/// desktop session.
/// </summary>
public interface IRunLauncher
{
    /// <summary>Spawns one detached host for the run inside the session and tracks it.</summary>
    /// <param name="runId">The run's id.</param>
    /// <param name="argv">
    /// The full child command line: element 0 the executable, the rest the
    /// child's own arguments.
    /// </param>
    /// <param name="cwd">The working directory.</param>
    /// <param name="environmentOverrides">Values layered over the merged environment block.</param>
    /// <param name="sessionId">The account's interactive session.</param>
    /// <param name="ownerAgentPid">The pid of the agent that owns the run.</param>
    /// <returns>The launched run; <see cref="LaunchedRun.Pid"/> is the host pid.</returns>
    LaunchedRun Launch(string runId, IReadOnlyList<string> argv, string cwd, IReadOnlyDictionary<string, string> environmentOverrides, int sessionId, int ownerAgentPid);

    /// <summary>Whether it is running and, once gone, its recorded exit code.</summary>
    RunStatus Status(string runId);

    /// <summary>Stops a run and whatever it spawned. Idempotent.</summary>
    void Terminate(string runId);

    /// <summary>
    /// Terminates runs whose owner is dead, or the given one.
    /// Returns the pids it killed.
    /// </summary>
    IReadOnlyList<int> ReapOrphans(int? ownerAgentPid);
}
