using BelraFen.Core.Policy;

namespace BelraFen.Core.Dispatch;

/// <summary>What the most recent per-user policy pass concluded, for answering status and to say whether one is in force.</summary>
/// <remarks>
/// Lives on the dispatcher rather than in the persisted <c>ServiceState</c> record: a machine can reboot
/// between writing one and reading it, so a stored answer could outlive the session it was read from
/// and contradict the re-check every launch makes.
/// </remarks>
public sealed class SessionPolicyRecord
{
	/// <summary>
	/// One lock guards both fields, so a reader never sees one account paired with another
	/// account's outcome.
	/// </summary>
	private readonly Lock _gate = new();
	private string? _account;
	private PerUserPolicyOutcome? _outcome;

	/// <summary>Remembers what a pass concluded about one account's session.</summary>
	public void Record(string account, PerUserPolicyOutcome outcome)
	{
		lock (_gate)
		{
			(_account, _outcome) = (account, outcome);
		}
	}

	/// <summary>What the pass concluded for that account, or null when no pass has been recorded for it.</summary>
	public PerUserPolicyOutcome? For(string? account)
	{
		lock (_gate)
		{
			// Only the last recorded account is remembered. A null account, or a different one
			// compared ignoring case, gets null rather than a stale outcome.
			return account is not null && string.Equals(_account, account, StringComparison.OrdinalIgnoreCase)
				? _outcome
				: null;
		}
	}

	/// <summary>Forgets the record, when a session is opened anew or the account is released.</summary>
	public void Clear()
	{
		lock (_gate)
		{
			(_account, _outcome) = (null, null);
		}
	}
}
