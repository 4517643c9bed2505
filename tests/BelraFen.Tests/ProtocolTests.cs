using System.Text;
using BelraFen.Core.Logging;
using BelraFen.Core.Protocol;
using BelraFen.Core.Security;

namespace BelraFen.Tests;

/// <summary>
/// Each test drives one codec, framing, log, SID or pipe-access rule directly, with no service
/// running.
/// </summary>
public sealed class ProtocolTests
{
    [Fact]
    public void The_codec_reads_a_request_object_and_refuses_anything_else()
    {
        // The unknown "newer_field" is ignored instead of refused, so a newer client can add
        // fields to a request.
        var request = MessageCodec.ParseRequest("""{"op":"launch","run_id":"r","argv":["a","b"],"newer_field":{"x":1}}""");

        Assert.Equal(("launch", "r"), (request.Op, request.RunId));
        Assert.Equal(["a", "b"], request.Argv!);
        // Op names are matched case-sensitively, so "Launch" resolves to nothing.
        Assert.Null(MessageCodec.ResolveOp("Launch"));
        // Refused inputs: a non-object, an empty object, an empty op, a trailing comma and text
        // that is not JSON.
        foreach (var line in new[] { "null", "[1]", "{}", """{"op":""}""", "{\"op\":\"status\",}", "not json" })
            Assert.Throws<MessageCodec.MalformedException>(() => MessageCodec.ParseRequest(line));
    }

    [Fact]
    public void The_codec_writes_one_line_keeping_op_and_leaving_out_empty_fields()
    {
        // An empty op is still written, the null field is left out, and the newline in the message
        // is escaped so the reply stays one line.
        var line = MessageCodec.Encode(Response.Fail("", null, "malformed_request", "line\none"));

        Assert.Equal("""{"ok":false,"op":"","error":{"code":"malformed_request","message":"line\none"}}""", line);
    }

    [Fact]
    public void The_accumulator_frames_lines_across_reads()
    {
        var lines = new LineAccumulator();
        // The euro sign is three bytes in UTF-8; the first read ends after its first byte.
        var euro = Encoding.UTF8.GetBytes("\u20ac");

        // Bytes are held until a newline, so a character split across reads is never decoded in
        // halves.
        var none = lines.Push([(byte)'a', euro[0]]);
        var two = lines.Push([euro[1], euro[2], (byte)'\r', (byte)'\n', (byte)'b', (byte)'\n', (byte)'c']);

        Assert.Empty(none);
        // The "\r\n" ending is stripped like "\n", and the unterminated "c" stays pending as one
        // byte.
        Assert.Equal(["a\u20ac", "b"], two);
        Assert.Equal(1, lines.Pending);
        Assert.Equal("x\n"u8.ToArray(), LineAccumulator.Encode("x"));
        Assert.Throws<ArgumentException>(() => LineAccumulator.Encode("x\ny"));
    }

    [Fact]
    public void The_accumulator_refuses_a_line_past_its_bound()
    {
        var lines = new LineAccumulator();
        // Exactly MaxLineBytes bytes with no newline are still accepted; the next byte pushes the
        // line past its bound.
        lines.Push(new byte[LineAccumulator.MaxLineBytes]);

        var error = Assert.Throws<LineAccumulator.LineTooLongException>(() => lines.Push([(byte)'x']));

        Assert.Equal(LineAccumulator.MaxLineBytes + 1, error.Seen);
    }

    [Fact]
    public void The_log_ring_keeps_its_bound_and_a_gapless_sequence()
    {
        // The clock reads 03:04:05 at +01:00, so the stamp should come out as 02:04:05.000Z in
        // UTC.
        var ring = new LogRing(2, () => new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(1)));
        foreach (var message in new[] { "one", "two", "three" })
            ring.Append("info", message);

        // Three appends with room for two: sequence numbers stay 1 to 3, and only the oldest line
        // is dropped.
        Assert.Equal(3, ring.Next());
        Assert.Equal(1, ring.Dropped);
        Assert.Equal([(2L, "two"), (3L, "three")], ring.Since(0).Select(line => (line.Seq, line.Message)));
        // Since is exclusive: since 2 returns only the line numbered 3.
        Assert.Equal(["three"], ring.Since(2).Select(line => line.Message));
        Assert.Equal("2026-01-02T02:04:05.000Z", ring.Since(0)[0].At);
    }

    [Fact]
    public void A_service_sid_is_derived_from_the_service_name()
    {
        Assert.Equal("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464", ServiceSid.FromServiceName("TrustedInstaller"));
        // The name is case-insensitive: both spellings give the same SID.
        Assert.Equal(ServiceSid.FromServiceName("TrustedInstaller"), ServiceSid.FromServiceName("trustedinstaller"));
    }

    [Fact]
    public void The_control_pipe_admits_the_agent_system_and_administrators_only()
    {
        var agent = ServiceSid.FromServiceName("agent-svc");

        // The agent's service SID admits a token even when it also holds other SIDs.
        Assert.True(ClientIdentity.IsAcceptable(new ClientToken(1, ["S-1-5-21-1", agent]), "agent-svc"));
        Assert.True(ClientIdentity.IsAcceptable(new ClientToken(1, ["S-1-5-32-544"]), "agent-svc"));
        // A different service's SID is not enough.
        Assert.False(ClientIdentity.IsAcceptable(new ClientToken(1, ["S-1-5-21-1", ServiceSid.FromServiceName("other")]), "agent-svc"));
        Assert.Contains($"(A;;GRGW;;;{agent})", PipeSecurity.ControlPipeSddl("agent-svc"));
    }
}
