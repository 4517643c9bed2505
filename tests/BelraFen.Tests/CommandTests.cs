using System.IO.Pipes;
using System.Text.Json.Nodes;
using BelraFen.Core.Policy;
using BelraFen.Core.Probe;
using BelraFen.Host;

namespace BelraFen.Tests;

/// <summary>Each command of BelraFen.exe, run as a process against the stand-in machine.</summary>
public sealed class CommandTests : IDisposable
{
    private readonly StandInMachine _machine = new();

    public void Dispose() => _machine.Dispose();

    /// <summary>An account someone signed in by hand, with its own session.</summary>
    private void SignedIn(string user, int session, bool active = true) => _machine.EditMachine(machine =>
    {
        // Replaces Accounts and Sessions wholesale, so this is the only account and session on the
        // machine. It is not in Remote Desktop Users.
        machine["Accounts"] = new JsonObject { [user] = new JsonObject { ["Password"] = "pw", ["Groups"] = new JsonArray("Users") } };
        machine["Sessions"] = new JsonArray(new JsonObject
        {
            ["Id"] = session, ["User"] = user, ["Active"] = active, ["Unlocked"] = true, ["ShellReady"] = true,
        });
    });

    [Fact]
    public void Anything_else_prints_the_usage_and_exits_2()
    {
        var (exit, output) = _machine.Run(["service"]);

        Assert.Equal(2, exit);
        Assert.StartsWith("usage:", output);
    }

    [Fact]
    public void Selfcheck_reads_the_session_desktop_of_the_account_it_runs_as()
    {
        SignedIn("robot-1", 2);
        Directory.CreateDirectory(_machine.Drive(@"C:\helper"));

        // Run as the account, this writes the report. Run with no account, it exits 1. A result
        // path other than C:\helper\result.json gets 2, the usage exit code.
        var asAccount = _machine.Run(["selfcheck", @"C:\helper\result.json"], account: "robot-1");
        var rendered = SelfCheckReport.Parse(File.ReadAllText(_machine.Drive(@"C:\helper\result.json")));
        var asSystem = _machine.Run(["selfcheck", @"C:\helper\result.json"]);
        var refused = _machine.Run(["selfcheck", @"C:\helper\other.json"]);

        Assert.Equal(0, asAccount.Exit);
        Assert.True(rendered.Rendered);
        Assert.Equal(1, rendered.Elements);
        Assert.Equal(1, asSystem.Exit);
        Assert.Equal(2, refused.Exit);
    }

    [Fact]
    public void Session_policy_applies_as_the_account_and_refuses_as_system()
    {
        SignedIn("robot-1", 2);
        Directory.CreateDirectory(_machine.Drive(@"C:\helper"));

        var asAccount = _machine.Run(["session-policy", @"C:\helper\result.json"], account: "robot-1");
        var outcome = PerUserPolicyReport.Parse(File.ReadAllText(_machine.Drive(@"C:\helper\result.json")));
        var asSystem = _machine.Run(["session-policy", @"C:\helper\result.json"]);

        Assert.Equal(PerUserPolicy.ExitInForce, asAccount.Exit);
        Assert.True(outcome.InForce);
        // The helper wrote "0" into the account's own HKCU values, not into the machine policy.
        Assert.Equal("0", (string?)_machine.Machine()["Accounts"]!["robot-1"]!["UserValues"]![@"Control Panel\Desktop\ScreenSaveActive"]!["Data"]);
        Assert.Equal(PerUserPolicy.ExitWrongAccount, asSystem.Exit);
    }

