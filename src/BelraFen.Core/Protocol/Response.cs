using System.Text.Json.Serialization;

namespace BelraFen.Core.Protocol;

public sealed record ResponseError
{
    [JsonPropertyName("code")] public string Code { get; init; } = "";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
}

/// <summary>One verb's answer. A flat superset: <c>op.md</c> lists exactly
/// which fields a given op fills, the rest stay <c>null</c> and serialise
/// away. Mirrors <c>dll/include/BelraFen/Protocol.h</c> — the same optional
/// fields, the same nothing-extra rule (no <c>meta</c>).</summary>
public sealed record Response
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    /// <remarks>No <c>JsonIgnore(WhenWritingNull)</c>: a malformed request's
    /// answer still carries its <c>op</c> key even when empty (IPC.h names
    /// the odd duck). Every other optional field stays null-skipped.</remarks>
    [JsonPropertyName("op")] public string Op { get; init; } = "";
    [JsonPropertyName("id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Id { get; init; }
    [JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ResponseError? Error { get; init; }

    // op.md "Shared shapes".
    [JsonPropertyName("service_version"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ServiceVersion { get; init; }
    [JsonPropertyName("protocol_version"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? ProtocolVersion { get; init; }
    [JsonPropertyName("session_state"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SessionState { get; init; }
    [JsonPropertyName("account"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Account { get; init; }
    [JsonPropertyName("applied_version"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? AppliedVersion { get; init; }
    [JsonPropertyName("password_method"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PasswordMethod { get; init; }
    [JsonPropertyName("dpapi_lost"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? DpapiLost { get; init; }
    // open_session: the session it opened; open_session and status: whether
    // that session's per-user policy is in force, and why not.
    [JsonPropertyName("session_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? SessionId { get; init; }
    [JsonPropertyName("session_policy"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SessionPolicy { get; init; }
    [JsonPropertyName("session_policy_detail"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SessionPolicyDetail { get; init; }
    // launch: the run's host process — for an operator hunting it in the
    // task manager — and the account variables the run did not take.
    [JsonPropertyName("pid"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Pid { get; init; }
    [JsonPropertyName("account_variables_left_out"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<string>? AccountVariablesLeftOut { get; init; }

    // run_status and wait: whether the run is going, and its exit code once not.
    [JsonPropertyName("running"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Running { get; init; }
    [JsonPropertyName("exit_code"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? ExitCode { get; init; }
    // release_account: leftovers name a release step; reap_orphans: killed names a pid.
    [JsonPropertyName("leftovers"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<string>? Leftovers { get; init; }
    [JsonPropertyName("killed"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<int>? Killed { get; init; }
    [JsonPropertyName("lines"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<LogLine>? Lines { get; init; }
    /// <summary>High-water mark the next <c>logs</c> takes up from (<c>poll.md</c>).</summary>
    [JsonPropertyName("next"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public long? Next { get; init; }

    public static Response Fail(string op, string? id, string code, string message) => new()
    {
        Ok = false,
        Op = op,
        Id = id,
        Error = new ResponseError { Code = code, Message = message },
    };
}

/// <summary>One work-log event, pinned down by <c>poll.md</c> +
/// <c>api/session-log.schema.json</c>.</summary>
public sealed record LogLine
{
    [JsonPropertyName("seq")] public long Seq { get; init; }
    [JsonPropertyName("at")] public string At { get; init; } = "";
    [JsonPropertyName("level")] public string Level { get; init; } = "info";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
}
