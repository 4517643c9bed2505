// Stand-in for the Windows machine: the same class BelraFen.Host.Machine the Windows build makes in
// src/BelraFen.Host/Windows/Machine.cs, built here from the stand-in classes beside this file
// so that the real program (Program.cs, the control pipe, the Dispatcher, the probe) runs on this
// machine. Accounts, sessions, policy and listeners live in the stand-in machine file; runs, files,
// pipes and the listener's socket are real.
using System.Diagnostics;
using System.IO.Pipes;
using System.Xml.Linq;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Logging;
using BelraFen.Core.Policy;
using BelraFen.Core.Probe;
using BelraFen.Core.Protocol;
using BelraFen.Core.Removal;
using BelraFen.Core.Security;
using BelraFen.Host.StandIn;
using BelraFen.Host.Windows;

namespace BelraFen.Host;

internal sealed class Machine
{
    /// <summary>The account a helper runs as, standing in for the session's user; unset is SYSTEM.</summary>
    private const string AccountVariable = "BELRAFEN_ACCOUNT";

    private const string LocalSystem = "S-1-5-18";

    private readonly MachineFile _machine = MachineFile.FromEnvironment();
    private readonly StandInSessions _sessions;
    private NamedPipeServerStream? _controlPipeKeeper;

    public Machine(LogRing ring)
    {
        Log = new SystemLogRing(ring);
        Accounts = new StandInAccounts(_machine, Log);
        Client = new StandInClient(_machine, Log);
        _sessions = new StandInSessions(_machine, Client, Log);
        Listener = new StandInListener(_machine, Log);
        Runs = new StandInRuns(_machine, Log);
        Files = new StandInFiles(_machine);
        DataDirectory = _machine.Host(@"C:\ProgramData\BelraFen");
    }

    public ISystemLog Log { get; }

    public IAccountManager Accounts { get; }

    public ISessionManager Sessions => _sessions;

    public ISignedInSessions SignedIn => _sessions;

    public IRdpListener Listener { get; }

    public IRemoteDesktopClient Client { get; }

    public IRunLauncher Runs { get; }

    public IProbeDesktop Desktop => _sessions;

    public ITreeFileSystem Files { get; }

    public string DataDirectory { get; }

    public string WindowsDirectory => @"C:\Windows";

    public IReadOnlyList<string> ProtectedPaths() =>
        [@"C:\Windows", @"C:\Program Files", @"C:\Program Files (x86)", @"C:\ProgramData", @"C:\Users"];

    /// <summary>Nothing to sweep: the stand-in's helpers run in the service's own process and leave no folders.</summary>
    public void SweepHelpers()
    {
    }

    /// <summary>The self-check, for the session of the account named by <c>$BELRAFEN_ACCOUNT</c>.</summary>
    public int SelfCheck(string resultPath)
    {
        var account = Environment.GetEnvironmentVariable(AccountVariable);
        var sessionId = account is null ? null : _machine.Read(state => state.Sessions.FirstOrDefault(session => session.User == account)?.Id);
        var check = sessionId is int id ? _sessions.Check(id) : new DesktopCheck(true, false, 0, "this process is in no signed-in session");
        File.WriteAllText(_machine.Host(resultPath), SelfCheckReport.Encode(check.Rendered, check.Elements, check.Detail));
        return check.Rendered && check.Elements > 0 ? 0 : 1;
    }

    /// <summary>The policy helper, as the account named by <c>$BELRAFEN_ACCOUNT</c>.</summary>
    public int SessionPolicy(string resultPath)
    {
        if (Environment.GetEnvironmentVariable(AccountVariable) is not { Length: > 0 } account)
        {
            Console.Error.WriteLine("session-policy writes the signed-in account's own settings, and this process is SYSTEM.");
            return PerUserPolicy.ExitWrongAccount;
        }
        var outcome = PerUserPolicy.Apply(new StandInAccountSession(_machine, account));
        try
        {
            File.WriteAllText(_machine.Host(resultPath), PerUserPolicyReport.Encode(outcome));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"could not write {resultPath}: {error.Message}");
            return PerUserPolicy.ExitReportNotWritten;
        }
        return PerUserPolicy.ExitCode(outcome);
    }

    /// <summary>
    /// A plain pipe: on this machine, the socket <c>CoreFxPipe_belrafen</c> in the temp folder, open
    /// to every user so that who may give orders is decided by <see cref="ClientOf"/>, as on Windows.
    /// </summary>
    public NamedPipeServerStream ListenControlPipe(string agentServiceName)
    {
        // An instance that never accepts keeps the socket listening between two connections, as a
        // Windows pipe name stays: a client that arrives in between waits instead of being reset.
        _controlPipeKeeper ??= ListenProbePipe(ProtocolVersion.ControlPipeName);
        File.SetUnixFileMode(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + ProtocolVersion.ControlPipeName), (UnixFileMode)0b111_111_111);
        return ListenProbePipe(ProtocolVersion.ControlPipeName);
    }

    public NamedPipeServerStream ListenProbePipe(string name) =>
        new(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>The peer's user: root is LocalSystem, anyone else a plain user.</summary>
    public ClientToken ClientOf(NamedPipeServerStream pipe)
    {
        var user = pipe.GetImpersonationUserName();
        var uid = File.ReadLines("/etc/passwd").Select(line => line.Split(':')).FirstOrDefault(fields => fields[0] == user)?[2] ?? "65534";
        return new ClientToken(0, [user == "root" ? LocalSystem : "S-1-5-21-1000-2000-3000-" + uid]);
    }

    /// <summary>Starts what the task's XML names, as Task Scheduler would.</summary>
    public void StartTask(string name, string xml)
    {
        var exec = XDocument.Parse(xml).Descendants().First(element => element.Name.LocalName == "Exec");
        var start = new ProcessStartInfo(exec.Elements().First(element => element.Name.LocalName == "Command").Value) { UseShellExecute = false };
        foreach (var argument in exec.Elements().First(element => element.Name.LocalName == "Arguments").Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            start.ArgumentList.Add(argument);
        using var _ = Process.Start(start) ?? throw new InvalidOperationException($"task {name} did not start");
    }

    /// <summary>Nothing is registered here, so there is nothing to delete.</summary>
    public void DeleteTask(string name)
    {
    }

    /// <summary>In the console until Ctrl+C.</summary>
    public void RunService(Action<CancellationToken> serve)
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, press) =>
        {
            press.Cancel = true;
            stop.Cancel();
        };
        serve(stop.Token);
    }
}