    [Fact]
    public void Remove_tree_keeps_the_kept_name_and_removes_a_link_without_following_it()
    {
        var tree = _machine.Drive(@"C:\work\tree");
        Directory.CreateDirectory(Path.Combine(tree, "kept"));
        Directory.CreateDirectory(Path.Combine(tree, "sub", "deeper"));
        File.WriteAllText(Path.Combine(tree, "sub", "deeper", "file"), "x");
        // outside lies under the machine root but outside the C: drive folder. precious surviving
        // shows the link was deleted itself and not followed.
        var outside = Directory.CreateDirectory(Path.Combine(_machine.Root, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "precious"), "x");
        File.CreateSymbolicLink(Path.Combine(tree, "link"), outside);

        var (exit, output) = _machine.Run(["remove-tree", @"C:\work\tree", "--keep", "kept"]);

        Assert.Equal(0, exit);
        Assert.Equal(@"Removed everything under C:\work\tree but kept.", output.Trim());
        Assert.Equal(["kept"], Directory.GetFileSystemEntries(tree).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(outside, "precious")));
    }

    [Fact]
    public void Remove_tree_refuses_a_drive_root_a_link_root_and_a_bad_keep()
    {
        // The D: folder exists, so the refusal comes from its being a drive root, not from its
        // absence.
        Directory.CreateDirectory(_machine.Drive(@"D:\"));
        File.CreateSymbolicLink(_machine.Drive(@"C:\link"), _machine.Root);

        var driveRoot = _machine.Run(["remove-tree", @"D:\"]);
        var linkRoot = _machine.Run(["remove-tree", @"C:\link"]);
        // C:\work does not exist, so exit 2 comes from the argument check on the keep name alone.
        var badKeep = _machine.Run(["remove-tree", @"C:\work", "--keep", "a:b"]);

        Assert.Equal((1, @"D:\ is a drive root; nothing was removed."), (driveRoot.Exit, driveRoot.Output.Trim()));
        Assert.Equal(1, linkRoot.Exit);
        Assert.Contains("is a junction or symbolic link", linkRoot.Output);
        Assert.True(Directory.Exists(_machine.Drive(@"D:\")));
        Assert.Equal(2, badKeep.Exit);
    }

    [Fact]
    public void Cleanup_says_so_when_nothing_is_recorded()
    {
        var (exit, output) = _machine.Run(["cleanup"]);

        Assert.Equal(0, exit);
        Assert.StartsWith("Nothing is recorded", output);
    }

    [Fact]
    public void Cleanup_undoes_what_the_service_prepared_and_opened()
    {
        var client = _machine.Service();
        client.Hello();
        client.Prepare();
        client.Open();
        // Cleanup then runs as its own process, with the service no longer running.
        _machine.Stop();

        var (exit, _) = _machine.Run(["cleanup"]);
        var machine = _machine.Machine();

        Assert.Equal(0, exit);
        Assert.Empty(machine["Accounts"]!.AsObject());
        Assert.Empty(machine["Listeners"]!.AsObject());
        Assert.Empty(machine["Sessions"]!.AsArray());
        Assert.False((bool)machine["RemoteDesktopEnabled"]!);
        // A second cleanup finds nothing, so a successful cleanup also clears its own record.
        Assert.StartsWith("Nothing is recorded", _machine.Run(["cleanup"]).Output);
    }

    [Fact]
    public void Probe_runs_every_step_in_the_worker_and_leaves_no_account()
    {
        // The password comes in as one line on standard input.
        var (exit, output) = _machine.Run(["probe", "robot-1"], "probe-pw\n");

        Assert.Equal(0, exit);
        foreach (var step in new[] { "validate", "desktop_free", "prepare_account", "open_session", "session_policy", "rendered", "ui_automation", "sign_out", "release" })
            Assert.Contains($"[ok  ] {step}:", output);
        Assert.Contains(ProbeText.PassVerdict, output);
        // The report path is whatever follows the last "written to " in the output.
        var report = output[(output.LastIndexOf("written to ", StringComparison.Ordinal) + "written to ".Length)..].Trim();
        Assert.Contains(ProbeText.PassVerdict, File.ReadAllText(report));
        Assert.Empty(_machine.Machine()["Accounts"]!.AsObject());
    }

    [Fact]
    public void Probe_fails_validation_and_the_preflight()
    {
        // A reserved name fails at validate, before the preflight.
        var reserved = _machine.Run(["probe", "Administrator"], "pw\n");
        var state = _machine.Drive(@"C:\ProgramData\BelraFen\state.json");
        Directory.CreateDirectory(Path.GetDirectoryName(state)!);
        // A state file that records robot-1 as managed makes the preflight refuse to probe a
        // different account.
        File.WriteAllText(state, """{"Account":"robot-1","AccountCreated":true}""");
        var managed = _machine.Run(["probe", "robot-2"], "pw\n");

        Assert.Equal(1, reserved.Exit);
        Assert.Contains("[FAIL] validate:", reserved.Output);
        Assert.Contains(ProbeText.FailVerdict, reserved.Output);
        Assert.Equal(1, managed.Exit);
        Assert.Contains("[FAIL] preflight:", managed.Output);
    }

    [Fact]
    public void A_step_that_failed_as_a_warning_only_does_not_fail_the_probe()
    {
        var report = new ProbeReport([new ProbeStep("validate", true, "ok"), new ProbeStep("session_policy", false, "not in force", Warning: true)]);

        Assert.True(report.Passed);
        Assert.Contains("[warn] session_policy:", ProbeText.Render("robot-1", report));
        Assert.Contains(ProbeText.WarnedVerdict, ProbeText.Render("robot-1", report));
    }

    [Fact]
    public void Probe_announces_the_wait_while_someone_else_has_the_desktop()
    {
        SignedIn("alice", 1);
        using var probe = _machine.Start(null, "probe", "robot-1");
        probe.StandardInput.WriteLine("probe-pw");
        probe.StandardInput.Close();

        var first = probe.StandardOutput.ReadLine();
        // The waiting line must be read before alice's session is cleared. Otherwise the probe
        // could find the desktop free and never print it.
        var waiting = probe.StandardOutput.ReadLine();
        _machine.EditMachine(machine => machine["Sessions"]!.AsArray().Clear());
        var rest = probe.StandardOutput.ReadToEnd();
        probe.WaitForExit();

        Assert.Contains("[ok  ] validate:", first);
        Assert.StartsWith("Waiting for alice (session 1) to leave this PC's desktop", waiting);
        Assert.Contains("[ok  ] desktop_free: alice (session 1) left the desktop after", rest);
        Assert.Equal(0, probe.ExitCode);
    }

    [Fact]
    public void Probe_parent_fails_on_a_malformed_worker_message_and_on_an_early_close()
    {
        string Converse(string workerSays)
        {
            // A fresh name each time keeps concurrent runs from meeting on one pipe.
            var name = "belrafen-test-" + Guid.NewGuid().ToString("N");
            using var worker = new NamedPipeServerStream(name, PipeDirection.InOut);
            using var parent = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            // The wait starts asynchronously so this same thread can connect the client; a
            // blocking wait here would never return.
            var accepted = worker.WaitForConnectionAsync();
            parent.Connect();
            accepted.Wait();
            var replies = Task.Run(() =>
            {
                // Takes the one line the parent sends first, then replies with workerSays and
                // closes the pipe.
                new StreamReader(worker).ReadLine();
                worker.Write(System.Text.Encoding.UTF8.GetBytes(workerSays));
                worker.Dispose();
            });
            var output = new StringWriter();
            Assert.Equal(1, ProbeParent.Converse(parent, "robot-1", "pw", output));
            replies.Wait();
            return output.ToString();
        }

        // The verdict line lacks its fields, which counts as unreadable. In the second case the
        // pipe closes after progress with no verdict.
        Assert.Contains("cannot read", Converse("""{"type":"progress","text":"ok"}""" + "\n" + """{"type":"verdict"}""" + "\n"));
        Assert.Contains("closed its pipe before it finished", Converse("""{"type":"progress","text":"half"}""" + "\n"));
    }
}
