using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Logging;
using BelraFen.Core.Protocol;
using BelraFen.Core.Removal;
using BelraFen.Core.Security;
using BelraFen.Host.Interop;
using BelraFen.Host.Windows;

namespace BelraFen.Host;

/// <summary>
/// This Windows machine, as the platform-free code sees it: the one place the Windows classes are
/// made and handed on.
/// </summary>
internal sealed class Machine
{
    // SYSTEM and administrators only: the probe's worker hears from an elevated parent and no one else.
    private const string ProbePipeSddl = "D:P(A;;GA;;;SY)(A;;GA;;;BA)";

    private readonly InSessionHelper _helpers;

    public Machine(LogRing ring)
    {
        Log = new SystemLogRing(ring);
        // For example C:\ProgramData\BelraFen.
        DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelraFen");
        var runs = new WindowsRunLauncher(Log);
        Runs = runs;
        // Every directory under this helpers root is treated as a leftover at start-up, so nothing
        // else belongs there.
        _helpers = new InSessionHelper(runs, Environment.ProcessId, Environment.ProcessPath!, Path.Combine(DataDirectory, "helpers"), Log);
        var accounts = new WindowsAccountManager(Log);
        Accounts = accounts;
        Client = new WindowsRemoteDesktopClient(Log);
        // One object serves as both Sessions and SignedIn.
        var sessions = new WindowsSessionManager(Client, _helpers, accounts, Log);
        Sessions = sessions;
        SignedIn = sessions;
        Listener = new WindowsRdpListener(Log);
        Desktop = new WindowsProbeDesktop(_helpers);
        Files = new HandleTreeFileSystem();
    }

    public ISystemLog Log { get; }

    public IAccountManager Accounts { get; }

    public ISessionManager Sessions { get; }

    public ISignedInSessions SignedIn { get; }

    public IRdpListener Listener { get; }

    public IRemoteDesktopClient Client { get; }

    public IRunLauncher Runs { get; }

    public IProbeDesktop Desktop { get; }

    public ITreeFileSystem Files { get; }

    /// <summary>Where the service keeps its state, its helpers' folders and the probe's reports.</summary>
    public string DataDirectory { get; }

    public string WindowsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    public IReadOnlyList<string> ProtectedPaths() => HandleTreeFileSystem.ProtectedPaths();

    public void SweepHelpers() => _helpers.SweepLeftovers();

    public int SelfCheck(string resultPath) => Windows.SelfCheck.Run(resultPath);

    public int SessionPolicy(string resultPath) => SessionPolicyHelper.Run(resultPath);

    public NamedPipeServerStream ListenControlPipe(string agentServiceName) =>
        Listen(ProtocolVersion.ControlPipeName, Core.Security.PipeSecurity.ControlPipeSddl(agentServiceName));

    public NamedPipeServerStream ListenProbePipe(string name) => Listen(name, ProbePipeSddl);

    private static NamedPipeServerStream Listen(string name, string sddl)
    {
        var security = new System.IO.Pipes.PipeSecurity();
        security.SetSecurityDescriptorSddlForm(sddl);
        // Only one instance may exist at a time, and the access list is set when the pipe is
        // created.
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>
    /// Who is on the other end: the connected process's token, its user and its enabled groups. A
    /// process that cannot be asked names nobody, and so is refused.
    /// </summary>
    public ClientToken ClientOf(NamedPipeServerStream pipe)
    {
        if (!NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid))
        {
            // An unknown process gets pid 0 and no SIDs, so it matches no rule.
            return new ClientToken(0, []);
        }
        var process = NativeMethods.OpenProcess(NativeMethods.ProcessQueryLimitedInformation, false, pid);
        if (process == IntPtr.Zero)
        {
            return new ClientToken((int)pid, []);
        }
        try
        {
            if (!NativeMethods.OpenProcessToken(process, NativeMethods.TokenQuery, out var token))
            {
                return new ClientToken((int)pid, []);
            }
            try
            {
                using var identity = new WindowsIdentity(token);
                // The user SID comes first, then the groups.
                var sids = new List<string> { TokenInfo.UserSid(token).Value };
                sids.AddRange(identity.Groups?.Select(group => group.Value) ?? []);
                return new ClientToken((int)pid, sids);
            }
            catch (LaunchRefusedException)
            {
                return new ClientToken((int)pid, []);
            }
            finally
            {
                NativeMethods.CloseHandle(token);
            }
        }
        finally
        {
            NativeMethods.CloseHandle(process);
        }
    }

    /// <summary>Registers the task from its XML and starts it, through schtasks.exe.</summary>
    public void StartTask(string name, string xml)
    {
        var file = Path.Combine(Path.GetTempPath(), name + ".xml");
        // Encoding.Unicode writes UTF-16 with a byte-order mark.
        File.WriteAllText(file, xml, Encoding.Unicode);
        try
        {
            // /F replaces any task with the same name.
            Schtasks("/Create", "/TN", name, "/XML", file, "/F");
            Schtasks("/Run", "/TN", name);
        }
        finally
        {
            // The file is deleted whether or not schtasks succeeded.
            File.Delete(file);
        }
    }

    /// <summary>Deletes the task; one that is not there any more is what was asked for.</summary>
    public void DeleteTask(string name)
    {
        try
        {
            // Any non-zero exit is taken to mean the task is already gone.
            Schtasks("/Delete", "/TN", name, "/F");
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void Schtasks(params string[] arguments)
    {
        // The full path under the Windows directory is used, so PATH is never searched.
        var start = new ProcessStartInfo(Path.Combine(WindowsDirectory, "System32", "schtasks.exe"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        using var process = Process.Start(start) ?? throw new InvalidOperationException("schtasks.exe did not start");
        // The output is read and discarded. Only the error text goes into the failure message.
        process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"schtasks.exe {arguments[0]} failed: {error.Trim()}");
        }
    }

    /// <summary>
    /// Serves under the service control manager when it started this process, and in the console
    /// until Ctrl+C otherwise.
    /// </summary>
    public void RunService(Action<CancellationToken> serve)
    {
        // Not interactive means the service control manager started this process.
        if (!Environment.UserInteractive)
        {
            ServiceBase.Run(new HostedService(serve));
            return;
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, press) =>
        {
            // The cancel keeps the process alive, so serve can stop on the token and return.
            press.Cancel = true;
            stop.Cancel();
        };
        serve(stop.Token);
    }

    private sealed class HostedService : ServiceBase
    {
        private readonly Action<CancellationToken> _serve;
        private readonly CancellationTokenSource _stop = new();
        private Thread? _worker;

        public HostedService(Action<CancellationToken> serve)
        {
            _serve = serve;
            ServiceName = "BelraFen";
        }

        protected override void OnStart(string[] args)
        {
            // OnStart must return promptly, so the work runs on its own thread.
            _worker = new Thread(() => _serve(_stop.Token)) { IsBackground = true };
            _worker.Start();
        }

        protected override void OnStop()
        {
            _stop.Cancel();
            // The wait is capped at 20 seconds. As a background thread, the worker does not keep
            // the process alive past that.
            _worker?.Join(TimeSpan.FromSeconds(20));
        }
    }
}
