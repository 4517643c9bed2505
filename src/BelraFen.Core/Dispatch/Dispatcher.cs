using BelraFen.Core.Abstractions;
using BelraFen.Core.Policy;
using BelraFen.Core.Protocol;
using BelraFen.Core.Session;
using BelraFen.Core.State;
using BelraFen.Core.Logging;

namespace BelraFen.Core.Dispatch;

/// <summary>Handles the service's ops, recording where it is as it goes.</summary>
public sealed class Dispatcher
{
	private readonly IAccountManager _accounts;
	private readonly ISessionManager _sessions;
	private readonly IRdpListener _listener;
	private readonly IRunLauncher _runs;
	private readonly IServiceStateStore _state;
	private readonly LogRing _log;
	private readonly string _agentServiceName;
	private readonly string _serviceVersion;
	private readonly SessionPolicyRecord _policies;

	private bool _helloDone;
	private bool _protocolOk;
	private int _agentPid;

	// The session id handed to the run launcher, so a launching run can be excused from the
	// policy's detach even though it lives in another session. Zero until a session is open.
	private int _sessionId;

	// Whether the agent has a session open now, as distinct from one existing from a boot that a
	// release since took down: a prepared account with an integer session id but no open session
	// must not let the service run anything and deem it homed to that account.
	private bool _sessionOpen;

	/// <param name="policies">What the per-user policy pass decided; passed rather than built, because both ends read it back.</param>
	public Dispatcher(
		IAccountManager accounts,
		ISessionManager sessions,
		IRdpListener listener,
		IRunLauncher runs,
		IServiceStateStore state,
		LogRing log,
		string agentServiceName,
		string serviceVersion,
		SessionPolicyRecord policies)
	{
		_accounts = accounts;
		_sessions = sessions;
		_listener = listener;
		_runs = runs;
		_state = state;
		_log = log;
		_agentServiceName = agentServiceName;
		_serviceVersion = serviceVersion;
		_policies = policies;
	}

	/// <summary>The agent's reported process id: zero until hello, nonzero after.</summary>
	public int AgentPid => _agentPid;

	/// <summary>
	/// Handles one request and always returns a response, never throws.
	/// </summary>
	public Response Handle(Request request)
	{
		// An op this service cannot name is refused before the hello gate, so an agent learns
		// "unknown_op" even before it has said hello.
		var op = MessageCodec.ResolveOp(request.Op);
		if (op is null)
		{
			return Response.Fail(request.Op, request.Id, "unknown_op", $"this service does not know the op '{request.Op}'.");
		}
		// Hello is the only op let through both gates, so an agent whose protocol was refused can
		// still send hello again and have its protocol checked afresh.
		if (op != Op.Hello && !_helloDone)
		{
			return Response.Fail(request.Op, request.Id, "hello_required", "send hello before anything else.");
		}
		if (op != Op.Hello && !_protocolOk)
		{
			return Response.Fail(request.Op, request.Id, "protocol_mismatch", $"this service speaks protocol {ProtocolVersion.Current}.");
		}
		// Only SessionServiceException is turned into a failed response here, logged with its
		// code; the gates above already answer without entering this block.
		try
		{
			return op switch
			{
				Op.Hello => Hello(request),
				Op.Status => Status(request),
				Op.PrepareAccount => PrepareAccount(request),
				Op.OpenSession => OpenSession(request),
				Op.Launch => Launch(request),
				Op.RunStatus => RunStatusOp(request),
				Op.Wait => RunStatusOp(request),
				Op.Terminate => Terminate(request),
				Op.CloseSession => CloseSession(request),
				Op.ReleaseAccount => ReleaseAccount(request),
				Op.ReapOrphans => ReapOrphans(request),
				Op.Logs => Logs(request),
				_ => Response.Fail(request.Op, request.Id, "unknown_op", "unhandled op."),
			};
		}
		catch (SessionServiceException ex)
		{
			_log.Append("error", $"{request.Op}: {ex.Code}");
			return Response.Fail(request.Op, request.Id, ex.Code, ex.Message);
		}
	}

