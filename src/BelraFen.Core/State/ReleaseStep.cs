namespace BelraFen.Core.State;

/// <summary>The six-step release ladder, in order.</summary>
public enum ReleaseStep
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes their ordinals.
    /// </summary>
    SignOut,
    RemoveFromRemoteDesktopUsers,
    DisableAccount,
    RemoveListener,
    RestorePriorRemoteDesktop,
    DeleteAccountAndProfile,
}
