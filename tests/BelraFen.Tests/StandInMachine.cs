using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelraFen.Tests;

/// <summary>
/// A fresh stand-in machine and temp folder for one test, and the stand-in BelraFen program run
/// against them as a separate process, as a person would run it.
/// </summary>
internal sealed class StandInMachine : IDisposable
{
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "BelraFen");
    private readonly List<Process> _started = [];

    public StandInMachine()
    {
        // The temp root holds the machine folder and, through TMPDIR, the pipe sockets.
        Root = Directory.CreateTempSubdirectory("belrafen-test-").FullName;
        Directory.CreateDirectory(Drive(@"C:\runs"));
    }

    /// <summary>The test's temp folder, where the pipes are.</summary>
    public string Root { get; }

    public string MachineFile => Path.Combine(Root, "machine", "machine.json");

    /// <summary>The folder that stands for a Windows path.</summary>
    public string Drive(string windowsPath) =>
        Path.Combine([Root, "machine", windowsPath[..1], .. windowsPath[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries)]);

    public JsonNode Machine() => JsonNode.Parse(File.ReadAllText(MachineFile))!;

    /// <summary>Changes the machine file by hand, holding its lock as the stand-in does.</summary>
    public void EditMachine(Action<JsonObject> edit)
    {
        // The folder may not exist yet when no program has run.
        Directory.CreateDirectory(Path.GetDirectoryName(MachineFile)!);
        using var held = new FileStream(Path.Combine(Path.GetDirectoryName(MachineFile)!, "machine.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var machine = File.Exists(MachineFile) ? Machine().AsObject() : new JsonObject();
        edit(machine);
        File.WriteAllText(MachineFile, machine.ToJsonString());
    }

    public Process Start(string? account, params string[] args)
    {
        var start = new ProcessStartInfo(Program)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in args)
            start.ArgumentList.Add(argument);
        // Points the program at this test's machine folder instead of a shared one.
        start.Environment["BELRAFEN_MACHINE"] = Path.Combine(Root, "machine");
        // .NET creates the socket of a named pipe on Unix under the temp path, so the pipe lands
        // in Root.
        start.Environment["TMPDIR"] = Root;
        if (account is not null)
            start.Environment["BELRAFEN_ACCOUNT"] = account;
        var process = Process.Start(start)!;
        // Every process is tracked so Stop can kill it, including one a test never waits for.
        _started.Add(process);
        return process;
    }

    /// <summary>Runs one command to its end.</summary>
    public (int Exit, string Output) Run(string[] args, string input = "", string? account = null)
    {
        using var process = Start(account, args);
        process.StandardInput.Write(input);
        // Closing stdin gives the program end of input, so a command reading it does not hang.
        process.StandardInput.Close();
        // Both streams are read while the process runs, so a full output buffer cannot stall it
        // before it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(TimeSpan.FromMinutes(1)), "the command did not finish");
        // Standard output comes first, then standard error; the two are not interleaved.
        return (process.ExitCode, output.Result + error.Result);
    }

    /// <summary>Starts the service and connects to its control pipe.</summary>
    public ServiceClient Service()
    {
        Start(null, "service", "agent-svc");
        return new ServiceClient(ConnectControlPipe());
    }

    public NamedPipeClientStream ConnectControlPipe()
    {
        // The absolute socket path reaches the service's pipe in Root.
        var pipe = new NamedPipeClientStream(".", Path.Combine(Root, "CoreFxPipe_belrafen"), PipeDirection.InOut);
        pipe.Connect(TimeSpan.FromSeconds(20));
        return pipe;
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>Ends every process the test started, as a crash or a shutdown would.</summary>
    public void Stop()
    {
        foreach (var process in _started)
        {
            try
            {
                // The whole tree is killed, so runs the service launched die with it; Kill throws
                // InvalidOperationException if the process already exited.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
        }
        _started.Clear();
    }
}

/// <summary>The agent's end of the control pipe: one JSON object a line each way.</summary>
internal sealed class ServiceClient(Stream pipe)
{
    private readonly StreamReader _reader = new(pipe);

    /// <summary>
    /// A string is sent exactly as given, not serialized as a JSON string.
    /// </summary>
    public JsonNode? Send(object request) => SendLine(request as string ?? JsonSerializer.Serialize(request));

    public JsonNode? SendLine(string line)
    {
        pipe.Write(System.Text.Encoding.UTF8.GetBytes(line + "\n"));
        pipe.Flush();
        // Null means the service closed the connection without answering.
        return _reader.ReadLine() is { } answer ? JsonNode.Parse(answer) : null;
    }

    public void Close() => pipe.Dispose();

    /// <summary>
    /// Sends this process's pid as the agent's, which reap_orphans tests rely on.
    /// </summary>
    public JsonNode? Hello(int protocol = 1) => Send(new { op = "hello", protocol_version = protocol, agent_pid = Environment.ProcessId });

    public JsonNode? Prepare(string password = "first-pw", string version = "v1", string? previous = null) =>
        Send(new { op = "prepare_account", account = "robot-1", password, version, previous_password = previous });

    public JsonNode? Open(string password = "first-pw") => Send(new { op = "open_session", account = "robot-1", password });

    public JsonNode? Launch(string runId, params string[] argv) => Send(new { op = "launch", run_id = runId, argv, cwd = @"C:\runs" });
}
