using System.Text;
using BelraFen.Core.Dispatch;
using BelraFen.Core.Logging;
using BelraFen.Core.Removal;
using BelraFen.Core.Session;
using BelraFen.Core.State;

namespace BelraFen.Host;

/// <summary>
/// BelraFen.exe's command line: the service, the helpers it starts inside a session, the tree
/// remover, the probe and its worker, and cleanup.
/// </summary>
internal static class Program
{
    /// <summary>What a command line this program does not read exits with.</summary>
    public const int UsageExitCode = 2;

    /// <summary>The service state's file, under the machine's data directory.</summary>
    public const string StateFileName = "state.json";

    /// <summary>How many lines the service's log keeps.</summary>
    private const int LogLines = 1000;

    /// <summary>
    /// probe-worker is left out because only the probe's task starts it.
    /// </summary>
    private const string Usage =
        "usage: BelraFen.exe service <agent service name>\n"
        + "       BelraFen.exe selfcheck <absolute path to result.json>\n"
        + "       BelraFen.exe session-policy <absolute path to result.json>\n"
        + "       BelraFen.exe remove-tree <root> [--keep <name>]...\n"
        + "       BelraFen.exe probe <account>\n"
        + "       BelraFen.exe cleanup";

    public static int Main(string[] args)
    {
        // No arguments become the empty command, which falls through to Refuse.
        var command = args.Length == 0 ? "" : args[0];
        return command switch
        {
            "service" when args.Length == 2 => Service(args[1]),
            InSessionCommand.SelfCheckMode or InSessionCommand.SessionPolicyMode => InSession(args),
            RemoveTreeRequest.Mode => RemoveTree(args[1..]),
            "probe" when args.Length == 2 => ProbeParent.Run(NewMachine(), args[1], ReadPassword(), Console.Out),
            "probe-worker" => ProbeWorker.Run(NewMachine(), args[1..]),
            "cleanup" when args.Length == 1 => Cleanup(),
            _ => Refuse(Usage),
        };
    }

    /// <summary>
    /// Every command except the service gets its own ring, which nothing else holds.
    /// </summary>
    private static Machine NewMachine() => new(new LogRing(LogLines));

    private static FileServiceStateStore StateStore(Machine machine) =>
        new(Path.Combine(machine.DataDirectory, StateFileName));

    private static int Refuse(string usage)
    {
        Console.Error.WriteLine(usage);
        return UsageExitCode;
    }

    /// <summary>Serves the control pipe for the agent's service, for the service's lifetime.</summary>
    private static int Service(string agentServiceName)
    {
        // The machine and the dispatcher share this one ring.
        var ring = new LogRing(LogLines);
        var machine = new Machine(ring);
        // Stray helpers are swept before the server takes any request.
        machine.SweepHelpers();
        var version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        var dispatcher = new Dispatcher(machine.Accounts, machine.Sessions, machine.Listener, machine.Runs,
            StateStore(machine), ring, agentServiceName, version, new SessionPolicyRecord());
        var server = new ControlPipeServer(machine, dispatcher, agentServiceName, machine.Log);
        // Blocks for the service's lifetime; 0 is returned once it stops.
        machine.RunService(server.Serve);
        return 0;
    }

    private static int InSession(string[] args)
    {
        var parsed = InSessionCommand.Parse(args);
        if (!parsed.Ok)
        {
            Console.Error.WriteLine(parsed.Error);
            return InSessionCommand.UsageExitCode;
        }
        var machine = NewMachine();
        // The parse succeeded, so any mode other than self-check is session-policy.
        return parsed.Mode == InSessionCommand.SelfCheckMode
            ? machine.SelfCheck(parsed.ResultPath)
            : machine.SessionPolicy(parsed.ResultPath);
    }

    private static int RemoveTree(string[] args)
    {
        var (request, problem) = RemoveTreeRequest.Parse(args);
        if (request is null)
        {
            Console.Error.WriteLine(problem);
            return RemoveTreeRequest.UsageExitCode;
        }
        var machine = NewMachine();
        // The refusal is checked before anything is touched, so a refused root exits with
        // LeftoversExitCode and nothing removed.
        var refusal = request.Refusal(machine.WindowsDirectory, machine.ProtectedPaths());
        if (refusal is not null)
        {
            Console.Error.WriteLine(request.Root + " " + refusal + "; nothing was removed.");
            return RemoveTreeRequest.LeftoversExitCode;
        }
        var result = TreeRemover.Remove(machine.Files, request);
        foreach (var line in TreeRemover.Report(request, result))
        {
            Console.WriteLine(line);
        }
        return result.ExitCode;
    }

    /// <summary>Undoes what the state records, as release_account does, for after a crash or before uninstall.</summary>
    private static int Cleanup()
    {
        var machine = NewMachine();
        var store = StateStore(machine);
        var state = store.Load();
        // With nothing recorded, the state file is left as it is.
        if (state.RecordsNothing)
        {
            Console.WriteLine("Nothing is recorded: BelraFen has changed nothing on this machine that cleanup could undo.");
            return 0;
        }

        var left = new ReleaseExecutor(machine.Accounts, machine.Sessions, machine.Listener).Run(state);
        if (left.Count == 0)
        {
            // The state is cleared only when nothing was left; otherwise it stays, so running
            // cleanup again retries what remains.
            store.Save(ServiceState.Empty);
            Console.WriteLine("Removed everything the state recorded" + (state.Account is null ? "." : $", account {state.Account} included."));
            return 0;
        }
        Console.WriteLine("Left behind (run cleanup again once the cause is gone):");
        foreach (var leftover in left)
        {
            Console.WriteLine("  - " + leftover);
        }
        return 1;
    }

    /// <summary>The password from standard input; typed at a terminal, it is not echoed.</summary>
    private static string ReadPassword()
    {
        if (Console.IsInputRedirected)
        {
            // Redirected input gives one line; end of input gives an empty password.
            return Console.In.ReadLine() ?? "";
        }

        // The prompt goes to standard error so standard output carries only the probe's output.
        Console.Error.Write("Password: ");
        var password = new StringBuilder();
        while (true)
        {
            // intercept keeps the typed key off the screen.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                break;
            }
            if (key.Key == ConsoleKey.Backspace)
            {
                // Backspace on an empty password leaves it empty.
                password.Length = Math.Max(0, password.Length - 1);
                continue;
            }
            password.Append(key.KeyChar);
        }
        Console.Error.WriteLine();
        return password.ToString();
    }
}
