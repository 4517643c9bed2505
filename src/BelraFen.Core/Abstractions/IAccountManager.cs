using BelraFen.Core.Policy;

namespace BelraFen.Core.Abstractions;

/// <summary>Account lifecycle.</summary>
public interface IAccountManager
{
    /// <summary>
    /// Inspects the account and returns what must be recorded before ownership
    /// is declared.
    /// </summary>
    AccountFacts Inspect(string account);

    /// <summary>Creates a local, non-admin account.</summary>
    void CreateStandardAccount(string account, string password);

    /// <summary>Changes the account's password from the old one to the new one.</summary>
    void ChangePassword(string account, string oldPassword, string newPassword);

    /// <summary>Sets the account's password without the old one.</summary>
    void ResetPassword(string account, string newPassword);

    /// <summary>Adds the account to Remote Desktop Users.</summary>
    void AddToRemoteDesktopUsers(string account);

    /// <summary>Denies network logon to the account.</summary>
    void DenyNetworkLogon(string account);

    /// <summary>Applies the given machine policy values.</summary>
    void ApplyMachinePolicy(IReadOnlyList<PolicyValue> values);

    /// <summary>Removes the account from Remote Desktop Users.</summary>
    void RemoveFromRemoteDesktopUsers(string account);

    /// <summary>Disables the account.</summary>
    void DisableAccount(string account);

    /// <summary>Deletes the account and its profile.</summary>
    void DeleteAccountAndProfile(string account);

    /// <summary>The account's current SID.</summary>
    string ResolveSid(string account);
}
