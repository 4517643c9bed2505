using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace BelraFen.Core.Policy;

/// <summary>
/// The result document <c>session-policy</c> writes and the service reads. Also the
/// one place a peer's text is reduced to printable characters, because the same
/// bounded strings end up in the audit log, in diagnostics and, across the
/// service/client boundary, on the supervisor's screen.
/// </summary>
public static class PerUserPolicyReport
{
    /// <summary>
    /// Bounded so a misbehaving caller cannot make a report unboundedly large.
    /// </summary>
    public const int MaxText = 160;

    /// <summary>Set when the helper's report could not be read back.</summary>
    public const string Unreadable = "the policy helper wrote a result this service cannot read";

    /// <summary>
    /// The helper's side of the report. Written by the interactive actor that
    /// writes the per-user policy values.
    /// </summary>
    public static string Encode(PerUserPolicyOutcome outcome)
    {
        // Only a helper that ran has values to report; the other outcomes are built on the service
        // side.
        if (!outcome.Ran)
        {
            throw new ArgumentException("only a helper that ran writes a report", nameof(outcome));
        }

        var buffer = new ArrayBufferWriter<byte>();
        using var json = new Utf8JsonWriter(buffer);
        json.WriteStartObject();
        json.WriteStartArray("values");
        foreach (var result in outcome.Values)
        {
            json.WriteStartObject();
            json.WriteString("key", result.Value.Key);
            json.WriteString("name", result.Value.Name);
            json.WriteBoolean("wrote", result.Wrote);
            WriteReading(json, "read_back", result.ReadBack);
            json.WriteString("error", result.WriteError);
            WriteReading(json, "override", result.Override);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WriteStartObject("screensaver");
        json.WriteBoolean("asked", outcome.ScreenSaver.Asked);
        // An unknown screensaver state is written as an explicit null, which the reader accepts
        // alongside true and false.
        if (outcome.ScreenSaver.ActiveAfter is { } active)
        {
            json.WriteBoolean("active_after", active);
        }
        else
        {
            json.WriteNull("active_after");
        }
        json.WriteString("error", outcome.ScreenSaver.Error);
        json.WriteEndObject();

        json.WriteEndObject();
        json.Flush();
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// The service's side. When the document does not describe the plan the
    /// service asked for, the outcome is one that did not run, with
    /// <see cref="Unreadable"/>, and none of the document is used.
    /// </summary>
    public static PerUserPolicyOutcome Parse(string text)
        => Parse(text, SessionPolicy.PerUserValues);

    /// <summary>
    /// Matching is by key and name; the hive is fixed by the plan, never taken
    /// from the document. Order and count are the plan's, not the document's.
    /// </summary>
    public static PerUserPolicyOutcome Parse(string text, IReadOnlyList<PolicyValue> plan)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            // Any shape the reader rejects becomes the same Unreadable outcome as malformed JSON,
            // so nothing from a partial document is used.
            return Read(document.RootElement, plan) ?? PerUserPolicyOutcome.DidNotRun(Unreadable);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return PerUserPolicyOutcome.DidNotRun(Unreadable);
        }
    }

