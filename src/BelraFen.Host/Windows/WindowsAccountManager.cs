/*
 * Manages the local Windows accounts behind the run account: creating a standard user, changing or
 * resetting its password, adding it to or removing it from Remote Desktop Users, denying it
 * network logon through LSA, writing machine-wide registry policy, and disabling or deleting it.
 * Every NetApi status is checked, and a failure becomes an AccountOperationException carrying a
 * short code; some calls treat "already in that state" statuses as success, so a repeated call
 * converges. SIDs are resolved against the local machine name by TryResolveSid, which returns null
 * instead of throwing, leaving Inspect, DenyNetworkLogon and ResolveSid to decide what absence
 * means.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Host.Interop;

namespace BelraFen.Host.Windows;

internal sealed class WindowsAccountManager(ISystemLog log) : IAccountManager
{
    private const string RemoteDesktopUsersGroup = "Remote Desktop Users";
    private const string SeDenyNetworkLogonRight = "SeDenyNetworkLogonRight";

    /// <summary>
    /// An account whose SID cannot be resolved is reported as absent and not an administrator;
    /// membership is only checked once a SID exists.
    /// </summary>
    public AccountFacts Inspect(string account)
    {
        var sid = TryResolveSid(account);
        if (sid is null)
        {
            return new AccountFacts(false, false);
        }
        return new AccountFacts(true, IsInAdministrators(sid));
    }

    public void CreateStandardAccount(string account, string password)
    {
        var info = new NativeMethods.UserInfo1
        {
            Name = account,
            Password = password,
            Priv = NativeMethods.UserPrivUser,
            Flags = NativeMethods.UfScript | NativeMethods.UfDontExpirePasswd | NativeMethods.UfNormalAccount,
            Comment = "Harbor Lane Machines run account (managed by BelraFen).",
        };

        // Level 1 matches the UserInfo1 layout; the out parameter that would name the offending
        // field is discarded, so only the status code reaches the exception.
        var status = NativeMethods.NetUserAdd(null, 1, ref info, out _);
        if (status != 0)
        {
            throw new AccountOperationException("account_create", $"could not create the account (NetUserAdd {status}).");
        }
        log.Log("info", $"created standard account {account}");
    }

    public void ChangePassword(string account, string oldPassword, string newPassword)
    {
        // The old password is verified by the call itself, so a wrong old password surfaces here
        // as a nonzero status and throws.
        var status = NativeMethods.NetUserChangePassword(null, account, oldPassword, newPassword);
        if (status != 0)
        {
            throw new AccountOperationException("password_change", $"could not change the password with the old one (NetUserChangePassword {status}).");
        }
    }

    public void ResetPassword(string account, string newPassword)
    {
        var info = new NativeMethods.UserInfo1003 { Password = newPassword };
        // Level 1003 replaces only the password and needs no old one, which is why the warning
        // that follows records the lost sign-ins.
        var status = NativeMethods.NetUserSetInfo(null, account, 1003, ref info, out _);
        if (status != 0)
        {
            throw new AccountOperationException("password_reset", $"could not reset the password (NetUserSetInfo {status}).");
        }
        log.Log("warn", $"reset the password for {account}; saved sign-ins on this robot were lost");
    }

    // ERROR_MEMBER_IN_ALIAS: already a member is the converged state, not a failed one.
    public void AddToRemoteDesktopUsers(string account)
    {
        var info = new NativeMethods.LocalGroupMembersInfo3 { DomainAndName = account };
        // Level 3 names the member by a domain-and-name string, so the plain account name goes in
        // without a SID lookup; the final 1 is the entry count.
        var status = NativeMethods.NetLocalGroupAddMembers(null, RemoteDesktopUsersGroup, 3, ref info, 1);
        if (status is not (0 or 1378))
        {
            throw new AccountOperationException("rdu_add", $"could not add the account to Remote Desktop Users (status {status}).");
        }
    }

    // ERROR_MEMBER_NOT_IN_ALIAS: already absent is the converged state.
    public void RemoveFromRemoteDesktopUsers(string account)
    {
        var info = new NativeMethods.LocalGroupMembersInfo3 { DomainAndName = account };
        var status = NativeMethods.NetLocalGroupDelMembers(null, RemoteDesktopUsersGroup, 3, ref info, 1);
        if (status is not (0 or 1377))
        {
            throw new AccountOperationException("rdu_remove", $"could not remove the account from Remote Desktop Users (status {status}).");
        }
    }

    public void DenyNetworkLogon(string account)
    {
        // Resolving first means an unknown account fails with deny_net_sid before any LSA policy
        // handle is opened.
        var sid = TryResolveSid(account)
            ?? throw new AccountOperationException("deny_net_sid", $"could not resolve the account's SID.");
        AddLsaRight(sid, SeDenyNetworkLogonRight);
    }

    public void ApplyMachinePolicy(IReadOnlyList<PolicyValue> values)
    {
        // Machine values only; per-user values belong to the signed-in account and arrive with
        // the worker path.
        foreach (var value in values)
        {
            if (value.PerUser)
            {
                continue;
            }
            // CreateSubKey opens the key or creates the whole path under HKLM, so the write also
            // works where the key does not exist yet; the using closes it each iteration.
            using var key = Registry.LocalMachine.CreateSubKey(value.Key);
            // Text values are written as REG_SZ from Data; every other kind is written as a DWORD
            // from Value.
            if (value.Kind == PolicyValueKind.Text)
            {
                key.SetValue(value.Name, value.Data, RegistryValueKind.String);
            }
            else
            {
                key.SetValue(value.Name, value.Value, RegistryValueKind.DWord);
            }
        }
    }

    public void DisableAccount(string account)
    {
        // Level 1008 replaces the whole flag set, so the creation flags are restated alongside the
        // disable flag; leaving one out would clear it on the account.
        var info = new NativeMethods.UserInfo1008 { Flags = NativeMethods.UfScript | NativeMethods.UfAccountdisable | NativeMethods.UfDontExpirePasswd | NativeMethods.UfNormalAccount };
        var status = NativeMethods.NetUserSetInfoFlags(null, account, 1008, ref info, out _);
        // A missing account already counts as disabled, so the call can be repeated.
        if (status is not (0 or NativeMethods.NerrUserNotFound))
        {
            throw new AccountOperationException("account_disable", $"could not disable the account (NetUserSetInfo {status}).");
        }
    }

    public void DeleteAccountAndProfile(string account)
    {
        var status = NativeMethods.NetUserDel(null, account);
        // A missing account already counts as deleted.
        if (status is not (0 or NativeMethods.NerrUserNotFound))
        {
            throw new AccountOperationException("account_delete", $"could not delete the account (NetUserDel {status}).");
        }
    }

    public string ResolveSid(string account) =>
        TryResolveSid(account) ?? throw new AccountOperationException("resolve_sid", "could not resolve the account's SID.");

    private static string? TryResolveSid(string account)
    {
        try
        {
            // Qualifying the name with the machine name scopes the lookup to local accounts.
            var ntAccount = new NTAccount(Environment.MachineName, account);
            return ((SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier))).Value;
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
        catch (SystemException)
        {
            // Any other lookup failure also maps to null, so each caller decides whether absence
            // is an error.
            return null;
        }
    }

    // The Administrators group resolved by its well-known SID rather than by the English alias,
    // which is locale-dependent.
    private static bool IsInAdministrators(string sidString)
    {
        // Without the localized group name the account is reported as not an administrator.
        var administrators = LocalizedGroupName(WellKnownSidType.BuiltinAdministratorsSid);
        if (administrators is null)
        {
            return false;
        }

        // Level 0 returns only member SIDs, and the -1 preferred length asks for every entry in
        // one buffer, so entriesRead covers all members without a resume handle.
        var status = NativeMethods.NetLocalGroupGetMembers(
            null, administrators, NativeMethods.LocalGroupMembersInfoLevel0, out var handle, -1, out var entriesRead, out _, IntPtr.Zero);
        if (status != 0 || handle == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var entrySize = Marshal.SizeOf<NativeMethods.LocalGroupMembersInfo0>();
            for (var index = 0; index < entriesRead; index++)
            {
                // Entries sit back to back in the buffer; with an entry size of 8, index 2 is read
                // at handle + 16.
                var entry = Marshal.PtrToStructure<NativeMethods.LocalGroupMembersInfo0>(handle + index * entrySize);
                if (entry.Sid != IntPtr.Zero &&
                    string.Equals(new SecurityIdentifier(entry.Sid).Value, sidString, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        finally
        {
            // The NetApi buffer is freed on every path, including the early return once a match is
            // found.
            NativeMethods.NetApiBufferFree(handle);
        }
        return false;
    }

    private static string? LocalizedGroupName(WellKnownSidType wellKnown)
    {
        try
        {
            var sid = new SecurityIdentifier(wellKnown, null);
            var sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);
            var name = new System.Text.StringBuilder(256);
            var domain = new System.Text.StringBuilder(256);
            // The capacities are passed as buffer lengths in characters, and LookupAccountSid
            // updates them in place.
            var nameLength = (uint)name.Capacity;
            var domainLength = (uint)domain.Capacity;
            if (NativeMethods.LookupAccountSid(null, sidBytes, name, ref nameLength, domain, ref domainLength, out _))
            {
                return name.ToString();
            }
        }
        catch (SystemException)
        {
            // Fall through: a caller that cannot scope the fence fails toward allowing.
        }
        return null;
    }

    // Grants an LSA account right to the account's SID.
    private static void AddLsaRight(string sidString, string right)
    {
        var sid = new SecurityIdentifier(sidString);
        var sidBytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(sidBytes, 0);

        var attributes = new NativeMethods.LsaObjectAttributes { Length = Marshal.SizeOf<NativeMethods.LsaObjectAttributes>() };
        // Lookup-names and create-account access are requested; create-account lets
        // LsaAddAccountRights create an LSA account for a SID that has none yet.
        var status = NativeMethods.LsaOpenPolicy(IntPtr.Zero, ref attributes, NativeMethods.PolicyLookupNames | NativeMethods.PolicyCreateAccount, out var policy);
        if (status != 0)
        {
            // LSA calls return an NTSTATUS, converted here so the message carries an ordinary
            // Windows error number.
            throw new AccountOperationException("lsa_open", $"could not open the LSA policy (win error {NativeMethods.LsaNtStatusToWinError(status)}).");
        }

        try
        {
            var rights = new[] { MakeLsaString(right) };
            try
            {
                status = NativeMethods.LsaAddAccountRights(policy, sidBytes, rights, (uint)rights.Length);
                if (status != 0)
                {
                    throw new AccountOperationException("lsa_add", $"could not grant {right} (win error {NativeMethods.LsaNtStatusToWinError(status)}).");
                }
            }
            finally
            {
                // The unmanaged string buffers are freed whether the grant succeeds or throws,
                // before the outer finally closes the policy handle.
                foreach (var lsaString in rights)
                {
                    if (lsaString.Buffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(lsaString.Buffer);
                    }
                }
            }
        }
        finally
        {
            NativeMethods.LsaClose(policy);
        }
    }

    /// <summary>
    /// Lengths are in bytes: a 23-character right gives Length 46 and MaximumLength 48, the extra
    /// two covering the terminator that StringToHGlobalUni writes.
    /// </summary>
    private static NativeMethods.LsaUnicodeString MakeLsaString(string value) =>
        new()
        {
            Length = (ushort)(value.Length * 2),
            MaximumLength = (ushort)((value.Length * 2) + 2),
            Buffer = Marshal.StringToHGlobalUni(value),
        };
}