	private Response Hello(Request request)
	{
		// Set even when the protocol is refused, so later ops fail with protocol_mismatch rather
		// than hello_required.
		_helloDone = true;
		// A hello without a protocol version is checked as version 0.
		var peer = request.ProtocolVersion ?? 0;
		_protocolOk = ProtocolVersion.CanSpeak(peer);
		// A hello without a pid leaves the pid at zero, the same value as before any hello.
		_agentPid = request.AgentPid ?? 0;
		_log.Append("info", $"hello from agent pid {_agentPid}, protocol {peer} ({(_protocolOk ? "ok" : "skew")})");
		return new Response
		{
			Ok = true,
			Op = request.Op,
			Id = request.Id,
			ServiceVersion = _serviceVersion,
			ProtocolVersion = ProtocolVersion.Current,
		};
	}

	private Response Status(Request request)
	{
		var state = _state.Load();
		var session = DescribeSession(state);
		var policy = _policies.For(state.Account);
		return new Response
		{
			Ok = true,
			Op = request.Op,
			Id = request.Id,
			Account = state.Account ?? "",
			AppliedVersion = state.AppliedVersion,
			SessionState = session,
			// Null while the account's opening pass still stands, so an agent reading this can tell
			// "hardening has not been run" from "hardening ran and failed" — both of which its
			// policy_enforced count would otherwise show as zero — instead of inferring from a zero
			// that the distinction cannot support. Neither value keeps an "applied" spelling: they
			// are facts about the machine, which the next launch can overturn without anything here
			// having been applied again.
			SessionPolicy = policy?.WireState,
			SessionPolicyDetail = policy?.Detail,
		};
	}

	// What the session is, for anyone reading status between two requests: nothing, nothing opened,
	// one this service opened and that the account has since finished settling into, or one that
	// exists but whose desktop has not. The robot never reads this — its own run handle reports
	// that — it is for whoever wants to see the pipeline moving.
	private string DescribeSession(ServiceState state)
	{
		// Checked before the session flag, so a released record reads "released" whatever that
		// flag still holds.
		if (state.Account is null)
		{
			return "released";
		}
		if (!_sessionOpen)
		{
			return "prepared";
		}
		return SessionReadiness.IsReady(_sessions.Snapshot(state.Account)) ? "ready" : "preparing";
	}

	private Response PrepareAccount(Request request)
	{
		if (request.Account is null || request.Password is null)
		{
			return Response.Fail(request.Op, request.Id, "bad_request", "prepare_account needs an account and a password.");
		}
		// Both values were assembled by the agent from what a robot supplied, so they are checked
		// against Windows' own rules before anything is changed: a rejected account name is a note on
		// a counter rather than a match against a Windows error message in English, and a NUL in the
		// password is never what anyone typed, because LogonUser would not say so — it reads
		// lstrlen(pszPassword) and is simply measuring the same credential to the wrong end.
		var accountCheck = WindowsLogon.AccountVerdict(request.Account);
		if (!accountCheck.Accepted)
		{
			return Response.Fail(request.Op, request.Id, accountCheck.Code, accountCheck.Message);
		}
		var passwordCheck = WindowsLogon.PasswordVerdict(request.Password);
		if (!passwordCheck.Accepted)
		{
			return Response.Fail(request.Op, request.Id, passwordCheck.Code, passwordCheck.Message);
		}
		var version = request.Version ?? "";
		var state = _state.Load();
		var facts = _accounts.Inspect(request.Account);
		// The recorded version counts only for the same account the service recorded creating,
		// compared without case; otherwise the prior version is "", and the planner can never
		// answer Unchanged.
		var sameAccount = state.AccountCreated
			&& string.Equals(state.Account, request.Account, StringComparison.OrdinalIgnoreCase);
		var priorVersion = sameAccount ? state.AppliedVersion : "";

		// An empty previous password counts as none, so the planner resets rather than changes,
		// and the response reports dpapi_lost.
		var plan = AccountPlanner.Plan(facts, sameAccount, priorVersion, version, !string.IsNullOrEmpty(request.PreviousPassword));
		if (plan.Refused)
		{
			_log.Append("error", $"prepare_account refused: {plan.RefusalCode}");
			return Response.Fail(request.Op, request.Id, plan.RefusalCode!, plan.RefusalMessage!);
		}
		// Applied before the record is saved: if a step throws, the stored state still describes
		// the previous pass.
		Execute(plan, request.Account, request.Password, request.PreviousPassword);

		// Built from the loaded record, so fields this op does not set carry over unchanged.
		var record = state with
		{
			Account = request.Account,
			AppliedVersion = plan.AppliedVersion,
			AccountCreated = true,
			AddedToRemoteDesktopUsers = true,
		};
		_state.Save(record);
		_log.Append("info", $"prepare_account: {plan.Method} for {request.Account} at version '{plan.AppliedVersion}'" + (plan.DpapiLost ? " (saved sign-ins lost: reset without the old password)" : ""));

		return new Response
		{
			Ok = true,
			Op = request.Op,
			Id = request.Id,
			Account = request.Account,
			AppliedVersion = plan.AppliedVersion,
			PasswordMethod = plan.Method.ToString().ToLowerInvariant(),
			DpapiLost = plan.DpapiLost,
		};
	}

