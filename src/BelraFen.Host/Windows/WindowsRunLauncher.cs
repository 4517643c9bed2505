using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Host.Interop;

namespace BelraFen.Host.Windows;

/// <summary>
/// Starts a run under the signed-in session's own user, in a job whose close takes the
/// process tree with it.
/// </summary>
/// <remarks>
/// The environment is the account's, not the caller's: it is read out of the account's own
/// token and, together with the machine's, handed to the launch planner along with the
/// caller's overrides. Overrides the planner ignores and account variables it leaves out
/// are logged.
/// </remarks>
internal sealed class WindowsRunLauncher : IRunLauncher
{
    private readonly ISystemLog _log;
    /// <summary>
    /// Run ids are compared exactly, unlike account names.
    /// </summary>
    private readonly ConcurrentDictionary<string, RunHandle> _runs;

    public WindowsRunLauncher(ISystemLog log)
    {
        _log = log;
        _runs = new ConcurrentDictionary<string, RunHandle>(StringComparer.Ordinal);
    }

    public LaunchedRun Launch(
        string runId,
        IReadOnlyList<string> argv,
        string cwd,
        IReadOnlyDictionary<string, string> environmentOverrides,
        int sessionId,
        int ownerAgentPid)
    {
        // WTSQueryUserToken succeeds only for a caller that holds the TCB privilege, as
        // LocalSystem does.
        if (!NativeMethods.WTSQueryUserToken((uint)sessionId, out var token))
        {
            throw new LaunchRefusedException(
                "no_session_token",
                $"could not get the user token for session {sessionId} " +
                $"(win error {Marshal.GetLastWin32Error()}).");
        }

        try
        {
            // A zero token yields only the machine's variables. The account's token adds that
            // user's profile variables.
            var machine = ReadEnvironmentBlock(IntPtr.Zero, "the machine's");
            var account = ReadEnvironmentBlock(token, "the account's");

            var plan = LaunchPlanner.Plan(argv, cwd, machine, account, environmentOverrides);
            if (plan.Refused)
                throw new LaunchRefusedException(plan.RefusalCode!, plan.RefusalMessage!);

            if (plan.IgnoredOverrides.Count > 0)
                _log.Log("info", $"run {runId}: kept the account's own " +
                    string.Join(", ", plan.IgnoredOverrides));
            if (plan.AccountVariablesLeftOut.Count > 0)
                _log.Log("warn", $"run {runId}: left out the account's own " +
                    string.Join(", ", plan.AccountVariablesLeftOut));

            var pid = LaunchWithPlan(plan, token, runId, ownerAgentPid);
            return new LaunchedRun(pid, plan.AccountVariablesLeftOut);
        }
        finally
        {
            NativeMethods.CloseHandle(token);
        }
    }

    private int LaunchWithPlan(LaunchPlan plan, IntPtr token, string runId, int ownerAgentPid)
    {
        // Kill-on-close is what makes this a job rather than a counter: a run whose agent
        // dies must not keep holding the account.
        var job = NativeMethods.CreateJobObject(IntPtr.Zero, null);
        if (job == IntPtr.Zero)
        {
            throw new LaunchRefusedException(
                "job_create",
                $"could not create the run's job object (win error {Marshal.GetLastWin32Error()}).");
        }

        var info = new NativeMethods.JobObjectExtendedLimitInformation();
        // With kill-on-close, every process in the job dies when the last handle to the job
        // closes, including when this service exits.
        info.BasicLimitInformation.LimitFlags = NativeMethods.JobObjectLimitKillOnJobClose;

        if (!NativeMethods.SetInformationJobObject(
                job,
                NativeMethods.JobObjectInfoClass.ExtendedLimitInformation,
                ref info,
                (uint)Marshal.SizeOf<NativeMethods.JobObjectExtendedLimitInformation>()))
        {
            NativeMethods.CloseHandle(job);
            throw new LaunchRefusedException(
                "job_config",
                $"could not set kill-on-close on the run's job (win error {Marshal.GetLastWin32Error()}).");
        }

        var block = BuildEnvironmentBlock(plan.Environment);

        var si = new NativeMethods.StartupInfo
        {
            Cb = Marshal.SizeOf<NativeMethods.StartupInfo>(),
            // The session's interactive desktop, so a run that opens a window is visible
            // in the session the RDP client is showing rather than on an invisible one.
            Desktop = "winsta0\\default",
        };

        // The array is pinned so the GC cannot move it while CreateProcessAsUser reads it.
        var pinned = GCHandle.Alloc(block, GCHandleType.Pinned);
        try
        {
            // CREATE_UNICODE_ENVIRONMENT | CREATE_NEW_CONSOLE | CREATE_SUSPENDED
            const uint flags =
                0x00000400 |
                0x00000010 |
                0x00000004;

            // The block is UTF-16, so the Unicode-environment flag is required. The thread starts
            // suspended and is resumed only after the job assignment below.
            var created = NativeMethods.CreateProcessAsUser(
                token,
                null,
                LaunchPlanner.CommandLine(plan.Argv),
                IntPtr.Zero,
                IntPtr.Zero,
                false,
                flags,
                pinned.AddrOfPinnedObject(),
                plan.Cwd,
                ref si,
                out var pi);

            if (!created)
            {
                NativeMethods.CloseHandle(job);
                throw new LaunchRefusedException(
                    "create_process",
                    $"could not launch the run in the session (win error {Marshal.GetLastWin32Error()}).");
            }

            // Assigned before it runs, so nothing it starts escapes the job.
            if (!NativeMethods.AssignProcessToJobObject(job, pi.Process))
            {
                NativeMethods.TerminateJobObject(job, 1);
                NativeMethods.CloseHandle(job);
                NativeMethods.CloseHandle(pi.Thread);
                NativeMethods.CloseHandle(pi.Process);
                throw new LaunchRefusedException(
                    "job_assign",
                    $"could not put the run in its job (win error {Marshal.GetLastWin32Error()}).");
            }

            // Resumed only once it is inside the job. Only the process handle is kept after this
            // point.
            NativeMethods.ResumeThread(pi.Thread);
            NativeMethods.CloseHandle(pi.Thread);

            // The process handle stays open so Status can read the exit code after the process has
            // ended. Terminate or ReapOrphans closes it.
            _runs[runId] = new RunHandle(job, pi.Process, ownerAgentPid, pi.ProcessId);
            _log.Log("info", $"launched run {runId} as pid {pi.ProcessId}");
            return pi.ProcessId;
        }
        finally
        {
            pinned.Free();
        }
    }

