using System.Runtime.InteropServices;
using System.Security.AccessControl;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Session;
using BelraFen.Host.Interop;
using static BelraFen.Host.Interop.NativeMethods;

namespace BelraFen.Host.Windows;

/// <summary>
/// Runs this program's own executable inside a signed-in user's session, under that user's
/// account, for work that can only be done there, and reads back the one result file it writes.
/// The executable is copied into a fresh directory that SYSTEM and administrators own and that
/// only that account can also write to, and the directory is removed afterwards.
/// </summary>
internal sealed class InSessionHelper
{
    private readonly IRunLauncher launcher;
    private readonly int ownerPid;
    private readonly string selfExecutablePath;
    private readonly string root;
    private readonly ISystemLog log;

    public InSessionHelper(IRunLauncher launcher, int ownerPid, string selfExecutablePath, string root, ISystemLog log)
    {
        this.launcher = launcher;
        this.ownerPid = ownerPid;
        this.selfExecutablePath = selfExecutablePath;
        this.root = root;
        this.log = log;
    }

    /// <summary>
    /// Runs <paramref name="mode"/> inside the account of <paramref name="sessionId"/>. When
    /// <paramref name="requiredSid"/> is given, the launch is abandoned first if the account is
    /// someone else: credentials are never asked for, and the step carries its reason instead.
    /// </summary>
    public HelperRun Run(int sessionId, string mode, string what, TimeSpan within, string? requiredSid = null)
    {
        string accountSid;
        try
        {
            accountSid = SessionUserSid(sessionId);
        }
        catch (SessionServiceException exception)
        {
            return HelperRun.DidNotStart(exception.Code + ": " + exception.Message);
        }

        if (requiredSid is not null)
        {
            // Empty when the session's account is the required one.
            var refusal = HelperRun.WrongAccount(sessionId, accountSid, requiredSid);
            if (!string.IsNullOrEmpty(refusal))
            {
                this.log.Log("warn", refusal);
                return HelperRun.DidNotStart(refusal);
            }
        }

        string directory;
        try
        {
            // The access list names the account actually found in the session, not the one that
            // was asked for.
            directory = this.CreateDirectory(accountSid);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return HelperRun.DidNotStart("could not make a directory for " + what + ": " + exception.Message);
        }

        try
        {
            var argv = InSessionCommand.Argv(directory, mode);
            // Copy refuses to overwrite. The directory is fresh, so nothing should be there yet.
            File.Copy(this.selfExecutablePath, argv[0]);

            // The GUID keeps two runs of the same mode in the same session from sharing an id.
            var runId = "torremex-helper-" + mode + "-" + sessionId + "-" + Guid.NewGuid().ToString("N");
            this.launcher.Launch(runId, argv, directory, new Dictionary<string, string>(), sessionId, this.ownerPid);
            try
            {
                // argv[2] is where the helper writes its result.
                return this.WaitForResult(runId, argv[2], what, within);
            }
            finally
            {
                // Always called, so a run still alive at the deadline is stopped before its
                // directory is removed.
                this.launcher.Terminate(runId);
            }
        }
        catch (SessionServiceException exception)
        {
            this.log.Log("error", what + ": launch failed: " + exception.Code);
            return HelperRun.DidNotStart(exception.Code + ": " + exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return HelperRun.DidNotStart("could not put " + what + " in place: " + exception.Message);
        }
        finally
        {
            // Runs on every path, including after a launch that failed, so no directory is left by
            // design.
            this.Remove(directory);
        }
    }

    /// <summary>
    /// Removes directories an earlier helper left behind, for instance when its files were still in
    /// use at the time. Called once when the service starts, before any helper has run, so every
    /// directory under the work root is a leftover.
    /// </summary>
    public void SweepLeftovers()
    {
        try
        {
            if (!Directory.Exists(this.root))
            {
                return;
            }

            foreach (var directory in Directory.EnumerateDirectories(this.root))
            {
                // Only the helper's two known files are deleted, so a directory holding anything
                // else stays.
                if (!TryRemove(directory))
                {
                    this.log.Log(
                        "warn",
                        "left " + directory + " behind from an earlier helper: it holds something besides the helper's own files, or they are still in use");
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            this.log.Log("warn", "could not look for helper directories left behind: " + exception.Message);
        }
    }

    /// <summary>
    /// The account signed in to the session, read from the session's user token.
    /// </summary>
    private static string SessionUserSid(int sessionId)
    {
        // A negative session id would wrap to a large unsigned value and fail to match any
        // session.
        if (!WTSQueryUserToken(unchecked((uint)sessionId), out var token))
        {
            throw new LaunchRefusedException(
                "no_session_token",
                $"could not read who is signed in to session {sessionId} " +
                $"(win error {Marshal.GetLastWin32Error()}).");
        }
        try
        {
            return TokenInfo.UserSid(token).Value;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>
    /// A fresh directory under the work root with a protected access list: full control for SYSTEM
    /// and administrators, read, write and execute for the session's account, and no one else.
    /// </summary>
    private string CreateDirectory(string accountSid)
    {
        // The root is made if it is missing. Each run gets its own child directory.
        Directory.CreateDirectory(this.root);
        var directory = Path.Combine(this.root, Guid.NewGuid().ToString("N"));
        var security = new DirectorySecurity();
        security.SetSecurityDescriptorSddlForm(
            "D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;0x1301bf;;;" + accountSid + ")");
        new DirectoryInfo(directory).Create(security);
        return directory;
    }

    /// <remarks>
    /// Polls until the run ends or the time is up. A run still alive at the deadline reports no
    /// result; the caller stops it afterwards.
    /// </remarks>
    private HelperRun WaitForResult(string runId, string resultPath, string what, TimeSpan within)
    {
        // UTC, so a change to the clock's time zone does not move the deadline.
        var deadline = DateTime.UtcNow + within;
        var status = this.launcher.Status(runId);
        while (status.Running && DateTime.UtcNow < deadline)
        {
            // The deadline can be overshot by at most one interval and one status call.
            Thread.Sleep(250);
            status = this.launcher.Status(runId);
        }
        return status.Running
            ? HelperRun.NoResult(what, stillRunning: true, exitCode: null, within)
            : ReadResult(resultPath, what, status.ExitCode, within);
    }

    /// <summary>
    /// One open of the result, and everything is read through that handle. A directory or link
    /// standing at the name is never followed, and no more than one byte past the largest result
    /// is read.
    /// </summary>
    private static HelperRun ReadResult(string path, string what, int? exitCode, TimeSpan within)
    {
        // a link at the name is opened as itself, not followed; shared for reading only, so nothing
        // can change the file while it is read.
        using var handle = CreateFile(
            path,
            GENERIC_READ,
            FILE_SHARE_READ,
            IntPtr.Zero,
            OPEN_EXISTING,
            FILE_FLAG_OPEN_REPARSE_POINT,
            IntPtr.Zero);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            // No file means the helper ended without writing a result. That is reported with its
            // exit code, not as a read failure.
            return error is ERROR_FILE_NOT_FOUND or ERROR_PATH_NOT_FOUND
                ? HelperRun.NoResult(what, stillRunning: false, exitCode, within)
                : HelperRun.CouldNotRead(what, "win error " + error);
        }

        try
        {
            // The attributes are read through the same handle, so they belong to the object that
            // will be read.
            if ((File.GetAttributes(handle) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                return HelperRun.CouldNotRead(what, "it is not a plain file");
            }

            using var stream = new FileStream(handle, FileAccess.Read);
            // One byte over the limit lets a result that is too long be told apart from one
            // exactly at the limit.
            var buffer = new byte[HelperRun.MaxResultBytes + 1];
            // Stops at end of file without throwing, and read counts only the bytes that were
            // there.
            var read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            return HelperRun.Finished(buffer.AsSpan(0, read), what);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return HelperRun.CouldNotRead(what, exception.Message);
        }
    }

    /// <remarks>
    /// The helper's process may still hold its executable open for a moment after it has written
    /// its result, and removal cannot complete while it does. Retried briefly, then left with a
    /// warning: failing the response over it would report work that succeeded as work that has not.
    /// </remarks>
    private void Remove(string directory)
    {
        // 20 tries at 250 ms each wait about five seconds in all.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (TryRemove(directory))
            {
                return;
            }
            Thread.Sleep(250);
        }
        this.log.Log(
            "warn",
            "left " + directory + " behind: it holds something besides the helper's own files, or they are still in use");
    }

    private static bool TryRemove(string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                // A directory that is already gone counts as removed.
                return true;
            }

            // the directory holds only the helper's copy and its result file, so only those two are
            // deleted — anything else in it stops the directory being empty, and stops it being removed.
            File.Delete(InSessionCommand.Join(directory, InSessionCommand.ResultFileName));
            File.Delete(InSessionCommand.Join(directory, InSessionCommand.ExecutableName));
            // The delete is not recursive, so anything besides the two files makes it fail.
            Directory.Delete(directory, false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
