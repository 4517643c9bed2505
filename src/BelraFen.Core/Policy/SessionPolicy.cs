using System.Globalization;

namespace BelraFen.Core.Policy;

/// <summary>
/// How a policy value's data is stored: as a DWORD, or as a string holding the
/// decimal digits.
/// </summary>
public enum PolicyValueKind
{
    /// <summary>
    /// Written as a number, Value itself. DescribeData prints it bare, so the log line reads
    /// DisableLockWorkstation=1.
    /// </summary>
    Dword,
    /// <summary>
    /// Written as a string of Value's digits, formatted with the invariant culture so every machine
    /// gets the same text whatever its current culture. The three screen-saver values use this
    /// form. DescribeData quotes it, so the log line reads ScreenSaveActive="0" and tells a string
    /// zero apart from a numeric one.
    /// </summary>
    Text
}

/// <summary>
/// One value the service is authorized to write, at an exact registry location.
/// There is deliberately no way to name a different one.
/// </summary>
/// <param name="Hive">The registry hive name. The service and the helper share <see cref="SessionPolicy"/> and so can never disagree about it.</param>
/// <param name="Key">
/// The registry key path, relative to <paramref name="Hive"/>.
/// </param>
/// <param name="Name">The value name within <paramref name="Key"/>.</param>
/// <param name="Value">
/// The data the service writes. One number, the same for every user.
/// </param>
/// <param name="PerUser">
/// Written and verified by the interactive user, in that user's own hive, not by
/// the service.
/// </param>
/// <param name="Kind">How the data is stored; <see cref="PolicyValueKind.Dword"/> by default.</param>
/// <param name="OverrideKey">
/// A policy key checked for an override of this value. Null for everything else.
/// </param>
public readonly record struct PolicyValue(
    string Hive,
    string Key,
    string Name,
    int Value,
    bool PerUser,
    PolicyValueKind Kind = PolicyValueKind.Dword,
    string? OverrideKey = null)
{
    /// <summary>The form <c>RegistryKey.SetValue</c>'s data takes and the audit line prints.</summary>
    public string Data
        => Value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The security-log line: the name and the value.</summary>
    public string Describe()
        => Name + "=" + DescribeData();

    /// <summary>
    /// The bare data, quoted for a string value.
    /// </summary>
    public string DescribeData()
        => Kind is PolicyValueKind.Text
            ? "\"" + Data + "\""
            : Data;
}

/// <summary>
/// The local-session posture, written through the Windows Registry API. Every
/// name and data this writes is a fixed ASCII literal: no caller string, no user
/// input, no worker-reported text crosses it.
/// </summary>
public static class SessionPolicy
{
    /// <summary>
    /// Where an override policy for the user's own desktop keys lives. Values
    /// there take precedence over the ordinary <see cref="DesktopKey"/> ones.
    /// </summary>
    public const string DesktopPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\Control Panel\Desktop";

    /// <summary>The user's own desktop settings; always an HKCU-relative key.</summary>
    public const string DesktopKey = @"Control Panel\Desktop";

    /// <summary>The system policies key, home of <c>DisableLockWorkstation</c>.</summary>
    public const string SystemPoliciesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    /// <summary>Written by the service.</summary>
    public static IReadOnlyList<PolicyValue> MachineValues { get; } =
    [
        // Open the picture without the one-time preparation / "Almost ready" step.
        new PolicyValue("HKLM", SystemPoliciesKey, "EnableFirstLogonAnimation", 0, PerUser: false),
        // Turns off the privacy settings experience at first sign-in.
        new PolicyValue("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\OOBE", "DisablePrivacyExperience", 1, PerUser: false)
    ];

    /// <summary>
    /// Written by the helper through HKCU. The three desktop values are checked
    /// against their override in <see cref="DesktopPolicyKey"/>;
    /// <c>DisableLockWorkstation</c> is a documented user policy HKCU reads directly.
    /// </summary>
    public static IReadOnlyList<PolicyValue> PerUserValues { get; } =
    [
        // The screen saver is off, not secured and without a timeout.
        new PolicyValue("HKCU", DesktopKey, "ScreenSaveActive", 0, PerUser: true, PolicyValueKind.Text, DesktopPolicyKey),
        new PolicyValue("HKCU", DesktopKey, "ScreenSaverIsSecure", 0, PerUser: true, PolicyValueKind.Text, DesktopPolicyKey),
        new PolicyValue("HKCU", DesktopKey, "ScreenSaveTimeOut", 0, PerUser: true, PolicyValueKind.Text, DesktopPolicyKey),
        new PolicyValue("HKCU", SystemPoliciesKey, "DisableLockWorkstation", 1, PerUser: true)
    ];
}
