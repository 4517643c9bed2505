namespace BelraFen.Core.Policy;

/// <summary>Whether the robot's account exists and, if so, whether it was created by this service.</summary>
public readonly record struct AccountFacts(bool Exists, bool IsPrivileged);

/// <summary>
/// What one <c>prepare_account</c> pass will do about the robot's local account. It is decided before anything is applied.
/// It says which password handling runs (<c>created</c>, <c>changed</c>, reset or left alone). It says whether the
/// account lost what an earlier password had encrypted for it: a fresh password can make the old content for that
/// account unreadable. It also says whether the account's local profile is hardened.
/// </summary>
public sealed record PreparePlan
{
    public string? RefusalCode { get; init; }
    public string? RefusalMessage { get; init; }
    /// <summary>
    /// Only the code decides refusal; Refuse sets both code and message, leaving Method at its
    /// default, Unchanged.
    /// </summary>
    public bool Refused => RefusalCode is not null;

    public PasswordMethod Method { get; init; }
    public bool DpapiLost { get; init; }
    public bool Harden { get; init; }
    public string AppliedVersion { get; init; } = "";

    public static PreparePlan Refuse(string code, string message) => new() { RefusalCode = code, RefusalMessage = message };
}

/// <summary>
/// Decides the password handling for a <c>prepare_account</c> pass.
///
/// <para>An account that already exists is taken over only if this service created it. Otherwise it is never used,
/// because an account of that name is something the operator did. An account that is a member of a privileged group
/// is refused outright, because a robot's account must be a standard user. When this service owns the account, a
/// request that names the non-empty version already applied changes nothing. Otherwise the password is changed if a
/// previous one is known, and reset if not.</para>
///
/// <para>Only a reset loses what was previously encrypted for the account, and the plan says so, so the caller
/// does not have to find out from material that will not open.</para>
/// </summary>
public static class AccountPlanner
{
    public static PreparePlan Plan(AccountFacts facts, bool serviceCreated, string appliedVersion, string requestedVersion, bool hasPreviousPassword)
    {
        // Checked before privilege, so an account the service does not own is reported as
        // account_preexisting even when it is also privileged.
        if (facts.Exists && !serviceCreated)
        {
            return PreparePlan.Refuse("account_preexisting", "a local account of that name already exists and the service did not create it; it will not take over an account it does not own.");
        }
        // This also refuses an account the service created that has since joined a privileged
        // group.
        if (facts.Exists && facts.IsPrivileged)
        {
            return PreparePlan.Refuse("account_privileged", "the account is a member of a privileged group; a robot's account must be a standard user, so the service will not use it.");
        }
        if (!facts.Exists)
        {
            // A new account has nothing encrypted yet, so nothing is lost.
            return new PreparePlan
            {
                Method = PasswordMethod.Created,
                DpapiLost = false,
                Harden = true,
                AppliedVersion = requestedVersion,
            };
        }
        // An empty requested version never matches: with "v3" applied, a request for "v3" changes
        // nothing, while a request for "" goes on to change or reset the password.
        if (requestedVersion.Length > 0 && requestedVersion == appliedVersion)
        {
            return new PreparePlan
            {
                Method = PasswordMethod.Unchanged,
                DpapiLost = false,
                Harden = true,
                AppliedVersion = appliedVersion,
            };
        }
        // Changing the password needs the old one; only the reset below loses what was encrypted
        // for the account.
        if (hasPreviousPassword)
        {
            return new PreparePlan
            {
                Method = PasswordMethod.Changed,
                DpapiLost = false,
                Harden = true,
                AppliedVersion = requestedVersion,
            };
        }
        // The service owns the account but has no previous password, so the password is reset and whatever was encrypted for the account under the old one can no longer be opened.
        return new PreparePlan
        {
            Method = PasswordMethod.Reset,
            DpapiLost = true,
            Harden = true,
            AppliedVersion = requestedVersion,
        };
    }
}
