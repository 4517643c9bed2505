using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraFen.Core.Protocol;

/// <summary>
/// A request a client sends: one JSON object, one line. Fields the op does not use may be absent.
/// </summary>
public sealed record Request
{
    /// <summary>The operation name exactly as the client wrote it.</summary>
    [JsonPropertyName("op")] public string Op { get; init; } = "";
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("protocol_version")] public int? ProtocolVersion { get; init; }
    [JsonPropertyName("agent_pid")] public int? AgentPid { get; init; }
    [JsonPropertyName("account")] public string? Account { get; init; }
    /// <remarks>Held as the incoming string.</remarks>
    [JsonPropertyName("password")] public string? Password { get; init; }
    [JsonPropertyName("version")] public string? Version { get; init; }
    [JsonPropertyName("previous_password")] public string? PreviousPassword { get; init; }
    [JsonPropertyName("run_id")] public string? RunId { get; init; }
    [JsonPropertyName("argv")] public IReadOnlyList<string>? Argv { get; init; }
    [JsonPropertyName("environment")] public IReadOnlyDictionary<string, string>? Environment { get; init; }
    [JsonPropertyName("cwd")] public string? Cwd { get; init; }
    [JsonPropertyName("owner_agent_pid")] public int? OwnerAgentPid { get; init; }
    [JsonPropertyName("since")] public long? Since { get; init; }
}

/// <summary>
/// Reads requests and writes responses as single-line JSON, leaving escaping to the library.
/// </summary>
public static class MessageCodec
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        // Replies are written one per line, so none of the writing options that make a document
        // readable are wanted.
        WriteIndented = false,
    };

    /// <summary>
    /// A non-JSON line and a JSON value that is not an object are the same refusal to a client —
    /// "request malformed" — so the service cannot tell them apart anyway.
    /// </summary>
    public sealed class MalformedException(string reason) : Exception(reason);

    /// <summary>
    /// Decodes one framed line. Unknown properties are skipped rather than refused, so a newer
    /// client's extra fields are accepted. The op itself is judged by the caller against <see cref="Op"/>.
    /// </summary>
    /// <exception cref="MalformedException">The line was not a JSON object this service can read.</exception>
    public static Request ParseRequest(string line)
    {
        Request? request;
        try { request = JsonSerializer.Deserialize<Request>(line, Options); }
        catch (JsonException) { throw new MalformedException("the request was not a JSON object this service can read"); }
        if (request is null) throw new MalformedException("the request was the JSON literal null");
        if (string.IsNullOrEmpty(request.Op)) throw new MalformedException("the request named no op");
        return request;
    }

    /// <summary>The single JSON object a client reads, already newline-free so the body framing cannot break.</summary>
    public static string Encode(Response response) => JsonSerializer.Serialize(response, Options);

    /// <summary>
    /// Maps an op name as written on the wire to <see cref="Op"/>, or null when the service does
    /// not know it.
    /// </summary>
    public static Op? ResolveOp(string op) => op switch
    {
        "hello" => Op.Hello,
        "status" => Op.Status,
        "prepare_account" => Op.PrepareAccount,
        "open_session" => Op.OpenSession,
        "launch" => Op.Launch,
        "run_status" => Op.RunStatus,
        "wait" => Op.Wait,
        "terminate" => Op.Terminate,
        "close_session" => Op.CloseSession,
        "release_account" => Op.ReleaseAccount,
        "reap_orphans" => Op.ReapOrphans,
        "logs" => Op.Logs,
        _ => null,
    };
}
