using System.Text.Json.Serialization;

namespace BelraFen.Core.State;

/// <summary>
/// What the service has changed on this machine and must undo: the persisted record a release, a
/// cleanup and the probe's preflight read back.
/// </summary>
/// <param name="Account">The robot's account, or null when none is recorded.</param>
/// <param name="AppliedVersion">The version the account's password was last prepared at.</param>
/// <param name="AccountCreated">Whether this service created the account.</param>
/// <param name="AddedToRemoteDesktopUsers">Whether this service added the account to Remote Desktop Users.</param>
/// <param name="ListenerPort">The port of the loopback listener this service stood up; 0 when none.</param>
/// <param name="PriorRemoteDesktopRecorded">Whether the machine's Remote Desktop setting before this service was recorded.</param>
/// <param name="PriorRemoteDesktopEnabled">That setting, when it was recorded.</param>
public sealed record ServiceState(
    string? Account = null,
    string AppliedVersion = "",
    bool AccountCreated = false,
    bool AddedToRemoteDesktopUsers = false,
    int ListenerPort = 0,
    bool PriorRemoteDesktopRecorded = false,
    bool PriorRemoteDesktopEnabled = false)
{
    /// <summary>The state of a machine this service has not changed.</summary>
    public static ServiceState Empty { get; } = new();

    /// <summary>True when the record holds nothing to undo.</summary>
    [JsonIgnore]
    public bool RecordsNothing => this == Empty;
}
