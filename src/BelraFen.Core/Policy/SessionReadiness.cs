namespace BelraFen.Core.Policy;

/// <summary>Decides whether the service may launch into the robot's session, or has to keep waiting.</summary>
/// <remarks>
/// The launch agent consults this only when a run names it explicitly: a run with no RDP session
/// (<c>interactive: false</c>, or the education PC's synchronous remote) must not be blocked behind a
/// session nobody asked for.
/// </remarks>
public static class SessionReadiness
{
	/// <summary>How long a run waits for the session instead of launching into a half-built one.</summary>
	/// <remarks>
	/// This wait used to live in the robot's agent, which slept until the session reported ready
	/// before launching, and so never touched the service's own shutdown deadline. Once the launch
	/// happens in the service's reply to <c>launch</c>, the wait happens there too, and must fit
	/// inside the service's stop grace period like every other step that handles a request.
	/// </remarks>
	public static readonly TimeSpan SignInWait = TimeSpan.FromMinutes(3);

	/// <summary>True when the session is unlocked and its shell has started.</summary>
	public static bool IsReady(SessionSnapshot snapshot) =>
		snapshot is { Exists: true, Active: true, Unlocked: true, ShellReady: true };

	/// <summary>What still stands between the session and a place to launch a run, phrased for the counter.</summary>
	public static string NotReadyReason(SessionSnapshot snapshot)
	{
		// Only the first unmet condition is reported, in the same order as IsReady's pattern, so
		// the counter shows one reason even when several apply.
		if (!snapshot.Exists) return "no session for the account exists yet";
		if (!snapshot.Active) return "the session is not active";
		if (!snapshot.Unlocked) return "the session is locked";
		if (!snapshot.ShellReady) return "the session's shell has not started";
		return "";           // IsReady is true, so there is nothing to report.
	}
}