    public RunStatus Status(string runId)
    {
        // An unknown run id, including one already terminated or reaped, reads as not running with
        // no exit code.
        if (!_runs.TryGetValue(runId, out var handle))
            return new RunStatus(Running: false, ExitCode: null);

        // A failed query reports the run as running rather than inventing an exit code.
        if (!NativeMethods.GetExitCodeProcess(handle.Process, out var code))
            return new RunStatus(Running: true, ExitCode: null);

        // A run whose real exit code equals StillActive reads as still running.
        return code == NativeMethods.StillActive
            ? new RunStatus(Running: true, ExitCode: null)
            : new RunStatus(Running: false, ExitCode: (int)code);
    }

    public void Terminate(string runId)
    {
        if (_runs.TryRemove(runId, out var handle))
        {
            // Closing the job is what kills a run's children; terminating only the root
            // would leave whatever it spawned holding the account.
            NativeMethods.TerminateJobObject(handle.Job, 1);
            NativeMethods.CloseHandle(handle.Job);
            NativeMethods.CloseHandle(handle.Process);
            _log.Log("info", $"terminated run {runId}");
        }
    }

    public IReadOnlyList<int> ReapOrphans(int? ownerAgentPid)
    {
        var reaped = new List<int>();
        // The loop works on a snapshot, so removing entries during it is allowed. TryRemove skips
        // runs another caller has removed in the meantime.
        foreach (var (id, handle) in _runs.ToArray())
        {
            // With an owner pid given, only that owner's runs are reaped, whether or not the owner
            // is alive. Without one, runs are reaped whose owner is no longer alive.
            if (ownerAgentPid is int pid ? handle.OwnerAgentPid != pid : IsAlive(handle.OwnerAgentPid))
                continue;

            if (_runs.TryRemove(id, out var removed))
            {
                NativeMethods.TerminateJobObject(removed.Job, 1);
                NativeMethods.CloseHandle(removed.Job);
                NativeMethods.CloseHandle(removed.Process);
                reaped.Add(removed.Pid);
            }
        }

        if (reaped.Count > 0)
            _log.Log("info", $"reaped {reaped.Count} run job(s)");

        return reaped;
    }

    // A pid that names no process is an owner that is gone; one that cannot be asked is left be.
    internal static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return true;
        }
    }

    private static Dictionary<string, string> ReadEnvironmentBlock(IntPtr token, string whose)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // inherit is false, so this service's own environment is not mixed into either block.
        if (!NativeMethods.CreateEnvironmentBlock(out var block, token, inherit: false))
        {
            throw new LaunchRefusedException(
                "launch_environment",
                $"could not read {whose} environment (win error {Marshal.GetLastWin32Error()}).");
        }

        // A null block is read as an empty environment.
        if (block == IntPtr.Zero)
            return result;

        try
        {
            var offset = 0;
            while (true)
            {
                // Each entry is a null-terminated UTF-16 string. The empty string at the closing
                // double null ends the block.
                var entry = Marshal.PtrToStringUni(block + offset);
                if (string.IsNullOrEmpty(entry))
                    break;

                // Variables that begin with a '=' are the drive-current-directory
                // pseudo-variables; they have no name to place under, so they are not
                // carried across.
                var eq = entry.IndexOf('=', StringComparison.Ordinal);
                if (eq > 0)
                    result[entry[..eq]] = entry[(eq + 1)..];

                // The step covers the entry plus its terminator, in bytes: "A=1" moves 8 bytes.
                offset += (entry.Length + 1) * sizeof(char);
            }
        }
        finally
        {
            NativeMethods.DestroyEnvironmentBlock(block);
        }

        return result;
    }

    private static byte[] BuildEnvironmentBlock(IReadOnlyDictionary<string, string> environment)
    {
        var sb = new StringBuilder();
        // Windows expects the entries of an environment block sorted by name, ignoring case.
        foreach (var (name, value) in environment.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            sb.Append(name).Append('=').Append(value).Append('\0');
        // This adds the closing terminator: {A=1} gives "A=1\0\0".
        sb.Append('\0');

        return Encoding.Unicode.GetBytes(sb.ToString());
    }

    private sealed record RunHandle(IntPtr Job, IntPtr Process, int OwnerAgentPid, int Pid);
}
