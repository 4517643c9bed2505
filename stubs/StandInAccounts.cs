// Stand-in for Windows' local accounts (NetUser*, NetLocalGroup*, LSA rights, HKLM policy) and for
// one account's own HKCU and screen saver, over the stand-in machine file.
using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;

namespace BelraFen.Host.StandIn;

internal sealed class StandInAccounts(MachineFile machine, ISystemLog log) : IAccountManager
{
    public const string RemoteDesktopUsers = "Remote Desktop Users";
    public const string Administrators = "Administrators";

    public AccountFacts Inspect(string account) => machine.Read(state => state.AccountOf(account) is { } found
        ? new AccountFacts(true, found.Groups.Contains(Administrators))
        : new AccountFacts(false, false));

    public void CreateStandardAccount(string account, string password)
    {
        machine.Update(state =>
        {
            if (state.AccountOf(account) is not null)
                throw new AccountOperationException("account_create", "could not create the account (NetUserAdd 2224).");
            // The password is stored as given, with no length or complexity check, unlike
            // NetUserAdd, which refuses passwords the machine's password policy rejects. The SID
            // is built from a fixed prefix and a counter rather than from the machine's own
            // identifier.
            state.Accounts[account.ToLowerInvariant()] = new Account
            {
                Password = password,
                Sid = "S-1-5-21-1000-2000-3000-" + state.NextRid++,
                Groups = ["Users"],
            };
        });
        log.Log("info", $"created standard account {account}");
    }

    public void ChangePassword(string account, string oldPassword, string newPassword) => Change(account, "password_change", found =>
    {
        // Only the old password is compared. Unlike NetUserChangePassword, no password policy such
        // as minimum length or history is applied to the new one.
        if (found.Password != oldPassword)
            throw new AccountOperationException("password_change", "could not change the password with the old one (NetUserChangePassword 86).");
        found.Password = newPassword;
    });

    public void ResetPassword(string account, string newPassword) => Change(account, "password_reset", found => found.Password = newPassword);

    public void AddToRemoteDesktopUsers(string account) => Change(account, "rdu_add", found =>
    {
        if (!found.Groups.Contains(RemoteDesktopUsers))
            found.Groups.Add(RemoteDesktopUsers);
    });

    public void DenyNetworkLogon(string account) => Change(account, "deny_net_sid", found => found.NetworkLogonDenied = true);

    public void ApplyMachinePolicy(IReadOnlyList<PolicyValue> values) => machine.Update(state =>
    {
        foreach (var value in values.Where(value => !value.PerUser))
            state.MachinePolicy[value.Key + "\\" + value.Name] = StandInAccountSession.Stored(value);
    });

    public void RemoveFromRemoteDesktopUsers(string account) => Change(account, "rdu_remove", found => found.Groups.Remove(RemoteDesktopUsers), missingIsDone: true);

    public void DisableAccount(string account) => Change(account, "account_disable", found => found.Disabled = true, missingIsDone: true);

    public void DeleteAccountAndProfile(string account)
    {
        machine.Update(state => state.Accounts.Remove(account.ToLowerInvariant()));
        log.Log("info", $"deleted account {account} and its profile");
    }

    public string ResolveSid(string account) =>
        machine.Read(state => state.AccountOf(account)?.Sid)
        ?? throw new AccountOperationException("resolve_sid", "could not resolve the account's SID.");

    private void Change(string account, string code, Action<Account> change, bool missingIsDone = false) => machine.Update(state =>
    {
        if (state.AccountOf(account) is { } found)
            change(found);
        else if (!missingIsDone)
            throw new AccountOperationException(code, $"there is no account {account} (NERR_UserNotFound).");
    });
}

/// <summary>One account's own hive and screen saver, as the policy helper inside its session sees them.</summary>
internal sealed class StandInAccountSession(MachineFile machine, string account) : IAccountSession
{
    public static RegistryReading Stored(PolicyValue value) =>
        value.Kind == PolicyValueKind.Text ? RegistryReading.OfText(value.Data) : RegistryReading.OfDword(value.Value);

    public RegistryReading Read(string key, string name) => machine.Read(state =>
        state.AccountOf(account) is not { } found ? RegistryReading.Unreadable($"{account} has no hive on this machine")
        : found.UserValues.TryGetValue(key + "\\" + name, out var reading) ? reading
        : RegistryReading.Missing);

    public void Write(PolicyValue value) => machine.Update(state =>
    {
        var found = state.AccountOf(account)
            ?? throw new PolicyWriteException($"writing {value.Name} under HKCU\\{value.Key} was refused (no hive)");
        found.UserValues[value.Key + "\\" + value.Name] = Stored(value);
    });

    public bool? ScreenSaverActive() => machine.Read(state => state.AccountOf(account)?.ScreenSaverActive);

    public void TurnScreenSaverOff() => machine.Update(state =>
    {
        if (state.AccountOf(account) is { } found)
            found.ScreenSaverActive = false;
    });
}
