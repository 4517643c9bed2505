namespace BelraFen.Core.Policy;

/// <summary>
/// The environment block, command line and working directory a <c>launch</c> request will start, decided
/// before anything is created.
/// </summary>
/// <remarks>
/// <para>Machine variables that are identity-bound are never carried over. Such a value is <b>the account's</b>
/// identity, and a run must not inherit it from the machine. Those variables come from the account's own
/// environment, and where the account does not define one, it is left out.</para>
///
/// <para>Identity-bound prefixes are how <c>OneDrive</c>'s per-account and per-tenant variables are recognised
/// without listing every tenant id this machine will ever see.</para>
/// </remarks>
public sealed record LaunchPlan
{
    public string? RefusalCode { get; init; }
    public string? RefusalMessage { get; init; }
    public bool Refused => RefusalCode is not null;

    public IReadOnlyList<string> Argv { get; init; } = [];
    public string Cwd { get; init; } = "";
    public IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // Overrides the request asked to replace but that would be identity. Reported rather than refused, because a
    // launch should not fail for a variable the request never needed.
    public IReadOnlyList<string> IgnoredOverrides { get; init; } = [];

    // Account variables that are not identity-bound, that the account defined differently from the machine, and that
    // the run did not take. Overridden names and Path are not listed.
    public IReadOnlyList<string> AccountVariablesLeftOut { get; init; } = [];

    public static LaunchPlan Refuse(string code, string message) => new() { RefusalCode = code, RefusalMessage = message };
}

/// <summary>
/// Names which per-account identity a launch's environment keeps, which it replaces, and which it drops.
///
/// <para>The machine's environment is the base, without identity-bound and agent-owned variables. The account's
/// identity-bound variables are added from its own environment. Its other variables do not replace the machine's,
/// and where they differ they are reported as left out. Request overrides are applied last, except identity-bound
/// ones, which are ignored and reported.</para>
/// </summary>
public static class LaunchPlanner
{
    // Profile paths, per-user directories, terminal-server state and OneDrive. Prefix entries catch every
    // per-tenant and per-account OneDrive variable.
    public static readonly IReadOnlyList<string> IdentityBound =
    [
        "APPDATA", "CLIENTNAME", "HOMEDRIVE", "HOMEPATH", "HOMESHARE", "LOCALAPPDATA", "LOGONSERVER", "SESSIONNAME",
        "TEMP", "TMP", "USERDNSDOMAIN", "USERDOMAIN", "USERDOMAIN_ROAMINGPROFILE", "USERNAME", "USERPROFILE",
    ];

    public static readonly IReadOnlyList<string> IdentityBoundPrefixes = ["OneDrive"];

    // Variables the agent itself sets; they are not passed on from the machine block.
    public static readonly IReadOnlyList<string> AgentOwnedPrefixes = ["TORREMEX_"];

