using System.Globalization;
using System.Text;

namespace BelraFen.Core.Session;

/// <summary>What running a helper in the session came to: the text it wrote, or why there is none.</summary>
/// <param name="Text">The helper's result when it was read; <see langword="null"/> otherwise.</param>
/// <param name="Problem">Empty when the result was read; otherwise why it was not.</param>
public readonly record struct HelperRun(string? Text, string Problem)
{
    /// <summary>The largest result a helper may write and still have it read.</summary>
    public const int MaxResultBytes = 64 * 1024;

    /// <summary>Whether the helper's result was read.</summary>
    public bool Answered => Text is not null;

    /// <summary>The helper finished and left <paramref name="bytes"/>: read as UTF-8 unless it is larger than
    /// <see cref="MaxResultBytes"/>.</summary>
    public static HelperRun Finished(ReadOnlySpan<byte> bytes, string what)
    {
        if (bytes.Length <= MaxResultBytes) return new HelperRun(Encoding.UTF8.GetString(bytes), "");
        return new HelperRun(null, string.Create(CultureInfo.InvariantCulture,
            $"{what} wrote a result larger than {MaxResultBytes / 1024} KiB, which is not read"));
    }

    /// <summary>The helper left no result: either it is still running after <paramref name="waited"/>, or it ended with
    /// <paramref name="exitCode"/>, when that is known.</summary>
    public static HelperRun NoResult(string what, bool stillRunning, int? exitCode, TimeSpan waited)
    {
        string problem;
        if (stillRunning)
        {
            problem = string.Create(CultureInfo.InvariantCulture, $"{what} did not finish within {waited.TotalSeconds:0} seconds");
        }
        else
        {
            string exit = exitCode?.ToString(CultureInfo.InvariantCulture) ?? "unknown";
            problem = string.Create(CultureInfo.InvariantCulture, $"{what} ended without writing a result (exit code {exit})");
        }
        return new HelperRun(null, problem);
    }

    /// <summary>The helper could not be started at all.</summary>
    public static HelperRun DidNotStart(string reason) => new(null, reason);

    /// <summary>The helper left a result that could not be read.</summary>
    public static HelperRun CouldNotRead(string what, string reason) =>
        new(null, what + " left a result that could not be read (" + reason + ")");

    /// <summary>Why nothing may be run in the session when it is signed in as someone other than the robot's account; empty when
    /// it is the robot's account.</summary>
    public static string WrongAccount(int sessionId, string sessionUserSid, string accountSid) =>
        string.Equals(sessionUserSid, accountSid, StringComparison.OrdinalIgnoreCase)
            ? ""
            : string.Create(CultureInfo.InvariantCulture,
                $"session {sessionId} is signed in as {sessionUserSid}, not as the robot's account ({accountSid}), so nothing was run in it");
}
