namespace BelraFen.Core.Abstractions;

/// <summary>
/// Reads what the session's UI actually rendered, by element count. Where no probe
/// can run, it reports DidNotRun -- never a false pass.
/// </summary>
public interface IProbeDesktop
{
    /// <summary>Checks what the given session rendered.</summary>
    DesktopCheck Check(int sessionId);
}