	private void Execute(PreparePlan plan, string account, string password, string? previousPassword)
	{
		switch (plan.Method)
		{
			case PasswordMethod.Created:
				_accounts.CreateStandardAccount(account, password);
				break;
			case PasswordMethod.Changed:
				_accounts.ChangePassword(account, previousPassword, password);
				break;
			case PasswordMethod.Reset:
				_accounts.ResetPassword(account, password);
				break;
			case PasswordMethod.Unchanged:
				break;
			default:
				throw new AccountOperationException("account_plan", "an unknown password method.");
		}
		// Harden every time: it is idempotent, and it is the half of this call that matters
		// when the account already existed and was done by hand.
		if (plan.Harden)
		{
			_accounts.AddToRemoteDesktopUsers(account);
			_accounts.DenyNetworkLogon(account);
			_accounts.ApplyMachinePolicy(SessionPolicy.MachineValues);
		}
	}

	private Response OpenSession(Request request)
	{
		if (request.Account is null || request.Password is null)
		{
			return Response.Fail(request.Op, request.Id, "bad_request", "open_session needs an account and a password.");
		}
		// The password came from the same agent-assembled JSON string prepare_account re-checks
		// (WindowsLogon.PasswordVerdict): an embedded NUL is measured short by LogonUser rather than
		// rejected, so the two re-checks share one definition.
		var passwordCheck = WindowsLogon.PasswordVerdict(request.Password);
		if (!passwordCheck.Accepted)
		{
			return Response.Fail(request.Op, request.Id, passwordCheck.Code, passwordCheck.Message);
		}
		// What this pass found does not outlive the session it was read from: a session this
		// boot's machine no longer has must not report a detach in force.
		_policies.Clear();
		// The listener is made ready first, because its port and thumbprint are what the session
		// is opened with.
		var ready = ListenerSetup.Ensure(_listener, _state);
		_sessionId = _sessions.OpenSession(request.Account, request.Password, ready.Port, ready.Thumbprint);
		// Set only after OpenSession returns; if it throws, the open flag and session id keep
		// whatever values they had before.
		_sessionOpen = true;
		_log.Append("info", $"open_session: {request.Account} in session {_sessionId} on port {ready.Port}");

		// After the session exists, once: a pass that found no session here could not have usefully
		// read the one the preparer's machine had, so doing this any earlier would answer for a session
		// this service never saw.
		// Counted and detailed so the counter sees a detach running without parental controls, or one
		// that did not take, rather than inferring either from the student's machine stopping.
		var policy = PerUserPolicy.Safely(() => _sessions.ApplyPerUserPolicy(_sessionId, request.Account));
		_policies.Record(request.Account, policy);
		// A skipped or failed pass is worth a line, where an applied one is not: the latter is on
		// every run and would only bury what the counter came to read — why the machine may not
		// switch off.
		_log.Append(policy.InForce ? "info" : "warn", PolicyLogLine(_sessionId, policy));

		return new Response
		{
			Ok = true,
			Op = request.Op,
			Id = request.Id,
			SessionId = _sessionId,
			SessionPolicy = policy.WireState,
			SessionPolicyDetail = policy.Detail,
		};
	}

	private static string PolicyLogLine(int sessionId, PerUserPolicyOutcome policy)
	{
		return policy.InForce
			? $"per-user policy applied in session {sessionId}: {policy.Summary}"
			: $"per-user policy not in force in session {sessionId}, and the run goes ahead without it: {policy.Summary}";
	}

