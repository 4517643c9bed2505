namespace BelraFen.Core.Policy;

/// <summary>What the machine says about a robot's Windows session right now.</summary>
/// <remarks>
/// <see cref="Unlocked"/> means the session is active and not locked. That is not the same as having
/// a desktop to launch into: a session created by <c>WTSAPI32.DLL!WTSStartRemoteControlSessionW</c>
/// has a winstation but no interactive window station and desktop until the user has signed in there,
/// so launching a shell into it finds nothing to launch into and instead creates a stray window
/// station and desktop of its own. <see cref="ShellReady"/> records whether the session's own Winlogon
/// has started, which is the earliest point a desktop exists.
/// </remarks>
public readonly record struct SessionSnapshot(bool Exists, bool Active, bool Unlocked, bool ShellReady);