    /// <summary>
    /// One line, printable characters only, at most <see cref="MaxText"/> before
    /// the marker: oversized text ends "...", a surrogate pair that does not fit
    /// is dropped rather than cut into, and controls, line/paragraph separators,
    /// format characters and lone surrogates become "?".
    /// </summary>
    public static string Bounded(string text)
    {
        // Room for MaxText units plus the three-character marker.
        var bounded = new StringBuilder(Math.Min(text.Length, MaxText) + 3);
        for (var index = 0; index < text.Length; index++)
        {
            var pair = char.IsHighSurrogate(text[index])
                && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]);
            var width = pair ? 2 : 1;
            // Measured in UTF-16 units before appending: 161 plain characters become the first 160
            // followed by "...", and exactly 160 gets no marker.
            if (bounded.Length + width > MaxText)
            {
                bounded.Append("...");
                break;
            }
            if (pair)
            {
                // A complete surrogate pair is kept as a whole without the printable check; only
                // lone surrogates are replaced.
                bounded.Append(text[index]).Append(text[index + 1]);
                index++;
            }
            else
            {
                bounded.Append(Printable(text[index]) ? text[index] : '?');
            }
        }
        return bounded.ToString();
    }

    private static bool Printable(char character)
    {
        if (char.IsControl(character) || char.IsSurrogate(character))
        {
            return false;
        }
        var category = CharUnicodeInfo.GetUnicodeCategory(character);
        return category is not (UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format);
    }

    private static PerUserPolicyOutcome? Read(JsonElement root, IReadOnlyList<PolicyValue> plan)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("values", out var entries) || entries.ValueKind != JsonValueKind.Array
            || !root.TryGetProperty("screensaver", out var screen)
            || ReadScreenSaver(screen) is not { } liveScreen)
        {
            return null;
        }

        // Exactly one entry per planned value: a missing one, a duplicate and a
        // stray are all "a result this service cannot read"; the results are
        // emitted in the plan's order, never in the document's.
        var results = new PolicyValueResult?[plan.Count];
        foreach (var entry in entries.EnumerateArray())
        {
            // Every field is required with its exact JSON kind; a missing error string or a
            // non-boolean "wrote" makes the whole document unreadable.
            if (entry.ValueKind != JsonValueKind.Object
                || Text(entry, "key") is not { } key
                || Text(entry, "name") is not { } name
                || Flag(entry, "wrote") is not { } wrote
                || ReadReading(entry, "read_back") is not { } readBack
                || Text(entry, "error") is not { } writeError
                || ReadReading(entry, "override") is not { } overrideReading)
            {
                return null;
            }
            var index = IndexOf(plan, key, name);
            if (index < 0 || results[index] is not null)
            {
                return null;
            }
            // The plan's own value is stored, not the document's key and name, so their spelling
            // and hive never come from the helper.
            results[index] = new PolicyValueResult(
                plan[index], wrote, readBack, Bounded(writeError), overrideReading);
        }
        if (results.Any(result => result is null))
        {
            return null;
        }
        return PerUserPolicyOutcome.Of(results.Select(result => result!.Value).ToArray(), liveScreen);
    }

    private static LiveScreenSaver? ReadScreenSaver(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object
            || Flag(element, "asked") is not { } asked
            || !element.TryGetProperty("active_after", out var value)
            || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null)
            || Text(element, "error") is not { } error)
        {
            return null;
        }
        bool? active = value.ValueKind == JsonValueKind.Null ? null : value.GetBoolean();
        return new LiveScreenSaver(asked, active, Bounded(error));
    }

    private static RegistryReading? ReadReading(JsonElement parent, string property)
    {
        if (!parent.TryGetProperty(property, out var reading)
            || reading.ValueKind != JsonValueKind.Object
            || Text(reading, "kind") is not { } kind
            || Text(reading, "data") is not { } data)
        {
            return null;
        }
        // These spellings must match WriteReading; an unknown kind rejects the whole document
        // rather than being read as unreadable.
        var readingKind = kind switch
        {
            "missing" => ReadingKind.Missing,
            "dword" => ReadingKind.Dword,
            "string" => ReadingKind.Text,
            "other" => ReadingKind.OtherType,
            "unreadable" => ReadingKind.Unreadable,
            _ => (ReadingKind?)null,
        };
        return readingKind is { } known ? new RegistryReading(known, Bounded(data)) : null;
    }

    private static void WriteReading(Utf8JsonWriter writer, string property, RegistryReading reading)
    {
        writer.WriteStartObject(property);
        // Any kind not listed, Unreadable included, is written as "unreadable".
        writer.WriteString("kind", reading.Kind switch
        {
            ReadingKind.Missing => "missing",
            ReadingKind.Dword => "dword",
            ReadingKind.Text => "string",
            ReadingKind.OtherType => "other",
            _ => "unreadable",
        });
        writer.WriteString("data", reading.Data);
        writer.WriteEndObject();
    }

    private static int IndexOf(IReadOnlyList<PolicyValue> plan, string key, string name)
    {
        for (var index = 0; index < plan.Count; index++)
        {
            // Compared without case, so a key or name differing from the plan only in case still
            // matches its entry.
            if (string.Equals(plan[index].Key, key, StringComparison.OrdinalIgnoreCase)
                && string.Equals(plan[index].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return -1;
    }

    private static string? Text(JsonElement parent, string property)
        => parent.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only JSON true or false count; a string "true" or a number is treated as missing.
    /// </summary>
    private static bool? Flag(JsonElement parent, string property)
        => parent.TryGetProperty(property, out var value)
            ? value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
            : null;
}