	private Response Launch(Request request)
	{
		if (!_sessionOpen)
		{
			return Response.Fail(request.Op, request.Id, "no_session", "open a session before launching a run.");
		}
		if (request.RunId is null || request.Argv is null || request.Cwd is null)
		{
			return Response.Fail(request.Op, request.Id, "bad_request", "launch needs a run_id, argv and cwd.");
		}
		// A request without an environment is launched with an empty set of overrides; the pid
		// passed along is zero when hello gave none.
		var launched = _runs.Launch(request.RunId, request.Argv, request.Cwd, request.Environment ?? new Dictionary<string, string>(), _sessionId, _agentPid);
		_log.Append("info", $"launch: run {request.RunId} as pid {launched.Pid} in session {_sessionId}");
		return new Response
		{
			Ok = true,
			Op = request.Op,
			Id = request.Id,
			Pid = launched.Pid,
			AccountVariablesLeftOut = launched.AccountVariablesLeftOut,
		};
	}

	private Response RunStatusOp(Request request)
	{
		if (request.RunId is null)
		{
			return Response.Fail(request.Op, request.Id, "bad_request", "run status needs a run_id.");
		}
		var status = _runs.Status(request.RunId);
		return new Response
		{
			Ok = true,
			Op = request.Op,
			Id = request.Id,
			Running = status.Running,
			ExitCode = status.ExitCode,
		};
	}

	private Response Terminate(Request request)
	{
		if (request.RunId is null)
		{
			return Response.Fail(request.Op, request.Id, "bad_request", "terminate needs a run_id.");
		}
		_runs.Terminate(request.RunId);
		_log.Append("info", $"terminate: run {request.RunId}");
		return new Response { Ok = true, Op = request.Op, Id = request.Id };
	}

	private Response CloseSession(Request request)
	{
		var state = _state.Load();
		// With no recorded account there is nothing to close, yet the flags below are still reset,
		// so repeating close_session succeeds.
		if (state.Account is not null)
		{
			_sessions.CloseSession(state.Account);
		}
		_sessionOpen = false;
		_sessionId = 0;
		_log.Append("info", "close_session");
		return new Response { Ok = true, Op = request.Op, Id = request.Id };
	}

	private Response ReleaseAccount(Request request)
	{
		var state = _state.Load();
		var executor = new ReleaseExecutor(_accounts, _sessions, _listener);
		var leftovers = executor.Run(state,
			leftover => _log.Append("error", $"release step failed: {leftover}"));
		// Reset even when steps are left over, so launch is refused after a partial release until
		// a session is opened again.
		_sessionOpen = false;
		_sessionId = 0;
		// The record leaves only when nothing is left pointing at the robot: removing it too soon
		// would strand the very account release cannot finish with.
		if (leftovers.Count == 0)
		{
			_state.Save(ServiceState.Empty);
			// And so does what the preparing pass recorded: an account released later, or one nobody
			// prepares until a boot from now, must not read this boot's detach as its own.
			_policies.Clear();
		}
		_log.Append("info", leftovers.Count == 0
			? "release_account: done"
			: $"release_account: {leftovers.Count} leftover");
		// A release with leftovers still answers, but as not ok, listing them, and the record is
		// kept for a later release to retry.
		return new Response
		{
			Ok = leftovers.Count == 0,
			Op = request.Op,
			Id = request.Id,
			Leftovers = leftovers,
		};
	}

	private Response ReapOrphans(Request request)
	{
		var killed = _runs.ReapOrphans(request.OwnerAgentPid);
		_log.Append("info", $"reap_orphans: {killed.Count} killed");
		return new Response
		{
			Ok = true,
			Op = request.Op,
			Id = request.Id,
			Killed = killed,
		};
	}

	private Response Logs(Request request)
	{
		// Without a "since", lines are returned from position zero; Next is where a following call
		// can resume.
		var since = request.Since ?? 0;
		var lines = _log.Since(since);
		return new Response
		{
			Ok = true,
			Op = request.Op,
			Id = request.Id,
			Lines = lines,
			Next = _log.Next(),
		};
	}
}