    /// <summary>
    /// The prefix rule is case-insensitive, so "OneDrive", "ONEDRIVECOMMERCIAL" and every
    /// per-tenant variant are identity-bound.
    /// </summary>
    public static bool IsIdentityBound(string name)
        => IdentityBound.Contains(name, StringComparer.OrdinalIgnoreCase) || IdentityBoundPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    public static bool IsAgentOwned(string name) => AgentOwnedPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    public static LaunchPlan Plan(
        IReadOnlyList<string> argv,
        string cwd,
        IReadOnlyDictionary<string, string> machineEnvironment,
        IReadOnlyDictionary<string, string> accountEnvironment,
        IReadOnlyDictionary<string, string> overrides)
    {
        // Checked in this order, so a request with both a bad argv and a bad cwd reports
        // launch_argv.
        if (argv is null || argv.Count == 0) return LaunchPlan.Refuse("launch_argv", "a launch needs a non-empty argv.");
        if (argv.Any(string.IsNullOrEmpty)) return LaunchPlan.Refuse("launch_argv", "a launch argument was empty.");
        if (string.IsNullOrEmpty(cwd) || !IsAbsolute(cwd)) return LaunchPlan.Refuse("launch_cwd", "a launch needs an absolute working directory.");

        // An empty environment block means it was never read, so the run is refused rather than started without one.
        if (machineEnvironment.Count == 0) return LaunchPlan.Refuse("launch_environment", "the machine's environment was empty; a run starts from it, never without it.");
        if (accountEnvironment.Count == 0) return LaunchPlan.Refuse("launch_environment", "the account's environment was empty; a run starts from it, never without it.");

        // Copied case-insensitively so that the account loop below finds "path" when the machine
        // has "Path".
        var machine = CaseInsensitive(machineEnvironment);

        var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Machine first, for everything that is neither identity nor the agent's own.
        foreach (var (name, value) in machine)
        {
            // A machine identity variable the account does not define is therefore absent from the
            // run entirely.
            if (IsIdentityBound(name) || IsAgentOwned(name)) continue;
            environment[name] = value;
        }

        var leftOut = new List<string>();
        foreach (var (name, value) in CaseInsensitive(accountEnvironment))
        {
            if (IsIdentityBound(name))
            {
                environment[name] = value;
                continue;
            }
            // Any other account variable keeps the machine's value; one that differs from it is reported.
            if (!machine.TryGetValue(name, out var machineValue) || !string.Equals(value, machineValue, StringComparison.Ordinal)) leftOut.Add(name);
        }
        var ignored = new List<string>();
        var overridden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (overrides is not null)
        {
            foreach (var (name, value) in overrides)
            {
                // Agent-owned names are not checked here: a request override is the only way such
                // a variable reaches the run.
                if (IsIdentityBound(name)) { ignored.Add(name); continue; }
                environment[name] = value;
                overridden.Add(name);
            }
        }

        // Overridden names and Path are not reported as left out.
        leftOut.RemoveAll(name => overridden.Contains(name) || string.Equals(name, "Path", StringComparison.OrdinalIgnoreCase));

        // Both lists are sorted so the response is the same whatever order the blocks were
        // enumerated in.
        leftOut.Sort(StringComparer.OrdinalIgnoreCase);
        ignored.Sort(StringComparer.OrdinalIgnoreCase);
        return new LaunchPlan
        {
            Argv = [.. argv],
            Cwd = cwd,
            Environment = environment,
            IgnoredOverrides = ignored,
            AccountVariablesLeftOut = leftOut,
        };
    }

    // Copies a block into a case-insensitive dictionary; a later name that differs only in case replaces an earlier one.
    private static Dictionary<string, string> CaseInsensitive(IReadOnlyDictionary<string, string> environment)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in environment) result[name] = value;
        return result;
    }

    /// <summary>
    /// One command line, arguments joined by single spaces. An argument that is empty or contains a space, tab or
    /// quote is wrapped in double quotes, with its own quotes and the backslashes before them escaped as the MSVCRT
    /// parser reads them back, so a value with a space in it still arrives as one argument.
    /// </summary>
    public static string CommandLine(IReadOnlyList<string> argv) => string.Join(' ', argv.Select(Quote));

    private static string Quote(string argument)
    {
        // A non-empty argument without space, tab or quote is passed as is; its backslashes are
        // literal because no quote follows them.
        if (argument.Length > 0 && !argument.Any(c => c is ' ' or '\t' or '"')) return argument;
        var quoted = new System.Text.StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            // Backslashes are held back until it is known whether a quote follows: x\"y becomes
            // "x\\\"y", while a\b stays a\b inside the quotes.
            if (c == '\\') { backslashes++; continue; }
            if (c == '"') quoted.Append('\\', backslashes * 2 + 1);
            else quoted.Append('\\', backslashes);
            backslashes = 0;
            quoted.Append(c);
        }
        // Trailing backslashes are doubled so they do not escape the closing quote: a b\ becomes
        // "a b\\".
        quoted.Append('\\', backslashes * 2);
        quoted.Append('"');
        return quoted.ToString();
    }

    public static bool IsAbsolute(string path)
    {
        // "\\server\share" and "C:\work" or "C:/work" are absolute; "C:work" and "\work" are not.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        return path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
    }
}
