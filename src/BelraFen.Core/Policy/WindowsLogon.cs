using System.Linq;
using System.Text.RegularExpressions;

namespace BelraFen.Core.Policy;

/// <summary>The verdict on one value the agent may have typed wrongly.</summary>
/// <remarks>
/// <see cref="Code"/> is empty when the value is accepted; a record with an empty code and an empty
/// message is that "accepted" verdict, which is why both live here together rather than one of them
/// meaning something else when it is empty.
/// </remarks>
public readonly record struct WindowsVerdict(string Code, string Message)
{
	/// <summary>The verdict a well-formed value gets. Deliberately empty in both members.</summary>
	public static readonly WindowsVerdict Ok = new("", "");

	/// <summary>True when the value is accepted as it stands.</summary>
	public bool Accepted => Code.Length == 0;
}

/// <summary>Which Windows account and password strings this service will hand to the operating system.</summary>
/// <remarks>
/// The agent assembles an account name and a password from a robot on a machine out of reach, and both
/// are about to be given to the operating system in three places: as <c>LOGON32_LOGON_NEW_CREDENTIALS</c>
/// when one launch borrows them to go and fetch firewall state (<c>WindowsAccountManager.ActsAs</c>), as
/// an argument to <c>net user</c> (<c>WindowsAccountManager.CreateStandardAccount</c>), and as the
/// password exchange the three-step reset splices into a file handed to
/// <c>WindowsCredentialStore.Write</c>. Every one of those is exact: <c>LogonUser</c> measures
/// <c>lstrlen(pszPassword)</c>, so a NUL in the middle of the string is not caught, it is where the
/// string is read to; and the promise this service makes back to a school is that every failure says
/// which thing was wrong, in words a counter shows, rather than a Windows error code. Windows' own
/// rules are what decide all of this, so they are what is checked here, before anything is changed.
/// </remarks>
public static partial class WindowsLogon
{
	/// <summary>
	/// Windows' reserved account names, which no robot's account may take.
	/// </summary>
	/// <remarks>
	/// "A user account name can contain up to 20 uppercase or lowercase characters. A user account name
	/// cannot contain " " " / \ [ ] : ; | = , + * ? &lt; &gt; " plus the 32 characters U+0000–U+001F, and "a user
	/// account name cannot be a period or two consecutive periods". Microsoft's own ".", ".." and "."-leading
	/// names are all inside that (no letter, digit or hyphen), so the shape below settles them too.
	/// </remarks>
	public static readonly IReadOnlyList<string> ReservedAccounts =
	[
		"administrator",
		"administrators",
		"defaultaccount",
		"defaultuser0",
		"guest",
		"guests",
		"users",
		"wdagutilityaccount",
	];

	/// <summary>
	/// The leading letter plus two to nineteen more gives 3 to 20 characters, so "abc" passes while
	/// "ab" and "Abc" fail. The upper bound matches Windows' 20-character limit.
	/// </summary>
	[GeneratedRegex(@"^[a-z][a-z0-9-]{2,19}$")]
	private static partial Regex AccountPattern();

	/// <summary>Checks an account name the way <c>net user /add</c> will, before anything is changed.</summary>
	public static WindowsVerdict AccountVerdict(string? value)
	{
		// Null gets the shape verdict too, so a missing name and a malformed one report the same
		// code.
		if (value is null || !AccountPattern().IsMatch(value))
		{
			return new("account_shape",
				"the Windows account name must be three to twenty lowercase letters, digits and hyphens, starting with a letter.");
		}
		// Ordinal comparison is enough only because the pattern has already forced lowercase, so
		// "Guest" never reaches here. The shape check must stay first.
		if (ReservedAccounts.Contains(value, StringComparer.Ordinal))
		{
			return new("account_reserved",
				"that name is one of Windows' own accounts or groups; a robot's account is one it creates, so it must have a name of its own.");
		}
		return WindowsVerdict.Ok;
	}

	/// <summary>
	/// Checks a password before it is given to the operating system.
	/// </summary>
	/// <remarks>
	/// A NUL is the one that cannot be left to Windows: <c>LogonUser</c> measures
	/// <c>lstrlen(pszPassword)</c>, so a NUL in the middle of the value is not caught, it is where the
	/// value is read to, and the agent would then have named one credential and proved another. A line
	/// break is never what a password field's text was.
	/// </remarks>
	public static WindowsVerdict PasswordVerdict(string? value)
	{
		// Null and empty both report password_required, and past this point the value is known to
		// be non-null.
		if (string.IsNullOrEmpty(value))
		{
			return new("password_required", "a password is required.");
		}
		// The NUL check comes before the line-break check, so a value containing both reports
		// password_nul.
		if (value.Contains('\0', StringComparison.Ordinal))
		{
			return new("password_nul",
				"the password contains a NUL character (U+0000), which Windows reads as its end.");
		}
		// Carriage return and line feed are each rejected alone, so a lone "\r" fails as well as
		// "\r\n".
		if (value.AsSpan().IndexOfAny(['\r', '\n']) >= 0)
		{
			return new("password_line_break", "the password contains a line break, which nobody can type at a Windows sign-in.");
		}
		// These three checks are the only ones made here; this method checks neither length nor
		// complexity.
		return WindowsVerdict.Ok;
	}
}
