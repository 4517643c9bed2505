using BelraFen.Core.Probe;
using BelraFen.Core.Protocol;
using BelraFen.Core.Session;
using BelraFen.Core.State;

namespace BelraFen.Host;

/// <summary>
/// The probe's worker, started by the probe's task: it hears the account from the parent, runs
/// every step of the probe, and sends back each step and the report.
/// </summary>
internal static class ProbeWorker
{
    public const string Usage = "usage: BelraFen.exe probe-worker --pipe <name> --task <name>";

    public static int Run(Machine machine, IReadOnlyList<string> args)
    {
        // Exactly four arguments in this order, and both names must pass their checks, or nothing
        // is opened.
        if (args.Count != 4 || args[0] != "--pipe" || args[2] != "--task"
            || !ProbeRelay.IsPipeName(args[1]) || !ProbeTask.IsName(args[3]))
        {
            Console.Error.WriteLine(Usage);
            return Program.UsageExitCode;
        }
        var task = args[3];
        // Everything after the task name's first hyphen; the report file is named by it.
        var nonce = task[(task.IndexOf('-') + 1)..];

        using var pipe = machine.ListenProbePipe(args[1]);
        // Blocks with no timeout until the parent connects.
        pipe.WaitForConnection();
        var start = ProbeRelay.ParseStart(ReadLine(pipe));

        void Send(string message)
        {
            pipe.Write(LineAccumulator.Encode(message));
            pipe.Flush();
        }

        var store = new FileServiceStateStore(Path.Combine(machine.DataDirectory, Program.StateFileName));
        var runner = new ProbeRunner(machine.Accounts, store, machine.Listener, machine.Client, machine.Sessions,
            machine.Desktop, new TcpPortProbe(), machine.SignedIn);
        // Each step's text is sent as the step runs, so the parent can echo it live.
        var report = runner.Run(start.Account, start.Password, text => Send(ProbeRelay.EncodeProgress(text)));

        var text = ProbeText.Render(start.Account, report);
        var path = Path.Combine(machine.DataDirectory, "probe-" + nonce + ".txt");
        // The report is written before Done is sent, so the path in Done already exists.
        Directory.CreateDirectory(machine.DataDirectory);
        File.WriteAllText(path, text);
        Send(ProbeRelay.EncodeDone(report.Passed, text, path));
        // The parent deletes the task as well; this deletion comes after Done is sent.
        machine.DeleteTask(task);
        return report.Passed ? 0 : 1;
    }

    /// <summary>The parent's one line.</summary>
    private static string ReadLine(Stream pipe)
    {
        var lines = new LineAccumulator();
        var buffer = new byte[4096];
        int read;
        while ((read = pipe.Read(buffer)) > 0)
        {
            foreach (var line in lines.Push(buffer.AsSpan(0, read)))
            {
                // Returns the first whole line; the parent sends nothing else before the worker
                // answers.
                return line;
            }
        }
        throw new ProbeRelay.MalformedException("the parent closed the pipe before it sent a start");
    }
}
