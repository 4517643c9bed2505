using System.Diagnostics;
using System.Text.Json.Nodes;

namespace BelraFen.Tests;

/// <summary>Each op through the service as the program composes it, on the stand-in machine.</summary>
public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// A fresh machine, temp folder and service process per test; Dispose kills the service and
    /// deletes the folder.
    /// </summary>
    private readonly StandInMachine _machine = new();
    private readonly ServiceClient _client;

    public ServiceTests() => _client = _machine.Service();

    public void Dispose() => _machine.Dispose();

    /// <summary>
    /// Null when the answer carries no error or there is no answer.
    /// </summary>
    private static string? Code(JsonNode? answer) => (string?)answer?["error"]?["code"];

    /// <summary>
    /// The hello, prepare and open that every op needing a session depends on.
    /// </summary>
    private void Opened()
    {
        _client.Hello();
        _client.Prepare();
        Assert.True((bool)_client.Open()!["ok"]!);
    }

    [Fact]
    public void Hello_answers_with_the_service_and_protocol_versions()
    {
        var answer = _client.Hello()!;

        Assert.True((bool)answer["ok"]!);
        Assert.Equal(1, (int)answer["protocol_version"]!);
        Assert.Equal("1.0.0.0", (string?)answer["service_version"]);
    }

    [Fact]
    public void Status_reports_released_before_a_prepare()
    {
        _client.Hello();

        var answer = _client.Send(new { op = "status" })!;

        Assert.Equal("released", (string?)answer["session_state"]);
        // With nothing prepared the account reads as "" and is never absent.
        Assert.Equal("", (string?)answer["account"]);
    }

    [Fact]
    public void Prepare_account_creates_then_leaves_changes_and_resets()
    {
        _client.Hello();

        var created = _client.Prepare()!;
        // Preparing again with the same password changes nothing.
        var unchanged = _client.Prepare()!;
        // Giving the previous password changes it in place, so DPAPI-protected data survives.
        var changed = _client.Prepare("second-pw", "v2", previous: "first-pw")!;
        // Without the previous password the password is reset, and dpapi_lost reports that data is
        // lost.
        var reset = _client.Prepare("third-pw", "v3")!;

        Assert.Equal("created", (string?)created["password_method"]);
        Assert.Equal("unchanged", (string?)unchanged["password_method"]);
        Assert.Equal("changed", (string?)changed["password_method"]);
        Assert.False((bool)changed["dpapi_lost"]!);
        Assert.Equal("reset", (string?)reset["password_method"]);
        Assert.True((bool)reset["dpapi_lost"]!);
        Assert.Equal("third-pw", (string?)_machine.Machine()["Accounts"]!["robot-1"]!["Password"]);
    }

    [Fact]
    public void Open_session_opens_a_ready_session_with_its_policy_applied()
    {
        _client.Hello();
        _client.Prepare();

        var opened = _client.Open()!;
        var status = _client.Send(new { op = "status" })!;

        Assert.True((int)opened["session_id"]! > 0);
        Assert.Equal("applied", (string?)opened["session_policy"]);
        Assert.Equal("ready", (string?)status["session_state"]);
        Assert.Equal("applied", (string?)status["session_policy"]);
        Assert.Equal("v1", (string?)status["applied_version"]);
    }

    [Fact]
    public void Launch_reports_the_exit_code_through_run_status_and_wait()
    {
        Opened();

        var launched = _client.Launch("r1", "/bin/sh", "-c", "exit 3")!;
        JsonNode status;
        // Polls until the run has exited, so its exit code can be read.
        do
        {
            status = _client.Send(new { op = "run_status", run_id = "r1" })!;
        }
        while ((bool)status["running"]!);
        // Wait on a finished run gives the same exit code that run_status reported.
        var waited = _client.Send(new { op = "wait", run_id = "r1" })!;

        Assert.True((int)launched["pid"]! > 0);
        Assert.Equal(3, (int)status["exit_code"]!);
        Assert.Equal(3, (int)waited["exit_code"]!);
    }

    [Fact]
    public void Terminate_stops_a_running_run()
    {
        Opened();
        _client.Launch("long", "/bin/sleep", "60");

        var terminated = _client.Send(new { op = "terminate", run_id = "long" })!;
        var status = _client.Send(new { op = "run_status", run_id = "long" })!;

        Assert.True((bool)terminated["ok"]!);
        Assert.False((bool)status["running"]!);
    }

    [Fact]
    public void Reap_orphans_kills_the_named_owners_runs_and_spares_a_live_owners()
    {
        Opened();
        var pid = (int)_client.Launch("long", "/bin/sleep", "60")!["pid"]!;

        // With no owner named, nothing is killed: the owner recorded at hello is this live test
        // process.
        var spared = _client.Send(new { op = "reap_orphans" })!;
        // Naming this process as the owner kills its run.
        var reaped = _client.Send(new { op = "reap_orphans", owner_agent_pid = Environment.ProcessId })!;

        Assert.Empty(spared["killed"]!.AsArray());
        Assert.Equal([pid], reaped["killed"]!.AsArray().Select(killed => (int)killed!));
        // The killed pid's /proc entry disappears once the process is gone; this check needs
        // Linux.
        Assert.True(SpinWait.SpinUntil(() => !Directory.Exists($"/proc/{pid}"), TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void Close_session_signs_the_session_out()
    {
        Opened();

        var closed = _client.Send(new { op = "close_session" })!;
        var status = _client.Send(new { op = "status" })!;

        Assert.True((bool)closed["ok"]!);
        Assert.Equal("prepared", (string?)status["session_state"]);
        // Closing the session leaves the account prepared, but the machine holds no sessions.
        Assert.Empty(_machine.Machine()["Sessions"]!.AsArray());
    }

    [Fact]
    public void Release_account_undoes_everything_the_state_recorded()
    {
        Opened();

        var released = _client.Send(new { op = "release_account" })!;
        var status = _client.Send(new { op = "status" })!;
        var machine = _machine.Machine();

        Assert.True((bool)released["ok"]!);
        Assert.Empty(released["leftovers"]!.AsArray());
        Assert.Equal("released", (string?)status["session_state"]);
        // Release removes the account and listener and turns Remote Desktop off, leaving no
        // leftovers.
        Assert.Empty(machine["Accounts"]!.AsObject());
        Assert.Empty(machine["Listeners"]!.AsObject());
        Assert.False((bool)machine["RemoteDesktopEnabled"]!);
    }

    [Fact]
    public void Logs_returns_the_lines_after_a_sequence_number()
    {
        _client.Hello();
        _client.Prepare();

        var all = _client.Send(new { op = "logs", since = 0 })!;
        // "next" is the sequence number of the last line, so asking since it returns nothing new.
        var next = (long)all["next"]!;
        var none = _client.Send(new { op = "logs", since = next })!;

        Assert.Contains(all["lines"]!.AsArray(), line => ((string?)line!["message"])!.StartsWith("prepare_account: Created", StringComparison.Ordinal));
        Assert.Equal(next, (long)all["lines"]!.AsArray()[^1]!["seq"]!);
        Assert.Empty(none["lines"]!.AsArray());
    }

    [Fact]
    public void Refusals_carry_the_dispatchers_codes()
    {
        // The order matters: each step moves the connection past the previous refusal.
        Assert.Equal("hello_required", Code(_client.Send(new { op = "status" })));
        // After a hello with the wrong protocol, later ops are refused until a matching hello.
        _client.Hello(protocol: 2);
        Assert.Equal("protocol_mismatch", Code(_client.Send(new { op = "status" })));
        _client.Hello();
        Assert.Equal("unknown_op", Code(_client.Send(new { op = "format_disk" })));
        var malformed = _client.SendLine("this is not json")!;
        Assert.Equal("malformed_request", Code(malformed));
        // A line that cannot be parsed has no op, so the reply carries "".
        Assert.Equal("", (string?)malformed["op"]);
        // A name that is not the expected shape is refused before the password is looked at.
        Assert.Equal("account_shape", Code(_client.Send(new { op = "prepare_account", account = "Administrator", password = "pw" })));
        Assert.Equal("password_required", Code(_client.Send(new { op = "prepare_account", account = "robot-1", password = "" })));
        // Launch before any open_session has no session to run in.
        Assert.Equal("no_session", Code(_client.Launch("early", "/bin/true")));
        _client.Prepare();
        var wrong = _client.Open("not-the-password")!;
        Assert.Equal("open_failed", Code(wrong));
        // The logon failure's own code is carried in the message of open_failed.
        Assert.Contains("logon_failed", (string?)wrong["error"]!["message"]);
    }

    [Fact]
    public void A_line_past_the_bound_closes_the_connection()
    {
        // The service closes the connection without answering, so ReadLine reaches end of stream.
        Assert.Null(_client.SendLine(new string('x', Core.Protocol.LineAccumulator.MaxLineBytes + 1)));
    }

    [Fact]
    public void A_client_that_is_not_root_is_closed_unanswered()
    {
        // Runs only as root on Linux with runuser; elsewhere the test passes without checking
        // anything.
        if (!OperatingSystem.IsLinux() || Environment.UserName != "root" || !File.Exists("/usr/sbin/runuser"))
            return;
        _client.Close();
        // rwxr-xr-x on the temp root lets the nobody user reach the pipe's socket inside it.
        File.SetUnixFileMode(_machine.Root, (UnixFileMode)0b111_101_101);
        var start = new ProcessStartInfo("/usr/sbin/runuser") { RedirectStandardOutput = true };
        // The script prints b'' whether the service closes the connection unanswered or the send
        // fails.
        foreach (var argument in new[] { "-u", "nobody", "--", "python3", "-c", NobodyClient, Path.Combine(_machine.Root, "CoreFxPipe_belrafen") })
            start.ArgumentList.Add(argument);

        using var nobody = Process.Start(start)!;
        var heard = nobody.StandardOutput.ReadToEnd().Trim();
        // A new connection from root still gets a hello answer, so refusing the other client
        // leaves the service running.
        var root = new ServiceClient(_machine.ConnectControlPipe());

        Assert.Equal("b''", heard);
        Assert.True((bool)root.Hello()!["ok"]!);
    }

    private const string NobodyClient = """
        import socket, sys
        s = socket.socket(socket.AF_UNIX)
        s.connect(sys.argv[1])
        try:
            s.sendall(b'{"op":"hello","protocol_version":1}\n')
            print(s.recv(100))
        except OSError:
            print(b'')
        """;
}
