using System.Buffers;
using System.Text;
using System.Text.Json;
using BelraFen.Core.Abstractions;

namespace BelraFen.Core.Probe;

/// <summary>
/// The report the check inside a session writes, and the probe reads back.
/// </summary>
/// <remarks>
/// Encoded and parsed without the reflection-based JSON serializer.
/// </remarks>
public static class SelfCheckReport
{
    /// <summary>The self-check's result, as JSON.</summary>
    public static string Encode(bool rendered, int elements, string detail)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // Disposing the writer flushes it, so WrittenSpan is read only after this block ends.
        // Reading it inside the block could see a partial object.
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            json.WriteBoolean("rendered", rendered);
            json.WriteNumber("elements", elements);
            // The writer escapes the detail text, so no content can break the object's structure.
            json.WriteString("detail", detail);
            json.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// What the probe read back.
    /// </summary>
    /// <remarks>
    /// An unreadable report is reported as one the check never ran in rather than one it ran in and found
    /// fault with, so a damaged file is not recorded as the desktop failing its check.
    /// </remarks>
    public static DesktopCheck Parse(string text)
    {
        // Malformed text and a well-formed report of the wrong shape both end at the same
        // DidNotRun below.
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // This needs an object with a boolean "rendered" and a non-negative int32 "elements".
            // Null, string, fractional or out-of-range values are all treated as unreadable.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("rendered", out var rendered) && rendered.ValueKind is JsonValueKind.True or JsonValueKind.False
                && root.TryGetProperty("elements", out var elements) && elements.TryGetInt32(out var count) && count >= 0)
            {
                // "detail" is optional. If it is missing, null or not a string, it becomes an
                // empty string rather than a failure.
                return new DesktopCheck(true, rendered.GetBoolean(), count,
                    root.TryGetProperty("detail", out var detailValue) && detailValue.ValueKind == JsonValueKind.String ? detailValue.GetString() ?? "" : "");
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
        }

        return DesktopCheck.DidNotRun("the check inside the session wrote a result this probe cannot read");
    }
}
