namespace BelraFen.Core.Policy;

/// <summary>One row of the machine's signed-in sessions, as <c>WTSEnumerateSessionsW</c> reports it.</summary>
public readonly record struct SignedInSession(int SessionId, string UserName, bool Active);

/// <summary>
/// Which signed-in sessions stand between a robot launch and the desktop.
///
/// <para>An unchecked launch would put the robot's application on screen for whoever is sitting in front of the
/// machine, and anything they type would go to the robot. So the launch asks the operating system which sessions
/// are signed in. This is the rule applied to the answer:</para>
///
/// <list type="bullet">
///   <item><b>Session 0</b> holds no desktop a launch can reach, the services' own, and is never what a robot means.</item>
///   <item>An <b>inactive</b> session is one nobody is sitting in front of, so a launch does not stop for it.</item>
///   <item>A session with no user name, or signed in as the robot's own account, does not block.</item>
/// </list>
/// </summary>
public static class DesktopOccupancy
{
    /// <summary>
    /// Sorted by session id so the same set of sessions always yields the same list and the same
    /// Describe text.
    /// </summary>
    public static IReadOnlyList<SignedInSession> Blocking(IEnumerable<SignedInSession> sessions, string account)
        => sessions
            .Where(session => session.Active && session.SessionId != 0 && session.UserName.Length > 0
                              // The robot's own account is occupying nothing yet, so a second launch would otherwise refuse its own desktop forever.
                              && !string.Equals(session.UserName, account, StringComparison.OrdinalIgnoreCase))
            .OrderBy(session => session.SessionId)
            .ToArray();

    /// <summary>
    /// Formatted with the invariant culture, so session ids print the same on any machine, as in
    /// "u1 (session 2), u2 (session 5)".
    /// </summary>
    public static string Describe(IReadOnlyList<SignedInSession> sessions)
        => string.Join(", ", sessions.Select(session => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{session.UserName} (session {session.SessionId})")));
}
