using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Logging;
using BelraFen.Core.Policy;
using BelraFen.Core.Session;
using BelraFen.Host.Interop;

namespace BelraFen.Host.Windows;

// The per-user policies: the signed-in account's own settings, so this runs inside that
// account's session.
internal static class SessionPolicyHelper
{
    /// <summary>
    /// UTF-8 without a byte-order mark, so the reader's first byte is report content.
    /// </summary>
    private static readonly UTF8Encoding NoBom = new(false);

    // --result-path is the channel, as with every verb: the exit code is an enum, not the cause.
    public static int Run(string resultPath)
    {
        // The identity is disposed before any policy is applied. Running as SYSTEM is refused,
        // because the settings would land on SYSTEM instead of the signed-in account.
        using (var self = WindowsIdentity.GetCurrent())
        {
            if (self.IsSystem)
            {
                Console.Error.WriteLine("session-policy writes the signed-in account's own settings, and this process is SYSTEM.");
                return PerUserPolicy.ExitWrongAccount;
            }
        }

        var outcome = PerUserPolicy.Apply(new AccountSession());
        try
        {
            File.WriteAllText(resultPath, PerUserPolicyReport.Encode(outcome), NoBom);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"could not write {resultPath}: {error.Message}");
            return PerUserPolicy.ExitReportNotWritten;
        }

        // The exit code is taken from the outcome only after the report has been written.
        return PerUserPolicy.ExitCode(outcome);
    }
}

/// <summary>
/// Forwards level and message unchanged into the ring.
/// </summary>
internal sealed class SystemLogRing(LogRing ring) : ISystemLog
{
    public void Log(string level, string message) => ring.Append(level, message);
}

// The identity math the worker and the verbs share.
internal static class TokenInfo
{
    // A token's own user.
    public static SecurityIdentifier UserSid(nint token)
    {
        // A probe with an empty buffer only sizes the data; this call is expected to fail, so only
        // a zero size counts as failure.
        NativeMethods.GetTokenInformation(token, NativeMethods.TokenUser, IntPtr.Zero, 0, out var needed);
        if (needed == 0)
        {
            throw new LaunchRefusedException("token_user",
                $"could not size the token's user (win error {Marshal.GetLastWin32Error()}).");
        }
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!NativeMethods.GetTokenInformation(token, NativeMethods.TokenUser, buffer, needed, out _))
            {
                throw new LaunchRefusedException("token_user",
                    $"could not read the token's user (win error {Marshal.GetLastWin32Error()}).");
            }
            // The SID pointer points into `buffer`, so it must be read before the finally block
            // frees the buffer.
            return new SecurityIdentifier(Marshal.ReadIntPtr(buffer)); // TOKEN_USER's first member
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // A process's owner, or null: one that exits between enumeration and this check, or whose
    // token cannot be opened, simply cannot be the owner. Null never matches a target sid.
    public static SecurityIdentifier? ProcessUserSid(uint processId)
    {
        // Limited query access is enough to open the token for TokenQuery.
        var process = NativeMethods.OpenProcess(NativeMethods.ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            if (!NativeMethods.OpenProcessToken(process, NativeMethods.TokenQuery, out var token))
            {
                return null;
            }
            try
            {
                return UserSid(token);
            }
            catch (LaunchRefusedException)
            {
                // A process whose token cannot be read is not provably ours, same as one whose
                // token cannot be opened.
                return null;
            }
            finally
            {
                // The token handle is closed before the process handle.
                NativeMethods.CloseHandle(token);
            }
        }
        finally
        {
            NativeMethods.CloseHandle(process);
        }
    }
}
