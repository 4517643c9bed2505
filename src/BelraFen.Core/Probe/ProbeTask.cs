using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BelraFen.Core.Probe;

/// <summary>
/// The one-off task the probe registers to do its work as SYSTEM, in the desktop session.
/// </summary>
/// <remarks>
/// A scheduled task is the only way to start a process that is both SYSTEM and in the interactive session
/// from the probe's own command line: the service cannot reach back out of session 0, and the probe cannot
/// become SYSTEM on its own given only local administrator rights.
///
/// Nothing of the user's password is on this task's command line, and the task carries nothing but where
/// to connect.
/// </remarks>
public static partial class ProbeTask
{
    /// <summary>The Task Scheduler schema's namespace.</summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// The well-known SID task principals identify LocalSystem by. Identifying it this way rather than by
    /// name avoids depending on an account's name, which is the kind of thing that gets translated.
    /// </summary>
    public const string SystemSid = "S-1-5-18";

    /// <summary>Comfortably more than the wait for the desktop plus a sign-in, so a probe that dies outright is reaped.</summary>
    public const string ExecutionLimit = "PT1H";

    /// <summary>32 lower-case hex digits.</summary>
    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex NoncePattern();

    /// <summary>The complete shape of a task name this class produces.</summary>
    [GeneratedRegex("^BelraFenProbe-[0-9a-f]{32}$")]
    private static partial Regex NamePattern();

    /// <summary>The task's name for <paramref name="nonce"/>.</summary>
    public static string Name(string nonce)
    {
        // The nonce must be exactly 32 lower-case hex digits, so every name built here also
        // matches NamePattern and passes IsName. Upper-case or hyphenated GUID text is rejected,
        // not normalised.
        if (!NoncePattern().IsMatch(nonce))
            throw new ArgumentException("a probe nonce is a GUID's 32 lower-case hex digits", nameof(nonce));

        // "BelraFenProbe-" is 14 characters, so every task name is 14 + 32 = 46 characters long.
        return "BelraFenProbe-" + nonce;
    }

    /// <summary>Whether <paramref name="name"/> is exactly the shape this class produces.</summary>
    public static bool IsName(string name) => NamePattern().IsMatch(name);

    /// <summary>
    /// The worker task's arguments: the pipe to connect to and the task's own name.
    /// </summary>
    /// <remarks>
    /// Only fixed flags and names the probe already made, so the user's password
    /// stays off the command line.
    /// </remarks>
    public static string WorkerArguments(string pipeName, string taskName)
    {
        // The arguments are joined below without quoting. The task-name pattern admits no spaces
        // or quotes. The pipe name is limited to whatever ProbeRelay.IsPipeName accepts.
        if (!ProbeRelay.IsPipeName(pipeName) || !IsName(taskName))
            throw new ArgumentException("the worker is given only names the probe made");

        // The result is "probe-worker --pipe <pipe name> --task BelraFenProbe-<32 hex digits>",
        // with nothing taken from the user.
        return "probe-worker --pipe " + pipeName + " --task " + taskName;
    }

    /// <summary>
    /// The task definition, for <c>Register-ScheduledTask -Xml</c>.
    /// </summary>
    /// <param name="command">The worker process to start.</param>
    /// <param name="arguments">Its arguments, already quoted for a Windows command line.</param>
    /// <remarks>
    /// Built with <see cref="XElement"/> so that neither argument can be read as markup. No triggers are
    /// written.
    /// </remarks>
    public static string Xml(string command, string arguments)
    {
        // This one runs once, as SYSTEM.
        var document = new XElement(Ns + "Task", new XAttribute("version", "1.2"),
            new XElement(Ns + "RegistrationInfo",
                new XElement(Ns + "Description", "Contoso Automation session probe: runs once, as SYSTEM, and removes itself.")),
            new XElement(Ns + "Principals",
                new XElement(Ns + "Principal", new XAttribute("id", "Author"),
                    new XElement(Ns + "UserId", SystemSid),
                    new XElement(Ns + "RunLevel", "HighestAvailable"))),
            new XElement(Ns + "Settings",
                new XElement(Ns + "MultipleInstancesPolicy", "IgnoreNew"),
                new XElement(Ns + "DisallowStartIfOnBatteries", "false"),
                new XElement(Ns + "StopIfGoingOnBatteries", "false"),
                new XElement(Ns + "AllowHardTerminate", "true"),
                new XElement(Ns + "StartWhenAvailable", "false"),
                new XElement(Ns + "RunOnlyIfNetworkAvailable", "false"),
                new XElement(Ns + "IdleSettings",
                    new XElement(Ns + "StopOnIdleEnd", "false"),
                    new XElement(Ns + "RestartOnIdle", "false")),
                new XElement(Ns + "AllowStartOnDemand", "true"),
                new XElement(Ns + "Enabled", "true"),
                new XElement(Ns + "Hidden", "true"),
                new XElement(Ns + "RunOnlyIfIdle", "false"),
                new XElement(Ns + "WakeToRun", "false"),
                new XElement(Ns + "ExecutionTimeLimit", ExecutionLimit),
                new XElement(Ns + "Priority", "4")),
            new XElement(Ns + "Actions", new XAttribute("Context", "Author"),
                new XElement(Ns + "Exec",
                    new XElement(Ns + "Command", command),
                    new XElement(Ns + "Arguments", arguments))));
        // The declaration is added here because converting an XElement to a string writes none. It
        // names UTF-16, matching the .NET string the XML is returned in.
        return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" + Environment.NewLine + document;
    }
}
