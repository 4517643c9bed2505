namespace BelraFen.Core.Abstractions;

/// <summary>A failure with a stable wire code alongside its message.</summary>
public class SessionServiceException : Exception
{
	/// <summary>Creates the exception with its wire code and message.</summary>
	public SessionServiceException(string code, string message) : base(message)
	{
		// The code is kept apart from the message so the agent can branch on it while the wording
		// stays free to change. Every subclass passes the code through unchanged, so what the
		// agent receives is exactly what the throw site chose.
		Code = code;
	}

	/// <summary>The stable wire code the agent receives with the failure.</summary>
	public string Code { get; }
}

/// <summary>A failure raised while opening the RDP session (authentication, service, open).</summary>
public sealed class SessionOpenException : SessionServiceException
{
	/// <summary>Creates an open failure with its wire code and message.</summary>
	public SessionOpenException(string code, string message) : base(code, message) { }
}

/// <summary>A failure raised while launching a run (redirect setup or the launch itself).</summary>
public sealed class LaunchRefusedException : SessionServiceException
{
	/// <summary>Creates a launch failure with its wire code and message.</summary>
	public LaunchRefusedException(string code, string message) : base(code, message) { }
}

/// <summary>A failure raised while preparing the account (creation, password change or reset).</summary>
public sealed class AccountOperationException : SessionServiceException
{
	/// <summary>Creates an account failure with its wire code and message.</summary>
	public AccountOperationException(string code, string message) : base(code, message) { }
}

/// <summary>
/// A registry write the machine refused, carried by the name of the write that was refused.
/// </summary>
/// <remarks>
/// Carried as the exception's message rather than as a wire code, because the code the dispatcher
/// reports is the one for the operation being attempted: a refusal here fails the preparing call,
/// and the caller's retry repeats the preparation the refusal interrupted.
/// </remarks>
public sealed class PolicyWriteException : Exception
{
	/// <summary>Creates a write exception carrying the name of the refused write.</summary>
	public PolicyWriteException(string reason) : base(reason) { }
}
