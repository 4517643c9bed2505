using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelraFen.Core.Probe;

/// <summary>
/// The three messages the pairing probe's parent and its login worker pass to each other over the one
/// pipe — and nothing else. The parent never learns where the session lives; it asks the worker.
/// Each message is one line of UTF-8 JSON, matched on its <c>type</c>; an unrecognised type is a fault,
/// never something to silently skip.
///
/// Every message is serialised by writing each value straight into a byte buffer — the project's rule
/// that no user-derived one of them is ever placed into an interpolated string.
/// </summary>
public static partial class ProbeRelay
{
    /// <summary>
    /// The one pipe name a worker listens on and its driver dials — a fixed prefix and a nonce, so that
    /// two concurrent probes' workers cannot collide.
    /// </summary>
    public static string PipeName(string nonce)
    {
        // The nonce is checked first, so every name built here also matches PipeNamePattern: the
        // 15-character prefix plus 32 hex digits makes 47 characters.
        return "torremex-probe-" + RequireNonce(nonce);
    }

    /// <summary>Whether <c>name</c> is a pipe this probe owns — the worker's guard against a stray dial.</summary>
    public static bool IsPipeName(string name)
    {
        return PipeNamePattern().IsMatch(name);
    }

    /// <summary>The parent's one write: the only type of that shape it ever sends.</summary>
    public static string EncodeStart(string account, string password)
    {
        return Write(writer =>
        {
            writer.WriteString("type", "start");
            writer.WriteString("account", account);
            writer.WriteString("password", password);
        });
    }

    /// <summary>One line the worker sends while it works, for the parent to echo verbatim.</summary>
    public static string EncodeProgress(string text)
    {
        return Write(writer =>
        {
            writer.WriteString("type", "progress");
            writer.WriteString("text", text);
        });
    }

    /// <summary>
    /// The worker's last message, carrying the formatted report and where it was written. Written exactly
    /// once and always last; after it the worker has nothing left to say and closes the pipe.
    /// </summary>
    public static string EncodeDone(bool passed, string report, string reportPath)
    {
        return Write(writer =>
        {
            writer.WriteString("type", "done");
            writer.WriteBoolean("passed", passed);
            writer.WriteString("report", report);
            writer.WriteString("report_path", reportPath);
        });
    }

    /// <summary>Reads the parent's one line; the account and password it carries are deliberately not echoed.</summary>
    public static Start ParseStart(string line)
    {
        using var document = Parse(line);
        var root = document.RootElement;
        if (TypeOf(root) != "start")
            throw new MalformedException("the parent's first message was not a start");
        // Both fields are required; a missing one is malformed, never an empty default.
        return new Start(RequiredString(root, "account"), RequiredString(root, "password"));
    }

    /// <summary>
    /// Reads one line the worker sent while probing. <see cref="WorkerMessage"/> is the whole set of
    /// shapes, so the parent's switch over it is exhaustive and there is no default to fall through.
    /// </summary>
    public static WorkerMessage ParseWorkerMessage(string line)
    {
        using var document = Parse(line);
        var root = document.RootElement;
        return TypeOf(root) switch
        {
            "progress" => new Progress(RequiredString(root, "text")),
            "done" => new Done(
                RequiredBool(root, "passed"),
                RequiredString(root, "report"),
                RequiredString(root, "report_path")),
            _ => throw new MalformedException("the worker sent a message of a type this probe does not know")
        };
    }

    /// <summary>What the worker was sent to start with.</summary>
    /// <param name="Account">The account typed into the probe's form.</param>
    /// <param name="Password">Held in managed memory only; never logged and never quoted back.</param>
    public sealed record Start(string Account, string Password)
    {
        /// <summary>Names the account only, so the password never reaches a log.</summary>
        public override string ToString()
        {
            // The compiler-generated record ToString would list Password too; this override
            // replaces it.
            return "Start { Account = " + Account + " }";
        }
    }

    /// <summary>Any message the worker sends the parent.</summary>
    public abstract record WorkerMessage;

    /// <summary>A line of progress from the worker.</summary>
    /// <param name="Text">The text for the parent to echo.</param>
    public sealed record Progress(string Text) : WorkerMessage;

    /// <summary>The worker's final message.</summary>
    /// <param name="Passed">Whether the probe passed.</param>
    /// <param name="Report">The formatted report.</param>
    /// <param name="ReportPath">Where the report was written.</param>
    public sealed record Done(bool Passed, string Report, string ReportPath) : WorkerMessage;

    /// <summary>A <c>{"type": ...}</c> line whose type, or a field a message type carries, is unrecognised.</summary>
    public sealed class MalformedException(string reason) : Exception(reason);

    private static string RequireNonce(string nonce)
    {
        if (!NoncePattern().IsMatch(nonce))
            throw new ArgumentException("a probe nonce is a GUID's 32 lower-case hex digits", nameof(nonce));
        return nonce;
    }

    private static JsonDocument Parse(string line)
    {
        try
        {
            var document = JsonDocument.Parse(line);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                // The caller never receives this document, so it is disposed here or its pooled
                // memory is never returned.
                document.Dispose();
                // This is not a JsonException, so it passes through the catch below unchanged.
                throw new MalformedException("a relay message is a JSON object");
            }
            return document;
        }
        catch (JsonException)
        {
            // Not the exception's own message: it can carry a fragment of the parsed text.
            throw new MalformedException("a relay message did not parse as JSON");
        }
    }

    private static string TypeOf(JsonElement root)
    {
        // A missing or non-string type becomes the empty string, which no caller's match accepts,
        // so it ends in MalformedException rather than a null case.
        return root.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String
            ? typeElement.GetString() ?? ""
            : "";
    }

    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            throw new MalformedException("the message had no string '" + name + "'");
        // The kind is already String, so GetString cannot return null here; the fallback only
        // satisfies the nullable check.
        return value.GetString() ?? "";
    }

    private static bool RequiredBool(JsonElement root, string name)
    {
        // GetBoolean throws an InvalidOperationException — off MalformedException's contract — on any
        // kind but these two, so the kind is checked first.
        if (!root.TryGetProperty(name, out var value) ||
            (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False))
            throw new MalformedException("the message had no boolean '" + name + "'");
        return value.GetBoolean();
    }

    // Each value is written straight into a byte buffer; no user-derived value is interpolated into a
    // string, per the project rule. Encoding the finished buffer to a string, and the pipe's own encoder
    // taking that string next, are the unavoidable framing seams.
    private static string Write(Action<Utf8JsonWriter> body)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // Disposing the writer flushes its pending bytes into the buffer, so the buffer is read
        // only after this block closes; reading it inside would drop the tail of the message.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            // The body writes only properties, so this wrapping is what makes each message a
            // single JSON object.
            writer.WriteStartObject();
            body(writer);
            writer.WriteEndObject();
        }
        // The writer's default options never indent, and a newline inside a value is written as an
        // escape, so every message comes out as exactly one line even when the report spans many.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex NoncePattern();

    /// <summary>
    /// The hex part must stay identical to NoncePattern, or PipeName would build names that
    /// IsPipeName rejects.
    /// </summary>
    [GeneratedRegex("^torremex-probe-[0-9a-f]{32}$")]
    private static partial Regex PipeNamePattern();
}
